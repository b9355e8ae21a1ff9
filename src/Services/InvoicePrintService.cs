/*
 * Loads one invoice or quote by id from the SQLite database, together with its line items and, for
 * invoices only, its payment applications, and prints it as a WPF FlowDocument. Print runs every
 * query on a single connection, copies the results into locals and lists, works out the paid total
 * and the balance, and passes all of it to BuildDocument. BuildDocument stacks the header, the
 * details grid, the line items, the totals, the payment history and a footer, using the Para, Cell
 * and AddInfoRow helpers. Money is stored in minor units and divided by 100 in SQL. An audit entry
 * is written only after the user confirms the print dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class InvoicePrintService
{
    /// <summary>
    /// Throws InvalidOperationException when the id matches no row. If the user cancels the print
    /// dialog, nothing is printed and nothing is audited.
    /// </summary>
    public static void Print(string documentId, Window? owner = null)
    {
        using var conn = Database.Open();
        using var command = conn.CreateCommand();
        // The column order must match the ordinals read below. The COALESCE calls turn NULLs into
        // '' or 0 so that GetString and GetDouble can read them. A blank DocumentType is treated
        // as 'Invoice'. Dividing by 100.0 turns minor units into currency units, so AmountMinor
        // 12345 is read as 123.45.
        command.CommandText = @"SELECT COALESCE(NULLIF(DocumentType,''),'Invoice'),InvoiceNo,Date,DueDate,Customer,COALESCE(Job,''),COALESCE(PO,''),
AmountMinor/100.0,COALESCE(Terms,''),COALESCE(Status,''),COALESCE(Pickup,''),COALESCE(DropOff,''),COALESCE(PilotDriver,''),COALESCE(TruckDriver,''),
COALESCE(ServiceStartDate,''),COALESCE(ServiceFinishDate,''),COALESCE(StartTime,''),COALESCE(FinishTime,''),COALESCE(Mileage,0),COALESCE(Notes,''),COALESCE(PostedEntryId,''),COALESCE(SalesTaxMinor,0)/100.0,COALESCE(TaxRate,0) FROM Invoices WHERE Id=$id";
        command.Parameters.AddWithValue("$id", documentId);
        using var reader = command.ExecuteReader();
        // Read returns false only when no row matched, so a missing document fails here, before
        // any layout work starts.
        if (!reader.Read()) throw new InvalidOperationException("The selected invoice or quote could not be found.");
        string type = reader.GetString(0), number = reader.GetString(1), date = reader.GetString(2), due = reader.GetString(3),
            customer = reader.GetString(4), job = reader.GetString(5), po = reader.GetString(6);
        double amount = reader.GetDouble(7);
        string terms = reader.GetString(8), status = reader.GetString(9), pickup = reader.GetString(10), dropoff = reader.GetString(11);
        string pilot = reader.GetString(12), truck = reader.GetString(13), serviceStart = reader.GetString(14), serviceFinish = reader.GetString(15), start = reader.GetString(16), finish = reader.GetString(17);
        double miles = reader.GetDouble(18);
        string notes = reader.GetString(19), posted = reader.GetString(20);
        double salesTax = reader.GetDouble(21), taxRate = reader.GetDouble(22);
        // Every header value has already been copied into locals, so the reader can be closed
        // before the next commands run on the same connection.
        reader.Close();
        var lines = new List<InvoiceLineRow>();
        using (var lineCommand = conn.CreateCommand())
        {
            // Rows are ordered by LineNo so they print in entry order. Taxable is coalesced to 0,
            // and only a stored value of exactly 1 counts as taxable.
            lineCommand.CommandText = "SELECT LineNo,COALESCE(ItemCode,''),Description,Qty,COALESCE(Unit,''),RateMinor/100.0,RevenueGL,COALESCE(Taxable,0) FROM InvoiceLines WHERE InvoiceId=$id ORDER BY LineNo";
            lineCommand.Parameters.AddWithValue("$id", documentId);
            using var lineReader = lineCommand.ExecuteReader();
            while (lineReader.Read()) lines.Add(new InvoiceLineRow { LineNo=lineReader.GetInt32(0), ItemCode=lineReader.GetString(1), Description=lineReader.GetString(2), Qty=lineReader.GetDouble(3), Unit=lineReader.GetString(4), Rate=lineReader.GetDouble(5), RevenueGL=lineReader.GetString(6), Taxable=lineReader.GetInt32(7)==1 });
        }
        // This list stays empty for quotes and any other non-Invoice type, so no payment history
        // is printed for them.
        var payments = new List<(string Date,string Method,string Reference,double Amount)>();
        if (type == "Invoice")
        {
            // Historical payments are shown from their linked applications, never blanket-assigned.
            using var paymentCommand = conn.CreateCommand();
            // Only the amount applied to this invoice is read, not the whole payment. Sorting by
            // date and then CreatedAt leaves the latest payment last, and the PAID IN FULL banner
            // takes its date from that entry.
            paymentCommand.CommandText = "SELECT p.Date,p.Method,COALESCE(p.Reference,''),pa.AmountMinor/100.0 FROM PaymentApplications pa JOIN CustomerPayments p ON p.Id=pa.PaymentId WHERE pa.InvoiceId=$id ORDER BY date(p.Date),p.CreatedAt";
            paymentCommand.Parameters.AddWithValue("$id", documentId);
            using var paymentReader = paymentCommand.ExecuteReader();
            while (paymentReader.Read()) payments.Add((paymentReader.GetString(0), paymentReader.GetString(1), paymentReader.GetString(2), paymentReader.GetDouble(3)));
        }
        // The sum is 0 when there are no applications.
        double paid = payments.Sum(x => x.Amount);
        // A void invoice always shows a balance of 0. Otherwise overpayment is clamped to 0:
        // amount 500 with 200 paid gives 300, and amount 500 with 620 paid gives 0.
        double balance = string.Equals(status, "Void", StringComparison.OrdinalIgnoreCase) ? 0 : Math.Max(0, amount - paid);
        var doc = BuildDocument(type, number, date, due, customer, job, po, amount, salesTax, taxRate, terms, status, pickup, dropoff, pilot, truck, serviceStart, serviceFinish, start, finish, miles, notes, posted, lines, payments, paid, balance);
        var dialog = new System.Windows.Controls.PrintDialog();
        // ShowDialog returns a nullable bool, so only an explicit true goes ahead to print.
        if (dialog.ShowDialog() == true)
        {
            // The page size and the column width are taken from the chosen printer's printable
            // area. Setting ColumnWidth to the full width keeps the FlowDocument in one column
            // instead of splitting it into several.
            doc.PageWidth = dialog.PrintableAreaWidth;
            doc.PageHeight = dialog.PrintableAreaHeight;
            doc.ColumnWidth = dialog.PrintableAreaWidth;
            // The second argument names the job in the print queue, for example the type followed
            // by the number.
            dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, type + " " + number);
            // The audit entry is written only after PrintDocument returns.
            AuditService.Log("PRINT", type, number, customer);
        }
    }

    /// <summary>
    /// Builds the layout from values already loaded and makes no database queries of its own.
    /// Blocks are added top to bottom in print order. The company settings, logo and footer choice
    /// come from the settings, logo and business profile services.
    /// </summary>
    private static FlowDocument BuildDocument(string type,string number,string date,string due,string customer,string job,string po,double amount,double salesTax,double taxRate,string terms,string status,string pickup,string dropoff,string pilot,string truck,string serviceStart,string serviceFinish,string start,string finish,double miles,string notes,string posted,List<InvoiceLineRow> lines,List<(string Date,string Method,string Reference,double Amount)> payments,double paid,double balance)
    {
        var navy = (Brush)new BrushConverter().ConvertFromString("#0F2744")!;
        var gold = (Brush)new BrushConverter().ConvertFromString("#DDAA3A")!;
        var muted = (Brush)new BrushConverter().ConvertFromString("#667587")!;
        var rule  = (Brush)new BrushConverter().ConvertFromString("#D8DEE7")!;

        // The large ColumnWidth keeps the document in one column until Print replaces it with the
        // printable width.
        var doc = new FlowDocument
        {
            FontFamily   = new FontFamily("Segoe UI"),
            FontSize     = 10.5,
            PagePadding  = new Thickness(42),
            ColumnGap    = 0,
            ColumnWidth  = 1000
        };

        // ── Header: two-column — logo/company left, document title right ──
        var headerTable = new Table { CellSpacing = 0 };
        // Star widths split the header about 65/35 between the company block and the title block.
        headerTable.Columns.Add(new TableColumn { Width = new GridLength(2.2, GridUnitType.Star) });
        headerTable.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        var headerGroup = new TableRowGroup();
        var hRow = new TableRow();

        // Left: logo + company info vertically stacked
        var leftCell = new TableCell { Padding = new Thickness(0, 0, 12, 10) };
        // If loading or building the logo throws, the company name is shown as a large bold title
        // instead, and printing goes on.
        try
        {
            // When no custom logo is stored, the image packaged with the application is used.
            var source = CompanyLogoService.LoadBitmap() ?? new System.Windows.Media.Imaging.BitmapImage(new Uri(
                "pack://application:,,,/Assets/IxvoLor_logo_document_square.png"));
            var logo = new System.Windows.Controls.Image
            {
                Source = source,
                Width  = 210,
                MaxHeight = 100,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            leftCell.Blocks.Add(new BlockUIContainer(logo));
        }
        catch { leftCell.Blocks.Add(Para(SettingsService.Get("Company","IxvoLor Company"), 22, FontWeights.Bold, navy)); }
        string coName    = SettingsService.Get("Company","IxvoLor Company");
        string coAddress = SettingsService.Get("CompanyAddress","");
        string coPhone   = SettingsService.Get("Phone","");
        string coEmail   = SettingsService.Get("Email","");
        leftCell.Blocks.Add(Para(coName,    12, FontWeights.Bold,   navy));
        if (!string.IsNullOrWhiteSpace(coAddress)) leftCell.Blocks.Add(Para(coAddress, 9.5, FontWeights.Normal, muted));
        // Blank phone or email values are dropped before joining. If both are blank, the contact
        // line is left out.
        string contact = string.Join("  •  ", new[] { coPhone, coEmail }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (contact.Length > 0) leftCell.Blocks.Add(Para(contact, 9.5, FontWeights.Normal, muted));

        // Right: document title and number
        var rightCell = new TableCell { Padding = new Thickness(12, 8, 0, 10), TextAlignment = TextAlignment.Right };
        // The title is the document type in upper case. Only invoices get a Due line.
        rightCell.Blocks.Add(Para(type.ToUpperInvariant(), 22, FontWeights.Bold, navy));
        rightCell.Blocks.Add(Para("# " + number, 13, FontWeights.SemiBold, gold));
        rightCell.Blocks.Add(Para("Date: " + DisplayDate(date), 9.5, FontWeights.Normal, muted));
        if (type == "Invoice") rightCell.Blocks.Add(Para("Due: " + DisplayDate(due), 9.5, FontWeights.Normal, muted));

        hRow.Cells.Add(leftCell);
        hRow.Cells.Add(rightCell);
        headerGroup.Rows.Add(hRow);
        headerTable.RowGroups.Add(headerGroup);
        doc.Blocks.Add(headerTable);

        // Bill-to and job details
        var infoTable = new Table { CellSpacing = 0, BorderBrush = rule, BorderThickness = new Thickness(1) };
        infoTable.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        infoTable.Columns.Add(new TableColumn { Width = new GridLength(1.7, GridUnitType.Star) });
        var infoGroup = new TableRowGroup();
        // Each call adds one row with two labelled cells. A blank value prints as a dash so the
        // grid keeps its shape.
        AddInfoRow(infoGroup, "BILL TO", customer, "TERMS", terms, navy, muted);
        AddInfoRow(infoGroup, "JOB #", job, "PO #", po, navy, muted);
        AddInfoRow(infoGroup, "PICK UP", pickup, "DROP OFF", dropoff, navy, muted);
        // Drivers are joined with a slash, and blank names are skipped.
        string drivers = string.Join(" / ", new[]{pilot,truck}.Where(x=>!string.IsNullOrWhiteSpace(x)));
        string servicePeriod = FormatServicePeriod(serviceStart, serviceFinish);
        var (days, nights) = ServiceSpan(serviceStart, serviceFinish);
        // Empty parts are left out. Mileage uses N0, so 1234.6 prints as "1,235 mi" in the current
        // culture, and zero mileage is not shown.
        string timeMileage = string.Join("  •  ", new[]{start.Length>0?"Start "+start:"", finish.Length>0?"Finish "+finish:"", miles>0?$"{miles:N0} mi":""}.Where(x=>x.Length>0));
        AddInfoRow(infoGroup, "DRIVERS", drivers, "SERVICE PERIOD", servicePeriod, navy, muted);
        // Singular or plural is chosen per count, for example "1 day / 0 overnights" or "3 days /
        // 2 overnights".
        AddInfoRow(infoGroup, "TIME / MILEAGE", timeMileage, "SERVICE DAYS / OVERNIGHTS", $"{days} day{(days==1?"":"s")} / {nights} overnight{(nights==1?"":"s")}", navy, muted);
        infoTable.RowGroups.Add(infoGroup);
        doc.Blocks.Add(infoTable);

        // This empty paragraph is only vertical space between the details grid and the line items.
        doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 8, 0, 0) });

        // Line items table
        var t = new Table { CellSpacing = 0, BorderBrush = rule, BorderThickness = new Thickness(0, 1, 0, 1) };
        // There are five columns, ITEM, DESCRIPTION, QTY, RATE and AMOUNT, and the description
        // gets the widest share. The numeric headers are right-aligned to match their values.
        t.Columns.Add(new TableColumn { Width = new GridLength(0.8, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(3.6, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(0.7, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(0.9, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        var rg = new TableRowGroup();
        var h = new TableRow { Background = navy };
        foreach (var hdr in new[] { "ITEM", "DESCRIPTION", "QTY", "RATE", "AMOUNT" })
            h.Cells.Add(Cell(hdr, FontWeights.Bold, Brushes.White, hdr == "QTY" || hdr == "RATE" || hdr == "AMOUNT" ? TextAlignment.Right : TextAlignment.Left, new Thickness(7,6,7,6)));
        rg.Rows.Add(h);
        foreach (var line in lines)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(line.ItemCode,     FontWeights.Normal, Brushes.Black));
            // A trailing asterisk marks taxable lines.
            row.Cells.Add(Cell(line.Description + (line.Taxable ? " *" : ""), FontWeights.Normal, Brushes.Black));
            // "0.##" drops trailing zeros: 3 prints as "3" and 2.5 as "2.5". C2 formats currency
            // with the current culture.
            row.Cells.Add(Cell(line.Qty.ToString("0.##"),  FontWeights.Normal, Brushes.Black, TextAlignment.Right));
            row.Cells.Add(Cell(line.Rate.ToString("C2"),   FontWeights.Normal, Brushes.Black, TextAlignment.Right));
            // Amount is read from InvoiceLineRow as it is; this method does not compute it from
            // Qty and Rate.
            row.Cells.Add(Cell(line.Amount.ToString("C2"), FontWeights.SemiBold, Brushes.Black, TextAlignment.Right));
            rg.Rows.Add(row);
        }
        t.RowGroups.Add(rg);
        doc.Blocks.Add(t);

        // Void banner
        if (type=="Invoice" && string.Equals(status,"Void",StringComparison.OrdinalIgnoreCase))
            doc.Blocks.Add(new Paragraph(new Run("VOID / REVERSED — RETAINED FOR AUDIT HISTORY"))
            { FontSize=15, FontWeight=FontWeights.Bold, Foreground=Brushes.White, Background=new SolidColorBrush(Color.FromRgb(165,59,43)), Padding=new Thickness(8), TextAlignment=TextAlignment.Center, Margin=new Thickness(0,8,0,8) });

        // Totals block (right-aligned, no box)
        var totalsTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 0) };
        // The star column takes up the free space, which pushes the fixed 190-unit totals column
        // to the right edge.
        totalsTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        totalsTable.Columns.Add(new TableColumn { Width = new GridLength(190) });
        var totalsGroup = new TableRowGroup();

        // Notes, when present, go in the left cell of their own row above the totals row, with an
        // empty right cell.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            var notesRow = new TableRow();
            var nc = new TableCell { Padding = new Thickness(0,4,20,0) };
            nc.Blocks.Add(Para("NOTES", 9, FontWeights.Bold, navy));
            nc.Blocks.Add(Para(notes, 9.5, FontWeights.Normal, muted));
            notesRow.Cells.Add(nc);
            notesRow.Cells.Add(new TableCell());
            totalsGroup.Rows.Add(notesRow);
        }

        var tr = new TableRow();
        tr.Cells.Add(new TableCell()); // left filler
        var tc = new TableCell { Padding = new Thickness(8,8,0,8) };
        // The subtotal is derived, not stored: amount 108.25 with tax 8.25 gives 100.00. It is
        // clamped at 0.
        double subtotal = Math.Max(0, amount - salesTax);
        tc.Blocks.Add(Para($"Subtotal   {subtotal:C2}", 10, FontWeights.Normal, muted, TextAlignment.Right));
        // The tax line appears only when the tax is above .004 in size, so amounts that round to
        // zero cents are hidden. The rate is printed as stored followed by %, so 8.25 shows as
        // "8.25%".
        if (Math.Abs(salesTax) > .004)
            tc.Blocks.Add(Para($"Sales Tax ({taxRate:0.####}%)   {salesTax:C2}", 10, FontWeights.SemiBold, navy, TextAlignment.Right));
        tc.Blocks.Add(Para($"TOTAL   {amount:C2}", 15, FontWeights.Bold, navy, TextAlignment.Right));
        tr.Cells.Add(tc);
        totalsGroup.Rows.Add(tr);
        totalsTable.RowGroups.Add(totalsGroup);
        doc.Blocks.Add(totalsTable);

        // Payment history appears only for invoices that have payments. An invoice without
        // payments gets a plain Balance Due line only when PostedEntryId is not empty.
        if (type=="Invoice" && payments.Count > 0)
        {
            doc.Blocks.Add(Para("PAYMENT HISTORY", 11, FontWeights.Bold, navy));
            var hist = new Table { CellSpacing=0, BorderBrush=rule, BorderThickness=new Thickness(0,1,0,1) };
            // Four columns with default, equal widths.
            foreach (int _ in Enumerable.Range(0,4)) hist.Columns.Add(new TableColumn());
            var hg = new TableRowGroup();
            var hh = new TableRow { Background = new SolidColorBrush(Color.FromRgb(241,244,248)) };
            foreach (string header in new[]{"DATE","METHOD","REFERENCE","AMOUNT APPLIED"}) hh.Cells.Add(Cell(header, FontWeights.Bold, navy, header=="AMOUNT APPLIED"?TextAlignment.Right:TextAlignment.Left, new Thickness(6,5,6,5)));
            hg.Rows.Add(hh);
            foreach (var p in payments)
            {
                var row=new TableRow();
                row.Cells.Add(Cell(DisplayDate(p.Date),FontWeights.Normal,Brushes.Black));
                row.Cells.Add(Cell(p.Method,FontWeights.Normal,Brushes.Black));
                row.Cells.Add(Cell(p.Reference,FontWeights.Normal,Brushes.Black));
                row.Cells.Add(Cell(p.Amount.ToString("C2"),FontWeights.Normal,Brushes.Black,TextAlignment.Right));
                hg.Rows.Add(row);
            }
            hist.RowGroups.Add(hg);
            doc.Blocks.Add(hist);
            // These are the paid and balance values worked out in Print, not recalculated here.
            doc.Blocks.Add(Para($"Total Payments: {paid:C2}     Balance Due: {balance:C2}", 11, FontWeights.SemiBold, navy, TextAlignment.Right));
            // A balance at or below .004 counts as settled. The banner shows the date of the last
            // payment, which is the latest one because of the query order.
            if (balance <= .004) doc.Blocks.Add(new Paragraph(new Run("PAID IN FULL — " + DisplayDate(payments.Last().Date))) { FontSize=14, FontWeight=FontWeights.Bold, Foreground=Brushes.White, Background=gold, Padding=new Thickness(8), TextAlignment=TextAlignment.Center, Margin=new Thickness(0,8,0,0) });
        }
        else if (type == "Invoice" && !string.IsNullOrWhiteSpace(posted))
            doc.Blocks.Add(Para($"Balance Due: {balance:C2}", 12, FontWeights.Bold, navy, TextAlignment.Right));

        // The flag picks between two lists of accepted payment methods. Quotes replace the footer
        // entirely with the no-posting notice.
        string footer = BusinessProfileService.UsesCarrierSettlementFees
            ? "Accepted payments: Credit Card, ACH, EFS, Check, Zelle, Cash."
            : "Accepted payments: Credit Card, ACH, Check, Zelle, Cash.";
        doc.Blocks.Add(new Paragraph(new Run(type=="Quote" ? "Quote only — no accounting entry has been posted." : footer)) { FontSize=9, Foreground=muted, Margin=new Thickness(0,16,0,0), TextAlignment=TextAlignment.Center });
        return doc;
    }

    /// <summary>
    /// A small top and bottom margin keeps stacked paragraphs close together.
    /// </summary>
    private static Paragraph Para(string text, double size, FontWeight weight, Brush brush, TextAlignment alignment = TextAlignment.Left) => new Paragraph(new Run(text)) { FontSize=size, FontWeight=weight, Foreground=brush, Margin=new Thickness(0,1,0,1), TextAlignment=alignment };

    /// <summary>
    /// Padding defaults to 6,5 when none is given. Each cell draws only a bottom border, which acts
    /// as a row divider.
    /// </summary>
    private static TableCell Cell(string text, FontWeight weight, Brush brush, TextAlignment alignment = TextAlignment.Left, Thickness? padding = null) => new TableCell(new Paragraph(new Run(text)) { Margin=new Thickness(0), FontWeight=weight, Foreground=brush, TextAlignment=alignment }) { Padding=padding ?? new Thickness(6,5,6,5), BorderBrush=new SolidColorBrush(Color.FromRgb(226,230,236)), BorderThickness=new Thickness(0,0,0,1) };

    /// <summary>
    /// The left cell holds the first label and value. The right cell adds a left border as a
    /// vertical divider. Each label sits above its value in smaller, muted text.
    /// </summary>
    private static void AddInfoRow(TableRowGroup g,string l1,string v1,string l2,string v2,Brush navy,Brush muted)
    {
        var tr=new TableRow();
        var left=new TableCell{Padding=new Thickness(8,6,12,6), BorderBrush=new SolidColorBrush(Color.FromRgb(232,235,240)), BorderThickness=new Thickness(0,0,0,1)};
        left.Blocks.Add(Para(l1,8,FontWeights.Bold,muted)); left.Blocks.Add(Para(string.IsNullOrWhiteSpace(v1)?"—":v1,10,FontWeights.SemiBold,navy));
        var right=new TableCell{Padding=new Thickness(12,6,8,6), BorderBrush=new SolidColorBrush(Color.FromRgb(232,235,240)), BorderThickness=new Thickness(1,0,0,1)};
        right.Blocks.Add(Para(l2,8,FontWeights.Bold,muted)); right.Blocks.Add(Para(string.IsNullOrWhiteSpace(v2)?"—":v2,10,FontWeights.SemiBold,navy));
        tr.Cells.Add(left); tr.Cells.Add(right); g.Rows.Add(tr);
    }

    /// <summary>
    /// An unparsable start gives a dash. A missing or earlier finish falls back to the start date,
    /// so a single date is printed. Dates on different days are shown as a range. TryParse uses the
    /// current culture.
    /// </summary>
    private static string FormatServicePeriod(string startValue, string finishValue)
    {
        if (!DateTime.TryParse(startValue, out var startDate)) return "—";
        if (!DateTime.TryParse(finishValue, out var finishDate) || finishDate.Date < startDate.Date) finishDate = startDate;
        return startDate.Date == finishDate.Date ? startDate.ToString("MM/dd/yyyy") : $"{startDate:MM/dd/yyyy} – {finishDate:MM/dd/yyyy}";
    }

    /// <summary>
    /// Days are counted inclusively: a finish two calendar days after the start gives 3 days and 2
    /// nights. An unparsable start gives (1,0), and a missing or earlier finish counts as one day.
    /// </summary>
    private static (int Days,int Nights) ServiceSpan(string startValue, string finishValue)
    {
        if (!DateTime.TryParse(startValue, out var startDate)) return (1,0);
        if (!DateTime.TryParse(finishValue, out var finishDate) || finishDate.Date < startDate.Date) finishDate = startDate;
        int days=(finishDate.Date-startDate.Date).Days+1;
        return (Math.Max(1,days),Math.Max(0,days-1));
    }

    /// <summary>
    /// Parseable values are reformatted as MM/dd/yyyy. Anything else, including an empty string, is
    /// returned unchanged.
    /// </summary>
    private static string DisplayDate(string value) => DateTime.TryParse(value, out var d) ? d.ToString("MM/dd/yyyy") : value;
}
