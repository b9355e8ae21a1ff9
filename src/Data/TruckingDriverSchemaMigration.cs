/*
 * Creates a driver profile table keyed by employee id, so each employee has at most one profile,
 * along with an index over active flag, qualification status and driver type. It then sets schema
 * version 30 and commits both in one transaction. It does not create SchemaInfo, so that table and
 * Employees must already exist.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class TruckingDriverSchemaMigration
{
    public static void Apply(SqliteConnection c)
    { using var t=c.BeginTransaction(); using var cmd=c.CreateCommand(); cmd.Transaction=t; cmd.CommandText=@"
CREATE TABLE IF NOT EXISTS TruckingDriverProfiles(
    PersonId TEXT PRIMARY KEY,
    DriverType TEXT NOT NULL,
    QualificationStatus TEXT NOT NULL DEFAULT 'Qualified',
    LicenseNo TEXT,
    LicenseState TEXT,
    LicenseClass TEXT,
    LicenseExpires TEXT,
    MedicalExpires TEXT,
    Active INTEGER NOT NULL DEFAULT 1,
    Notes TEXT,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT,
    UpdatedAt TEXT,
    UpdatedBy TEXT,
    FOREIGN KEY(PersonId) REFERENCES Employees(Id) ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS IX_TruckingDriverProfiles_Qualified ON TruckingDriverProfiles(Active,QualificationStatus,DriverType);
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','30') ON CONFLICT(Key) DO UPDATE SET Value='30';";
      cmd.ExecuteNonQuery(); t.Commit(); }
}
