/*
 * Plain data carriers for a three-leg drive: home base to pickup, pickup to delivery, and delivery
 * back to base, each leg with its own miles and hours.
 */
namespace IxvoLor.App.Services;

public sealed class MobileThreeLegRouteRequest
{
    public string HomeBaseAddress { get; set; } = "";
    public string PickupAddress { get; set; } = "";
    public string DeliveryAddress { get; set; } = "";
}

public sealed class MobileRouteLegResult
{
    public double Miles { get; init; }
    public double DriveHours { get; init; }
}

public sealed class MobileThreeLegRouteResult
{
    /// <summary>
    /// Totals are set separately at initialization and are not computed from the legs here.
    /// </summary>
    public double TotalMiles { get; init; }
    public double TotalDriveHours { get; init; }
    /// <summary>
    /// Provider keeps this default label unless the creator sets another.
    /// </summary>
    public string Provider { get; init; } = "Google Maps";
    public MobileRouteLegResult BaseToPickup { get; init; } = new();
    public MobileRouteLegResult PickupToDelivery { get; init; } = new();
    public MobileRouteLegResult DeliveryToBase { get; init; } = new();
}
