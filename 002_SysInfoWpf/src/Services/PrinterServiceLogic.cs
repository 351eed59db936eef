using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// Layer thuần (không Win32/WMI/Process) cho dịch vụ in: lệnh dừng/khởi động qua các hàm được truyền vào, rồi TỰ CHỜ tới trạng thái mong muốn.
/// </summary>
public static class PrinterServiceControl
{
    /// <summary>Trạng thái = không tìm thấy dịch vụ.</summary>
    public const string NotFound = "NotFound";

    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static bool IsRunning(string state) => string.Equals((state ?? "").Trim(), "Running", StringComparison.OrdinalIgnoreCase);
    public static bool IsStopped(string state) => string.Equals((state ?? "").Trim(), "Stopped", StringComparison.OrdinalIgnoreCase);
    public static bool IsNotFound(string state) => string.Equals((state ?? "").Trim(), NotFound, StringComparison.OrdinalIgnoreCase);

    // ───────────────────────────────────────────────────────────────────────────
    //  Thông báo mã lệnh WMI & vòng chờ
    // ───────────────────────────────────────────────────────────────────────────

    /// <summary>Mã trả về (return code) của lệnh <c>Start</c>/<c>Stop</c> WMI → thông báo.</summary>
    public static string ControlMessage(uint rc, bool stopping)
    {
        return rc switch
        {
            0 => stopping ? L("Dừng thành công.", "Stopped successfully.") : L("Khởi động thành công.", "Started successfully."),
            2 => L("Từ chối truy cập — cần quyền admin. Bấm nút “Khởi động lại với quyền Admin”.", "Access denied — admin rights needed. Click “Restart as Admin”."),
            3 => stopping ? L("Không dừng được: còn dịch vụ phụ thuộc đang chạy.", "Could not stop: dependent services are still running.") : L("Không khởi động được: còn dịch vụ phụ thuộc đang chạy.", "Could not start: dependent services are still running."),
            5 => L("Dịch vụ không nhận lệnh lúc này (đang chuyển trạng thái) — thử lại sau vài giây.", "The service is not accepting commands right now (changing state) — try again in a few seconds."),
            6 => L("Dịch vụ không hoạt động.", "The service is not active."),
            10 => L("Dịch vụ đã ở trạng thái đó rồi.", "The service is already in that state."),
            _ => stopping ? L($"Không dừng được dịch vụ (mã {rc}).", $"Could not stop the service (code {rc}).") : L($"Không khởi động được dịch vụ (mã {rc}).", $"Could not start the service (code {rc})."),
        };
    }

    /// <summary>Các thao tác I/O mà <see cref="Start"/>/<see cref="Stop"/>/<see cref="Restart"/> dùng; test có thể thay <see cref="Sleep"/> để không phải chờ thật.</summary>
    public sealed class Ops
    {
        public Func<string?>? ReadState;        // trạng thái hiện tại: Running/Stopped, hay "NotFound"
        public Func<uint>?    InvokeStop;       // lệnh dừng → mã
        public Func<uint>?    InvokeStart;      // lệnh khởi động → mã
        public Action<int, bool>? Tick;         // (giây đã qua, đang dừng?) — phát mỗi giây chẵn trong vòng chờ
        public Action<int>    Sleep = ms => System.Threading.Thread.Sleep(ms);
        public int            PollMs = 500;     // chu kỳ vòng chờ (ms)

        public Ops() { }
    }

    /// <summary>Vòng chờ có giới hạn thời gian — dừng khi <paramref name="reached"/> TRUE hoặc hết thời gian.</summary>
    public static bool WaitFor(Ops ops, Func<string?, bool> reached, int timeoutSeconds, bool stopping)
    {
        // Clamping to 1 keeps a zero or negative PollMs from dividing by zero below.
        int poll = Math.Max(1, ops.PollMs);
        // Iteration count is timeout*1000/poll, with at least one pass. For example, 30 s at 500
        // ms gives 60 reads, and 0 s still gives one read after one poll.
        int iterations = Math.Max(1, timeoutSeconds * 1000 / poll);
        for (int n = 1; n <= iterations; n++)
        {
            // The state is first read only after one poll interval. If Sleep is null, nothing
            // waits and the loop spins through its reads.
            ops.Sleep?.Invoke(poll);
            int elapsed = n * poll / 1000;
            // Tick fires only when the elapsed milliseconds land on a whole second. At 500 ms that
            // is every second pass; at 300 ms it is every 10th pass (3 s).
            if (n * poll % 1000 == 0) ops.Tick?.Invoke(elapsed, stopping);
            // A null ReadState passes null to the predicate, and IsRunning or IsStopped treat null
            // as not reached, so the loop runs to timeout.
            if (reached(ops.ReadState?.Invoke())) return true;
        }
        return false;
    }

    /// <summary>Khởi động: lệnh + chờ tới khi «Đang chạy» (tối đa <paramref name="timeoutSeconds"/> giây).</summary>
    public static Tuple<bool, string> Start(string name, Ops ops, int timeoutSeconds = 30)
    {
        try
        {
            string? state = ops.ReadState?.Invoke();
            // A null or unrecognised state matches neither check, so the start command is still
            // sent.
            if (IsRunning(state)) return Tuple.Create(true, L("Dịch vụ " + name + " đang chạy.", "Service " + name + " is running."));
            if (IsNotFound(state)) return Tuple.Create(false, L("Không tìm thấy dịch vụ " + name + ".", "Service " + name + " not found."));
            uint rc = ops.InvokeStart();
            // Code 10 (already in that state) counts as accepted, but success is still confirmed
            // by waiting for Running.
            if (rc is 0 or 10 && WaitFor(ops, IsRunning, timeoutSeconds, false))
                return Tuple.Create(true, L("Đã khởi động dịch vụ " + name + ".", "Started service " + name + "."));
            return rc is 0 or 10
                ? Tuple.Create(false, L($"Dịch vụ {name} chưa chạy sau {timeoutSeconds} giây chờ.", $"Service {name} is not running after waiting {timeoutSeconds} seconds."))
                : Tuple.Create(false, ControlMessage(rc, false));
        }
        catch (Exception e) { return Tuple.Create(false, L("Lỗi khởi động dịch vụ " + name + ": " + e.Message, "Error starting service " + name + ": " + e.Message)); }
    }

    /// <summary>Dừng: lệnh + chờ tới khi «Dừng». Mã <c>6</c> (không hoạt động) cũng chuyển sang chờ.</summary>
    public static Tuple<bool, string> Stop(string name, Ops ops, int timeoutSeconds = 30)
    {
        try
        {
            string? state = ops.ReadState?.Invoke();
            // NotFound is checked before Stopped, so a missing service is never reported as
            // already stopped.
            if (IsNotFound(state)) return Tuple.Create(false, L("Không tìm thấy dịch vụ " + name + ".", "Service " + name + " not found."));
            if (IsStopped(state)) return Tuple.Create(true, L("Dịch vụ " + name + " đã dừng.", "Service " + name + " is already stopped."));
            uint rc = ops.InvokeStop();
            // Code 6 (not active) is treated like 0: the loop waits for Stopped instead of
            // reporting an error.
            if (rc is 0 or 6 && WaitFor(ops, IsStopped, timeoutSeconds, true))
                return Tuple.Create(true, L("Đã dừng dịch vụ " + name + ".", "Stopped service " + name + "."));
            return rc is 0 or 6
                ? Tuple.Create(false, L($"Dịch vụ {name} chưa dừng sau {timeoutSeconds} giây chờ.", $"Service {name} has not stopped after waiting {timeoutSeconds} seconds."))
                : Tuple.Create(false, ControlMessage(rc, true));
        }
        catch (Exception e) { return Tuple.Create(false, L("Lỗi dừng dịch vụ " + name + ": " + e.Message, "Error stopping service " + name + ": " + e.Message)); }
    }

    /// <summary>Khởi động lại: DỪNG (chờ) + KHỞI ĐỘNG (chờ). Dừng lỗi thì vẫn thử khởi động để dịch vụ không nằm dừng.</summary>
    public static Tuple<bool, string> Restart(string name, Ops ops, int timeoutSeconds = 30)
    {
        var stop = Stop(name, ops, timeoutSeconds);
        // Start is only attempted here after Stop has confirmed Stopped.
        if (stop.Item1) return Start(name, ops, timeoutSeconds);
        // If the service has vanished, starting is pointless and the stop failure is returned as
        // is.
        if (IsNotFound(ops.ReadState?.Invoke())) return stop;
        // After a failed stop, Start usually finds the service still running and returns true
        // without acting. The result is therefore always false, with a "not restarted" note.
        var start = Start(name, ops, timeoutSeconds);
        return Tuple.Create(false, stop.Item2 + " " + (start.Item1
            ? L("Dịch vụ " + name + " vẫn đang chạy (chưa khởi động lại được).", "Service " + name + " is still running (not restarted).")
            : start.Item2));
    }

    /// <summary>Dừng; nếu dừng lỗi thì thử khởi động lại để dịch vụ không bị bỏ ở trạng thái dở dang.</summary>
    public static Tuple<bool, string> StopOrRecover(string name, Ops ops, int timeoutSeconds = 30)
    {
        var stop = Stop(name, ops, timeoutSeconds);
        // A failed stop on an existing service triggers a start attempt so the service is not left
        // half-stopped.
        if (stop.Item1 || IsNotFound(ops.ReadState?.Invoke())) return stop;
        var start = Start(name, ops, timeoutSeconds);
        // The overall result stays false; the start message is appended only when recovery also
        // failed.
        return Tuple.Create(false, stop.Item2 + (start.Item1 ? "" : " " + start.Item2));
    }
}

/// <summary>Phần logic thuần cho chẩn đoán Spooler (trình quản lý hàng đợi in), không gọi API hay I/O.</summary>
public static class PrinterSpoolerLogic
{
    /// <summary>Kết quả gộp của nhiều bước.</summary>
    public enum StepsOutcome { Success, Partial, Failed }

    /// <summary>Mọi bước đạt = <see cref="StepsOutcome.Success"/>, một phần = <see cref="StepsOutcome.Partial"/>, không bước nào đạt = <see cref="StepsOutcome.Failed"/>.</summary>
    public static StepsOutcome CombineSteps(IReadOnlyCollection<bool> steps)
    {
        // A null or empty list, or one with no true entries, is Failed.
        if (steps == null || steps.Count == 0 || !steps.Any(s => s)) return StepsOutcome.Failed;
        return steps.All(s => s) ? StepsOutcome.Success : StepsOutcome.Partial;
    }

    /// <summary>Đọc dữ liệu sự kiện lỗi ứng dụng của spoolsv.exe: [0] tên ứng dụng, [3] module, [6] mã ngoại lệ, [11] đường dẫn module.</summary>
    public static Crash? ParseAppError(DateTime when, IList<string>? data)
    {
        // At least 4 entries are required for index 3; indexes 6 and 11 are optional and stay ""
        // when absent.
        if (data == null || data.Count < 4) return null;
        if (!string.Equals((data[0] ?? "").Trim(), "spoolsv.exe", StringComparison.OrdinalIgnoreCase)) return null;
        var c = new Crash { When = when, Module = (data[3] ?? "").Trim() };
        if (data.Count > 6) c.ExceptionCode = (data[6] ?? "").Trim();
        if (data.Count > 11) c.ModulePath = (data[11] ?? "").Trim();
        // When the module name is empty, it falls back to the file name of the module path.
        if (c.Module.Length == 0 && c.ModulePath.Length > 0) c.Module = System.IO.Path.GetFileName(c.ModulePath);
        return c;
    }

    /// <summary>Module gây lỗi nhiều nhất (rồi gần nhất), ưu tiên module không thuộc Windows (<see cref="IsWindowsDll(string)"/>).</summary>
    public static string TopCulprit(IEnumerable<Crash> crashes)
    {
        // Modules are grouped case-insensitively, ranked by crash count, then by latest crash
        // time.
        var groups = crashes.Where(c => c.Module.Length > 0)
            .GroupBy(c => c.Module, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(x => x.When))
            .ToList();
        // A non-Windows module is preferred even if a Windows DLL crashed more often. The top
        // group is used only when all modules are Windows; with no crashes the result is "".
        return (groups.FirstOrDefault(g => !IsWindowsDll(g.Key)) ?? groups.FirstOrDefault())?.Key ?? "";
    }

    /// <summary>Loại thành phần của hệ thống in.</summary>
    public enum PartKind { Driver, PrintProcessor, PortMonitor, Windows, Unknown }

    /// <summary>Một thành phần: loại, có sẵn của Windows hay không, tên và tệp DLL.</summary>
    public sealed class Component
    {
        public PartKind Kind;
        public bool BuiltIn;
        public string Name = "";
        public string Dll = "";
    }

    /// <summary>Xếp một DLL vào thành phần: trước tiên theo danh sách đã biết, sau đó DLL của Windows, còn lại là không rõ.</summary>
    public static Component Classify(string? dll, IEnumerable<Component> inventory)
    {
        string file = System.IO.Path.GetFileName((dll ?? "").Trim());
        if (file.Length == 0) return new Component { Kind = PartKind.Unknown };
        // Only the file name is compared, so a full path matches an inventory entry. The inventory
        // instance itself is returned, and it wins over the Windows lists.
        var hit = inventory.FirstOrDefault(c => string.Equals(c.Dll, file, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return hit;
        if (IsWindowsDll(file)) return new Component { Kind = PartKind.Windows, Dll = file, Name = file, BuiltIn = true };
        return new Component { Kind = PartKind.Unknown, Dll = file, Name = file };
    }

    /// <summary>DLL thuộc Windows (<see cref="WindowsDlls"/> hoặc <see cref="BuiltInMonitorDlls"/>).</summary>
    public static bool IsWindowsDll(string? dll) =>
        WindowsDlls.Contains((dll ?? "").Trim(), StringComparer.OrdinalIgnoreCase) || BuiltInMonitorDlls.Contains((dll ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

    public static bool IsBuiltInProcessor(string? name) =>
        BuiltInProcessors.Contains((name ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

    public static bool IsBuiltInMonitorDll(string? dll) =>
        BuiltInMonitorDlls.Contains(System.IO.Path.GetFileName((dll ?? "").Trim()), StringComparer.OrdinalIgnoreCase);

    public static readonly string[] BuiltInProcessors = { "winprint" };
    public static readonly string[] BuiltInMonitorDlls =
    {
        "localspl.dll", "tcpmon.dll", "usbmon.dll", "wsdmon.dll", "apmon.dll", "appmon.dll", "fxsmon.dll",
        "pjlmon.dll", "ippmon.dll", "mfpmon.dll", "winprint.dll", "inetpp.dll",
    };
    private static readonly string[] WindowsDlls =
    {
        "ntdll.dll", "kernelbase.dll", "kernel32.dll", "spoolsv.exe", "msvcrt.dll", "ucrtbase.dll",
        "localspl.dll", "win32spl.dll", "printisolationproxy.dll", "rpcrt4.dll", "combase.dll",
    };

    /// <summary>Tên khóa registry dạng «<c>,,máy,máy-in</c>» → «<c>\\máy\máy-in</c>»; sai dạng thì trả chuỗi rỗng.</summary>
    public static string ConnectionToUnc(string? keyName)
    {
        var parts = (keyName ?? "").Split(',');
        // The name must start with two empty fields and have a non-empty server.
        if (parts.Length < 4 || parts[0].Length != 0 || parts[1].Length != 0 || parts[2].Length == 0) return "";
        // Everything after the server is rejoined with commas, so ",,srv,a,b" becomes \\srv\a,b.
        var keeps = string.Join(",", parts.Skip(3));
        return keeps.Length == 0 ? "" : $@"\\{parts[2]}\{keeps}";
    }

    /// <summary>Khóa kết nối máy in mạng mà đường dẫn (<see cref="ConnectionToUnc"/>) không còn trong danh sách máy in.</summary>
    public static List<string> GhostConnections(IEnumerable<string> registryKeys, IEnumerable<string> listedPrinterNames)
    {
        var listed = new HashSet<string>(listedPrinterNames.Select(n => (n ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
        return registryKeys.Where(k =>
        {
            var unc = ConnectionToUnc(k);
            // Keys that do not parse to a UNC path are never reported as ghosts.
            return unc.Length > 0 && !listed.Contains(unc);
        }).ToList();
    }

    /// <summary>Chỉ cho xóa thư mục spool khi mọi lệnh in hiện có đều đã được đồng ý.</summary>
    public static bool CanClearSpoolFolder(IEnumerable<string>? presentJobKeys, ISet<string>? agreedJobKeys)
    {
        // With no agreed set the answer is false, even when there are no jobs. Null present jobs
        // count as none, so any non-null set allows clearing.
        if (agreedJobKeys == null) return false;
        foreach (var k in presentJobKeys ?? Enumerable.Empty<string>())
            if (!agreedJobKeys.Contains(k)) return false;
        return true;
    }

    /// <summary>Thư mục spool hợp lệ: đường dẫn cục bộ có ổ đĩa, không phải gốc ổ đĩa.</summary>
    public static bool SpoolDirLooksValid(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        var d = dir.Trim();
        if (d.StartsWith(@"\\", StringComparison.Ordinal)) return false;   // đường dẫn mạng: từ chối.
        // The path must be a drive letter, a colon, a separator and at least one more character.
        if (d.Length < 4 || d[1] != ':' || (d[2] != '\\' && d[2] != '/')) return false;
        // "C:\\" passes the length check but trims to "C:", so it is rejected.
        return d.TrimEnd('\\', '/').Length > 3;                            // không nhận gốc ổ đĩa «C:\».
    }

    /// <summary>Lấy <c>CatalogFile*</c> trong mục <c>[Version]</c> của tệp <c>.inf</c> (ưu tiên NTamd64 → NT → chung).</summary>
    public static string? CatalogFileFromInf(string? infText)
    {
        if (string.IsNullOrEmpty(infText)) return null;
        bool inVersion = false;
        string? basic = null, nt = null, amd64 = null;
        // Lines keep a trailing '\r' from CRLF; Trim removes it.
        foreach (var raw in infText.Split('\n'))
        {
            // Text from the first ';' onward is dropped as a comment.
            var line = raw.Split(';')[0].Trim();
            // Every section header resets the flag, so only lines inside [Version] count,
            // including a repeated [Version].
            if (line.StartsWith("[")) { inVersion = line.Equals("[Version]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inVersion) continue;
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line.Substring(0, eq).Trim();
            var val = line.Substring(eq + 1).Trim().Trim('"');
            // A later line with the same key overwrites an earlier one.
            if (val.Length == 0 || val.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) continue;   // chỉ nhận tên tệp, không nhận đường dẫn.
            if (key.Equals("CatalogFile", StringComparison.OrdinalIgnoreCase)) basic = val;
            else if (key.Equals("CatalogFile.NT", StringComparison.OrdinalIgnoreCase)) nt = val;
            else if (key.Equals("CatalogFile.NTamd64", StringComparison.OrdinalIgnoreCase)) amd64 = val;
        }
        // Example: with CatalogFile and CatalogFile.NT both present, the NT value is returned.
        return amd64 ?? nt ?? basic;
    }

    /// <summary>Trạng thái chữ ký (chuỗi trạng thái của Authenticode) → <see cref="InfSignature"/>.</summary>
    public static InfSignature ClassifySignature(string? status) => (status ?? "").Trim() switch
    {
        "Valid" => InfSignature.Valid,
        "NotSigned" => InfSignature.Unsigned,
        "HashMismatch" or "NotTrusted" or "NotSupportedFileFormat" or "Incompatible" => InfSignature.Invalid,
        _ => InfSignature.Unknown,
    };

    public enum InfSignature { Valid, Unsigned, Invalid, NoCatalog, Unknown }

    /// <summary>Một lần spoolsv.exe bị lỗi.</summary>
    public sealed class Crash
    {
        public DateTime When;
        public string Module = "";
        public string ModulePath = "";
        public string ExceptionCode = "";
    }
}
