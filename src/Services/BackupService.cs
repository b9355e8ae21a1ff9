/*
 * Backs up and restores a company's SQLite database with its Files, CompanyAssets and Reports
 * folders. A backup snapshots the live database, zips it with the folders and a manifest of
 * per-file SHA-256 hashes, encrypts the zip with AES-256-CBC plus an HMAC-SHA256 tag, wraps those
 * keys with AES-GCM under a recovery master key, then decrypts and verifies the package.
 * Verification also accepts unencrypted packages and bare .db files, and success always requires
 * SQLite's integrity check to pass. Restore verifies, takes a safety backup, stages the content,
 * then swaps live items by renames that can be undone in reverse order.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxvoLor.App.Services;

public static class BackupService
{
    /// <summary>
    /// Length in bytes of the HMAC-SHA256 tag and of each half of the key bundle. Also used as the
    /// size of the random master keys made by the test creators and of the wrapped master key
    /// checked in PortableEnvelopeFromHeader.
    /// </summary>
    private const int PayloadMacLength = 32;
    /// <summary>
    /// A key bundle is 64 random bytes. The first 32 are the AES-256 payload key and the last 32
    /// the HMAC key, so KeyBundleLength / 2 is also the required master-key length.
    /// </summary>
    private const int KeyBundleLength = 64;
    /// <summary>
    /// Upper bound for the serialized encrypted-package header, enforced on both write and read.
    /// The same 64 KiB value is reused as the copy buffer and FileStream buffer size when hashing
    /// and packaging files.
    /// </summary>
    private const int MaxHeaderLength = 65_536;

    /// <summary>
    /// When set, ApplySwap calls it with each live path and throws an IOException for any path it
    /// returns true for, forcing a failure partway through a restore. RestoreCore clears both hooks
    /// when it finishes, whatever the outcome.
    /// </summary>
    internal static Func<string, bool>? TestSwapFailurePredicate { get; set; }
    /// <summary>
    /// Same idea for RollbackSwaps: a true result makes the rollback of that path fail. The failure
    /// is added to the list of rollback failures rather than stopping the loop.
    /// </summary>
    internal static Func<string, bool>? TestRollbackFailurePredicate { get; set; }

    /// <summary>
    /// Component names written into every new manifest. Verification of a FormatVersion 2+ manifest
    /// fails if any one of these four is missing, compared ignoring case.
    /// </summary>
    private static readonly string[] FullComponents = ["Database", "Files", "CompanyAssets", "Reports"];
    /// <summary>
    /// Leading bytes that mark a package as encrypted. IsEncryptedBackup compares only these, and
    /// ReadEncryptedHeader rejects any file that does not start with them.
    /// </summary>
    private static readonly byte[] EncryptedMagic = Encoding.ASCII.GetBytes("PBBKENC3");
    /// <summary>
    /// AES-GCM associated data for unwrapping format 3 key bundles. It differs from the v4 label,
    /// so a bundle wrapped under one format's label fails authentication if unwrapped under the
    /// other.
    /// </summary>
    private static readonly byte[] WrapAadV3 = Encoding.UTF8.GetBytes("IxvoLor backup key wrap v3");
    /// <summary>
    /// Associated data bound into the AES-GCM wrap of the key bundle in format 4, both when
    /// EncryptInnerZip wraps and when UnwrapKeyBundleV4 unwraps.
    /// </summary>
    private static readonly byte[] WrapAadV4 = Encoding.UTF8.GetBytes("IxvoLor backup recovery-master wrap v4");
    /// <summary>
    /// First bytes fed to the payload HMAC, ahead of the IV and ciphertext length, as assembled by
    /// BuildPayloadMacPrefix.
    /// </summary>
    private static readonly byte[] PayloadMacLabel = Encoding.UTF8.GetBytes("IxvoLor encrypted backup payload v3");
    /// <summary>
    /// Key material keyed by package path, ignoring case. RestoreCore and DecryptBackup consult it
    /// for format 3 packages before any credential lookup.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BackupEncryptionMaterial> TestEncryptionMaterials = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recovery material that the test creators store under the returned package path.
    /// DecryptBackup and RestoreCore prefer a registered entry over a supplied credential or the
    /// locally stored master key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BackupRecoveryMasterMaterial> TestRecoveryMaterials = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a fresh path set from AppPaths on every read, so restore and rollback target the
    /// application's live locations.
    /// </summary>
    private static BackupPathSet CurrentPaths => new(
        AppPaths.DatabaseFile,
        AppPaths.BackupsDirectory,
        AppPaths.FilesDirectory,
        AppPaths.ReportsDirectory,
        AppPaths.CompanyAssetsDirectory);

    /// <summary>
    /// Creates a production backup of the live company. The guards run in order: a credential must
    /// exist, it must not need the security upgrade, and both the master key and the portable
    /// envelope must be obtainable. Any failure throws before anything is written.
    /// </summary>
    public static string CreateBackup(string reason = "Manual")
    {
        if (!BackupRecoveryCredentialService.IsConfigured)
            throw new InvalidOperationException("Set a Backup Recovery Credential in Settings before creating a secure IxvoLor backup. The recovery credential is separate from the Management PIN.");
        if (BackupRecoveryCredentialService.NeedsSecurityUpgrade)
            throw new InvalidOperationException("Your Backup Recovery Credential uses the older encryption-key design. Re-save the credential once in Settings (you may use the same phrase) before creating new backups. Existing backups remain recoverable.");
        // Both values are needed. The master key wraps the per-backup key bundle, and the portable
        // envelope is embedded in the header so the credential alone can later unlock the backup
        // on another machine.
        if (!BackupRecoveryCredentialService.TryGetRecoveryMasterKey(out var recoveryMasterKey) ||
            !BackupRecoveryCredentialService.TryGetPortableEnvelope(out var portableEnvelope))
            throw new InvalidOperationException("IxvoLor could not unlock the locally protected recovery master key. Re-save the Backup Recovery Credential in Settings before creating a new backup.");
        try
        {
            return CreateBackupInternal(
                CurrentPaths,
                reason,
                writeAudit: true,
                material: new BackupRecoveryMasterMaterial(recoveryMasterKey, portableEnvelope));
        }
        finally
        {
            // Wipes the local master key bytes whether packaging succeeded or threw.
            CryptographicOperations.ZeroMemory(recoveryMasterKey);
        }
    }

    /// <summary>
    /// Builds a package from any path set with a random 32-byte master key and a portable envelope
    /// derived from a fixed phrase, skipping the audit log. The material is registered under the
    /// returned path so later verify, restore and decrypt calls can unlock it without a stored
    /// credential.
    /// </summary>
    internal static string CreateBackupForTests(BackupPathSet paths, string reason = "Regression")
    {
        // Regression fixture only. Production backups must use a Backup Recovery Credential.
        // Test backups use a v4 master key and portable envelope.
        var masterKey = RandomNumberGenerator.GetBytes(PayloadMacLength);
        var material = new BackupRecoveryMasterMaterial(
            masterKey,
            BackupRecoveryCredentialService.CreatePortableEnvelopeForTests(
                "IxvoLor Regression Recovery 2026!", masterKey));
        var result = CreateBackupInternal(paths, reason, writeAudit: false, material: material);
        // Registered only after CreateBackupInternal returns, so that method's own verification
        // relies on the material passed in, not on this lookup.
        TestRecoveryMaterials[result] = material;
        return result;
    }

    /// <summary>
    /// Like CreateBackupForTests, but the portable envelope comes from a caller-chosen credential
    /// that ValidateFormat checks first. This lets VerifyBackup and RestoreBackup recover the
    /// master key from that credential through the header.
    /// </summary>
    internal static string CreateBackupForTestsWithPin(
        BackupPathSet paths,
        string pin,
        string reason = "RegressionPortable")
    {
        BackupRecoveryCredentialService.ValidateFormat(pin);
        var masterKey = RandomNumberGenerator.GetBytes(PayloadMacLength);
        var material = new BackupRecoveryMasterMaterial(
            masterKey,
            BackupRecoveryCredentialService.CreatePortableEnvelopeForTests(pin, masterKey));
        var result = CreateBackupInternal(paths, reason, writeAudit: false, material: material);
        TestRecoveryMaterials[result] = material;
        return result;
    }

    /// <summary>
    /// Removes any registered material for a path and wipes its master key bytes. Later decrypts of
    /// that package must then use a credential or the local key.
    /// </summary>
    internal static void ForgetTestEncryptionMaterialForTests(string path)
    {
        TestEncryptionMaterials.TryRemove(path, out _);
        if (TestRecoveryMaterials.TryRemove(path, out var material))
            CryptographicOperations.ZeroMemory(material.MasterKey);
    }

    /// <summary>
    /// Shared backup pipeline. It builds a SQLite snapshot and a payload zip with manifest in a
    /// fresh temp staging folder, writes the encrypted package into the backups folder, then runs a
    /// full decrypt-and-verify pass. The staging folder is removed in every outcome, and the
    /// package is deleted again if verification fails.
    /// </summary>
    private static string CreateBackupInternal(
        BackupPathSet paths,
        string reason,
        bool writeAudit,
        BackupRecoveryMasterMaterial? material)
    {
        EnsureDirectories(paths);
        // Keeps only letters, digits, '-' and '_' so the reason fits in a file name. For example
        // "Pre Restore!" becomes "PreRestore", and "!!!" becomes empty and falls back to "Backup".
        var safeReason = new string(reason.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        if (string.IsNullOrWhiteSpace(safeReason)) safeReason = "Backup";

        // The name is the prefix, a yyyyMMdd_HHmmss_fff timestamp and the reason. EncryptInnerZip
        // opens it with CreateNew, so a name that already exists makes the backup throw instead of
        // overwriting.
        var packagePath = Path.Combine(paths.BackupsDirectory,
            "IxvoLor_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + safeReason + ".pbbackup");

        var stagingDir = Path.Combine(Path.GetTempPath(), "IxvoLorBackup_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDir);

        try
        {
            var snapshotDb = Path.Combine(stagingDir, "ixvolor.db");
            var innerZip = Path.Combine(stagingDir, "payload.zip");

            // Taken first so the manifest metadata and the zipped database come from the same
            // copy, not from a live file that may change during packaging.
            CreateDatabaseSnapshot(paths.DatabaseFile, snapshotDb);

            // Schema and company come from the snapshot. ReadDatabaseMetadata throws when the
            // schema version is missing, which aborts the backup.
            var metadata = ReadDatabaseMetadata(snapshotDb);
            var manifest = new BackupManifest
            {
                FormatVersion = 2,
                AppVersion = AppVersion.Current,
                SchemaVersion = metadata.Schema,
                CreatedAt = DateTime.Now.ToString("O"),
                Company = metadata.Company,
                Computer = Environment.MachineName,
                WindowsUser = Environment.UserName,
                Components = [.. FullComponents]
            };

            using (var zip = System.IO.Compression.ZipFile.Open(innerZip, ZipArchiveMode.Create))
            {
                // Each call streams a file into the zip while hashing it, and returns the path,
                // length and SHA-256 that go into the manifest inventory.
                manifest.Entries.Add(AddFileToZip(zip, snapshotDb, "ixvolor.db"));
                manifest.Entries.AddRange(AddDirectory(zip, paths.FilesDirectory, "Files"));
                manifest.Entries.AddRange(AddDirectory(zip, paths.CompanyAssetsDirectory, "CompanyAssets"));
                manifest.Entries.AddRange(AddDirectory(zip, paths.ReportsDirectory, "Reports"));

                // Written after all payload entries so its Entries list is complete. The manifest
                // has no hash of its own, and verification leaves it out of the inventory count.
                var manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
                using var manifestStream = manifestEntry.Open();
                using var writer = new StreamWriter(manifestStream);
                writer.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            }

            // Every backup is wrapped in an authenticated, AES-256-encrypted
            // package. Directly copying a .pbbackup would expose customer names,
            // invoices, and bank details to anyone with file-system access.
            EncryptInnerZip(innerZip, packagePath, material!);
            // Decrypts the new package with the same in-memory material and runs the full
            // verification, so a path is returned only for a package that reads back correctly.
            var verification = VerifyBackupWithMaterial(packagePath, material!);
            if (!verification.IsValid)
            {
                DeleteFileStrict(packagePath);
                throw new InvalidOperationException("IxvoLor created an encrypted backup package but its verification failed. The unverified package was removed. " + verification.Message);
            }

            // No audit entry for test backups or when the license is read-only.
            if (writeAudit && !LicenseService.IsReadOnly)
                AuditService.Log("BACKUP", "Backup", Path.GetFileName(packagePath), reason + "; " + packagePath + "; AES-256 encrypted; HMAC-SHA256 authenticated; inner SHA-256 inventory verified");
            return packagePath;
        }
        finally
        {
            TryDeleteDirectory(stagingDir);
        }
    }

    /// <summary>
    /// Verifies without a credential, so encrypted packages depend on registered material or the
    /// locally stored key.
    /// </summary>
    public static BackupVerification VerifyBackup(string path)
    {
        return VerifyBackup(path, null);
    }

    /// <summary>
    /// Chooses a check by file type: .db files as a bare database, unencrypted .pbbackup files as a
    /// plain zip, encrypted ones after decrypting into a temp zip. It never throws. Every failure
    /// becomes an invalid BackupVerification, and a credential failure is flagged
    /// RequiresRecoveryPin so the caller can prompt.
    /// </summary>
    public static BackupVerification VerifyBackup(string path, string? recoveryPin)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new BackupVerification(false, path ?? "", "", "", "", null, "The backup file could not be found.");

        try
        {
            if (string.Equals(Path.GetExtension(path), ".db", StringComparison.OrdinalIgnoreCase))
                return VerifyPlainPackage(path, path, isDatabaseOnly: true, isEncrypted: false);

            if (!string.Equals(Path.GetExtension(path), ".pbbackup", StringComparison.OrdinalIgnoreCase))
                return new BackupVerification(false, path, "", "", "", null, "Select a IxvoLor .pbbackup package or legacy .db backup.");

            // A .pbbackup without the magic prefix is read as a plain ZIP package.
            if (!IsEncryptedBackup(path))
                return VerifyPlainPackage(path, path, isDatabaseOnly: false, isEncrypted: false);

            var stagingDir = Path.Combine(Path.GetTempPath(), "IxvoLorVerify_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDir);
            try
            {
                var innerZip = Path.Combine(stagingDir, "payload.zip");
                // recoveryPin may be null. DecryptBackup then falls back to registered or locally
                // stored keys, or throws BackupRecoveryPinRequiredException.
                DecryptBackup(path, innerZip, recoveryPin);
                return VerifyPlainPackage(innerZip, path, isDatabaseOnly: false, isEncrypted: true);
            }
            finally
            {
                TryDeleteDirectory(stagingDir);
            }
        }
        catch (BackupRecoveryPinRequiredException ex)
        {
            // Credential problems keep IsEncrypted and the file date so the caller can ask for the
            // credential rather than report a damaged file.
            return new BackupVerification(false, path, "", "", "", File.GetLastWriteTime(path), ex.Message,
                IsEncrypted: true, RequiresRecoveryPin: true);
        }
        catch (Exception ex)
        {
            // IsEncryptedBackupSafe cannot throw, so reading the flag never replaces the original
            // error.
            return new BackupVerification(false, path, "", "", "", null, ex.Message, IsEncrypted: IsEncryptedBackupSafe(path));
        }
    }

    /// <summary>
    /// Used right after creation. It decrypts with the exact material just used to encrypt, so the
    /// check does not depend on which credential is stored locally.
    /// </summary>
    private static BackupVerification VerifyBackupWithMaterial(string path, BackupRecoveryMasterMaterial material)
    {
        var stagingDir = Path.Combine(Path.GetTempPath(), "IxvoLorVerify_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDir);
        try
        {
            var innerZip = Path.Combine(stagingDir, "payload.zip");
            DecryptBackup(path, innerZip, recoveryPin: null, explicitRecoveryMaterial: material);
            return VerifyPlainPackage(innerZip, path, isDatabaseOnly: false, isEncrypted: true);
        }
        catch (Exception ex)
        {
            return new BackupVerification(false, path, "", "", "", null, ex.Message, IsEncrypted: true);
        }
        finally
        {
            TryDeleteDirectory(stagingDir);
        }
    }

    /// <summary>
    /// Verifies an unencrypted package zip or a bare database. packagePath may be a temp decrypted
    /// copy, while displayPath is what the result shows and where the fallback creation date comes
    /// from. Zip packages are inventory-checked first, then the database is extracted and put
    /// through VerifySqliteDatabase. Every exception becomes an invalid result.
    /// </summary>
    private static BackupVerification VerifyPlainPackage(string packagePath, string displayPath, bool isDatabaseOnly, bool isEncrypted)
    {
        var stagingDir = Path.Combine(Path.GetTempPath(), "IxvoLorVerifyPlain_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDir);
        try
        {
            string dbPath;
            bool isLegacy = false;
            string legacyWarning = "";
            BackupManifest? manifest = null;

            if (!isDatabaseOnly)
            {
                using var zip = ZipFile.OpenRead(packagePath);
                // Folder entries are skipped and every name is normalized. A duplicate name or a
                // '.' or '..' segment throws, and the catch below reports it as an invalid result.
                var entries = ValidateZipEntryNames(zip);

                // Every kind of package must hold the database at the root, with or without a
                // manifest.
                if (!entries.TryGetValue("ixvolor.db", out var dbEntry))
                    return new BackupVerification(false, displayPath, "", "", "", null, "Backup package does not contain ixvolor.db.", IsEncrypted: isEncrypted);

                if (entries.TryGetValue("manifest.json", out var manifestEntry))
                {
                    using var reader = new StreamReader(manifestEntry.Open());
                    manifest = JsonSerializer.Deserialize<BackupManifest>(reader.ReadToEnd());
                }

                // A manifest with FormatVersion 2 or higher turns on the full inventory checks. No
                // manifest, or an older one, goes to the legacy branch below.
                if (manifest is not null && manifest.FormatVersion >= 2)
                {
                    // Null lists from the JSON become empty ones, so a manifest lacking them fails
                    // the component check instead of throwing.
                    manifest.Components ??= [];
                    manifest.Entries ??= [];

                    var missingComponent = Array.Find(FullComponents,
                        required => !manifest.Components.Any(x => string.Equals(x, required, StringComparison.OrdinalIgnoreCase)));
                    if (missingComponent is not null)
                        return new BackupVerification(false, displayPath, manifest.AppVersion, manifest.SchemaVersion,
                            manifest.Company, ParseDate(manifest.CreatedAt), "Backup manifest is incomplete. Missing component: " + missingComponent + ".", IsLegacy: false, IsEncrypted: isEncrypted);

                    // Manifest paths get the same normalization as zip names so the two can be
                    // matched key for key, ignoring case.
                    var manifestByPath = new Dictionary<string, BackupManifestEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (var manifestItem in manifest.Entries)
                    {
                        var normalized = NormalizeArchivePath(manifestItem.Path);
                        if (!IsAllowedPayloadPath(normalized))
                            return new BackupVerification(false, displayPath, manifest.AppVersion, manifest.SchemaVersion,
                                manifest.Company, ParseDate(manifest.CreatedAt), "Backup manifest contains an unsupported path: " + manifestItem.Path, IsLegacy: false, IsEncrypted: isEncrypted);
                        if (!manifestByPath.TryAdd(normalized, manifestItem))
                            return new BackupVerification(false, displayPath, manifest.AppVersion, manifest.SchemaVersion,
                                manifest.Company, ParseDate(manifest.CreatedAt), "Backup manifest contains a duplicate path: " + manifestItem.Path, IsLegacy: false, IsEncrypted: isEncrypted);
                    }

                    var payloadEntries = entries.Where(x => !string.Equals(x.Key, "manifest.json", StringComparison.OrdinalIgnoreCase)).ToList();
                    // Manifest keys are unique, and the loop below requires every payload entry to
                    // be one of them. Equal counts plus that check mean the two sets match
                    // exactly, with nothing missing and nothing extra.
                    if (payloadEntries.Count != manifestByPath.Count)
                        return new BackupVerification(false, displayPath, manifest.AppVersion, manifest.SchemaVersion,
                            manifest.Company, ParseDate(manifest.CreatedAt), "Backup payload does not match the manifest file inventory.", IsLegacy: false, IsEncrypted: isEncrypted);

                    foreach (var item in payloadEntries)
                    {
                        if (!IsAllowedPayloadPath(item.Key))
                            return new BackupVerification(false, displayPath, manifest.AppVersion, manifest.SchemaVersion,
                                manifest.Company, ParseDate(manifest.CreatedAt), "Backup package contains an unsupported payload path: " + item.Key, IsLegacy: false, IsEncrypted: isEncrypted);
                        if (!manifestByPath.TryGetValue(item.Key, out var expected))
                            return new BackupVerification(false, displayPath, manifest.AppVersion, manifest.SchemaVersion,
                                manifest.Company, ParseDate(manifest.CreatedAt), "Backup package contains a file that is not in the manifest: " + item.Key, IsLegacy: false, IsEncrypted: isEncrypted);

                        // Both the decompressed length and the SHA-256 must match, and the hex
                        // hash is compared ignoring case.
                        var hashResult = HashZipEntry(item.Value);
                        if (hashResult.Length != expected.Length || !string.Equals(hashResult.Hash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                            return new BackupVerification(false, displayPath, manifest.AppVersion, manifest.SchemaVersion,
                                manifest.Company, ParseDate(manifest.CreatedAt), "Backup payload hash verification failed for " + item.Key + ".", IsLegacy: false, IsEncrypted: isEncrypted);
                    }

                    // Packages from before backup encryption carry a full .pbbackup inventory but
                    // leave the outer package as ordinary ZIP data. Restore still works,
                    // while the UI clearly tells the user to create a fresh protected backup.
                    if (!isEncrypted)
                    {
                        legacyWarning = "This is a pre-FIXED18 unencrypted .pbbackup package. Integrity verification passed, but the file itself is readable as ZIP data. Restore remains supported; create a new backup after restore to obtain encrypted-at-rest protection.";
                    }
                }
                else
                {
                    // Legacy packages carry no per-file hashes. This branch can only confirm that
                    // paths are allowed and that each entry can be read.
                    isLegacy = true;
                    legacyWarning = "This is a legacy IxvoLor backup created before whole-package Reports and SHA-256 inventory protection. IxvoLor can restore it, but any Reports not present in that backup will be cleared rather than mixed with the restored database.";
                    if (!isEncrypted)
                        legacyWarning += " This legacy package is also unencrypted.";

                    // Each entry is read to its end into Stream.Null, so an entry whose data
                    // cannot be decompressed fails here during verification rather than during
                    // restore.
                    foreach (var item in entries.Where(x => !string.Equals(x.Key, "manifest.json", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!IsAllowedPayloadPath(item.Key))
                            return new BackupVerification(false, displayPath, manifest?.AppVersion ?? "", manifest?.SchemaVersion ?? "",
                                manifest?.Company ?? "", ParseDate(manifest?.CreatedAt), "Legacy backup contains an unsupported payload path: " + item.Key,
                                true, legacyWarning, IsEncrypted: isEncrypted);

                        using var entryStream = item.Value.Open();
                        entryStream.CopyTo(Stream.Null);
                    }
                }

                // SQLite cannot open a database inside the zip, so it is extracted into this
                // method's staging folder, which the finally block deletes.
                dbPath = Path.Combine(stagingDir, "ixvolor.db");
                ExtractEntryStrict(dbEntry, dbPath);
            }
            else
            {
                isLegacy = true;
                // A bare .db backup is checked in place, with nothing extracted or copied.
                legacyWarning = "This is a legacy database-only backup. It contains no Files, CompanyAssets, or Reports. Hardened restore will clear those live supporting folders instead of mixing newer files with the older database. The pre-restore safety backup preserves the current company before this occurs.";
                dbPath = packagePath;
            }

            var verification = VerifySqliteDatabase(dbPath);
            if (!verification.IsValid)
                return new BackupVerification(false, displayPath, manifest?.AppVersion ?? "", manifest?.SchemaVersion ?? "",
                    manifest?.Company ?? "", ParseDate(manifest?.CreatedAt), verification.Message, isLegacy, legacyWarning, IsEncrypted: isEncrypted);

            var resolvedSchema = verification.Schema;
            // Company comes from the database when it has one and from the manifest otherwise.
            // Version prefers the manifest and falls back to the database's Settings value.
            var resolvedCompany = !string.IsNullOrWhiteSpace(verification.Company) ? verification.Company : manifest?.Company ?? "";
            var resolvedVersion = !string.IsNullOrWhiteSpace(manifest?.AppVersion) ? manifest!.AppVersion : verification.Version;

            if (manifest is not null && manifest.FormatVersion >= 2)
            {
                // Checks that the manifest belongs to this database. The schema must match
                // ignoring case, and the company must match exactly when the manifest names one.
                if (!string.Equals(resolvedSchema, manifest.SchemaVersion, StringComparison.OrdinalIgnoreCase))
                    return new BackupVerification(false, displayPath, resolvedVersion, resolvedSchema, resolvedCompany,
                        ParseDate(manifest.CreatedAt), "Backup manifest schema does not match the database schema.", isLegacy, legacyWarning, IsEncrypted: isEncrypted);
                if (!string.IsNullOrWhiteSpace(manifest.Company) && !string.Equals(resolvedCompany, manifest.Company, StringComparison.Ordinal))
                    return new BackupVerification(false, displayPath, resolvedVersion, resolvedSchema, resolvedCompany,
                        ParseDate(manifest.CreatedAt), "Backup manifest company does not match the database company.", isLegacy, legacyWarning, IsEncrypted: isEncrypted);
            }

            // Uses the manifest's creation time when it parses, otherwise the file's last write
            // time.
            var createdAt = ParseDate(manifest?.CreatedAt) ?? File.GetLastWriteTime(displayPath);
            string message;
            if (isLegacy)
            {
                message = $"Legacy backup verified. Company: {(string.IsNullOrWhiteSpace(resolvedCompany) ? "Not set" : resolvedCompany)}; schema {resolvedSchema}; version {resolvedVersion}. {legacyWarning}";
            }
            else if (isEncrypted)
            {
                message = $"Encrypted backup verified successfully. AES-256 encryption, HMAC-SHA256 authentication, and inner SHA-256 file inventory all passed. Company: {(string.IsNullOrWhiteSpace(resolvedCompany) ? "Not set" : resolvedCompany)}; schema {resolvedSchema}; version {resolvedVersion}.";
            }
            else
            {
                message = $"Unencrypted legacy-format backup verified successfully. Database, Files, CompanyAssets, and Reports payload inventory passed SHA-256 verification. Company: {(string.IsNullOrWhiteSpace(resolvedCompany) ? "Not set" : resolvedCompany)}; schema {resolvedSchema}; version {resolvedVersion}. {legacyWarning}";
            }

            return new BackupVerification(true, displayPath, resolvedVersion, resolvedSchema, resolvedCompany, createdAt,
                message, isLegacy, legacyWarning, IsEncrypted: isEncrypted);
        }
        catch (Exception ex)
        {
            return new BackupVerification(false, displayPath, "", "", "", null, ex.Message, IsEncrypted: isEncrypted);
        }
        finally
        {
            TryDeleteDirectory(stagingDir);
        }
    }

    /// <summary>
    /// Restores without a credential, relying on registered or locally stored keys for encrypted
    /// packages.
    /// </summary>
    public static RestoreResult RestoreBackup(string path)
    {
        return RestoreBackup(path, null);
    }

    /// <summary>
    /// Whole-company restore. It needs administrator rights and write permission, verifies the
    /// chosen backup, then makes and verifies a safety backup before replacing anything. The safety
    /// backup goes through CreateBackup, so nothing is replaced unless a current Backup Recovery
    /// Credential is configured.
    /// </summary>
    public static RestoreResult RestoreBackup(string path, string? backupRecoveryPin)
    {
        PermissionService.DemandAdministrator("restore a company backup", null);
        LicenseService.EnsureWriteAllowed("restoring a company backup");

        // Verify before replacing anything.
        var verification = VerifyBackup(path, backupRecoveryPin);
        if (!verification.IsValid)
            throw new InvalidOperationException("Backup verification failed. " + verification.Message);

        // Safety backup of the current company.
        var safetyBackupPath = CreateBackup("PreRestoreSafety");
        var safetyVerification = VerifyBackup(safetyBackupPath);
        if (!safetyVerification.IsValid)
            throw new InvalidOperationException("IxvoLor stopped before restore because the pre-restore safety backup could not be verified. Your current company was not replaced. " + safetyVerification.Message);

        try
        {
            // RestoreCore re-verifies, stages and swaps, and undoes its own file moves if a swap
            // or a post-swap check fails.
            var restoreCore = RestoreCore(path, CurrentPaths, backupRecoveryPin);

            // The database layer and seed data are rerun against the restored file. A failure here
            // is also handled by the rollback below.
            Data.Database.Initialize();
            Data.SeedData.EnsureSeedData();

            // Points the logo setting at whichever company_logo.* file the restore brought back,
            // or clears it when there is none, so the setting never names a logo of the replaced
            // company.
            var restoredLogoFiles = Directory.Exists(AppPaths.CompanyAssetsDirectory)
                ? Directory.GetFiles(AppPaths.CompanyAssetsDirectory, "company_logo.*", SearchOption.TopDirectoryOnly)
                : [];
            var restoredLogo = restoredLogoFiles.FirstOrDefault();
            SettingsService.Set("CompanyLogoPath", string.IsNullOrWhiteSpace(restoredLogo) ? "" : restoredLogo);
            SettingsService.Set("LastRestoreAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            SettingsService.Set("LastRestoreSource", path);
            SettingsService.Set("LastRestoreSafetyBackup", safetyBackupPath);
            AuditService.Log("RESTORE", "Backup", Path.GetFileName(path), $"Restored from {path}; pre-restore safety backup {safetyBackupPath}; whole-company staged restore");

            // Joins the verification warning and RestoreCore's cleanup warning with a space,
            // skipping empty ones.
            var warning = string.Join(" ", new[] { verification.RestoreWarning, restoreCore.Warning }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            return new RestoreResult(path, safetyBackupPath, verification, warning);
        }
        catch (Exception restoreEx)
        {
            // The swap is transaction-shaped: a failure before the swap leaves old
            // directories/files in place, while failure during the swap is rolled
            // back inside RestoreCore. After any unexpected database error, however,
            // put the verified pre-restore company back immediately so the user is
            // never left in a half-replaced state.
            try
            {
                // The safety backup is verified again before use. If that or its restore fails,
                // both exceptions are kept together in an AggregateException.
                var rollbackSafetyVerification = VerifyBackup(safetyBackupPath);
                if (!rollbackSafetyVerification.IsValid)
                    throw new InvalidOperationException("The pre-restore safety backup no longer verifies: " + rollbackSafetyVerification.Message);

                // A null credential makes DecryptBackup fall back to the locally stored master
                // key, the one CreateBackup used for this safety backup.
                RestoreCore(safetyBackupPath, CurrentPaths, null);
                Data.Database.Initialize();
                Data.SeedData.EnsureSeedData();
            }
            catch (Exception rollbackEx)
            {
                throw new InvalidOperationException("Restore failed AND IxvoLor could not automatically restore the verified pre-restore safety backup. Do not continue entering data in this company until recovery is completed. Safety backup: " + safetyBackupPath, new AggregateException(restoreEx, rollbackEx));
            }

            // Reached only after the safety backup was put back. The original restore error stays
            // attached as the inner exception.
            throw new InvalidOperationException("Restore failed. IxvoLor successfully put the verified pre-restore safety backup back in place, so the company was returned to its pre-restore state. Safety backup: " + safetyBackupPath + "\n\nOriginal restore error: " + restoreEx.Message, restoreEx);
        }
    }

    /// <summary>
    /// Newest .pbbackup or .db file in the backups folder by last write time, or null when there is
    /// none. Other extensions are ignored.
    /// </summary>
    public static string? GetLatestBackupPath()
    {
        AppPaths.EnsureDirectories();
        return Directory.GetFiles(AppPaths.BackupsDirectory, "*.*", SearchOption.TopDirectoryOnly)
            .Where(p => string.Equals(Path.GetExtension(p), ".pbbackup", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Path.GetExtension(p), ".db", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();
    }

    /// <summary>
    /// Runs RestoreCore on an explicit path set with no credential, so registered material unlocks
    /// encrypted packages.
    /// </summary>
    internal static RestoreCoreResult RestoreCoreForTests(string path, BackupPathSet paths)
        => RestoreCore(path, paths, null);

    /// <summary>
    /// Core restore for both normal restores and rollbacks. It verifies again, extracts into a temp
    /// Stage folder laid out like the live data, verifies the staged database, copies each staged
    /// item beside its live location, then swaps all items in a fixed order. Afterwards the live
    /// database is compared byte for byte and re-verified, and each folder is hash-compared with
    /// its stage.
    /// </summary>
    private static RestoreCoreResult RestoreCore(string path, BackupPathSet paths, string? recoveryPin)
    {
        // Verification is repeated here because the file may have changed since the caller's
        // check.
        var verification = VerifyBackup(path, recoveryPin);
        if (!verification.IsValid)
            throw new InvalidOperationException("Backup verification failed immediately before restore. " + verification.Message);

        EnsureDirectories(paths);

        var stagingDir = Path.Combine(Path.GetTempPath(), "IxvoLorRestore_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDir);

        try
        {
            var stageRoot = Path.Combine(stagingDir, "Stage");
            var stageDb = Path.Combine(stageRoot, "ixvolor.db");
            var stageFiles = Path.Combine(stageRoot, "Files");
            var stageCompanyAssets = Path.Combine(stageRoot, "CompanyAssets");
            var stageReports = Path.Combine(stageRoot, "Reports");

            // All three folders are created even when the backup has none. A backup lacking a
            // folder then leaves that live folder empty after restore instead of keeping newer
            // files.
            Directory.CreateDirectory(stageRoot);
            Directory.CreateDirectory(stageFiles);
            Directory.CreateDirectory(stageCompanyAssets);
            Directory.CreateDirectory(stageReports);

            if (string.Equals(Path.GetExtension(path), ".pbbackup", StringComparison.OrdinalIgnoreCase))
            {
                var payloadZipPath = path;
                var decryptedPayloadZip = Path.Combine(stagingDir, "decrypted-payload.zip");
                // An encrypted package is decrypted into the staging folder first. An unencrypted
                // package is read straight from its own path.
                if (IsEncryptedBackup(path))
                {
                    BackupRecoveryMasterMaterial? recoveryMaterial = null;
                    BackupEncryptionMaterial? explicitMaterial = null;
                    if (TestRecoveryMaterials.TryGetValue(path, out var testRecoveryMaterial))
                        recoveryMaterial = testRecoveryMaterial;
                    if (TestEncryptionMaterials.TryGetValue(path, out var testMaterial))
                        explicitMaterial = testMaterial;
                    DecryptBackup(path, decryptedPayloadZip, recoveryPin, recoveryMaterial, explicitMaterial);
                    payloadZipPath = decryptedPayloadZip;
                }
                using var zip = ZipFile.OpenRead(payloadZipPath);
                // manifest.json is skipped. Every other entry must be an allowed path, and its
                // forward slashes are converted so it lands in the matching Stage subfolder.
                foreach (var entry in ValidateZipEntryNames(zip))
                {
                    if (string.Equals(entry.Key, "manifest.json", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!IsAllowedPayloadPath(entry.Key))
                        throw new InvalidOperationException("Unsupported backup payload path: " + entry.Key);
                    var destination = Path.Combine(stageRoot, entry.Key.Replace('/', Path.DirectorySeparatorChar));
                    ExtractEntryStrict(entry.Value, destination);
                }
            }
            else if (string.Equals(Path.GetExtension(path), ".db", StringComparison.OrdinalIgnoreCase))
            {
                // A bare .db backup becomes the staged database, leaving the three staged folders
                // empty.
                CopyFileStrict(path, stageDb);
            }
            else
            {
                throw new InvalidOperationException("Unsupported backup format.");
            }

            if (!File.Exists(stageDb))
                throw new InvalidOperationException("The staged restore does not contain ixvolor.db.");

            var stagedDb = VerifySqliteDatabase(stageDb);
            if (!stagedDb.IsValid)
                throw new InvalidOperationException("Staged database verification failed. " + stagedDb.Message);

            // One random token names every .restore-incoming- and .restore-previous- path of this
            // run, so leftovers from different restores cannot collide.
            var token = Guid.NewGuid().ToString("N");
            var states = new List<SwapState>();

            // Order matters: the database, then its -wal and -shm side files, then the three
            // folders. RollbackSwaps walks this list backwards.
            PrepareIncomingFile(stageDb, paths.DatabaseFile, token, states);
            PrepareRetireOnlyFile(paths.DatabaseFile + "-wal", token, states);
            PrepareRetireOnlyFile(paths.DatabaseFile + "-shm", token, states);
            PrepareIncomingDirectory(stageFiles, paths.FilesDirectory, token, states);
            PrepareIncomingDirectory(stageCompanyAssets, paths.CompanyAssetsDirectory, token, states);
            PrepareIncomingDirectory(stageReports, paths.ReportsDirectory, token, states);

            // Releases pooled SQLite connections so the live database file is not held open when
            // it is renamed.
            SqliteConnection.ClearAllPools();

            try
            {
                // Each swap sets its OriginalMoved and IncomingMoved flags as it goes, so after a
                // failure at any step the rollback knows exactly which moves to undo.
                foreach (var state in states)
                    ApplySwap(state);

                RequireFilesEqual(stageDb, paths.DatabaseFile, "Restored live database");
                var liveDb = VerifySqliteDatabase(paths.DatabaseFile);
                if (!liveDb.IsValid)
                    throw new InvalidOperationException("Restored live database failed verification. " + liveDb.Message);
                RequireDirectoriesEqual(stageFiles, paths.FilesDirectory, "Files");
                RequireDirectoriesEqual(stageCompanyAssets, paths.CompanyAssetsDirectory, "CompanyAssets");
                RequireDirectoriesEqual(stageReports, paths.ReportsDirectory, "Reports");
            }
            catch (Exception applyEx)
            {
                // Rollback failures are collected rather than thrown one by one, so every item is
                // attempted. They are then reported together with the original error.
                var rollbackFailures = RollbackSwaps(states);
                if (rollbackFailures.Count > 0)
                    throw new InvalidOperationException("Restore replacement failed and the immediate file-system rollback also failed.", new AggregateException([applyEx, .. rollbackFailures]));

                throw new InvalidOperationException("Restore replacement failed before completion. IxvoLor put the original live database and folders back in place.", applyEx);
            }

            // Runs only after a fully verified swap. A cleanup failure becomes a warning, since
            // the restored company is already in place.
            var cleanupFailures = CleanupPreviousStates(states);
            return new RestoreCoreResult(cleanupFailures.Count == 0
                ? ""
                : "Restore completed and verified, but IxvoLor could not remove one or more temporary pre-restore folders/files. The restored company is coherent. Close IxvoLor before manually removing the paths listed in the error log: "
                  + string.Join(" | ", cleanupFailures.Select(x => x.Message)));
        }
        finally
        {
            TryDeleteDirectory(stagingDir);
            // Injected failure hooks last for one restore only.
            TestSwapFailurePredicate = null;
            TestRollbackFailurePredicate = null;
        }
    }

    /// <summary>
    /// Copies the live database into a new file through SQLite's online backup between two unpooled
    /// connections, then checks that the result can be reopened.
    /// </summary>
    private static void CreateDatabaseSnapshot(string sourceDatabase, string snapshot)
    {
        if (!File.Exists(sourceDatabase))
            throw new FileNotFoundException("IxvoLor company database could not be found for backup.", sourceDatabase);

        // Snapshot from the live connection instead of copying SQLite's main file
        // byte-for-byte. SQLite WAL mode can contain committed transactions that are
        // not in ixvolor.db yet; backing up the live connection makes the snapshot
        // point-in-time safe without locking users out of IxvoLor.
        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = sourceDatabase,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };

        var snapshotBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = snapshot,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };

        using (var source = new SqliteConnection(sourceBuilder.ToString()))
        using (var destination = new SqliteConnection(snapshotBuilder.ToString()))
        {
            source.Open();
            destination.Open();
            // Copies the source connection's main database into the destination file.
            source.BackupDatabase(destination);
            destination.Close();
            source.Close();
        }

        // Close pooled SQLite handles so the snapshot can be copied and so
        // FileShare-shared copies can open it unambiguously.
        SqliteConnection.ClearAllPools();

        // Confirm the finished snapshot can be reopened through the same shared
        // read path that backup packaging uses.
        using var finalSnapshotPreflight = OpenSharedReadWithRetry(snapshot);
    }

    /// <summary>
    /// Reads three values by key. Company and version may come back empty, but an empty schema
    /// version throws because the manifest and verification both depend on it. A missing table
    /// makes the query itself throw.
    /// </summary>
    private static (string Schema, string Company, string Version) ReadDatabaseMetadata(string databasePath)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        connection.Open();

        using var schemaCmd = connection.CreateCommand();
        schemaCmd.CommandText = "SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion'";
        var schema = schemaCmd.ExecuteScalar()?.ToString() ?? "";

        using var companyCmd = connection.CreateCommand();
        companyCmd.CommandText = "SELECT Value FROM Settings WHERE Key='Company'";
        var company = companyCmd.ExecuteScalar()?.ToString() ?? "";

        using var versionCmd = connection.CreateCommand();
        versionCmd.CommandText = "SELECT Value FROM Settings WHERE Key='Version'";
        var version = versionCmd.ExecuteScalar()?.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(schema))
            throw new InvalidOperationException("IxvoLor database is missing its schema version metadata.");

        return (schema, company, version);
    }

    /// <summary>
    /// Never throws. A missing SchemaInfo or Settings table, a failed integrity_check, or any
    /// exception all come back as IsValid false with a message.
    /// </summary>
    private static SqliteVerification VerifySqliteDatabase(string dbPath)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
            connection.Open();

            using var tableCheck = connection.CreateCommand();
            tableCheck.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('SchemaInfo','Settings')";
            // Counts the two required tables. Any result other than 2 means at least one is
            // absent.
            var requiredTables = Convert.ToInt32(tableCheck.ExecuteScalar() ?? 0);
            if (requiredTables != 2)
                return new SqliteVerification(false, "", "", "", "The selected database is not a complete IxvoLor company database.");

            using var integrity = connection.CreateCommand();
            integrity.CommandText = "PRAGMA integrity_check;";
            // integrity_check returns the single row "ok" for a healthy file. Otherwise the first
            // reported problem becomes the message.
            var result = integrity.ExecuteScalar()?.ToString() ?? "";
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                return new SqliteVerification(false, "", "", "", "SQLite integrity check failed: " + result);

            var metadata = ReadDatabaseMetadata(dbPath);
            return new SqliteVerification(true, metadata.Schema, metadata.Company, metadata.Version, "SQLite integrity check passed.");
        }
        catch (Exception ex)
        {
            return new SqliteVerification(false, "", "", "", ex.Message);
        }
    }

    /// <summary>
    /// Streams one source file into a new zip entry while computing its SHA-256 and byte count in
    /// the same pass, so the manifest describes exactly the bytes written.
    /// </summary>
    private static BackupManifestEntry AddFileToZip(ZipArchive zip, string sourcePath, string entryName)
    {
        var normalized = NormalizeArchivePath(entryName);
        using var input = zip.CreateEntry(normalized, CompressionLevel.Optimal).Open();
        using var inputFile = OpenSharedReadWithRetry(sourcePath);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[MaxHeaderLength];
        long length = 0;
        int read;
        while ((read = inputFile.Read(buffer, 0, buffer.Length)) > 0)
        {
            input.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
            length += read;
        }
        return new BackupManifestEntry { Path = normalized, Length = length, Sha256 = Convert.ToHexString(hash.GetHashAndReset()) };
    }

    /// <summary>
    /// Opens a file for reading while other processes may still read, write or delete it. It
    /// retries up to 40 times with 100 ms pauses, about four seconds, on IOException or
    /// UnauthorizedAccessException, then throws with the last error attached.
    /// </summary>
    private static FileStream OpenSharedReadWithRetry(string path)
    {
        // ClearAllPools should close pooled SQLite handles, but Windows can still
        // report a transient IOException while a just-closed handle is released.
        Exception? lastError = null;
        for (int attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                return new FileStream(path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    bufferSize: MaxHeaderLength,
                    FileOptions.SequentialScan);
            }
            catch (IOException ex)
            {
                lastError = ex;
                Thread.Sleep(100);
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
                Thread.Sleep(100);
            }
        }

        throw new IOException("IxvoLor could not open this file for backup packaging: " + path, lastError);
    }

    /// <summary>
    /// Adds every file under a folder, recursively, named as the prefix plus the relative path with
    /// forward slashes, for example Files/sub/a.pdf. Files are sorted ignoring case so zip and
    /// manifest order are stable. A missing folder adds no entries.
    /// </summary>
    private static IReadOnlyList<BackupManifestEntry> AddDirectory(ZipArchive zip, string sourceDirectory, string prefix)
    {
        var added = new List<BackupManifestEntry>();
        if (!Directory.Exists(sourceDirectory))
            return added;

        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var relative = Path.GetRelativePath(sourceDirectory, file).Replace(Path.DirectorySeparatorChar, '/');
            added.Add(AddFileToZip(zip, file, prefix.TrimEnd('/') + "/" + relative));
        }
        return added;
    }

    /// <summary>
    /// Maps normalized entry names to entries, ignoring case. Folder entries (empty Name, trailing
    /// slash) are skipped. Two names that normalize to the same key, such as Files\a.txt and
    /// files/A.TXT, throw.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> ValidateZipEntryNames(ZipArchive zip)
    {
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith('/')) continue;
            var normalized = NormalizeArchivePath(entry.FullName);
            if (!entries.TryAdd(normalized, entry))
                throw new InvalidOperationException("Backup package contains a duplicate entry path: " + normalized);
        }
        return entries;
    }

    /// <summary>
    /// Turns backslashes into slashes and strips leading slashes. It then rejects empty results,
    /// rooted inputs, and any segment that is blank, '.' or '..'. For example Files//a.txt fails on
    /// its blank segment and Files/../x fails on '..'.
    /// </summary>
    private static string NormalizeArchivePath(string value)
    {
        var normalized = (value ?? "").Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized))
            throw new InvalidOperationException("Backup package contains an empty path.");
        if (Path.IsPathRooted(value ?? "") ||
            normalized.Split('/').Any(part => part == ".." || part == "." || string.IsNullOrWhiteSpace(part)))
            throw new InvalidOperationException("Backup package contains an unsafe path: " + value);
        return normalized;
    }

    /// <summary>
    /// Allows only the database at the root and files inside the three component folders. Anything
    /// else is rejected, including a bare Files entry with no slash.
    /// </summary>
    private static bool IsAllowedPayloadPath(string normalized)
        => string.Equals(normalized, "ixvolor.db", StringComparison.OrdinalIgnoreCase)
           || normalized.StartsWith("Files/", StringComparison.OrdinalIgnoreCase)
           || normalized.StartsWith("CompanyAssets/", StringComparison.OrdinalIgnoreCase)
           || normalized.StartsWith("Reports/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decompresses an entry and returns its length and uppercase hex SHA-256, the same form
    /// AddFileToZip recorded.
    /// </summary>
    private static (long Length, string Hash) HashZipEntry(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[MaxHeaderLength];
        long length = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            length += read;
        }
        return (length, Convert.ToHexString(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Creates the parent folder, overwrites any existing file, and flushes to disk before
    /// returning so later hashing and renames see the complete file.
    /// </summary>
    private static void ExtractEntryStrict(ZipArchiveEntry entry, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("Backup extraction target has no parent directory."));
        using var input = entry.Open();
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        output.Flush(true);
    }

    private static void CopyFileStrict(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("Backup destination has no parent directory."));
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        output.Flush(true);
    }

    /// <summary>
    /// Copies every file recursively. The destination is created even when the source is missing,
    /// so an absent staged folder still becomes an empty incoming folder.
    /// </summary>
    private static void CopyDirectoryStrict(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        if (!Directory.Exists(source))
            return;

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            CopyFileStrict(file, target);
        }
    }

    /// <summary>
    /// Copies the staged database to the live path plus .restore-incoming- and the token, beside
    /// the live file. It confirms the copy matches byte for byte and passes SQLite verification
    /// before registering the swap. Nothing live is moved yet.
    /// </summary>
    private static void PrepareIncomingFile(string source, string live, string token, List<SwapState> states)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(live) ?? throw new InvalidOperationException("Live database has no parent directory."));
        var incoming = live + ".restore-incoming-" + token;
        var previous = live + ".restore-previous-" + token;

        CopyFileStrict(source, incoming);
        RequireFilesEqual(source, incoming, "Incoming restore database");
        var incomingVerification = VerifySqliteDatabase(incoming);
        if (!incomingVerification.IsValid)
            throw new InvalidOperationException("Incoming restore database failed verification. " + incomingVerification.Message);

        states.Add(new SwapState { LivePath = live, IncomingPath = incoming, PreviousPath = previous, IsDirectory = false });
    }

    private static void PrepareRetireOnlyFile(string live, string token, List<SwapState> states)
    {
        // The live file is moved aside without a replacement, so no stale SQLite
        // side file stays next to the restored database.
        states.Add(new SwapState { LivePath = live, IncomingPath = null, PreviousPath = live + ".restore-previous-" + token, IsDirectory = false });
    }

    /// <summary>
    /// Works like PrepareIncomingFile for a folder: it copies the whole staged folder beside the
    /// live one and hash-compares the copy before registering it.
    /// </summary>
    private static void PrepareIncomingDirectory(string source, string live, string token, List<SwapState> states)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(live) ?? throw new InvalidOperationException("Live directory has no parent directory."));
        var incoming = live + ".restore-incoming-" + token;
        var previous = live + ".restore-previous-" + token;

        CopyDirectoryStrict(source, incoming);
        RequireDirectoriesEqual(source, incoming, Path.GetFileName(live));

        states.Add(new SwapState { LivePath = live, IncomingPath = incoming, PreviousPath = previous, IsDirectory = true });
    }

    /// <summary>
    /// Moves the live item aside to PreviousPath if it exists, then moves the incoming item into
    /// place if there is one. A missing live item is simply filled from incoming, and a retire-only
    /// item just leaves the live path.
    /// </summary>
    private static void ApplySwap(SwapState state)
    {
        if (TestSwapFailurePredicate?.Invoke(state.LivePath) == true)
            throw new IOException("Regression-injected restore swap failure for " + state.LivePath);

        if (state.IsDirectory)
        {
            if (Directory.Exists(state.LivePath))
            {
                Directory.Move(state.LivePath, state.PreviousPath);
                // The flag is set only after the move succeeds, so rollback never tries to return
                // an item that was not moved.
                state.OriginalMoved = true;
            }

            if (state.IncomingPath is not null)
            {
                Directory.Move(state.IncomingPath, state.LivePath);
                state.IncomingMoved = true;
            }
        }
        else
        {
            if (File.Exists(state.LivePath))
            {
                File.Move(state.LivePath, state.PreviousPath);
                state.OriginalMoved = true;
            }

            if (state.IncomingPath is not null)
            {
                File.Move(state.IncomingPath, state.LivePath);
                state.IncomingMoved = true;
            }
        }
    }

    /// <summary>
    /// Undoes swaps newest first. For each item, a moved-in replacement is deleted from the live
    /// path, then the parked original is renamed back. Example: if the Files swap parked the old
    /// folder but failed before moving the new one in, only OriginalMoved is true, so the old
    /// folder just moves back.
    /// </summary>
    private static List<Exception> RollbackSwaps(IReadOnlyList<SwapState> states)
    {
        var failures = new List<Exception>();

        foreach (var state in states.Reverse())
        {
            try
            {
                if (TestRollbackFailurePredicate?.Invoke(state.LivePath) == true)
                    throw new IOException("Regression-injected restore rollback failure for " + state.LivePath);

                if (state.IncomingMoved)
                {
                    if (state.IsDirectory)
                    {
                        if (Directory.Exists(state.LivePath))
                            DeleteDirectoryStrict(state.LivePath);
                    }
                    else if (File.Exists(state.LivePath))
                    {
                        File.Delete(state.LivePath);
                    }
                }

                if (state.OriginalMoved)
                {
                    if (state.IsDirectory)
                    {
                        if (Directory.Exists(state.PreviousPath))
                            Directory.Move(state.PreviousPath, state.LivePath);
                    }
                    else if (File.Exists(state.PreviousPath))
                    {
                        File.Move(state.PreviousPath, state.LivePath);
                    }
                }
            }
            catch (Exception ex)
            {
                failures.Add(new IOException("Rollback failed for " + state.LivePath + ": " + ex.Message, ex));
            }
        }

        return failures;
    }

    /// <summary>
    /// Deletes the parked originals and any incoming copies that were never moved. Failures are
    /// collected with their path so they can be shown to the user.
    /// </summary>
    private static List<Exception> CleanupPreviousStates(IEnumerable<SwapState> states)
    {
        var failures = new List<Exception>();

        foreach (var state in states)
        {
            try
            {
                if (state.IsDirectory)
                {
                    if (Directory.Exists(state.PreviousPath)) DeleteDirectoryStrict(state.PreviousPath);
                    if (state.IncomingPath is not null && Directory.Exists(state.IncomingPath)) DeleteDirectoryStrict(state.IncomingPath);
                }
                else
                {
                    if (File.Exists(state.PreviousPath)) File.Delete(state.PreviousPath);
                    if (state.IncomingPath is not null && File.Exists(state.IncomingPath)) File.Delete(state.IncomingPath);
                }
            }
            catch (Exception ex)
            {
                failures.Add(new IOException(state.PreviousPath + ": " + ex.Message, ex));
            }
        }
        return failures;
    }

    /// <summary>
    /// Checks existence and length first, which is cheap, then compares full SHA-256 hashes of both
    /// files.
    /// </summary>
    private static void RequireFilesEqual(string expected, string actual, string label)
    {
        var expectedInfo = new FileInfo(expected);
        var actualInfo = new FileInfo(actual);
        if (!expectedInfo.Exists || !actualInfo.Exists || expectedInfo.Length != actualInfo.Length)
            throw new InvalidOperationException(label + " verification failed because file lengths differ.");

        using var left = new FileStream(expected, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var right = new FileStream(actual, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var leftHash = SHA256.HashData(left);
        var rightHash = SHA256.HashData(right);
        if (!CryptographicOperations.FixedTimeEquals(leftHash, rightHash))
            throw new InvalidOperationException(label + " verification failed because SHA-256 hashes differ.");
    }

    /// <summary>
    /// Compares maps of relative path to hash: the file counts must be equal and every expected
    /// file must be present with the same hash. With equal counts, no extra file can exist.
    /// </summary>
    private static void RequireDirectoriesEqual(string expected, string actual, string label)
    {
        var expectedHashes = DirectoryHashMap(expected);
        var actualHashes = DirectoryHashMap(actual);
        if (expectedHashes.Count != actualHashes.Count)
            throw new InvalidOperationException(label + " restore verification failed because file counts differ.");
        foreach (var item in expectedHashes)
        {
            if (!actualHashes.TryGetValue(item.Key, out var actualHash) || !string.Equals(item.Value, actualHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(label + " restore verification failed for " + item.Key + ".");
        }
    }

    /// <summary>
    /// A missing root gives an empty map, so a missing folder and an empty folder compare as equal.
    /// </summary>
    private static Dictionary<string, string> DirectoryHashMap(string root)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(root)) return result;
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            result[relative] = Convert.ToHexString(SHA256.HashData(stream));
        }
        return result;
    }

    /// <summary>
    /// Retries deletion up to 10 times, 100 ms apart, for files briefly held by other handles. A
    /// file that does not exist is not an error.
    /// </summary>
    private static void DeleteFileStrict(string path)
    {
        if (!File.Exists(path)) return;
        Exception? lastError = null;
        for (int i = 0; i < 10; i++)
        {
            try { File.Delete(path); return; }
            catch (IOException ex) { lastError = ex; Thread.Sleep(100); }
            catch (UnauthorizedAccessException ex) { lastError = ex; Thread.Sleep(100); }
        }
        throw new IOException("IxvoLor could not remove an invalid backup package: " + path, lastError);
    }

    /// <summary>
    /// Recursive folder deletion with the same 10-try, 100 ms retry as DeleteFileStrict. Used
    /// during rollback and cleanup, where a failure must be reported.
    /// </summary>
    private static void DeleteDirectoryStrict(string path)
    {
        if (!Directory.Exists(path)) return;
        Exception? lastError = null;
        for (int i = 0; i < 10; i++)
        {
            try { Directory.Delete(path, recursive: true); return; }
            catch (IOException ex) { lastError = ex; Thread.Sleep(100); }
            catch (UnauthorizedAccessException ex) { lastError = ex; Thread.Sleep(100); }
        }
        throw new IOException("IxvoLor could not remove directory during restore: " + path, lastError);
    }

    /// <summary>
    /// Creates every folder in the path set and leaves existing ones as they are.
    /// </summary>
    private static void EnsureDirectories(BackupPathSet paths)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        Directory.CreateDirectory(paths.BackupsDirectory);
        Directory.CreateDirectory(paths.FilesDirectory);
        Directory.CreateDirectory(paths.ReportsDirectory);
        Directory.CreateDirectory(paths.CompanyAssetsDirectory);
    }

    /// <summary>
    /// Null or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseDate(string value) => DateTime.TryParse(value, out var parsed) ? parsed : null;

    /// <summary>
    /// Best-effort cleanup of temp folders. Any error is ignored so cleanup cannot hide the real
    /// outcome.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { }
    }

    /// <summary>
    /// Turns the payload zip into a package. The zip is encrypted with AES-256-CBC into a temp
    /// file, and the random 64-byte key bundle is wrapped with AES-GCM under the 32-byte master
    /// key. The output holds the magic bytes, a 4-byte little-endian header length, the JSON
    /// header, the ciphertext and a 32-byte HMAC-SHA256 tag.
    /// </summary>
    private static void EncryptInnerZip(string innerZip, string destination, BackupRecoveryMasterMaterial material)
    {
        if (material.MasterKey.Length != KeyBundleLength / 2)
            throw new InvalidOperationException("Backup recovery master key length is invalid.");
        // Fresh per-backup encryption and authentication keys are generated,
        // then wrapped with AES-256-GCM under the explicit/local v4 recovery
        // master key. The Backup Recovery Credential remains a separate
        // credential rather than the restore key itself.
        var tempDir = Path.Combine(Path.GetTempPath(), "IxvoLorEncrypt_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            var cipherPath = Path.Combine(tempDir, "payload.bin");
            var bundle = RandomNumberGenerator.GetBytes(KeyBundleLength);
            var encryptionKey = bundle[..PayloadMacLength];
            var authenticationKey = bundle[PayloadMacLength..KeyBundleLength];
            // Random 16-byte CBC IV. It is stored in the header and also covered by the HMAC.
            var iv = RandomNumberGenerator.GetBytes(16);

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = encryptionKey;
                aes.IV = iv;
                using var plainInput = new FileStream(innerZip, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var cipherOutput = new FileStream(cipherPath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var crypto = new CryptoStream(cipherOutput, aes.CreateEncryptor(), CryptoStreamMode.Write);
                // PKCS7 padding always adds 1 to 16 bytes, so a 1000-byte zip gives 1008 bytes of
                // ciphertext and a 1024-byte zip gives 1040. The real length is read back from the
                // temp file below.
                plainInput.CopyTo(crypto);
                crypto.FlushFinalBlock();
                cipherOutput.Flush(true);
            }

            // Random 12-byte nonce for the GCM wrap of the bundle, paired with a 16-byte tag.
            var bundleNonce = RandomNumberGenerator.GetBytes(12);
            var wrappedBundle = new byte[bundle.Length];
            var tag = new byte[16];
            using (var wrap = new AesGcm(material.MasterKey, tag.Length))
                wrap.Encrypt(bundleNonce, bundle, wrappedBundle, tag, WrapAadV4);

            // The envelope's iteration count, salt, nonce, wrapped master key and tag are copied
            // into the header, so a credential alone can later recover the master key through
            // PortableEnvelopeFromHeader.
            var encryptedPortableEnvelope = material.PortableEnvelope;
            var header = new EncryptedBackupHeader
            {
                FormatVersion = 4,
                CredentialKind = "BackupRecoveryCredentialV2",
                CredentialKdf = "PBKDF2-SHA256-" + encryptedPortableEnvelope.KdfIterations,
                WrapNonce = Convert.ToBase64String(bundleNonce),
                WrappedKeyBundle = Convert.ToBase64String(wrappedBundle),
                WrapTag = Convert.ToBase64String(tag),
                RecoveryKdfIterations = encryptedPortableEnvelope.KdfIterations,
                RecoverySalt = Convert.ToBase64String(encryptedPortableEnvelope.Salt),
                RecoveryNonce = Convert.ToBase64String(encryptedPortableEnvelope.Nonce),
                WrappedRecoveryMasterKey = Convert.ToBase64String(encryptedPortableEnvelope.WrappedMasterKey),
                RecoveryTag = Convert.ToBase64String(encryptedPortableEnvelope.Tag),
                PayloadIv = Convert.ToBase64String(iv),
                CiphertextLength = new FileInfo(cipherPath).Length,
                CreatedAt = DateTime.Now.ToString("O")
            };
            var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header);
            if (headerBytes.Length > MaxHeaderLength)
                throw new InvalidOperationException("Encrypted backup header is unexpectedly large.");

            // CreateNew fails if the destination already exists, so an existing package is never
            // overwritten.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(EncryptedMagic);
            // BinaryWriter writes the Int32 header length little-endian, and ReadEncryptedHeader
            // reads it back with BinaryReader.
            using (var lengthWriter = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
                lengthWriter.Write(headerBytes.Length);
            output.Write(headerBytes);

            // Encrypt-then-MAC: the digest covers the IV, the ciphertext length and
            // the complete ciphertext.
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, authenticationKey);
            var macPrefix = BuildPayloadMacPrefix(iv, header.CiphertextLength);
            hmac.AppendData(macPrefix);
            using (var cipherInput = new FileStream(cipherPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var buffer = new byte[128 * 1024];
                while (true)
                {
                    int read = cipherInput.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    output.Write(buffer, 0, read);
                    hmac.AppendData(buffer, 0, read);
                }
            }
            // The tag is the final 32 bytes. DecryptBackup expects it exactly at the ciphertext
            // offset plus CiphertextLength.
            output.Write(hmac.GetHashAndReset());
            output.Flush(true);
            // Wipes the plaintext key bundle once the package is complete.
            CryptographicOperations.ZeroMemory(bundle);
        }
        finally
        {
            TryDeleteDirectory(tempDir);
        }
    }

    /// <summary>
    /// Writes the decrypted payload zip of an encrypted package to destinationZip. It gets the
    /// 64-byte key bundle according to the format, checks the file length, authenticates the
    /// ciphertext into a temp copy, and only then decrypts that copy. Credential problems surface
    /// as BackupRecoveryPinRequiredException, and an altered payload as CryptographicException.
    /// </summary>
    private static void DecryptBackup(
        string source,
        string destinationZip,
        string? recoveryPin,
        BackupRecoveryMasterMaterial? explicitRecoveryMaterial = null,
        BackupEncryptionMaterial? explicitLegacyMaterial = null)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Validates magic, header size, format and KDF ranges, and leaves cipherOffset at the
        // first ciphertext byte.
        var header = ReadEncryptedHeader(input, out long cipherOffset);

        byte[] bundle;
        if (header.FormatVersion == 4)
        {
            byte[] masterKey;
            // Master key sources in priority order: material passed in, material registered for
            // this path, a supplied credential opened against the header's envelope, then the
            // locally stored key. The ToArray copies keep the wipe in the finally block from
            // destroying the caller's or registry's key.
            if (explicitRecoveryMaterial != null)
                masterKey = explicitRecoveryMaterial.MasterKey.ToArray();
            else if (TestRecoveryMaterials.TryGetValue(source, out var registeredRecoveryMaterial))
                masterKey = registeredRecoveryMaterial.MasterKey.ToArray();
            else if (!string.IsNullOrWhiteSpace(recoveryPin))
            {
                var envelope = PortableEnvelopeFromHeader(header);
                try { masterKey = BackupRecoveryCredentialService.RecoverMasterKey(recoveryPin, envelope); }
                catch (CryptographicException ex)
                {
                    throw new BackupRecoveryPinRequiredException(
                        "IxvoLor could not unlock this backup with the supplied Backup Recovery Credential. If the credential is correct, the recovery envelope may have been altered.", ex);
                }
            }
            else if (!BackupRecoveryCredentialService.TryGetRecoveryMasterKey(out masterKey))
            {
                throw new BackupRecoveryPinRequiredException(
                    "This encrypted IxvoLor backup requires the Backup Recovery Credential that protected it when it was created.");
            }

            // A GCM tag mismatch here means the master key did not wrap this bundle, or the header
            // was changed.
            try { bundle = UnwrapKeyBundleV4(header, masterKey); }
            catch (CryptographicException ex)
            {
                throw new BackupRecoveryPinRequiredException(
                    "This backup was protected by a different Backup Recovery Credential, or its encryption header has been altered. Enter the credential that protected this backup when it was created.", ex);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(masterKey);
            }
        }
        else
        {
        // Format 3 path, where the wrap key comes from a stored credential hash. Sources in
        // priority order: material passed in, registered material, a hash derived from a supplied
        // credential and this backup's salt, then local recovery-credential or Management PIN
        // material, each used only when its salt equals the backup's.
        BackupEncryptionMaterial legacyMaterial;
        if (explicitLegacyMaterial != null) legacyMaterial = explicitLegacyMaterial;
        else if (TestEncryptionMaterials.TryGetValue(source, out var registeredMaterial)) legacyMaterial = registeredMaterial;
        else
        {
            var backupSalt = Convert.FromBase64String(header.PinSalt);
            // A format 3 header with no CredentialKind is treated as a Management PIN backup.
            var legacyIsManagementPin = string.IsNullOrWhiteSpace(header.CredentialKind) ||
                                        header.CredentialKind.Equals("ManagementPin", StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(recoveryPin))
            {
                // Supplying a credential is an explicit cross-machine recovery
                // attempt. Derive from that supplied credential and its stored
                // per-backup salt instead of unconditionally using the current
                // local credential. If the sealed key bundle ultimately rejects
                // the derived hash, decryption fails with no fallback.
                var pinHash = legacyIsManagementPin
                    ? ManagementPinService.DeriveHashForBackup(recoveryPin, backupSalt)
                    : BackupRecoveryCredentialService.DeriveHashForBackup(recoveryPin, backupSalt);
                legacyMaterial = new BackupEncryptionMaterial(backupSalt, pinHash);
            }
            else if (!legacyIsManagementPin &&
                     BackupRecoveryCredentialService.TryGetBackupKeyMaterial(out var recoveryBackupSalt, out var recoveryPinHash) &&
                     recoveryBackupSalt.AsSpan().SequenceEqual(backupSalt))
            {
                // Automatic v3 fallback remains a current-device convenience.
                legacyMaterial = new BackupEncryptionMaterial(recoveryBackupSalt, recoveryPinHash);
            }
            else if (legacyIsManagementPin &&
                     ManagementPinService.TryGetBackupKeyMaterial(out var backupSalt2, out var pinHash2) &&
                     backupSalt2.AsSpan().SequenceEqual(backupSalt))
            {
                legacyMaterial = new BackupEncryptionMaterial(backupSalt2, pinHash2);
            }
            else
            {
                throw new BackupRecoveryPinRequiredException(
                    legacyIsManagementPin
                        ? "This is a legacy encrypted IxvoLor backup. Enter the Management PIN that protected the company when this backup was created."
                        : "This is a legacy encrypted IxvoLor backup. Enter the Backup Recovery Credential that protected the company when this backup was created.");
            }
        }

        try
        {
            // A derived key that does not match fails the GCM tag check. That failure becomes a
            // message naming the kind of credential the header expects.
            bundle = UnwrapKeyBundleV3(header, legacyMaterial.PinHash);
        }
        catch (CryptographicException ex)
        {
            throw new BackupRecoveryPinRequiredException(
                string.IsNullOrWhiteSpace(header.CredentialKind) ||
                header.CredentialKind.Equals("ManagementPin", StringComparison.OrdinalIgnoreCase)
                    ? "IxvoLor could not unlock this legacy backup with the supplied Management PIN. If the PIN is correct, the backup encryption header may have been altered."
                    : "IxvoLor could not unlock this legacy backup with the supplied Backup Recovery Credential. If the credential is correct, the backup encryption header may have been altered.", ex);
        }
        }

        try
        {
        var encryptionKey = bundle[..PayloadMacLength];
        var authenticationKey = bundle[PayloadMacLength..KeyBundleLength];
        var iv = Convert.FromBase64String(header.PayloadIv);
        // The layout must be exact: header end plus ciphertext plus the 32-byte tag must equal the
        // file length. For a 1008-byte ciphertext starting at offset 500, the file must be 1540
        // bytes. Truncated or extended files fail here.
        long authOffset = cipherOffset + header.CiphertextLength;
        if (header.CiphertextLength <= 0 || authOffset + 32 != input.Length)
            throw new InvalidDataException("Encrypted backup length does not match its authenticated header.");

        var tempDir = Path.Combine(Path.GetTempPath(), "IxvoLorDecrypt_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            var cipherPath = Path.Combine(tempDir, "payload.bin");
            // Reads exactly CiphertextLength bytes, copying them to a temp file while feeding the
            // HMAC, so the tag covers the same bytes that will be decrypted.
            input.Position = cipherOffset;
            using (var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, authenticationKey))
            {
                var macPrefix = BuildPayloadMacPrefix(iv, header.CiphertextLength);
                hmac.AppendData(macPrefix);
                using (var cipherOutput = new FileStream(cipherPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[128 * 1024];
                    long remaining = header.CiphertextLength;
                    while (remaining > 0)
                    {
                        int take = (int)Math.Min(buffer.Length, remaining);
                        int read = input.Read(buffer, 0, take);
                        if (read <= 0) throw new EndOfStreamException("Encrypted backup payload ended unexpectedly.");
                        cipherOutput.Write(buffer, 0, read);
                        hmac.AppendData(buffer, 0, read);
                        remaining -= read;
                    }
                    cipherOutput.Flush(true);
                }
                var expectedTag = hmac.GetHashAndReset();
                var storedTag = new byte[expectedTag.Length];
                if (input.Read(storedTag, 0, storedTag.Length) != storedTag.Length)
                    throw new EndOfStreamException("Encrypted backup authentication tag is incomplete.");
                // Constant-time comparison. Decryption is attempted only after this passes.
                if (!CryptographicOperations.FixedTimeEquals(expectedTag, storedTag))
                    throw new CryptographicException("Encrypted backup payload authentication failed. The file may be damaged or tampered with.");
            }

            // The authenticated temp copy is decrypted, not the package file, so bytes changed in
            // the package after the check are never read.
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = encryptionKey;
            aes.IV = iv;
            using var cipherInput = new FileStream(cipherPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var crypto = new CryptoStream(cipherInput, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var plainOutput = new FileStream(destinationZip, FileMode.Create, FileAccess.Write, FileShare.None);
            crypto.CopyTo(plainOutput);
            plainOutput.Flush(true);
        }
        finally
        {
            TryDeleteDirectory(tempDir);
        }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bundle);
        }
    }

    /// <summary>
    /// Rebuilds the portable recovery envelope from the header. It rejects an iteration count
    /// outside 100,000 to 5,000,000 and fields of the wrong size: salt under 16 bytes, nonce not
    /// 12, wrapped key not 32, tag not 16.
    /// </summary>
    private static BackupRecoveryPortableEnvelope PortableEnvelopeFromHeader(EncryptedBackupHeader header)
    {
        if (header.RecoveryKdfIterations < 100_000 || header.RecoveryKdfIterations > 5_000_000)
            throw new InvalidDataException("Encrypted backup recovery KDF settings are invalid.");
        var salt = Convert.FromBase64String(header.RecoverySalt);
        var nonce = Convert.FromBase64String(header.RecoveryNonce);
        var wrapped = Convert.FromBase64String(header.WrappedRecoveryMasterKey);
        var tag = Convert.FromBase64String(header.RecoveryTag);
        if (salt.Length < 16 || nonce.Length != 12 || wrapped.Length != PayloadMacLength || tag.Length != 16)
            throw new InvalidDataException("Encrypted backup recovery envelope is invalid.");
        return new BackupRecoveryPortableEnvelope(header.RecoveryKdfIterations, salt, nonce, wrapped, tag);
    }

    /// <summary>
    /// Checks the key and envelope sizes, then AES-GCM decrypts the 64-byte bundle with the v4
    /// label as associated data. A wrong key or an altered field fails the tag check and throws a
    /// CryptographicException.
    /// </summary>
    private static byte[] UnwrapKeyBundleV4(EncryptedBackupHeader header, byte[] masterKey)
    {
        if (masterKey.Length != KeyBundleLength / 2)
            throw new CryptographicException("Backup recovery master key length is invalid.");
        var nonce = Convert.FromBase64String(header.WrapNonce);
        var wrapped = Convert.FromBase64String(header.WrappedKeyBundle);
        var tag = Convert.FromBase64String(header.WrapTag);
        if (nonce.Length != 12 || wrapped.Length != KeyBundleLength || tag.Length != 16)
            throw new CryptographicException("Encrypted backup key bundle envelope is invalid.");
        var bundle = new byte[wrapped.Length];
        using var aes = new AesGcm(masterKey, tag.Length);
        aes.Decrypt(nonce, wrapped, tag, bundle, WrapAadV4);
        return bundle;
    }

    /// <summary>
    /// Derives a 32-byte wrap key with PBKDF2-SHA256 from the credential hash, the header salt and
    /// the header iteration count, which was range-checked when the header was read. It then
    /// GCM-unwraps the bundle with the v3 label, and wipes the derived key even when unwrapping
    /// throws.
    /// </summary>
    private static byte[] UnwrapKeyBundleV3(EncryptedBackupHeader header, byte[] pinHash)
    {
        var salt = Convert.FromBase64String(header.WrapSalt);
        var wrapKey = Rfc2898DeriveBytes.Pbkdf2(pinHash, salt, header.WrapKdfIterations, HashAlgorithmName.SHA256, PayloadMacLength);
        try
        {
            var nonce = Convert.FromBase64String(header.WrapNonce);
            var wrapped = Convert.FromBase64String(header.WrappedKeyBundle);
            var tag = Convert.FromBase64String(header.WrapTag);
            if (wrapped.Length != KeyBundleLength)
                throw new CryptographicException("Encrypted backup key bundle length is invalid.");
            var bundle = new byte[wrapped.Length];
            using var aes = new AesGcm(wrapKey, tag.Length);
            aes.Decrypt(nonce, wrapped, tag, bundle, WrapAadV3);
            return bundle;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    /// <summary>
    /// Prefix layout: the label bytes, the 16-byte IV, then the ciphertext length as an 8-byte
    /// little-endian long. Because the IV and length are bound in, changing either in the header
    /// fails authentication.
    /// </summary>
    private static byte[] BuildPayloadMacPrefix(byte[] iv, long cipherLength)
    {
        using var stream = new MemoryStream();
        stream.Write(PayloadMacLabel);
        stream.Write(iv);
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(cipherLength);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the magic bytes, an Int32 header length of 1 to 65,536 bytes, then that many bytes of
    /// JSON. Only format 3 or 4 with the AES-256-CBC+HMAC-SHA256 scheme is accepted, and that
    /// format's KDF iteration count must lie between 100,000 and 5,000,000.
    /// </summary>
    private static EncryptedBackupHeader ReadEncryptedHeader(Stream input, out long cipherOffset)
    {
        var magic = new byte[EncryptedMagic.Length];
        if (input.Read(magic, 0, magic.Length) != magic.Length || !magic.AsSpan().SequenceEqual(EncryptedMagic))
            throw new InvalidDataException("This file is not a FIXED18 encrypted IxvoLor backup.");

        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
        int length = reader.ReadInt32();
        if (length <= 0 || length > MaxHeaderLength)
            throw new InvalidDataException("Encrypted backup header length is invalid.");
        var headerBytes = reader.ReadBytes(length);
        if (headerBytes.Length != length)
            throw new EndOfStreamException("Encrypted backup header is incomplete.");
        var header = JsonSerializer.Deserialize<EncryptedBackupHeader>(headerBytes)
                     ?? throw new InvalidDataException("Encrypted backup header could not be read.");
        if (header.FormatVersion is not 3 and not 4 ||
            !string.Equals(header.Encryption, "AES-256-CBC+HMAC-SHA256", StringComparison.Ordinal))
            throw new InvalidDataException("Encrypted backup format is not supported by this version of IxvoLor.");
        if (header.FormatVersion == 3 && (header.WrapKdfIterations is < 100_000 or > 5_000_000))
            throw new InvalidDataException("Encrypted backup key-derivation settings are invalid.");
        if (header.FormatVersion == 4 && (header.RecoveryKdfIterations is < 100_000 or > 5_000_000))
            throw new InvalidDataException("Encrypted backup recovery key-derivation settings are invalid.");
        // The stream now sits at the first ciphertext byte, the offset callers seek from.
        cipherOffset = input.Position;
        return header;
    }

    /// <summary>
    /// Compares only the leading magic bytes and does not parse the header. A missing or shorter
    /// file counts as not encrypted.
    /// </summary>
    private static bool IsEncryptedBackup(string path)
    {
        if (!File.Exists(path)) return false;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        if (input.Length < EncryptedMagic.Length) return false;
        var magic = new byte[EncryptedMagic.Length];
        return input.Read(magic, 0, magic.Length) == magic.Length && magic.AsSpan().SequenceEqual(EncryptedMagic);
    }

    /// <summary>
    /// Used on error paths where the file may be gone or locked. Any exception gives false.
    /// </summary>
    private static bool IsEncryptedBackupSafe(string path)
    {
        try { return IsEncryptedBackup(path); }
        catch { return false; }
    }

    internal static bool IsEncryptedBackupForTests(string path) => IsEncryptedBackup(path);

    /// <summary>
    /// Returns the FormatVersion from a package's header, throwing for any file ReadEncryptedHeader
    /// rejects.
    /// </summary>
    internal static int GetEncryptedFormatVersionForTests(string path)
    {
        using var input = File.OpenRead(path);
        return ReadEncryptedHeader(input, out _).FormatVersion;
    }

    /// <summary>
    /// Decrypts a package to a new temp zip using registered material only, preferring v4 recovery
    /// material. The caller owns the returned file and must delete it.
    /// </summary>
    internal static string DecryptBackupToZipForTests(string path)
    {
        var destination = Path.Combine(Path.GetTempPath(), "IxvoLorTestPayload_" + Guid.NewGuid().ToString("N") + ".zip");
        if (TestRecoveryMaterials.TryGetValue(path, out var recoveryMaterial))
            DecryptBackup(path, destination, null, recoveryMaterial);
        else if (TestEncryptionMaterials.TryGetValue(path, out var material))
            DecryptBackup(path, destination, null, null, material);
        else
            throw new InvalidOperationException("No regression encryption material is registered for this backup path.");
        return destination;
    }

    /// <summary>
    /// Re-encrypts a possibly edited zip with the registered v4 material into a temp file beside
    /// the package, then replaces the package. Tests can thus craft payloads that still pass
    /// authentication.
    /// </summary>
    internal static void ReencryptBackupFromZipForTests(string path, string zipPath)
    {
        if (!TestRecoveryMaterials.TryGetValue(path, out var material))
            throw new InvalidOperationException("No v4 regression recovery material is registered for this backup path.");
        var temp = path + ".test-reencrypt-" + Guid.NewGuid().ToString("N");
        EncryptInnerZip(zipPath, temp, material);
        File.Move(temp, path, overwrite: true);
    }

    internal static void CorruptEncryptedPayloadForTests(string path)
    {
        if (!IsEncryptedBackup(path))
            throw new InvalidOperationException("Regression backup is not encrypted.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        ReadEncryptedHeader(stream, out long cipherOffset);
        // Flip a byte well inside the ciphertext, never in the authentication tag.
        stream.Position = cipherOffset + Math.Min(32, Math.Max(0, stream.Length - cipherOffset - 32 - 1));
        int value = stream.ReadByte();
        if (value < 0) throw new EndOfStreamException();
        stream.Position--;
        // XOR with a nonzero value always changes the byte, so the HMAC check will fail.
        stream.WriteByte((byte)(value ^ 0x5a));
        stream.Flush(true);
    }

    /// <summary>
    /// Result of VerifySqliteDatabase. The metadata fields are empty whenever IsValid is false.
    /// </summary>
    private sealed record SqliteVerification(bool IsValid, string Schema, string Company, string Version, string Message);

    /// <summary>
    /// One item in a restore swap. LivePath is the real location, IncomingPath the verified
    /// replacement beside it (null for retire-only SQLite side files), and PreviousPath where the
    /// old item is parked. The two flags record which moves completed, for rollback.
    /// </summary>
    private sealed class SwapState
    {
        public required string LivePath { get; init; }
        public required string PreviousPath { get; init; }
        public string? IncomingPath { get; init; }
        public required bool IsDirectory { get; init; }
        public bool OriginalMoved { get; set; }
        public bool IncomingMoved { get; set; }
    }
}
