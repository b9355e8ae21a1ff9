/*
 * Answers read-only mobile requests for company profiles, customers, products and services, and
 * jobs. Every public entry point first turns the device id and credential into an authorized
 * context, then resolves the company and checks permissions through DemandAuthorizedCompany and
 * DemandMobilePermission, and only then opens that company's SQLite file read-only and maps rows
 * into the record types. Permission checks resolve in this order: the Administrator role, then
 * company access, then a per-user override, then the role default. Denials are logged with
 * sanitized input and thrown as MobileAuthorizationException carrying an error code and an HTTP
 * status.
 */
using IxvoLor.App.Data.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Carries a short error code and an HTTP status next to the message, so a caller can turn the
/// failure into a response without parsing text.
/// </summary>
public sealed class MobileRequestException : Exception
{
    public MobileRequestException(string code, int httpStatus, string message) : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }

    public string Code { get; }
    public int HttpStatus { get; }
}

/// <summary>
/// One company as the mobile user sees it. The flags are computed in ToSummary, and the address
/// fields stay empty unless the summary is built with includeCompanyAddress, as GetCompany does.
/// </summary>
public sealed class MobileCompanySummary
{
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public string BusinessProfile { get; init; } = "";
    public string Address1 { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
    public string Zip { get; init; } = "";
    public bool CanEditFieldWork { get; init; }
    public bool CanCreateSalesDocuments { get; init; }
    public bool CanSendCustomerDocuments { get; init; }
    public bool CanUseMobileApp { get; init; }
    public bool CanViewCompanies { get; init; }
    public bool CanViewCustomers { get; init; }
    public bool CanViewProductsServices { get; init; }
    public bool CanViewJobs { get; init; }
    public bool CanEditFieldEstimates { get; init; }
    public bool CanCreateQuotes { get; init; }
    public bool CanCreateDraftInvoices { get; init; }
    public bool CanQuickAddCustomers { get; init; }
    public bool CanUploadAttachments { get; init; }
    public bool CanUsePilotWorkflow { get; init; }
    public bool CanUseTruckingWorkflow { get; init; }
    public bool CanUseConstructionEstimator { get; init; }
    public bool CanUseJanitorialEstimator { get; init; }
    public bool CanUseOfflineFieldWork { get; init; }
    public bool CanSyncFieldChanges { get; init; }
}

/// <summary>
/// A Contacts row of type Customer or Both. Nullable columns arrive as empty strings because the
/// query wraps them in COALESCE.
/// </summary>
public sealed class MobileCustomerRecord
{
    public string RecordId { get; init; } = "";
    public string CompanyId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ContactName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address1 { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
    public string Zip { get; init; } = "";
    public bool IsActive { get; init; }
}

/// <summary>
/// A ServiceItems row. A missing Rate reads as 0 and a missing ItemType reads as "Service".
/// </summary>
public sealed class MobileProductServiceRecord
{
    public string RecordId { get; init; } = "";
    public string CompanyId { get; init; } = "";
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Unit { get; init; } = "";
    public string ItemType { get; init; } = "";
    public double Rate { get; init; }
    public bool Taxable { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>
/// CustomerId comes from matching the job's customer name against Contacts and is empty when no
/// contact has that name.
/// </summary>
public sealed class MobileJobRecord
{
    public string RecordId { get; init; } = "";
    public string CompanyId { get; init; } = "";
    public string JobNumber { get; init; } = "";
    public string CustomerId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string Status { get; init; } = "";
    public string ServiceDate { get; init; } = "";
    public string FinishDate { get; init; } = "";
    public string StartTime { get; init; } = "";
    public string FinishTime { get; init; } = "";
    public string Pickup { get; init; } = "";
    public string DropOff { get; init; } = "";
    public string AssignedDriver { get; init; } = "";
    public string LoadDriver { get; init; } = "";
    public double Miles { get; init; }
}

/// <summary>
/// The result of device authentication. DeviceId and User feed every permission check and log line
/// in the service.
/// </summary>
internal sealed class MobileAuthorizedContext
{
    public string DeviceId { get; init; } = "";
    public IxvoLorUser User { get; init; } = new();
}

/// <summary>
/// Derives from UnauthorizedAccessException, so handlers for that base type also catch it. This
/// service uses company_required/400, unauthorized_company/403 and permission_denied/403.
/// </summary>
public sealed class MobileAuthorizationException : UnauthorizedAccessException
{
    public MobileAuthorizationException(string code, int httpStatus, string message) : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }

    public string Code { get; }
    public int HttpStatus { get; }
}

public static class MobileReadOnlySyncService
{
    /// <summary>
    /// When set, replaces the company registry for every lookup in this class. ResetForTests clears
    /// it.
    /// </summary>
    internal static Func<IReadOnlyList<CompanyRegistryItem>>? TestCompaniesOverride { get; set; }
    /// <summary>
    /// Evaluated on each access, so the override or the registry is read again on every call.
    /// </summary>
    private static IReadOnlyList<CompanyRegistryItem> Companies => TestCompaniesOverride?.Invoke() ?? CompanyManagerService.Companies;

    /// <summary>
    /// Keeps companies whose profile is supported and which the user can access with both
    /// Mobile.Access and Mobile.ViewCompanies, sorted by name ignoring case. No company database is
    /// opened, so addresses stay empty. If nothing qualifies, the result is an empty list, not an
    /// error.
    /// </summary>
    public static IReadOnlyList<MobileCompanySummary> GetAuthorizedCompanies(string deviceId, string deviceCredential)
    {
        var context = MobileSyncService.RequireAuthorizedMobileContext(deviceId, deviceCredential);
        var list = Companies
            .Where(MobileSyncService.IsCompanyMobileProfileSupported)
            .Where(c => UserCanAccessCompany(context.User, c.Id))
            .Where(c => HasPermission(context.User, c.Id, "Mobile.Access"))
            .Where(c => HasPermission(context.User, c.Id, "Mobile.ViewCompanies"))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => ToSummary(context.User, c))
            .ToList();

        // Logs only the count, not which companies were returned.
        MobileSyncService.WriteOperationalLog(
            $"Authorized company list requested by mobile device {context.DeviceId}; user {context.User.Username}; {list.Count} company(s) returned.");
        return list;
    }

    public static MobileCompanySummary GetCompany(string deviceId, string deviceCredential, string companyId)
    {
        var context = MobileSyncService.RequireAuthorizedMobileContext(deviceId, deviceCredential);
        // Passing null for the view permissions means no domain permission is needed beyond the
        // Mobile.Access check made inside DemandAuthorizedCompany.
        var company = DemandAuthorizedCompany(context, companyId, null, "read company profile");
        DemandMobilePermission(context, companyId, "Mobile.ViewCompanies", "read company profile");
        // includeCompanyAddress makes ToSummary open the company database to read its address
        // settings.
        return ToSummary(context.User, company, includeCompanyAddress: true);
    }

    public static IReadOnlyList<MobileCustomerRecord> GetCustomers(string deviceId, string deviceCredential, string companyId)
    {
        var context = MobileSyncService.RequireAuthorizedMobileContext(deviceId, deviceCredential);
        var company = DemandAuthorizedCompany(context, companyId,
            new[] { PermissionService.Code("Contacts", "View"), PermissionService.Code("AR", "View") },
            "read customers");
        // Runs after the company check, so the user needs Mobile.ViewCustomers as well as one of
        // the domain view permissions.
        DemandMobilePermission(context, companyId, "Mobile.ViewCustomers", "read customers");

        // Throws InvalidOperationException when the company's database path is blank or the file
        // is missing.
        using var connection = OpenCompanyReadOnly(company);
        using var command = connection.CreateCommand();
        // Nullable columns are wrapped in COALESCE so the GetString calls below never meet NULL. A
        // NULL Active counts as active, and active rows sort first, then by name ignoring case.
        command.CommandText = @"SELECT Id,Name,COALESCE(Contact,''),COALESCE(Phone,''),COALESCE(Email,''),
COALESCE(Address1,''),COALESCE(City,''),COALESCE(State,''),COALESCE(Zip,''),COALESCE(Active,1)
FROM Contacts WHERE Type IN ('Customer','Both') ORDER BY COALESCE(Active,1) DESC,Name COLLATE NOCASE";
        using var reader = command.ExecuteReader();
        var records = new List<MobileCustomerRecord>();
        while (reader.Read())
        {
            // IsActive is true only when the stored value is exactly 1, so a value of 0 or 2 reads
            // as inactive.
            records.Add(new MobileCustomerRecord
            {
                RecordId = reader.GetString(0),
                CompanyId = company.Id,
                DisplayName = reader.GetString(1),
                ContactName = reader.GetString(2),
                Phone = reader.GetString(3),
                Email = reader.GetString(4),
                Address1 = reader.GetString(5),
                City = reader.GetString(6),
                State = reader.GetString(7),
                Zip = reader.GetString(8),
                IsActive = reader.GetInt32(9) == 1
            });
        }
        return records;
    }

    public static IReadOnlyList<MobileProductServiceRecord> GetProductsServices(string deviceId, string deviceCredential, string companyId)
    {
        var context = MobileSyncService.RequireAuthorizedMobileContext(deviceId, deviceCredential);
        // Needs Products.View in addition to the mobile permission checked next.
        var company = DemandAuthorizedCompany(context, companyId, new[] { PermissionService.Code("Products", "View") }, "read products and services");
        DemandMobilePermission(context, companyId, "Mobile.ViewProductsServices", "read products and services");

        using var connection = OpenCompanyReadOnly(company);
        using var command = connection.CreateCommand();
        // Missing values default as follows: Rate 0, Taxable 0 (not taxable), Active 1 and
        // ItemType 'Service'. Active items are listed first.
        command.CommandText = @"SELECT Id,Code,Name,COALESCE(Description,''),COALESCE(Unit,''),COALESCE(Rate,0),COALESCE(Taxable,0),COALESCE(Active,1),COALESCE(ItemType,'Service')
FROM ServiceItems ORDER BY COALESCE(Active,1) DESC,Name COLLATE NOCASE";
        using var reader = command.ExecuteReader();
        var records = new List<MobileProductServiceRecord>();
        while (reader.Read())
        {
            // Taxable and IsActive hold only for a stored value of exactly 1.
            records.Add(new MobileProductServiceRecord
            {
                RecordId = reader.GetString(0),
                CompanyId = company.Id,
                Code = reader.GetString(1),
                Name = reader.GetString(2),
                Description = reader.GetString(3),
                Unit = reader.GetString(4),
                Rate = reader.GetDouble(5),
                Taxable = reader.GetInt32(6) == 1,
                IsActive = reader.GetInt32(7) == 1,
                ItemType = reader.GetString(8)
            });
        }
        return records;
    }

    public static IReadOnlyList<MobileJobRecord> GetJobs(string deviceId, string deviceCredential, string companyId)
    {
        var context = MobileSyncService.RequireAuthorizedMobileContext(deviceId, deviceCredential);
        // Needs Jobs.View as well as Mobile.ViewJobs.
        var company = DemandAuthorizedCompany(context, companyId, new[] { PermissionService.Code("Jobs", "View") }, "read jobs");
        DemandMobilePermission(context, companyId, "Mobile.ViewJobs", "read jobs");

        using var connection = OpenCompanyReadOnly(company);
        using var command = connection.CreateCommand();
        // The LEFT JOIN keeps jobs that have no matching contact, and their CustomerId becomes ''.
        // The name match ignores case and does not check the contact's Type. Dates that SQLite's
        // date() cannot parse become NULL, so they sort last under DESC.
        command.CommandText = @"SELECT j.Id,j.JobNo,COALESCE(c.Id,''),COALESCE(j.Customer,''),COALESCE(j.Status,'Open'),
COALESCE(j.Date,''),COALESCE(j.FinishDate,''),COALESCE(j.StartTime,''),COALESCE(j.FinishTime,''),
COALESCE(j.Pickup,''),COALESCE(j.DropOff,''),COALESCE(j.PilotDriver,''),COALESCE(j.TruckDriver,''),COALESCE(j.Miles,0)
FROM Jobs j LEFT JOIN Contacts c ON c.Name=j.Customer COLLATE NOCASE
ORDER BY date(j.Date) DESC,j.JobNo COLLATE NOCASE";
        using var reader = command.ExecuteReader();
        var records = new List<MobileJobRecord>();
        while (reader.Read())
        {
            // Miles is read as a double and becomes 0 when the column is NULL.
            records.Add(new MobileJobRecord
            {
                RecordId = reader.GetString(0),
                CompanyId = company.Id,
                JobNumber = reader.GetString(1),
                CustomerId = reader.GetString(2),
                CustomerName = reader.GetString(3),
                Status = reader.GetString(4),
                ServiceDate = reader.GetString(5),
                FinishDate = reader.GetString(6),
                StartTime = reader.GetString(7),
                FinishTime = reader.GetString(8),
                Pickup = reader.GetString(9),
                DropOff = reader.GetString(10),
                AssignedDriver = reader.GetString(11),
                LoadDriver = reader.GetString(12),
                Miles = reader.GetDouble(13)
            });
        }
        return records;
    }

    /// <summary>
    /// Only the exact, case-sensitive role string "Administrator" bypasses the per-company
    /// assignment lookup.
    /// </summary>
    internal static bool UserCanAccessCompany(IxvoLorUser user, string companyId)
    {
        if (user.Role == "Administrator")
            return true;
        return UserSecurityService.UserCanAccessCompany(user.Id, companyId);
    }

    /// <summary>
    /// Forwards to HasPermission. DemandAuthorizedCompany uses it for the domain view codes.
    /// </summary>
    internal static bool HasViewPermission(IxvoLorUser user, string companyId, string permissionCode)
        => HasPermission(user, companyId, permissionCode);

    /// <summary>
    /// An explicit override, whether true or false, beats the role default. For example, if the
    /// role default grants Jobs.View but the override for this user and company is false, the
    /// answer is false.
    /// </summary>
    internal static bool HasPermission(IxvoLorUser user, string companyId, string permissionCode)
    {
        if (user.Role == "Administrator")
            return true;
        // A user without access to the company is denied before any override or role default is
        // consulted.
        if (!UserCanAccessCompany(user, companyId))
            return false;
        var explicitOverride = UserSecurityService.GetPermissionOverride(user.Id, companyId, permissionCode);
        return explicitOverride ?? PermissionService.RoleDefault(user.Role, permissionCode);
    }

    /// <summary>
    /// Normalizes the stored business type, then maps the four known profiles to short mobile
    /// labels, so "Trucking / Transport" becomes "Trucking". Any other type maps to an empty
    /// string.
    /// </summary>
    internal static string MapMobileProfile(string? businessType)
        => BusinessProfileService.Normalize(businessType) switch
        {
            "Pilot / Escort Services" => "Pilot / Escort",
            "Construction & Trades" => "Construction",
            "Cleaning / Janitorial" => "Janitorial / Cleaning",
            "Trucking / Transport" => "Trucking",
            _ => ""
        };

    internal static void ResetForTests() => TestCompaniesOverride = null;

    /// <summary>
    /// Every flag requires Mobile.Access. The edit and create flags also require
    /// Mobile.SyncFieldChanges plus a domain permission. For example, a user with Mobile.Access and
    /// Mobile.ViewJobs but not Jobs.View gets CanViewJobs false, which matches the checks GetJobs
    /// enforces.
    /// </summary>
    private static MobileCompanySummary ToSummary(IxvoLorUser user, CompanyRegistryItem company, bool includeCompanyAddress = false)
    {
        // These local helpers capture the user and the company, so each flag expression only names
        // permission codes.
        bool Has(string code) => HasPermission(user, company.Id, code);
        bool HasDomain(string area, string action) => HasPermission(user, company.Id, PermissionService.Code(area, action));

        var canUseMobile = Has("Mobile.Access");
        var canViewCompanies = canUseMobile && Has("Mobile.ViewCompanies");
        var canViewCustomers = canUseMobile && Has("Mobile.ViewCustomers") && (HasDomain("Contacts", "View") || HasDomain("AR", "View"));
        var canViewProducts = canUseMobile && Has("Mobile.ViewProductsServices") && HasDomain("Products", "View");
        var canViewJobs = canUseMobile && Has("Mobile.ViewJobs") && HasDomain("Jobs", "View");
        var canSyncFieldChanges = canUseMobile && Has("Mobile.SyncFieldChanges");
        var canEditFieldEstimates = canSyncFieldChanges && Has("Mobile.EditFieldEstimates") && HasDomain("Jobs", "Edit");
        var canCreateQuotes = canSyncFieldChanges && Has("Mobile.CreateQuotes") && HasDomain("AR", "Create");
        var canCreateDrafts = canSyncFieldChanges && Has("Mobile.CreateDraftInvoices") && HasDomain("AR", "Create");
        // The "Read Only" role can never send documents, whatever its permissions. Other roles
        // need AR.Edit or Jobs.Edit.
        var canSendDocuments = canUseMobile && Has("Mobile.SendCustomerDocuments") && user.Role != "Read Only" && (HasDomain("AR", "Edit") || HasDomain("Jobs", "Edit"));

        // CanEditFieldWork repeats CanEditFieldEstimates, and CanCreateSalesDocuments is true when
        // either quotes or draft invoices are allowed.
        var summary = new MobileCompanySummary
        {
            CompanyId = company.Id,
            CompanyName = company.Name,
            BusinessProfile = MapMobileProfile(company.BusinessType),
            CanUseMobileApp = canUseMobile,
            CanViewCompanies = canViewCompanies,
            CanViewCustomers = canViewCustomers,
            CanViewProductsServices = canViewProducts,
            CanViewJobs = canViewJobs,
            CanEditFieldEstimates = canEditFieldEstimates,
            CanCreateQuotes = canCreateQuotes,
            CanCreateDraftInvoices = canCreateDrafts,
            CanSendCustomerDocuments = canSendDocuments,
            CanQuickAddCustomers = canSyncFieldChanges && Has("Mobile.QuickAddCustomers") && HasDomain("AR", "Create"),
            CanUploadAttachments = canSyncFieldChanges && Has("Mobile.UploadAttachments") && HasDomain("Jobs", "Edit"),
            CanUsePilotWorkflow = canUseMobile && Has("Mobile.UsePilotWorkflow"),
            CanUseTruckingWorkflow = canUseMobile && Has("Mobile.UseTruckingWorkflow"),
            CanUseConstructionEstimator = canUseMobile && Has("Mobile.UseConstructionEstimator"),
            CanUseJanitorialEstimator = canUseMobile && Has("Mobile.UseJanitorialEstimator"),
            CanUseOfflineFieldWork = canUseMobile && Has("Mobile.OfflineFieldWork"),
            CanSyncFieldChanges = canSyncFieldChanges,
            CanEditFieldWork = canEditFieldEstimates,
            CanCreateSalesDocuments = canCreateQuotes || canCreateDrafts
        };
        // The company-list path returns here, so no database is opened for each company.
        if (!includeCompanyAddress)
            return summary;

        var address = ReadCompanyAddress(company);
        // The properties are init-only, so the summary is rebuilt with the address added. A
        // property added to MobileCompanySummary must be copied here too, or GetCompany will
        // return its default.
        return new MobileCompanySummary
        {
            CompanyId = summary.CompanyId,
            CompanyName = summary.CompanyName,
            BusinessProfile = summary.BusinessProfile,
            Address1 = address.Address1,
            City = address.City,
            State = address.State,
            Zip = address.Zip,
            CanEditFieldWork = summary.CanEditFieldWork,
            CanCreateSalesDocuments = summary.CanCreateSalesDocuments,
            CanSendCustomerDocuments = summary.CanSendCustomerDocuments,
            CanUseMobileApp = summary.CanUseMobileApp,
            CanViewCompanies = summary.CanViewCompanies,
            CanViewCustomers = summary.CanViewCustomers,
            CanViewProductsServices = summary.CanViewProductsServices,
            CanViewJobs = summary.CanViewJobs,
            CanEditFieldEstimates = summary.CanEditFieldEstimates,
            CanCreateQuotes = summary.CanCreateQuotes,
            CanCreateDraftInvoices = summary.CanCreateDraftInvoices,
            CanQuickAddCustomers = summary.CanQuickAddCustomers,
            CanUploadAttachments = summary.CanUploadAttachments,
            CanUsePilotWorkflow = summary.CanUsePilotWorkflow,
            CanUseTruckingWorkflow = summary.CanUseTruckingWorkflow,
            CanUseConstructionEstimator = summary.CanUseConstructionEstimator,
            CanUseJanitorialEstimator = summary.CanUseJanitorialEstimator,
            CanUseOfflineFieldWork = summary.CanUseOfflineFieldWork,
            CanSyncFieldChanges = summary.CanSyncFieldChanges
        };
    }

    /// <summary>
    /// Reads the address keys from Settings, matching keys without regard to case and trimming each
    /// value. A key that appears more than once keeps its last value. Missing keys come back as
    /// empty strings.
    /// </summary>
    private static (string Address1, string City, string State, string Zip) ReadCompanyAddress(CompanyRegistryItem company)
    {
        using var connection = OpenCompanyReadOnly(company);
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT Key,COALESCE(Value,'') FROM Settings
WHERE Key IN ('CompanyAddress1','CompanyCity','CompanyState','CompanyZip','CompanyAddress')";
        using var reader = command.ExecuteReader();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) values[reader.GetString(0)] = reader.GetString(1).Trim();
        values.TryGetValue("CompanyAddress1", out var address1);
        values.TryGetValue("CompanyCity", out var city);
        values.TryGetValue("CompanyState", out var state);
        values.TryGetValue("CompanyZip", out var zip);
        values.TryGetValue("CompanyAddress", out var oneLine);
        // Falls back to the single-line address. For example, a blank CompanyAddress1 with
        // CompanyAddress "12 Main St" gives Address1 "12 Main St".
        if (string.IsNullOrWhiteSpace(address1)) address1 = oneLine;
        return (address1 ?? "", city ?? "", state ?? "", zip ?? "");
    }
    /// <summary>
    /// Checks run in this order: a blank id gives 400, then an unknown company, unsupported profile
    /// or missing access gives the same 403, then Mobile.Access, then at least one of
    /// anyViewPermissions when that list is non-empty. The registry item is returned only when all
    /// checks pass.
    /// </summary>
    internal static CompanyRegistryItem DemandAuthorizedCompany(
        MobileAuthorizedContext context, string companyId, IReadOnlyList<string>? anyViewPermissions, string operation)
    {
        if (string.IsNullOrWhiteSpace(companyId))
            throw new MobileAuthorizationException("company_required", 400, "CompanyId is required.");
        // Company ids must match exactly, including case.
        var company = Companies.FirstOrDefault(x => string.Equals(x.Id, companyId, StringComparison.Ordinal));
        // These three cases share one error, so the caller cannot tell an unknown company from a
        // forbidden one.
        if (company == null || !MobileSyncService.IsCompanyMobileProfileSupported(company)
            || !UserCanAccessCompany(context.User, companyId))
        {
            // companyId comes from the caller, so it passes through SafeLog before it reaches the
            // log.
            MobileSyncService.WriteOperationalLog(
                $"Unauthorized mobile company request rejected; device {context.DeviceId}; user {context.User.Username}; company {SafeLog(companyId)}; operation {operation}.");
            throw new MobileAuthorizationException("unauthorized_company", 403, "Company access denied.");
        }

        DemandMobilePermission(context, companyId, "Mobile.Access", operation);
        // A null or empty list skips the domain view check.
        if (anyViewPermissions is { Count: > 0 } &&
            !anyViewPermissions.Any(permission => HasViewPermission(context.User, companyId, permission)))
        {
            MobileSyncService.WriteOperationalLog(
                $"Mobile view permission denied; device {context.DeviceId}; user {context.User.Username}; company {SafeLog(companyId)}; operation {operation}.");
            throw new MobileAuthorizationException("permission_denied", 403,
                "The assigned IxvoLor user does not have permission for this Mobile view.");
        }
        return company;
    }

    /// <summary>
    /// Returns silently when the permission holds. Otherwise it logs the permission code and throws
    /// permission_denied.
    /// </summary>
    internal static void DemandMobilePermission(
        MobileAuthorizedContext context, string companyId, string permissionCode, string operation)
    {
        if (HasPermission(context.User, companyId, permissionCode)) return;
        MobileSyncService.WriteOperationalLog(
            $"Mobile permission denied; device {context.DeviceId}; user {context.User.Username}; company {SafeLog(companyId)}; operation {operation}; permission {permissionCode}.");
        throw new MobileAuthorizationException("permission_denied", 403,
            "The assigned IxvoLor user does not have permission for this Mobile action.");
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. Pooling is off, so disposing
    /// closes the file handle instead of keeping it in a pool.
    /// </summary>
    private static SqliteConnection OpenCompanyReadOnly(CompanyRegistryItem company)
    {
        // Checking the file first avoids passing a missing path to SQLite and keeps the message
        // free of the path.
        if (string.IsNullOrWhiteSpace(company.DatabasePath) || !File.Exists(company.DatabasePath))
            throw new InvalidOperationException("The requested company data is unavailable.");
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = company.DatabasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        connection.Open();
        using var guard = connection.CreateCommand();
        // query_only rejects writes even on this connection, foreign_keys turns on constraint
        // checking, and busy_timeout waits up to 5000 ms for a lock instead of failing at once.
        guard.CommandText = "PRAGMA query_only=ON; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        guard.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Replaces CR and LF with spaces so the value cannot start a new log line, then trims it and
    /// cuts it to 80 characters. A 100-character id logs as its first 80.
    /// </summary>
    private static string SafeLog(string? value)
    {
        var text = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length <= 80 ? text : text[..80];
    }
}
