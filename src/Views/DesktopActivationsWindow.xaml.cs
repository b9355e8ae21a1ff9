/*
 * Shows the desktop activation records and the company's LAN host setup, and lets an administrator
 * deactivate or reactivate desktops, make this desktop the Primary Host, turn LAN mode off, and
 * run connection and data tests against the host. Every screen update goes through LoadRows, which
 * reads the activation service and one LAN topology snapshot, turns each device into a
 * display-only Row, fills the status texts and then recomputes the buttons. Each action handler
 * makes one service call and then calls LoadRows again, so the grid and button states follow the
 * change. Service exceptions are caught and shown as message boxes, and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class DesktopActivationsWindow : Window
{
    public DesktopActivationsWindow()
    {
        InitializeComponent();
        // Rows load once the window has loaded, after InitializeComponent has created the named
        // controls that LoadRows writes to.
        Loaded += (_, _) => LoadRows();
    }

    private void LoadRows()
    {
        var currentId = DesktopActivationService.CurrentDeviceId;
        // The topology is read once per refresh, so every row and every status text in one refresh
        // use the same snapshot.
        var topology = LanTopologyService.GetStatus();
        // DeviceIdShort keeps at most the first 10 characters: a 36-character id shows its first
        // 10, and an 8-character id is kept whole. A date equal to default(DateTime) shows
        // "Unknown"; any other date is converted to local time. The Primary Host is labelled as
        // such even if it is deactivated, other active devices become "Client" while LAN mode is
        // on, and everything else shows a dash. IsPrimaryHost repeats the LanRole test so that
        // UpdateButtons can refuse to deactivate the host.
        var rows = DesktopActivationService.Devices.Select(x => new Row
        {
            DeviceId = x.DeviceId,
            DeviceName = x.DeviceName,
            WindowsUser = x.WindowsUser,
            DeviceIdShort = x.DeviceId.Length <= 10 ? x.DeviceId : x.DeviceId[..10],
            FirstActivatedLocal = x.FirstActivatedUtc == default ? "Unknown" : x.FirstActivatedUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm tt"),
            LastSeenLocal = x.LastSeenUtc == default ? "Unknown" : x.LastSeenUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm tt"),
            Status = x.IsActive ? (x.DeviceId == currentId ? "Active • This PC" : "Active") : "Deactivated",
            LanRole = topology.LanEnabled && x.DeviceId == topology.PrimaryHostDeviceId
                ? "Primary Host"
                : topology.LanEnabled && x.IsActive ? "Client" : "—",
            IsActive = x.IsActive,
            IsCurrent = x.DeviceId == currentId,
            IsPrimaryHost = topology.LanEnabled && x.DeviceId == topology.PrimaryHostDeviceId
        }).ToList();

        DevicesGrid.ItemsSource = rows;
        UsageText.Text = DesktopActivationService.UsageSummary;
        // Math.Min keeps the slice in range when the current id is shorter than 10 characters.
        CurrentDeviceText.Text = $"This PC: {DesktopActivationService.CurrentDeviceName} • Device ID {currentId[..Math.Min(10, currentId.Length)]}";
        LanStatusText.Text = topology.LanEnabled
            ? $"LAN mode: ON • Primary Host: {topology.PrimaryHostName} • This PC role: {topology.CurrentRole}"
            : "LAN mode: OFF • This company is currently standalone.";
        LanHelpText.Text = topology.LanEnabled
            ? "IxvoLor keeps the company database on the Primary Host. LAN clients use the secure hosted transport; do not place or open the SQLite company file directly on a Windows network share. Cloud Sync is separate and remains optional."
            : "For a multi-desktop office, choose the computer that will remain on and hold the company books, then make that computer the Primary Host. Mobile pairing remains separate from desktop LAN seats.";
        // There are three cases: LAN off; LAN on but no usable endpoint (blank address or a port
        // that is not positive); or the published endpoint. On the host itself the last case
        // reports whether the transport listener is running, and on a client it shows READY TO
        // TEST.
        LanTransportText.Text = topology.LanEnabled
            ? (!string.IsNullOrWhiteSpace(topology.PrimaryHostAddress) && topology.PrimaryHostPort > 0
                ? $"Secure desktop transport: {topology.PrimaryHostAddress}:{topology.PrimaryHostPort} • TLS certificate pinned • {(topology.IsCurrentDesktopPrimaryHost ? (LanDesktopTransportService.IsListening ? "LISTENING" : "NOT LISTENING") : "READY TO TEST")}"
                : "Secure desktop transport: host endpoint not published yet")
            : "Secure desktop transport: not configured";
        // Buttons are recomputed after every reload because the rows and the topology may both
        // have changed.
        UpdateButtons();
    }

    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        var selected = DevicesGrid.SelectedItem as Row;
        // Every management button requires administrator permission and a license that is not
        // read-only. The two test buttons do not require this.
        var admin = PermissionService.IsAdministrator && !LicenseService.IsReadOnly;
        var topology = LanTopologyService.GetStatus();
        // Deactivation is limited to an active row that is not the Primary Host, and reactivation
        // to a deactivated row.
        DeactivateButton.IsEnabled = admin && selected != null && selected.IsActive && !selected.IsPrimaryHost;
        ReactivateButton.IsEnabled = admin && selected != null && !selected.IsActive;
        // Making a host depends on this desktop being active and not already the host, not on the
        // grid selection.
        MakeHostButton.IsEnabled = admin && DesktopActivationService.IsCurrentDesktopActive && !topology.IsCurrentDesktopPrimaryHost;
        DisableLanButton.IsEnabled = admin && topology.LanEnabled;
        // A connection test needs LAN mode, an address, a positive port and a certificate hash to
        // pin against. The data routing test also needs a signed-in session.
        TestLanButton.IsEnabled = topology.LanEnabled && !string.IsNullOrWhiteSpace(topology.PrimaryHostAddress) && topology.PrimaryHostPort > 0 && !string.IsNullOrWhiteSpace(topology.PrimaryHostCertificateSha256);
        TestDataRoutingButton.IsEnabled = TestLanButton.IsEnabled && SessionService.IsAuthenticated;
        // Disabled buttons are also dimmed to 0.55 opacity.
        DeactivateButton.Opacity = DeactivateButton.IsEnabled ? 1.0 : 0.55;
        ReactivateButton.Opacity = ReactivateButton.IsEnabled ? 1.0 : 0.55;
        MakeHostButton.Opacity = MakeHostButton.IsEnabled ? 1.0 : 0.55;
        DisableLanButton.Opacity = DisableLanButton.IsEnabled ? 1.0 : 0.55;
        TestLanButton.Opacity = TestLanButton.IsEnabled ? 1.0 : 0.55;
        TestDataRoutingButton.Opacity = TestDataRoutingButton.IsEnabled ? 1.0 : 0.55;
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is not Row row)
        {
            MessageBox.Show("Select a desktop first.", "IxvoLor Desktop Activations"); return;
        }
        // Deactivating the desktop in use gets an extra warning, because this session keeps
        // running but the next opening needs a new activation.
        var warning = row.IsCurrent ? "\n\nThis is the computer you are using now. IxvoLor will continue running for this session, but this company will need to activate this desktop again the next time it is opened." : "";
        if (MessageBox.Show($"Deactivate {row.DeviceName}?{warning}", "Deactivate Desktop", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The grid reloads only when the service call succeeds. A thrown error is shown as a
            // warning and leaves the rows as they were.
            DesktopActivationService.Deactivate(row.DeviceId);
            LoadRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Desktop Activations", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Reactivate_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is not Row row)
        {
            MessageBox.Show("Select a desktop first.", "IxvoLor Desktop Activations"); return;
        }
        try
        {
            // Reactivation has no confirmation step, unlike deactivation.
            DesktopActivationService.Reactivate(row.DeviceId);
            LoadRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Desktop Activations", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void MakeHost_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show($"Make {DesktopActivationService.CurrentDeviceName} the Primary Host for {CompanyManagerService.ActiveCompany.Name}?\n\nThe Primary Host is the office computer that holds and serves the company books to IxvoLor LAN clients. Cloud Sync is not required.",
            "Set Primary Host", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Whatever the service throws, such as a refusal to change the host, appears in the
            // warning below, and the grid is not reloaded.
            LanTopologyService.MakeCurrentDesktopPrimaryHost();
            LoadRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor LAN Management", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DisableLan_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Disable LAN mode for this company?\n\nThis does not deactivate any desktops and does not affect Mobile pairing or optional Cloud Sync.",
            "Disable LAN Mode", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            LanTopologyService.DisableLanMode();
            LoadRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor LAN Management", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void TestLan_Click(object sender, RoutedEventArgs e)
    {
        var topology = LanTopologyService.GetStatus();
        // Checks LAN mode again, since it may have been turned off after the button was enabled.
        if (!topology.LanEnabled) return;
        // The button is disabled while the probe runs so the user cannot start a second probe at
        // the same time.
        TestLanButton.IsEnabled = false;
        TestLanButton.Content = "TESTING...";
        try
        {
            // The probe checks the host against the pinned certificate SHA-256 hash from the
            // topology.
            var result = await LanDesktopTransportService.ProbeHostAsync(
                topology.PrimaryHostAddress,
                topology.PrimaryHostPort,
                topology.PrimaryHostCertificateSha256);

            // The host name and version are added only when the probe succeeds and reports a
            // non-blank host name.
            MessageBox.Show(
                result.Message + (result.Success && !string.IsNullOrWhiteSpace(result.HostName)
                    ? $"\n\nHost: {result.HostName}\nIxvoLor: {result.Version}"
                    : ""),
                result.Success ? "IxvoLor LAN Connection PASS" : "IxvoLor LAN Connection",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            TestLanButton.Content = "TEST SECURE HOST CONNECTION";
            // The handler restores only the label. LoadRows re-enables the button through
            // UpdateButtons.
            LoadRows();
        }
    }

    /// <summary>
    /// Fetches the remote session context first, then asks the host for each of six lists in turn,
    /// and only for the areas that the context permits, and reports the counts. An exception at any
    /// step replaces the whole summary with one warning.
    /// </summary>
    private async void TestDataRouting_Click(object sender, RoutedEventArgs e)
    {
        TestDataRoutingButton.IsEnabled = false;
        TestDataRoutingButton.Content = "TESTING DATA...";
        try
        {
            var context = await LanDesktopTransportService.GetRemoteSessionContextAsync();
            var lines = new List<string>();

            if (context.CanViewCustomers)
                lines.Add($"Customers: {(await LanDesktopTransportService.GetRemoteCustomersAsync()).Count}");
            else
                lines.Add("Customers: not permitted");

            if (context.CanViewVendors)
                lines.Add($"Vendors: {(await LanDesktopTransportService.GetRemoteVendorsAsync()).Count}");
            else
                lines.Add("Vendors: not permitted");

            if (context.CanViewProducts)
                lines.Add($"Products / Services: {(await LanDesktopTransportService.GetRemoteProductsServicesAsync()).Count}");
            else
                lines.Add("Products / Services: not permitted");

            if (context.CanViewJobs)
                lines.Add($"Jobs: {(await LanDesktopTransportService.GetRemoteJobsAsync()).Count}");
            else
                lines.Add("Jobs: not permitted");

            if (context.CanViewAr)
                lines.Add($"Open A/R items: {(await LanDesktopTransportService.GetRemoteArWorkQueueAsync()).Count}");
            else
                lines.Add("A/R: not permitted");

            if (context.CanViewAp)
                lines.Add($"Open A/P items: {(await LanDesktopTransportService.GetRemoteApWorkQueueAsync()).Count}");
            else
                lines.Add("A/P: not permitted");

            MessageBox.Show(
                $"LAN data routing passed.\n\nCompany: {context.CompanyName}\nUser: {context.DisplayName} ({context.Role})\nHost: {context.HostName}\n\n{string.Join("\n", lines)}",
                "IxvoLor LAN Data Routing PASS",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor LAN Data Routing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            TestDataRoutingButton.Content = "TEST DATA ROUTING";
            LoadRows();
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadRows();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A display-only projection of one device. It is init-only and rebuilt on every LoadRows, so a
    /// new selection always comes from fresh data.
    /// </summary>
    private sealed class Row
    {
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string WindowsUser { get; init; } = "";
        public string DeviceIdShort { get; init; } = "";
        public string FirstActivatedLocal { get; init; } = "";
        public string LastSeenLocal { get; init; } = "";
        public string Status { get; init; } = "";
        public string LanRole { get; init; } = "";
        public bool IsActive { get; init; }
        public bool IsCurrent { get; init; }
        public bool IsPrimaryHost { get; init; }
    }
}
