/*
 * Archives the current company database into a timestamped folder and replaces it with a newly
 * initialized, seeded one. ArchiveAndReset checks permission and license, takes a backup,
 * checkpoints the WAL, then moves the database and its -wal and -shm files into the archive. It
 * then builds the new database and records fresh-start settings and an audit entry. If any of that
 * throws, the new files are deleted and the archived ones moved back before rethrowing. The backup
 * path in the result stays empty when no database file existed.
 */
namespace IxvoLor.App.Services;

public sealed record FreshStartResult(string BackupPath, string ArchiveDirectory);

public static class FreshStartService
{
    public static FreshStartResult ArchiveAndReset()
    {
        // Unauthenticated sessions pass this check; only an authenticated user without company
        // management rights is refused and the denial recorded.
        if (SessionService.IsAuthenticated && !PermissionService.CanManageCompanies)
        {
            UserSecurityService.RecordPermissionDenied("Company.Manage", CompanyManagerService.ActiveCompanyId, "reset the current company");
            throw new UnauthorizedAccessException("Administrator access is required to reset a company.");
        }

        LicenseService.EnsureWriteAllowed("starting a fresh company");
        AppPaths.EnsureDirectories();
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var archive = Path.Combine(AppPaths.DataDirectory, "ArchivedCompanies", stamp);
        Directory.CreateDirectory(archive);

        var backupPath = string.Empty;
        if (File.Exists(AppPaths.DatabaseFile))
        {
            backupPath = BackupService.CreateBackup("Manual");
            try
            {
                using var con = Data.Database.Open();
                using var cmd = con.CreateCommand();
                // A full checkpoint writes WAL contents into the main file, so the archived
                // database is complete on its own.
                cmd.CommandText = "PRAGMA wal_checkpoint(FULL);";
                cmd.ExecuteNonQuery();
            }
            catch { /* Not fatal. The prior company remains archived after backup. */ }
        }

        // Pooled connections can keep the files open, which could block moving them.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var archivedDb = Path.Combine(archive, "ixvolor.db");
        var archivedWal = Path.Combine(archive, "ixvolor.db-wal");
        var archivedShm = Path.Combine(archive, "ixvolor.db-shm");

        MoveIfExists(AppPaths.DatabaseFile, archivedDb);
        MoveIfExists(AppPaths.DatabaseFile + "-wal", archivedWal);
        MoveIfExists(AppPaths.DatabaseFile + "-shm", archivedShm);

        try
        {
            Data.Database.Initialize();
            Data.SeedData.EnsureSeedData();
            SettingsService.Set("FreshStartMode", "1");
            SettingsService.Set("CompanySetupCompleted", "0");
            SettingsService.Set("FreshStartArchivedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            SettingsService.Set("FreshStartArchiveDirectory", archive);
            if (!string.IsNullOrWhiteSpace(backupPath)) SettingsService.Set("FreshStartBackupPath", backupPath);
            AuditService.Log("CREATE", "Company", "Fresh Start", "New blank company database created; prior commercial database archived at " + archive);
        }
        catch
        {
            // Pools are cleared again so connections opened on the new database release it before
            // deletion.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            DeleteIfExists(AppPaths.DatabaseFile);
            DeleteIfExists(AppPaths.DatabaseFile + "-wal");
            DeleteIfExists(AppPaths.DatabaseFile + "-shm");
            MoveIfExists(archivedDb, AppPaths.DatabaseFile);
            MoveIfExists(archivedWal, AppPaths.DatabaseFile + "-wal");
            MoveIfExists(archivedShm, AppPaths.DatabaseFile + "-shm");
            throw;
        }

        return new FreshStartResult(backupPath, archive);
    }

    private static void MoveIfExists(string source, string destination)
    {
        if (!File.Exists(source)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // File.Move without overwrite throws when the destination exists, so any existing file is
        // removed first.
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(source, destination);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
