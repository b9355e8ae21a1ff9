/*
 * Shows one asset's posted revenue and posted A/P allocation lines for a date range, with totals
 * and net, and records the viewing in the audit log.
 */
using System.Windows;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class AssetProfitabilityDetailWindow : Window
{
    public AssetProfitabilityDetailWindow(string assetId, string assetDisplay, DateTime from, DateTime to)
    {
        InitializeComponent();
        TitleText.Text = assetDisplay + " — Profitability Detail";
        PeriodText.Text = $"{from:MM/dd/yyyy} through {to:MM/dd/yyyy} • Posted revenue and posted A/P allocations only";
        var rows = AssetProfitabilityService.BuildDetail(assetId, from, to);
        DetailGrid.ItemsSource = rows;
        // Amounts are held in minor units and divided by 100 only for display. For example, a
        // RevenueMinor total of 12345 shows as 123.45.
        var revenue = rows.Sum(x => x.RevenueMinor);
        var cost = rows.Sum(x => x.CostMinor);
        var net = revenue - cost;
        SummaryText.Text = $"{rows.Count} transaction line{(rows.Count == 1 ? "" : "s")} • Revenue {revenue / 100m:C2} • A/P Costs {cost / 100m:C2} • Net {net / 100m:C2}";
        AuditService.Log("VIEW", "Report", "Asset Profitability Detail", $"{assetDisplay} • {from:yyyy-MM-dd} through {to:yyyy-MM-dd} • {rows.Count} line(s)");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
