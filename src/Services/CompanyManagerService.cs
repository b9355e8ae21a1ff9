/*
 * Keeps the list of company databases in a JSON registry under the local application data folder,
 * caches it in a static field, and tracks which company is active. EnsureRegistry loads the main
 * file, falls back to the last-good copy, merges company databases it finds on disk, and rewrites
 * the registry when anything was recovered or changed. The public properties call EnsureRegistry
 * first, and registry changes are persisted through Save, which normalizes and validates the
 * registry, writes a temp file with write-through and swaps it in while keeping a last-good copy.
 * CreateCompany and SwitchCompany set the new active id before preparing that company's database
 * and restore the previous id if a step throws.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Data.Models;

namespace IxvoLor.App.Services;

public static class CompanyManagerService
{
    /// <summary>
    /// Serializes loading and saving of the cached registry.
    /// </summary>
    private static readonly object RegistrySync = new();
    /// <summary>
    /// Null until the first EnsureRegistry call; ResetForTests clears it to force a reload from
    /// disk.
    /// </summary>
    private static CompanyRegistryDocument? _registry;
    internal static string? TestRootOverride { get; set; }
    internal static string? TestDocumentRootOverride { get; set; }

    /// <summary>
    /// Crash-window fault-injection seam for registry replacement tests. It is
    /// invoked immediately before the previous registry is replaced, proving
    /// that the last-known-good sidecar survives mid-swap failures.
    /// </summary>
    internal static Action? TestBeforeRegistryCommit { get; set; }

    /// <summary>
    /// Every path below is built from Root, so setting TestRootOverride redirects the whole tree.
    /// </summary>
    public static string Root => TestRootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoLor");
    public static string CompaniesRoot => Path.Combine(Root, "Companies");
    public static string RegistryFile => Path.Combine(CompaniesRoot, "company-registry.json");
    /// <summary>
    /// Last-good copy, written by Save before each replacement and read by EnsureRegistry when the
    /// main file is invalid.
    /// </summary>
    public static string RegistryBackupFile => Path.Combine(CompaniesRoot, "company-registry.lastgood.json");
    internal static string RegistryRecoveryLog => Path.Combine(CompaniesRoot, "company-registry-recovery.log");

    public static void EnsureRegistry()
    {
        lock (RegistrySync)
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(CompaniesRoot);
            // A cached registry that has companies skips disk access entirely, so files changed on
            // disk afterwards are not reread until the cache is cleared.
            if (_registry is not null && _registry.Companies.Count > 0) return;

            var mainValid = TryLoadRegistry(RegistryFile, out var loadedMain);
            var backupValid = TryLoadRegistry(RegistryBackupFile, out var backup);
            // The backup is used only when the main file is unusable; a valid main file wins even
            // if the backup differs.
            var usedBackup = !mainValid && backupValid;
            var document = mainValid ? loadedMain!
                : backupValid ? backup!
                : new CompanyRegistryDocument();
            // The loaded active id is kept so that a correction made by NormalizeRegistry counts
            // as a change that needs saving.
            var recoveredActiveCompanyId = document.ActiveCompanyId;
            var discovered = DiscoverExistingCompanies();
            var addedFromDisk = MergeDiscoveredCompanies(document, discovered);
            // When there is no usable registry and no database was found, a default entry pointing
            // at the legacy path is added even if that file does not exist.
            if (document.Companies.Count == 0)
                document.Companies.Add(CreateLegacyDefaultItem());
            NormalizeRegistry(document);
            _registry = document;
            // Example: main file missing and backup valid gives mainValid false and usedBackup
            // true, so the recovered document is saved as the new main file and a log line is
            // written. A valid main file with nothing new found and the same active id is not
            // rewritten.
            var registryChanged = !mainValid || usedBackup || addedFromDisk
                || !string.Equals(recoveredActiveCompanyId, document.ActiveCompanyId, StringComparison.Ordinal);
            if (registryChanged)
            {
                // Save takes the same lock again; C# monitors are reentrant, so this does not
                // deadlock.
                Save();
                TryWriteRecoveryLog(mainValid, backupValid, usedBackup, addedFromDisk, discovered.Count);
            }
        }
    }

    public static IReadOnlyList<CompanyRegistryItem> Companies
    {
        get
        {
            EnsureRegistry();
            // A returned snapshot must never reflect later registry mutations.
            return _registry!.Companies.OrderBy(x => x.Name).ToList();
        }
    }

    public static string ActiveCompanyId
    {
        get
        {
            EnsureRegistry();
            return _registry!.ActiveCompanyId;
        }
    }

    public static CompanyRegistryItem ActiveCompany
    {
        get
        {
            EnsureRegistry();
            // First throws if no company has the active id. NormalizeRegistry resets an unknown
            // active id to the first company on every load and save.
            return _registry!.Companies.First(x => x.Id == _registry.ActiveCompanyId);
        }
    }

    public static string ActiveDatabaseFile => ActiveCompany.DatabasePath;
    /// <summary>
    /// Derived from the database path, so the data directory follows the registry entry.
    /// </summary>
    public static string ActiveDataDirectory => Path.GetDirectoryName(ActiveDatabaseFile)!;
    public static string ActiveDocumentRoot
    {
        get
        {
            var docs = TestDocumentRootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IxvoLor");
            // Legacy companies keep documents directly under the shared documents folder. Other
            // companies get a per-id subfolder, for example
            // Documents/IxvoLor/Companies/company-ab12cd34ef.
            return ActiveCompany.UsesLegacyPaths ? docs : Path.Combine(docs, "Companies", ActiveCompany.Id);
        }
    }
    public static int CompanyCount => Companies.Count;

    public static bool CanAddCompany(out string reason)
    {
        var license = LicenseService.GetStatus();
        // At least one slot is always allowed, even when the license reports zero.
        var allowed = Math.Max(1, license.CompanySlots);
        if (!license.IsActive) { reason = "IxvoLor is in read-only mode. A current license is required before adding another company."; return false; }
        // Example: 2 slots and 2 companies gives the plural refusal message; 0 slots counts as 1,
        // so a second company is refused.
        if (CompanyCount < allowed) { reason = ""; return true; }
        reason = $"Your IxvoLor license currently allows {allowed} company slot{(allowed == 1 ? "" : "s")}. An additional company requires another annual company license.";
        return false;
    }

    public static CompanyRegistryItem CreateCompany(string companyName, string businessType, string? businessFocus = null)
    {
        PermissionService.Demand("Company.Manage", "create a company");
        EnsureRegistry();
        if (!CanAddCompany(out var licenceReason))
            throw new InvalidOperationException(licenceReason);
        if (string.IsNullOrWhiteSpace(companyName)) throw new InvalidOperationException("Enter the company name.");
        businessType = BusinessProfileService.Normalize(businessType);
        LicenseService.DemandIndustry(businessType, $"create a {businessType} company");
        // The name is trimmed and compared without regard to case, so Acme and acme collide.
        if (_registry!.Companies.Any(x => x.Name.Equals(companyName.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("A IxvoLor company with that name already exists. Use a distinct company name so company switching is clear.");

        // The first 10 hex characters of a GUID in N format, for example company-3f9a1c2b7d. The
        // id is also the folder name.
        var id = "company-" + Guid.NewGuid().ToString("N")[..10];
        var dir = Path.Combine(CompaniesRoot, id);
        Directory.CreateDirectory(dir);
        var item = new CompanyRegistryItem
        {
            Id = id,
            Name = companyName.Trim(),
            BusinessType = BusinessProfileService.Normalize(businessType),
            DatabasePath = Path.Combine(dir, "ixvolor.db"),
            UsesLegacyPaths = false,
            CreatedAt = DateTime.Now
        };
        // The new entry is made active and saved before the database steps below. On failure the
        // catch removes it and restores the previous id.
        var previousCompanyId = _registry.ActiveCompanyId;
        _registry.Companies.Add(item);
        _registry.ActiveCompanyId = item.Id;
        Save();
        try
        {
            // Clears pooled connections so no pooled connection opened for the previous company is
            // reused.
            SqliteConnection.ClearAllPools();
            AppPaths.EnsureDirectories();
            Database.Initialize();
            SeedData.EnsureSeedData();
            BusinessProfileService.ApplyNewCompanyProfile(item.BusinessType, businessFocus);
            SettingsService.Set("Company", item.Name);
            SettingsService.Set("BusinessType", item.BusinessType);
            SettingsService.Set("BusinessFocus", BusinessProfileService.NormalizeFocus(item.BusinessType, businessFocus));
            // A new company starts with setup marked incomplete and fresh-start mode turned on.
            SettingsService.Set("CompanySetupCompleted", "0");
            SettingsService.Set("FreshStartMode", "1");
            RefreshActiveMetadata();
            return item;
        }
        catch
        {
            // Rollback order: clear pooled connections, remove the entry, restore the active id
            // and save, then delete the folder. Errors while deleting the folder are ignored so
            // the original exception is the one that propagates.
            SqliteConnection.ClearAllPools();
            _registry.Companies.RemoveAll(x => x.Id == item.Id);
            _registry.ActiveCompanyId = previousCompanyId;
            Save();
            try { Directory.Delete(dir, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Opens a complete peer company database and commits the registry selection
    /// only after that database has been initialized and validated. The prior
    /// active path is never replaced when any stage fails.
    /// </summary>
    public static void SwitchCompany(string companyId)
    {
        EnsureRegistry();
        // Company access is checked only when a session is signed in; without one, the switch goes
        // ahead without that check.
        if (SessionService.IsAuthenticated)
            PermissionService.DemandCompanyAccess(companyId, "switch companies");
        var target = _registry!.Companies.FirstOrDefault(x => x.Id == companyId)
            ?? throw new InvalidOperationException("That company could not be found.");
        LicenseService.DemandIndustry(target.BusinessType, $"switch to {target.BusinessType} company");
        // Switching to the company that is already active does nothing, but only after the license
        // check has passed.
        if (_registry.ActiveCompanyId == companyId)
            return;
        // Validation opens the target read-only before anything changes, so a missing, foreign or
        // too-new database fails while the current company is left untouched.
        ValidateSwitchTarget(target);

        var previousCompanyId = _registry.ActiveCompanyId;
        // These hold the target's current name and type so the catch can put them back if the
        // refresh below changed them.
        var previousName = target.Name;
        var previousBusinessType = target.BusinessType;
        // The read-only state from before the switch; the finally block restores it whatever
        // happens.
        var previousReadOnly = LicenseService.IsReadOnly;
        var committed = false;
        try
        {
            SqliteConnection.ClearAllPools();
            _registry.ActiveCompanyId = target.Id;
            AppPaths.EnsureDirectories();
            // Company switching is one operational action. A peer may be newer
            // than this active company's last-launch record, so start from the
            // strongest safety scope before its schema migration runs.
            Database.SetLicenseReadOnly(false);
            Database.Initialize();
            // Activation, topology, seeding and profile checks run only when the session was not
            // read-only before the switch.
            if (!previousReadOnly)
            {
                DesktopActivationService.EnsureCurrentDesktopActivated();
                LanTopologyService.ValidateCurrentTopology();
                SeedData.EnsureSeedData();
                BusinessProfileService.EnsureProfileIsolation();
            }
            // The name and type are refreshed from the new database's own settings before the
            // save; a blank Company setting keeps the registry name.
            var companyName = SettingsService.Get("Company", target.Name).Trim();
            var businessType = BusinessProfileService.ConfiguredIndustry;
            if (!string.IsNullOrWhiteSpace(companyName))
                target.Name = companyName;
            target.BusinessType = businessType;
            Save();
            // Set only after Save has succeeded.
            committed = true;
        }
        catch
        {
            SqliteConnection.ClearAllPools();
            // Resets only the in-memory registry and the target's fields; this catch does not call
            // Save.
            _registry.ActiveCompanyId = previousCompanyId;
            target.Name = previousName;
            target.BusinessType = previousBusinessType;
            throw;
        }
        finally
        {
            // Runs after both success and failure, undoing the forced writable mode that was set
            // for the schema migration.
            Database.SetLicenseReadOnly(previousReadOnly);
        }

        if (!committed)
            throw new InvalidOperationException("IxvoLor could not complete the company switch. The previous company remains active.");

        try
        {
            if (!previousReadOnly)
            {
                // Loan auto-posting runs only after the switch has committed, so its failure
                // cannot undo the switch. Its errors are written to the audit trail, and a failure
                // to audit them is swallowed as well.
                var autoPosted = LoanAutoPostService.PostDuePayments();
                if (autoPosted > 0)
                    SettingsService.Set("LastAutoLoanPostNotice", $"{autoPosted}|{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            }
        }
        catch (Exception ex)
        {
            try
            {
                AuditService.Log("ERROR", "Debt", "Automatic Loan Posting After Company Switch", ex.ToString());
            }
            catch { }
        }
    }

    private static void ValidateSwitchTarget(CompanyRegistryItem company)
    {
        // Fails fast on a blank or missing path before trying to open the file.
        if (string.IsNullOrWhiteSpace(company.DatabasePath) || !File.Exists(company.DatabasePath))
            throw new InvalidOperationException($"IxvoLor could not switch to {company.Name} because its company database is missing. The current company remains active.");

        try
        {
            // Opened read-only and without pooling, so the check cannot change the file and leaves
            // no pooled connection behind.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = company.DatabasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            connection.Open();
            using var marker = connection.CreateCommand();
            marker.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Settings';";
            // The Settings table marks a IxvoLor company database. Any other SQLite file fails
            // here before the switch changes the active company.
            if (Convert.ToInt32(marker.ExecuteScalar() ?? 0) != 1)
                throw new InvalidDataException("The selected file is not a complete IxvoLor company database.");
            // Schema versions are compared as integers, and a version that does not parse skips
            // the check. Example: a stored 40 is above 39 and blocks the switch, while 38 passes
            // and the switch continues.
            if (int.TryParse(UpgradeSafetySnapshotService.ReadSchemaVersion(connection), out var schemaVersion)
                && int.TryParse("39", out var supportedSchema)
                && schemaVersion > supportedSchema)
                throw new InvalidOperationException(
                    $"This company uses IxvoLor schema {schemaVersion}, which is newer than this IxvoLor version supports (schema {supportedSchema}). " +
                    "Install a newer IxvoLor release before opening this company. The current company remains active.");
        }
        catch (InvalidOperationException)
        {
            // The schema message is rethrown unchanged. The InvalidDataException from the marker
            // check is not an InvalidOperationException, so it is wrapped with the company name
            // below.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"IxvoLor could not safely open {company.Name}. The current company remains active.\n\n{ex.Message}", ex);
        }
    }

    /// <summary>
    /// Copies the active database's Company setting and configured industry back into the registry
    /// and saves; a blank Company setting keeps the registry name.
    /// </summary>
    public static void RefreshActiveMetadata()
    {
        EnsureRegistry();
        var active = ActiveCompany;
        var companyName = SettingsService.Get("Company", active.Name).Trim();
        var businessType = BusinessProfileService.ConfiguredIndustry;
        if (!string.IsNullOrWhiteSpace(companyName))
            active.Name = companyName;
        active.BusinessType = businessType;
        Save();
    }

    private static void Save()
    {
        lock (RegistrySync)
        {
            if (_registry is null) throw new InvalidOperationException("The IxvoLor company registry is not initialized.");
            // Normalization runs before every save, so ids are trimmed, paths are made absolute
            // and an unknown active id is reset before validation.
            NormalizeRegistry(_registry);
            // Rejects an empty list, any company with a blank id, name or path, and ids that
            // repeat when case is ignored.
            if (!IsStructurallyValid(_registry))
                throw new InvalidOperationException("IxvoLor refused to save an invalid company registry.");
            Directory.CreateDirectory(CompaniesRoot);
            var json = System.Text.Json.JsonSerializer.Serialize(_registry, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // Unique temp names avoid clashing with a leftover file, which matters because
            // WriteDurableText uses CreateNew and fails when the file already exists.
            var temp = Path.Combine(CompaniesRoot, $"company-registry.{Guid.NewGuid():N}.tmp");
            var previous = Path.Combine(CompaniesRoot, $"company-registry.previous.{Guid.NewGuid():N}.tmp");
            try
            {
                WriteDurableText(temp, json);
                // The new file is read back and checked before any existing file is touched.
                if (!TryLoadRegistry(temp, out _))
                    throw new InvalidDataException("IxvoLor could not verify the new company registry before replacing the current registry.");
                TestBeforeRegistryCommit?.Invoke();
                if (File.Exists(RegistryFile))
                {
                    if (TryLoadRegistry(RegistryFile, out _))
                    {
                        // With a valid current registry, its content becomes the last-good copy
                        // before File.Replace swaps in the new file. The replaced file goes to the
                        // previous temp path, which the finally block deletes.
                        WriteAtomicSidecar(RegistryBackupFile, File.ReadAllText(RegistryFile));
                        File.Replace(temp, RegistryFile, previous, ignoreMetadataErrors: true);
                    }
                    else
                    {
                        // A corrupt current file is overwritten directly. The last-good copy is
                        // kept if it is valid, and otherwise seeded with the new content so that a
                        // valid fallback exists.
                        if (!TryLoadRegistry(RegistryBackupFile, out _))
                            WriteAtomicSidecar(RegistryBackupFile, json);
                        File.Move(temp, RegistryFile, overwrite: true);
                    }
                }
                else
                {
                    // On the first save, the backup starts out as a copy of the new registry.
                    WriteAtomicSidecar(RegistryBackupFile, json);
                    File.Move(temp, RegistryFile);
                }
            }
            finally
            {
                // Cleanup errors are ignored so they cannot hide the outcome of the save.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                try { if (File.Exists(previous)) File.Delete(previous); } catch { }
            }
        }
    }

    private static void WriteAtomicSidecar(string path, string content)
    {
        // Content is written to a unique temp file and then moved onto the target, so the target
        // only ever receives a fully written file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            WriteDurableText(temp, content);
            if (File.Exists(path)) File.Move(temp, path, overwrite: true);
            else File.Move(temp, path);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    private static void WriteDurableText(string path, string content)
    {
        // CreateNew fails if the path already exists. WriteThrough together with Flush(true)
        // pushes the bytes to disk before the method returns, and the text is UTF-8 without a byte
        // order mark.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 4096, leaveOpen: true))
        {
            writer.Write(content);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
    }

    private static bool TryLoadRegistry(string path, out CompanyRegistryDocument? document)
    {
        document = null;
        if (!File.Exists(path)) return false;
        try
        {
            // Parse errors, a null result and structural failures all return false instead of
            // throwing.
            var loaded = System.Text.Json.JsonSerializer.Deserialize<CompanyRegistryDocument>(File.ReadAllText(path));
            if (loaded is null || !IsStructurallyValid(loaded)) return false;
            document = loaded;
            return true;
        }
        catch { return false; }
    }

    private static bool IsStructurallyValid(CompanyRegistryDocument document)
    {
        // An empty registry counts as invalid, so Save never writes one and loading never accepts
        // one.
        if (document.Companies is null || document.Companies.Count == 0) return false;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var company in document.Companies)
        {
            if (company is null || string.IsNullOrWhiteSpace(company.Id)
                || string.IsNullOrWhiteSpace(company.Name)
                || string.IsNullOrWhiteSpace(company.DatabasePath))
                return false;
            // Ids are trimmed and compared without regard to case, so company-1 and COMPANY-1
            // count as duplicates.
            if (!ids.Add(company.Id.Trim())) return false;
        }
        return true;
    }

    private static void NormalizeRegistry(CompanyRegistryDocument document)
    {
        document.Companies ??= new();
        foreach (var company in document.Companies)
        {
            company.Id = company.Id?.Trim() ?? "";
            // A missing name falls back to the id.
            company.Name = string.IsNullOrWhiteSpace(company.Name) ? company.Id : company.Name.Trim();
            company.BusinessType = BusinessProfileService.Normalize(company.BusinessType);
            if (!string.IsNullOrWhiteSpace(company.DatabasePath))
                company.DatabasePath = Path.GetFullPath(company.DatabasePath);
        }
        // The active id is matched without regard to case here; when no company matches, the first
        // listed company becomes active.
        if (document.Companies.Count > 0
            && !document.Companies.Any(x => string.Equals(x.Id, document.ActiveCompanyId, StringComparison.OrdinalIgnoreCase)))
            document.ActiveCompanyId = document.Companies[0].Id;
    }

    private static List<CompanyRegistryItem> DiscoverExistingCompanies()
    {
        var result = new List<CompanyRegistryItem>();
        // The database under Root/Data is always discovered as company-1 with legacy paths.
        var legacy = Path.Combine(Root, "Data", "ixvolor.db");
        if (IsIxvoLorDatabase(legacy)) result.Add(ReadDiscoveredCompany("company-1", legacy, true));

        if (Directory.Exists(CompaniesRoot))
        {
            // Folders are ordered by name, so the order of discovered entries, and of entries
            // newly added from them, stays stable.
            foreach (var dir in Directory.EnumerateDirectories(CompaniesRoot).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var db = Path.Combine(dir, "ixvolor.db");
                if (!IsIxvoLorDatabase(db)) continue;
                var id = Path.GetFileName(dir);
                // The folder name becomes the id, matching how CreateCompany names its folders.
                if (!string.IsNullOrWhiteSpace(id)) result.Add(ReadDiscoveredCompany(id!, db, false));
            }
        }
        return result;
    }

    private static bool IsIxvoLorDatabase(string databasePath)
    {
        if (!File.Exists(databasePath)) return false;
        try
        {
            // Any error while opening or querying means the file is not treated as a company
            // database.
            using var connection = new SqliteConnection("Data Source=" + databasePath + ";Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Settings'";
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
        catch { return false; }
    }

    private static CompanyRegistryItem ReadDiscoveredCompany(string id, string databasePath, bool legacy)
    {
        var companyName = TryReadSetting(databasePath, "Company");
        var detectedType = BusinessProfileService.Normalize(TryReadSetting(databasePath, "BusinessType"));
        DateTime created;
        try { created = File.GetCreationTime(databasePath); }
        catch { created = DateTime.Now; }
        // A default creation time or one before the year 2000 is treated as unknown and replaced
        // with the current time.
        if (created == default || created.Year < 2000) created = DateTime.Now;
        return new CompanyRegistryItem
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(companyName) ? (legacy ? "Company 1" : id) : companyName!.Trim(),
            BusinessType = detectedType,
            DatabasePath = Path.GetFullPath(databasePath),
            UsesLegacyPaths = legacy,
            CreatedAt = created
        };
    }

    /// <summary>
    /// Returns true when any entry was repointed or added.
    /// </summary>
    private static bool MergeDiscoveredCompanies(CompanyRegistryDocument document, IReadOnlyList<CompanyRegistryItem> discovered)
    {
        var changed = false;
        foreach (var found in discovered)
        {
            var existing = document.Companies.FirstOrDefault(x => string.Equals(x.Id, found.Id, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // A known id is repointed only when its stored path no longer opens as a
                // IxvoLor database. A valid path that differs from the discovered one is left
                // as is.
                if (!PathsEqual(existing.DatabasePath, found.DatabasePath) && !IsIxvoLorDatabase(existing.DatabasePath))
                {
                    existing.DatabasePath = found.DatabasePath;
                    existing.UsesLegacyPaths = found.UsesLegacyPaths;
                    changed = true;
                }
                continue;
            }

            // A new id whose database is already listed under another id is skipped, so this merge
            // does not add the same file twice.
            var samePath = document.Companies.FirstOrDefault(x => PathsEqual(x.DatabasePath, found.DatabasePath));
            if (samePath is not null) continue;
            document.Companies.Add(found);
            changed = true;
        }
        return changed;
    }

    private static bool PathsEqual(string? a, string? b)
    {
        // Blank paths never count as equal, not even to each other; full paths are compared
        // without regard to case.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static CompanyRegistryItem CreateLegacyDefaultItem()
    {
        var legacy = Path.Combine(Root, "Data", "ixvolor.db");
        // A missing setting gives Company 1; a stored blank value is caught by the check below.
        var companyName = TryReadSetting(legacy, "Company") ?? "Company 1";
        var detectedType = BusinessProfileService.Normalize(TryReadSetting(legacy, "BusinessType"));
        return new CompanyRegistryItem
        {
            Id = "company-1",
            Name = string.IsNullOrWhiteSpace(companyName) ? "Company 1" : companyName,
            BusinessType = detectedType,
            DatabasePath = legacy,
            UsesLegacyPaths = true,
            CreatedAt = DateTime.Now
        };
    }

    private static void TryWriteRecoveryLog(bool mainValid, bool backupValid, bool usedBackup, bool addedFromDisk, int discoveredCount)
    {
        try
        {
            // Example line: a timestamp followed by mainValid=False lastGoodValid=True
            // usedLastGood=True rediscovered=False databasesFound=2.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} mainValid={mainValid} lastGoodValid={backupValid} usedLastGood={usedBackup} rediscovered={addedFromDisk} databasesFound={discoveredCount}{Environment.NewLine}";
            // Logging is best effort; failures are swallowed so recovery still completes.
            File.AppendAllText(RegistryRecoveryLog, line);
        }
        catch { }
    }

    internal static string? TryReadSetting(string databasePath, string key)
    {
        if (!File.Exists(databasePath)) return null;
        try
        {
            using var connection = new SqliteConnection("Data Source=" + databasePath + ";Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT Value FROM Settings WHERE Key=$k LIMIT 1";
            cmd.Parameters.AddWithValue("$k", key);
            // Returns null when the file, table or key is missing or on any error; otherwise the
            // stored value is returned as text.
            return cmd.ExecuteScalar()?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Clears the cache and the commit and document-root test hooks; TestRootOverride stays set.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (RegistrySync)
            _registry = null;
        TestBeforeRegistryCommit = null;
        TestDocumentRootOverride = null;
    }
}
