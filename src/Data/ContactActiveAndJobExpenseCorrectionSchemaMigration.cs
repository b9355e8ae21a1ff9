/*
 * Brings the schema to version 22. It adds an Active flag to Contacts and status plus
 * correction-link columns to JobExpenses, then backfills blanks and indexes expense status.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class ContactActiveAndJobExpenseCorrectionSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        // Rows present when a NOT NULL column is added take its default, so existing contacts
        // become active and existing expenses 'Posted'.
        EnsureColumn(c, "Contacts", "Active", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(c, "JobExpenses", "Status", "TEXT NOT NULL DEFAULT 'Posted'");
        EnsureColumn(c, "JobExpenses", "CorrectionEntryId", "TEXT");
        EnsureColumn(c, "JobExpenses", "CorrectedAt", "TEXT");
        EnsureColumn(c, "JobExpenses", "CorrectedBy", "TEXT");
        EnsureColumn(c, "JobExpenses", "CorrectionReason", "TEXT");
        EnsureColumn(c, "JobExpenses", "CorrectionType", "TEXT");
        EnsureColumn(c, "JobExpenses", "ReplacementExpenseId", "TEXT");
        EnsureColumn(c, "JobExpenses", "OriginalExpenseId", "TEXT");

        using var cmd = c.CreateCommand();
        // The backfills matter only where a column existed before without these constraints, since
        // EnsureColumn leaves an existing column unchanged. An expense Status of '  ' counts as
        // blank and becomes 'Posted'.
        cmd.CommandText = """
UPDATE Contacts SET Active=1 WHERE Active IS NULL;
UPDATE JobExpenses SET Status='Posted' WHERE Status IS NULL OR trim(Status)='';
CREATE INDEX IF NOT EXISTS IX_JobExpenses_Status ON JobExpenses(JobNo,Status,Date);
CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','22')
ON CONFLICT(Key) DO UPDATE SET Value='22';
""";
        cmd.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection c, string table, string column, string definition)
    {
        using var query = c.CreateCommand();
        query.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = query.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        }

        reader.Close();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        cmd.ExecuteNonQuery();
    }
}
