/*
 * Builds a janitorial estimate from service lines and totals their cost, sell price, gross profit
 * and margin. It saves the estimate through JanitorialEstimateService and can turn it into a
 * quote, a job, a printout or an invoice draft. Rows sit in an observable collection bound to the
 * grid. Row property changes, grid edits and changes to customer, project and status all set a
 * dirty flag, except while _loadingEstimate is true, so loading data from code does not count as a
 * user change. Each outgoing action first runs ValidSelectedLines and EnsureCustomer, and most
 * save quietly so the new document can reference a stored estimate id and number.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class JanitorialEstimatorWindow : Window
{
    /// <summary>
    /// Rows bound to LineGrid. Each row added here goes through AttachLine first so that edits to
    /// it mark the estimate dirty.
    /// </summary>
    private readonly ObservableCollection<ConstructionEstimateLineRow> _lines = new();
    /// <summary>
    /// Backing list for SavedEstimateBox, refilled from JanitorialEstimateService.List by
    /// LoadSavedEstimates.
    /// </summary>
    private readonly List<ConstructionEstimateSummary> _savedEstimates = new();
    /// <summary>
    /// Stays empty until the first save or load. After that it holds the id returned by Save, so
    /// later saves pass the same id back.
    /// </summary>
    private string _estimateId = "";
    private string _estimateNo = "";
    /// <summary>
    /// Once a job is linked, UpdateFutureJobText shows this number instead of a suggested one, and
    /// CreateJob checks it before making another job.
    /// </summary>
    private string _linkedJobNo = "";
    private string _linkedQuoteNo = "";
    private DateTime _estimateDate = DateTime.Today;
    /// <summary>
    /// While true, MarkDirty does nothing. It is set during constructor setup, during
    /// LoadSavedEstimate, and around status changes made from code.
    /// </summary>
    private bool _loadingEstimate;
    /// <summary>
    /// Set by MarkDirty and cleared after a save, load, linked quote or job creation.
    /// ConfirmSaveBeforeReset prompts only while this is set and the grid has rows.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Stays set while a deferred onboarding dialog is pending, so further lost-focus events do not
    /// queue a second one.
    /// </summary>
    private bool _resolvingCustomer;

    public JanitorialEstimatorWindow(string customer = "", string project = "", string estimateNo = "", DateTime? estimateDate = null)
    {
        // The permission demand runs before InitializeComponent, so it happens before any controls
        // are created.
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "edit janitorial estimates");
        InitializeComponent();
        // Setup assigns customer, project and status from code, so the dirty flag is held off
        // until the end of the constructor.
        _loadingEstimate = true;
        LineGrid.ItemsSource = _lines;
        LoadCustomers();
        CustomerBox.Text = customer ?? "";
        ProjectBox.Text = project ?? "";
        if (!string.IsNullOrWhiteSpace(estimateNo))
        {
            // A passed estimate number is normalized. Its date defaults to today, and any time
            // part is dropped.
            _estimateNo = EstimateWorkflowService.NormalizeEstimateNumber(estimateNo);
            _estimateDate = (estimateDate ?? DateTime.Today).Date;
            EstimateNoText.Text = _estimateNo;
        }
        LoadSavedEstimates();
        EstimateStatusBox.SelectedIndex = 0;
        UpdateFutureJobText();
        UpdateLinkText();
        _loadingEstimate = false;

        // Change handlers are wired only after setup, so the initial values cannot trip them.
        // CustomerBox is a combo box, so it listens through the routed TextBoxBase.TextChanged
        // event raised by its text part.
        ProjectBox.TextChanged += (_, _) => MarkDirty();
        CustomerBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => MarkDirty()));
        EstimateStatusBox.SelectionChanged += (_, _) => MarkDirty();
        // CellEditEnding fires before the edited value reaches the row, so recalculating is
        // deferred through the dispatcher until after the commit.
        LineGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(() => { Recalculate(); MarkDirty(); });
    }

    private void LoadCustomers()
    {
        // Clearing first means a reload after customer onboarding does not duplicate entries. Each
        // query row contributes its first column as the customer name.
        CustomerBox.Items.Clear();
        using var query = ViewReadQueryService.Create("JanitorialEstimatorWindow.xaml.Q01");
        using var reader = query.ExecuteReader();
        while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
    }

    private void LoadSavedEstimates(string keepId = "")
    {
        _savedEstimates.Clear();
        _savedEstimates.AddRange(JanitorialEstimateService.List());
        // A plain List raises no change notifications, so ItemsSource is reset to null and
        // reassigned to make the combo box read it again.
        SavedEstimateBox.ItemsSource = null;
        SavedEstimateBox.ItemsSource = _savedEstimates;
        // Re-selects the summary whose Id matches keepId. If none matches, the selection becomes
        // null.
        if (!string.IsNullOrWhiteSpace(keepId))
            SavedEstimateBox.SelectedItem = _savedEstimates.FirstOrDefault(x => x.Id == keepId);
    }

    private void AttachLine(ConstructionEstimateLineRow row)
    {
        // Removing before adding leaves exactly one subscription even when the row was already
        // attached, because removing a handler that was never added is a no-op.
        row.PropertyChanged -= EstimateLine_PropertyChanged;
        row.PropertyChanged += EstimateLine_PropertyChanged;
    }

    private void EstimateLine_PropertyChanged(object? sender, PropertyChangedEventArgs e) => MarkDirty();

    private void MarkDirty() { if (!_loadingEstimate) _dirty = true; }

    private void UpdateLinkText()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_linkedQuoteNo)) parts.Add("Quote " + _linkedQuoteNo);
        if (!string.IsNullOrWhiteSpace(_linkedJobNo)) parts.Add("Job " + _linkedJobNo);
        // A linked quote Q-10 and job J-5 give "Links: Quote Q-10  •  Job J-5". With neither
        // linked, it shows "Links: —".
        EstimateLinksText.Text = parts.Count == 0 ? "Links: —" : "Links: " + string.Join("  •  ", parts);
    }

    private void UpdateFutureJobText()
    {
        if (!string.IsNullOrWhiteSpace(_linkedJobNo)) { FutureJobNoText.Text = _linkedJobNo; return; }
        try
        {
            // An unsaved estimate has no number yet, so the preview is based on the next suggested
            // number. Any exception from the workflow service shows a dash instead.
            var number = string.IsNullOrWhiteSpace(_estimateNo) ? EstimateWorkflowService.SuggestNextEstimateNumber() : _estimateNo;
            FutureJobNoText.Text = EstimateWorkflowService.PreferredJobNumber(number);
        }
        catch { FutureJobNoText.Text = "—"; }
    }

    private string EstimateStatus
    {
        get
        {
            // Falls back to the combo box text when no list item is selected, and to "Draft" when
            // content or text is null.
            if (EstimateStatusBox.SelectedItem is ComboBoxItem cbi) return cbi.Content?.ToString() ?? "Draft";
            return EstimateStatusBox.Text ?? "Draft";
        }
    }

    private void SetEstimateStatus(string status)
    {
        // A blank status becomes "Draft". A case-insensitive match selects the existing item, so
        // "quoted" selects "Quoted". Anything else is written as the combo box text.
        var cleanStatus = string.IsNullOrWhiteSpace(status) ? "Draft" : status.Trim();
        foreach (var item in EstimateStatusBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), cleanStatus, StringComparison.OrdinalIgnoreCase))
            {
                EstimateStatusBox.SelectedItem = item;
                return;
            }
        }

        EstimateStatusBox.Text = cleanStatus;
    }

    private void AddService_Click(object sender, RoutedEventArgs e)
    {
        // The service editor starts from the search text. If the dialog is cancelled or returns no
        // line, nothing changes.
        var dialog = new JanitorialServiceEditorWindow(ServiceSearchBox.Text?.Trim() ?? "") { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultLine is null) return;
        AttachLine(dialog.ResultLine);
        _lines.Add(dialog.ResultLine);
        ServiceSearchBox.Clear();
        MarkDirty();
        Recalculate();
        StatusText.Text = "Added " + dialog.ResultLine.ItemName + ".";
    }

    private void EditService_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext. The index check returns early when
        // that row is no longer in the collection.
        if (sender is not FrameworkElement fe || fe.DataContext is not ConstructionEstimateLineRow row) return;
        var index = _lines.IndexOf(row);
        if (index < 0) return;
        var dialog = new JanitorialServiceEditorWindow(row) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultLine is null) return;
        // The dialog returns a replacement object. The old row is detached so it cannot mark the
        // estimate dirty, and the indexer puts the new row in the same position so line order is
        // kept.
        row.PropertyChanged -= EstimateLine_PropertyChanged;
        AttachLine(dialog.ResultLine);
        _lines[index] = dialog.ResultLine;
        LineGrid.SelectedItem = dialog.ResultLine;
        MarkDirty();
        Recalculate();
        StatusText.Text = "Updated " + dialog.ResultLine.ItemName + ".";
    }

    private void RemoveService_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ConstructionEstimateLineRow row) return;
        if (MessageBox.Show("Remove '" + row.ItemName + "' from this estimate?", "Remove Service", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The row is detached before removal so a later change to it cannot set the dirty flag.
        row.PropertyChanged -= EstimateLine_PropertyChanged;
        _lines.Remove(row);
        MarkDirty();
        Recalculate();
        StatusText.Text = "Service removed.";
    }

    private void Recalculate()
    {
        // Every row's calculated values are refreshed, but only Included rows count toward the
        // totals.
        foreach (var row in _lines) row.RefreshCalculated();
        var included = _lines.Where(x => x.Included).ToList();
        double cost = included.Sum(x => x.TotalCost);
        double sell = included.Sum(x => x.SellPrice);
        double gp = sell - cost;
        // A sell price of 200 and a cost of 150 give gp 50 and a margin of 25.0%. A sell price at
        // or below 0.004, which is zero after rounding to cents, shows a margin of 0 instead of
        // dividing by it.
        double margin = sell <= .004 ? 0 : gp / sell * 100;
        TotalCostText.Text = cost.ToString("C2", CultureInfo.CurrentCulture);
        TotalSellText.Text = sell.ToString("C2", CultureInfo.CurrentCulture);
        GrossProfitText.Text = gp.ToString("C2", CultureInfo.CurrentCulture);
        MarginText.Text = margin.ToString("0.0", CultureInfo.CurrentCulture) + "%";
    }

    private List<ConstructionEstimateLineRow> ValidSelectedLines()
    {
        // Commits any cell still being edited so a value the user is typing counts. Totals are
        // then refreshed from the committed values.
        CommitGrid();
        Recalculate();
        // Included rows with a blank item name are dropped without an error. Excluded rows are not
        // checked for negative amounts.
        var selected = _lines.Where(x => x.Included && !string.IsNullOrWhiteSpace(x.ItemName)).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("Add at least one janitorial service before continuing.");
        if (selected.Any(x => x.TotalCost < 0 || x.SellPrice < 0)) throw new InvalidOperationException("Estimate lines cannot contain negative amounts.");
        return selected;
    }

    private void CommitGrid()
    {
        // The cell commit pushes the editing cell's value first, and the row commit then ends the
        // row's edit.
        LineGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LineGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private bool SaveCurrentEstimate(bool quiet = false)
    {
        // Only valid selected lines are stored, so excluded or unnamed rows are not part of the
        // saved document.
        var lines = ValidSelectedLines();
        EnsureCustomer();
        var saved = JanitorialEstimateService.Save(new ConstructionEstimateDocument
        {
            Id = _estimateId,
            EstimateNo = _estimateNo,
            Date = _estimateDate,
            Customer = CustomerBox.Text.Trim(),
            Project = ProjectBox.Text.Trim(),
            Status = EstimateStatus,
            JobNo = _linkedJobNo,
            QuoteNo = _linkedQuoteNo,
            Lines = lines
        });
        // Save returns the id and number as a tuple, and these replace the local values. The
        // method either returns true or throws.
        _estimateId = saved.Item1;
        _estimateNo = saved.Item2;
        EstimateNoText.Text = _estimateNo;
        UpdateLinkText();
        UpdateFutureJobText();
        _dirty = false;
        LoadSavedEstimates(_estimateId);
        // With quiet set, callers such as CreateQuote and PrintEstimate write their own status
        // message instead.
        if (!quiet) StatusText.Text = _estimateNo + " saved.";
        return true;
    }

    private void OpenSavedEstimate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SavedEstimateBox.SelectedItem is not ConstructionEstimateSummary selected) throw new InvalidOperationException("Choose a saved janitorial estimate first.");
            // If the user cancels or the save fails, the currently open estimate stays as it is.
            if (!ConfirmSaveBeforeReset()) return;
            LoadSavedEstimate(selected.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Open Janitorial Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LoadSavedEstimate(string id)
    {
        // The flag is reset in finally even if Load throws. The dirty flag is cleared explicitly
        // once all fields, controls and rows are filled.
        _loadingEstimate = true;
        try
        {
            var doc = JanitorialEstimateService.Load(id);
            _estimateId = doc.Id;
            _estimateNo = doc.EstimateNo;
            _estimateDate = doc.Date;
            _linkedJobNo = doc.JobNo;
            _linkedQuoteNo = doc.QuoteNo;
            EstimateNoText.Text = _estimateNo;
            CustomerBox.Text = doc.Customer;
            ProjectBox.Text = doc.Project;
            SetEstimateStatus(doc.Status);
            // Loaded rows are attached one by one so later user edits to them mark the estimate
            // dirty.
            _lines.Clear();
            foreach (var row in doc.Lines)
            {
                AttachLine(row);
                _lines.Add(row);
            }
            UpdateLinkText();
            UpdateFutureJobText();
            LoadSavedEstimates(_estimateId);
            Recalculate();
            StatusText.Text = "Opened " + _estimateNo + " — " + doc.Status + ".";
            _dirty = false;
        }
        finally { _loadingEstimate = false; }
    }

    private bool ConfirmSaveBeforeReset()
    {
        // Returning true lets the caller go on. There is no prompt when nothing changed or the
        // grid is empty.
        if (!_dirty || _lines.Count == 0) return true;
        var label = string.IsNullOrWhiteSpace(_estimateNo) ? "this new estimate" : _estimateNo;
        var answer = MessageBox.Show("Save changes to " + label + " before continuing?", "Janitorial Estimate", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        // Choosing Yes saves quietly. A failed save shows its message and returns false, so the
        // caller stops and the unsaved work stays. Choosing No goes on without saving.
        if (answer == MessageBoxResult.Yes)
            try { SaveCurrentEstimate(true); } catch (Exception ex) { MessageBox.Show(ex.Message, "Save Janitorial Estimate", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        return true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_loadingEstimate || !_dirty || _lines.Count == 0) return;
        // Closing is cancelled when the user picks Cancel or when the save fails.
        if (!ConfirmSaveBeforeReset()) e.Cancel = true;
    }

    private void ReviewFinish_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Totals are taken from validated lines only. The review dialog shows the estimate
            // number, suggested if the estimate is unsaved, plus the preferred job number and any
            // linked job.
            var selected = ValidSelectedLines();
            EnsureCustomer();
            double cost = selected.Sum(x => x.TotalCost);
            double sell = selected.Sum(x => x.SellPrice);
            if (sell <= .004) throw new InvalidOperationException("The customer price must be greater than zero before finishing the estimate.");
            var estimateNo = string.IsNullOrWhiteSpace(_estimateNo) ? EstimateWorkflowService.SuggestNextEstimateNumber() : _estimateNo;
            var jobNo = EstimateWorkflowService.PreferredJobNumber(estimateNo);
            var review = new JanitorialEstimateReviewWindow(estimateNo, jobNo, _linkedJobNo, CustomerBox.Text.Trim(), ProjectBox.Text.Trim(), selected.Count, cost, sell) { Owner = this };
            if (review.ShowDialog() != true) return;

            // An action name not listed here does nothing. Exceptions from any action reach the
            // catch below and show as a warning.
            switch (review.SelectedAction)
            {
                case "SaveDraft": SaveCurrentEstimate(); break;
                case "CreateQuote": CreateQuote(); break;
                case "CreateJob": CreateJob(); break;
                case "Print": PrintEstimate(); break;
                case "Invoice": InvoiceCustomer(); break;
            }
            UpdateFutureJobText();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Review Janitorial Estimate", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void CreateQuote()
    {
        var selected = ValidSelectedLines();
        EnsureCustomer();
        // Saving first sets _estimateNo and _estimateId for the memo and the draft. The price
        // check comes afterwards, so a zero-priced estimate is still saved before the exception.
        SaveCurrentEstimate(quiet: true);
        if (selected.Sum(x => x.SellPrice) <= .004) throw new InvalidOperationException("The customer price must be greater than zero before creating a Quote.");
        // Each line becomes one quote line with a quantity of 1 at the line's sell price, numbered
        // from 1. A blank unit becomes "Each", and a revenue GL is looked up for each line.
        var quoteLines = selected.Select((x, i) => new InvoiceLineRow
        {
            LineNo = i + 1,
            ItemCode = "CLEAN-EST",
            Description = CustomerDescription(x),
            Qty = 1,
            Unit = string.IsNullOrWhiteSpace(x.Unit) ? "Each" : x.Unit,
            Rate = x.SellPrice,
            RevenueGL = SalesRevenueAccountService.RequireServiceItemRevenueGl("CLEAN-FLAT", "Janitorial estimate quote")
        }).ToList();
        // The monthly-rate sentence is added when any line's unit is "Month", compared without
        // regard to case.
        var memo = "Janitorial Estimate " + _estimateNo + ". " + (selected.Any(x => x.Unit.Equals("Month", StringComparison.OrdinalIgnoreCase)) ? "Recurring services are shown at the monthly rate. " : "") + "Scope is subject to the estimate terms.";
        var dialog = new InvoiceEditorWindow("Quote") { Owner = this };
        dialog.ApplyEstimatorDraftLines(CustomerBox.Text.Trim(), quoteLines, memo, _linkedJobNo, _estimateId);
        // Changes apply only when the quote editor saved and returned a number. A Draft status
        // becomes Quoted, and any other status is kept.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SavedDocumentNumber))
        {
            _linkedQuoteNo = dialog.SavedDocumentNumber;
            UpdateLinkText();
            var newStatus = EstimateStatus.Equals("Draft", StringComparison.OrdinalIgnoreCase) ? "Quoted" : EstimateStatus;
            // The status is set under the loading flag so that this change from code does not mark
            // the estimate dirty.
            _loadingEstimate = true;
            SetEstimateStatus(newStatus);
            _loadingEstimate = false;
            _dirty = false;
            LoadSavedEstimates(_estimateId);
            StatusText.Text = "Quote " + _linkedQuoteNo + " saved and linked to " + _estimateNo + ".";
        }
    }

    private void CreateJob()
    {
        var selected = ValidSelectedLines();
        EnsureCustomer();
        SaveCurrentEstimate(quiet: true);
        if (!string.IsNullOrWhiteSpace(_linkedJobNo))
        {
            // Only when a job is already linked does the S01 count run. A count above zero stops
            // here, while a null result counts as 0 and a new job goes ahead.
            var exists = Convert.ToInt32(ViewReadQueryService.Scalar("JanitorialEstimatorWindow.xaml.S01", ("$j", _linkedJobNo)) ?? 0);
            if (exists > 0) { MessageBox.Show(_estimateNo + " is already linked to Job " + _linkedJobNo + ". IxvoLor will not create a duplicate Job.", "Estimate → Job", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        }
        // The total is rounded to cents away from zero, so 100.005 becomes 100.01 before the
        // positive-price check and conversion.
        double sell = Math.Round(selected.Sum(x => x.SellPrice), 2, MidpointRounding.AwayFromZero);
        if (sell <= .004) throw new InvalidOperationException("The customer price must be greater than zero before creating a Job.");
        var jobNo = EstimateConversionService.ConvertToJob(_estimateId, CustomerBox.Text.Trim(), ProjectBox.Text.Trim(), sell);
        _linkedJobNo = jobNo;
        UpdateLinkText();
        UpdateFutureJobText();
        _loadingEstimate = true;
        SetEstimateStatus("Converted to Job");
        _loadingEstimate = false;
        _dirty = false;
        LoadSavedEstimates(_estimateId);
        StatusText.Text = _estimateNo + " preserved and linked to Job " + jobNo + ".";
        var answer = MessageBox.Show("Job " + jobNo + " is ready.\n\nCreate an invoice for this customer now?", "Estimate → Job → Invoice", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Billing opens only if the user agrees, using the rounded sell total as the contract
        // amount.
        if (answer == MessageBoxResult.Yes) OpenBillingForJob(jobNo, sell);
    }

    private void PrintEstimate()
    {
        var lines = ValidSelectedLines(); EnsureCustomer(); SaveCurrentEstimate(quiet: true);
        // Each line is labelled a recurring monthly service when its unit is "Month", otherwise a
        // one-time service.
        var scopeLines = lines.Select(x => new EstimateScopeLine(x.ItemName, x.Unit.Equals("Month", StringComparison.OrdinalIgnoreCase) ? "Recurring monthly service" : "One-time service", CustomerDescriptionOnly(x))).ToList();
        // A single line's item name becomes the printout title, and several lines use "Janitorial
        // Services". The recurring note is empty unless some line is monthly.
        EstimatePrintService.Print(new EstimatePrintModel("Janitorial / Cleaning", CustomerBox.Text.Trim(), ProjectBox.Text.Trim(), lines.Count == 1 ? lines[0].ItemName : "Janitorial Services", ProjectBox.Text.Trim(), lines.Sum(x => x.SellPrice), scopeLines, lines.Any(x => x.Unit.Equals("Month", StringComparison.OrdinalIgnoreCase)) ? "Recurring services are priced per month unless otherwise stated." : "", _estimateNo, _estimateDate), this);
        StatusText.Text = _estimateNo + " saved and sent to printer.";
    }

    private void InvoiceCustomer()
    {
        if (string.IsNullOrWhiteSpace(_linkedJobNo)) throw new InvalidOperationException("Convert this estimate to a Job before invoicing the customer.");
        // The contract amount comes from the S02 query and is converted with the invariant
        // culture. A null result becomes 0.
        double contract = Convert.ToDouble(ViewReadQueryService.Scalar("JanitorialEstimatorWindow.xaml.S02", ("$j", _linkedJobNo)) ?? 0d, System.Globalization.CultureInfo.InvariantCulture);
        OpenBillingForJob(_linkedJobNo, contract);
    }

    private void OpenBillingForJob(string jobNo, double contract)
    {
        // If the billing dialog is cancelled, nothing happens. Otherwise its description and
        // amount form a single invoice line with a quantity of 1, and the invoice editor opens
        // prefilled with it.
        var billing = new EstimateBillingWindow(jobNo, CustomerBox.Text.Trim(), contract) { Owner = this };
        if (billing.ShowDialog() != true) return;
        var line = new InvoiceLineRow { LineNo = 1, ItemCode = "CLEAN-BILL", Description = _estimateNo + " — " + billing.BillingDescription, Qty = 1, Unit = "Each", Rate = billing.BillAmount, RevenueGL = SalesRevenueAccountService.RequireServiceItemRevenueGl("CLEAN-FLAT", "Janitorial billing draft") };
        var invoice = new InvoiceEditorWindow("Invoice", null, null, CustomerBox.Text.Trim()) { Owner = this };
        invoice.ApplyEstimateBillingDraft(CustomerBox.Text.Trim(), jobNo, new[] { line }, "Billing from " + _estimateNo + ". " + billing.BillingDescription + ".");
        invoice.ShowDialog();
    }

    private void EnsureCustomer()
    {
        var name = CustomerBox.Text.Trim();
        // A blank customer stops the action. An existing customer passes straight through.
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Choose a customer before continuing.");
        if (EstimateWorkflowService.CustomerExists(name)) return;
        var resolvedName = CustomerOnboardingDialog.Resolve(this, name);
        if (string.IsNullOrWhiteSpace(resolvedName)) throw new InvalidOperationException("Add the new customer or choose an existing customer before continuing.");
        // The customer list is reloaded so a newly added customer appears, and the box then shows
        // the resolved name, which may differ from what was typed.
        LoadCustomers(); CustomerBox.Text = resolvedName;
    }

    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        string cleanName = CustomerBox.Text.Trim();
        // Empty text and existing customers need no onboarding. The flag stops a second dialog
        // while one is pending.
        if (_resolvingCustomer || string.IsNullOrWhiteSpace(cleanName) || EstimateWorkflowService.CustomerExists(cleanName)) return;
        _resolvingCustomer = true;
        // The dialog is deferred through the dispatcher so it does not open while focus is still
        // moving. The flag is cleared in finally once the dialog is done.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var resolvedName = CustomerOnboardingDialog.Resolve(this, cleanName);
                if (!string.IsNullOrWhiteSpace(resolvedName)) { LoadCustomers(); CustomerBox.Text = resolvedName; }
            }
            finally { _resolvingCustomer = false; }
        });
    }

    private static string CustomerDescription(ConstructionEstimateLineRow r)
    {
        var notes = CustomerDescriptionOnly(r);
        // Item "Floor care" with notes "Strip and wax" gives "Floor care — Strip and wax". With no
        // notes, only the item name is returned.
        return string.IsNullOrWhiteSpace(notes) ? r.ItemName : r.ItemName + " — " + notes;
    }

    private static string CustomerDescriptionOnly(ConstructionEstimateLineRow r)
    {
        var text = r.Description ?? "";
        // Keeps only the text before the first "[PBJ:" marker, found without regard to case. The
        // result is trimmed and trailing dashes or spaces are removed, so "Weekly dusting —
        // [PBJ:…" becomes "Weekly dusting".
        int marker = text.IndexOf("[PBJ:", StringComparison.OrdinalIgnoreCase);
        var prefix = marker >= 0 ? text[..marker] : text;
        return prefix.Trim().TrimEnd('—', ' ');
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
