/*
 * Decides whether the app may write data, based on a signed license file or, when none is
 * installed, a locally tracked 30-day evaluation. GetStatus drives most callers: it reads the
 * installed file through VerifyAndRead, which checks the signature against one of two embedded
 * public keys and normalizes the payload, and then sorts the payload into owner,
 * industry-mismatch, maintenance-enforced permanent, other permanent or term license.
 * ImportLicense and the two activation paths copy a verified file into the license directory and
 * then push the resulting read-only flag into Data.Database. Entitlement, industry and seat
 * queries reread and reverify the installed file on every call and fall back to fixed answers when
 * it is missing or unreadable. The evaluation path keeps a start date and a last-seen date signed
 * with an HMAC key held in the user security settings, so an edited file or a rolled-back clock
 * yields a read-only status.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Holds no cached license data; every status or entitlement answer comes from rereading the files
/// under LicenseDirectory, so a newly copied license takes effect on the next call.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// The grace window includes the due date itself: a renewal due on 2025-03-01 stays in grace
    /// through 2025-03-30, because the end is due plus 29 days.
    /// </summary>
    public const int MaintenanceGraceDays = 30;
    // The production public key is embedded so a copied executable cannot import a bad license.
    const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAksR4k8WH3adFmGXEy7cO
M2EjhSBVBekUVWDDUlpoIGMko9Ihp2p2XUglpnDQ+uBOiiww8ujjIxtGNe4K/jPl
8KQ5TwHuk7vw6Hgvvvt0gghv1E75ELjj2rKACqVPi5bgoPi709BzKB5CO4NHIDfg
XUiZtfQRyiVlMnwxRd5wDFX/D7dKpTz4dJxRvnOBxfUX/3kAnKOrB1yCzxbTy8JC
XrtgdPilc/bimvSqnR2UbQUZlxbeKih81eHm2XPkT9hj3IHgQbLhBcALlNzJZa+k
AlWIkbGmi+wwtDhiyyKTw8dRA9STA/blPMqwu6b4wdJmIEr0PFna3WcBVNlNvBwR
CzldkGey+PvVX3gNpVfPWd7udeT51cIeGQBpuE4f71sXYnY3HVhZQh1C4nqpOeWU
Uds+alA0XPX2icQ/0yg5j97M4pi/Cosjtx0Vnlr45QaLLJfj4OfpBmMG6se+uDME
FqPyVLnnD86opa9NhlIJXsJFWbR9iTFdcEiYO8LVwpJXAgMBAAE=
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Signatures that match only this second key mark the payload as customer-signed, and
    /// VerifyAndRead then runs RequireCustomerOnly on it before any owner handling.
    /// </summary>
    const string CustomerPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAp8/SmEa4ihg8sbJLStfx\n" +
        "bceB/Qu+8e96Kb43WF4NASWMOdHEj5CiRXnqAcQeRGXUhsdg0pXJac6aP7BLDBCG\n" +
        "eBQceq0C/ivVfTpMOpqlDALohACG+6Zkw+oH5IwMAxKqHrepwAtysZbLi1VHOpRP\n" +
        "tAfWSt57zBMFcvKp5nPnkj2Ra3bOnaLuHS+O5EJqTMLG5VLtbt8cV1bRz9piOrKS\n" +
        "grlRzcd8FIcH9pC99+kBragoy7IazOhj20w9uD9u/2S6BF//uYiTHlWlZvZm5y/0\n" +
        "M/BkzMd+avhSVaTBKIhsphk0NzUQ/F7c/2mWsHxSQ+KLqc9mC4htm7iTSRFQE/S0\n" +
        "09yvbEiCjEuOXCGoSHRyIkk0CHj1H4HypG/owy4v48UjhSmVT0X+uPv8H7VjIICu\n" +
        "/6ylX9acXC/QhSUpTT7sWvRcqIoEq/53eRJUfNx3c6cdQRVmURID1mWp1c7nMVAc\n" +
        "upDD6HEbsXHbK9hqbvt+sH/sc7unByh0CZkaZ7gkUt1RAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// The evaluation end is start plus 29 days, so the start day counts as day one of the 30.
    /// </summary>
    const int EvaluationDays = 30;
    /// <summary>
    /// Changing this setting name or the purpose below makes existing installs create a fresh key,
    /// so an existing signed evaluation file stops verifying and the status turns to invalid
    /// evaluation state.
    /// </summary>
    const string EvaluationKeySetting = "EvaluationStateHmacKeyDpapiV1";
    const string EvaluationKeyPurpose = "Evaluation State HMAC Key v1";
    /// <summary>
    /// All license paths hang off AppPaths.Root, so moving that root also moves the installed
    /// license and the evaluation state.
    /// </summary>
    public static string LicenseDirectory => Path.Combine(AppPaths.Root, "License");
    public static string LicenseFile => Path.Combine(LicenseDirectory, "ixvolor.pblicense");
    static string EvaluationFile => Path.Combine(LicenseDirectory, "evaluation-start.txt");

    /// <summary>
    /// The order of checks matters: owner first so an owner license is never read-only, then
    /// industry mismatch, then the permanent variants, then term licenses; the evaluation only
    /// applies when no license file exists at all.
    /// </summary>
    public static IxvoLorLicenseStatus GetStatus()
    {
        // Ensures the folder exists before either branch touches files in it.
        Directory.CreateDirectory(LicenseDirectory);
        if (File.Exists(LicenseFile))
        {
            try
            {
                // Any exception from verification or from the checks below lands in the catch
                // further down and becomes an invalid, read-only status.
                var pl = VerifyAndRead(LicenseFile);
                // In every branch of this method the first two constructor flags are opposites,
                // and the third is true only on the evaluation paths.
                if (IsOwnerLicense(pl))
                {
                    var ownerKey = NormalizeOwnerKey(pl.OwnerKey);
                    // Only the tail of the key is shown; for the normalized key "AB12CD345678EF90"
                    // this gives "EF90".
                    var shown = ownerKey.Length >= 4 ? ownerKey[^4..] : ownerKey;
                    return new IxvoLorLicenseStatus(true, false, false, "IXVOLOR OWNER LICENSE", pl.CustomerName,
                        "Owner / Permanent", null, int.MaxValue, int.MaxValue, pl.LicenseId,
                        "Permanent owner entitlement; unlimited companies; all IxvoLor modules. Owner key ending " + shown + ".");
                }
                // Reads the active company database directly; if its established industry differs
                // from the licensed one, writing is blocked with zero days remaining, whatever the
                // dates say.
                if (HasActiveCompanyIndustryMismatch(pl, out var configuredIndustry))
                {
                    string licensedIndustry = GetLicensedIndustry(pl);
                    return new IxvoLorLicenseStatus(false, true, false, "LICENSE EDITION MISMATCH — READ ONLY",
                        pl.CustomerName, pl.InitialPlan, pl.NextMaintenanceDueOn, Math.Max(1, pl.CompanySlots), 0, pl.LicenseId,
                        $"This company is configured for {configuredIndustry}, but the signed license " +
                        $"is for {licensedIndustry}. The company database and industry remain unchanged. " +
                        $"Import a matching {configuredIndustry} license or contact IxvoLor support. " +
                        "No changes may be made while the editions differ.");
                }
                // Permanent purchases split into the newer maintenance-enforced policy, which can
                // become read-only, and the older form, which never does.
                if (pl.CorePermanent)
                {
                    if (UsesMaintenanceEnforcement(pl))
                    {
                        // VerifyAndRead has already run AssessMaintenance on this payload, so the
                        // anniversary-date checks have passed at this point.
                        var assessment = AssessMaintenance(pl, DateTime.Today);
                        bool readOnly = assessment.State == IxvoLorMaintenanceState.ReadOnly;
                        bool grace = assessment.State == IxvoLorMaintenanceState.GracePeriod;
                        string status = readOnly ? "MAINTENANCE EXPIRED — READ ONLY" : grace ? "MAINTENANCE RENEWAL — GRACE PERIOD" : "LICENSED — MAINTENANCE CURRENT";
                        var mDetails = $"Original purchase: {pl.OriginalPurchaseOn:MM/dd/yyyy}. " +
                            $"Next maintenance renewal: {assessment.RenewalDueOn:MM/dd/yyyy}. " +
                            $"30-day grace period ends {assessment.GraceEndsOn:MM/dd/yyyy}. " +
                            (readOnly ? "Renew and activate an updated signed license to restore changes. "
                                : grace ? "Renew now; changes remain enabled during the grace period. "
                                : "Initial 12 months of maintenance included. ") +
                            $"{Math.Max(1, pl.CompanySlots)} company slot(s); {pl.NamedUserLimit} named users; {pl.DesktopDeviceLimit} desktop activations.";
                        // DaysUntilDue turns negative once the due date passes, so grace and
                        // read-only states report zero days.
                        return new IxvoLorLicenseStatus(!readOnly, readOnly, false, status, pl.CustomerName, pl.InitialPlan, assessment.RenewalDueOn, Math.Max(1, pl.CompanySlots), Math.Max(0, assessment.DaysUntilDue), pl.LicenseId, mDetails);
                    }
                    // Under the older permanent model an expired maintenance date only changes the
                    // text; the status stays writable, and with no date the days value is
                    // int.MaxValue.
                    var renewalDate = pl.AnnualRenewalThrough?.Date;
                    var annual = renewalDate.HasValue ? (renewalDate.Value >= DateTime.Today ? $"Maintenance active through {renewalDate.Value:MM/dd/yyyy}." : $"Maintenance expired {renewalDate.Value:MM/dd/yyyy}; purchased features remain usable, but new updates/support require renewal.") : "No annual maintenance expiration is recorded.";
                    return new IxvoLorLicenseStatus(true, false, false, renewalDate.HasValue && renewalDate.Value < DateTime.Today ? "LICENSED — MAINTENANCE EXPIRED" : "LICENSED", pl.CustomerName, pl.InitialPlan, renewalDate, Math.Max(1, pl.CompanySlots), renewalDate.HasValue ? Math.Max(0, (renewalDate.Value - DateTime.Today).Days) : int.MaxValue, pl.LicenseId, $"Permanent IxvoLor purchase; {annual} {Math.Max(1, pl.CompanySlots)} company slot(s); {pl.NamedUserLimit} named users; {pl.DesktopDeviceLimit} desktop activations." + (string.IsNullOrWhiteSpace(pl.ActivationCode) ? "" : " Activation code " + pl.ActivationCode + "."));
                }
                // The effective expiry is the later of the two dates: access through 2024-06-30
                // with renewal through 2025-06-30 gives 2025-06-30; with no renewal date the
                // lifted comparison is false and AccessThrough is used.
                var exp = (pl.AnnualRenewalThrough?.Date > pl.AccessThrough.Date ? pl.AnnualRenewalThrough!.Value.Date : pl.AccessThrough.Date);
                var days = (exp - DateTime.Today).Days;
                // The expiry day itself still counts as active, since days is 0 then.
                bool active = days >= 0;
                var renewal = pl.AnnualRenewalThrough.HasValue ? $"; annual renewal through {pl.AnnualRenewalThrough:MM/dd/yyyy}" : "";
                return new IxvoLorLicenseStatus(active, !active, false, active ? "ACTIVE" : "EXPIRED — READ ONLY", pl.CustomerName, pl.InitialPlan, exp, Math.Max(1, pl.CompanySlots), Math.Max(0, days), pl.LicenseId, $"{pl.InitialPlan}; access through {pl.AccessThrough:MM/dd/yyyy}{renewal}; {Math.Max(1, pl.CompanySlots)} company slot(s); {pl.NamedUserLimit} named users; {pl.DesktopDeviceLimit} desktop activations." + (string.IsNullOrWhiteSpace(pl.ActivationCode) ? "" : " Activation code " + pl.ActivationCode + "."));
            }
            catch (Exception ex)
            {
                // The exception message becomes the status details, so verification errors surface
                // directly to the user.
                return new IxvoLorLicenseStatus(false, true, false, "INVALID LICENSE — READ ONLY", "", "", null, 1, 0, "", ex.Message);
            }
        }

        // Only reached when no license file exists.
        try
        {
            DateTime start = GetOrCreateEvaluationStart();
            // A start of 2025-01-01 gives an end of 2025-01-30.
            var end = start.Date.AddDays(EvaluationDays - 1);
            bool active = DateTime.Today <= end;
            // Today counts as a remaining day, so on the end date itself the value is 1.
            int days = active ? (end - DateTime.Today).Days + 1 : 0;
            return new IxvoLorLicenseStatus(active, !active, true, active ? $"{EvaluationDays}-DAY RELEASE CANDIDATE EVALUATION" : "EVALUATION EXPIRED — READ ONLY",
                CompanyManagerService.ActiveCompany.Name, "Release Candidate Evaluation", end, 5, Math.Max(0, days), "EVALUATION",
                active ? $"Release-candidate evaluation ends {end:MM/dd/yyyy}. Import a signed IxvoLor license before the evaluation expires." : $"Evaluation ended {end:MM/dd/yyyy}. Profitability, Reports, Accounting Controls and Settings remain available in read-only mode.");
        }
        catch (Exception ex)
        {
            // Covers tampered signatures, an unsigned plain-date file after the key already
            // exists, and a clock set back before the recorded history.
            return new IxvoLorLicenseStatus(false, true, true, "EVALUATION STATE INVALID — READ ONLY",
                CompanyManagerService.ActiveCompany.Name, "Release Candidate Evaluation", null, 5, 0, "EVALUATION",
                "IxvoLor detected an invalid or rolled-back local evaluation state. Import a signed IxvoLor license to restore write access. " + ex.Message);
        }
    }

    /// <summary>
    /// Checks permission, verification and industry compatibility before copying, so a failing file
    /// leaves the installed license untouched.
    /// </summary>
    public static IxvoLorLicensePayload ImportLicense(string sourcePath)
    {
        PermissionService.Demand("Security.ManageLicensing", "import or replace the IxvoLor license");
        var payload = VerifyAndRead(sourcePath);
        EnsureCurrentCompanyIndustryCompatible(payload);
        Directory.CreateDirectory(LicenseDirectory);
        File.Copy(sourcePath, LicenseFile, true);
        // GetStatus rereads the file just copied, so the database guard reflects the new license
        // immediately.
        Data.Database.SetLicenseReadOnly(GetStatus().IsReadOnly);
        return payload;
    }

    /// <summary>
    /// Throws InvalidOperationException with a user-facing message for each rejected condition;
    /// Base64 or JSON errors propagate as their own exception types, and callers catch both kinds
    /// alike.
    /// </summary>
    public static IxvoLorLicensePayload VerifyAndRead(string path)
    {
        var package = JsonSerializer.Deserialize<IxvoLorLicensePackage>(File.ReadAllText(path)) ?? throw new InvalidOperationException("The license package could not be read.");
        if (string.IsNullOrWhiteSpace(package.Payload) || string.IsNullOrWhiteSpace(package.Signature))
            throw new InvalidOperationException("The license package is incomplete.");
        var bytes = Convert.FromBase64String(package.Payload);
        var signature = Convert.FromBase64String(package.Signature);

        // The primary key is tried first; the customer key is tried only when that fails, so
        // customerKey is true only for files signed by the second key alone.
        bool signed = Licensing.LicenseSignaturePolicy.Verify(PublicKeyPem, bytes, signature);
        bool customerKey = !signed && Licensing.LicenseSignaturePolicy.Verify(CustomerPublicKeyPem, bytes, signature);
        if (!signed && !customerKey)
            throw new InvalidOperationException("The IxvoLor license signature is not valid.");

        // The payload is deserialized from the signed bytes, not from any other field of the
        // package, so only signed content reaches the checks below.
        var payload = JsonSerializer.Deserialize<IxvoLorLicensePayload>(bytes) ?? throw new InvalidOperationException("The license payload could not be read.");
        if (string.IsNullOrWhiteSpace(payload.LicenseId) || string.IsNullOrWhiteSpace(payload.CustomerName))
            throw new InvalidOperationException("The IxvoLor license is missing required customer information.");
        if (customerKey)
            Licensing.LicenseSignaturePolicy.RequireCustomerOnly(payload.LicenseType, payload.OwnerKey);

        // Owner payloads are normalized here so every later caller sees the dashed key and
        // unlimited limits.
        if (IsOwnerLicense(payload))
        {
            if (!payload.Permanent)
                throw new InvalidOperationException("The IxvoLor Owner license is not marked permanent.");
            if (!IsOwnerKeyFormatValid(payload.OwnerKey))
                throw new InvalidOperationException("The IxvoLor Owner license contains an invalid Owner key.");
            // Stores the key as four dash-separated groups, e.g. "AB12-CD34-5678-EF90".
            payload.OwnerKey = FormatOwnerKey(payload.OwnerKey);
            // Owner is not a customer license and must remain unlimited even if old files are edited.
            payload.CompanySlots = int.MaxValue;
            payload.NamedUserLimit = int.MaxValue;
            payload.DesktopDeviceLimit = int.MaxValue;
        }
        else
        {
            // Legacy signed license files predate the seat model. Preserve the original
            // single-company package, 3 named users, and 3 desktop activations until a
            // newly signed license file replaces it.
            if (payload.CompanySlots < 1)
                payload.CompanySlots = 1;
            if (payload.NamedUserLimit < 1)
                payload.NamedUserLimit = 3;
            if (payload.DesktopDeviceLimit < 1)
                payload.DesktopDeviceLimit = 3;
            // Writes the resolved industry back into the payload, so callers get the normalized
            // name or "General Business" rather than an empty field.
            payload.Industry = GetLicensedIndustry(payload);
            // Version 0 means no maintenance policy; version 1 requires a permanent core purchase
            // and is checked here only for its date validation, which throws on bad anniversaries;
            // any other version is rejected.
            if (payload.MaintenancePolicyVersion != 0)
            {
                if (payload.MaintenancePolicyVersion != 1 || !payload.CorePermanent)
                    throw new InvalidOperationException("Unsupported signed maintenance policy or non-Core entitlement.");
                AssessMaintenance(payload, DateTime.Today);
            }
        }
        return payload;
    }

    /// <summary>
    /// Needs a permanent core purchase under policy version 1 with both dates present; otherwise it
    /// throws, so callers route other payloads elsewhere first.
    /// </summary>
    public static IxvoLorMaintenanceAssessment AssessMaintenance(IxvoLorLicensePayload payload, DateTime onDate)
    {
        if (!payload.CorePermanent || payload.MaintenancePolicyVersion != 1 ||
            !payload.OriginalPurchaseOn.HasValue || !payload.NextMaintenanceDueOn.HasValue)
            throw new InvalidOperationException("A signed RC38 maintenance entitlement is required.");
        var purchase = payload.OriginalPurchaseOn.Value.Date;
        var due = payload.NextMaintenanceDueOn.Value.Date;
        // The due date must be a whole number of years after purchase, and at least one: a
        // purchase on 2023-05-15 allows 2025-05-15 but not 2025-05-16, and a purchase on
        // 2024-02-29 needs 2025-02-28 because AddYears clamps the day.
        if (purchase.Year < 2020 || due.Year <= purchase.Year || due != purchase.AddYears(due.Year - purchase.Year))
            throw new InvalidOperationException("Invalid signed maintenance anniversary dates.");
        var grace = due.AddDays(MaintenanceGraceDays - 1);
        // Before the due date the state is current, from the due date through the last grace day
        // it is grace, and after that it is read-only.
        var state = onDate.Date < due ? IxvoLorMaintenanceState.Current :
            onDate.Date <= grace ? IxvoLorMaintenanceState.GracePeriod : IxvoLorMaintenanceState.ReadOnly;
        return new IxvoLorMaintenanceAssessment(state, due, grace, (due - onDate.Date).Days);
    }

    /// <summary>
    /// Owner licenses are excluded even when they carry a permanent flag and policy version 1.
    /// </summary>
    public static bool UsesMaintenanceEnforcement(IxvoLorLicensePayload payload) =>
        !IsOwnerLicense(payload) && payload.CorePermanent && payload.MaintenancePolicyVersion == 1;

    /// <summary>
    /// Grace still counts as active access here, unlike HasActiveMaintenance; for term licenses it
    /// uses the same later-of-two-dates rule as GetStatus.
    /// </summary>
    public static bool IsCoreAccessActive(IxvoLorLicensePayload payload, DateTime onDate)
    {
        if (IsOwnerLicense(payload)) return true;
        if (UsesMaintenanceEnforcement(payload))
            return AssessMaintenance(payload, onDate).State != IxvoLorMaintenanceState.ReadOnly;
        if (payload.CorePermanent) return true;
        var through = payload.AnnualRenewalThrough?.Date > payload.AccessThrough.Date ? payload.AnnualRenewalThrough!.Value.Date : payload.AccessThrough.Date;
        return through >= onDate.Date;
    }

    /// <summary>
    /// Under maintenance enforcement this is false from the due date on, so a license in grace has
    /// access but no active maintenance.
    /// </summary>
    public static bool HasActiveMaintenance(IxvoLorLicensePayload payload, DateTime onDate)
    {
        if (IsOwnerLicense(payload)) return true;
        if (UsesMaintenanceEnforcement(payload))
            return onDate.Date < AssessMaintenance(payload, onDate).RenewalDueOn;
        if (payload.AnnualRenewalThrough.HasValue)
            return payload.AnnualRenewalThrough.Value.Date >= onDate.Date;
        return false;
    }

    /// <summary>
    /// Falls back to 3 both when no license is installed and when the installed file fails
    /// verification.
    /// </summary>
    public static int GetNamedUserLimit()
    {
        if (!File.Exists(LicenseFile)) return 3;
        try
        {
            var payload = VerifyAndRead(LicenseFile);
            return payload.NamedUserLimit;
        }
        catch { return 3; }
    }

    /// <summary>
    /// Same fallback rule as the named-user limit: 3 with no file or an unreadable one.
    /// </summary>
    public static int GetDesktopDeviceLimit()
    {
        if (!File.Exists(LicenseFile)) return 3;
        try
        {
            var payload = VerifyAndRead(LicenseFile);
            return payload.DesktopDeviceLimit;
        }
        catch { return 3; }
    }

    /// <summary>
    /// Owner payloads already hold int.MaxValue limits after VerifyAndRead, so they get fixed
    /// wording instead of those numbers.
    /// </summary>
    public static string SeatLimitSummary(IxvoLorLicensePayload payload)
    {
        if (IsOwnerLicense(payload))
            return "Unlimited named users and desktop activations";
        return $"{payload.NamedUserLimit} named users • {payload.DesktopDeviceLimit} desktop activations";
    }

    /// <summary>
    /// The explicit Industry field wins; otherwise the first "Industry:" entitlement is used, so "
    /// industry: Construction " yields "Construction" before normalization; if both are empty the
    /// result is "General Business". Owners get "".
    /// </summary>
    public static string GetLicensedIndustry(IxvoLorLicensePayload payload)
    {
        if (IsOwnerLicense(payload)) return "";

        var value = (payload.Industry ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            var entitlement = (payload.Entitlements ?? new List<string>())
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) &&
                    x.Trim().StartsWith("Industry:", StringComparison.OrdinalIgnoreCase));
            // The prefix match ignores case, and slicing by the prefix length still works because
            // "Industry:" has the same length in any casing.
            if (!string.IsNullOrWhiteSpace(entitlement))
                value = entitlement.Trim()["Industry:".Length..].Trim();
        }

        return string.IsNullOrWhiteSpace(value)
            ? "General Business"
            : BusinessProfileService.Normalize(value);
    }

    /// <summary>
    /// Returns "" for no license, an unreadable license or an owner license, so callers cannot tell
    /// those cases apart from the value alone.
    /// </summary>
    public static string GetLicensedIndustry()
    {
        if (!File.Exists(LicenseFile)) return "";
        try
        {
            var payload = VerifyAndRead(LicenseFile);
            return IsOwnerLicense(payload) ? "" : GetLicensedIndustry(payload);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Both sides are normalized through BusinessProfileService before a case-insensitive
    /// comparison.
    /// </summary>
    public static bool AllowsIndustry(IxvoLorLicensePayload payload, string? businessType) =>
        IsOwnerLicense(payload) ||
        string.Equals(GetLicensedIndustry(payload), BusinessProfileService.Normalize(businessType), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When set, it replaces the file-based answer in IsIndustryAllowed and also turns off the
    /// mismatch check in GetStatus.
    /// </summary>
    internal static bool? TestIndustryAllowedOverride { get; set; }

    /// <summary>
    /// With no license installed every industry is allowed; an installed license that fails
    /// verification allows none.
    /// </summary>
    public static bool IsIndustryAllowed(string? businessType)
    {
        if (TestIndustryAllowedOverride.HasValue) return TestIndustryAllowedOverride.Value;
        if (!File.Exists(LicenseFile)) return true;
        try { return AllowsIndustry(VerifyAndRead(LicenseFile), businessType); }
        catch { return false; }
    }

    /// <summary>
    /// When the license is missing or unreadable, GetLicensedIndustry returns "" and the message
    /// names no licensed edition.
    /// </summary>
    public static void DemandIndustry(string? businessType, string operation)
    {
        if (IsIndustryAllowed(businessType)) return;
        var requested = BusinessProfileService.Normalize(businessType);
        var licensed = GetLicensedIndustry();
        throw new UnauthorizedAccessException(
            $"This IxvoLor activation is licensed for {licensed}. {requested} is a different industry edition. " +
            $"Activate the {requested} license/upgrade before you {operation}.");
    }

    /// <summary>
    /// Any one sign makes a company established: completed setup, accounting activity, or a
    /// non-blank company name.
    /// </summary>
    public static bool IsCompanyProfileEstablished(string? companyName, bool setupCompleted, bool hasAccountingActivity) =>
        setupCompleted || hasAccountingActivity || !string.IsNullOrWhiteSpace(companyName);

    /// <summary>
    /// Returns true only for an established company, with its normalized industry in the out value;
    /// a missing database file or an unestablished company returns false with "".
    /// </summary>
    internal static bool TryReadEstablishedIndustryFromDatabase(string dbPath, out string configuredIndustry)
    {
        configuredIndustry = "";
        if (!File.Exists(dbPath)) return false;

        string Setting(SqliteConnection conn, string key)
        {
            using var cmd = conn.CreateCommand();
            // A missing key returns "", which the callers treat as not set.
            cmd.CommandText = "SELECT Value FROM Settings WHERE Key=$key LIMIT 1";
            cmd.Parameters.AddWithValue("$key", key);
            return cmd.ExecuteScalar()?.ToString() ?? "";
        }

        // Opened read-only with pooling off, so this check cannot write to the company file and
        // disposing the connection releases it instead of keeping it in a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var conn = new SqliteConnection(builder.ToString());
        conn.Open();

        bool setupCompleted = Setting(conn, "CompanySetupCompleted") == "1";
        string companyName = Setting(conn, "Company");
        bool hasPostedActivity = false;
        // The journal query runs only when the settings have not already shown the company to be
        // established.
        if (!setupCompleted && string.IsNullOrWhiteSpace(companyName))
        {
            using var cmd = conn.CreateCommand();
            // Both posted and reversed entries count as accounting activity.
            cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM JournalEntries WHERE Status IN ('Posted','Reversed') LIMIT 1)";
            hasPostedActivity = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) != 0;
        }
        bool established = IsCompanyProfileEstablished(companyName, setupCompleted, hasPostedActivity);
        if (established)
            configuredIndustry = BusinessProfileService.Normalize(Setting(conn, "BusinessType"));
        return established;
    }

    /// <summary>
    /// Skipped for owner licenses and whenever either test hook is set, so tests never open the
    /// real active company database here.
    /// </summary>
    static bool HasActiveCompanyIndustryMismatch(IxvoLorLicensePayload payload, out string configuredIndustry)
    {
        configuredIndustry = "";
        if (IsOwnerLicense(payload) || TestIndustryAllowedOverride.HasValue || Data.Database.TestOpenFactory != null)
            return false;

        return TryReadEstablishedIndustryFromDatabase(CompanyManagerService.ActiveDatabaseFile, out configuredIndustry) &&
               !AllowsIndustry(payload, configuredIndustry);
    }

    /// <summary>
    /// Throws IxvoLorIndustryLicenseMismatchException only for a set-up company whose normalized
    /// industry differs from the licensed one; callers pass "established" as the setup flag.
    /// </summary>
    public static void VerifyCompanyIndustryForSignedLicense(
        IxvoLorLicensePayload payload,
        string? configuredCompanyIndustry,
        bool companySetupCompleted)
    {
        if (IsOwnerLicense(payload) || !companySetupCompleted)
            return; // New companies may choose their industry; existing companies are protected.

        var licensedIndustry = GetLicensedIndustry(payload);
        var configuredIndustry = BusinessProfileService.Normalize(configuredCompanyIndustry);
        if (string.Equals(configuredIndustry, licensedIndustry, StringComparison.OrdinalIgnoreCase))
            return;

        throw new IxvoLorIndustryLicenseMismatchException(
            $"License edition mismatch. This company is configured for {configuredIndustry}, " +
            $"but the signed license is for {licensedIndustry}. " +
            $"Your company data and current license were not changed. " +
            $"Purchase/import the {configuredIndustry} license, or contact IxvoLor support. " +
            $"IxvoLor cannot automatically convert this company's industry.");
    }

    /// <summary>
    /// Check the active writable company at the license-verification boundary.
    /// This catches a copied or modified license before a subscriber can post
    /// in an industry module that is absent from the signed entitlement set.
    /// </summary>
    public static void EnsureCurrentCompanyIndustryCompatible(IxvoLorLicensePayload payload)
    {
        // Reads the current settings through SettingsService instead of opening the database file,
        // and treats company name or accounting activity as equal to completed setup.
        bool setupCompleted = SettingsService.Get("CompanySetupCompleted", "0") == "1";
        bool established = IsCompanyProfileEstablished(
            SettingsService.Get("Company", ""),
            setupCompleted,
            BusinessProfileService.HasAccountingActivity());
        VerifyCompanyIndustryForSignedLicense(payload, BusinessProfileService.ConfiguredIndustry, established);
    }

    /// <summary>
    /// Industry entries are dropped and the rest are trimmed, deduplicated and sorted ignoring
    /// case: "payroll", "Payroll" and " Inventory" add " + Inventory, payroll" after the primary
    /// text.
    /// </summary>
    public static string EntitlementSummary(IxvoLorLicensePayload payload)
    {
        if (IsOwnerLicense(payload))
            return "All modules";

        var industry = GetLicensedIndustry(payload);
        var addOns = (payload.Entitlements ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.Trim().StartsWith("Industry:", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var primary = $"IxvoLor {industry}";
        return addOns.Count == 0 ? primary : primary + " + " + string.Join(", ", addOns);
    }

    /// <summary>
    /// Blank names are never entitled; with no license everything is; an unreadable license grants
    /// nothing; otherwise the match is trimmed and case-insensitive against the payload list.
    /// </summary>
    public static bool HasEntitlement(string entitlement)
    {
        if (string.IsNullOrWhiteSpace(entitlement)) return false;

        // Existing companies and unactivated demos keep their current behavior until a
        // signed activation is imported. Activated subscriber licenses are enforced.
        if (!File.Exists(LicenseFile)) return true;

        try
        {
            var payload = VerifyAndRead(LicenseFile);
            if (IsOwnerLicense(payload)) return true;
            return (payload.Entitlements ?? new List<string>()).Any(x =>
                string.Equals(x?.Trim(), entitlement.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Throws UnauthorizedAccessException rather than InvalidOperationException, the same as
    /// DemandIndustry.
    /// </summary>
    public static void DemandEntitlement(string entitlement, string operation)
    {
        if (HasEntitlement(entitlement)) return;
        throw new UnauthorizedAccessException(
            $"{entitlement} is a paid IxvoLor add-on and is not unlocked on this license. " +
            $"Purchase/activate the add-on before you {operation}.");
    }

    /// <summary>
    /// Exactly six digits, with only spaces and hyphens between them: "123-456" and "12 34 56"
    /// pass, while "1234567" and "12a456" fail.
    /// </summary>
    public static bool IsActivationCodeFormatValid(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        if (code.Any(char.IsLetter)) return false;
        var digits = new string((code ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 6 && code.All(ch => char.IsDigit(ch) || char.IsWhiteSpace(ch) || ch == '-');
    }

    /// <summary>
    /// Separators and case are ignored, so "ab12-cd34-5678-ef90" passes, as does any 16-character
    /// run of letters and digits.
    /// </summary>
    public static bool IsOwnerKeyFormatValid(string? key)
    {
        var normalized = NormalizeOwnerKey(key);
        return normalized.Length == 16 && normalized.All(char.IsLetterOrDigit);
    }

    public static string NormalizeOwnerKey(string? key) =>
        new((key ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Keys that do not normalize to 16 characters are returned trimmed and uppercased but not
    /// regrouped.
    /// </summary>
    public static string FormatOwnerKey(string? key)
    {
        var raw = NormalizeOwnerKey(key);
        return raw.Length != 16 ? (key ?? "").Trim().ToUpperInvariant() :
            string.Join("-", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 4, 4)));
    }

    /// <summary>
    /// The Owner type alone is not enough; the payload must also be marked permanent.
    /// </summary>
    public static bool IsOwnerLicense(IxvoLorLicensePayload payload) =>
        payload.Permanent && string.Equals(payload.LicenseType?.Trim(), "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The two formats cannot both match one input, since a valid code has no letters and only six
    /// digits, so the order of checks does not change the outcome.
    /// </summary>
    public static IxvoLorLicensePayload ActivateWithCredential(string? credential)
    {
        if (IsActivationCodeFormatValid(credential))
            return ActivateWithCode(credential!);
        if (IsOwnerKeyFormatValid(credential))
            return ActivateWithOwnerKey(credential!);
        throw new InvalidOperationException("Enter either the 6-digit IxvoLor activation code or the 16-character Owner key.");
    }

    /// <summary>
    /// Searches candidate files for a verified owner license whose key matches; no industry check
    /// runs, since owner licenses allow every industry.
    /// </summary>
    public static IxvoLorLicensePayload ActivateWithOwnerKey(string? ownerKey)
    {
        PermissionService.Demand("Security.ManageLicensing", "activate IxvoLor licensing");
        var normalized = NormalizeOwnerKey(ownerKey);
        if (!IsOwnerKeyFormatValid(normalized))
            throw new InvalidOperationException("Enter the IxvoLor Owner key in the format AB12-CD34-5678-EF90.");

        // Distinct drops paths listed twice, compared ignoring case; the first matching file wins.
        foreach (var f in CandidateLicenseFiles().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var pl = VerifyAndRead(f);
                if (!IsOwnerLicense(pl)) continue;
                if (!string.Equals(NormalizeOwnerKey(pl.OwnerKey), normalized, StringComparison.Ordinal)) continue;
                Directory.CreateDirectory(LicenseDirectory);
                File.Copy(f, LicenseFile, true);
                Data.Database.SetLicenseReadOnly(GetStatus().IsReadOnly);
                return pl;
            }
            catch { } // ignore invalid/unrelated license files and keep searching
        }

        throw new InvalidOperationException(
            $"IxvoLor could not find the signed Owner license for key {FormatOwnerKey(normalized)}.\n\n" +
            "Save the Owner .pblicense file to Downloads or Desktop, then enter the Owner key again. You can also use IMPORT LICENSE.");
    }

    /// <summary>
    /// Separators are stripped before validation, so "123-456" is compared as "123456" with the
    /// payload code, which must hold exactly those digits after trimming.
    /// </summary>
    public static IxvoLorLicensePayload ActivateWithCode(string activationCode)
    {
        PermissionService.Demand("Security.ManageLicensing", "activate IxvoLor licensing");
        activationCode = new string((activationCode ?? "").Where(char.IsDigit).ToArray());
        if (!IsActivationCodeFormatValid(activationCode))
            throw new InvalidOperationException("Enter the 6-digit IxvoLor activation code from your purchase confirmation.");

        var candidates = CandidateLicenseFiles().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var f in candidates)
        {
            IxvoLorLicensePayload pl;
            // Only verification failures are skipped; a mismatch thrown by the industry check
            // below stops the search and reaches the caller.
            try { pl = VerifyAndRead(f); }
            catch { continue; } // ignore invalid or unrelated license files
            if (!string.Equals(pl.ActivationCode?.Trim(), activationCode, StringComparison.Ordinal)) continue;

            EnsureCurrentCompanyIndustryCompatible(pl);
            Directory.CreateDirectory(LicenseDirectory);
            File.Copy(f, LicenseFile, true);
            Data.Database.SetLicenseReadOnly(GetStatus().IsReadOnly);
            return pl;
        }

        throw new InvalidOperationException(
            $"IxvoLor could not find the signed license for activation code {activationCode}.\n\n" +
            "For the current release, save the .pblicense file from the purchase email to Downloads or Desktop, then enter the 6-digit code again. You can also use IMPORT LICENSE. Once the online purchase service is connected, the 6-digit code will be enough by itself.");
    }

    /// <summary>
    /// Lists top-level .pblicense files in the license directory, Downloads, Desktop and Documents,
    /// in that order; it is lazy, so a caller that stops at a match reads no further folders.
    /// </summary>
    static IEnumerable<string> CandidateLicenseFiles()
    {
        var folders = new List<string> { LicenseDirectory };
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            folders.Add(Path.Combine(profile, "Downloads"));
            folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        }

        // Missing or blank folders are skipped, and a folder that cannot be enumerated is skipped
        // instead of failing the search.
        foreach (var folder in folders.Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x)))
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(folder, "*.pblicense", SearchOption.TopDirectoryOnly); }
            catch { continue; }
            foreach (var file in files)
                yield return file;
        }
    }

    internal static bool? TestIsReadOnlyOverride { get; set; }

    /// <summary>
    /// Without the override, each read runs the full GetStatus, including license verification and
    /// the database industry check.
    /// </summary>
    public static bool IsReadOnly => TestIsReadOnlyOverride ?? GetStatus().IsReadOnly;

    /// <summary>Pushes the current access state into the SQLite engine guard.</summary>
    public static void ApplyDatabaseReadOnlyMode(IxvoLorLicenseStatus? status = null)
    {
        // Passing an already computed status avoids a second verification pass.
        Data.Database.SetLicenseReadOnly((status ?? GetStatus()).IsReadOnly);
    }

    /// <summary>
    /// With the test override set, status stays null, so only the generic message below is used.
    /// </summary>
    public static void EnsureWriteAllowed(string action)
    {
        var status = TestIsReadOnlyOverride.HasValue ? null : GetStatus();
        if (!(TestIsReadOnlyOverride ?? status!.IsReadOnly)) return;
        // Detected by exact status text, so changing that text in GetStatus disables the specific
        // mismatch message here.
        if (status?.StatusText == "LICENSE EDITION MISMATCH — READ ONLY")
            throw new InvalidOperationException(status.Details);
        var normalized = string.IsNullOrWhiteSpace(action) ? "making changes" : action.Trim();
        throw new InvalidOperationException(
            $"IxvoLor is read-only. Active maintenance or a current license is required before {normalized}.\n\n" +
            "Renew and activate an updated signed license in Settings to restore write access.");
    }

    /// <summary>
    /// These keys stay reachable in read-only mode so reports and backups remain available.
    /// </summary>
    public static bool CanNavigate(string key) => !IsReadOnly || key is "Dashboard" or "Profitability" or "Reports" or "Controls" or "Settings";

    public static string ReadOnlyMessage => "IxvoLor is currently in read-only mode because the license/evaluation is expired or invalid.\n\nYou can still open Dashboard, Profitability, Reports, Accounting Controls and Settings for historical reports and backups. Renew and activate an updated signed license to restore posting access.";

    /// <summary>
    /// Stored as JSON with both dates as yyyy-MM-dd strings and a hex HMAC over them.
    /// </summary>
    sealed class EvaluationState
    {
        public string Start { get; set; } = "";
        public string LastSeen { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// keyExisted is read before GetOrCreateEvaluationKey may create a key, which is how a first
    /// run is told apart from an install that already signed its state.
    /// </summary>
    static DateTime GetOrCreateEvaluationStart()
    {
        Directory.CreateDirectory(LicenseDirectory);
        bool keyExisted = !string.IsNullOrWhiteSpace(UserSecurityService.GetSecuritySetting(EvaluationKeySetting, ""));
        var key = GetOrCreateEvaluationKey();
        try
        {
            EvaluationState state;
            if (File.Exists(EvaluationFile))
            {
                var raw = File.ReadAllText(EvaluationFile).Trim();
                // A signed JSON state does not parse as a date, so this branch only handles the
                // plain start-date format.
                if (DateTime.TryParse(raw, out var oldStart))
                {
                    // A plain start date is only migrated once, before any signed evaluation state exists.
                    if (keyExisted)
                        throw new InvalidOperationException("The evaluation-state file is not signed.");
                    // Keeps the old start date and signs it, so migration does not restart the
                    // evaluation.
                    state = CreateEvaluationState(oldStart.Date, DateTime.Today, key);
                    SaveEvaluationState(state);
                }
                else
                {
                    state = JsonSerializer.Deserialize<EvaluationState>(raw)
                            ?? throw new InvalidOperationException("The evaluation-state file could not be read.");
                    if (!VerifyEvaluationState(state, key))
                        throw new InvalidOperationException("The evaluation-state signature does not match.");
                }
            }
            else
            {
                // First run: the evaluation starts today.
                state = CreateEvaluationState(DateTime.Today, DateTime.Today, key);
                SaveEvaluationState(state);
            }

            if (!DateTime.TryParse(state.Start, out var start) || !DateTime.TryParse(state.LastSeen, out var lastSeen))
                throw new InvalidOperationException("The evaluation-state dates are invalid.");
            // One day of backward leeway: with last-seen 2025-03-10, a clock reading 2025-03-09 is
            // accepted but 2025-03-08 throws.
            if (DateTime.Today < lastSeen.Date.AddDays(-1))
                throw new InvalidOperationException("The system date is earlier than the protected evaluation history.");
            // Last-seen only moves forward and is re-signed each new day, which sets the floor for
            // the rollback check above.
            if (DateTime.Today > lastSeen.Date)
            {
                state = CreateEvaluationState(start.Date, DateTime.Today, key);
                SaveEvaluationState(state);
            }
            return start.Date;
        }
        finally
        {
            // Clears this copy of the HMAC key whatever the outcome.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Returns the unsealed stored key, or creates 32 random bytes, seals them through
    /// WindowsDpapiService with the fixed purpose and stores them Base64-encoded in the security
    /// settings.
    /// </summary>
    static byte[] GetOrCreateEvaluationKey()
    {
        var sealedKey = UserSecurityService.GetSecuritySetting(EvaluationKeySetting, "");
        if (!string.IsNullOrWhiteSpace(sealedKey))
            return WindowsDpapiService.UnprotectWithPurpose(Convert.FromBase64String(sealedKey), EvaluationKeyPurpose);

        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] sealedBytes = WindowsDpapiService.ProtectWithPurpose(key, EvaluationKeyPurpose);
        try
        {
            UserSecurityService.SetSecuritySetting(EvaluationKeySetting, Convert.ToBase64String(sealedBytes));
            // Returns a copy because the finally block clears the original buffer.
            return key.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(sealedBytes);
        }
    }

    static EvaluationState CreateEvaluationState(DateTime start, DateTime lastSeen, byte[] key)
    {
        var state = new EvaluationState
        {
            Start = start.ToString("yyyy-MM-dd"),
            LastSeen = lastSeen.ToString("yyyy-MM-dd")
        };
        // The signature covers the formatted strings, so verification must use exactly the stored
        // text.
        state.Signature = EvaluationSignature(state.Start, state.LastSeen, key);
        return state;
    }

    static bool VerifyEvaluationState(EvaluationState state, byte[] key)
    {
        try
        {
            // Bad hex throws and yields false; FixedTimeEquals also returns false when the lengths
            // differ.
            var expected = Convert.FromHexString(EvaluationSignature(state.Start, state.LastSeen, key));
            var actual = Convert.FromHexString(state.Signature ?? "");
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch { return false; }
    }

    static string EvaluationSignature(string start, string lastSeen, byte[] key)
    {
        // Signs start, last-seen and a fixed version tag joined by pipes, so changing the tag
        // invalidates every existing state file.
        var data = Encoding.UTF8.GetBytes($"{start}|{lastSeen}|IxvoLor evaluation v1");
        return Convert.ToHexString(HMACSHA256.HashData(key, data));
    }

    static void SaveEvaluationState(EvaluationState state)
    {
        var temp = EvaluationFile + ".tmp";
        // Writes a temp file and then moves it over the target, so a reader does not see a partly
        // written state file.
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, EvaluationFile, true);
    }
}
