/*
 * Shows accounts-payable vendor bills and vendor payments in two grids, with summary totals above
 * them and buttons that open editor, payment, correction and void dialogs. LoadAll reads every
 * bill into a master list and every payment into the payment grid's collection, and computes the
 * summary from those unfiltered lists. ApplyFilters then copies the matching bills into the
 * collection bound to the bill grid. Each action checks a permission and the selected row's state
 * before opening a dialog or calling a service, and reloads when a change is reported. Changes to
 * posted bills or payments also pass a license check, a Management PIN prompt and a reason prompt,
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class PurchasesView : UserControl
{
    /// <summary>
    /// Bound to BillGrid; holds only the rows that pass the current filters and is rebuilt by
    /// ApplyFilters from _allBills.
    /// </summary>
    private readonly ObservableCollection<IxvoLor.App.Models.VendorBillRow> _bills = new();
    /// <summary>
    /// Every bill from the last load; the summary and the filters both read from here, so filtering
    /// never changes the totals.
    /// </summary>
    private readonly List<IxvoLor.App.Models.VendorBillRow> _allBills = new();
    /// <summary>
    /// Bound directly to PaymentGrid with no filtering; LoadSummary also reads it for the
    /// month-to-date payment figures.
    /// </summary>
    private readonly ObservableCollection<IxvoLor.App.Models.VendorPaymentHistoryRow> _payments = new();
    /// <summary>
    /// True while LoadAll or ClearFilters is changing state, so ApplyFilters returns early and runs
    /// once at the end instead of once per change.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only after both grids have their ItemsSource; filter events raised while
    /// InitializeComponent builds the controls find it false and do nothing.
    /// </summary>
    private bool _uiReady;

    public PurchasesView()
    {
        InitializeComponent();
        BillGrid.ItemsSource = _bills;
        PaymentGrid.ItemsSource = _payments;
        _uiReady = true;
        // Due recurring drafts are generated before the first load so they already appear in the
        // grid; only users allowed to create A/P records trigger this.
        if (IxvoLor.App.Services.PermissionService.HasPermission(IxvoLor.App.Services.PermissionService.Code("AP", "Create")))
        {
            // A failure here is logged and otherwise ignored so the view still opens; a failure of
            // the logging call itself is swallowed too.
            try { IxvoLor.App.Services.RecurringBillService.CreateDueDrafts(); }
            catch (Exception ex) { try { IxvoLor.App.Services.AuditService.Log("ERROR", "Recurring Bill", "Auto Draft", ex.Message); } catch { } }
        }
        LoadAll();
    }

    private void LoadAll()
    {
        // The finally clears _loading even when a read throws, but the exception then skips
        // ApplyFilters and propagates to the caller.
        _loading = true;
        try
        {
            // Order matters: LoadSummary reads both _allBills and _payments, so it has to run
            // after both loads.
            LoadBills();
            LoadPayments();
            LoadSummary();
        }
        finally
        {
            _loading = false;
        }
        // Runs outside the try so that _loading is already false; otherwise its guard would make
        // it return without filling the grid.
        ApplyFilters();
    }

    private void LoadBills()
    {
        // Cleared first so a reload replaces rather than appends; the bound _bills is not touched
        // until ApplyFilters.
        _allBills.Clear();
        // Columns are read by position (0 id, 1 bill number, 2 date, 3 due date, 4 vendor, 5 job,
        // 6 terms, 7 status, 8 total, 9 posted entry id, 10 paid), so the named query must keep
        // that order.
        using var q = IxvoLor.App.Services.ViewReadQueryService.Create("PurchasesView.xaml.Q01");
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            // A date that fails to parse leaves the default value, which the fallbacks below
            // replace.
            _ = DateTime.TryParse(r.GetString(2), out var sourceDate);
            _ = DateTime.TryParse(r.GetString(3), out var storedDueDate);
            var total = r.GetDouble(8);
            var stored = r.GetDouble(10);
            var status = r.GetString(7);
            // Voided and Corrected bills count as neither paid nor owing: their Paid and Balance
            // are forced to 0, so they drop out of the open, overdue and due-soon totals.
            var inactive = status == "Voided" || status == "Corrected";
            var paid = inactive ? 0d : stored;
            // A missing due date falls back to the bill date, then to today. Balance is rounded to
            // cents and floored at zero: a total of 250 with 100 paid gives 150, while a total of
            // 100 with 120 paid gives 0 rather than -20.
            _allBills.Add(new IxvoLor.App.Models.VendorBillRow
            {
                Id = r.GetString(0),
                BillNo = r.GetString(1),
                DateValue = sourceDate == default ? DateTime.Today : sourceDate,
                DueDateValue = storedDueDate == default ? (sourceDate == default ? DateTime.Today : sourceDate) : storedDueDate,
                Vendor = r.GetString(4),
                Job = r.GetString(5),
                Terms = r.GetString(6),
                Status = status,
                Amount = total,
                Paid = paid,
                Balance = inactive ? 0d : Math.Max(0, Math.Round(total - paid, 2)),
                PostedEntryId = r.GetString(9)
            });
        }
    }

    private void LoadPayments()
    {
        // Payments are loaded straight into the bound collection, so the grid reflects each row as
        // it is read.
        _payments.Clear();
        using var q = IxvoLor.App.Services.ViewReadQueryService.Create("PurchasesView.xaml.Q02");
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            // An unparseable date becomes today, which also places that payment in the current
            // month's totals.
            _ = DateTime.TryParse(r.GetString(2), out var d);
            _payments.Add(new IxvoLor.App.Models.VendorPaymentHistoryRow
            {
                Id = r.GetString(0),
                PaymentNo = r.GetString(1),
                DateValue = d == default ? DateTime.Today : d,
                Vendor = r.GetString(3),
                Method = r.GetString(4),
                Reference = r.GetString(5),
                Amount = r.GetDouble(6),
                PaidFromGL = r.GetString(7),
                PaidFromName = r.GetString(8),
                Status = r.GetString(9)
            });
        }
    }

    private void LoadSummary()
    {
        // Only posted bills with more than 0.004 left count as open, so sub-half-cent residue is
        // treated as settled; PaySelected applies the same threshold.
        var open = _allBills.Where(x => x.IsPosted).Where(x => x.Balance > 0.004).ToList();
        // Overdue and due-soon never overlap. Overdue is strictly before today, and due-soon runs
        // from today through seven days ahead inclusive, eight calendar days in all. A bill due on
        // day 10 counts as due soon from day 3 and as overdue from day 11.
        var overdue = open.Where(x => x.DueDateValue.Date < DateTime.Today).ToList();
        var dueSoonEnd = DateTime.Today.AddDays(7);
        var dueSoon = open.Where(x => x.DueDateValue.Date >= DateTime.Today && x.DueDateValue.Date <= dueSoonEnd).ToList();
        // Month-to-date counts only payments with status Posted whose date falls in the current
        // calendar month and year; any other status is excluded.
        var paidThisMonth = _payments.Where(x => x.Status == "Posted" && x.DateValue.Year == DateTime.Today.Year && x.DateValue.Month == DateTime.Today.Month).ToList();

        // Amounts use the current culture's currency format; the plural suffix drops the s only
        // when the count is exactly 1.
        OutstandingText.Text = open.Sum(x => x.Balance).ToString("C2");
        OpenBillText.Text = $"{open.Count:N0} open bill{(open.Count == 1 ? "" : "s")}";
        OverdueText.Text = overdue.Sum(x => x.Balance).ToString("C2");
        OverdueCountText.Text = $"{overdue.Count:N0} overdue bill{(overdue.Count == 1 ? "" : "s")}";
        DueSoonText.Text = dueSoon.Sum(x => x.Balance).ToString("C2");
        DueSoonCountText.Text = $"{dueSoon.Count:N0} bill{(dueSoon.Count == 1 ? "" : "s")} due soon";
        PaymentMtdText.Text = paidThisMonth.Sum(x => x.Amount).ToString("C2");
        PaymentCountText.Text = $"{paidThisMonth.Count:N0} payment{(paidThisMonth.Count == 1 ? "" : "s")} this month";
    }

    private void ApplyFilters()
    {
        // Skips while a load or a filter reset is in progress, and before the constructor has
        // wired the grids.
        if (_loading || !_uiReady) return;
        _bills.Clear();
        var search = SearchBox.Text.Trim();
        var status = ComboText(StatusFilterBox);
        var from = FromDateBox.SelectedDate?.Date;

        // The Where clauses below chain lazily and combine with AND; nothing is evaluated until
        // the foreach copies rows into _bills.
        IEnumerable<IxvoLor.App.Models.VendorBillRow> rows = _allBills;
        // The search is a case-insensitive substring match against bill number, vendor, job or
        // terms; a match in any one of them keeps the row.
        if (!string.IsNullOrWhiteSpace(search))
            rows = rows.Where(x => x.BillNo.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Vendor.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Job.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Terms.Contains(search, StringComparison.OrdinalIgnoreCase));
        // A blank status or "All" skips this filter; otherwise the match is exact and
        // case-sensitive.
        if (!string.IsNullOrWhiteSpace(status) && status != "All")
            rows = rows.Where(x => x.Status == status);
        // The from date is inclusive and compares dates only, so a bill dated on the picked day
        // stays in.
        if (from.HasValue)
            rows = rows.Where(x => x.DateValue.Date >= from.Value);

        foreach (var row in rows) _bills.Add(row);
        // The payment count covers the full loaded list, since payments are never filtered.
        StatusText.Text = $"{_bills.Count:N0} bill{(_bills.Count == 1 ? "" : "s")} displayed • {_payments.Count:N0} vendor payment{(_payments.Count == 1 ? "" : "s")} on file";
    }

    /// <summary>
    /// Returns a selected ComboBoxItem's content as text; when the selection is anything else or
    /// empty, it falls back to the box's typed Text, and null becomes an empty string.
    /// </summary>
    private static string ComboText(ComboBox box)
        => box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? "" : box.Text ?? "";

    private void NewPurchaseTransaction_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu anchored to it, so a plain click shows the menu; a
        // button without a menu does nothing.
        if (sender is Button { ContextMenu: not null } button) { button.ContextMenu.PlacementTarget = button; button.ContextMenu.IsOpen = true; }
    }

    private void NewBill_Click(object sender, RoutedEventArgs e)
    {
        // On refusal TryAuthorize supplies the message that is shown.
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "Create"), "create a vendor bill", out var denied))
        {
            MessageBox.Show(denied, "IxvoLor Security");
            return;
        }
        // A null id asks the editor for a new bill.
        OpenBillEditor(null);
    }

    private void OpenBillEditor(string? id)
    {
        var win = new VendorBillEditorWindow(id) { Owner = Window.GetWindow(this) };
        // The lists reload only when the editor closes with a true result; cancelling leaves them
        // as they were.
        if (win.ShowDialog() == true) LoadAll();
    }

    private void OpenSelected_Click(object sender, RoutedEventArgs e)
    {
        if (BillGrid.SelectedItem is not IxvoLor.App.Models.VendorBillRow row)
        {
            MessageBox.Show("Select a vendor bill first.", "Purchases / A/P");
            return;
        }
        OpenBillEditor(row.Id);
    }

    private void RecurringBills_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "Edit"), "manage recurring vendor bills", out var denied)) { MessageBox.Show(denied, "IxvoLor Security"); return; }
        var win = new RecurringBillsWindow { Owner = Window.GetWindow(this) };
        // The result is ignored here, and the view reloads whatever the dialog returns.
        win.ShowDialog();
        LoadAll();
    }

    private void PayBills_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "Post"), "post vendor payments", out var denied))
        {
            MessageBox.Show(denied, "IxvoLor Security");
            return;
        }
        // With no arguments the payment window opens without a preselected vendor or bill.
        var paymentWindow = new PayVendorBillsWindow() { Owner = Window.GetWindow(this) };
        if (paymentWindow.ShowDialog() == true) LoadAll();
    }

    private void PaySelected_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "Post"), "post vendor payments", out var denied))
        {
            MessageBox.Show(denied, "IxvoLor Security");
            return;
        }
        // The bill must be posted and still owe more than 0.004, the same test LoadSummary uses
        // for an open bill.
        if (BillGrid.SelectedItem is not IxvoLor.App.Models.VendorBillRow row || !row.IsPosted || row.Balance <= 0.004)
        {
            MessageBox.Show("Select an open or partially paid posted vendor bill first.", "Purchases / A/P", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The selected bill's vendor and id are passed to the payment window.
        var paymentWindow = new PayVendorBillsWindow(row.Vendor, row.Id) { Owner = Window.GetWindow(this) };
        if (paymentWindow.ShowDialog() == true) LoadAll();
    }

    private void CorrectSelectedBill_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "Adjust"), "correct a posted vendor bill", out var denied))
        {
            MessageBox.Show(denied, "IxvoLor Security");
            return;
        }
        // Checks run in a fixed order: permission, an active posted selection, no applied
        // payments, then the PIN and a reason. Any refusal or cancel stops before the editor
        // opens.
        if (BillGrid.SelectedItem is not IxvoLor.App.Models.VendorBillRow row || !row.IsPosted || row.Status is "Voided" or "Corrected")
        {
            MessageBox.Show("Select an active posted vendor bill first.", "Correct Vendor Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A bill with more than 0.004 paid is refused, and the message asks for those payments to
        // be reversed first.
        if (row.Paid > 0.004)
        {
            MessageBox.Show($"Vendor bill {row.BillNo} has {row.Paid:C2} of active payments applied. Reverse those vendor payments first, then correct the bill.", "Correct Vendor Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!RequireApCorrectionPin("correct", "vendor bill " + row.BillNo, row.Id)) return;

        var win = new ReasonPromptWindow("Correct Vendor Bill",
            $"Why are you correcting vendor bill {row.BillNo} from {row.Vendor}?\n\nIxvoLor will preserve the original bill and journal entry, post a reversal, then post the corrected replacement bill.") { Owner = Window.GetWindow(this) };
        if (!win.ShowDialog().GetValueOrDefault()) return;

        try
        {
            // The bill id, the true flag and the entered reason go to the editor; its constructor
            // is inside the try, so exceptions it raises show as a warning.
            var editor = new VendorBillEditorWindow(row.Id, null, true, win.Reason) { Owner = Window.GetWindow(this) };
            if (editor.ShowDialog() == true) LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Correct Vendor Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void VoidSelectedBill_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "VoidReverse"), "void a posted vendor bill", out var denied))
        {
            MessageBox.Show(denied, "IxvoLor Security");
            return;
        }
        // Uses the same gate order as the correction path, but with the VoidReverse permission
        // instead of Adjust.
        if (BillGrid.SelectedItem is not IxvoLor.App.Models.VendorBillRow row || !row.IsPosted || row.Status is "Voided" or "Corrected")
        {
            MessageBox.Show("Select an active posted vendor bill first.", "Void Vendor Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (row.Paid > 0.004)
        {
            MessageBox.Show($"Vendor bill {row.BillNo} has {row.Paid:C2} of active payments applied. Reverse those vendor payments first, then void the bill.", "Void Vendor Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!RequireApCorrectionPin("void", "vendor bill " + row.BillNo, row.Id)) return;

        var win = new ReasonPromptWindow("Void Vendor Bill",
            $"Why are you voiding vendor bill {row.BillNo} from {row.Vendor}?\n\nIxvoLor will preserve the original bill and posted journal entry and create an equal-and-opposite reversal. Active vendor payments must be reversed first.") { Owner = Window.GetWindow(this) };
        if (!win.ShowDialog().GetValueOrDefault()) return;

        try
        {
            // Any exception from VoidBill is shown as a warning, and the lists are then not
            // reloaded.
            IxvoLor.App.Services.VendorApCorrectionService.VoidBill(row.Id, win.Reason);
            LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Void Vendor Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PrintSelectedCheck_Click(object sender, RoutedEventArgs e)
    {
        // No permission check is made before printing; only the row's method and status decide
        // whether it can print.
        if (PaymentGrid.SelectedItem is not IxvoLor.App.Models.VendorPaymentHistoryRow row)
        {
            MessageBox.Show("Open the Vendor Payments tab and select a posted Check payment first.", "Print Vendor Check", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Method and status are compared case-insensitively; a payment qualifies only as a Check
        // with status Posted.
        if (!string.Equals(row.Method, "Check", StringComparison.OrdinalIgnoreCase) || !string.Equals(row.Status, "Posted", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Only active posted Check payments can be printed or reprinted.", "Print Vendor Check", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            IxvoLor.App.Services.BusinessCheckPrintService.PrintVendorPayment(row.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Print Vendor Check", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ReverseSelectedPayment_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "VoidReverse"), "reverse a vendor payment", out var denied))
        {
            MessageBox.Show(denied, "IxvoLor Security");
            return;
        }
        // This status comparison is exact, so only a row whose status is exactly "Posted" can be
        // reversed.
        if (PaymentGrid.SelectedItem is not IxvoLor.App.Models.VendorPaymentHistoryRow row || row.Status != "Posted")
        {
            MessageBox.Show("Open the Vendor Payments tab and select a posted vendor payment first.", "Reverse Vendor Payment", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!RequireApCorrectionPin("reverse", "vendor payment " + row.PaymentNo, row.Id)) return;

        var win = new ReasonPromptWindow("Reverse Vendor Payment",
            $"Why are you reversing vendor payment {row.PaymentNo} to {row.Vendor} for {row.Amount:C2}?\n\nIxvoLor will preserve the payment and its applications, post an equal-and-opposite journal entry, and reopen the affected vendor bill balances.") { Owner = Window.GetWindow(this) };
        if (!win.ShowDialog().GetValueOrDefault()) return;

        try
        {
            // LoadAll rereads both lists, so bill balances changed by the reversal appear in the
            // bill grid and summary.
            IxvoLor.App.Services.VendorApCorrectionService.ReversePayment(row.Id, win.Reason);
            LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Reverse Vendor Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns true only after the license write check passes, a Management PIN is configured, and
    /// the PIN prompt closes with a true result. Each failure or cancel returns false after showing
    /// any message. The action verb is reused in the license message and the prompt text, and
    /// recordKey goes to the prompt unchanged.
    /// </summary>
    private bool RequireApCorrectionPin(string action, string label, string? recordKey)
    {
        try { IxvoLor.App.Services.LicenseService.EnsureWriteAllowed(action + "ing posted A/P history"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }

        // Without a configured PIN the change is refused outright.
        if (!IxvoLor.App.Services.ManagementPinService.IsConfigured)
        {
            MessageBox.Show("Set a 4–8 digit Management PIN in Settings before changing posted A/P history.", "Management PIN", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var win = new PinPromptWindow($"Enter the Management PIN to {action} {label}. Posted accounting history will be preserved.", "Purchases / A/P", recordKey) { Owner = Window.GetWindow(this) };
        return win.ShowDialog().GetValueOrDefault();
    }

    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoLor.App.Services.PermissionService.TryAuthorize(IxvoLor.App.Services.PermissionService.Code("AP", "Edit"), "delete a draft vendor bill", out var denied))
        {
            MessageBox.Show(denied, "IxvoLor Security");
            return;
        }
        if (BillGrid.SelectedItem is not IxvoLor.App.Models.VendorBillRow row)
        {
            MessageBox.Show("Select a draft vendor bill first.", "Purchases / A/P");
            return;
        }
        // Only unposted bills can be deleted here; for posted ones the message points to
        // correcting or voiding instead.
        if (row.IsPosted)
        {
            MessageBox.Show("A posted vendor bill cannot be deleted because it is linked to the General Ledger. Use Correct Posted Bill or Void Posted Bill to preserve the audit trail.", "Posted bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Any answer other than Yes cancels the delete.
        if (MessageBox.Show($"Delete draft bill {row.BillNo} from {row.Vendor}?", "IxvoLor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            // The number and vendor are passed along with the id; on failure nothing reloads and
            // the error is shown.
            IxvoLor.App.Services.PurchasingMutationService.DeleteDraftVendorBill(row.Id, row.BillNo, row.Vendor);
            LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Purchases / A/P", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ActionsButton_Click(object sender, RoutedEventArgs e)
    {
        // Follows the same context-menu pattern as NewPurchaseTransaction_Click, using the named
        // button.
        if (ActionsButton.ContextMenu is null) return;
        ActionsButton.ContextMenu.PlacementTarget = ActionsButton;
        ActionsButton.ContextMenu.IsOpen = true;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadAll();
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Setting _loading stops the three control changes below from each rebuilding the grid;
        // one ApplyFilters call then applies the cleared state.
        _loading = true;
        SearchBox.Text = "";
        StatusFilterBox.SelectedIndex = 0;
        FromDateBox.SelectedDate = null;
        _loading = false;
        ApplyFilters();
    }
    /// <summary>
    /// Shared handler for the filter controls; this _uiReady check repeats the one inside
    /// ApplyFilters.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (_uiReady) ApplyFilters(); }
    /// <summary>
    /// A double-click reuses the open-selected path, including its no-selection message.
    /// </summary>
    private void BillGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelected_Click(sender, e);
}
