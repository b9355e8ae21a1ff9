/*
 * Builds a printable WPF flow document for a detailed construction estimate and sends it to a
 * printer the user picks. Print builds the document first and then shows the print dialog; only
 * when the user confirms does it size the pages to the chosen printer, print, and write an audit
 * entry. BuildDocument adds blocks in a fixed order: a logo and company header, an info grid, a
 * summary table grouped by area with subtotals, per-line material, labor and equipment detail
 * tables, a totals panel and a footer note. DetailTable, Para, Cell and AddInfoRow are shared
 * builders that fix fonts, padding and borders, and Para and Cell print a dash for blank text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class ConstructionEstimatePrintService
{
    /// <summary>
    /// The document is built before the dialog opens, so the work is done even when the user
    /// cancels. The optional owner parameter is not passed to the dialog here.
    /// </summary>
    public static void Print(
        string estimateNo,
        DateTime estimateDate,
        string customer,
        string project,
        IReadOnlyList<ConstructionEstimateLineRow> lines,
        Window? owner = null)
    {
        var document = BuildDocument(estimateNo, estimateDate, customer, project, lines);

        var dlg = new PrintDialog();

        // ShowDialog returns a nullable bool, so both false and null count as a cancel and nothing
        // is printed or logged.
        if (dlg.ShowDialog() != true)
            return;

        // Page size is only known once a printer is chosen, so it is applied here rather than in
        // BuildDocument. Setting ColumnWidth to the full printable width replaces the placeholder
        // 1000 and keeps the content in one column instead of letting the flow document split it.
        document.PageWidth = dlg.PrintableAreaWidth;
        document.PageHeight = dlg.PrintableAreaHeight;
        document.ColumnWidth = dlg.PrintableAreaWidth;

        // FlowDocument exposes its paginator through the IDocumentPaginatorSource interface, hence
        // the cast. The string is the print job description shown in the print queue.
        dlg.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Detailed Construction Estimate");

        // The audit entry is written only after the job is handed to the printer. Any exception
        // from logging is discarded so the print call still returns normally.
        try { AuditService.Log("PRINT", "Construction Estimate", project, customer); } catch { }
    }

    /// <summary>
    /// Builds the whole printable estimate from the header fields and the estimate lines. Company
    /// details come from settings and the logo from CompanyLogoService. The result has no page size
    /// yet, since Print sets it from the chosen printer.
    /// </summary>
    private static FlowDocument BuildDocument(
        string estimateNo,
        DateTime estimateDate,
        string customer,
        string project,
        IReadOnlyList<ConstructionEstimateLineRow> lines)
    {
        // BrushConverter returns object, so each hex color string is cast to Brush. These brushes
        // are passed into every helper so the color scheme is defined in one place.
        Brush navy = (Brush)new BrushConverter().ConvertFromString("#0F2744")!;
        Brush gold = (Brush)new BrushConverter().ConvertFromString("#DDAA3A")!;
        Brush muted = (Brush)new BrushConverter().ConvertFromString("#667587")!;
        Brush lightLine = (Brush)new BrushConverter().ConvertFromString("#D8DEE7")!;
        Brush panel = (Brush)new BrushConverter().ConvertFromString("#F1F4F8")!;

        // PagePadding of 34 device-independent units is the margin on every side, and the 1000
        // column width is a placeholder until Print sets the real one.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9.5,
            PagePadding = new Thickness(34),
            ColumnGap = 0,
            ColumnWidth = 1000
        };

        // The two star columns split the header 2.1 to 1.4, about 60% for company details and 40%
        // for the title block.
        var header = new Table { CellSpacing = 0 };
        header.Columns.Add(new TableColumn { Width = new GridLength(2.1, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        var companyCell = new TableCell { Padding = new Thickness(0, 0, 12, 8) };

        // The stored company logo is used when CompanyLogoService returns one, otherwise the
        // bundled pack resource. If loading either throws, the exception is swallowed and the
        // header is printed without any image.
        try
        {
            var logo = CompanyLogoService.LoadBitmap()
                       ?? new System.Windows.Media.Imaging.BitmapImage(new Uri(
                           "pack://application:,,,/Assets/IxvoLor_logo_document_square.png"));
            companyCell.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image
            {
                Source = logo,
                Width = 190,
                MaxHeight = 85,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            }));
        }
        catch { }

        // Each setting falls back to the given default, so the company name always has a value
        // while address, phone and email may be blank.
        var company = SettingsService.Get("Company", "IxvoLor Company");
        var address = SettingsService.Get("CompanyAddress", "");
        var phone = SettingsService.Get("Phone", "");
        var email = SettingsService.Get("Email", "");

        companyCell.Blocks.Add(Para(company, 12, FontWeights.Bold, navy));
        if (!string.IsNullOrWhiteSpace(address))
            companyCell.Blocks.Add(Para(address, 9, FontWeights.Normal, muted));

        // Only non-blank values are joined, so with just a phone number there is no stray bullet.
        // When both are blank the result is empty and the contact line is skipped.
        var contact = string.Join("  •  ", new[] { phone, email }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (contact.Length > 0)
            companyCell.Blocks.Add(Para(contact, 9, FontWeights.Normal, muted));

        var titleCell = new TableCell
        {
            Padding = new Thickness(12, 8, 0, 8),
            TextAlignment = TextAlignment.Right
        };
        titleCell.Blocks.Add(Para("DETAILED CONSTRUCTION ESTIMATE", 17, FontWeights.Bold, navy, TextAlignment.Right));
        titleCell.Blocks.Add(Para("INTERNAL COST WORKSHEET", 11, FontWeights.SemiBold, gold, TextAlignment.Right));
        // In a custom date format the slash is the current culture's date separator, so output
        // such as 03/07/2025 can change with the machine's culture.
        titleCell.Blocks.Add(Para($"Date: {estimateDate:MM/dd/yyyy}", 9, FontWeights.Normal, muted, TextAlignment.Right));

        headerRow.Cells.Add(companyCell);
        headerRow.Cells.Add(titleCell);
        headerGroup.Rows.Add(headerRow);
        header.RowGroups.Add(headerGroup);
        doc.Blocks.Add(header);

        // Two equal-width columns; AddInfoRow puts one label and value pair in each.
        var info = new Table { CellSpacing = 0, BorderBrush = lightLine, BorderThickness = new Thickness(1) };
        info.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        info.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var infoGroup = new TableRowGroup();

        AddInfoRow(infoGroup, "ESTIMATE #", estimateNo, "CUSTOMER", customer, navy, muted);
        // Distinct keeps the first spelling it meets, so categories Tile, tile and Paint print as
        // "Tile, Paint".
        AddInfoRow(
            infoGroup,
            "PROJECT",
            project,
            "TRADE(S)",
            string.Join(", ", lines.Select(x => x.Category).Distinct(StringComparer.OrdinalIgnoreCase)),
            navy,
            muted);
        // Counts distinct area names ignoring case, so Kitchen and kitchen count as one room.
        AddInfoRow(
            infoGroup,
            "AREAS / ROOMS",
            lines.Select(x => x.AreaName).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(),
            "DATE",
            estimateDate.ToString("MM/dd/yyyy"),
            navy,
            muted);
        AddInfoRow(
            infoGroup,
            "ESTIMATE LINES",
            lines.Count.ToString(),
            "ALLOWANCES",
            lines.Count(x => x.IsAllowance).ToString(),
            navy,
            muted);

        info.RowGroups.Add(infoGroup);
        doc.Blocks.Add(info);

        doc.Blocks.Add(Para("ESTIMATE SUMMARY", 11, FontWeights.Bold, navy, TextAlignment.Left));

        var summary = new Table { CellSpacing = 0, BorderBrush = lightLine, BorderThickness = new Thickness(0, 1, 0, 1) };

        // Nine star widths pair with the nine header labels and with the nine cells each line row
        // adds. The widths sum to 9.05, so ITEM gets about 22% of the table width.
        foreach (var width in new[] { 2.0, 0.65, 0.65, 0.95, 0.95, 0.95, 0.95, 0.95, 1.0 })
            summary.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });

        var summaryGroup = new TableRowGroup();
        var summaryHeader = new TableRow { Background = navy };

        foreach (var label in new[] { "ITEM", "QTY", "UNIT", "MATERIAL", "LABOR", "EQUIPMENT", "SUB / OTHER", "EST. COST", "SELL PRICE" })
            summaryHeader.Cells.Add(Cell(label, FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(5, 5, 5, 5)));

        summaryGroup.Rows.Add(summaryHeader);

        // Grouping ignores case and keeps areas in the order they first appear, with each group
        // key taken from its first line's spelling. The detail section below regroups the same
        // way, so both sections list areas in the same order.
        foreach (var areaGroup in lines.GroupBy(x => x.AreaName, StringComparer.OrdinalIgnoreCase))
        {
            var areaRow = new TableRow { Background = panel };
            areaRow.Cells.Add(new TableCell(new Paragraph(new Run(areaGroup.Key))
            {
                Margin = new Thickness(0),
                FontWeight = FontWeights.Bold,
                Foreground = navy,
                FontSize = 9.4
            })
            {
                // A span of 9 stretches the area name across the full row.
                ColumnSpan = 9,
                Padding = new Thickness(6, 6, 6, 6)
            });

            summaryGroup.Rows.Add(areaRow);

            foreach (var line in areaGroup)
            {
                var row = new TableRow();
                // Allowance lines get a visible marker because their amounts are otherwise printed
                // like any other line.
                var itemText = line.ItemName + (line.IsAllowance ? "  • ALLOWANCE" : "");

                row.Cells.Add(Cell(itemText, FontWeights.SemiBold, navy, TextAlignment.Left));
                // The 0.## format drops trailing zeros, so 2.50 prints as 2.5 and 3.00 as 3.
                row.Cells.Add(Cell(line.Quantity.ToString("0.##"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                row.Cells.Add(Cell(line.Unit, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                // C2 uses the current culture's currency symbol and two decimals.
                row.Cells.Add(Cell(line.MaterialCost.ToString("C2"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                row.Cells.Add(Cell(line.LaborCost.ToString("C2"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                row.Cells.Add(Cell(line.EquipmentCost.ToString("C2"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                // Subcontractor and other costs share one column, so the seventh cell shows their
                // sum.
                row.Cells.Add(Cell((line.SubcontractorCost + line.OtherCost).ToString("C2"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                row.Cells.Add(Cell(line.TotalCost.ToString("C2"), FontWeights.SemiBold, navy, TextAlignment.Right));
                row.Cells.Add(Cell(line.SellPrice.ToString("C2"), FontWeights.SemiBold, navy, TextAlignment.Right));
                summaryGroup.Rows.Add(row);
            }

            var subtotal = new TableRow { Background = panel };
            subtotal.Cells.Add(new TableCell(new Paragraph(new Run(areaGroup.Key + " subtotal"))
            {
                Margin = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Foreground = muted,
                TextAlignment = TextAlignment.Right
            })
            {
                // The label spans the first seven columns so the two totals that follow line up
                // under EST. COST and SELL PRICE, making 7 + 2 = 9 columns.
                ColumnSpan = 7,
                Padding = new Thickness(5, 4, 5, 4)
            });

            subtotal.Cells.Add(Cell(areaGroup.Sum(x => x.TotalCost).ToString("C2"), FontWeights.Bold, navy, TextAlignment.Right));
            subtotal.Cells.Add(Cell(areaGroup.Sum(x => x.SellPrice).ToString("C2"), FontWeights.Bold, navy, TextAlignment.Right));
            summaryGroup.Rows.Add(subtotal);
        }

        summary.RowGroups.Add(summaryGroup);
        doc.Blocks.Add(summary);

        foreach (var areaGroup in lines.GroupBy(x => x.AreaName, StringComparer.OrdinalIgnoreCase))
        {
            // Only lines with at least one material, labor or equipment detail are listed. An area
            // whose lines have none is skipped entirely, heading included.
            var areaLines = areaGroup
                .Where(line => line.MaterialDetails.Count > 0 || line.LaborDetails.Count > 0 || line.EquipmentDetails.Count > 0)
                .ToList();

            if (areaLines.Count == 0)
                continue;

            doc.Blocks.Add(Para(areaGroup.Key.ToUpperInvariant(), 11, FontWeights.Bold, gold, TextAlignment.Left));

            foreach (var line in areaLines)
            {
                var lineTitle = new Paragraph();
                lineTitle.Margin = new Thickness(0, 12, 0, 4);

                lineTitle.Inlines.Add(new Run(line.ItemName + (line.IsAllowance ? "  • ALLOWANCE" : ""))
                {
                    FontWeight = FontWeights.Bold,
                    Foreground = navy,
                    FontSize = 11
                });

                // Category and work type appear only in the detail section and not in the summary
                // table.
                lineTitle.Inlines.Add(new Run("  —  " + line.Category + " / " + line.WorkType)
                {
                    Foreground = muted,
                    FontSize = 9
                });

                doc.Blocks.Add(lineTitle);

                if (!string.IsNullOrWhiteSpace(line.Description))
                    doc.Blocks.Add(Para(line.Description, 9, FontWeights.Normal, muted));

                if (line.MaterialDetails.Count > 0)
                {
                    doc.Blocks.Add(Para("MATERIALS", 9, FontWeights.Bold, gold));

                    // DetailTable returns a table whose first row group already holds the header
                    // row, so the rows added below follow the header.
                    var table = DetailTable(
                        new[]
                        {
                            ("DESCRIPTION", 2.6),
                            ("PACKAGE / UNIT", 1.2),
                            ("QTY", 0.7),
                            ("COST EACH", 1.0),
                            ("TOTAL", 1.0)
                        },
                        navy,
                        lightLine);

                    var body = table.RowGroups[0];

                    foreach (var m in line.MaterialDetails)
                    {
                        var row = new TableRow();
                        row.Cells.Add(Cell(m.Description, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                        row.Cells.Add(Cell(m.PackageUnit, FontWeights.Normal, muted, TextAlignment.Left));
                        row.Cells.Add(Cell(m.Quantity.ToString("0.##"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(m.CostEach.ToString("C2"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(m.TotalCost.ToString("C2"), FontWeights.SemiBold, navy, TextAlignment.Right));
                        body.Rows.Add(row);
                    }

                    doc.Blocks.Add(table);
                }

                if (line.LaborDetails.Count > 0)
                {
                    doc.Blocks.Add(Para("LABOR / CREW", 9, FontWeights.Bold, gold));

                    var table = DetailTable(
                        new[]
                        {
                            ("EMPLOYEE / ROLE", 2.3),
                            ("RATE", 0.9),
                            ("REG HRS", 0.8),
                            ("OT HRS", 0.8),
                            ("OT X", 0.7),
                            ("WAGES", 1.0)
                        },
                        navy,
                        lightLine);

                    var body = table.RowGroups[0];

                    foreach (var l in line.LaborDetails)
                    {
                        var row = new TableRow();
                        row.Cells.Add(Cell(l.EmployeeOrRole, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                        row.Cells.Add(Cell(l.HourlyRate.ToString("C2"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(l.RegularHours.ToString("0.##"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(l.OvertimeHours.ToString("0.##"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(l.OvertimeMultiplier.ToString("0.##"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(l.TotalWages.ToString("C2"), FontWeights.SemiBold, navy, TextAlignment.Right));
                        body.Rows.Add(row);
                    }

                    doc.Blocks.Add(table);
                    // Employee-hours add every worker's hours, while duration takes the longest
                    // single worker. For example, hours of 8, 8 and 6 give 22 employee-hours and
                    // an 8 hour duration. Max cannot fail on an empty list because this block runs
                    // only when LaborDetails has entries.
                    var totalHours = line.LaborDetails.Sum(x => x.TotalHours);
                    var fieldDays = line.LaborDetails.Max(x => x.TotalHours);
                    // The burden percent and the burdened labor cost are read from the line as
                    // stored; they are not recomputed from the wage rows.
                    doc.Blocks.Add(Para(
                        $"Total employee-hours: {totalHours:0.##}   •   Estimated field duration: {fieldDays:0.##} hrs   •   Payroll burden: {line.LaborBurdenPercent:0.##}%   •   Labor cost with burden: {line.LaborCost:C2}",
                        8.8,
                        FontWeights.SemiBold,
                        muted));
                }

                if (line.EquipmentDetails.Count > 0)
                {
                    doc.Blocks.Add(Para("EQUIPMENT / RENTALS", 9, FontWeights.Bold, gold));

                    var table = DetailTable(
                        new[]
                        {
                            ("EQUIPMENT / RENTAL", 3.2),
                            ("QTY", 0.8),
                            ("COST EACH", 1.1),
                            ("TOTAL", 1.1)
                        },
                        navy,
                        lightLine);

                    var body = table.RowGroups[0];

                    foreach (var eq in line.EquipmentDetails)
                    {
                        var row = new TableRow();
                        row.Cells.Add(Cell(eq.Description, FontWeights.Normal, Brushes.Black, TextAlignment.Left));
                        row.Cells.Add(Cell(eq.Quantity.ToString("0.##"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(eq.CostEach.ToString("C2"), FontWeights.Normal, Brushes.Black, TextAlignment.Right));
                        row.Cells.Add(Cell(eq.TotalCost.ToString("C2"), FontWeights.SemiBold, navy, TextAlignment.Right));
                        body.Rows.Add(row);
                    }

                    doc.Blocks.Add(table);
                }
            }
        }

        // Grand totals cover every line, including lines that have no detail tables.
        var cost = lines.Sum(x => x.TotalCost);
        var price = lines.Sum(x => x.SellPrice);
        var gp = price - cost;
        // A price at or below 0.004, under half a cent, gives a margin of 0 so there is no
        // division by zero or near zero. For example, cost 8,000 and price 10,000 give GP 2,000
        // and margin 20.0%.
        var margin = price <= 0.004 ? 0 : gp / price * 100.0;

        // A Border with a TextBlock is a UI element, so it must be wrapped in a BlockUIContainer
        // before the flow document can hold it.
        var totalsPanel = new Border
        {
            BorderBrush = lightLine,
            BorderThickness = new Thickness(1),
            Background = panel,
            Padding = new Thickness(14),
            Margin = new Thickness(0, 14, 0, 8),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = $"ESTIMATED COST  {cost:C2}     CUSTOMER PRICE  {price:C2}     PROJECTED GP  {gp:C2}     MARGIN  {margin:0.0}%",
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = navy,
                TextAlignment = TextAlignment.Right
            }
        };

        doc.Blocks.Add(new BlockUIContainer(totalsPanel));

        doc.Blocks.Add(new Paragraph(new Run(
            "INTERNAL COST WORKSHEET — customer-facing pricing should be issued through CREATE QUOTE. Printing this estimate does not post accounting entries."))
        {
            FontSize = 8.5,
            Foreground = muted,
            Margin = new Thickness(0, 8, 0, 0),
            TextAlignment = TextAlignment.Center
        });

        return doc;
    }

    /// <summary>
    /// Each tuple supplies one header label and its star width. Callers must add exactly that many
    /// cells per body row for the columns to line up.
    /// </summary>
    private static Table DetailTable((string Label, double Width)[] columns, Brush navy, Brush border)
    {
        var table = new Table
        {
            CellSpacing = 0,
            BorderBrush = border,
            BorderThickness = new Thickness(0, 1, 0, 1),
            Margin = new Thickness(0, 2, 0, 6)
        };

        foreach (var c in columns)
            table.Columns.Add(new TableColumn { Width = new GridLength(c.Width, GridUnitType.Star) });

        var group = new TableRowGroup();
        var header = new TableRow { Background = navy };

        foreach (var c in columns)
            header.Cells.Add(Cell(c.Label, FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(5, 4, 5, 4)));

        group.Rows.Add(header);
        // The header row goes into the only row group, which callers reach through RowGroups[0] to
        // append body rows.
        table.RowGroups.Add(group);

        return table;
    }

    /// <summary>
    /// Blank or whitespace text prints as an em dash, so missing values such as an empty estimate
    /// number still leave a visible mark.
    /// </summary>
    private static Paragraph Para(
        string text,
        double size,
        FontWeight weight,
        Brush brush,
        TextAlignment alignment = TextAlignment.Left)
    {
        return new Paragraph(new Run(string.IsNullOrWhiteSpace(text) ? "—" : text))
        {
            FontSize = size,
            FontWeight = weight,
            Foreground = brush,
            Margin = new Thickness(0, 1, 0, 1),
            TextAlignment = alignment
        };
    }

    /// <summary>
    /// The default padding of 5,4 matches the header cells, and the bottom-only border draws the
    /// line under each table row. A new light-gray brush is created for each cell.
    /// </summary>
    private static TableCell Cell(
        string text,
        FontWeight weight,
        Brush brush,
        TextAlignment alignment,
        Thickness? padding = null)
    {
        var cell = new TableCell
        {
            Padding = padding ?? new Thickness(5, 4, 5, 4),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 230, 236)),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

        cell.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(text) ? "—" : text))
        {
            Margin = new Thickness(0),
            FontWeight = weight,
            Foreground = brush,
            TextAlignment = alignment,
            FontSize = 8.7
        });

        return cell;
    }

    /// <summary>
    /// Puts two label and value pairs in one row, each label small and muted above its value. The
    /// right cell's left border forms the vertical divider between the two columns.
    /// </summary>
    private static void AddInfoRow(
        TableRowGroup group,
        string label1,
        string value1,
        string label2,
        string value2,
        Brush navy,
        Brush muted)
    {
        var row = new TableRow();

        var left = new TableCell
        {
            Padding = new Thickness(8, 6, 12, 6),
            BorderBrush = new SolidColorBrush(Color.FromRgb(232, 235, 240)),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

        left.Blocks.Add(Para(label1, 8, FontWeights.Bold, muted));
        left.Blocks.Add(Para(value1, 10, FontWeights.SemiBold, navy));

        var right = new TableCell
        {
            Padding = new Thickness(12, 6, 8, 6),
            BorderBrush = new SolidColorBrush(Color.FromRgb(232, 235, 240)),
            BorderThickness = new Thickness(1, 0, 0, 1)
        };

        right.Blocks.Add(Para(label2, 8, FontWeights.Bold, muted));
        right.Blocks.Add(Para(value2, 10, FontWeights.SemiBold, navy));

        row.Cells.Add(left);
        row.Cells.Add(right);
        group.Rows.Add(row);
    }
}
