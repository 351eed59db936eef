using SysInfoWpf.Services.SoftwareCenter.Trust;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Health;
/// <summary>
/// The Health bot's update-free classifier + state machine.
/// </summary>
public static class LinkHealthLogic
{
    /// <summary>
    /// A failure only counts toward hiding when at least 6 h have passed since the last counted
    /// one. Three counted failures therefore span at least 12 h.
    /// </summary>
    public static readonly System.TimeSpan BrokenMinGap = System.TimeSpan.FromHours(6);
    public static readonly System.TimeSpan RehashEvery = System.TimeSpan.FromDays(7);
public const int BrokenFailsToHide = 3;
    public const int OksToRestore = 2;

    /// <summary>
    /// The winget id wins over the slug whenever it is non-empty. Only the prefix and id are
    /// lowercased; the version is appended as is. Example: ("Foo.Bar", "x", "1.2A") gives
    /// "w:foo.bar|1.2A".
    /// </summary>
    public static string KeyOf(string wingetId, string slug, string version)
        => ((wingetId ?? "").Length > 0 ? "w:" + wingetId : "s:" + slug).ToLowerInvariant()
           + "|" + version;

    /// <summary>The weekly deep sample, on a cooldown: a visible variant whose fingerprint is unchanged
    /// since its last full hash skips the hash until the cooldown has passed.</summary>
    public static bool NeedsFullHash(VariantState s, string fingerprint, System.DateTime nowUtc)
        => !(s.HashedUtc.HasValue && !s.Hidden && s.Fingerprint.Length > 0
             && fingerprint.Length > 0
             && string.Equals(s.Fingerprint, fingerprint, System.StringComparison.Ordinal)
             && nowUtc - s.HashedUtc.Value < RehashEvery);

    /// <summary>One probe outcome through the state machine. Returns true when the hidden set changed
    /// (caller rebuilds availability.json). Transients carry no information, so they count as no vote
    /// either way.</summary>
    public static bool Step(VariantState s, ProbeOutcome o, System.DateTime nowUtc, string reason = "", string note = "")
    {
        var wasHidden = s.Hidden;
        if (o == ProbeOutcome.Ok)
        {
            // Any Ok ends the failure streak, so a later failure starts counting from one again.
            s.ConsecutiveFails = 0; s.FirstFailUtc = null; s.LastFailUtc = null;
            s.LastOkUtc = nowUtc; s.ConsecutiveOks++;
            // Restoring needs two Oks in a row. Any non-Ok outcome, including a transient one,
            // resets ConsecutiveOks.
            if (s.Hidden && s.ConsecutiveOks >= OksToRestore)
            {
                s.Hidden = false; s.LastReason = ""; s.LastNote = "";
            }
        }
        else
        {
            s.ConsecutiveOks = 0;
            // A transient has already broken the Ok streak above, but it neither counts as a fail
            // nor touches the reason or note.
            if (o == ProbeOutcome.Transient) return false;
            // Failures inside the gap still refresh the reason and note but leave the count
            // unchanged.
            if (s.LastFailUtc is null || nowUtc - s.LastFailUtc.Value >= BrokenMinGap)
            {
                s.ConsecutiveFails++;
                s.LastFailUtc = nowUtc;
            }
            // Marks the start of the streak and stays until an Ok clears it.
            s.FirstFailUtc ??= nowUtc;
            s.LastReason = reason.Length > 0 ? reason : o.ToString();
            s.LastNote = note ?? "";
            if (s.ConsecutiveFails >= BrokenFailsToHide) s.Hidden = true;
        }
        // True only when the hidden flag flipped in either direction.
        return wasHidden != s.Hidden;
    }

    /// <summary>Signed availability.json — short URL-free notes only, TTL ≤24 h, and the hidden set
    /// sorted so a rebuild from unchanged state diffs to nothing.</summary>
    public static AvailabilityDoc BuildAvailability(IEnumerable<VariantState> states, long catalogRevision,
        string catalogSha256, long sequence, long nowUnix, long ttlSec = 86400)
    {
        // The output is kept within what Verify accepts. TTL is capped at MaxTtlSec, entries
        // without a version are dropped, and reason and note are truncated to the limits. URLs in
        // the note become "[url]", since any "://" in an entry rejects the whole file. A missing
        // FirstFailUtc is written as 0.
        return new AvailabilityDoc
        {
            CatalogRevision = catalogRevision,
            CatalogSha256 = catalogSha256 ?? "",
            Sequence = sequence,
            GeneratedAt = nowUnix,
            ExpiresAt = nowUnix + System.Math.Min(ttlSec, AvailabilityList.MaxTtlSec),
            Hidden = states.Where(s => s.Hidden && s.Version.Length > 0)
                .OrderBy(s => s.Key, System.StringComparer.Ordinal)
                .Select(s => new AvailabilityEntry
                {
                    WingetId = s.WingetId, Slug = s.Slug, Version = s.Version,
                    Sha256 = s.Sha256 ?? "",
                    Reason = Short(s.LastReason, AvailabilityList.MaxReason),
                    Since = new System.DateTimeOffset(System.DateTime.SpecifyKind(
                        s.FirstFailUtc ?? System.DateTime.UnixEpoch,
                        System.DateTimeKind.Utc)).ToUnixTimeSeconds(),
                    Note = Short(Regex.Replace(s.LastNote ?? "", @"\S*://\S*", "[url]"), AvailabilityList.MaxNote),
                }).ToList(),
        };
    }

    /// <summary>
    /// Truncates by UTF-16 chars; null becomes "".
    /// </summary>
    private static string Short(string s, int max) => (s ?? "").Length <= max ? (s ?? "") : s[..max];

    /// <summary>The monitoring UI's view of the same state.</summary>
    public static HealthList Build(IEnumerable<VariantState> states, long catalogRevision,
        System.DateTime nowUtc) => new()
        {
            GeneratedUtc = nowUtc,
            CatalogRevision = catalogRevision,
            Hidden = states.Where(s => s.Hidden).OrderBy(s => s.Key, System.StringComparer.Ordinal)
                .Select(s => new HealthEntry
                {
                    WingetId = s.WingetId, Slug = s.Slug, Version = s.Version, Reason = s.LastReason,
                    SinceUtc = s.FirstFailUtc ?? nowUtc, Fails = s.ConsecutiveFails, Note = s.LastNote,
                }).ToList(),
        };
}
