using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SysInfoWpf.Services.Uninstall;

// Dựng <see cref="DeepTarget"/> từ <see cref="UninstallEntry"/> và nối kết quả dò
// với danh sách rác cũ để giao diện hiển thị MỘT bảng thay vì hai.
internal static class DeepSystem
{
    /// <summary>
    /// Any lookup failure gives "", so callers must treat an empty path as absent.
    /// </summary>
    private static string Sf(Environment.SpecialFolder f) { try { return Environment.GetFolderPath(f); } catch (Exception) { return ""; } }

    // ---------- Môi trường ----------
    public static DeepEnv Env()
    {
        var up = Sf(Environment.SpecialFolder.UserProfile);
        return new DeepEnv
        {
            WindowsDir = Sf(Environment.SpecialFolder.Windows),
            ProgramFiles = Sf(Environment.SpecialFolder.ProgramFiles),
            ProgramFilesX86 = Sf(Environment.SpecialFolder.ProgramFilesX86),
            ProgramData = Sf(Environment.SpecialFolder.CommonApplicationData),
            AppData = Sf(Environment.SpecialFolder.ApplicationData),
            LocalAppData = Sf(Environment.SpecialFolder.LocalApplicationData),
            LocalLow = up.Length > 0 ? System.IO.Path.Combine(up, "AppData", "LocalLow") : "",
            StartMenu = Sf(Environment.SpecialFolder.StartMenu),
            CommonStartMenu = Sf(Environment.SpecialFolder.CommonStartMenu),
            Desktop = Sf(Environment.SpecialFolder.DesktopDirectory),
            CommonDesktop = Sf(Environment.SpecialFolder.CommonDesktopDirectory),
            Temp = System.IO.Path.GetTempPath().TrimEnd('\\'),
            UserProfile = up,
            SelfDir = AppContext.BaseDirectory.TrimEnd('\\'),
            CommonFiles = Sf(Environment.SpecialFolder.CommonProgramFiles),
            CommonFilesX86 = Sf(Environment.SpecialFolder.CommonProgramFilesX86),
        };
    }

    // ---------- Hệ thống ----------
    public static DeepSystemView ReadSystem(bool firewall = true)
    {
        var sys = new DeepSystemView();

        // Dịch vụ — đường dẫn đã mở khóa môi trường, chưa bóc tham số.
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var svcs = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false);
            foreach (var name in svcs?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                try
                {
                    using var k = svcs.OpenSubKey(name, false);
                    // The raw value is read and expanded explicitly. Services without a string
                    // ImagePath are skipped.
                    if (k?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string img) continue;
                    // Type bits 0x1 and 0x2 are the kernel-driver and file-system-driver types, so
                    // either bit marks the entry as a driver.
                    int type = k.GetValue("Type") is int t ? t : 0;
                    sys.Services.Add(new DeepService(name, Environment.ExpandEnvironmentVariables(img),
                        (type & 3) != 0, k.GetValue("DisplayName") as string ?? ""));
                }
                catch (Exception) { }
            }
        }
        catch (Exception ex) { Diag.Silent("DeepSystem.Services", ex); }

        // Tác vụ đã lên lịch — đã mở khóa.
        try
        {
            // Task XML files are read straight from the Tasks folder. A file that fails to parse
            // is skipped on its own.
            var root = System.IO.Path.Combine(Environment.SystemDirectory, "Tasks");
            foreach (var file in System.IO.Directory.EnumerateFiles(root, "*", System.IO.SearchOption.AllDirectories))
            {
                try
                {
                    // Only the first Command element is used. Tasks without one, such as those
                    // with only COM handlers, are not listed.
                    var cmd = XDocument.Load(file).Descendants()
                        .FirstOrDefault(x => x.Name.LocalName == "Command")?.Value;
                    if (string.IsNullOrWhiteSpace(cmd)) continue;
                    // The task name is the path relative to the Tasks root and keeps its leading
                    // backslash. For example, ...\System32\Tasks\A\B becomes "\A\B".
                    sys.Tasks.Add(new DeepTask(file[root.Length..],
                        Environment.ExpandEnvironmentVariables(cmd.Trim())));
                }
                catch (Exception) { }
            }
        }
        catch (Exception ex) { Diag.Silent("DeepSystem.Tasks", ex); }

        // Tường lửa — KHÔNG gọi trên đường dò/preview (mỗi lần một vòng COM dài);
        // bản dọn nạp lại sau khi gỡ lệnh, lúc COM đã cache sẵn.
        if (firewall)
        {
            try
            {
                var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
                if (t != null)
                {
                    dynamic p = Activator.CreateInstance(t)!;
                    foreach (dynamic r in (System.Collections.IEnumerable)p.Rules)
                    {
                        try
                        {
                            string app = r.ApplicationName as string ?? "";
                            // Only rules that name an application path are kept; rules limited to
                            // ports or services are dropped.
                            if (app.Length > 0) sys.Firewall.Add(new DeepFirewallRule(r.Name as string ?? "", app));
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("DeepSystem.Firewall", ex); }
        }
        return sys;
    }

    // ---------- Dựng mục tiêu ----------
    public static DeepTarget Snapshot(UninstallEntry e, bool sharedUninstaller, DeepSystemView sys = null)
    {
        var env = Env();
        var exe = UninstallLogic.ExeFromIcon(e.DisplayIcon);
        // Install folders are kept only if FolderAllowed passes them for deletion.
        var dirs = DeepSnapshotLogic.InstallDirs(e.Location, e.DisplayIcon, e.Uninstall, sharedUninstaller,
            d => DeepGuard.FolderAllowed(d, env, installDir: true));
        // Without a supplied view, the firewall is never read on this path.
        sys ??= ReadSystem(firewall: false);
        var (svcs, tasks) = DeepSnapshotLogic.Related(dirs, sys, env.WindowsDir);
        Diag.Log("Uninstall", "Info", $"snapshot {e.Name}: {dirs.Count} thu muc, {svcs.Count} dich vu, {tasks.Count} tac vu");
        return new DeepTarget
        {
            Name = e.Name, Publisher = e.Publisher, KeyName = e.KeyName,
            KeyRoot = RealDeepReg.RootOf(e.Hive, e.View),
            MainExe = exe, Dirs = dirs, Services = svcs, Tasks = tasks,
        };
    }

    // ---------- Dò ----------
    public static List<DeepItem> Scan(DeepTarget t, LeftoverLevel level)
    {
        using var fs = new RealDeepFs();
        using var reg = new RealDeepReg();
        // Scan reads the firewall too. Any failure is logged and gives an empty list, and fs and
        // reg are disposed either way.
        try { return DeepScanner.Scan(t, level, Env(), fs, reg, ReadSystem()); }
        catch (Exception ex) { Diag.Log("Uninstall", "Warn", "deep scan " + t?.Name, ex); return new(); }
    }

    // ---------- Cầu nối sang rác cũ ----------
    public static Leftover ToLeftover(DeepItem d)
    {
        var (hive, view) = RealDeepReg.Map(d.Root.Length > 0 ? d.Root : "HKLM64");
        return new Leftover
        {
            Kind = Enum.TryParse<LeftoverKind>(d.Kind.ToString(), out var k) ? k : LeftoverKind.Folder,
            Path = d.Path, Name = d.Name, Hive = hive, View = view, Sure = d.Sure, Checked = d.Checked,
            Category = d.Personal ? LeftoverCategory.Personal : LeftoverCategory.Standard,
            Deep = d,
        };
    }

    /// <summary>Khóa đã thấy — logic đỗ trong <see cref="DeepScanner.NotIn"/>.</summary>
    public static IEnumerable<(DeepKind Kind, string Key)> Keys(IEnumerable<Leftover> old)
    {
        // Key shapes must match what DeepScanner.NotIn compares. Registry keys are "root|path",
        // for example "HKLM32|SOFTWARE\X". Services, tasks and drivers use their name, and
        // everything else uses its path. Old non-deep items of other kinds, such as Startup, give
        // no key.
        foreach (var l in old ?? Enumerable.Empty<Leftover>())
        {
            if (l.Deep is DeepItem d)
                yield return (d.Kind, d.Kind == DeepKind.Registry ? d.Root + "|" + d.Path
                    : d.Kind is DeepKind.Service or DeepKind.Task or DeepKind.Driver ? d.Name : d.Path);
            else switch (l.Kind)
            {
                case LeftoverKind.Folder: yield return (DeepKind.Folder, l.Path); break;
                case LeftoverKind.Shortcut: yield return (DeepKind.Shortcut, l.Path); break;
                case LeftoverKind.Registry: yield return (DeepKind.Registry, RealDeepReg.RootOf(l.Hive, l.View) + "|" + l.Path); break;
                case LeftoverKind.Service: yield return (DeepKind.Service, l.Name); break;
                case LeftoverKind.Task: yield return (DeepKind.Task, l.Name); break;
            }
        }
    }

    /// <summary>
    /// Nối kết quả dò vào danh sách rác — chỉ thêm cái CHƯA THẤY (không trùng đường
    /// dẫn/key cũ), giữ lựa chọn cũ và thêm phần mới dò được.
    /// </summary>
    public static List<Leftover> Merge(List<Leftover> old, IEnumerable<DeepItem> deep)
    {
        // The same list is extended and returned. Existing items and their Checked state are left
        // as they were.
        old ??= new List<Leftover>();
        // Old Startup names are keyed by the part after the first '|', so "X|Foo" becomes "Foo". A
        // name without '|' is used whole, since IndexOf returns -1.
        var olderStartup = new HashSet<string>(old.Where(l => l.Kind == LeftoverKind.Startup)
            .Select(l => l.Name[(l.Name.IndexOf('|') + 1)..]), StringComparer.OrdinalIgnoreCase);
        foreach (var d in DeepScanner.NotIn(deep ?? Enumerable.Empty<DeepItem>(), Keys(old)))
        {
            // Startup trùng KHÔNG phải cặp đúng/sai: rác cũ lưu tên KEY (MicrosoftEdgeUpdate),
            // dò mới lưu tên GIÁ TRỊ (MicrosoftEdgeUpdateTaskMachineCore) → cả hai sống, lần
            // dò sau lại lệch tiếp. Giá trị đã đủ định danh (Persisted có cả đường dẫn) ⇒
            // tên key cũ là bản sao, bỏ.
            if (d.Kind == DeepKind.Startup && olderStartup.Contains(d.Value)) continue;
            old.Add(ToLeftover(d));
        }
        return old;
    }
}
