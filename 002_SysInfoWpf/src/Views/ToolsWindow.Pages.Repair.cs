using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Repair": network (DNS, refresh, diagnosis, traceroute via
/// NetworkDiagService), Windows files (SFC, DISM), licence and TPM status, system tools, reboot to
/// firmware, driver backup, restore point (AutoUpdateService) and the symptom repair window.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildRepairPage(StackPanel p)
    {
        var log = Log(null);

        var dns = Section(p, L("Đổi DNS 1 chạm", "One-click DNS"), L("Đặt DNS cho các card mạng đang dùng, rồi xóa bộ nhớ đệm DNS.", "Sets the DNS of the adapters in use, then flushes the DNS cache."), "TxtRepairDnsStatus");
        Act(dns, log, "BtnDnsCloudflare", "Cloudflare", () => SetDnsAsync("Cloudflare", "1.1.1.1", "1.0.0.1"));
        Act(dns, log, "BtnDnsGoogle", "Google", () => SetDnsAsync("Google", "8.8.8.8", "8.8.4.4"));
        Act(dns, log, "BtnDnsAuto", L("Tự động (DHCP)", "Automatic (DHCP)"), () => SetDnsAsync(null, null, null));

        var net = Section(p, L("Mạng & Wi-Fi", "Network & Wi-Fi"));
        AddNetDiagButtons(net, log);
        Act(net, log, "BtnRepairScanWifi", L("Làm mới mạng (flush DNS, Winsock)", "Refresh network (flush DNS, Winsock)"), async () =>
        {
            if (!Ask(L("Làm mới mạng", "Refresh network"), L("Xóa bộ nhớ đệm DNS và đặt lại Winsock/TCP-IP. Cần khởi động lại máy sau đó.", "Flushes the DNS cache and resets Winsock/TCP-IP. Restart the PC afterwards."))) return null;
            return await RunToolAsync("ipconfig.exe", "/flushdns") + "\n" + await RunToolAsync("netsh.exe", "winsock reset") + "\n" + await RunToolAsync("netsh.exe", "int ip reset");
        });

        var win = Section(p, L("Sửa lỗi Windows", "Windows repair"), L("Kiểm tra và sửa tệp hệ thống (cần quyền Administrator, có thể mất lâu).", "Checks and repairs system files (needs Administrator, may take long)."));
        Act(win, log, "BtnRepairRam", L("Quét tệp hệ thống (SFC)", "Scan system files (SFC)"), () => RunToolAsync("sfc.exe", "/scannow"));
        Act(win, log, "BtnRepairDism", L("Sửa ảnh Windows (DISM)", "Repair the Windows image (DISM)"), () => RunToolAsync("dism.exe", "/online /cleanup-image /restorehealth"));
        AddSymptomButton(win);

        var st = Section(p, L("Bản quyền & TPM", "Licence & TPM"));
        Act(st, log, "TxtRepairLicenseStatus", L("Trạng thái bản quyền Windows", "Windows activation status"), () =>
            RunToolAsync("cscript.exe", "//nologo \"" + Path.Combine(Environment.SystemDirectory, "slmgr.vbs") + "\" /dli"));
        Act(st, log, "TxtRepairTpmStatus", L("Trạng thái TPM", "TPM status"), () =>
            RunToolAsync("powershell.exe", "-NoProfile -Command \"Get-Tpm | Format-List TpmPresent,TpmReady,TpmEnabled,ManufacturerVersion\""));

        var tools = Section(p, L("Công cụ hệ thống", "System tools"));
        Opener(tools, "BtnSysToolsDeviceManager", L("Quản lý thiết bị", "Device Manager"), () => ShellLaunch.Open("devmgmt.msc"));
        Opener(tools, "BtnSysToolsDisk", L("Quản lý ổ đĩa", "Disk Management"), () => ShellLaunch.Open("diskmgmt.msc"));
        Opener(tools, "BtnSysToolsServices", L("Dịch vụ", "Services"), () => ShellLaunch.Open("services.msc"));
        Opener(tools, "BtnSysToolsEvents", L("Nhật ký sự kiện", "Event Viewer"), () => ShellLaunch.Open("eventvwr.msc"));
        Opener(tools, "BtnSysToolsTaskMgr", L("Task Manager", "Task Manager"), () => ShellLaunch.Open("taskmgr.exe"));
        Opener(tools, "BtnSysToolsRegedit", "Registry Editor", () => ShellLaunch.Open("regedit.exe"));
        Opener(tools, "BtnRepairToggleClassicMenu", L("Tinh chỉnh 1 chạm (menu chuột phải, Game DVR…)", "One-click tweaks (right-click menu, Game DVR…)"), () => Navigate("Tweaks", null));

        var safe = Section(p, L("Khôi phục & BIOS", "Restore & BIOS"));
        AddRestorePointButton(safe, log);
        Act(safe, log, "BtnDriverBackup", L("Sao lưu driver…", "Back up drivers…"), async () =>
        {
            var dir = PickFolder(L("Chọn thư mục lưu driver", "Pick a folder for the drivers"));
            if (dir == null) return null;
            return await RunToolAsync("pnputil.exe", "/export-driver * \"" + dir + "\"");
        });
        Act(safe, log, "BtnRestartFirmware", L("Khởi động lại vào BIOS/UEFI", "Restart into BIOS/UEFI"), async () =>
        {
            if (!Ask(L("Vào BIOS/UEFI", "Enter BIOS/UEFI"), L("Máy sẽ khởi động lại ngay vào BIOS/UEFI. Lưu công việc trước.", "The PC restarts right away into BIOS/UEFI. Save your work first."), true)) return null;
            return await RunToolAsync("shutdown.exe", "/r /fw /t 0");
        });
        p.Children.Add(log);
    }

    /// <summary>Sets (or, with null, resets to DHCP) the DNS servers of the physical adapters that
    /// are up, then flushes the DNS cache.</summary>
    private static Task<string> SetDnsAsync(string? name, string? primary, string? secondary)
    {
        string set = primary == null
            ? "Set-DnsClientServerAddress -ResetServerAddresses"
            : $"Set-DnsClientServerAddress -ServerAddresses '{primary}','{secondary}'";
        return RunToolAsync("powershell.exe",
            $"-NoProfile -Command \"Get-NetAdapter -Physical | Where-Object Status -eq 'Up' | ForEach-Object {{ {set} -InterfaceIndex $_.ifIndex }}; Clear-DnsClientCache\"")
            .ContinueWith(t => (name ?? "DHCP") + ": " + t.Result);
    }
}
