/*
 * Runs the estimator screen for two business profiles. A construction panel prices painting: it
 * turns areas, counts and production rates into hours, gallons, cost and a marked-up price. A
 * janitorial panel builds a room list, weights each room by condition and clean-type multipliers,
 * and lets a typed final price override the calculated one. The calculate, print, quote and
 * default-saving actions reparse the text boxes through Number and WholeNumber, so bad input
 * becomes an InvalidOperationException shown in a warning box. The cleaning side snapshots each
 * mode's inputs when it switches between standard and walkthrough mode, and carries finished
 * estimates into saved records, quotes, jobs and invoice drafts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class EstimatorView : UserControl
{
    /// <summary>
    /// Latest painting result; CalculatePainting replaces it after each successful parse and
    /// calculation.
    /// </summary>
    private PaintingEstimate? _painting;
    /// <summary>
    /// Latest cleaning result; CalculateCleaning replaces it after all inputs parse and at least
    /// one priceable item exists.
    /// </summary>
    private CleaningEstimate? _cleaning;
    /// <summary>
    /// Bound to the room grid in the constructor, so grid edits write straight into these row
    /// objects. In standard mode GenerateCleaningRooms rebuilds it from the room counts; in
    /// walkthrough mode rows are added and removed by hand.
    /// </summary>
    private readonly ObservableCollection<CleaningRoomRow> _cleaningRooms = [];
    /// <summary>
    /// True in blank walkthrough mode. There GenerateCleaningRooms does nothing, so hand-made areas
    /// are never replaced from the room-count boxes.
    /// </summary>
    private bool _cleaningWalkthroughMode;
    /// <summary>
    /// Raised only while SetCleaningCustomerPriceText writes the price box, so the TextChanged
    /// handler can tell a code write from typing.
    /// </summary>
    private bool _updatingCleaningPriceBox;
    /// <summary>
    /// When true, CalculateCleaning reads the final price from the price box instead of writing the
    /// calculated price into it.
    /// </summary>
    private bool _cleaningPriceOverridden;
    /// <summary>
    /// Empty until a walkthrough is saved or opened; the save request passes it through, and the
    /// save result replaces it.
    /// </summary>
    private string _activeWalkthroughId = "";
    private string _activeWalkthroughNo = "";
    /// <summary>
    /// Inputs of the standard mode, captured when leaving it and restored when returning; null
    /// until standard mode is first left.
    /// </summary>
    private CleaningModeState? _standardCleaningState;
    /// <summary>
    /// Inputs of the walkthrough mode; refreshed after each walkthrough save or load so a later
    /// switch back restores the saved version.
    /// </summary>
    private CleaningModeState? _walkthroughCleaningState;
    /// <summary>
    /// Scope fingerprint taken when a manual price was typed; CalculateCleaning compares it with
    /// the current fingerprint to flag a stale override. Empty means no baseline, so no stale
    /// warning.
    /// </summary>
    private string _cleaningOverrideScopeFingerprint = "";
    /// <summary>
    /// Joined warning text from the last CalculateCleaning; ConfirmCleaningPriceWarnings asks only
    /// when it is non-empty.
    /// </summary>
    private string _cleaningPriceWarning = "";
    /// <summary>
    /// Record id returned by SaveSimpleEstimate; empty before the first save of the current
    /// estimate, and passed back in on each later save.
    /// </summary>
    private string _activeEstimateId = "";
    /// <summary>
    /// An empty value makes EnsureCleaningEstimateStarted prompt for a new estimate before
    /// printing, saving, quoting or creating a job.
    /// </summary>
    private string _activeEstimateNo = "";
    private DateTime _activeEstimateDate = DateTime.Today;
    /// <summary>
    /// Job number produced by the last job conversion in this view; CreateCleaningJob uses it to
    /// refuse a second conversion and InvoiceCleaningCustomer_Click requires it.
    /// </summary>
    private string _linkedCleaningJobNo = "";
    /// <summary>
    /// Re-entrancy guard: set while a deferred customer-onboarding dialog is queued or open, so
    /// further focus losses do not queue another.
    /// </summary>
    private bool _resolvingCustomer;

    /// <summary>
    /// The grid is bound before any defaults load. ConfigureForBusinessType runs last because, for
    /// construction, it loads the painting defaults and then calculates from those boxes.
    /// </summary>
    public EstimatorView()
    {
        InitializeComponent();
        CleaningRoomGrid.ItemsSource = _cleaningRooms;
        LoadCustomers();
        ConfigureForBusinessType();
    }

    /// <summary>
    /// Matching is on the exact profile text. Any other profile hides both panels and the New
    /// Estimate button and leaves the headings as they are.
    /// </summary>
    private void ConfigureForBusinessType()
    {
        string businessType = BusinessProfileService.Current;
        BusinessBadge.Text = businessType;

        bool construction = businessType == "Construction & Trades";
        bool cleaning = businessType == "Cleaning / Janitorial";
        ConstructionPanel.Visibility = construction ? Visibility.Visible : Visibility.Collapsed;
        CleaningPanel.Visibility = cleaning ? Visibility.Visible : Visibility.Collapsed;
        NewEstimateButton.Visibility = construction || cleaning
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (construction)
        {
            HeadingText.Text = "Construction Estimator";
            SubheadingText.Text =
                "Click New Estimate, enter the basics once, then build the scope and carry it forward to Quote, Job, and Invoice.";
            // The defaults must be loaded before CalculatePainting, which parses these boxes and
            // throws if one holds text that is not a number.
            LoadPaintingDefaults();
            CalculatePainting();
        }
        else if (cleaning)
        {
            HeadingText.Text = "Janitorial Estimator";
            SubheadingText.Text =
                "Click New Estimate, enter the basics once, then add services with frequency, labor, supplies, and pricing.";
            EstimateContextText.Text = "New progressive janitorial workflow";
            // The cleaning panel is not calculated at load; CalculateCleaning would throw while no
            // rooms, windows or hours are entered.
            LoadCleaningDefaults();
        }
    }

    /// <summary>
    /// Refills the customer list from column 0 of each row the query returns. If an exception
    /// occurs, the list keeps whatever rows were added before it.
    /// </summary>
    private void LoadCustomers()
    {
        try
        {
            CustomerBox.Items.Clear();
            using var q = ViewReadQueryService.Create("EstimatorView.xaml.Q01");
            using var r = q.ExecuteReader();
            while (r.Read()) CustomerBox.Items.Add(r.GetString(0));
        }
        catch { }
    }

    /// <summary>
    /// Strict parse for calculations: the text is trimmed and dollar signs are removed, then it is
    /// parsed with the current culture and then the invariant culture. An empty or unparsable box
    /// throws with the label; so does a value below min. For example, "$1,250.50" under en-US gives
    /// 1250.5, while "0" against min 0.01 throws "cannot be less than 0.01".
    /// </summary>
    private static double Number(TextBox box, string label, double min = 0)
    {
        // Commas are removed before parsing only where the comma is not the decimal separator, so
        // "1,5" stays 1.5 there.
        string raw = (box.Text ?? "").Trim().Replace("$", "");
        if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",") raw = raw.Replace(",", "");
        // The invariant fallback lets "1.5" parse where the comma is the decimal separator,
        // because there the current-culture parse rejects the dot.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) &&
            !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            throw new InvalidOperationException(label + " must be a number.");
        if (value < min) throw new InvalidOperationException($"{label} cannot be less than {min:0.##}.");
        return value;
    }

    /// <summary>
    /// Integer parse with no dollar-sign or comma stripping. "2.0" and "" both throw, and the range
    /// check is inclusive, so with the default max of 50, "51" throws.
    /// </summary>
    private static int WholeNumber(TextBox box, string label, int min = 0, int max = 50)
    {
        string raw = (box.Text ?? "").Trim();
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out int value) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            throw new InvalidOperationException(label + " must be a whole number.");
        if (value < min || value > max) throw new InvalidOperationException($"{label} must be between {min} and {max}.");
        return value;
    }


    /// <summary>
    /// A selected ComboBoxItem wins; otherwise the editable text is used, so a typed value counts
    /// when nothing is selected.
    /// </summary>
    private static string SelectedText(ComboBox box) =>
        box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? "" : box.Text ?? "";

    /// <summary>
    /// Prompts for customer, project and estimate number, then opens the matching builder window
    /// modally. It does not set _activeEstimateNo, so the inline cleaning panel still prompts
    /// through EnsureCleaningEstimateStarted later.
    /// </summary>
    private void NewEstimate_Click(object sender, RoutedEventArgs e)
    {
        string businessType = BusinessProfileService.Current;
        var owner = Window.GetWindow(this);
        var start = new EstimateStartWindow(
            businessType,
            CustomerBox.Text.Trim(),
            ProjectNameBox.Text.Trim());
        if (owner != null) start.Owner = owner;
        // A cancelled dialog or a missing result leaves every box unchanged.
        if (start.ShowDialog() != true || start.Result == null) return;

        EstimateStartInfo info = start.Result;
        CustomerBox.Text = info.Customer;
        ProjectNameBox.Text = info.Project;
        EstimateContextText.Text =
            $"{info.EstimateNo}  •  {info.Customer}  •  {info.Date:MM/dd/yyyy}";

        if (businessType == "Construction & Trades")
        {
            var builder = new ConstructionEstimatorWindow(
                info.Customer, info.Project, info.EstimateNo, info.Date);
            if (owner != null) builder.Owner = owner;
            builder.ShowDialog();
        }
        else if (businessType == "Cleaning / Janitorial")
        {
            var builder = new JanitorialEstimatorWindow(
                info.Customer, info.Project, info.EstimateNo, info.Date);
            if (owner != null) builder.Owner = owner;
            builder.ShowDialog();
        }
    }

    /// <summary>
    /// Runs when the customer box loses focus and offers onboarding for a name that does not exist
    /// yet. Blank names, known customers and calls made while a resolution is pending are ignored.
    /// </summary>
    private void CustomerBox_LostFocus(object sender, RoutedEventArgs e)
    {
        string customer = CustomerBox.Text.Trim();
        if (_resolvingCustomer || string.IsNullOrWhiteSpace(customer) ||
            EstimateWorkflowService.CustomerExists(customer)) return;
        Window? owner = Window.GetWindow(this);
        if (owner is null) return;

        _resolvingCustomer = true;
        // The dialog is deferred through the dispatcher so it opens after the focus change
        // finishes. The finally block resets the guard even when the dialog throws or returns
        // nothing.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                string? resolved = CustomerOnboardingDialog.Resolve(owner, customer);
                if (string.IsNullOrWhiteSpace(resolved)) return;
                // The list is reloaded before the text is set, so the resolved name is present
                // among the items it is set to.
                LoadCustomers();
                CustomerBox.Text = resolved;
            }
            finally { _resolvingCustomer = false; }
        });
    }

    /// <summary>
    /// Requires the Jobs/Edit permission and passes the current customer and project into a modal
    /// construction builder.
    /// </summary>
    private void OpenConstructionBuilder_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "open the construction estimate builder")) return;
        var window = new ConstructionEstimatorWindow(CustomerBox.Text.Trim(), ProjectNameBox.Text.Trim())
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Same permission gate as the construction builder; the owner is set only when this control is
    /// hosted in a window.
    /// </summary>
    private void OpenJanitorialEstimator_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "open the janitorial estimate builder")) return;
        var window = new JanitorialEstimatorWindow(
            CustomerBox.Text.Trim(), ProjectNameBox.Text.Trim());
        var owner = Window.GetWindow(this);
        if (owner != null) window.Owner = owner;
        window.ShowDialog();
    }

    /// <summary>
    /// Manual recalculation; a parse or range error from any input box ends up in the warning box
    /// and the status text stays unchanged.
    /// </summary>
    private void CalculatePainting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CalculatePainting();
            PaintStatusText.Text = "Estimate recalculated.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Painting Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Parses all painting inputs, derives hours, gallons, cost, marked-up price, profit and
    /// margin, stores the result in _painting and updates the result labels. Any bad box throws
    /// before state or labels change.
    /// </summary>
    private PaintingEstimate CalculatePainting()
    {
        double wall = Number(PaintWallSqFtBox, "Wall Area");
        double ceiling = Number(PaintCeilingSqFtBox, "Ceiling Area");
        double trim = Number(PaintTrimLfBox, "Trim / Baseboard");
        double doors = Number(PaintDoorsBox, "Doors");
        double windows = Number(PaintWindowsBox, "Windows");
        // Coats and the three rate boxes below that feed divisions have a minimum of 0.01, so none
        // of the divisors can be zero.
        double coats = Number(PaintCoatsBox, "Coats", 0.01);
        double areaRate = Number(PaintSqFtPerHourBox, "Area Production", 0.01);
        double trimRate = Number(PaintTrimLfPerHourBox, "Trim Production", 0.01);
        double doorHours = Number(PaintDoorHoursBox, "Labor Hours per Door");
        double windowHours = Number(PaintWindowHoursBox, "Labor Hours per Window");
        double prep = Number(PaintPrepHoursBox, "Prep / Masking Hours");
        double laborRate = Number(PaintLaborRateBox, "Labor Cost per Hour");
        double coverage = Number(PaintCoverageBox, "Paint Coverage", 0.01);
        double paintCost = Number(PaintCostPerGallonBox, "Paint Cost per Gallon");
        double otherMaterials = Number(PaintOtherMaterialsBox, "Other Materials");
        double markup = Number(PaintMarkupBox, "Markup");
        double minimum = Number(PaintMinimumPriceBox, "Minimum Customer Price");

        // Worked example with the loaded defaults: 1000 wall sq. ft. and 2 coats give 2000 covered
        // sq. ft., so ceiling(2000/350) = 6 gallons. Hours are 2000/150 + 4 prep = 17.33, labor is
        // 17.33 × 35 = 606.67, materials are 6 × 45 + 100 = 370, and cost is 976.67. With a 30%
        // markup the price is 1269.67, so profit is 293.00 and the margin is 23.1%.
        double coveredSqFt = (wall + ceiling) * coats;
        // Gallons are rounded up to whole cans; zero covered area gives zero gallons instead of a
        // division result.
        double gallons = coveredSqFt <= 0 ? 0 : Math.Ceiling(coveredSqFt / coverage);
        // Trim, door and window labor scale with the number of coats; prep hours are added once,
        // whatever the coat count.
        double laborHours = coveredSqFt / areaRate + trim * coats / trimRate +
                            doors * doorHours * coats + windows * windowHours * coats + prep;
        double laborCost = laborHours * laborRate;
        double materialCost = gallons * paintCost + otherMaterials;
        double cost = laborCost + materialCost;
        double calculated = cost * (1 + markup / 100);
        // The minimum price acts as a floor. Markup applies to labor and materials together, and
        // profit is measured from the floored price.
        double customer = Math.Max(minimum, calculated);
        double profit = customer - cost;
        // The margin is forced to 0 when the price rounds to zero cents, which can happen only
        // with a zero cost and a zero minimum.
        double margin = customer <= 0.004 ? 0 : profit / customer * 100;

        _painting = new PaintingEstimate(
            SelectedText(PaintProjectTypeBox), wall, ceiling, trim, doors, windows, coats,
            gallons, laborHours, laborCost, materialCost, cost, markup, customer, profit, margin);

        PaintLaborHoursText.Text = laborHours.ToString("N2");
        PaintGallonsText.Text = gallons.ToString("N0");
        PaintCostText.Text = cost.ToString("C2");
        PaintProfitText.Text = $"{profit:C2} / {margin:0.0}%";
        PaintPriceText.Text = customer.ToString("C2");
        return _painting;
    }

    /// <summary>
    /// Recalculates before printing so the sheet matches the boxes on screen, and refuses to print
    /// a zero price. The ceiling, trim, door and window lines print "Not included" when their
    /// quantity is zero.
    /// </summary>
    private void PrintPaintingEstimate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var estimate = CalculatePainting();
            if (estimate.CustomerPrice <= 0)
                throw new InvalidOperationException("The customer price must be greater than zero before printing the estimate.");

            var scopeLines = new List<EstimateScopeLine>
            {
                new("Walls", $"{estimate.WallSqFt:N0} sq. ft.", $"{estimate.Coats:0.##} coat(s)"),
                new("Ceilings", $"{estimate.CeilingSqFt:N0} sq. ft.",
                    estimate.CeilingSqFt > 0 ? $"{estimate.Coats:0.##} coat(s)" : "Not included"),
                new("Trim / Baseboard", $"{estimate.TrimLf:N0} linear ft.",
                    estimate.TrimLf > 0 ? "Included" : "Not included"),
                new("Doors", $"{estimate.Doors:N0}", estimate.Doors > 0 ? "Included" : "Not included"),
                new("Windows", $"{estimate.Windows:N0}", estimate.Windows > 0 ? "Included" : "Not included")
            };

            // The owning window is passed to the print service together with the model.
            EstimatePrintService.Print(new EstimatePrintModel(
                "Painting",
                CustomerBox.Text.Trim(),
                ProjectNameBox.Text.Trim(),
                estimate.ProjectType,
                $"Estimated paint: {estimate.Gallons:N0} gallon(s)",
                estimate.CustomerPrice,
                scopeLines,
                "Estimate is based on the scope shown above. Changes in scope may require a revised quote."), Window.GetWindow(this));
            PaintStatusText.Text = "Estimate sent to printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Print Painting Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Requires Jobs/Create. The order matters: recalculate, then make sure the customer exists
    /// (which may open the onboarding dialog and throws if it is declined), then reject a zero
    /// price. The revenue account lookup runs before the quote editor opens, so its failure also
    /// lands in the warning box.
    /// </summary>
    private void CreatePaintingQuote_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Create"), "create a quote from an estimate")) return;
        try
        {
            PaintingEstimate estimate = CalculatePainting();
            EnsureCustomer();
            if (estimate.CustomerPrice <= 0)
                throw new InvalidOperationException("The customer price must be greater than zero before creating a quote.");
            string project = ProjectNameBox.Text.Trim();
            // For example, a project type of Interior with project Kitchen gives "Painting -
            // Interior - Kitchen"; a blank project drops the second separator.
            string description = "Painting - " + estimate.ProjectType +
                                 (string.IsNullOrWhiteSpace(project) ? "" : " - " + project);
            string notes = $"Scope: {estimate.WallSqFt:N0} wall sq. ft.; {estimate.CeilingSqFt:N0} ceiling sq. ft.; {estimate.TrimLf:N0} trim lf; {estimate.Doors:N0} doors; {estimate.Windows:N0} windows; {estimate.Coats:0.##} coat(s). Estimated {estimate.Gallons:N0} gallon(s).";
            OpenQuote("PAINT-EST", description, estimate.CustomerPrice,
                SalesRevenueAccountService.RequireServiceItemRevenueGl("PROJECT", "Painting estimate quote"), notes);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Painting Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Requires Jobs/Edit. CalculatePainting runs first so nothing is saved unless every box
    /// parses. Only the production, cost, markup and minimum boxes are persisted; area and count
    /// boxes are per job and not saved.
    /// </summary>
    private void SavePaintingDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "save estimator defaults")) return;
        try
        {
            CalculatePainting();
            Save("Estimator.Paint.AreaProduction", PaintSqFtPerHourBox.Text);
            Save("Estimator.Paint.TrimProduction", PaintTrimLfPerHourBox.Text);
            Save("Estimator.Paint.DoorHours", PaintDoorHoursBox.Text);
            Save("Estimator.Paint.WindowHours", PaintWindowHoursBox.Text);
            Save("Estimator.Paint.PrepHours", PaintPrepHoursBox.Text);
            Save("Estimator.Paint.LaborRate", PaintLaborRateBox.Text);
            Save("Estimator.Paint.Coverage", PaintCoverageBox.Text);
            Save("Estimator.Paint.PaintCost", PaintCostPerGallonBox.Text);
            Save("Estimator.Paint.OtherMaterials", PaintOtherMaterialsBox.Text);
            Save("Estimator.Paint.Markup", PaintMarkupBox.Text);
            Save("Estimator.Paint.Minimum", PaintMinimumPriceBox.Text);
            PaintStatusText.Text = "Painting defaults saved for this company.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Painting Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Fills the rate and cost boxes from company settings, using the shown fallback text when a
    /// key has never been saved.
    /// </summary>
    private void LoadPaintingDefaults()
    {
        PaintSqFtPerHourBox.Text = Get("Estimator.Paint.AreaProduction", "150");
        PaintTrimLfPerHourBox.Text = Get("Estimator.Paint.TrimProduction", "40");
        PaintDoorHoursBox.Text = Get("Estimator.Paint.DoorHours", "1.5");
        PaintWindowHoursBox.Text = Get("Estimator.Paint.WindowHours", "0.5");
        PaintPrepHoursBox.Text = Get("Estimator.Paint.PrepHours", "4");
        PaintLaborRateBox.Text = Get("Estimator.Paint.LaborRate", "35");
        PaintCoverageBox.Text = Get("Estimator.Paint.Coverage", "350");
        PaintCostPerGallonBox.Text = Get("Estimator.Paint.PaintCost", "45");
        PaintOtherMaterialsBox.Text = Get("Estimator.Paint.OtherMaterials", "100");
        PaintMarkupBox.Text = Get("Estimator.Paint.Markup", "30");
        PaintMinimumPriceBox.Text = Get("Estimator.Paint.Minimum", "0");
    }

    /// <summary>
    /// Switches back to the standard room-count mode. The walkthrough inputs are captured only when
    /// leaving walkthrough mode, so a repeated click does not overwrite them. The saved standard
    /// state is restored if one exists; otherwise rooms are built from the counts. The mode is
    /// already switched if the following CalculateCleaning throws.
    /// </summary>
    private void StandardCleaningMode_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "change cleaning estimate mode")) return;
        try
        {
            if (_cleaningWalkthroughMode) _walkthroughCleaningState = CaptureCleaningModeState();
            SetCleaningEstimatorMode(false);
            if (_standardCleaningState is not null)
                RestoreCleaningModeState(_standardCleaningState);
            else
                GenerateCleaningRooms(preserveExisting: true);
            CalculateCleaning();
            // The message mentions preserved walkthrough data only when a walkthrough snapshot
            // exists.
            CleaningStatusText.Text = _walkthroughCleaningState is null
                ? "Standard room-count estimate ready."
                : "Standard estimate restored. Your walkthrough data is preserved and will return when you switch back.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cleaning Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Enters walkthrough mode. Coming from standard mode, the standard inputs are captured first,
    /// and an earlier walkthrough snapshot is restored without recalculating. Clicking while
    /// already in walkthrough mode skips the restore and starts a fresh blank sheet, clearing
    /// rooms, counts, price override and the active walkthrough id.
    /// </summary>
    private void BlankWalkthroughMode_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "change cleaning estimate mode")) return;
        try
        {
            bool wasWalkthrough = _cleaningWalkthroughMode;
            if (!wasWalkthrough)
                _standardCleaningState = CaptureCleaningModeState();
            SetCleaningEstimatorMode(true);

            if (!wasWalkthrough && _walkthroughCleaningState is not null)
            {
                RestoreCleaningModeState(_walkthroughCleaningState);
                CleaningStatusText.Text = "Walkthrough restored. Standard estimate data remains preserved.";
                return;
            }

            _cleaningRooms.Clear();
            // All room and window counts are zeroed so standard-mode quantities do not carry into
            // the walkthrough's printed summary and fingerprint.
            CleaningBedroomsBox.Text = CleaningBathroomsBox.Text = CleaningKitchensBox.Text =
                CleaningLivingRoomsBox.Text = CleaningDiningRoomsBox.Text = CleaningOfficesBox.Text =
                CleaningLaundryRoomsBox.Text = CleaningOtherRoomsBox.Text = "0";
            CleaningSmallWindowsBox.Text = CleaningMediumWindowsBox.Text =
                CleaningLargeWindowsBox.Text = CleaningSlidingDoorsBox.Text = "0";
            CleaningCommonHoursBox.Text = CleaningExtraHoursBox.Text = "0";
            // The override state is cleared before the price box is emptied, and the guarded
            // setter keeps that empty write from being treated as typing.
            _cleaningPriceOverridden = false;
            _cleaningOverrideScopeFingerprint = "";
            SetCleaningCustomerPriceText("");
            CleaningCalculatedPriceText.Text = "$0.00";
            CleaningPriceAdjustmentText.Text = "Adjustment: $0.00";
            CleaningPriceWarningText.Text = "";
            CleaningWalkthroughDateBox.SelectedDate = DateTime.Today;
            // A frequency is selected only if none is, and an address is suggested only for a
            // blank address box, so values the user already entered are kept.
            if (CleaningFrequencyBox.SelectedIndex < 0) CleaningFrequencyBox.SelectedIndex = 0;
            if (string.IsNullOrWhiteSpace(CleaningWalkthroughAddressBox.Text))
                CleaningWalkthroughAddressBox.Text = SuggestedCustomerAddress(CustomerBox.Text.Trim());
            _activeWalkthroughId = "";
            _activeWalkthroughNo = "";
            CleaningWalkthroughRecordText.Text = "Unsaved walkthrough";
            // A new walkthrough starts with one "Area 1" row at zero base hours.
            AddWalkthroughArea();
            CleaningStatusText.Text =
                "Blank walkthrough started. The standard estimate was preserved and can be restored without losing data.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cleaning Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sets only the flag, the labels and the panel visibility; callers capture and restore data
    /// themselves. Room names are editable only in walkthrough mode, because standard mode matches
    /// rows and default hours by their generated names.
    /// </summary>
    private void SetCleaningEstimatorMode(bool walkthrough)
    {
        _cleaningWalkthroughMode = walkthrough;
        CleaningModeText.Text = walkthrough ? "Blank Walkthrough" : "Standard Estimate";
        CleaningWalkthroughActionsPanel.Visibility =
            walkthrough ? Visibility.Visible : Visibility.Collapsed;
        CleaningWalkthroughDetailsPanel.Visibility =
            walkthrough ? Visibility.Visible : Visibility.Collapsed;
        CleaningRoomNameColumn.IsReadOnly = !walkthrough;
    }

    /// <summary>
    /// The pending grid edit is committed first so the snapshot includes a half-typed cell. Boxes
    /// are stored as raw text, and rooms are cloned so later grid edits do not change the snapshot.
    /// Rate, cost, markup, discount, minimum and per-room default hour boxes are not captured and
    /// stay shared between modes.
    /// </summary>
    private CleaningModeState CaptureCleaningModeState()
    {
        CommitRoomGrid();
        return new CleaningModeState
        {
            ServiceType = SelectedText(CleaningServiceTypeBox),
            SquareFeet = CleaningSqFtBox.Text,
            CrewSize = CleaningCrewSizeBox.Text,
            CommonHours = CleaningCommonHoursBox.Text,
            ExtraHours = CleaningExtraHoursBox.Text,
            Bedrooms = CleaningBedroomsBox.Text,
            Bathrooms = CleaningBathroomsBox.Text,
            Kitchens = CleaningKitchensBox.Text,
            LivingRooms = CleaningLivingRoomsBox.Text,
            DiningRooms = CleaningDiningRoomsBox.Text,
            Offices = CleaningOfficesBox.Text,
            LaundryRooms = CleaningLaundryRoomsBox.Text,
            OtherRooms = CleaningOtherRoomsBox.Text,
            SmallWindows = CleaningSmallWindowsBox.Text,
            MediumWindows = CleaningMediumWindowsBox.Text,
            LargeWindows = CleaningLargeWindowsBox.Text,
            SlidingDoors = CleaningSlidingDoorsBox.Text,
            CustomerPrice = CleaningCustomerPriceBox.Text,
            PriceOverridden = _cleaningPriceOverridden,
            OverrideScopeFingerprint = _cleaningOverrideScopeFingerprint,
            WalkthroughId = _activeWalkthroughId,
            WalkthroughNo = _activeWalkthroughNo,
            PropertyAddress = CleaningWalkthroughAddressBox.Text,
            WalkthroughDate = CleaningWalkthroughDateBox.SelectedDate ?? DateTime.Today,
            Frequency = CleaningFrequencyBox.Text,
            WalkthroughNotes = CleaningWalkthroughNotesBox.Text,
            Rooms = _cleaningRooms.Select(CloneRoom).ToList()
        };
    }

    /// <summary>
    /// The override flag and fingerprint are set before the price text, and the guarded setter
    /// keeps the TextChanged handler from replacing that fingerprint. Rooms are cloned again, so
    /// the stored state can be restored more than once. The mode flag is not changed here.
    /// </summary>
    private void RestoreCleaningModeState(CleaningModeState state)
    {
        SetComboText(CleaningServiceTypeBox, state.ServiceType);
        CleaningSqFtBox.Text = state.SquareFeet;
        CleaningCrewSizeBox.Text = state.CrewSize;
        CleaningCommonHoursBox.Text = state.CommonHours;
        CleaningExtraHoursBox.Text = state.ExtraHours;
        CleaningBedroomsBox.Text = state.Bedrooms;
        CleaningBathroomsBox.Text = state.Bathrooms;
        CleaningKitchensBox.Text = state.Kitchens;
        CleaningLivingRoomsBox.Text = state.LivingRooms;
        CleaningDiningRoomsBox.Text = state.DiningRooms;
        CleaningOfficesBox.Text = state.Offices;
        CleaningLaundryRoomsBox.Text = state.LaundryRooms;
        CleaningOtherRoomsBox.Text = state.OtherRooms;
        CleaningSmallWindowsBox.Text = state.SmallWindows;
        CleaningMediumWindowsBox.Text = state.MediumWindows;
        CleaningLargeWindowsBox.Text = state.LargeWindows;
        CleaningSlidingDoorsBox.Text = state.SlidingDoors;
        _cleaningPriceOverridden = state.PriceOverridden;
        _cleaningOverrideScopeFingerprint = state.OverrideScopeFingerprint;
        SetCleaningCustomerPriceText(state.CustomerPrice);
        _activeWalkthroughId = state.WalkthroughId;
        _activeWalkthroughNo = state.WalkthroughNo;
        CleaningWalkthroughAddressBox.Text = state.PropertyAddress;
        CleaningWalkthroughDateBox.SelectedDate = state.WalkthroughDate;
        CleaningFrequencyBox.Text = state.Frequency;
        CleaningWalkthroughNotesBox.Text = state.WalkthroughNotes;
        CleaningWalkthroughRecordText.Text =
            string.IsNullOrWhiteSpace(_activeWalkthroughNo) ? "Unsaved walkthrough" : _activeWalkthroughNo;
        _cleaningRooms.Clear();
        foreach (CleaningRoomRow room in state.Rooms.Select(CloneRoom)) _cleaningRooms.Add(room);
        // CleaningRoomRow has no change notification, so the grid is refreshed explicitly after
        // the collection is repopulated.
        CleaningRoomGrid.Items.Refresh();
    }

    /// <summary>
    /// Field-by-field copy; a property added to CleaningRoomRow is lost across mode switches unless
    /// it is copied here as well.
    /// </summary>
    private static CleaningRoomRow CloneRoom(CleaningRoomRow room) => new()
    {
        Included = room.Included,
        RoomName = room.RoomName,
        CleanType = room.CleanType,
        Condition = room.Condition,
        BaseHours = room.BaseHours,
        ExtraHours = room.ExtraHours,
        SmallWindows = room.SmallWindows,
        MediumWindows = room.MediumWindows,
        LargeWindows = room.LargeWindows,
        AddOnCharge = room.AddOnCharge,
        Notes = room.Notes
    };

    /// <summary>
    /// Selects the first item whose ComboBoxItem content, or whose own ToString, equals the value
    /// ignoring case. With no match the value is assigned to Text instead.
    /// </summary>
    private static void SetComboText(ComboBox box, string value)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem comboItem &&
                string.Equals(comboItem.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = comboItem;
                return;
            }

            if (string.Equals(item?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
        box.Text = value;
    }

    /// <summary>
    /// Builds a single-line address from the first row the query returns for the customer name.
    /// Columns 1 and 2 are joined with ", " and blank parts are dropped, so parts A, B, C and D
    /// give "A B, C D", and a blank C gives "A B D". It returns "" for a blank customer or no row.
    /// </summary>
    private static string SuggestedCustomerAddress(string customer)
    {
        if (string.IsNullOrWhiteSpace(customer)) return "";
        using var q = ViewReadQueryService.Create("EstimatorView.xaml.Q02");
        q.Parameters.AddWithValue("$name", customer);
        using var r = q.ExecuteReader();
        if (!r.Read()) return "";
        string street = r.GetString(0).Trim();
        string cityState = string.Join(", ", new[] { r.GetString(1).Trim(), r.GetString(2).Trim() }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        string zip = r.GetString(3).Trim();
        return string.Join(" ", new[] { street, cityState, zip }
            .Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
    }

    private void AddWalkthroughArea_Click(object sender, RoutedEventArgs e) => AddWalkthroughArea();

    /// <summary>
    /// The new name comes from the current row count. After a removal, numbers can repeat: with
    /// three areas, removing "Area 2" and adding again gives a second "Area 3". Zero base hours
    /// mean a new area adds nothing to the price until hours are entered.
    /// </summary>
    private void AddWalkthroughArea()
    {
        int next = _cleaningRooms.Count + 1;
        var room = new CleaningRoomRow
        {
            Included = true,
            RoomName = $"Area {next}",
            CleanType = "Estimate Default",
            Condition = "Standard",
            BaseHours = 0
        };
        _cleaningRooms.Add(room);
        CleaningRoomGrid.SelectedItem = room;
        CleaningRoomGrid.ScrollIntoView(room);
    }

    /// <summary>
    /// Standard-mode rows come from the counts and would be regenerated, so removal works only in
    /// walkthrough mode.
    /// </summary>
    private void RemoveWalkthroughArea_Click(object sender, RoutedEventArgs e)
    {
        if (!_cleaningWalkthroughMode) return;
        if (CleaningRoomGrid.SelectedItem is CleaningRoomRow room) _cleaningRooms.Remove(room);
    }

    /// <summary>
    /// Requires Jobs/Edit; it saves with status "Draft" and shows the confirmation message.
    /// </summary>
    private void SaveCleaningWalkthrough_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "save a cleaning walkthrough")) return;
        try { SaveCleaningWalkthroughRecord("Draft", true); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Cleaning Walkthrough", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Captures the standard inputs before loading, if in standard mode, so switching back restores
    /// them. The picker must return a non-blank id.
    /// </summary>
    private void OpenCleaningWalkthrough_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!_cleaningWalkthroughMode)
                _standardCleaningState = CaptureCleaningModeState();
            var picker = new CleaningWalkthroughPickerWindow { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedId)) return;
            LoadCleaningWalkthrough(picker.SelectedId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Open Cleaning Walkthrough", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Requires Jobs/Create. Recalculates, asks about price warnings, and rejects a zero price. It
    /// then saves the walkthrough with status "Estimate" and no message box, and reports the record
    /// number it gets back.
    /// </summary>
    private void ConvertCleaningWalkthrough_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Create"), "convert a cleaning walkthrough")) return;
        try
        {
            CleaningEstimate estimate = CalculateCleaning();
            if (!ConfirmCleaningPriceWarnings()) return;
            if (estimate.CustomerPrice <= 0)
                throw new InvalidOperationException("The customer price must be greater than zero before converting the walkthrough to an estimate.");

            SaveCleaningWalkthroughRecord("Estimate", false);
            CleaningStatusText.Text =
                _activeWalkthroughNo + " converted to an estimate draft. Review it, print it, or CREATE QUOTE when ready.";
            CleaningWalkthroughRecordText.Text = _activeWalkthroughNo + " • Estimate";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Convert Walkthrough to Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Saves the current walkthrough through the mutation service; it throws outside walkthrough
    /// mode. Numbers are read with LooseNumber, so unreadable text is saved as 0 instead of
    /// blocking the save; only negative room hours or charges are rejected. The address falls back
    /// to the project name, then to the customer's stored address, and the result is written back
    /// to the box.
    /// </summary>
    private void SaveCleaningWalkthroughRecord(string status, bool showMessage)
    {
        if (!_cleaningWalkthroughMode)
            throw new InvalidOperationException("Switch to Blank Walkthrough before saving a walkthrough record.");

        CommitRoomGrid();
        string customer = CustomerBox.Text.Trim();
        string address = CleaningWalkthroughAddressBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(address)) address = ProjectNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(address)) address = SuggestedCustomerAddress(customer);
        CleaningWalkthroughAddressBox.Text = address;
        DateTime walkDate = CleaningWalkthroughDateBox.SelectedDate ?? DateTime.Today;
        ValidateCleaningWalkthroughRows();
        double sqft = LooseNumber(CleaningSqFtBox.Text);
        double crewDouble = LooseNumber(CleaningCrewSizeBox.Text);
        double common = LooseNumber(CleaningCommonHoursBox.Text);
        double extra = LooseNumber(CleaningExtraHoursBox.Text);
        // Window and door counts are rounded from loose numbers, so "2.6" is saved as 3 and "abc"
        // as 0.
        int small = (int)Math.Round(LooseNumber(CleaningSmallWindowsBox.Text));
        int medium = (int)Math.Round(LooseNumber(CleaningMediumWindowsBox.Text));
        int large = (int)Math.Round(LooseNumber(CleaningLargeWindowsBox.Text));
        int doors = (int)Math.Round(LooseNumber(CleaningSlidingDoorsBox.Text));
        double labor = LooseNumber(CleaningLaborRateBox.Text);
        double supplies = LooseNumber(CleaningSuppliesBox.Text);
        double travel = LooseNumber(CleaningTravelBox.Text);
        double other = LooseNumber(CleaningOtherCostBox.Text);
        double markup = LooseNumber(CleaningMarkupBox.Text);
        double discount = LooseNumber(CleaningDiscountBox.Text);
        double minimum = LooseNumber(CleaningMinimumPriceBox.Text);
        double customerPrice = LooseNumber(CleaningCustomerPriceBox.Text);
        string frequency = CleaningFrequencyBox.Text.Trim();
        string notes = CleaningWalkthroughNotesBox.Text.Trim();

        bool priceOverridden = _cleaningPriceOverridden;
        // The crew is rounded and floored at 1, so "" or "0" is saved as 1 and "2.6" as 3. Null
        // room strings are replaced by their defaults before they go out.
        var result = OperationsMutationService.SaveCleaningWalkthrough(new CleaningWalkthroughSaveRequest(
            _activeWalkthroughId, _activeWalkthroughNo, customer, address, walkDate,
            sqft, SelectedText(CleaningServiceTypeBox), frequency, notes,
            Math.Max(1, (int)Math.Round(crewDouble)), common, extra, small, medium, large, doors,
            labor, supplies, travel, other, markup, discount, minimum, customerPrice,
            priceOverridden, status,
            _cleaningRooms.Select(room => new CleaningWalkthroughAreaMutation(
                room.Included,
                room.RoomName ?? "",
                room.CleanType ?? "Estimate Default",
                room.Condition ?? "Standard",
                room.BaseHours,
                room.ExtraHours,
                room.AddOnCharge,
                room.Notes ?? "")).ToList()));
        // On a first save the id and number are empty going in; the returned values are kept so
        // the next save targets the same record.
        _activeWalkthroughId = result.Id;
        _activeWalkthroughNo = result.WalkthroughNo;
        CleaningWalkthroughRecordText.Text = _activeWalkthroughNo + " • " + status;
        // The snapshot is refreshed after saving, so leaving and re-entering walkthrough mode
        // shows what was saved.
        _walkthroughCleaningState = CaptureCleaningModeState();
        if (showMessage)
        {
            CleaningStatusText.Text = _activeWalkthroughNo + " saved as " + status + ". You can reopen and edit it later.";
            MessageBox.Show("Walkthrough " + _activeWalkthroughNo + " saved.", "Cleaning Walkthrough",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Loads a saved walkthrough header and its areas, reading columns by position, and switches
    /// into walkthrough mode. The address also fills the project name. An unparsable date becomes
    /// the default value, which is replaced by today. Throws when the id returns no row.
    /// </summary>
    private void LoadCleaningWalkthrough(string id)
    {
        using var q = ViewReadQueryService.Create("EstimatorView.xaml.Q03");
        q.Parameters.AddWithValue("$id", id);
        using (var r = q.ExecuteReader())
        {
            if (!r.Read()) throw new InvalidOperationException("The selected walkthrough could not be found.");
            _activeWalkthroughId = r.GetString(0);
            _activeWalkthroughNo = r.GetString(1);
            CustomerBox.Text = r.GetString(2);
            CleaningWalkthroughAddressBox.Text = r.GetString(3);
            ProjectNameBox.Text = r.GetString(3);
            // The date text is parsed with the current culture.
            _ = DateTime.TryParse(r.GetString(4), out DateTime date);
            CleaningWalkthroughDateBox.SelectedDate = date == default ? DateTime.Today : date;
            CleaningSqFtBox.Text = r.GetDouble(5).ToString("0.##");
            SetComboText(CleaningServiceTypeBox, r.GetString(6));
            CleaningFrequencyBox.Text = r.GetString(7);
            CleaningWalkthroughNotesBox.Text = r.GetString(8);
            CleaningCrewSizeBox.Text = r.GetInt32(9).ToString();
            CleaningCommonHoursBox.Text = r.GetDouble(10).ToString("0.##");
            CleaningExtraHoursBox.Text = r.GetDouble(11).ToString("0.##");
            CleaningSmallWindowsBox.Text = r.GetInt32(12).ToString();
            CleaningMediumWindowsBox.Text = r.GetInt32(13).ToString();
            CleaningLargeWindowsBox.Text = r.GetInt32(14).ToString();
            CleaningSlidingDoorsBox.Text = r.GetInt32(15).ToString();
            CleaningLaborRateBox.Text = r.GetDouble(16).ToString("0.##");
            CleaningSuppliesBox.Text = r.GetDouble(17).ToString("0.##");
            CleaningTravelBox.Text = r.GetDouble(18).ToString("0.##");
            CleaningOtherCostBox.Text = r.GetDouble(19).ToString("0.##");
            CleaningMarkupBox.Text = r.GetDouble(20).ToString("0.##");
            CleaningDiscountBox.Text = r.GetDouble(21).ToString("0.##");
            CleaningMinimumPriceBox.Text = r.GetDouble(22).ToString("0.##");
            double storedPrice = r.GetDouble(23);
            // The override flag is stored as an integer; only 1 counts as overridden.
            bool storedPriceOverridden = r.GetInt32(24) == 1;
            string status = r.GetString(25);
            // The header reader is closed before the area query opens its own reader.
            r.Close();

            SetCleaningEstimatorMode(true);
            // Room counts are zeroed because walkthrough records keep areas, not counts.
            CleaningBedroomsBox.Text = CleaningBathroomsBox.Text = CleaningKitchensBox.Text =
                CleaningLivingRoomsBox.Text = CleaningDiningRoomsBox.Text = CleaningOfficesBox.Text =
                CleaningLaundryRoomsBox.Text = CleaningOtherRoomsBox.Text = "0";
            _cleaningRooms.Clear();
            using (var rq = ViewReadQueryService.Create("EstimatorView.xaml.Q04"))
            {
                rq.Parameters.AddWithValue("$id", id);
                using var ar = rq.ExecuteReader();
                while (ar.Read())
                    _cleaningRooms.Add(new CleaningRoomRow
                    {
                        Included = ar.GetInt32(0) == 1,
                        RoomName = ar.GetString(1),
                        CleanType = ar.GetString(2),
                        Condition = ar.GetString(3),
                        BaseHours = ar.GetDouble(4),
                        ExtraHours = ar.GetDouble(5),
                        AddOnCharge = ar.GetDouble(6),
                        Notes = ar.GetString(7)
                    });
            }
            // A walkthrough saved without areas still opens with one blank area to edit.
            if (_cleaningRooms.Count == 0) AddWalkthroughArea();
            _cleaningPriceOverridden = storedPriceOverridden;
            // The flag is set before the guarded write of the stored price. When overridden, the
            // fingerprint is taken from the loaded scope, so later scope edits raise the
            // stale-price warning.
            SetCleaningCustomerPriceText(storedPrice.ToString("0.00", CultureInfo.CurrentCulture));
            _cleaningOverrideScopeFingerprint = storedPriceOverridden ? BuildCleaningScopeFingerprint() : "";
            _cleaningPriceWarning = "";
            CleaningPriceWarningText.Text = "";
            CleaningWalkthroughRecordText.Text = _activeWalkthroughNo + " • " + status;
            // The snapshot is taken after everything is loaded, so switching modes and back
            // restores this record as opened.
            _walkthroughCleaningState = CaptureCleaningModeState();
            CleaningStatusText.Text = _activeWalkthroughNo + " opened. Edit it and SAVE WALKTHROUGH when finished.";
        }
    }

    /// <summary>
    /// Checks every row, including excluded ones, for negative base hours, extra hours or add-on
    /// charges; the message uses "Walkthrough area" when the name is blank.
    /// </summary>
    private void ValidateCleaningWalkthroughRows()
    {
        foreach (var room in _cleaningRooms)
            if (room.BaseHours < 0 || room.ExtraHours < 0 || room.AddOnCharge < 0)
                throw new InvalidOperationException((string.IsNullOrWhiteSpace(room.RoomName) ? "Walkthrough area" : room.RoomName) + " cannot contain negative hours or charges.");
    }

    /// <summary>
    /// Same cleanup as Number but never throws: unparsable or empty text gives 0, so "$40" is 40
    /// and "n/a" is 0.
    /// </summary>
    private static double LooseNumber(string? raw)
    {
        raw = (raw ?? "").Trim().Replace("$", "");
        if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",") raw = raw.Replace(",", "");
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double v) ||
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            return v;
        return 0;
    }


    /// <summary>
    /// Prints a paper walkthrough sheet. The print dialog is shown first, so cancelling builds
    /// nothing. In walkthrough mode the sheet uses the address, date, record number and notes; in
    /// standard mode it uses the project name and today's date, and the notes stay blank.
    /// </summary>
    private void PrintCleaningWalkthrough_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            bool? ok = dialog.ShowDialog();
            if (ok != true) return;

            var document = new System.Windows.Documents.FlowDocument
            {
                PagePadding = new Thickness(42),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 11
            };
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("Cleaning / Janitorial Walkthrough"))
            {
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 45, 78))
            });
            string property = _cleaningWalkthroughMode && !string.IsNullOrWhiteSpace(CleaningWalkthroughAddressBox.Text)
                ? CleaningWalkthroughAddressBox.Text.Trim()
                : ProjectNameBox.Text.Trim();
            DateTime walkDate = _cleaningWalkthroughMode ? CleaningWalkthroughDateBox.SelectedDate ?? DateTime.Today : DateTime.Today;
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"Customer: {CustomerBox.Text.Trim()}    Property / Project: {property}    Date: {walkDate:MM/dd/yyyy}")));
            if (_cleaningWalkthroughMode)
            {
                string frequency = string.IsNullOrWhiteSpace(CleaningFrequencyBox.Text) ? "One-Time" : CleaningFrequencyBox.Text.Trim();
                string record = string.IsNullOrWhiteSpace(_activeWalkthroughNo) ? "Unsaved Walkthrough" : _activeWalkthroughNo;
                document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"Record: {record}    Cleaning Type: {SelectedText(CleaningServiceTypeBox)}    Frequency: {frequency}")));
            }
            string info = $"Bedrooms: {CleaningBedroomsBox.Text}   Bathrooms: {CleaningBathroomsBox.Text}   Kitchens: {CleaningKitchensBox.Text}   " +
                          $"Living: {CleaningLivingRoomsBox.Text}   Dining: {CleaningDiningRoomsBox.Text}   Offices: {CleaningOfficesBox.Text}\n" +
                          $"Small Windows: {CleaningSmallWindowsBox.Text}   Medium Windows: {CleaningMediumWindowsBox.Text}   " +
                          $"Large Windows: {CleaningLargeWindowsBox.Text}   Sliding Glass Doors: {CleaningSlidingDoorsBox.Text}";
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(info)));

            // Four fixed-width columns: name, condition, estimated hours and notes.
            var table = new System.Windows.Documents.Table { CellSpacing = 0 };
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(150) });
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(85) });
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(70) });
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(260) });
            var group = new System.Windows.Documents.TableRowGroup();
            table.RowGroups.Add(group);
            var header = new System.Windows.Documents.TableRow();
            foreach (string label in new[] { "Room / Area", "Condition", "Est. Hrs", "Notes / Special Work" })
            {
                header.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(label)) { FontWeight = FontWeights.Bold })
                {
                    Padding = new Thickness(4),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    BorderBrush = System.Windows.Media.Brushes.Gray
                });
            }
            group.Rows.Add(header);

            // The pending grid edit is committed so the sheet shows what is on screen.
            CommitRoomGrid();
            // A room list of at least 12 lines leaves space for handwriting. With no rooms, 12
            // blank rows are used; otherwise blank rows fill the gap, so 5 rooms get 7 blank rows
            // and 15 rooms get none.
            List<CleaningRoomRow> printRooms = _cleaningRooms.Count > 0
                ? _cleaningRooms.ToList()
                : Enumerable.Range(1, 12).Select(i => new CleaningRoomRow
                {
                    RoomName = ""
                }).ToList();
            foreach (var room in printRooms.Concat(Enumerable.Range(0, Math.Max(0, 12 - printRooms.Count)).Select(_ => new CleaningRoomRow())))
            {
                var row = new System.Windows.Documents.TableRow();
                // "Standard" condition and zero hours print as blanks, so the sheet shows only
                // deviations and entered hours.
                foreach (string value in new[] { room.RoomName, room.Condition == "Standard" ? "" : room.Condition,
                    room.BaseHours <= 0 ? "" : room.BaseHours.ToString("0.##"), room.Notes })
                    row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(value ?? "")))
                    {
                        Padding = new Thickness(4, 8, 4, 8),
                        BorderThickness = new Thickness(0, 0, 0, .5),
                        BorderBrush = System.Windows.Media.Brushes.LightGray
                    });
                group.Rows.Add(row);
            }
            document.Blocks.Add(table);
            string walkthroughNotes = _cleaningWalkthroughMode ? CleaningWalkthroughNotesBox.Text.Trim() : "";
            // Blank notes leave empty lines for writing; entered notes print after the heading.
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                string.IsNullOrWhiteSpace(walkthroughNotes)
                    ? "Walkthrough Notes:\n\n\n\n"
                    : "Walkthrough Notes:\n" + walkthroughNotes + "\n\n")));

            // The flow document is printed through its paginator.
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, "IxvoLor Cleaning Walkthrough");
            CleaningStatusText.Text = "Walkthrough sheet sent to printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Print Walkthrough", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rebuilds the rooms from the counts, keeping matching rows, then recalculates; a bad count or
    /// an empty scope ends in the warning box.
    /// </summary>
    private void GenerateCleaningRooms_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            GenerateCleaningRooms(preserveExisting: true);
            CalculateCleaning();
            CleaningStatusText.Text = "Room list refreshed. Existing room adjustments were kept where possible.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cleaning Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Standard-mode room builder; it does nothing in walkthrough mode. Rows are named
    /// "&lt;type&gt; &lt;n&gt;" in the group order shown. An existing row with the same name,
    /// compared ignoring case, is kept with its edits, and rows beyond the new counts are dropped.
    /// For example, lowering bedrooms from 3 to 2 removes "Bedroom 3" and keeps the edits on
    /// Bedrooms 1 and 2.
    /// </summary>
    private void GenerateCleaningRooms(bool preserveExisting)
    {
        if (_cleaningWalkthroughMode) return;
        CommitRoomGrid();
        // Two existing rows whose names differ only by case make ToDictionary throw before
        // anything changes.
        var old = preserveExisting
            ? _cleaningRooms.ToDictionary(x => x.RoomName, x => x, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, CleaningRoomRow>(StringComparer.OrdinalIgnoreCase);

        // All counts (0 to 50 each) and default hours are parsed before the list is touched, so a
        // bad box throws and leaves the current rows intact.
        var groups = new[]
        {
            ("Bedroom", WholeNumber(CleaningBedroomsBox, "Bedrooms"), Number(CleaningBedroomHoursBox, "Bedroom Hours")),
            ("Bathroom", WholeNumber(CleaningBathroomsBox, "Bathrooms"), Number(CleaningBathroomHoursBox, "Bathroom Hours")),
            ("Kitchen", WholeNumber(CleaningKitchensBox, "Kitchens"), Number(CleaningKitchenHoursBox, "Kitchen Hours")),
            ("Living / Sitting Room", WholeNumber(CleaningLivingRoomsBox, "Living / Sitting Rooms"), Number(CleaningLivingHoursBox, "Living / Sitting Room Hours")),
            ("Dining Room", WholeNumber(CleaningDiningRoomsBox, "Dining Rooms"), Number(CleaningDiningHoursBox, "Dining Room Hours")),
            ("Office", WholeNumber(CleaningOfficesBox, "Offices"), Number(CleaningOfficeHoursBox, "Office Hours")),
            ("Laundry Room", WholeNumber(CleaningLaundryRoomsBox, "Laundry Rooms"), Number(CleaningLaundryHoursBox, "Laundry Room Hours")),
            ("Other Room", WholeNumber(CleaningOtherRoomsBox, "Other Rooms"), Number(CleaningOtherRoomHoursBox, "Other Room Hours"))
        };

        var rows = new List<CleaningRoomRow>();
        foreach (var (name, count, defaultHours) in groups)
        {
            for (int i = 1; i <= count; i++)
            {
                string roomName = $"{name} {i}";
                if (old.TryGetValue(roomName, out var existing))
                    rows.Add(existing);
                else
                    rows.Add(new CleaningRoomRow
                    {
                        Included = true,
                        RoomName = roomName,
                        CleanType = "Estimate Default",
                        Condition = "Standard",
                        BaseHours = defaultHours
                    });
            }
        }

        // The bound collection is cleared and refilled instead of replaced, so the grid keeps its
        // ItemsSource.
        _cleaningRooms.Clear();
        foreach (var row in rows) _cleaningRooms.Add(row);
    }


    /// <summary>
    /// Requires Jobs/Edit. Overwrites every row's base hours with the default for its name prefix
    /// and leaves the other row settings alone. An empty list is generated first, which does
    /// nothing in walkthrough mode. The grid is refreshed because rows do not notify changes.
    /// </summary>
    private void ApplyCleaningDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "apply cleaning defaults")) return;
        try
        {
            CommitRoomGrid();
            if (_cleaningRooms.Count == 0) GenerateCleaningRooms(preserveExisting: false);
            foreach (var room in _cleaningRooms)
                room.BaseHours = DefaultHoursForRoom(room.RoomName);
            CleaningRoomGrid.Items.Refresh();
            CalculateCleaning();
            CleaningStatusText.Text = "Current room labor defaults applied to Base Hrs. Room-specific clean type, condition, extra hours, add-ons and notes were preserved.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Apply Cleaning Defaults", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Chooses the default hour box by name prefix, ignoring case, checked in the order shown. Any
    /// other name uses Other Room hours: "Office 3" gets office hours, "Kitchenette" gets kitchen
    /// hours, and walkthrough names like "Area 1" get Other Room hours.
    /// </summary>
    private double DefaultHoursForRoom(string roomName)
    {
        if (roomName.StartsWith("Bedroom", StringComparison.OrdinalIgnoreCase))
            return Number(CleaningBedroomHoursBox, "Bedroom Hours");
        if (roomName.StartsWith("Bathroom", StringComparison.OrdinalIgnoreCase))
            return Number(CleaningBathroomHoursBox, "Bathroom Hours");
        if (roomName.StartsWith("Kitchen", StringComparison.OrdinalIgnoreCase))
            return Number(CleaningKitchenHoursBox, "Kitchen Hours");
        if (roomName.StartsWith("Living / Sitting Room", StringComparison.OrdinalIgnoreCase))
            return Number(CleaningLivingHoursBox, "Living / Sitting Room Hours");
        if (roomName.StartsWith("Dining Room", StringComparison.OrdinalIgnoreCase))
            return Number(CleaningDiningHoursBox, "Dining Room Hours");
        if (roomName.StartsWith("Office", StringComparison.OrdinalIgnoreCase))
            return Number(CleaningOfficeHoursBox, "Office Hours");
        if (roomName.StartsWith("Laundry Room", StringComparison.OrdinalIgnoreCase))
            return Number(CleaningLaundryHoursBox, "Laundry Room Hours");
        return Number(CleaningOtherRoomHoursBox, "Other Room Hours");
    }

    /// <summary>
    /// Manual recalculation; a failure shows in the warning box, and the status text is updated
    /// only on success.
    /// </summary>
    private void CalculateCleaning_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CalculateCleaning();
            CleaningStatusText.Text = "Estimate recalculated.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cleaning Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Parses all cleaning inputs, prices the rooms with their multipliers, and adds window and
    /// door labor and add-ons. It applies markup, discount and the minimum, then either writes the
    /// calculated price into the box or keeps the manual one. The result is stored in _cleaning,
    /// the labels are updated, and override warnings are set.
    /// </summary>
    private CleaningEstimate CalculateCleaning()
    {
        // In standard mode the rooms are rebuilt from the counts first, so the price always
        // reflects the current counts.
        if (!_cleaningWalkthroughMode) GenerateCleaningRooms(preserveExisting: true);
        CommitRoomGrid();
        string service = SelectedText(CleaningServiceTypeBox);
        double sqft = Number(CleaningSqFtBox, "Property Square Feet");
        // A minimum crew of 1 keeps the crew-time division safe.
        double crew = Number(CleaningCrewSizeBox, "Number of Cleaners", 1);
        double common = Number(CleaningCommonHoursBox, "Common Area / Hallway Hours");
        double extra = Number(CleaningExtraHoursBox, "Extra Labor Hours");
        double labor = Number(CleaningLaborRateBox, "Labor Cost per Hour");
        double supplies = Number(CleaningSuppliesBox, "Supplies / Chemicals Cost");
        double travel = Number(CleaningTravelBox, "Travel Cost");
        double other = Number(CleaningOtherCostBox, "Other Direct Cost");
        double markup = Number(CleaningMarkupBox, "Markup");
        double discount = Number(CleaningDiscountBox, "Discount");
        // A discount above 100% would make the price negative, so it is rejected.
        if (discount > 100) throw new InvalidOperationException("Discount cannot exceed 100%.");
        double minimum = Number(CleaningMinimumPriceBox, "Minimum Customer Price");
        int windowCount = WholeNumber(CleaningSmallWindowsBox, "Small Windows");
        int mediumWindowCount = WholeNumber(CleaningMediumWindowsBox, "Medium Windows");
        int largeWindowCount = WholeNumber(CleaningLargeWindowsBox, "Large Windows");
        int doorCount = WholeNumber(CleaningSlidingDoorsBox, "Sliding Glass Doors");
        double smallWindowHours = Number(CleaningSmallWindowHoursBox, "Small Window Labor Hours");
        double mediumWindowHours = Number(CleaningMediumWindowHoursBox, "Medium Window Labor Hours");
        double largeWindowHours = Number(CleaningLargeWindowHoursBox, "Large Window Labor Hours");
        double smallWindowPrice = Number(CleaningSmallWindowPriceBox, "Small Window Add-On");
        double mediumWindowPrice = Number(CleaningMediumWindowPriceBox, "Medium Window Add-On");
        double largeWindowPrice = Number(CleaningLargeWindowPriceBox, "Large Window Add-On");
        double doorHours = Number(CleaningSlidingDoorHoursBox, "Sliding Glass Door Labor Hours");
        double doorPrice = Number(CleaningSlidingDoorPriceBox, "Sliding Glass Door Add-On");

        var roomSnapshots = new List<CleaningRoomSnapshot>();
        double roomHours = 0;
        double roomAddOns = 0;
        // Excluded rows and rows with blank names are skipped entirely and do not appear in the
        // estimate's room list.
        foreach (var room in _cleaningRooms.Where(x => x.Included && !string.IsNullOrWhiteSpace(x.RoomName)))
        {
            if (room.BaseHours < 0 || room.ExtraHours < 0 || room.AddOnCharge < 0)
                throw new InvalidOperationException(room.RoomName + " cannot contain negative hours or charges.");
            double conditionMultiplier = ConditionMultiplier(room.Condition);
            string roomCleanType = EffectiveCleanType(room.CleanType, service);
            double roomServiceMultiplier = ServiceTypeMultiplier(roomCleanType);
            // Condition scales only the base hours; extra hours are added after that, and the
            // room's own clean-type multiplier scales both. For example, base 0.75 at Heavy (1.35)
            // is 1.0125, plus 0.5 extra is 1.5125, and a Deep Cleaning room (1.35) gives 2.04
            // hours.
            double calculated = (room.BaseHours * conditionMultiplier + room.ExtraHours) * roomServiceMultiplier;
            roomHours += calculated;
            roomAddOns += room.AddOnCharge;
            roomSnapshots.Add(new CleaningRoomSnapshot(
                room.RoomName, room.CleanType, roomCleanType, room.Condition, room.BaseHours, room.ExtraHours,
                0, 0, 0, 0, calculated, room.AddOnCharge, 0, room.Notes ?? ""));
        }
        // Window and door quantities are estimate-wide; labor comes from hours per item and
        // add-ons from price per item.
        double windowHours = windowCount * smallWindowHours + mediumWindowCount * mediumWindowHours +
                             largeWindowCount * largeWindowHours + doorCount * doorHours;
        double windowAddOns = windowCount * smallWindowPrice + mediumWindowCount * mediumWindowPrice +
                              largeWindowCount * largeWindowPrice + doorCount * doorPrice;
        // Window add-ons join the room add-ons, which are added after markup and therefore carry
        // no markup.
        roomAddOns += windowAddOns;
        // At least one priced room, common or extra hours, or window and door labor is required.
        // Window add-on prices with zero hours per item do not satisfy this check.
        if (roomSnapshots.Count == 0 && common <= 0 && extra <= 0 && windowHours <= 0)
            throw new InvalidOperationException("Add at least one room/area, window/door item, or enter common/extra labor hours before calculating the cleaning estimate.");

        // The estimate's service multiplier applies only to common, extra and window hours,
        // because room hours already carry their own clean-type multiplier.
        double serviceMultiplier = ServiceTypeMultiplier(service);
        double laborHours = (roomHours + (common + extra + windowHours) * serviceMultiplier);
        double crewTime = laborHours / crew;
        // Worked example: 5 room hours plus 1 common hour under Regular Cleaning (1.0) is 6 hours.
        // At 25 per hour that is 150, and supplies 30 plus travel 15 gives a cost of 195. A 35%
        // markup gives 263.25, a 10% discount 236.93, and with no minimum that is the calculated
        // price. With a crew of 2, crew time is 3 hours.
        double cost = laborHours * labor + supplies + travel + other;
        // The discount applies to the whole subtotal, add-ons included, and the minimum is applied
        // after the discount.
        double subtotal = cost * (1 + markup / 100) + roomAddOns;
        double discounted = subtotal * (1 - discount / 100);
        double calculatedPrice = Math.Max(minimum, discounted);
        string scopeFingerprint = BuildCleaningScopeFingerprint();

        double customerPrice = calculatedPrice;
        if (_cleaningPriceOverridden)
        {
            // With an override active the typed price is used; text that does not parse throws
            // here, after the room list has already been rebuilt.
            customerPrice = Number(CleaningCustomerPriceBox, "Final Customer Price");
        }
        else
        {
            // The guarded setter keeps this write from being read as a manual override.
            SetCleaningCustomerPriceText(calculatedPrice.ToString("0.00", CultureInfo.CurrentCulture));
        }
        // Profit, margin and the adjustment are measured from the final price, so an override
        // changes them while cost stays the same.
        double gross = customerPrice - cost;
        double margin = customerPrice <= 0.004 ? 0 : gross / customerPrice * 100;
        double pricingAdjustment = customerPrice - calculatedPrice;

        _cleaning = new CleaningEstimate(service, sqft, crew, common, extra, laborHours, crewTime,
            cost, markup, discount, roomAddOns, calculatedPrice, customerPrice, gross, margin,
            windowCount, mediumWindowCount, largeWindowCount, doorCount, windowHours, windowAddOns, roomSnapshots);

        CleaningLaborHoursText.Text = laborHours.ToString("N2");
        CleaningCrewTimeText.Text = $"{crewTime:N2} hrs";
        CleaningCostText.Text = cost.ToString("C2");
        CleaningProfitText.Text = $"{gross:C2} / {margin:0.0}%";
        CleaningCalculatedPriceText.Text = calculatedPrice.ToString("C2");
        CleaningPriceAdjustmentText.Text = $"Adjustment: {pricingAdjustment:C2}";

        var priceWarnings = new List<string>();
        // The stale check runs only when an override has a recorded baseline. Any difference in
        // raw box text or room fields counts, including "25" changed to "25.00".
        if (_cleaningPriceOverridden && !string.IsNullOrWhiteSpace(_cleaningOverrideScopeFingerprint)
            && !string.Equals(_cleaningOverrideScopeFingerprint, scopeFingerprint, StringComparison.Ordinal))
            priceWarnings.Add("Manual customer price may be stale because the cleaning scope changed after the override was entered.");
        // The half-cent tolerance keeps rounding from flagging a price that equals the minimum;
        // 99.999 against a 100 minimum raises no warning.
        if (_cleaningPriceOverridden && customerPrice + 0.004 < minimum)
            priceWarnings.Add($"Manual customer price {customerPrice:C2} is below the company minimum of {minimum:C2}.");
        // The joined text is kept for ConfirmCleaningPriceWarnings; an empty join clears any
        // earlier warning.
        _cleaningPriceWarning = string.Join(" ", priceWarnings);
        CleaningPriceWarningText.Text = _cleaningPriceWarning;
        return _cleaning;
    }

    private void CleaningCustomerPriceBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Code writes are ignored through the guard flag. The null checks cover events raised
        // while the XAML is still loading, before those elements are assigned.
        if (_updatingCleaningPriceBox || CleaningRoomGrid is null || CleaningStatusText is null) return;

        // A blank box follows the calculated price. Any typed value is treated
        // as an explicit human override and displaces the calculated price.
        _cleaningPriceOverridden = !string.IsNullOrWhiteSpace(CleaningCustomerPriceBox.Text);
        if (_cleaningPriceOverridden)
        {
            // The baseline is re-taken on every typed change, so it reflects the scope at the last
            // edit of the price.
            _cleaningOverrideScopeFingerprint = BuildCleaningScopeFingerprint();
            _cleaningPriceWarning = "";
            if (CleaningPriceWarningText is not null) CleaningPriceWarningText.Text = "";
            CleaningStatusText.Text = "Manual customer price entered. CALCULATE will keep this price while updating cost and margin.";
        }
        else
        {
            _cleaningOverrideScopeFingerprint = "";
            _cleaningPriceWarning = "";
            if (CleaningPriceWarningText is not null) CleaningPriceWarningText.Text = "";
        }
    }

    /// <summary>
    /// Concatenates the raw text of the scope and pricing boxes with every room's fields into one
    /// comparable string. Rooms use invariant formatting with up to four decimals, so the culture
    /// cannot change the result. The per-room default hour boxes and the window and door hour and
    /// price boxes are not included, so changing them alone raises no stale warning.
    /// </summary>
    private string BuildCleaningScopeFingerprint()
    {
        string rooms = string.Join("|", _cleaningRooms.Select(x => FormattableString.Invariant(
            $"{x.Included}:{x.RoomName}:{x.CleanType}:{x.Condition}:{x.BaseHours:0.####}:{x.ExtraHours:0.####}:{x.AddOnCharge:0.####}:{x.Notes}")));
        return string.Join("||",
            SelectedText(CleaningServiceTypeBox),
            CleaningSqFtBox.Text,
            CleaningCrewSizeBox.Text,
            CleaningCommonHoursBox.Text,
            CleaningExtraHoursBox.Text,
            CleaningBedroomsBox.Text,
            CleaningBathroomsBox.Text,
            CleaningKitchensBox.Text,
            CleaningLivingRoomsBox.Text,
            CleaningDiningRoomsBox.Text,
            CleaningOfficesBox.Text,
            CleaningLaundryRoomsBox.Text,
            CleaningOtherRoomsBox.Text,
            CleaningSmallWindowsBox.Text,
            CleaningMediumWindowsBox.Text,
            CleaningLargeWindowsBox.Text,
            CleaningSlidingDoorsBox.Text,
            CleaningLaborRateBox.Text,
            CleaningSuppliesBox.Text,
            CleaningTravelBox.Text,
            CleaningOtherCostBox.Text,
            CleaningMarkupBox.Text,
            CleaningDiscountBox.Text,
            CleaningMinimumPriceBox.Text,
            rooms);
    }

    /// <summary>
    /// Returns true with no prompt when there is no warning; otherwise it returns true only if the
    /// user answers Yes.
    /// </summary>
    private bool ConfirmCleaningPriceWarnings()
    {
        if (string.IsNullOrWhiteSpace(_cleaningPriceWarning)) return true;
        return MessageBox.Show(
            _cleaningPriceWarning + "\n\nContinue with this customer price?",
            "Cleaning Price Warning",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Every code write to the price box goes through here so TextChanged skips it; writing the box
    /// directly would mark the price as overridden whenever the text is non-blank.
    /// </summary>
    private void SetCleaningCustomerPriceText(string value)
    {
        _updatingCleaningPriceBox = true;
        CleaningCustomerPriceBox.Text = value;
        _updatingCleaningPriceBox = false;
    }

    /// <summary>
    /// Requires Jobs/Edit. Clears the override, its baseline and the warnings, then recalculates so
    /// the calculated price fills the box again.
    /// </summary>
    private void UseCalculatedCleaningPrice_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "apply calculated cleaning pricing")) return;
        try
        {
            _cleaningPriceOverridden = false;
            _cleaningOverrideScopeFingerprint = "";
            _cleaningPriceWarning = "";
            CleaningPriceWarningText.Text = "";
            SetCleaningCustomerPriceText("");
            CalculateCleaning();
            CleaningStatusText.Text = "Final customer price reset to the calculated price.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cleaning Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Prompts for an estimate number if none is active, recalculates, asks about price warnings
    /// and rejects a zero price. The printed scope has one line per priced room plus lines for
    /// non-zero common, extra, window and door items, and it carries the estimate number and date.
    /// </summary>
    private void PrintCleaningEstimate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsureCleaningEstimateStarted()) return;
            var estimate = CalculateCleaning();
            if (!ConfirmCleaningPriceWarnings()) return;
            if (estimate.CustomerPrice <= 0)
                throw new InvalidOperationException("The customer price must be greater than zero before printing the estimate.");

            var scopeLines = estimate.Rooms
                .Select(x => new EstimateScopeLine(x.RoomName, x.EffectiveCleanType + " • " + x.Condition, CustomerRoomNote(x))).ToList();
            if (estimate.CommonHours > 0) scopeLines.Add(new("Common Areas / Hallways", estimate.ServiceType, "General common-area cleaning"));
            if (estimate.ExtraHours > 0) scopeLines.Add(new("Additional Labor", estimate.ServiceType, "Additional cleaning work included in estimate"));
            if (estimate.SmallWindows > 0) scopeLines.Add(new("Small Windows", $"{estimate.SmallWindows} window(s)", "Window cleaning included in this estimate"));
            if (estimate.MediumWindows > 0) scopeLines.Add(new("Medium Windows", $"{estimate.MediumWindows} window(s)", "Window cleaning included in this estimate"));
            if (estimate.LargeWindows > 0) scopeLines.Add(new("Large Windows", $"{estimate.LargeWindows} window(s)", "Window cleaning included in this estimate"));
            if (estimate.SlidingDoors > 0) scopeLines.Add(new("Sliding Glass Doors", $"{estimate.SlidingDoors} door(s)", "Sliding glass door cleaning included in this estimate"));

            EstimatePrintService.Print(new EstimatePrintModel(
                "Cleaning",
                CustomerBox.Text.Trim(),
                ProjectNameBox.Text.Trim(),
                estimate.ServiceType,
                $"{estimate.SquareFeet:N0} sq. ft. • {estimate.Rooms.Count} room/area line(s)",
                estimate.CustomerPrice,
                scopeLines,
                "Estimate is based on the room-by-room scope shown above. Additional work not listed may require a revised quote.",
                _activeEstimateNo,
                _activeEstimateDate), Window.GetWindow(this));
            CleaningStatusText.Text = "Estimate sent to printer.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Print Cleaning Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Requires Jobs/Create. The order is: start an estimate, recalculate, confirm warnings, make
    /// sure the customer exists, reject a zero price, then save the estimate as a draft. Saving
    /// first gives _activeEstimateId, which the quote carries as its source. If the quote editor is
    /// cancelled, the saved draft remains and the status text stays unchanged.
    /// </summary>
    private void CreateCleaningQuote_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Create"), "create a cleaning quote")) return;
        try
        {
            if (!EnsureCleaningEstimateStarted()) return;
            var estimate = CalculateCleaning();
            if (!ConfirmCleaningPriceWarnings()) return;
            EnsureCustomer();
            if (estimate.CustomerPrice <= 0)
                throw new InvalidOperationException("The customer price must be greater than zero before creating a quote.");
            SaveCleaningEstimateInternal(estimate, "Draft");
            string project = ProjectNameBox.Text.Trim();
            string description = estimate.ServiceType + (string.IsNullOrWhiteSpace(project) ? "" : " - " + project);
            // Each room reads like "Bathroom 1 (Deep Cleaning; Heavy) - notes"; rooms are
            // separated by "; ".
            string scope = string.Join("; ", estimate.Rooms.Select(x => $"{x.RoomName} ({x.EffectiveCleanType}; {x.Condition})" + WindowSummaryForQuote(x) +
                (string.IsNullOrWhiteSpace(x.Notes) ? "" : " - " + x.Notes.Trim())));
            string openings = CleaningOpeningsSummary(estimate);
            string notes = $"Cleaning Estimate {_activeEstimateNo}. Room-by-room scope: {scope}. Property reference: {estimate.SquareFeet:N0} sq. ft." +
                           (string.IsNullOrWhiteSpace(openings) ? "" : " Windows/doors: " + openings + ".");
            string quoteNumber = OpenQuote("CLEAN-EST", description, estimate.CustomerPrice,
                SalesRevenueAccountService.RequireServiceItemRevenueGl("CLEAN-FLAT", "Cleaning estimate quote"), notes, _activeEstimateId);
            if (!string.IsNullOrWhiteSpace(quoteNumber))
                CleaningStatusText.Text = _activeEstimateNo + " preserved and linked atomically to Quote " + quoteNumber + ".";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cleaning Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns true at once when an estimate number is active. Otherwise it prompts for one and
    /// starts a new estimate with a cleared record id and job link, so the next save creates a
    /// fresh record. The estimate date is truncated to the day.
    /// </summary>
    private bool EnsureCleaningEstimateStarted()
    {
        if (!string.IsNullOrWhiteSpace(_activeEstimateNo)) return true;
        var owner = Window.GetWindow(this);
        var start = new EstimateStartWindow(
            "Cleaning / Janitorial",
            CustomerBox.Text.Trim(),
            ProjectNameBox.Text.Trim());
        if (owner != null) start.Owner = owner;
        if (start.ShowDialog() != true || start.Result == null) return false;
        EstimateStartInfo info = start.Result;
        _activeEstimateId = "";
        _activeEstimateNo = info.EstimateNo;
        _activeEstimateDate = info.Date.Date;
        _linkedCleaningJobNo = "";
        CustomerBox.Text = info.Customer;
        ProjectNameBox.Text = info.Project;
        EstimateContextText.Text =
            $"{info.EstimateNo}  •  {info.Customer}  •  {info.Date:MM/dd/yyyy}";
        return true;
    }

    /// <summary>
    /// Makes sure the customer exists, writes a one-line scope summary, and saves through the
    /// workflow service. The returned id replaces _activeEstimateId and is passed back in on the
    /// next save. A job number, when given, is appended to the context line.
    /// </summary>
    private string SaveCleaningEstimateInternal(CleaningEstimate estimate, string status = "Draft",
        string quoteNo = "", string jobNo = "")
    {
        EnsureCustomer();
        string scope = string.Join("; ", estimate.Rooms.Select(x =>
            $"{x.RoomName}: {x.EffectiveCleanType}, {x.Condition}"));
        string cleanScope = $"{estimate.ServiceType}; {estimate.SquareFeet:N0} sq. ft.; {estimate.LaborHours:N2} labor hrs; Scope: {scope}";
        _activeEstimateId = EstimateWorkflowService.SaveSimpleEstimate(_activeEstimateId, _activeEstimateNo,
            _activeEstimateDate, CustomerBox.Text.Trim(), ProjectNameBox.Text.Trim(), "Cleaning", cleanScope,
            estimate.EstimatedCost, estimate.CustomerPrice, status, jobNo, quoteNo);
        EstimateContextText.Text =
            $"{_activeEstimateNo}  •  {CustomerBox.Text.Trim()}  •  {_activeEstimateDate:MM/dd/yyyy}" +
            (string.IsNullOrWhiteSpace(jobNo) ? "" : "  •  Job " + jobNo);
        return _activeEstimateId;
    }

    /// <summary>
    /// Starts an estimate if needed, recalculates and saves it as a draft; unlike quoting or job
    /// creation, it does not ask about price warnings or reject a zero price.
    /// </summary>
    private void SaveCleaningEstimate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsureCleaningEstimateStarted()) return;
            var estimate = CalculateCleaning();
            SaveCleaningEstimateInternal(estimate);
            CleaningStatusText.Text = _activeEstimateNo + " saved.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Cleaning Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Requires Jobs/Create. It saves the estimate before converting, so the conversion works from
    /// the current record. If the job linked in this session still exists it stops with a notice;
    /// if that job no longer exists, a new conversion proceeds. Invoicing is then offered.
    /// </summary>
    private void CreateCleaningJob_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Create"), "create a Job from the cleaning estimate")) return;
        try
        {
            if (!EnsureCleaningEstimateStarted()) return;
            var estimate = CalculateCleaning();
            if (!ConfirmCleaningPriceWarnings()) return;
            // A price that rounds to zero cents is rejected, using the same half-cent threshold as
            // the margin guard.
            if (estimate.CustomerPrice <= 0.004)
                throw new InvalidOperationException("The estimate customer price must be greater than zero before creating a Job.");
            SaveCleaningEstimateInternal(estimate);

            if (!string.IsNullOrWhiteSpace(_linkedCleaningJobNo) &&
                EstimateWorkflowService.JobNumberExists(_linkedCleaningJobNo))
            {
                MessageBox.Show(
                    _activeEstimateNo + " is already linked to Job " + _linkedCleaningJobNo + ".",
                    "Estimate → Job",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string jobNo = EstimateConversionService.ConvertToJob(
                _activeEstimateId,
                CustomerBox.Text.Trim(),
                ProjectNameBox.Text.Trim(),
                estimate.CustomerPrice);
            // The link lives only in this view and is cleared when EnsureCleaningEstimateStarted
            // starts a new estimate.
            _linkedCleaningJobNo = jobNo;
            CleaningStatusText.Text = _activeEstimateNo + " converted atomically to Job " + jobNo + ".";
            EstimateContextText.Text = $"{_activeEstimateNo}  •  {CustomerBox.Text.Trim()}  •  Job {jobNo}";

            // The customer invoicing step is offered, not forced.
            if (MessageBox.Show(
                    "Job " + jobNo + " is ready.\n\nCreate an invoice for this customer now?",
                    "Estimate → Job → Invoice",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                OpenCleaningBilling(jobNo, estimate.CustomerPrice);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Create Job from Cleaning Estimate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Needs a job converted in this session. The contract amount comes from a scalar query keyed
    /// by the job number; a null result becomes 0 and the value is converted with the invariant
    /// culture.
    /// </summary>
    private void InvoiceCleaningCustomer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_linkedCleaningJobNo))
                throw new InvalidOperationException("Convert this estimate to a Job first. IxvoLor will then carry E-#### to J-#### and let you invoice by full amount, percentage, or fixed amount.");
            double contract = Convert.ToDouble(ViewReadQueryService.Scalar("EstimatorView.xaml.S01",
                ("$j", _linkedCleaningJobNo)) ?? 0.0,
                CultureInfo.InvariantCulture);
            OpenCleaningBilling(_linkedCleaningJobNo, contract);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Invoice Customer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shows the billing dialog for the job, then opens an invoice editor pre-filled with one line:
    /// quantity 1, rate equal to the dialog's billing amount, and a description prefixed by the
    /// estimate number. Cancelling the billing dialog opens nothing. A failed revenue account
    /// lookup throws to the caller's warning box.
    /// </summary>
    private void OpenCleaningBilling(string jobNo, double contract)
    {
        var dialog = new EstimateBillingWindow(jobNo, CustomerBox.Text.Trim(), contract);
        var owner = Window.GetWindow(this);
        if (owner != null) dialog.Owner = owner;
        if (dialog.ShowDialog() != true) return;

        var line = new IxvoLor.App.Models.InvoiceLineRow
        {
            LineNo = 1,
            ItemCode = "CLEAN-BILL",
            Description = _activeEstimateNo + " — " + dialog.BillingDescription,
            Qty = 1,
            Unit = "Each",
            Rate = dialog.BillAmount,
            RevenueGL = SalesRevenueAccountService.RequireServiceItemRevenueGl("CLEAN-FLAT", "Cleaning billing draft")
        };
        var editor = new InvoiceEditorWindow("Invoice", null, null, CustomerBox.Text.Trim());
        if (owner != null) editor.Owner = owner;
        editor.ApplyEstimateBillingDraft(CustomerBox.Text.Trim(), jobNo, new[] { line },
            $"Billing from {_activeEstimateNo}. {dialog.BillingDescription}.");
        editor.ShowDialog();
    }

    /// <summary>
    /// Requires Jobs/Edit. A full calculation must succeed first, so defaults cannot be saved while
    /// the scope is empty or any box is invalid; in standard mode that calculation also regenerates
    /// the rooms. Existing rows' base hours are not changed.
    /// </summary>
    private void SaveCleaningDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Jobs", "Edit"), "save cleaning estimator defaults")) return;
        try
        {
            CalculateCleaning();

            Save("Estimator.Clean.CrewSize", CleaningCrewSizeBox.Text);
            Save("Estimator.Clean.BedroomHours", CleaningBedroomHoursBox.Text);
            Save("Estimator.Clean.BathroomHours", CleaningBathroomHoursBox.Text);
            Save("Estimator.Clean.KitchenHours", CleaningKitchenHoursBox.Text);
            Save("Estimator.Clean.LivingHours", CleaningLivingHoursBox.Text);
            Save("Estimator.Clean.DiningHours", CleaningDiningHoursBox.Text);
            Save("Estimator.Clean.OfficeHours", CleaningOfficeHoursBox.Text);
            Save("Estimator.Clean.LaundryHours", CleaningLaundryHoursBox.Text);
            Save("Estimator.Clean.OtherRoomHours", CleaningOtherRoomHoursBox.Text);
            Save("Estimator.Clean.SmallWindowHours", CleaningSmallWindowHoursBox.Text);
            Save("Estimator.Clean.MediumWindowHours", CleaningMediumWindowHoursBox.Text);
            Save("Estimator.Clean.LargeWindowHours", CleaningLargeWindowHoursBox.Text);
            Save("Estimator.Clean.SmallWindowPrice", CleaningSmallWindowPriceBox.Text);
            Save("Estimator.Clean.MediumWindowPrice", CleaningMediumWindowPriceBox.Text);
            Save("Estimator.Clean.LargeWindowPrice", CleaningLargeWindowPriceBox.Text);
            Save("Estimator.Clean.SlidingDoorHours", CleaningSlidingDoorHoursBox.Text);
            Save("Estimator.Clean.SlidingDoorPrice", CleaningSlidingDoorPriceBox.Text);
            Save("Estimator.Clean.LaborRate", CleaningLaborRateBox.Text);
            Save("Estimator.Clean.Supplies", CleaningSuppliesBox.Text);
            Save("Estimator.Clean.Travel", CleaningTravelBox.Text);
            Save("Estimator.Clean.OtherCost", CleaningOtherCostBox.Text);
            Save("Estimator.Clean.Markup", CleaningMarkupBox.Text);
            Save("Estimator.Clean.Discount", CleaningDiscountBox.Text);
            Save("Estimator.Clean.Minimum", CleaningMinimumPriceBox.Text);
            CleaningStatusText.Text =
                "Cleaning room, window and pricing defaults saved for this company. Existing room Base Hrs stay unchanged until APPLY DEFAULTS TO EXISTING ROOMS is used.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cleaning Estimator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Fills the cleaning rate, hour, price and cost boxes from company settings, using the shown
    /// fallback text; square feet, room counts and window counts are not loaded here.
    /// </summary>
    private void LoadCleaningDefaults()
    {
        CleaningCrewSizeBox.Text = Get("Estimator.Clean.CrewSize", "2");
        CleaningBedroomHoursBox.Text = Get("Estimator.Clean.BedroomHours", "0.35");
        CleaningBathroomHoursBox.Text = Get("Estimator.Clean.BathroomHours", "0.75");
        CleaningKitchenHoursBox.Text = Get("Estimator.Clean.KitchenHours", "1.00");
        CleaningLivingHoursBox.Text = Get("Estimator.Clean.LivingHours", "0.50");
        CleaningDiningHoursBox.Text = Get("Estimator.Clean.DiningHours", "0.35");
        CleaningOfficeHoursBox.Text = Get("Estimator.Clean.OfficeHours", "0.35");
        CleaningLaundryHoursBox.Text = Get("Estimator.Clean.LaundryHours", "0.30");
        CleaningOtherRoomHoursBox.Text = Get("Estimator.Clean.OtherRoomHours", "0.35");
        CleaningSmallWindowHoursBox.Text = Get("Estimator.Clean.SmallWindowHours", "0.10");
        CleaningMediumWindowHoursBox.Text = Get("Estimator.Clean.MediumWindowHours", "0.15");
        CleaningLargeWindowHoursBox.Text = Get("Estimator.Clean.LargeWindowHours", "0.25");
        CleaningSmallWindowPriceBox.Text = Get("Estimator.Clean.SmallWindowPrice", "0");
        CleaningMediumWindowPriceBox.Text = Get("Estimator.Clean.MediumWindowPrice", "0");
        CleaningLargeWindowPriceBox.Text = Get("Estimator.Clean.LargeWindowPrice", "0");
        CleaningSlidingDoorHoursBox.Text = Get("Estimator.Clean.SlidingDoorHours", "0.30");
        CleaningSlidingDoorPriceBox.Text = Get("Estimator.Clean.SlidingDoorPrice", "0");
        CleaningLaborRateBox.Text = Get("Estimator.Clean.LaborRate", "25");
        CleaningSuppliesBox.Text = Get("Estimator.Clean.Supplies", "30");
        CleaningTravelBox.Text = Get("Estimator.Clean.Travel", "15");
        CleaningOtherCostBox.Text = Get("Estimator.Clean.OtherCost", "0");
        CleaningMarkupBox.Text = Get("Estimator.Clean.Markup", "35");
        CleaningDiscountBox.Text = Get("Estimator.Clean.Discount", "0");
        CleaningMinimumPriceBox.Text = Get("Estimator.Clean.Minimum", "0");
    }

    /// <summary>
    /// The cell edit is committed before the row so a value still in an editor reaches the row
    /// object; callers do this before reading _cleaningRooms.
    /// </summary>
    private void CommitRoomGrid()
    {
        CleaningRoomGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        CleaningRoomGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// Exact match on trimmed text, case-sensitive; "Standard", null and any other value give 1.0,
    /// so "heavy" in lower case is not weighted.
    /// </summary>
    private static double ConditionMultiplier(string? condition) => condition?.Trim() switch
    {
        "Light" => .85,
        "Heavy" => 1.35,
        "Very Heavy" => 1.7,
        _ => 1.0
    };

    /// <summary>
    /// Exact match on trimmed text, case-sensitive; "Regular Cleaning" and unknown types give 1.0,
    /// and commercial work is weighted below 1.
    /// </summary>
    private static double ServiceTypeMultiplier(string? serviceType) => serviceType?.Trim() switch
    {
        "Deep Cleaning" => 1.35,
        "Move-In Cleaning" => 1.50,
        "Move-Out Cleaning" => 1.50,
        "Move-In / Move-Out" => 1.50,
        "Commercial / Janitorial" => .90,
        _ => 1.00
    };

    /// <summary>
    /// A blank clean type or "Estimate Default" (ignoring case) inherits the estimate's service
    /// type; any other value is used as typed.
    /// </summary>
    private static string EffectiveCleanType(string? roomCleanType, string estimateServiceType)
    {
        string normalized = (roomCleanType ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(normalized) &&
            !normalized.Equals("Estimate Default", StringComparison.OrdinalIgnoreCase))
            return normalized;
        return estimateServiceType;
    }

    /// <summary>
    /// For example, 2 small windows and 1 sliding door give "2 small window(s), 1 sliding glass
    /// door(s)"; with no items it returns "".
    /// </summary>
    private static string CleaningOpeningsSummary(CleaningEstimate estimate)
    {
        var parts = new List<string>();
        if (estimate.SmallWindows > 0) parts.Add($"{estimate.SmallWindows} small window(s)");
        if (estimate.MediumWindows > 0) parts.Add($"{estimate.MediumWindows} medium window(s)");
        if (estimate.LargeWindows > 0) parts.Add($"{estimate.LargeWindows} large window(s)");
        if (estimate.SlidingDoors > 0) parts.Add($"{estimate.SlidingDoors} sliding glass door(s)");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Lists the non-zero window sizes, as in "Windows: 2 small, 1 large", or returns "" when there
    /// are none.
    /// </summary>
    private static string WindowSummary(CleaningRoomSnapshot room)
    {
        var parts = new List<string>();
        if (room.SmallWindows > 0) parts.Add($"{room.SmallWindows} small");
        if (room.MediumWindows > 0) parts.Add($"{room.MediumWindows} medium");
        if (room.LargeWindows > 0) parts.Add($"{room.LargeWindows} large");
        return parts.Count == 0 ? "" : "Windows: " + string.Join(", ", parts);
    }

    /// <summary>
    /// Adds a "; " prefix only when there is a summary, so quote lines without windows get no
    /// trailing separator.
    /// </summary>
    private static string WindowSummaryForQuote(CleaningRoomSnapshot room)
    {
        string summary = WindowSummary(room);
        return string.IsNullOrWhiteSpace(summary) ? "" : "; " + summary;
    }

    /// <summary>
    /// Joins the window summary, trimmed notes and positive add-on charges with " • "; with none of
    /// them it returns "Standard room scope included".
    /// </summary>
    private static string CustomerRoomNote(CleaningRoomSnapshot room)
    {
        var parts = new List<string>();
        string windows = WindowSummary(room);
        if (!string.IsNullOrWhiteSpace(windows)) parts.Add(windows);
        if (!string.IsNullOrWhiteSpace(room.Notes)) parts.Add(room.Notes.Trim());
        if (room.AddOnCharge > 0) parts.Add($"Special add-on {room.AddOnCharge:C2}");
        if (room.WindowAddOnCharge > 0) parts.Add($"Window add-on {room.WindowAddOnCharge:C2}");
        return parts.Count == 0 ? "Standard room scope included" : string.Join(" • ", parts);
    }

    /// <summary>
    /// Throws for a blank customer and returns for an existing one. For a new name it needs a host
    /// window to own the onboarding dialog, and it throws if the dialog returns nothing. The list
    /// is reloaded before the resolved name is set.
    /// </summary>
    private void EnsureCustomer()
    {
        string customer = CustomerBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(customer))
            throw new InvalidOperationException("Choose a customer before continuing.");
        if (EstimateWorkflowService.CustomerExists(customer)) return;

        var owner = Window.GetWindow(this);
        if (owner is null) throw new InvalidOperationException("The customer must be added before continuing.");
        string? resolved = CustomerOnboardingDialog.Resolve(owner, customer);
        if (string.IsNullOrWhiteSpace(resolved))
            throw new InvalidOperationException("Add the new customer or choose an existing customer before continuing.");
        LoadCustomers();
        CustomerBox.Text = resolved;
    }

    /// <summary>
    /// Opens a modal quote editor pre-filled with a single estimator line. It returns the saved
    /// quote number and posts the same message to both panels' status text, or returns "" when the
    /// editor is cancelled or saves without a number.
    /// </summary>
    private string OpenQuote(string itemCode, string description, double amount,
                             string revenueGl, string notes, string sourceEstimateId = "")
    {
        var editor = new InvoiceEditorWindow("Quote")
        {
            Owner = Window.GetWindow(this)
        };
        editor.ApplyEstimatorDraft(CustomerBox.Text.Trim(), itemCode, description, amount, revenueGl, notes,
            sourceEstimateId);
        if (editor.ShowDialog() == true && !string.IsNullOrWhiteSpace(editor.SavedDocumentNumber))
        {
            string message = "Quote " + editor.SavedDocumentNumber +
                " saved. When approved, select it in Sales / A/R and choose ACTIONS → Convert Quote to Invoice.";
            PaintStatusText.Text = message;
            CleaningStatusText.Text = message;
            MessageBox.Show(message, "Estimate → Quote → Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
            return editor.SavedDocumentNumber;
        }
        return "";
    }

    private static string Get(string key, string fallback) => SettingsService.Get(key, fallback);
    /// <summary>
    /// Values are trimmed before they are stored, so surrounding spaces never reach the saved
    /// defaults.
    /// </summary>
    private static void Save(string key, string value) => SettingsService.Set(key, value.Trim());

    /// <summary>
    /// Holds raw box text instead of parsed numbers, so switching modes restores exactly what was
    /// typed, including text that would not parse.
    /// </summary>
    private sealed class CleaningModeState
    {
        public string ServiceType { get; set; } = "Regular Cleaning";
        public string SquareFeet { get; set; } = "0";
        public string CrewSize { get; set; } = "1";
        public string CommonHours { get; set; } = "0";
        public string ExtraHours { get; set; } = "0";
        public string Bedrooms { get; set; } = "0";
        public string Bathrooms { get; set; } = "0";
        public string Kitchens { get; set; } = "0";
        public string LivingRooms { get; set; } = "0";
        public string DiningRooms { get; set; } = "0";
        public string Offices { get; set; } = "0";
        public string LaundryRooms { get; set; } = "0";
        public string OtherRooms { get; set; } = "0";
        public string SmallWindows { get; set; } = "0";
        public string MediumWindows { get; set; } = "0";
        public string LargeWindows { get; set; } = "0";
        public string SlidingDoors { get; set; } = "0";
        public string CustomerPrice { get; set; } = "";
        public bool PriceOverridden { get; set; }
        public string OverrideScopeFingerprint { get; set; } = "";
        public string WalkthroughId { get; set; } = "";
        public string WalkthroughNo { get; set; } = "";
        public string PropertyAddress { get; set; } = "";
        public DateTime WalkthroughDate { get; set; } = DateTime.Today;
        public string Frequency { get; set; } = "One-Time";
        public string WalkthroughNotes { get; set; } = "";
        public List<CleaningRoomRow> Rooms { get; set; } = [];
    }

    /// <summary>
    /// A plain row with auto-properties and no change notification; code that changes rows in bulk
    /// calls Items.Refresh so the grid shows the new values.
    /// </summary>
    private sealed class CleaningRoomRow
    {
        public bool Included { get; set; } = true;
        public string RoomName { get; set; } = "";
        public string CleanType { get; set; } = "Estimate Default";
        public string Condition { get; set; } = "Standard";
        public double BaseHours { get; set; }
        public double ExtraHours { get; set; }
        public int SmallWindows { get; set; }
        public int MediumWindows { get; set; }
        public int LargeWindows { get; set; }
        public double AddOnCharge { get; set; }
        public string Notes { get; set; } = "";
    }

    /// <summary>
    /// Result of CalculatePainting: EstimatedCost is labor plus materials, and CustomerPrice is the
    /// marked-up cost raised to the minimum.
    /// </summary>
    private sealed record PaintingEstimate(
        string ProjectType, double WallSqFt, double CeilingSqFt, double TrimLf,
        double Doors, double Windows, double Coats, double Gallons, double LaborHours,
        double LaborCost, double MaterialCost, double EstimatedCost, double Markup,
        double CustomerPrice, double GrossProfit, double Margin);

    /// <summary>
    /// Per-room result of CalculateCleaning: CleanType is the row's setting, EffectiveCleanType is
    /// the type actually priced, and CalculatedHours is after condition and clean-type multipliers.
    /// </summary>
    private sealed record CleaningRoomSnapshot(
        string RoomName,
        string CleanType,
        string EffectiveCleanType,
        string Condition,
        double BaseHours,
        double ExtraHours,
        int SmallWindows,
        int MediumWindows,
        int LargeWindows,
        double WindowLaborHours,
        double CalculatedHours,
        double AddOnCharge,
        double WindowAddOnCharge,
        string Notes);

    /// <summary>
    /// Result of CalculateCleaning. CalculatedCustomerPrice is the formula price, and CustomerPrice
    /// differs from it only under a manual override. AddOnCharges includes the window and door
    /// add-ons, and Rooms lists only the included, named rows.
    /// </summary>
    private sealed record CleaningEstimate(
        string ServiceType, double SquareFeet, double CrewSize, double CommonHours,
        double ExtraHours, double LaborHours, double CrewTime, double EstimatedCost,
        double Markup, double Discount, double AddOnCharges, double CalculatedCustomerPrice,
        double CustomerPrice, double GrossProfit, double Margin,
        int SmallWindows, int MediumWindows, int LargeWindows, int SlidingDoors,
        double WindowDoorLaborHours, double WindowDoorAddOnCharges,
        IReadOnlyList<CleaningRoomSnapshot> Rooms);
}
