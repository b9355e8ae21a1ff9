/*
 * Links loads to equipment records by id. It adds tractor and trailer equipment-id columns to
 * loads, back-fills them by matching each load's free-text unit number to an equipment row,
 * indexes the new columns and records schema version 28. Everything runs in one transaction, so a
 * failure commits none of it. The columns are ensured first because the UPDATE statements write to
 * them.
 */
using System;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class FleetIntegritySchemaMigration
{
    public static void Apply(SqliteConnection c)
    { using var t=c.BeginTransaction();
      EnsureColumn(c,t,"TruckingLoads","TractorEquipmentId","TEXT");
      EnsureColumn(c,t,"TruckingLoads","TrailerEquipmentId","TEXT");
      // Only loads with a blank id and a non-blank unit are filled. The match ignores case and
      // requires the right EquipmentType, so unit "t12" links to Tractor "T12". LIMIT 1 picks one
      // row when several match, and with no match the id stays NULL.
      using var u=c.CreateCommand(); u.Transaction=t; u.CommandText=@"
UPDATE TruckingLoads
SET TractorEquipmentId=(
    SELECT e.Id FROM TruckingEquipment e
    WHERE e.UnitNo=TruckingLoads.TractorUnit COLLATE NOCASE AND e.EquipmentType='Tractor'
    LIMIT 1)
WHERE COALESCE(TractorEquipmentId,'')='' AND COALESCE(TractorUnit,'')<>'';

UPDATE TruckingLoads
SET TrailerEquipmentId=(
    SELECT e.Id FROM TruckingEquipment e
    WHERE e.UnitNo=TruckingLoads.TrailerUnit COLLATE NOCASE AND e.EquipmentType='Trailer'
    LIMIT 1)
WHERE COALESCE(TrailerEquipmentId,'')='' AND COALESCE(TrailerUnit,'')<>'';

CREATE INDEX IF NOT EXISTS IX_TruckingLoads_TractorEquipmentId ON TruckingLoads(TractorEquipmentId);
CREATE INDEX IF NOT EXISTS IX_TruckingLoads_TrailerEquipmentId ON TruckingLoads(TrailerEquipmentId);

INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','28')
ON CONFLICT(Key) DO UPDATE SET Value='28';";
      u.ExecuteNonQuery(); t.Commit(); }

    /// <summary>
    /// SQLite column names are case-insensitive, so comparing names without case keeps a
    /// differently cased existing column from being added twice.
    /// </summary>
    private static void EnsureColumn(SqliteConnection c,SqliteTransaction tx,string table,string column,string definition)
    { using var p=c.CreateCommand(); p.Transaction=tx; p.CommandText="PRAGMA table_info("+table+");";
      using var r=p.ExecuteReader(); while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return; r.Close();
      using var q=c.CreateCommand(); q.Transaction=tx; q.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition};"; q.ExecuteNonQuery(); }
}
