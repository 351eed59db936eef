using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.Printers;

/// <summary>
/// Printer driver centre — verify and pick from the signed printer catalogue, resolve vendor download links,
/// and fetch and check driver files before anything runs.
///
/// Everything in a catalogue is untrusted input until verified against its signature, host allow-list and
/// SHA-256 pin (CLAUDE.md hard technical constraint).
/// </summary>
public static class PrinterDriverCatalog
{
    public const string Typ = "printer_driver_catalog";
    public const int Schema = 1;

    /// <summary>Driver kinds our installers understand. Anything else a newer catalogue ships is skipped, with a warning.</summary>
    public const string KindExe = "exe";             // vendor bootstrapper — they declared silent args + expected exit codes
    /// <summary>
    /// A zip_inf driver can never use a resolver, so it always needs a fixed, pinned URL.
    /// </summary>
    public const string KindZipInf = "zip_inf";      // plain INF package → pnputil; no vendor tool at all
    public const string KindExeSfxInf = "exe_sfx_inf"; // 7-Zip SFX containing an INF tree

    /// <summary>Device kind — the two lists share one catalogue; every picker filters by this.</summary>
    public const string DeviceScanner = "scanner";
    /// <summary>Resolver types — each knows one live vendor download portal; `resolve.want` filters by device kind.</summary>
    public const string ResolveEpson = "epson_dsc";       // DSC JSON API — Epson printer + scanner
    public const string ResolveBrother = "brother_dl";    // brother.com download pages (PRN / Scan branches)
    public const string ResolveDirect = "direct";         // fixed vendor page + cookie-driven listing JSON
    public const int MaxPayloadBytes = 8 * 1024 * 1024;   // a real catalogue is ~120 KB; cap the parser
    /// <summary>
    /// 1,073,741,824 bytes. It applies only when the driver declares no size.
    /// </summary>
    public const long MaxDownloadBytes = 1024L * 1024 * 1024; // hard ceiling even when the catalogue abstains from declaring a size

    /// <summary>How many bytes into the file the HTML check looks — headers and the page `&lt;title&gt;`.</summary>
    private const int HtmlSniffBytes = 64;

    /// <summary>HTTP redirects the download is allowed to follow before it calls the link broken — it re-checks the host on every hop.</summary>
    public const int MaxRedirects = 5;

    /// <summary>What to do with an installer run that failed — STRUCTURED DATA, never a command (CLAUDE.md
    /// no-backdoor). A catalogue can only select one of these actions, and each action's commands are ours
    /// in code; a tampered catalogue has no channel to make us run anything.</summary>
    public enum RetryKind
    {
        None,              // terminal — show the device's own prose
        Retry,             // plain retry, e.g. the vendor's management agent was already updating
        RepairThenRetry,   // installer damaged or partially installed → sfc /scannow, then retry
        WaitMsiThenRetry,  // another installer is busy (1618) → wait, then retry or hand over
    }

    private static readonly System.Text.RegularExpressions.Regex IdRx =
        new("^[a-z0-9-]{3,80}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Pins are lower-cased before this check, so uppercase hex in the catalogue passes.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ShaRx =
        new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// PickDriver accepts "neutral" on every machine arch.
    /// </summary>
    private static readonly HashSet<string> Arches = new() { "x64", "x86", "arm64", "neutral" };

    /// <summary>Catalogue fix action names → the closed set of retry plans — never an argv string and never a
    /// shell line (CLAUDE.md no-backdoor). Unknown values from a newer catalogue are skipped with a warning.</summary>
    private static readonly Dictionary<string, RetryKind> FixActions = new()
    {
        ["stop"] = RetryKind.None,
        ["retry"] = RetryKind.Retry,
        ["repair_retry"] = RetryKind.RepairThenRetry,
        ["wait_msi_retry"] = RetryKind.WaitMsiThenRetry,
    };

    /// <summary>href="…" / src="…" / data-url="…" anywhere in the page — shared by both vendor resolvers.</summary>
    private static readonly System.Text.RegularExpressions.Regex AttrUrlRx =
        new("(?:href|data-url|src|action)\\s*=\\s*[\"']([^\"'<>]+)[\"']",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>Bare https:// URLs inside script payloads (json definitions, `file: "…"`).</summary>
    private static readonly System.Text.RegularExpressions.Regex BareUrlRx =
        new("https://[^\\s\"'<>()]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Picks the second argument when LanguageManager.IsEnglish is set, otherwise the first.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Verify the signed envelope and parse the payload.</summary>
    public static PrinterCatalogError Verify(string envelope, LicenseKeyRing ring, long nowUnix,
                                             long minRevision, out PrinterDriverCatalogData? data, out string detail,
                                             bool allowExpired = false)
    {
        // Both outs are reset first, so every failing return leaves data null.
        data = null;
        detail = "";
        // The signature and the 8 MiB payload cap are checked on the raw bytes before any JSON is
        // parsed.
        var verdict = SignedBlob.Verify(CatalogPublishLogic.UnwrapEnvelope(envelope), ring, MaxPayloadBytes,
                                        out var payloadBytes, out var sigB64);
        switch (verdict)
        {
            case SignedBlob.Error.NoKey: detail = "no key"; return PrinterCatalogError.NoKey;
            case SignedBlob.Error.BadEnvelope: detail = "envelope"; return PrinterCatalogError.BadEnvelope;
            case SignedBlob.Error.BadSignature: detail = "signature"; return PrinterCatalogError.BadSignature;
        }

        var doc = SignedBlob.ParsePayload(payloadBytes, sigB64, Typ, out var parseErr);
        if (doc == null) { detail = parseErr; return PrinterCatalogError.BadPayload; }

        // Everything copied into d is strings, numbers and lists, so nothing refers to the
        // document once it is disposed.
        using (doc)
        {
            var root = doc.RootElement;
            var schema = SignedBlob.Num(root, "schema");
            // Only the exact schema is read. A newer one is refused as a whole rather than partly
            // understood.
            if (schema != Schema) { detail = "schema " + schema; return PrinterCatalogError.UnsupportedSchema; }

            var d = new PrinterDriverCatalogData
            {
                Revision = SignedBlob.Num(root, "revision"),
                IssuedAt = SignedBlob.Num(root, "issued_at"),
                ExpiresAt = SignedBlob.Num(root, "expires_at"),
            };
            // Revision and both times must be positive, and expiry must come after issue.
            if (d.Revision <= 0 || d.IssuedAt <= 0 || d.ExpiresAt <= d.IssuedAt) { detail = "revision / time fields"; return PrinterCatalogError.BadPayload; }
            // Reject implausible validity so a signed-but-absurd catalogue can't sit open-ended.
            if (d.IssuedAt > nowUnix + 600) { detail = "issued_at in the future"; return PrinterCatalogError.NotYetValid; }
            // 35 days is 3,024,000 seconds. A longer window is refused even when signed.
            if (d.ExpiresAt - d.IssuedAt > 35L * 86400) { detail = "validity too long"; return PrinterCatalogError.ValidityTooLong; }
            // A paid-option catalogue is one-time data delivered at purchase; its `expires_at` is the window the
            // download endpoint may be called, not a lifetime. Once it has been applied and written to the pack
            // cache (signature + schema + revision already checked) an expired envelope is the normal state, so
            // reading the pack offline must not report it as missing.
            if (!allowExpired && nowUnix >= d.ExpiresAt) { detail = "expired"; return PrinterCatalogError.Expired; }
            // An equal revision passes, so re-applying the same catalogue is not a rollback.
            if (d.Revision < minRevision) { detail = $"revision {d.Revision} < {minRevision}"; return PrinterCatalogError.Rollback; }

            if (!root.TryGetProperty("drivers", out var drv) || drv.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("models", out var mdl) || mdl.ValueKind != JsonValueKind.Array)
            { detail = "drivers / models"; return PrinterCatalogError.BadPayload; }

            // Drivers are parsed before models, because each model's driver list is filtered
            // against the drivers accepted here.
            foreach (var e in drv.EnumerateArray())
            {
                var one = ParseDriver(e, out var bad);
                if (one == null) { d.Warnings.Add("driver skipped: " + bad); continue; }
                // On a duplicate id the first entry is kept.
                if (d.Driver(one.Id) != null) { d.Warnings.Add("duplicate driver id: " + one.Id); continue; }
                d.Drivers.Add(one);
            }
            foreach (var e in mdl.EnumerateArray())
            {
                // Non-object model entries are skipped without a warning. Hwids shorter than 6
                // characters and driver ids that did not survive parsing are dropped silently.
                if (e.ValueKind != JsonValueKind.Object) continue;
                var m = new PrinterModel
                {
                    Brand = SignedBlob.Str(e, "brand"),
                    Model = SignedBlob.Str(e, "model"),
                    Names = Strs(e, "names"),
                    Hwids = Strs(e, "hwids").Select(NormHwid).Where(h => h.Length >= 6).ToList(),
                    Mdl = Strs(e, "mdl"),
                    Drivers = Strs(e, "drivers").Where(id => d.Driver(id) != null).ToList(),
                    Scanner = IsScannerDevice(e),
                };
                // A model needs a name. Brand, hwids and drivers may all be empty.
                if (m.Model.Length == 0) { d.Warnings.Add("model without name"); continue; }
                d.Models.Add(m);
            }
            // Fix rules never fail verification; bad entries only add warnings.
            d.Fixes = ParseFixes(root, d.Warnings);
            data = d;
            return PrinterCatalogError.None;
        }
    }

    /// <summary>
    /// Remediation rules keyed by exit code. Values are validated against the closed `RetryKind`
    /// set — we never execute a string from the catalogue. An unknown action is skipped with a warning so a
    /// newer catalogue can still carry rules this build does not understand.
    /// </summary>
    public static List<PrinterFixRule> ParseFixes(JsonElement root, List<string>? warnings)
    {
        var rules = new List<PrinterFixRule>();
        // No fixes array means no rules, not an error.
        if (!root.TryGetProperty("fixes", out var arr) || arr.ValueKind != JsonValueKind.Array) return rules;
        foreach (var e in arr.EnumerateArray())
        {
            // A rule needs an object, an integer code and an action from FixActions. Anything else
            // is skipped with one warning.
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("code", out var c)
                || c.ValueKind != JsonValueKind.Number || !c.TryGetInt64(out var codeL)
                || !FixActions.TryGetValue(SignedBlob.Str(e, "action"), out var act))
            { warnings?.Add("fix skipped"); continue; }
            int code = (int)codeL;
            // For a repeated code the first rule wins, with no warning.
            if (rules.Any(x => x.Code == code)) continue;
            rules.Add(new PrinterFixRule
            {
                Code = code,
                Action = act,
                // Bound the overlay text so a misbehaving catalogue cannot blow the layout; the UI falls back
                // to the device's own prose when these are empty.
                Vi = Cut(SignedBlob.Str(e, "vi")),
                En = Cut(SignedBlob.Str(e, "en")),
                HintVi = Cut(SignedBlob.Str(e, "hint_vi")),
                HintEn = Cut(SignedBlob.Str(e, "hint_en")),
            });
            // Checked after the add, so at most 200 rules are kept.
            if (rules.Count >= 200) break; // no catalogue needs more; stop pathological input.
        }
        return rules;
        // Each text keeps only its first 400 characters.
        static string Cut(string s) => s.Length <= 400 ? s : s[..400];
    }

    /// <summary>The rule that applies to a finished run. Only a NON-ZERO code can pick a rule — a zero exit is
    /// not a failure and the UI never routes one through, so this never remediates a success.</summary>
    public static PrinterFixRule? FixFor(IReadOnlyList<PrinterFixRule>? rules, int exitCode)
        => rules?.FirstOrDefault(x => x.Code == exitCode && exitCode != 0);

    /// <summary>Signed field, optional for older catalogues. Only the literal string "scanner" buys the scanner list.</summary>
    private static bool IsScannerDevice(JsonElement e)
        => string.Equals(SignedBlob.Str(e, "device"), DeviceScanner, StringComparison.OrdinalIgnoreCase);

    private static List<string> Strs(JsonElement e, string name)
    {
        var list = new List<string>();
        // A missing or non-array property gives an empty list. Non-string and blank entries are
        // skipped, and the rest are trimmed.
        if (e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var v in a.EnumerateArray())
                if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                    list.Add(v.GetString()!.Trim());
        return list;
    }

    private static PrinterDriver? ParseDriver(JsonElement e, out string bad)
    {
        bad = "";
        if (e.ValueKind != JsonValueKind.Object) { bad = "not object"; return null; }
        var d = new PrinterDriver
        {
            Id = SignedBlob.Str(e, "id"),
            Brand = SignedBlob.Str(e, "brand"),
            Title = SignedBlob.Str(e, "title"),
            Version = SignedBlob.Str(e, "version"),
            Os = Strs(e, "os").Select(s => s.ToLowerInvariant()).ToList(),
            Arch = SignedBlob.Str(e, "arch").ToLowerInvariant(),
            Kind = SignedBlob.Str(e, "kind"),
            Url = SignedBlob.Str(e, "url"),
            Hosts = Strs(e, "hosts"),
            Sha256 = SignedBlob.Str(e, "sha256").ToLowerInvariant(),
            Size = SignedBlob.Num(e, "size"),
            SignerCn = SignedBlob.Str(e, "signer_cn"),
            SilentArgs = SignedBlob.Str(e, "silent_args"),
            InfDriverNames = Strs(e, "inf_driver_names"),
            Universal = e.TryGetProperty("universal", out var uv) && uv.ValueKind == JsonValueKind.True,
            Tested = e.TryGetProperty("tested", out var tv) && tv.ValueKind == JsonValueKind.True,
            SourcePage = SignedBlob.Str(e, "source_page"),
            MirrorUrl = SignedBlob.Str(e, "mirror_url"),
            MirrorHosts = Strs(e, "mirror_hosts"),
            Scanner = IsScannerDevice(e),
        };
        // A missing/unknown device value reads as printer → d.Scanner stays false.
        if (e.TryGetProperty("resolve", out var rv) && rv.ValueKind == JsonValueKind.Object)
            d.Resolve = new PrinterDriverResolve
            {
                Type = SignedBlob.Str(rv, "type"),
                Page = SignedBlob.Str(rv, "page"),
                FileHosts = Strs(rv, "file_hosts"),
                Want = SignedBlob.Str(rv, "want").ToLowerInvariant(), // optional: the device this resolves into
            };

        // Ids are 3 to 80 lowercase letters, digits and hyphens. Uppercase is refused, not folded.
        if (!IdRx.IsMatch(d.Id)) { bad = "id"; return null; }
        // Kind is compared case-sensitively.
        if (d.Kind != KindExe && d.Kind != KindZipInf && d.Kind != KindExeSfxInf) { bad = d.Id + ": kind"; return null; }
        // Arch was lower-cased above, so "X64" is accepted as "x64".
        if (!Arches.Contains(d.Arch)) { bad = d.Id + ": arch"; return null; }
        // Empty is allowed for resolver drivers, whose links rotate. A non-empty pin must be well-formed.
        if (!string.IsNullOrEmpty(d.Sha256) && !ShaRx.IsMatch(d.Sha256)) { bad = d.Id + ": sha256"; return null; }
        // A driver whose signer is checked must name the expected signer.
        if (d.NeedsSigner && d.SignerCn.Length == 0) { bad = d.Id + ": signer_cn"; return null; }

        // A resolver needs a known type, at least one file host and an absolute page URL. A
        // zip_inf package cannot use one.
        if (d.Resolve != null)
        {
            // A catalogue that names a resolver must give us somewhere to GO; without the page list and the
            // index file's host the resolver could only ever land on a link we then refuse anyway.
            if (d.Resolve.Type != ResolveEpson && d.Resolve.Type != ResolveBrother && d.Resolve.Type != ResolveDirect ||
                d.Resolve.FileHosts.Count == 0 ||
                !Uri.TryCreate(d.Resolve.Page, UriKind.Absolute, out var bp) ||
                !SoftwareCatalogParser.HostAllowed(d.Resolve.Page, [bp.IdnHost]) ||
                d.Kind == KindZipInf)
            { bad = d.Id + ": resolve"; return null; }
        }
        else
        {
            // A static driver must come from its own allow-list and carry a pin.
            if (!SoftwareCatalogParser.HostAllowed(d.Url, d.Hosts)) { bad = d.Id + ": url / hosts"; return null; }
            if (d.Sha256.Length == 0) { bad = d.Id + ": sha256 required"; return null; }
        }

        // The mirror triple is all-or-nothing AND its URL must clear its own allow-list — a host we were
        // never asked to trust is dropped, leaving the driver single-origin.
        if (d.MirrorUrl.Length > 0 && (d.Sha256.Length == 0 || !SoftwareCatalogParser.HostAllowed(d.MirrorUrl, d.MirrorHosts)))
        { d.MirrorUrl = ""; d.MirrorHosts.Clear(); }
        return d;
    }

    /// <summary>Upper-case, no whitespace — the form both sides of an hwid match are normalised to.</summary>
    public static string NormHwid(string? s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", "").ToUpperInvariant();

    /// <summary>Model-name normaliser: only [A-Z0-9] survives, so "Epson eCoTank ET-2800" and
    /// "EpsonecoTankET-2800" meet in the middle.</summary>
    public static string NormName(string? s) => System.Text.RegularExpressions.Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");

    /// <summary>
    /// Drop the vendor words a printer lists itself under from an ALREADY NORMALISED name. HP is the case
    /// that matters: its services report "Hewlett Packard HP LaserJet…" while the catalogue brand is "HP",
    /// so a name the user really owns would never reach the brand check. One leading token is all that is
    /// ever stripped, and never the whole name.
    /// </summary>
    private static string StripBrand(string norm, string? brand)
    {
        // Strips one leading brand token, and only when something is left after it. Example with
        // brand "X": "XET2800" becomes "ET2800", while "X" alone stays "X".
        var b = NormName(brand);
        // For this brand two spellings are tried, the longer first. The first one that matches
        // ends the search.
        if (b == "HP")
            foreach (var long_ in new[] { "HEWLETTPACKARD", "HP" })
                if (norm.StartsWith(long_, StringComparison.Ordinal) && norm.Length > long_.Length) return norm[long_.Length..];
        return b.Length > 0 && norm.StartsWith(b, StringComparison.Ordinal) && norm.Length > b.Length
            ? norm[b.Length..] : norm;
    }

    /// <summary>
    /// Match a device to the catalogue. Hardware id first (it is an exact fact from the driver store), then the
    /// vendor model string from the printer itself, then a plain name compare. Longest prefix wins in both, so
    /// "HP LaserJet101fw" beats the generic "HP LaserJet101" rule sitting above it.
    /// </summary>
    public static (PrinterModel? model, PrinterMatchKind kind) MatchModel(PrinterDriverCatalogData? c,
        IEnumerable<string> hardwareIds, string mdl, string brand, string name, bool? scanner = null)
    {
        if (c == null) return (null, PrinterMatchKind.None);
        // A null scanner takes models of both kinds; true or false keeps only that kind.
        var models = scanner is { } dev ? c.Models.Where(m => m.Scanner == dev).ToList() : c.Models;
        var ids = (hardwareIds ?? []).Select(NormHwid).Where(h => h.Length > 0).ToList();
        PrinterModel? best = null; int bestLen = 0;
        foreach (var m in models)
            foreach (var h in m.Hwids)
                if (h.Length > bestLen && ids.Any(id => id.StartsWith(h, StringComparison.Ordinal)))
                { best = m; bestLen = h.Length; }
        // A hardware-id match is returned without looking at mdl or name.
        if (best != null) return (best, PrinterMatchKind.HardwareId);

        var nm = NormName(mdl);
        if (nm.Length > 0)
        {
            // There are three tiers. First an exact normalised mdl. Then equality once the brand
            // prefix is stripped from both sides. Then the longest stripped catalogue key of at
            // least 4 characters that prefixes the stripped device string.
            var exact = models.FirstOrDefault(m => m.Mdl.Any(x => NormName(x) == nm))
                     ?? models.FirstOrDefault(m => m.Mdl.Any(x => StripBrand(NormName(x), m.Brand) == StripBrand(nm, m.Brand)))
                     ?? models.Select(m => (m, key: m.Mdl.Select(x => StripBrand(NormName(x), m.Brand)))).SelectMany(p => p.key.Select(k => (m: p.m, key: k)))
                              .Where(p => p.key.Length >= 4 && StripBrand(nm, p.m.Brand).StartsWith(p.key, StringComparison.Ordinal))
                              .OrderByDescending(p => p.key.Length).Select(p => p.m).FirstOrDefault();
            if (exact != null) return (exact, PrinterMatchKind.Mdl);
        }
        // The name is tried before mdl, and each goes through exact and then substring matching
        // before the next one is tried.
        foreach (var typed in new[] { name, mdl })
        {
            var n = NormName(typed);
            // Fewer than 3 normalised characters is too little to match on.
            if (n.Length < 3) continue;
            var bb = NormName(brand);
            // A model takes part when its brand matches the given brand, or already sits inside the name.
            var pool = models.Where(m => bb.Length == 0 || NormName(m.Brand).Length == 0
                || NormName(m.Brand) == bb || n.Contains(NormName(m.Brand)));
            var exact = pool.SelectMany(m => m.Names.Append(m.Model).Select(x => (m, key: StripBrand(NormName(x), m.Brand))))
                .FirstOrDefault(p => p.key.Length > 0 && (p.key == StripBrand(n, p.m.Brand) || p.key == n));
            // With no match the tuple is default, so its m is null.
            if (exact.m != null) return (exact.m, PrinterMatchKind.Name);
            var pre = pool.SelectMany(m => m.Names.Append(m.Model).Select(x => (m, key: StripBrand(NormName(x), m.Brand))))
                .Where(p => p.key.Length >= 4 && StripBrand(n, p.m.Brand).Contains(p.key))
                .OrderByDescending(p => p.key.Length).FirstOrDefault();
            if (pre.m != null) return (pre.m, PrinterMatchKind.Name);
        }
        return (null, PrinterMatchKind.None);
    }

    /// <summary>Suggestions while the user types a model — prefix beats substring, then A→Z on display text,
    /// stable across catalogue order.</summary>
    public static List<PrinterModel> Suggest(PrinterDriverCatalogData? c, string? typed, int max = 12, bool? scanner = null)
    {
        var q = NormName(typed);
        // A query with no letters or digits normalises to empty and returns nothing.
        if (c == null || q.Length == 0) return new List<PrinterModel>();
        // A model ranks 2 when one of its names starts with the query, with or without its brand.
        // It ranks 1 when a name merely contains the query, and 0 excludes it. Example with brand
        // "X": the query "et28" matches "XET2800" once "X" is stripped, so it ranks 2.
        return c.Models
            .Where(m => scanner is not { } dev || m.Scanner == dev)
            .Select(m => (m,
                rank: m.Names.Append(m.Model).Append(m.Display).Select(NormName)
                    .Max(x => x.StartsWith(q, StringComparison.Ordinal) ||
                              StripBrand(x, m.Brand).StartsWith(q, StringComparison.Ordinal) ? 2
                           : x.Contains(q) ? 1 : 0)))
            .Where(x => x.rank > 0)
            .OrderByDescending(x => x.rank)
            .ThenBy(x => x.m.Display, StringComparer.OrdinalIgnoreCase)
            .Take(max).Select(x => x.m).ToList();
    }

    /// <summary>The best driver a model has for this OS/arch — "Recommended" is a rendering label; this is selection.</summary>
    public static PrinterDriver? PickDriver(PrinterDriverCatalogData? c, PrinterModel? m, string os, string arch, bool? scanner = null)
    {
        if (c == null || m == null) return null;
        // Ids the catalogue lacks are dropped. An empty Os list means every OS, and "neutral" fits
        // every arch. Candidates are ordered non-universal first, then exact arch before neutral,
        // then the model's own list order. Example on x64 with [universal x64, specific neutral,
        // specific x64]: the specific x64 driver wins.
        return m.Drivers.Select((id, i) => (driver: c.Driver(id), order: i))
            .Where(x => x.driver != null && (x.driver.Os.Count == 0 || x.driver.Os.Contains(os))
                        && (x.driver.Arch == arch || x.driver.Arch == "neutral")
                        && (scanner is not { } dev || x.driver.Scanner == dev))
            .OrderBy(x => x.driver!.Universal == true ? 1 : 0)
            .ThenBy(x => x.driver!.Arch == arch ? 0 : 1)
            .ThenBy(x => x.order)
            .Select(x => x.driver).FirstOrDefault();
    }

    /// <summary>OS key the catalogue uses, from a build number — Windows 10 below 22000, Windows 11 at/above.</summary>
    public static string OsKey(int build) => build >= 22000 ? "win11" : "win10";

    /// <summary>
    /// Any architecture other than X86 and Arm64, including X64, maps to "x64".
    /// </summary>
    public static string ArchKey(System.Runtime.InteropServices.Architecture a) => a switch
    {
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => "x64",
    };

    /// <summary>
    /// Where to fetch a driver, in priority order: `url` (or the resolver's fresh link, supplied by the
    /// caller) first, then the mirror when the catalogue has one. Each candidate keeps its own allow-list.
    /// `useMirror` marks the mirror entry.
    /// </summary>
    public static List<(string url, List<string> hosts, bool useMirror)> Sources(PrinterDriver? d, string? resolvedUrl = null)
    {
        var list = new List<(string, List<string>, bool)>();
        if (d == null) return list;
        if (d.Resolve != null)
        {
            // A resolver driver without a freshly resolved link contributes no primary source. The
            // list may then hold only the mirror, or nothing.
            if (!string.IsNullOrEmpty(resolvedUrl)) list.Add((resolvedUrl, d.Resolve.FileHosts, false));
        }
        else list.Add((d.Url, d.Hosts, false));
        // The mirror is strictly a fallback AND strictly pinned — a mirror without a pin is refused,
        // because upgrading an unpinned miss from "broken primary" to "trusted secondary" would be wrong.
        if (d.MirrorUrl.Length > 0 && d.Sha256.Length > 0) list.Add((d.MirrorUrl, d.MirrorHosts, true));
        // The list order is the fallback order: primary first, mirror last.
        return list;
    }

    /// <summary>True when `CheckFile` must enforce the driver's signed size and SHA-256 pin — primary only for
    /// a resolver (its page links rotate), primary and mirror for every static driver.</summary>
    public static bool PinApplies(PrinterDriver d, bool fromMirror) => d.Sha256.Length > 0 && (fromMirror || d.Resolve == null);

    /// <summary>
    /// These exit codes count as the OS refusing the installer, and RetryAfter never retries them.
    /// </summary>
    public static bool IsSignatureBlockExit(int exitCode) => exitCode is -536870353 or -2146762487 or -2146762496 or -536870329;

    /// <summary>Map an exit code to a retry plan — decision logic we can test without running real installers.</summary>
    public static RetryKind RetryAfter(PrinterDriverError e, int exitCode = 0,
        IReadOnlyList<PrinterFixRule>? rules = null)
    {
        // A network error means retry before any catalogue rule is consulted. Rules only ever
        // apply to InstallFailed.
        if (e == PrinterDriverError.Network) return RetryKind.Retry; // connection dropped mid-transfer
        if (e != PrinterDriverError.InstallFailed) return RetryKind.None;
        // A catalogue rule for this exact code wins. A signed rule can reword a prompt or add a hint
        // but can never run anything: the action is an enum and its commands are ours.
        var rule = FixFor(rules, exitCode);
        // A catalogue rule is checked before the built-in codes, so it can override the handling
        // of 1618, 1602 or 1223.
        if (rule != null) return rule.Action;
        if (exitCode == 1618)
            return RetryKind.WaitMsiThenRetry;       // another installer was busy (MSI 1618)
        if (exitCode == 1602 || exitCode == 1223 || IsSignatureBlockExit(exitCode))
            return RetryKind.None;                   // user/admin cancelled or OS refused — retry won't help
        // Every other InstallFailed code lands here. That includes exit code 0, because FixFor
        // never matches 0.
        return RetryKind.RepairThenRetry;            // damaged/partial installer → repair then retry
    }

    /// <summary>Network failures deserve the mirror; a hash/host/signer refusal never does — a tampered
    /// copy must not be laundered into a trusted one by falling through to it.</summary>
    public static bool ShouldTryMirror(PrinterDriverError e) => e is PrinterDriverError.Network or PrinterDriverError.NotFound;

    /// <summary>
    /// Size + SHA-256 pin before anything executes, then signature and signer. The pin is enforced wherever
    /// it applies: the mirror is a convenience, never a second root of trust. The verdict names the
    /// file — the caller falls through to the next source instead of failing the whole job on one bad copy.
    /// </summary>
    public static PrinterDriverError CheckFile(PrinterDriver d, string actualSha, long actualSize,
                                               SignatureCheck? sig, bool fromMirror = false)
    {
        // A resolver's primary link has no pin to check, so it goes straight to the signer check.
        // For such a file that check is the only content gate.
        if (PinApplies(d, fromMirror))
        {
            // A size of 0 or less means the catalogue declared none, and only the hash is
            // compared.
            if (d.Size > 0 && actualSize != d.Size) return PrinterDriverError.SizeMismatch;
            // The pin was lower-cased at parse time, so only the measured hash needs lowering. A
            // null hash never matches.
            if (!string.Equals(d.Sha256, (actualSha ?? "").ToLowerInvariant(), StringComparison.Ordinal))
                return PrinterDriverError.HashMismatch;
        }
        else if (d.Resolve == null)
            return PrinterDriverError.HashMismatch; // no pin, and nothing rotates the URL — refuse, don't guess

        if (d.NeedsSigner)
        {
            // The order sets the message. No signature at all is Unsigned, and a signature that is
            // not trusted or reports a failure is BadSignature. Only a signature that passes both
            // is compared against the expected signer.
            if (sig == null || sig.Failure == SignatureFailure.NoSignature) return PrinterDriverError.Unsigned;
            if (!sig.Trusted || sig.Failure != SignatureFailure.None) return PrinterDriverError.BadSignature;
            if (!SignerOk(sig.Subject, d.SignerCn)) return PrinterDriverError.SignerMismatch;
        }
        return PrinterDriverError.None;
    }

    /// <summary>
    /// The signer name the catalogue pins. An entry containing `=` is a full distinguished name and is matched
    /// as one; an entry without `=` is compared to the signer's common name.
    /// </summary>
    public static bool SignerOk(string? subject, string? expected)
    {
        // An empty expected signer never matches, so a driver that needs a signer can only pass
        // with a named one.
        if (string.IsNullOrWhiteSpace(expected)) return false;
        // Without '=' the expected value is trimmed and compared case-insensitively to the common
        // name alone.
        if (!expected.Contains('='))
            return string.Equals(SoftwareInstallEngine.CommonName(subject), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        return SoftwareInstallEngine.SignerMatches(subject, expected);
    }

    public static string ErrorText(PrinterDriverError e) => e switch
    {
        PrinterDriverError.None => L("Xong.", "Done."),
        PrinterDriverError.HostNotAllowed => L("Link tải không thuộc máy chủ được phép — đã chặn.", "Download link is not on an allowed host — blocked."),
        PrinterDriverError.Network => L("Không tải được (mạng / máy chủ hãng lỗi).", "Download failed (network / vendor server error)."),
        PrinterDriverError.NotFound => L("Máy chủ hãng báo không còn tệp (404).", "The vendor server no longer has the file (404)."),
        PrinterDriverError.NotAnInstaller => L("Máy chủ trả trang web thay vì tệp driver.", "The server returned a web page instead of the driver file."),
        PrinterDriverError.SizeMismatch => L("Cỡ tệp tải về không khớp danh mục — đã xoá.", "Downloaded file size does not match the catalog — deleted."),
        PrinterDriverError.HashMismatch => L("Mã SHA-256 không khớp danh mục — tệp có thể bị sửa, đã xoá.", "SHA-256 does not match the catalog — the file may be tampered, deleted."),
        PrinterDriverError.Unsigned => L("Bộ cài không có chữ ký số — đã chặn.", "Installer is not digitally signed — blocked."),
        PrinterDriverError.BadSignature => L("Chữ ký số của bộ cài không hợp lệ — đã chặn.", "Installer signature is not valid — blocked."),
        PrinterDriverError.SignerMismatch => L("Bộ cài không do đúng hãng ký — đã chặn.", "Installer is not signed by the expected vendor — blocked."),
        PrinterDriverError.NoLink => L("Không tìm thấy link tải trên trang hãng.", "No download link found on the vendor page."),
        PrinterDriverError.UnsafeArchive => L("Tệp nén có đường dẫn không an toàn — đã chặn.", "Archive contains unsafe paths — blocked."),
        PrinterDriverError.NoInf => L("Gói driver không có tệp INF.", "The driver package has no INF file."),
        PrinterDriverError.InstallFailed => L("Cài driver không thành công.", "Driver installation failed."),
        PrinterDriverError.Cancelled => L("Đã dừng.", "Stopped."),
        PrinterDriverError.NotElevated => L("Cần chạy EVVOVO bằng quyền quản trị để cài driver.", "Run EVVOVO as administrator to install drivers."),
        _ => L("Loại driver này chưa hỗ trợ cài tự động.", "This driver type cannot be installed automatically yet."),
    };

    /// <summary>
    /// The first link on a vendor page whose HOST is allow-listed, an .exe before a .zip. Vendor links rotate,
    /// so a pinned URL goes stale while the same file keeps being served. We never invent a link: it only
    /// counts if it sits in the page, on a host we were authorised to trust.
    /// </summary>
    public static string ExtractResolvedLink(string? html, string pageUrl, IReadOnlyCollection<string> fileHosts, string? want = null)
    {
        // An empty page or a page URL that is not absolute yields "", the same result as finding
        // no link.
        if (string.IsNullOrEmpty(html) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var baseUri)) return "";
        // `want` is OPTIONAL and absent on every catalogue older than the device split: the old
        // behaviour — accept any download link on the page — is then unchanged, so nothing already
        // published can be refused by a build that learned the new field (forward compatibility).
        var scan = WantsScanner(want);
        var raw = new List<string>();
        foreach (System.Text.RegularExpressions.Match m in AttrUrlRx.Matches(html))
            if (!scan || ScanLink(html, m)) raw.Add(m.Groups[1].Value);
        foreach (System.Text.RegularExpressions.Match m in BareUrlRx.Matches(html))
            if (!scan || ScanLink(html, m)) raw.Add(m.Value);

        // Dedup keeps the FIRST occurrence position, so the link the page lists first still wins a tie.
        var strict = new List<string>();
        foreach (var r in raw)
        {
            // Decoding turns "&amp;" back into "&" before the URL is parsed. Relative links are
            // resolved against the page URL.
            var u = System.Net.WebUtility.HtmlDecode(r).Trim();
            if (!Uri.TryCreate(baseUri, u, out var abs)) continue;
            var s = abs.AbsoluteUri;
            // The allow-list is applied to the resolved absolute URL, so a relative link inherits
            // the page host and that host must still be in fileHosts.
            if (SoftwareCatalogParser.HostAllowed(s, fileHosts) && !strict.Contains(s)) strict.Add(s);
        }
        static bool Exe(string u) => new Uri(u).AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        static bool Zip(string u) => new Uri(u).AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        // Any .exe beats every .zip, whatever their page order, and links ending in neither are
        // ignored. A query string does not affect this, because only AbsolutePath is compared.
        return strict.FirstOrDefault(Exe) ?? strict.FirstOrDefault(Zip) ?? "";
    }

    // --- INF package -------------------------------------------------------------------------------

    /// <summary>Extract a zip INF package safely — path traversal refused before any bytes land.</summary>
    public static PrinterDriverError ExtractZip(string zipFile, string dir)
    {
        try
        {
            using var z = ZipFile.OpenRead(zipFile);
            // Decompression can dwarf the download: check the whole manifest before it writes anything, and
            // bound the count so a crafted manifest can't pin the extractor forever (SonarCloud guard).
            if (z.Entries.Count > 20_000 || z.Entries.Sum(e => e.Length) > 4294967296L) return PrinterDriverError.UnsafeArchive;
            var targets = new List<(ZipArchiveEntry entry, string target)>();
            foreach (var e in z.Entries)
            {
                // Every entry is validated before the first write, so one bad path anywhere in the
                // archive leaves nothing extracted.
                if (!SoftwareInstallEngine.SafeEntryTarget(dir, e.FullName, out var target)) return PrinterDriverError.UnsafeArchive;
                targets.Add((e, target));
            }
            foreach (var (entry, target) in targets)
            {
                // Directory entries end with a separator and carry no data, so they only create
                // the folder.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // An existing file, or a second entry with the same name, throws IOException
                    // here, and the package is reported as InstallFailed.
                    entry.ExtractToFile(target, overwrite: false); // CreateNew semantics — no silent overwrite across a symlink swap
                }
            }
            // An INF archive that extracted cleanly but carries no .inf files is not a driver package — refusing it
            // here keeps the wizard from treating a stray archive as installable.
            return Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).Any() ? PrinterDriverError.None : PrinterDriverError.NoInf;
        }
        catch (InvalidDataException) { return PrinterDriverError.UnsafeArchive; }
        catch (IOException) { return PrinterDriverError.InstallFailed; }
        catch (UnauthorizedAccessException) { return PrinterDriverError.InstallFailed; }
    }

    /// <summary>
    /// The next page to follow from a vendor driver page: the first https link on the same host whose path
    /// names DriverDownloadInfo. What it lands on is still fetched allow-listed.
    /// </summary>
    public static string NextResolvePage(string? html, string pageUrl, string? want = null)
    {
        if (string.IsNullOrEmpty(html) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var baseUri)) return "";
        var scan = WantsScanner(want);
        foreach (System.Text.RegularExpressions.Match m in AttrUrlRx.Matches(html))
        {
            if (scan && !ScanLink(html, m)) continue;
            // Only https links on exactly the page's host qualify. The first one in page order
            // whose path contains DriverDownloadInfo is returned.
            if (Uri.TryCreate(baseUri, System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Trim(), out var abs) &&
                abs.Scheme == Uri.UriSchemeHttps && string.Equals(abs.IdnHost, baseUri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
                abs.AbsolutePath.IndexOf("DriverDownloadInfo", StringComparison.OrdinalIgnoreCase) >= 0)
                return abs.AbsoluteUri;
        }
        return "";
    }

    /// <summary>`want` = the device this resolver is asked to find. Absent <see cref="DeviceScanner"/> keeps
    /// the pre-existing lookup byte for byte.</summary>
    private static bool WantsScanner(string? want) => string.Equals(want, DeviceScanner, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the link itself mentions "scan", or the anchor text after it — up to its closing
    /// `&lt;/a&gt;`, at most 400 chars on — does.</summary>
    private static bool ScanLink(string html, System.Text.RegularExpressions.Match m)
    {
        // m.Value is the whole match. For an attribute match it includes the attribute name and
        // quotes; for a bare URL it is just the URL.
        if (m.Value.IndexOf("scan", StringComparison.OrdinalIgnoreCase) >= 0) return true;

        int a = m.Index + m.Length;
        // The window is the next 400 characters or the rest of the page, whichever is shorter, so
        // the count never runs past the end of the string. If there is no "</a>" in the window,
        // the anchor text does not count.
        int end = html.IndexOf("</a>", a, Math.Min(400, html.Length - a), StringComparison.OrdinalIgnoreCase);
        // end == a means the anchor closes at once, with no text to inspect.
        return end > a && html.IndexOf("scan", a, end - a, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Fetch a vendor page's text, following hops through the same host allow-list as downloads — the Epson
    /// resolver needs its DownloadInfo URL, which the site serves through a handful of redirects.
    /// </summary>
    public static async Task<(PrinterDriverError err, string? html)> GetPageAsync(HttpClient http, string url,
        IReadOnlyCollection<string>? hosts, CancellationToken ct)
    {
        // 2 MiB is 2,097,152 bytes.
        const long Cap = 2L * 1024 * 1024;
        var (err, resp) = await FollowAsync(http, url, hosts, ct).ConfigureAwait(false);
        // Failure returns an empty string, never null, so callers can pass the text straight to
        // the link extractors.
        if (err != PrinterDriverError.None) return (err, "");
        using (resp!)
        {
            // An oversized page is reported as NoLink, not Network, so it is not treated as a
            // transient failure.
            if (resp!.Content.Headers.ContentLength is > Cap) return (PrinterDriverError.NoLink, ""); // a page that large is not a page we wanted
            using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[81920]; int n;
            while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
            {
                // Checked before the write, so the buffer never holds more than 2 MiB, even when
                // Content-Length was absent or understated.
                if (ms.Length + n > Cap) return (PrinterDriverError.NoLink, "");
                ms.Write(buf, 0, n);
            }
            // GetBuffer avoids a copy. Its tail beyond Length is spare capacity, hence the
            // explicit count. The body is always decoded as UTF-8, whatever charset the server
            // names.
            return (PrinterDriverError.None, Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
        }
    }

    /// <summary>
    /// Stream an allow-listed download with hard size ceilings — used by both the primary source and
    /// the mirror, since a mirror is a LAST resort, not a trust bypass.
    /// </summary>
    public static async Task<PrinterDriverError> DownloadAsync(HttpClient http, string url, IReadOnlyCollection<string> hosts,
        string dest, long expectedSize, IProgress<double>? progress, CancellationToken ct)
    {
        var (f, resp) = await FollowAsync(http, url, hosts, ct).ConfigureAwait(false);
        if (f != PrinterDriverError.None) return f;
        using (resp!)
        {
            var total = resp!.Content.Headers.ContentLength ?? (expectedSize > 0 ? expectedSize : (long?)null);
            var cap = expectedSize > 0 ? expectedSize : MaxDownloadBytes;
            // The cap is the signed size when one is known, else 1 GiB (1,073,741,824 bytes). A
            // declared length over the cap is refused before any body is read. With no
            // Content-Length and no signed size, the streaming check below is the only limit.
            if (total is > 0 && total > cap) return PrinterDriverError.SizeMismatch;
            try
            {
                using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // CreateNew throws if dest already exists, and that surfaces as Network, so the
                // caller must hand in a fresh path. Early returns leave any partial file behind
                // for the caller to delete.
                using var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buf = new byte[81920];
                long done = 0; bool sniffed = false;
                while (true)
                {
                    int n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false);
                    if (n <= 0) break;
                    // Only the first chunk is sniffed, and only its first 64 bytes. An HTML error
                    // page served with status 200 is refused before a byte is written.
                    if (!sniffed) { sniffed = true; if (SoftwareInstallEngine.LooksLikeHtml(buf, Math.Min(n, HtmlSniffBytes))) return PrinterDriverError.NotAnInstaller; }
                    done += n;
                    // The running total is checked before the write, so the file never grows past
                    // the cap. Example: cap 1,000 and chunks of 600. The second chunk brings done
                    // to 1,200 and is not written.
                    if (done > cap) return PrinterDriverError.SizeMismatch;
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    // Progress is reported only when a total is known. It is clamped to 1.0 in
                    // case the body outruns Content-Length.
                    if (total is > 0) progress?.Report(Math.Min(1.0, (double)done / total.Value));
                }
                // An empty 200 body counts as a network failure, so the mirror is still tried.
                if (done == 0) return PrinterDriverError.Network;
                return PrinterDriverError.None;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return PrinterDriverError.Cancelled; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
            { return PrinterDriverError.Network; }
        }
    }

    /// <summary>
    /// Returns an open response only for a 200. Every other outcome returns null together with the
    /// error.
    /// </summary>
    private static async Task<(PrinterDriverError err, HttpResponseMessage? resp)> FollowAsync(
        HttpClient http, string url, IReadOnlyCollection<string>? hosts, CancellationToken ct)
    {
        string cur = url;
        for (int hop = 0; ; hop++)
        {
            if (!SoftwareCatalogParser.HostAllowed(cur, hosts)) return (PrinterDriverError.HostNotAllowed, null);
            // Hop 0 is the first request, so up to MaxRedirects (5) redirects are followed and the
            // sixth Location is refused. The host check runs before this one, so every URL,
            // including the final one, must be on the allow-list.
            if (hop > MaxRedirects) return (PrinterDriverError.Network, null);
            HttpResponseMessage resp;
            try
            {
                // ResponseHeadersRead lets DownloadAsync and GetPageAsync check Content-Length and
                // stream the body under their own caps, instead of buffering it here.
                resp = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, cur),
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return (PrinterDriverError.Cancelled, null); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
            { return (PrinterDriverError.Network, null); }
            var code = (int)resp.StatusCode;
            // Every hop is sent as a fresh GET, whatever the redirect code.
            if (code is 301 or 302 or 303 or 307 or 308)
            {
                var loc = resp.Headers.Location; resp.Dispose();
                if (loc == null) return (PrinterDriverError.Network, null);
                // A relative Location is resolved against the URL that returned it, not the
                // starting URL, so "/dl/a.exe" after a hop to another allowed host stays on that
                // host.
                cur = new Uri(new Uri(cur), loc).AbsoluteUri;
                continue;
            }
            // 404 and 410 both mean the file is gone. That still lets the mirror be tried.
            if (code is 404 or 410) { resp.Dispose(); return (PrinterDriverError.NotFound, null); }
            // Only a plain 200 is accepted. Any other status, including 204 or 206, is reported as
            // Network, and ShouldTryMirror then moves on to the mirror.
            if (code != 200) { resp.Dispose(); return (PrinterDriverError.Network, null); }
            return (PrinterDriverError.None, resp);
        }
    }
}
