/*
 * Decides how a signed catalog version of type Winget gets installed: through the winget command
 * line, as a direct download checked against the signed SHA-256, or not at all. PlanAsync checks
 * the hash and fetches the manifest. It probes the local installer cache only when the manifest is
 * not Ok, then passes everything to Decide. Decide first looks for manifest installers with the
 * exact signed hash; otherwise its offline branches depend on whether the manifest was NotFound,
 * whether winget is available and whether the row is fully pinned. Direct builds every direct
 * outcome as a fresh SoftwareVersion with an ordered source list, and FallBackToWinget lets the
 * caller retry through winget after certain failures.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Winget install path routing for a signed version.</summary>
public static class WingetRoute
{
    /// <summary>Sentinel fallback host for cache-only direct-install decisions.</summary>
    public const string CacheOnlyHost = "winget-pinned.invalid";

    /// <summary>
    /// Checks run in a fixed order: row type and hash first, then the manifest path, then the
    /// offline paths; each early exit returns a finished decision.
    /// </summary>
    public static WingetRouteDecision Decide(SoftwarePackage? pkg, SoftwareVersion? signed, WingetManifest? manifest, InstallerKind cachedKind, bool upgrade, bool wingetAvailable = false)
    {
        // A null or non-winget row goes straight to the winget CLI with code "not-winget"; no
        // direct install is considered.
        if (pkg == null || signed == null || signed.Type != InstallerType.Winget)
            return Cli("not-winget");
        // The trimmed, lowercased hash is the value tested by Hex64 and compared with the manifest
        // installer hashes.
        var sha = (signed.Sha256 ?? "").Trim().ToLowerInvariant();
        if (!Hex64.IsMatch(sha))
            return Cli("no-signed-hash");
        // A missing manifest is treated as Unavailable, so the offline branch runs with removed
        // false.
        manifest ??= WingetManifest.Of(WingetManifestState.Unavailable);
        var version = signed.Version;
        // A full pin needs a non-broken HTTPS URL, a non-empty AllowedHosts list that admits that
        // URL, a signer subject and a valid hash.
        var pinned = HasFullPin(signed);

        if (manifest.State == WingetManifestState.Ok)
        {
            // Only installers with the exact signed hash qualify. An approved-arch installer sorts
            // before Neutral, which sorts before any other arch. Scope breaks ties only when
            // signed.Scope is non-empty.
            var pick = manifest.Installers.Where(i => i.Sha256 == sha)
                .OrderBy(i => ArchOrder(i.Architecture, signed.Arch))
                .ThenBy(i => signed.Scope.Length > 0 && i.Scope == signed.Scope ? 0 : 1)
                .FirstOrDefault();
            // No hash match but fully pinned: install directly from the pinned sources with
            // wingetAllowed false, so FallBackToWinget will refuse a retry.
            if (pick == null && pinned)
                return PinDirect(pkg, signed, cachedKind, upgrade, false, "pinned-manifest-drift");
            // Unpinned with no hash match: the install is blocked rather than taking whatever
            // winget would serve.
            if (pick == null)
                return Block("hash-mismatch",
                    $"Bản {version} trên winget không khớp mã băm SHA-256 đã duyệt — QA98 không cài (không chuyển sang bản mới nhất). Báo quản trị danh mục kiểm tra.",
                    $"Version {version} on winget does not match the approved SHA-256 hash — QA98 will not install it (no fallback to the latest version). Ask the catalog admin to check.");
            // An installer type that Map cannot translate goes to the CLI, with a note that the
            // hash did match.
            var mapped = WingetManifestSource.Map(pick.InstallerType);
            (InstallerType Type, InstallerKind Kind) map;
            if (mapped.HasValue) map = mapped.Value;
            else return Cli("type-unsupported:" + pick.InstallerType, true);
            // A direct install is only built when the row names a signer subject.
            if (string.IsNullOrWhiteSpace(signed.SignerSubject))
                return Cli("no-signed-signer", true);
            // Passing pinned as pinFirst puts the pinned URL ahead of the manifest URL in the
            // source list.
            var direct = Direct(pkg, signed, map.Type, map.Kind, pick.Url, upgrade, true, "manifest", pinned);
            // The manifest's switches are copied onto the new version, filtered according to the
            // mapped type.
            ApplySwitches(direct.Pinned, pick);
            return direct;
        }

        // Manifest removed or unreachable: offline direct install from cache/fallbacks with the signed hash.
        var cache = cachedKind is InstallerKind.Inno or InstallerKind.Nsis or InstallerKind.Msi or InstallerKind.Burn
            ? cachedKind
            : (SignedSources(signed).Any(s => s.Status != SourceStatus.Broken && Ext(s.Url) == ".msi") ? InstallerKind.Msi : InstallerKind.None);
        // cache, set just above, is the cached kind if it is Inno, Nsis, Msi or Burn; otherwise it
        // is Msi when any non-broken signed source ends in .msi, else None. Only NotFound counts
        // as removed; Unavailable is treated as an outage.
        bool removed = manifest.State == WingetManifestState.NotFound;
        // A fallback counts only if it is not broken and its URL passes its own allowed hosts.
        bool hasFb = signed.Fallbacks.Any(f => f.Status != SourceStatus.Broken && SoftwareCatalogParser.HostAllowed(f.Url, f.AllowedHosts));
        // The manifest is unreachable but winget exists and a usable fallback and signer are
        // present: install directly but keep winget as a retry.
        if (!removed && wingetAvailable && hasFb && !string.IsNullOrWhiteSpace(signed.SignerSubject))
        {
            if (pinned) return PinDirect(pkg, signed, cachedKind, upgrade, true, "pinned-offline-signed-fallback");
            // With nothing cached, MSI is chosen only if a fallback URL, not the primary one, ends
            // in .msi; otherwise it is Exe with kind None.
            var fb = cache == InstallerKind.None
                ? (signed.Fallbacks.Any(f => f.Status != SourceStatus.Broken && Ext(f.Url) == ".msi") ? InstallerKind.Msi : InstallerKind.None)
                : cache;
            return Direct(pkg, signed, fb == InstallerKind.Msi ? InstallerType.Msi : InstallerType.Exe, fb, null, upgrade, true, "offline-signed-fallback");
        }
        // Winget is present but nothing else qualifies: without a manifest there are no switches,
        // so the CLI handles the install.
        if (!removed && wingetAvailable)
            return Cli(pinned ? "pinned-offline-no-switches" : "offline-no-switches");
        // At this point winget is unavailable or the manifest was removed; a removed manifest also
        // forbids a winget retry.
        if (pinned) return PinDirect(pkg, signed, cachedKind, upgrade, !removed, removed ? "pinned-removed" : "pinned-offline");
        // No usable kind or no signer leaves nothing to verify against, so the CLI gets the job
        // with a code telling removed from unavailable.
        if (cache == InstallerKind.None || string.IsNullOrWhiteSpace(signed.SignerSubject))
            return Cli(removed ? "removed-no-source" : "manifest-unavailable");
        var t = cache == InstallerKind.Msi ? InstallerType.Msi : InstallerType.Exe;
        // Cached Inno, Nsis and Burn installers are all installed as Exe; a winget retry is
        // allowed only when the manifest was not removed.
        return Direct(pkg, signed, t, cache, null, upgrade, !removed, removed ? "removed" : "offline");
    }

    /// <summary>True when a failed direct attempt may try the original winget route.</summary>
    public static bool FallBackToWinget(WingetRouteDecision? d, SoftwareInstallError? err) =>
        d != null && d.Kind == WingetRouteKind.DirectPinned && d.WingetAllowed &&
        (err is SoftwareInstallError.ReleaseTypeNotApproved or SoftwareInstallError.WingetSwitchesRequired
            or SoftwareInstallError.PackageAlreadyInstalled or SoftwareInstallError.ProgressSwitchesUnavailable
            or SoftwareInstallError.DownloadTimedOut);

    /// <summary>Fetch the manifest and map it to a decision (hash, arch, type, scope preference).</summary>
    public static async System.Threading.Tasks.Task<WingetRouteDecision> PlanAsync(
        System.Net.Http.HttpClient http, SoftwarePackage pkg, SoftwareVersion signed,
        IEnumerable<string> cacheRoots, bool upgrade, System.Threading.CancellationToken ct, bool wingetAvailable = false)
    {
        // These are the same checks Decide makes, so invalid rows skip the network fetch and get
        // Decide's CLI result.
        if (pkg == null || signed == null || signed.Type != InstallerType.Winget || !Hex64.IsMatch((signed.Sha256 ?? "").Trim().ToLowerInvariant()))
            return Decide(pkg, signed, null, InstallerKind.None, upgrade, wingetAvailable);
        var manifest = await WingetManifestSource.FetchAsync(http, signed.WingetId, signed.Version, ct).ConfigureAwait(false);
        // The Ok branch only sees None; the disk is probed only for the offline paths.
        var cached = manifest.State == WingetManifestState.Ok ? InstallerKind.None : CachedKind(cacheRoots, signed.Sha256);
        return Decide(pkg, signed, manifest, cached, upgrade, wingetAvailable);
    }

    /// <summary>Kind of a verified cached installer (by its own SHA) for the offline-removed path.</summary>
    public static InstallerKind CachedKind(IEnumerable<string> roots, string sha256)
    {
        // A null roots list is treated as empty, and blank entries are skipped; roots are tried in
        // order.
        foreach (var root in (roots ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrEmpty(r)))
        {
            // Any exception for one root is swallowed and the next root is tried.
            try
            {
                // Within a root, an MSI with the hash wins over an EXE.
                var msi = InstallerCache.PathFor(root, sha256, ".msi");
                if (msi != null && File.Exists(msi)) return InstallerKind.Msi;
                var exe = InstallerCache.PathFor(root, sha256, ".exe");
                if (exe != null && File.Exists(exe))
                {
                    // An EXE counts only when detected as Inno, Nsis or Burn; any other EXE moves
                    // the search on to the next root.
                    var kind = SoftwareInstallEngine.DetectExeKind(exe) switch
                    {
                        SoftwareInstallEngine.ExeKind.Inno => InstallerKind.Inno,
                        SoftwareInstallEngine.ExeKind.Nsis => InstallerKind.Nsis,
                        SoftwareInstallEngine.ExeKind.Burn => InstallerKind.Burn,
                        _ => InstallerKind.None
                    };
                    if (kind != InstallerKind.None) return kind;
                }
            }
            catch { }
        }
        return InstallerKind.None;
    }

    /// <summary>
    /// With matched set, the code gets a suffix noting that the manifest hash matched the signed
    /// hash.
    /// </summary>
    private static WingetRouteDecision Cli(string code, bool matched = false) => new()
    { Kind = WingetRouteKind.WingetCli, Code = code + (matched ? " (manifest hash matches signed hash)" : "") };

    /// <summary>
    /// A block carries a Vietnamese message and an English message for display.
    /// </summary>
    private static WingetRouteDecision Block(string code, string vi, string en) => new()
    { Kind = WingetRouteKind.Blocked, Code = code, Vi = vi, En = en };

    private static int ArchOrder(string wingetArch, CpuArch approved)
    {
        var a = SoftwareCatalogParser.ParseArch(wingetArch);
        // The rank is 0 when the parsed arch equals the approved one, 1 for Neutral and 2
        // otherwise, so the lowest rank wins in Decide.
        return a == approved ? 0 : a == CpuArch.Neutral ? 1 : 2;
    }

    private static string Ext(string url)
    {
        return System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) ? Path.GetExtension(u.AbsolutePath).ToLowerInvariant() : "";
    }

    private static IEnumerable<FallbackSource> SignedSources(SoftwareVersion v)
    {
        // The row's own URL is yielded first, only when it is HTTPS, with its hosts and status;
        // then come the fallbacks in order.
        if (SoftwareCatalogParser.IsHttps(v.Url))
            yield return new FallbackSource { Url = v.Url, AllowedHosts = v.AllowedHosts, Status = v.Status };
        foreach (var f in v.Fallbacks)
            yield return f;
    }

    private static bool HasFullPin(SoftwareVersion v) =>
        v.Status != SourceStatus.Broken && SoftwareCatalogParser.IsHttps(v.Url)
        && v.AllowedHosts.Count > 0 && SoftwareCatalogParser.HostAllowed(v.Url, v.AllowedHosts)
        && !string.IsNullOrWhiteSpace(v.SignerSubject) && Hex64.IsMatch((v.Sha256 ?? "").Trim().ToLowerInvariant());

    /// <summary>Pinned row with its signed hash: always a direct install (pinned source, cache, or the whole fallback list).</summary>
    private static WingetRouteDecision PinDirect(SoftwarePackage pkg, SoftwareVersion s,
        InstallerKind cachedKind, bool upgrade, bool wingetAllowed, string code)
    {
        // MSI if the pinned URL ends in .msi or the cache holds an MSI; otherwise the cached kind
        // is kept only for Inno, Nsis or Burn.
        bool msi = Ext(s.Url) == ".msi" || cachedKind == InstallerKind.Msi;
        var kind = msi ? InstallerKind.Msi : (cachedKind is InstallerKind.Inno or InstallerKind.Nsis or InstallerKind.Burn ? cachedKind : InstallerKind.None);
        return Direct(pkg, s, msi ? InstallerType.Msi : InstallerType.Exe, kind, null, upgrade, wingetAllowed, code, pinFirst: true);
    }

    internal static void ApplySwitches(SoftwareVersion? v, WingetInstaller pick)
    {
        // Null switch results become empty lists, so later code always reads a list.
        if (v == null || pick == null) return;
        bool msi = v.Type == InstallerType.Msi;
        v.WingetSilent = WingetManifestSource.SafeSwitchTokens(pick.Silent, msi) ?? new List<string>();
        v.WingetSilentWithProgress = WingetManifestSource.SafeSwitchTokens(pick.SilentWithProgress, msi) ?? new List<string>();
        v.WingetCustom = WingetManifestSource.SafeSwitchTokens(pick.Custom, msi) ?? new List<string>();
    }

    private static WingetRouteDecision Direct(SoftwarePackage pkg, SoftwareVersion s, InstallerType type, InstallerKind kind,
        string? manifestUrl, bool upgrade, bool wingetAllowed, string code, bool pinFirst = false)
    {
        // Source order is the pinned URL, then the manifest URL, then the matching signed sources;
        // the first becomes the primary.
        var sources = new List<FallbackSource>();
        if (pinFirst && s.Status != SourceStatus.Broken)
            sources.Add(new FallbackSource { Url = s.Url, AllowedHosts = s.AllowedHosts, Status = s.Status });
        if (SoftwareCatalogParser.IsHttps(manifestUrl))
        {
            // When the row lists no hosts, the manifest URL's own host, with any trailing dot
            // removed, is the only allowed host.
            var hosts = s.AllowedHosts.Count > 0
                ? s.AllowedHosts
                : new List<string> { new System.Uri(manifestUrl!).IdnHost.TrimEnd('.') };
            sources.Add(new FallbackSource { Url = manifestUrl!, AllowedHosts = hosts, Status = SourceStatus.Healthy });
        }
        // Sources are kept only if their .msi-ness matches the chosen type, so for Exe a .msi
        // fallback is dropped but a URL with no extension stays; exact duplicate URLs are skipped.
        sources.AddRange(SignedSources(s).Where(f => f.Status != SourceStatus.Broken
            && (type == InstallerType.Msi) == (Ext(f.Url) == ".msi") && !sources.Any(x => string.Equals(x.Url, f.Url, System.StringComparison.Ordinal))));
        var ext = type == InstallerType.Msi ? ".msi" : ".exe";
        // With no sources at all, the primary becomes a Broken placeholder on CacheOnlyHost,
        // leaving the cached file as the only route.
        var primary = sources.Count > 0 ? sources[0]
            : new FallbackSource { Url = "https://" + CacheOnlyHost + "/setup" + ext, AllowedHosts = new List<string> { CacheOnlyHost }, Status = SourceStatus.Broken };
        // PerMachine is null on upgrade; otherwise Scope "machine" gives true, "user" gives false
        // and anything else gives null.
        var pinned = new SoftwareVersion
        {
            Version = s.Version, MinClientVersion = s.MinClientVersion, Arch = s.Arch, ArchRaw = s.ArchRaw,
            Type = type, TypeRaw = "WINGET_PINNED", Kind = kind, KindRaw = "",
            Url = primary.Url, AllowedHosts = primary.AllowedHosts, Status = primary.Status,
            Fallbacks = sources.Skip(1).ToList(),
            Sha256 = s.Sha256.Trim().ToLowerInvariant(), Size = s.Size,
            SignerSubject = s.SignerSubject, SignerThumbprint = s.SignerThumbprint,
            WingetId = s.WingetId, Scope = s.Scope, Detect = s.Detect, Detection = s.Detection,
            PerMachine = upgrade ? null : (s.Scope == "machine" ? true : (s.Scope == "user" ? false : (bool?)null))
        };
        return new WingetRouteDecision { Kind = WingetRouteKind.DirectPinned, Code = code, Pinned = pinned, Package = pkg, WingetAllowed = wingetAllowed };
    }

    /// <summary>
    /// Matches exactly 64 lowercase hex characters, which is why callers lowercase the hash first.
    /// </summary>
    private static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
}
