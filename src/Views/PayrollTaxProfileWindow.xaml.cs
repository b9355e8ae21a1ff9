/*
 * Edits the federal and state withholding inputs stored for one employee. On load the employee box
 * is filled with the active employees and the first is selected; Employee_Changed reads that
 * employee's profile through EmployeeTaxProfileService.Get and copies it into the fields, matching
 * the two status combo boxes by their displayed text. Save_Click checks every field, builds a new
 * EmployeeTaxProfile from the whole form and hands it to EmployeeTaxProfileService.Save, so every
 * field is written back each time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class PayrollTaxProfileWindow : Window
{
    public PayrollTaxProfileWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            EmployeeBox.ItemsSource = EmployeeTimeEntryService.ActiveEmployees();
            // With no active employees nothing is selected, and Save then stops with "Select an
            // employee."
            if (EmployeeBox.Items.Count > 0) EmployeeBox.SelectedIndex = 0;
        };
    }

    /// <summary>
    /// Parses with the current culture and rejects text that will not parse as well as negatives;
    /// zero is allowed, so "0" passes and "-5" throws with the field's label in the message.
    /// </summary>
    private static double Number(TextBox box, string label)
    {
        if (!double.TryParse(box.Text, out var value) || value < 0) throw new InvalidOperationException("Enter a valid " + label + " amount.");
        return value;
    }

    private void Employee_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null or unexpected selection is ignored, leaving whatever the fields already show.
        if (EmployeeBox.SelectedItem is not EmployeeTimeChoice employee) return;
        try
        {
            var profile = EmployeeTaxProfileService.Get(employee.Id);
            SelectFederal(profile.FederalFilingStatus);
            MultipleJobs.IsChecked = profile.FederalMultipleJobs;
            // Money values are shown with two decimals, so 2000 appears as "2000.00".
            DependentsCredit.Text = profile.FederalDependentsCredit.ToString("0.00");
            OtherIncome.Text = profile.FederalOtherIncome.ToString("0.00");
            FederalDeductions.Text = profile.FederalDeductions.ToString("0.00");
            FederalExtra.Text = profile.FederalExtraWithholding.ToString("0.00");
            PriorYtdWages.Text = profile.PriorYtdTaxableWages.ToString("0.00");
            WorkState.Text = profile.WorkState;
            SelectState(profile.StateFilingStatus);
            // Allowance counts are whole numbers and are shown without decimals, matching the
            // integer parsing in Save.
            StateAllowances.Text = profile.StateAllowances.ToString();
            StateEstimatedAllowances.Text = profile.StateEstimatedDeductionAllowances.ToString();
            StateExtra.Text = profile.StateExtraWithholding.ToString("0.00");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll Tax Profile", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Finds the first item whose text matches the stored value ignoring case; items that are not
    /// ComboBoxItem are skipped, and an unknown or empty stored value falls back to the first item.
    /// </summary>
    private void SelectState(string value)
    {
        foreach (var item in StateStatus.Items.OfType<ComboBoxItem>())
            if (string.Equals((item.Content?.ToString()), value, StringComparison.OrdinalIgnoreCase))
            {
                StateStatus.SelectedItem = item;
                return;
            }

        StateStatus.SelectedIndex = 0;
    }

    private void SelectFederal(string value)
    {
        foreach (var item in FederalStatus.Items.OfType<ComboBoxItem>())
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                FederalStatus.SelectedItem = item;
                return;
            }

        FederalStatus.SelectedIndex = 0;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (EmployeeBox.SelectedItem is not EmployeeTimeChoice employee)
                throw new InvalidOperationException("Select an employee.");

            // The two allowance counts are checked first; the first field that fails stops the
            // save with its own message.
            if (!int.TryParse(StateAllowances.Text, out var stateAllowances) || stateAllowances < 0)
                throw new InvalidOperationException("Enter valid state allowances.");
            if (!int.TryParse(StateEstimatedAllowances.Text, out var estimatedAllowances) || estimatedAllowances < 0)
                throw new InvalidOperationException("Enter valid estimated-deduction allowances.");

            // The Number calls run in the order written, so any bad money field throws before Save
            // is reached and nothing is stored; the work state is trimmed and upper-cased, so " ca
            // " is saved as "CA".
            EmployeeTaxProfileService.Save(new EmployeeTaxProfile
            {
                EmployeeId = employee.Id,
                FederalFilingStatus = (FederalStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Single or Married filing separately",
                FederalMultipleJobs = MultipleJobs.IsChecked == true,
                FederalDependentsCredit = Number(DependentsCredit, "dependents credit"),
                FederalOtherIncome = Number(OtherIncome, "other income"),
                FederalDeductions = Number(FederalDeductions, "deductions"),
                FederalExtraWithholding = Number(FederalExtra, "extra federal withholding"),
                PriorYtdTaxableWages = Number(PriorYtdWages, "prior YTD taxable wages"),
                WorkState = WorkState.Text.Trim().ToUpperInvariant(),
                StateFilingStatus = (StateStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Single",
                StateAllowances = stateAllowances,
                StateEstimatedDeductionAllowances = estimatedAllowances,
                StateExtraWithholding = Number(StateExtra, "extra state withholding")
            });

            // Saving keeps the window open so another employee can be picked and edited.
            MessageBox.Show("Tax profile saved.", "Payroll Tax Profile", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll Tax Profile", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
