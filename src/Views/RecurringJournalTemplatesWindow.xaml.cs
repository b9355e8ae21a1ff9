/*
 * Shows monthly recurring journal templates and switches one template's Active flag at a time.
 * Each toggle writes the flipped flag through the service and then reloads the whole list, so the
 * grid always shows the stored state.
 */
using IxvoLor.App.Services;
using System.Collections.ObjectModel;

namespace IxvoLor.App.Views;

public partial class RecurringJournalTemplatesWindow : System.Windows.Window
{
    private readonly ObservableCollection<RecurringJournalTemplateRow> _rows=new();
    public RecurringJournalTemplatesWindow()
    {
        InitializeComponent();
        TemplateGrid.ItemsSource=_rows;
        LoadRows();
    }
    private void LoadRows()
    {
        _rows.Clear();
        foreach(var row in RecurringJournalService.GetTemplates()) _rows.Add(row);
        StatusText.Text=$"{_rows.Count:N0} monthly template{(_rows.Count==1?"":"s")}";
    }
    private void Toggle_Click(object sender,System.Windows.RoutedEventArgs e)
    {
        if(TemplateGrid.SelectedItem is not RecurringJournalTemplateRow row)
        {
            System.Windows.MessageBox.Show("Select a recurring template first.","Recurring Journal");
            return;
        }
        // Sends the opposite of the row's current flag, so one click turns an active template off
        // and an inactive one on.
        RecurringJournalService.SetActive(row.Id,!row.Active);
        LoadRows();
    }
    private void Close_Click(object sender,System.Windows.RoutedEventArgs e)=>Close();
}
