/*
 * Changes a schedule entry's status inside the caller's SQLite transaction and keeps the linked
 * job's status in step. SetStatus normalizes the requested status, reads the entry, and refuses to
 * move completed work to any other status. When it completes a Job or Cleaning entry, it checks
 * the linked job first, updates the entry, and then marks the job completed. Reopen reverses only
 * completed entries and reopens the job only when no other completed Job or Cleaning entry for
 * that job remains. Every write uses the caller's transaction, so a thrown exception leaves both
 * the entry and the job changes for the caller to roll back together.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Centralizes Scheduler completion/reopen state transitions.
/// All paths that change schedule status and/or linked jobs must call this service.
/// </summary>
public static class SchedulerStatusTransactionService
{
    public static SchedulerStatusTransitionResult SetStatus(SqliteConnection c, SqliteTransaction tx, string id, string status)
    {
        // A blank or null status becomes "Scheduled", and "cancelled" in any case becomes
        // "Canceled"; for example, " Cancelled " ends up as "Canceled".
        status = NormalizeScheduleStatus(status);
        var current = ReadEntry(c, tx, id);
        // Saving Completed over Completed passes this check. Only a move away from Completed is
        // blocked here, and that move must go through Reopen.
        if (IsCompleted(current.Status) && !IsCompleted(status)) throw new InvalidOperationException("Completed scheduled work is locked. Use REOPEN so the schedule entry and linked job are reopened together.");

        var completes = IsCompleted(status);
        var mayCompleteLinkedJob = completes && CompletesLinkedJob(current.EntryType);
        var jobNo = current.JobNo;
        if (mayCompleteLinkedJob)
        {
            // The job number returned here replaces the entry's stored value for the later
            // MarkCompleted call, but the result still reports current.JobNo.
            jobNo = SchedulerLinkedJobIntegrityService.EnsureCanComplete(c, tx, current.JobNo);
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE ScheduleEntries SET Status=$status,ReadyToBill=$ready,UpdatedAt=$at WHERE Id=$id";
            cmd.Parameters.AddWithValue("$status", status);
            // ReadyToBill is set to 1 only for Completed and cleared for every other status.
            cmd.Parameters.AddWithValue("$ready", completes ? 1 : 0);
            cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("$id", id);
            // Zero rows means the entry vanished after ReadEntry, so the transaction must not go
            // on to mark the job.
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The schedule entry changed while its status was being updated.");
        }

        var jobCompleted = false;
        if (mayCompleteLinkedJob)
        {
            // The job is marked only after the entry update has succeeded, so a failed entry
            // update never completes the job.
            SchedulerLinkedJobIntegrityService.MarkCompleted(c, tx, jobNo);
            jobCompleted = true;
        }
        return new SchedulerStatusTransitionResult(current.JobNo, current.Title, current.Status, status, completes, jobCompleted);
    }

    public static SchedulerStatusTransitionResult Reopen(SqliteConnection c, SqliteTransaction tx, string id)
    {
        var current = ReadEntry(c, tx, id);
        if (!IsCompleted(current.Status)) throw new InvalidOperationException("Only completed scheduled work can be reopened.");

        var jobReopened = false;
        if (CompletesLinkedJob(current.EntryType))
        {
            var (jobNo, jobStatus) = SchedulerLinkedJobIntegrityService.EnsureCanReopen(c, tx, current.JobNo);
            // Example: two completed Job entries share job J1. Reopening one counts 1 other, so J1
            // stays Completed. Reopening the last one counts 0, so J1 becomes Open.
            var otherCompleted = CountOtherCompletedLinkedWork(c, tx, id, jobNo);
            if (string.Equals(jobStatus, "Completed", StringComparison.OrdinalIgnoreCase) && otherCompleted == 0)
            {
                TruckingCarrierService.EnsureLinkedJobStatusCompatible(c, tx, jobNo, "Open", "reopening it from Scheduler");
                using var jobCmd = c.CreateCommand();
                jobCmd.Transaction = tx;
                // The Completed guard in the WHERE clause makes a concurrent status change show up
                // as zero affected rows.
                jobCmd.CommandText = "UPDATE Jobs SET Status='Open' WHERE JobNo=$job COLLATE NOCASE AND COALESCE(Status,'Open')='Completed'";
                jobCmd.Parameters.AddWithValue("$job", jobNo);
                if (jobCmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Job " + jobNo + " changed before the final completed schedule entry could be reopened. Try again.");
                jobReopened = true;
            }
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Requiring the row to still be Completed stops a reopen from overwriting a status
            // another writer has just changed.
            cmd.CommandText = "UPDATE ScheduleEntries SET Status='Scheduled',ReadyToBill=0,UpdatedAt=$at WHERE Id=$id AND COALESCE(Status,'Scheduled')='Completed'";
            cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The completed schedule entry changed before it could be reopened.");
        }
        return new SchedulerStatusTransitionResult(current.JobNo, current.Title, current.Status, "Scheduled", false, jobReopened);
    }

    private static (string JobNo, string Title, string Status, string EntryType) ReadEntry(SqliteConnection c, SqliteTransaction tx, string id)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Missing JobNo, Status and EntryType fall back to '', 'Scheduled' and 'Job', so a NULL
        // entry type is treated as job-linked.
        cmd.CommandText = "SELECT COALESCE(JobNo,''),Title,COALESCE(Status,'Scheduled'),COALESCE(EntryType,'Job') FROM ScheduleEntries WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The schedule entry could not be found.");
        return (r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3));
    }

    private static int CountOtherCompletedLinkedWork(SqliteConnection c, SqliteTransaction tx, string currentEntryId, string jobNo)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT COUNT(*) FROM ScheduleEntries
WHERE Id<>$id
  AND JobNo COLLATE NOCASE = $job COLLATE NOCASE
  AND lower(COALESCE(Status,'Scheduled'))='completed'
  AND lower(COALESCE(EntryType,'')) IN ('job','cleaning')
""";
        cmd.Parameters.AddWithValue("$id", currentEntryId);
        cmd.Parameters.AddWithValue("$job", jobNo.Trim());
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static string NormalizeScheduleStatus(string? status)
    {
        var normalized = string.IsNullOrWhiteSpace(status) ? "Scheduled" : status.Trim();
        return normalized.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) ? "Canceled" : normalized;
    }

    private static bool IsCompleted(string status) => string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase);
    private static bool CompletesLinkedJob(string entryType) => string.Equals(entryType, "Job", StringComparison.OrdinalIgnoreCase) || string.Equals(entryType, "Cleaning", StringComparison.OrdinalIgnoreCase);
}
