/*
 * Moves a database to schema 39 by adding PreviousHash and EventHash text columns to AuditEvents
 * and having AuditIntegrityService fill and check the hash chain. All of this happens in one
 * transaction that also records version 39. A database already at 39 only has its chain validated,
 * and one above 39 is refused without being changed.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

/// <summary>
/// Forward-only Schema 39.
/// Adds tamper-evident audit hash columns and verifies/backfills the historical chain
/// as an atomic part of the migration. A future schema or broken chain is never changed.
/// </summary>
public static class SecuritySchemaMigration
{
    public const string TargetSchemaVersion = "39";

    public static void Apply(SqliteConnection c)
    {
        var current = ReadSchema(c);
        // Any stored version above 39 throws before anything is written.
        if (int.TryParse(current, out var v) && v > 39)
            throw new InvalidOperationException($"This company uses newer schema {v}; IxvoLor Schema 39 will not mutate it.");
        // The exact string "39" is checked, and any lower or non-numeric value takes the migration
        // path below.
        if (current == TargetSchemaVersion)
        {
            // Validates with a null transaction since none is open yet. On failure the exception
            // stops startup, and nothing is repaired.
            if (!IxvoLor.App.Services.AuditIntegrityService.ValidateChain(c, null, out var error))
                throw new InvalidOperationException("IxvoLor detected a tamper-evident audit-chain integrity failure: " + error);
            return;
        }

        // Both column additions, the backfill and the version write commit together. An exception
        // from BackfillAndVerify leaves the transaction uncommitted, and its disposal rolls
        // everything back.
        using var tx = c.BeginTransaction();
        // The default '' gives existing rows a value, so the NOT NULL column can be added before
        // the backfill sets real hashes.
        EnsureColumn(c, tx, "AuditEvents", "PreviousHash", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(c, tx, "AuditEvents", "EventHash", "TEXT NOT NULL DEFAULT ''");
        IxvoLor.App.Services.AuditIntegrityService.BackfillAndVerify(c, tx);
        using (var upd = c.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','39') ON CONFLICT(Key) DO UPDATE SET Value='39';";
            upd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Called outside any transaction, and it returns "0" when SchemaInfo does not exist.
    /// </summary>
    private static string ReadSchema(SqliteConnection c)
    {
        using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";
        if (Convert.ToInt32(q.ExecuteScalar() ?? 0) == 0) return "0";
        using var v = c.CreateCommand();
        v.CommandText = "SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";
        return Convert.ToString(v.ExecuteScalar()) ?? "0";
    }

    /// <summary>
    /// Returns early when a column of that name exists, compared case-insensitively, and otherwise
    /// adds it.
    /// </summary>
    private static void EnsureColumn(SqliteConnection c, SqliteTransaction tx, string table, string column, string definition)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Unlike the RemainingExactMoneySchemaMigration helper, the table name is not bracket-escaped here, so callers pass
        // only fixed literal names.
        cmd.CommandText = $"PRAGMA table_info([{table}])";
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        r.Close();
        using var alter = c.CreateCommand();
        alter.Transaction = tx;
        alter.CommandText = $"ALTER TABLE [{table}] ADD COLUMN [{column}] {definition}";
        alter.ExecuteNonQuery();
    }
}
