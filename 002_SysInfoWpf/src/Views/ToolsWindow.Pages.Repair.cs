using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Repair": network (DNS, saved Wi-Fi passwords, refresh, diagnosis,
/// traceroute via NetworkDiagService), Windows repair (SFC, DISM, free RAM, icon cache, blue
/// screens), licence, BIOS key and TPM (WindowsRepairService), system tools, one-click tweaks
/// (SystemRepairService), right-click menu cleanup, reboot to firmware, driver backup and
/// restore, restore point (AutoUpdateService) and the symptom repair window.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildRepairPage(StackPanel p)
    {
        var log = Log(null);

        var dns = Section(p, L("Đổi DNS 1 chạm", "One-click DNS"), L("Đặt DNS cho các card mạng đang dùng, rồi xóa bộ nhớ đệm DNS.", "Sets the DNS of the adapters in use, then flushes the DNS cache."), "TxtRepairDnsStatus");
        foreach (var d in DnsPresetLogic.Presets)
            Act(dns, log, "BtnDns" + d.Name, d.Name, () => ApplyDnsAsync(d.Name, d.Primary, d.Secondary));
        Act(dns, log, "BtnDnsAuto", DnsAuto, () => ApplyDnsAsync(DnsAuto, null, null));
        try { Write(log, CurrentDns()); } catch (Exception ex) { Diag.Silent("ToolsWindow.CurrentDns", ex); }

        var net = Section(p, L("Mạng & Wi-Fi", "Network & Wi-Fi"));
        AddNetDiagButtons(net, log);
        Act(net, log, "BtnRepairScanWifi", L("Xem mật khẩu Wi-Fi đã lưu", "Show saved Wi-Fi passwords"), async () =>
        {
            var list = await Task.Run(WindowsRepairService.GetSavedWifiProfiles);
            if (list.Count == 0) return L("Máy không lưu mạng Wi-Fi nào.", "No saved Wi-Fi networks.");
            var sb = new StringBuilder(list.Count + L(" mạng Wi-Fi đã lưu (tên · bảo mật · mật khẩu):", " saved Wi-Fi networks (name · security · password):"));
            foreach (var w in list) sb.Append("\n   ").Append(w.Ssid).Append("  ·  ").Append(w.Security).Append("  ·  ").Append(w.PasswordDisplay);
            if (!ElevationService.IsElevated) sb.Append("\n").Append(L("Mật khẩu chỉ hiện khi chạy với quyền Administrator.", "Passwords show only when run as Administrator."));
            return sb.ToString();
        });
        Act(net, log, "BtnRepairResetNetwork", L("Làm mới mạng (flush DNS, Winsock)", "Refresh network (flush DNS, Winsock)"), async () =>
        {
            if (!Ask(L("Làm mới mạng", "Refresh network"), L("Xóa bộ nhớ đệm DNS và đặt lại Winsock/TCP-IP. Cần khởi động lại máy sau đó.", "Flushes the DNS cache and resets Winsock/TCP-IP. Restart the PC afterwards."))) return null;
            return await RunToolAsync("ipconfig.exe", "/flushdns") + "\n" + await RunToolAsync("netsh.exe", "winsock reset") + "\n" + await RunToolAsync("netsh.exe", "int ip reset");
        });

        var win = Section(p, L("Sửa lỗi Windows", "Windows repair"), L("Kiểm tra và sửa tệp hệ thống (cần quyền Administrator, có thể mất lâu).", "Checks and repairs system files (needs Administrator, may take long)."));
        // SFC and DISM report their percentage on this bar (RepairProgressParser) instead of the log.
        var bar = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        ((Panel)win.Parent).Children.Add(bar);
        var progress = new Progress<int>(v => { bar.Visibility = Visibility.Visible; bar.Value = v; });
        Act(win, log, "BtnRepairSfc", L("Quét tệp hệ thống (SFC)", "Scan system files (SFC)"), () => RunToolAsync("sfc.exe", "/scannow", progress));
        Act(win, log, "BtnRepairDism", L("Sửa ảnh Windows (DISM)", "Repair the Windows image (DISM)"), () => RunToolAsync("dism.exe", "/online /cleanup-image /restorehealth", progress));
        Act(win, log, "BtnRepairRam", L("Giải phóng RAM", "Free up RAM"), async () =>
        {
            var r = await Task.Run(WindowsRepairService.FreeRam);
            return L("Đã thu gọn bộ nhớ của ", "Trimmed the memory of ") + r.Trimmed + L(" tiến trình (bỏ qua ", " processes (skipped ") + r.Skipped + ")\n   "
                + L("RAM trống: ", "Free RAM: ") + StorageToolsService.FormatBytes(r.AvailableBefore) + " → " + StorageToolsService.FormatBytes(r.AvailableAfter);
        });
        Act(win, log, "BtnRepairIconCache", L("Làm mới bộ nhớ đệm icon", "Rebuild the icon cache"), async () =>
        {
            if (!Ask(L("Làm mới bộ nhớ đệm icon", "Rebuild the icon cache"), L("Explorer sẽ đóng rồi mở lại; các cửa sổ thư mục đang mở sẽ đóng.", "Explorer closes and starts again; open folder windows close."))) return null;
            int n = await Task.Run(WindowsRepairService.RebuildIconCache);
            return L("Đã xóa ", "Deleted ") + n + L(" tệp bộ nhớ đệm icon/thumbnail và khởi động lại Explorer.", " icon/thumbnail cache files and restarted Explorer.");
        });
        Act(win, log, "BtnRepairBsod", L("Lỗi màn hình xanh (BSOD)", "Blue screens (BSOD)"), async () =>
        {
            var list = await Task.Run(WindowsRepairService.GetBsodCrashes);
            if (list.Count == 0) return L("Không có minidump nào: chưa ghi nhận lỗi màn hình xanh.", "No minidumps: no blue screen recorded.");
            var sb = new StringBuilder(list.Count + L(" lần màn hình xanh:", " blue screens:"));
            foreach (var c in list.Take(30)) sb.Append("\n   ").Append(c.CrashTimeDisplay).Append("  ").Append(c.Summary).Append("  (").Append(c.FileName).Append(')');
            return sb.ToString();
        });
        AddSymptomButton(win);

        var st = Section(p, L("Bản quyền & TPM", "Licence & TPM"));
        Act(st, log, "TxtRepairLicenseStatus", L("Bản quyền Windows & key BIOS", "Windows licence & BIOS key"), async () =>
        {
            var i = _license = await Task.Run(WindowsRepairService.GetWindowsLicenseInfo);
            return L("Bản quyền Windows: ", "Windows licence: ") + i.ActivationStatus
                + "\n   " + L("Kênh: ", "Channel: ") + (i.LicenseChannel.Length > 0 ? i.LicenseChannel : "?")
                + "\n   " + (i.IsPermanentlyActivated ? L("Kích hoạt vĩnh viễn", "Permanently activated") : L("Chưa kích hoạt vĩnh viễn", "Not permanently activated"))
                + "\n   " + L("Key trong BIOS: ", "BIOS key: ") + (i.HasBiosKey ? i.BiosProductKeyMasked : L("không có", "none"));
        });
        Act(st, log, "BtnRepairCopyBiosKey", L("Chép key BIOS", "Copy the BIOS key"), async () =>
        {
            var i = _license ??= await Task.Run(WindowsRepairService.GetWindowsLicenseInfo);
            if (!i.HasBiosKey) return L("Máy không có key Windows trong BIOS.", "This PC has no Windows key in its BIOS.");
            Clipboard.SetText(i.BiosProductKey);
            return L("Đã chép key BIOS ", "Copied the BIOS key ") + i.BiosProductKeyMasked;
        });
        Act(st, log, "BtnRepairSlmgr", L("Chi tiết (slmgr /dli)", "Details (slmgr /dli)"), () =>
            RunToolAsync("cscript.exe", "//nologo \"" + Path.Combine(Environment.SystemDirectory, "slmgr.vbs") + "\" /dli"));
        Act(st, log, "TxtRepairTpmStatus", L("TPM 2.0 / sẵn sàng Windows 11", "TPM 2.0 / ready for Windows 11"), async () =>
        {
            var t = await Task.Run(WindowsRepairService.GetTpmStatus);
            return (t.ReadyForWindows11 ? "✔ " : "✖ ") + t.Verdict + "\n   " + t.Detail;
        });

        var tools = Section(p, L("Công cụ hệ thống", "System tools"));
        Opener(tools, "BtnSysToolsDeviceManager", L("Quản lý thiết bị", "Device Manager"), () => ShellLaunch.Open("devmgmt.msc"));
        Opener(tools, "BtnSysToolsDisk", L("Quản lý ổ đĩa", "Disk Management"), () => ShellLaunch.Open("diskmgmt.msc"));
        Opener(tools, "BtnSysToolsServices", L("Dịch vụ", "Services"), () => ShellLaunch.Open("services.msc"));
        Opener(tools, "BtnSysToolsEvents", L("Nhật ký sự kiện", "Event Viewer"), () => ShellLaunch.Open("eventvwr.msc"));
        Opener(tools, "BtnSysToolsTaskMgr", L("Task Manager", "Task Manager"), () => ShellLaunch.Open("taskmgr.exe"));
        Opener(tools, "BtnSysToolsRegedit", "Registry Editor", () => ShellLaunch.Open("regedit.exe"));

        var tw = Section(p, L("Tinh chỉnh 1 chạm", "One-click tweaks"), L("Bật/tắt ngay. Menu chuột phải cần khởi động lại Explorer; VBS và giờ UTC cần khởi động lại máy.", "Switch at once. The right-click menu needs an Explorer restart; VBS and the UTC clock need a PC restart."));
        var tweaks = SystemRepairService.GetSystemTweaksStateAsync();
        Switch(tw, log, tweaks, "BtnRepairToggleClassicMenu", L("Menu chuột phải kiểu cũ (Windows 10)", "Classic right-click menu (Windows 10)"), s => s.IsClassicContextMenuEnabled, SystemRepairService.SetClassicContextMenuStateAsync);
        Switch(tw, log, tweaks, "ChkRepairGameDvr", L("Tắt Game DVR", "Game DVR off"), s => s.IsGameDvrDisabled, SystemRepairService.SetGameDvrStateAsync);
        Switch(tw, log, tweaks, "ChkRepairVbs", L("Tắt VBS (tăng FPS)", "VBS off (more FPS)"), s => s.IsVbsDisabled, SystemRepairService.SetVbsStateAsync);
        Switch(tw, log, tweaks, "ChkRepairDualBootTime", L("Giờ UTC khi cài song song Linux", "UTC clock for Linux dual boot"), s => s.IsDualBootTimeFixEnabled, SystemRepairService.SetDualBootTimeFixAsync);
        Act(tw, log, "BtnRepairTimeSync", L("Đồng bộ giờ Việt Nam", "Sync Vietnam time"), async () =>
        {
            if (!Ask(L("Đồng bộ giờ", "Sync time"), L("Đặt múi giờ Việt Nam (UTC+07:00), tắt tự đổi múi giờ và chỉnh đồng hồ theo giờ mạng.", "Sets the Vietnam time zone (UTC+07:00), turns off the automatic time zone and sets the clock from network time."))) return null;
            var r = await Task.Run(() => VnTimeLogic.Run(new VnTimeEnv()));
            return (r.State is NewPcState.Success or NewPcState.Present ? "✔ " : "✖ ") + L(r.Vi, r.En);
        });

        var menu = Section(p, L("Menu chuột phải", "Right-click menu"), L("Mục chuột phải chậm hay treo thường do một shell extension: quét, chọn mục rồi tắt (tên khóa thêm \"-\"), sau đó khởi động lại Explorer.", "A slow or hanging right-click menu is often one shell extension: scan, pick the entry and disable it (\"-\" before its key name), then restart Explorer."));
        var handlers = new ListBox { MaxHeight = 220, Margin = new Thickness(0, 0, 0, 8) };
        handlers.SetResourceReference(BackgroundProperty, "HubCardBrush");
        handlers.SetResourceReference(ForegroundProperty, "TextBrush");
        ((Panel)menu.Parent).Children.Add(handlers);
        Act(menu, log, "BtnRepairScanContextMenu", L("Quét menu chuột phải", "Scan the right-click menu"), async () =>
        {
            var items = await Task.Run(WindowsRepairService.GetContextMenuItems);
            handlers.Items.Clear();
            foreach (var it in items) handlers.Items.Add(new ListBoxItem { Content = HandlerText(it), Tag = it, ToolTip = it.FullKeyPath });
            return items.Count + L(" mục mở rộng menu chuột phải, ", " right-click menu extensions, ") + items.Count(i => !i.IsEnabled) + L(" mục đang tắt.", " disabled.");
        });
        Act(menu, log, "BtnRepairToggleContextMenu", L("Tắt / bật mục đã chọn", "Disable / enable the selected entry"), async () =>
        {
            if (handlers.SelectedItem is not ListBoxItem { Tag: ContextMenuItem it }) return L("Hãy quét rồi chọn một mục.", "Scan, then pick an entry.");
            string verb = it.IsEnabled ? L("Tắt", "Disable") : L("Bật", "Enable");
            if (!Ask(verb, verb + " " + it.CleanName + "?\n" + it.FullKeyPath)) return null;
            await Task.Run(() => WindowsRepairService.ToggleContextMenuItem(it));
            ((ListBoxItem)handlers.SelectedItem).Content = HandlerText(it);
            return "✔ " + verb + ": " + it.CleanName + L(" (khởi động lại Explorer để áp dụng)", " (restart Explorer to apply)");
        });
        Act(menu, log, "BtnRepairRestartExplorer", L("Khởi động lại Explorer", "Restart Explorer"), async () =>
        {
            if (!Ask(L("Khởi động lại Explorer", "Restart Explorer"), L("Thanh tác vụ và các cửa sổ thư mục sẽ đóng rồi mở lại.", "The taskbar and folder windows close and come back."))) return null;
            await Task.Run(WindowsRepairService.RestartExplorer);
            return L("Đã khởi động lại Explorer.", "Explorer restarted.");
        });

        var safe = Section(p, L("Khôi phục & BIOS", "Restore & BIOS"));
        AddRestorePointButton(safe, log);
        Act(safe, log, "BtnDriverBackup", L("Sao lưu driver…", "Back up drivers…"), async () =>
        {
            var dir = PickFolder(L("Chọn thư mục lưu driver", "Pick a folder for the drivers"));
            if (dir == null) return null;
            return await RunToolAsync("pnputil.exe", "/export-driver * \"" + dir + "\"");
        });
        Act(safe, log, "BtnDriverRestore", L("Khôi phục driver…", "Restore drivers…"), async () =>
        {
            var dir = PickFolder(L("Chọn thư mục driver đã sao lưu", "Pick the folder of backed-up drivers"));
            if (dir == null) return null;
            if (!Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).Any()) return L("Thư mục không có driver (.inf): ", "The folder holds no driver (.inf): ") + dir;
            if (!Ask(L("Khôi phục driver", "Restore drivers"), L("Thêm và cài mọi driver trong ", "Add and install every driver in ") + dir + "?")) return null;
            int before = (await Task.Run(DriverStoreService.EnumThirdPartyDrivers)).Count;
            var run = await RunToolAsync("pnputil.exe", "/add-driver \"" + Path.Combine(dir, "*.inf") + "\" /subdirs /install");
            int after = (await Task.Run(DriverStoreService.EnumThirdPartyDrivers)).Count;
            return L("Kho driver có thêm ", "The driver store gained ") + Math.Max(0, after - before) + L(" gói driver.", " driver packages.") + "\n" + run;
        });
        Act(safe, log, "BtnRestartFirmware", L("Khởi động lại vào BIOS/UEFI", "Restart into BIOS/UEFI"), async () =>
        {
            if (!Ask(L("Vào BIOS/UEFI", "Enter BIOS/UEFI"), L("Máy sẽ khởi động lại ngay vào BIOS/UEFI. Lưu công việc trước.", "The PC restarts right away into BIOS/UEFI. Save your work first."), true)) return null;
            return await RunToolAsync("shutdown.exe", "/r /fw /t 0");
        });
        p.Children.Add(log);
    }

    /// <summary>A switch of the one-click tweaks: shows <paramref name="read"/> of the state read
    /// once for the page, and calls <paramref name="set"/> when clicked (set back if it fails).</summary>
    private static void Switch(WrapPanel row, TextBox log, Task<SystemTweaksState> state, string name, string text,
        Func<SystemTweaksState, bool> read, Func<bool, Task> set)
    {
        var cb = new CheckBox { Name = name, Content = text, IsEnabled = false, Margin = new Thickness(0, 4, 18, 8) };
        cb.SetResourceReference(ForegroundProperty, "TextBrush");
        row.Children.Add(cb);
        state.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully) { cb.IsChecked = read(t.Result); cb.IsEnabled = true; }
            else Diag.Silent("ToolsWindow.Tweaks", t.Exception);
        }, TaskScheduler.FromCurrentSynchronizationContext());
        cb.Click += async (_, _) =>
        {
            bool on = cb.IsChecked == true;
            cb.IsEnabled = false;
            try { await set(on); Write(log, "✔ " + text + ": " + (on ? L("bật", "on") : L("tắt", "off"))); }
            catch (Exception ex)
            {
                Diag.Log("ToolsWindow", "Warn", text + ": " + Diag.Reason(ex), ex);
                Write(log, "✖ " + text + ": " + Diag.UserReason(ex));
                cb.IsChecked = !on;
            }
            finally { cb.IsEnabled = true; }
        };
    }

    private static string HandlerText(ContextMenuItem it) => (it.IsEnabled ? "✔ " : "✖ ") + it.CleanName
        + (string.IsNullOrEmpty(it.TargetLocation) ? "" : "  —  " + it.TargetLocation) + "   [" + it.RegistryPath.Replace(@"HKEY_CLASSES_ROOT\", "") + "]";

    /// <summary>The licence read last, for the BIOS key's copy button.</summary>
    private WindowsLicenseInfo? _license;

    private static string DnsAuto => L("Tự động (DHCP)", "Automatic (DHCP)");

    /// <summary>The adapters that are up, not loopback and not virtual.</summary>
    private static List<NetworkInterface> DnsNics() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && !DnsPresetLogic.IsVirtualAdapter(n.Name, n.Description)).ToList();

    /// <summary>An adapter's static DNS servers ("Tcpip" IPv4, "Tcpip6" IPv6); "" when it takes them from DHCP.</summary>
    private static string NameServer(string stack, string id) =>
        Registry.GetValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{stack}\Parameters\Interfaces\{id}", "NameServer", "") as string ?? "";

    /// <summary>Sets a preset (primary null: back to DHCP) with its IPv6 pair on the adapters in
    /// use, flushes the DNS cache, then reads each adapter's servers back for the outcome.</summary>
    private static async Task<string?> ApplyDnsAsync(string name, string? primary, string? secondary)
    {
        var nics = DnsNics();
        if (nics.Count == 0) return name + ": " + L("không có card mạng đang dùng", "no adapter in use");
        var (v6p, v6s) = DnsPresetLogic.Ipv6For(primary);
        string set = primary == null ? "-ResetServerAddresses"
            : $"-ServerAddresses '{primary}','{secondary}'" + (v6p == null ? "" : $",'{v6p}','{v6s}'");
        string run = await RunToolAsync("powershell.exe", "-NoProfile -Command \"" + string.Concat(nics.Select(n =>
            $"Set-DnsClientServerAddress -InterfaceAlias '{n.Name.Replace("'", "''")}' {set}; ")) + "\"");
        bool flushOk = (await RunToolAsync("ipconfig.exe", "/flushdns")).StartsWith("✔");
        var outcomes = nics.Select(n =>
        {
            var v4 = DnsPresetLogic.CheckServers(NameServer("Tcpip", n.Id), primary, secondary);
            var v6 = DnsPresetLogic.CheckServers(NameServer("Tcpip6", n.Id), v6p, v6s);
            return DnsPresetLogic.NicOutcome(v4.Primary, v4.Secondary, v6.Primary, v6.Secondary);
        }).ToList();
        string result = DnsPresetLogic.Combine(outcomes, flushOk) switch
        {
            DnsPresetLogic.DnsOutcome.Success => L("đã đặt", "set"),
            DnsPresetLogic.DnsOutcome.Partial => L("đặt được một phần", "partly set"),
            _ => L("không đặt được", "not set"),
        };
        return name + ": " + result + "\n" + run + "\n" + CurrentDns();
    }

    /// <summary>The preset the first adapter in use has now (ActivePreset over its static servers).</summary>
    private static string CurrentDns()
    {
        var n = DnsNics().FirstOrDefault();
        if (n == null) return L("DNS hiện tại: không có card mạng đang dùng", "Current DNS: no adapter in use");
        string key = DnsPresetLogic.ActivePreset(NameServer("Tcpip", n.Id), n.GetIPProperties().DnsAddresses.FirstOrDefault()?.ToString() ?? "");
        string shown = key == "dhcp" ? DnsAuto : key == "" ? L("tùy chỉnh", "custom") : DnsPresetLogic.Presets.First(x => x.Primary == key).Name;
        return L("DNS hiện tại (", "Current DNS (") + n.Name + "): " + shown;
    }
}
