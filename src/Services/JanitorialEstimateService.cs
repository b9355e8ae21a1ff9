/*
 * Lists, loads and saves janitorial estimates, always filtering and writing EstimateType
 * 'Janitorial' so the service never touches estimates of another type. Load and Save mirror each
 * other: Save writes lines numbered 1..n in list order with their material, labor and equipment
 * detail lists as JSON, and Load reads them back by LineNo and reapplies any non-empty detail list
 * to the row. Money is stored as whole cents in the *Minor columns and read back as dollars by
 * dividing by 100.0. Save runs the header upsert, line replacement, audit entry and estimate
 * counter advance on one connection and transaction.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System.Text.Json;

namespace IxvoLor.App.Services;

/// <summary>
/// Reads and writes janitorial estimates in the shared Estimates and EstimateLines tables, marked
/// with EstimateType 'Janitorial'. Each service line keeps its pricing metadata in its
/// Description, which is stored and returned unchanged.
/// </summary>
public static class JanitorialEstimateService
{
    /// <summary>
    /// Used as a query parameter in every read, in the existence check and on insert, so the shared
    /// tables can hold other estimate types side by side.
    /// </summary>
    private const string EstimateType = "Janitorial";

    /// <summary>
    /// The same options serialize and deserialize detail JSON; case-insensitive names let detail
    /// lists written with different property casing still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<ConstructionEstimateSummary> List()
    {
        // The permission is checked before the connection opens, so a refused user causes no
        // database work.
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view janitorial estimates");
        var result = new List<ConstructionEstimateSummary>();
        using var connection = Database.Open();
        using var cmd = connection.CreateCommand();
        // Dividing the cents columns by 100.0 forces real division, so 12345 reads as 123.45
        // rather than 123. date(Date) sorts by calendar date, and EstimateNo breaks ties between
        // estimates of the same day, newest first.
        cmd.CommandText = """
SELECT Id,EstimateNo,Date,COALESCE(Customer,''),COALESCE(Project,''),COALESCE(Status,'Draft'),COALESCE(JobNo,''),COALESCE(QuoteNo,''),TotalCostMinor/100.0,TotalSellMinor/100.0
FROM Estimates WHERE EstimateType=$type
ORDER BY date(Date) DESC, EstimateNo DESC
""";
        cmd.Parameters.AddWithValue("$type", EstimateType);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A missing or unreadable date is shown as today rather than failing the list.
            DateTime.TryParse(reader.GetString(2), out var date);
            // TryParse leaves date at default(DateTime) when it fails, which is the value tested
            // here.
            result.Add(new ConstructionEstimateSummary
            {
                Id = reader.GetString(0), EstimateNo = reader.GetString(1), Date = date == default ? DateTime.Today : date,
                Customer = reader.GetString(3), Project = reader.GetString(4), Status = reader.GetString(5), JobNo = reader.GetString(6),
                QuoteNo = reader.GetString(7), TotalCost = reader.GetDouble(8), TotalSell = reader.GetDouble(9)
            });
        }
        return result;
    }

    /// <summary>
    /// Loads the header and its lines in LineNo order; throws when the id is blank or does not
    /// name a janitorial estimate.
    /// </summary>
    public static ConstructionEstimateDocument Load(string id)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view a janitorial estimate");
        // A blank id is refused before any database work, since it could never match a stored row.
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Choose a saved janitorial estimate first.");
        var document = new ConstructionEstimateDocument();
        using var connection = Database.Open();
        using (var header = connection.CreateCommand())
        {
            // Filtering on EstimateType as well as Id makes an estimate of another type report as
            // not found instead of opening as janitorial.
            header.CommandText = """
SELECT Id,EstimateNo,Date,COALESCE(Customer,''),COALESCE(Project,''),COALESCE(Status,'Draft'),COALESCE(JobNo,''),COALESCE(QuoteNo,'')
FROM Estimates WHERE Id=$id AND EstimateType=$type
""";
            header.Parameters.AddWithValue("$id", id);
            header.Parameters.AddWithValue("$type", EstimateType);
            using var reader = header.ExecuteReader();
            // Throwing here still disposes the reader and connection through their using
            // declarations.
            if (!reader.Read()) throw new InvalidOperationException("The saved janitorial estimate could not be found.");
            DateTime.TryParse(reader.GetString(2), out var date);
            document.Id = reader.GetString(0); document.EstimateNo = reader.GetString(1);
            document.Date = date == default ? DateTime.Today : date;
            document.Customer = reader.GetString(3); document.Project = reader.GetString(4);
            document.Status = reader.GetString(5); document.JobNo = reader.GetString(6); document.QuoteNo = reader.GetString(7);
        }
        using var cmd = connection.CreateCommand();
        // COALESCE gives each nullable column the same default Save would have written, and a
        // missing LaborBurdenPercent reads as 0. Ordering by LineNo restores the order Save wrote.
        cmd.CommandText = """
SELECT Included,COALESCE(Category,''),COALESCE(WorkType,''),ItemName,COALESCE(Description,''),Quantity,COALESCE(Unit,'Each'),
MaterialUnitCostMinor/100.0,LaborUnitCostMinor/100.0,EquipmentUnitCostMinor/100.0,SubcontractorUnitCostMinor/100.0,OtherUnitCostMinor/100.0,WastePercent,MarkupPercent,COALESCE(SovCategory,'Other'),
COALESCE(MaterialDetailJson,''),COALESCE(LaborDetailJson,''),COALESCE(EquipmentDetailJson,''),COALESCE(LaborBurdenPercent,0)
FROM EstimateLines WHERE EstimateId=$id ORDER BY LineNo
""";
        cmd.Parameters.AddWithValue("$id", id);
        using var lines = cmd.ExecuteReader();
        while (lines.Read())
        {
            // The row first takes the stored unit costs; the detail lists applied below may then
            // replace them.
            var row = new ConstructionEstimateLineRow
            {
                Included = lines.GetInt32(0) != 0, Category = lines.GetString(1), WorkType = lines.GetString(2), ItemName = lines.GetString(3),
                Description = lines.GetString(4),
                Quantity = lines.GetDouble(5), Unit = lines.GetString(6), MaterialUnitCost = lines.GetDouble(7),
                LaborUnitCost = lines.GetDouble(8), EquipmentUnitCost = lines.GetDouble(9), SubcontractorUnitCost = lines.GetDouble(10),
                OtherUnitCost = lines.GetDouble(11), WastePercent = lines.GetDouble(12), MarkupPercent = lines.GetDouble(13),
                SovCategory = lines.GetString(14)
            };
            // Detail lists are applied only when present, so lines without details keep their
            // stored unit costs.
            var materialDetails = Deserialize<MaterialCostDetailRow>(lines.GetString(15));
            var laborDetails = Deserialize<LaborCostDetailRow>(lines.GetString(16));
            var equipmentDetails = Deserialize<EquipmentCostDetailRow>(lines.GetString(17));
            if (materialDetails.Count > 0) row.ApplyMaterialDetails(materialDetails);
            // The stored burden percent is passed only together with labor details; without them
            // it is not applied to the row.
            if (laborDetails.Count > 0) row.ApplyLaborDetails(laborDetails, lines.GetDouble(18));
            if (equipmentDetails.Count > 0) row.ApplyEquipmentDetails(equipmentDetails);
            document.Lines.Add(row);
        }
        return document;
    }

    /// <summary>
    /// Saves the whole estimate in one transaction: header upsert, full replacement of lines, audit
    /// entry and counter advance either all commit or none do. Returns the id and number, which a
    /// new estimate receives here.
    /// </summary>
    public static (string Id, string EstimateNo) Save(ConstructionEstimateDocument document)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "save a janitorial estimate");
        LicenseService.EnsureWriteAllowed("saving a janitorial estimate");
        // Checked before the transaction opens, so an empty estimate leaves no trace and does not
        // advance the number sequence.
        if (document.Lines.Count == 0) throw new InvalidOperationException("Add at least one janitorial service before saving the estimate.");
        // A blank id marks a new estimate and gets a fresh GUID; an existing id is trimmed so it
        // matches the stored key.
        var id = string.IsNullOrWhiteSpace(document.Id) ? Guid.NewGuid().ToString() : document.Id.Trim();
        // The suggested number is taken before the transaction and only consumed by
        // AdvanceEstimateCounter at the end, once the save is about to commit.
        var estimateNo = string.IsNullOrWhiteSpace(document.EstimateNo) ? EstimateWorkflowService.SuggestNextEstimateNumber() : document.EstimateNo.Trim();
        var status = string.IsNullOrWhiteSpace(document.Status) ? "Draft" : document.Status.Trim();
        // Sortable ISO 8601 local time without offset; the same value fills CreatedAt and
        // UpdatedAt on insert.
        var now = DateTime.Now.ToString("s");
        // Any time of day is dropped, and an unset date saves as today.
        var date = document.Date == default ? DateTime.Today : document.Date.Date;
        // Only included lines count toward cost, and the sum is rounded once after adding. Sell
        // comes from the quote pricing service over the full line list.
        var totalCost = MoneyMath.Round(document.Lines.Where(x => x.Included).Sum(x => x.TotalCost));
        var totalSell = ConstructionEstimateQuotePricingService.Total(document.Lines);
        using var connection = Database.Open();
        using var transaction = connection.BeginTransaction();
        // The check runs only for an incoming id; a newly generated GUID has nothing to verify.
        if (!string.IsNullOrWhiteSpace(document.Id))
        {
            // An id that no longer names a janitorial estimate is refused, so the upsert below can
            // never recreate a deleted estimate or overwrite an estimate of another type.
            using var current = connection.CreateCommand();
            current.Transaction = transaction;
            current.CommandText = "SELECT COUNT(*) FROM Estimates WHERE Id=$id AND EstimateType=$type";
            current.Parameters.AddWithValue("$id", id);
            current.Parameters.AddWithValue("$type", EstimateType);
            // A null scalar is treated as a count of 0, which fails the check.
            if (Convert.ToInt64(current.ExecuteScalar() ?? 0L) != 1L)
                throw new InvalidOperationException("This saved janitorial estimate no longer exists. Reopen the estimate instead of overwriting it.");
        }
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // On conflict EstimateType and CreatedAt are left untouched, so an update keeps the
            // original type and creation time.
            cmd.CommandText = """
INSERT INTO Estimates(Id,EstimateNo,Date,Customer,Project,EstimateType,Status,JobNo,QuoteNo,TotalCost,TotalSell,CreatedAt,UpdatedAt)
VALUES($id,$no,$date,$customer,$project,$type,$status,$job,$quote,$cost,$sell,$now,$now)
ON CONFLICT(Id) DO UPDATE SET EstimateNo=excluded.EstimateNo,Date=excluded.Date,Customer=excluded.Customer,Project=excluded.Project,
Status=excluded.Status,JobNo=excluded.JobNo,QuoteNo=excluded.QuoteNo,TotalCost=excluded.TotalCost,TotalSell=excluded.TotalSell,UpdatedAt=excluded.UpdatedAt
""";
            cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$no", estimateNo);
            // yyyy-MM-dd is the form that date(Date) in List and DateTime.TryParse in Load both
            // read.
            cmd.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$customer", document.Customer?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$project", document.Project?.Trim() ?? ""); cmd.Parameters.AddWithValue("$type", EstimateType);
            cmd.Parameters.AddWithValue("$status", status);
            cmd.Parameters.AddWithValue("$job", document.JobNo?.Trim() ?? ""); cmd.Parameters.AddWithValue("$quote", document.QuoteNo?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$cost", totalCost); cmd.Parameters.AddWithValue("$sell", totalSell); cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
        // Lines have no identity of their own, so every save deletes them all and reinserts them,
        // renumbering LineNo from 1; removed or reordered lines need no separate handling.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM EstimateLines WHERE EstimateId=$id";
            delete.Parameters.AddWithValue("$id", id);
            delete.ExecuteNonQuery();
        }
        // Incremented once per insert, so the numbers follow document.Lines order without gaps.
        var lineNo = 1;
        foreach (var line in document.Lines)
        {
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO EstimateLines(EstimateId,LineNo,Included,Category,WorkType,ItemName,Description,Quantity,Unit,
MaterialUnitCost,LaborUnitCost,EquipmentUnitCost,SubcontractorUnitCost,OtherUnitCost,WastePercent,MarkupPercent,SovCategory,
MaterialDetailJson,LaborDetailJson,EquipmentDetailJson,LaborBurdenPercent)
VALUES($estimate,$line,$included,$category,$type,$item,$description,$qty,$unit,$material,$labor,$equipment,$sub,$other,$waste,$markup,$sov,$materialJson,$laborJson,$equipmentJson,$burden)
""";
            insert.Parameters.AddWithValue("$estimate", id); insert.Parameters.AddWithValue("$line", lineNo++);
            insert.Parameters.AddWithValue("$included", line.Included ? 1 : 0); insert.Parameters.AddWithValue("$category", line.Category ?? "");
            insert.Parameters.AddWithValue("$type", line.WorkType ?? ""); insert.Parameters.AddWithValue("$item", line.ItemName ?? "");
            insert.Parameters.AddWithValue("$description", line.Description ?? "");
            insert.Parameters.AddWithValue("$qty", line.Quantity);
            insert.Parameters.AddWithValue("$unit", line.Unit ?? "Each"); insert.Parameters.AddWithValue("$material", line.MaterialUnitCost);
            insert.Parameters.AddWithValue("$labor", line.LaborUnitCost); insert.Parameters.AddWithValue("$equipment", line.EquipmentUnitCost);
            insert.Parameters.AddWithValue("$sub", line.SubcontractorUnitCost); insert.Parameters.AddWithValue("$other", line.OtherUnitCost);
            insert.Parameters.AddWithValue("$waste", line.WastePercent); insert.Parameters.AddWithValue("$markup", line.MarkupPercent);
            // An empty detail list serializes as "[]", which Deserialize reads back as empty, so
            // Load leaves that row's unit costs as stored.
            insert.Parameters.AddWithValue("$sov", line.SovCategory ?? "Other"); insert.Parameters.AddWithValue("$materialJson", JsonSerializer.Serialize(line.MaterialDetails, JsonOptions));
            insert.Parameters.AddWithValue("$laborJson", JsonSerializer.Serialize(line.LaborDetails, JsonOptions));
            insert.Parameters.AddWithValue("$equipmentJson", JsonSerializer.Serialize(line.EquipmentDetails, JsonOptions));
            insert.Parameters.AddWithValue("$burden", line.LaborBurdenPercent);
            insert.ExecuteNonQuery();
        }
        // ADD or EDIT follows whether the caller sent an id, not whether a row existed. The
        // {totalSell:C2} text uses the current culture's currency format.
        AuditService.Log(connection, transaction, string.IsNullOrWhiteSpace(document.Id) ? "ADD" : "EDIT", "Janitorial Estimate", estimateNo, $"{document.Customer?.Trim() ?? ""}; {document.Project?.Trim() ?? ""}; {totalSell:C2}; {status}");
        // Inside the transaction, so the number sequence only advances when the save commits.
        EstimateWorkflowService.AdvanceEstimateCounter(connection, transaction, estimateNo);
        // Until this commit nothing is visible; an exception earlier leaves the transaction
        // uncommitted when it is disposed.
        transaction.Commit();
        return (id, estimateNo);
    }

    /// <summary>
    /// Blank or malformed JSON yields an empty list, so one bad detail column never stops an
    /// estimate from loading.
    /// </summary>
    private static List<T> Deserialize<T>(string json)
    {
        // Returns a new empty list rather than null, so callers can test Count without a null
        // check.
        if (string.IsNullOrWhiteSpace(json)) return [];
        // The bare catch swallows every deserialization failure; a JSON null literal also falls
        // back to an empty list.
        try { return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? []; }
        catch { return []; }
    }
}
