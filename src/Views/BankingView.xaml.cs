/*
 * Code-behind for a banking register screen that shows the general-ledger activity of one bank or
 * credit-card account and posts manual transactions against it. Loading runs in a fixed order:
 * reference lists and the account list are read first, then LoadRegister reads the selected
 * account's lines into _allRows with a running balance, and ApplyFilters copies the filtered,
 * newest-first subset into the grid's collection. One editor panel handles both new entries and
 * corrections, and _editingEntryId decides whether saving calls Post or Correct. Before correcting
 * or voiding a posted entry, the code checks permission, reconciled status and source, then the
 * license, then a Management PIN prompt. The _loading flag stops selection and text handlers from
 * reloading while controls are being filled in code.
 */
using Microsoft.Win32;
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxvoLor.App.Views;

public partial class BankingView : UserControl
{
    /// <summary>
    /// Bound to the grid; it holds only the filtered, sorted subset of _allRows and is rebuilt on
    /// every ApplyFilters call.
    /// </summary>
    private readonly ObservableCollection<RegisterRow> _rows = new();
    /// <summary>
    /// Every row read for the selected account, in query order, with running balances; filtering
    /// never removes anything from this list.
    /// </summary>
    private readonly List<RegisterRow> _allRows = new();
    /// <summary>
    /// Offset GL choices; the job-cost rule and BeginEdit select items from this list, which works
    /// because the combo box's ItemsSource copy holds the same objects.
    /// </summary>
    private readonly List<AccountChoice> _offsetAccounts = new();
    /// <summary>
    /// Null means the editor posts a new transaction; otherwise it is the entry being corrected.
    /// </summary>
    private string? _editingEntryId;
    /// <summary>
    /// True while lists and selections are set in code, so the handlers that check it skip their
    /// reload work.
    /// </summary>
    private bool _loading;

    public BankingView()
    {
        InitializeComponent();
        RegisterGrid.ItemsSource = _rows;
        // The payment types are fixed, and ACH is the default the editor returns to.
        foreach (string type in new[] { "Check", "ACH", "Other" }) PaymentTypeBox.Items.Add(type);
        PaymentTypeBox.SelectedItem = "ACH";
        // Reference lists load before the accounts so offset choices exist by the time the
        // register and editor use them.
        LoadReferenceLists();
        // This call also loads the register once the account selection is set.
        LoadFinancialAccounts();
    }

    private FinancialAccountRow? SelectedAccount => AccountBox.SelectedItem as FinancialAccountRow;
    /// <summary>
    /// Case-insensitive match on the account kind; with no selection this is false, so any other
    /// kind is treated as a bank account.
    /// </summary>
    private bool IsCreditCard => string.Equals(SelectedAccount?.Kind, "Credit Card", StringComparison.OrdinalIgnoreCase);

    private void LoadReferenceLists()
    {
        // All three lists are cleared first, so Refresh can reload them without duplicates.
        PayeeBox.Items.Clear(); JobBox.Items.Clear(); _offsetAccounts.Clear();
        // Each query reads only column 0 into the box, and its reader is disposed before the next
        // query opens.
        using (var q = ViewReadQueryService.Create("BankingView.xaml.Q04")) using (var reader = q.ExecuteReader())
            while (reader.Read()) PayeeBox.Items.Add(reader.GetString(0));
        using (var q = ViewReadQueryService.Create("BankingView.xaml.Q05")) using (var reader = q.ExecuteReader())
            while (reader.Read()) JobBox.Items.Add(reader.GetString(0));
        using (var q = ViewReadQueryService.Create("BankingView.xaml.Q06")) using (var reader = q.ExecuteReader())
            while (reader.Read()) _offsetAccounts.Add(new AccountChoice
            {
                Number = reader.GetString(0),
                Name = reader.GetString(1),
                Type = reader.GetString(2)
            });
        // ToList makes a new list but keeps the same AccountChoice objects, so selecting an item
        // from _offsetAccounts selects it in the box.
        OffsetAccountBox.ItemsSource = _offsetAccounts.ToList();
    }

    private void JobCostContext_Changed(object sender, RoutedEventArgs e)
    {
        // Acts only for the "Pilot / Escort Services" business profile, and never while lists are
        // being loaded.
        if (_loading || BusinessProfileService.Current != "Pilot / Escort Services") return;
        // A job is required; without one the offset the user chose is left alone.
        if (string.IsNullOrWhiteSpace(JobBox.Text.Trim())) return;

        string payee = PayeeBox.Text.Trim();
        // For example, a payee that counts as a recognized driver makes the code look for GL 5010
        // of type COGS, and any other payee looks for 5000.
        string preferredGl = IsRecognizedDriver(payee) ? "5010" : "5000";
        AccountChoice? account = _offsetAccounts.FirstOrDefault(x =>
            string.Equals(x.Number, preferredGl, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Type, "COGS", StringComparison.OrdinalIgnoreCase));

        // If the preferred number is missing, the first COGS account in query order is used; with
        // no COGS account at all the selection is unchanged.
        account ??= _offsetAccounts.FirstOrDefault(x =>
            string.Equals(x.Type, "COGS", StringComparison.OrdinalIgnoreCase));
        if (account != null) OffsetAccountBox.SelectedItem = account;
    }

    private static bool IsRecognizedDriver(string payee)
    {
        if (string.IsNullOrWhiteSpace(payee)) return false;
        // Runs one query per call, so every qualifying change in payee or job reaches the
        // database.
        using var q = ViewReadQueryService.Create("BankingView.xaml.Q08");
        q.Parameters.AddWithValue("$name", payee.Trim());
        // A null scalar counts as zero, so only a positive count marks the payee as recognized.
        return Convert.ToInt32(q.ExecuteScalar() ?? 0) > 0;
    }

    /// <summary>
    /// selectGl lets account setup put the user back on the account they had selected.
    /// </summary>
    private void LoadFinancialAccounts(string? selectGl = null)
    {
        // Setting AccountBox.SelectedItem below would raise SelectionChanged; the flag makes that
        // handler, and LoadRegister, return early.
        _loading = true;
        var accounts = new List<FinancialAccountRow>();
        using (var q = ViewReadQueryService.Create("BankingView.xaml.Q07")) using (var reader = q.ExecuteReader())
            while (reader.Read())
                accounts.Add(new FinancialAccountRow
                {
                    GL = reader.GetString(0),
                    AccountName = reader.GetString(1),
                    DisplayName = reader.GetString(2),
                    Kind = reader.GetString(3),
                    Active = reader.GetInt32(4) != 0
                });
        AccountBox.ItemsSource = accounts;
        if (accounts.Count > 0)
            AccountBox.SelectedItem = accounts.FirstOrDefault(x => x.GL == selectGl) ?? accounts[0];
        else
        {
            // With no accounts, the labels are reset here, and LoadRegister returns right away
            // because nothing is selected.
            BalanceText.Text = "$0.00";
            AccountTypeText.Text = "Not configured";
            StatusText.Text = "No bank or credit-card accounts are configured. Use ACTIONS → Bank / Card Account Setup.";
        }
        _loading = false;
        // The presentation and register are refreshed once, explicitly, after the flag clears,
        // instead of through the suppressed event.
        UpdateAccountPresentation();
        LoadRegister();
    }

    private void UpdateAccountPresentation()
    {
        if (SelectedAccount == null) return;
        AccountTypeText.Text = SelectedAccount.Kind;
        // Credit cards swap the meaning of the two amount columns: a charge raises the balance
        // owed and a payment lowers it.
        if (IsCreditCard)
        {
            IncreaseLabel.Text = "Charge";
            DecreaseLabel.Text = "Payment / Credit";
            IncreaseColumn.Header = "Charge";
            DecreaseColumn.Header = "Payment / Credit";
        }
        else
        {
            IncreaseLabel.Text = "Deposit";
            DecreaseLabel.Text = "Payment / Check";
            IncreaseColumn.Header = "Deposit";
            DecreaseColumn.Header = "Payment / Check";
        }
        // The payment-type controls also depend on the account kind, because check printing is
        // hidden for cards.
        UpdatePaymentTypePresentation();
    }

    private void LoadRegister()
    {
        // Skipped during account loading and when no account is selected; the caller then runs it
        // once the state is settled.
        if (_loading || SelectedAccount == null) return;
        _allRows.Clear();
        string gl = SelectedAccount.GL;
        using var q = ViewReadQueryService.Create("BankingView.xaml.Q01");
        q.Parameters.AddWithValue("$gl", gl);
        using var r = q.ExecuteReader();
        // The balance accumulates in the order the query returns rows, so each row's
        // RunningBalance follows that order, not the newest-first display order.
        double runningBalance = 0;
        while (r.Read())
        {
            // A date that fails to parse leaves the default value, which the row then replaces
            // with today's date.
            DateTime.TryParse(r.GetString(1), out DateTime date);
            double debit = r.GetDouble(8), credit = r.GetDouble(9);
            // For a bank account, debit 100 and credit 30 give increase 100, decrease 30 and a
            // balance change of +70. For a card, credit 100 and debit 30 give the same +70, and
            // the charge is the increase.
            double increase = IsCreditCard ? credit : debit;
            double decrease = IsCreditCard ? debit : credit;
            runningBalance += IsCreditCard ? credit - debit : debit - credit;
            _allRows.Add(new RegisterRow
            {
                EntryId = r.GetString(0), DateValue = date == default ? DateTime.Today : date,
                Ref = r.GetString(2), Payee = r.GetString(3), Memo = r.GetString(4),
                Job = r.GetString(5), Source = r.GetString(6), CreatedAt = r.GetString(7),
                IncreaseAmount = increase, DecreaseAmount = decrease, RunningBalance = runningBalance,
                OffsetAccount = r.GetString(10), IsReconciled = r.GetInt64(11) != 0,
                Status = r.GetString(12), ReversalEntryId = r.GetString(13),
                PaymentMethod = r.GetString(14)
            });
        }
        // Shows the total over all rows of the account in current-culture currency, whatever
        // filters are applied.
        BalanceText.Text = runningBalance.ToString("C2");
        UpdateLastReconciled();
        // Filtering runs last, after _allRows is complete.
        ApplyFilters();
    }

    private void UpdateLastReconciled()
    {
        if (SelectedAccount == null)
        {
            LastReconciledText.Text = "Never";
            return;
        }
        using var q = ViewReadQueryService.Create("BankingView.xaml.Q02");
        q.Parameters.AddWithValue("$gl", SelectedAccount.GL);
        // A null result or any value that does not parse as a date shows "Never"; otherwise it is
        // formatted as MM/dd/yyyy.
        string? value = q.ExecuteScalar()?.ToString();
        LastReconciledText.Text = DateTime.TryParse(value, out DateTime reconciled)
            ? reconciled.ToString("MM/dd/yyyy") : "Never";
    }

    private void ReconcileAccount_Click(object sender, RoutedEventArgs e)
    {
        // Reconciling needs the Banking Adjust permission, the same one used for corrections.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "Adjust"), "reconcile a financial account")) return;
        if (SelectedAccount == null)
        {
            MessageBox.Show("Select a bank or credit-card account first.", "Banking / Registers", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any open edit is dropped before reconciliation, so an edit is never saved after rows may
        // have become reconciled.
        CancelEditor();
        var window = new ReconciliationWindow(SelectedAccount) { Owner = Window.GetWindow(this) };
        // The register reloads only when the dialog returns true.
        if (window.ShowDialog() == true) LoadRegister();
    }

    private void ApplyFilters()
    {
        _rows.Clear();
        IEnumerable<RegisterRow> rows = _allRows;
        // Only calendar dates are compared, so both bounds include the whole day; an empty picker
        // puts no limit on that side.
        DateTime? from = FromDateBox.SelectedDate?.Date;
        DateTime? to = ToDateBox.SelectedDate?.Date;
        string search = SearchBox.Text.Trim();
        if (from != null) rows = rows.Where(x => x.DateValue.Date >= from);
        if (to != null) rows = rows.Where(x => x.DateValue.Date <= to);
        // The search term matches as a case-insensitive substring in any of six text fields,
        // including the source display text.
        if (!string.IsNullOrWhiteSpace(search))
            rows = rows.Where(x => Contains(x.Ref, search) || Contains(x.Payee, search) || Contains(x.Memo, search)
                || Contains(x.Job, search) || Contains(x.OffsetAccount, search) || Contains(x.SourceDisplay, search));
        // Newest date first; rows on the same date are ordered by their CreatedAt and EntryId
        // strings, both descending.
        foreach (RegisterRow row in rows.OrderByDescending(x => x.DateValue).ThenByDescending(x => x.CreatedAt).ThenByDescending(x => x.EntryId))
            _rows.Add(row);
        // "N0" adds thousands separators, and the plural "s" is dropped when exactly one row is
        // shown.
        StatusText.Text = SelectedAccount == null ? "" : $"{_rows.Count:N0} displayed transaction{(_rows.Count == 1 ? "" : "s")} • register is GL-driven";
    }

    private static bool Contains(string value, string search)
        => value.Contains(search, StringComparison.OrdinalIgnoreCase);

    private void AccountBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // The editor is closed because saving uses whatever account is selected at that moment, so
        // an open edit would otherwise post to the newly chosen account.
        CancelEditor();
        UpdateAccountPresentation();
        LoadRegister();
    }

    /// <summary>
    /// Both filter handlers do nothing while ClearFilters resets the controls, which then filters
    /// once.
    /// </summary>
    private void FilterDate_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) ApplyFilters(); }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (!_loading) ApplyFilters(); }

    private void NewTransaction_Click(object sender, RoutedEventArgs e)
    {
        // Creating needs the Banking Create permission; corrections and voids use other paths.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "Create"), "enter a banking transaction")) return;
        if (SelectedAccount == null) { MessageBox.Show("Set up a bank or credit-card account first.", "Banking / Registers", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Clearing the id switches the editor to new-entry mode, which also lets the
        // post-and-print button appear.
        _editingEntryId = null;
        CorrectionReasonPanel.Visibility = Visibility.Collapsed;
        CorrectionReasonBox.Text = "";
        SaveTransactionButton.Content = "POST TRANSACTION";
        EntryDateBox.SelectedDate = DateTime.Today;
        // The chained assignment blanks all four text fields.
        PaymentTypeBox.SelectedItem = "ACH"; RefBox.Text = PayeeBox.Text = MemoBox.Text = JobBox.Text = "";
        IncreaseAmountBox.Text = DecreaseAmountBox.Text = "";
        UpdatePaymentTypePresentation();
        // No offset is preselected; the job-cost rule or the user has to pick one before saving.
        OffsetAccountBox.SelectedItem = null;
        EditorHint.Text = "New manual transaction for " + SelectedAccount.DisplayName + ". IxvoLor will post the balanced GL entry automatically.";
        EditorPanel.Visibility = Visibility.Visible;
        EntryDateBox.Focus();
    }

    private void EditSelected_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: permission, a selected row, reconciled, correctable, then
        // license and PIN. The first that fails stops the edit.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "Adjust"), "correct a posted banking transaction")) return;
        if (RegisterGrid.SelectedItem is not RegisterRow row) { MessageBox.Show("Select a register transaction first.", "Banking / Registers"); return; }
        if (row.IsReconciled) { MessageBox.Show("This transaction has already been reconciled and cannot be edited from the register.", "Reconciled transaction", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (!row.IsCorrectable)
        {
            // A manual row that is not correctable has already been reversed; any other row
            // belongs to its source module.
            MessageBox.Show(row.IsManual
                ? "This manual register transaction has already been reversed and is preserved for history."
                : "This transaction came from " + row.SourceDisplay + ". Correct it from its source module instead of changing the register directly.",
                "Protected transaction", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!RequireCorrectionPin(row, "correct")) return;
        BeginEdit(row);
    }

    private void BeginEdit(RegisterRow row)
    {
        // Uses the original row's date: an entry in a closed period cannot be opened for
        // correction even after the PIN was accepted.
        if (AccountingPeriodService.IsClosed(row.DateValue))
        {
            MessageBox.Show($"{row.DateValue:MMMM yyyy} is closed. Reopen the accounting period before editing this transaction.",
                "Closed Period", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _editingEntryId = row.EntryId;
        EntryDateBox.SelectedDate = row.DateValue;
        // Rows with no stored payment method open as ACH.
        PaymentTypeBox.SelectedItem = string.IsNullOrWhiteSpace(row.PaymentMethodDisplay) ? "ACH" : row.PaymentMethodDisplay;
        RefBox.Text = row.Ref;
        // For an ACH row this call blanks RefBox again, because the reference field is hidden for
        // ACH.
        UpdatePaymentTypePresentation();
        PayeeBox.Text = row.Payee; MemoBox.Text = row.Memo; JobBox.Text = row.Job;
        // Only positive amounts are shown, as plain two-decimal text, so a zero side stays empty
        // and parses back as zero.
        IncreaseAmountBox.Text = row.IncreaseAmount > 0 ? row.IncreaseAmount.ToString("0.00") : "";
        DecreaseAmountBox.Text = row.DecreaseAmount > 0 ? row.DecreaseAmount.ToString("0.00") : "";
        // May be null when the entry's offset GL is not among the loaded choices; saving then asks
        // the user to pick one.
        OffsetAccountBox.SelectedItem = FindSingleOffsetChoice(row.EntryId);
        CorrectionReasonPanel.Visibility = Visibility.Visible;
        CorrectionReasonBox.Text = "";
        SaveTransactionButton.Content = "POST CORRECTION";
        EditorHint.Text = "Correction mode: IxvoLor will preserve the original posted entry, post an equal-and-opposite reversal, then post this replacement transaction.";
        EditorPanel.Visibility = Visibility.Visible;
    }

    private AccountChoice? FindSingleOffsetChoice(string entryId)
    {
        if (SelectedAccount == null) return null;
        // Looks up the offset GL of this entry for the selected account and maps it to the
        // matching loaded choice by number.
        using var q = ViewReadQueryService.Create("BankingView.xaml.Q03");
        q.Parameters.AddWithValue("$id", entryId); q.Parameters.AddWithValue("$gl", SelectedAccount.GL);
        string? offsetGl = q.ExecuteScalar()?.ToString();
        return _offsetAccounts.FirstOrDefault(x => x.Number == offsetGl);
    }

    private void SaveTransaction_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each validation failure throws, and the catch below shows its message; on failure
            // the editor stays open with its inputs.
            FinancialAccountRow account = SelectedAccount ?? throw new Exception("Select a bank or credit-card account.");
            AccountChoice offset = OffsetAccountBox.SelectedItem as AccountChoice ?? throw new Exception("Select the Category / Offset GL.");
            // Blank amount boxes count as zero, and unparseable text throws here before anything
            // is posted.
            double increase = ParseMoney(IncreaseAmountBox.Text);
            double decrease = ParseMoney(DecreaseAmountBox.Text);
            // The correction reason is always sent, and it is empty for new entries because the
            // reason panel was cleared.
            var request = new BankingTransactionRequest(
                (EntryDateBox.SelectedDate ?? DateTime.Today).Date, RefBox.Text.Trim(), PayeeBox.Text.Trim(), MemoBox.Text.Trim(), JobBox.Text.Trim(),
                account.GL, offset.Number, increase, decrease, IsCreditCard, CorrectionReasonBox.Text.Trim(),
                PaymentTypeBox.SelectedItem?.ToString() ?? "ACH");
            // The id set by BeginEdit sends the request to Correct; otherwise a new entry is
            // posted.
            if (_editingEntryId == null) BankingTransactionService.Post(request);
            else BankingTransactionService.Correct(_editingEntryId, request);
            // The editor closes and the register reloads only after the service call returns
            // without throwing.
            CancelEditor(); LoadRegister();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Banking / Registers", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void PaymentTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePaymentTypePresentation();

    private void UpdatePaymentTypePresentation()
    {
        // Returns if any of the three checked controls has not been assigned yet, so a
        // SelectionChanged raised before the named elements exist does nothing.
        if (PaymentTypeBox == null || ReferencePanel == null || PostPrintCheckButton == null) return;
        string paymentType = PaymentTypeBox.SelectedItem?.ToString() ?? "ACH";
        bool isCheck = string.Equals(paymentType, "Check", StringComparison.OrdinalIgnoreCase);
        bool isAch = string.Equals(paymentType, "ACH", StringComparison.OrdinalIgnoreCase);
        ReferenceLabel.Text = isCheck ? "Check #" : "Reference";
        ReferencePanel.Visibility = isAch ? Visibility.Collapsed : Visibility.Visible;
        // ACH carries no reference here, so any typed reference is dropped when ACH is chosen.
        if (isAch) RefBox.Text = "";
        // Post-and-print appears only for a Check on a bank account while entering a new
        // transaction, never during a correction.
        PostPrintCheckButton.Visibility = isCheck && !IsCreditCard && _editingEntryId == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PostPrintCheck_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            FinancialAccountRow account = SelectedAccount ?? throw new Exception("Select a checking account.");
            // The same rule as the button's visibility is checked again here.
            if (IsCreditCard || !string.Equals(PaymentTypeBox.SelectedItem?.ToString(), "Check", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Only manual Check payments from a bank account can be printed as checks.");
            AccountChoice offset = OffsetAccountBox.SelectedItem as AccountChoice ?? throw new Exception("Select the Category / Offset GL.");
            // Always posts as a new bank entry with the credit-card flag false, no correction
            // reason and the Check method, then keeps the returned id for printing.
            string entryId = BankingTransactionService.Post(new BankingTransactionRequest(
                (EntryDateBox.SelectedDate ?? DateTime.Today).Date, RefBox.Text.Trim(), PayeeBox.Text.Trim(),
                MemoBox.Text.Trim(), JobBox.Text.Trim(), account.GL, offset.Number,
                ParseMoney(IncreaseAmountBox.Text), ParseMoney(DecreaseAmountBox.Text), false, "", "Check"));

            // The entry is posted and the register reloaded before printing, so a printing error
            // shown by the catch leaves the posted transaction in place.
            CancelEditor();
            LoadRegister();
            BusinessCheckPrintService.PrintBankingEntry(entryId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Banking Check", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PrintSelectedCheck_Click(object sender, RoutedEventArgs e)
    {
        if (RegisterGrid.SelectedItem is not RegisterRow row) return;
        try
        {
            // Any printing error is shown as a warning, and the register is not changed.
            BusinessCheckPrintService.PrintBankingEntry(row.EntryId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Banking Check", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static double ParseMoney(string text)
    {
        // Blank or whitespace text means zero.
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // The current culture is tried first, so in en-US "$1,234.567" reads as 1234.567 and
        // rounds to 1234.57; Math.Round uses round-half-to-even by default.
        if (double.TryParse(text, NumberStyles.Currency, CultureInfo.CurrentCulture, out double value)) return Math.Round(value, 2);
        // Fallback: "$" and "," are stripped and the number is parsed with a "." decimal, so
        // "1,234.50" gives 1234.5 even in a culture that uses other separators.
        if (double.TryParse(text.Replace("$", "").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out value)) return Math.Round(value, 2);
        throw new Exception("'" + text + "' is not a valid amount.");
    }

    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (RegisterGrid.SelectedItem is not RegisterRow row) { MessageBox.Show("Select a register transaction first.", "Banking / Registers"); return; }
        // This order differs from editing: source and reversed rows are rejected before reconciled
        // ones.
        if (!row.IsCorrectable)
        {
            MessageBox.Show(row.IsManual
                ? "This manual register transaction has already been reversed and is preserved for history."
                : "This transaction came from " + row.SourceDisplay + ". Void or reverse it from its source module instead.",
                "Protected transaction", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (row.IsReconciled)
        {
            MessageBox.Show("This transaction has already been reconciled. Enter a new correcting transaction instead of changing reconciled history.",
                "Reconciled transaction", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!RequireCorrectionPin(row, "void")) return;
        // The reason prompt comes after the PIN check; cancelling it leaves the entry untouched.
        var prompt = new ReasonPromptWindow("Void Banking Transaction",
            "Why are you voiding the manual register transaction dated " + row.Date + "?\n\nThe original entry will remain in the register and General Ledger as Reversed.")
        { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) return;
        // The editor is closed and the register reloaded only when Void returns without throwing.
        try { BankingTransactionService.Void(row.EntryId, prompt.Reason); CancelEditor(); LoadRegister(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Void Banking Transaction", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private bool RequireCorrectionPin(RegisterRow row, string action)
    {
        // The action word becomes "correcting" or "voiding" in the license message; if the license
        // check throws, the caller stops.
        try { LicenseService.EnsureWriteAllowed(action + "ing a posted banking transaction"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        // Without a configured PIN the action is refused outright, not allowed without a prompt.
        if (!ManagementPinService.IsConfigured)
        {
            MessageBox.Show("Set a 4–8 digit Management PIN in Settings before correcting or voiding posted Banking transactions.",
                "Management PIN", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // The prompt shows the entry's reference, or its id when the reference is blank.
        string reference = string.IsNullOrWhiteSpace(row.Ref) ? row.EntryId : row.Ref;
        var prompt = new PinPromptWindow("Enter the Management PIN to " + action + " this posted Banking transaction. The original accounting entry will be preserved.",
            "Banking", reference) { Owner = Window.GetWindow(this) };
        // Only a dialog result of true counts as a valid PIN.
        return prompt.ShowDialog() == true;
    }

    private void CancelTransaction_Click(object sender, RoutedEventArgs e) => CancelEditor();

    private void CancelEditor()
    {
        // Only the mode and panel visibility are reset; the field values stay until
        // NewTransaction_Click or BeginEdit overwrites them.
        _editingEntryId = null;
        CorrectionReasonBox.Text = "";
        CorrectionReasonPanel.Visibility = Visibility.Collapsed;
        SaveTransactionButton.Content = "POST TRANSACTION";
        EditorPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Reloads reference lists and the register, but not the account list; account setup does that.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) { LoadReferenceLists(); LoadRegister(); }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // The flag stops the three control changes from each running the filter; one ApplyFilters
        // runs at the end.
        _loading = true; FromDateBox.SelectedDate = null; ToDateBox.SelectedDate = null; SearchBox.Text = ""; _loading = false; ApplyFilters();
    }

    private void AccountSetup_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "Adjust"), "manage financial accounts")) return;
        // The selected GL is saved before the dialog so it can be selected again afterward.
        string? selected = SelectedAccount?.GL;
        Window? owner = Window.GetWindow(this);
        var window = new FinancialAccountSetupWindow { Owner = owner };
        window.ShowDialog();
        // Reloads whatever the dialog result was, because accounts and offset choices may have
        // changed.
        LoadReferenceLists(); LoadFinancialAccounts(selected);
    }

    private void DownloadBankTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "View"), "download the bank transaction template")) return;

        var dialog = new SaveFileDialog
        {
            Title = "Save IxvoLor Bank Import Template",
            FileName = "IxvoLor_Bank_Transaction_Import_Template.xlsx",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true
        };

        // Passing the owning window makes the dialog modal to it; cancelling returns without
        // saving.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // Any error while writing the workbook is shown as a warning.
            BankStatementImportService.SaveTemplate(dialog.FileName);
            MessageBox.Show("Template saved. Open its Instructions sheet, then paste bank transactions into the Transactions sheet. Return to Banking → Actions → Import Bank Transactions when ready.",
                "Bank Template Ready", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bank Template Download Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ImportBankTransactions_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "Create"), "import bank statement activity")) return;
        FinancialAccountRow? account = SelectedAccount;
        if (account == null)
        {
            MessageBox.Show("Choose a bank account first.", "Bank Activity Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Completed IxvoLor Bank Template",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // The workbook is checked and read against the selected account's GL before the review
            // window opens.
            BankImportPreview preview = BankStatementImportService.Preview(dialog.FileName, account.GL);
            new BankImportReviewWindow(preview) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bank Activity Import Not Completed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ReviewImportedBankActivity_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Banking", "View"), "view imported bank activity")) return;
        FinancialAccountRow? account = SelectedAccount;
        if (account == null)
        {
            MessageBox.Show("Choose a bank account first.", "Imported Bank Activity", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // This form of the review window takes the account's GL and name instead of a fresh
            // preview.
            new BankImportReviewWindow(account.GL, account.DisplayName) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Imported Bank Activity", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ActionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActionsButton.ContextMenu == null) return;
        // Opens the button's context menu on a normal click, anchored to the button.
        ActionsButton.ContextMenu.PlacementTarget = ActionsButton;
        ActionsButton.ContextMenu.IsOpen = true;
    }

    private void RegisterGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The print-check menu item shows only for manual, correctable rows paid by Check.
        PrintSelectedCheckMenuItem.Visibility = RegisterGrid.SelectedItem is RegisterRow selected
            && selected.IsManual && selected.IsCorrectable && string.Equals(selected.PaymentMethodDisplay, "Check", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        // Rows that cannot be corrected explain why in the status line; otherwise the normal row
        // count comes back.
        if (RegisterGrid.SelectedItem is RegisterRow row && !row.IsCorrectable)
            StatusText.Text = row.IsManual
                ? "This manual register transaction is reversed and preserved for audit history."
                : "Source-linked: " + row.SourceDisplay + ". Correct this transaction from its source module.";
        else if (SelectedAccount != null)
            StatusText.Text = $"{_rows.Count:N0} displayed transaction{(_rows.Count == 1 ? "" : "s")} • register is GL-driven";
    }

    private void RegisterGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RegisterGrid.SelectedItem is not RegisterRow row) return;
        // Reconciled rows are checked first; correctable rows then go through EditSelected_Click,
        // which runs the permission and PIN checks again.
        if (row.IsReconciled) MessageBox.Show("This transaction has already been reconciled and cannot be edited from the register.", "Reconciled transaction", MessageBoxButton.OK, MessageBoxImage.Information);
        else if (row.IsCorrectable) EditSelected_Click(sender, e);
        else MessageBox.Show(row.IsManual ? "This manual register transaction has already been reversed." : "This transaction came from " + row.SourceDisplay + ". Correct it from its source module.",
            "Protected transaction", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
