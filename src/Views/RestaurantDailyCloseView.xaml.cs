/*
 * A WPF control for entering, totalling, saving, posting and reversing one restaurant business
 * day's close. Current() reads every text box into a RestaurantDailyCloseEdit. Apply() writes a
 * loaded record back under the _loading flag and then recomputes the displayed totals once.
 * LoadDate() fetches the record and its status and locks editing once the day is Posted or
 * Reversed. Save, post and reverse each pass a permission check first, with reverse also needing
 * the Management PIN, and each success reloads both the date and the history grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class RestaurantDailyCloseView : UserControl
{
    /// <summary>
    /// Set while code itself fills boxes or the date picker, so the change handlers skip their work
    /// instead of reloading or recomputing halfway through a fill.
    /// </summary>
    private bool _loading;

    public RestaurantDailyCloseView()
    {
        InitializeComponent();
        // Construction fails outright for any other business profile, so the control cannot be
        // shown there.
        if (BusinessProfileService.Current != "Restaurant / Food Service") throw new InvalidOperationException("Restaurant Daily Close is available only for Restaurant / Food Service companies.");
        BusinessDateBox.SelectedDate = DateTime.Today;
        // Loading waits for Loaded because LoadDate and RefreshTotals return early while IsLoaded
        // is false, so the SelectedDate change on the line above does nothing yet.
        Loaded += (_, _) => { LoadDate(); LoadHistory(); };
    }

    private static decimal Amount(string? text)
    {
        // A blank or whitespace-only box counts as zero rather than failing.
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        // Strips "$" and the thousands separator before parsing, so "$1,234.50" reads as 1234.50. A parenthesised
        // value such as "(12.00)" parses as -12 and is then clamped to 0, as is any other negative
        // value or unparseable text. Every amount field is therefore zero or more.
        return decimal.TryParse(text.Trim().Replace("$", "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, ""), System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowParentheses, System.Globalization.CultureInfo.CurrentCulture, out var x) ? Math.Max(0m, x) : 0m;
    }
    /// <summary>
    /// Two decimals with no currency symbol, in the current culture, a form Amount reads back
    /// unchanged.
    /// </summary>
    private static string F(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Builds a fresh snapshot on every call. A cleared date picker falls back to today, and GL
    /// codes are trimmed. RefreshTotals and the post confirmation both read their derived totals
    /// from this object.
    /// </summary>
    private RestaurantDailyCloseEdit Current() => new()
    {
        BusinessDate = BusinessDateBox.SelectedDate ?? DateTime.Today,
        FoodSales = Amount(FoodSalesBox.Text), BeverageSales = Amount(BeverageSalesBox.Text), CateringSales = Amount(CateringSalesBox.Text), DeliverySales = Amount(DeliverySalesBox.Text), ServiceChargeRevenue = Amount(ServiceChargeBox.Text), PrivateEventSales = Amount(PrivateEventBox.Text), OtherSales = Amount(OtherSalesBox.Text),
        DiscountsComps = Amount(DiscountsBox.Text), RefundsVoids = Amount(RefundsBox.Text), SalesTax = Amount(SalesTaxBox.Text), CardTips = Amount(CardTipsBox.Text), GiftCardsSold = Amount(GiftCardsSoldBox.Text),
        CashTender = Amount(CashTenderBox.Text), CardTender = Amount(CardTenderBox.Text), DeliveryAppTender = Amount(DeliveryTenderBox.Text), GiftCardsRedeemed = Amount(GiftCardsRedeemedBox.Text), BeginningCash = Amount(BeginningCashBox.Text), ActualCashCount = Amount(ActualCashBox.Text), DepositAmount = Amount(DepositBox.Text), Notes = NotesBox.Text ?? "",
        CashGL = CashGLBox.Text.Trim(), CardClearingGL = CardGLBox.Text.Trim(), DeliveryClearingGL = DeliveryGLBox.Text.Trim(), DepositCheckingGL = CheckingGLBox.Text.Trim(), GiftCardLiabilityGL = GiftCardGLBox.Text.Trim(), TipLiabilityGL = TipsGLBox.Text.Trim(), SalesTaxLiabilityGL = SalesTaxGLBox.Text.Trim(), CashOverShortGL = CashVarianceGLBox.Text.Trim()
    };
    private void Apply(RestaurantDailyCloseEdit e)
    {
        // Each Text assignment below raises Input_Changed. With the flag set, those calls skip
        // RefreshTotals, and the single refresh after finally runs on the fully filled form.
        _loading = true;
        try
        {
            FoodSalesBox.Text=F(e.FoodSales);BeverageSalesBox.Text=F(e.BeverageSales);CateringSalesBox.Text=F(e.CateringSales);DeliverySalesBox.Text=F(e.DeliverySales);ServiceChargeBox.Text=F(e.ServiceChargeRevenue);PrivateEventBox.Text=F(e.PrivateEventSales);OtherSalesBox.Text=F(e.OtherSales);
            DiscountsBox.Text=F(e.DiscountsComps);RefundsBox.Text=F(e.RefundsVoids);SalesTaxBox.Text=F(e.SalesTax);CardTipsBox.Text=F(e.CardTips);GiftCardsSoldBox.Text=F(e.GiftCardsSold);CashTenderBox.Text=F(e.CashTender);CardTenderBox.Text=F(e.CardTender);DeliveryTenderBox.Text=F(e.DeliveryAppTender);GiftCardsRedeemedBox.Text=F(e.GiftCardsRedeemed);
            BeginningCashBox.Text=F(e.BeginningCash);ActualCashBox.Text=F(e.ActualCashCount);DepositBox.Text=F(e.DepositAmount);NotesBox.Text=e.Notes;CashGLBox.Text=e.CashGL;CardGLBox.Text=e.CardClearingGL;DeliveryGLBox.Text=e.DeliveryClearingGL;CheckingGLBox.Text=e.DepositCheckingGL;GiftCardGLBox.Text=e.GiftCardLiabilityGL;TipsGLBox.Text=e.TipLiabilityGL;SalesTaxGLBox.Text=e.SalesTaxLiabilityGL;CashVarianceGLBox.Text=e.CashOverShortGL;
        }
        finally{_loading=false;}
        RefreshTotals();
    }
    private void LoadDate()
    {
        if(!IsLoaded)return;
        // Status and revision come from the History(366) rows matching the date. No matching row
        // shows plain "Draft". A Posted row with Revision 2 shows "Posted — Rev 2". Posted or
        // Reversed disables the entry panel and both action buttons.
        try{var d=BusinessDateBox.SelectedDate??DateTime.Today;Apply(RestaurantDailyCloseService.Load(d));var row=RestaurantDailyCloseService.History(366).FirstOrDefault(x=>x.BusinessDate.Date==d.Date);var s=row?.Status??"Draft";StatusText.Text=row is null?s:$"{s} — Rev {row.Revision}";var l=s=="Posted"||s=="Reversed";EntryPanel.IsEnabled=!l;SaveDraftButton.IsEnabled=!l;PostCloseButton.IsEnabled=!l;}
        catch(Exception ex){MessageBox.Show(ex.Message,"Restaurant Daily Close",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    /// <summary>
    /// Fills the grid from History(60). Failures show a message and leave the previous rows in
    /// place.
    /// </summary>
    private void LoadHistory(){try{HistoryGrid.ItemsSource=RestaurantDailyCloseService.History(60);}catch(Exception ex){MessageBox.Show(ex.Message,"Restaurant Daily Close",MessageBoxButton.OK,MessageBoxImage.Error);}}
    private void BusinessDate_Changed(object sender,SelectionChangedEventArgs e){if(!_loading&&IsLoaded)LoadDate();}
    private void Input_Changed(object sender,TextChangedEventArgs e){if(!_loading&&IsLoaded)RefreshTotals();}
    private void RefreshTotals()
    {
        // The tender difference turns green only when MoneyMath.ToMinor of it is zero, and red for
        // any other value, positive or negative.
        if(!IsLoaded)return;var e=Current();GrossSalesText.Text=e.GrossSales.ToString("C2");NetSalesText.Text=e.NetSales.ToString("C2");ExpectedReceiptsText.Text=e.ExpectedReceipts.ToString("C2");TenderTotalText.Text=e.TenderTotal.ToString("C2");TenderDifferenceText.Text=e.TenderDifference.ToString("C2");TenderDifferenceText.Foreground=MoneyMath.ToMinor(e.TenderDifference)==0?new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11,122,73)):new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(176,31,36));ExpectedCashText.Text=e.ExpectedCash.ToString("C2");CashVarianceText.Text=e.CashOverShort.ToString("C2");EndingCashText.Text=$"Ending drawer: {e.EndingCash:C2}";
    }
    private void SaveDraft_Click(object sender,RoutedEventArgs e)
    {
        // The permission check runs before the draft is read or saved. A refusal returns without a
        // message from this method.
        if(!PermissionUiGuard.Allow(PermissionService.Code("CashSales","Edit"),"save a Restaurant Daily Close draft"))return;
        try{RestaurantDailyCloseService.SaveDraft(Current());LoadDate();LoadHistory();MessageBox.Show("Restaurant Daily Close draft saved.","Restaurant Daily Close",MessageBoxButton.OK,MessageBoxImage.Information);}catch(Exception ex){MessageBox.Show(ex.Message,"Restaurant Daily Close",MessageBoxButton.OK,MessageBoxImage.Error);}          
    }
    private void PostClose_Click(object sender,RoutedEventArgs e)
    {
        if(!PermissionUiGuard.Allow(PermissionService.Code("CashSales","Post"),"close and post the restaurant business day"))return;
        // BuildPostingLines runs before the prompt and its result is discarded, so any error it
        // raises aborts the close before the user is asked. Post commits only on Yes. The reload
        // afterwards goes through PostCommitSafetyService.Run, and every exception goes through
        // PostCommitSafetyService.Show.
        try{var d=Current();RestaurantDailyCloseService.BuildPostingLines(d);if(MessageBox.Show($"Close {d.BusinessDate:d}?\n\nNet sales: {d.NetSales:C2}\nSales tax: {d.SalesTax:C2}\nCard tips: {d.CardTips:C2}\nTender difference: {d.TenderDifference:C2}\nCash over/(short): {d.CashOverShort:C2}\nDeposit: {d.DepositAmount:C2}\n\nPosting locks this business date. A correction requires a controlled reversal.","Review & Close Day",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;RestaurantDailyCloseService.Post(d);PostCommitSafetyService.Run($"Restaurant Daily Close {d.BusinessDate:d}",()=>{LoadDate();LoadHistory();});}    
        catch(Exception ex){PostCommitSafetyService.Show(ex,"Restaurant Daily Close",MessageBoxImage.Error);}    
    }
    /// <summary>
    /// The date is set with _loading raised, so BusinessDate_Changed does not fire its own
    /// LoadDate. LoadDate then runs exactly once. A selection made while loading is ignored.
    /// </summary>
    private void HistoryGrid_SelectionChanged(object sender,SelectionChangedEventArgs e){if(_loading||HistoryGrid.SelectedItem is not RestaurantDailyCloseRow x)return;_loading=true;BusinessDateBox.SelectedDate=x.BusinessDate;_loading=false;LoadDate();}
    private void ReverseSelected_Click(object sender,RoutedEventArgs e)
    {
        if(!PermissionUiGuard.Allow(PermissionService.Code("CashSales","VoidReverse"),"reverse a posted Restaurant Daily Close"))return;
        if(HistoryGrid.SelectedItem is not RestaurantDailyCloseRow x){MessageBox.Show("Select a posted Restaurant Daily Close first.","Restaurant Daily Close",MessageBoxButton.OK,MessageBoxImage.Information);return;}
        // Draft and Reversed rows are both refused here, which stops a day from being reversed
        // twice.
        if(x.Status!="Posted"){MessageBox.Show("Only a posted Restaurant Daily Close can be reversed.","Restaurant Daily Close",MessageBoxButton.OK,MessageBoxImage.Information);return;}
        // Without a configured PIN the reversal stops before any prompt appears.
        if(!ManagementPinService.IsConfigured){MessageBox.Show("Set the Management PIN in Settings before reversing a posted Restaurant Daily Close.","Management PIN Required",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        // The prompt receives the business date as yyyy-MM-dd and is owned by the hosting window.
        // Cancelling it aborts the reversal.
        var pin=new PinPromptWindow($"Enter the Management PIN to reverse the Restaurant Daily Close for {x.BusinessDate:d}.","Restaurant Daily Close",x.BusinessDate.ToString("yyyy-MM-dd")){Owner=Window.GetWindow(this)};
        if(pin.ShowDialog()!=true)return;
        // The reversal is dated today, not the original business date. The form and grid then
        // reload to show the new status.
        try{RestaurantDailyCloseService.Reverse(x.Id,DateTime.Today);LoadDate();LoadHistory();}
        catch(Exception ex){MessageBox.Show(ex.Message,"Restaurant Daily Close",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
}
