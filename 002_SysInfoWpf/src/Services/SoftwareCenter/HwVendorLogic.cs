/*
 * Maps this PC's hardware vendors and the manifest's "kind:vendor" pins onto the same lowercase
 * tokens, then decides whether a package row is kept. HwFacts holds the detected GPU set, CPU and
 * OEM, filled from the NormalizeGpu, NormalizeCpu and NormalizeOem results, so the ordinal
 * comparisons in HwFacts.Has line up. Parse reads a JSON object's hw_vendor array into normalized
 * entries, and Effective picks the package-tier or version-tier list. Matches then keeps a row
 * when any pin fits the facts, and fails open when facts or pins are missing. DisplayName and
 * VendorsText turn pins back into labels for the bilingual "only for" and "no hardware" messages.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Detected hardware vendors of this PC, matched against package/version hw_vendor pins.</summary>
public sealed class HwFacts
{
    /// <summary>
    /// Nothing detected counts as unknown, which makes Matches keep every row.
    /// </summary>
    public bool Known => Gpu.Count > 0 || Cpu.Length > 0 || Oem.Length > 0;

    /// <summary>
    /// A set, because one PC can report several adapters; ordinal, so members must already be the
    /// lowercase tokens from NormalizeGpu.
    /// </summary>
    public HashSet<string> Gpu { get; } = new(StringComparer.Ordinal);
    public string Cpu { get; init; } = "";
    public string Oem { get; init; } = "";

    /// <summary>
    /// Exact, case-sensitive match; a kind other than gpu, cpu or oem is false.
    /// </summary>
    public bool Has(string kind, string vendor) => kind switch
    {
        "gpu" => Gpu.Contains(vendor),
        "cpu" => Cpu == vendor,
        "oem" => Oem == vendor,
        _ => false,
    };
}

/// <summary>Pure matching + facts normalization; manifest vendors are server code.</summary>
public static class HwVendorLogic
{
    /// <summary>
    /// Caps both Parse and Effective at 16 entries.
    /// </summary>
    public const int MaxEntries = 16;
    private static readonly string[] Kinds = { "gpu", "cpu", "oem" };
    /// <summary>
    /// Applied after lowercasing: 1 to 32 characters from a-z, 0-9 and hyphen.
    /// </summary>
    private static readonly Regex VendorRe = new("^[a-z0-9-]{1,32}$", RegexOptions.CultureInvariant);

    /// <summary>Manifest string → canonical lowercase "kind:vendor"; unknown/garbage → false.</summary>
    public static bool TryNormalizeEntry(string? raw, out string entry)
    {
        entry = "";
        var s = (raw ?? "").Trim().ToLowerInvariant();
        var colon = s.IndexOf(':');
        // Rejects a missing colon (-1), an empty kind (colon at 0) and any second colon, so "
        // GPU:NVIDIA " becomes "gpu:nvidia" but "gpu:a:b" and ":amd" fail; an empty vendor such as
        // "gpu:" then fails VendorRe.
        if (colon <= 0 || colon != s.LastIndexOf(':')) return false;
        var kind = s[..colon];
        var vendor = s[(colon + 1)..];
        if (Array.IndexOf(Kinds, kind) < 0 || !VendorRe.IsMatch(vendor)) return false;
        entry = kind + ":" + vendor;
        return true;
    }

    public static List<string> Parse(JsonElement e)
    {
        var list = new List<string>();
        // Anything but an object with an array hw_vendor gives an empty list, which means no pin.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("hw_vendor", out var a)
            || a.ValueKind != JsonValueKind.Array) return list;
        foreach (var x in a.EnumerateArray())
        {
            // Non-string items and invalid entries are skipped; "GPU:AMD" and "gpu:amd" count
            // once; once 16 entries are held the rest are ignored.
            if (x.ValueKind == JsonValueKind.String
                && TryNormalizeEntry(x.GetString(), out var v)
                && !list.Contains(v)
                && list.Count < MaxEntries) list.Add(v);
        }
        return list;
    }

    /// <summary>Package-level pin; else distinct union of all versions' pins when ALL versions carry one.</summary>
    public static List<string> Effective(IReadOnlyList<string>? package, IEnumerable<IReadOnlyList<string>>? versions)
    {
        // A package pin wins outright and version pins are not consulted; the caller gets a copy.
        if (package is { Count: > 0 }) return package.ToList();
        var vs = (versions ?? Enumerable.Empty<IReadOnlyList<string>>()).ToList();
        // One version without a pin means the package is not restricted, so no pin at all:
        // [gpu:nvidia] and [gpu:amd] give "gpu:nvidia","gpu:amd", while [gpu:nvidia] and [] give
        // an empty list.
        if (vs.Count == 0 || vs.Any(v => v is not { Count: > 0 })) return new List<string>();
        return vs.SelectMany(v => v).Distinct(StringComparer.Ordinal).Take(MaxEntries).ToList();
    }

    /// <summary>True → keep the row. Fail-OPEN: no/unknown facts or no pins → true (never hide on detection failure).</summary>
    public static bool Matches(IReadOnlyCollection<string>? required, HwFacts? facts)
    {
        // Fail-open: no pins, null facts, or facts with nothing detected keep the row.
        if (required is not { Count: > 0 } || facts is not { Known: true }) return true;
        foreach (var r in required)
        {
            // Pins are OR-ed; any single hit keeps the row, and an entry without a colon is
            // skipped.
            var colon = r.IndexOf(':');
            if (colon > 0 && facts.Has(r[..colon], r[(colon + 1)..])) return true;
        }
        return false;
    }

    public static bool Mismatch(IReadOnlyCollection<string>? required, HwFacts? facts) => !Matches(required, facts);

    /// <summary>Case-insensitive substring test.</summary>
    private static bool Has(string s, string token) => s.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Adapter text → fixed token; first match wins in the order NVIDIA, AMD, Intel, Qualcomm, Moore Threads.</summary>
    public static string NormalizeGpu(string? name, string? adapterCompatibility)
    {
        // Adapter compatibility and name are searched as one string, so a vendor in either field
        // counts.
        var a = ((adapterCompatibility ?? "") + " " + (name ?? "")).Trim();
        if (a.Length == 0) return "";
        // Checks run in this order and the first hit returns, so text naming both NVIDIA and AMD
        // yields "nvidia".
        if (Has(a, "NVIDIA")) return "nvidia";
        if (Has(a, "Advanced Micro Devices") || Has(a, "AMD") || Has(a, "ATI Technologies") || Has(a, "Radeon")) return "amd";
        if (Has(a, "Intel")) return "intel";
        if (Has(a, "Qualcomm") || Has(a, "Adreno")) return "qualcomm";
        if (Has(a, "Moore Threads")) return "moorethreads";
        return "";
    }

    public static string NormalizeCpu(string? manufacturer)
    {
        var m = (manufacturer ?? "").Trim();
        if (m.Length == 0) return "";
        // Intel is tested before AMD; a manufacturer outside the three listed vendors gives "".
        if (Has(m, "GenuineIntel") || Has(m, "Intel")) return "intel";
        if (Has(m, "AuthenticAMD") || Has(m, "AMD") || Has(m, "Advanced Micro Devices")) return "amd";
        if (Has(m, "Qualcomm")) return "qualcomm";
        return "";
    }

    /// <summary>OEM needs word-boundary ("HP" of "Shop Inc") and must beat the generic "Intel" rule ("ASUSTeK Intel Rapid" → asus).</summary>
    private static readonly (string Tok, string V)[] OemTokens =
    {
        ("ASUSTeK", "asus"), ("ASUS", "asus"),
        ("Hewlett-Packard", "hp"), ("Hewlett Packard", "hp"),
        ("Dell", "dell"), ("Alienware", "dell"),
        ("LENOVO", "lenovo"),
        ("Acer", "acer"),
        ("Micro-Star", "msi"),
        ("Microsoft Corporation", "microsoft"),
        ("Samsung", "samsung"),
        ("Gigabyte", "gigabyte"), ("AORUS", "gigabyte"),
        ("Huawei", "huawei"), ("HONOR", "honor"), ("Xiaomi", "xiaomi"), ("Razer", "razer"),
        ("Toshiba", "toshiba"), ("Dynabook", "dynabook"), ("Fujitsu", "fujitsu"),
        ("Panasonic", "panasonic"), ("LG Electronics", "lg"), ("Sony", "sony"), ("VAIO", "vaio"),
        ("Apple", "apple"), ("Framework", "framework"), ("ASRock", "asrock"),
        ("Intel Corporation", "intel"),
    };

    public static string NormalizeOem(string? manufacturer)
    {
        var m = (manufacturer ?? "").Trim();
        // Placeholder manufacturer strings give "", which leaves the OEM unknown instead of
        // guessing.
        if (m.Length == 0 || Has(m, "O.E.M") || Has(m, "System manufacturer") || Has(m, "Default string")) return "";
        // Walked in array order, first hit wins; "Intel Corporation" is last, so "ASUSTeK Intel
        // Rapid" resolves to asus.
        foreach (var (tok, v) in OemTokens) if (Has(m, tok)) return v;
        var up = m.ToUpperInvariant();
        // Bare HP and MSI match only as the whole string or as the first word, so "HP Inc." gives
        // hp while "Shop Inc" gives "".
        if (up == "HP" || up.StartsWith("HP ", StringComparison.Ordinal)) return "hp";
        if (up == "MSI" || up.StartsWith("MSI ", StringComparison.Ordinal)) return "msi";
        return "";
    }

    /// <summary>
    /// Keys are the lowercase tokens; DisplayName lowercases before the lookup.
    /// </summary>
    private static readonly Dictionary<string, string> Display = new(StringComparer.Ordinal)
    {
        ["amd"] = "AMD", ["nvidia"] = "NVIDIA", ["intel"] = "Intel", ["qualcomm"] = "Qualcomm",
        ["moorethreads"] = "Moore Threads", ["asus"] = "ASUS", ["dell"] = "Dell", ["hp"] = "HP",
        ["lenovo"] = "Lenovo", ["acer"] = "Acer", ["msi"] = "MSI", ["microsoft"] = "Microsoft",
        ["samsung"] = "Samsung", ["gigabyte"] = "Gigabyte", ["huawei"] = "Huawei", ["honor"] = "HONOR",
        ["xiaomi"] = "Xiaomi", ["razer"] = "Razer", ["toshiba"] = "Toshiba", ["dynabook"] = "Dynabook",
        ["fujitsu"] = "Fujitsu", ["panasonic"] = "Panasonic", ["lg"] = "LG", ["sony"] = "Sony",
        ["vaio"] = "VAIO", ["apple"] = "Apple", ["framework"] = "Framework", ["asrock"] = "ASRock",
    };

    /// <summary>"nvidia" → "NVIDIA"; unknown vendor → first letter upper-cased.</summary>
    public static string DisplayName(string? vendor)
    {
        var s = (vendor ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return "";
        // Lookup first, else capitalize: "moorethreads" gives "Moore Threads", "foo" gives "Foo".
        return Display.TryGetValue(s, out var d) ? d
            : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Distinct displayed vendors for the greyed row, in manifest order.</summary>
    public static string VendorsText(IEnumerable<string>? required)
        => string.Join(" / ", (required ?? Enumerable.Empty<string>())
            .Select(r => { var c = r.IndexOf(':'); return c > 0 ? r[(c + 1)..] : r; })
            .Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).Select(DisplayName));

    /// <summary>
    /// The kind prefix is dropped and vendors are deduplicated, so ["gpu:nvidia","gpu:amd"] gives
    /// "Only for NVIDIA / AMD PCs" and "gpu:intel","cpu:intel" shows Intel once.
    /// </summary>
    public static (string Vi, string En) OnlyForText(IEnumerable<string> required)
    {
        var n = VendorsText(required);
        return ("Chỉ dành cho máy " + n, "Only for " + n + " PCs");
    }

    public static (string Vi, string En) NoHardwareText(IEnumerable<string> required)
    {
        // Builds the message for a run where the installer did nothing, with the same vendor list
        // as OnlyForText.
        var n = VendorsText(required);
        return ("Máy này không có phần cứng " + n + " — trình cài không cài gì.",
                "This PC has no " + n + " hardware — the installer did nothing.");
    }
}
