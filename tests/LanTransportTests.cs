/*
 * Runs the LAN transport end to end inside one process. StartHost writes a free port into
 * identity.json, makes this desktop the Primary Host and rewrites the stored host address to
 * loopback, after which the same process calls that host as a client. Each test begins with
 * TestEnvironment.Start and calls Shutdown in finally, so a failed assertion does not leave the
 * listener holding its port. The tests cover certificate pinning and restart, reads of company
 * data seeded through the normal mutation services with permissions checked on the host, and
 * contact saves with request replay and version-token conflicts.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>
/// Job 26: several desktops on one LAN. The same machine plays the Primary Host (the TLS server
/// started as DesktopActivationsWindow.MakeHost_Click and App.OnStartup start it) and the client
/// desktop (the calls of TestLan_Click and TestDataRouting_Click), over 127.0.0.1 only.
/// </summary>
public class LanTransportTests
{
    [Fact]
    public async Task PrimaryHostAnswersOnlyThePinnedCertificateAndStopsOnShutdown()
    {
        TestEnvironment.Start();
        var port = StartHost();
        try
        {
            Assert.True(LanDesktopTransportService.IsListening, LanDesktopTransportService.LastError);
            var topology = LanTopologyService.GetStatus();
            Assert.Equal("Primary Host", topology.CurrentRole);
            Assert.Equal(port, topology.PrimaryHostPort);
            // A lowercase 64-character hex string is the shape of a SHA-256 fingerprint; the
            // client must pass this value back to ProbeHostAsync for the pin check.
            Assert.Matches("^[0-9a-f]{64}$", topology.PrimaryHostCertificateSha256);

            // The probe succeeds only if the presented certificate matches the passed fingerprint;
            // HostName then comes back as this machine's device name because the host and the
            // client are the same process.
            var probe = await LanDesktopTransportService.ProbeHostAsync("127.0.0.1", port, topology.PrimaryHostCertificateSha256);
            Assert.True(probe.Success, probe.Message);
            Assert.Equal(DesktopActivationService.CurrentDeviceName, probe.HostName);

            // Another certificate (here: one flipped byte of the fingerprint) is refused before any request is sent.
            var wrongSha = (topology.PrimaryHostCertificateSha256[0] == '0' ? "1" : "0") + topology.PrimaryHostCertificateSha256[1..];
            // wrongSha replaces only the first character, with '0' becoming '1' and anything else
            // becoming '0', so it always differs from the real fingerprint but keeps its length
            // and hex form; a fingerprint "3f…" is sent as "0f…".
            var refused = await LanDesktopTransportService.ProbeHostAsync("127.0.0.1", port, wrongSha);
            Assert.False(refused.Success);
            Assert.Contains("certificate did not match", refused.Message);

            // Shutdown (App.OnExit) closes the listener; the next start (App.OnStartup) reuses the stored certificate.
            LanDesktopTransportService.Shutdown();
            // Once the listener is closed, a probe with the right fingerprint must also fail,
            // because nothing answers on the port any more.
            Assert.False(LanDesktopTransportService.IsListening);
            Assert.False((await LanDesktopTransportService.ProbeHostAsync("127.0.0.1", port, topology.PrimaryHostCertificateSha256)).Success);

            // The role and port stay stored, so StartIfPrimaryHost binds the same port again; the
            // probe with the old fingerprint succeeding shows that the certificate was reused
            // rather than regenerated.
            LanDesktopTransportService.StartIfPrimaryHost();
            Assert.True(LanDesktopTransportService.IsListening, LanDesktopTransportService.LastError);
            Assert.True((await LanDesktopTransportService.ProbeHostAsync("127.0.0.1", port, topology.PrimaryHostCertificateSha256)).Success);
        }
        finally { LanDesktopTransportService.Shutdown(); }
    }

    [Fact]
    public async Task ClientReadsHostDirectoriesAndWorkQueuesWithSearch()
    {
        TestEnvironment.Start();
        // Data is seeded before the host starts, so every remote read below sees it.
        SeedCompanyData();
        StartHost();
        try
        {
            // Under the default administrator session the context reports the active company and
            // all five view permissions.
            var context = await LanDesktopTransportService.GetRemoteSessionContextAsync();
            Assert.Equal(CompanyManagerService.ActiveCompanyId, context.CompanyId);
            Assert.True(context.CanViewCustomers && context.CanViewVendors && context.CanViewJobs && context.CanViewAr && context.CanViewAp);

            // The search text is lowercase while the stored name is capitalised, so the host's
            // filter does not depend on case; with no filter both seeded customers come back.
            var customers = await LanDesktopTransportService.GetRemoteCustomersAsync("harbor");
            var harbor = Assert.Single(customers);
            Assert.Equal("Harbor Towing", harbor.DisplayName);
            // Every listed record carries a 64-hex version token, which the contact save test
            // sends back as the expected version.
            Assert.Matches("^[0-9a-f]{64}$", harbor.VersionToken);
            Assert.Equal(2, (await LanDesktopTransportService.GetRemoteCustomersAsync()).Count);

            var vendor = Assert.Single(await LanDesktopTransportService.GetRemoteVendorsAsync("fuel"));
            Assert.Equal("Summit Fuel", vendor.DisplayName);

            var job = Assert.Single(await LanDesktopTransportService.GetRemoteJobsAsync("J-700"));
            Assert.Equal("Harbor Towing", job.CustomerName);

            var ar = Assert.Single(await LanDesktopTransportService.GetRemoteArWorkQueueAsync("harbor"));
            // The invoice is one line of quantity 1 at rate 250 with nothing applied, so its
            // balance equals its amount of 250.
            Assert.Equal(("INV-700", 250m, 250m), (ar.InvoiceNo, ar.Amount, ar.Balance));
            Assert.Empty(await LanDesktopTransportService.GetRemoteArWorkQueueAsync("no such customer"));

            // The A/P queue nets posted payments off the bill.
            var ap = Assert.Single(await LanDesktopTransportService.GetRemoteApWorkQueueAsync("summit"));
            // The seeded bill is 80 with a 30 payment applied, leaving 80 − 30 = 50; JobNo comes
            // from the job the bill was posted against.
            Assert.Equal(("B-700", 80m, 30m, 50m, "J-700"), (ap.BillNo, ap.Amount, ap.Paid, ap.Balance, ap.JobNo));

            // The host checks the named user's permission itself: an A/R clerk may read A/R but not A/P.
            UserSecurityService.CreateUser("clerk", "Clerk", "Clerk-Pass-4", "Clerk-Pass-4", UserSecurityService.AccountsReceivableRole, true);
            // Signing in as the clerk changes the identity that the next remote calls present to
            // the host.
            TestEnvironment.SignIn("clerk", "Clerk-Pass-4");
            Assert.Single(await LanDesktopTransportService.GetRemoteArWorkQueueAsync("harbor"));
            // The clerk can read the A/R queue but not the A/P queue, and the refusal reaches the
            // client as UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => LanDesktopTransportService.GetRemoteApWorkQueueAsync());

            // A request that names the administrator without the administrator's password is refused.
            SessionService.SignIn(new SessionUser { Username = TestEnvironment.AdminUser, Role = UserSecurityService.AdministratorRole, Password = "Clerk-Pass-4" });
            // The session claims the administrator's username and role but carries the clerk's
            // password, and the host still refuses, so the claimed role alone does not grant
            // access.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => LanDesktopTransportService.GetRemoteApWorkQueueAsync());
        }
        finally { LanDesktopTransportService.Shutdown(); }
    }

    [Fact]
    public async Task ContactSavedThroughHostAndStaleVersionRefused()
    {
        TestEnvironment.Start();
        StartHost();
        try
        {
            // An empty id asks for a new record.
            var newContact = new ContactSaveRequest("", "Lakeside Cranes", "Customer", "Pat", "5551234567", "pat@lakeside.test", "Net 15", false, 0);
            var requestId = Guid.NewGuid().ToString();
            // The second argument is the expected version token, empty for a new record; the
            // request id is what lets the host recognise a retry of this same save.
            var created = await LanDesktopTransportService.SaveRemoteContactAsync(newContact, "", requestId);
            Assert.False(created.Replayed);
            Assert.Equal("Lakeside Cranes", TestEnvironment.Scalar("SELECT Name FROM Contacts WHERE Id=$id", ("$id", created.RecordId)));

            // A retry of the same request (lost response) is answered from the registry, not saved twice.
            var retried = await LanDesktopTransportService.SaveRemoteContactAsync(newContact, "", requestId);
            Assert.True(retried.Replayed);
            Assert.Equal(created.RecordId, retried.RecordId);
            // The retried save with the same request id left a single row.
            Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Contacts WHERE Name='Lakeside Cranes'"));

            var listed = Assert.Single(await LanDesktopTransportService.GetRemoteCustomersAsync("lakeside"));
            // The token returned by the save equals the one the listing shows, so a client can
            // hold either.
            Assert.Equal(created.VersionToken, listed.VersionToken);

            // The edit passes the token read from the listing as proof that it saw the current
            // version.
            var edited = await LanDesktopTransportService.SaveRemoteContactAsync(
                new ContactSaveRequest(created.RecordId, "Lakeside Cranes", "Customer", "Robin", "5551234567", "pat@lakeside.test", "Net 15", false, 0),
                listed.VersionToken);
            Assert.Equal("Robin", TestEnvironment.Scalar("SELECT Contact FROM Contacts WHERE Id=$id", ("$id", created.RecordId)));
            // A successful edit issues a new token, which makes the one held in listed stale.
            Assert.NotEqual(listed.VersionToken, edited.VersionToken);

            // A second desktop still holding the old version is refused and changes nothing.
            await Assert.ThrowsAsync<LanWriteConflictException>(() => LanDesktopTransportService.SaveRemoteContactAsync(
                new ContactSaveRequest(created.RecordId, "Lakeside Cranes", "Customer", "Sam", "5551234567", "pat@lakeside.test", "Net 15", false, 0),
                listed.VersionToken));
            // The refused save left the earlier edit in place.
            Assert.Equal("Robin", TestEnvironment.Scalar("SELECT Contact FROM Contacts WHERE Id=$id", ("$id", created.RecordId)));
        }
        finally { LanDesktopTransportService.Shutdown(); }
    }

    /// <summary>
    /// Picks a free port by writing identity.json, makes this desktop the Primary Host as
    /// MakeHost_Click does, and points the published host address at 127.0.0.1 so the client
    /// calls stay on loopback. Returns the port.
    /// </summary>
    private static int StartHost()
    {
        int port;
        // Binding to port 0 lets the operating system choose a free port; the probe listener is
        // stopped before the host starts so that the host can bind the same port.
        using (var probe = new TcpListener(IPAddress.Any, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var dir = Directory.CreateDirectory(Path.Combine(CompanyManagerService.Root, "LanDesktopTransport"));
        // The host takes its port from the Port field of identity.json in this directory.
        File.WriteAllText(Path.Combine(dir.FullName, "identity.json"), JsonSerializer.Serialize(new { Port = port }));

        LanTopologyService.MakeCurrentDesktopPrimaryHost();
        // This assertion confirms that the host read the port from identity.json.
        Assert.Equal(port, LanTopologyService.GetStatus().PrimaryHostPort);

        // The topology settings are stored as one JSON document under this key.
        const string key = "Licensing.LanTopology.V1";
        var doc = JsonNode.Parse(SettingsService.Get(key))!;
        // Only PrimaryHostAddress is overwritten; the other fields of the stored document are
        // written back unchanged.
        doc["PrimaryHostAddress"] = "127.0.0.1";
        SettingsService.Set(key, doc.ToJsonString());
        return port;
    }

    /// <summary>Two customers, a vendor, a job, a posted invoice and a posted job bill, through the services their screens use.</summary>
    private static void SeedCompanyData()
    {
        // Two customers are saved so that the unfiltered customer listing has exactly two rows.
        MasterDataMutationService.SaveContact(new ContactSaveRequest("", "Harbor Towing", "Customer", "Lee", "5550001111", "ap@harbor.test", "Net 30", false, 0));
        MasterDataMutationService.SaveContact(new ContactSaveRequest("", "Oak Street Builders", "Customer", "", "", "", "Net 30", false, 0));
        MasterDataMutationService.SaveContact(new ContactSaveRequest("", "Summit Fuel", "Vendor", "", "", "", "Net 30", false, 0));
        var today = DateTime.Today;
        // The job is tied to the first customer, and the invoice and the bill below are both
        // posted against it.
        OperationsMutationService.SaveJob(new JobSaveRequest(null, "J-700", today, today, "Harbor Towing", 0, "", "", "", "", "", "", "", "Open", false, false));
        // The invoice has one line of 250, which gives the amount and balance that the A/R queue
        // reports.
        SalesMutationService.PostInvoice(new SalesDocumentMutationRequest("", "Invoice", "INV-700", today, today.AddDays(30), "Harbor Towing", "J-700",
            "", "Net 30", "", "", "", "", null, null, "", "", 0, "", 0,
            new[] { new InvoiceLineRow { LineNo = 1, Description = "Escort", Qty = 1, Rate = 250, RevenueGL = "4000" } }, "", ""));
        // The 80 bill is kept so that its Id can be referenced by the payment application.
        var bill = PurchasingMutationService.PostVendorBill(new VendorBillMutationRequest("", "B-700", today, today.AddDays(30), "Summit Fuel", "J-700", "Net 30", "",
            new[] { new VendorBillLineRow { LineNo = 1, Description = "Diesel", GL = "5020", Amount = 80, Job = "J-700" } }));
        // The paying account is the lowest-numbered active financial account, so the seed does not
        // depend on a fixed bank GL.
        var bank = (string)TestEnvironment.Scalar("SELECT GL FROM FinancialAccounts WHERE Active=1 ORDER BY GL LIMIT 1")!;
        // The 30 payment applied to the bill leaves the 50 balance checked by the A/P queue test.
        PurchasingMutationService.PostVendorPayment(new VendorPaymentMutationRequest("VP-700", today, "Summit Fuel", "ACH", "", bank,
            new[] { new VendorPaymentApplicationMutation(bill.Id, 30) }));
    }
}
