/*
 * Rewrites Status values spelled 'cancelled' to 'Canceled' in Jobs and ScheduleEntries inside one
 * transaction, so both tables change or neither does. A table that does not exist is skipped.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class CanceledStatusNormalization
{
    public static void Apply(SqliteConnection c)
    {
        using var tx = c.BeginTransaction();
        Normalize(c, tx, "Jobs");
        Normalize(c, tx, "ScheduleEntries");
        tx.Commit();
    }

    private static void Normalize(SqliteConnection c, SqliteTransaction tx, string table)
    {
        using var exists = c.CreateCommand();
        exists.Transaction = tx;
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
        exists.Parameters.AddWithValue("$name", table);
        if (Convert.ToInt32(exists.ExecuteScalar() ?? 0) == 0) return;

        using var update = c.CreateCommand();
        update.Transaction = tx;
        // ' CANCELLED ' trims and lowercases to 'cancelled' and is rewritten. A NULL Status
        // becomes '' through COALESCE and is left alone.
        update.CommandText = "UPDATE " + table + " SET Status='Canceled' WHERE lower(trim(COALESCE(Status,'')))='cancelled'";
        update.ExecuteNonQuery();
    }
}
