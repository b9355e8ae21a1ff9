/*
 * Records for payroll corrections: a seed that copies a source run's dates, frequency, payment
 * method, GL accounts, entries and the reason, and a result that pairs a run with its original and
 * reversal journal entries.
 */
using IxvoLor.App.Services;

namespace IxvoLor.App.Models;

public sealed record PayrollCorrectionSeed(
    string SourceRunId,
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
    string Reason);

public sealed record PayrollReversalResult(
    string RunId,
    string OriginalJournalEntryId,
    string ReversalJournalEntryId);
