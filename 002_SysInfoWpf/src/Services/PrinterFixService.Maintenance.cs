/*
 * Performs Windows printing maintenance from the app: it creates a local account for printer
 * sharing, toggles and reverts guest share registry settings, and removes printers or moves them
 * to local and TCP/IP ports. It also re-creates the Print to PDF printer, backs up and restores
 * printers with PrintBrm.exe, repairs driver installs and resets the Spooler service. For network
 * scanners it reads the state of the WIA service and its dependencies, then enables or restarts
 * Image-class devices through pnputil. Most actions build a PowerShell or cmd command, run it off
 * the UI thread with a timeout, and turn the exit code and output into a (success, message) tuple.
 * Registry state is read directly, and the guest share toggle keeps its own backup key so that an
 * undo can restore the earlier values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

using LibreHardwareMonitor.Hardware;

namespace SysInfoWpf.Services
{
    // ════════════════════════════════════════════════════════════════════════
    //  Sửa máy in (in offline / gỡ máy in treo / máy in ảo PDF-XPS)
    //
    //  State thì đọc qua Registry; thao tác ghi thì gọi cmdlet in / công cụ Windows.
    // ════════════════════════════════════════════════════════════════════════

    public static partial class PrinterFixService
    {
        // ── Chia sẻ đúng cách: KHÔNG kéo tài khoản khách, tạo tài khoản riêng ──

        /// <summary>
        /// Tạo tài khoản cục bộ (hoặc đổi mật khẩu nếu đã có) bằng PowerShell, mật khẩu đi qua
        /// biến môi trường.
        /// </summary>
        public static async Task<Tuple<bool, string>> CreateShareUserAsync(string user, string password)
        {
            // The name is trimmed before validation, so surrounding spaces are accepted but inner
            // spaces fail the regex, and a null user becomes "" and is rejected.
            var u = (user ?? "").Trim();
            // Tên tài khoản Windows ≤ 20 ký tự, không chứa / \ [ ] : ; | = , +
            if (!Regex.IsMatch(u, @"^[A-Za-z0-9._-]{1,20}$"))
                return Tuple.Create(false, L("Tên tài khoản chỉ gồm chữ không dấu, số, . _ - (tối đa 20 ký tự).", "User name: letters, digits, . _ - only (max 20 characters)."));
            // An empty password is rejected here, before any process starts, so the script below
            // never runs with a blank secret.
            if (string.IsNullOrEmpty(password))
                return Tuple.Create(false, L("Phải đặt mật khẩu — Windows không cho kết nối chia sẻ bằng tài khoản không mật khẩu.", "Set a password — Windows does not allow sharing with a blank-password account."));
            // The PowerShell launch blocks while it reads output, so it runs on a pool thread to
            // keep the caller's thread free.
            return await Task.Run(() =>
            {
                // Any exception from process start or output reading becomes a (false, message)
                // result instead of escaping the task.
                try
                {
                    // Dùng QA98_PW thay vì cắm thẳng mật khẩu vào dòng lệnh (ai cũng đọc được trong Process Explorer).
                    var script =
                        "$ErrorActionPreference='Stop'; $p = ConvertTo-SecureString $env:QA98_PW -AsPlainText -Force;" +
                        " if (Get-LocalUser -Name " + Q(u) + " -ErrorAction SilentlyContinue) {" +
                        " Set-LocalUser -Name " + Q(u) + " -Password $p -PasswordNeverExpires $true; 'updated'" +
                        " } else {" +
                        " New-LocalUser -Name " + Q(u) + " -Password $p -PasswordNeverExpires -AccountNeverExpires -Description 'QA98 - chia se may in' | Out-Null; 'created'" +
                        " };" +
                        " Add-LocalGroupMember -SID 'S-1-5-32-545' -Member " + Q(u) + " -ErrorAction SilentlyContinue"; // Users (tên Built-in theo ngôn ngữ máy sẽ sai)
                    // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode
                    // is used; this also avoids quoting the script for the command line. The
                    // script prints 'updated' or 'created' so the caller can tell which branch
                    // ran.
                    var psi = new ProcessStartInfo(SysExe(@"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    };
                    // The password is passed only through this child-process environment variable,
                    // and the script reads it as $env:QA98_PW, so the two names must stay
                    // identical.
                    psi.Environment["QA98_PW"] = password;
                    using (var p = Process.Start(psi))
                    {
                        // Waits up to 60000 ms (one minute) and collects stdout, with stderr
                        // coming back through err.
                        var o = ProcUtil.Read(p, 60000, out string err);
                        // With $ErrorActionPreference set to 'Stop', a failing cmdlet ends the
                        // script, and this nonzero exit check reports it. Stderr is preferred for
                        // the message, and stdout is used when stderr is empty.
                        if (p.ExitCode != 0) return Tuple.Create(false, L("✗ Không tạo được tài khoản: ", "✗ Could not create the account: ") + Tail(err.Length > 0 ? err : o, 300));
                        // The success message depends on the 'updated' marker the script writes
                        // when Get-LocalUser found an existing account.
                        var updated = o.Contains("updated");
                        return Tuple.Create(true,
                            (updated ? L("✓ Đã đổi mật khẩu tài khoản “" + u + "”.", "✓ Password changed for “" + u + "”.")
                                     : L("✓ Đã tạo tài khoản “" + u + "”.", "✓ Created account “" + u + "”.")) +
                            L("\nTrên máy khác: tab “Tài khoản máy chủ” → máy chủ = " + Environment.MachineName + ", tài khoản = " + Environment.MachineName + "\\" + u + ".",
                              "\nOn the other PC: “Server account” tab → server = " + Environment.MachineName + ", user = " + Environment.MachineName + "\\" + u + "."));
                    }
                }
                catch (Exception ex) { return Tuple.Create(false, "✗ " + ex.Message); }
            });
        }

        /// <summary>Liệt kê tài khoản đã lưu cho mạng (cmdkey /list) — các dòng có dấu ':'.</summary>
        public static async Task<string> ListSavedCredentialsAsync()
        {
            // Only stdout is used. The exit code and stderr are ignored, so a failed cmdkey run
            // shows up as "no saved accounts".
            var (_, o, _) = await RunCmdAsync("cmdkey /list", 20000);
            // Keeps non-empty lines that contain ':' (the target/type/user entries) and drops the
            // header line that begins with "Currently".
            var lines = (o ?? "").Split('\n').Select(x => x.Trim())
                .Where(x => x.Length > 0 && x.Contains(':') && !x.StartsWith("Currently", StringComparison.OrdinalIgnoreCase)).ToList();
            return lines.Count == 0 ? L("Chưa có tài khoản máy chủ nào được lưu.", "No saved server accounts.") : string.Join("\n", lines);
        }

        /// <summary>Cho phép / hủy truy cập chia sẻ không mật khẩu.
        /// Lưu giá trị cũ vào HKLM\...\GuestShareBackup trước khi ghi, để hoàn tác chính xác.</summary>
        public static Tuple<bool, string> SetGuestShareAccess(bool allow)
        {
            // Collects one line per registry value changed, and the catch block prepends this
            // partial log so the user sees what was done before a failure.
            var log = new StringBuilder();
            var items = GuestShareItems;
            try
            {
                if (allow)
                {
                    // The backup key is opened once for the whole loop, and each target subkey is
                    // created if it does not exist yet.
                    using (var back = Registry.LocalMachine.CreateSubKey(GuestBackupKey))
                    foreach (var (sub, val, dword) in items)
                    using (var k = Registry.LocalMachine.CreateSubKey(sub))
                    {
                        var cur = k.GetValue(val);
                        // Encodes the registry path and value name into one backup value name by
                        // turning backslashes into '|'. For example, subkey "Software\A" with
                        // value "B" gives "Software|A|B".
                        var bkey = sub.Replace('\\', '|') + "|" + val;
                        if (back.GetValue(bkey) == null) // backup lần đầu — KHÔNG ghi đè bản gốc
                            back.SetValue(bkey, cur == null ? "<none>" : Convert.ToString(cur));
                        k.SetValue(val, dword, RegistryValueKind.DWord);
                        log.AppendLine("✓ " + val + " = " + dword);
                    }
                    log.Append(L(@"Đã cho phép truy cập chia sẻ không mật khẩu. Khởi động lại máy rồi mở lại \\tên-máy.", @"Guest share access allowed. Restart, then open \\machine-name again."));
                }
                else
                {
                    // Opened writable so it can be read here and then removed after the loop.
                    using (var back = Registry.LocalMachine.OpenSubKey(GuestBackupKey, true))
                    {
                        // With no backup key or an empty one there is nothing to restore, so the
                        // method returns false and writes nothing.
                        if (back == null || back.ValueCount == 0)
                            return Tuple.Create(false, L("Chưa có bản lưu để hoàn tác.", "Nothing to undo."));
                        foreach (var bkey in back.GetValueNames())
                        {
                            // Reverses the encoding used when saving: the last '|' segment is the
                            // value name and the rest are rejoined with '\'. "Software|A|B"
                            // becomes subkey "Software\A" and value "B".
                            var parts = bkey.Split('|');
                            var val = parts[parts.Length - 1];
                            var sub = string.Join("\\", parts.Take(parts.Length - 1));
                            var prev = Convert.ToString(back.GetValue(bkey));
                            using (var k = Registry.LocalMachine.CreateSubKey(sub))
                            {
                                if (prev == "<none>") k.DeleteValue(val, false);
                                else if (int.TryParse(prev, out var dw)) k.SetValue(val, dw, RegistryValueKind.DWord);
                            }
                            log.AppendLine("✓ " + val + " → " + (prev == "<none>" ? L("như mặc định", "default") : prev));
                        }
                    }
                    // Deleting the backup after a restore means the next allow captures fresh
                    // original values instead of reusing old ones.
                    Registry.LocalMachine.DeleteSubKeyTree(GuestBackupKey, false);
                    log.Append(L("Đã trả về như trước. Khởi động lại máy để áp dụng.", "Restored. Restart to apply."));
                }
                return Tuple.Create(true, log.ToString());
            }
            catch (Exception ex) { return Tuple.Create(false, log + "✗ " + ex.Message); }
        }

        /// <summary>
        /// Builds a label such as "Windows 11 23H2 · build 22631" from the CurrentVersion registry
        /// key, and returns just "Windows" on any exception.
        /// </summary>
        public static string WindowsVersionText()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // Đọc trong khối using — RegistryKey chỉ dùng được trước khi dispose.
                    var display = Convert.ToString(k?.GetValue("DisplayVersion") ?? k?.GetValue("ReleaseId") ?? "");
                    var build = Convert.ToString(k?.GetValue("CurrentBuild") ?? "");
                    // A build that is missing or non-numeric parses as 0, which gives "Windows
                    // 10".
                    int.TryParse(build, out int b);
                    // Build 22000 and above is labelled Windows 11. For example, "22631" gives
                    // Windows 11 and "19045" gives Windows 10.
                    return (b >= 22000 ? "Windows 11" : "Windows 10") + (display.Length > 0 ? " " + display : "") + " · build " + build;
                }
            }
            catch { return "Windows"; }
        }

        // ── Gỡ máy in ──
        public static async Task<Tuple<bool, string>> RemovePrinterAsync(string name)
        {
            // A blank or whitespace-only name is rejected before PowerShell is started.
            if (string.IsNullOrWhiteSpace(name)) return Tuple.Create(false, L("Chưa chọn máy in.", "No printer selected."));
            // Success is judged only by the exit code. The trailing 'ok' just makes sure the
            // script produces some output.
            var (code, o, err) = await RunPsAsync("Remove-Printer -Name " + Q(name) + "; 'ok'", 60000);
            return code == 0
                ? Tuple.Create(true, L("✓ Đã gỡ máy in “" + name + "”. Driver vẫn giữ lại để cài lại nhanh.", "✓ Removed printer “" + name + "”. The driver is kept for a quick reinstall."))
                : Tuple.Create(false, L("✗ Không gỡ được “" + name + "”: ", "✗ Could not remove “" + name + "”: ") + Tail(err.Length > 0 ? err : o, 300));
        }

        // ── Cổng cục bộ ──
        public static async Task<Tuple<bool, string>> AddLocalPortAsync(string portName, string printerName)
        {
            // The trimmed name is used both in the script and in the messages, so stray spaces
            // never reach Add-PrinterPort.
            var p = (portName ?? "").Trim();
            if (p.Length == 0) return Tuple.Create(false, L("Nhập tên cổng.", "Enter a port name."));
            // The port is created only when Get-PrinterPort finds none, so running this twice for
            // the same name still succeeds. Set-Printer is added only when a printer name is
            // given.
            var ps = "if (-not (Get-PrinterPort -Name " + Q(p) + " -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name " + Q(p) + " }; " +
                     (string.IsNullOrWhiteSpace(printerName) ? "" : "Set-Printer -Name " + Q(printerName) + " -PortName " + Q(p) + "; ") +
                     "'ok'";
            var (code, o, err) = await RunPsAsync(ps, 60000);
            if (code != 0) return Tuple.Create(false, L("✗ Không thêm được cổng: ", "✗ Could not add the port: ") + Tail(err.Length > 0 ? err : o, 300));
            // The message says whether a printer was also switched, using the same whitespace test
            // that decided whether Set-Printer was added.
            return Tuple.Create(true, string.IsNullOrWhiteSpace(printerName)
                ? L("✓ Đã thêm cổng cục bộ “" + p + "”.", "✓ Added local port “" + p + "”.")
                : L($"✓ Đã thêm cổng cục bộ “{p}” và gán cho “{printerName}”.", $"✓ Added local port “{p}” and assigned it to “{printerName}”."));
        }

        /// <summary>Moves a queue onto the Standard TCP/IP port of <paramref name="ip"/>, named and created as
        /// the network install does (an existing port of that name is reused); the old port and the printer stay.</summary>
        public static async Task<Tuple<bool, string>> MoveToTcpPortAsync(string printerName, string ip)
        {
            // The port name is computed here only for the messages. TcpPortScript derives the same
            // name on its own, so both must keep using TcpPortName.
            var port = PrinterNetScanLogic.TcpPortName(ip);
            var (code, o, err) = await RunPsAsync(TcpPortScript(printerName, ip), 60000);
            return code == 0
                ? Tuple.Create(true, L($"✓ Đã chuyển “{printerName}” sang cổng TCP/IP {port} (cổng cũ vẫn giữ).", $"✓ Moved “{printerName}” onto TCP/IP port {port} (the old port is kept)."))
                : Tuple.Create(false, L("✗ Không chuyển được sang cổng ", "✗ Could not move onto port ") + port + ": " + Tail(err.Length > 0 ? err : o, 300));
        }

        /// <summary>
        /// Builds a newline-separated script: it stores the derived port name in $p, creates a raw
        /// port on 9100 only if that name is missing, then points the printer at $p. -ErrorAction
        /// Stop on both calls makes a failure end the script before 'ok'.
        /// </summary>
        internal static string TcpPortScript(string printerName, string ip)
            => "$p = " + PsQ(PrinterNetScanLogic.TcpPortName(ip)) + "\nif (-not (Get-PrinterPort -Name $p -ErrorAction SilentlyContinue))"
               + " { Add-PrinterPort -Name $p -PrinterHostAddress " + PsQ(ip.Trim()) + " -PortNumber 9100 -ErrorAction Stop }\n"
               + "Set-Printer -Name " + PsQ(printerName) + " -PortName $p -ErrorAction Stop\n'ok'";

        // ── Máy in ảo PDF / XPS ──
        /// <summary>Bật lại thành phần "Microsoft Print to PDF" + tạo máy in đúng kiểu.</summary>
        public static async Task<Tuple<bool, string>> InstallPrintToPdfAsync()
        {
            // Two independent steps go into one report. The printer step runs even when enabling
            // the feature fails.
            var sb = new StringBuilder();
            // DISM gets up to 300000 ms (five minutes). /NoRestart stops it from rebooting.
            var (feat, _, fo) = await RunCmdAsync("dism /Online /Enable-Feature /FeatureName:Printing-PrintToPDFServices-Features /All /NoRestart /Quiet", 300000);
            // Exit code 3010 means success with a restart pending, so it counts as enabled.
            bool featOk = feat == 0 || feat == 3010;
            sb.Append(featOk ? L("✓ Đã bật thành phần Microsoft Print to PDF", "✓ Microsoft Print to PDF feature enabled")
                             : L("✗ Không bật được thành phần Print to PDF: mã ", "✗ Could not enable the Print to PDF feature: code ") + feat);
            // The printer is added only when missing, and the script prints 'added' or 'exists' so
            // the message can tell a re-created printer from one already present.
            var (pc, po, pe) = await RunPsAsync("" +
                "if (-not (Get-Printer -Name 'Microsoft Print to PDF' -ErrorAction SilentlyContinue)) { Add-Printer -Name 'Microsoft Print to PDF' -DriverName 'Microsoft Print To PDF' -PortName 'PORTPROMPT:'; 'added' } else { 'exists' }", 120000);
            bool pOk = pc == 0;
            sb.Append("\n" + (!pOk ? L("✗ Không tạo được máy in PDF: ", "✗ Could not create the PDF printer: ") + Tail(pe.Length > 0 ? pe : po, 300)
                : po.Contains("added") ? L("✓ Đã tạo lại máy in “Microsoft Print to PDF”", "✓ Re-created the “Microsoft Print to PDF” printer")
                                       : L("✓ Máy in “Microsoft Print to PDF” đã có sẵn", "✓ “Microsoft Print to PDF” printer already exists")));
            // The overall result needs both steps to succeed.
            return Tuple.Create(featOk && pOk, sb.ToString());
        }

        // ── Sao lưu / khôi phục máy in (PrintBrm.exe chính chủ) ──
        private static string PrintBrmPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"spool\tools\PrintBrm.exe");

        /// <summary>
        /// Fails early when PrintBrm.exe is missing under System32\spool\tools.
        /// </summary>
        public static async Task<Tuple<bool, string>> BackupPrintersAsync(string file)
        {
            if (!File.Exists(PrintBrmPath))
                return Tuple.Create(false, L("Windows này không có PrintBrm.exe (bản Home / rút gọn).", "This Windows has no PrintBrm.exe (Home / trimmed edition)."));
            // An old file at the target path is deleted first, so the File.Exists check after the
            // run proves PrintBrm wrote a new backup.
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception ex) { return Tuple.Create(false, "✗ " + ex.Message); }
            // -B backs up to the -F file. The 900000 ms (15 minute) timeout allows for many large
            // driver packages.
            var (code, o, err) = await RunCmdAsync($"\"{PrintBrmPath}\" -B -F \"{file}\"", 900000);
            // Success needs both exit code 0 and the output file, because PrintBrm could exit
            // cleanly without writing anything.
            bool ok = code == 0 && File.Exists(file);
            return Tuple.Create(ok, ok
                ? L("✓ Đã sao lưu máy in + driver vào:\n" + file, "✓ Printers + drivers backed up to:\n" + file)
                : L("✗ Sao lưu lỗi: ", "✗ Backup failed: ") + Tail(o + "\n" + err, 400));
        }

        /// <summary>
        /// Both the tool and the backup file are checked before running, so missing inputs give a
        /// clear message instead of a PrintBrm error.
        /// </summary>
        public static async Task<Tuple<bool, string>> RestorePrintersAsync(string file)
        {
            if (!File.Exists(PrintBrmPath))
                return Tuple.Create(false, L("Windows này không có PrintBrm.exe (bản Home / rút gọn).", "This Windows has no PrintBrm.exe (Home / trimmed edition)."));
            if (!File.Exists(file))
                return Tuple.Create(false, L("Không thấy file sao lưu.", "Backup file not found."));
            // -O FORCE is passed to PrintBrm along with -R (restore) and the -F backup file.
            var (code, o, err) = await RunCmdAsync($"\"{PrintBrmPath}\" -R -F \"{file}\" -O FORCE", 900000);
            return code == 0
                ? Tuple.Create(true, L("✓ Đã khôi phục máy in + driver từ file sao lưu.", "✓ Printers + drivers restored from the backup file."))
                : Tuple.Create(false, L("✗ Khôi phục lỗi: ", "✗ Restore failed: ") + Tail(o + "\n" + err, 400));
        }

        // ── Sửa lỗi cài driver: bật Spooler + tính năng in → mscms.dll → dọn driver thừa ──
        public static async Task<List<string>> GetRemovableUnusedDriversAsync()
        {
            // Gathers drivers not used by any printer, then lets PrinterFixAllPlan filter the
            // names into the list shown to the user for approval.
            var unused = await GetUnusedPrinterDriversAsync();
            return PrinterFixAllPlan.RemovableDrivers(unused.Select(d => d.Name));
        }

        public static async Task<Tuple<bool, string>> FixDriverInstallAsync(IEnumerable<string> approvedDrivers)
        {
            // Driver names are compared case-insensitively. A null list becomes an empty set, so
            // step 3 removes nothing.
            var approved = new HashSet<string>(approvedDrivers ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            // Each recorded step adds one bool, and CombineSteps later turns the list into
            // Success, Partial or a failure result.
            var steps = new List<bool>(); // true = thành công — để tính kết quả đúng, không cờ cứng

            // Records a step's result and its log together, so every logged step is also counted.
            void MergeStep(bool ok, string log)
            {
                steps.Add(ok);
                sb.AppendLine(log);
            }

            // BƯỚC ĐẦU TIÊN: đặt Print Spooler chạy tự động, rồi khởi động lại cho áp dụng luôn.
            await SetSpoolerAutomaticAsync();
            // The result of SetSpoolerAutomaticAsync is not recorded, but the restart result is
            // recorded as the first step.
            var kick = await RestartSpoolerAsync();
            steps.Add(kick.Item1);
            sb.AppendLine((kick.Item1 ? "✓ " : "✗ ") + L("Print Spooler: ", "Print Spooler: ") + kick.Item2);

            // 1) Bật lại Windows Feature in
            var (step1Ok, step1Log) = await EnablePrintFeaturesAsync();
            MergeStep(step1Ok, step1Log);

            // 2) mscms.dll thiếu trong từng thư mục driver
            var (cmsOk, cmsLog) = await Task.Run(CopyMscmsToDriverFolders);
            // Copying mscms.dll is file work and runs on a pool thread.
            MergeStep(cmsOk, cmsLog);

            // 2b) Chẩn đoán Windows Update
            var wuBlock = GetWuDriverBlockReason();
            // The Windows Update finding is only logged and does not add a step, so it cannot
            // change the outcome.
            if (!string.IsNullOrWhiteSpace(wuBlock)) sb.AppendLine("• " + wuBlock);

            // 3) Gỡ driver thừa — CHỈ theo danh sách tick ở bước duyệt, và kiểm lại độ mới TẠI LÚC NÀY.
            var unusedAll = await GetUnusedPrinterDriversAsync();
            // A driver is removed only if it is approved, passes ShouldRemoveDriver for its
            // version and StaleDriverMonths at this moment, and is in the current unused list.
            var unused = unusedAll.Where(d => PrinterFixAllPlan.ShouldRemoveDriver(
                d.Name, d.Version, approved, PrinterFixAllPlan.StaleDriverMonths)).ToList();
            int removed = 0;
            var failedNames = new List<string>();
            foreach (var d in unused)
            {
                // Removals run one after another, and each failure is kept by name for the report.
                if ((await RemovePrinterDriverAsync(d.Name)).Item1) removed++;
                else failedNames.Add(d.Name);
            }
            // With no candidates, no step is added for removal, so this part neither helps nor
            // hurts the outcome.
            if (unused.Count == 0) sb.AppendLine(L("• Không gỡ driver nào (không có driver thừa được phép gỡ)", "• No driver removed (no removable leftover drivers)"));
            else
            {
                // The removal step counts as a success only if every candidate was removed. For
                // example, 2 of 3 removed gives a false step and a "⚠ 2/3" line.
                steps.Add(removed == unused.Count);
                sb.AppendLine((removed == unused.Count ? "✓ " : removed == 0 ? "✗ " : "⚠ ")
                    + L($"Đã gỡ {removed}/{unused.Count} driver máy in không còn dùng", $"Removed {removed}/{unused.Count} unused printer drivers"));
                foreach (var name in failedNames) sb.AppendLine(L("  ✗ Không gỡ được: " + name, "  ✗ Could not remove: " + name));
                // Quét lại ngay sau khi gỡ để báo phần còn thừa.
                var remain = (await GetUnusedPrinterDriversAsync()).Count(d =>
                    PrinterFixAllPlan.ShouldRemoveDriver(d.Name, d.Version, approved, PrinterFixAllPlan.StaleDriverMonths));
                // The rescan applies the same filter. A nonzero count is reported but does not
                // change the step result.
                if (remain > 0) sb.AppendLine(L($"  • Quét lại: còn {remain} driver không dùng", $"  • Rescan: {remain} unused drivers remain"));
            }

            // Số bước thành công quyết định kết quả.
            var outcome = PrinterSpoolerLogic.CombineSteps(steps);
            // The summary is inserted at position 0 after all steps have run, so it ends up above
            // the step lines.
            sb.Insert(0, (outcome switch
                {
                    PrinterSpoolerLogic.StepsOutcome.Partial  => L("⚠ Chỉ hoàn tất một phần — xem các bước ✗ bên dưới.", "⚠ Only partly completed — see the ✗ steps below."),
                    PrinterSpoolerLogic.StepsOutcome.Success  => L("✓ Hoàn tất mọi bước.", "✓ All steps completed."),
                    _                                         => L("✗ Không bước nào thành công.", "✗ No step succeeded.")
                }) + Environment.NewLine);
            sb.Append(L("\nTiếp theo: chạy lại bộ cài driver bằng quyền Administrator (chuột phải → Run as administrator), driver đúng 64-bit.", "\nNext: run the driver installer again as Administrator (right-click → Run as administrator), using the 64-bit driver."));
            // Only a full Success returns true, so Partial and failure both return false.
            return Tuple.Create(outcome == PrinterSpoolerLogic.StepsOutcome.Success, sb.ToString());
        }

        /// <summary>Đặt lại cấu hình Spooler mặc định + kiểm bộ quản lý cổng gốc, rồi khởi động lại Spooler.</summary>
        public static async Task<Tuple<bool, string>> RestoreSpoolerDefaultsAsync()
        {
            // ok tracks only the two sc.exe commands. The monitor check below is informational.
            var sb = new StringBuilder();
            bool ok = true;
            // sc.exe requires a space after each '=', as in "start= auto". The failure actions
            // restart the service after 5000 ms, three times, and reset the failure count after
            // 86400 seconds (one day).
            foreach (var cmd in new[] {
                @"sc.exe config Spooler start= auto type= own depend= RPCSS/http binPath= ""%SystemRoot%\System32\spoolsv.exe""",
                @"sc.exe failure Spooler reset= 86400 actions= restart/5000/restart/5000/restart/5000" })
            {
                var (c, o, e) = await RunCmdAsync(cmd, 30000);
                // The commands combine with AND, so one failing command makes ok false while the
                // other still runs.
                ok &= c == 0;
                if (c != 0) sb.AppendLine("✗ " + Tail(o + " " + e, 200));
            }
            sb.AppendLine(ok ? L("✓ Spooler: tự chạy cùng Windows, phụ thuộc RPCSS + http, tự khởi động lại khi lỗi", "✓ Spooler: automatic start, depends on RPCSS + http, restarts on failure")
                             : L("✗ Chưa đặt lại được đầy đủ cấu hình Spooler", "✗ Could not fully reset the Spooler configuration"));
            // Kiểm bộ quản lý cổng gốc — thiếu → gợi ý sửa sâu (DISM + SFC)
            try
            {
                // Each built-in port monitor is a subkey under Print\Monitors. A null key (key
                // missing) is treated as having none, so all four are reported missing.
                using (var monRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors"))
                {
                    var have = monRoot?.GetSubKeyNames() ?? new string[0];
                    // Names are matched case-insensitively against the subkey names. A missing
                    // monitor only adds a hint to run the deep repair.
                    var missing = new[] { "Local Port", "Standard TCP/IP Port", "USB Monitor", "WSD Port" }
                        .Where(m => !have.Contains(m, StringComparer.OrdinalIgnoreCase)).ToList();
                    sb.AppendLine(missing.Count == 0 ? L("✓ Đủ 4 bộ quản lý cổng gốc (Local, TCP/IP, USB, WSD)", "✓ All 4 built-in port monitors present (Local, TCP/IP, USB, WSD)")
                                                    : L("✗ Thiếu bộ quản lý cổng: ", "✗ Missing port monitors: ") + string.Join(", ", missing) + L(" → chạy “Sửa sâu (DISM + SFC)”.", " → run “Deep repair (DISM + SFC)”."));
                }
            }
            catch (Exception ex) { sb.AppendLine("• " + ex.Message); }
            // The Spooler restart always runs, even when the config commands failed, and the final
            // result needs both.
            var (sc, so) = await RestartSpoolerAsync();
            sb.Append((sc ? "✓ " : "✗ ") + L("Khởi động lại Spooler: ", "Restart Spooler: ") + so);
            return Tuple.Create(ok && sc, sb.ToString());
        }

        // ════════════════════════════════════════════════════════════════════════
        //  Máy quét mạng — đọc trạng thái dịch vụ WIA, tìm thiết bị Image mạng
        //  không OK, bật lại / khởi động lại thiết bị bằng pnputil.
        // ════════════════════════════════════════════════════════════════════════

        private static PrinterFixAllPlan.ScanService ReadScanService(string name)
        {
            // GetServiceState returns a (running, start mode) pair, which is copied into the
            // plan's ScanService.
            var st = GetServiceState(name);
            return new PrinterFixAllPlan.ScanService { Name = name, Running = st.Item1, StartMode = st.Item2 };
        }

        /// <summary>
        /// Fills the given ScannerFacts in place: stisvc (WIA) plus every name in
        /// ScannerDependencyServices, in that list's order.
        /// </summary>
        public static void ReadScannerServices(PrinterFixAllPlan.ScannerFacts f)
        {
            f.Wia = ReadScanService("stisvc");
            f.Dependencies = ScannerDependencyServices.Select(ReadScanService).ToList();
        }

        /// <summary>Thiết bị loại Image trên mạng trạng thái không OK = máy quét mạng offline.</summary>
        public static async Task<List<PrinterFixAllPlan.ScanDevice>> GetDisconnectedNetworkScannersAsync()
        {
            // Writes one tab-separated line per Image-class device (InstanceId, FriendlyName,
            // Status) for ParseDisconnectedNetworkScanners.
            var (code, o, _) = await RunPsAsync(
                "Get-PnpDevice -Class Image -ErrorAction SilentlyContinue | " +
                "ForEach-Object { $_.InstanceId + \"`t\" + $_.FriendlyName + \"`t\" + $_.Status }", 60000);
            // A nonzero exit gives an empty list, so a PowerShell failure looks the same as
            // finding no offline scanners.
            return code == 0 ? PrinterFixAllPlan.ParseDisconnectedNetworkScanners(o) : new List<PrinterFixAllPlan.ScanDevice>();
        }

        // ── pnputil /enable-device|/restart-device: ưu tiên bản 64-bit (Sysnative), không có thì System32 ──
        private static async Task<Tuple<bool, string>> PnpUtilDeviceAsync(string verb, string instanceId)
        {
            // pnputil device changes need elevation, so the method returns early without one
            // instead of starting a process that would fail.
            if (!ElevationService.IsElevated)
                return Tuple.Create(false, L("Cần quyền Administrator.", "Administrator rights required."));
            // Quote, backtick and newline characters are rejected before the ID is placed in the
            // script, because they could end the quoted argument or start a new statement.
            if (string.IsNullOrWhiteSpace(instanceId) || instanceId.IndexOfAny(new[] { '"', '\'', '`', '\r', '\n' }) >= 0)
                return Tuple.Create(false, L("Mã thiết bị không hợp lệ.", "Invalid device ID."));
            // Sysnative exists only for 32-bit processes on 64-bit Windows, so the script falls
            // back to System32 when it is absent. pnputil's own exit code is printed as the last
            // "EXIT:" line, since the exit code of RunPsAsync is not used.
            var (_, raw, _) = await RunPsAsync(
                "$pn = Join-Path $env:SystemRoot 'Sysnative\\pnputil.exe'; if (-not (Test-Path $pn)) { $pn = Join-Path $env:SystemRoot 'System32\\pnputil.exe' }\n" +
                "$o = & $pn " + verb + " " + PsQ(instanceId) + " 2>&1 | Out-String; Write-Output $o; Write-Output ('EXIT:' + $LASTEXITCODE)", 120000).ConfigureAwait(false);
            var o = raw ?? "";
            // The last line starting with "EXIT:" is taken, in case pnputil output contains the
            // same text earlier.
            var exitLine = o.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("EXIT:", StringComparison.Ordinal));
            // Substring(5) skips "EXIT:". A missing or unparsable line gives -1, which counts as
            // failure.
            int code = int.TryParse(exitLine?.Substring(5), out var parsed) ? parsed : -1;
            Diag.Log("Printer", "Info", $"pnputil {verb} {instanceId}: exit {code} " + Tail(o, 300));
            // Code 3010 counts as success and returns a restart notice; every other code comes
            // back as its number.
            return Tuple.Create(code == 0 || code == 3010, code == 3010 ? L("Cần khởi động lại máy.", "A restart is needed.") : L("mã " + code, "code " + code));
        }

        public static async Task<Tuple<bool, string>> EnablePnpDeviceAsync(string instanceId)
        {
            // Returns the pnputil result and replaces its detail text with a user-facing message;
            // on failure the code or reason is kept in parentheses.
            var r = await PnpUtilDeviceAsync("/enable-device", instanceId);
            return Tuple.Create(r.Item1, r.Item1 ? L("Đã bật lại thiết bị.", "Enabled the device.") : L("Không bật được thiết bị (" + r.Item2 + ").", "Could not enable the device (" + r.Item2 + ")."));
        }

        public static async Task<Tuple<bool, string>> RestartPnpDeviceAsync(string instanceId)
        {
            // Same pattern as EnablePnpDeviceAsync, using the /restart-device verb.
            var r = await PnpUtilDeviceAsync("/restart-device", instanceId);
            return Tuple.Create(r.Item1, r.Item1 ? L("Đã khởi động lại thiết bị.", "Restarted the device.") : L("Không khởi động lại được thiết bị (" + r.Item2 + ").", "Could not restart the device (" + r.Item2 + ")."));
        }

        private static string BackupDir => AdminBackupStore.Ensure("Printers");

        // ── Nhật ký spoolsv.exe chết (Event 1000 – Application Error) ──

        /// <summary>Đọc Event 1000 (Application Error) trong log Application, mới nhất trước, tối đa 200 mục.</summary>
        public static Task<List<PrinterSpoolerLogic.Crash>> GetSpoolerCrashesAsync(int days = 60) =>
            Task.Run(() =>
            {
                // Starts empty and is returned even when the query throws, so callers get an empty
                // list instead of an exception.
                var crashes = new List<PrinterSpoolerLogic.Crash>();
                try
                {
                    // timediff in the XPath filter works in milliseconds. The default of 60 days
                    // gives 5184000000.
                    var cutoff = (long)TimeSpan.FromDays(days).TotalMilliseconds;
                    var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Application",
                        System.Diagnostics.Eventing.Reader.PathType.LogName,
                        "*[System[Provider[@Name='Application Error'] and (EventID=1000) and TimeCreated[timediff(@SystemTime) <= " + cutoff + "]]]");
                    // Reading in reverse order returns the newest events first, so the 200-entry
                    // cap keeps the most recent crashes.
                    query.ReverseDirection = true;
                    using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
                    {
                        System.Diagnostics.Eventing.Reader.EventRecord? record;
                        // The loop stops at the end of the log or when 200 parsed crashes are
                        // collected; events that ParseAppError rejects do not count toward the
                        // cap.
                        while ((record = reader.ReadEvent()) != null && crashes.Count < 200)
                            using (record)
                            {
                                // Event properties are turned into strings by position, and null
                                // values become "", so ParseAppError always gets a full list of
                                // strings.
                                var p = record.Properties.Select(x => Convert.ToString(x.Value) ?? "").ToList();
                                // A missing TimeCreated is replaced by DateTime.MinValue.
                                // ParseAppError returns null for events that should be skipped.
                                var c = PrinterSpoolerLogic.ParseAppError(record.TimeCreated ?? DateTime.MinValue, p);
                                if (c != null) crashes.Add(c);
                            }
                    }
                }
                catch (Exception ex) { Diag.Silent("Printer.Crashes", ex); }
                // Exceptions are logged silently, so a partial list gathered before the error is
                // still returned.
                return crashes;
            });
    }
}
