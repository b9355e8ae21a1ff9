/*
 * Checks which general-ledger accounts sales revenue may post to: an account must exist in
 * Accounts, be active (a NULL Active counts as active) and have type Revenue or Other Income.
 * ActiveRevenueAccounts lists such accounts for selection. RequireServiceItemRevenueGl looks up an
 * active service item's RevenueGL and passes it to the single-account EnsurePostable, while the
 * list overload removes duplicates and checks each one. Failures throw InvalidOperationException,
 * with the caller's context string at the start of the message.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class SalesRevenueAccountService
{
    /// <summary>
    /// Read by EnsurePostable without regard to case; ActiveRevenueAccounts names the same two
    /// types in its SQL.
    /// </summary>
    private static readonly HashSet<string> AllowedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Revenue",
        "Other Income"
    };

    public static IReadOnlyList<AccountChoice> ActiveRevenueAccounts()
    {
        using var c = Database.Open();
        return ActiveRevenueAccounts(c, null);
    }

    public static IReadOnlyList<AccountChoice> ActiveRevenueAccounts(SqliteConnection c, SqliteTransaction? tx)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // A NULL Active counts as active, matching EnsurePostable.
        cmd.CommandText = @"SELECT Number,Name,Type
FROM Accounts
WHERE COALESCE(Active,1)=1 AND Type IN ('Revenue','Other Income')
ORDER BY Number";
        using var r = cmd.ExecuteReader();
        var rows = new List<AccountChoice>();
        while (r.Read())
            rows.Add(new AccountChoice { Number = r.GetString(0), Name = r.GetString(1), Type = r.GetString(2) });
        return rows;
    }

    public static string RequireServiceItemRevenueGl(string itemCode, string context)
    {
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        string gl = RequireServiceItemRevenueGl(c, tx, itemCode, context);
        // This is a read-only validation. Roll back to avoid any accidental write.
        tx.Rollback();
        return gl;
    }

    public static string RequireServiceItemRevenueGl(SqliteConnection c, SqliteTransaction? tx, string itemCode, string context)
    {
        // A null or whitespace item code is refused before any query runs.
        string code = (itemCode ?? string.Empty).Trim();
        if (code.Length == 0)
            throw new InvalidOperationException($"{context} has no Product / Service mapping. Configure an active Product / Service with a Revenue GL before continuing.");

        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Codes match without regard to case or surrounding spaces, and only active items count;
        // LIMIT 1 takes a single row if codes repeat.
        cmd.CommandText = @"SELECT COALESCE(si.RevenueGL,'')
FROM ServiceItems si
WHERE upper(trim(si.Code))=upper(trim($code)) AND COALESCE(si.Active,1)=1
LIMIT 1";
        cmd.Parameters.AddWithValue("$code", code);
        // When no item matches, ExecuteScalar returns null and Convert.ToString turns it into an
        // empty string, so a missing item and a blank RevenueGL give the same error.
        string gl = Convert.ToString(cmd.ExecuteScalar())?.Trim() ?? string.Empty;
        if (gl.Length == 0)
            throw new InvalidOperationException($"{context} requires Product / Service {code} to have an active Revenue or Other Income account assigned.");
        // The product code is added to the context so an account error names the item.
        EnsurePostable(c, tx, gl, context + " / Product / Service " + code);
        return gl;
    }

    public static void EnsurePostable(SqliteConnection c, SqliteTransaction? tx, IEnumerable<string?> revenueAccounts, string context)
    {
        // Null entries become empty strings and survive the dedup. For example, "4000", " 4000 "
        // and null reduce to "4000" and "", so "4000" passes and "" then throws the blank-GL
        // error.
        var unique = revenueAccounts
            .Select(x => (x ?? string.Empty).Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty input list counts as having no account.
        if (unique.Count == 0)
            throw new InvalidOperationException($"{context} has no revenue account assigned.");
        foreach (var gl in unique)
            EnsurePostable(c, tx, gl, context);
    }

    public static void EnsurePostable(SqliteConnection c, SqliteTransaction? tx, string revenueGl, string context)
    {
        string gl = (revenueGl ?? string.Empty).Trim();
        if (gl.Length == 0)
            throw new InvalidOperationException($"{context} has a blank Revenue GL. Select an active Revenue or Other Income account before continuing.");

        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Account numbers match without regard to case or surrounding spaces, and a NULL Active
        // reads as 1.
        cmd.CommandText = @"SELECT COALESCE(Name,''),COALESCE(Type,''),COALESCE(Active,1)
FROM Accounts
WHERE upper(trim(Number))=upper(trim($gl))
LIMIT 1";
        cmd.Parameters.AddWithValue("$gl", gl);
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            throw new InvalidOperationException($"{context} uses Revenue GL {gl}, but that account does not exist. Select an active Revenue or Other Income account before continuing.");

        string name = r.GetString(0);
        string type = r.GetString(1);
        bool active = r.GetInt32(2) != 0;
        if (!active)
            throw new InvalidOperationException($"{context} uses Revenue GL {gl} ({name}), but that account is inactive. Select an active Revenue or Other Income account before continuing.");
        // The type is checked after the active flag, so an inactive account of the wrong type
        // reports as inactive.
        if (!AllowedTypes.Contains(type))
            throw new InvalidOperationException($"{context} uses Revenue GL {gl} ({name}), but its account type is {type}. Sales revenue may post only to Revenue or Other Income accounts.");
    }
}
