using SysInfoWpf.Services;
using SysInfoWpf.Services.Bloat;
using SysInfoWpf.Services.BrowserExt;
using Xunit;

namespace SysInfoWpf.Tests;

// Uninstall area: browser extensions (profile scan, install keys, bulk plan, search) and bloat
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
}
