/*
 * Runs a WPF dialog where the user picks a construction work item from the template catalog, or
 * builds a custom one. The user then edits its quantity, unit costs, waste and pricing, and the
 * dialog hands back a copy in ResultLine when it closes with DialogResult true. The parameterless
 * constructor builds a searchable, deduplicated choice list; the line-taking constructor clones an
 * existing line and hides the search card. The line being edited lives in _working:
 * LoadWorkingIntoControls copies it into the controls, and ApplyControlsToWorking validates the
 * controls and writes them back before the detail builders open or the dialog closes. While code
 * fills controls, the _loading flag silences the change handlers, and the quantity mode decides
 * whether entered dimensions compute the quantity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ConstructionWorkEditorWindow : Window
{
    /// <summary>
    /// Filled once by BuildSearchChoices in the add constructor only, so in edit mode it stays
    /// empty and the search card is hidden.
    /// </summary>
    private readonly List<ConstructionWorkChoice> _allChoices = new();
    /// <summary>
    /// Set while code writes control text so TextChanged handlers do not recompute or overwrite
    /// fields mid-load; the handlers also bail out before the window is loaded.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The line under edit; it is replaced on each catalog selection or custom start, and the
    /// detail builder windows receive this same instance.
    /// </summary>
    private ConstructionEstimateLineRow _working = new();
    /// <summary>
    /// Compared against exact literal strings in several switches, including the em dash, so any
    /// new mode must use identical text everywhere.
    /// </summary>
    private string _quantityMode = "Manual";
    /// <summary>
    /// Only changes the caption of the validation message box.
    /// </summary>
    private readonly bool _editing;

    /// <summary>
    /// Null until Add succeeds; it holds a clone so later changes to _working cannot alter the
    /// returned line.
    /// </summary>
    public ConstructionEstimateLineRow? ResultLine { get; private set; }

    public ConstructionWorkEditorWindow(string initialSearch = "")
    {
        InitializeComponent();
        _editing = false;
        BuildSearchChoices();
        // Guards the programmatic SearchBox assignment so filtering runs exactly once, via the
        // explicit call below.
        _loading = true;
        SearchBox.Text = initialSearch ?? "";
        _loading = false;
        FilterChoices();
        // Setting the index raises SelectionChanged, which loads that item; with no matches the
        // form starts as custom work instead.
        if (SearchResults.Items.Count > 0)
            SearchResults.SelectedIndex = 0;
        else
            LoadCustomWork();
    }

    public ConstructionWorkEditorWindow(ConstructionEstimateLineRow source)
    {
        InitializeComponent();
        _editing = true;
        Title = "Edit Work - IxvoLor";
        TitleText.Text = "Edit Work";
        AddButton.Content = "SAVE CHANGES";
        SearchCard.Visibility = Visibility.Collapsed;
        // Cloned so that cancelling the dialog leaves the caller's line untouched.
        _working = CloneLine(source);
        // Edit mode derives the measurement mode from the line's unit, name and category rather
        // than from a template item.
        _quantityMode = InferQuantityMode(_working);
        LoadWorkingIntoControls();
    }

    private void BuildSearchChoices()
    {
        // Keys compare case-insensitively, so an item reached twice through the category, work
        // type and assembly walk is listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in ConstructionEstimatorTemplateService.GetCategories())
        foreach (var workType in ConstructionEstimatorTemplateService.GetWorkTypes(category))
        foreach (var assembly in ConstructionEstimatorTemplateService.GetAssemblies(category, workType))
        foreach (var item in ConstructionEstimatorTemplateService.GetItems(category, workType, assembly))
        {
            // The generic placeholder is skipped because custom work has its own button and path.
            if (item.ItemName.Equals("Custom Estimate Item", StringComparison.OrdinalIgnoreCase))
                continue;
            var key = $"{item.Category}|{item.WorkType}|{item.Assembly}|{item.ItemName}";
            if (seen.Add(key)) _allChoices.Add(new ConstructionWorkChoice(item));
        }
        _allChoices.Sort((a, b) => string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || !IsLoaded) return;
        FilterChoices();
    }

    private void FilterChoices()
    {
        var q = (SearchBox.Text ?? "").Trim();
        var source = _allChoices.AsEnumerable();
        if (q.Length > 0)
        {
            // Every whitespace-separated term must match, so "tile floors" keeps only items
            // containing both words or their stems.
            var terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            source = source.Where(x => terms.All(t => MatchesSearchTerm(x.SearchText, t)));
        }
        // Only the first 80 matches, in display order, are shown.
        var filtered = source.Take(80).ToList();
        SearchResults.ItemsSource = filtered;
        HintText.Text = filtered.Count == 0
            ? "No saved work matched. Choose CUSTOM WORK and build it once; you can save it to the Item Library later."
            : $"{filtered.Count} matching work item{(filtered.Count == 1 ? "" : "s")}.";
    }

    private void SearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResults.SelectedItem is not ConstructionWorkChoice choice) return;
        _working = ConstructionEstimatorTemplateService.ToEstimateLine(choice.Item);
        // A template without a quantity mode falls back to Manual, which hides the measurement
        // card.
        _quantityMode = string.IsNullOrWhiteSpace(choice.Item.QuantityMode) ? "Manual" : choice.Item.QuantityMode;
        LoadWorkingIntoControls();
    }

    private void CustomWork_Click(object sender, RoutedEventArgs e)
    {
        LoadCustomWork();
    }

    private void LoadCustomWork()
    {
        SearchResults.SelectedItem = null;
        // A markup of 42.857% equals a 30% margin (30 / 70 × 100 = 42.857).
        _working = new ConstructionEstimateLineRow
        {
            Category = "Specialty / Other",
            WorkType = "General / Custom",
            ItemName = "Custom Work",
            Description = "",
            Quantity = 1,
            Unit = "Each",
            MarkupPercent = 42.8571428571,
            SovCategory = "Other"
        };
        _quantityMode = "Manual";
        LoadWorkingIntoControls();
        // Focuses and selects the default name so typing replaces "Custom Work" at once.
        WorkNameBox.Focus();
        WorkNameBox.SelectAll();
    }

    private void LoadWorkingIntoControls()
    {
        _loading = true;
        WorkNameBox.Text = _working.ItemName;
        DescriptionBox.Text = _working.Description;
        QuantityBox.Text = _working.Quantity.ToString("0.###", CultureInfo.CurrentCulture);
        UnitBox.Text = string.IsNullOrWhiteSpace(_working.Unit) ? "Each" : _working.Unit;
        MaterialCostBox.Text = _working.MaterialUnitCost.ToString("0.00", CultureInfo.CurrentCulture);
        LaborCostBox.Text = _working.LaborUnitCost.ToString("0.00", CultureInfo.CurrentCulture);
        EquipmentCostBox.Text = _working.EquipmentUnitCost.ToString("0.00", CultureInfo.CurrentCulture);
        SubCostBox.Text = _working.SubcontractorUnitCost.ToString("0.00", CultureInfo.CurrentCulture);
        OtherCostBox.Text = _working.OtherUnitCost.ToString("0.00", CultureInfo.CurrentCulture);
        WasteBox.Text = _working.WastePercent.ToString("0.##", CultureInfo.CurrentCulture);
        CategoryTextBox.Text = _working.Category;
        WorkTypeTextBox.Text = _working.WorkType;
        SovCategoryBox.Text = string.IsNullOrWhiteSpace(_working.SovCategory) ? "Other" : _working.SovCategory;
        AllowanceBox.IsChecked = _working.IsAllowance;

        // New work uses a sensible professional margin. Saved/template work restores its existing price buckets.
        double pct = _working.SellPrice <= 0.004 ? 30.0 : Math.Max(0, Math.Min(95, (_working.SellPrice - _working.TotalCost) / _working.SellPrice * 100.0));
        PricingModeBox.SelectedIndex = 0;
        // The value is the existing margin clamped to 0–95: sell 100 and cost 70 give 30; a sell
        // price near zero falls back to 30.
        PricingValueBox.Text = pct.ToString("0.##", CultureInfo.CurrentCulture);

        // Labels are set while still loading, then the preview is computed once after the flag
        // clears.
        UpdateMeasurementUi();
        _loading = false;
        RecalculatePreview();
    }

    private void UpdateMeasurementUi()
    {
        string mode = _quantityMode;
        // Manual hides the card, which also makes TryApplyMeasuredQuantity and MeasurementSummary
        // do nothing.
        MeasurementCard.Visibility = mode.Equals("Manual", StringComparison.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
        MeasurementModeText.Text = mode;
        // Only the two inch-based modes measure width and height in inches; every other mode uses
        // feet.
        Measure1Label.Text = mode == "Glass Area — Inches" || mode == "Opening — Inches" ? "Width (in)" : "Length (ft)";
        Measure2Label.Text = mode == "Glass Area — Inches" || mode == "Opening — Inches" ? "Height (in)" : "Width (ft)";
        // Only concrete uses the third box as a thickness; every other mode treats it as a count.
        Measure3Label.Text = mode switch
        {
            "Concrete Volume — CY" => "Thickness (in)",
            "Glass Area — Inches" => "Count",
            "Opening — Inches" => "Count",
            "Linear — Feet" => "Count",
            "Area — Feet" => "Count",
            _ => "Count"
        };
    }

    private void MeasurementChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || !IsLoaded) return;
        TryApplyMeasuredQuantity();
        RecalculatePreview();
    }

    private void TryApplyMeasuredQuantity()
    {
        if (MeasurementCard.Visibility != Visibility.Visible) return;
        if (!TryNumber(Measure1Box.Text, out double a) || !TryNumber(Measure2Box.Text, out double b) || !TryNumber(Measure3Box.Text, out double c)) return;
        if (a < 0 || b < 0 || c < 0) return;
        // A count of zero is treated as 1, so entering dimensions alone still yields a quantity.
        double count = Math.Max(1, c);
        // Area 10 × 12 ft gives 120; concrete 20 × 10 ft at 4 in gives 20·10·(4/12)/27 ≈ 2.469 CY;
        // glass 36 × 48 in × 2 gives 24 sq ft; openings take the count only.
        double q = _quantityMode switch
        {
            "Area — Feet" => a * b * count,
            "Concrete Volume — CY" => a * b * (c / 12.0) / 27.0,
            "Glass Area — Inches" => a * b * count / 144.0,
            "Opening — Inches" => count,
            "Linear — Feet" => a * count,
            _ => 0
        };
        // A zero result, such as a zero dimension, leaves the typed quantity as it was.
        if (q <= 0) return;
        // Suppresses ValueChanged on QuantityBox; MeasurementChanged recomputes the preview itself
        // right after this returns.
        _loading = true;
        QuantityBox.Text = q.ToString("0.###", CultureInfo.CurrentCulture);
        _loading = false;
        MeasuredQuantityText.Text = $"Calculated quantity: {q:0.###} {UnitBox.Text}";
    }

    private void PricingChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection event can fire during InitializeComponent, before the label field is
        // assigned.
        if (PricingValueLabel == null) return;
        PricingValueLabel.Text = SelectedText(PricingModeBox).Equals("Markup", StringComparison.OrdinalIgnoreCase)
            ? "Markup %"
            : "Target margin %";
        if (!_loading && IsLoaded) RecalculatePreview();
    }

    private void ValueChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || !IsLoaded) return;
        RecalculatePreview();
    }

    private void RecalculatePreview()
    {
        if (!TryReadValues(out var v))
        {
            // Any invalid or negative entry, or a quantity of zero, blanks all three preview
            // figures.
            PreviewCostText.Text = PreviewPriceText.Text = PreviewMarginText.Text = "—";
            return;
        }
        double cost = v.Cost;
        double markup = PricingMarkupPercent();
        // Negative markup counts as zero; cost 70 at 42.857% markup gives price 100 and a
        // displayed margin of 30.0%.
        double price = cost * (1 + Math.Max(0, markup) / 100.0);
        double margin = price <= 0.004 ? 0 : (price - cost) / price * 100.0;
        PreviewCostText.Text = cost.ToString("C2");
        PreviewPriceText.Text = price.ToString("C2");
        PreviewMarginText.Text = $"{margin:0.0}%";
    }

    private bool TryReadValues(out WorkNumbers values)
    {
        values = default;
        if (!TryNumber(QuantityBox.Text, out double quantity) || quantity <= 0) return false;
        if (!TryNumber(MaterialCostBox.Text, out double material) || material < 0) return false;
        if (!TryNumber(LaborCostBox.Text, out double labor) || labor < 0) return false;
        if (!TryNumber(EquipmentCostBox.Text, out double equipment) || equipment < 0) return false;
        if (!TryNumber(SubCostBox.Text, out double sub) || sub < 0) return false;
        if (!TryNumber(OtherCostBox.Text, out double other) || other < 0) return false;
        if (!TryNumber(WasteBox.Text, out double waste) || waste < 0) return false;
        // Waste inflates only material: quantity 10, material 5 at 10% waste and labor 3 give 10 ×
        // (5.5 + 3) = 85.
        double cost = quantity * (material * (1 + waste / 100.0) + labor + equipment + sub + other);
        values = new WorkNumbers(quantity, material, labor, equipment, sub, other, waste, cost);
        return true;
    }

    private double PricingMarkupPercent()
    {
        // An unparsable or negative value yields zero markup rather than an error;
        // ApplyControlsToWorking rejects those cases separately.
        if (!TryNumber(PricingValueBox.Text, out double value) || value < 0) return 0;
        if (SelectedText(PricingModeBox).Equals("Markup", StringComparison.OrdinalIgnoreCase)) return value;
        // Converts margin m to markup m / (100 − m) × 100, so 30 becomes 42.857; capping at 99
        // keeps the divisor positive, so at most 9900.
        if (value >= 99) value = 99;
        return value <= 0 ? 0 : value / (100.0 - value) * 100.0;
    }

    private void ApplyControlsToWorking()
    {
        // These exceptions carry user-facing text; every caller catches them and shows the message
        // in a warning box.
        if (string.IsNullOrWhiteSpace(WorkNameBox.Text))
            throw new InvalidOperationException("Work name is required.");
        if (!TryReadValues(out var v))
            throw new InvalidOperationException("Quantity and costs must be valid non-negative numbers, and quantity must be greater than zero.");
        if (!TryNumber(PricingValueBox.Text, out double pricingValue) || pricingValue < 0)
            throw new InvalidOperationException("Pricing percentage must be zero or greater.");
        // This check depends on the combo item text being exactly "Target Margin", ignoring case.
        if (SelectedText(PricingModeBox).Equals("Target Margin", StringComparison.OrdinalIgnoreCase) && pricingValue >= 99)
            throw new InvalidOperationException("Target margin must be less than 99%.");

        _working.ItemName = WorkNameBox.Text.Trim();
        string description = (DescriptionBox.Text ?? "").Trim();
        // The summary is appended only if the description does not already contain it, so repeated
        // applies before each detail window do not duplicate it.
        string measured = MeasurementSummary();
        if (!string.IsNullOrWhiteSpace(measured) && !description.Contains(measured, StringComparison.OrdinalIgnoreCase))
            description = string.IsNullOrWhiteSpace(description) ? measured : description + " — " + measured;
        _working.Description = description;
        _working.Quantity = v.Quantity;
        _working.Unit = string.IsNullOrWhiteSpace(UnitBox.Text) ? "Each" : UnitBox.Text.Trim();
        _working.MaterialUnitCost = v.Material;
        _working.LaborUnitCost = v.Labor;
        _working.EquipmentUnitCost = v.Equipment;
        _working.SubcontractorUnitCost = v.Subcontractor;
        _working.OtherUnitCost = v.Other;
        _working.WastePercent = v.Waste;
        // Always stored as a markup percent, whichever pricing mode the user chose.
        _working.MarkupPercent = PricingMarkupPercent();
        _working.Category = string.IsNullOrWhiteSpace(CategoryTextBox.Text) ? "Specialty / Other" : CategoryTextBox.Text.Trim();
        _working.WorkType = string.IsNullOrWhiteSpace(WorkTypeTextBox.Text) ? "General / Custom" : WorkTypeTextBox.Text.Trim();
        _working.SovCategory = string.IsNullOrWhiteSpace(SovCategoryBox.Text) ? "Other" : SovCategoryBox.Text.Trim();
        _working.IsAllowance = AllowanceBox.IsChecked == true;
    }

    private string MeasurementSummary()
    {
        // Summary text for the description; an empty string means nothing is appended.
        if (MeasurementCard.Visibility != Visibility.Visible) return "";
        if (!TryNumber(Measure1Box.Text, out double a) || !TryNumber(Measure2Box.Text, out double b) || !TryNumber(Measure3Box.Text, out double c)) return "";
        // Mirrors TryApplyMeasuredQuantity: a count of 1 or less is left out of the text.
        double count = Math.Max(1, c);
        return _quantityMode switch
        {
            "Opening — Inches" => $"Opening {a:0.##} in W × {b:0.##} in H" + (count > 1 ? $" × {count:0.##}" : ""),
            "Glass Area — Inches" => $"Measured {a:0.##} in × {b:0.##} in" + (count > 1 ? $" × {count:0.##}" : ""),
            "Area — Feet" => $"Measured {a:0.##} ft × {b:0.##} ft" + (count > 1 ? $" × {count:0.##}" : ""),
            "Concrete Volume — CY" => $"Measured {a:0.##} ft × {b:0.##} ft × {c:0.##} in",
            "Linear — Feet" => $"Measured {a:0.##} LF" + (count > 1 ? $" × {count:0.##}" : ""),
            _ => ""
        };
    }

    private void MaterialDetail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Validates and saves the edits first so the builder sees them; a failure skips the
            // window, and an OK result reloads the builder's changes.
            ApplyControlsToWorking();
            var win = new MaterialCostBuilderWindow(_working) { Owner = this };
            if (win.ShowDialog() == true) LoadWorkingIntoControls();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Material Detail", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void LaborDetail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same validate, open and reload sequence as the material builder, for labor.
            ApplyControlsToWorking();
            var win = new LaborCostBuilderWindow(_working) { Owner = this };
            if (win.ShowDialog() == true) LoadWorkingIntoControls();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Labor Detail", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void EquipmentDetail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same validate, open and reload sequence again, for equipment.
            ApplyControlsToWorking();
            var win = new EquipmentCostBuilderWindow(_working) { Owner = this };
            if (win.ShowDialog() == true) LoadWorkingIntoControls();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Equipment Detail", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyControlsToWorking();
            // Setting DialogResult closes the modal window, so the result must be assigned before
            // it.
            ResultLine = CloneLine(_working);
            DialogResult = true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, _editing ? "Save Work" : "Add Work", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static string InferQuantityMode(ConstructionEstimateLineRow row)
    {
        string u = (row.Unit ?? "").Trim();
        // Door and window names win over unit checks, so a window priced per SQ FT still uses the
        // opening mode.
        if (row.ItemName.Contains("French Door", StringComparison.OrdinalIgnoreCase) || (row.Category.Equals("Doors / Windows", StringComparison.OrdinalIgnoreCase) && row.ItemName.Contains("Window", StringComparison.OrdinalIgnoreCase)))
            return "Opening — Inches";
        if (u.Equals("CY", StringComparison.OrdinalIgnoreCase)) return "Concrete Volume — CY";
        // SQ FT under Glass & Glazing is measured in inches; any other category uses feet.
        if (u.Equals("SQ FT", StringComparison.OrdinalIgnoreCase)) return row.Category.Equals("Glass & Glazing", StringComparison.OrdinalIgnoreCase) ? "Glass Area — Inches" : "Area — Feet";
        if (u.Equals("LF", StringComparison.OrdinalIgnoreCase)) return "Linear — Feet";
        return "Manual";
    }

    private static ConstructionEstimateLineRow CloneLine(ConstructionEstimateLineRow source)
    {
        // Returns an independent copy, so edits in this dialog never reach the caller's line.
        return source.DeepClone(null);
    }

    /// <summary>
    /// Snapshot of the parsed inputs plus the derived extended cost, produced only when every field
    /// is valid.
    /// </summary>
    private readonly record struct WorkNumbers(double Quantity, double Material, double Labor, double Equipment, double Subcontractor, double Other, double Waste, double Cost);

    private sealed class ConstructionWorkChoice
    {
        public ConstructionTemplateItem Item { get; }
        /// <summary>
        /// Display drives both the list text and the sort order of the choices.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Item.Assembly)
            ? $"{Item.ItemName}  •  {Item.Category}"
            : $"{Item.ItemName}  •  {Item.Assembly}  •  {Item.Category}";
        /// <summary>
        /// Concatenates the fields a search term may hit, so a term matches any one of them.
        /// </summary>
        public string SearchText => $"{Item.ItemName} {Item.Description} {Item.Assembly} {Item.WorkType} {Item.Category}";
        public ConstructionWorkChoice(ConstructionTemplateItem item) { Item = item; }
    }

    private static bool MatchesSearchTerm(string? haystack, string term)
    {
        string h = haystack ?? "";
        if (h.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
        // Small construction-language matcher: singular/plural, FRAMING/frame.
        if (term.Length > 3 && term.EndsWith("s", StringComparison.OrdinalIgnoreCase) && h.Contains(term[..^1], StringComparison.OrdinalIgnoreCase)) return true;
        // FRAMING (7 letters) is cut to FRAM and matches "frame"; the rule above turns "tiles"
        // into "tile", and the length limits keep short words from being shortened.
        if (term.Length > 5 && term.EndsWith("ing", StringComparison.OrdinalIgnoreCase) && h.Contains(term[..^3], StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Tries the current culture first and falls back to invariant parsing when that fails.
    /// </summary>
    private static bool TryNumber(string? raw, out double value)
        => double.TryParse((raw ?? "").Trim(), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out value)
        || double.TryParse((raw ?? "").Trim(), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value);

    private static string SelectedText(ComboBox box)
    {
        // Items declared as ComboBoxItem give their Content; otherwise the selected object's text,
        // or the typed text, is used.
        if (box.SelectedItem is ComboBoxItem item) return item.Content?.ToString() ?? "";
        return box.SelectedItem?.ToString() ?? box.Text ?? "";
    }
}
