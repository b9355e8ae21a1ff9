/*
 * Computes driving distance and time for a round trip from a home base to a pickup, then a
 * delivery, then back to the home base, using one POST to the Google Routes API and splitting the
 * returned route into three legs. CalculateAsync checks and normalizes the three addresses and
 * reads the API key. It sends the request through one shared HttpClient, then passes the body to
 * ParseComputeRoutesResponse, which uses ParseLeg and ParseDurationSeconds to turn meters into
 * miles and seconds into hours. Each mapped failure becomes a MobileRequestException with an error
 * code, an HTTP status and a message for the user.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxvoLor.App.Services;

/// <summary>
/// Secure server-side Google Routes service.  Calls the Routes API endpoint
/// (routes.googleapis.com/directions/v2:computeRoutes) from the Desktop machine, so the key never
/// leaves it — the mobile browser only receives the already-filtered route result.
/// </summary>
public static class GoogleMapsRouteService
{
    /// <summary>Unit-test hook — if it returns a value, ReadApiKey() uses it instead of reading environment variables.</summary>
    internal static Func<string?>? TestApiKeyOverride { get; set; }

    private const string RoutesEndpoint = "https://routes.googleapis.com/directions/v2:computeRoutes";
    /// <summary>
    /// Miles = meters / 1609.344, so a leg of 16093.44 meters becomes 10 miles.
    /// </summary>
    private const double MetersPerMile   = 1609.344;
    /// <summary>
    /// Hours = seconds / 3600, so "5400s" becomes 1.5 drive hours.
    /// </summary>
    private const double SecondsPerHour  = 3600.0;

    // Reused across calls — HttpClient is designed to be long-lived, not per-request.
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Compute the three drive legs (base → pickup, pickup → delivery, delivery → base) through the
    /// Google Routes API. Throws MobileRequestException with an actionable message.
    /// </summary>
    public static async Task<MobileThreeLegRouteResult> CalculateAsync(
        MobileThreeLegRouteRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request becomes an empty one, so the missing address is reported as a Home Base
        // validation_error instead of a NullReferenceException.
        if (request is null) request = new MobileThreeLegRouteRequest();

        // Addresses are checked in this order, so only the first bad one is reported; they are
        // also checked before the key, so bad input gives a 400 even when routing is not
        // configured.
        var homeBase    = NormalizeAddress(request.HomeBaseAddress, "Home Base");
        var pickup      = NormalizeAddress(request.PickupAddress, "Pickup");
        var delivery    = NormalizeAddress(request.DeliveryAddress, "Delivery");

        var apiKey = ReadApiKey();
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new MobileRequestException(
                "google_maps_not_configured", 503,
                "Google Maps routing is not configured on this IxvoLor Desktop. Run SET_GOOGLE_MAPS_API_KEY.bat, then restart IxvoLor.");

        // One round-trip route from the home base through pickup and delivery; each leg is read from the result.
        var payload = new
        {
            origin                 = new { address = homeBase },
            destination            = new { address = homeBase },
            intermediates          = new[] { new { address = pickup }, new { address = delivery } },
            travelMode             = "DRIVE",
            routingPreference      = "TRAFFIC_UNAWARE",
            languageCode           = "en-US",
            units                  = "IMPERIAL"
        };

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, RoutesEndpoint);
        // The key is trimmed here only; the blank check above already rejected a key made only of
        // whitespace.
        httpRequest.Headers.TryAddWithoutValidation("X-Goog-Api-Key", apiKey.Trim());
        // The field mask asks Google for distances and durations only, which are the only fields
        // the parser reads.
        httpRequest.Headers.TryAddWithoutValidation("X-Goog-FieldMask",
            "routes.distanceMeters,routes.duration,routes.legs.distanceMeters,routes.legs.duration");
        httpRequest.Content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        HttpResponseMessage response;
        string responseText;
        try
        {
            response = await Http.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
            // The body is read inside the same try, so a timeout or network failure while reading
            // is mapped the same way as one while sending.
            responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, so this is the 20-second
            // HttpClient timeout; a cancellation by the caller propagates unchanged.
            throw new MobileRequestException(
                "google_maps_timeout", 503,
                "Google Maps routing timed out. Check the Desktop internet connection and try again.");
        }
        catch (HttpRequestException)
        {
            throw new MobileRequestException(
                "google_maps_unreachable", 503,
                "IxvoLor Desktop could not reach Google Maps. Check the Desktop internet connection and try again.");
        }

        // The body has already been read, so SafeGoogleError can pull Google's status out of the
        // error response.
        if (!response.IsSuccessStatusCode)
        {
            // Surface only a safe summary of Google's own error — never the raw body, which could echo request data or config.
            var safeDetail = SafeGoogleError(responseText);
            // For example, a status of "INVALID_ARGUMENT" gives the suffix " (INVALID_ARGUMENT)",
            // and an empty status adds nothing.
            var suffix = string.IsNullOrWhiteSpace(safeDetail) ? "" : $" ({safeDetail})";
            throw new MobileRequestException(
                "google_maps_error", 503,
                $"Google Maps could not calculate this route. Verify the Routes API key, billing, and address information{suffix}.");
        }

        try
        {
            return ParseComputeRoutesResponse(responseText);
        }
        catch (MobileRequestException)
        {
            // Parser errors that already carry a code, such as route_not_found (400) or
            // route_incomplete (503), keep that code and status.
            throw;
        }
        catch
        {
            // Any other parse failure, such as malformed JSON, a bad duration string or a wrong
            // JSON value type, becomes invalid_response.
            throw new MobileRequestException(
                "google_maps_invalid_response", 503,
                "Google Maps returned an unexpected route response. Try again or verify the addresses.");
        }
    }

    /// <summary>Parse a Routes API computeRoutes response into three normalized legs.</summary>
    internal static MobileThreeLegRouteResult ParseComputeRoutesResponse(string json)
    {
        // A missing, non-array or empty "routes" array counts as no drivable route and returns
        // 400, not 503.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("routes", out var routes) ||
            routes.ValueKind != JsonValueKind.Array ||
            routes.GetArrayLength() == 0)
        {
            throw new MobileRequestException(
                "route_not_found", 400,
                "Google Maps could not find a drivable route for these addresses.");
        }

        // Only the first route is used. Its legs follow origin, intermediates, then destination,
        // so indexes 0, 1 and 2 are base to pickup, pickup to delivery and delivery to base; any
        // legs after the third are ignored.
        var route = routes[0];
        if (!route.TryGetProperty("legs", out var legs) ||
            legs.ValueKind != JsonValueKind.Array ||
            legs.GetArrayLength() < 3)
        {
            throw new MobileRequestException(
                "route_incomplete", 503,
                "Google Maps did not return all three route legs.");
        }

        var baseToPickup   = ParseLeg(legs[0]);
        var pickupToDelivery = ParseLeg(legs[1]);
        var deliveryToBase = ParseLeg(legs[2]);

        // Totals are sums of the converted legs; legs of 10, 25 and 12 miles give a TotalMiles of
        // 47.
        return new MobileThreeLegRouteResult
        {
            BaseToPickup     = baseToPickup,
            PickupToDelivery = pickupToDelivery,
            DeliveryToBase   = deliveryToBase,
            TotalMiles       = baseToPickup.Miles + pickupToDelivery.Miles + deliveryToBase.Miles,
            TotalDriveHours  = baseToPickup.DriveHours + pickupToDelivery.DriveHours + deliveryToBase.DriveHours,
            Provider         = "Google Maps"
        };
    }

    private static MobileRouteLegResult ParseLeg(JsonElement leg)
    {
        // A negative distance is rejected here; a distance that is not a JSON number makes
        // TryGetDouble throw, which CalculateAsync maps to invalid_response.
        if (!leg.TryGetProperty("distanceMeters", out var distanceElement) ||
            !distanceElement.TryGetDouble(out var meters) ||
            meters < 0)
        {
            throw new MobileRequestException(
                "route_incomplete", 503,
                "Google Maps did not return a valid distance for every route leg.");
        }

        // Only the presence of the duration is checked here; its format is checked by
        // ParseDurationSeconds.
        if (!leg.TryGetProperty("duration", out var durationElement))
        {
            throw new MobileRequestException(
                "route_incomplete", 503,
                "Google Maps did not return a valid drive time for every route leg.");
        }

        // Google documents duration as e.g. "1234s".
        var seconds = ParseDurationSeconds(durationElement.GetString() ?? "");
        return new MobileRouteLegResult
        {
            Miles      = meters / MetersPerMile,
            DriveHours = seconds / SecondsPerHour
        };
    }

    /// <summary>Parse Google's "NNNNs" duration format. Exposed internal for unit tests (no network needed).</summary>
    internal static double ParseDurationSeconds(string duration)
    {
        // "1234s" gives 1234 and "3.5s" gives 3.5, while "90" (no s) and "-5s" throw
        // FormatException; null is read as empty text and also throws.
        var trimmed = (duration ?? "").Trim();
        if (!trimmed.EndsWith('s')) throw new FormatException("Google duration must end in seconds.");
        // Invariant culture keeps "." as the decimal separator whatever the Desktop locale is.
        if (!double.TryParse(trimmed[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
            throw new FormatException("Google duration is invalid.");
        return seconds;
    }

    /// <summary>
    /// Trims the address, requires it, and limits it to 300 characters before the suffix, so the
    /// result can be up to 305 characters long.
    /// </summary>
    private static string NormalizeAddress(string? value, string label)
    {
        var trimmed = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new MobileRequestException("validation_error", 400, $"{label} address is required.");
        // The "United States" and "USA" checks match text anywhere in the address, ignoring case;
        // "123 Main St" becomes "123 Main St, USA".
        if (trimmed.Length > 300)
            throw new MobileRequestException("validation_error", 400, $"{label} address is too long.");
        // Bare addresses get ", USA" so Google resolves them as US locations.
        if (!trimmed.Contains("United States", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.Contains("USA", StringComparison.OrdinalIgnoreCase))
            trimmed += ", USA";
        return trimmed;
    }

    /// <summary>
    /// Returns the first non-null value in this order: the test hook, then the IXVOLOR variable at
    /// process and then user scope, then the generic variable. A variable that is set but blank
    /// stops the search, and CalculateAsync then reports routing as not configured.
    /// </summary>
    private static string? ReadApiKey()
    {
        // Unit-test hook: lets the key-missing path be exercised without needing a real machine key or network.
        return TestApiKeyOverride?.Invoke()
               ?? System.Environment.GetEnvironmentVariable("IXVOLOR_GOOGLE_MAPS_API_KEY", System.EnvironmentVariableTarget.Process)
               ?? System.Environment.GetEnvironmentVariable("IXVOLOR_GOOGLE_MAPS_API_KEY", System.EnvironmentVariableTarget.User)
               ?? System.Environment.GetEnvironmentVariable("GOOGLE_MAPS_API_KEY", System.EnvironmentVariableTarget.Process)
               ?? System.Environment.GetEnvironmentVariable("GOOGLE_MAPS_API_KEY", System.EnvironmentVariableTarget.User);
    }

    /// <summary>
    /// Returns only error.status, cut to 60 characters; a missing error object or invalid JSON
    /// gives "", and a non-string status throws inside the try, which also gives "".
    /// </summary>
    private static string SafeGoogleError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
                return "";
            var status = error.TryGetProperty("status", out var statusEl) ? statusEl.GetString() ?? "" : "";
            return status.Length <= 60 ? status : status[..60];
        }
        catch
        {
            return "";
        }
    }
}
