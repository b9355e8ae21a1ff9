/*
 * Holds one payroll tax computation's employee and employer amounts as doubles, with federal and
 * state version strings and detail text.
 */
namespace IxvoLor.App.Services;

/// <summary>
/// Record equality compares all twelve components, so two results with equal amounts but different
/// Detail text are not equal.
/// </summary>
public sealed record PayrollTaxCalculationResult(
    double FederalIncomeTax,
    double StateIncomeTax,
    double SocialSecurity,
    double Medicare,
    double AdditionalMedicare,
    double StateDisability,
    double EmployerSocialSecurity,
    double EmployerMedicare,
    double EmployerStateTaxes,
    string FederalVersion,
    string StateVersion,
    string Detail);
