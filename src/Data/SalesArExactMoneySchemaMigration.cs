/*
 * Gives each money column of the invoice, customer payment and cash sale tables an integer
 * <name>Minor companion holding the value rounded to hundredths. Apply skips everything once the
 * stored schema version is 35 or higher. Otherwise, in one transaction, it adds the companion
 * columns, backfills them, installs insert and update triggers to keep them in step, and verifies
 * every row. It then stamps version 35 and commits. The same per-table column lists appear in all
 * four phases, so a money column added to one phase must be added to every phase.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class SalesArExactMoneySchemaMigration
{
    public const string TargetSchemaVersion = "35";

    public static void Apply(SqliteConnection c)
    {
        // ReadSchema runs outside the transaction. A missing SchemaInfo table reads as "0", so a
        // fresh database runs every step.
        if (int.TryParse(ReadSchema(c), out var version) && version >= 35) return;
        using var tx=c.BeginTransaction();
        EnsureColumn(c,tx,"Invoices","AmountMinor","INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c,tx,"InvoiceLines","RateMinor","INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c,tx,"InvoiceLines","AmountMinor","INTEGER NOT NULL DEFAULT 0");
        foreach(var col in new[] {"CashReceived","QuickPayFee","EfsFee","Discount","CreditUsed","CustomerCredit","Applied"}) EnsureColumn(c,tx,"CustomerPayments",col+"Minor","INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c,tx,"PaymentApplications","AmountMinor","INTEGER NOT NULL DEFAULT 0");
        foreach(var col in new[] {"Subtotal","Discount","SalesTax","Total","AmountReceived","ChangeDue"}) EnsureColumn(c,tx,"CashSales",col+"Minor","INTEGER NOT NULL DEFAULT 0");
        foreach(var col in new[] {"Rate","Discount","CostEach","Amount"}) EnsureColumn(c,tx,"CashSaleLines",col+"Minor","INTEGER NOT NULL DEFAULT 0");
        Backfill(c,tx,"Invoices",new[]{"Amount"});
        Backfill(c,tx,"InvoiceLines",new[]{"Rate","Amount"});
        Backfill(c,tx,"CustomerPayments",new[]{"CashReceived","QuickPayFee","EfsFee","Discount","CreditUsed","CustomerCredit","Applied"});
        Backfill(c,tx,"PaymentApplications",new[]{"Amount"});
        Backfill(c,tx,"CashSales",new[]{"Subtotal","Discount","SalesTax","Total","AmountReceived","ChangeDue"});
        Backfill(c,tx,"CashSaleLines",new[]{"Rate","Discount","CostEach","Amount"});
        CreateSyncTriggers(c,tx,"Invoices","Id",new[]{"Amount"});
        CreateSyncTriggers(c,tx,"InvoiceLines","Id",new[]{"Rate","Amount"});
        CreateSyncTriggers(c,tx,"CustomerPayments","Id",new[]{"CashReceived","QuickPayFee","EfsFee","Discount","CreditUsed","CustomerCredit","Applied"});
        // The AND condition replaces the key-based match, so a payment application row is found by
        // its PaymentId and InvoiceId pair.
        CreateSyncTriggers(c,tx,"PaymentApplications","PaymentId||'|'||InvoiceId",new[]{"Amount"},"PaymentId=NEW.PaymentId AND InvoiceId=NEW.InvoiceId");
        CreateSyncTriggers(c,tx,"CashSales","Id",new[]{"Subtotal","Discount","SalesTax","Total","AmountReceived","ChangeDue"});
        CreateSyncTriggers(c,tx,"CashSaleLines","Id",new[]{"Rate","Discount","CostEach","Amount"});
        Verify(c,tx,"Invoices",new[]{"Amount"});
        Verify(c,tx,"InvoiceLines",new[]{"Rate","Amount"});
        Verify(c,tx,"CustomerPayments",new[]{"CashReceived","QuickPayFee","EfsFee","Discount","CreditUsed","CustomerCredit","Applied"});
        Verify(c,tx,"PaymentApplications",new[]{"Amount"});
        Verify(c,tx,"CashSales",new[]{"Subtotal","Discount","SalesTax","Total","AmountReceived","ChangeDue"});
        Verify(c,tx,"CashSaleLines",new[]{"Rate","Discount","CostEach","Amount"});
        // This is reached only when the version is below 35 or unreadable, so a higher stamp is
        // never lowered.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','35') ON CONFLICT(Key) DO UPDATE SET Value='35';";cmd.ExecuteNonQuery();}
        tx.Commit();
    }
    /// <summary>
    /// Rounds half away from zero: -3.456 gives -345.6-0.5=-346.1, which CAST truncates to -346. A
    /// product just under 1999 for 19.99 still reaches 1999 after the added 0.5. NULL counts as 0.
    /// </summary>
    private static string MoneyExpr(string column)=>$"CAST((COALESCE({column},0) * 100.0) + CASE WHEN COALESCE({column},0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)";
    /// <summary>
    /// All listed columns are set in one UPDATE per table, for example RateMinor and AmountMinor
    /// together on InvoiceLines.
    /// </summary>
    private static void Backfill(SqliteConnection c,SqliteTransaction tx,string table,IReadOnlyList<string> columns)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="UPDATE "+table+" SET "+string.Join(",",columns.Select(x=>x+"Minor="+MoneyExpr(x))); cmd.ExecuteNonQuery(); }
    /// <summary>
    /// The per-column mismatch tests are joined with OR, so one count covers the whole table and
    /// the exception names only the table. Apply's transaction then rolls back when disposed.
    /// </summary>
    private static void Verify(SqliteConnection c,SqliteTransaction tx,string table,IReadOnlyList<string> columns)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT COUNT(*) FROM "+table+" WHERE "+string.Join(" OR ",columns.Select(x=>x+"Minor<>"+MoneyExpr(x)));
      if(Convert.ToInt32(cmd.ExecuteScalar()??0)!=0) throw new InvalidOperationException("FIXED43 exact-money migration verification failed for "+table+". The company database was not upgraded."); }
    /// <summary>
    /// Each trigger recomputes every listed Minor column of the affected row whenever any listed
    /// column changes. Its SET touches only Minor columns, which are outside the UPDATE OF list, so
    /// the update trigger does not fire again. IF NOT EXISTS keeps any existing trigger of the same
    /// name.
    /// </summary>
    private static void CreateSyncTriggers(SqliteConnection c,SqliteTransaction tx,string table,string keyExpression,IReadOnlyList<string> columns,string? compositeWhere=null)
    {
        string vals=string.Join(",",columns.Select(x=>$"{x}Minor=CAST((COALESCE(NEW.{x},0) * 100.0) + CASE WHEN COALESCE(NEW.{x},0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)"));
        string whenCols=string.Join(",",columns);
        string where=compositeWhere ?? keyExpression+"=NEW."+keyExpression;
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=$@"
CREATE TRIGGER IF NOT EXISTS TR_{table}_MoneyMinor_Insert
AFTER INSERT ON {table}
BEGIN
  UPDATE {table} SET {vals} WHERE {where};
END;
CREATE TRIGGER IF NOT EXISTS TR_{table}_MoneyMinor_Update
AFTER UPDATE OF {whenCols} ON {table}
BEGIN
  UPDATE {table} SET {vals} WHERE {where};
END;";cmd.ExecuteNonQuery();
    }
    private static string ReadSchema(SqliteConnection c)
    { using var ca=c.CreateCommand();ca.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";if(Convert.ToInt32(ca.ExecuteScalar()??0)==0)return "0"; using var v=c.CreateCommand();v.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";return Convert.ToString(v.ExecuteScalar())??"0"; }
    private static void EnsureColumn(SqliteConnection c,SqliteTransaction tx,string table,string column,string definition)
    { using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="PRAGMA table_info("+table+")";using var r=cmd.ExecuteReader();while(r.Read()){if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)){return;}}r.Close();using var alter=c.CreateCommand();alter.Transaction=tx;alter.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}";alter.ExecuteNonQuery(); }
}
