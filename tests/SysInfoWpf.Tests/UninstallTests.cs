using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Bloat;
using SysInfoWpf.Services.BrowserExt;
using Xunit;

namespace SysInfoWpf.Tests;

// Uninstall area: uninstall flow, leftover rules, deep clean/undo, antivirus check, browser
// extensions (profile scan, install keys, bulk plan, search) and bloat
// flags / scope. The uninstall and leftover classes are internal to the program.
public class UninstallTests
{
    private const string IdA = "aaaabbbbccccddddeeeeffffgggghhhh";
    private const string IdB = "ppppoooonnnnmmmmllllkkkkjjjjiiii";

    private sealed class FakeReg : IExtRegistry
    {
        public readonly Dictionary<string, Dictionary<string, string>> Keys = new(StringComparer.OrdinalIgnoreCase);
        public bool KeyExists(string path) => Keys.ContainsKey(path);
        public string? GetString(string path, string name) => Keys.TryGetValue(path, out var k) && k.TryGetValue(name, out var v) ? v : null;
        public void SetString(string path, string name, string value)
        {
            if (!Keys.TryGetValue(path, out var k)) Keys[path] = k = new();
            k[name] = value;
        }
        public void DeleteKey(string path) => Keys.Remove(path);
    }

    private static BrowserExtension Ext(string slug, string chromeId, string edgeId = "") => new()
    {
        Id = slug, Name = slug, ChromeId = chromeId, ChromeUpdateUrl = BrowserExtensionParser.ChromeStoreUpdateUrl,
        EdgeId = edgeId, EdgeUpdateUrl = edgeId.Length > 0 ? BrowserExtensionParser.EdgeStoreUpdateUrl : "",
    };

    [Fact]
    public void ProfileScan_ReadsNewestManifestAndLocalizedNameAcrossProfiles()
    {
        var root = Path.Combine(Path.GetTempPath(), "un-ext-" + Guid.NewGuid().ToString("N"));
        try
        {
            void Manifest(string profile, string ver, string json)
            {
                var d = Path.Combine(root, profile, "Extensions", IdA, ver);
                Directory.CreateDirectory(d);
                File.WriteAllText(Path.Combine(root, profile, "Preferences"), "{}");
                File.WriteAllText(Path.Combine(d, "manifest.json"), json);
            }
            Manifest("Default", "1.9_0", """{"name":"Old","version":"1.9"}""");
            Manifest("Default", "1.10_0", """{"name":"__MSG_app__","version":"1.10","default_locale":"en",}""");
            Directory.CreateDirectory(Path.Combine(root, "Default", "Extensions", IdA, "1.10_0", "_locales", "en"));
            File.WriteAllText(Path.Combine(root, "Default", "Extensions", IdA, "1.10_0", "_locales", "en", "messages.json"),
                """{"app":{"message":"Ad Blocker"}}""");
            Manifest("Profile 2", "1.9_0", """{"name":"Old","version":"1.9"}""");
            Directory.CreateDirectory(Path.Combine(root, "Default", "Extensions", "not-an-id", "1.0"));

            var found = BrowserProfileScan.Scan(BrowserKind.Chrome, root);

            var e = Assert.Single(found);
            Assert.Equal(("Ad Blocker", "1.10"), (e.Name, e.Version));
            Assert.Equal(new[] { "Default", "Profile 2" }, e.Profiles);
        }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } }
    }

    [Fact]
    public void InstallWrites_PutUpdateUrlKeysOnlyForSupportedBrowsers()
    {
        var reg = new FakeReg();
        var chromeOnly = Ext("ublock", IdA);

        var writes = BrowserExtLogic.InstallWrites(chromeOnly, new[] { BrowserKind.Chrome, BrowserKind.Edge }, is64: true);
        BrowserExtLogic.Apply(reg, writes);

        var w = Assert.Single(writes);
        Assert.Equal(@"SOFTWARE\WOW6432Node\Google\Chrome\Extensions\" + IdA, w.Path);
        Assert.Equal(BrowserExtensionParser.ChromeStoreUpdateUrl, reg.GetString(w.Path, "update_url"));
        Assert.True(BrowserExtLogic.HasRegistryInstall(reg, BrowserKind.Chrome, IdA, true));
        Assert.False(BrowserExtLogic.HasRegistryInstall(reg, BrowserKind.Edge, IdA, true));
        // A 32-bit Windows has no WOW6432Node.
        Assert.Equal(@"SOFTWARE\Microsoft\Edge\Extensions\" + IdB,
            Assert.Single(BrowserExtLogic.InstallWrites(Ext("x", "", IdB), new[] { BrowserKind.Edge }, is64: false)).Path);
    }

    [Fact]
    public void BulkRemove_DeletesOurKeysAndSendsUserInstallsToTheBrowserPage()
    {
        var reg = new FakeReg();
        BrowserExtLogic.Apply(reg, BrowserExtLogic.InstallWrites(Ext("a", IdA), new[] { BrowserKind.Chrome }, true));
        var items = new[]
        {
            new ExtBulkItem { Ext = Ext("a", IdA), Key = "a", States = { [BrowserKind.Chrome] = ExtBrowserState.InstalledByQa } },
            new ExtBulkItem { Ext = Ext("b", IdB), Key = "b", States = { [BrowserKind.Chrome] = ExtBrowserState.Installed } },
            new ExtBulkItem { Ext = Ext("c", IdB), Key = "c", States = { [BrowserKind.Chrome] = ExtBrowserState.NotInstalled } },
        };

        var ops = ExtBulkLogic.Plan(items, install: false, ExtTarget.Chrome, new[] { BrowserKind.Chrome });
        var res = ExtBulkLogic.Execute(reg, items, ops, is64: true);

        Assert.Equal(new[] { ("a", ExtBulkOpKind.DeleteKey), ("b", ExtBulkOpKind.OpenPage) }, ops.Select(o => (o.Key, o.Kind)));
        Assert.Contains("a", res.Removed);
        Assert.Empty(reg.Keys);
        Assert.Equal("chrome://extensions/?id=" + IdB, BrowserExtLogic.ExtensionsPageUrl(BrowserKind.Chrome, res.OpenPages.Single().ExtId));
    }

    [Fact]
    public void ExtensionStateRules_RemoveActionAndPresence()
    {
        Assert.Equal(ExtRemoveAction.DeleteRegistry, BrowserExtLogic.RemoveAction(ExtBrowserState.Pending));
        Assert.Equal(ExtRemoveAction.None, BrowserExtLogic.RemoveAction(ExtBrowserState.NotInstalled));
        // A browser that is not on this PC does not count against "present everywhere".
        var withMissing = new Dictionary<BrowserKind, ExtBrowserState>
            { [BrowserKind.Chrome] = ExtBrowserState.Installed, [BrowserKind.Edge] = ExtBrowserState.BrowserMissing };
        Assert.True(BrowserExtLogic.PresentEverywhere(withMissing));
        Assert.False(BrowserExtLogic.PresentEverywhere(new Dictionary<BrowserKind, ExtBrowserState> { [BrowserKind.Edge] = ExtBrowserState.NoBrowser }));
        Assert.False(BrowserExtLogic.PresentEverywhere(new Dictionary<BrowserKind, ExtBrowserState>
            { [BrowserKind.Chrome] = ExtBrowserState.Installed, [BrowserKind.Edge] = ExtBrowserState.NotInstalled }));
        // A bad id is refused before any key is touched.
        Assert.Throws<ArgumentException>(() => BrowserExtLogic.RemoveRegistry(new FakeReg(), BrowserKind.Chrome, @"..\..\x", true));
    }

    [Fact]
    public void CatalogSearch_MatchesEveryWordWithoutVietnameseMarks()
    {
        var cat = new[]
        {
            new BrowserExtension { Id = "adblock", Name = "AdBlock", DescriptionVi = "Trình chặn quảng cáo", Group = "privacy" },
            new BrowserExtension { Id = "dark", Name = "Dark Reader", DescriptionVi = "Chế độ tối cho mọi trang" },
        };
        var groups = new[] { new BrowserExtensionGroup { Id = "privacy", NameVi = "Riêng tư", NameEn = "Privacy" } };
        var entries = BrowserExtLogic.SearchEntries(cat, groups, english: false);

        Assert.Equal(new[] { "adblock" }, BrowserExtLogic.LocalSearch(entries, "chan QUANG cao"));
        Assert.Equal(new[] { "adblock" }, BrowserExtLogic.LocalSearch(entries, "privacy"));
        Assert.Empty(BrowserExtLogic.LocalSearch(entries, "toi quang"));
        Assert.Equal(2, BrowserExtLogic.LocalSearch(entries, "  ").Count);
    }

    [Fact]
    public void WebStoreConfirm_NamesTheRiskyPermissionsOfEachExtension()
    {
        var items = new[]
        {
            new ExtWebItem { Id = IdA, Name = "Reader", Permissions = { "<all_urls>" } },
            new ExtWebItem { Id = IdB, Name = "Clock", Permissions = { "alarms" } },
        };
        var msg = ExtBulkLogic.ConfirmManyMessage(items, english: true, "Chrome");

        var risky = ExtWebSearchLogic.Permission("<all_urls>", true);
        Assert.True(risky.Risky);
        Assert.Contains("• Reader\n   – " + risky.Label, msg);
        Assert.Contains("• Clock: no risky permissions.", msg);
    }

    // The extension page's Chrome Web Store block: a query is trimmed and refused when too short;
    // hits under the rating / users floor are hidden and counted unless the catalog lists them,
    // bad ids are dropped; the sort box orders by users.
    [Fact]
    public void ExtWebSearch_HidesHitsUnderTheSafetyFloorAndSorts()
    {
        const string IdC = "aaaaaaaabbbbbbbbccccccccdddddddd";
        var cfg = new BrowserExtSearchConfig { Mode = ExtSearchMode.Server, MinRatingX10 = 40, MinUsers = 1000 };
        ExtWebItem[] Hits() =>
        [
            new() { Id = IdA, Name = "Small", Rating = 4.5, Users = 2_000 },
            new() { Id = IdB, Name = "Shady", Rating = 2.0, Users = 50 },
            new() { Id = IdC, Name = "Big", Rating = 4.0, Users = 90_000 },
            new() { Id = "not an id", Name = "Broken", Rating = 5, Users = 1_000_000 },
        ];

        var shown = ExtWebSearchLogic.Filter(Hits(), cfg, Array.Empty<string>(), out int hidden);
        Assert.Equal(new[] { "Small", "Big" }, shown.Select(x => x.Name));
        Assert.Equal(1, hidden);
        Assert.Equal(new[] { "Big", "Small" }, ExtRowLogic.Sort(shown, ExtSort.Users).Select(x => x.Name));

        var curated = ExtWebSearchLogic.Filter(Hits(), cfg, new[] { IdB }, out hidden);
        Assert.Equal((3, 0, true), (curated.Count, hidden, curated.Single(x => x.Id == IdB).Curated));
        Assert.Equal("ab cd", ExtWebSearchLogic.NormalizeQuery("  ab \t cd  "));
        Assert.Null(ExtWebSearchLogic.NormalizeQuery(" a "));
    }

    [Fact]
    public void BloatScopePlan_PreviewFollowsTheChosenScope()
    {
        var info = new AppxScopeInfo
        {
            Name = "SpotifyAB.SpotifyMusic", FullName = "SpotifyAB.SpotifyMusic_1.0_x64__zpdnekdrzrea0",
            Provisioned = true, ProvisionKnown = true, AllUsersInstalled = 3, ProvisionedNames = new[] { "SpotifyAB.SpotifyMusic_1.0" },
        };

        var mine = LanguageManager.Both(() => string.Join("\n", BloatScopePlan.PreviewLines(info, AppRestoreLogic.AppxScope.ThisUserOnly))).En.Split('\n');
        var all = LanguageManager.Both(() => string.Join("\n", BloatScopePlan.PreviewLines(info, AppRestoreLogic.AppxScope.AllUsersAndProvisioned))).En.Split('\n');

        Assert.Contains("Kept: 2 other accounts", mine);
        Assert.Contains(mine, l => l.StartsWith("Kept provisioned package"));
        Assert.Contains(all, l => l.StartsWith("Remove for all accounts") && l.Contains("(3 accounts)"));
        Assert.Contains(all, l => l.StartsWith("Remove provisioned package"));
        // Source filter: a provisioned package is not "this account only", a Win32 row is neither.
        Assert.False(BloatScopePlan.MatchSource(true, info, BloatSource.CurrentUserOnly));
        Assert.True(BloatScopePlan.MatchSource(true, info, BloatSource.OtherAccounts));
        Assert.False(BloatScopePlan.MatchSource(false, null, BloatSource.Provisioned));
    }


    [Fact]
    public async Task UninstallFlow_FallsBackFromSilentToVisibleAndReportsRemoved()
    {
        var ran = new List<string>();
        bool present = true, clicksAsked = false;
        var res = await UninstallFlow.RunAsync(
            ("unins000.exe", "/VERYSILENT"), ("unins000.exe", ""), skipSilentMsi: false,
            (exe, args) => { ran.Add(args); if (args.Length == 0) present = false; return Task.FromResult(new RunResult(RunStop.Completed, 0)); },
            () => Task.FromResult(present), () => clicksAsked = true, CancellationToken.None, graceTries: 1, graceMs: 1);

        Assert.Equal(UnFlowKind.Removed, res.Kind);
        Assert.Equal(new[] { "/VERYSILENT", "" }, ran);
        Assert.True(clicksAsked);
    }

    [Fact]
    public async Task UninstallFlow_StopsOnUacRefusalAndMsiBusy()
    {
        Task<bool> still() => Task.FromResult(true);
        var uac = await UninstallFlow.RunAsync(("u.exe", "/S"), ("u.exe", ""), false,
            (_, _) => Task.FromResult(new RunResult(RunStop.UacDeclined, 1223)), still, null, CancellationToken.None, 0, 1);
        var busy = await UninstallFlow.RunAsync(("msiexec.exe", "/x {G} /qn"), null, false,
            (_, _) => Task.FromResult(new RunResult(RunStop.Completed, 1618)), still, null, CancellationToken.None, 0, 1);
        var none = await UninstallFlow.RunAsync(null, null, false, (_, _) => throw new InvalidOperationException(), still, null, CancellationToken.None);

        Assert.Equal((UnFlowKind.Failed, UninstallFlow.StopText(new RunResult(RunStop.UacDeclined, 0)).en), (uac.Kind, uac.En));
        Assert.Equal(UnFlowKind.Failed, busy.Kind);
        Assert.Contains("Another install", busy.En);
        Assert.Equal(UnFlowKind.Failed, none.Kind);
        Assert.Equal(RunOutcome.Orphan, UninstallLogic.AfterRun(msi: true, 1605, stillThere: true));
        Assert.Equal(RunOutcome.TryNext, UninstallLogic.AfterRun(msi: false, 1605, stillThere: true));
    }

    [Fact]
    public void LeftoverNameRules_ExactPublisherAndGenericWords()
    {
        var n = DeepMatch.Names("Foxit PDF Reader 12.1 (x64)", "Foxit Software Inc.", new string[0], "");

        Assert.Equal("Foxit PDF Reader", n.Product);
        Assert.Equal(NameHit.Exact, DeepMatch.Classify("Foxit PDF Reader", n));
        Assert.Equal(NameHit.Publisher, DeepMatch.Classify("Foxit Software", n));
        Assert.Equal(NameHit.None, DeepMatch.Classify("Common Files", n));
        Assert.Equal(NameHit.None, DeepMatch.Classify("ab", n));
    }

    [Fact]
    public void SilentCommand_PicksTheUninstallersOwnSwitches()
    {
        // Bare file names: Path.GetFileName splits on '\' only on Windows.
        string Kind(string exe) => exe.EndsWith("nsis.exe") ? "nsis" : "";
        var sys = @"C:\Windows\System32";

        Assert.Equal((Path.Combine(sys, "msiexec.exe"), "/x {11111111-2222-3333-4444-555555555555} /qn /norestart"),
            UninstallLogic.SilentFor("{11111111-2222-3333-4444-555555555555}", "MsiExec.exe /X{11111111-2222-3333-4444-555555555555}",
                "", "", "MsiExec.exe", "", _ => true, Kind, sys));
        Assert.Equal(("unins000.exe", "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"),
            UninstallLogic.SilentFor("", "", "", "", "unins000.exe", "/SILENT", _ => true, Kind, sys));
        Assert.Equal(("nsis.exe", "_?=D /S"), UninstallLogic.SilentFor("", "", "", "", "nsis.exe", "_?=D", _ => true, Kind, sys));
        Assert.Null(UninstallLogic.SilentFor("", "", "", "", "other.exe", "", _ => true, Kind, sys));
        Assert.Null(UninstallLogic.SilentFor("", "", "", "", "gone.exe", "", _ => false, Kind, sys));
    }

    [Fact]
    public void UninstallList_FiltersAndSortsLikeTheChipsSay()
    {
        var now = new DateTime(2026, 6, 30);
        var apps = new List<InstalledApp>
        {
            new() { Name = "Big", SizeBytes = UninstallLogic.LargeBytes, InstallDate = now.AddDays(-40) },
            new() { Name = "new", SizeBytes = 10, InstallDate = now.AddDays(-7) },
            new() { Name = "Undated", SizeBytes = 0 },
            new() { Name = "Driver", SystemComp = true, SizeBytes = UninstallLogic.LargeBytes * 2 },
        };

        Assert.Equal(new[] { "Big" }, UninstallLogic.Apply(apps, UninstallFilter.Large, "", false, UninstallSort.Name, now, true).Select(a => a.Name));
        Assert.Equal(new[] { "new" }, UninstallLogic.Apply(apps, UninstallFilter.Recent7, "", false, UninstallSort.Name, now, true).Select(a => a.Name));
        Assert.Equal(new[] { "Big", "new", "Undated" },
            UninstallLogic.Apply(apps, UninstallFilter.All, "", false, UninstallSort.DateAsc, now, true).Select(a => a.Name));
        Assert.Equal(UninstallSort.Date, UninstallSort.InstallDateDesc);
    }

    [Fact]
    public void UndoStore_KeepsNewestPerFolderAndDropsExpired()
    {
        var now = new DateTime(2026, 6, 30, 0, 0, 0, DateTimeKind.Utc);
        var all = new[]
        {
            new UndoEntry { Dir = @"C:\B\1", App = "old copy", WhenUtc = now.AddDays(-2) },
            new UndoEntry { Dir = @"c:\b\1", App = "new copy", WhenUtc = now.AddDays(-1) },
            new UndoEntry { Dir = @"C:\B\2", App = "expired", WhenUtc = now.AddDays(-31) },
            new UndoEntry { Dir = @"C:\B\3", App = "gone", WhenUtc = now },
        };

        var kept = UninstallUndoStore.Prune(all, now, d => !d.EndsWith("3"), out var dropped);

        Assert.Equal(new[] { "new copy" }, kept.Select(k => k.App));
        Assert.Equal(new[] { "expired" }, dropped.Select(k => k.App));
    }

    [Fact]
    public void DeepGuard_RegistryKeysThatMayBeDeleted()
    {
        Assert.True(DeepGuard.RegKeyAllowed("HKLM32", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Foo_is1"));
        Assert.False(DeepGuard.RegKeyAllowed("HKLM64", @"SOFTWARE\Microsoft\Office"));
        Assert.False(DeepGuard.RegKeyAllowed("HKLM64", @"SOFTWARE\WOW6432Node\Foo\Bar"));
        Assert.False(DeepGuard.RegKeyAllowed("hklm64", @"SOFTWARE\Foo\Bar"));
        Assert.False(DeepGuard.RegKeyAllowed("HKLM64", @"SYSTEM\CurrentControlSet\Services\FooSvc"));
        Assert.True(DeepGuard.RegKeyAllowed("HKLM64", @"SYSTEM\CurrentControlSet\Services\FooSvc", new[] { "FooSvc" }));
        Assert.False(DeepGuard.RegKeyAllowed("HKLM64", @"SYSTEM\CurrentControlSet\Services\WinDefend", new[] { "WinDefend" }));
        Assert.True(DeepGuard.RegValueAllowed("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "FooTray"));
        Assert.False(DeepGuard.TaskAllowed(@"\Microsoft\Windows\Defrag\ScheduledDefrag"));
    }

    [Fact]
    public void DeepClean_TallyAndAvToolManifest()
    {
        var t = DeepTally.Of(new[] { DeepKind.Folder, DeepKind.Folder, DeepKind.RegValue, DeepKind.Driver });
        Assert.Equal(4, t.Total);
        Assert.Equal("2 folders · 1 registry entry · 1 service / driver", t.Text().en);

        var sha = new string('a', 64);
        var tools = AvCatalog.Parse("""
            {"catalog":{"deep_uninstall_tools":[
              {"slug":"mcafee","name_en":"McAfee","tool_url":"https://x.example/mcpr.exe","sha256":"SHA","mode":"gui"},
              {"slug":"bad","name_en":"Bad","tool_url":"http://x.example/t.exe","sha256":"SHA","mode":"gui"},
              {"slug":"odd","name_en":"Odd","tool_url":"https://x.example/t.exe","sha256":"SHA","mode":"fast"}]}}
            """.Replace("SHA", sha));
        var one = Assert.Single(tools);
        Assert.Equal(("mcafee", AvToolMode.Gui, "McAfee"), (one.Slug, one.Mode, one.NameVi));
        // An installed app counts as antivirus by a tool's match term or a Security Center product.
        Assert.True(AvCleanLogic.IsAv("McAfee LiveSafe", "McAfee, LLC", new string[0], tools));
        Assert.True(AvCleanLogic.IsAv("ESET Security", "", new[] { "ESET Security" }, new List<AvTool>()));
        Assert.False(AvCleanLogic.IsAv("Notepad++", "Don Ho", new[] { "ESET Security" }, tools));
    }

    [Fact]
    public void BloatFlags_CategoryAndSafetyByPublisher()
    {
        Assert.Equal(BloatwareCategory.TrialAV, BloatwareService.CategoryOf("McAfee LiveSafe", "McAfee, LLC", false));
        Assert.Equal(BloatwareCategory.OEM, BloatwareService.CategoryOf("MyASUS", "ASUSTeK COMPUTER INC.", false));
        Assert.Equal(BloatwareCategory.Sponsored, BloatwareService.CategoryOf("Spotify", "Spotify AB", true, "SpotifyAB.SpotifyMusic"));
        Assert.Equal(BloatwareCategory.WindowsBundle, BloatwareService.CategoryOf("Tips", "Microsoft Corporation", true, "Microsoft.Getstarted"));
        Assert.Equal(BloatwareCategory.Other, BloatwareService.CategoryOf("7-Zip", "Igor Pavlov", false));
        // Short keywords match whole words only: "AVG" does not hit "Savgol".
        Assert.Equal(BloatwareCategory.Other, BloatwareService.CategoryOf("Savgol Filter", "Lab", false));
        Assert.Equal(BloatwareSafety.Recommended, BloatwareService.SafetyOf(BloatwareCategory.TrialAV));
        Assert.Equal(BloatwareSafety.Caution, BloatwareService.SafetyOf(BloatwareCategory.OEM));
    }

    [Fact]
    public void UninstallList_StoreRowsJoinWithoutDuplicatesAndOnlyPreinstalledStayBloat()
    {
        var merged = UninstallLogic.Merge(
            new[] { new InstalledApp { Name = "Spotify" } },
            new[] { new InstalledApp { Name = "spotify", Store = true }, new InstalledApp { Name = "Clipchamp", Store = true } });
        var os = new DateTime(2026, 1, 1);

        Assert.Equal(new[] { (false, "Spotify"), (true, "Clipchamp") }, merged.Select(a => (a.Store, a.Name)));
        Assert.True(UninstallLogic.StoreIsBloat(true, false, false, os.AddDays(2), os));
        Assert.False(UninstallLogic.StoreIsBloat(true, false, false, os.AddDays(30), os));
        Assert.False(UninstallLogic.StoreIsBloat(true, true, false, null, os));
        // Store packages that Windows needs are never offered for removal.
        Assert.False(StoreAppRules.CanRemove("Microsoft.WindowsStore", false, false, false, false));
        Assert.False(StoreAppRules.CanRemove("Microsoft.VCLibs.140.00", false, false, false, false));
        Assert.True(StoreAppRules.CanRemove("SpotifyAB.SpotifyMusic", false, false, false, false));
        Assert.Equal("A_pub", StoreAppRules.FamilyOf("A_1.0_x64__pub"));
    }

    [Fact]
    public void Undo_BackupStaysPendingUntilRestoredAndAForeignFolderIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("unundo").FullName;
        try
        {
            var store = Path.Combine(root, "undo.json");
            var dir = Directory.CreateDirectory(Path.Combine(root, "20260101-000000_App_deep")).FullName;
            File.WriteAllText(Path.Combine(dir, DeepCleaner.Manifest), "[]");

            UninstallUndoStore.Add(dir, "App", store);
            var pending = UninstallUndoStore.List(store).Where(u => DeepCleaner.IsDeepBackup(u.Dir)).ToList();
            Assert.Equal(("App", dir), (Assert.Single(pending).App, pending[0].Dir));
            // A backup outside the program's admin-only store is not restored and stays listed.
            Assert.Equal((0, 1, 0), DeepCleaner.Restore(dir));
            Assert.Single(UninstallUndoStore.List(store));
            UninstallUndoStore.Remove(dir, store);
            Assert.Empty(UninstallUndoStore.List(store));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void AvClean_SessionMovesToRescanOnlyAfterARestart()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var boot = now.AddHours(-5);
        var s = AvCleanState.FromJson(new AvCleanState { Name = "Norton", Stage = AvStage.RebootPending, BootUtc = boot, SavedUtc = now.AddHours(-1) }.ToJson())!;

        Assert.Equal(AvStage.RebootPending, AvCleanService.NextStage(s, now, boot.AddSeconds(20)));
        Assert.Equal(AvStage.Rescan, AvCleanService.NextStage(s, now, now.AddMinutes(-3)));
        Assert.Null(AvCleanService.NextStage(s, now.AddDays(15), now.AddMinutes(-3)));
        s.Stage = AvStage.Done;
        Assert.Null(AvCleanService.NextStage(s, now, boot));
        Assert.Null(AvCleanState.FromJson("not json"));
    }

    [Fact]
    public void ZipExtension_ChecksumAndEntriesOutsideTheFolderAreRefused()
    {
        static byte[] Zip(string entry)
        {
            using var ms = new MemoryStream();
            using (var a = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(a.CreateEntry(entry).Open())) w.Write("{\"version\":\"1.0\"}");
            return ms.ToArray();
        }
        var root = Directory.CreateTempSubdirectory("unzip").FullName;
        try
        {
            var good = Zip("manifest.json");
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(good));
            Assert.True(ExtZipGuide.Verify(good, good.Length, sha.ToLowerInvariant()));
            Assert.False(ExtZipGuide.Verify(good, good.Length + 1, sha));
            Assert.False(ExtZipGuide.Verify(Zip("other.json"), 0, sha));

            var folder = Path.Combine(root, "ext");
            ExtZipGuide.Unpack(new MemoryStream(good), folder);
            Assert.True(File.Exists(Path.Combine(folder, "manifest.json")));
            Assert.Throws<InvalidDataException>(() => ExtZipGuide.Unpack(new MemoryStream(Zip("../evil.js")), folder));
            Assert.True(File.Exists(Path.Combine(folder, "manifest.json")));
            Assert.False(File.Exists(Path.Combine(root, "evil.js")));
            Assert.True(ExtZipLogic.Remove(folder));
            Assert.False(Directory.Exists(folder));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Leftovers_WhatRanFromTheFolderBecomesGuardedDeepItemsInItsOwnRegistryView()
    {
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        var related = RelatedTargets.Pick(@"C:\Foo", true, @"C:\Windows", @"C:\Tools\qa.exe",
            new[] { (7, "foo", @"C:\Foo\foo.exe") }, new[] { ("FooSvc", "\"C:\\Foo\\svc.exe\" -k") },
            new[] { (@"\Foo Update", @"C:\Windows\System32\cmd.exe /c x") },
            new[] { (@"HKLM32\" + run + "|FooTray", @"C:\Foo\tray.exe /min"), (@"HKCU\" + run + "|Other", @"C:\Bar\bar.exe") });
        var items = UninstallEngine.Scan(new UninstallEntry { Name = "Foo" }, "", LeftoverLevel.Moderate, related.Where(r => r.Kind != RelatedKind.Process))
            .Select(UninstallEngine.ToDeep).ToList();

        Assert.Equal(new[] { RelatedKind.Process, RelatedKind.Service, RelatedKind.Startup }, related.Select(r => r.Kind));
        var svc = items.Single(i => i.Kind == DeepKind.Service);
        var tray = items.Single(i => i.Kind == DeepKind.Startup);
        Assert.Equal(("FooSvc", @"C:\Foo\svc.exe"), (svc.Name, svc.Target));
        // A 32-bit Run value is removed from the 32-bit view it was found in.
        Assert.Equal(("HKLM32", run, "FooTray"), (tray.Root, tray.Path, tray.Value));
        Assert.True(DeepGuard.RegValueAllowed(tray.Root, tray.Path, tray.Value));
    }
}
