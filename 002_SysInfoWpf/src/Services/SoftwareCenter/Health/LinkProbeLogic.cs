using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>Pure, network-free core of the catalog link probe. Everything here works on fixed
/// inputs: target derivation, manifest urls and parsing, response classification and run reduction.</summary>
public static class LinkProbeLogic
{
    public const int SniffBytes = 64;
    /// <summary>Look-a-like bound over the manifest size: rounding slack.</summary>
    public const long SizeSlack = 65_536;
    public const long DefaultMaxBytes = 2L * 1024 * 1024 * 1024;
    public const int MaxRedirects = 5;
    public const int MaxManifestBytes = 1024 * 1024;

    // More than this share of probed targets timing out is a wide outage, not a mass disappearance.
    public const double WideOutageFraction = 0.3;

    private static readonly string[] HtmlStarts = { "<!doctype", "<html", "<head", "<body", "<script", "<?xml", "<!--" };

    private static bool Approved(PackageAction a) => a is PackageAction.BundleInstall or PackageAction.AppAsset or PackageAction.GovernedAsset;

    // ---------------- target derivation ----------------
    /// <summary>Every probe key the APPROVED catalog contains (winget packages and non-winget
    /// versions alike).</summary>
    public static System.Collections.Generic.List<ProbeTarget> Targets(SoftwareCatalog c)
    {
        var list = new System.Collections.Generic.List<ProbeTarget>();
        // A null catalog yields an empty list.
        foreach (var p in c?.Packages ?? new System.Collections.Generic.List<SoftwarePackage>())
        {
            // Only approved actions are probed, and packages with a Module are skipped.
            if (!Approved(p.Action) || p.Module.Length > 0) continue;
            foreach (var v in p.Versions)
            {
                if (v.Invalid.Length > 0 || v.Type == InstallerType.MsStore) continue; // opaque jump
                var t = new ProbeTarget
                {
                    WingetId = p.WingetId,
                    Slug = p.Slug,
                    Version = v.Version,
                    Type = v.Type,
                    Url = v.Url,
                    Sha256 = v.Sha256,
                    SizeBytes = v.Size,
                    Arch = v.Arch,
                    // the version's own winget id wins; otherwise the package id
                    ManifestId = v.WingetId.Length > 0 ? v.WingetId : p.WingetId,
                    Featured = p.Featured,
                    Key = LinkHealthLogic.KeyOf(p.WingetId, p.Slug, v.Version),
                };
                if (t.IsWinget)
                {
                    // Winget targets need a version and an id that passes IsSafeWingetId, because
                    // both become manifest url path segments.
                    if (t.Version.Length == 0 || !SoftwareCatalogParser.IsSafeWingetId(t.ManifestId)) continue;
                }
                else
                    t.Fallbacks = v.Fallbacks.Where(f => f.Status != SourceStatus.Broken).Select(f => f.Url).ToList();
                list.Add(t);
            }
        }

        return list;
    }

    // ---------------- manifest url / yaml ----------------
    /// <summary>Escapes a path segment but keeps '+' literal.</summary>
    private static string Seg(string s) => Uri.EscapeDataString(s).Replace("%2B", "+");

    /// <summary>Reconcile saved states with the catalog: only entries whose key still exists in
    /// the catalog are kept.</summary>
    public static System.Collections.Generic.Dictionary<string, VariantState> KeepInCatalog(
        System.Collections.Generic.IEnumerable<VariantState>? states, System.Collections.Generic.ICollection<string> catalogKeys)
    {
        var d = new System.Collections.Generic.Dictionary<string, VariantState>(System.StringComparer.Ordinal);
        foreach (var s in states ?? System.Linq.Enumerable.Empty<VariantState>())
            if (s != null && catalogKeys.Contains(s.Key)) d[s.Key] = s;
        return d;
    }

    public static string WingetManifestUrl(string id, string version)
    {
        var pathSegs = string.Join("/", id.Split('.').Select(Seg));
        // Needs a non-empty id. "Foo.Bar" at "1.2" gives
        // manifests/f/Foo/Bar/1.2/Foo.Bar.installer.yaml.
        return "https://raw.githubusercontent.com/microsoft/winget-pkgs/master/manifests/" + char.ToLowerInvariant(id[0])
               + "/" + pathSegs + "/" + Seg(version) + "/" + Seg(id) + ".installer.yaml";
    }

    /// <summary>Parse "Installers:" entries: Architecture, InstallerUrl, InstallerSha256
    /// (lower-cased). Indent-driven; lines that do not fit the shape are skipped, never guessed.</summary>
    public static System.Collections.Generic.List<WingetInstaller> ParseInstallerYaml(string yaml)
    {
        var list = new System.Collections.Generic.List<WingetInstaller>();
        bool inList = false;
        int entryIndent = -1;
        WingetInstaller? cur = null;
        foreach (var raw in (yaml ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            var t = line.TrimStart();
            if (t.Length == 0 || t[0] == '#') continue;
            int ind = line.Length - t.Length;
            if (!inList)
            {
                if (ind == 0 && t.StartsWith("Installers:", StringComparison.Ordinal)) inList = true;
                continue;
            }
            // A column-0 line that is not a list item ends the Installers block, so top-level keys
            // after it are never read into an entry.
            if (ind == 0 && !t.StartsWith("- ", StringComparison.Ordinal)) break; // next top-level section
            // The first "- " fixes the entry indent. A deeper "- " belongs to a nested list and
            // does not start a new installer.
            if (t.StartsWith("- ", StringComparison.Ordinal) && (entryIndent < 0 || ind == entryIndent))
            {
                entryIndent = ind;
                cur = new WingetInstaller();
                list.Add(cur);
                t = t.Substring(2).TrimStart();
                // The key that shares the dash line is treated as sitting at entry-key depth, so
                // "- Architecture: x64" is read like its sibling keys.
                ind = entryIndent + 2;
            }

            // Only keys exactly two columns past the dash are read. Nested maps are ignored, as is
            // anything before the first dash.
            if (cur == null || ind != entryIndent + 2) continue;
            int colon = t.IndexOf(':');
            if (colon <= 0) continue;
            var key = t.Substring(0, colon);
            var val = YamlScalar(t.Substring(colon + 1));
            if (key == "Architecture") cur.Arch = val;
            else if (key == "InstallerUrl") cur.Url = val;
            else if (key == "InstallerSha256") cur.Sha256 = val.ToLowerInvariant();
        }

        // Entries without an InstallerUrl are dropped, even if they have an architecture or hash.
        return list.Where(i => i.Url.Length > 0).ToList();
    }

    private static string YamlScalar(string s)
    {
        s = s.Trim();
        // A quoted value is returned verbatim, so '#' inside quotes stays. An unquoted value loses
        // a trailing " #" comment, but "a#b" is kept.
        if (s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[s.Length - 1] == s[0]) return s.Substring(1, s.Length - 2);
        int hash = s.IndexOf(" #", StringComparison.Ordinal);
        return (hash >= 0 ? s.Substring(0, hash) : s).Trim();
    }

    /// <summary>Keep the machine's architecture when the manifest has it; neutral always; otherwise
    /// the whole set.</summary>
    public static System.Collections.Generic.List<WingetInstaller> PickInstallers(System.Collections.Generic.List<WingetInstaller> all, CpuArch arch)
    {
        var want = arch == CpuArch.X64 ? "x64" : arch == CpuArch.X86 ? "x86" : arch == CpuArch.Arm64 ? "arm64" : "";
        // An unknown architecture gets every installer.
        if (want.Length == 0) return all;
        var mine = all.Where(i => i.Arch.Equals(want, StringComparison.OrdinalIgnoreCase) || i.Arch.Equals("neutral", StringComparison.OrdinalIgnoreCase)).ToList();
        // If nothing matches the machine or neutral, the whole set is kept rather than returning
        // none.
        return mine.Count > 0 ? mine : all;
    }

    // ---------------- fingerprints ----------------
    /// <summary>File-version identity from ETag, Last-Modified and length, joined by '|'.</summary>
    public static string Fingerprint(string? etag, string? lastModified, long? length)
    {
        etag ??= "";
        lastModified ??= "";
        // With nothing known the fingerprint is empty. A null length leaves a trailing '|': ("e",
        // null, null) gives "e||".
        if (etag.Length == 0 && lastModified.Length == 0 && length is null) return "";
        return etag + "|" + lastModified + "|" + length?.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // ---------------- responses ----------------
    /// <summary>Success yields null; 408, 429 and 5xx are transient; everything else is broken.</summary>
    public static ProbeOutcome? ClassifyStatus(int code)
    {
        // 206 counts as success, so a ranged read is not penalised.
        if (code is 200 or 206) return null;
        if (code == 429 || code == 408 || code >= 500) return ProbeOutcome.Transient;
        // Any redirect that reaches here counts as broken.
        return ProbeOutcome.Broken; // 3xx / 4xx other / odd
    }

    public static bool LooksLikeHtml(byte[] head, int count)
    {
        int n = Math.Min(count, Math.Min(head?.Length ?? 0, SniffBytes));
        // Encoding.ASCII turns each non-ASCII byte into '?', so a UTF-8 byte-order mark becomes
        // "???" and is trimmed before matching.
        var s = Encoding.ASCII.GetString(head ?? Array.Empty<byte>(), 0, n).TrimStart('?', ' ', '\t', '\r', '\n');
        return HtmlStarts.Any(h => s.StartsWith(h, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsHtmlContentType(string? mediaType) =>
        string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase)
        || string.Equals(mediaType, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase);

    public static bool SizeMismatch(long approved, long? actual) => approved > 0 && actual is { } a && a != approved;

    /// <summary>
    /// Approved size 1,000 allows 66,536 bytes. An unknown or zero size falls back to 2 GiB.
    /// </summary>
    public static long ByteLimit(long approved) => approved > 0 ? approved + SizeSlack : DefaultMaxBytes;

    /// <summary>Block-list for the egress allowlist (RFC1918, IPv6 ULA, loopback, link-local
    /// v6+v4, CGNAT, multicast). IPv4-mapped IPv6 is judged as its v4 part.</summary>
    public static bool IsBlockedAddress(IPAddress? ip)
    {
        // A missing address is blocked.
        if (ip is null) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // 0/8, 10/8, 127/8 and everything from 224 up (multicast and reserved) are blocked.
            if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224) return true;
            if (b[0] == 169 && b[1] == 254) return true;                      // link-local
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;         // RFC1918
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;        // CGNAT
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) return true;           // IETF protocol assignments
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            return ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal
                   || ip.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC;            // fc00::/7 ULA
        }

        // Families other than IPv4 and IPv6 are always blocked.
        return true;
    }

    /// <summary>Host and path only, no query or fragment: validators and object keys may carry
    /// credentials.</summary>
    public static string PublicUrl(string? url)
    {
        // Anything that is not an absolute url maps to "".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
        return u.GetLeftPart(UriPartial.Path);
    }

    // ---------------- versions ----------------
    /// <summary>Part-wise ordering over '.', '-' and '+' separated parts: numeric when both sides
    /// parse as numbers, else ordinal. Missing parts count as "0".</summary>
    public static int CompareVersions(string a, string b)
    {
        var pa = (a ?? "").Split('.', '-', '+');
        var pb = (b ?? "").Split('.', '-', '+');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : "0";
            var y = i < pb.Length ? pb[i] : "0";
            int c;
            // NumberStyles.None rejects signs and spaces, and a part too big for a long fails to
            // parse. Either way the pair is compared ordinally. "1.10" vs "1.9" gives 1, "1.0" vs
            // "1" gives 0, and "rc1" vs "2" is ordinal.
            if (long.TryParse(x, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var nx)
                && long.TryParse(y, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var ny))
                c = nx.CompareTo(ny);
            else
                c = string.CompareOrdinal(x, y);
            if (c != 0) return Math.Sign(c);
        }

        return 0;
    }

    // ---------------- discovery ----------------
    public static string WingetDirApiUrl(string id) =>
        "https://api.github.com/repos/microsoft/winget-pkgs/contents/manifests/" + char.ToLowerInvariant(id[0])
        + "/" + string.Join("/", id.Split('.').Select(Seg));

    /// <summary>Version directories from a contents listing: name, path, sha.</summary>
    public static System.Collections.Generic.List<(string Name, string Path, string Sha)> ParseGithubDirListing(string json)
    {
        var list = new System.Collections.Generic.List<(string, string, string)>();
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            // A non-array body yields an empty list, and so does malformed JSON.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                string S(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                if (e.ValueKind != JsonValueKind.Object) continue;
                var name = S("name");
                // Only directories whose name starts with a digit count as versions.
                if (S("type") != "dir" || name.Length == 0 || !char.IsDigit(name[0])) continue; // skip .validation and junk
                list.Add((name, S("path"), S("sha")));
            }
        }
        catch (JsonException) { }

        return list;
    }

    // ---------------- run reduction ----------------
    /// <summary>Per-target classification. Without a discovery answer, nothing hides.</summary>
    public static string Classify(ProbeOutcome o, bool hidden, Discovery? d)
    {
        if (o == ProbeOutcome.Ok) return "healthy";
        if (o == ProbeOutcome.Transient) return "transient";
        var k = d?.Kind ?? "";
        if (k == "same_artifact" || k == "new_artifact" || k == "needs_review") return k;
        // A retire candidate stays one only when the entry is already hidden. A visible entry is
        // downgraded to suspect.
        if (k == "retire_candidate") return hidden ? k : "suspect";
        // Broken with no usable discovery answer: hidden entries go to review, and visible ones
        // are only suspect.
        return hidden ? "needs_review" : "suspect";
    }

    public static bool IsWideOutage(int probed, int transient) =>
        probed > 0 && transient > probed * WideOutageFraction;

    /// <summary>Worst outcome of a run: Broken before HashMismatch before Transient before Ok.</summary>
    public static ProbeOutcome Worst(System.Collections.Generic.IEnumerable<ProbeOutcome> all)
    {
        var set = all.ToList();
        // An empty run reduces to Ok.
        if (set.Contains(ProbeOutcome.Broken)) return ProbeOutcome.Broken;
        if (set.Contains(ProbeOutcome.HashMismatch)) return ProbeOutcome.HashMismatch;
        return set.Contains(ProbeOutcome.Transient) ? ProbeOutcome.Transient : ProbeOutcome.Ok;
    }
}
