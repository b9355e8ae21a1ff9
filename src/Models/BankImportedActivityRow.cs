namespace IxvoLor.App.Models;

/// <summary>
/// A view of one already-imported, not-yet-posted deposit or withdrawal.
/// Mirrors <see cref="BankImportRow"/>'s amount display convention, plus the
/// file it was imported from and when.
/// </summary>
public sealed class BankImportedActivityRow
{
    public string Id { get; init; } = "";
    public string Date { get; init; } = "";
    public string Description { get; init; } = "";
    public string CheckNumber { get; init; } = "";
    public long WithdrawalMinor { get; init; }
    public long DepositMinor { get; init; }
    /// <summary>
    /// Same minor-unit convention as the import row: divide by 100, blank when zero.
    /// </summary>
    public string WithdrawalDisplay => WithdrawalMinor == 0 ? "" : ((decimal)WithdrawalMinor / 100m).ToString("C2");
    public string DepositDisplay => DepositMinor == 0 ? "" : ((decimal)DepositMinor / 100m).ToString("C2");
    public string FileName { get; init; } = "";
    /// <summary>
    /// Kept as text as stored, not parsed into a date.
    /// </summary>
    public string ImportedAt { get; init; } = "";
    public string Status { get; init; } = "Unmatched (not posted)";
}
