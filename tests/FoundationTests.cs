/*
 * Seals a value with a purpose string and checks that it opens only under that same purpose. The
 * sealed bytes must differ from the input, and both another purpose and the purpose-less Unprotect
 * must throw a CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

public class FoundationTests
{
    [Fact]
    public void ProtectedValueRoundTripsAndRefusesAnotherPurpose()
    {
        var secret = Encoding.UTF8.GetBytes("employee document key");
        var sealedBytes = WindowsDpapiService.ProtectWithPurpose(secret, "Employee Document Master Key v1");

        // If the bytes were equal, the secret would have been stored unsealed.
        Assert.NotEqual(secret, sealedBytes);
        Assert.Equal(secret, WindowsDpapiService.UnprotectWithPurpose(sealedBytes, "Employee Document Master Key v1"));
        Assert.ThrowsAny<CryptographicException>(() => WindowsDpapiService.UnprotectWithPurpose(sealedBytes, "Evaluation State HMAC Key v1"));
        Assert.ThrowsAny<CryptographicException>(() => WindowsDpapiService.Unprotect(sealedBytes));
    }
}
