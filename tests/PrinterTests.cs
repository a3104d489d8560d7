using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyteDor.Tests
{
    public class PrinterTests : IClassFixture<TestApp>
    {
        private readonly HttpClient _client;

        public PrinterTests(TestApp factory)
        {
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task ListHoldsThePdfQueue()
        {
            string list = await _client.GetStringAsync("/api/printer/list");
            Assert.Contains("\"PDF\"", list);
        }
    }
}
