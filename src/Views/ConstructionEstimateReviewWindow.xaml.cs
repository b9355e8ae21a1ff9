/*
 * Shows a modal summary of a construction estimate and reports the follow-up action the user
 * picks. The constructor fills the display once, and each action button stores its fixed action
 * name in SelectedAction and closes the dialog with a true result.
 */
using System.Windows;
namespace IxvoLor.App.Views {
public partial class ConstructionEstimateReviewWindow : Window {
    public string SelectedAction { get; private set; } = "";

    public ConstructionEstimateReviewWindow(string estimateNo, string futureJobNo, string linkedJobNo, string customer, string project, int itemCount, double totalCost, double totalSell) {
        InitializeComponent();
        EstimateText.Text = estimateNo;
        // A linked job wins; otherwise the job number the estimate would create is shown.
        JobText.Text = string.IsNullOrWhiteSpace(linkedJobNo) ? futureJobNo : linkedJobNo;
        CustomerText.Text = customer;
        ProjectText.Text = string.IsNullOrWhiteSpace(project) ? "—" : project;
        ItemsText.Text = itemCount.ToString();
        CostText.Text = totalCost.ToString("C2");
        PriceText.Text = totalSell.ToString("C2");
        // Sales at or below 0.004 count as zero to avoid dividing by them; cost 80 and sell 100
        // give 20.0%.
        var margin = totalSell <= 0.004 ? 0.0 : (totalSell - totalCost) / totalSell * 100.0;
        MarginText.Text = $"{margin:0.0}%";
        // Invoicing needs an existing job, so the button is enabled only when a linked job number
        // is present.
        InvoiceButton.IsEnabled = !string.IsNullOrWhiteSpace(linkedJobNo);
        StageHintText.Text = string.IsNullOrWhiteSpace(linkedJobNo)
            ? "If the customer accepts, IxvoLor will create " + futureJobNo + " from this estimate."
            : "This estimate is already linked to Job " + linkedJobNo + ".";
    }

    private void Finish(string action) {
        SelectedAction = action;
        DialogResult = true;
    }

    private void SaveDraft_Click(object sender, RoutedEventArgs e) => Finish("SaveDraft");
    private void CreateQuote_Click(object sender, RoutedEventArgs e) => Finish("CreateQuote");
    private void CreateJob_Click(object sender, RoutedEventArgs e) => Finish("CreateJob");
    private void CreateBoth_Click(object sender, RoutedEventArgs e) => Finish("CreateBoth");
    private void Print_Click(object sender, RoutedEventArgs e) => Finish("Print");
    private void Invoice_Click(object sender, RoutedEventArgs e) => Finish("Invoice");
    private void Sov_Click(object sender, RoutedEventArgs e) => Finish("Sov");
    /// <summary>
    /// Back closes with a false result and leaves SelectedAction empty.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
}
