/*
 * Maintains recurring vendor bill schedules: a grid of saved schedules plus an editor whose fields
 * are validated and sent to the purchasing mutation service. Double-clicking a grid row copies it
 * into the editor and records its id in _editingId, and that id goes with the next save. After
 * each save, delete or draft run, the grid is reloaded from the Q01 query. Vendor and expense GL
 * choices come from separate queries.
 */
using IxvoLor.App.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class RecurringBillsWindow : System.Windows.Window
{
    /// <summary>
    /// Id of the schedule loaded into the editor. It is null after ClearEditor, and it is passed
    /// unchanged into the save request.
    /// </summary>
    private string? _editingId;
    private readonly ObservableCollection<Row> _rows=new();
    public RecurringBillsWindow()
    {
        // The permission check runs before any controls are built, so a failed demand stops the
        // window before it loads any data.
        PermissionService.Demand(PermissionService.Code("AP","Edit"),"manage recurring vendor bills");
        InitializeComponent();
        ScheduleGrid.ItemsSource=_rows;
        // New schedules default to a next due date one month from today, which is the same default
        // ClearEditor sets.
        NextDueBox.SelectedDate=DateTime.Today.AddMonths(1);
        LoadLists(); LoadRows();
    }
    private void LoadLists()
    {
        LoadVendorChoices();
        ExpenseGlBox.Items.Clear();
        using var q = ViewReadQueryService.Create("RecurringBillsWindow.xaml.Q03");
        using var r=q.ExecuteReader();
        while(r.Read()) ExpenseGlBox.Items.Add(r.GetString(0));
    }
    private void LoadVendorChoices()
    {
        // Clearing Items can disturb the editable combo's text, so the typed vendor is kept and
        // restored after the list is rebuilt.
        var text=VendorBox.Text;
        VendorBox.Items.Clear();
        using var q = ViewReadQueryService.Create("RecurringBillsWindow.xaml.Q02");
        using var r=q.ExecuteReader();
        while(r.Read()) VendorBox.Items.Add(r.GetString(0));
        VendorBox.Text=text;
    }
    private void VendorBox_LostFocus(object sender,System.Windows.RoutedEventArgs e)
    {
        var entered=VendorBox.Text.Trim();
        // Blank input skips the vendor dialog entirely.
        if(entered.Length==0) return;
        var vendor=VendorOnboardingDialog.Resolve(this,entered);
        // A blank result from the dialog leaves whatever the user typed in place.
        if(string.IsNullOrWhiteSpace(vendor)) return;
        // The list is reloaded first so a vendor just added by the dialog shows up among the
        // choices before its name is set.
        LoadVendorChoices();
        VendorBox.Text=vendor;
    }
    private void LoadRows()
    {
        _rows.Clear();
        using var q = ViewReadQueryService.Create("RecurringBillsWindow.xaml.Q01");
        using var r=q.ExecuteReader();
        while(r.Read())
        {
            // Expects eleven columns in a fixed order. An unparsable date leaves due at default,
            // and both that and an empty string fall back to today.
            DateTime due; DateTime.TryParse(r.GetString(5),out due);
            _rows.Add(new Row{Id=r.GetString(0),Name=r.GetString(1),Vendor=r.GetString(2),Amount=Convert.ToDecimal(r.GetDouble(3)),Frequency=r.GetString(4),NextDue=due==default?DateTime.Today:r.GetString(5)==""?DateTime.Today:due,ExpenseGL=r.GetString(6),Terms=r.GetString(7),Description=r.GetString(8),Auto=r.GetInt32(9)!=0,Active=r.GetInt32(10)!=0});
        }
        // Example: 1 row gives "1 recurring bill schedule."; 3 rows give "3 recurring bill
        // schedules.".
        StatusText.Text=$"{_rows.Count:N0} recurring bill schedule{(_rows.Count==1?"":"s")}.";
    }
    /// <summary>
    /// Uses the selected ComboBoxItem's content when there is one, otherwise the free text typed
    /// into the combo.
    /// </summary>
    private static string ComboText(ComboBox b)=>b.SelectedItem is ComboBoxItem i?i.Content?.ToString()??"":b.Text;
    /// <summary>
    /// Keeps the first space-separated token, so "6100 Rent Expense" becomes "6100". Empty or
    /// all-space input gives "".
    /// </summary>
    private static string Gl(string s)=>s.Trim().Split(' ',StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"";

    private void Save_Click(object sender,System.Windows.RoutedEventArgs e)
    {
        try
        {
            var name=NameBox.Text.Trim();var vendor=VendorBox.Text.Trim();
            if(name==""||vendor==""){throw new InvalidOperationException("Name and Vendor are required.");}
            // The amount is parsed as currency in the current culture, so "$1,250.00" is accepted.
            // Zero and negative amounts are rejected.
            if(!decimal.TryParse(AmountBox.Text,NumberStyles.Currency,CultureInfo.CurrentCulture,out var amt)||amt<=0){throw new InvalidOperationException("Enter a valid amount.");}
            if(NextDueBox.SelectedDate==null){throw new InvalidOperationException("Next Due Date is required.");}
            var gl=Gl(ExpenseGlBox.Text);

            PurchasingMutationService.SaveRecurringBill(new RecurringBillMutationRequest(_editingId,name,vendor,amt,ComboText(FrequencyBox),NextDueBox.SelectedDate.Value,ComboText(TermsBox),gl,DescriptionBox.Text.Trim(),AutoCreateBox.IsChecked==true));
            // The editor is cleared and the grid reloaded only after the service call succeeds.
            // Any exception, including these validation ones, ends up in the warning box with the
            // typed values left intact.
            ClearEditor(); LoadRows();
        } catch(Exception ex){System.Windows.MessageBox.Show(ex.Message,"Recurring Bills",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);}
    }
    private void EditRow(Row row)
    {
        _editingId=row.Id;
        // The amount is written with two decimals and no currency symbol, which the currency parse
        // in Save_Click reads back.
        NameBox.Text=row.Name;VendorBox.Text=row.Vendor;AmountBox.Text=row.Amount.ToString("0.00");
        SelectCombo(FrequencyBox,row.Frequency);NextDueBox.SelectedDate=row.NextDue;SelectCombo(TermsBox,row.Terms);ExpenseGlBox.Text=row.ExpenseGL;DescriptionBox.Text=row.Description;AutoCreateBox.IsChecked=row.Auto;
    }
    /// <summary>
    /// Matching ignores case. If no item matches, the combo keeps its previous selection.
    /// </summary>
    private static void SelectCombo(ComboBox b,string v){foreach(ComboBoxItem i in b.Items.OfType<ComboBoxItem>()){if(string.Equals(i.Content?.ToString(),v,StringComparison.OrdinalIgnoreCase)){b.SelectedItem=i;return;}}}
    private void ClearEditor(){_editingId=null;NameBox.Text="";VendorBox.Text="";AmountBox.Text="0.00";FrequencyBox.SelectedIndex=2;NextDueBox.SelectedDate=DateTime.Today.AddMonths(1);TermsBox.SelectedIndex=3;ExpenseGlBox.Text="";DescriptionBox.Text="";AutoCreateBox.IsChecked=true;}
    private void Clear_Click(object sender,System.Windows.RoutedEventArgs e)=>ClearEditor();
    private void Delete_Click(object sender,System.Windows.RoutedEventArgs e)
    {
        if(ScheduleGrid.SelectedItem is not Row row) return;
        if(System.Windows.MessageBox.Show("Delete recurring schedule '"+row.Name+"'?","Recurring Bills",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Warning)!=System.Windows.MessageBoxResult.Yes) return;
        // Reloads and then clears the editor only if the delete succeeds.
        try { PurchasingMutationService.DeleteRecurringBill(row.Id,row.Name,row.Vendor); LoadRows(); ClearEditor(); } catch(Exception ex){System.Windows.MessageBox.Show(ex.Message,"Recurring Bills",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);}
    }
    private void CreateDue_Click(object sender,System.Windows.RoutedEventArgs e)
    {
        int count=RecurringBillService.CreateDueDrafts();
        System.Windows.MessageBox.Show(count==0?"No recurring bills are due.":$"Created {count} draft vendor bill{(count==1?"":"s")} in Purchases / A/P.","Recurring Bills",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);
        LoadRows();
        // Drafting advances due dates, so the open editor's date is refreshed. Otherwise a later
        // save would send the old date back.
        if(_editingId!=null&&_rows.FirstOrDefault(x=>x.Id==_editingId) is Row edited) NextDueBox.SelectedDate=edited.NextDue;
    }
    private void ScheduleGrid_MouseDoubleClick(object sender,System.Windows.Input.MouseButtonEventArgs e){if(ScheduleGrid.SelectedItem is Row row) EditRow(row);}
    private void Close_Click(object sender,System.Windows.RoutedEventArgs e)=>Close();
    private sealed class Row
    {
        public string Id {get;set;}="";public string Name {get;set;}="";public string Vendor {get;set;}="";public decimal Amount {get;set;}public string Frequency {get;set;}="";public DateTime NextDue {get;set;}public string ExpenseGL {get;set;}="";public string Terms {get;set;}="";public string Description {get;set;}="";public bool Auto {get;set;}public bool Active {get;set;}
        /// <summary>
        /// Read-only display forms for the grid: currency amount, MM/dd/yyyy date and Yes/No flags.
        /// </summary>
        public string AmountDisplay=>Amount.ToString("C2");public string NextDueDisplay=>NextDue.ToString("MM/dd/yyyy");public string AutoText=>Auto?"Yes":"No";public string ActiveText=>Active?"Yes":"No";
    }
}
