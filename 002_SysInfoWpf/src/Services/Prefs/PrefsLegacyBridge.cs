using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs;

/// <summary>
/// Two-way pipe between the new store and the legacy individual stores that the
/// rest of the app still reads and writes directly.
/// </summary>
public sealed class PrefsLegacyBridge
{
    private const string ThemeKey = "ui.theme";
    private const string LangKey = "ui.language";

    /// <summary>Invert <see cref="PrefsMigrations.IniMap"/>.</summary>
    private static readonly Dictionary<string, string> PrefToIni =
        PrefsMigrations.IniMap.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);

    private readonly UserPrefs _prefs;
    private readonly Legacy _l;
    /// <summary>
    /// Blocks feedback. A legacy write that calls back into a Push method on this thread re-enters
    /// the lock, which is reentrant, and returns early instead of echoing the value into the store.
    /// </summary>
    private bool _applying;      // true while writing into a legacy store from the store
    private readonly object _gate = new();

    public PrefsLegacyBridge(UserPrefs prefs, Legacy legacy)
    {
        _prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        _l = legacy ?? throw new ArgumentNullException(nameof(legacy));
    }

    /// <summary>A preference the new path may serve: Server scope, or a portable one on the device path.</summary>
    private static PrefDef? Bridged(string key, bool device)
    {
        var d = PrefCatalog.Find(key);
        if (d == null) return null;
        // Only Server-scope keys pass on the normal path. Other scopes pass only on the device
        // path, and only when portable.
        if (d.Scope != PrefScope.Server && (!device || !PrefCatalog.IsPortable(key))) return null;
        return d;
    }

    /// <summary>Tray icon slots in the legacy settings.</summary>
    private static bool IsIcon(string iniKey) =>
        iniKey.StartsWith("TrayIcon", StringComparison.Ordinal);

    /// <summary>
    /// Replace the image embedded in a serialised tray icon slot, keeping
    /// its other five fields intact. Slots are positional, so only index 5 is
    /// ever touched.
    /// </summary>
    internal static string WithImage(string slot, string image)
    {
        var f = (slot ?? "").Split('|');
        // A slot of fewer than five fields is returned unchanged. Fields past the sixth are
        // dropped, so "a|b|c|d|e|x|y" with image "z" gives "a|b|c|d|e|z".
        if (f.Length < 5) return slot!;
        return string.Join("|", f.Take(5)) + "|" + image;
    }

    private static string ImageOf(string slot)
    {
        var f = (slot ?? "").Split('|');
        // The image is the sixth field. A slot of five or fewer fields has none.
        return f.Length > 5 ? f[5] : "";
    }

    /// <summary>Reflect the legacy settings into the prefs doc.</summary>
    public void PushIni()
    {
        lock (_gate)
        {
            if (_applying) return;
            try
            {
                foreach (var kv in _l.ExportIni())
                {
                    if (!PrefsMigrations.IniMap.TryGetValue(kv.Key, out var prefKey)) continue;
                    var def = Bridged(prefKey, true);
                    if (def == null) continue;
                    // An icon slot is stored without its embedded image.
                    var node = PrefsMigrations.FromIni(
                        def, IsIcon(kv.Key) ? WithImage(kv.Value, "") : kv.Value);
                    if (node == null || !def.Accepts(node)) continue;
                    _prefs.Set(prefKey, node);
                }
            }
            catch (Exception ex) { Diag.Silent("PrefsBridge.pushIni", ex); }
        }
    }

    /// <summary>
    /// Lowercased so a case-only difference is never recorded as a store edit. Apply compares
    /// themes ignoring case.
    /// </summary>
    public void PushTheme() => PushText(ThemeKey, _l.GetTheme?.Invoke()?.ToLowerInvariant());
    public void PushLanguage(string? lang) => PushText(LangKey, lang);

    private void PushText(string key, string? v)
    {
        lock (_gate)
        {
            // A null means the legacy side has no value. It is skipped, not stored as null.
            if (_applying || v == null) return;
            _prefs.Set(key, v);
        }
    }

    /// <summary>
    /// Store changed: apply it into its legacy home. Refuses a value the
    /// catalogue does not accept.
    /// </summary>
    public void Apply(string key) => Apply(key, device: false);

    private void Apply(string key, bool device)
    {
        var def = Bridged(key, device);
        if (def == null) return;

        lock (_gate)
        {
            // With no stored value, the legacy side keeps whatever it already has.
            if (_applying || !_prefs.Has(key)) return;
            try
            {
                var node = _prefs.Get<JsonNode?>(key, null);
                if (node == null || !def.Accepts(node)) return;

                // Set only after validation. The finally clears it on every exit, including
                // exceptions.
                _applying = true;
                if (key == ThemeKey)
                {
                    var theme = node.GetValue<string>();
                    // Reapplying the current theme is skipped, comparing without regard to case.
                    if (!string.Equals(theme, _l.GetTheme?.Invoke(), StringComparison.OrdinalIgnoreCase))
                        _l.ApplyTheme?.Invoke(theme);
                }
                else if (key == LangKey)
                {
                    _l.SaveLanguage?.Invoke(node.GetValue<string>());
                }
                else if (PrefToIni.TryGetValue(key, out var iniKey))
                {
                    var cur = PrefsMigrations.ToIni(def, node);
                    // An icon slot keeps the image the legacy store already holds.
                    _l.ExportIni().TryGetValue(iniKey, out var have);
                    // The store copy has no image, so the image the legacy slot already holds is
                    // spliced back in before comparing.
                    if (IsIcon(iniKey)) cur = WithImage(cur!, ImageOf(have ?? ""));
                    // Writes only on a real difference, so unchanged keys never rewrite the legacy
                    // settings.
                    if (cur != null && !string.Equals(cur, have, StringComparison.Ordinal))
                        _l.ImportIni(new Dictionary<string, string?>(StringComparer.Ordinal)
                        {
                            [iniKey] = cur
                        });
                }
            }
            catch (Exception ex) { Diag.Silent("PrefsBridge.apply " + key, ex); }
            finally { _applying = false; }
        }
    }

    /// <summary>
    /// Bring the two together once: where the store holds a value, it is applied
    /// into the app; then the app's current values are pushed into the store.
    /// </summary>
    public void Reconcile()
    {
        // A key the legacy side claims keeps its legacy value.
        foreach (var kv in PrefToIni)
        {
            var legacyWins = false;
            // A missing or throwing callback counts as "legacy does not win".
            try { legacyWins = _l.LegacyWins?.Invoke(kv.Value) == true; }
            catch (Exception ex) { Diag.Silent("PrefsBridge.legacyWins", ex); }

            // After a rehome, portable keys that are not Server scope are applied as well.
            if (!legacyWins) Apply(kv.Key, device: _prefs.Rehomed);
        }

        Apply(ThemeKey);

        // Read before Apply, because the push step below depends on whether the store started with
        // a language.
        var hadLanguage = _prefs.Has(LangKey);
        Apply(LangKey);

        // Pushing after applying means the legacy side already carries the stored values. The push
        // then adds only what the store lacked or what legacy kept.
        PushIni();
        PushTheme();
        // No store copy holds a language yet: seed it from the running app.
        if (!hadLanguage) PushLanguage(_l.GetLanguage?.Invoke());
    }

    /// <summary>Access to the legacy stores.</summary>
    public sealed class Legacy
    {
        public Func<IDictionary<string, string?>>? ExportIni;
        public Action<IDictionary<string, string?>>? ImportIni;
        public Func<string?>? GetTheme;
        public Action<string>? ApplyTheme;
        public Func<string?>? GetLanguage;
        public Action<string?>? SaveLanguage;
        /// <summary>
        /// True when the legacy value for an ini key must not be overwritten from the store.
        /// </summary>
        public Func<string, bool>? LegacyWins;
    }
}
