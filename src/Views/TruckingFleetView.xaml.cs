/*
 * Code-behind for an equipment editor: a grid lists fleet equipment, selecting a row fills the
 * form, and Save sends the form through TruckingCarrierService and reloads the grid. An optional
 * link to an asset, held in _assetId, copies that asset's fields into the form and locks them.
 * While code fills controls, _loading is set so the asset combo handler ignores its programmatic
 * selection changes. An empty _id marks a new record.
 */
using IxvoLor.App.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views; public partial class TruckingFleetView:UserControl
{bool _loading;string _id="", _assetId="";
 /// <summary>
 /// Asset choices load first, so NewRecord's SetIdentityEditing sees whether the combo was enabled
 /// by permission.
 /// </summary>
 public TruckingFleetView(){InitializeComponent();LoadAssetChoices();NewRecord();LoadRows();}
 void LoadRows()=>GridRows.ItemsSource=TruckingCarrierService.Equipment(false);
 void LoadAssetChoices()
 {
  // Without permission the combo is disabled, and the hint set here persists because
  // SetIdentityEditing only rewrites it while the combo is enabled.
  if(PermissionService.HasPermission(PermissionService.Code("Assets","View"),null))
  {LinkedAssetBox.ItemsSource=TruckingCarrierService.ActiveAssetChoices();LinkedAssetBox.IsEnabled=true;LinkedAssetHint.Text="Connect this unit to the Assets register so Dispatch, A/P, and profitability use one equipment identity.";}
  else {LinkedAssetBox.ItemsSource=null;LinkedAssetBox.IsEnabled=false;LinkedAssetHint.Text="Asset linking requires Assets — View permission. Existing links are preserved.";}
 }
 void New_Click(object s,RoutedEventArgs e)=>NewRecord();
 /// <summary>
 /// Clearing both ids makes the next Save insert a new unlinked unit.
 /// </summary>
 void NewRecord(){_loading=true;_id="";_assetId="";LinkedAssetBox.SelectedValue=null;UnitBox.Text=YearBox.Text=MakeBox.Text=ModelBox.Text=VinBox.Text=PlateBox.Text=NotesBox.Text="";TypeBox.SelectedIndex=0;ActiveBox.IsChecked=true;SetIdentityEditing(true);_loading=false;}
 void GridRows_SelectionChanged(object s,SelectionChangedEventArgs e)
 {
  // Returns when the selection clears, for example after LoadRows replaces the grid's items.
  if(GridRows.SelectedItem is not TruckingEquipmentRow r)return;
  // A blank AssetId becomes null so the combo shows no selection.
  _loading=true;_id=r.Id;_assetId=r.AssetId;LinkedAssetBox.SelectedValue=string.IsNullOrWhiteSpace(r.AssetId)?null:r.AssetId;
  UnitBox.Text=r.UnitNo;Select(r.EquipmentType);YearBox.Text=r.Year;MakeBox.Text=r.Make;ModelBox.Text=r.Model;VinBox.Text=r.Vin;PlateBox.Text=r.Plate;ActiveBox.IsChecked=r.Active;NotesBox.Text=r.Notes;
  // Identity fields stay editable only for rows with no asset link.
  SetIdentityEditing(string.IsNullOrWhiteSpace(r.AssetId));_loading=false;
 }
 void LinkedAssetBox_SelectionChanged(object s,SelectionChangedEventArgs e)
 {
  if(_loading)return;
  // Clearing the combo drops the link and unlocks the fields but keeps the copied values.
  if(LinkedAssetBox.SelectedItem is not TruckingAssetChoice a){_assetId="";SetIdentityEditing(true);return;}
  _assetId=a.Id;UnitBox.Text=a.AssetNo;Select(a.FleetType);YearBox.Text=a.ModelYear;MakeBox.Text=a.Make;ModelBox.Text=a.Model;VinBox.Text=a.Vin;PlateBox.Text=a.Plate;ActiveBox.IsChecked=a.Active;NotesBox.Text=a.Notes;
  SetIdentityEditing(false);LinkedAssetHint.Text="Asset is the master record. Edit shared identity on Assets; Fleet uses this synchronized snapshot for Dispatch and profitability.";
 }
 void SetIdentityEditing(bool enabled)
 {
  UnitBox.IsReadOnly=YearBox.IsReadOnly=MakeBox.IsReadOnly=ModelBox.IsReadOnly=VinBox.IsReadOnly=PlateBox.IsReadOnly=NotesBox.IsReadOnly=!enabled;
  TypeBox.IsEnabled=ActiveBox.IsEnabled=enabled;
  // The hint resets only when the combo is usable, keeping the no-permission message otherwise.
  if(enabled&&LinkedAssetBox.IsEnabled)LinkedAssetHint.Text="Connect this unit to the Assets register so Dispatch, A/P, and profitability use one equipment identity.";
 }
 /// <summary>
 /// The link is saved from _assetId, which picking or clearing an asset sets. A link the combo
 /// cannot show (no Assets view permission, or an inactive asset) is saved back unchanged instead
 /// of being cleared to "". The returned id is
 /// kept so a second Save updates rather than inserts.
 /// </summary>
 void Save_Click(object s,RoutedEventArgs e){try{_id=TruckingCarrierService.SaveEquipment(new TruckingEquipmentRow{Id=_id,UnitNo=UnitBox.Text.Trim(),EquipmentType=(TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Other",Year=YearBox.Text.Trim(),Make=MakeBox.Text.Trim(),Model=ModelBox.Text.Trim(),Vin=VinBox.Text.Trim(),Plate=PlateBox.Text.Trim(),Active=ActiveBox.IsChecked==true,Notes=NotesBox.Text.Trim(),AssetId=_assetId});LoadRows();MessageBox.Show("Equipment saved.","IxvoLor Trucking");}catch(Exception ex){MessageBox.Show(ex.Message,"Fleet / Equipment",MessageBoxButton.OK,MessageBoxImage.Warning);}}
 /// <summary>
 /// Matches item text case-insensitively, so "trailer" selects "Trailer"; with no match it falls
 /// back to the item at index 2.
 /// </summary>
 void Select(string text){foreach(var o in TypeBox.Items.OfType<ComboBoxItem>())if(string.Equals(o.Content?.ToString(),text,System.StringComparison.OrdinalIgnoreCase)){TypeBox.SelectedItem=o;return;}TypeBox.SelectedIndex=2;}
}
