/*
 * Declares the records that carry backup verification and restore outcomes, the set of app paths,
 * a header of encryption parameters with settable, defaulted properties, and an exception for the
 * case where a recovery PIN is needed.
 */
using System.Text.Json;

namespace IxvoLor.App.Services;

/// <summary>
/// Optional flags default to a plain, current-format backup, so callers name them only for legacy
/// or encrypted cases.
/// </summary>
public sealed record BackupVerification(
    bool IsValid,
    string Path,
    string AppVersion,
    string SchemaVersion,
    string Company,
    DateTime? CreatedAt,
    string Message,
    bool IsLegacy = false,
    string RestoreWarning = "",
    bool IsEncrypted = false,
    bool RequiresRecoveryPin = false);

public sealed record RestoreResult(
    string RestoredFrom,
    string SafetyBackupPath,
    BackupVerification Verification,
    string Warning = "");

internal sealed record BackupPathSet(
    string DatabaseFile,
    string BackupsDirectory,
    string FilesDirectory,
    string ReportsDirectory,
    string CompanyAssetsDirectory)
{
    /// <summary>
    /// Throws only when GetDirectoryName returns null, as for a root path; a bare file name yields
    /// an empty string instead.
    /// </summary>
    public string DataDirectory => Path.GetDirectoryName(DatabaseFile)
        ?? throw new InvalidOperationException("IxvoLor database path has no parent directory.");
}

internal sealed record RestoreCoreResult(string Warning);

internal sealed class EncryptedBackupHeader
{
    /// <summary>
    /// These defaults describe a new header, and the setters let a deserializer overwrite them with
    /// stored values.
    /// </summary>
    public int FormatVersion { get; set; } = 4;
    public string Encryption { get; set; } = "AES-256-CBC+HMAC-SHA256";
    public int WrapKdfIterations { get; set; } = 600_000;
    /// <summary>
    /// Unlike WrapKdfIterations, this has no default, so it stays zero unless set.
    /// </summary>
    public int RecoveryKdfIterations { get; set; }
    public string PinSalt { get; set; } = "";
    public string CredentialKind { get; set; } = "BackupRecoveryCredentialV2";
    public string CredentialKdf { get; set; } = "PBKDF2-SHA256-600000";
    public string WrapSalt { get; set; } = "";
    public string WrapNonce { get; set; } = "";
    public string WrappedKeyBundle { get; set; } = "";
    public string WrapTag { get; set; } = "";
    public string RecoverySalt { get; set; } = "";
    public string RecoveryNonce { get; set; } = "";
    public string WrappedRecoveryMasterKey { get; set; } = "";
    public string RecoveryTag { get; set; } = "";
    public string PayloadIv { get; set; } = "";
    public long CiphertextLength { get; set; }
    public string CreatedAt { get; set; } = "";
}

internal sealed record BackupEncryptionMaterial(byte[] PinSalt, byte[] PinHash);
internal sealed record BackupRecoveryMasterMaterial(byte[] MasterKey, BackupRecoveryPortableEnvelope PortableEnvelope);

/// <summary>
/// A distinct type lets callers catch the PIN-required case apart from other failures, with inner
/// keeping the original cause.
/// </summary>
internal sealed class BackupRecoveryPinRequiredException : Exception
{
    public BackupRecoveryPinRequiredException(string message, Exception? inner = null) : base(message, inner) { }
}
