using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

// Pure protocol helpers for SyncService — no network, no Diag, no WPF.
public static class SyncWire
{
    // Upper bound for events[] items per POST.
    public const int MaxEventsPerPost = 20;

    // Feature-click telemetry: free-form "feat:<key>" names beyond the core set.
    public const string FeaturePrefix = "feat:";
    /// <summary>
    /// Must stay equal to the {1,40} quantifier in FeatureRx, or FeatureEvent could build names
    /// that IsAllowedEvent rejects.
    /// </summary>
    public const int FeatureKeyMax = 40;

    // Slug cap for install acks: "inst:<slug>:ok|fail".
    public const int InstallSlugMax = 60;

    // Slug cap for download sources: "dl:<slug>:<host label>".
    public const int DownloadSlugMax = 38;

    /// <summary>
    /// Ordinal, so names are case-sensitive: "App_Open" is not allowed.
    /// </summary>
    public static readonly HashSet<string> AllowedEvents = new(StringComparer.Ordinal)
    {
        "app_open", "battery_test", "stress_test", "disk_test", "ad_view", "ad_click", "webtest_click", "house_click",
    };

    private static readonly Regex FeatureRx = new(@"^feat:[a-z0-9_.-]{1,40}$");
    /// <summary>
    /// The 12 hex digits match the length DriverHash returns, lowercased.
    /// </summary>
    private static readonly Regex DriverRx = new(@"^(drvdl:[0-9a-f]{12}:(ok:(vendor|mirror)|fail)|drvinst:[0-9a-f]{12}:(ok|fail))$");
    /// <summary>
    /// The quantifiers here and in DownloadRx mirror InstallSlugMax and DownloadSlugMax; change
    /// them together.
    /// </summary>
    private static readonly Regex InstallRx = new(@"^inst:[a-z0-9_.-]{1,60}:(ok|fail)$");
    private static readonly Regex DownloadRx = new(@"^dl:[a-z0-9_.-]{1,38}:(r2|b2|t3|vendor)$");

    public static bool IsFeatureEvent(string? name) => name != null && FeatureRx.IsMatch(name);

    public static bool IsAllowedEvent(string? name) =>
        name != null && (AllowedEvents.Contains(name) || IsFeatureEvent(name)
                         || InstallRx.IsMatch(name) || DriverRx.IsMatch(name) || DownloadRx.IsMatch(name));

    // "feat:" + key, key sanitized to the allowed charset and capped at 40.
    public static string? FeatureEvent(string? key)
    {
        // For example, "Dark Mode!" becomes "darkmode" and then "feat:darkmode". A key with no
        // usable chars gives null.
        var k = Key(key, FeatureKeyMax);
        return k != null ? FeaturePrefix + k : null;
    }

    // Install ack: inst:<slug>:ok|fail matching InstallRx (slug = [a-z0-9_.-] lowercased,
    // 1-InstallSlugMax chars). Null slug or one with no usable chars -> null.
    public static string? InstallEvent(string? slug, bool ok)
    {
        var k = Key(slug, InstallSlugMax);
        return k != null ? "inst:" + k + (ok ? ":ok" : ":fail") : null;
    }

    // Download source: dl:<slug>:<host label>. The three known mirrors map to r2 / b2 / t3,
    // any other host to "vendor". Null slug or empty host -> null.
    public static string? DownloadEvent(string? slug, string? host)
    {
        var k = Key(slug, DownloadSlugMax);
        // Host must match exactly after trim and lowercasing. Any other host, including a
        // subdomain or one with a port, is labelled "vendor".
        host = (host ?? "").Trim().ToLowerInvariant();
        if (k == null || host.Length == 0) return null;
        var label = host == "dl.mirrorhost.example" ? "r2"
                  : host == "dl2.mirrorhost.example" ? "b2"
                  : host == "dl3.mirrorhost.example" ? "t3"
                  : "vendor";
        return "dl:" + k + ":" + label;
    }

    // One-way driver receipt: first 12 hex chars of the SHA-256 of the driver id, lowercased.
    public static string? DriverHash(string? drvId)
    {
        if (string.IsNullOrEmpty(drvId)) return null;
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(drvId));
        // SHA-256 gives 64 hex chars and only the first 12 are kept. ToHexString is uppercase, so
        // lowercasing is needed to match DriverRx.
        return Convert.ToHexString(bytes)[..12].ToLowerInvariant();
    }

    public static string? DriverDownloadEvent(string? drvId, bool ok, bool mirror)
    {
        var h = DriverHash(drvId);
        // The mirror flag only matters on success; a failure is always ":fail".
        return h != null ? "drvdl:" + h + (ok ? (mirror ? ":ok:mirror" : ":ok:vendor") : ":fail") : null;
    }

    public static string? DriverInstallEvent(string? drvId, bool ok)
    {
        var h = DriverHash(drvId);
        return h != null ? "drvinst:" + h + (ok ? ":ok" : ":fail") : null;
    }

    // Build channel from the informational version (lowercased, build metadata after '+' dropped).
    // Buckets: dev (-dev/alpha/nightly) | beta (-beta/rc/preview) | stable (else/DEBUG=dev).
    public static string ChannelFor(string? informationalVersion, bool debugBuild = false)
    {
        var raw = (informationalVersion ?? "").Trim().ToLowerInvariant();
        var plus = raw.IndexOf('+');
        // For example, "1.4.0-RC.2+abc" becomes "1.4.0-rc.2", so pre is "rc.2" and the channel is
        // beta.
        if (plus >= 0) raw = raw[..plus];
        // Only the first dash counts: "1.0-x-beta" gives pre "x-beta", which is stable. Tags are
        // prefix-matched, so "-development" counts as dev.
        var dash = raw.IndexOf('-');
        var pre = dash >= 0 ? raw[(dash + 1)..] : "";
        if (pre.StartsWith("dev", StringComparison.Ordinal)
            || pre.StartsWith("alpha", StringComparison.Ordinal)
            || pre.StartsWith("nightly", StringComparison.Ordinal)) return "dev";
        if (pre.StartsWith("beta", StringComparison.Ordinal)
            || pre.StartsWith("rc", StringComparison.Ordinal)
            || pre.StartsWith("preview", StringComparison.Ordinal)) return "beta";
        // The debug flag only applies when no known tag is present, so a debug build tagged beta
        // still reports beta.
        return debugBuild ? "dev" : "stable";
    }

    // Batch tail: event + campaign_id for the first item plus the optional events[] array
    // (only when batch && count >= 2). A plain item is a bare string; a campaign item is
    // {"name":...,"campaign_id":N}.
    public static void WriteEvents(Utf8JsonWriter w, IReadOnlyList<KeyValuePair<string, int>> events, bool batch)
    {
        // Writes nothing on null or empty input, so the body then has no "event" property.
        if (w == null || events == null || events.Count == 0) return;
        w.WriteString("event", events[0].Key);
        // Campaign ids of zero or below are omitted.
        if (events[0].Value > 0) w.WriteNumber("campaign_id", events[0].Value);
        // When batch is false, items after the first are not written at all.
        if (!batch || events.Count < 2) return;
        w.WriteStartArray("events");
        // Starts at 1 because item 0 is already in "event". Three items give "event" plus a
        // two-element events[].
        for (var i = 1; i < events.Count; i++)
        {
            if (events[i].Value > 0)
            {
                w.WriteStartObject();
                w.WriteString("name", events[i].Key);
                w.WriteNumber("campaign_id", events[i].Value);
                w.WriteEndObject();
            }
            else w.WriteStringValue(events[i].Key);
        }
        w.WriteEndArray();
    }

    // Strict parse of the batch ack; false when it is absent or malformed.
    public static bool TryReadBatchAck(string? json, out int accepted, out int maxPerPost)
    {
        accepted = 0;
        // Defaults are set first so the outs are valid on every false return.
        maxPerPost = MaxEventsPerPost;
        try
        {
            // A null body parses as "", which throws and is caught, giving false.
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (root.TryGetProperty("max_events_per_post", out var m) && m.ValueKind == JsonValueKind.Number
                && m.TryGetInt32(out var mv) && mv > 0)
            {
                // The server can only lower the cap. 50 gives 20 and 5 gives 5. This can be
                // applied even when events_accepted is missing and the method returns false.
                maxPerPost = Math.Min(MaxEventsPerPost, mv);
            }
            if (!root.TryGetProperty("events_accepted", out var a) || a.ValueKind != JsonValueKind.Number
                || !a.TryGetInt32(out accepted)) return false;
            return true;
        }
        catch (Exception) { return false; }
    }

    // Best-effort poll_after_sec hint from a sync response; 0 = absent/invalid.
    public static int ReadPollAfterSec(string? json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("poll_after_sec", out var p)
                && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) && v > 0)
            {
                // Clamped to 10–3600. For example, 2 gives 10 and 7200 gives 3600.
                return Math.Max(10, Math.Min(3600, v));
            }
        }
        catch (Exception) { /* benign: malformed body = absent */ }
        return 0;
    }

    // 429 backoff, clamped 5 s – 1 h (5 min when the server sent no Retry-After).
    public static int RetryAfterSec(TimeSpan? delta, DateTimeOffset? date, DateTimeOffset now,
        int fallbackSec = 300)
    {
        // A delta takes priority over a date. A date already in the past gives a negative value,
        // which is clamped to 5.
        var sec = delta.HasValue ? delta.Value.TotalSeconds
                : date.HasValue ? (date.Value - now).TotalSeconds
                : fallbackSec;
        // Clamped first, then truncated: 12.7 s gives 12.
        return (int)Math.Max(5, Math.Min(3600, sec));
    }

    // Slug used by feat:/inst:/dl: names: lowercased [a-z0-9_.-] only, capped at max.
    private static string? Key(string? key, int max)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var sb = new System.Text.StringBuilder(max);
        foreach (var c in key)
        {
            var l = char.ToLowerInvariant(c);
            // Non-ASCII letters are dropped, not transliterated.
            if ((l >= 'a' && l <= 'z') || (l >= '0' && l <= '9') || l is '_' or '.' or '-') sb.Append(l);
            // The cap counts kept chars, not input chars.
            if (sb.Length == max) break;
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }
}
