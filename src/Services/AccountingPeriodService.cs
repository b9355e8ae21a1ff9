using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Posting-date locks for closed monthly accounting periods.
/// </summary>
public static class AccountingPeriodService
{
    /// <summary>Last day of the month containing <paramref name="date"/>.</summary>
    public static DateTime MonthEnd(DateTime date)
        => new(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));

    public static bool IsClosed(DateTime date)
    {
        using var c = Database.Open();
        return IsClosed(c, null, date);
    }

    public static bool IsClosed(SqliteConnection c, DateTime date)
        => IsClosed(c, null, date);

    /// <summary>
    /// Pass the caller's transaction so the check sees rows it has written but not yet committed.
    /// </summary>
    public static bool IsClosed(SqliteConnection c, SqliteTransaction? tx, DateTime date)
    {
        // Every date in a month maps to the same month-end key, so a lock covers the whole month;
        // the key is compared as text in yyyy-MM-dd form.
        string me = MonthEnd(date).ToString("yyyy-MM-dd");
        using var q = c.CreateCommand();
        q.Transaction = tx;
        // A reopened period keeps its row with ReopenedAt set, so only rows with no reopen time
        // count as locks.
        q.CommandText = "SELECT COUNT(*) FROM ClosedPeriods WHERE MonthEnd=$m AND ReopenedAt IS NULL";
        q.Parameters.AddWithValue("$m", me);
        return System.Convert.ToInt32(q.ExecuteScalar() ?? 0) > 0;
    }

    public static void EnsureOpen(DateTime date, string action)
    {
        using var c = Database.Open();
        EnsureOpenCore(c, null, date, action);
    }

    public static void EnsureOpen(SqliteConnection c, DateTime date, string action)
        => EnsureOpenCore(c, null, date, action);

    /// <summary>Check the close lock on the caller's own connection/transaction.</summary>
    public static void EnsureOpen(SqliteConnection c, SqliteTransaction tx, DateTime date, string action)
        => EnsureOpenCore(c, tx, date, action);

    private static void EnsureOpenCore(SqliteConnection c, SqliteTransaction? tx, DateTime date, string action)
    {
        // The message names the month and year, for example "March 2024 is closed. Reopen the
        // accounting period before posting."
        if (IsClosed(c, tx, date))
            throw new InvalidOperationException(
                $"{date:MMMM yyyy} is closed. Reopen the accounting period before {action}.");
    }

    /// <summary>The latest month-end that is closed and not reopened, or null.</summary>
    public static DateTime? LatestClosedMonthEnd()
    {
        var last = Database.Scalar(
            "SELECT MAX(MonthEnd) FROM ClosedPeriods WHERE ReopenedAt IS NULL")?.ToString();
        // An empty table gives a null MAX, which fails to parse and returns null.
        return DateTime.TryParse(last, out var d) ? d.Date : null;
    }

    /// <summary>The next month-end the close command should offer, or null.
    /// Anchored on the newest close: if it is still closed the following month
    /// is offered, if it was reopened that same month is offered again.</summary>
    public static DateTime? NextSequentialCloseMonth()
    {
        using var c = Database.Open(); using var q = c.CreateCommand();
        // Ordering by date() rather than the raw text keeps the newest close first even if stored
        // values differ in format.
        q.CommandText = "SELECT MonthEnd,COALESCE(ReopenedAt,'') FROM ClosedPeriods ORDER BY date(MonthEnd) DESC LIMIT 1";
        using var r = q.ExecuteReader();
        // Example: newest row 2024-03-31 still closed offers 2024-04-30; if it was reopened,
        // 2024-03-31 is offered again.
        return !r.Read() || !DateTime.TryParse(r.GetString(0), out var latest)
            ? null
            : string.IsNullOrWhiteSpace(r.GetString(1)) ? MonthEnd(latest.AddMonths(1)) : MonthEnd(latest);
    }
}
