/*
 * Immutable record bundling a recurring bill's id, vendor, amount, schedule, accounting fields and
 * auto-draft flag.
 */
namespace IxvoLor.App.Services;

public sealed record RecurringBillMutationRequest(
    string Id,
    string Name,
    string Vendor,
    decimal Amount,
    string Frequency,
    DateTime NextDueDate,
    string Terms,
    string ExpenseGL,
    string Description,
    bool AutoCreateDraft);
