/*
 * Plain data rows for a restaurant operations module cover delivery-platform settlements and their
 * reconciliation, menu sales mix, inventory counts and food-cost variance, waste entries, physical
 * counts, and employee roles and shifts with tips. Money is stored as long minor-unit fields, and
 * decimal or double views are derived on read, either through MoneyMath.FromMinor or by dividing
 * by 100 directly. The only cross-type call is in RestaurantFoodCostReport, whose usage totals
 * price each row through RestaurantFoodCostService.QuantityCostMinor. No type holds shared state;
 * callers fill the values, and the derived properties recompute on every access.
 */
using IxvoLor.App.Services;

namespace IxvoLor.App.Models;

/// <summary>
/// Each settlement component is stored in minor units, and the decimal properties only convert
/// them. Expected deposit and variance are plain settable fields, not derived from the other
/// components here, so whoever fills the row must keep them consistent. Status starts as "Draft"
/// and JournalEntryId stays empty until set.
/// </summary>
public sealed class RestaurantDeliverySettlementRow
{
    public string Id { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public DateTime SettlementDate { get; set; }
    public long GrossSettlementMinor { get; set; }
    public long CommissionFeesMinor { get; set; }
    public long PromotionsMinor { get; set; }
    public long RefundsAdjustmentsMinor { get; set; }
    public long OtherFeesMinor { get; set; }
    public long ExpectedDepositMinor { get; set; }
    public long ActualDepositMinor { get; set; }
    /// <summary>
    /// This field is stored as given and is not computed from ExpectedDepositMinor and
    /// ActualDepositMinor in this class.
    /// </summary>
    public long DepositVarianceMinor { get; set; }
    public string Status { get; set; } = "Draft";
    public string JournalEntryId { get; set; } = "";
    public string Notes { get; set; } = "";

    public decimal GrossSettlement => MoneyMath.FromMinor(GrossSettlementMinor);
    public decimal CommissionFees => MoneyMath.FromMinor(CommissionFeesMinor);
    public decimal Promotions => MoneyMath.FromMinor(PromotionsMinor);
    public decimal RefundsAdjustments => MoneyMath.FromMinor(RefundsAdjustmentsMinor);
    public decimal OtherFees => MoneyMath.FromMinor(OtherFeesMinor);
    public decimal ExpectedDeposit => MoneyMath.FromMinor(ExpectedDepositMinor);
    public decimal ActualDeposit => MoneyMath.FromMinor(ActualDepositMinor);
    public decimal DepositVariance => MoneyMath.FromMinor(DepositVarianceMinor);
}

public sealed class RestaurantDeliveryReconciliationSnapshot
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public long PostedDeliveryTenderMinor { get; set; }
    public long PostedSettlementGrossMinor { get; set; }
    public long PostedActualDepositsMinor { get; set; }
    public long PostedFeesMinor { get; set; }
    public long ClearingBalanceMinor { get; set; }

    public decimal PostedDeliveryTender => MoneyMath.FromMinor(PostedDeliveryTenderMinor);
    public decimal PostedSettlementGross => MoneyMath.FromMinor(PostedSettlementGrossMinor);
    /// <summary>
    /// The subtraction happens in minor units before conversion; for example, tender 125000 and
    /// settled gross 100000 pass 25000 to FromMinor. The result goes negative when settlements
    /// exceed posted tender.
    /// </summary>
    public decimal UnsettledGross => MoneyMath.FromMinor(PostedDeliveryTenderMinor - PostedSettlementGrossMinor);
    public decimal PostedActualDeposits => MoneyMath.FromMinor(PostedActualDepositsMinor);
    public decimal PostedFees => MoneyMath.FromMinor(PostedFeesMinor);
    public decimal ClearingBalance => MoneyMath.FromMinor(ClearingBalanceMinor);
    /// <summary>
    /// Only an exact zero clearing balance reads as reconciled; any other value, positive or
    /// negative, gives the open text. Code that compares these strings must match them exactly,
    /// including the em dash.
    /// </summary>
    public string Status => ClearingBalanceMinor == 0 ? "RECONCILED" : "OPEN — clearing balance remains";
}

/// <summary>
/// The record pairs a GL account and label with debit and credit in minor units and has value
/// equality. Nothing here requires that only one side is nonzero.
/// </summary>
public sealed record RestaurantDeliveryPostingLine(string GL, long DebitMinor, long CreditMinor, string Label)
{
    public decimal Debit => MoneyMath.FromMinor(DebitMinor);
    public decimal Credit => MoneyMath.FromMinor(CreditMinor);
}

public sealed class RestaurantMenuSalesMixRow
{
    public string MenuItemId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal QuantitySold { get; set; }
    public long SellingPriceMinor { get; set; }
    public decimal SellingPrice => MoneyMath.FromMinor(SellingPriceMinor);
    /// <summary>
    /// The quantity is a decimal, so fractional sales work; 2.5 sold at 12.00 gives 30.00, with no
    /// rounding applied in this property.
    /// </summary>
    public decimal ExtendedSales => QuantitySold * SellingPrice;
}

public sealed class RestaurantInventoryCountPeriodRow
{
    public string CountId { get; set; } = "";
    public DateTime BusinessDate { get; set; }
    public string Status { get; set; } = "Posted";
    public long CountedValueMinor { get; set; }
    public string Notes { get; set; } = "";

    public decimal CountedValue => MoneyMath.FromMinor(CountedValueMinor);
    /// <summary>
    /// The date uses the fixed MM/dd/yyyy pattern, while C2 formats the amount by the current
    /// culture.
    /// </summary>
    public string Display => $"{BusinessDate:MM/dd/yyyy} — {CountedValue:C2}";
}

/// <summary>
/// Quantities are stored in purchase units, and each *Qty property multiplies by
/// CountUnitsPerPurchase to express them in count units. For example, 3 purchase units at 24 per
/// purchase show as 72. The factor defaults to 1, so a row that is never given a factor shows the
/// same numbers in both units.
/// </summary>
public sealed class RestaurantFoodCostVarianceRow
{
    public string IngredientItemId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string CountUnit { get; set; } = "Each";
    public decimal CountUnitsPerPurchase { get; set; } = 1m;
    public decimal BeginningPurchaseQty { get; set; }
    public decimal PurchasesPurchaseQty { get; set; }
    public decimal EndingPurchaseQty { get; set; }
    public decimal ActualUsagePurchaseQty { get; set; }
    public decimal TheoreticalUsagePurchaseQty { get; set; }
    public decimal RecordedWastePurchaseQty { get; set; }
    public decimal VariancePurchaseQty { get; set; }
    public decimal UnexplainedVariancePurchaseQty { get; set; }
    /// <summary>
    /// In the report's usage totals this cost is paired with the purchase-unit quantities, not the
    /// count-unit ones.
    /// </summary>
    public long UnitCostMinor { get; set; }
    public long VarianceCostMinor { get; set; }
    public long UnexplainedVarianceCostMinor { get; set; }

    public decimal BeginningQty => BeginningPurchaseQty * CountUnitsPerPurchase;
    public decimal PurchasesQty => PurchasesPurchaseQty * CountUnitsPerPurchase;
    public decimal EndingQty => EndingPurchaseQty * CountUnitsPerPurchase;
    public decimal ActualUsageQty => ActualUsagePurchaseQty * CountUnitsPerPurchase;
    public decimal TheoreticalUsageQty => TheoreticalUsagePurchaseQty * CountUnitsPerPurchase;
    public decimal RecordedWasteQty => RecordedWastePurchaseQty * CountUnitsPerPurchase;
    public decimal VarianceQty => VariancePurchaseQty * CountUnitsPerPurchase;
    public decimal UnexplainedVarianceQty => UnexplainedVariancePurchaseQty * CountUnitsPerPurchase;
    public decimal UnitCost => MoneyMath.FromMinor(UnitCostMinor);
    public decimal VarianceCost => MoneyMath.FromMinor(VarianceCostMinor);
    public decimal UnexplainedVarianceCost => MoneyMath.FromMinor(UnexplainedVarianceCostMinor);
}

public sealed class RestaurantFoodCostReport
{
    public DateTime BeginningDate { get; set; }
    public DateTime EndingDate { get; set; }
    public string BeginningCountId { get; set; } = "";
    public string EndingCountId { get; set; } = "";
    /// <summary>
    /// Rows defaults to an empty array, so every total below is zero rather than failing on null.
    /// </summary>
    public IReadOnlyList<RestaurantFoodCostVarianceRow> Rows { get; set; } = Array.Empty<RestaurantFoodCostVarianceRow>();

    /// <summary>
    /// The usage and waste totals re-price each row's purchase quantity through QuantityCostMinor
    /// on every access. The two variance totals instead sum the per-row minor costs already stored.
    /// LINQ's long Sum is checked, so an overflowing total throws OverflowException.
    /// </summary>
    public long ActualUsageCostMinor => Rows.Sum(x => RestaurantFoodCostService.QuantityCostMinor(x.ActualUsagePurchaseQty, x.UnitCostMinor));
    public long TheoreticalUsageCostMinor => Rows.Sum(x => RestaurantFoodCostService.QuantityCostMinor(x.TheoreticalUsagePurchaseQty, x.UnitCostMinor));
    public long RecordedWasteCostMinor => Rows.Sum(x => RestaurantFoodCostService.QuantityCostMinor(x.RecordedWastePurchaseQty, x.UnitCostMinor));
    public long VarianceCostMinor => Rows.Sum(x => x.VarianceCostMinor);
    public long UnexplainedVarianceCostMinor => Rows.Sum(x => x.UnexplainedVarianceCostMinor);

    public decimal ActualUsageCost => MoneyMath.FromMinor(ActualUsageCostMinor);
    public decimal TheoreticalUsageCost => MoneyMath.FromMinor(TheoreticalUsageCostMinor);
    public decimal RecordedWasteCost => MoneyMath.FromMinor(RecordedWasteCostMinor);
    public decimal VarianceCost => MoneyMath.FromMinor(VarianceCostMinor);
    public decimal UnexplainedVarianceCost => MoneyMath.FromMinor(UnexplainedVarianceCostMinor);
}

/// <summary>
/// Quantity on hand is a double in purchase units, and SystemCountQty converts it to count units by
/// casting the decimal factor to double. UnitCost divides the minor value by 100 directly instead
/// of calling MoneyMath.
/// </summary>
public sealed class RestaurantIngredientCountChoice
{
    public string IngredientItemId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string PurchaseUnit { get; set; } = "Each";
    public string CountUnit { get; set; } = "Each";
    public decimal CountUnitsPerPurchase { get; set; } = 1m;
    public double QtyOnHandPurchaseUnits { get; set; }
    public long UnitCostMinor { get; set; }
    public decimal UnitCost => UnitCostMinor / 100m;
    public double SystemCountQty => QtyOnHandPurchaseUnits * (double)CountUnitsPerPurchase;
    public string Display => Code + " — " + Name;
}

public sealed class RestaurantWasteEntry
{
    /// <summary>
    /// DateTime.Today is read when the entry is constructed, and Reason starts as "Spoiled" unless
    /// changed.
    /// </summary>
    public DateTime BusinessDate { get; set; } = DateTime.Today;
    public string IngredientItemId { get; set; } = "";
    public decimal QuantityCountUnits { get; set; }
    public string Reason { get; set; } = "Spoiled";
    public string EmployeeName { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class RestaurantWasteHistoryRow
{
    public DateTime BusinessDate { get; set; }
    public string IngredientCode { get; set; } = "";
    public string IngredientName { get; set; } = "";
    public decimal QuantityCountUnits { get; set; }
    public string CountUnit { get; set; } = "Each";
    public string Reason { get; set; } = "";
    public long AmountMinor { get; set; }
    public decimal Amount => AmountMinor / 100m;
    public string EmployeeName { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>
/// One counted quantity per ingredient, entered in count units.
/// </summary>
public sealed class RestaurantPhysicalCountInput
{
    public string IngredientItemId { get; set; } = "";
    public decimal CountedCountUnits { get; set; }
}

/// <summary>
/// The row keeps both unit views of the same count. SystemPurchaseQty is a double while the other
/// quantities are decimals, and each money field is divided by 100 for display.
/// </summary>
public sealed class RestaurantPhysicalCountLineRow
{
    public string IngredientItemId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string PurchaseUnit { get; set; } = "Each";
    public string CountUnit { get; set; } = "Each";
    public decimal CountUnitsPerPurchase { get; set; } = 1m;
    public double SystemPurchaseQty { get; set; }
    public decimal SystemCountQty { get; set; }
    public decimal CountedCountQty { get; set; }
    public decimal CountedPurchaseQty { get; set; }
    public decimal VariancePurchaseQty { get; set; }
    public long UnitCostMinor { get; set; }
    public long SystemValueMinor { get; set; }
    public long CountedValueMinor { get; set; }
    public long VarianceValueMinor { get; set; }

    public decimal UnitCost => UnitCostMinor / 100m;
    public decimal SystemValue => SystemValueMinor / 100m;
    public decimal CountedValue => CountedValueMinor / 100m;
    public decimal VarianceValue => VarianceValueMinor / 100m;
    /// <summary>
    /// The format shows up to four decimals and drops trailing zeros, so -1.50 displays as "-1.5",
    /// using the current culture's decimal separator.
    /// </summary>
    public string VarianceQtyDisplay => VariancePurchaseQty.ToString("0.####");
}

public sealed class RestaurantPhysicalCountRow
{
    public string Id { get; set; } = "";
    public DateTime BusinessDate { get; set; }
    public string Status { get; set; } = "Posted";
    public long SystemValueMinor { get; set; }
    public long CountedValueMinor { get; set; }
    public long VarianceValueMinor { get; set; }
    public string Notes { get; set; } = "";
    public decimal SystemValue => SystemValueMinor / 100m;
    public decimal CountedValue => CountedValueMinor / 100m;
    public decimal VarianceValue => VarianceValueMinor / 100m;
}

public sealed class RestaurantEmployeeRoleRow
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string RoleName { get; set; } = "";
    public long HourlyRateMinor { get; set; }
    public bool IsTipped { get; set; }
    public bool IsPrimary { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>
    /// The getter converts minor units to decimal and then to double. The setter writes back
    /// through MoneyMath.ToMinor, so assigning HourlyRate replaces HourlyRateMinor.
    /// </summary>
    public double HourlyRate { get => Convert.ToDouble(MoneyMath.FromMinor(HourlyRateMinor)); set => HourlyRateMinor = MoneyMath.ToMinor(value); }
    /// <summary>
    /// The rate is formatted with the current culture's currency; under en-US a tipped role shows
    /// as "Server — $5.00/hr — Tipped".
    /// </summary>
    public string Display => $"{RoleName} — {HourlyRate:C2}/hr{(IsTipped ? " — Tipped" : "")}";
}

public sealed record RestaurantRoleChoice(string Id, string RoleName, bool IsTipped)
{
    public string Display => RoleName + (IsTipped ? " — Tipped" : "");
}

public sealed class RestaurantShiftEdit
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    /// <summary>
    /// WorkDate defaults to the day the object is created. All money inputs here are doubles, not
    /// the minor-unit longs used by RestaurantShiftRow.
    /// </summary>
    public DateTime WorkDate { get; set; } = DateTime.Today;
    public string RoleId { get; set; } = "";
    public double RegularHours { get; set; }
    public double OvertimeHours { get; set; }
    public double CashTips { get; set; }
    public double CardTips { get; set; }
    public double TipPoolIn { get; set; }
    public double TipPoolOut { get; set; }
    public double ServiceChargePay { get; set; }
    public string Notes { get; set; } = "";
}

public sealed class RestaurantShiftRow
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string EmployeeNo { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public DateTime WorkDate { get; set; }
    public string RoleId { get; set; } = "";
    public string RoleName { get; set; } = "";
    public long HourlyRateMinor { get; set; }
    public double HourlyRate => Convert.ToDouble(MoneyMath.FromMinor(HourlyRateMinor));
    public double RegularHours { get; set; }
    public double OvertimeHours { get; set; }
    public long RegularPayMinor { get; set; }
    public long OvertimePayMinor { get; set; }
    public long CashTipsMinor { get; set; }
    public long CardTipsMinor { get; set; }
    public long TipPoolInMinor { get; set; }
    public long TipPoolOutMinor { get; set; }
    public long ServiceChargePayMinor { get; set; }
    /// <summary>
    /// The two double hour fields are added as they are, with no rounding.
    /// </summary>
    public double TotalHours => RegularHours + OvertimeHours;
    /// <summary>
    /// The checked addition throws OverflowException on long overflow instead of wrapping to a
    /// wrong wage.
    /// </summary>
    public double BaseWages => Convert.ToDouble(MoneyMath.FromMinor(checked(RegularPayMinor + OvertimePayMinor)));
    public double CashTips => Convert.ToDouble(MoneyMath.FromMinor(CashTipsMinor));
    public double CardTips => Convert.ToDouble(MoneyMath.FromMinor(CardTipsMinor));
    public double TipPoolIn => Convert.ToDouble(MoneyMath.FromMinor(TipPoolInMinor));
    public double TipPoolOut => Convert.ToDouble(MoneyMath.FromMinor(TipPoolOutMinor));
    /// <summary>
    /// Card tips plus pool-in minus pool-out, with cash tips left out; for example, 4000 + 1500 -
    /// 2000 gives 3500 minor. The result can be negative when more goes out of the pool than comes
    /// in.
    /// </summary>
    public long EmployerTipsPayableMinor => checked(CardTipsMinor + TipPoolInMinor - TipPoolOutMinor);
    public double EmployerTipsPayable => Convert.ToDouble(MoneyMath.FromMinor(EmployerTipsPayableMinor));
    public double ServiceChargePay => Convert.ToDouble(MoneyMath.FromMinor(ServiceChargePayMinor));
    /// <summary>
    /// Cash tips are added to the employer-payable amount and service-charge pay is excluded; with
    /// cash 2500 and the 3500 above, 6000 minor is converted.
    /// </summary>
    public double TaxableTipIncome => Convert.ToDouble(MoneyMath.FromMinor(checked(CashTipsMinor + EmployerTipsPayableMinor)));
    public string Notes { get; set; } = "";
}
