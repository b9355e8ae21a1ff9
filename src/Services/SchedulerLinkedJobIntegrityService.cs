/*
 * Checks and updates the Jobs row that job-level scheduled work is linked to, using the caller's
 * connection and transaction so the job change commits or rolls back with the schedule change.
 * Both guards resolve the job number through ReadExistingJob, which requires exactly one
 * case-insensitive match, and then reject closed or canceled jobs. MarkCompleted performs the
 * status write that Save runs after EnsureCanComplete.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public static class SchedulerLinkedJobIntegrityService
{
    /// <summary>
    /// Returns the trimmed job number once the job exists, is not closed or canceled, and passes
    /// the trucking carrier compatibility check for Completed.
    /// </summary>
    public static string EnsureCanComplete(SqliteConnection c,SqliteTransaction tx,string? jobNo)
    {
        var existing=ReadExistingJob(c,tx,jobNo,"Job-level scheduled work must be linked to an existing Job before it can be completed.","Link this scheduled work to an existing Job before completing it.");
        var job=existing.JobNo; var currentStatus=existing.Status;
        if(string.Equals(currentStatus,"Closed",StringComparison.OrdinalIgnoreCase)||string.Equals(currentStatus,"Cancelled",StringComparison.OrdinalIgnoreCase)||string.Equals(currentStatus,"Canceled",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Job {job} is {currentStatus} and cannot be marked completed from Scheduler.");
        TruckingCarrierService.EnsureLinkedJobStatusCompatible(c,tx,job,"Completed","completing it from Scheduler");
        return job;
    }

    /// <summary>
    /// Uses the same lookup and closed-or-canceled check as completion, but returns the job's
    /// current status along with its number.
    /// </summary>
    public static (string JobNo, string Status) EnsureCanReopen(SqliteConnection c,SqliteTransaction tx,string? jobNo)
    {
        var existing=ReadExistingJob(c,tx,jobNo,"Completed job-level scheduled work is missing its linked Job number and cannot be reopened safely.","Restore the linked Job before reopening its scheduled work.");
        var job=existing.JobNo; var currentStatus=existing.Status;
        if(string.Equals(currentStatus,"Closed",StringComparison.OrdinalIgnoreCase)||string.Equals(currentStatus,"Cancelled",StringComparison.OrdinalIgnoreCase)||string.Equals(currentStatus,"Canceled",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Job {job} is {currentStatus}. Reopen the Job before reopening its scheduled work.");
        return (job,currentStatus);
    }

    public static void MarkCompleted(SqliteConnection c,SqliteTransaction tx,string? jobNo)
    {
        var job=(jobNo??"").Trim(); if(string.IsNullOrWhiteSpace(job))throw new InvalidOperationException("The linked Job number is missing. Scheduler completion was cancelled.");
        using var q=c.CreateCommand(); q.Transaction=tx;
        // The status filter repeats the guard, so a job closed or canceled after validation is not
        // overwritten, and the row-count check below fails instead.
        q.CommandText="UPDATE Jobs SET Status='Completed' WHERE JobNo=$job COLLATE NOCASE AND lower(COALESCE(Status,'Open')) NOT IN ('closed','cancelled','canceled')";
        q.Parameters.AddWithValue("$job",job);
        // Requiring exactly one affected row catches both a missing job and duplicate job numbers,
        // and throwing leaves the caller's transaction uncommitted.
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Job "+job+" was not updated exactly once. Scheduler completion was cancelled to keep the Job and schedule in sync.");
    }

    private static (string JobNo, string Status) ReadExistingJob(SqliteConnection c,SqliteTransaction tx,string? jobNo,string blankMessage,string missingInstruction)
    {
        var job=(jobNo??"").Trim();
        if(string.IsNullOrWhiteSpace(job))throw new InvalidOperationException(blankMessage);
        using var q=c.CreateCommand(); q.Transaction=tx;
        q.CommandText="SELECT Id,COALESCE(Status,'Open') FROM Jobs WHERE JobNo=$job COLLATE NOCASE";
        q.Parameters.AddWithValue("$job",job);
        using var r=q.ExecuteReader();
        if(!r.Read())throw new InvalidOperationException("Job "+job+" could not be found. "+missingInstruction);
        var status=r.GetString(1);
        // A second matching row means the number is ambiguous, and this is refused instead of
        // picking one of the rows.
        if(r.Read())throw new InvalidOperationException("Job number "+job+" resolves to more than one Job. Correct the Job records before continuing.");
        return (job,status);
    }
}
