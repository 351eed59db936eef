using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs;

/// <summary>
/// Device-scoped settings that still roam as starting values: their current values are copied into
/// the synced key "ui.roam_defaults" (rebuilt whenever one of them changes), and a PC that first
/// signs in to the account takes them from there when it takes the account's settings.
/// They are the device keys that the settings file carries as class A (SettingsGroups).
/// </summary>
public static class RoamDefaults
{
    public const string PrefKey = "ui.roam_defaults";

    public static readonly IReadOnlyList<string> Keys = new[]
    {
        "ui.scale", "gpu.test_res",
        "hub.cache_gb", "hub.parallel", "hub.keep_installers", "hub.kbps",
        "tech.shared_cache_gb",
    };

    public static bool IsRoamed(string key) => key != null && Keys.Contains(key, StringComparer.Ordinal);

    /// <summary>The roamed keys that hold a value in doc, as one object {key: value}.</summary>
    public static JsonObject Build(PrefsDoc doc)
    {
        var o = new JsonObject();
        foreach (var k in Keys)
            if (doc?.Items.TryGetValue(k, out var it) == true && it.V != null && PrefCatalog.Find(k)?.Accepts(it.V) == true)
                o[k] = it.V.DeepClone();
        return o;
    }

    /// <summary>
    /// Writes the account's roamed values (the object Build made on another PC) into doc as this
    /// device's values. Unknown keys and values the catalogue rejects are skipped. Returns the keys
    /// whose value changed.
    /// </summary>
    public static List<string> ApplyInitial(PrefsDoc doc, JsonNode? roam, long now)
    {
        var changed = new List<string>();
        if (doc == null || roam is not JsonObject o) return changed;
        foreach (var k in Keys)
        {
            if (!o.TryGetPropertyValue(k, out var v) || v == null) continue;
            if (PrefCatalog.Find(k)?.Accepts(v) != true) continue;
            doc.Items.TryGetValue(k, out var old);
            if (old != null && JsonNode.DeepEquals(old.V, v)) continue;
            doc.Items[k] = new PrefItem { V = v.DeepClone(), T = Math.Max(now, (old?.T ?? 0) + 1) };
            changed.Add(k);
        }
        return changed;
    }
}
