/*
 * Normalizes a master item's fields into the defaults for a new sales line. Text fields are
 * trimmed, an empty description falls back to the name, and a blank unit becomes Each. The rate is
 * rounded to four decimals, with midpoints rounded away from zero.
 */
namespace IxvoLor.App.Services;

public sealed record SalesLineDefaults(
    string Code,
    string Description,
    string Unit,
    double Rate,
    string RevenueGL);

public static class SalesLineDefaultsService
{
    public static SalesLineDefaults FromMaster(string code, string name, string description,
        string? unit, double rate, string? revenueGl)
    {
        string line = (name ?? "").Trim();
        string desc = (description ?? "").Trim();
        if (desc.Length == 0) desc = line;
        return new SalesLineDefaults(
            (code ?? "").Trim(),
            desc,
            string.IsNullOrWhiteSpace(unit) ? "Each" : unit.Trim(),
            Math.Round(rate, 4, MidpointRounding.AwayFromZero),
            (revenueGl ?? "").Trim());
    }
}
