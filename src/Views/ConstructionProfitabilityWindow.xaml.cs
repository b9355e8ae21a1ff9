/*
 * Shows the profitability figures for one job. The constructor builds a single snapshot from the
 * job number. It writes the snapshot's money values into text blocks as currency and binds its
 * cost, schedule-of-values, vendor and invoice lists to four grids. The Print button hands that
 * same snapshot to the print service, and any print failure is shown as a warning.
 */
using System.Windows;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ConstructionProfitabilityWindow : Window
{
    /// <summary>
    /// Built once in the constructor and reused by Print_Click, so printing does not rebuild the
    /// data.
    /// </summary>
    private readonly ConstructionProfitabilitySnapshot _snapshot;

    public ConstructionProfitabilityWindow(string jobNo, string customer = "")
    {
        InitializeComponent();
        _snapshot = ConstructionProfitabilityService.Build(jobNo);

        // A non-blank customer argument wins. With customer "" or "  ", the snapshot's own
        // Customer is shown instead.
        JobText.Text = "Job " + jobNo + "  •  " + (string.IsNullOrWhiteSpace(customer) ? _snapshot.Customer : customer);
        ContractText.Text = _snapshot.RevisedContract.ToString("C2");
        RevenueText.Text = _snapshot.RevenueBilled.ToString("C2");
        RemainingBillingText.Text = $"{_snapshot.RemainingToBill:C2} remaining";
        PaidText.Text = _snapshot.Paid.ToString("C2");
        ArText.Text = $"{_snapshot.ArOutstanding:C2} A/R";
        EstimatedCostText.Text = _snapshot.EstimatedCost.ToString("C2");
        ActualCostText.Text = _snapshot.ActualCost.ToString("C2");
        ProfitText.Text = _snapshot.JobGrossProfit.ToString("C2");
        // The margin is printed as a percentage value without scaling, so 12.345 shows as "12.3%
        // margin".
        MarginText.Text = $"{_snapshot.JobMargin:0.0}% margin";
        ProjectedProfitText.Text = _snapshot.ProjectedGrossProfit.ToString("C2");
        ProjectedMarginText.Text = $"{_snapshot.ProjectedMargin:0.0}% projected margin";

        CostGrid.ItemsSource = _snapshot.CostBuckets;
        SovGrid.ItemsSource = _snapshot.SovLines;
        VendorGrid.ItemsSource = _snapshot.VendorDetails;
        InvoiceGrid.ItemsSource = _snapshot.Invoices;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Any print exception becomes a warning box and the window stays open.
        try
        {
            ConstructionProfitabilityPrintService.Print(_snapshot, this);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(ex.Message, "Print Job Profitability", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
