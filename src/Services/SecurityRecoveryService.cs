/*
 * Creates, checks and restores encrypted backups of the security SQLite database. A backup copies
 * the live database with SQLite's backup API and zips it with a JSON manifest. The zip is
 * encrypted under a random per-package AES-256-GCM key, that key is wrapped under the 32-byte
 * recovery master key, and the .pbsecurity file is written as magic, header length, JSON header
 * and ciphertext, then decrypted again to verify it. Verification and restore share
 * DecryptPackage, which picks a key, and VerifyDatabaseFile, which integrity-checks an extracted
 * copy. RestoreBackup writes a pre-restore safety backup before touching the live database and
 * rolls back to it if replacement fails.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Services;

namespace IxvoLor.App.Services;

public static class SecurityRecoveryService
{
    /// <summary>
    /// Seven bytes including the trailing NUL. They open every encrypted file, so IsEncrypted can
    /// tell encrypted packages from plain zips, and they are the associated data of the payload
    /// encryption.
    /// </summary>
    private static readonly byte[] EncryptedMagic = System.Text.Encoding.ASCII.GetBytes("PBSEC1\0");
    /// <summary>
    /// Associated data for wrapping the package key under the master key, so a wrapped key only
    /// opens with this exact label.
    /// </summary>
    private static readonly byte[] KeyWrapAadV2 = System.Text.Encoding.UTF8.GetBytes("IxvoLor security backup package-key wrap v2");
    /// <summary>
    /// Caps the JSON header on both sides: EncryptPackage refuses to write a larger one and
    /// ReadHeader refuses to read one, so every file written here stays readable.
    /// </summary>
    private const int MaxHeaderLength = 65536;

    /// <summary>
    /// When set and returning true for a package path, RestoreCore throws before changing anything.
    /// RestoreBackup calls RestoreCore for the chosen backup and then for the safety backup during
    /// rollback, so a predicate that is true for both paths reaches the double-failure branch.
    /// </summary>
    internal static Func<string, bool>? TestForceRestoreFailure { get; set; }

    /// <summary>
    /// A "Backups" folder beside the security database file. If GetDirectoryName yields null, the
    /// base is UserSecurityService.SecurityDirectory instead.
    /// </summary>
    public static string BackupsDirectory => Path.Combine(Path.GetDirectoryName(UserSecurityService.SecurityDatabaseFile) ?? UserSecurityService.SecurityDirectory, "Backups");

    /// <summary>
    /// Checks permission and that a current-design recovery credential is set up, then loads the
    /// master key and portable envelope stored locally. The master key is zeroed in finally, after
    /// the backup and its verification have finished.
    /// </summary>
    public static string CreateBackup(string reason = "Manual")
    {
        PermissionService.Demand("Security.ManagePermissions", "back up IxvoLor users and permissions");
        if (!BackupRecoveryCredentialService.IsConfigured)
            throw new InvalidOperationException("Set a Backup Recovery Credential in Settings before creating a security backup. The recovery credential is separate from the Management PIN.");
        if (BackupRecoveryCredentialService.NeedsSecurityUpgrade)
            throw new InvalidOperationException("Your Backup Recovery Credential uses the older encryption-key design. Re-save the credential once in Settings (you may use the same phrase) before creating new security backups.");
        if (!BackupRecoveryCredentialService.TryGetRecoveryMasterKey(out var masterKey) || !BackupRecoveryCredentialService.TryGetPortableEnvelope(out var portableEnvelope))
            throw new InvalidOperationException("IxvoLor could not unlock the locally protected recovery master key. Re-save the Backup Recovery Credential in Settings.");
        try { return CreateBackupInternal(reason, new SecurityRecoveryMaterial(masterKey, portableEnvelope), writeAudit: true); }
        finally { CryptographicOperations.ZeroMemory(masterKey); }
    }

    /// <summary>
    /// Builds key material from a fresh random master key and the given credential instead of the
    /// locally stored key. It skips the permission demand and the audit entry.
    /// </summary>
    internal static string CreateBackupForTests(string reason, string credential)
    {
        BackupRecoveryCredentialService.ValidateFormat(credential);
        var masterKey = RandomNumberGenerator.GetBytes(32);
        var material = new SecurityRecoveryMaterial(masterKey, BackupRecoveryCredentialService.CreatePortableEnvelopeForTests(credential, masterKey));
        return CreateBackupInternal(reason, material, writeAudit: false);
    }

    /// <summary>
    /// Returns the path of the finished archive. The snapshot and plain zip exist only in a
    /// GUID-named temp folder, which the finally block removes best-effort whether or not
    /// encryption and verification succeed.
    /// </summary>
    private static string CreateBackupInternal(string reason, SecurityRecoveryMaterial material, bool writeAudit)
    {
        UserSecurityService.Initialize();
        Directory.CreateDirectory(BackupsDirectory);
        // Keeps only letters, digits, '-' and '_', so "Pre Restore!" becomes "PreRestore". A null
        // or fully stripped reason falls back to "Backup".
        var safe = new string((reason ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        if (string.IsNullOrWhiteSpace(safe)) safe = "Backup";
        // The local timestamp is taken down to milliseconds. EncryptPackage opens the file with
        // CreateNew, so an existing file with the same name makes creation fail instead of being
        // overwritten.
        var archivePath = Path.Combine(BackupsDirectory, $"IxvoLor_Security_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{safe}.pbsecurity");
        var tempRoot = Path.Combine(Path.GetTempPath(), "IxvoLorSecurityBackup_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        try
        {
            var snapshotPath = Path.Combine(tempRoot, "security.db");
            var zipPath = Path.Combine(tempRoot, "security.zip");
            // Snapshots through SQLite rather than copying the file, so the copy is a consistent
            // database even if the live file has a write-ahead log.
            CreateDatabaseSnapshot(UserSecurityService.SecurityDatabaseFile, snapshotPath);
            var manifest = new SecurityBackupManifest { AppVersion = AppVersion.Current, CreatedAt = DateTime.Now.ToString("O"), Computer = Environment.MachineName, WindowsUser = Environment.UserName };
            // The zip must be disposed before EncryptPackage reads it, because ZipArchive finishes
            // writing the file only on dispose.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(snapshotPath, "security.db", CompressionLevel.Optimal);
                var entry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
                using var writer = new StreamWriter(entry.Open());
                writer.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            }
            EncryptPackage(zipPath, archivePath, material);
            // Decrypts the new file with the same material and integrity-checks it. A package that
            // cannot be read back is deleted and reported instead of being returned.
            var verification = VerifyBackupWithMaterial(archivePath, material);
            if (!verification.IsValid)
            {
                TryDeleteFile(archivePath);
                throw new InvalidOperationException("Security backup verification failed after creation. " + verification.Message);
            }
            if (writeAudit)
                AuditService.Log("BACKUP", "Security Recovery", Path.GetFileName(archivePath), reason + "; encrypted; " + archivePath);
            return archivePath;
        }
        finally { TryDeleteDirectory(tempRoot); }
    }

    /// <summary>
    /// Reports most problems as an invalid result rather than throwing. A plain, unencrypted zip
    /// with the right extension is also accepted. When recoveryCredential is blank, DecryptPackage
    /// falls back to the key material stored on this machine.
    /// </summary>
    public static SecurityBackupVerification VerifyBackup(string path, string? recoveryCredential = null)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new SecurityBackupVerification(false, path ?? "", "", null, 0, "The security backup file could not be found.", false, false);
        if (!string.Equals(Path.GetExtension(path), ".pbsecurity", StringComparison.OrdinalIgnoreCase)) return new SecurityBackupVerification(false, path, "", null, 0, "Select a IxvoLor .pbsecurity backup.", false, false);
        try
        {
            // A file shorter than the magic counts as unencrypted. It then fails as a zip inside
            // VerifyPlainPackage, and the catch below reports the error.
            if (!IsEncrypted(path))
                return VerifyPlainPackage(path, path, encrypted: false);
            var tempRoot = Path.Combine(Path.GetTempPath(), "IxvoLorSecurityVerify_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try
            {
                var zipPath = Path.Combine(tempRoot, "security.zip");
                DecryptPackage(path, zipPath, recoveryCredential);
                return VerifyPlainPackage(zipPath, path, encrypted: true);
            }
            finally { TryDeleteDirectory(tempRoot); }
        }
        catch (UnauthorizedAccessException ex) { return new SecurityBackupVerification(false, path, "", File.GetLastWriteTime(path), 0, ex.Message, true, true); }
        catch (Exception ex) { return new SecurityBackupVerification(false, path, "", null, 0, ex.Message, IsEncryptedSafe(path), false); }
    }

    /// <summary>
    /// Used right after creation, when the material is already in memory. Passing it explicitly
    /// means no credential or stored key is consulted. Every failure is reported as an invalid
    /// encrypted result.
    /// </summary>
    private static SecurityBackupVerification VerifyBackupWithMaterial(string path, SecurityRecoveryMaterial material)
    {
        var tempRoot = Path.Combine(Path.GetTempPath(), "IxvoLorSecurityVerify_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        try
        {
            var zipPath = Path.Combine(tempRoot, "security.zip");
            DecryptPackage(path, zipPath, null, material);
            return VerifyPlainPackage(zipPath, path, encrypted: true);
        }
        catch (Exception ex) { return new SecurityBackupVerification(false, path, "", null, 0, ex.Message, true, false); }
        finally { TryDeleteDirectory(tempRoot); }
    }

    public static SecurityRestoreResult RestoreBackup(string path, string managementPin)
        => RestoreBackup(path, managementPin, null);

    /// <summary>
    /// Runs in this order: authorization (permission, write licence, Management PIN), then a full
    /// verification of the chosen backup, then the safety backup, then replacement. No live data
    /// changes until verification has passed and the safety backup exists.
    /// </summary>
    public static SecurityRestoreResult RestoreBackup(string path, string managementPin, string? recoveryCredential)
    {
        PermissionService.Demand("Security.ManagePermissions", "restore IxvoLor users and permissions");
        LicenseService.EnsureWriteAllowed("restoring IxvoLor users and permissions");
        if (!ManagementPinService.IsConfigured)
            throw new InvalidOperationException("A Management PIN must be configured before restoring IxvoLor users and permissions.");
        if (!ManagementPinService.Verify(managementPin ?? ""))
            throw new UnauthorizedAccessException("The Management PIN was not accepted for security restore authorization.");
        if (!BackupRecoveryCredentialService.IsConfigured)
            throw new InvalidOperationException("A Backup Recovery Credential must be configured before restoring IxvoLor users and permissions.");
        // The format is checked only for a non-blank credential. A blank one makes decryption use
        // the locally stored master key.
        if (!string.IsNullOrWhiteSpace(recoveryCredential)) BackupRecoveryCredentialService.ValidateFormat(recoveryCredential);
        var verification = VerifyBackup(path, recoveryCredential);
        if (!verification.IsValid) throw new InvalidOperationException("Security backup verification failed. " + verification.Message);
        // Checked after verification but before the safety backup, because CreateBackupInternal
        // needs the current master key and portable envelope.
        if (BackupRecoveryCredentialService.NeedsSecurityUpgrade)
            throw new InvalidOperationException("Re-save the Backup Recovery Credential once in Settings before restoring security data so IxvoLor can create the required encrypted safety backup with separated key material.");
        if (!BackupRecoveryCredentialService.TryGetRecoveryMasterKey(out var preRestoreMasterKey) || !BackupRecoveryCredentialService.TryGetPortableEnvelope(out var preRestorePortableEnvelope))
            throw new InvalidOperationException("The current locally protected recovery master key is unavailable; IxvoLor cannot create the required pre-restore safety backup.");
        var preRestoreMaterial = new SecurityRecoveryMaterial(preRestoreMasterKey, preRestorePortableEnvelope);
        var preRestore = CreateBackupInternal("PreRestoreSafety", preRestoreMaterial, writeAudit: true);
        try
        {
            // If this throws, the catch restores the safety backup using its material explicitly,
            // so the rollback does not depend on the chosen backup's credential. Once the rollback
            // succeeds, throw rethrows the original exception.
            RestoreCore(path, recoveryCredential, explicitRecoveryMaterial: null);
            UserSecurityService.Initialize();
            // Runs only when a credential was supplied and IsKeySeparated is true. It passes that
            // credential to ReprotectMasterKeyForCurrentWindowsUser after the restored database
            // has been initialized.
            if (!string.IsNullOrWhiteSpace(recoveryCredential) && BackupRecoveryCredentialService.IsKeySeparated)
                BackupRecoveryCredentialService.ReprotectMasterKeyForCurrentWindowsUser(recoveryCredential);
            AuditService.Log("RESTORE", "Security Recovery", Path.GetFileName(path), "Encrypted security database restored from " + path + "; pre-restore safety backup " + preRestore);
            return new SecurityRestoreResult(path, preRestore, verification);
        }
        catch (Exception restoreException)
        {
            try
            {
                RestoreCore(preRestore, null, preRestoreMaterial);
                UserSecurityService.Initialize();
            }
            catch (Exception rollbackException)
            {
                // Both the restore error and the rollback error are kept in the
                // AggregateException, in that order.
                throw new InvalidOperationException("Security restore failed and IxvoLor could not restore the encrypted pre-restore safety backup. Security state may be inconsistent. Do not continue normal work until the security database is recovered.", new AggregateException(restoreException, rollbackException));
            }
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(preRestoreMasterKey); }
    }

    /// <summary>
    /// Picks the newest .pbsecurity file in the backups folder by last write time, not by the
    /// timestamp in its name. Subfolders are ignored. Returns null when the folder is missing or
    /// holds no backup.
    /// </summary>
    public static string? GetLatestBackupPath()
    {
        if (!Directory.Exists(BackupsDirectory)) return null;
        return Directory.GetFiles(BackupsDirectory, "*.pbsecurity", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
    }

    /// <summary>
    /// Replaces the live security database with the snapshot in a package. The package may be
    /// encrypted or a plain zip, and explicit material is forwarded to DecryptPackage.
    /// </summary>
    private static void RestoreCore(string packagePath, string? credential, SecurityRecoveryMaterial? explicitRecoveryMaterial, SecurityEncryptionMaterial? explicitLegacyMaterial = null)
    {
        if (TestForceRestoreFailure?.Invoke(packagePath) == true) throw new IOException("Forced security restore failure for regression testing.");
        var tempRoot = Path.Combine(Path.GetTempPath(), "IxvoLorSecurityRestore_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        try
        {
            var zipPath = packagePath;
            if (IsEncrypted(packagePath))
            {
                zipPath = Path.Combine(tempRoot, "security.zip");
                DecryptPackage(packagePath, zipPath, credential, explicitRecoveryMaterial, explicitLegacyMaterial);
            }
            using var archive = ZipFile.OpenRead(zipPath);
            // The manifest is not needed here; only the database entry is restored.
            var dbEntry = archive.GetEntry("security.db") ?? throw new InvalidOperationException("Security backup does not contain security.db.");
            var extractedSnapshotPath = Path.Combine(tempRoot, "security.db");
            dbEntry.ExtractToFile(extractedSnapshotPath, true);
            // The extracted snapshot is checked again before the live file is overwritten, so a
            // corrupt entry never replaces the current database.
            var snapshotVerification = VerifyDatabaseFile(extractedSnapshotPath);
            if (!snapshotVerification.IsValid) throw new InvalidOperationException(snapshotVerification.Message);
            var destination = UserSecurityService.SecurityDatabaseFile;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Pooled connections are cleared first so they release the live file and its side
            // files. A leftover -wal from the replaced database would otherwise be read against
            // the copied file.
            SqliteConnection.ClearAllPools();
            TryDeleteFile(destination + "-wal");
            TryDeleteFile(destination + "-shm");
            File.Copy(extractedSnapshotPath, destination, overwrite: true);
            // Cleared again so later connections open the new file fresh instead of reusing state
            // from the old one.
            SqliteConnection.ClearAllPools();
        }
        finally { TryDeleteDirectory(tempRoot); }
    }

    /// <summary>
    /// zipPath is the file that is opened, while displayPath is what the result reports and
    /// supplies the fallback date. For encrypted packages these differ, because zipPath is the
    /// decrypted temp copy.
    /// </summary>
    private static SecurityBackupVerification VerifyPlainPackage(string zipPath, string displayPath, bool encrypted)
    {
        var tempRoot = Path.Combine(Path.GetTempPath(), "IxvoLorSecurityPlain_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        try
        {
            SecurityBackupManifest? manifest = null;
            using var archive = ZipFile.OpenRead(zipPath);
            var dbEntry = archive.GetEntry("security.db");
            if (dbEntry is null) return new SecurityBackupVerification(false, displayPath, "", null, 0, "Security backup package does not contain security.db.", encrypted, false);
            var extractedDbPath = Path.Combine(tempRoot, "security.db");
            dbEntry.ExtractToFile(extractedDbPath, true);
            var manifestEntry = archive.GetEntry("manifest.json");
            // The manifest is optional. Without it, the version is empty and a successful result
            // dates the backup by the file's last write time.
            if (manifestEntry is not null)
            {
                using var reader = new StreamReader(manifestEntry.Open());
                manifest = JsonSerializer.Deserialize<SecurityBackupManifest>(reader.ReadToEnd());
            }
            var databaseVerification = VerifyDatabaseFile(extractedDbPath);
            if (!databaseVerification.IsValid) return new SecurityBackupVerification(false, displayPath, manifest?.AppVersion ?? "", ParseDate(manifest?.CreatedAt), 0, databaseVerification.Message, encrypted, false);
            return new SecurityBackupVerification(true, displayPath, manifest?.AppVersion ?? "", ParseDate(manifest?.CreatedAt) ?? File.GetLastWriteTime(displayPath), databaseVerification.UserCount, $"Security backup verified successfully. {databaseVerification.UserCount:N0} user account(s) are included, with company access, permission overrides and security history.", encrypted, false);
        }
        finally { TryDeleteDirectory(tempRoot); }
    }

    /// <summary>
    /// The file holds the magic, a 4-byte header length, the UTF-8 JSON header, then the
    /// ciphertext. GCM ciphertext is as long as the plaintext, and the 16-byte tag is stored in the
    /// header. The portable envelope is copied into the header so the master key can be recovered
    /// from the credential alone on another machine.
    /// </summary>
    private static void EncryptPackage(string sourceZip, string destination, SecurityRecoveryMaterial material)
    {
        // Rejects any master key that is not exactly 32 bytes, the AES-256 key size.
        if (material.MasterKey.Length != 32) throw new InvalidOperationException("Security backup recovery master key length is invalid.");
        var plaintext = File.ReadAllBytes(sourceZip);
        var ciphertext = new byte[plaintext.Length];
        // A fresh random key and nonces for each package, so two backups never share a payload
        // key.
        var packageKey = RandomNumberGenerator.GetBytes(32);
        var payloadNonce = RandomNumberGenerator.GetBytes(12);
        var payloadTag = new byte[16];
        var keyWrapNonce = RandomNumberGenerator.GetBytes(12);
        var wrappedKey = new byte[packageKey.Length];
        var keyWrapTag = new byte[16];
        try
        {
            using (var aesPayload = new AesGcm(packageKey, tagSizeInBytes: payloadTag.Length))
                aesPayload.Encrypt(payloadNonce, plaintext, ciphertext, payloadTag, associatedData: EncryptedMagic);
            using (var aesWrap = new AesGcm(material.MasterKey, tagSizeInBytes: keyWrapTag.Length))
                aesWrap.Encrypt(keyWrapNonce, packageKey, wrappedKey, keyWrapTag, associatedData: KeyWrapAadV2);
            var portable = material.PortableEnvelope;
            // Format 2. The header names the key derivation with the envelope's iteration count,
            // for example "PBKDF2-SHA256-600000" for 600000 iterations. ReadHeader later accepts
            // only counts from 100,000 to 5,000,000.
            var header = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new SecurityEncryptedHeader
            {
                FormatVersion = 2,
                CredentialKind = "BackupRecoveryCredentialV2",
                CredentialKdf = $"PBKDF2-SHA256-{portable.KdfIterations}",
                KeyWrapNonce = Convert.ToBase64String(keyWrapNonce),
                WrappedPackageKey = Convert.ToBase64String(wrappedKey),
                KeyWrapTag = Convert.ToBase64String(keyWrapTag),
                RecoveryKdfIterations = portable.KdfIterations,
                RecoverySalt = Convert.ToBase64String(portable.Salt),
                RecoveryNonce = Convert.ToBase64String(portable.Nonce),
                WrappedRecoveryMasterKey = Convert.ToBase64String(portable.WrappedMasterKey),
                RecoveryTag = Convert.ToBase64String(portable.Tag),
                Nonce = Convert.ToBase64String(payloadNonce),
                Tag = Convert.ToBase64String(payloadTag),
                CiphertextLength = ciphertext.LongLength,
                CreatedAt = DateTime.Now.ToString("O")
            });
            if (header.Length > MaxHeaderLength) throw new InvalidOperationException("Security backup encryption header is unexpectedly large.");
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(EncryptedMagic);
            // The header length is written in the machine's byte order, and ReadHeader reads it
            // back the same way with BitConverter.ToInt32.
            output.Write(BitConverter.GetBytes(header.Length));
            output.Write(header);
            output.Write(ciphertext);
            // Forces the written bytes to storage before the method returns and verification
            // reopens the file.
            output.Flush(flushToDisk: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(packageKey);
            // plaintext was read from the staged archive and must not survive in the process heap.
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(ciphertext);
        }
    }

    /// <summary>
    /// For format 2 the master key comes from the first available source: explicit material, then
    /// the supplied credential opening the envelope in the header, then the key stored on this
    /// machine. That master key unwraps the package key. Format 1 derives its key from the
    /// credential and the header salt instead. Every key buffer is zeroed on both success and
    /// failure.
    /// </summary>
    private static void DecryptPackage(string source, string destinationZip, string? credential, SecurityRecoveryMaterial? explicitRecoveryMaterial = null, SecurityEncryptionMaterial? explicitLegacyMaterial = null)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = ReadHeader(input);
        byte[] keyBytes;
        if (header.FormatVersion == 2)
        {
            byte[] masterKey;
            // Copied, so the zeroing in the finally below wipes only the copy and the caller's
            // material stays usable, for example by RestoreBackup's rollback.
            if (explicitRecoveryMaterial is not null) masterKey = explicitRecoveryMaterial.MasterKey.ToArray();
            else if (!string.IsNullOrWhiteSpace(credential))
            {
                var portable = PortableEnvelopeFromHeader(header);
                try { masterKey = BackupRecoveryCredentialService.RecoverMasterKey(credential!, portable); }
                catch (CryptographicException ex) { throw new UnauthorizedAccessException("IxvoLor could not unlock this security backup with the supplied Backup Recovery Credential, or the recovery envelope has been altered.", ex); }
            }
            else if (!BackupRecoveryCredentialService.TryGetRecoveryMasterKey(out masterKey))
                throw new UnauthorizedAccessException("This encrypted security backup requires the Backup Recovery Credential that protected it when it was created.");
            try
            {
                var wrapNonce = Convert.FromBase64String(header.KeyWrapNonce!);
                var wrappedKey = Convert.FromBase64String(header.WrappedPackageKey!);
                var wrapTag = Convert.FromBase64String(header.KeyWrapTag!);
                // Rejects the envelope unless its sizes match what EncryptPackage writes: a
                // 12-byte nonce, a 32-byte wrapped key and a 16-byte tag.
                if (wrapNonce.Length != 12 || wrappedKey.Length != 32 || wrapTag.Length != 16)
                    throw new InvalidDataException("Encrypted security backup key envelope is invalid.");
                keyBytes = new byte[32];
                try
                {
                    using var aesWrap = new AesGcm(masterKey, tagSizeInBytes: wrapTag.Length);
                    aesWrap.Decrypt(wrapNonce, wrappedKey, wrapTag, keyBytes, associatedData: KeyWrapAadV2);
                }
                catch (CryptographicException ex)
                {
                    CryptographicOperations.ZeroMemory(keyBytes);
                    throw new UnauthorizedAccessException("This security backup was protected by a different Backup Recovery Credential, or its key envelope has been altered.", ex);
                }
            }
            finally { CryptographicOperations.ZeroMemory(masterKey); }
        }
        else if (header.FormatVersion == 1)
        {
            var salt = Convert.FromBase64String(header.CredentialSalt!);
            SecurityEncryptionMaterial material;
            if (explicitLegacyMaterial is not null) material = explicitLegacyMaterial;
            else if (!string.IsNullOrWhiteSpace(credential)) material = new SecurityEncryptionMaterial(salt, BackupRecoveryCredentialService.DeriveHashForBackup(credential!, salt));
            else if (BackupRecoveryCredentialService.TryGetBackupKeyMaterial(out var currentSalt, out var currentHash) && currentSalt.AsSpan().SequenceEqual(salt)) material = new SecurityEncryptionMaterial(currentSalt, currentHash!);
            else throw new UnauthorizedAccessException("This legacy encrypted security backup requires the Backup Recovery Credential that protected it when it was created.");
            // A copy as well, because keyBytes is zeroed later and the legacy material must stay
            // intact.
            keyBytes = material.Key.ToArray();
        }
        else throw new InvalidDataException("Security backup encryption format is not supported by this version of IxvoLor.");
        // The ciphertext must fill the rest of the file exactly. For example, with a 900-byte
        // header the payload starts at 7 + 4 + 900 = 911, so CiphertextLength must equal the file
        // length minus 911. Truncated files and files with trailing bytes are both rejected. The
        // key is zeroed here because this throw comes before the try that zeroes it.
        if (header.CiphertextLength < 1 || header.CiphertextLength > int.MaxValue || input.Length - input.Position != header.CiphertextLength)
        {
            CryptographicOperations.ZeroMemory(keyBytes);
            throw new InvalidDataException("Encrypted security backup length does not match its authenticated header.");
        }
        // The cast cannot overflow because the check above capped the length at int.MaxValue.
        var ciphertext = new byte[(int)header.CiphertextLength];
        input.ReadExactly(ciphertext);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(keyBytes, tagSizeInBytes: 16);
            // The magic is passed as associated data again, so decryption succeeds only with the
            // same associated data used in EncryptPackage.
            aes.Decrypt(Convert.FromBase64String(header.Nonce!), ciphertext, Convert.FromBase64String(header.Tag!), plaintext, associatedData: EncryptedMagic);
            File.WriteAllBytes(destinationZip, plaintext);
        }
        catch (CryptographicException ex) { throw new UnauthorizedAccessException("IxvoLor could not unlock this security backup with the supplied Backup Recovery Credential, or the file has been altered.", ex); }
        finally { CryptographicOperations.ZeroMemory(keyBytes); CryptographicOperations.ZeroMemory(ciphertext); CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Rebuilds the credential-protected master-key envelope from the header. It accepts 100,000 to
    /// 5,000,000 iterations, a salt of at least 16 bytes, a 12-byte nonce, a 32-byte wrapped key
    /// and a 16-byte tag.
    /// </summary>
    private static BackupRecoveryPortableEnvelope PortableEnvelopeFromHeader(SecurityEncryptedHeader header)
    {
        if (header.RecoveryKdfIterations < 100_000 || header.RecoveryKdfIterations > 5_000_000) throw new InvalidDataException("Encrypted security backup recovery KDF settings are invalid.");
        var salt = Convert.FromBase64String(header.RecoverySalt!);
        var nonce = Convert.FromBase64String(header.RecoveryNonce!);
        var wrapped = Convert.FromBase64String(header.WrappedRecoveryMasterKey!);
        var tag = Convert.FromBase64String(header.RecoveryTag!);
        if (salt.Length < 16 || nonce.Length != 12 || wrapped.Length != 32 || tag.Length != 16) throw new InvalidDataException("Encrypted security backup recovery envelope is invalid.");
        return new BackupRecoveryPortableEnvelope(header.RecoveryKdfIterations, salt, nonce, wrapped, tag);
    }

    /// <summary>
    /// Leaves the stream positioned at the first ciphertext byte, which DecryptPackage's length
    /// check relies on.
    /// </summary>
    private static SecurityEncryptedHeader ReadHeader(Stream input)
    {
        var magic = new byte[EncryptedMagic.Length];
        input.ReadExactly(magic);
        if (!magic.SequenceEqual(EncryptedMagic)) throw new InvalidDataException("Security backup encryption header is invalid.");
        Span<byte> lengthBytes = stackalloc byte[4];
        input.ReadExactly(lengthBytes);
        var length = BitConverter.ToInt32(lengthBytes);
        // A length of zero or less, or above 65536, is rejected before any buffer is allocated.
        if (length <= 0 || length > MaxHeaderLength) throw new InvalidDataException("Security backup encryption header length is invalid.");
        var headerBytes = new byte[length];
        input.ReadExactly(headerBytes);
        var header = JsonSerializer.Deserialize<SecurityEncryptedHeader>(headerBytes) ?? throw new InvalidDataException("Security backup encryption header is unreadable.");
        // Only format versions 1 and 2 with the exact, case-sensitive Encryption value
        // "AES-256-GCM" are accepted.
        if (header.FormatVersion is not (1 or 2) || !string.Equals(header.Encryption, "AES-256-GCM", StringComparison.Ordinal))
            throw new InvalidDataException("Security backup encryption format is not supported by this version of IxvoLor.");
        if (header.FormatVersion == 2 && (header.RecoveryKdfIterations < 100_000 || header.RecoveryKdfIterations > 5_000_000))
            throw new InvalidDataException("Security backup recovery key-derivation settings are invalid.");
        return header;
    }

    /// <summary>
    /// Reads only the first seven bytes; files shorter than that count as unencrypted.
    /// </summary>
    private static bool IsEncrypted(string path)
    {
        using var input = File.OpenRead(path);
        if (input.Length < EncryptedMagic.Length) return false;
        var magic = new byte[EncryptedMagic.Length];
        input.ReadExactly(magic);
        return magic.SequenceEqual(EncryptedMagic);
    }

    /// <summary>
    /// Any exception, such as a file that is missing or locked, counts as unencrypted.
    /// </summary>
    private static bool IsEncryptedSafe(string path) { try { return IsEncrypted(path); } catch { return false; } }

    internal static int GetEncryptedFormatVersionForTests(string path)
    {
        using var input = File.OpenRead(path);
        return ReadHeader(input).FormatVersion;
    }

    /// <summary>
    /// Returns the user count only on success. A failed check, a missing table or any exception
    /// gives false, zero users and a message.
    /// </summary>
    private static (bool IsValid, int UserCount, string Message) VerifyDatabaseFile(string path)
    {
        try
        {
            // Opened read-only with pooling off, so disposing the connection releases the file
            // before the temp folder is deleted.
            using var conn = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False");
            conn.Open();
            using (var integrity = conn.CreateCommand())
            {
                integrity.CommandText = "PRAGMA integrity_check;";
                // SQLite reports a single row "ok" when the database is sound. Otherwise the first
                // problem it reports becomes part of the message.
                var result = integrity.ExecuteScalar()?.ToString() ?? "";
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)) return (false, 0, "Security database integrity check failed: " + result);
            }
            foreach (var table in new[] { "Users", "SecurityEvents", "SecuritySettings", "UserCompanyAccess", "UserPermissionGrants" })
            {
                using var exists = conn.CreateCommand();
                exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
                exists.Parameters.AddWithValue("$name", table);
                // Each of the five tables must appear exactly once in sqlite_master.
                if (Convert.ToInt32(exists.ExecuteScalar() ?? 0) != 1) return (false, 0, "Security database is missing required table " + table + ".");
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Users";
            return (true, Convert.ToInt32(cmd.ExecuteScalar() ?? 0), "OK");
        }
        catch (Exception ex) { return (false, 0, ex.Message); }
    }

    /// <summary>
    /// Uses SQLite's online backup to copy every page of the source into a new file. The source is
    /// opened read-only with a private cache and no pooling.
    /// </summary>
    private static void CreateDatabaseSnapshot(string sourcePath, string destinationPath)
    {
        var source = new SqliteConnectionStringBuilder { DataSource = sourcePath, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private, Pooling = false };
        var destination = new SqliteConnectionStringBuilder { DataSource = destinationPath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Private, Pooling = false };
        using var sourceConnection = new SqliteConnection(source.ToString());
        using var destinationConnection = new SqliteConnection(destination.ToString());
        sourceConnection.Open();
        destinationConnection.Open();
        sourceConnection.BackupDatabase(destinationConnection);
        destinationConnection.Close();
        sourceConnection.Close();
        // Retire the pool before zipping so the snapshot file is fully released.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// A null or unparsable value gives null. The manifest stores dates with the "O" round-trip
    /// format, which parses back here.
    /// </summary>
    private static DateTime? ParseDate(string? raw) => DateTime.TryParse(raw, out var value) ? value : null;
    /// <summary>
    /// Best-effort cleanup: any deletion error is swallowed so it cannot replace the exception that
    /// is already on its way out.
    /// </summary>
    private static void TryDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}
