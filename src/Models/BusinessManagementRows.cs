/*
 * Defines display rows for asset profitability, fixed-asset depreciation, debts and depreciation
 * previews. Profitability rows keep revenue and cost in whole minor units and derive net, margin
 * and per-mile figures, showing a dash when revenue or miles are absent. Asset rows compute
 * straight-line depreciation from basis, salvage and useful life in months, evaluated against
 * today's date. Debt rows derive the current principal and next due date from the payment count
 * and a preferred day of month.
 */
namespace IxvoLor.App.Models;

public sealed class AssetProfitabilityRow
{
    public string AssetId { get; set; } = "";
    public string AssetNo { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public long RevenueMinor { get; set; }
    public long ApCostMinor { get; set; }
    public int JobCount { get; set; }
    public int BillCount { get; set; }
    public double TotalMiles { get; set; }

    public long NetMinor => RevenueMinor - ApCostMinor;

    /// <summary>
    /// Net over revenue as a percentage to one decimal, halves rounded away from zero; e.g. revenue
    /// 100000 and cost 75050 give net 24950, 24.95% rounded to 25.0. Zero revenue yields 0 instead
    /// of dividing by zero.
    /// </summary>
    public decimal MarginPercent =>
        RevenueMinor != 0
            ? Math.Round((decimal)NetMinor / RevenueMinor * 100m, 1, MidpointRounding.AwayFromZero)
            : 0m;

    public string AssetDisplay => string.IsNullOrWhiteSpace(Description)
        ? AssetNo
        : AssetNo + " — " + Description;

    public string RevenueDisplay => ((decimal)RevenueMinor / 100m).ToString("C2");
    public string CostDisplay => ((decimal)ApCostMinor / 100m).ToString("C2");
    public string NetDisplay => ((decimal)NetMinor / 100m).ToString("C2");
    public string MarginDisplay => RevenueMinor != 0 ? $"{MarginPercent:0.0}%" : "—";

    /// <summary>
    /// Miles at or below 0.004 count as none, so per-mile figures are null and display as a dash;
    /// e.g. revenue 50000 minor over 125 miles gives 500.00 / 125 = 4.00.
    /// </summary>
    public decimal? RevenuePerMile => TotalMiles > 0.004
        ? Math.Round((decimal)RevenueMinor / 100m / (decimal)TotalMiles, 2, MidpointRounding.AwayFromZero)
        : null;
    public decimal? CostPerMile => TotalMiles > 0.004
        ? Math.Round((decimal)ApCostMinor / 100m / (decimal)TotalMiles, 2, MidpointRounding.AwayFromZero)
        : null;
    public decimal? NetPerMile => TotalMiles > 0.004
        ? Math.Round((decimal)NetMinor / 100m / (decimal)TotalMiles, 2, MidpointRounding.AwayFromZero)
        : null;
    public string MilesDisplay => TotalMiles > 0.004 ? TotalMiles.ToString("N1") : "—";
    public string RevenuePerMileDisplay => RevenuePerMile?.ToString("C2") ?? "—";
    public string CostPerMileDisplay => CostPerMile?.ToString("C2") ?? "—";
    public string NetPerMileDisplay => NetPerMile?.ToString("C2") ?? "—";
}

public sealed class AssetProfitabilitySelectionRow
{
    public string AssetId { get; set; } = "";
    public string AssetNo { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public string Display => string.IsNullOrWhiteSpace(Description) ? AssetNo : AssetNo + " — " + Description;
}

public sealed class AssetProfitabilityDetailRow
{
    public DateTime Date { get; set; }
    public string Type { get; set; } = "";
    public string Reference { get; set; } = "";
    public string JobNo { get; set; } = "";
    public string Party { get; set; } = "";
    public string Description { get; set; } = "";
    public long RevenueMinor { get; set; }
    public long CostMinor { get; set; }
    public long NetMinor => RevenueMinor - CostMinor;

    public string DateDisplay => Date.ToString("MM/dd/yyyy");
    /// <summary>
    /// Zero revenue or cost shows blank so a detail line shows only the side it affects, while net
    /// always shows.
    /// </summary>
    public string RevenueDisplay => RevenueMinor != 0 ? ((decimal)RevenueMinor / 100m).ToString("C2") : "";
    public string CostDisplay => CostMinor != 0 ? ((decimal)CostMinor / 100m).ToString("C2") : "";
    public string NetDisplay => ((decimal)NetMinor / 100m).ToString("C2");
}

public sealed class AssetRow
{
    public string Id { get; set; } = "";
    public string AssetNo { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public DateTime InServiceDateValue { get; set; } = DateTime.Today;
    public string InServiceDate => InServiceDateValue.ToString("MM/dd/yyyy");
    public decimal Basis { get; set; }
    public decimal SalvageValue { get; set; }
    public int UsefulLifeMonths { get; set; }
    public string AssetGL { get; set; } = "";
    public string AccumDepGL { get; set; } = "";
    public string DepExpenseGL { get; set; } = "";
    public decimal OpeningAccumulatedDepreciation { get; set; }
    public decimal PostedAccumulatedDepreciation { get; set; }
    public string AcquisitionType { get; set; } = "";
    public string Status { get; set; } = "Active";

    public decimal DepreciableBasis => Math.Max(0m, Basis - SalvageValue);
    /// <summary>
    /// Rounded to cents per month and zero with no useful life; e.g. basis 1000, salvage 0 and 3
    /// months give 333.33.
    /// </summary>
    public decimal MonthlyDepreciation => UsefulLifeMonths > 0
        ? Math.Round(DepreciableBasis / UsefulLifeMonths, 2, MidpointRounding.AwayFromZero)
        : 0m;

    /// <summary>
    /// Counts whole months from the in-service date, less one when its day of month is not yet
    /// reached; e.g. in service 01/15, as of 03/10 gives 2 - 1 = 1. Clamped to the useful life, and
    /// zero on or before the in-service date.
    /// </summary>
    public int ElapsedDepreciationMonths(DateTime asOf)
    {
        if (UsefulLifeMonths <= 0 || asOf.Date <= InServiceDateValue.Date) return 0;
        var months = (asOf.Year - InServiceDateValue.Year) * 12 + (asOf.Month - InServiceDateValue.Month);
        if (asOf.Day < InServiceDateValue.Day) months--;
        return Math.Clamp(months, 0, UsefulLifeMonths);
    }

    public decimal ScheduledAccumulatedDepreciation(DateTime asOf)
    {
        if (DepreciableBasis <= 0m) return 0m;
        var elapsed = ElapsedDepreciationMonths(asOf);
        // At or past full life the whole basis is used, so monthly rounding leaves no remainder;
        // e.g. 1000 over 3 months schedules 333.33, 666.66, then 1000.00.
        var scheduled = elapsed >= UsefulLifeMonths && UsefulLifeMonths > 0
            ? DepreciableBasis
            : Math.Min(DepreciableBasis, MonthlyDepreciation * elapsed);
        // The largest of schedule, opening and posted amounts wins, capped at the depreciable
        // basis, so recorded amounts override a lower schedule.
        return Math.Min(DepreciableBasis, Math.Max(PostedAccumulatedDepreciation, Math.Max(OpeningAccumulatedDepreciation, scheduled)));
    }

    /// <summary>
    /// Evaluated against today's date on every read, so accumulated depreciation, net book value
    /// and status change over time without the row changing.
    /// </summary>
    public decimal AccumulatedDepreciation => ScheduledAccumulatedDepreciation(DateTime.Today);
    public decimal NetBookValue => Math.Max(0m, Basis - AccumulatedDepreciation);
    /// <summary>
    /// An asset with no depreciable basis is never reported fully depreciated; the 0.0005 tolerance
    /// absorbs decimal rounding.
    /// </summary>
    public bool IsFullyDepreciated => DepreciableBasis > 0.0005m && AccumulatedDepreciation >= DepreciableBasis - 0.0005m;
    /// <summary>
    /// Only an "Active" status, in any letter case, is replaced; any other status shows as stored.
    /// </summary>
    public string DisplayStatus => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase) && IsFullyDepreciated
        ? "Fully Depreciated"
        : Status;

    public string BasisDisplay => Basis.ToString("C2");
    public string SalvageDisplay => SalvageValue.ToString("C2");
    public string MonthlyDepDisplay => MonthlyDepreciation.ToString("C2");
    public string AccumDepDisplay => AccumulatedDepreciation.ToString("C2");
    public string NBVDisplay => NetBookValue.ToString("C2");
    public string LifeDisplay => UsefulLifeMonths > 0 ? $"{UsefulLifeMonths} mo" : "—";
}

public sealed class DebtRow
{
    public string Id { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string AssetNo { get; set; } = "";
    public string AssetDescription { get; set; } = "";
    public string Lender { get; set; } = "";
    public string AccountNo { get; set; } = "";
    public decimal OriginalPrincipal { get; set; }
    public decimal InterestRate { get; set; }
    public int TermMonths { get; set; }
    public DateTime FirstPaymentDateValue { get; set; } = DateTime.Today;
    public decimal PaymentAmount { get; set; }
    public decimal BalloonAmount { get; set; }
    public string LiabilityGL { get; set; } = "2200";
    public string PaidFromGL { get; set; } = "1010";
    public decimal PrincipalPaid { get; set; }
    public decimal InterestPaid { get; set; }
    public int PaymentCount { get; set; }
    public string Status { get; set; } = "Active";
    public bool AutoPost { get; set; }
    public int PaymentDay { get; set; } = 1;

    public decimal CurrentPrincipal => Math.Max(0m, OriginalPrincipal - PrincipalPaid);
    /// <summary>
    /// Before any payment the first payment date is due; afterward the first payment's month
    /// advances by the payment count and the day becomes PaymentDay, clamped from 1 to the month's
    /// last day. Example: first payment 01/31, PaymentDay 31, two payments gives 03/31; one payment
    /// gives February's last day.
    /// </summary>
    public DateTime NextDueDateValue => PaymentCount <= 0
        ? FirstPaymentDateValue.Date
        : new DateTime(FirstPaymentDateValue.Year, FirstPaymentDateValue.Month, 1).AddMonths(PaymentCount) is var due
            ? new DateTime(due.Year, due.Month, Math.Min(Math.Max(PaymentDay, 1), DateTime.DaysInMonth(due.Year, due.Month)))
            : FirstPaymentDateValue.Date;
    public string FirstPaymentDate => FirstPaymentDateValue.ToString("MM/dd/yyyy");
    public string NextDueDate => CurrentPrincipal <= 0.0005m ? "Paid" : NextDueDateValue.ToString("MM/dd/yyyy");
    public string OriginalPrincipalDisplay => OriginalPrincipal.ToString("C2");
    public string CurrentPrincipalDisplay => CurrentPrincipal.ToString("C2");
    public string PaymentDisplay => PaymentAmount.ToString("C2");
    public string RateDisplay => $"{InterestRate:0.###}%";
    public string AssetDisplay => string.IsNullOrWhiteSpace(AssetNo) ? "—" : AssetNo + " — " + AssetDescription;
    public string AutoPostDisplay => AutoPost ? $"Yes — day {PaymentDay}" : "No";
    public string DebtDisplay => string.IsNullOrWhiteSpace(AssetNo) ? Lender + " — " + AccountNo : Lender + " — " + AssetNo;
}

public sealed class DepreciationPreviewRow
{
    public DateTime PeriodEndValue { get; set; }
    public string Period => PeriodEndValue.ToString("MM/yyyy");
    public string AssetId { get; set; } = "";
    public string AssetNo { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public string AccumDepGL { get; set; } = "";
    public string DepExpenseGL { get; set; } = "6140";
    public string AmountDisplay => Amount.ToString("C2");
}
