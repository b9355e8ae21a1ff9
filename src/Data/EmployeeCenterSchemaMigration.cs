/*
 * Creates the employee center tables for schema version 24 in a single batch. These are the
 * Employees record and five child tables for compensation history, employment history, onboarding
 * tasks, documents and training or credential records, each keyed by EmployeeId and indexed for
 * per-employee reads. Tables that already exist are left as they are, so a column later added to
 * these CREATE statements would not reach an existing database.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class EmployeeCenterSchemaMigration
{
    /// <summary>
    /// Both history tables use ON DELETE RESTRICT, so while foreign keys are enforced an employee
    /// with any compensation or employment history row cannot be deleted. Tasks, documents and
    /// training records use CASCADE and are removed with the employee.
    /// </summary>
    public static void Apply(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        // Defaults fill in whatever an insert leaves out. A new employee starts as 'Pending',
        // 'Full-Time', 'Hourly', with 40 standard hours and rate 0; a new task starts as 'Not
        // Started', required, owned by 'Employer'. The EffectiveDate DESC indexes serve
        // newest-first history per employee. The (Status,DueDate) task index serves status lookups
        // ordered by due date across all employees.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS Employees(
    Id TEXT PRIMARY KEY,
    EmployeeNo TEXT NOT NULL UNIQUE,
    FirstName TEXT NOT NULL,
    MiddleName TEXT,
    LastName TEXT NOT NULL,
    PreferredName TEXT,
    PersonalEmail TEXT,
    WorkEmail TEXT,
    Phone TEXT,
    Address1 TEXT,
    Address2 TEXT,
    City TEXT,
    State TEXT,
    Zip TEXT,
    IntendedStartDate TEXT,
    HireDate TEXT,
    Status TEXT NOT NULL DEFAULT 'Pending',
    JobTitle TEXT,
    Department TEXT,
    Supervisor TEXT,
    EmploymentType TEXT NOT NULL DEFAULT 'Full-Time',
    PayType TEXT NOT NULL DEFAULT 'Hourly',
    CurrentRate REAL NOT NULL DEFAULT 0,
    StandardHoursPerWeek REAL NOT NULL DEFAULT 40,
    WorkLocation TEXT,
    OnboardingTemplate TEXT,
    Notes TEXT,
    OnboardingStartedAt TEXT,
    OnboardingCompletedAt TEXT,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    UpdatedAt TEXT,
    UpdatedBy TEXT);
CREATE INDEX IF NOT EXISTS IX_Employees_Status ON Employees(Status,LastName,FirstName);
CREATE INDEX IF NOT EXISTS IX_Employees_Department ON Employees(Department,Status);

CREATE TABLE IF NOT EXISTS EmployeeCompensationHistory(
    Id TEXT PRIMARY KEY,
    EmployeeId TEXT NOT NULL,
    EffectiveDate TEXT NOT NULL,
    PayType TEXT NOT NULL,
    Rate REAL NOT NULL DEFAULT 0,
    StandardHoursPerWeek REAL NOT NULL DEFAULT 40,
    Reason TEXT,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_EmployeeCompHistory_Employee ON EmployeeCompensationHistory(EmployeeId,EffectiveDate DESC);

CREATE TABLE IF NOT EXISTS EmployeeEmploymentHistory(
    Id TEXT PRIMARY KEY,
    EmployeeId TEXT NOT NULL,
    EffectiveDate TEXT NOT NULL,
    EventType TEXT NOT NULL,
    Description TEXT,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS IX_EmployeeEmploymentHistory_Employee ON EmployeeEmploymentHistory(EmployeeId,EffectiveDate DESC);

CREATE TABLE IF NOT EXISTS EmployeeOnboardingTasks(
    Id TEXT PRIMARY KEY,
    EmployeeId TEXT NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    Category TEXT NOT NULL,
    Title TEXT NOT NULL,
    Owner TEXT NOT NULL DEFAULT 'Employer',
    DueOffsetDays INTEGER NOT NULL DEFAULT 0,
    DueDate TEXT,
    Status TEXT NOT NULL DEFAULT 'Not Started',
    Required INTEGER NOT NULL DEFAULT 1,
    RuleKey TEXT,
    Notes TEXT,
    CompletedAt TEXT,
    CompletedBy TEXT,
    CreatedAt TEXT NOT NULL,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_EmployeeOnboardingTasks_Employee ON EmployeeOnboardingTasks(EmployeeId,SortOrder);
CREATE INDEX IF NOT EXISTS IX_EmployeeOnboardingTasks_Due ON EmployeeOnboardingTasks(Status,DueDate);

CREATE TABLE IF NOT EXISTS EmployeeDocuments(
    Id TEXT PRIMARY KEY,
    EmployeeId TEXT NOT NULL,
    DocumentType TEXT NOT NULL,
    Title TEXT NOT NULL,
    Version TEXT,
    Status TEXT NOT NULL DEFAULT 'Pending',
    DeliveredAt TEXT,
    AcknowledgedAt TEXT,
    ExpiresAt TEXT,
    Notes TEXT,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    UpdatedAt TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_EmployeeDocuments_Employee ON EmployeeDocuments(EmployeeId,DocumentType);

CREATE TABLE IF NOT EXISTS EmployeeTrainingCredentials(
    Id TEXT PRIMARY KEY,
    EmployeeId TEXT NOT NULL,
    RecordType TEXT NOT NULL DEFAULT 'Training',
    Name TEXT NOT NULL,
    ReferenceNo TEXT,
    IssuedDate TEXT,
    ExpiresDate TEXT,
    Status TEXT NOT NULL DEFAULT 'Current',
    Notes TEXT,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    UpdatedAt TEXT,
    FOREIGN KEY(EmployeeId) REFERENCES Employees(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_EmployeeTraining_Employee ON EmployeeTrainingCredentials(EmployeeId,ExpiresDate);

CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','24') ON CONFLICT(Key) DO UPDATE SET Value='24';
""";
        // The SchemaInfo upsert overwrites any stored version with '24', so the recorded version
        // is set by whichever step ran last, not by the highest.
        cmd.ExecuteNonQuery();
    }
}
