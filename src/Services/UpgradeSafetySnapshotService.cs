/*
 * Decides whether a company database needs an upgrade and, if so, first takes a verified copy of
 * the file. A schema in SchemaInfo newer than CurrentCompanySchema stops everything with no
 * changes made. An equal version still needs an upgrade when Jobs or JobCostLines has a money
 * column without its Minor mirror. The copy uses the SQLite online backup into a timestamped file
 * and is kept only if integrity_check returns ok.
 */
using System.IO;
using Microsoft.Data.Sqlite;
namespace IxvoLor.App.Services;
public static class UpgradeSafetySnapshotService
{
 public const string CurrentCompanySchema="39";

 /// <summary>
 /// Returns null for a missing or empty file, or when no upgrade is needed; otherwise returns the
 /// snapshot path. A non-numeric version skips the newer-than check and, not matching "39", gets a
 /// snapshot.
 /// </summary>
 public static string? CreateIfUpgradeRequired(string databaseFile,string backupDirectory)
 {
  if(string.IsNullOrWhiteSpace(databaseFile)||!File.Exists(databaseFile))return null;
  var source=new FileInfo(databaseFile);if(source.Length==0)return null;
  string? currentVersion;
  using(var check=Open(databaseFile,SqliteOpenMode.ReadOnly))
  {
   currentVersion=ReadSchemaVersion(check);
   var installedParsed=int.TryParse(currentVersion,out var installedVersion);
   var codeParsed=int.TryParse(CurrentCompanySchema,out var codeVersion);
   if(installedParsed&&codeParsed&&installedVersion>codeVersion)throw new InvalidOperationException($"This company uses IxvoLor schema {installedVersion}, which is newer than this IxvoLor version supports (schema {codeVersion}). Install a newer IxvoLor release before opening this company. No database changes were made.");
   if(string.Equals(currentVersion,CurrentCompanySchema,StringComparison.OrdinalIgnoreCase)&&!MissingMoneyMirror(check,"Jobs","ContractAmount")&&!MissingMoneyMirror(check,"JobCostLines","ScheduledValue"))return null;
  }
  Directory.CreateDirectory(backupDirectory);
  // Only letters and digits go into the file name. For example, schema "38" gives a name like
  // IxvoLor_PreUpgrade_Schema38_…db.
  var sourceLabel=string.IsNullOrWhiteSpace(currentVersion)?"Legacy":new string((currentVersion!).Where(char.IsLetterOrDigit).ToArray());
  // A version made only of symbols, such as "--", strips to nothing and falls back to Legacy.
  if(string.IsNullOrWhiteSpace(sourceLabel))sourceLabel="Legacy";
  var destination=Path.Combine(backupDirectory,$"IxvoLor_PreUpgrade_Schema{sourceLabel}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db");
  using(var origin=Open(databaseFile,SqliteOpenMode.ReadOnly))using(var copy=Open(destination,SqliteOpenMode.ReadWriteCreate))origin.BackupDatabase(copy);
  using(var verify=Open(destination,SqliteOpenMode.ReadOnly))
  {
   using var command=verify.CreateCommand();command.CommandText="PRAGMA integrity_check;";
   // A snapshot that fails the check is deleted, ignoring any delete error, before throwing.
   if(!string.Equals(command.ExecuteScalar()?.ToString()??"","ok",StringComparison.OrdinalIgnoreCase)){try{File.Delete(destination);}catch{} throw new InvalidOperationException("IxvoLor could not verify the pre-upgrade safety snapshot. The company upgrade was stopped before any schema changes were made.");}
  }
  return destination;
 }

 static bool MissingMoneyMirror(SqliteConnection db,string table,string sourceColumn)
 {
  // True only when the table exists, has sourceColumn, and lacks sourceColumn plus "Minor", for
  // example ContractAmount without ContractAmountMinor. A missing table gives false.
  using var exists=db.CreateCommand();exists.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";exists.Parameters.AddWithValue("$name",table);if(Convert.ToInt32(exists.ExecuteScalar()??0)==0)return false;
  using var info=db.CreateCommand();info.CommandText="PRAGMA table_info(["+table+"])";bool source=false,minor=false;using var reader=info.ExecuteReader();while(reader.Read()){var column=reader.GetString(1);if(string.Equals(column,sourceColumn,StringComparison.OrdinalIgnoreCase))source=true;if(string.Equals(column,sourceColumn+"Minor",StringComparison.OrdinalIgnoreCase))minor=true;}
  return source&&!minor;
 }

 public static string ReadSchemaVersion(SqliteConnection connection)
 {
  // Returns an empty string when there is no SchemaInfo table or no SchemaVersion row; the caller
  // labels that case Legacy.
  using var exists=connection.CreateCommand();exists.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaInfo';";var hasSchemaInfo=Convert.ToInt32(exists.ExecuteScalar()??0);if(hasSchemaInfo==0)return "";using var command=connection.CreateCommand();command.CommandText="SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1;";return command.ExecuteScalar()?.ToString()?.Trim()??"";
 }
 /// <summary>
 /// Private cache with foreign keys on. The connection is returned already open, and the caller
 /// disposes it.
 /// </summary>
 static SqliteConnection Open(string path,SqliteOpenMode mode){var builder=new SqliteConnectionStringBuilder{DataSource=path,Mode=mode,Cache=SqliteCacheMode.Private,ForeignKeys=true};var db=new SqliteConnection(builder.ToString());db.Open();return db;}
}
