using System.IO;

namespace SysInfoWpf.Services;

/// <summary>
/// The user's uploaded reminder sounds: PCM WAV files in AppPaths.Local\sounds, each known by its
/// file name without extension (the sound id HealthSound.PlayId takes).
/// </summary>
public static class SoundLibrary
{
    public sealed record Entry(string Name, long Bytes, int Ms, DateTime Added);

    /// <summary>
    /// File types the upload picker offers. DecodeAsync reads PCM WAV only (no audio decoder is
    /// bundled), so a file of another type is refused with the "couldn't read" message.
    /// </summary>
    public static readonly string[] Extensions = [".mp3", ".wav", ".m4a", ".wma"];

    static string Dir => Path.Combine(AppPaths.Local, "sounds");

    static string PathOf(string name) => Path.Combine(Dir, Path.GetFileNameWithoutExtension(name) + ".wav");

    /// <summary>Names of the stored sounds, by name.</summary>
    public static string[] List()
    {
        try
        {
            if (!Directory.Exists(Dir)) return [];
            return Directory.GetFiles(Dir, "*.wav").Select(Path.GetFileNameWithoutExtension)
                .OfType<string>().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        catch (Exception ex) { Diag.Silent("SoundLibrary.List", ex); return []; }
    }

    /// <summary>The stored sounds with size and length, newest first.</summary>
    public static List<Entry> Sorted()
    {
        var list = new List<Entry>();
        foreach (var n in List())
        {
            try
            {
                var fi = new FileInfo(PathOf(n));
                var info = HealthSound.ReadWav(File.ReadAllBytes(fi.FullName));
                list.Add(new Entry(n, fi.Length, (int)((info?.Seconds ?? 0) * 1000), fi.LastWriteTime));
            }
            catch (Exception ex) { Diag.Silent("SoundLibrary.Sorted", ex); }
        }
        return list.OrderByDescending(e => e.Added).ToList();
    }

    public static byte[]? Load(string name)
    {
        try { var p = PathOf(name); return File.Exists(p) ? File.ReadAllBytes(p) : null; }
        catch (Exception ex) { Diag.Silent("SoundLibrary.Load", ex); return null; }
    }

    /// <summary>Stores a WAV under a name made safe for a file; returns the name used, or null.</summary>
    public static string? Save(string name, byte[] wav)
    {
        try
        {
            if (HealthSound.ReadWav(wav) == null) return null;
            var safe = string.Concat((name ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            if (safe.Length == 0) safe = "sound";
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(PathOf(safe), wav);
            return safe;
        }
        catch (Exception ex) { Diag.Silent("SoundLibrary.Save", ex); return null; }
    }

    public static void Delete(string name)
    {
        try { var p = PathOf(name); if (File.Exists(p)) File.Delete(p); HealthSound.Forget(Path.GetFileNameWithoutExtension(name)); }
        catch (Exception ex) { Diag.Silent("SoundLibrary.Delete", ex); }
    }

    /// <summary>
    /// Reads a picked file as a WAV. Only PCM WAV is read here (no audio decoder is bundled): any
    /// other file gives null, and the caller tells the user the file can't be read.
    /// </summary>
    public static Task<byte[]?> DecodeAsync(string path) => Task.Run(() =>
    {
        try
        {
            var data = File.ReadAllBytes(path);
            return HealthSound.ReadWav(data) != null ? data : null;
        }
        catch (Exception ex) { Diag.Silent("SoundLibrary.Decode", ex); return (byte[]?)null; }
    });
}
