/*
 * Keeps a SHA-256 hash chain over AuditEvents in rowid order, where each event's hash covers the
 * previous event's hash plus its own fields. The newest hash is also stored in Settings as
 * AuditChainHead. BackfillAndVerify rewrites the whole chain inside the caller's transaction and
 * then checks it. ValidateChain recomputes the chain from GENESIS and compares each link, each
 * hash and the stored head. UsesHashChain decides whether any of this applies.
 */
using System.Globalization; using System.Security.Cryptography; using System.Text; using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Deterministic SHA-256 audit hash chain and tamper/rollback verifier.
/// </summary>
internal static class AuditIntegrityService
{
    /// <summary>
    /// Schema versions at or above this value must have the hash-chain columns.
    /// </summary>
    internal const int ChainSchemaVersion = 39;
    /// <summary>
    /// Serves as the previous hash of the first event, and as the head when no hashes exist.
    /// </summary>
    internal const string GenesisHash = "GENESIS";

    /// <summary>
    /// When the schema version reads as 39 or more, the chain is required and missing columns
    /// throw. When the version is lower or unreadable, the chain is used only if both columns
    /// exist. For example, "38" with the columns returns true, while "39" without them throws.
    /// </summary>
    internal static bool UsesHashChain(SqliteConnection c, SqliteTransaction? tx = null)
    {
        bool hasColumns = ColumnExists(c, tx, "AuditEvents", "PreviousHash") && ColumnExists(c, tx, "AuditEvents", "EventHash");
        string schemaText = ReadSchema(c, tx);
        if (int.TryParse(schemaText, out int schema) && schema >= ChainSchemaVersion)
        {
            if (!hasColumns)
                throw new InvalidOperationException($"IxvoLor schema {schema} is missing the tamper-evident AuditEvents hash-chain columns.");
            return true;
        }
        return hasColumns;
    }

    internal static string ComputeEventHash(string? previousHash, string? id, string? timestamp, string? windowsUser, string? appUser, string? appUserId, string? computer, string? version, string? action, string? area, string? recordKey, string? details)
    {
        // Fields are joined with the U+001F unit separator, so shifting text between adjacent
        // fields changes the hash. Null and empty values hash identically.
        string canonical = string.Join("\u001F", previousHash ?? "", id ?? "", timestamp ?? "", windowsUser ?? "", appUser ?? "", appUserId ?? "", computer ?? "", version ?? "", action ?? "", area ?? "", recordKey ?? "", details ?? "");
        // The hash is returned as upper-case hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    internal static string ReadHead(SqliteConnection c, SqliteTransaction? tx = null)
    {
        // Picks the latest row by rowid that has a non-empty hash, ignoring any unhashed rows
        // after it.
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "SELECT COALESCE(EventHash,'') FROM AuditEvents WHERE COALESCE(EventHash,'')<>'' ORDER BY rowid DESC LIMIT 1";
        string? head = cmd.ExecuteScalar()?.ToString();
        return string.IsNullOrWhiteSpace(head) ? GenesisHash : head!;
    }

    internal static void StoreHead(SqliteConnection c, SqliteTransaction tx, string head)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        // This upsert writes the head or replaces the existing one.
        cmd.CommandText = "INSERT INTO Settings(Key,Value) VALUES('AuditChainHead',$h) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        cmd.Parameters.AddWithValue("$h", head); cmd.ExecuteNonQuery();
    }

    internal static void BackfillAndVerify(SqliteConnection c, SqliteTransaction tx)
    {
        string previous = GenesisHash;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT rowid,Id,Timestamp,COALESCE(WindowsUser,''),COALESCE(AppUser,''),COALESCE(AppUserId,''),COALESCE(Computer,''),COALESCE(Version,''),Action,Area,COALESCE(RecordKey,''),COALESCE(Details,'') FROM AuditEvents ORDER BY rowid";
            using var r = cmd.ExecuteReader();
            var rows = new List<(long RowId,string Id,string Ts,string WU,string AU,string AUId,string PC,string Ver,string Act,string Area,string RK,string Det)>();
            while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10), r.GetString(11)));
            // All rows are buffered and the reader closed before any UPDATE runs on the same
            // connection.
            r.Close();
            foreach (var row in rows)
            {
                string hash = ComputeEventHash(previous, row.Id, row.Ts, row.WU, row.AU, row.AUId, row.PC, row.Ver, row.Act, row.Area, row.RK, row.Det);
                using var up = c.CreateCommand(); up.Transaction = tx; up.CommandText = "UPDATE AuditEvents SET PreviousHash=$p,EventHash=$h WHERE rowid=$r";
                up.Parameters.AddWithValue("$p", previous); up.Parameters.AddWithValue("$h", hash); up.Parameters.AddWithValue("$r", row.RowId); up.ExecuteNonQuery();
                // Each row's hash becomes the next row's PreviousHash.
                previous = hash;
            }
        }
        // An empty AuditEvents table stores GENESIS as the head.
        StoreHead(c, tx, previous);
        // Verification runs straight after the rewrite and throws on any mismatch.
        if (!ValidateChain(c, tx, out string err)) throw new InvalidOperationException("FIXED48 audit-chain migration verification failed: " + err);
    }

    internal static bool ValidateChain(SqliteConnection c, SqliteTransaction? tx, out string error)
    {
        error = "";
        // With no chain in use, the method reports success with an empty error, though
        // UsesHashChain can still throw.
        if (!UsesHashChain(c, tx)) return true;
        string previous = GenesisHash;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT Id,Timestamp,COALESCE(WindowsUser,''),COALESCE(AppUser,''),COALESCE(AppUserId,''),COALESCE(Computer,''),COALESCE(Version,''),Action,Area,COALESCE(RecordKey,''),COALESCE(Details,''),COALESCE(PreviousHash,''),COALESCE(EventHash,'') FROM AuditEvents ORDER BY rowid";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The link is compared case-sensitively against the recomputed upper-case hash,
                // whereas EventHash below is compared ignoring case.
                if (!string.Equals(r.GetString(11), previous, StringComparison.Ordinal)) { error = "PreviousHash link mismatch."; return false; }
                string expected = ComputeEventHash(previous, r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10));
                if (!string.Equals(r.GetString(12), expected, StringComparison.OrdinalIgnoreCase)) { error = "EventHash mismatch."; return false; }
                previous = expected;
            }
        }
        using var head = c.CreateCommand(); head.Transaction = tx; head.CommandText = "SELECT Value FROM Settings WHERE Key='AuditChainHead' LIMIT 1";
        string? stored = head.ExecuteScalar()?.ToString();
        // A missing AuditChainHead setting counts as GENESIS, so an empty table with no setting
        // passes.
        if (!string.Equals(stored ?? GenesisHash, previous, StringComparison.OrdinalIgnoreCase)) { error = "AuditChainHead mismatch."; return false; }
        return true;
    }

    private static bool ColumnExists(SqliteConnection c, SqliteTransaction? tx, string table, string column)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "PRAGMA table_info([" + table + "])";
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string ReadSchema(SqliteConnection c, SqliteTransaction? tx)
    {
        using var exists = c.CreateCommand(); exists.Transaction = tx; exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";
        // Without a SchemaInfo table this returns "", which fails to parse, so UsesHashChain falls
        // back to checking the columns.
        if (Convert.ToInt32(exists.ExecuteScalar() ?? 0) == 0) return "";
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";
        return cmd.ExecuteScalar()?.ToString()?.Trim() ?? "";
    }
}
