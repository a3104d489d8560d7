/*
 * Serves the printer endpoints. It lists the installed printers, prints a base64 image on a named
 * printer, and passes bill and send-order requests to the PosPrintBill and PosSendOrder services,
 * returning their PrintResponse. The image path decodes the string into an Image, sets the printer
 * name on a PrintDocument and draws the image in the PrintPage handler when Print runs.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SyteDor;
using SyteDor.Services;

namespace SyteDor.Controllers
{
    /// <summary>
    /// Outcome returned by the POS print services.
    /// </summary>
    public class PrintResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Str { get; set; }

    }


    /// <summary>
    /// Base of both POS print bodies, so those bodies also carry an image string and a printer
    /// name.
    /// </summary>
    public class PrintRequest
    {
        public string base64_image { get; set; }
        public string printer_name { get; set; }
        public string Str { get; set; }

    }

    [ApiController]
    [Route("api/[controller]")]
    public class PrinterController : BaseController
    {
        private readonly ILogger<PrinterController> _logger;

        public PrinterController(ILogger<PrinterController> logger)
        {
            _logger = logger;
        }
        
        [HttpGet("list")]
        public PrinterSettings.StringCollection ReadV1()
        {
            // Names of the printers installed on the machine that runs this service.
            return PrinterSettings.InstalledPrinters;
        }

        [HttpPost("base64-image")]
        public void Base64Image(PrintRequest req)
        {
            using var pd = new PrintDocument();
            // Drops the first 22 characters before decoding; a shorter string throws
            // ArgumentOutOfRangeException, and invalid base64 throws FormatException in LoadImage.
            using var image = LoadImage(req.base64_image.Substring(22));
            pd.PrinterSettings.PrinterName = req.printer_name;
            pd.PrintPage += delegate(object sender, PrintPageEventArgs args)
            {
                // Scales the image into the page's margin rectangle; HasMorePages is never set, so
                // one page prints.
                args.Graphics.DrawImage(image, args.MarginBounds);
            };

            // Print raises PrintPage before it returns, so image is not yet disposed when it is
            // drawn.
            pd.Print();
        }
        private Image LoadImage(string base64Image)
        {
            var bytes = Convert.FromBase64String(base64Image);
            // The stream stays open as long as the image: GDI+ reads the image from it while it is
            // drawn. A MemoryStream holds no handle, so the collector takes it with the image.
            return Image.FromStream(new MemoryStream(bytes));
        }

        [HttpPost("pos-print-bill")]
        public PrintResponse PosPrintBill(PrintBillRequest req)
        {
            return SyteDor.Services.PosPrintBill.Invoke(req);
        }

        [HttpPost("pos-send-order")]
        public PrintResponse PosSendOrder(PrintSendOrderRequest req)
        {
            return SyteDor.Services.PosSendOrder.Invoke(req);
        }
    }
}
