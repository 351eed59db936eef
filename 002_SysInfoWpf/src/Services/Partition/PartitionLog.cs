using System.IO;
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// The apply log: one text file per apply session under <see cref="Dir"/> (ApplyLogs), opened by
/// <see cref="Begin"/>, fed line by line and closed by <see cref="End"/>. Lines outside a session
/// go to a file of the day. Writing never throws.
/// </summary>
public static class PartitionLog
{
    private static readonly object _gate = new();
    private static string? _file;

    public static string Dir => Path.Combine(AppPaths.Common, "ApplyLogs");

    public static void Begin(string header)
    {
        lock (_gate)
        {
            _file = Path.Combine(Dir, "apply_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
            Write("=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · " + header);
        }
    }

    public static void Line(string line)
    {
        lock (_gate) Write(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
    }

    public static void End(string footer)
    {
        lock (_gate)
        {
            Write("=== " + DateTime.Now.ToString("HH:mm:ss") + " · " + footer);
            _file = null;
        }
    }

    private static void Write(string text)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var f = _file ?? Path.Combine(Dir, "apply_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            File.AppendAllText(f, text + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception ex) { Diag.Silent("PartitionLog.Write", ex); }
    }
}
