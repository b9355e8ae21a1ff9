/*
 * Encrypts employee document attachments with AES-GCM under one master key, records the SHA-256 of
 * each plaintext, and later verifies and opens those files. Store writes a ".pbenc" file laid out
 * as magic header, 12-byte nonce, 16-byte tag and ciphertext; Verify and OpenForViewing decrypt
 * that layout, while paths without the suffix are hashed as ordinary files. The master key is made
 * on first use, wrapped by WindowsDpapiService under a purpose string, kept as a Base64 security
 * setting, and unwrapped again for each encrypt or decrypt. EncryptExistingPlaintextDocuments
 * moves database rows that still point at plaintext files onto encrypted copies.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// StoredPath is the encrypted file; Sha256 is the uppercase hex hash of the plaintext, not of the
/// stored bytes.
/// </summary>
public sealed record EmployeeDocumentStoredFile(string StoredPath,string Sha256);

public static class EmployeeDocumentStorageService
{
    /// <summary>
    /// Settings key that holds the DPAPI-protected master key as Base64.
    /// </summary>
    const string KeySetting="EmployeeDocumentMasterKeyDpapiV1";
    const string KeyPurpose="Employee Document Master Key v1";
    /// <summary>
    /// Every encrypted file starts with these bytes, and Decrypt rejects any file that does not.
    /// </summary>
    static readonly byte[] Magic=System.Text.Encoding.ASCII.GetBytes("PBED1");
    /// <summary>
    /// Bound into every GCM tag as associated data, so changing this text makes all existing files
    /// fail to decrypt.
    /// </summary>
    static readonly byte[] Aad=System.Text.Encoding.UTF8.GetBytes("IxvoLor employee document v1");

    public static EmployeeDocumentStoredFile Store(string employeeId,string sourcePath)
    {
        if(string.IsNullOrWhiteSpace(employeeId)) throw new InvalidOperationException("Save the employee before attaching a document.");
        if(string.IsNullOrWhiteSpace(sourcePath)||!File.Exists(sourcePath)) throw new FileNotFoundException("The selected employee document could not be found.",sourcePath);
        AppPaths.EnsureDirectories();
        string employeeDir=Path.Combine(AppPaths.FilesDirectory,"EmployeeDocuments",Safe(employeeId));
        Directory.CreateDirectory(employeeDir);
        string originalName=Path.GetFileName(sourcePath);
        string ext=Path.GetExtension(originalName);
        string stem=Safe(Path.GetFileNameWithoutExtension(originalName));
        if(string.IsNullOrWhiteSpace(stem))stem="document";
        // Safe drops spaces and punctuation from the stem, so "Q1 report (final).pdf" is stored as
        // "<timestamp>_Q1reportfinal.pdf.pbenc". The timestamp is to the millisecond, and
        // EncryptToFile opens with CreateNew, so a name collision throws instead of overwriting.
        string target=Path.Combine(employeeDir,$"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{stem}{ext}.pbenc");
        byte[] plain=File.ReadAllBytes(sourcePath);
        try
        {
            EncryptToFile(plain,target);
            // The hash is taken from the plaintext after encryption succeeds, and the buffer is
            // zeroed whatever happens.
            string hash=Convert.ToHexString(SHA256.HashData(plain));
            return new EmployeeDocumentStoredFile(target,hash);
        }
        finally{CryptographicOperations.ZeroMemory(plain);}
    }

    /// <summary>
    /// Returns false rather than throwing for any failure, including a wrong key, a damaged header
    /// or a tag mismatch. The hex comparison ignores case, so lowercase stored hashes still match.
    /// </summary>
    public static bool Verify(string path,string expectedSha256)
    {
        if(string.IsNullOrWhiteSpace(path)||string.IsNullOrWhiteSpace(expectedSha256)||!File.Exists(path))return false;
        try
        {
            byte[] plain;
            if(!IsEncryptedPath(path))
            {
                using FileStream fs=File.OpenRead(path);
                return string.Equals(Convert.ToHexString(SHA256.HashData(fs)),expectedSha256,StringComparison.OrdinalIgnoreCase);
            }
            plain=Decrypt(path);
            try{return string.Equals(Convert.ToHexString(SHA256.HashData(plain)),expectedSha256,StringComparison.OrdinalIgnoreCase);}
            finally{CryptographicOperations.ZeroMemory(plain);}
        }
        catch{return false;}
    }

    public static void OpenForViewing(string path,string expectedSha256)
    {
        if(!Verify(path,expectedSha256))
            throw new InvalidOperationException("The retained attachment is missing, cannot be decrypted, or its SHA-256 fingerprint no longer matches the saved evidence record.");
        if(!IsEncryptedPath(path))
        {
            Process.Start(new ProcessStartInfo(path){UseShellExecute=true});
            return;
        }
        // Before a new preview is written, old previews are purged.
        CleanupPreviewFiles();
        string previewDir=Path.Combine(Path.GetTempPath(),"IxvoLor","EmployeeDocumentPreview");
        Directory.CreateDirectory(previewDir);
        // Stripping ".pbenc" leaves the original extension, so the shell picks the matching
        // viewer. The GUID prefix keeps repeated previews of the same file apart.
        string original=Path.GetFileNameWithoutExtension(path);
        string preview=Path.Combine(previewDir,$"{Guid.NewGuid():N}_{original}");
        byte[] plain=Decrypt(path);
        try{File.WriteAllBytes(preview,plain);}
        finally{CryptographicOperations.ZeroMemory(plain);}
        // The decrypted preview stays in the temp folder until a later call purges it after 24
        // hours.
        Process.Start(new ProcessStartInfo(preview){UseShellExecute=true});
    }

    internal static void EncryptExistingPlaintextDocuments(SqliteConnection c)
    {
        if(!OperatingSystem.IsWindows())return;
        using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT Id,EmployeeId,COALESCE(FilePath,''),COALESCE(FileHash,'') FROM EmployeeDocuments WHERE COALESCE(FilePath,'')<>''";
        using var reader=cmd.ExecuteReader();
        // All rows are buffered and the reader is closed before any update runs on the same
        // connection.
        var items=new List<(string Id,string Emp,string Path,string Hash)>();
        while(reader.Read())items.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3)));
        reader.Close();
        foreach(var row in items)
        {
            if(IsEncryptedPath(row.Path)||!File.Exists(row.Path))continue;
            // A row whose stored hash no longer matches its file is left untouched. A row with an
            // empty hash is encrypted and gains a hash.
            if(!string.IsNullOrWhiteSpace(row.Hash)&&!Verify(row.Path,row.Hash))continue;
            // The encrypted copy is written before the transaction opens, so a failed update must
            // delete it again.
            var stored=Store(row.Emp,row.Path);
            using var tx=c.BeginTransaction();
            using var update=c.CreateCommand();
            update.Transaction=tx;
            // Matching on the old FilePath makes the update a no-op if the row changed since it
            // was read. In that case the new copy is removed and the row is skipped.
            update.CommandText="UPDATE EmployeeDocuments SET FilePath=$p,FileHash=$h,UpdatedAt=$now WHERE Id=$id AND FilePath=$old";
            update.Parameters.AddWithValue("$p",stored.StoredPath);
            update.Parameters.AddWithValue("$h",stored.Sha256);
            update.Parameters.AddWithValue("$now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            update.Parameters.AddWithValue("$id",row.Id);
            update.Parameters.AddWithValue("$old",row.Path);
            if(update.ExecuteNonQuery()!=1)
            {
                tx.Rollback();
                try{File.Delete(stored.StoredPath);}catch{}
                continue;
            }
            tx.Commit();
            // The plaintext is deleted only after commit. A failed delete is ignored and leaves
            // the plaintext on disk.
            try{File.Delete(row.Path);}catch{}
        }
    }

    static void EncryptToFile(byte[] plain,string target)
    {
        byte[] key=GetOrCreateMasterKey();
        // A fresh random 96-bit nonce is drawn for every file written under the one master key.
        byte[] nonce=RandomNumberGenerator.GetBytes(12);
        byte[] cipher=new byte[plain.Length];
        byte[] tag=new byte[16];
        try
        {
            using var aes=new AesGcm(key,tag.Length);
            aes.Encrypt(nonce,plain,cipher,tag,Aad);
            using var fso=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None);
            fso.Write(Magic);
            fso.Write(nonce);
            fso.Write(tag);
            fso.Write(cipher);
            // Flush(true) asks the OS to write the file through to disk before returning.
            fso.Flush(true);
        }
        finally{CryptographicOperations.ZeroMemory(key);CryptographicOperations.ZeroMemory(cipher);}
    }

    static byte[] Decrypt(string path)
    {
        byte[] data=File.ReadAllBytes(path);
        // 5 magic + 12 nonce + 16 tag = 33 bytes is the minimum, which is exactly what an empty
        // document produces.
        if(data.Length<Magic.Length+12+16||!data.AsSpan(0,Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("The employee document encryption header is invalid.");
        byte[] nonce=data.AsSpan(Magic.Length,12).ToArray();
        byte[] tag=data.AsSpan(Magic.Length+12,16).ToArray();
        // Ciphertext starts at offset Magic.Length+28, that is byte 33.
        byte[] cipher=data.AsSpan(Magic.Length+28).ToArray();
        byte[] plain=new byte[cipher.Length];
        byte[] key=GetOrCreateMasterKey();
        try
        {
            using var aes=new AesGcm(key,tag.Length);
            aes.Decrypt(nonce,cipher,tag,plain,Aad);
            return plain;
        }
        catch{CryptographicOperations.ZeroMemory(plain);throw;}
        finally{CryptographicOperations.ZeroMemory(key);CryptographicOperations.ZeroMemory(cipher);}
    }

    /// <summary>
    /// The first call generates a 32-byte AES-256 key, protects it and saves it. Later calls
    /// unprotect the saved value. A copy is returned because the local array is zeroed in finally,
    /// and callers zero the copy themselves.
    /// </summary>
    static byte[] GetOrCreateMasterKey()
    {
        string stored=UserSecurityService.GetSecuritySetting(KeySetting,"");
        if(!string.IsNullOrWhiteSpace(stored))return WindowsDpapiService.UnprotectWithPurpose(Convert.FromBase64String(stored),KeyPurpose);
        byte[] key=RandomNumberGenerator.GetBytes(32);
        byte[] prot=WindowsDpapiService.ProtectWithPurpose(key,KeyPurpose);
        try{UserSecurityService.SetSecuritySetting(KeySetting,Convert.ToBase64String(prot));return key.ToArray();}
        finally{CryptographicOperations.ZeroMemory(key);CryptographicOperations.ZeroMemory(prot);}
    }

    /// <summary>
    /// Encryption is recognised only by the suffix, case-insensitively; file contents are not
    /// inspected.
    /// </summary>
    static bool IsEncryptedPath(string path)=>path.EndsWith(".pbenc",StringComparison.OrdinalIgnoreCase);

    static void CleanupPreviewFiles()
    {
        try
        {
            string dir=Path.Combine(Path.GetTempPath(),"IxvoLor","EmployeeDocumentPreview");
            if(!Directory.Exists(dir))return;
            foreach(string file in Directory.EnumerateFiles(dir))
            {
                // Only files last written more than 24 hours ago are deleted. All errors are
                // swallowed, so cleanup never blocks a preview.
                try{if(File.GetLastWriteTimeUtc(file)<DateTime.UtcNow.AddHours(-24))File.Delete(file);}catch{}
            }
        }
        catch{}
    }

    static string Safe(string value)
    {
        var invalid=Path.GetInvalidFileNameChars();
        // Keeps only letters, digits, '-', '.' and '_' that are also valid file-name characters,
        // and treats null as empty. For example, "a b/c" becomes "abc".
        return new string((value??"").Where(ch=>!invalid.Contains(ch)&&(char.IsLetterOrDigit(ch)||ch=='-'||ch=='.'||ch=='_')).ToArray());
    }
}
