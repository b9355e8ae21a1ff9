/*
 * Opens the offboarding form for one employee or contractor and drives a two-step flow:
 * Build_Click schedules a separation and Finalize_Click completes it later. Both go through
 * EmployeeCenterService. The constructor fills the form with defaults, then LoadActive replaces
 * them with any separation already on file. _active holds the separation the window is working on.
 * It is set by LoadActive or Build_Click and read by Finalize_Click, which needs it to be set
 * first.
 */
using System.Windows;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class EmployeeOffboardingWindow : Window
{
    private readonly string _employeeId;
    private readonly bool _isContractor;
    private EmployeeSeparationRow? _active;
    public EmployeeOffboardingWindow(string employeeId)
    {
        InitializeComponent();
        _employeeId = employeeId;
        // An unknown id throws here, out of the constructor, so the window is never shown for a
        // missing record.
        var employee = EmployeeCenterService.Get(employeeId) ?? throw new InvalidOperationException("Employee / contractor was not found.");
        // Contractor status is decided only by this exact text, ignoring case. Any other
        // EmploymentType gets the employee separation types and labels.
        _isContractor = employee.EmploymentType.Equals("Contractor / Non-Employee", StringComparison.OrdinalIgnoreCase);
        string[] types = _isContractor
            ? ["Contractor Engagement Ended", "Other Separation"]
            : ["Discharged / Terminated", "Quit — 72+ Hours Notice", "Quit — Less Than 72 Hours Notice", "Other Separation"];
        foreach (var t in types) TypeBox.Items.Add(t);
        // These defaults (first type, today) stay in place only when LoadActive finds no active
        // separation.
        TypeBox.SelectedIndex = 0;
        LastDayBox.SelectedDate = DateTime.Today;
        LoadActive();
    }
    private DateTime SeparationAt()
    {
        if (!LastDayBox.SelectedDate.HasValue) throw new InvalidOperationException("Separation date is required.");
        // Both formats accept 24-hour input with or without a leading zero: "9:30" and "09:30"
        // both give 09:30. Text such as "5pm" fails and the message below is shown.
        if (!TimeSpan.TryParseExact(TimeBox.Text.Trim(), ["h\\:mm", "hh\\:mm"], System.Globalization.CultureInfo.InvariantCulture, out var time))
            throw new InvalidOperationException("Enter separation time as 24-hour HH:mm, for example 17:00.");
        // Combines the picked date with the parsed time, e.g. today's date plus "17:00" gives
        // 17:00 on that date.
        return LastDayBox.SelectedDate.Value.Date + time;
    }
    private void LoadActive()
    {
        try
        {
            _active = EmployeeCenterService.ActiveSeparation(_employeeId);
            if (_active == null) return;
            TypeBox.SelectedItem = _active.SeparationType;
            // If the stored text does not parse, the date and time boxes keep their defaults while
            // the rest of the record is still shown.
            if (DateTime.TryParse(_active.SeparationAt, out var separationAt))
            {
                LastDayBox.SelectedDate = separationAt.Date;
                TimeBox.Text = separationAt.ToString("HH:mm");
            }
            ShowResult(_active);
            // Once a separation exists it cannot be scheduled again here. Finalize is offered only
            // while the status is one of these two values.
            BuildButton.IsEnabled = false;
            FinalizeButton.IsEnabled = _active.Status is "Scheduled" or "Ready to Finalize";
        }
        catch (UnauthorizedAccessException) { FinalizeButton.IsEnabled = false; }
    }
    private void ShowResult(EmployeeSeparationRow r)
    {
        StatusText.Text = $"Workflow status: {r.Status}";
        // The label prefixes switch on _isContractor; the values are shown exactly as stored.
        SeparationText.Text = (_isContractor ? "Engagement end: " : "Separation: ") + r.SeparationAt;
        FinalPayText.Text = (_isContractor ? "Contract closeout payment: " : "Final pay workflow due: ") + r.FinalPayDueAt;
        I9Text.Text = (_isContractor ? "I-9 retention: " : "I-9 retention through: ") + r.I9RetainUntil;
        ResultPanel.Visibility = Visibility.Visible;
    }
    private void Build_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no selected type, "Other Separation" is sent. SeparationAt throws on a missing
            // date or a bad time, and the catch below shows that message, so nothing is saved.
            var row = EmployeeCenterService.SeedOffboarding(_employeeId, TypeBox.SelectedItem?.ToString() ?? "Other Separation", SeparationAt(), NotesBox.Text.Trim());
            _active = row;
            ShowResult(row);
            BuildButton.IsEnabled = false;
            FinalizeButton.IsEnabled = true;
            MessageBox.Show("Offboarding is scheduled. The employee remains active/current until the separation is explicitly finalized on or after the scheduled time.", "Employee Offboarding", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Offboarding", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private void Finalize_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Guards against finalizing before anything has been scheduled or loaded.
            if (_active == null) throw new InvalidOperationException("Schedule the separation first.");
            var row = EmployeeCenterService.FinalizeSeparation(_active.Id);
            _active = row;
            // The row returned by the service replaces _active, so the shown status reflects the
            // finalized record.
            ShowResult(row); FinalizeButton.IsEnabled = false;
            MessageBox.Show("Separation finalized. The employee status and history were updated without deleting prior records.", "Employee Offboarding", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Offboarding", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
