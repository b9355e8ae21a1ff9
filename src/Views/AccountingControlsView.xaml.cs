/*
 * Code-behind for a WPF accounting control center. It runs accounting control checks as of a date,
 * closes and reopens months and fiscal years, and creates, verifies and restores company backups.
 * Three observable collections feed the grids, and status texts and button states are recomputed
 * from the services after every action. The _loading flag is shared by the date-picker handlers so
 * that picker values set by code don't start a second run. Each close, reopen or restore goes in
 * order through a permission guard, a license check, an optional Management PIN prompt and a
 * confirmation before the service call, then refreshes the affected grids and texts.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class AccountingControlsView : UserControl
{
    /// <summary>
    /// Bound once to ControlGrid in the constructor, so clearing and refilling it updates the grid
    /// in place without resetting ItemsSource.
    /// </summary>
    private readonly ObservableCollection<AccountingControlCheck> _checks = [];
    private readonly ObservableCollection<ClosedPeriodDisplayRow> _periods = [];
    private readonly ObservableCollection<YearEndDisplayRow> _yearEnds = [];
    /// <summary>
    /// True only while this code assigns a DatePicker value itself. Each SelectedDateChanged
    /// handler returns early while it is set, so assigning a picker doesn't rerun controls or
    /// re-enter the snapping handlers.
    /// </summary>
    private bool _loading;

    public AccountingControlsView()
    {
        InitializeComponent();
        ControlGrid.ItemsSource = _checks;
        PeriodGrid.ItemsSource = _periods;
        YearEndGrid.ItemsSource = _yearEnds;

        // The flag must be set before the pickers are assigned, because each assignment raises
        // SelectedDateChanged. Without it, controls and status refreshes would run while the grids
        // are still empty.
        _loading = true;
        // Taking the first of the current month and stepping back one day gives the last day of
        // the previous month. For example, any day in March gives the last day of February,
        // whether that is the 28th or 29th.
        var previousMonthEnd = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
        ControlDateBox.SelectedDate = previousMonthEnd;
        MonthEndBox.SelectedDate = previousMonthEnd;
        FiscalYearEndBox.SelectedDate = YearEndCloseService.LatestCompletedFiscalYearEnd(DateTime.Today);
        _loading = false;

        // The initial load runs the controls first, then fills both history grids, then sets the
        // backup, month and year-end status texts.
        RunControls(previousMonthEnd);
        LoadPeriods();
        LoadYearEnds();
        RefreshBackupStatus();
        RefreshMonthStatus();
        RefreshYearEndStatus();
    }

    /// <summary>
    /// A cleared picker falls back to today. The Date property drops any time part so the value
    /// matches month-end dates built without time.
    /// </summary>
    private static DateTime SelectedControlDate(DatePicker picker)
        => (picker.SelectedDate ?? DateTime.Today).Date;

    private void RunControls_Click(object sender, RoutedEventArgs e)
        => RunControls(SelectedControlDate(ControlDateBox));

    private void ControlDateBox_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reruns controls on user picks only. Dates set by code while _loading is true are skipped
        // here.
        if (!_loading) RunControls(SelectedControlDate(ControlDateBox));
    }

    /// <summary>
    /// Replaces the check list with the service results for asOf and sets the three counters by
    /// exact status text. A status other than "PASS", "WARNING" or "FAIL" is counted in none of
    /// them. An audit entry records the same counts.
    /// </summary>
    private void RunControls(DateTime asOf)
    {
        try
        {
            _checks.Clear();
            foreach (var check in AccountingControlService.Run(asOf)) _checks.Add(check);

            // N0 formats the counts as whole numbers with group separators.
            PassedText.Text = _checks.Count(x => x.Status == "PASS").ToString("N0");
            WarningText.Text = _checks.Count(x => x.Status == "WARNING").ToString("N0");
            FailedText.Text = _checks.Count(x => x.Status == "FAIL").ToString("N0");
            ControlSummaryText.Text = $"Controls run as of {asOf:MM/dd/yyyy}. Critical failures must be corrected before month-end close.";

            // The audit key is the as-of date in yyyy-MM-dd form. The counts are computed again
            // from _checks, so they match the displayed counters.
            AuditService.Log(
                "RUN",
                "Accounting Controls",
                asOf.ToString("yyyy-MM-dd"),
                $"Pass {_checks.Count(x => x.Status == "PASS")}; warning {_checks.Count(x => x.Status == "WARNING")}; fail {_checks.Count(x => x.Status == "FAIL")}");
        }
        catch (Exception ex)
        {
            // Errors are shown and not rethrown. The counters and summary keep their previous
            // text, and the grid holds whatever was added before the failure.
            MessageBox.Show(ex.Message, "Accounting Controls", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MonthEndBox_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared picker leaves the month status as it is.
        if (_loading || !MonthEndBox.SelectedDate.HasValue) return;
        _loading = true;
        // Snaps any picked day to its month end. Because this assignment raises the same event
        // again, _loading is set around it so the handler returns at once instead of re-entering.
        MonthEndBox.SelectedDate = AccountingPeriodService.MonthEnd(MonthEndBox.SelectedDate.Value);
        _loading = false;
        RefreshMonthStatus();
    }

    private void CheckMonth_Click(object sender, RoutedEventArgs e)
    {
        // Moves the control date to the chosen month end so that the control picker, grid and
        // month status all describe the same month.
        var monthEnd = AccountingPeriodService.MonthEnd(SelectedControlDate(MonthEndBox));
        ControlDateBox.SelectedDate = monthEnd;
        RunControls(monthEnd);
        RefreshMonthStatus();
    }

    /// <summary>
    /// When the month is closed, the close button is disabled. Otherwise the button is enabled only
    /// when the critical controls pass and the month is the next one in sequence. For example, if
    /// the next month to close is January and February is picked, the button stays disabled and the
    /// message names January.
    /// </summary>
    private void RefreshMonthStatus()
    {
        var monthEnd = AccountingPeriodService.MonthEnd(SelectedControlDate(MonthEndBox));
        if (AccountingPeriodService.IsClosed(monthEnd))
        {
            MonthStatusText.Text = $"{monthEnd:MMMM yyyy} is CLOSED. Posted accounting activity in this month is protected.";
            CloseMonthButton.IsEnabled = false;
        }
        else
        {
            var ready = AccountingControlService.CriticalControlsPass(monthEnd, out var message);
            var sequence = AccountingPeriodService.NextSequentialCloseMonth();
            // A null sequence is treated as no ordering constraint, so any month that passes
            // controls may be closed.
            var isSequential = sequence is null || monthEnd == sequence.Value;
            CloseMonthButton.IsEnabled = ready && isSequential;
            MonthStatusText.Text = ready
                ? isSequential
                    ? $"{monthEnd:MMMM yyyy} is ready to close. A verified safety backup and Accounting Control Report will be created automatically."
                    : $"Controls pass, but periods must close sequentially. The next month to close is {sequence!.Value:MMMM yyyy}."
                : $"{monthEnd:MMMM yyyy} is NOT ready to close.\n{message}";
        }
    }

    /// <summary>
    /// The month is recomputed from the picker at click time rather than taken from the status
    /// text. This handler doesn't re-evaluate readiness; it goes from the confirmation straight to
    /// the service, which returns the backup and control report paths it created.
    /// </summary>
    private void CloseMonth_Click(object sender, RoutedEventArgs e)
    {
        // If the guard refuses, nothing else runs, including the license check.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Periods", "Post"), "close an accounting period")) return;
        try
        {
            // A refused license throws into the catch below, so the message appears under the
            // "Month-End Close" title.
            LicenseService.EnsureWriteAllowed("closing an accounting period");
            var monthEnd = AccountingPeriodService.MonthEnd(SelectedControlDate(MonthEndBox));
            var confirm = MessageBox.Show(
                $"Close {monthEnd:MMMM yyyy}?\n\nAfter closing, accounting posts, edits, and deletes dated in this month will be blocked until the period is reopened.",
                "Close Accounting Period",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            var result = AccountingControlService.CloseMonth(monthEnd, CloseNotesBox.Text.Trim());
            MessageBox.Show(
                $"{result.MonthEnd:MMMM yyyy} is now closed.\n\nSafety backup:\n{result.BackupPath}\n\nAccounting Control Report:\n{result.ControlReportPath}",
                "Month Closed",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // After a close, the period grid, backup status, controls, month status and year-end
            // status are refreshed, because the year-end status includes a count of closed months.
            LoadPeriods();
            RefreshBackupStatus();
            RunControls(monthEnd);
            RefreshMonthStatus();
            RefreshYearEndStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Month-End Close", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReopenLatest_Click(object sender, RoutedEventArgs e)
    {
        // Reopening works on the latest closed month reported by the service, not on the month
        // chosen in the picker.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Periods", "VoidReverse"), "reopen an accounting period")) return;
        try
        {
            LicenseService.EnsureWriteAllowed("reopening an accounting period");
            var latest = AccountingPeriodService.LatestClosedMonthEnd();
            if (latest is null)
            {
                MessageBox.Show("There is no closed accounting period to reopen.", "IxvoLor");
                return;
            }

            // Throwing sends this message to the catch, which shows it under "Reopen Period".
            if (!ManagementPinService.IsConfigured)
                throw new InvalidOperationException("Set a Management PIN in Settings before reopening a closed period.");

            // The third argument identifies the month end in yyyy-MM-dd form. Setting Owner makes
            // the prompt modal over the window that hosts this control.
            var pinPrompt = new PinPromptWindow(
                $"Enter the Management PIN to reopen {latest:MMMM yyyy}.",
                "Accounting Period",
                latest.Value.ToString("yyyy-MM-dd")) { Owner = Window.GetWindow(this) };
            // A cancelled or failed PIN prompt ends the action silently.
            if (pinPrompt.ShowDialog() != true) return;

            var confirm = MessageBox.Show(
                $"Reopen {latest:MMMM yyyy}?\n\nAccounting activity in this period will become editable/postable again and the action will be audited.",
                "Reopen Accounting Period",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // The reason text is passed to the service, and the month it returns is the one named
            // in the success message.
            var reopened = AccountingControlService.ReopenLatest("Reopened from Accounting Control Center");
            MessageBox.Show(
                $"{reopened:MMMM yyyy} has been reopened.",
                "IxvoLor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            LoadPeriods();
            RunControls(SelectedControlDate(ControlDateBox));
            RefreshMonthStatus();
            RefreshYearEndStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Reopen Period", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the period grid from the service history. The month end becomes MM/dd/yyyy text,
    /// and the other fields are copied as they come.
    /// </summary>
    private void LoadPeriods()
    {
        _periods.Clear();
        foreach (var row in AccountingControlService.PeriodHistory())
        {
            _periods.Add(new ClosedPeriodDisplayRow
            {
                MonthEnd = row.MonthEnd.ToString("MM/dd/yyyy"),
                Status = row.Status,
                ClosedAt = row.ClosedAt,
                ClosedBy = row.ClosedBy,
                ReopenedAt = row.ReopenedAt,
                ReportPath = row.ReportPath
            });
        }
    }

    private void FiscalYearEndBox_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || !FiscalYearEndBox.SelectedDate.HasValue) return;
        _loading = true;
        // Snaps the picked day to its fiscal year end, with the same _loading guard as the month
        // picker.
        FiscalYearEndBox.SelectedDate = YearEndCloseService.FiscalYearEnd(FiscalYearEndBox.SelectedDate.Value);
        _loading = false;
        RefreshYearEndStatus();
    }

    private void CheckYear_Click(object sender, RoutedEventArgs e)
    {
        // Runs controls as of the fiscal year end and moves the control picker there, so the check
        // grid matches the year being evaluated.
        var fiscalYearEnd = YearEndCloseService.FiscalYearEnd(SelectedControlDate(FiscalYearEndBox));
        ControlDateBox.SelectedDate = fiscalYearEnd;
        RunControls(fiscalYearEnd);
        RefreshYearEndStatus();
    }

    /// <summary>
    /// Unlike the month status, this method catches evaluation errors. It then disables the close
    /// button and shows the error text in place of the status.
    /// </summary>
    private void RefreshYearEndStatus()
    {
        try
        {
            // The status line shows the year range, the net income formatted as currency in the
            // current culture, and the closed months as a count over the required count, for
            // example 11/12, followed by the service message.
            var readiness = YearEndCloseService.Evaluate(SelectedControlDate(FiscalYearEndBox));
            CloseYearButton.IsEnabled = readiness.Ready;
            YearEndStatusText.Text =
                $"Fiscal year {readiness.FiscalYearStart:MM/dd/yyyy} through {readiness.FiscalYearEnd:MM/dd/yyyy} • " +
                $"Net Income / (Loss): {readiness.NetIncome:C2} • Months Closed: {readiness.ClosedMonths:N0}/{readiness.RequiredMonths:N0}\n" +
                readiness.Message;
        }
        catch (Exception ex)
        {
            CloseYearButton.IsEnabled = false;
            YearEndStatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Readiness is evaluated again at click time and a not-ready result throws. A button left
    /// enabled by an older status therefore can't proceed. The later steps use
    /// readiness.FiscalYearEnd, the snapped date, instead of the raw picker value.
    /// </summary>
    private void CloseYear_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Periods", "Post"), "close a fiscal year")) return;
        try
        {
            LicenseService.EnsureWriteAllowed("closing a fiscal year");
            var readiness = YearEndCloseService.Evaluate(SelectedControlDate(FiscalYearEndBox));
            if (!readiness.Ready) throw new InvalidOperationException(readiness.Message);
            // A PIN must be configured before the prompt can be shown. The check comes after
            // readiness, so a not-ready year reports that reason first.
            if (!ManagementPinService.IsConfigured)
                throw new InvalidOperationException("Set a Management PIN in Settings before closing a fiscal year.");

            var pinPrompt = new PinPromptWindow(
                $"Enter the Management PIN to close the fiscal year ending {readiness.FiscalYearEnd:MM/dd/yyyy}.",
                "Fiscal Year",
                readiness.FiscalYearEnd.ToString("yyyy-MM-dd")) { Owner = Window.GetWindow(this) };
            if (pinPrompt.ShowDialog() != true) return;

            var confirm = MessageBox.Show(
                $"Close fiscal year {readiness.FiscalYearStart:MM/dd/yyyy} through {readiness.FiscalYearEnd:MM/dd/yyyy}?\n\n" +
                $"Net Income / (Loss): {readiness.NetIncome:C2}\n\n" +
                "IxvoLor will close revenue and expense balances to 3100 Retained Earnings, create a verified safety backup, and preserve a year-end close report.",
                "Close Fiscal Year",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // The trimmed notes go to the service. The result carries the net income, the backup
            // path and the report path shown below.
            var result = YearEndCloseService.CloseFiscalYear(readiness.FiscalYearEnd, YearEndNotesBox.Text.Trim());
            MessageBox.Show(
                $"Fiscal year ending {result.FiscalYearEnd:MM/dd/yyyy} is now CLOSED.\n\n" +
                $"Net Income / (Loss): {result.NetIncome:C2}\n\nSafety backup:\n{result.BackupPath}\n\nYear-End Close Report:\n{result.ReportPath}",
                "Fiscal Year Closed",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // After the close, the year-end grid, backup status, controls as of the year end and
            // year-end status are refreshed.
            LoadYearEnds();
            RefreshBackupStatus();
            RunControls(result.FiscalYearEnd);
            RefreshYearEndStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Year-End Close", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReopenLatestYear_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Periods", "VoidReverse"), "reopen a fiscal year")) return;
        try
        {
            LicenseService.EnsureWriteAllowed("reopening a fiscal year");
            // Takes the first history row with status "Closed". This is the latest closed year
            // only if History lists newest first.
            var latest = YearEndCloseService.History().FirstOrDefault(x => x.Status == "Closed");
            if (latest is null)
            {
                MessageBox.Show("There is no closed fiscal year to reopen.", "IxvoLor");
                return;
            }
            if (!ManagementPinService.IsConfigured)
                throw new InvalidOperationException("Set a Management PIN in Settings before reopening a fiscal year.");

            var pinPrompt = new PinPromptWindow(
                $"Enter the Management PIN to reopen the fiscal year ending {latest.FiscalYearEnd:MM/dd/yyyy}.",
                "Fiscal Year",
                latest.FiscalYearEnd.ToString("yyyy-MM-dd")) { Owner = Window.GetWindow(this) };
            if (pinPrompt.ShowDialog() != true) return;

            var confirm = MessageBox.Show(
                $"Reopen fiscal year ending {latest.FiscalYearEnd:MM/dd/yyyy}?\n\n" +
                "IxvoLor will create a controlled reversing entry for the year-end close. Later closed months must be reopened first.",
                "Reopen Fiscal Year",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // The service picks the year to reopen itself. The row found above only supplies the
            // dates shown in the PIN prompt and the confirmation.
            var reopened = YearEndCloseService.ReopenLatest("Reopened from Accounting Control Center");
            MessageBox.Show($"Fiscal year ending {reopened:MM/dd/yyyy} has been reopened.", "IxvoLor",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // After reopening, the year-end grid, the controls for the current control date and
            // the year-end status are refreshed.
            LoadYearEnds();
            RunControls(SelectedControlDate(ControlDateBox));
            RefreshYearEndStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Reopen Fiscal Year", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the year-end grid. The fiscal year becomes "start – end" text and the net income
    /// becomes currency text.
    /// </summary>
    private void LoadYearEnds()
    {
        _yearEnds.Clear();
        foreach (var row in YearEndCloseService.History())
        {
            _yearEnds.Add(new YearEndDisplayRow
            {
                FiscalYear = $"{row.FiscalYearStart:MM/dd/yyyy} – {row.FiscalYearEnd:MM/dd/yyyy}",
                Status = row.Status,
                NetIncome = row.NetIncome.ToString("C2"),
                ClosedAt = row.ClosedAt,
                ClosedBy = row.ClosedBy,
                ReopenedAt = row.ReopenedAt,
                ReportPath = row.ReportPath
            });
        }
    }

    private void OpenYearEndReport_Click(object sender, RoutedEventArgs e)
    {
        // A row must be selected and must have a non-blank report path.
        if (YearEndGrid.SelectedItem is not YearEndDisplayRow row || string.IsNullOrWhiteSpace(row.ReportPath))
        {
            MessageBox.Show("Select a fiscal-year row that has a close report.", "Year-End Close");
            return;
        }
        if (!File.Exists(row.ReportPath))
        {
            MessageBox.Show("The selected year-end report file could not be found:\n" + row.ReportPath,
                "Year-End Close", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // With UseShellExecute the shell opens the report in the default application for its file
        // type.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.ReportPath)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Creates a "Manual" backup and verifies the new file without a PIN. A failed verification
    /// still reports the path, adds the verifier's message and uses a warning icon.
    /// </summary>
    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionUiGuard.Allow(PermissionService.Code("Settings", "Edit"), "create a company backup")) return;
        try
        {
            var path = BackupService.CreateBackup("Manual");
            var verification = BackupService.VerifyBackup(path);
            // The status line is refreshed before the message box opens, so it already shows the
            // new backup.
            RefreshBackupStatus();
            MessageBox.Show(
                "Backup created and " + (verification.IsValid ? "verified" : "created but verification failed") + "\n\n" +
                path + (verification.IsValid ? "" : "\n\n" + verification.Message),
                "IxvoLor Backup",
                MessageBoxButton.OK,
                verification.IsValid ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void VerifyBackup_Click(object sender, RoutedEventArgs e)
    {
        // Verifying needs only the Settings view permission.
        if (!PermissionUiGuard.Allow(PermissionService.Code("Settings", "View"), "verify a company backup")) return;
        var path = ChooseBackup("Select a IxvoLor backup to verify");
        if (path is null) return;

        var verification = VerifyBackupWithRecoveryPrompt(path);
        // Null means the user cancelled the recovery PIN dialog.
        if (verification is null) return;

        // The creation time is appended only when the verifier returned one.
        MessageBox.Show(
            verification.Message + (verification.CreatedAt is null ? "" : $"\nCreated: {verification.CreatedAt.Value:MM/dd/yyyy h:mm tt}"),
            "Verify Backup",
            MessageBoxButton.OK,
            verification.IsValid ? MessageBoxImage.Information : MessageBoxImage.Error);
        RefreshBackupStatus();
    }

    /// <summary>
    /// Restoring requires an administrator and a valid license. A backup file must be chosen and a
    /// Management PIN must be configured and entered. The backup is then verified with that PIN,
    /// and when the verifier asks for a recovery PIN, that PIN replaces the authorization PIN for
    /// both the second verification and the restore.
    /// </summary>
    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.IsAdministrator)
        {
            MessageBox.Show("Administrator access is required to restore a company backup.", "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // License failures are handled here with their own title, because the later try covers
        // only the restore call.
        try { LicenseService.EnsureWriteAllowed("restoring a company backup"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var path = ChooseBackup("Select a IxvoLor backup to restore");
        if (path is null) return;

        if (!ManagementPinService.IsConfigured)
        {
            MessageBox.Show(
                "Set a Management PIN in Settings before restoring a backup.",
                "Restore Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var pinPrompt = new PinPromptWindow("Enter the current Management PIN to authorize company restore.", "Backup", Path.GetFileName(path))
            { Owner = Window.GetWindow(this) };
        if (pinPrompt.ShowDialog() != true) return;

        // The PIN confirmed by the prompt is the first authorization value passed to verification.
        var authorizationPin = pinPrompt.VerifiedPin;
        var verification = BackupService.VerifyBackup(path, authorizationPin);
        if (verification.RequiresRecoveryPin)
        {
            var recovery = new BackupRecoveryPinWindow { Owner = Window.GetWindow(this) };
            if (recovery.ShowDialog() != true) return;
            authorizationPin = recovery.RecoveryPin;
            verification = BackupService.VerifyBackup(path, authorizationPin);
        }

        if (!verification.IsValid)
        {
            MessageBox.Show(verification.Message, "Restore Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A blank backup version skips this warning. Versions are compared ignoring case.
        if (!string.IsNullOrWhiteSpace(verification.AppVersion) &&
            !string.Equals(verification.AppVersion, AppVersion.Current, StringComparison.OrdinalIgnoreCase))
        {
            var versionConfirm = MessageBox.Show(
                $"This backup was created with IxvoLor {verification.AppVersion}; this application is {AppVersion.Current}.\n\nIxvoLor will upgrade compatible older databases after restore. Continue?",
                "Backup Version Warning",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (versionConfirm != MessageBoxResult.Yes) return;
        }

        // The verifier's restore warning, if any, is appended under an IMPORTANT heading in the
        // confirmation.
        var warningText = string.IsNullOrWhiteSpace(verification.RestoreWarning)
            ? ""
            : "\n\nIMPORTANT:\n" + verification.RestoreWarning;

        var confirm = MessageBox.Show(
            "Restore this backup?\n\n" + path +
            "\n\nA safety backup of the CURRENT books will be created and VERIFIED first. IxvoLor will close after a successful restore." + warningText,
            "Restore IxvoLor",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // On success the application shuts down, so no view keeps working with state loaded
            // before the restore.
            var result = BackupService.RestoreBackup(path, authorizationPin);
            var warning = string.IsNullOrWhiteSpace(result.Warning) ? "" : "\n\nWARNING:\n" + result.Warning;
            MessageBox.Show(
                $"Restore complete.\n\nRestored from:\n{result.RestoredFrom}\n\nPre-restore safety backup:\n{result.SafetyBackupPath}{warning}\n\nIxvoLor will now close. Reopen it to use the restored company data.",
                "Restore Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // The failure message reports that the pre-restore safety backup was put back in
            // place, followed by the exception text.
            MessageBox.Show(
                "Restore failed. IxvoLor attempted to put the pre-restore safety backup back in place.\n\n" + ex.Message,
                "Restore Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Verifies without a PIN first. Only when a recovery PIN is required does it prompt and verify
    /// again. It returns null only when that prompt is cancelled.
    /// </summary>
    private BackupVerification? VerifyBackupWithRecoveryPrompt(string path)
    {
        var verification = BackupService.VerifyBackup(path);
        if (!verification.RequiresRecoveryPin) return verification;

        var recovery = new BackupRecoveryPinWindow { Owner = Window.GetWindow(this) };
        if (recovery.ShowDialog() != true) return null;
        return BackupService.VerifyBackup(path, recovery.RecoveryPin);
    }

    /// <summary>
    /// Starts in the backups folder and offers .pbbackup and .db files. Returns null when the
    /// dialog is cancelled.
    /// </summary>
    private static string? ChooseBackup(string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            InitialDirectory = AppPaths.BackupsDirectory,
            Filter = "IxvoLor backups|*.pbbackup;*.db|IxvoLor backup package|*.pbbackup|Legacy database backup|*.db|All files|*.*"
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first means the shell has a folder to open even before any backup
        // exists.
        Directory.CreateDirectory(AppPaths.BackupsDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.BackupsDirectory)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Verifies the newest backup on every refresh. The time shown is the file's last write time,
    /// not a time read from the backup.
    /// </summary>
    private void RefreshBackupStatus()
    {
        var latest = BackupService.GetLatestBackupPath();
        if (string.IsNullOrWhiteSpace(latest))
        {
            BackupStatusText.Text = "No backup has been created yet.";
            return;
        }

        var verification = BackupService.VerifyBackup(latest);
        BackupStatusText.Text =
            $"Latest backup: {Path.GetFileName(latest)} • {File.GetLastWriteTime(latest):MM/dd/yyyy h:mm tt} • " +
            (verification.IsValid ? "VERIFIED" : "VERIFY FAILED");
    }
}
