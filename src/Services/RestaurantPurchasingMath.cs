namespace IxvoLor.App.Services;

/// <summary>
/// Price arithmetic shared by Restaurant receiving and the vendor price history.
/// </summary>
public static class RestaurantPurchasingMath
{
    /// <summary>
    /// Percentage change from the vendor's previous unit cost to the new one, both in cents. A
    /// previous cost of zero means the vendor has no posted price history, so there is no base and
    /// the result is null; so is a new cost of zero, which has not been entered yet. Example: 1000
    /// to 1125 gives 12.5.
    /// </summary>
    public static decimal? PriceChangePercent(long previousUnitCostMinor, long newUnitCostMinor)
    {
        if (previousUnitCostMinor <= 0 || newUnitCostMinor <= 0) return null;
        return (decimal)(newUnitCostMinor - previousUnitCostMinor) / previousUnitCostMinor * 100m;
    }
}
