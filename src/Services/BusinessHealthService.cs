/*
 * Builds a business health snapshot by running a set of SQLite checks, each gated by a permission
 * flag, where each finding becomes an issue with a priority, severity, penalty points and a
 * navigation target. The A/R and A/P checks open their own connections so they can first probe
 * whether amount columns hold exact minor units and then choose matching balance expressions and
 * tolerances. FromIssues turns the collected issues into an ordered list, a 0–100 score, a rating
 * and a summary line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Friendly business-level risks.
/// </summary>
public sealed record BusinessHealthIssue(
    int Priority,
    string Severity,
    string Title,
    string Detail,
    int Points,
    string ActionText,
    string Target);

/// <summary>
/// Result of an analysis: Score is clamped to 0–100, and Issues is the sorted list that produced
/// it.
/// </summary>
public sealed record BusinessHealthSnapshot(int Score, string Rating, string Summary, IReadOnlyList<BusinessHealthIssue> Issues);

public static class BusinessHealthService
{
    /// <summary>
    /// Each flag enables only its own checks; the draft check uses canAr and canAp, jobs also need
    /// BusinessProfileService.UsesJobs, and inventory runs only for the "General Business" profile.
    /// </summary>
    public static BusinessHealthSnapshot Analyze(bool canAr, bool canAp, bool canJobs, bool canInventory, bool canAccounting, bool canSettings)
    {
        var issues = new List<BusinessHealthIssue>();
        // ISO yyyy-MM-dd with the invariant culture so SQLite date() can compare it with stored
        // dates, whatever the user's locale.
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        if (canAccounting)
        {
            // Debits minus credits in minor units over Posted and Reversed entries, converted to
            // dollars; for example, 10000 debits against 9950 credits gives 0.50, which exceeds
            // the one-cent allowance and adds 30 points.
            var tb = Convert.ToDouble(Database.Scalar(@"
SELECT COALESCE(SUM(l.DebitMinor-l.CreditMinor),0)/100.0 FROM JournalLines l JOIN JournalEntries e ON e.Id=l.EntryId WHERE e.Status IN ('Posted','Reversed')") ?? 0.0);
            if (Math.Abs(tb) > 0.01)
                issues.Add(new(0, "CRITICAL", "Trial balance is out of balance", $"Journal debits and credits differ by {Math.Abs(tb):C2}. This should be reviewed before relying on financial reports.", 30, "Review Accounting Controls", "Controls"));
        }

        if (canAr)
        {
            using var ar = Database.Open();
            var invoiceDollarsExact = SalesArMoneyCompatibility.UsesExactMinorUnits(ar, "Invoices", "AmountMinor");
            var paymentDollarsExact = SalesArMoneyCompatibility.UsesExactMinorUnits(ar, "PaymentApplications", "AmountMinor");
            // Exact integer arithmetic is used only when both invoices and payment applications
            // store minor units; if either does not, both sides go through the Dollars expressions
            // so the subtraction uses matching units.
            var pairedDollarsExact = invoiceDollarsExact && paymentDollarsExact;
            var invoiceDollars = SalesArMoneyCompatibility.Dollars(invoiceDollarsExact, "Amount", "AmountMinor", "i");
            var paymentDollars = SalesArMoneyCompatibility.Dollars(paymentDollarsExact, "Amount", "AmountMinor", "pa");
            var balanceExpr = pairedDollarsExact
                ? "(i.AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0))"
                : $"({invoiceDollars}-COALESCE((SELECT SUM({paymentDollars}) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0))";
            // With integer minor units any positive balance counts; with dollar amounts a balance
            // of 0.004 or less is not treated as owed.
            var dollarTolerance = pairedDollarsExact ? "0" : "0.004";

            using var count = ar.CreateCommand();
            // Counts posted, non-void, non-reversed invoices (an empty DocumentType counts as
            // Invoice) whose due date, or invoice date when no due date is set, is before today
            // and whose balance is above the tolerance.
            count.CommandText = @"
SELECT COUNT(*) FROM (
    SELECT i.Id, " + balanceExpr + @" AS Balance
    FROM Invoices i
    WHERE COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
      AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
      AND date(COALESCE(NULLIF(i.DueDate,''),i.Date)) < date($today)
) x WHERE x.Balance > " + dollarTolerance;
            count.Parameters.AddWithValue("$today", today);
            var n = Convert.ToInt32(count.ExecuteScalar() ?? 0);

            using var sum = ar.CreateCommand();
            // Uses the same filter as the count; only the exact branch divides by 100.0 because
            // balanceExpr is then in minor units.
            sum.CommandText = $@"
SELECT {(pairedDollarsExact ? "COALESCE(SUM(Balance),0)/100.0" : "COALESCE(SUM(Balance),0)")} FROM (
    SELECT {balanceExpr} AS Balance
    FROM Invoices i
    WHERE COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
      AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
      AND date(COALESCE(NULLIF(i.DueDate,''),i.Date)) < date($today)
) x WHERE x.Balance > {dollarTolerance}";
            sum.Parameters.AddWithValue("$today", today);
            var amount = Convert.ToDouble(sum.ExecuteScalar() ?? 0.0);
            // Points grow by two per invoice from a base of five and cap at 20, so 3 overdue
            // invoices cost 11 and 8 or more cost 20.
            if (n > 0) issues.Add(new(1, "ATTENTION", "Customers owe overdue money", $"{n:N0} overdue invoice{(n == 1 ? "" : "s")} total {amount:C2}.", Math.Min(20, 5 + n * 2), "Review overdue A/R", "Sales"));
        }

        if (canAp)
        {
            using var ap = Database.Open();
            var billDollarsExact = ApMoneyCompatibility.UsesExactMinorUnits(ap, "VendorBills");
            var paymentDollarsExact = ApMoneyCompatibility.UsesExactMinorUnits(ap, "VendorPaymentApplications");
            var pairedDollarsExact = billDollarsExact && paymentDollarsExact;
            // Only applications from payments whose status is Posted, or missing, reduce a bill's
            // balance.
            var balanceExpr = pairedDollarsExact
                ? "(b.AmountMinor-COALESCE((SELECT SUM(a.AmountMinor) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0))"
                : "(b.Amount-COALESCE((SELECT SUM(a.Amount) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0))";
            var dollarTolerance = pairedDollarsExact ? "0" : "0.004";

            using var count = ap.CreateCommand();
            count.CommandText = @"
SELECT COUNT(*) FROM (
    SELECT b.Id, " + balanceExpr + @" AS Balance
    FROM VendorBills b
    WHERE COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Void','Reversed','Voided','Corrected')
      AND date(COALESCE(NULLIF(b.DueDate,''),b.Date)) < date($today)
) x WHERE x.Balance > " + dollarTolerance;
            count.Parameters.AddWithValue("$today", today);
            var n = Convert.ToInt32(count.ExecuteScalar() ?? 0);

            using var sum = ap.CreateCommand();
            sum.CommandText = $@"
SELECT {(pairedDollarsExact ? "COALESCE(SUM(Balance),0)/100.0" : "COALESCE(SUM(Balance),0)")} FROM (
    SELECT {balanceExpr} AS Balance
    FROM VendorBills b
    WHERE COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Void','Reversed','Voided','Corrected')
      AND date(COALESCE(NULLIF(b.DueDate,''),b.Date)) < date($today)
) x WHERE x.Balance > {dollarTolerance}";
            sum.Parameters.AddWithValue("$today", today);
            var amount = Convert.ToDouble(sum.ExecuteScalar() ?? 0.0);
            if (n > 0) issues.Add(new(1, "ATTENTION", "Vendor bills are past due", $"{n:N0} past-due bill{(n == 1 ? "" : "s")} total {amount:C2}.", Math.Min(20, 5 + n * 2), "Review bills", "Purchases"));
        }

        if (canJobs && BusinessProfileService.UsesJobs)
        {
            // Completed jobs count when no non-void, non-reversed invoice carries their JobNo in
            // its Job column; each costs 3 points, up to 15.
            var completeNotBilled = Convert.ToInt32(Database.Scalar(@"
SELECT COUNT(*) FROM Jobs j
WHERE COALESCE(j.Status,'')='Completed'
  AND NOT EXISTS (
      SELECT 1 FROM Invoices i
      WHERE COALESCE(i.Job,'')=j.JobNo
        AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
        AND COALESCE(i.Status,'') NOT IN ('Void','Reversed'))") ?? 0);
            if (completeNotBilled > 0)
                issues.Add(new(1, "OPPORTUNITY", "Completed work is ready to invoice", $"{completeNotBilled:N0} completed job{(completeNotBilled == 1 ? " is" : "s are")} not yet tied to an invoice.", Math.Min(15, completeNotBilled * 3), "Create invoices", "Jobs"));
        }

        if (canInventory && BusinessProfileService.Current == "General Business")
        {
            // Counts active items (a null Active counts as active) that track inventory, have a
            // positive reorder point, and have stock at or below it; 2 points each, up to 10.
            var low = Convert.ToInt32(Database.Scalar(@"
SELECT COUNT(*) FROM ServiceItems
WHERE COALESCE(Active,1)=1 AND COALESCE(TrackInventory,0)=1
  AND COALESCE(ReorderPoint,0)>0 AND COALESCE(QtyOnHand,0)<=COALESCE(ReorderPoint,0)") ?? 0);
            if (low > 0)
                issues.Add(new(2, "ATTENTION", "Inventory needs attention", $"{low:N0} tracked item{(low == 1 ? " is" : "s are")} at or below the reorder point.", Math.Min(10, low * 2), "Review inventory", "Inventory"));
        }

        // Unposted, non-void drafts dated at least 14 days before today are pooled across invoices
        // and bills; one point each, capped at 8, and the target is Sales whenever A/R is allowed.
        var draftCount = 0;
        if (canAr) draftCount += Convert.ToInt32(Database.Scalar(@"
SELECT COUNT(*) FROM Invoices
WHERE COALESCE(NULLIF(DocumentType,''),'Invoice')='Invoice'
  AND COALESCE(PostedEntryId,'')='' AND COALESCE(Status,'') NOT IN ('Void','Reversed')
  AND date(Date) <= date($today,'-14 day')", ("$today", today)) ?? 0);
        if (canAp) draftCount += Convert.ToInt32(Database.Scalar(@"
SELECT COUNT(*) FROM VendorBills
WHERE COALESCE(PostedEntryId,'')='' AND COALESCE(Status,'') NOT IN ('Void','Reversed')
  AND date(Date) <= date($today,'-14 day')", ("$today", today)) ?? 0);
        if (draftCount > 0)
            issues.Add(new(3, "REVIEW", "Old drafts are still open", $"{draftCount:N0} invoice or bill draft{(draftCount == 1 ? " is" : "s are")} at least 14 days old.", Math.Min(8, draftCount), "Finish old drafts", canAr ? "Sales" : "Purchases"));

        if (canSettings)
        {
            var lastPath = BackupService.GetLatestBackupPath();
            // A blank or missing latest backup path is reported as no backup and costs 10 points.
            if (string.IsNullOrWhiteSpace(lastPath))
                issues.Add(new(2, "PROTECTION", "No company backup was found", "Create a verified IxvoLor backup so the company can be recovered if the workstation fails.", 10, "Open Backup & Restore", "Settings"));
            else
            {
                // Age comes from the backup file's last write time; past 7 days it adds 5 points,
                // and the message shows whole days via Math.Floor.
                var age = DateTime.Now - File.GetLastWriteTime(lastPath);
                if (age.TotalDays > 7) issues.Add(new(3, "PROTECTION", "Company backup is getting old", $"The latest backup is {Math.Floor(age.TotalDays):N0} days old.", 5, "Create a fresh backup", "Settings"));
            }
        }

        return FromIssues(issues);
    }

    public static BusinessHealthSnapshot FromIssues(IEnumerable<BusinessHealthIssue> source)
    {
        // Lower Priority sorts first, so the critical trial balance issue leads; ties put heavier
        // penalties first, then order by title.
        var ordered = source.OrderBy(x => x.Priority).ThenByDescending(x => x.Points).ThenBy(x => x.Title).ToList();
        // Negative points are ignored and the total is clamped; for example, 30 + 20 + 10 penalty
        // points gives a score of 40.
        var score = Math.Clamp(100 - ordered.Sum(x => Math.Max(0, x.Points)), 0, 100);
        // Bands are 90+ Strong, 75–89 Watch, 60–74 Needs Attention, and below 60 Action Needed;
        // the example score of 40 is Action Needed.
        var rating = score >= 90 ? "Strong" : score >= 75 ? "Watch" : score >= 60 ? "Needs Attention" : "Action Needed";
        var summary = ordered.Count == 0 ? "Nothing detected needs attention right now." : $"{ordered.Count:N0} item{(ordered.Count == 1 ? "" : "s")} can improve the health of the business or books.";
        return new(score, rating, summary, ordered);
    }
}
