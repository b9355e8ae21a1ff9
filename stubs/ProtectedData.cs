// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), compiled into the Linux
// test build only; the app uses the real package. Data is sealed with AES-GCM under a random key
// kept in the user's profile folder, and the optional entropy is bound in as associated data, so a
// wrong entropy or a changed byte fails to open.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly object Sync = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], cipher = new byte[userData.Length];
        using var gcm = new AesGcm(Key(), tag.Length);
        gcm.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - 28];
        using var gcm = new AesGcm(Key(), 16);
        gcm.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }

    static byte[] Key()
    {
        lock (Sync)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixvolor-dpapi");
            var file = Path.Combine(dir, "user.key");
            if (File.Exists(file)) return File.ReadAllBytes(file);
            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(file, key);
            return key;
        }
    }
}
