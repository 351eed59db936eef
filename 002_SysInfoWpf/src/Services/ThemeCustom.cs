using System;
using System.Globalization;

namespace SysInfoWpf.Services;

/// <summary>
/// Chủ đề tùy chỉnh: 4 màu cốt lõi (nền / thẻ / chữ / nhấn) + màu nền sáng‑tối, từ đó suy ra toàn bộ bảng màu.
/// Phần suy ra (Mix, Core) viết thuần để test được không cần WPF.
/// </summary>
public static class ThemeCustom
{
    /// <summary>Đưa về dạng #RRGGBB (chấp nhận 3 chữ số). Trả về false nếu không hợp lệ.</summary>
    public static bool TryHex(string? s, out string? hex)
    {
        // Accepts surrounding spaces and a leading '#', and expands three digits, so "  #a1c "
        // becomes "#AA11CC"; on false, hex stays null.
        hex = null;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().TrimStart('#');
        if (s.Length == 3) s = $"{s[0]}{s[0]}{s[1]}{s[1]}{s[2]}{s[2]}";
        if (s.Length != 6) return false;
        // Only checks that all six characters are hex digits; six digits always fit in an int.
        if (!int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) return false;
        hex = $"#{s.ToUpperInvariant()}";
        return true;
    }

    private static (int R, int G, int B) Rgb(string hex)
    {
        // Unreadable input becomes mid grey instead of throwing, so Mix and Luma accept any
        // string.
        if (!TryHex(hex, out var h)) h = "#808080";
        int v = int.Parse(h![1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ((v >> 16) & 255, (v >> 8) & 255, v & 255);
    }

    /// <summary>Trộn a→b. t=0 ra a, t=1 ra b.</summary>
    public static string Mix(string a, string b, double t)
    {
        var ca = Rgb(a);
        var cb = Rgb(b);
        // t is clamped to 0..1, so each channel stays between the two inputs (0..255) and always
        // prints as two hex digits. Example: Mix("#000000", "#FFFFFF", 0.5) gives 127.5, which
        // rounds to 128, so the result is "#808080".
        int L(int x, int y) => (int)Math.Round(x + (y - x) * Math.Clamp(t, 0, 1));
        return $"#{L(ca.R, cb.R):X2}{L(ca.G, cb.G):X2}{L(ca.B, cb.B):X2}";
    }

    /// <summary>Độ sáng 0‑1 (dùng để biết nền là sáng hay tối).</summary>
    public static double Luma(string hex)
    {
        var c = Rgb(hex);
        // The weights add up to 1, so white gives 1.0 and black 0.0; pure green "#00FF00" gives
        // 0.7152.
        return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
    }

    /// <summary>Tính bảng màu chủ đề tùy chỉnh thành 13 màu.</summary>
    public static string[] Core(CustomColors c)
    {
        c ??= new CustomColors();
        // Defaults follow c.Dark, so a bad field falls back to the default for the same light or
        // dark base.
        var d = CustomColors.Defaults(c.Dark);
        string bg = TryHex(c.Background, out var b1) ? b1! : d.Background;
        string surf = TryHex(c.Surface, out var s1) ? s1! : d.Surface;
        string text = TryHex(c.Text, out var t1) ? t1! : d.Text;
        string acc = TryHex(c.Accent, out var a1) ? a1! : d.Accent;

        bool dark = c.Dark;
        // A dark base lifts the accent 30% toward white; a light base darkens it 25% toward black.
        // For "#2563EB" on dark this gives "#6692F1".
        string accLight = dark ? Mix(acc, "#FFFFFF", 0.30) : Mix(acc, "#000000", 0.25);
        // The position of each entry fixes its role; keep the order in step with the names on the
        // right.
        return new[]
        {
            bg,                                       // PageBg
            surf,                                     // CardBg
            Mix(surf, text, 0.04),                    // CardAltBg
            Mix(bg, text, dark ? 0.015 : 0.03),       // HeaderBg
            Mix(surf, text, dark ? 0.16 : 0.13),      // InputBg
            text,                                     // TextMain
            Mix(text, bg, 0.38),                      // TextSubtle
            Mix(text, bg, 0.60),                      // TextMuted
            acc,                                      // Accent
            accLight,                                 // AccentLight
            Mix(surf, acc, dark ? 0.24 : 0.12),       // SelectedBg
            Mix(surf, text, 0.06),                    // Line
            Mix(surf, acc, dark ? 0.30 : 0.18),       // LineStrong
        };
    }

    /// <summary>Bảng màu chuẩn cho trình chọn.</summary>
    public static readonly string[] AccentPresets =
    {
        "#2563EB", "#0EA5E9", "#14B8A6", "#22C55E", "#84CC16",
        "#F59E0B", "#F97316", "#EF4444", "#EC4899", "#A855F7",
        "#6366F1", "#64748B",
    };
    public static readonly string[] LightBg = { "#F3F5F9", "#FFFFFF", "#F5F5F4", "#FDF6E3", "#EEF2FF", "#ECFDF5", "#FFF1F2" };
    public static readonly string[] DarkBg = { "#0F172A", "#111111", "#1E1E1E", "#0B1020", "#1A1625", "#0D1117", "#1C1917" };
    public static readonly string[] LightSurface = { "#FFFFFF", "#FAFAF9", "#F8FAFC", "#FFFBEB", "#F5F3FF", "#F0FDF4" };
    public static readonly string[] DarkSurface = { "#1E293B", "#1F1F1F", "#252526", "#161B22", "#2A2438", "#292524" };
    public static readonly string[] LightText = { "#0F172A", "#111827", "#1F2937", "#3F3F46", "#422006" };
    public static readonly string[] DarkText = { "#E2E8F0", "#F5F5F5", "#E6EDF3", "#ECEFF4", "#FDE68A" };

    /// <summary>Chuỗi lưu gọn để chia sẻ: "dark|#2563EB|#0F172A|#1E293B|#E2E8F0".</summary>
    public static string Serialize(CustomColors c) =>
        string.Join('|', c.Dark ? "dark" : "light", c.Accent, c.Background, c.Surface, c.Text);

    /// <summary>Đọc lại chuỗi trên. Sai format thì trả về màu mặc định.</summary>
    public static CustomColors Parse(string? s)
    {
        // Null becomes "", which splits into a single field and so yields defaults.
        var f = (s ?? "").Trim().Split('|');
        if (f.Length != 5) return new CustomColors();
        // Only the exact lowercase "dark" selects the dark base; anything else, including "Dark",
        // reads as light.
        bool dark = f[0] == "dark";
        var d = CustomColors.Defaults(dark);
        // Fields are read in Serialize's order (accent first), not the property order.
        return new CustomColors
        {
            Dark = dark,
            Accent = TryHex(f[1], out var a) ? a! : d.Accent,
            Background = TryHex(f[2], out var b) ? b! : d.Background,
            Surface = TryHex(f[3], out var sf) ? sf! : d.Surface,
            Text = TryHex(f[4], out var t) ? t! : d.Text,
        };
    }
}
