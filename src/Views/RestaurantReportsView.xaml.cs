/*
 * A user control that builds a restaurant report, chosen by name and date range through
 * RestaurantReportsService, shows it in a grid and can export it to CSV. Reports run on load, on
 * the Run button and on selection change once loaded. Each successful run replaces _current,
 * updates the title, period and row count, and logs the view through AuditService. Export writes
 * whatever table is in _current.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class RestaurantReportsView : UserControl
{
    /// <summary>
    /// Starts with no columns, so export does nothing until a run succeeds. A failed run leaves the
    /// previous table in place.
    /// </summary>
    private DataTable _current = new();

    public RestaurantReportsView()
    {
        InitializeComponent();
        foreach (var n in RestaurantReportsService.ReportNames) ReportBox.Items.Add(n);
        ReportBox.SelectedIndex = 0;
        var now = DateTime.Today;
        FromBox.SelectedDate = new DateTime(now.Year, now.Month, 1);
        ToBox.SelectedDate = now;
        // The IsLoaded check in ReportBox_SelectionChanged stops selection changes made before
        // loading from running a report, so this handler runs the first one.
        Loaded += (_, _) => RunReport();
    }

    private void ReportBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) RunReport(); }
    private void Run_Click(object sender, RoutedEventArgs e) => RunReport();

    private void RunReport()
    {
        try
        {
            // Missing dates fall back to the first of the current month and today. Only the date
            // part is kept.
            var start = (FromBox.SelectedDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
            var end = (ToBox.SelectedDate ?? DateTime.Today).Date;
            var name = ReportBox.SelectedItem?.ToString() ?? RestaurantReportsService.ReportNames[0];
            _current = RestaurantReportsService.Build(name, start, end);
            ReportGrid.ItemsSource = _current.DefaultView;
            TitleText.Text = name;
            PeriodText.Text = $"{start:MM/dd/yyyy} through {end:MM/dd/yyyy}";
            // For example, 1 row gives "1 report row" and 1200 rows give "1,200 report rows".
            StatusText.Text = $"{_current.Rows.Count:N0} report row{(_current.Rows.Count == 1 ? "" : "s")}";
            AuditService.Log("VIEW", "Restaurant Report", name, PeriodText.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Restaurant Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_current.Columns.Count == 0) return;
        var dialog = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = $"Restaurant_{Safe(TitleText.Text)}_{DateTime.Today:yyyyMMdd}.csv" };
        if (dialog.ShowDialog() != true) return;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", _current.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))));
        // Null cells are written as empty quoted fields.
        foreach (DataRow r in _current.Rows) sb.AppendLine(string.Join(",", r.ItemArray.Select(x => Csv(x?.ToString() ?? ""))));
        try
        {
            // Passing true makes the encoding write a UTF-8 byte order mark.
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
            StatusText.Text = "Exported " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "Restaurant Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Non-alphanumeric characters become underscores, so "Sales by Day" becomes "Sales_by_Day".
    /// </summary>
    private static string Safe(string s) => string.Concat(s.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_'));
}
