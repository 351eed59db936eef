using System;
using System.Collections.Generic;
using System.Linq;
using SysInfoWpf.Services;
using Xunit;

namespace SysInfoWpf.Tests;

// Start and settings jobs: the Windows Update Guard task, the pagefile resume after a restart and
// the tools window's remembered pages.
public class StartSettingsJobsTests
{
    /// <summary>Records every process the service asks for; each succeeds.</summary>
    private sealed class RecordingRunner : IProcRunner
    {
        public readonly List<(string File, string[] Args)> Calls = new();
        public ProcResult Run(string file, IReadOnlyList<string> args, int timeoutMs, bool captureStdout = true)
        {
            Calls.Add((file, args.ToArray()));
            return new ProcResult { Started = true, ExitCode = 0 };
        }
    }

    [Fact]
    public void GuardSwitch_SchedulesGuardUpdate_Every30Minutes_AsSystem()
    {
        var runner = new RecordingRunner();
        var saved = WindowsUpdateControlService.Runner;
        WindowsUpdateControlService.Runner = runner;
        try { WindowsUpdateControlService.EnableGuardAsync().GetAwaiter().GetResult(); }
        finally { WindowsUpdateControlService.Runner = saved; }

        var (file, args) = Assert.Single(runner.Calls);
        Assert.Equal("schtasks.exe", file);
        string Arg(string flag) => args[Array.IndexOf(args, flag) + 1];
        Assert.Equal(WindowsUpdateControlService.GuardTaskName, Arg("/TN"));
        Assert.EndsWith("\" --guard-update", Arg("/TR"));
        Assert.Equal("MINUTE", Arg("/SC"));
        Assert.Equal("30", Arg("/MO"));
        Assert.Equal("SYSTEM", Arg("/RU"));
    }
}
