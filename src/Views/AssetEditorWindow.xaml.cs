/*
 * Backs a dialog that creates or edits one fixed asset record. The constructor checks permission,
 * fills the category, GL and vendor lists, then either loads the stored asset or applies category
 * defaults and proposes a new asset number. While the form is open, category changes reapply the
 * defaults and may renumber the asset. On save, the inputs are validated in a fixed order, amounts
 * at or below the capitalization threshold need a Management PIN override, and one request goes to
 * MasterDataMutationService. Any exception is shown as a warning and the window stays open.
 */
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class AssetEditorWindow : Window
{
    private readonly string? _assetId;
    /// <summary>
    /// Stays true until the constructor has finished, so selection changes raised while the lists
    /// are filled or an asset is loaded don't overwrite the loaded GLs or asset number.
    /// </summary>
    private bool _loading = true;

    public AssetEditorWindow(string? assetId = null)
    {
        // The permission check runs before InitializeComponent, so a denied demand stops the
        // window before any control or query is built. A null id asks for Create and any other
        // value asks for Edit.
        PermissionService.Demand(PermissionService.Code("Assets", assetId == null ? "Create" : "Edit"),
            assetId == null ? "create a fixed asset" : "edit a fixed asset", null);
        InitializeComponent();
        _assetId = assetId;
        LoadCategoryChoices();
        LoadGlAccounts();
        LoadVendorChoices();
        InServiceDateBox.SelectedDate = DateTime.Today;
        AcquisitionDateBox.SelectedDate = DateTime.Today;
        ThresholdText.Text = $"IxvoLor capitalization threshold: {GetThreshold():C2}. Assets at or below the threshold require Management PIN override.";

        if (!string.IsNullOrWhiteSpace(assetId))
            LoadAsset(assetId);
        else
        {
            ApplyCategoryDefaults();
            AssetNoBox.Text = NextAssetNumber(ComboText(CategoryBox));
        }

        _loading = false;
    }

    /// <summary>
    /// Keeps whatever the user had chosen when the list is rebuilt, and falls back to a default
    /// that depends on the business profile.
    /// </summary>
    private void LoadCategoryChoices()
    {
        var current = ComboText(CategoryBox);
        CategoryBox.Items.Clear();
        var values = new List<string>();
        if (BusinessProfileService.Current == "Trucking / Transport")
            values.AddRange(AssetEquipmentMetadataService.TruckingCategories);
        values.AddRange(new[] { "Vehicle", "Equipment", "Office Equipment", "Other" });
        // Trucking categories are added first, so a duplicate that differs only in case keeps its
        // trucking spelling.
        foreach (var value in values.Distinct(StringComparer.OrdinalIgnoreCase))
            CategoryBox.Items.Add(new ComboBoxItem { Content = value });
        SelectCombo(CategoryBox, string.IsNullOrWhiteSpace(current)
            ? (BusinessProfileService.Current == "Trucking / Transport" ? "Power Unit / Tractor" : "Vehicle")
            : current);
    }

    private void LoadGlAccounts()
    {
        using var cmd = ViewReadQueryService.Create("AssetEditorWindow.xaml.Q01");
        using var r = cmd.ExecuteReader();
        var items = new List<string>();
        while (r.Read()) items.Add(r.GetString(0));
        // All three GL boxes share one list instance, which SetGl later searches for an entry
        // starting with the code and a space.
        AssetGLBox.ItemsSource = items;
        AccumDepGLBox.ItemsSource = items;
        DepExpenseGLBox.ItemsSource = items;
    }

    private void LoadVendorChoices()
    {
        // Reloading clears the items, so the typed text is saved and put back.
        var current = VendorBox.Text;
        VendorBox.Items.Clear();
        using var cmd = ViewReadQueryService.Create("AssetEditorWindow.xaml.Q04");
        using var r = cmd.ExecuteReader();
        while (r.Read()) VendorBox.Items.Add(r.GetString(0));
        VendorBox.Text = current;
    }

    private void QuickAddVendor_Click(object sender, RoutedEventArgs e)
    {
        var raw = VendorBox.Text.Trim();
        string? id;
        // With typed text, the name is resolved through the onboarding dialog. With an empty box,
        // a blank vendor editor opens instead. A cancel or an empty result leaves the box
        // unchanged.
        if (raw.Length > 0)
            id = VendorOnboardingDialog.Resolve(this, raw);
        else
        {
            var editor = new ContactEditorWindow("Vendor", null, "AP", "") { Owner = this };
            if (editor.ShowDialog() != true) return;
            id = EstimateWorkflowService.CustomerNameById(editor.SavedContactId);
        }
        if (string.IsNullOrWhiteSpace(id)) return;
        // The list is reloaded before the box text is set, so a vendor that was just created can
        // be found among the items.
        LoadVendorChoices();
        VendorBox.Text = id;
    }

    private void LoadAsset(string id)
    {
        // Columns are read by position, so the column order of this query must match the ordinals
        // 0 to 18 used below. Money columns come back as doubles and are shown with two decimals.
        using var cmd = ViewReadQueryService.Create("AssetEditorWindow.xaml.Q02");
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // The constructor calls this, so a missing asset makes the window fail to construct.
        if (!r.Read()) throw new InvalidOperationException("The selected asset could not be found.");
        TitleText.Text = "Edit Fixed Asset";
        AssetNoBox.Text = r.IsDBNull(0) ? "" : r.GetString(0);
        DescriptionBox.Text = r.IsDBNull(1) ? "" : r.GetString(1);
        SelectCombo(CategoryBox, r.IsDBNull(2) ? "Vehicle" : r.GetString(2));
        if (DateTime.TryParse(r.IsDBNull(3) ? "" : r.GetString(3), out var inSvc)) InServiceDateBox.SelectedDate = inSvc;
        BasisBox.Text = Convert.ToDecimal(r.GetDouble(4)).ToString("0.00");
        SelectCombo(AcquisitionTypeBox, r.GetString(5));
        ModelYearBox.Text = r.GetString(6);
        if (DateTime.TryParse(r.GetString(7), out var acq)) AcquisitionDateBox.SelectedDate = acq;
        VendorBox.Text = r.GetString(8);
        SerialVinBox.Text = r.GetString(9);
        SalvageBox.Text = Convert.ToDecimal(r.GetDouble(10)).ToString("0.00");
        OpeningAccumDepBox.Text = Convert.ToDecimal(r.GetDouble(11)).ToString("0.00");
        LifeMonthsBox.Text = r.GetInt32(12).ToString(System.Globalization.CultureInfo.InvariantCulture);
        SetGl(AssetGLBox, r.GetString(13));
        SetGl(AccumDepGLBox, r.GetString(14));
        SetGl(DepExpenseGLBox, r.GetString(15));
        SelectCombo(StatusBox, r.GetString(16));
        NotesBox.Text = r.GetString(17);
        var metadata = AssetEquipmentMetadataService.Parse(r.GetString(18));
        MakeBox.Text = metadata.Make;
        ModelBox.Text = metadata.Model;
        PlateBox.Text = metadata.Plate;
    }

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var category = ComboText(CategoryBox);
        var prefix = PrefixForCategory(category);
        // Only the four known prefixes count. A number with any other prefix, such as a hand-typed
        // one, is kept when the category changes.
        var currentKnownPrefix = new[] { "TK-", "TR-", "PT-", "E-" }.FirstOrDefault(p => AssetNoBox.Text.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ?? "";
        ApplyCategoryDefaults();
        // The number is regenerated only if it is empty or carries a different known prefix. For
        // example, with "PT-4" and a trailer category chosen, the prefix changes to TR- and a new
        // TR- number is proposed.
        if (string.IsNullOrWhiteSpace(AssetNoBox.Text) || (!string.IsNullOrWhiteSpace(currentKnownPrefix) && !string.Equals(currentKnownPrefix, prefix, StringComparison.OrdinalIgnoreCase)))
            AssetNoBox.Text = NextAssetNumber(category);
    }

    private void ApplyCategoryDefaults()
    {
        var category = ComboText(CategoryBox);
        bool vehicleLike = category == "Vehicle"
            || AssetEquipmentMetadataService.IsPowerUnitCategory(category)
            || AssetEquipmentMetadataService.IsTrailerCategory(category);
        // Life is replaced only while it is empty or still one of the two defaults, so a life the
        // user typed survives a category change. The GL boxes below are always reset.
        if (string.IsNullOrWhiteSpace(LifeMonthsBox.Text) || LifeMonthsBox.Text == "60" || LifeMonthsBox.Text == "36")
            LifeMonthsBox.Text = vehicleLike ? "60" : "36";
        SetGl(AssetGLBox, vehicleLike ? "1300" : "1400");
        SetGl(AccumDepGLBox, vehicleLike ? "1310" : "1410");
        SetGl(DepExpenseGLBox, "6140");
    }

    private static string PrefixForCategory(string category)
    {
        // "Vehicle" is excluded here so that it falls through to PT- even if the metadata service
        // counts it as a power unit.
        if (AssetEquipmentMetadataService.IsPowerUnitCategory(category) && !string.Equals(category, "Vehicle", StringComparison.OrdinalIgnoreCase)) return "TK-";
        if (AssetEquipmentMetadataService.IsTrailerCategory(category)) return "TR-";
        return string.Equals(category, "Vehicle", StringComparison.OrdinalIgnoreCase) ? "PT-" : "E-";
    }

    /// <summary>
    /// Scans the stored numbers that match the prefix and returns one more than the largest numeric
    /// suffix. For example, TK-7, TK-12 and TK-A give TK-13. With no match, the result is the
    /// prefix followed by 1.
    /// </summary>
    private string NextAssetNumber(string category)
    {
        var prefix = PrefixForCategory(category);
        using var cmd = ViewReadQueryService.Create("AssetEditorWindow.xaml.Q03");
        // The trailing % turns the prefix into a SQL LIKE pattern, and rows are checked again for
        // the prefix in code.
        cmd.Parameters.AddWithValue("$p", prefix + "%");
        using var r = cmd.ExecuteReader();
        var max = 0;
        while (r.Read())
        {
            var value = r.IsDBNull(0) ? "" : r.GetString(0);
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(value[prefix.Length..], out var n)) max = Math.Max(max, n);
        }
        return $"{prefix}{max + 1}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var no = AssetNoBox.Text.Trim();
            var desc = DescriptionBox.Text.Trim();
            var cat = ComboText(CategoryBox);
            var acqType = ComboText(AcquisitionTypeBox);
            var status = ComboText(StatusBox);

            if (string.IsNullOrWhiteSpace(no))
                throw new InvalidOperationException("Asset # is required.");
            if (string.IsNullOrWhiteSpace(desc))
                throw new InvalidOperationException("Description is required.");
            if (InServiceDateBox.SelectedDate is null)
                throw new InvalidOperationException("In-Service Date is required.");

            // Parsing uses the current culture with currency style, so entries with currency
            // symbols or group separators are accepted. Negative results are rejected.
            if (!decimal.TryParse(BasisBox.Text, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.CurrentCulture, out var basis) || basis < 0)
                throw new InvalidOperationException("Enter a valid Basis / Book Cost.");
            if (!decimal.TryParse(SalvageBox.Text, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.CurrentCulture, out var salvage) || salvage < 0)
                throw new InvalidOperationException("Enter a valid Salvage Value.");
            if (salvage > basis) throw new InvalidOperationException("Salvage Value cannot exceed Basis.");
            if (!decimal.TryParse(OpeningAccumDepBox.Text, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.CurrentCulture, out var openingDep) || openingDep < 0)
                throw new InvalidOperationException("Enter a valid Opening Accumulated Depreciation.");
            // The limit is basis less salvage. For example, a basis of 1000 and a salvage value of
            // 200 allow at most 800.
            if (openingDep > Math.Max(0m, basis - salvage)) throw new InvalidOperationException("Opening Accumulated Depreciation cannot exceed depreciable basis (Basis less Salvage Value).");
            if (!int.TryParse(LifeMonthsBox.Text, out var life) || life <= 0)
                throw new InvalidOperationException("Useful Life must be a positive number of months.");

            var assetGl = GlNumber(AssetGLBox.Text);
            var accumGl = GlNumber(AccumDepGLBox.Text);
            var depGl = GlNumber(DepExpenseGLBox.Text);
            ValidateGl(assetGl, "Asset GL");
            ValidateGl(accumGl, "Accumulated Depreciation GL");
            ValidateGl(depGl, "Depreciation Expense GL");

            var threshold = GetThreshold();
            // Zero-basis legacy or opening assets skip the check. Every other basis up to and
            // including the threshold needs an override, so with a threshold of 500 a basis of
            // 500.00 still needs the PIN, but 500.01 does not.
            if (!(basis == 0 && acqType == "Legacy / Opening Asset") && basis <= threshold)
            {
                if (!ManagementPinService.IsConfigured)
                    throw new InvalidOperationException(
                        $"This asset is {basis:C2}, at or below the {threshold:C2} capitalization threshold. Configure the Management PIN in Settings before overriding the capitalization policy.");

                // A declined or cancelled PIN prompt returns without saving and without an audit
                // entry, and the dialog stays open.
                if (new PinPromptWindow(
                        $"Override the {threshold:C2} capitalization threshold and capitalize {no} at {basis:C2}?",
                        "Fixed Assets", no) { Owner = this }.ShowDialog() != true)
                    return;

                AuditService.Log("OVERRIDE", "Fixed Assets", no,
                    $"Capitalization threshold override: basis {basis:C2}; threshold {threshold:C2}");
            }

            MasterDataMutationService.SaveAsset(new AssetSaveRequest(
                _assetId,
                no,
                desc,
                cat,
                InServiceDateBox.SelectedDate.Value,
                basis,
                acqType,
                ModelYearBox.Text.Trim(),
                AcquisitionDateBox.SelectedDate ?? InServiceDateBox.SelectedDate.Value,
                VendorBox.Text.Trim(),
                SerialVinBox.Text.Trim(),
                salvage,
                openingDep,
                life,
                assetGl,
                accumGl,
                depGl,
                string.IsNullOrWhiteSpace(status) ? "Active" : status,
                NotesBox.Text.Trim(),
                MakeBox.Text.Trim(),
                ModelBox.Text.Trim(),
                PlateBox.Text.Trim()));
            // The dialog is only marked successful after the save call returns without throwing.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Fixed Asset", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static decimal GetThreshold()
        => decimal.TryParse(SettingsService.Get("CapitalizationThreshold", "500"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : 500m;

    /// <summary>
    /// Pulls the leading account code out of a display string. For example, "6140 — Depreciation"
    /// and "6140 Depreciation" both give "6140". The em dash is tried first, then the hyphen. A
    /// dash at position 0 is ignored.
    /// </summary>
    private static string GlNumber(string? text)
    {
        var value = (text ?? "").Trim();
        var dash = value.IndexOf('—'); if (dash < 0) dash = value.IndexOf('-');
        if (dash > 0) value = value[..dash].Trim();
        return value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    }

    private static void ValidateGl(string gl, string label)
    {
        // A null scalar counts as 0, so an unknown code fails just like one the query reports as
        // inactive.
        if (string.IsNullOrWhiteSpace(gl) || Convert.ToInt32(ViewReadQueryService.Scalar("AssetEditorWindow.xaml.S01", ("$g", gl)) ?? 0) == 0)
            throw new InvalidOperationException(label + " must be a valid active GL account.");
    }

    /// <summary>
    /// Uses the selected item's content when one exists, and otherwise the box's free text.
    /// </summary>
    private static string ComboText(ComboBox box) => box.SelectedItem is ComboBoxItem i ? i.Content?.ToString() ?? "" : box.Text ?? "";

    /// <summary>
    /// Matching ignores case. When no item matches, the value is written to the box text instead of
    /// being added to the list.
    /// </summary>
    private static void SelectCombo(ComboBox box, string value)
    {
        foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>())
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase)) { box.SelectedItem = item; return; }
        box.Text = value;
    }

    private static void SetGl(ComboBox box, string? gl)
    {
        if (string.IsNullOrWhiteSpace(gl)) return;
        // Adding the space keeps a code such as "130" from matching an entry for "1300". Without a
        // match, the bare code is shown.
        var match = box.ItemsSource?.Cast<string>().FirstOrDefault(x => x.StartsWith(gl + " ", StringComparison.OrdinalIgnoreCase));
        box.Text = match ?? gl;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
