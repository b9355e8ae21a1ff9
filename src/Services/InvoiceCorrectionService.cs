/*
 * Voids a posted invoice and undoes its ledger, payment and inventory effects as one SQLite
 * transaction. Load reads the invoice and each payment applied to it into an InvoiceCorrectionInfo
 * snapshot. VoidInvoice checks that snapshot, then opens its own connection and transaction. It
 * either moves each applied amount to customer credit or reverses each payment's journal entry,
 * then reverses the invoice's posted entry, marks the invoice void, restores tracked stock and
 * writes an audit record. The journal helpers write on the caller's connection and transaction, so
 * nothing persists unless the final Commit runs.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class InvoiceCorrectionService
{
    /// <summary>
    /// Matches only rows whose DocumentType is null, empty or 'Invoice', because NULLIF turns ''
    /// into null and COALESCE then supplies 'Invoice'. Any other document type reads as not found.
    /// Amounts come back as dollars, so AmountMinor 12345 becomes 123.45.
    /// </summary>
    public static InvoiceCorrectionInfo Load(string invoiceId)
    {
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT InvoiceNo,Date,Customer,AmountMinor/100.0,COALESCE(Status,''),COALESCE(PostedEntryId,'')\n" +
                          "FROM Invoices WHERE Id=$id AND COALESCE(NULLIF(DocumentType,''),'Invoice')='Invoice'";
        cmd.Parameters.AddWithValue("$id", invoiceId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The selected invoice could not be found.");
        var invoiceNo = r.GetString(0);
        // A date that fails to parse leaves invoiceDate at default, and the return below swaps
        // that for today's date.
        DateTime.TryParse(r.GetString(1), out var invoiceDate);
        var customer = r.GetString(2);
        var amount = r.GetDouble(3);
        var status = r.GetString(4);
        var entryId = r.GetString(5);
        // Releases the invoice reader before the payments query runs on the same connection.
        r.Close();
        // An empty PostedEntryId means there is no ledger entry to reverse, so unposted invoices
        // stop here.
        if (string.IsNullOrWhiteSpace(entryId)) throw new InvalidOperationException("Only posted invoices can be voided/reversed.");
        var payments = new List<AppliedPaymentInfo>();
        using (var pc = c.CreateCommand())
        {
            // The subquery counts that payment's applications to every invoice, not just this one,
            // and fills TotalApplicationCount. A null payment status counts as 'Posted'. Rows are
            // ordered by payment date, then CreatedAt.
            pc.CommandText = "SELECT p.Id,p.ReceiptNo,p.Date,pa.AmountMinor/100.0,COALESCE(p.JournalEntryId,''),\n" +
                             "(SELECT COUNT(*) FROM PaymentApplications x WHERE x.PaymentId=p.Id),COALESCE(p.Status,'Posted')\n" +
                             "FROM PaymentApplications pa JOIN CustomerPayments p ON p.Id=pa.PaymentId\n" +
                             "WHERE pa.InvoiceId=$id ORDER BY date(p.Date),p.CreatedAt";
            pc.Parameters.AddWithValue("$id", invoiceId);
            using var pr = pc.ExecuteReader();
            while (pr.Read())
            {
                DateTime.TryParse(pr.GetString(2), out var d);
                payments.Add(new AppliedPaymentInfo
                {
                    PaymentId = pr.GetString(0), ReceiptNo = pr.GetString(1), Date = d == default ? DateTime.Today : d,
                    AmountApplied = pr.GetDouble(3), JournalEntryId = pr.GetString(4), TotalApplicationCount = pr.GetInt32(5),
                    IsReversed = string.Equals(pr.GetString(6), "Reversed", StringComparison.OrdinalIgnoreCase)
                });
            }
            // The fallback to today matters downstream, because InvoiceDate is the date
            // VoidInvoice checks against the accounting period and the date it posts the void
            // entry on.
            return new InvoiceCorrectionInfo
            {
                InvoiceId = invoiceId, InvoiceNo = invoiceNo, Customer = customer, InvoiceDate = invoiceDate == default ? DateTime.Today : invoiceDate,
                Amount = amount, Status = status, PostedEntryId = entryId, Payments = payments
            };
        }
    }

    public static void VoidInvoice(string invoiceId, InvoicePaymentDisposition disposition, string reason)
    {
        PermissionService.Demand(PermissionService.Code("AR","VoidReverse"),"void or reverse a posted invoice");
        if (LicenseService.IsReadOnly) throw new InvalidOperationException(LicenseService.ReadOnlyMessage);
        // A null reason becomes empty, and the trimmed text must keep at least 3 characters, so "
        // ok " is rejected with length 2.
        reason=(reason??"").Trim();
        if(reason.Length<3)throw new InvalidOperationException("Enter a short reason for the void/reversal.");
        // The snapshot is read on a separate connection before the transaction starts, and every
        // check below runs before any write.
        var info = Load(invoiceId);
        if (string.Equals(info.Status, "Void", StringComparison.OrdinalIgnoreCase) || string.Equals(info.Status, "Reversed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Invoice " + info.InvoiceNo + " has already been voided/reversed.");
        // Stops the void if a payment is marked reversed but still applied here, or has no linked
        // entry, or its entry appears in ReconciliationItems. A null count from Scalar is treated
        // as 0.
        foreach (var p in info.Payments)
        {
            if (p.IsReversed) throw new InvalidOperationException("Payment " + p.ReceiptNo + " is already reversed but still has an application to this invoice. Review the receipt history before continuing.");
            if (string.IsNullOrWhiteSpace(p.JournalEntryId)) throw new InvalidOperationException("Payment " + p.ReceiptNo + " does not have a linked General Ledger entry and cannot be corrected automatically.");
            if (Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM ReconciliationItems WHERE EntryId=$id", ("$id", p.JournalEntryId)) ?? 0) > 0)
                throw new InvalidOperationException("Payment " + p.ReceiptNo + " has been reconciled. Undo/reopen the applicable reconciliation before voiding this paid invoice.");
        }
        // Only the reverse-payment path is gated by CanReverseAllPayments. Keeping the amount as
        // credit is allowed for any payment set that passed the loop above.
        if (disposition == InvoicePaymentDisposition.ReversePayments && !info.CanReverseAllPayments)
            throw new InvalidOperationException("One or more receipts are also applied to another invoice. Reverse Payment is not available because it would disturb other invoices. Keep this invoice's applied amount as Customer Credit instead.");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // The invoice date and every payment date must be in an open period. A failure throws, and
        // the undisposed transaction is rolled back with nothing written.
        AccountingPeriodService.EnsureOpen(c, tx, info.InvoiceDate, "voiding/reversing this invoice");
        foreach (var p in info.Payments) AccountingPeriodService.EnsureOpen(c, tx, p.Date, "changing payment " + p.ReceiptNo);
        // One timestamp is shared by every journal, payment and invoice row this void writes.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        if (disposition == InvoicePaymentDisposition.KeepAsCustomerCredit)
        {
            // For each payment, posts a balanced two-line entry of the applied amount on the
            // payment's date, with reference ReceiptNo-UNAPPLY, an empty ReversalOfEntryId and the
            // customer as payee. It then removes only this invoice's application row.
            foreach (var p in info.Payments)
            {
                var id = Guid.NewGuid().ToString();
                InsertJournalHeader(c, tx, id, p.Date, p.ReceiptNo + "-UNAPPLY", info.Customer, "Unapply " + p.AmountApplied.ToString("C2") + " from invoice " + info.InvoiceNo + "; retain as customer credit. " + reason, "Payment Unapply", p.PaymentId, now, "", info.Customer);
                InsertJournalLine(c, tx, id, 1, "1100", p.AmountApplied, 0);
                InsertJournalLine(c, tx, id, 2, "2510", 0, p.AmountApplied);
                using (var del = c.CreateCommand()) { del.Transaction=tx; del.CommandText="DELETE FROM PaymentApplications WHERE PaymentId=$p AND InvoiceId=$i"; del.Parameters.AddWithValue("$p",p.PaymentId); del.Parameters.AddWithValue("$i",info.InvoiceId); del.ExecuteNonQuery(); }
                // SQL SET expressions read the row's old values, so Applied and CustomerCredit are
                // computed from the same pre-update minors. For example, applying 250.00 gives am
                // 25000: AppliedMinor goes from 40000 to 15000 (Applied 150.00), and credit rises
                // by 25000. MAX(0, …) keeps the applied amount from going negative.
                using var up=c.CreateCommand(); up.Transaction=tx; long am=MoneyMath.ToMinor(p.AmountApplied); up.CommandText="UPDATE CustomerPayments\nSET AppliedMinor=MAX(0,AppliedMinor-$am),\n    CustomerCreditMinor=CustomerCreditMinor+$am,\n    Applied=MAX(0,AppliedMinor-$am)/100.0,\n    CustomerCredit=(CustomerCreditMinor+$am)/100.0\nWHERE Id=$p"; up.Parameters.AddWithValue("$am",am); up.Parameters.AddWithValue("$p",p.PaymentId); up.ExecuteNonQuery();
            }
        }
        else
        {
            // Reverses each payment's own journal entry, which throws if that entry was already
            // reversed. It then deletes every application of the payment, to any invoice, which is
            // why the CanReverseAllPayments check gates this branch.
            foreach (var p in info.Payments)
            {
                var rev = ReverseJournalEntry(c, tx, p.JournalEntryId, p.Date, p.ReceiptNo + "-REV", "Customer Payment Reversal", p.PaymentId, reason, now);
                using (var del=c.CreateCommand()){del.Transaction=tx;del.CommandText="DELETE FROM PaymentApplications WHERE PaymentId=$p";del.Parameters.AddWithValue("$p",p.PaymentId);del.ExecuteNonQuery();}
                using var up = c.CreateCommand(); up.Transaction=tx; up.CommandText="UPDATE CustomerPayments SET Status='Reversed',ReversalEntryId=$rev,ReversedAt=$at,ReversalReason=$reason WHERE Id=$id"; up.Parameters.AddWithValue("$rev",rev); up.Parameters.AddWithValue("$at",now); up.Parameters.AddWithValue("$reason",reason); up.Parameters.AddWithValue("$id",p.PaymentId); up.ExecuteNonQuery();
            }
        }

        // Totals the quantity per item code, matched case-insensitively, for lines whose item
        // tracks inventory and has a non-empty code. A null sum becomes 0.
        var restoredItems = new List<(string Code, double Qty)>();
        using (var items=c.CreateCommand())
        {
            items.Transaction=tx;
            items.CommandText="SELECT il.ItemCode,SUM(il.Qty)\nFROM InvoiceLines il\nJOIN ServiceItems si ON si.Code=il.ItemCode COLLATE NOCASE\nWHERE il.InvoiceId=$id AND COALESCE(si.TrackInventory,0)=1 AND COALESCE(il.ItemCode,'')<>''\nGROUP BY il.ItemCode";
            items.Parameters.AddWithValue("$id",info.InvoiceId);
            using var r=items.ExecuteReader();
            while(r.Read()) restoredItems.Add((r.GetString(0),r.IsDBNull(1)?0:r.GetDouble(1)));
        }
        // The invoice's posted entry is reversed on the invoice date with reference
        // InvoiceNo-VOID, and its id is stored as VoidEntryId.
        var invoiceRevId = ReverseJournalEntry(c, tx, info.PostedEntryId, info.InvoiceDate, info.InvoiceNo + "-VOID", "Invoice Void", info.InvoiceId, reason, now);
        // The disposition is stored as a text label, the same one written to the audit detail.
        using (var up=c.CreateCommand()){up.Transaction=tx;up.CommandText="UPDATE Invoices SET Status='Void',VoidEntryId=$rev,VoidedAt=$at,VoidReason=$reason,VoidPaymentDisposition=$disp,UpdatedAt=$at WHERE Id=$id";up.Parameters.AddWithValue("$rev",invoiceRevId);up.Parameters.AddWithValue("$at",now);up.Parameters.AddWithValue("$reason",reason);up.Parameters.AddWithValue("$disp",disposition==InvoicePaymentDisposition.KeepAsCustomerCredit?"Customer Credit":"Reverse Payment");up.Parameters.AddWithValue("$id",info.InvoiceId);up.ExecuteNonQuery();}
        TruckingCarrierService.ReleaseInvoiceLifecycleOnVoid(c,tx,info.InvoiceId);
        // Only positive net quantities go back to stock. Lines of 3 and -3 for one item sum to 0
        // and are skipped.
        foreach(var item in restoredItems.Where(x=>x.Qty>0.000001))
        {
            using var stock=c.CreateCommand(); stock.Transaction=tx; stock.CommandText="UPDATE ServiceItems SET QtyOnHand=COALESCE(QtyOnHand,0)+$qty WHERE Code=$code COLLATE NOCASE AND COALESCE(TrackInventory,0)=1"; stock.Parameters.AddWithValue("$qty",item.Qty); stock.Parameters.AddWithValue("$code",item.Code); stock.ExecuteNonQuery();
        }
        // This total across all items is used only in the audit text.
        var restoredTotal = restoredItems.Where(x=>x.Qty>0.000001).Sum(x=>x.Qty);
        AuditService.Log(c, tx, "VOID / REVERSE", "Invoice", info.InvoiceNo, info.Customer + "; Amount " + info.Amount.ToString("C2") + "; Applied " + info.AppliedAmount.ToString("C2") + "; Payment handling: " + (disposition==InvoicePaymentDisposition.KeepAsCustomerCredit?"Customer Credit":"Reverse Payment") + "; Inventory qty restored " + restoredTotal.ToString("N2") + "; Reason: " + reason + "; Invoice reversal " + invoiceRevId);
        // Every write above becomes visible only here. Any earlier exception leaves the
        // transaction uncommitted, and disposing it discards them.
        tx.Commit();
    }

    /// <summary>
    /// Copies the original entry's payee, customer and job into a new Posted entry that points back
    /// through ReversalOfEntryId, prefixing the memo with "Reversal of". It copies each line with
    /// debit and credit swapped, so a line of debit 100 and credit 0 becomes debit 0 and credit
    /// 100. It then marks the original Reversed, linked to the new id, and returns that id. A
    /// missing or already-reversed original throws before anything is inserted.
    /// </summary>
    private static string ReverseJournalEntry(SqliteConnection c, SqliteTransaction tx, string originalId, DateTime date, string reference, string source, string sourceId, string reason, string now)
    {
        string payee="",customer="",job="",memo="",existingReversal="",status="";
        using (var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(Payee,''),COALESCE(Customer,''),COALESCE(Job,''),COALESCE(Memo,''),COALESCE(ReversalEntryId,''),COALESCE(Status,'Posted') FROM JournalEntries WHERE Id=$id";cmd.Parameters.AddWithValue("$id",originalId);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The linked General Ledger entry could not be found.");payee=r.GetString(0);customer=r.GetString(1);job=r.GetString(2);memo=r.GetString(3);existingReversal=r.GetString(4);status=r.GetString(5);}
        if(!string.IsNullOrWhiteSpace(existingReversal)||string.Equals(status,"Reversed",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The linked General Ledger entry has already been reversed.");
        var id=Guid.NewGuid().ToString();
        InsertJournalHeader(c,tx,id,date,reference,payee,"Reversal of "+memo+". "+reason,source,sourceId,now,originalId,customer,job);
        using (var cmd=c.CreateCommand()){cmd.Transaction=tx;
            // When minor-unit columns exist, the swap is done on the exact minors and the dollar
            // columns are derived by dividing by 100.0. Otherwise the expression from
            // CreditDollars fills Debit and the one from DebitDollars fills Credit.
            if(JournalLineMoneyCompatibility.HasExactMinorUnits(c,tx))
                cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor)\nSELECT $new,LineNo,GL,CreditMinor/100.0,DebitMinor/100.0,CreditMinor,DebitMinor FROM JournalLines WHERE EntryId=$old ORDER BY LineNo";
            else
            {
                string rev=JournalLineMoneyCompatibility.CreditDollars(false), dev=JournalLineMoneyCompatibility.DebitDollars(false);
                cmd.CommandText=$"INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) SELECT $new,LineNo,GL,{rev},{dev} FROM JournalLines WHERE EntryId=$old ORDER BY LineNo";
            }
            // Zero copied lines throws, so an entry with no lines is never reversed.
            cmd.Parameters.AddWithValue("$new",id);cmd.Parameters.AddWithValue("$old",originalId);if(cmd.ExecuteNonQuery()==0)throw new InvalidOperationException("The linked General Ledger entry has no journal lines to reverse.");
        }
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE JournalEntries SET Status='Reversed',ReversalEntryId=$rev,UpdatedAt=$u WHERE Id=$id";cmd.Parameters.AddWithValue("$rev",id);cmd.Parameters.AddWithValue("$u",now);cmd.Parameters.AddWithValue("$id",originalId);cmd.ExecuteNonQuery();}
        return id;
    }

    /// <summary>
    /// Each header is inserted as Posted, with CreatedAt, PostedAt and UpdatedAt all set to the
    /// caller's timestamp, an empty ReversalEntryId and only the yyyy-MM-dd part of the date.
    /// </summary>
    private static void InsertJournalHeader(SqliteConnection c, SqliteTransaction tx, string id, DateTime date, string reference, string payee, string memo, string source, string sourceId, string now, string reversalOf, string customer="", string job="")
    {
        using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)\nVALUES($id,$date,$ref,$payee,$memo,$customer,$job,$source,$sourceId,$created,'Posted',$posted,$updated,$reversalOf,'')";
        cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$ref",reference); cmd.Parameters.AddWithValue("$payee",payee); cmd.Parameters.AddWithValue("$memo",memo); cmd.Parameters.AddWithValue("$customer",customer); cmd.Parameters.AddWithValue("$job",job); cmd.Parameters.AddWithValue("$source",source); cmd.Parameters.AddWithValue("$sourceId",sourceId); cmd.Parameters.AddWithValue("$created",now); cmd.Parameters.AddWithValue("$posted",now); cmd.Parameters.AddWithValue("$updated",now); cmd.Parameters.AddWithValue("$reversalOf",reversalOf);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Writes only the dollar Debit and Credit columns. The UNAPPLY entries get no minor-unit
    /// values from here.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c, SqliteTransaction tx, string entryId, int lineNo, string gl, double debit, double credit)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)"; cmd.Parameters.AddWithValue("$e",entryId); cmd.Parameters.AddWithValue("$n",lineNo); cmd.Parameters.AddWithValue("$g",gl); cmd.Parameters.AddWithValue("$d",debit); cmd.Parameters.AddWithValue("$c",credit); cmd.ExecuteNonQuery(); }
}
