/*
 * Shows the general journal as a filterable grid, with month-to-date summary figures and actions
 * on the selected entry. LoadAll reads every entry from the database into a cache, rebuilds the
 * source filter choices and the summary, then ApplyFilters copies the matching cached rows into
 * the collection bound to the grid. The _loading and _uiReady flags keep ApplyFilters from running
 * while controls are still being built or changed in bulk. Each action that can change the ledger
 * checks a permission first, opens a modal window, and reloads everything when that window reports
 * success.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class GeneralJournalView : UserControl
{
    /// <summary>
    /// Bound to the grid in the constructor; it holds only the rows that pass the current filters.
    /// </summary>
    private readonly ObservableCollection<GeneralJournalEntryRow> _rows = new();
    /// <summary>
    /// Every entry from the last load; filtering reads from here, so changing a filter needs no new
    /// query.
    /// </summary>
    private readonly List<GeneralJournalEntryRow> _allRows = new();
    /// <summary>
    /// True while several controls change in one batch, so ApplyFilters runs once at the end
    /// instead of on each change.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Stays false during InitializeComponent, so change handlers raised while the XAML is still
    /// loading do nothing.
    /// </summary>
    private bool _uiReady;

    public GeneralJournalView()
    {
        InitializeComponent();
        // The grid is bound before the first load, so rows added by ApplyFilters appear at once.
        JournalGrid.ItemsSource = _rows;
        _uiReady = true;
        LoadAll();
    }

    private void LoadAll()
    {
        // Setting the source combo's list and selection can raise a filter change; the flag makes
        // that pass return early. The finally block clears the flag even if the query throws, but
        // ApplyFilters is then skipped because the exception propagates.
        _loading = true;

        try
        {
            LoadEntries();
            LoadSourceFilter();
            LoadSummary();
        }
        finally
        {
            _loading = false;
        }

        ApplyFilters();
    }

    private void LoadEntries()
    {
        // A full reload: the cache is emptied and refilled rather than merged.
        _allRows.Clear();

        using var query = ViewReadQueryService.Create("GeneralJournalView.xaml.Q01");

        using var reader = query.ExecuteReader();

        while (reader.Read())
        {
            // A date that fails to parse leaves date at its default value, which the next
            // statement replaces with today's date.
            DateTime.TryParse(
                reader.GetString(1),
                out var date);

            _allRows.Add(new GeneralJournalEntryRow
            {
                Id = reader.GetString(0),
                DateValue = date == default ? DateTime.Today : date,
                Ref = reader.GetString(2),
                Payee = reader.GetString(3),
                Memo = reader.GetString(4),
                Customer = reader.GetString(5),
                Job = reader.GetString(6),
                Source = reader.GetString(7),
                SourceId = reader.GetString(8),
                Status = reader.GetString(9),
                ReversalOfEntryId = reader.GetString(10),
                ReversalEntryId = reader.GetString(11),
                TotalDebits = reader.GetDouble(12),
                TotalCredits = reader.GetDouble(13),
                LineCount = Convert.ToInt32(reader.GetInt64(14)),
                CreatedAt = reader.GetString(15)
            });
        }
    }

    private void LoadSourceFilter()
    {
        // The current choice is remembered so that a reload does not reset the user's source
        // filter.
        var previous = SourceFilterBox.SelectedItem?.ToString() ?? "All";

        var sources = new List<string> { "All" };
        sources.AddRange(_allRows
            .Select(x => x.SourceDisplay)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x));

        SourceFilterBox.ItemsSource = sources;
        // The match ignores case, so a remembered "payroll" selects "Payroll" in the new list. If
        // that source no longer exists, the selection falls back to "All".
        SourceFilterBox.SelectedItem =
            sources.FirstOrDefault(x =>
                string.Equals(x, previous, StringComparison.OrdinalIgnoreCase))
            ?? "All";
    }

    private void LoadSummary()
    {
        var today = DateTime.Today;

        // Counts every non-draft row dated in the current calendar month, whatever its status
        // text. Rows dated later in the month are included too.
        var posted = _allRows
            .Where(x =>
                !x.IsDraft &&
                x.DateValue.Year == today.Year &&
                x.DateValue.Month == today.Month)
            .ToList();

        var drafts = _allRows
            .Where(x => x.IsDraft)
            .ToList();

        PostedMtdText.Text = posted.Count.ToString("N0");

        var debits = posted.Sum(x => x.TotalDebits);
        var credits = posted.Sum(x => x.TotalCredits);

        PostedMtdAmountText.Text = $"{debits:C2} debits";
        DebitMtdText.Text = debits.ToString("C2");
        CreditMtdText.Text = credits.ToString("C2");

        DraftCountText.Text = drafts.Count.ToString("N0");

        // A tolerance below half a cent: a Difference of 0.005 counts as out of balance, while
        // 0.003 does not.
        var unbalanced = drafts.Count(x => Math.Abs(x.Difference) > 0.004);

        DraftBalanceText.Text =
            $"{unbalanced:N0} out of balance";
    }

    private void ApplyFilters()
    {
        // Returns during a batch load or clear, and before the UI exists; the caller runs it once
        // afterwards.
        if (_loading || !_uiReady)
            return;

        _rows.Clear();

        var search = SearchBox.Text.Trim();
        var source = SourceFilterBox.SelectedItem?.ToString() ?? "All";
        var status = ComboText(StatusFilterBox);

        DateTime? from = FromDateBox.SelectedDate?.Date;
        DateTime? to = ToDateBox.SelectedDate?.Date;

        // The filters chain lazily, so each Where narrows the previous one. A row must pass every
        // active filter, and the query runs only in the foreach below.
        IEnumerable<GeneralJournalEntryRow> query = _allRows;

        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(x =>
                Contains(x.Ref, search) ||
                Contains(x.Payee, search) ||
                Contains(x.Memo, search) ||
                Contains(x.Customer, search) ||
                Contains(x.Job, search) ||
                Contains(x.SourceDisplay, search));
        }

        if (!string.Equals(source, "All", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x =>
                string.Equals(
                    x.SourceDisplay,
                    source,
                    StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(status) &&
            status != "All")
        {
            query = query.Where(x =>
                string.Equals(
                    x.Status,
                    status,
                    StringComparison.OrdinalIgnoreCase));
        }

        // Both date bounds compare whole days and include their end dates. With From and To both
        // set to the same day, every entry dated that day is shown, whatever its time.
        if (from.HasValue)
        {
            query = query.Where(x =>
                x.DateValue.Date >= from.Value);
        }

        if (to.HasValue)
        {
            query = query.Where(x =>
                x.DateValue.Date <= to.Value);
        }

        foreach (var row in query)
            _rows.Add(row);

        // Totals cover only the displayed rows, so the difference shows the balance of the
        // filtered set.
        var debits =
            _rows.Sum(x => x.TotalDebits);

        var credits =
            _rows.Sum(x => x.TotalCredits);

        // One row reads "1 journal entry"; zero or several rows read "entries".
        StatusText.Text =
            $"{_rows.Count:N0} journal entr{(_rows.Count == 1 ? "y" : "ies")} displayed • Debits {debits:C2} • Credits {credits:C2} • Difference {(debits - credits):C2}";
    }

    /// <summary>
    /// Matches text anywhere in the value, using ordinal comparison that ignores case.
    /// </summary>
    private static bool Contains(
        string value,
        string search)
    {
        return value.Contains(
            search,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Items declared as ComboBoxItem give their Content text. Other items give their ToString, and
    /// with no selection the typed text is used; a blank result means no status filter.
    /// </summary>
    private static string ComboText(ComboBox box)
    {
        return box.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString() ?? ""
            : box.SelectedItem?.ToString()
              ?? box.Text
              ?? "";
    }

    private void NewEntry_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(
                PermissionService.Code("GL", "Create"),
                "create a journal entry"))
        {
            return;
        }

        var window = new JournalEntryEditorWindow
        {
            Owner = Window.GetWindow(this)
        };

        // The list reloads only when the editor closes with a true result; a cancelled editor
        // leaves the list as it is.
        if (window.ShowDialog() == true)
            LoadAll();
    }

    private void OpenSelected_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (JournalGrid.SelectedItem is not GeneralJournalEntryRow row)
        {
            MessageBox.Show(
                "Select a journal entry first.",
                "General Journal",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var window = new JournalEntryEditorWindow(row.Id, createReversal: false)
        {
            Owner = Window.GetWindow(this)
        };

        if (window.ShowDialog() == true)
            LoadAll();
    }

    private void PrintSelected_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(
                PermissionService.Code("GL", "View"),
                "print a journal entry"))
        {
            return;
        }

        if (JournalGrid.SelectedItem is not GeneralJournalEntryRow row)
        {
            MessageBox.Show(
                "Select a journal entry first.",
                "General Journal",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // The status line is updated only if this call returns normally; any exception goes to
            // the error box and leaves the status line unchanged.
            JournalEntryPrintService.Print(
                row.Id,
                Window.GetWindow(this));

            StatusText.Text =
                $"Print dialog opened for journal entry {row.Ref}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Print Journal Entry",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }


    private void ReverseSelected_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The checks run in order: permission, selection, manual origin, reversible state, PIN set
        // up, PIN prompt. Only after all of them does the editor open in reversal mode.
        if (!PermissionUiGuard.Allow(
                PermissionService.Code("GL", "VoidReverse"),
                "reverse a posted journal entry"))
        {
            return;
        }

        if (JournalGrid.SelectedItem is not GeneralJournalEntryRow row)
        {
            MessageBox.Show(
                "Select a posted manual journal entry first.",
                "General Journal",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Entries created by another module are refused here, so the source document has to be
        // reversed in its own module.
        if (!row.IsManual)
        {
            MessageBox.Show(
                $"This entry came from {row.SourceDisplay}. Reverse or void the source document from its original module so the subledger and General Ledger stay synchronized.",
                "Source-linked entry",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Drafts, entries that are reversals, and entries that already have a reversal id are all
        // refused. This stops an entry from being reversed twice.
        if (!row.IsPosted ||
            row.IsReversal ||
            !string.IsNullOrWhiteSpace(row.ReversalEntryId))
        {
            MessageBox.Show(
                "Only an unreversed, posted manual journal entry can be reversed here.",
                "General Journal",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!ManagementPinService.IsConfigured)
        {
            MessageBox.Show(
                "Set a 4–8 digit Management PIN in Settings / Migration before reversing posted accounting entries.",
                "Management PIN",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var pin = new PinPromptWindow(
            $"Reverse posted journal entry {row.Ref}? The original entry will remain in the audit trail and IxvoLor will create an equal-and-opposite reversal.",
            "General Journal",
            row.Ref)
        {
            Owner = Window.GetWindow(this)
        };

        // Anything other than a true result from the prompt ends the action before the editor
        // opens.
        if (pin.ShowDialog() != true)
            return;

        var window = new JournalEntryEditorWindow(row.Id, createReversal: true)
        {
            Owner = Window.GetWindow(this)
        };

        if (window.ShowDialog() == true)
            LoadAll();
    }

    private void DeleteDraft_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(
                PermissionService.Code("GL", "Edit"),
                "delete a draft journal entry"))
        {
            return;
        }

        if (JournalGrid.SelectedItem is not GeneralJournalEntryRow row)
        {
            MessageBox.Show("Select a draft manual journal entry first.", "General Journal");
            return;
        }

        // Posted entries cannot be deleted and must be reversed instead; only manual drafts go
        // past this point.
        if (!row.IsManual || !row.IsDraft)
        {
            MessageBox.Show(
                "Only draft manual journal entries can be deleted. Posted entries are preserved and corrected by reversal.",
                "General Journal",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(
                $"Delete draft journal entry {row.Ref}?",
                "IxvoLor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            LedgerMutationService.DeleteDraftJournalEntry(
                row.Id,
                row.Ref);

            // The list reloads only after a successful delete; a failed delete shows the error and
            // keeps the current list.
            LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "General Journal",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ActionsButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (ActionsButton.ContextMenu == null)
            return;

        // Anchors the menu to the button and opens it on a normal click, since context menus
        // otherwise open only on right-click.
        ActionsButton.ContextMenu.PlacementTarget = ActionsButton;
        ActionsButton.ContextMenu.IsOpen = true;
    }

    private void ManageRecurring_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(
                PermissionService.Code("GL", "Edit"),
                "manage recurring journal templates"))
        {
            return;
        }

        var window = new RecurringJournalTemplatesWindow
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();

        // The list reloads whatever the dialog returns, because template changes may already be
        // saved when it closes.
        LoadAll();
    }

    private void Refresh_Click(
        object sender,
        RoutedEventArgs e)
    {
        LoadAll();
    }

    private void ClearFilters_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Each control reset below can raise Filter_Changed; the flag suppresses those calls so
        // that one filter pass runs at the end.
        _loading = true;

        SearchBox.Text = "";
        StatusFilterBox.SelectedIndex = 0;
        FromDateBox.SelectedDate = null;
        ToDateBox.SelectedDate = null;

        // Index 0 is "All" once LoadSourceFilter has run; the count check covers a combo that has
        // no items yet.
        if (SourceFilterBox.Items.Count > 0)
            SourceFilterBox.SelectedIndex = 0;

        _loading = false;

        ApplyFilters();
    }

    private void Filter_Changed(
        object? sender,
        RoutedEventArgs e)
    {
        if (!_uiReady)
            return;

        ApplyFilters();
    }

    private void JournalGrid_MouseDoubleClick(
        object sender,
        MouseButtonEventArgs e)
    {
        // A double-click opens the selected entry the same way the Open action does, including the
        // prompt when nothing is selected.
        OpenSelected_Click(sender, e);
    }
}
