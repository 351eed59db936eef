using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Command-line report without the UI: <c>--headless-report [file]</c> (or
/// <c>--headless-report=file</c>) collects every page's rows (Collector.Collect) and writes them
/// as JSON (ReportRow list) to the file, by default reports\report_yyyyMMdd_HHmmss.json under the
/// data folder. Exit code 0 when written, 1 on failure. Also masks IP addresses in texts shared
/// with support.
/// </summary>
public static partial class HeadlessReport
{
    public const string Flag = "--headless-report";

    public static bool IsRequested(string[]? args)
        => args != null && args.Any(a => a != null && (string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase)
                                                     || a.StartsWith(Flag + "=", StringComparison.OrdinalIgnoreCase)));

    /// <summary>The output file named on the command line: after '=' or the next argument that is not a flag; null when none.</summary>
    public static string? OutputPath(string[]? args)
    {
        if (args == null) return null;
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i] ?? "";
            if (a.StartsWith(Flag + "=", StringComparison.OrdinalIgnoreCase))
            {
                var v = a[(Flag.Length + 1)..].Trim().Trim('"');
                return v.Length > 0 ? v : null;
            }
            if (string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Length && !string.IsNullOrWhiteSpace(args[i + 1]) && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[i + 1].Trim('"') : null;
        }
        return null;
    }

    private static readonly Regex Ipv4 = new(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
    private static readonly Regex Ipv6Candidate = new(@"(?<![0-9A-Za-z:])[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,7}(?:%[0-9A-Za-z]+)?(?![0-9A-Za-z:])", RegexOptions.Compiled);

    /// <summary>Masks IPv4 ("x.x.x.x") and IPv6 ("x:x:x:x") addresses; other text is kept.</summary>
    public static string ScrubIp(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var s = Ipv4.Replace(text, m => m.Value.Split('.').All(o => int.Parse(o) <= 255) ? "x.x.x.x" : m.Value);
        s = Ipv6Candidate.Replace(s, m =>
        {
            var core = m.Value.Split('%')[0];
            return IPAddress.TryParse(core, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 ? "x:x:x:x" : m.Value;
        });
        return s;
    }
}
