namespace IxvoLor.App.Services;

/// <summary>
/// Outcome of pricing a cleaning service. Cost and price are per month for recurring work and per
/// visit for one-time work; EffectiveMarkupPercent reproduces CustomerPrice from MonthlyCost.
/// </summary>
public sealed record JanitorialPricingResult(
    double VisitsPerMonth,
    double LaborPerVisit,
    double CostPerVisit,
    double MonthlyCost,
    double CustomerPrice,
    double EstimatedProfit,
    double MarginPercent,
    double AnnualContractValue,
    double EffectiveMarkupPercent);
