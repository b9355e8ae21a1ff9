/*
 * Adds an integer <name>Minor column for each money column of PayrollEntries and
 * EmployeeTaxProfiles, fills it with the value rounded to hundredths, and keeps it current through
 * insert and update triggers. Apply does nothing once the stored schema version is 37 or higher.
 * Otherwise, inside one transaction, it adds the columns, backfills them, creates the triggers and
 * checks every column. It then stamps version 37 and commits. Any failure throws before the
 * commit, and the disposed transaction rolls back all of it.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class PayrollExactMoneySchemaMigration
{
    public const string TargetSchemaVersion = "37";
    /// <summary>
    /// Each name here gets its own Minor column, backfill, trigger assignment and check, so a new
    /// money column needs only a new entry.
    /// </summary>
    private static readonly string[] PayrollEntryMoneyColumns = ["RegularPay", "OvertimePay", "GrossPay", "FederalWithholding", "StateWithholding", "SocialSecurity", "Medicare", "AdditionalMedicare", "StateDisability", "OtherDeductions", "EmployerSocialSecurity", "EmployerMedicare", "EmployerStateTaxes", "EmployerTaxes", "NetPay"];
    private static readonly string[] TaxProfileMoneyColumns = ["FederalDependentsCredit", "FederalOtherIncome", "FederalDeductions", "FederalExtraWithholding", "PriorYtdTaxableWages", "StateExtraWithholding"];

    public static void Apply(SqliteConnection c)
    {
        if (int.TryParse(ReadSchema(c), out var version) && version >= 37) return;
        using var tx = c.BeginTransaction();
        foreach (var col in PayrollEntryMoneyColumns) EnsureColumn(c, tx, "PayrollEntries", col + "Minor", "INTEGER NOT NULL DEFAULT 0");
        foreach (var col in TaxProfileMoneyColumns) EnsureColumn(c, tx, "EmployeeTaxProfiles", col + "Minor", "INTEGER NOT NULL DEFAULT 0");
        foreach (var col in PayrollEntryMoneyColumns) Backfill(c, tx, "PayrollEntries", col);
        foreach (var col in TaxProfileMoneyColumns) Backfill(c, tx, "EmployeeTaxProfiles", col);
        CreateSyncTriggers(c, tx, "PayrollEntries", "Id", PayrollEntryMoneyColumns);
        CreateSyncTriggers(c, tx, "EmployeeTaxProfiles", "EmployeeId", TaxProfileMoneyColumns);
        foreach (var col in PayrollEntryMoneyColumns) Verify(c, tx, "PayrollEntries", col);
        foreach (var col in TaxProfileMoneyColumns) Verify(c, tx, "EmployeeTaxProfiles", col);
        // This is reached only below 37 or on an unreadable version, so the stamp never lowers a
        // stored version.
        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','37') ON CONFLICT(Key) DO UPDATE SET Value='37';"; cmd.ExecuteNonQuery(); }
        tx.Commit();
    }

    /// <summary>
    /// Rounds half away from zero before CAST truncates toward zero: 7.5 gives 750+0.5=750.5 and
    /// becomes 750, while -0.125 gives -12.5-0.5=-13.0 and becomes -13. NULL is treated as 0.
    /// </summary>
    private static string MoneyExpr(string column) => $"CAST((COALESCE({column},0) * 100.0) + CASE WHEN COALESCE({column},0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)";

    private static void Backfill(SqliteConnection c, SqliteTransaction tx, string table, string column)
    { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = $"UPDATE {table} SET {column}Minor={MoneyExpr(column)}"; cmd.ExecuteNonQuery(); }

    /// <summary>
    /// The check is made one column at a time so the exception can name table.column.
    /// </summary>
    private static void Verify(SqliteConnection c, SqliteTransaction tx, string table, string column)
    { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = $"SELECT COUNT(*) FROM {table} WHERE {column}Minor<>{MoneyExpr(column)}"; if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) != 0) throw new InvalidOperationException($"FIXED45 exact-money migration verification failed for {table}.{column}. The company database was not upgraded."); }

    /// <summary>
    /// One pair of triggers per table recomputes every Minor column of the row, so updating any one
    /// listed column refreshes them all. The body sets only Minor columns, which are outside the
    /// UPDATE OF list, so it does not refire itself. IF NOT EXISTS leaves any existing trigger of
    /// the same name unchanged.
    /// </summary>
    private static void CreateSyncTriggers(SqliteConnection c, SqliteTransaction tx, string table, string keyColumn, IReadOnlyList<string> columns)
    {
        string vals = string.Join(",", columns.Select(x => x + "Minor=" + MoneyExpr("NEW." + x)));
        string whenCols = string.Join(",", columns);
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = $@"
CREATE TRIGGER IF NOT EXISTS TR_{table}_MoneyMinor_Insert
AFTER INSERT ON {table}
BEGIN
  UPDATE {table} SET {vals} WHERE {keyColumn}=NEW.{keyColumn};
END;
CREATE TRIGGER IF NOT EXISTS TR_{table}_MoneyMinor_Update
AFTER UPDATE OF {whenCols} ON {table}
BEGIN
  UPDATE {table} SET {vals} WHERE {keyColumn}=NEW.{keyColumn};
END;"; cmd.ExecuteNonQuery();
    }

    private static string ReadSchema(SqliteConnection c)
    { using var ca = c.CreateCommand(); ca.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'"; if (Convert.ToInt32(ca.ExecuteScalar() ?? 0) == 0) return "0"; using var v = c.CreateCommand(); v.CommandText = "SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1"; return Convert.ToString(v.ExecuteScalar()) ?? "0"; }

    private static void EnsureColumn(SqliteConnection c, SqliteTransaction tx, string table, string column, string definition)
    { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "PRAGMA table_info(" + table + ")"; using var r = cmd.ExecuteReader(); while (r.Read()) { if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return; } r.Close(); using var alter = c.CreateCommand(); alter.Transaction = tx; alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}"; alter.ExecuteNonQuery(); }
}
