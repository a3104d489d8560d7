using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Threading.Tasks;
using SyteDor.Controllers;
using SyteDor.Stubs;
using Xunit;

namespace SyteDor.Tests
{
    public class KeyCardTests : IClassFixture<TestApp>
    {
        /// <summary>
        /// These times are fixed so reads can be compared exactly: check-in by date only, checkout
        /// to the second.
        /// </summary>
        private static readonly DateTime CheckIn = new DateTime(2026, 12, 14, 14, 0, 0);
        private static readonly DateTime CheckOut = new DateTime(2026, 12, 16, 12, 0, 0);
        private readonly HttpClient _client;

        public KeyCardTests(TestApp app)
        {
            _client = app.CreateClient();
        }

        private async Task<KeyCardReadResponse> Post(string action, object request)
        {
            var response = await _client.PostAsJsonAsync("/api/keycard/" + action + "/v1", request);
            return await response.Content.ReadFromJsonAsync<KeyCardReadResponse>();
        }

        /// <summary>
        /// CheckinCode defaults to "G". The Adel test passes null and then "I".
        /// </summary>
        private static object Card(KeyCardVendor vendor, int port, string room, string checkinCode = "G") => new
        {
            Vendor = vendor,
            DeviceIP = "127.0.0.1",
            DevicePort = port,
            DestinationAddress = 1,
            SourceAddress = 2,
            RoomNumber = room,
            GuestName = "John Doe",
            CheckIn = CheckIn,
            CheckOut = CheckOut,
            NumberOfCard = 1,
            CheckinCode = checkinCode,
            Str = "req-7"
        };

        /// <summary>
        /// Only syron gets its encoder on Startup.SyronPort. Every other vendor passes 0 and uses
        /// the Port the encoder reports.
        /// </summary>
        private static int Encoder(string vendor) =>
            new Encoder(vendor, vendor == "syron" ? Startup.SyronPort : 0).Port;

        [Theory]
        [InlineData(KeyCardVendor.OnIndo, "onindo", true)]
        [InlineData(KeyCardVendor.VingCard, "vingcard", true)]
        [InlineData(KeyCardVendor.Onity, "onity", true)]
        [InlineData(KeyCardVendor.Adel, "adel", true)]
        [InlineData(KeyCardVendor.Fortis, "fortis", true)]
        [InlineData(KeyCardVendor.Syron, "syron", true)]
        [InlineData(KeyCardVendor.FortisJvd, "fortisjvd", false)]
        [InlineData(KeyCardVendor.Onassis, "fortisjvd", false)]
        [InlineData(KeyCardVendor.Ventaza, "ventaza", true)]
        [InlineData(KeyCardVendor.Dekkson, null, false)]
        [InlineData(KeyCardVendor.Deluns, null, false)]
        public async Task CreateReadCheckout(KeyCardVendor vendor, string encoder, bool carriesName)
        {
            // Vendors with no encoder (Dekkson, Deluns) get port 0. Onassis shares the fortisjvd
            // encoder.
            int port = encoder is null ? 0 : Encoder(encoder);

            var created = await Post("create", Card(vendor, port, "101"));
            Assert.True(created.Success, created.Message);

            // Reads pass a null room, so the room number returned must come from the card.
            var read = await Post("read", Card(vendor, port, null));
            Assert.True(read.Success, read.Message);
            Assert.Equal("101", read.RoomNumber);
            Assert.Equal(CheckIn.Date, read.Checkin.Date);
            Assert.Equal(CheckOut, read.Checkout);
            // FortisJvd, Onassis, Dekkson and Deluns are not expected to return the guest name.
            if (carriesName)
                Assert.Equal(("John", "Doe"), (read.FirstName, read.LastName));

            var checkedOut = await Post("checkout", Card(vendor, port, "101"));
            Assert.True(checkedOut.Success, checkedOut.Message);
            // After checkout, a read gives an empty room number, not null.
            Assert.Equal("", (await Post("read", Card(vendor, port, null))).RoomNumber);
        }

        [Fact]
        public async Task AdelRefusesASecondCardForAnOccupiedRoom()
        {
            int port = Encoder("adel");
            // The first card has a null CheckinCode. The second, with "I", must be refused while
            // the room is occupied.
            Assert.True((await Post("create", Card(KeyCardVendor.Adel, port, "101", null))).Success);

            var second = await Post("create", Card(KeyCardVendor.Adel, port, "101", "I"));

            Assert.False(second.Success);
            Assert.Equal("the room is occupied", second.Message);
        }

        [Fact]
        public async Task FortisJvdReportsAnEmptyEncoder()
        {
            // No card was created on this new encoder, so the read fails with the encoder's own
            // message.
            var read = await Post("read", Card(KeyCardVendor.FortisJvd, Encoder("fortisjvd"), null));

            Assert.False(read.Success);
            Assert.Equal("No card!", read.Message);
        }

        [Fact]
        public async Task FortisJvdReadsAnEmptyRoomAsEmpty()
        {
            int port = Encoder("fortisjvd");
            // The create result is not checked. An empty room must still read back as empty, with
            // its checkout kept.
            await Post("create", Card(KeyCardVendor.FortisJvd, port, ""));

            var read = await Post("read", Card(KeyCardVendor.FortisJvd, port, null));

            Assert.True(read.Success);
            Assert.Equal("", read.RoomNumber);
            Assert.Equal(CheckOut, read.Checkout);
        }

        [Theory]
        [InlineData(KeyCardVendor.Dekkson)]
        [InlineData(KeyCardVendor.Deluns)]
        public async Task LockSdkRefusesAnEmptyRoom(KeyCardVendor vendor)
        {
            // These vendors use no encoder, so port 0 is never contacted; the empty room alone
            // causes the failure.
            var created = await Post("create", Card(vendor, 0, ""));

            Assert.False(created.Success);
            Assert.Equal("Invalid room number", created.Message);
        }

        [Fact]
        public async Task VentazaWritesOnTheEncoderEachRequestNames()
        {
            // With two encoders, the second card must land on the encoder its request names, not
            // on the first one used.
            int first = Encoder("ventaza"), second = Encoder("ventaza");
            Assert.True((await Post("create", Card(KeyCardVendor.Ventaza, first, "101"))).Success);

            var created = await Post("create", Card(KeyCardVendor.Ventaza, second, "202"));

            Assert.True(created.Success, created.Message);
            Assert.Equal("202", (await Post("read", Card(KeyCardVendor.Ventaza, second, null))).RoomNumber);
        }

        /// <summary>
        /// This list is static so that silent connections stay referenced and open for the rest of
        /// the run.
        /// </summary>
        private static readonly List<TcpClient> Held = new List<TcpClient>();

        /// <summary>
        /// An encoder that takes each command and then closes the connection without a reply, or,
        /// silent, holds the connection and never answers.
        /// </summary>
        private static int MuteEncoder(bool silent)
        {
            // Port 0 lets the OS choose a free port, which is read back below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Waits for the first bytes of a command, so the close or hold comes after the
                    // request has been sent.
                    _ = await client.GetStream().ReadAsync(new byte[4096]);
                    if (silent)
                        lock (Held)
                            Held.Add(client);
                    else
                        client.Close();
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Theory]
        [InlineData(KeyCardVendor.Fortis, "create")]
        [InlineData(KeyCardVendor.Fortis, "checkout")]
        [InlineData(KeyCardVendor.VingCard, "read")]
        [InlineData(KeyCardVendor.VingCard, "checkout")]
        public async Task AnEncoderThatClosesWithoutAReplyFails(KeyCardVendor vendor, string action)
        {
            var result = await Post(action, Card(vendor, MuteEncoder(false), "101"));

            Assert.False(result.Success);
        }

        [Fact]
        public async Task AnEncoderThatNeverAnswersFailsAfterAMinute()
        {
            int port = MuteEncoder(true);

            // The three requests run together, so their wait times overlap instead of adding up.
            var results = await Task.WhenAll(Post("read", Card(KeyCardVendor.Fortis, port, null)),
                Post("read", Card(KeyCardVendor.VingCard, port, null)),
                Post("create", Card(KeyCardVendor.Adel, port, "101")));

            Assert.All(results, result => Assert.False(result.Success));
        }

        [Theory]
        [InlineData(KeyCardVendor.OnIndo)]
        [InlineData(KeyCardVendor.VingCard)]
        [InlineData(KeyCardVendor.Onity)]
        [InlineData(KeyCardVendor.Adel)]
        [InlineData(KeyCardVendor.Fortis)]
        [InlineData(KeyCardVendor.FortisJvd)]
        public async Task AnEncoderThatIsNotListeningFails(KeyCardVendor vendor)
        {
            // Takes a free port from the OS and releases it again, so nothing is listening there
            // when the read connects.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var read = await Post("read", Card(vendor, port, null));

            Assert.False(read.Success);
            // Every vendor listed here must pass the refusal through in its message.
            Assert.Contains("refused", read.Message);
        }
    }
}
