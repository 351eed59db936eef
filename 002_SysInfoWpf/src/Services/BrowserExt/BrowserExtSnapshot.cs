using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>
/// One read of the machine's browser-extension facts: which browsers are installed (and where),
/// what each browser profile holds, which extensions carry this program's install key, whether
/// each is switched on, and the unpacked personal (ZIP) builds. Taken off the UI thread
/// (<see cref="TakeMachine"/>); the hub and the New-PC wizard read it afterwards.
/// </summary>
public sealed class BrowserExtSnapshot
{
    /// <summary>The fixed browser axis every list is ordered along.</summary>
    public static readonly IReadOnlyList<BrowserKind> Browsers = new[] { BrowserKind.Chrome, BrowserKind.Edge };

    /// <summary>Browser → full path of its exe, only for the browsers found on this PC.</summary>
    public Dictionary<BrowserKind, string> Exe { get; } = new();

    /// <summary>Browser → the extensions its profiles hold (every browser of <see cref="Browsers"/> has a list).</summary>
    public Dictionary<BrowserKind, List<InstalledBrowserExtension>> Installed { get; } = new();

    /// <summary>The browsers installed on this PC, in <see cref="Browsers"/> order.</summary>
    public IEnumerable<BrowserKind> Present => Browsers.Where(Exe.ContainsKey);

    /// <summary>64-bit Windows: the install keys live under WOW6432Node.</summary>
    public bool Is64 { get; init; } = Environment.Is64BitOperatingSystem;

    private readonly Dictionary<string, Dictionary<BrowserKind, ExtBrowserState>> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<BrowserKind, Dictionary<string, ExtEnableState>> _enable = new();
    private readonly Dictionary<string, (ExtZipState State, string Version)> _zips = new(StringComparer.Ordinal);

    private static readonly IReadOnlyDictionary<BrowserKind, ExtBrowserState> NoStates =
        new Dictionary<BrowserKind, ExtBrowserState>();

    /// <summary>Reads the browsers, profiles, install keys, enable states and ZIP folders for the catalog.</summary>
    public static BrowserExtSnapshot TakeMachine(IEnumerable<BrowserExtension> catalog)
    {
        var cat = (catalog ?? Enumerable.Empty<BrowserExtension>()).Where(e => e != null).ToList();
        var s = new BrowserExtSnapshot();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var b in Browsers)
        {
            var exe = FindBrowserExe(b);
            if (exe.Length > 0) s.Exe[b] = exe;
            var dir = BrowserProfileScan.UserDataDir(b, local);
            List<InstalledBrowserExtension> list;
            try { list = BrowserProfileScan.Scan(b, dir); }
            catch (Exception ex) { Diag.Log("BrowserExt", "Warn", "profile scan " + b, ex); list = new(); }
            s.Installed[b] = list;
            var ids = list.Select(x => x.Id).Concat(cat.Select(e => e.IdFor(b))).Where(BrowserExtensionParser.IsExtensionId);
            try { s._enable[b] = BrowserExtTarget.ScanEnableStates(dir, ids); }
            catch (Exception ex) { Diag.Log("BrowserExt", "Warn", "enable scan " + b, ex); s._enable[b] = new(); }
        }

        IExtRegistry reg = null;
        try { reg = new Win32ExtRegistry(); } catch (Exception ex) { Diag.Silent("BrowserExt", ex); }
        foreach (var e in cat)
        {
            if (e.UsesZip) { s._zips[e.Id] = ReadZip(e); continue; }
            var st = new Dictionary<BrowserKind, ExtBrowserState>();
            foreach (var b in Browsers)
            {
                var id = e.IdFor(b);
                var key = false;
                if (reg != null && BrowserExtensionParser.IsExtensionId(id))
                {
                    try { key = BrowserExtLogic.HasRegistryInstall(reg, b, id, s.Is64); }
                    catch (Exception ex) { Diag.Silent("BrowserExt", ex); }
                }
                st[b] = ExtBulkLogic.StateOf(e.Supports(b), s.Exe.ContainsKey(b), key, s.InProfile(b, id));
            }
            s._states[e.Id] = st;
        }
        return s;
    }

    /// <summary>State of a catalog extension (by catalog id) in each browser; empty when unknown.</summary>
    public IReadOnlyDictionary<BrowserKind, ExtBrowserState> StatesOf(string catalogId)
        => catalogId != null && _states.TryGetValue(catalogId, out var st) ? st : NoStates;

    /// <summary>True when any profile of the browser holds the extension id.</summary>
    public bool InProfile(BrowserKind b, string extId)
        => !string.IsNullOrEmpty(extId) && Installed.TryGetValue(b, out var list)
           && list.Any(x => string.Equals(x.Id, extId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The extension's on/off state in the browser's profiles.</summary>
    public ExtEnableState EnableOf(BrowserKind b, string extId)
        => !string.IsNullOrEmpty(extId) && _enable.TryGetValue(b, out var m) && m.TryGetValue(extId, out var s)
           ? s : ExtEnableState.Unknown;

    /// <summary>
    /// Installed through this program's key but not on yet: the browser has not picked the key up
    /// (Pending), or the profile holds it switched off.
    /// </summary>
    public bool WaitingEnable(BrowserKind b, BrowserExtension e)
    {
        if (e == null || !e.Supports(b)) return false;
        var st = StatesOf(e.Id).TryGetValue(b, out var s) ? s : ExtBrowserState.Unknown;
        if (st == ExtBrowserState.Pending) return true;
        return st is ExtBrowserState.InstalledByQa or ExtBrowserState.Installed
               && EnableOf(b, e.IdFor(b)) == ExtEnableState.Disabled;
    }

    /// <summary>State of a personal (ZIP) build: unpacked, unpacked at an older version, or not there.</summary>
    public ExtZipState ZipOf(string catalogId)
        => catalogId != null && _zips.TryGetValue(catalogId, out var z) ? z.State : ExtZipState.NotInstalled;

    /// <summary>The unpacked personal build's version, "" when none is there.</summary>
    public string ZipVersionOf(string catalogId)
        => catalogId != null && _zips.TryGetValue(catalogId, out var z) ? z.Version : "";

    private static (ExtZipState, string) ReadZip(BrowserExtension e)
    {
        try
        {
            var folder = ExtZipGuide.FolderOf(e);
            var manifest = Path.Combine(folder, "manifest.json");
            if (!File.Exists(manifest)) return (ExtZipState.NotInstalled, "");
            var have = "";
            using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifest),
                       new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = System.Text.Json.JsonCommentHandling.Skip }))
            {
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                    have = v.GetString() ?? "";
            }
            var newer = e.ZipVersion.Length > 0 && have.Length > 0 && BrowserProfileScan.CompareVersion(e.ZipVersion, have) > 0;
            return (newer ? ExtZipState.UpdateAvailable : ExtZipState.Installed, have);
        }
        catch (Exception ex)
        {
            Diag.Silent("BrowserExt", ex);
            return (ExtZipState.NotInstalled, "");
        }
    }

    /// <summary>Full path of the browser's exe (App Paths, then the usual install folders); "" when not found.</summary>
    public static string FindBrowserExe(BrowserKind b)
    {
        var name = b == BrowserKind.Edge ? "msedge.exe" : "chrome.exe";
        try
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name);
                var p = (k?.GetValue(null) as string)?.Trim().Trim('"');
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
        }
        catch (Exception ex) { Diag.Silent("BrowserExt", ex); }
        var sub = b == BrowserKind.Edge ? @"Microsoft\Edge\Application" : @"Google\Chrome\Application";
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                 })
        {
            if (string.IsNullOrEmpty(root)) continue;
            var p = Path.Combine(root, sub, name);
            if (File.Exists(p)) return p;
        }
        return "";
    }
}
