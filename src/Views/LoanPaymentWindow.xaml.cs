/*
 * Posts one payment on an existing loan. The constructor checks permission, loads the debt's
 * balance, rate, schedule and default paid-from account, proposes a payment date and amount, and
 * shows a preview split. LoadDebt must run before LoadPaidFrom, since it leaves the debt's
 * paid-from GL in the window's Tag for LoadPaidFrom to select. The _ready flag keeps the change
 * handlers from recalculating while the constructor fills fields. Post_Click validates the entry,
 * sends a LoanPaymentPostRequest to LedgerMutationService, and shows the returned split before
 * closing.
 */
using System.Linq;
using System.Globalization;
using System.Windows;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class LoanPaymentWindow : Window
{
    private readonly string _debtId;
    private string _lender = "";
    /// <summary>
    /// Fallback only; LoadDebt replaces it with the debt's liability GL, which the preview text
    /// shows.
    /// </summary>
    private string _liabilityGl = "2200";
    private decimal _rate;
    /// <summary>
    /// Remaining principal; both the interest estimate and the preview cap depend on it.
    /// </summary>
    private decimal _balance;
    private decimal _scheduledPayment;
    private DateTime _nextDue;
    private readonly Dictionary<string, string> _paidFromMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// False while the constructor sets fields, so change events fired during setup don't trigger
    /// Recalculate.
    /// </summary>
    private bool _ready;

    public LoanPaymentWindow(string debtId)
    {
        PermissionService.Demand(PermissionService.Code("Assets", "Post"), "post a loan payment");
        InitializeComponent();
        _debtId = debtId;
        LoadDebt();
        LoadPaidFrom();
        // A next due date today or already past gives today; otherwise the next due date.
        PaymentDateBox.SelectedDate = _nextDue <= DateTime.Today ? DateTime.Today : _nextDue;
        // Proposes the scheduled payment unless payoff is smaller: a balance of 300 at 6% gives
        // 1.50 interest, so a 500 scheduled payment is proposed as 301.50.
        PaymentAmountBox.Text = Math.Min(_scheduledPayment, _balance + EstimateInterest()).ToString("0.00");
        _ready = true;
        // Run once directly because the handlers were gated while the amount was set.
        Recalculate();
    }

    private void LoadDebt()
    {
        using var cmd = ViewReadQueryService.Create("LoanPaymentWindow.xaml.Q01");
        cmd.Parameters.AddWithValue("$id", _debtId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The selected debt could not be found.");
        _lender = r.GetString(0);
        var principal = Convert.ToDecimal(r.GetDouble(1));
        _rate = Convert.ToDecimal(r.GetDouble(2));
        _scheduledPayment = Convert.ToDecimal(r.GetDouble(3));
        DateTime.TryParse(r.GetString(4), out var firstDate);
        _liabilityGl = r.GetString(5);
        var paymentFromGl = r.GetString(6);
        var paid = Convert.ToDecimal(r.GetDouble(7));
        var paymentsMade = r.GetInt32(8);
        // Floored at zero, so paying 10,050 on 10,000 shows a zero balance rather than a negative
        // one.
        _balance = Math.Max(0m, principal - paid);
        // The next due date is the first payment date plus one month per payment made. An unparsable date
        // falls back to today.
        _nextDue = (firstDate == default ? DateTime.Today : firstDate).AddMonths(paymentsMade);
        // The asset part appears only when column 9 holds text.
        var assetText = string.IsNullOrWhiteSpace(r.GetString(9)) ? "" : " • " + r.GetString(9) + " " + r.GetString(10);
        DebtTitleText.Text = _lender + assetText;
        BalanceText.Text = _balance.ToString("C2");
        NextDueText.Text = _nextDue.ToString("MM/dd/yyyy");
        ScheduledText.Text = _scheduledPayment.ToString("C2");
        // Tag carries the debt's paid-from GL to LoadPaidFrom.
        Tag = paymentFromGl;
    }

    private void LoadPaidFrom()
    {
        _paidFromMap.Clear();
        PaidFromBox.Items.Clear();
        using var cmd = ViewReadQueryService.Create("LoanPaymentWindow.xaml.Q02");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var display = r.GetString(0) + " — " + r.GetString(1);
            _paidFromMap[display] = r.GetString(0);
            PaidFromBox.Items.Add(display);
        }

        // Without a Tag value 1010 is tried; if that GL isn't listed either, the first account is
        // selected.
        var defaultGl = Tag?.ToString() ?? "1010";
        var selected = _paidFromMap.FirstOrDefault(x => x.Value == defaultGl).Key;
        if (!string.IsNullOrWhiteSpace(selected))
            PaidFromBox.SelectedItem = selected;
        else if (PaidFromBox.Items.Count > 0)
            PaidFromBox.SelectedIndex = 0;
    }

    private decimal EstimateInterest()
    {
        // One month of simple interest from an annual percentage: 6% on 10,000.00 gives 0.005 a
        // month and 50.00, rounded to cents with halves away from zero; the payment date plays no
        // part.
        var monthlyRate = _rate / 100m / 12m;
        return Math.Round(_balance * monthlyRate, 2, MidpointRounding.AwayFromZero);
    }

    private void Recalculate()
    {
        if (!_ready && string.IsNullOrWhiteSpace(PaymentAmountBox.Text)) return;
        if (!decimal.TryParse(PaymentAmountBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out var payment) || payment <= 0m)
        {
            PrincipalBox.Text = "";
            InterestBox.Text = "";
            PostingText.Text = "Enter a valid payment amount.";
            return;
        }

        var interest = EstimateInterest();
        var principal = payment - interest;
        // A payment under the interest previews zero principal.
        if (principal < 0m) principal = 0m;
        // Overpayment shrinks the previewed credit to payoff: a balance of 300 with 1.50 interest
        // and 400 entered shows 300 principal and 301.50 credited.
        if (principal > _balance)
        {
            principal = _balance;
            payment = principal + interest;
        }

        PrincipalBox.Text = principal.ToString("C2");
        InterestBox.Text = interest.ToString("C2");
        PostingText.Text = $"Dr {_liabilityGl} Vehicle Loan {principal:C2} • Dr 7010 Interest Expense {interest:C2} • Cr selected bank {payment:C2}";
    }

    private void PaymentAmountBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_ready) Recalculate();
    }

    private void PaymentDateBox_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_ready) Recalculate();
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Balances under half a cent count as paid off.
            if (_balance <= 0.004m) throw new InvalidOperationException("This loan is already paid in full.");
            if (PaymentDateBox.SelectedDate is null) throw new InvalidOperationException("Payment Date is required.");
            var paymentDate = PaymentDateBox.SelectedDate.Value;
            // Checked before the amount is parsed, so a closed period is reported first.
            if (AccountingPeriodService.IsClosed(paymentDate)) throw new InvalidOperationException("The selected payment date is in a closed accounting period.");
            if (!decimal.TryParse(PaymentAmountBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out var payment) || payment <= 0m)
                throw new InvalidOperationException("Enter a valid Total Payment.");
            var interest = EstimateInterest();
            var principal = payment - interest;
            // A total at or below the estimated interest is rejected, since it would pay no
            // principal.
            if (principal <= 0m) throw new InvalidOperationException("The payment is not enough to cover the calculated interest.");
            var paidDisplay = PaidFromBox.SelectedItem?.ToString() ?? "";
            if (!_paidFromMap.TryGetValue(paidDisplay, out var paidFromGl)) throw new InvalidOperationException("Select a Paid From account.");

            // The request carries the total and the estimated interest; the split and remaining
            // principal shown afterward come from the returned result.
            var result = LedgerMutationService.PostLoanPayment(new LoanPaymentPostRequest(
                _debtId, paymentDate, ReferenceBox.Text.Trim(), payment, interest, paidFromGl));

            // The confirmation and the closing are passed to PostCommitSafetyService.Run with a
            // label naming the lender.
            PostCommitSafetyService.Run("Loan payment for " + _lender, () =>
            {
                MessageBox.Show($"Loan payment posted.\n\nPrincipal: {result.Principal:C2}\nInterest: {result.Interest:C2}\nTotal: {result.Total:C2}\nRemaining principal: {result.RemainingPrincipal:C2}",
                    "Loan Payment", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            });
        }
        catch (Exception ex)
        {
            // Failures are reported as warnings through PostCommitSafetyService.Show, and
            // DialogResult is not set here.
            PostCommitSafetyService.Show(ex, "Loan Payment", MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Closes without posting.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
