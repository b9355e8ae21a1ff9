/*
 * Lets a user view and edit a twelve-month budget for each account in one year, in a grid bound to
 * a shared row collection. LoadBudget fills that collection from an account query, keeps only
 * profit-and-loss types, and then overlays the saved monthly amounts for the year. The copy,
 * prior-actuals and spread handlers rewrite month values in place. Nothing is stored until
 * SaveBudget sends every row's twelve months to the mutation service. Every button handler except
 * Load first passes the Budget Edit permission check.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class BudgetView : UserControl
{
    /// <summary>
    /// The grid binds to these rows. Clearing and refilling them in LoadBudget refreshes the grid,
    /// and every other method reads or edits these same objects.
    /// </summary>
    private readonly ObservableCollection<BudgetAccountRow> _rows = new();

    /// <summary>
    /// The constructor sets the year to today's year in invariant digits and binds the grid before
    /// loading, so the first load uses a year the parser accepts.
    /// </summary>
    public BudgetView()
    {
        InitializeComponent();
        YearBox.Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
        BudgetGrid.ItemsSource = _rows;
        LoadBudget();
    }

    /// <summary>
    /// Accepts only whole years from 2000 to 2200 and throws otherwise. Callers read the year
    /// before touching rows, so a bad entry shows a message and changes nothing.
    /// </summary>
    private int BudgetYear() =>
        int.TryParse(YearBox.Text, out var year) && year is >= 2000 and <= 2200
            ? year
            : throw new InvalidOperationException("Enter a valid budget year.");

    private static bool IsBudgetAccount(string type) => AccountClassificationService.IsProfitAndLoss(type);

    /// <summary>
    /// PriorActuals_Click measures these two types as credit minus debit. Every other type uses
    /// debit minus credit.
    /// </summary>
    private static bool IsIncomeAccount(string type) => type is "Revenue" or "Other Income";

    private void LoadBudget()
    {
        var year = BudgetYear();
        // Rows are cleared only after the year has parsed, so an invalid year leaves the grid as
        // it was.
        _rows.Clear();
        using (var list = ViewReadQueryService.Create("BudgetView.xaml.Q01"))
        using (var reader = list.ExecuteReader())
        {
            while (reader.Read())
            {
                var type = reader.GetString(2);
                // Accounts whose type the classification service does not count as profit and loss
                // get no row.
                if (IsBudgetAccount(type))
                    _rows.Add(new BudgetAccountRow { GL = reader.GetString(0), AccountName = reader.GetString(1), Type = type });
            }
        }
        using var command = ViewReadQueryService.Create("BudgetView.xaml.Q02");
        command.Parameters.AddWithValue("$y", year);
        using var values = command.ExecuteReader();
        // Looks up rows by GL, ignoring case. ToDictionary throws if two rows share a GL in that
        // sense. Saved amounts whose GL has no row are skipped.
        var index = _rows.ToDictionary(x => x.GL, StringComparer.OrdinalIgnoreCase);
        while (values.Read())
        {
            if (index.TryGetValue(values.GetString(0), out var row))
                row.SetMonthValue(values.GetInt32(1), Convert.ToDecimal(values.GetDouble(2)));
        }
        StatusText.Text = $"{_rows.Count:N0} budget accounts loaded for {year}.";
    }

    private void SaveBudget()
    {
        // The first call ends a pending cell edit and the second ends the row edit, so values
        // still being typed reach the rows before they are read.
        BudgetGrid.CommitEdit();
        BudgetGrid.CommitEdit();
        var year = BudgetYear();
        // Sends every month of every row, for example 40 rows give 480 lines.
        var lines = _rows.SelectMany(row => Enumerable.Range(1, 12)
            .Select(month => new BudgetSaveLine(row.GL, month, row.GetMonth(month)))).ToList();
        MasterDataMutationService.SaveBudget(year, lines);
        StatusText.Text = $"Budget {year} saved at {DateTime.Now:t}.";
    }

    private void CopyPrior_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Budget", "Edit"), "copy a prior-year budget")) return;
        try
        {
            var year = BudgetYear();
            using var command = ViewReadQueryService.Create("BudgetView.xaml.Q03");
            command.Parameters.AddWithValue("$y", year - 1);
            using var reader = command.ExecuteReader();
            var index = _rows.ToDictionary(x => x.GL, StringComparer.OrdinalIgnoreCase);
            // Counts matched prior-year values only. Months with no match keep their current
            // amount rather than being cleared.
            int count = 0;
            while (reader.Read())
            {
                if (!index.TryGetValue(reader.GetString(0), out var row)) continue;
                row.SetMonthValue(reader.GetInt32(1), Convert.ToDecimal(reader.GetDouble(2))); count++;
            }
            StatusText.Text = count == 0 ? $"No saved budget found for {year - 1}." : $"Copied {year - 1} budget into {year}. Save when ready.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void PriorActuals_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Budget", "Edit"), "use prior actuals in a budget")) return;
        try
        {
            var year = BudgetYear();
            // An adjustment that does not parse counts as 0, giving factor 1. An entry of 10 gives
            // factor 1.10.
            if (!decimal.TryParse(AdjustmentBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var adjustment)) adjustment = 0;
            var factor = 1m + adjustment / 100m;
            foreach (var row in _rows)
            {
                for (int month = 1; month <= 12; month++)
                {
                    // Covers the first to the last day of that month in the prior year. For
                    // example, budget year 2025, month 2 queries 2024-02-01 to 2024-02-29.
                    var first = new DateTime(year - 1, month, 1);
                    var last = new DateTime(year - 1, month, DateTime.DaysInMonth(year - 1, month));
                    // Runs one query per account per month, so 50 accounts run 600 queries. Only
                    // the first result row is read.
                    using var command = ViewReadQueryService.Create("BudgetView.xaml.Q04");
                    command.Parameters.AddWithValue("$g", row.GL);
                    command.Parameters.AddWithValue("$f", first.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("$t", last.ToString("yyyy-MM-dd"));
                    using var reader = command.ExecuteReader(); reader.Read();
                    decimal debit = Convert.ToDecimal(reader.GetDouble(0)), credit = Convert.ToDecimal(reader.GetDouble(1));
                    // Example: an income account with credit 5000 and debit 200 gives 4800, and
                    // with factor 1.10 that is 5280.00.
                    decimal amount = IsIncomeAccount(row.Type) ? credit - debit : debit - credit;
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
            // Each month gets the target divided by 12, rounded to cents. If row.Annual is the sum
            // of the months, a target of 1000 gives 83.33 each, a total of 999.96, and December
            // gets the remaining 0.04, ending at 83.37.
            var one = Math.Round(annual / 12m, 2);
            for (int month = 1; month <= 12; month++) row.SetMonthValue(month, one);
            var diff = annual - row.Annual;
            if (diff != 0) row.SetMonthValue(12, row.Dec + diff);
            StatusText.Text = $"Spread {annual:C2} across {row.GL} {row.AccountName}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Loading needs no permission check and reloads the grid, replacing any edits that were not
    /// saved.
    /// </summary>
    private void Load_Click(object sender, RoutedEventArgs e) { try { LoadBudget(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Warning); } }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Here the permission check runs inside the try, so an exception it raises also
            // appears as a message.
            if (!PermissionUiGuard.Allow(PermissionService.Code("Budget", "Edit"), "save a budget")) return;
            SaveBudget();
            MessageBox.Show("Budget saved.", "IxvoLor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
