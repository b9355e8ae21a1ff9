/*
 * A WPF dialog that builds the labor cost of one construction estimate line from rows of worker or
 * role, hourly rate and hours. The constructor seeds the grid in one of three ways: from clones of
 * the line's saved labor details, from its existing lump labor cost, or with a blank row when no
 * employee choices could be loaded. Row property changes, cell edits, burden focus loss and adding
 * or removing rows all run Recalculate, which refreshes the hours, duration and total labels.
 * Apply checks the input, hands the rows and burden to the estimate line, and closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class LaborCostBuilderWindow : Window
{
    private readonly ObservableCollection<LaborCostDetailRow> _rows = new();
    private readonly List<EmployeeLaborChoice> _employeeChoices = new();
    /// <summary>
    /// The line is written to only in Apply_Click, so cancelling leaves it untouched.
    /// </summary>
    private readonly ConstructionEstimateLineRow _estimateLine;

    public LaborCostBuilderWindow(ConstructionEstimateLineRow estimateLine)
    {
        InitializeComponent();
        _estimateLine = estimateLine;
        LineText.Text = $"{estimateLine.Category} → {estimateLine.WorkType} → {estimateLine.ItemName}   •   Estimate quantity {estimateLine.Quantity:0.###} {estimateLine.Unit}";
        LaborGrid.ItemsSource = _rows;
        BurdenBox.Text = estimateLine.LaborBurdenPercent.ToString("0.##", CultureInfo.CurrentCulture);
        LoadEmployeeChoices();

        if (estimateLine.LaborDetails.Count > 0)
        {
            // Clones keep grid edits away from the line's saved details until Apply passes the
            // rows back.
            foreach (var detail in estimateLine.LaborDetails) AddRow(detail.Clone());
        }
        else if (estimateLine.LaborCost > 0)
        {
            // Carries an existing lump labor cost forward as the rate on a single regular hour.
            AddRow(new LaborCostDetailRow
            {
                EmployeeOrRole = "Existing labor allowance",
                HourlyRate = estimateLine.LaborCost,
                RegularHours = 1,
                OvertimeMultiplier = 1.5
            });
        }
        else if (_employeeChoices.Count == 0)
        {
            // A blank starter row is added only when there is neither saved labor nor an employee
            // to pick from.
            AddRow(new LaborCostDetailRow { EmployeeOrRole = "Employee 1", OvertimeMultiplier = 1.5 });
        }

        Recalculate();
    }

    private void LoadEmployeeChoices()
    {
        _employeeChoices.Clear();
        var employeeView = PermissionService.Code("Employees", "View");
        var compensationView = PermissionService.Code("EmployeeCompensation", "View");
        // Both view permissions are required; without either one, the picker is disabled and the
        // choice list stays empty.
        if (!PermissionService.HasPermission(employeeView) || !PermissionService.HasPermission(compensationView))
        {
            EmployeeSetupBox.IsEnabled = false;
            EmployeeSetupStatusText.Text = "Employee rates require Employee Center and Employee Compensation view permission. Manual labor roles remain available below.";
            return;
        }

        foreach (var listed in EmployeeCenterService.List("Current", ""))
        {
            var detail = EmployeeCenterService.Get(listed.Id);
            if (detail == null || detail.CurrentRate <= 0) continue;
            // A salary is divided by 52 weeks of standard hours, e.g. 62,500 / (52 × 40) = 30.048
            // per hour. Zero standard hours yields 0, and that employee is skipped on the next
            // line.
            var hourly = detail.PayType.Equals("Salary", StringComparison.OrdinalIgnoreCase)
                ? detail.StandardHoursPerWeek > 0 ? detail.CurrentRate / (52 * detail.StandardHoursPerWeek) : 0
                : detail.CurrentRate;
            if (hourly <= 0) continue;
            var title = string.IsNullOrWhiteSpace(detail.JobTitle) ? "Employee" : detail.JobTitle;
            // The rate is rounded to cents away from zero, so 30.048 is stored as 30.05.
            _employeeChoices.Add(new EmployeeLaborChoice(
                detail.Id,
                $"{listed.DisplayName} — {title}",
                Math.Round(hourly, 2, MidpointRounding.AwayFromZero)));
        }

        EmployeeSetupBox.ItemsSource = _employeeChoices;
        if (_employeeChoices.Count > 0)
        {
            EmployeeSetupBox.SelectedIndex = 0;
            EmployeeSetupStatusText.Text = "Rate is copied into the estimate as a snapshot; future pay-rate changes will not rewrite this estimate.";
        }
        else
        {
            EmployeeSetupBox.IsEnabled = false;
            EmployeeSetupStatusText.Text = "No current employees with a usable pay rate were found. Manual labor roles remain available below.";
        }
    }

    private void EmployeeSetupBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run before the rate label exists, so it exits while that field is null.
        if (SetupRateText is null) return;
        SetupRateText.Text = EmployeeSetupBox.SelectedItem is EmployeeLaborChoice choice
            ? $"{choice.HourlyRate:C2}/hr"
            : "$0.00/hr";
    }

    private void AddFromSetup_Click(object sender, RoutedEventArgs e)
    {
        if (EmployeeSetupBox.SelectedItem is not EmployeeLaborChoice choice)
        {
            MessageBox.Show("Select an Employee Center worker with a saved rate, or use ADD EMPLOYEE for a manual role.", "Labor Cost Builder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Both hour boxes are parsed first. Non-numeric or negative text throws before any row is
        // created.
        var hours = Number(SetupRegularHoursBox, "Estimated Hours");
        var overtimeHours = Number(SetupOvertimeHoursBox, "Estimated OT Hours");
        var row = new LaborCostDetailRow
        {
            SourceEmployeeId = choice.EmployeeId,
            EmployeeOrRole = choice.Display,
            HourlyRate = choice.HourlyRate,
            RegularHours = hours,
            OvertimeHours = overtimeHours,
            OvertimeMultiplier = 1.5
        };
        AddRow(row);
        LaborGrid.SelectedItem = row;
        LaborGrid.ScrollIntoView(row);
        Recalculate();
    }

    private void AddRow(LaborCostDetailRow row)
    {
        // Each row recalculates the totals whenever any of its properties changes.
        row.PropertyChanged += (_, _) => Recalculate();
        _rows.Add(row);
    }

    private void AddEmployee_Click(object sender, RoutedEventArgs e)
    {
        var row = new LaborCostDetailRow { EmployeeOrRole = $"Employee {_rows.Count + 1}", OvertimeMultiplier = 1.5 };
        AddRow(row);
        LaborGrid.SelectedItem = row;
        LaborGrid.ScrollIntoView(row);
        Recalculate();
    }

    private void RemoveEmployee_Click(object sender, RoutedEventArgs e)
    {
        // The grid always keeps at least one row, so removing the last remaining row is ignored.
        if (LaborGrid.SelectedItem is LaborCostDetailRow row && _rows.Count > 1) _rows.Remove(row);
        Recalculate();
    }

    /// <summary>
    /// The edited value is not yet pushed into the row when this event fires, so recalculation is
    /// queued to run afterwards.
    /// </summary>
    private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(Recalculate);

    private void BurdenBox_LostFocus(object sender, RoutedEventArgs e) => Recalculate();

    private void Recalculate()
    {
        // Pending cell and row edits are committed first, so the totals include a value that is
        // still being typed.
        LaborGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
        LaborGrid?.CommitEdit(DataGridEditingUnit.Row, true);
        var laborHours = _rows.Sum(x => x.TotalHours);
        // Duration is the largest single row total rather than the sum; rows of 8 and 12 hours
        // give 20 labor hours but a 12 hrs duration.
        var duration = _rows.Count == 0 ? 0 : _rows.Max(x => x.TotalHours);
        var wages = _rows.Sum(x => x.TotalWages);
        // Text that does not parse, or a negative value, counts as 0 here. Wages of 1,000 with a
        // burden of 25 give a total of 1,250.
        var burden = TryNumber(BurdenBox?.Text);
        var total = wages * (1 + burden / 100d);
        if (LaborHoursText != null) LaborHoursText.Text = laborHours.ToString("0.##");
        if (DurationText != null) DurationText.Text = $"{duration:0.##} hrs";
        if (TotalText != null) TotalText.Text = total.ToString("C2");
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        Recalculate();
        // Unlike the display path, Apply parses the burden strictly, so invalid text throws
        // instead of counting as 0.
        var burden = Number(BurdenBox, "Payroll Burden %");
        if (_rows.Count == 0)
        {
            MessageBox.Show("Add at least one employee or labor role.", "Labor Cost Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Grid edits can still leave negative values in rows, so they are rejected before anything
        // is applied.
        if (_rows.Any(x => x.HourlyRate < 0 || x.RegularHours < 0 || x.OvertimeHours < 0 || x.OvertimeMultiplier < 0))
        {
            MessageBox.Show("Labor rates, hours, and overtime multiplier cannot be negative.", "Labor Cost Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _estimateLine.ApplyLaborDetails(_rows, burden);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static double Number(TextBox box, string label)
    {
        // The current culture is tried first, then the invariant culture with thousands
        // separators. For example, "1,234.5" fails under a comma-decimal culture but parses as
        // 1234.5 in the fallback.
        var raw = (box.Text ?? "").Trim();
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            && !double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            throw new InvalidOperationException(label + " must be a number.");
        if (value < 0) throw new InvalidOperationException(label + " cannot be negative.");
        return value;
    }

    /// <summary>
    /// Uses the same parse order as Number but never throws: failures return 0 and negative values
    /// are raised to 0.
    /// </summary>
    private static double TryNumber(string? raw)
        => double.TryParse((raw ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
           || double.TryParse((raw ?? "").Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)
              ? Math.Max(0, value) : 0;

    /// <summary>
    /// Holds the employee's computed hourly rate at load time, and that rate is copied into each
    /// row created from it.
    /// </summary>
    private sealed record EmployeeLaborChoice(string EmployeeId, string Display, double HourlyRate);
}
