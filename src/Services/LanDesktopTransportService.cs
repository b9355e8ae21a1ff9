/*
 * Runs a small HTTP-over-TLS service on the primary host desktop, plus the client calls other
 * desktops on the LAN use to reach it. On the host, StartIfPrimaryHost loads or creates a stored
 * identity (port and certificate thumbprint). It reuses or creates a self-signed certificate in
 * the current-user store, starts a TcpListener, and publishes address, port and SHA-256
 * fingerprint through LanTopologyService. Each accepted connection gets a TLS handshake, one
 * hand-parsed request, route dispatch and one JSON response before it closes. On the client side,
 * every call opens a fresh connection, accepts the server certificate only when its SHA-256
 * matches the pinned fingerprint, sends one JSON POST and turns the status code into a result or
 * an exception. Listener, cancellation source, last error and the identity file are static state
 * guarded by Gate.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Data;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// TLS transport for desktop LAN mode.
/// Clients pin the Primary Host certificate by its SHA-256 fingerprint.
/// </summary>
public static class LanDesktopTransportService
{
    /// <summary>
    /// Used whenever the stored identity's port falls outside 1024–65535; see LoadIdentityLocked.
    /// </summary>
    public const int DefaultPort = 51249;
    /// <summary>
    /// Reported in the /health and /desktop/ping responses and in the start audit entry; no code
    /// here compares it with a peer's value.
    /// </summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// One lock for the listener, cancellation source, last error text, and the identity file and
    /// certificate store work; every method whose name ends in Locked expects its caller to hold it
    /// already.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Case-insensitive binding lets the camelCase ping body ({"companyId":…}) and the PascalCase
    /// bodies from a plain JsonSerializer.Serialize both land on the same DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Recomputed on each access, so it follows whatever CompanyManagerService.Root returns at that
    /// moment.
    /// </summary>
    private static string TransportDirectory => Path.Combine(CompanyManagerService.Root, "LanDesktopTransport");
    private static string IdentityFile => Path.Combine(TransportDirectory, "identity.json");
    /// <summary>
    /// Non-null exactly while an accept loop is meant to run; IsListening reports this field, not
    /// whether the socket is still healthy.
    /// </summary>
    private static TcpListener? _listener;
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Message of the latest start failure or accept-loop error; only a successful start clears it.
    /// </summary>
    private static string _lastError = "";

    public static bool IsListening
    {
        get { lock (Gate) return _listener != null; }
    }
    public static string LastError
    {
        get { lock (Gate) return _lastError; }
    }

    /// <summary>
    /// Builds what a client needs to reach and pin this host without starting the listener. As a
    /// side effect it may create, store and persist a new certificate, which changes the
    /// fingerprint clients must pin.
    /// </summary>
    public static LanTransportAdvertisement EnsureHostAdvertisement()
    {
        lock (Gate)
        {
            var identity = LoadIdentityLocked();
            var cert = GetOrCreateCertificateLocked(identity);
            var sha = CertificateSha256(cert);
            return new LanTransportAdvertisement
            {
                Address = GetPreferredLanAddress(),
                Port = identity.Port,
                CertificateSha256 = sha
            };
        }
    }

    /// <summary>
    /// Always tears down the current listener first, so calling it again acts as a restart. It then
    /// returns quietly with nothing listening when LAN mode is off, this desktop is not the primary
    /// host, or the license is read-only. On success the certificate exists before the socket
    /// opens, and the advertisement is published only after the listener is up.
    /// </summary>
    public static void StartIfPrimaryHost()
    {
        lock (Gate)
        {
            StopLocked();
            var topology = LanTopologyService.GetStatus();
            // This early return leaves _lastError unchanged, so an old error can still show after
            // the listener has been stopped on purpose.
            if (!topology.LanEnabled || !topology.IsCurrentDesktopPrimaryHost || LicenseService.IsReadOnly)
                return;
            try
            {
                var identity = LoadIdentityLocked();
                var cert = GetOrCreateCertificateLocked(identity);
                // Binds every IPv4 interface on the stored port; Start throws when the port cannot
                // be bound, and that lands in the catch below.
                var listener = new TcpListener(IPAddress.Any, identity.Port);
                listener.Start();
                var cts = new CancellationTokenSource();
                // Fields are set before publishing, so if PublishCurrentHostTransport or the audit
                // throws, StopLocked in the catch stops this same listener.
                _listener = listener;
                _cts = cts;
                _lastError = "";
                // The loop gets its own listener, certificate and token, so a later StopLocked
                // only has to cancel that token and stop that listener. The task is not awaited
                // and keeps running after the lock is released.
                _ = Task.Run(() => AcceptLoopAsync(listener, cert, cts.Token));
                LanTopologyService.PublishCurrentHostTransport(new LanTransportAdvertisement
                {
                    Address = GetPreferredLanAddress(),
                    Port = identity.Port,
                    CertificateSha256 = CertificateSha256(cert)
                });
                TryAudit("LAN Host Transport Started", DesktopActivationService.CurrentDeviceName,
                    $"TLS desktop transport listening on TCP {identity.Port}; protocol {ProtocolVersion}.");
            }
            catch (Exception ex)
            {
                // StopLocked clears whatever was set above, so IsListening is false after any
                // failed start and LastError holds the reason.
                _lastError = ex.Message;
                StopLocked();
                TryAudit("LAN Host Transport Start Failed", DesktopActivationService.CurrentDeviceName, ex.Message);
            }
        }
    }

    /// <summary>
    /// Identity and certificate are reloaded from disk and the store on each restart.
    /// </summary>
    public static void RestartForActiveCompany() => StartIfPrimaryHost();

    /// <summary>
    /// Cancelling the shared token also makes in-flight client handlers throw at their next await,
    /// and their outer catch swallows that.
    /// </summary>
    public static void Shutdown()
    {
        lock (Gate) StopLocked();
    }

    /// <summary>
    /// Checks that the host answers and accepts this desktop, using a fingerprint the caller
    /// supplies and no user credentials. The argument checks fail without touching the network, and
    /// every later step is bounded by a 5-second linked timeout. It never throws: handshake
    /// rejection, timeout and any other exception each become a failed result with a message.
    /// </summary>
    public static async Task<LanTransportProbeResult> ProbeHostAsync(string address, int port, string certificateSha256, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(address)) return new LanTransportProbeResult { Success = false, Message = "Primary Host address is missing." };
        if (port is < 1024 or > 65535) return new LanTransportProbeResult { Success = false, Message = "Primary Host port is invalid." };
        if (string.IsNullOrWhiteSpace(certificateSha256)) return new LanTransportProbeResult { Success = false, Message = "Primary Host certificate fingerprint is missing." };
        try
        {
            using var client = new TcpClient();
            // The linked source fires on either the caller's token or the 5-second limit, and the
            // OperationCanceledException catch reports both as a timeout.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(address, port, timeoutCts.Token).ConfigureAwait(false);
            // The callback ignores the policy-errors argument, so a self-signed certificate, or an
            // address missing from its names, is accepted whenever the SHA-256 matches. Any other
            // certificate makes the handshake throw AuthenticationException.
            using var ssl = new SslStream(client.GetStream(), false, (_, cert, _, _) =>
            {
                if (cert == null) return false;
                if (cert is X509Certificate2 direct)
                    return FixedEqualsHex(CertificateSha256(direct), certificateSha256);
                // A plain X509Certificate is reloaded from its raw DER bytes, so the hash covers
                // the same bytes CertificateSha256 hashes on the host.
                using var copy = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
                return FixedEqualsHex(CertificateSha256(copy), certificateSha256);
            });
            // Only TLS 1.2 and 1.3 are offered, and revocation is not checked; trust comes solely
            // from the fingerprint callback.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = address,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, timeoutCts.Token).ConfigureAwait(false);
            // The host compares only these two values on a ping; no user name or password is sent.
            var body = JsonSerializer.Serialize(new { companyId = CompanyManagerService.ActiveCompanyId, deviceId = DesktopActivationService.CurrentDeviceId });
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            // Content-Length counts the UTF-8 bytes of the body, which is what
            // ReadHttpRequestAsync reads; a 60-byte body gives "Content-Length: 60".
            var request = $"POST /desktop/ping HTTP/1.1\r\nHost: {address}\r\nContent-Type: application/json\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
            await ssl.WriteAsync(Encoding.ASCII.GetBytes(request), timeoutCts.Token).ConfigureAwait(false);
            await ssl.WriteAsync(bodyBytes, timeoutCts.Token).ConfigureAwait(false);
            await ssl.FlushAsync(timeoutCts.Token).ConfigureAwait(false);
            var response = await ReadHttpResponseAsync(ssl, timeoutCts.Token).ConfigureAwait(false);
            // On 200 the host's hostName and version fields are carried through. Otherwise the
            // result takes the host's message, or falls back to the generic HTTP text, which shows
            // status 0 when no status line could be parsed.
            return response.StatusCode == 200
                ? new LanTransportProbeResult { Success = true, Message = "Secure connection to the IxvoLor Primary Host succeeded.", HostName = response.HostName, Version = response.Version }
                : new LanTransportProbeResult { Success = false, Message = response.BodyMessage.Length > 0 ? response.BodyMessage : $"Primary Host returned HTTP {response.StatusCode}." };
        }
        catch (AuthenticationException)
        {
            return new LanTransportProbeResult { Success = false, Message = "The Primary Host certificate did not match the saved IxvoLor host identity." };
        }
        catch (OperationCanceledException)
        {
            return new LanTransportProbeResult { Success = false, Message = "The Primary Host did not respond within 5 seconds." };
        }
        catch (Exception ex)
        {
            return new LanTransportProbeResult { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Sends the signed-in user's name and password with the company and device ids, and gets back
    /// identity, role and view flags. Any non-200 status, including a 409 company mismatch, becomes
    /// UnauthorizedAccessException with the host's message, and a JSON null body becomes
    /// InvalidDataException. Connection, handshake and timeout failures propagate from
    /// SendAuthorizedRequestAsync.
    /// </summary>
    public static async Task<LanDesktopSessionContext> GetRemoteSessionContextAsync(CancellationToken token = default)
    {
        var session = SessionService.Current ?? throw new UnauthorizedAccessException("Sign in to IxvoLor first.");
        var response = await SendAuthorizedRequestAsync(LanTopologyService.GetStatus(), "/desktop/session/context", new DesktopSessionRequest
        {
            CompanyId = CompanyManagerService.ActiveCompanyId,
            DeviceId = DesktopActivationService.CurrentDeviceId,
            Username = session.Username,
            Password = session.Password
        }, token).ConfigureAwait(false);
        if (response.StatusCode != 200)
            throw new UnauthorizedAccessException(ExtractMessage(response.RawBody, response.StatusCode));
        return JsonSerializer.Deserialize<LanDesktopSessionContext>(response.RawBody, JsonOptions)
            ?? throw new InvalidDataException("Primary Host returned an invalid desktop session context.");
    }

    /// <summary>
    /// Unlike the other readers, it trims the search itself instead of calling NormalizeSearch, and
    /// it maps every non-200 status to UnauthorizedAccessException. A JSON null body yields an
    /// empty list.
    /// </summary>
    public static async Task<IReadOnlyList<LanDesktopCustomerRecord>> GetRemoteCustomersAsync(string search = "", CancellationToken token = default)
    {
        var session = SessionService.Current ?? throw new UnauthorizedAccessException("Sign in to IxvoLor first.");
        var response = await SendAuthorizedRequestAsync(LanTopologyService.GetStatus(), "/desktop/data/customers", new DesktopCustomerRequest
        {
            CompanyId = CompanyManagerService.ActiveCompanyId,
            DeviceId = DesktopActivationService.CurrentDeviceId,
            Username = session.Username,
            Password = session.Password,
            Search = (search ?? "").Trim()
        }, token).ConfigureAwait(false);
        if (response.StatusCode != 200)
            throw new UnauthorizedAccessException(ExtractMessage(response.RawBody, response.StatusCode));
        return JsonSerializer.Deserialize<List<LanDesktopCustomerRecord>>(response.RawBody, JsonOptions) ?? new List<LanDesktopCustomerRecord>();
    }

    /// <summary>
    /// Status handling happens in SendDesktopReadAsync; a literal null body gives an empty list
    /// rather than an exception.
    /// </summary>
    public static async Task<IReadOnlyList<LanDesktopVendorRecord>> GetRemoteVendorsAsync(string search = "", CancellationToken token = default)
    {
        var response = await SendDesktopReadAsync("/desktop/data/vendors", search, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<List<LanDesktopVendorRecord>>(response.RawBody, JsonOptions) ?? new List<LanDesktopVendorRecord>();
    }

    /// <summary>
    /// Same path as the vendor reader, against the products-services route.
    /// </summary>
    public static async Task<IReadOnlyList<LanDesktopServiceItemRecord>> GetRemoteProductsServicesAsync(string search = "", CancellationToken token = default)
    {
        var response = await SendDesktopReadAsync("/desktop/data/products-services", search, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<List<LanDesktopServiceItemRecord>>(response.RawBody, JsonOptions) ?? new List<LanDesktopServiceItemRecord>();
    }

    /// <summary>
    /// Same path as the vendor reader, against the jobs route.
    /// </summary>
    public static async Task<IReadOnlyList<LanDesktopJobRecord>> GetRemoteJobsAsync(string search = "", CancellationToken token = default)
    {
        var response = await SendDesktopReadAsync("/desktop/data/jobs", search, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<List<LanDesktopJobRecord>>(response.RawBody, JsonOptions) ?? new List<LanDesktopJobRecord>();
    }

    /// <summary>
    /// Same path as the vendor reader; the host requires A/R view permission.
    /// </summary>
    public static async Task<IReadOnlyList<LanDesktopArWorkItem>> GetRemoteArWorkQueueAsync(string search = "", CancellationToken token = default)
    {
        var response = await SendDesktopReadAsync("/desktop/data/ar-work-queue", search, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<List<LanDesktopArWorkItem>>(response.RawBody, JsonOptions) ?? new List<LanDesktopArWorkItem>();
    }

    /// <summary>
    /// Same path as the vendor reader; the host requires A/P view permission.
    /// </summary>
    public static async Task<IReadOnlyList<LanDesktopApWorkItem>> GetRemoteApWorkQueueAsync(string search = "", CancellationToken token = default)
    {
        var response = await SendDesktopReadAsync("/desktop/data/ap-work-queue", search, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<List<LanDesktopApWorkItem>>(response.RawBody, JsonOptions) ?? new List<LanDesktopApWorkItem>();
    }

    /// <summary>
    /// Shared by the vendor, product, job, A/R and A/P readers. A 403 becomes
    /// UnauthorizedAccessException, and any other non-200, such as 409 company mismatch or 404
    /// unknown path, becomes InvalidOperationException. The raw 200 response is returned for the
    /// caller to deserialize.
    /// </summary>
    private static async Task<HttpResponseData> SendDesktopReadAsync(string path, string search, CancellationToken token)
    {
        var session = SessionService.Current ?? throw new UnauthorizedAccessException("Sign in to IxvoLor first.");
        var response = await SendAuthorizedRequestAsync(LanTopologyService.GetStatus(), path, new DesktopSearchRequest
        {
            CompanyId = CompanyManagerService.ActiveCompanyId,
            DeviceId = DesktopActivationService.CurrentDeviceId,
            Username = session.Username,
            Password = session.Password,
            Search = LanDataRoutingService.NormalizeSearch(search)
        }, token).ConfigureAwait(false);
        if (response.StatusCode == 403)
            throw new UnauthorizedAccessException(ExtractMessage(response.RawBody, response.StatusCode));
        if (response.StatusCode != 200)
            throw new InvalidOperationException(ExtractMessage(response.RawBody, response.StatusCode));
        return response;
    }

    /// <summary>
    /// Sends one contact create or edit to the host. A blank requestId is replaced by a new GUID on
    /// each call, so only a caller that passes the same id again sends a repeated value.
    /// ExpectedVersionToken carries the version the caller read earlier, such as
    /// LanDesktopCustomerRecord.VersionToken.
    /// </summary>
    public static async Task<LanDesktopWriteResult> SaveRemoteContactAsync(ContactSaveRequest request, string expectedVersionToken = "", string? requestId = null, CancellationToken token = default)
    {
        var session = SessionService.Current ?? throw new UnauthorizedAccessException("Sign in to IxvoLor first.");
        var response = await SendAuthorizedRequestAsync(LanTopologyService.GetStatus(), "/desktop/write/contact", new DesktopContactWriteRequest
        {
            CompanyId = CompanyManagerService.ActiveCompanyId,
            DeviceId = DesktopActivationService.CurrentDeviceId,
            Username = session.Username,
            Password = session.Password,
            RequestId = string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString() : requestId.Trim(),
            ExpectedVersionToken = (expectedVersionToken ?? "").Trim(),
            Contact = request
        }, token).ConfigureAwait(false);
        // 403 and 409 are checked before the generic branch, so permission failures and version
        // conflicts reach the caller as distinct exception types.
        if (response.StatusCode == 403)
            throw new UnauthorizedAccessException(ExtractMessage(response.RawBody, response.StatusCode));
        if (response.StatusCode == 409)
            throw new LanWriteConflictException(ExtractMessage(response.RawBody, response.StatusCode));
        if (response.StatusCode != 200)
            throw new InvalidOperationException(ExtractMessage(response.RawBody, response.StatusCode));
        return JsonSerializer.Deserialize<LanDesktopWriteResult>(response.RawBody, JsonOptions)
            ?? throw new InvalidDataException("Primary Host returned an invalid LAN write response.");
    }

    /// <summary>
    /// Checks the topology before opening a socket, then makes exactly one request on a new
    /// connection, with one 8-second limit covering connect, handshake, write and read. Unlike
    /// ProbeHostAsync it catches nothing, so fingerprint mismatch (AuthenticationException),
    /// timeout or caller cancellation (OperationCanceledException) and socket errors all reach the
    /// caller.
    /// </summary>
    private static async Task<HttpResponseData> SendAuthorizedRequestAsync(LanTopologyStatus topology, string path, object payload, CancellationToken token)
    {
        if (!topology.LanEnabled)
            throw new InvalidOperationException("IxvoLor LAN mode is not enabled for this company.");
        // Uses the same port range LoadIdentityLocked enforces on the host, so ports 80 or 70000
        // both stop here before any network call.
        if (string.IsNullOrWhiteSpace(topology.PrimaryHostAddress) || topology.PrimaryHostPort is < 1024 or > 65535 || string.IsNullOrWhiteSpace(topology.PrimaryHostCertificateSha256))
            throw new InvalidOperationException("The Primary Host endpoint is incomplete. Open Desktop & LAN Management on the host and refresh the company LAN configuration.");
        using var client = new TcpClient();
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));
        await client.ConnectAsync(topology.PrimaryHostAddress, topology.PrimaryHostPort, timeoutCts.Token).ConfigureAwait(false);
        // Same pinning callback as ProbeHostAsync, checked against the fingerprint saved in the
        // topology status.
        using var ssl = new SslStream(client.GetStream(), false, (_, cert, _, _) =>
        {
            if (cert == null) return false;
            if (cert is X509Certificate2 direct)
                return FixedEqualsHex(CertificateSha256(direct), topology.PrimaryHostCertificateSha256);
            using var copy = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
            return FixedEqualsHex(CertificateSha256(copy), topology.PrimaryHostCertificateSha256);
        });
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = topology.PrimaryHostAddress,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, timeoutCts.Token).ConfigureAwait(false);
        var body = JsonSerializer.Serialize(payload);
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        // Connection: close matches the host, which answers one request per connection and then
        // disposes it.
        var request = $"POST {path} HTTP/1.1\r\nHost: {topology.PrimaryHostAddress}\r\nContent-Type: application/json\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
        await ssl.WriteAsync(Encoding.ASCII.GetBytes(request), timeoutCts.Token).ConfigureAwait(false);
        await ssl.WriteAsync(bodyBytes, timeoutCts.Token).ConfigureAwait(false);
        await ssl.FlushAsync(timeoutCts.Token).ConfigureAwait(false);
        return await ReadHttpResponseAsync(ssl, timeoutCts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the "message" string of a JSON object body. Anything else falls back to "Primary
    /// Host returned HTTP {code}.": non-JSON text, an array root (TryGetProperty throws there), or
    /// a missing, blank or non-string message. For example, body "oops" with status 500 gives
    /// "Primary Host returned HTTP 500."
    /// </summary>
    private static string ExtractMessage(string body, int statusCode)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m) && !string.IsNullOrWhiteSpace(m.GetString()))
                return m.GetString()!;
        }
        catch { }
        return $"Primary Host returned HTTP {statusCode}.";
    }

    /// <summary>
    /// Runs until its token is cancelled, handing each connection to its own task so a slow client
    /// does not hold up later accepts. Cancellation or a disposed listener ends the loop. Any other
    /// error is stored in LastError and the loop retries after 250 ms; if that delay is itself
    /// cancelled, the loop ends.
    /// </summary>
    private static async Task AcceptLoopAsync(TcpListener listener, X509Certificate2 certificate, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // accepted stays null when AcceptTcpClientAsync itself throws, so the Dispose calls in
            // the catches only act if a failure follows a successful accept.
            TcpClient? accepted = null;
            try
            {
                accepted = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                // The handler takes ownership of the client and disposes it; the token given to
                // Task.Run only keeps the handler from starting after a stop.
                _ = Task.Run(() => HandleClientAsync(accepted, certificate, token), token);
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
                accepted?.Dispose();
                lock (Gate) _lastError = ex.Message;
                try { await Task.Delay(250, token).ConfigureAwait(false); } catch { break; }
            }
        }
    }

    /// <summary>
    /// Serves exactly one request per connection: a TLS handshake with the host certificate and no
    /// client certificate, one parsed request, one JSON response, then disposal. Every route except
    /// /health and /desktop/ping calls AuthorizeDesktopSession and then checks a view or edit
    /// permission before reading or writing data. All exceptions, including malformed requests and
    /// cancellation, are swallowed, so a bad request simply closes the connection without a
    /// response.
    /// </summary>
    private static async Task HandleClientAsync(TcpClient client, X509Certificate2 certificate, CancellationToken token)
    {
        // The discard-named using ties the TcpClient's lifetime to this method.
        using var _ = client;
        // Passing false means disposing ssl also closes the underlying network stream.
        using var ssl = new SslStream(client.GetStream(), false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, token).ConfigureAwait(false);
            var request = await ReadHttpRequestAsync(ssl, token).ConfigureAwait(false);
            // The method is already upper-cased, but the path comparison is ordinal and
            // case-sensitive after the query and fragment are stripped. For example, "post
            // /health?x=1" gives method POST and path /health, so it misses this GET route and
            // ends at 404.
            if (request.Method == "GET" && request.Path == "/health")
            {
                // No credentials are checked here; any client that completes the handshake
                // receives the host's device id, name and versions.
                await WriteJsonAsync(ssl, 200, new
                {
                    service = "IxvoLor Desktop LAN",
                    status = "ok",
                    protocolVersion = ProtocolVersion,
                    productVersion = AppVersion.Current,
                    hostDeviceId = DesktopActivationService.CurrentDeviceId,
                    hostName = DesktopActivationService.CurrentDeviceName
                }, token).ConfigureAwait(false);
                return;
            }
            if (request.Method == "POST" && request.Path == "/desktop/ping")
            {
                // An empty or "null" body becomes default values whose blank ids fail the checks
                // below, while malformed JSON throws into the outer catch.
                var dto = JsonSerializer.Deserialize<DesktopPingRequest>(request.Body, JsonOptions) ?? new DesktopPingRequest();
                // Ping checks only the company and the device, not a user, in the same order (409
                // before 403) that AuthorizeDesktopSession uses.
                if (!string.Equals(dto.CompanyId, CompanyManagerService.ActiveCompanyId, StringComparison.Ordinal))
                {
                    await WriteJsonAsync(ssl, 409, new { ok = false, message = "The requested company is not active on this Primary Host." }, token).ConfigureAwait(false);
                    return;
                }
                var active = DesktopActivationService.Devices.FirstOrDefault(x => x.IsActive && string.Equals(x.DeviceId, dto.DeviceId, StringComparison.Ordinal));
                if (active == null)
                {
                    await WriteJsonAsync(ssl, 403, new { ok = false, message = "This desktop is not an active device for the company." }, token).ConfigureAwait(false);
                    return;
                }
                await WriteJsonAsync(ssl, 200, new
                {
                    ok = true,
                    message = "Desktop authorized.",
                    hostName = DesktopActivationService.CurrentDeviceName,
                    version = AppVersion.Current,
                    protocolVersion = ProtocolVersion
                }, token).ConfigureAwait(false);
                return;
            }
            if (request.Method == "POST" && request.Path == "/desktop/session/context")
            {
                var dto = JsonSerializer.Deserialize<DesktopSessionRequest>(request.Body, JsonOptions) ?? new DesktopSessionRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                // Each Can* flag uses the same permission test as its data route below, so a
                // client can hide what the host would refuse. Customers accept Contacts or A/R
                // view, and vendors accept Contacts or A/P view.
                await WriteJsonAsync(ssl, 200, new LanDesktopSessionContext
                {
                    CompanyId = CompanyManagerService.ActiveCompanyId,
                    CompanyName = CompanyManagerService.ActiveCompany.Name,
                    BusinessProfile = BusinessProfileService.Current,
                    DeviceId = dto.DeviceId,
                    UserId = user.Id,
                    Username = user.Username,
                    DisplayName = user.DisplayName,
                    Role = user.Role,
                    CanViewCustomers = HasDesktopPermission(user, PermissionService.Code("Contacts", "View")) || HasDesktopPermission(user, PermissionService.Code("AR", "View")),
                    CanViewVendors = HasDesktopPermission(user, PermissionService.Code("Contacts", "View")) || HasDesktopPermission(user, PermissionService.Code("AP", "View")),
                    CanViewProducts = HasDesktopPermission(user, PermissionService.Code("Products", "View")),
                    CanViewJobs = HasDesktopPermission(user, PermissionService.Code("Jobs", "View")),
                    CanViewAr = HasDesktopPermission(user, PermissionService.Code("AR", "View")),
                    CanViewAp = HasDesktopPermission(user, PermissionService.Code("AP", "View")),
                    HostName = DesktopActivationService.CurrentDeviceName,
                    Version = AppVersion.Current
                }, token).ConfigureAwait(false);
                return;
            }
            if (request.Method == "POST" && request.Path == "/desktop/data/customers")
            {
                var dto = JsonSerializer.Deserialize<DesktopCustomerRequest>(request.Body, JsonOptions) ?? new DesktopCustomerRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                // Either permission is enough; only a user lacking both gets the 403.
                if (!HasDesktopPermission(user, PermissionService.Code("Contacts", "View")) && !HasDesktopPermission(user, PermissionService.Code("AR", "View")))
                {
                    await WriteJsonAsync(ssl, 403, new { message = "Your IxvoLor permissions do not allow viewing customers for this company." }, token).ConfigureAwait(false);
                    return;
                }
                // Customers are read directly from the database here, while the other lists come
                // from LanDataRoutingService.
                var rows = ReadCustomerDirectory(dto.Search);
                await WriteJsonAsync(ssl, 200, rows, token).ConfigureAwait(false);
                return;
            }

            if (request.Method == "POST" && request.Path == "/desktop/data/vendors")
            {
                var dto = JsonSerializer.Deserialize<DesktopSearchRequest>(request.Body, JsonOptions) ?? new DesktopSearchRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                if (!HasDesktopPermission(user, PermissionService.Code("Contacts", "View")) && !HasDesktopPermission(user, PermissionService.Code("AP", "View")))
                {
                    await WriteJsonAsync(ssl, 403, new { message = "Your IxvoLor permissions do not allow viewing vendors for this company." }, token).ConfigureAwait(false);
                    return;
                }
                await WriteJsonAsync(ssl, 200, LanDataRoutingService.ReadVendors(dto.Search), token).ConfigureAwait(false);
                return;
            }

            if (request.Method == "POST" && request.Path == "/desktop/data/products-services")
            {
                var dto = JsonSerializer.Deserialize<DesktopSearchRequest>(request.Body, JsonOptions) ?? new DesktopSearchRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                if (!HasDesktopPermission(user, PermissionService.Code("Products", "View")))
                {
                    await WriteJsonAsync(ssl, 403, new { message = "Your IxvoLor permissions do not allow viewing products and services for this company." }, token).ConfigureAwait(false);
                    return;
                }
                await WriteJsonAsync(ssl, 200, LanDataRoutingService.ReadProductsServices(dto.Search), token).ConfigureAwait(false);
                return;
            }

            if (request.Method == "POST" && request.Path == "/desktop/data/jobs")
            {
                var dto = JsonSerializer.Deserialize<DesktopSearchRequest>(request.Body, JsonOptions) ?? new DesktopSearchRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                if (!HasDesktopPermission(user, PermissionService.Code("Jobs", "View")))
                {
                    await WriteJsonAsync(ssl, 403, new { message = "Your IxvoLor permissions do not allow viewing jobs for this company." }, token).ConfigureAwait(false);
                    return;
                }
                await WriteJsonAsync(ssl, 200, LanDataRoutingService.ReadJobs(dto.Search), token).ConfigureAwait(false);
                return;
            }

            if (request.Method == "POST" && request.Path == "/desktop/data/ar-work-queue")
            {
                var dto = JsonSerializer.Deserialize<DesktopSearchRequest>(request.Body, JsonOptions) ?? new DesktopSearchRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                if (!HasDesktopPermission(user, PermissionService.Code("AR", "View")))
                {
                    await WriteJsonAsync(ssl, 403, new { message = "Your IxvoLor permissions do not allow viewing A/R for this company." }, token).ConfigureAwait(false);
                    return;
                }
                await WriteJsonAsync(ssl, 200, LanDataRoutingService.ReadArWorkQueue(dto.Search), token).ConfigureAwait(false);
                return;
            }

            if (request.Method == "POST" && request.Path == "/desktop/data/ap-work-queue")
            {
                var dto = JsonSerializer.Deserialize<DesktopSearchRequest>(request.Body, JsonOptions) ?? new DesktopSearchRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                if (!HasDesktopPermission(user, PermissionService.Code("AP", "View")))
                {
                    await WriteJsonAsync(ssl, 403, new { message = "Your IxvoLor permissions do not allow viewing A/P for this company." }, token).ConfigureAwait(false);
                    return;
                }
                await WriteJsonAsync(ssl, 200, LanDataRoutingService.ReadApWorkQueue(dto.Search), token).ConfigureAwait(false);
                return;
            }

            if (request.Method == "POST" && request.Path == "/desktop/write/contact")
            {
                var dto = JsonSerializer.Deserialize<DesktopContactWriteRequest>(request.Body, JsonOptions) ?? new DesktopContactWriteRequest();
                var user = AuthorizeDesktopSession(dto.CompanyId, dto.DeviceId, dto.Username, dto.Password, out var error);
                if (user == null)
                {
                    await WriteJsonAsync(ssl, error.StatusCode, new { message = error.Message }, token).ConfigureAwait(false);
                    return;
                }
                // AuthorizeDesktopSession has already required an active device; this lookup gets
                // that device record to pass to SaveContactAsync.
                var active = DesktopActivationService.Devices.FirstOrDefault(x => x.IsActive && string.Equals(x.DeviceId, dto.DeviceId, StringComparison.Ordinal));
                if (active == null)
                {
                    await WriteJsonAsync(ssl, 403, new { message = "This desktop is not an active device for the company." }, token).ConfigureAwait(false);
                    return;
                }
                // A missing Contact or a blank Id counts as a create and needs Contacts Create;
                // any other Id needs Contacts Edit.
                var isCreate = string.IsNullOrWhiteSpace(dto.Contact?.Id);
                var requiredPermission = PermissionService.Code("Contacts", isCreate ? "Create" : "Edit");
                if (!HasDesktopPermission(user, requiredPermission))
                {
                    await WriteJsonAsync(ssl, 403, new { message = isCreate ? "Your IxvoLor permissions do not allow creating customers for this company." : "Your IxvoLor permissions do not allow editing customers for this company." }, token).ConfigureAwait(false);
                    return;
                }
                try
                {
                    // When the body has no Contact, EmptyContact() is saved in its place.
                    var result = await LanWriteRoutingService.SaveContactAsync(dto.CompanyId, active, user, dto.RequestId, dto.ExpectedVersionToken, dto.Contact ?? EmptyContact(), token).ConfigureAwait(false);
                    await WriteJsonAsync(ssl, 200, result, token).ConfigureAwait(false);
                }
                catch (LanWriteConflictException ex)
                {
                    // Only conflicts and InvalidOperationException get an answer (409 and 400);
                    // any other exception goes to the outer catch and the connection closes
                    // without a response.
                    await WriteJsonAsync(ssl, 409, new { message = ex.Message }, token).ConfigureAwait(false);
                }
                catch (InvalidOperationException ex)
                {
                    await WriteJsonAsync(ssl, 400, new { message = ex.Message }, token).ConfigureAwait(false);
                }
                return;
            }

            // Reached by any method and path pair not matched above.
            await WriteJsonAsync(ssl, 404, new { message = "Not found." }, token).ConfigureAwait(false);
        }
        catch
        {
            // A single failed local probe/socket must never close the desktop bootstrap flow.
        }
    }

    /// <summary>
    /// Reads the header one byte at a time so no body byte is consumed past the blank line,
    /// stopping at CRLFCRLF, end of stream or 32 KiB. It then reads exactly Content-Length bytes,
    /// from 0 to 64 KiB. A missing terminator, an out-of-range length or a short body throws
    /// InvalidDataException.
    /// </summary>
    private static async Task<HttpRequestData> ReadHttpRequestAsync(Stream stream, CancellationToken token)
    {
        var headerBytes = new List<byte>();
        var one = new byte[1];
        while (headerBytes.Count < 32 * 1024)
        {
            var read = await stream.ReadAsync(one, token).ConfigureAwait(false);
            if (read == 0) break;
            headerBytes.Add(one[0]);
            var count = headerBytes.Count;
            // 13 and 10 are CR and LF, so this detects the blank line that ends the header.
            if (count >= 4 && headerBytes[count - 4] == 13 && headerBytes[count - 3] == 10 && headerBytes[count - 2] == 13 && headerBytes[count - 1] == 10)
                break;
        }
        // Catches both end of stream before the blank line and hitting the 32 KiB cap, because in
        // either case the last four bytes are not CRLFCRLF.
        if (headerBytes.Count < 4 || headerBytes[^4] != 13 || headerBytes[^3] != 10 || headerBytes[^2] != 13 || headerBytes[^1] != 10)
            throw new InvalidDataException("LAN request header is incomplete or too large.");
        var header = Encoding.ASCII.GetString(headerBytes.ToArray());
        var lines = header.Split("\r\n", StringSplitOptions.None);
        // For example, "POST /desktop/ping?x=1 HTTP/1.1" gives method POST and path /desktop/ping.
        var requestLine = (lines.FirstOrDefault() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var method = requestLine.Length > 0 ? requestLine[0].ToUpperInvariant() : "";
        var path = requestLine.Length > 1 ? requestLine[1].Split('?', '#')[0] : "";
        var contentLength = 0;
        // "Content-Length:" is 15 characters, so line[15..] is the value, which is trimmed.
        // Matching ignores case, an unparsable value sets 0 through TryParse, a repeated header
        // lets the last one win, and an absent header means no body.
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                int.TryParse(line[15..].Trim(), out contentLength);
        }
        // TryParse accepts signed input such as "-5", so the lower bound is checked as well as the
        // 64 KiB cap.
        if (contentLength < 0 || contentLength > 64 * 1024)
            throw new InvalidDataException("LAN request payload is too large.");
        var body = new byte[contentLength];
        var offset = 0;
        while (offset < contentLength)
        {
            var read = await stream.ReadAsync(body.AsMemory(offset, contentLength - offset), token).ConfigureAwait(false);
            if (read == 0) break;
            offset += read;
        }
        if (offset != contentLength)
            throw new InvalidDataException("LAN request body ended before Content-Length bytes were received.");
        // The body is decoded as UTF-8; the check above guarantees offset equals contentLength.
        return new HttpRequestData(method, path, Encoding.UTF8.GetString(body, 0, offset));
    }

    /// <summary>
    /// Client-side counterpart of ReadHttpRequestAsync with the same byte-wise header scan, but
    /// with no terminator check and a 512 KiB body cap. A short body is kept as received rather
    /// than rejected, and an unparsable status line yields status 0 instead of an exception.
    /// </summary>
    private static async Task<HttpResponseData> ReadHttpResponseAsync(Stream stream, CancellationToken token)
    {
        var headerBytes = new List<byte>();
        var one = new byte[1];
        while (headerBytes.Count < 32 * 1024)
        {
            var read = await stream.ReadAsync(one, token).ConfigureAwait(false);
            if (read == 0) break;
            headerBytes.Add(one[0]);
            var count = headerBytes.Count;
            if (count >= 4 && headerBytes[count - 4] == 13 && headerBytes[count - 3] == 10 && headerBytes[count - 2] == 13 && headerBytes[count - 1] == 10)
                break;
        }
        var lines = Encoding.ASCII.GetString(headerBytes.ToArray()).Split("\r\n", StringSplitOptions.None);
        var statusParts = (lines.FirstOrDefault() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "HTTP/1.1 403 Forbidden" splits into three parts and yields 403; an empty or malformed
        // first line yields 0.
        var statusCode = statusParts.Length > 1 && int.TryParse(statusParts[1], out var parsed) ? parsed : 0;
        var contentLength = 0;
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                int.TryParse(line[15..].Trim(), out contentLength);
        }
        if (contentLength < 0 || contentLength > 512 * 1024)
            throw new InvalidDataException("LAN response payload is too large.");
        var body = new byte[contentLength];
        var offset = 0;
        while (offset < contentLength)
        {
            var read = await stream.ReadAsync(body.AsMemory(offset, contentLength - offset), token).ConfigureAwait(false);
            if (read == 0) break;
            offset += read;
        }
        var raw = Encoding.UTF8.GetString(body, 0, offset);
        // Pulls message, hostName and version from an object body for ProbeHostAsync. List bodies
        // from the data routes have an array root on which TryGetProperty throws, so they take the
        // catch path, as do non-JSON text and non-string values. RawBody is the same in both
        // cases.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var message = root.TryGetProperty("message", out var m) ? (m.GetString() ?? "") : "";
            var hostName = root.TryGetProperty("hostName", out var h) ? (h.GetString() ?? "") : "";
            var version = root.TryGetProperty("version", out var v) ? (v.GetString() ?? "") : "";
            return new HttpResponseData(statusCode, message, hostName, version, raw);
        }
        catch
        {
            return new HttpResponseData(statusCode, raw, "", "", raw);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure: the company must be active here
    /// (409), the device must be active (403), the credentials must resolve to an active user
    /// (403), and a non-Administrator must have access to the company (403). On success error is
    /// (200, "") and the user is returned; callers read error only when the result is null.
    /// </summary>
    private static IxvoLorUser? AuthorizeDesktopSession(string companyId, string deviceId, string username, string password, out (int StatusCode, string Message) error)
    {
        if (!string.Equals(companyId, CompanyManagerService.ActiveCompanyId, StringComparison.Ordinal))
        {
            error = (409, "The requested company is not active on this Primary Host.");
            return null;
        }
        var active = DesktopActivationService.Devices.FirstOrDefault(x => x.IsActive && string.Equals(x.DeviceId, deviceId, StringComparison.Ordinal));
        if (active == null)
        {
            error = (403, "This desktop is not an active device for the company.");
            return null;
        }
        var user = UserSecurityService.GetUserForDesktopLanAuthorization(username, password);
        if (user == null || !user.IsActive)
        {
            error = (403, "This IxvoLor named user is not active or the password did not match.");
            return null;
        }
        // The role is compared ordinally against the exact literal "Administrator".
        if (user.Role != "Administrator" && !UserSecurityService.UserCanAccessCompany(user.Id, companyId))
        {
            error = (403, "This IxvoLor user does not have access to the company.");
            return null;
        }
        error = (200, "");
        return user;
    }

    /// <summary>
    /// Administrators pass every check. Other users need company access first; then an explicit
    /// per-user override for this company and code wins in either direction. With no override
    /// (null), the role default across the main and functional roles decides, so an override of
    /// false denies even when the role default allows.
    /// </summary>
    private static bool HasDesktopPermission(IxvoLorUser user, string permissionCode)
    {
        if (user.Role == "Administrator") return true;
        // Uses the active company rather than the request's company; AuthorizeDesktopSession has
        // already required the two to be equal.
        var companyId = CompanyManagerService.ActiveCompanyId;
        if (!UserSecurityService.UserCanAccessCompany(user.Id, companyId)) return false;
        var userOverride = UserSecurityService.GetPermissionOverride(user.Id, companyId, permissionCode);
        return userOverride ?? PermissionService.RoleDefaultAcrossRoles(user.Role, user.FunctionalRoles, permissionCode);
    }

    /// <summary>
    /// Returns up to 250 contacts of type Customer or Both, active ones first, then by name
    /// ignoring case. Null text columns become empty strings. A blank search returns every
    /// customer, and a non-blank one matches a substring of name, contact, phone or email. Each row
    /// makes a separate ReadContactVersionToken call.
    /// </summary>
    private static IReadOnlyList<LanDesktopCustomerRecord> ReadCustomerDirectory(string search)
    {
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT Id,Name,COALESCE(Contact,''),COALESCE(Phone,''),COALESCE(Email,''),COALESCE(City,''),COALESCE(State,''),COALESCE(Active,1)
FROM Contacts
WHERE Type IN ('Customer','Both')
  AND ($q='' OR Name LIKE $like OR COALESCE(Contact,'') LIKE $like OR COALESCE(Phone,'') LIKE $like OR COALESCE(Email,'') LIKE $like)
ORDER BY COALESCE(Active,1) DESC,Name COLLATE NOCASE
LIMIT 250";
        // One trimmed value drives both the $q='' shortcut and the LIKE pattern; "smi" becomes
        // "%smi%", and a % or _ in the search acts as a LIKE wildcard.
        var q = (search ?? "").Trim();
        command.Parameters.AddWithValue("$q", q);
        command.Parameters.AddWithValue("$like", "%" + q + "%");
        using var reader = command.ExecuteReader();
        var rows = new List<LanDesktopCustomerRecord>();
        while (reader.Read())
        {
            // IsActive is true only when the stored value is exactly 1, and NULL counts as 1
            // through the COALESCE in the query.
            rows.Add(new LanDesktopCustomerRecord
            {
                RecordId = reader.GetString(0),
                DisplayName = reader.GetString(1),
                ContactName = reader.GetString(2),
                Phone = reader.GetString(3),
                Email = reader.GetString(4),
                City = reader.GetString(5),
                State = reader.GetString(6),
                IsActive = reader.GetInt32(7) == 1,
                VersionToken = LanWriteRoutingService.ReadContactVersionToken(reader.GetString(0))
            });
        }
        return rows;
    }

    /// <summary>
    /// Content-Length is the UTF-8 byte count of the serialized payload. The reason phrase comes
    /// from the switch, and any other code, such as 500, gets "Error". Connection: close and
    /// Cache-Control: no-store go on every response.
    /// </summary>
    private static async Task WriteJsonAsync(Stream stream, int statusCode, object payload, CancellationToken token)
    {
        var body = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(body);
        var reason = statusCode switch
        {
            200 => "OK",
            400 => "Bad Request",
            403 => "Forbidden",
            404 => "Not Found",
            409 => "Conflict",
            _ => "Error"
        };
        var header = $"HTTP/1.1 {statusCode} {reason}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), token).ConfigureAwait(false);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Works when nothing is running, because the null-conditional calls skip absent objects.
    /// Cancel comes before Stop so the accept loop sees a cancelled token, and errors from either
    /// are ignored so the fields always reset.
    /// </summary>
    private static void StopLocked()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Always returns a usable document: a missing, unreadable or malformed file gives a fresh
    /// default, and a port outside 1024–65535, such as 80, becomes DefaultPort. The corrected port
    /// is not written back here; the document is saved only when a new certificate is created.
    /// </summary>
    private static LanTransportIdentityDocument LoadIdentityLocked()
    {
        Directory.CreateDirectory(TransportDirectory);
        LanTransportIdentityDocument? doc = null;
        try { if (File.Exists(IdentityFile)) doc = JsonSerializer.Deserialize<LanTransportIdentityDocument>(File.ReadAllText(IdentityFile), JsonOptions); } catch { }
        doc ??= new LanTransportIdentityDocument();
        if (doc.Port is < 1024 or > 65535) doc.Port = DefaultPort;
        return doc;
    }

    /// <summary>
    /// Writes a temporary file and then moves it over the real one, so an interrupted write leaves
    /// the previous file in place instead of a truncated one.
    /// </summary>
    private static void SaveIdentityLocked(LanTransportIdentityDocument doc)
    {
        Directory.CreateDirectory(TransportDirectory);
        var tmp = IdentityFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, IdentityFile, true);
    }

    /// <summary>
    /// Reuses the stored certificate only when it is found in the current-user personal store, has
    /// a private key, and expires more than 14 days from now. Otherwise it creates a new
    /// self-signed one and records its thumbprint. A new certificate means a new fingerprint, so
    /// clients pinning the old one fail until they get the refreshed advertisement. The older
    /// certificate is left in the store.
    /// </summary>
    private static X509Certificate2 GetOrCreateCertificateLocked(LanTransportIdentityDocument identity)
    {
        if (!string.IsNullOrWhiteSpace(identity.CertificateThumbprint))
        {
            var existing = FindCertificate(identity.CertificateThumbprint);
            if (existing is { HasPrivateKey: true } && existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(14))
                return existing;
        }
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=IxvoLor LAN " + DesktopActivationService.CurrentDeviceName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as an end entity rather than a CA, and limits key usage to signing
        // and key encipherment.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, true));
        var sans = new SubjectAlternativeNameBuilder();
        sans.AddDnsName("localhost");
        sans.AddIpAddress(IPAddress.Loopback);
        // Names cover localhost, loopback and the current preferred LAN IPv4 address. A later
        // address change does not cause reissue, since the reuse check ignores names and clients
        // check only the fingerprint.
        if (IPAddress.TryParse(GetPreferredLanAddress(), out var lanIp) && !IPAddress.IsLoopback(lanIp))
            sans.AddIpAddress(lanIp);
        request.CertificateExtensions.Add(sans.Build());
        // NotBefore starts five minutes in the past to absorb small clock differences, and
        // validity runs five years.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5));
        // The PFX round trip with PersistKeySet gives the store entry a persisted private key,
        // which FindCertificate can later return with HasPrivateKey set.
        var pfx = created.Export(X509ContentType.Pfx);
        var cert = X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.PersistKeySet);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
        }
        // Saving here also writes any port LoadIdentityLocked corrected.
        identity.CertificateThumbprint = cert.Thumbprint ?? "";
        SaveIdentityLocked(identity);
        return cert;
    }

    /// <summary>
    /// Returns the first match in the current-user personal store, including expired or untrusted
    /// ones, because validOnly is false. Any store failure returns null, which makes the caller
    /// create a new certificate.
    /// </summary>
    private static X509Certificate2? FindCertificate(string thumbprint)
    {
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the DER bytes, 64 characters long; this is the value
    /// advertised to clients and pinned by them.
    /// </summary>
    private static string CertificateSha256(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();

    /// <summary>
    /// Decodes both sides from hex, so case and surrounding whitespace do not matter (" AB01"
    /// equals "ab01"), then compares in constant time. Invalid or odd-length hex makes
    /// FromHexString throw, and that returns false, as does a length mismatch.
    /// </summary>
    private static bool FixedEqualsHex(string a, string b)
    {
        try
        {
            var left = Convert.FromHexString((a ?? "").Trim());
            var right = Convert.FromHexString((b ?? "").Trim());
            return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch { return false; }
    }

    /// <summary>
    /// Picks the first IPv4 non-loopback unicast address on the first interface that is up and not
    /// loopback, in the order the OS lists interfaces; IPv6 addresses are skipped. An enumeration
    /// failure or no match gives 127.0.0.1.
    /// </summary>
    private static string GetPreferredLanAddress()
    {
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        return ip.Address.ToString();
            }
        }
        catch { }
        return "127.0.0.1";
    }

    /// <summary>
    /// Logs under the "LICENSE" category; a logging failure is swallowed so it cannot abort a start
    /// or turn a start failure into an unhandled exception.
    /// </summary>
    private static void TryAudit(string action, string record, string details)
    {
        try { AuditService.Log("LICENSE", action, record, details); } catch { }
    }

    /// <summary>
    /// Used by the contact-write route when the request body carries no Contact.
    /// </summary>
    private static ContactSaveRequest EmptyContact() => new(
        null,
        "",
        "Customer",
        "",
        "",
        "",
        "Net 30",
        false,
        0,
        "",
        "",
        "",
        "");

    /// <summary>
    /// Body of /desktop/ping; the client sends camelCase names, which bind through the
    /// case-insensitive options.
    /// </summary>
    private sealed class DesktopPingRequest
    {
        public string CompanyId { get; set; } = "";
        public string DeviceId { get; set; } = "";
    }
    /// <summary>
    /// Credential and scope fields shared by every authorized route; left unsealed because the
    /// search and write requests derive from it.
    /// </summary>
    private class DesktopSessionRequest
    {
        public string CompanyId { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
    /// <summary>
    /// Search is read by the host as sent; the client side trims or normalizes it before sending.
    /// </summary>
    private class DesktopSearchRequest : DesktopSessionRequest
    {
        public string Search { get; set; } = "";
    }
    /// <summary>
    /// Adds no members; it gives the customers route its own request type.
    /// </summary>
    private sealed class DesktopCustomerRequest : DesktopSearchRequest { }
    /// <summary>
    /// A null Contact is handled as a create with EmptyContact, and RequestId and
    /// ExpectedVersionToken pass unchanged to LanWriteRoutingService.
    /// </summary>
    private sealed class DesktopContactWriteRequest : DesktopSessionRequest
    {
        public ContactSaveRequest? Contact { get; set; }
        public string RequestId { get; set; } = "";
        public string ExpectedVersionToken { get; set; } = "";
    }
    /// <summary>
    /// Method is upper-case, Path has no query or fragment, and Body is the UTF-8 decoded payload.
    /// </summary>
    private sealed record HttpRequestData(string Method, string Path, string Body);
    /// <summary>
    /// BodyMessage is the "message" field of a JSON object body, otherwise the raw text; RawBody is
    /// always the decoded body, used to deserialize lists and contexts.
    /// </summary>
    private sealed record HttpResponseData(int StatusCode, string BodyMessage, string HostName, string Version, string RawBody);
}
