using System;

namespace IxvoLor.App.Services;

/// <summary>
/// Whether a fiscal year can be closed: the year range, its net income, how many required months
/// are closed, and the message explaining the result.
/// </summary>
public sealed record FiscalYearReadiness(
    DateTime FiscalYearStart,
    DateTime FiscalYearEnd,
    bool Ready,
    decimal NetIncome,
    int RequiredMonths,
    int ClosedMonths,
    string Message
);
