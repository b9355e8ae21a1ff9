/*
 * Keeps customer collection work in a local SQLite database: it creates the notes table, builds an
 * aged receivables list per customer, and records, lists and closes collection notes with
 * follow-up and promise dates. Customers() reads active customer contacts and then the open
 * balance of posted invoices as of a date, adding each balance to one of five aging buckets. Notes
 * and alerts share one CollectionNotes table, and EnsureSchema must run before any other call
 * touches it. Each method opens and disposes its own connection, so there is no shared state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class CollectionsService
{
    /// <summary>
    /// Safe to call on every start, because each statement uses IF NOT EXISTS. The Customer and
    /// CreatedAt index serves per-customer note lists, and the FollowUpStatus and FollowUpDate
    /// index serves status and date lookups.
    /// </summary>
    public static void EnsureSchema()
    {
        using var c = Database.Open(); using var l = c.CreateCommand();
        l.CommandText="""
CREATE TABLE IF NOT EXISTS CollectionNotes(
Id TEXT PRIMARY KEY, Customer TEXT NOT NULL, CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL,
Method TEXT NOT NULL, Result TEXT NOT NULL, Notes TEXT NOT NULL,
FollowUpDate TEXT NOT NULL DEFAULT '', FollowUpStatus TEXT NOT NULL DEFAULT 'Open',
PromiseAmountMinor INTEGER NOT NULL DEFAULT 0, PromiseDate TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS IX_CollectionNotes_Customer ON CollectionNotes(Customer,CreatedAt);
CREATE INDEX IF NOT EXISTS IX_CollectionNotes_FollowUp ON CollectionNotes(FollowUpStatus,FollowUpDate);
""";
        l.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns one row per customer, with five aging buckets in minor units, sorted by BalanceMinor
    /// descending and then by name.
    /// </summary>
    public static IReadOnlyList<CollectionCustomer> Customers(DateTime asOf)
    {
        using var c = Database.Open();
        // The map ignores case, so invoice names like "acme" and "ACME" merge into one row under
        // the spelling seen first. Active contacts with no open invoices stay in the map with all
        // buckets at zero.
        var map=new Dictionary<string,(string Contact,string Phone,string Email,long[] Aging)>(StringComparer.OrdinalIgnoreCase);
        using(var l=c.CreateCommand()){ l.CommandText="""
SELECT Name,COALESCE(Contact,''),COALESCE(Phone,''),COALESCE(Email,'')
FROM Contacts WHERE Type IN ('Customer','Both') AND COALESCE(Active,1)=1
""";
            using var r=l.ExecuteReader(); while(r.Read()) map[r.GetString(0)]=(r.GetString(1),r.GetString(2),r.GetString(3),new long[5]); }

        // Remaining is the invoice amount minus payments applied on or before asOf, never below
        // zero. Only posted invoices dated on or before asOf that are not voided or reversed
        // count, and a null or empty DocumentType counts as an invoice.
        using(var l=c.CreateCommand()){ l.CommandText="""
SELECT i.Customer, i.DueDate,
MAX(0, i.AmountMinor - COALESCE((SELECT SUM(pa.AmountMinor)
    FROM PaymentApplications pa JOIN CustomerPayments p ON p.Id=pa.PaymentId
    WHERE pa.InvoiceId=i.Id AND date(p.Date)<=date($asof)),0)) AS Remaining
FROM Invoices i
WHERE COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
AND COALESCE(i.PostedEntryId,'')<>''
AND COALESCE(i.Status,'') NOT IN ('Void','Voided','Reversed')
AND date(i.Date)<=date($asof)
""";
            l.Parameters.AddWithValue("$asof",asOf.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
            using var r=l.ExecuteReader(); while(r.Read())
            {
                var name=r.IsDBNull(0)?"":r.GetString(0); if(string.IsNullOrWhiteSpace(name)) continue;
                var rem=r.IsDBNull(2)?0:r.GetInt64(2); if(rem<=0) continue;
                // An invoice customer missing from Contacts still gets a row, with empty contact
                // fields.
                if(!map.TryGetValue(name,out var row)) row=("","","",new long[5]);
                // Days past due are counted from the due date. A missing or unparseable due date
                // gives 0 days, which places the amount in the current bucket.
                int days=DateTime.TryParse(r.IsDBNull(1)?"":r.GetString(1),out var due)?(asOf.Date-due.Date).Days:0;
                // The buckets are under 30 days, 30 to 60, 61 to 90, 91 to 120, and over 120. For
                // example, 45 days goes to bucket 1 and 121 days goes to bucket 4.
                int b=days<30?0:days<=60?1:days<=90?2:days<=120?3:4;
                // The tuple is a copy, but Aging is a shared array, so the addition updates the
                // stored row. The reassignment is what stores rows created on the line above. An
                // overflowing sum throws OverflowException.
                row.Aging[b]=checked(row.Aging[b]+rem); map[name]=row;
            }}
        return map.Select(x=>new CollectionCustomer(x.Key,x.Value.Contact,x.Value.Phone,x.Value.Email,
            x.Value.Aging[0],x.Value.Aging[1],x.Value.Aging[2],x.Value.Aging[3],x.Value.Aging[4])).OrderByDescending(x=>x.BalanceMinor).ThenBy(x=>x.Name,StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A null or empty customer returns the notes of every customer. Ordering is by the CreatedAt
    /// text, newest first, with Id breaking ties.
    /// </summary>
    public static IReadOnlyList<CollectionNote> Notes(string? customer=null)
    {
        using var c=Database.Open(); using var l=c.CreateCommand();
        l.CommandText="""
SELECT Id,Customer,CreatedAt,CreatedBy,Method,Result,Notes,FollowUpDate,FollowUpStatus,
PromiseAmountMinor,PromiseDate FROM CollectionNotes WHERE ($customer='' OR Customer=$customer)
ORDER BY CreatedAt DESC,Id DESC
""";
        l.Parameters.AddWithValue("$customer",customer??"" );
        using var r=l.ExecuteReader(); var list=new List<CollectionNote>();
        while(r.Read()) list.Add(new CollectionNote(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),r.GetString(8),r.GetInt64(9),r.GetString(10)));
        return list;
    }

    public static void AddNote(string customer,string method,string result,string notes,DateTime? followUp,decimal promiseAmount=0,DateTime? promiseDate=null)
    {
        if(Database.LicenseReadOnly) throw new InvalidOperationException("IxvoLor is read-only. Collection notes cannot be saved.");
        if(string.IsNullOrWhiteSpace(customer)||string.IsNullOrWhiteSpace(notes)) throw new ArgumentException("Customer and notes are required.");
        if(notes.Length>10000) throw new ArgumentException("Notes exceed the 10,000-character limit.");
        // Checks run before any connection is opened. The length limit applies to the untrimmed
        // notes. The promise must be between 0 and 100,000,000 major units.
        if(promiseAmount<0||promiseAmount>100000000m) throw new ArgumentOutOfRangeException(nameof(promiseAmount));
        using var c=Database.Open(); using var l=c.CreateCommand();
        l.CommandText="""
INSERT INTO CollectionNotes(Id,Customer,CreatedAt,CreatedBy,Method,Result,Notes,
FollowUpDate,FollowUpStatus,PromiseAmountMinor,PromiseDate)
VALUES($id,$customer,$at,$by,$method,$result,$notes,$follow,'Open',$amount,$promise)
""";
        l.Parameters.AddWithValue("$id",Guid.NewGuid().ToString("N")); l.Parameters.AddWithValue("$customer",customer);
        l.Parameters.AddWithValue("$at",DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz",System.Globalization.CultureInfo.InvariantCulture));
        l.Parameters.AddWithValue("$by",SessionService.Current?.Username??Environment.UserName); l.Parameters.AddWithValue("$method",method);
        l.Parameters.AddWithValue("$result",result); l.Parameters.AddWithValue("$notes",notes.Trim());
        l.Parameters.AddWithValue("$follow",followUp?.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)??"");
        // Stores the promise in minor units, rounded half away from zero. For example, 12.345
        // becomes 1234.5 and is stored as 1235.
        l.Parameters.AddWithValue("$amount",(long)decimal.Round(promiseAmount*100,0,MidpointRounding.AwayFromZero));
        l.Parameters.AddWithValue("$promise",promiseDate?.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)??"");
        l.ExecuteNonQuery();
    }

    public static void CompleteFollowUp(string id)
    {
        if(Database.LicenseReadOnly) throw new InvalidOperationException("IxvoLor is read-only.");
        // Only an Open follow-up can move to Completed. If the id is missing or the note is
        // already completed, no row changes and the call throws.
        using var c=Database.Open(); using var l=c.CreateCommand(); l.CommandText="UPDATE CollectionNotes SET FollowUpStatus='Completed' WHERE Id=$id AND FollowUpStatus='Open'"; l.Parameters.AddWithValue("$id",id);
        if(l.ExecuteNonQuery()!=1) throw new InvalidOperationException("Follow-up was not open or no longer exists.");
    }

    /// <summary>
    /// yyyy-MM-dd strings compare by ordinal in date order, so an open note is due once either its
    /// follow-up date or its promise date is on or before the given date, which includes overdue
    /// notes. Results sort by follow-up date, falling back to the promise date. Every note is
    /// loaded and filtered in memory.
    /// </summary>
    public static IReadOnlyList<CollectionNote> DueAlerts(DateTime date)=>Notes().Where(x=>x.FollowUpStatus=="Open"&&((!string.IsNullOrWhiteSpace(x.FollowUpDate)&&string.CompareOrdinal(x.FollowUpDate,date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture))<=0)||(!string.IsNullOrWhiteSpace(x.PromiseDate)&&string.CompareOrdinal(x.PromiseDate,date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture))<=0))).OrderBy(x=>string.IsNullOrWhiteSpace(x.FollowUpDate)?x.PromiseDate:x.FollowUpDate).ToArray();
}
