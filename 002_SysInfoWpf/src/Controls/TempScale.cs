/*
 * Sorts Celsius readings into four bands and gives each band a name, a color and a shared frozen
 * brush. Rebuild reads the colors from the theme once in the static constructor and again on every
 * ThemeManager.Changed, so the brushes follow theme switches. TryParse pulls a Celsius number from
 * text such as "72 °C". IsThresholdName flags sensor names containing limit-like words.
 */
using System.Globalization;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Controls;

public static class TempScale
{
    public const double CoolBelow = 50;
    public const double WarnFrom = 85;
    public const double HotFrom = 95;

    public static Color Cool { get; private set; } = Color.FromRgb(0x05, 0x96, 0x69);
    public static Color Normal { get; private set; } = Color.FromRgb(0x08, 0x91, 0xB2);
    public static Color Warm { get; private set; } = Color.FromRgb(0xD9, 0x77, 0x06);
    public static Color Hot { get; private set; } = Color.FromRgb(0xDC, 0x26, 0x26);

    private static Brush? BCool, BNormal, BWarm, BHot;

    public static bool IsThresholdName(string? name) {
        if (string.IsNullOrEmpty(name))
            return false;
        string[] bad = { "Distance", "Critical", "Limit", "Threshold", "TjMax", "Warning", "Resolution" };
        foreach (var b in bad)
            if (name.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    private static Brush Fz(Color c) { var s = new SolidColorBrush(c); s.Freeze(); return s; }

    static TempScale() {
        Rebuild();
        Services.ThemeManager.Changed += Rebuild;
    }

    private static void Rebuild() {
        // Each color is looked up by key with the current value as the fallback, so a key the
        // theme lacks keeps the previous color.
        Cool = Services.ThemeManager.ColorOf("TempCoolBrush", Cool);
        Normal = Services.ThemeManager.ColorOf("TempNormalBrush", Normal);
        Warm = Services.ThemeManager.ColorOf("TempWarnBrush", Warm);
        Hot = Services.ThemeManager.ColorOf("TempHotBrush", Hot);
        BCool = Fz(Cool);
        BNormal = Fz(Normal);
        BWarm = Fz(Warm);
        BHot = Fz(Hot);
    }

    /// <summary>
    /// Bands are tested from the hottest down, so 95 gives Hot, 85 gives Warn, 50 gives Norm and
    /// 49.9 gives Cool.
    /// </summary>
    public static string Level(double c) =>
        c >= HotFrom ? "Hot" : c >= WarnFrom ? "Warn" : c >= CoolBelow ? "Norm" : "Cool";

    public static Color ColorOf(double c) =>
        c >= HotFrom ? Hot : c >= WarnFrom ? Warm : c >= CoolBelow ? Normal : Cool;

    public static Brush BrushOf(double c) =>
        c >= HotFrom ? BHot! : c >= WarnFrom ? BWarm! : c >= CoolBelow ? BNormal! : BCool!;

    /// <summary>
    /// Anchored at the start: an optional minus, digits and an optional fraction after a dot or
    /// comma, then °C. Trailing text is allowed, so "-3,5 °C max" matches.
    /// </summary>
    private static readonly Regex Rx =
        new(@"^\s*(-?\d+(?:[.,]\d+)?)\s*°\s*C\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool TryParse(string? s, out double celsius) {
        celsius = 0;
        if (string.IsNullOrEmpty(s))
            return false;
        var m = Rx.Match(s);
        // The comma is replaced so that, under the invariant culture, "45,5" parses as 45.5.
        return m.Success && double.TryParse(
            m.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out celsius);
    }
}
