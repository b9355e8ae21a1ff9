/*
 * Shows net sales, shift and posted labor, prime cost, sales per labor hour, overtime and a
 * per-role grid for a date range. A single snapshot from RestaurantLaborPrimeCostService feeds
 * every field. The report runs when the view loads and again on each button click.
 */
using System; using System.Windows; using System.Windows.Controls; using IxvoLor.App.Services;
namespace IxvoLor.App.Views;
public partial class RestaurantLaborPrimeCostView : UserControl
{
    public RestaurantLaborPrimeCostView()
    {
        // The range defaults to the first of the current month through today. The Loaded handler
        // runs the report each time the view is loaded.
        InitializeComponent(); var now = DateTime.Today; FromBox.SelectedDate = new DateTime(now.Year, now.Month, 1); ToBox.SelectedDate = now; Loaded += (_, _) => Run();
    }
    void Run_Click(object sender, RoutedEventArgs e) => Run();
    void Run()
    {
        // A cleared date falls back to today. Any failure shows an error box instead of
        // propagating, and the fields keep their previous values.
        try { var from = FromBox.SelectedDate ?? DateTime.Today; var to = ToBox.SelectedDate ?? DateTime.Today; var snapshot = RestaurantLaborPrimeCostService.Load(from, to); SalesText.Text = snapshot.NetSales.ToString("C2"); ShiftLaborText.Text = $"{snapshot.ShiftLabor:C2} / {snapshot.ShiftLaborPercent:N1}%"; PostedLaborText.Text = $"{snapshot.PostedLabor:C2} / {snapshot.PostedLaborPercent:N1}%"; PrimeText.Text = $"{snapshot.OperatingPrimeCost:C2} / {snapshot.OperatingPrimeCostPercent:N1}%"; SalesHourText.Text = snapshot.SalesPerLaborHour.ToString("C2"); OvertimeText.Text = $"{snapshot.OvertimePremium:C2} ({snapshot.OvertimeHours:N2} hrs)"; ReconciliationText.Text = $"Posted vs shift labor: {snapshot.LaborReconciliation:C2}   |   Posted prime cost: {snapshot.PostedPrimeCost:C2} ({snapshot.PostedPrimeCostPercent:N1}%)   |   Service-charge pay included in shift labor: {snapshot.ServiceChargePay:C2}"; RoleGrid.ItemsSource = snapshot.Roles; } catch (Exception ex) { MessageBox.Show(ex.Message, "Restaurant Labor & Prime Cost", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
