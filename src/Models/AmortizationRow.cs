/*
 * Holds one scheduled payment, split into principal and interest between a beginning and ending
 * balance, and exposes computed strings that format the date and each amount for display.
 */
namespace IxvoLor.App.Models;

public sealed class AmortizationRow
{
    public int PaymentNo { get; set; }
    public DateTime DateValue { get; set; }
    public string Date => DateValue.ToString("MM/dd/yyyy");
    public decimal BeginningBalance { get; set; }
    public decimal Payment { get; set; }
    public decimal Principal { get; set; }
    public decimal Interest { get; set; }
    public decimal EndingBalance { get; set; }
    /// <summary>
    /// Starts as "Projected" unless the code building the row assigns another label.
    /// </summary>
    public string Type { get; set; } = "Projected";
    public string BeginningDisplay => BeginningBalance.ToString("C2");
    public string PaymentDisplay => Payment.ToString("C2");
    public string PrincipalDisplay => Principal.ToString("C2");
    public string InterestDisplay => Interest.ToString("C2");
    public string EndingDisplay => EndingBalance.ToString("C2");
}
