/*
 * Serves as either a customer center or a vendor center, depending on a constructor flag. It lists
 * contacts that match a search and, when one is selected, fills a detail header plus transaction,
 * job and estimate grids from query-service readers. The four observable collections are bound to
 * their grids once and then cleared and refilled in place, so the grids follow without rebinding.
 * _selectedId records the current contact so a reload can put the selection back. Action buttons
 * pass a permission check, open a modal window, and on a true dialog result call RefreshSelected
 * to reload history and the contact list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxvoLor.App.Services;


namespace IxvoLor.App.Views;


public partial class ContactCenterView : UserControl
{
    /// <summary>
    /// Set once in the constructor; it picks the AP or AR permission codes, the labels, the visible
    /// menus and the vendor or customer query variants everywhere below.
    /// </summary>
    private readonly bool _vendorCenter;
    private readonly ObservableCollection<CenterContactRow> _contacts = new();
    private readonly ObservableCollection<CenterTransactionRow> _transactions = new();
    private readonly ObservableCollection<CenterJobRow> _jobs = new();
    private readonly ObservableCollection<CenterEstimateRow> _estimates = new();
    /// <summary>
    /// Id of the contact last shown in the detail pane, or null after ClearDetail; LoadContacts
    /// uses it to reselect the same record after a reload.
    /// </summary>
    private string? _selectedId;
    public ContactCenterView(bool vendorCenter = false)
    {
        InitializeComponent();
        _vendorCenter = vendorCenter;
        // The view permission is checked before any collection is bound or any contact query runs.
        PermissionService.Demand(PermissionService.Code(vendorCenter ? "AP" : "AR", "View"), vendorCenter ? "view the Vendor Center" : "view the Customer Center");
        ContactList.ItemsSource = _contacts;
        TransactionGrid.ItemsSource = _transactions;
        JobGrid.ItemsSource = _jobs;
        EstimateGrid.ItemsSource = _estimates;
        ConfigureMode();
        // Loading selects a row, and that raises SelectionChanged, which fills the detail pane and
        // grids; no separate detail load is needed here.
        LoadContacts();
    }


    private void ConfigureMode()
    {
        ListHeading.Text = _vendorCenter ? "Vendors" : "Customers";
        NewContactButton.Content = _vendorCenter ? "+ NEW VENDOR" : "+ NEW CUSTOMER";
        NameText.Text = _vendorCenter ? "Select a vendor" : "Select a customer";
        NewInvoiceMenu.Visibility = _vendorCenter ? Visibility.Collapsed : Visibility.Visible;
        NewQuoteMenu.Visibility = _vendorCenter ? Visibility.Collapsed : Visibility.Visible;
        ReceivePaymentMenu.Visibility = _vendorCenter ? Visibility.Collapsed : Visibility.Visible;
        EnterBillMenu.Visibility = _vendorCenter ? Visibility.Visible : Visibility.Collapsed;
        PayBillsMenu.Visibility = _vendorCenter ? Visibility.Visible : Visibility.Collapsed;
        // Jobs need both the business setting and navigation permission; estimates also need
        // customer mode, so vendors never see that tab.
        bool jobsVisible = BusinessProfileService.UsesJobs && PermissionService.CanNavigate("Jobs");
        JobsTab.Visibility = jobsVisible ? Visibility.Visible : Visibility.Collapsed;
        EstimateTab.Visibility = !_vendorCenter && jobsVisible ? Visibility.Visible : Visibility.Collapsed;
        JobsTab.Header = _vendorCenter ? "JOBS USED ON" : "JOBS";
    }


    /// <summary>
    /// Wraps the trimmed search in % wildcards as $q, so " smi " is sent as "%smi%" and an empty
    /// search as "%%". Reselection tries reselectId first, then the previous selection, then the
    /// first row.
    /// </summary>
    private void LoadContacts(string search = "", string? reselectId = null)
    {
        // Clearing the bound collection can drop the list's selection and run ClearDetail, which
        // nulls _selectedId, so the id is read before Clear.
        string? previousId = _selectedId;
        _contacts.Clear();
        using ViewReadQuery cmd = ViewReadQueryService.CreateContactCenterContacts(_vendorCenter);
        cmd.Parameters.AddWithValue("$q", "%" + search.Trim() + "%");
        using ViewReadReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Column ordinals 0 to 10 must match the select list of the contact-center query.
            _contacts.Add(new CenterContactRow
            {
                Id = r.GetString(0),
                Name = r.GetString(1),
                Contact = r.GetString(2),
                Phone = r.GetString(3),
                Email = r.GetString(4),
                Terms = r.GetString(5),
                Address = r.GetString(6),
                City = r.GetString(7),
                State = r.GetString(8),
                Zip = r.GetString(9),
                Balance = r.GetDouble(10)
            });
        }
        string? wanted = reselectId ?? previousId;
        if (!string.IsNullOrWhiteSpace(wanted))
        {
            // FirstOrDefault gives null when the wanted id is not among the rows, for example when
            // the search filtered it out, and the next step then falls back to the first row.
            ContactList.SelectedItem = _contacts.FirstOrDefault(x => x.Id == wanted);
        }
        if (ContactList.SelectedItem is null && _contacts.Count > 0)
        {
            // Setting the index raises SelectionChanged, which loads the first contact's details
            // and history.
            ContactList.SelectedIndex = 0;
        }
        // With no rows nothing gets selected, so the detail pane and grids are reset explicitly.
        if (_contacts.Count == 0)
        {
            ClearDetail();
        }
    }

    /// <summary>
    /// Each text change re-queries the database with the full box text.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => LoadContacts(SearchBox.Text);


    private void ContactList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, for example while the list is being cleared, resets the pane instead
        // of showing stale data.
        if (ContactList.SelectedItem is not CenterContactRow contact)
        {
            ClearDetail();
            return;
        }
        _selectedId = contact.Id;
        NameText.Text = contact.Name;
        // Blank parts are dropped before joining. Address "", City "Springfield", State "IL", Zip
        // "" gives "Springfield, IL" on the next line, and the same holds here with the bullet
        // separator.
        DetailText.Text = string.Join("   •   ", new[] { contact.Contact, contact.Phone, contact.Email, contact.Terms }.Where(x => !string.IsNullOrWhiteSpace(x)));
        AddressText.Text = string.Join(", ", new[] { contact.Address, contact.City, contact.State, contact.Zip }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // The chained assignment enables both buttons with one value.
        EditButton.IsEnabled = NewTransactionButton.IsEnabled = true;
        LoadTransactions(contact.Name);
        // This is the same condition that decides tab visibility in ConfigureMode. When it fails,
        // the job and estimate rows left from an earlier contact are cleared.
        if (BusinessProfileService.UsesJobs && PermissionService.CanNavigate("Jobs"))
        {
            LoadJobs(contact.Name);
            if (!_vendorCenter)
            {
                LoadEstimates(contact.Name);
            }
        }
        else { _jobs.Clear(); _estimates.Clear(); }
    }


    /// <summary>
    /// Resets the pane to the same placeholder text ConfigureMode sets and disables the
    /// contact-specific buttons, because they read Selected.
    /// </summary>
    private void ClearDetail()
    {
        _selectedId = null;
        NameText.Text = _vendorCenter ? "Select a vendor" : "Select a customer";
        DetailText.Text = "Select a record on the left to see details and history.";
        AddressText.Text = "";
        EditButton.IsEnabled = NewTransactionButton.IsEnabled = false;
        _transactions.Clear();
        _jobs.Clear();
        _estimates.Clear();
    }


    /// <summary>
    /// Null when nothing is selected; each action handler checks this before it opens a window.
    /// </summary>
    private CenterContactRow? Selected => ContactList.SelectedItem as CenterContactRow;


    /// <summary>
    /// History is matched by contact name through $n, not by Id. Ordinals 0 to 7 follow the
    /// transaction query's column order.
    /// </summary>
    private void LoadTransactions(string name)
    {
        _transactions.Clear();
        using ViewReadQuery cmd = ViewReadQueryService.CreateContactCenterTransactions(_vendorCenter);
        cmd.Parameters.AddWithValue("$n", name);
        using ViewReadReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            _transactions.Add(new CenterTransactionRow
            {
                Id = r.GetString(0),
                Type = r.GetString(1),
                Number = r.GetString(2),
                Date = r.GetString(3),
                Job = r.GetString(4),
                Amount = r.GetDouble(5),
                Balance = r.GetDouble(6),
                Status = r.GetString(7)
            });
        }
    }


    /// <summary>
    /// The vendor flag picks the query variant, which for vendors backs the "JOBS USED ON" tab.
    /// </summary>
    private void LoadJobs(string name)
    {
        _jobs.Clear();
        using ViewReadQuery cmd = ViewReadQueryService.CreateContactCenterJobs(_vendorCenter);
        cmd.Parameters.AddWithValue("$n", name);
        using ViewReadReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            _jobs.Add(new CenterJobRow
            {
                JobNo = r.GetString(0),
                Date = r.GetString(1),
                Status = r.GetString(2),
                Description = r.GetString(3)
            });
        }
    }


    /// <summary>
    /// Uses a fixed named query with no vendor variant; callers reach it only in customer mode.
    /// </summary>
    private void LoadEstimates(string name)
    {
        _estimates.Clear();
        using ViewReadQuery cmd = ViewReadQueryService.Create("ContactCenterView.xaml.Q01");
        cmd.Parameters.AddWithValue("$n", name);
        using ViewReadReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            _estimates.Add(new CenterEstimateRow
            {
                Id = r.GetString(0),
                Type = r.GetString(1),
                Number = r.GetString(2),
                Date = r.GetString(3),
                Project = r.GetString(4),
                Amount = r.GetDouble(5),
                Status = r.GetString(6)
            });
        }
    }


    /// <summary>
    /// A true dialog result reloads the list with the saved id. If that id does not match the
    /// current search, LoadContacts falls back to the previous selection or the first row.
    /// </summary>
    private void NewContact_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code(_vendorCenter ? "AP" : "AR", "Create"), _vendorCenter ? "create a vendor" : "create a customer")) { return; }
        var w = new ContactEditorWindow(_vendorCenter ? "Vendor" : "Customer", null, _vendorCenter ? "AP" : "AR")
        { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() == true)
        {
            LoadContacts(SearchBox.Text, w.SavedContactId);
        }
    }


    private void EditContact_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code(_vendorCenter ? "AP" : "AR", "Edit"), _vendorCenter ? "edit a vendor" : "edit a customer")) { return; }
        // Editing passes the selected Id where creating passes null.
        if (Selected is null) { return; }
        var w = new ContactEditorWindow(_vendorCenter ? "Vendor" : "Customer", Selected.Id, _vendorCenter ? "AP" : "AR")
        { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() == true)
        {
            LoadContacts(SearchBox.Text, w.SavedContactId);
        }
    }


    /// <summary>
    /// Opens the button's context menu anchored to the button, so a left click shows the New
    /// Invoice, Quote, Payment, Bill or Pay Bills menu; the items were already shown or hidden by
    /// mode in ConfigureMode.
    /// </summary>
    private void NewTransaction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is not null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }


    private void NewInvoice_Click(object sender, RoutedEventArgs e)
    {
        // Pre-fills the editor with the selected customer's name. On OK the history and balances
        // reload through RefreshSelected.
        if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Create"), "create an invoice")) { return; }
        if (Selected is null) { return; }
        if (new InvoiceEditorWindow("Invoice", initialCustomer: Selected.Name) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
        { RefreshSelected(); }
    }


    private void NewQuote_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Create"), "create a quote")) { return; }
        if (Selected is null) { return; }
        if (new InvoiceEditorWindow("Quote", initialCustomer: Selected.Name) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
        { RefreshSelected(); }
    }


    private void ReceivePayment_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("AR", "Post"), "receive a customer payment")) { return; }
        if (Selected is null) { return; }
        // The payment window is opened with the customer name, which matches how history is keyed.
        if (new ReceivePaymentWindow(Selected.Name) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
        { RefreshSelected(); }
    }


    private void EnterBill_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("AP", "Create"), "enter a vendor bill")) { return; }
        if (Selected is null) { return; }
        if (new VendorBillEditorWindow(initialVendor: Selected.Name) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
        { RefreshSelected(); }
    }


    private void PayBills_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("AP", "Post"), "pay vendor bills")) { return; }
        if (Selected is null) { return; }
        if (new PayVendorBillsWindow(Selected.Name) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
        { RefreshSelected(); }
    }


    /// <summary>
    /// Only invoices and quotes in customer mode, and bills in vendor mode, open an editor;
    /// double-clicking any other type does nothing.
    /// </summary>
    private void TransactionGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TransactionGrid.SelectedItem is not CenterTransactionRow row) { return; }
        if (!_vendorCenter && row.Type is "Invoice" or "Quote")
        {
            if (new InvoiceEditorWindow(row.Type, documentId: row.Id) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            { RefreshSelected(); }
        }
        else if (_vendorCenter && row.Type == "Bill")
        {
            if (new VendorBillEditorWindow(billId: row.Id) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            { RefreshSelected(); }
        }
    }

    /// <summary>
    /// Reloads history first, then the contact list so the Balance column reflects the new
    /// document. Passing selected.Id keeps the same contact selected after the list is rebuilt.
    /// </summary>
    private void RefreshSelected()
    {
        CenterContactRow? selected = Selected;
        if (selected is not null)
        {
            LoadTransactions(selected.Name);
            // Here jobs depend only on navigation permission, without the business-profile check.
            if (PermissionService.CanNavigate("Jobs")) { LoadJobs(selected.Name); if (!_vendorCenter) { LoadEstimates(selected.Name); } }
            LoadContacts(SearchBox.Text, selected.Id);
        }
    }


    /// <summary>
    /// Row types are bound by the XAML grids and list. The string properties default to "" so blank
    /// columns show as empty.
    /// </summary>
    public sealed class CenterContactRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Contact { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Terms { get; set; } = "";
        public string Address { get; set; } = "";
        public string City { get; set; } = "";
        public string State { get; set; } = "";
        public string Zip { get; set; } = "";
        public double Balance { get; set; }
        /// <summary>
        /// C2 formats as currency with two decimals in the current culture.
        /// </summary>
        public string BalanceDisplay => Balance.ToString("C2");
    }


    public sealed class CenterTransactionRow
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public string Number { get; set; } = "";
        public string Date { get; set; } = "";
        public string Job { get; set; } = "";
        public double Amount { get; set; }
        public double Balance { get; set; }
        public string Status { get; set; } = "";
        public string AmountDisplay => Amount.ToString("C2");
        /// <summary>
        /// Values at or below .004 show blank, which hides zero, tiny rounding leftovers and
        /// negative balances. For example, 0.003 shows nothing and 0.005 shows the currency form of
        /// 0.01.
        /// </summary>
        public string BalanceDisplay => Balance > .004 ? Balance.ToString("C2") : "";
    }


    /// <summary>
    /// Holds the four job columns in the query's order: number, date, status and description.
    /// </summary>
    public sealed class CenterJobRow
    {
        public string JobNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string Description { get; set; } = "";
    }


    /// <summary>
    /// Estimate rows carry Project where transactions carry Job, and they have no balance column.
    /// </summary>
    public sealed class CenterEstimateRow
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public string Number { get; set; } = "";
        public string Date { get; set; } = "";
        public string Project { get; set; } = "";
        public double Amount { get; set; }
        public string Status { get; set; } = "";
        public string AmountDisplay => Amount.ToString("C2");
    }
}
