/*
 * Creates a construction job's cost budget and schedule-of-values lines from a saved construction
 * estimate. SeedNewJob seeds inside the caller's transaction and requires the job to have no cost
 * lines. RecoverMissingLegacyBudget checks permission, license and profile, takes and verifies a
 * backup, finds the one matching estimate, seeds while tolerating all-zero existing lines, then
 * commits. Seed groups included estimate lines by category, writes one line per group, and records
 * an import marker and an audit entry in the same transaction.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
namespace IxvoLor.App.Services;

public static class ConstructionEstimateBudgetService
{
    public static void SeedNewJob(SqliteConnection c,SqliteTransaction tx,string estimateId,string jobNo) => Seed(c,tx,estimateId,jobNo,false);

    public static string RecoverMissingLegacyBudget(string jobNo)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","Edit"),"recover a historical Construction budget",null);
        LicenseService.EnsureWriteAllowed("recovering a historical Construction budget");
        if(!BusinessProfileService.UsesProjectCosting || string.IsNullOrWhiteSpace(jobNo)) throw new InvalidOperationException("Select a Construction Job to recover its budget.");
        // The backup is taken and verified before any write, and its value is what the method
        // returns.
        var backup=BackupService.CreateBackup("PreConstructionBudgetRecovery"); if(!BackupService.VerifyBackup(backup).IsValid) throw new InvalidOperationException("The pre-recovery company backup failed verification. Nothing was changed.");
        using var c=Database.Open(); using var tx=c.BeginTransaction(); string estimateId;
        // The source estimate must be a Construction estimate for the job's customer whose total
        // sell equals the job's original contract, and exactly one such estimate must match.
        using(var id=c.CreateCommand()){id.Transaction=tx; id.CommandText=@"SELECT e.Id FROM Estimates e JOIN Jobs j ON j.JobNo=e.JobNo
WHERE e.JobNo=$job AND COALESCE(e.EstimateType,'Construction')='Construction'
AND e.Customer=j.Customer AND e.TotalSellMinor=j.ContractAmountMinor"; id.Parameters.AddWithValue("$job",jobNo.Trim()); using var r=id.ExecuteReader();
            if(!r.Read()) throw new InvalidOperationException("No matching immutable Construction estimate and original contract were found. Cannot infer this Job's budget."); estimateId=r.GetString(0); if(r.Read()) throw new InvalidOperationException("More than one source estimate is linked to the Job. Manual review required.");}
        Seed(c,tx,estimateId,jobNo.Trim(),true);
        tx.Commit(); return backup;
    }

    private static void Seed(SqliteConnection c,SqliteTransaction tx,string estimateId,string jobNo,bool allowLegacyZeroRows)
    {
        using var header=c.CreateCommand(); header.Transaction=tx; header.CommandText="SELECT COALESCE(EstimateType,'Construction'),COALESCE(TotalCostMinor,0),COALESCE(TotalSellMinor,0)\nFROM Estimates WHERE Id=$id"; header.Parameters.AddWithValue("$id",estimateId);
        // Rejects a missing estimate or one whose type is not Construction, compared
        // case-insensitively.
        long sourceCost,sourceSell; using(var r=header.ExecuteReader()){ if(!r.Read()||!string.Equals(r.GetString(0),"Construction",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The saved Construction estimate is missing; no Job budget was created."); sourceCost=r.GetInt64(1); sourceSell=r.GetInt64(2);}
        // For a new job, any existing line blocks seeding; recovery allows existing lines only if
        // all their budget and scheduled amounts are zero.
        using(var existing=c.CreateCommand()){existing.Transaction=tx; existing.CommandText="SELECT COUNT(*),COALESCE(SUM(ABS(OriginalBudgetMinor)+ABS(ScheduledValueMinor)),0) FROM JobCostLines WHERE JobNo=$job"; existing.Parameters.AddWithValue("$job",jobNo); using var r=existing.ExecuteReader(); if(!r.Read()) throw new InvalidOperationException("Unable to check prior Job schedule."); int rows=r.GetInt32(0); long allocated=r.GetInt64(1); if(rows>0 && (!allowLegacyZeroRows || allocated!=0)) throw new InvalidOperationException("Job already has a nonempty budget or SOV. No historic financial values were changed; reconcile manually.");}
        var groups=new Dictionary<string,(decimal Cost,decimal Sell,string Description)>(StringComparer.OrdinalIgnoreCase);
        using(var lines=c.CreateCommand()){
            lines.Transaction=tx;
            lines.CommandText=@"SELECT COALESCE(SovCategory,'Other'),COALESCE(ItemName,''),
COALESCE(Quantity,0),COALESCE(MaterialUnitCostMinor,0),COALESCE(LaborUnitCostMinor,0),
COALESCE(EquipmentUnitCostMinor,0),COALESCE(SubcontractorUnitCostMinor,0),COALESCE(OtherUnitCostMinor,0),
COALESCE(WastePercent,0),COALESCE(MarkupPercent,0)
FROM EstimateLines WHERE EstimateId=$id AND Included=1 ORDER BY LineNo";
            lines.Parameters.AddWithValue("$id",estimateId);
            using var r=lines.ExecuteReader();
            while(r.Read()){
                // Blank categories become Other. The case-insensitive dictionary merges categories
                // that differ only in case, keeping the first spelling and the first non-blank
                // description.
                var category=string.IsNullOrWhiteSpace(r.GetString(0))?"Other":r.GetString(0).Trim();
                var description=r.GetString(1); decimal qty=Convert.ToDecimal(r.GetDouble(2));
                // Unit cost is in minor units, with waste applied to material only. For example,
                // qty 10 with material 1,000 at 10 percent waste gives 1,100, plus labor 500 makes
                // 1,600, so cost is 160.00; markup 20 then gives sell 192.00, and a negative
                // markup counts as zero.
                decimal unit=(r.GetInt64(3)*(1m+Convert.ToDecimal(r.GetDouble(8))/100m)+r.GetInt64(4)+r.GetInt64(5)+r.GetInt64(6)+r.GetInt64(7));
                decimal baseCost=qty*unit/100m; decimal baseSell=baseCost*(1m+Math.Max(0m,Convert.ToDecimal(r.GetDouble(9)))/100m);
                if(groups.TryGetValue(category,out var existing)) groups[category]=(existing.Cost+baseCost,existing.Sell+baseSell,string.IsNullOrWhiteSpace(existing.Description)?description:existing.Description);
                else groups[category]=(baseCost,baseSell,description);
            }
        }
        if(groups.Count==0) throw new InvalidOperationException("The saved estimate contains no included work items; Job budget is not created.");
        var ordered=groups.OrderBy(x=>x.Key,StringComparer.OrdinalIgnoreCase).ToArray();
        // Recovery numbers new lines after the highest existing LineNo; new jobs start at 1.
        long budget=0,scheduled=0; int old=0; if(allowLegacyZeroRows){using var m=c.CreateCommand(); m.Transaction=tx; m.CommandText="SELECT COALESCE(MAX(LineNo),0) FROM JobCostLines WHERE JobNo=$job"; m.Parameters.AddWithValue("$job",jobNo); old=Convert.ToInt32(m.ExecuteScalar()??0);}
        // The same local timestamp fills CreatedAt and UpdatedAt on every inserted line.
        var now=DateTime.Now.ToString("s");
        for(int i=0;i<ordered.Length;i++)
        {
            bool last=i==ordered.Length-1;
            // The last group takes the remainder of the header totals, so the lines add up exactly
            // to the estimate. For example, header cost 100,000 minor with two earlier groups of
            // 33,333 leaves 33,334. Any negative amount aborts the seed.
            long b=last?checked(sourceCost-budget):MoneyMath.ToMinor(ordered[i].Value.Cost);
            long s=last?checked(sourceSell-scheduled):MoneyMath.ToMinor(ordered[i].Value.Sell);
            if(b<0||s<0) throw new InvalidOperationException("Estimate line totals do not reconcile to its locked header. Review the saved estimate before creating the Job.");
            budget=checked(budget+b); scheduled=checked(scheduled+s);
            using var ins=c.CreateCommand(); ins.Transaction=tx; ins.CommandText=@"INSERT INTO JobCostLines(Id,JobNo,LineNo,Category,Description,OriginalBudget,ScheduledValue,Active,CreatedAt,UpdatedAt)
VALUES($id,$job,$line,$category,$description,$budget,$scheduled,1,$now,$now)";
            ins.Parameters.AddWithValue("$id",Guid.NewGuid().ToString()); ins.Parameters.AddWithValue("$job",jobNo);
            ins.Parameters.AddWithValue("$line",old+i+1); ins.Parameters.AddWithValue("$category",ordered[i].Key);
            ins.Parameters.AddWithValue("$description",ordered[i].Value.Description??"");
            ins.Parameters.AddWithValue("$budget",Convert.ToDouble(MoneyMath.FromMinor(b))); ins.Parameters.AddWithValue("$scheduled",Convert.ToDouble(MoneyMath.FromMinor(s)));
            ins.Parameters.AddWithValue("$now",now); if(ins.ExecuteNonQuery()!=1) throw new InvalidOperationException("Failed to create the Job budget line exactly once.");
        }
        // The job number is upper-cased so case variants share one marker. A second import of the
        // same estimate into the job inserts nothing and throws, and in RecoverMissingLegacyBudget
        // the uncommitted transaction then rolls back.
        var key="ConstructionSovImported:"+estimateId+":"+jobNo.ToUpperInvariant();
        using(var mark=c.CreateCommand()){mark.Transaction=tx; mark.CommandText="INSERT INTO Settings(Key,Value) VALUES($key,$value) ON CONFLICT(Key) DO NOTHING"; mark.Parameters.AddWithValue("$key",key); mark.Parameters.AddWithValue("$value",DateTime.UtcNow.ToString("O")); if(mark.ExecuteNonQuery()!=1) throw new InvalidOperationException("The estimate was already marked as imported into this Job. No duplicate budget was created.");}
        // The audit entry records which path ran, along with the header cost and contract.
        AuditService.Log(c,tx,"ADD","Schedule of Values",jobNo,$"{(allowLegacyZeroRows?"Verified-backup historical budget recovery":"Seeded from immutable Construction estimate")}; original cost {MoneyMath.FromMinor(sourceCost):C2}; contract {MoneyMath.FromMinor(sourceSell):C2}");
    }
}
