/*
 * Previews and prints a report from a DataTable. Which constructor is used decides whether the
 * general layout or the profitability layout is used for both the on-screen document and printing.
 * The table is copied on construction, so later changes to the caller's table do not reach the
 * preview or the printout.
 */
using System.Data;
using IxvoLor.App.Services;
using IxvoLor.App.Models;

namespace IxvoLor.App.Views;

public partial class ReportPreviewWindow : System.Windows.Window
{
    private readonly string _title;
    private readonly string _period;
    private readonly DataTable _table;
    /// <summary>
    /// Null means the general report path. It is set only by the profitability constructor.
    /// </summary>
    private readonly ProfitabilityDashboardSnapshot? _profitability;

    public ReportPreviewWindow(string title,string period,DataTable table)
    {
        InitializeComponent();
        _title=title;_period=period;_table=table.Copy();
        TitleText.Text=title+" • "+period;
        PreviewReader.Document=ReportPrintService.BuildDocument(_title,_period,_table);
    }

    public ReportPreviewWindow(string title,string period,DataTable table,ProfitabilityDashboardSnapshot profitability)
    {
        InitializeComponent();
        _title=title;_period=period;_table=table.Copy();_profitability=profitability;
        TitleText.Text=title+" • "+period;
        // The profitability layout takes no title. The title is used only in the window heading.
        PreviewReader.Document=ReportPrintService.BuildProfitabilityDocument(_period,_table,_profitability);
    }

    private void Print_Click(object sender,System.Windows.RoutedEventArgs e)
    {
        try{
            // The same null check as the constructors picks the print routine, so the printout
            // matches the layout shown. Print errors appear as a warning and the window stays
            // open.
            if(_profitability==null) ReportPrintService.Print(_title,_period,_table);
            else ReportPrintService.PrintProfitability(_period,_table,_profitability);
        }
        catch(Exception ex){System.Windows.MessageBox.Show(ex.Message,"Print Report",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);}
    }
    private void Close_Click(object sender,System.Windows.RoutedEventArgs e)=>Close();
}
