/*
 * Collects a new job's number, customer, start date, PO and address and saves it through
 * OperationsMutationService.SaveJob. The saved number is handed back to the caller through
 * SavedJobNo. The constructor throws when the business profile does not use jobs and proposes the
 * next free job number. The customer list comes from a read query that is reloaded after a new
 * customer is onboarded.
 */
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class QuickJobWindow : Window
{
    public string SavedJobNo { get; private set; } = "";
    public QuickJobWindow(string initialCustomer = "")
    {
        InitializeComponent();
        // Thrown from the constructor, so whoever creates this window must handle the exception.
        if (!BusinessProfileService.UsesJobs) throw new InvalidOperationException("Jobs are not used for the current business workflow.");
        LoadCustomers();
        JobNoBox.Text = NextJobNo();
        StartDateBox.SelectedDate = DateTime.Today;
        CustomerBox.Text = (initialCustomer ?? "").Trim();
    }
    private void LoadCustomers()
    {
        using var query = ViewReadQueryService.Create("JobsView.xaml.Q01");
        using var reader = query.ExecuteReader();
        while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
    }

    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var name = CustomerBox.Text.Trim();
        if (name.Length == 0) return;
        // A blank result leaves the typed name and list as they are. Otherwise the list is
        // reloaded so the new customer appears.
        var saved = CustomerOnboardingDialog.Resolve(this, name);
        if (string.IsNullOrWhiteSpace(saved)) return;
        CustomerBox.Items.Clear();
        LoadCustomers();
        CustomerBox.Text = saved;
    }
    private static string NextJobNo()
    {
        // Seeds from NextInvoiceNumber, or 1001 when missing or not an integer. It then steps past
        // taken numbers: if J-1001 and J-1002 exist, it returns J-1003. A null query result counts
        // as zero.
        var n = int.TryParse(SettingsService.Get("NextInvoiceNumber", "1001"), out var v) ? v : 1001;
        while (Convert.ToInt32(ViewReadQueryService.Scalar("JobsView.xaml.S01", ("$j", $"J-{n}")) ?? 0) > 0) n++;
        return $"J-{n}";
    }
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var jobNo = JobNoBox.Text.Trim();
            // The picked start date fills both date fields, and today is used when none is picked.
            var result = OperationsMutationService.SaveJob(new JobSaveRequest(
                null,
                jobNo,
                (StartDateBox.SelectedDate ?? DateTime.Today).Date,
                (StartDateBox.SelectedDate ?? DateTime.Today).Date,
                CustomerBox.Text.Trim(),
                0,
                PoBox.Text.Trim(),
                AddressBox.Text.Trim(),
                "",
                "",
                "",
                "",
                "",
                "Open",
                BusinessProfileService.UsesProjectCosting,
                BusinessProfileService.IsLandscapingTrade));
            // Taken from the save result, not the text box. Setting DialogResult then closes the
            // dialog, while a failure keeps it open.
            SavedJobNo = result.JobNo;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Quick Add Job", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
