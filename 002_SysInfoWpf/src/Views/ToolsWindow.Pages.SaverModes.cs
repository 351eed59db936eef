using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Saver": the battery modes and the way back to Windows' stock power
/// settings (BatteryPowerService, named and described by NewPcSystemLogic).</summary>
public sealed partial class ToolsWindow
{
    partial void AddSaverModes(StackPanel p, TextBox log)
    {
        var modes = Section(p, L("Chế độ pin", "Battery modes"));
        foreach (BatteryMode m in Enum.GetValues(typeof(BatteryMode)))
        {
            var mode = m;
            var (vi, en) = NewPcSystemLogic.BatteryModeName(mode);
            Act(modes, log, "BtnSaverMode" + mode, L(vi, en), async () =>
            {
                var (bvi, ben) = NewPcSystemLogic.BatteryModeBrief(mode);
                if (!Ask(L(vi, en), L(bvi, ben))) return null;
                string? err = null;
                bool ok = await Task.Run(() => BatteryPowerService.ApplyMode(mode, false, out err, out _, out _));
                return (ok ? "✔ " : "✖ ") + L(vi, en) + (string.IsNullOrEmpty(err) ? "" : " — " + err);
            });
        }
        Act(modes, log, "BtnSaverRestore", L("Trả về mặc định Windows", "Back to Windows defaults"), async () =>
        {
            var (bvi, ben) = NewPcSystemLogic.BatteryRestoreBrief;
            if (!Ask(L("Trả về mặc định Windows", "Back to Windows defaults"), L(bvi, ben))) return null;
            string? err = null;
            bool ok = await Task.Run(() => BatteryPowerService.RestoreWindowsDefaults(out err));
            return (ok ? "✔ " : "✖ ") + L("Trả về mặc định Windows", "Back to Windows defaults") + (string.IsNullOrEmpty(err) ? "" : " — " + err);
        });
    }
}
