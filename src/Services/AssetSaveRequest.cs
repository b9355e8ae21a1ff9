/*
 * Bundles one asset's fields into an immutable positional record with value equality.
 */
namespace IxvoLor.App.Services;

/// <summary>
/// Only Make, Model and Plate have defaults, empty strings, so callers may omit those three.
/// </summary>
public sealed record AssetSaveRequest(
    string Id,
    string AssetNo,
    string Description,
    string Category,
    DateTime InServiceDate,
    decimal Basis,
    string AcquisitionType,
    string ModelYear,
    DateTime AcquisitionDate,
    string Vendor,
    string SerialVin,
    decimal SalvageValue,
    decimal OpeningAccumDep,
    int UsefulLifeMonths,
    string AssetGL,
    string AccumDepGL,
    string DepExpenseGL,
    string Status,
    string Notes,
    string Make = "",
    string Model = "",
    string Plate = "");
