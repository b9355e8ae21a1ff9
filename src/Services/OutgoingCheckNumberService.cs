/*
 * Supplies and checks check numbers for a checking account. EnsureNoBankingConflict runs inside
 * the caller's transaction and throws if the number already appears on a Banking journal entry
 * that credits that account. Suggest opens its own connection and proposes the next number after
 * the highest all-digit number used by vendor payments, posted payroll runs and Banking entries.
 * Both methods first look for a PaymentMethod column on JournalEntries and add the "Check" filter
 * only when that column exists.
 */
using IxvoLor.App.Data;
using System.Globalization;

namespace IxvoLor.App.Services;

public static class OutgoingCheckNumberService
{
    public static void EnsureNoBankingConflict(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, string accountGl, string checkNumber)
    {
        using var hasMethod = connection.CreateCommand(); hasMethod.Transaction = transaction; hasMethod.CommandText = "PRAGMA table_info(JournalEntries)"; bool hasPaymentMethod = false;
        using(var r=hasMethod.ExecuteReader()) while(r.Read()){ if(string.Equals(r.GetString(1), "PaymentMethod", StringComparison.OrdinalIgnoreCase)) hasPaymentMethod=true; }
        using var cmd=connection.CreateCommand(); cmd.Transaction=transaction;
        // Only credit lines on this GL count, and both Ref and the input are trimmed, so " 1042"
        // conflicts with "1042".
        cmd.CommandText="SELECT COUNT(*) FROM JournalEntries j\nJOIN JournalLines l ON l.EntryId=j.Id AND l.GL=$gl AND l.CreditMinor>0\nWHERE j.Source='Banking' AND TRIM(COALESCE(j.Ref,''))=$check\n"+(hasPaymentMethod?"AND j.PaymentMethod='Check'":"");
        cmd.Parameters.AddWithValue("$gl",accountGl.Trim()); cmd.Parameters.AddWithValue("$check",checkNumber.Trim());
        if(Convert.ToInt32(cmd.ExecuteScalar()??0)>0) throw new InvalidOperationException("Check # "+checkNumber.Trim()+" was already recorded in Banking for this checking account.");
    }
    public static string Suggest(string accountGl)
    {
        // A blank account skips the database and gets the first number after the 1000 floor.
        if(string.IsNullOrWhiteSpace(accountGl)) return "1001";
        using var c=Database.Open(); bool hasPaymentMethod=false;
        using(var schema=c.CreateCommand()){ schema.CommandText="PRAGMA table_info(JournalEntries)"; using var sr=schema.ExecuteReader(); while(sr.Read()){ if(string.Equals(sr.GetString(1),"PaymentMethod",StringComparison.OrdinalIgnoreCase)) hasPaymentMethod=true; } }
        using var cmd=c.CreateCommand();
        // Collect every check number already used against this account from vendor payments, posted payroll and
        // the Banking journal; the highest plain-digit number wins.
        cmd.CommandText="\nSELECT TRIM(COALESCE(p.Reference,'')) AS CheckNo FROM VendorPayments p\n WHERE p.Method='Check' AND p.PaidFromGL=$gl\nUNION ALL\nSELECT TRIM(COALESCE(e.CheckNumber,'')) FROM PayrollEntries e\n JOIN PayrollRuns r ON r.Id=e.PayrollRunId\n WHERE r.Status='Posted' AND r.PaymentMethod='Check' AND r.PaidFromGL=$gl\nUNION ALL\nSELECT TRIM(COALESCE(j.Ref,'')) FROM JournalEntries j\n JOIN JournalLines l ON l.EntryId=j.Id AND l.GL=$gl AND l.CreditMinor>0\n WHERE j.Source='Banking' "+(hasPaymentMethod?"AND j.PaymentMethod='Check'":"");
        // Starting at 1000 keeps suggestions at 1001 or above; width remembers a leading-zero
        // length to reproduce.
        cmd.Parameters.AddWithValue("$gl",accountGl.Trim()); long next=1000; int width=0;
        using var r=cmd.ExecuteReader(); while(r.Read())
        {
            string v=r.GetString(0); if(v.Length==0) continue;
            // Values with any non-digit, such as "A12" or "12-3", are ignored.
            if(v.Any(ch=>ch<'0'||ch>'9')) continue;
            // Only a strictly larger number replaces next, and width is reset from that value. For
            // "001500", next becomes 1500 and width 6; a later "1600" sets width back to 0.
            if(long.TryParse(v,NumberStyles.None,CultureInfo.InvariantCulture,out long n)&&n>=0&&n>next) { next=n; width=(v.Length>1&&v[0]=='0')?v.Length:0; }
        }
        // next+1 would overflow here, so the method refuses instead.
        if(next==long.MaxValue) throw new InvalidOperationException("Check number exceeds the supported numeric range. Please enter the check number manually.");
        string candidate=(next+1).ToString(CultureInfo.InvariantCulture);
        // Continuing the example, "1501" is padded to "001501"; it is never truncated when the
        // candidate is already longer.
        return width>candidate.Length?candidate.PadLeft(width,'0'):candidate;
    }
}
