using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SysInfoWpf.Services.AutoUpdate;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    // Facade mỏng của tính năng Tự cập nhật nền: ghép phần tích hợp Windows
    // (Task Scheduler, pin winget, điểm phục hồi hệ thống, thông báo) quanh phần
    // logic thuần của namespace AutoUpdate.
    //   - Ghi cấu hình task CHỈ bằng XML + `schtasks /Create /XML ...`; không build
    //     Arguments / WorkingDirectory bằng string concat.
    //   - KHÔNG đăng ký task khi app không phải admin, hoặc khi exe nằm trong thư mục
    //     mà tài khoản thường có quyền sửa (Downloads...).
    static class AutoUpdateService
    {
        /// <summary>
        /// QueryFailed means the task could not be read, so Registered is then unknown rather than
        /// false. LastRun, NextRun and LastResult are null when Task Scheduler reports no real
        /// date.
        /// </summary>
        public sealed class TaskStatus
        {
            public bool Registered;
            public DateTime? LastRun;
            public DateTime? NextRun;
            public int? LastResult;
            public bool Enabled;
            public bool QueryFailed;
            /// <summary>XML thực tế của task đang có (rỗng nếu chưa đăng ký) - để so
            /// sánh đường dẫn / tham số khi phát hiện EVVOVO đã được đổi chỗ.</summary>
            public string Xml = "";
        }

        private static (string vi, string en) Bi(string vi, string en) => (vi, en);
        private static (bool ok, string vi, string en) R(bool ok, (string vi, string en) t)
            => (ok, t.vi, t.en);

        public static string StorePath => AutoUpdateStore.DefaultPath;
        public static AutoUpdateStore LoadStore() => AutoUpdateStore.Load(StorePath);

        /// <summary>Sửa cài đặt QUA kho bền dùng chung: đọc-sửa-ghi nằm dưới cùng một
        /// mutex liên tiến trình nên chỉnh TRONG LÚC tiến trình ban đêm chạy không
        /// mất tùy chọn.
        /// Trả (đã_lưu, kho): đã_lưu=false => lần sau tự ghi lại. Thay cho
        /// LoadStore-rồi-Save, vốn CẦM BẢN CŨ HƠN trong RAM rồi ghi đè tiến trình nền.</summary>
        public static (bool saved, AutoUpdateStore store) TryUpdate(Action<AutoUpdateStore> change)
            => AutoUpdateStore.Update(StorePath, change, "Local\\EVVOVO.VALROLIO.AutoUpdateStore", TimeSpan.FromSeconds(5));

        /// <summary>
        /// The saved flag is dropped here. Callers that need to know whether the write landed
        /// should use TryUpdate.
        /// </summary>
        public static AutoUpdateStore Update(Action<AutoUpdateStore> change) => TryUpdate(change).store;

        /// <summary>
        /// The full path under the system directory is used, so the PATH search does not choose
        /// which schtasks.exe runs.
        /// </summary>
        private static string Schtasks => Path.Combine(Environment.SystemDirectory, "schtasks.exe");

        // ---- Tác vụ lịch ----

        /// <summary>Đọc trạng thái task qua COM Schedule.Service. Không đọc được (khác
        /// với "không tìm thấy") thì đánh dấu QueryFailed.</summary>
        public static TaskStatus QueryTask()
        {
            var qs = new TaskStatus();
            dynamic svc = null, folder = null, task = null;
            try
            {
                var svcType = Type.GetTypeFromProgID("Schedule.Service");
                if (svcType == null) return qs;
                svc = Activator.CreateInstance(svcType);
                svc.Connect();
                folder = svc.GetFolder("\\");
                task = folder.GetTask("EVVOVO Auto Update");
                qs.Registered = true;
                qs.Xml = (string)task.Xml ?? "";
                qs.Enabled = (bool)task.Enabled;
                DateTime lastRun = (DateTime)task.LastRunTime;
                DateTime nextRun = (DateTime)task.NextRunTime;
                int lastResult = (int)task.LastTaskResult;
                // Task Scheduler reports a placeholder date when the task has never run or has no
                // next run. Any date before 2000 is treated as absent, and LastResult is kept only
                // together with a real LastRun.
                if (lastRun.Year >= 2000) { qs.LastRun = lastRun; qs.LastResult = lastResult; }
                if (nextRun.Year >= 2000) { qs.NextRun = nextRun; }
            }
            catch (Exception ex) when (AutoUpdateSession.IsTaskNotFound(ex.HResult))
            {
                // The task name was looked up and not found, so this is a definite "not
                // registered". It differs from the generic failure below, which also sets
                // QueryFailed.
                qs.Registered = false;
            }
            catch (Exception ex)
            {
                // Không đọc được (quyền/COM/máy quá tải) => KHÔNG thể kết luận là
                // chưa đăng ký (nếu lỡ có thì sẽ tạo bản trùng) và cũng không thể
                // báo Bật thật.
                qs.Registered = false;   // chưa xác định được
                qs.QueryFailed = true;
                Diag.Log("AutoUpdate", "Warn", "doc task loi 0x" + ex.HResult.ToString("X8"), ex);
            }
            finally
            {
                // The COM objects are released in the reverse order they were obtained. Entries
                // that were never assigned are skipped, and a release error cannot escape the
                // finally block.
                foreach (var o in new object[] { task, folder, svc })
                    if (o != null && Marshal.IsComObject(o))
                        try { Marshal.FinalReleaseComObject(o); } catch { }
            }
            return qs;
        }

        /// <summary>Ghi XML task. Chỉ gọi qua <c>schtasks /Create /XML ...</c>, không
        /// build Arguments bằng concat.</summary>
        public static (bool ok, string vi, string en) Register(AutoUpdateSettings s)
        {
            // Both gates run before any XML is written. Without admin rights or a trusted exe
            // folder, no highest-privilege task is ever created.
            if (!ElevationService.IsElevated)
                return R(false, Bi("Cần mở EVVOVO bằng quyền Admin để bật tự cập nhật nền.",
                                   "Run EVVOVO as administrator to turn on background updates."));

            string exe = Environment.ProcessPath ?? "";
            if (!ExeInTrustedFolder(exe))
                return R(false, Bi("EVVOVO đang chạy từ thư mục mà tài khoản thường sửa được (VD bản Portable trong Downloads) - không đăng ký tác vụ quyền cao nhất. Hãy cài EVVOVO vào Program Files rồi bật lại.",
                                   "EVVOVO is running from a folder that standard users can change (for example a Portable copy in Downloads) - the highest-privilege task was not registered. Install EVVOVO to Program Files and turn it on again."));

            try
            {
                string userId = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                // The task runs as the current user and starts from today's date. DailyMinutes and
                // AllowOnBattery come straight from settings.
                string xml = AutoUpdateTaskXml.Build(exe, userId, s.DailyMinutes,
                                                     s.AllowOnBattery, DateTime.Today);

                // /F overwrites an existing task of the same name, so re-registering replaces it
                // rather than failing. schtasks gets 30 seconds.
                var tmp = SecureTaskXmlFile.Use("autoupdate-task-", xml, file =>
                    AppCenterService.Runner.Run(Schtasks,
                        new[] { "/Create", "/TN", "EVVOVO Auto Update", "/XML", file, "/F" },
                        30_000, true));
                Diag.Log("AutoUpdate", tmp.Ok ? "Info" : "Warn", "schtasks /Create exit " + tmp.ExitCode + " " + (tmp.Out + tmp.Err).Trim());
                return tmp.Ok
                    ? R(true, Bi("Đã đăng ký tác vụ tự cập nhật.", "The update task is registered."))
                    : R(false, Bi($"Không đăng ký được tác vụ (mã {tmp.ExitCode}).",
                                  $"Could not register the task (code {tmp.ExitCode})."));
            }
            catch (Exception ex)
            {
                Diag.Log("AutoUpdate", "Warn", "dang ky task", ex);
                return R(false, Bi("Không đăng ký được tác vụ (chi tiết trong nhật ký chẩn đoán).",
                                   "Could not register the task (details in the diagnostic log)."));
            }
        }

        /// <summary>EVVOVO phải chạy từ thư mục mà tài khoản thường không ghi được thì
        /// mới cho nâng lên admin. Tái dùng phép kiểm thư mục tin cậy của Cập nhật app.</summary>
        internal static bool ExeInTrustedFolder(string exe)
            => !string.IsNullOrEmpty(exe) && File.Exists(exe)
                && UpdateService.IsTrustedContainer(Path.GetDirectoryName(exe), false);

        public static bool Unregister()
        {
            var qs = QueryTask();
            // Delete is skipped only when the task is known to be absent. If the query failed,
            // delete is still attempted, because the task may exist.
            if (!qs.Registered && !qs.QueryFailed) return true;
            var tmp = AppCenterService.Runner.Run(Schtasks,
                new[] { "/Delete", "/TN", "EVVOVO Auto Update", "/F" },
                30_000, true);
            Diag.Log("AutoUpdate", tmp.Ok ? "Info" : "Warn", "schtasks /Delete exit " + tmp.ExitCode);
            return tmp.Ok;
        }

        /// <summary>Mỗi lần mở app: tự ghi lại task khi chưa đăng ký hoặc khác cấu
        /// hình mong muốn. Chỉ unregister khi đã đọc được task; đọc lỗi thì không
        /// đụng tới.</summary>
        public static void EnsureRegisteredIfEnabled()
        {
            try
            {
                var settings = LoadStore().Settings;
                var qs = QueryTask();
                // Nothing is registered or removed when the task cannot be read. Registering blind
                // could create a duplicate, and removing blind could delete a working task.
                if (qs.QueryFailed)
                {
                    Diag.Log("AutoUpdate", "Warn", "khong doc duoc task => khong dang ky / go lai");
                    return;
                }
                if (!settings.Enabled)
                {
                    // Tính năng đã tắt: chỉ gỡ task còn sót khi phiên này có quyền Admin.
                    if (qs.Registered && ElevationService.IsElevated) Unregister();
                    return;
                }

                // Task trỏ vào exe trong thư mục mà user thường sửa được => gỡ,
                // rồi ghi lại bên dưới.
                var info = AutoUpdateTaskXml.Parse(qs.Xml);
                // A task whose target exe no longer exists is not removed here. Only an existing
                // exe outside a trusted folder triggers removal, and only with admin rights.
                if (qs.Registered && info != null && File.Exists(info.Command)
                    && !ExeInTrustedFolder(info.Command) && ElevationService.IsElevated)
                {
                    Diag.Log("AutoUpdate", "Warn", "task tro vao exe o thu muc khong an toan => go");
                    Unregister();
                    // Clearing info stops the removed task's settings from being compared as if
                    // that task were still current.
                    info = null;
                }
                if (AutoUpdateTaskXml.Matches(info, Environment.ProcessPath ?? "",
                                              settings.DailyMinutes, settings.AllowOnBattery))
                    return;

                // The elevation check comes after the match test. A correct task needs no rights
                // and is left alone, while a missing or wrong task is only logged until an admin
                // session runs.
                if (!ElevationService.IsElevated)
                {
                    Diag.Log("AutoUpdate", "Warn", "task thieu / sai nhung chua co quyen Admin => chua dang ky lai");
                    return;
                }
                var reg = Register(settings);
                Diag.Log("AutoUpdate", "Info", (qs.Registered ? "dang ky lai task (sai cau hinh)" : "dang ky lai task (bi xoa)") + " ok=" + reg.ok);
            }
            catch (Exception ex) { Diag.Silent("AutoUpdate.Ensure", ex); }
        }

        // ---- Nhắc hệ thống phục hồi ----

        /// <summary>Có bật System Protection trên phân vùng Windows không (3.23) - thiếu
        /// nó thì CreateRestorePoint không có việc gì mà làm.</summary>
        public static bool SystemProtectionOn()
        {
            try
            {
                // The root "C:\" becomes "C:", which is then searched as "(C%3A)" inside the SPP
                // client entries. "C:\" is the fallback when no root can be found.
                string sys = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
                using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // System Restore bị Policy tắt => không có điểm mới;
                    // người dùng phải biết vì sao.
                    using (var pol = hk.OpenSubKey(
                        @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore", false))
                    {
                        // Only a DWORD equal to 1 counts as disabled by policy. A missing key or
                        // any other value falls through to the SPP check.
                        if (pol?.GetValue("DisableSR") is int disabled && disabled == 1)
                            return false;
                    }
                    using (var srum = hk.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients", false))
                    {
                        // A missing key or a value that is not a multi-string means protection is
                        // reported off.
                        if (srum?.GetValue(
                                "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}") is string[] v)
                            return v.Any(x => x.IndexOf("(" + sys.Replace(":", "%3A") + ")",
                                                        StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                    return false;
                }
            }
            catch (Exception ex) { Diag.Silent("AutoUpdate.SystemProtection", ex); return false; }
        }

        // Chỉ lấy đúng ba cột cần dùng, không SELECT *.
        public static List<RestorePointInfo> ListRestorePoints()
        {
            var list = new List<RestorePointInfo>();
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher(
                    @"root\default", "SELECT SequenceNumber, CreationTime, Description FROM SystemRestore"))
                    foreach (System.Management.ManagementObject mo in s.Get())
                        using (mo)
                        {
                            var item = new RestorePointInfo
                            {
                                Sequence = Convert.ToInt64(mo["SequenceNumber"]),
                                Description = mo["Description"] as string ?? ""
                            };
                            // CreationTime is a WMI datetime string converted to UTC. When it is
                            // empty, CreatedUtc keeps its default.
                            if (mo["CreationTime"] is string ct && ct.Length > 0)
                                item.CreatedUtc = System.Management.ManagementDateTimeConverter
                                    .ToDateTime(ct).ToUniversalTime();
                            list.Add(item);
                        }
            }
            catch (Exception ex) { Diag.Silent("AutoUpdate.ListRestorePoints", ex); }
            return list;
        }

        public static bool CreateRestorePoint(string description)
        {
            try
            {
                // Namespace root\default cố định, chỉ đường dẫn lớp là động.
                using (var mc = new System.Management.ManagementClass(
                    new System.Management.ManagementScope(@"\\.\root\default"),
                    new System.Management.ManagementPath("SystemRestore"), null))
                using (var inParams = mc.GetMethodParameters("CreateRestorePoint"))
                {
                    inParams["Description"] = description;
                    inParams["RestorePointType"] = 0u;     // APPLICATION_INSTALL
                    inParams["EventType"] = 100u;          // BEGIN_SYSTEM_CHANGE
                    using (var outParams = mc.InvokeMethod("CreateRestorePoint", inParams, null))
                    {
                        // A missing out-parameter object or ReturnValue becomes 1. Only an
                        // explicit 0 counts as success.
                        uint rc = Convert.ToUInt32(outParams?["ReturnValue"] ?? 1u);
                        Diag.Log("AutoUpdate", rc == 0 ? "Info" : "Warn", "CreateRestorePoint tra " + rc);
                        return rc == 0;
                    }
                }
            }
            catch (Exception ex) { Diag.Log("AutoUpdate", "Warn", "CreateRestorePoint", ex); return false; }
        }

        /// <summary>Không cứng "winget.exe" - dùng chung WingetLocator của toàn app.</summary>
        private static string WingetExe => WingetLocator.Find();

        /// <summary>(các pin hiện có theo winget, đọc được hay không).</summary>
        public static (List<WingetPin> pins, bool ok) PinList()
        {
            var tmp = AppCenterService.Runner.Run(WingetExe, AutoUpdatePolicy.PinListArgs(),
                60_000, true);
            // ok means winget started and did not time out within 60 seconds. A non-zero exit code
            // alone does not mark the list unreadable.
            return (AutoUpdatePolicy.ParsePinList(tmp.Out), tmp.Started && !tmp.TimedOut);
        }

        public static (bool ok, bool externalKept) SyncPin(string wingetId, AppPolicy desired)
        {
            // The id is checked before it reaches winget arguments. An unsafe id returns failure
            // without listing pins.
            if (!WingetLogic.IsSafeId(wingetId)) return (false, false);
            var (pins, listed) = PinList();
            if (!listed) return (false, false);     // không đọc được pin => không tác động
            var cur = AutoUpdatePolicy.IndexPins(pins).TryGetValue(wingetId, out var pin)
                ? pin.Kind : PinKind.None;
            var store = LoadStore();
            // A pin counts as ours only if the recorded kind equals the current kind. A pin
            // someone changed outside EVVOVO is treated as external, even for an id we once
            // pinned.
            bool owned = store.OwnedPins.TryGetValue(wingetId, out var o) && o == cur;
            var plan = AutoUpdatePolicy.PinPlan(desired, cur, owned);
            // An external pin is left untouched and the store is not changed. The result reports
            // success with externalKept set.
            if (plan.Contains(PinStep.KeepExternal)) return (true, true);

            bool all = true;
            foreach (var step in plan)
            {
                string[] args = step switch
                {
                    PinStep.Remove => AutoUpdatePolicy.PinRemoveArgs(wingetId),
                    PinStep.AddBlocking => AutoUpdatePolicy.PinAddArgs(wingetId, true),
                    PinStep.AddPinning => AutoUpdatePolicy.PinAddArgs(wingetId, false),
                    _ => null
                };
                if (args == null) continue;
                var tmp = AppCenterService.Runner.Run(WingetExe, args, 60_000, true);
                Diag.Log("AutoUpdate", tmp.Ok ? "Info" : "Warn",
                         "winget pin " + step + " " + wingetId + " exit " + tmp.ExitCode);
                all &= tmp.Ok;
                // Steps stop at the first failure, so later steps never run on top of a failed
                // one.
                if (!tmp.Ok) break;
            }
            var now = AutoUpdatePolicy.PinFor(desired);
            // OwnedPins changes only when every step succeeded. After a failure the old record is
            // kept. An empty plan counts as success and still records the desired kind.
            Update(s =>
            {
                if (all && now != PinKind.None) s.OwnedPins[wingetId] = now;
                else if (all) s.OwnedPins.Remove(wingetId);
            });
            return (all, false);
        }

        // ---- Điều kiện máy ----

        /// <summary>(onAc, percent). Không có pin => (false, null).</summary>
        public static (bool onAc, int? percent) ReadBattery()
        {
            try
            {
                var ps = System.Windows.Forms.SystemInformation.PowerStatus;
                // Windows báo không có pin => không khẳng định là đang cắm điện.
                bool unknown = ps.BatteryChargeStatus.HasFlag(
                    System.Windows.Forms.BatteryChargeStatus.NoSystemBattery);
                // With no system battery, neither AC power nor a percentage is claimed.
                if (unknown) return (false, null);
                float p = ps.BatteryLifePercent;            // 0..1 hoặc -1
                // A value of 0.456 gives 46. The -1 "unknown" value, or anything else outside
                // 0..1, gives null.
                int? pct = (p >= 0f && p <= 1f) ? (int?)Math.Round(p * 100f) : null;
                return (ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online, pct);
            }
            catch (Exception ex) { Diag.Silent("AutoUpdate.Battery", ex); return (false, null); }
        }

        public static bool IsMetered()
        {
            try
            {
                var p = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
                // With no internet profile, for example when offline, the connection is reported
                // as not metered.
                if (p == null) return false;
                var c = p.GetConnectionCost();
                var t = c.NetworkCostType;
                // Fixed or variable plans count as metered, and so does roaming or being over the
                // data limit, even on an unrestricted plan.
                return t == Windows.Networking.Connectivity.NetworkCostType.Fixed
                    || t == Windows.Networking.Connectivity.NetworkCostType.Variable
                    || c.Roaming || c.OverDataLimit;
            }
            catch (Exception ex) { Diag.Silent("AutoUpdate.Metered", ex); return false; }
        }

        /// <summary>Đường dẫn module của các tiến trình đang chạy (để kiểm 3.15 - app
        /// của ta có chạy từ thư mục mục tiêu không). Đọc MainModule phải có quyền;
        /// tiến trình không đọc được thì bỏ qua (không được tính là "đang chạy").</summary>
        public static List<string> RunningProcessPaths()
        {
            var list = new List<string>();
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    // Processes whose module cannot be read, such as protected or exited ones, are
                    // skipped. Each Process is disposed either way.
                    try { var m = p.MainModule?.FileName; if (!string.IsNullOrEmpty(m)) list.Add(m); }
                    catch { }
                }
            return list;
        }

        // ---- Thư mục cài của app ----

        /// <summary>Các thư mục cài có thể của một app (3.15): uninstall registry
        /// (64/32/HKCU), InstallLocation + thư mục CHỨA DisplayIcon.</summary>
        public static List<string> InstallDirs(string displayName, string publisher)
        {
            var dirs = new List<string>();
            // A blank display name returns an empty list without touching the registry.
            if (string.IsNullOrWhiteSpace(displayName)) return dirs;
            var roots = new[]
            {
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.CurrentUser, RegistryView.Registry64)
            };
            foreach (var (hive, view) in roots)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (var uninst = baseKey.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false))
                    {
                        if (uninst == null) continue;
                        foreach (var name in uninst.GetSubKeyNames())
                        {
                            try
                            {
                                using (var k = uninst.OpenSubKey(name, false))
                                {
                                    string dn = k?.GetValue("DisplayName") as string ?? "";
                                    // DisplayName is matched case-insensitively against the
                                    // trimmed name as a prefix. The publisher, when given, only
                                    // has to appear somewhere in Publisher.
                                    if (!dn.StartsWith(displayName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                                    if (!string.IsNullOrWhiteSpace(publisher))
                                    {
                                        string pub = k.GetValue("Publisher") as string ?? "";
                                        if (pub.IndexOf(publisher, StringComparison.OrdinalIgnoreCase) < 0)
                                            continue;
                                    }
                                    if (k.GetValue("InstallLocation") is string loc
                                        && loc.Trim().Length > 0)
                                        dirs.Add(loc.Trim().Trim('"'));
                                    if (k.GetValue("DisplayIcon") is string icon
                                        && icon.Trim().Length > 0)
                                    {
                                        var ip = icon.Trim().Trim('"');
                                        int comma = ip.LastIndexOf(',');    // "path,index"
                                        // The ",index" suffix is cut only when the comma comes
                                        // after position 2, so "C:\app\x.exe,0" gives
                                        // "C:\app\x.exe".
                                        if (comma > 2) ip = ip.Substring(0, comma).Trim('"');
                                        try
                                        {
                                            string d = Path.GetDirectoryName(ip);
                                            if (!string.IsNullOrEmpty(d)) dirs.Add(d);
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex) { Diag.Silent("AutoUpdate.InstallDirs", ex); }
            }
            // The same folder found through several hives or values appears once, compared
            // case-insensitively.
            return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---- Thông báo ----

        /// <summary>Balloon trên khay: STA thread riêng, icon của EVVOVO lấy từ exe,
        /// giữ khoảng 8 giây. Chờ tối đa 15 giây nên phải gọi ngoài UI thread.</summary>
        public static void ShowToast(string title, string body)
        {
            var th = new Thread(() =>
            {
                try
                {
                    System.Drawing.Icon icon = null;
                    // If the exe icon cannot be extracted, the stock information icon is used
                    // instead.
                    try { icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? ""); }
                    catch { }
                    using (var ni = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = icon ?? System.Drawing.SystemIcons.Information,
                        Text = "EVVOVO",
                        Visible = true
                    })
                    {
                        ni.ShowBalloonTip(10_000, title, body,
                                          System.Windows.Forms.ToolTipIcon.Info);
                        // The loop pumps messages for 8 seconds while the balloon asks for 10. The
                        // icon is hidden and disposed when the loop ends.
                        var until = DateTime.UtcNow.AddSeconds(8);   // giữ tới khi balloon đóng
                        while (DateTime.UtcNow < until)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            Thread.Sleep(100);
                        }
                        ni.Visible = false;
                        icon?.Dispose();
                    }
                }
                catch (Exception ex) { Diag.Silent("AutoUpdate.Toast", ex); }
            })
            { IsBackground = false, Name = "EVVOVO.AutoUpdate.Toast" };
            // NotifyIcon and DoEvents need an STA thread with its own message loop.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            // The caller waits up to 15 seconds. Because IsBackground is false, the process still
            // stays alive until the toast thread finishes, even after the wait times out.
            th.Join(TimeSpan.FromSeconds(15));
        }
    }
}
