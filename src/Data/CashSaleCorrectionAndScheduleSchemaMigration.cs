/*
 * Brings the database to schema version 21. It adds five correction-tracking columns to CashSales,
 * then in one batch creates the cleaning walkthrough tables, their per-room area lines, the
 * ScheduleEntries table and their indexes. Every statement is guarded by a column check or IF NOT
 * EXISTS, so a rerun on an upgraded database changes nothing but the stored version.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class CashSaleCorrectionAndScheduleSchemaMigration
{
    public static void Apply(SqliteConnection c)
    {
        // SQLite's ALTER TABLE adds one column per statement, so each column gets its own call.
        // CashSales must already exist, or the ALTER fails.
        EnsureColumn(c, "CashSales","CorrectionEntryId","TEXT"); EnsureColumn(c, "CashSales","CorrectedAt","TEXT"); EnsureColumn(c, "CashSales","CorrectedBy","TEXT"); EnsureColumn(c, "CashSales","CorrectionReason","TEXT"); EnsureColumn(c, "CashSales","CorrectionType","TEXT");
        // No transaction is used, so each statement commits on its own and a failure partway
        // leaves the earlier objects in place; a rerun skips objects that already exist. When
        // foreign keys are enforced, area lines go with their walkthrough through ON DELETE
        // CASCADE. UNIQUE(WalkthroughId,LineNo) rejects a repeated line number within one
        // walkthrough.
        using var cmd=c.CreateCommand(); cmd.CommandText="""
CREATE TABLE IF NOT EXISTS CleaningWalkthroughs(
    Id TEXT PRIMARY KEY, WalkthroughNo TEXT NOT NULL UNIQUE, Customer TEXT, PropertyAddress TEXT, WalkthroughDate TEXT NOT NULL,
    ApproxSqFt REAL NOT NULL DEFAULT 0, CleaningType TEXT, Frequency TEXT, Notes TEXT, CrewSize INTEGER NOT NULL DEFAULT 1,
    CommonHours REAL NOT NULL DEFAULT 0, ExtraHours REAL NOT NULL DEFAULT 0, SmallWindows INTEGER NOT NULL DEFAULT 0,
    MediumWindows INTEGER NOT NULL DEFAULT 0, LargeWindows INTEGER NOT NULL DEFAULT 0, SlidingDoors INTEGER NOT NULL DEFAULT 0,
    LaborRate REAL NOT NULL DEFAULT 0, SuppliesCost REAL NOT NULL DEFAULT 0, TravelCost REAL NOT NULL DEFAULT 0, OtherCost REAL NOT NULL DEFAULT 0,
    MarkupPercent REAL NOT NULL DEFAULT 0, DiscountPercent REAL NOT NULL DEFAULT 0, MinimumPrice REAL NOT NULL DEFAULT 0,
    CustomerPrice REAL NOT NULL DEFAULT 0, PriceOverridden INTEGER NOT NULL DEFAULT 0, Status TEXT NOT NULL DEFAULT 'Draft',
    CreatedAt TEXT NOT NULL, UpdatedAt TEXT);
CREATE INDEX IF NOT EXISTS IX_CleaningWalkthroughs_Date ON CleaningWalkthroughs(WalkthroughDate);
CREATE INDEX IF NOT EXISTS IX_CleaningWalkthroughs_Customer ON CleaningWalkthroughs(Customer);
CREATE TABLE IF NOT EXISTS CleaningWalkthroughAreas(
    Id INTEGER PRIMARY KEY AUTOINCREMENT, WalkthroughId TEXT NOT NULL, LineNo INTEGER NOT NULL, Included INTEGER NOT NULL DEFAULT 1,
    RoomName TEXT NOT NULL, CleanType TEXT, Condition TEXT, BaseHours REAL NOT NULL DEFAULT 0, ExtraHours REAL NOT NULL DEFAULT 0,
    AddOnCharge REAL NOT NULL DEFAULT 0, Notes TEXT, FOREIGN KEY(WalkthroughId) REFERENCES CleaningWalkthroughs(Id) ON DELETE CASCADE,
    UNIQUE(WalkthroughId,LineNo));
CREATE INDEX IF NOT EXISTS IX_CleaningWalkthroughAreas_Walkthrough ON CleaningWalkthroughAreas(WalkthroughId,LineNo);
CREATE TABLE IF NOT EXISTS ScheduleEntries(
    Id TEXT PRIMARY KEY, EntryType TEXT NOT NULL DEFAULT 'Job', JobNo TEXT, Title TEXT NOT NULL, Customer TEXT, ServiceAddress TEXT,
    StartAt TEXT NOT NULL, EndAt TEXT NOT NULL, AssignedTo TEXT, Status TEXT NOT NULL DEFAULT 'Scheduled', Recurrence TEXT,
    Notes TEXT, ReadyToBill INTEGER NOT NULL DEFAULT 0, CreatedAt TEXT NOT NULL, UpdatedAt TEXT);
CREATE INDEX IF NOT EXISTS IX_ScheduleEntries_Start ON ScheduleEntries(StartAt);
CREATE INDEX IF NOT EXISTS IX_ScheduleEntries_JobNo ON ScheduleEntries(JobNo);
CREATE INDEX IF NOT EXISTS IX_ScheduleEntries_Assigned ON ScheduleEntries(AssignedTo,StartAt,EndAt);
CREATE TABLE IF NOT EXISTS SchemaInfo(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','21') ON CONFLICT(Key) DO UPDATE SET Value='21';
""";
        cmd.ExecuteNonQuery();
    }
    private static void EnsureColumn(SqliteConnection c,string table,string column,string definition){using var q=c.CreateCommand();q.CommandText="PRAGMA table_info("+table+")";using var r=q.ExecuteReader();while(r.Read())if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase))return;r.Close();using var a=c.CreateCommand();a.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}";a.ExecuteNonQuery();}
}
