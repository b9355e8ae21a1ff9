/*
 * Sorts account Type strings into profit-and-loss or balance-sheet groups and into debit-normal or
 * credit-normal sides. It then turns a debit/credit pair into a signed movement for the
 * statements. Matching is exact and case-sensitive.
 */
using System;

namespace IxvoLor.App.Services;

/// <summary>Account-type mappings used by financial statements.</summary>
public static class AccountClassificationService
{
    public static readonly string[] ProfitAndLossTypes = ["Revenue", "Other Income", "COGS", "Expense", "Other Expense"];
    public static readonly string[] BalanceSheetTypes = ["Asset", "Liability", "Equity"];

    public static bool IsProfitAndLoss(string type) => type is "Revenue" or "Other Income" or "COGS" or "Expense" or "Other Expense";
    public static bool IsBalanceSheet(string type) => type is "Asset" or "Liability" or "Equity";
    /// <summary>
    /// The credit-normal and debit-normal sets together cover exactly the eight types in the two
    /// arrays, so every accepted type falls in one of them.
    /// </summary>
    public static bool IsCreditNormal(string type) => type is "Revenue" or "Other Income" or "Liability" or "Equity";
    public static bool IsDebitNormal(string type) => type is "Asset" or "COGS" or "Expense" or "Other Expense";

    /// <summary>Positive for increases in the account's normal balance, negative for decreases.</summary>
    public static decimal SignedAmount(string type, decimal debit, decimal credit)
    {
        if (!IsProfitAndLoss(type) && !IsBalanceSheet(type))
            throw new InvalidOperationException(
                $"Unknown account Type '{type}'. Configure the Chart of Accounts with a supported financial statement Type.");
        // Unknown types have already thrown. For example, a Liability with debit 100 and credit
        // 250 gives 150, and an Expense with the same pair gives -150.
        return IsCreditNormal(type) ? credit - debit : debit - credit;
    }
}
