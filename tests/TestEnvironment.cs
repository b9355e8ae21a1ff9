using IxvoLor.App.Data;
using IxvoLor.App.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxvoLor.App.Tests;

/// <summary>
/// Gives a test a new, empty machine: a temporary home folder (so the registry, company databases,
/// security store, licence folder and DPAPI key all live under it), then runs the start sequence of
/// App.OnStartup up to the login window, and signs in the first administrator as LoginWindow does.
/// </summary>
internal static class TestEnvironment
{
    public const string AdminUser = "admin";
    public const string AdminPassword = "Correct-Horse-9";

    public static string Root { get; private set; } = "";

    public static void Start(bool signIn = true)
    {
        Root = Path.Combine(Path.GetTempPath(), "ixvolor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // GetFolderPath answers "" for a folder that does not exist, so each is created first.
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(Root, "Documents")).FullName);
        SessionService.SignOut();
        CompanyManagerService.ResetForTests();
        CompanyManagerService.TestRootOverride = Path.Combine(Root, "AppData");
        CompanyManagerService.TestDocumentRootOverride = Path.Combine(Root, "Documents", "IxvoLor");

        using (PermissionService.BeginSystemMaintenance("startup initialization"))
        {
            CompanyManagerService.EnsureRegistry();
            AppPaths.EnsureDirectories();
            Database.Initialize();
            var licenseStatus = LicenseService.GetStatus();
            LicenseService.ApplyDatabaseReadOnlyMode(licenseStatus);
            if (!licenseStatus.IsReadOnly)
            {
                DesktopActivationService.EnsureCurrentDesktopActivated();
                LanTopologyService.ValidateCurrentTopology();
                SeedData.EnsureSeedData();
                BusinessProfileService.EnsureProfileIsolation();
            }
            CompanyManagerService.RefreshActiveMetadata();
            UserSecurityService.Initialize();
            if (!UserSecurityService.HasUsers)
                UserSecurityService.CreateInitialAdministrator(AdminUser, "Owner", AdminPassword, AdminPassword);
        }
        if (signIn) SignIn(AdminUser, AdminPassword);
    }

    /// <summary>Signs in as LoginWindow.TryLogin does; throws with the service's message on failure.</summary>
    public static void SignIn(string username, string password)
    {
        var result = UserSecurityService.Authenticate(username, password);
        if (!result.Success || result.User == null) throw new InvalidOperationException(result.Message);
        SessionService.SignIn(result.User);
        PermissionService.EnsureActiveCompanyAccess();
    }

    /// <summary>Runs SQL against the active company's database and returns the first value.</summary>
    public static object? Scalar(string sql, params (string, object?)[] args) => Database.Scalar(sql, args);
}
