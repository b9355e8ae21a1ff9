/*
 * Decides what the signed-in user may see and do in each company, and turns those decisions into
 * checks that screens and services call. The permission catalog is built from area keys joined to
 * action names, plus a fixed list of Mobile codes. HasPermission resolves a code by checking, in
 * order, the session role, company access, a per-user override and finally the role defaults.
 * Demand, TryAuthorize and DemandCompanyAccess wrap those checks, log denials through
 * UserSecurityService, and then either throw or return a message. A maintenance scope, counted per
 * async flow, lets unauthenticated background work pass these checks.
 */
using IxvoLor.App.Data.Models;
using System.Windows;

namespace IxvoLor.App.Services;

public static class PermissionService
{
    /// <summary>
    /// These are the action suffixes for matrix codes and the four security codes. RoleDefault
    /// gives the security codes to no role but Administrator, and HasPermission denies them to
    /// every other user before any override is read.
    /// </summary>
    public const string ViewAction = "View"; public const string CreateAction = "Create"; public const string EditAction = "Edit"; public const string PostAction = "Post"; public const string VoidReverseAction = "VoidReverse"; public const string AdjustAction = "Adjust";
    public const string SecurityManageUsers = "Security.ManageUsers"; public const string SecurityManagePermissions = "Security.ManagePermissions"; public const string SecurityManageLicensing = "Security.ManageLicensing"; public const string CompanyManage = "Company.Manage";
    /// <summary>
    /// Every Mobile code shares the "Mobile." prefix, which RoleDefault uses to send it to
    /// MobileRoleDefault instead of parsing it as area and action.
    /// </summary>
    public const string MobileAppAccess = "Mobile.Access";
    public const string MobileViewCompanies = "Mobile.ViewCompanies";
    public const string MobileViewCustomers = "Mobile.ViewCustomers";
    public const string MobileViewProductsServices = "Mobile.ViewProductsServices";
    public const string MobileViewJobs = "Mobile.ViewJobs";
    public const string MobileEditFieldEstimates = "Mobile.EditFieldEstimates";
    public const string MobileCreateQuotes = "Mobile.CreateQuotes";
    public const string MobileCreateDraftInvoices = "Mobile.CreateDraftInvoices";
    public const string MobileSendCustomerDocuments = "Mobile.SendCustomerDocuments";
    public const string MobileQuickAddCustomers = "Mobile.QuickAddCustomers";
    public const string MobileUploadAttachments = "Mobile.UploadAttachments";
    public const string MobileUsePilotWorkflow = "Mobile.UsePilotWorkflow";
    public const string MobileUseTruckingWorkflow = "Mobile.UseTruckingWorkflow";
    public const string MobileUseConstructionEstimator = "Mobile.UseConstructionEstimator";
    public const string MobileUseJanitorialEstimator = "Mobile.UseJanitorialEstimator";
    public const string MobileOfflineFieldWork = "Mobile.OfflineFieldWork";
    public const string MobileSyncFieldChanges = "Mobile.SyncFieldChanges";
    /// <summary>
    /// Counts how many maintenance scopes are open. AsyncLocal keeps this count per async flow, so
    /// a scope opened on one logical call chain does not relax checks running on another.
    /// </summary>
    private static readonly AsyncLocal<int> SystemMaintenanceDepth = new();

    /// <summary>
    /// When this is set, Demand, TryAuthorize and DemandCompanyAccess let calls through with no
    /// session, just as an open maintenance scope does.
    /// </summary>
    internal static bool TestAllowUnauthenticated { get; set; }

    /// <summary>
    /// Opens a scope in which unauthenticated calls pass the Demand-style checks; dispose the
    /// returned object to close it. Scopes nest, so two Begin calls need two Dispose calls before
    /// IsSystemMaintenance turns false again. The scope changes nothing for a signed-in user,
    /// because the bypass is only consulted when no session is authenticated.
    /// </summary>
    internal static IDisposable BeginSystemMaintenance(string reason)
    {
        SystemMaintenanceDepth.Value++;
        return new SystemMaintenanceScope();
    }

    private static bool IsSystemMaintenance => SystemMaintenanceDepth.Value > 0;

    private sealed class SystemMaintenanceScope : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            // Disposing the same scope twice decrements the count only once, and the floor of zero
            // keeps the depth from going negative.
            if (_disposed) return;
            _disposed = true;
            SystemMaintenanceDepth.Value = Math.Max(0, SystemMaintenanceDepth.Value - 1);
        }
    }

    /// <summary>
    /// Each area key becomes six matrix codes through Code and MatrixActions, so these 25 areas
    /// yield 150 codes such as "AR.Post". RoleDefault and CanNavigate compare the key, not the
    /// label.
    /// </summary>
    public static readonly PermissionAreaDefinition[] PermissionAreas =
    [
        new("Banking", "Banking"), new("AR", "Sales / A/R"), new("AP", "Purchases / A/P"), new("CashSales", "Cash Sales"),
        new("Inventory", "Inventory"), new("Jobs", "Jobs"), new("Scheduler", "Scheduler"), new("Contacts", "Customers / Vendors"),
        new("Products", "Products / Services"), new("GL", "General Ledger"), new("COA", "Chart of Accounts"),
        new("Reports", "Reports"), new("Periods", "Accounting Periods"), new("Settings", "Company / Accounting Settings"),
        new("Assets", "Assets / Debt"), new("Budget", "Budget"),
        new("Employees", "Employee Center — Basic Profile"), new("EmployeeSensitiveData", "Employee Center — Sensitive Personal Data"),
        new("EmployeeCompensation", "Employee Center — Compensation"), new("EmployeeDocuments", "Employee Center — Documents"),
        new("EmployeeI9", "Employee Center — I-9 / Eligibility"), new("EmployeeOnboarding", "Employee Center — Onboarding"),
        new("EmployeeTraining", "Employee Center — Training"), new("EmployeeTermination", "Employee Center — Offboarding"),
        new("Payroll", "Employee Center — Payroll")
    ];

    /// <summary>
    /// Lists the 17 Mobile permissions in the order CompanyPermissionCodes returns them.
    /// MobileRoleDefault looks up their codes case-insensitively.
    /// </summary>
    public static readonly MobilePermissionDefinition[] MobilePermissions =
    [
        new(MobileAppAccess, "Mobile App Access", "Allow this user to connect and use IxvoLor Mobile for this company.", false),
        new(MobileViewCompanies, "View Mobile Company", "Show this company and its Mobile profile on the phone.", false),
        new(MobileViewCustomers, "View Customers", "Read customer contact information on Mobile.", false),
        new(MobileViewProductsServices, "View Products / Services", "Use Desktop Products and Services while working in the field.", false),
        new(MobileViewJobs, "View Jobs", "Read authorized jobs on Mobile.", false),
        new(MobileEditFieldEstimates, "Create / Edit Field Estimates", "Build and save field estimates from Mobile.", true),
        new(MobileCreateQuotes, "Create Quotes", "Create customer Quotes from Mobile field work.", true),
        new(MobileCreateDraftInvoices, "Create Draft Invoices", "Create Draft Invoices only; Mobile never posts accounting.", true),
        new(MobileSendCustomerDocuments, "Send Customer Documents", "Email, text, or share customer-facing Estimates, Quotes, and Draft Invoices.", true),
        new(MobileQuickAddCustomers, "Quick Add Customers", "Create a basic customer record from Mobile when field work starts before Desktop setup.", true),
        new(MobileUploadAttachments, "Upload Photos / Attachments", "Sync field photos and notes back to Desktop.", true),
        new(MobileUsePilotWorkflow, "Use Pilot / Escort Workflow", "Use routing, Job Profit Check, Trip to Quote, and Draft Invoice workflow.", true),
        new(MobileUseTruckingWorkflow, "Use Trucking Field Workflow", "Use operational trucking functions on Mobile.", true),
        new(MobileUseConstructionEstimator, "Use Construction Estimator", "Use Construction field-estimating tools on Mobile.", true),
        new(MobileUseJanitorialEstimator, "Use Janitorial / Cleaning Estimator", "Use Janitorial and Cleaning field-estimating tools on Mobile.", true),
        new(MobileOfflineFieldWork, "Offline Field Work", "Allow secured offline field work after a successful authenticated sync.", true),
        new(MobileSyncFieldChanges, "Sync Field Changes", "Push queued Mobile field changes back to Desktop after reconnecting.", true)
    ];

    /// <summary>
    /// Joins area and action with a dot. RoleDefault later splits the code at the first dot, so an
    /// area key must not contain a dot.
    /// </summary>
    public static string Code(string area, string action) => area + "." + action;
    public static readonly string[] MatrixActions = [ViewAction, CreateAction, EditAction, PostAction, VoidReverseAction, AdjustAction];

    /// <summary>
    /// These sequences are recomputed on every enumeration. With 25 areas and 6 actions the matrix
    /// holds 150 codes, and CompanyPermissionCodes appends the 17 Mobile codes for 167 in all.
    /// </summary>
    public static IEnumerable<string> MatrixPermissionCodes => PermissionAreas.SelectMany(area => MatrixActions.Select(action => Code(area.Key, action)));
    public static IEnumerable<string> MobilePermissionCodes => MobilePermissions.Select(x => x.Code);
    public static IEnumerable<string> CompanyPermissionCodes => MatrixPermissionCodes.Concat(MobilePermissionCodes);

    /// <summary>
    /// Each role check reads the current session every time and is false when no one is signed in.
    /// </summary>
    public static bool IsAdministrator => SessionService.Current?.Role == "Administrator";
    public static bool IsController => SessionService.Current?.Role == "Controller";
    public static bool IsManager => SessionService.Current?.Role == "Manager";
    public static bool IsReadOnly => SessionService.Current?.Role == "Read Only";
    public static bool CanManageUsers => IsAdministrator;
    public static bool CanManagePermissions => IsAdministrator;
    public static bool CanManageCompanies => IsAdministrator;

    /// <summary>
    /// Administrators reach every company without a lookup, while other users need a grant from
    /// UserSecurityService. A blank id or a missing session is refused.
    /// </summary>
    public static bool CanAccessCompany(string companyId)
    {
        var user = SessionService.Current;
        if (user is null || string.IsNullOrWhiteSpace(companyId)) return false;
        if (user.Role == "Administrator") return true;
        return UserSecurityService.UserCanAccessCompany(user.Id, companyId);
    }

    /// <summary>
    /// Keeps the order of CompanyManagerService.Companies, which EnsureActiveCompanyAccess relies
    /// on when it picks the first entry.
    /// </summary>
    public static IReadOnlyList<CompanyRegistryItem> AccessibleCompanies()
    {
        var user = SessionService.Current;
        if (user is null) return Array.Empty<CompanyRegistryItem>();
        var companies = CompanyManagerService.Companies;
        return user.Role == "Administrator" ? companies.ToList() : companies.Where(x => CanAccessCompany(x.Id)).ToList();
    }

    /// <summary>
    /// Throws when no one is signed in or when the user can reach no company. Otherwise, if the
    /// active company is not allowed, it switches to the first allowed company instead of failing.
    /// </summary>
    public static void EnsureActiveCompanyAccess()
    {
        var user = SessionService.Current ?? throw new UnauthorizedAccessException("Sign in to IxvoLor first.");
        if (user.Role == "Administrator") return;
        var allowed = AccessibleCompanies();
        if (allowed.Count == 0) throw new UnauthorizedAccessException("Your IxvoLor account does not have access to any company. Contact an Administrator.");
        if (allowed.Any(x => x.Id == CompanyManagerService.ActiveCompanyId)) return;
        CompanyManagerService.SwitchCompany(allowed[0].Id);
    }

    /// <summary>
    /// Resolves a code in this order: no session denies, Administrator allows, the four security
    /// codes deny, and then the company (the active one by default) must be reachable. A per-user
    /// override for that company decides next, whether it is true or false; role defaults decide
    /// only when no override exists. For example, a Manager with no override asking for "AR.Post"
    /// falls through to RoleDefault, which allows it.
    /// </summary>
    public static bool HasPermission(string permissionCode, string? companyId = null)
    {
        var user = SessionService.Current;
        if (user is null) return false;
        if (user.Role == "Administrator") return true;
        if (permissionCode is SecurityManageUsers or SecurityManagePermissions or SecurityManageLicensing or CompanyManage) return false;
        companyId ??= CompanyManagerService.ActiveCompanyId;
        if (!CanAccessCompany(companyId)) return false;
        var explicitValue = UserSecurityService.GetPermissionOverride(user.Id, companyId, permissionCode);
        return explicitValue ?? RoleDefaultAcrossRoles(user.Role, UserSecurityService.GetFunctionalRoles(user.Id), permissionCode);
    }

    public static void DemandAdministrator(string operation, string? companyId = null)
    {
        var user = SessionService.Current;
        if (user?.Role == "Administrator") return;
        var safeCompanyId = companyId ?? SafeActiveCompanyId();
        // A denial is logged only for a signed-in user; an anonymous caller just gets the
        // exception. Unlike Demand, this method has no maintenance or test bypass.
        if (user is not null) UserSecurityService.RecordPermissionDenied("Administrator", safeCompanyId, operation);
        throw new UnauthorizedAccessException($"Administrator access is required to {operation}.");
    }

    /// <summary>
    /// This is the throwing counterpart of TryAuthorize and runs the same checks. The denial is
    /// logged before the exception is thrown.
    /// </summary>
    public static void Demand(string permissionCode, string operation, string? companyId = null)
    {
        if (!SessionService.IsAuthenticated)
        {
            // With no session, the call passes only inside a maintenance scope or when the test
            // flag is set. A signed-in user always goes through HasPermission, even while a scope
            // is open.
            if (IsSystemMaintenance || TestAllowUnauthenticated)
                return;
            throw new UnauthorizedAccessException("Sign in to IxvoLor first.");
        }
        if (HasPermission(permissionCode, companyId)) return;
        var safeCompanyId = companyId ?? SafeActiveCompanyId();
        UserSecurityService.RecordPermissionDenied(permissionCode, safeCompanyId, operation);
        throw new UnauthorizedAccessException($"Your IxvoLor permissions do not allow {operation}. Ask an Administrator to review your Users & Permissions settings.");
    }

    /// <summary>
    /// Runs the same checks as Demand but reports a denial through denialMessage and a false
    /// result. The message stays empty whenever the method returns true. Permission denials are
    /// logged, but a missing sign-in is not.
    /// </summary>
    public static bool TryAuthorize(string permissionCode, string operation, out string denialMessage, string? companyId = null)
    {
        denialMessage = "";
        if (!SessionService.IsAuthenticated)
        {
            if (IsSystemMaintenance || TestAllowUnauthenticated)
                return true;
            denialMessage = "Sign in to IxvoLor first.";
            return false;
        }
        if (HasPermission(permissionCode, companyId)) return true;
        var safeCompanyId = companyId ?? SafeActiveCompanyId();
        UserSecurityService.RecordPermissionDenied(permissionCode, safeCompanyId, operation);
        denialMessage = $"Your IxvoLor permissions do not allow {operation}. Ask an Administrator to review your Users & Permissions settings.";
        return false;
    }

    /// <summary>
    /// Checks only whether the company can be reached, not any permission code, and logs denials
    /// under "Company.Access".
    /// </summary>
    public static void DemandCompanyAccess(string companyId, string operation)
    {
        if (!SessionService.IsAuthenticated)
        {
            if (IsSystemMaintenance || TestAllowUnauthenticated)
                return;
            throw new UnauthorizedAccessException("Sign in to IxvoLor first.");
        }
        if (CanAccessCompany(companyId)) return;
        UserSecurityService.RecordPermissionDenied("Company.Access", companyId, operation);
        throw new UnauthorizedAccessException("Your IxvoLor account does not have access to that company.");
    }

    /// <summary>
    /// Maps a navigation key to the View permission it needs. Once there is a session with access
    /// to the active company, "Dashboard" is always allowed, and any key not listed maps to null
    /// and is denied. For example, "RestaurantClose" needs "CashSales.View", which a Read Only user
    /// with no override has by default.
    /// </summary>
    public static bool CanNavigate(string key)
    {
        if (SessionService.Current is null) return false;
        if (!CanAccessCompany(SafeActiveCompanyId())) return false;
        if (key == "Dashboard") return true;
        var permission = key switch
        {
            "Banking" => Code("Banking", ViewAction),
            "Sales" => Code("AR", ViewAction),
            "Purchases" => Code("AP", ViewAction),
            "CashSales" or "RestaurantClose" => Code("CashSales", ViewAction),
            "Inventory" or "RestaurantInventoryControl" or "RestaurantFoodCost" => Code("Inventory", ViewAction),
            "RestaurantLaborPrimeCost" => Code("Reports", ViewAction),
            "RestaurantDeliverySettlement" => Code("Banking", ViewAction),
            "RestaurantCatering" => Code("AR", ViewAction),
            "Fleet" or "Estimator" or "Jobs" => Code("Jobs", ViewAction),
            "Scheduler" => Code("Scheduler", ViewAction),
            "Contacts" => Code("Contacts", ViewAction),
            "CustomerCenter" => Code("AR", ViewAction),
            "VendorCenter" => Code("AP", ViewAction),
            "Services" or "RestaurantMenu" or "ProductsServices" => Code("Products", ViewAction),
            "Journal" => Code("GL", ViewAction),
            "COA" => Code("COA", ViewAction),
            "Reports" => Code("Reports", ViewAction),
            "Profitability" => Code("Reports", ViewAction),
            "RestaurantReports" => Code("Reports", ViewAction),
            "Controls" => Code("Periods", ViewAction),
            "Settings" => Code("Settings", ViewAction),
            "Assets" => Code("Assets", ViewAction),
            "Budget" => Code("Budget", ViewAction),
            "Employees" => Code("Employees", ViewAction),
            _ => null
        };
        return permission is not null && HasPermission(permission);
    }

    /// <summary>
    /// Grants a code when the primary role or any functional role grants it by default, and treats
    /// a null list of functional roles as empty. The security-code check inside the loop stops any
    /// functional role, even one named Administrator, from granting the four security codes that
    /// RoleDefault would allow for that name.
    /// </summary>
    public static bool RoleDefaultAcrossRoles(string primaryRole, IEnumerable<string> functionalRoles, string permissionCode)
    {
        if (RoleDefault(primaryRole, permissionCode)) return true;
        foreach (var role in functionalRoles ?? [])
        { if (permissionCode is SecurityManageUsers or SecurityManagePermissions or SecurityManageLicensing or CompanyManage) return false; if (RoleDefault(role, permissionCode)) return true; }
        return false;
    }

    /// <summary>
    /// Returns the default grant for one role, used when no per-user override exists. Administrator
    /// gets everything, no other role gets the security codes, and Mobile codes go to
    /// MobileRoleDefault. Any other code must have the form "area.action" and is split at the first
    /// dot.
    /// </summary>
    public static bool RoleDefault(string role, string permissionCode)
    {
        if (role == "Administrator") return true;
        if (permissionCode is SecurityManageUsers or SecurityManagePermissions or SecurityManageLicensing or CompanyManage) return false;
        if (permissionCode.StartsWith("Mobile.", StringComparison.OrdinalIgnoreCase)) return MobileRoleDefault(role, permissionCode);
        var parts = permissionCode.Split('.', 2);
        if (parts.Length != 2) return false;
        var area = parts[0];
        var action = parts[1];
        // Payroll is checked before any role branch, so no role except Administrator gets a
        // Payroll code by default, not even Controller.
        if (area == "Payroll") return false;
        if (role == "Controller")
        {
            // Controller gets every action in every other area, including VoidReverse and Adjust,
            // but nothing in areas whose names start with "Employee".
            if (area.StartsWith("Employee", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Manager gets limited employee rights, View everywhere else, and Create, Edit and Post in
        // the operational areas, but never VoidReverse or Adjust. For example, "AR.VoidReverse" is
        // not View, and although AR is in the list, VoidReverse is not Create, Edit or Post, so it
        // is denied. "GL.Post" reaches the last line and is denied as well.
        if (role == "Manager")
        {
            if (area == "Employees") return action == ViewAction;
            if (area == "EmployeeOnboarding") return action is ViewAction or EditAction;
            if (area == "EmployeeTraining") return action is ViewAction or EditAction;
            if (area.StartsWith("Employee", StringComparison.OrdinalIgnoreCase)) return false;
            if (action == ViewAction) return true;
            if (area is "Contacts" or "Products" or "Jobs" or "Scheduler" or "CashSales" or "Inventory" or "AR" or "AP" or "Budget" or "Assets")
                return action is CreateAction or EditAction or PostAction;
            if (area == "Banking")
                return action is CreateAction or EditAction or PostAction;
            // Reports allow Edit but not Create or Post. Settings likewise allows only View and
            // Edit, and GL, COA and Periods stay view-only.
            if (area == "Reports")
                return action == EditAction;
            return area == "Settings" && action == EditAction;
        }

        // A/P Clerk works only in AP, and even there has no VoidReverse or Adjust.
        if (role == "A/P Clerk")
        {
            if (area == "AP") return action is ViewAction or CreateAction or EditAction or PostAction;
            return false;
        }

        // A/R Clerk gets full working rights in AR except VoidReverse and Adjust, Cash Sales
        // without Edit, and view-only Products.
        if (role == "A/R Clerk")
        {
            if (area == "AR") return action is ViewAction or CreateAction or EditAction or PostAction;
            if (area == "CashSales") return action is ViewAction or CreateAction or PostAction;
            return area == "Products" && action == ViewAction;
        }

        // Standard User can view Reports but cannot create or edit them, and the only Post right
        // is on the Scheduler.
        if (role == "Standard User")
        {
            if (action == ViewAction)
                return area is "AR" or "AP" or "CashSales" or "Inventory" or "Scheduler" or "Jobs" or "Contacts" or "Products" or "Reports" or "Budget";
            if (action is CreateAction or EditAction)
                return area is "AR" or "AP" or "CashSales" or "Inventory" or "Scheduler" or "Jobs" or "Contacts" or "Products" or "Budget";
            return area == "Scheduler" && action == PostAction;
        }

        // Read Only sees every area outside the Employee areas, since Payroll was already excluded
        // above. Any role name not matched here gets nothing.
        if (role == "Read Only")
        {
            if (area.StartsWith("Employee", StringComparison.OrdinalIgnoreCase)) return false;
            return action == ViewAction;
        }

        return false;
    }

    /// <summary>
    /// Decides Mobile codes by role. Unknown Mobile codes are refused for every role except
    /// Administrator. Controller, Manager and Standard User get all 17 codes. A/R Clerk gets all of
    /// them except View Jobs, field estimates, attachments and the industry workflows. Read Only
    /// gets access plus the four view codes. A/P Clerk and unlisted roles get none.
    /// </summary>
    private static bool MobileRoleDefault(string role, string permissionCode)
    {
        if (role == "Administrator") return true;
        if (!MobilePermissionCodes.Contains(permissionCode, StringComparer.OrdinalIgnoreCase)) return false;
        if (role is "Controller" or "Manager" or "Standard User") return true;
        if (role == "A/R Clerk") return IsOneOf([
            MobileAppAccess, MobileViewCompanies, MobileViewCustomers, MobileViewProductsServices,
            MobileCreateQuotes, MobileCreateDraftInvoices, MobileSendCustomerDocuments,
            MobileQuickAddCustomers, MobileOfflineFieldWork, MobileSyncFieldChanges]);
        if (role == "Read Only") return IsOneOf([
            MobileAppAccess, MobileViewCompanies, MobileViewCustomers, MobileViewProductsServices, MobileViewJobs]);
        return false;
        // This local helper compares case-insensitively, matching the known-code lookup above.
        bool IsOneOf(string[] codes) => codes.Contains(permissionCode, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the full permission map for a given user and company, using the same
    /// override-then-role-defaults rule as HasPermission. Unlike HasPermission, it does not read
    /// the session or check company access, so it describes the stored rules even for a company the
    /// user cannot reach. Its keys compare case-insensitively.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> EffectivePermissions(IxvoLorUser user, string companyId)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in CompanyPermissionCodes)
            result[p] = user.Role == "Administrator" ? true : UserSecurityService.GetPermissionOverride(user.Id, companyId, p) ?? RoleDefaultAcrossRoles(user.Role, UserSecurityService.GetFunctionalRoles(user.Id), p);
        return result;
    }

    /// <summary>
    /// Catches any exception from reading the active company and returns an empty string instead,
    /// so logging a denial cannot replace the access error being reported.
    /// </summary>
    private static string SafeActiveCompanyId()
    {
        try { return CompanyManagerService.ActiveCompanyId; } catch { return ""; }
    }
}

/// <summary>
/// Runs TryAuthorize and, on a denial, shows the message in a WPF warning box before returning
/// false, so callers only need to stop when the result is false.
/// </summary>
public static class PermissionUiGuard
{
    public static bool Allow(string permissionCode, string operation)
    {
        if (PermissionService.TryAuthorize(permissionCode, operation, out var message)) return true;
        System.Windows.MessageBox.Show(message, "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
