/*
 * Lists GL accounts in a grid and edits one account at a time in a form. _oldNo holds the selected
 * account's number, and null means the form describes a new account. Save and Delete check
 * permissions, call the master-data service, then reset the form and reload the grid. Selecting a
 * row fills the form, and a double-click opens the account detail window.
 */
using IxvoLor.App.Models;

using IxvoLor.App.Services;

using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

namespace IxvoLor.App.Views;

public partial class ChartOfAccountsView:UserControl{
 /// <summary>
 /// This view does not check these numbers itself; it only hands them to the delete service.
 /// </summary>
 static readonly HashSet<string> Protected=new(){"1010","1100","2010","2510","3100","3200","4010","4090","6140","7010","7020","8020"};
 /// <summary>
 /// _oldNo is sent as the first field of the save request together with the possibly changed number
 /// in NumberBox.
 /// </summary>
 readonly ObservableCollection<AccountRow> _rows=new();string? _oldNo;
 public ChartOfAccountsView(){InitializeComponent();foreach(string t in new[]{"Asset","Liability","Equity","Revenue","COGS","Expense","Other Expense","Other Income"})TypeBox.Items.Add(t);NewForm();Load();}
 void NewForm(){_oldNo=null;NumberBox.Text=NameBox.Text="";TypeBox.SelectedItem="Expense";NumberBox.IsEnabled=true;}
 void Load(){_rows.Clear();
 using var query=ViewReadQueryService.Create("ChartOfAccountsView.xaml.Q01");
 using var r=query.ExecuteReader();
 while(r.Read())_rows.Add(new AccountRow {Number=r.GetString(0),Name=r.GetString(1),Type=r.GetString(2),Active=r.GetInt32(3)==1,Balance=r.GetDouble(4)});
 // Rebinds the same collection on every reload.
 Grid.ItemsSource=_rows;}
 void Save_Click(object s,RoutedEventArgs e){
   try{
    if(!PermissionUiGuard.Allow(PermissionService.Code("COA","Edit"),"edit the Chart of Accounts"))return;
    MasterDataMutationService.SaveGlAccount(new GlAccountSaveRequest(_oldNo,NumberBox.Text.Trim(),NameBox.Text.Trim(),TypeBox.SelectedItem?.ToString()??"Expense"));
    NewForm();Load();
   }catch(Exception ex){MessageBox.Show(ex.Message,"Chart of Accounts",MessageBoxButton.OK,MessageBoxImage.Error);}
 }
 void Delete_Click(object s,RoutedEventArgs e){
   try{
    if(!PermissionUiGuard.Allow(PermissionService.Code("COA","Adjust"),"delete an unused GL account"))return;
    // The permission check runs before this, so a user without the right sees that refusal even
    // when no account is selected.
    if(_oldNo==null)return;
    if(MessageBox.Show("Delete this unused GL account?","IxvoLor",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
    // Sends the current name box text, which may have been edited, not the grid row's name.
    MasterDataMutationService.DeleteUnusedGlAccount(_oldNo,NameBox.Text,Protected);NewForm();Load();
   }catch(Exception ex){MessageBox.Show(ex.Message,"Chart of Accounts",MessageBoxButton.OK,MessageBoxImage.Error);}
 }
void AccountDetail_Click(object s,RoutedEventArgs e)
{
 if(Grid.SelectedItem is not AccountRow row)
 {
  MessageBox.Show("Select a G/L account first.","Account Detail",MessageBoxButton.OK,MessageBoxImage.Information);
  return;
 }

 new AccountDetailWindow(row)
 {
  Owner=Window.GetWindow(this)
 }.ShowDialog();
}

void Grid_MouseDoubleClick(object s,MouseButtonEventArgs e)
{
 // Reuses the button handler with fresh event arguments.
 if(Grid.SelectedItem is AccountRow) AccountDetail_Click(s,new RoutedEventArgs());
}
 void New_Click(object s,RoutedEventArgs e){NewForm();}
 /// <summary>
 /// Clearing the selection, as a reload does, leaves the form untouched.
 /// </summary>
 void Grid_SelectionChanged(object s,SelectionChangedEventArgs e){if(Grid.SelectedItem is not AccountRow row)return;_oldNo=row.Number;NumberBox.Text=row.Number;NameBox.Text=row.Name;TypeBox.SelectedItem=row.Type;NumberBox.IsEnabled=true;}
}
