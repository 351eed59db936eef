using System.Security.Cryptography;
using System.Text;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.Phien5;
using Xunit;

namespace SysInfoWpf.Tests;

// Install hub jobs: the winget call the hub's cards make, antivirus removal tools, bloatware history.
public class InstallHubJobsTests
{
    private sealed class ArgsRunner : IProcRunner
    {
        public readonly List<string[]> Calls = new();
        public ProcResult Run(string file, IReadOnlyList<string> args, int timeoutMs, bool captureStdout = true)
        {
            lock (Calls) Calls.Add(args.ToArray());
            return new ProcResult { Started = true, ExitCode = 1 };
        }
    }

    // The arguments InstallRun hands to AutoActEx for a card: version, arch, interactive,
    // accepted terms, force, locale, scope, store.
    private static string[] FirstCall(WingetAction action, string id, string version, bool force, bool store)
    {
        var runner = new ArgsRunner();
        var old = AppCenterService.Runner;
        AppCenterService.Runner = runner;
        try { AppCenterService.AutoActEx(action, id, _ => { }, version, "x64", false, true, force, "", "", default, store); }
        finally { AppCenterService.Runner = old; }
        return runner.Calls[0];
    }

    [Fact]
    public void WingetCall_StoreApprovedVersionAndForcedReinstall()
    {
        var store = FirstCall(WingetAction.Install, "9NBLGGH4NNS1", "", false, true);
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
        var env = Convert.ToBase64String(data) + "." + Convert.ToBase64String(
            key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        var tools = AvCleanService.Tools(env, ring, 1500);
        Assert.Equal("avast", Assert.Single(tools).Slug);
        Assert.True(AvCleanLogic.IsAv("Avast Free Antivirus", "Avast Software", [], tools));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Empty(AvCleanService.Tools(env, LicenseKeyRing.FromPem("KID", other.ExportSubjectPublicKeyInfoPem()), 1500));
        Assert.Empty(AvCleanService.Tools("", ring, 1500));
    }
}
