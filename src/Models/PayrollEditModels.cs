namespace IxvoLor.App.Models;

/// <summary>
/// One employee's paycheck line as edited in the payroll grid. Amounts are doubles in dollars;
/// PayrollService.Recalculate fills the pay totals from the hours, rate and withholding.
/// </summary>
public sealed class PayrollEntryEditRow
{
    /// <summary>
    /// New rows are included, so a freshly loaded employee list is paid unless unchecked.
    /// </summary>
    public bool Included { get; set; } = true;
    public string EntryId { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string EmployeeNo { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string PayType { get; set; } = "";
    public double Rate { get; set; }
    public double RegularHours { get; set; }
    public double OvertimeHours { get; set; }
    public double RegularPay { get; set; }
    public double OvertimePay { get; set; }
    public double GrossPay { get; set; }
    public bool RestaurantShiftBased { get; set; }
    public double RestaurantRegularPay { get; set; }
    public double RestaurantOvertimePay { get; set; }
    public double CashTipsReported { get; set; }
    public double EmployerTipsPayable { get; set; }
    public double ServiceChargePay { get; set; }
    public double PaycheckEarnings { get; set; }
    public double FederalWithholding { get; set; }
    public double StateWithholding { get; set; }
    public double SocialSecurity { get; set; }
    public double Medicare { get; set; }
    public double AdditionalMedicare { get; set; }
    public double StateDisability { get; set; }
    public double OtherDeductions { get; set; }
    public double EmployerSocialSecurity { get; set; }
    public double EmployerMedicare { get; set; }
    public double EmployerStateTaxes { get; set; }
    public double EmployerTaxes { get; set; }
    public double NetPay { get; set; }
    public string CheckNumber { get; set; } = "";
    public string TaxCalculationMode { get; set; } = "Manual";

    /// <summary>
    /// Restaurant shift pay, figured as in PayrollEntryHistoryRow: negative parts are clamped to
    /// zero before adding.
    /// </summary>
    public double BaseWages => Math.Max(0, RestaurantRegularPay) + Math.Max(0, RestaurantOvertimePay);
}

/// <summary>
/// Active ledger account offered in the payroll account pickers.
/// </summary>
public sealed record PayrollAccountChoice(string GL, string Name, string Type)
{
    /// <summary>
    /// The pickers have no display path, so the combo shows this text.
    /// </summary>
    public override string ToString() => GL + " - " + Name;
}

/// <summary>
/// Withholding inputs for one employee, as stored in EmployeeTaxProfiles; amounts are in dollars.
/// </summary>
public sealed class EmployeeTaxProfile
{
    public string EmployeeId { get; set; } = "";
    public string FederalFilingStatus { get; set; } = "Single or Married filing separately";
    public bool FederalMultipleJobs { get; set; }
    public double FederalDependentsCredit { get; set; }
    public double FederalOtherIncome { get; set; }
    public double FederalDeductions { get; set; }
    public double FederalExtraWithholding { get; set; }
    public double PriorYtdTaxableWages { get; set; }
    public string WorkState { get; set; } = "";
    public string StateFilingStatus { get; set; } = "";
    public int StateAllowances { get; set; }
    public int StateEstimatedDeductionAllowances { get; set; }
    public double StateExtraWithholding { get; set; }
}

/// <summary>
/// One installed payroll tax table version; EffectiveTo is null while the version is open-ended.
/// </summary>
public sealed record PayrollTaxTableVersionRow(
    int TaxYear,
    string Jurisdiction,
    string Version,
    DateTime EffectiveFrom,
    DateTime? EffectiveTo,
    string SourceName,
    string SourceUrl,
    bool IsActive);
