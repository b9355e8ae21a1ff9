/*
 * Renders a customer statement as a PDF with no external library. Write splits the statement lines
 * into pages of 16 rows and draws a header and table on each page, with totals after the last
 * rows. Page collects raw PDF drawing operators as text, and Document numbers the objects and
 * writes them with a cross-reference table. All coordinates are PDF points measured from the
 * bottom-left of a US Letter page.
 */
using System.Globalization;
using System.Text;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;
/// <summary>Small dependency-free PDF writer for paginated statements. Content is escaped; no image or JavaScript objects are embedded.</summary>
internal static class StatementPdfRenderer
{
    /// <summary>
    /// Page size and margins in points; each table row is 25 points tall.
    /// </summary>
    private const double PageW = 612, PageH = 792, Left = 42, Right = 570, RowH = 25;
    /// <summary>
    /// Left x positions of the six table columns, used for row text and headings.
    /// </summary>
    private static readonly double[] C = { 48, 121, 199, 342, 430, 562 };

    public static void Write(string path, CustomerStatement statement, string company)
    {
        var doc = new Document();
        // Each chunk of up to 16 lines becomes one page, drawn from the table top at y=574
        // downward.
        var chunks = statement.Lines.ToArray().Chunk(16).ToArray();
        // An empty statement still gets one page, so the header, the empty-table message and the
        // totals are always written.
        if (chunks.Length == 0) chunks = new[] { Array.Empty<StatementLine>() };
        for (var pageIndex = 0; pageIndex < chunks.Length; pageIndex++)
        {
            var page = doc.AddPage(); DrawHeader(page, company, statement, pageIndex + 1, chunks.Length); DrawTable(page, chunks[pageIndex]);
            if (pageIndex == chunks.Length - 1)
            {
                var top = 574 - Math.Max(1, chunks[pageIndex].Length) * RowH - 20;
                // The summary needs top >= 195 to fit above the page bottom. With 14 rows, top =
                // 574 - 350 - 20 = 204 and it fits. With 15 rows, top = 179, so an extra page with
                // an empty table is added and the summary starts at 545.
                if (top < 195) { page = doc.AddPage(); DrawHeader(page, company, statement, chunks.Length + 1, chunks.Length + 1); DrawTable(page, Array.Empty<StatementLine>()); top = 545; }
                DrawTotals(page, statement, top);
            }
        }
        doc.Write(path);
    }

    /// <summary>
    /// Draws the fixed top area of a page: a dark title band, the bill-to block, the statement date
    /// and the column-heading strip that ends at y=574, where rows begin.
    /// </summary>
    private static void DrawHeader(Page page, string company, CustomerStatement s, int pageNo, int totalPages)
    {
        page.Fill(0, 714, PageW, 78, "102840"); page.Text(Left, 756, company, 17, true, "FFFFFF", 425); page.Text(Left, 735, "CUSTOMER STATEMENT", 10, false, "CAD8E6");
        page.Text(Left, 689, "BILL TO", 8, true, "66788A"); page.Text(Left, 667, s.Customer, 13, true, "102840", 285);
        page.Text(Left, 647, s.Format == CustomerStatementFormat.OpenBalancesOnly ? "Open balances only - posted invoices with amounts due" : "Full statement - posted invoices and applied payments", 8.5, false, "66788A", 350);
        page.Text(400, 689, "STATEMENT DATE", 8, true, "66788A"); page.Text(400, 669, s.AsOf.ToString("MMM d, yyyy", CultureInfo.InvariantCulture), 11.5, true, "102840");
        page.Line(Left, 629, Right, 629, "D5DEE7", .8);
        page.Text(Left, 609, s.Format == CustomerStatementFormat.OpenBalancesOnly ? "OPEN INVOICES" : "INVOICE ACTIVITY", 10.5, true, "102840"); page.Text(520, 609, $"Page {pageNo}", 8, false, "66788A");
        page.Fill(Left, 574, 528, 27, "E7EEF5"); var headings = new[] { "INVOICE", "DATE", "DUE DATE", "ORIGINAL", "PAID", "BALANCE" };
        // The numeric headings (ORIGINAL, PAID, BALANCE) are moved 39 points left so they sit over
        // their right-aligned amounts.
        for (var i = 0; i < headings.Length; i++) page.Text(C[i] - (i >= 3 ? 39 : 0), 584, headings[i], 8, true, "233B52");
    }

    private static void DrawTable(Page page, IReadOnlyList<StatementLine> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            // Row i spans y to y+25, with y = 574 - (i+1)*25; the first row spans 549 to 574,
            // directly below the heading strip. Odd rows get a light fill, and the text baseline
            // sits 8.4 points above the row bottom.
            var line = lines[i]; var y = 574 - (i + 1) * RowH; if (i % 2 == 1) page.Fill(Left, y, 528, RowH, "F5F8FB"); page.Line(Left, y, Right, y, "E2E8EF", .35); var ty = y + 8.4;
            page.Text(C[0], ty, "#" + line.InvoiceNo, 9, true, "102840", 64); page.Text(C[1], ty, DisplayDate(line.InvoiceDate), 8.5, false, "34475B"); page.Text(C[2], ty, DisplayDate(line.DueDate), 8.5, false, "34475B");
            page.RightText(380, ty, Money(line.OriginalMinor), 8.5, "102840"); page.RightText(468, ty, Money(line.AppliedMinor), 8.5, "34475B"); page.RightText(562, ty, Money(line.BalanceMinor), 8.5, line.BalanceMinor > 0 ? "102840" : "55756A", true);
        }
        // Marks an empty page, which is either an empty statement or the extra totals page.
        if (lines.Count == 0) page.Text(49, 549, "No invoice rows on this page.", 9, false, "66788A");
    }

    private static void DrawTotals(Page page, CustomerStatement s, double top)
    {
        page.Line(Left, top + 15, Right, top + 15, "D5DEE7", .8); page.Text(Left, top - 5, "ACCOUNT SUMMARY", 10.5, true, "102840");
        // The summary box is 74 points tall and its top edge is 22 points below the heading, at
        // top - 96 + 74.
        var y = top - 96; page.Fill(Left, y, 528, 74, "EEF3F8");
        page.Text(58, y + 52, "ORIGINAL INVOICED", 8, true, "66788A"); page.Text(58, y + 30, Money(s.OriginalMinor), 13, true, "102840");
        page.Text(232, y + 52, "PAYMENTS APPLIED", 8, true, "66788A"); page.Text(232, y + 30, Money(s.AppliedMinor), 13, true, "102840");
        page.Text(402, y + 52, "TOTAL AMOUNT DUE", 8, true, "66788A"); page.Text(402, y + 30, Money(s.BalanceMinor), 13, true, "102840");
        page.Text(Left, y - 18, "Only posted invoices and applied payments are included. Unbilled work and", 8, false, "66788A");
        page.Text(Left, y - 31, "unapplied customer credits are not included in the amount due above.", 8, false, "66788A");
    }

    /// <summary>
    /// Dates that parse with the invariant culture are shown as MM/dd/yyyy; any other text is
    /// printed unchanged.
    /// </summary>
    private static string DisplayDate(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : value;
    /// <summary>
    /// Amounts arrive in minor units: 12345 becomes $123.45 in US-English currency format.
    /// </summary>
    private static string Money(long cents) => (cents / 100m).ToString("C2", CultureInfo.GetCultureInfo("en-US"));

    private sealed class Page
    {
        /// <summary>
        /// Holds this page's content-stream operators, each ending in a newline.
        /// </summary>
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// The rg operator sets the fill colour and re f fills the rectangle; Line uses RG (stroke
        /// colour), w (width) and m/l/S.
        /// </summary>
        public void Fill(double x, double y, double w, double h, string hex) => _sb.Append(Color(hex)).Append($" rg {N(x)} {N(y)} {N(w)} {N(h)} re f\n");
        public void Line(double x1, double y1, double x2, double y2, string hex, double width) => _sb.Append(Color(hex)).Append($" RG {N(width)} w {N(x1)} {N(y1)} m {N(x2)} {N(y2)} l S\n");
        public void Text(double x, double y, string text, double size, bool bold, string color, double maxWidth = 0)
        {
            var safe = Ascii(text);
            // Width is estimated at 0.53 of the font size per character. Company text at 17pt with
            // a 425 limit keeps (int)(425/9.01) - 3 = 44 characters plus "...".
            if (maxWidth > 0 && safe.Length * size * .53 > maxWidth) safe = safe[..Math.Max(0, (int)(maxWidth / (size * .53)) - 3)] + "...";
            // F1 and F2 are the Helvetica and Helvetica-Bold font resources that Document attaches
            // to every page.
            _sb.Append($"BT /{(bold ? "F2" : "F1")} {N(size)} Tf {Color(color)} rg 1 0 0 1 {N(x)} {N(y)} Tm ({Escape(safe)}) Tj ET\n");
        }
        /// <summary>
        /// The start x is the right edge minus the estimated width, so amounts line up on their
        /// right edge.
        /// </summary>
        public void RightText(double right, double y, string text, double size, string color, bool bold = false) => Text(right - ApproxWidth(Ascii(text), size), y, text, size, bold, color);
        internal byte[] Bytes => Encoding.ASCII.GetBytes(_sb.ToString().Replace("\\n", "\n"));
        private static string N(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Converts a six-digit hex colour into three 0–1 components: "102840" gives "0.063 0.157
        /// 0.251".
        /// </summary>
        private static string Color(string h) => string.Join(' ', Enumerable.Range(0, 3).Select(i => N(Convert.ToInt32(h.Substring(i * 2, 2), 16) / 255.0)));
        /// <summary>
        /// Backslashes are escaped first so that the backslashes added before parentheses are not
        /// doubled again.
        /// </summary>
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        /// <summary>
        /// Characters outside printable ASCII become spaces, because the stream is encoded as
        /// ASCII.
        /// </summary>
        private static string Ascii(string s) => new((s ?? "").Select(ch => ch >= 32 && ch <= 126 ? ch : ' ').ToArray());
        /// <summary>
        /// Gives rough Helvetica widths per character in font-size units, so narrow punctuation and
        /// the digit 1 count for less.
        /// </summary>
        private static double ApproxWidth(string s, double size) => s.Sum(c => c is ',' or '.' ? .27 : c is '$' ? .53 : c is '(' or ')' ? .32 : c is '1' ? .47 : .54) * size;
    }
    private sealed class Document
    {
        /// <summary>
        /// Pages in drawing order; this order becomes the Kids order in the page tree.
        /// </summary>
        private readonly List<Page> _pages = new();
        public Page AddPage() { var p = new Page(); _pages.Add(p); return p; }
        public void Write(string path)
        {
            var objects = new List<byte[]>();
            // Object numbers are 1-based positions in objects, and Add returns the new object's
            // number.
            int Add(string text) { objects.Add(Encoding.ASCII.GetBytes(text)); return objects.Count; }
            // Objects 1 and 2 are empty placeholders because the catalog and page tree can only be
            // filled in once every page object's number is known. The fonts become objects 3 and
            // 4.
            var catalog = Add(""); var pages = Add(""); var f1 = Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"); var f2 = Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");
            var kids = new List<int>();
            foreach (var page in _pages)
            {
                // /Length must equal the byte count of the body, which sits between the stream and
                // endstream keywords.
                var body = page.Bytes; var prefix = Encoding.ASCII.GetBytes($"<< /Length {body.Length} >>\nstream\n"); var suffix = Encoding.ASCII.GetBytes("\nendstream");
                var obj = new byte[prefix.Length + body.Length + suffix.Length]; Buffer.BlockCopy(prefix, 0, obj, 0, prefix.Length); Buffer.BlockCopy(body, 0, obj, prefix.Length, body.Length); Buffer.BlockCopy(suffix, 0, obj, prefix.Length + body.Length, suffix.Length);
                objects.Add(obj); var content = objects.Count;
                // Each page adds two objects, content then page. With two pages, contents are 5
                // and 7, pages are 6 and 8, and Kids is [6 0 R 8 0 R].
                kids.Add(Add($"<< /Type /Page /Parent {pages} 0 R /MediaBox [0 0 {PageW} {PageH}] /Resources << /Font << /F1 {f1} 0 R /F2 {f2} 0 R >> >> /Contents {content} 0 R >>"));
            }
            objects[catalog - 1] = Encoding.ASCII.GetBytes($"<< /Type /Catalog /Pages {pages} 0 R >>");
            objects[pages - 1] = Encoding.ASCII.GetBytes($"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(x => $"{x} 0 R"))}] /Count {kids.Count} >>");
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            using var writer = new BinaryWriter(stream, Encoding.ASCII, true);
            writer.Write(Encoding.ASCII.GetBytes("%PDF-1.4\n%IxvoLor\n"));
            // The leading 0 makes offsets[n] the byte position of object n.
            var offsets = new List<long> { 0 };
            for (var i = 0; i < objects.Count; i++) { offsets.Add(stream.Position); writer.Write(Encoding.ASCII.GetBytes($"{i + 1} 0 obj\n")); writer.Write(objects[i]); writer.Write(Encoding.ASCII.GetBytes("\nendobj\n")); }
            // The xref has one entry per object plus the free entry 0. Each entry has a ten-digit
            // offset and is 20 bytes long, newline included.
            var xref = stream.Position; writer.Write(Encoding.ASCII.GetBytes($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
            for (var i = 1; i < offsets.Count; i++) writer.Write(Encoding.ASCII.GetBytes($"{offsets[i]:0000000000} 00000 n \n"));
            // startxref gives the byte offset of the xref keyword, and /Root points at the catalog
            // in object 1.
            writer.Write(Encoding.ASCII.GetBytes($"trailer\n<< /Size {objects.Count + 1} /Root {catalog} 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        }
    }
}
