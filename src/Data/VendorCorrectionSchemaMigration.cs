/*
 * Brings the schema to version 23. It adds correction and replacement links to VendorBills and a
 * Status with reversal fields to VendorPayments, then fills in blank payment statuses and indexes
 * both tables by status and date.
 */
using Microsoft.Data.Sqlite;
namespace IxvoLor.App.Data;
public static class VendorCorrectionSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        EnsureColumn(c,"VendorBills","CorrectionEntryId","TEXT"); EnsureColumn(c,"VendorBills","CorrectedAt","TEXT"); EnsureColumn(c,"VendorBills","CorrectedBy","TEXT"); EnsureColumn(c,"VendorBills","CorrectionReason","TEXT"); EnsureColumn(c,"VendorBills","CorrectionType","TEXT"); EnsureColumn(c,"VendorBills","ReplacementBillId","TEXT"); EnsureColumn(c,"VendorBills","OriginalBillId","TEXT");
        // Existing payments receive 'Posted' from the NOT NULL default. The UPDATE below only
        // changes rows where an earlier Status column held NULL or whitespace.
        EnsureColumn(c,"VendorPayments","Status","TEXT NOT NULL DEFAULT 'Posted'"); EnsureColumn(c,"VendorPayments","ReversalEntryId","TEXT"); EnsureColumn(c,"VendorPayments","ReversedAt","TEXT"); EnsureColumn(c,"VendorPayments","ReversedBy","TEXT"); EnsureColumn(c,"VendorPayments","ReversalReason","TEXT");
        using var cmd=c.CreateCommand(); cmd.CommandText="""
UPDATE VendorPayments SET Status='Posted' WHERE Status IS NULL OR trim(Status)='';
CREATE INDEX IF NOT EXISTS IX_VendorPayments_Status ON VendorPayments(Status,Date);
CREATE INDEX IF NOT EXISTS IX_VendorBills_CorrectionStatus ON VendorBills(Status,Date);
CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','23') ON CONFLICT(Key) DO UPDATE SET Value='23';
"""; cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns early on a case-insensitive name match; otherwise it adds the column with its
    /// definition text exactly as given.
    /// </summary>
    static void EnsureColumn(SqliteConnection c,string t,string col,string def){using var q=c.CreateCommand();q.CommandText="PRAGMA table_info("+t+")";using var r=q.ExecuteReader();while(r.Read())if(string.Equals(r.GetString(1),col,StringComparison.OrdinalIgnoreCase))return;r.Close();using var a=c.CreateCommand();a.CommandText=$"ALTER TABLE {t} ADD COLUMN {col} {def}";a.ExecuteNonQuery();}
}
