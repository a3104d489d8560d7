using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SyteDor.Controllers;
using SyteDor.Stubs;
using Xunit;

namespace SyteDor.Tests
{
    /// <summary>
    /// xUnit starts one RunningProgram and shares it among all tests of this class.
    /// </summary>
    public class UpdateCheckTests : IClassFixture<RunningProgram>
    {
        private readonly HttpClient _client = new HttpClient();
        private readonly string _url;

        public UpdateCheckTests(RunningProgram program)
        {
            _url = program.Url + "/api/checkupdate/v1";
        }

        [Fact]
        public async Task UpdateCheckComparesWithTheInstallerSitesVersion()
        {
            // The stub installer site reports version 9.1.0, and the update link is built from
            // that version.
            var site = new Cloud(new[] { "--Version", "9.1.0" });
            await site.StartAsync();
            try
            {
                var newer = await _client.GetFromJsonAsync<CheckUpdateResponse>(_url);
                Assert.True(newer.Success);
                Assert.True(newer.ShouldUpdateVersion);
                Assert.Equal("https://installer.example/SyteDor.v.9.1.0.exe", newer.LatestVersionLink);

                // Once the site's version equals the installed one, no update is offered.
                site.Version = newer.InstalledAgentVersion;
                Assert.False((await _client.GetFromJsonAsync<CheckUpdateResponse>(_url)).ShouldUpdateVersion);
            }
            finally
            {
                await site.StopAsync();
            }
        }

        [Fact]
        public async Task UpdateCheckFailsWithTheSiteDown()
        {
            // No installer site is running here, so the check reports Success false instead of
            // failing the request.
            Assert.False((await _client.GetFromJsonAsync<CheckUpdateResponse>(_url)).Success);
        }

        [Fact]
        public async Task RequesterIsTheClientThatAProxyForwards()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _url);
            // The program takes the requester from X-Forwarded-For rather than from the
            // connection.
            request.Headers.Add("X-Forwarded-For", "10.1.2.3");

            var response = await (await _client.SendAsync(request)).Content.ReadFromJsonAsync<CheckUpdateResponse>();

            Assert.Equal("10.1.2.3", response.RequesterIP);
        }
    }
}
