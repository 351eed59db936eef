using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Nhật ký dời phân vùng - lưu TRƯỚC khi ghi bất kỳ khối nào để có thể tiếp tục
/// hoặc hoàn tác sau mất điện. Tiến độ giữa chừng ghi từng dòng vào file ".log"
/// đi kèm; các trường JSON chỉ lưu ở các mốc.
/// </summary>
public sealed class MoveJournal
{
    // -- thống kê của lần chạy (không lưu vào JSON) --
    [JsonIgnore] public long BytesRead;
    [JsonIgnore] public long BytesWritten;
    [JsonIgnore] public long BytesVerified;
    [JsonIgnore] public long ChunksCopied;
    [JsonIgnore] public long JournalWrites;
    [JsonIgnore] public long Pieces;
    [JsonIgnore] public double MsRead, MsWrite, MsVerify, MsJournal, MsFlush;

    public string StatsText() =>
        $"đọc {PartFmt.Size(BytesRead)} ({MsRead / 1000.0:0.0} s) · ghi {PartFmt.Size(BytesWritten)} ({MsWrite / 1000.0:0.0} s) · đọc lại xác minh {PartFmt.Size(BytesVerified)} ({MsVerify / 1000.0:0.0} s) · nhật ký {JournalWrites} lần ({MsJournal / 1000.0:0.0} s) · flush {MsFlush / 1000.0:0.0} s · khối chép {ChunksCopied} ({Pieces} đoạn cluster) / bỏ qua {SkippedChunks}"
+ (MetadataOnly ? " · CHỈ METADATA (không chép sector dữ liệu)" : "");

    /// <summary>Ghi thêm một dòng vào file ".log" (WriteThrough), mở và đóng file mỗi lần.</summary>
    public static void AppendProgress(string path, string line)
    {
        using var s = new FileStream(path + ".log", FileMode.Append, FileAccess.Write, FileShare.Read, 64, FileOptions.WriteThrough);
        // Lines are ASCII, and Replay reads them back with the same encoding.
        byte[] b = Encoding.ASCII.GetBytes(line + "\n");
        s.Write(b, 0, b.Length);
    }

    /// <summary>Mở một writer giữ sẵn handle của file ".log" để ghi nhiều dòng liên tiếp.</summary>
    public static ProgressWriter OpenProgress(string path) => new(path);

    /// <summary>Writer giữ một handle ".log" mở (Append, WriteThrough).</summary>
    public sealed class ProgressWriter : IDisposable
    {
        private readonly FileStream _f;
        internal ProgressWriter(string path)
        {
            _f = new FileStream(path + ".log", FileMode.Append, FileAccess.Write, FileShare.Read, 1,
                FileOptions.WriteThrough);
        }
        public void Append(string line)
        {
            byte[] b = Encoding.ASCII.GetBytes(line + "\n");
            _f.Write(b, 0, b.Length);
            // With a 1-byte buffer, WriteThrough and a Flush after each line, every line is
            // written through before Append returns.
            _f.Flush();
        }
        public void Dispose() => _f.Dispose();
    }

    /// <summary>Áp các dòng trong ".log" lên nhật ký: "I n" khối đang ghi, "D n" số khối
    /// đã xong, "R n" số khối đã hoàn tác, "C/T/H/B 0|1" các cờ CopyDone, TableUpdated,
    /// Hidden, BitmapSnapshot. Dòng hỏng bị bỏ qua.</summary>
    private static void Replay(MoveJournal j, string path)
    {
        if (!File.Exists(path + ".log")) return;
        string[] lines;
        // Write and Delete sharing let the log be read while a ProgressWriter still holds it open
        // for appending.
        using (var rs = new FileStream(path + ".log", FileMode.Open, FileAccess.Read,
                   FileShare.Read | FileShare.Write | FileShare.Delete))
        using (var rd = new StreamReader(rs, Encoding.ASCII))
            lines = rd.ReadToEnd().Split('\n');
        // The text after the last '\n' is an unterminated (possibly half-written) line and is skipped.
        foreach (string ln in lines[..^1])
        {
            string t = ln.Trim();
            // Each line is one letter, a space and a number. Short or non-numeric lines
            // fail this test and are skipped.
            if (t.Length >= 3 && t[1] == ' ' && long.TryParse(t[2..], out long num))
            {
                if (t[0] == 'I') j.IntentChunk = num;
                else if (t[0] == 'D') { if (num > j.ChunksDone) j.ChunksDone = num; if (j.IntentChunk == num - 1) j.IntentChunk = -1; }
                else if (t[0] == 'R') { if (num > j.RolledBack) j.RolledBack = num; }
                else if (t[0] == 'C') j.CopyDone = num != 0;
                else if (t[0] == 'T') j.TableUpdated = num != 0;
                else if (t[0] == 'H') j.Hidden = num != 0;
                else if (t[0] == 'B') j.BitmapSnapshot = num != 0;
            }
        }
    }

    public bool MetadataOnly { get; set; } // chỉ sửa metadata: bỏ qua toàn bộ chép/đọc lại
    public string Id { get; set; } = "";
    public string DiskId { get; set; } = "";
    public int DiskNumber { get; set; }
    public int PartitionNumber { get; set; }
    public long OldOffset { get; set; }
    public long NewOffset { get; set; }
    public long Length { get; set; }
    public long NewLength { get; set; }
    public int ChunkSize { get; set; }
    public string OrigTypeHex { get; set; } = "";
    public string HideTypeHex { get; set; } = "";
    public bool Hidden { get; set; }
    // Số khối ĐANG được ghi, lưu trước mỗi lần ghi (dòng "I n" trong `.log`).
    // -1 = không có khối nào đang ghi; Replay đưa về -1 khi gặp "D" tương ứng.
    public long IntentChunk { get; set; } = -1;
    public bool BitmapSnapshot { get; set; }
    public long ChunksDone { get; set; }
    public long RolledBack { get; set; }
    public string State { get; set; } = "planned";
    public bool BootScheduled { get; set; }
    public bool CopyDone { get; set; }
    public bool TableUpdated { get; set; }
    public long SkippedChunks { get; set; }
    /// <summary>
    /// This is ceiling division: a Length of 100 MB with a ChunkSize of 32 MB gives 4 chunks, the
    /// last holding 4 MB.
    /// </summary>
    public long ChunkCount => (Length + ChunkSize - 1) / ChunkSize;

    public void Save(string path)
    {
        string tmp = path + ".new";
        string json = JsonSerializer.Serialize(this);
        using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                   FileOptions.WriteThrough))
        {
            byte[] b = Encoding.UTF8.GetBytes(json);
            s.Write(b, 0, b.Length);
            // Flush(true) pushes the bytes to the device before the file can replace the journal.
            s.Flush(true);
        }
        // đọc lại để chắc chắn ghi đúng trước khi thay nhật ký cũ
        var check = JsonSerializer.Deserialize<MoveJournal>(File.ReadAllText(tmp));
        if (check == null || check.Id != Id || check.ChunksDone != ChunksDone || check.State != State)
            throw new IOException("Nhật ký vừa ghi đọc lại không khớp - dừng để an toàn.");
        // Replace keeps the previous journal as .bak, which Load falls back to when the main file
        // is unreadable.
        if (File.Exists(path)) DurableFile.Replace(tmp, path, path + ".bak");
        else DurableFile.Move(tmp, path);
    }

    public static MoveJournal Load(string path)
    {
        Exception? last = null;
        foreach (string cand in new[] { path, path + ".bak" })
        {
            try
            {
                if (!File.Exists(cand)) continue;
                var j = JsonSerializer.Deserialize<MoveJournal>(File.ReadAllText(cand));
                // ChunkSize > 0 also guards the division in ChunkCount.
                if (j != null && !string.IsNullOrEmpty(j.Id) && j.Length > 0 && j.ChunkSize > 0)
                {
                    // The log is always replayed from path + ".log", even when the JSON came from
                    // the .bak copy, so progress recorded after the last save is reapplied on top
                    // of either copy.
                    Replay(j, path);
                    return j;
                }
                // Only the first failure is kept as the inner exception.
                last ??= new InvalidDataException("Nhật ký thiếu trường bắt buộc: " + cand);
            }
            catch (Exception ex) { last ??= ex; }
        }
        // hỏng cả hai bản = không hoàn tác/tiếp tục được - PHẢI nổi lên,
        // tuyệt đối không trả null như "không có việc".
        throw new InvalidDataException("Nhật ký dời phân vùng HỎNG (cả bản chính và .bak): " + path, last);
    }
}
