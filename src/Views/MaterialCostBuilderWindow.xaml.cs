/*
 * Builds an estimate line's material cost from a grid of material rows, with a helper that turns
 * an area, coverage or manual figure into a whole number of packages for the selected row. The
 * grid starts from cloned copies of the line's details, or one seed row, and the line only
 * receives them through ApplyMaterialDetails when Apply passes validation. CalculatePackages sets
 * the helper result, and InvalidateCalculation clears it whenever a helper input changes.
 * _loadingControls suppresses that clearing while code fills the boxes. Apply refuses to close
 * while a calculated or edited helper result has not been used on a row.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;

namespace IxvoLor.App.Views
{
    public partial class MaterialCostBuilderWindow : Window
    {
        private readonly ConstructionEstimateLineRow _estimateLine;
        private readonly ObservableCollection<MaterialCostDetailRow> _rows = new();
        /// <summary>
        /// Whole packages from the last successful calculation, or 0 after invalidation or failure.
        /// </summary>
        private double _calculatedPackages;
        private bool _loadingControls;
        /// <summary>
        /// True from a successful calculation until it is used on a row or the inputs change.
        /// </summary>
        private bool _pendingApplication;
        /// <summary>
        /// Set only by user edits, so Apply can tell untouched defaults from abandoned edits.
        /// </summary>
        private bool _helperInputsEdited;
        /// <summary>
        /// Reentrancy guard for Recalculate.
        /// </summary>
        private bool _recalculating;

        public MaterialCostBuilderWindow(ConstructionEstimateLineRow estimateLine)
        {
            InitializeComponent();
            _estimateLine = estimateLine;
            LineText.Text = $"{estimateLine.Category} → {estimateLine.WorkType} → {estimateLine.ItemName}   •   Estimate quantity {estimateLine.Quantity:0.###} {estimateLine.Unit}";
            MaterialGrid.ItemsSource = _rows;
            // Handlers are attached before the boxes are filled, so the fills below are wrapped in
            // _loadingControls to stop them counting as user edits.
            foreach (var box in new[] { RequiredBox, CoverageBox, ThicknessBox, ExtraPackagesBox, PackageCostBox })
                box.TextChanged += HelperInputChanged;
            PackageUnitBox.SelectionChanged += (_, _) => InvalidateCalculation(userEdit: true);
            // The editable combo box's text changes arrive as a routed TextChanged event, not
            // through SelectionChanged.
            PackageUnitBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(HelperInputChanged));
            if (estimateLine.MaterialDetails.Count > 0)
                foreach (var row in estimateLine.MaterialDetails) AddRow(row.Clone());
            else
                AddRow(new MaterialCostDetailRow { Description = estimateLine.MaterialUnitCost > 0 ? "Existing material allowance" : estimateLine.ItemName, PackageUnit = "Each", Quantity = 1, CostEach = estimateLine.MaterialCost });

            _loadingControls = true;
            RequiredBox.Text = estimateLine.Quantity.ToString("0.###", CultureInfo.CurrentCulture);
            // The second method entry is picked when "Concrete" appears in the category or item
            // name. The labels follow the selected item's text, not this index.
            MethodBox.SelectedIndex = (estimateLine.Category + " " + estimateLine.ItemName).Contains("Concrete", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // This selection fires MaterialGrid_SelectionChanged while loading is still true, so
            // nothing is invalidated yet.
            if (_rows.Count > 0) MaterialGrid.SelectedIndex = 0;
            PackageUnitBox.Text = _rows.FirstOrDefault()?.PackageUnit ?? "Bag";
            PackageCostBox.Text = (_rows.FirstOrDefault()?.CostEach ?? 0).ToString("0.00", CultureInfo.CurrentCulture);
            _loadingControls = false;
            // Called without userEdit, so the result text resets but Apply is not blocked by the
            // defaults.
            InvalidateCalculation();
            Recalculate();
        }

        private void AddRow(MaterialCostDetailRow row)
        {
            // Every property change on a row refreshes the total.
            row.PropertyChanged += (_, _) => Recalculate();
            _rows.Add(row);
        }

        private void AddMaterial_Click(object sender, RoutedEventArgs e)
        {
            var row = new MaterialCostDetailRow { Description = $"Material {_rows.Count + 1}", PackageUnit = "Each", Quantity = 1 };
            AddRow(row);
            MaterialGrid.SelectedItem = row;
            MaterialGrid.ScrollIntoView(row);
            Recalculate();
        }

        private void RemoveMaterial_Click(object sender, RoutedEventArgs e)
        {
            // The last remaining row cannot be removed.
            if (MaterialGrid.SelectedItem is MaterialCostDetailRow row && _rows.Count > 1) _rows.Remove(row);
            Recalculate();
        }

        /// <summary>
        /// Deferred because the edited value is not yet committed to the row when CellEditEnding
        /// fires.
        /// </summary>
        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) => Dispatcher.BeginInvoke(new Action(Recalculate));

        private void MaterialGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MaterialGrid.SelectedItem is not MaterialCostDetailRow row || PackageUnitBox == null || PackageCostBox == null) return;
            // Restores the previous flag rather than false, so a selection made during the
            // constructor's loading block keeps it set.
            var wasLoading = _loadingControls;
            _loadingControls = true;
            try
            {
                PackageUnitBox.Text = string.IsNullOrWhiteSpace(row.PackageUnit) ? "Each" : row.PackageUnit;
                PackageCostBox.Text = row.CostEach.ToString("0.00", CultureInfo.CurrentCulture);
            }
            finally
            {
                _loadingControls = wasLoading;
            }
            // Switching rows discards the previous result without marking a user edit.
            InvalidateCalculation();
        }

        private void MethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event arriving before the named controls exist.
            if (RequiredLabel == null) return;
            InvalidateCalculation(userEdit: true);
            var method = SelectedMethod();
            if (method.StartsWith("Concrete", StringComparison.OrdinalIgnoreCase))
            {
                RequiredLabel.Text = "Area (sq. ft.)";
                CoverageLabel.Text = "Yield / Bag (cu. ft.)";
                ThicknessLabel.Text = "Thickness (in)";
                ThicknessBox.IsEnabled = true;
            }
            else if (method.StartsWith("Coverage", StringComparison.OrdinalIgnoreCase))
            {
                RequiredLabel.Text = "Required Qty / Area";
                CoverageLabel.Text = "Coverage / Package";
                ThicknessLabel.Text = "Not Used";
                ThicknessBox.IsEnabled = false;
            }
            else
            {
                RequiredLabel.Text = "Manual Qty";
                CoverageLabel.Text = "Not Used";
                ThicknessLabel.Text = "Not Used";
                ThicknessBox.IsEnabled = false;
            }
        }

        private void HelperInputChanged(object sender, TextChangedEventArgs e) => InvalidateCalculation(userEdit: true);

        private void InvalidateCalculation(bool userEdit = false)
        {
            // Programmatic fills change nothing here, so neither the result nor the edit flag is
            // touched.
            if (_loadingControls) return;
            if (userEdit) _helperInputsEdited = true;
            _calculatedPackages = 0;
            _pendingApplication = false;
            if (HelperResultText != null)
                HelperResultText.Text = "Inputs changed — calculate packages, then use on the selected material.";
        }

        /// <summary>
        /// Recomputes from the current box text on each call and returns false after showing a
        /// warning. Example for concrete: 100 sq. ft. at 4 in. gives 100 × 4/12 = 33.33 cu. ft. A
        /// yield of 0.6 gives 55.56, which rounds up to 56 bags. Two extra bags make 58, and at
        /// 5.25 each the total is 304.50.
        /// </summary>
        private bool CalculatePackages()
        {
            _calculatedPackages = 0;
            try
            {
                var method = SelectedMethod();
                var required = Number(RequiredBox, RequiredLabel.Text);
                var extra = Number(ExtraPackagesBox, "Extra Packages");
                var cost = Number(PackageCostBox, "Cost / Package");
                // A price such as 5.255 is rejected because rounding to two places changes it.
                if (cost != Math.Round(cost, 2, MidpointRounding.AwayFromZero))
                    throw new InvalidOperationException("Cost / Package cannot contain fractional cents.");
                double exact;
                string basis;
                if (method.StartsWith("Concrete", StringComparison.OrdinalIgnoreCase))
                {
                    var thickness = Number(ThicknessBox, "Thickness");
                    var yield = Number(CoverageBox, "Yield per Bag");
                    if (required <= 0 || thickness <= 0 || yield <= 0) throw new InvalidOperationException("Area, thickness, and yield per bag must be greater than zero.");
                    var cubicFeet = required * (thickness / 12.0);
                    exact = cubicFeet / yield;
                    basis = $"{required:0.##} sq. ft. × {thickness:0.##} in. = {cubicFeet:0.##} cu. ft.; ÷ {yield:0.###} cu. ft./bag";
                }
                else if (method.StartsWith("Coverage", StringComparison.OrdinalIgnoreCase))
                {
                    var coverage = Number(CoverageBox, "Coverage per Package");
                    if (required <= 0 || coverage <= 0) throw new InvalidOperationException("Required quantity and coverage per package must be greater than zero.");
                    exact = required / coverage;
                    basis = $"{required:0.##} required ÷ {coverage:0.##} coverage/package";
                }
                else
                {
                    if (required <= 0) throw new InvalidOperationException("Manual package quantity must be greater than zero.");
                    exact = required;
                    basis = $"Manual package quantity {required:0.##}";
                }
                // The small subtraction keeps a quotient that is only a hair above a whole number
                // from rounding up an extra package.
                var requiredPackages = Math.Ceiling(exact - 0.0000001);
                // Extra packages are rounded up as well, so 0.5 extra counts as one.
                var packages = Math.Max(0, requiredPackages + Math.Ceiling(extra));
                // Caps the count at 100,000,000 and rejects zero.
                if (!double.IsFinite(packages) || packages <= 0 || packages > 100000000d)
                    throw new InvalidOperationException("The package quantity is invalid or too large.");
                var total = Math.Round(packages * cost, 2, MidpointRounding.AwayFromZero);
                if (!double.IsFinite(total) || total > 999999999999.99d)
                    throw new InvalidOperationException("The material total is too large.");
                _calculatedPackages = packages;
                _pendingApplication = true;
                var unit = string.IsNullOrWhiteSpace(PackageUnitBox.Text) ? "package" : PackageUnitBox.Text.Trim();
                // The text says NOT YET APPLIED because only UsePackages_Click writes to a row.
                HelperResultText.Text = $"{basis} → {requiredPackages:0} {unit}(s) required + {Math.Ceiling(extra):0} extra = {packages:0} {unit}(s) to buy × {cost:C2} = {total:C2}. NOT YET APPLIED TO MATERIAL.";
                return true;
            }
            catch (Exception ex)
            {
                HelperResultText.Text = "No valid package calculation. Correct the inputs and calculate again.";
                MessageBox.Show(ex.Message, "Material Quantity Helper", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void CalculatePackages_Click(object sender, RoutedEventArgs e) => CalculatePackages();

        /// <summary>
        /// Calculates again from the current inputs instead of trusting an earlier result. It then
        /// writes unit, quantity and cost to the selected row and clears both flags so Apply can
        /// proceed.
        /// </summary>
        private void UsePackages_Click(object sender, RoutedEventArgs e)
        {
            if (MaterialGrid.SelectedItem is not MaterialCostDetailRow row)
            {
                MessageBox.Show("Select a material row first.", "Material Quantity Helper", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!CalculatePackages()) return;
            // This parse cannot fail here, because CalculatePackages already parsed the same box
            // successfully.
            var cost = Number(PackageCostBox, "Cost / Package");
            row.PackageUnit = string.IsNullOrWhiteSpace(PackageUnitBox.Text) ? "Each" : PackageUnitBox.Text.Trim();
            row.Quantity = _calculatedPackages;
            row.CostEach = cost;
            _pendingApplication = false;
            _helperInputsEdited = false;
            Recalculate();
            // Appended after Recalculate so the message shows the updated total.
            HelperResultText.Text += $" APPLIED TO {row.Description}. Material total: {TotalText.Text}.";
        }

        private void Recalculate()
        {
            // Stops row change events raised during a sum from starting a nested recalculation.
            if (_recalculating) return;
            _recalculating = true;
            try
            {
                if (TotalText != null) TotalText.Text = _rows.Sum(x => x.TotalCost).ToString("C2");
            }
            finally
            {
                _recalculating = false;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Commits any open cell and row edit first, so typed values are in the rows before the
            // checks below.
            MaterialGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            MaterialGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Recalculate();
            if (_pendingApplication || _helperInputsEdited)
            {
                MessageBox.Show("The package calculator inputs have not been applied to a material. Click USE ON SELECTED MATERIAL first, or cancel and reopen to discard them.", "Material Cost Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_rows.Count == 0)
            {
                MessageBox.Show("Add at least one material.", "Material Cost Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // NaN fails the IsFinite test, and any price with fractions of a cent fails the
            // rounding comparison.
            if (_rows.Any(x => !double.IsFinite(x.Quantity) || !double.IsFinite(x.CostEach) || x.Quantity < 0 || x.CostEach < 0 || x.CostEach != Math.Round(x.CostEach, 2, MidpointRounding.AwayFromZero)))
            {
                MessageBox.Show("Material quantity and unit cost must be finite, nonnegative, and unit cost must be an exact cent amount.", "Material Cost Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _estimateLine.ApplyMaterialDetails(_rows);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
        /// <summary>
        /// With nothing selected, "Manual" is used, which takes the manual branch.
        /// </summary>
        private string SelectedMethod() => (MethodBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Manual";
        private static double Number(TextBox box, string label)
        {
            var text = (box.Text ?? "").Trim();
            // Input is parsed in the current culture first, unless a lone dot can only be a decimal
            // point, then in the invariant culture. The rejection of negatives and infinities still
            // applies either way.
            var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Example: where the decimal separator is ",", the text "2.5" contains a dot and no
            // comma. The current-culture parse is skipped and the invariant parse gives 2.5.
            var dotAsDecimal = decimalSeparator != "." && text.Contains(".") && !text.Contains(decimalSeparator);
            if ((dotAsDecimal || !double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var value))
                && !double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException(label + " must be a number.");
            if (value < 0) throw new InvalidOperationException(label + " cannot be negative.");
            // A parsed NaN passes the negative check, since NaN < 0 is false, and is rejected
            // here.
            if (!double.IsFinite(value)) throw new InvalidOperationException(label + " must be a finite number.");
            return value;
        }
    }
}
