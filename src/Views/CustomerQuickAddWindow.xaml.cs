/*
 * Collects a new customer's details, passes them to EstimateWorkflowService to create the record,
 * and exposes the stored name. Save closes the dialog as accepted only if both service calls
 * succeed; any exception is shown as a warning and leaves the dialog open for correction.
 */
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class CustomerQuickAddWindow : Window
    {
        /// <summary>
        /// Stays empty unless a save succeeds.
        /// </summary>
        public string SavedCustomerName { get; private set; } = "";

        public CustomerQuickAddWindow(string customerName)
        {
            InitializeComponent();

            NameBox.Text = customerName?.Trim() ?? "";

            Loaded += (_, _) => NameBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string id = EstimateWorkflowService.QuickAddCustomer(
                    NameBox.Text,
                    ContactBox.Text,
                    PhoneBox.Text,
                    EmailBox.Text);

                // Re-read by id, so this is the name as the service stored it rather than the raw
                // text box value.
                SavedCustomerName = EstimateWorkflowService.CustomerNameById(id);

                DialogResult = true;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Quick Add Customer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
