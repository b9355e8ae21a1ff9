/*
 * Reads and upserts key/value rows in the Settings table. Get returns the stored value as text, or
 * the fallback when no row exists. The overloads taking a connection and transaction let callers
 * read and write inside their own transaction. Both Set overloads check the write license before
 * touching the database.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
namespace IxvoLor.App.Services;
public static class SettingsService
{
    public static string Get(string key, string fallback = "") => Database.Scalar("SELECT Value FROM Settings WHERE Key=$k", ("$k", key))?.ToString() ?? fallback;
    public static string Get(SqliteConnection c,SqliteTransaction tx,string key,string fallback=""){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT Value FROM Settings WHERE Key=$k";cmd.Parameters.AddWithValue("$k",key);return cmd.ExecuteScalar()?.ToString()??fallback;}
    public static void Set(string key,string value){ LicenseService.EnsureWriteAllowed("changing company settings"); using var c=Database.Open();Set(c,null,key,value);}
    /// <summary>
    /// On a key that already exists, the insert turns into an update of its Value.
    /// </summary>
    public static void Set(SqliteConnection c,SqliteTransaction? tx,string key,string value){ LicenseService.EnsureWriteAllowed("changing company settings"); using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";cmd.Parameters.AddWithValue("$k",key);cmd.Parameters.AddWithValue("$v",value);cmd.ExecuteNonQuery();}
}
