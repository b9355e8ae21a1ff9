using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Money expressions for JournalLines, which hold Debit/Credit dollars and, once the money
/// architecture migration has run, the exact DebitMinor/CreditMinor cents beside them.
/// </summary>
internal static class JournalLineMoneyCompatibility
{
    internal static bool HasExactMinorUnits(SqliteConnection c,SqliteTransaction? tx=null)
        => RemainingMoneyCompatibility.UsesExactMinorUnits(c,"JournalLines","DebitMinor",tx)
           && RemainingMoneyCompatibility.UsesExactMinorUnits(c,"JournalLines","CreditMinor",tx);

    internal static string DebitDollars(bool exact,string alias="") => RemainingMoneyCompatibility.Dollars(exact,"Debit",alias);
    internal static string CreditDollars(bool exact,string alias="") => RemainingMoneyCompatibility.Dollars(exact,"Credit",alias);

    /// <summary>Debit less credit of one line, in dollars.</summary>
    internal static string NetDebitDollars(bool exact,string alias="") => "("+DebitDollars(exact,alias)+"-"+CreditDollars(exact,alias)+")";
    internal static string NetCreditDollars(bool exact,string alias="") => "("+CreditDollars(exact,alias)+"-"+DebitDollars(exact,alias)+")";
}
