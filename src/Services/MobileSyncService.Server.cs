/*
 * Runs the Desktop's sync server for paired phones. StartLocked binds a TcpListener and starts
 * AcceptLoopAsync, which hands each connection to HandleClientAsync; that completes a TLS
 * handshake, ReadRequestAsync parses one HTTP/1.1 request, DispatchAsync and RouteAsync turn it
 * into a status and a JSON payload, and WriteJsonAsync answers and closes. Pairing runs in order:
 * BeginPairing opens a session, the phone posts SubmitPairingRequest, the Desktop user approves or
 * denies, and the phone polls PairingStatus for its one-time credential. The cached settings, the
 * listener fields, the pairing session and the pending requests are read and changed only under
 * Gate, and every method named Locked is called with Gate already held.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxvoLor.App.Data.Models;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Sync server for paired phones: a TLS listener on the LAN that answers minimal HTTP/1.1 requests
/// with JSON. A phone pairs with a short code that the Desktop user approves, then calls the Mobile
/// read and field-operation handlers with its device ID and credential. Settings and paired
/// devices are kept in MobileSync/mobile-sync.json under the app data root, shared by all
/// companies; the listener certificate is self-signed, kept per desktop in the user's certificate
/// store, and pinned by phones through its SHA-256 fingerprint.
/// </summary>
public static class MobileSyncService
{
    /// <summary>
    /// Reported by /health, written into the pairing QR payload and named in the listener start log
    /// line.
    /// </summary>
    public const int ProtocolVersion = 1;
    private const string ProductVersion = AppVersion.Current;
    /// <summary>
    /// Read through MobileHttpRequest.Header, whose dictionary ignores case, so a phone may send
    /// this name in any casing.
    /// </summary>
    private const string DeviceIdHeader = "X-IxvoLor-Device-Id";
    /// <summary>
    /// ReadRequestAsync checks this limit before each read and only while no blank line has ended
    /// the header. A header can therefore finish inside one more 8 KiB read past the limit before a
    /// 431 is sent.
    /// </summary>
    private const int MaxHeaderBytes = 32 * 1024;
    /// <summary>
    /// Large enough for a 4 MiB photo after Base64 encoding plus its JSON envelope.
    /// </summary>
    private const int MaxBodyBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Measured from BeginPairing. Once it has passed, CurrentPairingSession returns null and
    /// SubmitPairingRequest answers 410, even though _pairing still holds the session.
    /// </summary>
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// One budget for the whole connection in HandleClientAsync. The handshake, reading, dispatch
    /// and writing all share one linked token that is cancelled after 60 seconds.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Guards the settings cache, the listener fields, _pairing and PairingRequests. Code that
    /// holds it may call WriteOperationalLog, which takes only LogGate, so the two locks are always
    /// taken in that order.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Kept apart from Gate so threads that hold no Gate, such as HandleClientAsync, only wait on
    /// one another for the file append and never on the settings or the pairing state.
    /// </summary>
    private static readonly object LogGate = new();
    /// <summary>
    /// Binds mobile-sync.json whatever the casing of its property names, and writes the file
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsJson = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The enum converter writes
    /// values such as MobileCredentialState by name. The same options serve request bodies in Body
    /// and every response in WriteJsonAsync.
    /// </summary>
    private static readonly JsonSerializerOptions ApiJson = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Held in memory only and never saved, so every pending request and undelivered credential is
    /// lost when the app exits. BeginPairing drops entries older than an hour.
    /// </summary>
    private static readonly List<MobilePairingRequest> PairingRequests = new();

    /// <summary>
    /// Cached settings object shared by every reader. Callers change it in place and then call
    /// SaveSettingsLocked.
    /// </summary>
    private static MobileSyncSettingsDocument? _settings;
    /// <summary>
    /// The settings path _settings was read from. LoadSettingsLocked rereads the file when
    /// SettingsFile no longer matches it.
    /// </summary>
    private static string _settingsLoadedFrom = "";
    /// <summary>
    /// Non-null exactly while running. StartLocked sets it together with the fields below, and
    /// StopLocked clears them all together.
    /// </summary>
    private static TcpListener? _listener;
    private static CancellationTokenSource? _cts;
    private static X509Certificate2? _certificate;
    private static IPAddress? _boundAddress;
    private static int _boundPort;
    private static string _lastError = "";
    /// <summary>
    /// The single open pairing session, if any. BeginPairing replaces it, CancelPairingLocked
    /// clears it, and approval marks it Used.
    /// </summary>
    private static MobilePairingSessionState? _pairing;

    /// <summary>
    /// Built from CompanyManagerService.Root each time it is read, so a changed root moves the
    /// settings file and the log file together.
    /// </summary>
    private static string SyncDirectory => Path.Combine(CompanyManagerService.Root, "MobileSync");
    private static string SettingsFile => Path.Combine(SyncDirectory, "mobile-sync.json");
    private static string LogFile => Path.Combine(SyncDirectory, "mobile-sync.log");

    public static bool IsEnabled
    {
        // A settings file that cannot be read reports false here instead of throwing.
        get { lock (Gate) { try { return LoadSettingsLocked().Enabled; } catch { return false; } } }
    }

    public static bool IsRunning
    {
        get { lock (Gate) return _listener != null; }
    }

    public static string LastError
    {
        get { lock (Gate) return _lastError; }
    }

    /// <summary>
    /// The port in use while running, otherwise the configured one.
    /// </summary>
    public static int Port
    {
        get
        {
            lock (Gate)
            {
                // While running this is the port read back from the listener's endpoint in
                // StartLocked, not the saved value.
                if (_listener != null) return _boundPort;
                try { return LoadSettingsLocked().Port; } catch { return new MobileSyncSettingsDocument().Port; }
            }
        }
    }

    public static string ListenerScope
    {
        get
        {
            lock (Gate)
            {
                // Null when settings cannot be read or the saved listen address does not parse,
                // which shows as "Not configured". An empty saved address parses to IPAddress.Any,
                // which shows as the LAN scope.
                var address = _listener != null ? _boundAddress : TryConfiguredAddressLocked();
                if (address == null) return "Not configured";
                if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return "LAN (all network interfaces)";
                if (IPAddress.IsLoopback(address)) return $"This computer only ({address})";
                return $"{address} only";
            }
        }
    }

    public static string LocalHealthUrl
    {
        get
        {
            lock (Gate)
            {
                var address = _listener != null ? _boundAddress : TryConfiguredAddressLocked();
                var port = _listener != null ? _boundPort : SafePortLocked();
                return $"https://{UrlHost(address)}:{port}/health";
            }
        }
    }

    /// <summary>
    /// Blank until an Administrator enables Mobile for the first time.
    /// </summary>
    public static string DesktopInstanceId
    {
        get { lock (Gate) { try { return LoadSettingsLocked().DesktopInstanceId; } catch { return ""; } } }
    }

    /// <summary>
    /// A snapshot of every paired device, revoked ones included; changing it changes nothing stored.
    /// </summary>
    public static IReadOnlyList<MobileDeviceRecord> Devices
    {
        get
        {
            lock (Gate)
            {
                // CloneDevice copies each record, so callers cannot change the cached _settings
                // through the returned list.
                try { return LoadSettingsLocked().Devices.Select(CloneDevice).ToList(); }
                catch { return Array.Empty<MobileDeviceRecord>(); }
            }
        }
    }

    public static MobilePairingSessionInfo? CurrentPairingSession
    {
        get
        {
            lock (Gate)
            {
                var session = _pairing;
                // The session disappears once a request on it is approved (Used), once it expires,
                // or once the listener stops. The UI then stops showing a code that the server
                // would refuse.
                if (session == null || session.Used || session.ExpiresAtUtc <= DateTime.UtcNow || _listener == null || _certificate == null)
                    return null;
                return ToSessionInfoLocked(session);
            }
        }
    }

    /// <summary>
    /// Starts the listener when Mobile is enabled and it is not already running. Settings are read
    /// again from disk before a start.
    /// </summary>
    public static void StartIfEnabled()
    {
        lock (Gate)
        {
            // An already running listener is left as it is and the settings are not reread.
            if (_listener != null) return;
            // Dropping the cache means a settings file changed or removed while the listener was
            // stopped takes effect on this start.
            _settings = null;
            MobileSyncSettingsDocument settings;
            try { settings = LoadSettingsLocked(); }
            catch (Exception ex)
            {
                // Startup does not throw on a bad settings file. The message goes to LastError and
                // the listener stays stopped.
                _lastError = ex.Message;
                return;
            }
            if (!settings.Enabled) return;
            StartLocked(settings);
        }
    }

    public static void Enable()
    {
        lock (Gate)
        {
            // The cache is dropped only when stopped. While running, the in-memory settings the
            // listener started with are kept. Unlike StartIfEnabled, an unreadable file throws
            // here before anything is saved.
            if (_listener == null) _settings = null;
            var settings = LoadSettingsLocked();
            settings.Enabled = true;
            // Made once as 32 hex digits and kept when Mobile is later disabled and enabled again,
            // so phones see the same desktop identity.
            if (string.IsNullOrWhiteSpace(settings.DesktopInstanceId))
                settings.DesktopInstanceId = Guid.NewGuid().ToString("N");
            SaveSettingsLocked(settings);
            WriteOperationalLog($"Mobile enabled; desktop {settings.DesktopInstanceId}.");
            // StartLocked does not throw. If the bind fails, Enabled stays saved as true while
            // IsRunning is false and LastError holds the reason.
            if (_listener == null) StartLocked(settings);
        }
    }

    public static void Disable()
    {
        lock (Gate)
        {
            // The saved flag is written first. If that save throws, the listener keeps running and
            // the pairing session stays open.
            var settings = LoadSettingsLocked();
            settings.Enabled = false;
            SaveSettingsLocked(settings);
            // Pending requests on the open session become Denied before the listener stops, so a
            // phone polling later gets pairing_denied.
            CancelPairingLocked();
            StopLocked();
            WriteOperationalLog("Mobile disabled; listener stopped.");
        }
    }

    /// <summary>
    /// Stops the listener at exit without changing the saved settings.
    /// </summary>
    public static void Shutdown()
    {
        lock (Gate)
        {
            // Pending requests are denied in memory only. Enabled stays true on disk, so the next
            // StartIfEnabled starts the listener again.
            CancelPairingLocked();
            StopLocked();
        }
    }

    public static MobilePairingSessionInfo BeginPairing()
    {
        lock (Gate)
        {
            var settings = LoadSettingsLocked();
            // A session needs a running listener and its certificate, because the QR payload
            // carries the bound port and the certificate fingerprint.
            if (!settings.Enabled || _listener == null || _certificate == null)
                throw new InvalidOperationException("Enable Mobile Connection before adding a device.");
            // Any earlier session is closed first and its pending requests denied, so only one
            // pairing code is ever open.
            CancelPairingLocked();
            // Requests older than an hour are finished with; dropping them keeps the list small.
            PairingRequests.RemoveAll(x => x.RequestedAtUtc < DateTime.UtcNow.AddHours(-1));
            // The code is drawn uniformly from 0 to 999999 and padded to six digits, so 4821
            // becomes "004821". The token is 32 random bytes in Base64url, which is 43 characters.
            _pairing = new MobilePairingSessionState
            {
                SessionId = Guid.NewGuid().ToString("N"),
                PairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture),
                PairingToken = NewSecret(),
                ExpiresAtUtc = DateTime.UtcNow.Add(PairingLifetime)
            };
            WriteOperationalLog($"Mobile pairing code issued; session {_pairing.SessionId}; expires {_pairing.ExpiresAtUtc:O}.");
            // The returned info carries both the code for typing by hand and the token inside the
            // QR payload.
            return ToSessionInfoLocked(_pairing);
        }
    }

    /// <summary>
    /// Closes the open pairing session and denies the requests still pending on it.
    /// </summary>
    public static void CancelPairing()
    {
        lock (Gate) CancelPairingLocked();
    }

    public static IReadOnlyList<MobilePairingRequest> GetPendingPairingRequests()
    {
        lock (Gate)
        {
            // Only Pending requests are listed, oldest first. Approved and denied ones stay in
            // memory for PairingStatus.
            return PairingRequests
                .Where(x => x.Status == "Pending")
                .OrderBy(x => x.RequestedAtUtc)
                .ToList();
        }
    }

    /// <summary>
    /// Trusts the device for the chosen user and issues its credential. Only the credential's hash
    /// is stored; the credential itself waits in memory until the phone picks it up once.
    /// </summary>
    public static MobileDeviceRecord ApprovePairingRequest(string requestId, string userId, string userName)
    {
        lock (Gate)
        {
            // Matched by exact, case-sensitive request ID. Requests come only from
            // SubmitPairingRequest.
            var request = FindRequestLocked(requestId)
                ?? throw new InvalidOperationException("That pairing request was not found. Select NEW CODE and try again.");
            // Each request is approved or denied at most once. A second attempt reports the
            // current state, for example "already denied".
            if (request.Status != "Pending")
                throw new InvalidOperationException($"That pairing request is already {request.Status.ToLowerInvariant()}.");
            // A user ID is required, while a null user name becomes empty.
            if (string.IsNullOrWhiteSpace(userId))
                throw new InvalidOperationException("Choose the IxvoLor user this device will work as.");

            var settings = LoadSettingsLocked();
            // The raw credential exists only in request.IssuedCredential until PairingStatus hands
            // it over. Only its hash reaches the settings file.
            var credential = NewSecret();
            // Device ID, name, app version and platform come from the request, which
            // SubmitPairingRequest already cleaned and cut to length.
            var device = new MobileDeviceRecord
            {
                DeviceId = ChooseDeviceId(settings, request.RequestedDeviceId),
                DeviceName = request.DeviceName,
                AssignedUserId = userId.Trim(),
                AssignedUserName = (userName ?? "").Trim(),
                PairedAtUtc = DateTime.UtcNow,
                CredentialHash = HashCredential(credential),
                CredentialAlgorithm = "SHA-256",
                MobileAppVersion = request.MobileAppVersion,
                Platform = request.Platform
            };
            // The device goes into the cached list before saving. A failed save removes it again
            // so the cache matches the file, and the request stays Pending so it can be approved
            // again.
            settings.Devices.Add(device);
            try { SaveSettingsLocked(settings); }
            catch
            {
                settings.Devices.Remove(device);
                throw;
            }

            // Status changes only after the save succeeded, so a device the phone is told about is
            // always on disk.
            request.Status = "Approved";
            request.ApprovedDeviceId = device.DeviceId;
            request.IssuedCredential = credential;
            request.CredentialDelivered = false;
            // A Used session closes pairing for new phones. Other requests already pending on it
            // can still be approved or denied.
            if (_pairing != null && _pairing.SessionId == request.SessionId) _pairing.Used = true;
            WriteOperationalLog($"Mobile device approved; device {device.DeviceId}; user {device.AssignedUserId}; request {request.RequestId}.");
            // A copy is returned, so the caller cannot change the cached record.
            return CloneDevice(device);
        }
    }

    public static void DenyPairingRequest(string requestId)
    {
        lock (Gate)
        {
            var request = FindRequestLocked(requestId)
                ?? throw new InvalidOperationException("That pairing request was not found.");
            if (request.Status != "Pending")
                throw new InvalidOperationException($"That pairing request is already {request.Status.ToLowerInvariant()}.");
            // Nothing is saved. The phone learns of the denial on its next PairingStatus poll, as
            // a 403.
            request.Status = "Denied";
            WriteOperationalLog($"Mobile pairing request denied; request {request.RequestId}.");
        }
    }

    /// <summary>
    /// The record stays for security history; its credential stops working at once.
    /// </summary>
    public static void RevokeDevice(string deviceId)
    {
        lock (Gate)
        {
            var settings = LoadSettingsLocked();
            var device = settings.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, deviceId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("That Mobile device was not found.");
            // Revoking twice neither saves nor logs again, and the first RevokedAtUtc is kept.
            if (device.IsRevoked) return;
            device.IsRevoked = true;
            device.RevokedAtUtc = DateTime.UtcNow;
            try { SaveSettingsLocked(settings); }
            catch
            {
                // The cached catalog is dropped so it is read again from disk and stays in step
                // with what was saved.
                _settings = null;
                throw;
            }
            WriteOperationalLog($"Mobile device revoked; device {device.DeviceId}.");
        }
    }

    /// <summary>
    /// Checks that Mobile is on, the device is paired and not revoked, the credential matches the
    /// stored hash, and the assigned user is active. Unknown devices and wrong credentials get the
    /// same answer. A read-only device is one on a Desktop whose licence is read-only; it is
    /// refused only when allowReadOnlyDevice is false.
    /// </summary>
    internal static MobileAuthorizedContext RequireAuthorizedMobileContext(string deviceId, string? credential, bool allowReadOnlyDevice = true)
    {
        // Only the device ID is trimmed here. BearerCredential has already trimmed the credential
        // taken from the header.
        var id = (deviceId ?? "").Trim();
        // Checked before any lock or file access, so a request without credentials never touches
        // the settings.
        if (id.Length == 0 || string.IsNullOrEmpty(credential))
            throw new MobileAuthorizationException("device_credential_required", 401, "A paired device ID and credential are required.");

        string assignedUserId;
        string matchedDeviceId;
        lock (Gate)
        {
            MobileSyncSettingsDocument settings;
            // An unreadable settings file becomes a 503 for the phone instead of a server error.
            try { settings = LoadSettingsLocked(); }
            catch
            {
                throw new MobileAuthorizationException("device_catalog_unavailable", 503, "IxvoLor Desktop cannot read its Mobile device list right now.");
            }
            if (!settings.Enabled)
                throw new MobileAuthorizationException("mobile_disabled", 503, "IxvoLor Mobile is turned off on this Desktop.");

            var device = settings.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, id, StringComparison.Ordinal));
            // Unknown devices and wrong credentials give the same 401 and the same log text. The
            // revoked check comes after the credential match, so only the holder of the right
            // credential learns the device was revoked.
            if (device == null || !CredentialMatches(device, credential))
            {
                WriteOperationalLog($"Mobile request rejected; unknown device or wrong credential; device {SafeLog(id)}.");
                throw new MobileAuthorizationException("invalid_device_credential", 401, "This device is not paired with IxvoLor Desktop.");
            }
            if (device.IsRevoked)
            {
                WriteOperationalLog($"Mobile request rejected; revoked device {device.DeviceId}.");
                throw new MobileAuthorizationException("device_revoked", 401, "This device was revoked on IxvoLor Desktop. Pair it again to reconnect.");
            }

            var now = DateTime.UtcNow;
            // Last-seen is written at most once a minute so busy syncs do not rewrite the file on
            // every request.
            if (device.LastSeenAtUtc == null || now - device.LastSeenAtUtc.Value > TimeSpan.FromMinutes(1))
            {
                device.LastSeenAtUtc = now;
                // A failed save is ignored, but the in-memory time is already updated, so the next
                // write is attempted only after another minute.
                try { SaveSettingsLocked(settings); } catch { }
            }
            // Copies are taken inside the lock, so the user lookup and the licence check below run
            // without holding Gate.
            assignedUserId = device.AssignedUserId;
            matchedDeviceId = device.DeviceId;
        }

        // Runs outside Gate, so a slow user lookup does not block the listener's other requests or
        // the Desktop UI.
        var user = UserSecurityService.GetUserForMobileAuthorization(assignedUserId);
        if (user == null || !user.IsActive)
        {
            WriteOperationalLog($"Mobile request rejected; assigned user inactive or missing; device {matchedDeviceId}.");
            throw new MobileAuthorizationException("user_inactive", 403, "The IxvoLor user assigned to this device is not active.");
        }
        // Checked last, so a device with an inactive user gets user_inactive before any licence
        // answer. Read-only counts only when the caller passes false.
        if (!allowReadOnlyDevice && LicenseService.IsReadOnly)
            throw new MobileAuthorizationException("license_read_only", 403, "IxvoLor Desktop is read-only. A current license is required.");
        return new MobileAuthorizedContext { DeviceId = matchedDeviceId, User = user };
    }

    /// <summary>
    /// Supported profiles follow BusinessProfileService.IsMobileFieldOperationsEnabled. For General
    /// Business the focus is read from the company's own settings; a company file that cannot be
    /// read counts as unsupported.
    /// </summary>
    public static bool IsCompanyMobileProfileSupported(CompanyRegistryItem? company)
    {
        // A null company is never supported.
        if (company == null) return false;
        var profile = BusinessProfileService.Normalize(company.BusinessType);
        // For other profiles the focus is passed as an empty string and no company file is opened.
        if (profile != BusinessProfileService.GeneralBusiness)
            return IsMobileProfileSupported(profile, "");
        // Only a null result, a setting that could not be read, is refused here. An empty focus
        // still goes to IsMobileProfileSupported.
        var focus = CompanyManagerService.TryReadSetting(company.DatabasePath, "BusinessFocus");
        return focus != null && IsMobileProfileSupported(profile, focus);
    }

    public static bool IsCurrentMobileProfileSupported() =>
        IsMobileProfileSupported(BusinessProfileService.Current, BusinessProfileService.CurrentFocus);

    public static bool IsMobileProfileSupported(string? profile, string? focus) =>
        BusinessProfileService.IsMobileFieldOperationsEnabled(profile, focus);

    /// <summary>
    /// Appends one UTC-stamped line to MobileSync/mobile-sync.log. Failures are swallowed, since a
    /// log write must never break a sync.
    /// </summary>
    internal static void WriteOperationalLog(string message)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(SyncDirectory);
                // Line breaks become spaces so every message, including exception text, stays on
                // one log line.
                var text = (message ?? "").Replace('\r', ' ').Replace('\n', ' ');
                // The stamp is UTC with milliseconds and a trailing Z, and is always formatted
                // with the invariant culture.
                File.AppendAllText(LogFile,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z " + text + Environment.NewLine);
            }
        }
        catch { }
    }

    private static void StartLocked(MobileSyncSettingsDocument settings)
    {
        try
        {
            // An invalid saved address throws here and is caught below, leaving the listener
            // stopped and LastError set.
            var address = ParseListenAddress(settings.ListenAddress);
            // This may create a certificate and save its thumbprint even when the bind below then
            // fails.
            var certificate = GetOrCreateCertificateLocked(settings, address);
            // LoadSettingsLocked has already replaced a port outside 1 to 65535 with the default.
            var listener = new TcpListener(address, settings.Port);
            listener.Start();
            var cts = new CancellationTokenSource();
            _listener = listener;
            _cts = cts;
            _certificate = certificate;
            _boundAddress = address;
            // Read back from the bound endpoint, which is the port reported by Port,
            // LocalHealthUrl and the QR payload.
            _boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            _lastError = "";
            // The loop gets this listener and this token directly, so StopLocked cancelling the
            // token ends exactly this loop. The task is not awaited.
            _ = Task.Run(() => AcceptLoopAsync(listener, certificate, cts.Token));
            WriteOperationalLog($"Mobile listener started on {address}:{_boundPort}; TLS; protocol {ProtocolVersion}.");
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            // Resets every listener field to its stopped value, so IsRunning reports false after a
            // failed start.
            StopLocked();
            WriteOperationalLog("Mobile listener failed to start: " + ex.Message);
        }
    }

    private static void StopLocked()
    {
        // The token is cancelled first. That ends the accept loop and, through the linked tokens,
        // every request in flight. Errors are swallowed so the field reset below always runs.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts?.Dispose();
        _cts = null;
        // Only the in-memory reference is dropped. The certificate stays in the user store and its
        // thumbprint stays in the settings for the next start.
        _certificate = null;
        _boundAddress = null;
        _boundPort = 0;
    }

    private static void CancelPairingLocked()
    {
        if (_pairing == null) return;
        // Only Pending requests of this session are denied. An Approved request keeps its
        // undelivered credential, so the phone can still collect it after the session closes.
        foreach (var request in PairingRequests.Where(x => x.SessionId == _pairing.SessionId && x.Status == "Pending"))
            request.Status = "Denied";
        _pairing = null;
    }

    /// <summary>
    /// A null or unknown ID returns null, and each caller turns that into its own not-found error.
    /// </summary>
    private static MobilePairingRequest? FindRequestLocked(string? requestId) =>
        PairingRequests.FirstOrDefault(x => string.Equals(x.RequestId, requestId, StringComparison.Ordinal));

    private static MobilePairingSessionInfo ToSessionInfoLocked(MobilePairingSessionState session)
    {
        // This can throw if the settings cannot be read, which BeginPairing passes on to its
        // caller.
        var settings = LoadSettingsLocked();
        var address = PreferredLanAddress(_boundAddress);
        // Phones pin this lowercase hex SHA-256 of the certificate's raw bytes. It is empty only
        // when no certificate is loaded.
        var sha = _certificate == null ? "" : CertificateSha256(_certificate);
        // Serialised without ApiJson, so the property names go out exactly as written here. The
        // expiry uses the round-trip "O" format.
        var qr = JsonSerializer.Serialize(new
        {
            type = "ixvolor-mobile-pairing",
            protocolVersion = ProtocolVersion,
            desktopInstanceId = settings.DesktopInstanceId,
            address,
            port = _boundPort,
            transport = "tls",
            certificateSha256 = sha,
            sessionId = session.SessionId,
            pairingToken = session.PairingToken,
            expiresAtUtc = session.ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture)
        });
        // Carries both the typed code and the token. SubmitPairingRequest accepts either one.
        return new MobilePairingSessionInfo
        {
            SessionId = session.SessionId,
            PairingCode = session.PairingCode,
            PairingToken = session.PairingToken,
            QrPayload = qr,
            Port = _boundPort,
            ExpiresAtUtc = session.ExpiresAtUtc,
            IsUsed = session.Used,
            LanAddress = address,
            Transport = "tls",
            CertificateSha256 = sha
        };
    }

    /// <summary>
    /// Keeps the phone's own device ID when it is usable and not taken; otherwise a new one is made.
    /// </summary>
    private static string ChooseDeviceId(MobileSyncSettingsDocument settings, string? requested)
    {
        // "pixel-7_a.1" is kept as it is. "my phone" fails because of its space, and "ABC" fails
        // when "abc" is already paired, since that check ignores case. Both then get a new
        // 32-hex-digit ID.
        var id = (requested ?? "").Trim();
        var usable = id.Length is > 0 and <= 100
                     && id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.')
                     && !settings.Devices.Any(x => string.Equals(x.DeviceId, id, StringComparison.OrdinalIgnoreCase));
        return usable ? id : Guid.NewGuid().ToString("N");
    }

    private static MobileDeviceRecord CloneDevice(MobileDeviceRecord x) => new()
    {
        DeviceId = x.DeviceId,
        DeviceName = x.DeviceName,
        AssignedUserId = x.AssignedUserId,
        AssignedUserName = x.AssignedUserName,
        PairedAtUtc = x.PairedAtUtc,
        LastSeenAtUtc = x.LastSeenAtUtc,
        IsRevoked = x.IsRevoked,
        RevokedAtUtc = x.RevokedAtUtc,
        CredentialHash = x.CredentialHash,
        CredentialAlgorithm = x.CredentialAlgorithm,
        MobileAppVersion = x.MobileAppVersion,
        Platform = x.Platform
    };

    /// <summary>
    /// 32 random bytes encode to 43 Base64url characters. This is used for pairing tokens and
    /// device credentials alike.
    /// </summary>
    private static string NewSecret() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Base64 of 32 bytes is 44 characters ending in one '='. Trimming it and swapping '+' and '/'
    /// gives 43 characters that need no escaping in URLs or headers.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Gives 64 lowercase hex digits over the credential's UTF-8 bytes, the form stored as
    /// CredentialHash.
    /// </summary>
    private static string HashCredential(string credential) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential))).ToLowerInvariant();

    /// <summary>
    /// A blank algorithm reads as SHA-256, as the record documents; any other algorithm never matches.
    /// </summary>
    private static bool CredentialMatches(MobileDeviceRecord device, string credential)
    {
        var algorithm = string.IsNullOrWhiteSpace(device.CredentialAlgorithm) ? "SHA-256" : device.CredentialAlgorithm.Trim();
        // Records written by ApprovePairingRequest always say "SHA-256", which matches in any
        // casing.
        if (!algorithm.Equals("SHA-256", StringComparison.OrdinalIgnoreCase)) return false;
        return FixedEqualsHex(HashCredential(credential), device.CredentialHash);
    }

    private static bool FixedEqualsHex(string a, string b)
    {
        try
        {
            // Both sides are decoded to bytes, so hex case and surrounding spaces do not matter.
            // Malformed hex fails the decode and lands in the catch as no match.
            var left = Convert.FromHexString((a ?? "").Trim());
            var right = Convert.FromHexString((b ?? "").Trim());
            // Empty hashes never match, and lengths must agree before the fixed-time comparison
            // runs.
            return left.Length > 0 && left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch { return false; }
    }

    private static bool FixedEqualsText(string a, string b)
    {
        var left = Encoding.UTF8.GetBytes(a ?? "");
        var right = Encoding.UTF8.GetBytes(b ?? "");
        // An empty input never matches. The comparison takes the same time whatever bytes differ.
        return left.Length > 0 && left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
    }

    private static string SafeLog(string? value)
    {
        var text = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // For example, a 120-character device name is logged as its first 80 characters.
        return text.Length <= 80 ? text : text[..80];
    }

    private static string Clean(string? value, int max, string fallback = "")
    {
        // Clean(" Pixel\r\n", 40) gives "Pixel", and Clean(null, 120, "Mobile device") gives
        // "Mobile device".
        var v = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The fallback also goes through the length cap below.
        if (v.Length == 0) v = fallback;
        return v.Length <= max ? v : v[..max];
    }

    // ---- settings and certificate ----

    /// <summary>
    /// Reads the settings once and keeps them; they are read again if the app data root changes.
    /// A file that exists but cannot be read is never replaced: the error is passed on.
    /// </summary>
    private static MobileSyncSettingsDocument LoadSettingsLocked()
    {
        // The cache is reused only while it came from the current path. A changed app data root
        // forces a fresh read.
        var path = SettingsFile;
        if (_settings != null && string.Equals(_settingsLoadedFrom, path, StringComparison.Ordinal))
            return _settings;

        MobileSyncSettingsDocument settings;
        // A missing file gives defaults held only in memory. Nothing is written until the next
        // save.
        if (File.Exists(path))
        {
            try
            {
                // A file holding the JSON literal null deserialises to null and is reported as
                // empty.
                settings = JsonSerializer.Deserialize<MobileSyncSettingsDocument>(File.ReadAllText(path), SettingsJson)
                    ?? throw new InvalidDataException("The file is empty.");
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only read and parse failures are wrapped. Any other exception passes through
                // unchanged.
                throw new InvalidDataException("The IxvoLor Mobile settings could not be read: " + ex.Message, ex);
            }
        }
        else
        {
            settings = new MobileSyncSettingsDocument();
        }

        // Nulls are filled in after every load, so the rest of the class can use these members
        // without null checks.
        settings.Devices ??= new List<MobileDeviceRecord>();
        settings.Devices.RemoveAll(x => x == null);
        settings.DesktopInstanceId ??= "";
        settings.ListenAddress ??= "";
        settings.TransportCertificateThumbprint ??= "";
        // A saved port of 0 or 70000, for example, falls back to the default port.
        if (settings.Port is < 1 or > 65535) settings.Port = new MobileSyncSettingsDocument().Port;
        // The normalised values are cached but not written back until something saves.
        _settings = settings;
        _settingsLoadedFrom = path;
        return settings;
    }

    private static void SaveSettingsLocked(MobileSyncSettingsDocument settings)
    {
        Directory.CreateDirectory(SyncDirectory);
        var path = SettingsFile;
        // A new temp name on each save means two saves never share a temporary file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, SettingsJson));
        // The existing file is replaced only after the new text is fully written, so a failed
        // write leaves the old settings in place.
        File.Move(temp, path, true);
        _settings = settings;
        _settingsLoadedFrom = path;
    }

    private static IPAddress? TryConfiguredAddressLocked()
    {
        // Null when the settings cannot be read or the address does not parse.
        try { return ParseListenAddress(LoadSettingsLocked().ListenAddress); } catch { return null; }
    }

    private static int SafePortLocked()
    {
        try { return LoadSettingsLocked().Port; } catch { return new MobileSyncSettingsDocument().Port; }
    }

    private static IPAddress ParseListenAddress(string? value)
    {
        var text = (value ?? "").Trim();
        // An empty address means every IPv4 interface.
        if (text.Length == 0) return IPAddress.Any;
        return IPAddress.TryParse(text, out var address)
            ? address
            : throw new InvalidDataException($"The Mobile listen address '{text}' is not a valid IP address.");
    }

    private static string UrlHost(IPAddress? address)
    {
        // A wildcard or unknown address cannot be dialled, so the local health URL uses localhost
        // instead.
        if (address == null || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return "localhost";
        // IPv6 addresses need brackets in a URL, for example [::1].
        return address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
    }

    /// <summary>
    /// The address a phone should dial: the bound one when the listener is limited to one address,
    /// otherwise the first active LAN IPv4 address, otherwise the computer name.
    /// </summary>
    private static string PreferredLanAddress(IPAddress? bound)
    {
        // A listener limited to one specific address is always dialled there.
        if (bound != null && !bound.Equals(IPAddress.Any) && !bound.Equals(IPAddress.IPv6Any))
            return bound.ToString();
        try
        {
            // The first IPv4 address of the first active, non-loopback interface wins, in the
            // order GetAllNetworkInterfaces returns them.
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        return ip.Address.ToString();
            }
        }
        catch { }
        // The computer name does not parse as an IP address, so it is never added to a new
        // certificate's SANs.
        return Environment.MachineName;
    }

    /// <summary>
    /// Reuses the desktop's certificate from the current user's store while it has a private key and
    /// more than 14 days left; otherwise makes a new self-signed one and saves its thumbprint.
    /// </summary>
    private static X509Certificate2 GetOrCreateCertificateLocked(MobileSyncSettingsDocument settings, IPAddress bound)
    {
        // A blank thumbprint, such as before the first start, goes straight to making a new
        // certificate.
        if (!string.IsNullOrWhiteSpace(settings.TransportCertificateThumbprint))
        {
            var existing = FindCertificate(settings.TransportCertificateThumbprint);
            // A certificate with 10 days left, for example, is replaced on this start. The old one
            // is left in the store.
            if (existing is { HasPrivateKey: true } && existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(14))
                return existing;
        }

        // 2048-bit RSA key, signed with SHA-256 and PKCS#1 padding.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=IxvoLor Mobile " + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marked as not a certificate authority, and both usage extensions are critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, true));
        var sans = new SubjectAlternativeNameBuilder();
        sans.AddDnsName("localhost");
        sans.AddIpAddress(IPAddress.Loopback);
        if (!bound.Equals(IPAddress.Any) && !bound.Equals(IPAddress.IPv6Any) && !IPAddress.IsLoopback(bound))
            sans.AddIpAddress(bound);
        if (IPAddress.TryParse(PreferredLanAddress(bound), out var lan) && !IPAddress.IsLoopback(lan) && !lan.Equals(bound))
            sans.AddIpAddress(lan);
        request.CertificateExtensions.Add(sans.Build());
        // Valid from five minutes before now for five years, so a peer whose clock runs a few
        // minutes behind still sees it as valid.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5));
        // Reloading through PFX with PersistKeySet keeps the private key persisted, so the stored
        // certificate still has its key on later starts.
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
        // Stored in the current user's personal store, where FindCertificate looks on the next
        // start.
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
        // Saving the thumbprint lets the next start reuse this certificate, which keeps the
        // fingerprint that phones pinned.
        settings.TransportCertificateThumbprint = certificate.Thumbprint ?? "";
        SaveSettingsLocked(settings);
        return certificate;
    }

    private static X509Certificate2? FindCertificate(string thumbprint)
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so the self-signed certificate is found even though its chain is
            // not trusted. Any store error gives null, which leads to a new certificate.
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// The same fingerprint goes into the QR payload and the credential pickup, both taken over the
    /// certificate's raw DER bytes.
    /// </summary>
    private static string CertificateSha256(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();

    // ---- TLS listener and HTTP ----

    private static async Task AcceptLoopAsync(TcpListener listener, X509Certificate2 certificate, CancellationToken token)
    {
        // Ends when StopLocked cancels the token or stops the listener, which surface as the two
        // exceptions handled below.
        while (!token.IsCancellationRequested)
        {
            TcpClient? accepted = null;
            try
            {
                accepted = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                var client = accepted;
                // Each connection runs on its own task and is not awaited, so a slow phone does
                // not hold up accepts. Passing None means the task always starts, so
                // HandleClientAsync disposes the client even if a stop is already under way.
                _ = Task.Run(() => HandleClientAsync(client, certificate, token), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                accepted?.Dispose();
                break;
            }
            catch (ObjectDisposedException)
            {
                accepted?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // Any other accept failure goes to LastError, and a 250 ms pause keeps a
                // persistent error from spinning the loop.
                accepted?.Dispose();
                lock (Gate) _lastError = ex.Message;
                try { await Task.Delay(250, token).ConfigureAwait(false); } catch { break; }
            }
        }
    }

    /// <summary>
    /// One request per connection: TLS handshake, read the request, answer, close.
    /// </summary>
    private static async Task HandleClientAsync(TcpClient client, X509Certificate2 certificate, CancellationToken token)
    {
        // The client is disposed however the method ends.
        using var _ = client;
        // Either the listener stopping or the 60-second limit cancels every step below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(RequestTimeout);
        try
        {
            // Passing false means disposing the SslStream also closes the network stream.
            using var ssl = new SslStream(client.GetStream(), false);
            // Only TLS 1.2 and 1.3 are offered, and no client certificate is asked for. Phones
            // prove themselves with the bearer credential instead.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, timeout.Token).ConfigureAwait(false);

            MobileHttpRequest request;
            try
            {
                request = await ReadRequestAsync(ssl, timeout.Token).ConfigureAwait(false);
            }
            catch (MobileRequestException ex)
            {
                // A malformed request still gets a JSON error with its own status, such as 413 or
                // 431, before the connection closes.
                await WriteJsonAsync(ssl, ex.HttpStatus, Error(ex.Code, ex.Message), timeout.Token).ConfigureAwait(false);
                return;
            }
            var (status, payload) = await DispatchAsync(request, timeout.Token).ConfigureAwait(false);
            await WriteJsonAsync(ssl, status, payload, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or AuthenticationException or ObjectDisposedException or SocketException)
        {
            // Dropped connections, port scans and failed handshakes are not worth a log line.
        }
        catch (Exception ex)
        {
            WriteOperationalLog($"Mobile connection error: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static async Task<(int Status, object? Payload)> DispatchAsync(MobileHttpRequest request, CancellationToken token)
    {
        try
        {
            // Exceptions from RouteAsync and the services it calls are turned into statuses below,
            // so only a failure while writing leaves HandleClientAsync with no answer sent.
            return await RouteAsync(request, token).ConfigureAwait(false);
        }
        catch (MobileAuthorizationException ex)
        {
            return (ex.HttpStatus, Error(ex.Code, ex.Message));
        }
        catch (MobileRequestException ex)
        {
            return (ex.HttpStatus, Error(ex.Code, ex.Message));
        }
        catch (JsonException)
        {
            // A body that does not match the expected type answers 400 instead of 500.
            return (400, Error("invalid_json", "The request body is not valid JSON for this request."));
        }
        catch (UnauthorizedAccessException ex)
        {
            // The exception's own message is sent with the 403.
            return (403, Error("forbidden", ex.Message));
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with method and path, while the phone gets only a
            // generic message.
            WriteOperationalLog($"Mobile request failed; {request.Method} {SafeLog(request.Path)}; {ex.GetType().Name}: {ex.Message}");
            return (500, Error("server_error", "IxvoLor Desktop could not complete the Mobile request."));
        }
    }

    /// <summary>
    /// Routes (JSON in and out):
    /// GET  /health
    /// POST /mobile/pairing/requests                      pairing code or token, device details
    /// POST /mobile/pairing/status                        requestId; returns the credential once
    /// GET  /mobile/device/status
    /// GET  /mobile/companies
    /// GET  /mobile/companies/{companyId}
    /// GET  /mobile/companies/{companyId}/customers
    /// POST /mobile/companies/{companyId}/customers       quick add
    /// GET  /mobile/companies/{companyId}/products-services
    /// GET  /mobile/companies/{companyId}/jobs
    /// POST /mobile/companies/{companyId}/field-estimates
    /// POST /mobile/companies/{companyId}/field-estimates/photos
    /// POST /mobile/companies/{companyId}/sales-documents
    /// POST /mobile/companies/{companyId}/sent-records
    /// POST /mobile/companies/{companyId}/routes/three-leg
    /// Every /mobile route except pairing needs the X-IxvoLor-Device-Id header and
    /// "Authorization: Bearer {credential}".
    /// </summary>
    private static async Task<(int Status, object? Payload)> RouteAsync(MobileHttpRequest request, CancellationToken token)
    {
        // Segments are unescaped after splitting, so "/mobile/companies/a%2Fb" gives the company
        // ID "a/b" in a single segment.
        var segments = request.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var method = request.Method;

        // Health needs no credential and reveals only version and identity details.
        if (segments is ["health"])
        {
            if (method != "GET") return MethodNotAllowed();
            return (200, new
            {
                service = "IxvoLor Mobile",
                status = "ok",
                protocolVersion = ProtocolVersion,
                productVersion = ProductVersion,
                desktopInstanceId = DesktopInstanceId,
                transport = "tls"
            });
        }

        // Every other path must start with "mobile" and have at least two segments.
        if (segments.Length < 2 || segments[0] != "mobile")
            return NotFound();

        // Both pairing routes run before any credential is read, since the phone has none yet.
        if (segments is ["mobile", "pairing", "requests"])
            return method == "POST" ? SubmitPairingRequest(Body<PairingRequestBody>(request)) : MethodNotAllowed();
        if (segments is ["mobile", "pairing", "status"])
            return method == "POST" ? PairingStatus(Body<PairingStatusBody>(request)) : MethodNotAllowed();

        // A missing header reads as an empty string. RequireAuthorizedMobileContext later rejects
        // it with 401.
        var deviceId = request.Header(DeviceIdHeader);
        // A missing or non-Bearer Authorization header gives an empty credential.
        var credential = BearerCredential(request.Header("Authorization"));

        if (segments is ["mobile", "device", "status"])
            return method == "GET" ? (200, CredentialStatus(deviceId, credential)) : MethodNotAllowed();

        if (segments[1] != "companies") return NotFound();
        // "/mobile/companies" on its own lists the companies this device may see.
        if (segments.Length == 2)
            return method == "GET" ? (200, MobileReadOnlySyncService.GetAuthorizedCompanies(deviceId, credential)) : MethodNotAllowed();

        // Segment 2 is the company ID and is passed on as given. The remaining segments pick the
        // operation.
        var companyId = segments[2];
        switch (segments.Skip(3).ToArray())
        {
            case []:
                return method == "GET" ? (200, MobileReadOnlySyncService.GetCompany(deviceId, credential, companyId)) : MethodNotAllowed();
            case ["customers"]:
                if (method == "GET") return (200, MobileReadOnlySyncService.GetCustomers(deviceId, credential, companyId));
                if (method == "POST")
                {
                    var result = MobileFieldOperationsService.QuickAddCustomer(deviceId, credential, companyId, Body<MobileQuickAddCustomerRequest>(request)!);
                    // 201 when a customer was created, 200 when an existing active one was reused.
                    return (result.Created ? 201 : 200, result);
                }
                return MethodNotAllowed();
            case ["products-services"]:
                return method == "GET" ? (200, MobileReadOnlySyncService.GetProductsServices(deviceId, credential, companyId)) : MethodNotAllowed();
            case ["jobs"]:
                return method == "GET" ? (200, MobileReadOnlySyncService.GetJobs(deviceId, credential, companyId)) : MethodNotAllowed();
            case ["field-estimates"]:
                return method == "POST"
                    ? (200, MobileFieldOperationsService.SaveFieldEstimate(deviceId, credential, companyId, Body<MobileFieldEstimateRequest>(request)!))
                    : MethodNotAllowed();
            case ["field-estimates", "photos"]:
                return method == "POST"
                    ? (200, MobileFieldOperationsService.SaveEstimatePhoto(deviceId, credential, companyId, Body<MobileEstimatePhotoRequest>(request)!))
                    : MethodNotAllowed();
            case ["sales-documents"]:
                return method == "POST"
                    ? (200, MobileFieldOperationsService.SaveSalesDocument(deviceId, credential, companyId, Body<MobileSalesDocumentRequest>(request)!))
                    : MethodNotAllowed();
            case ["sent-records"]:
                if (method != "POST") return MethodNotAllowed();
                // RecordSent returns nothing, so success is a fixed { ok: true }.
                MobileFieldOperationsService.RecordSent(deviceId, credential, companyId, Body<MobileSentRecordRequest>(request)!);
                return (200, new { ok = true });
            case ["routes", "three-leg"]:
                if (method != "POST") return MethodNotAllowed();
                // The only awaited route, since it waits on GoogleMapsRouteService.
                return (200, await CalculateRouteAsync(deviceId, credential, companyId, Body<MobileThreeLegRouteRequest>(request), token).ConfigureAwait(false));
            default:
                return NotFound();
        }
    }

    /// <summary>
    /// Routing belongs to the Pilot / Escort workflow, so the device's user needs company access and
    /// Mobile.UsePilotWorkflow before the Desktop calls Google on its behalf.
    /// </summary>
    private static Task<MobileThreeLegRouteResult> CalculateRouteAsync(
        string deviceId, string credential, string companyId, MobileThreeLegRouteRequest? body, CancellationToken token)
    {
        const string operation = "calculate a route";
        // Each check throws before the next runs, so the route call is reached only after device,
        // company and permission all pass.
        var context = RequireAuthorizedMobileContext(deviceId, credential);
        MobileReadOnlySyncService.DemandAuthorizedCompany(context, companyId, null, operation);
        MobileReadOnlySyncService.DemandMobilePermission(context, companyId, "Mobile.UsePilotWorkflow", operation);
        // A missing body becomes an empty request object.
        return GoogleMapsRouteService.CalculateAsync(body ?? new MobileThreeLegRouteRequest(), token);
    }

    /// <summary>
    /// A phone presents the pairing token from the QR code, or the six-digit code typed by hand,
    /// while the Desktop's pairing session is open. The request then waits for the Desktop user.
    /// </summary>
    private static (int, object?) SubmitPairingRequest(PairingRequestBody? body)
    {
        // A missing body becomes empty values, which fail the match below with 403.
        body ??= new PairingRequestBody();
        lock (Gate)
        {
            var settings = LoadSettingsLocked();
            if (!settings.Enabled)
                throw new MobileRequestException("mobile_disabled", 503, "IxvoLor Mobile is turned off on this Desktop.");
            var session = _pairing;
            // An approved, expired or absent session gives 410, telling the phone to ask for a new
            // code.
            if (session == null || session.Used || session.ExpiresAtUtc <= DateTime.UtcNow)
                throw new MobileRequestException("pairing_not_open", 410, "No pairing code is open on IxvoLor Desktop. Ask for a new code.");

            var token = (body.PairingToken ?? "").Trim();
            // Spaces and hyphens are removed, so "123 456" and "123-456" both become "123456".
            var code = new string((body.PairingCode ?? "").Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());
            // A token, when sent, is the only thing checked. A wrong token fails even if a correct
            // code is also sent.
            var matches = token.Length > 0
                ? FixedEqualsText(token, session.PairingToken)
                : code.Length > 0 && FixedEqualsText(code, session.PairingCode);
            if (!matches)
            {
                WriteOperationalLog("Mobile pairing request rejected; wrong pairing code or token.");
                throw new MobileRequestException("pairing_code_invalid", 403, "That pairing code is not valid.");
            }

            // Every phone-supplied value is cleaned and cut to length before it is stored or
            // logged. A blank device name becomes "Mobile device".
            var request = new MobilePairingRequest
            {
                RequestId = Guid.NewGuid().ToString("N"),
                SessionId = session.SessionId,
                RequestedDeviceId = Clean(body.DeviceId, 100),
                DeviceName = Clean(body.DeviceName, 120, "Mobile device"),
                RequestedUserId = Clean(body.RequestedUserId, 100),
                RequestedUserName = Clean(body.RequestedUserName, 120),
                RequestedAtUtc = DateTime.UtcNow,
                MobileAppVersion = Clean(body.MobileAppVersion, 40),
                Platform = Clean(body.Platform, 40),
                Status = "Pending"
            };
            PairingRequests.Add(request);
            WriteOperationalLog($"Mobile pairing request received; request {request.RequestId}; device name {SafeLog(request.DeviceName)}.");
            // 202 Accepted. The phone keeps the requestId and polls PairingStatus until the
            // Desktop user decides.
            return (202, new
            {
                requestId = request.RequestId,
                status = request.Status,
                desktopInstanceId = settings.DesktopInstanceId,
                expiresAtUtc = session.ExpiresAtUtc
            });
        }
    }

    /// <summary>
    /// The phone polls with its request ID. Once approved, the credential is returned exactly once
    /// and then forgotten.
    /// </summary>
    private static (int, object?) PairingStatus(PairingStatusBody? body)
    {
        lock (Gate)
        {
            // A missing body or ID becomes an empty string, which finds no request and gives 404.
            var request = FindRequestLocked((body?.RequestId ?? "").Trim())
                ?? throw new MobileRequestException("pairing_request_not_found", 404, "That pairing request was not found.");
            switch (request.Status)
            {
                case "Pending":
                    return (202, new { requestId = request.RequestId, status = request.Status });
                // Matches only the first poll after approval, while the credential is still held.
                case "Approved" when !request.CredentialDelivered && request.IssuedCredential != null:
                    // Settings are read under the same lock, so the device saved by
                    // ApprovePairingRequest is normally found. Empty strings stand in if it is
                    // not.
                    var device = LoadSettingsLocked().Devices.FirstOrDefault(x => string.Equals(x.DeviceId, request.ApprovedDeviceId, StringComparison.Ordinal));
                    var payload = new
                    {
                        requestId = request.RequestId,
                        status = request.Status,
                        deviceId = request.ApprovedDeviceId,
                        deviceCredential = request.IssuedCredential,
                        assignedUserId = device?.AssignedUserId ?? "",
                        assignedUserName = device?.AssignedUserName ?? "",
                        desktopInstanceId = LoadSettingsLocked().DesktopInstanceId,
                        certificateSha256 = _certificate == null ? "" : CertificateSha256(_certificate)
                    };
                    // Cleared right after the payload is built, so a second poll falls to the next
                    // case and gets 410.
                    request.CredentialDelivered = true;
                    request.IssuedCredential = null;
                    WriteOperationalLog($"Mobile device credential delivered; device {request.ApprovedDeviceId}; request {request.RequestId}.");
                    return (200, payload);
                case "Approved":
                    throw new MobileRequestException("credential_already_delivered", 410, "The device credential for this request was already delivered.");
                // Denied is the only other status a request can have here.
                default:
                    throw new MobileRequestException("pairing_denied", 403, "IxvoLor Desktop denied this pairing request.");
            }
        }
    }

    /// <summary>
    /// Tells a phone whether its credential still works without handing out anything else. An
    /// unknown device and a wrong credential both read as Missing.
    /// </summary>
    private static MobileCredentialStatus CredentialStatus(string deviceId, string credential)
    {
        lock (Gate)
        {
            MobileSyncSettingsDocument settings;
            try { settings = LoadSettingsLocked(); }
            catch { return new MobileCredentialStatus { DeviceId = deviceId, State = MobileCredentialState.CatalogUnavailable }; }
            // The ID is trimmed for the lookup, but a miss echoes the ID exactly as sent.
            var device = settings.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, deviceId.Trim(), StringComparison.Ordinal));
            if (device == null || string.IsNullOrEmpty(credential) || !CredentialMatches(device, credential))
                return new MobileCredentialStatus { DeviceId = deviceId, State = MobileCredentialState.Missing };
            // A revoked device with the right credential is told Revoked. Its user's status and
            // the Enabled flag are not checked here.
            return new MobileCredentialStatus
            {
                DeviceId = device.DeviceId,
                AssignedUserId = device.AssignedUserId,
                AssignedUserName = device.AssignedUserName,
                State = device.IsRevoked ? MobileCredentialState.Revoked : MobileCredentialState.Active
            };
        }
    }

    /// <summary>
    /// An empty or whitespace body gives null. Invalid JSON throws JsonException, which
    /// DispatchAsync answers with 400.
    /// </summary>
    private static T? Body<T>(MobileHttpRequest request) where T : class =>
        string.IsNullOrWhiteSpace(request.Body) ? null : JsonSerializer.Deserialize<T>(request.Body, ApiJson);

    private static string BearerCredential(string authorization)
    {
        const string prefix = "Bearer ";
        // "bearer abc " gives "abc", since the prefix ignores case. Any other scheme gives an
        // empty credential.
        return authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? authorization[prefix.Length..].Trim() : "";
    }

    /// <summary>
    /// Every error body has the shape { code, message }.
    /// </summary>
    private static object Error(string code, string message) => new { code, message };
    private static (int, object?) NotFound() => (404, Error("not_found", "No such IxvoLor Mobile route."));
    private static (int, object?) MethodNotAllowed() => (405, Error("method_not_allowed", "That method is not allowed on this IxvoLor Mobile route."));

    private static async Task<MobileHttpRequest> ReadRequestAsync(Stream stream, CancellationToken token)
    {
        // Reads in 8 KiB chunks. Bytes of the body that arrive with the header are kept and used
        // below.
        var buffer = new byte[8192];
        using var received = new MemoryStream();
        var headerEnd = -1;
        while (headerEnd < 0)
        {
            // Checked before each read, as MaxHeaderBytes describes.
            if (received.Length > MaxHeaderBytes)
                throw new MobileRequestException("bad_request", 431, "The request header is too large.");
            var read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0) throw new IOException("The connection closed before the request header ended.");
            received.Write(buffer, 0, read);
            // The whole received buffer is scanned again after each read, so a CRLFCRLF split
            // across two reads is still found.
            headerEnd = IndexOfHeaderEnd(received.GetBuffer(), (int)received.Length);
        }

        var data = received.GetBuffer();
        var total = (int)received.Length;
        // The header is decoded as ASCII up to, but not including, the blank line.
        var lines = Encoding.ASCII.GetString(data, 0, headerEnd).Split("\r\n");
        var requestLine = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The request line must be exactly method, target and a version starting "HTTP/1.", as in
        // "GET /health HTTP/1.1".
        if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            throw new MobileRequestException("bad_request", 400, "The request line is not valid HTTP/1.1.");

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped. A repeated header keeps
            // its last value.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        // Only Content-Length bodies are read, so any Transfer-Encoding header is refused.
        if (headers.ContainsKey("Transfer-Encoding"))
            throw new MobileRequestException("bad_request", 400, "Send the request body with Content-Length; chunked bodies are not supported.");

        var length = 0;
        // NumberStyles.None allows digits only, so "+5", " 5" and "-1" are all refused. With no
        // Content-Length the body is empty.
        if (headers.TryGetValue("Content-Length", out var rawLength) &&
            (!int.TryParse(rawLength, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0))
            throw new MobileRequestException("bad_request", 400, "Content-Length is not valid.");
        // The size is checked before the body array is allocated.
        if (length > MaxBodyBytes)
            throw new MobileRequestException("payload_too_large", 413, "The request body is too large.");

        var body = new byte[length];
        // The body starts after the four bytes of CRLFCRLF.
        var bodyStart = headerEnd + 4;
        // If the header ends at byte 200 and 1000 bytes have arrived with Content-Length 500, the
        // 500 bytes from offset 204 are copied. Anything past Content-Length is ignored.
        var offset = Math.Min(total - bodyStart, length);
        Array.Copy(data, bodyStart, body, 0, offset);
        while (offset < length)
        {
            var read = await stream.ReadAsync(body.AsMemory(offset, length - offset), token).ConfigureAwait(false);
            if (read == 0) throw new IOException("The connection closed before the request body ended.");
            offset += read;
        }

        // The query string and fragment are dropped, so routing sees only the path.
        var path = requestLine[1].Split('?', '#')[0];
        // The method is upper-cased for the route checks, and the body is decoded as UTF-8.
        return new MobileHttpRequest(requestLine[0].ToUpperInvariant(), path, headers, Encoding.UTF8.GetString(body));
    }

    private static int IndexOfHeaderEnd(byte[] data, int count)
    {
        // Returns the index of the first CR of the first CRLFCRLF, or -1 while none has arrived.
        for (var i = 0; i + 3 < count; i++)
            if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
                return i;
        return -1;
    }

    private static async Task WriteJsonAsync(Stream stream, int statusCode, object? payload, CancellationToken token)
    {
        // A null payload sends an empty body with Content-Length 0. Serialising by the runtime
        // type writes anonymous objects in full.
        var bytes = payload == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(payload, payload.GetType(), ApiJson);
        // Only these statuses have reason phrases. Any other code goes out with the word "Error".
        var reason = statusCode switch
        {
            200 => "OK",
            201 => "Created",
            202 => "Accepted",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            409 => "Conflict",
            410 => "Gone",
            413 => "Payload Too Large",
            431 => "Request Header Fields Too Large",
            500 => "Internal Server Error",
            502 => "Bad Gateway",
            503 => "Service Unavailable",
            504 => "Gateway Timeout",
            _ => "Error"
        };
        // Content-Length is the exact byte count of the body. Connection: close matches the
        // one-request-per-connection handling, and no-store keeps credentials out of caches.
        var header = new StringBuilder()
            .Append("HTTP/1.1 ").Append(statusCode.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(reason).Append("\r\n")
            .Append("Content-Type: application/json; charset=utf-8\r\n")
            .Append("Content-Length: ").Append(bytes.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n")
            .Append("Cache-Control: no-store\r\n")
            .Append(statusCode == 401 ? "WWW-Authenticate: Bearer\r\n" : "")
            .Append("Connection: close\r\n\r\n")
            .ToString();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), token).ConfigureAwait(false);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds a request as ReadRequestAsync parsed it: upper-cased method, path without query,
    /// headers that ignore case, and the body as text.
    /// </summary>
    private sealed record MobileHttpRequest(string Method, string Path, IReadOnlyDictionary<string, string> Headers, string Body)
    {
        /// <summary>
        /// A missing header reads as an empty string, never null.
        /// </summary>
        public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : "";
    }

    /// <summary>
    /// Bound through ApiJson, so the phone sends these names in camelCase. Every value may be
    /// missing.
    /// </summary>
    private sealed class PairingRequestBody
    {
        public string? PairingCode { get; set; }
        public string? PairingToken { get; set; }
        public string? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public string? RequestedUserId { get; set; }
        public string? RequestedUserName { get; set; }
        public string? MobileAppVersion { get; set; }
        public string? Platform { get; set; }
    }

    /// <summary>
    /// Only the request ID is read. It is trimmed before the lookup.
    /// </summary>
    private sealed class PairingStatusBody
    {
        public string? RequestId { get; set; }
    }
}
