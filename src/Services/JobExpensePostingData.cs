/*
 * Bundles one job expense's details, amount, payee and its paid-with and expense GL accounts for
 * posting.
 */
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

