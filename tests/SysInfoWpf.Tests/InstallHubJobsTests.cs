using System.Security.Cryptography;
using System.Text;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Bloat;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.Uninstall;
using Xunit;

namespace SysInfoWpf.Tests;

// Install hub jobs: the winget call the hub's cards make, antivirus removal tools, bloatware history.
public class InstallHubJobsTests
{
    /// <summary>
    /// Every call is recorded and answered with the same Exit code. The default of 1 makes each run
    /// fail unless a test sets Exit. The lock keeps Calls whole if the service calls from more than
    /// one thread.
    /// </summary>
    private sealed class ArgsRunner : IProcRunner
    {
        public readonly List<string[]> Calls = new();
        public int Exit = 1;
        public ProcResult Run(string file, IReadOnlyList<string> args, int timeoutMs, bool captureStdout = true)
        {
            lock (Calls) Calls.Add(args.ToArray());
            return new ProcResult { Started = true, ExitCode = Exit };
        }
    }

    // The arguments InstallRun hands to AutoActEx for a card: version, arch, interactive,
    // accepted terms, force, locale, scope, store.
    private static string[] FirstCall(WingetAction action, string id, string version, bool force, bool store)
    {
        var runner = new ArgsRunner();
        // Runner is static, so it is swapped only for this call and always put back in finally;
        // later tests get the previous runner.
        var old = AppCenterService.Runner;
        AppCenterService.Runner = runner;
        try { AppCenterService.AutoActEx(action, id, _ => { }, version, "x64", false, true, force, "", "", default, store); }
        finally { AppCenterService.Runner = old; }
        // Only the first argument list is returned. With Exit 1 every run fails, and any retries
        // after it are ignored here.
        return runner.Calls[0];
    }

    [Fact]
    public void WingetCall_StoreApprovedVersionAndForcedReinstall()
    {
        var store = FirstCall(WingetAction.Install, "9NBLGGH4NNS1", "", false, true);
        // The token after "--source" is the source name. If the flag were absent, IndexOf would
        // give -1, so this would read index 0 and fail the assertion rather than throw.
        Assert.Equal("msstore", store[store.ToList().IndexOf("--source") + 1]);
        Assert.Contains("--accept-package-agreements", store);

        var pinned = FirstCall(WingetAction.Install, "Mozilla.Firefox", "128.0", false, false);
        Assert.Equal("128.0", pinned[pinned.ToList().IndexOf("--version") + 1]);
        Assert.Contains("--accept-package-agreements", pinned);
        Assert.Contains("x64", pinned);

        var reinstall = FirstCall(WingetAction.Install, "Mozilla.Firefox", "", true, false);
        Assert.Equal("install", reinstall[0]);
        Assert.Contains("--force", reinstall);
    }

    // A pinned version winget no longer has ("no manifest found") is tried once more unpinned.
    [Fact]
    public void WingetCall_PinnedVersionWithNoManifestIsRetriedUnpinned()
    {
        // unchecked turns the 32-bit code above int.MaxValue into the negative int a process exit
        // code arrives as.
        var runner = new ArgsRunner { Exit = unchecked((int)0x8A150017) };
        var old = AppCenterService.Runner;
        AppCenterService.Runner = runner;
        try { AppCenterService.AutoActEx(WingetAction.Install, "Mozilla.Firefox", _ => { }, "128.0", "x64", false, true, false, "", "", default, false); }
        finally { AppCenterService.Runner = old; }
        // Skip(1) leaves out the pinned first attempt. Any later install call without "--version"
        // counts as the unpinned retry.
        Assert.Contains(runner.Calls.Skip(1), c => c[0] == "install" && !c.Contains("--version"));
    }

    [Fact]
    public void AvTools_ComeFromTheSignedCatalogAndNoneWhenTheSignatureFails()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ring = LicenseKeyRing.FromPem("KID", key.ExportSubjectPublicKeyInfoPem());
        var json = """
        {"schema":1,"revision":3,"issued_at":1000,"expires_at":2000,"alg":"ES256","kid":"KID","categories":[],
         "packages":[{"slug":"avast","name_en":"Avast","deep_uninstall":{"mode":"gui",
           "tool_url":"https://vendor.example/avastclear.exe","sha256":"%SHA%"}}]}
        """.Replace("%SHA%", new string('a', 64));
        var data = Encoding.UTF8.GetBytes(json);
        // Envelope form: base64 payload, a dot, then base64 of the fixed-length r||s signature (64
        // bytes for P-256), not DER.
        var env = Convert.ToBase64String(data) + "." + Convert.ToBase64String(
            key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        // 1500 is the current time in seconds, inside issued_at 1000 and expires_at 2000.
        var tools = AvCleanService.Tools(env, ring, 1500);
        Assert.Equal("avast", Assert.Single(tools).Slug);
        Assert.True(AvCleanLogic.IsAv("Avast Free Antivirus", "Avast Software", [], tools));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Same kid but a different key, so the signature fails. Both a bad signature and an empty
        // envelope give an empty list, not an exception.
        Assert.Empty(AvCleanService.Tools(env, LicenseKeyRing.FromPem("KID", other.ExportSubjectPublicKeyInfoPem()), 1500));
        Assert.Empty(AvCleanService.Tools("", ring, 1500));
    }

    [Fact]
    public async Task BloatRemoval_ForAllAccountsRemovesProvisionedCopyAndWritesHistory()
    {
        const string full = "SpotifyAB.SpotifyMusic_1.2.3.0_x64__zpdnekdrzrea0";
        // The provisioned copy has a different full name from the installed one, so the script
        // must name the copy from ProvisionedNames, not FullName.
        BloatScopePlan.Put(new AppxScopeInfo { Name = "SpotifyAB.SpotifyMusic", FullName = full, Provisioned = true,
            ProvisionKnown = true, AllUsersInstalled = 2, ProvisionedNames = ["SpotifyAB.SpotifyMusic_2020.1.0.0_neutral_~_zpdnekdrzrea0"] });
        var item = new BloatwareItem { Name = "Spotify", IsAppx = true, PackageFullName = full, PackageFamilyName = "SpotifyAB.SpotifyMusic_zpdnekdrzrea0" };
        // A unique temp file per run keeps the history apart; finally deletes it.
        var path = Path.Combine(Path.GetTempPath(), "bloat_" + Guid.NewGuid().ToString("N") + ".json");
        var runner = new ArgsRunner { Exit = 0 };
        var old = BloatwareService.Runner;
        BloatwareService.Runner = runner;
        try
        {
            Assert.Equal(BloatRunResult.Applied, await BloatwareService.RemoveAppxAsync(item, AppRestoreLogic.AppxScope.AllUsersAndProvisioned, path));
            // The last argument is the script in base64 of UTF-16LE text, hence Encoding.Unicode.
            var script = Encoding.Unicode.GetString(Convert.FromBase64String(runner.Calls[0][^1]));
            Assert.Contains("Remove-AppxPackage -AllUsers", script);
            Assert.Contains("-PackageName 'SpotifyAB.SpotifyMusic_2020.1.0.0_neutral_~_zpdnekdrzrea0'", script);

            Assert.Equal(HistoryReadState.Ok, BloatHistoryStore.Read(path, out List<RemovedBloatwareEntry> hist, out _));
            var e = Assert.Single(hist);
            Assert.Equal(full, e.PackageFullName);
            Assert.Equal("AllUsersAndProvisioned", e.RemovedScope);
            // A failed removal adds nothing.
            runner.Exit = 1;
            // The same removal now fails, and the history must still hold only the entry written
            // above.
            Assert.Equal(BloatRunResult.Failed, await BloatwareService.RemoveAppxAsync(item, AppRestoreLogic.AppxScope.AllUsersAndProvisioned, path));
            BloatHistoryStore.Read(path, out hist, out _);
            Assert.Single(hist);
        }
        finally { BloatwareService.Runner = old; File.Delete(path); }
    }

    [Fact]
    public void BloatRestore_TakesTheStoreIdFromTheCatalogueByPackageName()
    {
        var calc = BloatwareService.RestoreEntry(new RemovedBloatwareEntry { Name = "Calculator", IsAppx = true,
            PackageFamilyName = "Microsoft.WindowsCalculator_8wekyb3d8bbwe", RemovedScope = "AllUsersAndProvisioned" });
        // The name is the family name up to '_', and the Store id is looked up in the catalogue by
        // that name.
        Assert.Equal(("Microsoft.WindowsCalculator", "9WZDNCRFHVN5"), (calc.PackageName, calc.StoreId));
        // A package the catalogue does not list keeps no id (the restore then sends the user to the Store).
        Assert.Equal("", BloatwareService.RestoreEntry(new RemovedBloatwareEntry { Name = "Spotify", PackageFamilyName = "SpotifyAB.SpotifyMusic_zpdnekdrzrea0" }).StoreId);
    }
}
