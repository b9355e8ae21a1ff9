/*
 * Extends tax profiles and payroll entries with further tax columns, seeds one built-in tax table
 * version for the FEDERAL jurisdiction and one for CA, and sets schema version 33. Each step is a
 * separate command with no transaction. Every step is guarded, so a rerun adds only missing
 * columns and missing seed rows. It relies on EmployeeTaxProfiles, PayrollEntries and
 * PayrollTaxTableVersions already existing, as the version 31 and 32 migrations create them.
 */
using System;
using Microsoft.Data.Sqlite;
namespace IxvoLor.App.Data;

public static class PayrollTaxEngineSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        EnsureColumn(c,"EmployeeTaxProfiles","PriorYtdTaxableWages","REAL NOT NULL DEFAULT 0");
        EnsureColumn(c,"EmployeeTaxProfiles","StateEstimatedDeductionAllowances","INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c,"PayrollEntries","AdditionalMedicare","REAL NOT NULL DEFAULT 0");
        EnsureColumn(c,"PayrollEntries","StateDisability","REAL NOT NULL DEFAULT 0");
        EnsureColumn(c,"PayrollEntries","EmployerSocialSecurity","REAL NOT NULL DEFAULT 0");
        EnsureColumn(c,"PayrollEntries","EmployerMedicare","REAL NOT NULL DEFAULT 0");
        EnsureColumn(c,"PayrollEntries","EmployerStateTaxes","REAL NOT NULL DEFAULT 0");
        // Adding a column with a default gives every existing entry 'Manual' without a separate
        // UPDATE.
        EnsureColumn(c,"PayrollEntries","TaxCalculationMode","TEXT NOT NULL DEFAULT 'Manual'");
        Seed2026(c);
        using var cmd=c.CreateCommand(); cmd.CommandText=@"CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','33') ON CONFLICT(Key) DO UPDATE SET Value='33';"; cmd.ExecuteNonQuery();
    }
    private static void Seed2026(SqliteConnection c)
    {
        // Local time as sortable text, computed once so both seed rows record the same install
        // time.
        var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Seed(c,"FIXED36-FED-2026","FEDERAL","2026.1","Internal Revenue Service","https://www.irs.gov/publications/p15t",now);
        Seed(c,"FIXED36-CA-2026","CA","2026.1","California Employment Development Department","https://edd.ca.gov/siteassets/files/pdf_pub_ctr/26methb.pdf",now);
    }
    private static void Seed(SqliteConnection c,string id,string jurisdiction,string version,string source,string url,string now)
    {
        // A row is inserted only when the jurisdiction has no active version for that year. If a
        // row with the same year, jurisdiction and version already exists, even an inactive one,
        // ON CONFLICT against the unique key skips it instead of failing. ParametersJson starts as
        // an empty object.
        using var cmd=c.CreateCommand(); cmd.CommandText=@"INSERT INTO PayrollTaxTableVersions(Id,TaxYear,Jurisdiction,Version,EffectiveFrom,EffectiveTo,SourceName,SourceUrl,ParametersJson,InstalledAt,InstalledBy,IsActive)
SELECT $id,2026,$j,$v,'2026-01-01','2026-12-31',$s,$u,'{}',$now,'BUILT-IN',1
WHERE NOT EXISTS(SELECT 1 FROM PayrollTaxTableVersions WHERE TaxYear=2026 AND Jurisdiction=$j AND IsActive=1)
ON CONFLICT(TaxYear,Jurisdiction,Version) DO NOTHING";
        cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$j",jurisdiction); cmd.Parameters.AddWithValue("$v",version); cmd.Parameters.AddWithValue("$s",source); cmd.Parameters.AddWithValue("$u",url); cmd.Parameters.AddWithValue("$now",now); cmd.ExecuteNonQuery();
    }
    private static void EnsureColumn(SqliteConnection c,string table,string column,string definition)
    {
        using var cmd=c.CreateCommand(); cmd.CommandText="PRAGMA table_info("+table+")";
        using var r=cmd.ExecuteReader(); while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return; r.Close();
        using var a=c.CreateCommand(); a.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}"; a.ExecuteNonQuery();
    }
}
