/*
 * A scheduler page lists the entries for the day, week or month around an anchor date, alongside
 * the jobs that have no schedule yet. Navigation, mode changes and every successful edit or status
 * change reload both grid collections through RefreshAll. Row actions read the selected row, call
 * ScheduleEntryService or open ScheduleEntryWindow, and refresh only when that succeeds. The
 * _changingDate flag stops programmatic date-picker updates from triggering a second reload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class SchedulerView : UserControl
{
    /// <summary>
    /// Both collections are bound once in the constructor and refilled in place, so the grids keep
    /// their binding.
    /// </summary>
    private readonly ObservableCollection<ScheduleEntryRow> _entries = new();
    private readonly ObservableCollection<UnscheduledJobRow> _unscheduled = new();
    /// <summary>
    /// Any date inside the period; ScheduleEntryService.PeriodBounds turns it and _mode into the
    /// start and end of the range.
    /// </summary>
    private DateTime _anchor = DateTime.Today;
    /// <summary>
    /// Expected to be "Day", "Week" or "Month". Shift treats any other value as Day, and
    /// UpdatePeriodText formats it as a range.
    /// </summary>
    private string _mode = "Week";
    /// <summary>
    /// True only while code writes AnchorDateBox.SelectedDate, so the change handler skips its own
    /// reload.
    /// </summary>
    private bool _changingDate;

    public SchedulerView()
    {
        InitializeComponent();
        ScheduleGrid.ItemsSource = _entries;
        UnscheduledGrid.ItemsSource = _unscheduled;
        ProfileText.Text = BusinessProfileService.Current == "Cleaning / Janitorial"
            ? "Cleaning / Janitorial • cleanings, walkthrough appointments, employee/crew assignment and Ready to Bill"
            : "Construction & Trades • jobs/phases, crew/foreman assignment, conflicts and Ready to Bill";
        // Guarding this write means the picker event does not reload, and RefreshAll runs once
        // explicitly below.
        _changingDate = true;
        AnchorDateBox.SelectedDate = _anchor;
        _changingDate = false;
        RefreshAll();
    }

    private void RefreshAll()
    {
        _entries.Clear();
        foreach (var entry in ScheduleEntryService.LoadPeriod(_anchor, _mode)) _entries.Add(entry);
        _unscheduled.Clear();
        foreach (var job in ScheduleEntryService.LoadUnscheduledJobs()) _unscheduled.Add(job);
        UpdatePeriodText();
    }

    private void UpdatePeriodText()
    {
        // The end bound is displayed one day earlier, so it is treated as exclusive. A week
        // starting on the 3rd with end the 10th shows "3 – 9".
        var (start, end) = ScheduleEntryService.PeriodBounds(_anchor, _mode);
        PeriodText.Text = _mode switch
        {
            "Day" => start.ToString("dddd, MMMM d, yyyy"),
            "Month" => start.ToString("MMMM yyyy"),
            _ => $"{start:MMM d} – {end.AddDays(-1):MMM d, yyyy}"
        };
    }

    /// <summary>
    /// Changing mode keeps the anchor, so switching to Month shows the month containing the current
    /// anchor.
    /// </summary>
    private void SetMode(string mode)
    {
        _mode = mode;
        RefreshAll();
    }
    private void Day_Click(object sender, RoutedEventArgs e) => SetMode("Day");
    private void Week_Click(object sender, RoutedEventArgs e) => SetMode("Week");
    private void Month_Click(object sender, RoutedEventArgs e) => SetMode("Month");

    private void Shift(int direction)
    {
        // AddMonths clamps the day, so stepping forward from the 31st lands on the last day of a
        // shorter month.
        _anchor = _mode switch
        {
            "Month" => _anchor.AddMonths(direction),
            "Week" => _anchor.AddDays(direction * 7),
            _ => _anchor.AddDays(direction)
        };
        _changingDate = true;
        AnchorDateBox.SelectedDate = _anchor;
        _changingDate = false;
        RefreshAll();
    }
    private void Previous_Click(object sender, RoutedEventArgs e) => Shift(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => Shift(1);
    private void Today_Click(object sender, RoutedEventArgs e)
    {
        _anchor = DateTime.Today;
        _changingDate = true;
        AnchorDateBox.SelectedDate = _anchor;
        _changingDate = false;
        RefreshAll();
    }
    private void AnchorDateBox_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic writes and a cleared picker, which has no value to anchor on.
        if (_changingDate || !AnchorDateBox.SelectedDate.HasValue) return;
        // Strips any time component so the anchor stays a whole day.
        _anchor = AnchorDateBox.SelectedDate.Value.Date;
        RefreshAll();
    }

    private void NewEntry_Click(object sender, RoutedEventArgs e) => OpenEditor();
    private void EditEntry_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleEntryRow row)
        {
            MessageBox.Show("Select scheduled work first.", "Scheduler");
            return;
        }
        OpenEditor(row.Id);
    }
    /// <summary>
    /// Reuses the edit path, including the message when no row is selected.
    /// </summary>
    private void ScheduleGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => EditEntry_Click(sender, e);
    private void ScheduleJob_Click(object sender, RoutedEventArgs e)
    {
        if (UnscheduledGrid.SelectedItem is not UnscheduledJobRow job)
        {
            MessageBox.Show("Select an unscheduled job first.", "Scheduler");
            return;
        }
        // An empty id makes the dialog prefill from the job instead of loading a saved entry.
        var window = new ScheduleEntryWindow("", job) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) RefreshAll();
    }

    private void OpenEditor(string id = "")
    {
        var window = new ScheduleEntryWindow(id) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) RefreshAll();
    }

    private void InProgress_Click(object sender, RoutedEventArgs e) => ChangeStatus("In Progress");
    private void Delay_Click(object sender, RoutedEventArgs e) => ChangeStatus("Delayed");
    private void CancelWork_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleEntryRow row)
        {
            MessageBox.Show("Select scheduled work first.", "Scheduler");
            return;
        }
        if (MessageBox.Show($"Cancel scheduled work '{row.Title}'?", "Scheduler", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The selection was checked above to show the title, and ChangeStatus checks it again
        // before acting.
        ChangeStatus("Canceled");
    }
    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleEntryRow row)
        {
            MessageBox.Show("Select scheduled work first.", "Scheduler");
            return;
        }
        // The wording claims job completion only when a JobNo is set and the type is Job or
        // Cleaning. The status change itself is left to SetStatus.
        var impact = !string.IsNullOrWhiteSpace(row.JobNo)
            && (string.Equals(row.EntryType, "Job", StringComparison.OrdinalIgnoreCase)
                || string.Equals(row.EntryType, "Cleaning", StringComparison.OrdinalIgnoreCase))
            ? $"This will flag the scheduled work Ready to Bill and mark job {row.JobNo} completed."
            : "This will flag the scheduled work Ready to Bill. Phase/task and walkthrough entries do not complete the entire linked Job.";
        if (MessageBox.Show($"Mark '{row.Title}' completed?\n\n{impact}", "Complete Scheduled Work", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        ChangeStatus("Completed");
    }

    private void Reopen_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleEntryRow row)
        {
            MessageBox.Show("Select completed scheduled work first.", "Scheduler");
            return;
        }
        // Only a case-insensitive "Completed" status continues; any other status stops here with a
        // message.
        if (!string.Equals(row.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Only completed scheduled work can be reopened.", "Scheduler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The linked-job clause is added only when the row has a JobNo.
        var linkedJobText = string.IsNullOrWhiteSpace(row.JobNo)
            ? ""
            : $" and, for job-level work, reopen linked job {row.JobNo} if it is still Completed";
        if (MessageBox.Show(
                $"Reopen '{row.Title}'?\n\nThis will clear Ready to Bill{linkedJobText}.",
                "Reopen Scheduled Work",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // If Reopen throws, the grids are not refreshed and the error is shown.
            ScheduleEntryService.Reopen(row.Id);
            RefreshAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Scheduler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Shared by all status buttons. In Progress and Delayed reach it directly, which is why it
    /// checks the selection itself. Refresh happens only after SetStatus succeeds.
    /// </summary>
    private void ChangeStatus(string status)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleEntryRow row)
        {
            MessageBox.Show("Select scheduled work first.", "Scheduler");
            return;
        }
        try { ScheduleEntryService.SetStatus(row.Id, status); RefreshAll(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Scheduler", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
