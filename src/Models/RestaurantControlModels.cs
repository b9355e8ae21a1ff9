using IxvoLor.App.Services;

namespace IxvoLor.App.Models;

/// <summary>
/// Gift-card, tip and service-charge activity for a date range with the liability account
/// balances at its end; amounts are in cents, and balances read positive for a normal credit
/// balance.
/// </summary>
public sealed class RestaurantLiabilityControlSnapshot
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public long GiftCardSoldMinor { get; set; }
    public long GiftCardRedeemedMinor { get; set; }
    public long CardTipsCollectedMinor { get; set; }
    public long ServiceChargesCollectedMinor { get; set; }
    public long EmployerTipsPaidMinor { get; set; }
    public long ServiceChargePayMinor { get; set; }
    public long GiftCardGlBalanceMinor { get; set; }
    public long TipsGlBalanceMinor { get; set; }

    public decimal GiftCardSold => MoneyMath.FromMinor(GiftCardSoldMinor);
    public decimal GiftCardRedeemed => MoneyMath.FromMinor(GiftCardRedeemedMinor);
    public decimal GiftCardNetActivity => MoneyMath.FromMinor(GiftCardSoldMinor - GiftCardRedeemedMinor);
    public decimal GiftCardGlBalance => MoneyMath.FromMinor(GiftCardGlBalanceMinor);
    public decimal CardTipsCollected => MoneyMath.FromMinor(CardTipsCollectedMinor);
    public decimal EmployerTipsPaid => MoneyMath.FromMinor(EmployerTipsPaidMinor);
    public decimal TipNetActivity => MoneyMath.FromMinor(CardTipsCollectedMinor - EmployerTipsPaidMinor);
    public decimal TipsGlBalance => MoneyMath.FromMinor(TipsGlBalanceMinor);
    public decimal ServiceChargesCollected => MoneyMath.FromMinor(ServiceChargesCollectedMinor);
    public decimal ServiceChargePay => MoneyMath.FromMinor(ServiceChargePayMinor);
    /// <summary>
    /// Service charges collected less the part paid to employees.
    /// </summary>
    public decimal ServiceChargeRetained => MoneyMath.FromMinor(ServiceChargesCollectedMinor - ServiceChargePayMinor);
    /// <summary>
    /// A liability account should never carry a debit balance, so a negative balance asks for
    /// review.
    /// </summary>
    public string GiftCardStatus => GiftCardGlBalanceMinor < 0
        ? "REVIEW — gift-card liability has a debit balance"
        : GiftCardGlBalanceMinor == 0 ? "No gift cards outstanding" : "Gift cards outstanding";
    public string TipStatus => TipsGlBalanceMinor < 0
        ? "REVIEW — Tips Payable has a debit balance"
        : TipsGlBalanceMinor == 0 ? "CLEARED — no tips owed" : "OPEN — tips still owed to employees";
}

/// <summary>
/// One labelled line of the liability activity grid; the amount is in cents.
/// </summary>
public sealed class RestaurantLiabilityActivityRow
{
    public string Area { get; set; } = "";
    public string Metric { get; set; } = "";
    public long AmountMinor { get; set; }
    public decimal Amount => MoneyMath.FromMinor(AmountMinor);
    public string AccountingTreatment { get; set; } = "";
}

/// <summary>
/// An employee's restaurant shifts totalled for a pay period; pay and tips are in cents.
/// </summary>
public sealed class RestaurantPayrollSummary
{
    public string EmployeeId { get; set; } = "";
    public int ShiftCount { get; set; }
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
    /// Card tips and net tip-pool movement, as on RestaurantShiftRow; cash tips stay out because
    /// the employee already holds them.
    /// </summary>
    public long EmployerTipsPayableMinor => checked(CardTipsMinor + TipPoolInMinor - TipPoolOutMinor);
    /// <summary>
    /// Hourly rate averaged over the period's shifts. Overtime hours count 1.5 times because
    /// shifts pay overtime at 1.5 times the role rate, so rate × (regular + 1.5 × overtime) gives
    /// back the base pay. Zero when there are no hours.
    /// </summary>
    public double WeightedRate
    {
        get
        {
            double weightedHours = RegularHours + OvertimeHours * 1.5;
            return weightedHours <= 0
                ? 0
                : Convert.ToDouble(MoneyMath.FromMinor(checked(RegularPayMinor + OvertimePayMinor))) / weightedHours;
        }
    }
}
