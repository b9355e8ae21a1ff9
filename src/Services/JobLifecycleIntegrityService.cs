/*
 * Guards the Jobs table against renaming a saved Job number and against deleting a Job that still
 * has linked records, running every query on the caller's connection and transaction so the checks
 * and the delete happen inside one transaction. EnsureJobNumberImmutable compares a proposed
 * number with the stored one and returns the stored status. DeleteUnusedJob reads the stored
 * number, customer and status, refuses any Job that is not Open, then calls FindDeleteBlockers,
 * which counts matches in each related table through Count and keeps only nonzero totals through
 * Add. Only when that list is empty does it delete the row and write an audit entry.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace IxvoLor.App.Services;

/// <summary>
/// Persistence-layer rules for the construction Job lifecycle.
///
/// The UI already blocks ordinary edits, but these checks also protect import/restore
/// and other non-UI callers. A Job number is an accounting/contract identifier: once it
/// has been saved, changing it can matter even if no posted transaction has been locked.
/// An unused open Job, however, is allowed to be cleaned up entirely; hard deletion is
/// permitted only after scans are complete and every linked business record is empty.
/// </summary>
public static class JobLifecycleIntegrityService
{
    /// <summary>
    /// Returns the stored status, with null read as Open, only when the proposed number equals the
    /// stored one after both are trimmed and case is ignored; for example, stored "J-100" and
    /// proposed " j-100 " pass, while "J-101" throws.
    /// </summary>
    public static string EnsureJobNumberImmutable(
        SqliteConnection c,
        SqliteTransaction tx,
        string? jobId,
        string? proposedJobNo)
    {
        var targetId = (jobId ?? "").Trim();
        var proposed = (proposedJobNo ?? "").Trim();
        // A blank id is rejected before any query, because there is no stored number to compare
        // against.
        if (string.IsNullOrWhiteSpace(targetId))
            throw new System.InvalidOperationException("Select a saved Job before validating its Job #.");

        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT JobNo,COALESCE(Status,'Open') FROM Jobs WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", targetId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            throw new System.InvalidOperationException("The selected Job could not be found.");

        var existing = reader.GetString(0).Trim();
        var status = reader.GetString(1).Trim();
        // A second row for one Id makes the stored number ambiguous, so validation stops rather
        // than comparing against the first row only.
        if (reader.Read())
            throw new System.InvalidOperationException("The selected Job record is not unique.");
        if (!string.Equals(existing, proposed, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException(
                $"Job # {existing} is locked after the first save and cannot be renamed. Create a new Job if a different Job # is required.");
        }
        return status;
    }

    /// <summary>
    /// Builds one blocker for each related area whose count is above zero, so an empty list means
    /// no counted table references the Job number; attachments are checked only when an id is
    /// given.
    /// </summary>
    public static IReadOnlyList<JobDeleteBlocker> FindDeleteBlockers(
        SqliteConnection c,
        SqliteTransaction tx,
        string? jobNo,
        string? jobId)
    {
        var normalized = (jobNo ?? "").Trim();
        var id = (jobId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            throw new System.InvalidOperationException("The Job number is missing.");

        var blockers = new List<JobDeleteBlocker>();
        // Each count compares the trimmed column with the trimmed number case-insensitively, so a
        // row storing " j-100" still blocks Job "J-100".
        Add(blockers, "Job Expenses", Count(c, tx, "JobExpenses", "JobNo", normalized));
        Add(blockers, "Scheduler", Count(c, tx, "ScheduleEntries", "JobNo", normalized));
        Add(blockers, "Invoices / Quotes", Count(c, tx, "Invoices", "Job", normalized));
        Add(blockers, "Vendor Bills", Count(c, tx, "VendorBills", "Job", normalized));
        Add(blockers, "General Ledger entries", Count(c, tx, "JournalEntries", "Job", normalized));
        Add(blockers, "Construction Estimates", Count(c, tx, "Estimates", "JobNo", normalized));
        Add(blockers, "Project Cost / SOV lines", Count(c, tx, "JobCostLines", "JobNo", normalized));
        Add(blockers, "Change Orders", Count(c, tx, "ChangeOrders", "JobNo", normalized));
        Add(blockers, "Recurring Journal templates", Count(c, tx, "RecurringJournalTemplates", "Job", normalized));

        if (!string.IsNullOrWhiteSpace(id))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // Attachments may point at the Job by its Id or by its number; NOCASE applies only to
            // the number comparison, and EntityType is trimmed and lowercased so "Job " and "JOBS"
            // both qualify.
            cmd.CommandText = @"SELECT COUNT(*) FROM Attachments
WHERE lower(trim(COALESCE(EntityType,''))) IN ('job','jobs')
  AND (EntityId=$id OR EntityId=$job COLLATE NOCASE)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$job", normalized);
            Add(blockers, "Job Attachments", System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0));
        }
        return blockers;
    }

    public static JobDeleteResult DeleteUnusedJob(
        SqliteConnection c,
        SqliteTransaction tx,
        string? jobId)
    {
        var id = (jobId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(id))
            throw new System.InvalidOperationException("Select a Job before deleting it.");

        string normalized, customer, status;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Status falls back to Open when null, the same default EnsureJobNumberImmutable uses,
            // so a Job with no status can be deleted if nothing else blocks it.
            cmd.CommandText = "SELECT JobNo,COALESCE(Customer,''),COALESCE(Status,'Open') FROM Jobs WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                throw new System.InvalidOperationException("The selected Job could not be found.");
            normalized = reader.GetString(0).Trim();
            customer = reader.GetString(1).Trim();
            status = reader.GetString(2).Trim();
            if (reader.Read())
                throw new System.InvalidOperationException("The selected Job record is not unique. Deletion was cancelled.");
        }

        // Product decision: never automatically purge old/closed construction history.
        // Commercial cleanliness is not worth destroying closeout/audit history.
        if (!string.Equals(status, "Open", System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException(
                $"Job {normalized} is {status} and is part of business history. " +
                "Keep the Job and use its status instead of deleting it.");
        }

        // The scan uses the JobNo read from the row rather than caller input, so it searches for
        // the number other tables were saved with.
        var blockers = FindDeleteBlockers(c, tx, normalized, id);
        if (blockers.Count > 0)
        {
            var summary = string.Join(", ", blockers.Select(x => $"{x.Area} ({x.Count})"));
            throw new System.InvalidOperationException(
                $"Job {normalized} cannot be deleted because it has linked history: {summary}. " +
                "Keep the Job and change its status instead.");
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Matching on both Id and the number read above means a rename between the read and
            // this statement deletes nothing, and the affected-row check then throws inside the
            // caller's transaction.
            cmd.CommandText = "DELETE FROM Jobs WHERE Id=$id AND JobNo=$job";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$job", normalized);
            var affected = cmd.ExecuteNonQuery();
            if (affected != 1)
                throw new System.InvalidOperationException(
                    $"Job {normalized} changed before it could be deleted. No deletion was committed.");
        }
        // The audit entry is written only after exactly one row was removed and in the same
        // transaction, so it shares the delete's outcome.
        AuditService.Log(c, tx, "DELETE", "Job", normalized,
            $"Unused open Job hard-deleted; customer {customer}; no linked history existed at deletion time.");
        return new JobDeleteResult(normalized, customer);
    }

    /// <summary>
    /// Zero counts are dropped: with Job Expenses at 3 and Invoices at 0, the list holds only "Job
    /// Expenses (3)".
    /// </summary>
    private static void Add(List<JobDeleteBlocker> blockers, string area, int count)
    {
        if (count > 0)
            blockers.Add(new JobDeleteBlocker(area, count));
    }

    /// <summary>
    /// The COUNT result comes back from ExecuteScalar and is converted to int, and a null result
    /// counts as zero.
    /// </summary>
    private static int Count(SqliteConnection c, SqliteTransaction tx, string table, string column, string jobNo)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT COUNT(*) FROM {table} WHERE trim(COALESCE({column},''))=$job COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$job", jobNo);
        return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }
}
