/*
 * Brings the schema to version 25. It adds a Phase column to onboarding tasks and creates the
 * onboarding invitation and employee separation tables with their indexes.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class SmartOnboardingSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        // Existing task rows receive 'Onboarding' from the default, so only tasks later written
        // with another Phase differ.
        EnsureColumn(c,"EmployeeOnboardingTasks","Phase","TEXT NOT NULL DEFAULT 'Onboarding'");
        using var cmd = c.CreateCommand();
        // Invitations are deleted with their employee through CASCADE and are indexed by Status
        // and ExpiresAt for lookups by status and expiry. Separations use RESTRICT, so an employee
        // with a separation record cannot be deleted while foreign keys are enforced.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS EmployeeOnboardingInvitations(
    Id TEXT PRIMARY KEY,
    EmployeeId TEXT NOT NULL,
    CodeHash TEXT NOT NULL,
    CodeLast4 TEXT NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Active',
    ExpiresAt TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    UsedAt TEXT,
    CompletedAt TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_EmployeeOnboardingInvitations_Employee ON EmployeeOnboardingInvitations(EmployeeId,CreatedAt DESC);
CREATE INDEX IF NOT EXISTS IX_EmployeeOnboardingInvitations_Status ON EmployeeOnboardingInvitations(Status,ExpiresAt);

CREATE TABLE IF NOT EXISTS EmployeeSeparations(
    Id TEXT PRIMARY KEY,
    EmployeeId TEXT NOT NULL,
    SeparationType TEXT NOT NULL,
    LastDay TEXT NOT NULL,
    FinalPayDueAt TEXT,
    I9RetainUntil TEXT,
    Status TEXT NOT NULL DEFAULT 'Open',
    Notes TEXT,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    CompletedAt TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_EmployeeSeparations_Employee ON EmployeeSeparations(EmployeeId,LastDay DESC);

CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','25') ON CONFLICT(Key) DO UPDATE SET Value='25';
""";
        cmd.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection c,string table,string column,string definition)
    {
        using var query=c.CreateCommand(); query.CommandText="PRAGMA table_info("+table+");"; using var reader=query.ExecuteReader();
        while(reader.Read()) if(string.Equals(reader.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return;
        reader.Close();
        using var cmd=c.CreateCommand(); cmd.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition};"; cmd.ExecuteNonQuery();
    }
}
