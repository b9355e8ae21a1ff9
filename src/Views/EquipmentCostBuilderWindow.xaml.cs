/*
 * Lets the user break an estimate line's equipment cost into itemized rows and shows a running
 * total. The rows are written back to the line only when Apply succeeds. Existing details are
 * loaded through Clone; a line with none is seeded with one row built from its current
 * EquipmentCost. Recalculate keeps the total in sync. It is called after every row property
 * change, cell edit, add or remove.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;

namespace IxvoLor.App.Views;

public partial class EquipmentCostBuilderWindow : Window
{
    private readonly ConstructionEstimateLineRow _estimateLine;
    private readonly ObservableCollection<EquipmentCostDetailRow> _rows = new();

    public EquipmentCostBuilderWindow(ConstructionEstimateLineRow estimateLine)
    {
        InitializeComponent();
        _estimateLine = estimateLine;
        LineText.Text = $"{estimateLine.Category} → {estimateLine.WorkType} → {estimateLine.ItemName}   •   Estimate quantity {estimateLine.Quantity:0.###} {estimateLine.Unit}";
        EquipmentGrid.ItemsSource = _rows;
        if (estimateLine.EquipmentDetails.Count > 0)
        {
            // Each existing detail goes through Clone, and the line itself is updated only by
            // ApplyEquipmentDetails in Apply_Click.
            foreach (var row in estimateLine.EquipmentDetails) AddRow(row.Clone());
        }
        else
        {
            // With no details yet, one row of quantity 1 carries the line's existing EquipmentCost
            // as its cost each.
            AddRow(new EquipmentCostDetailRow
            {
                Description = estimateLine.EquipmentCost > 0 ? "Existing equipment allowance" : "Equipment / Rental 1",
                Quantity = 1,
                CostEach = estimateLine.EquipmentCost
            });
        }
        Recalculate();
    }

    private void AddRow(EquipmentCostDetailRow row)
    {
        // Each row triggers a recalculation on any property change, so edits update the total
        // without extra wiring.
        row.PropertyChanged += (_, _) => Recalculate();
        _rows.Add(row);
    }

    private void AddEquipment_Click(object sender, RoutedEventArgs e)
    {
        var row = new EquipmentCostDetailRow { Description = $"Equipment / Rental {_rows.Count + 1}", Quantity = 1 };
        AddRow(row);
        EquipmentGrid.SelectedItem = row;
        EquipmentGrid.ScrollIntoView(row);
        Recalculate();
    }
    private void RemoveEquipment_Click(object sender, RoutedEventArgs e)
    {
        // Removal is refused when only one row remains, so the grid always keeps at least one
        // item.
        if (EquipmentGrid.SelectedItem is EquipmentCostDetailRow selected && _rows.Count > 1) _rows.Remove(selected);
        Recalculate();
    }
    private void Grid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(Recalculate));
    private void Recalculate()
    {
        // Pending cell and row edits are committed first so the sum includes values still being
        // typed. The null checks guard against the grid or total not being created yet.
        EquipmentGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
        EquipmentGrid?.CommitEdit(DataGridEditingUnit.Row, true);
        // Formatted as currency with two decimals in the current culture.
        if (TotalText != null) TotalText.Text = _rows.Sum(x => x.TotalCost).ToString("C2");
    }
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        Recalculate();
        if (_rows.Count == 0)
        {
            MessageBox.Show("Add at least one equipment or rental item.", "Equipment Cost Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Negative quantity or cost blocks Apply; zero values are allowed.
        if (_rows.Any(x => x.Quantity < 0 || x.CostEach < 0))
        {
            MessageBox.Show("Equipment quantities and costs cannot be negative.", "Equipment Cost Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _estimateLine.ApplyEquipmentDetails(_rows);
        DialogResult = true;
    }
    /// <summary>
    /// Returning false closes the dialog without touching the estimate line.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
