using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public sealed record JobExpensePostingData(
    string JobNo,
    string Customer,
    DateTime Date,
    string ExpenseType,
    double Amount,
    string PaidTo,
    string PaidWithGl,
    string ExpenseGl,
    string Description,
    string CostLineId,
    string PayeeContactId);

/// <summary>
/// Links the expense being corrected to its reversal entry and to the replacement expense and its
/// entry.
/// </summary>
public sealed record JobExpenseCorrectionResult(
    string OriginalExpenseId,
    string ReversalEntryId,
    string ReplacementExpenseId,
    string ReplacementEntryId);
