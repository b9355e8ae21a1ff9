/*
 * Plain data holders for a job profitability view: a job-level snapshot owns lists of
 * schedule-of-values lines, vendor cost details and invoices. Each class derives its profit,
 * margin and balance figures from the stored double amounts on every read. Nothing here loads or
 * checks the data; the values come from whoever fills the snapshot.
 */
namespace IxvoLor.App.Models;

public sealed class ProfitabilitySovRow
{
    public int LineNo { get; set; }
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public double ScheduledRevenue { get; set; }
    public double RevenueBilled { get; set; }
    public double EstimatedCost { get; set; }
    public double ActualCost { get; set; }

    public double ProfitToDate => RevenueBilled - ActualCost;
    /// <summary>
    /// Billed revenue under half a cent counts as zero and gives a 0 margin instead of dividing by
    /// it; e.g. billed 1000 with actual cost 800 gives profit 200 and a margin of 20.0.
    /// </summary>
    public double MarginPercent => Math.Abs(RevenueBilled) < 0.005 ? 0 : ProfitToDate / RevenueBilled * 100.0;
    public string MarginDisplay => $"{MarginPercent:0.0}%";
    /// <summary>
    /// Not clamped, so billing past the scheduled revenue gives a negative remaining amount.
    /// </summary>
    public double RemainingToBill => ScheduledRevenue - RevenueBilled;
}

public sealed class ProfitabilityVendorRow
{
    public DateTime Date { get; set; }
    public string Vendor { get; set; } = "";
    public string Source { get; set; } = "";
    public string Reference { get; set; } = "";
    public string CostType { get; set; } = "";
    public string SovCategory { get; set; } = "";
    public string Description { get; set; } = "";
    public double Amount { get; set; }
}

public sealed class ProfitabilityInvoiceRow
{
    public string InvoiceNo { get; set; } = "";
    public DateTime Date { get; set; }
    public double Amount { get; set; }
    public double Paid { get; set; }
    /// <summary>
    /// Clamped at zero: an amount of 500 with 600 paid shows a balance of 0, not -100.
    /// </summary>
    public double Balance => Math.Max(0, Amount - Paid);
}

public sealed class ConstructionProfitabilitySnapshot
{
    public string JobNo { get; set; } = "";
    public string Customer { get; set; } = "";
    public double RevisedContract { get; set; }
    public double RevenueBilled { get; set; }
    public double Paid { get; set; }
    public double EstimatedCost { get; set; }
    public double ActualCost { get; set; }
    public List<ProfitabilityCostBucketRow> CostBuckets { get; } = new();
    public List<ProfitabilitySovRow> SovLines { get; } = new();
    public List<ProfitabilityVendorRow> VendorDetails { get; } = new();
    public List<ProfitabilityInvoiceRow> Invoices { get; } = new();

    /// <summary>
    /// Projected figures compare the revised contract with estimated cost, while the job figures
    /// below compare billed revenue with actual cost. Both margins use the same half-cent guard on
    /// the divisor.
    /// </summary>
    public double ProjectedGrossProfit => RevisedContract - EstimatedCost;
    public double ProjectedMargin => Math.Abs(RevisedContract) < 0.005 ? 0 : ProjectedGrossProfit / RevisedContract * 100.0;
    public double JobGrossProfit => RevenueBilled - ActualCost;
    public double JobMargin => Math.Abs(RevenueBilled) < 0.005 ? 0 : JobGrossProfit / RevenueBilled * 100.0;
    /// <summary>
    /// Both this and ArOutstanding clamp at zero, unlike the line-level remaining amount, so
    /// overbilling or overpayment reads as 0.
    /// </summary>
    public double RemainingToBill => Math.Max(0, RevisedContract - RevenueBilled);
    public double ArOutstanding => Math.Max(0, RevenueBilled - Paid);
}
