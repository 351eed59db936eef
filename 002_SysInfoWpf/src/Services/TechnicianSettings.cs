using System;
using System.IO;
using System.Text;
using System.Text.Json;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Services;

/// <summary>Technician options for the shared installer cache (prefs "tech.shared_cache_dir",
/// "tech.shared_cache_write", "tech.shared_cache_gb"; a technician.json file of the same fields
/// when a path is given).</summary>
public sealed class TechnicianSettings
{
    public string SharedCacheDir { get; init; } = "";
    public bool SharedCacheWrite { get; init; }
    public long SharedCacheGb { get; init; } = 50;

    public long SharedCacheLimitBytes => Math.Max(0, SharedCacheGb) * 1024L * 1024 * 1024;

    /// <summary>The shared cache folder, or null when none is set or it is not an absolute path.</summary>
    public string? SharedRootOrNull()
    {
        var d = (SharedCacheDir ?? "").Trim().Trim('"');
        return d.Length > 0 && Path.IsPathFullyQualified(d) ? d : null;
    }

    public static TechnicianSettings Load(string? path = null)
    {
        try
        {
            if (path != null)
            {
                if (!File.Exists(path)) return new TechnicianSettings();
                using var j = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
                var r = j.RootElement;
                return new TechnicianSettings
                {
                    SharedCacheDir = r.TryGetProperty("shared_cache_dir", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "",
                    SharedCacheWrite = r.TryGetProperty("shared_cache_write", out var w) && w.ValueKind == JsonValueKind.True,
                    SharedCacheGb = r.TryGetProperty("shared_cache_gb", out var g) && g.TryGetInt64(out var gb) ? gb : 50,
                };
            }
            var p = UserPrefs.Current;
            return new TechnicianSettings
            {
                SharedCacheDir = p.Get<string>("tech.shared_cache_dir", "") ?? "",
                SharedCacheWrite = p.Get<bool>("tech.shared_cache_write", false),
                SharedCacheGb = p.Get<long>("tech.shared_cache_gb", 50),
            };
        }
        catch (Exception ex)
        {
            Diag.Silent("TechnicianSettings.Load", ex);
            return new TechnicianSettings();
        }
    }
}
