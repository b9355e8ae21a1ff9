using System.Text.RegularExpressions;

namespace IxvoLor.App.Services;

/// <summary>
/// Carries a construction line's area / room and allowance flag inside the stored Description
/// column, as a trailing "[CEM:Area=...;Allowance=0|1]" block. A line in the General area that is
/// not an allowance is stored as its plain description, so older and simple estimate lines read
/// back unchanged. DecodeDescription(EncodeDescription(d, a, x)) always gives back d,
/// NormalizeArea(a) and x.
/// </summary>
public static class ConstructionEstimateLineMetadataService
{
    private const string DefaultArea = "General";

    /// <summary>
    /// Only a block at the very end is metadata. The area is URI-escaped, so it never contains
    /// ';' or ']', and the block is separated from a non-empty description by one space.
    /// </summary>
    private static readonly Regex Trailer = new(
        @"^(?:(?<text>.*) )?\[CEM:Area=(?<area>[^;\]]*);Allowance=(?<allowance>[01])\]$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Trims the name; blank becomes "General", and any casing of "General" becomes "General".
    /// </summary>
    public static string NormalizeArea(string? value)
    {
        var area = (value ?? "").Trim();
        if (area.Length == 0 || area.Equals(DefaultArea, StringComparison.OrdinalIgnoreCase)) return DefaultArea;
        return area;
    }

    public static string EncodeDescription(string? description, string? areaName, bool isAllowance)
    {
        var text = description ?? "";
        var area = NormalizeArea(areaName);
        // A plain description that happens to end like a metadata block still gets a block of its
        // own, so decoding never mistakes the user's text for metadata.
        if (area == DefaultArea && !isAllowance && !Trailer.IsMatch(text)) return text;
        var block = $"[CEM:Area={Uri.EscapeDataString(area)};Allowance={(isAllowance ? 1 : 0)}]";
        return text.Length == 0 ? block : text + " " + block;
    }

    /// <summary>
    /// Splits a stored description into the visible text, the area and the allowance flag. Text
    /// without a trailing block is returned as is, in the General area and not an allowance.
    /// </summary>
    public static (string Description, string AreaName, bool IsAllowance) DecodeDescription(string? stored)
    {
        var text = stored ?? "";
        var match = Trailer.Match(text);
        if (!match.Success) return (text, DefaultArea, false);
        return (match.Groups["text"].Value,
            NormalizeArea(Uri.UnescapeDataString(match.Groups["area"].Value)),
            match.Groups["allowance"].Value == "1");
    }
}
