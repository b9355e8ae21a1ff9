using System;

namespace IxvoLor.App.Services;

/// <summary>
/// Result of a fiscal year close. Contains the fiscal year range, net income,
/// backup path, report path, and the close journal entry ID.
/// </summary>
public sealed record YearEndCloseResult(
    DateTime FiscalYearStart,
    DateTime FiscalYearEnd,
    decimal NetIncome,
    string BackupPath,
    string ReportPath,
    string CloseEntryId
);

/// <summary>
/// A single row in the year-end close history.
/// </summary>
public sealed record YearEndHistoryRow(
    DateTime FiscalYearStart,
    DateTime FiscalYearEnd,
    string Status,
    decimal NetIncome,
    string? ClosedAt,
    string? ClosedBy,
    string? ReopenedAt,
    string? ReopenedBy,
    string? ReportPath
);
