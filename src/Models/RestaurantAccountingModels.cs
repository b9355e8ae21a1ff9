/*
 * Edit and row models for restaurant catering events, daily sales closes and delivery-platform
 * settlements. The edit classes hold decimal amounts entered by the user and compute totals live.
 * The row classes hold saved amounts as long minor-unit values and convert them back through
 * MoneyMath.FromMinor on each read. The posting-line records carry a debit and credit against a GL
 * code string, each with a text note.
 */
using IxvoLor.App.Services;

namespace IxvoLor.App.Models;

public sealed class RestaurantCateringEventEdit
{
    public string Id { get; set; } = "";
    public string EventName { get; set; } = "";
    public string Customer { get; set; } = "";
    public DateTime EventDate { get; set; } = DateTime.Today;
    public string EventLocation { get; set; } = "";
    public int GuestCount { get; set; }
    public decimal ExpectedSales { get; set; }
    public decimal EstimatedFoodCost { get; set; }
    public decimal EstimatedLaborCost { get; set; }
    public decimal OtherDirectCost { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>
    /// Recomputed on every read, so changing any cost or ExpectedSales changes the profit at once;
    /// e.g. sales 5000 less food 1500, labor 1000 and other 500 gives 2000.
    /// </summary>
    public decimal EstimatedDirectCost => EstimatedFoodCost + EstimatedLaborCost + OtherDirectCost;
    public decimal EstimatedProfit => ExpectedSales - EstimatedDirectCost;
}

public sealed class RestaurantCateringEventRow
{
    public string Id { get; set; } = "";
    public string EventName { get; set; } = "";
    public string Customer { get; set; } = "";
    public DateTime EventDate { get; set; }
    public string EventLocation { get; set; } = "";
    public int GuestCount { get; set; }
    /// <summary>
    /// Status is a free string that starts as Planning; nothing here limits its values.
    /// </summary>
    public string Status { get; set; } = "Planning";
    public string QuoteId { get; set; } = "";
    public string QuoteNumber { get; set; } = "";
    public string FinalInvoiceId { get; set; } = "";
    public string FinalInvoiceNumber { get; set; } = "";
    /// <summary>
    /// Amounts are stored as long values, and the decimal properties below are read-only views over
    /// them, so changes must go through these Minor setters.
    /// </summary>
    public long ExpectedSalesMinor { get; set; }
    public long EstimatedFoodCostMinor { get; set; }
    public long EstimatedLaborCostMinor { get; set; }
    public long OtherDirectCostMinor { get; set; }
    public long DepositReceivedMinor { get; set; }
    public long DepositAppliedMinor { get; set; }
    public long InvoiceAmountMinor { get; set; }
    public long PaidAmountMinor { get; set; }
    public string Notes { get; set; } = "";

    public decimal ExpectedSales => MoneyMath.FromMinor(ExpectedSalesMinor);
    public decimal EstimatedFoodCost => MoneyMath.FromMinor(EstimatedFoodCostMinor);
    public decimal EstimatedLaborCost => MoneyMath.FromMinor(EstimatedLaborCostMinor);
    public decimal OtherDirectCost => MoneyMath.FromMinor(OtherDirectCostMinor);
    public decimal EstimatedDirectCost => EstimatedFoodCost + EstimatedLaborCost + OtherDirectCost;
    public decimal EstimatedProfit => ExpectedSales - EstimatedDirectCost;
    public decimal DepositReceived => MoneyMath.FromMinor(DepositReceivedMinor);
    public decimal DepositApplied => MoneyMath.FromMinor(DepositAppliedMinor);
    public decimal InvoiceAmount => MoneyMath.FromMinor(InvoiceAmountMinor);
    public decimal PaidAmount => MoneyMath.FromMinor(PaidAmountMinor);
    /// <summary>
    /// Not clamped, so a payment above the invoice amount shows a negative balance.
    /// </summary>
    public decimal InvoiceBalance => InvoiceAmount - PaidAmount;
    /// <summary>
    /// Subtracts the estimated direct cost from the invoiced amount, so no separately recorded
    /// actual cost enters this figure.
    /// </summary>
    public decimal ActualProfit => InvoiceAmount - EstimatedDirectCost;
}

public sealed record RestaurantCateringPostingLine(
    string GL,
    long DebitMinor,
    long CreditMinor,
    string Memo)
{
    /// <summary>
    /// Unlike the daily-close posting line, this exposes amounts as double by converting the
    /// decimal result of FromMinor.
    /// </summary>
    public double Debit => Convert.ToDouble(MoneyMath.FromMinor(DebitMinor));
    public double Credit => Convert.ToDouble(MoneyMath.FromMinor(CreditMinor));
}

public sealed class RestaurantDailyCloseEdit
{
    public string Id { get; set; } = "";
    public DateTime BusinessDate { get; set; } = DateTime.Today;
    public decimal FoodSales { get; set; }
    public decimal BeverageSales { get; set; }
    public decimal CateringSales { get; set; }
    public decimal DeliverySales { get; set; }
    public decimal ServiceChargeRevenue { get; set; }
    public decimal PrivateEventSales { get; set; }
    public decimal OtherSales { get; set; }
    public decimal DiscountsComps { get; set; }
    public decimal RefundsVoids { get; set; }
    public decimal SalesTax { get; set; }
    public decimal CardTips { get; set; }
    public decimal GiftCardsSold { get; set; }
    public decimal CashTender { get; set; }
    public decimal CardTender { get; set; }
    public decimal DeliveryAppTender { get; set; }
    public decimal GiftCardsRedeemed { get; set; }
    public decimal BeginningCash { get; set; }
    public decimal ActualCashCount { get; set; }
    public decimal DepositAmount { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// GL fields are account code strings with defaults that each close can override;
    /// CashOverShortGL shares its default with the settlement VarianceGL.
    /// </summary>
    public string CashGL { get; set; } = "1030";
    public string CardClearingGL { get; set; } = "1050";
    public string DeliveryClearingGL { get; set; } = "1040";
    public string DepositCheckingGL { get; set; } = "1010";
    public string GiftCardLiabilityGL { get; set; } = "2510";
    public string TipLiabilityGL { get; set; } = "2520";
    public string SalesTaxLiabilityGL { get; set; } = "2410";
    public string CashOverShortGL { get; set; } = "6180";

    public decimal GrossSales => FoodSales + BeverageSales + CateringSales + DeliverySales +
        ServiceChargeRevenue + PrivateEventSales + OtherSales;
    public decimal NetSales => GrossSales - DiscountsComps - RefundsVoids;
    /// <summary>
    /// What the till should have taken in: e.g. gross 1000 less discounts 50 and refunds 20 gives
    /// net 930, and adding tax 70, tips 40 and gift cards sold 10 gives 1050.
    /// </summary>
    public decimal ExpectedReceipts => NetSales + SalesTax + CardTips + GiftCardsSold;
    public decimal TenderTotal => CashTender + CardTender + DeliveryAppTender + GiftCardsRedeemed;
    /// <summary>
    /// Positive when tenders exceed expected receipts; 1045 tendered against 1050 expected gives
    /// -5.
    /// </summary>
    public decimal TenderDifference => TenderTotal - ExpectedReceipts;
    public decimal ExpectedCash => BeginningCash + CashTender;
    /// <summary>
    /// Only cash tender is added to the opening float: beginning 200 plus cash 300 expects 500, so
    /// a count of 498 gives -2.
    /// </summary>
    public decimal CashOverShort => ActualCashCount - ExpectedCash;
    /// <summary>
    /// The deposit comes out of the counted cash, not the expected cash: 498 counted and 400
    /// deposited leaves 98.
    /// </summary>
    public decimal EndingCash => ActualCashCount - DepositAmount;
}

public sealed class RestaurantDailyCloseRow
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Revision starts at 1 and Status at Draft, and the journal and reversal ids are empty strings
    /// by default.
    /// </summary>
    public int Revision { get; set; } = 1;
    public DateTime BusinessDate { get; set; }
    public string Status { get; set; } = "Draft";
    public string JournalEntryId { get; set; } = "";
    public string ReversalEntryId { get; set; } = "";
    /// <summary>
    /// Only the totals of a close are kept here, not each sales and tender field of the edit model.
    /// </summary>
    public long GrossSalesMinor { get; set; }
    public long NetSalesMinor { get; set; }
    public long SalesTaxMinor { get; set; }
    public long CardTipsMinor { get; set; }
    public long GiftCardsSoldMinor { get; set; }
    public long TenderTotalMinor { get; set; }
    public long CashOverShortMinor { get; set; }
    public long DepositAmountMinor { get; set; }
    public long EndingCashMinor { get; set; }
    public string Notes { get; set; } = "";

    public decimal GrossSales => MoneyMath.FromMinor(GrossSalesMinor);
    public decimal NetSales => MoneyMath.FromMinor(NetSalesMinor);
    public decimal SalesTax => MoneyMath.FromMinor(SalesTaxMinor);
    public decimal CardTips => MoneyMath.FromMinor(CardTipsMinor);
    public decimal GiftCardsSold => MoneyMath.FromMinor(GiftCardsSoldMinor);
    public decimal TenderTotal => MoneyMath.FromMinor(TenderTotalMinor);
    public decimal CashOverShort => MoneyMath.FromMinor(CashOverShortMinor);
    public decimal DepositAmount => MoneyMath.FromMinor(DepositAmountMinor);
    public decimal EndingCash => MoneyMath.FromMinor(EndingCashMinor);
}

public sealed record RestaurantClosePostingLine(
    string GL,
    long DebitMinor,
    long CreditMinor,
    string Label)
{
    public decimal Debit => MoneyMath.FromMinor(DebitMinor);
    public decimal Credit => MoneyMath.FromMinor(CreditMinor);
}

public sealed class RestaurantDeliverySettlementEdit
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Platform defaults to DoorDash and all three dates to today's date when the object is
    /// created.
    /// </summary>
    public string Platform { get; set; } = "DoorDash";
    public DateTime PeriodStart { get; set; } = DateTime.Today;
    public DateTime PeriodEnd { get; set; } = DateTime.Today;
    public DateTime SettlementDate { get; set; } = DateTime.Today;
    public decimal GrossSettlement { get; set; }
    public decimal CommissionFees { get; set; }
    public decimal Promotions { get; set; }
    public decimal RefundsAdjustments { get; set; }
    public decimal OtherFees { get; set; }
    public decimal ActualDeposit { get; set; }
    public string DeliveryClearingGL { get; set; } = "1040";
    public string CheckingGL { get; set; } = "1010";
    public string DeliveryFeesGL { get; set; } = "5050";
    public string PromotionsGL { get; set; } = "4070";
    public string RefundAdjustmentsGL { get; set; } = "4090";
    /// <summary>
    /// Defaults to the same account code as DeliveryFeesGL, so both kinds of fee land in one
    /// account unless changed.
    /// </summary>
    public string OtherFeesGL { get; set; } = "5050";
    public string VarianceGL { get; set; } = "6180";
    public string Notes { get; set; } = "";

    /// <summary>
    /// Example: gross 1000 less commission 150, promotions 30, refunds 20 and other fees 10 expects
    /// 790, and an actual deposit of 785 makes the variance -5.
    /// </summary>
    public decimal ExpectedDeposit => GrossSettlement - CommissionFees - Promotions - RefundsAdjustments - OtherFees;
    public decimal DepositVariance => ActualDeposit - ExpectedDeposit;
    /// <summary>
    /// Equals GrossSettlement minus ExpectedDeposit, since it sums the same four deductions.
    /// </summary>
    public decimal TotalDeductions => CommissionFees + Promotions + RefundsAdjustments + OtherFees;
}
