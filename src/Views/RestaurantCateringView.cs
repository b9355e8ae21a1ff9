/*
 * A WPF control for entering catering events. It collects the form into an edit object, saves it
 * through RestaurantCateringService, and shows the stored events in a grid. Quote and final
 * invoice are made in an InvoiceEditorWindow dialog, and the saved document id is linked back to
 * the event. The shared state is _id, which is empty while the event is unsaved. After each
 * change, Refresh followed by SelectCurrent reselects the row, and the grid's SelectionChanged
 * handler then reloads the fields and summary from it.
 */
using System;
using System.Globalization;
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class RestaurantCateringView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Empty means a new, unsaved event. Save, EnsureSaved and Load set it, and New clears it.
    /// </summary>
    string _id = "";

    public RestaurantCateringView()
    {
        InitializeComponent();
        EventDateBox.SelectedDate = DateTime.Today;
        DepositDateBox.SelectedDate = DateTime.Today;
        // The grid is filled when the control loads, not in the constructor.
        Loaded += (_,_) => Refresh();
    }

    /// <summary>
    /// Parses with currency style in the current culture. In en-US, "$1,250.50" gives 1250.50, and
    /// any unparseable text quietly becomes 0.
    /// </summary>
    static decimal Amount(string s) => decimal.TryParse(s, NumberStyles.Currency, CultureInfo.CurrentCulture, out var a) ? a : 0;
    /// <summary>
    /// Negative or unparseable counts become 0, so "-5" and "abc" both give 0.
    /// </summary>
    static int Count(string s) => int.TryParse(s, out var a) ? Math.Max(0, a) : 0;

    /// <summary>
    /// Snapshot of the form. A cleared event date falls back to today.
    /// </summary>
    RestaurantCateringEventEdit Edit() => new()
    {
        Id = _id,
        EventName = EventNameBox.Text.Trim(),
        Customer = CustomerBox.Text.Trim(),
        EventDate = EventDateBox.SelectedDate ?? DateTime.Today,
        EventLocation = LocationBox.Text.Trim(),
        GuestCount = Count(GuestCountBox.Text),
        ExpectedSales = Amount(ExpectedSalesBox.Text),
        EstimatedFoodCost = Amount(FoodCostBox.Text),
        EstimatedLaborCost = Amount(LaborCostBox.Text),
        OtherDirectCost = Amount(OtherCostBox.Text),
        Notes = NotesBox.Text ?? ""
    };

    /// <summary>
    /// Recomputes the derived totals as amounts are typed. Any exception is ignored, which leaves
    /// the previous totals on screen.
    /// </summary>
    void AmountChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            var edit = Edit();
            DirectCostBox.Text = edit.EstimatedDirectCost.ToString("0.00");
            EstimatedProfitBox.Text = edit.EstimatedProfit.ToString("0.00");
        }
        catch { }
    }

    /// <summary>
    /// Clears the form for a new event and shows an empty summary ("Not created" and zero amounts).
    /// The deposit date is left as it was.
    /// </summary>
    void New_Click(object sender, RoutedEventArgs e)
    {
        _id = "";
        EventNameBox.Text = "";
        CustomerBox.Text = "";
        EventDateBox.SelectedDate = DateTime.Today;
        LocationBox.Text = "";
        GuestCountBox.Text = "0";
        ExpectedSalesBox.Text = "0.00";
        FoodCostBox.Text = "0.00";
        LaborCostBox.Text = "0.00";
        OtherCostBox.Text = "0.00";
        NotesBox.Text = "";
        DepositAmountBox.Text = "0.00";
        ShowSummary(null);
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The returned id is kept so SelectCurrent can find the row after Refresh.
            _id = RestaurantCateringService.SaveEvent(Edit());
            Refresh();
            // Refresh replaces ItemsSource, so the row is reselected. That fires SelectionChanged,
            // which reloads the form and summary from the stored row.
            SelectCurrent();
            MessageBox.Show("Catering event saved.", "IxvoLor");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor"); }
    }

    void CreateQuote_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Ensures an id exists for LinkQuote.
            EnsureSaved();
            var edit = Edit();
            var window = new InvoiceEditorWindow("Quote", initialCustomer: edit.Customer)
            {
                Owner = Window.GetWindow(this)
            };
            // The expected sales figure is passed as double. The description carries name,
            // location, guests and notes on separate lines.
            window.ApplyEstimatorDraft(
                edit.Customer,
                "CATER",
                $"Catering - {edit.EventName} - {edit.EventDate:d}",
                (double)edit.ExpectedSales,
                "4030",
                $"Catering event: {edit.EventName}\nLocation: {edit.EventLocation}\nGuests: {edit.GuestCount}\n{edit.Notes}",
                "");
            window.ShowDialog();
            // Links the quote only if the dialog saved a document, so a cancelled dialog leaves
            // the event unchanged.
            if (!string.IsNullOrWhiteSpace(window.SavedDocumentId))
            {
                RestaurantCateringService.LinkQuote(_id, window.SavedDocumentId);
                Refresh();
                SelectCurrent();
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor"); }
    }

    void CreateInvoice_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSaved();
            // The final invoice requires a stored event that already has a linked quote, and it is
            // built by copying from that quote.
            var row = RestaurantCateringService.Get(_id) ?? throw new InvalidOperationException("Save the catering event first.");
            if (string.IsNullOrWhiteSpace(row.QuoteId)) throw new InvalidOperationException("Create and save the catering quote before creating the final invoice.");
            var window = new InvoiceEditorWindow("Invoice", copyFromQuoteId: row.QuoteId)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            if (!string.IsNullOrWhiteSpace(window.SavedDocumentId))
            {
                RestaurantCateringService.LinkFinalInvoice(_id, window.SavedDocumentId);
                Refresh();
                SelectCurrent();
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor"); }
    }

    void PostDeposit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSaved();
            // Uses today's date if no deposit date is picked. The amount goes through Amount, so
            // bad text posts 0.
            RestaurantCateringService.RecordDeposit(_id, DepositDateBox.SelectedDate ?? DateTime.Today, Amount(DepositAmountBox.Text), "1010");
            Refresh();
            SelectCurrent();
            MessageBox.Show("Catering deposit posted to Catering Deposits liability.", "IxvoLor");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor"); }
    }

    void ApplyDeposit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSaved();
            // Uses the same deposit date box, with today as the fallback.
            RestaurantCateringService.ApplyDepositToFinalInvoice(_id, DepositDateBox.SelectedDate ?? DateTime.Today);
            Refresh();
            SelectCurrent();
            MessageBox.Show("Catering deposit applied to the posted final invoice and A/R balance.", "IxvoLor");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor"); }
    }

    void EventsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection or a non-row item leaves the form untouched.
        if (EventsGrid.SelectedItem is RestaurantCateringEventRow row) Load(row);
    }

    void Load(RestaurantCateringEventRow row)
    {
        _id = row.Id;
        EventNameBox.Text = row.EventName;
        CustomerBox.Text = row.Customer;
        EventDateBox.SelectedDate = row.EventDate;
        LocationBox.Text = row.EventLocation;
        GuestCountBox.Text = row.GuestCount.ToString();
        ExpectedSalesBox.Text = row.ExpectedSales.ToString("0.00");
        FoodCostBox.Text = row.EstimatedFoodCost.ToString("0.00");
        LaborCostBox.Text = row.EstimatedLaborCost.ToString("0.00");
        OtherCostBox.Text = row.OtherDirectCost.ToString("0.00");
        NotesBox.Text = row.Notes;
        ShowSummary(row);
    }

    void ShowSummary(RestaurantCateringEventRow? row)
    {
        // Shows "Not created" when there is no row or no quote number.
        QuoteText.Text = row == null || string.IsNullOrWhiteSpace(row.QuoteNumber) ? "Not created" : row.QuoteNumber;
        DepositText.Text = (row?.DepositReceived ?? 0).ToString("C2");
        InvoiceText.Text = row == null || string.IsNullOrWhiteSpace(row.FinalInvoiceNumber) ? "Not created" : row.FinalInvoiceNumber;
        BalanceText.Text = (row?.InvoiceBalance ?? 0).ToString("C2");
        ProfitText.Text = (row?.ActualProfit ?? 0).ToString("C2");
        // Money values use the current culture's currency format, with zero when no row is given.
        PaidText.Text = $"Paid {(row?.PaidAmount ?? 0):C2}";
    }

    void Refresh()
    {
        // On failure the message is shown and the grid keeps its previous items.
        try { EventsGrid.ItemsSource = RestaurantCateringService.ListEvents(200); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor"); }
    }

    void SelectCurrent()
    {
        // An unsaved event has no row to select.
        if (string.IsNullOrWhiteSpace(_id)) return;
        // Linear scan by id that stops at the first match.
        foreach (var item in EventsGrid.Items)
        {
            if (item is RestaurantCateringEventRow row && row.Id == _id)
            {
                EventsGrid.SelectedItem = item;
                EventsGrid.ScrollIntoView(item);
                break;
            }
        }
    }

    void EnsureSaved()
    {
        // Saves only when there is no id. For an event that is already saved, unsaved form edits
        // are not written here.
        if (string.IsNullOrWhiteSpace(_id)) _id = RestaurantCateringService.SaveEvent(Edit());
    }
}
