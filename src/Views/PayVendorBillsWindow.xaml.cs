/*
 * Builds and posts one payment against a single vendor's open bills. The constructor fills the
 * method, vendor and paid-from lists, then NewPayment resets the form and calls LoadVendor, which
 * rebuilds the bill grid and subscribes to each row. Row_PropertyChanged keeps each row's amount
 * in step with its selection, switches vendor when a bill from another vendor is picked, and calls
 * Recalculate for the totals. The shared _loading flag mutes the handlers while code changes
 * controls or rows. PostPayment validates the form, asks for confirmation and posts through
 * PurchasingMutationService, then prints and closes inside PostCommitSafetyService.Run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class PayVendorBillsWindow : Window
{
    /// <summary>
    /// Rows bound to the grid; every row here has Row_PropertyChanged attached, and LoadVendor
    /// detaches it before clearing.
    /// </summary>
    private readonly ObservableCollection<VendorPaymentBillRow> _rows = new();
    /// <summary>
    /// Filled once in LoadReferenceLists; the method handlers pick entries from it by GL code.
    /// </summary>
    private readonly List<BankAccountChoice> _paidFrom = new();
    private readonly string _preselectVendor;
    private readonly string _preselectBillId;
    /// <summary>
    /// Vendor whose bills are in _rows. When it is blank, the hint text describes the grid as bills
    /// across all vendors.
    /// </summary>
    private string _loadedVendor = "";
    /// <summary>
    /// Set while code changes controls or rows, so the handlers ignore the events those changes
    /// raise.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Last number SuggestCheckNumber wrote into ReferenceBox, kept so it can tell its own
    /// suggestion from a typed one.
    /// </summary>
    private string _lastSuggestedCheckNumber = "";

    public PayVendorBillsWindow(string vendor = null, string billId = null)
    {
        _preselectVendor = vendor;
        _preselectBillId = billId;
        InitializeComponent();
        BillGrid.ItemsSource = _rows;
        LoadReferenceLists();
        NewPayment();
    }

    private void LoadReferenceLists()
    {
        // Items are plain strings, and the handlers compare SelectedItem.ToString() against these
        // exact texts.
        foreach (var method in new[] { "Check", "ACH", "Credit Card", "Zelle", "Cash", "Other" })
            MethodBox.Items.Add(method);

        LoadVendorChoices();

        using (var q = ViewReadQueryService.Create("PayVendorBillsWindow.xaml.Q04"))
        using (var r = q.ExecuteReader())
            while (r.Read()) _paidFrom.Add(new BankAccountChoice { GL = r.GetString(0), Name = r.GetString(1) });

        // The Q01 scalar adds a GL 1030 entry only when the list lacks one and the name is
        // non-blank. Without it, the Cash method keeps the current account.
        if (!_paidFrom.Any(x => x.GL == "1030"))
        {
            using (var q = ViewReadQueryService.Create("PayVendorBillsWindow.xaml.Q01"))
            {
                var cashName = q.ExecuteScalar()?.ToString();
                if (!string.IsNullOrWhiteSpace(cashName))
                    _paidFrom.Add(new BankAccountChoice { GL = "1030", Name = cashName });
            }
        }

        PaidFromBox.ItemsSource = _paidFrom;
    }

    private void LoadVendorChoices()
    {
        // Clearing Items can disturb the editable text, so it is saved and put back after the
        // reload.
        var prior = VendorBox.Text;
        VendorBox.Items.Clear();
        using (var q = ViewReadQueryService.Create("PayVendorBillsWindow.xaml.Q03"))
        using (var r = q.ExecuteReader())
            while (r.Read()) VendorBox.Items.Add(r.GetString(0));
        VendorBox.Text = prior;
    }

    private void NewPayment()
    {
        // Muted while fields reset, so MethodBox and PaidFromBox handlers don't run half-way. It
        // is cleared before LoadVendor, which sets the flag itself.
        _loading = true;
        PaymentDateBox.SelectedDate = DateTime.Today;
        PaymentNoText.Text = NextPaymentNumber();
        MethodBox.SelectedItem = "Check";
        // Prefers GL 1010, then the first entry; stays null if the list is empty.
        PaidFromBox.SelectedItem = _paidFrom.FirstOrDefault(x => x.GL == "1010") ?? _paidFrom.FirstOrDefault();
        ReferenceBox.Text = "";
        _lastSuggestedCheckNumber = "";

        if (!string.IsNullOrWhiteSpace(_preselectVendor))
        {
            VendorBox.Text = _preselectVendor;
            _loading = false;
            LoadVendor(_preselectVendor, _preselectBillId);
        }
        else
        {
            VendorBox.Text = "";
            _loading = false;
            LoadVendor("", null);
        }

        // Called directly because the selection handlers were muted above.
        UpdateReferenceLabel();
        SuggestCheckNumber();
        UpdatePostButtons();
    }

    private string NextPaymentNumber()
    {
        // A non-integer setting falls back to 1001, e.g. "abc" gives "VP-1001". The number is only
        // shown here and is not advanced.
        var raw = SettingsService.Get("NextVendorPaymentNumber", "1001");
        if (!int.TryParse(raw, out var next)) next = 1001;
        return $"VP-{next}";
    }

    private void VendorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // SelectedItem wins over typed text. The case-insensitive match avoids reloading, and
        // losing entered amounts, when the same vendor is chosen again.
        var selected = VendorBox.SelectedItem?.ToString() ?? VendorBox.Text.Trim();
        if (!string.Equals(selected, _loadedVendor, StringComparison.OrdinalIgnoreCase))
            LoadVendor(selected, null);
    }

    private void VendorBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var canonicalInput = VendorBox.Text.Trim();
        if (canonicalInput.Length == 0) { LoadVendor("", null); return; }
        // A blank result leaves the grid unchanged. Otherwise the vendor list is reloaded before
        // the returned name is shown and loaded.
        var chosen = VendorOnboardingDialog.Resolve(this, canonicalInput);
        if (string.IsNullOrWhiteSpace(chosen)) return;
        LoadVendorChoices();
        VendorBox.Text = chosen;
        if (!string.Equals(chosen, _loadedVendor, StringComparison.OrdinalIgnoreCase)) LoadVendor(chosen, null);
    }

    private void LoadVendor(string vendor, string preselectBillId)
    {
        _loading = true;
        _loadedVendor = vendor;
        // Detaches the old rows so discarded rows stop calling back into the window.
        foreach (var row in _rows) row.PropertyChanged -= Row_PropertyChanged;
        _rows.Clear();

        using var q = ViewReadQueryService.Create("PayVendorBillsWindow.xaml.Q02");
        q.Parameters.AddWithValue("$v", vendor);

        using var r = q.ExecuteReader();
        while (r.Read())
        {
            // Unparseable dates stay default: bill date falls back to today, and due date falls
            // back to the bill date, then to today.
            DateTime.TryParse(r.GetString(2), out var bd);
            DateTime.TryParse(r.GetString(3), out var dd);
            var amount = r.GetDouble(5);
            var paid = r.GetDouble(6);
            // Rounded to cents and clamped, e.g. amount 100 with 120 paid gives -20, shown as a
            // balance of 0.
            var balance = Math.Round(amount - paid, 2);
            var row = new VendorPaymentBillRow
            {
                BillId = r.GetString(0),
                BillNo = r.GetString(1),
                DateValue = bd == default ? DateTime.Today : bd,
                DueDateValue = dd == default ? (bd == default ? DateTime.Today : bd) : dd,
                Job = r.GetString(4),
                OriginalAmount = amount,
                Paid = paid,
                Balance = Math.Max(0, balance),
                Vendor = r.GetString(7)
            };
            row.PropertyChanged += Row_PropertyChanged;
            _rows.Add(row);
        }

        // Cleared before preselecting, so the selection below reaches Row_PropertyChanged. Setting
        // the amount first means the handler finds it nonzero and leaves it.
        _loading = false;

        if (!string.IsNullOrWhiteSpace(preselectBillId))
        {
            var row = _rows.FirstOrDefault(x => x.BillId == preselectBillId);
            if (row is not null)
            {
                row.AmountToApply = row.Balance;
                row.IsSelected = true;
            }
        }

        BillHintText.Text = _rows.Count == 0
            ? "No open posted bills."
            : string.IsNullOrWhiteSpace(vendor)
                ? $"{_rows.Count:N0} outstanding bill{(_rows.Count == 1 ? "" : "s")} across all vendors. Select a bill to choose its vendor."
                : $"{_rows.Count:N0} open bill{(_rows.Count == 1 ? "" : "s")} for {vendor}.";
        Recalculate();
    }

    private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_loading || sender is not VendorPaymentBillRow row) return;
        // Picking a bill of another vendor, e.g. from the blank-vendor list, sets VendorBox
        // quietly and reloads just that vendor with the bill preselected. It returns because this
        // row is gone.
        if (e.PropertyName == nameof(VendorPaymentBillRow.IsSelected) && row.IsSelected
            && !string.Equals(_loadedVendor, row.Vendor, StringComparison.OrdinalIgnoreCase))
        {
            _loading = true;
            VendorBox.Text = row.Vendor;
            _loading = false;
            LoadVendor(row.Vendor, row.BillId);
            return;
        }
        // Selecting a row with no amount (0.004 or less counts as zero) fills its full balance,
        // and deselecting zeroes it. Both writes run under _loading so they don't re-enter here.
        if (e.PropertyName == nameof(VendorPaymentBillRow.IsSelected) && row.IsSelected && row.AmountToApply <= 0.004)
        {
            _loading = true;
            row.AmountToApply = row.Balance;
            _loading = false;
        }
        else if (e.PropertyName == nameof(VendorPaymentBillRow.IsSelected) && !row.IsSelected && row.AmountToApply > 0)
        {
            _loading = true;
            row.AmountToApply = 0;
            _loading = false;
        }
        // Other changes, such as an edited amount, only refresh the totals.
        Recalculate();
    }

    private void MethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        UpdateReferenceLabel();
        UpdatePostButtons();
        var method = MethodBox.SelectedItem?.ToString() ?? "";
        // Credit Card moves to GL 2100 and Cash to 1030 when present. Check, ACH and Zelle move
        // off those two back to 1010 or the first entry, and Other leaves the account as it is.
        if (method == "Credit Card")
            PaidFromBox.SelectedItem = _paidFrom.FirstOrDefault(x => x.GL == "2100") ?? PaidFromBox.SelectedItem;
        else if (method == "Cash")
            PaidFromBox.SelectedItem = _paidFrom.FirstOrDefault(x => x.GL == "1030") ?? PaidFromBox.SelectedItem;
        else if (method is "Check" or "ACH" or "Zelle")
        {
            var current = PaidFromBox.SelectedItem as BankAccountChoice;
            if (current?.GL is "2100" or "1030")
                PaidFromBox.SelectedItem = _paidFrom.FirstOrDefault(x => x.GL == "1010") ?? _paidFrom.FirstOrDefault();
        }
        SuggestCheckNumber();
    }

    private void PaidFromBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) SuggestCheckNumber();
    }

    private void SuggestCheckNumber()
    {
        var method = MethodBox.SelectedItem?.ToString() ?? "";
        if (!string.Equals(method, "Check", StringComparison.OrdinalIgnoreCase))
        {
            // Clears the reference only if it still holds the untouched suggestion. A left "1205"
            // is cleared on switching to ACH, but a typed "ZX-9" is kept.
            if (ReferenceBox.Text.Trim() == _lastSuggestedCheckNumber) ReferenceBox.Text = "";
            _lastSuggestedCheckNumber = "";
            return;
        }

        if (PaidFromBox.SelectedItem is not BankAccountChoice bank) return;
        var existing = ReferenceBox.Text.Trim();
        // A typed number is kept. A blank or still-suggested value is replaced, so changing the
        // account brings that account's number.
        if (existing.Length > 0 && existing != _lastSuggestedCheckNumber) return;
        var suggested = OutgoingCheckNumberService.Suggest(bank.GL);
        _lastSuggestedCheckNumber = suggested;
        ReferenceBox.Text = suggested;
    }

    private void UpdateReferenceLabel()
        => ReferenceLabel.Text = (MethodBox.SelectedItem?.ToString() ?? "") == "Check" ? "Check #" : "Reference";

    private void UpdatePostButtons()
    {
        var isCheck = string.Equals(MethodBox.SelectedItem?.ToString(), "Check", StringComparison.OrdinalIgnoreCase);
        PostAndPrintButton.Visibility = isCheck ? Visibility.Visible : Visibility.Collapsed;
        PostPaymentButton.Content = isCheck ? "POST CHECK WITHOUT PRINTING" : "POST PAYMENT";
    }

    private void Recalculate()
    {
        // Counts only selected rows, rounded to cents; the same figure fills both total labels.
        var total = Math.Round(_rows.Where(x => x.IsSelected).Sum(x => x.AmountToApply), 2, MidpointRounding.AwayFromZero);
        PaymentTotalText.Text = total.ToString("C2");
        AppliedText.Text = total.ToString("C2");
        SettlementStatusText.Text = total <= 0.004
            ? "Select one or more bills to pay."
            : $"Payment will reduce 2010 Accounts Payable by {total:C2}.";
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // A blank-vendor grid mixes vendors, and a payment may cover one vendor only, so selecting
        // all is refused.
        if (string.IsNullOrWhiteSpace(_loadedVendor))
        {
            MessageBox.Show("Choose a vendor or click one of its outstanding bills first. Payments can include bills for one vendor only.", "Select Vendor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _loading = true;
        // Runs as one batch under _loading so each row's handler skips, then recalculates once.
        foreach (var row in _rows) { row.AmountToApply = row.Balance; row.IsSelected = true; }
        _loading = false;
        Recalculate();
    }

    private void ClearApplications_Click(object sender, RoutedEventArgs e)
    {
        _loading = true;
        foreach (var row in _rows) { row.AmountToApply = 0; row.IsSelected = false; }
        _loading = false;
        Recalculate();
    }

    private void PostPayment_Click(object sender, RoutedEventArgs e) => PostPayment(printAfterPost: false);

    private void PostAndPrint_Click(object sender, RoutedEventArgs e) => PostPayment(printAfterPost: true);

    private void PostPayment(bool printAfterPost)
    {
        try
        {
            // The permission check runs first. Validation failures are thrown as plain exceptions
            // and shown by the catch below.
            if (!PermissionUiGuard.Allow(PermissionService.Code("AP", "Post"), "post a vendor payment")) return;
            if (!PaymentDateBox.SelectedDate.HasValue) throw new Exception("Payment Date is required.");
            var paymentDate = PaymentDateBox.SelectedDate.Value.Date;
            var vendor = VendorBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(vendor)) throw new Exception("Vendor is required.");
            var method = MethodBox.SelectedItem?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(method)) throw new Exception("Payment Method is required.");
            var reference = ReferenceBox.Text.Trim();
            if (method == "Check" && reference.Length == 0) throw new Exception("Check # is required when the payment method is Check.");
            if (PaidFromBox.SelectedItem is not BankAccountChoice paidFrom) throw new Exception("Paid From account is required.");

            // Only selected rows above 0.004 are sent, so a selected row left at zero is dropped.
            var applications = _rows.Where(x => x.IsSelected && x.AmountToApply > 0.004).ToList();
            if (applications.Count == 0) throw new Exception("Select at least one bill to pay.");
            var total = Math.Round(applications.Sum(x => x.AmountToApply), 2, MidpointRounding.AwayFromZero);
            if (total <= 0.004) throw new Exception("Payment total must be greater than zero.");

            // Shows the journal lines; any answer but Yes returns before anything is posted.
            if (MessageBox.Show($"Post vendor payment {PaymentNoText.Text} to {vendor} for {total:C2}?\n\nDr 2010 Accounts Payable {total:C2}\nCr {paidFrom.GL} {paidFrom.Name} {total:C2}",
                    "Post Vendor Payment", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var result = PurchasingMutationService.PostVendorPayment(new VendorPaymentMutationRequest(
                PaymentNoText.Text.Trim(),
                paymentDate,
                vendor,
                method,
                reference,
                paidFrom.GL,
                applications.Select(x => new VendorPaymentApplicationMutation(x.BillId, x.AmountToApply)).ToList()));

            // Follow-up work after the post runs under this label. Printing happens only for Post
            // and Print with the Check method, and setting DialogResult closes a window opened
            // with ShowDialog.
            PostCommitSafetyService.Run("Vendor payment " + PaymentNoText.Text.Trim(), () =>
            {
                if (printAfterPost && string.Equals(method, "Check", StringComparison.OrdinalIgnoreCase))
                    BusinessCheckPrintService.PrintVendorPayment(result.PaymentId);

                MessageBox.Show($"Vendor payment {PaymentNoText.Text.Trim()} posted successfully.\n\nPaid: {result.Total:C2}\nBills applied: {result.BillCount:N0}\nPaid From: {paidFrom.Display}",
                    "Vendor Payment Posted", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            });
        }
        catch (Exception ex) { PostCommitSafetyService.Show(ex, "Pay Vendor Bills", MessageBoxImage.Error); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
