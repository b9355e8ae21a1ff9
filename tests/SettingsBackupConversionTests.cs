/*
 * Tests drive the settings, backup, QuickBooks conversion and support services through their
 * static entry points. Each test begins with TestEnvironment.Start, so it gets a fresh temporary
 * folder and company registry with the administrator signed in. Company settings are saved and
 * read back, then shown to follow the active company once a second company exists. A backup needs
 * a recovery credential, is verified and restored over a deleted row, and a copy with one altered
 * byte is refused. A QuickBooks CSV export folder is previewed, its lists are imported and its
 * opening balances are posted once.
 */
using IxvoLor.App.Data;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>Job 23: settings, backup / verify / restore, QuickBooks conversion, support diagnostics.</summary>
public class SettingsBackupConversionTests
{
    [Fact]
    public void CompanySettingsAreSavedPerCompanyAndReadBack()
    {
        TestEnvironment.Start();
        // The state goes in lower case; the assertions below show that Load returns it upper-cased
        // and that CompanyAddress joins street, city, state and ZIP.
        SettingsBoundaryService.SaveCompany("Acme Hauling", "1 Main St", "Springfield", "il", "62701", "2175550100", "office@acme.test",
            BusinessProfileService.GeneralBusiness, "");

        var saved = SettingsBoundaryService.Load();
        Assert.Equal("Acme Hauling", saved.Company);
        Assert.Equal("IL", saved.State);
        Assert.Equal("1 Main St, Springfield, IL 62701", SettingsService.Get("CompanyAddress"));

        // CreateCompany makes the new company active, so Load now reads that company's settings
        // and not the ones just saved.
        CompanyManagerService.CreateCompany("Other Books", BusinessProfileService.GeneralBusiness);
        Assert.Equal("Other Books", SettingsBoundaryService.Load().Company);
        // A company name of only whitespace is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => SettingsBoundaryService.SaveCompany(" ", "", "", "", "", "", "", BusinessProfileService.GeneralBusiness, ""));
    }

    [Fact]
    public void BackupIsVerifiedAndRestoreBringsDataBackWhileDamagedArchiveIsRefused()
    {
        TestEnvironment.Start();
        // CreateBackup throws until a recovery credential has been set, so the credential must
        // come first.
        Assert.Throws<InvalidOperationException>(() => BackupService.CreateBackup("No credential yet"));
        BackupRecoveryCredentialService.SetCredential("blue harbour lantern");
        Database.Scalar("INSERT INTO Contacts(Id,Name,Type) VALUES('b1','Kept Customer','Customer')");

        // The backup is taken after the insert, so it holds 'Kept Customer', and deleting the row
        // makes the restore observable.
        var backup = BackupService.CreateBackup("Test");
        Assert.True(BackupService.VerifyBackup(backup).IsValid);

        Database.Scalar("DELETE FROM Contacts WHERE Id='b1'");
        // The restore returns the path of a safety backup of the current data, and the test checks
        // that this file exists.
        var restored = BackupService.RestoreBackup(backup);
        Assert.True(File.Exists(restored.SafetyBackupPath));
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Contacts WHERE Name='Kept Customer'"));

        var damaged = Path.Combine(TestEnvironment.Root, "damaged" + Path.GetExtension(backup));
        var bytes = File.ReadAllBytes(backup);
        // XOR with a nonzero mask always changes the middle byte, so the copy differs from the
        // archive in exactly one byte and verification must catch it.
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(damaged, bytes);
        Assert.False(BackupService.VerifyBackup(damaged).IsValid);
    }

    [Fact]
    public void QuickBooksExportIsPreviewedImportedAndPostedInBalance()
    {
        TestEnvironment.Start();
        BackupRecoveryCredentialService.SetCredential("blue harbour lantern");
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "qb")).FullName;
        File.WriteAllText(Path.Combine(folder, "Account List.csv"),
            "Account,Type\nQB Checking,Bank\nAccounts Receivable,Accounts Receivable\nAccounts Payable,Accounts Payable\nOpening Balance Equity,Equity\n");
        File.WriteAllText(Path.Combine(folder, "Customer List.csv"), "Customer,Bill to,Primary Contact,Main Phone\nRiver Farms,1 Road,Ann,217.555.0101\n");
        File.WriteAllText(Path.Combine(folder, "Item List.csv"), "Item,Description,Type,Cost,Price\nEscort run,Pilot car escort,Service,0,250.00\n");
        File.WriteAllText(Path.Combine(folder, "Vendor List.csv"), "Vendor,Address,Contact,Phone\nFuel Depot,2 Road,Bob,555-0102\n");
        File.WriteAllText(Path.Combine(folder, "Open Invoices.csv"), "Type,Date,Num,Name,Due Date,Open Balance\nInvoice,01/15/2026,1001,River Farms,02/14/2026,300.00\n");
        File.WriteAllText(Path.Combine(folder, "Unpaid Bills.csv"), "Type,Date,Num,Name,Due Date,Open Balance\nBill,01/20/2026,F-9,Fuel Depot,02/19/2026,120.00\n");
        var trial = Path.Combine(folder, "Trial Balance.csv");
        // The trial balance balances: debits 1000.00 + 300.00 = 1300.00, and credits 120.00 +
        // 1180.00 = 1300.00, matching the TOTAL row.
        File.WriteAllText(trial, ",Debit,Credit\nQB Checking,1000.00,\nAccounts Receivable,300.00,\nAccounts Payable,,120.00\nOpening Balance Equity,,1180.00\nTOTAL,1300.00,1300.00\n");

        // Prepare builds a preview as of the given date, and its report says no data changed.
        var preview = QuickBooksConversionService.Prepare(folder, new DateTime(2026, 1, 31));
        // Master and financial errors are joined into the message, so a failing assertion shows
        // why posting is blocked.
        Assert.True(preview.CanPostOpening, string.Join("; ", preview.MasterErrors.Concat(preview.FinancialErrors)));
        Assert.Contains("NO DATA CHANGED", QuickBooksConversionService.PreviewReport(preview));

        // Lists are imported before balances post, because the open invoice and the unpaid bill
        // name the imported customer and vendor.
        QuickBooksConversionService.ImportMasters(preview);
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Contacts WHERE Name='River Farms' AND Type='Customer'"));
        // Codes and phones are stored as the Products and contact editors store them.
        Assert.Equal("(217) 555-0101", TestEnvironment.Scalar("SELECT Phone FROM Contacts WHERE Name='River Farms'"));
        Assert.Equal("ESCORT RUN", TestEnvironment.Scalar("SELECT Code FROM ServiceItems WHERE Name='Escort run'"));
        QuickBooksConversionService.PostOpeningBalances(preview);

        // Debits minus credits over all journal lines is zero, so the opening entry posted in
        // balance.
        Assert.Equal(0L, TestEnvironment.Scalar("SELECT SUM(DebitMinor)-SUM(CreditMinor) FROM JournalLines"));
        // Amounts are kept in minor units: the 300.00 open invoice becomes 30000 on account 1100,
        // which the seed names Accounts Receivable.
        Assert.Equal(30000L, TestEnvironment.Scalar("SELECT DebitMinor FROM JournalLines WHERE GL='1100'"));
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM VendorBills WHERE Vendor='Fuel Depot' AND AmountMinor=12000"));
        // Posting the same preview a second time throws, so opening balances post only once.
        Assert.Throws<InvalidOperationException>(() => QuickBooksConversionService.PostOpeningBalances(preview));

        // An export whose trial balance does not balance is blocked before anything posts.
        File.WriteAllText(trial, ",Debit,Credit\nQB Checking,1000.00,\nOpening Balance Equity,,900.00\n");
        // Debits of 1000.00 against credits of 900.00 leave a 100.00 gap, so Prepare reports it
        // and leaves CanPostOpening false.
        var bad = QuickBooksConversionService.Prepare(folder, new DateTime(2026, 1, 31));
        Assert.False(bad.CanPostOpening);
        Assert.Contains(bad.FinancialErrors, e => e.Contains("out of balance"));
    }

    [Fact]
    public void SupportDiagnosticPackageIsWritten()
    {
        TestEnvironment.Start();
        // Only the existence and nonzero length of the package are checked, not its contents.
        var package = SupportDiagnosticService.CreatePackage();
        Assert.True(File.Exists(package));
        Assert.True(new FileInfo(package).Length > 0);
    }
}
