using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Prefs;

public sealed class PrefDef
{
    public string Key { get; }
    public PrefScope Scope { get; }
    public PrefKind Kind { get; }
    public int MaxBytes { get; }          // encoded-size cap (UTF-8 JSON)
    public object? Default { get; }       // catalogued default; null = none
    public Func<JsonNode, bool>? Validate { get; }

    public bool IsPrefix => Key.EndsWith(".*", StringComparison.Ordinal);
    /// <summary>
    /// Drops only the '*', keeping the dot. Example: "hub.policy.*" gives "hub.policy.", so
    /// "hub.policyx" does not fall in the family.
    /// </summary>
    public string Prefix => IsPrefix ? Key.Substring(0, Key.Length - 1) : Key;

    public PrefDef(string key, PrefScope scope, PrefKind kind, int maxBytes,
        object? @default = null, Func<JsonNode, bool>? validate = null)
    {
        Key = key; Scope = scope; Kind = kind; MaxBytes = maxBytes;
        Default = @default; Validate = validate;
    }

    /// <summary>
    /// Builds a new node on each call, so callers can change it without touching Default. A default
    /// of "" yields a string node, not null.
    /// </summary>
    public JsonNode? DefaultNode() => Default == null ? null : JsonSerializer.SerializeToNode(Default);

    /// Kind, encoded size, depth and, for synced prefs, the no-path rule all
    /// apply. Throws nothing; returns false when the value is rejected.
    public bool Accepts(JsonNode? v)
    {
        // Null passes for every kind and scope, because it stands for removal rather than a stored
        // value.
        if (v == null) return true;          // null removes
        try
        {
            var json = v.ToJsonString();
            // The value is round-tripped through its JSON text, so the kind, depth, path and
            // Validate checks all see the same shape that is measured for size.
            var norm = JsonNode.Parse(json);
            if (norm == null || !KindMatches(norm)) return false;
            // The size is the compact JSON text in UTF-8 bytes, quotes included. Example: the Text
            // value abc costs 5 bytes.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) return false;
            if (Depth(norm) > PrefCatalog.MaxDepth) return false;
            // Strings also yields object property names, so a path used as a JSON key rejects the
            // value too. Device-scoped prefs skip this check.
            if (Scope == PrefScope.Sync && Strings(norm).Any(PrefCatalog.LooksLikePath)) return false;
            return Validate?.Invoke(norm) ?? true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Int accepts only numbers that fit in a long, so 1.5 and 1e30 are rejected. TextSet needs
    /// every element to be a string and no ordinal duplicates: ["a","a"] fails, ["a","A"] passes.
    /// </summary>
    private bool KindMatches(JsonNode v) => Kind switch
    {
        PrefKind.Bool => v is JsonValue jb && jb.GetValueKind() is JsonValueKind.True or JsonValueKind.False,
        PrefKind.Int => v is JsonValue ji && ji.GetValueKind() == JsonValueKind.Number && ji.TryGetValue<long>(out _),
        PrefKind.Text => v is JsonValue js && js.GetValueKind() == JsonValueKind.String,
        PrefKind.TextSet => v is JsonArray ja &&
            ja.All(x => x is JsonValue jx && jx.GetValueKind() == JsonValueKind.String) &&
            ja.Select(x => x!.GetValue<string>()).Distinct(StringComparer.Ordinal).Count() == ja.Count,
        _ => true,   // Json: any value
    };

    /// <summary>
    /// Scalars and JSON nulls count 0, and each array or object adds 1. Example: {"a":[1]} has
    /// depth 2. An empty container still counts 1.
    /// </summary>
    private static int Depth(JsonNode? n) => n switch
    {
        JsonObject o => 1 + (o.Count == 0 ? 0 : o.Max(p => Depth(p.Value))),
        JsonArray a => 1 + (a.Count == 0 ? 0 : a.Max(x => Depth(x))),
        _ => 0,
    };

    /// <summary>
    /// Yields each property name before that property's value. Numbers, booleans and JSON nulls
    /// yield nothing.
    /// </summary>
    internal static IEnumerable<string> Strings(JsonNode? n)
    {
        switch (n)
        {
            case JsonObject o:
                foreach (var p in o) { yield return p.Key; foreach (var s in Strings(p.Value)) yield return s; }
                break;
            case JsonArray a:
                foreach (var x in a) foreach (var s in Strings(x)) yield return s;
                break;
            case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                yield return v.GetValue<string>();
                break;
        }
    }
}

/// Registry of known preference keys with their scope, kind and limits.
public static class PrefCatalog
{
    public const int MaxKeyBytes = 8 * 1024;
    public const int MaxProfileBytes = 32 * 1024;
    public const int MaxDepth = 6;

    /// <summary>
    /// A key has 2 to 64 characters and starts with a lowercase letter. '*' is not allowed, so a
    /// family pattern such as "hub.policy.*" is never itself a findable key.
    /// </summary>
    private static readonly Regex KeyRx = new(@"^[a-z][a-z0-9_.]{1,63}$", RegexOptions.CultureInvariant);
    // Drive-letter paths (C:\ or C:/) not preceded by a letter, or a UNC "\\" prefix.
    private static readonly Regex PathRx = new(@"(^|[^A-Za-z])[A-Za-z]:[\\/]|\\\\", RegexOptions.CultureInvariant);

    private static readonly Dictionary<string, PrefDef> Exact = new(StringComparer.Ordinal);
    private static readonly List<PrefDef> Families = new();

    /// Device-scoped keys that still travel with a portable profile.
    /// Machine-identity settings (drive/folder overrides, capture toggles,
    /// auto-update/startup elevation) stay per-device.
    private static readonly HashSet<string> PortableDevice = new(StringComparer.Ordinal)
    {
        "hub.cache_gb", "hub.parallel", "hub.kbps", "hub.keep_installers",
        "ui.scale", "gpu.test_res", "sync.enabled", "tech.shared_cache_gb",
    };

    public static bool IsValidKey(string key) => key != null && KeyRx.IsMatch(key);

    public static bool LooksLikePath(string s) => !string.IsNullOrEmpty(s) && PathRx.IsMatch(s);

    /// Builds a dynamic key from a family and an id: the id is lower-cased and
    /// every character outside [a-z0-9_.] becomes '_'.
    public static string Dyn(string family, string id)
    {
        // Trimming '.' and '*' first makes "hub.policy.*", "hub.policy." and "hub.policy" all
        // build the same "hub.policy." stem. Example: Dyn("hub.policy.*", "My-App 2") gives
        // "hub.policy.my_app_2". Non-ASCII letters also become '_'.
        var sb = new System.Text.StringBuilder(family.TrimEnd('.', '*')).Append('.');
        foreach (var ch in (id ?? "").ToLowerInvariant())
            sb.Append((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '.' ? ch : '_');
        return sb.ToString();
    }

    /// Exact keys first; otherwise the longest matching family prefix wins.
    public static PrefDef? Find(string key)
    {
        // Invalid keys return null before any lookup, including keys over 64 characters built by
        // Dyn.
        if (!IsValidKey(key)) return null;
        if (Exact.TryGetValue(key, out var exact)) return exact;
        PrefDef? best = null;
        // The key must be longer than the prefix, so a bare "hub.policy." matches no family. A
        // strictly longer prefix replaces the current best, so on a tie the family listed first in
        // All wins.
        foreach (var fam in Families)
            if (key.Length > fam.Prefix.Length && key.StartsWith(fam.Prefix, StringComparison.Ordinal)
                && (best == null || fam.Prefix.Length > best.Prefix.Length))
                best = fam;
        return best;
    }

    /// <summary>
    /// Unknown or invalid keys are never portable. PortableDevice is checked against the catalogued
    /// Key, so a family is listed by its ".*" pattern, not by a built key.
    /// </summary>
    public static bool IsPortable(string key)
    {
        var d = Find(key);
        return d != null && (d.Scope == PrefScope.Sync || PortableDevice.Contains(d.Key));
    }

    // Defaults and caps are source-code choices, not machine-dependent paths.
    private const PrefScope S = PrefScope.Sync;
    private const PrefScope D = PrefScope.Device;

    /// <summary>
    /// 16 bytes covers "false" (5 bytes).
    /// </summary>
    private static PrefDef B(string k, PrefScope sc, bool? def = null) => new(k, sc, PrefKind.Bool, 16, def);
    /// <summary>
    /// 32 bytes covers the longest long text, "-9223372036854775808" (20 bytes). KindMatches has
    /// already ensured the value fits in a long before GetValue runs.
    /// </summary>
    private static PrefDef I(string k, PrefScope sc, long min, long max, long? def = null)
        => new(k, sc, PrefKind.Int, 32, def, v => { var n = v.GetValue<long>(); return n >= min && n <= max; });
    /// <summary>
    /// The byte cap allows 4 UTF-8 bytes per char plus 8, and synced text is clamped to
    /// MaxKeyBytes. Example: maxChars 128 gives 520 bytes, but "tools.recent" (4000 chars, Sync)
    /// gets 8192 rather than 16008. Validate counts UTF-16 code units.
    /// </summary>
    private static PrefDef T(string k, PrefScope sc, int maxChars = 256, string? def = null)
        => new(k, sc, PrefKind.Text, sc == PrefScope.Sync ? Math.Min(MaxKeyBytes, maxChars * 4 + 8) : maxChars * 4 + 8,
               def, v => v.GetValue<string>().Length <= maxChars);
    /// <summary>
    /// Allowed values are compared ordinally and case-sensitively within a 64-byte cap. An "" entry
    /// must be listed explicitly to be accepted.
    /// </summary>
    private static PrefDef E(string k, PrefScope sc, string? def, params string[] allowed)
        => new(k, sc, PrefKind.Text, 64, def, v => Array.IndexOf(allowed, v.GetValue<string>()) >= 0);
    private static PrefDef Set(string k, PrefScope sc, int maxBytes = 8 * 1024) => new(k, sc, PrefKind.TextSet, maxBytes);
    private static PrefDef J(string k, PrefScope sc, int maxBytes = 8 * 1024) => new(k, sc, PrefKind.Json, maxBytes);

    public static IReadOnlyList<PrefDef> All { get; } = new List<PrefDef>
    {
        // ---- sync ----
        I("hub.sort", S, 0, 32),                 // SortMode
        T("hub.chip",                S, 128),    // null = clear
        T("hub.ext_target",          S, 16),     // ExtTarget; null = clear
        T("hub.install_locale",      S, 16, ""), // "" = follow Windows
        B("hub.advanced_open",       S, false),
        B("hub.nav_open",            S, false),

        // hub.cache_gb/parallel/kbps/keep_installers are PortableDevice.
        I("hub.cache_gb",            D, 1, 100, 10),
        B("hub.parallel",            D, true),
        B("hub.keep_installers",     D, false),
        I("hub.kbps",                D, 0, 1_000_000, 0),
        E("hub.policy.*",            S, null, "auto", "notify", "hold"),

        I("autoupd.daily_minutes", S, 0, 1439, 1200),   // DesktopUpdatePolicy.DailyMinutes
        B("autoupd.on_battery",    S, false),
        T("autoupd.restore_mode",  S, 64),              // RestorePointMode; null = clear
        B("autoupd.enabled", D, false),                 // CRITICAL: elevation - never cross machines
        T("autoupd.consent_utc", D, 40),                // user proof - device-local

        Set("newpc.selected", S),
        J("newpc.opt.*", S),
        Set("newpc.extra_apps", S),
        Set("newpc.bext_seen", S),
        J("newpc.bext_web", S),
        I("newpc.defaults_v", S, 0, 1000, 0),
        T("newpc.chip", S, 128),
        I("newpc.filter", S, 0, 32),
        B("newpc.session.restore_point", S),
        B("newpc.session.auto_restart",  S, false),

        J("profiles.*", S, MaxProfileBytes),   // "profiles.*": prefix
        // Sync bookkeeping for profile files: per-device and NOT in PortableDevice.
        J("newpc.profile_sync_state", D, 16 * 1024),

        // CRITICAL: these are local FOLDER PATHS - device scope, never portable.
        T("tech.shared_cache_dir",  D, 1024, ""),
        T("settings.profile_dir",   D, 1024, ""),
        B("tech.shared_cache_write", D, false),

        I("tech.shared_cache_gb", D, 0, 100000, 50),                 // SharedCache.LimitGb is long

        J("newpc.checkpoint", D, 64 * 1024),                 // resumable state. Not portable

        // ---- Office deployment choices ----
        T("office.product",       S, 128),
        Set("office.apps",        S),
        T("office.lang",          S, 64),
        T("office.arch",          S, 16),
        T("office.channel",       S, 64),     // "" = default channel
        Set("office.addons",      S),
        B("office.volume",        S),
        B("office.keep_cache",    S),
        B("office.download_only", S),
        T("office.cache_dir",     D, 1024),   // CRITICAL: local path - per machine
        E("office.un_mode",       S, "std", "std", "deep"),
        // Toolbox tab memory.
        T("office.tools.chip",        S, 128),
        T("office.tools.conv_target", S, 128),      // "" = auto-pick
        T("office.tools.lang_pick",   S, 64),       // "" = follow the app
        // Uninstaller
        B("uninstall.show_system",  S, false),
        I("uninstall.sort",         S, 0, 32, 0),
        T("uninstall.chip",          S, 128),
        B("uninstall.restore_point", S),   // null reads true

        // Taskbar tray. Widget positions are per machine; the rest syncs.
        B("tray.enabled",     S),
        B("tray.user_off",    S, false),
        T("tray.dock",        S, 512),   // dock state
        B("tray.auto_pin",    S),
        B("tray.single_click", S),
        B("tray.dock_left",    S),        // null reads false
        B("tray.tooltip_all",  S),        // null reads false
        B("tray.show_units",   S),        // null reads false
        B("tray.speed_bits",   S),        // null reads false (bytes)
        T("tray.color_mode", S, 64),     // TrayColorMode; null = clear (reads AutoColor)
        T("tray.fixed_color", S, 64),    // TrayColor enum member name; null = clear
        T("tray.font",        S, 64),    // "" / null = theme body font
        T("tray.text_size", S, 64),      // TrayTextSize; null = clear
        T("tray.battery_style", S, 64),  // TrayBatteryStyle; null = clear
        I("tray.refresh_ms",  S, 100, 60000), // null = 2000 (TrayIconController.DefaultRefreshMs)
        // Icon layout by slot.
        T("tray.icon1", S, 512),
        T("tray.icon2", S, 512),
        T("tray.icon3", S, 512),
        T("tray.icon4", S, 512),
        T("tray.icon5", S, 512),
        T("tray.icon6", S, 512),
        B("tray.net_widget", S),
        I("tray.net_widget_size", S, 8, 20),       // null = 14 default
        T("tray.lunar_format",    S, 64),   // TrayTodayFormat; null = clear (LunarDay)
        I("tray.battery_widget_size", S, 12, 40),  // null = 16 default
        I("tray.net_widget_x", D, int.MinValue, int.MaxValue),
        I("tray.net_widget_y", D, int.MinValue, int.MaxValue),
        I("tray.battery_widget_x", D, int.MinValue, int.MaxValue),
        I("tray.battery_widget_y", D, int.MinValue, int.MaxValue),

        // Appearance and monitoring thresholds
        B("ui.mica", S),
        I("ui.cpu_temp_warn", S, 50, 110),     // null = 75 "hot above this"
        I("ui.cpu_temp_red",  S, 50, 120),     // null = 85 "red above this"
        I("stress.cpu_lines", S, 1, 4),        // null = 1
        B("stress.extra_tiles", S),            // null = false
        B("ui.close_keeps_tray", S),           // null reads true
        B("ui.auto_check_updates", S),         // null = true (opt-out)
        T("ui.theme", S, 64),            // null = clear
        E("ui.language", S, null, "vi", "en"),
        new PrefDef("ui.scale", D, PrefKind.Int, 32, null,    // null = the device's own detected default
            v => { var n = v.GetValue<long>(); return n == 100 || n == 110 || n == 125; }),
        B("ui.start_with_windows", D),   // null reads false
        B("ui.sponsor_collapsed",  S, false),
        B("ai.search_enabled", D, false),
        J("ui.roam_defaults", S, 1024),
        B("settingsfile.autosave", D, false),
        // CRITICAL: a FILE PATH - device scope only.
        T("settingsfile.path", D, 1024, ""),
        T("settingsfile.seed_hash", D, 64, ""),   // hex SHA-256, device-local

        T("tools.recent",    S, 4000),
        T("tools.last_page", S, 64),     // null = clear (reads empty)
        // The Clean page's remembered scan options.
        T("clean.scan_prefs", S, 600),

        T("gpu.test_res",     D, 16),    // "" reads as native; device scope
                                        // (the GPU is this machine's).
        T("driver.block_applied", D, 20000),   // driver blocks actually applied;
                                        // device scope (the GPU is this machine's).

        // Consent is answered per device. Values are "" / "0" / "1".
        E("consent.telemetry",      D, "", "", "0", "1"),
        E("consent.area",           D, "", "", "0", "1"),
        I("consent.area_sent_at",   D, 0, long.MaxValue),
        B("consent.area_off_sent",  D),

        // Battery-life test settings
        B("battest.cpu_load_enabled", S, false),
        I("battest.cpu_load_percent", S, 10, 100,  40),
        B("battest.keep_awake",       S, true),
        I("battest.stop_at_percent",  S,  0, 99,   20),
        B("battest.chime",            S, true),
        T("battest.profile",          S,  64),
        E("battest.post_action", S, "None", "None", "Shutdown"),

        // Sync identity. CRITICAL: the email is identity - device scope.
        T("account.email", D, 254),
        // "Sync settings" master switch, on by default.
        B("sync.enabled", D, true),
        J("sync.budget", D, 64),

        // Disk cleanup preferences, stored as option indices.
        I("clean.temp_age",     S, 0, 4),
        I("clean.dup_min_size", S, 0, 4),
        I("clean.stale_min_size", S, 0, 4),
        I("clean.stale_age", S, 0, 3),

        // Device & startup tool filter chips
        I("tools.device_category", S, 0, 5),
        I("tools.startup_filter", S, 0, 5),

        // Bloatware tool filters
        I("bloat.category", S, 0, 5),
        I("bloat.safety", S, 0, 3),
        I("bloat.source", S, 0, 4),
        B("bloat.all_store", S),

        // Printer tool options
        B("printer.set_default", S),
        B("printer.test_page", S),

        // Stress and GPU test choices remembered across opens.
        Set("stress.loads", S, 256),
        E("stress.duration", S, null, "0", "5", "10", "15", "30"),
        I("stress.mem_pct", S, 50, 92),
        I("stress.max_temp", S, 40, 120),
        B("stress.auto_stop", S),
        B("stress.low_pri", S),
        B("stress.sound", S),
        E("gpu.duration", S, null, "300", "600", "900", "1800", "3600", "0"),
        E("gpu.temp_limit", S, null, "80", "85", "90", "95"),
        E("gpu.lod", S, null, "-1", "0", "1", "2", "3"),
        B("gpu.heavy_effect", S),
        B("gpu.keep_awake", S),
        // RAM tests
        E("ramdeep.time", S, null, "60", "300", "600", "1800", "3600", "0"),
        E("ramdeep.depth", S, null, "light", "normal", "hard"),
        Set("ramlab.tests", S, 256),
        B("gpuai.deep", S),       // null reads true
        B("npu.deep", S),         // null reads false
    };

    /// <summary>
    /// Static field and property initializers run before this body in textual order, so Exact,
    /// Families and All are already built here. A duplicate exact key in All makes Add throw, and
    /// the type then fails to initialize.
    /// </summary>
    static PrefCatalog()
    {
        foreach (var d in All)
            if (d.IsPrefix) Families.Add(d);
            else Exact.Add(d.Key, d);
    }
}

/// One stored preference value with its sync state.
public sealed class PrefItem
{
    public JsonNode? V;           // null = value remove on the wire
    public long T;                // item clock (UTC ms)
    public long Rev;              // account rev the current value was accepted at
    public bool Dirty;            // intent to publish
    public bool Blocked;          // server rejected; never auto-publish until changed
    /// <summary>
    /// V is deep-cloned, so editing the copy's JSON leaves this item unchanged.
    /// </summary>
    public PrefItem Clone() => new() { V = V?.DeepClone(), T = T, Rev = Rev, Dirty = Dirty, Blocked = Blocked };
}

/// The whole local image: a small envelope + every item seen.
public sealed class PrefsDoc
{
    public const int CurrentSchema = 2;
    public int Schema;
    public string Account = "";
    public long ServerRev;
    public string Device = "";
    public Dictionary<string, PrefItem> Items = new(StringComparer.Ordinal);
    public PrefsDoc Clone()
    {
        var d = new PrefsDoc { Schema = Schema, Account = Account, ServerRev = ServerRev, Device = Device };
        // Each item is cloned, and the new Items dictionary keeps the ordinal comparer from its
        // initializer.
        foreach (var kv in Items) d.Items[kv.Key] = kv.Value.Clone();
        return d;
    }
}
