using System;
using System.Collections.Generic;
using System.Linq;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure decision/shaping rules for the Hub, so they can be
/// exercised without a window, catalog discovery or a machine scan.
/// </summary>
internal static class HubDecisionLogic
{
    // ── 1-1 + 1-6: duplicate merge & definite (WinGet-able) rule ────────────

    /// <summary>An approved manifest must beat an unapproved sibling with the same slug;
    /// otherwise lexicographic tie-break keeps the result deterministic. Returns true
    /// when the NEW rule should replace the already-kept one.</summary>
    public static bool PreferDuplicate(bool newApproved, string newSlug, bool oldApproved, string oldSlug)
    {
        // When exactly one side is approved, approval alone decides. The slug is only compared
        // between two approved rules or two unapproved rules.
        if (newApproved != oldApproved) return newApproved;
        // Ordinal compare, with a null slug treated as empty. The new rule wins only when its slug
        // sorts strictly first, so an equal slug keeps the rule already held. Example: "b" is kept
        // and "a" arrives, so "a" replaces it.
        return string.CompareOrdinal(newSlug ?? "", oldSlug ?? "") < 0;
    }

    /// <summary>A definite rule — a fixed MsiProductCode, or a Visual C++ catalog row.
    /// Rows that rely on a loose display-name match must NOT be trusted to be Installed/Not.</summary>
    public static bool DefiniteRule(DetectRule rule)
    {
        // A product code of only whitespace does not count. The Visual C++ name test runs only
        // when there is no product code, and its parsed parts are thrown away.
        return rule is not null &&
               (((rule.MsiProductCode ?? "").Trim().Length > 0) ||
                SoftwareDetectLogic.TryParseVcName(rule.DisplayName ?? "", out _, out _, out _));
    }

    /// <summary>Map the detect result for one row to the Hub's decision. NotInstalled is
    /// only trusted for a definite rule; anything else undecided stays Unknown.</summary>
    public static (HubDetectDecision Decision, string InstalledVersion) Decide(
        SoftwareDetectResult d, DetectRule rule)
    {
        if (d is null) return (HubDetectDecision.Unknown, "");
        // Every installed-type state maps to Installed with the trimmed version, which may be
        // empty. Only NotInstalled depends on the rule.
        switch (d.State)
        {
            case SoftwareInstallState.UpdateAvailable:
            case SoftwareInstallState.UpToDate:
            case SoftwareInstallState.Installed:
                return (HubDetectDecision.Installed, (d.InstalledVersion ?? "").Trim());
            case SoftwareInstallState.NotInstalled:
            {
                // Only a definite rule is trusted to report absence; otherwise stay Unknown.
                return DefiniteRule(rule)
                    ? (HubDetectDecision.NotInstalled, "")
                    : (HubDetectDecision.Unknown, "");
            }
            default:
                return (HubDetectDecision.Unknown, "");
        }
    }

    /// <summary>Version string the row should show, given the decision, the best
    /// detected version and the registry probe's version.</summary>
    public static string InstalledVersion(HubDetectDecision decision, string detectedVersion, string registryVersion)
    {
        if (decision == HubDetectDecision.NotInstalled) return "";  // belt & suspenders
        if (!string.IsNullOrEmpty(detectedVersion)) return detectedVersion;
        if (!string.IsNullOrEmpty(registryVersion)) return registryVersion;
        // "?" marks a row known to be installed whose version neither source could supply. Unknown
        // rows show no version.
        return decision == HubDetectDecision.Installed ? "?" : "";
    }

    // ── 1-4: revision / freshness / blocks based cache compare ──────────────

    /// <summary>True when a fresh snapshot could render a DIFFERENT row — any of
    /// revision, freshness state, or the normalized freshness-block set changed.</summary>
    public static bool NeedsSwap(
        long shownRev, FreshnessState shownFresh, IEnumerable<FreshnessBlock> shownBlocks,
        long newRev, FreshnessState newFresh, IEnumerable<FreshnessBlock> newBlocks)
    {
        if (shownRev != newRev) return true;
        if (shownFresh != newFresh) return true;
        // Same revision and freshness but blocks in a different order, or repeated, is not a
        // change. The signature ignores both.
        return BlockSig(shownBlocks) != BlockSig(newBlocks);
    }

    /// <summary>Order-independent signature of the freshness blocks.</summary>
    private static string BlockSig(IEnumerable<FreshnessBlock> blocks)
    {
        // Null blocks are skipped, duplicates collapse and the rest sort ordinally. So [A,B] and
        // [B,A,A] give the same signature, and a null or empty set gives "".
        return string.Join("\n", (blocks ?? Enumerable.Empty<FreshnessBlock>())
            .Where(b => b != null)
            .Select(b => b.Package + "|" + b.Version + "|" + b.MinVersion + "|" + b.MaxVersion)
            .Distinct()
            .OrderBy(s => s, StringComparer.Ordinal));
    }

    /// <summary>An on-disk cache is only shown immediately when trust verified it and it
    /// has not expired. Unsigned / unverified cache is never fast-tracked.</summary>
    public static bool CachedUsable(bool trustOk, long expiresAt, long nowUnix)
        => trustOk && expiresAt > nowUnix;

    // ── 1-5: keep rows whose package id is still present ────────────────────

    /// <summary>Reuse, by package id, the rows from <paramref name="old"/> that still
    /// exist in <paramref name="newIds"/>. Ids without a surviving row get null.</summary>
    public static List<T> Reuse<T>(IReadOnlyList<string> newIds, IEnumerable<T> old, Func<T, string> idOf)
        where T : class
    {
        // Ids match ignoring case, so a new id "Git.Git" finds an old row keyed "git.git".
        var index = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in old ?? Enumerable.Empty<T>())
        {
            var id = row == null ? null : idOf(row);
            // For a repeated old id the first row wins. Null rows and rows with a null or empty id
            // can never be reused.
            if (!string.IsNullOrEmpty(id) && !index.ContainsKey(id)) index[id] = row;
        }
        // The result lines up with newIds by position: same count, with null in each slot that has
        // no surviving row.
        var keep = new List<T>(newIds?.Count ?? 0);
        foreach (var id in newIds ?? Array.Empty<string>())
        {
            if (!string.IsNullOrEmpty(id) && index.TryGetValue(id, out var found))
            {
                keep.Add(found);
                index.Remove(id);   // a second identical row id must not reuse the same instance
            }
            else keep.Add(null);
        }
        return keep;
    }

    // ── 1-8: empty-result meaning ────────────────────────────────────────────

    public static HubEmptyKind EmptyKind(string query, string status)
        => !string.IsNullOrWhiteSpace(query)
            ? HubEmptyKind.NoResults
            : status == "upd" ? HubEmptyKind.AllUpToDate : HubEmptyKind.NoMatch;

    // ── 1-9: running preflight probes the row's live name, not a stale snapshot

    /// <summary>The name the running-process preflight should probe: the shown name when it
    /// matches a running process, else the catalog name when that one matches, else the
    /// shown name.</summary>
    public static string RunningProbeName(string shownName, string catalogName, IReadOnlyCollection<string> processes)
    {
        shownName ??= "";
        // The shown name is tried first, and it is also the fallback when neither name matches.
        if (InstallPreCheck.LooksRunning(shownName, processes)) return shownName;
        if (!string.IsNullOrWhiteSpace(catalogName) && InstallPreCheck.LooksRunning(catalogName, processes))
            return catalogName;
        return shownName;
    }
}
