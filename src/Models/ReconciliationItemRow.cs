/*
 * Represents one register entry offered for clearing during reconciliation. Only the cleared flag
 * raises change notification, so a bound check box and anything listening for it update; other
 * fields are set once, and amounts display as dollars with zero left blank.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxvoLor.App.Models;

public sealed class ReconciliationItemRow : INotifyPropertyChanged
{
    private bool _isCleared;

    public string EntryId { get; set; } = "";
    public DateTime DateValue { get; set; } = DateTime.Today;
    public string Date => DateValue.ToString("MM/dd/yyyy");
    public string Ref { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Memo { get; set; } = "";
    public string Job { get; set; } = "";
    public string Source { get; set; } = "";
    public double IncreaseAmount { get; set; }
    public double DecreaseAmount { get; set; }
    public bool IsCleared
    {
        get => _isCleared;
        set
        {
            // Skipping unchanged assignments avoids raising a notification when a binding writes
            // back the same value.
            if (_isCleared == value) return;
            _isCleared = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCleared)));
        }
    }

    public string IncreaseDisplay => IncreaseAmount == 0 ? "" : IncreaseAmount.ToString("$#,##0.00;-$#,##0.00");
    public string DecreaseDisplay => DecreaseAmount == 0 ? "" : DecreaseAmount.ToString("$#,##0.00;-$#,##0.00");

    public event PropertyChangedEventHandler? PropertyChanged;
}
