namespace IxvoLor.App.Data.Models;

/// <summary>
/// The company registry file: every company database this desktop knows and the one in use.
/// </summary>
public sealed class CompanyRegistryDocument
{
    public string ActiveCompanyId { get; set; } = "";
    public List<CompanyRegistryItem> Companies { get; set; } = new();
}

/// <summary>One company in the registry and where its database lives.</summary>
public sealed class CompanyRegistryItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string BusinessType { get; set; } = "";
    public string DatabasePath { get; set; } = "";
    public bool UsesLegacyPaths { get; set; }
    public DateTime CreatedAt { get; set; }

    public override string ToString() => Name;
}
