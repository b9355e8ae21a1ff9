/*
 * Turns a report's DataTable into a styled WPF FlowDocument and sends it to a printer.
 * BuildDocument stacks a logo and company header, the title, the period, one table built from the
 * DataTable and a footer. BuildProfitabilityDocument calls BuildDocument and then inserts metric
 * cards, two canvas charts and an insights box before that table. Print and PrintProfitability
 * build the document before showing the PrintDialog. They resize it to the chosen printable area,
 * print it, and then write an audit entry. All builders share the static brush fields declared at
 * the end of the class.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IxvoLor.App.Services;

public static class ReportPrintService
{
    /// <summary>
    /// Builds the whole printable document in top-to-bottom order. BuildProfitabilityDocument
    /// depends on it adding exactly one Table block, which it later looks up by type.
    /// </summary>
    public static FlowDocument BuildDocument(string title, string period, DataTable table)
    {
        // A table with columns but no rows still builds, and then shows only the navy header row.
        if (table.Columns.Count == 0)
            throw new InvalidOperationException("Run a report first.");

        // The 1000 px ColumnWidth keeps the flow content in one column at default page sizes.
        // Print and PrintProfitability overwrite it with the printable width once a printer is
        // chosen.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9.5,
            PagePadding = new Thickness(34),
            ColumnGap = 0,
            ColumnWidth = 1000,
            Background = Brushes.White
        };

        // The first column is a fixed 205 px slot for the 185 px logo. The star column takes the
        // remaining width for the right-aligned company block.
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(205) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Falls back to the logo bundled as an application pack resource whenever
        // CompanyLogoService returns no bitmap.
        BitmapSource? logoSource = CompanyLogoService.LoadBitmap();
        if (logoSource == null)
        {
            logoSource = new BitmapImage(new Uri("pack://application:,,,/Assets/IxvoLor_logo_document_square.png"));
        }

        headerGrid.Children.Add(new Image
        {
            Source = logoSource,
            Width = 185,
            MaxHeight = 82,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        });

        var companyStack = new StackPanel
        {
            Margin = new Thickness(12, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(companyStack, 1);

        companyStack.Children.Add(new TextBlock
        {
            Text = SettingsService.Get("Company", "IxvoLor Company"),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = Navy,
            TextAlignment = TextAlignment.Right
        });

        // Joins the non-blank address, phone and email lines. An empty result means no contact
        // TextBlock is added at all.
        var contact = BuildCompanyContact();
        if (!string.IsNullOrWhiteSpace(contact))
        {
            companyStack.Children.Add(new TextBlock
            {
                Text = contact,
                FontSize = 9,
                Foreground = Muted,
                TextAlignment = TextAlignment.Right,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        headerGrid.Children.Add(companyStack);
        doc.Blocks.Add(new BlockUIContainer(headerGrid));
        doc.Blocks.Add(new Paragraph(new Run(title))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 21,
            Foreground = Navy,
            Margin = new Thickness(0, 5, 0, 0)
        });
        // The period paragraph's gold bottom border acts as the separator line between the heading
        // area and the report content.
        doc.Blocks.Add(new Paragraph(new Run(period))
        {
            Foreground = Muted,
            Margin = new Thickness(0, 2, 0, 10),
            BorderBrush = Gold,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 7)
        });

        // Only top and bottom borders are set on the table itself. Horizontal rules between rows
        // come from each cell's bottom border.
        var reportTable = new Table { CellSpacing = 0 };
        reportTable.BorderBrush = Border;
        reportTable.BorderThickness = new Thickness(0, 1, 0, 1);

        // Only the column count matters here: each DataColumn gets an equal star width, so every
        // column gets the same share of the page.
        foreach (DataColumn ignored in table.Columns)
            reportTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        var group = new TableRowGroup();
        var header = new TableRow { Background = Navy };
        foreach (DataColumn c in table.Columns)
        {
            var cell = new TableCell
            {
                Padding = new Thickness(5, 5, 5, 5)
            };
            cell.Blocks.Add(new Paragraph(new Run(c.ColumnName))
            {
                Margin = new Thickness(0),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            });
            header.Cells.Add(cell);
        }
        group.Rows.Add(header);

        // Counts every data row, including summary and section rows, so striping follows row
        // position. A summary row takes the total colour before a section check, and a section row
        // before the stripe. For example, plain rows at indexes 1 and 3 get AltRow and rows at 0
        // and 2 stay white.
        int rowIndex = 0;
        foreach (DataRow row in table.Rows)
        {
            var isSummary = IsSummaryRow(row);
            var isSection = IsSectionRow(row);

            var tr = new TableRow
            {
                Background = isSummary ? TotalRow :
                             isSection ? SectionRow :
                             rowIndex % 2 == 1 ? AltRow : Brushes.White
            };

            // ItemArray follows column order, so each cell lines up with its header. DBNull values
            // print as empty text because DBNull.ToString returns an empty string.
            foreach (var item in row.ItemArray)
            {
                var text = item?.ToString() ?? "";
                var cell = new TableCell
                {
                    Padding = new Thickness(5, 4, 5, 4),
                    BorderBrush = Border,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                cell.Blocks.Add(new Paragraph(new Run(text))
                {
                    Margin = new Thickness(0),
                    FontWeight = isSummary || isSection ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = isSummary || isSection ? Navy : Brushes.Black,
                    TextAlignment = LooksNumeric(text) ? TextAlignment.Right : TextAlignment.Left
                });
                tr.Cells.Add(cell);
            }

            group.Rows.Add(tr);
            rowIndex++;
        }

        reportTable.RowGroups.Add(group);
        doc.Blocks.Add(reportTable);
        // The timestamp uses the local clock and the current culture's general short date/time
        // format.
        doc.Blocks.Add(new Paragraph(new Run($"Generated by IxvoLor {AppVersion.Current} • {DateTime.Now:g}"))
        {
            Foreground = Muted,
            FontSize = 8.5,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        });

        return doc;
    }

    /// <summary>
    /// Every InsertBefore targets the same table, so the blocks end up in call order. The result is
    /// summary cards, trend heading, charts, optional insights, detail heading, then the table. The
    /// table-less branch returns the plain report unchanged. A column-less table has already thrown
    /// inside BuildDocument.
    /// </summary>
    public static FlowDocument BuildProfitabilityDocument(string period, DataTable table, Models.ProfitabilityDashboardSnapshot snapshot)
    {
        var doc = BuildDocument("Profitability Report", period, table);

        var reportTable = doc.Blocks.OfType<Table>().FirstOrDefault();
        if (reportTable == null)
            return doc;

        doc.Blocks.InsertBefore(reportTable, new BlockUIContainer(BuildProfitSummary(snapshot))
        {
            Margin = new Thickness(0, 2, 0, 10)
        });
        doc.Blocks.InsertBefore(reportTable, new Paragraph(new Run("Income, Expenses & Profit Trend"))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Foreground = Navy,
            Margin = new Thickness(0, 2, 0, 5)
        });
        doc.Blocks.InsertBefore(reportTable, new BlockUIContainer(BuildProfitCharts(snapshot))
        {
            Margin = new Thickness(0, 0, 0, 10)
        });
        // The insights box and its spacing are left out entirely when the snapshot has no
        // insights.
        if (snapshot.Insights.Count > 0)
            doc.Blocks.InsertBefore(reportTable, new BlockUIContainer(BuildInsights(snapshot))
            {
                Margin = new Thickness(0, 0, 0, 12)
            });
        doc.Blocks.InsertBefore(reportTable, new Paragraph(new Run("Job Profitability Detail"))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Foreground = Navy,
            Margin = new Thickness(0, 3, 0, 6)
        });

        return doc;
    }

    /// <summary>
    /// The document is built before the dialog opens, so the no-columns exception surfaces before
    /// any printer choice. Cancelling the dialog returns without printing and without an audit
    /// entry.
    /// </summary>
    public static void PrintProfitability(string period, DataTable table, Models.ProfitabilityDashboardSnapshot snapshot)
    {
        var doc = BuildProfitabilityDocument(period, table, snapshot);
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        // Matches the column width to the usable width between the 34 px paddings, with a floor of
        // 100. For example, a 816 px printable width gives 816 − 34 − 34 = 748, which keeps the
        // document in a single column.
        doc.ColumnWidth = Math.Max(100, dialog.PrintableAreaWidth - doc.PagePadding.Left - doc.PagePadding.Right);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Profitability Report");
        AuditService.Log("PRINT", "Report", "Profitability Report", period);
    }

    /// <summary>
    /// Lays out seven fixed-width cards of 158 px plus 7 px right margin, about 165 px each. The
    /// WrapPanel moves cards to further lines when the page is narrower than all seven. Gross
    /// profit, net profit and margin are drawn in gold.
    /// </summary>
    private static FrameworkElement BuildProfitSummary(Models.ProfitabilityDashboardSnapshot snapshot)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        AddMetric(panel, "REVENUE", snapshot.Current.Revenue, false);
        AddMetric(panel, "DIRECT COSTS", snapshot.Current.DirectCosts, false);
        AddMetric(panel, "GROSS PROFIT", snapshot.Current.GrossProfit, true);
        AddMetric(panel, "OPERATING EXPENSES", snapshot.Current.OperatingExpenses, false);
        AddMetric(panel, "NET OTHER", snapshot.Current.NetOtherIncomeExpense, false);
        AddMetric(panel, "NET PROFIT", snapshot.Current.NetProfit, true);
        AddMetric(panel, "PROFIT MARGIN", snapshot.Current.NetMarginPercent, true, true);
        return panel;
    }

    private static void AddMetric(Panel panel, string label, double value, bool emphasize, bool percent = false)
    {
        // A percentage gets one decimal, so 12.345 becomes "12.3%". Every other value uses the
        // current culture's currency format with two decimals.
        var valueText = percent ? $"{value:0.0}%" : value.ToString("C2");
        var border = new Border
        {
            Width = 158,
            MinHeight = 62,
            Margin = new Thickness(0, 0, 7, 7),
            Padding = new Thickness(9, 7, 9, 7),
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.White
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 8.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Muted
        });
        stack.Children.Add(new TextBlock
        {
            Text = valueText,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = emphasize ? Gold : Navy,
            Margin = new Thickness(0, 3, 0, 0)
        });
        border.Child = stack;
        panel.Children.Add(border);
    }

    /// <summary>
    /// Two equal star columns hold the charts. The 6 px inner margins on each card add up to a 12
    /// px gap between them.
    /// </summary>
    private static FrameworkElement BuildProfitCharts(Models.ProfitabilityDashboardSnapshot snapshot)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Card subtitles are fixed strings. The charts plot every row in MonthlyTrend, whatever
        // its length.
        var profitCard = ChartCard("Profit Trend", "Last 12 months · posted accounting", BuildProfitTrendCanvas(snapshot.MonthlyTrend));
        profitCard.Margin = new Thickness(0, 0, 6, 0);
        Grid.SetColumn(profitCard, 0);
        grid.Children.Add(profitCard);

        var compareCard = ChartCard("Revenue vs Total Expenses", "Last 12 months · direct + operating + other expense", BuildRevenueExpenseCanvas(snapshot.MonthlyTrend));
        compareCard.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(compareCard, 1);
        grid.Children.Add(compareCard);
        return grid;
    }

    private static Border ChartCard(string title, string subtitle, FrameworkElement chart)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.Bold,
            Foreground = Navy
        });
        stack.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 8.5,
            Foreground = Muted,
            Margin = new Thickness(0, 1, 0, 5)
        });
        stack.Children.Add(chart);
        return new Border
        {
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Background = Brushes.White,
            Child = stack
        };
    }

    /// <summary>
    /// Draws net profit as a gold line over a zero baseline on a fixed 325×155 canvas. An empty
    /// series yields a blank canvas of the same size, so the card layout does not shift.
    /// </summary>
    private static Canvas BuildProfitTrendCanvas(IReadOnlyList<Models.ProfitabilityMonthRow> rows)
    {
        var canvas = new Canvas { Width = 325, Height = 155, Background = Brushes.White };
        if (rows.Count == 0)
            return canvas;

        var values = rows.Select(x => x.NetProfit).ToList();
        // Clamping the range to include zero keeps the baseline inside the plot. A range under
        // half a cent, such as all zeros, is widened to −1..1 so Y never divides by zero.
        double min = Math.Min(0, values.Min());
        double max = Math.Max(0, values.Max());
        if (Math.Abs(max - min) < 0.005)
        {
            max = 1;
            min = -1;
        }

        double width = 298;
        double plotH = 121;
        // Maps max to y=10 and min to y=131. For example, with min −500 and max 1500, Y(0) = 10 +
        // 1500/2000 × 121 = 100.75.
        double Y(double v) => 10 + (max - v) / (max - min) * plotH;
        var zeroY = Y(0);
        canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 18, X2 = 316, Y1 = zeroY, Y2 = zeroY, Stroke = Border, StrokeThickness = 1 });

        var line = new System.Windows.Shapes.Polyline { Stroke = Gold, StrokeThickness = 2.2, StrokeLineJoin = PenLineJoin.Round };
        for (int i = 0; i < rows.Count; i++)
        {
            // Spreads points across 298 px starting at x=18. A single month cannot use the divisor
            // Count−1, so it is centred at 18 + 149 = 167.
            var x = 18 + (rows.Count == 1 ? width / 2 : i * width / (rows.Count - 1));
            var y = (double)Y(rows[i].NetProfit);
            line.Points.Add(new System.Windows.Point(x, y));
            // Labels go on even indexes plus the final month, so 12 months label indexes 0, 2, 4,
            // 6, 8, 10 and 11. Each label is shifted 9 px left of its point and never placed past
            // the canvas's left edge.
            if (i % 2 == 0 || i == rows.Count - 1)
            {
                var lab = new TextBlock { Text = rows[i].Label, Foreground = Muted, FontSize = 7.5 };
                Canvas.SetLeft(lab, Math.Max(0, x - 9));
                Canvas.SetTop(lab, 138);
                canvas.Children.Add(lab);
            }
        }
        // Inserting the polyline at index 0 makes the Canvas draw it first. The baseline and month
        // labels added earlier therefore render on top of the line.
        canvas.Children.Insert(0, line);
        return canvas;
    }

    /// <summary>
    /// Draws revenue and expense as paired bars around a shared zero baseline. It follows the same
    /// empty-series, range-widening and labelling rules as the profit trend chart.
    /// </summary>
    private static Canvas BuildRevenueExpenseCanvas(IReadOnlyList<Models.ProfitabilityMonthRow> rows)
    {
        var canvas = new Canvas { Width = 325, Height = 155, Background = Brushes.White };
        if (rows.Count == 0)
            return canvas;

        var values = rows.SelectMany(x => new[] { x.Revenue, x.Expenses }).ToList();
        double min = Math.Min(0, values.Min());
        double max = Math.Max(0, values.Max());
        if (Math.Abs(max - min) < 0.005)
        {
            max = 1;
            min = -1;
        }

        double width = 305;
        double plotH = 110;
        // Offsets the plot to start at y=21 so the legend row at y=0 sits above the tallest bar.
        // Min maps to y=131, the same bottom as the trend chart.
        double Y(double v) => 21 + (max - v) / (max - min) * plotH;
        var zeroY = Y(0);
        canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 12, X2 = 317, Y1 = zeroY, Y2 = zeroY, Stroke = Border, StrokeThickness = 1 });

        double groupW = width / rows.Count;
        // Bar width is 28% of each month's slot, limited to between 2.5 and 8 px. For example, 12
        // months gives a slot of 305/12 ≈ 25.4 px and bars ≈ 7.1 px wide.
        double barWidth = Math.Max(2.5, Math.Min(8, groupW * 0.28));
        for (int i = 0; i < rows.Count; i++)
        {
            // The slot centre splits each pair: revenue sits to the left and expenses to the
            // right, with a 1 px gap on each side of the centre.
            var x = 12 + groupW * i + groupW / 2;
            AddSignedBar(canvas, x - barWidth - 1, barWidth, rows[i].Revenue, zeroY, Y(rows[i].Revenue), Gold);
            AddSignedBar(canvas, x + 1, barWidth, rows[i].Expenses, zeroY, Y(rows[i].Expenses), BrushFrom("#7EB1D8"));
            if (i % 2 == 0 || i == rows.Count - 1)
            {
                var lab = new TextBlock { Text = rows[i].Label, Foreground = Muted, FontSize = 7.5 };
                Canvas.SetLeft(lab, Math.Max(0, x - 9));
                Canvas.SetTop(lab, 138);
                canvas.Children.Add(lab);
            }
        }

        var legendRevenue = new TextBlock { Text = "■ Revenue", Foreground = Gold, FontSize = 7.5 };
        var legendExpense = new TextBlock { Text = "■ Total Expenses", Foreground = BrushFrom("#7EB1D8"), FontSize = 7.5 };
        Canvas.SetLeft(legendRevenue, 8);
        Canvas.SetTop(legendRevenue, 0);
        canvas.Children.Add(legendRevenue);
        Canvas.SetLeft(legendExpense, 66);
        Canvas.SetTop(legendExpense, 0);
        canvas.Children.Add(legendExpense);
        return canvas;
    }

    /// <summary>
    /// The bar runs from the zero line to the value's y. Its top is whichever of the two is higher
    /// on screen, so negative values hang below the baseline. The 1 px minimum height keeps a zero
    /// month visible as a thin line.
    /// </summary>
    private static void AddSignedBar(Canvas canvas, double x, double width, double value, double zeroY, double valueY, Brush fill)
    {
        var top = Math.Min(zeroY, valueY);
        var height = Math.Max(1, Math.Abs(zeroY - valueY));
        var bar = new System.Windows.Shapes.Rectangle { Width = width, Height = height, Fill = fill };
        Canvas.SetLeft(bar, x);
        Canvas.SetTop(bar, top);
        canvas.Children.Add(bar);
    }

    /// <summary>
    /// A fixed 105 px label column sits beside the insight text. Only the first three insights are
    /// shown and any further ones are dropped.
    /// </summary>
    private static FrameworkElement BuildInsights(Models.ProfitabilityDashboardSnapshot snapshot)
    {
        var border = new Border
        {
            Background = BrushFrom("#F7FAFD"),
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 7, 10, 7)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = "WHAT CHANGED?",
            Foreground = Gold,
            FontWeight = FontWeights.Bold,
            FontSize = 9
        });
        var stack = new StackPanel();
        Grid.SetColumn(stack, 1);
        foreach (var insight in snapshot.Insights.Take(3))
        {
            stack.Children.Add(new TextBlock
            {
                Text = insight,
                Foreground = Navy,
                FontSize = 8.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2)
            });
        }
        grid.Children.Add(stack);
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Generic report print path. It sizes and audits the same way as PrintProfitability, and uses
    /// the title as both the print job name and the audit detail.
    /// </summary>
    public static void Print(string title, string period, DataTable table)
    {
        var doc = BuildDocument(title, period, table);
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        doc.ColumnWidth = Math.Max(100, dialog.PrintableAreaWidth - doc.PagePadding.Left - doc.PagePadding.Right);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
        AuditService.Log("PRINT", "Report", title, period);
    }

    /// <summary>
    /// Joins the address, phone and email settings in that order, one per line, skipping blank
    /// ones. Returns an empty string when all three are blank.
    /// </summary>
    private static string BuildCompanyContact()
    {
        var address = SettingsService.Get("CompanyAddress", "");
        var phone   = SettingsService.Get("Phone", "");
        var email   = SettingsService.Get("Email", "");
        return string.Join(Environment.NewLine, new[] { address, phone, email }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// A row counts as a summary if any cell, once trimmed and upper-cased, begins with TOTAL or
    /// equals one of the listed labels. For example, "  Total Revenue" matches, as does "Net
    /// Income" in any letter case.
    /// </summary>
    private static bool IsSummaryRow(DataRow row)
    {
        foreach (var item in row.ItemArray)
        {
            var text = (item?.ToString() ?? "").Trim().ToUpperInvariant();
            if (text.StartsWith("TOTAL") || text == "GROSS PROFIT" || text == "OPERATING INCOME" || text == "NET OTHER INCOME / (EXPENSE)" || text == "NET INCOME" || text == "DIFFERENCE" || text == "BALANCE SHEET DIFFERENCE")
                return true;
        }
        return false;
    }

    /// <summary>
    /// A section heading row has blank first and last cells and a second cell that exactly matches
    /// one of the listed names. Unlike the summary check, this match is case-sensitive. With
    /// exactly two columns the last cell is the second cell, so such rows never qualify.
    /// </summary>
    private static bool IsSectionRow(DataRow row)
    {
        if (row.ItemArray.Length < 2)
            return false;

        var first = (row[0]?.ToString() ?? "").Trim();
        var second = (row[1]?.ToString() ?? "").Trim();
        var last = (row[row.ItemArray.Length - 1]?.ToString() ?? "").Trim();
        return string.IsNullOrWhiteSpace(first) &&
               string.IsNullOrWhiteSpace(last) &&
               second is "REVENUE" or "DIRECT JOB COSTS" or "OPERATING EXPENSES" or "OTHER EXPENSES" or "OTHER INCOME" or "ASSETS" or "EQUITY" or "LIABILITIES";
    }

    /// <summary>
    /// Decides right alignment. Text qualifies if it contains a dollar sign, ends with %, starts
    /// with "(" as in an accounting negative, or parses as a decimal in the current culture once
    /// commas are removed. For example, "1,234.50" becomes "1234.50" and parses.
    /// </summary>
    private static bool LooksNumeric(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        return t.Contains('$') || t.EndsWith('%') || t.StartsWith('(') || decimal.TryParse(t.Replace(",", ""), out _);
    }

    /// <summary>
    /// Parses a hex colour string into a brush and assumes the converter never returns null.
    /// </summary>
    private static Brush BrushFrom(string value) =>
        (Brush)new BrushConverter().ConvertFromString(value)!;

    /// <summary>
    /// Static field initializers run in declaration order when the class is first used. In
    /// expressions the name Border refers to the brush field below. In new Border it still means
    /// the WPF Border control type.
    /// </summary>
    private static readonly Brush Navy = BrushFrom("#0F2744");
    private static readonly Brush Gold = BrushFrom("#DDAA3A");
    private static readonly Brush Border = BrushFrom("#D8DEE7");
    private static readonly Brush Muted = BrushFrom("#667587");
    private static readonly Brush AltRow = BrushFrom("#F8FAFC");
    private static readonly Brush TotalRow = BrushFrom("#FFF7DF");
    private static readonly Brush SectionRow = BrushFrom("#EAF0F6");
}
