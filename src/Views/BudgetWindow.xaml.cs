/*
 * Offers a window for editing a twelve-month budget for each account in one year, with every row
 * held in a collection the grid binds to. LoadBudget lists every account the first query returns,
 * then overlays the saved monthly amounts for the chosen year. The copy, prior-actuals and spread
 * actions rewrite month values in place, and only SaveBudget writes them out, as one line per
 * account and month. The year box is parsed before any work, and the edit actions require the
 * Budget Edit permission.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class BudgetWindow : Window
{
    /// <summary>
    /// This is the shared collection behind the grid. LoadBudget rebuilds it, and the other
    /// handlers change the same row objects in place.
    /// </summary>
    private readonly ObservableCollection<BudgetAccountRow> _rows = new();

    /// <summary>
    /// The year box starts at the current year so that the first LoadBudget call has a year within
    /// the accepted range.
    /// </summary>
    public BudgetWindow()
    {
        InitializeComponent();
        YearBox.Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
        BudgetGrid.ItemsSource = _rows;
        LoadBudget();
    }

    /// <summary>
    /// Any text that is not a whole year from 2000 to 2200 throws, and the handlers show that as a
    /// message before any row changes.
    /// </summary>
    private int BudgetYear() =>
        int.TryParse(YearBox.Text, out var year) && year is >= 2000 and <= 2200
            ? year
            : throw new InvalidOperationException("Enter a valid budget year.");

    private void LoadBudget()
    {
        var year = BudgetYear();
        // Clearing happens after the year check, so a rejected year leaves the loaded rows
        // untouched.
        _rows.Clear();
        using (var list = ViewReadQueryService.Create("BudgetWindow.xaml.Q01"))
        using (var reader = list.ExecuteReader())
        while (reader.Read())
        {
            // Every account row from the query is added, whatever its type.
            _rows.Add(new BudgetAccountRow
            {
                GL = reader.GetString(0),
                AccountName = reader.GetString(1),
                Type = reader.GetString(2)
            });
        }
        using var command = ViewReadQueryService.Create("BudgetWindow.xaml.Q02");
        command.Parameters.AddWithValue("$y", year);
        using var values = command.ExecuteReader();
        // Builds a case-insensitive GL lookup. A duplicate GL makes ToDictionary throw, and saved
        // values for a GL with no row are ignored.
        var index = _rows.ToDictionary(x => x.GL, StringComparer.OrdinalIgnoreCase);
        while (values.Read())
        {
            if (index.TryGetValue(values.GetString(0), out var row))
                row.SetMonthValue(values.GetInt32(1),
                    Convert.ToDecimal(values.GetDouble(2)));
        }
        StatusText.Text = $"{_rows.Count:N0} budget accounts loaded for {year}.";
    }

    private void SaveBudget()
    {
        // The first call commits the open cell edit and the second commits the row, so typed
        // values are in the rows before saving.
        BudgetGrid.CommitEdit();
        BudgetGrid.CommitEdit();
        var year = BudgetYear();
        // Builds one save line for each account and month, so 30 accounts produce 360 lines.
        var lines = _rows.SelectMany(row => Enumerable.Range(1, 12)
            .Select(month => new BudgetSaveLine(row.GL, month,
                row.GetMonth(month)))).ToList();
        MasterDataMutationService.SaveBudget(year, lines);
        StatusText.Text = $"Budget {year} saved at {DateTime.Now:t}.";
    }

    private void CopyPrior_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Budget", "Edit"), "copy a prior-year budget")) return;
        try
        {
            var year = BudgetYear();
            using var command = ViewReadQueryService.Create("BudgetWindow.xaml.Q03");
            command.Parameters.AddWithValue("$y", year - 1);
            using var reader = command.ExecuteReader();
            var index = _rows.ToDictionary(x => x.GL, StringComparer.OrdinalIgnoreCase);
            // Counts only values that matched a row, and that count chooses the status text.
            // Months without a matching value are left as they were.
            int count = 0;
            while (reader.Read())
            {
                if (!index.TryGetValue(reader.GetString(0), out var row)) continue;
                row.SetMonthValue(reader.GetInt32(1),
                    Convert.ToDecimal(reader.GetDouble(2)));
                count++;
            }
            StatusText.Text = count == 0 ? $"No saved budget found for {year - 1}." :
                $"Copied {year - 1} budget into {year}. Save when ready.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void PriorActuals_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Budget", "Edit"), "use prior actuals in a budget")) return;
        try
        {
            var year = BudgetYear();
            // A blank or invalid adjustment becomes 0, giving factor 1. An entry of -5 gives
            // factor 0.95.
            if (!decimal.TryParse(AdjustmentBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var adjustment)) adjustment = 0;
            var factor = 1m + adjustment / 100m;
            foreach (var row in _rows)
            {
                for (int month = 1; month <= 12; month++)
                {
                    // Uses the whole month in the prior year, for example budget year 2026, month
                    // 4 spans 2025-04-01 to 2025-04-30.
                    var first = new DateTime(year - 1, month, 1);
                    var last = new DateTime(year - 1, month, DateTime.DaysInMonth(year - 1, month));
                    // Issues one query per row per month, and the loop reads only its first result
                    // row.
                    using var command = ViewReadQueryService.Create("BudgetWindow.xaml.Q04");
                    command.Parameters.AddWithValue("$g", row.GL);
                    command.Parameters.AddWithValue("$f", first.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("$t", last.ToString("yyyy-MM-dd"));
                    using var reader = command.ExecuteReader(); reader.Read();
                    decimal debit = Convert.ToDecimal(reader.GetDouble(0)),
                        credit = Convert.ToDecimal(reader.GetDouble(1));
                    // Revenue and Other Income use credit minus debit, and all other types use
                    // debit minus credit. For example, an expense with debit 1200 and credit 100
                    // gives 1100, which becomes 1045.00 at factor 0.95.
                    bool income = row.Type is "Revenue" or "Other Income";
                    decimal amount = income ? credit - debit : debit - credit;
                    row.SetMonthValue(month, Math.Round(amount * factor, 2));
                }
            }
            StatusText.Text = $"Built {year} budget from {year - 1} actuals with {adjustment:0.##}% adjustment. Save when ready.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Spread_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Budget", "Edit"), "spread a budget amount")) return;
        try
        {
            if (BudgetGrid.SelectedItem is not BudgetAccountRow row) throw new InvalidOperationException("Select an account row first.");
            if (!decimal.TryParse(AnnualTargetBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out var annual))
                throw new InvalidOperationException("Enter a valid Annual Target.");
            // Monthly amounts are rounded to cents. If row.Annual totals the months, a target of
            // 100 gives 8.33 each, a total of 99.96, and December is raised by 0.04 to 8.37.
            var one = Math.Round(annual / 12m, 2);
            for (int month = 1; month <= 12; month++) row.SetMonthValue(month, one);
            var diff = annual - row.Annual;
            if (diff != 0) { row.SetMonthValue(12, row.Dec + diff); }
            StatusText.Text = $"Spread {annual:C2} across {row.GL} {row.AccountName}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Reloading requires no permission and discards unsaved edits in the grid.
    /// </summary>
    private void Load_Click(object sender, RoutedEventArgs e) { try { LoadBudget(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Warning); } }
    /// <summary>
    /// The permission check sits inside the try, so an exception it raises is shown like a save
    /// failure.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) { try { if (!PermissionUiGuard.Allow(PermissionService.Code("Budget", "Edit"), "save a budget")) return; SaveBudget(); MessageBox.Show("Budget saved.", "IxvoLor", MessageBoxButton.OK, MessageBoxImage.Information); } catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Warning); } }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
