using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

/// <summary>
/// Command-line report without the UI: <c>--headless-report [file]</c> (or
/// <c>--headless-report=file</c>) collects every page's rows (Collector.Collect) and writes them
/// as JSON (ReportRow list) to the file, by default reports\report_yyyyMMdd_HHmmss.json under the
/// data folder. Exit code 0 when written, 1 on failure. Also masks IP addresses in texts shared
/// with support.
/// </summary>
public static class HeadlessReport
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

    public static int Run(string[]? args)
    {
        try
        {
            var path = OutputPath(args)
                ?? Path.Combine(AppPaths.Local, "reports", "report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
            path = Path.GetFullPath(path);
            var rows = Collector.Collect().Select(ToReportRow).ToList();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            Diag.Log("Headless", "Info", "Đã xuất báo cáo " + rows.Count + " dòng: " + path);
            try { Console.WriteLine(path); } catch { }
            return 0;
        }
        catch (Exception ex)
        {
            Diag.Log("Headless", "Error", "Xuất báo cáo lỗi: " + Diag.Reason(ex), ex);
            try { Console.Error.WriteLine(ex.Message); } catch { }
            return 1;
        }
    }

    public static ReportRow ToReportRow(InfoRow r) => new()
    {
        Page = r.Page,
        Section = r.Section,
        Icon = r.Icon,
        Field = r.Field,
        Value = r.Value,
        Link = r.IsLink,
        Hi = r.IsHighlight,
        Url = r.Url,
        State = r.EffectiveState,
        Src = r.Source,
        StT = r.StateText,
        Unit = r.UnitText,
        Mono = r.UseMono,
        Temp = r.TempLevel,
        Use = r.UsedPercentage,
    };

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
