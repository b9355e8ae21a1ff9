/*
 * Corrects posted vendor bills and reverses vendor payments without editing the original rows.
 * VoidBill and CorrectBill read the bill and check its payments, accounting periods and
 * reconciliation. They then reverse its journal entry and back out its inventory receipts, and
 * CorrectBill also inserts a replacement bill with a new journal entry and new receipts.
 * ReversePayment reverses a payment's journal entry, marks the payment Reversed and recomputes
 * every bill it was applied to through RefreshBillStatus. All work in one operation shares a
 * single connection and transaction and commits only at the end. A guarded final UPDATE that
 * matches no row throws, so the transaction is disposed without commit.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Correction-only vendor-bill and vendor-payment operations.
///
/// Nothing is edited in place: each correction leaves the original document visible, posts an
/// explicit reversal or replacement, records the reason and user, and recomputes bill
/// paid-to-date status. Database-enforced once-only behavior prevents a second
/// correction of the same record.
/// </summary>
public static class VendorApCorrectionService
{
    /// <summary>
    /// Snapshot of a bill that passed ReadPostedBill's checks; Amount comes from AmountMinor/100.0
    /// when that column is in use, and Date has its time part removed.
    /// </summary>
    private sealed record PostedBill(string BillNo, DateTime Date, string Vendor, double Amount,
        string Status, string JournalEntryId);

    /// <summary>
    /// Snapshot of a payment that passed ReadPostedPayment's checks; JournalEntryId is always
    /// non-blank here and is the entry that gets reversed.
    /// </summary>
    private sealed record PostedPayment(string PaymentNo, DateTime Date, string Vendor, double Amount,
        string JournalEntryId);

    /// <summary>Reverses a posted, unpaid historical vendor bill and restores its received inventory.</summary>
    public static VendorBillCorrectionResult VoidBill(string originalBillId, string reason)
    {
        // Permission and license checks run before any connection is opened, so a refused caller
        // touches no data.
        PermissionService.Demand(PermissionService.Code("AP", "VoidReverse"), "void a posted vendor bill");
        LicenseService.EnsureWriteAllowed("voiding a posted vendor bill");
        // The trimmed reason replaces the argument, so the stored and audited text has no
        // surrounding whitespace.
        reason = RequireReason(reason, "vendor bill void");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // Throws unless the bill exists, has a parseable date, is posted and is not already voided
        // or corrected.
        var original = ReadPostedBill(c, tx, originalBillId);
        // A bill with posted payments still applied cannot be voided; those payments must be
        // reversed first with ReversePayment.
        EnsureNoActivePayments(c, tx, originalBillId);
        // The period check uses the original bill date because the reversal entry is posted on
        // that date.
        AccountingPeriodService.EnsureOpen(c, tx, original.Date, "voiding the original vendor bill");
        EnsureNotReconciled(c, tx, original.JournalEntryId, "vendor bill");

        // The reversal must exist before the inventory step and the history marks, because both
        // record its ReversalEntryId.
        var reversal = JournalCorrectionService.ReversePostedEntry(c, tx,
            original.JournalEntryId, original.Date, "Vendor Bill", "Vendor Bill Correction", originalBillId,
            "VENDOR BILL VOID REVERSAL");
        // Takes the received quantity and value off each inventory item; throws if stock has since
        // been consumed below the received quantity.
        ReverseInventoryReceipts(c, tx, originalBillId, original.BillNo, original.Date, reversal.ReversalEntryId);
        RestaurantPurchasingService.MarkBillReceiptHistory(c, tx, originalBillId, "Voided", reversal.ReversalEntryId);
        // The last write acts as the once-only guard: its WHERE clause matches nothing if the bill
        // was already corrected, and the throw leaves the whole transaction uncommitted.
        MarkBillCorrected(c, tx, originalBillId, "Voided", reversal.ReversalEntryId, reason, "Void", null);
        AuditService.Log(c, tx, "VOID", "Vendor Bill", original.BillNo,
            $"{original.Vendor}; {original.Amount:C2}; Reason: {reason}; reversal {reversal.ReversalEntryId}; " +
            "original bill preserved as Voided");
        tx.Commit();
        // A void has no replacement, so the replacement bill and journal ids are null.
        return new VendorBillCorrectionResult(originalBillId, reversal.ReversalEntryId, null, null);
    }

    /// <summary>
    /// Reverses the original bill and posts a replacement that honors historical jobs, GL splits,
    /// asset lines, linked inventory Cost Lines, and receiving dates. The original remains intact.
    /// </summary>
    public static VendorBillCorrectionResult CorrectBill(string originalBillId, VendorBillCorrectionData replacement,
        string reason)
    {
        // Correction needs the AP Adjust permission, whereas voiding needs VoidReverse.
        PermissionService.Demand(PermissionService.Code("AP", "Adjust"), "correct a posted vendor bill");
        LicenseService.EnsureWriteAllowed("correcting a posted vendor bill");
        reason = RequireReason(reason, "vendor bill correction");
        // Checks the replacement's own fields before the database is opened; checks that need the
        // database follow inside the transaction.
        ValidateReplacement(replacement);

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        var original = ReadPostedBill(c, tx, originalBillId);
        EnsureNoActivePayments(c, tx, originalBillId);
        ValidateVendorAndJob(c, tx, replacement);
        // The original bill is excluded from the duplicate check, so the replacement may reuse its
        // vendor and Bill #.
        EnsureNoOtherDuplicateBill(c, tx, replacement.Vendor, replacement.BillNo, originalBillId);
        // Both periods must be open: the original date takes the reversal and the replacement date
        // takes the new entry, and the two dates may differ.
        AccountingPeriodService.EnsureOpen(c, tx, original.Date, "correcting the original vendor bill");
        AccountingPeriodService.EnsureOpen(c, tx, replacement.Date, "posting the corrected vendor bill");
        EnsureNotReconciled(c, tx, original.JournalEntryId, "vendor bill");

        var reversal = JournalCorrectionService.ReversePostedEntry(c, tx,
            original.JournalEntryId, original.Date, "Vendor Bill", "Vendor Bill Correction", originalBillId,
            "VENDOR BILL CORRECTION REVERSAL");
        // The original receipts are backed out before the replacement receipts are applied, so
        // average costs are recomputed from the stock level that existed without the original
        // bill.
        ReverseInventoryReceipts(c, tx, originalBillId, original.BillNo, original.Date, reversal.ReversalEntryId);
        RestaurantPurchasingService.MarkBillReceiptHistory(c, tx, originalBillId, "Corrected", reversal.ReversalEntryId);
        // The replacement id is needed by MarkBillCorrected, which links the original to it
        // through ReplacementBillId.
        var inserted = InsertReplacementBill(c, tx, originalBillId, replacement);
        MarkBillCorrected(c, tx, originalBillId, "Corrected", reversal.ReversalEntryId, reason, "Correction",
            inserted.BillId);
        AuditService.Log(c, tx, "CORRECT", "Vendor Bill", original.BillNo,
            $"Reason: {reason}; reversal {reversal.ReversalEntryId}; replacement bill {inserted.BillId}; " +
            $"replacement JE {inserted.JournalEntryId}; {replacement.Vendor}; {replacement.Lines.Sum(x => x.Amount):C2}");
        tx.Commit();
        return new VendorBillCorrectionResult(originalBillId, reversal.ReversalEntryId, inserted.BillId,
            inserted.JournalEntryId);
    }

    /// <summary>
    /// Reverses an entire posted payment event. The historical payment/applications remain, but the
    /// payment stops counting as active and each affected bill is recomputed back toward Open/Partial.
    /// </summary>
    public static VendorPaymentReversalResult ReversePayment(string paymentId, string reason)
    {
        PermissionService.Demand(PermissionService.Code("AP", "VoidReverse"), "reverse a vendor payment");
        LicenseService.EnsureWriteAllowed("reversing a vendor payment");
        reason = RequireReason(reason, "vendor payment reversal");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // Throws unless the payment exists, is still Posted (blank status counts as Posted), has
        // no reversal id and links to a journal entry.
        var payment = ReadPostedPayment(c, tx, paymentId);
        AccountingPeriodService.EnsureOpen(c, tx, payment.Date, "reversing the vendor payment");
        EnsureNotReconciled(c, tx, payment.JournalEntryId, "vendor payment");
        // The bill list is read before the status changes; the application rows themselves are
        // kept and only stop counting once the payment is no longer Posted.
        var affectedBills = ReadPaymentBillIds(c, tx, paymentId);
        var reversal = JournalCorrectionService.ReversePostedEntry(c, tx,
            payment.JournalEntryId, payment.Date, "Vendor Payment", "Vendor Payment Reversal", paymentId,
            "VENDOR PAYMENT REVERSAL");
        // A single timestamp is used for ReversedAt and for each bill's UpdatedAt, so every row
        // changed by this reversal carries the same time.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The WHERE clause repeats the checks from ReadPostedPayment, so a payment reversed
            // between the read and this update matches no row and the operation throws.
            cmd.CommandText =
                "UPDATE VendorPayments SET Status='Reversed',ReversalEntryId=$rev,ReversedAt=$at,ReversedBy=$by,ReversalReason=$reason\n" +
                "WHERE Id=$id AND COALESCE(Status,'Posted')='Posted' AND COALESCE(ReversalEntryId,'')=''";
            cmd.Parameters.AddWithValue("$rev", reversal.ReversalEntryId);
            cmd.Parameters.AddWithValue("$at", now);
            // Uses the session user when one is signed in, otherwise the operating-system account
            // name.
            cmd.Parameters.AddWithValue("$by", SessionService.Current?.Username ?? Environment.UserName);
            cmd.Parameters.AddWithValue("$reason", reason);
            cmd.Parameters.AddWithValue("$id", paymentId);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The vendor payment changed while its reversal was being posted. Nothing was committed.");
        }
        // Must run after the status update, because ActivePaidAmount counts only Posted payments;
        // e.g. a 100.00 bill that had 40.00 from this payment and nothing else goes back from
        // Partial to Open.
        foreach (var billId in affectedBills) RefreshBillStatus(c, tx, billId, now);
        AuditService.Log(c, tx, "REVERSE", "Vendor Payment", payment.PaymentNo,
            $"{payment.Vendor}; {payment.Amount:C2}; Reason: {reason}; reversal {reversal.ReversalEntryId}; " +
            $"applications preserved but no longer active; bills reopened {affectedBills.Count}");
        tx.Commit();
        // affectedBills has one id per application row, sorted by BillId, and this list is also
        // what the audit count reports.
        return new VendorPaymentReversalResult(paymentId, reversal.ReversalEntryId, affectedBills);
    }

    /// <summary>
    /// Active vendor-payment pressure only. It deliberately stops at a historical accounting/period
    /// cutoff so posting a future payment later never rewrites an already-dated bill to Paid.
    /// </summary>
    public static double ActivePaidAmount(SqliteConnection c, SqliteTransaction tx, string billId,
        DateTime? throughDate = null)
    {
        // Sums the amounts applied to one bill from payments whose status is Posted or null;
        // reversed payments drop out, and no rows gives 0.
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Reads AmountMinor and divides by 100.0 when that column is in use, otherwise sums the
        // stored double Amount.
        bool minor = ApMoneyCompatibility.UsesExactMinorUnits(c, "VendorPaymentApplications", "AmountMinor", tx);
        cmd.CommandText =
            "SELECT " + (minor ? "COALESCE(SUM(a.AmountMinor),0)/100.0" : "COALESCE(SUM(a.Amount),0)") + "\n" +
            "FROM VendorPaymentApplications a\nJOIN VendorPayments p ON p.Id=a.PaymentId\n" +
            "WHERE a.BillId=$bill AND COALESCE(p.Status,'Posted')='Posted'" +
            (throughDate is null ? "" : " AND date(p.Date)<=date($date)");
        cmd.Parameters.AddWithValue("$bill", billId);
        if (throughDate is not null) cmd.Parameters.AddWithValue("$date", throughDate.Value.ToString("yyyy-MM-dd"));
        // The query always returns one row because of COALESCE; the null fallback only guards the
        // conversion.
        return Convert.ToDouble(cmd.ExecuteScalar() ?? 0d);
    }

    /// <summary>
    /// Recomputes Open/Partial/Paid for a bill from its active payments with no date cutoff;
    /// missing bills, unposted bills and bills that are Voided or Corrected are left untouched.
    /// </summary>
    public static void RefreshBillStatus(SqliteConnection c, SqliteTransaction tx, string billId, string? now = null)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        bool minor = ApMoneyCompatibility.UsesExactMinorUnits(c, "VendorBills", "AmountMinor", tx);
        cmd.CommandText = "SELECT " + (minor ? "AmountMinor/100.0" : "Amount") +
            ",COALESCE(Status,'Open'),COALESCE(PostedEntryId,'') FROM VendorBills WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", billId);
        using var r = cmd.ExecuteReader();
        // A missing bill is ignored silently rather than treated as an error.
        if (!r.Read()) return;
        double amount = r.GetDouble(0);
        string status = r.GetString(1), postedEntryId = r.GetString(2);
        // The reader is closed before ActivePaidAmount and the update run further commands on the
        // same connection.
        r.Close();
        // Voided / Corrected bills and unposted legacy rows are not payment-pressure states.
        if (string.IsNullOrWhiteSpace(postedEntryId) || status is "Voided" or "Corrected") return;
        double paid = ActivePaidAmount(c, tx, billId);
        // Amounts within 0.004 count as settled: e.g. for amount 100.00, paid 0 gives Open, paid
        // 40.00 gives Partial, and paid 99.997 gives Paid.
        string next = paid <= 0.004 ? "Open" : amount - paid <= 0.004 ? "Paid" : "Partial";
        using var u = c.CreateCommand();
        u.Transaction = tx;
        u.CommandText = "UPDATE VendorBills SET Status=$s,UpdatedAt=$u WHERE Id=$id";
        u.Parameters.AddWithValue("$s", next);
        // Callers such as ReversePayment pass their own timestamp; otherwise the current local
        // time is used.
        u.Parameters.AddWithValue("$u", now ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        u.Parameters.AddWithValue("$id", billId);
        if (u.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("IxvoLor could not refresh the vendor bill status after the payment change.");
    }

    /// <summary>
    /// Inserts the replacement bill, its lines, a posted journal entry and its lines, then applies
    /// its inventory receipts, and returns the new bill and journal ids.
    /// </summary>
    private static (string BillId, string JournalEntryId) InsertReplacementBill(SqliteConnection c,
        SqliteTransaction tx, string originalBillId, VendorBillCorrectionData data)
    {
        string billId = Guid.NewGuid().ToString(), journalId = Guid.NewGuid().ToString();
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // The header total is the sum of per-line minor amounts, so the bill amount always equals
        // the sum of the stored line amounts exactly.
        long total = data.Lines.Sum(x => MoneyMath.ToMinor(x.Amount));
        double amount = Convert.ToDouble(MoneyMath.FromMinor(total));
        // Each table is checked separately for an AmountMinor column, and the INSERT includes that
        // column only where it is present.
        bool exactBill = ApMoneyCompatibility.UsesExactMinorUnits(c, "VendorBills", "AmountMinor", tx);
        bool exactLine = ApMoneyCompatibility.UsesExactMinorUnits(c, "VendorBillLines", "AmountMinor", tx);
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The replacement starts Open with PostedEntryId already set, and OriginalBillId links
            // it back to the bill it replaces.
            cmd.CommandText = exactBill
                ? "INSERT INTO VendorBills(Id,BillNo,Date,DueDate,Vendor,Job,Amount,AmountMinor,Status,Terms,Notes,PostedEntryId,PostedAt,CreatedAt,UpdatedAt,OriginalBillId)\n" +
                  "VALUES($id,$no,$date,$due,$vendor,$job,$amount,$amountMinor,'Open',$terms,$notes,$je,$now,$now,$now,$original)"
                : "INSERT INTO VendorBills(Id,BillNo,Date,DueDate,Vendor,Job,Amount,Status,Terms,Notes,PostedEntryId,PostedAt,CreatedAt,UpdatedAt,OriginalBillId)\n" +
                  "VALUES($id,$no,$date,$due,$vendor,$job,$amount,'Open',$terms,$notes,$je,$now,$now,$now,$original)";
            cmd.Parameters.AddWithValue("$id", billId);
            cmd.Parameters.AddWithValue("$no", data.BillNo.Trim());
            cmd.Parameters.AddWithValue("$date", data.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$due", data.DueDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$vendor", data.Vendor.Trim());
            cmd.Parameters.AddWithValue("$job", data.Job.Trim());
            cmd.Parameters.AddWithValue("$amount", amount);
            if (exactBill) cmd.Parameters.AddWithValue("$amountMinor", total);
            cmd.Parameters.AddWithValue("$terms", data.Terms.Trim());
            cmd.Parameters.AddWithValue("$notes", data.Notes.Trim());
            cmd.Parameters.AddWithValue("$je", journalId);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.Parameters.AddWithValue("$original", originalBillId);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("IxvoLor could not create the corrected vendor bill record.");
        }
        // Lines are written in LineNo order regardless of their order in the input list.
        foreach (var line in data.Lines.OrderBy(x => x.LineNo))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = exactLine
                ? "INSERT INTO VendorBillLines(BillId,LineNo,Description,GL,Amount,AmountMinor,CostLineId,Job,AssetId,InventoryMode,InventoryItemCode,InventoryQty,InventoryUnitCostMinor) VALUES($id,$ln,$d,$gl,$a,$am,$cost,$job,$asset,$mode,$item,$qty,$unit)"
                : "INSERT INTO VendorBillLines(BillId,LineNo,Description,GL,Amount,CostLineId,Job,AssetId,InventoryMode,InventoryItemCode,InventoryQty,InventoryUnitCostMinor) VALUES($id,$ln,$d,$gl,$a,$cost,$job,$asset,$mode,$item,$qty,$unit)";
            cmd.Parameters.AddWithValue("$id", billId);
            cmd.Parameters.AddWithValue("$ln", line.LineNo);
            cmd.Parameters.AddWithValue("$d", line.Description.Trim());
            cmd.Parameters.AddWithValue("$gl", line.Gl.Trim());
            long lineMinor = MoneyMath.ToMinor(line.Amount);
            // Each line's double Amount is rounded through minor units, so it matches the
            // AmountMinor stored beside it.
            cmd.Parameters.AddWithValue("$a", Convert.ToDouble(MoneyMath.FromMinor(lineMinor)));
            if (exactLine) cmd.Parameters.AddWithValue("$am", lineMinor);
            cmd.Parameters.AddWithValue("$cost", line.CostLineId.Trim());
            // Null job, asset, mode and item values are stored as empty strings.
            cmd.Parameters.AddWithValue("$job", line.Job?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$asset", line.AssetId?.Trim() ?? "");
            cmd.Parameters.AddWithValue("$mode", line.InventoryMode ?? "");
            cmd.Parameters.AddWithValue("$item", line.InventoryItemCode ?? "");
            cmd.Parameters.AddWithValue("$qty", line.InventoryQty);
            cmd.Parameters.AddWithValue("$unit", MoneyMath.ToMinor(line.InventoryUnitCost));
            cmd.ExecuteNonQuery();
        }
        // Returns an empty string when the bill has no job or the job has no customer.
        string customerId = GetJobCustomer(c, tx, data.Job);
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The entry is posted immediately; ReversalOfEntryId is NULL and ReversalEntryId is
            // empty, so it later reads as an unreversed entry.
            cmd.CommandText =
                "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)\n" +
                "VALUES($id,$date,$ref,$payee,$memo,$customer,$job,'Vendor Bill',$source,$now,'Posted',$now,$now,NULL,'')";
            cmd.Parameters.AddWithValue("$id", journalId);
            cmd.Parameters.AddWithValue("$date", data.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$ref", data.BillNo.Trim());
            cmd.Parameters.AddWithValue("$payee", data.Vendor.Trim());
            // When the notes are blank, the memo falls back to "Corrected vendor bill" followed by
            // the bill number.
            cmd.Parameters.AddWithValue("$memo", string.IsNullOrWhiteSpace(data.Notes) ? "Corrected vendor bill " + data.BillNo.Trim() : data.Notes.Trim());
            cmd.Parameters.AddWithValue("$customer", customerId);
            cmd.Parameters.AddWithValue("$job", data.Job.Trim());
            cmd.Parameters.AddWithValue("$source", billId);
            cmd.Parameters.AddWithValue("$now", now);
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("IxvoLor could not post the corrected vendor bill journal entry.");
        }
        int lineNo = 1;
        // Lines are grouped by trimmed GL ignoring case, one debit per group; e.g. lines on
        // "5000", "5000 " and "6100" give two debit lines for 5000 and 6100, followed by one
        // credit line.
        foreach (var group in data.Lines.GroupBy(x => x.Gl.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            long debitMinor = group.Sum(x => MoneyMath.ToMinor(x.Amount));
            InsertJournalLine(c, tx, journalId, lineNo++, group.Key, Convert.ToDouble(MoneyMath.FromMinor(debitMinor)), 0);
        }
        // One credit to account 2010 for the whole bill total balances the debits, because both
        // come from the same per-line minor sums.
        InsertJournalLine(c, tx, journalId, lineNo, "2010", 0, amount);
        ApplyReplacementInventoryReceipts(c, tx, billId, data.BillNo.Trim(), data.Vendor.Trim(), data.Date,
            journalId, data.Lines);
        return (billId, journalId);
    }

    /// <summary>
    /// Loads one bill and rejects it unless it is posted and not yet corrected; it does not check
    /// payments, periods or reconciliation.
    /// </summary>
    private static PostedBill ReadPostedBill(SqliteConnection c, SqliteTransaction tx, string billId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        bool minor = ApMoneyCompatibility.UsesExactMinorUnits(c, "VendorBills", "AmountMinor", tx);
        cmd.CommandText = "SELECT COALESCE(BillNo,''),Date,Vendor," +
            (minor ? "AmountMinor/100.0" : "Amount") + ",COALESCE(Status,'Open'),COALESCE(PostedEntryId,''),COALESCE(CorrectionEntryId,'')\n" +
            "FROM VendorBills WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", billId);
        using var r = cmd.ExecuteReader();
        // The checks run in order: the bill exists, its date parses, it has a posted entry, and it
        // has no correction yet.
        if (!r.Read()) throw new InvalidOperationException("The selected vendor bill could not be found.");
        if (!DateTime.TryParse(r.GetString(1), out var date))
            throw new InvalidOperationException("The original vendor bill has an invalid accounting date.");
        string status = r.GetString(4), entryId = r.GetString(5), corrected = r.GetString(6);
        if (string.IsNullOrWhiteSpace(entryId))
            throw new InvalidOperationException("Only posted vendor bills can be voided or corrected.");
        // Either a Voided or Corrected status or a non-empty CorrectionEntryId counts as already
        // corrected.
        if (status is "Voided" or "Corrected" || !string.IsNullOrWhiteSpace(corrected))
            throw new InvalidOperationException("This vendor bill has already been voided or corrected.");
        return new PostedBill(r.GetString(0), date.Date, r.GetString(2), r.GetDouble(3), status, entryId);
    }

    /// <summary>
    /// Loads one payment and rejects it unless it is found, its date parses, it is Posted with no
    /// reversal id, and it has a journal entry.
    /// </summary>
    private static PostedPayment ReadPostedPayment(SqliteConnection c, SqliteTransaction tx, string paymentId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        bool minor = ApMoneyCompatibility.UsesExactMinorUnits(c, "VendorPayments", "AmountMinor", tx);
        cmd.CommandText = "SELECT PaymentNo,Date,Vendor," + (minor ? "AmountMinor/100.0" : "Amount") +
            ",COALESCE(JournalEntryId,''),COALESCE(Status,'Posted'),COALESCE(ReversalEntryId,'')\n" +
            "FROM VendorPayments WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", paymentId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("The selected vendor payment could not be found.");
        if (!DateTime.TryParse(r.GetString(1), out var date))
            throw new InvalidOperationException("The vendor payment has an invalid accounting date.");
        // The status comparison ignores case, so a stored "posted" also passes.
        if (!string.Equals(r.GetString(5), "Posted", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(r.GetString(6)))
            throw new InvalidOperationException("This vendor payment has already been reversed or is no longer posted.");
        string entryId = r.GetString(4);
        if (string.IsNullOrWhiteSpace(entryId))
            throw new InvalidOperationException("This vendor payment has no linked posted journal entry and cannot be automatically reversed.");
        return new PostedPayment(r.GetString(0), date.Date, r.GetString(2), r.GetDouble(3), entryId);
    }

    /// <summary>
    /// Returns the BillId of each application row for the payment, including repeats when one bill
    /// has several applications, sorted by BillId.
    /// </summary>
    private static List<string> ReadPaymentBillIds(SqliteConnection c, SqliteTransaction tx, string paymentId)
    {
        var ids = new List<string>();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT BillId FROM VendorPaymentApplications WHERE PaymentId=$id ORDER BY BillId";
        cmd.Parameters.AddWithValue("$id", paymentId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    /// <summary>
    /// Uses ActivePaidAmount with no cutoff date, so any Posted payment on any date blocks the
    /// correction.
    /// </summary>
    private static void EnsureNoActivePayments(SqliteConnection c, SqliteTransaction tx, string billId)
    {
        double paid = ActivePaidAmount(c, tx, billId);
        // Anything above 0.004 counts as a payment; e.g. 0.003 of leftover rounding does not
        // block.
        if (paid > 0.004)
            throw new InvalidOperationException(
                $"This vendor bill has {paid:C2} of active vendor payments applied. Reverse those vendor payments before voiding or correcting the bill.");
    }

    /// <summary>
    /// Any ReconciliationItems row that references the journal entry blocks the reversal.
    /// </summary>
    private static void EnsureNotReconciled(SqliteConnection c, SqliteTransaction tx, string journalEntryId, string label)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM ReconciliationItems WHERE EntryId=$id";
        cmd.Parameters.AddWithValue("$id", journalEntryId);
        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0)
            throw new InvalidOperationException("This " + label + " has already been reconciled. Enter a separate correcting transaction instead of changing reconciled history.");
    }

    /// <summary>
    /// Stamps the original bill with its correction status, reversal entry, user, reason, type and
    /// replacement id.
    /// </summary>
    private static void MarkBillCorrected(SqliteConnection c, SqliteTransaction tx, string billId, string status,
        string reversalEntryId, string reason, string correctionType, string? replacementBillId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE VendorBills SET Status=$status,CorrectionEntryId=$rev,CorrectedAt=$at,CorrectedBy=$by,\n" +
                          "CorrectionReason=$reason,CorrectionType=$type,ReplacementBillId=$replacement,UpdatedAt=$at\n" +
                          "WHERE Id=$id AND COALESCE(CorrectionEntryId,'')='' AND COALESCE(Status,'') NOT IN ('Voided','Corrected')";
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$rev", reversalEntryId);
        cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        cmd.Parameters.AddWithValue("$by", SessionService.Current?.Username ?? Environment.UserName);
        cmd.Parameters.AddWithValue("$reason", reason);
        cmd.Parameters.AddWithValue("$type", correctionType);
        // A void has no replacement bill and stores an empty string here.
        cmd.Parameters.AddWithValue("$replacement", replacementBillId ?? "");
        cmd.Parameters.AddWithValue("$id", billId);
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The vendor bill changed while its correction was being posted. Nothing was committed.");
    }

    /// <summary>
    /// Backs out each Receive line of the original bill from its inventory item, recomputes the
    /// item's average cost, and logs a negative adjustment tied to the reversal entry.
    /// </summary>
    private static void ReverseInventoryReceipts(SqliteConnection c, SqliteTransaction tx, string billId,
        string billNo, DateTime billDate, string reversalJournalId)
    {
        using var readCmd = c.CreateCommand();
        readCmd.Transaction = tx;
        // AmountMinor is read here as the line's received value in minor units.
        readCmd.CommandText = "SELECT COALESCE(InventoryItemCode,''),COALESCE(InventoryQty,0),COALESCE(InventoryUnitCostMinor,0),AmountMinor FROM VendorBillLines WHERE BillId=$id AND COALESCE(InventoryMode,'')='Receive'";
        readCmd.Parameters.AddWithValue("$id", billId);
        using var r = readCmd.ExecuteReader();
        var lines = new List<(string Code, double Qty, long UnitMinor, long AmountMinor)>();
        while (r.Read()) lines.Add((r.GetString(0), r.GetDouble(1), r.GetInt64(2), r.GetInt64(3)));
        // All lines are loaded and the reader closed before the item queries and updates run.
        r.Close();

        foreach (var line in lines)
        {
            using var itemCmd = c.CreateCommand();
            itemCmd.Transaction = tx;
            itemCmd.CommandText = "SELECT Id,COALESCE(QtyOnHand,0),COALESCE(CostMinor,0) FROM ServiceItems WHERE Code=$code COLLATE NOCASE AND COALESCE(TrackInventory,0)=1";
            itemCmd.Parameters.AddWithValue("$code", line.Code);
            using var ir = itemCmd.ExecuteReader();
            if (!ir.Read()) throw new InvalidOperationException("Inventory item " + line.Code + " is unavailable, so this vendor bill cannot be reversed safely.");
            string itemId = ir.GetString(0);
            double oldQty = ir.GetDouble(1);
            long oldCost = ir.GetInt64(2);
            ir.Close();
            // A tolerance of 0.000001 lets quantities that differ only by floating-point error
            // pass, while a real shortfall throws.
            if (oldQty + 0.000001 < line.Qty)
                throw new InvalidOperationException($"Vendor bill {billNo} received {line.Qty:0.####} {line.Code}, but only {oldQty:0.####} remain on hand. Reverse/adjust later inventory activity before voiding or correcting this bill.");
            double newQty = oldQty - line.Qty;
            // Recomputes value as quantity times unit cost minus the line's value; e.g. 10 on hand
            // at 250 minor units, with a 4-unit line worth 1200, leaves 2500-1200=1300.
            long oldValue = (long)Math.Round(oldQty * oldCost, MidpointRounding.AwayFromZero) - line.AmountMinor;
            if (oldValue < 0) throw new InvalidOperationException($"Reversing vendor bill {billNo} would make the inventory value for {line.Code} negative.");
            // Continuing the example, 1300 over the remaining 6 units rounds to 217 minor units;
            // if no stock remains, the cost becomes 0.
            long newCost = newQty <= 0d ? 0 : (long)Math.Round(oldValue / newQty, MidpointRounding.AwayFromZero);
            using (var updateCmd = c.CreateCommand())
            {
                updateCmd.Transaction = tx;
                // Matching on the previously read quantity means a concurrent stock change makes
                // the update affect no row, and the operation throws.
                updateCmd.CommandText = "UPDATE ServiceItems SET QtyOnHand=$q,Cost=$c WHERE Id=$id AND COALESCE(QtyOnHand,0)=$old";
                updateCmd.Parameters.AddWithValue("$q", newQty);
                updateCmd.Parameters.AddWithValue("$c", Convert.ToDouble(MoneyMath.FromMinor(newCost)));
                updateCmd.Parameters.AddWithValue("$id", itemId);
                updateCmd.Parameters.AddWithValue("$old", oldQty);
                if (updateCmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Inventory item " + line.Code + " changed while the vendor bill reversal was posting. Nothing was committed.");
            }
            using var adjustCmd = c.CreateCommand();
            adjustCmd.Transaction = tx;
            adjustCmd.CommandText = "INSERT INTO InventoryAdjustments(Id,Date,ItemCode,QtyChange,UnitCost,Reason,JournalEntryId,CreatedAt) VALUES($id,$date,$item,$qty,$cost,$reason,$je,$created)";
            adjustCmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            // The adjustment is dated on the original bill date, not today, and has a negative
            // quantity.
            adjustCmd.Parameters.AddWithValue("$date", billDate.ToString("yyyy-MM-dd"));
            adjustCmd.Parameters.AddWithValue("$item", line.Code);
            adjustCmd.Parameters.AddWithValue("$qty", -line.Qty);
            adjustCmd.Parameters.AddWithValue("$cost", Convert.ToDouble(MoneyMath.FromMinor(line.UnitMinor)));
            adjustCmd.Parameters.AddWithValue("$reason", "Vendor Bill " + billNo + " inventory receipt reversal");
            adjustCmd.Parameters.AddWithValue("$je", reversalJournalId);
            adjustCmd.Parameters.AddWithValue("$created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            adjustCmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds each Receive line of the replacement bill to its inventory item at a new average cost,
    /// logs a positive adjustment on the replacement journal, and records the receipt.
    /// </summary>
    private static void ApplyReplacementInventoryReceipts(SqliteConnection c, SqliteTransaction tx, string billId,
        string billNo, string vendor, DateTime billDate, string journalId, IReadOnlyList<VendorBillCorrectionLine> lines)
    {
        foreach (var line in lines.Where(x => x.InventoryMode == "Receive"))
        {
            using var itemCmd = c.CreateCommand();
            itemCmd.Transaction = tx;
            // Unlike the reversal lookup, this one also requires the item to be Active, and a null
            // InventoryGL reads as 1220.
            itemCmd.CommandText = "SELECT Id,COALESCE(QtyOnHand,0),COALESCE(CostMinor,0),COALESCE(InventoryGL,'1220') FROM ServiceItems WHERE Code=$code COLLATE NOCASE AND Active=1 AND COALESCE(TrackInventory,0)=1";
            itemCmd.Parameters.AddWithValue("$code", line.InventoryItemCode.Trim());
            using var ir = itemCmd.ExecuteReader();
            if (!ir.Read()) throw new InvalidOperationException("Inventory item " + line.InventoryItemCode + " is unavailable for the corrected vendor bill.");
            string itemId = ir.GetString(0);
            double oldQty = ir.GetDouble(1);
            long oldCost = ir.GetInt64(2);
            string itemGl = ir.GetString(3);
            ir.Close();
            // The line's GL must match the item's inventory GL, so the journal debit for the
            // receipt lands on that item's account.
            if (!itemGl.Equals(line.Gl.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Inventory item {line.InventoryItemCode} does not use GL {line.Gl}.");
            long amountMinor = MoneyMath.ToMinor(line.Amount);
            double newQty = oldQty + line.InventoryQty;
            // Weighted average: e.g. 6 on hand at 217 minor units plus a 4-unit line worth 1000
            // gives (1302+1000)/10 = 230.2, which rounds to 230.
            long newCost = (long)Math.Round(((long)Math.Round(oldQty * oldCost, MidpointRounding.AwayFromZero) + amountMinor) / newQty, MidpointRounding.AwayFromZero);
            using (var updateCmd = c.CreateCommand())
            {
                updateCmd.Transaction = tx;
                updateCmd.CommandText = "UPDATE ServiceItems SET QtyOnHand=$q,Cost=$c WHERE Id=$id AND COALESCE(QtyOnHand,0)=$old";
                updateCmd.Parameters.AddWithValue("$q", newQty);
                updateCmd.Parameters.AddWithValue("$c", Convert.ToDouble(MoneyMath.FromMinor(newCost)));
                updateCmd.Parameters.AddWithValue("$id", itemId);
                updateCmd.Parameters.AddWithValue("$old", oldQty);
                // The same quantity guard as the reversal: a concurrent stock change matches no
                // row and throws.
                if (updateCmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Inventory item " + line.InventoryItemCode + " changed while the corrected receipt was posting.");
            }
            using var adjustCmd = c.CreateCommand();
            adjustCmd.Transaction = tx;
            adjustCmd.CommandText = "INSERT INTO InventoryAdjustments(Id,Date,ItemCode,QtyChange,UnitCost,Reason,JournalEntryId,CreatedAt) VALUES($id,$date,$item,$qty,$cost,$reason,$je,$created)";
            adjustCmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            adjustCmd.Parameters.AddWithValue("$date", billDate.ToString("yyyy-MM-dd"));
            adjustCmd.Parameters.AddWithValue("$item", line.InventoryItemCode.Trim());
            adjustCmd.Parameters.AddWithValue("$qty", line.InventoryQty);
            adjustCmd.Parameters.AddWithValue("$cost", line.InventoryUnitCost);
            adjustCmd.Parameters.AddWithValue("$reason", "Vendor Bill " + billNo + " corrected inventory receipt");
            adjustCmd.Parameters.AddWithValue("$je", journalId);
            adjustCmd.Parameters.AddWithValue("$created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            adjustCmd.ExecuteNonQuery();
            // Passes both the old and new unit cost so the receipt record keeps the cost before
            // and after this receipt.
            RestaurantPurchasingService.RecordPostedReceipt(c, tx, vendor, billId, billNo, line.LineNo, billDate,
                line.InventoryItemCode.Trim(), line.InventoryQty, MoneyMath.ToMinor(line.InventoryUnitCost),
                amountMinor, oldCost, newCost);
        }
    }

    /// <summary>
    /// Database-free checks on the replacement; it throws on the first failure found.
    /// </summary>
    private static void ValidateReplacement(VendorBillCorrectionData data)
    {
        if (string.IsNullOrWhiteSpace(data.BillNo)) throw new InvalidOperationException("Vendor Bill # / Ref is required.");
        if (string.IsNullOrWhiteSpace(data.Vendor)) throw new InvalidOperationException("Vendor is required.");
        if (data.Lines.Count == 0) throw new InvalidOperationException("Add at least one vendor bill line.");
        // Every line needs an amount above 0.004 and a non-blank GL.
        if (data.Lines.Any(x => x.Amount <= 0.004 || string.IsNullOrWhiteSpace(x.Gl)))
            throw new InvalidOperationException("Every vendor bill line needs a valid GL account and amount.");
        foreach (var line in data.Lines.Where(x => x.InventoryMode == "Receive"))
        {
            // For a Receive line, the amount and quantity times unit cost must round to the same
            // number of minor units; e.g. qty 3 at 4.00 with amount 12.00 passes, but unit 4.01
            // fails.
            if (string.IsNullOrWhiteSpace(line.InventoryItemCode) || line.InventoryQty <= 0 || line.InventoryUnitCost <= 0 ||
                MoneyMath.ToMinor(line.Amount) != MoneyMath.ToMinor(line.InventoryQty * line.InventoryUnitCost))
                throw new InvalidOperationException($"Replacement bill line {line.LineNo} has incomplete or inconsistent inventory receipt details.");
        }
    }

    /// <summary>
    /// The vendor must be an active contact (a null Active counts as active) of type Vendor or
    /// Both; a job is checked only when one is given.
    /// </summary>
    private static void ValidateVendorAndJob(SqliteConnection c, SqliteTransaction tx, VendorBillCorrectionData data)
    {
        using (var vendorCmd = c.CreateCommand())
        {
            vendorCmd.Transaction = tx;
            vendorCmd.CommandText = "SELECT COUNT(*) FROM Contacts WHERE COALESCE(Active,1)=1 AND Name=$n AND Type IN ('Vendor','Both')";
            vendorCmd.Parameters.AddWithValue("$n", data.Vendor.Trim());
            if (Convert.ToInt32(vendorCmd.ExecuteScalar() ?? 0) == 0)
                throw new InvalidOperationException("Select a saved Vendor or a contact marked Both before posting this correction.");
        }
        if (!string.IsNullOrWhiteSpace(data.Job))
        {
            using var jobCmd = c.CreateCommand();
            jobCmd.Transaction = tx;
            jobCmd.CommandText = "SELECT COUNT(*) FROM Jobs WHERE JobNo=$j";
            jobCmd.Parameters.AddWithValue("$j", data.Job.Trim());
            if (Convert.ToInt32(jobCmd.ExecuteScalar() ?? 0) == 0)
                throw new InvalidOperationException("The selected Job # does not exist.");
        }
    }

    /// <summary>
    /// Counts other bills for the same trimmed vendor and Bill # that are not Voided or Corrected,
    /// excluding the bill being corrected.
    /// </summary>
    private static void EnsureNoOtherDuplicateBill(SqliteConnection c, SqliteTransaction tx, string vendor,
        string billNo, string originalBillId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM VendorBills\n" +
                          "WHERE Vendor=$v AND BillNo=$b AND Id<>$original AND COALESCE(Status,'') NOT IN ('Voided','Corrected')";
        cmd.Parameters.AddWithValue("$v", vendor.Trim());
        cmd.Parameters.AddWithValue("$b", billNo.Trim());
        cmd.Parameters.AddWithValue("$original", originalBillId);
        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0)
            throw new InvalidOperationException("This vendor already has another active bill with the same Bill # / Ref.");
    }

    /// <summary>
    /// Returns the job's customer, or an empty string when the job is blank, not found or has no
    /// customer.
    /// </summary>
    private static string GetJobCustomer(SqliteConnection c, SqliteTransaction tx, string job)
    {
        if (string.IsNullOrWhiteSpace(job)) return "";
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(Customer,'') FROM Jobs WHERE JobNo=$j";
        cmd.Parameters.AddWithValue("$j", job.Trim());
        return cmd.ExecuteScalar()?.ToString() ?? "";
    }

    /// <summary>
    /// Writes one journal line with a debit or a credit; callers pass 0 for the side that is not
    /// used.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c, SqliteTransaction tx, string entryId, int lineNo,
        string gl, double debit, double credit)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";
        cmd.Parameters.AddWithValue("$e", entryId);
        cmd.Parameters.AddWithValue("$n", lineNo);
        cmd.Parameters.AddWithValue("$g", gl);
        cmd.Parameters.AddWithValue("$d", debit);
        cmd.Parameters.AddWithValue("$c", credit);
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("IxvoLor could not write the vendor bill correction journal line.");
    }

    /// <summary>
    /// Null becomes empty and the text is trimmed; fewer than three characters throws, e.g. "ok"
    /// fails and " typo " is returned as "typo".
    /// </summary>
    private static string RequireReason(string reason, string action)
    {
        reason = (reason ?? "").Trim();
        if (reason.Length < 3) throw new InvalidOperationException("Enter a short reason for the " + action + ".");
        return reason;
    }
}
