/*
 * Shows a modal dialog that creates or edits one customer or vendor contact and returns the saved
 * id through SavedContactId. The constructor fills the form in a set order: defaults first, then a
 * stored record when an id is given, then the type rules, then quick-pay visibility. The type
 * rules run after loading so that they see the stored type and the record id. Save_Click checks
 * permission, sends the form values to MasterDataMutationService and sets DialogResult so the
 * caller's ShowDialog returns true.
 */
using System;
using System.Linq;
using System.Windows;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ContactEditorWindow : Window
{
    /// <summary>
    /// Null or blank means a new contact. Only LoadContact sets it, and only when the query finds a
    /// row; it decides between the Create and Edit permission codes and how the type rules are
    /// applied.
    /// </summary>
    private string _id;
    private readonly string _defaultType;
    private readonly string _permissionArea;
    private bool _typeScopeDenied;
    /// <summary>
    /// The type read from the database. For an existing contact the type rules are based on this
    /// value instead of the default type.
    /// </summary>
    private string _loadedType = "";
    /// <summary>
    /// Set only when a save succeeds, so a caller that reads it after ShowDialog returns true gets
    /// the id that MasterDataMutationService returned.
    /// </summary>
    public string SavedContactId { get; private set; } = "";

    public ContactEditorWindow(string defaultType, string contactId = null, string permissionArea = null, string initialName = null)
    {
        InitializeComponent();
        // Any value other than "Vendor", including null or "Both", becomes "Customer".
        _defaultType = defaultType == "Vendor" ? "Vendor" : "Customer";
        _permissionArea = string.IsNullOrWhiteSpace(permissionArea)
            ? "Contacts"
            : permissionArea;
        foreach (var term in "Due on Receipt|Net 10|Net 20|Net 30|Net 45|Net 60|Net 90".Split('|')) TermsBox.Items.Add(term);
        // The code treats index 1 as Vendor and index 0 as Customer. A later SelectType call,
        // which matches by item content, can override this.
        TypeBox.SelectedIndex = _defaultType == "Vendor" ? 1 : 0;
        TermsBox.Text = "Net 30";
        QuickPayBox.Text = "0";
        HeadingText.Text = contactId == null ? "New " + _defaultType : "Edit " + _defaultType;
        if (!string.IsNullOrWhiteSpace(contactId)) LoadContact(contactId);
        else if(!string.IsNullOrWhiteSpace(initialName)) NameBox.Text=initialName.Trim();
        // Must run after LoadContact, because it reads _id and _loadedType.
        ApplyTypeSecurity();
        UpdateQuickPayVisibility();
        TypeBox.SelectionChanged += (_, _) => UpdateQuickPayVisibility();
    }
    /// <summary>
    /// Returns the selected item's content, or falls back to the box's typed text when the
    /// selection is not a ComboBoxItem.
    /// </summary>
    static string ComboText(System.Windows.Controls.ComboBox b) { return (b.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? b.Text; }
    private void ApplyTypeSecurity()
    {
        // Rights count per ledger: either Edit or Create on AP allows vendor-side types, and
        // likewise AR allows customer-side types.
        bool canEditApType =
            PermissionService.HasPermission(PermissionService.Code("AP", "Edit")) ||
            PermissionService.HasPermission(PermissionService.Code("AP", "Create"));
        bool canEditArType =
            PermissionService.HasPermission(PermissionService.Code("AR", "Edit")) ||
            PermissionService.HasPermission(PermissionService.Code("AR", "Create"));
        bool isNew = string.IsNullOrWhiteSpace(_id);
        string typeActionSource = isNew ? _defaultType : _loadedType;
        string resolvedType = IxvoLor.App.Services.ContactTypeSecurityService.ResolveType(
            typeActionSource, isNew, _permissionArea,
            canEditApType, canEditArType);
        // Computed once when the window opens. Save_Click refuses to save while it is true.
        _typeScopeDenied = !IxvoLor.App.Services.ContactTypeSecurityService
            .CanEditExistingType(typeActionSource, isNew, _permissionArea,
                canEditApType, canEditArType);
        SelectType(resolvedType);
        // Locks the type selector when the workflow's area matches the only ledger the user holds.
        // For example, a user with AR rights but no AP rights who opens the window from "AR"
        // cannot change the type.
        if ((_permissionArea == "AP" && canEditApType && !canEditArType) ||
            (_permissionArea == "AR" && canEditArType && !canEditApType))
            TypeBox.IsEnabled = false;
    }
    /// <summary>
    /// If no item's content equals the type, the current selection stays as it is.
    /// </summary>
    private void SelectType(string type)
    {
        for (int i = 0; i < TypeBox.Items.Count; i++)
            if ((TypeBox.Items[i] as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() == type)
            {
                TypeBox.SelectedIndex = i;
                return;
            }
    }
    private void UpdateQuickPayVisibility()
    {
        string type = ComboText(TypeBox);
        // Quick pay applies only to Customer and Both. A hidden checkbox keeps its value, and
        // Save_Click still reads it.
        bool show = type == "Customer" || type == "Both";
        QuickPayEnabledBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }
    private void LoadContact(string id)
    {
        using var cmd = ViewReadQueryService.Create("ContactEditorWindow.xaml.Q01");
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // When no row matches, nothing is filled in and _id stays null.
        if (!r.Read()) { return; }
        _id = r.GetString(0); NameBox.Text = r.GetString(1);
        ContactBox.Text = r.GetString(3); PhoneBox.Text = r.GetString(4);
        EmailBox.Text = r.GetString(5); TermsBox.Text = r.GetString(6);
        QuickPayEnabledBox.IsChecked = r.GetInt32(7) == 1;
        // Keeps at most two decimals and drops trailing zeros, so 2.5 shows "2.5", 3 shows "3" and
        // 1.234 shows "1.23".
        QuickPayBox.Text = r.GetDouble(8).ToString("0.##");
        AddressBox.Text = r.GetString(9); CityBox.Text = r.GetString(10);
        StateBox.Text = r.GetString(11); ZipBox.Text = r.GetString(12);
        var type = r.GetString(2);
        _loadedType=type;
        SelectType(type);
        // The reader is closed before the name-lock check, so that call does not run while this
        // reader is still open.
        r.Close();
        var nameLocked=MasterRecordIdentityService.IsContactNameLocked(id);
        NameBox.IsReadOnly=nameLocked;
        NameBox.ToolTip=nameLocked
            ?"Contact name is locked because IxvoLor history references it."
            :"This unused contact name may still be corrected.";
    }
    private void PhoneBox_LostFocus(object sender, RoutedEventArgs e){PhoneBox.Text=PhoneFormatService.FormatUs(PhoneBox.Text);}

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The Create or Edit right is checked against the workflow's area, not a fixed one.
        string code=PermissionService.Code(_permissionArea,string.IsNullOrWhiteSpace(_id)?"Create":"Edit");
        if(!PermissionUiGuard.Allow(code,"save a customer or vendor"))return;
        try
        {
            // Thrown inside the try block so the catch shows it as an error box and the window
            // stays open.
            if (_typeScopeDenied)
                throw new UnauthorizedAccessException("Your IxvoLor permissions do not allow editing this contact type from this workflow.");
            var name = NameBox.Text.Trim();
            if (name.Length == 0) throw new Exception("Company / Name is required.");
            PhoneBox.Text=PhoneFormatService.FormatUs(PhoneBox.Text);
            // Text that cannot be parsed leaves pct at 0.
            double.TryParse(QuickPayBox.Text, out double pct);
            SavedContactId = MasterDataMutationService.SaveContact(
                new ContactSaveRequest(
                        _id,
                        name,
                        ComboText(TypeBox),
                        ContactBox.Text.Trim(),
                        PhoneBox.Text.Trim(),
                        EmailBox.Text.Trim(),
                        TermsBox.Text.Trim(),
                        QuickPayEnabledBox.IsChecked == true,
                        pct,
                        AddressBox.Text.Trim(),
                        CityBox.Text.Trim(),
                        StateBox.Text.Trim(),
                        ZipBox.Text.Trim()),
                _permissionArea);
            // Setting DialogResult closes the modal window, and its ShowDialog returns true.
            DialogResult = true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Contact", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
