/*
 * A modal dialog creates or edits one scheduled-work entry. The constructor fills the work-type
 * list for the current business profile, loads the customer names and defaults the date to today.
 * It then either loads a saved entry by id or prefills the fields from an unscheduled job row.
 * Save combines the picked date with the parsed start and finish times and asks
 * ScheduleEntryService for an assignment conflict, which the user may override. It then saves,
 * exposes SavedId and closes with DialogResult true. Entries loaded as Completed have their
 * status, job link and work type locked.
 */
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ScheduleEntryWindow : Window
{
    /// <summary>
    /// An empty id means a new entry. A non-empty id makes the constructor call LoadExisting and is
    /// written back as the row Id on save.
    /// </summary>
    private readonly string _entryId;
    /// <summary>
    /// Holds entry.Id as it stands after ScheduleEntryService.Save returns, so callers read it only
    /// after ShowDialog returns true.
    /// </summary>
    public string SavedId { get; private set; } = "";

    public ScheduleEntryWindow(string entryId = "", UnscheduledJobRow? job = null)
    {
        _entryId = entryId ?? "";
        // Controls exist only after InitializeComponent, and the work types must be listed before
        // LoadExisting sets EntryTypeBox.Text. The today default is written first so that
        // LoadExisting or ApplyJob can override it.
        InitializeComponent();
        ConfigureProfile();
        LoadCustomers();
        DateBox.SelectedDate = DateTime.Today;
        if (!string.IsNullOrWhiteSpace(_entryId)) LoadExisting();
        else if (job != null) ApplyJob(job);
    }

    private void ConfigureProfile()
    {
        EntryTypeBox.Items.Clear();
        // Only this exact profile string gives the cleaning work types. Any other profile value,
        // including empty, falls through to the construction list.
        if (BusinessProfileService.Current == "Cleaning / Janitorial")
        {
            EntryTypeBox.Items.Add("Cleaning");
            EntryTypeBox.Items.Add("Walkthrough");
            ProfileHintText.Text = "Cleaning schedule: assign employees/crews, service addresses and walkthrough appointments. Completed work is flagged Ready to Bill.";
        }
        else
        {
            EntryTypeBox.Items.Add("Job");
            EntryTypeBox.Items.Add("Phase / Task");
            ProfileHintText.Text = "Construction schedule: assign crew, foreman or project manager to jobs/phases. Completed work is flagged Ready to Bill.";
        }
        // Selecting the first item means a new entry never starts with a blank work type.
        EntryTypeBox.SelectedIndex = 0;
    }

    private void LoadCustomers()
    {
        CustomerBox.Items.Clear();
        foreach (var customer in EstimateWorkflowService.ListCustomerNames())
            CustomerBox.Items.Add(customer);
    }

    private void QuickAddCustomer_Click(object sender, RoutedEventArgs e)
    {
        var current = CustomerBox.Text.Trim();
        // A name that already exists is kept as typed and no dialog opens.
        if (!string.IsNullOrWhiteSpace(current) && EstimateWorkflowService.CustomerExists(current))
        {
            CustomerBox.Text = current;
            return;
        }

        var window = new CustomerQuickAddWindow(current) { Owner = this };
        // Cancelling leaves the typed text untouched. Reloading first puts the new name in the
        // dropdown before it is shown in the box.
        if (window.ShowDialog() != true) return;
        LoadCustomers();
        CustomerBox.Text = window.SavedCustomerName;
        QuickAddCustomerButton.Content = "+ QUICK ADD";
    }

    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var typed = CustomerBox.Text.Trim();
        QuickAddCustomerButton.Content = string.IsNullOrWhiteSpace(typed) || EstimateWorkflowService.CustomerExists(typed)
            ? "+ QUICK ADD"
            : "+ QUICK ADD";
        QuickAddCustomerButton.ToolTip = string.IsNullOrWhiteSpace(typed) || EstimateWorkflowService.CustomerExists(typed)
            ? "Create a new customer without leaving Schedule Work."
            : $"'{typed}' is not a saved customer. Click Quick Add to create it without losing this schedule.";
    }
    private void ApplyJob(UnscheduledJobRow job)
    {
        JobNoBox.Text = job.JobNo;
        CustomerBox.Text = job.Customer;
        AddressBox.Text = job.ServiceAddress;
        // Trim removes outer spaces and hyphens, so an empty JobNo with customer "Main St" gives "
        // - Main St", which becomes "Main St".
        TitleBox.Text = $"{job.JobNo} - {job.Customer}".Trim(' ', '-');
        // Past job dates are clamped, so a job dated yesterday opens on today; today and later
        // dates are kept.
        DateBox.SelectedDate = job.Date.Date < DateTime.Today ? DateTime.Today : job.Date.Date;
    }

    private void LoadExisting()
    {
        var entry = ScheduleEntryService.Load(_entryId);
        EntryTypeBox.Text = entry.EntryType;
        JobNoBox.Text = entry.JobNo;
        TitleBox.Text = entry.Title;
        CustomerBox.Text = entry.Customer;
        AddressBox.Text = entry.ServiceAddress;
        AssignedBox.Text = entry.AssignedTo;
        DateBox.SelectedDate = entry.StartAt.Date;
        // Invariant HH:mm such as "14:30" is written so ParseTime can read it back under either
        // culture.
        StartTimeBox.Text = entry.StartAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        EndTimeBox.Text = entry.EndAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        SetCombo(StatusBox, entry.Status);
        // Only a case-insensitive "Completed" status locks the three fields here. Reopening
        // happens from the Scheduler view.
        if (string.Equals(entry.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            StatusBox.IsEnabled = false;
            JobNoBox.IsEnabled = false;
            EntryTypeBox.IsEnabled = false;
            StatusBox.ToolTip = "Completed work is locked. Use REOPEN from Scheduler to reopen the schedule and linked job together.";
            JobNoBox.ToolTip = "The Job link is locked after completion. Reopen the scheduled work before changing it.";
            EntryTypeBox.ToolTip = "The work type is locked after completion. Reopen the scheduled work before changing it.";
            ProfileHintText.Text += " Completed work is status-locked; use REOPEN from Scheduler for a controlled reopen.";
        }
        SetCombo(RecurrenceBox, entry.Recurrence);
        NotesBox.Text = entry.Notes;
        HeadingText.Text = "Edit Scheduled Work";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no date picked, today is used.
            var date = DateBox.SelectedDate ?? DateTime.Today;
            var start = ParseTime(date, StartTimeBox.Text, "Start Time");
            var end = ParseTime(date, EndTimeBox.Text, "Finish Time");
            // Both times fall on the same date, so work past midnight (22:00 to 02:00) is
            // rejected. Equal times are rejected as well.
            if (end <= start) throw new InvalidOperationException("Finish time must be after start time.");
            // ReadyToBill is derived from this status, so only a Completed status flags the entry.
            var status = ComboText(StatusBox, "Scheduled");
            var entry = new ScheduleEntryRow
            {
                Id = _entryId,
                EntryType = EntryTypeBox.Text.Trim(),
                JobNo = JobNoBox.Text.Trim(),
                Title = TitleBox.Text.Trim(),
                Customer = CustomerBox.Text.Trim(),
                ServiceAddress = AddressBox.Text.Trim(),
                StartAt = start,
                EndAt = end,
                AssignedTo = AssignedBox.Text.Trim(),
                Status = status,
                Recurrence = ComboText(RecurrenceBox, "None"),
                Notes = NotesBox.Text.Trim(),
                ReadyToBill = string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase)
            };
            // An empty or whitespace result means no conflict. Writing it to ConflictText every
            // time clears a message left by an earlier attempt.
            var conflict = ScheduleEntryService.FindConflict(entry.Id, entry.AssignedTo, entry.StartAt, entry.EndAt);
            ConflictText.Text = conflict;
            // Answering No returns with the dialog still open and nothing saved.
            if (!string.IsNullOrWhiteSpace(conflict) && MessageBox.Show($"{conflict}\n\nSave this schedule anyway?", "Scheduling Conflict", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            ScheduleEntryService.Save(entry);
            SavedId = entry.Id;
            // Setting DialogResult closes the window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Parse errors, the time-order check and service exceptions all land here, and the
            // window stays open for correction.
            MessageBox.Show(ex.Message, "Scheduler", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static DateTime ParseTime(DateTime date, string raw, string label)
    {
        // The current culture is tried first, then the invariant culture. Only the time of day is
        // kept, so "2:30 PM" becomes 14:30 on the picked date, and a bare date parses as midnight.
        if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsed) &&
            !DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out parsed))
            throw new InvalidOperationException($"{label} must be a valid time, such as 8:00 AM or 14:30.");
        return date.Date.Add(parsed.TimeOfDay);
    }

    /// <summary>
    /// Returns the ComboBoxItem content when one is selected. Otherwise it returns the trimmed
    /// typed text, or the fallback when that text is blank.
    /// </summary>
    private static string ComboText(ComboBox box, string fallback) => box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? fallback : (string.IsNullOrWhiteSpace(box.Text) ? fallback : box.Text.Trim());
    /// <summary>
    /// Matches case-insensitively against ComboBoxItem content or the item's string form. When
    /// nothing matches, the raw value goes into Text.
    /// </summary>
    private static void SetCombo(ComboBox box, string value)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem cbi && string.Equals(cbi.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase)) { box.SelectedItem = cbi; return; }
            if (string.Equals(item?.ToString(), value, StringComparison.OrdinalIgnoreCase)) { box.SelectedItem = item; return; }
        }
        box.Text = value;
    }
    /// <summary>
    /// Setting DialogResult to false closes the dialog without saving, and SavedId stays empty.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
