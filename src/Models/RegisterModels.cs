/*
 * Defines rows for account pickers, the list of financial accounts and the register grid. Register
 * rows hold amounts as doubles with a running balance, and derive the payment method, reconciled
 * mark and source label from their stored text.
 */
using System;

namespace IxvoLor.App.Models;

public sealed class AccountChoice
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Display => Number + " - " + Name;
}

public sealed class FinancialAccountRow
{
    public string GL { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Kind { get; set; } = "Checking";
    public bool Active { get; set; } = true;
    public string Display => DisplayName + " (" + GL + ")";
}

public sealed class RegisterRow
{
    public string EntryId { get; set; } = "";
    public DateTime DateValue { get; set; } = DateTime.Today;
    public string Date => DateValue.ToString("MM/dd/yyyy");
    public string Ref { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    /// <summary>
    /// Without an explicit method, any reference number is taken as a check and an empty reference
    /// shows as ACH.
    /// </summary>
    public string PaymentMethodDisplay => !string.IsNullOrWhiteSpace(PaymentMethod)
        ? PaymentMethod
        : (!string.IsNullOrWhiteSpace(Ref) ? "Check" : "ACH");
    public string Payee { get; set; } = "";
    public string Memo { get; set; } = "";
    public string Job { get; set; } = "";
    public string OffsetAccount { get; set; } = "";
    public string Source { get; set; } = "";
    public string Status { get; set; } = "Posted";
    public string ReversalEntryId { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public double IncreaseAmount { get; set; }
    public double DecreaseAmount { get; set; }
    public double RunningBalance { get; set; }
    public string IncreaseDisplay => IncreaseAmount == 0 ? "" : IncreaseAmount.ToString("$#,##0.00;-$#,##0.00");
    public string DecreaseDisplay => DecreaseAmount == 0 ? "" : DecreaseAmount.ToString("$#,##0.00;-$#,##0.00");
    public string RunningBalanceDisplay => RunningBalance.ToString("$#,##0.00;-$#,##0.00");
    public bool IsReconciled { get; set; }
    public string ReconciledDisplay => IsReconciled ? "✓" : "";
    /// <summary>
    /// Only entries whose source is "Banking", in any letter case, count as manual.
    /// </summary>
    public bool IsManual => string.Equals(Source, "Banking", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A manual entry is correctable only while it is Posted and has no reversal entry recorded.
    /// </summary>
    public bool IsCorrectable => IsManual && string.Equals(Status, "Posted", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(ReversalEntryId);
    /// <summary>
    /// Non-manual entries show their source, or "Journal" when blank; a manual entry that is not
    /// correctable, including one with a non-Posted status and no reversal id, shows as reversed.
    /// </summary>
    public string SourceDisplay => !IsManual
        ? (string.IsNullOrWhiteSpace(Source) ? "Journal" : Source)
        : (IsCorrectable ? "Manual Register" : "Manual Register (Reversed)");
}
