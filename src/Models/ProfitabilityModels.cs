/*
 * Models behind the profitability dashboard. Period totals and monthly rows derive gross and net
 * profit and margins from revenue, direct costs, operating expenses and other income and expenses.
 * Job rows keep expected, outstanding, matched and variance amounts as long minor units and
 * convert them to double, so they can be combined with the double revenue and cost fields into
 * projected cost and profit. The snapshot holds current and previous totals along with the trend,
 * job, customer and insight lists, and works out period-over-period changes. Margins fall back to
 * 0 when revenue is under 0.005.
 */
using IxvoLor.App.Services;

namespace IxvoLor.App.Models;

public sealed class ProfitabilityComparisonRange
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    /// <summary>
    /// Default labels for a range that has no more specific wording.
    /// </summary>
    public string ShortLabel { get; init; } = "vs prior period";
    public string NarrativeLabel { get; init; } = "the previous comparable period";
}

public sealed class ProfitabilityPeriodTotals
{
    public double Revenue { get; set; }
    public double DirectCosts { get; set; }
    public double OperatingExpenses { get; set; }
    public double OtherExpenses { get; set; }
    public double OtherIncome { get; set; }

    /// <summary>
    /// Includes OtherExpenses, while NetProfit takes them off through NetOtherIncomeExpense, so
    /// they are never subtracted twice.
    /// </summary>
    public double TotalExpenses => DirectCosts + OperatingExpenses + OtherExpenses;
    public double NetOtherIncomeExpense => OtherIncome - OtherExpenses;
    public double GrossProfit => Revenue - DirectCosts;
    /// <summary>
    /// Example: revenue 50000, direct 20000, operating 15000, other income 1000 and other expenses
    /// 500 give 15500.
    /// </summary>
    public double NetProfit => Revenue - DirectCosts - OperatingExpenses + NetOtherIncomeExpense;
    public double GrossMarginPercent => Math.Abs(Revenue) >= 0.005 ? GrossProfit / Revenue * 100 : 0;
    public double NetMarginPercent => Math.Abs(Revenue) >= 0.005 ? NetProfit / Revenue * 100 : 0;
}

public sealed class ProfitabilityMonthRow
{
    public DateTime Month { get; set; }
    /// <summary>
    /// Without a culture argument the month and year strings follow the current culture.
    /// </summary>
    public string Label => Month.ToString("MMM");
    public string YearLabel => Month.ToString("yyyy");
    public double Revenue { get; set; }
    public double DirectCosts { get; set; }
    public double OperatingExpenses { get; set; }
    public double OtherExpenses { get; set; }
    public double OtherIncome { get; set; }
    public double Expenses => DirectCosts + OperatingExpenses + OtherExpenses;
    /// <summary>
    /// Gives the same result as the period NetProfit: revenue plus other income less all three
    /// expense kinds.
    /// </summary>
    public double NetProfit => Revenue + OtherIncome - Expenses;
    public double MarginPercent => Math.Abs(Revenue) >= 0.005 ? NetProfit / Revenue * 100 : 0;
}

public sealed class ProfitabilityJobRow
{
    public string JobNo { get; set; } = "";
    public string Customer { get; set; } = "";
    public DateTime? JobDate { get; set; }
    public double Revenue { get; set; }
    public double DirectCost { get; set; }
    public long ExpectedCostMinor { get; set; }
    public long OutstandingExpectedMinor { get; set; }
    public long MatchedActualMinor { get; set; }
    public long VarianceMinor { get; set; }
    /// <summary>
    /// Converted from minor units through MoneyMath.FromMinor, so these values can mix with the
    /// double revenue and cost fields.
    /// </summary>
    public double ExpectedCost => Convert.ToDouble(MoneyMath.FromMinor(ExpectedCostMinor));
    public double OutstandingExpected => Convert.ToDouble(MoneyMath.FromMinor(OutstandingExpectedMinor));
    public double MatchedActual => Convert.ToDouble(MoneyMath.FromMinor(MatchedActualMinor));
    public double Variance => Convert.ToDouble(MoneyMath.FromMinor(VarianceMinor));
    public string Status { get; set; } = "";
    public double Profit => Revenue - DirectCost;
    /// <summary>
    /// Example: revenue 10000, direct cost 6000 and 1500 outstanding give a projected cost of 7500
    /// and a projected profit of 2500, a 25% margin.
    /// </summary>
    public double ProjectedCost => DirectCost + OutstandingExpected;
    public double ProjectedProfit => Revenue - ProjectedCost;
    public bool HasOutstandingExpected => OutstandingExpectedMinor != 0;
    /// <summary>
    /// "Current" while any outstanding expected amount is non-zero, negatives included, and "Final"
    /// only at exactly zero.
    /// </summary>
    public string ProfitLabel => HasOutstandingExpected ? "Current" : "Final";
    public double MarginPercent => Math.Abs(Revenue) >= 0.005 ? Profit / Revenue * 100 : 0;
    public double ProjectedMarginPercent => Math.Abs(Revenue) >= 0.005 ? ProjectedProfit / Revenue * 100 : 0;
    public string MarginDisplay => $"{MarginPercent:0.0}%";
    public string ProjectedMarginDisplay => $"{ProjectedMarginPercent:0.0}%";
}

public sealed class ProfitabilityCustomerRow
{
    public string Customer { get; set; } = "";
    public int Jobs { get; set; }
    public double Revenue { get; set; }
    public double DirectCost { get; set; }
    public double Profit => Revenue - DirectCost;
    public double MarginPercent => Math.Abs(Revenue) >= 0.005 ? Profit / Revenue * 100 : 0;
    public string MarginDisplay => $"{MarginPercent:0.0}%";
}

public sealed class ProfitabilityDashboardSnapshot
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public DateTime PreviousFrom { get; set; }
    public DateTime PreviousTo { get; set; }
    public string ComparisonLabel { get; set; } = "vs prior period";
    public string ComparisonNarrative { get; set; } = "the previous comparable period";
    public ProfitabilityPeriodTotals Current { get; set; } = new();
    public ProfitabilityPeriodTotals Previous { get; set; } = new();
    /// <summary>
    /// These collections are get-only and are filled in place rather than replaced.
    /// </summary>
    public List<ProfitabilityMonthRow> MonthlyTrend { get; } = new();
    public List<ProfitabilityJobRow> Jobs { get; } = new();
    public List<ProfitabilityCustomerRow> Customers { get; } = new();
    public List<string> Insights { get; } = new();
    /// <summary>
    /// Defaults to 20; nothing in this class reads it.
    /// </summary>
    public double LowMarginAlertPercent { get; set; } = 20;

    /// <summary>
    /// Each change is current minus previous, so a positive value means an increase over the
    /// comparison period.
    /// </summary>
    public double ProfitChange => Current.NetProfit - Previous.NetProfit;
    public double RevenueChange => Current.Revenue - Previous.Revenue;
    public double ExpenseChange => Current.TotalExpenses - Previous.TotalExpenses;
}
