/*
 * Posts, corrects and voids manual bank-register journal entries, each inside one SQLite
 * transaction that is committed only after its audit row is written. Post and Correct validate the
 * request, then InsertBankingEntry writes a header plus two balanced lines whose debit and credit
 * sides depend on IsCreditCard and on which amount column is filled. Correct and Void first check
 * the original with ValidateOriginal and hand the reversal to JournalCorrectionService; Correct
 * then posts a replacement whose SourceId points back to the original. An exception before Commit
 * disposes the transaction uncommitted, so nothing from that call is kept.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Creates simple manual banking-register journals.
///
/// Increase:
///   checking/savings: Dr account, Cr offset
///   credit card    : Dr offset, Cr account
/// Decrease:
///   checking/savings: Dr offset, Cr account
///   credit card    : Dr account, Cr offset
/// </summary>
public static class BankingTransactionService
{
    /// <summary>
    /// Returns the new entry Id. Permission and license checks run before the database is opened,
    /// so a refused caller never starts a transaction; Reason is not required for a plain post.
    /// </summary>
    public static string Post(BankingTransactionRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "Post"), "post a banking transaction");
        LicenseService.EnsureWriteAllowed("posting a banking transaction");
        Validate(request, requireReason: false);

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // The period check runs inside the same transaction as the insert, so it uses the same
        // connection state the entry is written with.
        AccountingPeriodService.EnsureOpen(c, tx, request.Date, "posting this banking transaction");

        var entryId = InsertBankingEntry(c, tx, request, correctedFromEntryId: null);
        // The audit detail formats the amount with C2, which follows the current culture's
        // currency format.
        AuditService.Log(c, tx, "POST", "Banking", entryId, $"{request.AccountGl}; {request.Date:yyyy-MM-dd}; {request.Payee}; {request.OffsetGl}; {Amount(request):C2}");
        tx.Commit();
        return entryId;
    }

    /// <summary>
    /// Corrects a manual register transaction by reversing the original immutable
    /// journal entry and immediately posting the corrected replacement.
    ///
    /// This intentionally does not allow editing a posted register row in place.
    /// </summary>
    public static BankingCorrectionResult Correct(string originalEntryId, BankingTransactionRequest replacement)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "Adjust"), "correct a posted banking transaction");
        LicenseService.EnsureWriteAllowed("correcting a posted banking transaction");
        Validate(replacement, requireReason: true);

        using var c = Database.Open();
        using var tx = c.BeginTransaction();

        // The original's date comes from its stored row, not from the replacement. Both periods
        // must be open because the reversal posts on the original date and the replacement on its
        // own: an original in March corrected to April needs March and April open.
        var originalDate = ValidateOriginal(c, tx, originalEntryId);
        AccountingPeriodService.EnsureOpen(c, tx, originalDate, "correcting the original banking transaction");
        AccountingPeriodService.EnsureOpen(c, tx, replacement.Date, "posting the corrected banking transaction");

        // The reversal uses source "Banking Correction" with SourceId set to the original Id, so
        // ValidateOriginal will not accept the reversal itself as a correctable Banking entry.
        var reversal = JournalCorrectionService.ReversePostedEntry(
            c,
            tx,
            originalEntryId,
            originalDate,
            expectedSource: "Banking",
            reversalSource: "Banking Correction",
            reversalSourceId: originalEntryId,
            memoPrefix: "BANKING CORRECTION REVERSAL");

        // Passing the original Id makes the replacement's SourceId point to it and lets the
        // check-number test skip the original, so a corrected check can keep its number.
        var replacementEntryId = InsertBankingEntry(c, tx, replacement, originalEntryId);

        AuditService.Log(c, tx,
            "CORRECT",
            "Banking",
            originalEntryId,
            $"Reason: {replacement.Reason}; reversal {reversal.ReversalEntryId}; replacement {replacementEntryId}; {replacement.AccountGl}; {replacement.Date:yyyy-MM-dd}; {replacement.Payee}; {replacement.OffsetGl}; {Amount(replacement):C2}");

        tx.Commit();
        return new BankingCorrectionResult(originalEntryId, reversal.ReversalEntryId, replacementEntryId);
    }

    /// <summary>
    /// Voids a posted manual checking/credit-card deposit or payment by posting
    /// a mathematical reversal. The original row remains Status=Reversed with
    /// ReversalEntryId populated, which leaves the bank-register and GL trail
    /// reconstructible for a future year, state, auditor, or attorney.
    /// </summary>
    public static BankingCorrectionResult Void(string originalEntryId, string reason)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "VoidReverse"), "void a posted banking transaction");
        LicenseService.EnsureWriteAllowed("voiding a posted banking transaction");
        // Null becomes empty and whitespace is trimmed before the length test, so "  ok " becomes
        // "ok" (length 2) and is rejected.
        reason = (reason ?? "").Trim();
        if (reason.Length < 3)
            throw new InvalidOperationException("Enter a short reason for the banking void.");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();

        var originalDate = ValidateOriginal(c, tx, originalEntryId);
        AccountingPeriodService.EnsureOpen(c, tx, originalDate, "voiding the original banking transaction");

        // Same arguments in the same order as Correct's named call, differing only in the memo
        // prefix.
        var reversal = JournalCorrectionService.ReversePostedEntry(
            c,
            tx,
            originalEntryId,
            originalDate,
            "Banking",
            "Banking Correction",
            originalEntryId,
            "BANKING VOID REVERSAL");

        AuditService.Log(c, tx,
            "VOID",
            "Banking",
            originalEntryId,
            $"Reason: {reason}; reversal {reversal.ReversalEntryId}; original entry preserved as Reversed");

        tx.Commit();
        // A null replacement Id is what distinguishes a void result from a correction result.
        return new BankingCorrectionResult(originalEntryId, reversal.ReversalEntryId, null);
    }

    /// <summary>
    /// Returns the date part of the stored Date after rejecting any entry that is missing, not from
    /// Banking, not posted, already reversed or reconciled. COALESCE makes a null Status count as
    /// Posted and a null Source count as empty, which then fails the Banking test.
    /// </summary>
    private static DateTime ValidateOriginal(SqliteConnection c, SqliteTransaction tx, string originalEntryId)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText =
            @"SELECT Date,COALESCE(Source,''),COALESCE(Status,'Posted'),COALESCE(ReversalEntryId,''),
EXISTS(SELECT 1 FROM ReconciliationItems ri WHERE ri.EntryId=e.Id)
FROM JournalEntries e WHERE Id=$id";
        q.Parameters.AddWithValue("$id", originalEntryId);

        using var r = q.ExecuteReader();
        if (!r.Read())
            throw new InvalidOperationException("The selected manual banking transaction could not be found.");
        // Case-insensitive, and it rejects the "Banking Correction" reversal entries this class
        // creates.
        if (!string.Equals(r.GetString(1), "Banking", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only manual Banking register transactions can be corrected here.");
        // An entry fails if its status is anything but Posted or if it already carries a
        // ReversalEntryId, even when the status still reads Posted.
        if (!string.Equals(r.GetString(2), "Posted", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(r.GetString(3)))
            throw new InvalidOperationException("This manual banking transaction has already been reversed or is no longer posted.");
        // EXISTS yields 1 when any reconciliation item references the entry, 0 otherwise.
        if (r.GetInt64(4) != 0)
            throw new InvalidOperationException("This banking transaction has already been reconciled. Enter a new correcting transaction instead of changing reconciled history.");
        // Dates written by InsertBankingEntry are yyyy-MM-dd; TryParse uses the current culture,
        // and .Date drops any time part.
        if (!DateTime.TryParse(r.GetString(0), out var date))
            throw new InvalidOperationException("The original banking transaction has an invalid accounting date.");
        return date.Date;
    }

    private static string InsertBankingEntry(SqliteConnection c, SqliteTransaction tx, BankingTransactionRequest request, string? correctedFromEntryId)
    {
        // The check-number uniqueness test runs before anything is inserted, so a duplicate leaves
        // no partial header.
        var paymentMethod = NormalizePaymentMethod(request.PaymentMethod);
        if (string.Equals(paymentMethod, "Check", StringComparison.OrdinalIgnoreCase))
            EnsureUniqueCheckNumber(c, tx, request.AccountGl, request.Reference, correctedFromEntryId);

        var entryId = Guid.NewGuid().ToString();
        // One local timestamp with milliseconds fills CreatedAt, PostedAt and UpdatedAt alike.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

        using (var h = c.CreateCommand())
        {
            h.Transaction = tx;
            // The schema is inspected on every insert; a JournalEntries table without
            // PaymentMethod gets the shorter INSERT and no $method parameter.
            var hasMethod = HasColumn(c, tx, "JournalEntries", "PaymentMethod");
            h.CommandText = hasMethod
                ? @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId,PaymentMethod)
VALUES($id,$dt,$r,$p,$m,'',$j,'Banking',$sid,$now,'Posted',$now,$now,NULL,'',$method)"
                : @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)
VALUES($id,$dt,$r,$p,$m,'',$j,'Banking',$sid,$now,'Posted',$now,$now,NULL,'')";
            h.Parameters.AddWithValue("$id", entryId);
            h.Parameters.AddWithValue("$dt", request.Date.ToString("yyyy-MM-dd"));
            h.Parameters.AddWithValue("$r", request.Reference.Trim());
            if (hasMethod) h.Parameters.AddWithValue("$method", paymentMethod);
            h.Parameters.AddWithValue("$p", request.Payee.Trim());
            h.Parameters.AddWithValue("$m", request.Memo.Trim());
            h.Parameters.AddWithValue("$j", request.Job.Trim());
            // A new post references itself; a correction replacement references the original
            // entry.
            h.Parameters.AddWithValue("$sid", string.IsNullOrWhiteSpace(correctedFromEntryId) ? entryId : correctedFromEntryId);
            h.Parameters.AddWithValue("$now", now);
            // Exactly one row must be inserted, otherwise the call fails and the transaction is
            // never committed.
            if (h.ExecuteNonQuery() != 1) throw new InvalidOperationException("IxvoLor could not post the banking journal entry.");
        }

        // Validate guarantees exactly one of Increase or Decrease is positive, so the else
        // branches mean a decrease. Example: a checking deposit with Increase 250 debits the
        // account 250 and credits the offset 250; a credit-card charge with Increase 250 credits
        // the card 250 and debits the offset.
        var amount = Amount(request);
        double acctDebit = 0, acctCredit = 0, offsetDebit = 0, offsetCredit = 0;
        if (!request.IsCreditCard)
        {
            if (request.Increase > 0) { acctDebit = amount; offsetCredit = amount; }
            else { acctCredit = amount; offsetDebit = amount; }
        }
        else
        {
            if (request.Increase > 0) { acctCredit = amount; offsetDebit = amount; }
            else { acctDebit = amount; offsetCredit = amount; }
        }

        InsertLine(c, tx, entryId, 1, request.AccountGl, acctDebit, acctCredit);
        InsertLine(c, tx, entryId, 2, request.OffsetGl, offsetDebit, offsetCredit);

        return entryId;
    }

    private static void InsertLine(SqliteConnection c, SqliteTransaction tx, string entryId, int lineNo, string gl, double debit, double credit)
    {
        using var l = c.CreateCommand();
        l.Transaction = tx;
        l.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";
        l.Parameters.AddWithValue("$e", entryId);
        l.Parameters.AddWithValue("$n", lineNo);
        l.Parameters.AddWithValue("$g", gl);
        l.Parameters.AddWithValue("$d", debit);
        l.Parameters.AddWithValue("$c", credit);
        if (l.ExecuteNonQuery() != 1) throw new InvalidOperationException("IxvoLor could not write the banking journal line.");
    }

    /// <summary>
    /// With one positive column, Max returns it: Increase 0 and Decrease 80.5 give 80.5.
    /// </summary>
    private static double Amount(BankingTransactionRequest request) => Math.Max(request.Increase, request.Decrease);

    private static void Validate(BankingTransactionRequest request, bool requireReason)
    {
        // IsNullOrWhiteSpace also covers null, so the Trim calls below cannot see a null GL.
        if (string.IsNullOrWhiteSpace(request.AccountGl) || string.IsNullOrWhiteSpace(request.OffsetGl))
            throw new InvalidOperationException("Select the register account and Category / Offset GL.");
        // Compared trimmed and case-insensitively, so " 1000 " and "1000" count as the same
        // account.
        if (string.Equals(request.AccountGl.Trim(), request.OffsetGl.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Category / Offset GL cannot be the same as the register account.");
        // Zero and negative values count as empty: Increase -5 with Decrease 0 is rejected, while
        // Increase 10 with Decrease -5 passes with amount 10.
        if ((request.Increase <= 0 && request.Decrease <= 0) || (request.Increase > 0 && request.Decrease > 0))
            throw new InvalidOperationException("Enter an amount in exactly one register amount column.");

        var method = NormalizePaymentMethod(request.PaymentMethod);
        // The normalized value is compared, so "check" or " CHECK " also trigger these rules.
        if (method == "Check")
        {
            if (string.IsNullOrWhiteSpace(request.Reference))
                throw new InvalidOperationException("Check # is required when Payment Type is Check.");
            if (request.Decrease <= 0)
                throw new InvalidOperationException("A manual Check must be entered as a payment / decrease, not a deposit.");
        }
        // Only ACH forbids a reference; Other accepts one freely.
        if (method == "ACH" && !string.IsNullOrWhiteSpace(request.Reference))
            throw new InvalidOperationException("ACH transactions do not use a Check #. Clear the reference or choose Other.");

        // Only corrections require a reason of at least three trimmed characters.
        if (requireReason && (request.Reason ?? "").Trim().Length < 3)
            throw new InvalidOperationException("Enter a short reason for the banking correction.");
    }

    /// <summary>
    /// Any unrecognized, empty or null value becomes "Other", even though the request record
    /// defaults to "ACH".
    /// </summary>
    private static string NormalizePaymentMethod(string? value)
    {
        var method = (value ?? "").Trim();
        return method.Equals("Check", StringComparison.OrdinalIgnoreCase) ? "Check"
            : method.Equals("ACH", StringComparison.OrdinalIgnoreCase) ? "ACH"
            : "Other";
    }

    /// <summary>
    /// Sums three counts for the same GL and trimmed reference: manual Banking entries with a line
    /// on that GL (whatever their payment method), vendor check payments from it, and checks in
    /// posted payroll runs paid from it. An empty $skip excludes nothing; otherwise the corrected
    /// original is left out.
    /// </summary>
    private static void EnsureUniqueCheckNumber(SqliteConnection c, SqliteTransaction tx, string accountGl, string reference, string? correctedFromEntryId)
    {
        var checkNumber = (reference ?? "").Trim();
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = @"SELECT
(SELECT COUNT(*) FROM JournalEntries e JOIN JournalLines l ON l.EntryId=e.Id WHERE e.Source='Banking' AND l.GL=$gl AND TRIM(COALESCE(e.Ref,''))=$ref AND ($skip='' OR e.Id<>$skip))
+(SELECT COUNT(*) FROM VendorPayments WHERE Method='Check' AND PaidFromGL=$gl AND TRIM(COALESCE(Reference,''))=$ref)
+(SELECT COUNT(*) FROM PayrollEntries pe JOIN PayrollRuns pr ON pr.Id=pe.PayrollRunId WHERE pr.Status='Posted' AND pr.PaymentMethod='Check' AND pr.PaidFromGL=$gl AND TRIM(COALESCE(pe.CheckNumber,''))=$ref)";
        q.Parameters.AddWithValue("$gl", accountGl.Trim());
        q.Parameters.AddWithValue("$ref", checkNumber);
        q.Parameters.AddWithValue("$skip", correctedFromEntryId ?? "");
        // A null scalar is treated as zero; any positive total means the number is taken.
        if (Convert.ToInt32(q.ExecuteScalar() ?? 0) > 0)
            throw new InvalidOperationException("Check # " + checkNumber + " has already been used for this checking account.");
    }

    private static bool HasColumn(SqliteConnection c, SqliteTransaction tx, string table, string column)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "PRAGMA table_info(" + table + ")";
        using var r = q.ExecuteReader();
        while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

/// <summary>
/// Increase and Decrease are alternative amount columns of which exactly one must be positive;
/// Reason is only demanded by Correct.
/// </summary>
public sealed record BankingTransactionRequest(
    DateTime Date,
    string Reference,
    string Payee,
    string Memo,
    string Job,
    string AccountGl,
    string OffsetGl,
    double Increase,
    double Decrease,
    bool IsCreditCard,
    string Reason = "",
    string PaymentMethod = "ACH");

/// <summary>
/// ReplacementEntryId is null when the result comes from Void.
/// </summary>
public sealed record BankingCorrectionResult(
    string OriginalEntryId,
    string ReversalEntryId,
    string? ReplacementEntryId);
