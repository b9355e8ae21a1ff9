/*
 * Runs one pairing session on screen: it shows the session's code, QR image and LAN address, then
 * polls every second for a phone's request and lets the user approve it for an active user or deny
 * it. _session holds the session being shown and _pending holds the one request on screen. While
 * _pending is set, polling leaves the display alone, so the chosen user is not overwritten. The
 * timer starts after load and stops when the window closes, and New Code replaces the session.
 */
using System.Windows;
using System.Windows.Threading;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class MobilePairingWindow : Window
{
    /// <summary>
    /// Each one-second tick drives both the countdown text and the polling for pending requests.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private MobilePairingSessionInfo? _session;
    private MobilePairingRequest? _pending;

    public MobilePairingWindow()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => RefreshState();
        Loaded += (_, _) =>
        {
            // Only active users are offered for assignment, sorted by display name and then by
            // username.
            UserBox.ItemsSource = UserSecurityService.GetUsers()
                .Where(x => x.IsActive)
                .OrderBy(x => x.DisplayName)
                .ThenBy(x => x.Username)
                .ToList();
            LoadOrStartSession();
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// A session already in progress is reused, so reopening the window keeps the same code, and a
    /// new one begins only when none exists. If either step fails, the error is shown and the
    /// window closes.
    /// </summary>
    private void LoadOrStartSession()
    {
        try
        {
            _session = MobileSyncService.CurrentPairingSession ?? MobileSyncService.BeginPairing();
            PairingCodeText.Text = _session.PairingCode;
            QrPayloadBox.Text = _session.QrPayload;
            QrCodeImage.Source = QrCodeImageService.CreateBitmap(_session.QrPayload);
            ConnectionText.Text = $"Desktop: {_session.LanAddress}:{_session.Port} • Desktop ID: {MobileSyncService.DesktopInstanceId}";
            _pending = null;
            PendingStatusText.Text = "Waiting for a phone to present the pairing token...";
            AllowButton.IsEnabled = DenyButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Mobile Pairing", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }

    private void RefreshState()
    {
        if (_session is not null)
        {
            // Minutes are truncated and seconds padded. With 2 minutes 5.7 seconds left, the text
            // reads Expires in 2:05.
            var remaining = _session.ExpiresAtUtc - DateTime.UtcNow;
            CountdownText.Text = remaining <= TimeSpan.Zero
                ? "Pairing code expired"
                : $"Expires in {Math.Max(0, (int)remaining.TotalMinutes)}:{Math.Max(0, remaining.Seconds):00}";

            // An expired code disables the buttons only when no request is on screen; a request
            // already shown can still be allowed or denied.
            if (remaining <= TimeSpan.Zero && _pending is null)
            {
                AllowButton.IsEnabled = DenyButton.IsEnabled = false;
                PendingStatusText.Text = "This pairing code expired. Select NEW CODE to create another one.";
            }
        }

        // Polling continues after expiry, so a request that arrives then is still shown. Only the
        // first pending request is taken; the others wait until this one is cleared.
        if (_pending is not null) return;
        _pending = MobileSyncService.GetPendingPairingRequests().FirstOrDefault();
        if (_pending is null) return;

        PendingStatusText.Text =
            $"Allow this device to connect to IxvoLor?" + "\n" +
            $"Device: {_pending.DeviceName}" + "\n" +
            $"Requested user: {Display(_pending.RequestedUserName)}" + "\n" +
            $"Platform: {Display(_pending.Platform)} • App: {Display(_pending.MobileAppVersion)}";

        if (UserBox.ItemsSource is IEnumerable<IxvoLorUser> users)
        {
            // The requested user is pre-selected by Id, then by display name ignoring case, and
            // otherwise the first user in the list is used. The user can change the selection
            // before allowing.
            var selected = users.FirstOrDefault(x => x.Id == _pending.RequestedUserId)
                ?? users.FirstOrDefault(x => string.Equals(x.DisplayName, _pending.RequestedUserName, StringComparison.OrdinalIgnoreCase));
            if (selected is not null) UserBox.SelectedValue = selected.Id;
            else if (UserBox.Items.Count > 0) UserBox.SelectedIndex = 0;
        }

        // Allow needs an assigned user, so it stays disabled when the user list is empty.
        AllowButton.IsEnabled = UserBox.SelectedItem is not null;
        DenyButton.IsEnabled = true;
    }

    /// <summary>
    /// Blank or missing request fields are shown as Not supplied.
    /// </summary>
    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "Not supplied" : value!;

    private void Allow_Click(object sender, RoutedEventArgs e)
    {
        if (_pending is null || UserBox.SelectedItem is not IxvoLorUser user) return;
        try
        {
            // The assigned name falls back to Username when DisplayName is blank.
            var device = MobileSyncService.ApprovePairingRequest(
                _pending.RequestId,
                user.Id,
                string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username : user.DisplayName);
            MessageBox.Show(
                device.DeviceName + " is now trusted for " + device.AssignedUserName + "." + "\n" + "\n" +
                "The phone must retrieve its one-time device credential to complete pairing.",
                "Device Approved", MessageBoxButton.OK, MessageBoxImage.Information);
            // Clearing _pending lets the next tick show whatever request the service lists next.
            _pending = null;
            AllowButton.IsEnabled = DenyButton.IsEnabled = false;
            PendingStatusText.Text = "Device approved. Waiting for the phone to finish credential pickup.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Mobile Pairing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Deny_Click(object sender, RoutedEventArgs e)
    {
        if (_pending is null) return;
        try
        {
            MobileSyncService.DenyPairingRequest(_pending.RequestId);
            _pending = null;
            AllowButton.IsEnabled = DenyButton.IsEnabled = false;
            PendingStatusText.Text = "Request denied. Select NEW CODE if you want to pair another device.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Mobile Pairing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyPayload_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied when the payload box is blank.
        if (!string.IsNullOrWhiteSpace(QrPayloadBox.Text))
            Clipboard.SetText(QrPayloadBox.Text);
    }

    private void NewCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Confirmation is asked only while a request is on screen. The old session is
            // cancelled before a new one begins, and the display is rebuilt as in
            // LoadOrStartSession, except that a failure here leaves the window open.
            if (_pending is not null && MessageBox.Show(
                    "Creating a new code will deny the current pending request. Continue?",
                    "New Pairing Code", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            MobileSyncService.CancelPairing();
            _session = MobileSyncService.BeginPairing();
            PairingCodeText.Text = _session.PairingCode;
            QrPayloadBox.Text = _session.QrPayload;
            QrCodeImage.Source = QrCodeImageService.CreateBitmap(_session.QrPayload);
            ConnectionText.Text = $"Desktop: {_session.LanAddress}:{_session.Port} • Desktop ID: {MobileSyncService.DesktopInstanceId}";
            _pending = null;
            PendingStatusText.Text = "Waiting for a phone to present the pairing token...";
            AllowButton.IsEnabled = DenyButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Mobile Pairing", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
