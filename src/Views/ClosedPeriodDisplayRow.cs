/*
 * Holds one display row for a grid of closed month-end periods. Every field is text and defaults
 * to empty, so unset columns show as blank.
 */
using System.Windows.Threading;
using Microsoft.Win32;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public sealed class ClosedPeriodDisplayRow
{
    public string MonthEnd   { get; set; } = "";
    public string Status     { get; set; } = "";
    public string ClosedAt   { get; set; } = "";
    public string ClosedBy   { get; set; } = "";
    public string ReopenedAt { get; set; } = "";
    public string ReportPath { get; set; } = "";
}
