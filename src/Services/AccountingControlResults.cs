/*
 * Records that hold one control-check row with currency display strings, and the file paths
 * produced by a month close.
 */
using System;

namespace IxvoLor.App.Services;

public sealed record AccountingControlCheck(
    string Status, string Control, decimal? BookValue, decimal? ExpectedValue, decimal? Difference, string Detail)
{
    public string BookDisplay => BookValue?.ToString("C2") ?? "";
    public string ExpectedDisplay => ExpectedValue?.ToString("C2") ?? "";
    /// <summary>
    /// A null value shows as empty text. This fixed pattern always prints a dollar sign and a
    /// leading minus, whatever the culture.
    /// </summary>
    public string DifferenceDisplay => Difference?.ToString("$#,##0.00;-$#,##0.00") ?? "";
}

public sealed record MonthCloseResult(DateTime MonthEnd, string BackupPath, string ControlReportPath);
