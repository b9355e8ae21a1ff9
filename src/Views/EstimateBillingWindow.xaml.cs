/*
 * Lets the user choose how much of a job's contract to put on a draft invoice: the remaining
 * balance, a percentage or a fixed amount. The constructor reads the contract and already-invoiced
 * totals once and displays them. Radio and text change handlers recompute a live preview through
 * CurrentAmount. Create_Click validates the amount against Remaining, then sets BillAmount and
 * BillingDescription and closes with DialogResult true so the caller can read both.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class EstimateBillingWindow : Window
    {
        private readonly double _contract;
        private readonly double _invoiced;
        public double BillAmount { get; private set; }
        public string BillingDescription { get; private set; } = "";

        public EstimateBillingWindow(string jobNo, string customer, double contractAmount)
        {
            InitializeComponent();
            // Negative inputs are clamped to zero, so Remaining and every preview start from a
            // non-negative base.
            _contract = Math.Max(0, contractAmount);
            _invoiced = Math.Max(0, EstimateWorkflowService.ExistingInvoiceAmount(jobNo));
            JobCustomerText.Text = "Job " + jobNo + "  •  " + customer;
            ContractText.Text = _contract.ToString("C2");
            BilledText.Text = _invoiced.ToString("C2");
            RemainingText.Text = Remaining.ToString("C2");
            Loaded += (_, _) => RefreshPreview();
        }

        /// <summary>
        /// Recomputed on every read from the two fixed totals, so the preview and Create_Click
        /// always compare against the same figure.
        /// </summary>
        private double Remaining => EstimateWorkflowService.RemainingContractAmount(_contract, _invoiced);

        private static bool TryNumber(string text, out double value)
        {
            // Currency symbol and comma thousands separators are stripped first (the comma only where
            // it is not the decimal separator), so "$1,250.50" parses as 1250.5.
            string t = (text ?? "").Trim().Replace("$", "");
            if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",") t = t.Replace(",", "");
            // The invariant-culture fallback lets "12.5" parse even where the current culture uses
            // a comma decimal and rejects that text.
            return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)
                || double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
        private double CurrentAmount()
        {
            // Unparseable percent or amount text yields 0, which Create_Click later rejects as not
            // greater than zero.
            if (FullRadio.IsChecked == true) return EstimateWorkflowService.CalculateBillingAmount(_contract, _invoiced, "full", 0);
            if (PercentRadio.IsChecked == true) return TryNumber(PercentBox.Text, out double pct) ? EstimateWorkflowService.CalculateBillingAmount(_contract, _invoiced, "percent", pct) : 0;
            return TryNumber(AmountBox.Text, out double amt) ? EstimateWorkflowService.CalculateBillingAmount(_contract, _invoiced, "fixed", amt) : 0;
        }
        private void RefreshPreview()
        {
            // Change handlers can fire while InitializeComponent is still building the window,
            // before the preview elements exist; this guard skips those calls.
            if (PreviewAmountText == null) return;
            double amt = CurrentAmount();
            PreviewAmountText.Text = amt.ToString("C2");
            // The 0.004 tolerance ignores float error below half a cent, so 1000.003 against a
            // remaining 1000.00 is not flagged.
            PreviewLabel.Text = amt > Remaining + 0.004 ? $"Exceeds remaining {Remaining:C2}" : "Draft invoice amount";
        }
        private void Mode_Changed(object sender, RoutedEventArgs e) => RefreshPreview();
        private void AmountInput_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => RefreshPreview();
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            double amt = CurrentAmount();
            // Checked before the amount, so a fully invoiced job gets this message rather than the
            // zero-amount warning.
            if (Remaining <= 0.004)
            {
                MessageBox.Show("This Job is already fully invoiced based on saved invoices and drafts.", "Invoice Customer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (amt <= 0.004)
            {
                MessageBox.Show("Enter an invoice amount greater than zero.", "Invoice Customer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (amt > Remaining + 0.004)
            {
                MessageBox.Show($"The draft invoice cannot exceed the remaining contract amount of {Remaining:C2}.", "Invoice Customer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            BillAmount = amt;
            if (FullRadio.IsChecked == true) BillingDescription = "Remaining contract balance";
            else if (PercentRadio.IsChecked == true && TryNumber(PercentBox.Text, out double pct)) BillingDescription = $"{pct:0.##}% of contract";
            else BillingDescription = $"Fixed amount {amt:C2}";
            // Setting DialogResult closes the modal window; BillAmount and BillingDescription are
            // already set for the caller.
            DialogResult = true;
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
