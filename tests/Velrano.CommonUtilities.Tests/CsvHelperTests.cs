/*
 * Checks CSV splitting from a string and from a stream, both synchronously and asynchronously, and
 * that all of these give the same rows. LateStream makes each read complete later on a pool
 * thread. BlockedContext discards every posted callback. Together they check that the synchronous
 * stream method still finishes on a thread whose context never runs continuations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velrano.CommonUtilities.IO;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class CsvHelperTests
    {
        /// <summary>
        /// A stream whose reads finish later on another thread, as a file or network stream's may.
        /// </summary>
        private class LateStream : MemoryStream
        {
            public LateStream(byte[] data) : base(data) { }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
            {
                // ConfigureAwait(false) keeps the continuation off any captured context, so the
                // read completes on a pool thread after the delay.
                await Task.Delay(1).ConfigureAwait(false);
                return this.Read(buffer.Span);
            }
        }

        /// <summary>
        /// The context of a UI thread that is blocked in the call: nothing posted to it runs.
        /// </summary>
        private class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public async Task SplitToCsvData_SplitsRowsUntilTheFirstEmptyLine()
        {
            // The blank line after Bob's row ends the data, so the header and two rows are
            // expected (three rows in all) and Cid's row is dropped.
            const string text = "id,name,age\n1,Ann,30\n2,Bob,41\n\n3,Cid,52";

            var rows = text.SplitToCsvData();
            var fromStream = await CsvHelper.SplitToCsvDataAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)));

            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "2", "Bob", "41" }, rows[2]);
            Assert.Equal(rows, fromStream);
            Assert.Equal(rows, CsvHelper.SplitToCsvData(new MemoryStream(Encoding.UTF8.GetBytes(text))));

            IList<string[]> onBlockedThread = null;
            var thread = new System.Threading.Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                onBlockedThread = CsvHelper.SplitToCsvData(new LateStream(Encoding.UTF8.GetBytes(text)));
            }) { IsBackground = true };
            thread.Start();
            // The five-second limit on Join means a call stuck waiting for a discarded
            // continuation shows up as a failed assertion instead of a hung test.
            Assert.True(thread.Join(5000));
            Assert.Equal(rows, onBlockedThread);
        }

        [Fact]
        public async Task SplitToCsvData_RefusesADifferentColumnCountUnlessAllowed()
        {
            const string text = "a,b,c\n1,2";

            // The second row has two fields against three in the header. The async form must throw
            // exactly Exception, and the synchronous stream form must wrap it in
            // AggregateException.
            await Assert.ThrowsAsync<Exception>(() => text.SplitToCsvDataAsync());
            Assert.Throws<AggregateException>(() => CsvHelper.SplitToCsvData(new MemoryStream(Encoding.UTF8.GetBytes(text))));

            var rows = await text.SplitToCsvDataAsync(allowDifferentColumnCount: true);
            Assert.Equal(new[] { "1", "2" }, rows[1]);
        }
    }
}
