using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>Per-PC install target: Chrome, Edge, or both.</summary>
public static class BrowserExtTarget
{
    /// <summary>Browser named by a default-browser ProgID, null when it is neither Chrome nor Edge.</summary>
    public static BrowserKind? FromProgId(string progId)
    {
        // A null ProgID becomes "" and matches neither prefix. Matching is by case-insensitive
        // prefix, so anything after these names is ignored.
        var p = (progId ?? "").Trim();
        if (p.StartsWith("ChromeHTML", StringComparison.OrdinalIgnoreCase)) return BrowserKind.Chrome;
        if (p.StartsWith("MSEdgeHTM", StringComparison.OrdinalIgnoreCase)) return BrowserKind.Edge;
        return null;
    }

    /// <summary>Default to the detected default browser, else Chrome.</summary>
    public static ExtTarget Default(string progId, IEnumerable<BrowserKind> present)
    {
        var list = (present ?? Enumerable.Empty<BrowserKind>()).ToList();
        var b = FromProgId(progId);
        // The detected default counts only when that browser is present; otherwise Chrome, then
        // Edge.
        if (b is { } kind && list.Contains(kind)) return Of(kind);
        if (list.Contains(BrowserKind.Chrome)) return ExtTarget.Chrome;
        if (list.Contains(BrowserKind.Edge)) return ExtTarget.Edge;
        // Even with nothing present this yields Chrome, so Default never returns Both and can
        // return a target that Choices does not offer.
        return ExtTarget.Chrome;
    }

    public static ExtTarget Of(BrowserKind b) => b == BrowserKind.Chrome ? ExtTarget.Chrome : ExtTarget.Edge;

    /// <summary>Selection choices offered for the browsers present. Both only makes sense with two browsers.</summary>
    public static List<ExtTarget> Choices(IEnumerable<BrowserKind> present)
    {
        // Duplicates and input order do not matter: the result is always ordered Chrome, Edge,
        // Both. Empty input gives an empty list.
        var list = (present ?? Enumerable.Empty<BrowserKind>()).Distinct().ToList();
        var choices = new List<ExtTarget>();
        if (list.Contains(BrowserKind.Chrome)) choices.Add(ExtTarget.Chrome);
        if (list.Contains(BrowserKind.Edge)) choices.Add(ExtTarget.Edge);
        if (choices.Count == 2) choices.Add(ExtTarget.Both);
        return choices;
    }

    /// <summary>Saved target when still valid for the present browsers, otherwise the default ("works out of the box").</summary>
    public static ExtTarget Normalize(ExtTarget? saved, string progId, IEnumerable<BrowserKind> present)
    {
        var choices = Choices(present);
        // With no browser present Choices is empty, so any saved value is dropped and the result
        // is Chrome.
        if (saved is { } s && choices.Contains(s)) return s;
        return Default(progId, present);
    }

    public static IEnumerable<BrowserKind> BrowsersOf(ExtTarget t)
        => t == ExtTarget.Both ? new[] { BrowserKind.Chrome, BrowserKind.Edge } : new[] { t == ExtTarget.Chrome ? BrowserKind.Chrome : BrowserKind.Edge };

    /// <summary>Browsers this install actually lands in for target t. An archive that only supports one browser installs only there, whatever t says.</summary>
    public static List<BrowserKind> Targets(BrowserExtension e, ExtTarget t)
    {
        if (e == null) return new List<BrowserKind>();
        var sup = new[] { BrowserKind.Chrome, BrowserKind.Edge }.Where(e.Supports).ToList();
        // With zero or one supported browser, t is ignored: an Edge-only archive with t = Chrome
        // yields [Edge]. With both supported, t's browsers are kept in Chrome, Edge order.
        return sup.Count <= 1 ? sup : BrowsersOf(t).Where(sup.Contains).ToList();
    }

    /// <summary>The single browser an archive supports, else null.</summary>
    public static BrowserKind? OnlyFor(BrowserExtension e)
    {
        if (e == null) return null;
        var c = e.Supports(BrowserKind.Chrome);
        var d = e.Supports(BrowserKind.Edge);
        return c && !d ? BrowserKind.Chrome : d && !c ? BrowserKind.Edge : null;
    }

    /// <summary>
    /// Parse inverts this for all three values. Any other value is written as "chrome".
    /// </summary>
    public static string ToKey(ExtTarget t) => t == ExtTarget.Edge ? "edge" : t == ExtTarget.Both ? "both" : "chrome";

    public static ExtTarget? Parse(string s)
        => (s ?? "").Trim().ToLowerInvariant() switch { "chrome" => ExtTarget.Chrome, "edge" => ExtTarget.Edge, "both" => ExtTarget.Both, _ => null };

    // ----- Browser extensions hub --------------------------------------------------------------------------------

    /// <summary>Settings key under which the hub's install picker stores Both.</summary>
    public const string HubBothKey = "both.v2";

    /// <summary>Persisted form of a hub pick; Both is stored as HubBothKey.</summary>
    public static string HubKey(ExtTarget t) => t == ExtTarget.Both ? HubBothKey : ToKey(t);

    /// <summary>Chrome, unless only Edge is present.</summary>
    public static ExtTarget HubDefault(IEnumerable<BrowserKind> present)
    {
        var p = (present ?? Enumerable.Empty<BrowserKind>()).ToList();
        return !p.Contains(BrowserKind.Chrome) && p.Contains(BrowserKind.Edge) ? ExtTarget.Edge : ExtTarget.Chrome;
    }

    /// <summary>Saved pick resolved against the present browsers, plus whether it was saved as the older literal
    /// "both", which itself resolves to the default.</summary>
    public static (ExtTarget Target, bool SelectBoth) HubInitial(string saved, IEnumerable<BrowserKind> present)
    {
        var p = (present ?? Enumerable.Empty<BrowserKind>()).ToList();
        var key = (saved ?? "").Trim().ToLowerInvariant();
        bool selectBoth = key == "both";
        // "both.v2" parses to Both. The older "both" is kept away from Parse, which would read it
        // as Both, so it falls to the default instead.
        var parsed = key == HubBothKey ? (ExtTarget?)ExtTarget.Both : selectBoth ? null : Parse(key);
        // A saved target survives only while it is offered. For example, "both.v2" with only Edge
        // present gives (Edge, false).
        return parsed is { } s && Choices(p).Contains(s) ? (s, selectBoth) : (HubDefault(p), selectBoth);
    }

    // ----- Per-extension enabled / disabled (Extensions panel) --------------------------------------------------
    // Each profile stores this per extension id:
    //   extensions.settings.<id>.disable_reasons  number or []  : 0 / [] enabled, non-zero / non-empty [] disabled
    //   extensions.settings.<id>.state            number        : non-zero enabled, 0 disabled
    // These are only read here, never written.

    /// <summary>Reads one extension's state from a single Preferences JSON text; Unknown when the text or the
    /// entry is missing or unreadable.</summary>
    public static ExtEnableState ReadEnableState(string prefsJson, string extId)
    {
        if (string.IsNullOrEmpty(prefsJson) || !BrowserExtensionParser.IsExtensionId(extId)) return ExtEnableState.Unknown;
        try
        {
            // Nesting deeper than 64 levels throws JsonException, which reads as Unknown.
            using var doc = JsonDocument.Parse(prefsJson, new JsonDocumentOptions { MaxDepth = 64 });
            return FromSettings(doc.RootElement, extId);
        }
        catch (JsonException) { return ExtEnableState.Unknown; }
    }

    private static ExtEnableState FromSettings(JsonElement root, string extId)
    {
        // Every level must be an object. A missing node, or one of another type, means Unknown and
        // never Enabled.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("extensions", out var ex)
            || ex.ValueKind != JsonValueKind.Object || !ex.TryGetProperty("settings", out var st)
            || st.ValueKind != JsonValueKind.Object || !st.TryGetProperty(extId, out var e)
            || e.ValueKind != JsonValueKind.Object)
            return ExtEnableState.Unknown;
        // disable_reasons outranks state. A fractional or out-of-range number, or another kind
        // such as a string or null, falls through to state.
        if (e.TryGetProperty("disable_reasons", out var r))
        {
            if (r.ValueKind == JsonValueKind.Number && r.TryGetInt64(out var n)) return n == 0 ? ExtEnableState.Enabled : ExtEnableState.Disabled;
            if (r.ValueKind == JsonValueKind.Array) return r.GetArrayLength() <= 0 ? ExtEnableState.Enabled : ExtEnableState.Disabled;
        }
        // state counts only as an Int32 number. Anything else reaches the default below.
        if (e.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var v))
            return v != 0 ? ExtEnableState.Enabled : ExtEnableState.Disabled;
        return ExtEnableState.Enabled; // an explicit entry with no state flag reads as on
    }

    /// <summary>Secure Preferences wins when it has an opinion; plain Preferences answers otherwise.</summary>
    public static ExtEnableState Combine(ExtEnableState secure, ExtEnableState plain)
        => secure == ExtEnableState.Unknown ? plain : secure;

    /// <summary>For display only: Enabled in any profile outweighs Disabled in another. Unknown once no profile was
    /// readable.</summary>
    public static ExtEnableState Merge(IEnumerable<ExtEnableState> perProfile)
    {
        var l = (perProfile ?? Enumerable.Empty<ExtEnableState>()).ToList();
        // Empty input gives Unknown. For example, [Disabled, Enabled, Unknown] gives Enabled.
        return l.Contains(ExtEnableState.Enabled) ? ExtEnableState.Enabled
             : l.Contains(ExtEnableState.Disabled) ? ExtEnableState.Disabled
             : ExtEnableState.Unknown;
    }

    /// <summary>One state per extension id, combined per profile from Secure Preferences and Preferences, then
    /// merged across profiles.</summary>
    public static Dictionary<string, ExtEnableState> ScanEnableStates(string userDataDir, IEnumerable<string> ids)
    {
        // Invalid ids are dropped and never appear in the result. Duplicates collapse to one key.
        var want = (ids ?? Enumerable.Empty<string>()).Where(BrowserExtensionParser.IsExtensionId).Distinct().ToList();
        var found = want.ToDictionary(i => i, _ => new List<ExtEnableState>(), StringComparer.Ordinal);
        foreach (var p in BrowserProfileScan.Profiles(userDataDir))
        {
            var dir = System.IO.Path.Combine(userDataDir, p);
            // Each file is read and parsed once per profile, then queried for every id.
            var sec = ParseJson(ReadText(System.IO.Path.Combine(dir, "Secure Preferences")));
            var plain = ParseJson(ReadText(System.IO.Path.Combine(dir, "Preferences")));
            try
            {
                foreach (var id in want) found[id].Add(Combine(
                    sec == null ? ExtEnableState.Unknown : FromSettings(sec.RootElement, id),
                    plain == null ? ExtEnableState.Unknown : FromSettings(plain.RootElement, id)));
            }
            finally { sec?.Dispose(); plain?.Dispose(); }
        }
        // Every wanted id gets a value. With no profiles, or no entry in any of them, that value
        // is Unknown.
        return found.ToDictionary(kv => kv.Key, kv => Merge(kv.Value), StringComparer.Ordinal);
    }

    private static JsonDocument ParseJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Default options reject comments and trailing commas, so such a file reads as Unknown.
        try { return JsonDocument.Parse(s, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException) { return null; }
    }

    private static string ReadText(string path)
    {
        try
        {
            var fi = new System.IO.FileInfo(path);
            // A missing file or one over 32 MiB gives null, which becomes Unknown.
            if (!fi.Exists || fi.Length > 32L * 1024 * 1024) return null;
            // Share Write so a Preferences file held open by the browser still reads.
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
            using var sr = new System.IO.StreamReader(fs);
            return sr.ReadToEnd();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return null; }
    }
}
