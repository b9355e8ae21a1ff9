/*
 * A WPF window loads one job's contract header, cost lines and change orders through named read
 * queries. It lets the user edit the cost lines in a grid and recomputes a summary of contract,
 * cost, completion, billing and margin figures from the in-memory collections. Edits stay in the
 * bound collections, plus a set of removed line ids, until Save passes them to
 * ProjectCostingService and reloads everything. The new-change-order and progress-billing actions
 * run Save first and stop unless it set the success flag. The dialogs and the budget recovery
 * reload through LoadAll after they succeed.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class ProjectCostWindow : Window
{
    /// <summary>
    /// Bound to CostGrid, this holds both the loaded rows and rows added in this session;
    /// RefreshSummary and Save read these objects directly.
    /// </summary>
    private readonly ObservableCollection<JobCostLineRow> _lines = new();
    private readonly ObservableCollection<ChangeOrderRow> _orders = new();
    /// <summary>
    /// Ids of lines removed since the last load, compared ignoring case so repeats count once.
    /// LoadCostLines clears it, so removals must be saved before any reload or they are dropped.
    /// </summary>
    private readonly HashSet<string> _removedLineIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _jobNo;
    private readonly string _customer;
    /// <summary>
    /// SaveProject_Click resets this to false and sets it true only after the service call and
    /// reload succeed. Callers that invoke the save handler directly check it to decide whether to
    /// continue.
    /// </summary>
    private bool _lastSaveSucceeded;

    public ProjectCostWindow(string jobNo, string customer)
    {
        InitializeComponent();
        _jobNo = jobNo;
        _customer = customer;
        JobHeading.Text = $"{BusinessProfileService.Current}  •  Job {_jobNo}  •  {_customer}";
        CostGrid.ItemsSource = _lines;
        ChangeOrderGrid.ItemsSource = _orders;
        // CellEditEnding fires before the new value is committed to the row, so the work is queued
        // on the dispatcher to run after the commit and see the edited value.
        CostGrid.CellEditEnding += (_, __) => Dispatcher.BeginInvoke(() =>
        {
            var editView = (System.ComponentModel.IEditableCollectionView)CostGrid.Items;
            // Items.Refresh throws while an edit or add transaction is open, so it only runs once
            // the grid has left edit mode; the summary is recomputed either way.
            if (!editView.IsEditingItem && !editView.IsAddingNew)
                CostGrid.Items.Refresh();
            RefreshSummary();
        });
        LoadAll();
    }

    private void LoadAll()
    {
        // Header comes first because RefreshSummary parses the contract amount from
        // ContractAmountBox; lines and orders must be loaded before it sums them.
        LoadJobHeader();
        LoadCostLines();
        LoadChangeOrders();
        RefreshSummary();
    }

    private void LoadJobHeader()
    {
        // Column 0 is the contract amount and column 1 the physical completion; a missing job
        // throws, which surfaces from the constructor.
        using var q = ViewReadQueryService.Create("ProjectCostWindow.xaml.Q01"); q.Parameters.AddWithValue("$job", _jobNo);
        using var r = q.ExecuteReader();
        if (!r.Read())
            throw new InvalidOperationException("The selected job could not be found.");

        // Written in the current culture so RefreshSummary and Save can parse it back with the
        // same culture settings.
        ContractAmountBox.Text = r.GetDouble(0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        PhysicalCompletionBox.Text = r.GetDouble(1).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void LoadCostLines()
    {
        _lines.Clear();
        // Reloaded lines mirror stored state, so pending removals no longer apply.
        _removedLineIds.Clear();
        using var q = ViewReadQueryService.Create("ProjectCostWindow.xaml.Q02"); q.Parameters.AddWithValue("$job", _jobNo);
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            _lines.Add(new JobCostLineRow
            {
                Id = r.GetString(0),
                LineNo = r.GetInt32(1),
                Category = r.GetString(2),
                Description = r.GetString(3),
                OriginalBudget = r.GetDouble(4),
                ApprovedChanges = r.GetDouble(5),
                ScheduledValue = r.GetDouble(6),
                ActualCost = r.GetDouble(7),
                BilledAmount = r.GetDouble(8)
            });
        }
    }

    private void LoadChangeOrders()
    {
        _orders.Clear();
        using var q = ViewReadQueryService.Create("ProjectCostWindow.xaml.Q03"); q.Parameters.AddWithValue("$job", _jobNo);
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            // An unparseable order date leaves the default value, which is replaced with today
            // when the row is built; the approved date in column 6 may be null and then stays
            // null.
            DateTime.TryParse(r.GetString(2), out var date);
            DateTime? approved = null;
            if (!r.IsDBNull(6) && DateTime.TryParse(r.GetString(6), out var parsed)) approved = parsed;
            _orders.Add(new ChangeOrderRow
            {
                Id = r.GetString(0),
                ChangeOrderNo = r.GetString(1),
                Date = date == default ? DateTime.Today : date,
                Description = r.GetString(3),
                ContractAdjustment = r.GetDouble(4),
                Status = r.GetString(5),
                ApprovedDate = approved,
                CostAdjustment = r.GetDouble(7)
            });
        }
    }

    private void RefreshSummary()
    {
        // If the contract text does not parse, original stays 0 and the summary proceeds with a
        // zero contract instead of failing.
        double.TryParse(ContractAmountBox.Text,
            System.Globalization.NumberStyles.Currency,
            System.Globalization.CultureInfo.CurrentCulture,
            out var original);

        // Only change orders whose status is "Approved", in any letter case, raise the contract;
        // cost changes come from each line's ApprovedChanges instead.
        var approvedCo = _orders
            .Where(x => x.Status.Equals("Approved", StringComparison.OrdinalIgnoreCase))
            .Sum(x => x.ContractAdjustment);
        var revisedContract = original + approvedCo;
        var originalCost = _lines.Sum(x => x.OriginalBudget);
        var approvedCostChanges = _lines.Sum(x => x.ApprovedChanges);
        var revisedCost = originalCost + approvedCostChanges;
        var actual = _lines.Sum(x => x.ActualCost);
        // A revised cost within half a cent of zero gives 0% complete and 100% remaining rather
        // than dividing by zero. Revised cost 10,000 with actual 2,500 gives 25.0% complete and
        // 75.0% remaining.
        var completion = Math.Abs(revisedCost) < .005 ? 0 : actual / revisedCost * 100;
        var costRemaining = Math.Abs(revisedCost) < .005 ? 100 : (revisedCost - actual) / revisedCost * 100;
        var projectedProfit = revisedContract - revisedCost;
        // Contract 12,000 against revised cost 10,000 gives profit 2,000 and margin 16.7%; a
        // near-zero contract shows 0%.
        var margin = Math.Abs(revisedContract) < .005 ? 0 : projectedProfit / revisedContract * 100;
        // Billed totals come from ConstructionBillingService for the job, not from the grid rows.
        var billing = ConstructionBillingService.GetSnapshot(_jobNo);

        RevisedContractText.Text = revisedContract.ToString("C2");
        RevisedCostText.Text = revisedCost.ToString("C2");
        OriginalCostText.Text = $"Original estimated cost {originalCost:C2}";
        ActualCostText.Text = actual.ToString("C2");
        CompletionText.Text = $"{completion:0.0}%";
        RemainingPercentText.Text = $"{costRemaining:0.0}% cost remaining";
        BilledText.Text = billing.PostedBilled.ToString("C2");
        BillingRemainingText.Text = $"{billing.BilledPercent:0.0}% billed • {billing.RemainingToBill:C2} remaining";
        ProjectedProfitText.Text = projectedProfit.ToString("C2");
        ProjectedMarginText.Text = $"Projected margin {margin:0.0}%";
        var scheduled = _lines.Sum(x => x.ScheduledValue);
        ScheduleSummaryText.Text = $"Original estimated cost {originalCost:C2}  •  Scheduled revenue {scheduled:C2}  •  Approved cost changes {approvedCostChanges:C2}  •  Remaining cost {revisedCost - actual:C2}";
    }

    private void RecoverBudget_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "Recover the original estimate budget for Job " + _jobNo + "?\n\n" +
            "Only use this for an older Job whose original budget and SOV are all $0.00. IxvoLor will first create and verify an encrypted company backup, then copy the locked estimate totals without altering payments, expenses, approved change orders, or invoices.\n\nContinue?",
            "Historical Construction Budget Recovery",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            // Returns the backup reference shown to the user; on any exception the window is not
            // reloaded and the message is shown instead.
            var backup = ConstructionEstimateBudgetService.RecoverMissingLegacyBudget(_jobNo);
            LoadAll();
            MessageBox.Show(
                "Original Construction budget restored and reconciled from its saved estimate.\n\n" +
                "Verified recovery backup: " + backup + "\n\nReview revised cost, SOV lines and any approved Change Order cost adjustments before further billing.",
                "Construction Budget Recovery",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Construction Budget Recovery", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "edit project costing"))
            return;

        var lineNo = _lines.Count == 0 ? 1 : _lines.Max(x => x.LineNo) + 1;
        var categories = BusinessProfileService.IsLandscapingTrade
            ? new[] { "Labor", "Plants / Materials", "Irrigation", "Hardscape", "Equipment", "Subcontractors", "Other" }
            : new[] { "Labor", "Materials", "Equipment", "Subcontractors", "Permits / Fees", "Other" };
        // The default category follows the line count, clamped to the last entry; with three
        // existing lines the general list gives "Subcontractors", and from the sixth line on it is
        // "Other".
        var category = categories[Math.Min(_lines.Count, categories.Length - 1)];
        // A fresh GUID id keeps the new row distinct from every loaded id; it starts with empty
        // description and zero budget and scheduled value.
        var row = new JobCostLineRow { Id = Guid.NewGuid().ToString(), LineNo = lineNo, Category = category, Description = "", OriginalBudget = 0, ScheduledValue = 0 };
        _lines.Add(row);
        CostGrid.SelectedItem = row;
        CostGrid.ScrollIntoView(row);
        // Queued so the grid has generated the row before the second column is made current and
        // put into edit mode.
        Dispatcher.BeginInvoke(() =>
        {
            CostGrid.CurrentCell = new DataGridCellInfo(row, CostGrid.Columns[1]);
            CostGrid.Focus();
            CostGrid.BeginEdit();
        });
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "edit project costing"))
            return;

        if (CostGrid.SelectedItem is not JobCostLineRow row)
            return;
        var usageObj = ViewReadQueryService.Scalar("ProjectCostWindow.xaml.S01", ("$id", row.Id));
        // S01 returns a count of history references for the line; a null result counts as zero,
        // which allows removal.
        var usage = Convert.ToInt32(usageObj ?? 0);
        if (usage > 0)
        {
            MessageBox.Show("This SOV line already has cost, billing, or change-order history and cannot be removed. Keep it for the project audit trail.", "Schedule of Values", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The id is kept so Save can pass it to the service; the remaining lines are renumbered to
        // stay contiguous.
        _removedLineIds.Add(row.Id);
        _lines.Remove(row);
        RenumberLines();
        RefreshSummary();
    }

    private void RenumberLines()
    {
        var n = 1;
        // Sorts by the current numbers and reassigns 1..n, so 1, 3, 4 become 1, 2, 3; the grid is
        // refreshed so the new numbers show.
        foreach (var line in _lines.OrderBy(x => x.LineNo))
            line.LineNo = n++;
        CostGrid.Items.Refresh();
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        // Commits the cell and then the row so an edit in progress reaches the row objects before
        // they are read and before RenumberLines refreshes the grid.
        CostGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        CostGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _lastSaveSucceeded = false;
        try
        {
            // An unparseable or negative contract is rejected by throwing, which the catch below
            // reports; an unparseable completion value just falls back to 0.
            if (!double.TryParse(ContractAmountBox.Text,
                    System.Globalization.NumberStyles.Currency,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out var contract) || contract < 0)
            {
                throw new InvalidOperationException("Enter a valid original contract value.");
            }
            if (!double.TryParse(PhysicalCompletionBox.Text,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out var completion))
            {
                completion = 0;
            }

            RenumberLines();
            // The lists are materialised so the service receives the current lines and removal ids
            // as plain lists.
            ProjectCostingService.SaveProject(_jobNo, contract, completion, _lines.ToList(), _removedLineIds.ToList());
            // Reloading pulls back stored values and clears the removal set; the success flag is
            // set only after this also succeeds.
            LoadAll();
            _lastSaveSucceeded = true;
            MessageBox.Show("Project cost schedule saved.", "IxvoLor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Project Costing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void NewChangeOrder_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "create a project change order"))
            return;

        // Save the schedule before opening the CO so the new CO references
        // SOV rows that already exist in the DB. This also ensures the
        // Original Contract Amount and % Complete fields are persisted.
        SaveProject_Click(sender, e);
        // A failed save has already shown its warning, so the change order editor is not opened.
        if (!_lastSaveSucceeded) return;

        var editor = new ChangeOrderEditorWindow(_jobNo, _customer) { Owner = this };
        if (editor.ShowDialog() == true)
            LoadAll();
    }

    private void EditChangeOrder_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "edit a project change order"))
            return;

        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "edit project change orders"))
            return;

        if (ChangeOrderGrid.SelectedItem is not ChangeOrderRow row)
            return;

        // Passing the row id opens the editor on that existing change order instead of a new one.
        var editor = new ChangeOrderEditorWindow(_jobNo, _customer, row.Id) { Owner = this };
        if (editor.ShowDialog() == true)
            LoadAll();
    }

    private void PrintChangeOrder_Click(object sender, RoutedEventArgs e)
    {
        if (ChangeOrderGrid.SelectedItem is not ChangeOrderRow row)
        {
            MessageBox.Show("Select a Change Order first.", "Change Order PDF", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Failures from printing are shown as a warning rather than propagating.
            ChangeOrderPrintService.Print(row.Id, this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Change Order PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ProgressBilling_Click(object sender, RoutedEventArgs e)
    {
        // Save first so the default percent matches the visible schedule board.
        SaveProject_Click(sender, e);
        if (!_lastSaveSucceeded)
            return;

        try
        {
            // Checked after the save, so a schedule saved just now counts.
            if (!ConstructionBillingService.HasSchedule(_jobNo))
            {
                MessageBox.Show("This job does not have a Schedule of Values yet.", "Progress Billing", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var progress = new ProgressBillingWindow(_jobNo, _customer) { Owner = this };
            if (progress.ShowDialog() != true)
                return;

            // A new invoice editor is filled with the generated progress lines and notes; the
            // window reloads only when the invoice dialog returns true.
            var invoice = new InvoiceEditorWindow("Invoice", null, null, null) { Owner = this };
            invoice.ApplyProgressBillingDraft(_customer, _jobNo, progress.GeneratedLines, progress.GeneratedNotes);
            if (invoice.ShowDialog() == true)
                LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Progress Billing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Profitability_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var window = new ConstructionProfitabilityWindow(_jobNo, _customer) { Owner = this };
            // The dialog result is not used and no reload follows.
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Job Profitability", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
