/*
 * Checks RSA signatures (SHA-256 with PKCS#1 v1.5 padding) against a PEM public key, and lets
 * signing go ahead only for Customer licenses that have no owner key.
 */
using System;

namespace IxvoLor.Licensing
{
    public static class LicenseSignaturePolicy
    {
        public static bool Verify(string publicKeyPem, byte[] payload, byte[] signature)
        {
            // A blank key returns false instead of throwing; a key that is not blank but is
            // malformed makes ImportFromPem throw.
            if (string.IsNullOrWhiteSpace(publicKeyPem)) return false;
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            return rsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
        public static void RequireCustomerOnly(string licenseType, string ownerKey)
        {
            // The type is trimmed and compared without regard to case, so a null type fails the
            // check.
            if (!string.Equals(licenseType?.Trim(), "Customer", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(ownerKey))
                throw new InvalidOperationException("The customer signing authority cannot create an Owner license.");
        }
    }
}
