/*
 * Builds a profitability dashboard snapshot for a date range. After a permission check, it sums
 * posted journal lines by account type for the chosen range and for a comparison range picked from
 * the period preset. It then fills a twelve-month trend ending at the range's last month, pulls
 * job rows from JobProfitabilityService, groups them by customer and writes plain-text insights.
 * Build calls its loaders in a fixed order because the customer and insight steps read the jobs
 * and totals filled before them. The helpers for fiscal year start and low-margin threshold read
 * settings and fall back to defaults on bad values.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public static class ProfitabilityDashboardService
{
    /// <summary>
    /// With no preset the comparison is Custom, which means the immediately preceding range of the
    /// same number of days.
    /// </summary>
    public static ProfitabilityDashboardSnapshot Build(DateTime from, DateTime to)
        => Build(from, to, ProfitabilityPeriodPreset.Custom);

    public static ProfitabilityDashboardSnapshot Build(
        DateTime from,
        DateTime to,
        ProfitabilityPeriodPreset preset)
    {
        // Only the date parts are compared, so a same-day range whose start time is later than its
        // end time still passes.
        if (to.Date < from.Date)
        {
            throw new InvalidOperationException("To date cannot be earlier than From date.");
        }

        PermissionService.Demand(PermissionService.Code("Reports", "View"), "view profitability");
        // Dropping the time lets the SQL date() filters and the day-length arithmetic in
        // ResolveComparisonRange work on whole days.
        from = from.Date;
        to = to.Date;
        var comparison = ResolveComparisonRange(preset, from, to);

        var snapshot = new ProfitabilityDashboardSnapshot
        {
            From = from,
            To = to,
            PreviousFrom = comparison.From,
            PreviousTo = comparison.To,
            ComparisonLabel = comparison.ShortLabel,
            ComparisonNarrative = comparison.NarrativeLabel,
            Current = LoadPeriodTotals(from, to),
            Previous = LoadPeriodTotals(comparison.From, comparison.To),
            LowMarginAlertPercent = ResolveLowMarginAlertPercent()
        };
        // The trend always covers the twelve calendar months ending at the month of `to`, whatever
        // `from` is.
        LoadMonthlyTrend(snapshot, to);
        LoadJobs(snapshot, from, to);
        // This must run after LoadJobs because it groups snapshot.Jobs, and BuildInsights in turn
        // reads Jobs, Current and Previous.
        LoadCustomers(snapshot);
        BuildInsights(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Resolves the comparison period for each profitability preset.
    /// Calendar lookbacks clamp the day-of-month so leap/month-length edges stay valid.
    /// Custom ranges resolve to the immediately preceding range of the same length.
    /// </summary>
    public static ProfitabilityComparisonRange ResolveComparisonRange(
        ProfitabilityPeriodPreset preset,
        DateTime from,
        DateTime to)
    {
        // Normalized again here because this method is public and callers may pass times of day.
        from = from.Date;
        to = to.Date;
        if (to < from)
        {
            throw new InvalidOperationException("To date cannot be earlier than From date.");
        }

        DateTime previousFrom;
        DateTime previousTo;
        string shortLabel;
        string narrativeLabel;

        switch (preset)
        {
            case ProfitabilityPeriodPreset.CurrentMonth:
                {
                    var currentMonthStart = new DateTime(from.Year, from.Month, 1);
                    var priorMonthStart = currentMonthStart.AddMonths(-1);
                    var priorMonthDays = DateTime.DaysInMonth(priorMonthStart.Year, priorMonthStart.Month);
                    // Each end keeps its day number but is clamped to the prior month's length.
                    // For example, a from of the 31st of a month that follows a 28-day February
                    // becomes the 28th.
                    var dayFrom = Math.Min(from.Day, priorMonthDays);
                    var dayTo = Math.Min(to.Day, priorMonthDays);

                    previousFrom = new DateTime(priorMonthStart.Year, priorMonthStart.Month, dayFrom);
                    previousTo = new DateTime(priorMonthStart.Year, priorMonthStart.Month, dayTo);
                    // This happens when the range runs into a later month: from the 25th to the
                    // 5th of the next month gives prior-month days 25 and 5. The comparison then
                    // shrinks to the single day previousFrom.
                    if (previousTo < previousFrom)
                    {
                        previousTo = previousFrom;
                    }

                    shortLabel = $"vs {CompactRange(previousFrom, previousTo)}";
                    narrativeLabel = CompactRange(previousFrom, previousTo, includeYear: true);
                    break;
                }

            case ProfitabilityPeriodPreset.Ytd:
                // Both ends move back one year. ShiftYearSafe turns a leap-day end into the 28th
                // when the target year is not a leap year.
                previousFrom = ShiftYearSafe(from, -1);
                previousTo = ShiftYearSafe(to, -1);
                shortLabel = "vs same period last year";
                narrativeLabel = CompactRange(previousFrom, previousTo, includeYear: true);
                break;

            // The arithmetic is the same as Ytd and only the label differs. The fiscal start month
            // is not read here, so the caller's `from` is shifted exactly as given.
            case ProfitabilityPeriodPreset.FiscalYtd:
                previousFrom = ShiftYearSafe(from, -1);
                previousTo = ShiftYearSafe(to, -1);
                shortLabel = "vs same fiscal period last year";
                narrativeLabel = CompactRange(previousFrom, previousTo, includeYear: true);
                break;

            case ProfitabilityPeriodPreset.PreviousYear:
                previousFrom = ShiftYearSafe(from, -1);
                previousTo = ShiftYearSafe(to, -1);
                // When both prior ends fall in one year, the narrative is just that year;
                // otherwise it is a full range.
                shortLabel = $"vs {previousFrom:yyyy}";
                narrativeLabel = previousFrom.Year == previousTo.Year
                    ? previousFrom.ToString("yyyy", CultureInfo.InvariantCulture)
                    : CompactRange(previousFrom, previousTo, includeYear: true);
                break;

            // Custom, Last12Months and any other preset use the equal-length preceding range. For
            // example, the 10th to 19th of a month is 10 days, so the prior range runs from the
            // 31st of the month before to the 9th.
            case ProfitabilityPeriodPreset.Custom:
            default:
            {
                var lengthDays = (to - from).Days + 1;
                previousTo = from.AddDays(-1);
                previousFrom = previousTo.AddDays(-(lengthDays - 1));
                shortLabel = preset == ProfitabilityPeriodPreset.Last12Months
                    ? "vs prior 12 months"
                    : "vs prior period";
                narrativeLabel = CompactRange(previousFrom, previousTo, includeYear: true);
                break;
            }
        }

        return new ProfitabilityComparisonRange
        {
            From = previousFrom,
            To = previousTo,
            ShortLabel = shortLabel,
            NarrativeLabel = narrativeLabel
        };
    }

    public static int ResolveFiscalYearStartMonth()
    {
        // The setting is parsed as an invariant integer. Missing, unparseable or out-of-range
        // values fall back to January.
        if (!int.TryParse(
                SettingsService.Get("FiscalYearStartMonth", "1"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var month) ||
            month is < 1 or > 12)
        {
            return 1;
        }

        return month;
    }

    public static DateTime ResolveFiscalYearStart(DateTime asOf)
        => ResolveFiscalYearStart(asOf, ResolveFiscalYearStartMonth());

    public static DateTime ResolveFiscalYearStart(DateTime asOf, int startMonth)
    {
        // An out-of-range month falls back to January instead of reaching the DateTime
        // constructor, which would throw.
        if (startMonth is < 1 or > 12)
        {
            startMonth = 1;
        }

        asOf = asOf.Date;
        // With a start month of 7, an asOf in March gives July 1 of the previous year, while an
        // asOf in August gives July 1 of the same year.
        var year = asOf.Month >= startMonth ? asOf.Year : asOf.Year - 1;
        return new DateTime(year, startMonth, 1);
    }

    public static double ResolveLowMarginAlertPercent()
    {
        // Accepts invariant decimal text from 0 to 100 inclusive; anything else, including a
        // missing setting, gives 20.
        if (!double.TryParse(
                SettingsService.Get("LowMarginAlertPercent", "20"),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var percent) ||
            percent is < 0 or > 100)
        {
            return 20;
        }

        return percent;
    }

    public static bool IsJobNeedingAttention(ProfitabilityJobRow job, double lowMarginAlertPercent)
    {
        // Jobs with outstanding expected amounts are judged on projected profit and margin instead
        // of actuals.
        var profit = job.HasOutstandingExpected ? job.ProjectedProfit : job.Profit;
        var margin = job.HasOutstandingExpected ? job.ProjectedMarginPercent : job.MarginPercent;
        // A job is flagged for a loss below -0.004, or for positive revenue with a margin under
        // the threshold. Zero-revenue jobs can only be flagged by a loss. With threshold 20,
        // revenue 1000 and margin 15, the job is flagged.
        return profit < -0.004 || (job.Revenue > 0.004 && margin < lowMarginAlertPercent);
    }

    private static DateTime ShiftYearSafe(DateTime value, int years)
    {
        var year = value.Year + years;
        // Clamping the day keeps a leap-day value valid after the shift, so it becomes the 28th
        // rather than throwing.
        var day = Math.Min(value.Day, DateTime.DaysInMonth(year, value.Month));
        return new DateTime(year, value.Month, day);
    }

    /// <summary>
    /// Formats a date range compactly (e.g. "May 19–21", "Mar 3–Apr 2").
    /// Used for prior-period labels that need to be readable inside chips,
    /// tooltips, and same-period comparison text without overflowing the header.
    /// </summary>
    private static string CompactRange(DateTime from, DateTime to, bool includeYear = false)
    {
        // Ranges across months or years spell out both ends, and with includeYear each end carries
        // its own year.
        if (from.Date == to.Date)
        {
            return includeYear ? from.ToString("MMM d, yyyy", CultureInfo.InvariantCulture) : from.ToString("MMM d", CultureInfo.InvariantCulture);
        }

        if (from.Year == to.Year && from.Month == to.Month)
        {
            return includeYear
                ? $"{from:MMM d}–{to.Day}, {to:yyyy}"
                : $"{from:MMM d}–{to.Day}";
        }

        return includeYear
            ? $"{from:MMM d, yyyy}–{to:MMM d, yyyy}"
            : $"{from:MMM d}–{to:MMM d}";
    }

    private static ProfitabilityPeriodTotals LoadPeriodTotals(DateTime from, DateTime to)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        // Amounts are stored in minor units and divided by 100.0. Revenue and Other Income are
        // credit minus debit, and cost and expense types are debit minus credit, so each total is
        // positive in its normal direction. Reversed entries count along with Posted ones.
        // Year-end close and reopen sources are excluded, while entries with a null Source are
        // kept through COALESCE.
        cmd.CommandText = @"
SELECT
  COALESCE(SUM(CASE WHEN a.Type='Revenue' THEN jl.CreditMinor-jl.DebitMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='COGS' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='Expense' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='Other Expense' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='Other Income' THEN jl.CreditMinor-jl.DebitMinor ELSE 0 END),0)/100.0
FROM JournalLines jl
JOIN JournalEntries je ON je.Id=jl.EntryId
JOIN Accounts a ON a.Number=jl.GL
WHERE je.Status IN ('Posted','Reversed')
  AND date(je.Date) BETWEEN date($from) AND date($to)
  AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen')
  AND a.Type IN ('Revenue','Other Income','COGS','Expense','Other Expense')";
        cmd.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        // An aggregate without GROUP BY yields one row, and COALESCE makes each sum 0 when no
        // lines match. The empty return only covers a missing row.
        if (!r.Read())
        {
            return new ProfitabilityPeriodTotals();
        }

        return new ProfitabilityPeriodTotals
        {
            Revenue = SafeDouble(r.GetValue(0)),
            DirectCosts = SafeDouble(r.GetValue(1)),
            OperatingExpenses = SafeDouble(r.GetValue(2)),
            OtherExpenses = SafeDouble(r.GetValue(3)),
            OtherIncome = SafeDouble(r.GetValue(4))
        };
    }

    private static void LoadMonthlyTrend(ProfitabilityDashboardSnapshot snapshot, DateTime through)
    {
        var firstMonth = new DateTime(through.Year, through.Month, 1);
        // For a `through` in August, the months run from the previous September through August.
        // All twelve rows are seeded with zeros so months with no postings still appear.
        var start = firstMonth.AddMonths(-11);
        // The "yyyy-MM" keys match the strftime('%Y-%m') group key returned by the query.
        var rowsByKey = new Dictionary<string, ProfitabilityMonthRow>(StringComparer.OrdinalIgnoreCase);
        for (var month = start; month <= firstMonth; month = month.AddMonths(1))
        {
            var row = new ProfitabilityMonthRow { Month = month };
            rowsByKey[month.ToString("yyyy-MM", CultureInfo.InvariantCulture)] = row;
            snapshot.MonthlyTrend.Add(row);
        }

        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
SELECT strftime('%Y-%m',je.Date),
  COALESCE(SUM(CASE WHEN a.Type='Revenue' THEN jl.CreditMinor-jl.DebitMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='COGS' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='Expense' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='Other Expense' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0)/100.0,
  COALESCE(SUM(CASE WHEN a.Type='Other Income' THEN jl.CreditMinor-jl.DebitMinor ELSE 0 END),0)/100.0
FROM JournalLines jl
JOIN JournalEntries je ON je.Id=jl.EntryId
JOIN Accounts a ON a.Number=jl.GL
WHERE je.Status IN ('Posted','Reversed')
  AND date(je.Date) >= date($from)
  AND date(je.Date) < date($toExclusive)
  AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen')
  AND a.Type IN ('Revenue','Other Income','COGS','Expense','Other Expense')
GROUP BY strftime('%Y-%m',je.Date)
ORDER BY strftime('%Y-%m',je.Date)";
        cmd.Parameters.AddWithValue("$from", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The exclusive bound is the day after `through`, so the last month stops at `through`
        // instead of at month end.
        cmd.Parameters.AddWithValue("$toExclusive", through.Date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var key = r.IsDBNull(0) ? "" : r.GetString(0);
            // Keys not among the seeded months, including the empty key used for a null date, are
            // ignored.
            if (rowsByKey.TryGetValue(key, out var row))
            {
                row.Revenue = SafeDouble(r.GetValue(1));
                row.DirectCosts = SafeDouble(r.GetValue(2));
                row.OperatingExpenses = SafeDouble(r.GetValue(3));
                row.OtherExpenses = SafeDouble(r.GetValue(4));
                row.OtherIncome = SafeDouble(r.GetValue(5));
            }
        }
    }

    private static void LoadJobs(ProfitabilityDashboardSnapshot snapshot, DateTime from, DateTime to)
    {
        // Job rows come from JobProfitabilityService for the same normalized range.
        snapshot.Jobs.AddRange(JobProfitabilityService.Load(from, to));
    }

    private static void LoadCustomers(ProfitabilityDashboardSnapshot snapshot)
    {
        // Blank customer names are grouped under "(No customer)". Other names are trimmed and
        // compared case-insensitively, so spellings that differ only by case or surrounding spaces
        // merge. Groups are ordered by summed job Profit, highest first.
        foreach (var group in snapshot.Jobs
                     .GroupBy(x => string.IsNullOrWhiteSpace(x.Customer) ? "(No customer)" : x.Customer.Trim(), StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(g => g.Sum(x => x.Profit)))
        {
            snapshot.Customers.Add(new ProfitabilityCustomerRow
            {
                Customer = group.Key,
                Jobs = group.Count(),
                Revenue = group.Sum(x => x.Revenue),
                DirectCost = group.Sum(x => x.DirectCost)
            });
        }
    }

    private static void BuildInsights(ProfitabilityDashboardSnapshot snapshot)
    {
        // A change of exactly zero is reported as "increased". C0 formats with the current
        // culture's currency and no decimals.
        var direction = snapshot.ProfitChange >= 0 ? "increased" : "decreased";
        snapshot.Insights.Add($"Net profit {direction} {Math.Abs(snapshot.ProfitChange):C0} versus {snapshot.ComparisonNarrative}.");

        if (Math.Abs(snapshot.Previous.Revenue) > 0.005)
        {
            // Dividing by the absolute previous revenue keeps the direction of the change even
            // when previous revenue is negative. A previous revenue of 2000 with a change of +500
            // reads "up 25.0%".
            var pct = snapshot.RevenueChange / Math.Abs(snapshot.Previous.Revenue) * 100.0;
            snapshot.Insights.Add($"Revenue is {(pct >= 0 ? "up" : "down")} {Math.Abs(pct):0.0}% ({Math.Abs(snapshot.RevenueChange):C0}).");
        }
        else if (snapshot.Current.Revenue > 0.005)
        {
            snapshot.Insights.Add($"Revenue for this period is {snapshot.Current.Revenue:C0}; {snapshot.ComparisonNarrative} had no revenue.");
        }
        else
        {
            snapshot.Insights.Add("No posted revenue was recorded in this period.");
        }

        // Jobs with revenue at or below 0.005 are skipped so near-zero denominators cannot top the
        // list. Ties keep the first job in list order because LINQ ordering is stable.
        var bestMargin = snapshot.Jobs
            .Where(x => x.Revenue > 0.005)
            .OrderByDescending(x => x.MarginPercent)
            .FirstOrDefault();
        if (bestMargin is not null)
        {
            snapshot.Insights.Add($"Strongest job margin: {bestMargin.JobNo} · {bestMargin.Customer} · {bestMargin.MarginPercent:0.0}%.");
        }
        else
        {
            snapshot.Insights.Add("No job-linked posted revenue is available for a job-margin comparison in this period.");
        }
    }

    private static double SafeDouble(object? value)
        => value == null || value == DBNull.Value ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
}
