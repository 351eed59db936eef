using System;
using System.IO;
using System.Runtime.CompilerServices;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using Xunit;

namespace SysInfoWpf.Tests;

/// <summary>Runs before any test: settings, prefs and logs go to a temporary folder.</summary>
internal static class CoreTestEnvironment
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "sysinfo-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "roaming"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
    }
}

public class CoreTests
{
    [Fact]
    public void Settings_are_written_to_settings_ini_and_invalid_values_fall_back()
    {
        AppSettings.UiScale = 125;
        AppSettings.InstallCacheGb = 500;     // above the 1..100 range
        var ini = File.ReadAllText(Path.Combine(CoreTestEnvironment.Root, "roaming", "SysInfo", "settings.ini"));
        Assert.Contains("UiScale=125", ini);
        Assert.Contains("InstallCacheGb=100", ini);
        Assert.Equal(125, AppSettings.UiScale);

        AppSettings.UiScale = 130;            // only 100 / 110 / 125 exist
        Assert.Equal(100, AppSettings.UiScale);
    }

    [Theory]
    [InlineData("1.234,5", 1234.5)]
    [InlineData("1,234.5", 1234.5)]
    public void Ui_numbers_are_read_with_either_decimal_mark(string text, double expected)
    {
        Assert.True(LanguageManager.TryParseUiNumber(text, out var v));
        Assert.Equal(expected, v, 6);
    }

    [Fact]
    public void Enum_and_consent_texts_parse_strictly()
    {
        Assert.Equal(DayOfWeek.Friday, AppSettings.ParseEnum("friday", DayOfWeek.Monday));
        Assert.Equal(DayOfWeek.Monday, AppSettings.ParseEnum("42", DayOfWeek.Monday));     // undefined number
        Assert.Equal(DayOfWeek.Monday, AppSettings.ParseEnum("", DayOfWeek.Monday));
        Assert.Equal("1", AppSettings.ParseConsentSeed("\uFEFFai=yes\r\n"));
        Assert.Equal("0", AppSettings.ParseConsentSeed("false"));
        Assert.Equal("", AppSettings.ParseConsentSeed("maybe"));
    }

    [Fact]
    public void Prefs_round_trip_through_the_file_and_refuse_unknown_keys()
    {
        var path = Path.Combine(CoreTestEnvironment.Root, "prefs-" + Guid.NewGuid().ToString("N") + ".json");
        var p = UserPrefs.Load(path);
        Assert.True(p.Set("stress.mem_pct", 80L));
        Assert.False(p.Set("stress.mem_pct", 99L));        // outside 50..92
        Assert.False(p.Set("no.such_key", "x"));
        Assert.True(p.Set("ramlab.tests", new[] { "a", "b" }));
        p.Flush();

        var again = UserPrefs.Load(path);
        Assert.Equal(80L, again.Get<long>("stress.mem_pct", 0));
        Assert.Equal(new[] { "a", "b" }, again.Get<string[]>("ramlab.tests"));
        Assert.True(again.Get("sync.enabled", false));      // catalogue default when unset
        Assert.False(again.Has("sync.enabled"));
        again.Reset("stress.mem_pct");
        Assert.False(again.Has("stress.mem_pct"));
    }
}
