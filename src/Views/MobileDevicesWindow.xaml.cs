/*
 * Lists paired mobile devices in a grid and lets the user revoke one. Rows are rebuilt from
 * MobileSyncService.Devices on load, on refresh and after each successful revoke, so the grid
 * always shows the service's current state instead of being edited in place. Revoke checks the
 * selection and the row's status, then asks for confirmation before calling the service.
 */
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class MobileDevicesWindow : Window
{
    public MobileDevicesWindow(bool focusRevoke = false)
    {
        InitializeComponent();
        // focusRevoke only moves keyboard focus to the revoke button once rows are loaded; it
        // selects no row.
        Loaded += (_, _) =>
        {
            LoadRows();
            if (focusRevoke) RevokeButton.Focus();
        };
    }

    private void LoadRows()
    {
        // Active devices come first because false sorts before true, and within each group the
        // most recently paired device comes first. A device with no LastSeenAtUtc shows Never.
        DevicesGrid.ItemsSource = MobileSyncService.Devices
            .OrderBy(x => x.IsRevoked)
            .ThenByDescending(x => x.PairedAtUtc)
            .Select(x => new Row
            {
                DeviceId = x.DeviceId,
                DeviceName = x.DeviceName,
                AssignedUserName = x.AssignedUserName,
                PairedAtLocal = x.PairedAtUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm tt"),
                LastSeenLocal = x.LastSeenAtUtc?.ToLocalTime().ToString("MM/dd/yyyy h:mm tt") ?? "Never",
                Status = x.IsRevoked ? "Revoked" : "Active",
                Revoked = x.IsRevoked
            })
            .ToList();
    }

    private void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (DevicesGrid.SelectedItem is not Row row)
        {
            MessageBox.Show("Select a device first.", "IxvoLor Mobile");
            return;
        }

        // Row.Revoked is a snapshot from the last load, so a device revoked elsewhere since then
        // still reaches the service call below.
        if (row.Revoked)
        {
            MessageBox.Show("That device is already revoked.", "IxvoLor Mobile");
            return;
        }

        if (MessageBox.Show(
                $"Revoke {row.DeviceName}?" + "\n" + "\n" +
                "The device credential will stop working immediately. The device record will remain for security history.",
                "Revoke Mobile Device",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // If the service throws, the grid is not reloaded and only its message is shown.
        try
        {
            MobileSyncService.RevokeDevice(row.DeviceId);
            LoadRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Mobile", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadRows();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Row is a display projection built by LoadRows. Revoked keeps the status as a bool, so
    /// Revoke_Click need not compare the Status text.
    /// </summary>
    private sealed class Row
    {
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string AssignedUserName { get; init; } = "";
        public string PairedAtLocal { get; init; } = "";
        public string LastSeenLocal { get; init; } = "";
        public string Status { get; init; } = "";
        public bool Revoked { get; init; }
    }
}
