using System;
using System.Collections.Generic;
using System.Linq;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public sealed record CashSalePostingLine(string GL, double Debit, double Credit);

/// <summary>
/// Derives balanced accounting from what was actually invoiced. Cash/undeposited
/// funds receive the total; revenue accounts receive the exact non-tax subtotal;
/// sales tax is isolated in its configured payable account; tracked inventory
/// items move cost from inventory to COGS.
/// </summary>
public static class CashSaleAccountingService
{
    public static IReadOnlyList<CashSalePostingLine> BuildPostingLines(
        string paymentGl,
        double total,
        double salesTax,
        IEnumerable<CashSaleLineRow> sourceLines,
        string salesTaxPayableGl = "2410")
    {
        var lines = sourceLines.ToList();
        var posting = new List<CashSalePostingLine>();
        // Revenue is the sum of line amounts each rounded to the cent, as the sale stores them, so
        // a sale of 10.00 plus 2.50 with tax of 1.00 must carry a total of 13.50 to pass the
        // balance check.
        var netRevenue = Round(lines.Sum(x => MoneyMath.Round(x.Amount)));
        total = Round(total);
        salesTax = Round(salesTax);
        if (string.IsNullOrWhiteSpace(paymentGl)) throw new InvalidOperationException("A deposit / clearing account is required.");
        // Values down to -0.004 are tolerated as rounding noise; anything more negative is
        // rejected.
        if (total < -0.004 || salesTax < -0.004) throw new InvalidOperationException("Cash sale totals cannot be negative.");
        var expectedTotal = Round(netRevenue + salesTax);
        // Only double noise is tolerated: a total a cent away would post an unbalanced entry.
        if (Math.Abs(total - expectedTotal) > 0.004)
            throw new InvalidOperationException("Cash sale accounting does not balance to the sale total. Recalculate the sale before posting.");

        // The deposit line debits the stated total, which the check above holds equal to the
        // credits.
        posting.Add(new CashSalePostingLine(paymentGl.Trim(), total, 0));
        foreach (var group in lines.GroupBy(x => x.RevenueGL))
        {
            var amount = Round(group.Sum(x => MoneyMath.Round(x.Amount)));
            // Lines are grouped per revenue account; groups netting below zero add a debit line and
            // groups netting to zero add no line.
            if (amount > 0.004) posting.Add(new CashSalePostingLine(group.Key, 0, amount));
            else if (amount < -0.004) posting.Add(new CashSalePostingLine(group.Key, -amount, 0));
        }
        if (salesTax > 0.004)
        {
            if (string.IsNullOrWhiteSpace(salesTaxPayableGl)) throw new InvalidOperationException("Sales Tax Payable G/L is required when sales tax is collected.");
            posting.Add(new CashSalePostingLine(salesTaxPayableGl.Trim(), 0, salesTax));
        }
        // Cost moves only for tracked items with a positive unit cost, grouped per COGS and
        // inventory account pair so each pair gets one debit and one matching credit.
        foreach (var group in lines.Where(x => x.TrackInventory && x.CostEach > 0).GroupBy(x => (x.CogsGL, x.InventoryGL)))
        {
            var cost = Round(group.Sum(x => x.Qty * x.CostEach));
            if (cost <= 0.004) continue;
            posting.Add(new CashSalePostingLine(group.Key.CogsGL, cost, 0));
            posting.Add(new CashSalePostingLine(group.Key.InventoryGL, 0, cost));
        }
        EnsureBalanced(posting);
        return posting;
    }

    /// <summary>
    /// Swaps debit and credit on every line, so posting the result beside the original nets each
    /// account to zero.
    /// </summary>
    public static IReadOnlyList<CashSalePostingLine> Reverse(IEnumerable<CashSalePostingLine> source)
    {
        var reversed = source.Select(x => new CashSalePostingLine(x.GL, Round(x.Credit), Round(x.Debit))).ToList();
        EnsureBalanced(reversed);
        return reversed;
    }

    public static void EnsureBalanced(IEnumerable<CashSalePostingLine> lines)
    {
        var rows = lines.ToList();
        var debit = Round(rows.Sum(x => x.Debit));
        var credit = Round(rows.Sum(x => x.Credit));
        // Allows one cent of difference after both sides are rounded to two places.
        if (Math.Abs(debit - credit) > 0.01)
            throw new InvalidOperationException($"Accounting entry is out of balance. Debits {debit:C2}; Credits {credit:C2}.");
    }

    /// <summary>
    /// Rounds halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
