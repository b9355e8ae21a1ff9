/*
 * Runs a WPF window for building a construction estimate as line rows grouped by area or room, and
 * for turning it into a saved estimate, a quote, a job, a schedule-of-values import, a printout or
 * an invoice draft. Every line sits in one ObservableCollection, and the grid shows a filtered
 * default view that keeps only the rows of the area picked in AreaBox. Recalculate refreshes each
 * row's math and the window totals after every change. The template pickers cascade from category
 * to work type to assembly to item, and each step is queued through the dispatcher.
 * _loadingEstimate mutes the dirty flag while code sets state, and _dirty drives the save prompt
 * before a reset or close. The conversion actions first validate through ValidSelectedLines and,
 * in most paths, save the estimate before they hand off to other windows and services.
 */
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ConstructionEstimatorWindow : Window
{
    /// <summary>
    /// Holds every line of every area. The grid binds to _lineView, a filtered view of this list,
    /// and never to the list itself.
    /// </summary>
    private readonly ObservableCollection<ConstructionEstimateLineRow> _lines = new();
    /// <summary>
    /// Area names shown in AreaBox. The constructor and RefreshAreas always put "General" first,
    /// then the saved catalog rooms.
    /// </summary>
    private readonly ObservableCollection<string> _areas = new();
    /// <summary>
    /// Job choices read by LoadJobs. They fill the SOV job picker and are searched by job number to
    /// reselect the linked job.
    /// </summary>
    private readonly List<ConstructionJobChoice> _jobs = new();
    /// <summary>
    /// Summaries from ConstructionEstimateService.List that fill the saved-estimate picker.
    /// </summary>
    private readonly List<ConstructionEstimateSummary> _savedEstimates = new();
    private ICollectionView? _lineView;
    /// <summary>
    /// Job number of the last accepted SOV import while this window is open. It is used only to
    /// warn before a repeat import and is cleared when a new estimate is started.
    /// </summary>
    private string _lastSovImportedJob = "";
    /// <summary>
    /// Stays empty until the first save, when ConstructionEstimateService.Save returns the id kept
    /// here. While it is empty, the quote and job actions treat the estimate as not yet saved.
    /// </summary>
    private string _estimateId = "";
    /// <summary>
    /// May be empty for a new estimate. In that case the next suggested number from
    /// EstimateWorkflowService is used wherever a number is needed.
    /// </summary>
    private string _estimateNo = "";
    /// <summary>
    /// Set by job conversion, quote creation, SOV import or a loaded document. It is shown by
    /// UpdateLinkText and blocks a second job for the same estimate.
    /// </summary>
    private string _linkedJobNo = "";
    /// <summary>
    /// Quote number linked to this estimate. When the estimate is locked, a non-empty value stops
    /// CreateQuote_Click from making a second quote.
    /// </summary>
    private string _linkedQuoteNo = "";
    /// <summary>
    /// Only the date part is kept. The constructor and NewEstimate_Click both strip the time before
    /// storing it.
    /// </summary>
    private DateTime _estimateDate = DateTime.Today;
    /// <summary>
    /// True while code is setting state. MarkDirty ignores changes during that time, RefreshItems
    /// keeps its status message quiet, and Window_Closing skips its prompt.
    /// </summary>
    private bool _loadingEstimate;
    /// <summary>
    /// Set by MarkDirty after user edits. It is cleared after a save, a load, a new estimate or a
    /// conversion, and it is read by ConfirmSaveBeforeReset and by the lock checks in
    /// CreateJob_Click and CreateQuote_Click.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Stops CustomerBox_LostFocus from queueing a second onboarding prompt while one is pending or
    /// open.
    /// </summary>
    private bool _resolvingCustomer;
    /// <summary>
    /// True only while CreateQuoteAndJob_Click runs. It makes CreateQuote_Click ask the quote
    /// editor to create a job as well and move the status to "Converted to Job".
    /// </summary>
    private bool _createQuoteAndJob;

    public ConstructionEstimatorWindow(
        string customer = "",
        string project = "",
        string estimateNo = "",
        DateTime? estimateDate = null)
    {
        // The permission check runs before any control is built or any data is read.
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "edit construction estimates", null);
        InitializeComponent();
        // The loading flag stays set for the whole setup, so the initial control values do not
        // mark the estimate dirty. The change handlers that call MarkDirty are attached only after
        // the flag is cleared, further down.
        _loadingEstimate = true;
        _areas.Add("General");
        foreach (var savedRoom in ConstructionAreaCatalogService.List())
            _areas.Add(savedRoom);
        AreaBox.ItemsSource = _areas;
        AreaBox.SelectedIndex = 0;
        // The filter compares each row's area with CurrentArea, ignoring case. Rows of other areas
        // stay in _lines but are hidden, so the view must be refreshed whenever the chosen area or
        // a row's area changes.
        _lineView = CollectionViewSource.GetDefaultView(_lines);
        _lineView.Filter = item => item is ConstructionEstimateLineRow row
            && row.AreaName.Equals(CurrentArea, StringComparison.OrdinalIgnoreCase);
        LineGrid.ItemsSource = _lineView;
        LoadCustomers();
        CustomerBox.Text = customer ?? "";
        ProjectBox.Text = project ?? "";
        // A passed estimate number is normalized by the workflow service. A missing date falls
        // back to today, and the time part is dropped.
        if (!string.IsNullOrWhiteSpace(estimateNo))
        {
            _estimateNo = EstimateWorkflowService.NormalizeEstimateNumber(estimateNo);
            _estimateDate = (estimateDate ?? DateTime.Today).Date;
            EstimateNoText.Text = _estimateNo;
        }
        LoadJobs();
        LoadSavedEstimates();
        // Preselects this category only if the template service lists it. LoadTemplateSelectors
        // otherwise falls back to the first category.
        LoadTemplateSelectors("Painting & Coatings");
        EstimateStatusBox.SelectedIndex = 0;
        UpdateFutureJobText();
        _loadingEstimate = false;

        ProjectBox.TextChanged += (_, _) => MarkDirty();
        // AddHandler on the routed TextChanged event catches text edits inside the customer box,
        // which may be an editable combo box with its own inner text box.
        CustomerBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => MarkDirty()));
        EstimateStatusBox.SelectionChanged += (_, _) => MarkDirty();
        // CellEditEnding fires before the edited value is committed to the row. Recalculation is
        // therefore queued on the dispatcher, so it reads the committed value.
        LineGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            Recalculate();
            MarkDirty();
        }));
    }

    private void LoadCustomers()
    {
        // Rebuilds the customer list from a named read query. The first column of each result row
        // is read as a string.
        CustomerBox.Items.Clear();
        using var query = ViewReadQueryService.Create("ConstructionEstimatorWindow.xaml.Q01");
        using var reader = query.ExecuteReader();
        while (reader.Read()) CustomerBox.Items.Add(reader.GetString(0));
    }

    private void LoadJobs()
    {
        // Rebuilds the job choices from a named read query. Columns 0, 1 and 2 are read as job
        // number, customer and status.
        _jobs.Clear();
        using var query = ViewReadQueryService.Create("ConstructionEstimatorWindow.xaml.Q02");
        using var reader = query.ExecuteReader();
        while (reader.Read())
            _jobs.Add(new ConstructionJobChoice
            {
                JobNo = reader.GetString(0),
                Customer = reader.GetString(1),
                Status = reader.GetString(2)
            });
        // ItemsSource is set to null first, because assigning the same List instance again would
        // not make the combo box re-read its contents.
        JobBox.ItemsSource = null;
        JobBox.ItemsSource = _jobs;
        // Reselects the linked job by number, ignoring case. If the job is no longer in the list,
        // FirstOrDefault gives null and nothing is selected.
        if (!string.IsNullOrWhiteSpace(_linkedJobNo))
            JobBox.SelectedItem = _jobs.FirstOrDefault(x => x.JobNo.Equals(_linkedJobNo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reloads the saved-estimate summaries. keepId reselects the matching summary, for example the
    /// estimate just saved.
    /// </summary>
    private void LoadSavedEstimates(string keepId = "")
    {
        _savedEstimates.Clear();
        _savedEstimates.AddRange(ConstructionEstimateService.List());
        SavedEstimateBox.ItemsSource = null;
        SavedEstimateBox.ItemsSource = _savedEstimates;
        if (!string.IsNullOrWhiteSpace(keepId))
            SavedEstimateBox.SelectedItem = _savedEstimates.FirstOrDefault(x => x.Id == keepId);
    }

    private void AttachLine(ConstructionEstimateLineRow row)
    {
        // Detaching before attaching keeps a row from holding two subscriptions when it is
        // attached more than once. Each property change then marks dirty and queues at most one
        // refresh.
        row.PropertyChanged -= EstimateLine_PropertyChanged;
        row.PropertyChanged += EstimateLine_PropertyChanged;
    }

    /// <summary>
    /// Any property change on a line marks the estimate dirty. Only changes to totals, inclusion or
    /// area also refresh the filtered view and the area totals, since an area change can move the
    /// row out of the visible area.
    /// </summary>
    private void EstimateLine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkDirty();
        if (e.PropertyName is nameof(ConstructionEstimateLineRow.TotalCost)
            or nameof(ConstructionEstimateLineRow.SellPrice)
            or nameof(ConstructionEstimateLineRow.Included)
            or nameof(ConstructionEstimateLineRow.AreaName))
        {
            // Queued on the dispatcher so the refresh runs after the current change and any grid
            // edit in progress have finished. WPF does not allow a collection view to be refreshed
            // while an item is being edited.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _lineView?.Refresh();
                UpdateAreaTotals();
            }));
        }
    }

    /// <summary>
    /// Uses the selected item, or the typed text when nothing is selected, normalized by the
    /// metadata service. Every area comparison in this window goes through this value.
    /// </summary>
    private string CurrentArea =>
        ConstructionEstimateLineMetadataService.NormalizeArea(AreaBox.SelectedItem?.ToString() ?? AreaBox.Text);

    /// <summary>
    /// Rebuilds the area list from "General", then the saved catalog rooms, then any area used by a
    /// line and not yet listed, skipping duplicates regardless of case. It then selects the
    /// preferred area. For example, a preferred "kitchen" selects a listed "Kitchen", and an
    /// unknown name falls back to the first entry, "General".
    /// </summary>
    private void RefreshAreas(string? preferredArea = null)
    {
        string preferred = ConstructionEstimateLineMetadataService.NormalizeArea(preferredArea);
        var names = new List<string> { "General" };
        foreach (var savedRoom in ConstructionAreaCatalogService.List())
            if (!names.Any(x => x.Equals(savedRoom, StringComparison.OrdinalIgnoreCase)))
                names.Add(savedRoom);
        // Areas that exist only on lines, for example from a loaded estimate whose rooms are not
        // in the catalog, are kept so those lines stay reachable through the area picker.
        foreach (var line in _lines)
        {
            string area = ConstructionEstimateLineMetadataService.NormalizeArea(line.AreaName);
            if (!names.Any(x => x.Equals(area, StringComparison.OrdinalIgnoreCase))) names.Add(area);
        }
        if (names.Count == 0) names.Add("General");
        _areas.Clear();
        foreach (var name in names) _areas.Add(name);
        string selected = _areas.FirstOrDefault(x => x.Equals(preferred, StringComparison.OrdinalIgnoreCase))
            ?? _areas.FirstOrDefault() ?? "General";
        AreaBox.SelectedItem = selected;
        if (AreaBox.SelectedItem is null) AreaBox.Text = selected;
        _lineView?.Refresh();
        UpdateAreaTotals();
    }

    /// <summary>
    /// This handler can run while the XAML is still loading, before LineGrid exists. In that case
    /// it returns without doing anything.
    /// </summary>
    private void AreaBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LineGrid is null) return;
        _lineView?.Refresh();
        UpdateAreaTotals();
    }

    /// <summary>
    /// Prompts for a new area name and validates it through the catalog service. If the name
    /// already exists, regardless of case, that area is selected instead. Otherwise the name is
    /// stored in the catalog before it joins this estimate's list, so a failed save shows a warning
    /// and adds nothing.
    /// </summary>
    private void AddArea_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ReasonPromptWindow(
            "Add Area / Room",
            "Enter the area or room name (for example: Master Bathroom, Guest Bathroom, Kitchen, Exterior).")
        { Owner = this };
        if (dialog.ShowDialog() != true) return;
        string name = ConstructionAreaCatalogService.Validate(dialog.Reason);
        if (_areas.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            AreaBox.SelectedItem = _areas.First(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            StatusText.Text = name + " is already on this estimate.";
            return;
        }
        try { ConstructionAreaCatalogService.Remember(name); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Room", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _areas.Add(name);
        AreaBox.SelectedItem = name;
        MarkDirty();
        StatusText.Text = name + " added. Add work to this area.";
    }

    private void RenameArea_Click(object sender, RoutedEventArgs e)
    {
        string oldName = CurrentArea;
        var dialog = new ReasonPromptWindow("Rename Area / Room", "Rename '" + oldName + "' to:") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        string newName = ConstructionAreaCatalogService.Validate(dialog.Reason);
        // Renaming to the same name in different casing is allowed. Only a clash with another
        // area's name is refused.
        if (!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) && _areas.Any(x => x.Equals(newName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("An area named '" + newName + "' already exists.", "Rename Area", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Moves the lines first. Each AreaName change goes through EstimateLine_PropertyChanged,
        // which marks the estimate dirty and queues a view refresh.
        foreach (var line in _lines.Where(x => x.AreaName.Equals(oldName, StringComparison.OrdinalIgnoreCase)))
            line.AreaName = newName;
        try { ConstructionAreaCatalogService.Remember(newName); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Room", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Replaces the list entry in place, so the renamed area keeps its position in AreaBox.
        int index = _areas.IndexOf(_areas.First(x => x.Equals(oldName, StringComparison.OrdinalIgnoreCase)));
        if (index >= 0) _areas[index] = newName;
        AreaBox.SelectedItem = newName;
        MarkDirty();
        Recalculate();
        StatusText.Text = $"Renamed {oldName} to {newName}.";
    }

    /// <summary>
    /// Copies every line of the current area, included or not, into a newly named area. Each copy
    /// is made by DeepClone with the new name and attached, so later edits to a copy mark the
    /// estimate dirty. An area with no lines is refused before the name prompt appears.
    /// </summary>
    private void DuplicateArea_Click(object sender, RoutedEventArgs e)
    {
        string sourceArea = CurrentArea;
        var source = _lines.Where(x => x.AreaName.Equals(sourceArea, StringComparison.OrdinalIgnoreCase)).ToList();
        if (source.Count == 0)
        {
            MessageBox.Show("Add work to " + sourceArea + " before duplicating the area.", "Duplicate Area", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new ReasonPromptWindow("Duplicate Area / Room", "Enter the new area name for a copy of '" + sourceArea + "'.") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        string newName = ConstructionAreaCatalogService.Validate(dialog.Reason);
        if (_areas.Any(x => x.Equals(newName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("An area named '" + newName + "' already exists.", "Duplicate Area", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        foreach (var line in source)
        {
            var copy = line.DeepClone(newName);
            AttachLine(copy);
            _lines.Add(copy);
        }
        try { ConstructionAreaCatalogService.Remember(newName); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Room", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _areas.Add(newName);
        AreaBox.SelectedItem = newName;
        MarkDirty();
        Recalculate();
        // Pluralizes the count in the message: one line gives "1 work item", three give "3 work
        // items".
        StatusText.Text = $"Copied {source.Count} work item{(source.Count == 1 ? "" : "s")} from {sourceArea} to {newName}.";
    }

    /// <summary>
    /// Shows the count, cost and sell totals of the included lines in the current area, and sizes
    /// the grid to the number of rows in that area. The count covers included lines only, while the
    /// height covers every row.
    /// </summary>
    private void UpdateAreaTotals()
    {
        // Guards against a call while the XAML is still loading, before the totals text exists.
        if (AreaItemsText is null) return;
        string area = CurrentArea;
        var areaLines = _lines.Where(x => x.AreaName.Equals(area, StringComparison.OrdinalIgnoreCase) && x.Included).ToList();
        AreaItemsText.Text = $"{area} — {areaLines.Count} work item{(areaLines.Count == 1 ? "" : "s")}";
        int rowCount = _lines.Count(x => x.AreaName.Equals(area, StringComparison.OrdinalIgnoreCase));
        // Height is 58 plus 34 per row, with the row count held between 1 and 8, then kept within
        // 170 to 350. Zero rows give 92, raised to 170. Five rows give 228. Eight or more rows
        // give 330.
        LineGrid.Height = Math.Min(
            350,
            Math.Max(170, 58 + Math.Max(1, Math.Min(rowCount, 8)) * 34));
        // Area cost is the plain sum of TotalCost. Area sell comes from the quote pricing service,
        // which may differ from a plain sum of SellPrice.
        AreaCostText.Text = areaLines.Sum(x => x.TotalCost).ToString("C2");
        AreaSellText.Text = ConstructionEstimateQuotePricingService.Total(areaLines).ToString("C2");
    }

    /// <summary>
    /// Changes made while _loadingEstimate is set are not counted as user edits.
    /// </summary>
    private void MarkDirty()
    {
        if (!_loadingEstimate) _dirty = true;
    }

    /// <summary>
    /// Builds the links caption from whichever of the quote and job numbers are set. A dash is
    /// shown when neither is set.
    /// </summary>
    private void UpdateLinkText()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_linkedQuoteNo)) parts.Add("Quote " + _linkedQuoteNo);
        if (!string.IsNullOrWhiteSpace(_linkedJobNo)) parts.Add("Job " + _linkedJobNo);
        EstimateLinksText.Text = parts.Count == 0
            ? "Links: —"
            : "Links: " + string.Join("  •  ", parts);
    }

    /// <summary>
    /// Shows the linked job number if there is one. Otherwise it shows the job number the workflow
    /// service would prefer for this estimate's number, or for the next suggested number on a new
    /// estimate. Any exception from the service shows a dash instead.
    /// </summary>
    private void UpdateFutureJobText()
    {
        if (!string.IsNullOrWhiteSpace(_linkedJobNo))
        {
            FutureJobNoText.Text = _linkedJobNo;
            return;
        }
        try
        {
            string estimate = string.IsNullOrWhiteSpace(_estimateNo)
                ? EstimateWorkflowService.SuggestNextEstimateNumber()
                : _estimateNo;
            FutureJobNoText.Text = EstimateWorkflowService.PreferredJobNumber(estimate);
        }
        catch
        {
            FutureJobNoText.Text = "—";
        }
    }

    /// <summary>
    /// Reads the status from the selected ComboBoxItem's content, or from the typed text. "Draft"
    /// is used only when those are null.
    /// </summary>
    private string EstimateStatus
    {
        get
        {
            if (EstimateStatusBox.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? "Draft";
            return EstimateStatusBox.Text ?? "Draft";
        }
    }

    /// <summary>
    /// Selects the item whose content matches, ignoring case. A blank status means "Draft", and an
    /// unknown status falls back to the first item. Callers outside loading wrap this call with
    /// _loadingEstimate so the selection change is not counted as a user edit.
    /// </summary>
    private void SetEstimateStatus(string status)
    {
        string wanted = string.IsNullOrWhiteSpace(status) ? "Draft" : status.Trim();
        foreach (var item in EstimateStatusBox.Items.OfType<ComboBoxItem>())
            if (string.Equals(item.Content?.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
            {
                EstimateStatusBox.SelectedItem = item;
                return;
            }
        EstimateStatusBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Fills the category picker. The preferred category is used only if it is in the list,
    /// ignoring case; otherwise the first category is used, or "Specialty / Other" when the list is
    /// empty. The dependent pickers are then refreshed in turn.
    /// </summary>
    private void LoadTemplateSelectors(string? preferredCategory = null)
    {
        var categories = ConstructionEstimatorTemplateService.GetCategories();
        CategoryBox.ItemsSource = categories;
        string category = !string.IsNullOrWhiteSpace(preferredCategory) && categories.Contains(preferredCategory, StringComparer.OrdinalIgnoreCase)
            ? preferredCategory!
            : categories.FirstOrDefault() ?? "Specialty / Other";
        CategoryBox.SelectedItem = categories.FirstOrDefault(x => x.Equals(category, StringComparison.OrdinalIgnoreCase));
        if (CategoryBox.SelectedItem is null) CategoryBox.Text = category;
        RefreshWorkTypes();
    }

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The dependent lists are rebuilt on a later dispatcher pass rather than inside this
        // selection-change event.
        Dispatcher.BeginInvoke(new Action(RefreshWorkTypes));
    }

    private void WorkTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RefreshAssembliesAndItems));
    }

    private void AssemblyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RefreshItems));
    }

    /// <summary>
    /// Each picker value is the selected item, or the typed text, or an empty string. An empty
    /// value stops the cascade below it.
    /// </summary>
    private string Category => CategoryBox.SelectedItem?.ToString() ?? CategoryBox.Text ?? "";
    private string WorkType => WorkTypeBox.SelectedItem?.ToString() ?? WorkTypeBox.Text ?? "";
    private string Assembly => AssemblyBox.SelectedItem?.ToString() ?? AssemblyBox.Text ?? "";

    /// <summary>
    /// Each level of the cascade loads its list, selects the first entry, is disabled when the
    /// parent is blank or the list is empty, and then refreshes the next level. Changing the
    /// category therefore resets the work type, assembly and item pickers.
    /// </summary>
    private void RefreshWorkTypes()
    {
        var types = ConstructionEstimatorTemplateService.GetWorkTypes(Category);
        WorkTypeBox.ItemsSource = types;
        WorkTypeBox.IsEnabled = !string.IsNullOrWhiteSpace(Category) && types.Count > 0;
        WorkTypeBox.SelectedIndex = types.Count > 0 ? 0 : -1;
        RefreshAssembliesAndItems();
    }

    private void RefreshAssembliesAndItems()
    {
        // With no work type, an empty assembly list is used without asking the template service.
        var assemblies = !string.IsNullOrWhiteSpace(WorkType)
            ? ConstructionEstimatorTemplateService.GetAssemblies(Category, WorkType)
            : Array.Empty<string>();
        AssemblyBox.ItemsSource = assemblies;
        AssemblyBox.IsEnabled = !string.IsNullOrWhiteSpace(WorkType) && assemblies.Count > 0;
        AssemblyBox.SelectedIndex = assemblies.Count > 0 ? 0 : -1;
        RefreshItems();
    }

    private void RefreshItems()
    {
        var items = !string.IsNullOrWhiteSpace(Assembly)
            ? ConstructionEstimatorTemplateService.GetItems(Category, WorkType, Assembly)
            : Array.Empty<ConstructionTemplateItem>();
        ItemBox.ItemsSource = items;
        ItemBox.IsEnabled = !string.IsNullOrWhiteSpace(Assembly) && items.Count > 0;
        ItemBox.SelectedIndex = items.Count > 0 ? 0 : -1;
        // The ready message is skipped while loading, so it does not overwrite the status set by
        // the load.
        if (!_loadingEstimate && items.Count > 0)
            StatusText.Text = $"Item Library ready for {Category} / {WorkType}.";
    }

    /// <summary>
    /// Opens the work editor seeded with the search text. The resulting line is placed in the
    /// current area before it is added.
    /// </summary>
    private void AddWork_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ConstructionWorkEditorWindow(WorkSearchBox.Text?.Trim() ?? "")
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || dialog.ResultLine is null) return;
        dialog.ResultLine.AreaName = CurrentArea;
        AddLine(dialog.ResultLine);
        WorkSearchBox.Clear();
        StatusText.Text = $"Added {dialog.ResultLine.ItemName}. Edit the line anytime to change measurements, costs or pricing.";
    }

    /// <summary>
    /// The editor's ResultLine replaces the original object at the same index, and the old row is
    /// unsubscribed, so only the new row's changes mark the estimate dirty. A row that is no longer
    /// in _lines is ignored.
    /// </summary>
    private void EditWork_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConstructionEstimateLineRow original) return;
        int index = _lines.IndexOf(original);
        if (index < 0) return;
        var dialog = new ConstructionWorkEditorWindow(original)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || dialog.ResultLine is null) return;
        original.PropertyChanged -= EstimateLine_PropertyChanged;
        AttachLine(dialog.ResultLine);
        _lines[index] = dialog.ResultLine;
        LineGrid.SelectedItem = dialog.ResultLine;
        MarkDirty();
        Recalculate();
        StatusText.Text = $"Updated {dialog.ResultLine.ItemName}.";
    }

    /// <summary>
    /// Asks for confirmation, then unsubscribes and removes the row, so the removed row's later
    /// events no longer reach this window.
    /// </summary>
    private void RemoveWork_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConstructionEstimateLineRow row) return;
        if (MessageBox.Show($"Remove '{row.ItemName}' from this estimate?", "Remove Work", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        row.PropertyChanged -= EstimateLine_PropertyChanged;
        _lines.Remove(row);
        MarkDirty();
        Recalculate();
        StatusText.Text = "Work item removed.";
    }

    /// <summary>
    /// Checks the estimate before the review dialog opens: lines must be valid, the customer must
    /// exist, and the summed SellPrice must exceed 0.004, so anything that shows as $0.00 counts as
    /// zero. The review window returns an action name, and the matching handler runs. Each handler
    /// repeats its own validation and shows its own errors.
    /// </summary>
    private void ReviewFinish_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = ValidSelectedLines();
            EnsureCustomer();
            double cost = selected.Sum(x => x.TotalCost);
            double price = selected.Sum(x => x.SellPrice);
            if (price <= 0.004)
                throw new InvalidOperationException("Enter costs and pricing so the customer price is greater than zero before finishing the estimate.");
            // The review shows the number that would be used. A new estimate gets the next
            // suggested number here without storing it in _estimateNo.
            string estimateNo = string.IsNullOrWhiteSpace(_estimateNo)
                ? EstimateWorkflowService.SuggestNextEstimateNumber()
                : _estimateNo;
            string jobNo = EstimateWorkflowService.PreferredJobNumber(estimateNo);
            var review = new ConstructionEstimateReviewWindow(
                estimateNo, jobNo, _linkedJobNo, CustomerBox.Text.Trim(), ProjectBox.Text.Trim(), selected.Count, cost, price)
            { Owner = this };
            if (review.ShowDialog() != true) return;
            switch (review.SelectedAction)
            {
                case "SaveDraft": SaveCurrentEstimate(); break;
                case "CreateQuote": CreateQuote_Click(sender, e); break;
                case "CreateJob": CreateJob_Click(sender, e); break;
                case "CreateBoth": CreateQuoteAndJob_Click(sender, e); break;
                case "Print": PrintEstimate_Click(sender, e); break;
                case "Invoice": InvoiceCustomer_Click(sender, e); break;
                case "Sov": AddToSov_Click(sender, e); break;
            }
            UpdateFutureJobText();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Review Construction Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sets the quantity helper's mode from the chosen library item, then adds the item as a new
    /// line.
    /// </summary>
    private void AddItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemBox.SelectedItem is not ConstructionTemplateItem item)
        {
            MessageBox.Show(
                "This category/type does not have a saved item yet. Use ADD CUSTOM LINE or BUILD / MANAGE CUSTOM ITEMS.",
                "Construction Estimator",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        SelectQuantityMode(item.QuantityMode);
        AddLine(ConstructionEstimatorTemplateService.ToEstimateLine(item));
    }

    /// <summary>
    /// Adds every component of the chosen assembly. select is false, so the grid selection and
    /// status text are not changed for each component; a single summary of the count is shown
    /// afterward.
    /// </summary>
    private void AddAssembly_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Assembly))
        {
            MessageBox.Show(
                "Choose an assembly/template first. You can create your own assembly under BUILD / MANAGE CUSTOM ITEMS.",
                "Construction Estimator",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        var items = ConstructionEstimatorTemplateService.GetItems(Category, WorkType, Assembly);
        if (items.Count == 0) return;
        foreach (var item in items)
            AddLine(ConstructionEstimatorTemplateService.ToEstimateLine(item), false);
        Recalculate();
        StatusText.Text = $"Added {items.Count} component(s) from {Assembly}. Enter quantities and your company's unit costs.";
    }

    /// <summary>
    /// Adds a blank line with default values. A blank category or work type in the pickers falls
    /// back to "Specialty / Other" and "General / Custom".
    /// </summary>
    private void AddCustomLine_Click(object sender, RoutedEventArgs e)
    {
        AddLine(new ConstructionEstimateLineRow
        {
            Category = string.IsNullOrWhiteSpace(Category) ? "Specialty / Other" : Category,
            WorkType = string.IsNullOrWhiteSpace(WorkType) ? "General / Custom" : WorkType,
            ItemName = "Custom Item",
            Description = "",
            Quantity = 1,
            Unit = "Each",
            MarkupPercent = 30,
            SovCategory = "Other"
        });
    }

    /// <summary>
    /// A line with a blank area or "General" is placed in the current area. For example, with
    /// "Kitchen" selected, a template line tagged "General" lands in "Kitchen". An area not yet
    /// listed is added to the picker, so the line stays reachable.
    /// </summary>
    private void AddLine(ConstructionEstimateLineRow row, bool select = true)
    {
        if (string.IsNullOrWhiteSpace(row.AreaName) || row.AreaName.Equals("General", StringComparison.OrdinalIgnoreCase))
            row.AreaName = CurrentArea;
        if (!_areas.Any(x => x.Equals(row.AreaName, StringComparison.OrdinalIgnoreCase))) _areas.Add(row.AreaName);
        AttachLine(row);
        _lines.Add(row);
        MarkDirty();
        if (select)
        {
            LineGrid.SelectedItem = row;
            LineGrid.ScrollIntoView(row);
            StatusText.Text = $"Added {row.ItemName}. Enter quantity and company-specific unit costs, then recalculate.";
        }
        Recalculate();
    }

    /// <summary>
    /// Refreshes the pickers only when the library editor reports a change. The current category is
    /// reselected if it still exists.
    /// </summary>
    private void ManageCustomItems_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ConstructionTemplateEditorWindow(Category, WorkType) { Owner = this };
        dialog.ShowDialog();
        if (dialog.LibraryChanged)
        {
            string category = Category;
            LoadTemplateSelectors(category);
            StatusText.Text = "Custom estimator library refreshed.";
        }
    }

    /// <summary>
    /// Saves the selected line's costs and percentages as a reusable library item. The grid edit is
    /// committed first, so values still being typed are included. The quantity mode comes from the
    /// quantity helper picker, not from the line.
    /// </summary>
    private void SaveSelectedCustom_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CommitGrid();
            if (LineGrid.SelectedItem is not ConstructionEstimateLineRow row)
                throw new InvalidOperationException("Select an estimate line first.");
            if (string.IsNullOrWhiteSpace(row.Category) || string.IsNullOrWhiteSpace(row.WorkType) || string.IsNullOrWhiteSpace(row.ItemName))
                throw new InvalidOperationException("The selected line needs Category, Type, and Item before it can be saved as a custom item.");
            // The current assembly is recorded only when the line's category and work type match
            // the pickers. For example, a "Flooring" line saved while "Painting & Coatings" is
            // picked gets an empty assembly.
            string assemblyName = row.Category.Equals(Category, StringComparison.OrdinalIgnoreCase)
                && row.WorkType.Equals(WorkType, StringComparison.OrdinalIgnoreCase)
                    ? Assembly
                    : "";
            var item = new ConstructionTemplateItem
            {
                Category = row.Category.Trim(),
                WorkType = row.WorkType.Trim(),
                Assembly = assemblyName,
                ItemName = row.ItemName.Trim(),
                Description = row.Description?.Trim() ?? "",
                Unit = string.IsNullOrWhiteSpace(row.Unit) ? "Each" : row.Unit.Trim(),
                QuantityMode = SelectedText(QuantityModeBox),
                MaterialUnitCost = row.MaterialUnitCost,
                LaborUnitCost = row.LaborUnitCost,
                EquipmentUnitCost = row.EquipmentUnitCost,
                SubcontractorUnitCost = row.SubcontractorUnitCost,
                OtherUnitCost = row.OtherUnitCost,
                WastePercent = row.WastePercent,
                MarkupPercent = row.MarkupPercent,
                SovCategory = string.IsNullOrWhiteSpace(row.SovCategory) ? "Other" : row.SovCategory.Trim(),
                IsSystem = false
            };
            ConstructionEstimatorTemplateService.SaveCustomItem(item);
            LoadTemplateSelectors(row.Category);
            StatusText.Text = $"Saved {row.ItemName} as a reusable custom estimator item for this company. Unit costs are saved; this estimate’s material/crew/equipment detail stays estimate-specific.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Custom Estimator Item", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Removes whichever grid row is selected, then updates the totals.
    /// </summary>
    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is ConstructionEstimateLineRow row)
        {
            _lines.Remove(row);
            MarkDirty();
            Recalculate();
        }
    }

    /// <summary>
    /// Opens the material cost builder on the row itself. On OK, the new per-unit material cost is
    /// read back from that row. The grid edit is committed first so a freshly typed quantity
    /// counts, and a quantity of zero or less is refused.
    /// </summary>
    private void MaterialCost_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConstructionEstimateLineRow ctx) return;
        CommitGrid();
        if (ctx.Quantity <= 0)
        {
            MessageBox.Show("Enter the estimate line quantity before building detailed material cost.", "Material Cost Builder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new MaterialCostBuilderWindow(ctx) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            MarkDirty();
            Recalculate();
            StatusText.Text = $"Material detail applied to {ctx.ItemName}. Material / Unit is now {ctx.MaterialUnitCost:N2}.";
        }
    }

    /// <summary>
    /// Works the same way as the material builder, for the labor cost per unit.
    /// </summary>
    private void LaborCost_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConstructionEstimateLineRow ctx) return;
        CommitGrid();
        if (ctx.Quantity <= 0)
        {
            MessageBox.Show("Enter the estimate line quantity before building detailed labor cost.", "Labor Cost Builder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new LaborCostBuilderWindow(ctx) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            MarkDirty();
            Recalculate();
            StatusText.Text = $"Labor crew detail applied to {ctx.ItemName}. Labor / Unit is now {ctx.LaborUnitCost:N2}.";
        }
    }

    /// <summary>
    /// Works the same way as the material builder, for the equipment cost per unit.
    /// </summary>
    private void EquipmentCost_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConstructionEstimateLineRow ctx) return;
        CommitGrid();
        if (ctx.Quantity <= 0)
        {
            MessageBox.Show("Enter the estimate line quantity before building detailed equipment cost.", "Equipment Cost Builder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new EquipmentCostBuilderWindow(ctx) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            MarkDirty();
            Recalculate();
            StatusText.Text = $"Equipment detail applied to {ctx.ItemName}. Equipment / Unit is now {ctx.EquipmentUnitCost:N2}.";
        }
    }

    private void Recalculate_Click(object sender, RoutedEventArgs e)
    {
        Recalculate();
    }

    /// <summary>
    /// Recomputes every row, then totals the included rows. Cost is rounded by MoneyMath, and sell
    /// comes from the quote pricing service. Margin is profit over sell, and it is zero when sell
    /// is at or below half a cent. For example, cost 700 and sell 1000 give profit 300 and margin
    /// "30.0%". Both the filtered view and the grid items are refreshed so the computed cells
    /// redraw.
    /// </summary>
    private void Recalculate()
    {
        CommitGrid();
        foreach (var row in _lines) row.RefreshCalculated();
        var selected = _lines.Where(x => x.Included).ToList();
        double cost = MoneyMath.Round(selected.Sum(x => x.TotalCost));
        double sell = ConstructionEstimateQuotePricingService.Total(selected);
        double profit = sell - cost;
        double margin = sell <= 0.004 ? 0 : profit / sell * 100.0;
        TotalCostText.Text = cost.ToString("C2");
        TotalSellText.Text = sell.ToString("C2");
        GrossProfitText.Text = profit.ToString("C2");
        MarginText.Text = $"{margin:0.0}%";
        _lineView?.Refresh();
        LineGrid.Items.Refresh();
        UpdateAreaTotals();
    }

    private void CommitGrid()
    {
        // Commits the cell first, then the row, so a value typed into a focused cell reaches the
        // row object before any calculation reads it.
        LineGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LineGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// Recalculates first so the checks see current values. It then requires at least one included
    /// line, and each included line needs a name, a quantity above zero, and no negative unit cost,
    /// waste or markup. Excluded lines are not checked.
    /// </summary>
    private List<ConstructionEstimateLineRow> ValidSelectedLines()
    {
        Recalculate();
        var selected = _lines.Where(x => x.Included).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("Add and select at least one estimate line.");
        foreach (var line in selected)
        {
            if (string.IsNullOrWhiteSpace(line.ItemName))
                throw new InvalidOperationException("Every selected estimate line needs an Item / Assembly Component name.");
            if (line.Quantity <= 0)
                throw new InvalidOperationException(line.ItemName + ": quantity must be greater than zero.");
            if (line.MaterialUnitCost < 0 || line.LaborUnitCost < 0 || line.EquipmentUnitCost < 0 || line.SubcontractorUnitCost < 0 || line.OtherUnitCost < 0 || line.WastePercent < 0 || line.MarkupPercent < 0)
                throw new InvalidOperationException(line.ItemName + ": cost, waste, and markup values cannot be negative.");
        }
        return selected;
    }

    /// <summary>
    /// Saves and reports any failure, such as an estimate with no lines, in a message box.
    /// </summary>
    private void SaveEstimate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveCurrentEstimate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Construction Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Offers to save unsaved changes before replacing the open estimate with the chosen saved one.
    /// </summary>
    private void OpenSavedEstimate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SavedEstimateBox.SelectedItem is not ConstructionEstimateSummary summary)
                throw new InvalidOperationException("Choose a saved estimate first.");
            if (!ConfirmSaveBeforeReset()) return;
            LoadSavedEstimate(summary.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Open Construction Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// After the save prompt and the start dialog, all estimate state is cleared under the loading
    /// flag, so the reset does not count as an edit. The dirty flag is cleared last.
    /// </summary>
    private void NewEstimate_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmSaveBeforeReset()) return;
        var start = new EstimateStartWindow("Construction & Trades", CustomerBox.Text.Trim(), ProjectBox.Text.Trim())
        {
            Owner = this
        };
        if (start.ShowDialog() != true || start.Result is null) return;
        var info = start.Result;
        _loadingEstimate = true;
        _estimateId = "";
        _estimateNo = info.EstimateNo;
        _estimateDate = info.Date.Date;
        _linkedJobNo = "";
        _linkedQuoteNo = "";
        EstimateNoText.Text = _estimateNo;
        UpdateLinkText();
        UpdateFutureJobText();
        SetEstimateStatus("Draft");
        SavedEstimateBox.SelectedItem = null;
        JobBox.SelectedItem = null;
        LoadCustomers();
        CustomerBox.Text = info.Customer;
        ProjectBox.Text = info.Project;
        _lines.Clear();
        RefreshAreas("General");
        _lastSovImportedJob = "";
        Recalculate();
        _loadingEstimate = false;
        _dirty = false;
        StatusText.Text = $"{_estimateNo} started. Add the work, then use REVIEW & FINISH when you are ready.";
    }

    /// <summary>
    /// Requires at least one line, including excluded ones, and saves every line. The service
    /// returns the id and number, which replace the current ones because a new estimate gets both
    /// on its first save. It either returns true or throws. quiet only suppresses the status
    /// message.
    /// </summary>
    private bool SaveCurrentEstimate(bool quiet = false)
    {
        CommitGrid();
        if (_lines.Count == 0)
            throw new InvalidOperationException("Add at least one estimate line before saving the estimate.");
        Recalculate();
        var saved = ConstructionEstimateService.Save(new ConstructionEstimateDocument
        {
            Id = _estimateId,
            EstimateNo = _estimateNo,
            Date = _estimateDate,
            Customer = CustomerBox.Text.Trim(),
            Project = ProjectBox.Text.Trim(),
            Status = EstimateStatus,
            JobNo = _linkedJobNo,
            QuoteNo = _linkedQuoteNo,
            Lines = _lines.ToList()
        });
        _estimateId = saved.Item1;
        _estimateNo = saved.Item2;
        EstimateNoText.Text = _estimateNo;
        UpdateLinkText();
        UpdateFutureJobText();
        _dirty = false;
        LoadSavedEstimates(_estimateId);
        if (!quiet)
            StatusText.Text = $"{_estimateNo} saved. The estimate remains available even after you close IxvoLor or create a Quote/Job.";
        return true;
    }

    /// <summary>
    /// Loads a saved estimate under the loading flag. The finally block clears the flag even when
    /// the load throws. The area picker opens on the first line's area, or on "General" for an
    /// estimate with no lines.
    /// </summary>
    private void LoadSavedEstimate(string id)
    {
        _loadingEstimate = true;
        try
        {
            var document = ConstructionEstimateService.Load(id);
            _estimateId = document.Id;
            _estimateNo = document.EstimateNo;
            _estimateDate = document.Date;
            _linkedJobNo = document.JobNo;
            _linkedQuoteNo = document.QuoteNo;
            EstimateNoText.Text = document.EstimateNo;
            UpdateLinkText();
            UpdateFutureJobText();
            CustomerBox.Text = document.Customer;
            ProjectBox.Text = document.Project;
            SetEstimateStatus(document.Status);
            _lines.Clear();
            foreach (var line in document.Lines)
            {
                AttachLine(line);
                _lines.Add(line);
            }
            RefreshAreas(document.Lines.FirstOrDefault()?.AreaName ?? "General");
            LoadJobs();
            if (!string.IsNullOrWhiteSpace(_linkedJobNo))
                JobBox.SelectedItem = _jobs.FirstOrDefault(x => x.JobNo.Equals(_linkedJobNo, StringComparison.OrdinalIgnoreCase));
            LoadSavedEstimates(_estimateId);
            Recalculate();
            var links = new List<string>();
            if (!string.IsNullOrWhiteSpace(_linkedQuoteNo)) links.Add("Quote " + _linkedQuoteNo);
            if (!string.IsNullOrWhiteSpace(_linkedJobNo)) links.Add("Job " + _linkedJobNo);
            StatusText.Text = "Opened " + _estimateNo + " — " + document.Status
                + (links.Count > 0 ? " — linked to " + string.Join(" and ", links) + "." : ".");
            _dirty = false;
        }
        finally
        {
            _loadingEstimate = false;
        }
    }

    /// <summary>
    /// Nothing needs saving when the estimate is not dirty or has no lines. Yes saves quietly, and
    /// a failed save shows the error and cancels the pending action. No continues and discards the
    /// changes.
    /// </summary>
    private bool ConfirmSaveBeforeReset()
    {
        if (!_dirty || _lines.Count == 0) return true;
        string estimateName = string.IsNullOrWhiteSpace(_estimateNo) ? "this new estimate" : _estimateNo;
        var choice = MessageBox.Show(
            "Save changes to " + estimateName + " before continuing?",
            "Construction Estimate",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        if (choice == MessageBoxResult.Cancel) return false;
        if (choice == MessageBoxResult.Yes)
        {
            try
            {
                SaveCurrentEstimate(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Save Construction Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The close prompt is skipped while loading, when nothing changed, or when there are no lines.
    /// Cancel or a failed save keeps the window open.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_loadingEstimate || !_dirty || _lines.Count == 0) return;
        if (!ConfirmSaveBeforeReset()) e.Cancel = true;
    }

    /// <summary>
    /// An unsaved or Draft estimate is saved first. A saved estimate past Draft is locked, so
    /// unsaved edits to it are refused. If a linked job still exists by the S01 count, no second
    /// job is made. The contract value comes from the quote pricing service. After conversion, the
    /// user may open project costing and then start an invoice.
    /// </summary>
    private void CreateJob_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = ValidSelectedLines();
            EnsureCustomer();
            if (selected.Sum(x => x.SellPrice) <= 0)
                throw new InvalidOperationException("The estimate customer price must be greater than zero before creating a Job.");
            if (string.IsNullOrWhiteSpace(_estimateId)
                || EstimateStatus.Equals("Draft", StringComparison.OrdinalIgnoreCase))
            {
                SaveCurrentEstimate(true);
            }
            else if (_dirty)
            {
                throw new InvalidOperationException("Reopen the saved, unchanged estimate before creating its Job.");
            }
            if (!string.IsNullOrWhiteSpace(_linkedJobNo))
            {
                const string existingQuery = "ConstructionEstimatorWindow.xaml.S01";
                // A null scalar counts as zero, which lets the conversion go ahead.
                int existing = Convert.ToInt32(ViewReadQueryService.Scalar(
                    existingQuery,
                    ("$j", (object)_linkedJobNo)) ?? 0);
                if (existing > 0)
                {
                    JobBox.SelectedItem = _jobs.FirstOrDefault(x => x.JobNo.Equals(_linkedJobNo, StringComparison.OrdinalIgnoreCase));
                    MessageBox.Show(_estimateNo + " is already linked to Job " + _linkedJobNo + ". IxvoLor will not create a duplicate Job.", "Estimate → Job", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            double contract = ConstructionEstimateQuotePricingService.Total(selected);
            string jobNo = EstimateConversionService.ConvertToJob(
                _estimateId, CustomerBox.Text.Trim(), ProjectBox.Text.Trim(), contract);
            _linkedJobNo = jobNo;
            UpdateLinkText();
            UpdateFutureJobText();
            // The status change is wrapped in the loading flag, so it is not counted as an edit
            // and does not lock the estimate against later actions.
            _loadingEstimate = true;
            SetEstimateStatus("Converted to Job");
            _loadingEstimate = false;
            _dirty = false;
            LoadJobs();
            JobBox.SelectedItem = _jobs.FirstOrDefault(x => x.JobNo.Equals(jobNo, StringComparison.OrdinalIgnoreCase));
            LoadSavedEstimates(_estimateId);
            StatusText.Text = _estimateNo + " linked to Job " + jobNo + ". Original budget and SOV created from the locked estimate.";
            if (MessageBox.Show(
                    "Job " + jobNo + " was created with its original budget and Schedule of Values.\n\nOpen Project Costing now?",
                    "Estimate → Job",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                new ProjectCostWindow(jobNo, CustomerBox.Text.Trim()) { Owner = this }.ShowDialog();
            }
            if (MessageBox.Show(
                    "Job " + jobNo + " is ready.\n\nCreate an invoice for this customer now?",
                    "Estimate → Job → Invoice",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                OpenBillingForJob(jobNo, contract);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Create Job from Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Groups lines by SOV category, ignoring case, with blank categories going to "Other". For
    /// example, "Finishes" and "finishes" lines named "Prime" and "Paint" costing 120.004 and 80
    /// form one "Finishes" group with description "Prime; Paint" and budget 200.00. Groups whose
    /// budget and scheduled value are both 0.004 or less are dropped.
    /// </summary>
    private static List<SovImportProposal> BuildSovProposals(IEnumerable<ConstructionEstimateLineRow> lines)
    {
        return lines.GroupBy(
                x => string.IsNullOrWhiteSpace(x.SovCategory) ? "Other" : x.SovCategory.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .Select(g => new SovImportProposal
            {
                CostCategory = g.Key,
                Description = string.Join("; ", g.Select(x => x.ItemName)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)),
                Budget = Math.Round(g.Sum(x => x.TotalCost), 2, MidpointRounding.AwayFromZero),
                ScheduledValue = ConstructionEstimateQuotePricingService.Total(g)
            })
            .Where(x => x.Budget > 0.004 || x.ScheduledValue > 0.004)
            .ToList();
    }

    /// <summary>
    /// Saves quietly, then prints only the valid included lines, using the saved number and the
    /// estimate date.
    /// </summary>
    private void PrintEstimate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = ValidSelectedLines();
            if (selected.Sum(x => x.SellPrice) <= 0)
                throw new InvalidOperationException("Enter estimate costs/markup so the customer price is greater than zero before printing.");
            SaveCurrentEstimate(true);
            ConstructionEstimatePrintService.Print(_estimateNo, _estimateDate, CustomerBox.Text.Trim(), ProjectBox.Text.Trim(), selected, this);
            StatusText.Text = _estimateNo + " saved and sent to printer. Customer quote remains separate under CREATE QUOTE.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Print Construction Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The flag is cleared in finally, so it never carries over into a later plain quote.
    /// </summary>
    private void CreateQuoteAndJob_Click(object sender, RoutedEventArgs e)
    {
        _createQuoteAndJob = true;
        try
        {
            CreateQuote_Click(sender, e);
        }
        finally
        {
            _createQuoteAndJob = false;
        }
    }

    /// <summary>
    /// A saved estimate that has a linked job or is past Draft is locked. It must be unchanged and
    /// must not have a quote yet, and it is not saved again. Other estimates are saved first. Each
    /// included line becomes one quote line of quantity 1, unit "Lot", priced by LineAmount. The
    /// measured quantity goes into the description instead.
    /// </summary>
    private void CreateQuote_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = ValidSelectedLines();
            EnsureCustomer();
            if (selected.Sum(x => x.SellPrice) <= 0)
                throw new InvalidOperationException("The customer price must be greater than zero before creating a quote.");
            if (!string.IsNullOrWhiteSpace(_estimateId)
                && (!string.IsNullOrWhiteSpace(_linkedJobNo)
                    || !EstimateStatus.Equals("Draft", StringComparison.OrdinalIgnoreCase)))
            {
                if (_dirty)
                    throw new InvalidOperationException("This converted estimate is locked. Reopen its saved version before creating a Quote.");
                if (!string.IsNullOrWhiteSpace(_linkedQuoteNo))
                    throw new InvalidOperationException($"Estimate {_estimateNo} already has Quote {_linkedQuoteNo}.");
            }
            else
            {
                SaveCurrentEstimate(true);
            }
            // GroupBy keeps the order in which each area first appears, and SelectMany flattens
            // the groups back out, so lines of the same area sit together. For example, Kitchen A,
            // Bath B, Kitchen C become Kitchen A, Kitchen C, Bath B.
            var groups = selected.GroupBy(x => x.AreaName, StringComparer.OrdinalIgnoreCase).SelectMany(g => g).ToList();
            var lines = groups.Select((x, i) => new InvoiceLineRow
            {
                LineNo = i + 1,
                ItemCode = "CONST-EST",
                Description = $"{x.AreaName}: {x.ItemName}{(x.IsAllowance ? " (Allowance)" : "")} [Scope: {x.Quantity:0.####} {(string.IsNullOrWhiteSpace(x.Unit) ? "Each" : x.Unit)}]" + (string.IsNullOrWhiteSpace(x.Description) ? "" : " — " + x.Description),
                Qty = 1,
                Unit = "Lot",
                Rate = ConstructionEstimateQuotePricingService.LineAmount(x),
                RevenueGL = SalesRevenueAccountService.RequireServiceItemRevenueGl("PROJECT", "Construction estimate quote")
            }).ToList();
            string notes = "Construction Estimate " + _estimateNo + ". Scope: " + string.Join("; ", groups.GroupBy(x => x.AreaName, StringComparer.OrdinalIgnoreCase).Select(g => g.Key + ": " + string.Join(", ", g.Select(x => x.ItemName + (x.IsAllowance ? " (Allowance)" : "")))));
            // Quote plus Job is refused when either link already exists, so the combined path only
            // starts from an unlinked estimate.
            if (_createQuoteAndJob && (!string.IsNullOrWhiteSpace(_linkedJobNo) || !string.IsNullOrWhiteSpace(_linkedQuoteNo)))
                throw new InvalidOperationException("Quote + Job is for an estimate with no existing linked Quote or Job. Use the individual action instead.");
            var dialog = new InvoiceEditorWindow("Quote") { Owner = this };
            if (_createQuoteAndJob) dialog.EnableCreateJobWithQuote();
            dialog.ApplyEstimatorDraftLines(CustomerBox.Text.Trim(), lines, notes, _linkedJobNo, _estimateId);
            // Links are updated only when the editor closes with OK and reports a saved document
            // number.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SavedDocumentNumber))
            {
                _linkedQuoteNo = dialog.SavedDocumentNumber;
                _linkedJobNo = dialog.SavedJobNo;
                UpdateLinkText();
                UpdateFutureJobText();
                // After Quote plus Job the status becomes "Converted to Job". A plain quote moves
                // Draft to "Quoted" and leaves any other status as it was.
                string nextStatus = _createQuoteAndJob
                    ? "Converted to Job"
                    : EstimateStatus.Equals("Draft", StringComparison.OrdinalIgnoreCase)
                        ? "Quoted"
                        : EstimateStatus;
                _loadingEstimate = true;
                SetEstimateStatus(nextStatus);
                _loadingEstimate = false;
                _dirty = false;
                LoadSavedEstimates(_estimateId);
                StatusText.Text = _estimateNo + " preserved. Quote " + _linkedQuoteNo + " saved and linked to the estimate.";
                MessageBox.Show(StatusText.Text, "Estimate → Quote → Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Create Construction Quote", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Adds the included lines' cost and sell values to an existing job's schedule of values. The
    /// user must confirm a customer mismatch and a repeat import in the same session. The estimate
    /// is saved before the proposals are built. Once the review dialog accepts the import, the job
    /// link and "Converted to Job" status are stored on the saved estimate through UpdateLinks, and
    /// project costing opens.
    /// </summary>
    private void AddToSov_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = ValidSelectedLines();
            if (JobBox.SelectedItem is not ConstructionJobChoice job)
                throw new InvalidOperationException("Choose an existing Construction Job in SOV Job before adding estimate cost to the Schedule of Values.");
            string customer = CustomerBox.Text.Trim();
            // The mismatch prompt appears only when both customer names are filled in and differ,
            // ignoring case.
            if (!string.IsNullOrWhiteSpace(customer)
                && !string.IsNullOrWhiteSpace(job.Customer)
                && !job.Customer.Equals(customer, StringComparison.OrdinalIgnoreCase)
                && MessageBox.Show(
                    $"The estimate customer is '{customer}', but Job {job.JobNo} belongs to '{job.Customer}'. Continue with this SOV import?",
                    "Customer / Job Mismatch",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            if (_lastSovImportedJob.Equals(job.JobNo, StringComparison.OrdinalIgnoreCase)
                && MessageBox.Show(
                    "This open estimate has already been added to Job " + job.JobNo + " during this session. Add it again?",
                    "Possible Duplicate SOV Import",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            SaveCurrentEstimate(true);
            var proposals = BuildSovProposals(selected);
            if (proposals.Count == 0) throw new InvalidOperationException("The selected estimate lines do not contain cost or selling value yet. Enter estimate values before adding to the SOV.");
            var dialog = new SovImportReviewWindow(job.JobNo, job.Customer, proposals, _estimateId) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _lastSovImportedJob = job.JobNo;
                _linkedJobNo = job.JobNo;
                UpdateLinkText();
                UpdateFutureJobText();
                _loadingEstimate = true;
                SetEstimateStatus("Converted to Job");
                _loadingEstimate = false;
                ConstructionEstimateService.UpdateLinks(_estimateId, "Converted to Job", job.JobNo, null);
                _dirty = false;
                LoadSavedEstimates(_estimateId);
                StatusText.Text = _estimateNo + " preserved and linked to Job " + job.JobNo + ". Estimate cost added to the Schedule of Values.";
                new ProjectCostWindow(job.JobNo, job.Customer) { Owner = this }.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Add to Schedule of Values", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }


    /// <summary>
    /// Requires a customer name. An unknown name goes through the onboarding dialog, and an empty
    /// result aborts the calling action by throwing. On success, the customer list is reloaded and
    /// the saved name replaces the typed one.
    /// </summary>
    private void EnsureCustomer()
    {
        string name = CustomerBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Choose a customer before continuing.");
        if (EstimateWorkflowService.CustomerExists(name)) return;
        string saved = CustomerOnboardingDialog.Resolve(this, name);
        if (string.IsNullOrWhiteSpace(saved))
            throw new InvalidOperationException("Add the new customer or choose an existing customer before continuing.");
        LoadCustomers();
        CustomerBox.Text = saved;
    }

    /// <summary>
    /// Offers onboarding for an unknown typed customer when the box loses focus. The dialog is
    /// queued on the dispatcher so it opens after the focus change finishes. The guard flag is
    /// cleared in finally even if onboarding throws.
    /// </summary>
    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        string name = CustomerBox.Text.Trim();
        if (_resolvingCustomer || string.IsNullOrWhiteSpace(name) || EstimateWorkflowService.CustomerExists(name)) return;
        _resolvingCustomer = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                string saved = CustomerOnboardingDialog.Resolve(this, name);
                if (string.IsNullOrWhiteSpace(saved)) return;
                LoadCustomers();
                CustomerBox.Text = saved;
            }
            finally { _resolvingCustomer = false; }
        }));
    }

    /// <summary>
    /// Needs a linked job. The contract value is read with the S02 query for that job, and a null
    /// result counts as 0.
    /// </summary>
    private void InvoiceCustomer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_linkedJobNo))
                throw new InvalidOperationException("Convert this estimate to a Job before invoicing the customer.");
            const string contractQuery = "ConstructionEstimatorWindow.xaml.S02";
            double contract = Convert.ToDouble(ViewReadQueryService.Scalar(
                contractQuery,
                ("$j", (object)_linkedJobNo)) ?? 0.0, System.Globalization.CultureInfo.InvariantCulture);
            OpenBillingForJob(_linkedJobNo, contract);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Invoice Customer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A job with an active schedule of values is billed through progress billing. Otherwise a
    /// single-line invoice draft is built from the amount and description entered in the estimate
    /// billing window. In both paths, cancelling the first dialog opens no invoice.
    /// </summary>
    private void OpenBillingForJob(string jobNo, double contract)
    {
        if (EstimateWorkflowService.HasActiveScheduleOfValues(jobNo))
        {
            var progress = new ProgressBillingWindow(jobNo, CustomerBox.Text.Trim()) { Owner = this };
            if (progress.ShowDialog() != true) return;
            var dialog0 = new InvoiceEditorWindow("Invoice", initialCustomer: CustomerBox.Text.Trim()) { Owner = this };
            dialog0.ApplyProgressBillingDraft(CustomerBox.Text.Trim(), jobNo, progress.GeneratedLines, progress.GeneratedNotes);
            dialog0.ShowDialog();
            return;
        }
        var dialog = new EstimateBillingWindow(jobNo, CustomerBox.Text.Trim(), contract) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var line = new InvoiceLineRow
        {
            LineNo = 1,
            ItemCode = "EST-BILL",
            Description = _estimateNo + " — " + dialog.BillingDescription,
            Qty = 1,
            Unit = "Each",
            Rate = dialog.BillAmount,
            RevenueGL = SalesRevenueAccountService.RequireServiceItemRevenueGl("PROJECT", "Construction billing draft")
        };
        var invoice = new InvoiceEditorWindow("Invoice", initialCustomer: CustomerBox.Text.Trim()) { Owner = this };
        invoice.ApplyEstimateBillingDraft(CustomerBox.Text.Trim(), jobNo, new[] { line }, $"Billing from {_estimateNo}. {dialog.BillingDescription}.");
        invoice.ShowDialog();
    }

    /// <summary>
    /// Matches the mode against the picker's items, ignoring case. A blank mode means "Manual", and
    /// an unknown mode falls back to the first item.
    /// </summary>
    private void SelectQuantityMode(string? mode)
    {
        string wanted = string.IsNullOrWhiteSpace(mode) ? "Manual" : mode.Trim();
        foreach (var item in QuantityModeBox.Items.OfType<ComboBoxItem>())
            if (string.Equals(item.Content?.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
            {
                QuantityModeBox.SelectedItem = item;
                return;
            }
        QuantityModeBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Relabels the three dimension inputs for the chosen mode. The handler returns early if it
    /// runs before the labels exist during XAML loading.
    /// </summary>
    private void QuantityModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Dimension1Label is null || Dimension2Label is null || Dimension3Label is null) return;
        string mode = SelectedText(QuantityModeBox);
        Dimension1Label.Text = mode == "Glass Area — Inches" ? "Width (in)" : "Length (ft)";
        Dimension2Label.Text = mode == "Glass Area — Inches" ? "Height (in)" : "Width (ft)";
        Dimension3Label.Text = mode switch
        {
            "Concrete Volume — CY" => "Thickness (in)",
            "Glass Area — Inches" => "Count",
            "Linear — Feet" => "Count",
            _ => "Count"
        };
        if (mode == "Manual")
        {
            Dimension1Label.Text = "Manual Qty";
            Dimension2Label.Text = "—";
            Dimension3Label.Text = "—";
        }
    }

    /// <summary>
    /// Computes a quantity from the three dimensions. Area: 12 by 10 gives 120. Concrete: 20 ft by
    /// 10 ft by 4 in gives 20×10×(4/12)/27, shown as 2.469 cubic yards. Glass: 36 by 48 in, count
    /// 2, gives 36×48×2/144 = 24. Linear: 25 ft with count 0 gives 25, because a count below 1 is
    /// treated as 1. Manual and unknown modes return the first dimension.
    /// </summary>
    private void CalculateQuantity_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string mode = SelectedText(QuantityModeBox);
            double a = Number(Dimension1Box, "Dimension 1");
            double b = Number(Dimension2Box, "Dimension 2");
            double c = Number(Dimension3Box, "Dimension 3");
            double result = mode switch
            {
                "Area — Feet" => a * b,
                "Concrete Volume — CY" => a * b * (c / 12.0) / 27.0,
                "Glass Area — Inches" => a * b * Math.Max(1, c) / 144.0,
                "Linear — Feet" => a * Math.Max(1, c),
                _ => a
            };
            CalculatedQuantityBox.Text = result.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Quantity Helper", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes the computed quantity into the selected line and recalculates. Zero is refused here,
    /// even though Number itself accepts zero.
    /// </summary>
    private void UseQuantity_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (LineGrid.SelectedItem is not ConstructionEstimateLineRow row)
                throw new InvalidOperationException("Select an estimate line first.");
            double result = Number(CalculatedQuantityBox, "Calculated Quantity");
            if (result <= 0) throw new InvalidOperationException("Calculated Quantity must be greater than zero.");
            row.Quantity = result;
            Recalculate();
            StatusText.Text = $"Quantity {result:0.###} applied to {row.ItemName}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Use Quantity", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Parses with the current culture first. If that fails, it tries the invariant culture with
    /// thousands separators allowed; for example, under a US culture "1,500" fails the first parse
    /// and then reads as 1500. Negative values are refused and zero is allowed.
    /// </summary>
    private static double Number(TextBox box, string label)
    {
        string text = (box.Text ?? "").Trim();
        if (!double.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out double value)
            && !double.TryParse(text,
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture,
                out value))
            throw new InvalidOperationException(label + " must be a number.");
        if (value < 0) throw new InvalidOperationException(label + " cannot be negative.");
        return value;
    }

    /// <summary>
    /// Gives the content of a ComboBoxItem, or the selected object's text, or the typed text, in
    /// that order.
    /// </summary>
    private static string SelectedText(ComboBox box)
    {
        if (box.SelectedItem is ComboBoxItem item) return item.Content?.ToString() ?? "";
        return box.SelectedItem?.ToString() ?? box.Text ?? "";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
