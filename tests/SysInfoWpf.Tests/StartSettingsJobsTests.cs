using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SysInfoWpf.Services;
using SysInfoWpf.Views;
using Xunit;

namespace SysInfoWpf.Tests;

// Start and settings jobs: the Windows Update Guard task and the tools window's recent tools,
// kept in the settings file.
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
        // Runner is static and shared, so the finally block restores it even if EnableGuardAsync
        // throws. Otherwise later tests would keep the recording runner.
        var saved = WindowsUpdateControlService.Runner;
        WindowsUpdateControlService.Runner = runner;
        try { WindowsUpdateControlService.EnableGuardAsync().GetAwaiter().GetResult(); }
        finally { WindowsUpdateControlService.Runner = saved; }

        var (file, args) = Assert.Single(runner.Calls);
        Assert.Equal("schtasks.exe", file);
        // A missing flag gives IndexOf -1, so Arg reads args[0] rather than throwing, and the
        // assert then fails on a wrong value.
        string Arg(string flag) => args[Array.IndexOf(args, flag) + 1];
        Assert.Equal(WindowsUpdateControlService.GuardTaskName, Arg("/TN"));
        Assert.EndsWith("\" --guard-update", Arg("/TR"));
        Assert.Equal("MINUTE", Arg("/SC"));
        Assert.Equal("30", Arg("/MO"));
        Assert.Equal("SYSTEM", Arg("/RU"));
    }

    [Fact]
    public void ToolsFromSearch_AreRememberedInTheSettingsFile_NewestFirst_AtMostEight()
    {
        var all = ToolsSearchCore.ToolsSearchGroup.All;
        var dns = ToolsSearchCore.Search("doi dns", all)[0].Entry;
        var printer = ToolsSearchCore.Search("sua may in", all)[0].Entry;
        // Nine entries overflow the cap of eight, so the oldest must drop. Remembering dns again
        // checks that a repeat moves to the front instead of appearing twice.
        foreach (var e in ToolsSearchCore.AllEntries.Take(9)) ToolsWindowRoute.Remember(e);
        ToolsWindowRoute.Remember(dns);
        ToolsWindowRoute.Remember(printer);
        ToolsWindowRoute.Remember(dns);

        // Kept in settings.ini (no Reload: other classes write the settings at the same time).
        Assert.Equal(AppSettings.ToolsRecent, AppSettings.Parse(File.ReadAllText(AppSettings.FilePath))["ToolsRecent"]);
        var recent = ToolsWindowRoute.Recent();
        Assert.Equal(8, recent.Count);
        Assert.Equal(new[] { dns, printer }, recent.Take(2));
    }
}
