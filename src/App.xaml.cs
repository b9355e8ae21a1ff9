/*
 * Runs desktop startup in a fixed sequence: registry, directory and database setup, license read,
 * optional writing steps, first-admin setup, login, post-login jobs, LAN and mobile services, and
 * finally the main window. Each step first writes a timestamped line to a local startup log, so a
 * failure can be traced to the last step reached. The license status read early decides whether
 * activation, seeding, loan posting and the start audit run. Shutdown stays explicit until the
 * main window is shown. Any exception that escapes the sequence is logged and shown, and the app
 * exits with code 1.
 */
using System;
using System.IO;
using System.Windows;
using IxvoLor.App.Data;
using IxvoLor.App.Services;
using IxvoLor.App.Views;

namespace IxvoLor.App;

public partial class App : Application
{
    /// <summary>
    /// Built only from LocalApplicationData and not from AppPaths, so logging still works if
    /// AppPaths fails or has not been set up yet.
    /// </summary>
    private static readonly string StartupLogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxvoLor",
        "Logs",
        "startup.log");

    /// <summary>
    /// The folder is created again on every call, so the log works even on first run or after the
    /// folder is deleted.
    /// </summary>
    private static void StartupLog(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StartupLogFile)!);
            File.AppendAllText(StartupLogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}{Environment.NewLine}");
        }
        catch
        {
            // Startup logging must never crash the host application.
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The default OnLastWindowClose would end the app when the setup or login dialog closes,
        // since neither MainWindow nor any other window exists yet.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try { StartupLog($"APPDOMAIN UNHANDLED: {args.ExceptionObject}"); } catch { }
        };

        StartupLog($"IxvoLor startup begin. Version={AppInfo.VersionText}; OS={Environment.OSVersion}; 64bit={Environment.Is64BitProcess}");

        try
        {
            // The using disposes this scope on an early return or an exception; it is also
            // disposed explicitly before login, so login and later steps run outside it.
            using var adminInitialization = PermissionService.BeginSystemMaintenance("startup initialization");

            StartupLog("Ensure company registry");
            CompanyManagerService.EnsureRegistry();
            StartupLog("Ensure application directories");
            AppPaths.EnsureDirectories();
            StartupLog("Initialize database: " + AppPaths.DatabaseFile);
            Database.Initialize();
            StartupLog("Read license status");

            // Read-only mode is applied to the database before any step that could write to it.
            var licenseStatus = LicenseService.GetStatus();
            LicenseService.ApplyDatabaseReadOnlyMode(licenseStatus);
            StartupLog("Company database write mode: " + (licenseStatus.IsReadOnly ? "READ ONLY" : "READ/WRITE"));

            // Activation, topology checks, seeding and profile isolation change company data, so
            // they run only when the license allows writes.
            if (!licenseStatus.IsReadOnly)
            {
                StartupLog("Ensure desktop activation");
                DesktopActivationService.EnsureCurrentDesktopActivated();
                StartupLog("Validate LAN topology");
                LanTopologyService.ValidateCurrentTopology();
                StartupLog("Ensure seed data");
                SeedData.EnsureSeedData();
                StartupLog("Ensure business profile isolation");
                BusinessProfileService.EnsureProfileIsolation();
            }
            else
            {
                StartupLog("Read-only startup: seed/profile mutation steps skipped.");
            }
            StartupLog("Refresh active company metadata");
            CompanyManagerService.RefreshActiveMetadata();
            StartupLog("Initialize user security");
            UserSecurityService.Initialize();

            // Stays 0 when the license is read-only or posting throws, and that value is what the
            // START audit entry reports.
            var autoPostedLoans = 0;

            if (!UserSecurityService.HasUsers)
            {
                StartupLog("No users found. Opening InitialAdminSetupWindow.");
                var setupResult = new InitialAdminSetupWindow().ShowDialog();
                StartupLog("InitialAdminSetupWindow closed. Result=" + (setupResult.HasValue ? setupResult.Value.ToString() : "null"));
                // ShowDialog returns bool?, so both false and null (for example, closing the
                // window) end the app.
                if (setupResult != true)
                {
                    Shutdown();
                    return;
                }
            }

            adminInitialization.Dispose();

            StartupLog("Opening LoginWindow.");
            var login = new LoginWindow();
            var loginResult = login.ShowDialog();
            StartupLog("LoginWindow closed. Result=" + (loginResult.HasValue ? loginResult.Value.ToString() : "null"));

            if (loginResult != true)
            {
                Shutdown();
                return;
            }

            // Loan posting problems are logged and audited but do not stop startup; the audit call
            // has its own catch so a failing audit cannot escape either.
            try
            {
                if (!licenseStatus.IsReadOnly)
                    autoPostedLoans = LoanAutoPostService.PostDuePayments(null);

                if (autoPostedLoans > 0)
                    SettingsService.Set("LastAutoLoanPostNotice", $"{autoPostedLoans}|{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            }
            catch (Exception loanEx)
            {
                StartupLog($"Automatic loan posting warning after login: {loanEx}");
                try { AuditService.Log("ERROR", "Debt", "Automatic Loan Posting", loanEx.ToString()); } catch { }
            }

            if (!licenseStatus.IsReadOnly)
                AuditService.Log("START", "Application", "IxvoLor", $"Version {AppInfo.VersionText}; license {licenseStatus.StatusText}; automatic loan payments posted: {autoPostedLoans}");
            else
                StartupLog("Read-only start: license " + licenseStatus.StatusText + "; company audit intentionally not mutated.");
            // In read-only mode the user is warned before the main window opens.
            if (licenseStatus.IsReadOnly)
                MessageBox.Show(LicenseService.ReadOnlyMessage, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning);

            StartupLog("Start desktop LAN host transport if this PC is Primary Host");
            // Transport failures are only logged, so the app still opens without LAN hosting.
            try
            {
                LanDesktopTransportService.StartIfPrimaryHost();
            }
            catch (Exception lanTransportEx)
            {
                StartupLog($"Desktop LAN transport startup warning: {lanTransportEx}");
            }

            StartupLog("Start Mobile Sync foundation if enabled");
            try { MobileSyncService.StartIfEnabled(); }
            catch (Exception mobileSyncEx) { StartupLog($"Mobile Sync startup warning: {mobileSyncEx}"); }

            StartupLog("Opening MainWindow.");
            var main = new MainWindow();
            MainWindow = main;
            main.Show();
            // Switched only after Show, so from now on closing the main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            StartupLog("MainWindow shown successfully.");

            // ApplicationIdle queues the reminder until the dispatcher has no higher-priority work
            // left, so the main window can finish its first layout and render before the reminder
            // runs.
            main.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { main.ShowMonthlyCloseReminderIfDue(); }
                catch (Exception reminderEx)
                {
                    StartupLog($"Month-end reminder warning: {reminderEx}");
                    try { AuditService.Log("ERROR", "Month-End", "Reminder", reminderEx.ToString()); } catch { }
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch (Exception ex)
        {
            StartupLog($"STARTUP FAILURE: {ex}");
            MessageBox.Show(
                $"IxvoLor could not initialize.\n\n{ex.Message}\n\nA diagnostic log was written to:\n{StartupLogFile}\n\nData folder: {SafeDataDirectory()}",
                "IxvoLor Startup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Exit code 1 separates a failed start from the normal Shutdown() calls after a
            // cancelled dialog.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each shutdown has its own try, so a failure in one cannot skip the other or base.OnExit.
        try { IxvoLor.App.Services.LanDesktopTransportService.Shutdown(); } catch { }
        try { MobileSyncService.Shutdown(); } catch { }
        base.OnExit(e);
    }

    /// <summary>
    /// Handled is left unset, so after the message the exception goes on to WPF's default handling.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        StartupLog($"DISPATCHER UNHANDLED: {e.Exception}");
        MessageBox.Show("IxvoLor encountered an unexpected error.\n\n" + e.Exception.Message + "\n\nDiagnostic log:\n" + StartupLogFile,
            "IxvoLor Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Used inside the failure message, where AppPaths itself may be what failed, so the fallback
    /// uses a path built without it.
    /// </summary>
    private static string SafeDataDirectory()
    {
        try { return AppPaths.DataDirectory; }
        catch { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoLor"); }
    }
}
