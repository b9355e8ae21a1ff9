/*
 * Shows a dialog that records a cost against a job, either as a new expense or as a correction of
 * an existing one. The constructor fills the account, expense-type, payee and cost-line lists
 * before it applies defaults or loads the stored expense, because every selection helper searches
 * those lists. Choosing an expense type looks up its GL number in _typeGl and selects the matching
 * expense account. Save_Click checks the entered values, packs them into JobExpensePostingData and
 * hands them to JobExpensePostingService. On success it closes with DialogResult true; on any
 * failure it shows a message box and leaves the window open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class JobExpenseWindow : Window
{
    private readonly string _jobNo;
    private readonly string _customer;
    private readonly string _expenseId;
    /// <summary>
    /// Maps each expense-type label in ExpenseTypeBox to its GL number. It is case-insensitive so a
    /// stored type string matches its label even if the case differs.
    /// </summary>
    private readonly Dictionary<string, string> _typeGl = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Passing a null id selects new-expense mode.
    /// </summary>
    public JobExpenseWindow(string jobNo, string customer) : this(jobNo, customer, null) { }

    public JobExpenseWindow(string jobNo, string customer, string? expenseId)
    {
        InitializeComponent();
        _jobNo = jobNo;
        _customer = customer;
        // A null id is stored as "", so later code only needs IsNullOrWhiteSpace to tell new from
        // correction mode.
        _expenseId = expenseId ?? "";

        JobHeading.Text = "Job " + _jobNo + "  •  " + _customer;

        // These lists must be filled before the defaults or LoadExisting run, since selecting an
        // item only works if it is already in Items.
        LoadAccounts();
        ConfigureExpenseTypes();
        LoadPayees();
        LoadCostLines();

        if (string.IsNullOrWhiteSpace(_expenseId))
        {
            DateBox.SelectedDate = DateTime.Today;
            ExpenseTypeBox.SelectedIndex = 0;
            // Only the text is set here. At save time, AccountNumber reduces it to "1010".
            PaidWithBox.Text = "1010 — Operating Checking";
        }
        else
        {
            Title = "Correct Job Expense - IxvoLor";
            TitleText.Text = "Correct Job Expense";
            SaveButton.Content = "POST CORRECTION";
            CorrectionReasonPanel.Visibility = Visibility.Visible;
            IntegrityHintText.Text = "Correction mode: the original Job Expense and posted journal entry will remain in history. IxvoLor will post a reversal and a new replacement expense.";
            LoadExisting();
        }
    }

    private void ConfigureExpenseTypes()
    {
        ExpenseTypeBox.Items.Clear();
        _typeGl.Clear();

        // The business profile string picks the type list, and any unmatched profile gets the
        // default list. Some labels share a GL; for example, under "Trucking / Transport" both
        // "Permit Fees" and "Trip Supplies" map to 5070.
        var rows = BusinessProfileService.Current switch
        {
            "Cleaning / Janitorial" => new[]
            {
                ("Employee Labor",               "5010"),
                ("1099 Subcontractor Labor",      "5080"),
                ("Cleaning Supplies / Chemicals", "5020"),
                ("Equipment Rental",              "5030"),
                ("Travel / Per Diem",             "5040"),
                ("Tolls",                         "5050"),
                ("Parking",                       "5060"),
                ("Job Supplies / PPE",            "5070"),
                ("Other Direct Job Cost",         "5090")
            },
            "Construction & Trades" => BusinessProfileService.IsLandscapingTrade
            ? new[]
            {
                ("Labor",                    "5010"),
                ("Plants / Materials",        "5020"),
                ("Equipment / Rental",       "5030"),
                ("Travel / Delivery",        "5040"),
                ("Dump / Disposal",          "5050"),
                ("Parking",                  "5060"),
                ("Irrigation / Job Supplies","5070"),
                ("Subcontractor",            "5080"),
                ("Other Direct Job Cost",    "5090")
            }
            : new[]
            {
                ("Labor",                 "5010"),
                ("Materials",             "5020"),
                ("Equipment / Rental",    "5030"),
                ("Travel / Per Diem",     "5040"),
                ("Tolls",                 "5050"),
                ("Parking",               "5060"),
                ("Job Supplies",          "5070"),
                ("Subcontractor",         "5080"),
                ("Other Direct Job Cost", "5090")
            },
            "Trucking / Transport" => new[]
            {
                ("Driver Pay",                "5010"),
                ("Trip Fuel",                 "5020"),
                ("Trip Lodging",              "5030"),
                ("Driver Per Diem",           "5040"),
                ("Tolls / Scale Fees",        "5050"),
                ("Parking",                   "5060"),
                ("Permit Fees",               "5070"),
                ("Trip Supplies",             "5070"),
                ("Pilot / Escort Services",   "5080"),
                ("Owner-Operator / Subhaul Pay", "5080"),
                ("Other Direct Load Cost",    "5090")
            },
            "General Business" => new[]
            {
                ("Cost of Goods Sold",    "5010"),
                ("Direct Labor",          "5020"),
                ("Freight / Delivery",    "5030"),
                ("Direct Supplies",       "5040"),
                ("Merchant / Sales Fees", "5050"),
                ("Packaging",             "5060"),
                ("Direct Service Cost",   "5070"),
                ("Subcontractor",         "5080"),
                ("Other Direct Cost",     "5090")
            },
            _ => new[]
            {
                ("Fuel",                     "5020"),
                ("Overnight / Hotel",        "5030"),
                ("Driver Pay",               "5010"),
                ("Per Diem",                 "5040"),
                ("Tolls",                    "5050"),
                ("Parking",                  "5060"),
                ("Job Supplies",             "5070"),
                ("Subcontracted Pilot Car",  "5080"),
                ("Other Direct Job Cost",    "5090")
            }
        };

        // Items keep the array order. The dictionary indexer overwrites rather than throws if a
        // label repeats.
        foreach (var row in rows)
        {
            ExpenseTypeBox.Items.Add(new ComboBoxItem { Content = row.Item1 });
            _typeGl[row.Item1] = row.Item2;
        }
    }

    /// <summary>
    /// Returns the text before the first space, or the whole trimmed text if there is none. "5020 —
    /// Materials" gives "5020", "5020" stays "5020", and null gives "". Trimming first ensures a
    /// leading space cannot produce an empty number.
    /// </summary>
    private static string AccountNumber(string text)
    {
        text = (text ?? "").Trim();
        int space = text.IndexOf(' ');
        return space > 0 ? text.Substring(0, space) : text;
    }

    /// <summary>
    /// Each Q01 row supplies the number, name and type, shown as "number — name". Expense, COGS and
    /// Other Expense accounts go to the expense list, Asset and Liability accounts go to the Paid
    /// With list, and rows of any other type are skipped.
    /// </summary>
    private void LoadAccounts()
    {
        using var cmd = ViewReadQueryService.Create("JobExpenseWindow.xaml.Q01");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string label = r.GetString(0) + " — " + r.GetString(1);
            string type  = r.GetString(2);
            if (type == "Expense" || type == "COGS" || type == "Other Expense") ExpenseGlBox.Items.Add(label);
            if (type == "Asset" || type == "Liability") PaidWithBox.Items.Add(label);
        }
    }

    private void LoadPayees()
    {
        // Clearing first lets this method be called again after a vendor is added, without
        // duplicating entries.
        PaidToBox.Items.Clear();
        using var cmd = ViewReadQueryService.Create("JobExpenseWindow.xaml.Q02");
        using var r = cmd.ExecuteReader();
        while (r.Read()) PaidToBox.Items.Add(new ContactChoice { Id = r.GetString(0), Name = r.GetString(1) });
    }


    /// <summary>
    /// Offers vendor onboarding only when the typed name matches no existing payee, ignoring case.
    /// The value Resolve returns is passed to SelectPayee as a name, not as an id.
    /// </summary>
    private void PaidToBox_LostFocus(object sender, RoutedEventArgs e)
    {
        string typed = PaidToBox.Text.Trim();
        if (typed.Length == 0) return;
        if (PaidToBox.Items.OfType<ContactChoice>().Any(x => x.Name.Equals(typed, StringComparison.OrdinalIgnoreCase))) return;

        string? cid = VendorOnboardingDialog.Resolve(this, typed);
        if (string.IsNullOrWhiteSpace(cid)) return;
        LoadPayees();
        SelectPayee("", cid!);
    }

    private void QuickAddPayee_Click(object sender, RoutedEventArgs e)
    {
        string typed = PaidToBox.Text.Trim();
        string? cid;
        // With typed text, the vendor dialog is used; with an empty box, a blank contact editor
        // opens. In that case the saved contact's id is turned into a name so SelectPayee can
        // match it.
        if (typed.Length > 0) cid = VendorOnboardingDialog.Resolve(this, typed);
        else
        {
            var d = new ContactEditorWindow("Vendor", null, "AP", "") { Owner = this };
            if (!(d.ShowDialog() ?? false)) return;
            cid = EstimateWorkflowService.CustomerNameById(d.SavedContactId);
        }
        if (string.IsNullOrWhiteSpace(cid)) return;
        LoadPayees();
        SelectPayee("", cid!);
    }

    private void LoadCostLines()
    {
        // Cost lines apply only to project-costing profiles. Otherwise the panel stays hidden and
        // the list stays empty, which also switches off the cost-line check in Save_Click.
        if (!BusinessProfileService.UsesProjectCosting)
            return;

        // Ensures the job has a default schedule before querying, so the list is populated for
        // jobs without one.
        ProjectCostingService.EnsureDefaultSchedule(_jobNo);
        CostLinePanel.Visibility = Visibility.Visible;
        using var cmd = ViewReadQueryService.Create("JobExpenseWindow.xaml.Q03");
        cmd.Parameters.AddWithValue("$job", _jobNo);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The label is "number — text" plus " — detail" when the fourth column is not blank,
            // for example "3 — Framing — Rough-in".
            string label = $"{r.GetInt32(1)} — {r.GetString(2)}";
            if (!string.IsNullOrWhiteSpace(r.GetString(3))) label += " — " + r.GetString(3);
            CostLineBox.Items.Add(new CostLineChoice { Id = r.GetString(0), Label = label });
        }
    }

    private void LoadExisting()
    {
        // Filtering by both id and job means an expense from another job is not found. The
        // resulting exception escapes the constructor to whoever opened the window.
        using var cmd = ViewReadQueryService.Create("JobExpenseWindow.xaml.Q04");
        cmd.Parameters.AddWithValue("$id", _expenseId);
        cmd.Parameters.AddWithValue("$job", _jobNo);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The selected job expense could not be found.");
        // An unparseable stored date falls back to today rather than failing.
        DateBox.SelectedDate = DateTime.TryParse(r.GetString(0), out var d) ? d : DateTime.Today;
        SelectExpenseType(r.GetString(1));
        // The amount is formatted in the current culture so the Currency parse in Save_Click reads
        // it back unchanged.
        AmountBox.Text = r.GetDouble(2).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        SelectPayee(r.GetString(9), r.GetString(3));
        // The expense GL is set after the type so that the stored account wins over any account
        // the type selection may have picked.
        SelectAccount(ExpenseGlBox, r.GetString(5));
        SelectAccount(PaidWithBox, r.GetString(4));
        DescriptionBox.Text = r.GetString(6);
        SelectCostLine(r.GetString(8));
    }

    /// <summary>
    /// Looks for a payee by contact id first, then by name ignoring case. If neither matches, the
    /// name is left as free text, and PayeeContactId then yields "".
    /// </summary>
    private void SelectPayee(string contactId, string payeeName)
    {
        if (!string.IsNullOrWhiteSpace(contactId))
        {
            foreach (var item in PaidToBox.Items.OfType<ContactChoice>())
            {
                if (item.Id == contactId)
                {
                    PaidToBox.SelectedItem = item;
                    return;
                }
            }
        }
        foreach (var item in PaidToBox.Items.OfType<ContactChoice>())
        {
            if (item.Name.Equals(payeeName, StringComparison.OrdinalIgnoreCase))
            {
                PaidToBox.SelectedItem = item;
                return;
            }
        }
        PaidToBox.Text = payeeName;
    }

    /// <summary>
    /// When no id matches, the current selection is left as it is, so project-costing saves will
    /// still ask for a cost line.
    /// </summary>
    private void SelectCostLine(string id)
    {
        foreach (var item in CostLineBox.Items.OfType<CostLineChoice>())
            if (item.Id == id)
            {
                CostLineBox.SelectedItem = item;
                return;
            }
    }

    private void SelectExpenseType(string type)
    {
        foreach (var item in ExpenseTypeBox.Items.OfType<ComboBoxItem>())
            if (string.Equals(item.Content?.ToString(), type, StringComparison.OrdinalIgnoreCase))
            {
                ExpenseTypeBox.SelectedItem = item;
                return;
            }

        // An unknown stored type falls back to the last entry, which in every list is the "Other
        // Direct …" type.
        if (ExpenseTypeBox.Items.Count > 0)
            ExpenseTypeBox.SelectedIndex = ExpenseTypeBox.Items.Count - 1;
    }

    /// <summary>
    /// Matching on the number followed by a space keeps "501" from selecting "5010 — …". If no item
    /// matches, the bare number becomes the text, which AccountNumber still reads at save.
    /// </summary>
    private static void SelectAccount(ComboBox box, string gl)
    {
        foreach (var item in box.Items)
            if (item is not null && (item.ToString()?.StartsWith(gl + " ", StringComparison.Ordinal) ?? false))
            {
                box.SelectedItem = item;
                return;
            }

        box.Text = gl;
    }

    private void ExpenseTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        string type = ((ExpenseTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");
        // Labels missing from _typeGl, including an empty selection, leave the expense account
        // untouched.
        if (!_typeGl.TryGetValue(type, out string? gl)) return;

        foreach (var item in ExpenseGlBox.Items)
            if (item?.ToString()?.StartsWith(gl + " ", StringComparison.Ordinal) ?? false)
            {
                ExpenseGlBox.SelectedItem = item;
                return;
            }

        ExpenseGlBox.Text = gl;
    }

    /// <summary>
    /// The typed text is posted as the payee name even when it matches no contact.
    /// </summary>
    private string PayeeName => PaidToBox.Text.Trim();
    /// <summary>
    /// Uses SelectedItem only while its name still matches the typed text, so a name edited after
    /// selection is looked up again. An unknown name gives "".
    /// </summary>
    private string PayeeContactId
    {
        get
        {
            string t = PaidToBox.Text.Trim();
            if (PaidToBox.SelectedItem is ContactChoice sel && sel.Name.Equals(t, StringComparison.OrdinalIgnoreCase))
                return sel.Id;
            return PaidToBox.Items.OfType<ContactChoice>().FirstOrDefault(x => x.Name.Equals(t, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
        }
    }
    /// <summary>
    /// Gives "" when no cost line is selected, including when the cost-line list is unused.
    /// </summary>
    private string CostLineId => (CostLineBox.SelectedItem as CostLineChoice)?.Id ?? "";

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Currency style accepts input such as "$1,250.50" under a US culture. A zero, a
            // negative or an unparseable amount is rejected. Each validation throws an exception,
            // which the catch below shows without closing the window.
            if (!double.TryParse(AmountBox.Text.Trim(), System.Globalization.NumberStyles.Currency,
                System.Globalization.CultureInfo.CurrentCulture, out double amount) || amount <= 0)
                throw new InvalidOperationException("Enter a valid expense amount.");

            string expenseGl = AccountNumber(ExpenseGlBox.Text);
            string paidWith  = AccountNumber(PaidWithBox.Text);
            if (string.IsNullOrWhiteSpace(expenseGl) || string.IsNullOrWhiteSpace(paidWith))
                throw new InvalidOperationException("Select the expense GL and Paid With account.");

            // A cost line is required only when project costing is on and the job actually has
            // lines to pick from.
            if (BusinessProfileService.UsesProjectCosting && CostLineBox.Items.Count > 0 && CostLineBox.SelectedItem is null)
                throw new InvalidOperationException("Select the Schedule of Values / Cost Category so this expense updates project completion.");

            // A missing date becomes today, and a missing type is posted as "Other Direct Job
            // Cost".
            var expenseData = new JobExpensePostingData(
                _jobNo, _customer,
                (DateBox.SelectedDate ?? DateTime.Today).Date,
                (ExpenseTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other Direct Job Cost",
                amount, PayeeName, paidWith, expenseGl,
                DescriptionBox.Text.Trim(), CostLineId, PayeeContactId);

            // A new expense is posted directly. A correction passes the original id and the
            // trimmed reason so the service can reverse and replace it.
            if (string.IsNullOrWhiteSpace(_expenseId))
                JobExpensePostingService.Post(expenseData);
            else
                JobExpensePostingService.Correct(_expenseId, expenseData, CorrectionReasonBox.Text.Trim());

            // This is reached only when posting succeeded, so the caller sees true only for a
            // completed post.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Job Expense", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Closes with false, and nothing is posted.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
