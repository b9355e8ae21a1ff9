/*
 * Runs the products and services screen: a grid of items and an edit form that creates, edits,
 * archives and restores them. The GL account lists and the grid are filled from named read
 * queries. Selecting a row copies it into the form. Save hands the form to
 * MasterDataMutationService and then resets and reloads. Account combos hold "code - name" text;
 * SelectGl writes a code into them and ComboValue reads it back out. _loading is true while code
 * fills the form, so TypeBox_SelectionChanged only forces tracking when the user changes the type.
 * _id holds the selected record, or null for a new one.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class ProductsServicesView : UserControl
{
    private readonly ObservableCollection<ProductServiceRow> _rows = new();
    private string? _id;
    private bool _loading;

    public ProductsServicesView()
    {
        InitializeComponent();
        foreach (var unit in new[] { "Each", "Hour", "Day", "Mile", "Foot", "Sq Ft", "Yard", "Lb", "Oz", "Case", "Box", "Bag", "Tray", "Dozen", "Gallon", "Quart", "Pint", "Cup", "Tbsp", "Tsp", "Bottle", "Can" }) UnitBox.Items.Add(unit);
        LoadAccounts();
        NewForm();
        Load();
    }

    /// <summary>
    /// Q01 columns are read by position as code, name and account type. Each item reads "code -
    /// name" (for example "4000 - Sales"), and SelectGl and ComboValue depend on that shape.
    /// Revenue and Other Income accounts go to the revenue list, Asset accounts to inventory, and
    /// COGS or Expense accounts to the cost list.
    /// </summary>
    private void LoadAccounts()
    {
        RevenueGlBox.Items.Clear();
        InventoryGlBox.Items.Clear();
        CogsGlBox.Items.Clear();

        using var q = ViewReadQueryService.Create("ProductsServicesView.xaml.Q01");
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            var item = r.GetString(0) + " - " + r.GetString(1);
            var type = r.GetString(2);
            if (type is "Revenue" or "Other Income") RevenueGlBox.Items.Add(item);
            if (type == "Asset") InventoryGlBox.Items.Add(item);
            if (type is "COGS" or "Expense") CogsGlBox.Items.Add(item);
        }
    }

    private void Load()
    {
        _rows.Clear();
        using var q = ViewReadQueryService.Create("ProductsServicesView.xaml.Q02");
        // The checkbox becomes 1 or 0. A null IsChecked counts as unchecked.
        q.Parameters.AddWithValue("$showInactive", ShowInactiveBox.IsChecked == true ? 1 : 0);
        using var r = q.ExecuteReader();
        // Columns are read by ordinal, so their order must match Q02. A flag counts as true only
        // when it equals 1.
        while (r.Read())
            _rows.Add(new()
            {
                Id = r.GetString(0),
                Code = r.GetString(1),
                Name = r.GetString(2),
                ItemType = r.GetString(3),
                Unit = r.GetString(4),
                Rate = r.GetDouble(5),
                Cost = r.GetDouble(6),
                RevenueGL = r.GetString(7),
                InventoryGL = r.GetString(8),
                CogsGL = r.GetString(9),
                QtyOnHand = r.GetDouble(10),
                ReorderPoint = r.GetDouble(11),
                TrackInventory = r.GetInt32(12) == 1,
                Taxable = r.GetInt32(13) == 1,
                Description = r.GetString(14),
                Active = r.GetInt32(15) == 1
            });
        Grid.ItemsSource = _rows;
    }

    private void NewForm()
    {
        // Set before any control changes so that type changes made here don't force tracking. The
        // finally block clears it even if a step throws.
        _loading = true;
        try
        {
            _id = null;
            CodeBox.Text = NameBox.Text = DescBox.Text = "";
            RateBox.Text = CostBox.Text = QtyBox.Text = ReorderBox.Text = "0";
            ArchiveRestoreButton.IsEnabled = false;
            ArchiveRestoreButton.Content = "ARCHIVE";
            CodeBox.IsReadOnly = false;
            CodeBox.ToolTip = "Product / Service ID is locked after creation so invoice and inventory history remain linked.";

            QtyBox.IsReadOnly = false;
            QtyBox.ToolTip = "Optional starting quantity for a new inventory item. After saving, use Inventory Adjustments to change quantity.";

            // An exact match on the profile name decides the restaurant defaults below.
            bool isRestaurant = BusinessProfileService.Current == "Restaurant / Food Service";

            // Index 1 is Inventory and 0 is Service, matching the mapping used when a row is
            // selected.
            TypeBox.SelectedIndex = isRestaurant ? 1 : 0;
            UnitBox.Text = "Each";
            TrackInventoryBox.IsChecked = isRestaurant;
            TaxableBox.IsChecked = false;

            // Restaurants get the first revenue account. Otherwise the revenue box is left blank,
            // so Save sends an empty code unless the user picks one.
            if (isRestaurant && RevenueGlBox.Items.Count > 0)
                RevenueGlBox.SelectedIndex = 0;
            else
            {
                RevenueGlBox.SelectedIndex = -1;
                RevenueGlBox.Text = "";
            }

            // SelectGl falls back to the bare code as text when no listed account starts with it.
            SelectGl(InventoryGlBox, "1220");
            SelectGl(CogsGlBox, isRestaurant ? "5010" : "5000");
            UpdateInventoryControls();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Returns the first space-separated token of the box text. "4000 - Sales" gives "4000", and
    /// blank text gives the fallback.
    /// </summary>
    private static string ComboValue(ComboBox box, string fallback) => (box.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").Trim() is var v && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    /// <summary>
    /// Strips "$" and the current culture's group separator, then parses in the current culture. In
    /// en-US, "$1,250.50" gives 1250.5. Text that doesn't parse gives 0.
    /// </summary>
    private static double Number(string value) => double.TryParse((value ?? "").Replace("$", "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, ""), out var n) ? n : 0;

    /// <summary>
    /// Needs the code followed by a space, compared ordinally, so "1220" won't match "12200 - ...".
    /// The first match wins. With no match, the code is written as plain text.
    /// </summary>
    private static void SelectGl(ComboBox box, string gl)
    {
        for (int i = 0; i < box.Items.Count; i++)
            if (box.Items[i]?.ToString()?.StartsWith(gl + " ", StringComparison.Ordinal) == true)
            {
                box.SelectedIndex = i;
                return;
            }

        box.Text = gl;
    }

    /// <summary>
    /// Falls back to "Service" when no ComboBoxItem is selected.
    /// </summary>
    private string SelectedType() => (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Service";

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A new record (no _id) needs the Create permission and an existing one needs Edit. When
        // it is denied, nothing is saved.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Products", string.IsNullOrWhiteSpace(_id) ? "Create" : "Edit"), "save a product or service"))
            return;

        try
        {
            // IDs are stored upper-cased with the invariant culture, so "ab-1" becomes "AB-1".
            string id = CodeBox.Text.Trim().ToUpperInvariant();
            string name = NameBox.Text.Trim();
            if (id.Length == 0 || name.Length == 0)
                throw new InvalidOperationException("Product / Service ID and Product / Service Name are required.");

            string itemType = SelectedType();
            // The Inventory type always tracks stock, whatever the checkbox says.
            bool tracking = itemType == "Inventory" || TrackInventoryBox.IsChecked == true;

            // Cost and quantity are clamped to zero or more. Quantity and reorder point are sent
            // as 0 when not tracking. Empty fields fall back to "Each", "1220" and "5000".
            MasterDataMutationService.SaveServiceItem(
                new ServiceItemSaveRequest(_id, id, name, string.IsNullOrWhiteSpace(UnitBox.Text) ? "Each" : UnitBox.Text.Trim(), Number(RateBox.Text), ComboValue(RevenueGlBox, ""), DescBox.Text.Trim(), itemType, tracking, Math.Max(0, Number(CostBox.Text)), ComboValue(InventoryGlBox, "1220"), ComboValue(CogsGlBox, "5000"), tracking ? Math.Max(0, Number(QtyBox.Text)) : 0, tracking ? Number(ReorderBox.Text) : 0, TaxableBox.IsChecked == true));

            // The form is reset only after a successful save. On any exception, including the
            // required-field check, the form keeps its input and the message is shown.
            NewForm();
            Load();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Products & Services", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ArchiveRestore_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Products", "Edit"), "archive or restore a product or service"))
            return;

        // Needs both a loaded record and a grid selection. The row's Active flag decides whether
        // to archive or restore.
        if (_id is null || Grid.SelectedItem is not ProductServiceRow row) return;
        string action = row.Active ? "Archive" : "Restore";
        var result = MessageBox.Show(row.Active ? "Archive this product/service? Existing accounting history will be retained." : "Restore this inactive product/service? It will become available again for new transactions.", action + " Product / Service", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        try
        {
            if (row.Active) MasterRecordLifecycleService.ArchiveServiceItem(_id);
            else MasterRecordLifecycleService.RestoreServiceItem(_id);
            NewForm();
            Load();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, action + " Product / Service", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void ShowInactive_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised before the view is loaded, since the constructor already runs
        // Load.
        if (!IsLoaded) return;
        NewForm();
        Load();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is not ProductServiceRow row) return;
        // Suppresses the forced tracking in TypeBox_SelectionChanged so the stored TrackInventory
        // value is applied unchanged afterwards.
        _loading = true;
        try
        {
            _id = row.Id;
            CodeBox.Text = row.Code;
            // The ID and quantity become read-only for existing records. Quantity changes go
            // through Inventory Adjustments instead.
            CodeBox.IsReadOnly = true;
            CodeBox.ToolTip = "Product / Service ID is locked on this screen after creation so invoice and inventory history remain linked.";
            NameBox.Text = row.Name;
            DescBox.Text = row.Description;
            UnitBox.Text = row.Unit;
            // Rate and cost always show two decimals (12.5 shows "12.50"). Quantities drop
            // trailing zeros (4 shows "4", 3.333 shows "3.33").
            RateBox.Text = row.Rate.ToString("0.00");
            CostBox.Text = row.Cost.ToString("0.00");
            QtyBox.Text = row.QtyOnHand.ToString("0.##");
            ReorderBox.Text = row.ReorderPoint.ToString("0.##");

            QtyBox.IsReadOnly = true;
            QtyBox.ToolTip = "Quantity on hand is protected after creation. Use Inventory Adjustments so changes are audited and posted correctly.";
            // Any type other than Inventory or Non-Inventory maps to index 0 (Service).
            TypeBox.SelectedIndex = row.ItemType == "Inventory" ? 1 : row.ItemType == "Non-Inventory" ? 2 : 0;
            TrackInventoryBox.IsChecked = row.TrackInventory;
            TaxableBox.IsChecked = row.Taxable;
            SelectGl(RevenueGlBox, row.RevenueGL);
            SelectGl(InventoryGlBox, row.InventoryGL);
            SelectGl(CogsGlBox, row.CogsGL);
            UpdateInventoryControls();
            ArchiveRestoreButton.IsEnabled = true;
            ArchiveRestoreButton.Content = row.Active ? "ARCHIVE" : "RESTORE";
        }
        finally
        {
            _loading = false;
        }
    }

    private void New_Click(object sender, RoutedEventArgs e) => NewForm();

    private void TypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing Inventory checks tracking, but switching away never unchecks it.
        if (!_loading && SelectedType() == "Inventory") TrackInventoryBox.IsChecked = true;
        UpdateInventoryControls();
    }

    private void TrackInventory_Changed(object sender, RoutedEventArgs e) => UpdateInventoryControls();

    private void Numeric_Changed(object sender, TextChangedEventArgs e) { }

    private void UpdateInventoryControls()
    {
        // Returns early while QtyBox is still null, as when an event fires before all named
        // controls are assigned.
        if (QtyBox is null) return;
        bool isInventory = TrackInventoryBox.IsChecked == true || SelectedType() == "Inventory";
        // Cost and GL boxes are disabled for untracked items, but Save still sends their values.
        QtyBox.IsEnabled = ReorderBox.IsEnabled = CostBox.IsEnabled = InventoryGlBox.IsEnabled = CogsGlBox.IsEnabled = isInventory;
    }
}
