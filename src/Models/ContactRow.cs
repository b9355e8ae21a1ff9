namespace IxvoLor.App.Models;

/// <summary>
/// Customer/vendor directory grid row, read from the Contacts table with its terms, early-payment
/// discount, quick-pay, 1099 and active settings.
/// </summary>
public sealed class ContactRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Terms { get; set; } = "";
    public double DiscountPercent { get; set; }
    public int DiscountDays { get; set; }
    public bool QuickPayEnabled { get; set; }
    public double QuickPayPercent { get; set; }
    public double QuickPayFlat { get; set; }
    public bool TaxReportable { get; set; }
    public string TaxFormSuggestion { get; set; } = "";
    public bool W9OnFile { get; set; }
    public bool Active { get; set; } = true;
}
