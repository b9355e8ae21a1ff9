/*
 * Creates a documents table that holds at most one file per load and document type and whose rows
 * are deleted with their load. It then resets the three received flags on every load to 0 and sets
 * schema version 29, all in one transaction. TruckingLoads with those flag columns and SchemaInfo
 * must already exist.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

public static class TruckingDocumentSchemaMigration
{
    public static void Apply(SqliteConnection c)
    { using var t=c.BeginTransaction(); using var cmd=c.CreateCommand(); cmd.Transaction=t; cmd.CommandText=@"
CREATE TABLE IF NOT EXISTS TruckingLoadDocuments(
    Id TEXT PRIMARY KEY,
    LoadId TEXT NOT NULL,
    DocumentType TEXT NOT NULL,
    OriginalName TEXT NOT NULL,
    StoredRelativePath TEXT NOT NULL,
    Sha256 TEXT NOT NULL,
    UploadedAt TEXT NOT NULL,
    UploadedBy TEXT,
    UNIQUE(LoadId,DocumentType),
    FOREIGN KEY(LoadId) REFERENCES TruckingLoads(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_TruckingLoadDocuments_Load ON TruckingLoadDocuments(LoadId,DocumentType);
UPDATE TruckingLoads SET RateConfirmationReceived=0,BolReceived=0,PodReceived=0;
INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','29') ON CONFLICT(Key) DO UPDATE SET Value='29';";
      cmd.ExecuteNonQuery(); t.Commit(); }
}
