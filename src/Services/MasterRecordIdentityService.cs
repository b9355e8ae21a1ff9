using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public static class MasterRecordIdentityService
{
    /// <summary>
    /// Runs the transaction-taking overload on a fresh connection and rolls back afterwards, since
    /// the check writes nothing.
    /// </summary>
    public static bool IsContactNameLocked(string contactId)
    {
        using var connection = Data.Database.Open();
        using var transaction = connection.BeginTransaction();
        var result = IsContactNameLocked(connection, transaction, contactId);
        transaction.Rollback();
        return result;
    }

    public static bool IsServiceItemCodeLocked(string itemId)
    {
        using var connection = Data.Database.Open();
        using var transaction = connection.BeginTransaction();
        var result = IsServiceItemCodeLocked(connection, transaction, itemId);
        transaction.Rollback();
        return result;
    }

    /// <summary>
    /// ReadIdentity throws when the Id has no nonblank name; otherwise this returns true as soon as
    /// any listed table holds that name.
    /// </summary>
    public static bool IsContactNameLocked(SqliteConnection c, SqliteTransaction tx, string contactId)
    {
        var name = ReadIdentity(c, tx, "Contacts", "Name", contactId, "contact");
        return CountReferences(c, tx, ContactReferences, name) > 0;
    }

    public static bool IsServiceItemCodeLocked(SqliteConnection c, SqliteTransaction tx, string itemId)
    {
        var code = ReadIdentity(c, tx, "ServiceItems", "Code", itemId, "service item");
        return CountReferences(c, tx, ItemReferences, code) > 0;
    }

    public static void EnsureContactNameChangeAllowed(
        SqliteConnection c,
        SqliteTransaction tx,
        string contactId,
        string proposedName)
    {
        var oldName = ReadIdentity(c, tx, "Contacts", "Name", contactId, "contact");
        var newName = (proposedName ?? "").Trim();
        // Changes of case or of surrounding spaces count as no change, so renaming 'Acme' to '
        // ACME ' passes even when history references it.
        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)) return;

        // Only references to the old name are counted; whether the new name is already used
        // elsewhere is not checked here.
        if (CountReferences(c, tx, ContactReferences, oldName) > 0)
        {
            throw new InvalidOperationException(
                $"Contact name '{oldName}' is already used by IxvoLor history and is locked. " +
                "Keep the historical name and change the Contact field or other descriptive information instead.");
        }
    }

    public static void EnsureServiceItemCodeChangeAllowed(
        SqliteConnection c,
        SqliteTransaction tx,
        string itemId,
        string proposedCode)
    {
        var oldCode = ReadIdentity(c, tx, "ServiceItems", "Code", itemId, "service item");
        var newCode = (proposedCode ?? "").Trim();
        // As with contacts, a code differing only in case or spaces passes without a reference
        // check.
        if (string.Equals(oldCode, newCode, StringComparison.OrdinalIgnoreCase)) return;

        if (CountReferences(c, tx, ItemReferences, oldCode) > 0)
        {
            throw new InvalidOperationException(
                $"Item code '{oldCode}' is already used by IxvoLor history and is locked. " +
                "Create a new item code instead of renaming historical activity.");
        }
    }

    private static string ReadIdentity(
        SqliteConnection c,
        SqliteTransaction tx,
        string table,
        string column,
        string id,
        string label)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Table and column are spliced into the SQL text and only the Id is a parameter, so
        // callers here pass only fixed names.
        cmd.CommandText = $"SELECT {column} FROM {table} WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", (id ?? "").Trim());
        // A missing row (null scalar) and a blank stored value both become "" and raise the
        // not-found error, so callers always receive a nonempty, trimmed value.
        var value = cmd.ExecuteScalar()?.ToString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"The selected {label} could not be found.");
        return value;
    }

    private static int CountReferences(
        SqliteConnection c,
        SqliteTransaction tx,
        IEnumerable<(string TableName, string ColumnName)> references,
        string value)
    {
        var total = 0;
        foreach (var reference in references)
        {
            // Skipping absent tables or columns lets the lists name tables a given database may
            // not have; such entries add nothing to the total.
            if (!TableExists(c, tx, reference.TableName)
                || !ColumnExists(c, tx, reference.TableName, reference.ColumnName))
            {
                continue;
            }

            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // Stored values are trimmed and NULL becomes '' before comparing, and COLLATE NOCASE
            // ignores ASCII case, so a stored ' acme ' matches 'ACME'.
            cmd.CommandText =
                $"SELECT COUNT(*) FROM {reference.TableName} " +
                $"WHERE trim(COALESCE({reference.ColumnName},''))=$value COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$value", value);
            // Counts from every list entry are summed; callers only test whether the total is
            // above zero.
            total += Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        return total;
    }

    private static bool TableExists(SqliteConnection c, SqliteTransaction tx, string table)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
        cmd.Parameters.AddWithValue("$name", table);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    private static bool ColumnExists(SqliteConnection c, SqliteTransaction tx, string table, string column)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"PRAGMA table_info({table})";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of each table_info row holds the column name; the match ignores case.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Customer and vendor columns share one list, so a contact name is locked by use in either
    /// role. JournalEntries appears twice, once for Customer and once for Payee.
    /// </summary>
    private static readonly (string TableName, string ColumnName)[] ContactReferences =
    [
        ("Invoices", "Customer"),
        ("CustomerPayments", "Customer"),
        ("CashSales", "Customer"),
        ("Jobs", "Customer"),
        ("JobExpenses", "Customer"),
        ("CleaningWalkthroughs", "Customer"),
        ("ScheduleEntries", "Customer"),
        ("VendorBills", "Vendor"),
        ("VendorPayments", "Vendor"),
        ("Assets", "Vendor"),
        ("RecurringTransactions", "Vendor"),
        ("RecurringJournalTemplates", "Customer"),
        ("Estimates", "Customer"),
        ("JournalEntries", "Customer"),
        ("JournalEntries", "Payee")
    ];

    /// <summary>
    /// Item codes are matched only in line and adjustment tables, by the ItemCode column.
    /// </summary>
    private static readonly (string TableName, string ColumnName)[] ItemReferences =
    [
        ("InvoiceLines", "ItemCode"),
        ("CashSaleLines", "ItemCode"),
        ("InventoryAdjustments", "ItemCode")
    ];
}
