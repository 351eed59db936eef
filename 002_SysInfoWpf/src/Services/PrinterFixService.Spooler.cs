/*
 * Reads printer queues, TCP/IP ports, drivers and the Spooler service through WMI, the registry
 * and the print system API, and runs repair actions that each return a (success, message) pair. A
 * diagnosis can first call ReadDiagnoseSharedAsync once and hand the result to several
 * DiagnoseAsync calls. Each DiagnoseAsync call picks a queue, reads its port, probes the printer,
 * counts stuck jobs and passes a QueueInput to PrinterFixCore.AnalyzeQueue. Repairs wrap blocking
 * WMI or print calls in Task.Run, and most of them read state back afterwards to check the result.
 * Service control goes through PrinterServiceControl using WMI-backed delegates from WmiOps, which
 * report progress through the static ServiceWaitTick event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Công cụ sửa máy in (Fix máy in): đọc hàng đợi + cổng TCP/IP + Spooler và trả về các hành
    /// động sửa có xác minh. Logic thuần nằm trong PrinterFixCore; lớp này là I/O: WMI, registry,
    /// thăm dò mạng. Các tác vụ nặng chạy trên thread pool.
    /// Catch để trống trong lớp này đều là cố tình: lỗi ở 1 mục giữa 1 lượt quét KHÔNG được hỏng
    /// cả lượt — mục đó tự bị bỏ qua.
    /// </summary>
    public static partial class PrinterFixService
    {
        /// <summary>
        /// Đọc cổng TCP/IP (Win32_TCPIPPrinterPort): địa chỉ, cổng, giao thức, SNMP. Cổng WSD trả về ngay.
        /// </summary>
        public static PrinterPortInfo GetPortInfo(string portName)
        {
            // A null port name becomes empty. A WSD port returns at once with Found still false
            // and no address, and no WMI query is made for it.
            var info = new PrinterPortInfo { Name = portName ?? "", IsWsd = PrinterFixCore.IsWsdPort(portName) };
            if (info.IsWsd) return info;
            try
            {
                // The query fetches every TCP/IP port and filters by name in code,
                // case-insensitively, rather than with a WHERE clause. The first row that matches
                // wins.
                using (var s = Wmi.Searcher("SELECT Name, HostAddress, PortNumber, Protocol, SNMPEnabled FROM Win32_TCPIPPrinterPort", 30))
                using (var rs = s.Get())
                    foreach (ManagementObject o in rs)
                        using (o)
                        {
                            // The per-row try means one unreadable row is skipped and the loop
                            // moves on. The outer catch covers a failed query, and then info comes
                            // back as built so far.
                            try
                            {
                                if (!string.Equals((o["Name"] as string) ?? "", portName, StringComparison.OrdinalIgnoreCase)) continue;
                                info.Found = true;
                                info.HostAddress = (o["HostAddress"] as string) ?? "";
                                // A null PortNumber falls back to 9100 and a null Protocol to 1.
                                // Found is set before these conversions, so a row whose values
                                // fail to convert still leaves Found true with the fields already
                                // read.
                                info.PortNumber = Convert.ToInt32(o["PortNumber"] ?? 9100);
                                info.Protocol = Convert.ToInt32(o["Protocol"] ?? 1);
                                // SNMP counts as enabled only when the value is a boxed bool true.
                                // Null or any other type gives false.
                                info.SnmpEnabled = o["SNMPEnabled"] is bool snmp && snmp;
                                break;
                            }
                            catch { }
                        }
            }
            catch { }
            // If the port is not found or the query fails, the result has Found false and an empty
            // HostAddress. DiagnoseAsync then skips the reachability probe.
            return info;
        }

        /// <summary>Driver đã cài chưa (so tên trước dấu phẩy của Win32_PrinterDriver.Name, hoặc cả chuỗi).</summary>
        public static bool IsDriverInstalled(string driverName)
        {
            // A blank name returns false without querying. A failed query also returns false, so a
            // WMI failure looks the same as a missing driver.
            if (string.IsNullOrWhiteSpace(driverName)) return false;
            try
            {
                using (var s = Wmi.Searcher("SELECT Name FROM Win32_PrinterDriver", 30))
                using (var rs = s.Get())
                    foreach (ManagementObject o in rs)
                        using (o)
                        {
                            try
                            {
                                string n = (o["Name"] as string) ?? "";
                                // Win32_PrinterDriver names look like "name,version,environment",
                                // so the part before the first comma is compared, and the full
                                // string is compared as a fallback. For example, "Generic
                                // Driver,3,Windows x64" matches "Generic Driver".
                                if (string.Equals(n.Split(',')[0].Trim(), driverName, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(n, driverName, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                            catch { }
                        }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Máy in có phản hồi không: ping (2 giây), nếu không được thì thử kết nối TCP tới cổng (3 giây).
        /// null = không có địa chỉ hoặc không kiểm tra được.
        /// </summary>
        public static async Task<bool?> IsPrinterReachableAsync(string host, int portNumber)
        {
            // Null here means "not checked", as opposed to false for "checked and unreachable".
            // DiagnoseAsync forwards this three-way value unchanged.
            if (string.IsNullOrWhiteSpace(host)) return null;
            // Both probes block, so they run on the thread pool. The worst case is about 2 s of
            // ping plus 3 s of TCP.
            return await Task.Run<bool?>(delegate
            {
                try
                {
                    bool pingOk = false;
                    bool tcpOk = false;
                    try
                    {
                        using (var ping = new System.Net.NetworkInformation.Ping())
                        {
                            // A 2000 ms ping timeout. An exception, such as a name that cannot be
                            // resolved, leaves pingOk false, and the TCP probe runs next.
                            var reply = ping.Send(host, 2000);
                            pingOk = reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                        }
                    }
                    catch { }
                    // The TCP probe runs only when the ping failed and the port number is
                    // positive.
                    if (!pingOk && portNumber > 0)
                    {
                        try
                        {
                            using (var tcp = new TcpClient())
                            {
                                IAsyncResult ar = tcp.BeginConnect(host, portNumber, null, null);
                                // WaitOne returning true only means the attempt finished, not that
                                // it succeeded. EndConnect then throws on a refused connection,
                                // which resets tcpOk to false. On timeout, disposing the client
                                // abandons the pending connect.
                                tcpOk = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3));
                                if (tcpOk)
                                    try { tcp.EndConnect(ar); } catch { tcpOk = false; }
                            }
                        }
                        catch { }
                    }
                    // True if either probe succeeded. Any unexpected exception outside the inner
                    // catches turns into null through the catch below.
                    return pingOk || tcpOk;
                }
                catch { return null; }
            });
        }

        /// <summary>Đọc 1 lần phần dùng chung cho nhiều lượt chẩn đoán: danh sách hàng đợi, Spooler, tường lửa (nếu có máy in mạng).</summary>
        public static async Task<DiagnoseShared> ReadDiagnoseSharedAsync()
        {
            // Queues are awaited first because the firewall read depends on whether any queue is a
            // network printer.
            List<PrinterQueueInfo> queues = await GetQueuesAsync().ConfigureAwait(false);
            return await Task.Run(delegate
            {
                // The Spooler and firewall reads are blocking WMI calls, so they run together in
                // one pool task. Firewall stays null when there is no network queue.
                return new DiagnoseShared
                {
                    Queues = queues,
                    Spooler = GetSpoolerInfo(),
                    Firewall = queues.Any(q => q.IsNetwork) ? GetFirewallGroupState() : null
                };
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Chẩn đoán 1 hàng đợi (không thấy tên thì lấy máy in mặc định, rồi máy đầu tiên): cổng, khả năng
        /// kết nối, job kẹt, Spooler, driver → danh sách lỗi từ PrinterFixCore.
        /// </summary>
        public static async Task<PrinterDiagnosis> DiagnoseAsync(string queueName, int spoolerRestartFailures, DiagnoseShared shared = null)
        {
            // With a shared snapshot, the queue list and Spooler state are reused and not re-read.
            // This keeps several diagnoses consistent and cheaper.
            List<PrinterQueueInfo> queues = shared?.Queues ?? await GetQueuesAsync().ConfigureAwait(false);
            var diag = new PrinterDiagnosis();
            diag.Spooler = shared?.Spooler ?? await Task.Run(() => GetSpoolerInfo()).ConfigureAwait(false);
            // Selection order is an exact case-insensitive name match, then the default queue,
            // then the first queue. For example, if "Office" is absent and "PDF" is the default,
            // PDF is diagnosed.
            diag.Queue = queues.FirstOrDefault(s => string.Equals(s.Name, queueName, StringComparison.OrdinalIgnoreCase))
                         ?? queues.FirstOrDefault(s => s.IsDefault)
                         ?? queues.FirstOrDefault();
            // With zero queues this is false, so an empty system does not also report a missing
            // default.
            diag.NoDefaultPrinterAnywhere = queues.Count > 0 && !queues.Any(s => s.IsDefault);
            // With no queues, only Spooler and NoDefaultPrinterAnywhere are filled in. Port,
            // Issues and Discovery are left as the object was constructed.
            if (diag.Queue == null) return diag;

            PrinterQueueInfo q = diag.Queue;
            diag.Port = GetPortInfo(q.PortName);
            bool? reachable = null;
            // Only a non-WSD port that has a host address is probed. A port number of 0 or less
            // becomes 9100, and reachable otherwise stays null.
            if (diag.Port != null && !diag.Port.IsWsd && !string.IsNullOrWhiteSpace(diag.Port.HostAddress))
                reachable = await IsPrinterReachableAsync(diag.Port.HostAddress, diag.Port.PortNumber > 0 ? diag.Port.PortNumber : 9100).ConfigureAwait(false);

            // PrinterFixCore.IsStuckJob judges each job from its status flags and age. Names are
            // kept only for non-blank documents, so StuckJobNames can be shorter than
            // StuckJobCount.
            int stuck = 0;
            var stuckNames = new List<string>();
            foreach (var j in q.Jobs)
                if (PrinterFixCore.IsStuckJob(j.StatusFlags, j.AgeMinutes))
                {
                    stuck++;
                    if (!string.IsNullOrWhiteSpace(j.DocumentName)) stuckNames.Add(j.DocumentName);
                }

            // IsDriverInstalled runs another synchronous WMI query inside this initializer.
            // HasPhysicalPrinter looks at every queue, not just the chosen one.
            var input = new PrinterFixCore.QueueInput
            {
                PrinterState = q.QueueStatusFlags,
                WorkOffline = q.WorkOffline,
                IsPaused = q.IsPaused,
                JobCount = q.Jobs.Count,
                StuckJobCount = stuck,
                StuckJobNames = stuckNames,
                SpoolerRunning = diag.Spooler.Running,
                SpoolerStartType = diag.Spooler.StartType,
                SpoolerRestartFailures = spoolerRestartFailures,
                DriverInstalled = IsDriverInstalled(q.DriverName),
                DriverName = q.DriverName,
                PortName = q.PortName,
                PortIsWsd = diag.Port?.IsWsd ?? false,
                PortSnmpEnabled = diag.Port?.SnmpEnabled ?? false,
                PrinterReachable = reachable,
                IsDefault = q.IsDefault,
                IsVirtual = q.IsVirtual,
                IsNetwork = q.IsNetwork,
                HasPhysicalPrinter = queues.Any(x => !x.IsVirtual)
            };
            // The no-default issue is added here, not in AnalyzeQueue, because it concerns all
            // queues rather than the one analysed. It is marked not fixable and comes with manual
            // steps.
            diag.Issues = PrinterFixCore.AnalyzeQueue(input);
            if (diag.NoDefaultPrinterAnywhere)
                diag.Issues.Add(new PrinterFixCore.PrinterIssue
                {
                    Kind = PrinterFixCore.IssueKind.NoDefaultPrinter,
                    Title = L("Chưa có máy in mặc định", "No default printer"),
                    Detail = L("Không máy in nào đang là mặc định — Windows không biết in vào đâu khi bấm In.", "No printer is set as default — Windows does not know where to print when you click Print."),
                    Fixable = false,
                    ManualAction = L("Chọn 1 máy in vật lý trong danh sách rồi bấm “Đặt làm máy in mặc định”. Sau đó bấm “Kiểm tra lại”.", "Pick a physical printer in the list and click “Set as default printer”. Then click “Check again”.")
                });
            // Discovery is read only for network queues. shared?.Firewall is null when no snapshot
            // was passed.
            if (q.IsNetwork)
                diag.Discovery = await GetDiscoveryDiagnosisAsync(q, diag.Port, reachable, shared?.Firewall).ConfigureAwait(false);
            return diag;
        }

        /// <summary>
        /// Shortcut used by SetSpoolerAutomaticAsync.
        /// </summary>
        private static ManagementBaseObject InvokeChangeStartModeAutomatic(ManagementObject mo)
        {
            return InvokeChangeStartMode(mo, "Automatic");
        }
        private static ManagementBaseObject InvokeChangeStartMode(ManagementObject mo, string mode)
        {
            // GetMethodParameters returns the in-parameter object for ChangeStartMode. After
            // StartMode is filled in, InvokeMethod returns the out-parameters, and callers read
            // ReturnValue from them.
            ManagementBaseObject p = mo.GetMethodParameters("ChangeStartMode");
            p["StartMode"] = mode;
            return mo.InvokeMethod("ChangeStartMode", p, null);
        }
        private static PrintQueue OpenQueue(string name)
        {
            // A fresh LocalPrintServer is created on each call, and the caller owns and disposes
            // the returned PrintQueue.
            return new LocalPrintServer().GetPrintQueue(name);
        }

        /// <summary>
        /// Mở khoá Print queue đang tạm dừng (nguyên nhân #1 im lặng). Idempotent.
        /// </summary>
        public static async Task<System.Tuple<bool, string>> ResumeQueueAsync(string name)
        {
            return await Task.Run(delegate
            {
                try
                {
                    using (PrintQueue q = OpenQueue(name))
                    {
                        // Refresh after Resume makes IsPaused reflect the print server rather than
                        // the cached state. A missing queue or an access error surfaces as an
                        // exception and becomes (false, message).
                        q.Resume();
                        q.Refresh();
                        return Tuple.Create(!q.IsPaused,
                            q.IsPaused
                                ? L("Vẫn còn Paused sau khi Resume.", "Still Paused after Resume.")
                                : L("Đã bỏ tạm dừng hàng đợi.", "Queue resumed."));
                    }
                }
                catch (System.Exception ex) { return Tuple.Create(false, L("Lỗi Resume hàng đợi: ", "Queue resume failed: ") + ex.Message); }
            });
        }

        /// <summary>
        /// Best-effort: đổi WorkOffline trên Win32_Printer → false (Put), đặt PrinterOnLine=1 trong
        /// registry, rồi đọc lại WorkOffline để xác minh. Trả (ok, chi tiết).
        /// </summary>
        public static System.Tuple<bool, string> TrySetWorkOnline(string name)
        {
            // found means a Win32_Printer row matched. changed means it was already online or Put
            // ran. online is the read-back result. error keeps the first exception message.
            bool changed = false;
            bool online = false;
            bool found = false;
            string error = "";
            try
            {
                using (var s = Wmi.Searcher("SELECT * FROM Win32_Printer WHERE Name='" + Wql(name) + "'", 30))
                using (var rs = s.Get())
                    foreach (ManagementObject o in rs)
                        using (o)
                        {
                            found = true;
                            // An already-online printer skips the Put but is still verified below.
                            if (o["WorkOffline"] is bool offline && !offline) { changed = true; break; }
                            o["WorkOffline"] = false;
                            // Put writes the modified WorkOffline property back to WMI.
                            o.Put();
                            changed = true;
                            break;
                        }
            }
            catch (System.Exception ex) { error = ex.Message; }
            // The registry write runs whatever the WMI step did, even when no printer was found or
            // Put threw.
            bool registrySet = TryClearWorkOfflineRegistry(name);
            try
            {
                // A separate query re-reads only WorkOffline, so the check reflects the stored
                // state and not the object just modified.
                using (var s = Wmi.Searcher("SELECT WorkOffline FROM Win32_Printer WHERE Name='" + Wql(name) + "'", 30))
                using (var rs = s.Get())
                    foreach (ManagementObject o in rs)
                        using (o)
                        {
                            // Only a boxed true counts as offline, so a null value reads as
                            // online.
                            online = !(o["WorkOffline"] is bool stillOffline && stillOffline);
                            break;
                        }
            }
            catch (System.Exception ex) { if (error.Length == 0) error = ex.Message; }
            // "Not found" takes precedence, even if the registry value was written.
            if (!found)
                return Tuple.Create(false, L("Không tìm thấy máy in “" + name + "”.", "Printer “" + name + "” not found."));
            if (online)
                return Tuple.Create(true, L("đã bỏ chế độ Offline (đọc lại: Online)", "Offline mode cleared (read back: Online)"));
            // The error is appended only when nothing changed and an error exists. For example, if
            // Put threw "Access denied" and no registry key was opened, the result is "could not
            // clear Offline mode: Access denied".
            return Tuple.Create(false, registrySet
                ? L("vẫn còn Offline sau khi đổi — đã đặt PrinterOnLine=1, có tác dụng sau khi khởi động lại Spooler", "still Offline after the change — PrinterOnLine=1 set, takes effect after the Spooler restarts")
                : L("không bỏ được chế độ Offline", "could not clear Offline mode") + (changed || error.Length == 0 ? "" : ": " + error));
        }

        /// <summary>Đặt PrinterOnLine=1 cho máy in trong registry. Trả false nếu không có khoá hoặc lỗi.</summary>
        private static bool TryClearWorkOfflineRegistry(string name)
        {
            try
            {
                // Opens the printer's key in the CurrentConfig hive for writing. A printer with no
                // such key gives null and returns false.
                using (RegistryKey k = Registry.CurrentConfig.OpenSubKey("System\\CurrentControlSet\\Control\\Print\\Printers\\" + name, true))
                {
                    if (k == null) return false;
                    k.SetValue("PrinterOnLine", 1, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch { return false; }
        }

        // --- Dịch vụ: đọc trạng thái service thật (để chẩn đoán + nút Khởi động Spooler) ---
        /// <summary>
        /// Trả (đang chạy, mô tả gọn) của dịch vụ. Dựa vào Win32_Service.State = "Running".
        /// Mô tả: "Running", hoặc trạng thái lỗi/"NotFound"/"Unknown" (để hiển thị chẩn đoán thật).
        /// </summary>
        public static System.Tuple<bool, string> GetServiceState(string name)
        {
            // Item2 is the start-mode text from ReadService, or "NotFound" or "Unknown (message)".
            // It is not the run state. Only Item1 goes to PrinterServiceControl.IsRunning.
            var s = ReadService(name);
            return System.Tuple.Create(PrinterServiceControl.IsRunning(s.Item1), s.Item2);
        }

        /// <summary>
        /// Trạng thái chạy RAW ("Running"/"Stopped"/"NotFound"/"Unknown") — không suy ra từ chuỗi hiển thị
        /// ("Unknown (...)" là chuỗi khác nên so chuỗi không phát hiện nó).
        /// </summary>
        public static string GetServiceRunState(string name)
        {
            // On a query exception this returns plain "Unknown", while the message is carried only
            // in ReadService's second element.
            return ReadService(name).Item1;
        }
        private static System.ValueTuple<string, string> ReadService(string name)
        {
            try
            {
                // The first matching row is returned. A blank State or StartMode becomes
                // "Unknown", and no row at all gives "NotFound" for both.
                using (var s = Wmi.Searcher("SELECT State, StartMode FROM Win32_Service WHERE Name='" + Wql(name) + "'", 30))
                using (var rs = s.Get())
                    foreach (ManagementObject o in rs)
                        using (o)
                        {
                            string state = ((o["State"] as string) ?? "").Trim();
                            string start = ((o["StartMode"] as string) ?? "").Trim();
                            return System.ValueTuple.Create(state.Length > 0 ? state : "Unknown", start.Length > 0 ? start : "Unknown");
                        }
                return System.ValueTuple.Create("NotFound", "NotFound");
            }
            catch (System.Exception ex) { return System.ValueTuple.Create("Unknown", "Unknown (" + ex.Message + ")"); }
        }

        /// <summary>
        /// Gọi phương thức của Win32_Service (StopService/StartService); trả ReturnValue, 999 nếu không có.
        /// </summary>
        private static uint InvokeServiceMethod(string name, string method)
        {
            // Unlike ReadService, exceptions here propagate to PrinterServiceControl. Only the
            // first matching row is used, and 999 stands for "no row or no ReturnValue".
            using (var s = Wmi.Searcher("SELECT * FROM Win32_Service WHERE Name='" + Wql(name) + "'", 30))
            using (var rs = s.Get())
                foreach (ManagementObject o in rs)
                    using (o)
                    {
                        // StopService and StartService take no in-parameters, so null is passed.
                        var p = o.InvokeMethod(method, null, null);
                        return p != null && p["ReturnValue"] != null ? System.Convert.ToUInt32(p["ReturnValue"]) : 999u;
                    }
            return 999u;
        }

        /// <summary>Progress hook cho các lệnh chờ dịch vụ (service đang xử lý + đã đợi bao nhiêu giây).</summary>
        public static event System.Action<string, int, bool> ServiceWaitTick;

        /// <summary>
        /// The delegates let PrinterServiceControl poll and act on a service without knowing about
        /// WMI. Tick copies the event into a local before invoking it, so an unsubscribe in between
        /// cannot leave it null. Subscriber exceptions are swallowed so they cannot abort a wait.
        /// </summary>
        private static PrinterServiceControl.Ops WmiOps(string name)
        {
            return new PrinterServiceControl.Ops
            {
                ReadState = delegate { return GetServiceRunState(name); },
                InvokeStop = delegate { return InvokeServiceMethod(name, "StopService"); },
                InvokeStart = delegate { return InvokeServiceMethod(name, "StartService"); },
                Tick = delegate(int sec, bool stopping) { try { var t = ServiceWaitTick; if (t != null) t(name, sec, stopping); } catch { } }
            };
        }
        /// <summary>
        /// Blocks until PrinterServiceControl reports the service started or the timeout passes, 30
        /// by default.
        /// </summary>
        public static System.Tuple<bool, string> StartServiceWait(string name, int timeoutSeconds = 30)
        {
            return PrinterServiceControl.Start(name, WmiOps(name), timeoutSeconds);
        }
        public static System.Tuple<bool, string> StopServiceWait(string name, int timeoutSeconds = 30)
        {
            return PrinterServiceControl.Stop(name, WmiOps(name), timeoutSeconds);
        }
        public static System.Tuple<bool, string> RestartServiceWait(string name)
        {
            return PrinterServiceControl.Restart(name, WmiOps(name), 30);
        }
        /// <summary>
        /// Stop variant for the Spooler that lets PrinterServiceControl attempt its recovery path,
        /// with a limit of 30.
        /// </summary>
        private static System.Tuple<bool, string> StopSpoolerOrRecover()
        {
            return PrinterServiceControl.StopOrRecover("Spooler", WmiOps("Spooler"), 30);
        }
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> StartSpoolerAsync()
        {
            // StartServiceWait blocks while polling, so it runs on the pool to keep the caller
            // free.
            return await System.Threading.Tasks.Task.Run(delegate { return StartServiceWait("Spooler"); });
        }

        /// <summary>Đặt Spooler StartType=Automatic (nút + sau sửa "bật nhưng lần sau vẫn tắt"). Best-effort.</summary>
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> SetSpoolerAutomaticAsync()
        {
            return await Task.Run(delegate
            {
                try
                {
                    // Only the first Spooler row is changed. ReturnValue 0 means success, and 999
                    // means the call gave no out-parameters.
                    using (var s = Wmi.Searcher("SELECT * FROM Win32_Service WHERE Name='Spooler'", 30))
                    using (var rs = s.Get())
                        foreach (ManagementObject o in rs)
                            using (o)
                            {
                                ManagementBaseObject p = InvokeChangeStartModeAutomatic(o);
                                uint ret = p != null && p["ReturnValue"] != null ? System.Convert.ToUInt32(p["ReturnValue"]) : 999u;
                                return Tuple.Create(ret == 0,
                                                    ret == 0 ? L("Đã đặt Spooler StartType = Automatic.", "Spooler StartType set to Automatic.")
                                                             : L("Không đặt được StartType (ReturnValue=" + ret.ToString() + ").", "Could not set StartType (ReturnValue=" + ret.ToString() + ")."));
                            }
                    // Reached when the query returned no Spooler row.
                    return Tuple.Create(false, L("Không tìm thấy dịch vụ Spooler.", "Spooler service not found."));
                }
                catch (System.Exception ex) { return Tuple.Create(false, L("Lỗi đặt StartType: ", "Could not set StartType: ") + ex.Message); }
            });
        }
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> RestartSpoolerAsync()
        {
            // The restart polling blocks, so it is moved onto the pool.
            return await Task.Run(delegate { return RestartServiceWait("Spooler"); });
        }

        // --- Nghề thợ 2: hủy job kẹt cụ thể + purge queue + xóa spool rác ---
        /// <summary>Hủy 1 job theo JobIdentifier (job kẹt đầu queue).</summary>
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> CancelJobAsync(string queueName, int jobId)
        {
            // Jobs are scanned in order, and the first one with a matching JobIdentifier is
            // cancelled. A per-job exception, such as a job finishing mid-scan, skips only that
            // job.
            return await Task.Run(delegate
            {
                try
                {
                    using (PrintQueue q = OpenQueue(queueName))
                    {
                        foreach (PrintSystemJobInfo j in q.GetPrintJobInfoCollection())
                            try { if (j.JobIdentifier == jobId) { j.Cancel(); return Tuple.Create(true, L("Đã hủy job #" + jobId + " (" + j.JobName + ").", "Cancelled job #" + jobId + " (" + j.JobName + ").")); } }
                            catch { }
                    }
                    // Reached when no job matched or every matching attempt threw.
                    return Tuple.Create(false, L("Không tìm thấy job #" + jobId + " (có thể đã biến mất).", "Job #" + jobId + " not found (it may be gone)."));
                }
                catch (System.Exception ex) { return Tuple.Create(false, L("Lỗi hủy job: ", "Could not cancel the job: ") + ex.Message); }
            });
        }

        /// <summary>Cancel toàn bộ queue (Purge): dọn sạch mọi job kẹt một lần.</summary>
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> PurgeQueueAsync(string queueName)
        {
            return await Task.Run(delegate
            {
                try
                {
                    // The job count is read before Purge, only for the message. If reading it
                    // fails, the message reports 0 even though the purge still runs.
                    using (PrintQueue q = OpenQueue(queueName)) { int n = 0; try { n = q.NumberOfJobs; } catch { } q.Purge();
                        return Tuple.Create(true, L("Đã xóa toàn bộ hàng đợi (" + n + " job).", "Cleared the whole queue (" + n + " jobs).")); }
                }
                catch (System.Exception ex) { return Tuple.Create(false, L("Lỗi xóa hàng đợi: ", "Could not clear the queue: ") + ex.Message); }
            });
        }

        /// <summary>
        /// Xóa các file job kẹt mồ côi *.SPL / *.SHD trong spool: dừng Spooler → xóa → chạy lại (vì
        /// file đang bị Spooler giữ). Không đụng driver. Thư mục spool gốc, duyệt phẳng.
        /// </summary>
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> ClearSpoolFolderAsync()
        {
            // The order is stop, then delete, then start again, because the Spooler holds the
            // spool files open while running.
            return await Task.Run(delegate
            {
                // still collects delete errors, files left behind and a failed restart. Any entry
                // there makes the result false.
                int deleted = 0; var still = new System.Collections.Generic.List<string>();
                bool stopped = false; System.Tuple<bool, string> rec = null;
                try
                {
                    // stopped is set once the stop call returns, even on failure, so finally
                    // always tries a restart after a stop attempt. If the stop failed, its tuple
                    // is returned, and the restart result is ignored.
                    var stop = StopServiceWait("Spooler");
                    stopped = true;
                    if (!stop.Item1) return stop;
                    string dir = GetSpoolDirectory();
                    // The path is checked both before and after GetFullPath, because normalising
                    // can change it. The reparse-point test refuses a linked folder, so deletion
                    // cannot follow a link elsewhere. Throwing goes to the catch, and finally
                    // still restarts the Spooler.
                    if (!PrinterSpoolerLogic.SpoolDirLooksValid(dir))
                        throw new System.InvalidOperationException(L("Thư mục spool không hợp lệ; chưa xóa tệp nào.", "Invalid spool folder; no files deleted."));
                    dir = System.IO.Path.GetFullPath(dir);
                    if (!PrinterSpoolerLogic.SpoolDirLooksValid(dir) ||
                        (System.IO.Directory.Exists(dir) && (System.IO.File.GetAttributes(dir) & System.IO.FileAttributes.ReparsePoint) != 0))
                        throw new System.InvalidOperationException(L("Thư mục spool không hợp lệ; chưa xóa tệp nào.", "Invalid spool folder; no files deleted."));
                    // A missing folder deletes nothing and is not an error. The result then
                    // depends only on the restart.
                    if (System.IO.Directory.Exists(dir))
                    {
                        // Only the top-level directory is listed, and only .SPL and .SHD files are
                        // deleted. Each failure is recorded as "name: message" and does not stop
                        // the loop.
                        foreach (string f in System.IO.Directory.GetFiles(dir).Where(IsSpoolJobFile))
                            try { System.IO.File.Delete(f); deleted++; }
                            catch (System.Exception ex) { still.Add(System.IO.Path.GetFileName(f) + ": " + ex.Message); }
                        // bỏ qua file đã báo lỗi ở trên — không liệt kê lại
                        foreach (string remaining in System.IO.Directory.GetFiles(dir).Where(IsSpoolJobFile))
                            if (!still.Any(f => f.StartsWith(System.IO.Path.GetFileName(remaining) + ":", System.StringComparison.OrdinalIgnoreCase)))
                                still.Add(System.IO.Path.GetFileName(remaining));
                    }
                }
                catch (System.Exception ex) { return Tuple.Create(false, L("Lỗi dọn thư mục spool: ", "Spool cleanup failed: ") + ex.Message); }
                finally
                {
                    // Restart exceptions are swallowed, which leaves rec null so the next check
                    // reports an unconfirmed restart.
                    if (stopped) try { rec = StartServiceWait("Spooler"); } catch { }
                }
                // Both a failed restart and an exception during restart make the whole cleanup
                // report failure.
                if (rec == null || !rec.Item1)
                    still.Add(rec?.Item2 ?? L("Không xác nhận được Spooler đã chạy lại.", "Could not confirm the Spooler restarted."));
                // For example, 3 files deleted, one locked "00012.SPL" and a good restart give
                // false with "Deleted 3 spool files; incomplete:" followed by that file's line.
                if (still.Count > 0)
                    return Tuple.Create(false, L("Đã xóa " + deleted + " tệp spool; chưa hoàn tất:\n", "Deleted " + deleted + " spool files; incomplete:\n") + string.Join("\n", still));
                return Tuple.Create(true, L("Đã xóa " + deleted + " tệp spool và chạy lại Spooler.", "Deleted " + deleted + " spool files and restarted the Spooler."));
            });
        }
        private static bool IsSpoolJobFile(string path)
        {
            // GetExtension includes the dot, and the comparison ignores case, so ".spl" also
            // matches.
            return string.Equals(System.IO.Path.GetExtension(path), ".SPL", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(System.IO.Path.GetExtension(path), ".SHD", System.StringComparison.OrdinalIgnoreCase);
        }

        // --- Nghề thợ 3: SNMP trên cổng (tắt = hết false-offline trên đa số máy) ---
        /// <summary>Tắt SNMP trên cổng TCP/IP (Win32_TCPIPPrinterPort.SNMPEnabled = false) → chấm trạng thái đúng lại.</summary>
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> SetSnmpOffAsync(string portName)
        {
            return await Task.Run(delegate
            {
                try
                {
                    // SNMP is turned off on the first matching port, and Put writes it back.
                    // Nothing is read back, so success means only that Put did not throw.
                    using (var s = Wmi.Searcher("SELECT * FROM Win32_TCPIPPrinterPort WHERE Name='" + Wql(portName) + "'", 30))
                    using (var rs = s.Get())
                        foreach (ManagementObject o in rs)
                            using (o)
                            { o["SNMPEnabled"] = false; o.Put();
                              return Tuple.Create(true, L("Đã tắt SNMP trên cổng " + portName + " (sửa false-offline).", "Turned off SNMP on port " + portName + " (fixes false offline).")); }
                    // Reached when the query returned no port with that name.
                    return Tuple.Create(false, L("Không tìm thấy cổng " + portName + ".", "Port " + portName + " not found."));
                }
                catch (System.Exception ex) { return Tuple.Create(false, L("Lỗi tắt SNMP: ", "Could not turn off SNMP: ") + ex.Message); }
            });
        }

        // --- Nghề thợ 4: đặt máy in mặc định (post-fix: sửa xong rồi in vẫn nhảy printer khác) ---
        public static async System.Threading.Tasks.Task<System.Tuple<bool, string>> SetDefaultPrinterAsync(string name)
        {
            return await Task.Run(delegate
            {
                try
                {
                    using (var s = Wmi.Searcher("SELECT * FROM Win32_Printer WHERE Name='" + Wql(name) + "'", 30))
                    using (var rs = s.Get())
                        foreach (ManagementObject o in rs)
                            using (o)
                            {
                                // SetDefaultPrinter is invoked on the first matching printer.
                                // ReturnValue 0 means success, and 999 means the call gave no
                                // out-parameters.
                                var p = o.InvokeMethod("SetDefaultPrinter", null, null);
                                uint ret = p != null && p["ReturnValue"] != null ? System.Convert.ToUInt32(p["ReturnValue"]) : 999u;
                                return Tuple.Create(ret == 0,
                                    ret == 0 ? L("Đã đặt “" + name + "” làm máy in mặc định.", "Set “" + name + "” as the default printer.")
                                             : L("Không đặt được mặc định (ReturnValue=" + ret.ToString() + ").", "Could not set the default (ReturnValue=" + ret.ToString() + ")."));
                            }
                    // Reached when no Win32_Printer row matched the name.
                    return Tuple.Create(false, L("Không tìm thấy máy in “" + name + "”.", "Printer “" + name + "” not found."));
                }
                catch (System.Exception ex) { return Tuple.Create(false, L("Lỗi đặt mặc định: ", "Could not set the default: ") + ex.Message); }
            });
        }

        // --- Nghề thợ 5: bỏ chế độ "Windows tự quản lý máy in mặc định" ---
        /// <summary>
        /// Đặt LegacyDefaultPrinterMode=1 (DWORD) trong khoá Windows của người dùng. Trả false nếu không
        /// mở được khoá hoặc lỗi.
        /// </summary>
        public static bool SetLegacyDefaultPrinterMode()
        {
            try
            {
                // The key is opened writable. Null means it could not be opened, and the method
                // returns false without creating it.
                using (var k = OpenUserSubKey(DefaultModeKey, true))
                {
                    if (k == null) return false;
                    // Written as a DWORD of 1. Any exception returns false through the catch
                    // below.
                    k.SetValue("LegacyDefaultPrinterMode", 1, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
