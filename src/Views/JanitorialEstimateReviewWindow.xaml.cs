/*
 * Shows a janitorial estimate's totals in a modal dialog and reports which next step the user
 * picks. The constructor fills the read-only fields from the figures passed in. Each action button
 * stores a fixed string in SelectedAction and closes the window with a true result. Back closes it
 * with false and leaves SelectedAction empty.
 */
using System.Windows;

namespace IxvoLor.App.Views;

public partial class JanitorialEstimateReviewWindow : Window
{
    public string SelectedAction { get; private set; } = "";

    public JanitorialEstimateReviewWindow(
        string estimateNo,
        string futureJobNo,
        string linkedJobNo,
        string customer,
        string project,
        int serviceCount,
        double totalCost,
        double totalSell)
    {
        InitializeComponent();

        EstimateText.Text = estimateNo;
        // The linked job wins, and the future job number shows only while no job is linked yet.
        JobText.Text = string.IsNullOrWhiteSpace(linkedJobNo) ? futureJobNo : linkedJobNo;
        CustomerText.Text = customer;
        ProjectText.Text = string.IsNullOrWhiteSpace(project) ? "—" : project;
        ItemsText.Text = serviceCount.ToString();
        CostText.Text = totalCost.ToString("C2");
        PriceText.Text = totalSell.ToString("C2");
        // Margin is a share of the sell price, and sells of 0.004 or less give 0 so the division
        // never blows up; for example, cost 60 and sell 100 give 40.0%.
        var margin = totalSell <= 0.004 ? 0 : ((totalSell - totalCost) / totalSell) * 100;
        MarginText.Text = $"{margin:0.0}%";
        // Invoicing is offered only once the estimate has a linked job.
        InvoiceButton.IsEnabled = !string.IsNullOrWhiteSpace(linkedJobNo);
        StageHintText.Text = string.IsNullOrWhiteSpace(linkedJobNo)
            ? $"If the customer accepts, IxvoLor will create {futureJobNo} from this estimate."
            : $"This estimate is already linked to Job {linkedJobNo}.";
    }

    private void Finish(string action)
    {
        SelectedAction = action;
        // Setting DialogResult closes the window, so ShowDialog returns true to the caller.
        DialogResult = true;
    }

    private void SaveDraft_Click(object sender, RoutedEventArgs e) => Finish("SaveDraft");
    private void CreateQuote_Click(object sender, RoutedEventArgs e) => Finish("CreateQuote");
    private void CreateJob_Click(object sender, RoutedEventArgs e) => Finish("CreateJob");
    private void Print_Click(object sender, RoutedEventArgs e) => Finish("Print");
    private void Invoice_Click(object sender, RoutedEventArgs e) => Finish("Invoice");
    private void Back_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
