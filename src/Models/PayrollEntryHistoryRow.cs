/*
 * Holds one stored payroll entry for an employee as an immutable record, grouping pay basis and
 * hours, restaurant pay parts and tips, withholdings, employer taxes, net pay and check number,
 * plus a computed base-wage total.
 */
namespace IxvoLor.App.Models;

public sealed record PayrollEntryHistoryRow(
    string EntryId,
    string EmployeeId,
    string EmployeeNo,
    string EmployeeName,
    string PayType,
    double Rate,
    double RegularHours,
    double OvertimeHours,
    double GrossPay,
    bool RestaurantShiftBased,
    double RestaurantRegularPay,
    double RestaurantOvertimePay,
    double CashTipsReported,
    double EmployerTipsPayable,
    double ServiceChargePay,
    double PaycheckEarnings,
    double FederalWithholding,
    double StateWithholding,
    double SocialSecurity,
    double Medicare,
    double AdditionalMedicare,
    double StateDisability,
    double OtherDeductions,
    double EmployerSocialSecurity,
    double EmployerMedicare,
    double EmployerStateTaxes,
    double EmployerTaxes,
    double NetPay,
    string CheckNumber,
    string TaxCalculationMode)
{
    /// <summary>
    /// Adds only the restaurant regular and overtime pay, each floored at zero, so a negative part
    /// counts as nothing (400 and -25 give 400); GrossPay, tips and service charges are left out.
    /// </summary>
    public double BaseWages => Math.Max(0, RestaurantRegularPay) + Math.Max(0, RestaurantOvertimePay);
}
