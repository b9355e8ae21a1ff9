/*
 * Plain data holders for desktop device activations: one record per device holding its identity,
 * UTC timestamps and active state, and a versioned document that wraps the list.
 */
namespace IxvoLor.App.Services;

public sealed class DesktopActivationRecord
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string WindowsUser { get; set; } = "";
    public DateTime FirstActivatedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? DeactivatedUtc { get; set; }
}

internal sealed class DesktopActivationRegistryDocument
{
    public int Version { get; set; } = 1;
    public List<DesktopActivationRecord> Devices { get; set; } = new();
}
