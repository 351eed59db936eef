using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Profiles;
using Xunit;

namespace SysInfoWpf.Tests;

/// <summary>New PC setup links: rule actions Turn / Require in the run and the profile,
/// the personal (ZIP) extension step.</summary>
public class NewPcLinksTests
{
    /// <summary>
    /// A selected Pending Tweak task whose id doubles as both display texts.
    /// </summary>
    private static NewPcTask T(string id, bool toggle = false)
    {
        var t = new NewPcTask { Id = id, Vi = id, En = id, Stage = NewPcStage.Tweak, Selected = true, Toggle = toggle };
        t.Set(NewPcState.Pending);
        return t;
    }

    /// <summary>
    /// Records the run order and the WantOn a toggle task holds at the moment it runs, so rule
    /// changes made before that point can be seen.
    /// </summary>
    private sealed class Runner : INewPcExecutor
    {
        public readonly List<string> Ran = new();
        public readonly Dictionary<string, bool> WantAtRun = new();
        public bool Handles(NewPcTask t) => true;
        public Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
        {
            Ran.Add(t.Id);
            if (t.Toggle) WantAtRun[t.Id] = t.WantOn;
            return Task.FromResult(NewPcResult.Ok());
        }
    }

    [Fact]
    public async Task Rules_TurnSetsTheTargetsOnOff_RequireRunsASkippedStep()
    {
        var first = T("tweak:a");
        // Hibernate is planned on. The Turn rule after tweak:a succeeds must switch it off before
        // it runs.
        var hib = T("win:hibernate", toggle: true); hib.Options["want"] = "on";
        var need = T("tweak:b");
        var plan = new List<NewPcTask> { first, hib, T("tweak:c"), need };
        // tweak:b is targeted by both Skip and Require after the same success; Require prevails
        // and the step still runs.
        var rules = new List<NewPcRule>
        {
            new() { After = "tweak:a", When = NewPcRuleWhen.Success, Action = NewPcRuleAction.Turn, Target = "win:hibernate", Value = false },
            new() { After = "tweak:a", When = NewPcRuleWhen.Success, Action = NewPcRuleAction.Skip, Target = "tweak:b" },
            new() { After = "tweak:a", When = NewPcRuleWhen.Success, Action = NewPcRuleAction.Require, Target = "tweak:b" },
        };
        var runner = new Runner();
        await NewPcRunLogic.RunPlanAsync(plan, plan, new[] { runner }, () => false, () => false, new HashSet<string>(),
            (_, _, _) => { }, _ => { }, rules: rules);
        Assert.False(runner.WantAtRun["win:hibernate"]);
        // Require keeps the step in its place (a run-next rule would bring it forward).
        Assert.Equal(new[] { "tweak:a", "win:hibernate", "tweak:c", "tweak:b" }, runner.Ran);
    }

    [Fact]
    public void Rules_TurnAndRequireSurviveTheProfileRoundTrip()
    {
        var rules = new[]
        {
            new NewPcRule { After = "tweak:a", When = NewPcRuleWhen.Failed, Action = NewPcRuleAction.Turn, Target = "win:hibernate", Value = false },
            new NewPcRule { After = "tweak:a", When = NewPcRuleWhen.Success, Action = NewPcRuleAction.Require, Target = "tweak:b" },
        };
        // A profile round trip must keep each rule's action and value. Require carries no value,
        // so it returns null.
        var p = ProfilePlanLogic.FromTasks(new[] { T("tweak:a"), T("tweak:b") }, "Rules", null, DateTime.UtcNow,
            ProfilePlanLogic.AdvancedOf(false, null, rules));
        var opened = ProfileFormat.Parse(ProfileFormat.Serialize(p));
        Assert.Equal(ProfileOpenStatus.Ok, opened.Status);
        var back = ProfilePlanLogic.RulesOf(opened.Profile!.Advanced);
        Assert.Equal(new[] { (NewPcRuleAction.Turn, (bool?)false), (NewPcRuleAction.Require, (bool?)null) },
            back.Select(r => (r.Action, r.Value)));
    }

    [Fact]
    public async Task ZipExtension_StepUnpacksTheCheckedBuild_OrFailsTheLine()
    {
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(a.CreateEntry("manifest.json").Open())) w.Write("{\"version\":\"1.0\"}");
        var bytes = zip.ToArray();
        // Binding port 0 and releasing it yields a free port for the HTTP listener.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://localhost:{port}/");
        http.Start();
        // Serves a single request, so only the first download can succeed.
        _ = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });
        // The hash and size match the served bytes, so the ZIP passes its checks.
        var e = new BrowserExtension { Id = "links-test-zip", ZipUrl = $"http://localhost:{port}/mine.zip",
            ZipSha256 = Convert.ToHexString(SHA256.HashData(bytes)), ZipSize = bytes.Length };
        var dir = ExtZipGuide.FolderOf(e);
        try
        {
            var ok = await NewPcBrowserExt.RunZipAsync(e);
            Assert.Equal(NewPcState.Success, ok.State);
            Assert.True(File.Exists(Path.Combine(dir, "manifest.json")));
            // The server is gone now: the line fails with the download reason.
            http.Stop();
            var failed = await NewPcBrowserExt.RunZipAsync(e);
            Assert.Equal((NewPcState.Failed, "could not download the ZIP (check the network)"), (failed.State, failed.ReasonEn));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            var parent = Path.GetDirectoryName(dir)!;
            // The parent folder is removed only when empty, so unrelated content beside the test
            // folder survives.
            if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
        }
    }
}
