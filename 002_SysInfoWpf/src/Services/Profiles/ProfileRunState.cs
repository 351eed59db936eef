using System.IO;
using System.Text.Json;

namespace SysInfoWpf.Services.Profiles;

/// <summary>
/// The journal of a profile run in progress: which profile (by content hash) started when, so reopening
/// the same profile resumes instead of applying its plan again. A missing or broken file reads as none.
/// </summary>
public sealed class ProfileRunState
{
    public string ProfileName { get; set; } = "";
    public string ProfilePath { get; set; } = "";
    public string ContentSha256 { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public bool Unattended { get; set; }

    public static string DefaultPath => Path.Combine(AppPaths.Local, "profile_run.json");

    /// <summary>Same profile content as the run that was started (the name alone is not enough).</summary>
    public bool Matches(Profile? p) =>
        p != null && ContentSha256.Length > 0
        && string.Equals(ContentSha256, ProfileFormat.ContentSha256(p), StringComparison.OrdinalIgnoreCase);

    public static ProfileRunState? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var s = JsonSerializer.Deserialize<ProfileRunState>(File.ReadAllText(path));
            if (s == null) return null;
            s.ProfileName ??= ""; s.ProfilePath ??= ""; s.ContentSha256 ??= "";
            return s;
        }
        catch (Exception ex) { Diag.Silent("Profile.runstate.load", ex); return null; }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { Diag.Silent("Profile.runstate.save", ex); }
    }

    public static void Clear(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Diag.Silent("Profile.runstate.clear", ex); }
    }
}
