/*
 * Shows one customer's contact details, outstanding balance and note history, and records a new
 * collection note. Save validates the input, passes it to CollectionsService.AddNote and closes
 * with true. Any exception, including the validation ones, is shown as a warning and the window
 * stays open.
 */
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class CollectionCustomerWindow : Window
{
    private readonly CollectionCustomer _customer;
    public CollectionCustomerWindow(CollectionCustomer customer)
    {
        _customer=customer; InitializeComponent();
        CustomerTitle.Text=customer.Name;
        ContactText.Text=$"Contact: {customer.Contact}    Phone: {customer.Phone}    Email: {customer.Email}";
        BalanceText.Text="Outstanding A/R: "+customer.BalanceDisplay;
        HistoryGrid.ItemsSource=CollectionsService.Notes(customer.Name);
    }

    private void Save_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            // A blank promise amount is treated as zero rather than rejected.
            var promised = string.IsNullOrWhiteSpace(PromiseAmountBox.Text) ? "0" : PromiseAmountBox.Text;
            // Currency style in the current culture accepts symbols, separators and parentheses.
            // Under en-US, "$1,250.00" parses to 1250 and "(5)" to -5.
            if (!decimal.TryParse(promised, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.CurrentCulture, out decimal amount))
                throw new ArgumentException("Enter a valid promise amount.");
            // With nothing selected, the method and the result both fall back to "Other".
            var method = (MethodBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";
            var result = (ResultBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";
            // This is a case-insensitive prefix test, so any result starting with "Promise to Pay"
            // needs a date.
            if (result.StartsWith("Promise to Pay", StringComparison.OrdinalIgnoreCase) && PromiseDateBox.SelectedDate is null)
                throw new ArgumentException("A promise-to-pay result requires a promised payment date.");
            // Null follow-up and promise dates are passed through as they are. The amount is
            // passed even when the result is not a promise.
            CollectionsService.AddNote(_customer.Name, method, result, NotesBox.Text, FollowUpBox.SelectedDate, amount, PromiseDateBox.SelectedDate);
            DialogResult=true;
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Collection note not saved",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
}
