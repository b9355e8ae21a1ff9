/*
 * Creates the trucking tables (loads, their estimated costs and charges, and equipment units) with
 * their indexes, then sets the stored schema version to 27, all in one transaction. Every CREATE
 * uses IF NOT EXISTS, so rerunning leaves existing tables and data as they are.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;

/// <summary>
/// RC-1.5 extends IxvoLor with broker-to-owner-operator trucking rating and profit tracking.
/// </summary>
public static class TruckingCarrierSchemaMigration
{
    /// <summary>
    /// Has no version check and always writes 27, so where it runs relative to the later migrations
    /// decides which version ends up stored. SchemaInfo must already exist, because the final
    /// INSERT does not create it, and a failure there rolls back the whole batch.
    /// </summary>
    public static void Apply(SqliteConnection c)
    {
        using var tx = c.BeginTransaction();
        // Load numbers and job numbers are each UNIQUE, so no two loads share either one. Weight,
        // dimension, mileage, rate and percentage columns default to 0, and status defaults to
        // 'Quoted'.
        using (var upd = c.CreateCommand())
        {
            // The command must carry the transaction because the connection has one pending.
            upd.Transaction = tx;
            // The money columns here are REAL. Their integer Minor shadows and sync triggers are
            // added by RemainingExactMoneySchemaMigration, which lists these tables.
            upd.CommandText = """
CREATE TABLE IF NOT EXISTS TruckingLoads(
    Id TEXT PRIMARY KEY,
    LoadNo TEXT NOT NULL UNIQUE,
    JobNo TEXT NOT NULL UNIQUE,
    Customer TEXT NOT NULL,
    BillToType TEXT NOT NULL DEFAULT 'Direct Shipper',
    CustomerPO TEXT,
    RateConfirmation TEXT,
    Pickup TEXT,
    Delivery TEXT,
    PickupAt TEXT,
    DeliveryAt TEXT,
    Commodity TEXT,
    WeightLbs REAL NOT NULL DEFAULT 0,
    WidthFt REAL NOT NULL DEFAULT 0,
    HeightFt REAL NOT NULL DEFAULT 0,
    LengthFt REAL NOT NULL DEFAULT 0,
    DriverEmployeeId TEXT,
    DriverName TEXT,
    TractorUnit TEXT,
    TrailerUnit TEXT,
    LoadedMiles REAL NOT NULL DEFAULT 0,
    DeadheadMiles REAL NOT NULL DEFAULT 0,
    PricingMethod TEXT NOT NULL DEFAULT 'Flat / All-In',
    RatePerMile REAL NOT NULL DEFAULT 0,
    FlatPrice REAL NOT NULL DEFAULT 0,
    MarkupPercent REAL NOT NULL DEFAULT 0,
    TargetMarginPercent REAL NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Quoted',
    RateConfirmationReceived INTEGER NOT NULL DEFAULT 0,
    BolReceived INTEGER NOT NULL DEFAULT 0,
    PodReceived INTEGER NOT NULL DEFAULT 0,
    InvoiceId TEXT,
    Notes TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_TruckingLoads_Customer ON TruckingLoads(Customer,PickupAt);
CREATE INDEX IF NOT EXISTS IX_TruckingLoads_Status ON TruckingLoads(Status,PickupAt);

CREATE TABLE IF NOT EXISTS TruckingLoadEstimatedCosts(
    Id TEXT PRIMARY KEY,
    LoadId TEXT NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    Category TEXT NOT NULL,
    Description TEXT,
    EstimatedAmount REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(LoadId) REFERENCES TruckingLoads(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_TruckingLoadEstimatedCosts_Load ON TruckingLoadEstimatedCosts(LoadId,SortOrder);

CREATE TABLE IF NOT EXISTS TruckingLoadCharges(
    Id TEXT PRIMARY KEY,
    LoadId TEXT NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    ChargeType TEXT NOT NULL,
    Description TEXT,
    Quantity REAL NOT NULL DEFAULT 1,
    Unit TEXT,
    Rate REAL NOT NULL DEFAULT 0,
    RevenueGL TEXT NOT NULL DEFAULT '4080',
    FOREIGN KEY(LoadId) REFERENCES TruckingLoads(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_TruckingLoadCharges_Load ON TruckingLoadCharges(LoadId,SortOrder);

CREATE TABLE IF NOT EXISTS TruckingEquipment(
    Id TEXT PRIMARY KEY,
    UnitNo TEXT NOT NULL UNIQUE,
    EquipmentType TEXT NOT NULL,
    Year TEXT,
    Make TEXT,
    Model TEXT,
    Vin TEXT,
    Plate TEXT,
    Active INTEGER NOT NULL DEFAULT 1,
    Notes TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

INSERT INTO SchemaInfo(Key,Value) VALUES('SchemaVersion','27')
ON CONFLICT(Key) DO UPDATE SET Value='27';
""";
            // Cost and charge rows reference TruckingLoads with ON DELETE CASCADE, which SQLite
            // enforces only when foreign_keys is enabled on the connection. Charges default to
            // quantity 1 and revenue account '4080'.
            upd.ExecuteNonQuery();
        }
        // Tables, indexes and the version change become visible together here. An exception
        // earlier skips the commit, and disposal rolls them all back.
        tx.Commit();
    }
}
