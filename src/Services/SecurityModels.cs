/*
 * Defines the data carried through security backup and restore. This covers a verification
 * outcome, a restore result that pairs it with the safety backup path, a plain manifest, and the
 * header and key material used for encrypted packages.
 */
namespace IxvoLor.App.Services;

public sealed record SecurityBackupVerification(
    bool IsValid,
    string Path,
    string AppVersion,
    DateTime? CreatedAt,
    int UserCount,
    string Message,
    bool IsEncrypted = false,
    bool RequiresRecoveryCredential = false);

public sealed record SecurityRestoreResult(
    string RestoredFrom,
    string SafetyBackupPath,
    SecurityBackupVerification Verification);

public sealed class SecurityBackupManifest
{
    public string Product { get; set; } = "IxvoLor Security";
    public string AppVersion { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string Computer { get; set; } = "";
    public string WindowsUser { get; set; } = "";
}

/// <summary>
/// Keeps the master key and its portable envelope together so they travel as one value.
/// </summary>
internal sealed record SecurityRecoveryMaterial(byte[] MasterKey, BackupRecoveryPortableEnvelope PortableEnvelope);

internal sealed class SecurityEncryptedHeader
{
    /// <summary>
    /// A new header starts with format 2 and these algorithm labels. RecoveryKdfIterations stays 0
    /// and CiphertextLength stays 0 unless they are set.
    /// </summary>
    public int FormatVersion { get; set; } = 2;
    public string Encryption { get; set; } = "AES-256-GCM";
    public string CredentialKind { get; set; } = "BackupRecoveryCredentialV2";
    public string CredentialKdf { get; set; } = "PBKDF2-SHA256-600000";
    public string CredentialSalt { get; set; } = "";
    public string KeyWrapNonce { get; set; } = "";
    public string WrappedPackageKey { get; set; } = "";
    public string KeyWrapTag { get; set; } = "";
    public int RecoveryKdfIterations { get; set; }
    public string RecoverySalt { get; set; } = "";
    public string RecoveryNonce { get; set; } = "";
    public string WrappedRecoveryMasterKey { get; set; } = "";
    public string RecoveryTag { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Tag { get; set; } = "";
    public long CiphertextLength { get; set; }
    public string CreatedAt { get; set; } = "";
}

/// <summary>
/// Pairs a salt with the key derived for it.
/// </summary>
internal sealed record SecurityEncryptionMaterial(byte[] Salt, byte[] Key);
