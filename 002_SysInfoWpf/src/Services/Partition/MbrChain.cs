/*
 * Edits and validates the extended-partition chain inside a flat MBR drive-layout buffer: a
 * 48-byte header followed by 144-byte entries, whose style, start, length, type and hidden-sector
 * fields are read at fixed offsets. Entries 0 to 3 are primary slots. From entry 4 on, each
 * logical partition takes a group of four entries, the first holding the logical and the second
 * the link to the next EBR. SetKind moves a partition between primary and logical by clearing its
 * slot, then calling AddContainer and AppendLogical or shrinking the container, and finally
 * Normalize. Normalize checks the logicals, recomputes the container bounds and EBR positions, and
 * passes them to Build, which writes a fresh buffer. PrepareForWrite and Check reuse Normalize,
 * with SectorOf supplying the sector size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Chuỗi MBR mở rộng: vùng mở rộng (container) + phân vùng logical (EBR).
/// <para>Header 48 byte, mỗi phần tử 144 byte. Logical = phần tử index >= 4, mỗi EBR chiếm 4 phần tử,
/// sắp đúng thứ tự. Container = cả khoảng các logical.</para>
/// </summary>
public static class MbrChain
{
    /// <summary>
    /// Within an entry, the start is at offset 8, the length at 16, the type byte at 32 and the
    /// HiddenSectors value at 36.
    /// </summary>
    const int H = 48, E = 144;
    /// <summary>
    /// Normalize uses this as the upper bound for the end of the extended region, and
    /// PrepareForWrite uses it as the disk size when none is known.
    /// </summary>
    public const long MaxMbrBytes = (long)2199023255552; // 2^41

    /// <summary>Loại vùng-mở-rộng (5/0F/85) — không tách mồ côi các loại này như phân vùng logical.</summary>
    public static bool IsContainerType(byte t) => t is 0x05 or 0x0F or 0x85;

    /// <summary>
    /// Every public method treats style 0 as the only layout that can hold a chain.
    /// </summary>
    static int Style(byte[] l) => BitConverter.ToInt32(l, 0);
    static long St(byte[] l, int i) => BitConverter.ToInt64(l, H + i * E + 8);
    static long Ln(byte[] l, int i) => BitConverter.ToInt64(l, H + i * E + 16);
    static byte Ty(byte[] l, int i) => l[H + i * E + 32];

    public static bool HasChain(byte[] l)
    {
        // Only this method and Normalize guard against a buffer shorter than the header.
        if (l == null || l.Length < H || Style(l) != 0) return false;
        int c = LayoutPatcher.Count(l);
        for (int i = 0; i < Math.Min(4, c); i++)
            if (Ln(l, i) > 0 && IsContainerType(Ty(l, i))) return true;
        // Entries from index 4 that carry a container type are EBR links, not logicals, so they
        // alone do not count as a chain.
        for (int i = 4; i < c; i++) if (Ln(l, i) > 0 && !IsContainerType(Ty(l, i))) return true;
        return false;
    }

    public static bool IsLogical(byte[] l, int i)
        => l != null && Style(l) == 0 && i >= 4 && i < LayoutPatcher.Count(l)
           && Ln(l, i) > 0 && !IsContainerType(Ty(l, i));

    /// <summary>Index vùng mở rộng (0..3), -1 nếu không có.</summary>
    public static int ContainerIndex(byte[] l)
    {
        // When several primary slots carry a container type, the lowest index wins.
        if (l == null || Style(l) != 0) return -1;
        for (int i = 0; i < Math.Min(4, LayoutPatcher.Count(l)); i++)
            if (Ln(l, i) > 0 && IsContainerType(Ty(l, i))) return i;
        return -1;
    }

    public static (long start, long length) Container(byte[] l)
    {
        int i = ContainerIndex(l);
        // A missing container is reported as start 0 and length 0.
        return i >= 0 ? (St(l, i), Ln(l, i)) : (0, 0);
    }

    /// <summary>Thêm 1 phân vùng logical (nhóm EBR mới) ở cuối chuỗi.</summary>
    public static byte[] AppendLogical(byte[] l, long start, long length, byte type, int sector)
    {
        int count = LayoutPatcher.Count(l);
        if (count < 4) throw new InvalidOperationException("Bảng MBR không hợp lệ.");
        int logicals = count - 4;
        // This is the number of existing four-entry groups, rounded up. For example, count 8 gives
        // 4 logicals and 1 group, so the result has 12 entries and the new logical lands at entry
        // 8. Count 6 also gives 1 group, leaving entries 6 and 7 zero.
        int ebrOld = (logicals + 3) / 4; // sau khi thêm: ebrOld+1 EBR * 4 phần tử
        byte[] o = new byte[H + (4 + (ebrOld + 1) * 4) * E];
        // Only the header and existing entries are copied, so the new group starts out zeroed
        // apart from the fields written below.
        Array.Copy(l, o, Math.Min(l.Length, H + count * E));
        int q = H + (4 + (ebrOld) * 4) * E;
        BitConverter.GetBytes(start).CopyTo(o, q + 8);
        BitConverter.GetBytes(length).CopyTo(o, q + 16);
        o[q + 32] = type;
        o[q + 34] = 0x01;
        // The header's entry count at offset 4 must match the grown buffer. The result is not yet
        // normalized; SetKind calls Normalize afterwards.
        BitConverter.GetBytes(4 + (ebrOld + 1) * 4).CopyTo(o, 4);
        return o;
    }

    /// <summary>Thêm phần tử vùng mở rộng vào khe chính trống đầu tiên.</summary>
    public static byte[] AddContainer(byte[] l, long start, long length, out string why)
    {
        why = "";
        // Returns null and puts the reason in why, instead of throwing.
        if (ContainerIndex(l) >= 0) { why = "đã có vùng mở rộng"; return null; }
        for (int i = 0; i < Math.Min(4, LayoutPatcher.Count(l)); i++)
        {
            int o = H + i * E;
            // Chỉ khe rỗng thật (Length = 0 và Type = 0).
            if (Ln(l, i) == 0 && l[o + 32] == 0)
            { byte[] n = (byte[])l.Clone();
              BitConverter.GetBytes(start).CopyTo(n, o + 8);
              BitConverter.GetBytes(length).CopyTo(n, o + 16);
              BitConverter.GetBytes(0).CopyTo(n, o + 24); // PartitionNumber
              // HiddenSectors is not set here; Normalize writes it for the container later.
              n[o + 32] = 0x0F; n[o + 33] = 0x00; n[o + 34] = 0x00;
              return n; }
        }
        why = "ổ MBR đã đủ 4 khe chính";
        return null;
    }

    /// <summary>Dựng lại CẢ chuỗi chuẩn: vùng mở rộng cover mọi logical, sắp thứ tự, thừa -> bỏ.</summary>
    public static byte[] Normalize(byte[] l, long diskSize, int sector)
    {
        // Layouts that are not MBR, or too short, pass through unchanged.
        if (l == null || l.Length < H || Style(l) != 0) return l;
        int count = LayoutPatcher.Count(l);
        if (count < 4) return l;
        // Sector sizes below 512 are raised to 512 before any alignment check.
        if (sector < 512) sector = 512;
        int ci = ContainerIndex(l);

        // logical = phần tử index >= 4
        var logs = new List<byte[]>();
        for (int i = 4; i < count; i++)
        {
            // Empty entries and container-type link entries are skipped, so only real logicals are
            // kept as detached 144-byte copies.
            if (Ln(l, i) <= 0 || IsContainerType(Ty(l, i))) continue;
            var e = new byte[E]; Array.Copy(l, H + i * E, e, 0, E); logs.Add(e);
        }
        if (ci < 0 && logs.Count == 0) return l;
        if (ci < 0) throw new InvalidOperationException("Có phân vùng logical nhưng không có vùng mở rộng.");

        var prim = new byte[4][];
        for (int i = 0; i < 4; i++) { prim[i] = new byte[E]; Array.Copy(l, H + i * E, prim[i], 0, E); }
        long ncs0 = St(l, ci), cee0 = ncs0 + Ln(l, ci);

        if (logs.Count == 0)
        {
            // Clearing from offset 8 to the end of the entry zeroes the length and type, which
            // turns the container slot back into a free primary slot.
            Array.Clear(prim[ci], 8, 136); // không còn logical -> bỏ vùng mở rộng
            return Build(l, prim, new List<byte[]>(), new List<long>(), 0, 0, -1);
        }

        logs = logs.OrderBy(S).ToList();
        foreach (var g in logs)
            if (S(g) % sector != 0 || L(g) % sector != 0 || L(g) <= 0) throw new InvalidOperationException("Phân vùng logical không căn sector.");
        for (int k = 1; k < logs.Count; k++)
            if (S(logs[k]) < S(logs[k - 1]) + L(logs[k - 1])) throw new InvalidOperationException("Hai phân vùng logical chồng nhau.");

        // These are the half-open ranges of every non-empty primary other than the container.
        var openingChildren = Enumerable.Range(0, 4).Where(i => i != ci && Ln(l, i) > 0).Select(i => (b: St(l, i), e: St(l, i) + Ln(l, i))).ToList();
        long firstOuter = S(logs[0]), lastOuter = S(logs[logs.Count - 1]) + L(logs[logs.Count - 1]);
        foreach (var c in openingChildren)
            foreach (var g in logs)
                if (S(g) < c.e && c.b < S(g) + L(g)) throw new InvalidOperationException("Phân vùng logical chồng lên phân vùng chính.");
        // EBR đầu tiên phải nằm sau mọi phân vùng chính phía trước (và sau sector 0).
        long newCs = sector;
        foreach (var c in openingChildren)
            if (c.e <= firstOuter) newCs = Math.Max(newCs, c.e);
        long diskLimit = Math.Min(diskSize, MaxMbrBytes);
        foreach (var c in openingChildren)
            if (c.b >= lastOuter) diskLimit = Math.Min(diskLimit, c.b);
        // The old container start is kept when it still lies below the first logical and above
        // newCs. Otherwise AllocCs picks a fresh spot, for example 1 MiB when the first logical
        // starts at 2 MiB.
        long newStart = ncs0 < firstOuter && ncs0 >= newCs ? ncs0 : AllocCs(firstOuter, newCs);
        long newCee = Math.Max(cee0, lastOuter);
        // The container keeps its old end when that is larger, but is pulled back to the limit,
        // though never below the last logical's end.
        if (newCee > diskLimit) newCee = Math.Max(lastOuter, diskLimit);
        if (newCee > diskLimit || lastOuter > diskLimit) throw new InvalidOperationException("Vùng mở rộng chạm phân vùng chính phía sau / vượt cuối ổ (hoặc mốc 2 TB của MBR).");
        foreach (var c in openingChildren)
            if (c.b < newCee && newStart < c.e) newCee = Math.Min(newCee, c.b);
        if (newCee < lastOuter) throw new InvalidOperationException("Vùng mở rộng chạm phân vùng chính.");

        var ebr = new List<long> { newStart };
        // Each further EBR goes in the gap between the previous logical's end and the next
        // logical's start.
        for (int k = 1; k < logs.Count; k++)
            ebr.Add(AllocCs(S(logs[k]), S(logs[k - 1]) + L(logs[k - 1])));

        BitConverter.GetBytes(newStart).CopyTo(prim[ci], 8);
        BitConverter.GetBytes(newCee - newStart).CopyTo(prim[ci], 16);
        // The container's HiddenSectors value is its absolute start in sectors.
        BitConverter.GetBytes((uint)(newStart / sector)).CopyTo(prim[ci], 36);
        return Build(l, prim, logs, ebr, newStart, sector, ci);

        static long S(byte[] g) => BitConverter.ToInt64(g, 8);
        static long L(byte[] g) => BitConverter.ToInt64(g, 16);

        // Vị trí EBR trước logical: ưu tiên 1 MB phía trước, không thì sector căn đầu tiên >= lowBound.
        long AllocCs(long start, long lowBound)
        {
            // 1048576 is 1 MiB. For example, with the previous logical ending at 10 MiB and the
            // next starting at 12 MiB, the EBR goes at 11 MiB.
            long mb = start - 1048576L;
            if (mb >= lowBound) return mb;
            // This rounds lowBound up to a sector boundary. If that rounded value reaches the
            // logical's own start, there is no free sector and the method throws.
            long aligned = (lowBound + sector - 1) / sector * sector;
            if (aligned < start) return aligned;
            throw new InvalidOperationException("Không còn chỗ cho EBR trước phân vùng logical ở " + (start / 1048576L) + " MB (cần ≥ 1 sector trống phía trước).");
        }
    }

    static byte[] Build(byte[] src, byte[][] prim, List<byte[]> logs, List<long> ebr, long ncs, int sector, int ci)
    {
        // Each logical gets a group of four entries; the third and fourth stay zero.
        int ec = 4 + logs.Count * 4;
        var o = new byte[H + ec * E];
        // The header is copied for its style and other fields, and the count is overwritten next.
        Array.Copy(src, o, H);
        BitConverter.GetBytes(ec).CopyTo(o, 4);
        for (int i = 0; i < 4; i++) Array.Copy(prim[i], 0, o, H + i * E, E);
        for (int d = 0; d < logs.Count; d++)
        {
            int p = H + (4 + d * 4) * E;
            Array.Copy(logs[d], 0, o, p, E);
            o[p + 33] = 0x00;
            // HiddenSectors của logical: tương đối EBR của nó
            BitConverter.GetBytes((uint)((BitConverter.ToInt64(logs[d], 8) - ebr[d]) / sector)).CopyTo(o, p + 36);
            if (d + 1 < logs.Count)
            {
                // Liên kết tới EBR kế tiếp: HiddenSectors tương đối đầu vùng mở rộng
                int q = p + E;
                long ns = BitConverter.ToInt64(logs[d + 1], 8);
                long nl = BitConverter.ToInt64(logs[d + 1], 16);
                BitConverter.GetBytes(ebr[d + 1]).CopyTo(o, q + 8);
                // The link covers the next EBR through the end of the next logical. The last group
                // gets no link.
                BitConverter.GetBytes(ns + nl - ebr[d + 1]).CopyTo(o, q + 16);
                o[q + 32] = 0x05;
                // Link offsets are measured from the container start, whereas a logical's own
                // offset is measured from its own EBR.
                BitConverter.GetBytes((uint)((ebr[d + 1] - ncs) / sector)).CopyTo(o, q + 36);
            }
        }
        // The flag is set on every entry, including zeroed ones.
        for (int i = 0; i < ec; i++) o[H + i * E + 28] = 0x01; // RewritePartition
        return o;
    }

    /// <summary>Đổi phân vùng chính &lt;-&gt; logical rồi dựng lại chuỗi. toLogical: true = chuyển phân vùng
    /// chính thành logical (thêm EBR, tạo vùng mở rộng nếu chưa có); false = chuyển logical đầu/cuối thành phân vùng chính.</summary>
    public static byte[] SetKind(byte[] l, long start, long length, bool toLogical, long diskSize, int sector, out string why)
    {
        // Failures return null with the reason in why. Exceptions raised by Normalize or
        // AppendLogical are turned into why by the catch below.
        why = "";
        if (l == null || Style(l) != 0) { why = "chỉ ổ MBR"; return null; }
        int count = LayoutPatcher.Count(l);
        int idx = LayoutPatcher.FindByOffset(l, start, length);
        if (idx < 0) { why = "không thấy phân vùng trong bảng"; return null; }
        if (sector < 512) sector = 512;
        var src = new byte[E];
        Array.Copy(l, H + idx * E, src, 0, E);
        byte type = (byte)src[32];

        try
        {
            if (toLogical)
            {
                if (idx >= 4 || IsContainerType(type)) { why = "đã là phân vùng logical"; return null; }
                long low = sector;
                for (int i = 0; i < count; i++)
                {
                    long end = St(l, i) + Ln(l, i);
                    // low becomes the end of the nearest non-container partition lying wholly
                    // before the target, and is at least one sector.
                    if (i != idx && Ln(l, i) > 0 && !IsContainerType(Ty(l, i)) && end <= start) low = Math.Max(low, end);
                }
                if (start - low < sector) { why = "không có chỗ cho EBR ngay trước phân vùng (cần ≥ 1 MB trống phía trước) - dời phân vùng sang phải 1 MB trước"; return null; }
                var un = (byte[])l.Clone();
                // Clearing the slot first frees it, so AddContainer can reuse it.
                Array.Clear(un, H + idx * E + 8, 136);
                if (ContainerIndex(un) < 0)
                {
                    // The new container starts 1 MiB before the partition when there is room, and
                    // otherwise at low. Normalize widens it afterwards as needed.
                    long cs0 = start - 1048576L >= low ? start - 1048576L : low;
                    un = AddContainer(un, cs0, start + length - cs0, out why);
                    if (un == null) return null;
                }
                un = AppendLogical(un, start, length, type, sector);
                return Normalize(un, diskSize, sector);
            }

            if (!IsLogical(l, idx)) { why = "đã là phân vùng chính"; return null; }
            var idxes = Enumerable.Range(4, count - 4).Where(i => IsLogical(l, i)).OrderBy(i => St(l, i)).ToList();
            // With a single logical, both flags are true.
            bool isFirst = idxes[0] == idx, isLast = idxes[idxes.Count - 1] == idx;
            if (!isFirst && !isLast) { why = "chỉ đổi được phân vùng logical ĐẦU hoặc CUỐI vùng mở rộng (phân vùng ở giữa sẽ chia đôi vùng mở rộng)"; return null; }

            int container = ContainerIndex(l);
            var br = (byte[])l.Clone();
            Array.Clear(br, H + idx * E + 8, 136);
            var rest = idxes.Where(i => i != idx).ToList();
            if (rest.Count > 0)
            {
                long cs = St(l, container); long cee = cs + Ln(l, container);
                // When the first logical leaves, the container moves up to 1 MiB before the next
                // logical, but never below the moved partition's end.
                if (isFirst) { long ns = St(l, rest[0]); cs = ns - 1048576L >= start + length ? ns - 1048576L : start + length; }
                if (isLast) cee = St(l, rest[rest.Count - 1]) + Ln(l, rest[rest.Count - 1]);
                if (cs >= cee) { why = "không co được vùng mở rộng"; return null; }
                BitConverter.GetBytes(cs).CopyTo(br, H + container * E + 8);
                BitConverter.GetBytes(cee - cs).CopyTo(br, H + container * E + 16);
            }
            // When no logicals remain, Normalize clears the container and frees its slot for the
            // search below.
            br = Normalize(br, diskSize, sector);

            int free = -1;
            for (int i = 0; i < 4; i++) if (Ln(br, i) == 0 && br[H + i * E + 32] == 0) { free = i; break; }
            if (free < 0) { why = "ổ MBR đã dùng hết 4 khe chính"; return null; }
            int o = H + free * E;
            BitConverter.GetBytes(start).CopyTo(br, o + 8); BitConverter.GetBytes(length).CopyTo(br, o + 16);
            // Byte 33 is zeroed and byte 34 set, matching the new logical entries written by
            // AppendLogical.
            br[o + 32] = type; br[o + 33] = 0x00; br[o + 34] = 0x01;
            // The primary's HiddenSectors value is its absolute start in sectors, which is what
            // SectorOf relies on.
            BitConverter.GetBytes((uint)(start / sector)).CopyTo(br, o + 36);
            // The 16 bytes from offset 40 of the original entry are carried over unchanged.
            Array.Copy(src, 40, br, o + 40, 16);
            for (int i = 0; i < LayoutPatcher.Count(br); i++) br[H + i * E + 28] = 0x01;
            // The second Normalize checks the new primary against the remaining logicals and trims
            // the container around it.
            return Normalize(br, diskSize, sector);
        }
        catch (InvalidOperationException ex) { why = ex.Message; return null; }
    }

    /// <summary>Suy kích thước sector từ StartingOffset / HiddenSectors của phân vùng chính (mặc định 512).</summary>
    public static int SectorOf(byte[] l)
    {
        if (l == null || Style(l) != 0) return 512;
        for (int i = 0; i < Math.Min(4, LayoutPatcher.Count(l)); i++)
        {
            long st = St(l, i);
            uint su = BitConverter.ToUInt32(l, H + i * E + 36);
            // Example: start 1048576 with HiddenSectors 2048 gives 512. Ratios other than 512,
            // 1024, 2048 or 4096 are ignored.
            if (Ln(l, i) > 0 && su > 0 && st % su == 0)
            {
                long r = st / su;
                if (r is 512 or 1024 or 2048 or 4096) return (int)r;
            }
        }
        return 512;
    }

    /// <summary>Chuẩn hoá chuỗi MBR mở rộng trước khi ghi (giữ nguyên nếu không có chuỗi).</summary>
    public static byte[] PrepareForWrite(byte[] l, long diskSize)
    {
        if (!HasChain(l)) return l;
        // A disk size of zero or less falls back to the MBR maximum.
        return Normalize(l, diskSize > 0 ? diskSize : MaxMbrBytes, SectorOf(l));
    }

    /// <summary>Kiểm tra chuỗi: "" nếu hợp lệ, ngược lại là lý do lỗi.</summary>
    public static string Check(byte[] l, long diskSize, int sector)
    {
        // The rebuilt layout is discarded; only whether Normalize throws matters.
        try { Normalize(l, diskSize, sector); return ""; }
        catch (InvalidOperationException ex) { return ex.Message; }
    }
}
