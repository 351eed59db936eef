using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SysInfoWpf.Services.RamDeepTest;

/// <summary>
/// Reboot into the boot-time RAM test: allowed only when no readiness item failed; restarts into
/// the firmware menu so the user can boot the prepared USB stick.
/// </summary>
public static class RamDeepBootService
{
    /// <summary>(true, "") when no item failed; else (false, the failed items).</summary>
    public static (bool ok, string reason) EvaluateRebootReadiness(IReadOnlyCollection<RamDeepPreflightItem> items)
    {
        if (items is null || items.Count == 0) return (false, "chưa chạy kiểm tra trước.");
        var failed = items.Where(i => i.Status == RamDeepPreflightStatus.Fail).ToList();
        return failed.Count == 0 ? (true, "") : (false, string.Join("; ", failed.Select(i => i.Name + (i.Detail.Length > 0 ? " — " + i.Detail : ""))) + ".");
    }

    public static void RequestReboot()
    {
        if (!RamDeepArtifactService.Status().Available)
            throw new InvalidOperationException("Chưa có engine UEFI để test RAM khi khởi động.");
        var psi = new ProcessStartInfo("shutdown.exe", "/r /fw /t 10") { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Không chạy được shutdown.exe.");
        p.WaitForExit(10000);
        if (p.ExitCode != 0) throw new InvalidOperationException("shutdown.exe lỗi (mã " + p.ExitCode + "): máy có thể không hỗ trợ khởi động lại vào firmware.");
    }
}
