/*
 * A WPF window for creating or editing one employee, with tabs for profile, employment and pay,
 * onboarding checklist, documents, training, history and restaurant roles. The constructor fills
 * the pick lists and loads an existing employee if an id is given, then ApplyPermissions turns the
 * user's permissions into flags that show, hide, enable or disable controls; most handlers check
 * those same flags. The shared state is _id: empty means an unsaved new employee, and SaveEmployee
 * sets it from EmployeeCenterService. Actions that need a stored employee go through EnsureSaved
 * first. After any change, RefreshRelated reloads the grids from the services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class EmployeeEditorWindow : Window
{
    /// <summary>
    /// Read only in the constructor, to decide whether to open on the Onboarding tab.
    /// </summary>
    private readonly bool _openOnboarding;
    /// <summary>
    /// Empty until the window is opened for an existing employee or the first save returns an id;
    /// RefreshRelated and the Create-versus-Edit permission check both depend on whether it is
    /// blank.
    /// </summary>
    private string _id = "";
    /// <summary>
    /// Set by ApplyPermissions. Each edit flag for sensitive data, compensation, onboarding,
    /// documents and training is true only when the matching view flag is also true.
    /// </summary>
    private bool _canEditProfile, _canViewSensitive, _canEditSensitive, _canViewComp, _canEditComp, _canViewOnboarding, _canEditOnboarding, _canViewDocs, _canEditDocs, _canViewTraining, _canEditTraining, _canOffboard;
    /// <summary>
    /// Backs the restaurant roles grid. Adds, removes and in-grid edits stay in this list until
    /// SaveRestaurantRoles_Click stores them.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<RestaurantEmployeeRoleRow> _restaurantRoles = new();
    public EmployeeEditorWindow(string? employeeId = null, bool openOnboarding = false)
    {
        InitializeComponent();
        _openOnboarding = openOnboarding;
        RestaurantRolesGrid.ItemsSource = _restaurantRoles;
        foreach (var role in RestaurantLaborService.CommonRoles) RestaurantRolePresetBox.Items.Add(role);
        RestaurantRolePresetBox.SelectedIndex = 0;
        foreach (var s in EmployeeCenterService.Statuses) StatusBox.Items.Add(s);
        foreach (var s in EmployeeCenterService.EmploymentTypes) EmploymentTypeBox.Items.Add(s);
        foreach (var s in EmployeeCenterService.PayTypes) PayTypeBox.Items.Add(s);
        foreach (var s in EmployeeCenterService.TemplateNames) TemplateBox.Items.Add(s);
        StatusBox.SelectedItem = "Pending"; EmploymentTypeBox.SelectedItem = "Full-Time"; PayTypeBox.SelectedItem = "Hourly"; TemplateBox.SelectedItem = "Auto"; HoursBox.Text = "40";
        // LoadEmployee runs before ApplyPermissions so that _id is already set when
        // ApplyPermissions chooses between the Create and Edit permission.
        if (!string.IsNullOrWhiteSpace(employeeId)) { _id = employeeId; LoadEmployee(); }
        ApplyPermissions();
        // The tab is selected only if ApplyPermissions left it visible, so a user without
        // onboarding view rights stays on the default tab.
        if (_openOnboarding && OnboardingTab.Visibility == Visibility.Visible) Tabs.SelectedItem = OnboardingTab;
    }
    private void ApplyPermissions()
    {
        // A blank _id means a new record, which needs the Create permission; an existing record
        // needs Edit.
        _canEditProfile = PermissionService.HasPermission(PermissionService.Code("Employees", string.IsNullOrWhiteSpace(_id) ? "Create" : "Edit"));
        _canViewSensitive = PermissionService.HasPermission(PermissionService.Code("EmployeeSensitiveData", "View"));
        _canEditSensitive = _canViewSensitive && PermissionService.HasPermission(PermissionService.Code("EmployeeSensitiveData", "Edit"));
        _canViewComp = PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "View"));
        _canEditComp = _canViewComp && PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "Edit"));
        _canViewOnboarding = PermissionService.HasPermission(PermissionService.Code("EmployeeOnboarding", "View"));
        _canEditOnboarding = _canViewOnboarding && PermissionService.HasPermission(PermissionService.Code("EmployeeOnboarding", "Edit"));
        _canViewDocs = PermissionService.HasPermission(PermissionService.Code("EmployeeDocuments", "View"));
        _canEditDocs = _canViewDocs && PermissionService.HasPermission(PermissionService.Code("EmployeeDocuments", "Edit"));
        _canViewTraining = PermissionService.HasPermission(PermissionService.Code("EmployeeTraining", "View"));
        _canEditTraining = _canViewTraining && PermissionService.HasPermission(PermissionService.Code("EmployeeTraining", "Edit"));
        // Offboarding requires both the View and the Edit termination permissions.
        _canOffboard = PermissionService.HasPermission(PermissionService.Code("EmployeeTermination", "View")) && PermissionService.HasPermission(PermissionService.Code("EmployeeTermination", "Edit"));
        // Saving is allowed if the user can edit any one of profile, sensitive or compensation
        // data.
        SaveEmployeeButton.IsEnabled = _canEditProfile || _canEditSensitive || _canEditComp;
        bool sensitive = _canViewSensitive || _canEditSensitive;
        // Chained assignment gives all seven personal contact fields the same visibility. They are
        // shown with view rights but stay read-only unless the edit flag on the next line is set.
        PersonalEmailBox.Visibility = PhoneBox.Visibility = Address1Box.Visibility = Address2Box.Visibility = CityBox.Visibility = StateBox.Visibility = ZipBox.Visibility = sensitive ? Visibility.Visible : Visibility.Collapsed;
        PersonalEmailBox.IsEnabled = PhoneBox.IsEnabled = Address1Box.IsEnabled = Address2Box.IsEnabled = CityBox.IsEnabled = StateBox.IsEnabled = ZipBox.IsEnabled = _canEditSensitive;
        // Profile editors see the Employment tab even without compensation rights; the pay panel
        // inside it is hidden separately.
        EmploymentTab.Visibility = _canEditProfile || _canViewComp ? Visibility.Visible : Visibility.Collapsed;
        PayPanel.Visibility = _canViewComp ? Visibility.Visible : Visibility.Collapsed;
        PayTypeBox.IsEnabled = RateBox.IsEnabled = HoursBox.IsEnabled = _canEditComp;
        OnboardingTab.Visibility = _canViewOnboarding ? Visibility.Visible : Visibility.Collapsed;
        // The task buttons start disabled. TaskGrid_SelectionChanged enables them once a task is
        // selected.
        BuildOnboardingButton.IsEnabled = _canEditOnboarding; InviteButton.IsEnabled = _canEditOnboarding; CompleteTaskButton.IsEnabled = false; ReopenTaskButton.IsEnabled = false;
        OffboardButton.IsEnabled = _canOffboard;
        DocumentsTab.Visibility = _canViewDocs ? Visibility.Visible : Visibility.Collapsed;
        AddDocumentButton.IsEnabled = _canEditDocs; EditDocumentButton.IsEnabled = false; OpenDocumentButton.IsEnabled = false;
        TrainingTab.Visibility = _canViewTraining ? Visibility.Visible : Visibility.Collapsed;
        AddTrainingButton.IsEnabled = _canEditTraining; EditTrainingButton.IsEnabled = false;
        // The restaurant features depend on an exact match with this business profile string, and
        // they also need compensation rights.
        var restaurant = BusinessProfileService.Current == "Restaurant / Food Service";
        RestaurantRolesTab.Visibility = restaurant && _canViewComp ? Visibility.Visible : Visibility.Collapsed;
        SaveRestaurantRolesButton.IsEnabled = RemoveRestaurantRoleButton.IsEnabled = AddRestaurantRoleButton.IsEnabled = restaurant && _canEditComp;
    }
    /// <summary>
    /// Uses the selected item if there is one, otherwise the typed text. The fallback applies only
    /// when Text is null.
    /// </summary>
    private static string Combo(ComboBox b, string fallback) => b.SelectedItem?.ToString() ?? b.Text ?? fallback;
    /// <summary>
    /// Produces a yyyy-MM-dd string, or an empty string when no date is picked.
    /// </summary>
    private static string Date(DatePicker p) => p.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
    /// <summary>
    /// Unparseable or empty strings give null, which leaves the picker blank; any time of day is
    /// dropped.
    /// </summary>
    private static DateTime? Parse(string s) => DateTime.TryParse(s, out var d) ? d.Date : null;
    private void LoadEmployee()
    {
        // A missing employee throws. When called from the constructor, the exception escapes
        // construction of the window.
        var e = EmployeeCenterService.Get(_id) ?? throw new InvalidOperationException("Employee was not found.");
        HeadingText.Text = e.FirstName + " " + e.LastName; EmployeeNoText.Text = e.EmployeeNo; StatusBadge.Text = e.Status.ToUpperInvariant();
        FirstNameBox.Text = e.FirstName; MiddleNameBox.Text = e.MiddleName; LastNameBox.Text = e.LastName; PreferredNameBox.Text = e.PreferredName;
        PersonalEmailBox.Text = e.PersonalEmail; WorkEmailBox.Text = e.WorkEmail; PhoneBox.Text = e.Phone;
        Address1Box.Text = e.Address1; Address2Box.Text = e.Address2; CityBox.Text = e.City; StateBox.Text = e.State; ZipBox.Text = e.Zip;
        IntendedStartBox.SelectedDate = Parse(e.IntendedStartDate); HireDateBox.SelectedDate = Parse(e.HireDate); StatusBox.SelectedItem = e.Status;
        JobTitleBox.Text = e.JobTitle; DepartmentBox.Text = e.Department; SupervisorBox.Text = e.Supervisor; EmploymentTypeBox.SelectedItem = e.EmploymentType;
        PayTypeBox.SelectedItem = e.PayType; RateBox.Text = e.CurrentRate.ToString("0.00"); HoursBox.Text = e.StandardHoursPerWeek.ToString("0.##");
        // A stored template name that is not in the known list is shown as Auto.
        WorkLocationBox.Text = e.WorkLocation; WorkStateBox.Text = e.WorkState; TemplateBox.SelectedItem = EmployeeCenterService.TemplateNames.Contains(e.OnboardingTemplate) ? e.OnboardingTemplate : "Auto";
        NotesBox.Text = e.Notes; RefreshRelated(); UpdatePayLabel();
    }
    private EmployeeDetail Capture()
    {
        // If either text box fails to parse, TryParse sets the value to 0, so a blank rate is
        // saved as 0 rather than rejected.
        double.TryParse(RateBox.Text, out var rate); double.TryParse(HoursBox.Text, out var hours);
        return new EmployeeDetail { Id=_id, FirstName=FirstNameBox.Text.Trim(), MiddleName=MiddleNameBox.Text.Trim(), LastName=LastNameBox.Text.Trim(), PreferredName=PreferredNameBox.Text.Trim(), PersonalEmail=PersonalEmailBox.Text.Trim(), WorkEmail=WorkEmailBox.Text.Trim(), Phone=PhoneFormatService.FormatUs(PhoneBox.Text), Address1=Address1Box.Text.Trim(), Address2=Address2Box.Text.Trim(), City=CityBox.Text.Trim(), State=StateBox.Text.Trim(), Zip=ZipBox.Text.Trim(), IntendedStartDate=Date(IntendedStartBox), HireDate=Date(HireDateBox), Status=Combo(StatusBox,"Pending"), JobTitle=JobTitleBox.Text.Trim(), Department=DepartmentBox.Text.Trim(), Supervisor=SupervisorBox.Text.Trim(), EmploymentType=Combo(EmploymentTypeBox,"Full-Time"), PayType=Combo(PayTypeBox,"Hourly"), CurrentRate=rate, StandardHoursPerWeek=hours, WorkLocation=WorkLocationBox.Text.Trim(), WorkState=WorkStateBox.Text.Trim(), OnboardingTemplate=Combo(TemplateBox,"Auto"), Notes=NotesBox.Text };
    }
    private bool SaveEmployee(bool showMessage = true)
    {
        try
        {
            // Save returns the employee's id. For a new employee this is the moment _id first
            // becomes non-blank.
            var employee = Capture(); _id = EmployeeCenterService.Save(employee, ChangeReasonBox.Text.Trim());
            // Reads the record back so the window shows stored values, such as the employee number
            // and the phone and work state as the service saved them.
            var saved = EmployeeCenterService.Get(_id)!; HeadingText.Text = saved.FirstName + " " + saved.LastName; EmployeeNoText.Text = saved.EmployeeNo; StatusBadge.Text = saved.Status.ToUpperInvariant(); PhoneBox.Text = saved.Phone; WorkStateBox.Text = saved.WorkState; ChangeReasonBox.Text = "";
            // Permissions are reapplied because the profile check switches from Create to Edit
            // once _id is set. RefreshRelated can then load the grids for the new id.
            ApplyPermissions(); RefreshRelated();
            if (showMessage) MessageBox.Show("Employee saved.", "Employee Center", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Center", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
    }
    /// <summary>
    /// DialogResult is set, and the dialog closed, only when the save succeeded.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) { if (SaveEmployee()) DialogResult = true; }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void PhoneBox_LostFocus(object sender, RoutedEventArgs e) => PhoneBox.Text = PhoneFormatService.FormatUs(PhoneBox.Text);
    private void PayTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePayLabel();
    /// <summary>
    /// Salary is labelled Annual Salary; every other pay type, including a blank one, is labelled
    /// Hourly Rate.
    /// </summary>
    private void UpdatePayLabel() => RateLabel.Text = Combo(PayTypeBox, "Hourly") == "Salary" ? "Annual Salary" : "Hourly Rate";

    private void RefreshRelated()
    {
        // With no stored employee there is nothing to query, so every grid and the roles list are
        // cleared.
        if (string.IsNullOrWhiteSpace(_id)) { TaskGrid.ItemsSource = null; DocumentGrid.ItemsSource = null; TrainingGrid.ItemsSource = null; HistoryGrid.ItemsSource = null; _restaurantRoles.Clear(); OnboardingSummary.Text = "Save the employee first, then build the checklist."; return; }
        if (_canViewOnboarding)
        {
            var tasks = EmployeeCenterService.OnboardingTasks(_id); TaskGrid.ItemsSource = tasks;
            // Only tasks in the Onboarding phase are counted. For example, 5 such tasks with 3
            // complete, and 2 required-for-start of which 1 is complete, give "3 of 5 onboarding
            // tasks complete — Ready-to-start gate 1/2".
            var phase = tasks.Where(x => x.Phase == "Onboarding").ToList(); var complete = phase.Count(x => x.Status == "Complete"); var required = phase.Count(x => x.RequiredForStart); var gate = phase.Count(x => x.RequiredForStart && x.Status == "Complete");
            OnboardingSummary.Text = phase.Count == 0 ? "Checklist not built yet." : $"{complete} of {phase.Count} onboarding tasks complete — Ready-to-start gate {gate}/{required}.";
        }
        if (_canViewDocs) DocumentGrid.ItemsSource = EmployeeCenterService.Documents(_id);
        if (_canViewTraining) TrainingGrid.ItemsSource = EmployeeCenterService.Training(_id);
        // History is loaded whenever an id exists, without any permission flag.
        HistoryGrid.ItemsSource = EmployeeCenterService.History(_id);
        if (BusinessProfileService.Current == "Restaurant / Food Service" && _canViewComp) RefreshRestaurantRoles();
    }
    private void BuildOnboarding_Click(object sender, RoutedEventArgs e)
    {
        // A new employee is saved silently first. If that save fails, it has already shown its
        // error, and the handler stops.
        if (string.IsNullOrWhiteSpace(_id) && !SaveEmployee(false)) return;
        try
        {
            var added = EmployeeCenterService.SeedOnboarding(_id, true);
            var evidence = 0;
            if (_canEditDocs)
            {
                // If document seeding is refused, only this step is skipped; evidence stays 0 and
                // the task count is still reported.
                try { evidence = EmployeeCenterService.SeedComplianceDocuments(_id); }
                catch (UnauthorizedAccessException) { /* The checklist can be built without document-library access. */ }
            }
            RefreshRelated();
            var employee = EmployeeCenterService.Get(_id);
            // Seeding can change the employee's status, so the status is read again from the
            // service.
            if (employee != null) { StatusBox.SelectedItem = employee.Status; StatusBadge.Text = employee.Status.ToUpperInvariant(); }
            MessageBox.Show(added == 0 && evidence == 0
                ? "The checklist is already current."
                : $"Smart Onboarding added {added} task(s) and {evidence} compliance evidence record(s).", "Smart Onboarding", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Smart Onboarding", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private EmployeeOnboardingTaskRow? SelectedTask => TaskGrid.SelectedItem as EmployeeOnboardingTaskRow;
    private void TaskGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Complete is offered only for tasks that are not complete, and Reopen only for complete
        // ones; both need onboarding edit rights.
        var enabled = SelectedTask != null && _canEditOnboarding;
        CompleteTaskButton.IsEnabled = enabled && SelectedTask?.Status != "Complete";
        ReopenTaskButton.IsEnabled = enabled && SelectedTask?.Status == "Complete";
    }
    private void Invite_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSaved()) return;
        // Once the invite dialog closes, RefreshRelated runs so the grids pick up whatever the
        // dialog changed.
        new EmployeeInviteWindow(_id) { Owner = this }.ShowDialog();
        RefreshRelated();
    }
    private void Offboard_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSaved()) return;
        new EmployeeOffboardingWindow(_id) { Owner = this }.ShowDialog();
        // Offboarding can change the stored employee, so the form is reloaded. Permissions are
        // reapplied to reset button states.
        LoadEmployee(); ApplyPermissions();
    }
    private void CompleteTask_Click(object sender, RoutedEventArgs e) { if (SelectedTask != null) TryTask(true); }
    private void ReopenTask_Click(object sender, RoutedEventArgs e) { if (SelectedTask != null) TryTask(false); }
    private void TryTask(bool complete)
    {
        try
        {
            // Both callers check SelectedTask for null before calling, which the null-forgiving
            // operator relies on.
            EmployeeCenterService.SetTaskComplete(_id, SelectedTask!.Id, complete); RefreshRelated();
            var employee = EmployeeCenterService.Get(_id); if (employee != null) { StatusBox.SelectedItem = employee.Status; StatusBadge.Text = employee.Status.ToUpperInvariant(); }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Smart Onboarding", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private EmployeeDocumentRow? SelectedDocument => DocumentGrid.SelectedItem as EmployeeDocumentRow;
    private void DocumentGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        EditDocumentButton.IsEnabled = _canEditDocs && SelectedDocument != null;
        // Open is enabled only if the file exists on disk at the moment of selection; it is not
        // checked again when clicked.
        OpenDocumentButton.IsEnabled = SelectedDocument != null && !string.IsNullOrWhiteSpace(SelectedDocument.FilePath) && System.IO.File.Exists(SelectedDocument.FilePath);
    }
    private void AddDocument_Click(object sender, RoutedEventArgs e) { if (EnsureSaved()) EditDocument(null); }
    private void EditDocument_Click(object sender, RoutedEventArgs e) { if (SelectedDocument != null) EditDocument(SelectedDocument); }
    /// <summary>
    /// A null row opens the editor for a new document. The result is saved under _id only when the
    /// dialog returns true.
    /// </summary>
    private void EditDocument(EmployeeDocumentRow? row)
    {
        var window = new EmployeeDocumentEditorWindow(row) { Owner = this };
        if (window.ShowDialog() == true)
        {
            try { EmployeeCenterService.SaveDocument(_id, window.Result!); RefreshRelated(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Documents", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
    private void OpenDocument_Click(object sender, RoutedEventArgs e)
    {
        // The stored hash is passed along with the path. Any failure is shown as a warning instead
        // of an error.
        try { if (SelectedDocument != null && !string.IsNullOrWhiteSpace(SelectedDocument.FilePath)) EmployeeDocumentStorageService.OpenForViewing(SelectedDocument.FilePath, SelectedDocument.FileHash); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Employee Documents", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private EmployeeTrainingRow? SelectedTraining => TrainingGrid.SelectedItem as EmployeeTrainingRow;
    private void TrainingGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => EditTrainingButton.IsEnabled = _canEditTraining && SelectedTraining != null;
    private void AddTraining_Click(object sender, RoutedEventArgs e) { if (EnsureSaved()) EditTraining(null); }
    private void EditTraining_Click(object sender, RoutedEventArgs e) { if (SelectedTraining != null) EditTraining(SelectedTraining); }
    /// <summary>
    /// Works the same way as EditDocument: a null row means a new training record, and nothing is
    /// saved unless the dialog returns true.
    /// </summary>
    private void EditTraining(EmployeeTrainingRow? row)
    {
        var window = new EmployeeTrainingEditorWindow(row) { Owner = this };
        if (window.ShowDialog() == true)
        {
            try { EmployeeCenterService.SaveTraining(_id, window.Result!); RefreshRelated(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Training & Credentials", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
    /// <summary>
    /// Replaces the grid contents with the stored roles, so any unsaved local adds or removals are
    /// discarded.
    /// </summary>
    private void RefreshRestaurantRoles()
    {
        _restaurantRoles.Clear();
        if (string.IsNullOrWhiteSpace(_id)) return;
        foreach (var role in RestaurantLaborService.Roles(_id, true)) _restaurantRoles.Add(role);
    }
    private void AddRestaurantRole_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the editable combo's text, so the role can be a preset or a typed name.
            var role = (RestaurantRolePresetBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(role)) throw new InvalidOperationException("Enter a restaurant role.");
            // The rate must parse as a number and be zero or more.
            if (!double.TryParse(RestaurantRoleRateBox.Text, out var rate) || rate < 0) throw new InvalidOperationException("Enter a valid hourly rate.");
            // The duplicate check ignores case, so "server" is rejected if "Server" is already
            // listed.
            if (_restaurantRoles.Any(x => string.Equals(x.RoleName, role, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("That role is already listed for this employee.");
            // A new role becomes primary only when no active role exists; for an empty list All
            // returns true, so the first role added is primary.
            _restaurantRoles.Add(new RestaurantEmployeeRoleRow { RoleName = role, HourlyRate = rate, IsTipped = RestaurantRoleTippedBox.IsChecked ?? false, Active = true, IsPrimary = _restaurantRoles.All(x => !x.Active) });
            RestaurantRoleRateBox.Text = "0.00"; RestaurantRoleTippedBox.IsChecked = false;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Restaurant Roles", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void RemoveRestaurantRole_Click(object sender, RoutedEventArgs e)
    {
        // Removes the role locally only; the change is stored by SaveRestaurantRoles_Click.
        if (RestaurantRolesGrid.SelectedItem is RestaurantEmployeeRoleRow role) _restaurantRoles.Remove(role);
    }
    private void SaveRestaurantRoles_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Pending cell and row edits are committed first so values typed into the grid reach
            // the row objects before the copy is taken.
            RestaurantRolesGrid.CommitEdit(DataGridEditingUnit.Cell, true); RestaurantRolesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // The copy is taken before EnsureSaved, because saving a new employee runs
            // RefreshRelated, which can clear and reload _restaurantRoles.
            var roles = _restaurantRoles.ToList();
            if (!EnsureSaved()) return;
            RestaurantLaborService.SaveRoles(_id, roles);
            // Reloads from storage so the grid shows the roles exactly as saved.
            RefreshRestaurantRoles();
            MessageBox.Show("Restaurant roles and pay rates saved. Future shifts snapshot the role rate used.", "Restaurant Roles", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Restaurant Roles", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Returns true at once when an id exists; otherwise it tries a silent save and returns whether
    /// that worked.
    /// </summary>
    private bool EnsureSaved() => !string.IsNullOrWhiteSpace(_id) || SaveEmployee(false);
}
