/*
 * Collects the customer, estimate number, date and project for a new estimate and returns them as
 * an EstimateStartInfo. The constructor suggests the next estimate number, loads customer names
 * and shows the job number paired with that estimate. A customer name that does not exist goes to
 * an onboarding dialog, either deferred after the customer box loses focus or directly from
 * Continue. _resolvingCustomer keeps those two paths from opening the dialog twice. Continue
 * rejects taken estimate or job numbers and stores Result.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public sealed record EstimateStartInfo(string Customer, string EstimateNo, DateTime Date, string Project);

    public partial class EstimateStartWindow : Window
    {
        /// <summary>
        /// True while the onboarding dialog is open, so focus changes it causes do not start a
        /// second resolution.
        /// </summary>
        private bool _resolvingCustomer;
        public EstimateStartInfo Result { get; private set; }

        public EstimateStartWindow(string businessType, string customer = "", string project = "")
        {
            InitializeComponent();
            BusinessTypeText.Text = businessType ?? "";

            EstimateNoBox.Text = EstimateWorkflowService.SuggestNextEstimateNumber();
            EstimateDateBox.SelectedDate = DateTime.Today;
            ProjectBox.Text = project ?? "";
            LoadCustomers();
            // Set after LoadCustomers, because that method clears the item list.
            CustomerBox.Text = customer ?? "";
            RefreshNumberHelp();
            // Re-normalizes the number and re-checks its paired job number each time the user
            // leaves the box.
            EstimateNoBox.LostFocus += (_, _) => RefreshNumberHelp();
        }

        private void LoadCustomers()
        {
            CustomerBox.Items.Clear();
            using var query = ViewReadQueryService.Create("EstimateStartWindow.xaml.Q01");
            using var reader = query.ExecuteReader();
            while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
        }

        private void RefreshNumberHelp()
        {
            try
            {
                string estimateNo = EstimateWorkflowService.NormalizeEstimateNumber(EstimateNoBox.Text);
                // Writes the normalized form back, so the box shows exactly the number that will
                // be saved.
                EstimateNoBox.Text = estimateNo;
                string jobNo = EstimateWorkflowService.PreferredJobNumber(estimateNo);
                NextJobNoBox.Text = jobNo;
                NumberHelpText.Text = EstimateWorkflowService.JobNumberExists(jobNo)
                    ? "Job " + jobNo + " is already in use. Choose another Estimate # so the Estimate and Job stay matched."
                    : $"Reserved number pair: Estimate {estimateNo} -> Job {jobNo}. The Job number carries forward automatically when converted.";
            }
            catch
            {
                NextJobNoBox.Text = "";
                NumberHelpText.Text = "Use an Estimate # such as E-1097.";
            }
        }

        private bool ResolveCustomerIfNeeded()
        {
            string customer = CustomerBox.Text.Trim();
            if (customer.Length == 0) return false;
            if (EstimateWorkflowService.CustomerExists(customer)) return true;
            // Already inside a resolution: report the name as unresolved instead of opening
            // another dialog.
            if (_resolvingCustomer) return false;

            _resolvingCustomer = true;
            try
            {
                string resolved = CustomerOnboardingDialog.Resolve(this, customer);
                // An empty result is treated as a cancel.
                if (string.IsNullOrWhiteSpace(resolved)) return false;
                // Reloads the list so the newly resolved customer appears, then selects that name.
                LoadCustomers();
                CustomerBox.Text = resolved;
                return true;
            }
            finally
            {
                // Cleared in finally, so an exception from the dialog does not leave resolution
                // blocked.
                _resolvingCustomer = false;
            }
        }

        private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _resolvingCustomer || string.IsNullOrWhiteSpace(CustomerBox.Text) || EstimateWorkflowService.CustomerExists(CustomerBox.Text.Trim()))
                return;
            // BeginInvoke queues the resolution to run after this handler returns, rather than
            // opening a modal dialog during focus processing.
            Dispatcher.BeginInvoke(new Action(() => { ResolveCustomerIfNeeded(); }));
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string customer = CustomerBox.Text.Trim();
                if (customer.Length == 0) throw new InvalidOperationException("Choose or enter a customer.");
                // An unresolved customer returns silently and leaves the dialog open for
                // correction.
                if (!EstimateWorkflowService.CustomerExists(customer) && !ResolveCustomerIfNeeded()) return;
                // Re-read because resolution may have replaced the text with the resolved name.
                customer = CustomerBox.Text.Trim();

                string estimateNo = EstimateWorkflowService.NormalizeEstimateNumber(EstimateNoBox.Text);

                if (EstimateWorkflowService.EstimateNumberExists(estimateNo, ""))
                    throw new InvalidOperationException("Estimate " + estimateNo + " already exists. Use another Estimate # or open the saved estimate.");

                string jobNo = EstimateWorkflowService.PreferredJobNumber(estimateNo);
                // A taken job number blocks the pair, and the message suggests the next estimate
                // and job numbers that match.
                if (EstimateWorkflowService.JobNumberExists(jobNo))
                {
                    string nextEstimateNo = EstimateWorkflowService.SuggestNextEstimateNumber();
                    string nextJobNo = EstimateWorkflowService.PreferredJobNumber(nextEstimateNo);
                    throw new InvalidOperationException($"Job {jobNo} already exists. The next available matched pair is {nextEstimateNo} -> {nextJobNo}.");
                }

                Result = new EstimateStartInfo(customer, estimateNo, EstimateDateBox.SelectedDate ?? DateTime.Today, ProjectBox.Text.Trim());
                DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "New Estimate", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
