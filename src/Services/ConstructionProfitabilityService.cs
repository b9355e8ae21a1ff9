/*
 * Assembles a job's profitability snapshot from the SQLite data. Contract, billed and paid totals
 * come from the billing snapshot. Three loaders then each open their own connection and fill the
 * SOV lines, the cost detail with its cost-type buckets, and the invoice history. Amounts stored
 * in minor units are divided by 100.0 in SQL. EstimatedCost and ActualCost are summed in Build
 * after the loaders run, so they depend on that order.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
namespace IxvoLor.App.Services;

/// <summary>
/// Job-operational profitability resolver. These queries reconcile construction
/// operational details back to active SOV lines, APPROVED change orders, vendor
/// bills, expenses and customer A/R/payment applications.
/// </summary>
public static class ConstructionProfitabilityService
{
    public static ConstructionProfitabilitySnapshot Build(string jobNo)
    {
        var billing=ConstructionBillingService.GetSnapshot(jobNo);
        var result=new ConstructionProfitabilitySnapshot{JobNo=jobNo,Customer=billing.Customer,
            RevisedContract=billing.RevisedContract,RevenueBilled=billing.PostedBilled,Paid=billing.Paid};
        // ActualCost comes from the cost buckets, not from the SOV lines. The detail queries LEFT
        // JOIN to cost lines and keep costs that have no line, while the SOV query counts only
        // costs tied to an active line, so the two totals can differ.
        LoadSov(result); LoadVendorAndJobCosts(result); LoadInvoices(result);
        result.EstimatedCost=result.SovLines.Sum(x=>x.EstimatedCost);
        result.ActualCost=result.CostBuckets.Sum(x=>x.Amount);
        return result;
    }
    private static void LoadSov(ConstructionProfitabilitySnapshot result)
    {
        using var cn=Database.Open();using var cmd=cn.CreateCommand();
        // Estimated cost is the original budget plus cost adjustments from approved change orders
        // only. Billed revenue counts invoice-type documents (an empty type counts as an invoice)
        // that have a posting entry and are not Void or Reversed. Actual cost adds posted job
        // expenses, where a null status counts as posted, to bill lines from posted vendor bills
        // that are not Voided or Corrected. For example, 125000 minor units reads as 1250.00.
        cmd.CommandText="""
SELECT l.Id,l.LineNo,l.Category,COALESCE(l.Description,''),l.ScheduledValueMinor/100.0,
l.OriginalBudgetMinor/100.0 + COALESCE((SELECT SUM(col.CostAdjustmentMinor)/100.0 FROM ChangeOrderLines col JOIN ChangeOrders co ON co.Id=col.ChangeOrderId WHERE col.CostLineId=l.Id AND co.Status='Approved'),0),
COALESCE((SELECT SUM(il.AmountMinor)/100.0 FROM InvoiceLines il JOIN Invoices i ON i.Id=il.InvoiceId
 WHERE il.CostLineId=l.Id AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice' AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')),0),
COALESCE((SELECT SUM(je.AmountMinor)/100.0 FROM JobExpenses je WHERE je.JobNo=l.JobNo AND je.CostLineId=l.Id AND COALESCE(je.Status,'Posted')='Posted'),0)
+COALESCE((SELECT SUM(vbl.AmountMinor)/100.0 FROM VendorBillLines vbl JOIN VendorBills vb ON vb.Id=vbl.BillId
 WHERE vb.Job=l.JobNo AND vbl.CostLineId=l.Id AND COALESCE(vb.PostedEntryId,'')<>'' AND COALESCE(vb.Status,'') NOT IN ('Voided','Corrected')),0)
FROM JobCostLines l WHERE l.JobNo=$job AND l.Active=1 ORDER BY l.LineNo
""";
        cmd.Parameters.AddWithValue("$job",result.JobNo);
        using var r=cmd.ExecuteReader();while(r.Read())result.SovLines.Add(new ProfitabilitySovRow{LineNo=r.GetInt32(1),Category=r.GetString(2),Description=r.GetString(3),
            ScheduledRevenue=r.GetDouble(4),EstimatedCost=r.GetDouble(5),RevenueBilled=r.GetDouble(6),ActualCost=r.GetDouble(7)});
    }
    private static void LoadVendorAndJobCosts(ConstructionProfitabilitySnapshot result)
    {
        // The dictionary is seeded with all five cost types, which are the only names CostType can
        // return, so the += below always finds its key.
        var buckets=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase){
            ["Labor"]=0,["Materials / Supplies"]=0,["Equipment / Rentals"]=0,["Subcontractors"]=0,["Other Direct Cost"]=0};
        // Both detail queries share this one connection.
        using(var cn=Database.Open()){
            using(var cmd=cn.CreateCommand()){
                // A blank payee shows as Job Expense, a null status counts as posted, and rows are
                // ordered by date and then by creation time.
                cmd.CommandText="""
SELECT je.Date,COALESCE(NULLIF(je.PaidTo,''),'Job Expense'),COALESCE(je.ExpenseGL,''),je.Amount,
COALESCE(jcl.Category,''),COALESCE(je.Description,''),COALESCE(je.ExpenseType,'')
FROM JobExpenses je LEFT JOIN JobCostLines jcl ON jcl.Id=je.CostLineId
WHERE je.JobNo=$job AND COALESCE(je.Status,'Posted')='Posted' ORDER BY date(je.Date),je.CreatedAt
""";
                cmd.Parameters.AddWithValue("$job",result.JobNo);using var r=cmd.ExecuteReader();
                while(r.Read()){
                    // A date that does not parse falls back to today instead of the minimum date.
                    var dt=DateTime.TryParse(r.GetString(0),out var d)?d:default;
                    var gl=r.GetString(2);double amt=r.GetDouble(3);
                    // The expense type column, not the description, is passed as the text to infer
                    // from, together with the SOV category.
                    var type=CostType(gl,r.GetString(6),r.GetString(4));
                    buckets[type]+=amt;
                    result.VendorDetails.Add(new ProfitabilityVendorRow{Date=dt==default?DateTime.Today:dt,Vendor=r.GetString(1),Source="Job Expense",Reference="",CostType=type,SovCategory=r.GetString(4),Description=r.GetString(5),Amount=amt});
                }
            }
            using(var cmd=cn.CreateCommand()){
                // Lines are taken only from posted bills that are not Voided or Corrected, ordered
                // by date, vendor and line number; the bill number becomes the row reference.
                cmd.CommandText="""
SELECT vb.Date,vb.Vendor,COALESCE(vb.BillNo,''),COALESCE(vbl.GL,''),vbl.Amount,
COALESCE(jcl.Category,''),COALESCE(vbl.Description,'')
FROM VendorBillLines vbl JOIN VendorBills vb ON vb.Id=vbl.BillId
LEFT JOIN JobCostLines jcl ON jcl.Id=vbl.CostLineId
WHERE vb.Job=$job AND COALESCE(vb.PostedEntryId,'')<>'' AND COALESCE(vb.Status,'') NOT IN ('Voided','Corrected') ORDER BY date(vb.Date),vb.Vendor, vbl.LineNo
""";
                cmd.Parameters.AddWithValue("$job",result.JobNo);using var r=cmd.ExecuteReader();
                while(r.Read()){
                    var dt=DateTime.TryParse(r.GetString(0),out var d)?d:default;
                    var gl=r.GetString(3);double amt=r.GetDouble(4);
                    var type=CostType(gl,r.GetString(6),r.GetString(5));
                    buckets[type]+=amt;
                    result.VendorDetails.Add(new ProfitabilityVendorRow{Date=dt==default?DateTime.Today:dt,Vendor=r.GetString(1),Source="Vendor Bill",Reference=r.GetString(2),CostType=type,SovCategory=r.GetString(5),Description=r.GetString(6),Amount=amt});
                }
            }
            // All five buckets are emitted in a fixed order, including those with zero amounts.
            foreach(var kv in new[]{"Labor","Materials / Supplies","Equipment / Rentals","Subcontractors","Other Direct Cost"})
                result.CostBuckets.Add(new ProfitabilityCostBucketRow{CostType=kv,Amount=buckets[kv]});
        }
    }
    private static void LoadInvoices(ConstructionProfitabilitySnapshot result)
    {
        using var cn=Database.Open();using var cmd=cn.CreateCommand();
        // Paid sums payment applications whose payment is not Reversed; a null payment status
        // counts as posted and is included.
        cmd.CommandText="""
SELECT i.InvoiceNo,i.Date,i.AmountMinor/100.0,
COALESCE((SELECT SUM(pa.AmountMinor)/100.0 FROM PaymentApplications pa JOIN CustomerPayments p ON p.Id=pa.PaymentId
 WHERE pa.InvoiceId=i.Id AND COALESCE(p.Status,'Posted')<>'Reversed'),0)
FROM Invoices i WHERE i.Job=$job AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
ORDER BY date(i.Date),i.InvoiceNo
""";
        // An unparseable or default invoice date also prints as today.
        cmd.Parameters.AddWithValue("$job",result.JobNo);using var r=cmd.ExecuteReader();
        while(r.Read())result.Invoices.Add(new ProfitabilityInvoiceRow{InvoiceNo=r.GetString(0),Date=DateTime.TryParse(r.GetString(1),out var d)&&d!=default?d:DateTime.Today,Amount=r.GetDouble(2),Paid=r.GetDouble(3)});
    }
    /// <summary>
    /// The four recognised GL codes decide the type directly; any other code, including an empty
    /// one, falls back to text inference.
    /// </summary>
    private static string CostType(string gl,string description,string sov)=>gl switch
    {"5010"=>"Labor","5020"=>"Materials / Supplies","5030"=>"Equipment / Rentals","5080"=>"Subcontractors",_=>Infer(description,sov)};
    private static string Infer(string description,string sov)
    {
        // Matching is a lower-cased substring search and the first group that matches wins.
        // "Subcontractor labor" therefore gives Labor, and "forklift" matches "lift" and gives
        // Equipment / Rentals.
        var text=(description+" "+sov).ToLowerInvariant();
        if(text.Contains("labor")||text.Contains("employee")||text.Contains("wage"))return "Labor";
        if(text.Contains("material")||text.Contains("supply")||text.Contains("concrete")||text.Contains("glass")||text.Contains("rebar")||text.Contains("paint"))return "Materials / Supplies";
        if(text.Contains("equipment")||text.Contains("rental")||text.Contains("lift")||text.Contains("machine"))return "Equipment / Rentals";
        if(text.Contains("subcontract")||text.Contains("sub-contractor")||text.Contains("sub contractor"))return "Subcontractors";
        // Text that matches none of the keywords lands in Other Direct Cost.
        return "Other Direct Cost";
    }
}
