using System.Text;

namespace IxvoLor.App.Services;

/// <summary>
/// Applies the US phone convention while preserving the digits typed by the user.
/// </summary>
public static class PhoneFormatService
{
    /// <summary>
    /// Formats a valid US number as (000) 000-0000. Partial, foreign, and invalid entries are returned trimmed.
    /// </summary>
    public static string FormatUs(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        var raw = input!;
        var digits = new StringBuilder();
        foreach (var character in raw)
            if (char.IsDigit(character)) digits.Append(character);

        var normalized = digits.ToString();
        // An 11-digit number with leading 1 drops the country code, e.g. "+1 555 123 4567" becomes
        // "(555) 123-4567".
        if (normalized.Length == 11 && normalized[0] == '1') normalized = normalized[1..];
        // Any count other than ten digits returns the input trimmed, with its punctuation kept.
        if (normalized.Length != 10) return raw.Trim();

        return $"({normalized[..3]}) {normalized[3..6]}-{normalized[6..]}";
    }
}
