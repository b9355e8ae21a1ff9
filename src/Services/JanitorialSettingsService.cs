/*
 * Stores three window-cleaning rates in the settings table under fixed keys and reads them back as
 * one record. Saving clamps each rate to zero or above, writes it as an invariant two-decimal
 * string and logs an audit entry, all in one transaction; reading parses each value invariantly
 * and falls back to zero.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public readonly record struct JanitorialWindowRates(double Small, double Medium, double Large);

public static class JanitorialSettingsService
{
    private const string SmallKey = "Janitorial.WindowRate.Small";
    private const string MediumKey = "Janitorial.WindowRate.Medium";
    private const string LargeKey = "Janitorial.WindowRate.Large";

    public static JanitorialWindowRates GetWindowRates() =>
        new(Read(SmallKey), Read(MediumKey), Read(LargeKey));

    public static void SaveWindowRates(double small, double medium, double large)
    {
        // The write-allowed check runs before any connection or transaction is opened.
        LicenseService.EnsureWriteAllowed("saving janitorial window-cleaning rates");
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        // Invariant culture keeps a period as the decimal separator, matching the invariant parse
        // in Read on any locale.
        SettingsService.Set(conn, tx, SmallKey, Math.Max(0, small).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        SettingsService.Set(conn, tx, MediumKey, Math.Max(0, medium).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        SettingsService.Set(conn, tx, LargeKey, Math.Max(0, large).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        AuditService.Log(conn, tx, "EDIT", "JanitorialSettings", "WindowRates",
            $"Small {small:C2}; Medium {medium:C2}; Large {large:C2}");
        tx.Commit();
    }

    /// <summary>
    /// A missing setting reads as "0"; text that does not parse and negative values both come back
    /// as 0.
    /// </summary>
    private static double Read(string key) =>
        double.TryParse(SettingsService.Get(key, "0"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? Math.Max(0, value)
            : 0;
}
