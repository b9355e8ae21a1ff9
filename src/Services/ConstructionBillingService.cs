/*
 * Reports a construction job's contract, billing and payment position, and guards invoices against
 * that contract. ConstructionBillingService builds a snapshot of revised contract, posted billing,
 * payments and drafts. It then uses that snapshot to form per-line progress billing rows, and it
 * maps line categories to revenue accounts. ConstructionContractBillingGuard checks an invoice
 * inside the caller's transaction before the invoice is saved.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
namespace IxvoLor.App.Services;

public static class ConstructionBillingService
{
    /// <summary>
    /// True only for a non-blank job number that has at least one active JobCostLines row; a null
    /// scalar counts as zero.
    /// </summary>
    public static bool HasSchedule(string jobNo)
        => !string.IsNullOrWhiteSpace(jobNo) && Convert.ToInt32(Database.Scalar(
            "SELECT COUNT(*) FROM JobCostLines WHERE JobNo=$job AND Active=1", ("$job", jobNo)) ?? 0) > 0;

    public static ConstructionBillingSnapshot GetSnapshot(string jobNo)
    {
        using var c=Database.Open();
        using var cmd=c.CreateCommand();
        // Columns in order: customer, contract plus approved change orders, posted billing,
        // payments on that billing, and draft billing. A blank DocumentType counts as an invoice,
        // posted means a non-empty PostedEntryId, and Void or Reversed invoices and Reversed
        // payments are left out.
        cmd.CommandText=@"SELECT COALESCE(j.Customer,''),
j.ContractAmountMinor/100.0+COALESCE((SELECT SUM(ContractAdjustmentMinor)/100.0 FROM ChangeOrders WHERE JobNo=j.JobNo AND Status='Approved'),0),
COALESCE((SELECT SUM(i.AmountMinor)/100.0 FROM Invoices i WHERE i.Job=j.JobNo AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
 AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')),0),
COALESCE((SELECT SUM(pa.AmountMinor)/100.0 FROM PaymentApplications pa
 JOIN Invoices i ON i.Id=pa.InvoiceId
 JOIN CustomerPayments p ON p.Id=pa.PaymentId
 WHERE i.Job=j.JobNo AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
 AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
 AND COALESCE(p.Status,'Posted')<>'Reversed'),0),
COALESCE((SELECT SUM(i.AmountMinor)/100.0 FROM Invoices i WHERE i.Job=j.JobNo AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
 AND COALESCE(i.PostedEntryId,'')='' AND COALESCE(i.Status,'')='Draft'),0)
FROM Jobs j WHERE j.JobNo=$job";
        cmd.Parameters.AddWithValue("$job",jobNo);
        using var r=cmd.ExecuteReader();
        if(!r.Read()) throw new InvalidOperationException("Job "+jobNo+" could not be found.");
        return new ConstructionBillingSnapshot{JobNo=jobNo,Customer=r.GetString(0),RevisedContract=r.GetDouble(1),PostedBilled=r.GetDouble(2),Paid=r.GetDouble(3),DraftInvoices=r.GetDouble(4)};
    }

    /// <summary>
    /// Returns active cost lines scheduled above half a cent, in LineNo order, each with its posted
    /// billing, plus at most one catch-all row marked IsUnallocated.
    /// </summary>
    public static List<ProgressBillingLineRow> GetBillingLines(string jobNo,ConstructionBillingSnapshot snapshot)
    {
        var rows=new List<ProgressBillingLineRow>();
        using var c=Database.Open();
        using(var cmd=c.CreateCommand()){
            cmd.CommandText=@"SELECT l.Id,l.LineNo,l.Category,COALESCE(l.Description,''),l.ScheduledValueMinor/100.0,
COALESCE((SELECT SUM(il.AmountMinor)/100.0 FROM InvoiceLines il
 JOIN Invoices i ON i.Id=il.InvoiceId
 WHERE il.CostLineId=l.Id AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
 AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')),0)
FROM JobCostLines l WHERE l.JobNo=$job AND l.Active=1 AND l.ScheduledValueMinor/100.0>0.004 ORDER BY l.LineNo";
            cmd.Parameters.AddWithValue("$job",jobNo);
            using var r=cmd.ExecuteReader();
            while(r.Read()){
                var scheduled=r.GetDouble(4); var before=r.GetDouble(5);
                // Bill-through percent is previously billed over scheduled, capped at 100:
                // scheduled 2,000 with 500 billed gives 25, and a near-zero schedule gives 0.
                rows.Add(new ProgressBillingLineRow{CostLineId=r.GetString(0),LineNo=r.GetInt32(1),Category=r.GetString(2),Description=r.GetString(3),ScheduledValue=scheduled,PreviouslyBilled=before,BillThroughPercent=Math.Abs(scheduled)<0.005?0:Math.Min(100,before/scheduled*100)});
            }
        }
        var scheduledTotal=rows.Sum(x=>x.PreviouslyBilled); var hadSchedule=rows.Sum(x=>x.ScheduledValue);
        var scheduleAdjustments=snapshot.RevisedContract-hadSchedule;
        var unallocatedBefore=Math.Max(0,snapshot.PostedBilled-scheduledTotal);
        // With no qualifying lines but a positive contract, the whole contract becomes one row
        // carrying all posted billing.
        if(rows.Count==0 && snapshot.RevisedContract>0.004){
            rows.Add(new ProgressBillingLineRow{CostLineId="",LineNo=0,Category="Project Contract",Description="Whole-job progress billing",ScheduledValue=snapshot.RevisedContract,PreviouslyBilled=snapshot.PostedBilled,IsUnallocated=true,BillThroughPercent=snapshot.BilledPercent});
        } else if(scheduleAdjustments>0.004 || unallocatedBefore>0.004){
            // Otherwise the catch-all row takes the larger of unscheduled contract and billing not
            // tied to a line. For example, contract 10,000 with lines totalling 9,000 gives 1,000,
            // and posted billing 9,500 against 9,000 on lines gives 500, so the row is 1,000 with
            // 500 billed, or 50 percent.
            var value=Math.Max(scheduleAdjustments,unallocatedBefore);
            rows.Add(new ProgressBillingLineRow{CostLineId="",LineNo=0,Category="Unallocated Contract / Change Orders",Description="Contract value not assigned to a specific SOV revenue line",ScheduledValue=value,PreviouslyBilled=unallocatedBefore,IsUnallocated=true,BillThroughPercent=Math.Abs(value)<0.005?0:Math.Min(100,unallocatedBefore/value*100)});
        }
        return rows;
    }

    public static string RevenueGlFor(string category)
    {
        var c=(category??"").ToLowerInvariant();
        // Case-insensitive substring tests run in this order and the first hit wins: "Labor &
        // Materials" maps to CONST-HR, "Window Rental" maps to MATERIAL, and a null or unmatched
        // category maps to PROJECT.
        string itemCode=c.Contains("labor")?"CONST-HR":c.Contains("material")||c.Contains("glass")||c.Contains("concrete")||c.Contains("rebar")||c.Contains("reinforc")||c.Contains("window")?"MATERIAL":c.Contains("equipment")||c.Contains("rental")||c.Contains("lift")?"EQUIP":c.Contains("change")?"CHANGE":"PROJECT";
        return SalesRevenueAccountService.RequireServiceItemRevenueGl(itemCode,"Construction billing category '"+category+"'");
    }
}
public static class ConstructionContractBillingGuard
{
    /// <summary>
    /// Throws to block the save, and returns without any checks unless the profile is construction
    /// and the document type is Invoice, compared case-insensitively.
    /// </summary>
    public static void Validate(SqliteConnection c,SqliteTransaction tx,SalesDocumentMutationRequest request,bool isConstructionProfile)
    {
        if(!isConstructionProfile || !string.Equals(request.DocumentType,"Invoice",StringComparison.OrdinalIgnoreCase)) return;
        var jobNo=(request.Job??"").Trim();
        // An invoice with no job that was converted from a quote tied to a job is refused, so such
        // quotes can only be invoiced under their job.
        if(jobNo.Length==0 && !string.IsNullOrWhiteSpace(request.SourceQuoteId)){
            using var qc=c.CreateCommand(); qc.Transaction=tx; qc.CommandText="SELECT COALESCE(Job,'') FROM Invoices WHERE Id=$id AND DocumentType='Quote'"; qc.Parameters.AddWithValue("$id",request.SourceQuoteId); jobNo=qc.ExecuteScalar()?.ToString()?.Trim()??"";
            if(jobNo.Length>0) throw new InvalidOperationException("Quote belongs to Construction Job "+jobNo+". Select that Job before invoicing; this protects the contract billing history.");
        }
        if(jobNo.Length==0) return;
        // Progress billing means a line with item code PROGRESS or notes starting with the
        // progress prefix; the query below tests saved invoices the same way.
        bool progress=request.Lines.Any(x=>string.Equals(x.ItemCode,"PROGRESS",StringComparison.OrdinalIgnoreCase))||(request.Notes??"").StartsWith("Progress billing for Job ",StringComparison.OrdinalIgnoreCase);
        long contract; string customer;
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=@"SELECT COALESCE(j.Customer,''),j.ContractAmountMinor +
COALESCE((SELECT SUM(ContractAdjustmentMinor) FROM ChangeOrders WHERE JobNo=j.JobNo AND Status='Approved'),0)
FROM Jobs j WHERE j.JobNo=$job";cmd.Parameters.AddWithValue("$job",jobNo);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Construction Job "+jobNo+" could not be found.");customer=r.GetString(0);contract=r.GetInt64(1);}
        if(!customer.Equals(request.Customer.Trim(),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invoice customer does not match Construction Job "+jobNo+".");
        if(contract<=0) throw new InvalidOperationException("Job "+jobNo+" has no approved contract amount. Review the Job before billing.");
        using var existingCmd=c.CreateCommand();
        existingCmd.Transaction=tx;
        // Lists the job's other invoices that are not Void or Reversed, drafts included. Excluding
        // the request's own Id stops a re-saved invoice from counting its earlier amounts against
        // itself.
        existingCmd.CommandText=@"SELECT i.InvoiceNo, i.Id,
CASE WHEN EXISTS(SELECT 1 FROM InvoiceLines il WHERE il.InvoiceId=i.Id AND upper(COALESCE(il.ItemCode,''))='PROGRESS')
 OR COALESCE(i.Notes,'') LIKE 'Progress billing for Job %' THEN 1 ELSE 0 END AS IsProgress,
COALESCE((SELECT SUM(il.AmountMinor) FROM InvoiceLines il WHERE il.InvoiceId=i.Id),0) AS SubtotalMinor
FROM Invoices i WHERE i.Job=$job AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
AND i.Id<>$self AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')";
        existingCmd.Parameters.AddWithValue("$job",jobNo);
        existingCmd.Parameters.AddWithValue("$self",request.Id??"");
        long existing=0;
        // Any existing invoice of the other kind stops the save; the loop sums subtotals in minor
        // units with overflow checking.
        using(var er=existingCmd.ExecuteReader()) while(er.Read()){bool existingProgress=er.GetInt32(2)==1; if(existingProgress!=progress) throw new InvalidOperationException($"Construction Job {jobNo} already has {(existingProgress?"SOV progress":"standard")} invoice {er.GetString(0)}. Cannot mix standard Quote conversion and SOV progress billing. Void/reverse the conflicting invoice through an audited correction first."); existing=checked(existing+er.GetInt64(3));}
        var proposed=request.Lines.Sum(x=>MoneyMath.ToMinor(x.Amount));
        // Example: contract 10,000,000 minor, existing 9,500,000 and proposed 600,000 total
        // 10,100,000, so the save is refused; a total equal to the contract is allowed.
        if(checked(existing+proposed)>contract) throw new InvalidOperationException($"Job {jobNo} would be billed above its approved revised contract. Contract: {MoneyMath.FromMinor(contract):C2}; existing invoices/drafts: {MoneyMath.FromMinor(existing):C2}; proposed: {MoneyMath.FromMinor(proposed):C2}. Reconcile the job or use an approved Change Order.");
    }
}
