/*
 * Creates the payroll run table and the per-employee payroll entry table with their indexes, then
 * sets schema version 31, all in a single multi-statement command. Every statement is guarded by
 * IF NOT EXISTS or ON CONFLICT, so running it again keeps existing tables and rows and only
 * rewrites the version.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class PayrollSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        using var command=c.CreateCommand();
        command.CommandText=PayrollSql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Entries reference both a run and an employee with ON DELETE RESTRICT, so neither can be
    /// deleted while entries point at it, provided SQLite foreign keys are enabled on the
    /// connection. Amounts are REAL and default to 0, and the Employees table must already exist.
    /// </summary>
    private const string PayrollSql=@"
CREATE TABLE IF NOT EXISTS PayrollRuns(
    Id TEXT PRIMARY KEY, PayPeriodStart TEXT NOT NULL, PayPeriodEnd TEXT NOT NULL, PayDate TEXT NOT NULL,
    Frequency TEXT NOT NULL DEFAULT 'Biweekly', Status TEXT NOT NULL DEFAULT 'Draft', PaymentMethod TEXT NOT NULL DEFAULT 'Check',
    PaidFromGL TEXT NOT NULL, WageExpenseGL TEXT NOT NULL, EmployerTaxExpenseGL TEXT NOT NULL,
    TaxLiabilityGL TEXT NOT NULL, DeductionLiabilityGL TEXT NOT NULL,
    JournalEntryId TEXT, CreatedAt TEXT NOT NULL, CreatedBy TEXT, PostedAt TEXT, PostedBy TEXT, Notes TEXT);
CREATE INDEX IF NOT EXISTS IX_PayrollRuns_PayDate ON PayrollRuns(PayDate,Status);

CREATE TABLE IF NOT EXISTS PayrollEntries(
    Id TEXT PRIMARY KEY, PayrollRunId TEXT NOT NULL, EmployeeId TEXT NOT NULL,
    EmployeeNo TEXT NOT NULL, EmployeeName TEXT NOT NULL, PayType TEXT NOT NULL, Rate REAL NOT NULL DEFAULT 0,
    RegularHours REAL NOT NULL DEFAULT 0, OvertimeHours REAL NOT NULL DEFAULT 0,
    RegularPay REAL NOT NULL DEFAULT 0, OvertimePay REAL NOT NULL DEFAULT 0, GrossPay REAL NOT NULL DEFAULT 0,
    FederalWithholding REAL NOT NULL DEFAULT 0, StateWithholding REAL NOT NULL DEFAULT 0,
    SocialSecurity REAL NOT NULL DEFAULT 0, Medicare REAL NOT NULL DEFAULT 0, OtherDeductions REAL NOT NULL DEFAULT 0,
    EmployerTaxes REAL NOT NULL DEFAULT 0, NetPay REAL NOT NULL DEFAULT 0, CheckNumber TEXT,
    CreatedAt TEXT NOT NULL,
    FOREIGN KEY(PayrollRunId) REFERENCES PayrollRuns(Id) ON DELETE RESTRICT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_PayrollEntries_Run ON PayrollEntries(PayrollRunId,EmployeeName);
CREATE INDEX IF NOT EXISTS IX_PayrollEntries_Employee ON PayrollEntries(EmployeeId,PayrollRunId);

CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','31') ON CONFLICT(Key) DO UPDATE SET Value='31';";
}
