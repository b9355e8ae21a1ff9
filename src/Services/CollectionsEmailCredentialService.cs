using System.Security.Cryptography;
using System.Text;

namespace IxvoLor.App.Services;

/// <summary>
/// Secrets of the A/R (Collections) email sender: the SMTP password, the Gmail and Microsoft
/// refresh tokens and the Google desktop client secret. Each is sealed with DPAPI to the current
/// Windows user and kept in its own file under that user's IxvoLor folder, so it is never in a
/// company database or backup and another Windows user cannot open it.
/// </summary>
public static class CollectionsEmailCredentialService
{
    private const string SmtpPasswordKind = "SmtpPassword";
    private const string GoogleRefreshTokenKind = "GoogleRefreshToken";
    private const string GoogleClientSecretKind = "GoogleClientSecret";
    private const string MicrosoftRefreshTokenKind = "MicrosoftRefreshToken";

    private static string CredentialDirectory => Path.Combine(CompanyManagerService.Root, "EmailCredentials");

    /// <summary>Stored SMTP password for the sender, or "" when none is saved.</summary>
    public static string Read(string sender) => ReadSecret(Key(SmtpPasswordKind, sender));
    public static void Save(string sender, string password) => WriteSecret(Key(SmtpPasswordKind, sender), sender, password);
    public static void Remove(string sender) => DeleteSecret(Key(SmtpPasswordKind, sender));

    public static string ReadGoogleRefreshToken(string sender) => ReadSecret(Key(GoogleRefreshTokenKind, sender));
    public static void SaveGoogleRefreshToken(string sender, string refreshToken) => WriteSecret(Key(GoogleRefreshTokenKind, sender), sender, refreshToken);
    public static void RemoveGoogleRefreshToken(string sender) => DeleteSecret(Key(GoogleRefreshTokenKind, sender));

    /// <summary>
    /// The Google client secret is kept per sender and client ID, so a secret saved for one OAuth
    /// client is never sent with another.
    /// </summary>
    public static string ReadGoogleClientSecret(string sender, string clientId) => ReadSecret(Key(GoogleClientSecretKind, sender, clientId));
    public static void SaveGoogleClientSecret(string sender, string clientId, string secret) => WriteSecret(Key(GoogleClientSecretKind, sender, clientId), sender, secret);

    public static string ReadMicrosoftRefreshToken(string sender) => ReadSecret(Key(MicrosoftRefreshTokenKind, sender));
    public static void SaveMicrosoftRefreshToken(string sender, string refreshToken) => WriteSecret(Key(MicrosoftRefreshTokenKind, sender), sender, refreshToken);
    public static void RemoveMicrosoftRefreshToken(string sender) => DeleteSecret(Key(MicrosoftRefreshTokenKind, sender));

    /// <summary>
    /// The sender is compared without case or surrounding spaces, as the providers compare
    /// addresses.
    /// </summary>
    private static string Key(string kind, string sender, string clientId = "") =>
        kind + "|" + (sender ?? "").Trim().ToLowerInvariant() + "|" + (clientId ?? "").Trim();

    /// <summary>
    /// The file name is a hash of the key, so the sender address does not appear on disk in clear.
    /// </summary>
    private static string FileFor(string key) =>
        Path.Combine(CredentialDirectory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".bin");

    private static string Purpose(string key) => "CollectionsEmail|" + key;

    private static string ReadSecret(string key)
    {
        var file = FileFor(key);
        if (!File.Exists(file)) return "";
        byte[] plain;
        try { plain = WindowsDpapiService.UnprotectWithPurpose(File.ReadAllBytes(file), Purpose(key)); }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("The stored email credential cannot be opened by this Windows user. Enter it again under Company Email Settings.");
        }
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Written to a temporary file and moved over the old one, so an interrupted save never leaves
    /// a half-written secret.
    /// </summary>
    private static void WriteSecret(string key, string sender, string value)
    {
        if (string.IsNullOrWhiteSpace(sender)) throw new ArgumentException("Enter the Collections email address before saving its credential.");
        Directory.CreateDirectory(CredentialDirectory);
        var file = FileFor(key);
        var plain = Encoding.UTF8.GetBytes(value ?? "");
        try
        {
            var sealedBytes = WindowsDpapiService.ProtectWithPurpose(plain, Purpose(key));
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, sealedBytes);
            File.Move(temp, file, true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static void DeleteSecret(string key)
    {
        var file = FileFor(key);
        if (File.Exists(file)) File.Delete(file);
    }
}
