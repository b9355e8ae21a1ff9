/*
 * Reads and writes scheduled work entries in the ScheduleEntries table, and each public call opens
 * its own connection through Database.Open. Period loads turn an anchor date and view mode into a
 * half-open range through PeriodBounds, then return the entries that overlap it, mapped by
 * ReadRow. Save checks permission and license state, trims and validates the row, and refuses
 * changes to completed entries. It then upserts in a transaction, and completing a Job or Cleaning
 * entry also completes its linked job before the audit record and commit. Status changes and
 * reopening are delegated to SchedulerStatusTransactionService inside a transaction that also
 * writes an audit record.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class ScheduleEntryService
{
    /// <summary>
    /// Returns entries whose interval overlaps the period, not only those starting inside it.
    /// Example: Week mode with a Wednesday anchor gives Monday 00:00 to the next Monday 00:00. An
    /// entry from Sunday 22:00 to Monday 02:00 matches because it starts before the end and ends
    /// after the start.
    /// </summary>
    public static IReadOnlyList<ScheduleEntryRow> LoadPeriod(DateTime anchor, string mode)
    {
        var bounds = PeriodBounds(anchor, mode); var rows=new List<ScheduleEntryRow>();
        using var c=Database.Open(); using var q=c.CreateCommand();
        q.CommandText="""
SELECT Id,EntryType,COALESCE(JobNo,''),Title,COALESCE(Customer,''),COALESCE(ServiceAddress,''),StartAt,EndAt,
COALESCE(AssignedTo,''),COALESCE(Status,'Scheduled'),COALESCE(Recurrence,'None'),COALESCE(Notes,''),COALESCE(ReadyToBill,0)
FROM ScheduleEntries WHERE datetime(StartAt)<datetime($end) AND datetime(EndAt)>datetime($start)
ORDER BY datetime(StartAt),AssignedTo,Title
""";
        // Bounds are bound as sortable text in the same format Save writes, and the query wraps
        // both sides in datetime() so the comparison is made on normalized values.
        q.Parameters.AddWithValue("$start",bounds.Start.ToString("yyyy-MM-dd HH:mm:ss")); q.Parameters.AddWithValue("$end",bounds.End.ToString("yyyy-MM-dd HH:mm:ss"));
        using var r=q.ExecuteReader(); while(r.Read()) rows.Add(ReadRow(r)); return rows;
    }

    /// <summary>
    /// Lists jobs not in a finished status that have no still-open schedule entry (neither
    /// Completed nor canceled) with the same job number. The address prefers DropOff, then Pickup,
    /// and treats empty strings as missing.
    /// </summary>
    public static IReadOnlyList<UnscheduledJobRow> LoadUnscheduledJobs()
    {
        var rows=new List<UnscheduledJobRow>(); using var c=Database.Open(); using var q=c.CreateCommand();
        q.CommandText="""
SELECT j.Id,j.JobNo,j.Date,COALESCE(j.Customer,''),COALESCE(NULLIF(j.DropOff,''),NULLIF(j.Pickup,''),''),COALESCE(j.Status,'Open')
FROM Jobs j
WHERE COALESCE(j.Status,'Open') NOT IN ('Completed','Closed','Canceled','Cancelled')
  AND NOT EXISTS(SELECT 1 FROM ScheduleEntries s WHERE s.JobNo=j.JobNo AND COALESCE(s.Status,'Scheduled') NOT IN ('Completed','Canceled','Cancelled'))
ORDER BY date(j.Date),j.JobNo
""";
        // An unparseable job date leaves d at its default value, which is replaced with today's
        // date so every row still carries a usable date.
        using var r=q.ExecuteReader(); while(r.Read()){ DateTime.TryParse(r.GetString(2),out var d); rows.Add(new UnscheduledJobRow{Id=r.GetString(0),JobNo=r.GetString(1),Date=d==default?DateTime.Today:d,Customer=r.GetString(3),ServiceAddress=r.GetString(4),Status=r.GetString(5)}); }
        return rows;
    }

    /// <summary>
    /// The public lookup opens its own connection, while the private overload lets Save read the
    /// current row inside its transaction.
    /// </summary>
    public static ScheduleEntryRow Load(string id) { using var c=Database.Open(); return Load(c,null,id); }
    private static ScheduleEntryRow Load(SqliteConnection c, SqliteTransaction? tx, string id)
    {
        using var q=c.CreateCommand(); q.Transaction=tx;
        q.CommandText="""
SELECT Id,EntryType,COALESCE(JobNo,''),Title,COALESCE(Customer,''),COALESCE(ServiceAddress,''),StartAt,EndAt,
COALESCE(AssignedTo,''),COALESCE(Status,'Scheduled'),COALESCE(Recurrence,'None'),COALESCE(Notes,''),COALESCE(ReadyToBill,0)
FROM ScheduleEntries WHERE Id=$id
"""; q.Parameters.AddWithValue("$id",id);
        // A missing Id raises an error instead of returning null, so callers can rely on getting a
        // row back.
        using var r=q.ExecuteReader(); if(!r.Read()) throw new InvalidOperationException("The schedule entry could not be found.");
        return ReadRow(r);
    }

    /// <summary>
    /// Returns an empty string when there is no clash. Otherwise it returns a message naming the
    /// earliest overlapping open entry for the same assignee, excluding the entry being edited by
    /// its id. A blank assignee never conflicts.
    /// </summary>
    public static string FindConflict(string id,string assignedTo,DateTime startAt,DateTime endAt)
    {
        assignedTo=(assignedTo??"").Trim(); if(string.IsNullOrWhiteSpace(assignedTo))return"";
        using var c=Database.Open(); using var q=c.CreateCommand();
        q.CommandText="""
SELECT Title,StartAt,EndAt FROM ScheduleEntries
WHERE Id<>$id AND trim(COALESCE(AssignedTo,''))<>'' AND AssignedTo=$assigned COLLATE NOCASE
  AND COALESCE(Status,'Scheduled') NOT IN ('Completed','Canceled','Cancelled')
  AND datetime(StartAt)<datetime($end) AND datetime(EndAt)>datetime($start)
ORDER BY datetime(StartAt) LIMIT 1
"""; q.Parameters.AddWithValue("$id",id??""); q.Parameters.AddWithValue("$assigned",assignedTo); q.Parameters.AddWithValue("$start",startAt.ToString("yyyy-MM-dd HH:mm:ss")); q.Parameters.AddWithValue("$end",endAt.ToString("yyyy-MM-dd HH:mm:ss"));
        // Overlap uses strict comparisons, so back-to-back bookings such as 9:00–10:00 and
        // 10:00–11:00 do not conflict.
        using var r=q.ExecuteReader(); if(!r.Read()) return""; DateTime.TryParse(r.GetString(1),out var s); DateTime.TryParse(r.GetString(2),out var e);
        return $"{assignedTo} is already assigned to '{r.GetString(0)}' from {s:g} to {e:g}.";
    }

    /// <summary>
    /// A blank Id means insert, and the row gets a new GUID; otherwise the existing entry is
    /// updated. Permission is Create or Edit accordingly, and both permission and license are
    /// checked before any database work.
    /// </summary>
    public static void Save(ScheduleEntryRow row)
    {
        PermissionService.Demand(PermissionService.Code("Scheduler",string.IsNullOrWhiteSpace(row.Id)?"Create":"Edit"),string.IsNullOrWhiteSpace(row.Id)?"create scheduled work":"edit scheduled work");
        if(LicenseService.IsReadOnly)throw new InvalidOperationException(LicenseService.ReadOnlyMessage);
        var type=(row.EntryType??"").Trim(); var job=(row.JobNo??"").Trim(); var title=(row.Title??"").Trim(); var customer=(row.Customer??"").Trim(); var address=(row.ServiceAddress??"").Trim();
        // Status is normalized so the Cancelled spelling is stored as Canceled, and a blank
        // recurrence becomes None.
        var assigned=(row.AssignedTo??"").Trim(); var status=NormalizeScheduleStatus(row.Status); var recurrence=(row.Recurrence??"").Trim(); if(string.IsNullOrWhiteSpace(recurrence))recurrence="None"; var notes=(row.Notes??"").Trim();
        if(string.IsNullOrWhiteSpace(title))throw new InvalidOperationException("Enter a title for the scheduled work.");
        if(row.EndAt<=row.StartAt)throw new InvalidOperationException("Finish time must be after start time.");
        // The start must fall between two years before and ten years after today.
        if(row.StartAt<DateTime.Today.AddYears(-2)||row.StartAt>DateTime.Today.AddYears(10))throw new InvalidOperationException("The schedule date is outside the supported planning range.");
        var isNew=string.IsNullOrWhiteSpace(row.Id); if(isNew)row.Id=Guid.NewGuid().ToString();
        var id=row.Id ?? string.Empty;
        var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        // Creating an entry directly as Completed needs the Post permission, just as completing an
        // existing one does.
        if(isNew&&IsCompleted(status))PermissionService.Demand(PermissionService.Code("Scheduler","Post"),"complete scheduled work");
        if(!isNew)
        {
            // The stored row is read inside the transaction, so the lock checks compare against
            // the state the upsert is about to replace.
            var existing=Load(c,tx,id);
            if(IsCompleted(status)&&!IsCompleted(existing.Status))PermissionService.Demand(PermissionService.Code("Scheduler","Post"),"complete scheduled work");
            // Once an entry is completed, Save cannot move it out of Completed, change its job
            // link or change its type; only Reopen undoes completion.
            if(IsCompleted(existing.Status)&&!IsCompleted(status))throw new InvalidOperationException("Completed scheduled work is locked. Use REOPEN so the schedule entry and linked job are reopened together.");
            if(IsCompleted(existing.Status)&&!string.Equals(existing.JobNo?.Trim(),job,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A completed schedule entry cannot be moved to a different Job. Reopen it first, then change the Job link.");
            if(IsCompleted(existing.Status)&&!string.Equals(existing.EntryType?.Trim(),type,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A completed schedule entry cannot change work type. Reopen it first, then change the type.");
        }

        // For saves that do not complete a Job or Cleaning entry, this stays the trimmed job
        // number. For completions it becomes the number confirmed by EnsureCanComplete, which
        // throws before the upsert if the job is missing, ambiguous, closed or canceled.
        string? linkedJobToComplete=job;
        if(IsCompleted(status)&&CompletesLinkedJob(type))
            linkedJobToComplete=SchedulerLinkedJobIntegrityService.EnsureCanComplete(c,tx,job);
        {
            using var q=c.CreateCommand(); q.Transaction=tx;
            // CreatedAt keeps its first-insert value because the update clause leaves it out.
            q.CommandText="""
INSERT INTO ScheduleEntries(Id,EntryType,JobNo,Title,Customer,ServiceAddress,StartAt,EndAt,AssignedTo,Status,Recurrence,Notes,ReadyToBill,CreatedAt,UpdatedAt)
VALUES($id,$type,$job,$title,$customer,$address,$start,$end,$assigned,$status,$recurrence,$notes,$ready,$created,$updated)
ON CONFLICT(Id) DO UPDATE SET EntryType=$type,JobNo=$job,Title=$title,Customer=$customer,ServiceAddress=$address,StartAt=$start,EndAt=$end,
AssignedTo=$assigned,Status=$status,Recurrence=$recurrence,Notes=$notes,ReadyToBill=$ready,UpdatedAt=$updated
""";
            q.Parameters.AddWithValue("$id",id); q.Parameters.AddWithValue("$type",type); q.Parameters.AddWithValue("$job",job); q.Parameters.AddWithValue("$title",title);
            q.Parameters.AddWithValue("$customer",customer); q.Parameters.AddWithValue("$address",address); q.Parameters.AddWithValue("$start",row.StartAt.ToString("yyyy-MM-dd HH:mm:ss"));
            q.Parameters.AddWithValue("$end",row.EndAt.ToString("yyyy-MM-dd HH:mm:ss")); q.Parameters.AddWithValue("$assigned",assigned); q.Parameters.AddWithValue("$status",status);
            // ReadyToBill is derived from status, so each save sets it to 1 exactly when the entry
            // is Completed.
            q.Parameters.AddWithValue("$recurrence",recurrence); q.Parameters.AddWithValue("$notes",notes); q.Parameters.AddWithValue("$ready",IsCompleted(status)?1:0);
            q.Parameters.AddWithValue("$created",now); q.Parameters.AddWithValue("$updated",now); q.ExecuteNonQuery();
        }
        // The linked job is marked completed after the entry is written but before commit, so a
        // failure here rolls back the entry as well.
        if(IsCompleted(status)&&CompletesLinkedJob(type))
            SchedulerLinkedJobIntegrityService.MarkCompleted(c,tx,linkedJobToComplete);
        AuditService.Log(c,tx,isNew?"CREATE":"UPDATE","Scheduler",job,$"{title}; {row.StartAt:g}-{row.EndAt:g}; Assigned {assigned}; {status}");
        // Nothing is persisted unless this commit runs; an exception above disposes the
        // transaction without committing it.
        tx.Commit();
    }

    /// <summary>
    /// Changing to Completed requires the Post permission, and any other status requires Edit. The
    /// transition itself runs in SchedulerStatusTransactionService, and its result supplies the
    /// audit text.
    /// </summary>
    public static void SetStatus(string id,string status)
    {
        PermissionService.Demand(PermissionService.Code("Scheduler",string.Equals(status,"Completed",StringComparison.OrdinalIgnoreCase)?"Post":"Edit"),"change scheduled work to "+status);
        if(LicenseService.IsReadOnly)throw new InvalidOperationException(LicenseService.ReadOnlyMessage);
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        var result=SchedulerStatusTransactionService.SetStatus(c,tx,id,status);
        AuditService.Log(c,tx,"STATUS","Scheduler",result.JobNo,$"{result.Title}; {result.PreviousStatus} → {result.NewStatus}; Ready to Bill: {(result.ReadyToBill?"Yes":"No")}");
        tx.Commit();
    }
    /// <summary>
    /// Reopening needs the Adjust permission and runs the reopen and its audit record in one
    /// transaction.
    /// </summary>
    public static void Reopen(string id)
    {
        PermissionService.Demand(PermissionService.Code("Scheduler","Adjust"),"reopen completed scheduled work");
        if(LicenseService.IsReadOnly)throw new InvalidOperationException(LicenseService.ReadOnlyMessage);
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        var result=SchedulerStatusTransactionService.Reopen(c,tx,id);
        AuditService.Log(c,tx,"REOPEN","Scheduler",result.JobNo,result.Title+"; Completed → Scheduled; Ready to Bill cleared; linked completed job reopened: "+(result.LinkedJobChanged?"Yes":"No"));
        tx.Commit();
    }

    /// <summary>
    /// A blank status defaults to Scheduled, and Cancelled in any letter case becomes Canceled.
    /// Other values are only trimmed.
    /// </summary>
    private static string NormalizeScheduleStatus(string? status)
    {
        var value=string.IsNullOrWhiteSpace(status)?"Scheduled":status.Trim();
        return value.Equals("Cancelled",StringComparison.OrdinalIgnoreCase)?"Canceled":value;
    }
    private static bool IsCompleted(string? status) { return string.Equals(status,"Completed",StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Only Job and Cleaning entries push their linked job to Completed.
    /// </summary>
    private static bool CompletesLinkedJob(string? entryType) { return string.Equals(entryType,"Job",StringComparison.OrdinalIgnoreCase)||string.Equals(entryType,"Cleaning",StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Returns a half-open period. Month starts on the first of the anchor's month and Week on the
    /// preceding Monday; any other mode covers only the anchor's day.
    /// </summary>
    public static (DateTime Start, DateTime End) PeriodBounds(DateTime anchor, string mode)
    {
        if(string.Equals(mode,"Month",StringComparison.OrdinalIgnoreCase)){var s=new DateTime(anchor.Year,anchor.Month,1);return(s,s.AddMonths(1));}
        // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 gives the days since Monday: Sunday
        // gives 6, Monday 0 and Wednesday 2.
        if(string.Equals(mode,"Week",StringComparison.OrdinalIgnoreCase)){var offset=((int)anchor.DayOfWeek+6)%7;var s=anchor.Date.AddDays(-offset);return(s,s.AddDays(7));}
        return(anchor.Date,anchor.Date.AddDays(1));
    }
    private static ScheduleEntryRow ReadRow(SqliteDataReader r)
    {
        // Unparseable times become the default DateTime instead of throwing. ReadyToBill is true
        // only when the stored value is exactly 1, and status goes through the same normalization
        // as Save.
        DateTime.TryParse(r.GetString(6),out var start); DateTime.TryParse(r.GetString(7),out var end);
        return new ScheduleEntryRow{Id=r.GetString(0),EntryType=r.GetString(1),JobNo=r.GetString(2),Title=r.GetString(3),Customer=r.GetString(4),ServiceAddress=r.GetString(5),StartAt=start,EndAt=end,AssignedTo=r.GetString(8),Status=NormalizeScheduleStatus(r.GetString(9)),Recurrence=r.GetString(10),Notes=r.GetString(11),ReadyToBill=r.GetInt32(12)==1};
    }
}
