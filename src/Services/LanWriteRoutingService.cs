/*
 * Applies customer saves sent by LAN desktops so that a retried request is not applied twice and
 * an edit based on stale data is rejected. SaveContactAsync runs all writes through a one-slot
 * semaphore, then inside one SQLite transaction looks the request up in the LanWriteRequests
 * registry, keyed by company, device and request id; a known id with the same payload hash returns
 * the stored result as a replay. Otherwise it compares the contact's current version token with
 * the one the client sent, saves, re-reads the new token and records the request in the same
 * transaction. Version tokens are SHA-256 hashes of the contact's stored columns, so any change to
 * those columns changes the token.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Raised for a reused request id with different data, a missing or changed customer, or an edit
/// without a version token; other failures in this class use plain InvalidOperationException.
/// </summary>
public sealed class LanWriteConflictException : InvalidOperationException
{
    public LanWriteConflictException(string message) : base(message) { }
}

public sealed class LanDesktopWriteResult
{
    public string RequestId { get; init; } = "";
    public string RecordId { get; init; } = "";
    public string VersionToken { get; init; } = "";
    /// <summary>
    /// True when the request id was already processed and the stored record id and version token
    /// are returned without saving again.
    /// </summary>
    public bool Replayed { get; init; }
}

internal static class LanWriteRoutingService
{
    /// <summary>
    /// One slot, so only one LAN write runs at a time in this process and the registry lookup,
    /// version check and save cannot interleave with another write here.
    /// </summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    /// <summary>
    /// Camel-case naming feeds PayloadHash; changing these options changes every hash, so a retry
    /// of a request registered before the change would be refused as different data.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static async Task<LanDesktopWriteResult> SaveContactAsync(
        string companyId,
        DesktopActivationRecord device,
        IxvoLorUser user,
        string requestId,
        string expectedVersionToken,
        ContactSaveRequest request,
        CancellationToken token)
    {
        // Request ids must parse as a GUID and be at most 80 characters; a 36-character hyphenated
        // GUID passes.
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 80 || !Guid.TryParse(requestId, out _))
            throw new InvalidOperationException("A valid LAN write request identity is required.");
        var isNew = string.IsNullOrWhiteSpace(request.Id);
        // Edits of an existing customer need the token from the client's last read; a new
        // customer, identified by a blank Id, does not.
        if (!isNew && string.IsNullOrWhiteSpace(expectedVersionToken))
            throw new LanWriteConflictException("This customer must be refreshed before it can be edited from a LAN client.");

        LicenseService.EnsureWriteAllowed("saving a customer from a licensed LAN desktop");
        // The hash covers both the request and the expected token, so resending an id with a
        // different base version counts as different data.
        var payloadHash = PayloadHash(request, expectedVersionToken);

        await WriteGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var conn = Data.Database.Open();
            using var tx = conn.BeginTransaction();
            // The registry table is created inside the transaction the first time it is needed.
            EnsureRequestRegistry(conn, tx);

            var existing = ReadExistingRequest(conn, tx, companyId, device.DeviceId, requestId);
            if (existing is not null)
            {
                if (!FixedEqualsHex(existing.Value.Payload, payloadHash))
                    throw new LanWriteConflictException("That LAN request identity was already used for different data. Refresh and retry the save.");

                // The commit keeps any registry table creation; no customer data is written on a
                // replay.
                tx.Commit();
                return new LanDesktopWriteResult
                {
                    RequestId = requestId,
                    RecordId = existing.Value.RecordId,
                    VersionToken = existing.Value.VersionToken,
                    Replayed = true
                };
            }

            if (!isNew)
            {
                var currentVersion = ReadContactVersionToken(conn, tx, request.Id);
                if (currentVersion.Length == 0)
                    throw new LanWriteConflictException("That customer no longer exists. Refresh the customer list before saving.");
                // Tokens compare as decoded bytes, so hex letter case does not matter, and a
                // malformed client token fails the comparison and is reported as a change.
                if (!FixedEqualsHex(currentVersion, expectedVersionToken))
                    throw new LanWriteConflictException("This customer changed on another desktop. Refresh it before saving so another user's changes are not overwritten.");
            }

            var source = $"LAN request {requestId}; device {device.DeviceName} ({Short(device.DeviceId)}); company {companyId}";
            var recordId = MasterDataMutationService.SaveContactFromAuthorizedDesktopLan(
                conn, tx, request, user.Username, user.Id, device.DeviceName, source);
            // The token is re-read from the stored row inside the transaction, so the client
            // receives the version of what was actually written.
            var version = ReadContactVersionToken(conn, tx, recordId);
            if (version.Length == 0)
                throw new InvalidOperationException("The saved customer could not be re-read for LAN concurrency tracking.");

            // The registry entry is written in the same transaction as the save, so both commit
            // together or neither does; Operation is Contact.Create for a blank Id and
            // Contact.Edit otherwise.
            StoreRequest(conn, tx, companyId, device.DeviceId, user.Id,
                         requestId, isNew ? "Contact.Create" : "Contact.Edit",
                         payloadHash, recordId, version);
            tx.Commit();
            return new LanDesktopWriteResult
            {
                RequestId = requestId,
                RecordId = recordId,
                VersionToken = version,
                Replayed = false
            };
        }
        finally
        {
            // Release sits in finally so a failed save does not leave the gate held; the
            // uncommitted transaction is rolled back when disposed.
            WriteGate.Release();
        }
    }

    /// <summary>
    /// Uses its own connection and transaction; returns an empty string when the contact does not
    /// exist.
    /// </summary>
    internal static string ReadContactVersionToken(string contactId)
    {
        using var conn = Data.Database.Open();
        using var tx = conn.BeginTransaction();
        var version = ReadContactVersionToken(conn, tx, contactId);
        tx.Commit();
        return version;
    }

    private static string ReadContactVersionToken(SqliteConnection c, SqliteTransaction tx, string contactId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // The column list and order define the token: adding or reordering columns changes every
        // contact's token and clients holding old tokens get conflicts. COALESCE makes NULL and
        // the default hash alike, e.g. a NULL Phone hashes the same as an empty one.
        cmd.CommandText = @"SELECT Id,Name,COALESCE(Type,''),COALESCE(Contact,''),COALESCE(Phone,''),COALESCE(Email,''),
COALESCE(Terms,''),COALESCE(QuickPayEnabled,0),COALESCE(QuickPayPercent,0),COALESCE(Address1,''),COALESCE(City,''),COALESCE(State,''),COALESCE(Zip,''),COALESCE(Active,1)
FROM Contacts WHERE Id=$id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", contactId.Trim());
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return "";
        // Values are joined with the unit-separator character and formatted with the invariant
        // culture, so e.g. a QuickPayPercent of 2.5 renders as "2.5" on every machine locale.
        var canonical = string.Join("\u001f", Enumerable.Range(0, reader.FieldCount)
            .Select(i => Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? ""));
        // Lowercase hex SHA-256, 64 characters long.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    private static void EnsureRequestRegistry(SqliteConnection c, SqliteTransaction tx)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // The primary key makes the same request id from two devices two separate entries;
        // CreatedAt is indexed.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS LanWriteRequests(
CompanyId TEXT NOT NULL,
DeviceId TEXT NOT NULL,
RequestId TEXT NOT NULL,
UserId TEXT NOT NULL,
Operation TEXT NOT NULL,
PayloadHash TEXT NOT NULL,
RecordId TEXT NOT NULL,
VersionToken TEXT NOT NULL,
CreatedAt TEXT NOT NULL,
PRIMARY KEY(CompanyId,DeviceId,RequestId));
CREATE INDEX IF NOT EXISTS IX_LanWriteRequests_CreatedAt ON LanWriteRequests(CreatedAt);";
        cmd.ExecuteNonQuery();
    }

    private static (string Payload, string RecordId, string VersionToken)? ReadExistingRequest(
        SqliteConnection c, SqliteTransaction tx, string companyId, string deviceId, string requestId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT PayloadHash,RecordId,VersionToken FROM LanWriteRequests WHERE CompanyId=$company AND DeviceId=$device AND RequestId=$request LIMIT 1";
        cmd.Parameters.AddWithValue("$company", companyId);
        cmd.Parameters.AddWithValue("$device", deviceId);
        cmd.Parameters.AddWithValue("$request", requestId);
        using var r = cmd.ExecuteReader();
        // Null when the company, device and request id combination has no row.
        return r.Read() ? (r.GetString(0), r.GetString(1), r.GetString(2)) : null;
    }

    private static void StoreRequest(
        SqliteConnection c, SqliteTransaction tx, string companyId, string deviceId, string userId, string requestId,
        string operation, string payloadHash, string recordId, string versionToken)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO LanWriteRequests(CompanyId,DeviceId,RequestId,UserId,Operation,PayloadHash,RecordId,VersionToken,CreatedAt)
VALUES($company,$device,$request,$user,$operation,$hash,$record,$version,$created)";
        cmd.Parameters.AddWithValue("$company", companyId);
        cmd.Parameters.AddWithValue("$device", deviceId);
        cmd.Parameters.AddWithValue("$request", requestId);
        cmd.Parameters.AddWithValue("$user", userId);
        cmd.Parameters.AddWithValue("$operation", operation);
        cmd.Parameters.AddWithValue("$hash", payloadHash);
        cmd.Parameters.AddWithValue("$record", recordId);
        cmd.Parameters.AddWithValue("$version", versionToken);
        // Round-trip ISO 8601 text of the UTC time.
        cmd.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O"));
        // The insert must affect exactly one row; a duplicate key fails in SQLite before this
        // check.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The LAN write request registry was not updated exactly once.");
    }

    private static string PayloadHash(ContactSaveRequest request, string expectedVersionToken)
    {
        // A null expected token is serialized as an empty string, so null and "" give the same
        // hash.
        var json = JsonSerializer.Serialize(new { Request = request, Expected = expectedVersionToken ?? "" }, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    private static bool FixedEqualsHex(string a, string b)
    {
        try
        {
            // Each side is trimmed and decoded from hex; invalid characters or an odd length throw
            // and make the result false.
            var left = Convert.FromHexString((a ?? "").Trim());
            var right = Convert.FromHexString((b ?? "").Trim());
            // Lengths are checked first; FixedTimeEquals then compares the bytes in time that does
            // not depend on where they differ.
            return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch { return false; }
    }

    /// <summary>
    /// First eight characters of the value, or the whole value if shorter, e.g. a 5-character id
    /// stays whole.
    /// </summary>
    private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "" : value[..Math.Min(8, value.Length)];
}
/// <summary>
/// Positional record with value equality over ItemId, ItemCode, Date, QuantityChange and Reason.
/// </summary>
public sealed record InventoryAdjustmentRequest(
    string ItemId,
    string ItemCode,
    DateTime Date,
    double QuantityChange,
    string Reason);

public sealed record InventoryAdjustmentResult(
    double PreviousQuantity,
    double NewQuantity,
    double Value);
