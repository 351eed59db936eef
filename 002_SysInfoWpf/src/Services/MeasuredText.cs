/*
 * Formats measurements and status values into display strings. Numbers use LanguageManager.Culture
 * by default, and the invariant culture when a null culture is passed. Invalid readings (null,
 * NaN, non-positive) map to a dash or a fallback phrase. Estimated values are spotted by a leading
 * tilde or approximation sign, or by marker words in Vietnamese or English.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public static class MeasuredText
{
    public const string Dash = "—";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Matches digits, a dot, then digits, with no digit, dot or comma directly on either side.
    /// "3.5" matches, while "1.234.567", "1,5" and "v1.2.3" do not, so version strings and grouped
    /// numbers are left alone.
    /// </summary>
    static readonly Regex RxInvDecimal = new Regex(@"(?<![\d.,])(\d+)\.(\d+)(?![\d.,])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    #region Quy tắc số trên giao diện

    public static string UiNum(double v, string format) => UiNum(v, format, LanguageManager.Culture);

    public static string UiNum(double v, string format, CultureInfo? culture) =>
        v.ToString(format, culture ?? Inv);

    public static string UiDecimals(string s) => UiDecimals(s, LanguageManager.Culture);

    public static string UiDecimals(string s, CultureInfo? culture)
    {
        // A null input gives "" and an empty input is returned as it is.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        var dec = (culture ?? Inv).NumberFormat.NumberDecimalSeparator;
        // When the culture already uses a dot, no rewrite is needed.
        if (dec == ".") return s;
        // Only the separator is swapped: "3.5 GHz" under a comma culture becomes "3,5 GHz".
        return RxInvDecimal.Replace(s, m => m.Groups[1].Value + dec + m.Groups[2].Value);
    }

    #endregion

    #region Nhãn đo đạc

    public static string HudPercent(double v)
    {
        // NaN, infinity and negative values show the dash; anything above 100 is clamped, so 101.7
        // gives "100%".
        if (double.IsNaN(v) || double.IsInfinity(v) || v < 0) return Dash;
        return Math.Round(Math.Min(100, v)).ToString("0", Inv) + "%";
    }

    public static string SmartHealthLabel(double? pct, bool en)
    {
        if (pct is null) return en ? "SMART Status" : "Chỉ số S.M.A.R.T. ghi nhận";
        return en
            ? $"SMART Status ({pct.Value:0}%)"
            : $"Chỉ số S.M.A.R.T. ghi nhận ({pct.Value:0}%)";
    }

    /// <summary>
    /// Narrower than IsEstimateMarker: it does not accept a leading '≈' and checks fewer words;
    /// NitsVerdictLabel relies on this one.
    /// </summary>
    public static bool IsEstimate(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return false;
        var t = val.TrimStart();
        return t.StartsWith("~", StringComparison.Ordinal)
            || val.IndexOf("Phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("ước tính", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("Estimate", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("Guess", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsEstimateMarker(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return false;
        var t = val.TrimStart();

        // Safe to index because whitespace-only input returned above, so t has at least one
        // character.
        if (t[0] == '≈' || t[0] == '~')
            return true;

        return val.IndexOf("phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("giả định", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("ước tính", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("ước lượng", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("estimate", StringComparison.OrdinalIgnoreCase) >= 0
            || val.IndexOf("assumed", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static string NitsVerdictLabel(string? val, double? nits)
    {
        if (nits is null) return "Độ sáng tối đa";
        // The 400-nit threshold is inclusive: exactly 400 gets the high-brightness wording.
        var core = nits >= 400
            ? $"Độ sáng cao ({nits.Value:0} nits)"
            : $"Độ sáng tiêu chuẩn ({nits.Value:0} nits)";
        return IsEstimate(val) ? "Phỏng đoán: " + core : core;
    }

    public static string IgpuClockText(double? boostMhz) => IgpuClockText(boostMhz, LanguageManager.Culture);

    public static string IgpuClockText(double? boostMhz, CultureInfo? culture)
    {
        // Null, zero, negative and NaN all fail `b > 0` and give the fallback text.
        if (boostMhz is not { } b || !(b > 0)) return "Không đọc được";
        return "Tối đa " + b.ToString("N0", culture ?? Inv) + " MHz";
    }

    public static bool BclkMeasured(int? busMhz)
    {
        if (busMhz is not { } b) return false;
        // Only a bus clock from 90 to 110 MHz inclusive counts as measured; null or anything
        // outside that range gives false.
        return b >= 90 && b <= 110;
    }

    public static string MsrTurboSourceText(bool bclkMeasured) =>
        bclkMeasured ? "đọc từ MSR 0x1AD x BCLK" : "đọc từ MSR 0x1AD x BCLK 100 MHz (giả định)";

    public static string TjMaxText(int tjMax, bool measured) =>
        measured
            ? "TjMax " + tjMax.ToString(Inv) + " °C"
            : "TjMax ~" + tjMax.ToString(Inv) + " °C (mặc định)";

    public static string KbToGbOrNa(double? kb)
    {
        if (kb is not { } v || !(v > 0)) return "N/A";
        // Divides kilobytes by 1024² to get gigabytes: 16,777,216 KB gives "16.0 GB". N1 also adds
        // group separators to large values.
        return (v / (1024.0 * 1024.0)).ToString("N1", Inv) + " GB";
    }

    /// <summary>
    /// ("DDR5", 5600) gives "DDR5-5600", ("", 3200) gives "3200 MT/s", and a speed of 0 or less
    /// returns only the trimmed type.
    /// </summary>
    public static string RamTypeSpeed(string type, long speedMts)
    {
        var ty = (type ?? "").Trim();
        if (speedMts <= 0) return ty;
        return ty.Length > 0
            ? ty + "-" + speedMts.ToString(Inv)
            : speedMts.ToString(Inv) + " MT/s";
    }

    public static string CpuTempSourceLine(int tier, string source, string detail)
    {
        // Tier 3 gets a fixed label for two specific source names only; any other tier-3 source
        // falls through to the detail line.
        if (tier == 3 && string.Equals(source, "Dell WMI", StringComparison.Ordinal))
            return "CPU Core (Dell Sensor)";
        if (tier == 3 && string.Equals(source, "ACPI Zone", StringComparison.Ordinal))
            return "CPU • ACPI Thermal Zone";
        if (tier == 1) return "CPU Core";
        return "CPU • " + detail;
    }

    /// <summary>
    /// A negative value, meaning no reading, draws an empty ring; values above 100 are clamped.
    /// </summary>
    public static double BatteryRingPercent(int lastPct) => lastPct >= 0 ? Math.Min(100, lastPct) : 0;

    #endregion
}
