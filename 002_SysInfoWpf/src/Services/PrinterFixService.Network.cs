/*
 * Inspects and repairs the local Windows print setup, and installs printers found on the network.
 * Detection methods read the registry, WMI and service state, and return false, zero, null or an
 * empty list when a read fails. Fixes that delete registry data first export the affected key to a
 * timestamped .reg file in BackupDir, and stop before changing anything if that export fails. Undo
 * helpers take the old value back as a string. Network installs try, in order, a Raw/LPR queue
 * with a driver from the Windows store, then IPP, then WSD pairing. Shell and PowerShell calls go
 * through RunCmdAsync and RunPsAsync, with every PowerShell literal built by PsQ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

// Sửa chính sách máy in, dọn cache máy in chia sẻ / cổng thừa (có sao lưu .reg) và cài máy in mạng.
public static partial class PrinterFixService
{
    /// <summary>
    /// Undoes a change to LegacyDefaultPrinterMode using the earlier value passed in as text. A
    /// numeric string such as "1" is written back as DWORD 1. A null or non-numeric string deletes
    /// the value, which restores the state where it was absent.
    /// </summary>
    public static bool RestoreLegacyDefaultPrinterMode(string? old)
    {
        try
        {
            // If the key cannot be opened, the null-forgiving dereference throws, and the catch
            // below turns that into false.
            using var k = OpenUserSubKey(DefaultModeKey, true)!;
            // DeleteValue with false does not throw when the value is already missing.
            if (int.TryParse(old, out int n)) k.SetValue("LegacyDefaultPrinterMode", n, RegistryValueKind.DWord);
            else k.DeleteValue("LegacyDefaultPrinterMode", false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true if the current user has any printer connection, or if any local printer has the
    /// shared attribute bit set.
    /// </summary>
    public static bool UsesPrinterSharing()
    {
        try
        {
            // Connections\<server>,<share> tồn tại => đang dùng máy in chia sẻ
            using (var conn = OpenUserSubKey(@"Printers\Connections", false))
                if (conn != null && conn.SubKeyCount > 0) return true;
            // A missing Printers key yields an empty name array, so the loop runs zero times and
            // the method returns false.
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
            foreach (var n in k?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var pk = k!.OpenSubKey(n);
                // Attributes is a DWORD bit mask. For example, 0x48 & 0x8 = 8, so that printer
                // counts as shared.
                if (pk?.GetValue("Attributes") is int a && (a & 0x8) != 0) return true; // PRINTER_ATTRIBUTE_SHARED
            }
        }
        catch { }
        return false;
    }

    // Thư mục driver x64\3 có nhưng thiếu mscms.dll.
    public static bool MscmsMissing()
    {
        try
        {
            // SpecialFolder.System resolves to the system directory, and the driver path is built
            // beneath it. If the driver folder itself is absent, nothing is reported as missing.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "drivers", "x64", "3");
            return Directory.Exists(dir) && !File.Exists(Path.Combine(dir, "mscms.dll"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts the entries of LanServiceNames whose state lookup failed or reports Disabled. Stopped
    /// or manual services do not count. Example: three names, one Disabled and one failed lookup
    /// gives 2.
    /// </summary>
    public static int LanServicesDown()
        => LanServiceNames.Count(n =>
        {
            var (ok, state) = GetServiceState(n);
            return !ok || string.Equals(state, "Disabled", StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>
    /// Uses an explicit comparison with false, so only a definite "off" result counts as off.
    /// </summary>
    public static bool FirewallSharingOff() => GetFirewallGroupState().Item2 == false;

    // Từ build 26100: cần bật lại các giá trị cho phép truy cập SMB guest nếu còn thiếu.
    public static bool GuestSmbNeeded()
    {
        // Builds before 26100 report no need and skip the registry reads.
        if (Environment.OSVersion.Version.Build < 26100) return false;
        try
        {
            foreach (var (k, name, wanted) in GuestShareItems)
            {
                using var rk = Registry.LocalMachine.OpenSubKey(k);
                var val = rk?.GetValue(name);
                // Any value that is missing, not a DWORD, or different from the wanted number
                // makes the method return true at once. Read errors make it return false.
                if (!(val is int v && v == wanted)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    // ---------- Cache máy in chia sẻ (Client Side Rendering) ----------
    public static int CsrServerCount()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(CsrServersKey);
            // Returns the number of server subkeys under the CSR key, or 0 when the key is absent
            // or unreadable.
            return k?.SubKeyCount ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns (success, message, backup file path). The steps are count, export to .reg, stop the
    /// Spooler, then delete each server subtree. With no cached servers it reports success with no
    /// backup path.
    /// </summary>
    public static async Task<Tuple<bool, string, string?>> ClearCsrCacheAsync()
    {
        int n = CsrServerCount();
        if (n == 0) return Tuple.Create<bool, string, string?>(true, L("Không có cache máy in chia sẻ.", "No shared-printer cache."), null);
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(BackupDir);
        // The file name has one-second resolution, and /y lets reg export overwrite a file of the
        // same name.
        string file = Path.Combine(BackupDir, "PrinterCsr_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
        var (ec, _, er) = await RunCmdAsync($"reg export \"HKLM\\{CsrServersKey}\" \"{file}\" /y", 30000);
        // A failed export returns before the Spooler is stopped or any key is touched. The message
        // includes a shortened part of the error output.
        if (ec != 0) return Tuple.Create<bool, string, string?>(false, L("Không sao lưu được nên không xóa cache. ", "Backup failed, so the cache was not cleared. ") + Tail(er, 200), null);
        // The blocking stop-and-wait runs on the thread pool so the caller is not held while it
        // waits.
        await Task.Run(() => StopServiceWait("Spooler", 30)); // cached printer data is owned mostly by spoolsv
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(CsrServersKey, true);
            // Only the per-server children are deleted; the CSR key itself stays. DeleteSubKeyTree
            // with false does not throw for a child that is already gone.
            foreach (var name in k?.GetSubKeyNames() ?? Array.Empty<string>()) k!.DeleteSubKeyTree(name, false);
            // The third item carries the backup path so the caller can point to or restore the
            // export.
            return Tuple.Create<bool, string, string?>(true, L($"Đã xóa cache {n} máy chủ in chia sẻ (đã sao lưu).", $"Cleared the cache of {n} shared print servers (backed up)."), file);
        }
        catch (Exception ex) { return Tuple.Create<bool, string, string?>(false, L("Không xóa được cache: ", "Could not clear the cache: ") + ex.Message, file); }
    }

    // ---------- Chính sách cô lập driver ----------
    public static int? GetDriverIsolationPolicy()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(PrinterPolicyKey);
            // Only a DWORD value is returned. A missing value or a value of another type reads as
            // null, which this class treats as the default.
            return k?.GetValue(IsolationPolicyValue) is int v ? v : (int?)null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Deletes the isolation policy value and returns its previous number as text in the third
    /// item, which RestoreDriverIsolationPolicy parses back. For example, an old value of 1 comes
    /// back as "1".
    /// </summary>
    public static Tuple<bool, string, string?> ClearDriverIsolationPolicy()
    {
        int? old = GetDriverIsolationPolicy();
        if (old == null) return Tuple.Create<bool, string, string?>(true, L("Chính sách cô lập driver đã ở mặc định.", "Driver isolation policy is already at the default."), null);
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(PrinterPolicyKey, true);
            k?.DeleteValue(IsolationPolicyValue, false);
            return Tuple.Create<bool, string, string?>(true, L($"Đã bỏ {IsolationPolicyValue} = {old} — driver in lại chạy cô lập theo mặc định.", $"Removed {IsolationPolicyValue} = {old} — printer drivers run isolated again by default."), old.ToString());
        }
        catch (Exception ex) { return Tuple.Create<bool, string, string?>(false, L("Không đổi được chính sách cô lập driver: ", "Could not change the driver isolation policy: ") + ex.Message, null); }
    }

    /// <summary>
    /// A null or non-numeric argument returns false without touching the registry. CreateSubKey
    /// recreates the policy key if it has been removed since.
    /// </summary>
    public static bool RestoreDriverIsolationPolicy(string? old)
    {
        if (!int.TryParse(old, out int n)) return false;
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(PrinterPolicyKey)!;
            k.SetValue(IsolationPolicyValue, n, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    }

    // ---------- Cổng TCP/IP thừa ----------
    public static List<string> GetGhostTcpPorts()
    {
        try
        {
            var hosts = new List<string>();
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
                foreach (var n in k?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var pk = k!.OpenSubKey(n);
                    hosts.Add(Convert.ToString(pk?.GetValue("Port")) ?? "");
                }
            using var pk2 = Registry.LocalMachine.OpenSubKey(TcpPortsKey);
            return PrinterFixAllPlan.GhostPorts(pk2?.GetSubKeyNames() ?? Array.Empty<string>(), hosts);
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Exports the TCP port key first, then runs Remove-PrinterPort for each port in turn. A
    /// failure does not stop the loop. Example: three ports with one failure gives ok = false and a
    /// three-line report.
    /// </summary>
    public static async Task<Tuple<bool, string, string?>> RemoveGhostTcpPortsAsync()
    {
        var ghosts = GetGhostTcpPorts();
        if (ghosts.Count == 0) return Tuple.Create<bool, string, string?>(true, L("Không có cổng thừa.", "No leftover ports."), null);
        Directory.CreateDirectory(BackupDir);
        string file = Path.Combine(BackupDir, "PrinterPorts_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
        var (ec, _, er) = await RunCmdAsync($"reg export \"HKLM\\{TcpPortsKey}\" \"{file}\" /y", 30000);
        if (ec != 0) return Tuple.Create<bool, string, string?>(false, L("Không sao lưu được nên không xóa cổng nào. ", "Backup failed, so no port was deleted. ") + Tail(er, 200), null);
        var sb = new StringBuilder(); bool ok = true;
        foreach (var port in ghosts)
        {
            var (c, o, e) = await RunPsAsync("Remove-PrinterPort -Name " + PsQ(port), 60000);
            // ok stays true only if every removal exited with 0.
            ok &= c == 0;
            sb.AppendLine(c == 0 ? L("Đã xóa cổng " + port, "Deleted port " + port)
                : L("Không xóa được cổng " + port + ": ", "Could not delete port " + port + ": ") + Tail(e, 160));
        }
        return Tuple.Create<bool, string, string?>(ok, sb.ToString().TrimEnd(), file);
    }

    // ---------- Đổi kiểu khởi động dịch vụ ----------
    public static async Task<bool> SetServiceStartModeAsync(string name, string wmiStartMode)
    {
        string? arg = PrinterFixAllPlan.ScStartArg(wmiStartMode);
        if (arg == null || string.IsNullOrWhiteSpace(name) || name.Any(ch => !(char.IsLetterOrDigit(ch) || ch is '_' or '-' or '.' or '$')))
            return false;
        // sc syntax needs the space after "start=".
        var (c, _, _) = await RunCmdAsync($"sc config {name} start= {arg}", 30000);
        return c == 0;
    }

    // ---------- Khôi phục bản sao lưu .reg ----------
    public static async Task<bool> ImportBackupRegAsync(string file)
    {
        try
        {
            // Chỉ nhập file nằm trong kho sao lưu tin cậy.
            string full = Path.GetFullPath(file ?? "");
            // The path is made absolute before the trust check, so relative paths and ".."
            // segments are judged by where they finally point. A null argument becomes "", which
            // GetFullPath rejects by throwing, and the catch returns false.
            if (!AdminBackupStore.IsTrustedFile("Printers", full)) return false;
            var (c, _, _) = await RunCmdAsync($"reg import \"{full}\"", 30000);
            return c == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Opens the 64-bit registry view explicitly, so a 32-bit process reads the same keys as a
    /// 64-bit one. DWORD values return directly. Other values are parsed as invariant text: REG_SZ
    /// "2" gives 2, a QWORD 5 gives 5, and "abc" gives null.
    /// </summary>
    private static int? RegInt(string subKey, string name)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(subKey);
            object? v = k?.GetValue(name);
            if (v == null) return null;
            if (v is int i) return i;
            return int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out int n) ? n : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads five Windows Update and driver-search policy values, with null for each one that is
    /// absent, and lets PrinterNetScanLogic build the reason text. An empty string means no block,
    /// which InstallNetworkPrinterAsync relies on.
    /// </summary>
    public static string GetWuDriverBlockReason()
        => PrinterNetScanLogic.WuDriverBlockReason(
            RegInt(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ExcludeWUDriversInQualityUpdate"),
            RegInt(@"SOFTWARE\Microsoft\PolicyManager\current\device\Update", "ExcludeWUDriversInQualityUpdate"),
            RegInt(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", "SearchOrderConfig"),
            RegInt(@"SOFTWARE\Policies\Microsoft\Windows\DriverSearching", "SearchOrderConfig"),
            RegInt(@"SOFTWARE\Policies\Microsoft\Windows\DriverSearching", "DontSearchWindowsUpdate"));

    // Chuỗi PowerShell trong nháy đơn: nhân đôi các dấu nháy, bỏ ký tự điều khiển.
    private static string PsQ(string? s)
    {
        // Builds a single-quoted PowerShell literal. Null becomes ''. Control characters such as
        // newlines are dropped, so a value cannot end the script line. ASCII and typographic
        // single quotes are doubled, because PowerShell treats all of them as quote marks.
        // Example: O'Neil becomes 'O''Neil'.
        var sb = new StringBuilder("'");
        foreach (char ch in s ?? "")
        {
            if (char.IsControl(ch)) continue;
            if (ch is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') sb.Append(ch);
            sb.Append(ch);
        }
        return sb.Append('\'').ToString();
    }

    // ---------- Snapshot hàng đợi (chống trùng theo IP/tên) ----------

    public static async Task<List<PrinterNetScanLogic.ExistingQueue>> GetExistingQueuesForNetScanAsync()
    {
        // Runs two WMI queries on the thread pool. The first maps each TCP/IP port name to its
        // host address. The second lists every printer and joins that address through its port. A
        // failure in either query is logged and the other part still returns, so a failed port
        // query leaves every PortHost empty.
        return await Task.Run(() =>
        {
            // The map ignores case, and a later port with the same name overwrites the earlier
            // one.
            var portHost = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<PrinterNetScanLogic.ExistingQueue>();
            try
            {
                using var sp = Wmi.Searcher("SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort");
                using ManagementObjectCollection mc = sp.Get();
                foreach (ManagementObject p in mc)
                    using (p)
                    {
                        string name = p["Name"] as string ?? "";
                        if (name.Length > 0) portHost[name] = p["HostAddress"] as string ?? "";
                    }
            }
            catch (Exception ex)
            {
                Diag.Log("PrinterNet", "Warn", "Không đọc được cổng TCP/IP: " + Diag.Reason(ex));
            }
            try
            {
                using var sp = Wmi.Searcher("SELECT Name, PortName, DriverName FROM Win32_Printer");
                using ManagementObjectCollection mc = sp.Get();
                foreach (ManagementObject p in mc)
                    using (p)
                    {
                        string port = p["PortName"] as string ?? "";
                        // A printer whose port is not a TCP/IP port gets an empty PortHost. The
                        // WSD flag comes only from the port name.
                        list.Add(new PrinterNetScanLogic.ExistingQueue
                        {
                            Name = p["Name"] as string ?? "",
                            PortName = port,
                            PortHost = portHost.TryGetValue(port, out string? h) ? h : "",
                            DriverName = p["DriverName"] as string ?? "",
                            IsWsd = PrinterFixCore.IsWsdPort(port)
                        });
                    }
            }
            catch (Exception ex)
            {
                Diag.Log("PrinterNet", "Warn", "Không đọc được danh sách máy in: " + Diag.Reason(ex));
            }
            return list;
        });
    }

    public static async Task<List<string>> GetInstalledPrinterDriverNamesAsync()
    {
        // Chạy WMI ngoài UI thread.
        return await Task.Run(() =>
        {
            // WMI driver names have the form "name,version,environment", so "Sample
            // Driver,3,Windows x64" becomes "Sample Driver". The case-insensitive set keeps one
            // entry when the same driver exists for several environments.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = Wmi.Searcher("SELECT Name FROM Win32_PrinterDriver");
                using ManagementObjectCollection mc = searcher.Get();
                foreach (ManagementObject d in mc)
                    using (d)
                    {
                        string n = ((d["Name"] as string) ?? "").Split(',')[0].Trim();
                        if (n.Length > 0) set.Add(n);
                    }
            }
            catch (Exception ex)
            {
                Diag.Log("PrinterNet", "Warn", "Không đọc được driver máy in: " + Diag.Reason(ex));
            }
            return set.ToList();
        });
    }

    public static async Task<NetInstallResult> InstallNetworkPrinterAsync(NetInstallRequest r)
    {
        // QueueName is preset so that early failures still report the name that was asked for.
        var res = new NetInstallResult { QueueName = r?.QueueName ?? "" };
        // A null request takes this branch and is reported as an invalid IP.
        if (r == null || !PrinterNetScanLogic.IsValidIPv4(r.Ip))
        {
            res.Message = L("IP không hợp lệ.", "Invalid IP."); return res;
        }
        if (string.IsNullOrWhiteSpace(r.QueueName))
        {
            res.Message = L("Thiếu tên máy in.", "Printer name missing."); return res;
        }
        // A plan supplied by the caller is used as is; otherwise one is computed from the
        // manufacturer, model and open ports.
        PrinterNetScanLogic.DriverPlan plan = r.Plan
            ?? PrinterNetScanLogic.PlanDriver(r.Manufacturer, r.Model, r.Raw9100, r.Ipp631, r.Lpd515,
                                              null);
        PrinterNetScanLogic.NetPrinterProtocol proto = PrinterNetScanLogic.ChooseProtocol(r.Raw9100, r.Ipp631, r.Lpd515);
        Diag.Log("PrinterNet", "Info", "Cài máy in " + r.Ip + " “" + r.QueueName + "” — "
            + PrinterNetScanLogic.ProtocolLabel(proto) + " · " + plan.Label);
        try
        {
            // The Raw/LPR path runs only when ChooseProtocol picked Raw or Lpr; other protocols go
            // straight to the IPP check.
            if (proto is PrinterNetScanLogic.NetPrinterProtocol.Raw or PrinterNetScanLogic.NetPrinterProtocol.Lpr)
            {
                // 1) Driver có trong kho Windows
                string? driver = null;
                // A driver already installed is used first, with no install step.
                if (plan.InstalledMatches != null && plan.InstalledMatches.Count > 0)
                    driver = plan.InstalledMatches[0];
                if (driver == null && plan.TryNames is { Count: > 0 })
                {
                    // The script tries each candidate name in order and prints "OK:" plus the name
                    // on the first Add-PrinterDriver that succeeds, then stops. Failed names are
                    // skipped silently, and 'END' is printed at the end.
                    var (c, o, _) = await RunPsAsync(
                        "$names = @(" + string.Join(",", plan.TryNames.Select(PsQ)) + ")\nforeach ($n in $names)"
                        + " { try { Add-PrinterDriver -Name $n -ErrorAction Stop; Write-Output ('OK:' + $n); break } catch { } }\n"
                        + "Write-Output 'END'", 240000);
                    // Only the marker line counts, not the exit code. "OK:Sample Driver" gives
                    // "Sample Driver".
                    string? hit = (o ?? "").Split('\n').Select(l => l.Trim())
                        .FirstOrDefault(l => l.StartsWith("OK:", StringComparison.Ordinal));
                    if (hit != null) driver = hit.Substring(3).Trim();
                    Diag.Log("PrinterNet", "Info", "Tìm driver kho Windows cho " + r.Ip + ": " + (driver ?? "không có (" + string.Join(" | ", plan.TryNames) + ")"));
                }
                if (driver != null)
                {
                    // The port name comes from the IP, and the script reuses an existing port of
                    // that name instead of creating a new one.
                    string port = PrinterNetScanLogic.TcpPortName(r.Ip);
                    // Raw printing uses TCP port 9100; LPR uses queue "lp" with byte counting.
                    string portCmd = proto == PrinterNetScanLogic.NetPrinterProtocol.Raw
                        ? "Add-PrinterPort -Name $p -PrinterHostAddress " + PsQ(r.Ip) + " -PortNumber 9100"
                        : "Add-PrinterPort -Name $p -LprHostAddress " + PsQ(r.Ip) + " -LprQueueName " + PsQ("lp") + " -LprByteCounting";
                    // The script throws when the queue name is already taken, which gives a
                    // non-zero exit code, so an existing printer is never replaced.
                    var (ec, eo, ee) = await RunPsAsync(
                        "$p = " + PsQ(port) + "\nif (-not (Get-PrinterPort -Name $p -ErrorAction SilentlyContinue))"
                        + " { " + portCmd + " }\n"
                        + "if (Get-Printer -Name " + PsQ(r.QueueName) + " -ErrorAction SilentlyContinue) { throw '"
                        + L("Tên máy in đã tồn tại", "Printer name already exists") + "' }\n"
                        + "Add-Printer -Name " + PsQ(r.QueueName) + " -DriverName " + PsQ(driver) + " -PortName $p\n'ok'", 120000);
                    if (ec == 0)
                    {
                        res.Ok = true; res.DriverUsed = driver;
                        string lbl = PrinterNetScanLogic.ProtocolLabel(proto);
                        res.Message = L($"Đã cài qua cổng {port} ({lbl}), driver “{driver}”.",
                                        $"Installed on port {port} ({lbl}), driver “{driver}”.");
                        Diag.Log("PrinterNet", "Info", "Cài xong " + r.QueueName + ": " + res.Message);
                        return res;
                    }
                    // Standard error is preferred; standard output is used only when there is no
                    // error text.
                    res.Message = L("Add-Printer lỗi: ", "Add-Printer failed: ") + Tail(ee.Length > 0 ? ee : (eo ?? ""), 300);
                    Diag.Log("PrinterNet", "Warn", "Cài " + r.QueueName + " lỗi: " + res.Message);
                    // Without IPP the failure is final. With IPP the code falls through, and this
                    // message is kept and joined with " · " in front of the IPP messages.
                    if (!r.Ipp631) return res; // có IPP thì thử tiếp đường IPP
                }
            }
            // Also reached when the Raw/LPR path found no driver or the protocol was not Raw or
            // LPR.
            if (r.Ipp631)
            {
                string port = PrinterNetScanLogic.IppUrl(r.Ip, r.IppPath);
                // The script first checks whether Add-Printer has an IppURL parameter. If not, it
                // prints NOIPP and exits 0, so this case is told apart from failure by the marker,
                // not by the exit code.
                var (ec, o, e) = await RunPsAsync(
                   "if (-not (Get-Command Add-Printer).Parameters.ContainsKey('IppURL'))"
                   + " { Write-Output 'NOIPP'; exit 0 }\n"
                   + "if (Get-Printer -Name " + PsQ(r.QueueName) + " -ErrorAction SilentlyContinue) { throw '"
                   + L("Tên máy in đã tồn tại", "Printer name already exists") + "' }\n"
                   + "Add-Printer -Name " + PsQ(r.QueueName) + " -IppURL " + PsQ(port) + "\n'ok'", 180000);
                if (ec == 0 && (o ?? "").Contains("NOIPP"))
                {
                    res.Message = (res.Message.Length > 0 ? res.Message + " · " : "")
                        + L("Windows này chưa hỗ trợ cài IPP tự động (cần Windows 10 21H2+ / Windows 11) — cần driver của hãng.", "This Windows cannot install IPP printers automatically (needs Windows 10 21H2+ / Windows 11) — a vendor driver is needed.");
                    res.NeedVendorDriver = true; return res;
                }
                if (ec == 0)
                {
                    // The driver name reported here is fixed text, not read back from the new
                    // queue.
                    res.Ok = true; res.DriverUsed = "Microsoft IPP Class Driver";
                    res.Message = L($"Đã cài qua IPP {port} (driver Microsoft IPP Class Driver).",
                                    $"Installed over IPP {port} (driver Microsoft IPP Class Driver).");
                    Diag.Log("PrinterNet", "Info", "Cài xong " + r.QueueName + ": " + res.Message);
                    return res;
                }
                res.Message = (res.Message.Length > 0 ? res.Message + " · " : "")
                    + L("Cài IPP lỗi: ", "IPP install failed: ") + Tail(e.Length > 0 ? e : (o ?? ""), 300);
                Diag.Log("PrinterNet", "Warn", "Cài IPP " + r.QueueName + " lỗi: " + res.Message);
                // An IPP failure returns here without trying WSD pairing.
                return res;
            }
            // Reached only when the IPP path did not run and the Raw/LPR path did not return,
            // meaning no usable driver was found.
            string mm = (r.Manufacturer + " " + r.Model).Trim();
            var vendorHint = " " + L("Tải driver trên trang hãng (nút “Tìm driver”), cài xong bấm Cài lại.",
                "Download the driver from the vendor site (“Find driver” button), install it, then click Install again.");
            string wuBlocked = PrinterFixService.GetWuDriverBlockReason();
            // A non-empty block reason skips WSD pairing and sets both NeedVendorDriver and
            // WuBlocked, so the caller can point to the unblock page.
            if (wuBlocked.Length > 0)
            {
                res.NeedVendorDriver = true; res.WuBlocked = true;
                res.Message = L("Không có driver cho " + mm + " trong kho Windows, máy in không hỗ trợ IPP. ",
                                "No driver for " + mm + " in the Windows store and the printer does not support IPP. ")
                            + "Đang bật chặn driver từ Windows Update trong QA98 — tạm mở để cài máy in?"
                            + L(" (" + wuBlocked + ") — mở trang “Chặn driver tự cập nhật” → “🔓 BỎ CHẶN”, bấm Cài lại, cài xong bật chặn lại. Hoặc cài driver của hãng.",
                                " (" + wuBlocked + ") — open the “Block driver auto-update” page → “🔓 UNBLOCK”, click Install again, then block again. Or install the vendor driver.");
                Diag.Log("PrinterNet", "Info", "Bỏ qua ghép WSD cho " + r.Ip + ": Windows Update đang bị chặn tải driver (" + wuBlocked + ").");
                return res;
            }
            r.Progress?.Report(L("Ghép qua Windows (tự tải driver từ Windows Update)…",
                "Pairing through Windows (driver downloads from Windows Update)…"));
            // Task.Run starts the pairing on the thread pool, so its synchronous start does not
            // run on the caller's thread. It gets the timeout, the progress sink, a log callback
            // and the cancellation token.
            PrinterWsdPairing.Result w = await Task.Run(() => PrinterWsdPairing.PairAndWaitAsync(
                r.Ip, WsdPairTimeout, r.Progress,
                m => Diag.Log("PrinterNet", "Info", "[WSD " + r.Ip + "] " + m),
                r.Cancel)).ConfigureAwait(false); // không dính context
            Diag.Log("PrinterNet", "Info", "Ghép WSD " + r.Ip
                + " (thấy WSD khi quét: " + r.Wsd + "): ok=" + w.Ok + " endpoint=" + w.EndpointFound
                + " pair=" + w.PairStatus + " noDriver=" + w.NoDriver + " timeout=" + w.TimedOut
                + " queue=" + w.QueueName + " driver=" + w.DriverName + " · " + w.TotalSeconds.ToString("0") + " s");
            if (w.Ok)
            {
                res.Ok = true; res.ViaWsd = true; res.DriverUsed = w.DriverName;
                res.QueueName = w.QueueName;
                // Đổi sang tên người dùng chọn; nếu tên đã có thì giữ tên Windows đặt.
                if (!w.AlreadyInstalled && !string.Equals(w.QueueName, r.QueueName, StringComparison.OrdinalIgnoreCase))
                {
                    // Renames only a queue that Windows newly created under a different name,
                    // compared without case. If the wanted name is taken, the script prints TAKEN
                    // and exits 0. With no RENAMED marker, the Windows name is kept and logged.
                    var (rc, ro, re) = await RunPsAsync(
                        "if (Get-Printer -Name " + PsQ(r.QueueName) + " -ErrorAction SilentlyContinue) { 'TAKEN'; exit 0 }\n"
                        + "Rename-Printer -Name " + PsQ(w.QueueName) + " -NewName " + PsQ(r.QueueName) + "\n'RENAMED'",
                        60000).ConfigureAwait(false);
                    if (rc == 0 && (ro ?? "").Contains("RENAMED")) res.QueueName = r.QueueName;
                    else Diag.Log("PrinterNet", "Info", "Giữ tên Windows đặt “" + w.QueueName + "”: " + Tail(re.Length > 0 ? re : (ro ?? ""), 200));
                }
                string s = w.TotalSeconds.ToString("0");
                // An already installed printer reuses the pairing's own message. When the final
                // name differs from the Windows name, for example renamed to "Office", a note such
                // as " Name: “Office”." is appended.
                res.Message = (w.AlreadyInstalled ? w.Message
                    : L($"Đã ghép qua Windows (WSD), Windows tự tải driver “{w.DriverName}” từ Windows Update — cổng {w.PortName}, {s} s.",
                        $"Paired through Windows (WSD); Windows downloaded driver “{w.DriverName}” from Windows Update — port {w.PortName}, {s} s."))
                    + (res.QueueName != w.QueueName ? " " + L("Tên: “" + res.QueueName + "”.", "Name: “" + res.QueueName + "”.") : "");
                return res;
            }
            // A cancelled pairing returns with Canceled set and Ok left false.
            if (w.Canceled)
            {
                res.Canceled = true;
                res.Message = L("Đã hủy khi đang ghép WSD — đã gỡ ghép, không để lại cổng / thiết bị.",
                    "Cancelled during WSD pairing — unpaired, no port / device left behind.");
                return res;
            }
            // Every other pairing outcome needs a vendor driver. The message depends on whether a
            // WSD endpoint was found at all or pairing was attempted and failed.
            res.NeedVendorDriver = true;
            if (!w.EndpointFound)
                res.Message = L($"Cần driver của hãng cho {mm} — Windows không có sẵn driver, máy in không hỗ trợ IPP và không ghép được qua WSD ({w.Message}).",
                    $"Vendor driver needed for {mm} — Windows has no built-in driver, the printer does not support IPP and could not be paired over WSD ({w.Message}).") + vendorHint;
            else
                res.Message = L($"Cần driver của hãng cho {mm} — đã thử ghép qua Windows (WSD, {w.PairStatus}): {w.Message} Đã gỡ ghép, không để lại cổng / thiết bị.",
                    $"Vendor driver needed for {mm} — tried pairing through Windows (WSD, {w.PairStatus}): {w.Message} Unpaired, no port / device left behind.") + vendorHint;
            Diag.Log("PrinterNet", "Info", "Không có driver cho " + r.Ip + " (" + mm + "): " + res.Message);
            return res;
        }
        catch (Exception ex)
        {
            // An exception anywhere in the install steps becomes the message with Ok left false,
            // and the full exception goes to the log.
            res.Message = L("Lỗi: ", "Error: ") + ex.Message;
            Diag.Log("PrinterNet", "Warn", "Cài máy in " + r.Ip + " lỗi: " + Diag.Reason(ex), ex);
            return res;
        }
    }

    /// <summary>
    /// The language is checked on every call, so each message follows the current setting when it
    /// is built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private static string Q(string s) => PsQuoting.Quote(s);
}
