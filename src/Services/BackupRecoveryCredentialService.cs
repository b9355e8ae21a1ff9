/*
 * Manages the backup recovery credential and a random 32-byte recovery master key, both kept in
 * the security settings. SetCredential derives two separate things from the credential: a PBKDF2
 * verifier hash at 310,000 iterations, checked by Verify, and a portable envelope in which the
 * master key is AES-GCM encrypted under a second PBKDF2 key at 600,000 iterations with its own
 * salt. The master key is also stored protected through WindowsDpapiService, which is the copy
 * TryGetRecoveryMasterKey reads. After a restored security database,
 * ReprotectMasterKeyForCurrentWindowsUser opens the envelope with the credential and rewrites that
 * protected copy. Derived keys and plaintext master keys are zeroed after use.
 */
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Holds everything needed to unwrap the master key: the PBKDF2 iteration count and salt, a 12-byte
/// AES-GCM nonce, the 32-byte ciphertext and the 16-byte tag.
/// </summary>
internal sealed record BackupRecoveryPortableEnvelope(
    int KdfIterations,
    byte[] Salt,
    byte[] Nonce,
    byte[] WrappedMasterKey,
    byte[] Tag);

public static class BackupRecoveryCredentialService
{
    internal const string HashKey = "BackupRecoveryCredentialHash";
    internal const string SaltKey = "BackupRecoveryCredentialSalt";
    internal const string IterationsKey = "BackupRecoveryCredentialIterations";
    /// <summary>
    /// Iteration count for the verifier hash. DeriveHashForBackup uses this constant both when
    /// storing and when verifying.
    /// </summary>
    internal const int CurrentIterations = 310_000;

    internal const string MasterKeyVersionKey = "BackupRecoveryMasterKeyVersion";
    internal const string ProtectedMasterKeyKey = "BackupRecoveryMasterKeyDpapi";
    internal const string PortableSaltKey = "BackupRecoveryPortableSalt";
    internal const string PortableNonceKey = "BackupRecoveryPortableNonce";
    internal const string PortableWrappedMasterKeyKey = "BackupRecoveryPortableWrappedMasterKey";
    internal const string PortableTagKey = "BackupRecoveryPortableTag";
    internal const string PortableIterationsKey = "BackupRecoveryPortableIterations";
    internal const int CurrentPortableIterations = 600_000;
    /// <summary>
    /// Associated data bound into the GCM tag. Wrapping and unwrapping must use identical bytes, so
    /// changing this text makes every stored envelope fail to decrypt.
    /// </summary>
    private static readonly byte[] PortableAad = Encoding.UTF8.GetBytes(
        "IxvoLor recovery master key portable wrap v1");

    /// <summary>
    /// Configured means only that the verifier salt and hash exist; it says nothing about the
    /// master key.
    /// </summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(UserSecurityService.GetSecuritySetting(HashKey, "")) && !string.IsNullOrWhiteSpace(UserSecurityService.GetSecuritySetting(SaltKey, ""));

    /// <summary>
    /// Key separation requires version 1 plus both the protected and the portable master-key
    /// copies. The nonce, tag, salt and iteration count are checked later by
    /// TryGetPortableEnvelope.
    /// </summary>
    public static bool IsKeySeparated => IsConfigured &&
        string.Equals(UserSecurityService.GetSecuritySetting(MasterKeyVersionKey, ""), "1", StringComparison.Ordinal) &&
        !string.IsNullOrWhiteSpace(UserSecurityService.GetSecuritySetting(ProtectedMasterKeyKey, "")) &&
        !string.IsNullOrWhiteSpace(UserSecurityService.GetSecuritySetting(PortableWrappedMasterKeyKey, ""));

    /// <summary>
    /// True for a setup that has a verifier but no separated master key; a new SetCredential call
    /// writes all the master-key settings.
    /// </summary>
    public static bool NeedsSecurityUpgrade => IsConfigured && !IsKeySeparated;

    public static void SetCredential(string credential)
    {
        PermissionService.Demand("Security.ManagePermissions", "set or change the backup recovery credential");
        // The permission and format checks run before any key material is generated.
        ValidateFormat(credential);

        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = DeriveHashForBackup(credential, salt);
        // A new master key is generated on every call, so setting or changing the credential
        // replaces the key instead of rewrapping the old one.
        byte[] masterKey = RandomNumberGenerator.GetBytes(32);
        byte[] portableSalt = RandomNumberGenerator.GetBytes(16);
        // The wrap key uses its own salt and iteration count, so it differs from the stored
        // verifier hash even though both come from the same credential.
        byte[] wrapKey = DerivePortableWrapKey(credential, portableSalt, CurrentPortableIterations);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] wrapped = new byte[masterKey.Length];
        byte[] tag = new byte[16];
        byte[] protectedKey = [];

        try
        {
            using var gcmWrap = new AesGcm(wrapKey, tag.Length);
            // GCM writes the 32-byte ciphertext into wrapped and the 16-byte tag into tag. A new
            // random nonce is drawn on each call, together with a new salt and therefore a new
            // wrap key.
            gcmWrap.Encrypt(nonce, masterKey, wrapped, tag, PortableAad);
            protectedKey = WindowsDpapiService.Protect(masterKey);

            // All ten settings are passed in one call. If encryption or protection throws first,
            // nothing is stored.
            UserSecurityService.SetSecuritySettings(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [SaltKey] = Convert.ToBase64String(salt),
                [HashKey] = Convert.ToBase64String(hash),
                [IterationsKey] = CurrentIterations.ToString(CultureInfo.InvariantCulture),
                [MasterKeyVersionKey] = "1",
                [ProtectedMasterKeyKey] = Convert.ToBase64String(protectedKey),
                [PortableSaltKey] = Convert.ToBase64String(portableSalt),
                [PortableNonceKey] = Convert.ToBase64String(nonce),
                [PortableWrappedMasterKeyKey] = Convert.ToBase64String(wrapped),
                [PortableTagKey] = Convert.ToBase64String(tag),
                [PortableIterationsKey] = CurrentPortableIterations.ToString(CultureInfo.InvariantCulture)
            });
        }
        finally
        {
            // Zeroing runs on both success and failure. The salt, nonce, wrapped key and tag are
            // the values written to settings and are left untouched.
            CryptographicOperations.ZeroMemory(masterKey);
            CryptographicOperations.ZeroMemory(wrapKey);
            CryptographicOperations.ZeroMemory(hash);
            if (protectedKey.Length > 0)
                CryptographicOperations.ZeroMemory(protectedKey);
        }
    }

    public static bool Verify(string credential)
    {
        // Returns false without deriving anything when no credential was set or the stored values
        // decode to the wrong size.
        if (!TryGetLegacyVerifierMaterial(out byte[] salt, out byte[] hash))
            return false;

        try
        {
            // A null credential is hashed as an empty string, and any derivation error becomes
            // false through the catch below.
            byte[] computed = DeriveHashForBackup(credential ?? "", salt);
            try
            {
                // A fixed-time comparison, so the running time does not depend on how many leading
                // bytes match.
                return CryptographicOperations.FixedTimeEquals(hash, computed);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(computed);
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            // Clears the decoded stored hash on every path, including the returns inside the try.
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    public static void ValidateFormat(string credential)
    {
        // Length is counted in UTF-16 characters and must be 10 through 128 inclusive. For
        // example, a 9-character passphrase fails here, and 0123456789 passes here but fails the
        // digits-only check below.
        if (string.IsNullOrWhiteSpace(credential) || credential.Length < 10 || credential.Length > 128)
            throw new ArgumentException("Backup recovery credential must be 10-128 characters.");
        if (credential.All(char.IsDigit))
            throw new ArgumentException("Backup recovery credential must not be only numbers. Use a passphrase that is separate from the Management PIN.");
    }

    /// <summary>
    /// Returns the verifier salt and hash themselves, the same decoded values that Verify compares
    /// against.
    /// </summary>
    internal static bool TryGetBackupKeyMaterial(out byte[] salt, out byte[] hash) => TryGetLegacyVerifierMaterial(out salt, out hash);

    internal static bool TryGetRecoveryMasterKey(out byte[] masterKey)
    {
        masterKey = [];
        if (!IsKeySeparated)
            return false;
        try
        {
            byte[] protectedKey = Convert.FromBase64String(UserSecurityService.GetSecuritySetting(ProtectedMasterKeyKey, ""));
            masterKey = WindowsDpapiService.Unprotect(protectedKey);
            // Success requires exactly 32 bytes. Errors while decoding or unprotecting return
            // false with masterKey empty.
            return masterKey.Length == 32;
        }
        catch
        {
            if (masterKey.Length > 0) CryptographicOperations.ZeroMemory(masterKey);
            masterKey = [];
            return false;
        }
    }

    internal static bool TryGetPortableEnvelope(out BackupRecoveryPortableEnvelope envelope)
    {
        // On every false return the out value is an empty placeholder, so callers must check the
        // result first.
        envelope = new BackupRecoveryPortableEnvelope(0, [], [], [], []);
        if (!IsKeySeparated)
            return false;
        try
        {
            int iterations = int.TryParse(UserSecurityService.GetSecuritySetting(PortableIterationsKey, ""), out int parsed) ? parsed : 0;
            byte[] salt = Convert.FromBase64String(UserSecurityService.GetSecuritySetting(PortableSaltKey, ""));
            byte[] nonce = Convert.FromBase64String(UserSecurityService.GetSecuritySetting(PortableNonceKey, ""));
            byte[] wrapped = Convert.FromBase64String(UserSecurityService.GetSecuritySetting(PortableWrappedMasterKeyKey, ""));
            byte[] tag = Convert.FromBase64String(UserSecurityService.GetSecuritySetting(PortableTagKey, ""));
            // These bounds reject corrupt or altered settings before PBKDF2 runs: 100,000 to
            // 5,000,000 iterations, a salt of at least 16 bytes, and exact nonce, ciphertext and
            // tag sizes. A missing iteration setting parses to 0 and fails here.
            if (iterations < 100_000 || iterations > 5_000_000 || salt.Length < 16 || nonce.Length != 12 || wrapped.Length != 32 || tag.Length != 16)
                return false;
            envelope = new BackupRecoveryPortableEnvelope(iterations, salt, nonce, wrapped, tag);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static byte[] RecoverMasterKey(string credential, BackupRecoveryPortableEnvelope envelope)
    {
        ValidateFormat(credential);
        // Uses the iteration count stored in the envelope, so an envelope wrapped at any count
        // inside the accepted range can still be opened.
        byte[] wrapKey = DerivePortableWrapKey(credential, envelope.Salt, envelope.KdfIterations);
        try
        {
            byte[] key = new byte[32];
            using var gcm = new AesGcm(wrapKey, envelope.Tag.Length);
            // A wrong credential gives a wrong wrap key, and Decrypt then throws on the tag
            // mismatch instead of returning wrong bytes; that exception reaches the caller.
            gcm.Decrypt(envelope.Nonce, envelope.WrappedMasterKey, envelope.Tag, key, PortableAad);
            // The caller owns the returned key and must zero it.
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    internal static void ReprotectMasterKeyForCurrentWindowsUser(string credential)
    {
        if (!TryGetPortableEnvelope(out var envelope))
            throw new InvalidOperationException("The restored security database does not contain a portable recovery master-key envelope.");
        // A wrong credential throws here, before any setting is changed.
        byte[] masterKey = RecoverMasterKey(credential, envelope);
        byte[] protectedKey = [];
        try
        {
            protectedKey = WindowsDpapiService.Protect(masterKey);
            // Only the protected copy and the version setting are rewritten. The portable
            // envelope, the verifier and the master key value itself stay the same.
            UserSecurityService.SetSecuritySetting(ProtectedMasterKeyKey, Convert.ToBase64String(protectedKey));
            UserSecurityService.SetSecuritySetting(MasterKeyVersionKey, "1");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(masterKey);
            if (protectedKey.Length > 0)
                CryptographicOperations.ZeroMemory(protectedKey);
        }
    }

    /// <summary>
    /// Builds an envelope in memory with the same parameters as SetCredential, without any
    /// permission check or storage.
    /// </summary>
    internal static BackupRecoveryPortableEnvelope CreatePortableEnvelopeForTests(string credential, byte[] masterKey)
    {
        ValidateFormat(credential);
        if (masterKey.Length != 32)
            throw new ArgumentException("Recovery master key must be 32 bytes.", nameof(masterKey));
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] wrapKey = DerivePortableWrapKey(credential, salt, CurrentPortableIterations);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] wrapped = new byte[masterKey.Length];
        byte[] tag = new byte[16];
        try
        {
            using var gcm = new AesGcm(wrapKey, tag.Length);
            gcm.Encrypt(nonce, masterKey, wrapped, tag, PortableAad);
            return new BackupRecoveryPortableEnvelope(CurrentPortableIterations, salt, nonce, wrapped, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    /// <summary>
    /// PBKDF2 with SHA-256 at the fixed verifier count, producing 32 bytes; only the salt and the
    /// iteration count separate it from the wrap key.
    /// </summary>
    internal static byte[] DeriveHashForBackup(string credential, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(credential, salt, CurrentIterations, HashAlgorithmName.SHA256, 32);

    private static byte[] DerivePortableWrapKey(string credential, byte[] salt, int iterations) => Rfc2898DeriveBytes.Pbkdf2(credential, salt, iterations, HashAlgorithmName.SHA256, 32);

    private static bool TryGetLegacyVerifierMaterial(out byte[] salt, out byte[] hash)
    {
        salt = [];
        hash = [];
        if (!IsConfigured)
            return false;
        try
        {
            salt = Convert.FromBase64String(UserSecurityService.GetSecuritySetting(SaltKey, ""));
            hash = Convert.FromBase64String(UserSecurityService.GetSecuritySetting(HashKey, ""));
            // Requires a salt of at least 16 bytes and a hash of exactly 32 bytes, which matches
            // what SetCredential writes.
            return salt.Length >= 16 && hash.Length == 32;
        }
        catch
        {
            if (hash.Length > 0) CryptographicOperations.ZeroMemory(hash);
            salt = [];
            hash = [];
            return false;
        }
    }
}
