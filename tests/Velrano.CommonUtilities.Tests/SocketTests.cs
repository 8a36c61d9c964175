/*
 * Checks AsyncnousTcpListener and AsyncnousUdpListener over loopback, with UpperCaseMaker building
 * the responses. The TCP tests check the event order of one connection. They also check that a
 * declined command gets no answer while the connection stays usable, and that a maker or
 * OnConnected failure ends only that connection and reaches OnCommunicationError. A further TCP
 * test checks that the port is free after stopping. The UDP tests check that accepted datagrams
 * are answered from the listening end point and that a failing datagram is reported and skipped.
 * RequestAsync and ReadAsync bound each wait at five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Velrano.CommonUtilities.Net;
using Velrano.CommonUtilities.Net.Socket;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class SocketTests
    {
        /// <summary>
        /// Answers a command in upper case, declines "skip" and throws on "fail".
        /// </summary>
        private class UpperCaseMaker : ISocketResponseMaker
        {
            public bool MakeResponse(EndPoint remoteEndPoint, byte[] command, out byte[] response)
            {
                var text = Encoding.ASCII.GetString(command);
                if (text == "fail")
                    throw new InvalidOperationException("maker failed");
                // A null response together with false declines the command, so nothing is sent
                // back for "skip".
                response = text == "skip" ? null : Encoding.ASCII.GetBytes(text.ToUpperInvariant());
                return response != null;
            }
        }

        private static string Text(byte[] data) => Encoding.ASCII.GetString(data);

        private static async Task<string> RequestAsync(NetworkStream stream, string command)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(command));
            // The test waits for as many reply bytes as the command had, which holds because
            // upper-casing ASCII text keeps its length.
            return await ReadAsync(stream, command.Length);
        }

        private static async Task<string> ReadAsync(NetworkStream stream, int length)
        {
            var buffer = new byte[length];
            int read = 0, count;
            // Reading runs in its own task so that WhenAny against a five-second delay can fail
            // the test instead of blocking it. The loop stops early if the stream reports its end
            // with a zero-byte read.
            var reading = Task.Run(async () =>
            {
                while (read < length && (count = await stream.ReadAsync(buffer, read, length - read)) > 0)
                    read += count;
            });
            Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(5000)));
            // Only the bytes actually read are decoded, so a connection closed before any reply
            // gives an empty string.
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        [Fact]
        public async Task TcpListener_AnswersEachRequestAndReportsTheConnection()
        {
            var endPoint = new IPEndPoint(IPAddress.Loopback, PortGetter.GetAvailableTcpPort());
            var events = new ConcurrentQueue<string>();
            using (var listener = new AsyncnousTcpListener<UpperCaseMaker>(endPoint, new UpperCaseMaker()))
            {
                listener.OnConnected += (sender, e) => events.Enqueue("connected " + e.LocalEndPoint.Port);
                listener.OnReceived += (sender, e) => events.Enqueue("received " + Text(e.ReceivedData));
                listener.SentData += (sender, e) => events.Enqueue("sent " + Text(e.SentData));
                listener.OnDisconnected += (sender, e) => events.Enqueue("disconnected");
                listener.StartListening();

                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(endPoint);
                    Assert.Equal("PING", await RequestAsync(client.GetStream(), "ping"));
                }
                // The listener notices the disconnect on its own after the client closes, so the
                // test waits for that event before stopping.
                Assert.True(Wait.Until(() => events.Contains("disconnected")));

                listener.StopListening();
                Assert.False(listener.IsRunning);
            }

            // The events must arrive in exactly this order, and OnConnected must carry the
            // listener's own local port.
            Assert.Equal(new[] { "connected " + endPoint.Port, "received ping", "sent PING", "disconnected" }, events);
        }

        [Fact]
        public async Task TcpListener_SkipsDeclinedRequestsAndDropsAConnectionOnError()
        {
            var endPoint = new IPEndPoint(IPAddress.Loopback, PortGetter.GetAvailableTcpPort());
            var received = new ConcurrentQueue<string>();
            var errors = new ConcurrentQueue<Exception>();
            using (var listener = new AsyncnousTcpListener<UpperCaseMaker>(endPoint, new UpperCaseMaker()))
            {
                bool failConnect = false;
                listener.OnConnected += (sender, e) => { if (failConnect) throw new InvalidOperationException("handler failed"); };
                listener.OnReceived += (sender, e) => received.Enqueue(Text(e.ReceivedData));
                listener.OnCommunicationError += (sender, e) => errors.Enqueue(e.Exception);
                listener.StartListening();

                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(endPoint);
                    var stream = client.GetStream();
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("skip"));
                    // No reply comes for "skip", so the test waits for the received event instead,
                    // then shows the same connection still answers "next".
                    Assert.True(Wait.Until(() => received.Contains("skip")));
                    Assert.Equal("NEXT", await RequestAsync(stream, "next"));

                    await stream.WriteAsync(Encoding.ASCII.GetBytes("fail"));
                    // A maker exception closes the connection, so the one-byte read ends with
                    // nothing, and the exception goes to OnCommunicationError.
                    Assert.Equal(string.Empty, await ReadAsync(stream, 1));
                }
                Assert.Equal("maker failed", Assert.Single(errors).Message);

                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(endPoint);
                    // A new connection is answered normally, so the earlier error ended only the
                    // connection that failed.
                    Assert.Equal("AGAIN", await RequestAsync(client.GetStream(), "again"));
                }

                failConnect = true;
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(endPoint);
                    // An exception from an OnConnected handler also drops that connection, and the
                    // client reads nothing.
                    Assert.Equal(string.Empty, await ReadAsync(client.GetStream(), 1));
                }
                failConnect = false;
                // The handler's error is reported without a reply to wait for, so the test polls
                // until both errors are recorded.
                Assert.True(Wait.Until(() => errors.Count == 2));
                Assert.Equal("handler failed", errors.Last().Message);
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(endPoint);
                    // After both kinds of failure, the listener still accepts connections and
                    // answers them.
                    Assert.Equal("LAST", await RequestAsync(client.GetStream(), "last"));
                }
                listener.StopListening();
            }
        }

        [Fact]
        public async Task TcpListener_FreesItsPortOnStopAfterItsLoopHasEnded()
        {
            var endPoint = new IPEndPoint(IPAddress.Loopback, PortGetter.GetAvailableTcpPort());
            var listener = new AsyncnousTcpListener<UpperCaseMaker>(endPoint, new UpperCaseMaker());
            // Both handlers throw, so the OnConnected failure also escapes the error handler, and
            // the listener must then stop running on its own.
            listener.OnConnected += (sender, e) => throw new InvalidOperationException("handler failed");
            listener.OnCommunicationError += (sender, e) => throw e.Exception;
            listener.StartListening();
            using (var client = new TcpClient())
                await client.ConnectAsync(endPoint);
            Assert.True(Wait.Until(() => !listener.IsRunning));

            // StopListening is still called after the loop has ended. Binding a new TcpListener to
            // the same end point then succeeds only if the port was freed.
            listener.StopListening();

            var next = new TcpListener(endPoint);
            next.Start();
            next.Stop();
        }

        [Fact]
        public async Task UdpListener_AnswersEachDatagramThatTheMakerAccepts()
        {
            var endPoint = new IPEndPoint(IPAddress.Loopback, PortGetter.GetAvailableUdpPort());
            var events = new ConcurrentQueue<string>();
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var listener = new AsyncnousUdpListener<UpperCaseMaker>(endPoint, new UpperCaseMaker()))
            {
                listener.OnReceived += (sender, e) => events.Enqueue("received " + Text(e.ReceivedData));
                listener.SentData += (sender, e) => events.Enqueue("sent " + Text(e.SentData) + " to " + e.RemoteEndPoint.Port);
                listener.StartListening();
                Assert.True(listener.IsRunning);

                await client.SendAsync(Encoding.ASCII.GetBytes("ping"), 4, endPoint);
                var reply = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal("PING", Text(reply.Buffer));
                // The reply must come from the listener's own end point, the one the client sent
                // to.
                Assert.Equal(endPoint, reply.RemoteEndPoint);
                Assert.True(Wait.Until(() => events.Count == 2));
                // SentData reports the client's port as the remote end point.
                Assert.Equal(new[] { "received ping", "sent PING to " + ((IPEndPoint)client.Client.LocalEndPoint).Port }, events);

                listener.StopListening();
                Assert.False(listener.IsRunning);
            }

            // Disposing a listener that was never started must not throw. Binding a UdpClient to
            // the same end point afterwards shows that neither listener keeps the port.
            new AsyncnousUdpListener<UpperCaseMaker>(endPoint, new UpperCaseMaker()).Dispose();
            using (new UdpClient(endPoint)) { }
        }

        [Fact]
        public async Task UdpListener_SkipsDeclinedDatagramsAndGoesOnAfterAnError()
        {
            var endPoint = new IPEndPoint(IPAddress.Loopback, PortGetter.GetAvailableUdpPort());
            var errors = new ConcurrentQueue<ExceptionEventArgs>();
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var listener = new AsyncnousUdpListener<UpperCaseMaker>(endPoint, new UpperCaseMaker()))
            {
                listener.OnCommunicationError += (sender, e) => errors.Enqueue(e);
                listener.StartListening();

                // "skip" gets no reply and "fail" makes the maker throw, so the first reply to
                // arrive must be "NEXT".
                foreach (var command in new[] { "skip", "fail", "next" })
                    await client.SendAsync(Encoding.ASCII.GetBytes(command), command.Length, endPoint);
                var reply = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));

                Assert.Equal("NEXT", Text(reply.Buffer));
                var error = Assert.Single(errors);
                Assert.Equal("maker failed", error.Exception.Message);
                // The error event carries the sender's end point and IsFatal false, and the "NEXT"
                // reply shows that listening went on after the failure.
                Assert.Equal(client.Client.LocalEndPoint, error.RemoteEndPoint);
                Assert.False(error.IsFatal);
                listener.StopListening();
            }
        }
    }
}
