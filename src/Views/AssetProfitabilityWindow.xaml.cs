/*
 * Lets the user pick assets and a date range, then compares each asset's revenue with its A/P
 * costs. The constructor fills the asset list from AssetProfitabilityService and selects any
 * passed-in IDs. Run builds result rows for the selected IDs and writes a totals line beneath
 * them. A chosen result row opens a modal detail window for the same date range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class AssetProfitabilityWindow : Window
{
    public AssetProfitabilityWindow(IEnumerable<string>? preselectedAssetIds = null)
    {
        InitializeComponent();
        var today = DateTime.Today;
        // Defaults the range to the first of the current month through today.
        FromDateBox.SelectedDate = new DateTime(today.Year, today.Month, 1);
        ToDateBox.SelectedDate = today;
        var assets = AssetProfitabilityService.ListAssets().ToList();
        AssetList.ItemsSource = assets;
        // Matching ignores case, so "a1" preselects asset "A1"; a null argument becomes an empty
        // set and selects nothing.
        var selected = (preselectedAssetIds ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Count > 0)
        {
            foreach (var row in assets.Where(x => selected.Contains(x.AssetId))) AssetList.SelectedItems.Add(row);
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => AssetList.SelectAll();
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        AssetList.UnselectAll();
        // Results are dropped along with the selection, so the grid never shows rows for assets
        // that are no longer chosen.
        ResultsGrid.ItemsSource = null;
        SummaryText.Text = "Select Assets and run the report.";
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ViewDetail_Click(object sender, RoutedEventArgs e) => OpenSelectedDetail();
    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedDetail();

    private void OpenSelectedDetail()
    {
        if (ResultsGrid.SelectedItem is not AssetProfitabilityRow row)
        {
            MessageBox.Show("Select one Asset result first.", "Asset Profitability", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // An unset date picker falls back to today, the same rule Run uses.
        var from = FromDateBox.SelectedDate?.Date ?? DateTime.Today;
        var to = ToDateBox.SelectedDate?.Date ?? DateTime.Today;
        var detail = new AssetProfitabilityDetailWindow(row.AssetId, row.AssetDisplay, from, to)
        {
            Owner = this
        };
        detail.ShowDialog();
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = AssetList.SelectedItems.Cast<AssetProfitabilitySelectionRow>().Select(x => x.AssetId).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one Asset.", "Asset Profitability", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var from = FromDateBox.SelectedDate?.Date ?? DateTime.Today;
            var to = ToDateBox.SelectedDate?.Date ?? DateTime.Today;
            var rows = AssetProfitabilityService.Build(from, to, selected);
            ResultsGrid.ItemsSource = rows;
            // Amounts are whole minor units, so sums stay exact before being divided for display.
            var revenue = rows.Sum(x => x.RevenueMinor);
            var cost = rows.Sum(x => x.ApCostMinor);
            var net = revenue - cost;
            // Margin is net over revenue as a percentage, rounded to one decimal: revenue 10000
            // and cost 7550 give net 2450 and margin 24.5. Zero revenue sets 0 and leaves the
            // margin out of the summary.
            var margin = revenue == 0 ? 0m : Math.Round((decimal)net / revenue * 100m, 1, MidpointRounding.AwayFromZero);
            SummaryText.Text = $"{rows.Count} asset{(rows.Count == 1 ? string.Empty : "s")} • Revenue {revenue / 100m:C2} • A/P Costs {cost / 100m:C2} • Net {net / 100m:C2}" +
                (revenue == 0 ? string.Empty : $" • Margin {margin:0.0}%");
            // An audit entry is written only after the report builds without an exception.
            IxvoLor.App.Services.AuditService.Log("VIEW", "Report", "Asset Profitability", $"{from:yyyy-MM-dd} through {to:yyyy-MM-dd} • {rows.Count} asset(s)");
        }
        catch (Exception ex)
        {
            // If Build throws, the grid keeps the previous results.
            MessageBox.Show(ex.Message, "Asset Profitability", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
