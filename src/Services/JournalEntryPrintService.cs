/*
 * Loads one journal entry by id through two named read queries (one for the header, one for the
 * lines), lays it out as a WPF FlowDocument, and sends that document to a printer chosen in the
 * standard print dialog. Print is the only public member: it validates the id, loads the header
 * and then the lines, and builds the whole document before showing the dialog. Only once the user
 * confirms does it size the pages to the printable area, print, and write an audit record.
 * BuildDocument assembles the page from top to bottom, using small helpers that turn blank values
 * into placeholders and format dates and references. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxvoLor.App.Services;

public static class JournalEntryPrintService
{
    /// <summary>
    /// Throws InvalidOperationException for a blank id, an id with no header row, or an entry with
    /// zero lines, so nothing is shown or printed in those cases.
    /// </summary>
    public static void Print(string entryId, Window? owner = null)
    {
        // A whitespace-only id counts as blank and is rejected before any query runs.
        if (string.IsNullOrWhiteSpace(entryId))
            throw new InvalidOperationException("Save the journal entry before printing it.");

        var header = LoadHeader(entryId);
        var lines = LoadLines(entryId);

        // An entry that exists but has no lines stops here, before the print dialog is ever shown.
        if (lines.Count == 0)
            throw new InvalidOperationException("This journal entry does not contain any journal lines to print.");

        var document = BuildDocument(header, lines);

        var dialog = new PrintDialog();
        // ShowDialog returns a nullable bool, and anything other than true (cancel or close)
        // returns silently, so no audit record is written.
        if (dialog.ShowDialog() != true)
            return;

        // The page size comes from the chosen printer. ColumnWidth is the printable width minus
        // both side paddings, so the document flows as one full-width column; for example, 816 −
        // 42 − 42 = 732. The result never goes below 100.
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        document.ColumnWidth = Math.Max(100, dialog.PrintableAreaWidth - document.PagePadding.Left - document.PagePadding.Right);

        // The print job name and the audit record use the same display reference, so a blank
        // reference prints as "Journal Entry (No Reference)".
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Journal Entry " + DisplayReference(header.Reference));
        AuditService.Log("PRINT", "Journal Entry", DisplayReference(header.Reference), header.Source);
    }

    /// <summary>
    /// Reads only the first row. Ordinals 0–10 must match the query's column order and the order of
    /// the record's parameters. Id is copied from the argument rather than read from the row.
    /// </summary>
    private static JournalHeader LoadHeader(string entryId)
    {
        using var query = ViewReadQueryService.Create("JournalEntryPrintService.Q01");
        query.Parameters.AddWithValue("$id", entryId);
        using var reader = query.ExecuteReader();

        // When no row comes back, this exception propagates out of Print before the lines are
        // loaded.
        if (!reader.Read())
            throw new InvalidOperationException("The selected journal entry could not be found.");

        return new JournalHeader(
            Id: entryId,
            Date: reader.GetString(0),
            Reference: reader.GetString(1),
            Payee: reader.GetString(2),
            Memo: reader.GetString(3),
            Customer: reader.GetString(4),
            Job: reader.GetString(5),
            Source: reader.GetString(6),
            Status: reader.GetString(7),
            ReversalOfEntryId: reader.GetString(8),
            ReversalEntryId: reader.GetString(9),
            CreatedAt: reader.GetString(10));
    }

    /// <summary>
    /// Collects every row in the order the query returns it; the printed "#" column shows LineNo as
    /// read, not a recomputed position.
    /// </summary>
    private static List<JournalLine> LoadLines(string entryId)
    {
        var lines = new List<JournalLine>();

        using var query = ViewReadQueryService.Create("JournalEntryPrintService.Q02");
        query.Parameters.AddWithValue("$id", entryId);
        using var reader = query.ExecuteReader();

        while (reader.Read())
        {
            lines.Add(new JournalLine(
                LineNo: reader.GetInt32(0),
                Gl: reader.GetString(1),
                AccountName: reader.GetString(2),
                Debit: reader.GetDouble(3),
                Credit: reader.GetDouble(4)));
        }

        return lines;
    }

    /// <summary>
    /// Builds the page in this order: a header band, a grid of entry details, the lines table with
    /// a totals row, a balance verdict, an optional reversal note, and a footer.
    /// </summary>
    private static FlowDocument BuildDocument(JournalHeader h, IReadOnlyList<JournalLine> lines)
    {
        // The brushes are parsed once per document and passed down to the helpers so every section
        // uses the same colours.
        var navy = BrushFrom("#0F2744");
        var gold = BrushFrom("#DDAA3A");
        var muted = BrushFrom("#667587");
        var faint = BrushFrom("#D8DEE7");
        var zebra = BrushFrom("#F4F6F9");

        // ColumnGap 0 and a wide ColumnWidth keep the document in a single column; Print replaces
        // ColumnWidth with the printable width.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            PagePadding = new Thickness(42),
            ColumnGap = 0,
            ColumnWidth = 1000
        };

        // A two-column band with a 2.1 : 1.3 star split, holding the company details on the left
        // and the title block on the right.
        var outer = new Table { CellSpacing = 0 };
        outer.Columns.Add(new TableColumn { Width = new GridLength(2.1, GridUnitType.Star) });
        outer.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });

        var outerGroup = new TableRowGroup();
        var outerRow = new TableRow();

        var leftCell = new TableCell { Padding = new Thickness(0, 0, 12, 10) };

        // Any failure while loading the logo is swallowed and the document prints without an
        // image. When CompanyLogoService returns null, the bundled pack resource is used instead.
        try
        {
            var embeddedLogo = CompanyLogoService.LoadBitmap()
                ?? new BitmapImage(new Uri("pack://application:,,,/Assets/IxvoLor_logo_document_square.png"));

            leftCell.Blocks.Add(new BlockUIContainer(new Image
            {
                Source = embeddedLogo,
                Width = 190,
                MaxHeight = 90,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left
            }));
        }
        catch
        {
        }

        // The address, phone and email settings default to empty, and the checks below then leave
        // those lines out. The company name always prints.
        var company = SettingsService.Get("Company", "IxvoLor Company");
        var address = SettingsService.Get("CompanyAddress", "");
        var phone = SettingsService.Get("Phone", "");
        var email = SettingsService.Get("Email", "");

        leftCell.Blocks.Add(Para(company, 12, FontWeights.Bold, navy));

        if (!string.IsNullOrWhiteSpace(address))
            leftCell.Blocks.Add(Para(address, 9.2, FontWeights.Normal, muted));

        // Blank parts are dropped before joining, so a phone and an email give "phone  •  email",
        // and an email alone prints with no separator.
        var contact = string.Join("  •  ", new[] { phone, email }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(contact))
            leftCell.Blocks.Add(Para(contact, 9.2, FontWeights.Normal, muted));

        var rightCell = new TableCell
        {
            Padding = new Thickness(12, 8, 0, 10),
            TextAlignment = TextAlignment.Right
        };

        rightCell.Blocks.Add(Para("JOURNAL ENTRY", 20, FontWeights.Bold, navy, TextAlignment.Right));
        rightCell.Blocks.Add(Para(DisplayReference(h.Reference), 14, FontWeights.Bold, gold, TextAlignment.Right));
        rightCell.Blocks.Add(Para("Date: " + DisplayDate(h.Date), 9.5, FontWeights.Normal, muted, TextAlignment.Right));
        rightCell.Blocks.Add(Para("Status: " + DisplayStatus(h), 9.5, FontWeights.SemiBold, navy, TextAlignment.Right));

        outerRow.Cells.Add(leftCell);
        outerRow.Cells.Add(rightCell);
        outerGroup.Rows.Add(outerRow);
        outer.RowGroups.Add(outerGroup);
        doc.Blocks.Add(outer);

        // Three rows, each holding two label/value pairs of equal width; blank values show as a
        // dash through InfoCell.
        var infoTable = new Table { CellSpacing = 0, BorderBrush = faint, BorderThickness = new Thickness(1) };
        infoTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        infoTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var infoGroup = new TableRowGroup();

        AddInfoRow(infoGroup, "SOURCE", h.Source, "PAYEE / REFERENCE", h.Payee, navy, muted);
        AddInfoRow(infoGroup, "CUSTOMER", h.Customer, "JOB #", h.Job, navy, muted);
        AddInfoRow(infoGroup, "MEMO / DESCRIPTION", h.Memo, "CREATED", DisplayTimestamp(h.CreatedAt), navy, muted);

        infoTable.RowGroups.Add(infoGroup);
        doc.Blocks.Add(infoTable);

        doc.Blocks.Add(new Paragraph(new Run("JOURNAL LINES"))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Foreground = navy,
            Margin = new Thickness(0, 14, 0, 6)
        });

        // Five columns sized 0.45 / 0.9 / 3.0 / 1.0 / 1.0, with the account name taking the most
        // width.
        var table = new Table { CellSpacing = 0, BorderBrush = faint, BorderThickness = new Thickness(0, 1, 0, 1) };

        table.Columns.Add(new TableColumn { Width = new GridLength(0.45, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.9, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(3.0, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });

        var g = new TableRowGroup();

        // Column headers are white on navy, and only DEBIT and CREDIT are right-aligned to match
        // the amounts below them.
        var header = new TableRow { Background = navy };
        foreach (var col in new[] { "#", "GL", "ACCOUNT NAME", "DEBIT", "CREDIT" })
        {
            header.Cells.Add(Cell(
                col,
                FontWeights.Bold,
                Brushes.White,
                col == "DEBIT" || col == "CREDIT" ? TextAlignment.Right : TextAlignment.Left,
                new Thickness(6, 6, 6, 6)));
        }
        g.Rows.Add(header);

        foreach (var line in lines)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(line.LineNo.ToString(), FontWeights.Normal, Brushes.Black, TextAlignment.Left));
            row.Cells.Add(Cell(line.Gl, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
            row.Cells.Add(Cell(line.AccountName, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
            // Amounts at or below 0.004 print as empty cells, so each line shows only its nonzero
            // side. C2 formats with the current culture's currency symbol.
            row.Cells.Add(Cell(line.Debit > 0.004 ? line.Debit.ToString("C2") : "", FontWeights.Normal, Brushes.Black, TextAlignment.Right));
            row.Cells.Add(Cell(line.Credit > 0.004 ? line.Credit.ToString("C2") : "", FontWeights.Normal, Brushes.Black, TextAlignment.Right));
            g.Rows.Add(row);
        }

        // Raw doubles are summed first and rounded to cents afterward, which removes float
        // residue; for example, 0.1 + 0.2 = 0.30000000000000004 becomes 0.30.
        var totalDebit = Math.Round(lines.Sum(x => x.Debit), 2, MidpointRounding.AwayFromZero);
        var totalCredit = Math.Round(lines.Sum(x => x.Credit), 2, MidpointRounding.AwayFromZero);

        var totalRow = new TableRow { Background = zebra };
        // Spanning three columns places TOTALS under #, GL and ACCOUNT NAME, so both sums line up
        // under DEBIT and CREDIT.
        var totalLabelCell = new TableCell
        {
            ColumnSpan = 3,
            Padding = new Thickness(6, 7, 6, 7),
            TextAlignment = TextAlignment.Right
        };

        totalLabelCell.Blocks.Add(new Paragraph(new Run("TOTALS"))
        {
            Margin = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Foreground = navy,
            TextAlignment = TextAlignment.Right
        });

        totalRow.Cells.Add(totalLabelCell);
        totalRow.Cells.Add(Cell(totalDebit.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Right, new Thickness(6, 7, 6, 7)));
        totalRow.Cells.Add(Cell(totalCredit.ToString("C2"), FontWeights.Bold, navy, TextAlignment.Right, new Thickness(6, 7, 6, 7)));
        g.Rows.Add(totalRow);

        table.RowGroups.Add(g);
        doc.Blocks.Add(table);

        // Any difference within 0.004 counts as balanced. Otherwise the sign shows the direction:
        // debits of 150.00 against credits of 149.50 give 0.50, and the text prints in firebrick.
        var diff = Math.Round(totalDebit - totalCredit, 2, MidpointRounding.AwayFromZero);
        var statusText = Math.Abs(diff) <= 0.004
            ? "BALANCED"
            : $"OUT OF BALANCE: {diff:C2}";

        doc.Blocks.Add(new Paragraph(new Run(statusText))
        {
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeights.Bold,
            Foreground = Math.Abs(diff) <= 0.004 ? navy : Brushes.Firebrick,
            Margin = new Thickness(0, 7, 0, 0)
        });

        // When an entry has both links, the "reversal of" note takes precedence, so at most one
        // note is printed.
        if (!string.IsNullOrWhiteSpace(h.ReversalOfEntryId))
        {
            doc.Blocks.Add(Para(
                "This entry is a reversal of a prior journal entry. The original entry remains in the IxvoLor audit trail.",
                9.2,
                FontWeights.Normal,
                muted));
        }
        else if (!string.IsNullOrWhiteSpace(h.ReversalEntryId))
        {
            doc.Blocks.Add(Para(
                "This journal entry has been reversed. The reversal remains linked in the IxvoLor audit trail.",
                9.2,
                FontWeights.Normal,
                muted));
        }

        doc.Blocks.Add(new Paragraph(new Run("Printed from IxvoLor"))
        {
            FontSize = 8.5,
            Foreground = muted,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0)
        });

        return doc;
    }

    /// <summary>
    /// A blank status falls back to "Posted", and entries that reverse another get a suffix; for
    /// example, " Draft " becomes "Draft • Reversal".
    /// </summary>
    private static string DisplayStatus(JournalHeader h)
    {
        var status = string.IsNullOrWhiteSpace(h.Status)
            ? "Posted"
            : h.Status.Trim();

        if (!string.IsNullOrWhiteSpace(h.ReversalOfEntryId))
            return status + " • Reversal";

        return status;
    }

    /// <summary>
    /// Trims a present reference and substitutes a placeholder for a null or blank one.
    /// </summary>
    private static string DisplayReference(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();

        return "(No Reference)";
    }

    /// <summary>
    /// Parses with the current culture. Unparseable text is returned unchanged rather than failing
    /// the print, and "/" in the pattern is the culture's date separator.
    /// </summary>
    private static string DisplayDate(string value)
    {
        return DateTime.TryParse(value, out var date)
            ? date.ToString("MM/dd/yyyy")
            : value;
    }

    /// <summary>
    /// Same fallback as DisplayDate, but adds the 12-hour time with an AM/PM designator.
    /// </summary>
    private static string DisplayTimestamp(string value)
    {
        return DateTime.TryParse(value, out var date)
            ? date.ToString("MM/dd/yyyy h:mm tt")
            : value;
    }

    /// <summary>
    /// Creates a new BrushConverter on each call and casts the result, which assumes every hex
    /// string passed in parses.
    /// </summary>
    private static Brush BrushFrom(string hex)
    {
        return (Brush)new BrushConverter().ConvertFromString(hex)!;
    }

    /// <summary>
    /// Blank text becomes an em dash, so missing settings or header values still take up a visible
    /// line.
    /// </summary>
    private static Paragraph Para(
        string text,
        double size,
        FontWeight weight,
        Brush color,
        TextAlignment alignment = TextAlignment.Left)
    {
        return new Paragraph(new Run(string.IsNullOrWhiteSpace(text) ? "—" : text))
        {
            Margin = new Thickness(0, 1, 0, 1),
            FontSize = size,
            FontWeight = weight,
            Foreground = color,
            TextAlignment = alignment
        };
    }

    /// <summary>
    /// Unlike Para, blank text stays blank; the lines table relies on this to leave zero amounts
    /// empty. The default padding is 6/5.
    /// </summary>
    private static TableCell Cell(
        string text,
        FontWeight weight,
        Brush color,
        TextAlignment align,
        Thickness? padding = null)
    {
        var cell = new TableCell
        {
            Padding = padding ?? new Thickness(6, 5, 6, 5),
            TextAlignment = align
        };

        cell.Blocks.Add(new Paragraph(new Run(text ?? ""))
        {
            Margin = new Thickness(0),
            FontWeight = weight,
            Foreground = color,
            TextAlignment = align
        });

        return cell;
    }

    /// <summary>
    /// Adds one table row holding two label-over-value cells, left and right.
    /// </summary>
    private static void AddInfoRow(
        TableRowGroup group,
        string leftLabel,
        string leftValue,
        string rightLabel,
        string rightValue,
        Brush navy,
        Brush muted)
    {
        var row = new TableRow();
        row.Cells.Add(InfoCell(leftLabel, leftValue, navy, muted));
        row.Cells.Add(InfoCell(rightLabel, rightValue, navy, muted));
        group.Rows.Add(row);
    }

    /// <summary>
    /// Shows a small bold muted label with the value in semibold navy below it; a blank value shows
    /// as an em dash.
    /// </summary>
    private static TableCell InfoCell(string label, string value, Brush navy, Brush muted)
    {
        var cell = new TableCell { Padding = new Thickness(8, 6, 8, 6) };

        cell.Blocks.Add(new Paragraph(new Run(label))
        {
            Margin = new Thickness(0),
            FontSize = 8.5,
            FontWeight = FontWeights.Bold,
            Foreground = muted
        });

        cell.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(value) ? "—" : value))
        {
            Margin = new Thickness(0, 2, 0, 0),
            FontSize = 9.7,
            FontWeight = FontWeights.SemiBold,
            Foreground = navy
        });

        return cell;
    }

    /// <summary>
    /// The parameter order mirrors the column ordinals read in LoadHeader.
    /// </summary>
    private sealed record JournalHeader(
        string Id,
        string Date,
        string Reference,
        string Payee,
        string Memo,
        string Customer,
        string Job,
        string Source,
        string Status,
        string ReversalOfEntryId,
        string ReversalEntryId,
        string CreatedAt);

    /// <summary>
    /// Amounts are doubles, which is why totals and the balance check round to cents and compare
    /// against a 0.004 tolerance.
    /// </summary>
    private sealed record JournalLine(
        int LineNo,
        string Gl,
        string AccountName,
        double Debit,
        double Credit);
}
