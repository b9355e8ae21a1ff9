/*
 * Decides whether payroll SQL reads an exact minor-unit column or the legacy real-valued column,
 * and builds the matching dollar expression. UsesExactMinorUnits checks the column and the
 * SchemaInfo version; its result is then passed as the exact flag to Dollars.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Chooses between legacy real-valued payroll money columns and exact minor-unit columns when building SQL.
/// </summary>
internal static class PayrollMoneyCompatibility
{
    internal static bool UsesExactMinorUnits(SqliteConnection c, string table, string minorColumn, SqliteTransaction? tx = null)
    {
        bool has=ColumnExists(c,table,minorColumn,tx);
        // A missing SchemaInfo table or a non-numeric version counts as 0, so the column is
        // optional.
        int schema=int.TryParse(ReadSchema(c,tx),out int v)?v:0;
        // From schema 37 on the exact minor column is required; older schemas use it only when present.
        if(schema>=37)
        {
            if(!has) throw new InvalidOperationException($"IxvoLor schema {schema} is missing required exact-money column {table}.{minorColumn}. Payroll was not read using legacy money.");
            return true;
        }
        return has;
    }

    /// <summary>
    /// The minor column is column plus "Minor". Dollars(true,"Gross","e") gives
    /// "e.GrossMinor/100.0"; with false it gives "COALESCE(e.Gross,0)".
    /// </summary>
    internal static string Dollars(bool exact, string column, string alias="")
        => exact ? Prefix(alias) + column + "Minor/100.0" : "COALESCE(" + Prefix(alias) + column + ",0)";

    private static bool ColumnExists(SqliteConnection c, string table, string column, SqliteTransaction? tx)
    {
        using var cmd=c.CreateCommand();
        cmd.Transaction=tx;
        // Doubling ']' keeps the table name inside one bracket-quoted identifier.
        cmd.CommandText="PRAGMA table_info([" + table.Replace("]","]]", StringComparison.Ordinal) + "])";
        using var r=cmd.ExecuteReader();
        while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string ReadSchema(SqliteConnection c, SqliteTransaction? tx)
    {
        // Checking sqlite_master first avoids an error when SchemaInfo does not exist.
        using(var missing=c.CreateCommand()){ missing.Transaction=tx; missing.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'"; if(Convert.ToInt32(missing.ExecuteScalar()??0)==0) return ""; }
        using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1"; return cmd.ExecuteScalar()?.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// "e" and "e." both become "e."; a blank alias adds nothing.
    /// </summary>
    private static string Prefix(string alias)=>string.IsNullOrWhiteSpace(alias)?"":alias.TrimEnd('.')+".";
}
