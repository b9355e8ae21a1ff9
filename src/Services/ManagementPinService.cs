/*
 * Stores and checks a 4–8 digit management PIN as a salted PBKDF2-SHA256 hash, kept in settings as
 * Base64. SetPin demands a permission and checks the format, then saves a fresh random 16-byte
 * salt and the 32-byte hash. Verify rehashes the input with the stored salt and compares in
 * constant time. Backup code can read the same salt and hash and derive matching hashes.
 */
using System.Security.Cryptography;

namespace IxvoLor.App.Services;

public static class ManagementPinService
{
    internal const string HashKey = "ManagementPinHash";
    internal const string SaltKey = "ManagementPinSalt";
    /// <summary>
    /// Counts as configured only when both the salt and the hash entries are non-blank.
    /// </summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(SettingsService.Get(HashKey, ""))
        && !string.IsNullOrWhiteSpace(SettingsService.Get(SaltKey, ""));

    public static void SetPin(string pin)
    {
        PermissionService.Demand("Security.ManagePermissions", "set or change the Management PIN", null);
        ValidateFormat(pin);
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Hash(pin, salt);
        SettingsService.Set(SaltKey, Convert.ToBase64String(salt));
        SettingsService.Set(HashKey, Convert.ToBase64String(hash));
    }

    public static bool Verify(string pin)
    {
        // An unconfigured PIN, or settings that are not valid Base64, yields false instead of
        // throwing.
        if (!IsConfigured) return false;
        try
        {
            var salt = Convert.FromBase64String(SettingsService.Get(SaltKey, ""));
            var expected = Convert.FromBase64String(SettingsService.Get(HashKey, ""));
            var actual = Hash(pin, salt);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch { return false; }
    }

    public static void ValidateFormat(string pin)
    {
        if (pin.Length < 4 || pin.Length > 8 || pin.Any(ch => !char.IsDigit(ch)))
            throw new ArgumentException("Management PIN must be 4–8 digits.");
    }

    internal static bool TryGetBackupKeyMaterial(out byte[] pinSalt, out byte[] pinHash)
    {
        pinSalt = Array.Empty<byte>();
        pinHash = Array.Empty<byte>();
        if (!IsConfigured) return false;
        try
        {
            pinSalt = Convert.FromBase64String(SettingsService.Get(SaltKey, ""));
            pinHash = Convert.FromBase64String(SettingsService.Get(HashKey, ""));
            // Accepts only material shaped like what SetPin writes: a salt of at least 16 bytes
            // and a 32-byte hash.
            return pinSalt.Length >= 16 && pinHash.Length == 32;
        }
        catch
        {
            pinSalt = Array.Empty<byte>();
            pinHash = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Uses the same derivation as Verify, so a PIN entered during backup reproduces the stored
    /// hash.
    /// </summary>
    internal static byte[] DeriveHashForBackup(string pin, byte[] salt) => Hash(pin, salt);

    private static byte[] Hash(string pin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
