/*
 * Turns a saved estimate into a Job and links estimates to Quotes, each as a run of checks and
 * writes on one SQLite transaction. ConvertToJob opens and commits its own transaction, while
 * CreateJobForQuoteInTransaction and LinkSavedQuote take the caller's connection and transaction
 * and never commit, so the caller decides whether their writes persist. Each public method reads
 * the estimate's number and its Job and Quote links through ReadEstimate first and rejects an
 * estimate that already carries the link it would set. New Job numbers come from
 * EstimateWorkflowService.PreferredJobNumber and are checked case-insensitively against existing
 * Jobs before the insert.
 */
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>Converts Estimate data into a controlled Job. No GL/inventory posting.</summary>
public static class EstimateConversionService
{
    /// <summary>
    /// Returns the new Job number. Both Jobs Create and Jobs Edit are demanded because the method
    /// both inserts a Job and rewrites the estimate. Any throw after the transaction opens skips
    /// Commit, so the Job, budget rows, links and audits are all discarded together.
    /// </summary>
    public static string ConvertToJob(string estimateId, string customer, string project, double contractAmount)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Create"), "create a Job from an estimate");
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "link an estimate to its Job");
        LicenseService.EnsureWriteAllowed("converting an estimate to a Job");
        if (string.IsNullOrWhiteSpace(estimateId))
            throw new InvalidOperationException("Save the estimate before creating a Job.");
        if (string.IsNullOrWhiteSpace(customer))
            throw new InvalidOperationException("Choose a customer before creating the Job.");
        // Amounts at or below 0.004 count as zero, so 0.004 is rejected and 0.005 passes.
        if (contractAmount <= 0.004)
            throw new InvalidOperationException("The estimate customer price must be greater than zero before creating the Job.");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // The trimmed Id is used for every later query so all steps address the same estimate row.
        var source = ReadEstimate(c, tx, estimateId.Trim());
        if (!source.Found) throw new InvalidOperationException("The source estimate could not be found. Refresh the estimator and try again.");
        if (!string.IsNullOrWhiteSpace(source.JobNo)) throw new InvalidOperationException(
            $"Estimate {source.EstimateNo} is already linked to Job {source.JobNo}. IxvoLor will not create a duplicate Job.");
        using (var check = c.CreateCommand())
        {
            check.Transaction = tx; check.CommandText = "SELECT COALESCE(Customer,'') FROM Estimates WHERE Id=$id";
            check.Parameters.AddWithValue("$id", estimateId.Trim());
            // The caller's trimmed customer must equal the stored value ignoring case ("North"
            // matches "NORTH"); a missing row yields null and fails, so a Job is never created for
            // a customer other than the one currently on the estimate.
            if (!string.Equals(check.ExecuteScalar()?.ToString(), customer.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The estimate customer has changed. No Job was created.");
        }
        var jobNo = EstimateWorkflowService.PreferredJobNumber(source.EstimateNo);
        using (var check = c.CreateCommand())
        {
            // COLLATE NOCASE makes "J-1" and "j-1" count as the same existing Job number.
            check.Transaction = tx; check.CommandText = "SELECT COUNT(*) FROM Jobs WHERE JobNo=$job COLLATE NOCASE";
            check.Parameters.AddWithValue("$job", jobNo);
            if (Convert.ToInt32(check.ExecuteScalar() ?? 0) > 0)
                throw new InvalidOperationException("Job " + jobNo + " already exists. IxvoLor will not create a duplicate Job number.");
        }

        var recordId = Guid.NewGuid().ToString();
        // Invariant culture keeps the date as yyyy-MM-dd whatever the user's culture, and the same
        // value fills both Date and FinishDate.
        var today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        using (var ins = c.CreateCommand())
        {
            ins.Transaction = tx;
            // The project text goes into the Pickup column, Miles is 0, the other text columns are
            // blank and Status starts as Open.
            ins.CommandText = """
INSERT INTO Jobs(Id,JobNo,Date,FinishDate,Customer,Miles,PO,Pickup,DropOff,PilotDriver,TruckDriver,StartTime,FinishTime,Status,ContractAmount)
VALUES($id,$no,$date,$date,$customer,0,'',$project,'','','','','','Open',$contract)
""";
            ins.Parameters.AddWithValue("$id", recordId);
            ins.Parameters.AddWithValue("$no", jobNo);
            ins.Parameters.AddWithValue("$date", today);
            ins.Parameters.AddWithValue("$customer", customer.Trim());
            ins.Parameters.AddWithValue("$project", (project ?? "").Trim());
            // Rounds away from zero to cents, so 10.125 is stored as 10.13.
            ins.Parameters.AddWithValue("$contract", Math.Round(contractAmount, 2, MidpointRounding.AwayFromZero));
            if (ins.ExecuteNonQuery() != 1) throw new InvalidOperationException("The Job was not created exactly once.");
        }
        // Budget seeding uses the same transaction, so if a later step fails the seeded rows are
        // rolled back with the Job. Only a Construction estimate carries an SOV budget; a
        // janitorial or cleaning estimate becomes a Job without one.
        using (var type = c.CreateCommand())
        {
            // A NULL EstimateType reads as Construction and so gets a budget; any other type, or a
            // missing row whose scalar is null, skips seeding.
            type.Transaction = tx; type.CommandText = "SELECT COALESCE(EstimateType,'Construction') FROM Estimates WHERE Id=$id";
            type.Parameters.AddWithValue("$id", estimateId.Trim());
            if (string.Equals(type.ExecuteScalar()?.ToString(), "Construction", StringComparison.OrdinalIgnoreCase))
                ConstructionEstimateBudgetService.SeedNewJob(c, tx, estimateId.Trim(), jobNo);
        }
        using (var link = c.CreateCommand())
        {
            link.Transaction = tx;
            // The JobNo-empty condition repeats the earlier ReadEstimate check at write time; if
            // another writer linked the estimate meanwhile, zero rows change and the throw undoes
            // the Job and its budget.
            link.CommandText = """
UPDATE Estimates
SET Status='Converted to Job',JobNo=$job,UpdatedAt=$now
WHERE Id=$id AND COALESCE(JobNo,'')=''
""";
            link.Parameters.AddWithValue("$job", jobNo);
            // The "s" format gives yyyy-MM-ddTHH:mm:ss local time without milliseconds.
            link.Parameters.AddWithValue("$now", DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture));
            link.Parameters.AddWithValue("$id", estimateId.Trim());
            if (link.ExecuteNonQuery() != 1) throw new InvalidOperationException(
                "The estimate changed while the Job was being created. No Job was created. Refresh the estimate and try again.");
        }
        // Runs only when the estimate already has a Quote number, so the new Job is also stamped
        // onto that Quote.
        if (!string.IsNullOrWhiteSpace(source.QuoteNo))
        {
            using var link = c.CreateCommand();
            link.Transaction = tx;
            // A NULL or empty DocumentType counts as Invoice, so only rows explicitly typed Quote
            // match; the customer must match ignoring case and the Quote must have no Job yet.
            // Zero or several matching rows both throw.
            link.CommandText = """
UPDATE Invoices SET Job=$job
WHERE InvoiceNo=$quote COLLATE NOCASE AND COALESCE(NULLIF(DocumentType,''),'Invoice')='Quote'
AND Customer=$customer COLLATE NOCASE AND COALESCE(Job,'')=''
""";
            link.Parameters.AddWithValue("$job", jobNo);
            link.Parameters.AddWithValue("$quote", source.QuoteNo);
            link.Parameters.AddWithValue("$customer", customer.Trim());
            if (link.ExecuteNonQuery() != 1) throw new InvalidOperationException(
                "The source Quote already has a Job, has a different customer, or no longer exists. No Job was created.");
        }
        // Two audit rows are written in the transaction: the Job keyed by its number and the
        // estimate keyed by EstimateNo, with the contract printed in current-culture currency.
        AuditService.Log(c, tx, "ADD", "Job", jobNo,
            $"Created atomically from {source.EstimateNo}; {customer.Trim()}; contract {contractAmount:C2}");
        AuditService.Log(c, tx, "CONVERT", "Estimate", source.EstimateNo, $"Converted atomically to Job {jobNo} ({recordId})");
        tx.Commit();
        return jobNo;
    }

    /// <summary>
    /// Works on the caller's transaction and does not commit, returning the Job number for the
    /// caller to use. The estimate must have neither a Job nor a Quote yet. Unlike ConvertToJob,
    /// the estimateId and customer are used without trimming, and this method never updates the
    /// Estimates row.
    /// </summary>
    public static string CreateJobForQuoteInTransaction(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx,
        string estimateId, string customer, double contractAmount)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Create"), "create Job with Quote");
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "link Estimate with Job");
        LicenseService.EnsureWriteAllowed("creating a Quote and Job");
        if (string.IsNullOrWhiteSpace(estimateId) || contractAmount <= 0.004)
            throw new InvalidOperationException("A saved priced estimate is required for Quote + Job.");
        var src = ReadEstimate(c, tx, estimateId);
        // ReadEstimate returns empty strings for NULL links, so any non-empty JobNo or QuoteNo,
        // even whitespace, counts as already linked here.
        if (!src.Found || src.JobNo.Length > 0 || src.QuoteNo.Length > 0)
            throw new InvalidOperationException("This estimate already has a Quote or Job, or no longer exists. No new records were saved.");
        // The Job copies the estimate Project as its worksite description;
        // the estimate customer still governs the Quote's required customer.
        string estimateProject;
        using (var proj = c.CreateCommand()) { proj.Transaction = tx;
            proj.CommandText = "SELECT COALESCE(Customer,''),COALESCE(Project,'') FROM Estimates WHERE Id=$id";
            proj.Parameters.AddWithValue("$id", estimateId);
            using var r = proj.ExecuteReader();
            // The stored customer must equal the argument ignoring case but not whitespace, and a
            // missing row also throws.
            if (!r.Read() || !string.Equals(r.GetString(0), customer, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Quote customer does not match the saved estimate.");
            // The Job's Pickup column gets this project text, not a value from the caller.
            estimateProject = r.GetString(1); }
        using (var chk = c.CreateCommand())
        {
            chk.Transaction = tx;
            chk.CommandText = "SELECT COALESCE(TotalSell,0) FROM Estimates WHERE Id=$id";
            chk.Parameters.AddWithValue("$id", estimateId);
            // A NULL TotalSell reads as 0; the comparison is made on the two MoneyMath.ToMinor
            // results, not on the raw doubles.
            if (MoneyMath.ToMinor(Convert.ToDouble(chk.ExecuteScalar() ?? 0.0)) != MoneyMath.ToMinor(contractAmount))
                throw new InvalidOperationException("The Quote amount differs from the saved estimate. No Quote or Job was created.");
        }
        var job = EstimateWorkflowService.PreferredJobNumber(src.EstimateNo);
        using (var dup = c.CreateCommand())
        {
            // The same case-insensitive duplicate Job number check as ConvertToJob, run inside the
            // caller's transaction.
            dup.Transaction = tx; dup.CommandText = "SELECT COUNT(*) FROM Jobs WHERE JobNo=$job COLLATE NOCASE";
            dup.Parameters.AddWithValue("$job", job);
            if (Convert.ToInt32(dup.ExecuteScalar() ?? 0) > 0)
                throw new InvalidOperationException("Job " + job + " already exists. IxvoLor will not create a duplicate Job number.");
        }
        using var ins = c.CreateCommand();
        ins.Transaction = tx;
        // Uses the same column layout and defaults as ConvertToJob: today for both dates, Miles 0
        // and Status Open.
        ins.CommandText = """
INSERT INTO Jobs(Id,JobNo,Date,FinishDate,Customer,Miles,PO,Pickup,DropOff,PilotDriver,TruckDriver,StartTime,FinishTime,Status,ContractAmount)
VALUES($id,$job,$date,$date,$customer,0,'',$project,'','','','','','Open',$contract)
""";
        ins.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        ins.Parameters.AddWithValue("$job", job);
        ins.Parameters.AddWithValue("$date", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        ins.Parameters.AddWithValue("$customer", customer);
        ins.Parameters.AddWithValue("$project", estimateProject);
        ins.Parameters.AddWithValue("$contract", Math.Round(contractAmount, 2, MidpointRounding.AwayFromZero));
        if (ins.ExecuteNonQuery() != 1) throw new InvalidOperationException("The Job could not be created.");
        // The budget is seeded for every estimate here, with no EstimateType check.
        ConstructionEstimateBudgetService.SeedNewJob(c, tx, estimateId, job);
        // Only a Job audit row is written; the estimate side is not audited by this method.
        AuditService.Log(c, tx, "ADD", "Job", job, $"Created with Quote from {src.EstimateNo}; contract {contractAmount:C2}");
        return job;
    }

    /// <summary>
    /// Quote links remain intentionally independent of job existence: an Estimate
    /// can have a saved Quote before any Job exists. When a Job number is supplied
    /// with a new Quote, the Job must exist, belong to the estimate's customer and not be
    /// linked to another estimate before the Estimate is linked. No Job is created by this method.
    /// </summary>
    public static void LinkSavedQuote(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx,
        string estimateId, string quoteId, string quoteNumber, string jobNo = "")
    {
        // Only Jobs Edit is demanded, because this method never inserts a Job.
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "link an estimate to its Quote");
        LicenseService.EnsureWriteAllowed("linking an estimate to its Quote");
        // Blank arguments raise ArgumentException, while problems with database state raise
        // InvalidOperationException.
        if (string.IsNullOrWhiteSpace(estimateId)) throw new ArgumentException("Source estimate ID is required.", nameof(estimateId));
        if (string.IsNullOrWhiteSpace(quoteId)) throw new ArgumentException("Quote ID is required.", nameof(quoteId));
        if (string.IsNullOrWhiteSpace(quoteNumber)) throw new ArgumentException("Quote number is required.", nameof(quoteNumber));
        var source = ReadEstimate(c, tx, estimateId.Trim());
        if (!source.Found) throw new InvalidOperationException("The source estimate could not be found. No Quote was saved.");
        if (!string.IsNullOrWhiteSpace(source.QuoteNo))
            throw new InvalidOperationException(
                $"Estimate {source.EstimateNo} is already linked to Quote {source.QuoteNo}. IxvoLor will not create a duplicate linked Quote.");
        // Confirms that the Quote row saved earlier in the same transaction exists, is a Quote,
        // and has the given number.
        EnsureTargetQuote(c, tx, quoteId.Trim(), quoteNumber.Trim());
        // A null or blank jobNo means the Quote is linked without any Job.
        var job = (jobNo ?? "").Trim();
        if (job.Length > 0)
        {
            // An existing Job link is allowed only when it equals the requested number ignoring
            // case, so stored "J-7" with "j-7" passes while "J-8" throws.
            if (!string.IsNullOrWhiteSpace(source.JobNo) && !source.JobNo.Equals(job, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Estimate {source.EstimateNo} is already linked to Job {source.JobNo}; the Quote cannot link it to {job}.");
            using (var check = c.CreateCommand())
            {
                check.Transaction = tx;
                check.CommandText = "SELECT COALESCE(Customer,'') FROM Jobs WHERE JobNo=$job COLLATE NOCASE";
                check.Parameters.AddWithValue("$job", job);
                // Null means no Job row exists; a Job with a NULL customer yields an empty string
                // and then fails the customer match below.
                var jobCustomer = check.ExecuteScalar()?.ToString();
                if (jobCustomer is null)
                    throw new InvalidOperationException("Job " + job + " does not exist. The Quote and estimate were not linked.");
                using var estimateCustomer = c.CreateCommand();
                estimateCustomer.Transaction = tx;
                estimateCustomer.CommandText = "SELECT COALESCE(Customer,'') FROM Estimates WHERE Id=$id";
                estimateCustomer.Parameters.AddWithValue("$id", estimateId.Trim());
                var sourceCustomer = estimateCustomer.ExecuteScalar()?.ToString() ?? "";
                // An empty estimate customer is rejected even when the Job's customer is also
                // empty.
                if (sourceCustomer.Length == 0 || !sourceCustomer.Equals(jobCustomer, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Job " + job + " belongs to a different customer. No Quote or estimate link was saved.");
            }
            using var dupEstimate = c.CreateCommand();
            dupEstimate.Transaction = tx;
            // The estimate's own row is excluded, so re-linking the Job it already holds is not
            // counted as a duplicate.
            dupEstimate.CommandText = "SELECT COUNT(*) FROM Estimates WHERE Id<>$id AND JobNo=$job COLLATE NOCASE";
            dupEstimate.Parameters.AddWithValue("$id", estimateId.Trim());
            dupEstimate.Parameters.AddWithValue("$job", job);
            if (Convert.ToInt32(dupEstimate.ExecuteScalar() ?? 0) > 0)
                throw new InvalidOperationException("Job " + job + " is already linked to another estimate.");
        }

        using var link = c.CreateCommand();
        link.Transaction = tx;
        // WHERE COALESCE(QuoteNo,'')='' guarded against a concurrent second link. Only promote untouched Draft work.
        link.CommandText = """
UPDATE Estimates
SET QuoteNo=$quote,
    JobNo=CASE WHEN $job='' THEN COALESCE(JobNo,'') ELSE $job END,
    Status=CASE WHEN COALESCE(Status,'Draft')='Draft' THEN 'Quoted' ELSE Status END,
    UpdatedAt=$now
WHERE Id=$id AND COALESCE(QuoteNo,'')=''
""";
        // The JobNo CASE keeps the current value when no Job was given; otherwise the checks above
        // ensure the stored value was empty or the same Job. A NULL Status counts as Draft and
        // becomes Quoted.
        link.Parameters.AddWithValue("$quote", quoteNumber.Trim());
        link.Parameters.AddWithValue("$job", job);
        link.Parameters.AddWithValue("$now", DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture));
        link.Parameters.AddWithValue("$id", estimateId.Trim());
        // Zero affected rows means another writer set QuoteNo after ReadEstimate, and the throw
        // leaves the caller's transaction to roll back.
        if (link.ExecuteNonQuery() != 1) throw new InvalidOperationException(
            "The estimate changed while the Quote was being saved. No Quote was saved. Refresh the estimate and try again.");
        // The audit text names the Quote number and Id and adds the Job only when one was linked.
        AuditService.Log(c, tx, "LINK", "Estimate", source.EstimateNo,
            $"Linked atomically to Quote {quoteNumber.Trim()} ({quoteId.Trim()})" +
            (job.Length > 0 ? " and existing Job " + job : ""));
    }

    /// <summary>
    /// Reads the Quote on the caller's transaction so it sees a Quote inserted there but not yet
    /// committed. DocumentType NULL or empty counts as Invoice and fails, and the number is
    /// compared ignoring case.
    /// </summary>
    private static void EnsureTargetQuote(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction tx, string quoteId, string quoteNumber)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT COALESCE(InvoiceNo,''),COALESCE(NULLIF(DocumentType,''),'Invoice') FROM Invoices WHERE Id=$id";
        q.Parameters.AddWithValue("$id", quoteId);
        using var r = q.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The new Quote does not exist inside the estimate conversion transaction. No conversion was saved.");
        if (!string.Equals(r.GetString(1), "Quote", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The estimate conversion target is not a Quote. No conversion was saved.");
        if (!string.Equals(r.GetString(0), quoteNumber, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Quote number changed while the estimate was being linked. No conversion was saved.");
    }

    /// <summary>
    /// Found is false with three empty strings when no row exists; NULL columns come back as empty
    /// strings, so callers can test links with Length or IsNullOrWhiteSpace without null checks.
    /// </summary>
    private static (bool Found, string EstimateNo, string JobNo, string QuoteNo) ReadEstimate(
        Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string estimateId)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT COALESCE(EstimateNo,''),COALESCE(JobNo,''),COALESCE(QuoteNo,'') FROM Estimates WHERE Id=$id";
        q.Parameters.AddWithValue("$id", estimateId);
        using var r = q.ExecuteReader();
        return r.Read() ? (true, r.GetString(0), r.GetString(1), r.GetString(2)) : (false, "", "", "");
    }
}

/// <summary>
/// One scope item of an estimate: an area, its detail and optional notes.
/// </summary>
public sealed record EstimateScopeLine(string Area, string Detail, string Notes = "");
