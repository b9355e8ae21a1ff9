/*
 * Turns a stored invoice or quote into customer-facing output: a text-only PDF, email draft
 * details and a folder view of the file. GetInfo and ExportPdf each read the Invoices row by id
 * through Database.Open. ExportPdf also reads the lines and lays everything out as plain text
 * rows, which the nested SimplePdf writer turns into a Helvetica PDF. Both methods name the file
 * through DefaultPdfPath, so an export without a requested path lands where GetInfo's PdfPath
 * points. ShowPdfInFolder needs that file to exist, so export has to run first.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace IxvoLor.App.Services;

public sealed record CustomerDocumentEmailInfo(
    string DocumentId, string DocumentType, string Number, string Customer,
    string Recipient, string Subject, string Message, string PdfPath);

public static class CustomerDocumentEmailService
{
    /// <summary>
    /// Reads the type, number and customer. The recipient is the email of the first contact whose
    /// name matches the customer case-insensitively and whose type is Customer or Both, or an empty
    /// string if there is none. A blank or null DocumentType reads as "Invoice".
    /// </summary>
    public static CustomerDocumentEmailInfo GetInfo(string documentId)
    {
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT COALESCE(NULLIF(i.DocumentType,''),'Invoice'),i.InvoiceNo,i.Customer,
            COALESCE((SELECT Email FROM Contacts WHERE Name=i.Customer COLLATE NOCASE AND Type IN ('Customer','Both') LIMIT 1),'')
            FROM Invoices i WHERE i.Id=$id
            """;
        cmd.Parameters.AddWithValue("$id", documentId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The selected invoice or quote could not be found.");
        string type = r.GetString(0), number = r.GetString(1), customer = r.GetString(2), email = r.GetString(3);
        string company = SettingsService.Get("Company", "IxvoLor Company");
        string subject = $"{company} {type} {number}";
        // Only "Quote", in any casing, gets quote wording; every other type gets invoice wording.
        string message = type.Equals("Quote", StringComparison.OrdinalIgnoreCase)
            ? $"Hello {customer},\r\n\r\nAttached is quote {number} from {company}.\r\n\r\nThank you."
            : $"Hello {customer},\r\n\r\nAttached is invoice {number} from {company}.\r\n\r\nThank you.";
        // This only computes the path; it does not create the file.
        string pdf = DefaultPdfPath(type, number);
        return new CustomerDocumentEmailInfo(documentId, type, number, customer, email, subject, message, pdf);
    }

    /// <summary>Exports a PDF of the invoice or quote. Quotes remain non-posting.</summary>
    public static string ExportPdf(string documentId, string requestedPath = null)
    {
        AppPaths.EnsureDirectories();
        using var db = Database.Open();
        string type;
        string number;
        string date;
        string due;
        string customer;
        string job;
        string po;
        long total;
        string terms;
        string status;
        string notes;
        long salesTax;
        double taxRate;
        // The COALESCE defaults keep GetString and GetInt64 from failing on nulls in the optional
        // columns.
        using (var header = db.CreateCommand())
        {
            header.CommandText = """
                SELECT COALESCE(NULLIF(DocumentType,''),'Invoice'),InvoiceNo,Date,DueDate,Customer,COALESCE(Job,''),COALESCE(PO,''),
                AmountMinor,COALESCE(Terms,''),COALESCE(Status,''),COALESCE(Notes,''),COALESCE(SalesTaxMinor,0),COALESCE(TaxRate,0)
                FROM Invoices WHERE Id=$id
                """;
            header.Parameters.AddWithValue("$id", documentId);
            using SqliteDataReader h = header.ExecuteReader();
            if (!h.Read()) throw new InvalidOperationException("The selected invoice or quote could not be found.");
            type = h.GetString(0); number = h.GetString(1); date = h.GetString(2); due = h.GetString(3);
            customer = h.GetString(4); job = h.GetString(5); po = h.GetString(6); total = h.GetInt64(7);
            terms = h.GetString(8); status = h.GetString(9); notes = h.GetString(10); salesTax = h.GetInt64(11); taxRate = h.GetDouble(12);
        }
        // AmountMinor is the tax-inclusive total. For example, a total of 10800 with tax of 800
        // gives a subtotal of 10000. The checked block throws OverflowException instead of
        // wrapping.
        long subtotal = checked(total - salesTax);
        var lines = new List<(string Code, string Description, double Qty, string Unit, long Rate, bool Taxable)>();
        using (var r = db.CreateCommand())
        {
            // Lines come back in LineNo order, and only a stored Taxable value of 1 counts as
            // taxable.
            r.CommandText = "SELECT COALESCE(ItemCode,''),Description,Qty,COALESCE(Unit,''),RateMinor,COALESCE(Taxable,0) FROM InvoiceLines WHERE InvoiceId=$id ORDER BY LineNo";
            r.Parameters.AddWithValue("$id", documentId);
            using var rr = r.ExecuteReader();
            while (rr.Read()) lines.Add((rr.GetString(0), rr.GetString(1), rr.GetDouble(2), rr.GetString(3), rr.GetInt64(4), rr.GetInt32(5) == 1));
        }
        // Each string becomes one PDF text row, and empty strings act as spacer rows.
        var source = new List<string>();
        string co = SettingsService.Get("Company", "IxvoLor Company");
        string addr = SettingsService.Get("CompanyAddress", "");
        string phone = SettingsService.Get("Phone", "");
        string email = SettingsService.Get("Email", "");
        source.Add(co);
        if (addr.Length > 0) source.Add(addr);
        // Blank values are skipped, so with only an email set the row is just the email with no
        // separator.
        if (phone.Length > 0 || email.Length > 0) source.Add(string.Join(" | ", new[] { phone, email }.Where(x => !string.IsNullOrWhiteSpace(x))));
        source.Add("");
        source.Add(type.ToUpperInvariant() + " #" + number);
        // The due date appears only for a type of exactly "Invoice", because this comparison is
        // case-sensitive.
        source.Add("Date: " + DisplayDate(date) + (type == "Invoice" ? "    Due: " + DisplayDate(due) : ""));
        source.Add("Customer: " + customer);
        if (job.Length > 0) source.Add("Job #: " + job);
        if (po.Length > 0) source.Add("PO #: " + po);
        if (terms.Length > 0) source.Add("Terms: " + terms);
        source.Add("");
        source.Add("ITEM | DESCRIPTION | QTY | UNIT | RATE | AMOUNT");
        foreach (var l in lines)
        {
            // Each line amount is recalculated from quantity times rate in decimal and converted
            // back to minor units. These amounts are only printed; the subtotal comes from the
            // header.
            long amount = MoneyMath.ToMinor(Convert.ToDecimal(l.Qty) * MoneyMath.FromMinor(l.Rate));
            string taxable = l.Taxable ? " *" : "";
            // Line breaks are flattened because each entry must stay on one PDF row. The asterisk
            // is explained by the footnote added later.
            string description = (l.Description + taxable).Replace("\r", " ").Replace("\n", " ");
            // The 0.## format shows up to two decimals, so 2.5 prints as "2.5" and 3 prints as
            // "3".
            source.Add($"{l.Code} | {description} | {l.Qty:0.##} | {l.Unit} | {Money(l.Rate)} | {Money(amount)}");
        }
        source.Add("");
        source.Add("Subtotal: " + Money(subtotal));
        // The tax row appears if either the tax amount or the rate is nonzero.
        if (salesTax != 0 || taxRate != 0) source.Add($"Sales Tax ({taxRate:0.###}%): {Money(salesTax)}");
        source.Add("TOTAL: " + Money(total));
        if (notes.Length > 0) { source.Add(""); source.Add("Notes: " + notes.Replace("\r", " ").Replace("\n", " ")); }
        if (lines.Any(x => x.Taxable)) source.Add("* Taxable line");
        // For quotes this note takes the place of the status row.
        if (type == "Quote") source.Add("Quote only - no accounting entry has been posted.");
        else if (status.Length > 0) source.Add("Status: " + status);

        // A requested path overrides the default, and its folder is created so a path into a new
        // folder works.
        string path = string.IsNullOrWhiteSpace(requestedPath) ? DefaultPdfPath(type, number) : requestedPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        SimplePdf.Write(path, source, type + " " + number);
        // The audit entry is written only after SimplePdf.Write returns without throwing.
        AuditService.Log("EXPORT_PDF", type, number, "Customer " + customer + "; " + Path.GetFileName(path));
        return path;
    }

    /// <summary>
    /// Returns Prepare's result unchanged. Every outcome except Cancelled is logged as
    /// EMAIL_PREPARED and marked NOT sent, because this only hands off a draft.
    /// </summary>
    public static DefaultWindowsEmailService.DraftResult OpenEmailDraft(Window owner, string recipient, string subject,
        string message, string documentType, string number, string customer, string pdfPath)
    {
        DefaultWindowsEmailService.DraftResult result = DefaultWindowsEmailService.Prepare(owner, recipient, subject, message, pdfPath);
        if (result != DefaultWindowsEmailService.DraftResult.Cancelled)
        {
            AuditService.Log("EMAIL_PREPARED", documentType, number, $"Customer {customer}; recipient {recipient.Trim()}; attachment {Path.GetFileName(pdfPath)}; handoff {result}; NOT sent");
        }
        return result;
    }

    /// <summary>
    /// Writes the caller's lines as they are. Unlike ExportPdf, this method does not create the
    /// target folder.
    /// </summary>
    public static void WriteStatementPdf(string path, IReadOnlyList<string> lines, string customer)
    {
        SimplePdf.Write(path, lines, "Statement - " + customer);
    }

    public static void ShowPdfInFolder(string pdfPath)
    {
        if (!File.Exists(pdfPath)) throw new FileNotFoundException("The customer PDF has not been generated yet.", pdfPath);
        // Explorer's /select switch opens the containing folder with the file highlighted. The
        // quotes keep paths with spaces intact.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + pdfPath + "\"") { UseShellExecute = true });
    }

    private static string DefaultPdfPath(string type, string number)
    {
        // Characters that are invalid in file names become underscores, so the number "A/7" gives
        // "A_7". The type is used as it is.
        string safe = string.Concat(number.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        return Path.Combine(AppPaths.ReportsDirectory, type + "_" + safe + ".pdf");
    }

    /// <summary>
    /// Values that parse under the current culture are shown as MM/dd/yyyy; any other value is
    /// passed through unchanged.
    /// </summary>
    private static string DisplayDate(string v) => DateTime.TryParse(v, out DateTime d) ? d.ToString("MM/dd/yyyy") : v;
    private static string Money(long minor) => MoneyMath.FromMinor(minor).ToString("C2", CultureInfo.CurrentCulture);

    private static class SimplePdf
    {
        /// <summary>Writes a valid text PDF without creating an external document writing dependency.</summary>
        public static void Write(string path, IReadOnlyList<string> source, string title)
        {
            // Pages hold 46 rows each. At 12-point leading from y=760, the last row sits at y=220.
            // Empty input still yields one blank page, so the page tree is never empty.
            var pages = source.Chunk(46).Select(x => x.ToArray()).ToList();
            if (pages.Count == 0) pages.Add(Array.Empty<string>());
            var objects = new List<byte[]>();
            // The catalog and page-tree objects are reserved as empty placeholders (ids 1 and 2).
            // Their content needs the page ids that are created later, and they are filled in once
            // the loop ends.
            int catalog = AddObject("", ref objects);
            int pagesObject = AddObject("", ref objects);
            int font = AddObject("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", ref objects);
            var pageIds = new List<int>();
            foreach (string[] page in pages)
            {
                var content = new StringBuilder();
                // Sets font F1 at 10 points, starts at (46,760) with 12-unit leading, and draws
                // each row with Tj before T* moves down one line.
                content.Append("BT /F1 10 Tf 46 760 Td 12 TL ");
                foreach (string line in page) content.Append('(').Append(Escape(line)).Append(") Tj T* ");
                content.Append("ET");
                // The /Length value counts ASCII bytes. Escape leaves only printable ASCII, so the
                // byte count matches the text that is written.
                byte[] stream = Encoding.ASCII.GetBytes(content.ToString());
                int contents = AddObject($"<< /Length {stream.Length} >>\nstream\n{content}\nendstream", ref objects);
                // A MediaBox of 612 by 792 points is US Letter.
                int pageId = AddObject($"<< /Type /Page /Parent {pagesObject} 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 {font} 0 R >> >> /Contents {contents} 0 R >>", ref objects);
                pageIds.Add(pageId);
            }
            // AddObject returns 1-based object numbers, so object n is stored at index n-1.
            objects[catalog - 1] = Encoding.ASCII.GetBytes($"<< /Type /Catalog /Pages {pagesObject} 0 R >>");
            objects[pagesObject - 1] = Encoding.ASCII.GetBytes($"<< /Type /Pages /Kids [{string.Join(' ', pageIds.Select(id => $"{id} 0 R"))}] /Count {pageIds.Count} >>");

            // FileMode.Create overwrites any existing file at the path.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            using var w = new BinaryWriter(fs, Encoding.ASCII, true);
            w.Write(Encoding.ASCII.GetBytes("%PDF-1.4\n%PBKS\n"));
            // offsets[0] stands for the free object 0, so offsets[i] lines up with object number
            // i.
            var offsets = new List<long> { 0 };
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(fs.Position);
                w.Write(Encoding.ASCII.GetBytes($"{i + 1} 0 obj\n"));
                w.Write(objects[i]);
                w.Write(Encoding.ASCII.GetBytes("\nendobj\n"));
            }
            long xref = fs.Position;
            // Each cross-reference entry is exactly 20 bytes: a 10-digit offset, a 5-digit
            // generation, a flag, then space and newline.
            w.Write(Encoding.ASCII.GetBytes($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
            for (int i = 1; i < offsets.Count; i++) w.Write(Encoding.ASCII.GetBytes($"{offsets[i]:0000000000} 00000 n \n"));
            // The trailer names the catalog as the root, and startxref gives the byte offset of
            // the xref table.
            w.Write(Encoding.ASCII.GetBytes($"trailer\n<< /Size {objects.Count + 1} /Root {catalog} 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        }

        /// <summary>
        /// Null becomes empty, and non-printable or non-ASCII characters become spaces. Backslashes
        /// are escaped before parentheses; in the other order, the backslashes added for
        /// parentheses would be doubled.
        /// </summary>
        private static string Escape(string value) =>
            new string((value ?? "").Select(ch => ch >= 32 && ch <= 126 ? ch : ' ').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        /// <summary>
        /// Returns the new object's 1-based number, which equals the list count after the add.
        /// </summary>
        internal static int AddObject(string s, ref List<byte[]> objects) { objects.Add(Encoding.ASCII.GetBytes(s)); return objects.Count; }
    }
}

/// <summary>
/// Carries one invoice's dates and its original, applied and balance amounts in minor units.
/// </summary>
public sealed record StatementLine(string InvoiceId, string InvoiceNo, string InvoiceDate,
    string DueDate, long OriginalMinor, long AppliedMinor, long BalanceMinor);
