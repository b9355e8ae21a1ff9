/*
 * Stores construction estimates in SQLite and reads them back: it lists estimate summaries, loads
 * one estimate's header with its ordered lines, saves a whole estimate, and changes the workflow
 * status and the job and quote links. Each public method checks a permission before it opens the
 * database, and the two write paths also check the license. Save runs the draft-lock check, the
 * header upsert, a full delete-and-reinsert of the lines, the audit entry and the counter advance
 * in one transaction. Every query treats a null EstimateType as Construction. Line descriptions
 * carry area and allowance metadata, and the per-line cost details are stored as JSON.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System.Text.Json;

namespace IxvoLor.App.Services;

public static class ConstructionEstimateService
{
    /// <summary>
    /// Save and Load share these options; case-insensitive matching lets stored JSON bind even when
    /// its property casing differs from the row types.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<ConstructionEstimateSummary> List()
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view construction estimates");
        var result = new List<ConstructionEstimateSummary>();
        using var connection = Database.Open();
        using var cmd = connection.CreateCommand();
        // Money is read from the Minor columns and divided by 100.0 to get currency, so 12345
        // becomes 123.45. The newest date comes first, and EstimateNo breaks ties on the same
        // date.
        cmd.CommandText = """
SELECT Id,EstimateNo,Date,COALESCE(Customer,''),COALESCE(Project,''),COALESCE(Status,'Draft'),COALESCE(JobNo,''),COALESCE(QuoteNo,''),TotalCostMinor/100.0,TotalSellMinor/100.0
FROM Estimates WHERE COALESCE(EstimateType,'Construction')='Construction'
ORDER BY date(Date) DESC, EstimateNo DESC
""";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A date that cannot be parsed leaves the default value, which is shown as today's
            // date instead of 0001-01-01.
            DateTime.TryParse(reader.GetString(2), out var date);
            result.Add(new ConstructionEstimateSummary
            {
                Id = reader.GetString(0), EstimateNo = reader.GetString(1), Date = date == default ? DateTime.Today : date,
                Customer = reader.GetString(3), Project = reader.GetString(4), Status = reader.GetString(5), JobNo = reader.GetString(6),
                QuoteNo = reader.GetString(7), TotalCost = reader.GetDouble(8), TotalSell = reader.GetDouble(9)
            });
        }
        return result;
    }

    public static ConstructionEstimateDocument Load(string id)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view a construction estimate");
        // A blank id is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Choose a saved estimate first.");
        var document = new ConstructionEstimateDocument();
        using var connection = Database.Open();
        // The header command has its own using block so its reader is disposed before the line
        // query runs on the same connection.
        using (var header = connection.CreateCommand())
        {
            header.CommandText = """
SELECT Id,EstimateNo,Date,COALESCE(Customer,''),COALESCE(Project,''),COALESCE(Status,'Draft'),COALESCE(JobNo,''),COALESCE(QuoteNo,'')
FROM Estimates WHERE Id=$id AND COALESCE(EstimateType,'Construction')='Construction'
""";
            header.Parameters.AddWithValue("$id", id);
            using var reader = header.ExecuteReader();
            // A missing id and an estimate of another type give the same error.
            if (!reader.Read()) throw new InvalidOperationException("The saved construction estimate could not be found.");
            DateTime.TryParse(reader.GetString(2), out var date);
            document.Id = reader.GetString(0); document.EstimateNo = reader.GetString(1);
            document.Date = date == default ? DateTime.Today : date;
            document.Customer = reader.GetString(3); document.Project = reader.GetString(4);
            document.Status = reader.GetString(5); document.JobNo = reader.GetString(6); document.QuoteNo = reader.GetString(7);
        }
        using var cmd = connection.CreateCommand();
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
            // The stored description packs the area name and allowance flag together with the
            // text; decoding splits them back into separate row fields.
            var metadata = ConstructionEstimateLineMetadataService.DecodeDescription(lines.GetString(4));
            var row = new ConstructionEstimateLineRow
            {
                Included = lines.GetInt32(0) != 0, Category = lines.GetString(1), WorkType = lines.GetString(2), ItemName = lines.GetString(3),
                Description = metadata.Description,
                Quantity = lines.GetDouble(5), Unit = lines.GetString(6), MaterialUnitCost = lines.GetDouble(7),
                LaborUnitCost = lines.GetDouble(8), EquipmentUnitCost = lines.GetDouble(9), SubcontractorUnitCost = lines.GetDouble(10),
                OtherUnitCost = lines.GetDouble(11), WastePercent = lines.GetDouble(12), MarkupPercent = lines.GetDouble(13),
                SovCategory = lines.GetString(14), AreaName = metadata.AreaName, IsAllowance = metadata.IsAllowance
            };
            // Empty or malformed JSON yields an empty list through Deserialize, so a bad detail
            // column never stops the load.
            var materialDetails = Deserialize<MaterialCostDetailRow>(lines.GetString(15));
            var laborDetails = Deserialize<LaborCostDetailRow>(lines.GetString(16));
            var equipmentDetails = Deserialize<EquipmentCostDetailRow>(lines.GetString(17));
            // A detail list is applied only when it has entries, so a line with no stored details
            // keeps the unit costs read from the columns. The labor burden is used only with labor
            // details.
            if (materialDetails.Count > 0) row.ApplyMaterialDetails(materialDetails);
            if (laborDetails.Count > 0) row.ApplyLaborDetails(laborDetails, lines.GetDouble(18));
            if (equipmentDetails.Count > 0) row.ApplyEquipmentDetails(equipmentDetails);
            document.Lines.Add(row);
        }
        return document;
    }

    public static (string Id, string EstimateNo) Save(ConstructionEstimateDocument document)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "save a construction estimate");
        LicenseService.EnsureWriteAllowed("saving a construction estimate");
        // An estimate with no lines cannot be saved, so every saved estimate has at least one
        // line.
        if (document.Lines.Count == 0) throw new InvalidOperationException("Add at least one estimate line before saving the estimate.");
        // An unsaved document gets a new GUID. A saved id is trimmed so it matches the stored key.
        var id = string.IsNullOrWhiteSpace(document.Id) ? Guid.NewGuid().ToString() : document.Id.Trim();
        // A blank number takes the suggested next number, and AdvanceEstimateCounter then records
        // it in the same transaction.
        var estimateNo = string.IsNullOrWhiteSpace(document.EstimateNo) ? EstimateWorkflowService.SuggestNextEstimateNumber() : document.EstimateNo.Trim();
        var now = DateTime.Now.ToString("s");
        // The time part is dropped because the date is stored as yyyy-MM-dd.
        var date = document.Date == default ? DateTime.Today : document.Date.Date;
        // Both totals count only included lines. Cost sums each line's TotalCost, while sell comes
        // from the explicit Sell Price through the quote pricing service.
        var totalCost = MoneyMath.Round(document.Lines.Where(x => x.Included).Sum(x => x.TotalCost));
        var totalSell = ConstructionEstimateQuotePricingService.Total(document.Lines);
        using var connection = Database.Open();
        using var transaction = connection.BeginTransaction();
        using (var current = connection.CreateCommand())
        {
            current.Transaction = transaction;
            current.CommandText = "SELECT COALESCE(Status,'Draft'),COALESCE(JobNo,''),COALESCE(QuoteNo,'')\nFROM Estimates WHERE Id=$id AND COALESCE(EstimateType,'Construction')='Construction'";
            current.Parameters.AddWithValue("$id", id);
            using var reader = current.ExecuteReader();
            // An existing estimate can be overwritten only while it is a Draft with no job or
            // quote number. For example, a status of Quoted or a JobNo of J-100 throws, and
            // nothing is written.
            if (reader.Read())
            {
                if (!reader.GetString(0).Equals("Draft", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(reader.GetString(1))
                    || !string.IsNullOrWhiteSpace(reader.GetString(2)))
                    throw new InvalidOperationException("This construction estimate is no longer a draft or is linked to a quote/job. Its original amounts are locked; create a new estimate for revisions.");
            }
            else if (!string.IsNullOrWhiteSpace(document.Id))
            {
                throw new InvalidOperationException("This saved construction estimate no longer exists. Reopen the estimate instead of overwriting it.");
            }
        }
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // The upsert never changes CreatedAt or EstimateType on conflict, so the first insert
            // keeps both.
            cmd.CommandText = """
INSERT INTO Estimates(Id,EstimateNo,Date,Customer,Project,EstimateType,Status,JobNo,QuoteNo,TotalCost,TotalSell,CreatedAt,UpdatedAt)
VALUES($id,$no,$date,$customer,$project,'Construction',$status,$job,$quote,$cost,$sell,$now,$now)
ON CONFLICT(Id) DO UPDATE SET EstimateNo=excluded.EstimateNo,Date=excluded.Date,Customer=excluded.Customer,Project=excluded.Project,
Status=excluded.Status,JobNo=excluded.JobNo,QuoteNo=excluded.QuoteNo,TotalCost=excluded.TotalCost,TotalSell=excluded.TotalSell,UpdatedAt=excluded.UpdatedAt
""";
            cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$no", estimateNo);
            cmd.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$customer", document.Customer?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$project", document.Project?.Trim() ?? ""); cmd.Parameters.AddWithValue("$status", NormalizeStatus(document.Status));
            cmd.Parameters.AddWithValue("$job", document.JobNo?.Trim() ?? ""); cmd.Parameters.AddWithValue("$quote", document.QuoteNo?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$cost", totalCost); cmd.Parameters.AddWithValue("$sell", totalSell); cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
        // All old lines are deleted and the current list is reinserted. Lines removed in the
        // editor therefore disappear, and LineNo is renumbered from 1 in list order, which is the
        // order Load reads back.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM EstimateLines WHERE EstimateId=$id";
            delete.Parameters.AddWithValue("$id", id);
            delete.ExecuteNonQuery();
        }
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
            // Only an explicit false stores 0; any other value stores 1.
            insert.Parameters.AddWithValue("$included", line.Included == false ? 0 : 1); insert.Parameters.AddWithValue("$category", line.Category ?? "");
            insert.Parameters.AddWithValue("$type", line.WorkType ?? ""); insert.Parameters.AddWithValue("$item", line.ItemName ?? "");
            // This is the inverse of DecodeDescription in Load, so area and allowance survive in
            // the single Description column.
            insert.Parameters.AddWithValue("$description", ConstructionEstimateLineMetadataService.EncodeDescription(line.Description, line.AreaName, line.IsAllowance));
            insert.Parameters.AddWithValue("$qty", line.Quantity);
            insert.Parameters.AddWithValue("$unit", line.Unit ?? "Each"); insert.Parameters.AddWithValue("$material", line.MaterialUnitCost);
            insert.Parameters.AddWithValue("$labor", line.LaborUnitCost); insert.Parameters.AddWithValue("$equipment", line.EquipmentUnitCost);
            insert.Parameters.AddWithValue("$sub", line.SubcontractorUnitCost); insert.Parameters.AddWithValue("$other", line.OtherUnitCost);
            insert.Parameters.AddWithValue("$waste", line.WastePercent); insert.Parameters.AddWithValue("$markup", line.MarkupPercent);
            // The detail lists are serialized with the same options Load uses to deserialize them.
            insert.Parameters.AddWithValue("$sov", line.SovCategory ?? "Other"); insert.Parameters.AddWithValue("$materialJson", JsonSerializer.Serialize(line.MaterialDetails, JsonOptions));
            insert.Parameters.AddWithValue("$laborJson", JsonSerializer.Serialize(line.LaborDetails, JsonOptions));
            insert.Parameters.AddWithValue("$equipmentJson", JsonSerializer.Serialize(line.EquipmentDetails, JsonOptions));
            insert.Parameters.AddWithValue("$burden", line.LaborBurdenPercent);
            insert.ExecuteNonQuery();
        }
        // The action is ADD when the caller had no id and EDIT otherwise. The detail text holds
        // the sell total formatted as currency in the current culture.
        AuditService.Log(connection, transaction, string.IsNullOrWhiteSpace(document.Id) ? "ADD" : "EDIT", "Construction Estimate", estimateNo, $"{document.Customer?.Trim() ?? ""}; {document.Project?.Trim() ?? ""}; {totalSell:C2}; {NormalizeStatus(document.Status)}");
        EstimateWorkflowService.AdvanceEstimateCounter(connection, transaction, estimateNo);
        // Nothing is written unless this commit is reached; an exception before it disposes the
        // transaction uncommitted.
        transaction.Commit();
        return (id, estimateNo);
    }

    /// <summary>
    /// A null argument leaves its column unchanged, while an empty string clears a job or quote
    /// link after trimming. A blank id returns silently, even before the permission check.
    /// </summary>
    public static void UpdateLinks(string id, string? status = null, string? jobNo = null, string? quoteNo = null)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "update a construction estimate workflow link");
        LicenseService.EnsureWriteAllowed("updating a construction estimate workflow link");
        using var connection = Database.Open();
        using var transaction = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // UpdatedAt is always set, so the SET clause is never empty. Column names come from fixed
        // strings and the values are parameters.
        var fields = new List<string> { "UpdatedAt=$now" };
        cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("s"));
        if (status is not null) { fields.Add("Status=$status"); cmd.Parameters.AddWithValue("$status", NormalizeStatus(status)); }
        if (jobNo is not null) { fields.Add("JobNo=$job"); cmd.Parameters.AddWithValue("$job", jobNo.Trim()); }
        if (quoteNo is not null) { fields.Add("QuoteNo=$quote"); cmd.Parameters.AddWithValue("$quote", quoteNo.Trim()); }
        cmd.CommandText = "UPDATE Estimates SET " + string.Join(",", fields) + " WHERE Id=$id AND COALESCE(EstimateType,'Construction')='Construction'";
        // Zero affected rows means the id is missing or belongs to another estimate type. The
        // throw skips the commit, so no audit entry is kept.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The construction estimate workflow link could not be updated.");
        // The audit entry records the raw arguments, not the normalized or trimmed values, and
        // shows "(unchanged)" for nulls.
        AuditService.Log(connection, transaction, "LINK", "Construction Estimate", id, $"Status={status ?? "(unchanged)"}; Job={jobNo ?? "(unchanged)"}; Quote={quoteNo ?? "(unchanged)"}");
        transaction.Commit();
    }

    /// <summary>
    /// The match is exact and case-sensitive after trimming. Null, unknown values and differently
    /// cased values such as "quoted" all become Draft.
    /// </summary>
    private static string NormalizeStatus(string? value) => (value ?? "Draft").Trim() switch
    {
        "Quoted" => "Quoted", "Accepted" => "Accepted", "Declined" => "Declined", "Expired" => "Expired", "Converted to Job" => "Converted to Job", _ => "Draft"
    };

    /// <summary>
    /// Returns an empty list for blank text, JSON null or malformed JSON, so callers can simply
    /// test Count.
    /// </summary>
    private static List<T> Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? []; }
        catch { return []; }
    }
}
