/*
 * Creates or edits one change order for a job in a dialog. The constructor checks edit permission,
 * loads the job's cost lines into the grid's collection, and then either fills defaults (next
 * number, today, first status, zero contract) or loads the saved header and overlays its saved
 * line adjustments. UpdateImpact rebuilds the summary text after grid edits and status changes.
 * Save validates the number and contract amount, may ask for confirmation before approving with no
 * added cost, then passes every line to the mutation service and closes with DialogResult true.
 */
using IxvoLor.App.Models;

using IxvoLor.App.Services;

using System;


using System.Collections.ObjectModel;

using System.Data;

using System.Globalization;

using System.Linq;

using System.Windows;

using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class ChangeOrderEditorWindow:Window{
readonly string _jobNo,_customer,_changeOrderId;
/// <summary>
/// Holds one row per job cost line, whether or not it has an adjustment, and the whole list is sent
/// on save.
/// </summary>
readonly ObservableCollection<ChangeOrderLineEditRow> _lines=new();
public ChangeOrderEditorWindow(string jobNo,string customer):this(jobNo,customer,null)
 { }
public ChangeOrderEditorWindow(string jobNo,string customer,string changeOrderId){
PermissionService.Demand(PermissionService.Code("Jobs","Edit"),"edit project change orders");
InitializeComponent();_jobNo=jobNo;_customer=customer;_changeOrderId=changeOrderId;
JobHeading.Text="Job "+_jobNo+"  •  "+_customer;
LineGrid.ItemsSource=_lines;
// Must run before LoadExisting, which matches saved lines to these rows by CostLineId.
LoadCostLines();
if(string.IsNullOrWhiteSpace(_changeOrderId)){
 NumberBox.Text=NextChangeOrderNo();DateBox.SelectedDate=DateTime.Today;StatusBox.SelectedIndex=0;ContractAdjustmentBox.Text="0.00";
}else{TitleText.Text="Edit Change Order";LoadExisting();}
// BeginInvoke defers the recalculation until the edited value has been committed, because
// CellEditEnding fires before the cell value is written back.
LineGrid.CellEditEnding+=(_,_)=>Dispatcher.BeginInvoke(new Action(UpdateImpact));
UpdateImpact();}

string NextChangeOrderNo(){
// A null count becomes 0, so the first number is CO-001; a result of 7 gives CO-008, and 1234
// gives CO-1235 because the format only pads to three digits.
var next=Convert.ToInt32(ViewReadQueryService.Scalar("ChangeOrderEditorWindow.xaml.S01",("$job",_jobNo))??0)+1;
return $"CO-{next:000}";}

void LoadCostLines(){
using var query=ViewReadQueryService.Create("ChangeOrderEditorWindow.xaml.Q01");
 query.Parameters.AddWithValue("$job",_jobNo);
using var reader=query.ExecuteReader();
while(reader.Read())_lines.Add(new ChangeOrderLineEditRow{CostLineId=reader.GetString(0),LineNo=reader.GetInt32(1),Category=reader.GetString(2),Description=reader.GetString(3)});}

void LoadExisting(){
using(var query=ViewReadQueryService.Create("ChangeOrderEditorWindow.xaml.Q02")){
 query.Parameters.AddWithValue("$id",_changeOrderId);
 using var reader=query.ExecuteReader();
 // A missing record aborts construction, so the dialog is never shown.
 if(!reader.Read())throw new InvalidOperationException("The selected Change Order could not be found.");
 NumberBox.Text=reader.GetString(0);
 // An unparseable stored date falls back to today instead of failing.
 DateBox.SelectedDate=DateTime.TryParse(reader.GetString(1),out var changeOrderDate)?changeOrderDate:DateTime.Today;
 DescriptionBox.Text=reader.GetString(2);
 // Formats with the same culture that UpdateImpact and Save parse with, so the value reads back
 // correctly.
 ContractAdjustmentBox.Text=reader.GetDouble(3).ToString("0.00",CultureInfo.CurrentCulture);
 SelectStatus(reader.GetString(4));
 if(!reader.IsDBNull(5)&&DateTime.TryParse(reader.GetString(5),out var approved))ApprovedDateBox.SelectedDate=approved;
 NotesBox.Text=reader.GetString(6);
 // Closes the header reader before the line query opens its own reader.
 reader.Close();
 using var lines=ViewReadQueryService.Create("ChangeOrderEditorWindow.xaml.Q03");
 lines.Parameters.AddWithValue("$id",_changeOrderId);
 using var savedReader=lines.ExecuteReader();
 // Saved lines with no matching cost line are ignored, and a blank saved description keeps the
 // cost line's own description.
 while(savedReader.Read()){var row=_lines.FirstOrDefault(x=>x.CostLineId==savedReader.GetString(0));if(row!=null){row.CostAdjustment=savedReader.GetDouble(1);if(!string.IsNullOrWhiteSpace(savedReader.GetString(2)))row.Description=savedReader.GetString(2);}}
 // Refresh re-reads the rows so the grid shows the overlaid values.
 LineGrid.Items.Refresh();}}

void SelectStatus(string value){
foreach(var item in StatusBox.Items.OfType<ComboBoxItem>())
 if(item.Content?.ToString()==value){StatusBox.SelectedItem=item;return;}
// A stored status missing from the list falls back to the first item.
StatusBox.SelectedIndex=0;}

string Status=>(StatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Draft";
/// <summary>
/// Fills the approved date only when it is empty, so an existing date is kept.
/// </summary>
void StatusBox_SelectionChanged(object sender,SelectionChangedEventArgs e)
 {if(Status=="Approved"&&!ApprovedDateBox.SelectedDate.HasValue)ApprovedDateBox.SelectedDate=DateTime.Today;UpdateImpact();}
void UpdateImpact(){
// A failed parse leaves contract at 0, so the summary shows $0.00 instead of an error.
double contract;double.TryParse(ContractAdjustmentBox.Text,NumberStyles.Currency,CultureInfo.CurrentCulture,out contract);
double cost=_lines.Sum(x=>x.CostAdjustment);
ImpactText.Text=$"Contract adjustment {contract:C2}  •  Cost-budget adjustment {cost:C2}  •  Status {Status}";}

void Save_Click(object sender,RoutedEventArgs e)
{
 // Any exception, from validation or from the save service, becomes a warning and leaves the
 // window open.
 try{
 var number=NumberBox.Text.Trim();
 if(string.IsNullOrWhiteSpace(number))throw new InvalidOperationException("Enter a Change Order number.");
 if(!double.TryParse(ContractAdjustmentBox.Text,NumberStyles.Currency,CultureInfo.CurrentCulture,out var contract))throw new InvalidOperationException("Enter a valid contract adjustment.");
 // Asks only for approvals with a contract amount of at least about a cent while every line is
 // under half a cent. For example, a contract of 500 with all lines at 0 prompts, and No returns
 // without saving.
 if(string.Equals(Status,"Approved",StringComparison.OrdinalIgnoreCase)&&Math.Abs(contract)>0.004&&_lines.All(x=>Math.Abs(x.CostAdjustment)<0.005)&&MessageBox.Show("You are approving a contract change with $0.00 in additional job-cost budget.\n\nIf this work has added labor/material cost, enter it in the Cost Budget Adjustments grid BEFORE approving.\n\nApprove with zero added cost?","Verify Change Order Cost",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
 // An empty date saves as today.
 OperationsMutationService.SaveChangeOrder(new ChangeOrderSaveRequest(_changeOrderId,_jobNo,number,DateBox.SelectedDate??DateTime.Today,DescriptionBox.Text.Trim(),contract,Status,ApprovedDateBox.SelectedDate,NotesBox.Text.Trim(),_lines.ToList()));
 DialogResult=true;Close();
 }catch(Exception ex){MessageBox.Show(ex.Message,"Change Order",MessageBoxButton.OK,MessageBoxImage.Warning);}}

void Cancel_Click(object sender,RoutedEventArgs e)
 {DialogResult=false;Close();}
}
