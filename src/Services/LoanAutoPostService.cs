/*
 * Posts scheduled loan payments for active debts flagged for automatic posting, up to a cutoff
 * date that defaults to today. PostDuePayments gathers the flagged debt ids. PostDebt then handles
 * each debt on its own connection: it reads the balance and the payment count, then walks due
 * dates produced by DueDate. For each due date it writes, in one transaction, a journal entry with
 * three lines, a DebtPayments row, an optional Paid status and an audit record. The stored payment
 * count positions the schedule, so every payment found or posted advances it by one month.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class LoanAutoPostService
{
    public static int PostDuePayments(DateTime? throughDate = null)
    {
        // Fails before any database work when nobody is signed in.
        if (!SessionService.IsAuthenticated) throw new UnauthorizedAccessException("Sign in to IxvoLor before automatic loan payments can post.");
        // The time part is dropped so that a payment due on the cutoff day itself still qualifies.
        var through = (throughDate ?? DateTime.Today).Date;
        var debtIds = new List<string>();
        // Ids are read and this connection is closed before posting begins, because each debt
        // opens its own connection.
        using (var c = Database.Open())
        using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT Id FROM Debts WHERE Status='Active' AND COALESCE(AutoPost,0)=1 ORDER BY Lender";
            using var r = q.ExecuteReader();
            while (r.Read()) debtIds.Add(r.GetString(0));
        }
        int posted = 0;
        foreach (var debtId in debtIds) posted += PostDebt(debtId, through);
        return posted;
    }

    private static int PostDebt(string debtId, DateTime through)
    {
        using var c = Database.Open();
        using var q = c.CreateCommand();
        // Principal paid and payment count come from subqueries over every DebtPayments row for
        // the debt. PaymentDay defaults to 1.
        q.CommandText = "SELECT Lender,OriginalPrincipal,InterestRate,PaymentAmount,COALESCE(FirstPaymentDate,''),LiabilityGL,PaidFromGL,COALESCE(PaymentDay,1),COALESCE((SELECT SUM(PrincipalAmount) FROM DebtPayments p WHERE p.DebtId=d.Id),0),COALESCE((SELECT COUNT(*) FROM DebtPayments p WHERE p.DebtId=d.Id),0) FROM Debts d WHERE Id=$id";
        q.Parameters.AddWithValue("$id", debtId);
        using var r = q.ExecuteReader();
        // An id that no longer exists posts nothing.
        if (!r.Read()) return 0;
        var lender = r.GetString(0);
        var original = Convert.ToDecimal(r.GetDouble(1));
        var rate = Convert.ToDecimal(r.GetDouble(2));
        var pay = Convert.ToDecimal(r.GetDouble(3));
        // A missing first payment date (empty through COALESCE) or one that cannot be parsed skips
        // the debt.
        if (!DateTime.TryParse(r.GetString(4), out var first)) return 0;
        var liability = r.GetString(5);
        var from = r.GetString(6);
        // Clamped to 1–31 here; DueDate also caps it at the length of each month.
        var day = Math.Clamp(r.GetInt32(7), 1, 31);
        var paid = Convert.ToDecimal(r.GetDouble(8));
        var count = r.GetInt32(9);
        // The reader must be closed before the same connection runs further commands.
        r.Close();
        var remaining = Math.Max(0m, original - paid);
        // With count payments already on file, this is the due date of the next unpaid
        // installment.
        var due = DueDate(first, count, day);
        int made = 0;
        int guard = 0;
        // Stops when the balance is within half a cent, when the due date passes the cutoff, or
        // after 36 passes in one call. Passes skipped as duplicates also count toward the 36.
        while (remaining > 0.004m && due <= through && guard++ < 36)
        {
            // A closed period stops the whole debt, so later due dates are not tried in this call.
            if (AccountingPeriodService.IsClosed(due))
            {
                AuditService.Log("SKIP", "Debt", lender, $"Automatic loan payment due {due:MM/dd/yyyy} was not posted because the period is closed.");
                break;
            }
            using (var dupe = c.CreateCommand())
            {
                dupe.CommandText = "SELECT COUNT(*) FROM DebtPayments WHERE DebtId=$id AND date(Date)=date($d)";
                dupe.Parameters.AddWithValue("$id", debtId);
                dupe.Parameters.AddWithValue("$d", due.ToString("yyyy-MM-dd"));
                // A payment already dated on this due date counts as that installment, so the
                // schedule advances without posting.
                if (Convert.ToInt32(dupe.ExecuteScalar() ?? 0) > 0) { count++; due = DueDate(first, count, day); continue; }
            }
            // Monthly interest is the balance times annual rate / 12, rounded to cents; for
            // example, 10,000 at 6 gives 10000 × 0.005 = 50.00.
            var interest = Math.Round(remaining * (rate / 100m / 12m), 2, MidpointRounding.AwayFromZero);
            // With pay 500 and interest 50, the total is 500 and principal 450; with a remaining
            // 100 and interest 0.50, the total is capped to 100.50 and principal is 100.
            var totalPayment = Math.Min(pay, remaining + interest);
            var principal = totalPayment - interest;
            // A payment that only covers interest would never reduce the balance, so the debt is
            // logged and left.
            if (principal <= 0.004m) { AuditService.Log("ERROR", "Debt", lender, "Automatic loan payment is not large enough to cover monthly interest."); break; }
            principal = Math.Min(principal, remaining);
            totalPayment = principal + interest;
            var je = Guid.NewGuid().ToString();
            var pid = Guid.NewGuid().ToString();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var tx = c.BeginTransaction();
            // The period is checked again inside the transaction before anything is written.
            AccountingPeriodService.EnsureOpen(c, tx, due, "posting this automatic loan payment");
            using (var g = c.CreateCommand()) { g.Transaction = tx; g.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt) VALUES($id,$dt,'AUTO',$payee,$memo,'','','Loan Payment',$sid,$now,'Posted',$now,$now)";
                g.Parameters.AddWithValue("$id", je); g.Parameters.AddWithValue("$dt", due.ToString("yyyy-MM-dd")); g.Parameters.AddWithValue("$payee", lender); g.Parameters.AddWithValue("$memo", "Automatic loan payment — " + lender); g.Parameters.AddWithValue("$sid", debtId); g.Parameters.AddWithValue("$now", now); g.ExecuteNonQuery();
            }
            // Debits principal to the liability account and interest to 7010, and credits the
            // total to the paying account, so the debits equal the credits.
            InsertLine(c, tx, je, 1, liability, principal, 0m);
            InsertLine(c, tx, je, 2, "7010", interest, 0m);
            InsertLine(c, tx, je, 3, from, 0m, totalPayment);
            using (var d = c.CreateCommand())
            {
                d.Transaction = tx; d.CommandText = "INSERT INTO DebtPayments(Id,DebtId,Date,Reference,PaymentAmount,PrincipalAmount,InterestAmount,PaidFromGL,JournalEntryId,CreatedAt) VALUES($id,$debt,$dt,'AUTO',$pay,$principal,$interest,$from,$je,$now)";
                d.Parameters.AddWithValue("$id", pid); d.Parameters.AddWithValue("$debt", debtId); d.Parameters.AddWithValue("$dt", due.ToString("yyyy-MM-dd")); d.Parameters.AddWithValue("$pay", totalPayment); d.Parameters.AddWithValue("$principal", principal); d.Parameters.AddWithValue("$interest", interest); d.Parameters.AddWithValue("$from", from); d.Parameters.AddWithValue("$je", je); d.Parameters.AddWithValue("$now", now); d.ExecuteNonQuery();
            }
            remaining = Math.Max(0m, remaining - principal);
            // Marks the debt Paid within the same transaction once the balance is cleared.
            if (remaining <= 0.004m) using (var upd = c.CreateCommand()) { upd.Transaction=tx; upd.CommandText="UPDATE Debts SET Status='Paid',UpdatedAt=$now WHERE Id=$id"; upd.Parameters.AddWithValue("$now", now); upd.Parameters.AddWithValue("$id", debtId); upd.ExecuteNonQuery(); }
            AuditService.Log(c, tx, "AUTO POST", "Debt", lender, $"Due {due:MM/dd/yyyy}; payment {totalPayment:C2}; principal {principal:C2}; interest {interest:C2}");
            // The count advances only after the commit, moving the next due date one month on.
            tx.Commit(); made++; count++; due = DueDate(first, count, day);
        }
        return made;
    }

    /// <summary>
    /// Payment 0 falls on the first date itself. Payment n falls n months after the first date's
    /// month, on the chosen day capped to the month length; for example, day 31 with the first
    /// payment in January gives 28 or 29 for payment 1.
    /// </summary>
    private static DateTime DueDate(DateTime first, int paymentCount, int day)
    {
        if (paymentCount <= 0) return first.Date;
        // Starting from day 1 keeps AddMonths from clamping the day before the cap below is
        // applied.
        var nextMonth = new DateTime(first.Year, first.Month, 1).AddMonths(paymentCount);
        return new DateTime(nextMonth.Year, nextMonth.Month, Math.Min(day, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)));
    }

    /// <summary>
    /// Writes one journal line under the caller's transaction; the caller chooses the line numbers.
    /// </summary>
    private static void InsertLine(SqliteConnection c, SqliteTransaction tx, string entryId, int no, string gl, decimal debit, decimal credit)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";
        q.Parameters.AddWithValue("$e", entryId); q.Parameters.AddWithValue("$n", no); q.Parameters.AddWithValue("$g", gl); q.Parameters.AddWithValue("$d", debit); q.Parameters.AddWithValue("$c", credit); q.ExecuteNonQuery();
    }
}
