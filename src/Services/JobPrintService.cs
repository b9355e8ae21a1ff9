/*
 * Prints a one-job summary. Print reads the job row and its totals from the database. It then
 * reads the job's invoice and expense rows into small private records. BuildDocument lays
 * everything out as a WPF FlowDocument made of styled tables. Only after the document is built is
 * the print dialog shown. Cancelling the dialog ends the call with nothing printed and no audit
 * entry. The layout helpers below BuildDocument share fixed hex colours and fall back to a dash or
 * empty text for blank values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Stateless: each Print call opens its own connection and builds a fresh document, so nothing
/// carries over between jobs.
/// </summary>
public static class JobPrintService
{
    /// <summary>
    /// Throws InvalidOperationException when no Jobs row matches jobNo, before any dialog appears.
    /// </summary>
    public static void Print(string jobNo, Window? owner = null)
    {
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        // Every text column is wrapped in COALESCE so the GetString calls below never meet DBNull.
        // A null or empty FinishDate falls back to Date, which makes the job a single-day job.
        // Miles falls back to 0.
        cmd.CommandText = """
            SELECT JobNo,Date,COALESCE(NULLIF(FinishDate,''),Date),COALESCE(Customer,''),COALESCE(PO,''),COALESCE(Pickup,''),COALESCE(DropOff,''),
            COALESCE(PilotDriver,''),COALESCE(TruckDriver,''),COALESCE(StartTime,''),COALESCE(FinishTime,''),COALESCE(Miles,0),COALESCE(Status,'')
            FROM Jobs WHERE JobNo=$job
            """;
        cmd.Parameters.AddWithValue("$job", jobNo);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The selected job could not be found.");

        // Ordinals follow the SELECT list. Ordinal 0 (JobNo) is not read back because the jobNo
        // argument is used. Ordinal 11 (Miles) is the only numeric column and is read separately
        // as a double.
        string date = r.GetString(1), finishDate = r.GetString(2), customer = r.GetString(3), po = r.GetString(4), pickup = r.GetString(5), dropoff = r.GetString(6);
        string pilotDriver = r.GetString(7), truckDriver = r.GetString(8), startTime = r.GetString(9), finishTime = r.GetString(10), status = r.GetString(12);
        double mileage = r.GetDouble(11);
        // Releases the reader before the later commands run on the same connection c.
        r.Close();

        // Revenue counts only posted, non-void invoices; a null DocumentType is treated as
        // 'Invoice'. Line amounts are stored in minor units and divided by 100, so 12345 becomes
        // 123.45. With no matching lines the SUM is null and COALESCE returns 0, and the ?? 0
        // covers a null scalar.
        double revenue = Convert.ToDouble(Database.Scalar("""
            SELECT COALESCE(SUM(il.AmountMinor)/100.0,0)
            FROM Invoices i JOIN InvoiceLines il ON il.InvoiceId=i.Id
            WHERE i.Job=$job AND COALESCE(i.DocumentType,'Invoice')='Invoice' AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'')<>'Void'
            """, ("$job", jobNo)) ?? 0);
        // Direct cost is debit minus credit on journal lines whose GL account is of type COGS, for
        // entries with status Posted or Reversed. A 50000 debit line and a 10000 credit line give
        // (50000 - 10000) / 100 = 400.00.
        double directCost = Convert.ToDouble(Database.Scalar("""
            SELECT COALESCE(SUM(jl.DebitMinor-jl.CreditMinor),0)/100.0
            FROM JournalEntries je JOIN JournalLines jl ON jl.EntryId=je.Id JOIN Accounts a ON a.Number=jl.GL
            WHERE je.Job=$job AND je.Status IN ('Posted','Reversed') AND a.Type='COGS'
            """, ("$job", jobNo)) ?? 0);
        double profit = revenue - directCost;
        // Revenue under half a cent yields a 0 margin instead of dividing by nearly zero. Revenue
        // 1000 and cost 400 give profit 600 and margin 600 / 1000 * 100 = 60.
        double margin = Math.Abs(revenue) < 0.005 ? 0 : profit / revenue * 100;

        var invoices = new List<InvoiceLine>();
        using (var ic = c.CreateCommand())
        {
            // Unlike the revenue query, this list keeps every status, posted or not, including
            // Void. It also uses each invoice's own AmountMinor rather than summing its lines, so
            // the listed amounts need not add up to revenue. Rows are ordered by date, then
            // invoice number.
            ic.CommandText = """
                SELECT InvoiceNo,COALESCE(Status,''),AmountMinor/100.0 FROM Invoices
                WHERE Job=$job AND COALESCE(DocumentType,'Invoice')='Invoice' ORDER BY date(Date),InvoiceNo
                """;
            ic.Parameters.AddWithValue("$job", jobNo);
            using var ir = ic.ExecuteReader();
            while (ir.Read()) invoices.Add(new(ir.GetString(0), ir.GetString(1), ir.GetDouble(2)));
        }

        var expenses = new List<ExpenseLine>();
        using (var ec = c.CreateCommand())
        {
            // A null Status counts as Posted. Amount is read as stored, with no division by 100.
            // The expense total printed later is summed from these rows and is separate from
            // directCost, which comes from the journal.
            ec.CommandText = """
                SELECT Date,ExpenseType,COALESCE(PaidTo,''),ExpenseGL,PaidWithGL,Amount,COALESCE(Description,'')
                FROM JobExpenses WHERE JobNo=$job AND COALESCE(Status,'Posted')='Posted' ORDER BY date(Date),CreatedAt
                """;
            ec.Parameters.AddWithValue("$job", jobNo);
            using var er = ec.ExecuteReader();
            while (er.Read()) expenses.Add(new(er.GetString(0), er.GetString(1), er.GetString(2), er.GetString(3), er.GetString(4), er.GetDouble(5), er.GetString(6)));
        }

        // The document is built before the dialog is shown, so it is built even when the user then
        // cancels.
        FlowDocument doc = BuildDocument(jobNo, date, finishDate, customer, po, pickup, dropoff, pilotDriver, truckDriver,
            startTime, finishTime, mileage, status, revenue, directCost, profit, margin, invoices, expenses);
        var dialog = new PrintDialog();
        // ShowDialog returns false or null when the dialog is cancelled or closed; the method then
        // returns without printing or logging.
        if (dialog.ShowDialog() != true) return;
        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        // Setting ColumnWidth to the full printable width replaces the 1000 set in BuildDocument,
        // so the content flows in one column across the page.
        doc.ColumnWidth = dialog.PrintableAreaWidth;
        // Used as the print job name, shaped like "jobNo - customer - MM-dd-yyyy".
        string documentName = BuildDocumentName(jobNo, customer, date);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, documentName);
        // The audit entry is written only after PrintDocument returns, so cancelled prints are not
        // logged.
        AuditService.Log("PRINT", "Job", jobNo, "Job PDF/print summary for " + customer);
    }

    /// <summary>
    /// Only lays out the values passed in and does no database access. Blocks are added in page
    /// order: header, details grid, profitability metrics, invoices, expenses, footer.
    /// </summary>
    private static FlowDocument BuildDocument(string jobNo, string date, string finishDate, string customer, string po, string pickup, string dropoff,
        string pilotDriver, string truckDriver, string startTime, string finishTime, double mileage, string status,
        double revenue, double directCost, double grossProfit, double margin, List<InvoiceLine> invoices, List<ExpenseLine> expenses)
    {
        var navy = BrushFrom("#0F2744");
        var gold = BrushFrom("#DDAA3A");
        var muted = BrushFrom("#667587");
        var line = BrushFrom("#D8DEE7");
        var pale = BrushFrom("#F4F6F9");
        // The ColumnWidth of 1000 holds only until Print sets it to the printable width.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9.5,
            PagePadding = new Thickness(38),
            ColumnGap = 0,
            ColumnWidth = 1000
        };

        var header = new Table { CellSpacing = 0 };
        header.Columns.Add(new TableColumn { Width = new GridLength(2.2, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        var heading = new TableRowGroup();
        var headingRow = new TableRow();
        var company = new TableCell { Padding = new Thickness(0, 0, 12, 8) };
        // Uses the bundled pack-resource logo when LoadBitmap returns null. Any exception while
        // loading the image is swallowed, so the summary still prints without a logo.
        try
        {
            var logo = CompanyLogoService.LoadBitmap() ?? new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Assets/IxvoLor_logo_document_square.png", UriKind.Absolute));
            company.Blocks.Add(new BlockUIContainer(new Image { Source = logo, Width = 190, MaxHeight = 86, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }));
        }
        catch { }
        string companyName = SettingsService.Get("Company", "IxvoLor Company");
        string companyAddress = SettingsService.Get("CompanyAddress", "");
        string companyPhone = SettingsService.Get("Phone", "");
        string companyEmail = SettingsService.Get("Email", "");
        company.Blocks.Add(Para(companyName, 12, FontWeights.Bold, navy));
        if (!string.IsNullOrWhiteSpace(companyAddress)) company.Blocks.Add(Para(companyAddress, 9.2, FontWeights.Normal, muted));
        // Blank phone or email entries are dropped before joining. With both blank, contact is
        // empty and no contact line is added.
        string contact = string.Join("  •  ", new[] { companyPhone, companyEmail }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(contact)) company.Blocks.Add(Para(contact, 9.2, FontWeights.Normal, muted));
        var title = new TableCell { Padding = new Thickness(12, 8, 0, 8), TextAlignment = TextAlignment.Right };
        title.Blocks.Add(Para("JOB SUMMARY", 19, FontWeights.Bold, navy, TextAlignment.Right));
        title.Blocks.Add(Para(jobNo, 15, FontWeights.Bold, gold, TextAlignment.Right));
        var (serviceDays, overnights) = ServiceSpan(date, finishDate);
        // The two dates are compared after formatting, so one date is shown when start and finish
        // fall on the same day. Strings that fail to parse are compared as they are.
        string servicePeriod = string.Equals(DisplayDate(date), DisplayDate(finishDate), StringComparison.OrdinalIgnoreCase)
            ? DisplayDate(date)
            : DisplayDate(date) + " – " + DisplayDate(finishDate);
        title.Blocks.Add(Para(servicePeriod, 9.5, FontWeights.Normal, muted, TextAlignment.Right));
        title.Blocks.Add(Para(status, 9.5, FontWeights.SemiBold, navy, TextAlignment.Right));
        headingRow.Cells.Add(company); headingRow.Cells.Add(title);
        heading.Rows.Add(headingRow);
        header.RowGroups.Add(heading);
        doc.Blocks.Add(header);

        var details = new Table { CellSpacing = 0, BorderBrush = line, BorderThickness = new Thickness(1) };
        details.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        details.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var grp = new TableRowGroup();
        AddInfoRow(grp, "CUSTOMER", customer, "PO #", po, navy, muted);
        AddInfoRow(grp, "PICK UP", pickup, "DROP OFF", dropoff, navy, muted);
        AddInfoRow(grp, "PILOT DRIVER", pilotDriver, "TRUCK DRIVER", truckDriver, navy, muted);
        // Pluralises each count only when it differs from 1, so a one-day job reads "1 day / 0
        // overnights".
        AddInfoRow(grp, "SERVICE PERIOD", servicePeriod, "SERVICE DAYS / OVERNIGHTS", $"{serviceDays} day{(serviceDays == 1 ? "" : "s")} / {overnights} overnight{(overnights == 1 ? "" : "s")}", navy, muted);
        AddInfoRow(grp, "START TIME", startTime, "FINISH TIME", finishTime, navy, muted);
        // A mileage of 0, including the COALESCE default, shows a dash. N0 rounds to whole miles
        // with group separators, so 152.6 prints as "153".
        AddInfoRow(grp, "MILEAGE", mileage > .004 ? mileage.ToString("N0") : "—", "STATUS", status, navy, muted);
        details.RowGroups.Add(grp);
        doc.Blocks.Add(details);

        doc.Blocks.Add(SectionHeading("JOB PROFITABILITY", navy, gold));
        var metrics = new Table { CellSpacing = 0, BorderBrush = line, BorderThickness = new Thickness(1) };
        // Four columns with no width set, so the four metrics share the table width.
        foreach (int _ in Enumerable.Range(0, 4)) metrics.Columns.Add(new TableColumn());
        var metricsGroup = new TableRowGroup();
        var header1 = new TableRow { Background = navy };
        foreach (string h in new[] { "REVENUE", "DIRECT COST", "GROSS PROFIT", "MARGIN %" })
            header1.Cells.Add(Cell(h, FontWeights.Bold, Brushes.White, TextAlignment.Center, new Thickness(7, 6, 7, 6)));
        metricsGroup.Rows.Add(header1);
        var values = new TableRow();
        // C2 formats with the current culture's currency symbol and two decimals.
        values.Cells.Add(Cell(revenue.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Center, new Thickness(7, 8, 7, 8)));
        values.Cells.Add(Cell(directCost.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Center, new Thickness(7, 8, 7, 8)));
        values.Cells.Add(Cell(grossProfit.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Center, new Thickness(7, 8, 7, 8)));
        // One decimal place: a 60 margin prints as "60.0%".
        values.Cells.Add(Cell($"{margin:0.0}%", FontWeights.Bold, navy, TextAlignment.Center, new Thickness(7, 8, 7, 8)));
        metricsGroup.Rows.Add(values);
        metrics.RowGroups.Add(metricsGroup);
        doc.Blocks.Add(metrics);

        doc.Blocks.Add(SectionHeading("LINKED INVOICES", navy, gold));
        if (invoices.Count == 0)
            doc.Blocks.Add(Para("No invoice is currently linked to this job.", 9.5, FontWeights.Normal, muted));
        else
        {
            var invTable = new Table { CellSpacing = 0, BorderBrush = line, BorderThickness = new Thickness(1) };
            invTable.Columns.Add(new TableColumn { Width = new GridLength(1.1, GridUnitType.Star) });
            invTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            invTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var grp2 = new TableRowGroup();
            var header2 = new TableRow { Background = pale };
            // Only the AMOUNT heading is right-aligned, to line up with the amounts below it.
            foreach (string h in new[] { "INVOICE #", "STATUS", "AMOUNT" }) header2.Cells.Add(Cell(h, FontWeights.Bold, navy, h == "AMOUNT" ? TextAlignment.Right : TextAlignment.Left));
            grp2.Rows.Add(header2);
            foreach (var inv in invoices)
            {
                var row = new TableRow();
                row.Cells.Add(Cell(inv.Number, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                row.Cells.Add(Cell(inv.Status, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                row.Cells.Add(Cell(inv.Amount.ToString("C2"), FontWeights.SemiBold, Brushes.Black, TextAlignment.Right));
                grp2.Rows.Add(row);
            }
            invTable.RowGroups.Add(grp2);
            doc.Blocks.Add(invTable);
        }

        doc.Blocks.Add(SectionHeading("JOB EXPENSES", navy, gold));
        if (expenses.Count == 0)
            doc.Blocks.Add(Para("No job expenses have been posted.", 9.5, FontWeights.Normal, muted));
        else
        {
            // Top and bottom borders only, so the expense table has no side rules.
            var exp = new Table { CellSpacing = 0, BorderBrush = line, BorderThickness = new Thickness(0, 1, 0, 1) };
            exp.Columns.Add(new TableColumn { Width = new GridLength(.9, GridUnitType.Star) });
            exp.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
            exp.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
            exp.Columns.Add(new TableColumn { Width = new GridLength(.75, GridUnitType.Star) });
            exp.Columns.Add(new TableColumn { Width = new GridLength(.8, GridUnitType.Star) });
            exp.Columns.Add(new TableColumn { Width = new GridLength(.95, GridUnitType.Star) });
            var group = new TableRowGroup();
            var headers = new TableRow { Background = navy };
            foreach (string h in new[] { "DATE", "EXPENSE TYPE", "PAID TO", "EXPENSE GL", "PAID WITH", "AMOUNT" })
                headers.Cells.Add(Cell(h, FontWeights.Bold, Brushes.White, h == "AMOUNT" ? TextAlignment.Right : TextAlignment.Left, new Thickness(5, 5, 5, 5)));
            group.Rows.Add(headers);
            foreach (var ex in expenses)
            {
                var row = new TableRow();
                row.Cells.Add(Cell(DisplayDate(ex.Date), FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                row.Cells.Add(Cell(ex.Type, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                row.Cells.Add(Cell(ex.PaidTo, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                row.Cells.Add(Cell(ex.ExpenseGl, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                row.Cells.Add(Cell(ex.PaidWithGl, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                row.Cells.Add(Cell(ex.Amount.ToString("C2"), FontWeights.SemiBold, Brushes.Black, TextAlignment.Right));
                group.Rows.Add(row);
                // A non-blank description adds a pale row spanning all six columns directly under
                // its expense.
                if (!string.IsNullOrWhiteSpace(ex.Description))
                {
                    var descRow = new TableRow();
                    var descCell = new TableCell { ColumnSpan = 6, Padding = new Thickness(7, 2, 7, 5), Background = pale };
                    descCell.Blocks.Add(new Paragraph(new Run(ex.Description)) { Margin = new Thickness(0), FontSize = 8.5, Foreground = muted });
                    descRow.Cells.Add(descCell);
                    group.Rows.Add(descRow);
                }
            }
            var totalRow = new TableRow { Background = pale };
            // The label spans the first five columns, so the total lands in the sixth, AMOUNT,
            // column.
            var totalBox = new TableCell { ColumnSpan = 5, Padding = new Thickness(6, 6, 6, 6), TextAlignment = TextAlignment.Right };
            totalBox.Blocks.Add(new Paragraph(new Run("TOTAL JOB EXPENSES")) { Margin = new Thickness(0), FontWeight = FontWeights.Bold, Foreground = navy, TextAlignment = TextAlignment.Right });
            totalRow.Cells.Add(totalBox);
            // Sums the listed expenses only; it is not taken from directCost.
            totalRow.Cells.Add(Cell(expenses.Sum(x => x.Amount).ToString("C2"), FontWeights.Bold, navy, TextAlignment.Right, new Thickness(6, 6, 6, 6)));
            group.Rows.Add(totalRow);
            exp.RowGroups.Add(group);
            doc.Blocks.Add(exp);
        }

        // The footer stamps the app version and the local time at which the document was built.
        doc.Blocks.Add(new Paragraph(new Run($"Generated by IxvoLor {AppVersion.Current} • {DateTime.Now:g}")) { Foreground = muted, FontSize = 8.2, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 14, 0, 0) });
        return doc;
    }

    /// <summary>
    /// A bold heading with a 2-unit gold bottom rule. The top margin of 13 separates it from the
    /// previous section.
    /// </summary>
    private static Paragraph SectionHeading(string text, Brush navy, Brush gold)
    {
        var p = new Paragraph(new Run(text)) { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = navy, BorderBrush = gold, BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(0, 0, 0, 4), Margin = new Thickness(0, 13, 0, 6) };
        return p;
    }
    /// <summary>
    /// Blank or whitespace text becomes an em dash, so empty fields show "—" instead of a collapsed
    /// line. This also applies to labels.
    /// </summary>
    private static Paragraph Para(string text, double size, FontWeight weight, Brush brush, TextAlignment alignment = TextAlignment.Left)
        => new(new Run(string.IsNullOrWhiteSpace(text) ? "—" : text)) { FontSize = size, FontWeight = weight, Foreground = brush, Margin = new Thickness(0, 1, 0, 1), TextAlignment = alignment };
    /// <summary>
    /// Unlike Para, null text becomes an empty string rather than a dash. Padding defaults to 6/5
    /// when not given, and each cell gets a thin bottom rule.
    /// </summary>
    private static TableCell Cell(string text, FontWeight weight, Brush brush, TextAlignment alignment, Thickness? padding = null)
    {
        var cell = new TableCell { Padding = padding ?? new Thickness(6, 5, 6, 5), BorderBrush = BrushFrom("#E2E6EC"), BorderThickness = new Thickness(0, 0, 0, 1) };
        cell.Blocks.Add(new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0), FontWeight = weight, Foreground = brush, TextAlignment = alignment });
        return cell;
    }
    /// <summary>
    /// Adds one row with two cells, each showing a small muted label above a larger value. The
    /// second cell's left border forms the vertical divider between them.
    /// </summary>
    private static void AddInfoRow(TableRowGroup g, string l1, string v1, string l2, string v2, Brush navy, Brush muted)
    {
        var row = new TableRow();
        var c1 = new TableCell { Padding = new Thickness(8, 6, 12, 6), BorderBrush = BrushFrom("#E8EBF0"), BorderThickness = new Thickness(0, 0, 0, 1) };
        c1.Blocks.Add(Para(l1, 8, FontWeights.Bold, muted)); c1.Blocks.Add(Para(v1, 10, FontWeights.SemiBold, navy));
        var c2 = new TableCell { Padding = new Thickness(12, 6, 8, 6), BorderBrush = BrushFrom("#E8EBF0"), BorderThickness = new Thickness(1, 0, 0, 1) };
        c2.Blocks.Add(Para(l2, 8, FontWeights.Bold, muted)); c2.Blocks.Add(Para(v2, 10, FontWeights.SemiBold, navy));
        row.Cells.Add(c1); row.Cells.Add(c2); g.Rows.Add(row);
    }
    /// <summary>
    /// ConvertFromString throws on a malformed colour string; the null-forgiving operator only
    /// silences the nullable warning.
    /// </summary>
    private static Brush BrushFrom(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;
    /// <summary>
    /// An unparsable start gives (1, 0). An unparsable finish, or one earlier than the start, is
    /// treated as the start day. Starting on day 1 and finishing on day 3 of a month gives 2 + 1 =
    /// 3 days and 2 overnights.
    /// </summary>
    private static (int Days, int Overnights) ServiceSpan(string startValue, string finishValue)
    {
        if (!DateTime.TryParse(startValue, out DateTime start)) return (1, 0);
        if (!DateTime.TryParse(finishValue, out DateTime finish) || finish.Date < start.Date) finish = start;
        int days = (finish.Date - start.Date).Days + 1;
        return (Math.Max(1, days), Math.Max(0, days - 1));
    }
    /// <summary>
    /// Parsing follows the current culture. A string that does not parse is returned unchanged
    /// rather than blanked.
    /// </summary>
    private static string DisplayDate(string value) => DateTime.TryParse(value, out DateTime parsed) ? parsed.ToString("MM/dd/yyyy") : value;

    private static string BuildDocumentName(string jobNo, string customer, string date)
    {
        // Removes characters that Path.GetInvalidFileNameChars lists, then trims. A customer name
        // made only of such characters ends up empty.
        string safeCustomer = string.Concat((customer ?? "").Where(ch => !Path.GetInvalidFileNameChars().Contains(ch))).Trim();
        string safeDate;
        if (DateTime.TryParse(date, out DateTime parsed)) safeDate = parsed.ToString("MM-dd-yyyy");
        else safeDate = date.Replace('/', '-');
        // With no usable customer, the name drops to two parts: "jobNo - date".
        return string.IsNullOrWhiteSpace(safeCustomer) ? jobNo + " - " + safeDate : $"{jobNo} - {safeCustomer} - {safeDate}";
    }

    /// <summary>
    /// Carries one invoice row from Print to BuildDocument. Amount is already divided by 100 in the
    /// query.
    /// </summary>
    private sealed record InvoiceLine(string Number, string Status, double Amount);
    /// <summary>
    /// Carries one posted expense row. Amount is kept exactly as stored in JobExpenses.
    /// </summary>
    private sealed record ExpenseLine(string Date, string Type, string PaidTo, string ExpenseGl, string PaidWithGl, double Amount, string Description);
}
