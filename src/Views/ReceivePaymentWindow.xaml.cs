/*
 * Collects one customer payment on a single receipt. It lists outstanding invoices, lets the user
 * pick invoices and amounts to apply, balances cash, fees, discount and credit against them, and
 * posts the result. LoadCustomer fills the invoice rows, the quick pay terms and the available
 * credit, and RecalculateSettlement then derives the applied, settlement and overpayment totals.
 * The _loading flag is shared by every handler: code raises it around its own control or row
 * writes so change handlers skip work and do not recurse. _cashTouched decides whether cash is
 * auto-filled as the remainder or left as the user typed it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ReceivePaymentWindow : Window
{
    /// <summary>
    /// Bound to InvoiceGrid. Each row's PropertyChanged is subscribed when the row is added and
    /// unsubscribed before Clear in LoadCustomer, so discarded rows cannot trigger recalculation.
    /// </summary>
    private readonly ObservableCollection<PaymentInvoiceRow> _rows = new();
    private readonly List<BankAccountChoice> _banks = new();
    private readonly string? _preselectCustomer;
    private readonly string? _preselectInvoiceId;
    /// <summary>
    /// While true, control and row change handlers return early; it is raised around writes made by
    /// this code.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Becomes true once the user edits CashBox, after which recalculation no longer overwrites
    /// cash. Loading a customer, Select All and Clear reset it.
    /// </summary>
    private bool _cashTouched;
    /// <summary>
    /// Read per customer; it enables CreditUsedBox and drives the over-credit warning.
    /// </summary>
    private double _availableCredit;
    private double _quickPayPercent;
    /// <summary>
    /// When the flat amount is above zero it is used instead of the percentage.
    /// </summary>
    private double _quickPayFlat;
    private bool _quickPayAvailable;

    /// <summary>
    /// NewPayment depends on ItemsSource and on the methods and banks loaded first, so the order of
    /// these calls matters; the preselect values are consumed there.
    /// </summary>
    public ReceivePaymentWindow(string? customer = null, string? invoiceId = null)
    {
        _preselectCustomer = customer;
        _preselectInvoiceId = invoiceId;
        InitializeComponent();
        // The quick pay, EFS and hint panels appear only for the carrier settlement fee profile;
        // otherwise those fees are treated as zero everywhere below.
        bool carrierFees = IxvoLor.App.Services.BusinessProfileService.UsesCarrierSettlementFees;
        QuickPayApplyPanel.Visibility = carrierFees ? Visibility.Visible : Visibility.Collapsed;
        QuickPayFeePanel.Visibility = carrierFees ? Visibility.Visible : Visibility.Collapsed;
        EfsFeePanel.Visibility = carrierFees ? Visibility.Visible : Visibility.Collapsed;
        CarrierSettlementHintText.Visibility = carrierFees ? Visibility.Visible : Visibility.Collapsed;
        InvoiceGrid.ItemsSource = _rows;
        LoadReferenceLists();
        NewPayment();
    }

    private void LoadReferenceLists()
    {
        var methods = new List<string> { "Check", "ACH", "Credit Card", "Zelle", "Cash", "Other" };
        // EFS is offered as a method only in the carrier fee profile.
        if (IxvoLor.App.Services.BusinessProfileService.UsesCarrierSettlementFees) methods.Add("EFS");
        foreach (var method in methods) MethodBox.Items.Add(method);
        LoadCustomerChoices();
        // Each bank row supplies its GL code and display name, and the GL is what gets posted.
        using (var cmd = ViewReadQueryService.Create("ReceivePaymentWindow.xaml.Q03"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) _banks.Add(new BankAccountChoice { GL = reader.GetString(0), Name = reader.GetString(1) });
        BankBox.ItemsSource = _banks;
    }

    private void LoadCustomerChoices()
    {
        // The typed text is saved and restored around the reload so that refreshing the list keeps
        // what the user entered.
        var typed = CustomerBox.Text;
        CustomerBox.Items.Clear();
        using var cmd = ViewReadQueryService.Create("ReceivePaymentWindow.xaml.Q02");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
        CustomerBox.Text = typed;
    }

    private void NewPayment()
    {
        // Defaults are set under _loading so no handler reacts to them; the flag is lowered before
        // LoadCustomer, which manages it itself.
        _loading = true;
        PaymentDateBox.SelectedDate = DateTime.Today;
        ReceiptText.Text = NextReceiptNumber();
        MethodBox.SelectedItem = "ACH";
        // GL "1010" is preferred, then the first bank, and null if no banks were loaded.
        BankBox.SelectedItem = _banks.FirstOrDefault(x => x.GL == "1010") ?? _banks.FirstOrDefault();
        ReferenceBox.Text = "";
        CashBox.Text = "0.00";
        QuickPayFeeBox.Text = "0.00";
        EfsFeeBox.Text = "0.00";
        DiscountBox.Text = "0.00";
        CreditUsedBox.Text = "0.00";
        _cashTouched = false;
        _loading = false;
        // With no preselected customer an empty name is loaded, and the hint text then describes
        // the rows as spanning all customers.
        if (!string.IsNullOrWhiteSpace(_preselectCustomer)) { CustomerBox.Text = _preselectCustomer; LoadCustomer(_preselectCustomer!, _preselectInvoiceId); }
        else { CustomerBox.Text = ""; LoadCustomer("", null); }
        UpdateReferenceLabel();
    }

    private string NextReceiptNumber()
    {
        // A missing or non-numeric setting falls back to 1001; for example "1042" gives "R-1042".
        // The number is only read here, not advanced.
        if (!int.TryParse(SettingsService.Get("NextReceiptNumber", "1001"), out int next)) next = 1001;
        return $"R-{next}";
    }

    private void CustomerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // A list selection wins over free text in the box.
        string customer = CustomerBox.SelectedItem?.ToString() ?? CustomerBox.Text;
        LoadCustomer(customer.Trim(), null);
    }

    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        string? typed = CustomerBox.Text.Trim();
        if (typed.Length == 0) return;
        // A non-blank result from Resolve triggers a reload of the customer list so that name is
        // present, and then that customer is loaded.
        string? customer = CustomerOnboardingDialog.Resolve(this, typed);
        if (!string.IsNullOrWhiteSpace(customer)) { LoadCustomerChoices(); CustomerBox.Text = customer; LoadCustomer(customer!, null); }
    }

    private void LoadCustomer(string customer, string? preselectInvoiceId)
    {
        // Row and control writes below happen under _loading so Row_PropertyChanged stays silent
        // until the single recalculation at the end.
        _loading = true;
        foreach (var row in _rows) row.PropertyChanged -= Row_PropertyChanged;
        _rows.Clear();
        using (var cmd = ViewReadQueryService.Create("ReceivePaymentWindow.xaml.Q04"))
        {
            cmd.Parameters.AddWithValue("$c", customer);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Unparseable dates stay default and are replaced by today in the row.
                DateTime.TryParse(reader.GetString(2), out var invDate);
                DateTime.TryParse(reader.GetString(3), out var dueDate);
                double amount = reader.GetDouble(4), paid = reader.GetDouble(5);
                // Balance is clamped at zero; for example amount 500 and paid 520 gives a balance
                // of 0.
                var row = new PaymentInvoiceRow { InvoiceId = reader.GetString(0), InvoiceNo = reader.GetString(1), Customer = reader.GetString(6), DateValue = invDate == default ? DateTime.Today : invDate, DueDateValue = dueDate == default ? DateTime.Today : dueDate, OriginalAmount = amount, Paid = paid, Balance = Math.Max(0, amount - paid) };
                row.PropertyChanged += Row_PropertyChanged;
                _rows.Add(row);
            }
        }
        using (var cmd = ViewReadQueryService.Create("ReceivePaymentWindow.xaml.Q05"))
        {
            cmd.Parameters.AddWithValue("$n", customer);
            using var reader = cmd.ExecuteReader();
            // With no terms row, quick pay is disabled and both rates are zero.
            if (reader.Read()) { _quickPayAvailable = reader.GetInt32(0) != 0; _quickPayPercent = reader.GetDouble(1); _quickPayFlat = reader.GetDouble(2); }
            else { _quickPayAvailable = false; _quickPayPercent = _quickPayFlat = 0; }
        }
        _availableCredit = GetAvailableCustomerCredit(customer);
        AvailableCreditText.Text = _availableCredit.ToString("C2");
        QuickPayBox.IsEnabled = _quickPayAvailable;
        QuickPayBox.IsChecked = false;
        QuickPayBox.Content = _quickPayAvailable
            ? (_quickPayFlat > 0 ? $"Apply Quick Pay ({_quickPayFlat:C2} flat)" : $"Apply Quick Pay ({_quickPayPercent:0.##}%)")
            : "Quick Pay not enabled";
        // 0.004 serves throughout as the threshold below which a money amount counts as zero.
        CreditUsedBox.IsEnabled = _availableCredit > 0.004;
        CreditUsedBox.Text = "0.00";
        _cashTouched = false;
        PaymentInvoiceRow? preselect = null;
        // An explicit invoice id wins; otherwise a named customer with exactly one open invoice
        // gets it preselected at its full balance.
        if (!string.IsNullOrWhiteSpace(preselectInvoiceId)) preselect = _rows.FirstOrDefault(x => x.InvoiceId == preselectInvoiceId);
        if (preselect == null && _rows.Count == 1 && !string.IsNullOrWhiteSpace(customer)) preselect = _rows[0];
        if (preselect != null) { preselect.IsSelected = true; preselect.AmountToApply = preselect.Balance; }
        _loading = false;
        // Cash is auto-filled because _cashTouched was just reset.
        RecalculateSettlement(true);
        InvoiceHintText.Text = _rows.Count > 0
            ? $"{_rows.Count:N0} outstanding invoice{(_rows.Count == 1 ? "" : "s")}" + (!string.IsNullOrWhiteSpace(customer) ? $" for {customer}." : " across all customers. Select an invoice to choose its customer.")
            : "No outstanding posted invoices.";
    }

    private static double GetAvailableCustomerCredit(string customer)
    {
        using var cmd = ViewReadQueryService.Create("ReceivePaymentWindow.xaml.Q01");
        cmd.Parameters.AddWithValue("$c", customer);
        // A null scalar falls back to 0 through the coalesce.
        return Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
    }

    private void Row_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes made under _loading, including the fills below, are ignored, so the row writes
        // here do not re-enter.
        if (_loading || sender is not PaymentInvoiceRow row) return;
        // On the all-customer path the invoice picks the customer: selecting a line for a different
        // customer switches CustomerBox and reloads that customer's other outstanding invoices.
        if (e.PropertyName == "IsSelected" && row.IsSelected && !string.Equals(CustomerBox.Text.Trim(), row.Customer, StringComparison.OrdinalIgnoreCase))
        { _loading = true; CustomerBox.Text = row.Customer; _loading = false; LoadCustomer(row.Customer, row.InvoiceId); return; }
        // If an invoice is selected but its Amount to Apply is empty/zero (e.g. the box was cleared), fill it with the invoice balance so Apply is never a silent no-op.
        if (e.PropertyName == "IsSelected" && row.IsSelected && row.AmountToApply <= 0.004)
        { _loading = true; row.AmountToApply = row.Balance; _loading = false; }
        // Inverse: if the line is de-selected, clear AmountToApply so stale values do not survive in the row.
        if (e.PropertyName == "IsSelected" && !row.IsSelected && row.AmountToApply > 0)
        { _loading = true; row.AmountToApply = 0; _loading = false; }
        // Cash keeps auto-filling unless the user has typed a cash amount.
        RecalculateSettlement(!_cashTouched);
    }

    private void MethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_loading) UpdateReferenceLabel(); }
    private void UpdateReferenceLabel() { string method = MethodBox.SelectedItem?.ToString() ?? MethodBox.Text; ReferenceLabel.Text = method == "Check" ? "Check #" : "Reference"; }
    /// <summary>
    /// Typing cash marks it as user-owned, and recalculation then keeps the typed value.
    /// </summary>
    private void CashBox_TextChanged(object sender, TextChangedEventArgs e) { if (_loading) return; _cashTouched = true; RecalculateSettlement(false); }
    /// <summary>
    /// Shared by the fee, discount, credit and quick pay controls.
    /// </summary>
    private void Settlement_Changed(object sender, RoutedEventArgs e) { if (!_loading) RecalculateSettlement(!_cashTouched); }

    private void RecalculateSettlement(bool autoCash)
    {
        // Each selected row contributes its AmountToApply clamped to the range 0 to Balance; for
        // example balance 300 with 350 entered counts as 300, and -10 counts as 0.
        double apply = Math.Round(_rows.Where(x => x.IsSelected).Sum(x => Math.Min(Math.Max(0, x.AmountToApply), x.Balance)), 2, MidpointRounding.AwayFromZero);
        double quick = 0;
        // A flat fee wins over the percentage; for example apply 1000 at 3% gives 30.00, while a
        // flat 25 gives 25 whatever the amount.
        if (IxvoLor.App.Services.BusinessProfileService.UsesCarrierSettlementFees && QuickPayBox.IsChecked == true && _quickPayAvailable && apply > 0)
            quick = _quickPayFlat > 0 ? _quickPayFlat : Math.Round(apply * _quickPayPercent / 100.0, 2, MidpointRounding.AwayFromZero);
        // The fee box is written under _loading so its change handler does not start a nested
        // recalculation.
        _loading = true;
        QuickPayFeeBox.Text = quick.ToString("0.00");
        _loading = false;
        double efs = IxvoLor.App.Services.BusinessProfileService.UsesCarrierSettlementFees ? ParseMoney(EfsFeeBox.Text) : 0;
        double discount = ParseMoney(DiscountBox.Text), credit = ParseMoney(CreditUsedBox.Text);
        if (autoCash)
        {
            // Cash is the remainder, floored at zero; for example apply 1000, quick 30, efs 5,
            // discount 0 and credit 100 give 865.00.
            double cash = Math.Max(0, apply - quick - efs - discount - credit);
            _loading = true;
            CashBox.Text = cash.ToString("0.00");
            _loading = false;
        }
        // Settlement uses whatever CashBox holds, auto-filled or typed.
        double settlement = Math.Round(ParseMoney(CashBox.Text) + quick + efs + discount + credit, 2, MidpointRounding.AwayFromZero);
        // Any excess becomes new customer credit; in the example above, typing 900 cash gives 1035
        // settlement and 35.00 credit.
        double customerCredit = Math.Max(0, Math.Round(settlement - apply, 2, MidpointRounding.AwayFromZero));
        AppliedText.Text = apply.ToString("C2");
        SettlementText.Text = settlement.ToString("C2");
        NewCreditText.Text = customerCredit.ToString("C2");
        // Only one message is shown, checked in order: excess credit used, then a shortfall, then
        // an overpayment, else balanced.
        if (credit > _availableCredit + 0.004) SettlementStatusText.Text = $"Credit Used exceeds available customer credit by {(credit - _availableCredit):C2}.";
        else if (settlement + 0.004 < apply) SettlementStatusText.Text = $"Settlement is short by {(apply - settlement):C2}. Increase Cash Received or reduce Amount to Apply.";
        else if (customerCredit > 0.004) SettlementStatusText.Text = $"Overpayment will create {customerCredit:C2} in 2510 Customer Credits / Unapplied Payments.";
        else SettlementStatusText.Text = "Payment is balanced to the selected invoice applications.";
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // With a multi-customer grid, "select all" builds one receipt for one customer only. Require a
        // customer (selected on the all-customer path or already set) before selecting.
        if (string.IsNullOrWhiteSpace(CustomerBox.Text.Trim()))
        { MessageBox.Show("Choose a customer or click one of its outstanding invoices first. A receipt can cover invoices for one customer only.", "Select Customer", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Rows are changed under _loading so the per-row handler does not recalculate once per
        // row; a single recalculation follows.
        _loading = true;
        foreach (PaymentInvoiceRow row in _rows) { row.IsSelected = true; row.AmountToApply = row.Balance; }
        _loading = false;
        _cashTouched = false;
        RecalculateSettlement(true);
    }
    /// <summary>
    /// Deselects every row, zeroes its amount and hands cash back to auto-fill.
    /// </summary>
    private void ClearApplications_Click(object sender, RoutedEventArgs e) { _loading = true; foreach (PaymentInvoiceRow row in _rows) { row.IsSelected = false; row.AmountToApply = 0; } _loading = false; _cashTouched = false; RecalculateSettlement(true); }

    private void ReceivePayment_Click(object sender, RoutedEventArgs e)
    {
        // The permission check comes before any validation or posting.
        if (!IxvoLor.App.Services.PermissionUiGuard.Allow(IxvoLor.App.Services.PermissionService.Code("AR", "Post"), "post a customer payment")) return;
        try
        {
            string customer = CustomerBox.Text.Trim();
            // Each validation failure throws, and the catch below shows the message instead of
            // posting.
            if (customer.Length == 0) throw new Exception("Select a customer.");
            if (!PaymentDateBox.SelectedDate.HasValue) throw new Exception("Payment Date is required.");
            DateTime date = PaymentDateBox.SelectedDate.Value.Date;
            string method = MethodBox.SelectedItem?.ToString() ?? MethodBox.Text;
            if (string.IsNullOrWhiteSpace(method)) throw new Exception("Select a payment method.");
            string reference = ReferenceBox.Text.Trim();
            if (method == "Check" && reference.Length == 0) throw new Exception("Check # is required when Method is Check.");
            if (BankBox.SelectedItem is not BankAccountChoice bank) throw new Exception("Select the bank account receiving the payment.");
            // Only selected rows above the zero threshold are sent, each with its AmountToApply as
            // entered.
            var applications = _rows.Where(x => x.IsSelected && x.AmountToApply > 0.004).ToList();
            if (applications.Count == 0) throw new Exception("Select at least one open invoice and enter an Amount to Apply.");
            // Outside the carrier profile both fees are zero even if their boxes hold text.
            double quickPayFee = IxvoLor.App.Services.BusinessProfileService.UsesCarrierSettlementFees ? ParseMoney(QuickPayFeeBox.Text) : 0;
            double efsFee = IxvoLor.App.Services.BusinessProfileService.UsesCarrierSettlementFees ? ParseMoney(EfsFeeBox.Text) : 0;
            double discount = ParseMoney(DiscountBox.Text);
            double customerCreditApplied = ParseMoney(CreditUsedBox.Text);
            double cashReceived = ParseMoney(CashBox.Text);
            // The returned CashReceived, Applied and CustomerCredit values feed the confirmation
            // message.
            var result = IxvoLor.App.Services.SalesMutationService.ReceiveCustomerPayment(new IxvoLor.App.Services.CustomerPaymentMutationRequest(
                ReceiptText.Text.Trim(), date, customer, method, reference, bank.GL, cashReceived, quickPayFee,
                efsFee, discount, customerCreditApplied, applications.Select(x => new IxvoLor.App.Services.CustomerPaymentApplication(x.InvoiceId, x.AmountToApply)).ToList()));
            // The confirmation, DialogResult and Close run through PostCommitSafetyService.Run
            // under a label naming the receipt.
            PostCommitSafetyService.Run("Customer payment " + ReceiptText.Text.Trim(), () =>
            {
                MessageBox.Show($"Payment {ReceiptText.Text.Trim()} was posted successfully.\n\nCash Received: {result.CashReceived:C2}\nApplied to A/R: {result.Applied:C2}" +
                    (result.CustomerCredit > 0.004 ? $"\nCustomer Credit: {result.CustomerCredit:C2}" : ""), "Payment Posted", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            });
        }
        catch (Exception ex) { PostCommitSafetyService.Show(ex, "Receive Customer Payment", MessageBoxImage.Error); }
    }

    private static double ParseMoney(string? text)
    {
        // The dollar sign and the current culture's group separator are stripped, then parsing
        // tries the current culture and then the invariant one; for example "$1,234.50" in an
        // en-US culture gives 1234.5, and unparseable text gives 0.
        string normalized = (text ?? "").Replace("$", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim();
        return double.TryParse(normalized, NumberStyles.Any, CultureInfo.CurrentCulture, out double value) || double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
