/*
 * Gives each listed REAL money column a sibling INTEGER column named column + "Minor" that holds
 * the value in hundredths. One shared rounding expression fills it, and insert and update triggers
 * keep it current. Apply runs only below schema 38: inside one transaction it adds, backfills and
 * verifies each column that exists, builds the triggers per table, then records version 38.
 * RepairMissingMinorColumns runs regardless of version and only fills gaps, rebuilding a table's
 * triggers when it added a column there. Tables and columns absent from a database are skipped,
 * and a verification failure throws before commit, so the transaction is rolled back.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

/// <summary>
/// Remaining-decimal sweep. Adds exact integer-minor shadow columns for the
/// remaining workflow tables, backfills/verifies every row, then adds triggers so
/// routine target-table maintenance cannot make decimal REAL columns authoritative while
/// an older writer bypasses the public service layer. Existing values are preserved
/// (deterministic half-away-from-zero rounding; no double-count conversion).
/// </summary>
public static class RemainingExactMoneySchemaMigration
{
    /// <summary>
    /// Compared as an integer with the stored version, and Apply does nothing at or above it.
    /// </summary>
    public const string TargetSchemaVersion = "38";

    /// <summary>
    /// Maps each table to its REAL money columns, and every listed column gets a sibling named
    /// column + "Minor". Keys match case-insensitively.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> MoneyColumns = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Jobs"] = ["ContractAmount"],
        ["JobExpenses"] = ["Amount"],
        ["ServiceItems"] = ["Rate", "Cost"],
        ["InventoryAdjustments"] = ["UnitCost"],
        ["Assets"] = ["Basis", "SalvageValue", "OpeningAccumDep", "Proceeds"],
        ["AssetDepreciation"] = ["Amount"],
        ["Debts"] = ["OriginalPrincipal", "PaymentAmount", "BalloonAmount"],
        ["DebtPayments"] = ["PaymentAmount", "PrincipalAmount", "InterestAmount"],
        ["RecurringTransactions"] = ["Amount"],
        ["RecurringJournalTemplateLines"] = ["Debit", "Credit"],
        ["Budgets"] = ["Amount"],
        ["YearEndClosures"] = ["NetIncome"],
        ["Estimates"] = ["TotalCost", "TotalSell"],
        ["EstimateLines"] = ["MaterialUnitCost", "LaborUnitCost", "EquipmentUnitCost", "SubcontractorUnitCost", "OtherUnitCost"],
        ["JobCostLines"] = ["OriginalBudget", "ScheduledValue"],
        ["ChangeOrders"] = ["ContractAdjustment"],
        ["ChangeOrderLines"] = ["CostAdjustment"],
        ["CleaningWalkthroughs"] = ["LaborRate", "SuppliesCost", "TravelCost", "OtherCost", "MinimumPrice", "CustomerPrice"],
        ["CleaningWalkthroughAreas"] = ["AddOnCharge"],
        ["TruckingLoads"] = ["RatePerMile", "FlatPrice"],
        ["TruckingLoadEstimatedCosts"] = ["EstimatedAmount"],
        ["TruckingLoadCharges"] = ["Rate"],
    };

    public static void Apply(SqliteConnection c)
    {
        // The version is read before the transaction opens because, with Microsoft.Data.Sqlite, a
        // command whose Transaction is not set fails while the connection has one pending. A
        // stored "37" proceeds, "38" or "40" returns at once, and a missing or non-numeric value
        // also lets the migration run.
        if (int.TryParse(ReadSchema(c), out int v) && v >= int.Parse(TargetSchemaVersion, System.Globalization.CultureInfo.InvariantCulture)) return;
        using var tx = c.BeginTransaction();
        foreach (var item in MoneyColumns)
        {
            if (!TableExists(c, tx, item.Key)) continue;
            foreach (var column in item.Value)
            {
                if (!ColumnExists(c, tx, item.Key, column)) continue;
                // Existing rows take the default 0 until the backfill that follows overwrites
                // them.
                EnsureColumn(c, tx, item.Key, column + "Minor", "INTEGER NOT NULL DEFAULT 0");
                Backfill(c, tx, item.Key, column);
                // A mismatch throws here, and because the transaction is then never committed,
                // every table already converted in this run is rolled back with it.
                Verify(c, tx, item.Key, column);
            }
            // Triggers cover only the columns present in this database, so the trigger SQL never
            // names a column that does not exist.
            CreateSyncTriggers(c, tx, item.Key, item.Value.Where(x => ColumnExists(c, tx, item.Key, x)).ToArray());
        }
        using (var upd = c.CreateCommand())
        {
            upd.Transaction = tx;
            // Written in the same transaction, so the version only advances once every table has
            // been converted and verified.
            upd.CommandText = "CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','38') ON CONFLICT(Key) DO UPDATE SET Value='38';";
            upd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Startup repair for interrupted/older attempts of this migration. A
    /// money source without its exact-minor shadow is impossible by design; backfill it
    /// and create sync triggers if an older single-column build left a manual source edit
    /// without its exact companion.</summary>
    public static void RepairMissingMinorColumns(SqliteConnection c)
    {
        // A column is handled only when its source exists and its Minor sibling does not, so
        // columns already converted keep their stored values.
        using var tx = c.BeginTransaction();
        foreach (var item in MoneyColumns)
        {
            if (!TableExists(c, tx, item.Key)) continue;
            bool repaired = false;
            foreach (var column in item.Value)
            {
                if (!ColumnExists(c, tx, item.Key, column) || ColumnExists(c, tx, item.Key, column + "Minor")) continue;
                EnsureColumn(c, tx, item.Key, column + "Minor", "INTEGER NOT NULL DEFAULT 0");
                Backfill(c, tx, item.Key, column);
                Verify(c, tx, item.Key, column);
                repaired = true;
            }
            if (repaired)
            {
                using var drop = c.CreateCommand();
                drop.Transaction = tx;
                // CREATE TRIGGER IF NOT EXISTS would keep an older trigger that omits the newly
                // added column, so both triggers are dropped and then rebuilt over every column
                // that now has a Minor sibling.
                drop.CommandText = $"DROP TRIGGER IF EXISTS [TR_{item.Key}_MoneyMinor_Insert]; DROP TRIGGER IF EXISTS [TR_{item.Key}_MoneyMinor_Update];";
                drop.ExecuteNonQuery();
                CreateSyncTriggers(c, tx, item.Key, item.Value.Where(x => ColumnExists(c, tx, item.Key, x)).ToArray());
            }
        }
        // No version is written here, so SchemaInfo is left as it was.
        tx.Commit();
    }

    /// <summary>
    /// Converts a value to hundredths, rounding half away from zero. NULL counts as 0, the value is
    /// scaled by 100.0, and 0.5 is added with the value's sign before CAST to INTEGER truncates
    /// toward zero. For example, 0.125 gives 12.5 + 0.5 = 13.0, which casts to 13, and -0.125 gives
    /// -12.5 - 0.5 = -13.0, which casts to -13.
    /// </summary>
    private static string MoneyExpr(string column) => $"CAST((COALESCE({column},0) * 100.0) + CASE WHEN COALESCE({column},0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)";

    private static void Backfill(SqliteConnection c, SqliteTransaction tx, string table, string column)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Rewrites every row, including rows an earlier run filled, so repeated runs end with the
        // same values.
        cmd.CommandText = $"UPDATE [{table}] SET [{column}Minor]={MoneyExpr("[" + column + "]")}";
        cmd.ExecuteNonQuery();
    }

    private static void Verify(SqliteConnection c, SqliteTransaction tx, string table, string column)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Counts rows whose stored minor value differs from a fresh evaluation of the same
        // expression. A null scalar is treated as zero mismatches.
        cmd.CommandText = $"SELECT COUNT(*) FROM [{table}] WHERE [{column}Minor]<>{MoneyExpr("[" + column + "]")}";
        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) != 0)
            throw new InvalidOperationException($"FIXED46 exact-money migration verification failed for {table}.{column}. The company database was not upgraded.");
    }

    /// <summary>
    /// Builds two triggers per table that recompute every available Minor column from the row just
    /// written, matched by rowid. The update trigger fires only when a source column is in the
    /// UPDATE's SET list. Its own UPDATE sets only Minor columns, so it does not fire itself again.
    /// A Minor value written directly is replaced the next time its source is inserted or updated.
    /// </summary>
    private static void CreateSyncTriggers(SqliteConnection c, SqliteTransaction tx, string table, IReadOnlyList<string> columns)
    {
        if (columns.Count == 0) return;
        // Columns without a Minor sibling are left out, and when none remain no trigger is
        // created.
        var available = columns.Where(x => ColumnExists(c, tx, table, x + "Minor")).ToArray();
        if (available.Length == 0) return;
        var assignments = string.Join(",", available.Select(x => $"[{x}Minor]={MoneyExpr("NEW.[" + x + "]")}"));
        var updateColumns = string.Join(",", available.Select(x => "[" + x + "]"));
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $@"
CREATE TRIGGER IF NOT EXISTS [TR_{table}_MoneyMinor_Insert]
AFTER INSERT ON [{table}]
BEGIN
  UPDATE [{table}] SET {assignments} WHERE rowid=NEW.rowid;
END;
CREATE TRIGGER IF NOT EXISTS [TR_{table}_MoneyMinor_Update]
AFTER UPDATE OF {updateColumns} ON [{table}]
BEGIN
  UPDATE [{table}] SET {assignments} WHERE rowid=NEW.rowid;
END;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Parameterized lookup in sqlite_master limited to type 'table', so a view with that name
    /// counts as absent.
    /// </summary>
    private static bool TableExists(SqliteConnection c, SqliteTransaction tx, string table)
    { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name"; cmd.Parameters.AddWithValue("$name", table); return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0; }
    private static bool ColumnExists(SqliteConnection c, SqliteTransaction tx, string table, string column)
    { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "PRAGMA table_info([" + table.Replace("]", "]]", StringComparison.Ordinal) + "])"; using var r = cmd.ExecuteReader(); while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true; return false; }
    /// <summary>
    /// Runs without a transaction, so it must be called before one is opened. It returns "0" when
    /// SchemaInfo is absent.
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
    /// Adds the column only when it is missing, which lets both Apply and the repair run
    /// repeatedly.
    /// </summary>
    private static void EnsureColumn(SqliteConnection c, SqliteTransaction tx, string table, string column, string definition)
    {
        if (ColumnExists(c, tx, table, column)) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"ALTER TABLE [{table}] ADD COLUMN [{column}] {definition}";
        cmd.ExecuteNonQuery();
    }
}
