/*
 * Drives a WPF editor for trucking loads: a list of saved loads beside a form holding route,
 * equipment, driver, pricing, and cost and charge grids, with a live profit preview. Data comes in
 * through TruckingCarrierService.GetLoad into the controls and the two observable collections, and
 * goes back out through ReadModel and SaveLoad. The _loading flag and the _id field are shared by
 * nearly every method. _loading mutes the change handlers while the code fills controls itself,
 * and an empty _id means an unsaved new load. Each save or document change ends with Load(_id), so
 * the form always shows what was stored.
 */
using IxvoLor.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class TruckingLoadsView : UserControl
{
    /// <summary>
    /// Working copies of the grid rows, handed whole to SaveLoad and summed by UpdatePreview; the
    /// grids bind to these same instances, so clearing and refilling them updates the grids in
    /// place.
    /// </summary>
    private readonly ObservableCollection<TruckingCostRow> _costs = [];
    private readonly ObservableCollection<TruckingChargeRow> _charges = [];
    /// <summary>
    /// True while code fills controls; selection, focus and pricing handlers return early so
    /// programmatic changes don't reload, prompt or recompute half-filled data.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Id of the load in the form; empty means the form holds a new load that has never been saved.
    /// </summary>
    private string _id = "";

    public TruckingLoadsView()
    {
        InitializeComponent();
        CostsGrid.ItemsSource = _costs;
        ChargesGrid.ItemsSource = _charges;
        // Status choices join user-settable statuses with system-controlled ones, so a load in a
        // system status still shows its value after Load.
        PricingMethodBox.ItemsSource = TruckingCarrierService.PricingMethods;
        StatusBox.ItemsSource = TruckingCarrierService.OperationalStatuses
            .Concat(TruckingCarrierService.SystemControlledStatuses)
            .ToList();
        // Reference data must be bound before NewLoad and LoadList, which set selections against
        // these item sources; LoadList then replaces the blank form with the first listed load
        // when the list isn't empty.
        LoadReferenceData();
        NewLoad();
        LoadList();
    }

    private void LoadReferenceData()
    {
        LoadCustomerChoices();
        LoadExpectedVendorChoices();
        LoadDriverReferenceData();
        ChargeRevenueGlColumn.ItemsSource = SalesRevenueAccountService.ActiveRevenueAccounts();
        var equipment = TruckingCarrierService.Equipment(true);
        // One equipment query is split by type, so tractor and trailer boxes each list only
        // matching units.
        TractorBox.ItemsSource = equipment.Where(x => x.EquipmentType == "Tractor").ToList();
        TrailerBox.ItemsSource = equipment.Where(x => x.EquipmentType == "Trailer").ToList();
    }

    private void QuickAddCustomer_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        // The dialog gets the typed text as a starting value and returns the customer name to use,
        // or blank when cancelled.
        var created = CustomerOnboardingDialog.Resolve(owner, CustomerBox.Text.Trim());
        if (string.IsNullOrWhiteSpace(created)) return;
        // Reload first, because LoadCustomerChoices puts back the old typed text; the created name
        // must be set after it.
        LoadCustomerChoices();
        CustomerBox.Text = created;
    }

    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Skipped while loading so filling the form with a stored customer never opens the
        // onboarding dialog.
        if (_loading) return;
        var typed = CustomerBox.Text.Trim();
        // Only a non-blank name that isn't an existing customer starts onboarding when focus
        // leaves the box.
        if (string.IsNullOrWhiteSpace(typed) || EstimateWorkflowService.CustomerExists(typed)) return;
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        var created = CustomerOnboardingDialog.Resolve(owner, typed);
        if (string.IsNullOrWhiteSpace(created)) return;
        LoadCustomerChoices();
        CustomerBox.Text = created;
    }

    private void QuickAddVendor_Click(object sender, RoutedEventArgs e)
    {
        // The permission check comes first; if it is denied the editor never opens and the vendor
        // list is left unchanged.
        if (!PermissionUiGuard.Allow(PermissionService.Code("AP", "Create"), "quick-add a Vendor")) return;
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        var dialog = new ContactEditorWindow("Vendor", null, "AP", "") { Owner = owner };
        if (dialog.ShowDialog() != true) return;
        // Only the vendor choices for the cost grid are reloaded; the new vendor is not selected
        // in any row.
        LoadExpectedVendorChoices();
    }

    private void LoadCustomerChoices()
    {
        // Clearing Items can reset the editable box's text, so the typed value is saved here and
        // put back after the reload.
        var typed = CustomerBox.Text;
        CustomerBox.Items.Clear();
        using var query = ViewReadQueryService.Create("TruckingLoadsView.xaml.Q01");
        using var reader = query.ExecuteReader();
        while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
        CustomerBox.Text = typed;
    }

    private void LoadExpectedVendorChoices()
    {
        CostVendorColumn.ItemsSource = TruckingCarrierService.ExpectedCostVendors();
    }

    private void LoadDriverReferenceData()
    {
        // Drivers are listed as of the pickup date, or today if no date is picked. Without
        // employee-view permission the list stays empty, and ReadModel keeps the stored driver id.
        if (PermissionService.HasPermission(PermissionService.Code("Employees", "View"), null))
        {
            DriverBox.ItemsSource = TruckingCarrierService.Drivers(PickupDateBox.SelectedDate ?? DateTime.Today);
            DriverBox.IsTextSearchEnabled = true;
            DriverBox.ToolTip = "Select an active, qualified Trucking Driver Profile. Typed names cannot create a new assignment.";
        }
        else
        {
            DriverBox.ItemsSource = null;
            DriverBox.IsTextSearchEnabled = false;
            DriverBox.ToolTip =
                "Employee directory lookup requires Employee Center — Basic Profile View permission. " +
                "Existing Load driver names remain visible as operational data.";
        }
    }

    private void LoadList()
    {
        // The list is rebuilt on each call, so selection is restored by id rather than by object.
        var rows = TruckingCarrierService.ListLoads();
        LoadsGrid.ItemsSource = rows;
        // A saved load reselects itself. A new form selects the first row instead. When _id isn't
        // found, nothing is selected.
        var select = !string.IsNullOrWhiteSpace(_id)
            ? rows.FirstOrDefault(x => x.Id == _id)
            : rows.FirstOrDefault();
        if (select != null)
        {
            // Selection is set with _loading raised so LoadsGrid_SelectionChanged does not run;
            // Load is then called once, directly.
            _loading = true;
            LoadsGrid.SelectedItem = select;
            LoadsGrid.ScrollIntoView(select);
            _loading = false;
            Load(select.Id);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadReferenceData();
        LoadList();
        // If _id no longer appears in the list, LoadList loads nothing, so this call still
        // refreshes the form from storage.
        if (!string.IsNullOrWhiteSpace(_id)) Load(_id);
    }

    private void New_Click(object sender, RoutedEventArgs e) => NewLoad();

    private void AssetProfitability_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Null means no preferred asset; only a saved load with a tractor asset id passes one
            // to the profitability window.
            IEnumerable<string>? preferred = null;
            if (!string.IsNullOrWhiteSpace(_id))
            {
                var load = TruckingCarrierService.GetLoad(_id);
                if (load != null && !string.IsNullOrWhiteSpace(load.TractorAssetId))
                    preferred = [load.TractorAssetId];
            }
            new AssetProfitabilityWindow(preferred) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Asset Profitability", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void NewLoad()
    {
        // _loading stays up until every control is reset, so the text and selection handlers don't
        // run UpdatePreview against a half-cleared form.
        _loading = true;
        _id = "";
        // The null check guards calls made before the grid field is set.
        if (LoadsGrid != null) LoadsGrid.SelectedItem = null;
        LoadNoBox.Text = "(assigned on save)";
        JobNoBox.Text = "(assigned on save)";
        // The chained assignment gives every one of these text boxes the same empty string.
        CustomerBox.Text = CustomerPoBox.Text = RateConfirmationBox.Text = PickupBox.Text = DeliveryBox.Text = CommodityBox.Text = NotesBox.Text = TractorBox.Text = TrailerBox.Text = "";
        DriverBox.SelectedItem = null;
        DriverBox.Text = "";
        PickupDateBox.SelectedDate = DateTime.Today;
        DeliveryDateBox.SelectedDate = DateTime.Today;
        PickupTimeBox.Text = "08:00";
        DeliveryTimeBox.Text = "17:00";
        LoadedMilesBox.Text = DeadheadMilesBox.Text = WeightBox.Text = WidthBox.Text = HeightBox.Text = LengthBox.Text = FlatPriceBox.Text = RatePerMileBox.Text = MarkupBox.Text = TargetMarginBox.Text = "0";
        StatusBox.SelectedItem = "Quoted";
        StatusBox.IsEnabled = true;
        StatusBox.ToolTip = "Operational status is user-controlled until billing begins. Invoice Draft, Invoiced, and Closed are controlled by IxvoLor.";
        BillToTypeBox.SelectedIndex = 0;
        PricingMethodBox.SelectedIndex = 0;
        RateConfirmationReceivedBox.IsChecked = BolReceivedBox.IsChecked = PodReceivedBox.IsChecked = false;
        _costs.Clear();
        // Default categories get SortOrder 10, 20, 30 and so on, because the counter is
        // pre-incremented before multiplying.
        var sort = 0;
        foreach (var category in TruckingCarrierService.DefaultCostCategories)
            _costs.Add(new TruckingCostRow { SortOrder = ++sort * 10, Category = category });
        _charges.Clear();
        // A new load has no invoice, so billing fields always start unlocked.
        ApplyBillingLock(false);
        _loading = false;
        // Both calls run after _loading is cleared, because UpdatePreview returns early while it
        // is set.
        RefreshDocumentEvidence();
        UpdatePreview();
    }

    private void LoadsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when LoadList or NewLoad changes the selection in code; only a user pick loads a
        // row here.
        if (_loading) return;
        if (LoadsGrid.SelectedItem is TruckingLoadListRow row)
        {
            try { Load(row.Id); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Trucking Load", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    private void Load(string id)
    {
        var l = TruckingCarrierService.GetLoad(id);
        // An id that no longer exists leaves the form and _id untouched.
        if (l == null) return;
        _loading = true;
        _id = id;
        LoadNoBox.Text = l.LoadNo;
        JobNoBox.Text = l.JobNo;
        CustomerBox.Text = l.Customer;
        StatusBox.SelectedItem = l.Status;
        // Statuses in the system-controlled list disable the box, compared case-insensitively, so
        // a financial status can't be edited by hand.
        StatusBox.IsEnabled = !TruckingCarrierService.SystemControlledStatuses.Any(x =>
            string.Equals(x, l.Status, StringComparison.OrdinalIgnoreCase));
        StatusBox.ToolTip = StatusBox.IsEnabled
            ? "Operational status is user-controlled until billing begins. Invoice Draft, Invoiced, and Closed are controlled by IxvoLor."
            : "This financial status is controlled automatically by IxvoLor.";
        SelectCombo(BillToTypeBox, l.BillToType);
        CustomerPoBox.Text = l.CustomerPO;
        RateConfirmationBox.Text = l.RateConfirmation;
        PickupBox.Text = l.Pickup;
        DeliveryBox.Text = l.Delivery;
        PickupDateBox.SelectedDate = l.PickupAt.Date;
        DeliveryDateBox.SelectedDate = l.DeliveryAt.Date;
        PickupTimeBox.Text = l.PickupAt.ToString("HH:mm");
        DeliveryTimeBox.Text = l.DeliveryAt.ToString("HH:mm");
        CommodityBox.Text = l.Commodity;
        WeightBox.Text = N(l.WeightLbs); WidthBox.Text = N(l.WidthFt); HeightBox.Text = N(l.HeightFt); LengthBox.Text = N(l.LengthFt);
        DriverBox.Text = l.DriverName;
        // A blank equipment id clears the selection, and the stored unit text is then shown as
        // typed text.
        TractorBox.SelectedValue = string.IsNullOrWhiteSpace(l.TractorEquipmentId) ? null : l.TractorEquipmentId;
        TractorBox.Text = l.TractorUnit;
        TrailerBox.SelectedValue = string.IsNullOrWhiteSpace(l.TrailerEquipmentId) ? null : l.TrailerEquipmentId;
        TrailerBox.Text = l.TrailerUnit;
        LoadedMilesBox.Text = N(l.LoadedMiles);
        DeadheadMilesBox.Text = N(l.DeadheadMiles);
        PricingMethodBox.SelectedItem = l.PricingMethod;
        RatePerMileBox.Text = N(l.RatePerMile);
        FlatPriceBox.Text = N(l.FlatPrice);
        MarkupBox.Text = N(l.MarkupPercent);
        TargetMarginBox.Text = N(l.TargetMarginPercent);
        RateConfirmationReceivedBox.IsChecked = l.RateConfirmationReceived;
        BolReceivedBox.IsChecked = l.BolReceived;
        // These stored flags are overwritten by RefreshDocumentEvidence below, so for a saved load
        // the checkboxes reflect the attached documents.
        PodReceivedBox.IsChecked = l.PodReceived;
        NotesBox.Text = l.Notes;
        _costs.Clear();
        foreach (var c in TruckingCarrierService.Costs(id))
            _costs.Add(c);
        _charges.Clear();
        foreach (var c in TruckingCarrierService.Charges(id))
            _charges.Add(c);
        // Any linked invoice id, draft or posted, locks pricing and both grids.
        ApplyBillingLock(!string.IsNullOrWhiteSpace(l.InvoiceId));
        _loading = false;
        RefreshDocumentEvidence();
        UpdatePreview();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var model = ReadModel();
            // SaveLoad returns the id, which is new for a first save. LoadList and Load then use
            // it, so the assigned load and job numbers appear before the message reads them.
            _id = TruckingCarrierService.SaveLoad(model, _costs, _charges);
            LoadList();
            Load(_id);
            MessageBox.Show("Load " + LoadNoBox.Text + " saved. Linked Job " + JobNoBox.Text + " keeps billing and actual cost accounting tied to the load.", "IxvoLor Trucking");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Trucking Load", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private TruckingLoadModel ReadModel()
    {
        // The stored record supplies values the form can't change (numbers, invoice id) and
        // fallback ids when no item is selected.
        var existing = string.IsNullOrWhiteSpace(_id) ? null : TruckingCarrierService.GetLoad(_id);
        var driver = DriverBox.SelectedItem as TruckingChoice;
        var tractor = TractorBox.SelectedItem as TruckingEquipmentRow;
        var trailer = TrailerBox.SelectedItem as TruckingEquipmentRow;
        // Text fields are trimmed and numeric ones go through D, so bad numbers become 0 rather
        // than failing the save.
        return new TruckingLoadModel
        {
            Id = _id,
            LoadNo = existing?.LoadNo ?? "",
            JobNo = existing?.JobNo ?? "",
            Customer = CustomerBox.Text.Trim(),
            BillToType = Combo(BillToTypeBox, "Direct Shipper"),
            CustomerPO = CustomerPoBox.Text.Trim(),
            RateConfirmation = RateConfirmationBox.Text.Trim(),
            Pickup = PickupBox.Text.Trim(),
            Delivery = DeliveryBox.Text.Trim(),
            PickupAt = DateTimeValue(PickupDateBox.SelectedDate, PickupTimeBox.Text),
            DeliveryAt = DateTimeValue(DeliveryDateBox.SelectedDate, DeliveryTimeBox.Text),
            Commodity = CommodityBox.Text.Trim(),
            WeightLbs = D(WeightBox.Text),
            WidthFt = D(WidthBox.Text),
            HeightFt = D(HeightBox.Text),
            LengthFt = D(LengthBox.Text),
            DriverEmployeeId = driver?.Id ?? existing?.DriverEmployeeId ?? "",
            DriverName = (driver?.Label ?? DriverBox.Text).Split(" — ")[0].Trim(),
            TractorEquipmentId = tractor?.Id ?? existing?.TractorEquipmentId ?? "",
            TrailerEquipmentId = trailer?.Id ?? existing?.TrailerEquipmentId ?? "",
            TractorAssetId = tractor?.AssetId ?? existing?.TractorAssetId ?? "",
            TrailerAssetId = trailer?.AssetId ?? existing?.TrailerAssetId ?? "",
            TractorUnit = tractor?.UnitNo ?? TractorBox.Text.Trim(),
            TrailerUnit = trailer?.UnitNo ?? TrailerBox.Text.Trim(),
            LoadedMiles = D(LoadedMilesBox.Text),
            DeadheadMiles = D(DeadheadMilesBox.Text),
            PricingMethod = PricingMethodBox.SelectedItem?.ToString() ?? "Flat / All-In",
            RatePerMile = D(RatePerMileBox.Text),
            FlatPrice = D(FlatPriceBox.Text),
            MarkupPercent = D(MarkupBox.Text),
            TargetMarginPercent = D(TargetMarginBox.Text),
            Status = Combo(StatusBox, "Quoted"),
            RateConfirmationReceived = RateConfirmationReceivedBox.IsChecked == true,
            BolReceived = BolReceivedBox.IsChecked == true,
            PodReceived = PodReceivedBox.IsChecked == true,
            InvoiceId = existing?.InvoiceId ?? "",
            Notes = NotesBox.Text.Trim()
        };
    }

    private void RefreshDocumentEvidence()
    {
        // An unsaved load can't have documents, so all three checks clear and tooltips are left as
        // they were.
        if (string.IsNullOrWhiteSpace(_id))
        {
            RateConfirmationReceivedBox.IsChecked = BolReceivedBox.IsChecked = PodReceivedBox.IsChecked = false;
            return;
        }
        var docs = TruckingDocumentService.List(_id);
        // A checkbox is set if any document of that type is valid, while its tooltip describes
        // only the first record of that type.
        RateConfirmationReceivedBox.IsChecked = docs.Any(x => x.DocumentType == "Rate Confirmation" && x.IsValid);
        BolReceivedBox.IsChecked = docs.Any(x => x.DocumentType == "BOL" && x.IsValid);
        PodReceivedBox.IsChecked = docs.Any(x => x.DocumentType == "POD" && x.IsValid);
        RateConfirmationReceivedBox.ToolTip = EvidenceTip(docs, "Rate Confirmation");
        BolReceivedBox.ToolTip = EvidenceTip(docs, "BOL");
        PodReceivedBox.ToolTip = EvidenceTip(docs, "POD");
    }

    private static string EvidenceTip(IReadOnlyList<TruckingLoadDocumentRow> docs, string type)
    {
        var doc = docs.FirstOrDefault(x => x.DocumentType == type);
        // Three outcomes: no record, a verified file with its hash, or a record whose retained
        // file no longer matches.
        if (doc == null) return "No retained document attached.";
        return doc.IsValid
            ? "Verified: " + doc.OriginalName + "\nSHA-256: " + doc.Sha256
            : "Evidence record exists but the retained file is missing or altered: " + doc.OriginalName;
    }

    private void AttachDocument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Documents are filed under the load id, so a new load must be saved first.
            if (string.IsNullOrWhiteSpace(_id))
            {
                MessageBox.Show("Save the Load before attaching billing evidence.", "Trucking Documents");
                return;
            }
            // Each attach, open and remove button carries its document type in Tag; a missing Tag
            // gives an empty type.
            var type = (sender as FrameworkElement)?.Tag?.ToString() ?? "";
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Attach " + type,
                Filter = "Documents|*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.doc;*.docx;*.txt|All files|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            TruckingDocumentService.Attach(_id, type, dialog.FileName);
            // The full reload reruns RefreshDocumentEvidence and the preview, so the checkboxes
            // and readiness text pick up the new file.
            Load(_id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Trucking Documents", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenDocument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_id)) return;
            var type = (sender as FrameworkElement)?.Tag?.ToString() ?? "";
            var path = TruckingDocumentService.OpenPath(_id, type);
            // The shell opens the file with the program registered for its extension; errors from
            // a missing path land in the catch below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Trucking Documents", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoveDocument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_id)) return;
            var type = (sender as FrameworkElement)?.Tag?.ToString() ?? "";
            // Anything but Yes returns and keeps the document.
            if (MessageBox.Show("Remove the retained " + type + " from this Load?", "Trucking Documents", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            TruckingDocumentService.Remove(_id, type);
            Load(_id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Trucking Documents", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddCost_Click(object sender, RoutedEventArgs e)
    {
        // The sort order comes from the row count, not the largest existing SortOrder: with three
        // rows the new one gets 40.
        _costs.Add(new TruckingCostRow { Category = "Other Direct Load Cost", SortOrder = (_costs.Count + 1) * 10 });
        UpdatePreview();
    }

    private void RemoveCost_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected, but the preview still recomputes.
        if (CostsGrid.SelectedItem is TruckingCostRow c) _costs.Remove(c);
        UpdatePreview();
    }

    private void AddCharge_Click(object sender, RoutedEventArgs e)
    {
        _charges.Add(new TruckingChargeRow
        {
            ChargeType = "Other Accessorial",
            Description = "Other customer charge",
            Quantity = 1,
            Unit = "Each",
            RevenueGL = "",
            SortOrder = (_charges.Count + 1) * 10
        });
        UpdatePreview();
    }

    private void RemoveCharge_Click(object sender, RoutedEventArgs e)
    {
        if (ChargesGrid.SelectedItem is TruckingChargeRow c) _charges.Remove(c);
        UpdatePreview();
    }

    private void ActualCost_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_id))
        {
            MessageBox.Show("Save the load first so the actual cost can post to its linked Job.", "IxvoLor Trucking");
            return;
        }
        // The load is assumed to still exist; a deleted load throws here, and this handler has no
        // catch.
        var load = TruckingCarrierService.GetLoad(_id)!;
        new JobExpenseWindow(load.JobNo, load.Customer) { Owner = Window.GetWindow(this) }.ShowDialog();
        // The preview reruns after the dialog closes so actual-cost figures from Profit can
        // include the new expense.
        UpdatePreview();
    }

    private void CreateInvoice_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var model = ReadModel();
            // The form is saved first so the draft is built from current pricing, costs and
            // charges; if either step throws, the reloads below are skipped.
            _id = TruckingCarrierService.SaveLoad(model, _costs, _charges);
            TruckingCarrierService.CreateInvoiceDraft(_id);
            LoadList();
            // Reloading picks up the new invoice id, which turns on the billing lock.
            Load(_id);
            MessageBox.Show("Invoice Draft created in Sales / A/R. IxvoLor has not posted A/R or revenue yet; review and post it through the normal invoice workflow.", "IxvoLor Trucking");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Create Invoice Draft", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void ApplyBillingLock(bool locked)
    {
        // Route, dates, driver and equipment stay editable; only pricing, the grids and loaded
        // miles follow the lock.
        PricingMethodBox.IsEnabled = !locked;
        FlatPriceBox.IsEnabled = !locked;
        RatePerMileBox.IsEnabled = !locked;
        MarkupBox.IsEnabled = !locked;
        TargetMarginBox.IsEnabled = !locked;
        CostsGrid.IsReadOnly = locked;
        ChargesGrid.IsReadOnly = locked;
        AddCostButton.IsEnabled = !locked;
        RemoveCostButton.IsEnabled = !locked;
        AddChargeButton.IsEnabled = !locked;
        RemoveChargeButton.IsEnabled = !locked;
        LoadedMilesBox.IsReadOnly = locked;
        BillingLockText.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        BillingLockText.Text = locked
            ? "Customer billing is locked because an Invoice Draft or posted Invoice is linked to this Load. Delete the Draft before repricing, or use the controlled Sales / A/R correction workflow after posting."
            : "";
    }

    private void PricingTextChanged(object sender, TextChangedEventArgs e)
    { if (!_loading) Dispatcher.BeginInvoke(new Action(UpdatePreview)); }

    private void PricingSelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (!_loading) Dispatcher.BeginInvoke(new Action(UpdatePreview)); }

    private void CostGrid_Edit(object sender, DataGridCellEditEndingEventArgs e)
    {
        // The save looks a vendor up by its id first, so a vendor chosen again by name drops the old id.
        if (e.Column == CostVendorColumn && e.Row.Item is TruckingCostRow row) row.VendorContactId = "";
        Dispatcher.BeginInvoke(new Action(UpdatePreview));
    }

    private void ChargeGrid_Edit(object sender, DataGridCellEditEndingEventArgs e)
    { Dispatcher.BeginInvoke(new Action(UpdatePreview)); }

    private void ReadinessChanged(object sender, RoutedEventArgs e)
    { UpdatePreview(); }

    private void UpdatePreview()
    {
        // Returns while the form is being filled, so a half-loaded form isn't priced.
        if (_loading) return;
        try
        {
            var model = ReadModel();
            // Negative estimated costs count as zero. Charge amounts below are summed as they are.
            var cost = _costs.Sum(x => Math.Max(0, x.EstimatedAmount));
            var fees = TruckingCarrierService.CalculateBasePrice(
                model.PricingMethod, cost, model.LoadedMiles, model.RatePerMile,
                model.FlatPrice, model.MarkupPercent, model.TargetMarginPercent);
            var charges = _charges.Sum(x => x.Amount);
            // Quoted revenue is the base price plus charges. Example: base 900 and charges 100
            // give quoted 1000; with cost 800, profit is 200 and margin 20.0%.
            var quoted = fees + charges;
            var profit = quoted - cost;
            // A quoted figure within half a cent of zero gives a 0% margin instead of dividing by
            // it.
            var margin = Math.Abs(quoted) < .005 ? 0 : (profit / quoted) * 100;
            EstimatedCostText.Text = PEstCost.Text = cost.ToString("C2");
            QuotedRevenueText.Text = PQuoted.Text = quoted.ToString("C2");
            ProjectedProfitText.Text = PProjProfit.Text = profit.ToString("C2");
            ProjectedMarginText.Text = PProjMargin.Text = $"{margin:0.0}%";
            // Readiness and actual figures need a stored load, so a new form shows fixed
            // placeholder text and zeros.
            BillingReadinessText.Text = string.IsNullOrWhiteSpace(_id)
                ? "Save the load, then attach billing evidence."
                : TruckingCarrierService.BillingReadinessText(_id);
            if (!string.IsNullOrWhiteSpace(_id))
            {
                var actual = TruckingCarrierService.Profit(_id);
                PActualRevenue.Text = actual.ActualRevenue.ToString("C2");
                PActualCost.Text = actual.ActualDirectCost.ToString("C2");
                PActualProfit.Text = actual.ActualProfit.ToString("C2");
                PActualMargin.Text = $"{actual.ActualMargin:0.0}%";
                PRevenueMile.Text = actual.RevenuePerLoadedMile.ToString("C2");
                PProfitMile.Text = actual.ProfitPerTotalMile.ToString("C2");
            }
            else
            {
                PActualRevenue.Text = PActualCost.Text = PActualProfit.Text = PRevenueMile.Text = PProfitMile.Text = "$0.00";
                PActualMargin.Text = "0.0%";
            }
        }
        catch { }
    }

    private static string Combo(ComboBox box, string fallback)
    {
        // A ComboBoxItem yields its Content, and a bound item yields its ToString. Failing both,
        // the editable text is used, then the fallback.
        var value = (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.SelectedItem?.ToString();
        return !string.IsNullOrWhiteSpace(value) ? value : !string.IsNullOrWhiteSpace(box.Text) ? box.Text : fallback;
    }

    private static void SelectCombo(ComboBox box, string text)
    {
        // Matches item content case-insensitively; only ComboBoxItem entries are checked.
        foreach (var item in box.Items.OfType<ComboBoxItem>())
            if (string.Equals(item.Content?.ToString(), text, StringComparison.OrdinalIgnoreCase)) { box.SelectedItem = item; return; }
        // With no match the raw stored value still shows as the box's text, and Combo reads it
        // back on save.
        box.Text = text;
    }

    /// <summary>
    /// NumberStyles.Any accepts currency symbols, group separators and parentheses in the current
    /// culture; for example, "$1,250.50" in a US culture parses to 1250.5. Anything unparseable
    /// becomes 0.
    /// </summary>
    private static double D(string text) => double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var v) ? v : 0;
    /// <summary>
    /// At most two decimals, with trailing zeros dropped: 12.50 shows as "12.5" and 3.0 as "3".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    private static DateTime DateTimeValue(DateTime? date, string time)
    {
        var d = (date ?? DateTime.Today).Date;
        // "08:00" gives the date plus eight hours; unparseable time gives midnight on that date.
        return TimeSpan.TryParse(time, out var t) ? d + t : d;
    }

    private void DriverProfiles_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var editor = new TruckingDriverProfilesWindow { Owner = Window.GetWindow(this) };
            editor.ShowDialog();
            // Profiles may have changed in the dialog, so the driver list is rebuilt for the
            // current pickup date.
            LoadDriverReferenceData();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Driver Profiles", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
