using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>One line written through <see cref="Diag.Log"/>, kept in memory for the log views.</summary>
public sealed class DiagEntry
{
    public DateTime Time { get; init; }
    public string Area { get; init; } = "";
    public string Level { get; init; } = "";
    public string Message { get; init; } = "";
}

/// <summary>A recorded system event (thermal, SMART, self-heal...). While its key stays active,
/// repeated records update the same event instead of adding new ones.</summary>
public sealed class DiagEvent
{
    public DateTime Time { get; init; }
    public string Key { get; init; } = "";
    public string Category { get; init; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Nhật ký chẩn đoán của app: ghi file dưới thư mục dữ liệu (AppPaths.Local) và giữ bản sao trong
/// bộ nhớ. Mọi lỗi của chính nhật ký đều bị nuốt: ghi log không bao giờ làm hỏng app.
/// </summary>
public static class Diag
{
    private const long MaxLogBytes = 2L << 20;        // 2 MB, then the file rolls over to .old
    private const int MaxEntries = 5000;              // in-memory cap, the oldest 1000 are dropped
    private const int MaxEvents = 500;

    private static readonly object _fileLock = new();
    private static readonly object _memLock = new();
    private static readonly List<DiagEntry> _entries = new();
    private static readonly List<DiagEvent> _events = new();
    private static readonly Dictionary<string, DiagEvent> _activeEvents = new(StringComparer.Ordinal);

    /// <summary>Đường dẫn file nhật ký.</summary>
    public static string LogPath
    {
        get
        {
            try { return Path.Combine(AppPaths.Local, "logs", "diag.log"); }
            catch { return Path.Combine(Path.GetTempPath(), "SysInfo_diag.log"); }
        }
    }

    /// <summary>Number of entries held in memory; <see cref="Snapshot"/> returns the same count.</summary>
    public static int Count { get { lock (_memLock) return _entries.Count; } }

    /// <summary>Copy of the logged entries, oldest first.</summary>
    public static IReadOnlyList<DiagEntry> Snapshot() { lock (_memLock) return _entries.ToArray(); }

    /// <summary>Copy of the recorded events, oldest first.</summary>
    public static IReadOnlyList<DiagEvent> EventSnapshot() { lock (_memLock) return _events.ToArray(); }

    /// <summary>Ghi một dòng nhật ký: khu vực, mức (Info/Warn/Error), nội dung và lỗi kèm theo.</summary>
    public static void Log(string area, string level, string message, Exception? ex = null)
    {
        try
        {
            var e = new DiagEntry { Time = DateTime.Now, Area = area ?? "", Level = level ?? "", Message = message ?? "" };
            lock (_memLock)
            {
                if (_entries.Count >= MaxEntries) _entries.RemoveRange(0, 1000);
                _entries.Add(e);
            }
            var sb = new StringBuilder();
            sb.Append(e.Time.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(e.Level).Append("] ")
              .Append(e.Area).Append(": ").Append(e.Message);
            if (ex != null) sb.Append(" | ").Append(Detail(ex));
            Write(sb.ToString());
        }
        catch { /* logging never throws */ }
    }

    /// <summary>Lỗi đã được nuốt có chủ đích: chỉ ghi vào file, không hiện ở nhật ký trên giao diện.</summary>
    public static void Silent(string where, Exception? ex = null)
    {
        try
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [Silent] " + (where ?? "")
                + (ex != null ? " | " + Detail(ex) : "");
            Write(line);
        }
        catch { /* logging never throws */ }
    }

    /// <summary>Short technical reason for the log: innermost useful exception type, message and HRESULT.</summary>
    public static string Reason(Exception? ex)
    {
        try
        {
            if (ex == null) return "";
            var e = Unwrap(ex);
            var msg = (e.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            var s = e.GetType().Name + ": " + msg;
            if (e.HResult != 0 && (e is COMException || e is Win32Exception || e is IOException || e is UnauthorizedAccessException))
                s += " (0x" + e.HResult.ToString("X8") + ")";
            return s;
        }
        catch { return ex?.Message ?? ""; }
    }

    /// <summary>Lý do dễ hiểu để hiện cho người dùng, theo ngôn ngữ đang chọn.</summary>
    public static string UserReason(Exception? ex)
    {
        var (vi, en) = UserReasonBoth(ex);
        bool english;
        try { english = LanguageManager.IsEnglish; } catch { english = false; }
        return english ? en : vi;
    }

    /// <summary>Lý do dễ hiểu cho người dùng, cả hai ngôn ngữ (Vi, En).</summary>
    public static (string Vi, string En) UserReasonBoth(Exception? ex)
    {
        try
        {
            if (ex == null) return ("Lỗi không xác định", "Unknown error");
            var e = Unwrap(ex);
            var msg = (e.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            static string With(string head, string m) => string.IsNullOrEmpty(m) ? head : head + " (" + m + ")";
            switch (e)
            {
                case UnauthorizedAccessException:
                    return (With("Không đủ quyền truy cập", msg), With("Access denied", msg));
                case OperationCanceledException:
                    return ("Đã hủy hoặc quá thời gian chờ", "Cancelled or timed out");
                case TimeoutException:
                    return (With("Quá thời gian chờ", msg), With("Timed out", msg));
                case HttpRequestException:
                    return (With("Không kết nối được máy chủ", msg), With("Could not reach the server", msg));
                case FileNotFoundException fnf:
                    return ("Không tìm thấy tệp: " + (fnf.FileName ?? msg), "File not found: " + (fnf.FileName ?? msg));
                case DirectoryNotFoundException:
                    return (With("Không tìm thấy thư mục", msg), With("Folder not found", msg));
                case PathTooLongException:
                    return (With("Đường dẫn quá dài", msg), With("Path too long", msg));
                case IOException when (e.HResult & 0xFFFF) is 32 or 33:
                    return (With("Tệp đang được chương trình khác sử dụng", msg), With("The file is in use by another program", msg));
                case IOException when (e.HResult & 0xFFFF) is 112 or 39:
                    return (With("Ổ đĩa đã đầy", msg), With("The disk is full", msg));
                case Win32Exception w when w.NativeErrorCode == 1223:
                    return ("Người dùng đã từ chối yêu cầu quyền quản trị", "The administrator prompt was declined");
                case Win32Exception w when w.NativeErrorCode == 5:
                    return (With("Không đủ quyền truy cập", msg), With("Access denied", msg));
                case PlatformNotSupportedException:
                    return (With("Không hỗ trợ trên máy này", msg), With("Not supported on this machine", msg));
                case OutOfMemoryException:
                    return ("Không đủ bộ nhớ", "Out of memory");
            }
            return (msg.Length > 0 ? msg : e.GetType().Name, msg.Length > 0 ? msg : e.GetType().Name);
        }
        catch { return ("Lỗi không xác định", "Unknown error"); }
    }

    /// <summary>Ghi nhận một sự kiện hệ thống. Cùng khóa đang mở thì chỉ cập nhật nội dung.</summary>
    public static void RecordEvent(string key, string category, string message)
    {
        try
        {
            bool isNew;
            lock (_memLock)
            {
                isNew = !_activeEvents.TryGetValue(key ?? "", out var ev);
                if (!isNew)
                {
                    ev!.Message = message ?? "";
                }
                else
                {
                    ev = new DiagEvent { Time = DateTime.Now, Key = key ?? "", Category = category ?? "", Message = message ?? "" };
                    _activeEvents[ev.Key] = ev;
                    if (_events.Count >= MaxEvents) _events.RemoveAt(0);
                    _events.Add(ev);
                }
            }
            if (isNew) Log(category ?? "Event", "Info", message ?? "");
        }
        catch { /* logging never throws */ }
    }

    /// <summary>Đóng sự kiện đang mở; lần ghi sau cùng khóa sẽ thành một sự kiện mới.</summary>
    public static void EndEvent(string key)
    {
        try { lock (_memLock) _activeEvents.Remove(key ?? ""); }
        catch { /* logging never throws */ }
    }

    private static Exception Unwrap(Exception ex)
    {
        var e = ex;
        for (int i = 0; i < 8; i++)
        {
            if (e is AggregateException ag && ag.InnerExceptions.Count == 1 && ag.InnerException != null) e = ag.InnerException;
            else if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            else if (e is TypeInitializationException && e.InnerException != null) e = e.InnerException;
            else break;
        }
        return e;
    }

    private static string Detail(Exception ex)
    {
        var s = Reason(ex);
        var frames = (ex.StackTrace ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(3);
        var st = string.Join(" / ", frames);
        return st.Length > 0 ? s + " @ " + st : s;
    }

    private static void Write(string line)
    {
        try
        {
            lock (_fileLock)
            {
                var path = LogPath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > MaxLogBytes) File.Move(path, path + ".old", true);
                }
                catch { /* rollover is best effort */ }
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { /* logging never throws */ }
    }
}
