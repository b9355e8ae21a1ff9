/*
 * Immutable records that carry the input and results of correcting a vendor bill and of reversing
 * a vendor payment.
 */
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Optional members default to empty strings or zero, so a line can omit its cost, inventory, job
/// and asset details.
/// </summary>
public sealed record VendorBillCorrectionLine(
    int LineNo,
    string Description,
    string Gl,
    double Amount,
    string CostLineId = "",
    string InventoryMode = "",
    string InventoryItemCode = "",
    double InventoryQty = 0,
    double InventoryUnitCost = 0,
    string Job = "",
    string AssetId = "");

public sealed record VendorBillCorrectionData(
    string BillNo,
    DateTime Date,
    DateTime DueDate,
    string Vendor,
    string Job,
    string Terms,
    string Notes,
    IReadOnlyList<VendorBillCorrectionLine> Lines);

/// <summary>
/// Reports the original bill's id alongside the ids of the created reversal entry, replacement bill
/// and replacement entry.
/// </summary>
public sealed record VendorBillCorrectionResult(
    string OriginalBillId,
    string ReversalEntryId,
    string ReplacementBillId,
    string ReplacementEntryId);

/// <summary>
/// ReopenedBillIds lists the bills tied to the reversed payment.
/// </summary>
public sealed record VendorPaymentReversalResult(
    string PaymentId,
    string ReversalEntryId,
    IReadOnlyList<string> ReopenedBillIds);
