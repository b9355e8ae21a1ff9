/*
 * Shows a searchable grid of inventory items with summary totals, and posts quantity adjustments
 * for the selected item. Load reads every item into _all. ApplyFilter then copies the matching
 * items into _rows, which the grid displays. RefreshSummary works from _all, so searching never
 * changes the totals. An adjustment is checked, confirmed by the user and posted, and then the
 * whole list is reloaded so quantities reflect the posting.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views
{
    public partial class InventoryView : UserControl
    {
        /// <summary>
        /// The full unfiltered item set from the last load, used by both filtering and the summary.
        /// </summary>
        private readonly List<InventoryRow> _all = new();
        /// <summary>
        /// Bound to the grid once, then cleared and refilled rather than replaced, so the binding
        /// is kept.
        /// </summary>
        private readonly ObservableCollection<InventoryRow> _rows = new();
        public InventoryView()
        {
            InitializeComponent();
            AdjustmentDateBox.SelectedDate = DateTime.Today;
            // The help text is chosen once, from the business profile in effect when the view is
            // built.
            InventoryHelpText.Text = BusinessProfileService.Current == "Restaurant / Food Service" ? "Restaurant ingredients use the same accounting-authoritative inventory. Vendor Bills update ingredient cost; Menu & Recipes uses that current cost." : "Tracked inventory quantity and value. Cash Sales reduce tracked quantity automatically.";
            Grid.ItemsSource = _rows;
            Load();
        }

        private void Load()
        {
            _all.Clear();
            // Columns are read by position 0 to 9, so the query's column order must match this
            // mapping.
            using (var q = ViewReadQueryService.Create("InventoryView.xaml.Q01"))
            using (var r = q.ExecuteReader())
                while (r.Read()) _all.Add(new InventoryRow { Id = r.GetString(0), Code = r.GetString(1), Name = r.GetString(2), Unit = r.GetString(3), QtyOnHand = r.GetDouble(4), ReorderPoint = r.GetDouble(5), Cost = r.GetDouble(6), Rate = r.GetDouble(7), InventoryGL = r.GetString(8), CogsGL = r.GetString(9) });
            // Reapplying the filter keeps the current search text in effect after a reload.
            ApplyFilter(); RefreshSummary();
        }
        private void ApplyFilter()
        {
            string q = SearchBox.Text.Trim();
            _rows.Clear();
            // Blank search text shows every item; otherwise an item matches on a case-insensitive
            // substring of its code or name.
            foreach (var x in _all.Where(x => string.IsNullOrWhiteSpace(q) || x.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(q, StringComparison.OrdinalIgnoreCase))) _rows.Add(x);
        }
        private void RefreshSummary()
        {
            InventoryValueText.Text = _all.Sum(x => x.InventoryValue).ToString("C2");
            InventoryCountText.Text = _all.Count.ToString("N0");
            // An item counts as low when its quantity equals its reorder point too, e.g. 5 on hand
            // with reorder point 5.
            LowStockText.Text = _all.Count(x => x.QtyOnHand <= x.ReorderPoint).ToString("N0");
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => SelectedItemText.Text = Grid.SelectedItem is InventoryRow r ? r.Code + " — " + r.Name : "Select an item";

        private void ApplyAdjustment_Click(object sender, RoutedEventArgs e)
        {
            if (!IxvoLor.App.Services.PermissionUiGuard.Allow(IxvoLor.App.Services.PermissionService.Code("Inventory", "Adjust"), "post an inventory adjustment")) return;
            try
            {
                var row = Grid.SelectedItem as InventoryRow;
                if (row == null) throw new InvalidOperationException("Select an inventory item first.");
                // Thousands separators are stripped so "1,000" parses. Near-zero values count as zero, and a
                // negative number reduces stock.
                if (!double.TryParse(AdjustmentQtyBox.Text.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, ""), out double qty) || Math.Abs(qty) < 0.000001) throw new InvalidOperationException("Enter a non-zero quantity change. Use a negative number to reduce stock.");
                string reason = AdjustmentReasonBox.Text.Trim();
                if (reason.Length == 0) throw new InvalidOperationException("Enter a reason for the inventory adjustment.");
                var date = AdjustmentDateBox.SelectedDate ?? DateTime.Today;
                var newQty = row.QtyOnHand + qty;
                // The small tolerance absorbs floating-point drift: 2 on hand with -2 gives 0 and
                // passes, while -2.5 gives -0.5 and is rejected.
                if (newQty < -0.000001) throw new InvalidOperationException($"This adjustment would make {row.Code} negative. Current quantity is {row.QtyOnHand:N2}.");
                // The value is absolute and rounded to cents, e.g. qty -3 at cost 4.125 gives
                // 12.375, which becomes 12.38; it is only shown in the prompt.
                var value = Math.Round(Math.Abs(qty * row.Cost), 2, MidpointRounding.AwayFromZero);
                if (MessageBox.Show($"Adjust {row.Code} by {qty:N2}?\n\nNew quantity: {newQty:N2}\nInventory value adjustment: {value:C2}", "Inventory Adjustment", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The request carries the signed quantity and the reason, not the value computed
                // above.
                LedgerMutationService.PostInventoryAdjustment(new InventoryAdjustmentRequest(row.Id, row.Code, date, qty, reason));
                // Inputs are reset only after a successful post; any exception goes to the catch
                // below and leaves the inputs as entered.
                AdjustmentQtyBox.Text = "0"; AdjustmentReasonBox.Text = ""; Load();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Inventory", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
