/*
 * A WPF form for service items, with a grid of saved items above an edit form. Selecting a row
 * copies it into the form and sets _id. Saving sends the form values with that id and then resets
 * and reloads. Archive or restore acts on the selected row. NewForm clears _id, so the next save
 * counts as a create, and each save or archive is followed by NewForm then Load.
 */
using System.Windows; using System.Windows.Controls;
using System.Linq;
using IxvoLor.App.Services;
using System.Collections.ObjectModel; using IxvoLor.App.Models;
namespace IxvoLor.App.Views { public partial class ServiceItemsView : UserControl {
 /// <summary>
 /// A null value means the form holds a new item. Save checks it to require Create rather than Edit
 /// permission, and archive or restore does nothing while it is null.
 /// </summary>
 string? _id;
 /// <summary>
 /// One collection is reused: Load clears it, refills it and rebinds it to the grid.
 /// </summary>
 readonly ObservableCollection<ServiceItemRow> _rows = new();
 /// <summary>
 /// The units must exist before NewForm selects "Each", so they are added first; the grid loads
 /// last.
 /// </summary>
 public ServiceItemsView(){InitializeComponent();foreach(var u in new[]{"Each","Day","Hour","Mile","Night"})UnitBox.Items.Add(u);LoadGLs();NewForm();Load();}
 /// <summary>
 /// Clearing first keeps a repeated call from adding duplicate entries. Only the first column of
 /// each row is shown.
 /// </summary>
 void LoadGLs(){GlBox.Items.Clear();using var cmd = ViewReadQueryService.Create("ServiceItemsView.xaml.Q01");using var r=cmd.ExecuteReader();while(r.Read())GlBox.Items.Add(r.GetString(0));}
 /// <summary>
 /// "4000 Sales" yields "4000". Blank text splits into nothing, so the result is "".
 /// </summary>
 static string GL(ComboBox b)=>b.Text.Split(' ',System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
 /// <summary>
 /// With no row selected, the code box is editable again and archive is disabled. Clearing the grid
 /// selection raises SelectionChanged, which returns early because no row is selected.
 /// </summary>
 void NewForm(){_id=null;CodeBox.Text=NameBox.Text=DescBox.Text="";CodeBox.IsReadOnly=false;CodeBox.ToolTip="Item code becomes locked after invoice, cash-sale or inventory history uses it.";UnitBox.SelectedItem="Each";RateBox.Text="0";GlBox.SelectedIndex=-1;ArchiveRestoreButton.IsEnabled=false;ArchiveRestoreButton.Content="ARCHIVE";Grid.SelectedItem=null;}
/// <summary>
/// Inactive rows are included only when the box is checked ($showInactive = 1). A null description
/// becomes "", and Active is true only when column 7 equals 1.
/// </summary>
void Load(){_rows.Clear();using var cmd=ViewReadQueryService.Create("ServiceItemsView.xaml.Q02");cmd.Parameters.AddWithValue("$showInactive",ShowInactiveBox.IsChecked==true?1:0);using var reader=cmd.ExecuteReader();while(reader.Read())_rows.Add(new ServiceItemRow{Id=reader.GetString(0),Code=reader.GetString(1),Name=reader.GetString(2),Unit=reader.GetString(3),Rate=reader.GetDouble(4),RevenueGL=reader.GetString(5),Description=reader.IsDBNull(6)?"":reader.GetString(6),Active=reader.GetInt32(7)==1});Grid.ItemsSource=_rows;}
/// <summary>
/// An unparsable rate stops the save with an error; "$1,250.50" becomes 1250.5. Codes are
/// stored trimmed and upper-cased.
/// </summary>
void Save_Click(object s,RoutedEventArgs e){if(!PermissionUiGuard.Allow(PermissionService.Code("Products",string.IsNullOrWhiteSpace(_id)?"Create":"Edit"),"save a service item"))return;try{string code=CodeBox.Text.Trim().ToUpperInvariant();string name=NameBox.Text.Trim();if(code.Length==0||name.Length==0)throw new System.Exception("Code and Item Name are required.");if(!double.TryParse(RateBox.Text.Replace("$","").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator,""),out var rate))throw new System.Exception("Rate must be a valid number.");MasterDataMutationService.SaveServiceItem(new ServiceItemSaveRequest(_id,code,name,UnitBox.SelectedItem?.ToString()??"Each",rate,GL(GlBox),DescBox.Text.Trim(),"Service",false,0,"1220","5000",0,0,false));NewForm();Load();}catch(System.Exception ex){MessageBox.Show(ex.Message,"Service Items",MessageBoxButton.OK,MessageBoxImage.Error);}}
/// <summary>
/// Both an id and a selected row are needed. Declining the prompt changes nothing, and on an error
/// the form keeps its current values.
/// </summary>
void ArchiveRestore_Click(object s,RoutedEventArgs e){if(!PermissionUiGuard.Allow(PermissionService.Code("Products","Edit"),"archive or restore a service item"))return;if(_id is null||Grid.SelectedItem is not ServiceItemRow row)return;string action=row.Active?"Archive":"Restore";var confirm=MessageBox.Show(row.Active?"Archive this service item? Historical invoices and inventory activity will remain unchanged.":"Restore this inactive service item? It will become available again for new transactions.",$"{action} Service Item",MessageBoxButton.YesNo,MessageBoxImage.Warning);if(confirm!=MessageBoxResult.Yes)return;try{if(row.Active)MasterRecordLifecycleService.ArchiveServiceItem(_id);else MasterRecordLifecycleService.RestoreServiceItem(_id);NewForm();Load();}catch(System.Exception ex){MessageBox.Show(ex.Message,$"{action} Service Item",MessageBoxButton.OK,MessageBoxImage.Warning);}}
/// <summary>
/// Clears only the form; the grid rows stay as loaded.
/// </summary>
void New_Click(object s,RoutedEventArgs e)=>NewForm();
/// <summary>
/// Does nothing until the control has loaded. After that, toggling resets the form and reloads with
/// or without inactive items.
/// </summary>
void ShowInactive_Changed(object sender,RoutedEventArgs e){if(IsLoaded){NewForm();Load();}}
 /// <summary>
 /// A GL entry matches when it starts with the account number plus a space, so "40" does not match
 /// "4000 Sales". With no match no GL is selected.
 /// </summary>
 void Grid_SelectionChanged(object s,SelectionChangedEventArgs e){if(Grid.SelectedItem is not ServiceItemRow row)return;_id=row.Id;CodeBox.Text=row.Code;NameBox.Text=row.Name;UnitBox.SelectedItem=row.Unit;RateBox.Text=row.Rate.ToString("0.00");DescBox.Text=row.Description;GlBox.SelectedIndex=-1;for(int i=0;i<GlBox.Items.Count;i++){if((GlBox.Items[i]?.ToString()??"").StartsWith(row.RevenueGL+" ")){GlBox.SelectedIndex=i;break;}}bool used=MasterRecordIdentityService.IsServiceItemCodeLocked(row.Id);CodeBox.IsReadOnly=used;CodeBox.ToolTip=used?"Item code is locked because IxvoLor history references it.":"This unused item code may still be corrected.";ArchiveRestoreButton.IsEnabled=true;ArchiveRestoreButton.Content=row.Active?"ARCHIVE":"RESTORE";}
}}
