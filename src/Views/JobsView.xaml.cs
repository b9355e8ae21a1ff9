/*
 * A WPF user control that creates, edits, lists and deletes jobs and manages each job's direct
 * expenses. The constructor adapts the form to the current business profile, fills the customer
 * and driver choices, resets the form and loads the job grid. Selecting a job in the grid fills
 * the form, while saving sends the form to OperationsMutationService and then reloads the grid,
 * the expense list and the project summary. The shared field _id marks which saved job the form
 * shows; while it is null, the expense, PDF and project cost actions do nothing. Correcting or
 * voiding a posted expense needs permission, a write-allowed license and the Management PIN.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views
{
    public partial class JobsView : UserControl
    {
        /// <summary>
        /// Backs the job grid; Load clears and refills this same collection, so
        /// RefreshJobsAndReselect looks up rows again after each reload.
        /// </summary>
        private readonly ObservableCollection<JobRow> _rows = new();
        /// <summary>
        /// Backs ExpenseGrid, which is bound to it in the constructor; LoadExpenses and NewForm
        /// clear it.
        /// </summary>
        private readonly ObservableCollection<JobExpenseRow> _expenses = new();
        /// <summary>
        /// Id of the saved job on the form, or null while the form holds a new, unsaved job; it is
        /// set by grid selection or by the result of a save.
        /// </summary>
        private string? _id;
        /// <summary>
        /// Customer whose saved address was last put into PickupBox. PopulateCleaningServiceAddress
        /// uses it to avoid refilling for the same customer. NewForm resets it, and grid selection
        /// sets it so a loaded job keeps its stored address.
        /// </summary>
        private string _lastAddressCustomer = "";

        public JobsView()
        {
            // InitializeComponent must run first because every named control used below is created
            // there. NewForm needs the customer list and layout in place, and Load then fills the
            // grid.
            InitializeComponent();
            ExpenseGrid.ItemsSource = _expenses;
            ConfigureBusinessLayout();
            // The button and the cost category column both appear only for profiles that use
            // project costing.
            ProjectCostButton.Visibility = BusinessProfileService.UsesProjectCosting ? Visibility.Visible : Visibility.Collapsed;
            CostCategoryColumn.Visibility = BusinessProfileService.UsesProjectCosting ? Visibility.Visible : Visibility.Collapsed;
            LoadCustomers();
            LoadPilotServiceAssignments();
            NewForm();
            Load();
        }

        private void ConfigureBusinessLayout()
        {
            // Restore the transport fields and labels, then let the selected
            // industry profile adapt labels/fields without changing which
            // values are stored.
            MilesPanel.Visibility = Visibility.Visible;
            SecondaryLocationPanel.Visibility = Visibility.Visible;
            SecondaryStaffPanel.Visibility = Visibility.Visible;
            StartTimePanel.Visibility = Visibility.Visible;
            FinishTimePanel.Visibility = Visibility.Visible;
            ServiceSpanBorder.Visibility = Visibility.Visible;
            ProjectSummaryBorder.Visibility = Visibility.Collapsed;
            PrimaryLocationLabel.Text = "Pick Up";
            SecondaryLocationLabel.Text = "Drop Off";
            PrimaryStaffLabel.Text = "Pilot Driver";
            SecondaryStaffLabel.Text = "Truck Driver";
            MilesLabel.Text = "Mileage";
            ServiceSpanLabel.Text = "Service Span";

            // Matching is exact and case-sensitive; a profile name not listed here keeps the
            // transport defaults set above.
            switch (BusinessProfileService.Current)
            {
                // Only the secondary staff label differs from the defaults for this profile.
                case "Pilot / Escort Services":
                    PrimaryStaffLabel.Text = "Pilot Driver";
                    SecondaryStaffLabel.Text = "Truck / Asset";
                    break;
                // PickupBox is reused as the service address here, and
                // PopulateCleaningServiceAddress fills it from the customer record.
                case "Cleaning / Janitorial":
                    MilesPanel.Visibility = Visibility.Collapsed;
                    SecondaryLocationPanel.Visibility = Visibility.Collapsed;
                    SecondaryStaffPanel.Visibility = Visibility.Collapsed;
                    PrimaryLocationLabel.Text = "Service Address";
                    PrimaryStaffLabel.Text = "Assigned Employee / Crew";
                    ServiceSpanLabel.Text = "Service Period";
                    break;
                // Construction also hides the time fields and the service span and shows the
                // project summary; the staff label depends on whether the trade is landscaping.
                case "Construction & Trades":
                    MilesPanel.Visibility = Visibility.Collapsed;
                    SecondaryLocationPanel.Visibility = Visibility.Collapsed;
                    SecondaryStaffPanel.Visibility = Visibility.Collapsed;
                    StartTimePanel.Visibility = Visibility.Collapsed;
                    FinishTimePanel.Visibility = Visibility.Collapsed;
                    ServiceSpanBorder.Visibility = Visibility.Collapsed;
                    ProjectSummaryBorder.Visibility = Visibility.Visible;
                    PrimaryLocationLabel.Text = "Project Address";
                    PrimaryStaffLabel.Text = BusinessProfileService.IsLandscapingTrade
                        ? "Crew Lead / Project Manager"
                        : "Project Manager / Foreman";
                    break;
                case "General Business":
                    MilesPanel.Visibility = Visibility.Collapsed;
                    SecondaryLocationPanel.Visibility = Visibility.Collapsed;
                    SecondaryStaffPanel.Visibility = Visibility.Collapsed;
                    PrimaryLocationLabel.Text = "Service / Work Address";
                    PrimaryStaffLabel.Text = "Assigned To";
                    ServiceSpanLabel.Text = "Work Period";
                    break;
                case "Restaurant / Food Service":
                    MilesPanel.Visibility = Visibility.Collapsed;
                    SecondaryLocationPanel.Visibility = Visibility.Collapsed;
                    SecondaryStaffPanel.Visibility = Visibility.Collapsed;
                    PrimaryLocationLabel.Text = "Event / Catering Location";
                    PrimaryStaffLabel.Text = "Assigned Staff";
                    ServiceSpanLabel.Text = "Event Period";
                    break;
                // Trucking keeps every transport panel visible and only relabels the fields.
                case "Trucking / Transport":
                    PrimaryLocationLabel.Text = "Pick Up";
                    SecondaryLocationLabel.Text = "Drop Off";
                    PrimaryStaffLabel.Text = "Driver";
                    SecondaryStaffLabel.Text = "Truck / Unit";
                    ServiceSpanLabel.Text = "Trip Span";
                    break;
            }
        }

        /// <summary>
        /// Returns the content of the selected ComboBoxItem; with no selection, or a selection that
        /// is not a ComboBoxItem, it falls back to the typed Text.
        /// </summary>
        private static string ComboText(ComboBox b) => (((b.SelectedItem as ComboBoxItem)?.Content)?.ToString() ?? b.Text);

        private void LoadPilotServiceAssignments()
        {
            // Only the Pilot / Escort profile offers driver and truck choices;
            // both boxes stay editable for manual entries.
            PilotDriverBox.Items.Clear();
            TruckDriverBox.Items.Clear();
            // Both boxes are cleared before this check, so other profiles end up with empty lists.
            if (BusinessProfileService.Current != "Pilot / Escort Services") return;

            try
            {
                // Eligibility is evaluated as of today; any exception from the driver service is
                // swallowed, leaving the box empty.
                foreach (var driver in TruckingDriverProfileService.EligibleDrivers(DateTime.Today))
                    PilotDriverBox.Items.Add(driver.Label);
            }
            catch
            {
                // A missing driver file should not prevent quoting/job entry;
                // the box remains editable for manual field use.
            }

            // Each row's two string columns are joined with an em dash into one entry. This query
            // runs outside the try block above, so its exceptions are not swallowed.
            using var q = ViewReadQueryService.Create("JobsView.xaml.Q05");
            using var r = q.ExecuteReader();
            while (r.Read()) TruckDriverBox.Items.Add($"{r.GetString(0)} — {r.GetString(1)}");
        }

        /// <summary>
        /// Clears and refills the customer list from the first column of each row; it also runs
        /// after onboarding resolves a name, so a newly resolved customer appears in the list.
        /// </summary>
        private void LoadCustomers()
        {
            CustomerBox.Items.Clear();
            using var q = ViewReadQueryService.Create("JobsView.xaml.Q01");
            using var r = q.ExecuteReader();
            while (r.Read()) CustomerBox.Items.Add(r.GetString(0));
        }

        private void CustomerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cleaning is address-driven, so picking an existing customer
            // immediately pulls the saved service address.
            if (BusinessProfileService.Current != "Cleaning / Janitorial") return;
            PopulateCleaningServiceAddress();
        }

        /// <summary>
        /// When the box loses focus, a non-blank typed name is passed to the onboarding dialog,
        /// provided the control is hosted in a window. The cleaning address prefill then runs
        /// whether or not a name was resolved.
        /// </summary>
        private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var typed = CustomerBox.Text.Trim();
            if (typed.Length > 0)
            {
                var owner = Window.GetWindow(this);
                if (owner is not null)
                {
                    // A non-blank canonical name replaces the typed text. The list is reloaded
                    // first because LoadCustomers clears Items, and the text is set afterwards.
                    var canonical = CustomerOnboardingDialog.Resolve(owner, typed);
                    if (!string.IsNullOrWhiteSpace(canonical))
                    {
                        LoadCustomers();
                        CustomerBox.Text = canonical;
                    }
                }
            }

            if (BusinessProfileService.Current == "Cleaning / Janitorial")
                PopulateCleaningServiceAddress();
        }

        private void PopulateCleaningServiceAddress()
        {
            // Prefill the job's service address from the selected customer's
            // saved address. The textbox remains editable, so one-off job
            // addresses are preserved.
            var name = ((CustomerBox.SelectedItem)?.ToString() ?? CustomerBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            // For the same customer (case-insensitive), the address is refilled only if PickupBox
            // is blank, so manual edits survive repeated selection.
            if (name.Equals(_lastAddressCustomer, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(PickupBox.Text)) return;

            using var q = ViewReadQueryService.Create("JobsView.xaml.Q02");
            q.Parameters.AddWithValue("$n", name);
            using var r = q.ExecuteReader();
            // If no record matches, the box and _lastAddressCustomer are left untouched.
            if (!r.Read()) return;
            var business = r.GetString(0).Trim();
            var street = r.GetString(1).Trim();
            var cityState = r.GetString(2).Trim();
            var zip = r.GetString(3).Trim();
            // Blank parts are dropped. For example, business "North Office", street "12 Main St",
            // city/state "Springfield, IL" and zip "62701" give the line "12 Main St, Springfield,
            // IL 62701" and the complete text "North Office, 12 Main St, Springfield, IL 62701".
            // With only a zip present, the line is just the zip.
            var line = string.Join(", ", new[] { street, cityState }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(zip)) line = string.IsNullOrWhiteSpace(line) ? zip : line + " " + zip;
            var complete = string.Join(", ", new[] { business, line }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // An all-blank record keeps the existing text but still records the customer as
            // handled.
            if (!string.IsNullOrWhiteSpace(complete)) PickupBox.Text = complete;
            _lastAddressCustomer = name;
        }

        private string NextJobNo()
        {
            // J-prefixed job numbers start from the configured counter
            // (default 1001) and skip any number already in use.
            if (!int.TryParse(SettingsService.Get("NextInvoiceNumber", "1001"), out var n)) n = 1001;
            // The S01 count is checked for each candidate, with null treated as 0. For example, if
            // J-1001 and J-1002 are taken, the result is J-1003. The setting is not written back
            // here.
            while (Convert.ToInt32(ViewReadQueryService.Scalar("JobsView.xaml.S01",
                ("$j", $"J-{n}")) ?? 0) > 0) n++;
            return $"J-{n}";
        }

        /// <summary>
        /// Puts the form into new-job state: no _id, an editable proposed job number, blank fields
        /// and dates set to today. Every action that needs a saved job stays disabled until a save
        /// or a grid selection.
        /// </summary>
        private void NewForm()
        {
            _id = null;
            JobNoBox.IsReadOnly = false;
            JobNoBox.ToolTip = "Job # locks after the first save so invoices, Scheduler, job costs and accounting history remain linked.";
            JobNoBox.Text = NextJobNo();
            // The chained assignment sets all of these text fields to an empty string.
            PoBox.Text = PickupBox.Text = DropOffBox.Text = PilotDriverBox.Text = TruckDriverBox.Text = StartBox.Text = FinishBox.Text = "";
            CustomerBox.Text = "";
            _lastAddressCustomer = "";
            MilesBox.Text = "0";
            DateBox.SelectedDate = DateTime.Today;
            FinishDateBox.SelectedDate = DateTime.Today;
            // With both dates set to today, the span reads "1 Service Day • 0 Overnights".
            UpdateServiceSpan();
            StatusBox.SelectedIndex = 0;
            AddExpenseButton.IsEnabled = false;
            EditExpenseButton.IsEnabled = false;
            DeleteExpenseButton.IsEnabled = false;
            JobPdfButton.IsEnabled = false;
            ProjectCostButton.IsEnabled = false;
            if (BusinessProfileService.UsesProjectCosting)
                ProjectSummaryText.Text = "Save the job, then build the Schedule of Values / Cost Budget.";
            _expenses.Clear();
            ExpenseSummary.Text = "Select a saved job to view or add expenses.";
        }

        /// <summary>
        /// Rebuilds the job grid from Q03 and then decides whether the mileage columns are shown.
        /// </summary>
        private void Load()
        {
            _rows.Clear();
            using var q = ViewReadQueryService.Create("JobsView.xaml.Q03");
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                // An unparseable date leaves the default value, which is replaced by today below.
                DateTime.TryParse(r.GetString(2), out var date);
                // Money columns are converted with the invariant culture. Mileage billing is true
                // only when the flag equals 1. An unparseable finish date falls back to the start
                // date, or to today if that also failed.
                _rows.Add(new JobRow
                {
                    Id = r.GetString(0),
                    JobNo = r.GetString(1),
                    Date = date == default ? DateTime.Today : date,
                    Customer = r.GetString(3),
                    Miles = r.GetDouble(4),
                    PO = r.GetString(5),
                    Pickup = r.GetString(6),
                    DropOff = r.GetString(7),
                    PilotDriver = r.GetString(8),
                    TruckDriver = r.GetString(9),
                    StartTime = r.GetString(10),
                    FinishTime = r.GetString(11),
                    Status = r.GetString(12),
                    Revenue = Convert.ToDouble(r.GetValue(13), CultureInfo.InvariantCulture),
                    DirectCost = Convert.ToDouble(r.GetValue(14), CultureInfo.InvariantCulture),
                    IsMileageBilled = Convert.ToInt32(r.GetValue(15), CultureInfo.InvariantCulture) == 1,
                    FinishDate = DateTime.TryParse(r.GetString(16), out var finishDate) ? finishDate : date == default ? DateTime.Today : date
                });
            }
            Grid.ItemsSource = _rows;
            // The mileage, revenue-per-mile and cost-per-mile columns are shown only if at least
            // one loaded job is mileage billed.
            bool showMileage = _rows.Any(x => x.IsMileageBilled);
            MileageColumn.Visibility = showMileage ? Visibility.Visible : Visibility.Collapsed;
            RevenuePerMileColumn.Visibility = showMileage ? Visibility.Visible : Visibility.Collapsed;
            CostPerMileColumn.Visibility = showMileage ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reloads the grid and reselects the job by number, ignoring case. Setting SelectedItem
        /// runs Grid_SelectionChanged, which refills the form from the fresh row.
        /// </summary>
        private void RefreshJobsAndReselect(string jobNo)
        {
            Load();
            // Load replaces every row object, so the earlier selection cannot be reused and the
            // row is found again by job number.
            var row = _rows.FirstOrDefault(x => x.JobNo.Equals(jobNo, StringComparison.OrdinalIgnoreCase));
            if (row != null) { Grid.SelectedItem = row; Grid.ScrollIntoView(row); }
        }

        /// <summary>
        /// Does nothing unless the profile uses project costing and a job number is given.
        /// </summary>
        private void RefreshProjectSummary(string jobNo)
        {
            if (!BusinessProfileService.UsesProjectCosting || string.IsNullOrWhiteSpace(jobNo)) return;
            // A default schedule is ensured before the contract, budget and actual totals are
            // read; a null scalar counts as zero.
            ProjectCostingService.EnsureDefaultSchedule(jobNo);
            double contract = Convert.ToDouble(ViewReadQueryService.Scalar("JobsView.xaml.S02", ("$job", jobNo)) ?? 0d);
            double budget = Convert.ToDouble(ViewReadQueryService.Scalar("JobsView.xaml.S03", ("$job", jobNo)) ?? 0d);
            double actual = Convert.ToDouble(ViewReadQueryService.Scalar("JobsView.xaml.S04", ("$job", jobNo)) ?? 0d);
            double remaining = budget - actual;
            // Shows remaining budget as a percentage. Budget 10,000 with actual 2,500 gives 7,500
            // remaining (75.0%); actual 12,000 gives -2,000 (-20.0%). A budget within half a cent
            // of zero shows 100%, which avoids dividing by zero.
            double pct = Math.Abs(budget) < 0.005 ? 100 : remaining / budget * 100;
            ProjectSummaryText.Text = $"Revised Contract {contract:C2}  •  Revised Cost {budget:C2}  •  Actual {actual:C2}  •  Remaining {remaining:C2} ({pct:0.0}%)";
        }

        /// <summary>
        /// Reloads the expense list for one job and clears the selection, disabling edit and delete
        /// until a row is picked again.
        /// </summary>
        private void LoadExpenses(string jobNo)
        {
            _expenses.Clear();
            ExpenseGrid.SelectedItem = null;
            EditExpenseButton.IsEnabled = false;
            DeleteExpenseButton.IsEnabled = false;
            // The total is the sum of every returned amount. For example, 120.00 and 35.50 give a
            // summary of 155.50 in the current currency format.
            double total = 0;
            using var q = ViewReadQueryService.Create("JobsView.xaml.Q04");
            q.Parameters.AddWithValue("$j", jobNo);
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                DateTime.TryParse(r.GetString(1), out var date);
                double amount = r.GetDouble(6);
                total += amount;
                _expenses.Add(new JobExpenseRow
                {
                    Id = r.GetString(0),
                    Date = date == default ? DateTime.Today : date,
                    ExpenseType = r.GetString(2),
                    PaidTo = r.GetString(3),
                    ExpenseGL = r.GetString(4),
                    PaidWithGL = r.GetString(5),
                    Amount = amount,
                    Description = r.GetString(7),
                    CostCategory = r.GetString(8)
                });
            }
            ExpenseSummary.Text = $"{jobNo} direct job expenses: {total:C2}";
        }

        private void ServiceDate_Changed(object? sender, SelectionChangedEventArgs e)
            => UpdateServiceSpan();

        /// <summary>
        /// Guards so that calls made before ServiceSpanText exists do nothing; the date controls
        /// are also null-checked.
        /// </summary>
        private void UpdateServiceSpan()
        {
            if (ServiceSpanText is null)
                return;

            DateTime? start = DateBox?.SelectedDate?.Date;
            DateTime? finish = FinishDateBox?.SelectedDate?.Date;

            if (!start.HasValue)
            {
                ServiceSpanText.Text = "Select a start date";
                return;
            }

            if (!finish.HasValue)
            {
                ServiceSpanText.Text = "Select a finish date";
                return;
            }

            if (finish.Value < start.Value)
            {
                ServiceSpanText.Text = "Finish date must be on/after start date";
                return;
            }

            // The count is inclusive: the same start and finish date give 1 day and 0 overnights,
            // and dates two days apart give 3 days and 2 overnights.
            int days = (int)(finish.Value - start.Value).TotalDays + 1;
            int nights = Math.Max(0, days - 1);
            ServiceSpanText.Text = $"{days} Service Day{(days == 1 ? "" : "s")} • {nights} Overnight{(nights == 1 ? "" : "s")}";
        }

        /// <summary>
        /// Validates the form, saves it through OperationsMutationService, then locks the job
        /// number and refreshes the grid, expenses and project summary.
        /// </summary>
        private void Save_Click(object s, RoutedEventArgs e)
        {
            // The required permission is Create when no job is loaded and Edit otherwise.
            if (!PermissionUiGuard.Allow(
                    PermissionService.Code("Jobs", string.IsNullOrWhiteSpace(_id) ? "Create" : "Edit"),
                    "save a job"))
                return;

            try
            {
                // Throwing here routes a blank job number to the error message box below.
                var entered = JobNoBox.Text.Trim();
                if (entered.Length == 0) throw new Exception("Job # is required.");
                // Adds the J- prefix when it is missing: "1005" and "j1005" both become "J-1005".
                // TrimStart strips every leading J, j and dash first. A value already starting
                // with "J-" in either case is kept as typed.
                if (!entered.StartsWith("J-", StringComparison.OrdinalIgnoreCase))
                    entered = "J-" + entered.TrimStart('J', 'j', '-');

                JobNoBox.Text = entered;

                // An unparseable mileage value saves as 0.
                double.TryParse(MilesBox.Text, out var miles);
                // A missing start date becomes today, and a missing finish date becomes the start
                // date.
                var start = (DateBox.SelectedDate ?? DateTime.Today).Date;
                var finish = (FinishDateBox.SelectedDate ?? start).Date;

                var result = OperationsMutationService.SaveJob(new JobSaveRequest(
                    _id, entered, start, finish, CustomerBox.Text.Trim(), miles,
                    PoBox.Text.Trim(), PickupBox.Text.Trim(), DropOffBox.Text.Trim(),
                    PilotDriverBox.Text.Trim(), TruckDriverBox.Text.Trim(),
                    StartBox.Text.Trim(), FinishBox.Text.Trim(), ComboText(StatusBox),
                    BusinessProfileService.UsesProjectCosting,
                    BusinessProfileService.IsLandscapingTrade));

                // The id and job number returned by the service replace the entered ones, and the
                // number becomes read-only.
                _id = result.Id;
                JobNoBox.Text = result.JobNo;
                JobNoBox.IsReadOnly = true;

                // The grid is reloaded before the expenses and summary so that reselection fills
                // the form from saved data.
                RefreshJobsAndReselect(result.JobNo);
                LoadExpenses(result.JobNo);
                RefreshProjectSummary(result.JobNo);

                AddExpenseButton.IsEnabled = true;
                JobPdfButton.IsEnabled = true;
                ProjectCostButton.IsEnabled = BusinessProfileService.UsesProjectCosting;
            }
            catch (Exception x)
            {
                // Any failure, including the required job number check, is shown as a message, and
                // the form keeps its entries.
                MessageBox.Show(x.Message, "Jobs", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the loaded job only after a Yes confirmation, then resets the form and reloads
        /// the grid.
        /// </summary>
        private void Delete_Click(object s, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(
                    PermissionService.Code("Jobs", "Adjust"),
                    "delete an unused job"))
                return;

            // An unsaved form has nothing to delete.
            if (_id == null) return;
            var jobNumber = JobNoBox.Text.Trim();

            if (MessageBox.Show(
                    "Delete unused Job " + jobNumber + "?\n\nIxvoLor will block the deletion if any operational or accounting history is linked to this Job.",
                    "Delete Job",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // If the service rejects the deletion by throwing, the message is shown as
                // information and the form stays on the job.
                OperationsMutationService.DeleteUnusedJob(_id);
                NewForm();
                Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Job Not Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens the expense window for the loaded job; the grid and expenses are reloaded only if
        /// the dialog returns true.
        /// </summary>
        private void AddExpense_Click(object s, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(
                    PermissionService.Code("Jobs", "Post"),
                    "post a job expense"))
                return;

            if (_id == null || string.IsNullOrWhiteSpace(JobNoBox.Text)) return;
            var jobNo = JobNoBox.Text.Trim();
            // The window receives the job number and customer name, and the owner is the hosting
            // window.
            var win = new JobExpenseWindow(jobNo, CustomerBox.Text.Trim()) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true)
            {
                RefreshJobsAndReselect(jobNo);
                LoadExpenses(jobNo);
            }
        }

        /// <summary>
        /// Corrects the selected posted expense. The order is permission, then a selected expense,
        /// then the license and PIN gate, then the expense window opened with that expense's id.
        /// </summary>
        private void EditExpense_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(
                    PermissionService.Code("Jobs", "Adjust"),
                    "correct a job expense"))
                return;

            if (_id == null || ExpenseGrid.SelectedItem is not JobExpenseRow selected) return;
            // A failed license check, a missing PIN or a cancelled prompt stops the correction.
            if (!RequireJobExpenseCorrectionPin(selected, "correct")) return;
            var jobNo = JobNoBox.Text.Trim();
            var win = new JobExpenseWindow(jobNo, CustomerBox.Text.Trim(), selected.Id) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true)
            {
                RefreshJobsAndReselect(jobNo);
                LoadExpenses(jobNo);
                RefreshProjectSummary(jobNo);
            }
        }

        /// <summary>
        /// Voids the selected expense after the permission, license, PIN and reason gates have all
        /// passed.
        /// </summary>
        private void DeleteExpense_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(
                    PermissionService.Code("Jobs", "VoidReverse"),
                    "void a job expense"))
                return;

            if (_id == null || ExpenseGrid.SelectedItem is not JobExpenseRow selected) return;
            if (!RequireJobExpenseCorrectionPin(selected, "void")) return;

            // The prompt shows the expense type and the amount formatted as currency.
            var reason = new ReasonPromptWindow(
                "Void Job Expense",
                $"Why are you voiding {selected.ExpenseType} for {selected.Amount:C2}?\n\nIxvoLor will preserve the original Job Expense and posted journal entry, then post an equal-and-opposite reversal.")
            { Owner = Window.GetWindow(this) };

            // A cancelled reason dialog, or a null result, leaves the expense untouched.
            if (!reason.ShowDialog().GetValueOrDefault()) return;

            try
            {
                // The typed reason is passed to the posting service; any exception is shown as a
                // warning and the lists are not refreshed.
                JobExpensePostingService.Void(selected.Id, reason.Reason);
                var jobNo = JobNoBox.Text.Trim();
                RefreshJobsAndReselect(jobNo);
                LoadExpenses(jobNo);
                RefreshProjectSummary(jobNo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Void Job Expense", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns true only when all three gates pass in order: the license allows writing, a
        /// Management PIN is configured, and the PIN prompt returns true.
        /// </summary>
        private bool RequireJobExpenseCorrectionPin(JobExpenseRow expense, string action)
        {
            // The action word is turned into a gerund for the license message: "void" becomes
            // "voiding" and "correct" becomes "correcting".
            try { LicenseService.EnsureWriteAllowed(action + "ing a posted job expense"); }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Without a configured PIN the action is refused outright, and no prompt is shown.
            if (!ManagementPinService.IsConfigured)
            {
                MessageBox.Show(
                    "Set a 4–8 digit Management PIN in Settings before correcting or voiding posted Job Expenses.",
                    "Management PIN",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            var prompt = new PinPromptWindow(
                "Enter the Management PIN to " + action + " this posted Job Expense. The original accounting history will be preserved.",
                "Job Expense",
                expense.Id)
            { Owner = Window.GetWindow(this) };
            // A null dialog result counts as a failed PIN entry.
            return prompt.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Opens the project cost window for the saved job, then refreshes the grid, expenses and
        /// summary whatever the dialog returns.
        /// </summary>
        private void ProjectCost_Click(object sender, RoutedEventArgs e)
        {
            if (_id == null || string.IsNullOrWhiteSpace(JobNoBox.Text) || !BusinessProfileService.UsesProjectCosting) return;
            try
            {
                var win = new ProjectCostWindow(JobNoBox.Text.Trim(), CustomerBox.Text.Trim()) { Owner = Window.GetWindow(this) };
                // The dialog result is ignored.
                win.ShowDialog();
                var jobNo = JobNoBox.Text.Trim();
                RefreshJobsAndReselect(jobNo);
                LoadExpenses(jobNo);
                RefreshProjectSummary(jobNo);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "Project Costing", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Prints the saved job by number, with the hosting window as owner; failures appear as a
        /// warning.
        /// </summary>
        private void JobPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_id == null || string.IsNullOrWhiteSpace(JobNoBox.Text)) return;
            try
            {
                JobPrintService.Print(JobNoBox.Text.Trim(), Window.GetWindow(this));
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "Job PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Edit and Delete are enabled only when a saved job is loaded and an expense row is
        /// selected.
        /// </summary>
        private void ExpenseGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool selected = _id != null && ExpenseGrid.SelectedItem is JobExpenseRow;
            EditExpenseButton.IsEnabled = selected;
            DeleteExpenseButton.IsEnabled = selected;
        }
        /// <summary>
        /// Opens the button's context menu just below the button; without a menu, nothing happens.
        /// </summary>
        private void JobActions_Click(object s, RoutedEventArgs e)
        {
            if (JobActionsButton.ContextMenu is not { } m) return;
            m.PlacementTarget = JobActionsButton;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        }

        /// <summary>
        /// Checks that a job is selected and allowed to be edited, focuses the customer box and
        /// explains the next step; Save_Click does the actual saving.
        /// </summary>
        private void EditJob_Click(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_id) || Grid.SelectedItem is not JobRow)
            {
                MessageBox.Show("Select an existing Job in the list first.", "Edit Job", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!PermissionUiGuard.Allow(
                    PermissionService.Code("Jobs", "Edit"),
                    "edit a job"))
                return;

            // Focusing the customer box points the user at the field this message mentions first.
            CustomerBox.Focus();
            MessageBox.Show(
                "Editing Job " + JobNoBox.Text + ". Change Customer or other job details above, then click SAVE. The Job number remains locked, and conflicting customer changes will be rejected.",
                "Edit Job",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Resets to a blank new job without reloading the grid.
        /// </summary>
        private void New_Click(object s, RoutedEventArgs e) => NewForm();

        /// <summary>
        /// Fills the form from the selected job, locks its number, enables the saved-job actions
        /// and loads its expenses and project summary.
        /// </summary>
        private void Grid_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // A cleared selection, such as while Load empties the rows, leaves the form unchanged.
            if (Grid.SelectedItem is not JobRow r) return;
            _id = r.Id;
            JobNoBox.Text = r.JobNo;
            JobNoBox.IsReadOnly = true;
            JobNoBox.ToolTip = "Job # is locked after the first save because IxvoLor history links to this identifier.";
            DateBox.SelectedDate = r.Date;
            FinishDateBox.SelectedDate = r.FinishDate;
            UpdateServiceSpan();
            CustomerBox.Text = r.Customer;
            MilesBox.Text = r.Miles.ToString("0.##");
            PoBox.Text = r.PO;
            PickupBox.Text = r.Pickup;
            // Recording the customer here keeps the cleaning prefill from overwriting the address
            // stored with this job.
            _lastAddressCustomer = r.Customer;
            DropOffBox.Text = r.DropOff;
            PilotDriverBox.Text = r.PilotDriver;
            TruckDriverBox.Text = r.TruckDriver;
            StartBox.Text = r.StartTime;
            FinishBox.Text = r.FinishTime;
            // Status is matched by the item's content text; if nothing matches, the previous
            // status selection stays.
            foreach (ComboBoxItem item in StatusBox.Items)
                if (item.Content?.ToString() == r.Status) { StatusBox.SelectedItem = item; break; }
            AddExpenseButton.IsEnabled = true;
            JobPdfButton.IsEnabled = true;
            ProjectCostButton.IsEnabled = BusinessProfileService.UsesProjectCosting;
            LoadExpenses(r.JobNo);
            RefreshProjectSummary(r.JobNo);
        }
    }
}
