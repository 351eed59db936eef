using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SysInfoWpf.Services.RamDeepTest;

/// <summary>
/// Readiness checks before rebooting into the boot-time RAM test: engine present, UEFI firmware,
/// Secure Boot (an unsigned engine does not start with it on) and administrator rights.
/// </summary>
public static class RamDeepPreflightService
{
    [DllImport("kernel32.dll")] private static extern bool GetFirmwareType(out uint type);

    public static List<RamDeepPreflightItem> RunAll()
    {
        var list = new List<RamDeepPreflightItem>();
        // This check runs outside Check, so an exception from Status is not turned into a Warn.
        var art = RamDeepArtifactService.Status();
        list.Add(new RamDeepPreflightItem
        {
            Key = "engine", Name = "Engine UEFI",
            Status = art.Available ? RamDeepPreflightStatus.Pass : RamDeepPreflightStatus.Fail,
            Detail = art.Available ? art.Version : art.Reason,
        });
        list.Add(Check("uefi", "Firmware UEFI", () =>
        {
            // 1 = legacy BIOS, 2 = UEFI.
            if (!GetFirmwareType(out uint t)) return (RamDeepPreflightStatus.Warn, "không đọc được loại firmware");
            return t == 2 ? (RamDeepPreflightStatus.Pass, "UEFI") : (RamDeepPreflightStatus.Fail, "máy khởi động Legacy BIOS, engine cần UEFI");
        }));
        list.Add(Check("secureboot", "Secure Boot", () =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // Only a DWORD value of exactly 1 counts as on. A missing key or value counts as off.
            bool on = k?.GetValue("UEFISecureBootEnabled") is int v && v == 1;
            // Secure Boot being on is only a warning, not a failure.
            return on ? (RamDeepPreflightStatus.Warn, "đang bật — có thể phải tắt trong BIOS để USB test khởi động")
                      : (RamDeepPreflightStatus.Pass, "tắt");
        }));
        list.Add(Check("admin", "Quyền Administrator", () =>
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            bool admin = new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            return admin ? (RamDeepPreflightStatus.Pass, "") : (RamDeepPreflightStatus.Fail, "cần chạy với quyền Administrator để khởi động lại vào firmware");
        }));
        return list;
    }

    /// <summary>
    /// Any exception inside a check becomes a Warn carrying the user-facing reason, so one broken
    /// check does not stop the others.
    /// </summary>
    private static RamDeepPreflightItem Check(string key, string name, Func<(RamDeepPreflightStatus, string)> f)
    {
        try { var (s, d) = f(); return new RamDeepPreflightItem { Key = key, Name = name, Status = s, Detail = d }; }
        catch (Exception ex)
        {
            Diag.Silent("RamDeepPreflight." + key, ex);
            return new RamDeepPreflightItem { Key = key, Name = name, Status = RamDeepPreflightStatus.Warn, Detail = Diag.UserReason(ex) };
        }
    }
}
