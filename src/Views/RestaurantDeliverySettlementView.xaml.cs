/*
 * Records a delivery platform's payout settlement and shows how posted delivery tender,
 * settlements and deposits reconcile. Edit() gathers the form into one
 * RestaurantDeliverySettlementEdit, and the amount preview, the draft save and the post all go
 * through it. _id carries the record identity from a draft save to later saves or the post. The
 * reconciliation panel and history reload through Refresh after load, after each save or post, and
 * on demand, using the Recon date range rather than the settlement period.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class RestaurantDeliverySettlementView : UserControl
{
    /// <summary>
    /// Empty means the next save or post carries no existing record id; SaveDraft and Post replace
    /// it with the id the service returns.
    /// </summary>
    private string _id = "";

    public RestaurantDeliverySettlementView()
    {
        InitializeComponent();
        var now = DateTime.Today;
        ReconFromBox.SelectedDate = new DateTime(now.Year, now.Month, 1);
        ReconToBox.SelectedDate = now;
        Loaded += (_, _) =>
        {
            LoadDefaults();
            Refresh();
        };
    }

    private void LoadDefaults()
    {
        var e = RestaurantDeliverySettlementService.DefaultEdit();
        PlatformBox.Text = e.Platform;
        PeriodStartBox.SelectedDate = e.PeriodStart;
        PeriodEndBox.SelectedDate = e.PeriodEnd;
        SettlementDateBox.SelectedDate = e.SettlementDate;
        ClearingGLBox.Text = e.DeliveryClearingGL;
        CheckingGLBox.Text = e.CheckingGL;
        FeesGLBox.Text = e.DeliveryFeesGL;
        VarianceGLBox.Text = e.VarianceGL;
    }

    /// <summary>
    /// Snapshot of the form: unset dates fall back to today and unparsable amounts to zero. The
    /// promotions and refund accounts are fixed values, and other fees post to the delivery fees
    /// account.
    /// </summary>
    private RestaurantDeliverySettlementEdit Edit() => new()
    {
        Id = _id,
        Platform = PlatformBox.Text.Trim(),
        PeriodStart = PeriodStartBox.SelectedDate ?? DateTime.Today,
        PeriodEnd = PeriodEndBox.SelectedDate ?? DateTime.Today,
        SettlementDate = SettlementDateBox.SelectedDate ?? DateTime.Today,
        GrossSettlement = Amount(GrossBox.Text),
        CommissionFees = Amount(CommissionBox.Text),
        Promotions = Amount(PromotionsBox.Text),
        RefundsAdjustments = Amount(RefundsBox.Text),
        OtherFees = Amount(OtherFeesBox.Text),
        ActualDeposit = Amount(ActualDepositBox.Text),
        DeliveryClearingGL = ClearingGLBox.Text.Trim(),
        CheckingGL = CheckingGLBox.Text.Trim(),
        DeliveryFeesGL = FeesGLBox.Text.Trim(),
        PromotionsGL = "4070",
        RefundAdjustmentsGL = "4090",
        OtherFeesGL = FeesGLBox.Text.Trim(),
        VarianceGL = VarianceGLBox.Text.Trim(),
        Notes = NotesBox.Text ?? ""
    };

    /// <summary>
    /// Accepts currency formatting in the current culture, so under a US culture "$1,234.50" reads
    /// as 1234.50; text that fails to parse, including empty or null, counts as 0.
    /// </summary>
    private static decimal Amount(string? s) =>
        decimal.TryParse(s, NumberStyles.Currency, CultureInfo.CurrentCulture, out var value) ? value : 0m;

    private static string F(decimal value) => value.ToString("0.00");

    /// <summary>
    /// Live preview of the expected deposit and the variance; any exception is swallowed so partial
    /// input never interrupts typing.
    /// </summary>
    private void AmountChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            var edit = Edit();
            ExpectedDepositBox.Text = F(edit.ExpectedDeposit);
            VarianceBox.Text = F(edit.DepositVariance);
        }
        catch
        {
            // Keep the form forgiving while the user is editing a number.
        }
    }

    private void UsePostedTender_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var start = PeriodStartBox.SelectedDate ?? DateTime.Today;
            // A missing period end falls back to the start, giving a single-day lookup. The
            // service returns minor units, which FromMinor turns back into a decimal for the gross
            // box.
            var finish = PeriodEndBox.SelectedDate ?? start;
            GrossBox.Text = F(MoneyMath.FromMinor(
                RestaurantDeliverySettlementService.PostedDeliveryTenderForPeriod(start, finish)));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor");
        }
    }

    private void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Keeping the returned id means a second draft save or a later post reuses the same
            // record.
            _id = RestaurantDeliverySettlementService.SaveDraft(Edit());
            Refresh();
            MessageBox.Show("Delivery settlement draft saved.", "IxvoLor");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor");
        }
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _id = RestaurantDeliverySettlementService.Post(Edit());
            Refresh();
            MessageBox.Show("Delivery settlement posted and Delivery Clearing updated.", "IxvoLor");
            // Cleared only after the message is dismissed, so the next entry starts as a new
            // settlement; if Post throws, the id stays and the post can be retried.
            _id = "";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor");
        }
    }

    private void RunReconciliation_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        try
        {
            var start = ReconFromBox.SelectedDate ?? DateTime.Today;
            var finish = ReconToBox.SelectedDate ?? DateTime.Today;
            var snapshot = RestaurantDeliverySettlementService.LoadReconciliation(start, finish);
            TenderText.Text = snapshot.PostedDeliveryTender.ToString("C2");
            SettlementGrossText.Text = snapshot.PostedSettlementGross.ToString("C2");
            UnsettledText.Text = $"Unsettled {snapshot.UnsettledGross:C2}";
            DepositText.Text = snapshot.PostedActualDeposits.ToString("C2");
            FeesText.Text = $"Deductions {snapshot.PostedFees:C2}";
            ClearingText.Text = snapshot.ClearingBalance.ToString("C2");
            ReconStatusText.Text = snapshot.Status;
            HistoryGrid.ItemsSource = RestaurantDeliverySettlementService.History(100);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor");
        }
    }
}
