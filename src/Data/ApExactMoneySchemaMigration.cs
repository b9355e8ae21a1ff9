/*
 * Adds an integer AmountMinor column to the four vendor bill and payment tables, fills it from
 * Amount rounded to hundredths, and keeps it in step through insert and update triggers, all in
 * one transaction on the caller's connection. Apply first reads the stored schema version and
 * returns at once when it is 36 or higher. Columns are added, backfilled, given triggers and then
 * rechecked row by row. Only then is the version stamped and the transaction committed, so a
 * failed check leaves the commit unreached.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class ApExactMoneySchemaMigration
{
    public const string TargetSchemaVersion = "36";

    public static void Apply(SqliteConnection c)
    {
        // ReadSchema runs before the transaction opens. A version that does not parse as an
        // integer falls through and runs the migration.
        if (int.TryParse(ReadSchema(c), out var version) && version >= 36) return;
        using var tx=c.BeginTransaction();
        foreach(var table in new[]{"VendorBills","VendorBillLines","VendorPayments","VendorPaymentApplications"}) EnsureColumn(c,tx,table,"AmountMinor","INTEGER NOT NULL DEFAULT 0");
        foreach(var table in new[]{"VendorBills","VendorBillLines","VendorPayments","VendorPaymentApplications"}) Backfill(c,tx,table,"Amount");
        CreateSyncTriggers(c,tx,"VendorBills","Id","Amount");
        CreateSyncTriggers(c,tx,"VendorBillLines","Id","Amount");
        CreateSyncTriggers(c,tx,"VendorPayments","Id","Amount");
        // PaymentApplications rows are matched on PaymentId and BillId together, and this
        // condition replaces the key-based match.
        CreateSyncTriggers(c,tx,"VendorPaymentApplications","PaymentId||'|'||BillId","Amount","PaymentId=NEW.PaymentId AND BillId=NEW.BillId");
        foreach(var table in new[]{"VendorBills","VendorBillLines","VendorPayments","VendorPaymentApplications"}) Verify(c,tx,table,"Amount");
        // This write is reached only when the stored version is below 36 or unreadable, so it
        // never lowers a higher stamp.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','36') ON CONFLICT(Key) DO UPDATE SET Value='36';";cmd.ExecuteNonQuery();}
        tx.Commit();
    }
    /// <summary>
    /// Rounds half away from zero: it adds 0.5 to x*100, or subtracts 0.5 when x is negative, then
    /// CAST truncates toward zero. If 19.99*100.0 lands just under 1999, it becomes about 1999.49
    /// and casts to 1999. For -3.456, -345.6-0.5=-346.1 casts to -346. NULL counts as 0.
    /// </summary>
    private static string MoneyExpr(string column)=>$"CAST((COALESCE({column},0) * 100.0) + CASE WHEN COALESCE({column},0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)";
    private static void Backfill(SqliteConnection c,SqliteTransaction tx,string table,string column)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=$"UPDATE {table} SET {column}Minor={MoneyExpr(column)}"; cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Any row whose stored minor value differs from a fresh rounding of Amount throws. Apply's
    /// transaction is then disposed uncommitted and rolls back every earlier step.
    /// </summary>
    private static void Verify(SqliteConnection c,SqliteTransaction tx,string table,string column)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=$"SELECT COUNT(*) FROM {table} WHERE {column}Minor<>{MoneyExpr(column)}";
      if(Convert.ToInt32(cmd.ExecuteScalar()??0)!=0) throw new InvalidOperationException("FIXED44 exact-money migration verification failed for "+table+". The company database was not upgraded."); }
    /// <summary>
    /// Only the table name and the NEW-based WHERE go into the triggers. The trigger body updates
    /// only AmountMinor, which is not in the UPDATE OF list, so it does not fire the update trigger
    /// again.
    /// </summary>
    private static void CreateSyncTriggers(SqliteConnection c,SqliteTransaction tx,string table,string keyExpression,string column,string? compositeWhere=null)
    {
        string where=compositeWhere ?? keyExpression+"=NEW."+keyExpression;
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=$@"
CREATE TRIGGER IF NOT EXISTS TR_{table}_MoneyMinor_Insert
AFTER INSERT ON {table}
BEGIN
  UPDATE {table} SET {column}Minor=CAST((COALESCE(NEW.{column},0) * 100.0) + CASE WHEN COALESCE(NEW.{column},0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER) WHERE {where};
END;
CREATE TRIGGER IF NOT EXISTS TR_{table}_MoneyMinor_Update
AFTER UPDATE OF {column} ON {table}
BEGIN
  UPDATE {table} SET {column}Minor=CAST((COALESCE(NEW.{column},0) * 100.0) + CASE WHEN COALESCE(NEW.{column},0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER) WHERE {where};
END;";cmd.ExecuteNonQuery();
    }
    private static string ReadSchema(SqliteConnection c)
    { using var ca=c.CreateCommand();ca.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";if(Convert.ToInt32(ca.ExecuteScalar()??0)==0)return "0"; using var v=c.CreateCommand();v.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";return Convert.ToString(v.ExecuteScalar())??"0"; }
    private static void EnsureColumn(SqliteConnection c,SqliteTransaction tx,string table,string column,string definition)
    { using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="PRAGMA table_info("+table+")";using var r=cmd.ExecuteReader();while(r.Read()){if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)){return;}}r.Close();using var alter=c.CreateCommand();alter.Transaction=tx;alter.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}";alter.ExecuteNonQuery(); }
}
