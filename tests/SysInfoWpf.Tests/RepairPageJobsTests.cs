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
}
