/*
 * Resolves and opens Square checkout links for the four IxvoLor products, and exchanges activation
 * codes or renewal tokens with a licensing web service for signed license files. Each checkout
 * path reads merged settings through LoadConfiguration, picks a link by product, industry or
 * maintenance price, and refuses any link that is not HTTPS on a Square host before launching the
 * browser. The activation and refresh paths demand licensing permission and post JSON through one
 * shared HttpClient. They write the reply to a temporary file, verify it with LicenseService, and
 * only then put it over the installed license and audit the change.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxvoLor.App.Services;

/// <summary>Opens preconfigured Square Payments checkout URLs and never accepts or stores card data. A hosted success page still cannot create a license; RSA-signed files are installed only after verification.</summary>
public static class SquareCommerceLicenseService
{
    /// <summary>
    /// Shared by all requests; a call that runs past 20 seconds fails with an exception from
    /// HttpClient instead of hanging the caller.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public const string CoreProduct = "IXVOLOR_CORE";
    public const string PayrollProduct = "PAYROLL_ADDON";
    public const string CloudSyncProduct = "CLOUD_SYNC";
    public const string MaintenanceProduct = "ANNUAL_MAINTENANCE";

    /// <summary>
    /// User-editable settings file in the license folder; its values only fill fields that the
    /// shipped file leaves blank.
    /// </summary>
    public static string ConfigFile => Path.Combine(LicenseService.LicenseDirectory, "commerce.json");

    /// <summary>
    /// Maps a product code to its display name and rejects any other code, so CheckoutUrl fails on
    /// an unknown product before it reads any configuration.
    /// </summary>
    public static SquareCheckoutTarget Target(string productCode) => productCode switch
    {
        CoreProduct => new(CoreProduct, "IxvoLor"),
        PayrollProduct => new(PayrollProduct, "Payroll Add-On"),
        CloudSyncProduct => new(CloudSyncProduct, "IxvoLor Cloud Sync"),
        MaintenanceProduct => new(MaintenanceProduct, "IxvoLor annual maintenance"),
        _ => throw new ArgumentOutOfRangeException(nameof(productCode), "Unknown IxvoLor commerce product.")
    };

    /// <summary>
    /// Accepts only absolute HTTPS URIs after trimming, and null becomes empty and fails. This
    /// checks the scheme only; host restrictions come from IsVerifiedSquareCheckoutUri and
    /// IsTrustedLicenseApi.
    /// </summary>
    public static bool IsAllowedCommerceUri(string? value)
        => Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out var uri) &&
           uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON null, gives an empty configuration, so a
    /// bad file looks the same as no file and its links later fail verification.
    /// </summary>
    private static IxvoLorCommerceConfiguration ReadConfigurationFile(string path)
    {
        if (!File.Exists(path)) return new();
        try
        {
            return JsonSerializer.Deserialize<IxvoLorCommerceConfiguration>(File.ReadAllText(path)) ?? new();
        }
        catch { return new(); }
    }

    public static IxvoLorCommerceConfiguration LoadConfiguration()
    {
        // The shipped value wins unless it is blank: a blank shipped value with a user value set
        // gives the user value, while a set shipped value ignores the user value entirely.
        string Prefer(string released, string user) => string.IsNullOrWhiteSpace(released) ? user : released;
        // Settings shipped in the application folder take precedence over the per-user file read
        // next.
        var released = ReadConfigurationFile(Path.Combine(AppContext.BaseDirectory, "commerce.public.json"));
        var user = ReadConfigurationFile(ConfigFile);
        return new()
        {
            SquareIxvoLorCheckoutUrl = Prefer(released.SquareIxvoLorCheckoutUrl, user.SquareIxvoLorCheckoutUrl),
            SquareGeneralBusinessCheckoutUrl = Prefer(released.SquareGeneralBusinessCheckoutUrl, user.SquareGeneralBusinessCheckoutUrl),
            SquarePilotEscortCheckoutUrl = Prefer(released.SquarePilotEscortCheckoutUrl, user.SquarePilotEscortCheckoutUrl),
            SquareConstructionCheckoutUrl = Prefer(released.SquareConstructionCheckoutUrl, user.SquareConstructionCheckoutUrl),
            SquareTruckingCheckoutUrl = Prefer(released.SquareTruckingCheckoutUrl, user.SquareTruckingCheckoutUrl),
            SquareRestaurantCheckoutUrl = Prefer(released.SquareRestaurantCheckoutUrl, user.SquareRestaurantCheckoutUrl),
            SquareJanitorialCheckoutUrl = Prefer(released.SquareJanitorialCheckoutUrl, user.SquareJanitorialCheckoutUrl),
            SquareMaintenance29CheckoutUrl = Prefer(released.SquareMaintenance29CheckoutUrl, user.SquareMaintenance29CheckoutUrl),
            SquareMaintenance39CheckoutUrl = Prefer(released.SquareMaintenance39CheckoutUrl, user.SquareMaintenance39CheckoutUrl),
            SquareMaintenance49CheckoutUrl = Prefer(released.SquareMaintenance49CheckoutUrl, user.SquareMaintenance49CheckoutUrl),
            SquarePayrollCheckoutUrl = Prefer(released.SquarePayrollCheckoutUrl, user.SquarePayrollCheckoutUrl),
            SquareCloudSyncCheckoutUrl = Prefer(released.SquareCloudSyncCheckoutUrl, user.SquareCloudSyncCheckoutUrl),
            IxvoLorLicenseApiBaseUrl = Prefer(released.IxvoLorLicenseApiBaseUrl, user.IxvoLorLicenseApiBaseUrl)
        };
    }

    public static string CheckoutUrl(string productCode)
    {
        var target = Target(productCode);
        var config = LoadConfiguration();
        // The core price link follows the configured industry, and the maintenance link is chosen
        // from BusinessProfileService.Current; both are resolved through the helpers below.
        string value = productCode switch
        {
            CoreProduct => IndustryCheckoutUrl(config, BusinessProfileService.ConfiguredIndustry),
            MaintenanceProduct => MaintenanceCheckoutUrl(config, BusinessProfileService.Current),
            PayrollProduct => config.SquarePayrollCheckoutUrl,
            CloudSyncProduct => config.SquareCloudSyncCheckoutUrl,
            _ => ""
        };
        // An empty result from any helper fails here, so unconfigured industries, prices and
        // products all surface as this exception rather than opening a blank link.
        if (!IsVerifiedSquareCheckoutUri(value))
            throw new InvalidOperationException("The Square checkout link for " + target.DisplayName + " is not configured or is not a trusted HTTPS Square checkout URL.");
        // Returned trimmed because IsAllowedCommerceUri accepts links with surrounding whitespace.
        return value.Trim();
    }

    public static string IndustryCheckoutUrl(IxvoLorCommerceConfiguration config, string? industry)
    {
        // Matching is on the normalized name, so only inputs that BusinessProfileService.Normalize
        // turns into these exact strings select a link; anything else returns empty.
        var normalized = BusinessProfileService.Normalize(industry);
        // General Business prefers its own link and falls back to the generic IxvoLor link only
        // when its own link is blank.
        return (normalized switch
        {
            "General Business" when !string.IsNullOrWhiteSpace(config.SquareGeneralBusinessCheckoutUrl) =>
                config.SquareGeneralBusinessCheckoutUrl,
            "General Business" => config.SquareIxvoLorCheckoutUrl,
            "Pilot / Escort Services" => config.SquarePilotEscortCheckoutUrl,
            "Construction & Trades" => config.SquareConstructionCheckoutUrl,
            "Trucking / Transport" => config.SquareTruckingCheckoutUrl,
            "Restaurant / Food Service" => config.SquareRestaurantCheckoutUrl,
            "Cleaning / Janitorial" => config.SquareJanitorialCheckoutUrl,
            _ => ""
        });
    }

    public static string MaintenanceCheckoutUrl(IxvoLorCommerceConfiguration config, string? industry)
    {
        // The link follows the annual maintenance price, not the industry name: an industry priced
        // at 39 USD selects the 39 link, and any price other than 29, 39 or 49 yields empty.
        var pricing = IxvoLorEditionPricing.ForIndustry(industry);
        return pricing.AnnualMaintenanceUsd switch
        {
            29 => config.SquareMaintenance29CheckoutUrl,
            39 => config.SquareMaintenance39CheckoutUrl,
            49 => config.SquareMaintenance49CheckoutUrl,
            _ => ""
        };
    }

    /// <summary>
    /// Checks only that the price-selected link is absolute HTTPS; the Square host rule is applied
    /// later, when CheckoutUrl runs.
    /// </summary>
    public static bool IsMaintenanceCheckoutConfigured(string? industry)
        => IsAllowedCommerceUri(MaintenanceCheckoutUrl(LoadConfiguration(), industry));

    /// <summary>
    /// Hands the verified link to the operating-system shell, which opens the default browser;
    /// CheckoutUrl throws before any process starts when the link is missing or rejected.
    /// </summary>
    public static void OpenCheckout(string productCode)
        => Process.Start(new ProcessStartInfo(CheckoutUrl(productCode)) { UseShellExecute = true });

    public static async Task<IxvoLorLicensePayload> ActivateFromVerifiedPurchaseAsync(
        string activationCode, CancellationToken cancellationToken = default)
    {
        // Permission is checked before any input is parsed or any network call is made.
        PermissionService.Demand("Security.ManageLicensing", "activate IxvoLor from a verified purchase");
        // Keeps digits only, so "123 456" and "123-456" both become 123456; null input becomes
        // empty and then fails the format check.
        string digits = new(activationCode?.Where(char.IsDigit).ToArray() ?? []);
        if (!LicenseService.IsActivationCodeFormatValid(digits))
            throw new InvalidOperationException("Enter the 6-digit activation code from the IxvoLor purchase confirmation.");
        // Trailing slashes are removed so the appended path has a single slash: a base ending in
        // /api/ becomes /api followed by /v1/license/activate.
        string baseUrl = LoadConfiguration().IxvoLorLicenseApiBaseUrl?.Trim().TrimEnd('/') ?? "";
        if (!IsAllowedCommerceUri(baseUrl))
            throw new InvalidOperationException("The IxvoLor license-verification service is not configured. Import the signed .pblicense file instead.");

        // A per-installation identifier kept in the license folder, sent along with the activation
        // code.
        string installationId = GetOrCreateInstallationId();
        string body = JsonSerializer.Serialize(new
        {
            activation_code = digits,
            installation_id = installationId,
            app_version = "1.3.0-rc38-qb1r"
        });
        // A non-success status stops here with nothing written; the response body is not trusted
        // until VerifyAndRead checks it below.
        using var response = await Http.PostAsync(baseUrl + "/v1/license/activate", new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("IxvoLor could not verify this purchase with the licensing service. No features were unlocked.");
        string licenseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        // A random name keeps separate attempts from colliding and keeps the unverified reply
        // apart from the installed license file.
        string temporary = Path.Combine(LicenseService.LicenseDirectory, $"activation-{Guid.NewGuid():N}.pblicense.tmp");
        // Created before the write because the license folder may not exist yet on a fresh
        // installation.
        Directory.CreateDirectory(LicenseService.LicenseDirectory);
        // The finally block removes the temporary file both on success and on every failure;
        // errors from that delete are ignored so they never replace the real outcome.
        try
        {
            File.WriteAllText(temporary, licenseJson);
            // Verify before installing over the current license. An unsigned or wrongly signed response cannot alter the existing license.
            var payload = LicenseService.VerifyAndRead(temporary);
            // Runs before the copy, so an incompatible license is rejected while the old file is
            // still intact.
            LicenseService.EnsureCurrentCompanyIndustryCompatible(payload);
            // Overwrites the installed license only after both checks have passed.
            File.Copy(temporary, LicenseService.LicenseFile, true);
            LicenseService.ApplyDatabaseReadOnlyMode(null);
            AuditService.Log("LICENSE", "Verified Purchase Activation", payload.LicenseId,
                $"Installed RSA-signed license returned by the IxvoLor verification service. Provider={payload.PurchaseProvider}; entitlements={LicenseService.EntitlementSummary(payload)}.");
            return payload;
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }

    public static bool IsTrustedLicenseApi(string? value)
    {
        // Both parses are needed: the first enforces trimmed HTTPS, and the second yields the Uri
        // whose host is checked.
        if (!IsAllowedCommerceUri(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;
        // Rejects embedded user names or passwords and allows only the fixed licensing host or its
        // subdomains; the leading dot stops a host that merely ends with the same letters from
        // matching.
        return uri.UserInfo.Length == 0 &&
               (uri.Host.Equals("licensing-portal.example", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".licensing-portal.example", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the license uses maintenance enforcement, carries a renewal token, and the trusted licensing service is configured.</summary>
    public static bool IsSecureRenewalConfigured(IxvoLorLicensePayload? payload)
        => LicenseService.UsesMaintenanceEnforcement(payload) && !string.IsNullOrWhiteSpace(payload?.RenewalToken) &&
           IsTrustedLicenseApi(LoadConfiguration().IxvoLorLicenseApiBaseUrl);

    /// <summary>Obtains the Square checkout URL from the licensing service and then opens Square Checkout.</summary>
    public static async Task OpenVerifiedRenewalCheckoutAsync(CancellationToken ct = default)
    {
        PermissionService.Demand("Security.ManageLicensing", "start IxvoLor maintenance renewal");
        // The installed license is read and verified from disk on every call; its id and renewal
        // token are what the service receives.
        var payload = LicenseService.VerifyAndRead(LicenseService.LicenseFile);
        if (!IsSecureRenewalConfigured(payload))
            throw new InvalidOperationException("Secure maintenance renewal is not configured. Contact IxvoLor support.");
        // IsSecureRenewalConfigured has already required this base to pass IsTrustedLicenseApi.
        string baseUrl = LoadConfiguration().IxvoLorLicenseApiBaseUrl.Trim().TrimEnd('/');
        string body = JsonSerializer.Serialize(new { license_id = payload.LicenseId, renewal_token = payload.RenewalToken });
        using var response = await Http.PostAsync(baseUrl + "/v1/renewals/checkout", new StringContent(body, Encoding.UTF8, "application/json"), ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Verified renewal checkout is unavailable. No payment was started.");
        // Expects a JSON object with a string url property; a missing property makes GetProperty
        // throw, and a JSON null becomes empty and fails the check below.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        string url = doc.RootElement.GetProperty("url").GetString() ?? "";
        // A link supplied by the service must pass the same Square host rule as configured links
        // before any browser is opened.
        if (!IsVerifiedSquareCheckoutUri(url))
            throw new InvalidOperationException("The licensing service returned an unrecognized Square checkout URL.");
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public static bool IsVerifiedSquareCheckoutUri(string? url)
    {
        if (!IsAllowedCommerceUri(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Accepts only the Square short-link host itself or a subdomain of the Square site host,
        // and rejects URIs that carry user info.
        return uri.UserInfo.Length == 0 &&
               (uri.Host.Equals("square.link", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".square.site", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Fetches a signed replacement license for the installed license identity; it must pass verification.</summary>
    public static async Task<IxvoLorLicensePayload> RefreshVerifiedMaintenanceAsync(CancellationToken ct = default)
    {
        PermissionService.Demand("Security.ManageLicensing", "refresh verified maintenance");
        // The current license is the reference that every field of the reply is compared against.
        var old = LicenseService.VerifyAndRead(LicenseService.LicenseFile);
        if (!IsSecureRenewalConfigured(old))
            throw new InvalidOperationException("Online maintenance refresh is not configured. Import a signed license instead.");
        string baseUrl = LoadConfiguration().IxvoLorLicenseApiBaseUrl.Trim().TrimEnd('/');
        string body = JsonSerializer.Serialize(new { license_id = old.LicenseId, renewal_token = old.RenewalToken });
        // Same request shape as the renewal checkout, but the reply here is a whole signed license
        // rather than a link.
        using var response = await Http.PostAsync(baseUrl + "/v1/licenses/refresh", new StringContent(body, Encoding.UTF8, "application/json"), ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Renewal verification is unavailable. No license changes were made.");
        string licenseJson = await response.Content.ReadAsStringAsync(ct);
        Directory.CreateDirectory(LicenseService.LicenseDirectory);
        string temp = Path.Combine(LicenseService.LicenseDirectory, "renewal-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Random names for the reply and for the backup that File.Replace leaves holding the
        // previous license.
        string backup = Path.Combine(LicenseService.LicenseDirectory, "renewal-backup-" + Guid.NewGuid().ToString("N") + ".pblicense");
        try
        {
            File.WriteAllText(temp, licenseJson);
            var renewed = LicenseService.VerifyAndRead(temp);
            // Renewal may only move the next-due date forward; identity, industry and original purchase date stay the same.
            if (!string.Equals(renewed.LicenseId, old.LicenseId, StringComparison.Ordinal) ||
                !string.Equals(renewed.RenewalToken, old.RenewalToken, StringComparison.Ordinal) ||
                !string.Equals(renewed.Industry, old.Industry, StringComparison.Ordinal) ||
                renewed.OriginalPurchaseOn?.Date != old.OriginalPurchaseOn?.Date ||
                renewed.NextMaintenanceDueOn?.Date < old.NextMaintenanceDueOn?.Date)
                throw new InvalidOperationException("Renewed license identity or anniversary does not match the installed license.");
            // An unchanged due date is treated as no new payment; when both dates are null,
            // equality also holds, so that case is rejected here too.
            if (renewed.NextMaintenanceDueOn?.Date == old.NextMaintenanceDueOn?.Date)
                throw new InvalidOperationException("No new paid maintenance renewal has been verified yet.");
            LicenseService.EnsureCurrentCompanyIndustryCompatible(renewed);
            // Swaps the verified file into place in one call and keeps the prior license at the
            // backup path; the temporary file no longer exists afterwards, so the finally delete
            // does nothing on success.
            File.Replace(temp, LicenseService.LicenseFile, backup);
            LicenseService.ApplyDatabaseReadOnlyMode(null);
            AuditService.Log("LICENSE", "Verified Maintenance Renewal", renewed.LicenseId, "Signed maintenance renewal imported after verified Square payment.");
            return renewed;
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    /// <summary>Compatibility guard: browser success pages never grant entitlement.</summary>
    public static bool BrowserSuccessCanGrantEntitlement => false;

    /// <summary>
    /// Reuses the stored identifier when the file holds a valid GUID; a missing, empty or corrupt
    /// file is overwritten with a new hyphenated GUID, so later calls return that same value.
    /// </summary>
    internal static string GetOrCreateInstallationId()
    {
        Directory.CreateDirectory(LicenseService.LicenseDirectory);
        string file = Path.Combine(LicenseService.LicenseDirectory, "installation-id.txt");
        if (File.Exists(file))
        {
            string existing = File.ReadAllText(file).Trim();
            if (Guid.TryParse(existing, out _)) return existing;
        }
        string generated = Guid.NewGuid().ToString("D");
        File.WriteAllText(file, generated);
        return generated;
    }
}
