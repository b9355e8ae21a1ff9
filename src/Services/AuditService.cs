/*
 * Writes audit events into the AuditEvents table, either in a transaction it opens itself or
 * inside a caller's connection and transaction. When the database is license read-only, it instead
 * appends a tab-separated line to a log file. Every database path goes through Write, which
 * resolves all row values once and, when the database uses a hash chain, links the row to the
 * previous event through AuditIntegrityService and then moves the stored chain head. Any failure
 * is rethrown as the same InvalidOperationException, so callers stop the protected action instead
 * of carrying on without an audit record.
 */
using Microsoft.Data.Sqlite;
namespace IxvoLor.App.Services;

public static class AuditService
{
    /// <summary>
    /// This overload opens its own connection and transaction, so the event commits on its own and
    /// is not tied to any caller's data change. In read-only license mode it never touches the
    /// database.
    /// </summary>
    public static void Log(string action, string area, string recordKey, string details = "")
    {
        if (Data.Database.LicenseReadOnly)
        {
            WriteReadOnlySidecar(action, area, recordKey, details);
            return;
        }
        // The transaction is passed to Write, so the head update joins the same commit as the row.
        // The three null overrides make Write use the session user, the session id and the machine
        // name.
        try { using var c = Data.Database.Open(); using var tx = c.BeginTransaction(); Write(c, tx, action, area, recordKey, details, null, null, null); tx.Commit(); }
        catch (Exception ex) { throw AuditFailure(ex); }
    }

    /// <summary>
    /// The row and the head update commit or roll back together with the caller's own changes in
    /// this transaction. This overload does not check the read-only flag.
    /// </summary>
    public static void Log(SqliteConnection c, SqliteTransaction tx, string action, string area, string recordKey, string details = "")
    {
        try { Write(c, tx, action, area, recordKey, details); }
        catch (Exception ex) { throw AuditFailure(ex); }
    }

    /// <summary>
    /// Records an event on behalf of another user or computer. A blank appUser or computer falls
    /// back to the session values, but a non-null appUserId is stored exactly as given, even when
    /// it is empty.
    /// </summary>
    internal static void LogAs(SqliteConnection c, SqliteTransaction tx, string action,
        string area, string recordKey, string appUser, string appUserId, string computer, string details = "")
    {
        try { Write(c, tx, action, area, recordKey, details, appUser, appUserId, computer); }
        catch (Exception ex) { throw AuditFailure(ex); }
    }

    private static void Write(SqliteConnection c, SqliteTransaction? tx, string action, string area,
        string recordKey, string details,
        string? appUserOverride = null, string? appUserIdOverride = null, string? computerOverride = null)
    {
        // Everything that determines the event hash is resolved ONCE here and
        // written unchanged so that verification can recompute exactly the stored row.
        string id = Guid.NewGuid().ToString();
        // Local time at second precision, so two events written in the same second get identical
        // timestamps.
        string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        string wu = Environment.UserName;
        // A blank override falls back to the signed-in user, and to SYSTEM when there is no
        // session.
        string au = !string.IsNullOrWhiteSpace(appUserOverride) ? appUserOverride!.Trim() : (SessionService.Current?.Username ?? "SYSTEM");
        string uid = appUserIdOverride ?? SessionService.Current?.Id ?? "";
        string pc = string.IsNullOrWhiteSpace(computerOverride) ? Environment.MachineName : computerOverride!.Trim();
        string v = AppVersion.Current;
        string a = (action ?? "").Trim();
        string ar = (area ?? "").Trim();
        string k = (recordKey ?? "").Trim();
        // Details are not trimmed, unlike the other text fields, so the hash covers them exactly
        // as passed; null becomes an empty string.
        string d = details ?? "";

        // Chain mode is decided on each write from the database itself. When it is off,
        // PreviousHash and EventHash are left out of the insert entirely.
        bool chained = AuditIntegrityService.UsesHashChain(c, tx);
        // The head is read through the same transaction that the later StoreHead uses when a
        // caller supplies one, so the read and the update share one transaction.
        string prev = chained ? AuditIntegrityService.ReadHead(c, tx) : "";
        string hash = chained
            ? AuditIntegrityService.ComputeEventHash(prev, id, ts, wu, au, uid, pc, v, a, ar, k, d)
            : "";

        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = chained
            ? @"INSERT INTO AuditEvents(Id,Timestamp,WindowsUser,AppUser,AppUserId,Computer,Version,Action,Area,RecordKey,Details,PreviousHash,EventHash)
VALUES($id,$ts,$wu,$au,$uid,$pc,$v,$a,$area,$k,$d,$prev,$hash)"
            : @"INSERT INTO AuditEvents(Id,Timestamp,WindowsUser,AppUser,AppUserId,Computer,Version,Action,Area,RecordKey,Details)
VALUES($id,$ts,$wu,$au,$uid,$pc,$v,$a,$area,$k,$d)";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$ts", ts);
        cmd.Parameters.AddWithValue("$wu", wu);
        cmd.Parameters.AddWithValue("$au", au);
        cmd.Parameters.AddWithValue("$uid", uid);
        cmd.Parameters.AddWithValue("$pc", pc);
        cmd.Parameters.AddWithValue("$v", v);
        cmd.Parameters.AddWithValue("$a", a);
        cmd.Parameters.AddWithValue("$area", ar);
        cmd.Parameters.AddWithValue("$k", k);
        cmd.Parameters.AddWithValue("$d", d);
        if (chained) {
            cmd.Parameters.AddWithValue("$prev", prev);
            cmd.Parameters.AddWithValue("$hash", hash);
        }
        // Exactly one affected row is required. Any other count throws before the head moves, so
        // the head is not advanced to a hash whose row was not written.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The audit event was not written exactly once.");

        // Publish the new head only after the row write.
        if (chained && tx is not null) {
            // With a transaction, the head update happens inside it, so a rollback discards the
            // row and the new head together.
            AuditIntegrityService.StoreHead(c, tx, hash);
            return;
        }
        if (chained) {
            // Reached only when tx is null: the row was inserted without an explicit transaction,
            // so the head gets its own short transaction. If this step fails, the row stays stored
            // while the head still holds the previous hash.
            using var headTx = c.BeginTransaction();
            AuditIntegrityService.StoreHead(c, headTx, hash);
            headTx.Commit();
        }
    }

    /// <summary>
    /// The fields are, in order: a millisecond timestamp, the Windows user, the app user, the
    /// machine, the version, the action, the area, the record key and the details. Carriage returns
    /// and line feeds in the details become spaces so each event stays on one line.
    /// </summary>
    private static void WriteReadOnlySidecar(string action, string area, string recordKey, string details)
    {
        // Read-only sessions cannot write to the database, so the attempt is
        // recorded as a tab-separated line in a separate log file.
        try {
            // The file sits under the Security folder of the shared application root, not in any
            // one company's data folder.
            string sidecarRoot = Path.Combine(CompanyManagerService.Root, "Security");
            Directory.CreateDirectory(sidecarRoot);
            var row = string.Join("\t", new[] {
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                Environment.UserName,
                SessionService.Current?.Username ?? "SYSTEM",
                Environment.MachineName,
                AppVersion.Current,
                (action ?? "").Trim(), (area ?? "").Trim(), (recordKey ?? "").Trim(),
                (details ?? "").Replace("\r", " ").Replace("\n", " ")
            });
            File.AppendAllText(Path.Combine(sidecarRoot, "read-only-company-audit.log"), row + Environment.NewLine);
        }
        catch (Exception ex) { throw AuditFailure(ex); }
    }

    /// <summary>
    /// The original exception is kept as InnerException so the cause is preserved, and the message
    /// tells the user not to retry blindly.
    /// </summary>
    private static InvalidOperationException AuditFailure(Exception ex)
    {
        return new InvalidOperationException("IxvoLor could not write the audit trail. The protected action was stopped when possible. Do not retry blindly; have an Administrator review the company file and audit history.", ex);
    }
}
