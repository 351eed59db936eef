using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Splits the unit off a row value for the unit column of the info grid ("5 ngày" → "ngày",
/// "120 chu kỳ" → "chu kỳ", "3.5 GHz" → "GHz"): a value that is one number followed by a short
/// word unit. Anything else (text, several numbers, a unit glued to the number) has no unit column.
/// </summary>
public static class ValueUnit
{
    private static readonly Regex NumberUnit = new(
        @"^[+-]?\d+(?:[.,]\d+)?\s+(?<u>\p{L}[\p{L}/%°]*(?:\s\p{L}+)?)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The unit of <paramref name="display"/> (the value as shown; <paramref name="value"/> when empty), or null.</summary>
    public static string? ColumnUnit(string? value, string? display)
    {
        var s = (string.IsNullOrWhiteSpace(display) ? value : display)?.Trim();
        if (string.IsNullOrEmpty(s) || s.Length > 40) return null;
        var m = NumberUnit.Match(s);
        if (!m.Success) return null;
        var u = m.Groups["u"].Value;
        return u.Length <= 12 ? u : null;
    }
}
