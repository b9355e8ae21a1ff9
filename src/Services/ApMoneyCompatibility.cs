/*
 * Decides whether a table stores money as exact integer minor units or as a legacy amount column,
 * then builds the matching SQL expression in dollars. The column check and the schema-version read
 * run on the caller's connection and optional transaction.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

internal static class ApMoneyCompatibility
{
    internal static bool UsesExactMinorUnits(SqliteConnection c,string table,
        string minorColumn="AmountMinor",SqliteTransaction? tx=null)
    {
        bool hasExact=ColumnExists(c,table,minorColumn,tx);
        // From schema 36 onward the minor-unit column is required, so a missing column throws
        // instead of falling back. A missing or non-numeric version falls back to whether the
        // column exists.
        if(int.TryParse(ReadSchema(c,tx),out int version)&&version>=36)
        {
            if(!hasExact) throw new InvalidOperationException($"IxvoLor schema {version} is missing required exact-money column {table}.{minorColumn}. The company was not read using legacy money.");
            return true;
        }
        return hasExact;
    }

    /// <summary>
    /// With exact set and alias "a" this gives "a.AmountMinor/100.0". The legacy form wraps Amount
    /// in COALESCE so NULL amounts read as zero.
    /// </summary>
    internal static string Dollars(bool exact,string alias="")=>exact
        ? Prefix(alias)+"AmountMinor/100.0"
        : "COALESCE("+Prefix(alias)+"Amount,0)";

    static bool ColumnExists(SqliteConnection c,string table,string column,SqliteTransaction? tx)
    {
        using var q=c.CreateCommand(); q.Transaction=tx;
        q.CommandText=$"PRAGMA table_info([{table.Replace("]","]]",StringComparison.Ordinal)}])";
        using var r=q.ExecuteReader();
        while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static string ReadSchema(SqliteConnection c,SqliteTransaction? tx)
    {
        using(var q=c.CreateCommand())
        {
            q.Transaction=tx;
            q.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";
            if(Convert.ToInt32(q.ExecuteScalar()??0)==0) return "";
        }
        using var read=c.CreateCommand(); read.Transaction=tx;
        read.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";
        return read.ExecuteScalar()?.ToString()?.Trim()??"";
    }

    static string Prefix(string alias)=>string.IsNullOrWhiteSpace(alias)?"":alias.TrimEnd('.')+".";
}
