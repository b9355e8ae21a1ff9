/*
 * Edits one vendor bill in a WPF window. The bill can be a new draft, a stored draft, a posted
 * bill shown read-only, or, in correction mode, a replacement for a posted bill. The constructor
 * loads lookup lists and then either starts a blank bill or reads a stored one, with _loading
 * holding back change handlers while the form is filled. Lines are built in an editor panel and
 * committed to _lines by AddLine_Click, which checks the account, amount, inventory, job, asset
 * and cost-line inputs; selecting a grid row copies that row back into the editor so it can be
 * changed. Saving and posting both run ValidateBill first and then pass the header and lines to
 * PurchasingMutationService or, in correction mode, to VendorApCorrectionService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class VendorBillEditorWindow : Window
{
    /// <summary>
    /// Database id of the bill being edited. It is null for a new bill and is cleared again in
    /// correction mode, so ValidateBill and BuildMutationRequest treat the form as a new bill until
    /// a save or post returns an id.
    /// </summary>
    private string? _id;
    /// <summary>
    /// Id handed back to the caller after a successful save, post or correction. It stays empty if
    /// the window closes without one, and for a correction it holds the replacement bill's id.
    /// </summary>
    public string SavedBillId { get; private set; } = "";
    /// <summary>
    /// LineNo of the grid row loaded into the line editor. Null means AddLine_Click appends a new
    /// row instead of overwriting an existing one.
    /// </summary>
    private int? _editingLineNo;
    /// <summary>
    /// True only while the constructor fills the form. It stops selection and focus handlers from
    /// re-applying vendor terms, due dates and cost-line lists over the stored values.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set when the loaded bill has a posted entry. While set, selecting a grid row does not copy
    /// it into the line editor.
    /// </summary>
    private bool _isLocked;
    /// <summary>
    /// Rows bound to LineGrid. LineNo values are kept as 1..n in list order, which AddLine_Click
    /// relies on both to number a new row and to find the row being edited.
    /// </summary>
    private readonly ObservableCollection<VendorBillLineRow> _lines = new();
    /// <summary>
    /// These three lookup lists are filled once by LoadReferenceLists and are not reloaded while
    /// the window is open.
    /// </summary>
    private readonly List<AccountChoice> _lineAccounts = new();
    private readonly List<InventoryChoice> _inventoryItems = new();
    private readonly List<AssetChoice> _assets = new();
    /// <summary>
    /// Expected-cost match waiting to be stamped onto the next committed line.
    /// MatchExpectedCost_Click or a selected row sets it, and ClearLineEditor resets it to empty.
    /// </summary>
    private string _pendingExpectedCostId = "";
    private string _pendingExpectedCostLabel = "";
    /// <summary>
    /// Fixed at construction. Correction mode turns a posted bill into an editable replacement that
    /// can only be posted, never saved as a draft.
    /// </summary>
    private readonly bool _correctionMode;
    private readonly string _correctionReason;
    /// <summary>
    /// Id of the posted bill being corrected, or null outside correction mode. It keeps the
    /// original id after LoadBill clears _id, and it feeds both the duplicate check and
    /// VendorApCorrectionService.
    /// </summary>
    private string? _correctionSourceId;

    /// <summary>
    /// Order matters here. Controls exist only after InitializeComponent, and the reference lists
    /// load before NewBill or LoadBill so the combo boxes already hold choices. An exception from
    /// LoadBill (missing bill or invalid correction) propagates out of the constructor.
    /// </summary>
    public VendorBillEditorWindow(string? billId = null, string? initialVendor = null, bool correctionMode = false, string correctionReason = "")
    {
        _correctionMode = correctionMode;
        _correctionReason = correctionReason;
        _correctionSourceId = correctionMode ? billId : null;
        InitializeComponent();
        LineGrid.ItemsSource = _lines;
        // Deferred through the dispatcher because an editable ComboBox raises SelectionChanged
        // before its Text shows the new item, and LoadLineCostLineChoices reads Text.
        LineJobBox.SelectionChanged += (_, _) => { if (!_loading) Dispatcher.BeginInvoke(new Action(LoadLineCostLineChoices)); };
        // Covers a job typed by hand, which raises no selection change.
        LineJobBox.LostFocus += (_, _) => { if (!_loading) LoadLineCostLineChoices(); };
        CostCategoryPanel.Visibility = BusinessProfileService.UsesProjectCosting ? Visibility.Visible : Visibility.Collapsed;
        BillCostCategoryColumn.Visibility = BusinessProfileService.UsesProjectCosting ? Visibility.Visible : Visibility.Collapsed;
        JobPanel.Visibility = BusinessProfileService.UsesJobs ? Visibility.Visible : Visibility.Collapsed;
        LoadReferenceLists();
        // Suppresses the change handlers while NewBill or LoadBill sets field values, so stored
        // terms and due dates are not recalculated over.
        _loading = true;
        if (string.IsNullOrWhiteSpace(billId)) NewBill(); else LoadBill(billId);
        _loading = false;
        // An initial vendor applies only to a new bill. It is set after loading so that its terms
        // and due date are applied; a stored bill keeps its own vendor.
        if (string.IsNullOrWhiteSpace(billId) && !string.IsNullOrWhiteSpace(initialVendor))
        {
            VendorBox.Text = initialVendor.Trim();
            ApplyVendorTerms(initialVendor.Trim());
        }
        RefreshTotal();
    }

    private void QuickAddVendor_Click(object sender, RoutedEventArgs e)
    {
        // Quick-add needs the A/P create permission; without it the method returns and the vendor
        // text is left as typed.
        if (!PermissionUiGuard.Allow(PermissionService.Code("AP", "Create"), "quick-add a Vendor")) return;
        var typed = VendorBox.Text.Trim();
        // The typed vendor text is passed to the contact editor.
        var win = new ContactEditorWindow("Vendor", null, "AP", typed) { Owner = this };
        if (win.ShowDialog() != true) return;
        // The list is reloaded before the new vendor is selected, so the new name appears among
        // the choices.
        LoadVendorChoices();
        if (!string.IsNullOrWhiteSpace(win.SavedContactId))
        {
            // Reads the saved contact's name by id. If the query returns nothing, the text the
            // user typed is used instead.
            using var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q14");
            read.Parameters.AddWithValue("$id", win.SavedContactId);
            var selected = read.ExecuteScalar()?.ToString() ?? typed;
            VendorBox.Text = selected;
            ApplyVendorTerms(selected);
        }
    }

    private void LoadVendorChoices()
    {
        // Cleared first so that reloading after a quick-add does not list names twice.
        VendorBox.Items.Clear();
        using var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q07");
        using var r = read.ExecuteReader();
        while (r.Read()) VendorBox.Items.Add(r.GetString(0));
    }

    private void LoadReferenceLists()
    {
        // Fixed terms list. DueDateFor understands "Due on Receipt" and any "Net n" text, so typed
        // terms outside this list still give a due date.
        foreach (var t in new[] { "Due on Receipt", "Net 10", "Net 20", "Net 30", "Net 45", "Net 60", "Net 90" })
            TermsBox.Items.Add(t);

        LoadVendorChoices();

        // The same job list fills both the bill-level JobBox and the per-line LineJobBox.
        using (var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q08"))
        using (var jr = read.ExecuteReader())
        while (jr.Read())
        {
            var job = jr.GetString(0);
            JobBox.Items.Add(job);
            LineJobBox.Items.Add(job);
        }

        // Columns are read as number, name and type. The type later decides whether a line needs a
        // cost line.
        using (var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q09"))
        using (var ar = read.ExecuteReader())
        while (ar.Read())
            _lineAccounts.Add(new AccountChoice { Number = ar.GetString(0), Name = ar.GetString(1), Type = ar.GetString(2) });
        LineGlBox.ItemsSource = _lineAccounts;

        // InventoryGL links an item to a GL account. AddLine_Click and RefreshInventoryPanel match
        // the chosen account number against it, ignoring case.
        using (var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q11"))
        using (var ir = read.ExecuteReader())
        while (ir.Read())
            _inventoryItems.Add(new InventoryChoice { Code = ir.GetString(0), Name = ir.GetString(1), Unit = ir.GetString(2), InventoryGL = ir.GetString(3) });

        using (var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q12"))
        using (var ar = read.ExecuteReader())
        while (ar.Read())
            _assets.Add(new AssetChoice { Id = ar.GetString(0), AssetNo = ar.GetString(1), Description = ar.GetString(2), Category = ar.GetString(3) });
        LineAssetBox.ItemsSource = _assets;
    }

    /// <summary>
    /// Refills both job boxes after a job is created, then puts the requested job into JobBox only.
    /// </summary>
    private void ReloadJobs(string? selectJob = null)
    {
        JobBox.Items.Clear();
        LineJobBox.Items.Clear();
        using var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q08");
        using var r = read.ExecuteReader();
        while (r.Read())
        {
            var job = r.GetString(0);
            JobBox.Items.Add(job);
            LineJobBox.Items.Add(job);
        }
        if (!string.IsNullOrWhiteSpace(selectJob)) JobBox.Text = selectJob.Trim();
    }

    private void NewJob_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the business profile does not use jobs, even if the button is clicked.
        if (!BusinessProfileService.UsesJobs) return;
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Create"), "create a job")) return;
        var win = new QuickJobWindow("") { Owner = this };
        if (win.ShowDialog() == true)
        {
            ReloadJobs(win.SavedJobNo);
            JobBox.Text = win.SavedJobNo;
            // Passing false rebuilds the cost-line list for the new job without stripping cost
            // lines already assigned to rows.
            RefreshCostLineChoices(false);
        }
    }

    /// <summary>
    /// Resets the header for a blank bill. The due date comes from today and the DefaultTerms
    /// setting, so an unset setting gives Net 30, which is today plus 30 days.
    /// </summary>
    private void NewBill()
    {
        _id = null;
        WindowHeading.Text = "New Vendor Bill";
        StateBadge.Text = "DRAFT";
        BillNoBox.Text = NextBillNumber();
        DateBox.SelectedDate = DateTime.Today;
        var terms = SettingsService.Get("DefaultTerms", "Net 30");
        TermsBox.Text = terms;
        // Uses today rather than DateBox because _loading is set and RecalculateDueDate would not
        // run from the date change.
        DueDateBox.SelectedDate = DueDateFor(DateTime.Today, terms);
        VendorBox.Text = "";
        JobBox.Text = "";
        NotesBox.Text = "";
        // Passing false leaves existing rows alone; a new bill has none to clear.
        RefreshCostLineChoices(false);
        ClearLineEditor();
    }

    /// <summary>
    /// Only reads the counter setting and does not advance it. A setting of "1001" gives "B-1001",
    /// and a non-numeric setting also falls back to "B-1001".
    /// </summary>
    private string NextBillNumber()
    {
        if (!int.TryParse(SettingsService.Get("NextVendorBillNumber", "1001"), out var next)) next = 1001;
        return $"B-{next}";
    }

    /// <summary>
    /// Columns map as 0 id, 1 number, 2 date, 3 due date, 4 vendor, 5 job, 6 terms, 7 status, 8
    /// notes and 9 posted entry. An unparsable bill date becomes today, and an unparsable due date
    /// becomes the bill date.
    /// </summary>
    private void LoadBill(string id)
    {
        using (var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q01"))
        {
            read.Parameters.AddWithValue("$id", id);
            using var r = read.ExecuteReader();
            // A missing bill throws here, so the window is never shown for it.
            if (!r.Read()) throw new InvalidOperationException("The vendor bill could not be found.");
            _id = r.GetString(0);
            BillNoBox.Text = r.GetString(1);
            DateBox.SelectedDate = DateTime.TryParse(r.GetString(2), out var d) ? d : DateTime.Today;
            DueDateBox.SelectedDate = DateTime.TryParse(r.GetString(3), out var due) ? due : DateBox.SelectedDate;
            VendorBox.Text = r.GetString(4);
            JobBox.Text = r.GetString(5);
            TermsBox.Text = r.GetString(6);
            NotesBox.Text = r.GetString(8);
            var status = r.GetString(7);
            var postedEntry = r.GetString(9);
            // The header reader is closed before RefreshCostLineChoices and LoadLines run their
            // own queries.
            r.Close();
            // Passing false keeps the stored cost-line assignments on the loaded rows.
            RefreshCostLineChoices(false);
            LoadLines(id);
            WindowHeading.Text = "Vendor Bill " + BillNoBox.Text;
            // A bill counts as posted, and therefore locked, exactly when it has a non-empty
            // posted entry.
            _isLocked = !string.IsNullOrWhiteSpace(postedEntry);
            if (_correctionMode)
            {
                // A correction requires a posted bill whose status is neither Voided nor
                // Corrected; otherwise the constructor fails with this message.
                if (!_isLocked) throw new InvalidOperationException("Only a posted vendor bill can be corrected.");
                if (status == "Voided" || status == "Corrected") throw new InvalidOperationException("This vendor bill has already been voided or corrected.");
                // Clearing _id makes the form a new replacement bill, and MainForm is re-enabled
                // even though the source bill is posted. The original id remains in
                // _correctionSourceId.
                _id = null; _isLocked = false; MainForm.IsEnabled = true;
                SaveDraftButton.Visibility = Visibility.Collapsed; PostButton.Visibility = Visibility.Visible;
                PostButton.Content = "POST CORRECTION"; StateBadge.Text = "CORRECTION";
                WindowHeading.Text = "Correct Vendor Bill " + BillNoBox.Text;
                WindowSubheading.Text = "Edit the replacement bill below. The original posted bill will remain in history and be reversed when you post.";
                FooterText.Text = "Correction posts reversal + replacement in one transaction. Active vendor payments must be reversed first.";
                return;
            }
            // A posted bill outside correction mode is shown read-only, with both action buttons
            // hidden and its stored status shown in upper case.
            if (_isLocked)
            {
                MainForm.IsEnabled = false;
                SaveDraftButton.Visibility = Visibility.Collapsed;
                PostButton.Visibility = Visibility.Collapsed;
                StateBadge.Text = status.ToUpperInvariant();
                WindowSubheading.Text = "This vendor bill is posted and locked to preserve A/P and the General Ledger audit trail.";
                FooterText.Text = "Source-linked accounting documents are not edited after posting.";
            }
            else StateBadge.Text = "DRAFT";
        }
    }

    /// <summary>
    /// Replaces all rows with the stored lines in query order. ExpectedCostDisplay is built only
    /// when column 16 holds an id, using the amount in column 17, which is in minor units.
    /// </summary>
    private void LoadLines(string id)
    {
        _lines.Clear();
        using var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q02");
        read.Parameters.AddWithValue("$id", id);
        using var r = read.ExecuteReader();
        while (r.Read())
            _lines.Add(new VendorBillLineRow
            {
                LineNo = r.GetInt32(0),
                Description = r.GetString(1),
                GL = r.GetString(2),
                GLName = r.GetString(3),
                Amount = r.GetDouble(4),
                CostLineId = r.GetString(5),
                CostCategory = r.GetString(6),
                InventoryMode = r.GetString(7),
                InventoryItemCode = r.GetString(8),
                InventoryQty = r.GetDouble(9),
                InventoryUnitCost = r.GetDouble(10),
                Job = r.GetString(11),
                AssetId = r.GetString(12),
                AssetNo = r.GetString(13),
                AssetDescription = r.GetString(14),
                AssetCategory = r.GetString(15),
                ExpectedCostId = r.GetString(16),
                ExpectedCostDisplay = r.GetString(16).Length == 0 ? "" : $"Expected {MoneyMath.FromMinor(r.GetInt64(17)):C2}"
            });
    }

    private void VendorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Uses the selected item when there is one, because Text may not yet show the new choice.
        if (!_loading) ApplyVendorTerms(VendorBox.SelectedItem?.ToString() ?? VendorBox.Text);
    }
    private void VendorBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_loading) ApplyVendorTerms(VendorBox.Text.Trim());
    }
    /// <summary>
    /// Stored terms for the vendor replace TermsBox only when they are non-empty. The due date is
    /// recalculated either way, and the restaurant panel is refreshed because its prior-price text
    /// depends on the vendor.
    /// </summary>
    private void ApplyVendorTerms(string vendor)
    {
        if (string.IsNullOrWhiteSpace(vendor)) { RefreshRestaurantReceivingContext(); return; }
        using var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q03");
        read.Parameters.AddWithValue("$n", vendor);
        var terms = read.ExecuteScalar()?.ToString();
        if (!string.IsNullOrWhiteSpace(terms)) TermsBox.Text = terms;
        RecalculateDueDate();
        RefreshRestaurantReceivingContext();
    }

    private void JobBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Deferred for the same reason as the line-job handler: JobBox.Text updates only after
        // SelectionChanged.
        Dispatcher.BeginInvoke(new Action(() => RefreshCostLineChoices(true)));
    }

    private void JobBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_loading) RefreshCostLineChoices(true);
    }

    /// <summary>
    /// This rebuilds the cost-line list (see LoadLineCostLineChoices). When clearInvalidAssignments
    /// is true, lines whose CostLineId is not among the bill-level job's cost lines lose their cost
    /// line and category. With no job, every line loses them.
    /// </summary>
    private void RefreshCostLineChoices(bool clearInvalidAssignments)
    {
        // The line editor's list is rebuilt first. When project costing is off,
        // LoadLineCostLineChoices returns at once, and so does this method afterwards.
        LoadLineCostLineChoices();
        if (!BusinessProfileService.UsesProjectCosting) return;
        var job = JobBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(job))
        {
            if (clearInvalidAssignments)
            {
                foreach (var line in _lines) { line.CostLineId = ""; line.CostCategory = ""; }
                LineGrid.Items.Refresh();
            }
            return;
        }

        // Called before the job's cost lines are read, matching LoadLineCostLineChoices, so both
        // read the same schedule.
        ProjectCostingService.EnsureDefaultSchedule(job);
        // Ids are compared without regard to case.
        var valid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q04"))
        {
            read.Parameters.AddWithValue("$job", job);
            using var r = read.ExecuteReader();
            while (r.Read()) valid.Add(r.GetString(0));
        }

        if (clearInvalidAssignments)
        {
            // Rows with no cost line are left unchanged. A row whose id is not in the job's list
            // loses both its id and its category text.
            foreach (var line in _lines.Where(x => !string.IsNullOrWhiteSpace(x.CostLineId) && !valid.Contains(x.CostLineId)))
            {
                line.CostLineId = ""; line.CostCategory = "";
            }
            // The rows were changed in place, so the grid is refreshed to show the cleared cells.
            LineGrid.Items.Refresh();
        }
    }

    /// <summary>
    /// Fills the cost-line list for the line's job, or for the bill-level job when the line has
    /// none, keeping the selected cost line when it is still listed.
    /// </summary>
    private void LoadLineCostLineChoices()
    {
        if (!BusinessProfileService.UsesProjectCosting) return;
        // The line's own job takes precedence. The bill-level job is used only when the line field
        // is blank.
        var job = LineJobBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(job)) job = JobBox.Text.Trim();
        // The current selection is captured before Clear drops it, so it can be selected again
        // after the refill.
        var selectedId = (CostLineBox.SelectedItem as CostLineChoice)?.Id;
        CostLineBox.Items.Clear();
        if (string.IsNullOrWhiteSpace(job)) return;
        ProjectCostingService.EnsureDefaultSchedule(job);
        using (var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q04"))
        {
            read.Parameters.AddWithValue("$job", job);
            using var r = read.ExecuteReader();
            while (r.Read())
            {
                // Label example: number 3, name "Framing" and detail "Labor" give "3 — Framing —
                // Labor". An empty third column leaves "3 — Framing".
                var label = $"{r.GetInt32(1)} — {r.GetString(2)}";
                if (!string.IsNullOrWhiteSpace(r.GetString(3))) label += " — " + r.GetString(3);
                CostLineBox.Items.Add(new CostLineChoice { Id = r.GetString(0), Label = label });
            }
        }
        // If the previous id is no longer listed, the selection becomes null.
        CostLineBox.SelectedItem = CostLineBox.Items.OfType<CostLineChoice>().FirstOrDefault(x => x.Id == selectedId);
    }

    private void DateOrTerms_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading) RecalculateDueDate();
    }

    private void RecalculateDueDate()
    {
        // With no bill date, the due date is left as it is.
        if (!DateBox.SelectedDate.HasValue) return;
        DueDateBox.SelectedDate = DueDateFor(DateBox.SelectedDate.Value, TermsBox.Text);
    }

    /// <summary>
    /// "Due on Receipt" gives the bill date itself, and "Net 45" parses 45 from the text after "Net
    /// " and adds 45 days. Blank text, "Net thirty" or any other wording falls back to 30 days.
    /// Time of day is always dropped.
    /// </summary>
    private static DateTime DueDateFor(DateTime date, string terms)
    {
        var t = (terms ?? "").Trim();
        if (t.Equals("Due on Receipt", StringComparison.OrdinalIgnoreCase)) return date.Date;
        if (t.StartsWith("Net ", StringComparison.OrdinalIgnoreCase) && int.TryParse(t[4..], out var d)) return date.Date.AddDays(d);
        return date.Date.AddDays(30);
    }

    private void MatchExpectedCost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var vendor = VendorBox.Text.Trim();
            // Thrown exceptions go to the catch below and are shown as an informational message,
            // not as an error.
            if (string.IsNullOrWhiteSpace(vendor)) throw new Exception("Select the Vendor first.");
            var options = ExpectedCostMatchingService.OutstandingForVendor(vendor);
            if (options.Count == 0) { MessageBox.Show("No outstanding expected costs were found for this Vendor.", "Expected Costs", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var win = new ExpectedCostPickerWindow(options) { Owner = this };
            if (win.ShowDialog() != true || win.Selected is null) return;
            var selected = win.Selected;
            // The match is only staged here. AddLine_Click attaches it to the new or edited row,
            // and clearing the editor discards it.
            _pendingExpectedCostId = selected.Id;
            _pendingExpectedCostLabel = $"Expected {MoneyMath.FromMinor(selected.ExpectedAmountMinor):C2}";
            ExpectedCostMatchText.Text = "Matched commitment: " + selected.Display;
            LineDescriptionBox.Text = string.IsNullOrWhiteSpace(selected.Description) ? selected.Category : selected.Description;
            // The job is set before the cost lines are reloaded, so the list shows the
            // commitment's job.
            LineJobBox.Text = selected.JobNo;
            LoadLineCostLineChoices();
            LineAmountBox.Text = MoneyMath.FromMinor(selected.ExpectedAmountMinor).ToString("0.00");
            // The bill-level job is filled only when it is empty, so an existing bill job is never
            // overwritten.
            if (string.IsNullOrWhiteSpace(JobBox.Text)) JobBox.Text = selected.JobNo;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Expected Costs", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Validates the editor fields in order and throws at the first problem; the catch shows that
    /// message. On success it either overwrites the row being edited or appends a new one, then
    /// clears the editor and updates the total.
    /// </summary>
    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var desc = LineDescriptionBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(desc)) throw new Exception("Line Description is required.");
            var account = ResolveLineAccount();
            if (account is null) throw new Exception("Select a valid expense, job-cost, or asset GL account.");
            var amount = ParseMoney(LineAmountBox.Text);
            // A line counts as inventory when its GL account is the InventoryGL of any loaded
            // item.
            var inventoryItem = _inventoryItems.FirstOrDefault(x => x.InventoryGL.Equals(account.Number, StringComparison.OrdinalIgnoreCase));
            var inventoryMode = "";
            var inventoryCode = "";
            double inventoryQty = 0;
            double inventoryUnitCost = 0;
            if (inventoryItem is not null)
            {
                // Adjustment mode keeps the typed amount and records no item, quantity or unit
                // cost.
                if (InventoryAdjustmentOnlyBox.IsChecked == true) inventoryMode = "Adjustment";
                else
                {
                    // A typed item code is accepted when nothing is selected, but the item's
                    // InventoryGL must still match the line account.
                    var selectedInventory = InventoryItemBox.SelectedItem as InventoryChoice
                        ?? _inventoryItems.FirstOrDefault(x => x.Code.Equals(InventoryItemBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (selectedInventory is null || !selectedInventory.InventoryGL.Equals(account.Number, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Select the inventory item being received, or choose Asset Adjustment Only.");
                    inventoryQty = ParseNumber(InventoryQtyBox.Text);
                    inventoryUnitCost = ParseMoney(InventoryUnitCostBox.Text);
                    if (inventoryQty <= 0) throw new Exception("Inventory Quantity Received must be greater than zero.");
                    if (inventoryUnitCost <= 0) throw new Exception("Inventory Unit Cost must be greater than zero.");
                    inventoryMode = "Receive";
                    inventoryCode = selectedInventory.Code;
                    // In receive mode the amount comes from quantity times unit cost, passed
                    // through MoneyMath to minor units and back. For example, 4 × 2.50 gives
                    // 10.00, which is also written back to the amount box.
                    amount = Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(inventoryQty * inventoryUnitCost)));
                    LineAmountBox.Text = amount.ToString("0.00");
                }
            }
            // Amounts of 0.004 or less are rejected, while 0.005 passes. This check also covers a
            // blank or unparsable amount, which ParseMoney turns into 0.
            if (amount <= 0.004) throw new Exception("Line Amount must be greater than zero.");

            var lineJob = LineJobBox.Text.Trim();
            // The line job falls back to the bill job, and the result is stored on the row.
            if (string.IsNullOrWhiteSpace(lineJob)) lineJob = JobBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(lineJob))
            {
                using var job = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q05");
                job.Parameters.AddWithValue("$j", lineJob);
                // The query returns a count for the job; a count of 0 means the job does not
                // exist.
                if (Convert.ToInt32(job.ExecuteScalar()) == 0) throw new Exception("The selected line Job # does not exist.");
            }

            // The asset is resolved from the selected item, or else from typed text matching
            // either the full display text or the asset number, ignoring case.
            var asset = LineAssetBox.SelectedItem as AssetChoice ?? (string.IsNullOrWhiteSpace(LineAssetBox.Text) ? null : _assets.FirstOrDefault(x => x.Display.Equals(LineAssetBox.Text.Trim(), StringComparison.OrdinalIgnoreCase) || x.AssetNo.Equals(LineAssetBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (!string.IsNullOrWhiteSpace(LineAssetBox.Text) && asset is null) throw new Exception("Select an active Asset from the list.");
            var costLine = CostLineBox.SelectedItem as CostLineChoice;
            // With project costing on and a job in effect, COGS, Expense and Other Expense lines
            // must have a cost line. Other account types may leave it blank.
            if (BusinessProfileService.UsesProjectCosting && !string.IsNullOrWhiteSpace(lineJob) && account.Type is "COGS" or "Expense" or "Other Expense" && costLine is null)
                throw new Exception("Select the SOV / Cost Category so this purchase updates the job budget and completion percentage.");
            // Category text is the second segment of the label. "3 — Framing — Labor" splits on
            // the dash to give "Framing", and with no cost line the text is empty.
            var categoryText = costLine?.Label.Split('—').Skip(1).FirstOrDefault()?.Trim() ?? "";

            // Editing overwrites every field of the row, including the expected-cost match, which
            // LineGrid_SelectionChanged copied into the pending fields when the row was selected.
            if (_editingLineNo.HasValue)
            {
                var row = _lines.First(x => x.LineNo == _editingLineNo.Value);
                row.Description = desc; row.GL = account.Number; row.GLName = account.Name; row.Amount = amount; row.CostLineId = costLine?.Id ?? ""; row.CostCategory = categoryText; row.Job = lineJob; row.AssetId = asset?.Id ?? ""; row.AssetNo = asset?.AssetNo ?? ""; row.AssetDescription = asset?.Description ?? ""; row.AssetCategory = asset?.Category ?? "";
                row.ExpectedCostId = _pendingExpectedCostId;
                row.ExpectedCostDisplay = _pendingExpectedCostLabel; row.InventoryMode = inventoryMode; row.InventoryItemCode = inventoryCode; row.InventoryQty = inventoryQty; row.InventoryUnitCost = inventoryUnitCost;
                LineGrid.Items.Refresh();
            }
            else
            {
                // The new row is numbered Count + 1, which stays unique because RemoveLine_Click
                // renumbers the rows after every removal.
                _lines.Add(new VendorBillLineRow { LineNo = _lines.Count + 1, Description = desc, GL = account.Number, GLName = account.Name, Amount = amount, CostLineId = costLine?.Id ?? "", CostCategory = categoryText, Job = lineJob, AssetId = asset?.Id ?? "", AssetNo = asset?.AssetNo ?? "", AssetDescription = asset?.Description ?? "", AssetCategory = asset?.Category ?? "", ExpectedCostId = _pendingExpectedCostId, ExpectedCostDisplay = _pendingExpectedCostLabel, InventoryMode = inventoryMode, InventoryItemCode = inventoryCode, InventoryQty = inventoryQty, InventoryUnitCost = inventoryUnitCost });
            }
            ClearLineEditor();
            RefreshTotal();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bill Line", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private AccountChoice? ResolveLineAccount()
    {
        // A selected item wins. Otherwise typed text is matched by account number, full display
        // text or name.
        if (LineGlBox.SelectedItem is AccountChoice selected) return selected;
        var text = LineGlBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The first all-digit token is taken as the account number. For example, "5100 —
        // Materials" splits on spaces and dashes, and "5100" is picked.
        var gl = text.Split([' ', '-', '—']).FirstOrDefault(x => x.All(char.IsDigit));
        return _lineAccounts.FirstOrDefault(x => x.Number.Equals(gl, StringComparison.OrdinalIgnoreCase) || x.Display.Equals(text, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Changing the account can show or hide the inventory panel, since that depends on the
    /// account's inventory items.
    /// </summary>
    private void LineGlBox_Changed(object sender, RoutedEventArgs e) => RefreshInventoryPanel();

    private void InventoryItem_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Deferred so that InventoryItemBox.Text shows the new selection before
        // ResolveInventoryItem reads it.
        if (!_loading) Dispatcher.BeginInvoke(new Action(RefreshRestaurantReceivingContext));
    }

    private void InventoryItem_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_loading) RefreshRestaurantReceivingContext();
    }

    /// <summary>
    /// Recomputes the amount only outside adjustment mode and only when both quantity and unit cost
    /// parse as positive. Otherwise the amount box is left unchanged.
    /// </summary>
    private void InventoryCalc_Changed(object sender, RoutedEventArgs e)
    {
        if (InventoryAdjustmentOnlyBox.IsChecked != true)
        {
            var qty = ParseNumber(InventoryQtyBox.Text);
            var unit = ParseMoney(InventoryUnitCostBox.Text);
            if (qty > 0 && unit > 0) LineAmountBox.Text = Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(qty * unit))).ToString("0.00");
        }
        RefreshRestaurantReceivingContext();
    }

    private void InventoryAdjustmentOnly_Changed(object sender, RoutedEventArgs e)
    {
        // Adjustment mode disables the item, quantity and unit-cost fields, which AddLine_Click
        // ignores in that mode.
        var adjust = InventoryAdjustmentOnlyBox.IsChecked == true;
        InventoryItemBox.IsEnabled = !adjust;
        InventoryQtyBox.IsEnabled = !adjust;
        InventoryUnitCostBox.IsEnabled = !adjust;
        RefreshRestaurantReceivingContext();
    }

    private void RefreshInventoryPanel()
    {
        var account = ResolveLineAccount();
        // Only items whose InventoryGL matches the resolved account are offered. With no account
        // the list is empty and the panel collapses.
        var choices = account is null ? [] : _inventoryItems.Where(x => x.InventoryGL.Equals(account.Number, StringComparison.OrdinalIgnoreCase)).ToList();
        InventoryPanel.Visibility = choices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        InventoryItemBox.ItemsSource = choices;
        // When exactly one item fits and nothing is chosen or typed, it is selected automatically.
        if (choices.Count == 1 && InventoryItemBox.SelectedItem is null && string.IsNullOrWhiteSpace(InventoryItemBox.Text)) InventoryItemBox.SelectedItem = choices[0];
        RefreshRestaurantReceivingContext();
    }

    private InventoryChoice? ResolveInventoryItem()
    {
        // Typed text may match the item code, the display text or the name, ignoring case.
        if (InventoryItemBox.SelectedItem is InventoryChoice selected) return selected;
        var text = InventoryItemBox.Text.Trim();
        return _inventoryItems.FirstOrDefault(x => x.Code.Equals(text, StringComparison.OrdinalIgnoreCase) || x.Display.Equals(text, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshRestaurantReceivingContext()
    {
        // The panel is reset first, so any early return below leaves it hidden and empty.
        RestaurantReceivingPanel.Visibility = Visibility.Collapsed;
        RestaurantPackText.Text = "";
        RestaurantPriceText.Text = "";
        // Shown only for the "Restaurant / Food Service" profile, with the inventory panel visible
        // and adjustment mode off.
        if (BusinessProfileService.Current != "Restaurant / Food Service"
            || InventoryPanel.Visibility != Visibility.Visible
            || InventoryAdjustmentOnlyBox.IsChecked == true) return;
        var item = ResolveInventoryItem();
        if (item is null) return;
        try
        {
            var context = RestaurantPurchasingService.ReceiptContext(item.Code, VendorBox.Text.Trim());
            if (context is null) return;
            RestaurantReceivingPanel.Visibility = Visibility.Visible;
            RestaurantPackText.Text = $"Purchase unit: {context.PurchaseUnit}  •  Pack conversion: {context.PackDescription}  •  Recipe unit: {context.RecipeUnit}  •  Usable yield: {context.YieldPercent:0.##}%";
            // A blank or unparsable unit cost gives 0 here, which selects the "Enter the new unit
            // cost" text.
            var newMinor = MoneyMath.ToMinor(ParseMoney(InventoryUnitCostBox.Text));
            var prior = context.PreviousVendorUnitCostMinor > 0 ? $"Last {VendorBox.Text.Trim()} price {context.PreviousVendorUnitCost:C2}/{context.PurchaseUnit}" : "No prior price recorded for this vendor";
            var newText = newMinor > 0 ? $"New {MoneyMath.FromMinor(newMinor):C2}/{context.PurchaseUnit}" : "Enter the new unit cost";
            // A null result leaves out the change segment entirely.
            var change = RestaurantPurchasingMath.PriceChangePercent(context.PreviousVendorUnitCostMinor, newMinor);
            // The format always shows a sign, for example "+12.5", "-3.0", or "0.0" for no change.
            var changeText = change.HasValue ? $"  •  Change {change.Value:+0.0;-0.0;0.0}%" : "";
            RestaurantPriceText.Text = $"Current weighted-average cost {context.CurrentAverageCost:C2}/{context.PurchaseUnit}  •  {prior}  •  {newText}{changeText}";
        }
        catch { RestaurantReceivingPanel.Visibility = Visibility.Collapsed; }
    }

    private void RestaurantPriceHistory_Click(object sender, RoutedEventArgs e)
    {
        var item = ResolveInventoryItem();
        if (item is null) { MessageBox.Show("Select the restaurant ingredient first.", "Restaurant Receiving", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        new RestaurantIngredientPriceHistoryWindow(VendorBox.Text.Trim(), item.Code) { Owner = this }.ShowDialog();
        // The panel is refreshed after the history window closes.
        RefreshRestaurantReceivingContext();
    }

    private void LineGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rows of a locked bill cannot be loaded into the editor.
        if (LineGrid.SelectedItem is not VendorBillLineRow row || _isLocked) return;
        _editingLineNo = row.LineNo;
        LineDescriptionBox.Text = row.Description;
        LineAmountBox.Text = row.Amount.ToString("0.00");
        LineGlBox.SelectedItem = _lineAccounts.FirstOrDefault(x => x.Number == row.GL);
        LineGlBox.Text = row.AccountDisplay;
        LineJobBox.Text = row.Job;
        // LineJobBox is set before the cost lines are reloaded, so the list holds the row's job's
        // lines before the row's cost line is selected.
        LoadLineCostLineChoices();
        CostLineBox.SelectedItem = CostLineBox.Items.OfType<CostLineChoice>().FirstOrDefault(x => x.Id == row.CostLineId);
        LineAssetBox.SelectedItem = _assets.FirstOrDefault(x => x.Id == row.AssetId);
        LineAssetBox.Text = row.AssetId.Length == 0 ? "" : _assets.FirstOrDefault(x => x.Id == row.AssetId)?.Display ?? row.AssetNo;
        // The row's match is staged so that committing the edit keeps it.
        _pendingExpectedCostId = row.ExpectedCostId;
        _pendingExpectedCostLabel = row.ExpectedCostDisplay;
        ExpectedCostMatchText.Text = row.ExpectedCostDisplay;
        // The inventory panel is rebuilt for the row's account before the inventory fields are
        // restored, so the item box already holds the filtered list.
        RefreshInventoryPanel();
        InventoryAdjustmentOnlyBox.IsChecked = row.InventoryMode == "Adjustment";
        InventoryItemBox.SelectedItem = _inventoryItems.FirstOrDefault(x => x.Code.Equals(row.InventoryItemCode, StringComparison.OrdinalIgnoreCase));
        InventoryItemBox.Text = row.InventoryItemCode;
        // Zero quantity or cost shows as blank, which is how adjustment and non-inventory rows are
        // stored.
        InventoryQtyBox.Text = row.InventoryQty > 0 ? row.InventoryQty.ToString("0.####") : "";
        InventoryUnitCostBox.Text = row.InventoryUnitCost > 0 ? row.InventoryUnitCost.ToString("0.00") : "";
        RefreshRestaurantReceivingContext();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is not VendorBillLineRow row) return;
        // Removing a row renumbers the rest and clears the editor, so a pending edit of the
        // removed row cannot overwrite another row.
        _lines.Remove(row);
        RenumberLines();
        ClearLineEditor();
        RefreshTotal();
    }
    private void ClearLine_Click(object sender, RoutedEventArgs e) => ClearLineEditor();
    private void ClearLineEditor()
    {
        _editingLineNo = null;
        LineDescriptionBox.Text = "";
        LineAmountBox.Text = "";
        LineGlBox.SelectedIndex = -1;
        LineGlBox.Text = "";
        CostLineBox.SelectedIndex = -1;
        LineJobBox.SelectedIndex = -1;
        LineJobBox.Text = "";
        // Runs after LineJobBox is cleared, so the list falls back to the bill-level job.
        LoadLineCostLineChoices();
        LineAssetBox.SelectedIndex = -1;
        LineAssetBox.Text = "";
        InventoryItemBox.SelectedIndex = -1;
        InventoryItemBox.Text = "";
        InventoryQtyBox.Text = "";
        InventoryUnitCostBox.Text = "";
        InventoryAdjustmentOnlyBox.IsChecked = false;
        InventoryPanel.Visibility = Visibility.Collapsed;
        RestaurantReceivingPanel.Visibility = Visibility.Collapsed;
        RestaurantPackText.Text = "";
        RestaurantPriceText.Text = "";
        // Clearing the grid selection raises SelectionChanged, which returns at once because no
        // row is selected.
        LineGrid.SelectedItem = null;
        _pendingExpectedCostId = "";
        _pendingExpectedCostLabel = "";
        ExpectedCostMatchText.Text = "";
    }
    private void RenumberLines()
    {
        for (var i = 0; i < _lines.Count; i++) _lines[i].LineNo = i + 1;
        LineGrid.Items.Refresh();
    }
    /// <summary>
    /// Plain sum of the row amounts, formatted as currency in the current culture.
    /// </summary>
    private void RefreshTotal() => TotalText.Text = _lines.Sum(x => x.Amount).ToString("C2");
    private static double ParseNumber(string? text)
    {
        // Thousands separators are stripped before parsing, and text that fails both cultures becomes 0. A bad
        // entry is therefore rejected by the positive-value checks.
        var clean = (text ?? "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim();
        return double.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var value)
            || double.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0;
    }
    /// <summary>
    /// Like ParseNumber, but it also strips "$" first. For example, "$1,234.50" becomes 1234.5 in a
    /// culture that uses commas for grouping, and "abc" becomes 0.
    /// </summary>
    private static double ParseMoney(string? text)
    {
        var clean = (text ?? "").Replace("$", "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim();
        return double.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var value) || double.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    /// <summary>
    /// Shared by SaveDraft_Click and Post_Click. The checks run in order and the first failure
    /// throws with a message meant for the user.
    /// </summary>
    private void ValidateBill()
    {
        if (!DateBox.SelectedDate.HasValue) throw new Exception("Bill Date is required.");
        if (!DueDateBox.SelectedDate.HasValue) throw new Exception("Due Date is required.");
        var vendor = VendorBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(vendor)) throw new Exception("Vendor is required.");
        // The vendor must exist as a saved contact; a count of 0 rejects the bill.
        using (var vendorValidation = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q10"))
        {
            vendorValidation.Parameters.AddWithValue("$n", vendor);
            if (Convert.ToInt32(vendorValidation.ExecuteScalar()) == 0)
                throw new Exception("Select a saved Vendor or a contact marked Both before posting this bill.");
        }
        if (string.IsNullOrWhiteSpace(BillNoBox.Text)) throw new Exception("Vendor Bill # / Ref is required.");
        if (_lines.Count == 0) throw new Exception("Add at least one bill line.");
        // Also catches rows loaded with a zero amount or no account, which the line editor itself
        // would not accept.
        if (_lines.Any(x => x.Amount <= 0.004 || string.IsNullOrWhiteSpace(x.GL))) throw new Exception("Every bill line needs a valid GL account and amount.");
        // Here only the bill-level JobBox triggers the cost-line rule, while AddLine_Click also
        // applies it to a job given on the line.
        if (BusinessProfileService.UsesProjectCosting && !string.IsNullOrWhiteSpace(JobBox.Text)
            && _lines.Where(x => _lineAccounts.FirstOrDefault(a => a.Number == x.GL)?.Type is "COGS" or "Expense" or "Other Expense")
                .Any(x => string.IsNullOrWhiteSpace(x.CostLineId)))
            throw new Exception("Each job-cost or expense line on a construction/landscaping bill needs an SOV / Cost Category.");
        if (!string.IsNullOrWhiteSpace(JobBox.Text))
        {
            using var job = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q05");
            job.Parameters.AddWithValue("$j", JobBox.Text.Trim());
            if (Convert.ToInt32(job.ExecuteScalar()) == 0) throw new Exception("The selected Job # does not exist.");
        }
        // Duplicate check by vendor and bill number. The bill's own id (empty for a new or
        // correction bill) and the correction source id are passed too, and any count above 0
        // stops the action.
        using var read = ViewReadQueryService.Create("VendorBillEditorWindow.xaml.Q06");
        read.Parameters.AddWithValue("$v", vendor);
        read.Parameters.AddWithValue("$b", BillNoBox.Text.Trim());
        read.Parameters.AddWithValue("$id", _id ?? "");
        read.Parameters.AddWithValue("$source", _correctionSourceId ?? "");
        if (Convert.ToInt32(read.ExecuteScalar()) > 0) throw new Exception("This vendor already has a bill with the same Bill # / Ref. Check for a duplicate before continuing.");
    }

    /// <summary>
    /// The null-forgiving date reads depend on ValidateBill having run first, which both callers
    /// do.
    /// </summary>
    private VendorBillMutationRequest BuildMutationRequest() => new(_id, BillNoBox.Text.Trim(), DateBox.SelectedDate!.Value, DueDateBox.SelectedDate!.Value, VendorBox.Text.Trim(), JobBox.Text.Trim(), TermsBox.Text.Trim(), NotesBox.Text.Trim(), _lines.ToList());

    private void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A bill with no id needs the AP Create permission and one that has an id needs AP
            // Edit.
            if (!PermissionUiGuard.Allow(PermissionService.Code("AP", string.IsNullOrWhiteSpace(_id) ? "Create" : "Edit"), string.IsNullOrWhiteSpace(_id) ? "create a vendor bill draft" : "edit a vendor bill draft")) return;
            // Checked after the permission test, so correction mode always stops here.
            if (_correctionMode) throw new InvalidOperationException("A posted vendor bill correction must be posted as one reversal + replacement transaction; it cannot be saved as a draft.");
            ValidateBill();
            var result = PurchasingMutationService.SaveVendorBillDraft(BuildMutationRequest());
            // The returned id is kept, so a second save from the same window edits this draft
            // rather than creating another.
            _id = result.Id;
            SavedBillId = result.Id;
            // The success message and closing the dialog are passed as a callback, run only after
            // the save has returned.
            PostCommitSafetyService.Run("Vendor bill draft " + result.BillNo, () => { MessageBox.Show("Vendor bill draft saved.", "Purchases / A/P", MessageBoxButton.OK, MessageBoxImage.Information); DialogResult = true; });
        }
        catch (Exception ex)
        {
            PostCommitSafetyService.Show(ex, "Save Vendor Bill", MessageBoxImage.Error);
        }
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Correction mode checks the AP Adjust permission instead of AP Post.
            if (!PermissionUiGuard.Allow(PermissionService.Code("AP", _correctionMode ? "Adjust" : "Post"), _correctionMode ? "post a corrected vendor bill" : "post a vendor bill")) return;
            ValidateBill();
            var billDate = DateBox.SelectedDate ?? throw new InvalidOperationException("Bill Date is required.");
            // The due date falls back to the bill date if it is not set.
            var dueDate = DueDateBox.SelectedDate ?? billDate;
            // Rounded only for the confirmation and result messages. For example, amounts of 0.1
            // and 0.2 sum to slightly over 0.3 in double arithmetic and show as $0.30.
            var total = Math.Round(_lines.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero);

            if (_correctionMode)
            {
                if (string.IsNullOrWhiteSpace(_correctionSourceId)) throw new InvalidOperationException("The original vendor bill could not be identified for correction.");
                // The reason is checked after trimming, so "ab" is rejected and "abc" is accepted.
                if (_correctionReason.Trim().Length < 3) throw new InvalidOperationException("A correction reason is required.");
                if (MessageBox.Show($"Post corrected vendor bill {BillNoBox.Text.Trim()} from {VendorBox.Text.Trim()} for {total:C2}?\n\nIxvoLor will preserve and reverse the original posted bill, then post this replacement bill.", "Post Vendor Bill Correction", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // Header dates are passed with their time part dropped, and each row is mapped
                // field by field into a correction line.
                var data = new VendorBillCorrectionData(BillNoBox.Text.Trim(), billDate.Date, dueDate.Date, VendorBox.Text.Trim(), JobBox.Text.Trim(), TermsBox.Text.Trim(), NotesBox.Text.Trim(), _lines.Select(x => new VendorBillCorrectionLine(x.LineNo, x.Description, x.GL, x.Amount, x.CostLineId, x.InventoryMode, x.InventoryItemCode, x.InventoryQty, x.InventoryUnitCost, x.Job, x.AssetId)).ToList());
                var correction = VendorApCorrectionService.CorrectBill(_correctionSourceId, data, _correctionReason);
                SavedBillId = correction.ReplacementBillId ?? "";
                MessageBox.Show($"Vendor bill correction posted successfully.\n\nOriginal bill preserved and reversed.\nReplacement: {BillNoBox.Text.Trim()} for {total:C2}", "Vendor Bill Corrected", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                return;
            }

            // Declining the confirmation returns without saving anything.
            if (MessageBox.Show($"Post vendor bill {BillNoBox.Text.Trim()} from {VendorBox.Text.Trim()} for {total:C2}?\n\nThis will debit the selected bill-line accounts and credit 2010 Accounts Payable. The bill will be locked after posting.", "Post Vendor Bill", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // On success the id is stored before the result message, so SavedBillId is already set
            // even if the callback does not finish.
            var result = PurchasingMutationService.PostVendorBill(BuildMutationRequest());
            _id = result.Id;
            SavedBillId = result.Id;
            PostCommitSafetyService.Run("Vendor bill " + result.BillNo, () =>
            {
                MessageBox.Show($"Vendor bill {result.BillNo} posted successfully.\n\nDr bill-line GLs {total:C2}\nCr 2010 Accounts Payable {total:C2}", "Bill Posted", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            });
        }
        catch (Exception ex)
        {
            PostCommitSafetyService.Show(ex, _correctionMode ? "Correct Vendor Bill" : "Post Vendor Bill", MessageBoxImage.Error);
        }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Display example: code "FLR-01" with name "Flour" shows as "FLR-01 — Flour", and an empty
    /// name shows just the code.
    /// </summary>
    private sealed class InventoryChoice
    {
        public string Display => string.IsNullOrWhiteSpace(Name) ? Code : Code + " — " + Name;
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Unit { get; init; } = "";
        public string InventoryGL { get; init; } = "";
    }

    /// <summary>
    /// Display example: asset "A-7" with description "Forklift" and category "Equipment" shows as
    /// "A-7 — Forklift (Equipment)". Empty parts and their separators are left out.
    /// </summary>
    private sealed class AssetChoice
    {
        public string Display
        {
            get { var basic = string.IsNullOrWhiteSpace(Description) ? AssetNo : AssetNo + " — " + Description; return string.IsNullOrWhiteSpace(Category) ? basic : basic + " (" + Category + ")"; }
        }
        public string Id { get; init; } = "";
        public string AssetNo { get; init; } = "";
        public string Description { get; init; } = "";
        public string Category { get; init; } = "";
    }
}
