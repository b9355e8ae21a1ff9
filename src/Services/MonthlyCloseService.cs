/*
 * Works out what month-end close work is outstanding and decides whether to prompt for it at app
 * start. ShouldPrompt checks permissions and the read-only license, then the completed, skipped
 * and snoozed settings, and finally asks GetSummary whether any tasks exist. GetSummary combines
 * unposted depreciation for active assets with recurring journals due through the period end.
 * SnoozeToday, SkipPeriod and MarkCompleted write the settings that ShouldPrompt reads back, so
 * their date formats must stay matched.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public sealed record MonthlyCloseSummary(
    DateTime PeriodEnd,
    int DepreciationCount,
    decimal DepreciationTotal,
    int RecurringJournalCount,
    decimal RecurringJournalTotal)
{
    public int TotalTasks => DepreciationCount + RecurringJournalCount;
}

/// <summary>Business-level orchestration for the app-start monthly close prompt.
/// It composes existing services: depreciation catch-up and recurring journal materialisation.
/// No accounting or permission behaviour is duplicated in UI code.</summary>
public static class MonthlyCloseService
{
    /// <summary>
    /// Steps back one day from the first of the current month, so any day in March gives the last
    /// day of February.
    /// </summary>
    public static DateTime PriorMonthEnd(DateTime today) => new DateTime(today.Year, today.Month, 1).AddDays(-1);

    public static MonthlyCloseSummary GetSummary(DateTime periodEnd)
    {
        periodEnd = RecurringJournalService.MonthEnd(periodEnd);
        var (depCount, depTotal) = DueDepreciation(periodEnd);
        var recurring = RecurringJournalService.GetDue(periodEnd);
        // The recurring total is the sum of each due journal's Debits.
        return new(periodEnd, depCount, depTotal, recurring.Count, recurring.Sum(x => x.Debits));
    }

    internal static bool CanPromptForPermissions(bool licenseReadOnly, bool canViewPeriods, bool canPostPeriods)
        => !licenseReadOnly && canViewPeriods && canPostPeriods;

    public static bool ShouldPrompt(DateTime today)
    {
        bool canView = PermissionService.HasPermission(PermissionService.Code("Periods", "View"));
        bool canPost = PermissionService.HasPermission(PermissionService.Code("Periods", "Post"));
        if (!CanPromptForPermissions(LicenseService.IsReadOnly, canView, canPost)) return false;
        var period = PriorMonthEnd(today);
        string key = period.ToString("yyyy-MM");
        // The completed and skipped keys hold a year-month and suppress the prompt for that whole
        // period. The snooze key holds a full date, so it only suppresses the prompt for that day.
        if (SettingsService.Get("MonthlyCloseCompletedPeriod", "") == key) return false;
        if (SettingsService.Get("MonthlyCloseSkipPeriod", "") == key) return false;
        if (SettingsService.Get("MonthlyCloseSnoozeDate", "") == today.ToString("yyyy-MM-dd")) return false;
        // The prompt appears only when there is work to do, even if nothing was skipped or
        // completed.
        return GetSummary(period).TotalTasks > 0;
    }

    public static void SnoozeToday() => SettingsService.Set("MonthlyCloseSnoozeDate", DateTime.Today.ToString("yyyy-MM-dd"));
    public static void SkipPeriod(DateTime periodEnd) => SettingsService.Set("MonthlyCloseSkipPeriod", periodEnd.ToString("yyyy-MM"));
    public static void MarkCompleted(DateTime periodEnd) => SettingsService.Set("MonthlyCloseCompletedPeriod", periodEnd.ToString("yyyy-MM"));

    /// <summary>
    /// Counts and totals the straight-line monthly depreciation not yet posted through the given
    /// period end.
    /// </summary>
    private static (int Count, decimal Total) DueDepreciation(DateTime through)
    {
        int count = 0; decimal total = 0;
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT Id,COALESCE(InServiceDate,''),COALESCE(Basis,0),COALESCE(SalvageValue,0),COALESCE(OpeningAccumDep,0),COALESCE(UsefulLifeMonths,0)
FROM Assets WHERE COALESCE(Status,'Active')='Active' ORDER BY COALESCE(AssetNo,'') COLLATE NOCASE";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            if (!DateTime.TryParse(rd.GetString(1), out DateTime service)) continue;
            string id = rd.GetString(0);
            decimal basis = Convert.ToDecimal(rd.GetDouble(2)), salvage = Convert.ToDecimal(rd.GetDouble(3));
            decimal opening = Convert.ToDecimal(rd.GetDouble(4));
            int months = rd.GetInt32(5);
            // Assets with no useful life, or with salvage at or above basis, have nothing to
            // depreciate.
            if (months <= 0 || basis <= salvage) continue;
            decimal depreciable = Math.Max(0m, basis - salvage);
            decimal monthly = Math.Round(depreciable / months, 2, MidpointRounding.AwayFromZero);
            decimal posted = Convert.ToDecimal(Database.Scalar("SELECT COALESCE(SUM(Amount),0) FROM AssetDepreciation WHERE AssetId=$id", ("$id", id)) ?? 0m);
            // Opening accumulated depreciation and posted amounts both reduce what remains. The
            // result is clamped between zero and the depreciable amount.
            decimal remaining = Math.Max(0m, depreciable - Math.Min(depreciable, opening + posted));
            // A remainder under a twentieth of a cent counts as fully depreciated.
            if (remaining <= 0.0005m) continue;
            var first = RecurringJournalService.MonthEnd(service);
            for (int i = 0; i < months && remaining > 0.0005m; i++)
            {
                var p = RecurringJournalService.MonthEnd(first.AddMonths(i));
                if (p > through) break;
                // Already-posted periods are skipped here without reducing remaining, because
                // their amounts were subtracted above.
                if (Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM AssetDepreciation WHERE AssetId=$id AND PeriodEnd=$p", ("$id", id), ("$p", p.ToString("yyyy-MM-dd"))) ?? 0) > 0) continue;
                // The last month takes only what remains. For example, a basis of 1000 with no
                // salvage over 12 months gives 83.33 a month.
                decimal amount = Math.Round(Math.Min(monthly, remaining), 2, MidpointRounding.AwayFromZero);
                count++; total += amount; remaining -= amount;
            }
        }
        return (count, total);
    }
}
