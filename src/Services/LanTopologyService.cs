/*
 * Keeps one JSON record in the settings store describing whether LAN mode is on and which desktop
 * device is the Primary Host, with its advertised address, port and certificate hash. Reads go
 * through Load, which fills missing or out-of-range values, and writes go through Save, which
 * stamps version 1. GetStatus combines that record with the current device identity, the active
 * desktop count and the active company database path into a snapshot, which
 * ValidateCurrentTopology then checks. Assigning a host or disabling LAN mode first demands the
 * licensing permission and a write-allowed license, then saves, adjusts the LAN transport and
 * writes an audit entry.
 */
using System.Text.Json;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Snapshot built by GetStatus; CurrentRole is "Standalone", "Primary Host" or "LAN Client", and
/// IsCurrentDesktopPrimaryHost is true only when LAN mode is on and the stored host device id
/// matches this device.
/// </summary>
public sealed class LanTopologyStatus
{
    public bool LanEnabled { get; init; }
    public bool IsCurrentDesktopPrimaryHost { get; init; }
    public int ActiveDesktopCount { get; init; }
    public string PrimaryHostDeviceId { get; init; } = "";
    public string PrimaryHostName { get; init; } = "";
    public string CurrentRole { get; init; } = "Standalone";
    public string CompanyDatabasePath { get; init; } = "";
    public bool DatabasePathIsNetworkShare { get; init; }
    public string PrimaryHostAddress { get; init; } = "";
    public int PrimaryHostPort { get; init; }
    public string PrimaryHostCertificateSha256 { get; init; } = "";
}

/// <summary>
/// Shape stored as JSON under SettingKey; property names are the stored format, so System.Text.Json
/// leaves a renamed property at its default when reading older stored values.
/// </summary>
internal sealed class LanTopologyDocument
{
    public int Version { get; set; } = 1;
    public bool LanEnabled { get; set; }
    public string PrimaryHostDeviceId { get; set; } = "";
    public string PrimaryHostName { get; set; } = "";
    public DateTime? PrimaryHostAssignedUtc { get; set; }
    public string PrimaryHostAddress { get; set; } = "";
    public int PrimaryHostPort { get; set; }
    public string PrimaryHostCertificateSha256 { get; set; } = "";
}

public static class LanTopologyService
{
    /// <summary>
    /// Settings key for the serialized LanTopologyDocument; Load and Save are this class's only
    /// readers and writers of it.
    /// </summary>
    private const string SettingKey = "Licensing.LanTopology.V1";

    public static LanTopologyStatus GetStatus()
    {
        var doc = Load();
        var deviceId = DesktopActivationService.CurrentDeviceId;
        // Device ids must match exactly under ordinal comparison; with LAN off the stored id is
        // ignored and the role is Standalone.
        var isHost = doc.LanEnabled &&
               string.Equals(doc.PrimaryHostDeviceId, deviceId, StringComparison.Ordinal);
        var role = !doc.LanEnabled ? "Standalone" : isHost ? "Primary Host" : "LAN Client";

        return new LanTopologyStatus
        {
            LanEnabled = doc.LanEnabled,
            PrimaryHostDeviceId = doc.PrimaryHostDeviceId,
            PrimaryHostName = doc.PrimaryHostName,
            IsCurrentDesktopPrimaryHost = isHost,
            CurrentRole = role,
            ActiveDesktopCount = DesktopActivationService.ActiveCount,
            CompanyDatabasePath = CompanyManagerService.ActiveDatabaseFile,
            DatabasePathIsNetworkShare = IsNetworkDatabasePath(CompanyManagerService.ActiveDatabaseFile),
            PrimaryHostAddress = doc.PrimaryHostAddress,
            PrimaryHostPort = doc.PrimaryHostPort,
            PrimaryHostCertificateSha256 = doc.PrimaryHostCertificateSha256
        };
    }

    public static void MakeCurrentDesktopPrimaryHost()
    {
        // Both checks run before the active-desktop check and before any transport work, so a
        // caller without permission or a write-allowed license fails with nothing changed.
        PermissionService.Demand("Security.ManageLicensing", "set the IxvoLor primary LAN host", null);
        LicenseService.EnsureWriteAllowed("changing LAN host settings");

        if (!DesktopActivationService.IsCurrentDesktopActive)
            throw new InvalidOperationException(
                "This computer must be an active IxvoLor desktop before it can become the primary LAN host.");

        // The advertisement is obtained first because its address, port and certificate hash go
        // into the stored record that LAN clients read.
        var transport = LanDesktopTransportService.EnsureHostAdvertisement();

        // The Primary Host is intentionally separate from the active desktop list.
        // Only the device named by this record is allowed to run the host service.
        var doc = new LanTopologyDocument
        {
            LanEnabled = true,
            PrimaryHostDeviceId = DesktopActivationService.CurrentDeviceId,
            PrimaryHostName = DesktopActivationService.CurrentDeviceName,
            PrimaryHostAssignedUtc = DateTime.UtcNow,
            PrimaryHostAddress = transport.Address,
            PrimaryHostPort = transport.Port,
            PrimaryHostCertificateSha256 = transport.CertificateSha256
        };

        // The topology is saved before the transport restart, and the audit entry comes last.
        Save(doc);
        LanDesktopTransportService.RestartForActiveCompany();
        TryAudit("LAN Primary Host Assigned",
                 doc.PrimaryHostName,
                 $"{doc.PrimaryHostName} assigned as primary LAN host for {CompanyManagerService.ActiveCompany.Name}. Desktop clients remain subject to the company desktop activation limit.");
    }

    public static void DisableLanMode()
    {
        PermissionService.Demand("Security.ManageLicensing", "disable IxvoLor LAN mode", null);
        LicenseService.EnsureWriteAllowed("changing LAN host settings");

        // The previous record is read only to name the old host in the audit entry; saving a
        // default document clears every host field and sets LanEnabled to false.
        var previous = Load();
        Save(new LanTopologyDocument());
        LanDesktopTransportService.Shutdown();
        TryAudit("LAN Mode Disabled", previous.PrimaryHostName,
                 $"LAN topology disabled for {CompanyManagerService.ActiveCompany.Name}. Company remains available on this workstation.");
    }

    /// <summary>
    /// Records the current LAN listener address, port and certificate in the topology
    /// when this desktop is the configured Primary Host and the values have changed.
    /// </summary>
    public static void PublishCurrentHostTransport(LanTransportAdvertisement advertisement)
    {
        // Only the configured host writes its own transport values; any other desktop, or LAN off,
        // returns without saving.
        var doc = Load();
        if (!doc.LanEnabled ||
            !string.Equals(doc.PrimaryHostDeviceId, DesktopActivationService.CurrentDeviceId, StringComparison.Ordinal))
            return;

        // Address and certificate hash compare case-insensitively, so a change only in letter
        // case, e.g. "ABCD" to "abcd", is not written; equal values skip the Save entirely.
        if (string.Equals(doc.PrimaryHostAddress, advertisement.Address, StringComparison.OrdinalIgnoreCase) &&
            doc.PrimaryHostPort == advertisement.Port &&
            string.Equals(doc.PrimaryHostCertificateSha256, advertisement.CertificateSha256, StringComparison.OrdinalIgnoreCase))
            return;

        doc.PrimaryHostAddress = advertisement.Address;
        doc.PrimaryHostPort = advertisement.Port;
        doc.PrimaryHostCertificateSha256 = advertisement.CertificateSha256;
        Save(doc);
    }

    public static void ValidateCurrentTopology()
    {
        // The network-share check comes first and applies even in Standalone mode.
        var status = GetStatus();
        if (status.DatabasePathIsNetworkShare)
            throw new InvalidOperationException(
                "IxvoLor blocked direct access to a company database over a Windows network share. Multi-desktop LAN use must route through the IxvoLor Primary Host rather than opening the SQLite database file over SMB. This protects the company books from unsafe network-file locking and WAL behavior.");

        if (!status.LanEnabled) return;

        // The named host must be in the device list and active; a deactivated host fails
        // validation even though the topology record still names it.
        var host = DesktopActivationService.Devices
            .FirstOrDefault(x => x.IsActive && string.Equals(x.DeviceId, status.PrimaryHostDeviceId, StringComparison.Ordinal));
        if (host is null)
            throw new InvalidOperationException(
                "IxvoLor LAN mode is enabled, but the configured Primary Host is not an active desktop. Open Manage Desktops on an active administrator computer and assign a new Primary Host before using LAN clients.");
    }

    public static bool IsNetworkDatabasePath(string path)
    {
        // An empty or whitespace path is treated as local.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            // A full path starting with two backslashes is a UNC path and counts as network
            // without any drive lookup.
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return true;
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root)) return false;
            // A mapped drive letter is detected through DriveInfo, which reports DriveType.Network
            // for it.
            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Network;
        }
        catch
        {
            // Any failure while resolving the path or drive returns false, so the path is treated
            // as local.
            return false;
        }
    }

    private static LanTopologyDocument Load()
    {
        var raw = SettingsService.Get(SettingKey, "");
        // A missing or blank setting yields a default document: LAN off, empty host fields, port
        // 0.
        if (string.IsNullOrWhiteSpace(raw)) return new LanTopologyDocument();
        try
        {
            // A JSON null literal deserializes to null and also falls back to the default
            // document.
            var doc = JsonSerializer.Deserialize<LanTopologyDocument>(raw) ?? new LanTopologyDocument();
            doc.Version = 1;
            // Explicit nulls in the JSON override the property initializers, so they are reset to
            // empty strings before ordinal comparisons and status output use them.
            doc.PrimaryHostDeviceId ??= "";
            doc.PrimaryHostName ??= "";
            doc.PrimaryHostAddress ??= "";
            doc.PrimaryHostCertificateSha256 ??= "";
            // Ports outside 0..65535, e.g. 70000 or -1, become 0.
            if (doc.PrimaryHostPort is < 0 or > 65535)
                doc.PrimaryHostPort = 0;
            return doc;
        }
        catch
        {
            // Malformed JSON raises an error instead of returning a default, so a corrupt record
            // is not read as LAN off.
            throw new InvalidOperationException(
                "The LAN topology settings for this company could not be read. Restore a valid company backup or contact IxvoLor support before changing LAN settings.");
        }
    }

    private static void Save(LanTopologyDocument doc)
    {
        doc.Version = 1;
        SettingsService.Set(SettingKey, JsonSerializer.Serialize(doc));
    }

    private static void TryAudit(string action, string record, string details)
    {
        // All audit exceptions are caught, so a logging failure does not interrupt a topology
        // change that is already saved.
        try { AuditService.Log("LICENSE", action, record, details); } catch { }
    }
}
