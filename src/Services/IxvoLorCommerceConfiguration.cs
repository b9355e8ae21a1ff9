/*
 * Holds the checkout links and licensing-service address that SquareCommerceLicenseService reads
 * from two JSON files and merges field by field; every property defaults to an empty string, which
 * the consumers treat as not configured.
 */
using System.Text.Json;

namespace IxvoLor.App.Services;

public sealed class IxvoLorCommerceConfiguration
{
    public string SquareIxvoLorCheckoutUrl { get; set; } = "";
    public string SquareGeneralBusinessCheckoutUrl { get; set; } = "";
    public string SquarePilotEscortCheckoutUrl { get; set; } = "";
    public string SquareConstructionCheckoutUrl { get; set; } = "";
    public string SquareTruckingCheckoutUrl { get; set; } = "";
    public string SquareRestaurantCheckoutUrl { get; set; } = "";
    public string SquareJanitorialCheckoutUrl { get; set; } = "";
    public string SquareMaintenance29CheckoutUrl { get; set; } = "";
    public string SquareMaintenance39CheckoutUrl { get; set; } = "";
    public string SquareMaintenance49CheckoutUrl { get; set; } = "";
    public string SquarePayrollCheckoutUrl { get; set; } = "";
    public string SquareCloudSyncCheckoutUrl { get; set; } = "";
    /// <summary>
    /// Trailing slashes are trimmed before endpoint paths are appended; activation needs an
    /// absolute HTTPS value, and renewal also needs the fixed licensing host.
    /// </summary>
    public string IxvoLorLicenseApiBaseUrl { get; set; } = "";
}
