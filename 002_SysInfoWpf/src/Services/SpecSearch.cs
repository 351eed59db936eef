using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Liên kết tra cứu thông số linh kiện trên Google: tên linh kiện + hậu tố tra cứu của
/// SearchQueryService (máy chủ chỉnh được). Tên rỗng cho null.
/// </summary>
public static class SpecSearch
{
    private const string Google = "https://www.google.com/search?q=";

    /// <summary>
    /// URL tìm kiếm cho câu truy vấn (khoảng trắng được gộp). Google is the one search engine the
    /// app links to; preferGoogle keeps the callers' intent explicit. Blank query gives null.
    /// </summary>
    public static string? Url(string? query, bool preferGoogle = false)
    {
        var q = SearchQueryService.Collapse(query);
        if (q.Length == 0) return null;
        return Google + Uri.EscapeDataString(q);
    }

    private static string? For(string? subject, string category, string attribute = "default")
    {
        var s = SearchQueryService.Collapse(subject);
        if (s.Length == 0) return null;
        return Url(SearchQueryService.Query(s, category, attribute), true);
    }

    /// <summary>Drops the trademark marks and the "CPU @ 2.40GHz" tail Windows adds to CPU names.</summary>
    internal static string CleanCpuName(string? name)
    {
        var s = name ?? "";
        s = Regex.Replace(s, @"\((R|TM|C)\)|®|™", " ", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bCPU\b\s*@\s*[\d.]+\s*GHz", " ", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"@\s*[\d.]+\s*GHz", " ", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\b\d+-Core Processor\b", " ", RegexOptions.IgnoreCase);
        return SearchQueryService.Collapse(s);
    }

    public static string? Cpu(string? name) => For(CleanCpuName(name), SearchQueryService.Cpu);

    public static string? Gpu(string? gpuName) => For(gpuName, SearchQueryService.Gpu);

    public static string? Ram(string? partNumber) => For(partNumber, SearchQueryService.Ram);

    public static string? Battery(string? deviceName) => For(deviceName, SearchQueryService.Battery);

    public static string? DiskFormFactor(string? model) => For(model, SearchQueryService.Storage, "form_factor");

    /// <summary>
    /// Chủ đề tra cứu tấm nền: mã tấm nền nếu có, nếu không thì model máy + cỡ màn hình (inch).
    /// </summary>
    public static string PanelSubject(string? panelKey, string? model, double sizeInch)
    {
        var k = SearchQueryService.Collapse(panelKey);
        if (k.Length > 0) return k;
        var m = SearchQueryService.Collapse(model);
        if (m.Length == 0) return "";
        return sizeInch > 0 ? m + " " + sizeInch.ToString("0.#", CultureInfo.InvariantCulture) + " inch display" : m + " display";
    }

    public static string? PanelBrightness(string? panelId) => For(panelId, SearchQueryService.Display, "brightness");
    public static string? PanelContrast(string? panelId) => For(panelId, SearchQueryService.Display, "contrast");
    public static string? PanelGamut(string? panelId) => For(panelId, SearchQueryService.Display, "gamut");
    public static string? PanelRefresh(string? panelId) => For(panelId, SearchQueryService.Display, "refresh_hz");
    public static string? PanelType(string? panelId) => For(panelId, SearchQueryService.Display, "panel_type");
}
