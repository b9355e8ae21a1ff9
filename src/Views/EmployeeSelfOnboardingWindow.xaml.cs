/*
 * Lets an employee open a self-onboarding session by entering a code. The employee can then edit
 * their personal details, complete the tasks assigned to them, and finish. The code is stored in
 * _code when Open is clicked, and every later service call passes that same code. The session
 * panel is enabled only after BeginSelfOnboarding succeeds, so the profile, task and finish
 * actions stay unavailable until a session has been opened.
 */
using System.Windows;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class EmployeeSelfOnboardingWindow : Window
{
    private EmployeeSelfServiceSession? _session;
    private string _code = "";
    public EmployeeSelfOnboardingWindow()
    {
        InitializeComponent();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stored before the service call, so later actions use whatever code was last entered.
            _code = CodeBox.Text.Trim();
            _session = EmployeeCenterService.BeginSelfOnboarding(_code);
            EmployeeHeading.Text = $"{_session.FirstName} {_session.LastName} — {_session.EmployeeNo}";
            PreferredBox.Text = _session.PreferredName;
            EmailBox.Text = _session.PersonalEmail;
            PhoneBox.Text = _session.Phone;
            Address1Box.Text = _session.Address1;
            Address2Box.Text = _session.Address2;
            CityBox.Text = _session.City;
            StateBox.Text = _session.State;
            ZipBox.Text = _session.Zip;
            // Reached only when BeginSelfOnboarding did not throw; a failed open leaves the panel
            // disabled.
            SessionPanel.IsEnabled = true;
            RefreshTasks();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Self-Onboarding", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sends the box text as typed, without trimming; any validation is left to the
            // service. The tasks are refreshed afterwards because saving the profile may change
            // task state.
            EmployeeCenterService.SaveSelfOnboardingProfile(_code, new EmployeeSelfServiceUpdate
            {
                PreferredName = PreferredBox.Text, PersonalEmail = EmailBox.Text, Phone = PhoneBox.Text,
                Address1 = Address1Box.Text, Address2 = Address2Box.Text, City = CityBox.Text, State = StateBox.Text, Zip = ZipBox.Text
            });
            RefreshTasks();
            MessageBox.Show("Personal information saved.", "Employee Self-Onboarding");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Self-Onboarding", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Rebinds the grid to a fresh list from the service, which drops the current selection.
    /// </summary>
    private void RefreshTasks() => TaskGrid.ItemsSource = EmployeeCenterService.EmployeeOwnedTasks(_code);
    private EmployeeOnboardingTaskRow? SelectedTask => TaskGrid.SelectedItem as EmployeeOnboardingTaskRow;
    private void TaskGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => CompleteButton.IsEnabled = SelectedTask is { Status: not "Complete" };
    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTask == null) return;
        // The task list is reloaded after completing so the grid shows the new status.
        try { EmployeeCenterService.CompleteEmployeeOwnedTask(_code, SelectedTask.Id, true); RefreshTasks(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Self-Onboarding", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The window closes only when the service accepts finishing. Otherwise its message is
            // shown and the session stays open.
            EmployeeCenterService.FinishSelfOnboarding(_code);
            MessageBox.Show("Your required employee onboarding tasks are complete. Employer tasks may still remain.", "Employee Self-Onboarding", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Self-Onboarding", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
