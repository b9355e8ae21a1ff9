/*
 * Records worked hours per employee and lists a date-range history. The constructor picks one of
 * two modes: generic hours or restaurant shifts. Restaurant mode is used only when the current
 * business profile name matches exactly. In restaurant mode each shift also carries a role plus
 * tip and service-charge amounts, and selecting a history row loads it into the form for updating.
 * _selectedShiftId ties selection, save and clear together. Compensation fields are shown only
 * with view permission and are editable only with edit permission.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class EmployeeHoursWindow : Window
{
    private readonly bool _restaurant;
    private readonly bool _canViewCompensation;
    private readonly bool _canEditCompensation;
    /// <summary>
    /// Holds the id of the restaurant shift currently loaded for editing. An empty string means the
    /// next save creates a new shift.
    /// </summary>
    private string _selectedShiftId = "";

    public EmployeeHoursWindow()
    {
        InitializeComponent();
        _restaurant = BusinessProfileService.Current == "Restaurant / Food Service";
        _canViewCompensation = PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "View"));
        _canEditCompensation = PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "Edit"));
        // The default history range is 14 days inclusive of today. For example, if today is the
        // 20th, the range is the 7th through the 20th.
        var today = DateTime.Today; WorkDate.SelectedDate = today; FromDate.SelectedDate = today.AddDays(-13); ToDate.SelectedDate = today;
        RestaurantShiftPanel.Visibility = _restaurant ? Visibility.Visible : Visibility.Collapsed;
        RestaurantGrid.Visibility = _restaurant ? Visibility.Visible : Visibility.Collapsed;
        GenericGrid.Visibility = _restaurant ? Visibility.Collapsed : Visibility.Visible;
        NewShiftButton.Visibility = DeleteShiftButton.Visibility = _restaurant ? Visibility.Visible : Visibility.Collapsed;
        if (_restaurant)
        {
            HeadingText.Text = "Restaurant Shifts, Roles & Tips";
            SubtitleText.Text = "Enter the role actually worked. IxvoLor snapshots that role's pay rate and keeps cash tips, employer-held card/pool tips, and service charges separate for Payroll.";
            SaveButton.Content = "SAVE SHIFT";
            var compensationVisibility = _canViewCompensation ? Visibility.Visible : Visibility.Collapsed;
            CashTipsPanel.Visibility = CardTipsPanel.Visibility = TipPoolInPanel.Visibility = TipPoolOutPanel.Visibility = ServiceChargePanel.Visibility = compensationVisibility;
            RestaurantRateColumn.Visibility = RestaurantBaseWagesColumn.Visibility = RestaurantCashTipsColumn.Visibility = RestaurantEmployerTipsColumn.Visibility = RestaurantServiceChargeColumn.Visibility = compensationVisibility;
            // Without edit permission these boxes are disabled, and Save_Click sends 0 for every
            // amount instead of parsing them.
            CashTipsBox.IsEnabled = CardTipsBox.IsEnabled = TipPoolInBox.IsEnabled = TipPoolOutBox.IsEnabled = ServiceChargePayBox.IsEnabled = _canEditCompensation;
        }
        // Data loading waits for Loaded. EmployeeBox_SelectionChanged ignores selection changes
        // raised before the window is loaded.
        Loaded += (_, _) => LoadAll();
    }

    private void LoadAll()
    {
        EmployeeBox.ItemsSource = EmployeeTimeEntryService.ActiveEmployees();
        EmployeeBox.SelectedIndex = EmployeeBox.Items.Count > 0 ? 0 : -1;
        // Roles are loaded explicitly here rather than relying on the selection change from the
        // previous line.
        LoadRestaurantRoles();
        RefreshHistory();
    }

    private void EmployeeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before loading are skipped, because LoadAll loads roles itself.
        if (!IsLoaded) return;
        LoadRestaurantRoles();
    }

    private void LoadRestaurantRoles()
    {
        if (!_restaurant) return;
        // With no employee selected, the role list is emptied, so a restaurant save then fails
        // with the role message.
        if (EmployeeBox.SelectedItem is not EmployeeTimeChoice employee) { RestaurantRoleBox.ItemsSource = null; return; }
        // Roles are fetched per employee, and the first one is preselected. A service failure
        // clears the list and shows a warning instead of propagating.
        try { var roles = RestaurantLaborService.ShiftRoles(employee.Id); RestaurantRoleBox.ItemsSource = roles; RestaurantRoleBox.SelectedIndex = roles.Count > 0 ? 0 : -1; }
        catch (Exception ex) { RestaurantRoleBox.ItemsSource = null; MessageBox.Show(ex.Message, "Restaurant Roles", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void RefreshHistory()
    {
        // If either date picker is empty, the grid keeps its previous contents.
        if (FromDate.SelectedDate is not DateTime from || ToDate.SelectedDate is not DateTime to) return;
        if (_restaurant) RestaurantGrid.ItemsSource = RestaurantLaborService.ListShifts(from, to);
        else GenericGrid.ItemsSource = EmployeeTimeEntryService.List(from, to);
    }

    private void Refresh_Click(object s, RoutedEventArgs e) => RefreshHistory();

    /// <summary>
    /// Empty or non-numeric text throws an InvalidOperationException carrying the field label.
    /// Save_Click catches it and shows the message.
    /// </summary>
    private static double Number(TextBox box, string label)
    {
        if (!double.TryParse(box.Text, out var value)) throw new InvalidOperationException($"Enter a valid {label}.");
        return value;
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        try
        {
            if (EmployeeBox.SelectedItem is not EmployeeTimeChoice employee) throw new InvalidOperationException("Select an employee.");
            if (WorkDate.SelectedDate is not DateTime date) throw new InvalidOperationException("Select a work date.");
            // Both hour values are parsed before the mode branch, so bad input is reported before
            // anything is saved.
            var regular = Number(RegularBox, "regular hours"); var overtime = Number(OvertimeBox, "overtime hours");
            if (_restaurant)
            {
                if (RestaurantRoleBox.SelectedItem is not RestaurantRoleChoice role) throw new InvalidOperationException("Add and select a restaurant role for this employee before saving the shift.");
                // An empty Id asks the service for a new shift; a non-empty Id refers to the
                // selected row. Tip amounts are parsed only when editable, so text in disabled
                // boxes cannot block a save.
                _selectedShiftId = RestaurantLaborService.SaveShift(new RestaurantShiftEdit
                {
                    Id = _selectedShiftId, EmployeeId = employee.Id, WorkDate = date, RoleId = role.Id,
                    RegularHours = regular, OvertimeHours = overtime, CashTips = _canEditCompensation ? Number(CashTipsBox, "cash tips") : 0,
                    CardTips = _canEditCompensation ? Number(CardTipsBox, "card tips") : 0, TipPoolIn = _canEditCompensation ? Number(TipPoolInBox, "tip pool in") : 0,
                    TipPoolOut = _canEditCompensation ? Number(TipPoolOutBox, "tip pool out") : 0, ServiceChargePay = _canEditCompensation ? Number(ServiceChargePayBox, "service charge pay") : 0,
                    Notes = NotesBox.Text
                });
                // This resets _selectedShiftId to empty, so the following save starts a new shift.
                ClearShiftEntry();
            }
            else
            {
                EmployeeTimeEntryService.Save(employee, date, regular, overtime, NotesBox.Text);
                // Generic mode keeps the selected employee and date, clearing only the entered
                // values.
                RegularBox.Text = "0"; OvertimeBox.Text = "0"; NotesBox.Text = "";
            }
            // Any validation or service exception jumps to the catch, so the history is not
            // refreshed and a message box is shown instead.
            RefreshHistory();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, _restaurant ? "Restaurant Shift" : "Employee Hours", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void RestaurantGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The guard returns on deselection, for example when ClearShiftEntry sets SelectedItem to
        // null.
        if (!_restaurant || RestaurantGrid.SelectedItem is not RestaurantShiftRow row) return;
        _selectedShiftId = row.Id;
        // If the row's employee is not in the active list, the current employee selection stays
        // unchanged.
        var employee = EmployeeBox.Items.OfType<EmployeeTimeChoice>().FirstOrDefault(x => x.Id == row.EmployeeId); if (employee != null) EmployeeBox.SelectedItem = employee;
        // "0.##" drops trailing zeros: 7.5 shows as "7.5" and 8 shows as "8".
        WorkDate.SelectedDate = row.WorkDate; RegularBox.Text = row.RegularHours.ToString("0.##"); OvertimeBox.Text = row.OvertimeHours.ToString("0.##"); NotesBox.Text = row.Notes;
        // Roles must be reloaded for the row's employee before the role lookup below. If the row's
        // role is not found, the first role stays selected.
        LoadRestaurantRoles();
        var role = RestaurantRoleBox.Items.OfType<RestaurantRoleChoice>().FirstOrDefault(x => x.Id == row.RoleId); if (role != null) RestaurantRoleBox.SelectedItem = role;
        // Tip fields are filled even when they are hidden by missing view permission.
        CashTipsBox.Text = row.CashTips.ToString("0.00"); CardTipsBox.Text = row.CardTips.ToString("0.00"); TipPoolInBox.Text = row.TipPoolIn.ToString("0.00");
        TipPoolOutBox.Text = row.TipPoolOut.ToString("0.00"); ServiceChargePayBox.Text = row.ServiceChargePay.ToString("0.00");
        SaveButton.Content = "UPDATE SHIFT";
    }

    private void NewShift_Click(object sender, RoutedEventArgs e) => ClearShiftEntry();

    private void DeleteShift_Click(object sender, RoutedEventArgs e)
    {
        if (RestaurantGrid.SelectedItem is not RestaurantShiftRow row) return;
        // Only a Yes answer proceeds to deletion.
        if (MessageBox.Show($"Delete {row.EmployeeName}'s {row.RoleName} shift for {row.WorkDate:d}?", "Delete Restaurant Shift", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { RestaurantLaborService.DeleteShift(row.Id); ClearShiftEntry(); RefreshHistory(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Restaurant Shift", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void ClearShiftEntry()
    {
        _selectedShiftId = ""; WorkDate.SelectedDate = DateTime.Today; RegularBox.Text = "0"; OvertimeBox.Text = "0";
        CashTipsBox.Text = CardTipsBox.Text = TipPoolInBox.Text = TipPoolOutBox.Text = ServiceChargePayBox.Text = "0.00"; NotesBox.Text = "";
        // Clearing the grid selection raises RestaurantGrid_SelectionChanged, which returns early.
        // Reloading roles preselects the first role again.
        SaveButton.Content = _restaurant ? "SAVE SHIFT" : "SAVE HOURS"; RestaurantGrid.SelectedItem = null; LoadRestaurantRoles();
    }
}
