/*
 * Groups the six non-nullable GL account fields, matching those the post request requires.
 */
namespace IxvoLor.App.Models;

public sealed record PayrollPostingDefaults(
    string PaidFromGL,
    string WageExpenseGL,
    string EmployerTaxExpenseGL,
    string TaxLiabilityGL,
    string DeductionLiabilityGL,
    string TipLiabilityGL);
