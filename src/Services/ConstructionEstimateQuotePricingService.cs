using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class ConstructionEstimateQuotePricingService
{
    // A customer quote is driven by an explicit Sell Price. Cost and markup are
    // captured as internal information and are intentionally not used as a hidden
    // fallback for quote amounts.
    public static double LineAmount(ConstructionEstimateLineRow line)
        => MoneyMath.Round(line.SellPrice);

    /// <summary>
    /// Only included lines count toward the quote total, and each line is rounded before summing so
    /// the total matches the shown line amounts.
    /// </summary>
    public static double Total(IEnumerable<ConstructionEstimateLineRow> lines)
        => MoneyMath.Round(lines.Where(x => x.Included).Sum(LineAmount));
}
