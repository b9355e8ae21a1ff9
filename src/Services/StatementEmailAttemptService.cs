/*
 * Guards customer statement emails against duplicate sends by recording claims as AuditEvents rows
 * whose running balance marks a key as claimed. A caller derives a key with AttemptKey and calls
 * TryClaim before handing the email to the provider. It calls ReleaseUnsentClaim only when the
 * outcome shows nothing was sent, and HasPriorAttempt reads the same balance.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>Durable send-attempt claims and an exact idempotency key for customer statement emails.</summary>
public static class StatementEmailAttemptService
{
    /// <summary>
    /// Trims and uppercases the customer and recipient, keeps only the calendar date and format
    /// name, and joins the parts with newlines so fields cannot run together. The result is hashed
    /// to 64 uppercase hex characters, so " acme " and "ACME" give the same key.
    /// </summary>
    internal static string AttemptKey(string customer, DateTime asOf, CustomerStatementFormat format, string recipient)
    {
        string material = string.Join("\n", customer.Trim().ToUpperInvariant(), asOf.ToString("yyyy-MM-dd"),
            format.ToString(), recipient.Trim().ToUpperInvariant());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Net claim balance: each attempt row adds one and each release subtracts one, so two attempts
    /// and one release give 1; COALESCE returns 0 when no rows match.
    /// </summary>
    private static int ReadCount(SqliteConnection c, SqliteTransaction? tx, string key)
    {
        using var cmd = c.CreateCommand();
        // Bound to the caller's transaction so this read and the write that follows it see the
        // same state.
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(SUM(CASE WHEN Action='STATEMENT_EMAIL_SEND_ATTEMPT' THEN 1 WHEN Action='STATEMENT_EMAIL_ATTEMPT_RELEASED' THEN -1 ELSE 0 END),0) FROM AuditEvents WHERE Action IN ('STATEMENT_EMAIL_SEND_ATTEMPT','STATEMENT_EMAIL_ATTEMPT_RELEASED') AND Area='Customer' AND RecordKey=$key";
        cmd.Parameters.AddWithValue("$key", key);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Read-only prior-attempt indicator.</summary>
    public static bool HasPriorAttempt(string key)
    {
        using var c = Database.Open();
        return ReadCount(c, null, key) > 0;
    }

    /// <summary>Releases a claim only for outcomes where no provider send occurred.</summary>
    public static void ReleaseUnsentClaim(string key, string status)
    {
        // Only statuses meaning the provider was never reached may release; any other status
        // throws before any permission check or database work.
        if (status is not "NOT SENT (OFFLINE)" and not "PERMISSION MISSING" and not "NOT CONNECTED" and
            not "SCOPE UNVERIFIED" and not "ACCOUNT MISMATCH" and not "SETUP REQUIRED" and not "AUTH FAILED")
            throw new InvalidOperationException("Cannot release a potentially submitted statement email attempt.");
        PermissionService.Demand(PermissionService.Code("AR", "Edit"), "release unsent customer email attempt");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        if (ReadCount(c, tx, key) <= 0) throw new InvalidOperationException("No outstanding statement email claim to release.");
        // The release row lowers the balance by one, so a later TryClaim without an administrator
        // retry succeeds once the balance is back to zero.
        AuditService.Log(c, tx, "STATEMENT_EMAIL_ATTEMPT_RELEASED", "Customer", key, $"No Gmail send attempted; outcome {status}; claim safely released for later retry");
        tx.Commit();
    }

    /// <summary>Persist and commit a send-attempt record before sending. Returns false when a prior attempt exists and no administrator retry is authorized.</summary>
    public static bool TryClaim(string key, string customer, bool authorizedRetry)
    {
        PermissionService.Demand(PermissionService.Code("AR", "Edit"), "send customer email");
        LicenseService.EnsureWriteAllowed("send customer email");
        if (authorizedRetry) PermissionService.DemandAdministrator("repeat an attempted customer statement email");
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // Returning here disposes the transaction uncommitted, so nothing is recorded; an
        // authorized retry adds another claim and raises the balance above one.
        if (ReadCount(c, tx, key) > 0 && !authorizedRetry) return false;
        AuditService.Log(c, tx, "STATEMENT_EMAIL_SEND_ATTEMPT", "Customer", key,
            $"Statement send claimed before transport; customer {customer}; approved administrator retry {authorizedRetry}; outcome must be checked in email provider Sent Items");
        // Committed before returning true, so the claim is stored before the caller sends the
        // email.
        tx.Commit();
        return true;
    }
}
