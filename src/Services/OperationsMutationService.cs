/*
 * Static service that performs the administrative writes for jobs, change orders, cleaning
 * walkthroughs and Schedule of Values imports against SQLite. Each public method first calls
 * PermissionService.Demand and LicenseService.EnsureWriteAllowed. It then opens one connection and
 * one transaction, and runs every read, check and write inside that transaction. The save and
 * import methods also write their audit entry in that transaction. Commit is the last step, so an
 * exception thrown anywhere before it leaves the transaction uncommitted, and disposing it rolls
 * every change back together.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System;
using System.Collections.Generic;

namespace IxvoLor.App.Services;

/// <summary>
/// A saved Job's administrative header is part of accounting.  This service runs
/// below the WPF forms so permissions, number normalization, schedule status
/// synchronization, and auditing cannot be bypassed by issuing SQL from the UI.
/// </summary>
public static class OperationsMutationService
{
    /// <summary>
    /// Returns the job's id and its normalized number. For an existing job it checks number
    /// immutability and guards any customer change. It then runs the status/scheduler sync, writes
    /// the row, seeds project costing when requested, audits and commits, all in one transaction.
    /// </summary>
    public static JobSaveResult SaveJob(JobSaveRequest request)
    {
        // A blank or whitespace Id means "create". That one flag picks the Create or Edit
        // permission, a fresh Guid or the caller's Id, INSERT or UPDATE, and the ADD or EDIT audit
        // action.
        bool isNew = string.IsNullOrWhiteSpace(request.Id);
        PermissionService.Demand(
            PermissionService.Code("Jobs", isNew ? "Create" : "Edit"),
            "save a job");
        // Both checks run before any connection is opened, so a refused save never touches the
        // database.
        LicenseService.EnsureWriteAllowed("saving a Job");

        string jobNo = (request.JobNo ?? "").Trim();
        if (jobNo.Length == 0)
            throw new InvalidOperationException("Job # is required.");
        // Examples of prefix normalization: "1042" becomes "J-1042", "j1042" becomes "J-1042", and
        // "JJ--5" becomes "J-5" because TrimStart removes every leading J, j or dash. "j-1042"
        // already passes the case-insensitive check and is kept as typed.
        if (!jobNo.StartsWith("J-", StringComparison.OrdinalIgnoreCase))
            jobNo = "J-" + jobNo.TrimStart('J', 'j', '-');

        // Only the date parts are compared, so times on either value never trigger the ordering
        // error, and a same-day finish is allowed.
        DateTime start = request.StartDate.Date;
        DateTime finish = request.FinishDate.Date;
        if (finish < start)
            throw new InvalidOperationException("Finish Date cannot be before Start Date.");

        string requestedStatus = JobStatusIntegrityService.Normalize(request.RequestedStatus);
        // An existing Id is used as given. The UPDATE below also requires the stored number to
        // match, so a wrong pairing affects no row.
        string jobId = isNew ? Guid.NewGuid().ToString() : request.Id!;

        using var conn = Database.Open();
        // Every command below is attached to this transaction. Leaving the method by exception
        // before Commit rolls back the status sync, the row write and the audit together.
        using var tx = conn.BeginTransaction();

        // A Job is the identity joined by dispatch, payroll, invoices, and
        // project costing.  Once committed its number is immutable; only an
        // uncommitted new Job may choose the number.
        string currentStatus = "Open";
        if (!isNew)
        {
            // The returned status replaces the "Open" default as the status this save moves from
            // when the lifecycle sync runs below.
            currentStatus = JobLifecycleIntegrityService.EnsureJobNumberImmutable(conn, tx, jobId, jobNo);

            // The selected customer is a committed source relationship.
            // It must never be write-only in the UI: changing it here
            // would leave Invoices and source Estimates reporting or
            // aging the same Job under two different customers.
            using (var customerCmd = conn.CreateCommand())
            {
                // A missing row or a NULL Customer reads as "". The comparison uses the trimmed
                // request value and ignores case, so "north yard" stored against "North Yard "
                // counts as unchanged and skips every customer check.
                customerCmd.Transaction = tx;
                customerCmd.CommandText =
                    "SELECT COALESCE(Customer,'') FROM Jobs WHERE Id=$id";
                customerCmd.Parameters.AddWithValue("$id", jobId);
                if (!string.Equals(
                        customerCmd.ExecuteScalar()?.ToString() ?? "",
                        request.Customer.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only when the customer differs. A blank request value here would
                    // clear a customer that is currently stored.
                    if (string.IsNullOrWhiteSpace(request.Customer))
                        throw new InvalidOperationException("A saved Job's customer cannot be cleared.");

                    // Source relationships must be corrected at their
                    // source.  A silent link rewrite can reassign
                    // receivables, reports, and dispatch history.
                    foreach (var source in new[]
                             {
                                 (Table: "Estimates", Column: "JobNo"),
                                 (Table: "Invoices", Column: "Job")
                             })
                    {
                        // The table and column names come from the fixed pair list above, and only
                        // the job number and customer are bound as parameters. A single linked row
                        // under this job number carrying a different customer blocks the change.
                        // Example: one Invoice for "J-1042" with customer "Old Co" while the
                        // request says "New Co" gives a count of 1 and throws.
                        using var sourceCommand = conn.CreateCommand();
                        sourceCommand.Transaction = tx;
                        sourceCommand.CommandText =
                            $"SELECT COUNT(*) FROM {source.Table} WHERE {source.Column}=$job COLLATE NOCASE " +
                            "AND COALESCE(Customer,'')<>$customer COLLATE NOCASE";
                        sourceCommand.Parameters.AddWithValue("$job", jobNo);
                        sourceCommand.Parameters.AddWithValue("$customer", request.Customer.Trim());
                        if (Convert.ToInt32(sourceCommand.ExecuteScalar() ?? 0) > 0)
                            throw new InvalidOperationException(
                                "The new customer conflicts with a linked Estimate, Quote, or Invoice. Correct the source relationship first.");
                    }

                    // Checked only after the estimate and invoice checks pass. Any journal entry
                    // for the job in Posted or Reversed status blocks the change, while entries in
                    // any other status do not.
                    using var book = conn.CreateCommand();
                    book.Transaction = tx;
                    book.CommandText =
                        "SELECT COUNT(*) FROM JournalEntries WHERE Job=$job COLLATE NOCASE AND Status IN ('Posted','Reversed')";
                    book.Parameters.AddWithValue("$job", jobNo);
                    if (Convert.ToInt32(book.ExecuteScalar() ?? 0) > 0)
                        throw new InvalidOperationException(
                            "This Job has posted accounting history. Customer changes require an audited correction, not a direct edit.");
                }
            }
        }

        // Completing/reopening a Job changes whether it may appear on
        // Scheduler, so linked schedule entries are synchronized here.
        var statusResult = JobStatusIntegrityService.ValidateAndSynchronize(
            conn, tx, jobNo, currentStatus, requestedStatus);

        // The UPDATE never writes Id or JobNo. Its WHERE requires both the Id and a
        // case-insensitive match of the normalized number, which is how a renumbering attempt or a
        // vanished row ends up affecting zero rows.
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = isNew
                ? @"INSERT INTO Jobs(Id,JobNo,Date,FinishDate,Customer,Miles,PO,Pickup,DropOff,PilotDriver,TruckDriver,StartTime,FinishTime,Status)
VALUES($id,$no,$dt,$fd,$cu,$mi,$po,$pu,$do,$pd,$td,$st,$ft,$status)"
                : @"UPDATE Jobs SET Date=$dt,FinishDate=$fd,Customer=$cu,Miles=$mi,PO=$po,Pickup=$pu,DropOff=$do,
PilotDriver=$pd,TruckDriver=$td,StartTime=$st,FinishTime=$ft,Status=$status WHERE Id=$id AND JobNo=$no COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$id", jobId);
            cmd.Parameters.AddWithValue("$no", jobNo);
            // Dates are stored as yyyy-MM-dd text with no time component, the same format the
            // other saves in this class use.
            cmd.Parameters.AddWithValue("$dt", start.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$fd", finish.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$cu", request.Customer.Trim());
            cmd.Parameters.AddWithValue("$mi", request.Miles);
            cmd.Parameters.AddWithValue("$po", request.PO.Trim());
            cmd.Parameters.AddWithValue("$pu", request.Pickup.Trim());
            cmd.Parameters.AddWithValue("$do", request.DropOff.Trim());
            cmd.Parameters.AddWithValue("$pd", request.PilotDriver.Trim());
            cmd.Parameters.AddWithValue("$td", request.TruckDriver.Trim());
            cmd.Parameters.AddWithValue("$st", request.StartTime.Trim());
            cmd.Parameters.AddWithValue("$ft", request.FinishTime.Trim());
            // The stored status is the NewStatus returned by the sync call, not the normalized
            // request value.
            cmd.Parameters.AddWithValue("$status", statusResult.NewStatus);
            // Exactly one row must change. A result of 0 on update means the row was deleted or
            // its number no longer matches. Throwing here also discards the scheduler
            // cancellations made by the sync above.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException($"Job {jobNo} changed while it was being saved. Nothing was committed.");
        }

        // Construction cost lines must be created for every new or
        // dispatchable construction job, not merely when the user remembers
        // to open the SOV tab.  Only a confirmed landscaping trade receives
        // the specialized template.
        if (request.UsesProjectCosting)
            ProjectCostingService.EnsureDefaultSchedule(
                conn, tx, jobNo, request.IsLandscapingTrade);

        // The audit row is written in the same transaction, so it exists exactly when the job
        // write commits. The detail reads, for example, "North Yard; status Open → Completed;
        // Scheduler entries canceled 2".
        AuditService.Log(conn, tx, isNew ? "ADD" : "EDIT", "Job", jobNo,
            $"{request.Customer.Trim()}; status {statusResult.PreviousStatus} → {statusResult.NewStatus}; Scheduler entries canceled {statusResult.SchedulerEntriesCanceled}");
        if (statusResult.SchedulerEntriesCanceled > 0)
        {
            // A second entry is logged only when at least one schedule entry was canceled. The
            // suffix picks "entry" for a count of 1 and "entries" otherwise.
            AuditService.Log(conn, tx, "STATUS", "Scheduler", jobNo,
                $"{statusResult.SchedulerEntriesCanceled} linked whole-job schedule entr{(statusResult.SchedulerEntriesCanceled == 1 ? "y" : "ies")} canceled with Job status change.");
        }
        tx.Commit();
        // The normalized number is returned so the caller can show the "J-" form that was actually
        // stored.
        return new JobSaveResult(jobId, jobNo);
    }

    /// <summary>
    /// Physical deletion is intentionally narrower than lifecycle control.
    /// Only a Job without dependents may be deleted, so an empty or
    /// mistaken Job cannot vanish from one screen while related evidence survives.
    /// </summary>
    public static JobDeleteResult DeleteUnusedJob(string jobId)
    {
        // Deletion requires the Jobs "Adjust" permission rather than "Edit".
        PermissionService.Demand(PermissionService.Code("Jobs", "Adjust"), "delete an unused job");
        LicenseService.EnsureWriteAllowed("deleting an unused Job");

        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        // The dependency checks and the delete are all delegated. This method supplies only the
        // permission and license checks, the transaction and the commit, and writes no audit entry
        // itself.
        var result = JobLifecycleIntegrityService.DeleteUnusedJob(conn, tx, jobId);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Upserts a change order header by Id, replaces its cost lines, audits and commits. It returns
    /// the record's id, which is a new Guid when the request had none.
    /// </summary>
    public static string SaveChangeOrder(ChangeOrderSaveRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "edit project change orders");
        LicenseService.EnsureWriteAllowed("saving a project change order");

        // Only the change order number is required here. The request's JobNo is used as given.
        string number = (request.Number ?? "").Trim();
        if (number.Length == 0) throw new InvalidOperationException("Enter a Change Order number.");
        bool newRecord = string.IsNullOrWhiteSpace(request.Id);
        string id = newRecord ? Guid.NewGuid().ToString() : request.Id!;
        // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss. This one value fills both
        // CreatedAt and UpdatedAt.
        string now = DateTime.Now.ToString("s");

        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();

        if (!newRecord)
        {
            using var cur = conn.CreateCommand();
            cur.Transaction = tx;
            // Column 0 is the stored status, with NULL read as "Draft". Column 1 is the stored job
            // number, with NULL read as "".
            cur.CommandText = "SELECT COALESCE(Status,'Draft'),COALESCE(JobNo,'') FROM ChangeOrders WHERE Id=$id";
            cur.Parameters.AddWithValue("$id", id);
            using var reader = cur.ExecuteReader();
            // An edit must target an existing row that belongs to the requested job
            // (case-insensitive) and whose stored status is not Approved. Only the stored status
            // is checked, so a draft can be saved as Approved, and that locks every later edit.
            if (!reader.Read()) throw new InvalidOperationException("The selected Change Order no longer exists.");
            if (!string.Equals(reader.GetString(1), request.JobNo, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The Change Order belongs to a different job.");
            // An approved change order is part of the job budget and audit trail;
            // the correct business action is to create a correcting change order,
            // not edit the approved record.
            if (string.Equals(reader.GetString(0), "Approved", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Approved Change Orders are locked. Create an auditable correcting Change Order instead of editing an approved record.");
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The upsert's DO UPDATE leaves JobNo and CreatedAt untouched. An existing order
            // therefore keeps its original job and creation time, and only new rows get CreatedAt
            // = now.
            cmd.CommandText = @"INSERT INTO ChangeOrders(Id,JobNo,ChangeOrderNo,Date,Description,ContractAdjustment,Status,ApprovedDate,Notes,CreatedAt,UpdatedAt)
VALUES($id,$job,$no,$date,$desc,$contract,$status,$approved,$notes,$now,$now)
ON CONFLICT(Id) DO UPDATE SET ChangeOrderNo=excluded.ChangeOrderNo,Date=excluded.Date,Description=excluded.Description,ContractAdjustment=excluded.ContractAdjustment,Status=excluded.Status,ApprovedDate=excluded.ApprovedDate,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$job", request.JobNo);
            cmd.Parameters.AddWithValue("$no", number);
            cmd.Parameters.AddWithValue("$date", request.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$desc", request.Description.Trim());
            cmd.Parameters.AddWithValue("$contract", MoneyMath.Round(request.ContractAdjustment));
            cmd.Parameters.AddWithValue("$status", request.Status);
            // A null ApprovedDate is stored as SQL NULL. The cast to object? lets the ?? operator
            // mix a string with DBNull.Value.
            cmd.Parameters.AddWithValue("$approved", (object?)request.ApprovedDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$notes", request.Notes.Trim());
            cmd.Parameters.AddWithValue("$now", now);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The Change Order was not saved exactly once.");
        }

        // Lines are replaced wholesale: every existing line is deleted and the request's lines are
        // inserted again. A line left out of the request is dropped, and a failure later restores
        // the old set through rollback.
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM ChangeOrderLines WHERE ChangeOrderId=$id";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
        }

        foreach (var line in request.Lines)
        {
            // Lines whose adjustment would round to zero cents are skipped. For example, 0.004 and
            // -0.003 are skipped, and 0.005 is kept.
            if (System.Math.Abs(line.CostAdjustment) <= 0.004) continue;
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO ChangeOrderLines(ChangeOrderId,CostLineId,Description,CostAdjustment) VALUES($id,$cost,$desc,$amt)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$cost", line.CostLineId);
            cmd.Parameters.AddWithValue("$desc", line.Description ?? "");
            cmd.Parameters.AddWithValue("$amt", MoneyMath.Round(line.CostAdjustment));
            cmd.ExecuteNonQuery();
        }

        // The audit cost total sums every request line, including the skipped near-zero ones, and
        // uses the unrounded values, so it can differ by cents from what was stored.
        AuditService.Log(conn, tx, newRecord ? "ADD" : "EDIT", "Change Order", number, $"{request.JobNo}; {request.Status}; contract {request.ContractAdjustment:C2}; cost {System.Linq.Enumerable.Sum(request.Lines, x => x.CostAdjustment):C2}");
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Fixed-price review is both a customer quote and a cleaner's dispatch
    /// instruction.  Saving it is administrative work, but saving its line
    /// items together with the parent record must be atomic: a failed child
    /// write cannot approve a walkthrough with an incomplete scope.
    /// </summary>
    public static CleaningWalkthroughSaveResult SaveCleaningWalkthrough(CleaningWalkthroughSaveRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "save a cleaning walkthrough");
        LicenseService.EnsureWriteAllowed("saving a cleaning walkthrough");

        // A blank Id means a new walkthrough. It gets a fresh Guid and a number allocated from the
        // Settings counter below.
        bool newRecord = string.IsNullOrWhiteSpace(request.Id);
        string id = newRecord ? Guid.NewGuid().ToString() : request.Id!;
        // An existing record keeps whatever number the request carries for auditing and the return
        // value. The upsert's update branch never rewrites the stored WalkthroughNo.
        string number = request.WalkthroughNo ?? "";
        string now = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();

        // Numbers are allocated from a Settings counter inside this transaction, so a rolled-back
        // save also undoes the increment. A missing or non-integer value starts at 1001. Example:
        // a stored "1005" yields "CW-1005", and the counter becomes "1006".
        if (newRecord)
        {
            using var read = conn.CreateCommand();
            read.Transaction = tx;
            read.CommandText = "SELECT Value FROM Settings WHERE Key='NextCleaningWalkthroughNumber'";
            int next = int.TryParse(read.ExecuteScalar()?.ToString(), out int parsed) ? parsed : 1001;
            number = $"CW-{next}";
            using var advance = conn.CreateCommand();
            advance.Transaction = tx;
            // The upsert creates the counter key the first time and overwrites it after that.
            advance.CommandText = "INSERT INTO Settings(Key,Value) VALUES('NextCleaningWalkthroughNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=$v";
            advance.Parameters.AddWithValue("$v", (next + 1).ToString());
            advance.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // On conflict every descriptive and pricing column is overwritten, while WalkthroughNo
            // and CreatedAt keep their first values.
            cmd.CommandText = @"INSERT INTO CleaningWalkthroughs(Id,WalkthroughNo,Customer,PropertyAddress,WalkthroughDate,ApproxSqFt,CleaningType,Frequency,Notes,
CrewSize,CommonHours,ExtraHours,SmallWindows,MediumWindows,LargeWindows,SlidingDoors,LaborRate,SuppliesCost,TravelCost,OtherCost,MarkupPercent,DiscountPercent,
MinimumPrice,CustomerPrice,PriceOverridden,Status,CreatedAt,UpdatedAt)
VALUES($id,$no,$customer,$address,$date,$sqft,$type,$frequency,$notes,$crew,$common,$extra,$small,$medium,$large,$doors,$labor,$supplies,$travel,$other,$markup,$discount,$minimum,$price,$overridden,$status,$created,$updated)
ON CONFLICT(Id) DO UPDATE SET Customer=$customer,PropertyAddress=$address,WalkthroughDate=$date,ApproxSqFt=$sqft,CleaningType=$type,Frequency=$frequency,Notes=$notes,
CrewSize=$crew,CommonHours=$common,ExtraHours=$extra,SmallWindows=$small,MediumWindows=$medium,LargeWindows=$large,SlidingDoors=$doors,LaborRate=$labor,
SuppliesCost=$supplies,TravelCost=$travel,OtherCost=$other,MarkupPercent=$markup,DiscountPercent=$discount,MinimumPrice=$minimum,CustomerPrice=$price,
PriceOverridden=$overridden,Status=$status,UpdatedAt=$updated";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$no", number);
            cmd.Parameters.AddWithValue("$customer", request.Customer);
            cmd.Parameters.AddWithValue("$address", request.PropertyAddress);
            cmd.Parameters.AddWithValue("$date", request.WalkthroughDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$sqft", request.ApproxSqFt);
            cmd.Parameters.AddWithValue("$type", request.CleaningType);
            cmd.Parameters.AddWithValue("$frequency", request.Frequency);
            cmd.Parameters.AddWithValue("$notes", request.Notes);
            // Crew size is floored at 1, so 0 or a negative value is stored as 1.
            cmd.Parameters.AddWithValue("$crew", System.Math.Max(1, request.CrewSize));
            cmd.Parameters.AddWithValue("$common", request.CommonHours);
            cmd.Parameters.AddWithValue("$extra", request.ExtraHours);
            cmd.Parameters.AddWithValue("$small", request.SmallWindows);
            cmd.Parameters.AddWithValue("$medium", request.MediumWindows);
            cmd.Parameters.AddWithValue("$large", request.LargeWindows);
            cmd.Parameters.AddWithValue("$doors", request.SlidingDoors);
            cmd.Parameters.AddWithValue("$labor", request.LaborRate);
            // Only the currency amounts go through MoneyMath.Round. Hours, counts, the labor rate
            // and the percentages are stored as given.
            cmd.Parameters.AddWithValue("$supplies", MoneyMath.Round(request.SuppliesCost));
            cmd.Parameters.AddWithValue("$travel", MoneyMath.Round(request.TravelCost));
            cmd.Parameters.AddWithValue("$other", MoneyMath.Round(request.OtherCost));
            cmd.Parameters.AddWithValue("$markup", request.MarkupPercent);
            cmd.Parameters.AddWithValue("$discount", request.DiscountPercent);
            cmd.Parameters.AddWithValue("$minimum", MoneyMath.Round(request.MinimumPrice));
            cmd.Parameters.AddWithValue("$price", MoneyMath.Round(request.CustomerPrice));
            // The flag is stored as 0 only when the value is false, and 1 otherwise.
            cmd.Parameters.AddWithValue("$overridden", request.PriceOverridden is false ? 0 : 1);
            cmd.Parameters.AddWithValue("$status", request.Status);
            cmd.Parameters.AddWithValue("$created", now);
            cmd.Parameters.AddWithValue("$updated", now);
            // Exactly one row must be inserted or updated, otherwise the whole save is abandoned.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The cleaning walkthrough was not saved exactly once.");
        }

        // Area rows are replaced wholesale, inside the same transaction as the header, so a failed
        // child insert leaves the previous scope intact.
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM CleaningWalkthroughAreas WHERE WalkthroughId=$id";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
        }

        // Line numbers run from 1 in request order and count every area, including those with
        // Included false.
        int lineNo = 1;
        foreach (var area in request.Areas)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO CleaningWalkthroughAreas(WalkthroughId,LineNo,Included,RoomName,CleanType,Condition,BaseHours,ExtraHours,AddOnCharge,Notes)
VALUES($id,$line,$included,$name,$type,$condition,$base,$extra,$addon,$notes)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$line", lineNo++);
            cmd.Parameters.AddWithValue("$included", area.Included is false ? 0 : 1);
            // lineNo was already post-incremented when the $line argument was evaluated, so lineNo
            // - 1 is this row's number. Example: a blank third area is named "Area 3".
            cmd.Parameters.AddWithValue("$name", string.IsNullOrWhiteSpace(area.RoomName) ? $"Area {lineNo - 1}" : area.RoomName.Trim());
            // Missing clean type, condition and notes fall back to fixed defaults instead of being
            // stored as NULL.
            cmd.Parameters.AddWithValue("$type", area.CleanType ?? "Estimate Default");
            cmd.Parameters.AddWithValue("$condition", area.Condition ?? "Standard");
            cmd.Parameters.AddWithValue("$base", area.BaseHours);
            cmd.Parameters.AddWithValue("$extra", area.ExtraHours);
            cmd.Parameters.AddWithValue("$addon", MoneyMath.Round(area.AddOnCharge));
            cmd.Parameters.AddWithValue("$notes", area.Notes ?? "");
            cmd.ExecuteNonQuery();
        }

        // This method logs CREATE/UPDATE, while the other saves in this class log ADD/EDIT. The
        // area count includes excluded areas.
        AuditService.Log(conn, tx, newRecord ? "CREATE" : "UPDATE", "Cleaning Walkthrough", number,
            $"{request.Customer}; {request.PropertyAddress}; {request.WalkthroughDate:d}; {request.Status}; {request.Areas.Count} area(s)");
        tx.Commit();
        // The newRecord flag tells the caller whether a number was just allocated.
        return new CleaningWalkthroughSaveResult(id, number, newRecord);
    }

    /// <summary>
    /// A proposed Schedule of Values is a review document, not an
    /// authority until an authorized user commits specific rows.  The imported
    /// budget and scheduled value must come from the same estimate event, and
    /// the estimate identity is marked so that reopening an old research
    /// estimate cannot silently duplicate the seed budget.
    /// </summary>
    public static SovImportMutationResult ImportScheduleOfValues(
        string jobNo,
        IReadOnlyList<SovImportMutationLine> lines,
        string sourceEstimateId)
    {
        // Validation runs before the connection opens. An empty selection or a missing job or
        // estimate id never starts a transaction.
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "import project cost lines");
        LicenseService.EnsureWriteAllowed("importing project cost lines");
        if (lines.Count == 0)
            throw new InvalidOperationException("Select at least one proposed SOV line.");
        if (string.IsNullOrWhiteSpace(jobNo) || string.IsNullOrWhiteSpace(sourceEstimateId))
            throw new InvalidOperationException("A saved construction estimate and target job are required for an auditable SOV import.");

        string estimateId = sourceEstimateId.Trim();
        string normalizedJob = jobNo.Trim();
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();

        // The estimate must exist and be of Construction type. A NULL EstimateType counts as
        // Construction.
        using (var estimateCommand = conn.CreateCommand())
        {
            estimateCommand.Transaction = tx;
            estimateCommand.CommandText =
                "SELECT COUNT(*) FROM Estimates WHERE Id=$id AND COALESCE(EstimateType,'Construction')='Construction'";
            estimateCommand.Parameters.AddWithValue("$id", estimateId);
            if (Convert.ToInt32(estimateCommand.ExecuteScalar() ?? 0) != 1)
                throw new InvalidOperationException("The source construction estimate no longer exists.");
        }

        // The key combines the trimmed estimate id with the upper-cased job number, so "j-1042"
        // and "J-1042" share one key. The insert affects 0 rows when the key already exists, which
        // rejects a second import. Because the mark sits in the transaction, a later failure
        // removes it and the import can be retried.
        string batchKey = $"ConstructionSovImported:{estimateId}:{normalizedJob.ToUpperInvariant()}";
        using (var markCommand = conn.CreateCommand())
        {
            markCommand.Transaction = tx;
            markCommand.CommandText =
                "INSERT INTO Settings(Key,Value) VALUES($key,$value) ON CONFLICT(Key) DO NOTHING";
            markCommand.Parameters.AddWithValue("$key", batchKey);
            // The value is a UTC round-trip timestamp that records when the import was marked.
            markCommand.Parameters.AddWithValue("$value", DateTime.UtcNow.ToString("O"));
            if (markCommand.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("This estimate has already been imported into this job's Schedule of Values. Reimporting would duplicate the budget. Create a revised estimate instead.");
        }

        // The job number is replaced by its stored casing when a matching job exists. Otherwise
        // the trimmed input is kept and the import continues with it.
        using (var jobCommand = conn.CreateCommand())
        {
            jobCommand.Transaction = tx;
            jobCommand.CommandText = "SELECT JobNo FROM Jobs WHERE JobNo=$job COLLATE NOCASE LIMIT 1";
            jobCommand.Parameters.AddWithValue("$job", normalizedJob);
            normalizedJob = jobCommand.ExecuteScalar()?.ToString() ?? normalizedJob;
        }

        // New lines continue after the highest active line number, or start at 1 when there is
        // none. Example: an active maximum of 7 numbers two new rows 8 and 9. Inactive lines are
        // ignored.
        int nextLine = 0;
        using (var next = conn.CreateCommand())
        {
            next.Transaction = tx;
            next.CommandText = "SELECT COALESCE(MAX(LineNo),0) FROM JobCostLines WHERE JobNo=$job COLLATE NOCASE AND Active=1";
            next.Parameters.AddWithValue("$job", normalizedJob);
            nextLine = Convert.ToInt32(next.ExecuteScalar() ?? 0);
        }

        foreach (var row in lines)
        {
            // A row either creates a new active cost line or adds its amounts to an existing one,
            // as chosen per row by CreateNew.
            if (row.CreateNew)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO JobCostLines(Id,JobNo,LineNo,Category,Description,OriginalBudget,ScheduledValue,Active,CreatedAt,UpdatedAt)
VALUES($id,$job,$line,$cat,$desc,$budget,$scheduled,1,$now,$now)";
                cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("$job", normalizedJob);
                cmd.Parameters.AddWithValue("$line", ++nextLine);
                cmd.Parameters.AddWithValue("$cat", row.CostCategory.Trim());
                cmd.Parameters.AddWithValue("$desc", row.Description.Trim());
                cmd.Parameters.AddWithValue("$budget", MoneyMath.Round(row.Budget));
                cmd.Parameters.AddWithValue("$scheduled", MoneyMath.Round(row.ScheduledValue));
                cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("s"));
                cmd.ExecuteNonQuery();
            }
            else
            {
                // A row that is not marked CreateNew must name the line it adds to.
                if (string.IsNullOrWhiteSpace(row.ExistingLineId))
                    throw new InvalidOperationException("An existing SOV line was not selected.");
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Amounts are added, not replaced, and the description is filled only when the
                // existing one is blank. The WHERE requires the line to belong to this job and be
                // active, otherwise 0 rows change and the whole import, including its mark, rolls
                // back.
                cmd.CommandText = @"UPDATE JobCostLines SET OriginalBudget=OriginalBudget+$budget,ScheduledValue=COALESCE(ScheduledValue,0)+$scheduled,
Description=CASE WHEN TRIM(COALESCE(Description,''))='' THEN $desc ELSE Description END,UpdatedAt=$now WHERE Id=$id AND JobNo=$job COLLATE NOCASE AND Active=1";
                cmd.Parameters.AddWithValue("$budget", MoneyMath.Round(row.Budget));
                cmd.Parameters.AddWithValue("$scheduled", MoneyMath.Round(row.ScheduledValue));
                cmd.Parameters.AddWithValue("$desc", row.Description.Trim());
                cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("s"));
                cmd.Parameters.AddWithValue("$id", row.ExistingLineId);
                cmd.Parameters.AddWithValue("$job", normalizedJob);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("An existing SOV line changed while the estimate was being imported. Reopen the SOV and try again.");
            }
        }

        // Bring the contract commitment up to the scheduled value of the
        // active SOV when the header was seeded with no contract value;
        // an existing contract amount is preserved.
        using (var contract = conn.CreateCommand())
        {
            contract.Transaction = tx;
            // The contract is set only when it is NULL or at most 0.004. The sum covers every
            // active line, including lines that existed before this import. Example: contract 0
            // with active lines totaling 12,500 becomes 12,500, while a contract of 10,000 stays
            // unchanged.
            contract.CommandText =
                @"UPDATE Jobs SET ContractAmount=(SELECT COALESCE(SUM(ScheduledValue),0) FROM JobCostLines WHERE JobNo=$job COLLATE NOCASE AND Active=1)
WHERE JobNo=$job COLLATE NOCASE AND COALESCE(ContractAmount,0)<=0.004";
            contract.Parameters.AddWithValue("$job", normalizedJob);
            contract.ExecuteNonQuery();
        }

        // The totals come from the unrounded request values. They feed both the audit text and the
        // result, so they can differ by cents from the rounded amounts stored.
        double totalBudget = System.Linq.Enumerable.Sum(lines, x => x.Budget);
        double totalScheduled = System.Linq.Enumerable.Sum(lines, x => x.ScheduledValue);
        AuditService.Log(conn, tx, "ADD", "Schedule of Values", normalizedJob,
            $"Imported {lines.Count} estimator SOV line(s), estimated cost {totalBudget:C2}; scheduled value {totalScheduled:C2}");

        tx.Commit();
        // The result reports the number of selected rows, counting both created and merged lines.
        return new SovImportMutationResult(lines.Count, totalBudget, totalScheduled);
    }
}
