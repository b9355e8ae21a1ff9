/*
 * Edits one sales quote or invoice: its header fields plus a grid of priced lines. The constructor
 * loads reference lists and tax settings. It then fills the form from a stored document, from a
 * quote copied into a new invoice, or from blank defaults. Callers may then push estimator or
 * billing lines in through the public Apply methods. The _loading flag is raised around each
 * programmatic fill so the selection, focus and date handlers skip their lookups. Saving and
 * posting both validate the form, build one mutation request, publish the saved id and number, and
 * close with a true dialog result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class InvoiceEditorWindow : Window
{
    /// <summary>
    /// Normalized in the constructor to exactly "Quote" or "Invoice"; every later branch compares
    /// against these two literals.
    /// </summary>
    private readonly string _documentType;
    /// <summary>
    /// Null while the document is unsaved. The Apply methods and EnableCreateJobWithQuote throw
    /// once it is set. The duplicate-number check receives it, or "" when null, together with the
    /// number.
    /// </summary>
    private string? _id;
    /// <summary>
    /// Line number of the grid row loaded into the line editor; null means the next ADD LINE
    /// appends a new row instead of replacing one.
    /// </summary>
    private int? _editingLineNo;
    /// <summary>
    /// Raised while code fills controls so the event handlers return early. Otherwise setting
    /// CustomerBox or JobBox during a load would trigger customer and job lookups.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only by LoadDocument, for posted invoices and converted quotes; ValidateDocument throws
    /// while it is true, which blocks both save and post.
    /// </summary>
    private bool _isLocked;
    /// <summary>
    /// Percent rate: RefreshTotal divides it by 100. It starts from settings and is overwritten by
    /// the rate stored on a loaded or copied document when that query returns a row.
    /// </summary>
    private double _documentTaxRate;
    /// <summary>
    /// When false, RefreshTotal adds no tax whatever the rate or line flags; it also controls
    /// whether the sales tax row is visible.
    /// </summary>
    private bool _collectSalesTax;
    /// <summary>
    /// Set only by EnableCreateJobWithQuote and forwarded as the last field of the mutation
    /// request.
    /// </summary>
    private bool _createJobWithQuote;
    private readonly ObservableCollection<InvoiceLineRow> _lines = [];
    private readonly List<ServiceChoice> _services = [];
    private readonly List<AccountChoice> _revenueAccounts = [];
    /// <summary>
    /// Job for which the Schedule of Values prompt has already been shown or a billing draft
    /// applied. Reselecting that job, compared case-insensitively, does not prompt again.
    /// </summary>
    private string _progressPromptedJob = "";

    /// <summary>
    /// Filled only after a successful save or post, just before the window closes, so the caller
    /// reads them after ShowDialog returns true.
    /// </summary>
    public string SavedDocumentId { get; private set; } = "";
    public string SavedDocumentNumber { get; private set; } = "";
    public string SavedJobNo { get; private set; } = "";
    /// <summary>
    /// Kept only for invoices and sent with the save request; it stays empty for quotes and for
    /// documents not copied from a quote.
    /// </summary>
    private readonly string _sourceQuoteId = "";
    /// <summary>
    /// Recorded by the estimator draft methods and forwarded in the mutation request.
    /// </summary>
    private string _sourceEstimateId = "";

    public InvoiceEditorWindow(string documentType, string? documentId = null, string? copyFromQuoteId = null, string? initialCustomer = null)
    {
        // Any type other than a case-insensitive "Quote" becomes "Invoice": "quote" gives "Quote",
        // while "Order" or "" gives "Invoice".
        _documentType = string.Equals(documentType, "Quote", StringComparison.OrdinalIgnoreCase) ? "Quote" : "Invoice";
        // The source quote link is recorded for invoices only; trimming means a whitespace id is
        // stored as "".
        _sourceQuoteId = _documentType == "Invoice" ? (copyFromQuoteId ?? "").Trim() : "";
        InitializeComponent();
        // Binding to the observable collection makes added, removed and replaced rows appear in
        // the grid. Changes to a row's own properties are redrawn through LineGrid.Items.Refresh.
        LineGrid.ItemsSource = _lines;
        // The job, service and revenue account lists must exist before any load, because later
        // steps look up services and accounts in them.
        LoadReferenceLists();
        ConfigureDocumentType();
        ConfigureBusinessFields();
        // Sets the settings-based rate and visibility first; LoadDocument and LoadQuoteCopy may
        // replace the rate afterwards.
        LoadTaxConfiguration();

        _loading = true;
        // Precedence: an existing document id wins over a quote to copy, which wins over a blank
        // document.
        if (!string.IsNullOrWhiteSpace(documentId)) LoadDocument(documentId);
        else if (!string.IsNullOrWhiteSpace(copyFromQuoteId)) LoadQuoteCopy(copyFromQuoteId);
        else NewDocument();
        _loading = false;
        // An initial customer is applied only to a blank document, after _loading is cleared, so
        // its default terms and due date come through ApplyCustomerDefaults.
        if (string.IsNullOrWhiteSpace(documentId) && string.IsNullOrWhiteSpace(copyFromQuoteId)
            && !string.IsNullOrWhiteSpace(initialCustomer))
        {
            CustomerBox.Text = initialCustomer.Trim();
            ApplyCustomerDefaults(initialCustomer.Trim());
        }
        // Every load path ends here, so totals and the customer hint reflect whatever the load
        // produced.
        RefreshTotal();
        RefreshCustomerHint();
    }

    /// <summary>
    /// Replaces the customer, notes and all lines of a new quote with one line priced at the
    /// amount. The rate is rounded to 2 places away from zero, so 12.345 becomes 12.35. Taxable
    /// comes from a case-insensitive match of the trimmed raw itemCode in the service list, not the
    /// "ESTIMATE" fallback, and is false when nothing matches.
    /// </summary>
    public void ApplyEstimatorDraft(string customer, string itemCode, string description, double amount, string revenueGl, string notes, string sourceEstimateId = "")
    {
        // After the first save _id is set, so a saved quote cannot take a draft through this
        // method.
        if (_documentType != "Quote" || _id is not null)
            throw new InvalidOperationException("Estimator drafts can only be applied to a new quote.");
        // Zero is accepted and gives a zero-rate line; ValidateDocument later rejects a zero
        // document total.
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        _sourceEstimateId = (sourceEstimateId ?? "").Trim();

        _loading = true;
        try
        {
            CustomerBox.Text = customer ?? "";
            NotesBox.Text = notes ?? "";
            _lines.Clear();
            _lines.Add(new InvoiceLineRow
            {
                LineNo = 1,
                ItemCode = string.IsNullOrWhiteSpace(itemCode) ? "ESTIMATE" : itemCode.Trim(),
                Description = string.IsNullOrWhiteSpace(description) ? "Estimate" : description.Trim(),
                Qty = 1,
                Unit = "Each",
                Rate = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
                RevenueGL = (revenueGl ?? "").Trim(),
                Taxable = _services.FirstOrDefault(x => x.Code.Equals((itemCode ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Taxable == true
            });
            // Rows were replaced while _loading was raised, so the grid is redrawn explicitly.
            LineGrid.Items.Refresh();
        }
        finally { _loading = false; }

        // Runs after _loading is cleared so the hint and totals see the new customer and line.
        RefreshTotal();
        RefreshCustomerHint();
    }

    public void EnableCreateJobWithQuote()
    {
        // The job is created together with the quote, so manual job selection and quick-add are
        // disabled to keep the user from choosing another job.
        if (_documentType != "Quote" || _id is not null) throw new InvalidOperationException("Only a new Quote can create a Job.");
        _createJobWithQuote = true;
        JobBox.IsEnabled = false;
        QuickAddJobButton.IsEnabled = false;
    }

    public void ApplyEstimatorDraftLines(string customer, IEnumerable<InvoiceLineRow> lines, string notes, string jobNo = "", string sourceEstimateId = "")
    {
        // Every check runs before any control changes, so one bad line leaves the form untouched.
        if (_documentType != "Quote" || _id is not null) throw new InvalidOperationException("Estimator drafts can only be applied to a new quote.");
        // A null sequence is treated as empty and fails the next check.
        var importedLines = (lines ?? []).ToList();
        if (importedLines.Count == 0) throw new InvalidOperationException("The estimator did not provide any quote lines.");
        // Quantity must be above zero and rate at least zero; a line with qty 0 rejects the whole
        // batch.
        if (importedLines.Any(x => x.Qty <= 0 || x.Rate < 0)) throw new InvalidOperationException("Estimator quote lines must have positive quantity and non-negative rate.");
        _sourceEstimateId = (sourceEstimateId ?? "").Trim();

        _loading = true;
        try
        {
            CustomerBox.Text = customer ?? "";
            JobBox.Text = jobNo ?? "";
            NotesBox.Text = notes ?? "";
            _lines.Clear();
            // Incoming LineNo values are ignored; lines are numbered from 1 in input order.
            int number = 1;
            foreach (var line in importedLines)
            {
                _lines.Add(new InvoiceLineRow
                {
                    LineNo = number++,
                    ItemCode = string.IsNullOrWhiteSpace(line.ItemCode) ? "ESTIMATE" : line.ItemCode.Trim(),
                    Description = string.IsNullOrWhiteSpace(line.Description) ? "Estimate" : line.Description.Trim(),
                    Qty = line.Qty,
                    Unit = string.IsNullOrWhiteSpace(line.Unit) ? "Each" : line.Unit.Trim(),
                    Rate = Math.Round(line.Rate, 4, MidpointRounding.AwayFromZero),
                    RevenueGL = (line.RevenueGL ?? "").Trim(),
                    CostLineId = line.CostLineId ?? "",
                    Taxable = line.Taxable
                });
            }
            LineGrid.Items.Refresh();
        }
        finally { _loading = false; }

        RefreshTotal();
        RefreshCustomerHint();
    }

    public void ApplyProgressBillingDraft(string customer, string jobNo, IEnumerable<InvoiceLineRow> lines, string notes)
    {
        // Allowed only on a new invoice; a saved invoice keeps its lines.
        if (_documentType != "Invoice" || _id is not null)
            throw new InvalidOperationException("Progress billing can only be applied to a new invoice.");
        // Lines at or below .004 are dropped, which removes zero-amount items; a null sequence
        // counts as empty.
        var billingLines = (lines ?? []).Where(x => x.Amount > .004).ToList();
        if (billingLines.Count == 0)
            throw new InvalidOperationException("The progress billing did not produce any invoice lines.");

        _loading = true;
        try
        {
            CustomerBox.Text = customer ?? "";
            JobBox.Text = jobNo ?? "";
            NotesBox.Text = notes ?? "";
            // Recording the job here stops TryPromptProgressBilling from offering the Schedule of
            // Values again for the same job.
            _progressPromptedJob = jobNo ?? "";
            _lines.Clear();
            int number = 1;
            foreach (var line in billingLines)
            {
                _lines.Add(new InvoiceLineRow
                {
                    LineNo = number++,
                    ItemCode = string.IsNullOrWhiteSpace(line.ItemCode) ? "PROGRESS" : line.ItemCode.Trim(),
                    Description = line.Description,
                    Qty = line.Qty <= 0 ? 1 : line.Qty,
                    Unit = string.IsNullOrWhiteSpace(line.Unit) ? "Each" : line.Unit,
                    Rate = Math.Round(line.Rate, 4, MidpointRounding.AwayFromZero),
                    RevenueGL = line.RevenueGL ?? "",
                    CostLineId = line.CostLineId ?? "",
                    Taxable = line.Taxable
                });
            }
            // Overrides the heading set by ConfigureDocumentType so the window names the job being
            // billed.
            WindowHeading.Text = "Progress Invoice — Job " + jobNo;
            WindowSubheading.Text = "Review the progress billing, then save as a draft or post it to A/R and the General Ledger.";
            LineGrid.Items.Refresh();
        }
        finally { _loading = false; }
        RefreshTotal();
        RefreshCustomerHint();
    }

    /// <summary>
    /// Mirrors ApplyProgressBillingDraft with estimate fallbacks: "ESTIMATE" code, "Estimate
    /// billing" description, and a trimmed description. It also marks the job as prompted so no
    /// Schedule of Values question follows.
    /// </summary>
    public void ApplyEstimateBillingDraft(string customer, string jobNo, IEnumerable<InvoiceLineRow> lines, string notes)
    {
        if (_documentType != "Invoice" || _id is not null)
            throw new InvalidOperationException("Estimate billing can only be applied to a new invoice.");
        // Same half-cent filter as progress billing, so zero-amount estimate lines never reach the
        // invoice.
        var billingLines = (lines ?? []).Where(x => x.Amount > .004).ToList();
        if (billingLines.Count == 0)
            throw new InvalidOperationException("The estimate billing did not produce any invoice lines.");

        _loading = true;
        try
        {
            CustomerBox.Text = customer ?? "";
            JobBox.Text = jobNo ?? "";
            NotesBox.Text = notes ?? "";
            _progressPromptedJob = jobNo ?? "";
            _lines.Clear();
            int number = 1;
            foreach (var line in billingLines)
            {
                _lines.Add(new InvoiceLineRow
                {
                    LineNo = number++,
                    ItemCode = string.IsNullOrWhiteSpace(line.ItemCode) ? "ESTIMATE" : line.ItemCode.Trim(),
                    Description = string.IsNullOrWhiteSpace(line.Description) ? "Estimate billing" : line.Description.Trim(),
                    Qty = line.Qty <= 0 ? 1 : line.Qty,
                    Unit = string.IsNullOrWhiteSpace(line.Unit) ? "Each" : line.Unit,
                    Rate = Math.Round(line.Rate, 4, MidpointRounding.AwayFromZero),
                    RevenueGL = line.RevenueGL ?? "",
                    CostLineId = line.CostLineId ?? "",
                    Taxable = line.Taxable
                });
            }
            WindowHeading.Text = "Invoice — Job " + jobNo;
            WindowSubheading.Text = "Step 1: save a draft for review. Step 2: approve and post when it is ready for A/R and the General Ledger.";
            LineGrid.Items.Refresh();
        }
        finally { _loading = false; }
        RefreshTotal();
        RefreshCustomerHint();
    }

    private void LoadReferenceLists()
    {
        // DueDateFor gives these terms their days: "Due on Receipt" means the same day, and the
        // last digit group gives the rest, so "Net 45" means 45.
        foreach (var term in new[] { "Due on Receipt", "Net 10", "Net 20", "Net 30", "Net 45", "Net 60", "Net 90" })
            TermsBox.Items.Add(term);

        // Runs while CustomerBox is still empty, so the text it restores is "".
        LoadCustomerChoices();

        // Job numbers come from column 0 of the query; ReloadJobs repeats the same query later.
        using (var q = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q07"))
        using (var r = q.ExecuteReader()) while (r.Read()) JobBox.Items.Add(r.GetString(0));
        using (var q = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q08"))
        using (var r = q.ExecuteReader()) while (r.Read()) _services.Add(new ServiceChoice
        {
            Code = r.GetString(0), Name = r.GetString(1), Unit = r.GetString(2), Rate = r.GetDouble(3), RevenueGL = r.GetString(4), Description = r.GetString(5), Taxable = r.GetInt32(6) == 1
        });
        // The service picker and the Taxable lookups in the draft methods both use this one list.
        ServiceBox.ItemsSource = _services;

        // Revenue accounts back the GL picker; lines store only the account number, matched back
        // by exact string comparison.
        using var accounts = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q09");
        using var a = accounts.ExecuteReader();
        while (a.Read()) _revenueAccounts.Add(new AccountChoice { Number = a.GetString(0), Name = a.GetString(1), Type = a.GetString(2) });
        RevenueGlBox.ItemsSource = _revenueAccounts;
    }

    private void ConfigureBusinessFields()
    {
        // Profiles are compared as exact strings. Only the two named profiles show pickup,
        // drop-off, truck driver and mileage, and only the pilot/escort profile shows the pilot
        // driver field.
        var profile = BusinessProfileService.Current;
        var passenger = profile == "Pilot / Escort Services";
        var trucking = profile == "Trucking / Transport";
        var location = passenger || trucking;
        PickupPanel.Visibility = location ? Visibility.Visible : Visibility.Collapsed;
        DropOffPanel.Visibility = location ? Visibility.Visible : Visibility.Collapsed;
        PilotDriverPanel.Visibility = passenger ? Visibility.Visible : Visibility.Collapsed;
        TruckDriverPanel.Visibility = location ? Visibility.Visible : Visibility.Collapsed;
        MileagePanel.Visibility = location ? Visibility.Visible : Visibility.Collapsed;
        // Hidden panels still send their text in the mutation request; only the service-scheduling
        // fields are blanked there when scheduling is off.
        JobPanel.Visibility = BusinessProfileService.UsesJobs ? Visibility.Visible : Visibility.Collapsed;
        bool service = BusinessProfileService.UsesServiceScheduling;
        ServiceStartPanel.Visibility = service ? Visibility.Visible : Visibility.Collapsed;
        StartTimePanel.Visibility = service ? Visibility.Visible : Visibility.Collapsed;
        ServiceFinishPanel.Visibility = service ? Visibility.Visible : Visibility.Collapsed;
        FinishTimePanel.Visibility = service ? Visibility.Visible : Visibility.Collapsed;
        ServiceSpanPanel.Visibility = service ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ReloadJobs(string? selectJob = null)
    {
        // Items are cleared and refetched so a job created moments ago appears; the requested job
        // is then selected by text.
        JobBox.Items.Clear();
        using var q = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q07");
        using var r = q.ExecuteReader();
        while (r.Read()) JobBox.Items.Add(r.GetString(0));
        if (!string.IsNullOrWhiteSpace(selectJob)) JobBox.Text = selectJob.Trim();
    }

    private void NewJob_Click(object sender, RoutedEventArgs e)
    {
        if (!BusinessProfileService.UsesJobs) return;
        // A denied permission returns before the dialog opens; otherwise the quick-job window is
        // seeded with the current customer text.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs","Create"),"create a job")) return;
        var win = new QuickJobWindow(CustomerBox.Text.Trim()) { Owner = this };
        // The list is refreshed and the new job selected only when the dialog reports a save.
        if (win.ShowDialog() == true) { ReloadJobs(win.SavedJobNo); JobBox.Text = win.SavedJobNo; }
    }

    private void ConfigureDocumentType()
    {
        // Quotes hide the post button and carry a fixed footer; invoices show posting and start
        // with a DRAFT badge. LoadDocument later overrides the badge for locked documents.
        if (_documentType == "Quote")
        {
            Title = "IxvoLor — Quote";
            WindowHeading.Text = "Quote";
            NumberLabel.Text = "Quote #";
            SaveDraftButton.Content = "SAVE QUOTE";
            PostButton.Visibility = Visibility.Collapsed;
            FooterText.Text = "Quotes do not post to A/R or the General Ledger. Convert the quote when the customer approves it.";
            StateBadge.Text = "QUOTE";
        }
        else
        {
            Title = "IxvoLor — Invoice";
            WindowHeading.Text = "Invoice";
            NumberLabel.Text = "Invoice #";
            SaveDraftButton.Content = "SAVE DRAFT";
            PostButton.Visibility = Visibility.Visible;
            FooterText.Text = "Draft → Approve & Post → Receive Payment. Posting creates A/R, revenue, tax liability, and inventory/COGS entries when applicable.";
            StateBadge.Text = "DRAFT";
        }
    }

    private void NewDocument()
    {
        // Clearing _id keeps the new document in create mode for permissions, duplicate-number
        // checks and the Apply methods.
        _id = null;
        // Reloads settings-based tax, so a new document does not inherit a rate from an earlier
        // load.
        LoadTaxConfiguration();
        WindowHeading.Text = "New " + _documentType;
        NumberBox.Text = NextDocumentNumber();
        DateBox.SelectedDate = DateTime.Today;
        ServiceStartDateBox.SelectedDate = DateTime.Today;
        ServiceFinishDateBox.SelectedDate = DateTime.Today;
        UpdateServiceSpan();
        string terms = SettingsService.Get("DefaultTerms", "Net 30");
        TermsBox.Text = terms;
        // With the default "Net 30", the due date is today plus 30 days.
        DueDateBox.SelectedDate = DueDateFor(DateTime.Today, terms);
        // One chained assignment blanks every header text box before the line editor is reset.
        CustomerBox.Text = JobBox.Text = PoBox.Text = PickupBox.Text = DropOffBox.Text = PilotDriverBox.Text = TruckDriverBox.Text = StartBox.Text = FinishBox.Text = NotesBox.Text = "";
        MileageBox.Text = "0";
        ClearLineEditor();
    }

    private string NextDocumentNumber()
    {
        // A missing or non-numeric setting falls back to 1001. The number is only proposed here;
        // nothing in this window increments the stored setting.
        if (!int.TryParse(SettingsService.Get(_documentType == "Quote" ? "NextQuoteNumber" : "NextInvoiceNumber", "1001"), out int next)) next = 1001;
        // Quotes get a "Q-" prefix, invoices a bare number: 1001 becomes "Q-1001" or "1001".
        return _documentType == "Quote" ? $"Q-{next}" : next.ToString(CultureInfo.InvariantCulture);
    }

    private void LoadDocument(string id)
    {
        using var header = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q01");
        // The document type is part of the lookup, so a quote id opened in invoice mode does not
        // load.
        header.Parameters.AddWithValue("$id", id);
        header.Parameters.AddWithValue("$type", _documentType);
        using var r = header.ExecuteReader();
        // Column layout: 0 id, 1 number, 2–3 dates, 4–6 customer, job and PO, 8 terms, 9 state,
        // 10–19 detail fields, 20 posted-on, 21 converted-to. Column 7 is not read.
        if (!r.Read()) throw new InvalidOperationException("The " + _documentType.ToLowerInvariant() + " could not be found.");
        _id = r.GetString(0);
        NumberBox.Text = r.GetString(1);
        // Unparseable dates fall back: the date to today, the due date to the date, the service
        // start to the date, and the finish to the start.
        DateBox.SelectedDate = DateTime.TryParse(r.GetString(2), out var d) ? d : DateTime.Today;
        DueDateBox.SelectedDate = DateTime.TryParse(r.GetString(3), out var due) ? due : DateBox.SelectedDate;
        CustomerBox.Text = r.GetString(4);
        JobBox.Text = r.GetString(5);
        PoBox.Text = r.GetString(6);
        TermsBox.Text = r.GetString(8);
        PickupBox.Text = r.GetString(10);
        DropOffBox.Text = r.GetString(11);
        PilotDriverBox.Text = r.GetString(12);
        TruckDriverBox.Text = r.GetString(13);
        ServiceStartDateBox.SelectedDate = DateTime.TryParse(r.GetString(14), out var ssd) ? ssd : DateBox.SelectedDate;
        ServiceFinishDateBox.SelectedDate = DateTime.TryParse(r.GetString(15), out var sfd) ? sfd : ServiceStartDateBox.SelectedDate;
        StartBox.Text = r.GetString(16);
        FinishBox.Text = r.GetString(17);
        MileageBox.Text = r.GetDouble(18).ToString("0.##");
        NotesBox.Text = r.GetString(19);
        UpdateServiceSpan();
        string state = r.GetString(9);
        string postedOn = r.GetString(20);
        string convertedTo = r.GetString(21);
        // The header reader is closed before the tax rate and lines queries run.
        r.Close();

        using (var rateQuery = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q11"))
        {
            rateQuery.Parameters.AddWithValue("$id", id);
            using var taxRate = rateQuery.ExecuteReader();
            // The stored rate replaces the settings rate only when a row comes back; otherwise the
            // settings value stays.
            if (taxRate.Read()) _documentTaxRate = taxRate.GetDouble(0);
        }

        LoadLines(id);
        WindowHeading.Text = _documentType + " " + NumberBox.Text;
        // Invoices lock once a posted-on value exists; quotes lock when the state is "Converted"
        // or a converted-to link exists.
        _isLocked = (_documentType == "Invoice" && !string.IsNullOrWhiteSpace(postedOn)) ||
                    (_documentType == "Quote" && (string.Equals(state, "Converted", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(convertedTo)));
        // Locked documents show tax whenever their stored rate is above zero, independent of
        // today's settings. Unlocked ones keep the current CollectSalesTax setting.
        if (_isLocked)
            _collectSalesTax = _documentTaxRate > 0;
        if (SalesTaxRow != null) SalesTaxRow.Visibility = _collectSalesTax ? Visibility.Visible : Visibility.Collapsed;
        if (_isLocked)
        {
            // Disabling the form and hiding both buttons leaves a locked document read-only, with
            // ValidateDocument as a second barrier.
            MainForm.IsEnabled = false;
            SaveDraftButton.Visibility = Visibility.Collapsed;
            PostButton.Visibility = Visibility.Collapsed;
            // Only invoices can show VOID; a locked quote always shows CONVERTED.
            StateBadge.Text = _documentType == "Invoice" ? (string.Equals(state, "Void", StringComparison.OrdinalIgnoreCase) ? "VOID" : "POSTED") : "CONVERTED";
            WindowSubheading.Text = _documentType == "Invoice"
                ? (string.Equals(state, "Void", StringComparison.OrdinalIgnoreCase) ? "This invoice was voided/reversed and is retained as immutable audit history." : "This invoice is posted and locked to preserve the A/R and General Ledger audit trail.")
                : "This quote has been converted and is retained as source history.";
            FooterText.Text = "Source-linked accounting documents are not edited after posting/conversion.";
        }
        else StateBadge.Text = _documentType == "Quote" ? "QUOTE" : "DRAFT";
    }

    private void LoadQuoteCopy(string quoteId)
    {
        // The quote is checked as convertible before any field is filled, so a failure leaves the
        // form untouched.
        SalesQuoteConversionService.EnsureConvertible(quoteId);
        using var header = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q02");
        header.Parameters.AddWithValue("$id", quoteId);
        using var r = header.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The source quote could not be found.");
        string quoteNo = r.GetString(0);
        // _id stays null, so saving creates a new invoice and the quote keeps its own record.
        _id = null;
        // The invoice gets a fresh number and today's date; the quote's number is used only in the
        // heading and its date is not read.
        NumberBox.Text = NextDocumentNumber();
        DateBox.SelectedDate = DateTime.Today;
        CustomerBox.Text = r.GetString(2);
        JobBox.Text = r.GetString(3);
        PoBox.Text = r.GetString(4);
        TermsBox.Text = r.GetString(5);
        PickupBox.Text = r.GetString(6);
        DropOffBox.Text = r.GetString(7);
        PilotDriverBox.Text = r.GetString(8);
        TruckDriverBox.Text = r.GetString(9);
        ServiceStartDateBox.SelectedDate = DateTime.TryParse(r.GetString(10), out var ssd) ? ssd : DateTime.Today;
        ServiceFinishDateBox.SelectedDate = DateTime.TryParse(r.GetString(11), out var sfd) ? sfd : ServiceStartDateBox.SelectedDate;
        StartBox.Text = r.GetString(12);
        FinishBox.Text = r.GetString(13);
        MileageBox.Text = r.GetDouble(14).ToString("0.##");
        NotesBox.Text = r.GetString(15);
        UpdateServiceSpan();
        // Due date is recalculated from today and the quote's terms, not copied from the quote.
        DueDateBox.SelectedDate = DueDateFor(DateTime.Today, TermsBox.Text);
        r.Close();

        using (var rateQuery = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q11"))
        {
            rateQuery.Parameters.AddWithValue("$id", quoteId);
            using var taxRate = rateQuery.ExecuteReader();
            if (taxRate.Read()) _documentTaxRate = taxRate.GetDouble(0);
        }

        // Lines keep the quote's line numbers, cost line links and taxable flags.
        LoadLines(quoteId);
        WindowHeading.Text = "New Invoice from Quote " + quoteNo;
        WindowSubheading.Text = "Review or edit the quote details, then save as a draft or post the invoice.";
    }

    private void LoadLines(string documentId)
    {
        // The grid is cleared first so a reload never mixes old and new rows.
        _lines.Clear();
        using var lines = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q03");
        lines.Parameters.AddWithValue("$id", documentId);
        using var r = lines.ExecuteReader();
        while (r.Read()) _lines.Add(new InvoiceLineRow
        {
            LineNo = r.GetInt32(0), ItemCode = r.GetString(1), Description = r.GetString(2), Qty = r.GetDouble(3), Unit = r.GetString(4), Rate = r.GetDouble(5), RevenueGL = r.GetString(6), CostLineId = r.GetString(7), Taxable = r.GetInt32(8) == 1
        });
    }

    private void LoadCustomerChoices()
    {
        // The typed text is saved before Items.Clear and restored after, so reloading the list
        // does not lose the current entry.
        string selected = CustomerBox.Text;
        CustomerBox.Items.Clear();
        using var q = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q06");
        using var r = q.ExecuteReader();
        while (r.Read()) CustomerBox.Items.Add(r.GetString(0));
        CustomerBox.Text = selected;
    }

    private void CustomerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Prefers the selected list item and falls back to typed text when nothing is selected.
        ApplyCustomerDefaults(CustomerBox.SelectedItem?.ToString() ?? CustomerBox.Text);
    }

    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        string n = CustomerBox.Text.Trim();
        if (n.Length > 0)
        {
            // A non-blank name goes through the onboarding dialog; when it returns a name, the
            // customer list is reloaded and that name is used.
            string? added = CustomerOnboardingDialog.Resolve(this, n);
            if (!string.IsNullOrWhiteSpace(added))
            {
                LoadCustomerChoices();
                CustomerBox.Text = added;
            }
        }
        // Runs even for a blank name; ApplyCustomerDefaults then returns without querying.
        ApplyCustomerDefaults(CustomerBox.Text);
    }

    private void ApplyCustomerDefaults(string customer)
    {
        customer = customer.Trim();
        if (customer.Length == 0) return;
        using var q = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q04");
        q.Parameters.AddWithValue("$n", customer);
        // The first column of the first row is taken as terms. Null or blank terms leave TermsBox
        // alone, but the due date is still recalculated from the current date and terms.
        string? terms = q.ExecuteScalar()?.ToString();
        if (!string.IsNullOrWhiteSpace(terms)) TermsBox.Text = terms;
        RecalculateDueDate();
        RefreshCustomerHint();
    }

    private void RefreshCustomerHint()
    {
        string customer = CustomerBox.Text.Trim();
        if (customer.Length == 0)
        {
            CustomerHint.Text = "Select a customer to load their default terms and Quick Pay settings.";
            return;
        }

        using var q = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q05");
        q.Parameters.AddWithValue("$n", customer);
        using var r = q.ExecuteReader();
        // No row means the name is not in the customer table; ValidateDocument blocks saving in
        // that case.
        if (!r.Read())
        {
            CustomerHint.Text = "Customer is not in Customers & Vendors. Add the customer before saving this document.";
            return;
        }

        string terms = r.GetString(0);
        // Columns are terms, Quick Pay flag, Quick Pay percent, flat fee, early-pay percent and
        // early-pay days.
        bool quickPayEnabled = r.GetInt32(1) != 0;
        double percent = r.GetDouble(2);
        double flat = r.GetDouble(3);
        double earlyPercent = r.GetDouble(4);
        int earlyDays = r.GetInt32(5);
        var parts = new List<string> { "Terms: " + terms };
        // Terms "Net 30", 2% early within 10 days and a 5.00 flat Quick Pay give "Terms: Net 30  •
        // Early pay: 2% / 10 days  •  Quick Pay: $5.00 flat". The currency symbol follows the
        // current culture.
        if (earlyPercent > 0) parts.Add($"Early pay: {earlyPercent:0.##}% / {earlyDays} days");
        if (quickPayEnabled)
            parts.Add(flat > 0 ? $"Quick Pay: {flat:C2} flat" : $"Quick Pay: {percent:0.##}%");
        CustomerHint.Text = string.Join("  •  ", parts);
    }

    private void JobBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        string job = (JobBox.SelectedItem?.ToString() ?? JobBox.Text).Trim();
        if (string.IsNullOrWhiteSpace(job)) return;
        try
        {
            // On a new invoice, a job like "J-1045" proposes invoice number "1045" when the S01
            // count for that number is zero. A non-numeric suffix such as "J-ABC" leaves the
            // number alone. This runs before the job lookup, even for unknown jobs.
            if (_id is null && _documentType == "Invoice" && job.StartsWith("J-", StringComparison.OrdinalIgnoreCase))
            {
                string suffix = job.Substring(2).Trim();
                if (int.TryParse(suffix, out _)
                    && Convert.ToInt32(ViewReadQueryService.Scalar($"{nameof(InvoiceEditorWindow)}.xaml.S01", ("$n", suffix)) ?? 0) == 0)
                {
                    NumberBox.Text = suffix;
                }
            }
            string customer;
            double mileage;
            string po;
            string pickup;
            string dropOff;
            string pilotDriver;
            string truckDriver;
            string startDate;
            string finishDate;
            string start;
            string finish;
            using (var q = ViewReadQueryService.Create($"{nameof(InvoiceEditorWindow)}.xaml.Q10"))
            {
                q.Parameters.AddWithValue("$j", job);
                using var r = q.ExecuteReader();
                // An unknown job returns here with only the possible number change applied.
                if (!r.Read()) return;
                // Values are copied into locals and the reader disposed before any control is
                // touched, so controls are set with no query open.
                customer = r.GetString(0);
                mileage = r.GetDouble(1);
                po = r.GetString(2);
                pickup = r.GetString(3);
                dropOff = r.GetString(4);
                pilotDriver = r.GetString(5);
                truckDriver = r.GetString(6);
                startDate = r.GetString(7);
                finishDate = r.GetString(8);
                start = r.GetString(9);
                finish = r.GetString(10);
            }
            // Raised so the customer and date handlers do not fire while job data fills the form.
            _loading = true;
            try
            {
                // A blank job customer keeps the current customer; all other fields are
                // overwritten even when the job's value is blank.
                if (!string.IsNullOrWhiteSpace(customer)) CustomerBox.Text = customer;
                MileageBox.Text = mileage.ToString("0.##");
                PoBox.Text = po;
                PickupBox.Text = pickup;
                DropOffBox.Text = dropOff;
                PilotDriverBox.Text = pilotDriver;
                TruckDriverBox.Text = truckDriver;
                // Unparseable job dates fall back to today for the start and to the start for the
                // finish.
                ServiceStartDateBox.SelectedDate = DateTime.TryParse(startDate, out var sd) ? sd : DateTime.Today;
                ServiceFinishDateBox.SelectedDate = DateTime.TryParse(finishDate, out var fd) ? fd : ServiceStartDateBox.SelectedDate;
                StartBox.Text = start;
                FinishBox.Text = finish;
                UpdateServiceSpan();
            }
            finally { _loading = false; }
            ApplyCustomerDefaults(CustomerBox.Text);
            // The Schedule of Values prompt is queued at Background priority rather than shown
            // inside the selection change handler.
            Dispatcher.BeginInvoke(new Action(() => TryPromptProgressBilling(job)), System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Cleared again because the exception may have left the inner block before its finally
            // ran, and the window stays usable.
            _loading = false;
            MessageBox.Show($"IxvoLor could not load Job {job} into this invoice.\n\n{ex.Message}\n\nThe invoice window will remain open so you can continue or choose another job.", "Load Job", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void TryPromptProgressBilling(string jobNo)
    {
        // Prompts only for a new invoice with project costing enabled and no load in progress.
        if (_loading || _documentType != "Invoice" || _id is not null
            || !BusinessProfileService.UsesProjectCosting)
            return;
        // A job already prompted for, compared case-insensitively, is skipped.
        if (string.IsNullOrWhiteSpace(jobNo)
            || _progressPromptedJob.Equals(jobNo, StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            if (!ConstructionBillingService.HasSchedule(jobNo)) return;
            bool useScheduleOfValues = System.Windows.MessageBox.Show(
                "Job " + jobNo + " has a Schedule of Values.\n\nUse Progress Billing for this invoice?",
                "Schedule of Values Billing",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
            // Marked after the answer, so a "No" is also remembered and the same job is not asked
            // again.
            _progressPromptedJob = jobNo;
            if (!useScheduleOfValues) return;

            var window = new ProgressBillingWindow(jobNo, CustomerBox.Text.Trim()) { Owner = this };
            // On confirmation the generated lines replace every existing invoice line through
            // ApplyProgressBillingDraft.
            if (window.ShowDialog() == true)
                ApplyProgressBillingDraft(CustomerBox.Text.Trim(), jobNo, window.GeneratedLines, window.GeneratedNotes);
        }
        catch (Exception ex)
        {
            // Failures also mark the job, so one error does not produce a warning on every
            // reselection.
            _progressPromptedJob = jobNo;
            System.Windows.MessageBox.Show(
                $"IxvoLor could not open Progress Billing for Job {jobNo}.\n\n{ex.Message}\n\nYou can continue with a standard invoice. No Job or SOV data was changed.",
                "Progress Billing",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ServiceDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Overnights are always calculated from service dates.
        UpdateServiceSpan();
    }

    private void UpdateServiceSpan()
    {
        // Returns when the span text control is not available, so date events raised before the
        // control exists are ignored.
        if (ServiceSpanText is null) return;
        DateTime? start = ServiceStartDateBox?.SelectedDate?.Date;
        DateTime? finish = ServiceFinishDateBox?.SelectedDate?.Date;

        if (start is null || finish is null)
        {
            ServiceSpanText.Text = "Service dates not set";
            return;
        }

        if (finish.Value < start.Value)
        {
            ServiceSpanText.Text = "Finish date must be on/after start date";
            return;
        }

        // Both ends count as service days: starting on the 1st and finishing on the 3rd gives 3
        // days and 2 overnights. The same day gives "1 Service Day • 0 Overnights".
        int days = (finish.Value - start.Value).Days + 1;
        int overnights = Math.Max(0, days - 1);

        ServiceSpanText.Text = $"{days} Service Day{(days == 1 ? "" : "s")} • {overnights} Overnight{(overnights == 1 ? "" : "s")}";
    }
    private void DateOrTerms_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        RecalculateDueDate();
    }

    private void RecalculateDueDate()
    {
        // A cleared document date falls back to today.
        DateTime invoiceDate = DateBox.SelectedDate ?? DateTime.Today;
        DueDateBox.SelectedDate = DueDateFor(invoiceDate, TermsBox.Text);
    }

    /// <summary>
    /// "Receipt" anywhere in the terms, checked first, means due on the date itself. Otherwise the
    /// day count is added to the date with its time stripped, so "Net 10" on the 5th falls due on
    /// the 15th.
    /// </summary>
    private static DateTime DueDateFor(DateTime date, string terms)
    {
        if (terms.Contains("Receipt", StringComparison.OrdinalIgnoreCase)) return date.Date;
        int days = 30;
        // The last group of digits is used, so "Net 45" gives 45 days and "2% 10 Net 30" gives 30.
        // Terms with no digits default to 30 days, and digits too large for an int also fall back to 30.
        string digits = new(terms.Reverse().SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).Reverse().ToArray());
        // On a failed parse days stays at 30; "Net 0" parses to 0 and gives the same day.
        if (int.TryParse(digits, out var parsed)) days = parsed;
        return date.Date.AddDays(days);
    }

    private void ServiceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ServiceBox.SelectedItem is not ServiceChoice item) return;
        // Picking a service leaves update mode, so ADD LINE appends a new row rather than
        // replacing the row being edited.
        _editingLineNo = null;
        AddLineButton.Content = "ADD LINE";
        var defaults = SalesLineDefaultsService.FromMaster(item.Code, item.Name, item.Description, item.Unit, item.Rate, item.RevenueGL);
        // For code "MILE" the quantity is taken from the mileage box when it is positive: mileage
        // 125.5 prefills "125.5", and blank or zero mileage prefills "1".
        QtyBox.Text = item.Code.Equals("MILE", StringComparison.OrdinalIgnoreCase) && ParseMoney(MileageBox.Text) > 0
            ? ParseMoney(MileageBox.Text).ToString("0.##")
            : "1";
        UnitBox.Text = defaults.Unit;
        RateBox.Text = defaults.Rate.ToString("0.00");
        DescriptionBox.Text = defaults.Description;
        // If the default GL is not among the loaded revenue accounts, the picker is cleared;
        // AddLine then falls back to the service's own GL.
        RevenueGlBox.SelectedItem = _revenueAccounts.FirstOrDefault(x => x.Number == defaults.RevenueGL);
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var service = ServiceBox.SelectedItem as ServiceChoice;
            // Quantity uses the money parser too, so "$" and group separators are stripped and
            // unparseable text becomes 0, which the next checks reject.
            double qty = ParseMoney(QtyBox.Text);
            double rate = ParseMoney(RateBox.Text);
            string unit = UnitBox.Text.Trim();
            string description = DescriptionBox.Text.Trim();
            // GL precedence: the picked account, then the selected service's GL, then "", which
            // fails validation.
            string revenueGl = (RevenueGlBox.SelectedItem as AccountChoice)?.Number ?? service?.RevenueGL ?? "";
            if (qty <= 0) throw new Exception("Quantity must be greater than zero.");
            if (rate < 0) throw new Exception("Rate cannot be negative.");
            if (unit.Length == 0) throw new Exception("Unit is required.");
            if (description.Length == 0) throw new Exception("Description is required.");
            if (revenueGl.Length == 0) throw new Exception("Select a Revenue GL account.");

            // In update mode the row is found by its current line number; RenumberLines keeps
            // numbers 1..n, so this identifies one row.
            var existing = _editingLineNo is null ? null : _lines.FirstOrDefault(x => x.LineNo == _editingLineNo);
            var row = new InvoiceLineRow
            {
                LineNo = _editingLineNo ?? (_lines.Count + 1),
                ItemCode = service?.Code ?? existing?.ItemCode ?? "OTHER",
                Description = description,
                Qty = qty,
                Unit = unit,
                Rate = rate,
                RevenueGL = revenueGl,
                CostLineId = existing?.CostLineId ?? "",
                Taxable = service?.Taxable ?? existing?.Taxable ?? false
            };
            if (_editingLineNo is not null)
            {
                if (existing is not null)
                {
                    int index = _lines.IndexOf(existing);
                    // Replacing by index keeps the row's grid position.
                    _lines[index] = row;
                }
            }
            else _lines.Add(row);
            // Renumbering after every change keeps line numbers contiguous from 1.
            RenumberLines();
            ClearLineEditor();
            RefreshTotal();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, _documentType + " Line", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is not InvoiceLineRow row) { MessageBox.Show("Select a service line first.", _documentType); return; }
        // Lines after the removed one shift down by one when renumbered.
        _lines.Remove(row);
        RenumberLines();
        ClearLineEditor();
        RefreshTotal();
    }

    private void LineGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LineGrid.SelectedItem is not InvoiceLineRow row) return;
        // Raised so setting ServiceBox below does not run its handler, which would overwrite the
        // row's values with the service master defaults.
        _loading = true;
        _editingLineNo = row.LineNo;
        // Matched by exact, case-sensitive code; a row whose code is not in the list leaves the
        // service picker empty.
        ServiceBox.SelectedItem = _services.FirstOrDefault(x => x.Code == row.ItemCode);
        QtyBox.Text = row.Qty.ToString("0.##");
        UnitBox.Text = row.Unit;
        RateBox.Text = row.Rate.ToString("0.00");
        DescriptionBox.Text = row.Description;
        RevenueGlBox.SelectedItem = _revenueAccounts.FirstOrDefault(x => x.Number == row.RevenueGL);
        AddLineButton.Content = "UPDATE LINE";
        _loading = false;
    }

    private void ClearLineEditor()
    {
        // Raised so clearing the service picker and grid selection does not re-enter the selection
        // handlers.
        _loading = true;
        _editingLineNo = null;
        ServiceBox.SelectedItem = null;
        QtyBox.Text = "1"; UnitBox.Text = "Each"; RateBox.Text = "0.00"; DescriptionBox.Text = "";
        RevenueGlBox.SelectedItem = null;
        AddLineButton.Content = "ADD LINE";
        LineGrid.SelectedItem = null;
        _loading = false;
    }

    private void RenumberLines()
    {
        // Numbers are rewritten in place on the existing row objects, so the grid is refreshed to
        // show them.
        for (int i = 0; i < _lines.Count; i++) _lines[i].LineNo = i + 1;
        LineGrid.Items.Refresh();
    }

    private void LoadTaxConfiguration()
    {
        // Only the exact setting "1" turns tax collection on.
        _collectSalesTax = SettingsService.Get("CollectSalesTax", "0") == "1";
        // Parsed with the invariant culture; a failed parse leaves the rate at 0.
        double.TryParse(SettingsService.Get("SalesTaxRate", "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out _documentTaxRate);
        // A rate is ignored entirely when collection is off, even if a percentage is configured.
        if (!_collectSalesTax) _documentTaxRate = 0;
        if (SalesTaxRow != null) SalesTaxRow.Visibility = _collectSalesTax ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshTotal()
    {
        // Each line amount is converted to minor units before summing, so the subtotal is the sum
        // of per-line rounded amounts.
        long subtotalMinor = _lines.Sum(x => MoneyMath.ToMinor(x.Amount));
        // Despite its name this holds the tax, not the taxable base. Only taxable lines are
        // summed, converted to decimal, multiplied by the rate over 100 and converted back;
        // $100.00 taxable at 8.25 gives 8.25 of tax. Negative rates count as zero.
        long taxableMinor = MoneyMath.ToMinor(MoneyMath.FromMinor(_collectSalesTax ? _lines.Where(x => x.Taxable).Sum(x => MoneyMath.ToMinor(x.Amount)) : 0) * Convert.ToDecimal(Math.Max(0, _documentTaxRate)) / 100m);
        // checked makes an overflowing total throw instead of wrapping.
        long totalMinor = checked(subtotalMinor + taxableMinor);
        SubtotalText.Text = MoneyMath.FromMinor(subtotalMinor).ToString("C2");
        SalesTaxText.Text = MoneyMath.FromMinor(taxableMinor).ToString("C2");
        TotalText.Text = MoneyMath.FromMinor(totalMinor).ToString("C2");
    }

    private static double ParseMoney(string? text)
    {
        // "$" and the current culture's group separator are stripped, so under a US culture
        // "$1,234.50" becomes 1234.5.
        string cleaned = (text ?? "").Replace("$", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim();
        // The current culture is tried first, then the invariant culture; text neither can parse
        // returns 0.
        return double.TryParse(cleaned, NumberStyles.Any, CultureInfo.CurrentCulture, out double parsed) ||
               double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
    }

    private void ValidateDocument()
    {
        // Checks run in order and the first failure's message is the one the user sees.
        if (_isLocked) throw new Exception("This document is locked.");
        string number = NumberBox.Text.Trim();
        string customer = CustomerBox.Text.Trim();
        if (number.Length == 0) throw new Exception(_documentType + " # is required.");
        if (DateBox.SelectedDate is null) throw new Exception("Date is required.");
        if (DueDateBox.SelectedDate is null) throw new Exception("Due Date is required.");
        // Service dates are compared only when scheduling is on and both dates are set.
        if (BusinessProfileService.UsesServiceScheduling && ServiceStartDateBox.SelectedDate is not null && ServiceFinishDateBox.SelectedDate is not null
            && ServiceFinishDateBox.SelectedDate.Value.Date < ServiceStartDateBox.SelectedDate.Value.Date)
            throw new Exception("Service Finish Date cannot be before Service Start Date.");
        if (customer.Length == 0) throw new Exception("Customer is required.");
        // The customer must exist; the count from S02 must be above zero.
        if (Convert.ToInt32(ViewReadQueryService.Scalar($"{nameof(InvoiceEditorWindow)}.xaml.S02", ("$n", customer)) ?? 0) <= 0)
            throw new Exception("Select a customer from Customers & Vendors before saving this document.");

        // The number must be unused by any other document; the current id is passed so a saved
        // document does not clash with itself.
        if (Convert.ToInt32(ViewReadQueryService.Scalar($"{nameof(InvoiceEditorWindow)}.xaml.S03",
                ("$n", number), ("$id", _id ?? "")) ?? 0) > 0)
            throw new Exception("Document # " + number + " is already in use.");
        if (_lines.Count == 0) throw new Exception("Add at least one service line.");
        // Uses the raw line sum before tax; anything at or below half a cent is treated as zero.
        if (_lines.Sum(x => x.Amount) <= .004) throw new Exception("Document total must be greater than $0.00.");
    }

    /// <summary>
    /// Positional arguments must stay in the request's constructor order. The date fields rely on
    /// ValidateDocument having already rejected missing dates, so build the request only after
    /// validating.
    /// </summary>
    private SalesDocumentMutationRequest BuildMutationRequest() => new(
        _id,
        _documentType,
        NumberBox.Text.Trim(),
        DateBox.SelectedDate!.Value,
        DueDateBox.SelectedDate!.Value,
        CustomerBox.Text.Trim(),
        JobBox.Text.Trim(),
        PoBox.Text.Trim(),
        TermsBox.Text.Trim(),
        PickupBox.Text.Trim(),
        DropOffBox.Text.Trim(),
        PilotDriverBox.Text.Trim(),
        TruckDriverBox.Text.Trim(),
        BusinessProfileService.UsesServiceScheduling ? ServiceStartDateBox.SelectedDate : null,
        BusinessProfileService.UsesServiceScheduling ? ServiceFinishDateBox.SelectedDate : null,
        BusinessProfileService.UsesServiceScheduling ? StartBox.Text.Trim() : "",
        BusinessProfileService.UsesServiceScheduling ? FinishBox.Text.Trim() : "",
        ParseMoney(MileageBox.Text),
        NotesBox.Text.Trim(),
        _documentTaxRate,
        _lines.ToList(),
        _sourceQuoteId ?? "",
        _sourceEstimateId ?? "",
        _createJobWithQuote
    );

    private void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        // Needs Create rights for an unsaved document and Edit rights once it has an id.
        if (!PermissionUiGuard.Allow(PermissionService.Code("AR", string.IsNullOrWhiteSpace(_id) ? "Create" : "Edit"), "save a sales document draft")) return;
        try
        {
            ValidateDocument();

            var result = SalesMutationService.SaveSalesDocumentDraft(BuildMutationRequest());
            // The saved id, number and job are published and the dialog closed inside this
            // callback, labelled with the document type and saved number.
            PostCommitSafetyService.Run(_documentType + " " + result.Number, () =>
            {
                _id = result.Id;
                SavedDocumentId = result.Id;
                SavedDocumentNumber = result.Number;
                SavedJobNo = result.JobNo;
                DialogResult = true;
                Close();
            });
        }
        catch (Exception ex) { PostCommitSafetyService.Show(ex, "Save " + _documentType, MessageBoxImage.Error); }
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        // Permission is checked before the document type, so a quote returns silently only after
        // passing this check.
        if (!PermissionUiGuard.Allow(PermissionService.Code("AR","Post"),"post an invoice")) return;
        try
        {
            if (_documentType != "Invoice") return;
            ValidateDocument();
            // The confirmation shows the pre-tax line sum rounded to cents, so 10.005 is shown as
            // $10.01.
            double total = Math.Round(_lines.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero);
            if (MessageBox.Show($"Post invoice {NumberBox.Text.Trim()} for {total:C2}?\n\nThis will create Accounts Receivable and revenue entries in the General Ledger. Tracked inventory items will also reduce stock and post COGS. The posted invoice will be locked from direct editing.", "Post Invoice", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Post receives the same request as a draft save; unlike the draft path, SavedJobNo is
            // not set afterwards.
            var result = SalesMutationService.PostInvoice(BuildMutationRequest());
            PostCommitSafetyService.Run("Invoice " + result.Number, () =>
            {
                _id = result.Id;
                SavedDocumentId = result.Id;
                SavedDocumentNumber = result.Number;
                DialogResult = true;
                Close();
            });
        }
        catch (Exception ex) { PostCommitSafetyService.Show(ex, "Post Invoice", MessageBoxImage.Error); }
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false, so callers ignore the
    /// Saved properties.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
