using SysInfoWpf.Services;
using Xunit;
using Plan = SysInfoWpf.Services.WindowsUpdateAuthority.Plan;
using WuState = SysInfoWpf.Services.WindowsUpdateControlService.WuState;

namespace SysInfoWpf.Tests;

// Tools → Windows Update: the advice the page shows for the state it read, and the reading of other
// blocking tools' traces (hosts lines, scheduled tasks).
public class WindowsUpdatePageTests
{
    [Fact]
    public void Advice_HalfDoneBlock_FinishesTheBlockInItsBackupsMode()
    {
        // EVVOVO's hard block, with wuauserv turned back on by Windows.
        var hard = new WuState { HardBackup = true, AutoPolicyOff = true, DoNotConnect = true, WuAccessBlocked = true, GuardEnabled = true };
        var a = WindowsUpdateControlService.Advise(hard, 0, true);
        Assert.Equal(Plan.FinishBlock, a.Plan);
        Assert.False(a.AllowStore);
        Assert.True(a.NeedsAction);

        // A Store-keeping block that drifted into the hard block's shape is no longer the chosen mode.
        var soft = new WuState { SoftBackup = true, AutoPolicyOff = true, UxAccessOff = true, DoNotConnect = true, WuAccessBlocked = true, ServiceDisabled = true };
        // The soft state counts as blocked even without GuardEnabled, so the plan below is decided
        // by which backup exists, not by Blocked alone.
        Assert.True(soft.Blocked);
        var b = WindowsUpdateControlService.Advise(soft, 0, true);
        Assert.Equal(Plan.FinishBlock, b.Plan);
        // AllowStore follows the backup flag: SoftBackup keeps the Store, HardBackup does not.
        Assert.True(b.AllowStore);
    }

    [Fact]
    public void Advice_BlockedWithAnotherToolsTrace_ReappliesTheBlock()
    {
        var s = new WuState { HardBackup = true, AutoPolicyOff = true, DoNotConnect = true, WuAccessBlocked = true, ServiceDisabled = true, GuardEnabled = true };
        Assert.Equal(Plan.Healthy, WindowsUpdateControlService.Advise(s, 0, true).Plan);
        // Only the second argument differs from the Healthy call above, so a nonzero count of
        // foreign traces alone moves a finished block to ReapplyBlock.
        var a = WindowsUpdateControlService.Advise(s, 2, true);
        Assert.Equal(Plan.ReapplyBlock, a.Plan);
        Assert.False(a.AllowStore);
    }

    [Fact]
    public void Advice_OpenWithOldPause_OpensForReal_OnlyAsAdministrator()
    {
        var s = new WuState { SoftPaused = true };
        Assert.Equal(Plan.ForceOpen, WindowsUpdateControlService.Advise(s, 0, true).Plan);
        // The same state with the last argument false gives NeedAdmin instead of ForceOpen.
        Assert.Equal(Plan.NeedAdmin, WindowsUpdateControlService.Advise(s, 0, false).Plan);
    }

    [Fact]
    public void Hosts_UpdateServerBlockLinesAreFound_AndCommentedOutAlone()
    {
        var text = "# 0.0.0.0 update.microsoft.com\r\n127.0.0.1 localhost\r\n0.0.0.0 download.windowsupdate.com\r\n10.0.0.5 update.microsoft.com\r\n";
        Assert.Equal(new[] { "0.0.0.0 download.windowsupdate.com" }, WindowsUpdateControlService.HostsBlockLines(text));

        var fixedText = WindowsUpdateControlService.CommentOutHostsBlocks(text);
        Assert.Empty(WindowsUpdateControlService.HostsBlockLines(fixedText));
        // Only the matched line gains a "# " prefix; all other text, CRLF endings included, stays
        // as it was.
        Assert.Equal(text.Replace("0.0.0.0 download", "# 0.0.0.0 download"), fixedText);
    }

    [Fact]
    public void Tasks_AnotherBlockingToolIsKnownByTaskNameOrProgram_NotWindowsOrEvvovo()
    {
        Assert.True(WindowsUpdateControlService.IsForeignTask(@"\StopUpdates10\Guard", @"C:\Program Files\x\Guard.exe"));
        Assert.True(WindowsUpdateControlService.IsForeignTask(@"\Tools\Run", "\"C:\\Tools\\Wub_x64.exe\""));
        Assert.False(WindowsUpdateControlService.IsForeignTask(@"\Microsoft\Windows\WindowsUpdate\Scheduled Start", @"C:\Windows\system32\sc.exe"));
        // The app's own guard task is not foreign, even under a rooted task path.
        Assert.False(WindowsUpdateControlService.IsForeignTask(@"\" + WindowsUpdateControlService.GuardTaskName, @"C:\Apps\SysInfoWpf.exe"));
    }
}
