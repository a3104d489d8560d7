using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyteDor.Controllers;
using SyteDor.Stubs;
using Xunit;

namespace SyteDor.Tests
{
    /// <summary>
    /// The stand-in cloud, and the program started with elnetix-config.json beside it holding a
    /// token of hotel-1 two days from expiry.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        /// <summary>
        /// Program.Main looks for this file in the base directory, so tests write it there.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "elnetix-config.json");

        public Cloud Cloud { get; } = new Cloud(new string[0]);
        public string FirstToken { get; }
        public string TokenAfterStart { get; }
        public RunningProgram Program { get; }

        public AgentFixture()
        {
            Cloud.StartAsync().Wait();
            // The config has to exist before the program starts, because Main checks for it only
            // once, at start.
            FirstToken = WriteConfig("hotel-1", 2);
            Program = new RunningProgram();
            // Waiting for both topics means the token read next comes after the agent has had its
            // chance to replace it.
            WaitForSubscribers("hotel-1").Wait();
            TokenAfterStart = ConfigToken();
        }

        public string WriteConfig(string hotelId, double days)
        {
            string token = Cloud.Issue(hotelId, days);
            // The field names match what Main reads: env and token. Each call overwrites the
            // single shared file.
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(new { token, env = "development" }));
            return token;
        }

        public static string ConfigToken() => JObject.Parse(File.ReadAllText(ConfigPath))["token"].ToString();

        public async Task WaitForSubscribers(string hotelId)
        {
            // This allows at most 150 tries of 200 ms, about 30 seconds. A timeout returns without
            // failing, so callers assert afterwards.
            for (int tries = 0; tries < 150 && (Cloud.Subscribers(hotelId + "-pos") == 0 || Cloud.Subscribers(hotelId + "-keycard") == 0); tries++)
                await Task.Delay(200);
        }

        /// <summary>
        /// Publishes a command on the topic and returns what was published on its reply topic once
        /// that holds the given number of messages.
        /// </summary>
        public async Task<List<string>> Command(string topic, object command, int replies = 1)
        {
            // The command's e field names its reply topic. A command without e throws here.
            string replyTopic = JObject.FromObject(command)["e"].ToString();
            await Cloud.Publish(topic, JsonConvert.SerializeObject(command));
            // When replies is 0 there is no wait, and whatever has arrived so far is returned.
            for (int tries = 0; tries < 150 && Cloud.Messages(replyTopic).Count < replies; tries++)
                await Task.Delay(200);
            return Cloud.Messages(replyTopic);
        }

        public void Dispose()
        {
            // The program stops before its config file is deleted and before the cloud goes away.
            Program.Dispose();
            File.Delete(ConfigPath);
            Cloud.StopAsync().Wait();
        }
    }

    public class AgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture _agent;

        public AgentTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void AgentRefreshesATokenNearExpiryAndSubscribesItsTasks()
        {
            string token = _agent.TokenAfterStart;

            Assert.NotEqual(_agent.FirstToken, token);
            var payload = JObject.Parse(Jose.JWT.Payload(token));
            // A token two days from expiry must have been replaced by one valid for more than 20
            // days.
            Assert.True((DateTime)payload["exp"] > DateTime.Now.AddDays(20));
            // Exactly one subscriber per topic, so the agent subscribed once, not once per token.
            Assert.Equal(1, _agent.Cloud.Subscribers("hotel-1-pos"));
            Assert.Equal(1, _agent.Cloud.Subscribers("hotel-1-keycard"));
        }

        [Fact]
        public async Task AgentKeepsATokenWithTenDaysLeft()
        {
            // This overwrites the shared config, which only programs started afterwards read.
            string token = _agent.WriteConfig("hotel-2", 10);
            using var second = new RunningProgram();
            await _agent.WaitForSubscribers("hotel-2");

            Assert.Equal(1, _agent.Cloud.Subscribers("hotel-2-pos"));
            // A token with ten days left is expected to stay in the file unchanged.
            Assert.Equal(token, AgentFixture.ConfigToken());
        }

        [Fact]
        public async Task PingGetsPong()
        {
            var replies = await _agent.Command("hotel-1-pos", new { t = "ping", e = "reply-ping" });

            Assert.Equal("pong", JObject.Parse(Assert.Single(replies))["t"].ToString());
        }

        [Fact]
        public async Task UnknownCommandGetsNoReply()
        {
            // The ping below shares this reply topic, so Assert.Single fails if the unknown
            // command was answered.
            await _agent.Command("hotel-1-pos", new { t = "dance", e = "reply-unknown" }, 0);
            var replies = await _agent.Command("hotel-1-pos", new { t = "ping", e = "reply-unknown" });

            Assert.Equal("pong", JObject.Parse(Assert.Single(replies))["t"].ToString());
        }

        [Fact]
        public async Task KeycardCommandsReachTheService()
        {
            int port = new Encoder("adel", 0).Port;
            var card = new { DeviceIP = "127.0.0.1", DevicePort = port, DestinationAddress = 1, SourceAddress = 2, RoomNumber = "204", GuestName = "Ana Lee", CheckIn = DateTime.Today, CheckOut = DateTime.Today.AddDays(1), Str = "k-1" };

            // The created card is not checked here; only the read that follows is asserted.
            await _agent.Command("hotel-1-keycard", new { t = "keycard-4-create", e = "reply-create", card.DeviceIP, card.DevicePort, card.DestinationAddress, card.SourceAddress, card.RoomNumber, card.GuestName, card.CheckIn, card.CheckOut });
            var replies = await _agent.Command("hotel-1-keycard", new { t = "keycard-4-read", e = "reply-read", card.DeviceIP, card.DevicePort, card.DestinationAddress, card.SourceAddress, card.Str });

            var read = JsonConvert.DeserializeObject<KeyCardReadResponse>(Assert.Single(replies));
            Assert.True(read.Success, read.Message);
            // Only the first name is compared: GuestName "Ana Lee" is expected to read back as
            // FirstName "Ana".
            Assert.Equal(("204", "Ana", "k-1"), (read.RoomNumber, read.FirstName, read.Str));
        }

        [Fact]
        public async Task PrintCommandPrintsAndAnswers()
        {
            List<string> replies = null;
            // Printed takes its snapshot of ~/PDF first, so the command is sent inside the
            // callback.
            var (text, _) = await Pdf.Printed(async () => replies = await _agent.Command("hotel-1-pos", new
            {
                t = "pos-send-order",
                e = "reply-print",
                PrinterName = "PDF",
                Hotel = "Grand Lotus",
                OrderNumber = "B-2",
                PaperWidth = 80,
                Orders = new[] { new { Qty = 1, Name = "Es Teh" } }
            }));

            Assert.True(JsonConvert.DeserializeObject<PrintResponse>(Assert.Single(replies)).Success);
            Assert.Contains("Order ID: B-2", text);
            Assert.Contains("1 Es Teh", text);
        }
    }
}
