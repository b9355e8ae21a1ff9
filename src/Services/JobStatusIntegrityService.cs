/*
 * Keeps direct Job status changes consistent with Scheduler entries. Normalize folds spelling and
 * case variants into the three supported statuses. ValidateAndSynchronize normalizes both statuses
 * and runs the trucking-carrier compatibility check. It then applies the transition rules using
 * counts of completed and active job or cleaning entries, and cancels any open entries when the
 * job is canceled. Every command runs on the caller's connection and transaction, so the caller
 * commits or rolls back the status change together with any entry updates.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public sealed record JobStatusChangeResult(string PreviousStatus,string NewStatus,int SchedulerEntriesCanceled);

public static class JobStatusIntegrityService
{
    public const string Open="Open";
    public const string Completed="Completed";
    public const string Canceled="Canceled";

    /// <summary>
    /// Cancelled and Canceled both map to Canceled, and null or blank maps to Open. Any other text
    /// is returned trimmed but otherwise unchanged, and ValidateAndSynchronize then rejects it. For
    /// example, ' completed ' becomes Completed.
    /// </summary>
    public static string Normalize(string? status)
    {
        string text=(status??"").Trim();
        if(text.Equals("Cancelled",StringComparison.OrdinalIgnoreCase)) return Canceled;
        if(text.Equals(Canceled,StringComparison.OrdinalIgnoreCase)) return Canceled;
        if(text.Equals(Completed,StringComparison.OrdinalIgnoreCase)) return Completed;
        if(text.Equals(Open,StringComparison.OrdinalIgnoreCase)||string.IsNullOrWhiteSpace(text)) return Open;
        return text;
    }

    public static JobStatusChangeResult ValidateAndSynchronize(SqliteConnection c,SqliteTransaction tx,string? jobNo,string? currentStatus,string? requestedStatus)
    {
        string job=(jobNo??"").Trim();
        if(string.IsNullOrWhiteSpace(job))throw new InvalidOperationException("The Job number is missing.");
        string previous=Normalize(currentStatus);
        string requested=Normalize(requestedStatus);
        if(requested!=Open&&requested!=Completed&&requested!=Canceled)
            throw new InvalidOperationException("'"+requested+"' is not a supported Job status.");
        // This runs before the unchanged-status shortcut, so even a request that keeps the current
        // status must pass it.
        TruckingCarrierService.EnsureLinkedJobStatusCompatible(
            c,tx,job,requested,"changing the Job status directly");
        // An unchanged status skips the Scheduler rules and cancels nothing.
        if(previous==requested)return new JobStatusChangeResult(previous,requested,0);

        // The status argument is compared against a lowercased column value, so it must be passed
        // in lowercase.
        int completed=CountWholeJobEntries(c,tx,job,"completed");
        int active=CountActiveWholeJobEntries(c,tx,job);
        // Completed Scheduler history remains the source of truth for unbilled
        // material, Ready to Bill, and historical reports. A Job can therefore
        // be reopened only by reopening the completed entry.
        if(previous==Completed&&requested==Open&&completed>0)
            throw new InvalidOperationException("Job "+job+" has completed Scheduler work. Use REOPEN in Scheduler so the completed schedule entry and Job are reopened together.");
        // Active means any job or cleaning entry that is not completed or canceled, with a missing
        // status counted as Scheduled, so a single scheduled entry blocks completion.
        if(requested==Completed&&active>0)
            throw new InvalidOperationException("Job "+job+" has active Scheduler work. Complete the linked work in Scheduler so Ready to Bill and Job status stay synchronized.");

        // A canceled job must pass through Open first; Canceled to Open is allowed by these rules.
        if(previous==Canceled&&requested==Completed)
            throw new InvalidOperationException("Job "+job+" is canceled. Reopen it to Open before completing it.");

        int pending=0;
        // Cancellation is refused when completed history exists. Otherwise every active job or
        // cleaning entry is set to Canceled with ReadyToBill cleared, and the affected row count
        // is reported as SchedulerEntriesCanceled.
        if(requested==Canceled)
        {
            // Cancel any remaining pre-completion calendar reservations.
            if(completed>0)
                throw new InvalidOperationException("Job "+job+" has completed Scheduler history and cannot be canceled directly. Reopen/correct the Scheduler history first.");
            using var cmd=c.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText="UPDATE ScheduleEntries\nSET Status='Canceled',ReadyToBill=0,UpdatedAt=$at\nWHERE JobNo=$job COLLATE NOCASE\n  AND lower(COALESCE(EntryType,'')) IN ('job','cleaning')\n  AND lower(COALESCE(Status,'Scheduled')) NOT IN ('completed','canceled','cancelled')";
            cmd.Parameters.AddWithValue("$at",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("$job",job);
            pending=cmd.ExecuteNonQuery();
        }
        return new JobStatusChangeResult(previous,requested,pending);
    }

    private static int CountWholeJobEntries(SqliteConnection c,SqliteTransaction tx,string jobNo,string normalizedStatus)
    {
        using var cmd=c.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText="SELECT COUNT(*) FROM ScheduleEntries\nWHERE JobNo=$job COLLATE NOCASE\n  AND lower(COALESCE(EntryType,'')) IN ('job','cleaning')\n  AND lower(COALESCE(Status,'Scheduled'))=$status";
        cmd.Parameters.AddWithValue("$job",jobNo);
        cmd.Parameters.AddWithValue("$status",normalizedStatus);
        return Convert.ToInt32(cmd.ExecuteScalar()??0);
    }

    private static int CountActiveWholeJobEntries(SqliteConnection c,SqliteTransaction tx,string jobNo)
    {
        using var cmd=c.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText="SELECT COUNT(*) FROM ScheduleEntries\nWHERE JobNo=$job COLLATE NOCASE\n  AND lower(COALESCE(EntryType,'')) IN ('job','cleaning')\n  AND lower(COALESCE(Status,'Scheduled')) NOT IN ('completed','canceled','cancelled')";
        cmd.Parameters.AddWithValue("$job",jobNo);
        return Convert.ToInt32(cmd.ExecuteScalar()??0);
    }
}
