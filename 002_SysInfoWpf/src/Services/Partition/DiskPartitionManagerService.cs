using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Reads the disks and partitions from Windows (Storage cmdlets through the shared PowerShell
/// session) into <see cref="DiskLayout"/>s, resolves a queued disk number to the same physical
/// disk again, and runs the Windows tools the partition engine needs (PowerShell, reagentc,
/// vssadmin...).
/// </summary>
public static class DiskPartitionManagerService
{
    private const long MiB = 1048576;

    /// <summary>Compatibility read: each read starts its own PowerShell process instead of the
    /// shared session (for machines where the session hangs or misses disks).</summary>
    public static bool CompatRead;

    /// <summary>Partition-table writes through IOCTL (PhysicalDiskDevice) rather than only
    /// through the Windows cmdlets.</summary>
    public static bool NativeWrites = true;

    /// <summary>"N ms · source" of the last <see cref="ReadLayout"/>.</summary>
    public static string LastReadInfo { get; private set; } = "";

    // ── running tools ────────────────────────────────────────────────────

    /// <summary>
    /// Runs a PowerShell script; timeoutMs &lt; 0 waits forever. The shared session is used
    /// unless it is broken (or compatibility mode is on); then a one-off process runs it.
    /// </summary>
    public static (int Code, string Output, string Error) RunPs(string script, int timeoutMs)
    {
        if (!CompatRead)
        {
            var r = PsSession.TryRun(script, timeoutMs);
            if (r != null) return (r.Value.code, r.Value.stdout, r.Value.stderr);
        }
        var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ProgressPreference='SilentlyContinue'; $ErrorActionPreference='Stop'; " + script));
        int code = RunCore("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64, timeoutMs, out var so, out var se);
        return (code, so.Trim(), se.Trim());
    }

    /// <summary>Runs a program hidden and returns its exit code (-1 when it could not start or timed out);
    /// <paramref name="input"/>, when given, is written to its standard input.</summary>
    public static int Run(string exe, string args, out string output, string? input = null)
    {
        int code = RunCore(exe, args, 600_000, out var so, out var se, input);
        output = (so + (se.Length > 0 ? Environment.NewLine + se : "")).Trim();
        return code;
    }

    private static int RunCore(string exe, string args, int timeoutMs, out string stdout, out string stderr, string? input = null)
    {
        stdout = ""; stderr = "";
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            });
            if (p == null) return -1;
            if (input != null) { p.StandardInput.WriteLine(input); p.StandardInput.Close(); }
            var o = p.StandardOutput.ReadToEndAsync();
            var e = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs < 0 ? -1 : timeoutMs))
            {
                try { p.Kill(true); } catch (Exception ex) { Diag.Silent("DiskPartitionManagerService.Catch", ex); }
                stderr = "Quá thời gian chờ " + exe;
                return -1;
            }
            stdout = o.Result; stderr = e.Result;
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            Diag.Silent("DiskPartitionManagerService.Run", ex);
            stderr = ex.Message;
            return -1;
        }
    }

    // ── reading the layout ───────────────────────────────────────────────

    private const string LayoutScript =
        "$d=@(Get-Disk | Select-Object Number,Size,FriendlyName,PartitionStyle,BusType,LogicalSectorSize,UniqueId,Signature,Guid,IsBoot,IsSystem,IsReadOnly,IsOffline);" +
        "$p=@(Get-Partition | Select-Object DiskNumber,PartitionNumber,Offset,Size,DriveLetter,MbrType,GptType,IsSystem,IsBoot,IsHidden,IsActive,@{n='Path';e={@($_.AccessPaths | Where-Object { $_ -like '\\\\?\\Volume*' })[0]}});" +
        "$v=@(Get-Volume | Select-Object Path,FileSystem,FileSystemLabel,Size,SizeRemaining);" +
        "ConvertTo-Json -Compress -Depth 4 @{d=$d;p=$p;v=$v}";

    /// <summary>Every disk with its partitions and free gaps, sorted by disk number.</summary>
    public static List<DiskLayout> ReadLayout()
    {
        var sw = Stopwatch.StartNew();
        var r = RunPs(LayoutScript, 120_000);
        if (r.Code != 0 || r.Output.Length == 0)
            throw new InvalidOperationException("Không đọc được danh sách ổ từ Windows: " + (r.Error.Length > 0 ? r.Error : "không có dữ liệu"));
        var list = ParseLayout(r.Output, SystemLetter());
        LastReadInfo = sw.ElapsedMilliseconds + " ms · " + (CompatRead ? "PowerShell (tiến trình riêng)" : "PowerShell Storage");
        return list;
    }

    /// <summary>
    /// Builds layouts from the JSON the layout script prints ({d: disks, p: partitions, v: volumes}).
    /// MBR extended containers become ExtOffset/ExtSize and the partitions inside them logical;
    /// gaps of 1 MiB or more inside the usable area become Unallocated parts.
    /// </summary>
    public static List<DiskLayout> ParseLayout(string json, char systemLetter)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var vols = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in Arr(root, "v")) { var path = Str(v, "Path"); if (path.Length > 0) vols[path] = v; }
        var result = new List<DiskLayout>();
        foreach (var d in Arr(root, "d"))
        {
            var style = PartStyle(d);
            var lay = new DiskLayout
            {
                Number = Int(d, "Number"), Size = Long(d, "Size"), Model = Str(d, "FriendlyName").Trim(),
                Style = style, BusType = BusName(d), SectorSize = Math.Max(512, Int(d, "LogicalSectorSize")),
                UniqueId = Str(d, "UniqueId"),
                Signature = style == "GPT" ? Str(d, "Guid") : "0x" + Long(d, "Signature").ToString("X8"),
                IsBoot = Bool(d, "IsBoot"), IsSystem = Bool(d, "IsSystem"), IsReadOnly = Bool(d, "IsReadOnly"), IsOffline = Bool(d, "IsOffline"),
            };
            if (lay.IsOffline) lay.Unsupported = "Ổ đang offline";
            foreach (var p in Arr(root, "p").Where(p => Int(p, "DiskNumber") == lay.Number))
            {
                int mbr = Int(p, "MbrType");
                long off = Long(p, "Offset"), size = Long(p, "Size");
                if (style == "MBR" && MbrChain.IsContainerType((byte)mbr)) { lay.ExtOffset = off; lay.ExtSize = size; continue; }
                if (style == "MBR" && mbr == 0x42) lay.Unsupported = "Ổ động (dynamic disk)";
                var pi = new PartInfo
                {
                    DiskNumber = lay.Number, PartitionNumber = Int(p, "PartitionNumber"), Offset = off, Size = size,
                    Letter = Letter(p), MbrType = mbr, GptType = Str(p, "GptType"),
                    IsSystem = Bool(p, "IsSystem"), IsBoot = Bool(p, "IsBoot"), IsHidden = Bool(p, "IsHidden"), IsActive = Bool(p, "IsActive"),
                    VolumePath = Str(p, "Path"),
                };
                if (pi.VolumePath.Length > 0 && vols.TryGetValue(pi.VolumePath, out var v))
                {
                    pi.FileSystem = Str(v, "FileSystem"); pi.Label = Str(v, "FileSystemLabel");
                    pi.VolumeSize = Long(v, "Size");
                    pi.FreeBytes = v.TryGetProperty("SizeRemaining", out var sr) && sr.ValueKind == JsonValueKind.Number ? sr.GetInt64() : -1;
                }
                pi.Kind = Classify(pi, systemLetter);
                lay.Parts.Add(pi);
            }
            foreach (var pi in lay.Parts) pi.IsLogical = lay.InExtended(pi.Offset, pi.Size);
            AddGaps(lay);
            result.Add(lay);
        }
        return result.OrderBy(x => x.Number).ToList();
    }

    /// <summary>What a partition is, from its type ids, flags and letter.</summary>
    public static PartKind Classify(PartInfo p, char systemLetter)
    {
        var g = p.GptType.Trim('{', '}').ToLowerInvariant();
        if (g == "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" || p.MbrType == 0xEF) return PartKind.Esp;
        if (g == "e3c9e316-0b5c-4db8-817d-f92df00215ae") return PartKind.Msr;
        if (g == "de94bba4-06d1-4d40-a16a-bfd50179d6ac" || p.MbrType == 0x27) return PartKind.Recovery;
        if (p.IsBoot || (p.Letter != 0 && systemLetter != 0 && char.ToUpperInvariant(p.Letter) == char.ToUpperInvariant(systemLetter))) return PartKind.Windows;
        if (p.IsSystem) return PartKind.OtherSystem;   // MBR "System Reserved" (active boot partition)
        bool data = g.Length == 0 ? p.MbrType != 0 : g == "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
        return data ? PartKind.Data : PartKind.OtherSystem;
    }

    /// <summary>Inserts Unallocated parts for gaps of 1 MiB or more between the partitions
    /// (inside the extended container too, as logical space).</summary>
    public static void AddGaps(DiskLayout lay)
    {
        long first = MiB;
        long last = lay.Style == "GPT" ? lay.Size - 33L * lay.SectorSize : lay.Size;
        if (lay.Style == "RAW" || lay.Size <= 0) { lay.Parts.Sort((a, b) => a.Offset.CompareTo(b.Offset)); return; }
        var used = lay.Parts.OrderBy(p => p.Offset).ToList();
        var gaps = new List<PartInfo>();
        void Gap(long a, long b, bool logical)
        {
            a = PartFmt.AlignUp(a); long len = PartFmt.AlignDown(b - a);
            if (len >= MiB) gaps.Add(new PartInfo { DiskNumber = lay.Number, Offset = a, Size = len, Kind = PartKind.Unallocated, IsLogical = logical });
        }
        long pos = first;
        var primaries = used.Where(p => !p.IsLogical).ToList();
        var regions = primaries.Select(p => (p.Offset, p.End)).ToList();
        if (lay.HasExtended) regions.Add((lay.ExtOffset, lay.ExtOffset + lay.ExtSize));
        foreach (var (o, e) in regions.OrderBy(r => r.Item1))
        {
            if (o > pos) Gap(pos, o, false);
            pos = Math.Max(pos, e);
        }
        if (last > pos) Gap(pos, last, false);
        if (lay.HasExtended)
        {
            long lp = lay.ExtOffset + MiB;
            foreach (var p in used.Where(p => p.IsLogical))
            {
                if (p.Offset > lp) Gap(lp, p.Offset, true);
                lp = Math.Max(lp, p.End);
            }
            if (lay.ExtOffset + lay.ExtSize > lp) Gap(lp, lay.ExtOffset + lay.ExtSize, true);
        }
        lay.Parts.AddRange(gaps);
        lay.Parts.Sort((a, b) => a.Offset.CompareTo(b.Offset));
    }

    private static string PartStyle(JsonElement d)
    {
        var s = Str(d, "PartitionStyle");
        // The cmdlet returns the enum as a number (0 unknown/RAW, 1 MBR, 2 GPT) or as its name.
        return s switch { "1" or "MBR" => "MBR", "2" or "GPT" => "GPT", _ => "RAW" };
    }

    private static string BusName(JsonElement d)
    {
        var s = Str(d, "BusType");
        return s switch { "7" => "USB", "11" => "SATA", "17" => "NVMe", "8" => "RAID", "10" => "SAS", "15" => "File Backed Virtual", "3" => "ATA", _ => s };
    }

    private static char Letter(JsonElement p)
    {
        if (!p.TryGetProperty("DriveLetter", out var l)) return '\0';
        if (l.ValueKind == JsonValueKind.String) { var s = l.GetString() ?? ""; return s.Length > 0 && char.IsLetter(s[0]) ? char.ToUpperInvariant(s[0]) : '\0'; }
        // A [char] serializes as its code; 0 = no letter.
        if (l.ValueKind == JsonValueKind.Number && l.TryGetInt32(out int c) && c >= 'A' && c <= 'z') return char.ToUpperInvariant((char)c);
        return '\0';
    }

    private static IEnumerable<JsonElement> Arr(JsonElement r, string name)
    {
        if (!r.TryGetProperty(name, out var a)) yield break;
        if (a.ValueKind == JsonValueKind.Array) { foreach (var x in a.EnumerateArray()) yield return x; }
        else if (a.ValueKind == JsonValueKind.Object) yield return a;
    }

    private static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "True", JsonValueKind.False => "False",
            _ => "",
        } : "";

    private static long Long(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x
        : long.TryParse(Str(e, n), out var y) ? y : 0;

    private static int Int(JsonElement e, string n) => (int)Math.Clamp(Long(e, n), int.MinValue, int.MaxValue);
    private static bool Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    // ── identity ─────────────────────────────────────────────────────────

    /// <summary>
    /// The number under which the disk queued as (<paramref name="number"/>, <paramref name="id"/>)
    /// is now. No id: the number as it is. The id still at that number: the number. Else the one
    /// disk matching the id strongly; none or several: throws (never guess a disk).
    /// </summary>
    public static int ResolveDisk(int number, string? id, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(id)) return number;
        var now = ReadLayout();
        var at = now.FirstOrDefault(x => x.Number == number);
        if (at != null && DiskIdentity.Same(id, at.UniqueId)) return number;
        int found = DiskFingerprint.FindDisk(id, now.Select(x => (x.Number, x.UniqueId)));
        if (found < 0) throw new InvalidOperationException($"Không tìm thấy đúng ổ đã chọn (ổ {number} lúc xếp hàng) - dừng để bảo vệ dữ liệu.");
        log?.Invoke($"ⓘ Ổ {number} giờ là ổ {found} (Windows đã đổi số thứ tự ổ)");
        return found;
    }

    /// <summary>The current id of disk <paramref name="disk"/>, in the same scheme as the expected id.</summary>
    public static string DiskIdFor(int disk, string? expectedId) => IdSameScheme(disk, expectedId, DiskSnapshot(disk).id);

    /// <summary>
    /// The disk's id to compare with <paramref name="expectedId"/>: a structured fingerprint
    /// ("EVVOVO:" form) is compared with the fingerprint of this disk, a raw Windows id with the
    /// raw id <paramref name="rawId"/>.
    /// </summary>
    public static string IdSameScheme(int disk, string? expectedId, string rawId)
    {
        if (string.IsNullOrEmpty(expectedId) || !expectedId.StartsWith("EVVOVO:", StringComparison.Ordinal)) return rawId;
        var lay = ReadLayout().FirstOrDefault(x => x.Number == disk);
        if (lay == null) return "";
        var fp = new DiskFingerprint
        {
            Model = lay.Model, Bus = lay.BusType, SectorSize = lay.SectorSize, Sectors = lay.Size / Math.Max(1, lay.SectorSize),
            LayoutId = lay.Style == "GPT" ? "GPT:" + lay.Signature.Trim('{', '}') : lay.Style == "MBR" ? "MBR:" + lay.Signature : "",
        };
        return fp.ToString();
    }

    /// <summary>(Windows id, size, logical sector, partitions (offset, length, number)) of one disk.</summary>
    public static (string id, long size, int sector, List<(long off, long len, int number)> parts) DiskSnapshot(int disk)
    {
        var lay = ReadLayout().FirstOrDefault(x => x.Number == disk)
                  ?? throw new InvalidOperationException($"Không thấy ổ {disk}.");
        var parts = lay.Parts.Where(p => p.PartitionNumber > 0 && p.Kind != PartKind.Unallocated)
            .Select(p => (p.Offset, p.Size, p.PartitionNumber)).ToList();
        return (lay.UniqueId, lay.Size, lay.SectorSize, parts);
    }

    /// <summary>(size, logical sector size) of a disk.</summary>
    public static (long, int) DiskInfo(int disk)
    {
        var s = DiskSnapshot(disk);
        return (s.size, s.sector);
    }

    /// <summary>(offset, length, drive letter) of a partition now; (0, 0, '\0') when it is not there.</summary>
    public static (long off, long len, char letter) CurrentPartition(int disk, int partitionNumber)
    {
        var p = ReadLayout().FirstOrDefault(x => x.Number == disk)?.Parts
            .FirstOrDefault(x => x.PartitionNumber == partitionNumber && x.Kind != PartKind.Unallocated);
        return p == null ? (0, 0, '\0') : (p.Offset, p.Size, p.Letter);
    }

    /// <summary>Number of the partition starting at <paramref name="offset"/> (0 = none).</summary>
    public static int PartitionAt(int disk, long offset) =>
        DiskSnapshot(disk).parts.FirstOrDefault(x => x.off == offset).number;

    /// <summary>True when [offset, offset + size) overlaps no partition; else false and which one.</summary>
    public static (bool, string) RegionFree(int disk, long offset, long size)
    {
        foreach (var p in DiskSnapshot(disk).parts)
            if (offset < p.off + p.len && p.off < offset + size)
                return (false, $"chồng lên phân vùng {p.number} ({PartFmt.Size(p.len)} tại {p.off / MiB} MB)");
        return (true, "");
    }

    // ── letters, labels, types ───────────────────────────────────────────

    public static char SystemLetter()
    {
        var s = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return s.Length >= 2 && s[1] == ':' ? char.ToUpperInvariant(s[0]) : 'C';
    }

    /// <summary>Letters D..Z used by no mounted drive and no partition of the given layouts.</summary>
    public static List<char> FreeLetters(IEnumerable<DiskLayout> layouts)
    {
        var used = new HashSet<char>(layouts.SelectMany(d => d.Parts).Where(p => p.Letter != 0).Select(p => char.ToUpperInvariant(p.Letter)));
        try { foreach (var d in DriveInfo.GetDrives()) if (d.Name.Length > 0) used.Add(char.ToUpperInvariant(d.Name[0])); }
        catch (Exception ex) { Diag.Silent("DiskPartitionManagerService.FreeLetters", ex); }
        return Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => (char)c).Where(c => !used.Contains(c)).ToList();
    }

    /// <summary>A volume label as NTFS takes it: no * ? / \ | . , ; : + = [ ] &lt; &gt; " or control
    /// characters, at most 32 characters, trimmed.</summary>
    public static string CleanLabel(string? label)
    {
        var sb = new StringBuilder();
        foreach (var c in (label ?? "").Trim())
            if (!char.IsControl(c) && "*?/\\|.,;:+=[]<>\"".IndexOf(c) < 0) sb.Append(c);
        var s = sb.ToString().Trim();
        return s.Length > 32 ? s[..32].TrimEnd() : s;
    }

    /// <summary>The MBR type with the "hidden" bit (0x10) set or cleared for the FAT/NTFS types
    /// that have a hidden twin; -1 for a type that cannot be hidden that way.</summary>
    public static int HiddenMbrType(int type, bool hide)
    {
        int[] visible = { 0x01, 0x04, 0x06, 0x07, 0x0B, 0x0C, 0x0E };
        if (hide) return visible.Contains(type) ? type | 0x10 : visible.Contains(type & ~0x10) && (type & 0x10) != 0 ? type : -1;
        int plain = type & ~0x10;
        return visible.Contains(plain) ? plain : -1;
    }

    // ── Windows-side edits ───────────────────────────────────────────────

    public static void AssignLetter(int disk, int partitionNumber, char letter, Action<string>? log)
    {
        var r = RunPs($"Set-Partition -DiskNumber {disk} -PartitionNumber {partitionNumber} -NewDriveLetter {char.ToUpperInvariant(letter)} -ErrorAction Stop", 120_000);
        if (r.Code != 0) throw new InvalidOperationException("Không gán được ký tự " + letter + ": " + r.Error);
        log?.Invoke($"✓ Đã gán ký tự {char.ToUpperInvariant(letter)}: cho phân vùng {partitionNumber} ổ {disk}");
    }

    /// <summary>The least size Windows supports for the partition now (Get-PartitionSupportedSize); 0 when unknown.</summary>
    public static long SupportedMin(int disk, int partitionNumber)
    {
        var r = RunPs($"(Get-PartitionSupportedSize -DiskNumber {disk} -PartitionNumber {partitionNumber}).SizeMin", 120_000);
        return r.Code == 0 && long.TryParse(r.Output.Trim(), out long min) ? min : 0;
    }

    /// <summary>Resizes a partition (and its file system) to <paramref name="newLength"/> bytes with Resize-Partition.</summary>
    public static void ResizeTo(int disk, int partitionNumber, long newLength, char letter, Action<string>? log)
    {
        log?.Invoke($"Đổi kích thước phân vùng {partitionNumber} ổ {disk}" + (letter != 0 ? $" ({letter}:)" : "") + $" → {PartFmt.Size(newLength)}");
        var r = RunPs($"Resize-Partition -DiskNumber {disk} -PartitionNumber {partitionNumber} -Size {newLength} -ErrorAction Stop", -1);
        if (r.Code != 0) throw new InvalidOperationException("Windows không đổi được kích thước: " + r.Error);
    }
}
