/*
 * Checks whether a disk can switch between MBR and GPT, builds the byte layouts for either style,
 * and turns a write plan into text and back. The layout buffers share one shape: a 48-byte header
 * whose first int is the style (0 for MBR, 1 for GPT) and whose second is the entry count,
 * followed by 144-byte entries holding offset at +8, length at +16 and the type at +32. Plan
 * produces the entries, Encode and Decode carry them as text, and BuildMbr or BuildGpt turns them
 * into a layout. TableDigest, run on both a written layout and the plan, yields strings that can
 * be compared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Chuyen doi bo tri dia giua MBR va GPT + ma hoa ke hoach cho helper.
/// </summary>
public static class LayoutConvert
{
    public const int Header = 48;
    public const int Entry = 144;

    /// <summary>Kiem tra o GPT co chuyen sang MBR duoc khong; chuoi rong = duoc.</summary>
    public static string CheckToMbr(DiskLayout d)
    {
        // An empty return means the conversion may go ahead; any other value is the reason to
        // refuse.
        if (d.Style != "GPT") return "Ổ không phải GPT.";
        if (d.IsBoot || d.IsSystem || d.Parts.Any(p => p.Kind == PartKind.Os || p.Kind == PartKind.Esp))
            return "Ổ chứa Windows / EFI - không chuyển sang MBR khi đang chạy (máy UEFI cần GPT để khởi động).";
        var nonMsr = d.Parts.Where(p => p.Kind != PartKind.Unallocated && p.Kind != PartKind.Msr).ToList();
        // With more than four partitions, the first three by offset stay primary and the rest
        // become logical, so each partition from index 3 on needs at least one sector free before
        // it for its EBR. For example, with 512-byte sectors a fourth partition starting exactly
        // where the third ends is refused.
        if (nonMsr.Count > 4)
        {
            var ordered = nonMsr.OrderBy(p => p.Offset).ToList();
            int sec = System.Math.Max(512, d.SectorSize);
            for (int i = 3; i < ordered.Count; i++)
                if (ordered[i].Offset - ordered[i - 1].End < sec)
                    return "MBR chỉ có 4 khe chính; " + (ordered.Count - 3) + " phân vùng cuối phải thành logical nhưng phân vùng "
                        + (ordered[i].Letter == '\0' ? "" : ordered[i].Letter + ": ")
                        + "nằm sát phân vùng trước (không có chỗ cho EBR). Dời phân vùng chừa 1 MB rồi thử lại.";
        }
        // 1L << 41 is 2^32 sectors of 512 bytes, which is 2 TiB.
        if (nonMsr.Any(p => p.End > (1L << 41)))
            return "Có phân vùng vượt mốc 2 TB - MBR không quản lý được.";
        if (nonMsr.Any(p => p.Kind == PartKind.OtherSystem))
            return "Có phân vùng hệ thống lạ - không chuyển.";
        return "";
    }

    public static string CheckToGpt(DiskLayout d)
    {
        if (d.Style != "MBR") return "Ổ không phải MBR.";
        if (d.IsBoot || d.IsSystem || d.Parts.Any(p => p.Kind == PartKind.Os))
            return "Ổ Windows: dùng mục Chuyển MBR sang GPT (ổ Windows, mbr2gpt).";
        // Can cho bang GPT chinh o dau o va bang du phong o cuoi o
        var listed = d.Parts.Where(p => p.Kind != PartKind.Unallocated).ToList();
        int sec = System.Math.Max(512, d.SectorSize);
        // The primary GPT needs 34 sectors at the start (protective MBR, header and 32 entry
        // sectors), and the backup needs 33 at the end. With 512-byte sectors that is 17408 bytes
        // at the start; with 4096-byte sectors it is 139264.
        if (listed.Any(p => p.Offset < 34L * sec))
            return "Phân vùng đầu nằm quá sát đầu ổ - không đủ chỗ cho bảng GPT.";
        if (listed.Any(p => p.End > d.Size - 33L * sec))
            return "Phân vùng cuối nằm quá sát cuối ổ - không đủ chỗ cho bảng GPT dự phòng.";
        return "";
    }

    /// <summary>Loai MBR: Recovery la 0x27, FAT32 la 0x0C, con lai 0x07.</summary>
    public static byte MbrTypeFor(PartInfo p) => p.Kind == PartKind.Recovery ? (byte)0x27
        : (p.FileSystem == "FAT32" ? (byte)0x0C : (byte)0x07);

    public static byte[] BuildMbr(uint signature, IList<LayoutEntry> parts, int sectorSize = 512, long diskSize = 0)
    {
        // >4 phan vung: 3 khe chinh + chuoi logical EBR.
        int sec = sectorSize >= 512 ? sectorSize : 512;
        // With more than four entries, a three-entry primary table is built first, then an
        // extended container is added and logical partitions are chained into it.
        if (parts.Count > 4)
        {
            var ordered = parts.OrderBy(p => p.Offset).ToList();
            var prim = BuildMbr(signature, ordered.Take(3).ToList(), sec, 0);
            // The container starts 1 MiB before the fourth partition, but not before the third
            // ends. For example, if the third ends at 10 GiB and the fourth starts at 10 GiB + 2
            // MiB, the container starts at 10 GiB + 1 MiB. If that point is not below the fourth
            // offset, it falls back to one sector before it.
            long ccOff = System.Math.Max(ordered[2].Offset + ordered[2].Length, ordered[3].Offset - (1L << 20));
            if (ccOff >= ordered[3].Offset) ccOff = ordered[3].Offset - sec;
            long ccLen = ordered[ordered.Count - 1].Offset + ordered[ordered.Count - 1].Length - ccOff;
            // AddContainer returns null together with a reason, which is raised as an
            // ArgumentException.
            byte[] buf = MbrChain.AddContainer(prim, ccOff, ccLen, out string why)
                ?? throw new System.ArgumentException(why);
            for (int i = 3; i < ordered.Count; i++)
            {
                buf = MbrChain.AppendLogical(buf, ordered[i].Offset, ordered[i].Length, ordered[i].MbrType, sec);
                // The id for each logical partition goes into the entry at index Count(buf) minus
                // 4, using the same formula as for primary entries.
                int entryAt = Header + (LayoutPatcher.Count(buf) - 4) * Entry;
                MbrPartitionId(signature, ordered[i].Offset).ToByteArray().CopyTo(buf, entryAt + 40);
            }
            // Without a known disk size, the 2 TiB MBR limit is passed to Normalize instead.
            return MbrChain.Normalize(buf, diskSize > 0 ? diskSize : (1L << 41), sec);
        }
        var b = new byte[Header + 4 * Entry];
        System.BitConverter.GetBytes((uint)0).CopyTo(b, 0);
        System.BitConverter.GetBytes(4).CopyTo(b, 4);
        System.BitConverter.GetBytes(signature).CopyTo(b, 8);
        // All four slots are written and flagged for rewrite, so slots beyond parts.Count go out
        // empty and clear whatever was there.
        for (int i = 0; i < 4; i++)
        {
            int e = Header + i * Entry;
            System.BitConverter.GetBytes((uint)0).CopyTo(b, e);
            b[e + 28] = 1; // RewritePartition
            if (i >= parts.Count) continue;
            var p = parts[i];
            System.BitConverter.GetBytes(p.Offset).CopyTo(b, e + 8);
            System.BitConverter.GetBytes(p.Length).CopyTo(b, e + 16);
            System.BitConverter.GetBytes(i + 1).CopyTo(b, e + 24);
            b[e + 32] = p.MbrType;
            b[e + 33] = 0;
            b[e + 34] = 1; // RecognizedPartition
            // Hidden sectors is the offset in sectors, truncated to uint. For example, an offset
            // of 1 MiB with 512-byte sectors gives 2048.
            System.BitConverter.GetBytes((uint)(p.Offset / sec)).CopyTo(b, e + 36);
            MbrPartitionId(signature, p.Offset).ToByteArray().CopyTo(b, e + 40);
        }
        return b;
    }

    /// <summary>MBR khong co PartitionId: lay 16 byte tu (signature + offset) lam dinh danh on dinh.</summary>
    public static System.Guid MbrPartitionId(uint signature, long offset)
    {
        // Bytes 0-3 hold the signature, bytes 4-7 stay zero and bytes 8-15 hold the offset, so the
        // same disk and offset always give the same Guid.
        var g = new byte[16];
        System.BitConverter.GetBytes(signature).CopyTo(g, 0);
        System.BitConverter.GetBytes(offset).CopyTo(g, 8);
        return new System.Guid(g);
    }

    /// <summary>
    /// The buffer holds at least one entry even when parts is empty. Only the first 48 bytes of
    /// headerFromGet are kept, and its style and count are then overwritten.
    /// </summary>
    public static byte[] BuildGpt(byte[] headerFromGet, IList<LayoutEntry> parts)
    {
        // Giu header goc
        var layout = new byte[Header + System.Math.Max(1, parts.Count) * Entry];
        System.Array.Copy(headerFromGet, 0, layout, 0, Header);
        System.BitConverter.GetBytes(1).CopyTo(layout, 0);                 // GPT
        System.BitConverter.GetBytes(parts.Count).CopyTo(layout, 4);

        for (int i = 0; i < parts.Count; i++)
        {
            int e = Header + i * Entry;
            var p = parts[i];
            System.BitConverter.GetBytes(1).CopyTo(layout, e);            // GPT
            System.BitConverter.GetBytes(p.Offset).CopyTo(layout, e + 8);
            System.BitConverter.GetBytes(p.Length).CopyTo(layout, e + 16);
            System.BitConverter.GetBytes(i + 1).CopyTo(layout, e + 24);  // partition number
            layout[e + 28] = 1;                                           // RewritePartition
            p.GptType.ToByteArray().CopyTo(layout, e + 32);
            // Header's value of 48 is used here as the offset of the partition id inside the
            // entry.
            p.GptId.ToByteArray().CopyTo(layout, e + Header);
            System.BitConverter.GetBytes(p.Attributes).CopyTo(layout, e + 64);
            var name = p.Name ?? "";
            // Names are cut to 35 UTF-16 characters (70 bytes), so the 72-byte name field always
            // ends in at least one zero character.
            var ta2 = System.Text.Encoding.Unicode.GetBytes(name.Length <= 35 ? name : name.Substring(0, 35));
            System.Array.Copy(ta2, 0, layout, e + 72, System.Math.Min(ta2.Length, 72));
        }
        return layout;
    }

    // ===== ma hoa ke hoach cho helper =====
    public static string Encode(IEnumerable<LayoutEntry> e) => string.Join(";",
        e.Select(x => x.Offset + "," + x.Length + "," + x.MbrType.ToString("X2") + "," + x.GptType.ToString("D") + "," + x.GptId.ToString("D") + "," + x.Attributes.ToString("X") + "," + System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(x.Name ?? ""))));

    /// <summary>
    /// Records are split on ';' and fields on ','. Records with fewer than 7 fields keep the
    /// default GptId, Attributes and Name. Invalid Base64 leaves Name unset, while a bad number or
    /// Guid throws.
    /// </summary>
    public static System.Collections.Generic.List<LayoutEntry> Decode(string s)
    {
        var list = new System.Collections.Generic.List<LayoutEntry>();
        foreach (var t in (s ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var v = t.Split(',');
            var e = new LayoutEntry { Offset = long.Parse(v[0]), Length = long.Parse(v[1]), MbrType = System.Convert.ToByte(v[2], 16), GptType = System.Guid.Parse(v[3]) };
            if (v.Length >= 7)
            {
                e.GptId = System.Guid.Parse(v[4]);
                e.Attributes = System.Convert.ToUInt64(v[5], 16);
                try { e.Name = System.Text.Encoding.Unicode.GetString(System.Convert.FromBase64String(v[6])); } catch { }
            }
            list.Add(e);
        }
        return list;
    }

    /// <summary>Ke hoach: cac phan vung sap theo offset (bo MSR khi chuyen sang MBR).</summary>
    public static List<LayoutEntry> Plan(DiskLayout d, string to) =>
        d.Parts.Where(p => p.Kind != PartKind.Unallocated && !(to == "MBR" && p.Kind == PartKind.Msr))
            .OrderBy(p => p.Offset)
            .Select(p => new LayoutEntry
            {
                Offset = p.Offset,
                Length = p.Size,
                MbrType = LayoutConvert.MbrTypeFor(p),
                GptType = p.Kind == PartKind.Recovery ? LayoutEntry.Recovery : LayoutEntry.BasicData,
                Attributes = p.Kind == PartKind.Recovery ? unchecked((ulong)0x8000000000000001) : 0
            }).ToList();

    /// <summary>
    /// Chu ky bo tri dia (offset+length cua cac phan vung), bo qua phan vung extended cua MBR.
    /// dropMsr: bo MSR cua bang GPT.
    /// </summary>
    public static string TableDigest(byte[] layout, bool dropMsr)
    {
        // For MBR layouts, extended-container entries are skipped. For GPT with dropMsr, entries
        // with the MSR type GUID are skipped, so a GPT table can be compared with an MBR plan.
        int style = System.BitConverter.ToInt32(layout, 0);
        int n = System.BitConverter.ToInt32(layout, 4);
        var list = new System.Collections.Generic.List<(long off, long len)>();
        // The loop stops at the count or when the next entry would run past the buffer, whichever
        // comes first.
        for (int i = 0; i < n && Header + (i + 1) * Entry <= layout.Length; i++)
        {
            int e = Header + i * Entry;
            long off = System.BitConverter.ToInt64(layout, e + 8), len = System.BitConverter.ToInt64(layout, e + 16);
            if (len <= 0) continue;
            if (style == 0 && MbrChain.IsContainerType(layout[e + 32])) continue; // đấy là EBR, KHÔNG phải phân vùng
            if (dropMsr && style == 1)
            {
                var g = new byte[16]; System.Array.Copy(layout, e + 32, g, 0, 16);
                if (string.Equals(new System.Guid(g).ToString("B"), "{e3c9e316-0b5c-4db8-817d-f92df00215ae}",
                    System.StringComparison.OrdinalIgnoreCase)) continue;
            }
            list.Add((off, len));
        }
        return Digest(list);
    }

    /// <summary>Cung chu ky nay tu ke hoach dang muon ghi.</summary>
    public static string TableDigest(IEnumerable<LayoutEntry> plan)
        => Digest(plan.Where(p => p.Length > 0).Select(p => (p.Offset, p.Length)));

    private static string Digest(IEnumerable<(long off, long len)> entries)
    {
        var sb = new System.Text.StringBuilder();
        // Sorting by offset then length makes the string independent of entry order. For example,
        // one partition at 1 MiB of 100 MiB gives "1048576:104857600;".
        foreach (var e in entries.OrderBy(x => x.off).ThenBy(x => x.len)) sb.Append(e.off).Append(':').Append(e.len).Append(';');
        return sb.ToString();
    }

    /// <summary>Danh sach (offset, length) cua bang phan vung, sap theo offset.</summary>
    public static System.Collections.Generic.List<(long off, long len)> Entries(byte[] layout)
    {
        // Unlike TableDigest, this keeps MSR entries. It skips only MBR container entries and zero
        // or negative lengths, then sorts by offset.
        int n = System.BitConverter.ToInt32(layout, 4);
        var list = new System.Collections.Generic.List<(long, long)>();
        for (int i = 0; i < n && Header + (i + 1) * Entry <= layout.Length; i++)
        {
            int e = Header + i * Entry;
            long off = System.BitConverter.ToInt64(layout, e + 8), len = System.BitConverter.ToInt64(layout, e + 16);
            if (System.BitConverter.ToInt32(layout, 0) == 0 && MbrChain.IsContainerType(layout[e + 32])) continue;
            if (len > 0) list.Add((off, len));
        }
        return list.OrderBy(x => x.Item1).ToList();
    }
}
