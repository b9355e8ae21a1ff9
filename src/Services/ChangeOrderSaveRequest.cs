/*
 * Immutable positional record holding a change order's header values and its edited line rows,
 * passed as one unit to save.
 */
namespace IxvoLor.App.Services;

public sealed record ChangeOrderSaveRequest(
    string? Id,
    string JobNo,
    string? Number,
    DateTime Date,
    string? Description,
    double ContractAdjustment,
    string? Status,
    DateTime? ApprovedDate,
    string? Notes,
    IReadOnlyList<Models.ChangeOrderLineEditRow> Lines);
