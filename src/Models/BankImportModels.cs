/*
 * Carries parsed bank-file rows into a preview that counts them by review status, and reports
 * insert and skip counts afterward. Amounts are kept as whole minor units and converted only for
 * display.
 */
namespace IxvoLor.App.Models;

public sealed class BankImportRow
{
    public int SourceRowNumber { get; init; }
    public DateTime DateValue { get; init; }
    public string DateDisplay => DateValue.ToString("MM/dd/yyyy");

    public long WithdrawalMinor { get; init; }
    public long DepositMinor { get; init; }
    /// <summary>
    /// Dividing by 100m assumes two-decimal minor units; e.g. 12345 shows as $123.45, while zero
    /// shows blank.
    /// </summary>
    public string WithdrawalDisplay => WithdrawalMinor == 0 ? "" : ((decimal)WithdrawalMinor / 100m).ToString("C2");
    public string DepositDisplay => DepositMinor == 0 ? "" : ((decimal)DepositMinor / 100m).ToString("C2");

    public string Description { get; init; } = "";
    public string CheckNumber { get; init; } = "";
    public string Fingerprint { get; init; } = "";

    public string ReviewStatus { get; set; } = "Ready";
    public bool Include { get; set; } = true;
}

public sealed record BankImportPreview(
    string CompanyDatabasePath,
    string AccountGl,
    string AccountName,
    string FileName,
    IReadOnlyList<BankImportRow> Rows)
{
    public int ReadyCount => Rows.Count(x => x.ReviewStatus == "Ready");
    /// <summary>
    /// Every row whose status is not exactly "Ready", including any other status text, is counted
    /// here as a duplicate.
    /// </summary>
    public int DuplicateCount => Rows.Count - ReadyCount;
}

public sealed record BankImportResult(int Inserted, int Skipped);
