/*
 * Chooses between exact integer minor-unit money columns and older legacy columns when reading
 * money, and builds the matching SQL dollar expression. UsesExactMinorUnits decides the mode from
 * the schema version and the column's presence, and Dollars then emits the expression for that
 * mode.
 */
namespace IxvoLor.App.Services;

static class SalesArMoneyCompatibility
{
    /// <summary>
    /// From schema version 35 on, the minor-unit column is required and its absence throws. With an
    /// older, missing or non-numeric version, the result is simply whether the column exists.
    /// </summary>
    internal static bool UsesExactMinorUnits(Microsoft.Data.Sqlite.SqliteConnection c,string table,string minorColumn,Microsoft.Data.Sqlite.SqliteTransaction? tx=null)
    {
        bool exists=ColumnExists(c,table,minorColumn,tx);
        if(int.TryParse(ReadSchema(c,tx),out int version)&&version>=35)
        {
            if(!exists) throw new InvalidOperationException($"IxvoLor schema {version} is missing required exact-money column {table}.{minorColumn}. The company was not read using legacy money.");
            return true;
        }
        return exists;
    }

    /// <summary>
    /// For example, Dollars(true,"Amount","AmountMinor","i") yields i.AmountMinor/100.0, and with
    /// exact false it yields COALESCE(i.Amount,0).
    /// </summary>
    internal static string Dollars(bool exact,string legacyColumn,string minorColumn,string alias="")
        => exact ? Prefix(alias)+minorColumn+"/100.0"
            : "COALESCE("+Prefix(alias)+legacyColumn+",0)";

    static bool ColumnExists(Microsoft.Data.Sqlite.SqliteConnection c,string table,string column,Microsoft.Data.Sqlite.SqliteTransaction? tx)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;
        // Closing brackets in the table name are doubled so the name stays inside the
        // bracket-quoted identifier.
        cmd.CommandText="PRAGMA table_info(["+table.Replace("]","]]",StringComparison.Ordinal)+"])";
        using var r=cmd.ExecuteReader();
        while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static string ReadSchema(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction? tx)
    {
        // Returns empty text when no SchemaInfo table exists. The version parse then fails, and
        // the caller falls back to checking the column.
        using(var exists=c.CreateCommand()){exists.Transaction=tx;exists.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";if(Convert.ToInt32(exists.ExecuteScalar()??0)==0)return "";}
        using var cmd=c.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";
        return cmd.ExecuteScalar()?.ToString()?.Trim()??"";
    }

    static string Prefix(string a)=>string.IsNullOrWhiteSpace(a)?"":a.TrimEnd('.')+".";
}
