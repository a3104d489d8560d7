using System;
using System.Collections.Generic;
using SyteDor.Controllers;

namespace SyteDor.Services
{
    /// <summary>
    /// Prints a bill through PosSendOrder's Rows layout. A bill without Rows has its named fields
    /// turned into Rows first.
    /// </summary>
    public static class PosPrintBill
    {
        public static PrintResponse Invoke(PrintBillRequest bill)
        {
            // The bill's TopMargin goes to MarginTop; all the other settings keep their names.
            return PosSendOrder.Invoke(new PrintSendOrderRequest
            {
                PrinterName = bill.PrinterName,
                PrinterType = bill.PrinterType,
                User = bill.User,
                Font = bill.Font,
                FontSize = bill.FontSize,
                MarginTop = bill.TopMargin,
                MarginLeft = bill.MarginLeft,
                MarginRight = bill.MarginRight,
                MarginBottom = bill.MarginBottom,
                LineOffset = bill.LineOffset,
                PaperWidth = bill.PaperWidth,
                PaperHeight = bill.PaperHeight,
                AllBold = bill.AllBold,
                Str = bill.Str,
                Rows = bill.Rows is { Count: > 0 } ? bill.Rows : BillRows(bill)
            });
        }

        /// <summary>
        /// Header, hotel and table lines, the items, taxes and total, then the payment and the
        /// footer. OnlyPrintPayment keeps the payment part alone.
        /// </summary>
        private static List<Row> BillRows(PrintBillRequest bill)
        {
            var rows = new List<Row>();
            // Every part except the payment title, items and signature is left out when
            // OnlyPrintPayment is set.
            if (!bill.OnlyPrintPayment)
            {
                Centered(rows, bill.Header, true);
                Centered(rows, bill.HeaderSlot1);
                Centered(rows, bill.HeaderSlot2);
                Centered(rows, bill.HeaderSlot3);
                if (!bill.HideHotelName)
                    Centered(rows, bill.Hotel, true);
                Centered(rows, bill.Outlet);
                Pair(rows, bill.Table, bill.User);
                // This is the server's local time when the rows are built, not a time taken from
                // the bill, for example "14 Dec 2026, 14:00:00".
                Pair(rows, bill.InvoiceNumber, DateTime.Now.ToString("dd MMM yyyy, HH:mm:ss"));
                if (bill.IsCopy)
                    Centered(rows, "COPY", true);
                if (bill.IsSplitBill)
                    Centered(rows, bill.SplitBillTitle, true);
                // Empty rows print as blank lines that separate the sections.
                rows.Add(new Row());

                // A null Orders or TaxItems prints no lines instead of throwing.
                foreach (var order in bill.Orders ?? new List<PrintBillItemRequest>())
                {
                    // The widths 2 + 6 + 4 fill the 12-column row. Names wrap only when IsWrapText
                    // is set.
                    rows.Add(new Row
                    {
                        cols = new List<Col>
                        {
                            new Col { txt = order.Qty.ToString(), cols = 2, alg = "left" },
                            new Col { txt = order.Name, cols = 6, alg = "left", nowrap = !bill.IsWrapText },
                            new Col { txt = order.Amount, cols = 4, alg = "right" }
                        }
                    });
                }
                rows.Add(new Row());
                foreach (var tax in bill.TaxItems ?? new List<Item>())
                    Pair(rows, tax.Key, tax.Value);
                // TOTAL always gets a row, even when TotalPayment is empty, because its left text
                // is never empty. The amount is printed as given, and nothing is summed.
                Pair(rows, "TOTAL", bill.TotalPayment, true);
                rows.Add(new Row());
            }

            Centered(rows, bill.PaymentTitle, true);
            foreach (var payment in bill.PaymentItems ?? new List<Item>())
                Pair(rows, payment.Key, payment.Value);
            // A null ClientSignatureItem adds no row.
            if (bill.ClientSignatureItem is not null)
                Pair(rows, bill.ClientSignatureItem.Key, bill.ClientSignatureItem.Value);

            if (!bill.OnlyPrintPayment)
            {
                rows.Add(new Row());
                Centered(rows, bill.FooterLine1);
                Centered(rows, bill.FooterLine2);
            }
            return rows;
        }

        /// <summary>
        /// Null or empty text adds no row, so unset header slots and footers leave no gap.
        /// </summary>
        private static void Centered(List<Row> rows, string txt, bool bold = false)
        {
            if (!string.IsNullOrEmpty(txt))
                rows.Add(new Row { cols = new List<Col> { new Col { txt = txt, cols = 12, alg = "center", bld = bold } } });
        }

        /// <summary>
        /// This is skipped only when both sides are empty. If one side is empty, the row still
        /// prints with a blank 6-column cell.
        /// </summary>
        private static void Pair(List<Row> rows, string left, string right, bool bold = false)
        {
            if (string.IsNullOrEmpty(left) && string.IsNullOrEmpty(right))
                return;
            rows.Add(new Row
            {
                cols = new List<Col>
                {
                    new Col { txt = left, cols = 6, alg = "left", bld = bold },
                    new Col { txt = right, cols = 6, alg = "right", bld = bold }
                }
            });
        }
    }
}
