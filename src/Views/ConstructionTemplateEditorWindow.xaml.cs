/*
 * Edits the company's custom estimator template items. Save reads the form into a
 * ConstructionTemplateItem, checking each number as it goes, and passes the item to the template
 * service. After a save or a delete, the window reloads the custom grid, the category list and the
 * work-type list from the service, so newly added categories and work types appear. LibraryChanged
 * lets the caller know after closing whether the library was modified. Validation and save errors
 * are shown as warnings and nothing is stored.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ConstructionTemplateEditorWindow : Window
{
    /// <summary>
    /// The same collection instance stays bound to the grid. Reloads clear and refill it rather
    /// than replacing it.
    /// </summary>
    private readonly ObservableCollection<ConstructionTemplateItem> _custom = new();
    /// <summary>
    /// Set to true after any successful save or delete and never reset while the window is open.
    /// </summary>
    public bool LibraryChanged { get; private set; }

    public ConstructionTemplateEditorWindow(string? category = null, string? workType = null)
    {
        InitializeComponent();
        CategoryBox.ItemsSource = ConstructionEstimatorTemplateService.GetCategories();
        CategoryBox.Text = string.IsNullOrWhiteSpace(category) ? "Specialty / Other" : category;
        ReloadWorkTypes();
        WorkTypeBox.Text = string.IsNullOrWhiteSpace(workType) ? "General / Custom" : workType;
        UnitBox.Text = "Each";
        ReloadCustomGrid();
    }

    /// <summary>
    /// Deferred through the dispatcher so that ReloadWorkTypes reads CategoryBox.Text after the
    /// selection change has updated it.
    /// </summary>
    private void CategoryBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => Dispatcher.BeginInvoke((Action)ReloadWorkTypes);

    private void ReloadWorkTypes()
    {
        // Remembers the current work type, so a typed or earlier value survives swapping the list,
        // even when it is not in the new category's list.
        var old = WorkTypeBox.Text;
        WorkTypeBox.ItemsSource = ConstructionEstimatorTemplateService.GetWorkTypes(CategoryBox.Text);
        if (!string.IsNullOrWhiteSpace(old))
            WorkTypeBox.Text = old;
    }

    private void ReloadCustomGrid()
    {
        // Items are sorted by category, then work type, then item name.
        _custom.Clear();
        foreach (var item in ConstructionEstimatorTemplateService.GetCustomItems()
                     .OrderBy(x => x.Category)
                     .ThenBy(x => x.WorkType)
                     .ThenBy(x => x.ItemName))
            _custom.Add(item);
        CustomGrid.ItemsSource = _custom;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Number throws on the first invalid field, in initializer order, before
            // SaveCustomItem runs, so a bad value means nothing is saved. A blank unit becomes
            // "Each" and a blank SOV category becomes "Other".
            ConstructionEstimatorTemplateService.SaveCustomItem(new ConstructionTemplateItem
            {
                Category = CategoryBox.Text.Trim(),
                WorkType = WorkTypeBox.Text.Trim(),
                Assembly = AssemblyBox.Text.Trim(),
                ItemName = ItemNameBox.Text.Trim(),
                Description = DescriptionBox.Text.Trim(),
                Unit = string.IsNullOrWhiteSpace(UnitBox.Text) ? "Each" : UnitBox.Text.Trim(),
                QuantityMode = SelectedText(QuantityModeBox),
                MaterialUnitCost = Number(MaterialBox, "Material Unit Cost"),
                LaborUnitCost = Number(LaborBox, "Labor Unit Cost"),
                EquipmentUnitCost = Number(EquipmentBox, "Equipment Unit Cost"),
                SubcontractorUnitCost = Number(SubcontractorBox, "Subcontractor Unit Cost"),
                OtherUnitCost = Number(OtherBox, "Other Unit Cost"),
                WastePercent = Number(WasteBox, "Waste %"),
                MarkupPercent = Number(MarkupBox, "Markup %"),
                SovCategory = string.IsNullOrWhiteSpace(SovCategoryBox.Text) ? "Other" : SovCategoryBox.Text.Trim(),
                IsSystem = false
            });
            LibraryChanged = true;
            ReloadCustomGrid();
            // The category list is refreshed because the saved item may have introduced a new
            // category.
            CategoryBox.ItemsSource = ConstructionEstimatorTemplateService.GetCategories();
            ReloadWorkTypes();
            MessageBox.Show("Custom estimator item saved for this company.", "Construction Estimator", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(ex.Message, "Custom Estimator Item", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, the click does nothing.
        if (CustomGrid.SelectedItem is not ConstructionTemplateItem item) return;
        // Only an explicit Yes proceeds to the delete.
        if (MessageBox.Show("Delete custom item '" + item.ItemName + "'?\n\nExisting estimates and SOV history are not changed.", "Delete Custom Item", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        ConstructionEstimatorTemplateService.DeleteCustomItem(item);
        LibraryChanged = true;
        ReloadCustomGrid();
        CategoryBox.ItemsSource = ConstructionEstimatorTemplateService.GetCategories();
        ReloadWorkTypes();
    }

    /// <summary>
    /// Trims the text, then tries the current culture before the invariant culture. Both styles
    /// allow a currency symbol and thousands separators. Blank text fails both parses and throws
    /// "must be a number". Zero is accepted and negatives are rejected, so "-5" for "Waste %"
    /// throws "Waste % cannot be negative."
    /// </summary>
    private static double Number(System.Windows.Controls.TextBox box, string label)
    {
        var raw = (box.Text ?? string.Empty).Trim();
        if (!double.TryParse(raw, NumberStyles.Number | NumberStyles.AllowCurrencySymbol, CultureInfo.CurrentCulture, out var n) &&
            !double.TryParse(raw, NumberStyles.Number | NumberStyles.AllowCurrencySymbol, CultureInfo.InvariantCulture, out n))
            throw new InvalidOperationException(label + " must be a number.");
        if (n < 0) throw new InvalidOperationException(label + " cannot be negative.");
        return n;
    }

    /// <summary>
    /// Uses the selected ComboBoxItem's content when there is one, otherwise the trimmed typed
    /// text. It falls back to "Manual" when neither gives a value.
    /// </summary>
    private static string SelectedText(System.Windows.Controls.ComboBox box)
    {
        if (box.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            return item.Content?.ToString() ?? "Manual";
        return string.IsNullOrWhiteSpace(box.Text) ? "Manual" : box.Text.Trim();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
