/*
 * Diagnoses and repairs printers on the local machine through the registry, WMI, System.Printing
 * and PowerShell or cmd helpers. GetQueuesAsync builds the queue list by merging LocalPrintServer
 * enumeration with Win32_Printer rows matched by name. FixCanonCaptAsync takes that list, reads
 * USB printer ports from the registry and picks a free port for each CAPT queue. It then either
 * turns off bidirectional support in place or moves the queue, clearing the USB port list once
 * beforehand. Each move is recorded in the result's PortChanges so RestoreQueuePortAsync can later
 * put the queue back on its old port, and many reads swallow exceptions so one bad entry does not
 * stop a scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.IO;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// PrinterFixService — chẩn đoán + sửa máy in trên chính máy đang dùng.
    ///
    /// File này CHỈ chạy lệnh LOCAL (powershell/cmd/WMI/registry) trên máy hiện tại.
    /// Mỗi hành động sửa trả một chuỗi "đã làm gì" để ghi vào nhật ký.
    /// </summary>
    public static partial class PrinterFixService
    {
        /// <summary>
        /// Picks the English or the Vietnamese text from LanguageManager.IsEnglish; both arguments
        /// are built before the call, so any concatenation in the unused one still runs.
        /// </summary>
        private static string CL(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        // ═══════════════ Cổng USB-printer ═══════════════
        private const string UsbPrintIfaceKey = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
        /// <summary>
        /// Registry key that ResetUsbPortListAsync exports to a .reg file and then deletes while
        /// the spooler is stopped.
        /// </summary>
        private const string UsbPortListKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Usbportlist";
        private const string AutoRediscoverTaskName = "QA98 Rediscover Printers";
        private const string DefaultModeKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";
        private static bool _userSidRead;
        private static string? _userSid;
        private const string CsrServersKey = @"SYSTEM\CurrentControlSet\Control\Print\Providers\Client Side Rendering Print Provider\Servers";
        private const string PrinterPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers";
        private const string IsolationPolicyValue = "PrintDriverIsolationExecutionPolicy";
        private const string TcpPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";
        private const string WksParams = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
        private const string WksPolicy = @"SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation";
        private const string LsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";
        private const string PoliciesSystemKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string GuestBackupKey = @"SOFTWARE\VALROLIO\QA98\GuestShareBackup";
        private const string PrintRoot = @"SYSTEM\CurrentControlSet\Control\Print";
        private const string EnvX64 = @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64";
        private const string IsolateBackupKey = @"SOFTWARE\VALROLIO\QA98\PrinterIsolateBackup";
        /// <summary>
        /// PowerShell prefix that sets $pn to pnputil.exe under Sysnative when that path exists,
        /// otherwise under System32. Sysnative is only visible to 32-bit processes on 64-bit
        /// Windows, so a 32-bit host still reaches the 64-bit tool.
        /// </summary>
        private const string PnpUtilPath = "$pn = Join-Path $env:SystemRoot 'Sysnative\\pnputil.exe'; if (-not (Test-Path $pn)) { $pn = Join-Path $env:SystemRoot 'System32\\pnputil.exe' }\n";

        /// <summary>
        /// Liệt kê cổng USB-printer hiện tại. Đọc Port Name từ device interface key tương ứng
        /// device đó. Empty list khi không có device nào.
        /// </summary>
        public static List<PrinterFixCore.UsbPrintPort> GetUsbPrintPorts()
        {
            // Returned even when reading fails, so callers get an empty list rather than an
            // exception.
            var list = new List<PrinterFixCore.UsbPrintPort>();
            try
            {
                // Each subkey of the interface key is one device interface entry; the values read
                // below sit under its "#" subkey, and entries without one are skipped.
                using var iface = Registry.LocalMachine.OpenSubKey(UsbPrintIfaceKey);
                if (iface == null) return list;
                foreach (var sub in iface.GetSubKeyNames())
                {
                    // A per-entry try means one unreadable entry is logged through Diag.Silent and
                    // skipped while the rest are still listed.
                    try
                    {
                        using var rk = iface.OpenSubKey(sub);
                        using var hash = rk?.OpenSubKey("#");
                        if (hash == null) continue;
                        string? portName = null;
                        // Port Name holds the spooler port name for this device; entries without a
                        // non-blank one are dropped.
                        using (var dp = hash.OpenSubKey(@"Device Parameters")) portName = dp?.GetValue("Port Name") as string;
                        if (string.IsNullOrWhiteSpace(portName)) continue;
                        bool linked = false;
                        // Present is true only when Control\Linked is a nonzero integer, e.g.
                        // Linked=1 gives true, while a missing Control key or a missing value
                        // gives false.
                        using (var ctrl = hash.OpenSubKey("Control")) linked = (ctrl?.GetValue("Linked") is int n && n != 0);
                        // DeviceId comes from the entry's DeviceInstance value, trimmed, or is
                        // empty when that value is absent.
                        list.Add(new PrinterFixCore.UsbPrintPort
                        {
                            PortName = portName!.Trim(),
                            DeviceId = ((rk?.GetValue("DeviceInstance") as string) ?? "").Trim(),
                            Present  = linked
                        });
                    }
                    catch (System.Exception ex) { Diag.Silent("PrinterFix.UsbPort", ex); }
                }
            }
            catch (System.Exception ex) { Diag.Silent("PrinterFix.UsbPorts", ex); }
            return list;
        }

        /// <summary>
        /// Canon CAPT có thể gắn port sai. Nếu queue Canon hiện tại không nằm trên cổng
        /// USB đang cắm thực, chuyển queue sang cổng đó (tạo lại queue hoặc đổi PortName) và tắt
        /// giao tiếp 2 chiều. Xóa Usbportlist để Windows dựng lại — backup Usbportlist trước khi đụng.
        /// </summary>
        public static async System.Threading.Tasks.Task<CaptFixResult> FixCanonCaptAsync(IEnumerable<PrinterQueueInfo> queues)
        {
            // A null argument is treated as no queues; materializing once lets capt.Contains below
            // compare the same object instances.
            var list = (queues ?? Enumerable.Empty<PrinterQueueInfo>()).ToList();
            var r = new CaptFixResult();
            // The registry scan runs on a thread-pool thread so the awaiting caller is not
            // blocked.
            var ports = await System.Threading.Tasks.Task.Run(() => GetUsbPrintPorts());
            var capt = list.Where(IsCaptQueue).ToList();
            // Cổng đang thuộc queue khác thì không lấy cho Canon
            var usedByOthers = new HashSet<string>(
                list.Where(q => !capt.Contains(q)).Select(q => (q.PortName ?? "").Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Ports already held by non-CAPT queues are excluded using a case-insensitive match,
            // e.g. another queue on "usb001" removes port "USB001" from the candidates.
            var freePorts = ports.Where(p => !usedByOthers.Contains(p.PortName)).ToList();
            // Only used when no CAPT queue exists, to tell the user a matching printer is plugged
            // in but has no driver installed.
            bool canonPlugged = freePorts.Any(p => p.Present && p.IsCanon);

            // With no CAPT queue nothing is changed; Found is set only when a matching plugged-in
            // device was seen.
            if (capt.Count == 0)
            {
                if (canonPlugged)
                {
                    r.Found = true;
                    r.Manual.Add(CL("Máy in Canon đang cắm USB nhưng chưa cài driver CAPT — tải driver “CAPT Printer Driver” đúng mã máy (VD LBP2900) trên canon.com rồi cài, sau đó bấm Tự động sửa hết lỗi lại.",
                        "A Canon printer is plugged in over USB but the CAPT driver is not installed — download the “CAPT Printer Driver” for your model (e.g. LBP2900) from canon.com, install it, then click Auto-fix everything again."));
                }
                return r;
            }

            r.Found = true;
            // Queues that must change port are collected first, so the USB port list is reset once
            // before any of them is moved.
            var todo = new List<(PrinterQueueInfo Queue, string Port)>();
            foreach (var q in capt)
            {
                // PickCaptPort chooses the target from the free ports given the queue's current
                // port; null means no usable port, which becomes a manual step.
                var want = PrinterFixCore.PickCaptPort(q.PortName, freePorts);
                if (want == null)
                {
                    r.Manual.Add(CL(q.Name + " — không thấy máy Canon nào đang cắm USB: cắm cáp USB trực tiếp vào laptop (không qua hub), bật máy in rồi bấm Tự động sửa hết lỗi lại.",
                        q.Name + " — no Canon printer is plugged in over USB: connect the USB cable directly to the laptop (no hub), power on the printer, then click Auto-fix everything again."));
                }
                else if (!string.Equals(want, (q.PortName ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The queue sits on a different port than the chosen one, so it is deferred to
                    // the move phase.
                    todo.Add((q, want));
                }
                else
                {
                    // The queue is already on the chosen port, so only bidirectional support can
                    // change; SetPortAndBidi returns null when it was already off, and then
                    // nothing is reported.
                    try
                    {
                        if (await System.Threading.Tasks.Task.Run(() => SetPortAndBidi(q.Name, want)) != null)
                        {
                            r.NeedSpoolerRestart = true;
                            r.Fixed.Add(CL(q.Name + " (Canon CAPT) — tắt giao tiếp 2 chiều (sửa lỗi Communication error)",
                                q.Name + " (Canon CAPT) — bidirectional support off (fixes Communication error)"));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        r.NotFixed.Add(q.Name + " (Canon CAPT): " + Diag.Reason(ex));
                    }
                }
            }
            // When no queue needs a new port, the registry reset and the spooler stop and start
            // are skipped entirely.
            if (todo.Count == 0) return r;

            // A null result means the Usbportlist key did not exist; otherwise Item1 decides
            // whether the message goes to Fixed or NotFixed.
            var reset = await ResetUsbPortListAsync(r);
            if (reset != null) (reset.Item1 ? r.Fixed : r.NotFixed).Add(reset.Item2);

            foreach (var (q, want) in todo)
            {
                // Không còn lệnh in chờ → tạo lại queue trên cổng mới; lỗi thì thử đổi cổng trực tiếp
                if (q.Jobs.Count == 0)
                {
                    // Recreation is tried only for queues with no jobs; a queue holding jobs goes
                    // straight to the in-place port change below.
                    var rec = await RecreateQueueAsync(q, want);
                    if (rec.Item1)
                    {
                        // Stores name, driver and the pre-move port, which is exactly what
                        // RestoreQueuePortAsync needs to undo the move.
                        r.PortChanges.Add((q.Name, q.DriverName, (q.PortName ?? "").Trim()));
                        // The recreated queue is already on the target port, so this call mainly
                        // clears EnableBIDI; its return value is ignored.
                        await System.Threading.Tasks.Task.Run(() => SetPortAndBidi(q.Name, want));
                        r.Fixed.Add(CL(q.Name + " (Canon CAPT) — xóa hàng đợi cũ, tạo lại trên cổng " + want + " (cổng máy in đang cắm), tắt giao tiếp 2 chiều",
                            q.Name + " (Canon CAPT) — removed the old queue, re-created it on " + want + " (the port the printer is plugged into), bidirectional support off"));
                        r.NeedSpoolerRestart = true;
                        // Skips the in-place change, which is only the fallback for queues that
                        // could not be recreated.
                        continue;
                    }
                    // After a failed recreation control falls through, so the same queue still
                    // gets the in-place SetPortAndBidi attempt.
                    r.NotFixed.Add(CL(q.Name + " (Canon CAPT) — không tạo lại được hàng đợi: " + rec.Item2,
                        q.Name + " (Canon CAPT) — could not re-create the queue: " + rec.Item2));
                }
                try
                {
                    var oldPort = await System.Threading.Tasks.Task.Run(() => SetPortAndBidi(q.Name, want));
                    // Null means WMI found nothing to change or no printer by that name, so
                    // nothing is reported for this queue.
                    if (oldPort == null) continue;
                    r.NeedSpoolerRestart = true;
                    // oldPort is read from WMI at call time, so it can already equal the target
                    // even though the listed port differed; then only bidirectional support was
                    // turned off.
                    if (!string.Equals(oldPort, want, StringComparison.OrdinalIgnoreCase))
                    {
                        r.PortChanges.Add((q.Name, q.DriverName, oldPort));
                        // An empty old port is shown as "?" in the message, while PortChanges
                        // still receives the empty string.
                        var shown = oldPort.Length > 0 ? oldPort : "?";
                        r.Fixed.Add(CL($"{q.Name} (Canon CAPT) — đổi cổng {shown} → {want} (cổng máy in đang cắm), tắt giao tiếp 2 chiều",
                            $"{q.Name} (Canon CAPT) — port {shown} → {want} (the port the printer is plugged into), bidirectional support off"));
                    }
                    else
                    {
                        r.Fixed.Add(CL(q.Name + " (Canon CAPT) — tắt giao tiếp 2 chiều (sửa lỗi Communication error)",
                            q.Name + " (Canon CAPT) — bidirectional support off (fixes Communication error)"));
                    }
                }
                catch (System.Exception ex)
                {
                    r.NotFixed.Add(CL($"{q.Name} (Canon CAPT) — không đổi được cổng sang {want}: {Diag.Reason(ex)}",
                        $"{q.Name} (Canon CAPT) — could not switch the port to {want}: {Diag.Reason(ex)}"));
                }
            }
            return r;
        }

        /// <summary>Đặt cổng của queue sang <paramref name="want"/> và tắt EnableBIDI qua WMI.
        /// Trả cổng cũ khi có thay đổi, null khi không có gì để đổi.</summary>
        private static string? SetPortAndBidi(string name, string want)
        {
            // Backslashes and single quotes in the printer name are escaped for the WQL string
            // literal before the name is placed in the query.
            using var s = Wmi.Searcher("SELECT * FROM Win32_Printer WHERE Name = '" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'", 30);
            // Only the first matching printer is handled, because every path inside the loop
            // returns.
            foreach (System.Management.ManagementObject o in s.Get())
            {
                using (o)
                {
                    bool changed = false;
                    var oldPort = (o["PortName"] as string ?? "").Trim();
                    if (!string.Equals(oldPort, want, StringComparison.OrdinalIgnoreCase))
                    {
                        o["PortName"] = want;
                        changed = true;
                    }
                    // EnableBIDI is written only when it reads as boolean true; false, null or
                    // another type leaves it alone.
                    if (o["EnableBIDI"] is bool bidi && bidi)
                    {
                        o["EnableBIDI"] = false;
                        changed = true;
                    }
                    // Put is skipped when nothing changed; otherwise one Put writes both the port
                    // and the bidirectional flag.
                    if (!changed) return null;
                    o.Put();
                    // The returned old port can equal the target when only bidirectional support
                    // was changed, which is how callers tell the two cases apart.
                    return oldPort;
                }
            }
            // No printer by that name also returns null, the same value as nothing to change.
            return null;
        }

        /// <summary>Sao lưu (reg export) rồi xóa USB Monitor\Usbportlist trong lúc Spooler dừng —
        /// Windows dựng lại từ máy in đang cắm. null khi khóa không tồn tại.</summary>
        private static async System.Threading.Tasks.Task<Tuple<bool, string>?> ResetUsbPortListAsync(CaptFixResult result)
        {
            bool exists;
            // A missing key returns null, so the caller adds no message at all.
            using (var k = Registry.LocalMachine.OpenSubKey(UsbPortListKey)) exists = k != null;
            if (!exists) return null;

            string file;
            try
            {
                // The backup name carries a yyyyMMdd_HHmmss timestamp; any exception while
                // building the path ends the step before the registry is touched.
                file = Path.Combine(BackupDir, "Usbportlist_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
            }
            catch (System.Exception ex)
            {
                return Tuple.Create(false, CL("Không sao lưu được Usbportlist — bỏ qua bước xóa: ", "Could not back up Usbportlist — skipped deleting it: ") + Diag.Reason(ex));
            }

            // reg export overwrites an existing file because of /y; a nonzero exit code stops the
            // step, so the key is never deleted without a backup.
            var export = await RunCmdAsync("reg export \"HKLM\\" + UsbPortListKey + "\" \"" + file + "\" /y", 30000);
            if (export.Item1 != 0)
                return Tuple.Create(false, CL("Không sao lưu được Usbportlist — bỏ qua bước xóa", "Could not back up Usbportlist — skipped deleting it"));

            // If the spooler cannot be stopped, its result is passed back unchanged and the key
            // stays in place.
            var stop = await System.Threading.Tasks.Task.Run(() => StopSpoolerOrRecover());
            if (!stop.Item1) return stop;

            // The key is deleted while the spooler is stopped, and the backup path is stored on
            // the result only when the delete exits with 0.
            var del = await RunCmdAsync("reg delete \"HKLM\\" + UsbPortListKey + "\" /f", 30000);
            if (del.Item1 == 0) result.UsbPortListBackup = file;

            // The spooler is restarted whether or not the delete succeeded; on failure the message
            // tells the user which backup file to double-click.
            var start = await StartSpoolerAsync();
            if (!start.Item1)
                return Tuple.Create(false, CL("Spooler không chạy lại được sau khi dọn Usbportlist: ", "Spooler did not restart after clearing Usbportlist: ")
                    + start.Item2 + CL(" — khôi phục: nhấp đúp file " + file, " — to restore: double-click " + file));

            // Pauses 1500 ms after the restart before returning, so the callers' queue changes run
            // only after that delay.
            await System.Threading.Tasks.Task.Delay(1500);
            // Success needs the delete's exit code to be 0; otherwise the combined output, passed
            // through Tail with a limit of 200, is reported.
            return del.Item1 == 0
                ? Tuple.Create(true, CL("Xóa danh sách cổng USB cũ (USB Monitor\\Usbportlist) — Windows dựng lại từ máy in đang cắm. Sao lưu: " + file,
                    "Cleared the old USB port list (USB Monitor\\Usbportlist) — Windows rebuilds it from the plugged-in printers. Backup: " + file))
                : Tuple.Create(false, CL("Không xóa được USB Monitor\\Usbportlist: ", "Could not delete USB Monitor\\Usbportlist: ") + Tail(del.Item2 + " " + del.Item3, 200));
        }

        /// <summary>Revert đổi cổng: đặt queue về cổng cũ (Set-Printer), hoặc tạo lại queue trên cổng cũ
        /// nếu queue không còn. Cổng cũ không còn tồn tại → giữ cổng hiện tại, trả Fail nói rõ.</summary>
        public static async System.Threading.Tasks.Task<Tuple<bool, string>> RestoreQueuePortAsync(string name, string driver, string oldPort)
        {
            // A blank name or old port is rejected before any PowerShell runs; driver is not
            // checked because it is used only when the queue must be added.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(oldPort))
                return Tuple.Create(false, CL("Thiếu tên máy in / cổng cũ.", "Missing printer name / old port."));
            // The script throws a marker when the old port is gone, so the queue is left as it is;
            // otherwise it moves an existing queue or re-adds a missing one with the given driver.
            var r = await RunPsAsync(
                "if (-not (Get-PrinterPort -Name " + Q(oldPort) + " -ErrorAction SilentlyContinue)) { throw 'QA98_PORT_MISSING' }\n" +
                "if (Get-Printer -Name " + Q(name) + " -ErrorAction SilentlyContinue) { Set-Printer -Name " + Q(name) + " -PortName " + Q(oldPort) + " }\n" +
                "else { Add-Printer -Name " + Q(name) + " -DriverName " + Q(driver) + " -PortName " + Q(oldPort) + " }\n'ok'", 120000);
            // Exit code 0 means the script reached 'ok', and the message shows the queue name with
            // the port it now uses.
            if (r.Item1 == 0) return Tuple.Create(true, $"{CL("“","“")}{name}{CL("” → cổng ","” → port ")}{oldPort}");
            var err = r.Item2 + r.Item3;
            // The marker is looked for in stdout and stderr combined; other failures show stderr
            // when it is non-empty, otherwise stdout.
            return Tuple.Create(false, err.Contains("QA98_PORT_MISSING")
                ? CL($"“{name}”: cổng cũ {oldPort} không còn — giữ cổng hiện tại", $"“{name}”: old port {oldPort} no longer exists — current port kept")
                : $"“{name}”: {Tail(r.Item3.Length > 0 ? r.Item3 : r.Item2, 200)}");
        }

        /// <summary>
        /// Dựng lại queue trên cổng USB đích: chờ Windows tạo cổng (polling Get-PrinterPort tối đa 10 giây),
        /// Remove-Printer, Add-Printer lại trên cổng mới. Add fail → tạo lại queue trên cổng cũ.
        /// Giữ trạng thái chia sẻ và máy in mặc định.
        /// </summary>
        private static async System.Threading.Tasks.Task<Tuple<bool, string>> RecreateQueueAsync(PrinterQueueInfo q, string port)
        {
            // Sharing state and the old port are captured before removal. The port is polled up to
            // ten times, one second apart, and the marker is thrown before Remove-Printer, so a
            // missing port leaves the old queue intact. If Add-Printer fails on the new port, the
            // queue is re-added on $old and the error is rethrown, so the exit code is still
            // nonzero.
            var r = await RunPsAsync(
                "$p = Get-Printer -Name " + Q(q.Name) + "; $sh = $p.Shared; $sn = $p.ShareName; $old = $p.PortName\n" +
                "$w = 0; while (-not (Get-PrinterPort -Name " + Q(port) + " -ErrorAction SilentlyContinue) -and $w -lt 10) { Start-Sleep 1; $w++ }\n" +
                "if (-not (Get-PrinterPort -Name " + Q(port) + " -ErrorAction SilentlyContinue)) { throw 'QA98_PORT_MISSING' }\n" +
                "Remove-Printer -Name " + Q(q.Name) + "\n" +
                "try { Add-Printer -Name " + Q(q.Name) + " -DriverName " + Q(q.DriverName) + " -PortName " + Q(port) + " }\n" +
                "catch { Add-Printer -Name " + Q(q.Name) + " -DriverName " + Q(q.DriverName) + " -PortName $old -ErrorAction SilentlyContinue; throw }\n" +
                "if ($sh) { Set-Printer -Name " + Q(q.Name) + " -Shared $true -ShareName $sn }\n" +
                "'ok'", 120000);
            if (r.Item1 != 0)
            {
                var err = r.Item2 + r.Item3;
                // The marker becomes unplug-and-retry advice; other errors show stderr when it is
                // non-empty, otherwise stdout, passed through Tail with a limit of 300.
                return Tuple.Create(false, err.Contains("QA98_PORT_MISSING") ? CL("Windows chưa tạo lại cổng " + port + " — rút cáp USB máy in 10 giây, cắm lại rồi bấm sửa lần nữa (hàng đợi cũ vẫn giữ nguyên)", "Windows has not re-created port " + port + " — unplug the printer USB cable for 10 seconds, plug it back in and run the fix again (the old queue is kept)") : Tail(r.Item3.Length > 0 ? r.Item3 : r.Item2, 300));
            }
            // The script restores sharing but not the default-printer setting, so that is
            // reapplied here from the queue's earlier state.
            if (q.IsDefault) await SetDefaultPrinterAsync(q.Name);
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Liệt kê hàng đợi in (Local + Connections) qua LocalPrintServer: trạng thái queue, Paused và
        /// lệnh in đang chờ; ghép Default/Driver/Port/Offline/Network/Local từ Win32_Printer theo tên.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<PrinterQueueInfo>> GetQueuesAsync()
        {
            // The whole enumeration runs on a thread-pool thread, and the WMI read comes first so
            // its rows can fill in fields the print queues do not expose.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                var wmi = GetWmiPrinters();
                var list = new List<PrinterQueueInfo>();
                try
                {
                    // Both local queues and connections to shared printers are enumerated; an
                    // exception here drops any queues not yet listed, and the WMI pass below can
                    // add them back.
                    foreach (var q in new LocalPrintServer().GetPrintQueues(new EnumeratedPrintQueueTypes[]
                    {
                        EnumeratedPrintQueueTypes.Local,
                        EnumeratedPrintQueueTypes.Connections
                    }))
                    {
                        try
                        {
                            var j = new PrinterQueueInfo { Name = q.Name };
                            // Each property is read in its own try, so one failing getter leaves
                            // that field at its default and the rest are still filled.
                            try { j.QueueStatusFlags = (int)q.QueueStatus; } catch { }
                            try { j.IsPaused = q.IsPaused; } catch { }
                            try { j.IsVirtual = PrinterFixCore.IsVirtualPrinter(q.Name); } catch { }
                            try
                            {
                                foreach (var ji in q.GetPrintJobInfoCollection())
                                {
                                    try
                                    {
                                        var info = new PrinterJobInfo
                                        {
                                            Id = ji.JobIdentifier,
                                            DocumentName = ji.JobName ?? "",
                                            StatusFlags = (int)ji.JobStatus,
                                            Submitted = ji.TimeJobSubmitted
                                        };
                                        // Age is clamped at zero, so a submit time later than the
                                        // current UTC time gives 0 minutes rather than a negative
                                        // value.
                                        info.AgeMinutes = System.Math.Max(0, (System.DateTime.UtcNow - info.Submitted).TotalMinutes);
                                        j.Jobs.Add(info);
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                            // Queues without a WMI row keep an empty driver and port and false
                            // flags; with a row, IsVirtual is recomputed using the driver and port
                            // as well.
                            if (wmi.TryGetValue(q.Name, out var w))
                            {
                                j.IsDefault = w.IsDefault;
                                j.DriverName = w.DriverName;
                                j.PortName = w.PortName;
                                j.WorkOffline = w.WorkOffline;
                                j.IsNetwork = w.IsNetwork;
                                j.IsLocal = w.IsLocal;
                                try { j.IsVirtual = PrinterFixCore.IsVirtualPrinter(q.Name, w.DriverName, w.PortName); }
                                catch { }
                            }
                            list.Add(j);
                        }
                        catch { }
                        finally { try { q.Dispose(); } catch { } }
                    }
                }
                catch { }
                // Bù queue WMI thấy mà GetPrintQueues sót
                foreach (var kv in wmi)
                    if (!list.Any(r => string.Equals(r.Name, kv.Key, System.StringComparison.OrdinalIgnoreCase)))
                    {
                        // Printers seen only by WMI are added with PrinterState as their status
                        // flags and no job list.
                        list.Add(new PrinterQueueInfo { Name = kv.Key, IsDefault = kv.Value.IsDefault, DriverName = kv.Value.DriverName,
                            PortName = kv.Value.PortName, WorkOffline = kv.Value.WorkOffline, IsNetwork = kv.Value.IsNetwork, IsLocal = kv.Value.IsLocal,
                            IsVirtual = PrinterFixCore.IsVirtualPrinter(kv.Key, kv.Value.DriverName, kv.Value.PortName), QueueStatusFlags = kv.Value.PrinterState });
                    }
                // Sorted by name with the default string comparison, so the order does not depend
                // on which source supplied each queue.
                return list.OrderBy(q => q.Name).ToList();
            });
        }
        /// <summary>Đọc Win32_Printer theo tên: Default, Driver, Port, PrinterState, Offline, Local, Network.</summary>
        private static System.Collections.Generic.Dictionary<string, WmiPrinterRow> GetWmiPrinters()
        {
            // Keys are case-insensitive and a repeated name overwrites the earlier row, so the
            // last one read wins.
            var d = new System.Collections.Generic.Dictionary<string, WmiPrinterRow>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                using var s = Wmi.Searcher("SELECT Name, Default, DriverName, PortName, PrinterState, WorkOffline, Local, Network FROM Win32_Printer");
                using var col = s.Get();
                foreach (System.Management.ManagementObject o in col)
                {
                    try
                    {
                        var n = o["Name"] as string ?? "";
                        // Rows with a blank name are skipped because the name is the only key used
                        // to match queues.
                        if (string.IsNullOrWhiteSpace(n)) continue;
                        // Each flag is true only when WMI returns boolean true; a null
                        // PrinterState becomes 0.
                        d[n] = new WmiPrinterRow
                        {
                            IsDefault   = (o["Default"] is bool db && db),
                            DriverName  = o["DriverName"] as string ?? "",
                            PortName    = o["PortName"] as string ?? "",
                            WorkOffline = (o["WorkOffline"] is bool bo && bo),
                            IsNetwork   = (o["Network"] is bool bn && bn),
                            IsLocal     = (o["Local"] is bool bl && bl),
                            PrinterState = System.Convert.ToInt32(o["PrinterState"] ?? 0)
                        };
                    }
                    catch { }
                    finally { o.Dispose(); }
                }
            }
            catch { }
            // Any exception ends the loop early and returns whatever rows were read, possibly
            // none.
            return d;
        }
        /// <summary>Spooler state + số file lệnh in pending ở spool dir (-1 khi không đọc được).</summary>
        public static PrinterFixService.SpoolerInfo GetSpoolerInfo()
        {
            // The running flag and start type come from GetServiceState for the Spooler service.
            var info = new PrinterFixService.SpoolerInfo();
            var (running, start) = GetServiceState("Spooler");
            info.Running = running;
            info.StartType = start;
            try
            {
                var dir = GetSpoolDirectory();
                // Counts only files that IsSpoolJobFile accepts; a missing directory gives 0 and
                // an exception gives -1, so an unreadable folder differs from an empty one.
                info.SpoolFileCount = System.IO.Directory.Exists(dir)
                    ? System.IO.Directory.GetFiles(dir).Count(IsSpoolJobFile) : 0;
            }
            catch { info.SpoolFileCount = -1; }
            return info;
        }

        /// <summary>Thư mục spool: DefaultSpoolDirectory từ registry (mặc định system32\spool\PRINTERS).
        /// Máy đặt spool sang ổ khác — đếm System32 cứng sẽ báo 0 sai.</summary>
        private static string GetSpoolDirectory()
        {
            // The System32 path is the fallback, used when the registry value is missing, blank or
            // unreadable.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
                var d = Convert.ToString(k?.GetValue("DefaultSpoolDirectory")) ?? "";
                // The registry value may contain environment variables, which are expanded before
                // the path is used.
                if (!string.IsNullOrWhiteSpace(d)) dir = Environment.ExpandEnvironmentVariables(d);
            }
            catch { }
            return dir;
        }
    }
}
