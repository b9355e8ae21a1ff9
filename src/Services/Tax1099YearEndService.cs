/*
 * Holds the data shapes for 1099 year-end reporting: a rule record with a form, a payment
 * threshold, a review flag and a note, and a mutable row for each payee with its tax details,
 * payment totals and status.
 */
namespace IxvoLor.App.Services;

public sealed record Tax1099Rule(string Form, decimal Threshold, bool NeedsAnnualReview, string Note);
public sealed class Tax1099YearEndRow
{
    /// <summary>
    /// Text properties start as empty strings, so unset fields are never null.
    /// </summary>
    public string ContactId { get; set; } = "";
    public string Payee { get; set; } = "";
    public string LegalTaxName { get; set; } = "";
    public string Form { get; set; } = "";
    public string Category { get; set; } = "";
    public string TaxClassification { get; set; } = "";
    public string W9Status { get; set; } = "";
    public string TinStatus { get; set; } = "";
    public decimal TotalPayments { get; set; }
    public decimal ProcessorExcludedPayments { get; set; }
    public decimal ReportablePayments { get; set; }
    public decimal Threshold { get; set; }
    public string Required { get; set; } = "";
    public string Status { get; set; } = "";
}
