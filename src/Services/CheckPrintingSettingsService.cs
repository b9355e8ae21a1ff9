/*
 * Loads and saves the check-stock position and the print offsets through SettingsService under
 * three keys. Position is limited to Top, Middle or Bottom, and both offsets are kept between -72
 * and 72. They are stored as invariant-culture text so they read back the same under any locale.
 */
using System.Globalization;

namespace IxvoLor.App.Services;

public sealed record CheckPrintingSettings(string Position, double HorizontalOffset, double VerticalOffset)
{
    /// <summary>
    /// Falls back to Top for any other value, including a record built directly with an unexpected
    /// position.
    /// </summary>
    public string NormalizedPosition => Position is "Middle" or "Bottom" ? Position : "Top";
}

public static class CheckPrintingSettingsService
{
    public const string PositionKey = "CheckPrinting.Position";
    public const string HorizontalOffsetKey = "CheckPrinting.HorizontalOffset";
    public const string VerticalOffsetKey = "CheckPrinting.VerticalOffset";

    public static CheckPrintingSettings Load()
    {
        var position = SettingsService.Get(PositionKey, "Top");
        if (position is not ("Top" or "Middle" or "Bottom")) position = "Top";
        // A missing or unparseable value leaves the offset at 0, because TryParse sets its out
        // value to 0 when it fails.
        double.TryParse(SettingsService.Get(HorizontalOffsetKey, "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var horizontal);
        double.TryParse(SettingsService.Get(VerticalOffsetKey, "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var vertical);
        return new CheckPrintingSettings(position, Math.Clamp(horizontal, -72, 72), Math.Clamp(vertical, -72, 72));
    }

    /// <summary>
    /// Unlike Load, an invalid position throws instead of falling back. Out-of-range offsets are
    /// clamped, so 100 is saved as 72.
    /// </summary>
    public static void Save(string position, double horizontalOffset, double verticalOffset)
    {
        if (position is not ("Top" or "Middle" or "Bottom")) throw new InvalidOperationException("Choose Top, Middle, or Bottom check stock.");
        horizontalOffset = Math.Clamp(horizontalOffset, -72, 72);
        verticalOffset = Math.Clamp(verticalOffset, -72, 72);
        SettingsService.Set(PositionKey, position);
        // Stored with at most two decimals, so 1.256 is saved as 1.26 and 3 as 3.
        SettingsService.Set(HorizontalOffsetKey, horizontalOffset.ToString("0.##", CultureInfo.InvariantCulture));
        SettingsService.Set(VerticalOffsetKey, verticalOffset.ToString("0.##", CultureInfo.InvariantCulture));
    }
}
