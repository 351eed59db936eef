using System.IO;
using System.Text.Json;

namespace SysInfoWpf.Services;

/// Color marks on calendar dates — personal notes, not reminders. Which
/// colors mean what, and whether it's worth a sound, is entirely the
/// user's business: the widget only stores and shows them. There's no default sentence per color on
/// purpose — "red does this, yellow does that" would put words in people's
/// mouths that they never said.
public static class LunarMarks
{
    /// <summary>
    /// Marks are stored as indices into this array, so reordering it changes the color of every
    /// saved mark. Appending is safe because Get rejects indices it doesn't know.
    /// </summary>
    public static readonly (string Name, string NameEn, uint Color)[] Colors =
    [
        ("Đỏ",         "Red",    0xEF4444),
        ("Vàng",       "Yellow", 0xEAB308),
        ("Xanh lá",    "Green",  0x22C55E),
        ("Xanh dương", "Blue",   0x3B82F6),
        ("Tím",        "Purple", 0xA855F7),
    ];

    private static readonly object _gate = new();
    private static Dictionary<string, int>? _marks;

    private static string FilePath => Path.Combine(AppPaths.Local,
        "lunar_marks.json");

    /// yyyy-MM-dd so the file sorts and reads as a plain date; invariant
    /// because a system set to a lunar calendar culture would otherwise
    /// write marks that don't parse back.
    private static string Key(DateTime d)
        => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static Dictionary<string, int> Marks
    {
        get
        {
            lock (_gate)
            {
                if (_marks != null) return _marks;
                try
                {
                    if (File.Exists(FilePath))
                        _marks = JsonSerializer.Deserialize<
                            Dictionary<string, int>>(File.ReadAllText(FilePath));
                }
                catch (Exception ex) { Diag.Silent("LunarMarks.Load", ex); }
                // A missing file, a parse failure or a file holding JSON null all start from an
                // empty set, and the next Set overwrites the file.
                return _marks ??= [];
            }
        }
    }

    /// Index into Colors, or -1 for no mark — including an index this build
    /// doesn't know, so a file from a newer version doesn't touch a nonexistent
    /// entry.
    public static int Get(DateTime d)
        => Marks.TryGetValue(Key(d.Date), out int c) && c >= 0
           && c < Colors.Length ? c : -1;

    public static void Set(DateTime d, int color)
    {
        var m = Marks;
        lock (_gate)
        {
            // Any negative color clears the mark. An index past Colors is stored as given, and Get
            // reads it back as -1.
            if (color < 0) m.Remove(Key(d.Date));
            else m[Key(d.Date)] = color;
            try
            {
                Directory.CreateDirectory(AppPaths.Local);
                var path = FilePath;
                // The data goes to a side file that then replaces the old one, so a failed write
                // leaves the previous marks readable. A failed save is only logged, and the mark
                // stays in memory.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(m));
                File.Move(path + ".tmp", path, true);
            }
            catch (Exception ex) { Diag.Silent("LunarMarks.Save", ex); }
        }
    }
}
