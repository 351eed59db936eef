/*
 * Reads the registered print processors, port monitors and 64-bit printer driver DLLs from the
 * registry and merges them with Spooler crash records into a bilingual report that names a likely
 * culprit. Third-party processors or monitors can then be isolated. Isolation always saves a
 * backup under IsolateBackupKey before it changes anything, and RevertIsolationAsync replays those
 * backups. Direct registry edits happen only after StopSpoolerOrRecover succeeds, and each repair
 * ends with RestartSpoolerAsync. A separate pair of methods checks the DefaultSpoolDirectory
 * setting, resets it to the Windows default when it is unusable, and re-grants permissions and
 * test-writes the folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

using static PrinterSpoolerLogic;

public static partial class PrinterFixService
{
    /// <summary>
    /// Builds one flat list from three registry areas. A driver contributes one row per distinct
    /// DLL file, so the same driver name can appear several times. Missing keys give empty loops
    /// through `?? []`. Any exception ends the scan, which is passed to Diag.Silent, and the rows
    /// gathered up to that point are still returned.
    /// </summary>
    public static List<Component> GetPrintComponents()
    {
        var list = new List<Component>();
        try
        {
            using var procKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Print Processors");
            // When the key is absent the sequence is empty, so procKey.OpenSubKey inside the loop
            // is only reached with a non-null key.
            foreach (var name in procKey?.GetSubKeyNames() ?? [])
            {
                using var k = procKey.OpenSubKey(name);
                // Path.GetFileName keeps only the file name, so
                // "C:\Windows\System32\spool\prtprocs\x64\foo.dll" becomes "foo.dll". A processor
                // with no Driver value is still listed, with an empty Dll.
                list.Add(new Component
                {
                    Kind = PartKind.PrintProcessor, Name = name,
                    Dll = Path.GetFileName(Convert.ToString(k?.GetValue("Driver")) ?? ""),
                    BuiltIn = IsBuiltInProcessor(name),
                });
            }

            using var monKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Monitors");
            foreach (var name in monKey?.GetSubKeyNames() ?? [])
            {
                using var k = monKey.OpenSubKey(name);
                var dll = Path.GetFileName(Convert.ToString(k?.GetValue("Driver")) ?? "");
                // Monitors without a Driver value are skipped. A kept monitor counts as built-in
                // when IsBuiltInMonitorDll accepts it or when its System32 copy carries a
                // Microsoft company name.
                if (dll.Length == 0) continue;
                // TCP/IP port của Microsoft cũng là bộ quản lý cổng hợp lệ (monitor của Windows).
                list.Add(new Component
                {
                    Kind = PartKind.PortMonitor, Name = name, Dll = dll,
                    BuiltIn = IsBuiltInMonitorDll(dll) || IsMicrosoftDll(dll),
                });
            }

            // Driver máy in: từng driver cài trong Windows (v3/v4) và cả tập tin đi kèm (Dependent Files).
            foreach (var ver in new[] { "Version-3", "Version-4" })
            {
                using var drvKey = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\" + ver);
                foreach (var driverName in drvKey?.GetSubKeyNames() ?? [])
                {
                    using var k = drvKey.OpenSubKey(driverName);
                    // Collects the three single-file values, and then the "Dependent Files" value
                    // when it is a multi-string (string[]). Entries that are missing or null
                    // become "" and are filtered out below.
                    var files = new List<string>
                    {
                        Convert.ToString(k?.GetValue("Driver")) ?? "",
                        Convert.ToString(k?.GetValue("Configuration File")) ?? "",
                        Convert.ToString(k?.GetValue("Data File")) ?? "",
                    };
                    if (k?.GetValue("Dependent Files") is string[] dep) files.AddRange(dep);

                    // Keeps only names ending in .dll, reduces them to file names, and removes
                    // case-insensitive duplicates. For example, "unidrv.dll" as Driver and
                    // "UNIDRV.DLL" among Dependent Files yield a single row.
                    foreach (var dll in files.Where(x =>
                        !string.IsNullOrWhiteSpace(x) && x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        .Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        // For drivers, BuiltIn depends only on the driver name starting with
                        // "Microsoft", not on the DLL's signer.
                        list.Add(new Component
                        {
                            Kind = PartKind.Driver, Name = driverName, Dll = dll,
                            BuiltIn = driverName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase),
                        });
                    }
                }
            }
        }
        catch (Exception ex) { Diag.Silent("Printer.Components", ex); }
        return list;
    }

    // Bộ quản lý cổng do Microsoft ký (vd. tcpmonui.dll / usbmon.dll từ System32, dù key mang tên
    // "Standard TCP/IP Port") thì coi là thành phần Windows: lỗi trong đó là lỗi Windows, vô vọng
    // cô lập hay hoàn tác.
    static bool IsMicrosoftDll(string dll)
    {
        // Only the System folder is checked, so a DLL stored anywhere else returns false. Any
        // error reading the version resource also returns false.
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), dll);
            if (!File.Exists(path)) return false;
            var company = FileVersionInfo.GetVersionInfo(path).CompanyName ?? "";
            return company.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Crash records and component data are combined here. GetPrintComponents is synchronous
    /// registry work, so it runs on the thread pool. ThirdParty leaves out drivers and built-ins,
    /// which is why the listing at the end only has to label processors and monitors.
    /// </summary>
    public static async Task<CrashAnalysis> AnalyzeSpoolerCrashesAsync()
    {
        // The 60 passed here matches the 60-day wording in the no-crash message.
        var a = new CrashAnalysis { Crashes = await GetSpoolerCrashesAsync(60) };
        var comps = await Task.Run(GetPrintComponents);
        a.ThirdParty = comps
            .Where(c => !c.BuiltIn && c.Kind != PartKind.Driver)
            .ToList();

        var sb = new StringBuilder(L("=== VÌ SAO PRINT SPOOLER TỰ TẮT ===\n", "=== WHY THE PRINT SPOOLER KEEPS STOPPING ===\n"));
        // With no crashes, Culprit is never assigned, and the report only has the all-clear line
        // and the third-party listing.
        if (a.Crashes.Count == 0)
        {
            sb.AppendLine(L("✓ 60 ngày qua Spooler không bị sập (không có Event 1000 của spoolsv.exe).", "✓ No Spooler crashes in the last 60 days (no Event 1000 for spoolsv.exe)."));
        }
        else
        {
            // The message calls Crashes[0] the latest, so the list is expected to arrive newest
            // first.
            sb.AppendLine(L($"⚠ Spooler đã sập {a.Crashes.Count} lần (gần nhất {a.Crashes[0].When:dd/MM/yyyy HH:mm}).", $"⚠ The Spooler crashed {a.Crashes.Count} times (latest {a.Crashes[0].When:dd/MM/yyyy HH:mm})."));
            // Groups crash modules case-insensitively and prints the five most frequent. For
            // example, 4 crashes in "foo.dll" and 2 in "FOO.DLL" give one line with a count of 6,
            // under the first casing seen.
            foreach (var g in a.Crashes.GroupBy(c => c.Module, StringComparer.OrdinalIgnoreCase)
                                       .OrderByDescending(g => g.Count()).Take(5))
                sb.AppendLine(L($"  • {g.Key}: {g.Count()} lần", $"  • {g.Key}: {g.Count()} times"));

            // The top module is matched against the scanned components, and the Kind of the result
            // picks the advice. The default branch covers modules that Classify does not tie to a
            // processor, monitor, driver or Windows DLL.
            var top = TopCulprit(a.Crashes);
            a.Culprit = Classify(top, comps);
            switch (a.Culprit.Kind)
            {
                case PartKind.PrintProcessor:
                    sb.AppendLine(L($"→ Thủ phạm: print processor “{a.Culprit.Name}” ({top}) của hãng thứ ba. Cách sửa: đưa các máy in đang dùng nó về winprint của Windows.", $"→ Culprit: third-party print processor “{a.Culprit.Name}” ({top}). Fix: switch the printers using it to Windows' winprint."));
                    break;
                case PartKind.PortMonitor:
                    // A built-in monitor cannot be isolated (IsolateComponentAsync refuses it), so
                    // it gets repair advice instead of removal advice.
                    sb.AppendLine(a.Culprit.BuiltIn
                        ? L($"→ Lỗi trong bộ quản lý cổng của Windows ({top}) - thường do driver / cổng hỏng: chạy “Sửa sâu (DISM + SFC)”.",
                            $"→ Fault in a Windows port monitor ({top}) - usually a broken driver / port: run “Deep repair (DISM + SFC)”.")
                        : L($"→ Thủ phạm: bộ quản lý cổng “{a.Culprit.Name}” ({top}) của hãng thứ ba. Cách sửa: tạm gỡ nó (có bản sao lưu để trả lại).",
                            $"→ Culprit: third-party port monitor “{a.Culprit.Name}” ({top}). Fix: remove it temporarily (backed up so it can be restored)."));
                    break;
                case PartKind.Driver:
                    sb.AppendLine(L($"→ Thủ phạm: driver máy in “{a.Culprit.Name}” ({top}). Cách sửa: gỡ máy in dùng driver này, gỡ driver rồi cài bản mới nhất của hãng (64-bit, cho đúng Windows).", $"→ Culprit: printer driver “{a.Culprit.Name}” ({top}). Fix: remove the printers using it, remove the driver, then install the vendor's latest 64-bit driver."));
                    break;
                case PartKind.Windows:
                    sb.AppendLine(L($"→ Lỗi báo trong DLL của Windows ({top}): thường do 1 driver / thành phần in khác làm hỏng bộ nhớ. Thử cô lập các thành phần của hãng thứ ba bên dưới, hoặc “Sửa sâu (DISM + SFC)”.", $"→ The fault is reported in a Windows DLL ({top}): usually another driver / print component corrupted memory. Try isolating the third-party components below, or “Deep repair (DISM + SFC)”."));
                    break;
                default:
                    sb.AppendLine(L($"→ DLL gây sập: {top} (không thuộc thành phần in đã đăng ký - có thể là phần mềm diệt virus / tiện ích của hãng chèn vào Spooler).", $"→ Crashing DLL: {top} (not a registered print component - possibly an antivirus / vendor utility injected into the Spooler)."));
                    break;
            }
        }

        sb.AppendLine(a.ThirdParty.Count == 0
            ? L("✓ Không có print processor / bộ quản lý cổng của hãng thứ ba.", "✓ No third-party print processors / port monitors.")
            : L("Thành phần của hãng thứ ba đang nạp vào Spooler:", "Third-party components loaded into the Spooler:"));
        foreach (var c in a.ThirdParty)
            sb.AppendLine("  • " + (c.Kind == PartKind.PrintProcessor ? "Print processor" : L("Bộ quản lý cổng", "Port monitor")) + ": " + c.Name + " (" + c.Dll + ")");
        // TrimEnd drops the trailing newline left by the last AppendLine.
        a.Report = sb.ToString().TrimEnd();
        return a;
    }

    /// <summary>
    /// Returns (success, log text). Null and built-in components are refused before anything is
    /// touched. Processors are handled by repointing their printers to winprint/RAW, and port
    /// monitors by exporting and then deleting their key. Every other kind is refused. Both handled
    /// paths finish with a Spooler restart.
    /// </summary>
    public static async Task<Tuple<bool, string>> IsolateComponentAsync(Component? c)
    {
        if (c is null || c.BuiltIn)
            return Tuple.Create(false, L("Không cô lập thành phần của Windows.", "Windows components are never isolated."));
        var sb = new StringBuilder();
        bool ok = true;
        if (c.Kind == PartKind.PrintProcessor)
        {
            var users = new List<(string name, string oldPp, string datatype)>();
            using (var printersKey = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Control\Print\Printers"))
            {
                foreach (var name in printersKey?.GetSubKeyNames() ?? [])
                {
                    using var k = printersKey.OpenSubKey(name);
                    var pp = Convert.ToString(k?.GetValue("Print Processor")) ?? "";
                    // A printer is affected only when its "Print Processor" value equals the
                    // component name, compared case-insensitively.
                    if (!string.Equals(pp, c.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    users.Add((name, pp, Convert.ToString(k?.GetValue("Datatype")) ?? ""));
                }
            }
            // With no users, nothing is backed up or changed and the Spooler is not restarted.
            if (users.Count == 0)
                return Tuple.Create(false, L($"Không máy in nào đang dùng print processor “{c.Name}”.", $"No printer uses print processor “{c.Name}”."));

            // Sao lưu print processor + datatype cũ để hoàn tác (ghi trước khi đổi).
            // Máy in không tự chuyển được -> sửa trực tiếp trong registry sau khi dừng Spooler
            // (winprint là thành phần của Windows, ghi RAW thẳng rất an toàn).
            var failed = new List<(string name, string oldPp, string datatype)>();
            // Each printer is recorded under its own name as "oldProcessor|datatype", for example
            // "MyProc|RAW". The value is written only when absent, so a second isolation never
            // overwrites the real original with winprint.
            using (var backup = Registry.LocalMachine.CreateSubKey(IsolateBackupKey + @"\Processors"))
            {
                foreach (var u in users)
                {
                    if (backup.GetValue(u.name) is null)
                        backup.SetValue(u.name, u.oldPp + "|" + u.datatype, RegistryValueKind.String);
                    // The normal path goes through PowerShell Set-Printer with a 60-second
                    // timeout. Only the exit code is checked, and printers that fail are collected
                    // for a direct registry edit.
                    var (code, _, _) = await RunPsAsync(
                        "Set-Printer -Name " + Q(u.name) + " -PrintProcessor 'winprint' -Datatype 'RAW'; 'ok'", 60000);
                    if (code == 0)
                        sb.AppendLine(L($"✓ “{u.name}”: {u.oldPp} → winprint (RAW)", $"✓ “{u.name}”: {u.oldPp} → winprint (RAW)"));
                    else
                        failed.Add(u);
                }
            }
            // The fallback edits the printer keys while the Spooler is stopped. If stopping fails,
            // the stop result is returned as is.
            if (failed.Count > 0)
            {
                var stop = await Task.Run(StopSpoolerOrRecover);
                if (!stop.Item1) return stop;
                foreach (var u in failed)
                {
                    try
                    {
                        // The key is opened writable. A printer that has disappeared throws, which
                        // marks the run as failed, but the loop goes on with the remaining
                        // printers.
                        using var k = Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + u.name, true)
                            ?? throw new InvalidOperationException(L("không còn trong registry", "no longer in the registry"));
                        k.SetValue("Print Processor", "winprint", RegistryValueKind.String);
                        k.SetValue("Datatype", "RAW", RegistryValueKind.String);
                        sb.AppendLine(L($"✓ “{u.name}”: {u.oldPp} → winprint (RAW) - sửa trực tiếp vì print processor cũ đã hỏng", $"✓ “{u.name}”: {u.oldPp} → winprint (RAW) - edited directly because the old print processor is broken"));
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        sb.AppendLine(L($"✗ “{u.name}”: ", $"✗ “{u.name}”: ") + ex.Message);
                    }
                }
            }
        }
        else if (c.Kind == PartKind.PortMonitor)
        {
            // The name is placed inside a quoted reg.exe command line below, so names containing a
            // quote or percent sign are refused.
            if (c.Name.IndexOfAny(['"', '%']) >= 0)
                return Tuple.Create(false, L("✗ Tên bộ quản lý cổng có ký tự không hợp lệ - KHÔNG gỡ.", "✗ The port monitor name contains invalid characters - NOT removed."));
            Directory.CreateDirectory(BackupDir);
            // Invalid file-name characters are dropped through Split+Concat, so "My:Mon" becomes
            // "MyMon". A seconds-resolution timestamp keeps repeated exports apart.
            var file = Path.Combine(BackupDir,
                "PrintMonitor_" + string.Concat(c.Name.Split(Path.GetInvalidFileNameChars())) + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
            var (ec, _, eo) = await RunCmdAsync(
                $"reg export \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\{c.Name}\" \"{file}\" /y", 30000);
            // The monitor key is deleted only if reg export returned 0 and the .reg file exists.
            // Otherwise the command's error output, cut to 200 characters by Tail, is returned.
            if (ec != 0 || !File.Exists(file))
                return Tuple.Create(false, L("✗ Không sao lưu được bộ quản lý cổng - KHÔNG gỡ. ", "✗ Could not back up the port monitor - NOT removed. ") + Tail(eo, 200));
            // Records the export path under the monitor's name, which is where
            // RevertIsolationAsync looks for it.
            using (var backup = Registry.LocalMachine.CreateSubKey(IsolateBackupKey + @"\Monitors"))
                backup.SetValue(c.Name, file, RegistryValueKind.String);
            // Dừng Spooler trước khi gỡ key của bộ quản lý cổng.
            var prep = await Task.Run(StopSpoolerOrRecover);
            // The monitor key is deleted only after the Spooler has stopped.
            if (!prep.Item1) return prep;
            try
            {
                // With throwOnMissingSubKey set to false, a key that is already gone does not
                // count as an error.
                Registry.LocalMachine.DeleteSubKeyTree(
                    @"SYSTEM\CurrentControlSet\Control\Print\Monitors\" + c.Name, false);
                sb.AppendLine(L($"✓ Đã tạm gỡ bộ quản lý cổng “{c.Name}” (sao lưu: {file})", $"✓ Temporarily removed port monitor “{c.Name}” (backup: {file})"));
            }
            catch (Exception ex) { ok = false; sb.AppendLine("✗ " + ex.Message); }
            if (!prep.Item1)
                sb.AppendLine(L("⚠ Spooler chưa dừng hẳn: ", "⚠ The Spooler did not stop cleanly: ") + prep.Item2);
        }
        else
        {
            return Tuple.Create(false, L("Chỉ cô lập được print processor / bộ quản lý cổng. Driver: gỡ máy in + driver rồi cài bản mới của hãng.", "Only print processors / port monitors can be isolated. Drivers: remove the printers + driver, then install the vendor's new one."));
        }
        // Success requires both the isolation steps and the restart.
        var st = await RestartSpoolerAsync();
        ok &= st.Item1;
        sb.AppendLine((st.Item1 ? "✓ " : "✗ ") + L("Khởi động lại Spooler: ", "Restart Spooler: ") + st.Item2);
        sb.Append(L("Bấm “Hoàn tác cô lập Spooler” để trả lại như cũ.", "Click “Undo Spooler isolation” to put it back."));
        return Tuple.Create(ok, sb.ToString());
    }

    /// <summary>
    /// Restores monitors first and then printer processors. Each group stops the Spooler only when
    /// it has backup entries, and `any` records whether either group had something to undo.
    /// </summary>
    public static async Task<Tuple<bool, string>> RevertIsolationAsync()
    {
        var sb = new StringBuilder();
        bool ok = true, any = false;

        using (var mon = Registry.LocalMachine.OpenSubKey(IsolateBackupKey + @"\Monitors"))
            if (mon is not null && mon.ValueCount > 0)
            {
                any = true;
                var stop = await Task.Run(StopSpoolerOrRecover);
                if (!stop.Item1) return stop;
                // A monitor is re-imported only when its backup file exists and
                // AdminBackupStore.IsTrustedFile accepts it for "Printers". Otherwise a result
                // with exit code 1 and an explanation is built, and it is reported like a failed
                // import.
                foreach (var name in mon.GetValueNames())
                {
                    var file = Convert.ToString(mon.GetValue(name)) ?? "";
                    var (c, _, e) = File.Exists(file)
                        ? AdminBackupStore.IsTrustedFile("Printers", file)
                            ? await RunCmdAsync($"reg import \"{file}\"", 30000)
                            : Tuple.Create(1, "", L("tệp sao lưu nằm ngoài thư mục an toàn, không tự nhập: " + file, "backup file is outside the protected folder, not imported automatically: " + file))
                        : Tuple.Create(1, "", L("thiếu tệp sao lưu " + file, "backup file missing " + file));
                    ok &= c == 0;
                    sb.AppendLine(c == 0 ? L($"✓ Trả lại bộ quản lý cổng “{name}”", $"✓ Restored port monitor “{name}”")
                                        : $"✗ {name}: " + Tail(e, 200));
                }
            }

        using (var procs = Registry.LocalMachine.OpenSubKey(IsolateBackupKey + @"\Processors"))
            if (procs is not null && procs.ValueCount > 0)
            {
                any = true;
                var stop = await Task.Run(StopSpoolerOrRecover);
                if (!stop.Item1) return stop;
                foreach (var name in procs.GetValueNames())
                {
                    // Splits the "processor|datatype" backup. "MyProc|RAW" restores both values,
                    // while "MyProc|" or a value without '|' restores only the processor and
                    // leaves Datatype as it is.
                    var old = (Convert.ToString(procs.GetValue(name)) ?? "").Split('|');
                    try
                    {
                        // A printer deleted since isolation throws here. That entry is reported as
                        // failed and the rest continue.
                        using var k = Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + name, true)
                            ?? throw new InvalidOperationException(L("máy in không còn", "printer no longer exists"));
                        k.SetValue("Print Processor", old[0], RegistryValueKind.String);
                        if (old.Length > 1 && old[1].Length > 0) k.SetValue("Datatype", old[1], RegistryValueKind.String);
                        sb.AppendLine(L($"✓ “{name}”: trả về {old[0]}", $"✓ “{name}”: restored {old[0]}"));
                    }
                    catch (Exception ex) { ok = false; sb.AppendLine("✗ " + name + ": " + ex.Message); }
                }
            }

        // When neither backup group had entries, the Spooler was never stopped, so it returns
        // without a restart.
        if (!any) return Tuple.Create(false, L("Chưa có gì để hoàn tác (chưa từng cô lập thành phần nào).", "Nothing to undo (no component was isolated)."));
        var st = await RestartSpoolerAsync();
        sb.Append((st.Item1 ? "✓ " : "✗ ") + L("Khởi động lại Spooler: ", "Restart Spooler: ") + st.Item2);
        // Overall success needs every restore and the restart to succeed.
        return Tuple.Create(ok && st.Item1, sb.ToString());
    }

    // Thư mục spool hỏng/trỏ vào ổ không tồn tại = Spooler không thể xếp file in vào hàng (lỗi 711),
    // và mọi phương án sửa sâu phục vụ Spooler đều vô ích nếu DefaultSpoolDirectory còn hỏng.
    public static bool SpoolFolderOk()
    {
        // Returns true when the value is unset (the Windows default is used) or when reading
        // fails. Otherwise the expanded path must pass SpoolDirLooksValid and exist; for example
        // "%SystemRoot%\spool\PRINTERS" is expanded before the check.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
            var dir = Environment.ExpandEnvironmentVariables(Convert.ToString(key?.GetValue("DefaultSpoolDirectory")) ?? "");
            if (dir.Length == 0) return true; // trống = dùng mặc định Windows, ổn
            return PrinterSpoolerLogic.SpoolDirLooksValid(dir) && Directory.Exists(dir);
        }
        catch (Exception) { return true; }
    }

    // Đưa Spooler về thư mục spool mặc định của Windows khi cái đang cấu hình sai, rồi đảm bảo nó
    // tồn tại, đúng quyền, và ghi thử được. Thư mục cũ (nếu là trỏ sai) được sao lưu để hoàn tác.
    public static async Task<Tuple<bool, string>> FixSpoolFolderAsync()
    {
        var sb = new StringBuilder();
        // Default target is <System folder>\spool\PRINTERS.
        var def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");
        string cur;
        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
            cur = Environment.ExpandEnvironmentVariables(Convert.ToString(key?.GetValue("DefaultSpoolDirectory")) ?? "");

        // Unlike SpoolFolderOk, only the path's root has to exist here, because a missing folder
        // is created below. "Z:\Spool" with no Z: drive is reset, while "D:\Spool" with D: present
        // but the folder missing is kept and created.
        bool reset = !PrinterSpoolerLogic.SpoolDirLooksValid(cur) || !Directory.Exists(Path.GetPathRoot(cur) ?? "");
        var dir = reset ? def : cur;

        if (reset)
        {
            // Dừng Spooler trước khi ghi lại thư mục spool.
            var stop = await Task.Run(StopSpoolerOrRecover);
            // The setting is rewritten only after the Spooler has stopped.
            if (!stop.Item1) return stop;
            using (var printers = Registry.LocalMachine.CreateSubKey(
                       @"SYSTEM\CurrentControlSet\Control\Print\Printers"))
            {
                // Sao lưu giá trị sai để hoàn tác bằng "Hoàn tác cô lập Spooler".
                if (cur.Length > 0)
                {
                    using var bk = Registry.LocalMachine.CreateSubKey(IsolateBackupKey);
                    // The replaced value is saved only when no earlier one is stored, so the first
                    // value that was replaced is kept.
                    if (bk.GetValue("DefaultSpoolDirectory") is null) bk.SetValue("DefaultSpoolDirectory", cur);
                }
                printers.SetValue("DefaultSpoolDirectory", def, RegistryValueKind.String);
            }
            sb.AppendLine(L("✓ Thư mục spool sai (“" + (cur.Length > 0 ? cur : "trống") + "”) → đặt lại mặc định " + def,
                            "✓ Invalid spool folder (“" + (cur.Length > 0 ? cur : "empty") + "”) → reset to default " + def));
        }
        else
        {
            sb.AppendLine(L("✓ Thư mục spool: " + dir, "✓ Spool folder: " + dir));
        }

        // A failure here is logged and not fatal; the test write below then reports whether the
        // folder is usable.
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { sb.AppendLine("✗ " + ex.Message); }

        // SYSTEM + Administrators toàn quyền (kế thừa xuống tệp bên trong) - nguyên nhân thường gặp
        // của lỗi 711 là quyền Everyone bị tước trên PRINTERS.
        var (ic, iout, io) = await RunCmdAsync(
            "icacls \"" + dir + "\" /grant *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /C /Q", 60000);
        // icacls grants full control, inherited by files and subfolders through (OI)(CI), to the
        // SYSTEM (S-1-5-18) and Administrators (S-1-5-32-544) SIDs. /C continues past errors.
        // Output and error text are joined and cut to 200 characters on failure.
        sb.AppendLine(ic == 0 ? L("✓ Quyền thư mục spool: SYSTEM + Administrators toàn quyền", "✓ Spool folder permissions: SYSTEM + Administrators full control")
                            : L("✗ Không đặt được quyền: ", "✗ Could not set permissions: ") + Tail(iout + " " + io, 200));

        bool writable = false;
        try
        {
            // A GUID-based name cannot collide with spool files. The probe is written and deleted
            // at once, and only a full round trip counts as writable.
            var probe = Path.Combine(dir, "qa98_test_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            writable = true;
        }
        catch (Exception ex) { sb.AppendLine(L("✗ Ghi thử vào thư mục spool lỗi: ", "✗ Test write to the spool folder failed: ") + ex.Message); }
        if (writable) sb.AppendLine(L("✓ Ghi thử vào thư mục spool: được", "✓ Test write to the spool folder: OK"));

        var st = await RestartSpoolerAsync();
        sb.Append((st.Item1 ? "✓ " : "✗ ") + L("Khởi động lại Spooler: ", "Restart Spooler: ") + st.Item2);
        // The result depends on the test write and the restart. A failed permission grant is
        // logged but does not change it.
        return Tuple.Create(writable && st.Item1, sb.ToString());
    }
}
