using System.Diagnostics;
using System.IO;

namespace SysInfoWpf.Services;

public static class DriverStoreService
{
    public sealed class DriverEntry
    {
        public string? Oem;
        public string? Original;
        public string? Provider;
        public string? Class;
        public string? Version;

        /// <summary>
        /// Example: Provider "X" and Class "Net" give "X · Net"; a blank Class falls back to
        /// Original, then Oem.
        /// </summary>
        public string Display => (string.IsNullOrWhiteSpace(Provider) ? "" : Provider + " · ") + (string.IsNullOrWhiteSpace(Class) ? (Original ?? Oem) : Class);
        public string Sub => Oem + (string.IsNullOrWhiteSpace(Original) ? "" : "  ·  " + Original) + (string.IsNullOrWhiteSpace(Version) ? "" : "  ·  " + Version);
    }

    /// <summary>Map a driver's device <c>Class</c> (from pnputil) to a coarse category, or null when it doesn't fit a broad bucket.</summary>
    public static string? QuickGroup(string driverClass)
    {
        var c = driverClass ?? "";
        // The match is exact and case-insensitive, so a null class becomes empty and maps to null.
        bool Is(params string[] names) => names.Any(n => c.Equals(n, StringComparison.OrdinalIgnoreCase));
        if (Is("Display", "Monitor", "ComputeAccelerator")) return "display";
        if (Is("Net", "NetService", "NetClient", "NetTrans")) return "network";
        if (Is("Media", "AudioProcessingObject", "AudioEndpoint", "SoftwareComponent")) return "audio";
        if (Is("Bluetooth")) return "bluetooth";
        if (Is("HDC", "SCSIAdapter", "DiskDrive", "Volume", "USB", "Extension")) return "storage";
        if (Is("System", "Firmware", "SoftwareDevice", "SecurityDevices", "Sensor")) return "system";
        return null;
    }

    /// <summary>Parse pnputil's "<c>date Major.Minor.Build.Rev</c>" version field into a sortable (date, version) pair.</summary>
    private static (DateTime Date, Version Ver) ParseVersion(string? text)
    {
        var parts = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        DateTime.TryParse(parts.Length > 0 ? parts[0] : "", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var date);
        Version.TryParse(parts.Length > 1 ? parts[1] : "", out var ver);
        return (date, ver ?? new Version(0, 0));
    }

    /// <summary>
    /// Of a driver list (pnputil output), keep only the newest version per driver package. A package is
    /// identified by its original inf name (the published <c>oemNN.inf</c> name when that is missing) plus
    /// its provider. Comparison is date first, then version.
    /// </summary>
    public static HashSet<int> LatestPerDriver(IList<DriverEntry> drivers)
    {
        var best = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < drivers.Count; i++)
        {
            // Example key: "foo.inf|X"; a null Provider adds nothing, giving "foo.inf|". Case is
            // ignored.
            string key = (drivers[i].Original ?? drivers[i].Oem) + "|" + drivers[i].Provider;
            if (!best.TryGetValue(key, out var j)) { best[key] = i; continue; }
            var (di, wi) = ParseVersion(drivers[i].Version);
            var (dj, wj) = ParseVersion(drivers[j].Version);
            // Only a strictly newer entry replaces the kept one, so on a full tie the earliest
            // index stays.
            if (di > dj || (di == dj && wi > wj)) best[key] = i;
        }
        // The set holds indices into drivers, not the entries themselves.
        return new HashSet<int>(best.Values);
    }

    /// <summary>Normalize a driver Class/Provider name into a safe folder name (fallback when empty).</summary>
    public static string SafeFolderName(string? name, string fallback)
    {
        // Example: "A:B." becomes "A_B"; invalid characters turn into '_' before surrounding
        // spaces and trailing dots are removed.
        var s = new string((name ?? "").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return s.Length == 0 || s == ".." ? fallback : s;
    }

    /// <summary>Compute the target folder for one driver when backing up: optional per-run date folder (Driver_yyyy-MM-dd_HHmm), then Class / Provider sub-folders.</summary>
    public static string BackupTargetFolder(string root, DriverEntry d, bool byDate, bool byClass, bool byProvider, DateTime now)
    {
        var t = root;
        // The name has minute resolution, so backups started within the same minute share one date
        // folder.
        if (byDate) t = Path.Combine(t, "Driver_" + now.ToString("yyyy-MM-dd_HHmm"));
        if (byClass) t = Path.Combine(t, SafeFolderName(d.Class, "Other"));
        if (byProvider) t = Path.Combine(t, SafeFolderName(d.Provider, "Unknown"));
        return t;
    }

    /// <summary>
    /// Read the third-party driver packages currently in the Windows driver store through pnputil,
    /// recognising English and Vietnamese field labels, sorted by class and provider.
    /// </summary>
    public static List<DriverEntry> EnumThirdPartyDrivers()
    {
        var list = new List<DriverEntry>();
        var txt = RunCapture("pnputil.exe", "/enum-drivers");
        if (string.IsNullOrWhiteSpace(txt)) return list;

        DriverEntry? cur = null;
        // Splitting on '\n' leaves '\r' at each line end; TrimEnd removes it.
        foreach (var raw in txt.Split('\n'))
        {
            var line = raw.TrimEnd();
            int idx = line.IndexOf(':');
            // A blank line ends the current record; other lines without a colon after the first
            // character are ignored.
            if (idx <= 0)
            {
                if (string.IsNullOrWhiteSpace(line) && cur != null && !string.IsNullOrEmpty(cur.Oem)) { list.Add(cur); cur = null; }
                continue;
            }
            var key = line.Substring(0, idx).Trim();
            var val = line.Substring(idx + 1).Trim();
            // Labels match by substring, so the first matching branch wins; a new Published Name
            // also flushes the previous record.
            if (key.IndexOf("Published Name", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Tên đã phát hành", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (cur != null && !string.IsNullOrEmpty(cur.Oem)) list.Add(cur);
                cur = new DriverEntry { Oem = val };
            }
            else if (cur != null)
            {
                if (key.IndexOf("Original Name", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Tên gốc", StringComparison.OrdinalIgnoreCase) >= 0) cur.Original = val;
                else if (key.IndexOf("Provider", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Nhà cung cấp", StringComparison.OrdinalIgnoreCase) >= 0) cur.Provider = val;
                else if (key.IndexOf("Class Name", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Tên lớp", StringComparison.OrdinalIgnoreCase) >= 0) cur.Class = val;
                else if (key.IndexOf("Driver Version", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Phiên bản", StringComparison.OrdinalIgnoreCase) >= 0) cur.Version = val;
            }
        }
        // Flushes the last record when the output has no trailing blank line.
        if (cur != null && !string.IsNullOrEmpty(cur.Oem)) list.Add(cur);
        // A null Class or Provider concatenates as empty.
        list.Sort((a, b) => string.Compare((a.Class + a.Provider), (b.Class + b.Provider), StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    private static string RunCapture(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using var p = Process.Start(psi);
            if (p == null) return "";
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // child.
            var stdout = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // After 30 s the process tree is killed; the reader then gets 3 s more, and any
            // failure yields "".
            if (!p.WaitForExit(30000)) { try { p.Kill(true); } catch { } }
            return stdout.Wait(3000) ? (stdout.Result ?? "") : "";
        }
        catch { return ""; }
    }
}
