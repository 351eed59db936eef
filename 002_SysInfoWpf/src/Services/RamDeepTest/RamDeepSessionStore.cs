using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SysInfoWpf.Models.RamDeepTest;

namespace SysInfoWpf.Services.RamDeepTest;

/// <summary>
/// Local store of RAM deep-test sessions: one folder per session under Root holding run.json
/// (catalog entry) and report.json; HTML reports sit in Root, named by session id.
/// </summary>
public sealed class RamDeepSessionStore
{
    /// <summary>Outcome of importing a report file.</summary>
    public enum ImportStatus { Imported, Duplicate, Invalid, Failed }

    public static string DefaultRoot => Path.Combine(AppPaths.Local, "RamDeep");

    public string Root { get; }

    public RamDeepSessionStore() : this(DefaultRoot) { }
    public RamDeepSessionStore(string root) { Root = root; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string Dir(string sessionId)
    {
        // Only GUID ids name a folder, so an id can never point outside Root.
        if (!Guid.TryParse(sessionId, out var g)) throw new ArgumentException("Session ID không hợp lệ: " + sessionId);
        return Path.Combine(Root, g.ToString());
    }

    public void SaveRun(RamDeepRun run)
    {
        string d = Dir(run.SessionUuid);
        Directory.CreateDirectory(d);
        run.UpdatedUtc = DateTime.UtcNow;
        if (run.ReportPath.Length == 0 && File.Exists(Path.Combine(d, "report.json"))) run.ReportPath = Path.Combine(d, "report.json");
        File.WriteAllText(Path.Combine(d, "run.json"), JsonSerializer.Serialize(run, Json));
    }

    public void SaveReport(RamDeepReport report)
    {
        string d = Dir(report.SessionUuid);
        Directory.CreateDirectory(d);
        File.WriteAllText(Path.Combine(d, "report.json"), JsonSerializer.Serialize(report, Json));
    }

    public RamDeepRun? LoadRun(string sessionId)
    {
        try
        {
            string f = Path.Combine(Dir(sessionId), "run.json");
            return File.Exists(f) ? JsonSerializer.Deserialize<RamDeepRun>(File.ReadAllText(f)) : null;
        }
        catch (Exception ex) { Diag.Silent("RamDeepStore.LoadRun", ex); return null; }
    }

    public bool HasSession(string sessionId)
    {
        try { return File.Exists(Path.Combine(Dir(sessionId), "run.json")); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Stored runs, newest first; unreadable entries are skipped.</summary>
    public List<RamDeepRun> ListRuns()
    {
        var list = new List<RamDeepRun>();
        if (!Directory.Exists(Root)) return list;
        foreach (var d in Directory.GetDirectories(Root))
        {
            if (!Guid.TryParse(Path.GetFileName(d), out _)) continue;
            var r = LoadRun(Path.GetFileName(d));
            if (r is not null) list.Add(r);
        }
        return list.OrderByDescending(r => r.CreatedUtc).ToList();
    }
}
