/*
 * Shows the administrator screen listing users of the active company, plus the named-user count
 * and the auto-lock setting. It opens the user editor, permissions and change-password dialogs as
 * child windows. The constructor throws UnauthorizedAccessException when
 * PermissionService.CanManageUsers is false, so whoever creates the window must handle that
 * exception. LoadUsers re-reads the grid, the auto-lock value and the usage text from
 * UserSecurityService. It runs after any dialog that may have changed data, and on Refresh.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class UserManagementWindow : Window
{
    public UserManagementWindow()
    {
        InitializeComponent();
        // Throwing from the constructor means the window is never shown and the exception reaches
        // the code that tried to open it.
        if (!PermissionService.CanManageUsers)
        {
            throw new UnauthorizedAccessException("Administrator access is required for Users & Permissions.");
        }

        LoadUsers();
    }

    private void LoadUsers()
    {
        UsersGrid.ItemsSource = UserSecurityService.GetUsersForCompany(CompanyManagerService.ActiveCompanyId);
        AutoLockBox.Text = UserSecurityService.AutoLockMinutes.ToString();
        var activeCount = UserSecurityService.ActiveNamedUserCount();
        var limit = UserSecurityService.NamedUserLimit;
        // A limit of int.MaxValue is displayed as unlimited. Otherwise the text reads like "Active
        // named users: 3 of 5".
        NamedUserUsageText.Text = limit == int.MaxValue
            ? $"Active named users: {activeCount} • Owner license: unlimited"
            : $"Active named users: {activeCount} of {limit}";
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var window = new UserEditorWindow { Owner = this };
        // The list is reloaded only when the editor reports a successful save through
        // DialogResult.
        if (window.ShowDialog() == true)
        {
            LoadUsers();
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not IxvoLorUser user)
        {
            MessageBox.Show("Select a user first.", "Users & Permissions");
            return;
        }

        var window = new UserEditorWindow(user) { Owner = this };
        if (window.ShowDialog() == true)
        {
            LoadUsers();
        }
    }

    private void Permissions_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not IxvoLorUser user)
        {
            MessageBox.Show("Select a user first.", "Users & Permissions");
            return;
        }

        var window = new UserPermissionsWindow(user) { Owner = this };
        // The permissions dialog's result is not checked, so the list reloads every time it
        // closes.
        window.ShowDialog();
        LoadUsers();
    }

    private void ChangeMyPassword_Click(object sender, RoutedEventArgs e)
    {
        var window = new ChangePasswordWindow { Owner = this };
        window.ShowDialog();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadUsers();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SaveAutoLock_Click(object sender, RoutedEventArgs e)
    {
        // Only whether the text parses as an integer is checked here. The prompt presents 0 as
        // turning automatic locking off.
        if (!int.TryParse(AutoLockBox.Text, out var minutes))
        {
            MessageBox.Show("Enter the number of minutes, or 0 to turn automatic locking off.", "Security Setting");
            return;
        }

        try
        {
            // Any rejection from the setter arrives as an exception and is shown as a warning
            // below.
            UserSecurityService.AutoLockMinutes = minutes;
            MessageBox.Show("Security setting saved.", "IxvoLor Security");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
