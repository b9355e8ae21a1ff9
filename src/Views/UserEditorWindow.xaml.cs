/*
 * A modal dialog that creates a new user when constructed without one, or edits the given user
 * otherwise. The constructor fills the role list and, in edit mode, prefills the fields and ticks
 * the A/P and A/R duty boxes from either the primary role or the stored functional roles.
 * RoleBox_SelectionChanged keeps those boxes consistent with the chosen primary role. Save_Click
 * collects the extra duties and hands everything to UserSecurityService.CreateUser or UpdateUser.
 * Any exception it throws is shown as a warning and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;
using IxvoLor.App.Views;

namespace IxvoLor.App.Views;

public partial class UserEditorWindow : Window
{
    /// <summary>
    /// Null means create mode. It is set once in the constructor, and Save_Click uses it to choose
    /// between CreateUser and UpdateUser.
    /// </summary>
    private readonly IxvoLorUser? _user;

    public UserEditorWindow(IxvoLorUser? user = null)
    {
        _user = user;
        InitializeComponent();
        RoleBox.ItemsSource = UserSecurityService.Roles;
        // New users default to "Standard User" when no user is supplied.
        RoleBox.SelectedItem = user?.Role ?? "Standard User";

        if (user is not null)
        {
            var functionalRoles = UserSecurityService.GetFunctionalRoles(user.Id);
            // A box is ticked if the primary role is that clerk role or the stored functional
            // roles contain it, ignoring case. For example, role "A/P Clerk" with no stored duties
            // still ticks the A/P box.
            AccountsPayableFunctionBox.IsChecked = user.Role == "A/P Clerk"
                || functionalRoles.Contains("A/P Clerk", System.StringComparer.OrdinalIgnoreCase);
            AccountsReceivableFunctionBox.IsChecked = user.Role == "A/R Clerk"
                || functionalRoles.Contains("A/R Clerk", System.StringComparer.OrdinalIgnoreCase);
            HeadingText.Text = "Edit User";
            UsernameBox.Text = user.Username;
            // The username is fixed after creation, and UpdateUser is never given it.
            UsernameBox.IsReadOnly = true;
            DisplayNameBox.Text = user.DisplayName;
            ActiveBox.IsChecked = user.IsActive;
            PasswordLabel.Text = "Reset Password (optional)";
            PasswordHelp.Text = "Leave both password fields blank to keep the current password. Enter a new password to reset it.";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedRole = RoleBox.SelectedItem?.ToString() ?? "Standard User";
            var functionalRoles = new List<string>();
            // A duty equal to the primary role is left out, so only duties beyond the role are
            // sent. An "A/P Clerk" with both boxes ticked sends just ["A/R Clerk"].
            if (AccountsPayableFunctionBox.IsChecked == true && selectedRole != "A/P Clerk")
            {
                functionalRoles.Add("A/P Clerk");
            }

            if (AccountsReceivableFunctionBox.IsChecked == true && selectedRole != "A/R Clerk")
            {
                functionalRoles.Add("A/R Clerk");
            }

            if (_user is null)
            {
                UserSecurityService.CreateUser(
                    UsernameBox.Text,
                    DisplayNameBox.Text,
                    PasswordBox.Password,
                    ConfirmPasswordBox.Password,
                    selectedRole,
                    ActiveBox.IsChecked == true,
                    functionalRoles);
            }
            else
            {
                UserSecurityService.UpdateUser(
                    _user.Id,
                    DisplayNameBox.Text,
                    selectedRole,
                    ActiveBox.IsChecked == true,
                    PasswordBox.Password,
                    ConfirmPasswordBox.Password,
                    functionalRoles);
            }

            // This is reached only when the service call did not throw. Setting DialogResult
            // closes the dialog and makes ShowDialog return true, so the caller reloads its list.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor User", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RoleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var role = RoleBox.SelectedItem?.ToString() ?? "Standard User";
        if (role == "Administrator")
        {
            AccountsPayableFunctionBox.IsChecked = false;
            AccountsReceivableFunctionBox.IsChecked = false;
            AccountsPayableFunctionBox.IsEnabled = false;
            AccountsReceivableFunctionBox.IsEnabled = false;
        }
        else
        {
            // These checks tick a box but never untick it. After switching away from "A/P Clerk",
            // the A/P box stays ticked but becomes editable again.
            if (role == "A/P Clerk")
            {
                AccountsPayableFunctionBox.IsChecked = true;
            }

            if (role == "A/R Clerk")
            {
                AccountsReceivableFunctionBox.IsChecked = true;
            }

            // This locks the box matching the primary clerk role so it cannot be unticked while
            // that role is selected.
            AccountsPayableFunctionBox.IsEnabled = role != "A/P Clerk";
            AccountsReceivableFunctionBox.IsEnabled = role != "A/R Clerk";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
