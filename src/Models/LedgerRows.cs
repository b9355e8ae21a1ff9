using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace IxvoLor.App.Models;

/// <summary>
/// One Chart of Accounts row: the G/L account and its posted balance in the account's normal
/// direction.
/// </summary>
public sealed class AccountRow
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Active { get; set; } = true;
    public double Balance { get; set; }
}

/// <summary>
/// One posted journal line of an account, with the running balance after it.
/// </summary>
public sealed class AccountActivityRow
{
    public string Date { get; set; } = "";
    public string Source { get; set; } = "";
    public string Ref { get; set; } = "";
    public string Memo { get; set; } = "";
    public double Debit { get; set; }
    public double Credit { get; set; }
    public double RunningBalance { get; set; }
}

/// <summary>
/// One General Journal entry header with its line totals.
/// </summary>
public sealed class GeneralJournalEntryRow
{
    public string Id { get; set; } = "";
    public DateTime DateValue { get; set; } = DateTime.Today;
    public string Ref { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Memo { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Job { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string Status { get; set; } = "Posted";
    public string ReversalOfEntryId { get; set; } = "";
    public string ReversalEntryId { get; set; } = "";
    public double TotalDebits { get; set; }
    public double TotalCredits { get; set; }
    public int LineCount { get; set; }
    public string CreatedAt { get; set; } = "";

    public double Difference => TotalDebits - TotalCredits;
    /// <summary>
    /// Manual entries are the ones the General Journal itself saves.
    /// </summary>
    public bool IsManual => string.Equals(Source, "General Journal", StringComparison.OrdinalIgnoreCase);
    public bool IsDraft => string.Equals(Status, "Draft", StringComparison.OrdinalIgnoreCase);
    public bool IsPosted => string.Equals(Status, "Posted", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An entry that points back to an original is itself a reversal.
    /// </summary>
    public bool IsReversal => !string.IsNullOrWhiteSpace(ReversalOfEntryId);
    public string SourceDisplay => string.IsNullOrWhiteSpace(Source) ? "Journal" : Source;
}

/// <summary>
/// One editable line of the journal entry editor. Amounts are edited as text; Debit and Credit
/// read that text, and a blank or unreadable amount counts as zero.
/// </summary>
public sealed class JournalLineEditRow : INotifyPropertyChanged
{
    private int _lineNo;
    private string _gl = "";
    private string _accountName = "";
    private string _debitText = "";
    private string _creditText = "";

    public int LineNo
    {
        get => _lineNo;
        set { if (_lineNo == value) return; _lineNo = value; OnPropertyChanged(); }
    }

    public string GL
    {
        get => _gl;
        set { value ??= ""; if (_gl == value) return; _gl = value; OnPropertyChanged(); }
    }

    public string AccountName
    {
        get => _accountName;
        set { value ??= ""; if (_accountName == value) return; _accountName = value; OnPropertyChanged(); }
    }

    public string DebitText
    {
        get => _debitText;
        set { value ??= ""; if (_debitText == value) return; _debitText = value; OnPropertyChanged(); }
    }

    public string CreditText
    {
        get => _creditText;
        set { value ??= ""; if (_creditText == value) return; _creditText = value; OnPropertyChanged(); }
    }

    public double Debit => ParseAmount(DebitText);
    public double Credit => ParseAmount(CreditText);

    /// <summary>
    /// A zero amount leaves the column blank.
    /// </summary>
    public void SetDebit(double amount) => DebitText = FormatAmount(amount);
    public void SetCredit(double amount) => CreditText = FormatAmount(amount);

    private static string FormatAmount(double amount)
        => Math.Abs(amount) < 0.005 ? "" : amount.ToString("0.00", CultureInfo.CurrentCulture);

    private static double ParseAmount(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var raw = text.Trim();
        return double.TryParse(raw, NumberStyles.Currency, CultureInfo.CurrentCulture, out var amount)
            || double.TryParse(raw, NumberStyles.Currency, CultureInfo.InvariantCulture, out amount)
            ? amount
            : 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// One budget account with its twelve monthly amounts; the grid generates its columns from these
/// properties.
/// </summary>
public sealed class BudgetAccountRow : INotifyPropertyChanged
{
    private readonly decimal[] _months = new decimal[12];

    public string GL { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string Type { get; set; } = "";

    public decimal Jan { get => _months[0]; set => SetMonthValue(1, value); }
    public decimal Feb { get => _months[1]; set => SetMonthValue(2, value); }
    public decimal Mar { get => _months[2]; set => SetMonthValue(3, value); }
    public decimal Apr { get => _months[3]; set => SetMonthValue(4, value); }
    public decimal May { get => _months[4]; set => SetMonthValue(5, value); }
    public decimal Jun { get => _months[5]; set => SetMonthValue(6, value); }
    public decimal Jul { get => _months[6]; set => SetMonthValue(7, value); }
    public decimal Aug { get => _months[7]; set => SetMonthValue(8, value); }
    public decimal Sep { get => _months[8]; set => SetMonthValue(9, value); }
    public decimal Oct { get => _months[9]; set => SetMonthValue(10, value); }
    public decimal Nov { get => _months[10]; set => SetMonthValue(11, value); }
    public decimal Dec { get => _months[11]; set => SetMonthValue(12, value); }

    public decimal Annual => _months.Sum();

    /// <summary>
    /// Month is 1 through 12.
    /// </summary>
    public decimal GetMonth(int month) => _months[month - 1];

    public void SetMonthValue(int month, decimal amount)
    {
        if (_months[month - 1] == amount) return;
        _months[month - 1] = amount;
        OnPropertyChanged(CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month));
        OnPropertyChanged(nameof(Annual));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
