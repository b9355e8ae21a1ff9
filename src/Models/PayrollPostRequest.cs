/*
 * Carries the draft's payroll fields without its run identifier, with all six GL account fields
 * declared non-nullable; only notes stay optional.
 */
namespace IxvoLor.App.Models;

public sealed record PayrollPostRequest(
    DateTime PayPeriodStart,
    DateTime PayPeriodEnd,
    DateTime PayDate,
    string Frequency,
    string PaymentMethod,
    string PaidFromGL,
    string WageExpenseGL,
    string EmployerTaxExpenseGL,
    string TaxLiabilityGL,
    string DeductionLiabilityGL,
    string TipLiabilityGL,
    IReadOnlyList<PayrollEntryEditRow> Entries,
    string? Notes);
