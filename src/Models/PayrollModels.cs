/*
 * Immutable records that carry payroll results: one for the outcome of posting a run, and one row
 * per past run with its dates, status, totals and headcount.
 */
using System;
using System.Collections.Generic;

namespace IxvoLor.App.Models;

public sealed record PayrollPostResult(
    string RunId,
    string JournalEntryId,
    IReadOnlyList<string> EntryIds,
    double GrossPay,
    double NetPay,
    double EmployerTaxes);

public sealed record PayrollRunHistoryRow(
    string RunId,
    DateTime PayPeriodStart,
    DateTime PayPeriodEnd,
    DateTime PayDate,
    string Frequency,
    string Status,
    string PaymentMethod,
    string PaidFromGL,
    string JournalEntryId,
    double GrossPay,
    double NetPay,
    double EmployerTaxes,
    int EmployeeCount,
    string FederalTaxVersion,
    string StateTaxVersion,
    string Notes)
{
    /// <summary>
    /// In a .NET format string "/" means the current culture's date separator, so this text is not
    /// always slash-separated.
    /// </summary>
    public string PeriodDisplay => $"{PayPeriodStart:MM/dd/yyyy} - {PayPeriodEnd:MM/dd/yyyy}";
}
