/*
 * Collects the details for a new company, checks them, and saves them as settings. The company can
 * be created as a separate company file or applied to the current one. On open, the industry list
 * is limited to the licensed industry when one is set, and the focus list is filled for the
 * selected industry. On save, each input is checked before anything is written. A failure shows a
 * warning and leaves the window open. Success closes with a true DialogResult and Finish Later
 * closes with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class NewCompanySetupWindow : Window
{
    private readonly bool _createSeparateCompany;

    /// <summary>
    /// The order matters here. Controls exist only after InitializeComponent. The focus list is
    /// rebuilt last, so it matches whatever industry the license step selected.
    /// </summary>
    public NewCompanySetupWindow(bool createSeparateCompany = false)
    {
        _createSeparateCompany = createSeparateCompany;
        InitializeComponent();
        BusinessStartDatePicker.SelectedDate = DateTime.Today;
        FiscalYearStartMonthBox.SelectedIndex = 0;
        ApplyLicensedIndustrySelection();
        RefreshBusinessFocus();
    }

    /// <summary>
    /// Uses the selected item's content when it is a ComboBoxItem, otherwise the box's typed text.
    /// It returns an empty string rather than null.
    /// </summary>
    private static string ComboText(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.Text ?? "";

    /// <summary>
    /// The activation shipped with a desktop edition may authorize only that
    /// edition's industry.  The picker remains populated for setup support, but
    /// every other industry is disabled.
    /// </summary>
    private void ApplyLicensedIndustrySelection()
    {
        var licensed = LicenseService.GetLicensedIndustry();
        // With no licensed industry, every industry stays enabled and the XAML default selection
        // is kept.
        if (string.IsNullOrWhiteSpace(licensed)) return;

        foreach (var item in BusinessTypeBox.Items.OfType<ComboBoxItem>())
        {
            var industry = BusinessProfileService.Normalize(item.Content?.ToString());
            var allowed = industry == licensed;
            item.IsEnabled = allowed;
            // Normalized names are compared, so an item matches even if its displayed text differs
            // slightly from the licensed value.
            if (allowed) BusinessTypeBox.SelectedItem = item;
        }

        BusinessTypeBox.IsEnabled = true;
        BusinessTypeBox.ToolTip =
            $"Only {licensed} is authorized by this IxvoLor activation. " +
            "Other editions require their own matching license.";
    }

    /// <summary>Refresh the industry-specific specialty picker.</summary>
    private void BusinessTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change while InitializeComponent is still running, before the focus box is
        // assigned. This skips that early event.
        if (!IsLoaded && BusinessFocusBox is null) return;
        RefreshBusinessFocus();
    }

    /// <summary>Populate and show the focus/specialty list for the selected industry.</summary>
    private void RefreshBusinessFocus()
    {
        // Guards against calls made before the named controls are created.
        if (BusinessFocusBox is null || BusinessFocusPanel is null) return;

        string businessType = BusinessProfileService.Normalize(ComboText(BusinessTypeBox));
        IReadOnlyList<string> options = BusinessProfileService.GetFocusOptions(businessType);

        // The list is cleared first, so switching industries never keeps the previous industry's
        // options.
        BusinessFocusBox.Items.Clear();
        foreach (var option in options) BusinessFocusBox.Items.Add(option);

        BusinessFocusPanel.Visibility = options.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BusinessFocusHelp.Visibility = options.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (options.Count > 0)
        {
            // Preselects the first option, so BusinessFocusBox.SelectedItem is not null at save
            // time whenever options exist.
            BusinessFocusBox.SelectedIndex = 0;
        }

        // This compares against the normalized industry name, so only that exact string switches
        // the label and help text.
        BusinessFocusLabel.Text = businessType == "Construction & Trades"
            ? "Trade / Specialty"
            : "Business Focus";
        BusinessFocusHelp.Text = businessType == "Construction & Trades"
            ? "Choose the trade that best matches the company. Landscaping is now part of Construction & Trades."
            : "General Business can be service, retail, wholesale, or a mix of products and services.";
    }

    private void CreateCompany_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var name = CompanyBox.Text.Trim();
            // Any exception thrown in this block, including these validation errors, ends up as
            // the warning in the catch below.
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Enter the company name.");

            var businessType = BusinessProfileService.Normalize(ComboText(BusinessTypeBox));

            // The industry controls templates, reports, and the business-specific
            // navigation.
            LicenseService.DemandIndustry(businessType, $"create a {businessType} company");

            var businessFocus = BusinessProfileService.NormalizeFocus(
                businessType,
                BusinessFocusBox.SelectedItem?.ToString());

            // Rejects zero, negative and non-numeric input. For example, "0" or "INV1" fails,
            // while " 1001 " is stored as "1001".
            if (!int.TryParse(InvoiceNumberBox.Text.Trim(), out int firstInvoice) || firstInvoice < 1)
                throw new InvalidOperationException("Enter a valid starting invoice number.");

            // Input is parsed in the user's culture and stored invariant with two decimals. For
            // example, "2,500" in an English culture is stored as "2500.00". Negative values are
            // rejected, but zero is allowed.
            if (!decimal.TryParse(CapitalizationThresholdBox.Text.Trim(),
                NumberStyles.Number, CultureInfo.CurrentCulture, out decimal capThreshold) || capThreshold < 0)
                throw new InvalidOperationException("Enter a valid capitalization threshold.");

            int fiscalMonth = FiscalYearStartMonthBox.SelectedIndex + 1;
            // With no selection, SelectedIndex is -1, which gives 0 here and is reset to January.
            // Index 6 gives 7.
            if (fiscalMonth < 1 || fiscalMonth > 12) fiscalMonth = 1;
            var businessStart = BusinessStartDatePicker.SelectedDate ?? DateTime.Today;

            // A separate company file is created before any setup writes;
            // otherwise the current file is configured in place.
            if (_createSeparateCompany)
                CompanyManagerService.CreateCompany(name, businessType, businessFocus);
            else
                BusinessProfileService.ApplyNewCompanyProfile(businessType, businessFocus);

            // Settings are written one by one with no undo. If a write fails partway, earlier
            // values stay saved.
            SettingsService.Set("Company", name);
            SettingsService.Set("BusinessType", businessType);
            SettingsService.Set("BusinessFocus", businessFocus);

            var address1 = AddressBox.Text.Trim();
            var city = CityBox.Text.Trim();
            var state = StateBox.Text.Trim().ToUpperInvariant();
            var zip = ZipBox.Text.Trim();
            // Blank parts are dropped, so no stray commas appear. For example, "1 Main St", an
            // empty city, "ny" and "10001" give "1 Main St, NY 10001".
            SettingsService.Set("CompanyAddress", string.Join(", ", new[] { address1, city, string.Join(" ", new[] { state, zip }.Where(x => !string.IsNullOrWhiteSpace(x))) }.Where(x => !string.IsNullOrWhiteSpace(x))));
            SettingsService.Set("CompanyAddress1", address1);
            SettingsService.Set("CompanyCity", city);
            SettingsService.Set("CompanyState", state);
            SettingsService.Set("CompanyZip", zip);
            SettingsService.Set("Phone", PhoneFormatService.FormatUs(PhoneBox.Text));
            SettingsService.Set("Email", EmailBox.Text.Trim());
            SettingsService.Set("BusinessStartDate", businessStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            SettingsService.Set("FiscalYearStartMonth", fiscalMonth.ToString(CultureInfo.InvariantCulture));
            SettingsService.Set("NextInvoiceNumber", firstInvoice.ToString(CultureInfo.InvariantCulture));
            SettingsService.Set("CapitalizationThreshold", capThreshold.ToString("0.00", CultureInfo.InvariantCulture));

            // Defaults to "Top" when nothing is selected. Both offsets are saved as zero.
            var stockPosition = (CheckStockPositionBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Top";
            CheckPrintingSettingsService.Save(stockPosition, 0, 0);
            SettingsService.Set("CompanySetupCompleted", "1");

            // Fresh-start mode keeps the lists and register empty.  Only enough
            // master-file information should be supplied to get started.
            SettingsService.Set("FreshStartMode", "1");

            // IxvoLor never reads, writes, or otherwise accesses a
            // QuickBooks company file.  The choice below is only conversion
            // history for the cutover worksheet and audit trail.
            var importSource = ComboText(ImportSourceBox);
            // Any choice starting with "No" is stored as an empty source.
            SettingsService.Set("ConversionSource", importSource.StartsWith("No", StringComparison.OrdinalIgnoreCase) ? "" : importSource);

            CompanyManagerService.RefreshActiveMetadata();
            AuditService.Log("CREATE", "Company", name, $"Company setup completed; business type {businessType}; focus {businessFocus}; business start {businessStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}; fiscal month {fiscalMonth}; starting invoice {firstInvoice}; conversion source {importSource}");

            // This notice appears only for QuickBooks choices. Other sources close without a
            // message.
            if (importSource.StartsWith("QuickBooks", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Company created.\n\nOpen Settings → Import & Conversion → Convert from QuickBooks to prepare the cutover. IxvoLor will not change your QuickBooks company file.",
                    "QuickBooks Conversion", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // The true result tells the caller that setup finished. Close runs after the dialog
            // result is set.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The window stays open, so the user can correct the field and try again.
            MessageBox.Show(ex.Message, "Company Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Formats the phone number as soon as the field loses focus. The same formatting is applied
    /// again at save time.
    /// </summary>
    private void PhoneBox_LostFocus(object sender, RoutedEventArgs e) =>
        PhoneBox.Text = PhoneFormatService.FormatUs(PhoneBox.Text);

    private void FinishLater_Click(object sender, RoutedEventArgs e)
    {
        // No settings are written on this path.
        DialogResult = false;
        Close();
    }
}
