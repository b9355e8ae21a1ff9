/*
 * Captures a day's menu sales mix and compares actual with theoretical food cost for a count
 * period. The grid edits an observable collection in place, so saving sends what is on screen once
 * pending edits are committed, and each load or edit recomputes the sales total. The food cost
 * report is driven by the physical count picked as the period's end.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class RestaurantFoodCostView : UserControl
{
    /// <summary>
    /// Bound once as the grid's ItemsSource; reloads clear and refill it instead of replacing it,
    /// so the binding stays intact.
    /// </summary>
    private readonly ObservableCollection<RestaurantMenuSalesMixRow> _salesMix = [];

    public RestaurantFoodCostView()
    {
        InitializeComponent();
        SalesMixDateBox.SelectedDate = DateTime.Today;
        SalesMixGrid.ItemsSource = _salesMix;
        RefreshCounts();
        LoadSalesMix(DateTime.Today);
    }

    private void RefreshCounts()
    {
        var counts = RestaurantFoodCostService.PostedCounts().ToList();
        EndingCountBox.ItemsSource = counts;
        // Preselects the first count the service returns; with no posted counts nothing is
        // selected, and running the report then asks for one.
        if (counts.Count > 0) EndingCountBox.SelectedIndex = 0;
    }

    private void LoadSalesMix(DateTime date)
    {
        _salesMix.Clear();
        foreach (var row in RestaurantFoodCostService.SalesMix(date)) _salesMix.Add(row);
        RecalcSalesMixTotal();
    }

    private void LoadSalesMix_Click(object sender, RoutedEventArgs e) =>
        LoadSalesMix(SalesMixDateBox.SelectedDate ?? DateTime.Today);

    private void SalesMixDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes raised before the control loads, such as today's date set in the
        // constructor, which loads that day itself.
        if (IsLoaded) LoadSalesMix(SalesMixDateBox.SelectedDate ?? DateTime.Today);
    }

    private void SalesMixGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // CellEditEnding fires before the new value reaches the row, so the total is recalculated
        // later at background priority, after the commit.
        Dispatcher.BeginInvoke(RecalcSalesMixTotal, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RecalcSalesMixTotal() =>
        SalesMixTotalText.Text = _salesMix.Sum(x => x.ExtendedSales).ToString("C2");

    private void SaveSalesMix_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Products", "Edit"),
                "save Restaurant daily menu sales mix")) return;
        try
        {
            // Commits the open cell, then the row, so a value still being typed is in the
            // collection before validation and save.
            SalesMixGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            SalesMixGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (_salesMix.Any(x => x.QuantitySold < 0))
                throw new InvalidOperationException("Menu quantities sold cannot be negative.");
            var date = SalesMixDateBox.SelectedDate ?? DateTime.Today;
            RestaurantFoodCostService.SaveSalesMix(date, _salesMix);
            // Reloads from the service so the grid shows what was stored.
            LoadSalesMix(date);
            MessageBox.Show("Daily menu sales mix saved. No G/L entry was created.", "Restaurant Food Cost",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Restaurant Sales Mix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RunFoodCost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var ending = EndingCountBox.SelectedItem as RestaurantInventoryCountPeriodRow
                ?? throw new InvalidOperationException("Select an ending physical count.");
            // Only the ending count id is passed; the period's beginning date comes back in the
            // report.
            var report = RestaurantFoodCostService.BuildActualVsTheoretical(ending.CountId);
            FoodCostGrid.ItemsSource = report.Rows;
            PeriodText.Text = $"{report.BeginningDate:MM/dd/yyyy} through {report.EndingDate:MM/dd/yyyy}";
            ActualCostText.Text = report.ActualUsageCost.ToString("C2");
            TheoreticalCostText.Text = report.TheoreticalUsageCost.ToString("C2");
            VarianceCostText.Text = report.VarianceCost.ToString("C2");
            WasteCostText.Text = report.RecordedWasteCost.ToString("C2");
            UnexplainedCostText.Text = report.UnexplainedVarianceCost.ToString("C2");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Restaurant Actual vs. Theoretical", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
