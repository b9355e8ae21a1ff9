/*
 * Tracks which desktops are activated for the open company, storing the whole list as one JSON
 * document in the Settings table and enforcing the license's desktop limit. Each public read opens
 * a connection and loads the document. Each change loads it inside a transaction, edits records,
 * normalizes and saves it back, commits, and then writes a best-effort audit entry. Machines are
 * identified by a hash of the Windows MachineGuid, so the same computer maps to the same record
 * across runs. A limit of int.MaxValue is treated as unlimited throughout.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class DesktopActivationService
{
    /// <summary>
    /// Settings key under which the whole activation list is stored as JSON; changing it would
    /// leave existing activations unread.
    /// </summary>
    private const string RegistrySettingKey = "Licensing.DesktopActivations.V1";
    /// <summary>
    /// Prefixed to the machine identifier before hashing, so the resulting ID differs from a plain
    /// hash of the same identifier.
    /// </summary>
    private const string DeviceIdPurpose = "IxvoLor Desktop Device v1|";

    /// <summary>
    /// Recomputed from the registry on every read; no value is cached.
    /// </summary>
    public static string CurrentDeviceId => ComputeCurrentDeviceId();
    public static string CurrentDeviceName => Environment.MachineName;

    /// <summary>
    /// Returns copies sorted with active desktops first (false sorts before true when ordering on
    /// !IsActive), then by name ignoring case, so callers editing the list cannot change loaded
    /// records.
    /// </summary>
    public static IReadOnlyList<DesktopActivationRecord> Devices
    {
        get
        {
            using var c = Database.Open();
            var doc = Load(c);
            return doc.Devices
                .OrderBy(x => !x.IsActive)
                .ThenBy(x => x.DeviceName, StringComparer.OrdinalIgnoreCase)
                .Select(Clone)
                .ToList();
        }
    }

    /// <summary>
    /// Each access reloads the list from the database through Devices.
    /// </summary>
    public static int ActiveCount => Devices.Count(x => x.IsActive);

    public static bool IsCurrentDesktopActive => Devices.Any(x =>
        x.IsActive && string.Equals(x.DeviceId, CurrentDeviceId, StringComparison.Ordinal));

    public static string UsageSummary
    {
        get
        {
            int limit = LicenseService.GetDesktopDeviceLimit();
            int active = ActiveCount;
            // Example: limit 3 with two active gives "Active desktops: 2 of 3".
            return limit == int.MaxValue
                ? $"Active desktops: {active} • Owner license: unlimited"
                : $"Active desktops: {active} of {limit}";
        }
    }

    public static void EnsureCurrentDesktopActivated()
    {
        // Under a read-only license the method returns without recording anything or checking the
        // limit.
        if (LicenseService.IsReadOnly) return;

        using var c = Database.Open();
        // The load, the limit check and the save run in one transaction, so the count that was
        // checked is the count the write is based on.
        using var tx = c.BeginTransaction();
        var doc = Load(c, tx);
        Normalize(doc);

        string id = CurrentDeviceId;
        DateTime now = DateTime.UtcNow;
        var existing = doc.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, id, StringComparison.Ordinal));
        // An already active record is only refreshed, with no limit check and no audit entry, so
        // reopening on an activated desktop never fails on the limit.
        if (existing != null && existing.IsActive)
        {
            existing.DeviceName = CurrentDeviceName;
            existing.WindowsUser = Environment.UserName;
            existing.LastSeenUtc = now;
            Save(c, tx, doc);
            tx.Commit();
            return;
        }

        int limit = LicenseService.GetDesktopDeviceLimit();
        int active = doc.Devices.Count(x => x.IsActive);
        // The current desktop is not active at this point, so it needs a free slot. With limit 3
        // and 3 active the method throws, and nothing is saved because the transaction is never
        // committed.
        if (limit != int.MaxValue && active >= limit)
        {
            string names = string.Join(", ", doc.Devices.Where(x => x.IsActive).Select(x => x.DeviceName).Distinct(StringComparer.OrdinalIgnoreCase));
            throw new InvalidOperationException(
                $"This IxvoLor company already has {active} of {limit} desktop activations in use.\n\n" +
                $"Active desktops: {(string.IsNullOrWhiteSpace(names) ? "(unnamed)" : names)}\n\n" +
                "Deactivate an old desktop from Settings > IxvoLor License > Manage Desktops on an already-activated computer, then open this company again. Mobile devices do not use desktop activations.");
        }

        // A new machine gets a fresh record, while a previously deactivated one is revived in
        // place and keeps its original FirstActivatedUtc unless that was never set.
        if (existing == null)
        {
            doc.Devices.Add(new DesktopActivationRecord
            {
                DeviceId = id,
                DeviceName = CurrentDeviceName,
                WindowsUser = Environment.UserName,
                FirstActivatedUtc = now,
                LastSeenUtc = now,
                IsActive = true
            });
        }
        else
        {
            existing.DeviceName = CurrentDeviceName;
            existing.WindowsUser = Environment.UserName;
            existing.IsActive = true;
            existing.DeactivatedUtc = null;
            existing.LastSeenUtc = now;
            if (existing.FirstActivatedUtc == default)
                existing.FirstActivatedUtc = now;
        }

        Save(c, tx, doc);
        tx.Commit();
        // Auditing runs after the commit and swallows its own errors, so a failed audit never
        // undoes the activation.
        TryAudit("Desktop Activated", CurrentDeviceName, $"Desktop {ShortId(id)} activated for {CompanyManagerService.ActiveCompany.Name}. Active usage {doc.Devices.Count(x=>x.IsActive)} of {LimitText(limit)}.");
    }

    public static void Deactivate(string deviceId)
    {
        PermissionService.Demand("Security.ManageLicensing", "deactivate a IxvoLor desktop", null);
        LicenseService.EnsureWriteAllowed("changing desktop activations");
        if (string.IsNullOrWhiteSpace(deviceId)) throw new InvalidOperationException("Select a desktop first.");

        // LAN status is read before the connection and transaction are opened.
        var topologyStatus = LanTopologyService.GetStatus();

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        var doc = Load(c, tx);
        var rec = doc.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, deviceId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("That desktop activation could not be found.");
        // Deactivating an already inactive desktop is a silent no-op and writes no audit entry.
        if (!rec.IsActive) return;

        // This only blocks when LAN mode is on and this record is the primary host; with LAN off,
        // any active desktop can be deactivated, including the current one.
        if (topologyStatus.LanEnabled && string.Equals(topologyStatus.PrimaryHostDeviceId, rec.DeviceId, StringComparison.Ordinal))
            throw new InvalidOperationException("This desktop is the current IxvoLor Primary Host. Assign another active desktop as Primary Host or disable LAN mode before deactivating it.");

        rec.IsActive = false;
        rec.DeactivatedUtc = DateTime.UtcNow;
        Save(c, tx, doc);
        tx.Commit();
        TryAudit("Desktop Deactivated", rec.DeviceName, $"Desktop {ShortId(rec.DeviceId)} deactivated for {CompanyManagerService.ActiveCompany.Name}.");
    }

    public static void Reactivate(string deviceId)
    {
        PermissionService.Demand("Security.ManageLicensing", "reactivate a IxvoLor desktop", null);
        LicenseService.EnsureWriteAllowed("changing desktop activations");
        if (string.IsNullOrWhiteSpace(deviceId)) throw new InvalidOperationException("Select a desktop first.");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        var doc = Load(c, tx);
        var rec = doc.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, deviceId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("That desktop activation could not be found.");
        // Already active records are left untouched and write no audit entry.
        if (rec.IsActive) return;

        int limit = LicenseService.GetDesktopDeviceLimit();
        int active = doc.Devices.Count(x => x.IsActive);
        // Every active desktop counts against the limit, so with limit 2 and 2 active the
        // reactivation is refused.
        if (limit != int.MaxValue && active >= limit)
            throw new InvalidOperationException($"This IxvoLor license allows {limit} active desktops for this company. Deactivate an active desktop before reactivating another one.");

        rec.IsActive = true;
        rec.DeactivatedUtc = null;
        rec.LastSeenUtc = DateTime.UtcNow;
        Save(c, tx, doc);
        tx.Commit();
        // active was counted before this record was flipped, hence the + 1.
        TryAudit("Desktop Reactivated", rec.DeviceName, $"Desktop {ShortId(rec.DeviceId)} reactivated for {CompanyManagerService.ActiveCompany.Name}. Active usage {active + 1} of {LimitText(limit)}.");
    }

    /// <summary>
    /// Without a transaction argument the read runs outside any transaction, as the Devices getter
    /// does. A missing or blank row yields an empty list. Any deserialization failure, including
    /// malformed JSON, becomes a single InvalidOperationException, so a damaged registry stops
    /// changes instead of being overwritten.
    /// </summary>
    private static DesktopActivationRegistryDocument Load(SqliteConnection c, SqliteTransaction? tx = null)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key=$k";
        cmd.Parameters.AddWithValue("$k", RegistrySettingKey);
        string? json = cmd.ExecuteScalar()?.ToString();
        if (string.IsNullOrWhiteSpace(json)) return new DesktopActivationRegistryDocument();
        try
        {
            var doc = System.Text.Json.JsonSerializer.Deserialize<DesktopActivationRegistryDocument>(json) ?? new DesktopActivationRegistryDocument();
            Normalize(doc);
            return doc;
        }
        catch
        {
            throw new InvalidOperationException("The desktop activation registry for this company could not be read. Restore a valid company backup or contact IxvoLor support before changing device activations.");
        }
    }

    /// <summary>
    /// Upserts the single Settings row; normalizing first ensures the stored list has no blank or
    /// duplicate IDs.
    /// </summary>
    private static void Save(SqliteConnection c, SqliteTransaction? tx, DesktopActivationRegistryDocument doc)
    {
        Normalize(doc);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        cmd.Parameters.AddWithValue("$k", RegistrySettingKey);
        cmd.Parameters.AddWithValue("$v", System.Text.Json.JsonSerializer.Serialize(doc));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops records with blank IDs and collapses duplicates by exact ID, keeping the one with the
    /// latest LastSeenUtc. For example, two records for the same ID last seen Monday and Tuesday
    /// leave only Tuesday's. Version is forced to 1 whatever was stored.
    /// </summary>
    private static void Normalize(DesktopActivationRegistryDocument doc)
    {
        doc.Version = 1;
        doc.Devices ??= new List<DesktopActivationRecord>();
        doc.Devices = doc.Devices
            .Where(x => !string.IsNullOrWhiteSpace(x.DeviceId))
            .GroupBy(x => x.DeviceId, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(x => x.LastSeenUtc).First())
            .ToList();
    }

    /// <summary>
    /// Reads MachineGuid from HKLM. If that read throws or returns blank, the code falls back to
    /// machine name, OS platform and bitness, which changes when the machine is renamed. The
    /// SHA-256 hash of the prefixed string is hex-encoded as 64 characters and cut to the first 32,
    /// which is 16 bytes of the hash.
    /// </summary>
    private static string ComputeCurrentDeviceId()
    {
        string stable = "";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            stable = key?.GetValue("MachineGuid")?.ToString()?.Trim() ?? "";
        }
        catch { }
        if (string.IsNullOrWhiteSpace(stable))
            stable = $"{Environment.MachineName}|{Environment.OSVersion.Platform}|{Environment.Is64BitOperatingSystem}";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(DeviceIdPurpose + stable));
        return Convert.ToHexString(hash)[..32];
    }

    private static DesktopActivationRecord Clone(DesktopActivationRecord x) => new()
    {
        DeviceId = x.DeviceId,
        DeviceName = x.DeviceName,
        WindowsUser = x.WindowsUser,
        FirstActivatedUtc = x.FirstActivatedUtc,
        LastSeenUtc = x.LastSeenUtc,
        IsActive = x.IsActive,
        DeactivatedUtc = x.DeactivatedUtc
    };

    /// <summary>
    /// Trims IDs to 10 characters for messages; shorter IDs pass through whole.
    /// </summary>
    private static string ShortId(string id) => id.Length <= 10 ? id : id[..10];
    private static string LimitText(int limit) => limit == int.MaxValue ? "unlimited" : limit.ToString();

    /// <summary>
    /// Swallows every exception from logging so auditing cannot fail a licensing change that has
    /// already been committed.
    /// </summary>
    private static void TryAudit(string action, string record, string details)
    {
        try { AuditService.Log("LICENSE", action, record, details); } catch { }
    }
}
