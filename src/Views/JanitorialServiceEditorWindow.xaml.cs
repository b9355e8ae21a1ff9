/*
 * Edits one janitorial or cleaning estimate line in a dialog, starting either from a search phrase
 * or from an existing line. Each input change feeds the parsed form values into
 * JanitorialPricingService.Calculate to refresh a price preview. Saving writes the result into a
 * working copy whose description holds a readable summary followed by a "[PBJ:" key=value block.
 * Reopening a line parses that block back into the fields, so BuildDescription, ParseMeta and
 * LoadLine must agree on keys and separators. Per-worker rates live in rows built at run time, can
 * be copied from Employee Center records, and their average becomes the labor rate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class JanitorialServiceEditorWindow : Window
{
    /// <summary>
    /// The line being built: a blank row for a new service, or a clone of the edited row, so the
    /// caller's row is not changed by this window.
    /// </summary>
    private readonly ConstructionEstimateLineRow _working;
    /// <summary>
    /// Set only by the edit constructor; here it only picks the title of the error message box in
    /// Add_Click.
    /// </summary>
    private readonly bool _editing;
    /// <summary>
    /// Stays false while a constructor fills the form, so the change handlers that check it skip
    /// preview refreshes and preset logic until setup ends.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Set only by a successful Add_Click, to a fresh clone of _working; it stays null when the
    /// dialog is cancelled or saving fails.
    /// </summary>
    public ConstructionEstimateLineRow? ResultLine { get; private set; }

    /// <summary>
    /// Filled before any worker row is built and shared as the ItemsSource of every row's employee
    /// combo box, so its contents must be in place before BuildWorkerRateRows runs.
    /// </summary>
    private readonly List<EmployeeLaborChoice> _employeeChoices = new();
    /// <summary>
    /// One editor per visible worker row, in row order; SerializeWorkerRates and AverageWorkerRate
    /// read it in that order.
    /// </summary>
    private readonly List<WorkerRateEditor> _workerEditors = new();

    /// <summary>
    /// New-service path: one worker row, then the search preset picks the service type and
    /// defaults. RefreshServiceSpecificVisibility(true) may load the saved window rates when none
    /// are entered.
    /// </summary>
    public JanitorialServiceEditorWindow(string search = "")
    {
        InitializeComponent();
        _working = new ConstructionEstimateLineRow();
        LoadEmployeeChoices();
        BuildWorkerRateRows(1);
        ApplySearchPreset(search);
        _loaded = true;
        RefreshServiceSpecificVisibility(true);
        RefreshPreview();
    }

    /// <summary>
    /// Edit path: LoadLine restores fields from the saved metadata instead of a preset. It passes
    /// false so saved window rates are not replaced by the settings defaults.
    /// </summary>
    public JanitorialServiceEditorWindow(ConstructionEstimateLineRow source)
    {
        InitializeComponent();
        _editing = true;
        _working = CloneLine(source);
        HeadingText.Text = "Edit Service";
        AddButton.Content = "SAVE SERVICE";
        LoadEmployeeChoices();
        LoadLine(source);
        _loaded = true;
        RefreshServiceSpecificVisibility(false);
        RefreshPreview();
    }

    /// <summary>
    /// Builds the employee list only when both view permissions are held; otherwise the list stays
    /// empty and every worker combo box is disabled. For a salaried employee the hourly rate is the
    /// pay rate divided by 52 weeks times standard weekly hours, so 52000 with 40 hours gives 52000
    /// / 2080 = 25.00. Employees with no detail, a non-positive rate, or salary with zero weekly
    /// hours are skipped.
    /// </summary>
    private void LoadEmployeeChoices()
    {
        _employeeChoices.Clear();
        var employeeView = PermissionService.Code("Employees", "View");
        var compensationView = PermissionService.Code("EmployeeCompensation", "View");
        if (!PermissionService.HasPermission(employeeView) || !PermissionService.HasPermission(compensationView))
        {
            WorkerRateHelpText.Text =
                "Employee Center rates require Employee and Employee Compensation view permission. Manual worker rates remain available.";
            return;
        }

        foreach (var employee in EmployeeCenterService.List("Current"))
        {
            var detail = EmployeeCenterService.Get(employee.Id);
            if (detail == null || detail.CurrentRate <= 0)
                continue;
            var hourly = detail.PayType.Equals("Salary", StringComparison.OrdinalIgnoreCase)
                ? (detail.StandardHoursPerWeek > 0 ? detail.CurrentRate / (52d * detail.StandardHoursPerWeek) : 0)
                : detail.CurrentRate;
            if (hourly <= 0) continue;
            var jobTitle = string.IsNullOrWhiteSpace(detail.JobTitle) ? "Employee" : detail.JobTitle;
            _employeeChoices.Add(new EmployeeLaborChoice(detail.Id, $"{employee.DisplayName} — {jobTitle}", Math.Round(hourly, 2, MidpointRounding.AwayFromZero)));
        }

        WorkerRateHelpText.Text = _employeeChoices.Count > 0
            ? "Choose a saved employee to copy the current rate, or type a manual rate. The estimate snapshots the rate used."
            : "No current employees with a usable rate were found. Manual worker rates remain available.";
    }

    /// <summary>
    /// Rebuilds all worker rows, clamping the count to 1 to 20. Without serialized text it keeps
    /// the current rows' values: with rates 20 and 25 and the count raised to 3, rows 1 and 2 keep
    /// 20 and 25 and row 3 starts at 0, while lowering the count drops rows from the end.
    /// </summary>
    private void BuildWorkerRateRows(int count, string? serialized = null)
    {
        count = Math.Clamp(count, 1, 20);
        // Must read the current rows before the panel and _workerEditors are cleared below, or
        // SerializeWorkerRates would return an empty string and every entered rate would be lost.
        var stored = ParseWorkerRates(serialized ?? SerializeWorkerRates());
        WorkerRateRowsPanel.Children.Clear();
        _workerEditors.Clear();

        for (var i = 0; i < count; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });

            var label = new TextBlock { Text = $"Worker {i + 1}", VerticalAlignment = VerticalAlignment.Center };
            var employeeBox = new ComboBox
            {
                ItemsSource = _employeeChoices,
                DisplayMemberPath = nameof(EmployeeLaborChoice.Display),
                IsEnabled = _employeeChoices.Count > 0,
                ToolTip = "Optional: choose a current Employee Center worker to copy the saved hourly rate.",
                Margin = new Thickness(4, 0, 6, 0)
            };
            var rateBox = new TextBox { Text = "0", VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Hourly labor cost for this worker" };

            Grid.SetColumn(label, 0);
            Grid.SetColumn(employeeBox, 1);
            Grid.SetColumn(rateBox, 2);
            row.Children.Add(label);
            row.Children.Add(employeeBox);
            row.Children.Add(rateBox);
            WorkerRateRowsPanel.Children.Add(row);

            var editor = new WorkerRateEditor(employeeBox, rateBox);
            _workerEditors.Add(editor);

            // The stored rate and employee are restored before the handlers below are attached. A
            // saved rate snapshot therefore survives even when the employee's current rate has
            // changed. An employee no longer among the choices leaves the combo box empty but
            // keeps the rate.
            if (i < stored.Count)
            {
                var storedRate = stored[i];
                rateBox.Text = storedRate.Rate.ToString("0.##", CultureInfo.CurrentCulture);
                if (!string.IsNullOrWhiteSpace(storedRate.EmployeeId))
                {
                    var choice = _employeeChoices.FirstOrDefault(x => x.EmployeeId.Equals(storedRate.EmployeeId, StringComparison.OrdinalIgnoreCase));
                    if (choice != null)
                        employeeBox.SelectedItem = choice;
                }
            }

            // Choosing an employee copies the employee's rate into the text box, which also raises
            // TextChanged. Clearing the selection leaves the typed rate as it is.
            employeeBox.SelectionChanged += (_, _) =>
            {
                if (employeeBox.SelectedItem is EmployeeLaborChoice choice)
                    rateBox.Text = choice.HourlyRate.ToString("0.##", CultureInfo.CurrentCulture);
                UpdateAverageLaborRate();
                if (_loaded) RefreshPreview();
            };
            rateBox.TextChanged += (_, _) => { UpdateAverageLaborRate(); if (_loaded) RefreshPreview(); };
        }

        UpdateAverageLaborRate();
    }

    /// <summary>
    /// The first keyword that matches wins, so the order of the checks matters. "deep carpet"
    /// selects Deep Cleaning and "commercial window" selects Window Cleaning. An empty or unmatched
    /// search falls back to Office Cleaning.
    /// </summary>
    private void ApplySearchPreset(string search)
    {
        var query = (search ?? "").Trim().ToLowerInvariant();
        if (query.Contains("general")) SetCombo(ServiceTypeBox, "General Cleaning");
        else if (query.Contains("deep")) SetCombo(ServiceTypeBox, "Deep Cleaning");
        else if (query.Contains("move")) SetCombo(ServiceTypeBox, "Move-In / Move-Out Cleaning");
        else if (query.Contains("floor")) SetCombo(ServiceTypeBox, "Floor Care");
        else if (query.Contains("carpet")) SetCombo(ServiceTypeBox, "Carpet Cleaning");
        else if (query.Contains("window")) SetCombo(ServiceTypeBox, "Window Cleaning");
        else if (query.Contains("restroom") || query.Contains("bath")) SetCombo(ServiceTypeBox, "Restroom Service");
        else if (query.Contains("trash")) SetCombo(ServiceTypeBox, "Trash Service");
        else if (query.Contains("post") || query.Contains("construction")) SetCombo(ServiceTypeBox, "Post-Construction Cleaning");
        else if (query.Contains("commercial") || query.Contains("janitorial")) SetCombo(ServiceTypeBox, "Commercial Building Cleaning");
        else SetCombo(ServiceTypeBox, "Office Cleaning");

        ApplyPresetDefaults(SelectedText(ServiceTypeBox));
    }

    /// <summary>
    /// The description is filled only when empty, so text the user typed is kept across service
    /// changes. Category and work type are always overwritten.
    /// </summary>
    private void ApplyPresetDefaults(string service)
    {
        if (string.IsNullOrWhiteSpace(DescriptionBox.Text))
        {
            DescriptionBox.Text = service switch
            {
                "Office Cleaning" => "Routine office cleaning including common areas, surfaces, trash, and restrooms as agreed.",
                "General Cleaning" => "General cleaning for the agreed rooms, surfaces, fixtures, trash, and common service areas.",
                "Commercial Building Cleaning" => "Recurring commercial janitorial service for agreed service areas.",
                "Deep Cleaning" => "Detailed deep cleaning beyond the normal recurring scope.",
                "Move-In / Move-Out Cleaning" => "One-time move-in or move-out cleaning of agreed areas.",
                "Floor Care" => "Floor cleaning / care for agreed surfaces and service area.",
                "Carpet Cleaning" => "Carpet cleaning for agreed rooms or square footage.",
                "Window Cleaning" => "Window and glass cleaning for agreed openings / areas.",
                "Restroom Service" => "Restroom cleaning, disinfecting, restocking, and trash service as agreed.",
                "Trash Service" => "Trash removal / liner replacement for agreed service areas.",
                "Post-Construction Cleaning" => "Post-construction cleanup for agreed areas and final presentation.",
                _ => "Custom janitorial / cleaning service."
            };
        }

        // One-off services force One-Time. Other services move only a One-Time frequency to weekly
        // and leave any other recurring frequency unchanged.
        if (service is "Deep Cleaning" or "Move-In / Move-Out Cleaning" or "Floor Care" or "Carpet Cleaning" or "Window Cleaning" or "Post-Construction Cleaning")
            SetCombo(FrequencyBox, "One-Time");
        else if (SelectedText(FrequencyBox) == "One-Time")
            SetCombo(FrequencyBox, "1x / Week");

        CategoryBox.Text = service is "Floor Care" or "Carpet Cleaning" or "Window Cleaning"
            ? "Specialty Cleaning"
            : "Janitorial Service";
        WorkTypeBox.Text = SelectedText(FrequencyBox).Equals("One-Time", StringComparison.OrdinalIgnoreCase)
            ? "One-Time Cleaning"
            : "Recurring Cleaning";

        RefreshFrequencyVisibility();
        RefreshServiceSpecificVisibility(true);
    }

    /// <summary>
    /// Restores every field from the saved line. Each key missing from the metadata falls back to a
    /// default, so lines saved outside this dialog still open.
    /// </summary>
    private void LoadLine(ConstructionEstimateLineRow source)
    {
        SetCombo(ServiceTypeBox, string.IsNullOrWhiteSpace(source.ItemName) ? "Custom Service" : source.ItemName);

        // Example: "Nightly offices — 1x / Week; 5,000 sq ft; … [PBJ:…]" is cut at the marker and
        // then at "1x / Week; ", leaving "Nightly offices" for editing.
        var visible = source.Description ?? "";
        var markerIndex = visible.IndexOf("[PBJ:", StringComparison.OrdinalIgnoreCase);
        var body = markerIndex >= 0 ? visible[..markerIndex] : visible;
        // The saved summary starts with the stored frequency followed by "; ".
        var savedFrequency = GetMeta(ParseMeta(source.Description), "Frequency", "");
        var summaryIndex = savedFrequency.Length > 0 ? body.LastIndexOf($"{savedFrequency}; ", StringComparison.OrdinalIgnoreCase) : -1;
        if (summaryIndex >= 0) body = body[..summaryIndex];
        // Only the text before the summary and metadata marker is shown for editing. TrimEnd removes the " — "
        // joiner that BuildDescription puts before the summary.
        DescriptionBox.Text = body.Trim().TrimEnd('—', ' ');

        CategoryBox.Text = string.IsNullOrWhiteSpace(source.Category) ? "Janitorial Service" : source.Category;
        WorkTypeBox.Text = string.IsNullOrWhiteSpace(source.WorkType) ? "Recurring Cleaning" : source.WorkType;

        var meta = ParseMeta(source.Description);
        SquareFeetBox.Text = GetMeta(meta, "SqFt", "0");
        // Without a saved frequency, a monthly unit implies a recurring line and any other unit
        // implies one-time.
        SetCombo(FrequencyBox, GetMeta(meta, "Frequency", source.Unit.Equals("Month", StringComparison.OrdinalIgnoreCase) ? "1x / Week" : "One-Time"));
        CustomVisitsBox.Text = GetMeta(meta, "VisitsMonth", "1");
        CrewSizeBox.Text = GetMeta(meta, "Crew", "1");
        HoursPerVisitBox.Text = GetMeta(meta, "HoursWorker", "0");
        LaborRateBox.Text = GetMeta(meta, "LaborRate", "0");
        SuppliesBox.Text = GetMeta(meta, "SuppliesVisit", "0");
        EquipmentBox.Text = GetMeta(meta, "EquipmentVisit", "0");
        // A description with no metadata means the line was not priced in this dialog. Its total
        // cost is carried into Other so the cost is kept. A monthly total is spread over the visits.
        var legacyVisits = meta.Count == 0 && source.Unit.Equals("Month", StringComparison.OrdinalIgnoreCase)
            ? JanitorialPricingService.VisitsPerMonth(SelectedText(FrequencyBox), Number(CustomVisitsBox.Text, 0))
            : 1;
        // For example, a 400 monthly total spread over 4 visits per month loads as 100 in Other.
        OtherBox.Text = meta.Count == 0
            ? (source.TotalCost / (legacyVisits > 0 ? legacyVisits : 1)).ToString("0.##", CultureInfo.CurrentCulture)
            : GetMeta(meta, "OtherVisit", "0");

        SmallWindowQtyBox.Text = GetMeta(meta, "SmallWindowQty", "0");
        MediumWindowQtyBox.Text = GetMeta(meta, "MediumWindowQty", "0");
        LargeWindowQtyBox.Text = GetMeta(meta, "LargeWindowQty", "0");
        SmallWindowRateBox.Text = GetMeta(meta, "SmallWindowRate", "0");
        MediumWindowRateBox.Text = GetMeta(meta, "MediumWindowRate", "0");
        LargeWindowRateBox.Text = GetMeta(meta, "LargeWindowRate", "0");

        // WorkerCount throws InvalidOperationException when the saved crew is not a whole number
        // from 1 to 20.
        var workerCount = WorkerCount(CrewSizeBox.Text);
        var serializedRates = GetMeta(meta, "WorkerRates", "");
        // Metadata without per-worker rates gets one entry per worker with no employee and the
        // single saved labor rate, so crew 3 at 22.5 becomes "~22.5|~22.5|~22.5".
        if (string.IsNullOrWhiteSpace(serializedRates))
        {
            var legacyRate = GetMeta(meta, "LaborRate", "0");
            serializedRates = string.Join("|", Enumerable.Range(0, workerCount).Select(_ => $"~{legacyRate}"));
        }
        BuildWorkerRateRows(workerCount, serializedRates);

        // The line stores only a markup percent. A reopened line therefore shows Markup mode with
        // that stored percent, whatever mode produced it, except Window Cleaning, which is always
        // Fixed Price.
        SetCombo(PricingModeBox, SelectedText(ServiceTypeBox).Equals("Window Cleaning", StringComparison.OrdinalIgnoreCase)
            ? "Fixed Price"
            : "Markup");
        PricingValueBox.Text = Math.Max(0, source.MarkupPercent).ToString("0.##", CultureInfo.CurrentCulture);

        RefreshFrequencyVisibility();
        RefreshPricingVisibility();
        RefreshServiceSpecificVisibility(false);
        UpdateWindowPrice();
    }

    /// <summary>
    /// Reads the last "[PBJ:" block up to the first following ']' into a case-insensitive map. "x
    /// [PBJ:SqFt=5000;Crew=2]" gives SqFt=5000 and Crew=2. Parts with no '=' or an empty key are
    /// skipped, and a repeated key keeps its later value. Text without a marker or a closing
    /// bracket yields an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseMeta(string? description)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        const string marker = "[PBJ:";
        var text = description ?? "";
        var start = text.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return map;
        var end = text.IndexOf(']', start);
        if (end < 0) return map;

        foreach (var part in text[(start + marker.Length)..end].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf('=');
            if (index > 0)
                map[part[..index].Trim()] = part[(index + 1)..].Trim();
        }
        return map;
    }

    /// <summary>
    /// A blank stored value counts as missing, so the fallback is used.
    /// </summary>
    private static string GetMeta(Dictionary<string, string> meta, string key, string fallback)
        => meta.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    /// <summary>
    /// Produces the stored description: the visible text, a generated summary, and the metadata
    /// block that LoadLine and ParseMeta read back. Any key renamed here must also change in
    /// LoadLine.
    /// </summary>
    private string BuildDescription(JanitorialPricingResult pricing)
    {
        var service = SelectedText(ServiceTypeBox);
        var frequency = SelectedText(FrequencyBox);
        var squareFeet = Number(SquareFeetBox.Text, 0);
        var crew = WorkerCount(CrewSizeBox.Text);
        var hours = Number(HoursPerVisitBox.Text, 0);
        var laborRate = AverageWorkerRate();
        var supplies = Number(SuppliesBox.Text, 0);
        var equipment = Number(EquipmentBox.Text, 0);
        var other = Number(OtherBox.Text, 0);
        var visits = Number(CustomVisitsBox.Text, 0);
        var smallQty = Number(SmallWindowQtyBox.Text, 0);
        var mediumQty = Number(MediumWindowQtyBox.Text, 0);
        var largeQty = Number(LargeWindowQtyBox.Text, 0);
        var smallRate = Number(SmallWindowRateBox.Text, 0);
        var mediumRate = Number(MediumWindowRateBox.Text, 0);
        var largeRate = Number(LargeWindowRateBox.Text, 0);
        var visible = (DescriptionBox.Text ?? "").Trim();
        // Window Cleaning describes scope by window counts; every other service uses whole-number
        // square feet.
        var scope = service.Equals("Window Cleaning", StringComparison.OrdinalIgnoreCase)
            ? $"windows: {smallQty:0.##} Small, {mediumQty:0.##} Medium, {largeQty:0.##} Large"
            : $"{squareFeet:N0} sq ft";
        var summary = $"{frequency}; {scope}; {crew} worker(s) × {hours:0.##} hr/visit; est. {pricing.VisitsPerMonth:0.##} visit(s)/month";
        // The summary is appended only when the visible text does not already contain it, so
        // saving again does not repeat it.
        if (!visible.Contains(summary, StringComparison.OrdinalIgnoreCase))
            visible = string.IsNullOrWhiteSpace(visible) ? summary : $"{visible} — {summary}";

        return $"{visible} [PBJ:Service={Escape(service)};Frequency={Escape(frequency)};SqFt={squareFeet:0.##};VisitsMonth={visits:0.##};Crew={crew};HoursWorker={hours:0.##};LaborRate={laborRate:0.##};WorkerRates={Escape(SerializeWorkerRates())};SuppliesVisit={supplies:0.##};EquipmentVisit={equipment:0.##};OtherVisit={other:0.##};SmallWindowQty={smallQty:0.##};SmallWindowRate={smallRate:0.##};MediumWindowQty={mediumQty:0.##};MediumWindowRate={mediumRate:0.##};LargeWindowQty={largeQty:0.##};LargeWindowRate={largeRate:0.##}]";
    }

    /// <summary>
    /// Keeps free-text values from ending a key=value part or the bracket early: "Deep; Floor" is
    /// stored as "Deep, Floor".
    /// </summary>
    private static string Escape(string? value) => (value ?? "").Replace(";", ",").Replace("]", ")");

    /// <summary>
    /// The work is queued on the dispatcher, so it runs after the current selection event has
    /// finished rather than inside it.
    /// </summary>
    private void ServiceTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyPresetDefaults(SelectedText(ServiceTypeBox));
            RefreshPreview();
        }));
    }

    private void FrequencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshFrequencyVisibility();
            WorkTypeBox.Text = SelectedText(FrequencyBox).Equals("One-Time", StringComparison.OrdinalIgnoreCase)
                ? "One-Time Cleaning"
                : "Recurring Cleaning";
            RefreshPreview();
        }));
    }

    private void PricingModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshPricingVisibility();
            RefreshPreview();
        }));
    }

    private void RefreshFrequencyVisibility()
        => CustomVisitsPanel.Visibility = SelectedText(FrequencyBox).Equals("Custom", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Any mode other than Markup is labelled as a target margin. Window Cleaning also hides the
    /// fixed price panel, because that price is computed from the window rates.
    /// </summary>
    private void RefreshPricingVisibility()
    {
        var fixedPrice = SelectedText(PricingModeBox).Equals("Fixed Price", StringComparison.OrdinalIgnoreCase);
        PercentPricingPanel.Visibility = fixedPrice ? Visibility.Collapsed : Visibility.Visible;
        FixedPricePanel.Visibility = fixedPrice ? Visibility.Visible : Visibility.Collapsed;
        PricingValueLabel.Text = SelectedText(PricingModeBox).Equals("Markup", StringComparison.OrdinalIgnoreCase) ? "Markup (%)" : "Target Margin (%)";
        if (IsWindowCleaning())
        {
            FixedPricePanel.Visibility = Visibility.Collapsed;
            PricingModeBox.ToolTip = "Window Cleaning customer price is calculated from the saved Small, Medium, and Large per-window rates.";
            return;
        }
        PricingModeBox.ToolTip = null;
    }

    /// <summary>
    /// Window Cleaning swaps the building size inputs for window quantities, forces Fixed Price and
    /// locks the pricing mode. Leaving Window Cleaning re-enables the mode box without changing the
    /// selected mode.
    /// </summary>
    private void RefreshServiceSpecificVisibility(bool loadWindowDefaults)
    {
        var windowCleaning = IsWindowCleaning();
        BuildingSizePanel.Visibility = windowCleaning ? Visibility.Collapsed : Visibility.Visible;
        WindowQuantityPanel.Visibility = windowCleaning ? Visibility.Visible : Visibility.Collapsed;
        if (!windowCleaning)
        {
            PricingModeBox.IsEnabled = true;
            return;
        }

        // Saved default rates are loaded only when requested and all three rates are zero or
        // blank, so rates already entered are never overwritten.
        if (loadWindowDefaults && NumberOrZero(SmallWindowRateBox.Text) <= 0 && NumberOrZero(MediumWindowRateBox.Text) <= 0 && NumberOrZero(LargeWindowRateBox.Text) <= 0)
        {
            var rates = JanitorialSettingsService.GetWindowRates();
            SmallWindowRateBox.Text = rates.Small.ToString("0.##", CultureInfo.CurrentCulture);
            MediumWindowRateBox.Text = rates.Medium.ToString("0.##", CultureInfo.CurrentCulture);
            LargeWindowRateBox.Text = rates.Large.ToString("0.##", CultureInfo.CurrentCulture);
        }

        SetCombo(PricingModeBox, "Fixed Price");
        PricingModeBox.IsEnabled = false;
        RefreshPricingVisibility();
        UpdateWindowPrice();
    }

    private void InputChanged(object sender, TextChangedEventArgs e)
    {
        if (_loaded) RefreshPreview();
    }

    /// <summary>
    /// The null checks cover calls that arrive before these controls are assigned. Text that is not
    /// a whole number from 1 to 20 leaves the rows unchanged. Rows are rebuilt only when the count
    /// differs, and the rebuild keeps the existing rates.
    /// </summary>
    private void CrewSizeChanged(object sender, TextChangedEventArgs e)
    {
        if (CrewSizeBox == null || WorkerRateRowsPanel == null) return;
        if (!int.TryParse((CrewSizeBox.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)) return;
        if (count < 1 || count > 20) return;
        if (_workerEditors.Count != count)
            BuildWorkerRateRows(count);
        if (_loaded) RefreshPreview();
    }

    private void WindowInputChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded) return;
        UpdateWindowPrice();
        RefreshPreview();
    }

    /// <summary>
    /// The window price is copied into FixedPriceBox only for Window Cleaning, so Calculate and the
    /// saved line use the same figure.
    /// </summary>
    private void UpdateWindowPrice()
    {
        if (WindowPriceSummaryText == null) return;
        var price = WindowCustomerPrice();
        WindowPriceSummaryText.Text = $"Window price {price:C2}";
        if (IsWindowCleaning())
            FixedPriceBox.Text = price.ToString("0.00", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Window Cleaning always prices as Fixed Price at the window total, whatever the mode combo
    /// shows. Number and WorkerCount throw on invalid or negative input, and callers catch that.
    /// </summary>
    private JanitorialPricingResult Calculate()
    {
        var crew = WorkerCount(CrewSizeBox.Text);
        var laborRate = AverageWorkerRate();
        var fixedPrice = IsWindowCleaning() ? WindowCustomerPrice() : Number(FixedPriceBox.Text, 0);
        return JanitorialPricingService.Calculate(
            SelectedText(FrequencyBox),
            Number(CustomVisitsBox.Text, 0),
            crew,
            Number(HoursPerVisitBox.Text, 0),
            laborRate,
            Number(SuppliesBox.Text, 0),
            Number(EquipmentBox.Text, 0),
            Number(OtherBox.Text, 0),
            IsWindowCleaning() ? "Fixed Price" : SelectedText(PricingModeBox),
            Number(PricingValueBox.Text, 0),
            fixedPrice);
    }

    /// <summary>
    /// Any exception from Calculate, such as a non-numeric field, resets the preview to zeros and
    /// shows a hint instead of a message.
    /// </summary>
    private void RefreshPreview()
    {
        try
        {
            var result = Calculate();
            var oneTime = SelectedText(FrequencyBox).Equals("One-Time", StringComparison.OrdinalIgnoreCase);
            CostPerVisitText.Text = result.CostPerVisit.ToString("C2");
            CostPeriodLabel.Text = oneTime ? "ESTIMATED COST" : "MONTHLY COST";
            PricePeriodLabel.Text = oneTime ? "CUSTOMER PRICE" : "MONTHLY PRICE";
            MonthlyCostText.Text = result.MonthlyCost.ToString("C2");
            CustomerPriceText.Text = result.CustomerPrice.ToString("C2");
            MarginText.Text = $"{result.MarginPercent:0.0}%";
            AnnualValueText.Text = oneTime ? "One-time service" : $"Annual value {result.AnnualContractValue:C2}";
            PreviewHintText.Text = IsWindowCleaning()
                ? $"Window-rate pricing • {WindowCustomerPrice():C2} customer price"
                : oneTime
                    ? "One-time pricing"
                    : $"About {result.VisitsPerMonth:0.##} visits/month • {result.AnnualContractValue:C2} annual contract value";
        }
        catch
        {
            CostPerVisitText.Text = MonthlyCostText.Text = CustomerPriceText.Text = "$0.00";
            MarginText.Text = "0.0%";
            AnnualValueText.Text = "Annual $0.00";
            PreviewHintText.Text = IsWindowCleaning()
                ? "Enter window quantities/rates and labor or direct costs to calculate pricing."
                : "Enter labor and cost information to calculate pricing.";
        }
    }

    /// <summary>
    /// Validation errors show a warning and keep the dialog open; success sets DialogResult, which
    /// closes it.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = Calculate();
            var oneTime = SelectedText(FrequencyBox).Equals("One-Time", StringComparison.OrdinalIgnoreCase);
            var estimatedVisits = result.VisitsPerMonth;
            var laborPerVisit = result.LaborPerVisit;
            var suppliesPerVisit = Number(SuppliesBox.Text, 0);
            var equipmentPerVisit = Number(EquipmentBox.Text, 0);
            var otherPerVisit = Number(OtherBox.Text, 0);

            // The entered window rates become the saved defaults that later new Window Cleaning
            // lines load.
            if (IsWindowCleaning())
            {
                JanitorialSettingsService.SaveWindowRates(
                    Number(SmallWindowRateBox.Text, 0),
                    Number(MediumWindowRateBox.Text, 0),
                    Number(LargeWindowRateBox.Text, 0));
            }

            _working.Included = true;
            _working.Category = string.IsNullOrWhiteSpace(CategoryBox.Text) ? "Janitorial Service" : CategoryBox.Text.Trim();
            _working.WorkType = string.IsNullOrWhiteSpace(WorkTypeBox.Text)
                ? (oneTime ? "One-Time Cleaning" : "Recurring Cleaning")
                : WorkTypeBox.Text.Trim();
            _working.ItemName = string.IsNullOrWhiteSpace(SelectedText(ServiceTypeBox)) ? "Cleaning Service" : SelectedText(ServiceTypeBox).Trim();
            _working.Description = BuildDescription(result);
            // A recurring line is one unit of Month with per-visit costs scaled by estimated
            // visits. Supplies of 12 per visit at 4.33 visits per month give a material cost of
            // 51.96. A one-time line is one unit of Each at the per-visit costs.
            _working.Quantity = 1;
            _working.Unit = oneTime ? "Each" : "Month";
            _working.MaterialUnitCost = oneTime ? suppliesPerVisit : suppliesPerVisit * estimatedVisits;
            _working.LaborUnitCost = oneTime ? laborPerVisit : laborPerVisit * estimatedVisits;
            _working.EquipmentUnitCost = oneTime ? equipmentPerVisit : equipmentPerVisit * estimatedVisits;
            _working.SubcontractorUnitCost = 0;
            _working.OtherUnitCost = oneTime ? otherPerVisit : otherPerVisit * estimatedVisits;
            _working.WastePercent = 0;
            _working.MarkupPercent = result.EffectiveMarkupPercent;
            _working.SovCategory = "Cleaning / Janitorial";
            ResultLine = CloneLine(_working);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, _editing ? "Save Service" : "Add Service", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Compares the selected service text ignoring case; the pricing, visibility and save paths all
    /// branch on it.
    /// </summary>
    private bool IsWindowCleaning()
        => SelectedText(ServiceTypeBox).Equals("Window Cleaning", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sums quantity times rate for each size: 10 × 5 + 4 × 8 + 2 × 12 = 106. Unparsable or
    /// negative values count as zero and never throw.
    /// </summary>
    private double WindowCustomerPrice()
        => NumberOrZero(SmallWindowQtyBox?.Text) * NumberOrZero(SmallWindowRateBox?.Text)
         + NumberOrZero(MediumWindowQtyBox?.Text) * NumberOrZero(MediumWindowRateBox?.Text)
         + NumberOrZero(LargeWindowQtyBox?.Text) * NumberOrZero(LargeWindowRateBox?.Text);

    /// <summary>
    /// The mean of the row rates: 20, 25 and 30 give 25. A row with unparsable text counts as 0 but
    /// still counts in the divisor. With no rows yet, it falls back to the labor rate box.
    /// </summary>
    private double AverageWorkerRate()
    {
        if (_workerEditors.Count == 0) return NumberOrZero(LaborRateBox?.Text);
        return _workerEditors.Sum(x => NumberOrZero(x.RateBox.Text)) / _workerEditors.Count;
    }

    private void UpdateAverageLaborRate()
    {
        if (LaborRateBox != null) LaborRateBox.Text = AverageWorkerRate().ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Each row becomes an employee id, a tilde and the rate, and rows are joined by "|". A manual
    /// 18.5 rate is "~18.5". The rate is written in invariant culture so ParseWorkerRates reads it
    /// the same way in any locale.
    /// </summary>
    private string SerializeWorkerRates()
    {
        if (_workerEditors.Count == 0) return "";
        return string.Join("|", _workerEditors.Select(x =>
        {
            var employeeId = x.EmployeeBox.SelectedItem is EmployeeLaborChoice choice ? choice.EmployeeId : "";
            var rate = NumberOrZero(x.RateBox.Text);
            return $"{SanitizeMetaToken(employeeId)}~{rate.ToString("0.##", CultureInfo.InvariantCulture)}";
        }));
    }

    /// <summary>
    /// A missing or unparsable rate becomes 0 and a negative rate is clamped to 0. Entries keep
    /// their order, which is the row order.
    /// </summary>
    private static List<StoredWorkerRate> ParseWorkerRates(string? raw)
    {
        var rates = new List<StoredWorkerRate>();
        foreach (var part in (raw ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var pieces = part.Split('~');
            var employeeId = pieces.Length > 0 ? pieces[0].Trim() : "";
            var rate = pieces.Length > 1 && double.TryParse(pieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? Math.Max(0, parsed)
                : 0;
            rates.Add(new StoredWorkerRate(employeeId, rate));
        }
        return rates;
    }

    /// <summary>
    /// Removes every separator used by the worker-rate list and the metadata block, so an id cannot
    /// split an entry.
    /// </summary>
    private static string SanitizeMetaToken(string? value)
        => (value ?? "").Replace("|", "").Replace("~", "").Replace(";", "").Replace("]", "");

    /// <summary>
    /// Tries the current culture, then invariant culture. The 1 to 20 range matches the row clamp
    /// in BuildWorkerRateRows and the check in CrewSizeChanged.
    /// </summary>
    private static int WorkerCount(string? raw)
    {
        if (!int.TryParse((raw ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value)
            && !int.TryParse((raw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            throw new InvalidOperationException("Workers per Visit must be a whole number.");
        if (value < 1 || value > 20)
            throw new InvalidOperationException("Workers per Visit must be between 1 and 20.");
        return value;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Strips "$" and, unless comma is the decimal separator, thousands commas, so "$1,250.50"
    /// reads as 1250.5 where the decimal separator is a period. Blank input returns min. Unparsable
    /// input or a value below min throws InvalidOperationException.
    /// </summary>
    private static double Number(string? raw, double min)
    {
        var clean = (raw ?? "").Trim().Replace("$", "");
        if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",") clean = clean.Replace(",", "");
        if (string.IsNullOrWhiteSpace(clean)) return min;
        if (!double.TryParse(clean, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            && !double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            throw new InvalidOperationException("Enter numbers only in the janitorial quantity, labor, cost, and pricing fields.");
        if (value < min)
            throw new InvalidOperationException($"Janitorial values cannot be less than {min:0.##}.");
        return value;
    }

    /// <summary>
    /// The same cleanup as Number, but this version never throws: unparsable text gives 0 and
    /// negatives are clamped to 0.
    /// </summary>
    private static double NumberOrZero(string? raw)
    {
        var clean = (raw ?? "").Trim().Replace("$", "");
        if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",") clean = clean.Replace(",", "");
        if (double.TryParse(clean, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            || double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return Math.Max(0, value);
        return 0;
    }

    /// <summary>
    /// Returns the content of the selected item, or the combo text when no item is selected.
    /// </summary>
    private static string SelectedText(ComboBox box)
    {
        if (box.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? "";
        return box.Text ?? "";
    }

    /// <summary>
    /// Matches item content ignoring case. When no item matches, it falls back to assigning Text,
    /// which SelectedText returns while nothing is selected.
    /// </summary>
    private static void SetCombo(ComboBox box, string value)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem comboItem && string.Equals(comboItem.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = comboItem;
                return;
            }
        }
        box.Text = value;
    }

    /// <summary>
    /// Copies the scalar fields, and passes material, labor and equipment details through the row's
    /// Apply methods only when each list is non-empty.
    /// </summary>
    private static ConstructionEstimateLineRow CloneLine(ConstructionEstimateLineRow source)
    {
        var clone = new ConstructionEstimateLineRow
        {
            Included = source.Included,
            Category = source.Category,
            WorkType = source.WorkType,
            ItemName = source.ItemName,
            Description = source.Description,
            Quantity = source.Quantity,
            Unit = source.Unit,
            MaterialUnitCost = source.MaterialUnitCost,
            LaborUnitCost = source.LaborUnitCost,
            EquipmentUnitCost = source.EquipmentUnitCost,
            SubcontractorUnitCost = source.SubcontractorUnitCost,
            OtherUnitCost = source.OtherUnitCost,
            WastePercent = source.WastePercent,
            MarkupPercent = source.MarkupPercent,
            SovCategory = source.SovCategory
        };
        if (source.MaterialDetails.Count > 0) clone.ApplyMaterialDetails(source.MaterialDetails);
        if (source.LaborDetails.Count > 0) clone.ApplyLaborDetails(source.LaborDetails, source.LaborBurdenPercent);
        if (source.EquipmentDetails.Count > 0) clone.ApplyEquipmentDetails(source.EquipmentDetails);
        return clone;
    }

    /// <summary>
    /// Display is what each worker combo box shows, and HourlyRate has already been rounded to
    /// cents.
    /// </summary>
    private sealed record EmployeeLaborChoice(string EmployeeId, string Display, double HourlyRate);
    /// <summary>
    /// One parsed entry of the serialized worker-rate list; EmployeeId is empty for a manual rate.
    /// </summary>
    private sealed record StoredWorkerRate(string EmployeeId, double Rate);
    /// <summary>
    /// Holds the two input controls of one worker row, so the serialize and average methods can
    /// read them without walking the panel.
    /// </summary>
    private sealed record WorkerRateEditor(ComboBox EmployeeBox, TextBox RateBox);
}
