/*
 * Builds a restaurant flash report from the SQLite ledger for one day and for the month up to that
 * day. Load derives both ranges and calls LoadPeriod twice, and each call opens its own connection
 * through Database.Open. LoadPeriod sums journal lines into net sales and cost buckets in minor
 * units, then adds worked hours when the time-entry table exists. RestaurantFlashPeriod turns
 * those raw sums into currency amounts, percentages and sales per labor hour each time they are
 * read.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class RestaurantDailyFlashService
{
    public static RestaurantDailyFlashSnapshot Load(DateTime asOf)
    {
        // The time of day is dropped so both ranges cover whole days. An asOf on the 15th gives
        // Today as the 15th alone and MonthToDate as the 1st through the 15th.
        DateTime day = asOf.Date;
        DateTime monthStart = new(day.Year, day.Month, 1);

        return new RestaurantDailyFlashSnapshot
        {
            AsOfDate = day,
            Today = LoadPeriod(day, day),
            MonthToDate = LoadPeriod(monthStart, day)
        };
    }

    public static RestaurantFlashPeriod LoadPeriod(DateTime from, DateTime to)
    {
        // Only the date parts are compared, so a from time later than the to time on the same day
        // still passes.
        if (to.Date < from.Date)
            throw new ArgumentException("Restaurant flash ending date cannot be before its starting date.");

        using var c = Database.Open();
        var period = new RestaurantFlashPeriod { From = from.Date, To = to.Date };

        using var cmd = c.CreateCommand();
        // Revenue is summed as credit minus debit and each cost bucket as debit minus credit, so
        // each normally comes out positive. Reversed entries stay in and year-end close or reopen
        // entries are left out, while a null Source counts as empty and is kept.
        cmd.CommandText = @"
SELECT
  COALESCE(SUM(CASE WHEN a.Type='Revenue' THEN jl.CreditMinor-jl.DebitMinor ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN jl.GL IN ('5010','5020') THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN jl.GL='5030' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN jl.GL='5060' THEN jl.DebitMinor-jl.CreditMinor ELSE 0 END),0)
FROM JournalLines jl
JOIN JournalEntries je ON je.Id=jl.EntryId
JOIN Accounts a ON a.Number=jl.GL
WHERE je.Status IN ('Posted','Reversed')
  AND date(je.Date) BETWEEN date($from) AND date($to)
  AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen')";
        // The yyyy-MM-dd text drops the time part and matches SQLite's date() form, which makes
        // BETWEEN inclusive at both ends.
        cmd.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        using var r = cmd.ExecuteReader();
        if (r.Read())
        {
            period.NetSalesMinor = SafeLong(r.GetValue(0));
            period.FoodBeverageCostMinor = SafeLong(r.GetValue(1));
            period.DirectLaborMinor = SafeLong(r.GetValue(2));
            period.WasteMinor = SafeLong(r.GetValue(3));
        }

        // Without this table the hour fields keep their zero defaults, so SalesPerLaborHour reads
        // as zero.
        if (TableExists(c, "EmployeeTimeEntries"))
        {
            using var h = c.CreateCommand();
            h.CommandText = @"
SELECT COALESCE(SUM(RegularHours),0),COALESCE(SUM(OvertimeHours),0)
FROM EmployeeTimeEntries
WHERE date(WorkDate) BETWEEN date($from) AND date($to)";
            h.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            h.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using var hr = h.ExecuteReader();
            if (hr.Read())
            {
                period.RegularHours = SafeDouble(hr.GetValue(0));
                period.OvertimeHours = SafeDouble(hr.GetValue(1));
            }
        }
        return period;
    }

    private static bool TableExists(SqliteConnection c, string table)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n";
        cmd.Parameters.AddWithValue("$n", table);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// A null or DBNull value maps to zero rather than failing the conversion.
    /// </summary>
    private static long SafeLong(object? value) =>
        value is null or DBNull ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);

    private static double SafeDouble(object? value) =>
        value is null or DBNull ? 0d : Convert.ToDouble(value, CultureInfo.InvariantCulture);
}

public sealed class RestaurantDailyFlashSnapshot
{
    public DateTime AsOfDate { get; init; }
    public RestaurantFlashPeriod Today { get; init; } = new();
    public RestaurantFlashPeriod MonthToDate { get; init; } = new();
}

public sealed class RestaurantFlashPeriod
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public long NetSalesMinor { get; set; }
    public long FoodBeverageCostMinor { get; set; }
    public long DirectLaborMinor { get; set; }
    public long WasteMinor { get; set; }
    public double RegularHours { get; set; }
    public double OvertimeHours { get; set; }

    /// <summary>
    /// Amounts are stored in minor units and divided by 100, so 12345 reads as 123.45.
    /// </summary>
    public decimal NetSales => NetSalesMinor / 100m;
    public decimal FoodBeverageCost => FoodBeverageCostMinor / 100m;
    public decimal DirectLabor => DirectLaborMinor / 100m;
    public decimal Waste => WasteMinor / 100m;
    public decimal PrimeCost => FoodBeverageCost + DirectLabor;
    public double LaborHours => RegularHours + OvertimeHours;
    public decimal FoodBeverageCostPercent => Percent(FoodBeverageCost, NetSales);
    public decimal LaborCostPercent => Percent(DirectLabor, NetSales);
    public decimal PrimeCostPercent => Percent(PrimeCost, NetSales);
    /// <summary>
    /// Zero or negative hours give zero instead of dividing. For example, 1000 in sales over 40
    /// hours gives 25.
    /// </summary>
    public decimal SalesPerLaborHour => LaborHours <= 0 ? 0 : NetSales / (decimal)LaborHours;

    /// <summary>
    /// Zero sales yields zero. Otherwise, 300 of cost on 1000 of sales gives 30.
    /// </summary>
    private static decimal Percent(decimal amount, decimal sales) =>
        sales == 0 ? 0 : amount / sales * 100m;
}
