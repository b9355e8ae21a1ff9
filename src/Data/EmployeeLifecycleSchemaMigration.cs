/*
 * Extends the employee lifecycle schema to version 26. It adds a work-state field, stage and
 * requirement flags on onboarding tasks, evidence and delivery fields on documents, and
 * finalization timestamps on separations, then derives values for existing rows. The updates run
 * in order: task stage and flags first, then separation times, then the workflow link, then
 * employee status, which reads the start flags just computed.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

/// <summary>
/// Schema step that records version 26. It reads Phase and EmployeeSeparations, so
/// SmartOnboardingSchemaMigration must run first even though its version, 25, is lower.
/// </summary>
public static class EmployeeLifecycleSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        EnsureColumn(c, "Employees", "WorkState", "TEXT");

        // Existing rows take these defaults when the columns are added, and the SQL below then
        // overwrites them from Phase, DueOffsetDays, RuleKey and Required.
        EnsureColumn(c, "EmployeeOnboardingTasks", "LifecycleStage", "TEXT NOT NULL DEFAULT 'PreStart'");
        EnsureColumn(c, "EmployeeOnboardingTasks", "RequiredForStart", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c, "EmployeeOnboardingTasks", "RequiredForOnboardingCompletion", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(c, "EmployeeOnboardingTasks", "EvidenceRequirement", "TEXT NOT NULL DEFAULT 'None'");
        EnsureColumn(c, "EmployeeOnboardingTasks", "WorkflowId", "TEXT");

        EnsureColumn(c, "EmployeeDocuments", "EffectiveDate", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "DeliveryMethod", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "ViewedAt", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "AcknowledgmentMethod", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "EvidenceType", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "FilePath", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "FileHash", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "OfficialSource", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "RuleKey", "TEXT");
        EnsureColumn(c, "EmployeeDocuments", "EvidenceRequirement", "TEXT NOT NULL DEFAULT 'None'");

        EnsureColumn(c, "EmployeeSeparations", "SeparationAt", "TEXT");
        EnsureColumn(c, "EmployeeSeparations", "FinalizedAt", "TEXT");
        EnsureColumn(c, "EmployeeSeparations", "FinalizedBy", "TEXT");

        // A separation with no SeparationAt gets LastDay followed by ' 17:00'. Offboarding tasks
        // lacking a WorkflowId take the Id of the employee's latest separation, ordered by
        // SeparationAt, then LastDay, then CreatedAt; if the employee has no separation, the value
        // stays NULL.
        using var cmd = c.CreateCommand();
        // Stage is recomputed for rows that are blank or still 'PreStart', which on the first run
        // is every row. An onboarding task with DueOffsetDays 0 becomes 'Day1', one with 3 becomes
        // 'PostStart', and any offboarding task becomes 'Offboarding'. RequiredForStart is 1 only
        // for the listed rule keys, so a NULL RuleKey gets 0.
        cmd.CommandText = """
UPDATE EmployeeOnboardingTasks
SET LifecycleStage=CASE
      WHEN COALESCE(Phase,'Onboarding')='Offboarding' THEN 'Offboarding'
      WHEN DueOffsetDays<0 THEN 'PreStart'
      WHEN DueOffsetDays=0 THEN 'Day1'
      ELSE 'PostStart' END
WHERE COALESCE(LifecycleStage,'')='' OR LifecycleStage='PreStart';
UPDATE EmployeeOnboardingTasks
SET RequiredForStart=CASE WHEN RuleKey IN ('core.profile','core.employmentterms','safety.iipp','safety.ppe','safety.heat','safety.hazcom','safety.cleaning','safety.driver','safety.pilot','ops.driver.credentials','ops.pilot.credentials','office.security','contractor.profile','contractor.w9','contractor.agreement') THEN 1 ELSE 0 END
WHERE COALESCE(Phase,'Onboarding')='Onboarding';
UPDATE EmployeeOnboardingTasks
SET RequiredForOnboardingCompletion=Required
WHERE COALESCE(Phase,'Onboarding')='Onboarding';
UPDATE EmployeeSeparations SET SeparationAt=LastDay || ' 17:00' WHERE COALESCE(SeparationAt,'')='';
UPDATE EmployeeOnboardingTasks SET WorkflowId=(SELECT s.Id FROM EmployeeSeparations s WHERE s.EmployeeId=EmployeeOnboardingTasks.EmployeeId ORDER BY COALESCE(s.SeparationAt,s.LastDay) DESC,s.CreatedAt DESC LIMIT 1) WHERE COALESCE(Phase,'Onboarding')='Offboarding' AND COALESCE(WorkflowId,'')='';
UPDATE Employees SET Status='Ready to Start' WHERE Status IN ('Pending','Onboarding') AND EXISTS(SELECT 1 FROM EmployeeOnboardingTasks t WHERE t.EmployeeId=Employees.Id AND COALESCE(t.Phase,'Onboarding')='Onboarding' AND t.RequiredForStart=1) AND NOT EXISTS(SELECT 1 FROM EmployeeOnboardingTasks t WHERE t.EmployeeId=Employees.Id AND COALESCE(t.Phase,'Onboarding')='Onboarding' AND t.RequiredForStart=1 AND t.Status<>'Complete');
UPDATE Employees SET Status='Onboarding' WHERE Status='Ready to Start' AND EXISTS(SELECT 1 FROM EmployeeOnboardingTasks t WHERE t.EmployeeId=Employees.Id AND COALESCE(t.Phase,'Onboarding')='Onboarding' AND t.RequiredForStart=1 AND t.Status<>'Complete');
CREATE INDEX IF NOT EXISTS IX_EmployeeDocuments_RuleKey ON EmployeeDocuments(EmployeeId,RuleKey);
CREATE INDEX IF NOT EXISTS IX_EmployeeSeparations_Status ON EmployeeSeparations(EmployeeId,Status,SeparationAt);
CREATE INDEX IF NOT EXISTS IX_EmployeeOnboardingTasks_Workflow ON EmployeeOnboardingTasks(EmployeeId,Phase,WorkflowId,Status);
CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY,Value TEXT NOT NULL);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','26') ON CONFLICT(Key) DO UPDATE SET Value='26';
""";
        // A 'Pending' or 'Onboarding' employee becomes 'Ready to Start' only with at least one
        // start-required onboarding task and none incomplete. The next statement moves a 'Ready to
        // Start' employee back to 'Onboarding' when any start-required task is not 'Complete'.
        cmd.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection c, string table, string column, string definition)
    {
        using var query = c.CreateCommand(); query.CommandText = "PRAGMA table_info(" + table + ");"; using var reader = query.ExecuteReader();
        while (reader.Read()) if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return; reader.Close();
        using var cmd = c.CreateCommand(); cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};"; cmd.ExecuteNonQuery();
    }
}
