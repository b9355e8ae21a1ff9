/*
 * Turns profitability numbers into chart bounds and gauge fill states without any UI types. One
 * method picks a vertical axis range that always includes zero; the other splits a margin
 * percentage into primary and excess fill amounts with a caption. Results are returned in the two
 * init-only classes at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxvoLor.App.Services;

/// <summary>
/// Pure display math for profitability visualization.
/// Keeps chart bounds and gauge fill logic testable without WPF.
/// </summary>
public static class ProfitabilityVisualizationService
{
    public static ProfitabilitySignedAxisRange ResolveSignedAxisRange(IEnumerable<double> values)
    {
        // NaN and infinite values are dropped, and an empty result falls back to a -1 to 1 axis.
        var finite = values.Where(v => double.IsFinite(v)).ToList();
        if (finite.Count == 0)
        {
            return new ProfitabilitySignedAxisRange { Min = -1, Max = 1 };
        }

        // The axis always includes zero: values 5 and 30 give 0 to 30, and -10 and 4 give -10 to
        // 4.
        var min = Math.Min(0, finite.Min());
        var max = Math.Max(0, finite.Max());
        // A near-flat span, such as all zeros, widens to -1 to 1 so the chart still has a height.
        if (Math.Abs(max - min) < 0.005)
        {
            min = -1;
            max = 1;
        }

        return new ProfitabilitySignedAxisRange { Min = min, Max = max };
    }

    public static ProfitabilityMarginGaugeState ResolveMarginGauge(double margin)
    {
        // A non-finite margin is drawn as 0 percent.
        if (!double.IsFinite(margin))
        {
            margin = 0;
        }

        // For a loss, the primary fill grows with the loss up to 100, and the excess holds the
        // part beyond 100, capped at 100. A margin of -150 gives primary 100, excess 50 and the
        // caption "50.0 pts beyond -100%".
        if (margin < 0)
        {
            var loss = Math.Abs(margin);
            return new ProfitabilityMarginGaugeState
            {
                IsLoss = true,
                PrimaryPercent = Math.Min(100, loss),
                ExcessPercent = Math.Min(100, Math.Max(0, loss - 100)),
                Caption = loss > 100.004
                    ? $"Loss margin · {loss - 100:0.0} pts beyond -100%"
                    : "Loss margin"
            };
        }

        // A margin of 130 gives a full primary fill with 30 excess. The caption shows the uncapped
        // excess, while the fill is capped at 100.
        if (margin > 100)
        {
            var excess = Math.Min(100, margin - 100);
            return new ProfitabilityMarginGaugeState
            {
                IsLoss = false,
                PrimaryPercent = 100,
                ExcessPercent = excess,
                Caption = $"Net profit margin · {margin - 100:0.0} pts above 100%"
            };
        }

        return new ProfitabilityMarginGaugeState
        {
            IsLoss = false,
            PrimaryPercent = Math.Max(0, margin),
            ExcessPercent = 0,
            Caption = "Net profit margin"
        };
    }
}

public sealed class ProfitabilitySignedAxisRange
{
    public double Min { get; init; }
    public double Max { get; init; }
}

public sealed class ProfitabilityMarginGaugeState
{
    public bool IsLoss { get; init; }
    public double PrimaryPercent { get; init; }
    public double ExcessPercent { get; init; }
    /// <summary>
    /// The default matches the caption used for margins from 0 to 100.
    /// </summary>
    public string Caption { get; init; } = "Net profit margin";
}
