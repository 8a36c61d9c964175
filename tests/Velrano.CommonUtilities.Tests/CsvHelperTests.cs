using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Velrano.CommonUtilities.IO;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class CsvHelperTests
    {
        [Fact]
        public async Task SplitToCsvData_SplitsRowsUntilTheFirstEmptyLine()
        {
            const string text = "id,name,age\n1,Ann,30\n2,Bob,41\n\n3,Cid,52";

            var rows = text.SplitToCsvData();
            var fromStream = await CsvHelper.SplitToCsvDataAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)));

            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "2", "Bob", "41" }, rows[2]);
            Assert.Equal(rows, fromStream);
            Assert.Equal(rows, CsvHelper.SplitToCsvData(new MemoryStream(Encoding.UTF8.GetBytes(text))));
        }

        [Fact]
        public async Task SplitToCsvData_RefusesADifferentColumnCountUnlessAllowed()
        {
            const string text = "a,b,c\n1,2";

            await Assert.ThrowsAsync<Exception>(() => text.SplitToCsvDataAsync());
            Assert.Throws<AggregateException>(() => CsvHelper.SplitToCsvData(new MemoryStream(Encoding.UTF8.GetBytes(text))));

            var rows = await text.SplitToCsvDataAsync(allowDifferentColumnCount: true);
            Assert.Equal(new[] { "1", "2" }, rows[1]);
        }
    }
}
