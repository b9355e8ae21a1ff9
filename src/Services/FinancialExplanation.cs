namespace IxvoLor.App.Services;

public sealed record ExplanationLine(string Label, double Amount, string Detail)
{
    /// <summary>
    /// Formatted with the current culture's currency symbol and two decimals.
    /// </summary>
    public string AmountText => Amount.ToString("C2");
}

/// <summary>Two equally accurate views: the layperson's economic picture and the books.</summary>
public sealed record FinancialExplanation(
    string Title,
    string Headline,
    string Narrative,
    string OwnerViewTitle,
    IReadOnlyList<ExplanationLine> OwnerLines,
    IReadOnlyList<ExplanationLine> AccountingLines,
    string Footer);
