/*
 * Records ingredient waste and posts a physical inventory count through the restaurant inventory
 * service. RefreshAll reloads the ingredient snapshot and both history grids. The count sheet
 * builds one editable row per ingredient from that snapshot, and edits trigger a deferred rebuild
 * of the rows and totals. Both posting actions check the Inventory Adjust permission, validate,
 * confirm, post, then clear inputs and reload.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using IxvoLor.App.Models; using IxvoLor.App.Services;
namespace IxvoLor.App.Views;
public partial class RestaurantInventoryControlView : UserControl
{
    /// <summary>
    /// Bound once to CountGrid, then cleared and refilled but never replaced, so the binding stays
    /// live. Recalculated rows are swapped in by index, which raises a change notification that
    /// redraws the grid.
    /// </summary>
    readonly System.Collections.ObjectModel.ObservableCollection<RestaurantPhysicalCountLineRow> _countRows = new();
    /// <summary>
    /// The latest ingredient snapshot. RecalculateCountRows finds each row's ingredient here by
    /// IngredientItemId.
    /// </summary>
    List<RestaurantIngredientCountChoice> _ingredients = new();
    public RestaurantInventoryControlView()
    {
        InitializeComponent();
        WasteDateBox.SelectedDate = DateTime.Today; CountDateBox.SelectedDate = DateTime.Today;
        WasteReasonBox.ItemsSource = new[] { "Spoiled", "Expired", "Dropped / Damaged", "Over-Prepared", "Incorrect Order", "Employee Meal", "Comp / Giveaway", "Prep Trim / Loss", "Theft / Known Loss", "Other" };
        WasteReasonBox.SelectedIndex = 0; CountGrid.ItemsSource = _countRows; RefreshAll();
    }
    /// <summary>
    /// Requests history with limits of 100 waste entries and 60 counts. It picks the first
    /// ingredient only when none is selected, so the waste labels get filled.
    /// </summary>
    void RefreshAll() { _ingredients = RestaurantInventoryControlService.Ingredients().ToList(); WasteIngredientBox.ItemsSource = _ingredients; WasteHistoryGrid.ItemsSource = RestaurantInventoryControlService.WasteHistory(100); CountHistoryGrid.ItemsSource = RestaurantInventoryControlService.CountHistory(60); if (WasteIngredientBox.SelectedItem == null && _ingredients.Count > 0) WasteIngredientBox.SelectedIndex = 0; }
    /// <summary>
    /// With no selection the labels fall back to Each, a dash and $0.00. Otherwise it shows stock
    /// in count units and cost per purchase unit, e.g. "12.5 Each" and "$3.20 / Case".
    /// </summary>
    void WasteIngredient_Changed(object sender, SelectionChangedEventArgs e) { if (WasteIngredientBox.SelectedItem is not RestaurantIngredientCountChoice item) { WasteUnitText.Text = "Each"; WasteAvailableText.Text = "—"; WasteCostText.Text = "$0.00"; return; } WasteUnitText.Text = item.CountUnit; WasteAvailableText.Text = $"{item.SystemCountQty:0.####} {item.CountUnit}"; WasteCostText.Text = $"{item.UnitCost:C2} / {item.PurchaseUnit}"; }
    void PostWaste_Click(object sender, RoutedEventArgs e)
    {
        // Returns before any validation if the permission check fails.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Inventory", "Adjust"), "record Restaurant waste or spoilage")) return;
        // Group separators are stripped before parsing, so "1,250" reads as 1250 in a
        // comma-grouping culture. A blank, non-numeric, zero or negative quantity throws and shows
        // in the error box. Answering No returns without posting or clearing anything. A cleared
        // date falls back to today.
        try { if (WasteIngredientBox.SelectedItem is not RestaurantIngredientCountChoice ingredient) throw new InvalidOperationException("Select an ingredient."); if (!decimal.TryParse(WasteQtyBox.Text.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, ""), out var qty) || qty <= 0) throw new InvalidOperationException("Enter a waste quantity greater than zero."); var employee = WasteEmployeeBox.Text.Trim(); var notes = WasteNotesBox.Text.Trim(); if (MessageBox.Show($"Post {qty:0.####} {ingredient.CountUnit} of {ingredient.Name} as {WasteReasonBox.Text}?\n\nThis reduces ingredient inventory and posts the exact cost to 5060 — Waste / Spoilage.", "Restaurant Waste", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; RestaurantInventoryControlService.PostWaste(new RestaurantWasteEntry { BusinessDate = WasteDateBox.SelectedDate ?? DateTime.Today, IngredientItemId = ingredient.IngredientItemId, QuantityCountUnits = qty, Reason = WasteReasonBox.Text, EmployeeName = employee, Notes = notes }); WasteQtyBox.Text = "0"; WasteEmployeeBox.Text = ""; WasteNotesBox.Text = ""; RefreshAll(); MessageBox.Show("Waste / spoilage posted and Ingredient Inventory updated.", "Restaurant Inventory", MessageBoxButton.OK, MessageBoxImage.Information); } catch (Exception ex) { MessageBox.Show(ex.Message, "Restaurant Waste", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Discards any edits on the sheet. Each counted quantity starts at the system count, so lines
    /// left untouched post at the recorded count.
    /// </summary>
    void LoadCountSheet_Click(object sender, RoutedEventArgs e) { _ingredients = RestaurantInventoryControlService.Ingredients().ToList(); _countRows.Clear(); foreach (var ingredient in _ingredients) _countRows.Add(ToCountRow(ingredient, (decimal)ingredient.SystemCountQty)); RecalculateCountTotals(); }
    /// <summary>
    /// The count is in count units but the system figures are in purchase units, so the count is
    /// converted first.
    /// </summary>
    static RestaurantPhysicalCountLineRow ToCountRow(RestaurantIngredientCountChoice x, decimal counted)
    {
        var purchase = RestaurantInventoryControlService.CountToPurchase(counted, x.CountUnitsPerPurchase);
        var system = (decimal)x.QtyOnHandPurchaseUnits;
        // A positive result means more was counted than is on record. For example, 3.5 counted
        // against 4 on hand gives -0.5.
        var variance = purchase - system;
        var systemValue = RestaurantInventoryControlService.QuantityValueMinor(system, x.UnitCostMinor);
        var countedValue = RestaurantInventoryControlService.QuantityValueMinor(purchase, x.UnitCostMinor);
        return new RestaurantPhysicalCountLineRow { IngredientItemId = x.IngredientItemId, Code = x.Code, Name = x.Name, PurchaseUnit = x.PurchaseUnit, CountUnit = x.CountUnit, CountUnitsPerPurchase = x.CountUnitsPerPurchase, SystemPurchaseQty = x.QtyOnHandPurchaseUnits, SystemCountQty = (decimal)x.SystemCountQty, CountedCountQty = counted, CountedPurchaseQty = purchase, VariancePurchaseQty = variance, UnitCostMinor = x.UnitCostMinor, SystemValueMinor = systemValue, CountedValueMinor = countedValue, VarianceValueMinor = countedValue - systemValue };
    }
    /// <summary>
    /// CellEditEnding fires before the edited value reaches the row, so the rebuild is queued at
    /// Background priority to run after the commit.
    /// </summary>
    void CountGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) => Dispatcher.BeginInvoke(new Action(RecalculateCountRows), System.Windows.Threading.DispatcherPriority.Background);
    /// <summary>
    /// Each row is rebuilt from its cached ingredient rather than changed in place. A negative
    /// count is clamped to zero (-2 becomes 0). A row whose ingredient is missing from the snapshot
    /// keeps its old values.
    /// </summary>
    void RecalculateCountRows() { for (var index = 0; index < _countRows.Count; index++) { var old = _countRows[index]; var ingredient = _ingredients.FirstOrDefault(x => x.IngredientItemId == old.IngredientItemId); if (ingredient == null) continue; _countRows[index] = ToCountRow(ingredient, Math.Max(0, old.CountedCountQty)); } RecalculateCountTotals(); }
    /// <summary>
    /// An empty sheet shows $0.00 in all three totals.
    /// </summary>
    void RecalculateCountTotals() { CountBookValueText.Text = MoneyMath.FromMinor(_countRows.Sum(x => x.SystemValueMinor)).ToString("C2"); CountActualValueText.Text = MoneyMath.FromMinor(_countRows.Sum(x => x.CountedValueMinor)).ToString("C2"); CountVarianceText.Text = MoneyMath.FromMinor(_countRows.Sum(x => x.VarianceValueMinor)).ToString("C2"); }
    void PostCount_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Inventory", "Adjust"), "post a Restaurant physical inventory count")) return;
        // Committing the cell and then the row pushes any edit still in progress. The synchronous
        // recalculation means the confirmation and the posted rows include that edit without
        // waiting for the queued rebuild. Only the ingredient id and the counted quantity in count
        // units are sent. Afterwards the sheet is empty until it is reloaded.
        try { CountGrid.CommitEdit(DataGridEditingUnit.Cell, true); CountGrid.CommitEdit(DataGridEditingUnit.Row, true); RecalculateCountRows(); if (_countRows.Count == 0) throw new InvalidOperationException("Load the count sheet first."); var variance = MoneyMath.FromMinor(_countRows.Sum(x => x.VarianceValueMinor)); if (MessageBox.Show($"Post physical inventory for {(CountDateBox.SelectedDate ?? DateTime.Today):MM/dd/yyyy}?\n\nCounted inventory: {CountActualValueText.Text}\nVariance: {variance:C2}\n\nIxvoLor will adjust Ingredient Inventory to the counted quantities and post only the variance.", "Restaurant Physical Inventory", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; RestaurantInventoryControlService.PostPhysicalCount(CountDateBox.SelectedDate ?? DateTime.Today, _countRows.Select(x => new RestaurantPhysicalCountInput { IngredientItemId = x.IngredientItemId, CountedCountUnits = x.CountedCountQty }), CountNotesBox.Text); _countRows.Clear(); CountNotesBox.Text = ""; RefreshAll(); RecalculateCountTotals(); MessageBox.Show("Physical inventory posted. Ingredient quantities now match the count sheet.", "Restaurant Inventory", MessageBoxButton.OK, MessageBoxImage.Information); } catch (Exception ex) { MessageBox.Show(ex.Message, "Restaurant Physical Inventory", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
