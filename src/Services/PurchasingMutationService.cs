/*
 * Writes accounts-payable changes to the SQLite database: vendor bill drafts and postings, vendor
 * payments, recurring bill schedules and draft bill deletions. Each public method first demands an
 * AP permission and a write-allowed license, then opens one connection and one transaction, runs
 * its queries on that transaction and commits only at the end, so a thrown
 * InvalidOperationException leaves nothing written. Saving and posting a bill share
 * ValidateVendorBill and SaveVendorBillCore; posting then writes a balanced journal entry, applies
 * inventory receipts at a running average cost, applies expected-cost matches and marks the bill
 * posted. Payments check the paid-from account, check number, vendor and each bill's remaining
 * balance before writing the payment, its applications and a two-line journal. Numbers of the form
 * B-n and VP-n push stored next-number settings forward.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class PurchasingMutationService
{
    /// <summary>
    /// Saves a bill as Draft without touching the ledger. A blank Id means a new bill, which picks
    /// the AP Create permission and an ADD audit entry; otherwise it needs Edit and logs EDIT.
    /// Validation and expected-cost checks run inside the transaction before the header and lines
    /// are written, so a failure leaves the stored bill as it was.
    /// </summary>
    public static VendorBillMutationResult SaveVendorBillDraft(VendorBillMutationRequest request)
    {
        var isNew = string.IsNullOrWhiteSpace(request.Id);
        PermissionService.Demand(PermissionService.Code("AP", isNew ? "Create" : "Edit"),
            isNew ? "create a vendor bill draft" : "edit a vendor bill draft");
        LicenseService.EnsureWriteAllowed("saving a vendor bill draft");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        ValidateVendorBill(c, tx, request);
        ExpectedCostMatchingService.ValidateDraftMatches(c, tx, request.Vendor, request.Lines);
        var id = SaveVendorBillCore(c, tx, request, "Draft");
        AuditService.Log(c, tx, isNew ? "ADD" : "EDIT", "Vendor Bill", request.BillNo.Trim(),
            $"{request.Vendor.Trim()}; {request.Lines.Sum(x => x.Amount):C2}; Draft");
        tx.Commit();
        return new VendorBillMutationResult(id, request.BillNo.Trim());
    }

    /// <summary>
    /// Posts a bill in one transaction: validate, check the period, save the bill as Open, write
    /// the journal entry, apply inventory receipts and expected-cost matches, then stamp the
    /// journal id onto the bill. A request with no Id is created and posted in the same call.
    /// </summary>
    public static VendorBillMutationResult PostVendorBill(VendorBillMutationRequest request)
    {
        PermissionService.Demand(PermissionService.Code("AP", "Post"), "post a vendor bill");
        LicenseService.EnsureWriteAllowed("posting a vendor bill");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        ValidateVendorBill(c, tx, request);
        ExpectedCostMatchingService.ValidateDraftMatches(c, tx, request.Vendor, request.Lines);
        // The period check for the bill date runs before anything is written, so a closed period
        // rejects the bill without saving it.
        AccountingPeriodService.EnsureOpen(c, tx, request.Date, "posting this vendor bill");
        var id = SaveVendorBillCore(c, tx, request, "Open");
        // The credit total is built from the lines' minor units, the same source as the grouped
        // debits below, so debits and credits agree exactly. For example, lines of 100.00 and
        // 50.00 to one GL and 25.00 to another give debits of 150.00 and 25.00 and a credit of
        // 175.00.
        double total = Convert.ToDouble(MoneyMath.FromMinor(request.Lines.Sum(x => MoneyMath.ToMinor(x.Amount))));
        var entryId = Guid.NewGuid().ToString();
        // One timestamp serves as CreatedAt, PostedAt and UpdatedAt on the entry and is reused for
        // the bill update, the expected-cost matches and the audit entry.
        var created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The customer comes from the header job; a blank or unknown job yields an empty customer.
        var customer = GetJobCustomer(c, tx, request.Job.Trim());
        using (var je = c.CreateCommand()) { je.Transaction = tx; je.CommandText = @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)
VALUES($id,$date,$ref,$payee,$memo,$customer,$job,'Vendor Bill',$source,$created,'Posted',$created,$created,NULL,'')";
            je.Parameters.AddWithValue("$id", entryId); je.Parameters.AddWithValue("$date", request.Date.ToString("yyyy-MM-dd"));
            je.Parameters.AddWithValue("$ref", request.BillNo.Trim()); je.Parameters.AddWithValue("$payee", request.Vendor.Trim());
            // Blank notes fall back to "Vendor bill" followed by the trimmed bill number.
            je.Parameters.AddWithValue("$memo", string.IsNullOrWhiteSpace(request.Notes) ? "Vendor bill " + request.BillNo.Trim() : request.Notes.Trim());
            je.Parameters.AddWithValue("$customer", customer); je.Parameters.AddWithValue("$job", request.Job.Trim());
            je.Parameters.AddWithValue("$source", id); je.Parameters.AddWithValue("$created", created); je.ExecuteNonQuery(); }
        int lineNo = 1;
        // Lines are grouped by GL so each account gets one debit line; GroupBy keeps the order in
        // which each GL first appears, and that order sets the journal line numbers.
        foreach (var g in request.Lines.GroupBy(x => x.GL))
        {
            long amount = g.Sum(x => MoneyMath.ToMinor(x.Amount));
            InsertJournalLine(c, tx, entryId, lineNo++, g.Key, Convert.ToDouble(MoneyMath.FromMinor(amount)), 0);
        }
        // The single credit line goes to account 2010 for the full total and takes the line number
        // after the last debit.
        InsertJournalLine(c, tx, entryId, lineNo, "2010", 0, total);
        // Receipts run after the journal entry exists so each inventory adjustment can carry its
        // journal entry id.
        ApplyInventoryReceipts(c, tx, id, request.BillNo.Trim(), request.Vendor.Trim(), request.Date, entryId, request.Lines);
        // Expected-cost matches are applied after the inventory receipts, using the same posting
        // timestamp.
        ExpectedCostMatchingService.ApplyPostedMatches(
            c, tx, id, request.Vendor, request.Lines, created);
        // The update only matches a bill whose PostedEntryId is still blank; if it is already set,
        // zero rows change and the throw abandons the transaction, so the journal and inventory
        // changes above are not committed.
        using (var up = c.CreateCommand()) { up.Transaction = tx; up.CommandText = "UPDATE VendorBills SET Status='Open',PostedEntryId=$je,PostedAt=$at,UpdatedAt=$at WHERE Id=$id AND COALESCE(PostedEntryId,'')=''"; up.Parameters.AddWithValue("$je", entryId); up.Parameters.AddWithValue("$at", created); up.Parameters.AddWithValue("$id", id); if (up.ExecuteNonQuery()!=1) throw new InvalidOperationException("The vendor bill changed or was already posted before posting could complete."); }
        AuditService.Log(c, tx, "POST", "Vendor Bill", request.BillNo.Trim(), $"{request.Vendor.Trim()}; {total:C2}; Journal {entryId}");
        tx.Commit();
        return new VendorBillMutationResult(id, request.BillNo.Trim());
    }

    /// <summary>Apply a vendor payment across bills and post its cash/AP journal in one unit.</summary>
    public static VendorPaymentMutationResult PostVendorPayment(VendorPaymentMutationRequest request)
    {
        PermissionService.Demand(PermissionService.Code("AP", "Post"), "post a vendor payment");
        LicenseService.EnsureWriteAllowed("posting a vendor payment");
        // Vendor, method, paid-from account and at least one bill application are required before
        // any database work starts; a Check also needs a reference.
        string vendor = request.Vendor.Trim();
        if (vendor.Length==0) throw new InvalidOperationException("Vendor is required.");
        if (string.IsNullOrWhiteSpace(request.Method)) throw new InvalidOperationException("Payment Method is required.");
        if (request.Method=="Check" && string.IsNullOrWhiteSpace(request.Reference)) throw new InvalidOperationException("Check # is required when the payment method is Check.");
        if (string.IsNullOrWhiteSpace(request.PaidFromGL)) throw new InvalidOperationException("Paid From account is required.");
        if (request.Applications.Count==0) throw new InvalidOperationException("Select at least one bill to pay.");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // The payment date must fall in an open accounting period.
        AccountingPeriodService.EnsureOpen(c, tx, request.Date, "posting this vendor payment");
        using (var account = c.CreateCommand()) {
            account.Transaction = tx;
            // The Paid From GL must be an active financial account whose row in Accounts is also
            // active; if either side is missing or inactive, no row is read.
            account.CommandText = "SELECT COALESCE(f.Kind,''),COALESCE(a.Type,'') FROM FinancialAccounts f JOIN Accounts a ON a.Number=f.GL WHERE f.GL=$gl AND f.Active=1 AND a.Active=1"; account.Parameters.AddWithValue("$gl",request.PaidFromGL.Trim());
            using var ar=account.ExecuteReader(); if(!ar.Read()) throw new InvalidOperationException("Select an active Paid From financial account.");
            // A Check must come from an account whose Kind is Checking, compared without case.
            string kind=ar.GetString(0); if(string.Equals(request.Method,"Check",StringComparison.OrdinalIgnoreCase) && !string.Equals(kind,"Checking",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Printed checks must be paid from an active Checking account.");
        }
        // A check number may be used once per paid-from account: the query adds vendor check
        // payments and checks in posted payroll runs that share the account and trimmed number,
        // and any count above zero rejects it. OutgoingCheckNumberService then applies its own
        // conflict check for the same account and number.
        if (string.Equals(request.Method,"Check",StringComparison.OrdinalIgnoreCase)) { using var dup=c.CreateCommand(); dup.Transaction=tx; dup.CommandText=@"SELECT (SELECT COUNT(*) FROM VendorPayments WHERE Method='Check' AND PaidFromGL=$gl AND trim(COALESCE(Reference,''))=$ref)
+(SELECT COUNT(*) FROM PayrollEntries pe JOIN PayrollRuns pr ON pr.Id=pe.PayrollRunId WHERE pr.Status='Posted' AND pr.PaymentMethod='Check' AND pr.PaidFromGL=$gl AND trim(COALESCE(pe.CheckNumber,''))=$ref)";
            dup.Parameters.AddWithValue("$gl",request.PaidFromGL.Trim()); dup.Parameters.AddWithValue("$ref",request.Reference.Trim()); if(Convert.ToInt32(dup.ExecuteScalar()??0)>0) throw new InvalidOperationException("Check # "+request.Reference.Trim()+" has already been used for this checking account. Enter a different check number."); OutgoingCheckNumberService.EnsureNoBankingConflict(c,tx,request.PaidFromGL,request.Reference); }
        using (var ven = c.CreateCommand()) {
            ven.Transaction = tx;
            // Exactly one active contact of type Vendor or Both must carry the trimmed name; a
            // null Active counts as active, and two matching contacts fail just like none.
            ven.CommandText = "SELECT COUNT(*) FROM Contacts WHERE COALESCE(Active,1)=1 AND Name=$n AND Type IN ('Vendor','Both')";
            ven.Parameters.AddWithValue("$n", vendor);
            if (Convert.ToInt32(ven.ExecuteScalar() ?? 0) != 1)
                throw new InvalidOperationException("Select a saved Vendor or contact marked Both.");
        }
        // clean holds each validated application in minor units, so the later inserts and totals
        // use these values rather than the request amounts.
        var clean=new List<(string BillId,string BillNo,long Minor)>();
        // Balance is the bill's AmountMinor less the sum of its applications on payments whose
        // Status is Posted or null. The bill must belong to this vendor, have a posted journal and
        // not be Voided or Corrected; otherwise no row is read.
        foreach (var a in request.Applications) using (var b=c.CreateCommand()){ b.Transaction=tx; b.CommandText=@"SELECT BillNo,AmountMinor-COALESCE((SELECT SUM(a.AmountMinor) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=VendorBills.Id AND COALESCE(p.Status,'Posted')='Posted'),0)
FROM VendorBills WHERE Id=$id AND Vendor=$vendor AND COALESCE(PostedEntryId,'')<>'' AND COALESCE(Status,'') NOT IN ('Voided','Corrected')";
            b.Parameters.AddWithValue("$id",a.BillId); b.Parameters.AddWithValue("$vendor",vendor); using var r=b.ExecuteReader();
            if(!r.Read()) throw new InvalidOperationException("One selected vendor bill is no longer available for payment.");
            string billNo=r.GetString(0); long balance=r.GetInt64(1); long minor=MoneyMath.ToMinor(a.Amount);
            // Each applied amount must be positive and no larger than the remaining balance. For
            // example, a 500.00 bill already paid 200.00 has 300.00 left, so applying 300.01
            // throws and 300.00 passes.
            if(minor<=0||minor>balance) throw new InvalidOperationException($"Amount to Apply for bill {billNo} cannot exceed its {MoneyMath.FromMinor(balance):C2} balance.");
            clean.Add((a.BillId,billNo,minor));
        }
        // The payment total is the sum of the applied minor units, converted once to a double for
        // the Amount and journal columns.
        long totalMinor=clean.Sum(x=>x.Minor); double total=Convert.ToDouble(MoneyMath.FromMinor(totalMinor));
        if(totalMinor<=0) throw new InvalidOperationException("Payment total must be greater than zero.");
        var paymentId=Guid.NewGuid().ToString(); var journalId=Guid.NewGuid().ToString(); var created=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The payment row stores the journal id generated above before that journal entry is
        // inserted; both writes share the transaction.
        using (var pay=c.CreateCommand()) { pay.Transaction=tx; pay.CommandText=@"INSERT INTO VendorPayments(Id,PaymentNo,Date,Vendor,Method,Reference,Amount,AmountMinor,PaidFromGL,JournalEntryId,CreatedAt,Status)
VALUES($id,$no,$date,$vendor,$method,$ref,$amount,$amountMinor,$paidfrom,$journal,$created,'Posted')";
            pay.Parameters.AddWithValue("$id",paymentId); pay.Parameters.AddWithValue("$no",request.PaymentNo.Trim()); pay.Parameters.AddWithValue("$date",request.Date.ToString("yyyy-MM-dd")); pay.Parameters.AddWithValue("$vendor",vendor); pay.Parameters.AddWithValue("$method",request.Method.Trim()); pay.Parameters.AddWithValue("$ref",request.Reference.Trim()); pay.Parameters.AddWithValue("$amount",total); pay.Parameters.AddWithValue("$amountMinor",totalMinor); pay.Parameters.AddWithValue("$paidfrom",request.PaidFromGL.Trim()); pay.Parameters.AddWithValue("$journal",journalId); pay.Parameters.AddWithValue("$created",created); pay.ExecuteNonQuery(); }
        // One application row is written per validated bill, with the amount stored both as a
        // double and in minor units.
        foreach (var a in clean) using (var ap=c.CreateCommand()) { ap.Transaction=tx; ap.CommandText="INSERT INTO VendorPaymentApplications(PaymentId,BillId,Amount,AmountMinor) VALUES($p,$b,$a,$am)"; ap.Parameters.AddWithValue("$p",paymentId); ap.Parameters.AddWithValue("$b",a.BillId); ap.Parameters.AddWithValue("$a",Convert.ToDouble(MoneyMath.FromMinor(a.Minor))); ap.Parameters.AddWithValue("$am",a.Minor); ap.ExecuteNonQuery(); }
        using (var je=c.CreateCommand()) { je.Transaction=tx; je.CommandText=@"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)
VALUES($id,$date,$ref,$payee,$memo,'','','Vendor Payment',$source,$created,'Posted',$created,$created,NULL,'')";
            // The memo names the check for Check payments; otherwise it joins method and
            // reference, and TrimEnd drops the trailing space a blank reference would leave, as in
            // "Vendor payment VP-12; ACH".
            je.Parameters.AddWithValue("$id",journalId); je.Parameters.AddWithValue("$date",request.Date.ToString("yyyy-MM-dd")); je.Parameters.AddWithValue("$ref",request.PaymentNo.Trim()); je.Parameters.AddWithValue("$payee",vendor); je.Parameters.AddWithValue("$memo",request.Method=="Check" ? "Vendor payment "+request.PaymentNo.Trim()+"; Check "+request.Reference.Trim() : $"Vendor payment {request.PaymentNo.Trim()}; {request.Method.Trim()} {request.Reference.Trim()}".TrimEnd()); je.Parameters.AddWithValue("$source",paymentId); je.Parameters.AddWithValue("$created",created); je.ExecuteNonQuery(); }
        // The journal debits account 2010 and credits the Paid From GL for the same total, so the
        // entry balances.
        InsertJournalLine(c,tx,journalId,1,"2010",total,0); InsertJournalLine(c,tx,journalId,2,request.PaidFromGL.Trim(),0,total);
        // Bill statuses are refreshed after the application rows exist, so the refresh sees the
        // new payment.
        foreach (var a in clean) VendorApCorrectionService.RefreshBillStatus(c, tx, a.BillId, created);
        // A payment number like VP-42 moves the stored next payment number to 43 unless a value at
        // least that large is already stored.
        AdvanceVendorPaymentSequence(c,tx,request.PaymentNo.Trim());
        AuditService.Log(c,tx,"PAY","Vendor Payment",request.PaymentNo.Trim(),$"{vendor}; {request.Method.Trim()}; {total:C2}; Paid From {request.PaidFromGL.Trim()}; Journal {journalId}");
        // The result reports the payment id, its total and how many bills it was applied to.
        tx.Commit(); return new VendorPaymentMutationResult(paymentId,total,clean.Count);
    }

    /// <summary>
    /// Creates or updates a recurring bill schedule after checking the vendor and expense GL;
    /// saving always sets the schedule active.
    /// </summary>
    public static string SaveRecurringBill(RecurringBillMutationRequest request)
    {
        PermissionService.Demand(PermissionService.Code("AP", "Edit"), "manage recurring vendor bills");
        LicenseService.EnsureWriteAllowed("saving a recurring vendor bill");
        string name=request.Name.Trim(), vendor=request.Vendor.Trim();
        if (name.Length==0||vendor.Length==0) throw new InvalidOperationException("Name and Vendor are required.");
        // A zero or negative amount is rejected before any query runs.
        if (request.Amount<=0) throw new InvalidOperationException("Enter a valid amount.");
        if (string.IsNullOrWhiteSpace(request.ExpenseGL)) throw new InvalidOperationException("Select a valid Expense / Job Cost GL account.");
        // A blank or null Id is treated as new and gets a new row key.
        bool isNew=string.IsNullOrWhiteSpace(request.Id); var id=isNew?Guid.NewGuid().ToString():request.Id!;
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        // Exactly one active contact of type Vendor or Both must carry the trimmed vendor name.
        using(var vv=c.CreateCommand()){vv.Transaction=tx;vv.CommandText="SELECT COUNT(*) FROM Contacts WHERE COALESCE(Active,1)=1 AND Name=$n AND Type IN ('Vendor','Both')";vv.Parameters.AddWithValue("$n",vendor);if(Convert.ToInt32(vv.ExecuteScalar()??0)!=1)throw new InvalidOperationException("Select a saved Vendor or contact marked Both.");}
        // The GL must be exactly one active account of type COGS, Expense, Other Expense or Asset.
        using(var ag=c.CreateCommand()){ag.Transaction=tx;ag.CommandText="SELECT COUNT(*) FROM Accounts WHERE Number=$g AND Active=1 AND Type IN ('COGS','Expense','Other Expense','Asset')";ag.Parameters.AddWithValue("$g",request.ExpenseGL.Trim());if(Convert.ToInt32(ag.ExecuteScalar()??0)!=1)throw new InvalidOperationException("Select a valid Expense / Job Cost GL account.");}
        // The upsert inserts a new row or, when the Id exists, overwrites every schedule field and
        // sets Active back to 1; SQLite reports one changed row in either case, which the count
        // check after execution relies on.
        using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText=@"INSERT INTO RecurringTransactions(Id,Name,Frequency,NextDueDate,Amount,Active,Vendor,Terms,ExpenseGL,Description,AutoCreateDraft)
VALUES($id,$n,$f,$d,$a,1,$v,$t,$g,$desc,$auto)
ON CONFLICT(Id) DO UPDATE SET Name=$n,Frequency=$f,NextDueDate=$d,Amount=$a,Active=1,Vendor=$v,Terms=$t,ExpenseGL=$g,Description=$desc,AutoCreateDraft=$auto";
            // Only an explicit false for AutoCreateDraft stores 0; any other value stores 1.
            cm.Parameters.AddWithValue("$id",id); cm.Parameters.AddWithValue("$n",name); cm.Parameters.AddWithValue("$f",request.Frequency); cm.Parameters.AddWithValue("$d",request.NextDueDate.ToString("yyyy-MM-dd")); cm.Parameters.AddWithValue("$a",request.Amount); cm.Parameters.AddWithValue("$v",vendor); cm.Parameters.AddWithValue("$t",request.Terms); cm.Parameters.AddWithValue("$g",request.ExpenseGL.Trim());cm.Parameters.AddWithValue("$desc",request.Description.Trim());cm.Parameters.AddWithValue("$auto",request.AutoCreateDraft==false?0:1); if(cm.ExecuteNonQuery()!=1) throw new InvalidOperationException("The recurring bill schedule was not saved exactly once."); }
        // The audit action is CREATE or UPDATE by whether the Id was blank on entry, not by
        // whether a row already existed.
        AuditService.Log(c,tx,isNew?"CREATE":"UPDATE","Recurring Bill",name,$"{vendor}; {request.Amount:C2}; {request.Frequency}"); tx.Commit();return id;
    }

    /// <summary>
    /// Deletes one schedule by Id; if no row matches, the count is not 1, the method throws and no
    /// audit entry is written. The name and vendor arguments feed only the audit entry.
    /// </summary>
    public static void DeleteRecurringBill(string id,string name,string vendor){PermissionService.Demand(PermissionService.Code("AP","Edit"),"manage recurring vendor bills");LicenseService.EnsureWriteAllowed("deleting a recurring vendor bill");using var c=Database.Open();using var tx=c.BeginTransaction();using var cm=c.CreateCommand();cm.Transaction=tx;cm.CommandText="DELETE FROM RecurringTransactions WHERE Id=$id";cm.Parameters.AddWithValue("$id",id);if(cm.ExecuteNonQuery()!=1)throw new InvalidOperationException("The recurring bill schedule changed before it could be deleted.");AuditService.Log(c,tx,"DELETE","Recurring Bill",name,vendor);tx.Commit();}

    /// <summary>Permanently removes only an un-posted DRAFT bill. Open/posted bills
    /// must be corrected through journals and can never be hard-deleted here.</summary>
    public static void DeleteDraftVendorBill(string id,string billNo,string vendor)
    {
        PermissionService.Demand(PermissionService.Code("AP","Edit"),"delete a draft vendor bill");
        LicenseService.EnsureWriteAllowed("deleting a draft vendor bill");
        using var c=Database.Open();using var tx=c.BeginTransaction();
        // The bill must exist, have no posted journal and not be Corrected or Voided before
        // anything is removed.
        using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(PostedEntryId,''),COALESCE(Status,'') FROM VendorBills WHERE Id=$id";q.Parameters.AddWithValue("$id",id);using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The selected vendor bill no longer exists.");
        if(!string.IsNullOrWhiteSpace(r.GetString(0)))throw new InvalidOperationException("A posted vendor bill cannot be deleted. Use Correct or Void.");
        if(string.Equals(r.GetString(1),"Corrected",StringComparison.OrdinalIgnoreCase) || string.Equals(r.GetString(1),"Voided",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Historical vendor bills cannot be deleted.");}
        // Lines go first, then the header; the header delete repeats the unposted guard and must
        // remove exactly one row, or the throw discards the line deletions too.
        using(var c1=c.CreateCommand()){c1.Transaction=tx;c1.CommandText="DELETE FROM VendorBillLines WHERE BillId=$id";c1.Parameters.AddWithValue("$id",id);c1.ExecuteNonQuery();}
        using(var c2=c.CreateCommand()){c2.Transaction=tx;c2.CommandText="DELETE FROM VendorBills WHERE Id=$id AND COALESCE(PostedEntryId,'')=''";c2.Parameters.AddWithValue("$id",id);if(c2.ExecuteNonQuery()!=1)throw new InvalidOperationException("The vendor bill changed before it could be deleted.");}
        AuditService.Log(c,tx,"DELETE","Vendor Bill",billNo,vendor);tx.Commit();
    }

    /// <summary>
    /// Checks a bill request against the database and throws on the first problem. Header fields,
    /// vendor, header job, project-costing categories, then each line's job, asset and inventory
    /// mode are checked in that order; finally the bill number must be unique for the vendor and an
    /// existing bill must still be unposted.
    /// </summary>
    private static void ValidateVendorBill(SqliteConnection c, SqliteTransaction tx, VendorBillMutationRequest request)
    {
        string vendor=request.Vendor.Trim(),billNo=request.BillNo.Trim();
        if(vendor.Length==0)throw new InvalidOperationException("Vendor is required.");
        if(billNo.Length==0)throw new InvalidOperationException("Vendor Bill # / Ref is required.");
        if(request.Lines.Count==0)throw new InvalidOperationException("Add at least one bill line.");
        // Amounts at or below 0.004 fail, so 0 and 0.004 are rejected while 0.005 passes; a blank
        // GL on any line also fails.
        if(request.Lines.Any(x=>x.Amount<=.004||string.IsNullOrWhiteSpace(x.GL)))throw new InvalidOperationException("Every bill line needs a valid GL account and amount.");
        using(var qv=c.CreateCommand()){qv.Transaction=tx;qv.CommandText="SELECT COUNT(*) FROM Contacts WHERE COALESCE(Active,1)=1 AND Name=$n AND Type IN ('Vendor','Both')";qv.Parameters.AddWithValue("$n",vendor);if(Convert.ToInt32(qv.ExecuteScalar()??0)!=1)throw new InvalidOperationException("Select a saved Vendor or a contact marked Both before posting this bill.");}
        // A header job, when given, must match exactly one Jobs row.
        if(!string.IsNullOrWhiteSpace(request.Job)){using(var qj=c.CreateCommand()){qj.Transaction=tx;qj.CommandText="SELECT COUNT(*) FROM Jobs WHERE JobNo=$j";qj.Parameters.AddWithValue("$j",request.Job.Trim());if(Convert.ToInt32(qj.ExecuteScalar()??0)!=1)throw new InvalidOperationException("The selected Job # does not exist.");}}
        bool needsCost;
        // With project costing on and a header job set, each line posted to an active COGS,
        // Expense or Other Expense account needs a CostLineId; an inactive or unknown GL reads as
        // an empty type and needs none.
        if(BusinessProfileService.UsesProjectCosting && !string.IsNullOrWhiteSpace(request.Job))foreach(var x in request.Lines){using(var qa=c.CreateCommand()){qa.Transaction=tx;qa.CommandText="SELECT Type FROM Accounts WHERE Number=$g AND Active=1";qa.Parameters.AddWithValue("$g",x.GL);string t=qa.ExecuteScalar()?.ToString()??"";needsCost=t=="COGS"||t=="Expense"||t=="Other Expense";}if(needsCost&&string.IsNullOrWhiteSpace(x.CostLineId))throw new InvalidOperationException("Each job-cost or expense line on a construction/landscaping bill needs an SOV / Cost Category.");}
        foreach(var x in request.Lines)
        {
            // A per-line job, when set, is checked against Jobs on its own, separately from the
            // header job.
            if(!string.IsNullOrWhiteSpace(x.Job)){using(var qj=c.CreateCommand()){qj.Transaction=tx;qj.CommandText="SELECT COUNT(*) FROM Jobs WHERE JobNo=$j";qj.Parameters.AddWithValue("$j",x.Job.Trim());if(Convert.ToInt32(qj.ExecuteScalar()??0)!=1)throw new InvalidOperationException($"Bill line {x.LineNo}: the allocated Job # does not exist.");}}
            // A line asset must exist with Status Active, where a null Status counts as Active.
            if(!string.IsNullOrWhiteSpace(x.AssetId)){using var qa=c.CreateCommand();qa.Transaction=tx;qa.CommandText="SELECT COUNT(*) FROM Assets WHERE Id=$id AND COALESCE(Status,'Active')='Active'";qa.Parameters.AddWithValue("$id",x.AssetId.Trim());if(Convert.ToInt32(qa.ExecuteScalar()??0)!=1)throw new InvalidOperationException($"Bill line {x.LineNo}: the selected Asset is no longer active.");}
            // A line on an inventory-linked GL must choose Receive or Adjustment, and Receive
            // lines get the full receipt checks; a line on any other GL must leave InventoryMode
            // blank.
            if(IsInventoryLinkedGl(c,tx,x.GL)){if(x.InventoryMode!="Receive"&&x.InventoryMode!="Adjustment")throw new InvalidOperationException($"Bill line {x.LineNo} uses an inventory asset account. Choose Receive Inventory or Asset Adjustment Only.");if(x.InventoryMode=="Receive")ValidateInventoryReceiptLine(c,tx,x);}
            else if(!string.IsNullOrWhiteSpace(x.InventoryMode))throw new InvalidOperationException($"Bill line {x.LineNo} has inventory receipt details but its GL is not an active inventory asset account.");
        }
        // Another live bill from this vendor with the same number blocks the save; Voided and
        // Corrected bills are ignored, and a new bill passes an empty Id so no row is excluded.
        using var d=c.CreateCommand();d.Transaction=tx;d.CommandText="SELECT COUNT(*) FROM VendorBills WHERE Vendor=$v AND BillNo=$b AND Id<>$id AND COALESCE(Status,'') NOT IN ('Voided','Corrected')";d.Parameters.AddWithValue("$v",vendor);d.Parameters.AddWithValue("$b",billNo);d.Parameters.AddWithValue("$id",request.Id??"");if(Convert.ToInt32(d.ExecuteScalar()??0)>0)throw new InvalidOperationException("This vendor already has a bill with the same Bill # / Ref. Check for a duplicate before continuing.");
        if(string.IsNullOrWhiteSpace(request.Id))return;
        // ExecuteScalar returns null when no row matches, meaning the bill no longer exists; a
        // non-blank PostedEntryId means it is posted and locked. This check also stops
        // PostVendorBill from posting an already posted bill a second time.
        using var e=c.CreateCommand();e.Transaction=tx;e.CommandText="SELECT COALESCE(PostedEntryId,'') FROM VendorBills WHERE Id=$id";e.Parameters.AddWithValue("$id",request.Id);var posted=e.ExecuteScalar();if(posted==null)throw new InvalidOperationException("The vendor bill no longer exists.");if(!string.IsNullOrWhiteSpace(posted.ToString()))throw new InvalidOperationException("A posted vendor bill is locked from direct editing.");
    }

    private static string SaveVendorBillCore(SqliteConnection c, SqliteTransaction tx, VendorBillMutationRequest request, string status)
    {
        // SaveVendorBillCore upserts the bill header and rewrites all of its lines. A null or blank
        // Id gets a new GUID.
        var id=string.IsNullOrWhiteSpace(request.Id)?Guid.NewGuid().ToString():request.Id!; var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Header totals come from each line amount rounded to minor units and then summed, the
        // same rounding used for each stored line amount below.
        long totalMinor=request.Lines.Sum(x=>MoneyMath.ToMinor(x.Amount));double total=Convert.ToDouble(MoneyMath.FromMinor(totalMinor));
        // On conflict the upsert keeps CreatedAt and replaces the other header columns, including
        // Status, so posting a saved draft changes its status to Open in place.
        using(var b=c.CreateCommand()){b.Transaction=tx;b.CommandText=@"INSERT INTO VendorBills(Id,BillNo,Date,DueDate,Vendor,Job,Amount,AmountMinor,Status,Terms,Notes,CreatedAt,UpdatedAt)
VALUES($id,$b,$d,$due,$v,$j,$a,$am,$s,$t,$n,$created,$updated)
ON CONFLICT(Id) DO UPDATE SET BillNo=excluded.BillNo,Date=excluded.Date,DueDate=excluded.DueDate,Vendor=excluded.Vendor,Job=excluded.Job,
Amount=excluded.Amount,AmountMinor=excluded.AmountMinor,Status=excluded.Status,Terms=excluded.Terms,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt";
            b.Parameters.AddWithValue("$id",id);b.Parameters.AddWithValue("$b",request.BillNo.Trim());b.Parameters.AddWithValue("$d",request.Date.ToString("yyyy-MM-dd"));b.Parameters.AddWithValue("$due",request.DueDate.ToString("yyyy-MM-dd"));b.Parameters.AddWithValue("$v",request.Vendor.Trim());b.Parameters.AddWithValue("$j",request.Job.Trim());b.Parameters.AddWithValue("$a",total);b.Parameters.AddWithValue("$am",totalMinor);b.Parameters.AddWithValue("$s",status);b.Parameters.AddWithValue("$t",request.Terms.Trim());b.Parameters.AddWithValue("$n",request.Notes.Trim());b.Parameters.AddWithValue("$created",now);b.Parameters.AddWithValue("$updated",now);if(b.ExecuteNonQuery()!=1)throw new InvalidOperationException("The vendor bill was not saved exactly once.");
}
 // All existing lines are removed and the request lines are inserted afresh, so the stored lines
 // match the latest request; line numbers are taken from the request as given.
 using(var delete=c.CreateCommand()){delete.Transaction=tx;delete.CommandText="DELETE FROM VendorBillLines WHERE BillId=$id";delete.Parameters.AddWithValue("$id",id);delete.ExecuteNonQuery();}
        // Missing job, asset, expected-cost id, mode and item values are stored as empty strings;
        // the inventory unit cost is stored only in minor units.
        foreach(var x in request.Lines){using var l=c.CreateCommand();l.Transaction=tx;l.CommandText="INSERT INTO VendorBillLines(BillId,LineNo,Description,GL,Amount,AmountMinor,CostLineId,Job,AssetId,ExpectedCostId,InventoryMode,InventoryItemCode,InventoryQty,InventoryUnitCostMinor) VALUES($id,$ln,$d,$gl,$a,$am,$cost,$job,$asset,$expected,$mode,$item,$qty,$unit)";l.Parameters.AddWithValue("$id",id);l.Parameters.AddWithValue("$ln",x.LineNo);l.Parameters.AddWithValue("$d",x.Description);l.Parameters.AddWithValue("$gl",x.GL);long minor=MoneyMath.ToMinor(x.Amount);l.Parameters.AddWithValue("$a",Convert.ToDouble(MoneyMath.FromMinor(minor)));l.Parameters.AddWithValue("$am",minor);l.Parameters.AddWithValue("$cost",x.CostLineId);l.Parameters.AddWithValue("$job",x.Job?.Trim()??"");l.Parameters.AddWithValue("$asset",x.AssetId?.Trim()??"");l.Parameters.AddWithValue("$expected",x.ExpectedCostId?.Trim()??"");l.Parameters.AddWithValue("$mode",x.InventoryMode??"");l.Parameters.AddWithValue("$item",x.InventoryItemCode??"");l.Parameters.AddWithValue("$qty",x.InventoryQty);l.Parameters.AddWithValue("$unit",MoneyMath.ToMinor(x.InventoryUnitCost));l.ExecuteNonQuery();}
        // Saving a bill numbered like B-17 moves the stored next bill number to 18 unless a value
        // at least that large is already stored.
        AdvanceVendorBillSequence(c,tx,request.BillNo.Trim());return id;
    }

    /// <summary>
    /// True when any active, inventory-tracked item uses this GL as its inventory account; items
    /// with no InventoryGL are treated as using 1220.
    /// </summary>
    private static bool IsInventoryLinkedGl(SqliteConnection c,SqliteTransaction tx,string gl)
    {using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT COUNT(*) FROM ServiceItems WHERE Active=1 AND COALESCE(TrackInventory,0)=1 AND COALESCE(InventoryGL,'1220')=$gl";q.Parameters.AddWithValue("$gl",gl.Trim());return Convert.ToInt32(q.ExecuteScalar()??0)>0;}

    /// <summary>
    /// Checks one Receive line: an item is chosen, quantity and unit cost are positive, exactly one
    /// tracked item matches on the line's GL, and the amount equals quantity times unit cost.
    /// </summary>
    private static void ValidateInventoryReceiptLine(SqliteConnection c,SqliteTransaction tx,VendorBillLineRow line)
    {
        if(string.IsNullOrWhiteSpace(line.InventoryItemCode))throw new InvalidOperationException($"Bill line {line.LineNo}: select the inventory item being received.");
        if(line.InventoryQty<=0)throw new InvalidOperationException($"Bill line {line.LineNo}: inventory quantity received must be greater than zero.");
        if(line.InventoryUnitCost<=0)throw new InvalidOperationException($"Bill line {line.LineNo}: inventory unit cost must be greater than zero.");
        // The item code matches without case, and the item must use the same inventory GL as the
        // line.
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT COUNT(*) FROM ServiceItems WHERE Active=1 AND COALESCE(TrackInventory,0)=1 AND Code=$code COLLATE NOCASE AND COALESCE(InventoryGL,'1220')=$gl";q.Parameters.AddWithValue("$code",line.InventoryItemCode.Trim());q.Parameters.AddWithValue("$gl",line.GL.Trim());if(Convert.ToInt32(q.ExecuteScalar()??0)!=1)throw new InvalidOperationException($"Bill line {line.LineNo}: the selected inventory item is not active or does not use GL {line.GL}.");
        // Both sides are compared after rounding to minor units; for example, 12 at 2.50 gives
        // 30.00, so the line amount must also round to 30.00.
        if(MoneyMath.ToMinor(line.InventoryQty*line.InventoryUnitCost)!=MoneyMath.ToMinor(line.Amount))throw new InvalidOperationException($"Bill line {line.LineNo}: inventory amount must equal Quantity × Unit Cost.");
    }

    /// <summary>Commits separately inventoried receipts after the bill journal is double-entry
    /// balanced: Debit inventory asset, Credit AP. Average cost keeps existing COGS behavior.</summary>
    private static void ApplyInventoryReceipts(SqliteConnection c,SqliteTransaction tx,string billId,string billNo,string vendor,DateTime billDate,string journalEntryId,IReadOnlyList<VendorBillLineRow> lines)
    {
        // Each Receive line is validated again here, then its item row is read, updated and
        // recorded; a failure on any line throws and leaves the whole posting uncommitted.
        foreach(var line in lines.Where(x=>x.InventoryMode=="Receive"))
        {
            ValidateInventoryReceiptLine(c,tx,line);
            using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT Id,COALESCE(QtyOnHand,0),COALESCE(CostMinor,0) FROM ServiceItems WHERE Code=$code COLLATE NOCASE AND Active=1 AND COALESCE(TrackInventory,0)=1 AND COALESCE(InventoryGL,'1220')=$gl";q.Parameters.AddWithValue("$code",line.InventoryItemCode.Trim());q.Parameters.AddWithValue("$gl",line.GL.Trim());using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Inventory item "+line.InventoryItemCode+" is no longer available for receipt.");
            // The reader is closed before the update runs on the same connection.
            string itemId=r.GetString(0);double onHand=r.GetDouble(1);long oldUnit=r.GetInt64(2);r.Close();
            // The new unit cost is a weighted average in minor units. With 10 on hand at 200 and a
            // 5-unit receipt of 1500, the old value is 2000, the new quantity is 15, and 3500 / 15
            // = 233.33 rounds to 233. A new quantity of zero or less sets it to 0.
            long receiptMinor=MoneyMath.ToMinor(line.Amount);double newQty=onHand+line.InventoryQty;long oldValue=(long)Math.Round(onHand*oldUnit,MidpointRounding.AwayFromZero);long newUnit=newQty<=0?0:(long)Math.Round((oldValue+receiptMinor)/newQty,MidpointRounding.AwayFromZero);
            // The update only applies while QtyOnHand still equals the value just read; otherwise
            // it throws. The new unit cost is written to Cost after conversion from minor units.
            using(var upd=c.CreateCommand()){upd.Transaction=tx;upd.CommandText="UPDATE ServiceItems SET QtyOnHand=$qty,Cost=$cost WHERE Id=$id AND COALESCE(QtyOnHand,0)=$old";upd.Parameters.AddWithValue("$qty",newQty);upd.Parameters.AddWithValue("$cost",Convert.ToDouble(MoneyMath.FromMinor(newUnit)));upd.Parameters.AddWithValue("$id",itemId);upd.Parameters.AddWithValue("$old",onHand);if(upd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Inventory item "+line.InventoryItemCode+" changed while this receipt was posting. Nothing was committed.");}
            // Each receipt leaves an adjustment row tied to the bill's journal entry, timestamped
            // to the millisecond.
            using(var adj=c.CreateCommand()){adj.Transaction=tx;adj.CommandText="INSERT INTO InventoryAdjustments(Id,Date,ItemCode,QtyChange,UnitCost,Reason,JournalEntryId,CreatedAt) VALUES($id,$date,$item,$qty,$cost,$reason,$je,$created)";adj.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());adj.Parameters.AddWithValue("$date",billDate.ToString("yyyy-MM-dd"));adj.Parameters.AddWithValue("$item",line.InventoryItemCode.Trim());adj.Parameters.AddWithValue("$qty",line.InventoryQty);adj.Parameters.AddWithValue("$cost",line.InventoryUnitCost);adj.Parameters.AddWithValue("$reason","Vendor Bill "+billNo+" inventory receipt");adj.Parameters.AddWithValue("$je",journalEntryId);adj.Parameters.AddWithValue("$created",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));adj.ExecuteNonQuery();}
            // The restaurant purchasing record gets the quantity, the unit and total cost in minor
            // units, and the average unit cost before and after the receipt.
            RestaurantPurchasingService.RecordPostedReceipt(c,tx,vendor,billId,billNo,line.LineNo,billDate,line.InventoryItemCode.Trim(),line.InventoryQty,MoneyMath.ToMinor(line.InventoryUnitCost),receiptMinor,oldUnit,newUnit);
        }
    }

    /// <summary>
    /// Only numbers made of B- and an integer count, so B-0017 gives 18; anything else leaves the
    /// setting alone. The CASE keeps the stored value when it is already at least as large, so a
    /// numeric sequence never moves backwards.
    /// </summary>
    private static void AdvanceVendorBillSequence(SqliteConnection c,SqliteTransaction tx,string used)
    {if(!used.StartsWith("B-",StringComparison.OrdinalIgnoreCase)||!int.TryParse(used[2..],out int n))return;using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO Settings(Key,Value) VALUES('NextVendorBillNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=CASE WHEN CAST(Value AS INTEGER)<CAST(excluded.Value AS INTEGER) THEN excluded.Value ELSE Value END";cmd.Parameters.AddWithValue("$v",(n+1).ToString(CultureInfo.InvariantCulture));cmd.ExecuteNonQuery();}

    /// <summary>
    /// Follows the bill-sequence rule for VP- numbers: VP-9 stores 10 unless a value at least that
    /// large is already stored.
    /// </summary>
    private static void AdvanceVendorPaymentSequence(SqliteConnection c,SqliteTransaction tx,string no)
    {if(!no.StartsWith("VP-",StringComparison.OrdinalIgnoreCase)||!int.TryParse(no[3..],out int n))return;using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO Settings(Key,Value) VALUES('NextVendorPaymentNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=CASE WHEN CAST(Value AS INTEGER)<CAST(excluded.Value AS INTEGER) THEN excluded.Value ELSE Value END";cmd.Parameters.AddWithValue("$v",(n+1).ToString(CultureInfo.InvariantCulture));cmd.ExecuteNonQuery();}

    /// <summary>
    /// Returns the job's customer, or an empty string for a blank job or a job that is not found.
    /// </summary>
    private static string GetJobCustomer(SqliteConnection c,SqliteTransaction tx,string job)
    {if(string.IsNullOrWhiteSpace(job))return "";using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(Customer,'') FROM Jobs WHERE JobNo=$j";cmd.Parameters.AddWithValue("$j",job);return cmd.ExecuteScalar()?.ToString()??"";}

    /// <summary>
    /// Writes one journal line; callers pass the amount in one column and 0 in the other.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c,SqliteTransaction tx,string entryId,int lineNo,string gl,double debit,double credit)
    {using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";cmd.Parameters.AddWithValue("$e",entryId);cmd.Parameters.AddWithValue("$n",lineNo);cmd.Parameters.AddWithValue("$g",gl);cmd.Parameters.AddWithValue("$d",debit);cmd.Parameters.AddWithValue("$c",credit);cmd.ExecuteNonQuery();}
}
