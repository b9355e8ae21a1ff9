/*
 * Gates exact-money behaviour on the stored schema version: only values that parse as an integer
 * of 38 or more qualify, and the requirement check throws for null, non-numeric or older versions.
 */
namespace IxvoLor.App.Data;

internal static class ExactMoneyAuthority
{
    internal const int FullyExactSchemaVersion = 38;

    internal static bool IsFullyExactSchema(string? schemaVersion) =>
        int.TryParse(schemaVersion, out int version) && version >= FullyExactSchemaVersion;

    internal static void RequireCurrentExactSchema(string? schemaVersion)
    {
        if (!IsFullyExactSchema(schemaVersion))
            throw new InvalidOperationException(
                $"IxvoLor requires Schema {FullyExactSchemaVersion} or later for current exact-money authority. " +
                $"Schema '{schemaVersion ?? ""}' is historical compatibility only.");
    }
}
