/*
 * Lists the recurring journal entries due through the end of a chosen month and posts the ones the
 * user ticks. The date passed in is first moved to its month end by the service, and that date
 * drives both the heading and the due query. Posting asks for confirmation with the selected count
 * and debit total. On success it sets DialogResult to true, so the caller can tell a post
 * happened.
 */
using IxvoLor.App.Services;
using System.Collections.ObjectModel;

namespace IxvoLor.App.Views;

public partial class RecurringJournalReviewWindow : System.Windows.Window
{
    private readonly ObservableCollection<RecurringJournalDueRow> _rows=new();
    private readonly DateTime _through;
    public RecurringJournalReviewWindow(DateTime through)
    {
        InitializeComponent();
        _through=RecurringJournalService.MonthEnd(through);
        HeadingText.Text=$"Recurring Journal Entries — through {_through:MMMM yyyy}";
        ReviewGrid.ItemsSource=_rows;
        LoadRows();
    }
    private void LoadRows()
    {
        _rows.Clear();
        foreach(var row in RecurringJournalService.GetDue(_through)) _rows.Add(row);
        // The total sums Debits over every listed row, not just the selected ones.
        SummaryText.Text=$"{_rows.Count:N0} entr{(_rows.Count==1?"y":"ies")} ready • {_rows.Sum(x=>x.Debits):C2}";
    }
    private void Post_Click(object sender,System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Commits any pending cell edit, such as a checkbox just clicked, so Selected is up to
            // date before the rows are filtered.
            ReviewGrid.CommitEdit();
            var selected=_rows.Where(x=>x.Selected).ToList();
            if(selected.Count==0)
            {
                System.Windows.MessageBox.Show("Select at least one recurring entry to post.","Recurring Journal");
                return;
            }
            decimal total=selected.Sum(x=>x.Debits);
            if(System.Windows.MessageBox.Show($"Post {selected.Count:N0} recurring journal entr{(selected.Count==1?"y":"ies")} totaling {total:C2}?","Recurring Journal",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Question)!=System.Windows.MessageBoxResult.Yes) return;
            int posted=RecurringJournalService.PostSelected(selected);
            System.Windows.MessageBox.Show($"Posted {posted:N0} recurring journal entr{(posted==1?"y":"ies")}.","Recurring Journal",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);
            // Reached only after PostSelected returns. If it throws, the error is shown and the
            // window stays open.
            DialogResult=true;
        }
        catch(Exception ex){System.Windows.MessageBox.Show(ex.Message,"Recurring Journal",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Error);}
    }
    private void Cancel_Click(object sender,System.Windows.RoutedEventArgs e)=>DialogResult=false;
}
