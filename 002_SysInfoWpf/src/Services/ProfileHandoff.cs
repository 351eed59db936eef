using System.IO;
using System.IO.Pipes;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Hands a "--profile" path from a second launch to the running instance over a named pipe of this
/// user's session. The running instance listens; the second launch sends and exits.
/// </summary>
internal static class ProfileHandoff
{
    private static string PipeName => "EVVOVO.VALROLIO.LapCheck.Profile." + Environment.UserName;
    /// <summary>A path longer than this is not a profile path.</summary>
    private const int MaxChars = 4096;
    private static int _listening;

    /// <summary>Sends the path to the running instance; false when none answered within <paramref name="timeoutMs"/>.</summary>
    public static bool TrySend(string? path, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            var bytes = Encoding.UTF8.GetBytes(path);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception ex) { Diag.Silent("ProfileHandoff.send", ex); return false; }
    }

    /// <summary>Starts listening once (background thread); each received path goes to <paramref name="onPath"/>.</summary>
    public static void Listen(Action<string> onPath)
    {
        if (onPath == null || Interlocked.Exchange(ref _listening, 1) == 1) return;
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var buf = new char[MaxChars + 1];
                    int n = reader.ReadBlock(buf, 0, buf.Length);
                    var path = new string(buf, 0, n).Trim().Trim('"');
                    if (n <= MaxChars && path.Length > 0) onPath(path);
                }
                catch (Exception ex)
                {
                    Diag.Silent("ProfileHandoff.listen", ex);
                    Thread.Sleep(1000);
                }
            }
        }) { IsBackground = true, Name = "ProfileHandoff" };
        t.Start();
    }
}
