namespace IxvoLor.App.Services;

/// <summary>Monetary arithmetic is performed in integer "minor units" (cents).
/// UI code may display doubles/decimals, but anything that is summed, compared,
/// balanced or persisted must go through these conversions so that 0.1+0.2
/// style binary drift can never change an accounting result.</summary>
public static class MoneyMath
{
    public const int MinorScale = 100;

    /// <summary>
    /// Scales to cents and rounds half away from zero, so 2.345 becomes 235 and -2.345 becomes
    /// -235; a value whose cents exceed the long range throws on the cast.
    /// </summary>
    public static long ToMinor(decimal amount) =>
        (long)decimal.Round(amount * MinorScale, 0, MidpointRounding.AwayFromZero);

    public static long ToMinor(double amount)
    {
        // NaN and infinity are rejected here because the decimal conversion cannot represent them.
        if (double.IsNaN(amount) || double.IsInfinity(amount))
            throw new InvalidOperationException("Money amount must be a finite number.");
        return ToMinor(Convert.ToDecimal(amount));
    }

    public static decimal FromMinor(long minor) => (decimal)minor / MinorScale;

    /// <summary>Rounds a decimal currency value to its cent representation.</summary>
    public static decimal Round(decimal amount) => FromMinor(ToMinor(amount));

    /// <summary>
    /// Round-trips through decimal cents, so 0.1+0.2 comes back as exactly 0.3.
    /// </summary>
    public static double Round(double amount) => Convert.ToDouble(FromMinor(ToMinor(amount)));

    public static bool IsZero(decimal amount) => ToMinor(amount) == 0;
    public static bool IsZero(double amount) => ToMinor(amount) == 0;
}
