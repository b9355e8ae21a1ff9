/*
 * Keeps a job's contract value, physical completion and its Schedule of Values cost lines in the
 * JobCostLines table, each public write running inside a single SQLite transaction. The public
 * EnsureDefaultSchedule checks Jobs/Edit permission and write licensing, then opens its own
 * connection and transaction and delegates to the overload that takes a connection and
 * transaction, which seeds three default category lines only when the job has no active lines.
 * SaveProject validates its input before touching the database, then updates the job row, upserts
 * the given lines, deactivates removed lines and writes an audit entry before committing.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System.Data;

namespace IxvoLor.App.Services;

public static class ProjectCostingService
{
    public static void EnsureDefaultSchedule(string jobNo)
    {
        PermissionService.Demand(
            PermissionService.Code("Jobs", "Edit"),
            "initialize a project cost schedule");

        LicenseService.EnsureWriteAllowed(
            "initializing a project cost schedule");

        // The permission and license checks above run before this test, so they apply even when
        // project costing is switched off or the job number is blank.
        if (!BusinessProfileService.UsesProjectCosting ||
            string.IsNullOrWhiteSpace(jobNo))
            return;

        using var c = Database.Open();
        using var tx = c.BeginTransaction();

        // The landscaping flag comes from the business profile here; callers of the overload pass
        // it themselves.
        EnsureDefaultSchedule(
            c,
            tx,
            jobNo,
            BusinessProfileService.IsLandscapingTrade);

        // Commit happens only after the defaults are inserted; if anything throws earlier,
        // disposing the uncommitted transaction rolls it back.
        tx.Commit();
    }

    public static void SaveProject(
        string jobNo,
        double contract,
        double physicalCompletion,
        IReadOnlyCollection<JobCostLineRow> lines,
        IReadOnlyCollection<string> removedLineIds)
    {
        PermissionService.Demand(
            PermissionService.Code("Jobs", "Edit"),
            "save project costing");
        LicenseService.EnsureWriteAllowed("saving project costing");

        if (string.IsNullOrWhiteSpace(jobNo))
            throw new InvalidOperationException(
                "Job number is required.");

        if (contract < 0)
            throw new InvalidOperationException(
                "Original contract value cannot be negative.");

        if (physicalCompletion < 0 || physicalCompletion > 100)
            throw new InvalidOperationException(
                "Physical Completion % must be between 0 and 100.");

        // All validation happens before a connection is opened, so a rejected save writes nothing.
        if (lines.Any(x => string.IsNullOrWhiteSpace(x.Category)))
            throw new InvalidOperationException(
                "Each Schedule of Values line needs a cost category.");

        if (lines.Any(x => x.OriginalBudget < 0 || x.ScheduledValue < 0))
            throw new InvalidOperationException(
                "Project cost and scheduled values cannot be negative.");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                UPDATE Jobs
                SET ContractAmount=$contract,
                    PhysicalCompletionPercent=$physical
                WHERE JobNo=$job
                """;

            cmd.Parameters.AddWithValue("$contract", contract);
            cmd.Parameters.AddWithValue("$physical", physicalCompletion);
            cmd.Parameters.AddWithValue("$job", jobNo.Trim());

            // Requiring exactly one updated row turns an unknown job number into an error; because
            // the transaction is not committed, nothing from this call is kept.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The selected job could not be found.");
        }

        // One timestamp in sortable "s" format is shared by every row written in this save.
        var now = DateTime.Now.ToString("s");

        // Upsert keyed on line Id: a new Id inserts a row, while an existing Id updates it in
        // place, keeps its CreatedAt and JobNo, and sets Active back to 1.
        foreach (var line in lines)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                INSERT INTO JobCostLines(
                    Id,JobNo,LineNo,Category,Description,
                    OriginalBudget,ScheduledValue,Active,CreatedAt,UpdatedAt
                )
                VALUES(
                    $id,$job,$line,$cat,$desc,
                    $budget,$scheduled,1,$now,$now
                )
                ON CONFLICT(Id) DO UPDATE SET
                    LineNo=excluded.LineNo,
                    Category=excluded.Category,
                    Description=excluded.Description,
                    OriginalBudget=excluded.OriginalBudget,
                    ScheduledValue=excluded.ScheduledValue,
                    Active=1,
                    UpdatedAt=excluded.UpdatedAt
                """;

            cmd.Parameters.AddWithValue("$id", line.Id);
            cmd.Parameters.AddWithValue("$job", jobNo.Trim());
            cmd.Parameters.AddWithValue("$line", line.LineNo);
            cmd.Parameters.AddWithValue("$cat", line.Category.Trim());
            // A null description is stored as an empty string.
            cmd.Parameters.AddWithValue("$desc", line.Description?.Trim() ?? "");
            cmd.Parameters.AddWithValue(
                "$budget",
                MoneyMath.Round(line.OriginalBudget));
            cmd.Parameters.AddWithValue(
                "$scheduled",
                MoneyMath.Round(line.ScheduledValue));
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }

        // Removal is a soft delete (Active=0); blank Ids are skipped and the JobNo filter limits
        // it to this job's lines. Removals run after the upserts, so an Id present in both lists
        // ends up inactive.
        foreach (var id in removedLineIds.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "UPDATE JobCostLines SET Active=0,UpdatedAt=$now WHERE Id=$id AND JobNo=$job";
            cmd.Parameters.AddWithValue("$now", now);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$job", jobNo.Trim());
            cmd.ExecuteNonQuery();
        }

        // The audit entry is written through the same connection and transaction, so it commits or
        // rolls back with the save; the scheduled revenue total sums the values as passed in, not
        // the rounded stored values.
        AuditService.Log(
            c,
            tx,
            "EDIT",
            "Project Cost",
            jobNo.Trim(),
            $"Contract {contract:C2}; SOV lines {lines.Count}; scheduled revenue {lines.Sum(x => x.ScheduledValue):C2}; physical completion {physicalCompletion:0.0}%");

        tx.Commit();
    }

    /// <summary>
    /// Expects an open connection and live transaction from the caller and never commits; it does
    /// no permission, license or feature check of its own.
    /// </summary>
    public static void EnsureDefaultSchedule(
        SqliteConnection c,
        SqliteTransaction tx,
        string jobNo,
        bool isLandscapingTrade)
    {
        if (string.IsNullOrWhiteSpace(jobNo))
            return;

        var job = jobNo.Trim();

        // If this project already has lines, do not disturb them
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                              SELECT COUNT(*)
                              FROM JobCostLines
                              WHERE JobNo=$job
                                AND Active=1
                              """;
            cmd.Parameters.AddWithValue("$job", job);

            // Only active lines are counted, so a job whose lines were all soft-deleted gets a
            // fresh set of defaults.
            var count = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);

            if (count > 0)
                return;
        }

        // The caller must have already inserted the project row inside
        // this transaction.
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COUNT(*) FROM Jobs WHERE JobNo=$job";
            cmd.Parameters.AddWithValue("$job", job);
            // Running the query inside the transaction lets it see a job row the caller inserted
            // but has not yet committed.
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0)
                throw new InvalidOperationException(
                    "Job " + job + " must exist inside the caller transaction before project-cost initialization.");
        }

        // Three-category cost schedule: Labor / Materials / Equipment.
        //
        // Landscaping trades get "Plants / Materials" in place of plain
        // "Materials".
        //
        // Idempotent: only fires when the project has no active lines, so
        // a project gets defaults once and then stays untouched.
        var categories = isLandscapingTrade
            ? new[] { "Labor", "Plants / Materials", "Equipment" }
            : new[] { "Labor", "Materials", "Equipment" };

        var now = DateTime.Now.ToString("s");
        // Lines are numbered from 1 in the array order, e.g. Labor=1, Materials=2, Equipment=3.
        var lineNo = 1;

        foreach (var cat in categories)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                INSERT INTO JobCostLines(Id,JobNo,LineNo,Category,Description,OriginalBudget,Active,CreatedAt,UpdatedAt)
                VALUES($id,$job,$line,$category,'',0,1,$now,$now)
                """;
            // Each default line gets a new GUID Id; ScheduledValue is not listed, so its value is
            // left to the table's column definition.
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$job", job);
            cmd.Parameters.AddWithValue("$line", lineNo++);
            cmd.Parameters.AddWithValue("$category", cat);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
    }
}
