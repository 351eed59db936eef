using System.Text.Json;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>
/// Health bot knobs. Parsed behind a size cap; a malformed file degrades to defaults, it never
/// disables the bot.
/// </summary>
public sealed class BotConfig
{
    public bool Enabled = true;
    public int MaxPerRun = 100;
    public int IntervalHours = 6;
    public bool FeaturedFirst = true;
    public int ConcurrencyPerHost = 2;

    public System.DateTime? RunNowAfterUtc;
    public const int MaxBytes = 64 * 1024;
    public static readonly System.TimeSpan DueSlack = System.TimeSpan.FromMinutes(15);

    public bool FromServer;
    public static BotConfig Parse(string json)
    {
        var c = new BotConfig();
        // Empty or oversized input returns defaults with FromServer false.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes) return c;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // A wrong-typed or out-of-range value keeps that key's default, without affecting the
            // other keys.
            bool? B(string k) => r.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;
            int? I(string k, int min, int max) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x) && x >= min && x <= max ? x : null;
            if (r.ValueKind != JsonValueKind.Object) return c;
            c.Enabled = B("enabled") ?? c.Enabled;
            c.FeaturedFirst = B("featured_first") ?? c.FeaturedFirst;
            c.MaxPerRun = I("max_per_run", 1, 1000) ?? c.MaxPerRun;
            c.IntervalHours = I("interval_hours", 1, 168) ?? c.IntervalHours;
            c.ConcurrencyPerHost = I("concurrency_per_host", 1, 8) ?? c.ConcurrencyPerHost;
            // An unparseable value leaves RunNowAfterUtc null; times without an offset are read as
            // UTC.
            if (r.TryGetProperty("run_now_after", out var ra) && ra.ValueKind == JsonValueKind.String
                && System.DateTime.TryParse(ra.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
                c.RunNowAfterUtc = System.DateTime.SpecifyKind(d, System.DateTimeKind.Utc);
            // Set once the root is an object, even if no key was recognised.
            c.FromServer = true;
        }
        catch (JsonException) { return new BotConfig(); }
        return c;
    }

    /// <summary>Due when the interval (less the slack) has passed, or a run-now time lies between the
    /// last probe and now.</summary>
    public bool IsDue(System.DateTime? lastProbeUtc, System.DateTime nowUtc, bool force = false)
    {
        if (!Enabled) return false;
        // force overrides the interval but not Enabled.
        if (force || lastProbeUtc == null) return true;
        // Boundary slack: the timer fires exactly every interval, so a few seconds of scheduling jitter
        // would otherwise make the bot skip a tick.
        if (nowUtc - lastProbeUtc.Value >= System.TimeSpan.FromHours(IntervalHours) - DueSlack) return true;
        // Fires once: after a probe at or past t, lastProbeUtc is no longer before t.
        if (RunNowAfterUtc is { } t && t > lastProbeUtc.Value && t <= nowUtc) return true;
        return false;
    }
}
