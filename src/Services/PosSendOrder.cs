/*
 * Prints an order ticket through System.Drawing printing and then waits on the local Windows print
 * queue until the jobs there finish. Invoke stores the request in the static req field, fills in a
 * default printer type and font, and picks a per-model path that calls PrintWrapperFunctionV2.
 * That method builds a PrintDocument (or a print-to-file job), sets a custom paper size, resets
 * rowIndex and calls Print. Print then raises PrintDocument_PrintPage once per page. The handler
 * reads the request only through req and resumes at rowIndex, so these static fields are shared by
 * every call. PrintWrapperFunction draws only the fixed ticket layout in an inline handler and
 * waits on the queue in the same way.
 */
using System;
using Newtonsoft.Json;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using SyteDor.Controllers;
using NLog;
using System.Drawing.Printing;
using System.Drawing;
using System.Printing;
using System.Threading;
using System.IO;

namespace SyteDor.Services
{
    class PosSendOrder
    {
        /// <summary>
        /// The request being printed. Invoke sets it, and PrintDocument_PrintPage reads it, because
        /// the print event passes no request to the handler.
        /// </summary>
        public static PrintSendOrderRequest req;
        /// <summary>
        /// Content width in points. PrintDocument_PrintPage recomputes it on every page as page
        /// width minus the left and right margins.
        /// </summary>
        public static float amountAreaWidth;
        /// <summary>
        /// Index into req.Rows of the next row to draw. It keeps its value between PrintPage
        /// events, so each new page resumes at the row that did not fit on the page before. It must
        /// be zero before Print starts.
        /// </summary>
        public static int rowIndex;
        /// <summary>
        /// The font size used for the page, taken from req.FontSize, with 8.5 pt when the request
        /// gives zero.
        /// </summary>
        public static float fontSize;
        /// <summary>
        /// Left margin in points, copied from the request on every page. The drawing pass resets x
        /// to this value at the start of each row.
        /// </summary>
        public static float marginLeft;
        public static float marginRight;

        /// <summary>
        /// Starts from a success response and turns it into a failure, with the exception's message
        /// logged at Info level, only when the chosen print path throws. It returns after
        /// PrintWrapperFunctionV2 has returned, which includes the wait on the print queue.
        /// </summary>
        public static PrintResponse Invoke(PrintSendOrderRequest request) {
            NLog.ILogger log = LogManager.GetCurrentClassLogger();
            // Stored before the defaults below are applied, so the defaults are written into the
            // same object that the page handler later reads. The caller's request object is
            // therefore changed.
            req = request;

            PrintResponse response = new PrintResponse
            {
                Success = true,
                Str = request.Str,
                Message = "Print success"
            };

            try {
                // A missing printer type becomes EPSON_TM_U220. Any type not named in the switch
                // also takes that path through the default case.
                if (req.PrinterType is null) {
                    req.PrinterType = PrinterType.EPSON_TM_U220;
                }
                // Both a null font and the literal "default" become Arial, which every Font
                // created in the page handler then uses.
                if (req.Font is null || req.Font == "default")
                    req.Font = "Arial";

                // Only the fixed width argument differs between the two model paths. Both pass 16
                // as the trim limit and both call PrintWrapperFunctionV2.
                switch (req.PrinterType)
                {
                    case PrinterType.EPSON_TM_U220:
                        PosSendOrder_EPSON_TM_U220(req);
                        break;
                    case PrinterType.MATRIX_POINT_TM_P58II:
                        PosSendOrder_MATRIX_POINT_TM_P58II(req);
                        break;
                    default:
                        PosSendOrder_EPSON_TM_U220(req);
                        break;
                }
            } catch (Exception e) {
                response.Success = false;
                response.Message = e.Message;
                log.Info(e.Message);
            }

            return response;
        }

        /// <summary>
        /// Passes 180 pt as the width for this model. On the page, the layout width is recomputed
        /// from the paper size and margins.
        /// </summary>
        public static void PosSendOrder_EPSON_TM_U220(PrintSendOrderRequest req)
        {
            float amountAreaWidth = 180f;
            PrintWrapperFunctionV2(req, amountAreaWidth, 16);
        }

        /// <summary>
        /// Passes 135.36 pt as the width for this model. As on the other path, the page handler
        /// derives the layout width from the paper size and margins.
        /// </summary>
        public static void PosSendOrder_MATRIX_POINT_TM_P58II(PrintSendOrderRequest req)
        {
            float amountAreaWidth = 135.36F;
            PrintWrapperFunctionV2(req, amountAreaWidth, 16);
        }

        /// <summary>
        /// Makes a value usable inside a file name by replacing each character that
        /// Path.GetInvalidFileNameChars reports with an underscore. For example, "Bar:1" becomes
        /// "Bar_1" on Windows, and null becomes an empty string.
        /// </summary>
        private static string FileNamePart(string value)
        {
            if (value is null)
                return "";
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        }

        /// <summary>
        /// Sets up the document, prints it, then blocks until the jobs seen in the target queue
        /// report completion. Page content comes entirely from PrintDocument_PrintPage through the
        /// static req field.
        /// </summary>
        public static void PrintWrapperFunctionV2(PrintSendOrderRequest req, float amountAreaWidth, int articleNameTrimLimit)
        {
            PrintDocument printDocument = new PrintDocument();
            printDocument.PrinterSettings.PrinterName = req.PrinterName;

            // In print-to-file mode, the request's printer is replaced by the configured one, and
            // output goes to a .ps file. The file name is built from an optional "delete-" prefix,
            // "order-", a timestamp to the second and the sanitised user, for example
            // "delete-order-<timestamp>-bar 1.ps".
            if (Startup.PrintToFile) {
                printDocument.PrinterSettings.PrinterName = Startup.PrintToFilePrinterName;
                printDocument.PrinterSettings.PrintToFile = true;
                printDocument.PrinterSettings.PrintFileName = Path.Combine(Startup.PrintToFileOutput, $"{(req.IsDelete ? "delete-" : "")}order-{DateTime.Now.ToString("yyyy-MM-dd-HHmmss")}-{FileNamePart(req.User)}.ps");
                // The print file is not written into a folder that is not there.
                Directory.CreateDirectory(Startup.PrintToFileOutput);
            }

            // Converts millimetres to hundredths of an inch and rounds up to a multiple of 10. For
            // a 58 mm width: 5.8 cm / 2.54 = 2.2835 in, times 100 gives 228.35, the ceiling is
            // 229, divided by 10 is 22.9, which rounds to 23, times 10 gives 230. An 80 mm width
            // gives 314.96, then 315, then 31.5, which Math.Round takes to 32, so 320.
            printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom " + req.PaperWidth + " x " + req.PaperHeight + " mm",
            (int)Math.Round(Math.Ceiling(req.PaperWidth / 10f / 2.54 * 100d) / 10d) * 10,
            (int)Math.Round(Math.Ceiling(req.PaperHeight / 10f / 2.54 * 100d) / 10d) * 10);
            // Continuous paper keeps the queue's own paper length: a page of no height prints
            // nothing.
            if (req.PaperHeight == 0)
                printDocument.DefaultPageSettings.PaperSize.Height = printDocument.PrinterSettings.DefaultPageSettings.PaperSize.Height;

            // Resets the shared row cursor so this document starts at the first row, whatever an
            // earlier print left in it.
            rowIndex = 0;

            // Print raises PrintPage repeatedly until the handler leaves HasMorePages false. Each
            // page is rendered inside this call.
            printDocument.PrintPage += new PrintPageEventHandler(PrintDocument_PrintPage);
            printDocument.Print();

            NLog.ILogger logLock = LogManager.GetCurrentClassLogger();
            try
            {
                // The queue name is the printer actually used, which is the print-to-file printer
                // when that mode is on.
                string queueName = printDocument.PrinterSettings.PrinterName;
                using PrintServer server = new LocalPrintServer();
                using PrintQueue queue = new PrintQueue(server, queueName, PrintSystemDesiredAccess.AdministratePrinter);

                // Pauses the queue while its job list is read and counted, then resumes it. The
                // count is taken from the snapshot returned by GetPrintJobInfoCollection.
                queue.Pause();
                PrintJobInfoCollection jobs = queue.GetPrintJobInfoCollection();

                int initNumberOfJobs = 0;
                foreach (PrintSystemJobInfo job in jobs)
                {
                    initNumberOfJobs++;
                }
                queue.Resume();

                // Polls each job in the snapshot, in order and without a pause, refreshing both
                // the queue and the job until the job reports completed, deleted or printed. The
                // counter drops once per finished job, and the loop stops when it reaches zero.
                foreach (PrintSystemJobInfo job in jobs)
                {
                    bool jobCompleted = false;
                    while (!jobCompleted)
                    {
                        queue.Refresh();
                        job.Refresh();
                        jobCompleted = job.IsCompleted || job.IsDeleted || job.IsPrinted;
                    }

                    if (jobCompleted)
                        initNumberOfJobs--;

                    if (initNumberOfJobs < 1)
                        break;
                }
                // A further half-second wait after the last job has reported finished, before
                // returning to Invoke.
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                logLock.Info(ex);
            }
        }

        /// <summary>
        /// Draws one page. With no Rows it draws the fixed order ticket on a single page. Otherwise
        /// it draws the generic row and column layout, starting at the static rowIndex and
        /// returning early when the next row would cross the bottom margin.
        /// </summary>
        public static void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // On paged paper, the page is first marked as having a successor. Each early return
            // for overflow leaves this true, so Print calls the handler again. Only the fixed
            // ticket branch and the end of the rows set it back to false.
            if (req.PaperHeight != 0) {
                e.HasMorePages = true;
            }

            // Writes the same custom paper size into the default page settings. pageHeight and
            // pageWidth below are read from these settings.
            PageSettings ps = e.PageSettings.PrinterSettings.DefaultPageSettings;
            ps.PaperSize = new PaperSize("Custom " + req.PaperWidth + " x " + req.PaperHeight + " mm",
                (int)Math.Round(Math.Ceiling(req.PaperWidth / 10f / 2.54 * 100d) / 10d) * 10,
                (int)Math.Round(Math.Ceiling(req.PaperHeight / 10f / 2.54 * 100d) / 10d) * 10);

            // Right alignment is used for the user name and right-aligned cells, and center
            // alignment for the FIRE/HOLD banners and centered cells. Left and center text is
            // trimmed at a character boundary when it overflows.
            StringFormat leftFormat = new StringFormat();
            StringFormat rightFormat = new StringFormat();
            StringFormat centerFormat = new StringFormat();
            rightFormat.Alignment = StringAlignment.Far;
            centerFormat.Alignment = StringAlignment.Center;
            leftFormat.Alignment = StringAlignment.Near;
            leftFormat.Trimming = StringTrimming.Character;
            centerFormat.Trimming = StringTrimming.Character;

            // A font size of zero means the request left it unset, and 8.5 pt is used instead.
            fontSize = req.FontSize;
            if (fontSize == 0) {
                fontSize = 8.5f;
            }

            Font foodArticleFont = new Font(req.Font, fontSize, FontStyle.Regular, GraphicsUnit.Point);
            Font boldArticleFont = new Font(req.Font, fontSize, FontStyle.Bold, GraphicsUnit.Point);
            Font boldUnderlineArticleFont = new Font(req.Font, fontSize, FontStyle.Bold | FontStyle.Underline, GraphicsUnit.Point);

            // The height of one line. It is the unit for blank rows, nowrap cells, the fixed
            // ticket's Qty cell and the underline offset.
            float lineHeight = foodArticleFont.GetHeight();
            float x = 0, y = 0;
            float lineSpacing = 0;

            marginLeft = req.MarginLeft;
            marginRight = req.MarginRight;

            x = marginLeft;
            y = req.MarginTop;

            PageSettings ps2 = e.PageSettings.PrinterSettings.DefaultPageSettings;
            ps2.PaperSize = new PaperSize("Custom " + req.PaperWidth + " x " + req.PaperHeight + " mm",
                (int)Math.Round(Math.Ceiling(req.PaperWidth / 10f / 2.54 * 100d) / 10d) * 10,
                (int)Math.Round(Math.Ceiling(req.PaperHeight / 10f / 2.54 * 100d) / 10d) * 10);

            // Converts hundredths of an inch to points by dividing by 100 and multiplying by 72. A
            // 320 width gives 230.4 pt. With PaperHeight 0, the height is 0, and the overflow
            // tests below do not end pages because they also require a non-zero PaperHeight.
            float pageHeight = e.PageSettings.PrinterSettings.DefaultPageSettings.PaperSize.Height / 100f * 72f;
            float pageWidth = e.PageSettings.PrinterSettings.DefaultPageSettings.PaperSize.Width / 100f * 72f;
            // For example, 230.4 pt of paper with 5 pt margins on each side leaves 220.4 pt for
            // content.
            amountAreaWidth = pageWidth - (marginLeft + marginRight);


            lineSpacing = foodArticleFont.GetHeight(e.Graphics) - 0.5F;

            // From here on, coordinates, margins and measured sizes are in points, matching the
            // point-based fonts and the conversion above.
            e.Graphics.PageUnit = GraphicsUnit.Point;

            SizeF area = new SizeF(amountAreaWidth, lineHeight);
            RectangleF backgroundArea = new RectangleF(new PointF(x, y), area);

            // A request without rows gets the fixed order ticket layout instead of the row grid.
            if (req.Rows is null || req.Rows.Count == 0)
            {
                // The fixed ticket is always a single page, and whatever falls below the page
                // bottom is not carried over.
                e.HasMorePages = false;
                // The item column starts 19 pt right of the margin, beside the 20 pt wide Qty
                // cell.
                float marginL = 19f;
                // The request's extra spacing is added to every header line through lineSpacing,
                // but not between item lines.
                float lineOffset = req.LineOffset;

                lineSpacing = foodArticleFont.GetHeight(e.Graphics) - 0.5F + lineOffset;

                e.Graphics.PageUnit = GraphicsUnit.Point;

                // Deletion requests get a DELETED banner line above the header.
                if (req.IsDelete) {
                    e.Graphics.DrawString("DELETED", foodArticleFont, Brushes.Black, x, y);
                    y += lineSpacing;
                }
                e.Graphics.DrawString(req.Hotel, foodArticleFont, Brushes.Black, x, y);
                y += lineSpacing;
                // The outlet and the user share one line: the outlet at the left margin, and the
                // user right-aligned across the full content width.
                e.Graphics.DrawString(req.Outlet, foodArticleFont, Brushes.Black, x, y);
                backgroundArea = new RectangleF(new PointF(x, y), area);
                e.Graphics.DrawString(req.User, foodArticleFont, Brushes.Black, backgroundArea, rightFormat);
                y += lineSpacing;
                e.Graphics.DrawString(DateTime.Now.ToString("dd MMM yyyy, HH:mm:ss"), foodArticleFont, Brushes.Black, x, y);
                backgroundArea = new RectangleF(new PointF(x, y), area);
                y += lineSpacing;
                e.Graphics.DrawString("Order ID: " + req.OrderNumber, foodArticleFont, Brushes.Black, x, y);
                y += lineSpacing;
                e.Graphics.DrawString(req.Table, foodArticleFont, Brushes.Black, x, y);
                y += lineSpacing;
                e.Graphics.DrawString($"{req.NumberOfGuest} PAX", foodArticleFont, Brushes.Black, x, y);
                y += lineSpacing * 2;

                backgroundArea = new RectangleF(new PointF(x, y), area);
                // A non-null OrdersToHold splits the ticket into FIRE and HOLD sections. An empty
                // hold list still prints the HOLD heading.
                if (req.OrdersToHold is not null) {
                    e.Graphics.DrawString("---------- FIRE ----------", foodArticleFont, Brushes.Black, backgroundArea, centerFormat);
                    y += lineSpacing;
                }

                float colQtyWidth = 20f;
                SizeF qtyArea = new SizeF(colQtyWidth, lineHeight);
                RectangleF backgroundQtyArea = new RectangleF(new PointF(x, y), qtyArea);
                e.Graphics.DrawString("Qty", foodArticleFont, Brushes.Black, backgroundQtyArea);
                e.Graphics.DrawString("Item", foodArticleFont, Brushes.Black, x + marginL, y);
                y += lineSpacing;

                foreach (PrintSendOrderItem item in req.Orders)
                {
                    // A child item (ParentId > 0) gets a "- " prefix and no quantity, so a deleted
                    // modifier reads "- DELETE: name". Top-level items print their Qty in the left
                    // cell.
                    string itemText = (req.IsDelete ? "DELETE: " : "") + item.Name;
                    if (item.ParentId > 0) {
                        itemText = "- " + itemText;
                    } else {
                        backgroundQtyArea = new RectangleF(new PointF(x, y), qtyArea);
                        e.Graphics.DrawString(item.Qty.ToString(), foodArticleFont, Brushes.Black, backgroundQtyArea);
                    }
                    // The name is measured at the item column width with unbounded height, so long
                    // names wrap. y then advances by the wrapped height rather than by
                    // lineSpacing.
                    SizeF articleWidthSize = new SizeF(amountAreaWidth - colQtyWidth, 0);
                    float articleTextHeight = e.Graphics.MeasureString(itemText, foodArticleFont, articleWidthSize).Height;
                    SizeF articleArea = new SizeF(amountAreaWidth - colQtyWidth, articleTextHeight);
                    RectangleF backgroundArticleArea = new RectangleF(new PointF(x + marginL, y), articleArea);
                    e.Graphics.DrawString(itemText, foodArticleFont, Brushes.Black, backgroundArticleArea);
                    y += articleTextHeight;
                }

                if (req.OrdersToHold is not null) {
                    y += lineSpacing * 2;

                    backgroundArea = new RectangleF(new PointF(x, y), area);
                    e.Graphics.DrawString("---------- HOLD ----------", foodArticleFont, Brushes.Black, backgroundArea, centerFormat);
                    y += lineSpacing;

                    backgroundQtyArea = new RectangleF(new PointF(x, y), qtyArea);
                    e.Graphics.DrawString("Qty", foodArticleFont, Brushes.Black, backgroundQtyArea);
                    e.Graphics.DrawString("Item", foodArticleFont, Brushes.Black, x + marginL, y);
                    y += lineSpacing;

                    // The HOLD list repeats the FIRE list's drawing rules: prefixes, quantity only
                    // on top-level items, and wrapped names.
                    foreach (PrintSendOrderItem item in req.OrdersToHold)
                    {
                        string itemText = (req.IsDelete ? "DELETE: " : "") + item.Name;
                        if (item.ParentId > 0) {
                            itemText = "- " + itemText;
                        } else {
                            backgroundQtyArea = new RectangleF(new PointF(x, y), qtyArea);
                            e.Graphics.DrawString(item.Qty.ToString(), foodArticleFont, Brushes.Black, backgroundQtyArea);
                        }
                        SizeF articleWidthSize = new SizeF(amountAreaWidth - colQtyWidth, 0);
                        float articleTextHeight = e.Graphics.MeasureString(itemText, foodArticleFont, articleWidthSize).Height;
                        SizeF articleArea = new SizeF(amountAreaWidth - colQtyWidth, articleTextHeight);
                        RectangleF backgroundArticleArea = new RectangleF(new PointF(x + marginL, y), articleArea);
                        e.Graphics.DrawString(itemText, foodArticleFont, Brushes.Black, backgroundArticleArea);
                        y += articleTextHeight;
                    }
                }
                // The fixed ticket ends after its single page, with HasMorePages already false.
                y += req.MarginBottom;
                return;
            }

            foodArticleFont = new Font(req.Font, fontSize, FontStyle.Regular, GraphicsUnit.Point);
            boldArticleFont = new Font(req.Font, fontSize, FontStyle.Bold, GraphicsUnit.Point);
            boldUnderlineArticleFont = new Font(req.Font, fontSize, FontStyle.Bold | FontStyle.Underline, GraphicsUnit.Point);

            // Will format the headers so that the width of the longest header 
            // will be both in the header and in the row
            StringFormat sf = new StringFormat()
            {
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            };

            StringFormat sfBold = new StringFormat();

            // Per-section lookups, keyed by section number: measured width per header text, header
            // texts in column order, and the header names listed as nowrap.
            Dictionary<int, Dictionary<string, float>> startSections = new Dictionary<int, Dictionary<string, float>>();
            Dictionary<int, List<string>> startSectionColumns = new Dictionary<int, List<string>>();
            Dictionary<int, List<string>> nowrapcols = new Dictionary<int, List<string>>();
            bool inSection = false;
            int startSectionCounter = -1;
            int startDrawPageRow = 0;
            bool resumeInSection = false;
            int resumeSectionCounter = -1;

            // The first pass runs over every row on every page. It rebuilds the section widths and
            // records the section state at rowIndex, so a page that starts inside a section knows
            // which section it is in.
            for (int i = 0; i < req.Rows.Count; i++)
            {
                // The section state at the row this page resumes at.
                if (i == rowIndex)
                {
                    resumeInSection = inSection;
                    resumeSectionCounter = startSectionCounter;
                }
                Row row = req.Rows[i];
                if (row.cols is not null && row.cols.Count > 0)
                {
                    Col col = row.cols[0];
                    // In this pass, section markers are recognised by the first column alone. The
                    // drawing pass also requires the marker to be the row's only column.
                    if (col.type == "start-section")
                    {
                        inSection = true;
                        startSectionCounter++;
                        startDrawPageRow = i;
                        startSections[startSectionCounter] = new Dictionary<string, float>();
                        startSectionColumns[startSectionCounter] = new List<string>();
                        // The nowrap header names come from a '#'-separated list with each part
                        // trimmed. For example, "Qty # Price" becomes ["Qty", "Price"].
                        nowrapcols[startSectionCounter] = col.nowrapcols.Split('#').Select(h => h.Trim()).ToList();

                    }
                    else if (col.type == "end-section")
                    {
                        inSection = false;
                    }
                    else if (inSection == true)
                    {
                        for (int j = 0; j < row.cols.Count; j++)
                        {
                            Col c = row.cols[j];
                            // The row right after a start-section marker is the header row. Its
                            // texts become the section's headers by position, and it is also
                            // measured against itself.
                            if (i == startDrawPageRow + 1)
                            {
                                startSectionColumns[startSectionCounter].Add(c.txt);
                            }
                            if (string.IsNullOrWhiteSpace(c.txt))
                                continue;

                            // Columns past the header row's count get no header and are never
                            // sized.
                            string header = j < startSectionColumns[startSectionCounter].Count ? startSectionColumns[startSectionCounter][j] : "";
                            // Both widths are measured in bold with 2.5% slack, whatever font the
                            // cell will use. For example, with a header at 30.75, a first cell at
                            // 20.5 stores 30.75, a later 41 replaces it, and a following 35 leaves
                            // it at 41. Columns sharing a header text share one width.
                            float textWidth = e.Graphics.MeasureString(c.txt, boldArticleFont).Width * 1.025f;
                            float headerWidth = e.Graphics.MeasureString(header, boldArticleFont).Width * 1.025f;
                            if (header != "")
                            {
                                if (!startSections[startSectionCounter].ContainsKey(header) || textWidth > startSections[startSectionCounter][header]) {
                                    startSections[startSectionCounter][header] = Math.Max(textWidth, headerWidth);
                                }
                            }
                        }
                    }
                }
            }

            // Second pass: drawing. It resumes at the static rowIndex, which is the row that did
            // not fit on the previous page.
            inSection = resumeInSection;
            // Starts drawing with the section state recorded for the resume row, not the state
            // left at the end of the first pass.
            startSectionCounter = resumeSectionCounter;

            // rowIndex advances only through this loop. An early return leaves it on the row that
            // did not fit, so the next page starts there.
            for (; rowIndex < req.Rows.Count; rowIndex++)
            {
                Row row = req.Rows[rowIndex];
                // A row is underlined if any of its cells asks for it. The lines are drawn per
                // cell further down.
                bool underline = row.cols is not null && row.cols.Any(c => c.undl);

                float rowHeight = 0;
                float lineOffset = req.LineOffset;

                if (row.cols is not null)
                {
                    Col col = row.cols[0];

                    // CHeck if it's a start section col
                    if (row.cols.Count == 1 && (col.type == "start-section" || col.type == "end-section"))
                    {
                        if (col.type == "start-section")
                        {
                            inSection = true;
                            startSectionCounter++;
                        }
                        else if (col.type == "end-section")
                        {
                            inSection = false;
                        }
                        continue;
                    }

                    // The width shared by each wrapping column of the current section. It stays 0
                    // outside a section.
                    float maxColWhenWrap = 0f;
                    var cells = new List<(string Text, Font Font, RectangleF Area, StringFormat Format)>();

                    if (inSection)
                    {
                        // Get the start section columns
                        var columnWidths = startSections[startSectionCounter];
                        var currentNonWrappedColumns = nowrapcols[startSectionCounter];
                        var currentColumns = startSectionColumns[startSectionCounter];

                        // The nowrap columns keep their measured widths, and the rest of the
                        // content width is split evenly among the other header columns. For
                        // example, 220.4 pt minus a 20 pt Qty and a 40 pt Price leaves 160.4 pt.
                        // With four headers, two of them nowrap, each wrapping column gets 80.2
                        // pt.
                        float assignedWidth = amountAreaWidth - columnWidths
                                            .Where(kvp => currentNonWrappedColumns.Contains(kvp.Key))
                                            .Sum(kvp => kvp.Value);

                        int countNonWrapped = currentColumns.Count(c => !currentNonWrappedColumns.Contains(c));
                        maxColWhenWrap = countNonWrapped > 0 ? assignedWidth / countNonWrapped : 0;
                    }

                    for (int j = 0; j < row.cols.Count; j++)
                    {
                        Col c = row.cols[j];
                        // A positive level indents the cell text by two spaces.
                        string txt = (c.l > 0 ? "  " : "") + c.txt;

                        // Determine column width
                        float colWidth;

                        if (inSection && !c.skip && j < startSectionColumns[startSectionCounter].Count)
                        {
                            // Inside a section, the header at the same position decides the width.
                            // A row with more columns than the header row has no header for the
                            // extra columns: they, and columns marked skip, fall back to the grid
                            // width.
                            colWidth = nowrapcols[startSectionCounter].Contains(startSectionColumns[startSectionCounter][j])
                                       ? startSections[startSectionCounter].GetValueOrDefault(startSectionColumns[startSectionCounter][j], 0f)
                                       : maxColWhenWrap;
                        }
                        else
                        {
                            // Outside a section, widths follow a 12-unit grid. A cell with cols =
                            // 6 on 220.4 pt gets 110.2 pt.
                            colWidth = (amountAreaWidth / 12) * c.cols;
                        }

                        // Where a right-aligned cell is followed by a left-aligned one, the first
                        // loses 4 pt on its right. The second starts 4 pt later and is 4 pt
                        // narrower, leaving a 4 pt gap between the two boxes.
                        if (
                            (c.alg == "right" && j < row.cols.Count - 1 && row.cols[j + 1].alg == "left")
                        )
                        {
                            colWidth -= 4;
                        }
                        else if (
                               (c.alg == "left" && j > 0 && row.cols[j - 1].alg == "right")
                           )
                        {
                            x = x + 4;
                            colWidth -= 4;
                        }

                        // A cell is drawn bold when it is marked bold or when the request makes
                        // every cell bold.
                        Font articleFont = c.bld || req.AllBold ? boldArticleFont : foodArticleFont;
                        StringFormat articleFormat = c.alg == "center" ? centerFormat : (c.alg == "right" ? rightFormat : leftFormat);

                        SizeF articleArea = new SizeF(colWidth, 0);
                        // The wrapped height of the text. The tallest cell in the row sets
                        // rowHeight, the row's height.
                        float textHeight = e.Graphics.MeasureString(txt, articleFont, articleArea).Height;

                        if (rowHeight < textHeight)
                        {
                            rowHeight = textHeight;
                        }

                        // A nowrap cell is forced to one line and ends in an ellipsis, on its own
                        // copy of the shared format. It also resets the row height to one line.
                        if (c.nowrap)
                        {
                            textHeight = lineHeight;
                            rowHeight = lineHeight;
                            articleFormat = new StringFormat(articleFormat);
                            articleFormat.FormatFlags = StringFormatFlags.NoWrap;
                            articleFormat.Trimming = StringTrimming.EllipsisCharacter;
                        }

                        // Cells are collected rather than drawn, so the fit test below can drop
                        // the whole row before anything is painted.
                        area = new SizeF(colWidth, textHeight);
                        backgroundArea = new RectangleF(new PointF(x, y), area);
                        cells.Add((txt, articleFont, backgroundArea, articleFormat));
                        x += colWidth;
                    }

                    // On paged paper, a row that would cross the bottom margin ends the page
                    // without advancing rowIndex, before any of its cells is drawn. The whole row
                    // is then drawn on the next page.
                    if (y + rowHeight + lineOffset > pageHeight - req.MarginBottom)
                    {
                        if (req.PaperHeight != 0)
                            return;
                    }
                    // Every cell of a fitting row is drawn at the same y, each in its own box and
                    // format.
                    foreach (var cell in cells)
                        e.Graphics.DrawString(cell.Text, cell.Font, Brushes.Black, cell.Area, cell.Format);
                    // The column widths are recomputed here the same way as above, but without the
                    // 4 pt alignment adjustments, and a line is drawn under each cell that asks
                    // for it.
                    if (underline)
                    {
                        x = marginLeft;
                        using (Pen pen = new Pen(Color.Black, 1))
                        {
                            for (int j = 0; j < row.cols.Count; j++)
                            {
                                Col c = row.cols[j];
                                float colW;

                                if (inSection && !c.skip && j < startSectionColumns[startSectionCounter].Count)
                                {
                                    colW = nowrapcols[startSectionCounter].Contains(startSectionColumns[startSectionCounter][j])
                                           ? startSections[startSectionCounter].GetValueOrDefault(startSectionColumns[startSectionCounter][j], 0f)
                                           : maxColWhenWrap;
                                }
                                else
                                {
                                    colW = (amountAreaWidth / 12) * c.cols;
                                }

                                if (c.undl)
                                {
                                    // The underline sits a little above the row bottom. For one
                                    // line (rowHeight = lineHeight = 12) it lands at y + 12 - 4 + 2
                                    // = y + 10.
                                    PointF[] underlinePoints = {
                                new PointF(x, y + rowHeight - (4 * (rowHeight/lineHeight)) + 2),
                                new PointF(x + colW, y + rowHeight - (4 * (rowHeight/lineHeight)) + 2) };

                                    e.Graphics.DrawLines(pen, underlinePoints);
                                }
                                x = x + colW;
                            }
                        }
                    }
                    // Returns x to the left margin after the underlines, so the next row starts at
                    // the margin.
                    x = marginLeft;
                }
                else
                {
                    // A row whose cols is null is a blank line. If the blank line does not fit, it
                    // is skipped (rowIndex++) instead of being carried to the next page.
                    if (y + lineHeight + lineOffset > pageHeight - req.MarginBottom)
                    {
                        if (req.PaperHeight != 0)
                        {
                            rowIndex++;
                            return;
                        }
                    }
                    // A blank row advances by one line. rowHeight is still 0, so the step below
                    // adds only the line offset.
                    y += lineHeight;
                }
                // The row advances by its tallest cell, or by one line after a nowrap cell, plus
                // the request's line offset.
                y += rowHeight + lineOffset;
                x = marginLeft;
            }
            // All rows are drawn, so this page is the last.
            e.HasMorePages = false;

            if (req.PaperHeight == 0)
            {
                y += req.PaperHeight;
            }
        }

        /// <summary>
        /// Prints only the fixed ticket layout. The handler reads the req parameter through a
        /// closure rather than the static field, and it never sets HasMorePages, so the document is
        /// one page. After printing, it waits on the queue like PrintWrapperFunctionV2.
        /// </summary>
        public static void PrintWrapperFunction(PrintSendOrderRequest req, float amountAreaWidth, int articleNameTrimLimit)
        {
            PrintDocument printDocument = new PrintDocument();
            printDocument.PrinterSettings.PrinterName = req.PrinterName;

            // Print-to-file setup mirrors PrintWrapperFunctionV2, using the same file name pattern
            // and the configured printer.
            if (Startup.PrintToFile) {
                printDocument.PrinterSettings.PrinterName = Startup.PrintToFilePrinterName;
                printDocument.PrinterSettings.PrintToFile = true;
                printDocument.PrinterSettings.PrintFileName = Path.Combine(Startup.PrintToFileOutput, $"{(req.IsDelete ? "delete-" : "")}order-{DateTime.Now.ToString("yyyy-MM-dd-HHmmss")}-{FileNamePart(req.User)}.ps");
            }

            printDocument.PrintPage += new PrintPageEventHandler((sender, e) => {
                StringFormat rightFormat = new StringFormat();
                StringFormat centerFormat = new StringFormat();
                rightFormat.Alignment = StringAlignment.Far;
                centerFormat.Alignment = StringAlignment.Center;
                // Here the centered banners are also kept to one line.
                centerFormat.FormatFlags = StringFormatFlags.NoWrap;
                centerFormat.Trimming = StringTrimming.Character;

                // Unlike PrintDocument_PrintPage, no 8.5 pt default is applied here, so FontSize
                // is used as given.
                Font foodArticleFont = new Font(req.Font, req.FontSize, FontStyle.Regular, GraphicsUnit.Point);

                float lineHeight = foodArticleFont.GetHeight();

                float marginLeft = req.MarginLeft;
                float y = req.MarginTop;

                float lineSpacing = 0;

                PageSettings ps = e.PageSettings.PrinterSettings.DefaultPageSettings;
                ps.PaperSize = new PaperSize("Custom " + req.PaperWidth + " x " + req.PaperHeight + " mm",
                (int)Math.Round(Math.Ceiling(req.PaperWidth / 10f / 2.54 * 100d) / 10d) * 10,
                (int)Math.Round(Math.Ceiling(req.PaperHeight / 10f / 2.54 * 100d) / 10d) * 10);

                float pageHeight = e.PageSettings.PrinterSettings.DefaultPageSettings.PaperSize.Height / 100f * 72f;
                float pageWidth = e.PageSettings.PrinterSettings.DefaultPageSettings.PaperSize.Width / 100f * 72f;
                // Assigns the captured amountAreaWidth parameter, so the width passed in is
                // replaced by paper width minus margins on every page.
                amountAreaWidth = pageWidth - (req.MarginLeft + req.MarginRight);

                // The item column's offset from the margin, 19 pt, as in the fixed layout of
                // PrintDocument_PrintPage.
                float indent = 19f;

                SizeF area = new SizeF(amountAreaWidth, lineHeight);
                RectangleF backgroundArea = new RectangleF(new PointF(marginLeft, y), area);

                // The line advance: the font height minus 0.5 pt plus the requested extra spacing.
                lineSpacing = foodArticleFont.GetHeight(e.Graphics) - 0.5F + req.LineOffset;

                e.Graphics.PageUnit = GraphicsUnit.Point;

                if (req.IsDelete) {
                    e.Graphics.DrawString("DELETED", foodArticleFont, Brushes.Black, marginLeft, y);
                    y += lineSpacing;
                }
                e.Graphics.DrawString(req.Hotel, foodArticleFont, Brushes.Black, marginLeft, y);
                y += lineSpacing;
                e.Graphics.DrawString(req.Outlet, foodArticleFont, Brushes.Black, marginLeft, y);
                backgroundArea = new RectangleF(new PointF(marginLeft, y), area);
                e.Graphics.DrawString(req.User, foodArticleFont, Brushes.Black, backgroundArea, rightFormat);
                y += lineSpacing;
                e.Graphics.DrawString(DateTime.Now.ToString("dd MMM yyyy, HH:mm:ss"), foodArticleFont, Brushes.Black, marginLeft, y);
                backgroundArea = new RectangleF(new PointF(marginLeft, y), area);
                y += lineSpacing;
                e.Graphics.DrawString("Order ID: " + req.OrderNumber, foodArticleFont, Brushes.Black, marginLeft, y);
                y += lineSpacing;
                e.Graphics.DrawString(req.Table, foodArticleFont, Brushes.Black, marginLeft, y);
                y += lineSpacing;
                e.Graphics.DrawString($"{req.NumberOfGuest} PAX", foodArticleFont, Brushes.Black, marginLeft, y);
                y += lineSpacing * 2;

                backgroundArea = new RectangleF(new PointF(marginLeft, y), area);
                // The FIRE/HOLD split and the item drawing below follow the same rules as the
                // fixed branch of PrintDocument_PrintPage, with marginLeft in place of x.
                if (req.OrdersToHold is not null) {
                    e.Graphics.DrawString("---------- FIRE ----------", foodArticleFont, Brushes.Black, backgroundArea, centerFormat);
                    y += lineSpacing;
                }

                float colQtyWidth = 20f;
                SizeF qtyArea = new SizeF(colQtyWidth, lineHeight);
                RectangleF backgroundQtyArea = new RectangleF(new PointF(marginLeft, y), qtyArea);
                e.Graphics.DrawString("Qty", foodArticleFont, Brushes.Black, backgroundQtyArea);
                e.Graphics.DrawString("Item", foodArticleFont, Brushes.Black, marginLeft + indent, y);
                y += lineSpacing;

                // Child items get a "- " prefix and no quantity. Names wrap at the item column
                // width, and y advances by the measured height.
                foreach (PrintSendOrderItem item in req.Orders)
                {
                    string itemText = (req.IsDelete ? "DELETE: " : "") + item.Name;
                    if (item.ParentId > 0) {
                        itemText = "- " + itemText;
                    } else {
                        backgroundQtyArea = new RectangleF(new PointF(marginLeft, y), qtyArea);
                        e.Graphics.DrawString(item.Qty.ToString(), foodArticleFont, Brushes.Black, backgroundQtyArea);
                    }

                    SizeF articleWidthSize = new SizeF(amountAreaWidth - colQtyWidth, 0);
                    float articleTextHeight = e.Graphics.MeasureString(itemText, foodArticleFont, articleWidthSize).Height;
                    SizeF articleArea = new SizeF(amountAreaWidth - colQtyWidth, articleTextHeight);
                    RectangleF backgroundArticleArea = new RectangleF(new PointF(marginLeft + indent, y), articleArea);
                    e.Graphics.DrawString(itemText, foodArticleFont, Brushes.Black, backgroundArticleArea);
                    y += articleTextHeight;
                }

                if (req.OrdersToHold is not null) {
                    y += lineSpacing * 2;

                    backgroundArea = new RectangleF(new PointF(marginLeft, y), area);
                    e.Graphics.DrawString("---------- HOLD ----------", foodArticleFont, Brushes.Black, backgroundArea, centerFormat);
                    y += lineSpacing;

                    backgroundQtyArea = new RectangleF(new PointF(marginLeft, y), qtyArea);
                    e.Graphics.DrawString("Qty", foodArticleFont, Brushes.Black, backgroundQtyArea);
                    e.Graphics.DrawString("Item", foodArticleFont, Brushes.Black, marginLeft + indent, y);
                    y += lineSpacing;

                    foreach (PrintSendOrderItem item in req.OrdersToHold)
                    {
                        string itemText = (req.IsDelete ? "DELETE: " : "") + item.Name;
                        if (item.ParentId > 0) {
                            itemText = "- " + itemText;
                        } else {
                            backgroundQtyArea = new RectangleF(new PointF(marginLeft, y), qtyArea);
                            e.Graphics.DrawString(item.Qty.ToString(), foodArticleFont, Brushes.Black, backgroundQtyArea);
                        }
                        SizeF articleWidthSize = new SizeF(amountAreaWidth - colQtyWidth, 0);
                        float articleTextHeight = e.Graphics.MeasureString(itemText, foodArticleFont, articleWidthSize).Height;
                        SizeF articleArea = new SizeF(amountAreaWidth - colQtyWidth, articleTextHeight);
                        RectangleF backgroundArticleArea = new RectangleF(new PointF(marginLeft + indent, y), articleArea);
                        e.Graphics.DrawString(itemText, foodArticleFont, Brushes.Black, backgroundArticleArea);
                        y += articleTextHeight;
                    }
                }
                // The handler ends with HasMorePages at its default false, so Print stops after
                // this page.
                y += req.MarginBottom;
                return;
            });

            // Renders the single page before the queue wait below starts.
            printDocument.Print();

            NLog.ILogger logLock = LogManager.GetCurrentClassLogger();
            try
            {
                string queueName = printDocument.PrinterSettings.PrinterName;
                using PrintServer server = new LocalPrintServer();
                using PrintQueue queue = new PrintQueue(server, queueName, PrintSystemDesiredAccess.AdministratePrinter);

                // The job snapshot is taken with the queue paused and counted, then the queue is
                // resumed before polling.
                queue.Pause();
                PrintJobInfoCollection jobs = queue.GetPrintJobInfoCollection();

                int initNumberOfJobs = 0;
                foreach (PrintSystemJobInfo job in jobs)
                {
                    initNumberOfJobs++;
                }
                queue.Resume();

                // Busy-polls each snapshot job until it reports completed, deleted or printed,
                // then stops when the count reaches zero.
                foreach (PrintSystemJobInfo job in jobs)
                {
                    bool jobCompleted = false;
                    while (!jobCompleted)
                    {
                        queue.Refresh();
                        job.Refresh();
                        jobCompleted = job.IsCompleted || job.IsDeleted || job.IsPrinted;
                    }

                    if (jobCompleted)
                        initNumberOfJobs--;

                    if (initNumberOfJobs < 1)
                        break;
                }
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                logLock.Info(ex);
            }
        }
    }
}
