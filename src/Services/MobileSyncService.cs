/*
 * Data types for mobile device pairing and credentials: device records kept in the settings
 * document, pairing session details and requests, and a status view of a credential.
 * MobileSyncSettingsDocument holds listener settings and the device list, and each device keeps a
 * credential hash rather than the credential. Two write-only properties map the old JSON field
 * names onto the current ones when a device record is read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxvoLor.App.Services;

/// <summary>Lifecycle state of a Mobile credential.</summary>
public enum MobileCredentialState
{
    Missing,
    Active,
    Revoked,
    CatalogUnavailable
}

/// <summary>
/// Stores a hash of the device credential together with the algorithm name, never the credential
/// itself.
/// </summary>
public sealed class MobileDeviceRecord
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AssignedUserId { get; set; } = "";
    public string AssignedUserName { get; set; } = "";
    public DateTime PairedAtUtc { get; set; }
    public DateTime? LastSeenAtUtc { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string CredentialHash { get; set; } = "";
    public string CredentialAlgorithm { get; set; } = "SHA-256";
    public string MobileAppVersion { get; set; } = "";
    public string Platform { get; set; } = "";

    /// <summary>
    /// Write-only, so the serializer reads the old "UserId" field but never writes it. It fills
    /// AssignedUserId only when that is still blank.
    /// </summary>
    [JsonPropertyName("UserId")]
    public string LegacyUserId { set { if (string.IsNullOrWhiteSpace(AssignedUserId)) AssignedUserId = value ?? ""; } }
    /// <summary>
    /// An old "Revoked": true marks the device revoked, but false never clears an existing
    /// revocation.
    /// </summary>
    [JsonPropertyName("Revoked")]
    public bool LegacyRevoked { set { if (value) IsRevoked = true; } }
}

/// <summary>
/// Pairing details for the desktop to show or encode. Transport defaults to "tls".
/// </summary>
public sealed class MobilePairingSessionInfo
{
    public string SessionId { get; init; } = "";
    public string PairingCode { get; init; } = "";
    public string QrPayload { get; init; } = "";
    public string PairingToken { get; init; } = "";
    public int Port { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
    public bool IsUsed { get; init; }

    public string LanAddress { get; init; } = "";
    public string Transport { get; init; } = "tls";
    public string CertificateSha256 { get; init; } = "";
}

/// <summary>
/// Status starts as "Pending". The credential fields are internal, and System.Text.Json serializes
/// only public properties by default.
/// </summary>
public sealed class MobilePairingRequest
{
    public string RequestId { get; init; } = "";
    public string SessionId { get; init; } = "";
    public string RequestedDeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string RequestedUserId { get; init; } = "";
    public string RequestedUserName { get; init; } = "";
    public DateTime RequestedAtUtc { get; init; }
    public string MobileAppVersion { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Status { get; set; } = "Pending";
    internal string ApprovedDeviceId { get; set; } = "";
    internal string? IssuedCredential { get; set; }
    internal bool CredentialDelivered { get; set; }
}

/// <summary>
/// Deliberately excludes credentials and credential hashes.
/// </summary>
public sealed class MobileCredentialStatus
{
    public string DeviceId { get; init; } = "";
    public string AssignedUserId { get; init; } = "";
    public string AssignedUserName { get; init; } = "";
    public MobileCredentialState State { get; init; }
}

internal sealed class MobileSyncSettingsDocument
{
    public bool Enabled { get; set; }
    public string DesktopInstanceId { get; set; } = "";
    /// <summary>
    /// Default listener port when the settings do not give one.
    /// </summary>
    public int Port { get; set; } = 51248;
    /// <summary>
    /// IP address the listener binds to. Blank means every network interface, so phones on the
    /// LAN can reach it; an address such as 127.0.0.1 limits it to that interface.
    /// </summary>
    public string ListenAddress { get; set; } = "";
    public string TransportCertificateThumbprint { get; set; } = "";
    public List<MobileDeviceRecord> Devices { get; set; } = new();
}

/// <summary>
/// Server-side record of a pairing session. Only Used can change after the session is created.
/// </summary>
internal sealed class MobilePairingSessionState
{
    public string SessionId { get; init; } = "";
    public string PairingCode { get; init; } = "";
    public string PairingToken { get; init; } = "";
    public DateTime ExpiresAtUtc { get; init; }
    public bool Used { get; set; }
}
