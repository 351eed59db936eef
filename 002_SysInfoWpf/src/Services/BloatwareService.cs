using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SysInfoWpf.Services.Bloat;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Services;

/// <summary>
/// Finds the preinstalled software the uninstall page tags as bloat: Store packages provisioned
/// with Windows or by the PC maker (<see cref="BloatScopePlan.ScanScript"/>), and Win32 programs of
/// known OEM / trial-antivirus / promotional publishers installed with the OS
/// (<see cref="BloatwarePreinstall"/>). Win32 removal goes through the uninstall page; Store packages
/// are removed here for the scope the page previews, and each removal is kept in the history.
/// </summary>
public static class BloatwareService
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static List<BloatwareItem>? _cache;

    // Publishers / names by group. Short keywords match whole words only (BloatwarePreinstall.KeywordHit).
    private static readonly string[] OemWords =
    {
        "Dell", "Alienware", "HP Inc", "Hewlett-Packard", "HP Support", "HP Wolf", "HP Smart", "Lenovo", "Vantage",
        "ASUS", "ASUSTeK", "Armoury", "MyASUS", "Acer", "Care Center", "MSI Center", "Dragon Center", "Samsung Electronics",
        "Toshiba", "Dynabook", "Fujitsu", "Huawei PC Manager", "CyberLink", "Realtek Audio Console",
    };
    private static readonly string[] TrialAvWords = { "McAfee", "Norton", "Avast", "AVG", "Avira", "Trend Micro", "Kaspersky", "ESET", "Bitdefender" };
    private static readonly string[] SponsoredWords =
    {
        "Spotify", "Disney", "Netflix", "TikTok", "Instagram", "Facebook", "PrimeVideo", "Amazon", "CandyCrush", "king.com",
        "WildTangent", "Booking", "ExpressVPN", "Dropbox promotion", "Clipchamp", "LinkedIn",
    };

    private static bool Any(string text, IEnumerable<string> words) => words.Any(w => BloatwarePreinstall.KeywordHit(text, w));

    /// <summary>Group of an item by its name and publisher.</summary>
    public static BloatwareCategory CategoryOf(string name, string publisher, bool isAppx, string identity = "")
    {
        var text = name + " " + publisher + " " + identity;
        if (Any(text, TrialAvWords)) return BloatwareCategory.TrialAV;
        if (Any(text, SponsoredWords)) return BloatwareCategory.Sponsored;
        if (Any(text, OemWords)) return BloatwareCategory.OEM;
        if (isAppx && (identity.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                       || identity.StartsWith("MicrosoftWindows", StringComparison.OrdinalIgnoreCase)
                       || identity.StartsWith("MSTeams", StringComparison.OrdinalIgnoreCase)))
            return BloatwareCategory.WindowsBundle;
        return BloatwareCategory.Other;
    }

    /// <summary>How safe removing an item of this group is: trial antivirus and promotions are
    /// recommended, maker tools (drivers' helpers, hotkeys) need a look, bundled Windows apps are optional.</summary>
    public static BloatwareSafety SafetyOf(BloatwareCategory c) => c switch
    {
        BloatwareCategory.TrialAV or BloatwareCategory.Sponsored => BloatwareSafety.Recommended,
        BloatwareCategory.OEM => BloatwareSafety.Caution,
        _ => BloatwareSafety.Optional,
    };

    /// <summary>The list of preinstalled items; cached until <paramref name="forceRefresh"/>.</summary>
    public static async Task<List<BloatwareItem>> ScanBloatwareAsync(IProgress<string>? progress, bool forceRefresh = false)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_cache != null && !forceRefresh) return _cache.ToList();
            var list = new List<BloatwareItem>();
            progress?.Report(LanguageManager.IsEnglish ? "Reading Store packages…" : "Đang đọc gói Store…");
            try { list.AddRange(await Task.Run(ScanAppx).ConfigureAwait(false)); }
            catch (Exception ex) { Diag.Log("Bloatware", "Warn", "appx scan", ex); }
            progress?.Report(LanguageManager.IsEnglish ? "Reading installed programs…" : "Đang đọc phần mềm đã cài…");
            try { list.AddRange(await Task.Run(ScanWin32).ConfigureAwait(false)); }
            catch (Exception ex) { Diag.Log("Bloatware", "Warn", "win32 scan", ex); }
            _cache = list;
            return list.ToList();
        }
        finally { Gate.Release(); }
    }

    private static List<BloatwareItem> ScanAppx()
    {
        var items = new List<BloatwareItem>();
        var (ok, json) = PowerShell(BloatScopePlan.ScanScript, 120000);
        if (!ok || string.IsNullOrWhiteSpace(json)) return items;
        BloatScopePlan.Clear();
        using var doc = JsonDocument.Parse(json);
        var rows = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
        string S(JsonElement r, string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        bool B(JsonElement r, string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        int I(JsonElement r, string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : -1;
        foreach (var r in rows)
        {
            var name = S(r, "Name");
            var full = S(r, "PackageFullName");
            if (name.Length == 0 || BloatwarePreinstall.IsProtectedPackage(name)) continue;
            var info = new AppxScopeInfo
            {
                Name = name, FullName = full, Provisioned = B(r, "Provisioned"), ProvisionKnown = B(r, "ProvisionKnown"),
                ProvisionedOnly = B(r, "ProvisionedOnly"), AllUsersInstalled = I(r, "AllUsersCount"),
                ProvisionedNames = BloatScopePlan.SplitNames(S(r, "ProvNames")),
            };
            if (!BloatwarePreinstall.IsAppxPreinstalled(info.Provisioned, info.ProvisionKnown)) continue;
            BloatScopePlan.Put(info);
            var cat = CategoryOf(name, S(r, "Publisher"), true, name);
            items.Add(new BloatwareItem
            {
                Name = BloatwareNames.Choose(null, name), Publisher = PublisherName(S(r, "Publisher")), Version = S(r, "Version"),
                Category = cat, Safety = SafetyOf(cat), IsSelected = SafetyOf(cat) == BloatwareSafety.Recommended,
                IsAppx = true, PackageFullName = full, PackageFamilyName = S(r, "PackageFamilyName"),
                InstallLocation = S(r, "InstallLocation"), ProvisionedOnly = info.ProvisionedOnly,
                Description = "",
            });
        }
        return items;
    }

    /// <summary>"CN=Spotify AB, O=..." → "Spotify AB".</summary>
    private static string PublisherName(string dn)
    {
        var cn = (dn ?? "").Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
        return cn != null ? cn[3..].Trim('"') : dn ?? "";
    }

    private static List<BloatwareItem> ScanWin32()
    {
        var items = new List<BloatwareItem>();
        var os = ReadOriginalOsInstallDate();
        foreach (var e in UninstallEngine.ListAll())
        {
            if (e.SystemComponent == 1 || e.NoRemove || e.ParentKey.Length > 0) continue;
            var cat = CategoryOf(e.Name, e.Publisher, false);
            if (cat == BloatwareCategory.Other) continue;
            if (!BloatwarePreinstall.IsWin32Preinstalled(BloatwarePreinstall.ParseInstallDate(e.InstallDate), os,
                    cat == BloatwareCategory.OEM || cat == BloatwareCategory.TrialAV)) continue;
            items.Add(new BloatwareItem
            {
                Name = e.Name, Publisher = e.Publisher, Version = e.Version, Category = cat, Safety = SafetyOf(cat),
                IsSelected = SafetyOf(cat) == BloatwareSafety.Recommended, IsAppx = false,
                UninstallString = e.Uninstall, QuietUninstallString = e.Quiet, InstallLocation = e.Location,
                DisplayIcon = e.DisplayIcon, Description = "",
            });
        }
        return items;
    }

    /// <summary>The date Windows was first installed on this PC (before feature upgrades), or null.</summary>
    public static DateTime? ReadOriginalOsInstallDate()
    {
        var seconds = new List<long>();
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var cv = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                if (cv?.GetValue("InstallDate") is int d) seconds.Add((uint)d);
            // Every feature upgrade keeps the previous OS's data under "Source OS (Updated on ...)".
            using var setup = lm.OpenSubKey(@"SYSTEM\Setup", false);
            foreach (var n in setup?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                if (!n.StartsWith("Source OS", StringComparison.OrdinalIgnoreCase)) continue;
                using var k = setup!.OpenSubKey(n, false);
                if (k?.GetValue("InstallDate") is int s) seconds.Add((uint)s);
            }
        }
        catch (Exception ex) { Diag.Silent("Bloatware.OsDate", ex); }
        return BloatwarePreinstall.OriginalOsInstallDate(seconds);
    }

    /// <summary>Where each bloat removal is recorded (bloatware_history.json, see SettingsGroups).</summary>
    public static string HistoryPath => Path.Combine(AppPaths.Local, "bloatware_history.json");

    /// <summary>Runs the all-accounts removal script.</summary>
    internal static IProcRunner Runner = new RealProcRunner();

    /// <summary>Removes one Store package for <paramref name="scope"/> (as
    /// <see cref="BloatScopePlan.PreviewLines"/> showed it) and writes the removal to the history.</summary>
    public static async Task<BloatRunResult> RemoveAppxAsync(BloatwareItem it, AppRestoreLogic.AppxScope scope, string? historyPath = null)
    {
        var info = BloatScopePlan.Get(it.PackageFullName);
        bool ok;
        if (scope == AppRestoreLogic.AppxScope.ThisUserOnly)
        {
            // A package only provisioned is not installed for this account: the preview skips it.
            if (info?.ProvisionedOnly ?? it.ProvisionedOnly) return BloatRunResult.Skipped;
            var (vi, en) = await StoreAppService.RemoveAsync(it.PackageFullName).ConfigureAwait(false);
            ok = vi.Length == 0 && en.Length == 0;
            if (!ok) Diag.Log("Bloatware", "Warn", "remove " + it.PackageFullName + ": " + en);
        }
        else
        {
            var enc = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(RemoveAllScript(it, info)));
            var r = await Task.Run(() => Runner.Run("powershell.exe",
                ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", enc], 300000)).ConfigureAwait(false);
            ok = r.Ok;
            if (!ok) Diag.Log("Bloatware", "Warn", "remove all users " + it.PackageFullName + " exit " + r.ExitCode + ": " + r.Err.Trim());
        }
        if (!ok) return BloatRunResult.Failed;
        Record(it, scope, historyPath ?? HistoryPath);
        return BloatRunResult.Applied;
    }

    /// <summary>Every account's copy, then the provisioned package: by its listed names, or by
    /// the package name when the provisioned list was unreadable.</summary>
    private static string RemoveAllScript(BloatwareItem it, AppxScopeInfo? info)
    {
        var name = info?.Name is { Length: > 0 } n ? n : (it.PackageFullName ?? "").Split('_')[0];
        var sb = new System.Text.StringBuilder("$ErrorActionPreference='Stop'; ");
        sb.Append("Get-AppxPackage -AllUsers -Name ").Append(PsQuoting.Quote(name)).Append(" | Remove-AppxPackage -AllUsers; ");
        if (info is null || !info.ProvisionKnown)
            sb.Append("Get-AppxProvisionedPackage -Online | Where-Object { $_.DisplayName -eq ").Append(PsQuoting.Quote(name))
              .Append(" } | Remove-AppxProvisionedPackage -Online | Out-Null; ");
        else
            foreach (var pn in info.ProvisionedNames)
                sb.Append("Remove-AppxProvisionedPackage -Online -PackageName ").Append(PsQuoting.Quote(pn)).Append(" | Out-Null; ");
        return sb.Append("exit 0").ToString();
    }

    private static string IdentityKey(RemovedBloatwareEntry e) => BloatHistoryStore.IdentityKey(e.IsAppx,
        e.PackageFamilyName, e.PackageFullName, e.Name, e.Publisher, e.RemovedScope, e.UserSid);

    /// <summary>Adds the removal to the history; an earlier entry for the same package, scope and
    /// account is replaced.</summary>
    private static void Record(BloatwareItem it, AppRestoreLogic.AppxScope scope, string path)
    {
        string sid = "";
        try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? ""; }
        catch (Exception ex) { Diag.Silent("Bloatware.Sid", ex); }
        var e = new RemovedBloatwareEntry
        {
            Name = it.Name, Publisher = it.Publisher, Version = it.Version, CategoryName = it.CategoryName, IsAppx = it.IsAppx,
            PackageFullName = it.PackageFullName, PackageFamilyName = it.PackageFamilyName, InstallLocation = it.InstallLocation,
            WingetId = it.WingetId, StoreProductId = it.StoreProductId, RemovedScope = scope.ToString(), UserSid = sid,
        };
        var key = IdentityKey(e);
        if (!BloatHistoryStore.Update<RemovedBloatwareEntry>(path, l => { l.RemoveAll(x => IdentityKey(x) == key); l.Add(e); return true; }, out var err))
            Diag.Log("Bloatware", "Warn", "history: " + err);
    }

    /// <summary>Puts a removed package back through <see cref="AppRestoreService"/>; a restored
    /// entry leaves the history.</summary>
    public static async Task<AppRestoreStep> RestoreAsync(RemovedBloatwareEntry e, IProgress<string> log)
    {
        var step = await AppRestoreService.RestoreAsync(RestoreEntry(e), log);
        if (step == AppRestoreStep.Requested
            && !BloatHistoryStore.Update<RemovedBloatwareEntry>(HistoryPath, l => l.RemoveAll(x => x.Id == e.Id) > 0, out var err))
            Diag.Log("Bloatware", "Warn", "history: " + err);
        return step;
    }

    /// <summary>The entry AppRestoreService restores: the scan leaves StoreProductId empty, so the
    /// Store id comes from AppRestoreService.Catalog() by package name.</summary>
    internal static AppRestoreEntry RestoreEntry(RemovedBloatwareEntry e)
    {
        var id = !string.IsNullOrWhiteSpace(e.PackageFamilyName) ? e.PackageFamilyName : e.PackageFullName ?? "";
        var pkg = id.Length > 0 ? id.Split('_')[0] : e.Name ?? "";
        var store = !string.IsNullOrWhiteSpace(e.StoreProductId) ? e.StoreProductId
            : AppRestoreService.Catalog().FirstOrDefault(c => string.Equals(c.PackageName, pkg, StringComparison.OrdinalIgnoreCase))?.StoreId ?? "";
        return new AppRestoreEntry { Name = e.Name ?? "", PackageName = pkg, StoreId = store };
    }

    /// <summary>Runs a program hidden and waits up to <paramref name="timeoutMs"/>; true on exit code 0.</summary>
    public static bool RunProcess(string exe, string args, int timeoutMs)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args ?? "")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p == null) return false;
            p.OutputDataReceived += (_, _) => { };
            p.ErrorDataReceived += (_, _) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch (Exception) { } return false; }
            return p.ExitCode == 0;
        }
        catch (Exception ex) { Diag.Log("Bloatware", "Warn", "run " + exe, ex); return false; }
    }

    private static (bool Ok, string Out) PowerShell(string script, int timeoutMs)
    {
        try
        {
            var enc = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            using var p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            });
            if (p == null) return (false, "");
            var outTask = p.StandardOutput.ReadToEndAsync();
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch (Exception) { } return (false, ""); }
            return (true, outTask.GetAwaiter().GetResult());
        }
        catch (Exception ex) { Diag.Log("Bloatware", "Warn", "powershell", ex); return (false, ""); }
    }
}
