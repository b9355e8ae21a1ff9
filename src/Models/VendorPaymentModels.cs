/*
 * Display rows for vendor bills, their lines, payment history and the bill-selection grid of a
 * vendor payment. Raw values are stored as DateTime and double, and read-only string properties
 * format them for binding. Dates use the MM/dd/yyyy pattern and amounts the C2 currency format,
 * both taking separators and symbols from the current culture. Only VendorPaymentBillRow raises
 * change notifications, and only for its two editable fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace IxvoLor.App.Models;
public sealed class VendorBillRow
{
    public string Id { get; set; } = "";
    public string BillNo { get; set; } = "";
    public DateTime DateValue { get; set; } = DateTime.Today;
    public string Date => DateValue.ToString("MM/dd/yyyy");
    public DateTime DueDateValue { get; set; } = DateTime.Today;
    public string DueDate => DueDateValue.ToString("MM/dd/yyyy");
    public string Vendor { get; set; } = "";
    public string Job { get; set; } = "";
    public string Terms { get; set; } = "";
    public string Status { get; set; } = "";
    public string PostedEntryId { get; set; } = "";
    public double Amount { get; set; }
    public double Paid { get; set; }
    /// <summary>
    /// Balance is stored as given, not derived from Amount minus Paid, so it has to be set together
    /// with them.
    /// </summary>
    public double Balance { get; set; }

    public string AmountDisplay => Amount.ToString("C2");
    /// <summary>
    /// Zero, negative or anything up to 0.004 shows as blank rather than as a zero currency amount.
    /// </summary>
    public string PaidDisplay => Paid <= 0.004 ? "" : Paid.ToString("C2");
    public string BalanceDisplay => Balance.ToString("C2");
    /// <summary>
    /// A bill counts as posted once it has a non-blank journal entry id.
    /// </summary>
    public bool IsPosted => !string.IsNullOrWhiteSpace(PostedEntryId);
}
public sealed class VendorBillLineRow
{
    public int LineNo { get; set; }
    public string Description { get; set; } = "";
    public string GL { get; set; } = "";
    public string GLName { get; set; } = "";
    public double Amount { get; set; }
    public string CostLineId { get; set; } = "";
    public string CostCategory { get; set; } = "";
    public string Job { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string AssetNo { get; set; } = "";
    public string AssetDescription { get; set; } = "";
    public string AssetCategory { get; set; } = "";
    public string ExpectedCostId { get; set; } = "";
    public string ExpectedCostDisplay { get; set; } = "";
    public string InventoryMode { get; set; } = "";
    public string InventoryItemCode { get; set; } = "";
    public double InventoryQty { get; set; }
    public double InventoryUnitCost { get; set; }
    /// <summary>
    /// Joins only the non-blank parts with a pipe separator: job J1 and asset A7 described as Truck
    /// give "Job J1 | A7 — Truck", and with nothing set the result is empty.
    /// </summary>
    public string AllocationDisplay
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Job)) parts.Add("Job " + Job);
            if (!string.IsNullOrWhiteSpace(AssetNo))
            {
                var asset = string.IsNullOrWhiteSpace(AssetDescription) ? AssetNo : AssetNo + " — " + AssetDescription;
                parts.Add(asset);
            }
            if (!string.IsNullOrWhiteSpace(ExpectedCostDisplay))
                parts.Add(ExpectedCostDisplay);
            return string.Join(" | ", parts);
        }
    }
    /// <summary>
    /// Matches the mode text exactly and case-sensitively. For Receive, quantity 2.5 of item X at
    /// unit cost 4 shows "Receive 2.5 X @ $4.00" in a US culture, with up to four decimals and no
    /// trailing zeros. Any other mode shows nothing.
    /// </summary>
    public string InventoryDisplay => InventoryMode == "Receive" ? $"Receive {InventoryQty:0.####} {InventoryItemCode} @ {InventoryUnitCost:C2}" : InventoryMode == "Adjustment" ? "Asset adjustment only" : "";
    public string AccountDisplay => string.IsNullOrWhiteSpace(GLName) ? GL : GL + " - " + GLName;
    public string AmountDisplay => Amount.ToString("C2");
}
public sealed class VendorPaymentHistoryRow
{
    public string Id { get; set; } = "";
    public string PaymentNo { get; set; } = "";
    public DateTime DateValue { get; set; } = DateTime.Today;
    public string Date => DateValue.ToString("MM/dd/yyyy");
    public string Vendor { get; set; } = "";
    public string Method { get; set; } = "";
    public string Reference { get; set; } = "";
    public string PaidFromGL { get; set; } = "";
    public string PaidFromName { get; set; } = "";
    public string Status { get; set; } = "Posted";
    public double Amount { get; set; }

    public string AmountDisplay => Amount.ToString("C2");
    public string PaidFromDisplay => string.IsNullOrWhiteSpace(PaidFromName)
        ? PaidFromGL
        : PaidFromGL + " - " + PaidFromName;
}
public sealed class VendorPaymentBillRow : INotifyPropertyChanged
{
    private bool _isSelected;
    private double _amountToApply;

    /// <summary>
    /// These plain properties raise no change event, so edits to them after binding do not refresh
    /// a bound grid.
    /// </summary>
    public string BillId { get; set; } = "";
    public string BillNo { get; set; } = "";
    public DateTime DateValue { get; set; }
    public DateTime DueDateValue { get; set; }
    public string Vendor { get; set; } = "";
    public string Job { get; set; } = "";
    public double OriginalAmount { get; set; }
    public double Paid { get; set; }
    public double Balance { get; set; }

    public string Date => DateValue.ToString("MM/dd/yyyy");
    public string DueDate => DueDateValue.ToString("MM/dd/yyyy");
    public string OriginalDisplay => OriginalAmount.ToString("C2");
    public string PaidDisplay => Paid <= 0.004 ? "" : Paid.ToString("C2");
    public string BalanceDisplay => Balance.ToString("C2");

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning on an equal value keeps bound views from getting a change event when
            // nothing changed.
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public double AmountToApply
    {
        get => _amountToApply;
        set
        {
            // Negative input is stored as 0, so setting -5 stores 0 and raises the event only if
            // the old value was not already 0. Changes smaller than 0.0001 are ignored and raise
            // nothing.
            var normalized = Math.Max(0.0, value);
            if (Math.Abs(_amountToApply - normalized) < 0.0001) return;
            _amountToApply = normalized;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter reports itself without
    /// passing a string.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
