using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

// Top-right "Test laptop" button link: page + UTM + device/OS/app context.
internal static class TestLaptopLink
{
    public const string BaseUrl = "https://sysinfo-site.example/test-laptop";

    /// <summary>
    /// Blank or whitespace arguments are replaced, so no parameter is ever empty; every value is
    /// escaped.
    /// </summary>
    public static string Build(string device, string os, string appVer)
        => BaseUrl +
           "?utm_source=" + Uri.EscapeDataString("sysinfo_app") +
           "&utm_medium=" + Uri.EscapeDataString("desktop_app") +
           "&utm_campaign=" + Uri.EscapeDataString("laptop_test") +
           "&utm_content=" + Uri.EscapeDataString("top_header_button") +
           "&device=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(device) ? "Unknown" : device) +
           "&os=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(os) ? "Windows" : os) +
           "&app_ver=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(appVer) ? "unknown" : appVer);

    // WMI "OEM filler" values that must be dropped, not shown.
    private static readonly string[] Junk =
        { "to be filled", "o.e.m", "system product name", "system manufacturer", "default string", "not applicable", "not specified", "unknown", "none", "oem" };

    /// <summary>
    /// Substring match, ignoring case: any value containing a filler word counts as junk.
    /// </summary>
    private static bool IsJunk(string? v) =>
        string.IsNullOrWhiteSpace(v) || Junk.Any(j => v!.IndexOf(j, StringComparison.OrdinalIgnoreCase) >= 0);

    // Corporate naming regexes -> the consumer brand people read.
    private static readonly (Regex Re, string Brand)[] Brands =
    {
        (new Regex("asus", RegexOptions.IgnoreCase), "ASUS"),
        (new Regex("lenovo", RegexOptions.IgnoreCase), "Lenovo"),
        (new Regex("dell|alienware", RegexOptions.IgnoreCase), "Dell"),
        (new Regex(@"hewlett|^\s*hp\b", RegexOptions.IgnoreCase), "HP"),
        (new Regex(@"micro-star|^\s*msi\b", RegexOptions.IgnoreCase), "MSI"),
        (new Regex("acer", RegexOptions.IgnoreCase), "Acer"),
        (new Regex("gigabyte", RegexOptions.IgnoreCase), "Gigabyte"),
        (new Regex("samsung", RegexOptions.IgnoreCase), "Samsung"),
        (new Regex(@"^\s*lg\b", RegexOptions.IgnoreCase), "LG"),
        (new Regex("razer", RegexOptions.IgnoreCase), "Razer"),
        (new Regex("microsoft", RegexOptions.IgnoreCase), "Microsoft"),
        (new Regex("apple", RegexOptions.IgnoreCase), "Apple"),
        (new Regex("huawei", RegexOptions.IgnoreCase), "Huawei"),
        (new Regex("xiaomi", RegexOptions.IgnoreCase), "Xiaomi"),
        (new Regex("toshiba|dynabook", RegexOptions.IgnoreCase), "Dynabook"),
        (new Regex("fujitsu", RegexOptions.IgnoreCase), "Fujitsu"),
        (new Regex("panasonic", RegexOptions.IgnoreCase), "Panasonic"),
        (new Regex("vaio", RegexOptions.IgnoreCase), "VAIO"),
    };

    // Corporate tails to strip when no brand pattern matched (also catches an
    // entity that is itself a corp, e.g. "Dell Inc." -> "Dell").
    private static readonly Regex CorpSuffix = new Regex(
        @"[,.]|\b(incorporated|inc|corporation|corp|company|co|ltd|limited|llc|gmbh|computers?|technolog(y|ies)|electronics|international|group)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Lenovo models often report a 10-character machine-type code that reads as
    // machine trash. When the model looks like one, the marketing name usually lives
    // in Win32_ComputerSystemProduct.Version, so Device() prefers that instead.
    private static readonly Regex LenovoCode = new Regex(@"^[0-9][0-9A-Z]{9}$", RegexOptions.CultureInvariant);

    // Vendor for the link's device label. Known laptop makers -> their brand name;
    // any other real entity -> the corporate suffix stripped, so a value almost
    // always has the recognisable brand in it. Empty only for WMI filler, which
    // then falls through to the OS string or "Unknown".
    public static string NormalizeVendor(string? raw)
    {
        // Junk input is the only way this returns "".
        if (IsJunk(raw)) return "";
        raw = raw!.Trim();
        // The first matching pattern wins, so its order decides overlaps.
        foreach (var (re, brand) in Brands)
            if (re.IsMatch(raw)) return brand;
        // Punctuation and suffixes become spaces, then runs of spaces collapse.
        var s = Regex.Replace(CorpSuffix.Replace(raw, " "), @"\s+", " ").Trim();
        // A name made only of suffixes, e.g. "Inc.", is kept as given rather than emptied.
        if (s.Length == 0) return raw;
        // keep casing tidy for ALL-CAPS corp names ("QUANTA" -> "Quanta")
        if (s == s.ToUpperInvariant() && s.Length > 4)
            s = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
        return s;
    }

    // "Vendor + model" as users say it. Drops OEM filler on either side and a
    // leading manufacturer repeat, since WMI models frequently already carry the maker.
    // productVersion (Win32_ComputerSystemProduct.Version) fills in for Lenovo codes.
    public static string Device(string? manufacturer, string? model, string? productVersion = null)
    {
        var v = NormalizeVendor(manufacturer);
        // Internal whitespace is collapsed so the prefix checks below compare cleanly.
        var m = IsJunk(model) ? "" : Regex.Replace(model!.Trim(), @"\s+", " ");
        // The code test is case-sensitive: ten characters, first a digit, rest digits or capitals.
        if (v == "Lenovo" && (m.Length == 0 || LenovoCode.IsMatch(m)) && !IsJunk(productVersion))
            m = Regex.Replace(productVersion!.Trim(), @"\s+", " ");
        // Returns "" when both sides are junk.
        if (m.Length == 0) return v;          // also "" when manufacturer is junk too
        if (v.Length == 0) return m;
        // Tries the brand, then the raw maker: "LENOVO" + "LENOVO ThinkPad" -> "Lenovo ThinkPad".
        foreach (var raw in new[] { v, (manufacturer ?? "").Trim() })
        {
            if (raw.Length == 0 || !m.StartsWith(raw, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = m.Substring(raw.Length).TrimStart(' ', '-', '_', ',', '.');
            // A model equal to the maker gives the vendor alone.
            return rest.Length == 0 ? v : v + " " + rest;
        }
        // Handles a "Hewlett-Packard" model under a maker already named "HP", which the loop
        // misses.
        if (m.StartsWith("Hewlett-Packard", StringComparison.OrdinalIgnoreCase) && v == "HP")
            return "HP " + m.Substring("Hewlett-Packard".Length).TrimStart(' ', '-');
        return v + " " + m;
    }

    // "Microsoft Windows 11 Pro (R)" -> "Windows 11 Pro"
    public static string ShortOs(string? caption)
    {
        if (string.IsNullOrWhiteSpace(caption)) return "";
        // Marks go first so "Microsoft® Windows" still matches the prefix removal.
        var s = caption!.Replace("(R)", "").Replace("(TM)", "").Replace("®", "").Replace("™", "");
        s = Regex.Replace(s, @"^\s*Microsoft\s+", "", RegexOptions.IgnoreCase);
        // Collapses the gaps left by the removed marks.
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    // Running app version: four parts when a revision is set, otherwise three or two.
    public static string AppVersion()
    {
        try
        {
            // The entry assembly can be null, so this assembly's version is the fallback.
            var v = Assembly.GetEntryAssembly()?.GetName().Version
                    ?? typeof(TestLaptopLink).Assembly.GetName().Version;
            if (v == null) return "unknown";
            return v.Revision > 0 ? v.ToString(4) : (v.Build > 0 ? v.ToString(3) : v.ToString(2));
        }
        catch (Exception) { return "unknown"; }
    }
}
