/*
 * Builds a per-job profitability report for an inclusive date range. Load normalizes the dates,
 * checks the Reports/View permission and runs one SQLite query that returns each job's billed
 * revenue and COGS direct cost, then maps every result row into a ProfitabilityJobRow. TableExists
 * decides at run time which SQL fragments are spliced into that query, so the same code works
 * whether or not JobExpectedCosts exists. SafeDouble and SafeLong turn SQL nulls into zero while
 * rows are read.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class JobProfitabilityService
{
    public static IReadOnlyList<ProfitabilityJobRow> Load(DateTime from, DateTime to)
    {
        // Dropping the time of day makes the range whole days, matching the date() comparisons in
        // SQL; for example, 5 March 17:30 to 5 March 09:00 becomes a valid one-day range instead
        // of throwing.
        from = from.Date;
        to = to.Date;
        if (to < from) throw new InvalidOperationException("To date cannot be earlier than From date.");
        PermissionService.Demand(PermissionService.Code("Reports", "View"), "view job profitability");
        using var connection = Database.Open();
        // Without the table, the four expected-cost columns are selected as literal zeros, so the
        // reader loop still finds them at positions 6 to 9.
        var hasExpectedCosts = TableExists(connection, "JobExpectedCosts");
        // Billed revenue uses posted invoices only. Draft and void invoices are intentionally excluded.
        string expectedSelect = hasExpectedCosts ? @"  COALESCE((SELECT SUM(ExpectedAmountMinor) FROM JobExpectedCosts ec WHERE ec.JobNo=j.JobNo),0) AS ExpectedCostMinor,
  COALESCE((SELECT SUM(ExpectedAmountMinor) FROM JobExpectedCosts ec WHERE ec.JobNo=j.JobNo AND ec.Status='Expected'),0) AS OutstandingExpectedMinor,
  COALESCE((SELECT SUM(COALESCE(ActualAmountMinor,0)) FROM JobExpectedCosts ec WHERE ec.JobNo=j.JobNo AND ec.Status='Matched'),0) AS MatchedActualMinor,
  COALESCE((SELECT SUM(COALESCE(VarianceMinor,0)) FROM JobExpectedCosts ec WHERE ec.JobNo=j.JobNo AND ec.Status='Matched'),0) AS VarianceMinor"
            : @"  0 AS ExpectedCostMinor,
  0 AS OutstandingExpectedMinor,
  0 AS MatchedActualMinor,
  0 AS VarianceMinor";
        // With the table, any job that has expected-cost rows is listed, and those rows are not
        // date filtered; without it, a job appears only through revenue or direct cost in the
        // range.
        string expectedPredicate = hasExpectedCosts ? "   OR EXISTS(SELECT 1 FROM JobExpectedCosts ec WHERE ec.JobNo=j.JobNo)" : string.Empty;

        using var command = connection.CreateCommand();
        // Revenue sums invoice line amounts as stored, while direct cost sums debit minus credit
        // in minor units and divides by 100.0, so a COGS debit of 2500 reports 25.00. Reversed
        // entries are counted alongside their Posted reversals, so a cost reversed within the
        // range nets to zero. The WHERE clause repeats both subqueries and treats an absolute
        // total of 0.004 or less as zero, so a job netting 0.003 is omitted.
        command.CommandText = $@"
SELECT j.JobNo,j.Date,COALESCE(j.Customer,''),COALESCE(j.Status,''),
  COALESCE((
    SELECT SUM(il.Amount)
    FROM Invoices i
    JOIN InvoiceLines il ON il.InvoiceId=i.Id
    WHERE i.Job=j.JobNo
      AND COALESCE(i.DocumentType,'Invoice')='Invoice'
      AND COALESCE(i.PostedEntryId,'')<>''
      AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
      AND date(i.Date) BETWEEN date($from) AND date($to)
  ),0) AS Revenue,
  COALESCE((
    SELECT SUM(jl.DebitMinor-jl.CreditMinor)/100.0
    FROM JournalEntries je
    JOIN JournalLines jl ON jl.EntryId=je.Id
    JOIN Accounts a ON a.Number=jl.GL
    WHERE je.Job=j.JobNo
      AND je.Status IN ('Posted','Reversed')
      AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen')
      AND a.Type='COGS'
      AND date(je.Date) BETWEEN date($from) AND date($to)
  ),0) AS DirectCost,
{expectedSelect}
FROM Jobs j
WHERE ABS(COALESCE((
    SELECT SUM(il.Amount)
    FROM Invoices i
    JOIN InvoiceLines il ON il.InvoiceId=i.Id
    WHERE i.Job=j.JobNo
      AND COALESCE(i.DocumentType,'Invoice')='Invoice'
      AND COALESCE(i.PostedEntryId,'')<>''
      AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
      AND date(i.Date) BETWEEN date($from) AND date($to)
  ),0)) > 0.004
   OR ABS(COALESCE((
    SELECT SUM(jl.DebitMinor-jl.CreditMinor)/100.0
    FROM JournalEntries je
    JOIN JournalLines jl ON jl.EntryId=je.Id
    JOIN Accounts a ON a.Number=jl.GL
    WHERE je.Job=j.JobNo
      AND je.Status IN ('Posted','Reversed')
      AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen')
      AND a.Type='COGS'
      AND date(je.Date) BETWEEN date($from) AND date($to)
  ),0)) > 0.004
{expectedPredicate}
ORDER BY date(j.Date),j.JobNo";
        // Invariant yyyy-MM-dd text lets SQLite's date() read the bounds whatever the machine
        // culture, and BETWEEN includes both ends.
        command.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        var rows = new List<ProfitabilityJobRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            DateTime? jobDate = null;
            // A null or unparseable job date leaves JobDate null rather than failing the whole
            // report.
            if (!reader.IsDBNull(1) && DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                jobDate = parsedDate.Date;
            rows.Add(new ProfitabilityJobRow
            {
                JobNo=reader.GetString(0),
                JobDate=jobDate,
                Customer=reader.GetString(2),
                Status=reader.GetString(3),
                Revenue=SafeDouble(reader.GetValue(4)),
                DirectCost=SafeDouble(reader.GetValue(5)),
                ExpectedCostMinor=SafeLong(reader.GetValue(6)),
                OutstandingExpectedMinor=SafeLong(reader.GetValue(7)),
                MatchedActualMinor=SafeLong(reader.GetValue(8)),
                VarianceMinor=SafeLong(reader.GetValue(9))
            });
        }
        return rows;
    }

    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name LIMIT 1";
        command.Parameters.AddWithValue("$name", tableName);
        // ExecuteScalar gives null when no row matches, so any result means the table is present.
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Accepts whatever numeric type SQLite returned, integer or real, and maps null or DBNull to
    /// 0.
    /// </summary>
    private static double SafeDouble(object? value) => value is null || Convert.IsDBNull(value) ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);

    private static long SafeLong(object? value) => value is null || Convert.IsDBNull(value) ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
}
