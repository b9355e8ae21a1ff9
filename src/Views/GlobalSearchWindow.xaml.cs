/*
 * Searches several business areas for one typed term, lists the matches in a grid, and lets the
 * user open the area a chosen row belongs to. RunSearch clears the shared result collection and
 * builds a contains pattern and an optional numeric amount from the term. It then queries each
 * area only when the user may navigate there and, for some areas, only when the business profile
 * fits. Every reader row passes through Add, which caps the list at 100, so areas queried earlier
 * fill the list first. Opening a row passes its Target to the owning MainWindow and ends the
 * dialog with a true result.
 */
using IxvoLor.App.Services;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace IxvoLor.App.Views;

public partial class GlobalSearchWindow : Window
{
    /// <summary>
    /// Trimmed constructor term, or empty when none is given; when it is blank or whitespace,
    /// Loaded skips the automatic search.
    /// </summary>
    private readonly string _initialTerm;
    /// <summary>
    /// Bound as the grid's ItemsSource, so RunSearch clearing it and Add appending to it update the
    /// grid directly.
    /// </summary>
    private readonly ObservableCollection<SearchResultRow> _results = new();

    public GlobalSearchWindow(string? initialTerm = null)
    {
        InitializeComponent();
        ResultsGrid.ItemsSource = _results;
        _initialTerm = initialTerm?.Trim() ?? "";
        SearchBox.Text = _initialTerm;
        // Focus and the first search wait for Loaded so the controls are on screen; selecting the
        // text lets typing replace the prefilled term.
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            if (!string.IsNullOrWhiteSpace(_initialTerm)) RunSearch();
        };
    }

    private void Search_Click(object sender, RoutedEventArgs e) => RunSearch();

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        RunSearch();
        // Marking Enter as handled stops the key from being processed further once the search has
        // run.
        e.Handled = true;
    }

    private void RunSearch()
    {
        // Cleared before the length check, so a too-short term also empties the previous results.
        _results.Clear();
        var term = SearchBox.Text.Trim();
        if (term.Length < 2)
        {
            StatusText.Text = "Enter at least 2 characters.";
            return;
        }

        // Wrapping in % gives the SQL LIKE wildcard form, so a field can match the term anywhere
        // inside it.
        var likeTerm = "%" + term + "%";
        double? amountValue = null;
        // The dollar sign is stripped, and commas are dropped as group separators unless the
        // current culture uses a comma as its decimal mark; in en-US "$1,250.50" becomes "1250.50"
        // and parses to 1250.5. If the current culture cannot parse the text, invariant culture is
        // tried, and words such as "smith" leave amountValue null.
        var clean = term.Replace("$", "").Trim();
        if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",") clean = clean.Replace(",", "");
        if (double.TryParse(clean, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var parsedAmount)
            || double.TryParse(clean, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsedAmount))
        {
            amountValue = parsedAmount;
        }

        var contactsAllowed = PermissionService.CanNavigate("Contacts");
        var customersAllowed = PermissionService.CanNavigate("CustomerCenter");
        var vendorsAllowed = PermissionService.CanNavigate("VendorCenter");
        if (contactsAllowed || customersAllowed || vendorsAllowed)
        {
            // The query service receives all three permission flags so it can limit contacts to
            // the areas the user may open.
            using var contactsCmd = ViewReadQueryService.CreateGlobalContactSearch(contactsAllowed, customersAllowed, vendorsAllowed);
            contactsCmd.Parameters.AddWithValue("$q", likeTerm);
            using var contactsReader = contactsCmd.ExecuteReader();
            while (contactsReader.Read())
            {
                var type = contactsReader.GetString(1);
                // If only vendors are allowed the target is VendorCenter, and if only customers
                // are allowed it is CustomerCenter. Otherwise the type column decides: "Vendor" in
                // any case goes to VendorCenter and anything else to CustomerCenter.
                var target = vendorsAllowed && !customersAllowed ? "VendorCenter" :
                    customersAllowed && !vendorsAllowed ? "CustomerCenter" :
                    type.Equals("Vendor", StringComparison.OrdinalIgnoreCase) ? "VendorCenter" : "CustomerCenter";
                // Non-blank columns 2 to 4 are joined with bullets, so "a", "", "c" yields "a •
                // c".
                var detail = string.Join(" • ", new[] { contactsReader.GetString(2), contactsReader.GetString(3), contactsReader.GetString(4) }.Where(x => !string.IsNullOrWhiteSpace(x)));
                // Column 0 fills both the number and the name cells.
                Add(type, contactsReader.GetString(0), "", contactsReader.GetString(0), "", "", detail, target);
            }
        }

        if (BusinessProfileService.UsesJobs
            && PermissionService.CanNavigate("Jobs"))
        {
            using var jobsCmd = ViewReadQueryService.Create("GlobalSearchWindow.xaml.Q01");
            jobsCmd.Parameters.AddWithValue("$q", likeTerm);
            using var jobsReader = jobsCmd.ExecuteReader();
            while (jobsReader.Read())
            {
                // Columns 5 and 6 are joined with an arrow and blanks are skipped; column 4 is not
                // shown.
                Add("Job", jobsReader.GetString(0), DisplayDate(jobsReader.GetString(1)), jobsReader.GetString(2), jobsReader.GetString(3), "",
                    string.Join(" → ", new[] { jobsReader.GetString(5), jobsReader.GetString(6) }.Where(x => !string.IsNullOrWhiteSpace(x))), "Jobs");
            }
        }

        if (PermissionService.CanNavigate("Sales"))
        {
            using var cmd = ViewReadQueryService.Create("GlobalSearchWindow.xaml.Q05");
            cmd.Parameters.AddWithValue("$q", likeTerm);
            // $hasAmount tells the query whether $amount holds a parsed value, and $amount falls
            // back to 0 so the parameter is always bound.
            cmd.Parameters.AddWithValue("$hasAmount", amountValue.HasValue ? 1 : 0);
            cmd.Parameters.AddWithValue("$amount", amountValue ?? 0);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The row's type label comes from column 0, and the amount is formatted as
                // currency in the current culture. A blank job column shows "Sales / A/R";
                // otherwise the detail reads "Job " followed by the job value.
                Add(reader.GetString(0), reader.GetString(1), DisplayDate(reader.GetString(2)), reader.GetString(3), reader.GetString(4), reader.GetDouble(5).ToString("C2"),
                    string.IsNullOrWhiteSpace(reader.GetString(6)) ? "Sales / A/R" : "Job " + reader.GetString(6), "Sales");
            }
        }

        if (PermissionService.CanNavigate("Purchases"))
        {
            using var cmd = ViewReadQueryService.Create("GlobalSearchWindow.xaml.Q06");
            cmd.Parameters.AddWithValue("$q", likeTerm);
            cmd.Parameters.AddWithValue("$hasAmount", amountValue.HasValue ? 1 : 0);
            cmd.Parameters.AddWithValue("$amount", amountValue ?? 0);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A blank bill number is shown as "(no bill #)", and a blank job column falls back
                // to "Purchases / A/P".
                Add("Vendor Bill", string.IsNullOrWhiteSpace(reader.GetString(0)) ? "(no bill #)" : reader.GetString(0), DisplayDate(reader.GetString(1)), reader.GetString(2), reader.GetString(3), reader.GetDouble(4).ToString("C2"),
                    string.IsNullOrWhiteSpace(reader.GetString(5)) ? "Purchases / A/P" : "Job " + reader.GetString(5), "Purchases");
            }
        }

        // Estimates are searched only for these two profiles.
        if ((BusinessProfileService.Current == "Construction & Trades"
            || BusinessProfileService.Current == "Cleaning / Janitorial")
            && PermissionService.CanNavigate("Estimator"))
        {
            using var cmd = ViewReadQueryService.Create("GlobalSearchWindow.xaml.Q02");
            cmd.Parameters.AddWithValue("$q", likeTerm);
            cmd.Parameters.AddWithValue("$hasAmount", amountValue.HasValue ? 1 : 0);
            cmd.Parameters.AddWithValue("$amount", amountValue ?? 0);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                Add("Estimate", reader.GetString(0), DisplayDate(reader.GetString(1)), reader.GetString(2), reader.GetString(3), reader.GetDouble(4).ToString("C2"), reader.GetString(5), "Estimator");
            }
        }

        // General Business opens ProductsServices and every other profile opens Services; the same
        // choice is recomputed for each row below.
        var productServiceTarget = BusinessProfileService.Current == "General Business" ? "ProductsServices" : "Services";
        if (PermissionService.CanNavigate(productServiceTarget))
        {
            using var cmd = ViewReadQueryService.Create("GlobalSearchWindow.xaml.Q07");
            cmd.Parameters.AddWithValue("$q", likeTerm);
            cmd.Parameters.AddWithValue("$hasAmount", amountValue.HasValue ? 1 : 0);
            cmd.Parameters.AddWithValue("$amount", amountValue ?? 0);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A column 6 value of 1 marks an inventory item, whose detail adds the on-hand
                // quantity from column 5 with two decimals. Other items show columns 2 and 3, and
                // every row's status is "Active".
                var isInventory = reader.GetInt32(6) == 1;
                var target = BusinessProfileService.Current == "General Business" ? "ProductsServices" : "Services";
                var detail = isInventory
                    ? $"{reader.GetString(2)} • {reader.GetDouble(5):N2} on hand"
                    : reader.GetString(2) + " • " + reader.GetString(3);
                Add(isInventory ? "Inventory Item" : "Product / Service", reader.GetString(0), "", reader.GetString(1), "Active", reader.GetDouble(4).ToString("C2"), detail, target);
            }
        }

        if (BusinessProfileService.Current == "General Business"
            && PermissionService.CanNavigate("CashSales"))
        {
            using var cmd = ViewReadQueryService.Create("GlobalSearchWindow.xaml.Q03");
            cmd.Parameters.AddWithValue("$q", likeTerm);
            cmd.Parameters.AddWithValue("$hasAmount", amountValue.HasValue ? 1 : 0);
            cmd.Parameters.AddWithValue("$amount", amountValue ?? 0);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                Add("Cash Sale", reader.GetString(0), DisplayDate(reader.GetString(1)), reader.GetString(2), reader.GetString(3), reader.GetDouble(4).ToString("C2"), reader.GetString(5), "CashSales");
            }
        }

        if (PermissionService.CanNavigate("Journal"))
        {
            // Journal entries are matched by text only, with no amount parameters bound.
            using var cmd = ViewReadQueryService.Create("GlobalSearchWindow.xaml.Q04");
            cmd.Parameters.AddWithValue("$q", likeTerm);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                Add("Journal Entry", string.IsNullOrWhiteSpace(reader.GetString(0)) ? "(no ref)" : reader.GetString(0), DisplayDate(reader.GetString(1)), reader.GetString(2), reader.GetString(3), "",
                    string.Join(" • ", new[] { reader.GetString(4), reader.GetString(5), reader.GetString(6) }.Where(x => !string.IsNullOrWhiteSpace(x))), "Journal");
            }
        }

        // The count uses N0 and the plural is dropped for exactly one, giving "1 result."; because
        // of the cap the count never exceeds 100.
        StatusText.Text = _results.Count == 0
            ? "No IxvoLor records found for “" + term + "”."
            : $"{_results.Count:N0} result{(_results.Count == 1 ? "" : "s")}. Double-click a result to open its area.";
    }

    private void Add(string type, string number, string date, string name, string status, string amount, string detail, string target)
    {
        // Rows past 100 are dropped without notice, while the remaining readers are still read to
        // the end.
        if (_results.Count >= 100) return;
        _results.Add(new SearchResultRow(type, number, date, name, status, amount, detail, target));
    }

    /// <summary>
    /// The raw value is parsed with the current culture and reformatted as MM/dd/yyyy; text that
    /// does not parse is returned unchanged.
    /// </summary>
    private static string DisplayDate(string raw) => DateTime.TryParse(raw, out var d) ? d.ToString("MM/dd/yyyy") : raw;

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        // With no selection a message is shown and the window stays open.
        if (ResultsGrid.SelectedItem is not SearchResultRow row)
        {
            MessageBox.Show("Select a search result first.", "Search IxvoLor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Navigation happens only when the owner is a MainWindow, but DialogResult is set and the
        // window closes either way.
        if (Owner is MainWindow main)
            main.NavigateFromChild(row.Target);
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Grid row; every field is preformatted text, and Target names the area handed to
    /// NavigateFromChild.
    /// </summary>
    private sealed record SearchResultRow(string Type, string Number, string DateText, string Name, string Status, string AmountText, string Detail, string Target);
}
