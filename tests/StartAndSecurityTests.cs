/*
 * Tests cover first start, sign-in and lockout, permissions, licensing and working with several
 * companies. Each test starts from TestEnvironment.Start, which builds a fresh temporary home
 * folder and signs in the first administrator. The session is global in SessionService, so
 * TestEnvironment.SignIn switches users and every later call runs as whoever signed in last. Some
 * tests repeat start steps or reset the company manager to show that the registry, company data
 * and permissions are kept on disk.
 */
using IxvoLor.App.Data;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>Jobs 1-4: first start, sign-in and users, permissions, licence, several companies.</summary>
public class StartAndSecurityTests
{
    [Fact]
    public void FirstStartCreatesRegistryDatabaseSeedAndFirstAdministrator()
    {
        TestEnvironment.Start();

        // After start, the registry file and the company database both exist, and the seed has
        // created account 1100, named Accounts Receivable.
        Assert.True(File.Exists(CompanyManagerService.RegistryFile));
        Assert.True(File.Exists(AppPaths.DatabaseFile));
        Assert.Equal("Accounts Receivable", TestEnvironment.Scalar("SELECT Name FROM Accounts WHERE Number='1100'"));
        // Start signs in the administrator it created, so the session carries the administrator
        // role.
        Assert.Equal(UserSecurityService.AdministratorRole, SessionService.Current!.Role);

        // A second start over the same folders changes nothing and keeps the one administrator.
        var accounts = TestEnvironment.Scalar("SELECT COUNT(*) FROM Accounts");
        // Initialize and EnsureSeedData must be idempotent, which is checked by comparing the
        // account count taken before with the count after.
        Database.Initialize();
        SeedData.EnsureSeedData();
        Assert.Equal(accounts, TestEnvironment.Scalar("SELECT COUNT(*) FROM Accounts"));
        // Once a user exists, creating another initial administrator throws.
        Assert.Throws<InvalidOperationException>(() => UserSecurityService.CreateInitialAdministrator("second", "Second", "Another-Pass-1", "Another-Pass-1"));
    }

    [Fact]
    public void WrongPasswordsAreCountedUntilLockoutAndPasswordCanBeChanged()
    {
        TestEnvironment.Start();

        // The message does not say whether the username or the password was wrong.
        var wrong = UserSecurityService.Authenticate(TestEnvironment.AdminUser, "not-the-password");
        Assert.False(wrong.Success);
        Assert.Equal("The username or password is incorrect.", wrong.Message);

        // Changing one's own password needs the current password and the new one entered twice,
        // and the old password stops working afterwards.
        UserSecurityService.ChangeOwnPassword(TestEnvironment.AdminPassword, "Brand-New-Pass-2", "Brand-New-Pass-2");
        Assert.False(UserSecurityService.Authenticate(TestEnvironment.AdminUser, TestEnvironment.AdminPassword).Success);
        Assert.True(UserSecurityService.Authenticate(TestEnvironment.AdminUser, "Brand-New-Pass-2").Success);

        // Four more wrong attempts come first, so the fifth in this run reports the lock.
        for (var i = 0; i < 4; i++) UserSecurityService.Authenticate(TestEnvironment.AdminUser, "wrong");
        var fifth = UserSecurityService.Authenticate(TestEnvironment.AdminUser, "wrong");
        Assert.Contains("locked", fifth.Message);
        // Even the right password is refused while the lock lasts.
        Assert.False(UserSecurityService.Authenticate(TestEnvironment.AdminUser, "Brand-New-Pass-2").Success);
    }

    [Fact]
    public void RestrictedRoleIsRefusedUntilAnAdministratorGrantsThePermission()
    {
        TestEnvironment.Start();
        // The new user gets the read-only role, with the password entered twice.
        UserSecurityService.CreateUser("viewer", "Viewer", "Viewer-Pass-3", "Viewer-Pass-3", UserSecurityService.ReadOnlyRole, true);
        var viewer = UserSecurityService.GetUsers().Single(u => u.Username == "viewer");
        // A permission code is built from an area and an action, here posting in GL.
        var post = PermissionService.Code("GL", "Post");

        TestEnvironment.SignIn("viewer", "Viewer-Pass-3");
        Assert.False(PermissionService.HasPermission(post));
        // Demand throws when the permission is missing, and a read-only user is also refused the
        // user list.
        Assert.ThrowsAny<Exception>(() => PermissionService.Demand(post, "post a journal entry"));
        Assert.ThrowsAny<Exception>(() => UserSecurityService.GetUsers());

        // The administrator signs back in, because saving permissions is refused to the viewer.
        TestEnvironment.SignIn(TestEnvironment.AdminUser, TestEnvironment.AdminPassword);
        // Starting from the viewer's current effective permissions and changing one entry keeps
        // every other right as it was when saved.
        var values = PermissionService.EffectivePermissions(viewer, CompanyManagerService.ActiveCompanyId).ToDictionary(x => x.Key, x => x.Value);
        values[post] = true;
        UserSecurityService.SaveCompanyPermissions(viewer.Id, CompanyManagerService.ActiveCompanyId, true, values);

        TestEnvironment.SignIn("viewer", "Viewer-Pass-3");
        // Demand now returns normally, so the saved grant applies at the next sign-in.
        PermissionService.Demand(post, "post a journal entry");
    }

    [Fact]
    public void LoadRoleDefaultsThenSaveKeepsTheRightsOfTheUsersDuties()
    {
        TestEnvironment.Start();
        // The clerk gets the standard role plus an accounts receivable duty, passed as a
        // functional role.
        UserSecurityService.CreateUser("clerk", "Clerk", "Clerk-Pass-4", "Clerk-Pass-4", UserSecurityService.StandardUserRole, true, [UserSecurityService.AccountsReceivableRole]);
        var clerk = UserSecurityService.GetUsers().Single(u => u.Username == "clerk");
        var post = PermissionService.Code("AR", "Post");

        // UserPermissionsWindow.LoadRoleDefaults_Click, then Save_Click with the rows it loaded.
        var duties = UserSecurityService.GetFunctionalRoles(clerk.Id);
        // One entry is built for each company permission code, and each default combines the base
        // role with all the user's duties.
        var defaults = PermissionService.CompanyPermissionCodes.ToDictionary(code => code, code => PermissionService.RoleDefaultAcrossRoles(clerk.Role, duties, code));
        UserSecurityService.SaveCompanyPermissions(clerk.Id, CompanyManagerService.ActiveCompanyId, true, defaults);

        // The AR posting right granted by the duty survives the save.
        Assert.True(PermissionService.EffectivePermissions(clerk, CompanyManagerService.ActiveCompanyId)[post]);
    }

    [Fact]
    public void FreshInstallRunsTheEvaluationAndRefusesBadActivation()
    {
        TestEnvironment.Start();

        // A fresh install runs the evaluation: it is active and writable with 30 days remaining.
        var status = LicenseService.GetStatus();
        Assert.True(status.IsEvaluation);
        Assert.True(status.IsActive, status.StatusText + " " + status.Details);
        Assert.False(status.IsReadOnly);
        Assert.Equal(30, status.DaysRemaining);
        // During the evaluation, EnsureWriteAllowed returns without throwing.
        LicenseService.EnsureWriteAllowed("a test write");

        // Both malformed credentials are refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => LicenseService.ActivateWithCredential("12-34"));
        Assert.Throws<InvalidOperationException>(() => LicenseService.ActivateWithCredential("123456"));

        var unsigned = Path.Combine(TestEnvironment.Root, "forged.pblicense");
        // A licence file of plain JSON fields with no signature must be refused, and the status
        // stays on evaluation.
        File.WriteAllText(unsigned, """{"CustomerName":"Forged","LicenseType":"Owner","Permanent":true}""");
        Assert.ThrowsAny<Exception>(() => LicenseService.ImportLicense(unsigned));
        Assert.True(LicenseService.GetStatus().IsEvaluation);
    }

    [Fact]
    public void SecondCompanyIsAddedSwitchedToAndKeptSeparate()
    {
        TestEnvironment.Start();
        var first = CompanyManagerService.ActiveCompany;
        Database.Scalar("INSERT INTO Contacts(Id,Name,Type) VALUES('c1','Only In First','Customer')");

        // CreateCompany makes the new company active and points AppPaths.DatabaseFile at the new
        // company's own database.
        var second = CompanyManagerService.CreateCompany("Second Books", BusinessProfileService.GeneralBusiness);

        Assert.Equal(second.Id, CompanyManagerService.ActiveCompanyId);
        Assert.NotEqual(first.DatabasePath, AppPaths.DatabaseFile);
        // The row inserted in the first company is absent from the second company's database.
        Assert.Equal(0L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Contacts WHERE Name='Only In First'"));

        // Resetting, pointing the overrides at the same root again and running EnsureRegistry
        // rebuilds the company list from disk, and both companies are found.
        CompanyManagerService.ResetForTests();
        CompanyManagerService.TestRootOverride = Path.Combine(TestEnvironment.Root, "AppData");
        CompanyManagerService.TestDocumentRootOverride = Path.Combine(TestEnvironment.Root, "Documents", "IxvoLor");
        CompanyManagerService.EnsureRegistry();
        Assert.Equal(2, CompanyManagerService.Companies.Count);

        // Switching back shows that the first company's row was kept in its own database.
        CompanyManagerService.SwitchCompany(first.Id);
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Contacts WHERE Name='Only In First'"));
    }
}
