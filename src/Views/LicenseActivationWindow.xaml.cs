/*
 * Shows the current license state, the edition price and any maintenance renewal status, and lets
 * an administrator activate a license by code or import a license file. RefreshStatus rebuilds
 * every status field from LicenseService. It runs once at construction and again after each
 * successful activation, import or maintenance refresh. The optional MainWindow is then told to
 * refresh its own license views. Purchase and renewal buttons hand off to
 * SquareCommerceLicenseService, and any exception from these actions is shown in a message box
 * instead of escaping the handler.
 */
using System;
using System.Linq;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class LicenseActivationWindow : Window
{
    /// <summary>
    /// Optional owning window; when it is null, the null-conditional calls below skip refreshing
    /// the main window and only this window updates.
    /// </summary>
    private readonly MainWindow? _main;

    public LicenseActivationWindow(MainWindow? main = null)
    {
        InitializeComponent();
        _main = main;
        // Must follow InitializeComponent, because RefreshStatus writes to the named controls it
        // creates.
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var status = LicenseService.GetStatus();
        // Pluralizes the day count: 1 gives "1 DAY LEFT", 3 gives "3 DAYS LEFT". Non-evaluation
        // states show the service's own status text.
        StatusText.Text = status.IsEvaluation
            ? $"EVALUATION — {status.DaysRemaining} DAY{(status.DaysRemaining == 1 ? "" : "S")} LEFT"
            : status.StatusText;
        // Green when the license is active, red for every other state, including an active
        // evaluation that is not IsActive.
        StatusText.Foreground = status.IsActive
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0b,0x7a,0x49))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xb0,0x1f,0x24));
        DetailText.Text = status.Details + $"\nLicense ID: {status.LicenseId}";
        // The license file is verified here and again for the maintenance panel below. Each read
        // has its own catch, so a failed verification here only changes the entitlement text.
        if (System.IO.File.Exists(LicenseService.LicenseFile))
        {
            try
            {
                var payload = LicenseService.VerifyAndRead(LicenseService.LicenseFile);
                EntitlementText.Text = "Enabled: " + LicenseService.EntitlementSummary(payload);
            }
            catch { EntitlementText.Text = "Enabled modules could not be verified."; }
        }
        else EntitlementText.Text = "Evaluation includes paid features for testing.";

        // The purchase panel is hidden only for the exact plan name "Owner / Permanent", compared
        // without regard to case.
        PurchasePanel.Visibility = string.Equals(status.Plan, "Owner / Permanent", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Collapsed : Visibility.Visible;
        // Price figures depend on the industry of the current business profile, so the intro text
        // and both button captions change with it.
        var price = IxvoLorEditionPricing.ForIndustry(BusinessProfileService.Current);
        PurchaseIntroText.Text =
            $"{price.Industry}: ${price.LaunchPurchaseUsd} one-time purchase. " +
            "First 12 months of maintenance included, then $" + price.AnnualMaintenanceUsd + "/year on the purchase anniversary. " +
            "30-day grace period after unpaid renewal; read-only thereafter for new policy licenses.";
        BuyIxvoLorButton.Content = $"BUY EDITION — ${price.LaunchPurchaseUsd}";

        // Collapsed by default. It becomes visible only when the file exists, verifies, and
        // UsesMaintenanceEnforcement reports true for its payload.
        MaintenancePanel.Visibility = Visibility.Collapsed;
        if (System.IO.File.Exists(LicenseService.LicenseFile))
        {
            try
            {
                var payload = LicenseService.VerifyAndRead(LicenseService.LicenseFile);
                if (LicenseService.UsesMaintenanceEnforcement(payload))
                {
                    var assessment = LicenseService.AssessMaintenance(payload, DateTime.Today);
                    MaintenancePanel.Visibility = Visibility.Visible;
                    MaintenanceText.Text = $"Original purchase: {payload.OriginalPurchaseOn:MM/dd/yyyy} • " +
                        $"Next renewal: {assessment.RenewalDueOn:MM/dd/yyyy} • ${price.AnnualMaintenanceUsd}/year • " +
                        $"Grace period ends: {assessment.GraceEndsOn:MM/dd/yyyy}. Current state: {assessment.State}.";
                    RenewMaintenanceButton.Content = $"RENEW MAINTENANCE — ${price.AnnualMaintenanceUsd}";
                    RenewMaintenanceButton.IsEnabled = SquareCommerceLicenseService.IsSecureRenewalConfigured(payload);
                    // The refresh button follows the renew button, so both stay disabled when
                    // secure renewal is not configured for this payload.
                    RefreshMaintenanceButton.IsEnabled = RenewMaintenanceButton.IsEnabled;
                    RenewMaintenanceButton.ToolTip = RenewMaintenanceButton.IsEnabled
                        ? "Opens Square; payment requires subsequent signed license activation."
                        : "Secure renewal is not configured. Contact IxvoLor support.";
                }
            }
            catch { MaintenancePanel.Visibility = Visibility.Collapsed; }
        }
    }

    private void ActivationCodeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Keeps only letters and digits, uppercases them and caps the result at 16 characters;
        // null text is treated as empty.
        var raw = new string((ActivationCodeBox.Text ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .Take(16)
            .ToArray());
        // A short all-digit code of up to 6 characters stays unchanged, e.g. "123456". Anything
        // else is split into groups of 4: "abcd1234efgh" becomes "ABCD-1234-EFGH", and "1234567"
        // needs (7+3)/4 = 2 groups, giving "1234-567". Empty input stays empty.
        var formatted = raw.All(char.IsDigit) && raw.Length <= 6
            ? raw
            : string.Join("-", Enumerable.Range(0, (raw.Length + 3) / 4)
                .Select(i => raw.Substring(i * 4, Math.Min(4, raw.Length - i * 4))));
        // Setting Text raises this handler again. The second pass produces the same string, so the
        // equality check ends the recursion. The caret is moved to the end because replacing the
        // text would otherwise reset it.
        if (!string.Equals(ActivationCodeBox.Text, formatted, StringComparison.Ordinal))
        {
            ActivationCodeBox.Text = formatted;
            ActivationCodeBox.CaretIndex = formatted.Length;
        }
    }

    private void ActivateCode_Click(object sender, RoutedEventArgs e)
    {
        // Activation is refused for non-administrators before any credential is sent to
        // LicenseService.
        if (!PermissionService.IsAdministrator)
        {
            MessageBox.Show("Administrator access is required to activate or replace the IxvoLor license.",
                "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Receives the display-formatted text, dashes included.
            var payload = LicenseService.ActivateWithCredential(ActivationCodeBox.Text);
            var owner = LicenseService.IsOwnerLicense(payload);
            // Only non-owner activations are audited here, whereas the import path below logs both
            // kinds.
            if (!owner)
                AuditService.Log(
                    "LICENSE",
                    "Activation",
                    payload.LicenseId,
                    $"License activated for {payload.CustomerName}; entitlements {LicenseService.EntitlementSummary(payload)}; provider {payload.PurchaseProvider}.");
            // The local status is rebuilt first, then the main window refreshes company, company
            // selector and license views in that order.
            RefreshStatus();
            _main?.RefreshCompany();
            _main?.RefreshCompanySelector();
            _main?.RefreshLicense();
            MessageBox.Show(owner
                    ? $"IXVOLOR OWNER LICENSE ACTIVATED\n\n{payload.CustomerName}\n" +
                      $"Owner key: {LicenseService.FormatOwnerKey(payload.OwnerKey)}\n" +
                      "Status: Permanent\nCompanies: Unlimited\nModules: All"
                    : $"IxvoLor is activated for {payload.CustomerName}.\n\nEnabled: {LicenseService.EntitlementSummary(payload)}\nCompany slots: {payload.CompanySlots}\nSeats: {LicenseService.SeatLimitSummary(payload)}",
                "IxvoLor Activated", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure from activation, auditing or refreshing is reported with its message as
            // a warning; the status shown is not rebuilt.
            MessageBox.Show(ex.Message, "IxvoLor Activation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ImportLicense_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.IsAdministrator)
        {
            MessageBox.Show(
                "Administrator access is required to import or replace the IxvoLor license.",
                "IxvoLor License",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import IxvoLor License",
            Filter = "IxvoLor license|*.pblicense|All files|*.*"
        };

        // A cancelled or closed dialog returns without touching the license.
        if (dialog.ShowDialog() != true) return;

        try
        {
            var payload = LicenseService.ImportLicense(dialog.FileName);
            var owner = LicenseService.IsOwnerLicense(payload);
            AuditService.Log("LICENSE", "Activation", payload.LicenseId,
                owner ? "Permanent Owner license imported for " + payload.CustomerName
                      : "Signed license imported for " + payload.CustomerName + "; entitlements " + LicenseService.EntitlementSummary(payload));
            RefreshStatus();
            // Unlike code activation, an import only refreshes the main window's license view.
            _main?.RefreshLicense();

            MessageBox.Show(
                owner
                ? "IXVOLOR OWNER LICENSE ACTIVATED\n\n" + payload.CustomerName + "\nStatus: Permanent\nCompanies: Unlimited\nModules: All"
                : "IxvoLor is activated for " + payload.CustomerName + ".\n\nEnabled: " + LicenseService.EntitlementSummary(payload),
                "IxvoLor License",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "IxvoLor License",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each buy button passes a fixed product code to the shared checkout helper.
    /// </summary>
    private void BuyIxvoLor_Click(object sender, RoutedEventArgs e) => OpenPurchase("IXVOLOR_CORE");
    /// <summary>
    /// Async void event handler, so the try/catch is what keeps checkout errors from escaping to
    /// the dispatcher.
    /// </summary>
    private async void RenewMaintenance_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SquareCommerceLicenseService.OpenVerifiedRenewalCheckoutAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Renewal", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private async void RefreshMaintenance_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SquareCommerceLicenseService.RefreshVerifiedMaintenanceAsync();
            // Status and the main window are refreshed only after the signed renewal has been
            // installed without an exception.
            RefreshStatus();
            _main?.RefreshLicense();
            MessageBox.Show("Verified signed maintenance renewal installed.", "IxvoLor Renewal",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Renewal", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void BuyPayroll_Click(object sender, RoutedEventArgs e) => OpenPurchase("PAYROLL_ADDON");
    private void BuyCloudSync_Click(object sender, RoutedEventArgs e) => OpenPurchase("CLOUD_SYNC");

    /// <summary>
    /// Static helper shared by the three buy buttons; checkout failures are shown as information,
    /// not as errors.
    /// </summary>
    private static void OpenPurchase(string productCode)
    {
        try
        {
            SquareCommerceLicenseService.OpenCheckout(productCode);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxvoLor Purchase", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Closes only this window; no state is saved here.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
