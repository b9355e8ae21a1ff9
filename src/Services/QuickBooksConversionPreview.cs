/*
 * Holds what was read from a QuickBooks export before conversion. It keeps case-insensitive file
 * and hash entries, account mappings, contacts, items, open receivables and payables, trial
 * balance lines, and three lists of problems. Computed properties total the open items and the
 * trial balance so they can be reconciled. Two flags gate master import and opening-balance
 * posting.
 */
namespace IxvoLor.App.Services;

public sealed class QuickBooksAccountMapping
{
    public string QuickBooksName { get; set; } = "";
    public string QuickBooksType { get; set; } = "";
    public string IxvoLorGL { get; set; } = "";
    public string IxvoLorType { get; set; } = "";
    public string Origin { get; set; } = "";
}

public sealed record QuickBooksContact(string Name, string Role, string Address, string Contact, string Phone);
public sealed record QuickBooksItem(string Name, string Description, string Type, decimal Cost, decimal Price);
public sealed record QuickBooksOpenItem(string Kind, string Type, string Number, string Party, DateTime Date, DateTime DueDate, decimal OpenAmount, string Po);
public sealed record QuickBooksTrialLine(string Name, decimal Debit, decimal Credit);

public sealed class QuickBooksConversionPreview
{
    public string Folder { get; init; } = "";
    public string Fingerprint { get; set; } = "";
    public DateTime Cutover { get; init; }
    /// <summary>
    /// Keys ignore case, so names that differ only in letter case share one entry.
    /// </summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> FileHashes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<QuickBooksAccountMapping> AccountMappings { get; } = new();
    public List<QuickBooksContact> Contacts { get; } = new();
    public List<QuickBooksItem> Items { get; } = new();
    public List<QuickBooksOpenItem> OpenAr { get; } = new();
    public List<QuickBooksOpenItem> OpenAp { get; } = new();
    public List<QuickBooksTrialLine> TrialBalance { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> MasterErrors { get; } = new();
    public List<string> FinancialErrors { get; } = new();

    public decimal ArBalance => OpenAr.Sum(x => x.OpenAmount);
    public decimal ApBalance => OpenAp.Sum(x => x.OpenAmount);
    /// <summary>
    /// Receivables are debit-normal, so this sums debit minus credit over every line named
    /// "Accounts Receivable" in any case. For example, debit 500 and credit 120 give 380, which can
    /// be compared with ArBalance.
    /// </summary>
    public decimal ArControl => TrialBalance.Where(x => x.Name.Equals("Accounts Receivable", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Debit - x.Credit);
    /// <summary>
    /// Payables are credit-normal, so the sign is reversed: debit 50 and credit 900 give 850.
    /// </summary>
    public decimal ApControl => TrialBalance.Where(x => x.Name.Equals("Accounts Payable", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Credit - x.Debit);
    public decimal TbDebits => TrialBalance.Sum(x => x.Debit);
    public decimal TbCredits => TrialBalance.Sum(x => x.Credit);
    /// <summary>
    /// Needs no master errors, at least one contact and at least one account mapping. An empty item
    /// list does not block import.
    /// </summary>
    public bool CanImportMasters => MasterErrors.Count == 0 && Contacts.Count > 0 && AccountMappings.Count > 0;
    /// <summary>
    /// Builds on CanImportMasters, so any master error blocks posting as well as import.
    /// </summary>
    public bool CanPostOpening => CanImportMasters && FinancialErrors.Count == 0;
}
