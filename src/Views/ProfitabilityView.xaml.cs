/*
 * Shows a company profitability dashboard for a chosen date range in a WPF user control. The
 * period combo box fills the two date pickers. A preset change, a date edit in Custom mode or the
 * refresh button each call LoadDashboard, which builds a snapshot through
 * ProfitabilityDashboardService, binds the figures, grids and insights, writes an audit entry and
 * redraws three canvas charts. The last snapshot is kept so a resize can redraw the charts without
 * rebuilding the data. When the business profile does not use jobs, the job tabs and the job
 * insight are hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxvoLor.App.Services;
using IxvoLor.App.Models;

namespace IxvoLor.App.Views;

public partial class ProfitabilityView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Null until the first successful build, so resize events before then draw nothing; a failed
    /// rebuild leaves the previous snapshot in place.
    /// </summary>
    private ProfitabilityDashboardSnapshot? _snapshot;
    /// <summary>
    /// False while the constructor sets the initial dates, so the selection events those
    /// assignments raise do not start loads early.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Chart brushes are created once per control and shared by every redraw.
    /// </summary>
    private readonly Brush _gold = new SolidColorBrush(Color.FromRgb(240, 180, 41));
    private readonly Brush _blue = new SolidColorBrush(Color.FromRgb(126, 177, 216));
    private readonly Brush _grid = new SolidColorBrush(Color.FromRgb(40, 69, 95));
    private readonly Brush _muted = new SolidColorBrush(Color.FromRgb(157, 176, 195));
    private readonly Brush _loss = new SolidColorBrush(Color.FromRgb(220, 83, 83));

    /// <summary>
    /// The profile is applied and the dates are set before _ready is raised, and loading waits for
    /// Loaded so the canvases can report their real sizes.
    /// </summary>
    public ProfitabilityView()
    {
        InitializeComponent();
        ConfigureProfile();
        ApplyPreset();
        _ready = true;
        Loaded += (_, _) => LoadDashboard();
    }

    private void ConfigureProfile()
    {
        // Profiles that use jobs keep the default layout; other profiles collapse the job tabs and
        // get a company-level subtitle.
        if (BusinessProfileService.UsesJobs) return;
        DetailTabs.Visibility = Visibility.Collapsed;
        ProfitabilitySubtitle.Text = "Know what the business made, what it cost, and how revenue, COGS, expenses, and margin are trending.";
    }

    /// <summary>
    /// Returns the selected item's content, or the typed text when the selection is not a
    /// ComboBoxItem. ApplyPreset and SelectedPreset compare this string with fixed labels, so
    /// renaming the XAML items changes both of them.
    /// </summary>
    private static string SelectedText(ComboBox box)
        => box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? "" : box.Text;

    private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        ApplyPreset();
        LoadDashboard();
    }

    private void DateBox_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Under a named preset the dates are set by ApplyPreset and the preset handler loads once
        // itself, so only Custom mode reloads on a date edit.
        if (!_ready || SelectedText(PresetBox) != "Custom") return;
        LoadDashboard();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadDashboard();

    /// <summary>
    /// Sets the date range for the selected label. Last 12 Months starts one day after the same
    /// date a year back, so it spans one year inclusive of today. Custom keeps the user's dates and
    /// fills only empty pickers. Any other label, "YTD" included, falls to the default of January 1
    /// through today.
    /// </summary>
    private void ApplyPreset()
    {
        var today = DateTime.Today;
        switch (SelectedText(PresetBox))
        {
            case "Current Month":
                FromDateBox.SelectedDate = new(today.Year, today.Month, 1);
                ToDateBox.SelectedDate = today;
                break;
            case "Fiscal YTD":
                FromDateBox.SelectedDate = ProfitabilityDashboardService.ResolveFiscalYearStart(today);
                ToDateBox.SelectedDate = today;
                break;
            case "Last 12 Months":
                FromDateBox.SelectedDate = today.AddMonths(-12).AddDays(1);
                ToDateBox.SelectedDate = today;
                break;
            case "Previous Year":
                FromDateBox.SelectedDate = new(today.Year - 1, 1, 1);
                ToDateBox.SelectedDate = new(today.Year - 1, 12, 31);
                break;
            case "Custom":
                FromDateBox.SelectedDate ??= new(today.Year, 1, 1);
                ToDateBox.SelectedDate ??= today;
                break;
            default:
                FromDateBox.SelectedDate = new(today.Year, 1, 1);
                ToDateBox.SelectedDate = today;
                break;
        }
    }

    private void LoadDashboard()
    {
        try
        {
            // Empty pickers fall back to calendar year-to-date, the same range as the default
            // preset.
            DateTime from = FromDateBox.SelectedDate?.Date ?? new DateTime(DateTime.Today.Year, 1, 1);
            DateTime to = ToDateBox.SelectedDate?.Date ?? DateTime.Today;
            var preset = SelectedPreset();
            // The field is set before binding, so a binding failure still leaves this snapshot
            // available for resize redraws.
            _snapshot = ProfitabilityDashboardService.Build(from, to, preset);
            BindSnapshot(_snapshot);
            // Reached only after a successful build and bind, so failed loads are not audited.
            AuditService.Log("VIEW", "Report", "Profitability Dashboard", $"{from:yyyy-MM-dd} through {to:yyyy-MM-dd}");
        }
        catch (Exception ex)
        {
            // Any failure is shown as a warning, and the controls keep their previous values.
            MessageBox.Show(ex.Message, "Profitability", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Labels that match none of these, "Custom" included, map to Custom.
    /// </summary>
    private ProfitabilityPeriodPreset SelectedPreset() => SelectedText(PresetBox) switch
    {
        "Current Month" => ProfitabilityPeriodPreset.CurrentMonth,
        "YTD" => ProfitabilityPeriodPreset.Ytd,
        "Fiscal YTD" => ProfitabilityPeriodPreset.FiscalYtd,
        "Last 12 Months" => ProfitabilityPeriodPreset.Last12Months,
        "Previous Year" => ProfitabilityPeriodPreset.PreviousYear,
        _ => ProfitabilityPeriodPreset.Custom
    };

    private void BindSnapshot(ProfitabilityDashboardSnapshot s)
    {
        RevenueText.Text = s.Current.Revenue.ToString("C2"); DirectCostText.Text = s.Current.DirectCosts.ToString("C2");
        ExpenseText.Text = s.Current.OperatingExpenses.ToString("C2"); NetOtherText.Text = s.Current.NetOtherIncomeExpense.ToString("C2");
        ProfitText.Text = s.Current.NetProfit.ToString("C2"); MarginText.Text = $"{s.Current.NetMarginPercent:0.0}%"; GrossMarginText.Text = $"{s.Current.GrossMarginPercent:0.0}% gross margin";
        // The expense change is computed here from current minus previous, while the revenue and
        // profit changes come precomputed in the snapshot.
        RevenueChangeText.Text = ChangeText(s.RevenueChange, s.ComparisonLabel); ExpenseChangeText.Text = ChangeText(s.Current.OperatingExpenses - s.Previous.OperatingExpenses, s.ComparisonLabel); ProfitChangeText.Text = ChangeText(s.ProfitChange, s.ComparisonLabel);
        // Insights may hold fewer than three entries, and a missing entry shows as blank text.
        Insight1Text.Text = s.Insights.ElementAtOrDefault(0) ?? ""; Insight2Text.Text = s.Insights.ElementAtOrDefault(1) ?? ""; Insight3Text.Text = BusinessProfileService.UsesJobs ? s.Insights.ElementAtOrDefault(2) ?? "" : "Job-specific profitability is hidden because this business profile does not use Jobs.";
        TopJobsGrid.ItemsSource = s.Jobs.OrderByDescending(x => x.Profit).Take(10).ToList();
        AttentionThresholdText.Text = $"Losses or margins below {s.LowMarginAlertPercent:0.#}% · change in Settings → Accounting Settings";
        // Lists the jobs the service flags against the low-margin threshold, worst margin first
        // and, on ties, lowest profit first, capped at ten.
        AttentionJobsGrid.ItemsSource = s.Jobs.Where(x => ProfitabilityDashboardService.IsJobNeedingAttention(x, s.LowMarginAlertPercent)).OrderBy(x => x.MarginPercent).ThenBy(x => x.Profit).Take(10).ToList();
        CustomerGrid.ItemsSource = s.Customers.OrderByDescending(x => x.Profit).ToList();
        StatusText.Text = BusinessProfileService.UsesJobs
            ? $"{s.From:MM/dd/yyyy} through {s.To:MM/dd/yyyy} · GL-derived company profitability · {s.Jobs.Count:N0} job{(s.Jobs.Count == 1 ? "" : "s")} with posted activity"
            : $"{s.From:MM/dd/yyyy} through {s.To:MM/dd/yyyy} · GL-derived company profitability · company-level view";
        DrawCharts();
    }

    /// <summary>
    /// The sign is written out and the magnitude is formatted separately, so in a dollar culture
    /// -1234.4 with suffix "vs prior" becomes "-$1,234 vs prior". Zero gets "+".
    /// </summary>
    private static string ChangeText(double change, string suffix) => (change >= 0 ? "+" : "-") + Math.Abs(change).ToString("C0") + " " + suffix;

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Resizes before the first load are ignored because there is nothing to draw yet.
        if (_snapshot is not null) DrawCharts();
    }

    private void DrawCharts()
    {
        if (_snapshot is null) return;
        DrawProfitTrend(_snapshot.MonthlyTrend);
        DrawRevenueExpenses(_snapshot.MonthlyTrend);
        DrawMarginGauge(_snapshot.Current.NetMarginPercent);
    }

    private void DrawProfitTrend(IReadOnlyList<ProfitabilityMonthRow> rows)
    {
        var canvas = ProfitTrendCanvas; canvas.Children.Clear();
        // Minimum sizes let the chart draw at a usable size even before layout, when ActualWidth
        // and ActualHeight are still zero.
        double w = Math.Max(320, canvas.ActualWidth), h = Math.Max(200, canvas.ActualHeight), left = 18, right = 12, top = 16, bottom = 34;
        double plotW = w - left - right, plotH = h - top - bottom;
        if (rows.Count == 0 || plotW <= 10 || plotH <= 10) return;
        var profits = rows.Select(x => x.NetProfit).ToList();
        // Zero is always inside the range, so the zero line stays on the plot even when every
        // month is a profit or every month is a loss.
        double min = Math.Min(0, profits.Min()), max = Math.Max(0, profits.Max());
        // Maps max to the top edge and min to the bottom edge. The local function reads min and
        // max when it is called, so the reset on the next line still applies to it.
        double Y(double value) => top + ((max - value) / (max - min)) * plotH;
        // With equal profits, for example all zero, max minus min would be zero and Y would divide
        // by zero. The range becomes -1..1, which puts Y(0) at top + plotH / 2.
        if (Math.Abs(max - min) < 0.005) { max = 1; min = -1; }
        double zero = Y(0);
        canvas.Children.Add(new Line { X1 = left, X2 = w - right, Y1 = zero, Y2 = zero, Stroke = _grid, StrokeThickness = 1 });
        var line = new Polyline { Stroke = _gold, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round };
        for (int i = 0; i < rows.Count; i++)
        {
            // Points are spread evenly from left to left + plotW; for example, 12 rows with plotW
            // 290 are about 26.4 apart. A single row is centered.
            double x = left + (rows.Count == 1 ? plotW / 2 : i * plotW / (rows.Count - 1));
            double y = Y(rows[i].NetProfit);
            line.Points.Add(new System.Windows.Point(x, y));
            var dot = new Ellipse { Width = 7, Height = 7, Fill = _gold, ToolTip = $"{rows[i].Month:MMMM yyyy}: {rows[i].NetProfit:C2}" };
            Canvas.SetLeft(dot, x - 3.5); Canvas.SetTop(dot, y - 3.5); canvas.Children.Add(dot);
            // Labels go on every other month plus the last month, to limit overlap on narrow
            // canvases.
            if (i % 2 == 0 || i == rows.Count - 1)
            {
                var label = new TextBlock { Text = rows[i].Label, Foreground = _muted, FontSize = 10 };
                Canvas.SetLeft(label, Math.Max(0, x - 13)); Canvas.SetTop(label, h - 24); canvas.Children.Add(label);
            }
        }
        // Inserted at index 0 so the polyline renders beneath the dots and the zero line, which
        // keeps the dot tooltips on top.
        canvas.Children.Insert(0, line);
    }

    private void DrawRevenueExpenses(IReadOnlyList<ProfitabilityMonthRow> rows)
    {
        var canvas = RevenueExpenseCanvas; canvas.Children.Clear();
        const double left = 10, right = 8, top = 20, bottom = 38;
        double w = Math.Max(300, canvas.ActualWidth), h = Math.Max(200, canvas.ActualHeight);
        double plotW = w - left - right, plotH = h - top - bottom; if (rows.Count == 0 || plotW <= 10 || plotH <= 10) return;
        // Revenue and expense values share one axis range, and bars for negative values extend
        // below the zero line.
        var axis = ProfitabilityVisualizationService.ResolveSignedAxisRange(rows.SelectMany(x => new[] { x.Revenue, x.Expenses }));
        double Y(double value) => top + ((axis.Max - value) / (axis.Max - axis.Min)) * plotH;
        double zero = Y(0);
        canvas.Children.Add(new Line { X1 = left, X2 = w - right, Y1 = zero, Y2 = zero, Stroke = _grid, StrokeThickness = 1 });
        // Each month gets an equal slot, and bar width is 28% of the slot clamped to 3..14. For
        // example, plotW 282 over 12 rows gives a slot of 23.5 and bars about 6.6 wide.
        double group = plotW / rows.Count, bar = Math.Max(3, Math.Min(14, group * .28));
        for (int i = 0; i < rows.Count; i++)
        {
            double center = left + group * i + group / 2;
            // The revenue bar sits left of the slot center and the expense bar right of it, with a
            // 2-pixel gap between them.
            AddSignedBar(canvas, center - bar - 1, bar, rows[i].Revenue, zero, Y(rows[i].Revenue), _gold, $"{rows[i].Month:MMMM yyyy} Revenue: {rows[i].Revenue:C2}");
            AddSignedBar(canvas, center + 1, bar, rows[i].Expenses, zero, Y(rows[i].Expenses), _blue, $"{rows[i].Month:MMMM yyyy} Expenses: {rows[i].Expenses:C2}");
            if (i % 2 == 0 || i == rows.Count - 1)
            {
                var label = new TextBlock { Text = rows[i].Label, Foreground = _muted, FontSize = 10 };
                Canvas.SetLeft(label, Math.Max(0, center - 13)); Canvas.SetTop(label, h - 24); canvas.Children.Add(label);
            }
        }
        var legendRevenue = new TextBlock { Text = "■ Revenue", Foreground = _gold, FontSize = 10 };
        var legendExpense = new TextBlock { Text = "■ Expenses", Foreground = _blue, FontSize = 10 };
        Canvas.SetLeft(legendRevenue, 10); Canvas.SetTop(legendRevenue, 0); canvas.Children.Add(legendRevenue);
        Canvas.SetLeft(legendExpense, 78); Canvas.SetTop(legendExpense, 0); canvas.Children.Add(legendExpense);
    }

    private static void AddSignedBar(Canvas canvas, double x, double width, double value, double zeroY, double valueY, Brush fill, string toolTip)
    {
        // The top is the higher of the zero and value positions, so positive bars rise from the
        // zero line and negative ones hang below it. The 1-pixel minimum keeps zero values
        // visible.
        double y = Math.Min(zeroY, valueY), height = Math.Max(1, Math.Abs(zeroY - valueY));
        var bar = new System.Windows.Shapes.Rectangle { Width = width, Height = height, Fill = fill, ToolTip = toolTip };
        Canvas.SetLeft(bar, x); Canvas.SetTop(bar, y); canvas.Children.Add(bar);
    }

    private void DrawMarginGauge(double margin)
    {
        var canvas = MarginGaugeCanvas; canvas.Children.Clear();
        double w = Math.Max(220, canvas.ActualWidth), h = Math.Max(200, canvas.ActualHeight);
        // The radius is 31% of the shorter side, capped at 72.
        double radius = Math.Min(72, Math.Min(w, h) * .31);
        var center = new System.Windows.Point(w / 2, h / 2 - 4);
        var ring = new Ellipse { Width = radius * 2, Height = radius * 2, Stroke = _grid, StrokeThickness = 15 };
        Canvas.SetLeft(ring, center.X - radius); Canvas.SetTop(ring, center.Y - radius); canvas.Children.Add(ring);
        var gauge = ProfitabilityVisualizationService.ResolveMarginGauge(margin);
        var stroke = gauge.IsLoss ? _loss : _gold;
        var sweep = gauge.IsLoss ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
        DrawGaugeArc(canvas, center, radius, gauge.PrimaryPercent, stroke, 15, sweep);
        // A thinner arc just outside the main ring shows the part of the margin beyond the primary
        // sweep, when there is any.
        if (gauge.ExcessPercent > 0.001)
            DrawGaugeArc(canvas, center, radius + 13, gauge.ExcessPercent, stroke, 6, sweep);
        var text = new TextBlock { Text = $"{margin:0.0}%", Foreground = gauge.IsLoss ? _loss : Brushes.White, FontSize = 28, FontWeight = FontWeights.Bold };
        // Measuring with unbounded space fills DesiredSize so the text can be centered on the
        // gauge.
        text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(text, center.X - text.DesiredSize.Width / 2); Canvas.SetTop(text, center.Y - text.DesiredSize.Height / 2 - 2); canvas.Children.Add(text);
        var label = new TextBlock { Text = gauge.Caption, Foreground = gauge.IsLoss ? _loss : _muted, FontSize = 11 };
        label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, center.X - label.DesiredSize.Width / 2); Canvas.SetTop(label, center.Y + 45); canvas.Children.Add(label);
    }

    /// <summary>
    /// Draws an arc covering the given percent of a full circle, starting at twelve o'clock.
    /// Near-complete values are drawn as an ellipse because an arc whose start and end points
    /// coincide renders nothing.
    /// </summary>
    private static void DrawGaugeArc(Canvas canvas, System.Windows.Point center, double radius, double percent, Brush stroke, double thickness, SweepDirection direction)
    {
        if (percent <= 0.001) return;
        if (percent >= 99.999)
        {
            var complete = new Ellipse { Width = radius * 2, Height = radius * 2, Stroke = stroke, StrokeThickness = thickness };
            Canvas.SetLeft(complete, center.X - radius); Canvas.SetTop(complete, center.Y - radius);
            canvas.Children.Add(complete);
            return;
        }

        int sweepDirection = direction == SweepDirection.Clockwise ? 1 : -1;
        var start = PointOnCircle(center, radius, -90);
        // For example, 25% clockwise ends at -90 + 90 = 0 degrees, the three o'clock point, and
        // 25% counterclockwise ends at -180 degrees, the nine o'clock point.
        var end = PointOnCircle(center, radius, -90 + sweepDirection * 360 * percent / 100d);
        var figure = new System.Windows.Media.PathFigure { StartPoint = start, IsClosed = false };
        // Two arcs join the same pair of points, so IsLargeArc selects the longer one once the
        // sweep passes 50%.
        figure.Segments.Add(new System.Windows.Media.ArcSegment { Point = end, Size = new System.Windows.Size(radius, radius), SweepDirection = direction, IsLargeArc = percent > 50 });
        var geometry = new System.Windows.Media.PathGeometry();
        geometry.Figures.Add(figure);
        canvas.Children.Add(new System.Windows.Shapes.Path { Data = geometry, Stroke = stroke, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
    }

    private static System.Windows.Point PointOnCircle(System.Windows.Point center, double radius, double angleDegrees)
    {
        // Screen y grows downward, so -90 degrees is the top of the circle and larger angles move
        // clockwise on screen.
        double radians = angleDegrees * Math.PI / 180.0;
        return new(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }
}
