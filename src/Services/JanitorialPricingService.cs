/*
 * Turns a cleaning frequency and per-visit labor and direct costs into a customer price, profit,
 * margin, annual value and markup. Calculate validates every input, calls VisitsPerMonth to
 * convert the frequency label into a visit count, and builds either a monthly cost or, for
 * One-Time work, a single-visit cost. It then prices that cost by target margin, by fixed price
 * or, for any other mode, by markup. The price is rounded to cents before profit and the
 * percentages are derived from it, and neither method keeps any state.
 */
namespace IxvoLor.App.Services;

public static class JanitorialPricingService
{
    /// <summary>
    /// Under half a cent: cost or price at or below this counts as zero, and a fixed price may sit
    /// this far below cost without being rejected.
    /// </summary>
    private const double PennyTolerance = 0.004;

    /// <summary>
    /// Labels are trimmed and matched case-insensitively; one weekly visit is 52/12 ≈ 4.333 per
    /// month, so 3x / Week gives 13 and Every 2 Weeks gives about 2.167.
    /// </summary>
    public static double VisitsPerMonth(string frequency, double customVisitsPerMonth = 0)
    {
        var value = (frequency ?? "").Trim();
        if (value.Equals("One-Time", StringComparison.OrdinalIgnoreCase)) return 1;
        if (value.Equals("1x / Week", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Weekly", StringComparison.OrdinalIgnoreCase)) return 52.0 / 12.0;
        if (value.Equals("2x / Week", StringComparison.OrdinalIgnoreCase)) return (52.0 / 12.0) * 2;
        if (value.Equals("3x / Week", StringComparison.OrdinalIgnoreCase)) return (52.0 / 12.0) * 3;
        if (value.Equals("5x / Week", StringComparison.OrdinalIgnoreCase)) return (52.0 / 12.0) * 5;
        if (value.Equals("Every 2 Weeks", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Biweekly", StringComparison.OrdinalIgnoreCase)) return 26.0 / 12.0;
        if (value.Equals("Monthly", StringComparison.OrdinalIgnoreCase)) return 1;
        // Custom may return 0 when no count is given, which Calculate then rejects.
        if (value.Equals("Custom", StringComparison.OrdinalIgnoreCase)) return Math.Max(0, customVisitsPerMonth);
        // An unrecognised label falls back to the custom count when it is positive, otherwise to
        // one visit.
        return Math.Max(0, customVisitsPerMonth > 0 ? customVisitsPerMonth : 1);
    }

    public static JanitorialPricingResult Calculate(
        string frequency,
        double customVisitsPerMonth,
        double crewSize,
        double hoursPerWorkerPerVisit,
        double hourlyLaborCost,
        double suppliesPerVisit,
        double equipmentPerVisit,
        double otherPerVisit,
        string pricingMode,
        double pricingValue,
        double fixedCustomerPrice = 0)
    {
        if (crewSize <= 0)
            throw new InvalidOperationException("Number of workers must be greater than zero.");

        if (hoursPerWorkerPerVisit < 0 || hourlyLaborCost < 0 || suppliesPerVisit < 0 ||
            equipmentPerVisit < 0 || otherPerVisit < 0)
            throw new InvalidOperationException("Janitorial hours and costs cannot be negative.");

        if (pricingValue < 0 || fixedCustomerPrice < 0)
            throw new InvalidOperationException("Pricing values cannot be negative.");

        var visitsPerMonth = VisitsPerMonth(frequency, customVisitsPerMonth);
        if (visitsPerMonth <= 0)
            throw new InvalidOperationException("Visits per month must be greater than zero.");

        // One-Time is priced as a single visit rather than a month, and the same flag keeps its
        // annual value equal to the price instead of twelve months.
        var isOneTime = (frequency ?? "").Trim().Equals("One-Time", StringComparison.OrdinalIgnoreCase);
        var laborPerVisit = crewSize * hoursPerWorkerPerVisit * hourlyLaborCost;
        var directCostPerVisit = laborPerVisit + suppliesPerVisit + equipmentPerVisit + otherPerVisit;
        // Example: 2 workers × 3 h × $20 = $120 labor plus $10 supplies gives $130 per visit; at
        // 2x / Week (≈8.667 visits) the monthly cost is about $1,126.67.
        var estimatedCost = isOneTime ? directCostPerVisit : directCostPerVisit * visitsPerMonth;
        if (estimatedCost <= PennyTolerance)
            throw new InvalidOperationException("Enter estimated labor or direct costs before pricing this service.");

        var mode = (pricingMode ?? "").Trim();
        double price;
        if (mode.Equals("Target Margin", StringComparison.OrdinalIgnoreCase))
        {
            // The cap keeps the divisor 1 - m/100 at 0.01 or more, since 100% would divide by
            // zero; e.g. $1,000 cost at 20% margin gives 1000 / 0.8 = $1,250.
            if (pricingValue >= 99)
                throw new InvalidOperationException("Target margin must be less than 99%.");
            price = estimatedCost / (1 - pricingValue / 100.0);
        }
        else if (mode.Equals("Fixed Price", StringComparison.OrdinalIgnoreCase))
        {
            price = fixedCustomerPrice;
            if (price <= PennyTolerance)
                throw new InvalidOperationException("Enter a customer price greater than zero.");
            // A fixed price may be below cost by less than the tolerance, so a cost like $99.999
            // accepts a $100.00 price.
            if (price + PennyTolerance < estimatedCost)
                throw new InvalidOperationException("Fixed customer price cannot be below the estimated cost. Adjust the price or cost first.");
        }
        else
        {
            // Any mode other than the two named ones is markup on cost: $1,000 at 25% gives
            // $1,250.
            price = estimatedCost * (1 + pricingValue / 100.0);
        }

        // Rounding happens before profit, margin and markup are derived, so they match the
        // cents-exact price; with $1,250 on $1,000 the margin is 20% and the markup 25%.
        price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
        var estimatedProfit = price - estimatedCost;
        var margin = price <= PennyTolerance ? 0 : estimatedProfit / price * 100.0;
        var annualValue = isOneTime ? price : price * 12.0;
        var markupPercent = estimatedCost <= PennyTolerance
            ? 0
            : (price / estimatedCost - 1) * 100.0;

        return new JanitorialPricingResult(
            visitsPerMonth,
            laborPerVisit,
            directCostPerVisit,
            estimatedCost,
            price,
            estimatedProfit,
            margin,
            annualValue,
            markupPercent);
    }
}
