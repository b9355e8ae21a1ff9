/*
 * Edits or creates a debt record in a dialog. The constructor checks permission, fills the asset,
 * liability GL and paid-from lists from read queries, then either loads an existing debt into the
 * fields or applies defaults. The asset and paid-from lists show joined display text, and two
 * case-insensitive maps turn that text back into stored ids, so the selection helpers and
 * Save_Click all go through them. Save_Click validates the fields in order, stops at the first
 * error with a warning box, and otherwise hands a DebtSaveRequest to MasterDataMutationService and
 * closes the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class LoanEditorWindow : Window
{
    /// <summary>
    /// Null means a new record; the value is passed unchanged into the save request.
    /// </summary>
    private readonly string? _debtId;
    /// <summary>
    /// Maps displayed asset text back to its asset id; the placeholder first item has no entry, so
    /// choosing it saves no linked asset.
    /// </summary>
    private readonly Dictionary<string, string> _assetMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each displayed paid-from line to its GL number; SelectPaidFrom searches it by value and
    /// SelectedPaidFrom by key.
    /// </summary>
    private readonly Dictionary<string, string> _paidFromMap = new(StringComparer.OrdinalIgnoreCase);

    public LoanEditorWindow(string? debtId = null, string? assetId = null)
    {
        // The permission code is Assets Create when no debt id is given and Assets Edit otherwise,
        // with a matching action text.
        PermissionService.Demand(PermissionService.Code("Assets", debtId is null ? "Create" : "Edit"),
            debtId is null ? "create a debt record" : "edit a debt record");
        InitializeComponent();
        _debtId = debtId;
        // AddMonths clamps to month end, so on the 31st of January the default first payment falls
        // on the last day of February.
        FirstPaymentDateBox.SelectedDate = DateTime.Today.AddMonths(1);
        // The lists must be filled before LoadDebt or the default selections run, because those
        // look entries up in the maps and in the GL ItemsSource.
        LoadAssets();
        LoadGlAccounts();
        LoadPaidFrom();

        if (!string.IsNullOrWhiteSpace(debtId))
            LoadDebt(debtId);
        else
        {
            SetGl(LiabilityGLBox, "2200");
            // If this GL isn't listed, SelectPaidFrom leaves the first entry that LoadPaidFrom
            // selected.
            SelectPaidFrom("1010");
            if (!string.IsNullOrWhiteSpace(assetId))
                SelectAsset(assetId);
            // The payment day follows the default first payment date, for example 28 when that
            // date is the 28th; "1" only if no date is set.
            PaymentDayBox.Text = FirstPaymentDateBox.SelectedDate?.Day.ToString() ?? "1";
        }
    }

    private void LoadAssets()
    {
        _assetMap.Clear();
        AssetBox.Items.Clear();
        // Index 0 is a placeholder outside the map, which SelectAsset and Save_Click rely on.
        AssetBox.Items.Add("— No linked asset —");
        using var cmd = ViewReadQueryService.Create("LoanEditorWindow.xaml.Q01");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Rows give the id, then two display parts; repeated display text overwrites the map
            // entry, so both copies resolve to the last row's id.
            var text = r.GetString(1) + " — " + r.GetString(2);
            _assetMap[text] = r.GetString(0);
            AssetBox.Items.Add(text);
        }
        // Starts on the placeholder so a new debt is unlinked unless an asset is selected later.
        AssetBox.SelectedIndex = 0;
    }


    private void LoadGlAccounts()
    {
        using var cmd = ViewReadQueryService.Create("LoanEditorWindow.xaml.Q02");
        using var r = cmd.ExecuteReader();
        var items = new List<string>();
        while (r.Read()) items.Add(r.GetString(0));
        // SetGl and GlNumber expect each item to begin with the GL number followed by a space.
        LiabilityGLBox.ItemsSource = items;
    }

    private void LoadPaidFrom()
    {
        _paidFromMap.Clear();
        PaidFromBox.Items.Clear();
        using var cmd = ViewReadQueryService.Create("LoanEditorWindow.xaml.Q03");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var display = r.GetString(0) + " — " + r.GetString(1);
            _paidFromMap[display] = r.GetString(0);
            PaidFromBox.Items.Add(display);
        }
        // With no rows nothing is selected, and Save_Click then asks for a Paid From account.
        if (PaidFromBox.Items.Count > 0) PaidFromBox.SelectedIndex = 0;
    }

    private void LoadDebt(string id)
    {
        using var cmd = ViewReadQueryService.Create("LoanEditorWindow.xaml.Q04");
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Thrown here, this escapes the constructor, so the window is not shown for an unknown id.
        if (!r.Read()) throw new InvalidOperationException("The selected debt could not be found.");

        TitleText.Text = "Edit Debt / Loan";
        // Fields are read by column position, so the query's column order must match these
        // indexes.
        SelectAsset(r.GetString(0));
        LenderBox.Text = r.GetString(1);
        AccountNoBox.Text = r.GetString(2);
        // Reals become decimals for display: 12.5 shows as 12.50 in money fields and as 12.5 for
        // the rate.
        PrincipalBox.Text = Convert.ToDecimal(r.GetDouble(3)).ToString("0.00");
        RateBox.Text = Convert.ToDecimal(r.GetDouble(4)).ToString("0.###");
        TermBox.Text = r.GetInt32(5).ToString(System.Globalization.CultureInfo.InvariantCulture);
        PaymentBox.Text = Convert.ToDecimal(r.GetDouble(6)).ToString("0.00");
        // An unparsable date leaves the constructor's default of one month from today.
        if (DateTime.TryParse(r.GetString(7), out var firstDate))
            FirstPaymentDateBox.SelectedDate = firstDate;
        BalloonBox.Text = Convert.ToDecimal(r.GetDouble(8)).ToString("0.00");
        SetGl(LiabilityGLBox, r.GetString(9));
        SelectPaidFrom(r.GetString(10));
        // If no status item matches, the status combo keeps its current selection.
        SelectCombo(StatusBox, r.GetString(11));
        NotesBox.Text = r.GetString(12);
        // Stored as an integer flag; any nonzero value checks the box.
        AutoPostBox.IsChecked = r.GetInt32(13) != 0;
        PaymentDayBox.Text = r.GetInt32(14).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var lender = LenderBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(lender)) throw new InvalidOperationException("Lender is required.");
            // NumberStyles.Currency in the current culture accepts currency symbols and group
            // separators, such as "$1,250.00" under en-US.
            if (!decimal.TryParse(PrincipalBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out var principal) || principal <= 0m)
                throw new InvalidOperationException("Enter a valid Original Principal greater than zero.");
            // Zero is allowed for the rate and the balloon, while principal and payment must be
            // positive.
            if (!decimal.TryParse(RateBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var annualRate) || annualRate < 0m)
                throw new InvalidOperationException("Enter a valid annual Interest Rate.");
            if (!int.TryParse(TermBox.Text, out var termMonths) || termMonths <= 0)
                throw new InvalidOperationException("Term must be a positive number of months.");
            if (!decimal.TryParse(PaymentBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out var payment) || payment <= 0m)
                throw new InvalidOperationException("Enter a valid Scheduled Payment greater than zero.");
            if (!decimal.TryParse(BalloonBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out var balloon) || balloon < 0m)
                throw new InvalidOperationException("Enter a valid Balloon amount.");
            if (FirstPaymentDateBox.SelectedDate is null)
                throw new InvalidOperationException("First Payment Date is required.");
            if (!int.TryParse(PaymentDayBox.Text, out var paymentDay) || paymentDay < 1 || paymentDay > 31)
                throw new InvalidOperationException("Payment Day must be from 1 through 31.");

            var autoPost = AutoPostBox.IsChecked == true;
            // GlNumber keeps the text before the first space, so a picked "2200 X" or a typed
            // "2200" both give "2200"; the S01 result must be nonzero, and a null result counts as
            // zero.
            var liabilityGl = GlNumber(LiabilityGLBox.Text);
            if (Convert.ToInt32(ViewReadQueryService.Scalar("LoanEditorWindow.xaml.S01", ("$g", liabilityGl)) ?? 0) == 0)
                throw new InvalidOperationException("Liability GL must be a valid active liability account.");

            var paidFromGl = SelectedPaidFrom();
            if (string.IsNullOrWhiteSpace(paidFromGl))
                throw new InvalidOperationException("Select a default Paid From account.");

            var selectedAsset = AssetBox.SelectedItem?.ToString() ?? "";
            // The placeholder, or any text not in the map, gives an empty id, which is sent as
            // null.
            var assetId = _assetMap.TryGetValue(selectedAsset, out var selectedAssetId) ? selectedAssetId : "";
            // A blank status is saved as Active.
            var status = ComboText(StatusBox);

            MasterDataMutationService.SaveDebt(new DebtSaveRequest(
                _debtId,
                string.IsNullOrWhiteSpace(assetId) ? null : assetId, lender, AccountNoBox.Text.Trim(),
                principal, annualRate, termMonths, payment, FirstPaymentDateBox.SelectedDate.Value, balloon,
                liabilityGl, paidFromGl, string.IsNullOrWhiteSpace(status) ? "Active" : status, NotesBox.Text.Trim(),
                autoPost, paymentDay));
            // Setting DialogResult closes the dialog and reports success.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Validation and save failures land here; DialogResult stays unset, so the dialog
            // remains open for correction.
            MessageBox.Show(ex.Message, "Debt / Loan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SelectAsset(string assetId)
    {
        // A blank id selects the placeholder; an id not in the map leaves the current selection.
        if (string.IsNullOrWhiteSpace(assetId))
        {
            AssetBox.SelectedIndex = 0;
            return;
        }

        // Reverse lookup by value with ordinal comparison; the first match wins if two entries
        // share an id.
        var display = _assetMap.FirstOrDefault(x => x.Value == assetId).Key;
        if (!string.IsNullOrWhiteSpace(display))
            AssetBox.SelectedItem = display;
    }

    private void SelectPaidFrom(string gl)
    {
        // Same reverse lookup as SelectAsset, but a blank or unknown GL keeps the current
        // selection.
        var display = _paidFromMap.FirstOrDefault(x => x.Value == gl).Key;
        if (!string.IsNullOrWhiteSpace(display))
            PaidFromBox.SelectedItem = display;
    }

    private string SelectedPaidFrom()
    {
        var display = PaidFromBox.SelectedItem?.ToString() ?? "";
        // Returns empty when nothing is selected or the text isn't a key, which Save_Click
        // rejects.
        return _paidFromMap.TryGetValue(display, out var gl) ? gl : "";
    }

    /// <summary>
    /// Null or whitespace text gives an empty string.
    /// </summary>
    private static string GlNumber(string text) =>
        (text ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    private static void SetGl(System.Windows.Controls.ComboBox box, string gl)
    {
        // The trailing space stops "220" from matching an item for "2200"; if ItemsSource is unset
        // or nothing matches, the bare number is shown as text.
        var item = box.ItemsSource is System.Collections.IEnumerable e
            ? e.Cast<string>().FirstOrDefault(x => x.StartsWith(gl + " ", StringComparison.OrdinalIgnoreCase))
            : null;
        box.Text = item ?? gl;
    }

    private static string ComboText(System.Windows.Controls.ComboBox box)
    {
        // Prefers the selected ComboBoxItem's content and falls back to typed text.
        if (box.SelectedItem is System.Windows.Controls.ComboBoxItem item) return item.Content?.ToString() ?? "";
        return box.Text ?? "";
    }

    private static void SelectCombo(System.Windows.Controls.ComboBox box, string value)
    {
        // Case-insensitive match on item content; the first match is selected.
        foreach (System.Windows.Controls.ComboBoxItem item in box.Items.OfType<System.Windows.Controls.ComboBoxItem>())
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            { box.SelectedItem = item; return; }
    }

    /// <summary>
    /// Closes the dialog reporting no change.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
