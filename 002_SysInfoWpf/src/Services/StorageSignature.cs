using System.Linq;

namespace SysInfoWpf.Services;

// Chữ ký cho "bản ngăn đã đọc vẫn còn nguyên?" của màn Xóa phân vùng — THUẦN để test được.
// Mang đủ định danh ổ, offset/size của phân vùng + meta volume (gồm serial).
public static class StorageSignature
{
    // Giới hạn tần suất làm mới: tối thiểu MinGap giữa hai lần; nếu đã chạy từ StormCount lần
    // trở lên trong Window thì giãn ra StormGap.
    public sealed class RefreshThrottle
    {
        public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan StormGap = TimeSpan.FromSeconds(30);
        public const int StormCount = 8;
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
        private readonly Queue<DateTime> _recent = new();
        private DateTime _last = DateTime.MinValue;

        public TimeSpan WaitBefore(DateTime nowUtc)
        {
            while (_recent.Count > 0 && nowUtc - _recent.Peek() > Window) _recent.Dequeue();
            // Example: 8 runs in the last minute means the next run waits until 30 s after the
            // previous one. With 7 runs the wait is only 2 s.
            TimeSpan gap = _recent.Count >= StormCount ? StormGap : MinGap;
            // Before any run, _last is MinValue, so the difference is huge and the wait comes out
            // as zero.
            TimeSpan wait = gap - (nowUtc - _last);
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        /// <summary>
        /// WaitBefore records nothing. Each actual refresh must call this, or the throttle never
        /// engages.
        /// </summary>
        public void MarkRun(DateTime nowUtc)
        {
            _last = nowUtc;
            _recent.Enqueue(nowUtc);
        }
    }

    public struct Disk
    {
        public string Index;
        public string PnpId;
        public string Serial;
        public long Size;
    }

    public struct Partition
    {
        public int Disk;
        public int Number;
        public long Offset;
        public long Size;
        public string Letter;
    }

    public struct Volume
    {
        public string Root;
        public int DriveType;
        public string Label;
        public string FileSystem;
        public long TotalBytes;
        public uint Serial;
    }

    public static string Build(IEnumerable<Disk> disks, IEnumerable<Partition> parts, IEnumerable<Volume> vols)
    {
        // Entries are sorted ordinally so enumeration order does not change the signature. The
        // disk serial is trimmed.
        string d = string.Join(";", (disks ?? Enumerable.Empty<Disk>())
            .Select(x => x.Index + "|" + x.PnpId + "|" + x.Size + "|" + (x.Serial ?? "").Trim()).OrderBy(x => x, StringComparer.Ordinal));
        string p = string.Join(";", (parts ?? Enumerable.Empty<Partition>())
            .Select(x => x.Disk + "." + x.Number + "@" + x.Offset + "+" + x.Size + ":" + x.Letter).OrderBy(x => x, StringComparer.Ordinal));
        // '#' separates the disk, partition and volume sections.
        return d + "#" + p + "#" + VolumePart(vols);
    }

    // Phần meta volume: root, loại ổ, nhãn, hệ tệp, dung lượng và serial — format hay đổi nhãn
    // cũng làm chữ ký lệch dù định danh ngăn (offset/size) không đổi.
    public static string VolumePart(IEnumerable<Volume> vols) =>
        string.Join(";", (vols ?? Enumerable.Empty<Volume>())
            .Select(v => (v.Root ?? "").ToUpperInvariant() + ":" + v.DriveType + ":" + v.Label + ":" + v.FileSystem + ":" + v.TotalBytes + ":" + (v.Serial).ToString("X8"))
            .OrderBy(x => x, StringComparer.Ordinal));
}
