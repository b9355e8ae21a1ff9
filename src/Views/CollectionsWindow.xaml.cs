using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

/// <summary>
/// Collections list: customers with open posted invoices, with their collection notes, the
/// follow-up alerts and customer statement emails opened from here.
/// </summary>
public partial class CollectionsWindow : Window
{
    public CollectionsWindow()
    {
        InitializeComponent();
        // The collection notes table is created on the way into collections, before any note is
        // read or saved.
        CollectionsService.EnsureSchema();
        Reload();
    }

    private void Reload() => CustomerGrid.ItemsSource = CollectionsService.Customers(DateTime.Today);

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerGrid.SelectedItem is not CollectionCustomer customer) return;
        new CollectionCustomerWindow(customer) { Owner = this }.ShowDialog();
    }

    private void Alerts_Click(object sender, RoutedEventArgs e)
    {
        new CollectionAlertsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Builds an open-balance statement as of today for each selected customer. Customers without
    /// a positive balance, or without an active customer record, go to the window as skipped lines.
    /// </summary>
    private void EmailStatements_Click(object sender, RoutedEventArgs e)
    {
        var selected = CustomerGrid.SelectedItems.OfType<CollectionCustomer>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Select one or more customers first.", "Collections");
            return;
        }
        try
        {
            var statements = new List<CustomerStatement>();
            var excluded = new List<string>();
            foreach (var customer in selected)
            {
                CustomerStatement statement;
                try { statement = CustomerStatementService.Build(customer.Name, DateTime.Today, CustomerStatementFormat.OpenBalancesOnly); }
                catch (InvalidOperationException ex) { excluded.Add($"SKIPPED | {customer.Name} | {ex.Message}"); continue; }
                if (CustomerStatementService.EligibleForCollectionsEmail(statement)) statements.Add(statement);
                else excluded.Add($"SKIPPED | {customer.Name} | Zero/credit balance.");
            }
            if (statements.Count == 0)
            {
                MessageBox.Show("None of the selected customers has a statement to send.\n\n" + string.Join(Environment.NewLine, excluded), "Collections");
                return;
            }
            new StatementEmailWindow(statements, excluded) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Collections", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
