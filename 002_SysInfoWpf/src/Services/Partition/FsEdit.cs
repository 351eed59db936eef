using System.IO;
using System.Text;
using System.Text.Json;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Nhật ký redo cho THAO TÁC SỬA HỆ THỐNG TỆP: các mục (offset + dữ liệu sector) được ghi vào ĐÂY
/// trước, rồi apply vào thiết bị bằng cách tái phát từng mục của một nhật ký có checksum hợp lệ.
///
/// <para>File nhật ký KÈM THÔNG TIN NGUYÊN VẸN (kind, đĩa, kích thước đĩa, offset/length cũ và mới…)
/// để BẢN THÂN file tự lái Recover. Ghi atomic (file mới → flush → đổi tên).
/// Sau khi apply xong đánh dấu .done.</para>
/// </summary>
public sealed class FsEditLog
{
    /// <summary>
    /// Id names every file of one edit: fsedit_&lt;Id&gt;.redo, its .done and its .hide marker.
    /// </summary>
    public string Id = "";                 // định danh 1 phép - đường dẫn log và dấu hide
    public string Kind = "";
    public string DiskId = "";
    public int DiskNumber;
    public int PartitionNumber;
    public int Sector = 512;
    public long OldOffset, OldLength, NewOffset, NewLength, DiskSize;
    public string OrigTypeHex = "";        // trước khi hide
    public string HideTypeHex = "";
    /// <summary>
    /// Add keeps these counts, and Open recomputes them from the file, so a log that is read back
    /// reports what is really stored.
    /// </summary>
    public long Entries, Bytes;            // số mục ĐÃ ghi

    /// <summary>
    /// Magic is written first and checked first by Scan. A file that starts with anything else is
    /// rejected before any parsing.
    /// </summary>
    private const string Magic = "QA98REDO2";

    /// <summary>Thư mục RIÊNG trong <c>AppPaths.Common</c> dành cho nhật ký sửa ổ.</summary>
    public static string Dir => Path.Combine(AppPaths.Common, "PartitionMoves");

    /// <summary>Tạo/kiểm thư mục nhật ký qua <c>SecureDirs.Ensure</c> - <b>phải</b> gọi trước khi
    /// ghi log. <c>null</c> = đường dẫn không an toàn, <b>không được tiếp tục</b>.</summary>
    public static string? SecureDir()
        => SecureDirs.Ensure("PartitionMoves");

    /// <summary>
    /// True only for files directly inside Dir. A file in a subfolder does not match. Case is
    /// ignored.
    /// </summary>
    private static bool InDir(string path)
        => string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
                         Path.GetFullPath(Dir), StringComparison.OrdinalIgnoreCase);

    /// <summary>File log đọc ra có ĐÚNG do máy này ghi không? Yêu cầu đường dẫn nằm trong
    /// <see cref="Dir"/>, thư mục an toàn và có MAC hợp lệ của máy.</summary>
    public static bool IsTrusted(string? path)
    {
        if (path is null || !InDir(path) || SecureDir() is null) return false;
        return SecureDirs.VerifyMac(path); // null (chưa khởi tạo khóa máy) → false, fail closed
    }

    public string FilePath => Path.Combine(Dir, "fsedit_" + Id + ".redo");
    public string DonePath => FilePath + ".done";

    /// <summary>
    /// These keys must match what Scan and OrphanHideMarkers parse. A missing key throws there, and
    /// Open turns that into null.
    /// </summary>
    private Dictionary<string, string> Head() => new()
    {
        ["id"] = Id, ["kind"] = Kind, ["diskid"] = DiskId,
        ["disk"] = DiskNumber.ToString(), ["part"] = PartitionNumber.ToString(),
        ["sector"] = Sector.ToString(), ["oldoff"] = OldOffset.ToString(),
        ["oldlen"] = OldLength.ToString(), ["newoff"] = NewOffset.ToString(),
        ["newlen"] = NewLength.ToString(), ["disksize"] = DiskSize.ToString(),
        ["origtype"] = OrigTypeHex, ["hidetype"] = HideTypeHex,
    };

    /// <summary>Băm FNV-1a 64-bit.</summary>
    private static ulong Fnv(ulong h, ReadOnlySpan<byte> data)
    {
        foreach (var x in data)
        {
            h ^= x;
            // This is the standard 64-bit FNV prime. Writer and Scan start from the same offset
            // basis, so both compute the same hash.
            h *= 1099511628211UL;
        }
        return h;
    }

    public Writer BeginWrite(string? path = null) => new Writer(this, path ?? FilePath);

    public sealed class Writer : IDisposable
    {
        private readonly FsEditLog _l;
        private readonly FileStream _f;
        private readonly BinaryWriter _w;
        private readonly string _tmp;
        /// <summary>
        /// This must equal the start value in Scan, or no committed log would verify.
        /// </summary>
        private ulong _h = 14695981039346656037UL;
        private bool _done;
        internal Writer(FsEditLog l, string path)
        {
            _l = l; _tmp = path + ".new";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Everything goes to path + ".new". The real name appears only after the rename in
            // Commit, so a crash never leaves a half-written .redo.
            _f = new FileStream(_tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.None);
            _w = new BinaryWriter(_f);
            _w.Write(Encoding.ASCII.GetBytes(Magic));
            var hb = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(l.Head()));
            _w.Write(hb.Length); _w.Write(hb);
        }
        public void Add(long off, byte[] data) => Add(off, data, 0, data.Length);
        public void Add(long off, byte[] data, int start, int len)
        {
            // These are the same limits Scan enforces: 1 byte to 64 MiB. An entry that Scan would
            // reject must not be written.
            if (len <= 0 || len > 64 << 20)
                throw new InvalidDataException("Mục nhật ký sửa hệ thống tệp quá lớn (" + len + " byte).");
            // Alignment uses at least 512 even if Sector is smaller. With Sector 4096, offset 8192
            // with length 4096 is accepted, but offset 512 is not.
            int sector = Math.Max(512, _l.Sector);
            if (off % sector != 0 || len % sector != 0)
                throw new InvalidDataException("Mục nhật ký không tròn sector (byte " + off + ", dài " + len + ").");
            _w.Write(off); _w.Write(len); _w.Write(data, start, len);
            // Offset bytes are hashed in native byte order, exactly as in Scan, so data moved to
            // another offset changes the checksum.
            _h = Fnv(_h, BitConverter.GetBytes(off));
            _h = Fnv(_h, data.AsSpan(start, len));
            _l.Entries++; _l.Bytes += len;
        }
        public void Commit(string finalPath)
        {
            // -1 can never be a data offset, because Add rejects offsets that are not multiples of
            // at least 512.
            _w.Write(-1L); _w.Write(_h); _w.Flush();
            _f.Flush(true);               // nội dung CÓ thật trên đĩa TRƯỚC khi lộ diện
            _w.Dispose(); _done = true;
            // Đọc lại + checksum TRƯỚC khi lộ diện.
            if (Open(_tmp) is null)
                throw new IOException("Nhật ký redo vừa ghi đọc lại không hợp lệ - dừng, chưa ghi gì lên ổ.");
            // The MAC is computed over the temp file but bound to finalPath, before the move. A
            // path outside Dir gets no MAC, so IsTrusted refuses it.
            if (InDir(finalPath)) SecureDirs.WriteMac(_tmp, finalPath);
            DurableFile.Move(_tmp, finalPath);  // lộ diện = cam kết
        }
        public void Dispose()
        {
            // After Commit the temp file has been handled, so only an abandoned writer deletes its
            // .new.
            if (_done) return;
            try { _w.Dispose(); File.Delete(_tmp); } catch (Exception ex) { Diag.Silent("FsEditLog.Catch", ex); }
        }
    }

    public static FsEditLog? Open(string path)
    {
        try
        {
        FsEditLog? log = null;
        long n = 0, b = 0;
        // Open only validates and counts entries; the entry data is discarded.
        if (!Scan(path, l => log = l,
                  (off, data, len) => { n++; b += len; } ) || log is null) return null;
        log.Entries = n; log.Bytes = b;
        return log;
        }
        catch (Exception) { return null; }
    }

    private static bool Scan(string path, Action<FsEditLog> head, Action<long, byte[], int> entry)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var r = new BinaryReader(f);
        if (Encoding.ASCII.GetString(r.ReadBytes(Magic.Length)) != Magic) return false;
        int hl = r.ReadInt32();
        // A non-positive header length, or one above 1 MiB, rejects the file.
        if (hl <= 0 || hl > 1 << 20) return false;
        var d = JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(r.ReadBytes(hl)))!;
        head(new FsEditLog
        {
            Id = d["id"], Kind = d["kind"], DiskId = d["diskid"],
            DiskNumber = int.Parse(d["disk"]), PartitionNumber = int.Parse(d["part"]),
            Sector = int.Parse(d["sector"]),
            OldOffset = long.Parse(d["oldoff"]), OldLength = long.Parse(d["oldlen"]),
            NewOffset = long.Parse(d["newoff"]), NewLength = long.Parse(d["newlen"]),
            DiskSize = long.Parse(d["disksize"]), OrigTypeHex = d["origtype"], HideTypeHex = d["hidetype"],
        });
        ulong h = 14695981039346656037UL;
        var buf = new byte[1 << 20];
        while (true)
        {
            // A file cut off before the end marker throws EndOfStreamException here instead of
            // returning false. Open maps that to null, while Replay lets it propagate.
            long off = r.ReadInt64();
            if (off == -1)                       // dấu cuối: checksum
                return r.ReadUInt64() == h;      // log chưa commit (không có dấu/sai) → không replay
            int len = r.ReadInt32();
            if (len <= 0 || len > 64 << 20) return false;
            // buf only grows. The callback's data is valid for len bytes and only until the next
            // entry.
            if (buf.Length < len) buf = new byte[len];
            if (r.Read(buf, 0, len) != len) return false;
            h = Fnv(h, BitConverter.GetBytes(off));
            h = Fnv(h, buf.AsSpan(0, len));
            entry(off, buf, len);
        }
    }

    /// <summary>Roll-forward: ghi lại TOÀN BỘ mục vào đĩa rồi ĐỌC LẠI để xác nhận.
    /// Ghi đè lần 2 vẫn ra đích đúng.</summary>
    public void Replay(IBlockDevice dev, Action<double>? progress = null, string? path = null)
    {
        // Max avoids dividing by zero when Entries is 0.
        long i = 0, total = Math.Max(1, Entries);
        var chk = new byte[1 << 20];
        if (!Scan(path ?? FilePath, _ => { }, (off, data, len) =>
        {
            // Writing the same bytes again gives the same result, so a replay that stopped halfway
            // can be run again from the start.
            dev.Write(off, data, len);
            if (chk.Length < len) chk = new byte[len];
            // Each entry is read back before the next one is written. A mismatch throws
            // IOException out of Scan and stops the replay.
            dev.Read(off, chk, len);
            if (!chk.AsSpan(0, len).SequenceEqual(data.AsSpan(0, len)))
                throw new IOException("Đọc lại không khớp tại byte " + off + " khi ghi metadata - ĐÃ DỪNG (Chạy tiếp sẽ ghi lại).");
            progress?.Invoke(++i / (double)total);
        }))
            throw new InvalidDataException("Nhật ký redo hỏng khi đọc lại.");
        // The device is flushed once after all entries, not after each entry.
        dev.Flush();
    }

    /// <summary>Phép CHƯA replay xong (còn .redo, chưa .done) và có MAC hợp lệ của máy.</summary>
    public static List<string> Pending()
    {
        var outList = new List<string>();
        try
        {
            if (Directory.Exists(Dir))
            {
                // If the directory cannot be verified, no file is returned, not even one with a
                // valid MAC.
                if (SecureDir() is null) return outList;   // không xác minh được thư mục riêng → không thể tin file
                foreach (var f in Directory.GetFiles(Dir, "fsedit_*.redo"))
                {
                    // A .done beside the log means replay finished; the .redo itself stays in
                    // place.
                    if (File.Exists(f + ".done")) continue;
                    // CHỈ file do CHÍNH MÁY NÀY ghi (xem IsTrusted).
                    if (SecureDirs.VerifyMac(f)) outList.Add(f);
                    else Diag.Log("FsEditLog", "Warn",
                        "Nhật ký redo không có MAC hợp lệ của máy, bỏ qua: " + f);
                }
            }
        }
        catch (Exception ex) { Diag.Silent("FsEditLog.Catch", ex); }
        return outList;
    }

    public void MarkDone()
    {
        Directory.CreateDirectory(Dir);
        // The .done is made durable before the hide marker is removed. A crash in between leaves a
        // marker whose edit is already done.
        using (var h = new FileStream(DonePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            var b = Encoding.UTF8.GetBytes(DateTime.Now.ToString("o"));
            h.Write(b, 0, b.Length); h.Flush(true);   // KHÔNG handle mở trên DonePath khi sau đó xóa file
        }
        // A failed delete is only logged; the edit still counts as done.
        try { File.Delete(HidePath(Id)); } catch (Exception ex) { Diag.Silent("FsEditLog.Catch", ex); }   // dấu ẩn hoàn tất
    }

    // ---------- Dấu ẩn loại phân vùng (hide/unhide): ghi TRƯỚC khi hide, xóa trong MarkDone.
    public static string HidePath(string id) => Path.Combine(Dir, "fsedit_" + id + ".hide");

    public void WriteHideMarker()
    {
        // Fail-fast trước thao tác ghi nếu thư mục không an toàn.
        if (SecureDir() is null)
            throw new UnauthorizedAccessException("Unsafe PartitionMoves folder.");
        // MAC máy tính trên CÙNG gói JSON được ghi ra dấu ẩn.
        var buf = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Head()));
        // The MAC is computed over exactly the bytes written below, before the marker file exists.
        using (var src = new MemoryStream(buf, writable: false))
            SecureDirs.WriteMac(src, HidePath(Id));
        using (var h = new FileStream(HidePath(Id), FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            h.Write(buf, 0, buf.Length); h.Flush(true);   // KHÔNG handle mở khi sau đó xóa file
        }
    }

    /// <summary>Marker hide mà phép ĐÃ mất file log và không MarkDone: còn định danh phép để
    /// UnhideAppPartitionIfInterrupted hoàn tất.</summary>
    public static List<FsEditLog> OrphanHideMarkers()
    {
        var list = new List<FsEditLog>();
        try
        {
            if (!Directory.Exists(Dir) || SecureDir() is null) return list;
            foreach (var f in Directory.GetFiles(Dir, "fsedit_*.hide"))
            {
                if (!SecureDirs.VerifyMac(f))
                {
                    // Sai/không có MAC: KHÔNG unhide (fail closed) nhưng để dấu vết.
                    Diag.Log("FsEditLog", "Warn", "Dấu ẩn phân vùng không có MAC hợp lệ của máy, bỏ qua: " + f);
                    continue;
                }
                try
                {
                    // A damaged marker is logged and skipped, and the remaining markers are still
                    // read.
                    var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f))!;
                    var lg = new FsEditLog
                    {
                        Id = d["id"], Kind = d["kind"], DiskId = d["diskid"],
                        DiskNumber = int.Parse(d["disk"]), PartitionNumber = int.Parse(d["part"]),
                        Sector = int.Parse(d["sector"]), OldOffset = long.Parse(d["oldoff"]),
                        OldLength = long.Parse(d["oldlen"]), NewOffset = long.Parse(d["newoff"]),
                        NewLength = long.Parse(d["newlen"]), DiskSize = long.Parse(d["disksize"]),
                        OrigTypeHex = d["origtype"], HideTypeHex = d["hidetype"],
                    };
                    // Only markers whose .redo is gone are returned. A marker whose log still
                    // exists is skipped here.
                    if (!File.Exists(lg.FilePath)) list.Add(lg);
                }
                catch (Exception ex) { Diag.Log("FsEditLog", "Warn", "Marker ẩn phân vùng hỏng, bỏ qua: " + f + " - " + Diag.Reason(ex), ex); }
            }
        }
        catch (Exception ex) { Diag.Silent("FsEditLog.Catch", ex); }
        return list;
    }
}

/// <summary>Đổi tên CÓ thứ tự GHI XUỐNG ĐĨA (File.Move trên Windows không WRITE_THROUGH theo mặc định).</summary>
internal static class DurableFile
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string target, uint flags);

    public static void Move(string from, string to)
    {
        // Outside Windows this falls back to File.Move with overwrite, without write-through.
        if (!OperatingSystem.IsWindows()) { File.Move(from, to, true); return; }
        // Replace-existing lets the move overwrite an existing target. Write-through makes the
        // rename reach disk before the call returns.
        if (!MoveFileEx(from, to, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
            throw new IOException("Không đổi tên được " + from + " → " + to + " (mã " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")");
    }

    public static void Replace(string from, string to, string backup)
    {
        File.Replace(from, to, backup, true);
        Flush(to);   // File.Replace không WRITE_THROUGH
    }

    public static void Flush(string path)
    {
        // Flush(true) đẩy METADATA (size/time) cùng data (FlushFileBuffers trên handle GHI)
        using var f = new FileStream(path, FileMode.Open, FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.None);
        f.Flush(true);
    }

    private const uint MOVEFILE_REPLACE_EXISTING = 0x1;
    private const uint MOVEFILE_WRITE_THROUGH = 0x8;
}
