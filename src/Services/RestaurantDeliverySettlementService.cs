/*
 * Records delivery-app settlements as drafts or posted journal entries, and totals posted activity
 * for reconciliation. Post runs in one transaction: it validates the amounts, checks that the
 * accounting period is open and the record is not already posted, and checks each account's type.
 * It then builds balanced debit and credit lines, writes the journal header and lines, and upserts
 * the settlement row as Posted with its journal id before auditing and committing. SaveDraft
 * upserts the same row as Draft without touching the journal. LoadReconciliation sums posted
 * daily-close delivery tender, posted settlement totals and the clearing account balance. The
 * methods that open the database first require the restaurant business profile.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>Reconciles delivery-app settlements against the posted clearing-account tender.</summary>
public static class RestaurantDeliverySettlementService
{
    /// <summary>
    /// Written as the journal entry's Source and the audit source, so together with SourceId it
    /// ties each entry back to its settlement row.
    /// </summary>
    private const string SourceName = "Restaurant Delivery Settlement";
    /// <summary>
    /// Every date defaults to today, and every account number is read from settings with a fallback
    /// when the setting is absent. Delivery fees and other fees share the same fallback account.
    /// </summary>
    public static RestaurantDeliverySettlementEdit DefaultEdit() => new()
    {
        Platform = "DoorDash", PeriodStart = DateTime.Today, PeriodEnd = DateTime.Today, SettlementDate = DateTime.Today,
        DeliveryClearingGL = SettingsService.Get("Restaurant.DeliveryClearingGL", "1040"),
        CheckingGL = SettingsService.Get("Restaurant.DepositCheckingGL", "1010"),
        DeliveryFeesGL = SettingsService.Get("Restaurant.DeliveryFeesGL", "5050"),
        PromotionsGL = SettingsService.Get("Restaurant.DeliveryPromotionsGL", "4070"),
        RefundAdjustmentsGL = SettingsService.Get("Restaurant.DeliveryRefundAdjustmentsGL", "4090"),
        OtherFeesGL = SettingsService.Get("Restaurant.DeliveryOtherFeesGL", "5050"),
        VarianceGL = SettingsService.Get("Restaurant.DeliveryVarianceGL", "6180")
    };

    /// <summary>
    /// Returns three independent totals for the caller to compare. Daily-close tender is filtered
    /// by BusinessDate, while settlements are filtered by PeriodEnd, so a settlement counts in the
    /// range where its period ends.
    /// </summary>
    public static RestaurantDeliveryReconciliationSnapshot LoadReconciliation(DateTime from, DateTime to)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Reports","View"), "view Restaurant delivery settlement reconciliation");
        // Only the date parts are compared, so the same day with different times is accepted.
        if (to.Date < from.Date) throw new InvalidOperationException("The To date cannot be before the From date.");
        using var c = Database.Open();
        var result = new RestaurantDeliveryReconciliationSnapshot { From = from.Date, To = to.Date };
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COALESCE(SUM(DeliveryAppTenderMinor),0) FROM RestaurantDailyCloses WHERE Status='Posted' AND date(BusinessDate) BETWEEN date($f) AND date($t)";
            cmd.Parameters.AddWithValue("$f", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); cmd.Parameters.AddWithValue("$t", to.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            result.PostedDeliveryTenderMinor = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }
        using (var cmd = c.CreateCommand())
        {
            // The four deduction columns are added per row before summing. All three aggregates
            // come from a single row that always exists, with zero when nothing matches.
            cmd.CommandText = "SELECT COALESCE(SUM(GrossSettlementMinor),0),COALESCE(SUM(ActualDepositMinor),0),COALESCE(SUM(CommissionFeesMinor+PromotionsMinor+RefundsAdjustmentsMinor+OtherFeesMinor),0) FROM RestaurantDeliverySettlements WHERE Status='Posted' AND date(PeriodEnd) BETWEEN date($f) AND date($t)";
            cmd.Parameters.AddWithValue("$f", from.Date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$t", to.Date.ToString("yyyy-MM-dd"));
            using var rd = cmd.ExecuteReader();
            if (rd.Read()) { result.PostedSettlementGrossMinor = rd.GetInt64(0); result.PostedActualDepositsMinor = rd.GetInt64(1); result.PostedFeesMinor = rd.GetInt64(2); }
        }
        string clearing = SettingsService.Get("Restaurant.DeliveryClearingGL", "1040");
        using (var cmd = c.CreateCommand())
        {
            // The clearing balance is cumulative up to To with no start date, so it includes every
            // earlier posted or reversed entry on that account. The account comes from the current
            // setting, not from the account stored on each settlement.
            cmd.CommandText = "SELECT COALESCE(SUM(DebitMinor-CreditMinor),0) FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId WHERE jl.GL=$gl AND je.Status IN ('Posted','Reversed') AND date(je.Date)<=date($to)";
            cmd.Parameters.AddWithValue("$gl", clearing); cmd.Parameters.AddWithValue("$to", to.Date.ToString("yyyy-MM-dd"));
            result.ClearingBalanceMinor = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }
        return result;
    }

    /// <summary>
    /// Runs the same sum as the first query in LoadReconciliation. A range whose end precedes its
    /// start matches no rows and returns 0.
    /// </summary>
    public static long PostedDeliveryTenderForPeriod(DateTime from, DateTime to)
    {
        DemandRestaurant();
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(DeliveryAppTenderMinor),0) FROM RestaurantDailyCloses WHERE Status='Posted' AND date(BusinessDate) BETWEEN date($f) AND date($t)";
        cmd.Parameters.AddWithValue("$f", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); cmd.Parameters.AddWithValue("$t", to.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Returns the id it saved under. A blank Id gets a new GUID, so calling again with the
    /// returned id updates the same row instead of adding another.
    /// </summary>
    public static string SaveDraft(RestaurantDeliverySettlementEdit e)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Banking","Edit"), "save a Restaurant delivery settlement draft"); LicenseService.EnsureWriteAllowed("saving a Restaurant delivery settlement draft");
        Validate(e, false);
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // Checked inside the transaction so the status read and the upsert see the same state.
        // Drafts pass an empty journal id, which clears JournalEntryId on the row.
        if (ReadStatus(c, tx, e.Id) == "Posted") throw new InvalidOperationException("A posted delivery settlement cannot be edited.");
        string id = string.IsNullOrWhiteSpace(e.Id) ? Guid.NewGuid().ToString() : e.Id;
        Upsert(c, tx, id, e, "Draft", "");
        AuditService.Log(c, tx, "SAVE", SourceName, id, $"Draft {e.Platform}; gross {e.GrossSettlement:C2}; expected deposit {e.ExpectedDeposit:C2}; actual deposit {e.ActualDeposit:C2}");
        tx.Commit(); return id;
    }

    /// <summary>
    /// Posting an existing draft's Id turns that row into Posted. A blank Id posts a brand-new row
    /// directly.
    /// </summary>
    public static string Post(RestaurantDeliverySettlementEdit e)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Banking","Post"), "post a Restaurant delivery settlement"); LicenseService.EnsureWriteAllowed("posting a Restaurant delivery settlement");
        Validate(e, true);
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // The period is checked against SettlementDate because that date becomes the journal
        // entry's date.
        AccountingPeriodService.EnsureOpen(c, tx, e.SettlementDate, "posting this Restaurant delivery settlement");
        string id = string.IsNullOrWhiteSpace(e.Id) ? Guid.NewGuid().ToString() : e.Id;
        if (ReadStatus(c, tx, id) == "Posted") throw new InvalidOperationException("This delivery settlement is already posted.");
        ValidateAccounts(c, tx, e);
        var lines = BuildPostingLines(e);
        long debit = lines.Sum(x => x.DebitMinor), credit = lines.Sum(x => x.CreditMinor);
        // The debit <= 0 test also rejects a line set whose amounts all round to zero, since such
        // a set has no lines and sums to 0 = 0.
        if (debit <= 0 || debit != credit) throw new InvalidOperationException("Delivery settlement journal is not balanced.");
        // The same timestamp fills CreatedAt, PostedAt and UpdatedAt of the entry.
        string jeId = Guid.NewGuid().ToString(), now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction=tx; cmd.CommandText="INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId) VALUES($id,$date,$ref,$payee,'Restaurant delivery-app settlement','','',$source,$sid,$now,'Posted',$now,$now,'','')";
            cmd.Parameters.AddWithValue("$id",jeId); cmd.Parameters.AddWithValue("$date",e.SettlementDate.Date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$ref","RDS-"+e.SettlementDate.ToString("yyyyMMdd")); cmd.Parameters.AddWithValue("$payee",e.Platform.Trim()); cmd.Parameters.AddWithValue("$source",SourceName); cmd.Parameters.AddWithValue("$sid",id); cmd.Parameters.AddWithValue("$now",now); cmd.ExecuteNonQuery();
        }
        // Lines are numbered from 1 in the order BuildPostingLines produced them.
        int line=0; foreach (var row in lines) InsertLine(c,tx,jeId,++line,row);
        Upsert(c,tx,id,e,"Posted",jeId);
        AuditService.Log(c,tx,"POST",SourceName,id,$"{e.Platform}; gross {e.GrossSettlement:C2}; fees {e.TotalDeductions:C2}; actual deposit {e.ActualDeposit:C2}; variance {e.DepositVariance:C2}; JE {jeId}");
        tx.Commit(); return id;
    }

    /// <summary>
    /// limit is clamped to 1..500, so 0 yields 1 row and 1000 yields 500. Rows are newest
    /// settlement date first, with CreatedAt breaking ties.
    /// </summary>
    public static IReadOnlyList<RestaurantDeliverySettlementRow> History(int limit=100)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Reports","View"), "view Restaurant delivery settlement history");
        using var c=Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Id,Platform,PeriodStart,PeriodEnd,SettlementDate,Status,GrossSettlementMinor,CommissionFeesMinor,PromotionsMinor,RefundsAdjustmentsMinor,OtherFeesMinor,ExpectedDepositMinor,ActualDepositMinor,DepositVarianceMinor,COALESCE(JournalEntryId,''),COALESCE(Notes,'') FROM RestaurantDeliverySettlements ORDER BY date(SettlementDate) DESC,CreatedAt DESC LIMIT $limit"; cmd.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,500)); using var rd=cmd.ExecuteReader(); var rows=new List<RestaurantDeliverySettlementRow>();
        while(rd.Read()) rows.Add(new RestaurantDeliverySettlementRow { Id=rd.GetString(0), Platform=rd.GetString(1), PeriodStart=DateTime.Parse(rd.GetString(2)), PeriodEnd=DateTime.Parse(rd.GetString(3)), SettlementDate=DateTime.Parse(rd.GetString(4)), Status=rd.GetString(5), GrossSettlementMinor=rd.GetInt64(6), CommissionFeesMinor=rd.GetInt64(7), PromotionsMinor=rd.GetInt64(8), RefundsAdjustmentsMinor=rd.GetInt64(9), OtherFeesMinor=rd.GetInt64(10), ExpectedDepositMinor=rd.GetInt64(11), ActualDepositMinor=rd.GetInt64(12), DepositVarianceMinor=rd.GetInt64(13), JournalEntryId=rd.GetString(14), Notes=rd.GetString(15) });
        return rows;
    }

    /// <summary>
    /// Public so a caller can preview the entry. It validates as if posting, so a zero gross throws
    /// here too. Amounts that round to zero minor units produce no line. Debits are deposit plus
    /// the four deductions plus any shortfall, and credits are gross plus any overage. The entry
    /// therefore balances only when DepositVariance equals ActualDeposit minus (GrossSettlement
    /// minus deductions). Example: gross 1000, commission 150, promotions 30, refunds 20, deposit
    /// 790 needs a variance of -10. That gives a 10 short debit, so debits total 1000 against a
    /// 1000 clearing credit.
    /// </summary>
    public static IReadOnlyList<RestaurantDeliveryPostingLine> BuildPostingLines(RestaurantDeliverySettlementEdit e)
    {
        Validate(e,true); var lines=new List<RestaurantDeliveryPostingLine>();
        void Dr(string gl, decimal amount, string label){ long m=MoneyMath.ToMinor(amount); if(m>0) lines.Add(new RestaurantDeliveryPostingLine(gl.Trim(),m,0,label)); }
        void Cr(string gl, decimal amount, string label){ long m=MoneyMath.ToMinor(amount); if(m>0) lines.Add(new RestaurantDeliveryPostingLine(gl.Trim(),0,m,label)); }
        Dr(e.CheckingGL,e.ActualDeposit,"Delivery-app bank deposit"); Dr(e.DeliveryFeesGL,e.CommissionFees,"Delivery-app commission / fees"); Dr(e.PromotionsGL,e.Promotions,"Delivery-app promotions"); Dr(e.RefundAdjustmentsGL,e.RefundsAdjustments,"Delivery-app refunds / adjustments"); Dr(e.OtherFeesGL,e.OtherFees,"Delivery-app other fees");
        // A negative variance becomes a debit of its absolute value and a positive one a credit,
        // so no line carries a negative amount. A zero variance adds no line.
        decimal variance=e.DepositVariance; if(variance<0) Dr(e.VarianceGL,-variance,"Delivery settlement short variance"); else if(variance>0) Cr(e.VarianceGL,variance,"Delivery settlement over variance");
        Cr(e.DeliveryClearingGL,e.GrossSettlement,"Clear gross delivery-app settlement");
        return lines;
    }

    /// <summary>
    /// Drafts and posts share every check except the positive-gross rule. A draft may therefore be
    /// saved with a zero gross.
    /// </summary>
    private static void Validate(RestaurantDeliverySettlementEdit e, bool posting)
    {
        if (string.IsNullOrWhiteSpace(e.Platform)) throw new InvalidOperationException("Select a delivery platform.");
        if (e.PeriodEnd.Date < e.PeriodStart.Date) throw new InvalidOperationException("Settlement period end cannot be before period start.");
        // The settlement date may fall after PeriodEnd; only dates before PeriodStart are
        // rejected.
        if (e.SettlementDate.Date < e.PeriodStart.Date) throw new InvalidOperationException("Settlement date cannot be before the settlement period starts.");
        if (new[]{e.GrossSettlement,e.CommissionFees,e.Promotions,e.RefundsAdjustments,e.OtherFees,e.ActualDeposit}.Any(x=>x<0)) throw new InvalidOperationException("Delivery settlement amounts cannot be negative.");
        if (posting && MoneyMath.ToMinor(e.GrossSettlement) <= 0) throw new InvalidOperationException("Enter the gross delivery-app settlement before posting.");
        // The check uses ExpectedDeposit after conversion to minor units, so a value that rounds
        // to zero passes.
        if (MoneyMath.ToMinor(e.ExpectedDeposit) < 0) throw new InvalidOperationException("Delivery deductions cannot exceed the gross settlement.");
    }

    /// <summary>
    /// Each account must exist, be active and have one of the listed types. The clearing and
    /// checking accounts must be assets, fee accounts expense-like, and promotions and refunds may
    /// be either revenue or expense types. The first failing account throws and stops the post
    /// before any journal row is written.
    /// </summary>
    private static void ValidateAccounts(SqliteConnection c, SqliteTransaction tx, RestaurantDeliverySettlementEdit e)
    {
        Require(c,tx,e.DeliveryClearingGL,"Delivery Clearing","Asset"); Require(c,tx,e.CheckingGL,"Checking","Asset"); Require(c,tx,e.DeliveryFeesGL,"Delivery Fees","Expense","Other Expense","COGS"); Require(c,tx,e.PromotionsGL,"Promotions / Discounts","Revenue","Other Income","Expense","Other Expense"); Require(c,tx,e.RefundAdjustmentsGL,"Refunds / Adjustments","Revenue","Other Income","Expense","Other Expense"); Require(c,tx,e.OtherFeesGL,"Other Delivery Fees","Expense","Other Expense","COGS"); Require(c,tx,e.VarianceGL,"Delivery Settlement Variance","Expense","Other Expense");
    }
    private static void Require(SqliteConnection c, SqliteTransaction tx, string gl, string label, params string[] allowed)
    {
        // Accounts with a NULL Active flag count as active. The number is trimmed here, when it is
        // stored and in the journal lines.
        using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT Type FROM Accounts WHERE Number=$gl AND COALESCE(Active,1)=1"; cmd.Parameters.AddWithValue("$gl",gl.Trim()); string? type=cmd.ExecuteScalar()?.ToString();
        // A missing or inactive account returns null, which fails the same way as a wrong type.
        // The type match ignores case. Example message: "Checking G/L 1010 must be an active Asset
        // account."
        if(string.IsNullOrWhiteSpace(type)||!allowed.Contains(type,StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException($"{label} G/L {gl} must be an active {string.Join(" or ",allowed)} account.");
    }
    private static string ReadStatus(SqliteConnection c, SqliteTransaction tx, string id)
    {
        // A blank id returns an empty string without a query. An id with no row also yields an
        // empty string, so callers only ever test for "Posted".
        if(string.IsNullOrWhiteSpace(id)) return ""; using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT Status FROM RestaurantDeliverySettlements WHERE Id=$id"; cmd.Parameters.AddWithValue("$id",id); return Convert.ToString(cmd.ExecuteScalar())??"";
    }
    private static void Upsert(SqliteConnection c,SqliteTransaction tx,string id,RestaurantDeliverySettlementEdit e,string status,string jeId)
    {
        // When no session user exists, the change is attributed to SYSTEM.
        var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture); string by=SessionService.Current?.Username??"SYSTEM";
        // On conflict the update leaves CreatedAt and CreatedBy as first inserted and refreshes
        // only UpdatedAt and UpdatedBy, so re-saving keeps the original creator.
        using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO RestaurantDeliverySettlements(Id,Platform,PeriodStart,PeriodEnd,SettlementDate,Status,GrossSettlementMinor,CommissionFeesMinor,PromotionsMinor,RefundsAdjustmentsMinor,OtherFeesMinor,ExpectedDepositMinor,ActualDepositMinor,DepositVarianceMinor,DeliveryClearingGL,CheckingGL,DeliveryFeesGL,PromotionsGL,RefundAdjustmentsGL,OtherFeesGL,VarianceGL,JournalEntryId,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy) VALUES($id,$platform,$from,$to,$settle,$status,$gross,$comm,$promo,$refund,$other,$expected,$actual,$variance,$clearing,$checking,$feesgl,$promogl,$refundgl,$othergl,$vargl,$je,$notes,$now,$by,$now,$by) ON CONFLICT(Id) DO UPDATE SET Platform=excluded.Platform,PeriodStart=excluded.PeriodStart,PeriodEnd=excluded.PeriodEnd,SettlementDate=excluded.SettlementDate,Status=excluded.Status,GrossSettlementMinor=excluded.GrossSettlementMinor,CommissionFeesMinor=excluded.CommissionFeesMinor,PromotionsMinor=excluded.PromotionsMinor,RefundsAdjustmentsMinor=excluded.RefundsAdjustmentsMinor,OtherFeesMinor=excluded.OtherFeesMinor,ExpectedDepositMinor=excluded.ExpectedDepositMinor,ActualDepositMinor=excluded.ActualDepositMinor,DepositVarianceMinor=excluded.DepositVarianceMinor,DeliveryClearingGL=excluded.DeliveryClearingGL,CheckingGL=excluded.CheckingGL,DeliveryFeesGL=excluded.DeliveryFeesGL,PromotionsGL=excluded.PromotionsGL,RefundAdjustmentsGL=excluded.RefundAdjustmentsGL,OtherFeesGL=excluded.OtherFeesGL,VarianceGL=excluded.VarianceGL,JournalEntryId=excluded.JournalEntryId,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
        // All amounts are stored in minor units. Account numbers and the platform are trimmed to
        // match the values ValidateAccounts checked and the journal lines use, and null notes
        // become an empty string.
        var p=new Dictionary<string,object?>{{"$id",id},{"$platform",e.Platform.Trim()},{"$from",e.PeriodStart.Date.ToString("yyyy-MM-dd")},{"$to",e.PeriodEnd.Date.ToString("yyyy-MM-dd")},{"$settle",e.SettlementDate.Date.ToString("yyyy-MM-dd")},{"$status",status},{"$gross",MoneyMath.ToMinor(e.GrossSettlement)},{"$comm",MoneyMath.ToMinor(e.CommissionFees)},{"$promo",MoneyMath.ToMinor(e.Promotions)},{"$refund",MoneyMath.ToMinor(e.RefundsAdjustments)},{"$other",MoneyMath.ToMinor(e.OtherFees)},{"$expected",MoneyMath.ToMinor(e.ExpectedDeposit)},{"$actual",MoneyMath.ToMinor(e.ActualDeposit)},{"$variance",MoneyMath.ToMinor(e.DepositVariance)},{"$clearing",e.DeliveryClearingGL.Trim()},{"$checking",e.CheckingGL.Trim()},{"$feesgl",e.DeliveryFeesGL.Trim()},{"$promogl",e.PromotionsGL.Trim()},{"$refundgl",e.RefundAdjustmentsGL.Trim()},{"$othergl",e.OtherFeesGL.Trim()},{"$vargl",e.VarianceGL.Trim()},{"$je",jeId},{"$notes",e.Notes?.Trim()??""},{"$now",now},{"$by",by}};
        foreach(var kv in p) cmd.Parameters.AddWithValue(kv.Key,kv.Value); cmd.ExecuteNonQuery();
    }
    private static void InsertLine(SqliteConnection c,SqliteTransaction tx,string entryId,int lineNo,RestaurantDeliveryPostingLine line)
    {
        // Each line stores its amounts twice: the decimal Debit/Credit values from the posting
        // line, and the DebitMinor/CreditMinor values that Post summed to check balance.
        using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor) VALUES($e,$n,$gl,$d,$c,$dm,$cm)"; cmd.Parameters.AddWithValue("$e",entryId); cmd.Parameters.AddWithValue("$n",lineNo); cmd.Parameters.AddWithValue("$gl",line.GL); cmd.Parameters.AddWithValue("$d",line.Debit); cmd.Parameters.AddWithValue("$c",line.Credit); cmd.Parameters.AddWithValue("$dm",line.DebitMinor); cmd.Parameters.AddWithValue("$cm",line.CreditMinor); cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// The profile name must match exactly, including case and spacing.
    /// </summary>
    private static void DemandRestaurant() { if (BusinessProfileService.Current!="Restaurant / Food Service") throw new InvalidOperationException("Restaurant delivery settlement reconciliation is available only in the Restaurant / Food Service edition."); }
}
