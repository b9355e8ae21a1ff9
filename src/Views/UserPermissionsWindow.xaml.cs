/*
 * Edits one user's permissions company by company. Two grids bind to observable collections: one
 * PermissionMatrixRow per permission area with six action flags, and one MobilePermissionRow per
 * mobile permission code. LoadSelectedCompany fills both grids from
 * PermissionService.EffectivePermissions for the chosen company. LoadRoleDefaults_Click refills
 * them from role defaults without saving. Save_Click flattens the rows into a single
 * case-insensitive code-to-bool dictionary built with PermissionService.Code and writes it, with
 * the company-access flag, through UserSecurityService.SaveCompanyPermissions. For Administrators
 * the window is read-only and saving is disabled.
 */
using IxvoLor.App.Data.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

/// <summary>
/// Represents one grid row per permission area. AreaKey feeds PermissionService.Code, and the
/// settable flags receive the grid's checkbox edits.
/// </summary>
public sealed class PermissionMatrixRow
{
    public string AreaKey { get; init; } = "";
    public string AreaName { get; init; } = "";
    public bool View { get; set; }
    public bool Create { get; set; }
    public bool Edit { get; set; }
    public bool Post { get; set; }
    public bool VoidReverse { get; set; }
    public bool Adjust { get; set; }

    /// <summary>
    /// Expands the row into exactly six code/value pairs, so unchecked actions are saved as
    /// explicit false rather than omitted.
    /// </summary>
    public IReadOnlyDictionary<string, bool> ToPermissions()
    {
        return new Dictionary<string, bool>
        {
            [PermissionService.Code(AreaKey, "View")] = View,
            [PermissionService.Code(AreaKey, "Create")] = Create,
            [PermissionService.Code(AreaKey, "Edit")] = Edit,
            [PermissionService.Code(AreaKey, "Post")] = Post,
            [PermissionService.Code(AreaKey, "VoidReverse")] = VoidReverse,
            [PermissionService.Code(AreaKey, "Adjust")] = Adjust
        };
    }
}

public sealed class MobilePermissionRow
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// This is the only mutable member. Grid edits land here and Save_Click reads it.
    /// </summary>
    public bool Allowed { get; set; }
}

public partial class UserPermissionsWindow : Window
{
    private readonly IxvoLorUser _user;
    /// <summary>
    /// The grids are bound to these collections once. Reloads clear and refill them in place, so
    /// the bindings stay valid.
    /// </summary>
    private readonly ObservableCollection<PermissionMatrixRow> _rows = new();
    private readonly ObservableCollection<MobilePermissionRow> _mobileRows = new();
    /// <summary>
    /// True while LoadSelectedCompany runs, so Save_Click does nothing during a reload.
    /// </summary>
    private bool _loading;

    public UserPermissionsWindow(IxvoLorUser user)
    {
        _user = user;
        InitializeComponent();
        if (!PermissionService.CanManagePermissions)
        {
            throw new UnauthorizedAccessException("Administrator access is required to manage user permissions.");
        }

        HeadingText.Text = "Permissions — " + user.Username;
        RoleText.Text = "Role template: " + user.Role;
        PermissionGrid.ItemsSource = _rows;
        MobilePermissionGrid.ItemsSource = _mobileRows;
        CompanyBox.ItemsSource = CompanyManagerService.Companies.ToList();
        // Prefers the active company, then the first registered one. If none exist, this is null
        // and LoadSelectedCompany returns without loading.
        CompanyBox.SelectedItem = CompanyManagerService.Companies.FirstOrDefault(x => x.Id == CompanyManagerService.ActiveCompanyId)
            ?? CompanyManagerService.Companies.FirstOrDefault();

        // The grids still show effective permissions, but access, editing and saving are locked
        // for Administrators.
        if (user.Role == "Administrator")
        {
            CompanyAccessBox.IsChecked = true;
            CompanyAccessBox.IsEnabled = false;
            PermissionGrid.IsReadOnly = true;
            MobilePermissionGrid.IsReadOnly = true;
            SaveButton.IsEnabled = false;
            StatusText.Text = "Administrator always has full access to every company and all system-security functions.";
        }

        // An explicit first load is needed because the selection change raised by setting
        // SelectedItem above happens before the window is loaded and is skipped.
        LoadSelectedCompany();
    }

    private CompanyRegistryItem? SelectedCompany => CompanyBox.SelectedItem as CompanyRegistryItem;

    private void CompanyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            LoadSelectedCompany();
        }
    }

    private void LoadSelectedCompany()
    {
        if (SelectedCompany is null)
        {
            return;
        }

        _loading = true;
        try
        {
            // Administrators always show company access, whatever is stored for them.
            CompanyAccessBox.IsChecked = _user.Role == "Administrator"
                || UserSecurityService.UserCanAccessCompany(_user.Id, SelectedCompany.Id);

            var values = PermissionService.EffectivePermissions(_user, SelectedCompany.Id);
            LoadRows(values);
            var mobileSupported = MobileSyncService.IsCompanyMobileProfileSupported(SelectedCompany);
            MobilePermissionsTab.Visibility = mobileSupported ? Visibility.Visible : Visibility.Collapsed;
            // For a company without mobile support, the tab is hidden and every mobile row loads
            // as false from an empty dictionary. Save_Click then writes false for each mobile
            // code.
            LoadMobileRows(mobileSupported ? values : new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase));
            if (_user.Role != "Administrator")
            {
                StatusText.Text = $"Editing {_user.Username} for {SelectedCompany.Name}. Unchecked company access blocks the entire company even if individual boxes are checked.";
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// A code missing from the dictionary reads as false, through the TryGetValue-and-value
    /// pattern.
    /// </summary>
    private void LoadRows(IReadOnlyDictionary<string, bool> values)
    {
        _rows.Clear();
        foreach (var area in PermissionService.PermissionAreas)
        {
            _rows.Add(new PermissionMatrixRow
            {
                AreaKey = area.Key,
                AreaName = area.DisplayName,
                View = values.TryGetValue(PermissionService.Code(area.Key, "View"), out var view) && view,
                Create = values.TryGetValue(PermissionService.Code(area.Key, "Create"), out var create) && create,
                Edit = values.TryGetValue(PermissionService.Code(area.Key, "Edit"), out var edit) && edit,
                Post = values.TryGetValue(PermissionService.Code(area.Key, "Post"), out var post) && post,
                VoidReverse = values.TryGetValue(PermissionService.Code(area.Key, "VoidReverse"), out var voidReverse) && voidReverse,
                Adjust = values.TryGetValue(PermissionService.Code(area.Key, "Adjust"), out var adjust) && adjust
            });
        }
    }

    private void LoadMobileRows(IReadOnlyDictionary<string, bool> values)
    {
        _mobileRows.Clear();
        foreach (var permission in PermissionService.MobilePermissions)
        {
            _mobileRows.Add(new MobilePermissionRow
            {
                Code = permission.Code,
                Name = permission.DisplayName,
                Description = permission.Description,
                Allowed = values.TryGetValue(permission.Code, out var allowed) && allowed
            });
        }
    }

    private void LoadRoleDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (_user.Role == "Administrator")
        {
            return;
        }

        // Each code's default comes from RoleDefaultAcrossRoles using the primary role together
        // with the stored duties. Both the matrix rows and the mobile rows read from this one
        // dictionary, so any code absent from CompanyPermissionCodes shows false.
        var duties = UserSecurityService.GetFunctionalRoles(_user.Id);
        var defaults = PermissionService.CompanyPermissionCodes
            .ToDictionary(code => code, code => PermissionService.RoleDefaultAcrossRoles(_user.Role, duties, code), System.StringComparer.OrdinalIgnoreCase);
        LoadRows(defaults);
        LoadMobileRows(defaults);
        // Only the grids change here. Nothing is persisted until Save_Click.
        StatusText.Text = "Loaded " + _user.Role + " defaults. Click SAVE PERMISSIONS to apply them for this company.";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || SelectedCompany is null)
        {
            return;
        }

        try
        {
            // Commits the pending cell edit and then the row edit in both grids, so a checkbox
            // still in edit mode reaches its row object before the rows are read.
            PermissionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            PermissionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            MobilePermissionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            MobilePermissionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            // Later writes overwrite earlier ones, so a mobile code equal to a matrix code,
            // ignoring case, would end up with the mobile value.
            var values = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in _rows)
            {
                foreach (var value in row.ToPermissions())
                {
                    values[value.Key] = value.Value;
                }
            }

            foreach (var row in _mobileRows)
            {
                values[row.Code] = row.Allowed;
            }

            // The company-access flag is passed separately from the individual permission values.
            UserSecurityService.SaveCompanyPermissions(_user.Id, SelectedCompany.Id, CompanyAccessBox.IsChecked == true, values);
            StatusText.Text = $"Permissions saved for {_user.Username} / {SelectedCompany.Name}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Users & Permissions", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes without saving, so any unsaved grid changes are discarded.
        Close();
    }
}
