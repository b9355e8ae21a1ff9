/*
 * Computes one payroll entry's per-period taxes and writes them back onto the row. Calculate first
 * checks the payroll lock and permission, loads the employee's tax profile and requires an
 * installed table version. It then annualizes gross pay through bracket tables for federal and
 * California withholding. It applies flat rates and wage caps for Social Security, Medicare,
 * California disability and unemployment, using year-to-date wages from posted runs. Apply wraps
 * Calculate between two PayrollService.Recalculate calls and copies the amounts onto the row;
 * PayrollTaxTablePackage is a plain holder for a versioned table package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>Calculates 2026 employee withholding and employer payroll taxes once the matching tax-table versions are installed.</summary>
public static class PayrollTaxCalculationService
{
    /// <summary>
    /// One bracket row: Min is the inclusive lower bound, Base is the tax already owed at Min and
    /// Rate applies to the excess over Min. BracketTax never reads Max.
    /// </summary>
    private sealed record Bracket(double Min, double Max, double Base, double Rate);
    /// <summary>
    /// Federal annual tables, ascending by Min and ending at double.MaxValue. The Step2 variants
    /// are chosen when the profile sets FederalMultipleJobs.
    /// </summary>
    private static readonly Bracket[] FedMarriedStd = { new(0, 19300, 0, 0), new(19300, 44100, 0, .10), new(44100, 120100, 2480, .12), new(120100, 230700, 11600, .22), new(230700, 422850, 35932, .24), new(422850, 531750, 82048, .32), new(531750, 788000, 116896, .35), new(788000, double.MaxValue, 206583.50, .37) };
    private static readonly Bracket[] FedMarriedStep2 = { new(0, 16100, 0, 0), new(16100, 28500, 0, .10), new(28500, 66500, 1240, .12), new(66500, 121800, 5800, .22), new(121800, 217875, 17966, .24), new(217875, 272325, 41024, .32), new(272325, 400450, 58448, .35), new(400450, double.MaxValue, 103291.75, .37) };
    private static readonly Bracket[] FedSingleStd = { new(0, 7500, 0, 0), new(7500, 19900, 0, .10), new(19900, 57900, 1240, .12), new(57900, 113200, 5800, .22), new(113200, 209275, 17966, .24), new(209275, 263725, 41024, .32), new(263725, 648100, 58448, .35), new(648100, double.MaxValue, 192979.25, .37) };
    private static readonly Bracket[] FedSingleStep2 = { new(0, 8050, 0, 0), new(8050, 14250, 0, .10), new(14250, 33250, 620, .12), new(33250, 60900, 2900, .22), new(60900, 108938, 8983, .24), new(108938, 136163, 20512, .32), new(136163, 328350, 29224, .35), new(328350, double.MaxValue, 96489.63, .37) };
    private static readonly Bracket[] FedHeadStd = { new(0, 15550, 0, 0), new(15550, 33250, 0, .10), new(33250, 83000, 1770, .12), new(83000, 121250, 7740, .22), new(121250, 217300, 16155, .24), new(217300, 271750, 39207, .32), new(271750, 656150, 56631, .35), new(656150, double.MaxValue, 191171, .37) };
    private static readonly Bracket[] FedHeadStep2 = { new(0, 12075, 0, 0), new(12075, 20925, 0, .10), new(20925, 45800, 885, .12), new(45800, 64925, 3870, .22), new(64925, 112950, 8077.50, .24), new(112950, 140175, 19603.50, .32), new(140175, 332375, 28315.50, .35), new(332375, double.MaxValue, 95585.50, .37) };
    /// <summary>
    /// California annual tables, searched the same way as the federal ones but with a nonzero rate
    /// from the first bracket.
    /// </summary>
    private static readonly Bracket[] CaSingle = { new(0, 11079, 0, .0110), new(11079, 26264, 121.87, .0220), new(26264, 41452, 455.94, .0440), new(41452, 57542, 1124.21, .0660), new(57542, 72724, 2186.15, .0880), new(72724, 371479, 3522.17, .1023), new(371479, 445771, 34084.81, .1133), new(445771, 742953, 42502.09, .1243), new(742953, 1000000, 79441.81, .1353), new(1000000, double.MaxValue, 114220.27, .1463) };
    private static readonly Bracket[] CaMarried = { new(0, 22158, 0, .0110), new(22158, 52528, 243.74, .0220), new(52528, 82904, 911.88, .0440), new(82904, 115084, 2248.42, .0660), new(115084, 145448, 4372.30, .0880), new(145448, 742958, 7044.33, .1023), new(742958, 891542, 68169.60, .1133), new(891542, 1000000, 85004.17, .1243), new(1000000, 1485906, 98485.50, .1353), new(1485906, double.MaxValue, 164228.58, .1463) };
    private static readonly Bracket[] CaHead = { new(0, 22173, 0, .0110), new(22173, 52530, 243.90, .0220), new(52530, 67716, 911.75, .0440), new(67716, 83805, 1579.93, .0660), new(83805, 98990, 2641.80, .0880), new(98990, 505208, 3978.08, .1023), new(505208, 606251, 45534.18, .1133), new(606251, 1000000, 56982.35, .1243), new(1000000, 1010417, 105925.35, .1353), new(1010417, double.MaxValue, 107334.77, .1463) };

    public static PayrollTaxCalculationResult Calculate(PayrollEntryEditRow row, string frequency, DateTime payDate)
    {
        // The lock and permission checks run before any table lookup, so a locked payroll fails
        // first.
        PayrollService.DemandUnlocked();
        PermissionService.Demand(PermissionService.Code("Payroll", "Adjust"), "calculate Payroll taxes");
        var p = EmployeeTaxProfileService.Get(row.EmployeeId);
        int year = payDate.Year;
        // Table versions are required before the year test, so a missing table reports that error
        // even for a year other than 2026.
        string fed = RequireVersion(year, "FEDERAL");
        string state = (p.WorkState ?? "").Trim().ToUpperInvariant();
        // An empty work state needs no state version and produces no state taxes.
        string stateVersion = string.IsNullOrWhiteSpace(state) ? "" : RequireVersion(year, state);
        if (year != 2026)
            throw new InvalidOperationException($"Automatic Payroll tax calculation is not available for {year} until the verified {year} tax engine update is installed.");
        int periods = Periods(frequency); double gross = Round(row.GrossPay);
        // Prior taxable wages from the profile plus this year's posted gross before payDate; every
        // wage cap below is measured against it.
        double ytdBefore = Round(p.PriorYtdTaxableWages + YtdGross(row.EmployeeId, payDate));
        double federal = Federal2026(gross, periods, p);
        // Only the part of gross below the 184500 cap is taxed. For example, ytdBefore 183000 and
        // gross 2000 gives min(2000, 1500) * .062 = 93.
        double ssEmployee = Round(Math.Max(0, Math.Min(gross, 184500 - ytdBefore)) * .062);
        double medicareEmployee = Round(gross * .0145);
        // Taxes only the wages that cross 200000 in this run. For example, ytdBefore 199000 and
        // gross 2000 gives (1000 - 0) * .009 = 9.
        double additional = Round((Math.Max(0, ytdBefore + gross - 200000) - Math.Max(0, ytdBefore - 200000)) * .009);
        double stateIncome = 0, caDi = 0, caUi = 0;
        // The UI rate setting is a percent; 3.4 becomes .034 + .001 = .035, applied only to wages
        // still under the 7000 cap.
        if (state == "CA") { stateIncome = California2026(gross, periods, p, frequency); caDi = Round(gross * .013); double taxable = Math.Max(0, Math.Min(gross, 7000 - ytdBefore)); double rate = PayrollEmployerTaxSettingsService.GetCaliforniaUiRate(); caUi = Round(taxable * (rate / 100 + .001)); }
        else if (!string.IsNullOrWhiteSpace(state)) throw new InvalidOperationException($"Automatic state payroll calculation for {state} is not installed. Use manual withholding until a verified {state} package is available.");
        // The employer Social Security and Medicare amounts are set equal to the employee amounts.
        double erSs = ssEmployee, erMed = medicareEmployee;
        return new PayrollTaxCalculationResult(federal, stateIncome, ssEmployee, medicareEmployee, additional, caDi, erSs, erMed, caUi, fed, stateVersion,
            $"FED {fed}; {(string.IsNullOrWhiteSpace(state)?"NO STATE":state+" "+stateVersion)}; YTD wages before run {ytdBefore:C2}");
    }

    public static void Apply(PayrollEntryEditRow row, string frequency, DateTime payDate)
    {
        // Calculate reads row.GrossPay between this call and the second Recalculate, which runs
        // after the tax fields are written.
        PayrollService.Recalculate(row, frequency);
        var r = Calculate(row, frequency, payDate);
        row.FederalWithholding = r.FederalIncomeTax; row.StateWithholding = r.StateIncomeTax; row.SocialSecurity = r.SocialSecurity; row.Medicare = r.Medicare;
        row.AdditionalMedicare = r.AdditionalMedicare; row.StateDisability = r.StateDisability;
        row.EmployerSocialSecurity = r.EmployerSocialSecurity; row.EmployerMedicare = r.EmployerMedicare; row.EmployerStateTaxes = r.EmployerStateTaxes;
        // EmployerTaxes is the rounded sum of the three employer parts.
        row.EmployerTaxes = Round(r.EmployerSocialSecurity + r.EmployerMedicare + r.EmployerStateTaxes); row.TaxCalculationMode = "Official tables";
        PayrollService.Recalculate(row, frequency);
    }

    /// <summary>
    /// Exposes the private calculators with a frequency string in place of a period count.
    /// </summary>
    public static double FederalWithholding2026ForTests(double gross, string frequency, EmployeeTaxProfile p) => Federal2026(gross, Periods(frequency), p);
    public static double CaliforniaWithholding2026ForTests(double gross, string frequency, EmployeeTaxProfile p) => California2026(gross, Periods(frequency), p, frequency);
    private static double Federal2026(double gross, int periods, EmployeeTaxProfile p)
    {
        // Only a status containing "Married filing jointly" counts as married, and that check wins
        // over "Head". Any other status uses the single tables.
        bool married = p.FederalFilingStatus.Contains("Married filing jointly", StringComparison.OrdinalIgnoreCase); bool head = p.FederalFilingStatus.Contains("Head", StringComparison.OrdinalIgnoreCase);
        // The deduction is zero when multiple jobs are flagged, because the Step2 tables are then
        // used. Annual income is clamped at zero.
        double ded = p.FederalMultipleJobs ? 0 : married ? 12900 : 8600; double annual = Math.Max(0, gross * periods + p.FederalOtherIncome - p.FederalDeductions - ded);
        var table = married ? p.FederalMultipleJobs ? FedMarriedStep2 : FedMarriedStd : head ? p.FederalMultipleJobs ? FedHeadStep2 : FedHeadStd : p.FederalMultipleJobs ? FedSingleStep2 : FedSingleStd;
        // The credit is taken per period and the result clamped at zero before extra withholding
        // is added. For example, single biweekly gross 2000 gives 52000 - 8600 = 43400, then 1240
        // + 23500 * .12 = 4060 a year, about 156.15 per period.
        double annualTax = BracketTax(annual, table); return Round(Math.Max(0, annualTax / periods - p.FederalDependentsCredit / periods) + p.FederalExtraWithholding);
    }
    private static double California2026(double gross, int periods, EmployeeTaxProfile p, string frequency)
    {
        // Any status containing "Married" selects the married table here, unlike the federal test.
        bool married = (p.StateFilingStatus ?? "").Trim().Contains("Married", StringComparison.OrdinalIgnoreCase);
        bool head = (p.StateFilingStatus ?? "").Trim().Contains("Head", StringComparison.OrdinalIgnoreCase);
        int allowances = Math.Max(0, p.StateAllowances);
        double low = LowIncome(frequency, married, head, allowances);
        // At or below the low-income threshold only the extra withholding is returned.
        if (gross <= low) return Round(p.StateExtraWithholding);
        double annual = gross * periods;
        double extraDed = Math.Max(0, p.StateEstimatedDeductionAllowances) * 1000d;
        // The larger standard deduction applies to married filers only with two or more
        // allowances, although the married table is used whatever the allowance count.
        double stdDed = (married && allowances >= 2) || head ? 11412 : 5706;
        double tax = BracketTax(Math.Max(0, annual - extraDed - stdDed), married ? CaMarried : head ? CaHead : CaSingle);
        double allowanceCredit = 168.30 * allowances;
        // For example, single biweekly gross 2000 with one allowance gives 52000 - 5706 = 46294,
        // then tax 1124.21 + 4842 * .066, about 1443.78. Less 168.30, divided by 26, that is about
        // 49.06.
        return Round(Math.Max(0, tax - allowanceCredit) / periods + p.StateExtraWithholding);
    }
    /// <summary>
    /// Thresholds per pay period; any frequency other than the three named ones, matched exactly,
    /// falls to the last arm, as Periods falls to 26.
    /// </summary>
    private static double LowIncome(string frequency, bool married, bool head, int allowances) => frequency switch
    {
        "Weekly" => ((married && allowances >= 2) || head ? 727 : 363),
        "Semimonthly" => ((married && allowances >= 2) || head ? 1575 : 787),
        "Monthly" => ((married && allowances >= 2) || head ? 3149 : 1575),
        _ => ((married && allowances >= 2) || head ? 1454 : 727)
    };
    /// <summary>
    /// Picks the last bracket whose Min is at or below amount. For example, 50000 on FedSingleStd
    /// gives 1240 + 30100 * .12 = 4852. Callers clamp amount at zero, so the Min 0 bracket always
    /// matches.
    /// </summary>
    private static double BracketTax(double amount, IReadOnlyList<Bracket> table) { var b = table.Last(x => amount >= x.Min); return Round(b.Base + (amount - b.Min) * b.Rate); }
    private static int Periods(string frequency) => frequency switch { "Weekly" => 52, "Semimonthly" => 24, "Monthly" => 12, _ => 26 };
    private static string RequireVersion(int year, string jurisdiction)
    {
        string version = PayrollTaxUpdateService.ActiveVersion(year, jurisdiction);
        if (string.IsNullOrWhiteSpace(version))
            throw new InvalidOperationException($"No active {year} {jurisdiction} Payroll tax table is installed. Install the verified annual tax update before calculating Payroll taxes.");
        return version;
    }
    /// <summary>
    /// Sums gross pay for this employee from Posted runs dated from January 1 up to but excluding
    /// payDate. COALESCE makes the sum 0 when none exist.
    /// </summary>
    private static double YtdGross(string employeeId, DateTime payDate)
    { using var c=Database.Open(); using var cmd=c.CreateCommand(); bool exact = PayrollMoneyCompatibility.UsesExactMinorUnits(c, "PayrollEntries", "GrossPayMinor");
      cmd.CommandText=exact ? "SELECT COALESCE(SUM(pe.GrossPayMinor),0)/100.0 FROM PayrollEntries pe JOIN PayrollRuns pr ON pr.Id=pe.PayrollRunId WHERE pe.EmployeeId=$e AND pr.Status='Posted' AND date(pr.PayDate)>=date($from) AND date(pr.PayDate)<date($pd)" : "SELECT COALESCE(SUM(pe.GrossPay),0) FROM PayrollEntries pe JOIN PayrollRuns pr ON pr.Id=pe.PayrollRunId WHERE pe.EmployeeId=$e AND pr.Status='Posted' AND date(pr.PayDate)>=date($from) AND date(pr.PayDate)<date($pd)";
      cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$from",new DateTime(payDate.Year,1,1).ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$pd",payDate.ToString("yyyy-MM-dd"));return Convert.ToDouble(cmd.ExecuteScalar()??0);}
    /// <summary>
    /// Rounds by converting to minor units and back through MoneyMath.
    /// </summary>
    private static double Round(double v) => Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(v)));
}
/// <summary>Versioned payroll tax table package with its source and parameter values.</summary>
public sealed class PayrollTaxTablePackage
{
    public int TaxYear { get; set; }
    public string Jurisdiction { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime EffectiveFrom { get; set; }
    /// <summary>
    /// Null when the package has no end date.
    /// </summary>
    public DateTime? EffectiveTo { get; set; }
    public string SourceName { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    /// <summary>
    /// Named numeric values of the package, keyed by parameter name.
    /// </summary>
    public Dictionary<string, decimal> Parameters { get; set; } = new();
}
