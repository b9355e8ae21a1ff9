/*
 * Shows proposed Schedule of Values lines for a job and lets the user decide, row by row, whether
 * each becomes a new SOV line or is added to an existing one. The constructor checks permission,
 * loads the existing lines that can take additions, and builds a grid row with its action choices
 * for each proposal. Import_Click sends the included rows to OperationsMutationService and closes
 * the dialog with a true result only when the import succeeds.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Collections.ObjectModel; using IxvoLor.App.Models; using IxvoLor.App.Services;
namespace IxvoLor.App.Views;
public partial class SovImportReviewWindow : Window{readonly ObservableCollection<SovImportReviewRow> _rows=new(); readonly string _jobNo;readonly string _sourceEstimateId;
/// <summary>
/// The permission check runs before the window is built. The header totals cover every proposal,
/// not just the rows left included.
/// </summary>
public SovImportReviewWindow(string jobNo,string customer,IReadOnlyList<SovImportProposal>proposals,string sourceEstimateId){PermissionService.Demand(PermissionService.Code("Jobs","Edit"),"import project cost lines");InitializeComponent();_jobNo=jobNo;_sourceEstimateId=sourceEstimateId;JobText.Text="Job "+jobNo+"  •  "+customer;ReviewGrid.ItemsSource=_rows;BuildRows(proposals);ImportTotalText.Text=$"Estimated cost {proposals.Sum(x=>x.Budget):C2}  •  Scheduled value {proposals.Sum(x=>x.ScheduledValue):C2}";}
/// <summary>
/// Each row offers "Create new" first, then one choice per eligible existing line, so create-new is
/// the fallback default. An existing line is preselected instead when its category matches ignoring
/// case and its original budget is at most 0.004. For example, proposal "Concrete" and existing
/// line #3 "concrete" with budget 0 selects "Add to #3". When several lines match, the first one
/// wins.
/// </summary>
void BuildRows(IReadOnlyList<SovImportProposal>proposals){var existing=LoadEligibleExistingLines();foreach(var p in proposals){var row=new SovImportReviewRow{CostCategory=p.CostCategory,Description=p.Description,Budget=p.Budget,ScheduledValue=p.ScheduledValue};row.Choices.Add(new SovImportActionChoice{Label="Create new SOV line",IsCreateNew=true});foreach(var l in existing)row.Choices.Add(new SovImportActionChoice{ExistingLineId=l.Id,IsCreateNew=false,Label=$"Add to #{l.LineNo} — {l.Category}"+(string.IsNullOrWhiteSpace(l.Description)?"":" / "+l.Description)});row.SelectedChoice=row.Choices.First();var exact=existing.FirstOrDefault(x=>x.Category.Equals(p.CostCategory,StringComparison.OrdinalIgnoreCase)&&x.OriginalBudget<=0.004);if(exact!=null)row.SelectedChoice=row.Choices.First(x=>x.ExistingLineId==exact.Id);_rows.Add(row);}}
/// <summary>
/// Keeps only rows whose seventh column converts to an integer of zero or less. Columns 0–5 map in
/// order onto the line's fields.
/// </summary>
List<ExistingSovLine>LoadEligibleExistingLines(){var list=new List<ExistingSovLine>();using var q=ViewReadQueryService.Create("SovImportReviewWindow.xaml.Q01");q.Parameters.AddWithValue("$job",_jobNo);using var r=q.ExecuteReader();while(r.Read())if(Convert.ToInt32(r.GetValue(6))<=0)list.Add(new ExistingSovLine{Id=r.GetString(0),LineNo=r.GetInt32(1),Category=r.GetString(2),Description=r.GetString(3),OriginalBudget=r.GetDouble(4),ScheduledValue=r.GetDouble(5)});return list;}
/// <summary>
/// Committing the cell edit and then the row edit pushes pending checkbox and combo box edits into
/// the rows before Included and SelectedChoice are read. Validation failures and service errors
/// share one warning box and leave the window open.
/// </summary>
void Import_Click(object sender,RoutedEventArgs e){ReviewGrid.CommitEdit(DataGridEditingUnit.Cell,true);ReviewGrid.CommitEdit(DataGridEditingUnit.Row,true);try{var selected=_rows.Where(x=>x.Included).ToList();if(selected.Count==0)throw new InvalidOperationException("Select at least one proposed SOV line.");if(selected.Any(x=>x.SelectedChoice==null))throw new InvalidOperationException("Choose an import action for each selected line.");var result=OperationsMutationService.ImportScheduleOfValues(_jobNo,selected.Select(row=>new SovImportMutationLine(row.CostCategory,row.Description,row.Budget,row.ScheduledValue,row.SelectedChoice!.IsCreateNew,row.SelectedChoice.ExistingLineId)).ToList(),_sourceEstimateId);MessageBox.Show($"Added {result.Count} estimate line(s) to Job {_jobNo}'s Schedule of Values.\n\nEstimated cost: {result.EstimatedCost:C2}\nScheduled value: {result.ScheduledValue:C2}\n\nIf the job contract was $0.00, IxvoLor set it from the SOV scheduled values.","Schedule of Values",MessageBoxButton.OK,MessageBoxImage.Information);DialogResult=true;}catch(Exception ex){MessageBox.Show(ex.Message,"Add to Schedule of Values",MessageBoxButton.OK,MessageBoxImage.Warning);}}
void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;}
/// <summary>
/// Included starts as true, so every proposal is imported unless the user unchecks it.
/// </summary>
public sealed class SovImportReviewRow{public bool Included{get;set;}=true;public string CostCategory{get;set;}="";public string Description{get;set;}="";public double Budget{get;set;}public double ScheduledValue{get;set;}public ObservableCollection<SovImportActionChoice>Choices{get;}=new();public SovImportActionChoice?SelectedChoice{get;set;}}
/// <summary>
/// ToString returns Label so the choice lists show readable text. ExistingLineId stays empty for
/// the create-new choice.
/// </summary>
public sealed class SovImportActionChoice{public string Label{get;set;}="";public bool IsCreateNew{get;set;}public string ExistingLineId{get;set;}="";public override string ToString()=>Label;}
sealed class ExistingSovLine{public string Id{get;set;}="";public int LineNo{get;set;}public string Category{get;set;}="";public string Description{get;set;}="";public double OriginalBudget{get;set;}public double ScheduledValue{get;set;}}
