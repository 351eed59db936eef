using System.Text;
using SysInfoWpf.Services;
using Xunit;

namespace SysInfoWpf.Tests;

// Repair page jobs: saved Wi-Fi passwords, tool output encoding, minidump list, licence and BIOS
// key, TPM verdict, right-click menu cleanup, and the symptom repair's licence gate from search.
public class RepairPageJobsTests
{
    [Fact]
    public void WifiProfiles_AreReadFromNetshText()
    {
        const string profiles = "Profiles on interface Wi-Fi:\r\n\r\nGroup policy profiles (read only)\r\n---------------------------------\r\n    <None>\r\n\r\nUser profiles\r\n-------------\r\n    All User Profile     : Home Net\r\n    All User Profile     : Cafe\r\n    All User Profile     : Home Net\r\n";
        Assert.Equal(new[] { "Home Net", "Cafe" }, WindowsRepairService.ParseProfileNames(profiles));

        const string detail = "Profile Home Net on interface Wi-Fi:\r\n    Name                   : Home Net\r\nSecurity settings\r\n    Authentication         : WPA2-Personal\r\n    Cipher                 : CCMP\r\n    Authentication         : WPA3-Personal\r\n    Security key           : Present\r\n    Key Content            : s3cret pass\r\n";
        var p = WindowsRepairService.ParseProfileDetail("Home Net", detail);
        Assert.Equal(("WPA2-Personal", "s3cret pass"), (p.SecurityType, p.Password));
        // An open network has no key line.
        Assert.Equal("", WindowsRepairService.ParseProfileDetail("Cafe", "    Xác thực : Open\r\n").Password);
    }

    [Fact]
    public void ToolOutput_SfcIsReadAsUtf16AndOthersInTheConsoleCodePage()
    {
        Assert.Equal(Encoding.Unicode, WindowsRepairService.OutputEncodingOf(@"C:\Windows\System32\SFC.EXE"));
        Assert.NotEqual(Encoding.Unicode, WindowsRepairService.OutputEncodingOf("cscript.exe"));
    }

    [Fact]
    public void Minidumps_AreListedNewestFirstWithTheirBugCheckEvent()
    {
        var dumps = new[]
        {
            (@"C:\Windows\Minidump\010126-1-01.dmp", new DateTime(2026, 1, 1, 8, 0, 0)),
            (@"C:\Windows\Minidump\020226-2-01.dmp", new DateTime(2026, 2, 2, 9, 30, 0)),
        };
        var events = new (DateTime, IReadOnlyList<string>)[]
        {
            (new DateTime(2026, 2, 2, 9, 33, 0), new[] { "0x000000d1 (0x0000000000000028, 0x0000000000000002, 0x0000000000000000, 0xfffff8012ab31f2e)", @"C:\WINDOWS\Minidump\020226-2-01.dmp", "a1b2" }),
            // The default automatic memory dump: the event names MEMORY.DMP, logged minutes after the minidump.
            (new DateTime(2026, 1, 1, 8, 4, 0), new[] { "0x0000007e (0xffffffffc0000005, 0x0, 0x0, 0x0)", @"C:\WINDOWS\MEMORY.DMP", "c3d4" }),
        };
        var list = WindowsRepairService.BuildCrashList(dumps, events);
        Assert.Equal(new[] { "020226-2-01.dmp", "010126-1-01.dmp" }, list.Select(c => c.FileName));
        Assert.Equal(new[] { "0x000000d1", "0x0000007e" }, list.Select(c => c.BugCheckCode));
        // A dump that no event names, nor any logged near its time, keeps its time but has no code.
        Assert.Equal("?", WindowsRepairService.BuildCrashList(dumps, events[..1])[1].BugCheckCode);
    }

    [Fact]
    public void Licence_PicksTheActivatedProductAndMasksTheBiosKey()
    {
        var info = WindowsRepairService.LicenseFrom(new[] { (0u, "Volume:GVLK", 0L), (1u, "OEM:DM", 0L) }, " ABCDE-FGHIJ-KLMNO-PQRST-VWXYZ ");
        Assert.Equal((RepairParsers.WinLicenseState.Licensed, "OEM:DM", true), (info.State, info.LicenseChannel, info.IsPermanentlyActivated));
        Assert.Equal("XXXXX-XXXXX-XXXXX-XXXXX-VWXYZ", info.BiosProductKeyMasked);
        // A KMS licence has grace time left: activated, not permanently.
        Assert.False(WindowsRepairService.LicenseFrom(new[] { (1u, "Volume:GVLK", 259200L) }, null).IsPermanentlyActivated);
        Assert.Equal(RepairParsers.WinLicenseState.Unknown, WindowsRepairService.LicenseFrom(Array.Empty<(uint, string, long)>(), null).State);
    }

    [Fact]
    public void Tpm_VerdictComesFromTheWin32TpmRow()
    {
        WmiObj Row(object? enabled) => new(new Dictionary<string, object?>
        {
            ["SpecVersion"] = "2.0, 0, 1.38", ["IsEnabled_InitialValue"] = enabled, ["IsActivated_InitialValue"] = true, ["ManufacturerVersion"] = "7.2.0.1",
        });
        Assert.True(WindowsRepairService.TpmFrom(Row(true)).ReadyForWindows11);
        Assert.False(WindowsRepairService.TpmFrom(Row(false)).ReadyForWindows11);
        // An absent flag is unknown, not off.
        Assert.True(WindowsRepairService.TpmFrom(Row(null)).ReadyForWindows11);
        Assert.False(WindowsRepairService.TpmFrom(null).ReadyForWindows11);
    }

    [Fact]
    public void ContextMenuHandler_IsSwitchedByTheDashRename()
    {
        var on = new ContextMenuItem { RegistryPath = @"HKEY_CLASSES_ROOT\*\shellex\ContextMenuHandlers", KeyName = "SlowShellExt" };
        Assert.Equal("-SlowShellExt", WindowsRepairService.ToggledKeyName(on));
        var off = new ContextMenuItem { RegistryPath = on.RegistryPath, KeyName = "-SlowShellExt" };
        Assert.False(off.IsEnabled);
        Assert.Equal("SlowShellExt", WindowsRepairService.ToggledKeyName(off));
    }

    [Fact]
    public void SymptomRepairFromSearch_StopsAtTheRepairPageGate()
    {
        var hit = FeatureOpener.Hits("windows update lỗi", e => e.Kind == SysInfoWpf.Services.AiSearch.FeatureKind.Symptom, null, 5)[0].Entry;
        Assert.Equal("WindowsUpdate", hit.Target);
        Assert.False(FeatureOpener.IsAllowed(hit));
    }
}
