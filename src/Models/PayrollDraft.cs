/*
 * Holds an editable payroll run. The run identifier and all six GL account fields may be null,
 * beside pay dates, frequency, payment method, entries and notes.
 */
namespace IxvoLor.App.Models;

public sealed record PayrollDraft(
    string? RunId,
    DateTime PayPeriodStart,
    DateTime PayPeriodEnd,
    DateTime PayDate,
    string Frequency,
    string PaymentMethod,
    string? PaidFromGL,
    string? WageExpenseGL,
    string? EmployerTaxExpenseGL,
    string? TaxLiabilityGL,
    string? DeductionLiabilityGL,
    string? TipLiabilityGL,
    IReadOnlyList<PayrollEntryEditRow> Entries,
    string? Notes);
