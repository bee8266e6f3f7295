/*
 * Prints every page of the PDFs named in a list file to a named printer, one print job per A4
 * sheet. Main reads the list through BuildPageList into a flat list of page references and splits
 * it into sheets of one page ("a5") or two pages ("a4-2up"). For each sheet it sets the static
 * nextPage and sheetEnd before printing a PrintDocument, whose PrintPage handler draws pages from
 * that range through DrawNextPage. Loaded PDFs are shared through docCache by page listing and
 * rendering, and are disposed in Main's finally. An optional start sheet lets a run resume partway
 * through.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;

internal static class PrescriptionPdfPrint
{
    /// <summary>
    /// One page of one PDF, given by its trimmed path and zero-based page index.
    /// </summary>
    private sealed class PdfPageRef
    {
        public string Path { get; set; }
        public int PageIndex { get; set; }
    }

    /// <summary>
    /// Keyed by path ignoring case, so each PDF is opened once and stays open until DisposeDocs
    /// runs.
    /// </summary>
    private static readonly Dictionary<string, PdfiumViewer.PdfDocument> docCache =
        new Dictionary<string, PdfiumViewer.PdfDocument>(StringComparer.OrdinalIgnoreCase);
    private static List<PdfPageRef> pages;
    private static string layout;
    private static string printerName;
    /// <summary>
    /// nextPage is the index in pages of the next page to draw and sheetEnd is the exclusive end of
    /// the current sheet; Main sets both per sheet and DrawNextPage advances nextPage.
    /// </summary>
    private static int nextPage;
    private static int sheetEnd;

    /// <summary>
    /// Returns 2 when fewer than three arguments are given, 1 for any thrown exception (including
    /// an unparsable start sheet or an invalid printer), and 0 otherwise, even when nothing is
    /// printed.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: PrescriptionPdfPrint.exe <a5|a4-2up> <printerName> <pdfListFile> [startSheet]");
                return 2;
            }

            layout = args[0];
            printerName = args[1];
            string listFile = args[2];
            int startSheet = 1;
            // The start sheet is 1-based and raised to 1 if smaller.
            if (args.Length >= 4 && !string.IsNullOrWhiteSpace(args[3]))
                startSheet = Math.Max(1, int.Parse(args[3].Trim(), CultureInfo.InvariantCulture));
            if (layout != "a5" && layout != "a4-2up")
                throw new InvalidOperationException("Unknown layout: " + layout);
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException("Printer name is empty.");
            if (!File.Exists(listFile))
                throw new FileNotFoundException("PDF list file was not found.", listFile);

            pages = BuildPageList(listFile);
            if (pages.Count == 0)
            {
                Console.WriteLine("No PDF pages to print.");
                return 0;
            }

            int pagesPerSheet = layout == "a4-2up" ? 2 : 1;
            // Ceiling division: 5 pages 2-up give (5 + 1) / 2 = 3 sheets, the last holding one
            // page.
            int totalSheets = (pages.Count + pagesPerSheet - 1) / pagesPerSheet;
            if (startSheet > totalSheets)
            {
                Console.WriteLine("续打起点 " + startSheet + " 超过总张数 " + totalSheets + "，没有需要打印的内容。");
                return 0;
            }
            int sheet = startSheet;

            while (sheet <= totalSheets)
            {
                // For sheet 3 of 5 pages 2-up, nextPage = 4 and sheetEnd = min(6, 5) = 5.
                nextPage = (sheet - 1) * pagesPerSheet;
                sheetEnd = Math.Min(nextPage + pagesPerSheet, pages.Count);
                string sheetNames = SheetNames(nextPage, sheetEnd);

                // A new PrintDocument per sheet makes each sheet its own job; PrintPage reads the
                // statics set just above, so they must be assigned before Print.
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.DocumentName = "处方 " + sheet.ToString("00") + "/" + totalSheets + " - " + sheetNames;
                    doc.PrinterSettings.PrinterName = printerName;
                    if (!doc.PrinterSettings.IsValid)
                        throw new InvalidOperationException("Printer is not valid: " + printerName);
                    doc.DefaultPageSettings.Landscape = false;
                    doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    // The paper is A4 for both layouts; the "a5" layout draws its single page into
                    // the top half of that sheet.
                    ApplyPaperSize(doc.DefaultPageSettings, doc.PrinterSettings, "A4");
                    doc.PrintPage += PrintPage;
                    doc.Print();
                }

                Console.WriteLine("已送打 第 " + sheet + "/" + totalSheets + " 张：" + sheetNames);
                sheet++;
            }

            Console.WriteLine("Printed " + (totalSheets - startSheet + 1).ToString(CultureInfo.InvariantCulture)
                + " sheet(s) as separate jobs (start=" + startSheet + ", total=" + totalSheets + "), layout=" + layout + ", printer=" + printerName);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
        finally
        {
            // Runs on success, early return and failure alike, releasing every cached PDF.
            DisposeDocs();
        }
    }

    /// <summary>
    /// Joins the distinct file names (without extension) of pages first to endExclusive-1 with " +
    /// ", cutting the result to 80 characters plus an ellipsis.
    /// </summary>
    private static string SheetNames(int first, int endExclusive)
    {
        List<string> names = new List<string>();
        for (int i = first; i < endExclusive; i++)
        {
            string name = Path.GetFileNameWithoutExtension(pages[i].Path);
            if (!names.Contains(name)) names.Add(name);
        }
        string joined = string.Join(" + ", names.ToArray());
        return joined.Length > 80 ? joined.Substring(0, 80) + "…" : joined;
    }

    private static PdfiumViewer.PdfDocument GetDoc(string path)
    {
        PdfiumViewer.PdfDocument doc;
        if (!docCache.TryGetValue(path, out doc))
        {
            doc = PdfiumViewer.PdfDocument.Load(path);
            docCache[path] = doc;
        }
        return doc;
    }

    private static void DisposeDocs()
    {
        foreach (PdfiumViewer.PdfDocument doc in docCache.Values)
        {
            try { doc.Dispose(); } catch { }
        }
        docCache.Clear();
    }

    private static List<PdfPageRef> BuildPageList(string listFile)
    {
        List<PdfPageRef> refs = new List<PdfPageRef>();
        string[] lines = File.ReadAllLines(listFile, Encoding.UTF8);
        foreach (string raw in lines)
        {
            string path = raw.Trim();
            // Blank lines and paths to missing files are skipped silently; a path listed twice
            // adds its pages twice but is loaded once through the cache.
            if (path.Length == 0 || !File.Exists(path)) continue;
            PdfiumViewer.PdfDocument doc = GetDoc(path);
            for (int i = 0; i < doc.PageCount; i++)
            {
                refs.Add(new PdfPageRef { Path = path, PageIndex = i });
            }
        }
        return refs;
    }

    private static void ApplyPaperSize(PageSettings pageSettings, PrinterSettings printerSettings, string paperName)
    {
        // A size matches when either its printer-reported name or its Kind name equals paperName,
        // ignoring case.
        foreach (PaperSize size in printerSettings.PaperSizes)
        {
            if (string.Equals(size.PaperName, paperName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(size.Kind.ToString(), paperName, StringComparison.OrdinalIgnoreCase))
            {
                pageSettings.PaperSize = size;
                return;
            }
        }
        // Fallback sizes are in hundredths of an inch, so A4 is 8.27 × 11.69 inches.
        pageSettings.PaperSize = paperName == "A5" ? new PaperSize("A5", 583, 827) : new PaperSize("A4", 827, 1169);
    }

    private static void PrintPage(object sender, PrintPageEventArgs e)
    {
        Rectangle printable = GetPrintableBounds(e);
        // The gap between halves is 0.04 inch but at least 4 pixels: at 600 dpi, round(24) = 24.
        int gap = Math.Max(4, (int)Math.Round(e.Graphics.DpiY * 0.04));
        int slotHeight = (printable.Height - gap) / 2;
        Rectangle topSlot = new Rectangle(printable.Left, printable.Top, printable.Width, slotHeight);

        if (layout == "a4-2up")
        {
            Rectangle bottomSlot = new Rectangle(printable.Left, printable.Top + slotHeight + gap, printable.Width, slotHeight);
            DrawNextPage(e.Graphics, topSlot);
            // Skips the bottom half when the final sheet holds a single page.
            if (nextPage < sheetEnd)
                DrawNextPage(e.Graphics, bottomSlot);
        }
        else
        {
            DrawNextPage(e.Graphics, topSlot);
        }
        // Each job carries exactly one sheet.
        e.HasMorePages = false;
    }

    private static Rectangle GetPrintableBounds(PrintPageEventArgs e)
    {
        Rectangle page = HundredthsToPixels(e.PageBounds, e.Graphics);
        Rectangle margin = HundredthsToPixels(e.MarginBounds, e.Graphics);
        // Falls back to the full page bounds when the margin bounds are empty.
        Rectangle usable = (margin.Width > 0 && margin.Height > 0) ? margin : page;
        // Shrinks each side by 0.03 inch: at 600 dpi, 18 pixels, so the width drops by 36.
        int inset = Math.Max(0, (int)Math.Round(e.Graphics.DpiX * 0.03));
        int insetY = Math.Max(0, (int)Math.Round(e.Graphics.DpiY * 0.03));
        return Rectangle.Inflate(usable, -inset, -insetY);
    }

    private static void DrawNextPage(Graphics graphics, Rectangle slot)
    {
        // Post-increment consumes the page, which is how PrintPage knows whether a second page
        // remains.
        PdfPageRef pageRef = pages[nextPage++];
        PdfiumViewer.PdfDocument doc = GetDoc(pageRef.Path);
        SizeF source = doc.PageSizes[pageRef.PageIndex];
        Rectangle target = Fit(source, slot);
        doc.Render(
            pageRef.PageIndex,
            graphics,
            graphics.DpiX,
            graphics.DpiY,
            target,
            PdfiumViewer.PdfRenderFlags.ForPrinting);
    }

    private static Rectangle Fit(SizeF source, Rectangle target)
    {
        // Page sizes are divided by 72 (points per inch), so the scale is in pixels per inch; an
        // A4 page of 595 × 842 in a 4800 × 3400 slot gets scale min(580.8, 290.7) ≈ 290.7, giving
        // about 2402 × 3400, centred with x offset 1199.
        if (source.Width <= 0 || source.Height <= 0) return target;
        float sourceWidth = source.Width / 72f;
        float sourceHeight = source.Height / 72f;
        float scale = Math.Min(target.Width / sourceWidth, target.Height / sourceHeight);
        int width = Math.Max(1, (int)Math.Floor(sourceWidth * scale));
        int height = Math.Max(1, (int)Math.Floor(sourceHeight * scale));
        int x = target.Left + ((target.Width - width) / 2);
        int y = target.Top + ((target.Height - height) / 2);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Scales a rectangle in hundredths of an inch by DPI / 100: at 600 dpi, a width of 827 becomes
    /// 4962.
    /// </summary>
    private static Rectangle HundredthsToPixels(Rectangle source, Graphics graphics)
    {
        return new Rectangle(
            (int)Math.Round(source.Left * graphics.DpiX / 100f),
            (int)Math.Round(source.Top * graphics.DpiY / 100f),
            (int)Math.Round(source.Width * graphics.DpiX / 100f),
            (int)Math.Round(source.Height * graphics.DpiY / 100f));
    }
}
