/*
 * Shows gift card, tip and service charge balances and activity for a date range. The figures come
 * from one RestaurantLiabilityControlService snapshot, and that snapshot is also passed to
 * Activity to fill the detail grid. The report runs on load and on each button click.
 */
using System; using System.Windows; using System.Windows.Controls; using IxvoLor.App.Services;
namespace IxvoLor.App.Views;
public partial class RestaurantLiabilityControlView : UserControl
{
    public RestaurantLiabilityControlView()
    {
        // The range defaults to the first of the current month through today. The report runs
        // again each time the view is loaded.
        InitializeComponent(); var now = DateTime.Today; FromBox.SelectedDate = new DateTime(now.Year, now.Month, 1); ToBox.SelectedDate = now; Loaded += (_, _) => Run();
    }
    void Run_Click(object sender, RoutedEventArgs e) => Run();
    void Run()
    {
        // Each cleared date falls back to today. The grid rows come from the snapshot that was
        // just loaded. Any exception shows an error box, and the displayed values stay unchanged.
        try { var snapshot = RestaurantLiabilityControlService.Load(FromBox.SelectedDate ?? DateTime.Today, ToBox.SelectedDate ?? DateTime.Today); GiftBalanceText.Text = snapshot.GiftCardGlBalance.ToString("C2"); GiftActivityText.Text = $"Sold {snapshot.GiftCardSold:C2} | Redeemed {snapshot.GiftCardRedeemed:C2} | Net {snapshot.GiftCardNetActivity:C2}"; GiftStatusText.Text = snapshot.GiftCardStatus; TipBalanceText.Text = snapshot.TipsGlBalance.ToString("C2"); TipActivityText.Text = $"Collected {snapshot.CardTipsCollected:C2} | Paid {snapshot.EmployerTipsPaid:C2} | Net {snapshot.TipNetActivity:C2}"; TipStatusText.Text = snapshot.TipStatus; ServiceRetainedText.Text = $"{snapshot.ServiceChargeRetained:C2} retained"; ServiceActivityText.Text = $"Collected {snapshot.ServiceChargesCollected:C2} | Employee pay {snapshot.ServiceChargePay:C2}"; ActivityGrid.ItemsSource = RestaurantLiabilityControlService.Activity(snapshot); } catch (Exception ex) { MessageBox.Show(ex.Message, "Restaurant Gift Cards / Tips / Service Charges", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
