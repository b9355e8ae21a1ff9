/*
 * Runs a fixed set of month-end accounting control checks against the SQLite ledger and uses them
 * to gate closing and reopening accounting periods. Run builds each check separately from private
 * query helpers that each open their own connection, and it compares money totals within a
 * one-cent tolerance. CloseMonth needs permission, a write-enabled license, sequential order,
 * passing critical controls and a verified pre-close backup. It then writes a text control report
 * and, in one transaction, upserts the ClosedPeriods row and logs an audit event. ReopenLatest
 * reverses only the newest closed month and refuses while a closed fiscal year still covers it.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class AccountingControlService
{
    /// <summary>
    /// Differences are rounded to two places before this strict less-than test, so only a rounded
    /// zero passes. For example, 0.004 rounds to 0.00 and passes, while 0.01 fails.
    /// </summary>
    private const decimal Tolerance = .01m;

    /// <summary>
    /// Returns the checks in a fixed order, with Status set to PASS, FAIL, WARNING or INFO.
    /// CriticalControlsPass selects checks by their exact Control title, so renaming a title here
    /// silently removes that check from the close gate.
    /// </summary>
    public static IReadOnlyList<AccountingControlCheck> Run(DateTime asOf)
    {
        // Dropping the time makes every date($d) comparison include the whole as-of day, so
        // entries dated that day are counted.
        asOf = asOf.Date;
        var checks = new List<AccountingControlCheck>();

        var tb = TrialBalanceTotals(asOf);
        // A positive difference means debits exceed credits. For example, 1,000.00 debits against
        // 999.99 credits gives 0.01, which fails.
        decimal tbDiff = Math.Round(tb.Debits - tb.Credits, 2);
        checks.Add(new AccountingControlCheck(
            Math.Abs(tbDiff) < Tolerance ? "PASS" : "FAIL",
            "Trial Balance",
            tb.Debits,
            tb.Credits,
            tbDiff,
            Math.Abs(tbDiff) < Tolerance ? "Total debits equal total credits." : "Journal debits and credits are out of balance."));

        var bs = BalanceSheetTotals(asOf);
        // Prior earnings are all income and expense activity before the fiscal-year start. Current
        // earnings run from that start through asOf. Both are added on the equity side because
        // they are computed from P&L accounts rather than read from equity balances.
        decimal calculatedEarnings = bs.PriorEarnings + bs.CurrentEarnings;
        decimal liabPlusEquity = bs.Liabilities + bs.ExplicitEquity + calculatedEarnings;
        decimal bsDiff = Math.Round(bs.Assets - liabPlusEquity, 2);
        // A prior-earnings amount under one cent is treated as already closed to equity, so the
        // detail mentions only current-year earnings.
        string earningsDetail = Math.Abs(bs.PriorEarnings) < Tolerance
            ? $"Current Fiscal-Year Earnings {bs.CurrentEarnings:C2}."
            : $"Prior Period Earnings not yet closed to equity {bs.PriorEarnings:C2}; Current Fiscal-Year Earnings {bs.CurrentEarnings:C2}.";
        checks.Add(new AccountingControlCheck(
            Math.Abs(bsDiff) < Tolerance ? "PASS" : "FAIL",
            "Balance Sheet Equation",
            bs.Assets,
            liabPlusEquity,
            bsDiff,
            "Assets compared with Liabilities + Equity + calculated earnings. " + earningsDetail));

        var classification = AccountClassificationReview(asOf);
        checks.Add(new AccountingControlCheck(
            classification.Status,
            "GL Account Classification",
            null,
            null,
            null,
            classification.Detail));

        // GlBalance treats "Asset" as debit-normal, and this value is compared with open posted
        // invoices. For example, a GL balance of 5,250.00 against a 5,000.00 subledger gives a
        // difference of 250.00 and fails.
        decimal arGl = GlBalance("1100", "Asset", asOf);
        decimal arSubledger = ArOutstanding(asOf);
        decimal arDiff = Math.Round(arGl - arSubledger, 2);
        checks.Add(new AccountingControlCheck(
            Math.Abs(arDiff) < Tolerance ? "PASS" : "FAIL",
            "A/R Control — GL vs Invoice Subledger",
            arGl,
            arSubledger,
            arDiff,
            Math.Abs(arDiff) < Tolerance
                ? "1100 Accounts Receivable agrees with posted open invoices."
                : "A/R control account does not agree with the invoice subledger."));

        // Passing "Liability" makes GlBalance return credits minus debits, so a normal payable
        // balance comes out positive like the bill subledger total.
        decimal apGl = GlBalance("2010", "Liability", asOf);
        decimal apSubledger = ApOutstanding(asOf);
        decimal apDiff = Math.Round(apGl - apSubledger, 2);
        checks.Add(new AccountingControlCheck(
            Math.Abs(apDiff) < Tolerance ? "PASS" : "FAIL",
            "A/P Control — GL vs Vendor Bill Subledger",
            apGl,
            apSubledger,
            apDiff,
            Math.Abs(apDiff) < Tolerance
                ? "2010 Accounts Payable agrees with posted open vendor bills."
                : "A/P control account does not agree with the vendor-bill subledger."));

        var coverage = ReconciliationCoverage(asOf);
        checks.Add(new AccountingControlCheck(
            coverage.Pass ? "PASS" : "FAIL",
            "Bank / Credit Card Reconciliation Coverage",
            null,
            null,
            null,
            coverage.Detail));

        // This is informational only. It reports whether the calendar month containing asOf is
        // closed and never blocks a close.
        bool period = AccountingPeriodService.IsClosed(asOf);
        checks.Add(new AccountingControlCheck(
            "INFO",
            "Current Period Status",
            null,
            null,
            null,
            $"{asOf:MMMM yyyy} is {(period ? "CLOSED" : "OPEN")}."));

        var fy = YearEndCloseService.FiscalYearBounds(asOf);
        // Closure is checked using the fiscal year's end date, taken from the bounds computed for
        // asOf.
        bool fiscalYearClosed = YearEndCloseService.IsClosed(fy.End);
        checks.Add(new AccountingControlCheck(
            "INFO",
            "Fiscal Year Status",
            null,
            null,
            null,
            $"Fiscal year {fy.Start:MM/dd/yyyy} through {fy.End:MM/dd/yyyy} is {(fiscalYearClosed ? "CLOSED" : "OPEN")}."));

        // A missing PIN gives WARNING rather than FAIL, and this check is outside the critical
        // set, so it never blocks a month close.
        bool managementPinReady = ManagementPinService.IsConfigured;
        checks.Add(new AccountingControlCheck(
            managementPinReady ? "PASS" : "WARNING",
            "Management PIN",
            null,
            null,
            null,
            managementPinReady
                ? "Management PIN is configured."
                : "Management PIN is not configured; sensitive controls cannot be protected until one is set."));

        string? backup = BackupService.GetLatestBackupPath();
        if (string.IsNullOrWhiteSpace(backup))
        {
            checks.Add(new AccountingControlCheck(
                "WARNING",
                "Latest Backup",
                null,
                null,
                null,
                "No IxvoLor backup was found."));
        }
        else
        {
            var verification = BackupService.VerifyBackup(backup);
            // Age is measured from the file's local last-write time to the local clock.
            var age = DateTime.Now - File.GetLastWriteTime(backup);
            // Verification failure takes precedence over age. A valid backup up to 7 days old
            // passes, and one 7.5 days old is a WARNING.
            string status = !verification.IsValid
                ? "FAIL"
                : age.TotalDays <= 7 ? "PASS" : "WARNING";
            string detail = verification.IsValid
                ? $"{Path.GetFileName(backup)} • {File.GetLastWriteTime(backup):MM/dd/yyyy h:mm tt} • verified" + (age.TotalDays > 7 ? " • older than 7 days" : "")
                : "Latest backup failed verification: " + verification.Message;
            checks.Add(new AccountingControlCheck(status, "Latest Backup", null, null, null, detail));
        }

        // The null-coalesce covers a null scalar result, so the count falls back to zero.
        int auditEvents = Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM AuditEvents") ?? 0);
        int attachments = Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM Attachments") ?? 0);
        checks.Add(new AccountingControlCheck(
            "INFO",
            "Audit / Documents",
            null,
            null,
            null,
            $"{auditEvents:N0} audit events • {attachments:N0} linked document record{(attachments == 1 ? "" : "s")}."));

        return checks;
    }

    /// <summary>
    /// Runs every check again and keeps only the six ledger-integrity controls whose status is
    /// FAIL. WARNING and INFO results never block. failure is an empty string when the method
    /// returns true.
    /// </summary>
    public static bool CriticalControlsPass(DateTime monthEnd, out string failure)
    {
        var failing = Run(monthEnd)
            .Where(x => x.Control is "Trial Balance"
                or "Balance Sheet Equation"
                or "GL Account Classification"
                or "A/R Control — GL vs Invoice Subledger"
                or "A/P Control — GL vs Vendor Bill Subledger"
                or "Bank / Credit Card Reconciliation Coverage")
            .Where(x => x.Status == "FAIL")
            .ToList();
        // Each failing control becomes one bulleted line holding its title and detail, joined by
        // newlines for display in the close error.
        failure = failing.Count == 0 ? "" : string.Join(Environment.NewLine, failing.Select(x => "• " + x.Control + ": " + x.Detail));
        return failing.Count == 0;
    }

    // Month closes enforce sequence by default. Reopening is intentionally narrower:
    // management may reopen only the most recently closed month; older or fiscal-year
    // closes must be reversed in reverse chronological order.
    // This is deliberately separate from year-end close so reopening a month never mutates historical journals.
    public static MonthCloseResult CloseMonth(DateTime date, string notes = "")
    {
        // The permission check runs before the license check, so an unauthorized user gets the
        // permission error even on a read-only license.
        PermissionService.Demand(
            PermissionService.Code("Periods", "Post"),
            "close an accounting period");
        LicenseService.EnsureWriteAllowed("closing an accounting period");

        // Any date in a month is normalized to that month's end, so the lookups, the stored key
        // and the file names all use the same day.
        DateTime monthEnd = AccountingPeriodService.MonthEnd(date);
        if (AccountingPeriodService.IsClosed(monthEnd))
            throw new InvalidOperationException($"{monthEnd:MMMM yyyy} is already closed.");

        // A null result means no sequence requirement applies. Otherwise the month being closed
        // must exactly match the required month, so trying to skip ahead a month throws.
        var nextRequired = AccountingPeriodService.NextSequentialCloseMonth();
        if (nextRequired.HasValue && monthEnd != nextRequired.Value)
            throw new InvalidOperationException(
                $"Close periods sequentially. The next month to close is {nextRequired.Value:MMMM yyyy}.");

        // Controls are checked before any backup is made, so a failed close leaves no PreClose
        // backup behind.
        if (!CriticalControlsPass(monthEnd, out string failure))
            throw new InvalidOperationException("Month-end controls are not ready to close:\n\n" + failure);

        string actor = PeriodCloseIdentityService.ActorUsername("closing an accounting period");
        // The backup name carries the four-digit year and two-digit month of the period. It is
        // verified before anything else is written.
        string backupPath = BackupService.CreateBackup("PreClose_" + monthEnd.ToString("yyyyMM"));
        var verification = BackupService.VerifyBackup(backupPath);
        if (!verification.IsValid)
            throw new InvalidOperationException("The pre-close safety backup failed verification. Month-end close was stopped. " + verification.Message);

        // Run is called a second time for the report. The report file is written before the
        // database transaction starts, so it stays on disk even if the later insert fails.
        string reportPath = WriteControlReport(
            monthEnd, Run(monthEnd), "CLOSED", notes, backupPath, actor);

        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();

        // A month that was reopened earlier already has a row. The ON CONFLICT branch overwrites
        // that row and clears ReopenedAt and ReopenedBy, which marks the month closed again.
        using (var upsert = cn.CreateCommand())
        {
            upsert.Transaction = tx;
            upsert.CommandText =
                @"INSERT INTO ClosedPeriods(MonthEnd,ClosedAt,ClosedBy,ReopenedAt,ReopenedBy,Notes,BackupPath,ControlReportPath)
VALUES($m,$at,$by,NULL,NULL,$n,$b,$r)
ON CONFLICT(MonthEnd) DO UPDATE SET ClosedAt=excluded.ClosedAt,ClosedBy=excluded.ClosedBy,ReopenedAt=NULL,ReopenedBy=NULL,Notes=excluded.Notes,BackupPath=excluded.BackupPath,ControlReportPath=excluded.ControlReportPath";
            upsert.Parameters.AddWithValue("$m", monthEnd.ToString("yyyy-MM-dd"));
            upsert.Parameters.AddWithValue("$at", now);
            upsert.Parameters.AddWithValue("$by", actor);
            upsert.Parameters.AddWithValue("$n", notes ?? "");
            upsert.Parameters.AddWithValue("$b", backupPath);
            upsert.Parameters.AddWithValue("$r", reportPath);
            upsert.ExecuteNonQuery();
        }

        // Logging on the same connection and transaction makes the audit row commit or roll back
        // together with the period row.
        AuditService.Log(cn, tx, "CLOSE", "Accounting Period", monthEnd.ToString("yyyy-MM-dd"),
            "Month closed; backup " + backupPath + "; control report " + reportPath);

        // If the method exits before this point, disposing the transaction rolls back both the
        // upsert and the audit row.
        tx.Commit();
        return new MonthCloseResult(monthEnd, backupPath, reportPath);
    }

    /// <summary>
    /// Only the most recently closed month can be reopened, and the method returns that month-end.
    /// Reopening any earlier month requires calling this repeatedly, newest first.
    /// </summary>
    public static DateTime ReopenLatest(string notes = "")
    {
        PermissionService.Demand(
            PermissionService.Code("Periods", "VoidReverse"),
            "reopen a closed accounting period");
        LicenseService.EnsureWriteAllowed("reopening an accounting period");

        string actor = PeriodCloseIdentityService.ActorUsername("reopening an accounting period");
        DateTime? latest = AccountingPeriodService.LatestClosedMonthEnd();
        if (latest is null)
            throw new InvalidOperationException("There is no closed accounting period to reopen.");
        DateTime target = latest.Value;

        // Counts fiscal-year closures that are still in force and whose start-to-end range
        // contains the target month-end. SQLite date() normalizes both sides before the BETWEEN
        // comparison.
        int yearEndCount = Convert.ToInt32(Database.Scalar(
            @"SELECT COUNT(*) FROM YearEndClosures
WHERE ReopenedAt IS NULL AND date($m) BETWEEN date(FiscalYearStart) AND date(FiscalYearEnd)",
            ("$m", target.ToString("yyyy-MM-dd"))) ?? 0);
        if (yearEndCount > 0)
            throw new InvalidOperationException(
                "This month belongs to a closed fiscal year. Reopen the fiscal year first, then reopen months from newest to oldest as needed.");

        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();

        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Notes are appended, not replaced. For example, an existing note "Q1 close" becomes
            // "Q1 close | REOPEN: Reopened by management" when no notes are supplied. The
            // ReopenedAt IS NULL filter keeps a month that is already reopened from being stamped
            // twice.
            cmd.CommandText =
                @"UPDATE ClosedPeriods SET ReopenedAt=$at,ReopenedBy=$by,Notes=CASE WHEN trim(COALESCE(Notes,''))='' THEN $n ELSE Notes || ' | REOPEN: ' || $n END WHERE MonthEnd=$m AND ReopenedAt IS NULL";
            cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("$by", actor);
            cmd.Parameters.AddWithValue("$n", string.IsNullOrWhiteSpace(notes) ? "Reopened by management" : notes);
            cmd.Parameters.AddWithValue("$m", target.ToString("yyyy-MM-dd"));
            // Zero affected rows throws, and disposing the transaction then discards the change.
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("The latest closed period could not be reopened.");
        }

        // The audit entry receives the caller's raw notes, which may be empty, rather than the
        // default text stored in ClosedPeriods.
        AuditService.Log(cn, tx, "REOPEN", "Accounting Period", target.ToString("yyyy-MM-dd"), notes);
        tx.Commit();
        return target;
    }

    /// <summary>
    /// Lists every ClosedPeriods row, newest month first. Status is "Reopened" whenever ReopenedAt
    /// holds a non-blank value.
    /// </summary>
    public static IReadOnlyList<(DateTime MonthEnd, string Status, string ClosedAt, string ClosedBy, string ReopenedAt, string ReopenedBy, string ReportPath)> PeriodHistory()
    {
        var rows = new List<(DateTime, string, string, string, string, string, string)>();
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            @"SELECT MonthEnd,COALESCE(ClosedAt,''),COALESCE(ClosedBy,''),COALESCE(ReopenedAt,''),COALESCE(ReopenedBy,''),COALESCE(ControlReportPath,'') FROM ClosedPeriods ORDER BY date(MonthEnd) DESC";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A MonthEnd value that cannot be parsed leaves d at DateTime.MinValue instead of
            // throwing.
            DateTime.TryParse(reader.GetString(0), out var d);
            string reopened = reader.GetString(3);
            rows.Add((d, string.IsNullOrWhiteSpace(reopened) ? "Closed" : "Reopened", reader.GetString(1), reader.GetString(2), reopened, reader.GetString(4), reader.GetString(5)));
        }
        return rows;
    }

    /// <summary>
    /// Passes only when every active financial account has a completed reconciliation whose
    /// statement end is on or after asOf. CloseMonth reaches it through Run.
    /// </summary>
    public static (bool Pass, string Detail) ReconciliationCoverage(DateTime asOf)
    {
        var missing = new List<string>();
        int activeCount = 0;
        using var cn = Database.Open();
        using (var active = cn.CreateCommand())
        {
            // An empty DisplayName falls back to the GL account name. An account is included only
            // when both the financial-account row and the GL account are active.
            active.CommandText =
                @"SELECT f.GL,COALESCE(NULLIF(f.DisplayName,''),a.Name) FROM FinancialAccounts f JOIN Accounts a ON a.Number=f.GL WHERE f.Active=1 AND a.Active=1 ORDER BY f.GL";
            // The account list is read fully before any per-account query runs, so the reader is
            // closed before new commands execute on the same connection.
            var accounts = new List<(string GL, string Name)>();
            using (var r = active.ExecuteReader())
            {
                while (r.Read()) accounts.Add((r.GetString(0), r.GetString(1)));
            }
            foreach (var account in accounts)
            {
                activeCount++;
                using var q = cn.CreateCommand();
                q.CommandText = "SELECT MAX(StatementEnd) FROM Reconciliations WHERE AccountGL=$g AND CompletedAt IS NOT NULL";
                q.Parameters.AddWithValue("$g", account.GL);
                string? raw = q.ExecuteScalar()?.ToString();
                // An account fails when it has no completed reconciliation or its latest statement
                // end is before asOf. For example, reconciling through the 15th fails a month-end
                // as-of, and the message shows "reconciled through" that date.
                if (!DateTime.TryParse(raw, out var end) || end.Date < asOf.Date)
                    missing.Add($"{account.Name} ({account.GL}) — {(DateTime.TryParse(raw, out _) ? "reconciled through " + end.ToString("MM/dd/yyyy") : "never reconciled")}");
            }
        }

        // Having no active accounts is a failure, so a month cannot close until at least one bank
        // or card account is set up.
        if (activeCount == 0)
            return (false, "No active bank or credit-card accounts are configured.");
        if (missing.Count > 0)
            return (false, $"{missing.Count:N0} of {activeCount:N0} active account{(activeCount == 1 ? "" : "s")} need reconciliation through {asOf:MM/dd/yyyy}: " + string.Join("; ", missing));
        return (true, $"All {activeCount:N0} active bank/credit-card account{(activeCount == 1 ? " is" : "s are")} reconciled through {asOf:MM/dd/yyyy}.");
    }

    /// <summary>
    /// Writes one report per period-end date into the reports directory. Closing the same month
    /// again overwrites the file.
    /// </summary>
    private static string WriteControlReport(DateTime asOf, IReadOnlyList<AccountingControlCheck> checks, string status, string notes, string backup, string actor)
    {
        AppPaths.EnsureDirectories();
        string path = Path.Combine(AppPaths.ReportsDirectory, $"Accounting_Control_{asOf:yyyy-MM-dd}.txt");
        var sb = new StringBuilder();
        sb.AppendLine("IXVOLOR ACCOUNTING CONTROL REPORT");
        sb.AppendLine(new string('=', 42));
        sb.AppendLine("Company: " + SettingsService.Get("Company", ""));
        sb.AppendLine("Period End: " + asOf.ToString("MM/dd/yyyy"));
        sb.AppendLine("Status: " + status);
        sb.AppendLine("Generated: " + DateTime.Now.ToString("MM/dd/yyyy h:mm tt"));
        sb.AppendLine("Closed By: " + actor);
        sb.AppendLine("Backup: " + backup);
        if (!string.IsNullOrWhiteSpace(notes)) sb.AppendLine("Notes: " + notes);
        sb.AppendLine();
        foreach (var c in checks)
        {
            sb.AppendLine($"[{c.Status}] {c.Control}");
            // The book, expected and difference line is printed only for checks that carry at
            // least one numeric value.
            if (c.BookValue.HasValue || c.ExpectedValue.HasValue || c.Difference.HasValue)
                sb.AppendLine($"    Book: {c.BookDisplay}    Expected: {c.ExpectedDisplay}    Difference: {c.DifferenceDisplay}");
            // The checks were computed before the ClosedPeriods row exists, so the period-status
            // detail would still read OPEN. It is replaced with the closed wording.
            string detail = status == "CLOSED" && c.Control == "Current Period Status"
                ? $"{asOf:MMMM yyyy} was closed by this control run."
                : c.Detail;
            sb.AppendLine("    " + detail);
            sb.AppendLine();
        }
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>
    /// Entries with both Posted and Reversed status are included, so an original entry and its
    /// reversing entry both count. Amounts are stored in minor units and divided by 100.
    /// </summary>
    private static (decimal Debits, decimal Credits) TrialBalanceTotals(DateTime asOf)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            @"SELECT COALESCE(SUM(jl.DebitMinor),0)/100.0,COALESCE(SUM(jl.CreditMinor),0)/100.0 FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId WHERE je.Status IN ('Posted','Reversed') AND date(je.Date)<=date($d)";
        cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
        using var reader = cmd.ExecuteReader();
        // An aggregate with no GROUP BY always returns exactly one row, and COALESCE turns an
        // empty ledger into zeros.
        reader.Read();
        return (D(reader.GetValue(0)), D(reader.GetValue(1)));
    }

    /// <summary>
    /// The LEFT JOINs keep every balance-sheet account, even one with no activity. The entry status
    /// and date filters sit in the join to JournalEntries, so lines from excluded entries get a
    /// null je.Id and are zeroed by the CASE instead of being dropped.
    /// </summary>
    private static (decimal Assets, decimal Liabilities, decimal ExplicitEquity, decimal PriorEarnings, decimal CurrentEarnings) BalanceSheetTotals(DateTime asOf)
    {
        decimal assets = 0, liabilities = 0, explicitEquity = 0;
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            @"SELECT a.Number,a.Type,COALESCE(SUM(CASE WHEN je.Id IS NOT NULL THEN jl.DebitMinor ELSE 0 END),0)/100.0,COALESCE(SUM(CASE WHEN je.Id IS NOT NULL THEN jl.CreditMinor ELSE 0 END),0)/100.0
FROM Accounts a LEFT JOIN JournalLines jl ON jl.GL=a.Number LEFT JOIN JournalEntries je ON je.Id=jl.EntryId AND je.Status IN ('Posted','Reversed') AND date(je.Date)<=date($d)
WHERE a.Type IN ('Asset','Liability','Equity') GROUP BY a.Number,a.Type";
        cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string number = reader.GetString(0);
            string type = reader.GetString(1);
            decimal debit = D(reader.GetValue(2));
            decimal credit = D(reader.GetValue(3));
            // The sign convention for each account Type comes from
            // AccountClassificationService.SignedAmount.
            decimal signed = AccountClassificationService.SignedAmount(type, debit, credit);
            if (type == "Asset") assets += signed;
            else if (type == "Liability") liabilities += signed;
            else if (type == "Equity" && number != "3200") explicitEquity += signed;
        }

        // Prior earnings run through the day before the fiscal-year start. Current earnings run
        // from that start through asOf, both ends included.
        DateTime fyStart = FiscalYearStart(asOf);
        decimal prior = ProfitLossThrough(fyStart.AddDays(-1));
        decimal current = ProfitLoss(fyStart, asOf);
        return (assets, liabilities, explicitEquity, prior, current);
    }

    /// <summary>
    /// Any type other than "Asset" is treated as credit-normal and returns credits minus debits.
    /// </summary>
    private static decimal GlBalance(string gl, string type, DateTime asOf)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(SUM(jl.DebitMinor),0)/100.0,COALESCE(SUM(jl.CreditMinor),0)/100.0 FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId WHERE jl.GL=$g AND je.Status IN ('Posted','Reversed') AND date(je.Date)<=date($d)";
        cmd.Parameters.AddWithValue("$g", gl);
        cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
        using var reader = cmd.ExecuteReader();
        reader.Read();
        decimal debit = D(reader.GetValue(0)), credit = D(reader.GetValue(1));
        return type == "Asset" ? debit - credit : credit - debit;
    }

    /// <summary>
    /// Sums each posted, non-void invoice's amount less the customer payments applied to it that
    /// are dated on or before asOf. A null DocumentType counts as an invoice. The zero floor
    /// applies to the grand total, so an overpaid invoice still offsets the others.
    /// </summary>
    private static decimal ArOutstanding(DateTime asOf)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            @"SELECT COALESCE(SUM(i.AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa JOIN CustomerPayments p ON p.Id=pa.PaymentId WHERE pa.InvoiceId=i.Id AND date(p.Date)<=date($d)),0)),0)/100.0 FROM Invoices i WHERE COALESCE(i.DocumentType,'Invoice')='Invoice' AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'')<>'Void' AND date(i.Date)<=date($d)";
        cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
        return Math.Max(0, D(cmd.ExecuteScalar()));
    }

    private static decimal ApOutstanding(DateTime asOf)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();

        // Both columns must use exact minor units for the minor-unit query to run. The legacy
        // query reads the Amount columns and does not divide by 100.
        bool billAmountMoved = ApMoneyCompatibility.UsesExactMinorUnits(cn, "VendorBills", "AmountMinor");
        bool applicationAmountMoved = ApMoneyCompatibility.UsesExactMinorUnits(cn, "VendorPaymentApplications", "AmountMinor");

        // Use the historical fallback columns together. A database must not mix
        // moved and legacy money columns in the same outstanding-balance query.
        cmd.CommandText = billAmountMoved && applicationAmountMoved
            ? @"SELECT COALESCE(SUM(b.AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM VendorPaymentApplications pa JOIN VendorPayments p ON p.Id=pa.PaymentId WHERE pa.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted' AND date(p.Date)<=date($d)),0)),0)/100.0 FROM VendorBills b WHERE COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Voided','Corrected') AND date(b.Date)<=date($d)"
            : @"SELECT COALESCE(SUM(b.Amount-COALESCE((SELECT SUM(pa.Amount) FROM VendorPaymentApplications pa JOIN VendorPayments p ON p.Id=pa.PaymentId WHERE pa.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted' AND date(p.Date)<=date($d)),0)),0) FROM VendorBills b WHERE COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Voided','Corrected') AND date(b.Date)<=date($d)";

        // Only payments marked Posted, or with no status, reduce a bill. Voided and Corrected
        // bills are excluded entirely.
        cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
        return Math.Max(0, D(cmd.ExecuteScalar()));
    }
    /// <summary>
    /// Credits minus debits over every income and expense type, so a positive result is profit. For
    /// example, 10,000.00 of revenue credits and 7,000.00 of expense debits give 3,000.00.
    /// </summary>
    private static decimal ProfitLoss(DateTime from, DateTime to)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(SUM(jl.CreditMinor-jl.DebitMinor),0)/100.0 FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId JOIN Accounts a ON a.Number=jl.GL WHERE je.Status IN ('Posted','Reversed') AND date(je.Date) BETWEEN date($f) AND date($t) AND a.Type IN ('Revenue','Other Income','COGS','Expense','Other Expense')";
        cmd.Parameters.AddWithValue("$f", from.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$t", to.ToString("yyyy-MM-dd"));
        return D(cmd.ExecuteScalar());
    }

    /// <summary>
    /// This is the same calculation as ProfitLoss but with no lower date bound, covering all
    /// history up to the given day.
    /// </summary>
    private static decimal ProfitLossThrough(DateTime to)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(SUM(jl.CreditMinor-jl.DebitMinor),0)/100.0 FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId JOIN Accounts a ON a.Number=jl.GL WHERE je.Status IN ('Posted','Reversed') AND date(je.Date)<=date($t) AND a.Type IN ('Revenue','Other Income','COGS','Expense','Other Expense')";
        cmd.Parameters.AddWithValue("$t", to.ToString("yyyy-MM-dd"));
        return D(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Only accounts whose posted activity exceeds half a cent are checked. The failure text lists
    /// the first five bad accounts and counts the rest; for example, eight bad accounts give five
    /// names plus "plus 3 more".
    /// </summary>
    private static (string Status, string Detail) AccountClassificationReview(DateTime asOf)
    {
        var bad = new List<string>();
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT a.Number,a.Name,a.Type,COALESCE(SUM(ABS(jl.DebitMinor)+ABS(jl.CreditMinor)),0)/100.0
FROM Accounts a JOIN JournalLines jl ON jl.GL=a.Number JOIN JournalEntries je ON je.Id=jl.EntryId
WHERE je.Status IN ('Posted','Reversed') AND date(je.Date)<=date($d)
GROUP BY a.Number,a.Name,a.Type HAVING COALESCE(SUM(ABS(jl.DebitMinor)+ABS(jl.CreditMinor)),0)/100.0>0.004 ORDER BY a.Number";
        cmd.Parameters.AddWithValue("$d", asOf.ToString("yyyy-MM-dd"));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string type = reader.GetString(2);
            if (!AccountClassificationService.IsProfitAndLoss(type) && !AccountClassificationService.IsBalanceSheet(type))
                bad.Add($"{reader.GetString(0)} — {reader.GetString(1)}: '{type}'");
        }
        return bad.Count == 0
            ? ("PASS", "All posted GL accounts use supported account Type classifications. Account numbers are not used to determine financial-statement class.")
            : ("FAIL", "Posted activity uses unsupported account Type values: " + string.Join("; ", bad.Take(5)) + (bad.Count > 5 ? $"; plus {bad.Count - 5} more" : ""));
    }

    /// <summary>
    /// A missing or out-of-range setting falls back to January. With a start month of 7, a March
    /// date gives July 1 of the previous year, and an August date gives July 1 of the same year.
    /// </summary>
    private static DateTime FiscalYearStart(DateTime date)
    {
        if (!int.TryParse(SettingsService.Get("FiscalYearStartMonth", "1"), out int startMonth) || startMonth < 1 || startMonth > 12) startMonth = 1;
        return new DateTime(date.Month >= startMonth ? date.Year : date.Year - 1, startMonth, 1);
    }
    /// <summary>
    /// Null and DBNull both become zero. The SQLite REAL result is converted with the invariant
    /// culture, so the decimal separator does not depend on the machine's locale.
    /// </summary>
    private static decimal D(object? value) => value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
}
