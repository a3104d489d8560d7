/*
 * Defines the JSON shape of a POS bill print request. PrintBillRequest extends PrintRequest with a
 * printer choice, header and footer text, order lines, tax and payment items, page sizes and
 * flags. It can also carry a free-form layout as Rows of Col cells. The types hold data only, and
 * nothing here reads or checks them.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using SyteDor.Services;

namespace SyteDor.Controllers
{
    /// <summary>
    /// One layout line; its cols list holds that line's cells in order.
    /// </summary>
    public class Row
    {
        public List<Col> cols { get; set; }
    }

    /// <summary>
    /// Settings for one cell of a layout row, kept as plain data exactly as bound from the request.
    /// </summary>
    public class Col
    {
        public string alg { get; set; }
        public string type { get; set; }
        public bool bld { get; set; }

        public bool nowrap { get; set; }
        public bool skip { get; set; }
        public string txt { get; set; }
        public float width { get; set; }
        public int l { get; set; }
        public int cols { get; set; }
        public string nowrapcols { get; set; }
        public bool undl { get; set; }
        public bool line { get; set; }
    }

    /// <summary>
    /// A key and value pair with a time string, used for tax lines, payment lines and the client
    /// signature line.
    /// </summary>
    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Time { get; set; }
    }

    /// <summary>
    /// One order line; Amount is a string, so it binds without any number parsing.
    /// </summary>
    public class PrintBillItemRequest
    {
        public int Qty { get; set; }
        public string Name { get; set; }
        public string Amount { get; set; }
    }

    /// <summary>
    /// Inherits base64_image, printer_name and Str from PrintRequest, alongside its own
    /// PrinterName.
    /// </summary>
    public class PrintBillRequest : PrintRequest
    {
        public PrinterType PrinterType { get; set; }
        public string PrinterName { get; set; }
        public string Table { get; set; }
        public string Outlet { get; set; }
        public string Hotel { get; set; }
        public string User { get; set; }
        public string InvoiceNumber { get; set; }
        public List<PrintBillItemRequest> Orders { get; set; }
        public List<Item> TaxItems { get; set; }
        public string PaymentTitle { get; set; }
        public List<Item> PaymentItems { get; set; }
        public Item ClientSignatureItem { get; set; }
        public string TotalPayment { get; set; }
        /// <summary>
        /// These flags start as false, so a body that omits them leaves them false.
        /// </summary>
        public bool IsSplitBill { get; set; } = false;
        public string SplitBillTitle { get; set; }
        public string FooterLine1 { get; set; }
        public string FooterLine2 { get; set; }
        public string Header { get; set; }
        public bool IsCopy { get; set; } = false;
        /// <summary>
        /// Single is float; these sizes and margins are 0 when the body omits them.
        /// </summary>
        public Single TopMargin { get; set; }
        public Single FontSize { get; set; }
        public Single MarginLeft { get; set; }
        public Single MarginRight { get; set; }
        public Single MarginBottom { get; set; }
        public Single LineOffset { get; set; }
        public Single PaperWidth { get; set; }
        public Single PaperHeight { get; set; }
        public bool IsWrapText { get; set; } = false;
        public bool HideHotelName { get; set; } = false;
        public bool OnlyPrintPayment { get; set; } = false;
        public string HeaderSlot1 { get; set; }
        public string HeaderSlot2 { get; set; }
        public string HeaderSlot3 { get; set; }
        /// <summary>
        /// Null when omitted, like the other lists here.
        /// </summary>
        public List<Row> Rows { get; set; }
        public int CountryID { get; set; }
        public string Font { get; set; }
        public bool AllBold { get; set; } = false;
    }
}
