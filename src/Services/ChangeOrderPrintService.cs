/*
 * Prints one change order. It reads the change order together with its job's customer and original
 * contract amount, then its cost-adjustment lines, and sums the contract adjustments of the job's
 * other approved change orders. Print works out the revised contract from these figures and passes
 * everything to BuildDocument, which lays out a FlowDocument through the Heading, P, Cell and
 * BrushFrom helpers. The document is sized and sent to the printer only after the user accepts the
 * print dialog, and the audit entry is written only after PrintDocument returns.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class ChangeOrderPrintService
{
    /// <summary>
    /// One row of the cost-adjustment table; Amount is the line's cost adjustment, not a change to
    /// the contract.
    /// </summary>
    private sealed record CostLine(string Category, string Description, double Amount);

    public static void Print(string changeOrderId, Window? owner = null)
    {
        using var connection = Database.Open();
        string jobNo, number, date, customer, description, status;
        string approvedDate, notes;
        double contractAdj;
        double originalContract;

        using (var command = connection.CreateCommand())
        {
            // COALESCE turns nullable text into empty strings and a missing contract amount into
            // 0, so the GetString and GetDouble calls below do not meet NULL in those columns.
            command.CommandText = """
SELECT co.JobNo,co.ChangeOrderNo,co.Date,COALESCE(co.Description,''),co.ContractAdjustment,co.Status,COALESCE(co.ApprovedDate,''),COALESCE(co.Notes,''),
COALESCE(j.Customer,''),COALESCE(j.ContractAmount,0)
FROM ChangeOrders co JOIN Jobs j ON j.JobNo=co.JobNo WHERE co.Id=$id
""";
            command.Parameters.AddWithValue("$id", changeOrderId);
            using var reader = command.ExecuteReader();
            // No row comes back either when the id does not exist or when its JobNo has no Jobs
            // row, because the inner join drops the change order in that case.
            if (!reader.Read()) throw new InvalidOperationException("The selected Change Order could not be found.");
            jobNo = reader.GetString(0); number = reader.GetString(1); date = reader.GetString(2);
            description = reader.GetString(3); contractAdj = reader.GetDouble(4); status = reader.GetString(5);
            approvedDate = reader.GetString(6); notes = reader.GetString(7); customer = reader.GetString(8);
            originalContract = reader.GetDouble(9);
        }

        var lines = new List<CostLine>();
        using (var command = connection.CreateCommand())
        {
            // The left join keeps lines that point to no cost line. Those lines get the category
            // Other and their own description, falling back to the cost line's description and
            // then to empty. Lines without a cost-line number sort as 999, so they come after cost
            // lines numbered below that.
            command.CommandText = """
SELECT COALESCE(jcl.Category,'Other'),COALESCE(col.Description,jcl.Description,''),col.CostAdjustment
FROM ChangeOrderLines col LEFT JOIN JobCostLines jcl ON jcl.Id=col.CostLineId WHERE col.ChangeOrderId=$id ORDER BY COALESCE(jcl.LineNo,999)
""";
            command.Parameters.AddWithValue("$id", changeOrderId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) lines.Add(new CostLine(reader.GetString(0), reader.GetString(1), reader.GetDouble(2)));
        }

        // Sums the contract adjustments of every other approved change order on the same job.
        // Leaving out this id stops the current order from being counted twice when it is itself
        // approved, and COALESCE gives 0 when there are none.
        double approvedBefore = Convert.ToDouble(Database.Scalar("""
SELECT COALESCE(SUM(ContractAdjustment),0) FROM ChangeOrders
WHERE JobNo=$job AND Status='Approved' AND Id<>$id
""", ("$job", jobNo), ("$id", changeOrderId)) ?? 0d);
        // Example: an original contract of 100,000, other approved orders totalling 5,000 and this
        // order at 2,000 give 107,000 when this order is Approved and 105,000 for any other
        // status.
        double revisedContract = originalContract + approvedBefore + (status == "Approved" ? contractAdj : 0);

        var document = BuildDocument(jobNo, number, date, customer, description, contractAdj, status, approvedDate,
            notes, originalContract, revisedContract, lines);
        var dialog = new PrintDialog();
        // Cancelling the dialog returns without printing and without writing an audit entry.
        if (dialog.ShowDialog() != true) return;
        // Sizing the page to the printer's printable area replaces the sizes set in BuildDocument.
        // Setting ColumnWidth to the full width keeps the text in one column instead of letting
        // the flow document split the page into several.
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        document.ColumnWidth = dialog.PrintableAreaWidth;
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, jobNo + " - " + number + " - Change Order");
        AuditService.Log("PRINT", "Change Order", number, jobNo + "; " + customer);
    }

    private static FlowDocument BuildDocument(string jobNo, string number, string date, string customer, string description,
        double contractAdj, string status, string approvedDate, string notes, double originalContract, double revisedContract,
        List<CostLine> lines)
    {
        var navy = BrushFrom("#0F2744"); var gold = BrushFrom("#DDAA3A"); var muted = BrushFrom("#667587"); var border = BrushFrom("#D8DEE7");
        // ColumnWidth 1000 keeps a single column until Print replaces it with the printable width.
        var document = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 10, PagePadding = new Thickness(42), ColumnGap = 0, ColumnWidth = 1000 };
        try
        {
            // A configured company logo is preferred, with the bundled image as the fallback. Any
            // failure while loading or adding it leaves the document without a logo instead of
            // stopping the print.
            var logo = CompanyLogoService.LoadBitmap() ?? new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/IxvoLor_logo_document.png"));
            document.Blocks.Add(new BlockUIContainer(new Image { Source = logo, Width = 190, MaxHeight = 90, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }));
        }
        catch { }
        document.Blocks.Add(P("CHANGE ORDER " + number, 20, FontWeights.Bold, navy));
        document.Blocks.Add(P($"Job {jobNo}  •  {customer}  •  {DisplayDate(date)}", 10, FontWeights.SemiBold, muted));
        // The approval date is added only when one is stored.
        document.Blocks.Add(P("Status: " + status + (string.IsNullOrWhiteSpace(approvedDate) ? "" : "  •  Approved " + DisplayDate(approvedDate)), 10, FontWeights.SemiBold, gold));
        document.Blocks.Add(Heading("CHANGE DESCRIPTION", navy, gold));
        document.Blocks.Add(P(string.IsNullOrWhiteSpace(description) ? "—" : description, 10, FontWeights.Normal, Brushes.Black));

        var contract = new Table { CellSpacing = 0, BorderBrush = border, BorderThickness = new Thickness(1) };
        // Four equal columns, one for each header below.
        foreach (var _ in Enumerable.Range(0, 4)) contract.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var header = new TableRow { Background = navy };
        foreach (var h in new[] { "ORIGINAL CONTRACT", "THIS CHANGE ORDER", "REVISED CONTRACT", "COST BUDGET IMPACT" })
            header.Cells.Add(Cell(h, FontWeights.Bold, Brushes.White, TextAlignment.Center));
        group.Rows.Add(header);
        var values = new TableRow();
        values.Cells.Add(Cell(originalContract.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Center));
        values.Cells.Add(Cell(contractAdj.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Center));
        values.Cells.Add(Cell(revisedContract.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Center));
        // The budget impact is the sum of the cost-adjustment lines and does not depend on the
        // contract adjustment shown beside it; with no lines it prints as zero.
        values.Cells.Add(Cell(lines.Sum(x => x.Amount).ToString("C2"), FontWeights.Bold, navy, TextAlignment.Center));
        group.Rows.Add(values);
        contract.RowGroups.Add(group);
        document.Blocks.Add(contract);

        document.Blocks.Add(Heading("COST ADJUSTMENTS", navy, gold));
        if (lines.Count == 0)
        {
            document.Blocks.Add(P("No cost-budget adjustment lines were entered.", 10, FontWeights.Normal, muted));
        }
        else
        {
            // Star widths split the table width in the ratio 1.3 : 2 : 1, so a width of 650 gives
            // columns of about 197, 302 and 151.
            var table = new Table { CellSpacing = 0, BorderBrush = border, BorderThickness = new Thickness(1) };
            table.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(2.0, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
            var tGroup = new TableRowGroup();
            var tHead = new TableRow { Background = BrushFrom("#F4F6F9") };
            tHead.Cells.Add(Cell("CATEGORY", FontWeights.Bold, navy)); tHead.Cells.Add(Cell("DESCRIPTION", FontWeights.Bold, navy));
            tHead.Cells.Add(Cell("ADJUSTMENT", FontWeights.Bold, navy, TextAlignment.Right));
            tGroup.Rows.Add(tHead);
            foreach (var line in lines)
            {
                var row = new TableRow();
                row.Cells.Add(Cell(line.Category));
                row.Cells.Add(Cell(line.Description));
                row.Cells.Add(Cell(line.Amount.ToString("C2"), FontWeights.SemiBold, Brushes.Black, TextAlignment.Right));
                tGroup.Rows.Add(row);
            }
            table.RowGroups.Add(tGroup);
            document.Blocks.Add(table);
        }

        // Notes and their heading appear only when the notes contain text other than whitespace.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            document.Blocks.Add(Heading("NOTES", navy, gold));
            document.Blocks.Add(P(notes, 10, FontWeights.Normal, Brushes.Black));
        }

        document.Blocks.Add(Heading("APPROVAL", navy, gold));
        var signature = new Table { CellSpacing = 0 };
        signature.Columns.Add(new TableColumn()); signature.Columns.Add(new TableColumn());
        var sigGroup = new TableRowGroup();
        var sigRow = new TableRow();
        // The blank lines and underscores form the signature and date lines; the inner padding
        // keeps a gap between the two halves.
        sigRow.Cells.Add(Cell("Customer / Authorized Signature\n\n_______________________________", padding: new Thickness(0, 8, 15, 8)));
        sigRow.Cells.Add(Cell("Date\n\n_______________________________", padding: new Thickness(15, 8, 0, 8)));
        sigGroup.Rows.Add(sigRow);
        signature.RowGroups.Add(sigGroup);
        document.Blocks.Add(signature);
        // The timestamp uses the local clock and the current culture's short date and time
        // pattern.
        document.Blocks.Add(P($"Generated by IxvoLor {AppVersion.Current} • {DateTime.Now:g}", 8.2, FontWeights.Normal, muted, TextAlignment.Center));
        return document;
    }

    private static Paragraph Heading(string text, Brush navy, Brush gold) => new(new Run(text)) { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = navy, BorderBrush = gold, BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(0, 0, 0, 4), Margin = new Thickness(0, 14, 0, 6) };
    private static Paragraph P(string text, double size, FontWeight weight, Brush brush, TextAlignment alignment = TextAlignment.Left) => new(new Run(text)) { FontSize = size, FontWeight = weight, Foreground = brush, TextAlignment = alignment, Margin = new Thickness(0, 3, 0, 3) };
    /// <summary>
    /// The alignment is set on both the cell and its paragraph. When weight, brush and padding are
    /// left out, they default to normal, black and 7 by 6.
    /// </summary>
    private static TableCell Cell(string text, FontWeight? weight = null, Brush? brush = null, TextAlignment alignment = TextAlignment.Left, Thickness? padding = null) => new(new Paragraph(new Run(text)) { Margin = new Thickness(0), FontWeight = weight ?? FontWeights.Normal, Foreground = brush ?? Brushes.Black, TextAlignment = alignment }) { Padding = padding ?? new Thickness(7, 6, 7, 6), TextAlignment = alignment };
    /// <summary>
    /// Throws if ColorConverter cannot parse the string; every caller here passes a fixed value.
    /// </summary>
    private static Brush BrushFrom(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// Reformats any value that DateTime.TryParse accepts under the current culture as
    /// month/day/year; a value it cannot parse is printed unchanged.
    /// </summary>
    private static string DisplayDate(string value) => DateTime.TryParse(value, out var date) ? date.ToString("MM/dd/yyyy") : value;
}
