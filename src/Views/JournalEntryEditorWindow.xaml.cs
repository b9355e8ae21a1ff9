/*
 * Runs a WPF window for creating, editing, viewing and reversing manual journal entries. The two
 * constructors pick a mode: a new draft, an existing entry loaded from queries, or a reversal
 * built from a posted entry with each line's debit and credit swapped. Lines live in an observable
 * collection bound to the grid. Each line's property events and grid edits re-resolve GL numbers
 * against the preloaded account list and refresh the totals. Save and post commit pending grid
 * edits, validate the lines, then hand a request to LedgerMutationService. A _loading flag mutes
 * the change handlers while the form is being filled in bulk.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class JournalEntryEditorWindow : Window
{
    /// <summary>
    /// Rows bound to LineGrid; every row added is also hooked through AttachLine so its amount
    /// edits refresh the totals.
    /// </summary>
    private readonly ObservableCollection<JournalLineEditRow> _lines = new();
    /// <summary>
    /// Account list read once by LoadAccounts; ResolveAccount and the grid's account picker both
    /// use it.
    /// </summary>
    private readonly List<AccountChoice> _accounts = new();
    /// <summary>
    /// Null for an unsaved entry; this chooses the Create rather than Edit permission code and
    /// blocks printing until a save sets it.
    /// </summary>
    private string? _entryId;
    /// <summary>
    /// Id of the posted entry being reversed; it is set only by BeginReversal.
    /// </summary>
    private string? _reversalOfId;
    /// <summary>
    /// True in reversal mode, where the lines stay locked and Post calls PostReversal instead of
    /// SaveManualEntry.
    /// </summary>
    private bool _createReversal;
    /// <summary>
    /// True when a loaded entry is not a General Journal draft; it disables editing and silences
    /// the edit handlers.
    /// </summary>
    private bool _readOnly;
    /// <summary>
    /// True while the form is filled in bulk, so the property, selection and focus handlers skip
    /// their work.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Exposed for binding: InitializeEditor sets LineGrid.DataContext to this window, so the
    /// grid's account column can bind here.
    /// </summary>
    public IReadOnlyList<AccountChoice> AccountChoices => _accounts;

    /// <summary>
    /// New-entry mode: loads the choices, then seeds today's date, the next JE number and two blank
    /// lines.
    /// </summary>
    public JournalEntryEditorWindow()
    {
        InitializeComponent();
        InitializeEditor();
        BeginNew();
    }

    /// <summary>
    /// Opens an existing entry, or builds a reversal of it when createReversal is true; both paths
    /// throw if the id is not found.
    /// </summary>
    public JournalEntryEditorWindow(string entryId, bool createReversal = false)
    {
        InitializeComponent();
        InitializeEditor();
        if (createReversal)
            BeginReversal(entryId);
        else
            LoadExisting(entryId);
    }

    /// <summary>
    /// Loads the accounts before anything else, because the later line loading resolves every GL
    /// number against _accounts.
    /// </summary>
    private void InitializeEditor()
    {
        LoadAccounts();
        LineGrid.DataContext = this;
        LineGrid.ItemsSource = _lines;
        LoadCustomerAndJobChoices();
    }

    /// <summary>
    /// Clears first, so a repeat call does not duplicate choices; columns 0–2 are the number, name
    /// and type.
    /// </summary>
    private void LoadAccounts()
    {
        _accounts.Clear();
        using var cmd = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q01");
        using var r = cmd.ExecuteReader();
        while (r.Read()) _accounts.Add(new AccountChoice { Number = r.GetString(0), Name = r.GetString(1), Type = r.GetString(2) });
    }


    /// <summary>
    /// Fills the customer and job combo boxes with column 0 of their queries; the typed text can
    /// still be free-form.
    /// </summary>
    private void LoadCustomerAndJobChoices()
    {
        using var customers = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q06");
        using var customerReader = customers.ExecuteReader();
        while (customerReader.Read()) CustomerBox.Items.Add(customerReader.GetString(0));
        using var jobs = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q07");
        using var jobReader = jobs.ExecuteReader();
        while (jobReader.Read()) JobBox.Items.Add(jobReader.GetString(0));
    }

    /// <summary>
    /// When the customer text loses focus, it is passed to CustomerOnboardingDialog.Resolve, and a
    /// non-blank result replaces the text. Blank text, or a blank result, leaves the box unchanged.
    /// </summary>
    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading || _readOnly) return;
        var text = CustomerBox.Text.Trim();
        if (text.Length == 0) return;
        var selected = CustomerOnboardingDialog.Resolve(this, text);
        if (string.IsNullOrWhiteSpace(selected)) return;
        // The customer list is rebuilt from the query before the resolved name is set, so the
        // items reflect the current customer data.
        CustomerBox.Items.Clear();
        using (var customers = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q06"))
        using (var reader = customers.ExecuteReader())
        {
            while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
        }
        CustomerBox.Text = selected;
    }

    private void BeginNew()
    {
        // _loading stays true until both blank lines exist, so their events do not trigger
        // UpdateTotals; it is then called once at the end.
        _loading = true;
        DateBox.SelectedDate = DateTime.Today;
        RefBox.Text = NextJournalReference();
        StatusBadge.Text = "DRAFT";
        HeadingText.Text = "New Journal Entry";
        ModeHintText.Text = "Create a manual double-entry journal entry. Save as a draft or post when balanced.";
        AddBlankLine();
        AddBlankLine();
        _loading = false;
        UpdateTotals();
    }

    /// <summary>
    /// Loads the header, then the lines, and decides read-only mode from the transaction type
    /// (column 6) and the status (column 7).
    /// </summary>
    private void LoadExisting(string entryId)
    {
        _loading = true;
        _entryId = entryId;
        using (var cmd = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q02"))
        {
            cmd.Parameters.AddWithValue("$id", entryId);
            using var r = cmd.ExecuteReader();
            // The reader is read only once; a missing row ends the constructor with this
            // exception.
            if (!r.Read()) throw new Exception("The selected journal entry could not be found.");
            // An unparseable date leaves date at default, which falls back to today.
            DateTime.TryParse(r.GetString(0), out var date);
            DateBox.SelectedDate = date == default ? DateTime.Today : date;
            RefBox.Text = r.GetString(1);
            PayeeBox.Text = r.GetString(2);
            MemoBox.Text = r.GetString(3);
            CustomerBox.Text = r.GetString(4);
            JobBox.Text = r.GetString(5);
            var tx = r.GetString(6);
            var status = r.GetString(7);
            var reversalOf = r.GetString(8);
            var reversedBy = r.GetString(9);
            // The repeat box is checked if column 10 is non-zero or column 11 holds text.
            RepeatMonthlyCheckBox.IsChecked = r.GetInt32(10) != 0 || !string.IsNullOrWhiteSpace(r.GetString(11));
            // Closes the header reader before LoadLines runs its own query.
            r.Close();
            LoadLines(entryId, false);
            // Only a General Journal entry whose status is Draft stays editable; for example, a
            // Posted General Journal entry or any Draft from another source is read-only.
            _readOnly = !string.Equals(tx, "General Journal", StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase);
            StatusBadge.Text = status.ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(reversalOf)) StatusBadge.Text += " • REVERSAL";
            HeadingText.Text = _readOnly ? "Journal Entry " + RefBox.Text : "Edit Draft " + RefBox.Text;
            if (!string.Equals(tx, "General Journal", StringComparison.OrdinalIgnoreCase))
                ModeHintText.Text = "Source-linked entry from " + tx + ". View only — make corrections in the source module so the subledger stays synchronized.";
            else if (string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
                ModeHintText.Text = string.IsNullOrWhiteSpace(reversedBy)
                    ? "Posted manual entry. It is locked; use Reverse Posted Manual Entry from the General Journal if correction is required."
                    : "This posted manual entry has been reversed and remains visible for audit history.";
            else if (string.Equals(status, "Reversed", StringComparison.OrdinalIgnoreCase))
                ModeHintText.Text = "This manual journal entry was reversed and is preserved in the audit trail.";
            else
                ModeHintText.Text = "Draft manual entry. Edit the lines and post when debits equal credits.";
        }
        // Read-only mode is applied after _loading is cleared and after the header and lines have
        // been filled.
        _loading = false;
        PrintButton.IsEnabled = true;
        ApplyReadOnlyMode();
        UpdateTotals();
    }

    /// <summary>
    /// Builds an unsaved reversal of a posted entry: it copies the header, prefixes the reference
    /// with REV-, and loads the lines with debits and credits swapped.
    /// </summary>
    private void BeginReversal(string originalId)
    {
        _loading = true;
        _createReversal = true;
        _reversalOfId = originalId;
        using (var cmd = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q03"))
        {
            cmd.Parameters.AddWithValue("$id", originalId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new Exception("The journal entry selected for reversal could not be found.");
            var originalReference = r.GetString(1);
            var type = r.GetString(6);
            var status = r.GetString(7);
            var existingReversalOf = r.GetString(8);
            // Rejects the source entry unless its type is General Journal, its status is Posted,
            // and column 8 is blank; LoadExisting treats column 8 as the entry that a reversal
            // reverses.
            if (!string.Equals(type, "General Journal", StringComparison.OrdinalIgnoreCase) || !string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(existingReversalOf))
                throw new Exception("Only an unreversed posted manual journal entry can be reversed here.");
            DateBox.SelectedDate = DateTime.Today;
            RefBox.Text = "REV-" + originalReference;
            PayeeBox.Text = r.GetString(2);
            // TrimEnd drops the trailing space when the original memo is empty, for example
            // "Reversal of JE-1005:".
            MemoBox.Text = ("Reversal of " + originalReference + ": " + r.GetString(3)).TrimEnd();
            CustomerBox.Text = r.GetString(4);
            JobBox.Text = r.GetString(5);
            r.Close();
            // The reverse flag swaps each amount, so an original line with debit 250 and credit 0
            // becomes debit 0 and credit 250.
            LoadLines(originalId, true);
            HeadingText.Text = "Reverse Journal Entry " + originalReference;
            ModeHintText.Text = "IxvoLor will post equal-and-opposite lines. The original entry will remain permanently in the audit trail.";
            StatusBadge.Text = "REVERSAL";
            FooterHintText.Text = "Choose the reversal date and review the memo. Reversal lines are locked and must remain equal-and-opposite to the original entry.";
        }
        _loading = false;
        ApplyReversalMode();
        UpdateTotals();
    }

    /// <summary>
    /// Clears the grid and rebuilds it from the line query: column 0 is the line number, 1 the GL,
    /// 2 the debit and 3 the credit.
    /// </summary>
    private void LoadLines(string entryId, bool reverse)
    {
        _lines.Clear();
        using var cmd = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q04");
        cmd.Parameters.AddWithValue("$id", entryId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var line = new JournalLineEditRow { LineNo = r.GetInt32(0), GL = r.GetString(1) };
            var debit = r.GetDouble(2);
            var credit = r.GetDouble(3);
            if (reverse)
            {
                line.SetDebit(credit);
                line.SetCredit(debit);
            }
            else
            {
                line.SetDebit(debit);
                line.SetCredit(credit);
            }
            // Replaces the stored GL with the account's number and fills in the name; a lookup
            // failure leaves its message in AccountName.
            ResolveAccount(line);
            AttachLine(line);
            _lines.Add(line);
        }
        // An entry with no stored lines gets two blank rows to edit. A reversal is left empty, so
        // ValidateLines later rejects it for having fewer than two lines.
        if (_lines.Count == 0 && !reverse)
        {
            AddBlankLine();
            AddBlankLine();
        }
    }

    /// <summary>
    /// Locks every input and hides Save and Post. Print remains, because LoadExisting enabled it.
    /// </summary>
    private void ApplyReadOnlyMode()
    {
        if (!_readOnly) return;
        DateBox.IsEnabled = false;
        RefBox.IsReadOnly = true;
        PayeeBox.IsReadOnly = true;
        MemoBox.IsReadOnly = true;
        CustomerBox.IsEnabled = false;
        JobBox.IsEnabled = false;
        RepeatMonthlyCheckBox.IsEnabled = false;
        LineGrid.IsReadOnly = true;
        AddLineButton.IsEnabled = false;
        RemoveLineButton.IsEnabled = false;
        PasteLinesButton.IsEnabled = false;
        SaveDraftButton.Visibility = Visibility.Collapsed;
        PostButton.Visibility = Visibility.Collapsed;
        FooterHintText.Text = "Posted and source-linked journal entries are read-only. IxvoLor preserves the original accounting entry for the audit trail.";
    }

    /// <summary>
    /// Reversal mode keeps the date and memo editable but locks the lines, reference, payee,
    /// customer and job, so the posted lines stay the exact opposite of the original.
    /// </summary>
    private void ApplyReversalMode()
    {
        RefBox.IsReadOnly = true;
        PayeeBox.IsReadOnly = true;
        CustomerBox.IsEnabled = false;
        JobBox.IsEnabled = false;
        RepeatMonthlyCheckBox.Visibility = Visibility.Collapsed;
        LineGrid.IsReadOnly = true;
        AddLineButton.IsEnabled = false;
        RemoveLineButton.IsEnabled = false;
        PasteLinesButton.IsEnabled = false;
        SaveDraftButton.Visibility = Visibility.Collapsed;
        PostButton.Content = "POST REVERSAL";
    }

    /// <summary>
    /// Commits the pending cell edit, then the row edit, so text still in an editor reaches the row
    /// objects. Then it re-resolves accounts, renumbers and retotals before validation.
    /// </summary>
    private void LoadLinesFromGridCommit()
    {
        LineGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LineGrid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var line in _lines) ResolveAccount(line);
        RenumberLines();
        UpdateTotals();
    }

    /// <summary>
    /// Relies on the Add button being disabled in read-only and reversal modes; the handler itself
    /// does not check the mode.
    /// </summary>
    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        AddBlankLine();
        LineGrid.SelectedItem = _lines.LastOrDefault();
        UpdateTotals();
    }

    private void PasteLines_Click(object sender, RoutedEventArgs e)
    {
        // Pasting is refused outright in read-only or reversal mode, then the permission is
        // checked with the same Create/Edit rule as saving.
        if (_readOnly || _createReversal) return;
        if (!PermissionUiGuard.Allow(PermissionService.Code("GL", string.IsNullOrWhiteSpace(_entryId) ? "Create" : "Edit"), "paste journal entry lines")) return;

        try
        {
            var clipboard = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(clipboard))
            {
                MessageBox.Show("The clipboard is empty. Copy journal lines from Excel or another tabular source first.",
                    "Paste Journal Entry Lines", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var parsed = ParsePastedJournalLines(clipboard);
            if (parsed.Count == 0)
            {
                MessageBox.Show("No journal lines were found on the clipboard.\n\nAccepted formats:\nGL # | Debit | Credit\nGL # | Account Name | Debit | Credit",
                    "Paste Journal Entry Lines", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Rows with no GL and no amount above 0.004 do not count, so the two starter blank
            // rows are replaced without asking.
            var hasExistingLines = _lines.Any(x => !string.IsNullOrWhiteSpace(x.GL) || x.Debit > 0.004 || x.Credit > 0.004);
            var replaceExisting = true;
            if (hasExistingLines)
            {
                var answer = MessageBox.Show(
                    $"This journal entry already has lines.\n\nYes = replace the existing lines with {parsed.Count} pasted lines\nNo = append the pasted lines\nCancel = do nothing",
                    "Paste Journal Entry Lines", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                replaceExisting = answer == MessageBoxResult.Yes;
            }

            // Set after parsing succeeds, so the per-line handlers stay quiet while the rows are
            // swapped; the catch clears it on failure.
            _loading = true;
            if (replaceExisting)
            {
                // Unhooks the old rows before clearing them, so the removed rows no longer raise
                // Line_PropertyChanged into this window.
                foreach (var oldLine in _lines) DetachLine(oldLine);
                _lines.Clear();
            }

            foreach (var line in parsed)
            {
                line.LineNo = _lines.Count + 1;
                AttachLine(line);
                _lines.Add(line);
            }

            while (_lines.Count < 2) AddBlankLine();
            _loading = false;
            RenumberLines();
            UpdateTotals();
            // The summary uses only the pasted rows, not the whole grid. A difference above 0.004
            // shows the message with a warning icon instead of an information icon.
            var pastedDebits = Math.Round(parsed.Sum(x => x.Debit), 2, MidpointRounding.AwayFromZero);
            var pastedCredits = Math.Round(parsed.Sum(x => x.Credit), 2, MidpointRounding.AwayFromZero);
            var pastedDifference = Math.Round(pastedDebits - pastedCredits, 2, MidpointRounding.AwayFromZero);
            MessageBox.Show(
                $"Imported {parsed.Count} journal lines from the clipboard.\n\nDebits: {pastedDebits:C2}\nCredits: {pastedCredits:C2}\nDifference: {pastedDifference:C2}\n\nReview the lines before saving or posting.",
                "Journal Lines Pasted", MessageBoxButton.OK, Math.Abs(pastedDifference) <= 0.004 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _loading = false;
            MessageBox.Show(ex.Message, "Paste Journal Entry Lines", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Turns clipboard text into validated lines. Any bad row throws with its row number, so
    /// nothing from a failed paste is added.
    /// </summary>
    private List<JournalLineEditRow> ParsePastedJournalLines(string clipboard)
    {
        var parsed = new List<JournalLineEditRow>();
        // Normalises CRLF and lone CR to LF, so text copied from Excel and from other sources
        // split the same way.
        var rows = clipboard.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var rowNumber = 0;
        foreach (var raw in rows)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Counts only non-blank rows, so "row 1" in the header check and the error messages
            // means the first row that has text.
            rowNumber++;
            // A tab in the row selects tab splitting; otherwise the row is read as CSV. Each cell
            // is then trimmed of spaces and surrounding quotes.
            var cells = (raw.Contains('\t') ? raw.Split('\t') : ParseSimpleCsvLine(raw).ToArray())
                .Select(x => x.Trim().Trim('"')).ToArray();
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // The header is skipped only on the first counted row; a header-like row further down
            // fails as an invalid amount.
            if (rowNumber == 1 && LooksLikeJournalPasteHeader(cells)) continue;
            if (cells.Length is < 3 or > 4)
                throw new Exception($"Clipboard row {rowNumber}: expected 3 or 4 columns. Use GL # | Debit | Credit, or GL # | Account Name | Debit | Credit.");

            var gl = cells[0];
            // In four-column rows the second cell is the account name and is ignored. For example,
            // "6100\tRent\t1,250.00\t" gives a debit of 1250 and a credit of 0.
            var debitText = cells.Length == 3 ? cells[1] : cells[2];
            var creditText = cells.Length == 3 ? cells[2] : cells[3];
            if (string.IsNullOrWhiteSpace(gl))
                throw new Exception($"Clipboard row {rowNumber}: GL # is required.");
            var line = new JournalLineEditRow { GL = gl };
            if (!TryParsePastedMoney(debitText, out var debit)) throw new Exception($"Clipboard row {rowNumber}: Debit '{debitText}' is not a valid amount.");
            if (!TryParsePastedMoney(creditText, out var credit)) throw new Exception($"Clipboard row {rowNumber}: Credit '{creditText}' is not a valid amount.");
            if (debit < -0.004 || credit < -0.004) throw new Exception($"Clipboard row {rowNumber}: debit and credit amounts cannot be negative.");
            // Each row needs exactly one amount above 0.004; both filled, or both zero, is
            // rejected.
            if ((debit > 0.004 && credit > 0.004) || (debit <= 0.004 && credit <= 0.004))
                throw new Exception($"Clipboard row {rowNumber}: enter an amount in exactly one column — Debit or Credit.");
            line.SetDebit(debit);
            line.SetCredit(credit);
            // The GL must resolve to an account; on failure AccountName holds the lookup message,
            // which is appended to the error.
            if (!ResolveAccount(line))
                throw new Exception($"Clipboard row {rowNumber}: GL '{gl}' is not a unique valid account. {line.AccountName}");
            parsed.Add(line);
        }
        return parsed;
    }

    /// <summary>
    /// Joins all the cells, so "GL #", "Debit", "Credit" matches, and so does a single cell such as
    /// "Account Debit Credit".
    /// </summary>
    private static bool LooksLikeJournalPasteHeader(IReadOnlyList<string> values)
    {
        var joined = string.Join(" ", values).ToLowerInvariant();
        return (joined.Contains("gl") || joined.Contains("account")) && joined.Contains("debit") && joined.Contains("credit");
    }

    /// <summary>
    /// Blank text counts as a valid zero, which lets the empty column of a debit-only or
    /// credit-only row pass.
    /// </summary>
    private static bool TryParsePastedMoney(string value, out double amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(value)) return true;
        // Strips dollar signs and the current culture's group separator, so "$1,250.50" becomes
        // "1250.50" under an en-US culture.
        var raw = value.Trim().Replace("$", "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "");
        // Accounting negatives such as "(75.00)" become "-75.00"; the callers then reject them as
        // negative.
        if (raw.StartsWith('(') && raw.EndsWith(')')) raw = "-" + raw[1..^1];
        // Tries the current culture first and the invariant culture second, so a dot decimal still
        // parses under a comma-decimal locale.
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out amount)
            && !double.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount))
            return false;
        // Rounds to cents, away from zero: 10.005 becomes 10.01.
        amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Splits one CSV line on commas that fall outside quotes, and a doubled quote inside quotes
    /// gives one literal quote. For example, 6100,"Rent, office",100, yields "6100", "Rent,
    /// office", "100" and "".
    /// </summary>
    private static IEnumerable<string> ParseSimpleCsvLine(string line)
    {
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else quoted = !quoted;
            }
            else if (c == ',' && !quoted)
            {
                yield return cell.ToString();
                cell.Clear();
            }
            else cell.Append(c);
        }
        // The last cell is always yielded, so a trailing comma produces an empty final cell.
        yield return cell.ToString();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is not JournalLineEditRow row) return;
        // Enforces a two-line minimum in the grid, whether or not the selected row is blank.
        if (_lines.Count <= 2)
        {
            MessageBox.Show("A journal entry should have at least two lines.", "General Journal");
            return;
        }
        DetachLine(row);
        _lines.Remove(row);
        RenumberLines();
        UpdateTotals();
    }

    private void AddBlankLine()
    {
        // Numbers the line from the current count; RenumberLines fixes the numbering after
        // removals.
        var line = new JournalLineEditRow { LineNo = _lines.Count + 1 };
        AttachLine(line);
        _lines.Add(line);
    }

    private void AttachLine(JournalLineEditRow line)
    {
        line.PropertyChanged += Line_PropertyChanged;
    }

    private void DetachLine(JournalLineEditRow line)
    {
        line.PropertyChanged -= Line_PropertyChanged;
    }

    /// <summary>
    /// Only changes to the debit or credit text refresh the totals; GL and name changes do not.
    /// </summary>
    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_loading) return;
        if (e.PropertyName is nameof(JournalLineEditRow.DebitText) or nameof(JournalLineEditRow.CreditText))
            UpdateTotals();
    }

    private void RenumberLines()
    {
        for (var i = 0; i < _lines.Count; i++) _lines[i].LineNo = i + 1;
    }

    /// <summary>
    /// Handles only the account column (display index 1). The typed text is mapped to the selected
    /// item's number when it matches that item's display, number or name; otherwise it is kept raw
    /// for ResolveAccount.
    /// </summary>
    private void LineGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (_loading || _readOnly || _createReversal) return;
        if (e.Row.Item is not JournalLineEditRow row) return;
        if (e.Column.DisplayIndex != 1) return;
        if (e.EditingElement is ComboBox combo)
        {
            var typed = combo.Text.Trim();
            if (combo.SelectedItem is AccountChoice selected &&
                (string.Equals(typed, selected.Display, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(typed, selected.Number, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(typed, selected.Name, StringComparison.OrdinalIgnoreCase)))
            {
                row.GL = selected.Number;
            }
            else
            {
                row.GL = typed;
            }
        }
        else if (e.EditingElement is TextBox textBox)
        {
            row.GL = textBox.Text.Trim();
        }
        ResolveAccount(row);
    }

    /// <summary>
    /// Picking an account copies its number and name straight onto the row, without a lookup.
    /// </summary>
    private void GlAccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || sender is not ComboBox { DataContext: JournalLineEditRow row } combo) return;
        if (combo.SelectedItem is not AccountChoice selected) return;
        row.GL = selected.Number;
        row.AccountName = selected.Name;
        UpdateTotals();
    }

    /// <summary>
    /// Moving between cells re-resolves every line, so the account names catch up with GL text
    /// typed into any row.
    /// </summary>
    private void LineGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        if (_loading) return;
        foreach (var line in _lines) ResolveAccount(line);
        UpdateTotals();
    }

    /// <summary>
    /// Returns true and writes the account's number and name back to the line. On a failed lookup
    /// it returns false and stores JournalAccountLookup's message in AccountName.
    /// </summary>
    private bool ResolveAccount(JournalLineEditRow line)
    {
        var account = JournalAccountLookup.Find(_accounts, line.GL, out var message);
        if (account is null)
        {
            line.AccountName = message;
            return false;
        }
        line.GL = account.Number;
        line.AccountName = account.Name;
        return true;
    }

    /// <summary>
    /// Sums are rounded to cents before comparing, and a difference within 0.004 counts as
    /// balanced. For example, debits 100.00 and credits 100.00 show zero in NavyBrush; debits
    /// 100.00 and credits 99.50 show 0.50 in red.
    /// </summary>
    private void UpdateTotals()
    {
        var debit = Math.Round(_lines.Sum(x => x.Debit), 2, MidpointRounding.AwayFromZero);
        var credit = Math.Round(_lines.Sum(x => x.Credit), 2, MidpointRounding.AwayFromZero);
        var difference = Math.Round(debit - credit, 2, MidpointRounding.AwayFromZero);
        DebitTotalText.Text = debit.ToString("C2");
        CreditTotalText.Text = credit.ToString("C2");
        DifferenceText.Text = difference.ToString("C2");
        DifferenceText.Foreground = Math.Abs(difference) <= 0.004
            ? (System.Windows.Media.Brush)FindResource("NavyBrush")
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(165, 59, 43));
        // The readiness message is not updated in read-only or reversal mode; Ready also needs a
        // positive debit total, so all-zero lines are not Ready.
        if (!_readOnly && !_createReversal)
            ValidationText.Text = Math.Abs(difference) <= 0.004 && debit > 0
                ? "Balanced and ready to post."
                : "Posting requires debits to equal credits.";
    }

    /// <summary>
    /// Commits the grid, then saves without the balance check. A draft still needs two resolvable
    /// lines, each with exactly one amount.
    /// </summary>
    private void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("GL", string.IsNullOrWhiteSpace(_entryId) ? "Create" : "Edit"), "save a journal entry draft")) return;

        try
        {
            LoadLinesFromGridCommit();
            SaveManualEntry(post: false);
            MessageBox.Show("Draft journal entry " + RefBox.Text.Trim() + " saved.", "General Journal", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            PostCommitSafetyService.Show(ex, "General Journal", MessageBoxImage.Error);
        }
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        // Reversal posting needs the VoidReverse permission; normal posting needs Post.
        if (!PermissionUiGuard.Allow(
            PermissionService.Code("GL", _createReversal ? "VoidReverse" : "Post"),
            _createReversal ? "post a journal entry reversal" : "post a journal entry")) return;

        try
        {
            LoadLinesFromGridCommit();
            if (_createReversal) PostReversal();
            else SaveManualEntry(post: true);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            PostCommitSafetyService.Show(ex, "General Journal", MessageBoxImage.Error);
        }
    }

    private void SaveManualEntry(bool post)
    {
        // Guards against calls in read-only or reversal mode even though the Save button is hidden
        // in both.
        if (_readOnly || _createReversal) throw new Exception("This journal entry is read-only.");
        if (DateBox.SelectedDate is null) throw new Exception("Enter the journal date.");
        var reference = RefBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(reference)) throw new Exception("Enter a JE # / Reference.");
        // When post is true, the lines must also balance; otherwise only the per-line rules apply.
        ValidateLines(post);
        // Sends only populated lines, the same filter ValidateLines uses. The monthly repeat flag
        // is sent only when posting, so a draft never creates a recurring template.
        var result = LedgerMutationService.SaveManualJournalEntry(new JournalSaveRequest(
            _entryId,
            DateBox.SelectedDate.Value,
            reference,
            PayeeBox.Text.Trim(),
            MemoBox.Text.Trim(),
            CustomerBox.Text.Trim(),
            JobBox.Text.Trim(),
            post,
            post && RepeatMonthlyCheckBox.IsChecked == true,
            _lines.Where(x => !string.IsNullOrWhiteSpace(x.GL) || x.Debit > 0.004 || x.Credit > 0.004)
                .Select(x => new JournalLineMutation(x.GL, x.Debit, x.Credit)).ToList()));
        // Receives the follow-up steps as a lambda: it records the returned id so printing works,
        // and reports the template id (at most its first 8 characters) and the posted totals.
        PostCommitSafetyService.Run("Journal entry " + reference, () =>
        {
            _entryId = result.EntryId;
            if (!string.IsNullOrWhiteSpace(result.RecurringTemplateId))
                ModeHintText.Text = "Posted and saved as a monthly recurring template. Template " + result.RecurringTemplateId[..Math.Min(8, result.RecurringTemplateId.Length)] + ".";
            if (post)
                MessageBox.Show($"Journal entry {reference} posted successfully.\n\nDebits: {_lines.Sum(x => x.Debit):C2}\nCredits: {_lines.Sum(x => x.Credit):C2}",
                    "Journal Entry Posted", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// Always checks balance, then posts the swapped lines against _reversalOfId through
    /// LedgerMutationService.
    /// </summary>
    private void PostReversal()
    {
        if (!_createReversal || string.IsNullOrWhiteSpace(_reversalOfId)) throw new Exception("Reversal information is missing.");
        if (DateBox.SelectedDate is null) throw new Exception("Enter the reversal date.");
        ValidateLines(requireBalanced: true);
        var reference = RefBox.Text.Trim();
        LedgerMutationService.PostManualJournalReversal(new JournalReversalRequest(
            _reversalOfId!,
            DateBox.SelectedDate.Value,
            reference,
            PayeeBox.Text.Trim(),
            MemoBox.Text.Trim(),
            CustomerBox.Text.Trim(),
            JobBox.Text.Trim(),
            _lines.Where(x => !string.IsNullOrWhiteSpace(x.GL) || x.Debit > 0.004 || x.Credit > 0.004)
                .Select(x => new JournalLineMutation(x.GL, x.Debit, x.Credit)).ToList()));
        PostCommitSafetyService.Run("Journal reversal " + reference, () =>
        {
            MessageBox.Show("Reversal " + reference + " posted successfully.\n\nThe original entry remains in the General Journal with status Reversed.", "Journal Reversal Posted", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// Blank rows are ignored; at least two populated rows must each resolve to an account and hold
    /// exactly one non-negative amount.
    /// </summary>
    private void ValidateLines(bool requireBalanced)
    {
        var populated = _lines.Where(x => !string.IsNullOrWhiteSpace(x.GL) || x.Debit > 0.004 || x.Credit > 0.004).ToList();
        if (populated.Count < 2) throw new Exception("Enter at least two journal lines.");
        foreach (var line in populated)
        {
            if (!ResolveAccount(line)) throw new Exception($"Line {line.LineNo}: choose a valid GL account. {line.AccountName}");
            if (line.Debit < -0.004 || line.Credit < -0.004) throw new Exception($"Line {line.LineNo}: debit and credit amounts cannot be negative.");
            if (line.Debit > 0.004 && line.Credit > 0.004) throw new Exception($"Line {line.LineNo}: enter an amount in exactly one column — Debit or Credit.");
            if (line.Debit <= 0.004 && line.Credit <= 0.004) throw new Exception($"Line {line.LineNo}: enter an amount in exactly one column — Debit or Credit.");
        }
        if (!requireBalanced) return;
        // The balance check rounds to cents first; for example, debits 200.00 and credits 150.00
        // fail with an out-of-balance figure of 50.00.
        var debit = Math.Round(populated.Sum(x => x.Debit), 2, MidpointRounding.AwayFromZero);
        var credit = Math.Round(populated.Sum(x => x.Credit), 2, MidpointRounding.AwayFromZero);
        if (debit <= 0.004) throw new Exception("The journal entry must contain a debit and a credit.");
        if (Math.Abs(debit - credit) > 0.004)
            throw new Exception($"The journal entry is out of balance by {debit - credit:C2}. Debits must equal credits before posting.");
    }

    /// <summary>
    /// Uses the larger of the NextJournalNumber setting (1001 if missing or not a number) and the
    /// highest existing number plus one. For example, a setting of 1001 and an existing maximum of
    /// 1042 give JE-1043.
    /// </summary>
    private string NextJournalReference()
    {
        var configured = int.TryParse(SettingsService.Get("NextJournalNumber", "1001"), out var value) ? value : 1001;
        // A null scalar falls back to 1000, so with no journal numbers the result is the
        // configured value.
        var maxExisting = Convert.ToInt32(ViewReadQueryService.Scalar("JournalEntryEditorWindow.xaml.S01") ?? 1000);
        var next = Math.Max(configured, maxExisting + 1);
        return $"JE-{next}";
    }

    /// <summary>
    /// Deferred through the dispatcher so the lookup reads JobBox.Text after the selection has been
    /// applied. A job with a matching customer overwrites CustomerBox; otherwise it is left alone.
    /// </summary>
    private void JobBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || string.IsNullOrWhiteSpace(JobBox.Text)) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var jobName = JobBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(jobName)) return;
            using var cmd = ViewReadQueryService.Create("JournalEntryEditorWindow.xaml.Q05");
            cmd.Parameters.AddWithValue("$j", jobName);
            var customer = cmd.ExecuteScalar()?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(customer)) CustomerBox.Text = customer;
        }));
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("GL", "View"), "print a journal entry")) return;
        // Printing needs a saved entry id, so a new or unsaved entry is refused.
        if (string.IsNullOrWhiteSpace(_entryId))
        {
            MessageBox.Show("Save the journal entry before printing it.", "Print Journal Entry", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try { JournalEntryPrintService.Print(_entryId!, this); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Print Journal Entry", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Closes the window with a false DialogResult and saves nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
