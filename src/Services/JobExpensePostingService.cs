/*
 * Posts job expenses as a source row plus a balanced two-line journal entry, and later corrects or
 * voids them while keeping the posted rows. Post, Correct and Void each check permission and write
 * license first, then do all database work inside one transaction: open-period checks, a
 * reconciliation check and reversal of the original journal through JournalCorrectionService, new
 * rows through InsertExpenseAndJournal, a status change through MarkCorrected, and an audit entry
 * just before commit. An exception before Commit leaves the transaction uncommitted, so disposing
 * it rolls everything back. The original must still be in Posted status, so each expense can be
 * corrected or voided only once.
 */
using System;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using static IxvoLor.App.Services.RemainingMoneyCompatibility;

namespace IxvoLor.App.Services;

/// <summary>
/// Returned by Correct and Void; both replacement ids are null for a void.
/// </summary>
public sealed record JobExpenseCorrectionResult(
    string OriginalExpenseId,
    string ReversalEntryId,
    string? ReplacementExpenseId,
    string? ReplacementEntryId);

/// <summary>Creates the source Job Expense and its balanced journal entry atomically.</summary>
public static class JobExpensePostingService
{
    /// <summary>
    /// Values read from the original row, used to check the job, the accounting period and the
    /// journal link.
    /// </summary>
    private sealed record OriginalExpense(
        string JobNo,
        DateTime Date,
        string JournalEntryId,
        double Amount,
        string ExpenseType);

    /// <summary>
    /// Returns the new expense id, not the journal entry id; permission, license and data checks
    /// all run before a connection is opened.
    /// </summary>
    public static string Post(JobExpensePostingData data)
    {
        PermissionService.Demand(
            PermissionService.Code("Jobs", "Post"),
            "post a job expense");
        LicenseService.EnsureWriteAllowed("posting a job expense");
        ValidateData(data);

        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();
        // The period is checked within the same transaction as the inserts it guards.
        AccountingPeriodService.EnsureOpen(cn, tx, data.Date, "posting this job expense");
        var result = InsertExpenseAndJournal(cn, tx, data);
        AuditService.Log(cn, tx, "POST", "Job Expense", result.ExpenseId,
            $"{data.JobNo} {data.ExpenseType} {data.Amount:C2}; cost line {data.CostLineId}; " +
            $"JE {result.JournalEntryId}");
        tx.Commit();
        return result.ExpenseId;
    }

    /// <summary>
    /// Corrects posted Job Expense history without editing or deleting it. The original expense
    /// and journal entry are preserved, the original journal is reversed by its exact posted
    /// lines, the correcting expense/journal pair is posted, and the original source record is
    /// marked as corrected by that explicit replacement in the same transaction.
    /// </summary>
    public static JobExpenseCorrectionResult Correct(
        string originalExpenseId,
        JobExpensePostingData replacement,
        string reason)
    {
        PermissionService.Demand(
            PermissionService.Code("Jobs", "Adjust"),
            "correct a posted job expense");
        LicenseService.EnsureWriteAllowed("correcting a posted job expense");
        ValidateData(replacement);
        // The trimmed reason replaces the argument, so the stored and audited text carries no
        // surrounding spaces.
        reason = RequireReason(reason, "job expense correction");

        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();
        // Throws unless the row exists, is still Posted, has a parseable date and has a linked
        // journal entry.
        var original = ReadOriginal(cn, tx, originalExpenseId);
        // The job number must match case-insensitively; the date, type, amount and accounts may
        // change.
        if (!string.Equals(original.JobNo, replacement.JobNo, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "A Job Expense correction cannot move posted history to a different Job.");

        // Both periods must be open, because the reversal is dated on the original date and the
        // replacement on its own date.
        AccountingPeriodService.EnsureOpen(
            cn, tx, original.Date, "correcting the original job expense");
        AccountingPeriodService.EnsureOpen(
            cn, tx, replacement.Date, "posting the corrected job expense");
        // Reconciled journals are refused here, before any reversal is written.
        EnsureNotReconciled(cn, tx, original.JournalEntryId);

        // Correct and Void pass the same source labels and differ only in the memo text of the
        // reversal entry.
        var reversal = JournalCorrectionService.ReversePostedEntry(
            cn, tx, original.JournalEntryId,
            original.Date,
            "Job Expense", "Job Expense Correction", originalExpenseId,
            "JOB EXPENSE CORRECTION REVERSAL");
        // Passing the original id stores a back-link on the replacement row in OriginalExpenseId.
        var replacementResult = InsertExpenseAndJournal(
            cn, tx, replacement, originalExpenseId);
        // Runs after the reversal and replacement exist, because it records both ids on the
        // original row.
        MarkCorrected(cn, tx, originalExpenseId, "Corrected", reversal.ReversalEntryId,
            reason, replacementResult.ExpenseId);

        AuditService.Log(cn, tx, "CORRECT", "Job Expense", originalExpenseId,
            $"Reason: {reason}; reversal {reversal.ReversalEntryId}; " +
            $"replacement expense {replacementResult.ExpenseId}; " +
            $"replacement JE {replacementResult.JournalEntryId}; " +
            $"{replacement.JobNo} {replacement.ExpenseType} {replacement.Amount:C2}");
        tx.Commit();
        return new JobExpenseCorrectionResult(
            originalExpenseId, reversal.ReversalEntryId,
            replacementResult.ExpenseId, replacementResult.JournalEntryId);
    }

    /// <summary>
    /// Voids a posted Job Expense by reversing its accounting effect and recording a distinct
    /// Void status, with no replacement expense. The source row is retained for audit history.
    /// </summary>
    public static JobExpenseCorrectionResult Void(string originalExpenseId, string reason)
    {
        PermissionService.Demand(
            PermissionService.Code("Jobs", "VoidReverse"),
            "void a posted job expense");
        LicenseService.EnsureWriteAllowed("voiding a posted job expense");
        reason = RequireReason(reason, "job expense void");

        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();
        // No ValidateData here because no new expense is posted; only the original date's period
        // is checked.
        var original = ReadOriginal(cn, tx, originalExpenseId);
        AccountingPeriodService.EnsureOpen(
            cn, tx, original.Date, "voiding the original job expense");
        EnsureNotReconciled(cn, tx, original.JournalEntryId);
        var reversal = JournalCorrectionService.ReversePostedEntry(
            cn, tx, original.JournalEntryId,
            original.Date,
            "Job Expense", "Job Expense Correction", originalExpenseId,
            "JOB EXPENSE VOID REVERSAL");
        MarkCorrected(cn, tx, originalExpenseId, "Voided", reversal.ReversalEntryId,
            reason, null);
        AuditService.Log(cn, tx, "VOID", "Job Expense", originalExpenseId,
            $"Reason: {reason}; reversal {reversal.ReversalEntryId}; original expense preserved as Voided");
        tx.Commit();
        return new JobExpenseCorrectionResult(
            originalExpenseId, reversal.ReversalEntryId, null, null);
    }

    /// <summary>
    /// Creates the journal entry, its two lines and the expense row, with new GUIDs for the expense
    /// and the journal; the journal's SourceId points back to the expense id. The amount is
    /// converted to minor units and back, so one value is written to both journal lines and to the
    /// expense row.
    /// </summary>
    private static (string ExpenseId, string JournalEntryId) InsertExpenseAndJournal(
        SqliteConnection cn,
        SqliteTransaction tx,
        JobExpensePostingData data,
        string? originalExpenseId = null)
    {
        var id = Guid.NewGuid().ToString();
        var je = Guid.NewGuid().ToString();
        var sourceId = id;
        // Local time with milliseconds, shared by the journal's CreatedAt, PostedAt and UpdatedAt
        // and the expense's CreatedAt.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var minor = MoneyMath.ToMinor(data.Amount);
        var amount = Convert.ToDouble(MoneyMath.FromMinor(minor));

        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            // The entry starts as Posted with a NULL ReversalOfEntryId and an empty
            // ReversalEntryId; the memo falls back to the expense type when the description is
            // blank.
            c.CommandText = """
                INSERT INTO JournalEntries(
                    Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,
                    Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)
                VALUES($id,$dt,$ref,$pay,$memo,$cust,$job,'Job Expense',$source,$now,
                       'Posted',$now,$now,NULL,'')
                """;
            c.Parameters.AddWithValue("$id", je);
            c.Parameters.AddWithValue("$dt", data.Date.ToString("yyyy-MM-dd"));
            c.Parameters.AddWithValue("$ref", data.JobNo);
            c.Parameters.AddWithValue("$pay", data.PaidTo);
            c.Parameters.AddWithValue("$memo",
                string.IsNullOrWhiteSpace(data.Description) ? data.ExpenseType : data.Description);
            c.Parameters.AddWithValue("$cust", data.Customer);
            c.Parameters.AddWithValue("$job", data.JobNo);
            c.Parameters.AddWithValue("$source", sourceId);
            c.Parameters.AddWithValue("$now", now);
            if (c.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("IxvoLor could not post the Job Expense journal entry.");
        }

        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = """
                INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit)
                VALUES($id,1,$dr,$amt,0),($id,2,$cr,0,$amt)
                """;
            c.Parameters.AddWithValue("$id", je);
            c.Parameters.AddWithValue("$dr", data.ExpenseGl);
            c.Parameters.AddWithValue("$cr", data.PaidWithGl);
            c.Parameters.AddWithValue("$amt", amount);
            if (c.ExecuteNonQuery() != 2)
                throw new InvalidOperationException("IxvoLor could not post both Job Expense journal lines.");
        }

        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            // When the AmountMinor column exists, the integer minor amount is stored beside the
            // decimal amount.
            var exact = UsesExactMinorUnits(cn, "JobExpenses", "AmountMinor", tx);
            c.CommandText = exact
                ? """
          INSERT INTO JobExpenses(
              Id,JobNo,Customer,Date,ExpenseType,Amount,AmountMinor,PaidTo,PaidWithGL,
              ExpenseGL,Description,JournalEntryId,CreatedAt,CostLineId,PayeeContactId,
              Status,OriginalExpenseId)
          VALUES($id,$job,$cust,$dt,$type,$amt,$amtMinor,$to,$paid,$gl,$desc,$je,$now,
                 $cost,$contact,'Posted',$original)
          """
                : """
          INSERT INTO JobExpenses(
              Id,JobNo,Customer,Date,ExpenseType,Amount,PaidTo,PaidWithGL,ExpenseGL,
              Description,JournalEntryId,CreatedAt,CostLineId,PayeeContactId,Status,
              OriginalExpenseId)
          VALUES($id,$job,$cust,$dt,$type,$amt,$to,$paid,$gl,$desc,$je,$now,$cost,
                 $contact,'Posted',$original)
          """;
            c.Parameters.AddWithValue("$id", id);
            c.Parameters.AddWithValue("$job", data.JobNo);
            c.Parameters.AddWithValue("$cust", data.Customer);
            c.Parameters.AddWithValue("$dt", data.Date.ToString("yyyy-MM-dd"));
            c.Parameters.AddWithValue("$type", data.ExpenseType);
            c.Parameters.AddWithValue("$amt", amount);
            if (exact) c.Parameters.AddWithValue("$amtMinor", minor);
            c.Parameters.AddWithValue("$to", data.PaidTo);
            c.Parameters.AddWithValue("$paid", data.PaidWithGl);
            c.Parameters.AddWithValue("$gl", data.ExpenseGl);
            c.Parameters.AddWithValue("$desc", data.Description);
            c.Parameters.AddWithValue("$je", je);
            c.Parameters.AddWithValue("$now", now);
            c.Parameters.AddWithValue("$cost", data.CostLineId);
            c.Parameters.AddWithValue("$contact", data.PayeeContactId);
            // Ordinary posts store an empty string here rather than NULL.
            c.Parameters.AddWithValue("$original", originalExpenseId ?? "");
            if (c.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("IxvoLor could not save the Job Expense source record.");
        }
        return (id, je);
    }

    /// <summary>
    /// Reads the original within the caller's transaction; a NULL status counts as Posted, and the
    /// amount comes from AmountMinor/100.0 when that column exists.
    /// </summary>
    private static OriginalExpense ReadOriginal(
        SqliteConnection cn,
        SqliteTransaction tx,
        string expenseId)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        var exact = UsesExactMinorUnits(cn, "JobExpenses", "AmountMinor", tx);
        cmd.CommandText = $"""
            SELECT JobNo,Date,COALESCE(JournalEntryId,''),COALESCE(Status,'Posted'),
                   {(exact ? "AmountMinor/100.0" : "Amount")},ExpenseType
            FROM JobExpenses WHERE Id=$id
            """;
        cmd.Parameters.AddWithValue("$id", expenseId);
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            throw new InvalidOperationException("The selected Job Expense could not be found.");
        // Any status other than Posted, such as Corrected or Voided, blocks a second correction.
        if (!string.Equals(r.GetString(3), "Posted", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This Job Expense has already been corrected or voided.");
        // The date is parsed with the current culture and its time part is dropped.
        if (!DateTime.TryParse(r.GetString(1), out var date))
            throw new InvalidOperationException("The original Job Expense has an invalid accounting date.");
        var journalEntryId = r.GetString(2);
        // An empty link means there is no journal to reverse, so the caller must post a manual
        // correcting entry.
        if (string.IsNullOrWhiteSpace(journalEntryId))
            throw new InvalidOperationException(
                "This legacy Job Expense has no linked posted journal entry and cannot be automatically corrected. Enter a separate correcting journal entry instead.");
        return new OriginalExpense(
            r.GetString(0), date.Date, journalEntryId, r.GetDouble(4), r.GetString(5));
    }

    private static void EnsureNotReconciled(
        SqliteConnection cn, SqliteTransaction tx, string journalEntryId)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // A single reconciliation item referencing the journal entry is enough to block the
        // change.
        cmd.CommandText = "SELECT COUNT(*) FROM ReconciliationItems WHERE EntryId=$id";
        cmd.Parameters.AddWithValue("$id", journalEntryId);
        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0)
            throw new InvalidOperationException(
                "This Job Expense has already been reconciled. Enter a new correcting transaction " +
                "instead of changing reconciled history.");
    }

    private static void MarkCorrected(
        SqliteConnection cn,
        SqliteTransaction tx,
        string expenseId,
        string status,
        string reversalEntryId,
        string reason,
        string? replacementExpenseId)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // The WHERE clause repeats the Posted check; if another transaction changed the row since
        // ReadOriginal, no row is updated and the exception aborts the whole transaction.
        cmd.CommandText = """
            UPDATE JobExpenses SET Status=$status,CorrectionEntryId=$rev,CorrectedAt=$at,CorrectedBy=$by,
            CorrectionReason=$reason,CorrectionType=$type,ReplacementExpenseId=$replacement
            WHERE Id=$id AND COALESCE(Status,'Posted')='Posted'
            """;
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$rev", reversalEntryId);
        cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // Falls back to the operating-system user name when there is no current session.
        cmd.Parameters.AddWithValue("$by", SessionService.Current?.Username ?? Environment.UserName);
        cmd.Parameters.AddWithValue("$reason", reason);
        // CorrectionType follows status: Voided gives Void, anything else gives Correction.
        cmd.Parameters.AddWithValue("$type", status == "Voided" ? "Void" : "Correction");
        cmd.Parameters.AddWithValue("$replacement", replacementExpenseId ?? "");
        cmd.Parameters.AddWithValue("$id", expenseId);
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                "The Job Expense changed while its correction was being posted. Nothing was committed.");
    }

    /// <summary>
    /// Trims and requires at least three characters: "ok" is rejected, "n/a" passes.
    /// </summary>
    private static string RequireReason(string reason, string action)
    {
        reason = (reason ?? "").Trim();
        if (reason.Length < 3)
            throw new InvalidOperationException($"Enter a short reason for the {action}.");
        return reason;
    }

    private static void ValidateData(JobExpensePostingData data)
    {
        if (string.IsNullOrWhiteSpace(data.JobNo))
            throw new InvalidOperationException("Job # is required.");
        if (data.Amount <= 0)
            throw new InvalidOperationException("Enter a valid expense amount.");
        if (string.IsNullOrWhiteSpace(data.ExpenseGl) || string.IsNullOrWhiteSpace(data.PaidWithGl))
            throw new InvalidOperationException("Select the expense GL and Paid With account.");
        // The accounts are compared trimmed and case-insensitively, so "6100 " and "6100" count as
        // the same and are rejected.
        if (string.Equals(data.ExpenseGl.Trim(), data.PaidWithGl.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The expense GL and Paid With account cannot be the same.");
    }
}
