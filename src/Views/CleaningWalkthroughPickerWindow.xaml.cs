/*
 * Lists cleaning walkthroughs in a grid and lets the user pick one, closing as a dialog with the
 * chosen row's Id in SelectedId. The grid is bound to the collection before LoadRows fills it, so
 * rows show as they are added. Double-click goes through the same checks as the Open button.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class CleaningWalkthroughPickerWindow : Window
{
    private readonly ObservableCollection<CleaningWalkthroughListRow> _rows = new();
    /// <summary>
    /// Stays empty unless Open confirms a selection, so callers should read it only after
    /// ShowDialog returns true.
    /// </summary>
    public string SelectedId { get; private set; } = "";
    public CleaningWalkthroughPickerWindow()
    {
        InitializeComponent();
        WalkthroughGrid.ItemsSource = _rows;
        LoadRows();
    }
    private void LoadRows()
    {
        // Columns are read by position: 0 Id, 1 number, 2 date text, 3 customer, 4 address, 5
        // status.
        using var q = ViewReadQueryService.Create("CleaningWalkthroughPickerWindow.xaml.Q01");
        using var rd = q.ExecuteReader();
        while (rd.Read())
        {
            // On a failed parse d stays default. For example, "n/a" gives DateTime.MinValue, which
            // the row shows as today's date.
            DateTime.TryParse(rd.GetString(2), out var d);
            _rows.Add(new CleaningWalkthroughListRow
            {
                Id = rd.GetString(0),
                WalkthroughNo = rd.GetString(1),
                WalkthroughDate = d == default ? DateTime.Today : d,
                Customer = rd.GetString(3),
                PropertyAddress = rd.GetString(4),
                Status = rd.GetString(5)
            });
        }
    }
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (WalkthroughGrid.SelectedItem is not CleaningWalkthroughListRow row)
        {
            MessageBox.Show("Select a walkthrough first.", "Cleaning Walkthrough", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedId = row.Id;
        // Setting DialogResult closes a window shown with ShowDialog and makes it return true.
        DialogResult = true;
    }
    private void WalkthroughGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Open_Click(sender, e);
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
