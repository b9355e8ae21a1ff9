/*
 * Lets the user reconcile one financial account against a statement. The constructor checks
 * permission, proposes a statement period that begins the day after the last reconciled end (or on
 * the first of this month), and pre-fills the beginning balance before loading ledger entries into
 * `_items`. Ticking a row's IsCleared, editing a balance box or moving the grid cell reruns
 * Recalculate. Recalculate compares the cleared balance with the statement ending balance and
 * enables Finish only when they agree to within half a cent. Finish repeats every check with
 * strict parsing, then passes the cleared entry ids to LedgerMutationService. The `_loading` flag
 * silences the change handlers while code sets the fields itself.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace IxvoLor.App.Views
{
    public partial class ReconciliationWindow
    {
        private readonly FinancialAccountRow _account;
        /// <summary>
        /// For credit card accounts a ledger credit counts as an increase (a charge) and a debit as
        /// a decrease, the reverse of other accounts.
        /// </summary>
        private readonly bool _isCreditCard;
        /// <summary>
        /// Rows bound to ItemsGrid; each row carries an Item_PropertyChanged subscription that is
        /// removed before the list is cleared.
        /// </summary>
        private readonly ObservableCollection<ReconciliationItemRow> _items = new();
        /// <summary>
        /// Starts true so that control events raised while the constructor fills the fields neither
        /// reload nor recalculate.
        /// </summary>
        private bool _loading = true;

        public ReconciliationWindow(FinancialAccountRow account)
        {
            PermissionService.Demand(
                PermissionService.Code("Banking", "Adjust"),
                "reconcile a financial account");

            InitializeComponent();
            _account = account;
            // The Kind text is matched without regard to case.
            _isCreditCard = string.Equals(account.Kind, "Credit Card", StringComparison.OrdinalIgnoreCase);
            ItemsGrid.ItemsSource = _items;

            AccountText.Text = $"{account.DisplayName} ({account.GL}) • {account.Kind}";
            IncreaseColumn.Header = _isCreditCard ? "Charge" : "Deposit";
            DecreaseColumn.Header = _isCreditCard ? "Payment / Credit" : "Payment / Check";

            var today = DateTime.Today;
            DateTime? lastReconciledEnd = GetLastReconciliationEnd();
            // With no earlier reconciliation the period starts on the first of the current month.
            var nextStart = lastReconciledEnd.HasValue ? lastReconciledEnd.Value.AddDays(1) : new DateTime(today.Year, today.Month, 1);
            StatementStartBox.SelectedDate = nextStart;
            // The end is one day short of a month after the start: a start on the 1st ends on the
            // month's last day, and a start on the 15th ends on the 14th of the next month.
            StatementEndBox.SelectedDate = nextStart.AddMonths(1).AddDays(-1);
            BeginningBalanceBox.Text = GetSuggestedBeginningBalance(nextStart).ToString("0.00");
            EndingBalanceBox.Text = "0.00";
            // Cleared before the call because LoadTransactions returns at once while `_loading` is
            // true.
            _loading = false;
            LoadTransactions();
        }

        private DateTime? GetLastReconciliationEnd()
        {
            using var cmd = ViewReadQueryService.Create("ReconciliationWindow.xaml.Q01");
            cmd.Parameters.AddWithValue("$gl", _account.GL);
            var value = cmd.ExecuteScalar()?.ToString();
            // A null or unparseable result means the account has no reconciliation yet.
            return DateTime.TryParse(value, out var dt) ? dt.Date : null;
        }

        private double GetSuggestedBeginningBalance(DateTime start)
        {
            using var cmd = ViewReadQueryService.Create("ReconciliationWindow.xaml.Q02");
            cmd.Parameters.AddWithValue("$gl", _account.GL);
            cmd.Parameters.AddWithValue("$start", start.ToString("yyyy-MM-dd"));
            var value = cmd.ExecuteScalar();
            // No row or a database NULL suggests a beginning balance of zero.
            if (value == null || value == DBNull.Value) return 0;
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private DateTime GetInitialReconciliationStart(DateTime currentStart)
        {
            using var cmd = ViewReadQueryService.Create("ReconciliationWindow.xaml.Q03");
            cmd.Parameters.AddWithValue("$gl", _account.GL);
            var value = cmd.ExecuteScalar()?.ToString();
            // Falls back to the statement start only when the query gives no parseable date.
            return DateTime.TryParse(value, out var ledgerStart) ? ledgerStart.Date : currentStart.Date;
        }

        private void LoadTransactions()
        {
            if (_loading) return;
            var start = StatementStartBox.SelectedDate ?? DateTime.Today;
            var end = StatementEndBox.SelectedDate ?? start.AddMonths(1).AddDays(-1);
            // Rows are fetched from this date, not from the statement start, so entries dated
            // earlier can still be listed and cleared.
            DateTime txStart = GetInitialReconciliationStart(start);
            // Unsubscribing first keeps discarded rows from calling Recalculate.
            foreach (var old in _items) old.PropertyChanged -= Item_PropertyChanged;
            _items.Clear();

            using var cmd = ViewReadQueryService.Create("ReconciliationWindow.xaml.Q04");
            cmd.Parameters.AddWithValue("$gl", _account.GL);
            cmd.Parameters.AddWithValue("$from", txStart.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$to", end.ToString("yyyy-MM-dd"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // An unparseable date leaves `date` at default, which is then shown as today.
                DateTime.TryParse(r.GetString(1), out var date);
                // Columns 7 and 8 hold the debit and credit amounts, mapped to Increase and
                // Decrease according to `_isCreditCard`.
                double debit = r.GetDouble(7), credit = r.GetDouble(8);
                var item = new ReconciliationItemRow
                {
                    EntryId = r.GetString(0),
                    DateValue = date == default ? DateTime.Today : date,
                    Ref = r.GetString(2),
                    Payee = r.GetString(3),
                    Memo = r.GetString(4),
                    Job = r.GetString(5),
                    Source = string.IsNullOrWhiteSpace(r.GetString(6)) ? "Journal" : r.GetString(6),
                    IncreaseAmount = _isCreditCard ? credit : debit,
                    DecreaseAmount = _isCreditCard ? debit : credit
                };
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }
            // Totals must be refreshed because every row was replaced.
            Recalculate();
        }

        private void Item_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes to other properties do not affect the totals.
            if (e.PropertyName == nameof(ReconciliationItemRow.IsCleared)) Recalculate();
        }

        private void Recalculate()
        {
            double beginning = TryMoney(BeginningBalanceBox.Text);
            double ending = TryMoney(EndingBalanceBox.Text);
            double increaseTotal = _items.Where(x => x.IsCleared).Sum(x => x.IncreaseAmount);
            double decreaseTotal = _items.Where(x => x.IsCleared).Sum(x => x.DecreaseAmount);
            // For example, a beginning balance of 100.00 with 50.00 cleared increases and 30.00
            // cleared decreases gives 120.00; an ending balance of 120.00 makes the difference 0
            // and enables Finish.
            double clearedBalance = beginning + increaseTotal - decreaseTotal;
            double diff = ending - clearedBalance;

            ClearedIncreaseText.Text = increaseTotal.ToString("C2");
            ClearedDecreaseText.Text = decreaseTotal.ToString("C2");
            ClearedBalanceText.Text = clearedBalance.ToString("C2");
            // The custom format puts the minus sign before the dollar sign, as in -$5.00.
            DifferenceText.Text = diff.ToString("$#,##0.00;-$#,##0.00");
            // The half-cent tolerance absorbs double rounding error, so a difference that shows as
            // $0.00 counts as balanced.
            FinishButton.IsEnabled = Math.Abs(diff) < 0.005;
            StatusText.Text = $"{_items.Count(x => x.IsCleared):N0} cleared of {_items.Count:N0} available transaction{(_items.Count == 1 ? "" : "s")}";
        }

        /// <summary>
        /// Never throws, so half-typed text counts as 0 during live recalculation;
        /// FinishButton_Click uses the strict ParseMoney instead.
        /// </summary>
        private static double TryMoney(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            if (double.TryParse(text, NumberStyles.Currency, CultureInfo.CurrentCulture, out double d)) return Math.Round(d, 2);
            // Second try: strips `$` and commas and parses invariantly, so "$1,234.50" gives
            // 1234.5 even when the current culture rejects it.
            if (double.TryParse(text.Replace("$", "").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return Math.Round(d, 2);
            return 0;
        }

        private void StatementStartBox_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loading || StatementStartBox.SelectedDate == null) return;
            // `_loading` is set so that changing the end box here does not trigger a second reload
            // before this handler's own reload.
            _loading = true;
            DateTime start = StatementStartBox.SelectedDate.Value.Date;
            StatementEndBox.SelectedDate = start.AddMonths(1).AddDays(-1);
            BeginningBalanceBox.Text = GetSuggestedBeginningBalance(start).ToString("0.00");
            _loading = false;
            LoadTransactions();
        }

        private void StatementEndBox_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loading) return;
            LoadTransactions();
        }

        private void BalanceBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_loading) return;
            Recalculate();
        }

        /// <summary>
        /// Also recalculates after a cell edit commits, which covers a cleared checkbox edited
        /// directly in the grid.
        /// </summary>
        private void ItemsGrid_CurrentCellChanged(object sender, EventArgs e) { Recalculate(); }

        private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var item in _items) item.IsCleared = true;
            Recalculate();
        }

        private void ClearAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var item in _items) item.IsCleared = false;
            Recalculate();
        }

        private void FinishButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Validation failures are thrown as exceptions so the catch below shows the
                // message and the window stays open.
                if (StatementStartBox.SelectedDate == null) throw new Exception("Enter the statement start date.");
                if (StatementEndBox.SelectedDate == null) throw new Exception("Enter the statement end date.");
                DateTime start = StatementStartBox.SelectedDate.Value;
                DateTime end = StatementEndBox.SelectedDate.Value;
                if (end < start) throw new Exception("Statement End cannot be before Statement Start.");
                // The stored value is read again now, so the overlap check uses the current
                // database state rather than the value loaded when the window opened.
                var lastReconciledEnd = GetLastReconciliationEnd();
                if (lastReconciledEnd.HasValue && start.Date <= lastReconciledEnd.Value.Date)
                    throw new Exception($"This account is already reconciled through {lastReconciledEnd.Value:MM/dd/yyyy}. Start the next reconciliation after that date.");
                // Strict parsing, so an invalid balance stops the save instead of being treated as
                // 0.
                double beginning = ParseMoney(BeginningBalanceBox.Text, "Beginning Balance");
                double ending = ParseMoney(EndingBalanceBox.Text, "Statement Ending Balance");
                double increaseTotal = _items.Where(x => x.IsCleared).Sum(x => x.IncreaseAmount);
                double decreaseTotal = _items.Where(x => x.IsCleared).Sum(x => x.DecreaseAmount);
                double clearedBalance = beginning + increaseTotal - decreaseTotal;
                double diff = ending - clearedBalance;
                // Same half-cent tolerance as Recalculate, so the enabled state of Finish and this
                // check agree.
                if (Math.Abs(diff) >= 0.005) throw new Exception($"The reconciliation difference must be $0.00. Current difference: {diff:C2}");

                // Only the ids of cleared rows are sent, together with the period and both
                // balances.
                LedgerMutationService.FinishReconciliation(new ReconciliationFinishRequest(_account.GL, _account.DisplayName, start, end, beginning, ending, _items.Where(x => x.IsCleared).Select(x => x.EntryId).ToList()));
                // The confirmation, DialogResult and Close run only after FinishReconciliation has
                // returned without throwing.
                PostCommitSafetyService.Run("Reconciliation for " + _account.DisplayName, () =>
                {
                    System.Windows.MessageBox.Show($"Reconciliation complete for {_account.DisplayName}.\n\nStatement ending balance: {ending:C2}\nDifference: $0.00", "IxvoLor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                });
            }
            catch (Exception ex)
            {
                PostCommitSafetyService.Show(ex, "Reconciliation", System.Windows.MessageBoxImage.Error);
            }
        }

        private static double ParseMoney(string? text, string field)
        {
            // On null text both parses fail and the field name is reported.
            if (double.TryParse(text, NumberStyles.Currency, CultureInfo.CurrentCulture, out double d)) return Math.Round(d, 2);
            if (double.TryParse((text ?? "").Replace("$", "").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return Math.Round(d, 2);
            throw new Exception(field + " is not a valid amount.");
        }

        /// <summary>
        /// Closes without setting DialogResult, so nothing is saved.
        /// </summary>
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e) { Close(); }
    }
}
