/*
 * Keeps reusable area or room labels as one JSON string array in a single setting. List returns a
 * normalized, deduplicated, sorted copy. Remember validates a name, checks permission and licence,
 * then reads, appends and writes the array with an audit entry in one transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>Reusable construction area/room labels stored as safe company settings, with no estimate line items copied.</summary>
public static class ConstructionAreaCatalogService
{
    private const string Key = "Construction.Estimate.RoomCatalog.v1";
    public static IReadOnlyList<string> List()
    {
        var raw = SettingsService.Get(Key, "");
        try
        {
            // A blank setting parses as an empty array. Entries are normalized again on read, so
            // General and labels over 100 characters are never returned.
            return (JsonSerializer.Deserialize<List<string>>(string.IsNullOrWhiteSpace(raw) ? "[]" : raw) ?? new())
                .Select(ConstructionEstimateLineMetadataService.NormalizeArea)
                .Where(x => x.Length <= 100 && !x.Equals("General", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (JsonException) { return Array.Empty<string>(); }
    }
    public static void Remember(string name)
    {
        var normalized = Validate(name);
        // General returns before any permission or licence check, and nothing is stored.
        if (normalized.Equals("General", StringComparison.OrdinalIgnoreCase)) return;
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "save construction room choices");
        LicenseService.EnsureWriteAllowed("saving construction room choices");
        using var connection = Database.Open();
        using var transaction = connection.BeginTransaction();
        // Reading inside the transaction keeps the duplicate check and the write on the same
        // state.
        var current = SettingsService.Get(connection, transaction, Key, "");
        List<string> values;
        try { values = JsonSerializer.Deserialize<List<string>>(string.IsNullOrWhiteSpace(current) ? "[]" : current) ?? new(); }
        catch (JsonException) { throw new InvalidOperationException("Construction room catalog is invalid. Repair it from a verified backup before editing."); }
        // A case-insensitive match returns before Commit, so nothing is saved or audited. For
        // example, kitchen after Kitchen is ignored.
        if (values.Any(x => x.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
            return;
        values.Add(normalized);
        SettingsService.Set(connection, transaction, Key, JsonSerializer.Serialize(values));
        AuditService.Log(connection, transaction, "ADD", "Construction Room Catalog", normalized,
            "Reusable room label saved for future estimates; no estimate financial lines copied.");
        transaction.Commit();
    }
    public static string Validate(string name)
    {
        var normalized = ConstructionEstimateLineMetadataService.NormalizeArea(name);
        // Checks the normalized form, so the length limit applies after normalization.
        if (normalized.Length > 100 || normalized.Any(char.IsControl))
            throw new InvalidOperationException("Area / Room name must be at most 100 characters with no control characters.");
        return normalized;
    }
}
