using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs {
/// <summary>
/// Static migration helpers. Imports never overwrite an existing doc entry, and a broken source is
/// skipped rather than allowed to stop startup.
/// </summary>
public static class PrefsMigrations {

    /// <summary>How legacy INI/txt/json string values parse per catalog kind. Strict (so the first-login
    /// diff is stable).</summary>
    public static JsonNode FromIni(PrefDef def, string v) {
        // Null becomes empty and whitespace is trimmed, so " 1 " parses as true and a null Text
        // value imports as "".
        v = (v ?? "").Trim();
        switch (def.Kind) {
            case PrefKind.Bool: {
                    // Only "1"/"0" and case-insensitive "true"/"false" count. "yes" or "2" give
                    // null, which Put drops, so the catalog default applies instead.
                    if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) {
                        return JsonValue.Create(true);
                    }

                    if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) {
                        return JsonValue.Create(false);
                    }

                    return null;
                }
            case PrefKind.Int: {
                    // Invariant culture keeps parsing independent of the user's locale. A sign is
                    // allowed, but "12.5" or "1,000" fail and give null.
                    return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? JsonValue.Create(n) : null;
                }
            case PrefKind.Text: {
                    return JsonValue.Create(v);
                }
        }

        // Kinds without a scalar INI form import nothing.
        return null;
    }

    /// <summary>Back-write view: the offline fallback reads clean.scan_prefs from
    /// TempScanPrefs, tray.fixed_color / tray.font from the usual tray INI keys. Inverse of FromIni
    /// for the scalar kinds; null for list/object (no INI twin by design).</summary>
    public static string ToIni(PrefDef def, JsonNode v) {
        if (v == null) {
            return null;
        }

        switch (def.Kind) {
            case PrefKind.Bool: {
                    // Writes "1"/"0", which FromIni reads back as true/false, so a round trip
                    // keeps the value.
                    return v.GetValue<bool>() ? "1" : "0";
                }
            case PrefKind.Int: {
                    // Invariant culture matches the FromIni parse, e.g. 1500 always writes "1500".
                    return v.GetValue<long>().ToString(CultureInfo.InvariantCulture);
                }
            case PrefKind.Text: {
                    return v.GetValue<string>();
                }
        }

        return null;
    }

    /// <summary>Runs any pending import stage IN ORDER (schema 0→1: the 19 migrated legacy files;
    /// 1→2: the scattered per-tool state that only existed by schema 2). A missing/corrupt source
    /// is just skipped — this must never block startup. The
    /// doc's entries are still seeded from the catalog default afterwards by PrefsService
    /// (PrefsDoc.Parse). Returns true if the doc changed (save it). Clamps are applied afterwards
    /// by PrefsService.Load, so imported values are range-checked like any other value.</summary>
    public static bool Migrate(PrefsDoc doc, LegacySources src, long nowMs) {
        // Each stage checks Schema on its own. A doc at 0 runs both stages in order, and a doc at
        // 1 runs only the second.
        var changed = false;
        if (doc.Schema < 1) {
            ImportLegacy(doc, src ?? LegacySources.Default(), nowMs);
            // The schema is bumped even when every source was skipped, so a failed source is not
            // retried on the next start.
            doc.Schema = 1;
            changed = true;
        }

        if (doc.Schema < 2) {
            ImportSchema2(doc, src ?? LegacySources.Default(), nowMs);
            doc.Schema = 2;
            changed = true;
        }

        return changed;
    }

    /// <summary>Importer for the Schema 1→2 leg: the per-tool JSON/INI state that never made it into the
    /// 19 migrated files. Each source imports independently — a missing/corrupt one is skipped (the
    /// catalog default seeds afterwards) and NEVER blocks startup.</summary>
    private static void ImportSchema2(PrefsDoc doc, LegacySources src, long nowMs) {
        // Each source has its own Try, so one corrupt file does not stop the others.
        Try("ad", () => {
            if (string.IsNullOrEmpty(src.AdStateJson) || !File.Exists(src.AdStateJson)) {
                return;
            }

            using var j = JsonDocument.Parse(File.ReadAllText(src.AdStateJson, Encoding.UTF8));
            // Only a JSON true/false counts. A string "true" or the number 1 is ignored.
            if (j.RootElement.TryGetProperty("Compact", out var c) && (c.ValueKind == JsonValueKind.True || c.ValueKind == JsonValueKind.False)) {
                Put(doc, nowMs, "ui.sponsor_collapsed", JsonValue.Create(c.GetBoolean()));
            }
        });
        Try("tech2", () => {
            // A number that doesn't fit a long is skipped here, and the value is
            // clamped by Load afterwards — a huge GB value must never crash startup.
            if (string.IsNullOrEmpty(src.TechnicianJson) || !File.Exists(src.TechnicianJson)) {
                return;
            }

            using var j = JsonDocument.Parse(File.ReadAllText(src.TechnicianJson, Encoding.UTF8));
            // A fractional value such as 2.5 also fails TryGetInt64 and is skipped.
            if (j.RootElement.TryGetProperty("shared_cache_gb", out var n)
                    && n.ValueKind == JsonValueKind.Number && n.TryGetInt64(out var gb)) {
                Put(doc, nowMs, "tech.shared_cache_gb", JsonValue.Create(gb));
            }
        });
    }

    /// <summary>Import of the five pre-v3 sources, schema 0→1 leg. Values go
    /// in via JsonValue.Create directly (typed long/bool/string), never via ToIni→FromIni, and
    /// never through SaveDebounced.</summary>
    private static void ImportLegacy(PrefsDoc doc, LegacySources src, long nowMs)
    {
        // 1. settings.ini: flat per-tool keys, one file accumulated by many call sites.
        Try("ini", () => {
            // A null path makes File.Exists return false, so the source is simply skipped.
            if (!File.Exists(src.SettingsIni)) {
                return;
            }

            foreach (var rawLine in File.ReadAllLines(src.SettingsIni, Encoding.UTF8)) {
                var eq = rawLine.IndexOf('=');
                // Skips lines with no '=' or an empty key, e.g. "[Tray]" or "=5". The value keeps
                // any later '=' because the split is at the first one.
                if (eq <= 0) {
                    continue;
                }

                var k = rawLine.Substring(0, eq).Trim();
                var val = rawLine.Substring(eq + 1).Trim();
                // "TrayRefreshSec=2" becomes TrayRefreshMs "2000". Since Put never overwrites,
                // whichever of the two keys comes first in the file wins.
                if (k == "TrayRefreshSec" && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var secs)) {
                    // v3.0.1: tray.refresh_ms replaced the whole-seconds UI; the old value maps lossless by ×1000.
                    k = "TrayRefreshMs";
                    val = (secs * 1000).ToString(CultureInfo.InvariantCulture);
                }

                // The key must be in both IniMap and the catalog. An unparseable value reaches Put
                // as null and is dropped.
                if (IniMap.TryGetValue(k, out var pref) && PrefCatalog.Find(pref) is PrefDef def) {
                    Put(doc, nowMs, pref, FromIni(def, val));
                }
                // unknown keys are ignored (dead entries stay off disk)
            }
        });

        // 2..3. single-value files
        Try("theme", () => {
            if (File.Exists(src.ThemeTxt)) {
                // Trimmed and lower-cased, e.g. "Dark\r\n" becomes "dark".
                Put(doc, nowMs, "ui.theme", JsonValue.Create(File.ReadAllText(src.ThemeTxt).Trim().ToLowerInvariant()));
            }
        });
        Try("lang", () => {
            if (File.Exists(src.LanguageTxt)) {
                Put(doc, nowMs, "ui.language", JsonValue.Create(File.ReadAllText(src.LanguageTxt).Trim().ToLowerInvariant()));
            }
        });
        Try("battery", () => {
            if (!File.Exists(src.BatteryConfigJson)) {
                return;
            }

            using var j = JsonDocument.Parse(File.ReadAllText(src.BatteryConfigJson, Encoding.UTF8));
            var r = j.RootElement;
            // TargetPercent takes precedence over StopLevel. Only JSON numbers are read.
            int? stop = r.TryGetProperty("TargetPercent", out var tp) && tp.ValueKind == JsonValueKind.Number ? tp.GetInt32()
                      : r.TryGetProperty("StopLevel", out var sl) && sl.ValueKind == JsonValueKind.Number ? sl.GetInt32()
                      : (int?)null;
            if (stop is int sp) {
                // Clamped to 0..99, e.g. 100 becomes 99 and -5 becomes 0. It is stored as long,
                // the same type FromIni gives Int values.
                Put(doc, nowMs, "battest.stop_at_percent", JsonValue.Create((long)Math.Clamp(sp, 0, 99)));
            }

            if (r.TryGetProperty("KeepAwake", out var ka) && (ka.ValueKind == JsonValueKind.True || ka.ValueKind == JsonValueKind.False)) {
                Put(doc, nowMs, "battest.keep_awake", JsonValue.Create(ka.GetBoolean()));
            }

            if (r.TryGetProperty("Profile", out var pr) && pr.ValueKind == JsonValueKind.String) {
                Put(doc, nowMs, "battest.profile", JsonValue.Create(pr.GetString()));
            }

            if (r.TryGetProperty("ActionKey", out var ak) && ak.ValueKind == JsonValueKind.String) {
                // Any ActionKey other than "Shutdown" (case-insensitive) becomes "None".
                Put(doc, nowMs, "battest.post_action",
                    JsonValue.Create(string.Equals(ak.GetString(), "Shutdown", StringComparison.OrdinalIgnoreCase) ? "Shutdown" : "None"));
                // "HibernateOrSuspend" folds to "None"
            }
        });
        // Reads the same file as the schema 2 "tech2" stage, but only the dir and write flag.
        Try("tech", () => {
            if (!File.Exists(src.TechnicianJson)) {
                return;
            }

            using var j = JsonDocument.Parse(File.ReadAllText(src.TechnicianJson, Encoding.UTF8));
            var r = j.RootElement;
            if (r.TryGetProperty("shared_cache_dir", out var d) && d.ValueKind == JsonValueKind.String) {
                Put(doc, nowMs, "tech.shared_cache_dir", JsonValue.Create(d.GetString()));
            }

            if (r.TryGetProperty("shared_cache_write", out var w) && (w.ValueKind == JsonValueKind.True || w.ValueKind == JsonValueKind.False)) {
                Put(doc, nowMs, "tech.shared_cache_write", JsonValue.Create(w.GetBoolean()));
            }
            // shared_cache_gb is imported by the Schema 1→2 leg.
        });
    }

    private static void Put(PrefsDoc doc, long nowMs, string key, JsonNode v)
    {
        // First write wins. Unknown keys, null values, keys already present and values the catalog
        // rejects are all dropped.
        var def = PrefCatalog.Find(key);
        // merge_unknown: existing winning entries (imported values) are never overwritten
        if (def == null || v == null || doc.Items.ContainsKey(key) || !def.Accepts(v)) {
            return;
        }

        // Sync-scoped imports count as changes since the last push — already claimed/owned
        // values are by definition not in the doc, so dirty never leaks onto a member's account.
        doc.Items[key] = new PrefItem { V = v, T = nowMs, Dirty = def.Scope == PrefScope.Sync };
    }

    private static void Try(string what, Action a)
    {
        // Swallows every exception and logs it under "Prefs.migrate." + what, e.g.
        // "Prefs.migrate.battery".
        try { a(); }
        catch (Exception ex) { Diag.Silent("Prefs.migrate." + what, ex); }
    }

    /// <summary>settings.ini key → canonical doc key. Every key in the 19 canonical files.</summary>
    public static readonly IReadOnlyDictionary<string, string> IniMap = new Dictionary<string, string>(StringComparer.Ordinal) {
        // consent.json
        ["AutoCheckUpdates"] = "ui.auto_check_updates",
        ["ShareArea"]        = "consent.area",
        ["TelemetryConsent"] = "consent.telemetry",
        ["AreaSentAt"]       = "consent.area_sent_at",
        ["AreaOffSent"]      = "consent.area_off_sent",
        // ui-state.json (incl. the relocated per-user shell atoms)
        ["CloseKeepsTray"]      = "ui.close_keeps_tray",
        ["UiScale"]             = "ui.scale",
        ["ToolsRecent"]         = "tools.recent",
        ["ToolsLastPage"]       = "tools.last_page",
        // clean-prefs.json
        ["TempScanPrefs"]       = "clean.scan_prefs",
        // gpu-prefs.ini
        ["GpuTestRes"]          = "gpu.test_res",
        // driver-prefs.ini
        ["DriverBlockApplied"]  = "driver.block_applied",
        // install-prefs.json
        ["InstallCacheGb"]      = "hub.cache_gb",
        ["InstallParallel"]     = "hub.parallel",
        ["InstallKBps"]         = "hub.kbps",
        // tray.ini
        ["TrayEnabled"]         = "tray.enabled",
        ["TrayUserOff"]         = "tray.user_off",
        ["TrayDock"]            = "tray.dock",
        ["TrayAutoPin"]         = "tray.auto_pin",
        ["TraySingleClick"]     = "tray.single_click",
        ["TrayDockLeft"]        = "tray.dock_left",
        ["TrayTooltipAll"]      = "tray.tooltip_all",
        ["TrayShowUnits"]       = "tray.show_units",
        ["TraySpeedBits"]       = "tray.speed_bits",
        ["TrayColorMode"]       = "tray.color_mode",
        ["TrayFixedColor"]      = "tray.fixed_color",
        ["TrayFont"]            = "tray.font",
        ["TrayTextSize"]        = "tray.text_size",
        ["TrayBatteryStyle"]    = "tray.battery_style",
        ["TrayRefreshMs"]       = "tray.refresh_ms",
        ["TrayIcon1"]           = "tray.icon1",
        ["TrayIcon2"]           = "tray.icon2",
        ["TrayIcon3"]           = "tray.icon3",
        ["TrayIcon4"]           = "tray.icon4",
        ["TrayIcon5"]           = "tray.icon5",
        ["TrayIcon6"]           = "tray.icon6",
        ["UseMica"]             = "ui.mica",
        ["NetWidget"]           = "tray.net_widget",
        ["NetWidgetSize"]       = "tray.net_widget_size",
        ["TrayLunarFormat"]     = "tray.lunar_format",
        ["NetWidgetX"]          = "tray.net_widget_x",
        ["NetWidgetY"]          = "tray.net_widget_y",
        ["BatteryWidgetSize"]   = "tray.battery_widget_size",
        ["BatteryWidgetX"]      = "tray.battery_widget_x",
        ["BatteryWidgetY"]      = "tray.battery_widget_y",
        // stress.ini
        ["StressCpuLines"]      = "stress.cpu_lines",
        ["CpuTempWarn"]         = "ui.cpu_temp_warn",
        ["CpuTempRed"]          = "ui.cpu_temp_red",
        ["StressExtraTiles"]    = "stress.extra_tiles",
    };
}
}
