using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Printer diagnostics + "Fix my printer" actions (WMI, event log, registry, pnputil, PowerShell).
    /// Vietnamese-first strings.
    /// All methods are safe to call from a background thread; admin-only actions report failure
    /// instead of crashing when not elevated.
    /// </summary>
    public static partial class PrinterFixService
    {
        /// <summary>Send the Windows built-in test page (Win32_Printer.PrintTestPage). Same path
        /// Windows uses, no external file. Vietnamese-first.</summary>
        public static async Task<Tuple<bool, string>> PrintTestPageAsync(string name)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The name goes through Wql before it is put inside the quoted WQL literal.
                    // The first matching printer returns from inside the loop, so at most one test
                    // page is sent.
                    using (var s = Wmi.Searcher("SELECT * FROM Win32_Printer WHERE Name='" + Wql(name) + "'", 30))
                    using (var res = s.Get())
                        foreach (ManagementObject p in res)
                            using (p)
                            {
                                var r = p.InvokeMethod("PrintTestPage", null, null);
                                // A missing result object or ReturnValue becomes 999, so it counts
                                // as a failure. Only 0 counts as success.
                                uint ret = r != null && r["ReturnValue"] != null ? (uint)Convert.ToUInt32(r["ReturnValue"]) : 999;
                                return Tuple.Create(ret == 0, ret == 0
                                    ? L("Đã gửi lệnh in trang test của Windows tới “" + name + "”.", "Sent the Windows test page to “" + name + "”.")
                                    : L(string.Format("Không in được trang test (ReturnValue={0}).", ret), string.Format("Could not print the test page (ReturnValue={0}).", ret)));
                            }
                    // Reached only when the query matched no printer.
                    return Tuple.Create(false, L("Không tìm thấy máy in “" + name + "”.", "Printer “" + name + "” not found."));
                }
                catch (Exception ex) { return Tuple.Create(false, L("Lỗi in trang test: ", "Test page failed: ") + ex.Message); }
            });
        }

        /// <summary>Locates the catalog file named by the INF (next to the INF) and returns
        /// (signatureStatus, signerSubject) from its Authenticode signature.</summary>
        public static async Task<(PrinterSpoolerLogic.InfSignature status, string signer)> CheckInfSignatureAsync(string infPath)
        {
            try
            {
                string catName = PrinterSpoolerLogic.CatalogFileFromInf(File.ReadAllText(infPath));
                // A null catalog name means the INF names no catalog file. That is reported as
                // NoCatalog, not as a signature failure.
                if (catName == null) return (PrinterSpoolerLogic.InfSignature.NoCatalog, "");
                // GetDirectoryName can return null (for example for a root path), so it falls back
                // to "" and the catalog is looked up relative to the INF name alone.
                string catPath = Path.Combine(Path.GetDirectoryName(infPath) ?? "", catName);
                if (!File.Exists(catPath)) return (PrinterSpoolerLogic.InfSignature.NoCatalog, "");
                // The script tags each value with an ST: or BY: prefix. Any other output
                // PowerShell writes is then ignored by the parser below. The signer line is
                // written only when a certificate exists, so an unsigned catalog leaves the signer
                // as "".
                var r = await RunPsAsync("$s = Get-AuthenticodeSignature -LiteralPath " + PsQ(catPath) +
                    "; Write-Output ('ST:' + $s.Status); if ($s.SignerCertificate) { Write-Output ('BY:' + $s.SignerCertificate.GetNameInfo('SimpleName', $false)) }", 30000);
                string st = "", by = "";
                // The output is split on '\n' only. Trim removes the trailing '\r' of CRLF lines
                // before the prefix test.
                foreach (string line in (r.Item2 ?? "").Split('\n'))
                {
                    string t = line.Trim();
                    if (t.StartsWith("ST:")) st = t.Substring(3);
                    else if (t.StartsWith("BY:")) by = t.Substring(3);
                }
                // If no ST: line was found, ClassifySignature receives "".
                return (PrinterSpoolerLogic.ClassifySignature(st), by);
            }
            catch (Exception ex) { Diag.Silent("Printer.InfSignature", ex); return (PrinterSpoolerLogic.InfSignature.Unknown, ""); }
        }

        /// <summary>Install a driver by feeding the system INF (the one that bound the printer)
        /// to pnputil. Windows verifies the INF's own catalog: a properly signed INF installs, a
        /// broken one is refused. Intentionally does NOT fetch anything from the internet.
        /// Vietnamese-first.</summary>
        public static async Task<Tuple<bool, string>> InstallDriverFromInfAsync(string infPath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(infPath) || !File.Exists(infPath))
                        return Tuple.Create(false, L("File INF không tồn tại: ", "INF file not found: ") + infPath);
                    // The INF path is wrapped in quotes so that paths containing spaces reach
                    // pnputil as one argument.
                    using (var p = Process.Start(new ProcessStartInfo(SysExe("pnputil.exe"),
                            "/add-driver \"" + infPath + "\" /install")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 }))
                    {
                        if (p == null) return Tuple.Create(false, L("Không chạy được pnputil.", "Could not run pnputil."));
                        string err;
                        // stderr is appended after stdout, so both end up in the message. pnputil
                        // gets up to 120 seconds.
                        string outText = (ProcUtil.Read(p, 120000, out err) + "\n" + err).Trim();
                        // Keeps the tail, not the head. A 4000-character output keeps characters
                        // 2500 to 3999.
                        if (outText.Length > 1500) outText = outText.Substring(outText.Length - 1500);
                        // Success is decided by the exit code alone. The output text is only shown
                        // to the user.
                        if (p.ExitCode != 0)
                            return Tuple.Create(false, L(string.Format("pnputil thất bại (mã {0}):", p.ExitCode), string.Format("pnputil failed (code {0}):", p.ExitCode)) + "\n" + outText);
                        string name = Path.GetFileName(infPath);
                        return Tuple.Create(true, L("pnputil đã cài driver từ “" + name + "”. Hãy khởi động lại spooler / máy in rồi bấm “Kiểm tra lại”.", "pnputil installed the driver from “" + name + "”. Restart the spooler / printer, then click “Check again”.") + "\n" + outText);
                    }
                }
                catch (Exception ex) { return Tuple.Create(false, L("Lỗi cài driver: ", "Driver install failed: ") + ex.Message); }
            });
        }

        // --- DISCOVERY + HARDWARE HEALTH ----------------------------------------------------

        /// <summary>SNMP ink/toner probe. The query itself lives in SnmpClient; this is the
        /// port → thread → message adapter. Never throws.</summary>
        public static async Task<Tuple<bool, string>> GetInkLevelsAsync(PrinterPortInfo port)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The order of the checks matters. A WSD port must be rejected before the
                    // empty-address test, or it would get the USB/local message.
                    if (port == null) return Tuple.Create(false, L("Máy in không báo mức mực (không có thông tin cổng).", "The printer does not report ink levels (no port information)."));
                    if (port.IsWsd) return Tuple.Create(false, L("Máy in WSD — không có IP để hỏi mức mực qua SNMP. Chuyển sang cổng TCP/IP rồi thử lại.", "WSD printer — no IP to query ink levels over SNMP. Switch to a TCP/IP port and try again."));
                    // An empty HostAddress is taken to mean a USB or local port.
                    if (string.IsNullOrWhiteSpace(port.HostAddress))
                        return Tuple.Create(false, L("Máy in USB/cổng cục bộ — không đọc được mức mực qua API chuẩn của Windows. Xem màn hình máy in / phần mềm của hãng.", "USB / local-port printer — ink levels cannot be read through standard Windows APIs. Check the printer display / vendor software."));
                    List<SnmpClient.SupplyLevel> levels; string why;
                    // A 3000 ms timeout for the SNMP query. On failure, the client's reason is
                    // appended to the message.
                    if (!SnmpClient.TryGetSupplyLevels(port.HostAddress, 3000, out levels, out why))
                        return Tuple.Create(false, L("Máy in không báo mức mực. ", "The printer does not report ink levels. ") + why);
                    var sb = new StringBuilder();
                    sb.Append(L("Mức mực/toner (qua SNMP, " + port.HostAddress + "):", "Ink/toner levels (via SNMP, " + port.HostAddress + "):"));
                    foreach (var l in levels)
                    {
                        string name = string.IsNullOrWhiteSpace(l.Description)
                            ? L("Hộp mực #" + l.Index, "Cartridge #" + l.Index)
                            : l.Description;
                        sb.Append("\n• ").Append(name).Append(": ");
                        // A null LevelPercent means the printer returned no usable percentage, so
                        // the raw detail is shown instead. Known values carry "~" because they are
                        // approximate.
                        sb.Append(l.LevelPercent.HasValue ? "~" + l.LevelPercent.Value + "%" : L("không rõ (" + l.RawDetail + ")", "unknown (" + l.RawDetail + ")"));
                    }
                    return Tuple.Create(true, sb.ToString());
                }
                catch (Exception ex) { return Tuple.Create(false, L("Lỗi đọc mức mực: ", "Could not read ink levels: ") + ex.Message); }
            });
        }

        /// <summary>Recent Level 1-2 printer history for the "recurring incidents" panel: the
        /// PrintService admin log plus Service Control Manager events from the System log.
        /// A log that cannot be read yields a short note. Never throws; capped to keep the panel compact.</summary>
        public static async Task<List<PrinterEventEntry>> GetRecentErrorHistoryAsync(int maxPerLog = 10)
        {
            return await Task.Run(() =>
            {
                var list = new List<PrinterEventEntry>();
                list.AddRange(ReadEventLog("Microsoft-Windows-PrintService/Admin", maxPerLog, null));
                // Service Control Manager events in the System log: 7000, 7009, 7031, 7032.
                list.AddRange(ReadEventLog("System", maxPerLog, new[] { 7000, 7009, 7031, 7032 }));
                // Each log contributes up to maxPerLog entries. After merging, the newest first
                // are kept, capped at twice that. With the default of 10, that is up to 20
                // entries.
                return list.OrderByDescending(e => e.Time).Take(maxPerLog * 2).ToList();
            });
        }

        private static List<PrinterEventEntry> ReadEventLog(string logName, int max, int[] eventIds)
        {
            var list = new List<PrinterEventEntry>();
            try
            {
                // Without event IDs, the filter keeps Level 1–2 (critical and error). With IDs,
                // only the IDs are filtered and no level filter applies. Example:
                // "*[System[(EventID=7000 or EventID=7009)]]".
                string xpath = eventIds == null || eventIds.Length == 0
                    ? "*[System/Level<=2]"
                    : "*[System[(" + string.Join(" or ", eventIds.Select(id => "EventID=" + id)) + ")]]";
                var q = new System.Diagnostics.Eventing.Reader.EventLogQuery(logName, System.Diagnostics.Eventing.Reader.PathType.LogName, xpath)
                { ReverseDirection = true };
                using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(q))
                {
                    System.Diagnostics.Eventing.Reader.EventRecord rec;
                    int n = 0;
                    // n is raised only after an entry is added. A record that fails to convert
                    // does not use up the quota.
                    while (n < max && (rec = reader.ReadEvent()) != null)
                    {
                        try
                        {
                            string msg = "";
                            // FormatDescription can throw or return null (for example when
                            // provider metadata is missing). Either way the message stays ""
                            // instead of dropping the event.
                            try { msg = rec.FormatDescription() ?? ""; } catch { }
                            list.Add(new PrinterEventEntry
                            {
                                Time = rec.TimeCreated ?? DateTime.MinValue,
                                Source = logName.Contains("PrintService") ? "PrintService/Admin" : "System (SCM)",
                                EventId = rec.Id,
                                MessageVn = PrinterFixCore.EventIdHint(rec.Id, logName),
                                RawMessage = msg.Length > 300 ? msg.Substring(0, 300) + "…" : msg
                            });
                            n++;
                        }
                        catch { }
                        finally { rec.Dispose(); }
                    }
                }
            }
            catch (Exception ex)
            {
                // A log that cannot be opened or read becomes one note entry stamped with the
                // current time and EventId 0. Because of the timestamp, the merged, newest-first
                // list shows it near the top.
                list.Add(new PrinterEventEntry { Time = DateTime.Now, Source = logName, EventId = 0,
                    MessageVn = L("Không đọc được nhật ký “" + logName + "” (cần quyền admin?): ", "Could not read log “" + logName + "” (admin rights needed?): ") + ex.Message, RawMessage = "" });
            }
            return list;
        }

        /// <summary>Installed print-driver packages that NO queue uses — leftovers accumulate
        /// with no GUI removal. In-use drivers are skipped on purpose: removing one would kill
        /// its printer queue.</summary>
        public static async Task<List<PrinterDriverInfo>> GetUnusedPrinterDriversAsync()
        {
            return await Task.Run(() =>
            {
                // Driver names are compared case-insensitively and trimmed, matching the base-name
                // comparison below.
                var inUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var s = Wmi.Searcher("SELECT DriverName FROM Win32_Printer", 30))
                    using (var res = s.Get())
                        foreach (ManagementObject p in res)
                            using (p)
                                try { string n = p["DriverName"] as string ?? ""; if (!string.IsNullOrWhiteSpace(n)) inUse.Add(n.Trim()); } catch { }
                }
                catch { }
                var unused = new List<PrinterDriverInfo>();
                try
                {
                    using (var s = Wmi.Searcher("SELECT Name FROM Win32_PrinterDriver", 30))
                    using (var res = s.Get())
                        foreach (ManagementObject d in res)
                            using (d)
                            {
                                try
                                {
                                    string raw = d["Name"] as string ?? "";
                                    if (string.IsNullOrWhiteSpace(raw)) continue;
                                    string[] parts = raw.Split(','); // "Name, Environment, Version"
                                    // Only the part before the first comma is used as the driver's
                                    // identity. That is the part compared with
                                    // Win32_Printer.DriverName.
                                    string baseName = parts[0].Trim();
                                    string env = parts.Length > 1 ? parts[1].Trim() : "";
                                    string ver = parts.Length > 2 ? parts[2].Trim() : "";
                                    if (string.IsNullOrWhiteSpace(baseName)) continue;
                                    bool used = inUse.Contains(baseName);
                                    // Used drivers are added too, so the dedupe also suppresses
                                    // later entries of an in-use package. The first entry seen
                                    // wins.
                                    if (unused.Any(u => string.Equals(u.Name, baseName, StringComparison.OrdinalIgnoreCase))) continue; // dedupe per-arch entries
                                    unused.Add(new PrinterDriverInfo { Name = baseName, Environment = env, Version = ver, InUse = used });
                                }
                                catch { }
                            }
                }
                catch { }
                // Only unused drivers are returned, sorted by name.
                return unused.Where(u => !u.InUse).OrderBy(u => u.Name).ToList();
            });
        }

        /// <summary>Removes ONE driver package by its base name — but only after re-verifying,
        /// right now, that no printer queue uses it (the list above could be stale).
        /// Vietnamese-first.</summary>
        public static async Task<Tuple<bool, string>> RemovePrinterDriverAsync(string driverName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(driverName)) return Tuple.Create(false, L("Tên driver trống.", "Driver name is empty."));
                    var inUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // This re-check is not wrapped in its own try. A WMI failure here reaches the
                    // outer catch before anything is deleted.
                    using (var s = Wmi.Searcher("SELECT DriverName FROM Win32_Printer", 30))
                    using (var res = s.Get())
                        foreach (ManagementObject p in res)
                            using (p)
                                try { string n = p["DriverName"] as string ?? ""; if (!string.IsNullOrWhiteSpace(n)) inUse.Add(n.Trim()); } catch { }
                    if (inUse.Contains(driverName.Trim()))
                        return Tuple.Create(false, L("KHÔNG gỡ driver “" + driverName + "” — đang có máy in dùng driver này.", "Driver “" + driverName + "” NOT removed — a printer uses it."));
                    // LIKE with a trailing '%' is a prefix match and can return other drivers, and
                    // '_' or '%' in the name act as wildcards. The exact base-name comparison
                    // below narrows it back to this package.
                    using (var s = Wmi.Searcher("SELECT * FROM Win32_PrinterDriver WHERE Name LIKE '" + Wql(driverName) + "%'", 30))
                    using (var res = s.Get())
                    {
                        bool any = false;
                        foreach (ManagementObject d in res)
                            using (d)
                            {
                                string raw = d["Name"] as string ?? "";
                                string baseName = raw.Split(',')[0].Trim();
                                if (!string.Equals(baseName, driverName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                                any = true;
                                d.Delete(); // removes ALL architecture/version entries of this package
                            }
                        // any stays false when no entry's base name matched exactly, even if the
                        // LIKE query returned rows.
                        if (!any) return Tuple.Create(false, L("Không tìm thấy driver “" + driverName + "” trong Win32_PrinterDriver.", "Driver “" + driverName + "” not found in Win32_PrinterDriver."));
                        return Tuple.Create(true, L("Đã gỡ driver “" + driverName + "” (driver không máy in nào dùng).", "Removed driver “" + driverName + "” (no printer used it)."));
                    }
                }
                catch (Exception ex)
                {
                    return Tuple.Create(false, L("Lỗi gỡ driver: ", "Could not remove the driver: ") + ex.Message);
                }
            });
        }

        /// <summary>Async wrapper: pulls discovery-service states, the Windows registry queue
        /// list, firewall-group state and OFFLINE flags, then runs them through
        /// PrinterDiscovery.Evaluate (pure). The firewall query can take a few seconds on a cold
        /// PowerShell start — on the UI thread this whole method must be awaited, not .Result'ed.</summary>
        public static async Task<PrinterDiscovery.DiscoveryResult> GetDiscoveryDiagnosisAsync(
            PrinterQueueInfo queue, PrinterPortInfo port, bool? reachable, Tuple<bool?, bool?> firewall = null)
        {
            return await Task.Run(() =>
            {
                var input = new PrinterDiscovery.DiscoveryInput
                {
                    QueueName = queue != null ? queue.Name : "",
                    IsNetwork = queue != null ? queue.IsNetwork : false,
                    PortName = queue != null ? queue.PortName : "",
                    PortIsWsd = port != null && port.IsWsd,
                    PortStoredAddress = port != null ? port.HostAddress : "",
                    StoredAddressReachable = reachable,
                    InRegistry = IsPrinterInRegistry(queue != null ? queue.Name : null),
                    ListedInSystem = queue != null,
                    IsOffline = queue != null && (queue.WorkOffline || (queue.QueueStatusFlags & 0x80) != 0)
                };
                foreach (string svcName in PrinterDiscovery.DiscoveryServiceNames)
                {
                    var st = new PrinterDiscovery.DiscoveryServiceState
                    {
                        ServiceName = svcName,
                        DisplayName = PrinterDiscovery.DiscoveryServiceDisplayName(svcName)
                    };
                    var pair = GetServiceState(svcName);
                    st.Running = pair.Item1; st.StartType = pair.Item2;
                    input.Services.Add(st);
                }
                // A firewall state passed by the caller is used as is; the probe runs only when
                // nothing was passed.
                var fw = firewall ?? GetFirewallGroupState();
                input.NetworkDiscoveryOn = fw.Item1;
                input.FilePrinterSharingOn = fw.Item2;
                return PrinterDiscovery.Evaluate(input);
            });
        }

        /// <summary>True When a printer with this exact name exists under
        /// HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers — readable even when the Spooler
        /// service is down. Never throws.</summary>
        private static bool IsPrinterInRegistry(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                           @"SYSTEM\CurrentControlSet\Control\Print\Printers", false))
                {
                    // A missing Printers key means no printer is registered, so the answer is
                    // false, not an error.
                    if (k == null) return false;
                    foreach (string sub in k.GetSubKeyNames())
                    {
                        // The comparison is exact apart from case. A printer whose name only
                        // contains this one does not match.
                        if (string.Equals(sub, name, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>One-shot PowerShell probe for the two Windows Firewall rule groups that make
        /// printer discovery work: "Network Discovery" (@FirewallAPI.dll,-32752) and
        /// "File and Printer Sharing" (@FirewallAPI.dll,-28502). Returns (networkDiscoveryOn,
        /// filePrinterSharingOn); each is null when its count could not be parsed. Never
        /// throws; timeout/parse failure → both null.</summary>
        internal static Tuple<bool?, bool?> GetFirewallGroupState()
        {
            try
            {
                // One PowerShell invocation, two numbers (count of ENABLED rules per group). Locale
                // independent by construction — the group is addressed by resource string.
                using (var p = Process.Start(new ProcessStartInfo(
                       SysExe(@"WindowsPowerShell\v1.0\powershell.exe"),
                       "-NoProfile -NonInteractive -Command \"" +
                       "(Get-NetFirewallRule -Group '@FirewallAPI.dll,-32752' -ErrorAction SilentlyContinue | Where-Object {$_.Enabled -eq 'True'} | Measure-Object).Count; " +
                       "(Get-NetFirewallRule -Group '@FirewallAPI.dll,-28502' -ErrorAction SilentlyContinue | Where-Object {$_.Enabled -eq 'True'} | Measure-Object).Count\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 }))
                {
                    // Any failure to start PowerShell maps to (null, null), meaning unknown.
                    if (p == null) return Tuple.Create<bool?, bool?>(null, null);
                    string pErr;
                    // PowerShell cold start costs a second or two — allow 30s.
                    string output = ProcUtil.Read(p, 30000, out pErr) ?? "";
                    var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length < 2) return Tuple.Create<bool?, bool?>(null, null); // malformed → "unknown", never a guess
                    int n, f;
                    // Any enabled rule counts as on. "3" gives true, "0" gives false, and
                    // non-numeric text gives null.
                    bool? net = int.TryParse(lines[0].Trim(), out n) ? (bool?)(n > 0) : null;
                    bool? pri = int.TryParse(lines[1].Trim(), out f) ? (bool?)(f > 0) : null;
                    return Tuple.Create(net, pri);
                }
            }
            catch { }
            return Tuple.Create<bool?, bool?>(null, null);
        }

        /// <summary>Sets each discovery service to the startup type PrinterFixAllPlan intends
        /// (via WMI ChangeStartMode, only when a change is needed) and then makes sure the service
        /// is running. Returns one human-readable line per service describing what happened.
        /// Vietnamese-first.</summary>
        public static async Task<List<string>> FixDiscoveryServicesAsync()
        {
            return await Task.Run(() =>
            {
                var results = new List<string>();
                foreach (string svcName in PrinterDiscovery.DiscoveryServiceNames)
                {
                    try
                    {
                        string display = PrinterDiscovery.DiscoveryServiceDisplayName(svcName);
                        // PrinterFixAllPlan decides the target startup type; null means the
                        // current one is left alone.
                        string target = PrinterFixAllPlan.DiscoveryTargetMode(svcName, GetServiceState(svcName).Item2);
                        // ok starts true only when no change is needed. With a target set, it
                        // stays false unless ChangeStartMode returns 0. That includes the case
                        // where WMI finds no such service.
                        bool ok = target == null; // nothing to do = already as intended
                        bool running = false;
                        try
                        {
                            if (target != null) using (var search = Wmi.Searcher("SELECT * FROM Win32_Service WHERE Name='" + Wql(svcName) + "'", 30))
                            using (var res = search.Get())
                            {
                                foreach (ManagementObject svc in res)
                                    using (svc)
                                    {
                                        var r = InvokeChangeStartMode(svc, target);
                                        // A missing ReturnValue becomes 999, so it counts as not
                                        // ok.
                                        uint ret = r != null && r["ReturnValue"] != null ? (uint)Convert.ToUInt32(r["ReturnValue"]) : 999;
                                        ok = ret == 0;
                                    }
                            }
                        }
                        catch { }
                        // The start is attempted whether or not the startup type change worked,
                        // with a limit of 20 passed to StartServiceWait.
                        try { running = StartServiceWait(svcName, 20).Item1; } catch { }
                        string modeLabel = target == null ? L("giữ kiểu khởi động", "startup type kept") : (ok ? target : L("không đặt được " + target, "could not set " + target));
                        string runLabel = running ? L("đang chạy", "running") : L("chưa chạy được", "not running");
                        // ✓ requires both the intended startup type and a running service.
                        results.Add((ok && running ? "✓ " : "✗ ") + string.Format("{0} ({1}): {2} · {3}", display, svcName, modeLabel, runLabel));
                    }
                    catch (Exception ex)
                    {
                        results.Add("✗ " + svcName + ": " + ex.Message);
                    }
                }
                return results;
            });
        }

        /// <summary>Restarts the Print Spooler, fixes the discovery services and re-lists the
        /// printer queues. Returns the restart result, a combined report and the re-listed queues.
        /// Never throws.</summary>
        public static async Task<Tuple<bool, string, List<PrinterQueueInfo>>> RediscoverPrintersAsync()
        {
            // The order matters. The spooler is restarted first, then the discovery services are
            // fixed, so the queue list that follows reflects both.
            var spool = await RestartSpoolerAsync();
            var svc = await FixDiscoveryServicesAsync();
            var queues = await GetQueuesAsync();
            var sb = new StringBuilder();
            sb.Append(spool.Item1 ? "✓ " + spool.Item2 : "✗ " + spool.Item2);
            foreach (var line in svc) sb.Append("\n").Append(line);
            string names = queues.Count == 0 ? L("(không có)", "(none)") : string.Join(", ", queues.Select(q => q.Name));
            sb.Append("\n").Append(L(string.Format("→ Liệt kê lại: thấy {0} máy in: {1}", queues.Count, names),
                                      string.Format("→ Re-listed: found {0} printers: {1}", queues.Count, names)));
            // The bool reports only the spooler restart. Service failures appear only as ✗ lines
            // in the text.
            return Tuple.Create(spool.Item1, sb.ToString(), queues);
        }
    }
}
