/*
 * Looks up the launch purchase price and annual maintenance fee for an industry edition, after
 * normalizing the industry name through BusinessProfileService. Six names are priced across three
 * tiers, and any other name throws.
 */
namespace IxvoLor.App.Services;

/// <summary>
/// Launch purchase prices and maintenance per industry edition.
/// </summary>
public sealed record IxvoLorEditionPrice(string Industry, int LaunchPurchaseUsd, int AnnualMaintenanceUsd);

public static class IxvoLorEditionPricing
{
    /// <summary>
    /// The returned record carries the normalized name. For example, "Trucking / Transport" yields
    /// 249 at launch and 49 per year. A name that normalizes to none of the listed editions throws
    /// InvalidOperationException instead of falling back to General Business.
    /// </summary>
    public static IxvoLorEditionPrice ForIndustry(string? industry)
    {
        var normalizedIndustry = BusinessProfileService.Normalize(industry);
        return normalizedIndustry switch
        {
            "General Business" => new IxvoLorEditionPrice(normalizedIndustry, 99, 29),
            "Pilot / Escort Services" => new IxvoLorEditionPrice(normalizedIndustry, 129, 39),
            "Cleaning / Janitorial" => new IxvoLorEditionPrice(normalizedIndustry, 129, 39),
            "Restaurant / Food Service" => new IxvoLorEditionPrice(normalizedIndustry, 129, 39),
            "Construction & Trades" => new IxvoLorEditionPrice(normalizedIndustry, 249, 49),
            "Trucking / Transport" => new IxvoLorEditionPrice(normalizedIndustry, 249, 49),
            _ => throw new InvalidOperationException("Unrecognized IxvoLor edition.")
        };
    }
}
