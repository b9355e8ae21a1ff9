/*
 * Exercises the Desktop's mobile sync server end to end by acting as a phone over loopback HTTPS.
 * Each test calls StartMobileAndBeginPairing, which writes a port and listen address into
 * mobile-sync.json, enables the static MobileSyncService and opens a pairing session; most tests
 * then call Pair to get a device ID and credential. Requests go through Send, which adds the
 * device ID header and bearer credential, and Json parses each reply. Because MobileSyncService is
 * static, each test ends with Shutdown in a finally block so no listener outlives it. Results are
 * checked by HTTP status, error code strings and rows read through TestEnvironment.Scalar.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>
/// Job 27: mobile devices. The test plays the phone over loopback with an HttpClient that pins the
/// Desktop's self-signed certificate by SHA-256, as the QR payload tells the phone to.
/// </summary>
public class MobileSyncTests
{
    /// <summary>
    /// Walks the whole pairing handshake: a health check, a refused wrong code, a denied request,
    /// then a token request that stays pending until approval, delivers its credential once and
    /// answers Gone after. It ends by checking that the stored file holds only the credential's
    /// hash and that the device reports Active as the approving administrator.
    /// </summary>
    [Fact]
    public void EnabledSyncPairsAnApprovedDeviceAndRefusesWrongCodeAndDenial()
    {
        var session = StartMobileAndBeginPairing();
        try
        {
            Assert.True(MobileSyncService.IsRunning);
            // The QR payload is JSON text, and the test reads the same fields a scanning phone
            // would, so the address, port, certificate hash and pairing token all come from it
            // rather than from the session object.
            var qr = JsonDocument.Parse(session.QrPayload).RootElement;
            Assert.Equal("127.0.0.1", qr.GetProperty("address").GetString());
            Assert.Equal(session.CertificateSha256, qr.GetProperty("certificateSha256").GetString());
            // The client is built only from QR values, so a QR port or hash that differs from the
            // live server fails on the first request.
            using var phone = Phone(qr.GetProperty("port").GetInt32(), qr.GetProperty("certificateSha256").GetString()!);

            // /health takes no device headers, so it shows the TLS pin and the listener work
            // before any pairing.
            Assert.Equal("ok", Json(Send(phone, HttpMethod.Get, "/health")).GetProperty("status").GetString());

            // A wrong code typed by hand is refused and leaves nothing for the Desktop to approve.
            var wrongCode = session.PairingCode == "000000" ? "111111" : "000000";
            // wrongCode always differs from the session's code: if the real code is 000000 the
            // test sends 111111, otherwise 000000.
            var refused = Send(phone, HttpMethod.Post, "/mobile/pairing/requests", new { pairingCode = wrongCode, deviceId = "phone-x", deviceName = "Stranger" });
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Equal("pairing_code_invalid", Json(refused).GetProperty("code").GetString());
            // A refused request must not create any pending entry on the Desktop side.
            Assert.Empty(MobileSyncService.GetPendingPairingRequests());

            // A request the Desktop user denies reads as 403 on the phone's poll.
            var deniedId = RequestPairing(phone, new { pairingCode = session.PairingCode, deviceId = "phone-d", deviceName = "Denied phone" });
            // Denial is a direct call on the static service with no HTTP round trip; the phone
            // learns of it only by polling.
            MobileSyncService.DenyPairingRequest(deniedId);
            // Polling by requestId: a denied request answers 403, distinct from 202 while pending
            // and 410 once delivered, both seen below.
            Assert.Equal(HttpStatusCode.Forbidden, Send(phone, HttpMethod.Post, "/mobile/pairing/status", new { requestId = deniedId }).StatusCode);

            // The QR token pairs; the poll waits until the Desktop approves, then hands over the credential once.
            var requestId = RequestPairing(phone, new
            {
                pairingToken = qr.GetProperty("pairingToken").GetString(), deviceId = "phone-1", deviceName = "Field phone",
                requestedUserId = "", requestedUserName = "Owner", mobileAppVersion = "1.0", platform = "Android"
            });
            // Before approval the poll answers 202 Accepted.
            Assert.Equal(HttpStatusCode.Accepted, Send(phone, HttpMethod.Post, "/mobile/pairing/status", new { requestId }).StatusCode);
            // The administrator created by TestEnvironment becomes the user the device acts as;
            // its Id is checked again against the device status at the end.
            var admin = UserSecurityService.GetUsers().Single(u => u.Username == TestEnvironment.AdminUser);
            // Only the token request is pending here: the wrong-code request never queued and the
            // denied one has left the queue, so Assert.Single holds.
            var pending = Assert.Single(MobileSyncService.GetPendingPairingRequests());
            Assert.Equal("Field phone", pending.DeviceName);
            // Approval binds the device to the chosen user ID and display name and returns the
            // device record, whose DeviceId is compared with what the phone receives.
            var device = MobileSyncService.ApprovePairingRequest(pending.RequestId, admin.Id, admin.DisplayName);

            var delivered = Send(phone, HttpMethod.Post, "/mobile/pairing/status", new { requestId });
            Assert.Equal(HttpStatusCode.OK, delivered.StatusCode);
            var body = Json(delivered);
            Assert.Equal("phone-1", body.GetProperty("deviceId").GetString());
            // The device ID echoes the deviceId field the phone sent, so both asserts agree.
            Assert.Equal(device.DeviceId, body.GetProperty("deviceId").GetString());
            var credential = body.GetProperty("deviceCredential").GetString()!;
            Assert.False(string.IsNullOrEmpty(credential));
            // A second poll answers 410 Gone, so the plaintext credential is handed out only once.
            Assert.Equal(HttpStatusCode.Gone, Send(phone, HttpMethod.Post, "/mobile/pairing/status", new { requestId }).StatusCode);

            // Only the credential's hash is stored; the device works as the chosen user.
            var saved = File.ReadAllText(Path.Combine(CompanyManagerService.Root, "MobileSync", "mobile-sync.json"));
            // The settings file is read raw, and the plaintext credential must appear nowhere in
            // it.
            Assert.DoesNotContain(credential, saved);
            // The expected value is SHA-256 over the credential's UTF-8 bytes in lowercase hex;
            // Convert.ToHexString yields uppercase, hence ToLowerInvariant to match the stored
            // form.
            Assert.Contains(Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(credential))).ToLowerInvariant(), saved);
            // Device endpoints take both the X-IxvoLor-Device-Id header and the bearer credential,
            // which Send adds when given.
            var status = Json(Send(phone, HttpMethod.Get, "/mobile/device/status", null, "phone-1", credential));
            Assert.Equal("Active", status.GetProperty("state").GetString());
            // assignedUserId equals the user ID passed at approval, showing the device is bound to
            // that user.
            Assert.Equal(admin.Id, status.GetProperty("assignedUserId").GetString());
        }
        finally { MobileSyncService.Shutdown(); }
    }

    /// <summary>
    /// Pairs a device, reads the company list and its sync endpoints, then writes through the
    /// phone: a quick-add customer reused on a case-differing resend, a field estimate that stays
    /// one row on resend, and an estimate for an unknown customer that is refused with nothing
    /// saved.
    /// </summary>
    [Fact]
    public void PairedDeviceReadsSyncDataAndItsFieldWorkLandsInTheCompanyDatabase()
    {
        var session = StartMobileAndBeginPairing();
        try
        {
            using var phone = Phone(session.Port, session.CertificateSha256);
            var (deviceId, credential) = Pair(phone, session);
            // The phone must see the active company's ID, and the company list is expected to hold
            // only that one.
            var companyId = CompanyManagerService.ActiveCompanyId;

            var companies = Json(Send(phone, HttpMethod.Get, "/mobile/companies", null, deviceId, credential));
            var company = Assert.Single(companies.EnumerateArray());
            Assert.Equal(companyId, company.GetProperty("companyId").GetString());
            Assert.True(company.GetProperty("canQuickAddCustomers").GetBoolean());
            Assert.Equal(HttpStatusCode.OK, Send(phone, HttpMethod.Get, $"/mobile/companies/{companyId}", null, deviceId, credential).StatusCode);
            var products = Send(phone, HttpMethod.Get, $"/mobile/companies/{companyId}/products-services", null, deviceId, credential);
            Assert.Equal(HttpStatusCode.OK, products.StatusCode);
            // The product and service list returns one element per ServiceItems row; COUNT(*)
            // comes back as a long, hence Convert.ToInt32 before comparing with GetArrayLength.
            Assert.Equal(Convert.ToInt32(TestEnvironment.Scalar("SELECT COUNT(*) FROM ServiceItems")), Json(products).GetArrayLength());
            Assert.Equal(HttpStatusCode.OK, Send(phone, HttpMethod.Get, $"/mobile/companies/{companyId}/jobs", null, deviceId, credential).StatusCode);

            // Quick add creates the customer; a second add of the same name reuses it.
            var added = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/customers",
                new { name = "Harbor Crane Co", phone = "555-0101", city = "Mobile" }, deviceId, credential);
            // A new customer answers 201 Created with its customerId, and a Contacts row of type
            // Customer with that ID and name is then checked directly.
            Assert.Equal(HttpStatusCode.Created, added.StatusCode);
            var customerId = Json(added).GetProperty("customerId").GetString();
            Assert.Equal("Customer", TestEnvironment.Scalar("SELECT Type FROM Contacts WHERE Id=$id AND Name='Harbor Crane Co'", ("$id", customerId)));
            // Same name in lower case and no other fields: matching ignores case, so the reply is
            // 200 OK with the first customer's ID instead of 201 and a second contact.
            var again = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/customers", new { name = "harbor crane co" }, deviceId, credential);
            Assert.Equal(HttpStatusCode.OK, again.StatusCode);
            Assert.Equal(customerId, Json(again).GetProperty("customerId").GetString());
            // The customer list identifies records by recordId, which holds the same value the add
            // returned as customerId.
            var customers = Json(Send(phone, HttpMethod.Get, $"/mobile/companies/{companyId}/customers", null, deviceId, credential));
            Assert.Contains(customers.EnumerateArray(), c => c.GetProperty("recordId").GetString() == customerId);

            // The field estimate lands with its lines and audit row; a resend updates the same estimate.
            var estimate = new
            {
                clientMutationId = "est-1", customer = "Harbor Crane Co", project = "Bridge move", markupPercent = 15,
                lines = new object[]
                {
                    new { category = "Labor", name = "Escort", quantity = 4, unit = "hr", rate = 40 },
                    new { category = "Equipment", name = "Pole car", quantity = 1, unit = "ea", rate = 40 }
                }
            };
            // clientMutationId est-1 is the key that lets the resend of this same body further
            // down update the existing estimate instead of adding one.
            var saved = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/field-estimates", estimate, deviceId, credential);
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            var result = Json(saved);
            var estimateId = result.GetProperty("desktopEstimateId").GetString();
            // Worked totals: 4 × 40 = 160 plus 1 × 40 = 40 gives a cost of 200, and markupPercent
            // 15 gives a sell of 200 × 1.15 = 230, checked to two decimals.
            Assert.Equal(230.0, result.GetProperty("totalSell").GetDouble(), 2);
            // The saved row is a Draft under the customer's name, and its TotalCost is the cost
            // before markup.
            Assert.Equal(200.0, Convert.ToDouble(TestEnvironment.Scalar("SELECT TotalCost FROM Estimates WHERE Id=$id AND Customer='Harbor Crane Co' AND Status='Draft'", ("$id", estimateId))));
            Assert.Equal(2L, TestEnvironment.Scalar("SELECT COUNT(*) FROM EstimateLines WHERE EstimateId=$id", ("$id", estimateId)));
            // The audit row's AppUser ends in " via Mobile", marking the change as made through a
            // device.
            Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM AuditEvents WHERE Area='Mobile Estimate' AND AppUser LIKE '% via Mobile'"));
            Assert.Equal(HttpStatusCode.OK, Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/field-estimates", estimate, deviceId, credential).StatusCode);
            // The resend answers 200 and the same ID still maps to exactly one row.
            Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Estimates WHERE Id=$id", ("$id", estimateId)));

            // An estimate for a customer the Desktop does not have is refused and saves nothing.
            var unknown = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/field-estimates",
                new { clientMutationId = "est-2", customer = "Nobody Ltd", lines = new[] { new { category = "Labor", quantity = 1, rate = 10 } } }, deviceId, credential);
            // An unknown customer answers 409 Conflict with the customer_not_found code.
            Assert.Equal(HttpStatusCode.Conflict, unknown.StatusCode);
            Assert.Equal("customer_not_found", Json(unknown).GetProperty("code").GetString());
            // Counting every Estimates row, not one ID: only est-1 may exist, so the refused est-2
            // left no row.
            Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Estimates"));
        }
        finally { MobileSyncService.Shutdown(); }
    }

    /// <summary>
    /// Covers phone writes beyond estimates: a Quote sales document, an audit row for handing it
    /// over by email, a photo attached to a synced estimate, and a three-leg route request that
    /// must stop at the Desktop when no Google Maps key is set.
    /// </summary>
    [Fact]
    public void PairedDeviceSendsQuotePhotoAndHandoffAndRouteStopsBeforeGoogle()
    {
        var session = StartMobileAndBeginPairing();
        try
        {
            using var phone = Phone(session.Port, session.CertificateSha256);
            var (deviceId, credential) = Pair(phone, session);
            var companyId = CompanyManagerService.ActiveCompanyId;
            // The customer is quick-added first because the quote and estimate below name a
            // customer the Desktop must already have.
            Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/customers", new { name = "Harbor Crane Co" }, deviceId, credential);

            // A quote from the phone is saved as a non-posting Quote with its lines.
            var quote = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/sales-documents", new
            {
                clientMutationId = "q-1", documentType = "Quote", customer = "Harbor Crane Co",
                lines = new[] { new { description = "Escort", quantity = 2, unit = "hr", rate = 50 } }
            }, deviceId, credential);
            Assert.Equal(HttpStatusCode.OK, quote.StatusCode);
            var quoteBody = Json(quote);
            var quoteId = quoteBody.GetProperty("desktopDocumentId").GetString();
            var quoteNo = quoteBody.GetProperty("documentNo").GetString();
            // Quote total: 2 × 50 = 100. The query also requires type and status Quote and an
            // empty PostedEntryId, so the quote created no posting entry.
            Assert.Equal(100.0, Convert.ToDouble(TestEnvironment.Scalar("SELECT Amount FROM Invoices WHERE Id=$id AND DocumentType='Quote' AND Status='Quote' AND COALESCE(PostedEntryId,'')=''", ("$id", quoteId))));
            Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM InvoiceLines WHERE InvoiceId=$id", ("$id", quoteId)));

            // Handing the quote to the customer by Email leaves an audit row.
            var sent = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/sent-records",
                new { documentType = "Quote", documentId = quoteId, documentNo = quoteNo, channel = "Email", recipient = "ops@harbor.test" }, deviceId, credential);
            Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
            // The audit row is keyed by the document number, not its ID, under Action SEND and
            // Area Mobile Quote.
            Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM AuditEvents WHERE Action='SEND' AND Area='Mobile Quote' AND RecordKey=$no", ("$no", quoteNo)));

            // A photo for a synced estimate is stored as an attachment; a photo for an unknown estimate is refused.
            var estimateId = Json(Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/field-estimates",
                new { clientMutationId = "est-1", customer = "Harbor Crane Co", lines = new[] { new { category = "Labor", quantity = 1, rate = 10 } } },
                deviceId, credential)).GetProperty("desktopEstimateId").GetString();
            // These bytes travel as base64 next to their SHA-256 in uppercase hex, and the stored
            // file is later compared byte for byte with this array.
            var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
            var photo = new { estimateId, clientPhotoId = "p1", fileName = "site.jpg", mimeType = "image/jpeg", base64Data = Convert.ToBase64String(jpeg), sha256 = Convert.ToHexString(SHA256.HashData(jpeg)) };
            // The photo names the estimate ID returned by the field-estimate call just above.
            var stored = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/field-estimates/photos", photo, deviceId, credential);
            Assert.Equal(HttpStatusCode.OK, stored.StatusCode);
            // Attachments link to the estimate through EntityType Estimate and EntityId;
            // StoredPath is a file on disk that the test reads back directly.
            var path = (string)TestEnvironment.Scalar("SELECT StoredPath FROM Attachments WHERE Id=$id AND EntityType='Estimate' AND EntityId=$e",
                ("$id", Json(stored).GetProperty("attachmentId").GetString()), ("$e", estimateId))!;
            Assert.Equal(jpeg, File.ReadAllBytes(path));
            // The with-expression copies the photo with only estimateId replaced by an ID the
            // Desktop does not have, and the reply is 404 Not Found.
            Assert.Equal(HttpStatusCode.NotFound, Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/field-estimates/photos",
                photo with { estimateId = (string?)"mobest-unknown" }, deviceId, credential).StatusCode);

            // Without a Google key the route stops at the Desktop with its own error; nothing is sent to Google.
            GoogleMapsRouteService.TestApiKeyOverride = () => "";
            try
            {
                var route = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/routes/three-leg",
                    new { homeBaseAddress = "1 Main St, Mobile AL", pickupAddress = "2 Dock Rd, Mobile AL", deliveryAddress = "3 Mill Ave, Theodore AL" }, deviceId, credential);
                // With an empty key the reply is 503 Service Unavailable carrying the
                // google_maps_not_configured code.
                Assert.Equal(HttpStatusCode.ServiceUnavailable, route.StatusCode);
                Assert.Equal("google_maps_not_configured", Json(route).GetProperty("code").GetString());
            }
            finally { GoogleMapsRouteService.TestApiKeyOverride = null; }
        }
        finally { MobileSyncService.Shutdown(); }
    }

    /// <summary>
    /// Shows that a paired device loses access both with a wrong credential and after the Desktop
    /// revokes it, each with its own 401 code, and that the refused write adds no contact.
    /// </summary>
    [Fact]
    public void RevokedOrUnknownDeviceIsRefused()
    {
        var session = StartMobileAndBeginPairing();
        try
        {
            using var phone = Phone(session.Port, session.CertificateSha256);
            var (deviceId, credential) = Pair(phone, session);
            var companyId = CompanyManagerService.ActiveCompanyId;

            // The device ID is valid but the bearer value is not, giving 401
            // invalid_device_credential.
            var wrong = Send(phone, HttpMethod.Get, "/mobile/companies", null, deviceId, "not-the-credential");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Equal("invalid_device_credential", Json(wrong).GetProperty("code").GetString());

            // Revocation is a direct service call; the device stays in Devices with IsRevoked set
            // rather than being removed.
            MobileSyncService.RevokeDevice(deviceId);
            Assert.True(MobileSyncService.Devices.Single(d => d.DeviceId == deviceId).IsRevoked);
            // The correct credential now gets 401 device_revoked, a different code from a wrong
            // credential.
            var refused = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/customers", new { name = "Late Add" }, deviceId, credential);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("device_revoked", Json(refused).GetProperty("code").GetString());
            Assert.Equal(0L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Contacts WHERE Name='Late Add'"));
            // The status endpoint still answers a revoked device, reporting state Revoked.
            Assert.Equal("Revoked", Json(Send(phone, HttpMethod.Get, "/mobile/device/status", null, deviceId, credential)).GetProperty("state").GetString());
        }
        finally { MobileSyncService.Shutdown(); }
    }

    /// <summary>
    /// Binds a device to a Read Only user and checks the device gets only that user's rights, then
    /// that deactivating the user on the Desktop cuts off the still-paired device.
    /// </summary>
    [Fact]
    public void DeviceActsOnlyWithinItsAssignedUsersRights()
    {
        var session = StartMobileAndBeginPairing();
        try
        {
            UserSecurityService.CreateUser("viewer", "Viewer", "Viewer-Pass-3", "Viewer-Pass-3", UserSecurityService.ReadOnlyRole, true);
            using var phone = Phone(session.Port, session.CertificateSha256);
            // Pair approves the request as the viewer user, so every call below runs with that
            // user's role.
            var (deviceId, credential) = Pair(phone, session, "viewer");
            var companyId = CompanyManagerService.ActiveCompanyId;

            // A Read Only user's phone may read customers but not add one.
            Assert.Equal(HttpStatusCode.OK, Send(phone, HttpMethod.Get, $"/mobile/companies/{companyId}/customers", null, deviceId, credential).StatusCode);
            var refused = Send(phone, HttpMethod.Post, $"/mobile/companies/{companyId}/customers", new { name = "Viewer Add" }, deviceId, credential);
            // Reading succeeds but adding answers 403 permission_denied, unlike the 401 codes used
            // for credential problems.
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Equal("permission_denied", Json(refused).GetProperty("code").GetString());
            Assert.Equal(0L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Contacts WHERE Name='Viewer Add'"));

            // Once the user is deactivated on Desktop, the still-paired device is refused.
            var viewer = UserSecurityService.GetUsers().Single(u => u.Username == "viewer");
            // UpdateUser keeps the display name and role and passes false, which the next request
            // shows leaves the account inactive.
            UserSecurityService.UpdateUser(viewer.Id, viewer.DisplayName, viewer.Role, false);
            var inactive = Send(phone, HttpMethod.Get, "/mobile/companies", null, deviceId, credential);
            // The device record is untouched, yet the next request answers 403 user_inactive, so
            // the user's state is checked at request time, not only at pairing.
            Assert.Equal(HttpStatusCode.Forbidden, inactive.StatusCode);
            Assert.Equal("user_inactive", Json(inactive).GetProperty("code").GetString());
        }
        finally { MobileSyncService.Shutdown(); }
    }

    /// <summary>
    /// Checks running against enabled: Shutdown stops the listener but keeps the setting,
    /// StartIfEnabled brings it back on the same port, and Disable clears both so that
    /// StartIfEnabled and BeginPairing no longer start anything.
    /// </summary>
    [Fact]
    public void StartupRestartsAnEnabledServerAndDisableStopsIt()
    {
        var session = StartMobileAndBeginPairing();
        try
        {
            var port = session.Port;
            // App exit stops the listener but keeps the setting; the next start brings it back.
            MobileSyncService.Shutdown();
            Assert.False(MobileSyncService.IsRunning);
            Assert.True(MobileSyncService.IsEnabled);
            MobileSyncService.StartIfEnabled();
            Assert.True(MobileSyncService.IsRunning);
            Assert.Equal(port, MobileSyncService.Port);
            // The session's certificate hash still pins after the restart, so the same certificate
            // is served.
            using (var phone = Phone(port, session.CertificateSha256))
                Assert.Equal(HttpStatusCode.OK, Send(phone, HttpMethod.Get, "/health").StatusCode);

            MobileSyncService.Disable();
            Assert.False(MobileSyncService.IsRunning);
            Assert.False(MobileSyncService.IsEnabled);
            // With sync disabled, starting a pairing session throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => MobileSyncService.BeginPairing());
            // A raw TCP connect shows the port is closed at the socket level, not merely refusing
            // HTTP; ThrowsAny also accepts subclasses of SocketException.
            using (var client = new TcpClient())
                Assert.ThrowsAny<SocketException>(() => client.Connect(IPAddress.Loopback, port));
            MobileSyncService.StartIfEnabled();
            // The disabled setting persists, so StartIfEnabled leaves the listener off.
            Assert.False(MobileSyncService.IsRunning);
        }
        finally { MobileSyncService.Shutdown(); }
    }

    /// <summary>Starts a machine, points Mobile at a free loopback port and enables it as Settings does.</summary>
    private static MobilePairingSessionInfo StartMobileAndBeginPairing()
    {
        TestEnvironment.Start();
        // Binding port 0 lets the OS pick a free loopback port; the probe is stopped at once so
        // the service can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var dir = Directory.CreateDirectory(Path.Combine(CompanyManagerService.Root, "MobileSync"));
        File.WriteAllText(Path.Combine(dir.FullName, "mobile-sync.json"), $"{{\"Port\": {port}, \"ListenAddress\": \"127.0.0.1\"}}");

        // Enable is attempted only after confirming the current profile supports Mobile.
        Assert.True(MobileSyncService.IsCurrentMobileProfileSupported());
        MobileSyncService.Enable();
        // LastError is the assert message, so a failed start shows the service's own error.
        Assert.True(MobileSyncService.IsRunning, MobileSyncService.LastError);
        Assert.Equal(port, MobileSyncService.Port);
        // The returned session carries the pairing code, QR payload, port and certificate hash the
        // tests use.
        return MobileSyncService.BeginPairing();
    }

    /// <summary>Pairs a phone by its typed code and the administrator's approval; returns its device ID and credential.</summary>
    private static (string DeviceId, string Credential) Pair(HttpClient phone, MobilePairingSessionInfo session, string username = TestEnvironment.AdminUser)
    {
        // Pairs by the typed code with the fixed deviceId phone-1, so every caller gets the device
        // ID phone-1.
        var requestId = RequestPairing(phone, new { pairingCode = session.PairingCode, deviceId = "phone-1", deviceName = "Field phone" });
        var user = UserSecurityService.GetUsers().Single(u => u.Username == username);
        // Approval happens directly on the service before polling, so the single poll gets 200
        // with the credential.
        MobileSyncService.ApprovePairingRequest(requestId, user.Id, user.DisplayName);
        var body = Json(Send(phone, HttpMethod.Post, "/mobile/pairing/status", new { requestId }));
        return (body.GetProperty("deviceId").GetString()!, body.GetProperty("deviceCredential").GetString()!);
    }

    /// <summary>
    /// Posts a pairing request, requires 202 Accepted, and returns its requestId for polling,
    /// approving or denying.
    /// </summary>
    private static string RequestPairing(HttpClient phone, object body)
    {
        var response = Send(phone, HttpMethod.Post, "/mobile/pairing/requests", body);
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        return Json(response).GetProperty("requestId").GetString()!;
    }

    /// <summary>An HttpClient that trusts only the certificate whose SHA-256 matches the pinned value.</summary>
    private static HttpClient Phone(int port, string pinnedSha256)
    {
        var handler = new SocketsHttpHandler();
        // The callback replaces the usual chain and host name checks: a certificate is accepted
        // only when the SHA-256 of its raw DER bytes matches the pin, and a null certificate is
        // refused. ToHexString yields uppercase, so the comparison ignores case.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate != null && Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())).Equals(pinnedSha256, StringComparison.OrdinalIgnoreCase);
        // Paths given to Send resolve against BaseAddress, and the 15-second timeout stops a hung
        // server from stalling the run.
        return new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Builds one request: a non-null body becomes UTF-8 JSON, deviceId goes in the
    /// X-IxvoLor-Device-Id header and credential becomes a Bearer token; leaving them null reaches
    /// the endpoints that need no device. The call is the synchronous HttpClient.Send.
    /// </summary>
    private static HttpResponseMessage Send(HttpClient phone, HttpMethod method, string path, object? body = null, string? deviceId = null, string? credential = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        if (deviceId != null) request.Headers.Add("X-IxvoLor-Device-Id", deviceId);
        if (credential != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credential);
        return phone.Send(request);
    }

    /// <summary>
    /// Reads the body synchronously and returns its root element; an empty or non-JSON body makes
    /// JsonDocument.Parse throw.
    /// </summary>
    private static JsonElement Json(HttpResponseMessage response) =>
        JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;
}
