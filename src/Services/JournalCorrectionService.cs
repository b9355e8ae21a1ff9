/*
 * Reverses a posted journal entry by posting a new entry whose lines mirror the original's with
 * debit and credit swapped. It then marks the original Reversed and links the two entries.
 * ReversePostedEntry reads and validates the original, inserts the reversal header, copies the
 * lines and updates the original, all on the caller's transaction. Every failure throws, so a
 * caller that rolls back on exception keeps neither the new entry nor a half-updated original.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public sealed record JournalCorrectionResult(string OriginalEntryId,string ReversalEntryId);

public static class JournalCorrectionService
{
    // Creates an exact mirrored reversal for a posted accounting entry.
    public static JournalCorrectionResult ReversePostedEntry(
        SqliteConnection c,
        SqliteTransaction tx,
        string originalEntryId,
        DateTime reversalDate,
        string expectedSource,
        string reversalSource,
        string? reversalSourceId,
        string memoPrefix)
    {
        string reference="",payee="",memo="",customer="",job="",status="Posted",existing="",source="";
        using(var cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;
            cmd.CommandText=@"SELECT COALESCE(Ref,''),COALESCE(Payee,''),COALESCE(Memo,''),COALESCE(Customer,''),COALESCE(Job,''),
COALESCE(Status,'Posted'),COALESCE(ReversalEntryId,''),COALESCE(Source,'') FROM JournalEntries WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id",originalEntryId);
            using var rd=cmd.ExecuteReader();
            if(!rd.Read())throw new InvalidOperationException("The original posted accounting entry could not be found.");
            reference=rd.GetString(0);payee=rd.GetString(1);memo=rd.GetString(2);customer=rd.GetString(3);
            job=rd.GetString(4);status=rd.GetString(5);existing=rd.GetString(6);source=rd.GetString(7);
        }
        // An entry whose Source differs from expectedSource, ignoring case, is rejected before
        // anything is written.
        if(!string.Equals(source,expectedSource,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The selected accounting entry belongs to {source} and cannot be corrected from {expectedSource}.");
        // A status other than Posted or a non-empty ReversalEntryId marks an entry that was
        // already reversed, so a second reversal is refused.
        if(!string.Equals(status,"Posted",StringComparison.OrdinalIgnoreCase)||!string.IsNullOrWhiteSpace(existing))
            throw new InvalidOperationException("The original accounting entry has already been reversed or is no longer posted.");

        string newId=Guid.NewGuid().ToString();
        // One timestamp fills CreatedAt, PostedAt and UpdatedAt on the new entry and UpdatedAt on
        // the original, so both rows record the same moment.
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        using(var cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;
            // The reversal copies reference, payee, customer and job, and records the original in
            // ReversalOfEntryId. Its memo becomes "prefix: memo", or just the prefix when the
            // original memo is blank, and a null reversalSourceId is stored as SQL NULL.
            cmd.CommandText=@"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)
VALUES($id,$dt,$ref,$pay,$memo,$cust,$job,$source,$sid,$now,'Posted',$now,$now,$original,'')";
            cmd.Parameters.AddWithValue("$id",newId);
            cmd.Parameters.AddWithValue("$dt",reversalDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$ref",reference);
            cmd.Parameters.AddWithValue("$pay",payee);
            cmd.Parameters.AddWithValue("$memo",string.IsNullOrWhiteSpace(memo)?memoPrefix:memoPrefix+": "+memo);
            cmd.Parameters.AddWithValue("$cust",customer);
            cmd.Parameters.AddWithValue("$job",job);
            cmd.Parameters.AddWithValue("$source",reversalSource);
            cmd.Parameters.AddWithValue("$sid",(object?)reversalSourceId??DBNull.Value);
            cmd.Parameters.AddWithValue("$now",now);
            cmd.Parameters.AddWithValue("$original",originalEntryId);
            if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("IxvoLor could not create the correcting reversal entry.");
        }

        using(var cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;
            if(JournalLineMoneyCompatibility.HasExactMinorUnits(c,tx))
            {
                // Swapping the minor columns gives an exact mirror: DebitMinor 1234 and
                // CreditMinor 0 become DebitMinor 0 and CreditMinor 1234, with Credit 12.34
                // derived by dividing by 100.0. LineNo and GL are kept.
                cmd.CommandText=@"INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor)
SELECT $new,LineNo,GL,CreditMinor/100.0,DebitMinor/100.0,CreditMinor,DebitMinor FROM JournalLines WHERE EntryId=$old ORDER BY LineNo";
            }
            else
            {
                // When the check above returns false, the swapped dollar amounts come from SQL
                // expressions returned by JournalLineMoneyCompatibility, inserted as column
                // expressions.
                string debit=JournalLineMoneyCompatibility.CreditDollars(false);
                string credit=JournalLineMoneyCompatibility.DebitDollars(false);
                cmd.CommandText=$"INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) SELECT $new,LineNo,GL,{debit},{credit} FROM JournalLines WHERE EntryId=$old ORDER BY LineNo";
            }
            cmd.Parameters.AddWithValue("$new",newId);
            cmd.Parameters.AddWithValue("$old",originalEntryId);
            int inserted=cmd.ExecuteNonQuery();
            // A balanced entry needs at least two lines, so copying fewer aborts the reversal.
            if(inserted<2)throw new InvalidOperationException("The original accounting entry does not contain enough journal lines to reverse safely.");
        }

        using(var cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;
            // The WHERE clause repeats the earlier checks, so the original is updated only while
            // it is still Posted and unlinked. Zero affected rows means it changed after it was
            // read, and the exception leaves the new entry uncommitted.
            cmd.CommandText="UPDATE JournalEntries SET Status='Reversed',ReversalEntryId=$rev,UpdatedAt=$now WHERE Id=$id AND COALESCE(Status,'Posted')='Posted' AND COALESCE(ReversalEntryId,'')=''";
            cmd.Parameters.AddWithValue("$rev",newId);
            cmd.Parameters.AddWithValue("$now",now);
            cmd.Parameters.AddWithValue("$id",originalEntryId);
            if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("The original accounting entry changed while the correction was being posted. Nothing was committed.");
        }
        return new JournalCorrectionResult(originalEntryId,newId);
    }
}
