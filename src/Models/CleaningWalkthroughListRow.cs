namespace IxvoLor.App.Models;

/// <summary>
/// A saved cleaning walkthrough as listed in the walkthrough picker.
/// </summary>
public sealed class CleaningWalkthroughListRow
{
    public string Id { get; set; } = "";
    public string WalkthroughNo { get; set; } = "";
    public DateTime WalkthroughDate { get; set; }
    public string Customer { get; set; } = "";
    public string PropertyAddress { get; set; } = "";
    public string Status { get; set; } = "Draft";
}
