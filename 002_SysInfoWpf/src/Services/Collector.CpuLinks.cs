using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

public sealed partial class Collector
{
    // ---------------- Format ----------------
    private static string F0(double x) => x.ToString("F0", Inv);
    /// <summary>
    /// Example: 3600 gives "3600 MHz   (3.60 GHz)".
    /// </summary>
    private static string FmtMhz(double mhz) => $"{F0(mhz)} MHz   ({(mhz / 1000).ToString("0.00", Inv)} GHz)";

    // Xung Turbo theo thong so (1 dong): Max Turbo, kem P-core / E-core khi co ca hai
    private static string FmtSpecTurbo(CpuSpecInfo s)
    {
        static string Ghz(double x) => x.ToString("F2", Inv) + " GHz";
        var v = Ghz(s.MaxTurbo);
        // The per-type part is added only when both P and E turbo are known.
        if (s.PCoreTurbo is not null && s.ECoreTurbo is not null)
            v += $" (P-core: {Ghz(s.PCoreTurbo.Value)}, E-core: {Ghz(s.ECoreTurbo.Value)})";
        return v + " - Thông số công bố";
    }

    // Link Google tra cuu ten chinh xac cua linh kien
    private static string? GoogleSpecUrl(string deviceName) => SpecSearch.Cpu(deviceName);

    // Dong co nut tra cuu Google (chi khi URL an toan)
    private void PutGoogleButton(string page, string section, string icon, string field,
                                 string value, string? url, string buttonText, string src)
    {
        // URLs failing IsSafeWebUrl add no row at all, so the caller gets no error.
        if (!InfoRow.IsSafeWebUrl(url)) return;
        (_cur ?? _out).Add(new InfoRow
        {
            Page = page, Section = section, Icon = icon, Field = field,
            Value = (value ?? "").Trim(), GoogleUrl = url,
            GoogleButtonText = buttonText, State = "", Source = src
        });
    }

    // Gan nut Google vao dong da ghi gan nhat co cung trang + ten muc
    private void AttachGoogleButton(string page, string field, string? url, string buttonText)
    {
        if (!InfoRow.IsSafeWebUrl(url)) return;
        // FindLast targets the most recently written row. When none matches, nothing changes.
        var row = (_cur ?? _out).FindLast(x => x.Page == page && x.Field == field);
        if (row is null) return;
        row.GoogleUrl = url;
        row.GoogleButtonText = buttonText;
    }

    // Dong lien ket dieu huong (hyperlink)
    private void PutLink(string page, string section, string field, string text, string url, string src)
    {
        if (!InfoRow.IsSafeWebUrl(url)) return;
        (_cur ?? _out).Add(new InfoRow { Page = page, Section = section, Icon = "search", Field = field,
            Value = text, NavigateUrl = url, IsHyperlink = true, Source = src });
    }

    /// <summary>
    /// Strips trademark marks, the words CPU and Processor, and everything from "@" or "with
    /// Radeon" onward, then collapses spaces. Example: "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz"
    /// becomes "Intel Core i7-8700". Null gives "".
    /// </summary>
    private static string CleanCpuName(string name) =>
        Regex.Replace(Regex.Replace(name ?? "", @"\((?:R|TM)\)|®|™|\bCPU\b|\bProcessor\b|@.*$|\bwith\s+Radeon.*$", "", RegexOptions.IgnoreCase),
            @"\s{2,}", " ").Trim();

    // Intel: rut gon ten CPU thanh ma mau de tra cuu
    internal static string IntelSearchTerm(string name)
    {
        // "12th Gen"-style prefixes are removed before matching.
        var n = CleanCpuName(Regex.Replace(name ?? "", @"\b\d+(?:st|nd|rd|th)\s+Gen\b", "", RegexOptions.IgnoreCase));
        // Core Ultra names reduce to the bare model, e.g. "Ultra 7 155H" becomes "155H".
        var m = Regex.Match(n, @"\bUltra\s*[3579]\s*(\d{3}[A-Z]{0,2})\b", RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        m = Regex.Match(n, @"\bi([3579])-(\d{4,5}[A-Z]{0,2}\d?)\b", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var model = m.Groups[2].Value.ToUpperInvariant();
            // Five-digit models starting with 14 drop the "iN-" prefix, e.g. "i7-14700K" becomes
            // "14700K", while "i5-12400" stays whole.
            return model.Length >= 5 && model.StartsWith("14", StringComparison.Ordinal)
                ? model
                : "i" + m.Groups[1].Value + "-" + model;
        }
        // Xeon: E5-2680 v4, E-2288G, W-2295...
        m = Regex.Match(n, @"\b(E\d-\d{4}\s*v\d|[EWX]-?\d{4}[A-Z]?\d?)\b", RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        // No IgnoreCase here, so the letter prefix must be uppercase.
        m = Regex.Match(n, @"\b([NJG]\d{3,4}[A-Z]?)\b");                    // Intel Celeron/Pentium moi: N100, J4125, G7400
        if (m.Success) return m.Groups[1].Value;

        // With no pattern matched, the cleaned full name is used.
        return n;
    }

    // AMD: lay cum dong + ma mau (Ryzen / Threadripper / Athlon / EPYC) de tra cuu
    internal static string AmdSearchTerm(string name)
    {
        var n = CleanCpuName(name);
        var m = Regex.Match(n,
            @"(Ryzen\s+Threadripper\s+(?:PRO\s+)?\d{4}[A-Z]{0,2}" +
            @"|Ryzen(?:\s+AI)?\s+[3579]\s+(?:PRO\s+)?(?:HX\s+)?[A-Z]?\d{3,4}[A-Z0-9]{0,3}" +
            @"|Athlon(?:\s+(?:Silver|Gold|PRO))?\s+\d{3,4}[A-Z]?" +
            @"|EPYC\s+\d{4}[A-Z]?\d?)",
            RegexOptions.IgnoreCase);
        // Example: "AMD Ryzen 7 5800X 8-Core Processor" becomes "Ryzen 7 5800X". With no match,
        // only a leading "AMD " is removed.
        return m.Success ? Regex.Replace(m.Groups[1].Value, @"\s+", " ") : Regex.Replace(n, @"^AMD\s+", "", RegexOptions.IgnoreCase);
    }
}
