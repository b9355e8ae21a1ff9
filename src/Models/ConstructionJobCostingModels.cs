/*
 * Models for construction job costing and progress billing. Cost lines derive a revised budget,
 * the remaining cost and the billing and completion percentages from their stored amounts. Change
 * orders and their line edits carry cost adjustments per cost line, and the two choice classes
 * feed pickers through ToString. A progress billing line turns a clamped bill-through percent into
 * an invoice amount and raises change notifications for bound views. Every percentage divides only
 * when its base is at least 0.005, so any smaller base counts as zero.
 */
namespace IxvoLor.App.Models;

public sealed class JobCostLineRow
{
    public string Id { get; set; } = "";
    public int LineNo { get; set; }
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public double OriginalBudget { get; set; }
    public double ApprovedChanges { get; set; }
    /// <summary>
    /// Approved changes add onto the original budget, for example 10000 + 1500 = 11500.
    /// </summary>
    public double RevisedBudget => OriginalBudget + ApprovedChanges;
    public double ScheduledValue { get; set; }
    public double ActualCost { get; set; }
    /// <summary>
    /// Not floored, so this goes negative once actual cost exceeds the revised budget.
    /// </summary>
    public double Remaining => RevisedBudget - ActualCost;
    public double BilledAmount { get; set; }
    public double RemainingToBill => ScheduledValue - BilledAmount;
    /// <summary>
    /// Bases under half a cent give 0 instead of dividing by a near-zero value.
    /// </summary>
    public double BillingPercent => Math.Abs(ScheduledValue) >= 0.005 ? BilledAmount / ScheduledValue * 100 : 0;
    public double CostCompletionPercent => Math.Abs(RevisedBudget) >= 0.005 ? ActualCost / RevisedBudget * 100 : 0;
    /// <summary>
    /// Unlike the other percentages this falls back to 100, not 0; for example a revised budget of
    /// 11500 with 2300 actual leaves 9200, or 80%.
    /// </summary>
    public double CostRemainingPercent => Math.Abs(RevisedBudget) >= 0.005 ? Remaining / RevisedBudget * 100 : 100;
    public string CompletionDisplay => $"{CostCompletionPercent:0.0}%";
    public string RemainingPercentDisplay => $"{CostRemainingPercent:0.0}%";
    public string BillingPercentDisplay => $"{BillingPercent:0.0}%";
}

public sealed class ChangeOrderRow
{
    public string Id { get; set; } = "";
    public string ChangeOrderNo { get; set; } = "";
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    public double ContractAdjustment { get; set; }
    public double CostAdjustment { get; set; }
    /// <summary>
    /// New change orders start as "Draft" with no approval date until one is set.
    /// </summary>
    public string Status { get; set; } = "Draft";
    public DateTime? ApprovedDate { get; set; }
}

public sealed class CostLineChoice
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// List controls that render items through ToString show the label, not the id.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class ContactChoice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}

public sealed class ChangeOrderLineEditRow
{
    public int LineNo { get; set; }
    public string CostLineId { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public double CostAdjustment { get; set; }
}

/// <summary>
/// Only BillThroughPercent raises notifications by itself, so a change to ScheduledValue or
/// PreviouslyBilled needs a call to Refresh.
/// </summary>
public sealed class ProgressBillingLineRow : System.ComponentModel.INotifyPropertyChanged
{
    private double _billThroughPercent;

    public int LineNo { get; set; }
    public string CostLineId { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public double ScheduledValue { get; set; }
    public double PreviouslyBilled { get; set; }
    public double PreviouslyBilledPercent => Math.Abs(ScheduledValue) >= 0.005 ? PreviouslyBilled / ScheduledValue * 100 : 0;
    public bool IsUnallocated { get; set; }

    public double BillThroughPercent
    {
        get => _billThroughPercent;
        set
        {
            // Clamps into 0 to 100, so 120 becomes 100 and -5 becomes 0.
            var capped = Math.Max(0, Math.Min(100, value));
            // A change smaller than 0.0001 is ignored, which avoids repeat notifications when a
            // binding writes back the same value.
            if (Math.Abs(_billThroughPercent - capped) < 0.0001)
                return;
            _billThroughPercent = capped;
            OnPropertyChanged();
            // The derived amounts have no setters, so their notifications are raised here after
            // the percent changes.
            Refresh();
        }
    }

    /// <summary>
    /// Example: scheduled 10000 at 45% gives 4500, minus 3000 previously billed, so 1500; rounded
    /// to cents away from zero and floored at 0 so a percent below what was already billed never
    /// gives a negative invoice.
    /// </summary>
    public double CurrentInvoice => Math.Max(0, Math.Round(ScheduledValue * BillThroughPercent / 100 - PreviouslyBilled, 2, MidpointRounding.AwayFromZero));
    public double NewTotalBilled => PreviouslyBilled + CurrentInvoice;
    /// <summary>
    /// Floored at zero when earlier billing already exceeds the scheduled value.
    /// </summary>
    public double RemainingAmount => Math.Max(0, ScheduledValue - NewTotalBilled);
    public double RemainingPercent => Math.Abs(ScheduledValue) >= 0.005 ? RemainingAmount / ScheduledValue * 100 : 0;
    public string PreviousPercentDisplay => $"{PreviouslyBilledPercent:0.0}%";
    public string RemainingPercentDisplay => $"{RemainingPercent:0.0}%";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>
    /// Raises notifications for every derived amount and display string, though not for
    /// PreviouslyBilledPercent itself.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(CurrentInvoice));
        OnPropertyChanged(nameof(NewTotalBilled));
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(RemainingPercent));
        OnPropertyChanged(nameof(RemainingPercentDisplay));
        OnPropertyChanged(nameof(PreviousPercentDisplay));
    }
}

public sealed class ConstructionBillingSnapshot
{
    public string JobNo { get; set; } = "";
    public string Customer { get; set; } = "";
    public double RevisedContract { get; set; }
    public double PostedBilled { get; set; }
    public double Paid { get; set; }
    public double DraftInvoices { get; set; }
    /// <summary>
    /// Floored at zero once posted billing passes the revised contract.
    /// </summary>
    public double RemainingToBill => Math.Max(0, RevisedContract - PostedBilled);
    public double BilledPercent => Math.Abs(RevisedContract) >= 0.005 ? PostedBilled / RevisedContract * 100 : 0;
    public double RemainingPercent => Math.Abs(RevisedContract) >= 0.005 ? RemainingToBill / RevisedContract * 100 : 0;
    /// <summary>
    /// Posted billing less payments, floored at zero; DraftInvoices takes no part in this or in any
    /// other derived value.
    /// </summary>
    public double ArOutstanding => Math.Max(0, PostedBilled - Paid);
}

public sealed class ProfitabilityCostBucketRow
{
    public string CostType { get; set; } = "";
    public double Amount { get; set; }
}
