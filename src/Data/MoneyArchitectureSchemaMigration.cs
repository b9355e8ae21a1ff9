/*
 * Adds integer cent columns beside journal line Debit and Credit. It fills them by scaling each
 * amount by 100 and rounding half away from zero, then installs triggers that recompute them on
 * insert and on updates of Debit or Credit. After that it checks every row and records schema
 * version 34. It does nothing when the stored version already parses to 34 or more. All changes
 * share one transaction, so a failed check or statement leaves the database unchanged.
 */
using System;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class MoneyArchitectureSchemaMigration
{
    public const string TargetSchemaVersion="34";

    public static void Apply(SqliteConnection c)
    {
        // A database without SchemaInfo reads as "0". A non-numeric stored value fails the parse,
        // so the migration runs.
        if(int.TryParse(ReadSchema(c), out var current) && current >= 34) return;
        using var tx=c.BeginTransaction();
        EnsureColumn(c,tx,"JournalLines","DebitMinor","INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c,tx,"JournalLines","CreditMinor","INTEGER NOT NULL DEFAULT 0");
        // NULL amounts count as 0, and the cast truncates toward zero after the half is added.
        // Debit 12.345 becomes 1234.5 + 0.5 = 1235, and Credit -0.125 becomes -12.5 - 0.5 = -13.
        using(var cmd=c.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText=@"
UPDATE JournalLines
SET DebitMinor = CAST((COALESCE(Debit,0) * 100.0) + CASE WHEN COALESCE(Debit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER),
    CreditMinor = CAST((COALESCE(Credit,0) * 100.0) + CASE WHEN COALESCE(Credit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER);"; cmd.ExecuteNonQuery(); }
        using(var cmd=c.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText=@"
CREATE TRIGGER IF NOT EXISTS TR_JournalLines_MoneyMinor_Insert
AFTER INSERT ON JournalLines
BEGIN
  UPDATE JournalLines
     SET DebitMinor = CAST((COALESCE(NEW.Debit,0) * 100.0) + CASE WHEN COALESCE(NEW.Debit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER),
         CreditMinor = CAST((COALESCE(NEW.Credit,0) * 100.0) + CASE WHEN COALESCE(NEW.Credit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)
   WHERE Id = NEW.Id;
END;
CREATE TRIGGER IF NOT EXISTS TR_JournalLines_MoneyMinor_Update
AFTER UPDATE OF Debit,Credit ON JournalLines
BEGIN
  UPDATE JournalLines
     SET DebitMinor = CAST((COALESCE(NEW.Debit,0) * 100.0) + CASE WHEN COALESCE(NEW.Debit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER),
         CreditMinor = CAST((COALESCE(NEW.Credit,0) * 100.0) + CASE WHEN COALESCE(NEW.Credit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)
   WHERE Id = NEW.Id;
END;"; cmd.ExecuteNonQuery(); }
        // Recomputes with the very same expression, so any row whose cents differ from its amount
        // aborts the upgrade by throwing before Commit.
        using(var verify=c.CreateCommand()){ verify.Transaction=tx; verify.CommandText=@"
SELECT COUNT(*) FROM JournalLines
WHERE DebitMinor <> CAST((COALESCE(Debit,0) * 100.0) + CASE WHEN COALESCE(Debit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER)
   OR CreditMinor <> CAST((COALESCE(Credit,0) * 100.0) + CASE WHEN COALESCE(Credit,0) >= 0 THEN 0.5 ELSE -0.5 END AS INTEGER);";
            if(Convert.ToInt32(verify.ExecuteScalar()??0)!=0)
                throw new InvalidOperationException("FIXED41 exact-money migration verification failed. The company database was not upgraded.");
        }
        using(var cmd=c.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText="CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','34') ON CONFLICT(Key) DO UPDATE SET Value='34';"; cmd.ExecuteNonQuery(); }
        tx.Commit();
    }

    /// <summary>
    /// Runs before the transaction opens. It checks sqlite_master first so a missing SchemaInfo
    /// table does not raise an error, and a missing version row yields null, which maps to "0".
    /// </summary>
    private static string ReadSchema(SqliteConnection c)
    {
        using var check=c.CreateCommand(); check.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo'";
        if(Convert.ToInt32(check.ExecuteScalar()??0)==0) return "0";
        using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";
        return Convert.ToString(cmd.ExecuteScalar())??"0";
    }

    private static void EnsureColumn(SqliteConnection c,SqliteTransaction tx,string table,string column,string definition)
    {
        using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="PRAGMA table_info("+table+")";
        using var r=cmd.ExecuteReader(); while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return; r.Close();
        using var alter=c.CreateCommand(); alter.Transaction=tx; alter.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}"; alter.ExecuteNonQuery();
    }
}
