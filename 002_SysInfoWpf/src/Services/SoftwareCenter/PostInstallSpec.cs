using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Catalog <c>post_install</c>: default settings files written next to the installed
/// program's exe (see <c>PostInstallSetup</c>), and whether to open the program afterwards.
/// Data only: file names and contents, never commands.</summary>
public sealed class PostInstallSpec
{
    /// <summary>Exe file name searched in the package folder; <see cref="ExeX86"/> on an x86 OS when set.</summary>
    public string Exe = "";
    public string ExeX86 = "";
    /// <summary>Files to write beside the exe: (file name, bytes) from <c>files</c> { name: base64 }.</summary>
    public List<(string Name, byte[] Bytes)> Files = new();
    /// <summary>Overwrite files that already exist (default: keep the user's).</summary>
    public bool Overwrite;
    /// <summary>Open the program afterwards if it is not running.</summary>
    public bool Launch;

    public static PostInstallSpec? Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var s = new PostInstallSpec
        {
            Exe = Str(e, "exe"),
            ExeX86 = Str(e, "exe_x86"),
            Overwrite = e.TryGetProperty("overwrite", out var o) && o.ValueKind == JsonValueKind.True,
            Launch = e.TryGetProperty("launch", out var l) && l.ValueKind == JsonValueKind.True,
        };
        if (e.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.Object)
            foreach (var p in f.EnumerateObject())
            {
                // Unsafe names and bad base64 drop that file only.
                if (!SafeFileName(p.Name) || p.Value.ValueKind != JsonValueKind.String) continue;
                try { s.Files.Add((p.Name, Convert.FromBase64String(p.Value.GetString() ?? ""))); }
                catch (FormatException) { }
            }
        return s;
    }

    /// <summary>One plain path segment: no folders, no "..", no invalid or reserved characters.</summary>
    public static bool SafeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128) return false;
        if (name is "." or ".." || name.Trim() != name || name.EndsWith('.')) return false;
        foreach (char c in name)
            if (c < 32 || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|') return false;
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
}
