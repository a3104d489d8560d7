/*
 * Defines data shapes for printer listing, column layout and send-order printing.
 * PrintSendOrderRequest extends PrintRequest with a printer choice, page sizes, an order number
 * and two lists of PrintSendOrderItem lines. The types hold data only.
 */
using System.Collections.Generic;

namespace SyteDor.Controllers
{
    public class PrinterInfo
    {
        public string Name { get; set; }
        public string PortName { get; set; }
        public string Network { get; set; }
    }

    public class ColumnInfo
    {
        public string Text { get; set; }
        public string Align { get; set; }
        public int ColumnWidth { get; set; }
    }

    /// <summary>
    /// ParentId is nullable, so an item may have no parent, and it is null when the body omits it.
    /// </summary>
    public class PrintSendOrderItem
    {
        public int Qty { get; set; }
        public string Name { get; set; }
        public int? ParentId { get; set; }
    }

    /// <summary>
    /// Uses float where PrintBillRequest uses Single; both are the same type.
    /// </summary>
    public class PrintSendOrderRequest : PrintRequest
    {
        public string PrinterName { get; set; }
        public string Table { get; set; }
        public string Outlet { get; set; }
        public string Hotel { get; set; }
        public string User { get; set; }
        public float MarginTop { get; set; }
        public float FontSize { get; set; }
        public float MarginLeft { get; set; }
        public float MarginRight { get; set; }
        public float MarginBottom { get; set; }
        public int NumberOfGuest { get; set; }
        public string Font { get; set; }
        public float LineOffset { get; set; }
        public float PaperWidth { get; set; }
        public float PaperHeight { get; set; }
        public string OrderNumber { get; set; }
        public List<PrintSendOrderItem> Orders { get; set; }
        public List<PrintSendOrderItem> OrdersToHold { get; set; }
        /// <summary>
        /// Nullable, unlike PrintBillRequest.PrinterType, so an omitted value stays null instead of
        /// taking the enum's default.
        /// </summary>
        public PrinterType? PrinterType { get; set; }
        public bool IsDelete { get; set; }
        public List<Row> Rows { get; set; }
        /// <summary>
        /// Only AllBold has an explicit default, but every bool here is false when omitted.
        /// </summary>
        public bool AllBold { get; set; } = false;
    }
}
