using SysInfoWpf.Services;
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
}
