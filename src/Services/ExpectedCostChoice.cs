/*
 * Expected-cost entry for pickers; Display joins job, category, description and the minor-unit
 * amount formatted as currency.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public sealed record ExpectedCostChoice(string Id, string JobNo, string Category, string Description,
    string VendorName, long ExpectedAmountMinor)
{
    public string Display => $"{JobNo} | {Category} | {Description} | {MoneyMath.FromMinor(ExpectedAmountMinor):C2}";
}
