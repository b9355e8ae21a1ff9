/*
 * Shows collection follow-ups due as of today. From here the user can mark one complete or open
 * the customer's record. The grid is rebuilt after either action so it reflects changes.
 */
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class CollectionAlertsWindow : Window
{
    public CollectionAlertsWindow() { InitializeComponent(); Reload(); }
    private void Reload() => AlertsGrid.ItemsSource = CollectionsService.DueAlerts(DateTime.Today);
    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected the click does nothing.
        if (AlertsGrid.SelectedItem is not CollectionNote note) return;
        try { CollectionsService.CompleteFollowUp(note.Id); Reload(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Follow-up not updated"); }
    }
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (AlertsGrid.SelectedItem is not CollectionNote note) return;
        // Matches the customer by name, ignoring case, and takes the first match. For example, a
        // note for "acme ltd" finds "ACME Ltd".
        var customer = CollectionsService.Customers(DateTime.Today).FirstOrDefault(c =>
            string.Equals(c.Name, note.Customer, StringComparison.OrdinalIgnoreCase));
        if (customer is null) { MessageBox.Show("Customer record not available."); return; }
        new CollectionCustomerWindow(customer) { Owner = this }.ShowDialog();
        // Reloads whether the dialog was saved or cancelled.
        Reload();
    }
}
