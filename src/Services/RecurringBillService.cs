/*
 * Turns due recurring vendor bill templates into draft vendor bills. Active templates with
 * auto-create set, a vendor and an expense GL are read first. Only those whose next due date
 * parses and falls on or before the cutoff are kept. Each kept template then catches up one period
 * at a time, up to 24 periods per run. For every period one transaction allocates a bill number,
 * inserts the bill header and its single line, advances NextDueDate, writes the audit entry and
 * commits. The method returns how many bills were committed.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>Creates vendor bill drafts for due recurring templates.</summary>
public static class RecurringBillService
{
    public static int CreateDueDrafts(DateTime? throughDate = null)
        => CreateDueDraftsCore(throughDate, null);

    /// <summary>
    /// The internal overload passes a company id through to the permission check. The public one
    /// passes null.
    /// </summary>
    internal static int CreateDueDrafts(DateTime? throughDate, string companyId)
        => CreateDueDraftsCore(throughDate, companyId);

    private static int CreateDueDraftsCore(DateTime? throughDate, string? companyId)
    {
        // The permission is demanded before any database read or write.
        PermissionService.Demand(PermissionService.Code("AP","Create"), "create recurring vendor bill drafts",companyId);
        // The time of day is dropped, so a template due today is included whatever time the run
        // happens.
        var through=(throughDate ?? DateTime.Today).Date;
        var due=new List<(string Id,string Name,string Vendor,string Frequency,DateTime Next,decimal Amount,string Terms,string GL,string Description)>();
        using(var conn=Database.Open())
        using(var cmd=conn.CreateCommand())
        {
            cmd.CommandText="SELECT Id,COALESCE(Name,''),COALESCE(Vendor,''),COALESCE(Frequency,'Monthly'),COALESCE(NextDueDate,''),AmountMinor/100.0,COALESCE(Terms,'Net 30'),COALESCE(ExpenseGL,''),COALESCE(Description,'') FROM RecurringTransactions WHERE Active=1 AND AutoCreateDraft=1 AND COALESCE(Vendor,'')<>'' AND COALESCE(ExpenseGL,'')<>''";
            using var r=cmd.ExecuteReader();
            while(r.Read()) if(DateTime.TryParse(r.GetString(4),out var next)&&next.Date<=through) due.Add((r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),next.Date,Convert.ToDecimal(r.GetDouble(5)),r.GetString(6),r.GetString(7),r.GetString(8)));
        }
        int created=0;
        foreach(var d in due)
        {
            var current=d.Next; int safety=0;
            // Caps catch-up at 24 bills per template per run. For example, a monthly template 30
            // months behind gets 24 bills, and NextDueDate is left at the 25th period for the next
            // run.
            while(current<=through && safety++<24)
            {
                // Each bill gets its own connection and transaction. Bills committed before a
                // later failure stay committed, and NextDueDate already reflects them.
                using var conn=Database.Open();using var tx=conn.BeginTransaction();
                string no=NextBillNumber(conn,tx);string id=Guid.NewGuid().ToString();string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Both amount columns are written from the same minor-unit value.
                var dueDate=TermsDueDate(current,d.Terms);var minor=MoneyMath.ToMinor(d.Amount);var amount=MoneyMath.FromMinor(minor);
                using(var cmd=conn.CreateCommand())
                {
                    cmd.Transaction=tx;cmd.CommandText="INSERT INTO VendorBills(Id,BillNo,Date,DueDate,Vendor,Job,Amount,AmountMinor,Status,Terms,Notes,CreatedAt,UpdatedAt) VALUES($id,$no,$dt,$due,$vendor,'',$amt,$amtMinor,'Draft',$terms,$notes,$now,$now)";
                    cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$no",no);cmd.Parameters.AddWithValue("$dt",current.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$due",dueDate.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("$vendor",d.Vendor);cmd.Parameters.AddWithValue("$amt",amount);cmd.Parameters.AddWithValue("$amtMinor",minor);cmd.Parameters.AddWithValue("$terms",d.Terms);cmd.Parameters.AddWithValue("$notes","Recurring bill: "+d.Name);cmd.Parameters.AddWithValue("$now",now);cmd.ExecuteNonQuery();
                }
                using(var cmd=conn.CreateCommand())
                {
                    cmd.Transaction=tx;cmd.CommandText="INSERT INTO VendorBillLines(BillId,LineNo,Description,GL,Amount,AmountMinor) VALUES($id,1,$desc,$gl,$amt,$amtMinor)";
                    cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$desc",string.IsNullOrWhiteSpace(d.Description)?d.Name:d.Description);cmd.Parameters.AddWithValue("$gl",d.GL);cmd.Parameters.AddWithValue("$amt",amount);cmd.Parameters.AddWithValue("$amtMinor",minor);cmd.ExecuteNonQuery();
                }
                // The next date builds on the bill's own date, not on today, so each catch-up bill
                // keeps the schedule's spacing.
                var nextSchedule=NextDate(current,d.Frequency);
                using(var cmd=conn.CreateCommand())
                {
                    cmd.Transaction=tx;cmd.CommandText="UPDATE RecurringTransactions SET NextDueDate=$next WHERE Id=$id";
                    cmd.Parameters.AddWithValue("$next",nextSchedule.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$id",d.Id);cmd.ExecuteNonQuery();
                }
                // The audit entry shares the transaction, so it commits or rolls back together
                // with the bill.
                AuditService.Log(conn,tx,"CREATE","Recurring Bill",no,$"{d.Vendor}; {d.Amount:C2}; schedule {d.Name}");
                tx.Commit();created++;current=nextSchedule;
            }
        }
        return created;
    }

    /// <summary>
    /// Starts at the stored counter, or 1001 when the setting is missing or not numeric. It steps
    /// past numbers already used and stores the next free number. For example, with the counter at
    /// 1005 and bills 1005 and 1006 existing, it returns 1007 and saves 1008.
    /// </summary>
    private static string NextBillNumber(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(Value,'1001') FROM Settings WHERE Key='NextVendorBillNumber'";
        if(!int.TryParse(cmd.ExecuteScalar()?.ToString()??"1001",out var n))n=1001;
        while(true)
        {
            using var exists=c.CreateCommand(); exists.Transaction=tx; exists.CommandText="SELECT COUNT(*) FROM VendorBills WHERE BillNo=$n"; exists.Parameters.AddWithValue("$n",n.ToString());
            if(Convert.ToInt32(exists.ExecuteScalar()??0)==0)break; n++;
        }
        // The upsert runs inside the caller's transaction, so the counter only advances if the
        // bill commits.
        using var save=c.CreateCommand();save.Transaction=tx;save.CommandText="INSERT INTO Settings(Key,Value) VALUES('NextVendorBillNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";save.Parameters.AddWithValue("$v",(n+1).ToString());save.ExecuteNonQuery();return n.ToString();
    }

    private static DateTime TermsDueDate(DateTime date,string terms)
    {
        // Any terms containing "Receipt", such as "Due on Receipt", make the bill due on its own
        // date.
        if(terms.Contains("Receipt",StringComparison.OrdinalIgnoreCase))return date;
        // The last group of digits is used, so "Net 30" and "2% 10 Net 30" give 30 days, and terms
        // with no digits default to 30 days.
        var digits=new string(terms.Reverse().SkipWhile(c=>!char.IsDigit(c)).TakeWhile(char.IsDigit).Reverse().ToArray());
        if(!int.TryParse(digits,out var days))return date.AddDays(30);
        return date.AddDays(days);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Monthly", any other text and odd casing all
    /// advance one month. AddMonths clamps to the month's end, so a schedule on the 31st moves to a
    /// shorter month's last day and keeps that day from then on.
    /// </summary>
    public static DateTime NextDate(DateTime current,string frequency)=> frequency switch
    {
        "Weekly"=>current.AddDays(7),
        "Biweekly"=>current.AddDays(14),
        "Quarterly"=>current.AddMonths(3),
        "Semiannual"=>current.AddMonths(6),
        "Annually"=>current.AddYears(1),
        _=>current.AddMonths(1)
    };
}
