/*
 * Builds a printable WPF FlowDocument for an estimate from an EstimatePrintModel and sends it to
 * the printer chosen in the standard print dialog. Print builds the document first. It then sizes
 * the page and its single column to the dialog's printable area, prints, and records an audit
 * entry. BuildDocument stacks, from top to bottom: a header table, a customer/project card, the
 * scope table, optional notes, a price banner, a signature table and a closing note. It uses the
 * Para, Cell and AddInfoRow helpers so styling stays consistent, and those helpers print blank
 * text as an em dash.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxvoLor.App.Services;

/// <summary>Data for the estimate print document.</summary>
public sealed record EstimatePrintModel(
    string EstimateType,
    string Customer,
    string Project,
    string ServiceType,
    string PropertyDetail,
    double CustomerPrice,
    IReadOnlyList<EstimateScopeLine> ScopeLines,
    string Notes = "",
    string EstimateNo = "",
    System.DateTime? EstimateDate = null);

/// <summary>
/// Print an Estimate as a clean PDF-style document (company logo, estimate #, scope of work).
/// Estimates are informational — no accounting entry is posted.
/// </summary>
public static class EstimatePrintService
{
    /// <summary>
    /// The document is built before the dialog opens, so a cancelled dialog still pays the cost of
    /// building it.
    /// </summary>
    public static void Print(EstimatePrintModel model, Window? owner = null)
    {
        var doc  = BuildDocument(model);
        var dlg  = new System.Windows.Controls.PrintDialog();
        // ShowDialog returns a nullable bool. Anything but true, such as cancel or closing the
        // dialog, returns without printing and without an audit entry.
        if (dlg.ShowDialog() != true)
            return;

        // The page size is taken from the selected printer. Setting ColumnWidth to the full
        // printable width keeps the content in one column and replaces the value of 1000 set in
        // BuildDocument.
        doc.PageWidth  = dlg.PrintableAreaWidth;
        doc.PageHeight = dlg.PrintableAreaHeight;
        doc.ColumnWidth = dlg.PrintableAreaWidth;
        // FlowDocument exposes its paginator through IDocumentPaginatorSource, hence the cast. The
        // job name is the estimate type plus " Estimate", for example "Interior Estimate".
        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, model.EstimateType + " Estimate");
        // The audit entry keys on EstimateNo, or falls back to Project when the number is blank.
        // For example, EstimateNo "" with Project "Main St" logs "Main St". Any logging exception
        // is swallowed so it cannot fail a print that already went out.
        try { AuditService.Log("PRINT", "Estimate",
            string.IsNullOrWhiteSpace(model.EstimateNo) ? model.Project : model.EstimateNo,
            model.Customer); } catch { }
    }

    /// <summary>Build the document tree for printing.</summary>
    private static FlowDocument BuildDocument(EstimatePrintModel model)
    {
        // Colors are parsed from fixed hex strings. The null-forgiving operator relies on these
        // strings always being valid.
        var navy   = (Brush)new BrushConverter().ConvertFromString("#0F2744")!;
        var gold   = (Brush)new BrushConverter().ConvertFromString("#DDAA3A")!;
        var muted  = (Brush)new BrushConverter().ConvertFromString("#667587")!;
        var line   = (Brush)new BrushConverter().ConvertFromString("#D8DEE7")!;
        var tint   = (Brush)new BrushConverter().ConvertFromString("#F1F4F8")!;

        // The 42-unit padding applies to all four sides. ColumnWidth here is only a placeholder
        // until Print sets the real printable width.
        var fd = new FlowDocument
        {
            FontFamily  = new FontFamily("Segoe UI"),
            FontSize    = 10.5,
            PagePadding = new Thickness(42),
            ColumnGap   = 0,
            ColumnWidth = 1000
        };

        // Header — company block (left) and estimate meta (right).
        var header = new Table { CellSpacing = 0 };
        // Star widths split the header 2.1 : 1.2, so the company block gets about 64% of the width
        // and the estimate meta about 36%.
        header.Columns.Add(new TableColumn { Width = new GridLength(2.1, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        var hg = new TableRowGroup();
        var hr = new TableRow();

        var left = new TableCell { Padding = new Thickness(0, 0, 12, 10) };
        try
        {
            // A null result from the company logo service falls back to the logo packaged as an
            // application resource. An exception from either source lands in the catch, so the
            // header prints without an image.
            var bmp = CompanyLogoService.LoadBitmap()
                      ?? new BitmapImage(new System.Uri("pack://application:,,,/Assets/IxvoLor_logo_document_square.png"));
            // Uniform stretch within a width of 210 and a maximum height of 100 scales the logo
            // without distorting its aspect ratio.
            left.Blocks.Add(new BlockUIContainer(new Image
            {
                Source              = bmp,
                Width               = 210,
                MaxHeight           = 100,
                Stretch             = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            }));
        }
        catch
        {
            // missing logo — print will still work.
        }
        // Each setting has a default, so a fresh install still prints a company name. Blank
        // address and contact values are skipped below.
        var companyName = SettingsService.Get("Company", "IxvoLor Company");
        var companyAddr = SettingsService.Get("CompanyAddress", "");
        var phone       = SettingsService.Get("Phone", "");
        var email       = SettingsService.Get("Email", "");
        left.Blocks.Add(Para(companyName, 12, FontWeights.Bold, navy));
        if (!string.IsNullOrWhiteSpace(companyAddr))
            left.Blocks.Add(Para(companyAddr, 9.5, FontWeights.Normal, muted));
        // Only non-blank values are joined. With just an email set, the line is the email alone
        // with no separator bullet. With neither set, the line is omitted.
        var contactBits = new[] { phone, email }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (contactBits.Length > 0)
            left.Blocks.Add(Para(string.Join("  •  ", contactBits), 9.5, FontWeights.Normal, muted));
        hr.Cells.Add(left);

        var right = new TableCell { Padding = new Thickness(12, 8, 0, 10), TextAlignment = TextAlignment.Right };
        right.Blocks.Add(Para("ESTIMATE", 22, FontWeights.Bold, navy));
        right.Blocks.Add(Para(model.EstimateType, 13, FontWeights.SemiBold, gold));
        if (!string.IsNullOrWhiteSpace(model.EstimateNo))
            right.Blocks.Add(Para($"Estimate #: {model.EstimateNo}", 10, FontWeights.SemiBold, navy));
        // A null EstimateDate prints today's date. In a custom format string, "/" is replaced by
        // the current culture's date separator.
        right.Blocks.Add(Para($"Date: {(model.EstimateDate ?? System.DateTime.Today):MM/dd/yyyy}", 9.5, FontWeights.Normal, muted));
        hr.Cells.Add(right);

        hg.Rows.Add(hr);
        header.RowGroups.Add(hg);
        fd.Blocks.Add(header);

        // Customer / project card.
        var info = new Table { CellSpacing = 0, BorderBrush = line, BorderThickness = new Thickness(1) };
        info.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        info.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var ig = new TableRowGroup();
        // Each call adds one row holding two label/value pairs side by side in equal-width
        // columns.
        AddInfoRow(ig, "CUSTOMER", model.Customer, "PROJECT / PROPERTY", model.Project, navy, muted);
        AddInfoRow(ig, "SERVICE", model.ServiceType, "PROPERTY", model.PropertyDetail, navy, muted);
        info.RowGroups.Add(ig);
        fd.Blocks.Add(info);

        // Scope of work.
        fd.Blocks.Add(new Paragraph { Margin = new Thickness(0, 8, 0, 0) });
        fd.Blocks.Add(Para("SCOPE OF WORK", 11, FontWeights.Bold, navy));
        var scope = new Table { CellSpacing = 0, BorderBrush = line, BorderThickness = new Thickness(0, 1, 0, 1) };
        // The scope columns use a 1.25 : 1.6 : 2.4 ratio, which gives the details column the most
        // room.
        scope.Columns.Add(new TableColumn { Width = new GridLength(1.25, GridUnitType.Star) });
        scope.Columns.Add(new TableColumn { Width = new GridLength(1.6, GridUnitType.Star) });
        scope.Columns.Add(new TableColumn { Width = new GridLength(2.4, GridUnitType.Star) });
        var sg = new TableRowGroup();
        var sh = new TableRow { Background = navy };
        foreach (var h in new[] { "AREA / ROOM", "SERVICE / CONDITION", "DETAILS / NOTES" })
            sh.Cells.Add(Cell(h, FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(7, 6, 7, 6)));
        sg.Rows.Add(sh);
        // Each scope line becomes one row. An empty list prints only the navy header row.
        foreach (var r in model.ScopeLines)
        {
            var tr = new TableRow();
            tr.Cells.Add(Cell(r.Area,   FontWeights.SemiBold, navy, TextAlignment.Left));
            tr.Cells.Add(Cell(r.Detail, FontWeights.Normal,   Brushes.Black, TextAlignment.Left));
            tr.Cells.Add(Cell(r.Notes,  FontWeights.Normal,   muted, TextAlignment.Left));
            sg.Rows.Add(tr);
        }
        scope.RowGroups.Add(sg);
        fd.Blocks.Add(scope);

        // Notes block (if any).
        if (!string.IsNullOrWhiteSpace(model.Notes))
        {
            // This section appears only when Notes is non-blank, so no empty heading is printed.
            fd.Blocks.Add(Para("NOTES / EXCLUSIONS", 9, FontWeights.Bold, navy));
            fd.Blocks.Add(Para(model.Notes, 9.5, FontWeights.Normal, muted));
        }

        // Total banner.
        var total = new Border
        {
            BorderBrush     = line,
            BorderThickness = new Thickness(1),
            Background      = tint,
            Padding         = new Thickness(14),
            Margin          = new Thickness(0, 12, 0, 10),
            Child = new TextBlock
            {
                Text                = $"ESTIMATED CUSTOMER PRICE   {model.CustomerPrice:C2}",
                FontSize            = 16,
                FontWeight          = FontWeights.Bold,
                Foreground          = navy,
                TextAlignment       = TextAlignment.Right
            }
        };
        // The bordered banner is a UIElement, so it must be wrapped in a BlockUIContainer to sit
        // in the flow. C2 formats with the current culture's currency, for example 1234.5 as
        // "$1,234.50" under en-US.
        fd.Blocks.Add(new BlockUIContainer(total));

        // Acceptance footer — signature lines for the customer.
        fd.Blocks.Add(Para("CUSTOMER ACCEPTANCE", 10, FontWeights.Bold, navy));
        // The signature line gets twice the width of the date line through the 2 : 1 star ratio.
        var sign = new Table { CellSpacing = 0, Margin = new Thickness(0, 12, 0, 0) };
        sign.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        sign.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var signG = new TableRowGroup();
        var signRow = new TableRow();
        signRow.Cells.Add(Cell("Signature: __________________________________________", FontWeights.Normal, muted, TextAlignment.Left, new Thickness(0, 10, 16, 6)));
        signRow.Cells.Add(Cell("Date: __________________",                               FontWeights.Normal, muted, TextAlignment.Left, new Thickness(16, 10, 0, 6)));
        signG.Rows.Add(signRow);
        sign.RowGroups.Add(signG);
        fd.Blocks.Add(sign);

        // The closing disclaimer is centered and small, and it is separated from the signature
        // table by an 18-unit top margin.
        fd.Blocks.Add(new Paragraph(new Run("Estimate only — no accounting entry has been posted. Convert to a Job or create a Quote, then review and post the Invoice when ready.")) {
            FontSize = 9, Foreground = muted, Margin = new Thickness(0, 18, 0, 0), TextAlignment = TextAlignment.Center });
        return fd;
    }

    /// <summary>A single-line paragraph with the given style.</summary>
    private static Paragraph Para(string text, double size, FontWeight weight, Brush brush,
        TextAlignment alignment = TextAlignment.Left) => new(new Run(string.IsNullOrWhiteSpace(text) ? "—" : text))
    {
        // The 1-unit top and bottom margin replaces the paragraph's default spacing, so stacked
        // Para lines sit close together.
        FontSize    = size,
        FontWeight  = weight,
        Foreground  = brush,
        Margin      = new Thickness(0, 1, 0, 1),
        TextAlignment = alignment
    };

    /// <summary>
    /// If no padding is passed, the cell uses 6 horizontal and 5 vertical units. The bottom-only
    /// border draws a divider under every row. A new brush is created for each cell.
    /// </summary>
    private static TableCell Cell(string text, FontWeight weight, Brush brush, TextAlignment alignment,
        Thickness? padding = null) => new()
    {
        Padding       = padding ?? new Thickness(6, 5, 6, 5),
        BorderBrush   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 230, 236)),
        BorderThickness = new Thickness(0, 0, 0, 1),
        Blocks        =
        {
            new Paragraph(new Run(string.IsNullOrWhiteSpace(text) ? "—" : text)) {
                // A zero margin leaves the cell padding as the only spacing inside the cell.
                Margin        = new Thickness(0),
                FontWeight    = weight,
                Foreground    = brush,
                TextAlignment = alignment }
        }
    };

    /// <summary>
    /// Both cells show a small bold muted label above a larger navy value. Blank values still print
    /// as an em dash through Para.
    /// </summary>
    private static void AddInfoRow(TableRowGroup group, string label1, string value1, string label2, string value2, Brush navy, Brush muted)
    {
        var row = new TableRow();
        var c1  = new TableCell
        {
            Padding         = new Thickness(8, 6, 12, 6),
            BorderBrush     = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 235, 240)),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        c1.Blocks.Add(Para(label1, 8, FontWeights.Bold, muted));
        c1.Blocks.Add(Para(value1, 10, FontWeights.SemiBold, navy));
        // The left border on the second cell forms the vertical divider between the two pairs. The
        // bottom border separates this row from the next.
        var c2  = new TableCell
        {
            Padding         = new Thickness(12, 6, 8, 6),
            BorderBrush     = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 235, 240)),
            BorderThickness = new Thickness(1, 0, 0, 1)
        };
        c2.Blocks.Add(Para(label2, 8, FontWeights.Bold, muted));
        c2.Blocks.Add(Para(value2, 10, FontWeights.SemiBold, navy));
        row.Cells.Add(c1);
        row.Cells.Add(c2);
        // The row is appended to the caller's group, so the call order sets the row order in the
        // card.
        group.Rows.Add(row);
    }
}
