/*
 * Builds an accounting dashboard user control: Load reads navigation permissions, fills the
 * balance cards, then the restaurant flash panel, action-center counts, a ranked work queue and a
 * health score with one focus suggestion. Figures come from keyed read queries and services, and
 * each section is gated by the same permission checks that hide its cards, so hidden sections show
 * zeros or placeholders instead of data. The work queue is an observable collection bound once to
 * the grid and refilled in place on every refresh. Click handlers either open an explanation
 * dialog or ask the hosting main window to navigate to a named target.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Backing list for the work grid; it is bound once in the constructor and then only cleared
    /// and refilled, so the grid tracks changes without rebinding.
    /// </summary>
    private readonly ObservableCollection<ActionQueueRow> _workQueue = new();
    /// <summary>
    /// Navigation key used by the focus button; LoadHealthAndToday resets it on every load, and
    /// "Dashboard" is the value when nothing needs attention.
    /// </summary>
    private string _focusTarget = "Dashboard";

    public DashboardView()
    {
        InitializeComponent();
        // Binding happens before Load so that rows added during the first load reach the grid
        // through collection change notifications.
        WorkGrid.ItemsSource = _workQueue;
        // The first load runs synchronously inside the constructor, so every query finishes before
        // the view can be shown.
        Load();
    }

    /// <summary>
    /// "C2" follows the current culture, so the currency symbol and separators come from the user's
    /// regional settings.
    /// </summary>
    private static string Money(double value) => value.ToString("C2");

    private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => Load();

    /// <summary>
    /// Refreshes every section in place; the order matters because LoadHealthAndToday falls back to
    /// the first work-queue row, which only exists once LoadWorkQueue has run.
    /// </summary>
    private void Load()
    {
        var canSettings = PermissionService.CanNavigate("Settings");
        var canBanking = PermissionService.CanNavigate("Banking");
        var canSales = PermissionService.CanNavigate("Sales");
        var canPurchases = PermissionService.CanNavigate("Purchases");
        var canReports = PermissionService.CanNavigate("Reports");
        // The banner needs all three conditions: Settings permission, legacy data present and
        // migration not yet completed.
        var legacyPending = canSettings && LegacyImportService.LegacyDataExists && !LegacyImportService.MigrationCompleted;
        LegacyBanner.Visibility = legacyPending ? Visibility.Visible : Visibility.Collapsed;
        CashCard.Visibility = canBanking ? Visibility.Visible : Visibility.Collapsed;
        ArCard.Visibility = canSales ? Visibility.Visible : Visibility.Collapsed;
        ApCard.Visibility = canPurchases ? Visibility.Visible : Visibility.Collapsed;
        RevenueCard.Visibility = canReports ? Visibility.Visible : Visibility.Collapsed;
        NetCard.Visibility = canReports ? Visibility.Visible : Visibility.Collapsed; /* Net Income card shares Reports gate */
        if (canBanking)
        {
            // The card shows the sum of three account balances, each read by its own scalar query;
            // with no rows each balance counts as zero.
            CashText.Text = Money(Balance("1010") + Balance("1020") + Balance("1030"));
        }

        if (canSales)
        {
            ArText.Text = Money(Balance("1100"));
        }

        if (canPurchases)
        {
            // The raw balance is negated before display, so a raw value of -500 shows as $500.00;
            // Balance, used for the other cards, returns the raw value unchanged.
            var ap = -RawBalance("2010");
            ApText.Text = Money(ap);
        }

        if (canReports)
        {
            // The year is formatted with the invariant culture so the start bound always has the
            // yyyy-01-01 form, whatever the regional settings.
            var start = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture) + "-01-01";
            // Income and expense are summed separately over account types, with creditNormal
            // passed through to the command builder, and net income is their difference.
            var income = YtdByTypes(start, new[] { "Revenue", "Other Income" }, creditNormal: true);
            var expense = YtdByTypes(start, new[] { "COGS", "Expense", "Other Expense" }, creditNormal: false);
            RevenueText.Text = Money(income);
            NetText.Text = Money(income - expense);
        }

        LoadRestaurantFlash(canReports);
        LoadActionCenter();
        LoadWorkQueue();
        LoadHealthAndToday();
    }

    private void LoadRestaurantFlash(bool canReports)
    {
        // The exact profile string must match; any other profile hides the panel and skips every
        // restaurant query.
        var restaurant = BusinessProfileService.Current == "Restaurant / Food Service";
        RestaurantFlashPanel.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
        if (!restaurant)
        {
            return;
        }

        RestaurantFlashDateText.Text = DateTime.Today.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        // In the custom format "MMM 1" the 1 is a literal character, so the scope reads as the
        // month abbreviation, 1, a dash, then the same month and today's day number.
        RestaurantFlashScopeText.Text = $"{DateTime.Today:MMM 1}–{DateTime.Today:MMM d}";
        // Without Reports permission the panel stays visible but every figure is replaced by
        // placeholders, so no restaurant amount is loaded.
        if (!canReports)
        {
            RestaurantFlashSubtitleText.Text = "Reports permission is required to view restaurant sales and cost metrics.";
            SetRestaurantFlashRestricted();
            RestaurantFlashNoteText.Text = "Restaurant Daily Flash respects the same financial-report permission boundary as IxvoLor reporting.";
            return;
        }

        try
        {
            // A single call yields both the today and month-to-date periods, and both are bound
            // from that one snapshot.
            var snapshot = RestaurantDailyFlashService.Load(DateTime.Today);
            RestaurantFlashSubtitleText.Text = "Today's operating picture from posted accounting and Employee Center time entries.";
            BindRestaurantPeriod(snapshot.Today, today: true);
            BindRestaurantPeriod(snapshot.MonthToDate, today: false);
            RestaurantFlashNoteText.Text = "Food + beverage cost uses Restaurant COGS 5010–5020; direct labor uses 5030. Sales use posted Revenue. Hours come from Employee Center time entries.";
        }
        catch (Exception ex)
        {
            // Any failure while loading or binding leaves the panel in an unavailable state and
            // shows the exception message as the note.
            RestaurantFlashSubtitleText.Text = "Restaurant Daily Flash could not be calculated.";
            SetRestaurantFlashUnavailable();
            RestaurantFlashNoteText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Formats one period into either the today or the month-to-date text blocks; the shared values
    /// are formatted once, and sales per labor hour (today) and waste (month to date) are the only
    /// fields specific to one side.
    /// </summary>
    private void BindRestaurantPeriod(RestaurantFlashPeriod period, bool today)
    {
        var sales = period.NetSales.ToString("C2", CultureInfo.CurrentCulture);
        // Percent values are formatted as numbers with "%" appended, so they must already be in
        // percent units: 28.456 becomes "28.5%" in a culture that uses a dot.
        var foodPct = period.FoodBeverageCostPercent.ToString("N1", CultureInfo.CurrentCulture) + "%";
        var foodDollars = period.FoodBeverageCost.ToString("C2", CultureInfo.CurrentCulture);
        var laborPct = period.LaborCostPercent.ToString("N1", CultureInfo.CurrentCulture) + "%";
        var laborDollars = period.DirectLabor.ToString("C2", CultureInfo.CurrentCulture) + " posted";
        var primePct = period.PrimeCostPercent.ToString("N1", CultureInfo.CurrentCulture) + "%";
        var primeDollars = period.PrimeCost.ToString("C2", CultureInfo.CurrentCulture);
        var hours = period.LaborHours.ToString("N1", CultureInfo.CurrentCulture);
        if (today)
        {
            RestaurantTodaySalesText.Text = sales;
            RestaurantTodayFoodCostPercentText.Text = foodPct;
            RestaurantTodayFoodCostText.Text = foodDollars;
            RestaurantTodayLaborPercentText.Text = laborPct;
            RestaurantTodayLaborText.Text = laborDollars;
            RestaurantTodayPrimeCostPercentText.Text = primePct;
            RestaurantTodayPrimeCostText.Text = primeDollars;
            RestaurantTodaySalesPerLaborHourText.Text = period.SalesPerLaborHour.ToString("C2", CultureInfo.CurrentCulture);
            RestaurantTodayHoursText.Text = hours + " labor hours";
        }
        else
        {
            RestaurantMtdSalesText.Text = sales;
            RestaurantMtdFoodCostPercentText.Text = foodPct;
            RestaurantMtdFoodCostText.Text = foodDollars;
            RestaurantMtdLaborPercentText.Text = laborPct;
            RestaurantMtdLaborText.Text = laborDollars;
            RestaurantMtdPrimeCostPercentText.Text = primePct;
            RestaurantMtdPrimeCostText.Text = primeDollars;
            RestaurantMtdWasteText.Text = period.Waste.ToString("C2", CultureInfo.CurrentCulture);
            RestaurantMtdHoursText.Text = hours + " labor hours MTD";
        }
    }

    /// <summary>
    /// Headline figures show "Restricted", while the secondary dollar and hours lines are blanked
    /// so no partial amounts from an earlier load remain.
    /// </summary>
    private void SetRestaurantFlashRestricted()
    {
        foreach (var text in new[]
        {
            RestaurantTodaySalesText,
            RestaurantTodayFoodCostPercentText,
            RestaurantTodayLaborPercentText,
            RestaurantTodayPrimeCostPercentText,
            RestaurantTodaySalesPerLaborHourText,
            RestaurantMtdSalesText,
            RestaurantMtdFoodCostPercentText,
            RestaurantMtdLaborPercentText,
            RestaurantMtdPrimeCostPercentText,
            RestaurantMtdWasteText
        })
        {
            text.Text = "Restricted";
        }

        // A chained assignment evaluates right to left, so every listed text block receives the
        // same empty string.
        RestaurantTodayFoodCostText.Text = RestaurantTodayLaborText.Text = RestaurantTodayPrimeCostText.Text = RestaurantTodayHoursText.Text =
            RestaurantMtdFoodCostText.Text = RestaurantMtdLaborText.Text = RestaurantMtdPrimeCostText.Text = RestaurantMtdHoursText.Text = "";
    }

    /// <summary>
    /// Mirrors SetRestaurantFlashRestricted but uses a dash, which tells a calculation failure
    /// apart from a permission block.
    /// </summary>
    private void SetRestaurantFlashUnavailable()
    {
        foreach (var text in new[]
        {
            RestaurantTodaySalesText,
            RestaurantTodayFoodCostPercentText,
            RestaurantTodayLaborPercentText,
            RestaurantTodayPrimeCostPercentText,
            RestaurantTodaySalesPerLaborHourText,
            RestaurantMtdSalesText,
            RestaurantMtdFoodCostPercentText,
            RestaurantMtdLaborPercentText,
            RestaurantMtdPrimeCostPercentText,
            RestaurantMtdWasteText
        })
        {
            text.Text = "—";
        }

        RestaurantTodayFoodCostText.Text = RestaurantTodayLaborText.Text = RestaurantTodayPrimeCostText.Text = RestaurantTodayHoursText.Text =
            RestaurantMtdFoodCostText.Text = RestaurantMtdLaborText.Text = RestaurantMtdPrimeCostText.Text = RestaurantMtdHoursText.Text = "";
    }
    private void LoadHealthAndToday()
    {
        // Each permission is passed by position, so the argument order here must match Analyze's
        // parameter order.
        var health = BusinessHealthService.Analyze(
            PermissionService.CanNavigate("Sales"),
            PermissionService.CanNavigate("Purchases"),
            PermissionService.CanNavigate("Jobs"),
            PermissionService.CanNavigate("Inventory"),
            PermissionService.CanNavigate("Controls"),
            PermissionService.CanNavigate("Settings"));
        // The score is formatted with the invariant culture, so it never picks up regional digit
        // grouping.
        HealthScoreText.Text = health.Score.ToString(CultureInfo.InvariantCulture);
        HealthRatingText.Text = health.Rating;
        HealthSummaryText.Text = health.Summary;
        HealthGrid.ItemsSource = health.Issues;
        // With no issues the grid is swapped for the clean-state panel, and the help text changes
        // to match.
        var clean = health.Issues.Count == 0;
        HealthGrid.Visibility = clean ? Visibility.Collapsed : Visibility.Visible;
        HealthCleanState.Visibility = clean ? Visibility.Visible : Visibility.Collapsed;
        HealthHelpText.Text = clean
            ? "Every visible health check passed — no hidden deductions."
            : "Double-click an item to go fix it. Every deduction is shown — no mystery score.";

        // The focus card prefers the first health issue in the order Analyze returns, then the top
        // work-queue row, then a caught-up message.
        var first = health.Issues.FirstOrDefault();
        if (first != null)
        {
            FocusTitleText.Text = first.Title;
            FocusDetailText.Text = first.Detail;
            FocusActionButton.Content = first.ActionText.ToUpperInvariant();
            FocusActionButton.Visibility = Visibility.Visible;
            _focusTarget = first.Target;
        }
        else if (_workQueue.FirstOrDefault() is { } queueRow)
        {
            FocusTitleText.Text = queueRow.NextStep;
            // Blank name or amount parts are left out along with their separator: a Quote row Q-12
            // with no name and $50.00 reads "Quote Q-12 · $50.00".
            FocusDetailText.Text = $"{queueRow.Category} {queueRow.Record}" + (string.IsNullOrWhiteSpace(queueRow.Name) ? "" : $" · {queueRow.Name}") + (string.IsNullOrWhiteSpace(queueRow.AmountText) ? "" : $" · {queueRow.AmountText}");
            FocusActionButton.Content = "OPEN";
            FocusActionButton.Visibility = Visibility.Visible;
            _focusTarget = queueRow.Target;
        }
        else
        {
            FocusTitleText.Text = "You're caught up";
            FocusDetailText.Text = "IxvoLor doesn't see anything urgent right now. Keep working normally and refresh when you want a new check.";
            FocusActionButton.Visibility = Visibility.Collapsed;
            _focusTarget = "Dashboard";
        }
    }

    /// <summary>
    /// Does nothing when no row is selected, for example a double-click on a header.
    /// </summary>
    private void HealthGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (HealthGrid.SelectedItem is BusinessHealthIssue issue)
        {
            Navigate(issue.Target);
        }
    }

    /// <summary>
    /// Navigates to whichever target the last load chose for the focus card.
    /// </summary>
    private void FocusAction_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(_focusTarget);
    private void CashCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Explain(FinancialExplanationService.Cash());
    private void ArCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Explain(FinancialExplanationService.AccountsReceivable());
    private void ApCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Explain(FinancialExplanationService.AccountsPayable());
    private void RevenueCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Explain(FinancialExplanationService.Revenue());
    private void NetCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Explain(FinancialExplanationService.NetIncome());

    /// <summary>
    /// Shows the explanation modally; ShowDialog blocks until the dialog closes.
    /// </summary>
    private void Explain(FinancialExplanation explanation)
    {
        var window = new ExplainNumberWindow(explanation);
        var owner = System.Windows.Window.GetWindow(this);
        // The owner is set only when the control sits in a window, so the dialog is still shown
        // when no host window is found.
        if (owner != null)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
    }

    /// <summary>
    /// Card visibility and the queries behind each card use the same gates, so a hidden card's
    /// texts hold zero instead of stale or unpermitted counts.
    /// </summary>
    private void LoadActionCenter()
    {
        // The invariant yyyy-MM-dd form is what each $today parameter receives.
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var canJobs = PermissionService.CanNavigate("Jobs");
        var canSales = PermissionService.CanNavigate("Sales");
        var canPurchases = PermissionService.CanNavigate("Purchases");
        var canInventory = PermissionService.CanNavigate("Inventory");
        ReadyToBillCard.Visibility = BusinessProfileService.UsesJobs && canJobs ? Visibility.Visible : Visibility.Collapsed;
        OverdueArCard.Visibility = canSales ? Visibility.Visible : Visibility.Collapsed;
        BillsDueCard.Visibility = canPurchases ? Visibility.Visible : Visibility.Collapsed;
        LowInventoryCard.Visibility = BusinessProfileService.Current == "General Business" && canInventory ? Visibility.Visible : Visibility.Collapsed;
        QuoteFollowUpCard.Visibility = canSales ? Visibility.Visible : Visibility.Collapsed;
        DraftsCard.Visibility = canSales || canPurchases || canJobs ? Visibility.Visible : Visibility.Collapsed;

        var readyCount = 0;
        if (BusinessProfileService.UsesJobs && canJobs)
        {
            // A null scalar result counts as zero.
            readyCount = Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S01") ?? 0);
        }

        ReadyToBillCountText.Text = readyCount.ToString("N0");
        // The plural suffix depends on the count: 1 gives "1 completed job", 3 gives "3 completed
        // jobs".
        ReadyToBillDetailText.Text = $"{readyCount:N0} completed job{(readyCount == 1 ? "" : "s")} without an invoice";

        // Count and amount come from separate scalar queries that both receive the same $today
        // value.
        int overdueArCount = 0; double overdueArAmount = 0;
        if (canSales)
        {
            overdueArCount = Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S02", ("$today", today)) ?? 0);
            overdueArAmount = Convert.ToDouble(ViewReadQueryService.Scalar("DashboardView.xaml.S03", ("$today", today)) ?? 0d);
        }

        OverdueArCountText.Text = overdueArCount.ToString("N0");
        OverdueArDetailText.Text = $"{overdueArAmount:C2} overdue";

        int dueBills = 0; double dueBillsAmount = 0;
        if (canPurchases)
        {
            dueBills = Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S04", ("$today", today)) ?? 0);
            dueBillsAmount = Convert.ToDouble(ViewReadQueryService.Scalar("DashboardView.xaml.S05", ("$today", today)) ?? 0d);
        }

        BillsDueCountText.Text = dueBills.ToString("N0");
        BillsDueDetailText.Text = $"{dueBillsAmount:C2} due soon";

        var low = 0;
        if (BusinessProfileService.Current == "General Business" && canInventory)
        {
            low = Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S06") ?? 0);
        }

        LowInventoryCountText.Text = low.ToString("N0");

        var followups = 0;
        if (canSales)
        {
            followups = Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S07", ("$today", today)) ?? 0);
        }

        QuoteFollowUpCountText.Text = followups.ToString("N0");

        var quoteDrafts = canSales
            ? Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S08") ?? 0)
            : 0;
        var invoiceBillDrafts = canPurchases
            ? Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S09") ?? 0)
            : 0;
        // Estimate drafts count only for the two listed profiles with Jobs permission, the same
        // gate LoadWorkQueue uses for estimate draft rows.
        var estimateDrafts = canJobs && (BusinessProfileService.Current == "Construction & Trades" || BusinessProfileService.Current == "Cleaning / Janitorial")
            ? Convert.ToInt32(ViewReadQueryService.Scalar("DashboardView.xaml.S10") ?? 0)
            : 0;
        // The drafts card shows the sum of the three draft counts, each already zero when its
        // permission or profile gate fails.
        DraftCountText.Text = (quoteDrafts + invoiceBillDrafts + estimateDrafts).ToString("N0");
    }

    private void LoadWorkQueue()
    {
        // Clearing first stops a refresh from appending duplicates to the rows of the previous
        // load.
        _workQueue.Clear();
        var rows = new List<ActionQueueRow>();
        var today = DateTime.Today;
        var canSales = PermissionService.CanNavigate("Sales");
        var canPurchases = PermissionService.CanNavigate("Purchases");
        var canJobs = PermissionService.CanNavigate("Jobs");
        var canInventory = PermissionService.CanNavigate("Inventory");

        if (canSales)
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q01");
            query.Parameters.AddWithValue("$today", today.ToString("yyyy-MM-dd"));
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                // When parsing fails, due stays at its default value, and the row shows the raw
                // stored text instead of a formatted date.
                DateTime.TryParse(reader.GetString(1), out var due);
                rows.Add(new ActionQueueRow(1, "Overdue", "A/R Invoice", reader.GetString(0), due == default ? reader.GetString(1) : due.ToString("MM/dd/yyyy"), reader.GetString(2), reader.GetDouble(3).ToString("C2"), "Collect payment / follow up", "Sales", due));
            }
        }

        if (canPurchases)
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q02");
            query.Parameters.AddWithValue("$today", today.ToString("yyyy-MM-dd"));
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                DateTime.TryParse(reader.GetString(1), out var due);
                // A bill counts as overdue only when its date parses and falls before today; an
                // unparsable date shows as "Due soon".
                var priority = due != default && due.Date < today ? 1 : 2;
                // A blank bill number is shown as "(no bill #)" so the record column never appears
                // empty.
                rows.Add(new ActionQueueRow(priority, priority == 1 ? "Overdue" : "Due soon", "Vendor Bill", string.IsNullOrWhiteSpace(reader.GetString(0)) ? "(no bill #)" : reader.GetString(0), due == default ? reader.GetString(1) : due.ToString("MM/dd/yyyy"), reader.GetString(2), reader.GetDouble(3).ToString("C2"), "Review / pay bill", "Purchases", due));
            }
        }

        if (canJobs && BusinessProfileService.UsesJobs)
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q03");
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                DateTime.TryParse(reader.GetString(1), out var closed);
                // Completed job rows carry no amount and use the parsed closing date only for
                // sorting.
                rows.Add(new ActionQueueRow(2, "Ready", "Completed Job", reader.GetString(0), closed == default ? reader.GetString(1) : closed.ToString("MM/dd/yyyy"), reader.GetString(2), "", "Create invoice", "Jobs", closed));
            }
        }

        if (canSales)
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q04");
            query.Parameters.AddWithValue("$today", today.ToString("yyyy-MM-dd"));
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                DateTime.TryParse(reader.GetString(1), out var expiration);
                rows.Add(new ActionQueueRow(3, "Follow up", "Quote", reader.GetString(0), expiration == default ? reader.GetString(1) : expiration.ToString("MM/dd/yyyy"), reader.GetString(2), reader.GetDouble(3).ToString("C2"), "Contact customer / convert when accepted", "Sales", expiration));
            }
        }

        if (canInventory && BusinessProfileService.Current == "General Business")
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q05");
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                // Inventory rows have no date column, so DateText is empty and today's date serves
                // as the sort date.
                rows.Add(new ActionQueueRow(3, "Low stock", "Inventory", reader.GetString(0), "", reader.GetString(1), $"{reader.GetDouble(2):N2} on hand", $"Reorder point {reader.GetDouble(3):N2}", "Inventory", today));
            }
        }

        if (canSales)
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q06");
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                DateTime.TryParse(reader.GetString(1), out var invoice);
                rows.Add(new ActionQueueRow(4, "Draft", "Invoice Draft", reader.GetString(0), invoice == default ? reader.GetString(1) : invoice.ToString("MM/dd/yyyy"), reader.GetString(2), reader.GetDouble(3).ToString("C2"), "Finish / post invoice", "Sales", invoice));
            }
        }

        if (canPurchases)
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q07");
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                DateTime.TryParse(reader.GetString(1), out var bill);
                rows.Add(new ActionQueueRow(4, "Draft", "Bill Draft", string.IsNullOrWhiteSpace(reader.GetString(0)) ? "(no bill #)" : reader.GetString(0), bill == default ? reader.GetString(1) : bill.ToString("MM/dd/yyyy"), reader.GetString(2), reader.GetDouble(3).ToString("C2"), "Finish / post bill", "Purchases", bill));
            }
        }

        if (canJobs && (BusinessProfileService.Current == "Construction & Trades" || BusinessProfileService.Current == "Cleaning / Janitorial"))
        {
            using var query = ViewReadQueryService.Create("DashboardView.xaml.Q08");
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                DateTime.TryParse(reader.GetString(1), out var estimate);
                rows.Add(new ActionQueueRow(4, "Draft", "Estimate Draft", reader.GetString(0), estimate == default ? reader.GetString(1) : estimate.ToString("MM/dd/yyyy"), reader.GetString(2), reader.GetDouble(3).ToString("C2"), "Finish estimate / create quote", "Estimator", estimate));
            }
        }

        // Sorts by priority; within priorities 1 and 2 the oldest date comes first, while within 3
        // and 4 the newest comes first, because the unused key is a constant. Unparsed dates equal
        // MinValue, so they lead priorities 1 and 2 and trail 3 and 4. At most 30 rows are kept.
        foreach (var row in rows.OrderBy(x => x.Priority).ThenBy(x => x.Priority <= 2 ? x.SortDate : DateTime.MaxValue).ThenByDescending(x => x.Priority > 2 ? x.SortDate : DateTime.MinValue).Take(30))
        {
            _workQueue.Add(row);
        }

        // The summary counts only the rows kept, so it never exceeds 30.
        WorkQueueSummaryText.Text = $"{_workQueue.Count:N0} item{(_workQueue.Count == 1 ? "" : "s")} needing attention";
    }

    private void WorkGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (WorkGrid.SelectedItem is ActionQueueRow row)
        {
            Navigate(row.Target);
        }
    }

    private void ReadyToBill_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Navigate("Jobs");
    private void OverdueAr_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Navigate("Sales");
    private void BillsDue_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Navigate("Purchases");
    private void LowInventory_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Navigate("Inventory");
    private void QuoteFollowUp_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => Navigate("Sales");
    private void Drafts_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opens the target of the first draft row in the sorted queue; when truncation to 30 rows
        // or missing permissions leave no draft, it falls back to Sales.
        var draft = _workQueue.FirstOrDefault(x => x.Priority == 4);
        Navigate(draft?.Target ?? "Sales");
    }

    /// <summary>
    /// Navigation only happens when the hosting window is the main window; otherwise the request is
    /// ignored.
    /// </summary>
    private void Navigate(string target)
    {
        if (Window.GetWindow(this) is MainWindow mainWindow)
        {
            mainWindow.NavigateFromChild(target);
        }
    }

    /// <summary>
    /// Reads one account balance through a scalar query keyed by the $g parameter, returning zero
    /// on a null result.
    /// </summary>
    private static double RawBalance(string gl) => Convert.ToDouble(ViewReadQueryService.Scalar("DashboardView.xaml.S11", ("$g", gl)) ?? 0);

    private static double Balance(string gl) => RawBalance(gl);

    /// <summary>
    /// The command builder is given the type count, and one $t parameter is added per type in
    /// order, so two types bind $t0 and $t1 alongside $start.
    /// </summary>
    private static double YtdByTypes(string start, string[] types, bool creditNormal)
    {
        using var cmd = ViewReadQueryService.CreateDashboardTypeSum(creditNormal, types.Length);
        cmd.Parameters.AddWithValue("$start", start);
        for (var i = 0; i < types.Length; i++)
        {
            cmd.Parameters.AddWithValue("$t" + i, types[i]);
        }

        return Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// One work-queue row: Priority runs from 1 (overdue) to 4 (drafts), SortDate is used only for
    /// ordering, and Target is the navigation key passed to the main window.
    /// </summary>
    private sealed record ActionQueueRow(
        int Priority,
        string PriorityLabel,
        string Category,
        string Record,
        string DateText,
        string Name,
        string AmountText,
        string NextStep,
        string Target,
        DateTime SortDate);
}
