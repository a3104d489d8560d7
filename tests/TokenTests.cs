using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using AspNetCoreVueStarter.Models;
using CommandLine;
using SyteDor.Controllers;
using Xunit;

namespace SyteDor.Tests
{
    public class TokenTests
    {
        /// <summary>
        /// A first start, on a folder without sytedor.db, and a client of that program.
        /// </summary>
        private static (TestApp App, HttpClient Client, string Token) FirstStart()
        {
            // File.Delete does not throw when the file is absent, so every test begins from a
            // first start.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "sytedor.db"));
            var app = new TestApp();
            var client = app.CreateClient();
            // App.Db is shared, static state; Single asserts that a first start stores exactly one
            // token.
            return (app, client, App.Db.Table<Token>().Single().TokenString);
        }

        private static HttpRequestMessage WithToken(HttpMethod method, string url, string token)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Add("token", token);
            return request;
        }

        [Fact]
        public async Task FirstStartMakesTheAdminAndATokenThatListsTokens()
        {
            var (app, client, token) = FirstStart();
            using (app)
            {
                var response = await client.SendAsync(WithToken(HttpMethod.Get, "/api/token/v1", token));

                response.EnsureSuccessStatusCode();
                Assert.Equal(token, (await response.Content.ReadFromJsonAsync<Token[]>()).Single().TokenString);
                Assert.Equal("admin", App.Db.Table<User>().Single().UserName);
            }

            // A second start on the existing database must add no user and no token.
            using var second = new TestApp();
            second.CreateClient();
            Assert.Single(App.Db.Table<User>());
            Assert.Single(App.Db.Table<Token>());
        }

        [Fact]
        public async Task NewTokenCarriesTheCallersUidAndDeleteRemovesIt()
        {
            var (app, client, token) = FirstStart();
            using var _ = app;

            var response = await client.SendAsync(WithToken(HttpMethod.Post, "/api/token/new/v1", token));
            var made = await response.Content.ReadFromJsonAsync<Token>();

            // The new token's uid claim is the caller's, and the admin made on first start has uid
            // 1.
            Assert.Equal("1", BaseController.DecodeToken(made.TokenString)["uid"].ToString());
            var delete = WithToken(HttpMethod.Delete, "/api/token/v1", token);
            delete.Content = JsonContent.Create(made);
            (await client.SendAsync(delete)).EnsureSuccessStatusCode();
            Assert.DoesNotContain(App.Db.Table<Token>(), t => t.Id == made.Id);
        }

        [Fact]
        public async Task TokensOfAnotherUserAreNeitherListedNorDeleted()
        {
            var (app, client, token) = FirstStart();
            using var _ = app;
            // Inserted straight into the database, with uid 2, so it belongs to a user other than
            // the caller.
            var other = new Token { Id = "other", TokenString = BaseController.CreateToken(new { id = "other", uid = 2 }) };
            App.Db.Insert(other);

            var listed = await (await client.SendAsync(WithToken(HttpMethod.Get, "/api/token/v1", token))).Content.ReadFromJsonAsync<Token[]>();
            var delete = WithToken(HttpMethod.Delete, "/api/token/v1", token);
            delete.Content = JsonContent.Create(other);
            await client.SendAsync(delete);

            Assert.Equal(token, Assert.Single(listed).TokenString);
            // A request without a token header gets an empty list rather than an error.
            Assert.Empty(await client.GetFromJsonAsync<Token[]>("/api/token/v1"));
            Assert.Contains(App.Db.Table<Token>(), t => t.Id == "other");
        }

        [Fact]
        public async Task DownloadNeedsAStoredToken()
        {
            var (app, client, token) = FirstStart();
            using var _ = app;
            // The agent is read from ClientApp/dist under the current directory, so the test
            // places a file there and the finally block removes it.
            string exe = Path.Combine(Directory.GetCurrentDirectory(), "ClientApp/dist", "SyteDor.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllBytes(exe, new byte[] { 77, 90, 1, 2 });
            try
            {
                // The token cookie must be found both alone and after another cookie.
                foreach (string cookie in new[] { "token=" + token, "lang=en; token=" + token })
                {
                    var download = new HttpRequestMessage(HttpMethod.Get, "/download/agent");
                    download.Headers.Add("Cookie", cookie);
                    // The agent's bytes come back unchanged.
                    Assert.Equal(new byte[] { 77, 90, 1, 2 }, await (await client.SendAsync(download)).Content.ReadAsByteArrayAsync());
                }

                var unknown = new HttpRequestMessage(HttpMethod.Get, "/download/agent");
                unknown.Headers.Add("Cookie", "token=forged");
                // A token that is not stored gets a JSON string naming the cookie value, not the
                // file.
                Assert.Equal("\"Cookie not found: forged\"", await (await client.SendAsync(unknown)).Content.ReadAsStringAsync());

                // With no cookie the message has a trailing space and no value.
                Assert.Equal("\"Cookie not found \"", await client.GetStringAsync("/download/agent"));
            }
            finally
            {
                File.Delete(exe);
            }
        }

        [Fact]
        public async Task ClientPagesAreServed()
        {
            using var app = new TestApp();

            Assert.Contains("SyteDor", await app.CreateClient().GetStringAsync("/"));
        }

        [Fact]
        public void ArgumentsGiveModePortAndHttps()
        {
            Assert.True(Arguments.TryGetOptions(new[] { "sytedor", "--mode", "attach", "-p", "3000", "--https" }, false, out var mode, out var port, out var https));
            Assert.Equal(("attach", (ushort)3000, true), (mode, port, https));

            // With no options the defaults are mode start, port 8080 and no https.
            Assert.True(Arguments.TryGetOptions(new[] { "sytedor" }, false, out mode, out port, out https));
            Assert.Equal(("start", (ushort)8080, false), (mode, port, https));
        }

        [Theory]
        [InlineData("-m", "serve")]
        [InlineData("--port", "70000")]
        [InlineData("--port", null)]
        public void ArgumentsRefuseABadModeOrPort(string option, string value)
        {
            string[] args = value is null ? new[] { option } : new[] { option, value };

            Assert.False(Arguments.TryGetOptions(args, false, out _, out _, out _));
        }
    }
}
