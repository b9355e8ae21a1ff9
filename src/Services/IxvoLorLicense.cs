/*
 * Defines the data a license carries: a payload class with customer, plan, date, limit and
 * entitlement fields, a package that pairs a payload string with a signature string, and an
 * exception type for a mismatch between industry and license.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxvoLor.App.Services;

public sealed class IxvoLorLicensePayload
{
    public string LicenseId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string InitialPlan { get; set; } = "";
    public DateTime IssuedOn { get; set; }
    public DateTime AccessThrough { get; set; }
    public DateTime? AnnualRenewalThrough { get; set; }
    public int MaintenancePolicyVersion { get; set; }
    public DateTime? OriginalPurchaseOn { get; set; }
    public DateTime? NextMaintenanceDueOn { get; set; }
    /// <summary>
    /// These defaults of one company slot, three named users and three desktop devices apply
    /// whenever a value is never set, for example when a deserialized payload leaves these fields
    /// out.
    /// </summary>
    public int CompanySlots { get; set; } = 1;
    public int NamedUserLimit { get; set; } = 3;
    public int DesktopDeviceLimit { get; set; } = 3;
    public bool Permanent { get; set; }
    public bool CorePermanent { get; set; }
    public string Notes { get; set; } = "";
    public string ActivationCode { get; set; } = "";
    public string LicenseType { get; set; } = "Customer";
    public string PurchaseProvider { get; set; } = "";
    public string PurchaseReference { get; set; } = "";
    public string OwnerKey { get; set; } = "";
    public string Industry { get; set; } = "";
    public List<string> Entitlements { get; set; } = new();
    public string RenewalToken { get; set; } = "";
}

/// <summary>
/// Derives from InvalidOperationException, so handlers that catch that type also catch this one.
/// </summary>
public sealed class IxvoLorIndustryLicenseMismatchException : InvalidOperationException
{
    public IxvoLorIndustryLicenseMismatchException(string message) : base(message) { }
}

public sealed class IxvoLorLicensePackage
{
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
}
