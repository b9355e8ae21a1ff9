/*
 * Builds a plain-text technical report about the installation, the database, the licence and the
 * latest backup, and can package it as a zip under the reports folder. Each diagnostic section
 * handles its own exceptions, so a failing check adds a FAILED line and the later sections still
 * run.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class SupportDiagnosticService
{
    public static string CreatePackage()
    {
        // Packages go to a Support subfolder of the reports directory, created if it does not
        // exist.
        var supportDirectory = Path.Combine(AppPaths.ReportsDirectory, "Support");
        Directory.CreateDirectory(supportDirectory);
        // The archive name carries a timestamp to the second; the temp report name uses a GUID so
        // it does not clash with other files in the temp folder.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var packagePath = Path.Combine(supportDirectory, "IxvoLor_Support_" + stamp + ".zip");
        var reportPath = Path.Combine(Path.GetTempPath(),
            "IxvoLor_Support_" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            File.WriteAllText(reportPath, BuildTechnicalReport(), Encoding.UTF8);
            using var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create);
            archive.CreateEntryFromFile(reportPath, "IxvoLor_Technical_Report.txt",
                CompressionLevel.Optimal);
            return packagePath;
        }
        finally
        {
            // The temporary report is removed whether zipping succeeded or not; a failed delete is
            // ignored so it cannot replace the original result or exception.
            try { if (File.Exists(reportPath)) File.Delete(reportPath); } catch { }
        }
    }

    public static string BuildTechnicalReport()
    {
        var text = new StringBuilder();
        text.AppendLine("IXVOLOR TECHNICAL SUPPORT REPORT");
        text.AppendLine(new string('=', 40));
        text.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        text.AppendLine("IxvoLor: " + AppVersion.Current);
        text.AppendLine("Expected company schema: 39");
        text.AppendLine($"Operating system: {RuntimeInformation.OSDescription}");
        text.AppendLine($"Process architecture: {RuntimeInformation.ProcessArchitecture}");
        text.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}");
        text.AppendLine($"64-bit process: {Environment.Is64BitProcess}");
        // Only the file name is reported, not the full database path.
        text.AppendLine($"Database file: {Path.GetFileName(AppPaths.DatabaseFile)}");
        text.AppendLine($"Management PIN configured: {ManagementPinService.IsConfigured}");
        text.AppendLine();
        try
        {
            using var connection = Database.Open();
            text.AppendLine($"Company schema: {UpgradeSafetySnapshotService.ReadSchemaVersion(connection)}");
            using var integrity = connection.CreateCommand();
            integrity.CommandText = "PRAGMA integrity_check;";
            // ExecuteScalar returns the first column of the first result row, which is "ok" for a
            // database that passes the check.
            text.AppendLine($"SQLite integrity: {integrity.ExecuteScalar()?.ToString() ?? "unknown"}");
        }
        catch (Exception ex) { text.AppendLine("Database diagnostics: FAILED - " + ex.GetType().Name + ": " + ex.Message); }
        try
        {
            var license = LicenseService.GetStatus();
            text.AppendLine("License active: " + license.IsActive);
            text.AppendLine("License write allowed: " + !license.IsReadOnly);
        }
        catch (Exception ex) { text.AppendLine("License diagnostics: FAILED - " + ex.GetType().Name + ": " + ex.Message); }
        try
        {
            var backup = BackupService.GetLatestBackupPath();
            if (string.IsNullOrWhiteSpace(backup)) text.AppendLine("Latest company backup: none found");
            else
            {
                // Verification runs before any backup line is written, so if it throws, only the
                // FAILED line appears for this section.
                var verification = BackupService.VerifyBackup(backup);
                text.AppendLine("Latest company backup: " + Path.GetFileName(backup));
                text.AppendLine($"Latest backup created/modified: {File.GetLastWriteTime(backup):yyyy-MM-dd HH:mm:ss}");
                text.AppendLine("Latest backup verified: " + verification.IsValid);
            }
        }
        catch (Exception ex) { text.AppendLine("Backup diagnostics: FAILED - " + ex.GetType().Name + ": " + ex.Message); }
        text.AppendLine();
        text.AppendLine("Privacy: this default support package contains technical metadata only. It does not include the company database, customer/vendor lists, invoices, bills, transactions, attachments, passwords, or license-signing keys.");
        return text.ToString();
    }

}
