/*
 * Creates tables for daily employee time entries, per-employee tax profiles and versioned payroll
 * tax tables, then adds federal and state tax-version columns to payroll runs and sets schema
 * version 32. The tables are created before the columns are added. The steps are separate commands
 * with no transaction, and each is guarded, so a rerun only rewrites the version.
 */
using System;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class PayrollTaxHoursSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        // The unique index on EmployeeId and WorkDate allows one time entry per employee per day,
        // so a second row for the same date fails. Tax profiles use EmployeeId as their key,
        // giving at most one per employee. Tax table versions are unique per year, jurisdiction
        // and version.
        using(var cmd=c.CreateCommand()){ cmd.CommandText=@"
CREATE TABLE IF NOT EXISTS EmployeeTimeEntries(
    Id TEXT PRIMARY KEY, EmployeeId TEXT NOT NULL, EmployeeNo TEXT NOT NULL, EmployeeName TEXT NOT NULL,
    WorkDate TEXT NOT NULL, RegularHours REAL NOT NULL DEFAULT 0, OvertimeHours REAL NOT NULL DEFAULT 0,
    Notes TEXT, CreatedAt TEXT NOT NULL, CreatedBy TEXT, UpdatedAt TEXT NOT NULL, UpdatedBy TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);
CREATE UNIQUE INDEX IF NOT EXISTS UX_EmployeeTimeEntries_EmployeeDate ON EmployeeTimeEntries(EmployeeId,WorkDate);
CREATE INDEX IF NOT EXISTS IX_EmployeeTimeEntries_WorkDate ON EmployeeTimeEntries(WorkDate,EmployeeName);

CREATE TABLE IF NOT EXISTS EmployeeTaxProfiles(
    EmployeeId TEXT PRIMARY KEY,
    FederalFilingStatus TEXT NOT NULL DEFAULT 'Single or Married filing separately',
    FederalMultipleJobs INTEGER NOT NULL DEFAULT 0,
    FederalDependentsCredit REAL NOT NULL DEFAULT 0,
    FederalOtherIncome REAL NOT NULL DEFAULT 0,
    FederalDeductions REAL NOT NULL DEFAULT 0,
    FederalExtraWithholding REAL NOT NULL DEFAULT 0,
    WorkState TEXT NOT NULL DEFAULT '',
    StateFilingStatus TEXT NOT NULL DEFAULT '',
    StateAllowances INTEGER NOT NULL DEFAULT 0,
    StateExtraWithholding REAL NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL, UpdatedBy TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);

CREATE TABLE IF NOT EXISTS PayrollTaxTableVersions(
    Id TEXT PRIMARY KEY, TaxYear INTEGER NOT NULL, Jurisdiction TEXT NOT NULL, Version TEXT NOT NULL,
    EffectiveFrom TEXT NOT NULL, EffectiveTo TEXT, SourceName TEXT NOT NULL, SourceUrl TEXT,
    ParametersJson TEXT NOT NULL, InstalledAt TEXT NOT NULL, InstalledBy TEXT, IsActive INTEGER NOT NULL DEFAULT 1);
CREATE UNIQUE INDEX IF NOT EXISTS UX_PayrollTaxTableVersions_Key ON PayrollTaxTableVersions(TaxYear,Jurisdiction,Version);
CREATE INDEX IF NOT EXISTS IX_PayrollTaxTableVersions_Active ON PayrollTaxTableVersions(TaxYear,Jurisdiction,IsActive);
"; cmd.ExecuteNonQuery(); }
        // PayrollRuns must already exist from the version 31 migration. Both columns are nullable
        // TEXT, so existing runs get NULL.
        EnsureColumn(c,"PayrollRuns","FederalTaxVersion","TEXT");
        EnsureColumn(c,"PayrollRuns","StateTaxVersion","TEXT");
        using(var cmd=c.CreateCommand()){ cmd.CommandText=@"CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL); INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','32') ON CONFLICT(Key) DO UPDATE SET Value='32';"; cmd.ExecuteNonQuery(); }
    }
    private static void EnsureColumn(SqliteConnection c,string table,string column,string definition)
    {
        using var cmd=c.CreateCommand(); cmd.CommandText="PRAGMA table_info("+table+")";
        using var r=cmd.ExecuteReader(); while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return;
        r.Close();
        using var alter=c.CreateCommand(); alter.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}"; alter.ExecuteNonQuery();
    }
}
