/*
 * Immutable positional records that carry save inputs for service items, GL accounts, financial
 * accounts and budget lines, compared by value.
 */
namespace IxvoLor.App.Services;

/// <summary>
/// Passing only the first seven values gives a non-taxable service with inventory tracking off and
/// zero cost, stock and reorder point.
/// </summary>
public sealed record ServiceItemSaveRequest(
    string Id,
    string Code,
    string Name,
    string Unit,
    double Rate,
    string RevenueGL,
    string Description,
    string ItemType = "Service",
    bool TrackInventory = false,
    double Cost = 0.0,
    string InventoryGL = "1220",
    string CogsGL = "5000",
    double QtyOnHand = 0.0,
    double ReorderPoint = 0.0,
    bool Taxable = false);

public sealed record GlAccountSaveRequest(
    string ExistingNumber,
    string Number,
    string Name,
    string Type);

public sealed record FinancialAccountSaveRequest(
    string GL,
    string Kind,
    string DisplayName,
    string AccountType);

/// <summary>
/// Amount is decimal, unlike the double amounts above; Month is not range-checked here.
/// </summary>
public sealed record BudgetSaveLine(
    string GL,
    int Month,
    decimal Amount);
