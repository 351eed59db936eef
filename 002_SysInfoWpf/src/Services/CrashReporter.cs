using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Records unhandled exceptions that reach App's handlers (AppDomain, unobserved tasks, the UI
/// dispatcher, a failed main window start). Every capture goes to the diagnostic log; a fatal one
/// also writes a crash file under AppPaths.Local\logs. Nothing here throws.
/// </summary>
public static class CrashReporter
{
    private static readonly object _lock = new();

    /// <summary>Folder of the crash files.</summary>
    public static string CrashDir => Path.Combine(AppPaths.Local, "logs", "crashes");

    public static void Capture(Exception? ex, string source, bool isFatal)
    {
        if (ex == null) return;
        try
        {
            Diag.Log("Crash", isFatal ? "Fatal" : "Error",
                "[" + (source ?? "") + "] " + Diag.Reason(ex), ex);
        }
        catch { }
        if (!isFatal) return;
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(CrashDir);
                var path = Path.Combine(CrashDir, "crash_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt");
                File.WriteAllText(path, Format(ex, source, DateTime.Now), Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>Text of one crash file.</summary>
    public static string Format(Exception ex, string? source, DateTime time)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Time: " + time.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("Source: " + (source ?? ""));
        try { sb.AppendLine("Version: " + Assembly.GetExecutingAssembly().GetName().Version); } catch { }
        try { sb.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitProcess ? " x64" : " x86")); } catch { }
        sb.AppendLine();
        sb.AppendLine(ex.ToString());
        return sb.ToString();
    }
}
