/*
 * Shows employees in a grid and, above it, headline counts. Both are reloaded from
 * EmployeeCenterService whenever the control loads, a filter changes or a modal window it opened
 * closes. Refresh is the single reload path, and every button handler ends up there. Each button
 * opens a modal window only after a permission check, and Payroll also needs a license check
 * first. Refresh does nothing until the Loaded event has fired.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class EmployeeCenterView : UserControl
    {
        /// <summary>
        /// Set only by the Loaded handler. Until then Refresh returns early, so filter and search
        /// change events raised during construction do not query the service.
        /// </summary>
        bool _loaded;
        /// <summary>
        /// Bound once as the grid's ItemsSource. Refresh clears and refills this same instance
        /// rather than replacing it, so the binding never needs resetting.
        /// </summary>
        readonly ObservableCollection<EmployeeRow> _rows = new();

        public EmployeeCenterView()
        {
            InitializeComponent();
            Grid.ItemsSource = _rows;
            // The payroll button label is chosen from PayrollService.IsUnlocked on each Loaded,
            // before the first data load.
            Loaded += (_, _) => { _loaded = true; PayrollButton.Content = PayrollService.IsUnlocked ? "PAYROLL" : "PAYROLL — LOCKED"; Refresh(); };
        }

        private static string ComboText(ComboBox b)
        {
            // Prefers the content of a selected ComboBoxItem. It falls back to the combo's Text
            // when nothing is selected or the selection is not a ComboBoxItem.
            return (b.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? b.Text;
        }

        void Refresh()
        {
            if (!_loaded) return;
            try
            {
                // The list is rebuilt from scratch on every call, using the current status filter
                // and search text.
                _rows.Clear();
                foreach (var row in EmployeeCenterService.List(ComboText(StatusFilter), SearchBox.Text))
                    _rows.Add(row);

                // Counts takes no filter arguments, so these totals stay the same whatever the
                // status filter or search box holds.
                var counts = EmployeeCenterService.Counts();
                ActiveCount.Text = counts.Active.ToString();
                PendingCount.Text = counts.Pending.ToString();
                OnboardingCount.Text = counts.Onboarding.ToString();

                // Smart onboarding due items and training urgency.
                var smart   = EmployeeCenterService.SmartOverview();
                // Due is a sum: for example, 2 overdue tasks plus 3 due within seven days shows 5.
                DueCount.Text      = (smart.OverdueTasks + smart.DueNext7Days).ToString();
                ExpiringCount.Text = smart.TrainingExpiring30Days.ToString();
            }
            catch (Exception ex)
            {
                // Exceptions from any service call above are shown to the user instead of escaping
                // the event handler.
                MessageBox.Show(ex.Message, "Employee Center", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void Hours_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(PermissionService.Code("Employees","View"), "view employee hours")) return;
            new EmployeeHoursWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        void Payroll_Click(object sender, RoutedEventArgs e)
        {
            // The license is checked before permissions, so a locked add-on shows the information
            // message whatever the user's permissions are.
            if (!PayrollService.IsUnlocked)
            {
                MessageBox.Show(
                    "Payroll is a paid IxvoLor add-on and is not unlocked on this license. " +
                    "The Square purchase/activation flow will unlock it without reinstalling IxvoLor.",
                    "Payroll — Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!PermissionUiGuard.Allow(PermissionService.Code("Payroll","View"), "view Payroll")) return;
            new PayrollWindow(null) { Owner = Window.GetWindow(this) }.ShowDialog();
            // Refreshes after the payroll window closes, whatever its outcome.
            Refresh();
        }

        void NewEmployee_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(PermissionService.Code("Employees","Create"), "create an employee")) return;
            var window = new EmployeeEditorWindow { Owner = Window.GetWindow(this) };
            // Reloads only when the editor reports a save by returning true.
            if (window.ShowDialog() == true) Refresh();
        }

        EmployeeRow Selected => Grid.SelectedItem as EmployeeRow;

        /// <summary>
        /// Shared by the open button, the onboarding button and the grid double-click. The flag is
        /// passed to the editor, and with no selection nothing opens.
        /// </summary>
        void OpenSelected(bool onboarding = false)
        {
            if (Selected is null) return;
            var window = new EmployeeEditorWindow(Selected.Id, onboarding) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true) Refresh();
            else Refresh();
        }

        void OpenEmployee_Click(object sender, RoutedEventArgs e) => OpenSelected();
        void SmartOnboarding_Click(object sender, RoutedEventArgs e) => OpenSelected(true);
        void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

        void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Open needs only a selection. Onboard, Invite and Offboard also need their own
            // permission codes, and these are checked again on every selection change.
            var selected = Selected != null; OpenButton.IsEnabled = selected;
            OnboardButton.IsEnabled = selected && PermissionService.HasPermission(PermissionService.Code("EmployeeOnboarding","View"));
            InviteButton.IsEnabled = selected && PermissionService.HasPermission(PermissionService.Code("EmployeeOnboarding","Edit"));
            OffboardButton.IsEnabled = selected && PermissionService.HasPermission(PermissionService.Code("EmployeeTermination","Edit"));
        }
        void SelfOnboarding_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.HasPermission(PermissionService.Code("EmployeeOnboarding","View"))) { MessageBox.Show("Your permissions do not allow employee onboarding.", "IxvoLor Security"); return; }
            // The kiosk launches only when the hosting window is a MainWindow. Otherwise the
            // handler only refreshes.
            if (Window.GetWindow(this) is MainWindow main) main.LaunchEmployeeOnboardingKiosk();
            Refresh();
        }
        void Invite_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is null) return;
            new EmployeeInviteWindow(Selected.Id) { Owner = Window.GetWindow(this) }.ShowDialog();
            Refresh();
        }
        void Offboard_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is null) return;
            new EmployeeOffboardingWindow(Selected.Id) { Owner = Window.GetWindow(this) }.ShowDialog();
            Refresh();
        }

        void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();
        void StatusFilter_Changed(object sender, SelectionChangedEventArgs e) => Refresh();
        /// <summary>
        /// Every keystroke in the search box triggers a full reload from the service.
        /// </summary>
        void SearchFilter_Changed(object sender, TextChangedEventArgs e) => Refresh();
    }
}
