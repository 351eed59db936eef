using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services;

/// <summary>Full Check history on this PC: one JSON file per session under
/// %LOCALAPPDATA%\SysInfo\FullCheck. Nothing is sent anywhere.</summary>
public static class FullCheckStore
{
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The history folder.</summary>
    public static string Root { get; set; } = Path.Combine(AppPaths.Local, "FullCheck");

    static string PathOf(string id)
    {
        // The id names the file, so only plain id characters are accepted.
        if (string.IsNullOrWhiteSpace(id) || id.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
            throw new ArgumentException("Invalid session id", nameof(id));
        return Path.Combine(Root, id + ".json");
    }

    /// <summary>Writes the session (replacing its earlier copy) through a temp file. Throws on failure.</summary>
    public static void Save(FullCheckSession s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var path = PathOf(s.Id);
        Directory.CreateDirectory(Root);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Opts));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The newest <paramref name="count"/> stored sessions, newest first. A file that cannot
    /// be read is skipped (and logged).</summary>
    public static List<FullCheckSession> Recent(int count)
    {
        var list = new List<FullCheckSession>();
        if (!Directory.Exists(Root)) return list;
        foreach (var f in Directory.EnumerateFiles(Root, "*.json"))
        {
            try
            {
                var s = JsonSerializer.Deserialize<FullCheckSession>(File.ReadAllText(f), Opts);
                if (s != null && s.Steps != null) list.Add(s);
            }
            catch (Exception ex) { Diag.Silent("FullCheckStore.Read", ex); }
        }
        return list.OrderByDescending(s => s.StartedAt).Take(Math.Max(0, count)).ToList();
    }

    /// <summary>Deletes a stored session; a session never saved is not an error.</summary>
    public static void Delete(string id)
    {
        var path = PathOf(id);
        if (File.Exists(path)) File.Delete(path);
    }
}
