/*
 * Resolves where the app keeps files for the active company. The data folder, database file and
 * document root come from CompanyManagerService, and the subfolder names depend on the company's
 * UsesLegacyPaths flag. Each property is recomputed on every read, so switching companies changes
 * the paths returned. EnsureDirectories creates all the company folders.
 */
namespace IxvoLor.App.Services;

public static class AppPaths
{
    /// <summary>
    /// Root and LegacyDataDirectory are fixed per-user locations and do not depend on the active
    /// company.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoLor");
    public static string DataDirectory => CompanyManagerService.ActiveDataDirectory;
    public static string DatabaseFile => CompanyManagerService.ActiveDatabaseFile;
    static string DocumentRoot => CompanyManagerService.ActiveDocumentRoot;
    public static string BackupsDirectory => CompanyManagerService.ActiveCompany.UsesLegacyPaths ? Path.Combine(DocumentRoot, "BackupsV2") : Path.Combine(DocumentRoot, "Backups");
    public static string FilesDirectory => CompanyManagerService.ActiveCompany.UsesLegacyPaths ? Path.Combine(DocumentRoot, "FilesV2") : Path.Combine(DocumentRoot, "Files");
    public static string ReportsDirectory => CompanyManagerService.ActiveCompany.UsesLegacyPaths ? Path.Combine(DocumentRoot, "ReportsV2") : Path.Combine(DocumentRoot, "Reports");
    public static string CompanyAssetsDirectory => CompanyManagerService.ActiveCompany.UsesLegacyPaths ? Path.Combine(DocumentRoot, "CompanyAssets") : Path.Combine(DocumentRoot, "CompanyAssets");
    public static string LegacyDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IxvoLor", "Data");
    /// <summary>
    /// Directory.CreateDirectory leaves existing folders alone, so this can run on every start-up
    /// without harm.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(BackupsDirectory);
        Directory.CreateDirectory(FilesDirectory);
        Directory.CreateDirectory(ReportsDirectory);
        Directory.CreateDirectory(CompanyAssetsDirectory);
    }
}
