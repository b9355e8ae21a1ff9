/*
 * Archives and restores contacts and service items by setting Active to 0 or 1, with NULL treated
 * as active. Each public single-argument method checks permission and license first. It then opens
 * a connection, runs the matching transaction overload and commits. Each overload first reads the
 * record while requiring the opposite state, then updates it under the same state guard, demanding
 * that exactly one row changes, and finally writes an audit entry. An exception anywhere in that
 * sequence leaves the transaction uncommitted.
 */
using Microsoft.Data.Sqlite;
using static IxvoLor.App.Data.Database;

namespace IxvoLor.App.Services;

public static class MasterRecordLifecycleService
{
    public static void ArchiveContact(string contactId)
    {
        // Permission and license checks happen before any connection or transaction is opened.
        PermissionService.Demand(PermissionService.Code("Contacts", "Edit"), "archive a customer or vendor");
        LicenseService.EnsureWriteAllowed("archiving a contact");
        using var c = Open();
        using var tx = c.BeginTransaction();
        ArchiveContact(c, tx, contactId);
        // Commit is reached only if the overload returns; if it throws, the transaction is
        // disposed without being committed.
        tx.Commit();
    }

    public static void RestoreContact(string contactId)
    {
        PermissionService.Demand(PermissionService.Code("Contacts", "Edit"), "restore a customer or vendor");
        LicenseService.EnsureWriteAllowed("restoring a contact");
        using var c = Open();
        using var tx = c.BeginTransaction();
        RestoreContact(c, tx, contactId);
        tx.Commit();
    }

    public static void ArchiveServiceItem(string itemId)
    {
        PermissionService.Demand(PermissionService.Code("Products", "Edit"), "archive a product or service");
        LicenseService.EnsureWriteAllowed("archiving a service item");
        using var c = Open();
        using var tx = c.BeginTransaction();
        ArchiveServiceItem(c, tx, itemId);
        tx.Commit();
    }

    public static void RestoreServiceItem(string itemId)
    {
        PermissionService.Demand(PermissionService.Code("Products", "Edit"), "restore a product or service");
        LicenseService.EnsureWriteAllowed("restoring a service item");
        using var c = Open();
        using var tx = c.BeginTransaction();
        RestoreServiceItem(c, tx, itemId);
        tx.Commit();
    }

    public static void ArchiveContact(SqliteConnection c, SqliteTransaction tx, string contactId)
    {
        // COALESCE(Active,1) treats a NULL Active as active, so such a contact can be archived but
        // is rejected by RestoreContact.
        var description = ReadSingle(
            c,
            tx,
            "SELECT Name FROM Contacts WHERE Id=$id AND COALESCE(Active,1)=1",
            contactId,
            "The contact is no longer active or could not be found.");

        // The update repeats the state guard, so if the row changed after the read, zero rows
        // match and UpdateExactlyOnce throws.
        UpdateExactlyOnce(
            c,
            tx,
            "UPDATE Contacts SET Active=0 WHERE Id=$id AND COALESCE(Active,1)=1",
            contactId,
            "The contact changed while it was being archived. Nothing was committed.");

        // Contacts are audited under their Id with the name as description, unlike service items,
        // which are audited under their Code.
        AuditService.Log(c, tx, "ARCHIVE", "Contact", contactId, description);
    }

    public static void RestoreContact(SqliteConnection c, SqliteTransaction tx, string contactId)
    {
        var description = ReadSingle(
            c,
            tx,
            "SELECT Name FROM Contacts WHERE Id=$id AND COALESCE(Active,1)=0",
            contactId,
            "The contact is already active or could not be found.");

        UpdateExactlyOnce(
            c,
            tx,
            "UPDATE Contacts SET Active=1 WHERE Id=$id AND COALESCE(Active,1)=0",
            contactId,
            "The contact changed while it was being restored. Nothing was committed.");

        AuditService.Log(c, tx, "RESTORE", "Contact", contactId, description);
    }

    public static void ArchiveServiceItem(SqliteConnection c, SqliteTransaction tx, string itemId)
    {
        // The read captures Code and Name for the audit entry and rejects an item not in the
        // expected state.
        var item = ReadServiceItem(c, tx, itemId, active: true);

        UpdateExactlyOnce(
            c,
            tx,
            "UPDATE ServiceItems SET Active=0 WHERE Id=$id AND COALESCE(Active,1)=1",
            itemId,
            "The service item changed while it was being archived. Nothing was committed.");

        // The audit key is the item Code rather than itemId.
        AuditService.Log(c, tx, "ARCHIVE", "Service Item", item.Code, item.Name);
    }

    public static void RestoreServiceItem(SqliteConnection c, SqliteTransaction tx, string itemId)
    {
        var item = ReadServiceItem(c, tx, itemId, active: false);

        UpdateExactlyOnce(
            c,
            tx,
            "UPDATE ServiceItems SET Active=1 WHERE Id=$id AND COALESCE(Active,1)=0",
            itemId,
            "The service item changed while it was being restored. Nothing was committed.");

        AuditService.Log(c, tx, "RESTORE", "Service Item", item.Code, item.Name);
    }

    private static string ReadSingle(
        SqliteConnection c,
        SqliteTransaction tx,
        string sql,
        string id,
        string notFound)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", id);
        // A blank Name is treated like a missing row, so a contact with an empty name can be
        // neither archived nor restored.
        var value = cmd.ExecuteScalar()?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(notFound);
        return value;
    }

    private static (string Code, string Name) ReadServiceItem(
        SqliteConnection c,
        SqliteTransaction tx,
        string itemId,
        bool active)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // $active is bound as 1 or 0 to match the same COALESCE guard used by the UPDATE
        // statements.
        cmd.CommandText = "SELECT Code,Name FROM ServiceItems WHERE Id=$id AND COALESCE(Active,1)=$active";
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.Parameters.AddWithValue("$active", active ? 1 : 0);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException(active
                ? "The service item is no longer active or could not be found."
                : "The service item is already active or could not be found.");
        }
        return (reader.GetString(0), reader.GetString(1));
    }

    private static void UpdateExactlyOnce(
        SqliteConnection c,
        SqliteTransaction tx,
        string sql,
        string id,
        string failure)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", id);
        // Any count other than one throws, including zero when the state changed; the caller's
        // transaction then stays uncommitted.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException(failure);
    }
}
