/*
 * Runs a counter sale screen. A cashier picks saved products or services and builds a list of sale
 * lines, and the subtotal, tax, total and change refresh as they go. The customer, payment-account
 * and item lookups and the past-sale history are filled from named read queries. Completing a sale
 * posts it through a mutation service, then reloads the lookups and history and resets the form.
 * The _loading flag keeps event handlers quiet while code fills the form, and posted sales can be
 * reprinted or, behind a permission and a management PIN, voided or refunded.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace IxvoLor.App.Views;

/// <summary>
/// Counter-style product/service sale.
/// </summary>
public partial class CashSalesView : UserControl
{
    /// <summary>
    /// Lines of the sale in progress, bound to LineGrid. Every total is summed from this
    /// collection, so adding or removing a row here is all the grid and totals need.
    /// </summary>
    private readonly ObservableCollection<CashSaleLineRow> _lines = new();
    private readonly ObservableCollection<CashSaleHistoryRow> _history = new();
    /// <summary>
    /// Item list loaded by LoadLookups and used as the ItemBox source. It is cleared and refilled
    /// in place on each reload, which picks up fresh on-hand quantities.
    /// </summary>
    private readonly List<ItemChoice> _items = new();
    /// <summary>
    /// Starts true so handlers raised while the control is being built return early. NewSale clears
    /// it once the form holds its defaults.
    /// </summary>
    private bool _loading = true;

    public CashSalesView()
    {
        _loading = true;
        // Handlers can fire during InitializeComponent before later controls exist, which is why
        // they null-check controls as well as testing _loading.
        InitializeComponent();
        LineGrid.ItemsSource = _lines;
        HistoryGrid.ItemsSource = _history;
        // Lookups load before NewSale, because NewSale picks the default payment account by
        // matching entries already in PaymentGlBox.
        LoadLookups();
        LoadHistory();
        NewSale();
    }

    private void LoadLookups()
    {
        LoadCustomerChoices();
        PaymentGlBox.Items.Clear();
        using (var command = ViewReadQueryService.Create("CashSalesView.xaml.Q03"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) PaymentGlBox.Items.Add(reader.GetString(0));

        _items.Clear();
        using (var command = ViewReadQueryService.Create("CashSalesView.xaml.Q04"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) _items.Add(new ItemChoice
            {
                Id = reader.GetString(0), Code = reader.GetString(1), Name = reader.GetString(2), Unit = reader.GetString(3),
                Rate = reader.GetDouble(4), Cost = reader.GetDouble(5), RevenueGL = reader.GetString(6), InventoryGL = reader.GetString(7),
                CogsGL = reader.GetString(8), QtyOnHand = reader.GetDouble(9), TrackInventory = reader.GetInt32(10) == 1,
                Taxable = reader.GetInt32(11) == 1, Description = reader.GetString(12)
            });
        ItemBox.ItemsSource = _items;
    }

    private void LoadCustomerChoices()
    {
        // The current text is saved and restored around the refill, so the name already in the box
        // is kept.
        string current = CustomerBox.Text;
        CustomerBox.Items.Clear();
        // The walk-in entry is always the first choice, ahead of the queried customer names.
        CustomerBox.Items.Add("Walk-In Customer");
        using (var command = ViewReadQueryService.Create("CashSalesView.xaml.Q02"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
        CustomerBox.Text = current;
    }

    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        string name = CustomerBox.Text.Trim();
        // Blank and walk-in names skip onboarding, and the walk-in match ignores case.
        if (name.Length == 0 || name.Equals("Walk-In Customer", StringComparison.OrdinalIgnoreCase)) return;
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        // A blank result leaves the typed text as it is. Otherwise the list is reloaded so the
        // returned name is present before it is set as the box text.
        string created = CustomerOnboardingDialog.Resolve(owner, name);
        if (string.IsNullOrWhiteSpace(created)) return;
        LoadCustomerChoices();
        CustomerBox.Text = created;
    }

    private void LoadHistory()
    {
        _history.Clear();
        using (var command = ViewReadQueryService.Create("CashSalesView.xaml.Q01"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) _history.Add(new CashSaleHistoryRow
            {
                Id = reader.GetString(0), ReceiptNo = reader.GetString(1),
                Date = DateTime.TryParse(reader.GetString(2), out DateTime d) ? d : DateTime.Today,
                Customer = reader.GetString(3), Method = reader.GetString(4), Total = reader.GetDouble(5), Status = reader.GetString(6)
            });
    }

    private void NewSale()
    {
        // While _loading is set, the assignments below raise no recalculations. The finally block
        // clears the flag and refreshes totals once, even if a step throws.
        _loading = true;
        try
        {
            _lines.Clear();
            DateBox.SelectedDate = DateTime.Today;
            CustomerBox.Text = "Walk-In Customer";
            MethodBox.SelectedIndex = 0;
            // Tax applies only when the setting is exactly "1". Otherwise the rate is forced to
            // "0" and the panel is hidden, so taxable lines add nothing.
            var tax = SettingsService.Get("CollectSalesTax", "0") == "1";
            TaxRateBox.Text = tax ? SettingsService.Get("SalesTaxRate", "0") : "0";
            SalesTaxPanel.Visibility = tax ? Visibility.Visible : Visibility.Collapsed;
            QtyBox.Text = "1"; UnitBox.Text = "Each"; PriceBox.Text = "0"; DescriptionBox.Text = "";
            ItemBox.SelectedItem = null; ItemBox.Text = ""; AmountReceivedBox.Text = "0";
            // The Cash account is selected here directly, because MethodBox_SelectionChanged
            // returns early while loading.
            SelectPaymentGl(DefaultPaymentGl("Cash"));
        }
        finally { _loading = false; RefreshTotals(); }
    }

    private static double Number(string? value)
    {
        // Dollar signs and thousands separators are stripped before parsing. Any text that still won't
        // parse becomes 0, so a garbled quantity fails the greater-than-zero check.
        return double.TryParse((value ?? "").Replace("$", "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, ""), out double n) ? n : 0;
    }
    /// <summary>
    /// Takes the first space-separated word of the box text as the account number, so "1030 Cash"
    /// gives "1030". Blank text gives the fallback.
    /// </summary>
    private static string GlNumber(ComboBox box, string fallback) => box.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? fallback;
    /// <summary>
    /// If no ComboBoxItem is selected, the method counts as "Cash".
    /// </summary>
    private string Method() => (MethodBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";

    /// <summary>
    /// Each method has its own setting and default. Any other method uses the check account.
    /// </summary>
    private static string DefaultPaymentGl(string method) => method switch
    {
        "Card" => SettingsService.Get("DefaultCashSaleCardGL", "1050"),
        "Check" => SettingsService.Get("DefaultCashSaleCheckGL", "1040"),
        "Cash" => SettingsService.Get("DefaultCashSaleCashGL", "1030"),
        _ => SettingsService.Get("DefaultCashSaleCheckGL", "1040")
    };

    private void SelectPaymentGl(string gl)
    {
        for (int i = 0; i < PaymentGlBox.Items.Count; i++)
            if (PaymentGlBox.Items[i]?.ToString()?.StartsWith(gl + " ", StringComparison.Ordinal) == true)
            { PaymentGlBox.SelectedIndex = i; return; }
        PaymentGlBox.Text = gl;
    }

    private void ItemBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ItemBox == null || PriceBox == null || UnitBox == null || DescriptionBox == null) return;
        if (ItemBox.SelectedItem is ItemChoice item)
        {
            // Only the entry fields are prefilled, with the price shown to two decimals. The
            // cashier can edit them before adding the line.
            SalesLineDefaults defaults = SalesLineDefaultsService.FromMaster(item.Code, item.Name, item.Description, item.Unit, item.Rate, item.RevenueGL);
            PriceBox.Text = defaults.Rate.ToString("0.00"); UnitBox.Text = defaults.Unit; DescriptionBox.Text = defaults.Description;
        }
    }

    private void AddItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each failed check throws, and the catch below shows the message, so no line is added
            // unless every check passes.
            if (ItemBox.SelectedItem is not ItemChoice item) throw new InvalidOperationException("Choose a saved Product / Service first.");
            double qty = Number(QtyBox.Text), price = Number(PriceBox.Text);
            string unit = UnitBox.Text.Trim(), desc = DescriptionBox.Text.Trim();
            if (qty <= 0) throw new InvalidOperationException("Quantity must be greater than zero.");
            if (price < 0) throw new InvalidOperationException("Price cannot be negative.");
            if (unit.Length == 0) throw new InvalidOperationException("Unit is required.");
            if (desc.Length == 0) throw new InvalidOperationException("Description is required.");
            if (item.TrackInventory)
            {
                // Quantity of the same item code already on this sale counts against stock,
                // ignoring case. With 5 on hand and 3 already on the sale, adding 3 gives 6 and is
                // refused, while adding 2 gives 5 and passes. The 0.000001 margin absorbs
                // floating-point error.
                double alreadyOnSale = _lines.Where(x => x.TrackInventory && x.ItemCode.Equals(item.Code, StringComparison.OrdinalIgnoreCase)).Sum(x => x.Qty);
                if (alreadyOnSale + qty > item.QtyOnHand + 0.000001)
                    throw new InvalidOperationException($"Not enough {item.Code} in stock. On hand: {item.QtyOnHand:N2}; already on this sale: {alreadyOnSale:N2}.");
            }
            // The line keeps its own copy of the item's accounts, cost and flags, so reloading
            // _items later does not change lines already added.
            _lines.Add(new CashSaleLineRow
            {
                ItemCode = item.Code, Description = desc, Unit = unit, Qty = qty, Rate = price,
                Taxable = item.Taxable, RevenueGL = item.RevenueGL, CostEach = item.Cost, InventoryGL = item.InventoryGL,
                CogsGL = item.CogsGL, TrackInventory = item.TrackInventory
            });
            // Entry fields go back to their defaults. Clearing the selection raises
            // SelectionChanged with no item, which changes nothing.
            ItemBox.SelectedItem = null; ItemBox.Text = ""; QtyBox.Text = "1"; UnitBox.Text = "Each"; PriceBox.Text = "0"; DescriptionBox.Text = "";
            RefreshTotals();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Cash Sales", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is CashSaleLineRow line) { _lines.Remove(line); RefreshTotals(); }
    }

    private void RefreshTotals()
    {
        if (_loading || SubtotalText == null || TaxText == null || TotalText == null || TaxRateBox == null || AmountReceivedBox == null || ChangeText == null) return;
        // The subtotal and the taxable base are each rounded to cents before tax is applied, and
        // tax is rounded half away from zero. For example, a taxable 10.05 at 7.5 gives 0.75375,
        // which rounds to 0.75.
        double subtotal = Math.Round(_lines.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero);
        // A negative or unparseable rate counts as 0.
        double rate = Math.Max(0, Number(TaxRateBox.Text));
        double tax = Math.Round(Math.Round(_lines.Where(x => x.Taxable).Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero) * rate / 100.0, 2, MidpointRounding.AwayFromZero);
        double total = subtotal + tax;
        SubtotalText.Text = subtotal.ToString("C2"); TaxText.Text = tax.ToString("C2"); TotalText.Text = total.ToString("C2");
        double received = Number(AmountReceivedBox.Text);
        // Change is clamped at 0, so an underpayment shows no change. The shortfall is caught only
        // in CompleteSale.
        ChangeText.Text = $"Change: {Math.Max(0, received - total):C2}";
    }
    private void Totals_Changed(object sender, TextChangedEventArgs e) { if (!_loading) RefreshTotals(); }
    private void MethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PaymentGlBox == null || MethodBox == null || AmountReceivedBox == null) return;
        SelectPaymentGl(DefaultPaymentGl(Method()));
        // For card and check the amount received is set to the exact total. For cash, what the
        // cashier typed is kept.
        if (Method() != "Cash") AmountReceivedBox.Text = CurrentTotal().ToString("0.00");
        RefreshTotals();
    }

    /// <summary>
    /// Repeats the arithmetic in RefreshTotals and also rounds the final sum. Both methods must
    /// change together or the posted and displayed totals will differ.
    /// </summary>
    private double CurrentTotal()
    {
        double subtotal = Math.Round(_lines.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero);
        double taxable = Math.Round(_lines.Where(x => x.Taxable).Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero);
        double tax = Math.Round(taxable * Math.Max(0, Number(TaxRateBox.Text)) / 100.0, 2, MidpointRounding.AwayFromZero);
        return Math.Round(subtotal + tax, 2, MidpointRounding.AwayFromZero);
    }

    private void NewSale_Click(object sender, RoutedEventArgs e) => NewSale();
    private void CompleteSale_Click(object sender, RoutedEventArgs e) => CompleteSale(false);
    private void CompleteAndPrint_Click(object sender, RoutedEventArgs e) => CompleteSale(true);

    private void CompleteSale(bool print)
    {
        // When the guard denies the post, nothing further happens.
        if (!PermissionUiGuard.Allow(PermissionService.Code("CashSales", "Post"), "post a cash sale")) return;
        try
        {
            if (_lines.Count == 0) throw new InvalidOperationException("Add at least one product or service to the sale.");
            DateTime date = DateBox.SelectedDate ?? DateTime.Today;
            string method = Method();
            double taxRate = Math.Max(0, Number(TaxRateBox.Text));
            // A blank customer is posted as the walk-in customer.
            string customer = string.IsNullOrWhiteSpace(CustomerBox.Text) ? "Walk-In Customer" : CustomerBox.Text.Trim();
            string paymentGl = GlNumber(PaymentGlBox, DefaultPaymentGl(method));
            double total = CurrentTotal();
            // Card and check sales are recorded as paid exactly. Cash must cover the total within
            // 0.004, so 12.34 against 12.35 is refused.
            double received = method == "Cash" ? Number(AmountReceivedBox.Text) : total;
            if (method == "Cash" && received + 0.004 < total) throw new InvalidOperationException($"Amount received must be at least {total:C2} for a cash sale.");

            if (MessageBox.Show($"Complete cash sale for {total:C2}?\n\nPayment: {method}\nCustomer: {customer}", "Complete Cash Sale",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // ToList hands the request a new list, separate from the bound collection.
            var result = SalesMutationService.CompleteCashSale(new CashSaleCompleteRequest(
                date, method, customer, paymentGl, taxRate, received, _lines.ToList()));

            // Printing and reloading run only after the sale has posted. Reloading refreshes
            // on-hand quantities for the stock check and clears the form for the next sale.
            PostCommitSafetyService.Run("Cash sale " + result.ReceiptNo, () =>
            {
                if (print) CashSaleReceiptPrintService.Print(result.SaleId);
                LoadLookups(); LoadHistory(); NewSale();
            });
        }
        catch (Exception ex) { PostCommitSafetyService.Show(ex, "Cash Sales", MessageBoxImage.Error); }
    }

    private void CorrectSelected_Click(object sender, RoutedEventArgs e)
    {
        // The gates run in order: permission, then a selected row, then Posted status, then a
        // configured PIN, then the PIN prompt. Each failure stops the process here.
        if (!PermissionUiGuard.Allow(PermissionService.Code("CashSales", "VoidReverse"), "void or refund a cash sale")) return;
        if (HistoryGrid.SelectedItem is not CashSaleHistoryRow sale)
        {
            MessageBox.Show("Select a posted cash sale first.", "Cash Sales", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!string.Equals(sale.Status, "Posted", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show($"Cash sale {sale.ReceiptNo} is already {sale.Status}.", "Cash Sales", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!ManagementPinService.IsConfigured)
        {
            MessageBox.Show("Set the Management PIN in Settings before voiding or refunding posted cash sales.", "Management PIN Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var pin = new PinPromptWindow("Enter the Management PIN to void/refund cash sale " + sale.ReceiptNo + ".", "Cash Sales", sale.ReceiptNo)
        { Owner = Window.GetWindow(this) };
        // Cancelling the PIN prompt stops here and no sale detail is loaded.
        if (pin.ShowDialog() != true) return;

        try
        {
            var detail = CashSaleCorrectionService.Load(sale.Id);
            var window = new CashSaleCorrectionWindow(detail) { Owner = Window.GetWindow(this) };
            // The screen reloads only when the correction window reports success. NewSale also
            // discards any sale in progress.
            if (window.ShowDialog() == true)
            {
                LoadLookups(); LoadHistory(); NewSale();
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Void / Refund Cash Sale", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void PrintSelected_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not CashSaleHistoryRow sale)
        { MessageBox.Show("Select a cash sale first.", "Cash Sales"); return; }
        try { CashSaleReceiptPrintService.Print(sale.Id); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Print Receipt", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Double-clicking a history row reprints the selected sale.
    /// </summary>
    private void HistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => PrintSelected_Click(sender, e);

    /// <summary>
    /// Item entry in ItemBox, which displays as "code — name" through ToString. LoadLookups sets
    /// every field, so the GL defaults here only apply to instances built elsewhere.
    /// </summary>
    private sealed class ItemChoice
    {
        public string Id { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Unit { get; set; } = "Each";
        public double Rate { get; set; }
        public double Cost { get; set; }
        public string RevenueGL { get; set; } = "";
        public string InventoryGL { get; set; } = "1220";
        public string CogsGL { get; set; } = "5000";
        public double QtyOnHand { get; set; }
        public bool TrackInventory { get; set; }
        public bool Taxable { get; set; }
        public string Display => Code + " — " + Name;
        public override string ToString() => Display;
    }
}
