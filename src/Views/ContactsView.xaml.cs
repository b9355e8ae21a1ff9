/*
 * Lists contacts in a searchable grid next to an inline form that creates, edits, archives or
 * restores the selected contact. Selecting a grid row copies it into the form and sets _id.
 * NewForm clears _id so the next save creates a contact. Each save, archive or filter change
 * reloads _rows from the database and can reselect the affected row. The business profile's
 * carrier setting shows or hides the quick-pay fields and decides whether a save uses their
 * values.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ContactsView : UserControl
{
    private string _id;
    /// <summary>
    /// A single collection that is cleared and refilled in place. The grid stays bound to it after
    /// the first Load.
    /// </summary>
    private readonly ObservableCollection<ContactRow> _rows = new();
    public ContactsView()
    {
        InitializeComponent();
        // Read once at construction. The save logic reads the setting again when it runs.
        bool carrier = BusinessProfileService.UsesCarrierSettlementFees;
        QuickPayPercentPanel.Visibility = carrier ? Visibility.Visible : Visibility.Collapsed;
        QuickPayEnabledBox.Visibility = carrier ? Visibility.Visible : Visibility.Collapsed;
        foreach(var term in "Due on Receipt|Net 10|Net 20|Net 30|Net 45|Net 60|Net 90".Split('|')) TermsBox.Items.Add(term); NewForm(); Load();
    }
    private void Load(string q = "")
    {
        _rows.Clear();
        using var cmd=ViewReadQueryService.Create("ContactsView.xaml.Q01");
        // The search text is wrapped in % wildcards for a contains-style match, so an empty search
        // matches every name.
        cmd.Parameters.AddWithValue("$q","%"+q+"%");
        cmd.Parameters.AddWithValue("$showInactive",ShowInactiveBox.IsChecked==true?1:0);
        using var r=cmd.ExecuteReader();
        while(r.Read())_rows.Add(new ContactRow{Id=r.GetString(0),Name=r.GetString(1),Type=r.GetString(2),Contact=r.IsDBNull(3)?"":r.GetString(3),Phone=r.IsDBNull(4)?"":r.GetString(4),Email=r.IsDBNull(5)?"":r.GetString(5),Terms=r.GetString(6),DiscountPercent=r.GetDouble(7),DiscountDays=r.GetInt32(8),QuickPayEnabled=r.GetInt32(9)==1,QuickPayPercent=r.GetDouble(10),QuickPayFlat=r.GetDouble(11),TaxReportable=r.GetInt32(12)==1,TaxFormSuggestion=r.GetString(13),W9OnFile=r.GetInt32(14)==1,Active=r.GetInt32(15)==1});
        Grid.ItemsSource=_rows;
    }
    /// <summary>
    /// Unlike the editor window's version, this has no typed-text fallback: it uses the item's
    /// content, then its ToString, then "".
    /// </summary>
    private static string ComboText(ComboBox b){ return (b.SelectedItem as ComboBoxItem)?.Content?.ToString()??b.SelectedItem?.ToString()??""; }
    /// <summary>
    /// TermsBox.SelectedItem can be set to the string "Net 30" because the constructor added the
    /// terms as plain strings.
    /// </summary>
    private void NewForm(){_id=null;NameBox.Text=ContactBox.Text=PhoneBox.Text=EmailBox.Text="";NameBox.IsReadOnly=false;NameBox.ToolTip="Contact name becomes locked after accounting/operational history uses it.";TypeBox.SelectedIndex=0;TermsBox.SelectedItem="Net 30";QuickPayEnabledBox.IsChecked=false;QuickPayBox.Text="0";Tax1099Button.IsEnabled=false;ArchiveRestoreButton.IsEnabled=false;ArchiveRestoreButton.Content="ARCHIVE";Grid.SelectedItem=null;}
    /// <summary>
    /// When carrier fees are off, the quick-pay inputs are hidden. An existing contact then keeps
    /// the values from its grid row, and a new one is saved with quick pay off at 0%. For example,
    /// a stored 3% stays 3% whatever the hidden box holds.
    /// </summary>
    private void Save_Click(object s,RoutedEventArgs e){if(!PermissionUiGuard.Allow(PermissionService.Code("Contacts",string.IsNullOrWhiteSpace(_id)?"Create":"Edit"),"save a customer or vendor"))return;try{var name=NameBox.Text.Trim();if(name.Length==0)throw new Exception("Name is required.");double.TryParse(QuickPayBox.Text,out double pct);bool quickPayEnabled=QuickPayEnabledBox.IsChecked==true;if(!BusinessProfileService.UsesCarrierSettlementFees&&_id!=null){var existing=_rows.FirstOrDefault(x=>x.Id==_id);if(existing!=null){quickPayEnabled=existing.QuickPayEnabled;pct=existing.QuickPayPercent;}}if(!BusinessProfileService.UsesCarrierSettlementFees&&_id==null){quickPayEnabled=false;pct=0;}
                PhoneBox.Text=PhoneFormatService.FormatUs(PhoneBox.Text);
                // This form has no address fields, so an existing contact keeps the address, city,
                // state and zip stored with it (read as the contact editor reads them, so a 1099
                // address is not wiped by an edit here); a new contact gets blanks.
                string[] address={"","","",""};
                // Reuses the editor window's query and takes its columns 9 to 12. If no row is
                // found, the blanks are kept.
                if(_id!=null){using var q=ViewReadQueryService.Create("ContactEditorWindow.xaml.Q01");q.Parameters.AddWithValue("$id",_id);using var r=q.ExecuteReader();if(r.Read())address=new[]{r.GetString(9),r.GetString(10),r.GetString(11),r.GetString(12)};}
                // With no terms selected, "Net 30" is saved.
                var id=MasterDataMutationService.SaveContact(new ContactSaveRequest(_id,name,ComboText(TypeBox),ContactBox.Text.Trim(),PhoneBox.Text,EmailBox.Text.Trim(),TermsBox.SelectedItem?.ToString()??"Net 30",quickPayEnabled,pct,address[0],address[1],address[2],address[3]),"Contacts");
                // Storing the returned id makes further saves edit this contact. If the current
                // search or archive filter hides the saved row, nothing is reselected.
                _id=id;Load(SearchBox.Text);var row=_rows.FirstOrDefault(x=>x.Id==id);if(row!=null)Grid.SelectedItem=row;}catch(Exception ex){MessageBox.Show(ex.Message,"Contacts",MessageBoxButton.OK,MessageBoxImage.Error);}}

    private void Tax1099_Click(object sender, RoutedEventArgs e)
    {
        if(!PermissionUiGuard.Allow(PermissionService.Code("Contacts","Edit"),"edit vendor 1099 settings")) return;
        // Checks the type currently chosen in the form, not the stored one.
        if(_id==null) return; if(ComboText(TypeBox)=="Customer") { MessageBox.Show("1099 setup applies to Vendors or contacts marked Both.","1099 Setup",MessageBoxButton.OK,MessageBoxImage.Information); return; }
        try { var w=new Tax1099SetupWindow(_id){ Owner=Window.GetWindow(this)}; if(w.ShowDialog()==true) Load(SearchBox.Text); }
        catch(Exception ex){ MessageBox.Show(ex.Message,"1099 Setup",MessageBoxButton.OK,MessageBoxImage.Warning); }
    }
    private void PhoneBox_LostFocus(object s,RoutedEventArgs e){PhoneBox.Text=PhoneFormatService.FormatUs(PhoneBox.Text);}
    private void ArchiveRestore_Click(object s,RoutedEventArgs e)
    {
        if(!PermissionUiGuard.Allow(PermissionService.Code("Contacts","Edit"),"archive or restore a customer or vendor"))return;
        // Needs both an id and a selected row, because the row's Active flag decides which action
        // runs.
        if(_id==null || Grid.SelectedItem is not ContactRow row)return;
        string action=row.Active?"Archive":"Restore";
        if(MessageBox.Show(
                row.Active
                    ?"Archive this contact?\n\nThe contact will no longer appear in normal customer/vendor lists, but all historical transactions remain unchanged."
                    :"Restore this inactive contact?\n\nThe contact will become available again in customer/vendor lists.",
                action+" Contact",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
            return;
        try
        {
            if(row.Active)IxvoLor.App.Services.MasterRecordLifecycleService.ArchiveContact(_id);
            else IxvoLor.App.Services.MasterRecordLifecycleService.RestoreContact(_id);
            // Clears the form because the contact may drop out of the list once it is archived or
            // restored.
            NewForm();
            Load(SearchBox.Text);
        }
        catch(Exception ex)
        {
            MessageBox.Show(ex.Message,action+" Contact",MessageBoxButton.OK,MessageBoxImage.Warning);
        }
    }
    private void New_Click(object s,RoutedEventArgs e)=>NewForm();
    private void Search_Changed(object s,TextChangedEventArgs e)=>Load(SearchBox.Text);
    private void ShowInactive_Changed(object sender,RoutedEventArgs e)
    {
        // Changes that happen before the control is loaded are ignored, so the constructor's own
        // Load is not repeated.
        if(IsLoaded)
        {
            NewForm();
            Load(SearchBox.Text);
        }
    }
    private void Grid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // A null selection, as after Load clears the rows, leaves the form's values untouched.
        if (Grid.SelectedItem is not ContactRow r) return;
        _id = r.Id; NameBox.Text = r.Name; ContactBox.Text = r.Contact; PhoneBox.Text = r.Phone; EmailBox.Text = r.Email; TermsBox.SelectedItem = r.Terms;
        QuickPayEnabledBox.IsChecked = r.QuickPayEnabled; QuickPayBox.Text = r.QuickPayPercent.ToString("0.##");
        // The direct cast assumes every TypeBox item is a ComboBoxItem.
        for (int i = 0; i < TypeBox.Items.Count; i++) if (((ComboBoxItem)TypeBox.Items[i]).Content?.ToString() == r.Type) { TypeBox.SelectedIndex = i; break; }
        var nameLocked=MasterRecordIdentityService.IsContactNameLocked(r.Id);
        NameBox.IsReadOnly=nameLocked;
        NameBox.ToolTip=nameLocked
            ?"Contact name is locked because IxvoLor history references it."
            :"This unused contact name may still be corrected.";
        // 1099 setup is offered only for active contacts of type Vendor or Both.
        Tax1099Button.IsEnabled=r.Active && (r.Type=="Vendor" || r.Type=="Both");
        ArchiveRestoreButton.IsEnabled=true;
        ArchiveRestoreButton.Content=r.Active?"ARCHIVE":"RESTORE";
    }
}
