/*
 * Shows fixed assets and debt records in grids, with search and category filtering, headline
 * totals, and a loan amortization schedule that combines posted payments with projected ones. The
 * constructor binds the grids to in-memory collections, fills the category filter and calls
 * LoadAll. LoadAll reads assets and debts through named queries, refreshes the totals, and
 * resynchronises the debt selection while _loading is set; it then filters and builds the schedule
 * once the flag is cleared. Action handlers check a permission first, and edits also need a
 * management PIN. They open modal windows and reload everything when a dialog returns true. The
 * _loading flag stops selection and filter events from doing work while controls are changed from
 * code.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class AssetsView : UserControl
{
    /// <summary>
    /// Filtered rows shown by both AssetGrid and NbvGrid; ApplyFilters rebuilds it from _allAssets,
    /// so the two grids always show the same subset.
    /// </summary>
    private readonly ObservableCollection<AssetRow> _assets = new();
    /// <summary>
    /// Full, unfiltered asset list from the last load; totals and the empty check in
    /// PostDepreciation_Click read this, not the filtered view.
    /// </summary>
    private readonly List<AssetRow> _allAssets = new();
    private readonly ObservableCollection<DebtRow> _debts = new();
    /// <summary>
    /// Schedule rows for the selected loan: "Actual" rows from posted payments, then "Projected"
    /// rows, cleared and rebuilt on each selection.
    /// </summary>
    private readonly ObservableCollection<AmortizationRow> _amortization = new();
    /// <summary>
    /// True while LoadAll or ClearFilters_Click change controls from code, so selection and filter
    /// handlers return early instead of reacting to half-loaded data.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Stays false until the grids are bound and the filter items exist, so filter events raised
    /// during setup are ignored.
    /// </summary>
    private bool _uiReady;

    public AssetsView()
    {
        InitializeComponent();
        AssetGrid.ItemsSource = _assets;
        NbvGrid.ItemsSource = _assets;
        DebtGrid.ItemsSource = _debts;
        AmortizationGrid.ItemsSource = _amortization;
        LoadCategoryFilter();
        // Set only after the "All" item has been added as selected, so that selection cannot
        // trigger filtering before any data has loaded.
        _uiReady = true;
        LoadAll();
    }

    private void LoadCategoryFilter()
    {
        CategoryFilterBox.Items.Clear();
        // "All" must stay at index 0 because ClearFilters_Click resets the filter by selecting
        // index 0.
        CategoryFilterBox.Items.Add(new ComboBoxItem { Content = "All", IsSelected = true });
        // Trucking categories are added only for that exact profile string, and they come before
        // the generic categories.
        if (BusinessProfileService.Current == "Trucking / Transport")
            foreach (var category in AssetEquipmentMetadataService.TruckingCategories)
                CategoryFilterBox.Items.Add(new ComboBoxItem { Content = category });
        foreach (var category in new[] { "Vehicle", "Equipment", "Office Equipment", "Other" })
            CategoryFilterBox.Items.Add(new ComboBoxItem { Content = category });
    }

    private void LoadAll()
    {
        _loading = true;
        // The finally block resets _loading even if a query throws, so the view's event handlers
        // are not left disabled.
        try
        {
            LoadAssets();
            LoadDebts();
            LoadSummary();
            // Detaching and reattaching the source makes the box bind to the freshly reloaded debt
            // rows.
            AmortDebtBox.ItemsSource = null;
            AmortDebtBox.ItemsSource = _debts;
            if (_debts.Count > 0)
            {
                var selected = DebtGrid.SelectedItem as DebtRow;
                // A grid selection is kept only if a debt with the same Id still exists after the
                // reload; otherwise the first debt is selected.
                if (selected is null || !_debts.Any(x => x.Id == selected.Id)) DebtGrid.SelectedIndex = 0;
                // IndexOf compares references, and a miss returns -1, which is clamped to 0 so the
                // box still gets a valid selection.
                AmortDebtBox.SelectedIndex = Math.Max(0, _debts.IndexOf(DebtGrid.SelectedItem as DebtRow ?? _debts[0]));
            }
            else
            {
                _amortization.Clear();
                AmortSummaryText.Text = "No debt records.";
            }
        }
        finally { _loading = false; }
        // Both calls come after _loading is cleared, because each returns early while it is set.
        ApplyFilters();
        BuildAmortization(AmortDebtBox.SelectedItem as DebtRow);
    }

    private void LoadAssets()
    {
        _allAssets.Clear();
        using var cmd = ViewReadQueryService.Create("AssetsView.xaml.Q01");
        using var rdr = cmd.ExecuteReader();
        // Column positions must match the Q01 result order. A date that cannot be parsed, or
        // parses to default, becomes today. Money columns are read as double and converted to
        // decimal.
        while (rdr.Read()) _allAssets.Add(new()
        {
            Id = rdr.GetString(0), AssetNo = rdr.GetString(1), Description = rdr.GetString(2), Category = rdr.GetString(3), InServiceDateValue = DateTime.TryParse(rdr.GetString(4), out var d) && d != default ? d : DateTime.Today, Basis = Convert.ToDecimal(rdr.GetDouble(5)), SalvageValue = Convert.ToDecimal(rdr.GetDouble(6)), UsefulLifeMonths = rdr.GetInt32(7), AssetGL = rdr.GetString(8), AccumDepGL = rdr.GetString(9), DepExpenseGL = rdr.GetString(10), AcquisitionType = rdr.GetString(11), Status = rdr.GetString(12), OpeningAccumulatedDepreciation = Convert.ToDecimal(rdr.GetDouble(13)), PostedAccumulatedDepreciation = Convert.ToDecimal(rdr.GetDouble(14))
        });
    }

    private void LoadDebts()
    {
        _debts.Clear();
        using var cmd = ViewReadQueryService.Create("AssetsView.xaml.Q02");
        using var rdr = cmd.ExecuteReader();
        // The same rules apply for Q02. AutoPost is stored as an integer, and any nonzero value
        // means true.
        while (rdr.Read()) _debts.Add(new()
        {
            Id = rdr.GetString(0), AssetId = rdr.GetString(1), AssetNo = rdr.GetString(2), AssetDescription = rdr.GetString(3), Lender = rdr.GetString(4), AccountNo = rdr.GetString(5), OriginalPrincipal = Convert.ToDecimal(rdr.GetDouble(6)), InterestRate = Convert.ToDecimal(rdr.GetDouble(7)), TermMonths = rdr.GetInt32(8), PaymentAmount = Convert.ToDecimal(rdr.GetDouble(9)), FirstPaymentDateValue = DateTime.TryParse(rdr.GetString(10), out var d) && d != default ? d : DateTime.Today, BalloonAmount = Convert.ToDecimal(rdr.GetDouble(11)), LiabilityGL = rdr.GetString(12), PaidFromGL = rdr.GetString(13), Status = rdr.GetString(14), PrincipalPaid = Convert.ToDecimal(rdr.GetDouble(15)), InterestPaid = Convert.ToDecimal(rdr.GetDouble(16)), PaymentCount = rdr.GetInt32(17), AutoPost = rdr.GetInt32(18) != 0, PaymentDay = rdr.GetInt32(19)
        });
    }

    private void LoadSummary()
    {
        // Disposed assets are excluded from the totals, with the status compared
        // case-insensitively.
        var assets = _allAssets.Where(x => !string.Equals(x.Status, "Disposed", StringComparison.OrdinalIgnoreCase)).ToList();
        // A loan counts as outstanding only if it is "Active" and its principal exceeds half a
        // cent. For example, a balance of 0.003 is treated as paid off.
        var debts = _debts.Where(x => x.CurrentPrincipal > 0.004m && string.Equals(x.Status, "Active", StringComparison.OrdinalIgnoreCase)).ToList();
        AssetCostText.Text = assets.Sum(x => x.Basis).ToString("C2");
        AssetCountText.Text = $"{assets.Count:N0} asset{(assets.Count == 1 ? "" : "s")}";
        AccumDepText.Text = assets.Sum(x => x.AccumulatedDepreciation).ToString("C2");
        NbvText.Text = assets.Sum(x => x.NetBookValue).ToString("C2");
        DebtOutstandingText.Text = debts.Sum(x => x.CurrentPrincipal).ToString("C2");
        DebtCountText.Text = $"{debts.Count:N0} active loan{(debts.Count == 1 ? "" : "s")}";
    }

    private void ApplyFilters()
    {
        // LoadAll calls this again after loading finishes, so skipping it here loses nothing.
        if (_loading || !_uiReady) return;
        _assets.Clear();
        var search = SearchBox.Text.Trim();
        var category = ComboText(CategoryFilterBox);
        IEnumerable<AssetRow> src = _allAssets;
        // Case-insensitive substring match on asset number or description. Whitespace-only search
        // text applies no filter.
        if (!string.IsNullOrWhiteSpace(search)) src = src.Where(x => x.AssetNo.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Description.Contains(search, StringComparison.OrdinalIgnoreCase));
        // Either "All" or empty text turns the category filter off.
        if (!string.IsNullOrWhiteSpace(category) && category != "All") src = src.Where(x => string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase));
        foreach (var item in src) _assets.Add(item);
        // This count compares status "Active" with case sensitivity, unlike the totals above.
        var autoLoanCount = _debts.Count(x => x.AutoPost && x.Status == "Active");
        StatusText.Text = $"{_assets.Count:N0} asset{(_assets.Count == 1 ? "" : "s")} displayed • {_debts.Count:N0} debt record{(_debts.Count == 1 ? "" : "s")} • {autoLoanCount:N0} automatic loan schedule{(autoLoanCount == 1 ? "" : "s")}";
    }

    private void BuildAmortization(DebtRow? debt)
    {
        // Skipped during loading; LoadAll calls it afterwards with the synchronised selection.
        if (_loading) return;
        _amortization.Clear();
        if (debt is null) { AmortSummaryText.Text = "Select a loan to view amortization."; return; }

        // The posted payments are replayed from the original principal, and each row's principal
        // reduces the running balance, which never drops below zero.
        var balance = debt.OriginalPrincipal;
        var paymentNo = 0;
        using (var cmd = ViewReadQueryService.Create("AssetsView.xaml.Q03"))
        {
            cmd.Parameters.AddWithValue("$id", debt.Id);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                paymentNo++;
                // A missing or unparsable date falls back to the first payment date plus (n−1)
                // months. For example, the third payment falls two months after the first.
                DateTime.TryParse(rdr.GetString(0), out var d);
                var payment = Convert.ToDecimal(rdr.GetDouble(1));
                var principal = Convert.ToDecimal(rdr.GetDouble(2));
                var interest = Convert.ToDecimal(rdr.GetDouble(3));
                var ending = Math.Max(0, balance - principal);
                _amortization.Add(new()
                {
                    PaymentNo = paymentNo,
                    DateValue = d == default ? debt.FirstPaymentDateValue.AddMonths(paymentNo - 1) : d,
                    BeginningBalance = balance,
                    Payment = payment,
                    Principal = principal,
                    Interest = interest,
                    EndingBalance = ending,
                    Type = "Actual"
                });
                balance = ending;
            }
        }
        // The annual percentage becomes a monthly fraction. For example, 6 becomes 0.005.
        var monthlyRate = debt.InterestRate / 100m / 12m;
        // Projected dates continue after the actual payments. With three posted payments, the
        // first projection falls three months after the first payment date.
        var nextDate = debt.FirstPaymentDateValue.AddMonths(paymentNo);
        // This allows at least one projected row beyond the posted ones, even when the posted
        // count already meets the term.
        var plannedMonths = Math.Max(debt.TermMonths, paymentNo + 1);
        while (balance > 0.004m && paymentNo < plannedMonths)
        {
            paymentNo++;
            // Interest is rounded to cents, half away from zero. For example, 10,000 × 0.005 gives
            // 50.00.
            var interest = Math.Round(balance * monthlyRate, 2, MidpointRounding.AwayFromZero);
            decimal principal;
            decimal displayPayment;
            // From the final term month on, the row pays the whole remaining balance, including
            // any balloon.
            if (paymentNo >= debt.TermMonths)
            {
                principal = balance;
                displayPayment = principal + interest;
            }
            else
            {
                // Before the final month, principal is the payment minus interest, capped so the
                // balance does not fall below the balloon. For example, with a payment of 300,
                // interest of 50, a balance of 10,000 and a balloon of 9,900, principal is
                // min(250, 100) = 100.
                var balloon = Math.Max(0, debt.BalloonAmount);
                var remaining = Math.Max(0, balance - balloon);
                var principalPortion = Math.Max(0, debt.PaymentAmount - interest);
                principal = Math.Min(principalPortion, remaining > 0 ? remaining : balance);
                // Projection stops when the payment cannot cover interest and the balance is still
                // above the balloon, because such a balance would never fall.
                if (principal <= 0.004m && balance > balloon && debt.PaymentAmount <= interest) break;
                // Once the balance has reached the balloon (within half a cent), this row pays off
                // the whole balance.
                if (balance <= balloon + 0.004m)
                {
                    principal = balance;
                    displayPayment = principal + interest;
                }
                else displayPayment = principal + interest;
            }
            var ending = Math.Max(0, balance - principal);
            _amortization.Add(new()
            {
                PaymentNo = paymentNo,
                DateValue = nextDate,
                BeginningBalance = balance,
                Payment = displayPayment,
                Principal = principal,
                Interest = interest,
                EndingBalance = ending,
                Type = "Projected"
            });
            balance = ending;
            nextDate = nextDate.AddMonths(1);
            // Caps the projection at twelve payment numbers past the term.
            if (paymentNo > debt.TermMonths + 12) break;
        }
        // The summary shows the loan's stored CurrentPrincipal, not the balance replayed above.
        AmortSummaryText.Text = $"{debt.Lender} • current principal {debt.CurrentPrincipal:C2} • {debt.InterestRate:0.###}% • scheduled payment {debt.PaymentAmount:C2}";
    }

    private void AssetProfitability_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Reports", "View"), "view Asset profitability")) return;
        // Uses every selected row. If that yields none, it falls back to the single SelectedItem,
        // and the list may still be empty when opened.
        var ids = AssetGrid.SelectedItems.Cast<AssetRow>().Select(x => x.Id).ToList();
        if (ids.Count == 0 && AssetGrid.SelectedItem is AssetRow selected) ids.Add(selected.Id);
        new AssetProfitabilityWindow(ids) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void NewAsset_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Assets", "Create"), "create a fixed asset")) return;
        // The view reloads only when the editor reports success.
        if (new AssetEditorWindow(null) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadAll();
    }

    private void EditAsset_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Assets", "Edit"), "edit a fixed asset")) return;
        // Falls back to NbvGrid, which shows the same rows, so a selection on either tab works.
        var row = (AssetGrid.SelectedItem as AssetRow) ?? (NbvGrid.SelectedItem as AssetRow);
        if (row == null) { MessageBox.Show("Select an asset first.", "Assets", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The PIN is asked for only after the permission check and the selection check both pass.
        if (!RequirePin($"Edit fixed asset {row.AssetNo}?", "Fixed Assets", row.AssetNo)) return;
        if (new AssetEditorWindow(row.Id) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadAll();
    }

    private void PostDepreciation_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Assets", "Post"), "post depreciation")) return;
        // Checks the unfiltered list, so a filter that hides every row does not block posting.
        if (_allAssets.Count == 0) { MessageBox.Show("Add a fixed asset before posting depreciation.", "Depreciation", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (new DepreciationPostWindow(null) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadAll();
    }

    private void NewDebt_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Assets", "Create"), "create a debt record")) return;
        // A new loan is pre-linked to the selected asset's Id, if one is selected.
        if (new LoanEditorWindow(null, (AssetGrid.SelectedItem as AssetRow)?.Id) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadAll();
    }

    private void EditDebt_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Assets", "Edit"), "edit a debt record")) return;
        var row = (DebtGrid.SelectedItem as DebtRow) ?? (AmortDebtBox.SelectedItem as DebtRow);
        if (row == null) { MessageBox.Show("Select a debt record first.", "Debt", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (!RequirePin($"Edit debt record for {row.Lender}?", "Debt", row.Lender)) return;
        if (new LoanEditorWindow(row.Id, null) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadAll();
    }

    private void PostLoanPayment_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Assets", "Post"), "post a loan payment")) return;
        var debt = (DebtGrid.SelectedItem as DebtRow) ?? (AmortDebtBox.SelectedItem as DebtRow);
        if (debt == null) { MessageBox.Show("Select an active loan in Debt Schedule or Amortization Schedule first.", "Loan Payment", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // A loan counts as paid if its principal is at most half a cent or its status is "Paid",
        // whichever comes first.
        if (debt.CurrentPrincipal <= 0.004m || string.Equals(debt.Status, "Paid", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("The selected loan is already paid in full.", "Loan Payment", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (new LoanPaymentWindow(debt.Id) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadAll();
    }

    private static bool RequirePin(string reason, string area, string recordKey)
    {
        // Without a configured PIN, protected edits are refused with a message rather than
        // allowed.
        if (!ManagementPinService.IsConfigured) { MessageBox.Show("Configure the Management PIN in Settings before editing protected accounting records.", "Management PIN", MessageBoxButton.OK, MessageBoxImage.Information); return false; }
        // The prompt is owned by whichever window is active; this is null if none is.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        return new PinPromptWindow(reason, area, recordKey) { Owner = owner }.ShowDialog() == true;
    }

    private void DebtGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps the schedule's loan picker matched to the grid row, looked up by Id.
        if (_loading || DebtGrid.SelectedItem is not DebtRow row) return;
        AmortDebtBox.SelectedItem = _debts.FirstOrDefault(x => x.Id == row.Id);
    }

    private void AmortDebtBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var row = AmortDebtBox.SelectedItem as DebtRow;
        BuildAmortization(row);
        // Moving the grid to the same row triggers DebtGrid_SelectionChanged, which sets the box
        // to the item it already has, so the two handlers settle.
        if (row != null) DebtGrid.SelectedItem = _debts.FirstOrDefault(x => x.Id == row.Id);
    }

    private void AssetGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => EditAsset_Click(sender, e);
    private void DebtGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => EditDebt_Click(sender, e);
    /// <summary>
    /// Opens the button's context menu beneath it on an ordinary click.
    /// </summary>
    private void ActionsButton_Click(object sender, RoutedEventArgs e) { if (ActionsButton.ContextMenu is null) return; ActionsButton.ContextMenu.PlacementTarget = ActionsButton; ActionsButton.ContextMenu.IsOpen = true; }
    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadAll();
    /// <summary>
    /// Both control resets would each trigger filtering; _loading suppresses them, so filtering
    /// runs only once.
    /// </summary>
    private void ClearFilters_Click(object sender, RoutedEventArgs e) { _loading = true; SearchBox.Text = ""; CategoryFilterBox.SelectedIndex = 0; _loading = false; ApplyFilters(); }
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (_uiReady) ApplyFilters(); }

    private static string ComboText(ComboBox box)
    {
        // Returns the chosen item's content text, or the box's typed text when no ComboBoxItem is
        // selected.
        if (box.SelectedItem is ComboBoxItem item) return item.Content?.ToString() ?? "";
        return box.Text ?? "";
    }
}
