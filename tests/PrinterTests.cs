using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using SyteDor.Controllers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyteDor.Tests
{
    /// <summary>
    /// The assembly attribute turns off parallel tests, which Pdf.Printed relies on, since it takes
    /// the single new file in ~/PDF.
    /// </summary>
    public class PrinterTests : IClassFixture<TestApp>
    {
        private readonly TestApp _app;
        private readonly HttpClient _client;

        public PrinterTests(TestApp app)
        {
            _app = app;
            _client = app.CreateClient();
        }

        private static async Task<PrintResponse> Send(HttpClient client, string route, object request)
        {
            var response = await client.PostAsJsonAsync("/api/printer/" + route, request);
            return await response.Content.ReadFromJsonAsync<PrintResponse>();
        }

        /// <summary>
        /// A failed send fails the test inside Printed, before any wait for a file.
        /// </summary>
        private async Task<(string Text, int Pages)> Print(string route, object request)
        {
            return await Pdf.Printed(async () =>
            {
                var result = await Send(_client, route, request);
                Assert.True(result.Success, result.Message);
            });
        }

        /// <summary>
        /// The continuous-paper test passes a paper height of 0, the delete test 200. "extra egg"
        /// has ParentId 1 and is expected to print as "- extra egg".
        /// </summary>
        private static object Ticket(bool isDelete, float paperHeight, object ordersToHold) => new
        {
            PrinterName = "PDF",
            Hotel = "Grand Lotus",
            Outlet = "Garden Resto",
            User = "ana",
            OrderNumber = "A-17",
            Table = "Table 5",
            NumberOfGuest = 2,
            PaperWidth = 80,
            PaperHeight = paperHeight,
            MarginLeft = 5,
            MarginRight = 5,
            IsDelete = isDelete,
            Orders = new object[] { new { Qty = 2, Name = "Nasi Goreng" }, new { Qty = 1, Name = "extra egg", ParentId = 1 } },
            OrdersToHold = ordersToHold
        };

        /// <summary>
        /// The 12 columns are split evenly with integer division: 1 cell gets 12, 2 get 6, 3 get 4,
        /// and 5 cells get 2 each, using 10 of the 12.
        /// </summary>
        private static Row Cells(params string[] texts) =>
            new Row { cols = texts.Select(t => new Col { txt = t, cols = 12 / texts.Length, alg = "left" }).ToList() };

        [Fact]
        public async Task ListHoldsThePdfQueue()
        {
            string list = await _client.GetStringAsync("/api/printer/list");
            Assert.Contains("\"PDF\"", list);
        }

        [Fact]
        public async Task ImagePrintsAPage()
        {
            using var bitmap = new Bitmap(40, 20);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            string dataUrl = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());

            // The response is not checked here; only the page count of the PDF is.
            var (_, pages) = await Pdf.Printed(() => _client.PostAsJsonAsync("/api/printer/base64-image", new { base64_image = dataUrl, printer_name = "PDF" }));

            Assert.Equal(1, pages);
        }

        [Fact]
        public async Task FixedTicketOnContinuousPaperFiresAndHolds()
        {
            var (text, _) = await Print("pos-send-order", Ticket(false, 0, new object[] { new { Qty = 3, Name = "Sate Ayam" } }));

            foreach (string expected in new[] { "Grand Lotus", "Garden Resto", "Order ID: A-17", "Table 5", "2 PAX", "2 Nasi Goreng", "- extra egg", "FIRE", "HOLD", "3 Sate Ayam" })
                Assert.Contains(expected, text);
            Assert.DoesNotContain("DELETE", text);
        }

        [Fact]
        public async Task DeletedTicketMarksEveryItem()
        {
            var (text, _) = await Print("pos-send-order", Ticket(true, 200, null));

            // The text is trimmed because pdftotext output can begin with whitespace.
            Assert.StartsWith("DELETED", text.Trim());
            Assert.Contains("DELETE: Nasi Goreng", text);
            Assert.Contains("- DELETE: extra egg", text);
            Assert.DoesNotContain("FIRE", text);
        }

        [Fact]
        public async Task RowsLongerThanAPageGoOnToTheNextPages()
        {
            var rows = new List<Row>
            {
                Cells("Kitchen order"),
                new Row { cols = new List<Col> { new Col { type = "start-section", nowrapcols = "Qty" } } },
                new Row { cols = new List<Col> { new Col { txt = "Qty", bld = true }, new Col { txt = "Item", bld = true, undl = true } } }
            };
            // Forty wrapping rows on a page of height 100 have to overflow onto later pages.
            for (int n = 1; n <= 40; n++)
                rows.Add(new Row { cols = new List<Col> { new Col { txt = $"{n}x" }, new Col { txt = $"Dish number {n} with rice, egg and a name long enough to wrap" } } });
            rows.Add(new Row { cols = new List<Col> { new Col { type = "end-section" } } });
            rows.Add(new Row());
            rows.Add(Cells("Served by", "ana"));

            var (text, pages) = await Print("pos-send-order", new { PrinterName = "PDF", PaperWidth = 80, PaperHeight = 100, MarginTop = 5, MarginBottom = 5, MarginLeft = 5, MarginRight = 5, Rows = rows });

            Assert.True(pages > 1);
            // A row that does not fit goes whole to the next page: each cell stands exactly once.
            for (int n = 1; n <= 40; n++)
            {
                // The \b anchors keep "1x" from matching inside "11x", and the trailing space
                // keeps "Dish number 1 " from matching "Dish number 10".
                Assert.Single(Regex.Matches(text, $@"\b{n}x\b"));
                Assert.Single(Regex.Matches(text, $"Dish number {n} "));
            }
            Assert.Contains("Served by", text);
        }

        [Fact]
        public async Task NowrapCellLeavesLaterCellsWrapping()
        {
            string wrapped = "Second row has a long left aligned text that should wrap onto several lines because it is long";
            var rows = new List<Row> { Cells("First row left cell forced to one line and cut off here"), Cells(wrapped), Cells("END") };
            // Only the first cell is nowrap, so the rows after it must still wrap.
            rows[0].cols[0].nowrap = true;

            var (text, _) = await Print("pos-send-order", new { PrinterName = "PDF", PaperWidth = 80, MarginLeft = 5, MarginRight = 5, Rows = rows });

            // Whitespace is collapsed because pdftotext breaks wrapped text across lines.
            Assert.Contains(wrapped, Regex.Replace(text, @"\s+", " "));
        }

        [Fact]
        public async Task RowWithMoreCellsThanItsHeaderPrints()
        {
            // The header row has two cells and the data row three.
            var rows = new List<Row>
            {
                new Row { cols = new List<Col> { new Col { type = "start-section", nowrapcols = "Qty" } } },
                Cells("Qty", "Item"),
                Cells("2x", "Nasi Goreng", "55,000"),
                new Row { cols = new List<Col> { new Col { type = "end-section" } } }
            };

            var (text, _) = await Print("pos-send-order", new { PrinterName = "PDF", PaperWidth = 80, MarginLeft = 5, MarginRight = 5, Rows = rows });

            Assert.Contains("2x Nasi Goreng", text);
        }

        [Fact]
        public async Task BillFromItsFields()
        {
            var (text, _) = await Print("pos-print-bill", Bill(false));

            // The amounts are sent as text. 60,500 is printed exactly as given for TOTAL and Cash,
            // not computed.
            foreach (string expected in new[] { "Grand Lotus", "INV-9", "COPY", "Nasi Goreng", "55,000", "Service 10%", "TOTAL", "60,500", "Payment", "Cash", "Thank you" })
                Assert.Contains(expected, text);
        }

        [Fact]
        public async Task OnlyPrintPaymentLeavesTheItemsOut()
        {
            var (text, _) = await Print("pos-print-bill", Bill(true));

            Assert.Contains("Cash", text);
            Assert.DoesNotContain("Nasi Goreng", text);
            Assert.DoesNotContain("Service 10%", text);
        }

        private static object Bill(bool onlyPrintPayment) => new
        {
            PrinterName = "PDF",
            Hotel = "Grand Lotus",
            Outlet = "Garden Resto",
            Table = "Table 5",
            User = "ana",
            InvoiceNumber = "INV-9",
            IsCopy = true,
            PaperWidth = 80,
            MarginLeft = 5,
            MarginRight = 5,
            OnlyPrintPayment = onlyPrintPayment,
            Orders = new[] { new { Qty = 1, Name = "Nasi Goreng", Amount = "55,000" } },
            TaxItems = new[] { new { Key = "Service 10%", Value = "5,500" } },
            TotalPayment = "60,500",
            PaymentTitle = "Payment",
            PaymentItems = new[] { new { Key = "Cash", Value = "60,500" } },
            FooterLine1 = "Thank you"
        };

        [Fact]
        public async Task BillWithRowsPrintsTheRows()
        {
            // When Rows is given it replaces the named fields, so Hotel must not appear.
            var (text, _) = await Print("pos-print-bill", new { PrinterName = "PDF", Hotel = "Not printed", PaperWidth = 80, Rows = new[] { Cells("Room 101", "Late checkout") } });

            Assert.Contains("Room 101", text);
            Assert.Contains("Late checkout", text);
            Assert.DoesNotContain("Not printed", text);
        }

        [Fact]
        public async Task PrintToFileWritesAPostScriptFile()
        {
            string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "PrintOutput");
            // This is a separate app with configuration overrides. It shares the process with the
            // other tests.
            using var app = _app.WithWebHostBuilder(b => b.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["PrintToFile"] = "true",
                ["PrintToFileOutput"] = folder
            })));
            try
            {
                Assert.True((await Send(app.CreateClient(), "pos-send-order", Ticket(false, 0, null))).Success);
            }
            finally
            {
                // PrintToFile is static on Startup, so it is reset here; otherwise later tests
                // would write files instead of printing to the PDF queue.
                Startup.PrintToFile = false;
            }

            string file = Assert.Single(Directory.GetFiles(folder));
            // The name ends with the request's User, "ana", and the .ps extension.
            Assert.Matches(@"order-[-0-9]+-ana\.ps$", file);
            // The PostScript file is converted first so that pdftotext can read it.
            Pdf.Run("ps2pdf", file, file + ".pdf");
            Assert.Contains("Order ID: A-17", Pdf.Run("pdftotext", file + ".pdf", "-"));
        }

        [Fact]
        public async Task UnknownPrinterFails()
        {
            // A queue that does not exist has to fail with a message, even with no orders to
            // print.
            var result = await Send(_client, "pos-send-order", new { PrinterName = "NoSuchQueue", PaperWidth = 80, Orders = new object[0] });

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Message));
        }
    }
}
