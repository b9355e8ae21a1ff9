/*
 * Builds a restaurant labour and prime-cost snapshot for an inclusive date range. Load first
 * checks the business edition and two permissions, then takes net sales, food and beverage cost
 * and direct labour from the period's daily flash. It then sums shift-planner entries into period
 * totals and per-role rows. The snapshot's derived properties compare posted labour with shift
 * labour and express each as a percentage of net sales.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Restaurant labour and prime-cost analytics for a selected period.
///
/// • Net sales, food &amp; beverage cost and posted labour come from the
///   restaurant daily flash for the period.
/// • Restaurant Shift Planner hours and compensation are shown as an operating
///   cross-check; exact reconciliation to posted payroll is not inferred.
/// </summary>
public static class RestaurantLaborPrimeCostService
{
    public static RestaurantLaborPrimeCostSnapshot Load(
        DateTime from, DateTime to)
    {
        // Only the calendar dates are compared, so a later time on the same day still passes.
        if (to.Date < from.Date)
            throw new ArgumentException("Restaurant labor ending date cannot be before its starting date.");

        // The edition check runs before the permission demands, so a non-restaurant edition fails
        // with that message whatever the user's rights.
        DemandRestaurant();
        PermissionService.Demand(
            PermissionService.Code("Reports", "View"),
            "view Restaurant labor and prime cost");
        PermissionService.Demand(
            PermissionService.Code("EmployeeCompensation", "View"),
            "view Restaurant labor compensation metrics");

        // Sales, cost and posted labour come only from the flash; the shift query below never
        // changes these three values.
        var flash = RestaurantDailyFlashService.LoadPeriod(from.Date, to.Date);
        var result = new RestaurantLaborPrimeCostSnapshot
        {
            From = from.Date,
            To = to.Date,
            NetSalesMinor = flash.NetSalesMinor,
            FoodBeverageCostMinor = flash.FoodBeverageCostMinor,
            PostedLaborMinor = flash.DirectLaborMinor
        };

        using var con = Database.Open();
        using var cmd = con.CreateCommand();
        // Wrapping both sides in date() drops any time part, and BETWEEN includes both ends of the
        // range.
        cmd.CommandText = @"SELECT RoleName,RegularHours,OvertimeHours,HourlyRateMinor,RegularPayMinor,OvertimePayMinor,ServiceChargePayMinor
FROM RestaurantShiftEntries WHERE date(WorkDate) BETWEEN date($f) AND date($t) ORDER BY RoleName,WorkDate,EmployeeName";
        cmd.Parameters.AddWithValue("$f", from.Date.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$t", to.Date.ToString("yyyy-MM-dd"));

        // Roles are grouped without regard to case, and each row keeps the spelling of the first
        // entry read for it.
        var roles = new Dictionary<string, RestaurantLaborRolePeriodRow>(
            StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var role = reader.GetString(0);
            var reg = reader.GetDouble(1);
            var ot = reader.GetDouble(2);
            var rate = reader.GetInt64(3);
            var regular = reader.GetInt64(4);
            var overtime = reader.GetInt64(5);
            var service = reader.GetInt64(6);
            // Basic is the straight-time cost of the overtime hours at the entry's hourly rate,
            // converted back to minor units through MoneyMath.
            var basic = MoneyMath.ToMinor(Convert.ToDecimal(ot) * MoneyMath.FromMinor(rate));
            // The premium is overtime pay above that straight-time cost, floored at zero; for
            // example, a basic of 4500 and overtime pay of 6750 give 2250, while overtime pay of
            // 4000 gives 0.
            var premium = Math.Max(0L, overtime - basic);
            result.RegularHours += reg;
            result.OvertimeHours += ot;
            // Checked addition throws OverflowException instead of wrapping when a running total
            // exceeds the long range.
            result.ShiftLaborMinor = checked(result.ShiftLaborMinor + regular + overtime + service);
            result.OvertimePremiumMinor = checked(result.OvertimePremiumMinor + premium);
            result.ServiceChargePayMinor = checked(result.ServiceChargePayMinor + service);

            if (!roles.TryGetValue(role, out var row))
            {
                row = new RestaurantLaborRolePeriodRow { RoleName = role };
                roles[role] = row;
            }
            row.RegularHours += reg;
            row.OvertimeHours += ot;
            // Role labour uses the same three components as the period total, so the role rows add
            // up to ShiftLaborMinor.
            row.LaborMinor = checked(row.LaborMinor + regular + overtime + service);
            row.OvertimePremiumMinor = checked(row.OvertimePremiumMinor + premium);
        }

        // The most expensive roles come first, and roles with equal labour are ordered by name.
        result.Roles = roles.Values
            .OrderByDescending(x => x.LaborMinor)
            .ThenBy(x => x.RoleName)
            .ToList();
        // Each row carries the whole period's sales, so a role's labour percent is its share of
        // total net sales.
        foreach (var row in result.Roles) row.NetSalesMinor = result.NetSalesMinor;
        return result;
    }

    private static void DemandRestaurant()
    {
        // An exact, case-sensitive string match; any other profile value is rejected.
        if (Services.BusinessProfileService.Current != "Restaurant / Food Service")
            throw new InvalidOperationException(
                "Restaurant Labor & Prime Cost is available only for the Restaurant / Food Service edition.");
    }
}

/// <summary>
/// Minor-unit totals are filled in by Load, and the decimal and percent members are derived from
/// them on each read.
/// </summary>
public sealed class RestaurantLaborPrimeCostSnapshot
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public long NetSalesMinor { get; set; }
    public long FoodBeverageCostMinor { get; set; }
    public long PostedLaborMinor { get; set; }
    public long ShiftLaborMinor { get; set; }
    public long OvertimePremiumMinor { get; set; }
    public long ServiceChargePayMinor { get; set; }
    public double RegularHours { get; set; }
    public double OvertimeHours { get; set; }
    public decimal NetSales => MoneyMath.FromMinor(NetSalesMinor);
    public decimal FoodBeverageCost => MoneyMath.FromMinor(FoodBeverageCostMinor);
    public decimal PostedLabor => MoneyMath.FromMinor(PostedLaborMinor);
    public decimal ShiftLabor => MoneyMath.FromMinor(ShiftLaborMinor);
    /// <summary>
    /// A positive value means posted labour exceeds the shift-planner total; a negative value means
    /// the reverse.
    /// </summary>
    public decimal LaborReconciliation => MoneyMath.FromMinor(PostedLaborMinor - ShiftLaborMinor);
    public decimal OvertimePremium => MoneyMath.FromMinor(OvertimePremiumMinor);
    public decimal ServiceChargePay => MoneyMath.FromMinor(ServiceChargePayMinor);
    public double TotalHours => RegularHours + OvertimeHours;
    public decimal PostedPrimeCost => FoodBeverageCost + PostedLabor;
    public decimal OperatingPrimeCost => FoodBeverageCost + ShiftLabor;
    public decimal PostedLaborPercent => Percent(PostedLabor, NetSales);
    public decimal ShiftLaborPercent => Percent(ShiftLabor, NetSales);
    public decimal PostedPrimeCostPercent => Percent(PostedPrimeCost, NetSales);
    public decimal OperatingPrimeCostPercent => Percent(OperatingPrimeCost, NetSales);
    /// <summary>
    /// With zero or negative total hours this returns 0 instead of dividing.
    /// </summary>
    public decimal SalesPerLaborHour => TotalHours <= 0 ? 0 : NetSales / (decimal)TotalHours;
    /// <summary>
    /// A zero denominator yields 0 rather than throwing DivideByZeroException.
    /// </summary>
    private static decimal Percent(decimal n, decimal d) => d == 0 ? 0 : n / d * 100;
    public List<RestaurantLaborRolePeriodRow> Roles { get; set; } = new();
}

public sealed class RestaurantLaborRolePeriodRow
{
    public string RoleName { get; set; } = "";
    public double RegularHours { get; set; }
    public double OvertimeHours { get; set; }
    public long LaborMinor { get; set; }
    public long OvertimePremiumMinor { get; set; }
    public long NetSalesMinor { get; set; }
    public double TotalHours => RegularHours + OvertimeHours;
    public decimal Labor => MoneyMath.FromMinor(LaborMinor);
    public decimal OvertimePremium => MoneyMath.FromMinor(OvertimePremiumMinor);
    /// <summary>
    /// With no net sales the percent is 0; otherwise a role with 500 labour against 10000 sales
    /// gives 5.
    /// </summary>
    public decimal LaborPercentOfSales => NetSalesMinor == 0 ? 0 : Labor / MoneyMath.FromMinor(NetSalesMinor) * 100;
}
