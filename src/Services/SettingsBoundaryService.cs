/*
 * Gathers company and accounting settings into a read-only snapshot and writes edits back after
 * permission, license and value checks. Load reads each key through SettingsService and falls back
 * to defaults when a key is missing or a stored value does not parse. It adds the business profile
 * and its lock state from BusinessProfileService. SaveCompany and SaveAccounting each write all
 * their keys plus an audit entry inside one transaction, so a failing check or write leaves no
 * partial change. LoadLiabilityAccounts supplies the "Number — Name" choices whose leading number
 * SaveAccounting keeps as the payable account.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Holds values as Load parses them. BusinessProfileLocked is true once accounting activity exists,
/// which is the same condition SaveCompany uses to refuse a profile change.
/// </summary>
public sealed record CompanySettingsSnapshot(
    string Company,
    string Address1,
    string City,
    string State,
    string Zip,
    string Phone,
    string Email,
    string BusinessType,
    string BusinessFocus,
    bool BusinessProfileLocked,
    DateTime BusinessStartDate,
    decimal CapitalizationThreshold,
    int FiscalYearStartMonth,
    decimal LowMarginAlertPercent,
    bool CollectSalesTax,
    decimal SalesTaxRate,
    string SalesTaxPayableGL);

public static class SettingsBoundaryService
{
    public static CompanySettingsSnapshot Load()
    {
        PermissionService.Demand(PermissionService.Code("Settings", "View"), "view company settings");
        // A missing or unparseable start date becomes today, and a parsed value keeps only its
        // date part.
        var start = DateTime.TryParse(SettingsService.Get("BusinessStartDate", ""), out var parsedStart) ? parsedStart.Date : DateTime.Today;
        // The fallback applies only when the key is absent. A stored value that fails to parse
        // leaves threshold at 0, and the same holds for the low margin and rate below.
        decimal.TryParse(SettingsService.Get("CapitalizationThreshold", "500"), NumberStyles.Number, CultureInfo.InvariantCulture, out var threshold);
        // The month must parse and fall in 1 to 12, otherwise 1 is used; for example, a stored
        // "13" yields 1.
        var month = int.TryParse(SettingsService.Get("FiscalYearStartMonth", "1"), out var parsedMonth) && parsedMonth is >= 1 and <= 12 ? parsedMonth : 1;
        decimal.TryParse(SettingsService.Get("LowMarginAlertPercent", "20"), NumberStyles.Number, CultureInfo.InvariantCulture, out var lowMargin);
        // Only the exact text "1" turns sales tax collection on, and SaveAccounting writes "1" or
        // "0".
        var collect = SettingsService.Get("CollectSalesTax", "0") == "1";
        decimal.TryParse(SettingsService.Get("SalesTaxRate", "0"), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate);
        var payableGl = SettingsService.Get("SalesTaxPayableGL", "2410");
        // Address1 reads the split street key and, when that is absent, the older combined
        // CompanyAddress value.
        return new CompanySettingsSnapshot(
            SettingsService.Get("Company", ""),
            SettingsService.Get("CompanyAddress1", SettingsService.Get("CompanyAddress", "")),
            SettingsService.Get("CompanyCity", ""),
            SettingsService.Get("CompanyState", ""),
            SettingsService.Get("CompanyZip", ""),
            SettingsService.Get("Phone", ""),
            SettingsService.Get("Email", ""),
            BusinessProfileService.Current,
            BusinessProfileService.CurrentFocus,
            BusinessProfileService.HasAccountingActivity(),
            start,
            threshold,
            month,
            lowMargin,
            collect,
            rate,
            payableGl);
    }

    public static IReadOnlyList<string> LoadLiabilityAccounts()
    {
        PermissionService.Demand(PermissionService.Code("Settings", "View"), "view accounting settings");
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        // Each row is formatted as number, dash, name, in number order, and SaveAccounting later
        // keeps only the text before the first space.
        command.CommandText = "SELECT Number || ' — ' || Name FROM Accounts WHERE Active=1 AND Type='Liability' ORDER BY Number";
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read()) values.Add(reader.GetString(0));
        return values;
    }

    public static void SaveCompany(
        string company,
        string street,
        string city,
        string state,
        string zip,
        string phone,
        string email,
        string businessType,
        string businessFocus)
    {
        // Edit permission and a write-allowed license are both required before any input is
        // touched.
        PermissionService.Demand(PermissionService.Code("Settings", "Edit"), "edit company settings");
        LicenseService.EnsureWriteAllowed("editing company settings");
        company = (company ?? "").Trim();
        street = (street ?? "").Trim();
        city = (city ?? "").Trim();
        // State is stored upper-case, so " tx " becomes "TX".
        state = (state ?? "").Trim().ToUpperInvariant();
        zip = (zip ?? "").Trim();
        email = (email ?? "").Trim();
        phone = PhoneFormatService.FormatUs(phone ?? "");
        businessType = BusinessProfileService.Normalize(businessType);
        // The industry license is checked against the normalized type, so the check and the saved
        // value agree.
        LicenseService.DemandIndustry(businessType, "save " + businessType + " as the company industry");
        businessFocus = BusinessProfileService.NormalizeFocus(businessType, businessFocus);
        // The name check runs after trimming, so a name made only of spaces is rejected.
        if (string.IsNullOrWhiteSpace(company)) throw new InvalidOperationException("Company name is required.");

        var accountingActivity = BusinessProfileService.HasAccountingActivity();
        // Once accounting activity exists, the profile can only be saved unchanged. Any change to
        // type or focus throws before the database is opened.
        if (accountingActivity && (businessType != BusinessProfileService.Current || businessFocus != BusinessProfileService.CurrentFocus))
            throw new InvalidOperationException("Business Type and Business Focus are locked after accounting activity is posted. Create another company for a different profile.");

        // The profile template is applied only when nothing is posted yet and type or focus
        // actually changed. Resaving the same profile skips it.
        var profileTemplateMayChange = !accountingActivity
            && (businessType != BusinessProfileService.Current || businessFocus != BusinessProfileService.CurrentFocus);
        // Empty parts are dropped at both levels. For example, street "1 Main St", no city, state
        // "TX" and zip "" give "1 Main St, TX".
        var addressBlock = string.Join(", ", new[]
        {
            street,
            city,
            string.Join(" ", new[] { state, zip }.Where(x => !string.IsNullOrWhiteSpace(x)))
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // The template, every key and the audit row share one transaction. An exception before
        // Commit disposes it uncommitted, so nothing is saved.
        using var connection = Database.Open();
        using var tx = connection.BeginTransaction();
        if (profileTemplateMayChange)
            BusinessProfileService.ApplyNewCompanyProfile(connection, tx, businessType, businessFocus);

        SettingsService.Set(connection, tx, "Company", company);
        SettingsService.Set(connection, tx, "CompanyAddress", addressBlock);
        SettingsService.Set(connection, tx, "CompanyAddress1", street);
        SettingsService.Set(connection, tx, "CompanyCity", city);
        SettingsService.Set(connection, tx, "CompanyState", state);
        SettingsService.Set(connection, tx, "CompanyZip", zip);
        SettingsService.Set(connection, tx, "Phone", phone);
        SettingsService.Set(connection, tx, "Email", email);
        SettingsService.Set(connection, tx, "BusinessType", businessType);
        SettingsService.Set(connection, tx, "BusinessFocus", businessFocus);
        AuditService.Log(connection, tx, "EDIT", "Settings", "Company", "Company settings saved; business type " + businessType + "; focus " + businessFocus);
        tx.Commit();
        // Reached only after the commit succeeds.
        CompanyManagerService.RefreshActiveMetadata();
    }

    public static void SaveAccounting(
        DateTime businessStartDate,
        decimal capitalizationThreshold,
        int fiscalYearStartMonth,
        decimal lowMarginAlertPercent,
        bool collectSalesTax = false,
        decimal salesTaxRate = 0m,
        string salesTaxPayableGl = "2410")
    {
        // Accounting settings require the Adjust permission, not the Edit permission that company
        // settings use.
        PermissionService.Demand(PermissionService.Code("Settings", "Adjust"), "edit accounting settings");
        LicenseService.EnsureWriteAllowed("editing accounting settings");
        if (capitalizationThreshold < 0) throw new InvalidOperationException("Capitalization threshold cannot be negative.");
        if (fiscalYearStartMonth is < 1 or > 12) throw new InvalidOperationException("Fiscal year start month must be 1 through 12.");
        if (lowMarginAlertPercent < 0 || lowMarginAlertPercent > 100) throw new InvalidOperationException("Low Margin Alert must be between 0% and 100%.");
        // The rate is a percentage, so 8.25 means 8.25%. It is range-checked from 0 to 25 even
        // when collection is off.
        if (salesTaxRate < 0 || salesTaxRate > 25) throw new InvalidOperationException("Default sales tax rate must be between 0% and 25%.");
        // Keeps the first space-separated token, so a list entry such as "2410 — ..." reduces to
        // "2410". Null or blank input becomes "".
        salesTaxPayableGl = (salesTaxPayableGl ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

        using var connection = Database.Open();
        using var tx = connection.BeginTransaction();
        if (collectSalesTax)
        {
            // The payable account is required and verified only when collecting. The count must be
            // exactly one active Liability account with that number.
            if (string.IsNullOrWhiteSpace(salesTaxPayableGl))
                throw new InvalidOperationException("Select a Sales Tax Payable G/L account.");
            using var check = connection.CreateCommand();
            check.Transaction = tx;
            check.CommandText = "SELECT COUNT(*) FROM Accounts WHERE Number=$gl AND Active=1 AND Type='Liability'";
            check.Parameters.AddWithValue("$gl", salesTaxPayableGl);
            if (Convert.ToInt32(check.ExecuteScalar() ?? 0) != 1)
                throw new InvalidOperationException("Sales Tax Payable G/L must be an active Liability account.");
        }

        SettingsService.Set(connection, tx, "BusinessStartDate", businessStartDate.ToString("yyyy-MM-dd"));
        // Uses the invariant culture to match Load's invariant parsing. The threshold always has
        // two decimals, so 500 becomes "500.00".
        SettingsService.Set(connection, tx, "CapitalizationThreshold", capitalizationThreshold.ToString("0.00", CultureInfo.InvariantCulture));
        SettingsService.Set(connection, tx, "FiscalYearStartMonth", fiscalYearStartMonth.ToString(CultureInfo.InvariantCulture));
        SettingsService.Set(connection, tx, "LowMarginAlertPercent", lowMarginAlertPercent.ToString("0.##", CultureInfo.InvariantCulture));
        SettingsService.Set(connection, tx, "CollectSalesTax", collectSalesTax ? "1" : "0");
        // When collection is off, the rate is stored as "0" whatever was passed. Otherwise it
        // keeps up to four decimals, so 8.25 stays "8.25".
        SettingsService.Set(connection, tx, "SalesTaxRate", collectSalesTax ? salesTaxRate.ToString("0.####", CultureInfo.InvariantCulture) : "0");
        // An empty account number falls back to "2410", which matches Load's default.
        SettingsService.Set(connection, tx, "SalesTaxPayableGL", string.IsNullOrWhiteSpace(salesTaxPayableGl) ? "2410" : salesTaxPayableGl);
        // The audit text repeats the stored values, with the threshold shown in the current
        // culture's currency format.
        AuditService.Log(connection, tx, "EDIT", "Settings", "Accounting", $"Business start {businessStartDate:yyyy-MM-dd}; capitalization threshold {capitalizationThreshold:C2}; fiscal year starts month {fiscalYearStartMonth}; low margin alert {lowMarginAlertPercent:0.##}%; collect sales tax {(collectSalesTax ? "Yes" : "No")}; default rate {(collectSalesTax ? salesTaxRate : 0):0.####}%; payable G/L {(string.IsNullOrWhiteSpace(salesTaxPayableGl) ? "2410" : salesTaxPayableGl)}");
        tx.Commit();
    }
}
