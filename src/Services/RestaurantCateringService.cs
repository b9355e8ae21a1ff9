/*
 * Keeps catering events in RestaurantCateringEvents and posts their deposits to the general
 * ledger, each call inside its own SQLite transaction. SaveEvent creates or edits the planning
 * fields. LinkQuote and LinkFinalInvoice attach Invoices rows and move the event's Status.
 * RecordDeposit posts a two-line journal entry and stamps it on the event, and
 * ApplyDepositToFinalInvoice turns that deposit into a customer payment against the linked
 * invoice, which must already be posted. Every method that writes first calls DemandRestaurant and
 * writes its audit row in the same transaction before committing, while the Build methods return
 * the same accounts and memos without touching the database.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Models;
using System.Globalization;

namespace IxvoLor.App.Services;

/// <summary>
/// Restaurant / Food Service event lifecycle. Deposits are equal-and-opposite:
/// customer-funds liability 2540 notes the bank receipt, then applying the
/// deposit reduces both liability 2540 and Accounts Receivable 1100.
/// </summary>
public static class RestaurantCateringService
{
    /// <summary>
    /// Credited when a deposit is received and debited when it is applied; RequireAccount insists
    /// at both points that it is an active Liability account.
    /// </summary>
    public const string DepositLiabilityGL = "2540";
    /// <summary>
    /// Used as the Source of the journal entries and audit rows; together with SourceId set to the
    /// event id, it ties those rows to one event.
    /// </summary>
    private const string SourceName = "Restaurant Catering";

    /// <summary>
    /// Inserts a new event or updates an existing one and returns its id; a blank Id gets a new
    /// GUID, so callers must keep the returned id to edit the same event later.
    /// </summary>
    public static string SaveEvent(RestaurantCateringEventEdit e)
    {
        // The profile, permission and license checks all run before this method opens a
        // connection, so a refused call writes nothing here.
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("AR", "Edit"), "save a catering event");
        LicenseService.EnsureWriteAllowed("saving a catering event");
        Validate(e);
        using var c = Data.Database.Open(); using var tx = c.BeginTransaction();
        var id = string.IsNullOrWhiteSpace(e.Id) ? Guid.NewGuid().ToString() : e.Id.Trim();
        // For an id with no row, ReadLinks returns Planning, zeros and empty strings, and those
        // become the insert values for the status, deposit and link columns.
        var prior = ReadLinks(c, tx, id);
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        var actor = SessionService.Current?.Username ?? "SYSTEM";
        // The update branch sets only the planning fields, Notes and the Updated stamps, so a save
        // never changes Status, deposit amounts, journal or payment ids, links, CreatedAt or
        // CreatedBy. The Link, Record and Apply methods own those columns.
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "INSERT INTO RestaurantCateringEvents(Id,EventName,Customer,EventDate,EventLocation,GuestCount,Status,ExpectedSalesMinor,EstimatedFoodCostMinor,EstimatedLaborCostMinor,OtherDirectCostMinor,DepositReceivedMinor,DepositAppliedMinor,DepositJournalEntryId,DepositApplicationPaymentId,QuoteId,FinalInvoiceId,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy)\nVALUES($id,$name,$customer,$date,$location,$guests,$status,$sales,$food,$labor,$other,$dep,$applied,$depje,$pay,$quote,$invoice,$notes,$now,$by,$now,$by)\nON CONFLICT(Id) DO UPDATE SET EventName=excluded.EventName,Customer=excluded.Customer,EventDate=excluded.EventDate,EventLocation=excluded.EventLocation,GuestCount=excluded.GuestCount,ExpectedSalesMinor=excluded.ExpectedSalesMinor,EstimatedFoodCostMinor=excluded.EstimatedFoodCostMinor,EstimatedLaborCostMinor=excluded.EstimatedLaborCostMinor,OtherDirectCostMinor=excluded.OtherDirectCostMinor,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
        // Money is stored in minor units via MoneyMath.ToMinor and the date as yyyy-MM-dd with the
        // time dropped. A null Notes becomes empty, and GuestCount is floored at 0 after Validate
        // has already rejected negatives.
        foreach (var p in new Dictionary<string, object?> {{"$id",id},{"$name",e.EventName.Trim()},{"$customer",e.Customer.Trim()},{"$date",e.EventDate.Date.ToString("yyyy-MM-dd")},{"$location",e.EventLocation.Trim()},{"$guests",Math.Max(0,e.GuestCount)},{"$status",prior.Status},{"$sales",MoneyMath.ToMinor(e.ExpectedSales)},{"$food",MoneyMath.ToMinor(e.EstimatedFoodCost)},{"$labor",MoneyMath.ToMinor(e.EstimatedLaborCost)},{"$other",MoneyMath.ToMinor(e.OtherDirectCost)},{"$dep",prior.DepositMinor},{"$applied",prior.DepositAppliedMinor},{"$depje",prior.DepositJournalEntryId},{"$pay",prior.DepositApplicationPaymentId},{"$quote",prior.QuoteId},{"$invoice",prior.FinalInvoiceId},{"$notes",e.Notes?.Trim() ?? ""},{"$now",now},{"$by",actor}}) cmd.Parameters.AddWithValue(p.Key,p.Value);
        cmd.ExecuteNonQuery();
        AuditService.Log(c,tx,"SAVE",SourceName,id,$"{e.Customer}; {e.EventDate:d}; expected {e.ExpectedSales:C2}");
        tx.Commit(); return id;
    }

    /// <summary>
    /// Sets Status to Quoted whatever the prior status was; both ids must be non-blank.
    /// </summary>
    public static void LinkQuote(string eventId, string quoteId)
    {
        DemandRestaurant(); if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(quoteId)) throw new InvalidOperationException("Save the catering event and quote before linking them.");
        using var c = Data.Database.Open(); using var tx = c.BeginTransaction();
        // Throws unless the Invoices row exists and its DocumentType is Quote; a blank
        // DocumentType counts as Invoice, so such a row is refused here.
        var q = ReadDocument(c,tx,quoteId,"Quote");
        using var cmd = c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="UPDATE RestaurantCateringEvents SET QuoteId=$quote,Status='Quoted',UpdatedAt=$now,UpdatedBy=$by WHERE Id=$id";
        cmd.Parameters.AddWithValue("$quote",quoteId); cmd.Parameters.AddWithValue("$now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); cmd.Parameters.AddWithValue("$by",SessionService.Current?.Username??"SYSTEM"); cmd.Parameters.AddWithValue("$id",eventId);
        // Zero affected rows means no event has this id; throwing before Commit lets the
        // uncommitted transaction be discarded on dispose.
        if (cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("The catering event could not be linked to the quote.");
        AuditService.Log(c,tx,"LINK",SourceName,eventId,"Quote "+q.InvoiceNo); tx.Commit();
    }

    /// <summary>
    /// Status becomes Invoiced when the invoice already has a posted entry and Invoice Draft
    /// otherwise; calling this again after the invoice is posted moves the status to Invoiced.
    /// </summary>
    public static void LinkFinalInvoice(string eventId, string invoiceId)
    {
        DemandRestaurant(); if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(invoiceId)) throw new InvalidOperationException("Save the final invoice before linking it.");
        using var c = Data.Database.Open(); using var tx = c.BeginTransaction();
        var inv = ReadDocument(c,tx,invoiceId,"Invoice");
        using var cmd = c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="UPDATE RestaurantCateringEvents SET FinalInvoiceId=$invoice,Status=CASE WHEN $posted=1 THEN 'Invoiced' ELSE 'Invoice Draft' END,UpdatedAt=$now,UpdatedBy=$by WHERE Id=$id";
        cmd.Parameters.AddWithValue("$invoice",invoiceId); cmd.Parameters.AddWithValue("$posted",inv.Posted?1:0); cmd.Parameters.AddWithValue("$now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); cmd.Parameters.AddWithValue("$by",SessionService.Current?.Username??"SYSTEM"); cmd.Parameters.AddWithValue("$id",eventId);
        if (cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("The catering event could not be linked to the invoice.");
        AuditService.Log(c,tx,"LINK",SourceName,eventId,"Invoice "+inv.InvoiceNo); tx.Commit();
    }

    /// <summary>
    /// Allows one deposit per event: it debits the bank account and credits 2540, stores the amount
    /// and journal id on the event, and returns the journal entry id.
    /// </summary>
    public static string RecordDeposit(string eventId, DateTime date, decimal amount, string checkingGL="1010")
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("AR","Post"),"post a catering deposit"); LicenseService.EnsureWriteAllowed("posting a catering deposit");
        if (amount<=0) throw new InvalidOperationException("Deposit amount must be greater than $0.00.");
        // The posting date must fall in an open accounting period, and the check runs inside the
        // transaction that will hold the entry.
        using var c=Data.Database.Open(); using var tx=c.BeginTransaction(); AccountingPeriodService.EnsureOpen(c,tx,date,"posting this catering deposit");
        // ReadEventCore throws for an unknown id. A non-zero DepositReceivedMinor means the
        // deposit is already posted, so a second call throws instead of adding a second entry.
        var e=ReadEventCore(c,tx,eventId); if(e.DepositReceivedMinor>0) throw new InvalidOperationException("This catering event already has a posted deposit. Apply or review the existing deposit instead of posting it twice.");
        // Both accounts must exist, be active and have the expected Type; a checkingGL whose Type
        // is not Asset throws before anything is inserted.
        RequireAccount(c,tx,checkingGL,"Catering deposit bank","Asset"); RequireAccount(c,tx,DepositLiabilityGL,"Catering Deposits","Liability");
        var amt=MoneyMath.ToMinor(amount); var jeid=Guid.NewGuid().ToString(); var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The reference is CAT-DEP- plus the first eight characters of the event id, or the whole
        // id when it is shorter; id abc gives CAT-DEP-abc.
        using(var h=c.CreateCommand()){h.Transaction=tx;h.CommandText="INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Source,SourceId,CreatedAt) VALUES($id,$date,$ref,$payee,$memo,$customer,$source,$sid,$now)";h.Parameters.AddWithValue("$id",jeid);h.Parameters.AddWithValue("$date",date.Date.ToString("yyyy-MM-dd"));h.Parameters.AddWithValue("$ref","CAT-DEP-"+eventId[..Math.Min(8,eventId.Length)]);h.Parameters.AddWithValue("$payee",e.Customer);h.Parameters.AddWithValue("$memo","Catering deposit - "+e.EventName);h.Parameters.AddWithValue("$customer",e.Customer);h.Parameters.AddWithValue("$source",SourceName);h.Parameters.AddWithValue("$sid",eventId);h.Parameters.AddWithValue("$now",now);h.ExecuteNonQuery();}
        // Both lines carry the same minor amount, one as a debit and one as a credit, so the entry
        // balances.
        InsertLine(c,tx,jeid,1,new RestaurantCateringPostingLine(checkingGL,amt,0,"Catering deposit received"));
        InsertLine(c,tx,jeid,2,new RestaurantCateringPostingLine(DepositLiabilityGL,0,amt,"Catering deposit liability"));
        // Status moves to Deposit Received only from Planning, and a Quoted or Invoiced event
        // keeps its status. If no row is updated, the whole posting is abandoned, header and lines
        // included.
        using(var u=c.CreateCommand()){u.Transaction=tx;u.CommandText="UPDATE RestaurantCateringEvents SET DepositReceivedMinor=$a,DepositJournalEntryId=$je,Status=CASE WHEN Status='Planning' THEN 'Deposit Received' ELSE Status END,UpdatedAt=$now WHERE Id=$id";u.Parameters.AddWithValue("$a",amt);u.Parameters.AddWithValue("$je",jeid);u.Parameters.AddWithValue("$now",now);u.Parameters.AddWithValue("$id",eventId);if(u.ExecuteNonQuery()!=1)throw new InvalidOperationException("The catering event changed before the deposit could be posted.");}
        AuditService.Log(c,tx,"POST",SourceName,eventId,$"Deposit {amount:C2}; JE {jeid}");
        tx.Commit(); return jeid;
    }

    /// <summary>
    /// Returns the new payment id; the journal entry debits 2540 and credits 1100, moving the
    /// amount out of the liability and against receivables.
    /// </summary>
    public static string ApplyDepositToFinalInvoice(string eventId, DateTime date)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("AR","Post"),"apply a catering deposit to the final invoice"); LicenseService.EnsureWriteAllowed("applying a catering deposit");
        using var c=Data.Database.Open(); using var tx=c.BeginTransaction(); AccountingPeriodService.EnsureOpen(c,tx,date,"applying this catering deposit");
        // Checked in order: a deposit has been posted, it has not yet been applied, and a final
        // invoice is linked.
        var e=ReadEventCore(c,tx,eventId); if(e.DepositReceivedMinor<=0) throw new InvalidOperationException("Post the catering deposit before applying it."); if(e.DepositAppliedMinor>0) throw new InvalidOperationException("This catering deposit has already been applied."); if(string.IsNullOrWhiteSpace(e.FinalInvoiceId))throw new InvalidOperationException("Link the final invoice before applying the deposit.");
        var inv=ReadDocument(c,tx,e.FinalInvoiceId,"Invoice"); if(!inv.Posted)throw new InvalidOperationException("The final invoice must be posted to A/R before the deposit can be applied.");
        // The amount applied is the smaller of the invoice's open balance and the deposit. For an
        // invoice of 150000 minor with 20000 already applied and a 50000 deposit, min(130000,
        // 50000) = 50000. If prior applications cover the invoice, the balance floors at 0 and the
        // call throws.
        var paid=ReadInvoicePaidMinor(c,tx,e.FinalInvoiceId); var amount=Math.Min(Math.Max(0,inv.AmountMinor-paid),e.DepositReceivedMinor); if(amount<=0)throw new InvalidOperationException("The final invoice has no open balance for this deposit.");
        RequireAccount(c,tx,DepositLiabilityGL,"Catering Deposits","Liability"); RequireAccount(c,tx,"1100","Accounts Receivable","Asset");
        // The payment and its journal entry get separate GUIDs; the payment row stores the journal
        // id, and both share the CAT-APPLY- reference, built the same way as the deposit
        // reference.
        var pid=Guid.NewGuid().ToString(); var je=Guid.NewGuid().ToString(); var payRef="CAT-APPLY-"+eventId[..Math.Min(8,eventId.Length)]; var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // No cash is recorded: all cash, fee, discount and credit columns are 0, Applied holds the
        // amount as a double, and BankGL is set to 2540.
        using(var p=c.CreateCommand()){p.Transaction=tx;p.CommandText="INSERT INTO CustomerPayments(Id,ReceiptNo,Date,Customer,Method,Reference,CashReceived,QuickPayFee,EfsFee,Discount,CreditUsed,CustomerCredit,Applied,BankGL,JournalEntryId,CreatedAt) VALUES($id,$r,$d,$c,'Catering Deposit Applied',$ref,0,0,0,0,0,0,$applied,$gl,$je,$now)";p.Parameters.AddWithValue("$id",pid);p.Parameters.AddWithValue("$r",payRef);p.Parameters.AddWithValue("$d",date.Date.ToString("yyyy-MM-dd"));p.Parameters.AddWithValue("$c",e.Customer);p.Parameters.AddWithValue("$ref",e.EventName);p.Parameters.AddWithValue("$applied",Convert.ToDouble(MoneyMath.FromMinor(amount)));p.Parameters.AddWithValue("$gl",DepositLiabilityGL);p.Parameters.AddWithValue("$je",je);p.Parameters.AddWithValue("$now",now);p.ExecuteNonQuery();}
        // Both the double and the minor amount are stored; ReadInvoicePaidMinor, ListEvents and
        // the invoice status update below sum the minor column.
        using(var a=c.CreateCommand()){a.Transaction=tx;a.CommandText="INSERT INTO PaymentApplications(PaymentId,InvoiceId,Amount,AmountMinor) VALUES($p,$i,$a,$am)";a.Parameters.AddWithValue("$p",pid);a.Parameters.AddWithValue("$i",e.FinalInvoiceId);a.Parameters.AddWithValue("$a",Convert.ToDouble(MoneyMath.FromMinor(amount)));a.Parameters.AddWithValue("$am",amount);a.ExecuteNonQuery();}
        using(var h=c.CreateCommand()){h.Transaction=tx;h.CommandText="INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Source,SourceId,CreatedAt) VALUES($id,$date,$ref,$payee,$memo,$customer,$source,$sid,$now)";h.Parameters.AddWithValue("$id",je);h.Parameters.AddWithValue("$date",date.Date.ToString("yyyy-MM-dd"));h.Parameters.AddWithValue("$ref",payRef);h.Parameters.AddWithValue("$payee",e.Customer);h.Parameters.AddWithValue("$memo","Apply catering deposit to invoice "+inv.InvoiceNo);h.Parameters.AddWithValue("$customer",e.Customer);h.Parameters.AddWithValue("$source",SourceName);h.Parameters.AddWithValue("$sid",eventId);h.Parameters.AddWithValue("$now",now);h.ExecuteNonQuery();}
        // Uses the same applied amount on both lines, so the entry balances and clears that much
        // of the liability credited by RecordDeposit.
        InsertLine(c,tx,je,1,new RestaurantCateringPostingLine(DepositLiabilityGL,amount,0,"Release catering deposit liability"));
        InsertLine(c,tx,je,2,new RestaurantCateringPostingLine("1100",0,amount,"Apply deposit to Accounts Receivable"));
        // Runs two statements in one command. The second recomputes invoice status from all
        // applications, including the one just inserted: Paid when nothing stays open, otherwise
        // Partial. In the example above, 150000 − 70000 leaves 80000, so the invoice becomes
        // Partial.
        using(var u=c.CreateCommand()){u.Transaction=tx;u.CommandText="UPDATE RestaurantCateringEvents SET DepositAppliedMinor=$a,DepositApplicationPaymentId=$p,Status='Invoiced',UpdatedAt=$now WHERE Id=$id; UPDATE Invoices SET Status=CASE WHEN AmountMinor-COALESCE((SELECT SUM(AmountMinor) FROM PaymentApplications WHERE InvoiceId=Invoices.Id),0)<=0 THEN 'Paid' ELSE 'Partial' END,UpdatedAt=$now WHERE Id=$invoice;";u.Parameters.AddWithValue("$a",amount);u.Parameters.AddWithValue("$p",pid);u.Parameters.AddWithValue("$now",now);u.Parameters.AddWithValue("$id",eventId);u.Parameters.AddWithValue("$invoice",e.FinalInvoiceId);u.ExecuteNonQuery();}
        AuditService.Log(c,tx,"APPLY",SourceName,eventId,$"Deposit {MoneyMath.FromMinor(amount):C2} to invoice {inv.InvoiceNo}; JE {je}");
        tx.Commit(); return pid;
    }

    /// <summary>
    /// Sorts by event date, newest first, with ties broken by the latest UpdatedAt. Quote and
    /// invoice numbers, the invoice total and the amount applied are joined in, and missing links
    /// read as empty strings and zeros.
    /// </summary>
    public static IReadOnlyList<RestaurantCateringEventRow> ListEvents(int limit=200)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("AR","View"),"view catering events");
        // The limit is clamped to 1–500, so 0 returns at most one row and 1000 returns at most
        // 500.
        using var c=Data.Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT e.Id,e.EventName,e.Customer,e.EventDate,e.EventLocation,e.GuestCount,e.Status,e.ExpectedSalesMinor,e.EstimatedFoodCostMinor,e.EstimatedLaborCostMinor,e.OtherDirectCostMinor,e.DepositReceivedMinor,e.DepositAppliedMinor,e.QuoteId,e.FinalInvoiceId,e.Notes,\nCOALESCE(q.InvoiceNo,''),COALESCE(i.InvoiceNo,''),COALESCE(i.AmountMinor,0),COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0)\nFROM RestaurantCateringEvents e LEFT JOIN Invoices q ON q.Id=e.QuoteId LEFT JOIN Invoices i ON i.Id=e.FinalInvoiceId ORDER BY date(e.EventDate) DESC,e.UpdatedAt DESC LIMIT $limit";cmd.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,500));
        // Columns are read by position, so these indexes must follow the SELECT list order.
        using var r=cmd.ExecuteReader(); var list=new List<RestaurantCateringEventRow>(); while(r.Read())list.Add(new RestaurantCateringEventRow{Id=r.GetString(0),EventName=r.GetString(1),Customer=r.GetString(2),EventDate=DateTime.Parse(r.GetString(3)),EventLocation=r.GetString(4),GuestCount=r.GetInt32(5),Status=r.GetString(6),ExpectedSalesMinor=r.GetInt64(7),EstimatedFoodCostMinor=r.GetInt64(8),EstimatedLaborCostMinor=r.GetInt64(9),OtherDirectCostMinor=r.GetInt64(10),DepositReceivedMinor=r.GetInt64(11),DepositAppliedMinor=r.GetInt64(12),QuoteId=r.GetString(13),FinalInvoiceId=r.GetString(14),Notes=r.GetString(15),QuoteNumber=r.GetString(16),FinalInvoiceNumber=r.GetString(17),InvoiceAmountMinor=r.GetInt64(18),PaidAmountMinor=r.GetInt64(19)});
        return list;
    }
    /// <summary>
    /// Searches only the 500 rows ListEvents returns, under the same checks, and returns null when
    /// the id is not among them.
    /// </summary>
    public static RestaurantCateringEventRow? Get(string id) => ListEvents(500).FirstOrDefault(x=>x.Id==id);
    /// <summary>
    /// Builds the deposit entry without database access; the positive check runs on the minor-unit
    /// value, whereas RecordDeposit checks the decimal.
    /// </summary>
    public static IReadOnlyList<RestaurantCateringPostingLine> BuildDepositPostingLines(decimal amount,string checkingGL="1010")
    { var a=MoneyMath.ToMinor(amount); if(a<=0) throw new InvalidOperationException("Deposit amount must be greater than $0.00."); return new[]{new RestaurantCateringPostingLine(checkingGL,a,0,"Catering deposit received"),new RestaurantCateringPostingLine(DepositLiabilityGL,0,a,"Catering deposit liability")}; }
    /// <summary>
    /// Has the same shape for the application: a debit to 2540 and a credit to 1100, both for the
    /// minor-unit amount.
    /// </summary>
    public static IReadOnlyList<RestaurantCateringPostingLine> BuildDepositApplicationLines(decimal amount)
    { var a=MoneyMath.ToMinor(amount); if(a<=0) throw new InvalidOperationException("Applied deposit must be greater than $0.00."); return new[]{new RestaurantCateringPostingLine(DepositLiabilityGL,a,0,"Release catering deposit liability"),new RestaurantCateringPostingLine("1100",0,a,"Apply deposit to Accounts Receivable")}; }
    /// <summary>
    /// Requires a name and a customer and rejects any negative count or amount; zero values pass.
    /// </summary>
    private static void Validate(RestaurantCateringEventEdit e)
    { if(string.IsNullOrWhiteSpace(e.EventName))throw new InvalidOperationException("Event name is required.");if(string.IsNullOrWhiteSpace(e.Customer))throw new InvalidOperationException("Customer is required.");if(e.GuestCount<0||e.ExpectedSales<0||e.EstimatedFoodCost<0||e.EstimatedLaborCost<0||e.OtherDirectCost<0)throw new InvalidOperationException("Catering amounts and guest count cannot be negative."); }
    /// <summary>
    /// Compares the business profile with this exact string, so any other profile, including the
    /// same words in different case, is refused.
    /// </summary>
    private static void DemandRestaurant(){if(BusinessProfileService.Current!="Restaurant / Food Service")throw new InvalidOperationException("Catering workflow is available only in the Restaurant / Food Service edition.");}
    /// <summary>
    /// Throws when the account is missing, inactive or of a Type not in the list; Type is compared
    /// without regard to case, and a NULL Active counts as active.
    /// </summary>
    private static void RequireAccount(SqliteConnection c,SqliteTransaction tx,string gl,string label,params string[] types){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT Type FROM Accounts WHERE Number=$gl AND COALESCE(Active,1)=1";cmd.Parameters.AddWithValue("$gl",gl);var t=cmd.ExecuteScalar()?.ToString();if(string.IsNullOrWhiteSpace(t)||!types.Contains(t,StringComparer.OrdinalIgnoreCase))throw new InvalidOperationException($"{label} G/L {gl} must be an active {string.Join(" or ",types)} account.");}
    /// <summary>
    /// Returns Planning, 0, 0 and empty strings when the row is absent. The GetString calls expect
    /// the link columns to be non-NULL.
    /// </summary>
    private static (string Status,long DepositMinor,long DepositAppliedMinor,string DepositJournalEntryId,string DepositApplicationPaymentId,string QuoteId,string FinalInvoiceId) ReadLinks(SqliteConnection c,SqliteTransaction tx,string id){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT Status,DepositReceivedMinor,DepositAppliedMinor,DepositJournalEntryId,DepositApplicationPaymentId,QuoteId,FinalInvoiceId FROM RestaurantCateringEvents WHERE Id=$id";cmd.Parameters.AddWithValue("$id",id);using var r=cmd.ExecuteReader();return r.Read()?(r.GetString(0),r.GetInt64(1),r.GetInt64(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6)):new("Planning",0,0,"","","","");}
    /// <summary>
    /// Loads the fields the posting methods need and, unlike ReadLinks, throws when the id is
    /// unknown.
    /// </summary>
    private static RestaurantCateringEventRow ReadEventCore(SqliteConnection c,SqliteTransaction tx,string id){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT Id,EventName,Customer,EventDate,EventLocation,GuestCount,Status,ExpectedSalesMinor,EstimatedFoodCostMinor,EstimatedLaborCostMinor,OtherDirectCostMinor,DepositReceivedMinor,DepositAppliedMinor,QuoteId,FinalInvoiceId,Notes FROM RestaurantCateringEvents WHERE Id=$id";cmd.Parameters.AddWithValue("$id",id);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The catering event could not be found.");return new RestaurantCateringEventRow{Id=r.GetString(0),EventName=r.GetString(1),Customer=r.GetString(2),EventDate=DateTime.Parse(r.GetString(3)),EventLocation=r.GetString(4),GuestCount=r.GetInt32(5),Status=r.GetString(6),ExpectedSalesMinor=r.GetInt64(7),EstimatedFoodCostMinor=r.GetInt64(8),EstimatedLaborCostMinor=r.GetInt64(9),OtherDirectCostMinor=r.GetInt64(10),DepositReceivedMinor=r.GetInt64(11),DepositAppliedMinor=r.GetInt64(12),QuoteId=r.GetString(13),FinalInvoiceId=r.GetString(14),Notes=r.GetString(15)};}
    /// <summary>
    /// Returns the number, the amount in minor units, and Posted, which is true when PostedEntryId
    /// is non-blank. A NULL or empty DocumentType is read as Invoice, and the type check ignores
    /// case.
    /// </summary>
    private static (string InvoiceNo,long AmountMinor,bool Posted) ReadDocument(SqliteConnection c,SqliteTransaction tx,string id,string type){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT InvoiceNo,AmountMinor,COALESCE(PostedEntryId,''),COALESCE(NULLIF(DocumentType,''),'Invoice') FROM Invoices WHERE Id=$id";cmd.Parameters.AddWithValue("$id",id);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The linked "+type.ToLowerInvariant()+" could not be found.");if(!string.Equals(r.GetString(3),type,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The selected document is not a "+type+".");return(r.GetString(0),r.GetInt64(1),!string.IsNullOrWhiteSpace(r.GetString(2)));}
    /// <summary>
    /// Sums the minor amounts of every application on the invoice and returns 0 when there are
    /// none.
    /// </summary>
    private static long ReadInvoicePaidMinor(SqliteConnection c,SqliteTransaction tx,string invoiceId){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(AmountMinor),0) FROM PaymentApplications WHERE InvoiceId=$id";cmd.Parameters.AddWithValue("$id",invoiceId);return Convert.ToInt64(cmd.ExecuteScalar()??0L);}
    /// <summary>
    /// Writes both the Debit/Credit values and the DebitMinor/CreditMinor values from the posting
    /// line; n is the line's LineNo within the entry.
    /// </summary>
    private static void InsertLine(SqliteConnection c,SqliteTransaction tx,string entryId,int n,RestaurantCateringPostingLine l){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor) VALUES($e,$n,$gl,$d,$c,$dm,$cm)";cmd.Parameters.AddWithValue("$e",entryId);cmd.Parameters.AddWithValue("$n",n);cmd.Parameters.AddWithValue("$gl",l.GL);cmd.Parameters.AddWithValue("$d",l.Debit);cmd.Parameters.AddWithValue("$c",l.Credit);cmd.Parameters.AddWithValue("$dm",l.DebitMinor);cmd.Parameters.AddWithValue("$cm",l.CreditMinor);cmd.ExecuteNonQuery();}
}
