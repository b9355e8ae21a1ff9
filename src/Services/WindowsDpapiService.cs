using System.Security.Cryptography;
using System.Text;

namespace IxvoLor.App.Services;

/// <summary>
/// Seals secrets to the current Windows user with DPAPI. A purpose string is bound in as the
/// optional entropy, so a value sealed for one purpose cannot be opened for another.
/// </summary>
public static class WindowsDpapiService
{
    public static byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    public static byte[] ProtectWithPurpose(byte[] data, string purpose) =>
        ProtectedData.Protect(data, Entropy(purpose), DataProtectionScope.CurrentUser);

    public static byte[] UnprotectWithPurpose(byte[] data, string purpose) =>
        ProtectedData.Unprotect(data, Entropy(purpose), DataProtectionScope.CurrentUser);

    static byte[] Entropy(string purpose) => Encoding.UTF8.GetBytes("IxvoLor|" + purpose);
}
