/*
 * Plans offline NTFS resizes that move a volume's start or end by rewriting metadata only, and
 * performs the cluster copies a shrink needs. Core (shrink from the start or the end) and
 * PrepareExtendLeft follow the same path. Each reads the boot sector and the key system records,
 * then walks every in-use MFT record and rewrites each non-resident run list into new-volume
 * cluster numbers, claiming every target cluster in a fresh bitmap. The rewritten records,
 * $MFTMirr, $Bitmap, an emptied $LogFile and new boot sectors then go to the writer. A shrink also
 * fills Plan.Copies, which CopyMoved must carry out before the writer's output is applied, because
 * changed records are placed at the copy destinations. The remaining helpers do the low-level work
 * for both paths: update sequences, attribute lookup, run list decoding and encoding, and
 * virtual-to-physical mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services.Partition
{
    /// <summary>
    /// Thu NHỎ phân vùng NTFS NGOẠI TUYẾN từ phía ĐẦU (hoặc phía CUỐI) chỉ bằng cách sửa metadata: các cụm đang
    /// dùng trong phần bị cắt được chép sang chỗ trống của phần giữ lại, mọi run list trong $MFT được dịch lùi D
    /// cluster, còn $Bitmap, $MFTMirr, $LogFile và boot sector được viết lại. Có thể đặt cờ DIRTY để Windows chạy
    /// chkdsk ở lần khởi động sau. Không hỗ trợ $MFT có attribute list hoặc ổ có cluster hỏng.
    /// </summary>
    public static class NtfsLeftShrink
    {
        /// <summary>
        /// Result of one plan: volume geometry, counts for the summary and, for a shrink, the
        /// cluster copies. Delta is in bytes and D in clusters; D is 0 for a shrink from the end.
        /// </summary>
        public sealed class Plan
        {
            /// <summary>
            /// OldClusters and NewClusters are the volume sizes in clusters before and after. A
            /// left shrink gets NewClusters as OldClusters minus D; an extend-left gets it from the
            /// enlarged sector count.
            /// </summary>
            public long Delta, D, OldClusters, NewClusters;
            /// <summary>
            /// UsedNew counts bits set in the new bitmap. Orphans counts old in-use clusters that
            /// no rewritten run claims, floored at zero.
            /// </summary>
            public long UsedNew, Orphans;
            /// <summary>
            /// Cs is the cluster size in bytes, Bps bytes per sector, RecSize the MFT record size,
            /// and BootClusters the length of $Boot.
            /// </summary>
            public int Cs, Bps, RecSize, BootClusters;
            public long CopyClusters, RecordsChanged, Records;
            /// <summary>
            /// Each entry is source cluster, destination cluster and length. All are old-volume
            /// cluster numbers, because the copy runs while the volume is still in its old place.
            /// </summary>
            public List<(long oldLcn, long newLcn, long len)> Copies = new();
            public string Summary = "";
        }

        /// <summary>
        /// One relocated chunk of the cut region: OldStart and Len in old clusters, and NewOld the
        /// destination, also as an old-volume cluster.
        /// </summary>
        private sealed class Map
        {
            public long OldStart, Len, NewOld;
        }

        /// <summary>Chuẩn bị thu nhỏ: <paramref name="delta"/> = byte cắt ở đầu (bội số cluster);
        /// viết bản ghi sửa metadata vào <paramref name="w"/> ở <paramref name="absBase"/> (tuyệt đối).
        /// Trả tóm tắt + danh sách cluster cần chép. Ném lỗi nếu vượt phạm vi hỗ trợ (không đụng ổ).</summary>
        public static Plan Prepare(IBlockDevice dev, long delta, long newPartStartBytes, bool setDirty,
            FsEditLog.Writer w, long absBase)
        { return Core(dev, delta, newPartStartBytes, setDirty, w, absBase, 0); }

        /// <summary>Thu NHỎ phân vùng NTFS ngoại tuyến từ PHÍA CUỐI: các run nằm trong phần bị cắt được chép sang
        /// chỗ trống trong phần giữ lại. <paramref name="newPartBytes"/> là cỡ mới của phân vùng.</summary>
        public static Plan PrepareRight(IBlockDevice dev, long newPartBytes, bool setDirty,
            FsEditLog.Writer w, long absBase)
        { return Core(dev, 0, 0, setDirty, w, absBase, newPartBytes); }

        /// <summary>
        /// Shared by Prepare and PrepareRight. A positive rightBytes selects the cut-from-the-end
        /// mode; otherwise delta bytes are cut from the start. The device is only read here; every
        /// change goes to w.
        /// </summary>
        private static Plan Core(IBlockDevice dev, long delta, long newPartStartBytes, bool setDirty,
            FsEditLog.Writer w, long absBase, long rightBytes)
        {
            bool right = rightBytes > 0;
            var b = Rd(dev, 0, 512);
            // Requires the OEM id at offset 3 and the 0x55AA signature at the end of sector 0.
            if (Encoding.ASCII.GetString(b, 3, 8) != "NTFS    " || b[510] != 0x55 || b[511] != 0xAA)
                throw new InvalidDataException("Không phải NTFS.");
            int bps = BitConverter.ToUInt16(b, 11), spc = b[13];
            if (bps is not (512 or 1024 or 2048 or 4096)) throw new InvalidDataException("bps không hợp lệ.");
            // A sectors-per-cluster byte above 128 encodes a negative power of two: byte 244 gives
            // 1 << 12 = 4096 sectors.
            long spc2 = spc <= 128 ? spc : 1L << (256 - spc);
            int cs = (int)(spc2 * bps);
            if (cs > 64 * 1024) throw new InvalidOperationException("Cluster > 64 KB - không hỗ trợ.");
            // TotalSectors is at offset 40. The integer division drops a partial trailing cluster.
            long sectors = BitConverter.ToInt64(b, 40);
            long clusters = sectors / spc2;
            long newSectors;
            if (right)
            {
                // One sector at the end is kept back for the backup boot sector, which is written
                // right after the last counted sector. For example, 10 GiB at 512 bytes per sector
                // gives 20,971,519 sectors.
                newSectors = rightBytes / bps - 1;
                long newClusters = newSectors / spc2;
                if (newSectors <= 0 || newClusters >= clusters)
                    throw new InvalidOperationException("Kích thước mới không nhỏ hơn volume hiện tại.");
                // Derived only for the summary. Example: 1,000,000 old clusters, 900,000 new
                // clusters and 4 KiB clusters give 100,000 × 4096 bytes.
                delta = (clusters - newClusters) * cs;
            }
            else
            {
                if (delta <= 0 || delta % cs != 0) throw new InvalidOperationException("Phần cắt phải là bội số cỡ cluster.");
                // Each cut cluster removes spc2 sectors; delta / cs is the same D used below.
                newSectors = sectors - delta / cs * spc2;
            }
            long mftLcn = BitConverter.ToInt64(b, 48);
            sbyte cpr = (sbyte)b[64];
            // A positive byte counts clusters per record. A negative byte gives the record size as
            // 2^-value bytes, so -10 gives 1024.
            int rs = cpr > 0 ? cpr * cs : 1 << -cpr;
            if (rs is not (1024 or 4096)) throw new InvalidOperationException($"Cỡ bản ghi MFT {rs} - không hỗ trợ.");
            long D = right ? 0 : delta / cs;
            var p = new Plan { Delta = delta, D = D, OldClusters = clusters, NewClusters = right ? newSectors / spc2 : clusters - D, Cs = cs, Bps = bps, RecSize = rs };
            if (p.NewClusters < 4096) throw new InvalidOperationException("Phân vùng sau khi cắt quá nhỏ.");

            // ---- đọc $MFT (bản ghi 0) ----
            byte[] rec0 = Rd(dev, mftLcn * cs, rs);
            // Record 0 is read directly at the MFT LCN from the boot sector, because its run list
            // is what locates every other record.
            if (!Fix(rec0, bps)) throw new InvalidDataException("Bản ghi $MFT hỏng.");
            // An attribute list would spread $MFT's runs across other records, and the in-place
            // run rewrite below cannot follow that.
            if (HasAttr(rec0, 0x20)) throw new InvalidOperationException("$MFT có attribute list (MFT rất phân mảnh) - không hỗ trợ; dùng cách dời thường.");
            int da = FindAttr(rec0, 0x80, null);
            if (da < 0 || rec0[da + 8] == 0) throw new InvalidDataException("Không thấy $DATA của $MFT.");
            var mftRuns = Runs(rec0, da);
            // Record count is the $MFT data size (at +48) divided by the record size; for example,
            // 256 MiB / 1024 = 262,144 records, and the main loop visits each of them.
            long records = BitConverter.ToInt64(rec0, da + 48) / rs;
            p.Records = records;

            // ---- đọc $Bitmap (MFT#6) ----
            byte[] rec6 = ReadRecord(dev, mftRuns, 6, rs, cs, bps);
            int ba = FindAttr(rec6, 0x80, null);
            // One bit per old cluster. Alloc uses it to find free destinations, and the orphan
            // count reuses it.
            var oldBm = ReadStream(dev, Runs(rec6, ba), (clusters + 7) / 8, cs);

            // ---- kiểm tra an toàn: phiên bản + dirty + $Boot đúng 1 run, cluster 0 ----
            byte[] rec3 = ReadRecord(dev, mftRuns, 3, rs, cs, bps);
            int va = FindAttr(rec3, 0x70, null);
            if (va < 0 || rec3[va + 8] != 0) throw new InvalidDataException("Không đọc được $VOLUME_INFORMATION.");
            // For a resident attribute the value offset is at +20. In the value, +8 and +9 hold
            // the major and minor version, and bit 0 of the flags at +10 is the dirty bit.
            int vo = va + BitConverter.ToUInt16(rec3, va + 20);
            if (rec3[vo + 8] is not 3)
                throw new InvalidOperationException($"Phiên bản NTFS {rec3[vo + 8]}.{rec3[vo + 9]} - chỉ hỗ trợ 3.x.");
            if ((BitConverter.ToUInt16(rec3, vo + 10) & 1) != 0)
                throw new InvalidOperationException("Volume đang DIRTY - chạy chkdsk trước.");
            byte[] rec7 = ReadRecord(dev, mftRuns, 7, rs, cs, bps);
            int ga = FindAttr(rec7, 0x80, null);
            var bootRuns = Runs(rec7, ga);
            // The new boot is written as one block at new cluster 0, so $Boot must be exactly one
            // run starting at cluster 0.
            if (bootRuns.Count != 1 || bootRuns[0].lcn != 0) throw new InvalidDataException("$Boot không ở cluster 0.");
            int boot = (int)bootRuns[0].len;
            p.BootClusters = boot;

            // In a left shrink every old cluster below B is either cut away or becomes the new
            // $Boot area, so any data there has to move.
            long B = D + boot;                 // volume mới bắt đầu từ cluster này (đã gồm vùng boot)
            // Destinations are searched upward from here and cur never goes back, so no free
            // cluster is handed out twice.
            long cur = right ? boot : B;       // con trỏ chỗ chứa đích
            // A left shrink may place data anywhere up to the old end; a right shrink only below
            // the new end.
            long limit = right ? p.NewClusters : clusters;
            var maps = new List<Map>();
            // Bits here use new-volume cluster numbers. Claim sets them and rejects any bit that
            // is already set.
            var newBm = new byte[(p.NewClusters + 7) / 8];

            // ---- $MFTMirr (MFT#1): số bản ghi được sao ----
            byte[] rec1 = ReadRecord(dev, mftRuns, 1, rs, cs, bps);
            int ma = FindAttr(rec1, 0x80, null);
            // Count of records mirrored by $MFTMirr: its data size divided by the record size, at
            // least 4 and never more than records. For example, a 4096-byte mirror with 1024-byte
            // records gives 4.
            int N = (int)Math.Min(records, Math.Max(4, BitConverter.ToInt64(rec1, ma + 48) / rs));

            // Records below N are held until the end so they can go to both $MFT and the mirror.
            // The target run lists are filled in when records 0, 1, 2, 6 and 7 are reached.
            byte[][] cachedRecs = new byte[N][];
            List<(long lcn, long len)> mftR = null, mirrR = null, logR = null, bmR = null;
            long logSize = 0, newBmBytes = 0, bmAlloc = 0;
            byte[] bootSector = null;

            // ---------------- cấp chỗ trống cho ĐÍCH ----------------
            (long lcn, long len) Alloc(long want)
            {
                while (cur < limit && Used(oldBm, cur)) cur++;          // bỏ qua các cluster đang giữ dữ liệu
                // Alloc skips used clusters and then returns the free stretch starting at cur, up
                // to want clusters long. It may return less than want, and callers loop until they
                // have enough. Running out of space before limit throws.
                if (cur >= limit) throw new InvalidOperationException(right
                    ? "Không đủ chỗ trống trong phần giữ lại để chuyển dữ liệu ở phần bị cắt."
                    : "Không đủ chỗ trống phía sau để chuyển dữ liệu đầu ổ.");
                long s = cur;
                while (cur < limit && cur - s < want && !Used(oldBm, cur)) cur++;
                // Example: want 10, clusters 500–505 free and 506 used returns (500, 6) and leaves
                // cur at 506.
                return (s, cur - s);
            }

            // A cluster outside the new volume or already claimed throws. This catches runs left
            // pointing into the cut region and clusters shared by two files.
            void Claim(long lcn, long len)
            {
                for (long c = lcn; c < lcn + len; c++)
                {
                    if (c < 0 || c >= p.NewClusters) throw new InvalidDataException("Run list trỏ ra ngoài volume mới.");
                    if (Used(newBm, c)) throw new InvalidDataException("Hai tệp dùng chung cluster (liên kết chéo) - chạy chkdsk trước.");
                    newBm[c >> 3] |= (byte)(1 << (int)(c & 7));
                }
            }

            // Dịch run list sang volume mới: đoạn nằm trong phần bị cắt được cấp chỗ mới (và ghi vào danh sách chép),
            // đoạn còn lại chỉ lùi D. Mọi cluster đích được claim trong bitmap mới.
            List<(long lcn, long len)> Remap(List<(long lcn, long len)> runs, bool isBoot)
            {
                var o = new List<(long lcn, long len)>();

                void Add(long lcn, long len)
                {
                    // Merges a run into the previous one when they are physically contiguous, and
                    // joins consecutive sparse runs: (90,10) followed by (100,5) becomes (90,15).
                    if (o.Count > 0 && lcn >= 0 && o[^1].lcn >= 0 && o[^1].lcn + o[^1].len == lcn) o[^1] = (o[^1].lcn, o[^1].len + len);
                    else if (o.Count > 0 && lcn < 0 && o[^1].lcn < 0) o[^1] = (-1, o[^1].len + len);
                    else o.Add((lcn, len));
                }

                // $Boot does not go through Copies. It is pinned at new cluster 0, and its bytes
                // are written later from bootSector.
                if (isBoot) { Add(0, boot); Claim(0, boot); return o; }
                foreach (var (lcn, len) in runs)
                {
                    // Sparse runs take no space and stay sparse.
                    if (lcn < 0) { Add(-1, len); continue; }
                    if (lcn + len > clusters) throw new InvalidDataException("Run list vượt cuối volume.");
                    long remaining = len, start = lcn;
                    while (remaining > 0)
                    {
                        // In a left shrink, old clusters below B must move. In a right shrink,
                        // clusters at or past the new end must move.
                        if (right ? start >= p.NewClusters : start < B)   // đoạn cần chép
                        {
                            // Only the part below B is moved here; the rest of the run takes the
                            // shift branch on the next pass of the loop.
                            long want = right ? remaining : Math.Min(remaining, B - start);
                            while (want > 0)
                            {
                                var (no, l) = Alloc(want);
                                maps.Add(new Map { OldStart = start, Len = l, NewOld = no });
                                p.Copies.Add((start, no, l)); p.CopyClusters += l;
                                // no is an old-volume cluster; subtracting D gives its new number.
                                // For example, D 1000 and no 5000 give new cluster 4000.
                                Add(no - D, l); Claim(no - D, l);
                                start += l; remaining -= l; want -= l;
                            }
                        }
                        else                                              // giữ nguyên: chỉ lùi D
                        {
                            // In right mode a run that crosses the new end is split: the part
                            // below NewClusters stays, and the rest moves on the next pass.
                            long l = right ? Math.Min(remaining, p.NewClusters - start) : remaining;
                            Add(start - D, l); Claim(start - D, l);
                            start += l; remaining -= l;
                        }
                    }
                }
                return o;
            }

            // Each record is read from its old position through the original run list, so the walk
            // never depends on rewritten runs.
            for (long r = 0; r < records; r++)
            {
                long vb = r * rs;
                long ex0 = PhysOf(mftRuns, vb, cs);
                // Sparse parts of the MFT's virtual space hold no record.
                if (ex0 < 0) continue;
                var rec = Rd(dev, ex0, rs);
                if (Encoding.ASCII.GetString(rec, 0, 4) != "FILE")
                {
                    // The first 16 records are system files and must be valid. Any later record
                    // without the FILE signature is left as it is.
                    if (r < 16) throw new InvalidDataException($"Bản ghi hệ thống {r} hỏng.");
                    continue;
                }
                // Flag bit 0 at offset 22 marks a record in use. Free records may hold stale run
                // lists, so they are ignored.
                if ((BitConverter.ToUInt16(rec, 22) & 1) == 0) continue;
                if (!Fix(rec, bps)) throw new InvalidDataException($"Bản ghi MFT {r} hỏng fixup - chạy chkdsk trước.");
                bool changed = false;
                int ao = BitConverter.ToUInt16(rec, 20);
                // Attributes are walked by their length field up to the 0xFFFFFFFF terminator.
                // Each non-resident attribute gets its run list rewritten.
                while (ao + 16 <= rs)
                {
                    uint t = BitConverter.ToUInt32(rec, ao);
                    int len = BitConverter.ToInt32(rec, ao + 4);
                    if (t == 0xFFFFFFFF) break;
                    // A zero or overlong length would stall the walk or read past the record, so
                    // it aborts the plan.
                    if (len <= 0 || ao + len > rs) throw new InvalidDataException($"Thuộc tính hỏng ở bản ghi {r}.");
                    if (rec[ao + 8] != 0)
                    {
                        string name = AttrName(rec, ao);
                        var runs = Runs(rec, ao);
                        List<(long lcn, long len)> remapped;
                        // $BadClus:$Bad is a single sparse run as long as the volume. Any real run
                        // is a bad cluster, and bad clusters cannot be relocated.
                        if (r == 8 && t == 0x80 && name == "$Bad")
                        {
                            foreach (var x in runs) if (x.lcn >= 0) throw new InvalidOperationException("Ổ có cluster hỏng ($BadClus) - không hỗ trợ.");
                            // Replaced by one sparse run of the new size. LastVCN at +24 and the
                            // allocated, data and initialized sizes at +40, +48 and +56 are set to
                            // match.
                            remapped = new() { (-1, p.NewClusters) };
                            // LastVCN + các cỡ = theo volume mới
                            BitConverter.GetBytes(p.NewClusters - 1).CopyTo(rec, ao + 24);
                            foreach (int o in new[] { 40, 48, 56 }) BitConverter.GetBytes(p.NewClusters * cs).CopyTo(rec, ao + o);
                        }
                        else remapped = Remap(runs, r == 7 && t == 0x80 && name == "");

                        if (r == 6 && t == 0x80 && name == "")
                        {
                            // $Bitmap theo kích thước MỚI, làm tròn lên 8 byte
                            newBmBytes = (p.NewClusters + 63) / 64 * 8;
                            bmAlloc = BitConverter.ToInt64(rec, ao + 40);
                            // A shrink only changes the bitmap's size within its existing
                            // allocation; no clusters are added.
                            if (newBmBytes > bmAlloc) throw new InvalidDataException("$Bitmap cấp phát không đủ.");
                            BitConverter.GetBytes(newBmBytes).CopyTo(rec, ao + 48);  // DataSize
                            BitConverter.GetBytes(newBmBytes).CopyTo(rec, ao + 56);  // InitializedSize
                            bmR = remapped;
                        }
                        // The new run lists of $MFT, $MFTMirr, $LogFile and $Bitmap are kept for
                        // the writes after the loop.
                        if (r == 0 && t == 0x80 && name == "") mftR = remapped;
                        if (r == 1 && t == 0x80 && name == "") mirrR = remapped;
                        // The log's data size at +48 sets how many bytes are overwritten later.
                        if (r == 2 && t == 0x80 && name == "") { logR = remapped; logSize = BitConverter.ToInt64(rec, ao + 48); }
                        if (r == 7 && t == 0x80 && name == "")
                            bootSector = ReadStream(dev, runs, (long)boot * cs, cs);   // đọc boot sector cũ
                        // WriteRuns moves the rest of the record. Adding its shift to len keeps ao
                        // stepping onto the next attribute.
                        int shift = WriteRuns(rec, ao, remapped, rs, r);
                        len += shift;
                        changed = true;
                    }
                    else if (r == 3 && t == 0x70 && setDirty)
                    {
                        // Sets bit 0 of the $VOLUME_INFORMATION flags so that the next check finds
                        // the volume dirty.
                        int o = ao + BitConverter.ToUInt16(rec, ao + 20);
                        BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(rec, o + 10) | 1)).CopyTo(rec, o + 10);
                        changed = true;
                    }
                    ao += len;
                }
                // Record 0 is processed first, and every later record is placed through mftR, so
                // it must exist by now.
                if (r == 0 && mftR == null) throw new InvalidDataException("Không dịch được run list $MFT.");
                if (changed) p.RecordsChanged++;
                // Records are re-protected before they are stored. Changed records past N go
                // straight to their place in the new $MFT. Unchanged ones are not written, because
                // their bytes already reach that place, either where they are or through the
                // copies in CopyMoved.
                if (r < N) { Unfix(rec, bps); cachedRecs[r] = rec; }
                else if (changed) { Unfix(rec, bps); w.Add(absBase + PhysOfNew(mftR, vb, cs, D), rec); }
            }
            if (mftR == null || mirrR == null || logR == null || bmR == null || bootSector == null)
                throw new InvalidDataException("Thiếu tệp hệ thống $MFT/$MFTMirr/$LogFile/$Bitmap/$Boot.");

            // N bản ghi đầu đã sửa: ghi vào $MFT và gom lại cho $MFTMirr
            var mbuf = new byte[N * rs];
            for (int i = 0; i < N; i++)
            {
                // A record below N that was not cached (not in use, or no FILE signature) is taken
                // raw from its old position, so the mirror still receives N full records.
                byte[] r = cachedRecs[i] ?? Rd(dev, PhysOf(mftRuns, (long)i * rs, cs), rs);
                if (i < 4 && cachedRecs[i] == null) throw new InvalidDataException($"Bản ghi hệ thống {i} không đọc được.");
                // Each of the first N records goes to its final $MFT slot and into the mirror
                // buffer, in the same form.
                w.Add(absBase + PhysOfNew(mftR, (long)i * rs, cs, D), r);
                Array.Copy(r, 0, mbuf, i * rs, rs);
            }
            WriteStream(w, absBase, mirrR, mbuf, cs, D);

            // $Bitmap mới: bit các cluster đích + đánh dấu phần đệm ngoài volume là đang dùng
            long bmBytes = (newBmBytes + cs - 1) / cs * cs;
            if (bmBytes > bmAlloc) throw new InvalidDataException("$Bitmap cấp phát không đủ.");
            var bmBuf = new byte[bmBytes];
            Array.Copy(newBm, bmBuf, Math.Min(newBm.Length, bmBuf.Length));
            // Bits from NewClusters to the end of the written buffer are set, so space past the
            // volume never counts as free.
            for (long c = p.NewClusters; c < bmBytes * 8; c++) bmBuf[c >> 3] |= (byte)(1 << (int)(c & 7));
            WriteStream(w, absBase, bmR, bmBuf, cs, D);

            long totN = 0;
            // PopCount adds the set bits of each byte, giving every cluster claimed by the
            // rewritten runs.
            foreach (byte x in newBm) totN += System.Numerics.BitOperations.PopCount(x);
            p.UsedNew = totN;
            // số cluster bitmap ghi "đang dùng" nhưng không thuộc tệp nào - chkdsk sẽ giải phóng
            long totOld = 0;
            for (long c = 0; c < clusters; c++) if (Used(oldBm, c)) totOld++;
            // Both counts include the boot clusters, so this is simply old in-use clusters minus
            // newly claimed ones.
            p.Orphans = totOld - boot - (totN - boot);
            if (p.Orphans < 0) p.Orphans = 0;
            // Tolerance is the larger of 64 MiB and 1% of used space. Example: 1,000,000 used 4
            // KiB clusters make 1% about 39 MiB, so the 64 MiB limit applies.
            if (p.Orphans * cs > Math.Max(64L << 20, totOld * cs / 100))
                throw new InvalidDataException($"Bitmap có {p.Orphans} cluster đang dùng không thuộc tệp nào - chạy chkdsk trước.");

            // $LogFile: điền 0xFF (log trống), rồi viết boot sector mới + bản sao ở cuối volume
            var ff = new byte[1 << 22];
            // A 4 MiB block of 0xFF is reused for each piece written over the log.
            for (int i = 0; i < ff.Length; i++) ff[i] = 0xFF;
            long left = logSize, at = 0;
            while (left > 0)
            {
                int k = (int)Math.Min(ff.Length, left);
                // Phys splits each piece into physically contiguous writes at the log's new
                // location.
                foreach (var (off, len) in Phys(logR, at, k, cs, D))
                    w.Add(absBase + off, ff, 0, len);
                at += k; left -= k;
            }
            // Offsets 48 and 56 take the first new run of $MFT and $MFTMirr as their start
            // clusters.
            BitConverter.GetBytes(newSectors).CopyTo(bootSector, 40);   // TotalSectors
            BitConverter.GetBytes(mftR[0].lcn).CopyTo(bootSector, 48);
            BitConverter.GetBytes(mirrR[0].lcn).CopyTo(bootSector, 56);
            if (!right)
            {
                // Hidden sectors is a 32-bit field at offset 28, so larger values are clamped. A
                // right shrink keeps the start and leaves the field alone.
                long hidden = newPartStartBytes / bps;                   // "hidden sectors" = đầu phân vùng mới
                BitConverter.GetBytes(hidden > uint.MaxValue ? uint.MaxValue : (uint)hidden).CopyTo(bootSector, 28);
            }
            // New cluster 0 lies at old cluster D, so the full $Boot goes there. The one-sector
            // backup goes right after the last counted sector.
            w.Add(absBase + D * cs, bootSector);
            w.Add(absBase + D * cs + newSectors * bps, bootSector, 0, bps);

            string copied = PartFmt.Size(p.CopyClusters * cs);
            // The copy size and the used size of the new volume are shown side by side, and
            // orphans are reported only when there are any.
            p.Summary = right
                ? $"NTFS: cắt {PartFmt.Size(delta)} cuối volume (ngoại tuyến) · chép {copied} từ phần bị cắt (kể cả tệp hệ thống) · viết lại {p.RecordsChanged}/{records} bản ghi MFT" +
                  (p.Orphans > 0 ? $" · {p.Orphans} cluster mồ côi (chkdsk sẽ giải phóng)" : "")
                : $"NTFS: cắt {PartFmt.Size(delta)} đầu volume · chép {copied} (thay vì dời cả {PartFmt.Size(totN * cs)}) · viết lại {p.RecordsChanged}/{records} bản ghi MFT" +
                  (p.Orphans > 0 ? $" · {p.Orphans} cluster mồ côi (chkdsk sẽ giải phóng)" : "");
            return p;
        }

        /// <summary>Nới phân vùng NTFS sang trái: mọi cluster dữ liệu giữ nguyên vị trí vật lý (không chép), mọi
        /// run list được dịch tới D cluster, $Bitmap được nới thêm vào phần mới nếu cần; $MFT, $MFTMirr, $LogFile và
        /// boot sector được viết lại qua writer. <paramref name="devNew"/> là view phân vùng MỚI. Ném lỗi nếu cấu trúc
        /// vượt giới hạn (fixup hỏng, $MFT có attribute list, phần nới quá nhỏ) - không đụng ổ.</summary>
        public static Plan PrepareExtendLeft(IBlockDevice devNew, long delta, long newPartStartBytes,
            bool setDirty, FsEditLog.Writer w, long absBase)
        {
            // The old volume begins delta bytes into the new partition. Every read goes through
            // this view, while writes use new-partition offsets from absBase.
            var dev = new PartitionView(devNew, delta, devNew.Length - delta);   // volume cũ, không có phần mới
            var b = Rd(dev, 0, 512);
            if (Encoding.ASCII.GetString(b, 3, 8) != "NTFS    " || b[510] != 0x55 || b[511] != 0xAA)
                throw new InvalidDataException("Không phải NTFS.");
            int bps = BitConverter.ToUInt16(b, 11), spc = b[13];
            if (bps is not (512 or 1024 or 2048 or 4096)) throw new InvalidDataException("bps không hợp lệ.");
            long spc2 = spc <= 128 ? spc : 1L << (256 - spc);
            int cs = (int)(spc2 * bps);
            if (cs > 64 * 1024) throw new InvalidOperationException("Cluster > 64 KB - không hỗ trợ.");
            // delta must be whole clusters, because run lists can only move by whole clusters.
            if (delta <= 0 || delta % cs != 0) throw new InvalidOperationException("Phần nới phải là bội số cỡ cluster.");
            long sectors = BitConverter.ToInt64(b, 40);
            long clusters = sectors / spc2;
            long D = delta / cs;
            // The added bytes count as sectors; NewClusters below follows from the larger total.
            long newSectors = sectors + delta / bps;
            long mftLcn = BitConverter.ToInt64(b, 48);
            sbyte cpr = (sbyte)b[64];
            int rs = cpr > 0 ? cpr * cs : 1 << -cpr;
            if (rs is not (1024 or 4096)) throw new InvalidOperationException($"Cỡ bản ghi MFT {rs} - không hỗ trợ.");
            var p = new Plan { Delta = delta, D = D, OldClusters = clusters, NewClusters = newSectors / spc2, Cs = cs, Bps = bps, RecSize = rs };

            var rec0 = Rd(dev, mftLcn * cs, rs);
            if (!Fix(rec0, bps)) throw new InvalidDataException("Bản ghi $MFT hỏng.");
            if (HasAttr(rec0, 0x20)) throw new InvalidOperationException("$MFT có attribute list (MFT rất phân mảnh) - không hỗ trợ; dùng cách dời thường.");
            int da = FindAttr(rec0, 0x80, null);
            if (da < 0 || rec0[da + 8] == 0) throw new InvalidDataException("Không thấy $DATA của $MFT.");
            var mftRuns = Runs(rec0, da);
            long records = BitConverter.ToInt64(rec0, da + 48) / rs;
            p.Records = records;

            // ---- kiểm tra an toàn: phiên bản + dirty + $Boot đúng 1 run, cluster 0 ----
            byte[] rec3 = ReadRecord(dev, mftRuns, 3, rs, cs, bps);
            int va = FindAttr(rec3, 0x70, null);
            if (va < 0 || rec3[va + 8] != 0) throw new InvalidDataException("Không đọc được $VOLUME_INFORMATION.");
            int vo = va + BitConverter.ToUInt16(rec3, va + 20);
            if (rec3[vo + 8] is not 3)
                throw new InvalidOperationException($"Phiên bản NTFS {rec3[vo + 8]}.{rec3[vo + 9]} - chỉ hỗ trợ 3.x.");
            if ((BitConverter.ToUInt16(rec3, vo + 10) & 1) != 0)
                throw new InvalidOperationException("Volume đang DIRTY - chạy chkdsk trước.");
            byte[] rec7 = ReadRecord(dev, mftRuns, 7, rs, cs, bps);
            var bootRuns = Runs(rec7, FindAttr(rec7, 0x80, null));
            if (bootRuns.Count != 1 || bootRuns[0].lcn != 0) throw new InvalidDataException("$Boot không ở cluster 0.");
            int boot = (int)bootRuns[0].len;
            p.BootClusters = boot;

            // $Bitmap (MFT#6): có cần nới thêm cluster cho bitmap lớn hơn không
            var rec6 = ReadRecord(dev, mftRuns, 6, rs, cs, bps);
            int ba = FindAttr(rec6, 0x80, null);
            long oldBmAlloc = BitConverter.ToInt64(rec6, ba + 40);
            // Example: 1,000,000 new clusters need 125,000 bitmap bytes, or 126,976 bytes (31
            // clusters) allocated at 4 KiB. An old 30-cluster allocation then gives extra = 1.
            long newBmBytes = (p.NewClusters + 63) / 64 * 8;
            long newBmAlloc = (newBmBytes + cs - 1) / cs * cs;
            long extra = newBmAlloc > oldBmAlloc ? (newBmAlloc - oldBmAlloc + cs - 1) / cs : 0;
            // New clusters 0 to boot + extra - 1 must fit in the added space, which ends at new
            // cluster D, where old cluster 0 now lies.
            if (D < boot + extra)
                throw new InvalidOperationException($"Phần nới quá nhỏ (cần ≥ {boot + extra} cluster).");
            var newBm = new byte[(p.NewClusters + 7) / 8];

            // ---- $MFTMirr (MFT#1): số bản ghi được sao ----
            byte[] rec1 = ReadRecord(dev, mftRuns, 1, rs, cs, bps);
            int ma = FindAttr(rec1, 0x80, null);
            int N = (int)Math.Min(records, Math.Max(4, BitConverter.ToInt64(rec1, ma + 48) / rs));

            byte[][] cachedRecs = new byte[N][];
            List<(long lcn, long len)> mftR = null, mirrR = null, logR = null, bmR = null;
            long logSize = 0, bmAlloc = 0;
            byte[] bootSector = null;

            void Claim(long lcn, long len)
            {
                for (long c = lcn; c < lcn + len; c++)
                {
                    if (c < 0 || c >= p.NewClusters) throw new InvalidDataException("Run list trỏ ra ngoài volume mới.");
                    if (Used(newBm, c)) throw new InvalidDataException("Hai tệp dùng chung cluster (liên kết chéo) - chạy chkdsk trước.");
                    newBm[c >> 3] |= (byte)(1 << (int)(c & 7));
                }
            }

            // Dịch run list tới D cluster (dữ liệu giữ nguyên vị trí vật lý), claim cluster đích.
            List<(long lcn, long len)> Shift(List<(long lcn, long len)> runs)
            {
                var o = new List<(long lcn, long len)>();
                // Each real run moves up by D because the data stays in place and only the volume
                // start moves back. Sparse runs pass through unchanged.
                foreach (var (lcn, len) in runs)
                {
                    if (lcn < 0) { o.Add((-1, len)); continue; }
                    if (lcn + len > clusters) throw new InvalidDataException("Run list vượt cuối volume.");
                    o.Add((lcn + D, len));
                    Claim(lcn + D, len);
                }
                return o;
            }

            // Same record walk as Core, but run lists are shifted rather than relocated, so
            // nothing needs copying.
            for (long r = 0; r < records; r++)
            {
                long vb = r * rs;
                long ex0 = PhysOf(mftRuns, vb, cs);
                if (ex0 < 0) continue;
                var rec = Rd(dev, ex0, rs);
                if (Encoding.ASCII.GetString(rec, 0, 4) != "FILE")
                {
                    if (r < 16) throw new InvalidDataException($"Bản ghi hệ thống {r} hỏng.");
                    continue;
                }
                if ((BitConverter.ToUInt16(rec, 22) & 1) == 0) continue;
                if (!Fix(rec, bps)) throw new InvalidDataException($"Bản ghi MFT {r} hỏng fixup - chạy chkdsk trước.");
                bool changed = false;
                int ao = BitConverter.ToUInt16(rec, 20);
                while (ao + 16 <= rs)
                {
                    uint t = BitConverter.ToUInt32(rec, ao);
                    int len = BitConverter.ToInt32(rec, ao + 4);
                    if (t == 0xFFFFFFFF) break;
                    if (len <= 0 || ao + len > rs) throw new InvalidDataException($"Thuộc tính hỏng ở bản ghi {r}.");
                    if (rec[ao + 8] != 0)
                    {
                        string name = AttrName(rec, ao);
                        var runs = Runs(rec, ao);
                        List<(long lcn, long len)> remapped;
                        if (r == 8 && t == 0x80 && name == "$Bad")
                        {
                            foreach (var x in runs) if (x.lcn >= 0) throw new InvalidOperationException("Ổ có cluster hỏng ($BadClus) - không hỗ trợ.");
                            remapped = new() { (-1, p.NewClusters) };
                            // LastVCN + các cỡ = theo volume mới
                            BitConverter.GetBytes(p.NewClusters - 1).CopyTo(rec, ao + 24);
                            foreach (int o in new[] { 40, 48, 56 }) BitConverter.GetBytes(p.NewClusters * cs).CopyTo(rec, ao + o);
                        }
                        else if (r == 7 && t == 0x80 && name == "")
                        {
                            // The old $Boot stream is read now and written later at the start of
                            // the new partition. Its old clusters are not claimed, so they become
                            // free.
                            bootSector = ReadStream(dev, runs, (long)boot * cs, cs);   // boot mới ở cluster 0 của phần mới
                            remapped = new() { (0, boot) };
                            Claim(0, boot);
                        }
                        else remapped = Shift(runs);

                        if (r == 6 && t == 0x80 && name == "")
                        {
                            if (extra > 0)
                            {
                                // nới $Bitmap bằng các cluster ngay sau boot mới
                                remapped.Add((boot, extra));
                                Claim(boot, extra);
                                // LastVCN becomes the total run length minus one, and the
                                // allocated size grows by the extra clusters.
                                BitConverter.GetBytes(remapped.Sum(x => x.len) - 1).CopyTo(rec, ao + 24);
                                BitConverter.GetBytes(oldBmAlloc + extra * cs).CopyTo(rec, ao + 40);
                            }
                            // bmAlloc is taken after any growth, so the size check below accepts
                            // the enlarged bitmap.
                            bmAlloc = BitConverter.ToInt64(rec, ao + 40);
                            BitConverter.GetBytes(newBmBytes).CopyTo(rec, ao + 48);  // DataSize
                            BitConverter.GetBytes(newBmBytes).CopyTo(rec, ao + 56);  // InitializedSize
                            bmR = remapped;
                        }
                        if (r == 0 && t == 0x80 && name == "") mftR = remapped;
                        if (r == 1 && t == 0x80 && name == "") mirrR = remapped;
                        if (r == 2 && t == 0x80 && name == "") { logR = remapped; logSize = BitConverter.ToInt64(rec, ao + 48); }
                        int shift = WriteRuns(rec, ao, remapped, rs, r);
                        len += shift;
                        changed = true;
                    }
                    else if (r == 3 && t == 0x70 && setDirty)
                    {
                        int o = ao + BitConverter.ToUInt16(rec, ao + 20);
                        BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(rec, o + 10) | 1)).CopyTo(rec, o + 10);
                        changed = true;
                    }
                    ao += len;
                }
                if (r == 0 && mftR == null) throw new InvalidDataException("Không dịch được run list $MFT.");
                if (changed) p.RecordsChanged++;
                if (r < N) { Unfix(rec, bps); cachedRecs[r] = rec; }
                else if (changed) { Unfix(rec, bps); w.Add(absBase + PhysOfNew(mftR, vb, cs, 0), rec); }
            }
            if (mftR == null || mirrR == null || logR == null || bmR == null || bootSector == null)
                throw new InvalidDataException("Thiếu tệp hệ thống $MFT/$MFTMirr/$LogFile/$Bitmap/$Boot.");

            // N bản ghi đầu đã sửa: ghi vào $MFT và gom lại cho $MFTMirr
            var mbuf = new byte[N * rs];
            for (int i = 0; i < N; i++)
            {
                byte[] r = cachedRecs[i] ?? Rd(dev, PhysOf(mftRuns, (long)i * rs, cs), rs);
                if (i < 4 && cachedRecs[i] == null) throw new InvalidDataException($"Bản ghi hệ thống {i} không đọc được.");
                w.Add(absBase + PhysOfNew(mftR, (long)i * rs, cs, 0), r);
                Array.Copy(r, 0, mbuf, i * rs, rs);
            }
            WriteStream(w, absBase, mirrR, mbuf, cs, 0);

            // $Bitmap mới: bit các cluster đích + đánh dấu phần đệm ngoài volume là đang dùng
            if (newBmAlloc > bmAlloc) throw new InvalidDataException("$Bitmap cấp phát không đủ.");
            var bmBuf = new byte[newBmAlloc];
            Array.Copy(newBm, bmBuf, Math.Min(newBm.Length, bmBuf.Length));
            // Bits from NewClusters to the end of the allocation are set, so space past the volume
            // never counts as free.
            for (long c = p.NewClusters; c < newBmAlloc * 8; c++) bmBuf[c >> 3] |= (byte)(1 << (int)(c & 7));
            WriteStream(w, absBase, bmR, bmBuf, cs, 0);

            long totN = 0;
            foreach (byte x in newBm) totN += System.Numerics.BitOperations.PopCount(x);
            p.UsedNew = totN;
            // số cluster bitmap ghi "đang dùng" nhưng không thuộc tệp nào - chkdsk sẽ giải phóng
            var oldMapBuf = ReadStream(dev, Runs(rec6, ba), (clusters + 7) / 8, cs);
            long totOld = 0;
            for (long c = 0; c < clusters; c++) if (Used(oldMapBuf, c)) totOld++;
            // The extra bitmap clusters were never part of the old volume, so they are left out of
            // the comparison.
            p.Orphans = Math.Max(0, totOld - (totN - extra));
            if (p.Orphans * cs > Math.Max(64L << 20, totOld * cs / 100))
                throw new InvalidDataException($"Bitmap có {p.Orphans} cluster đang dùng không thuộc tệp nào - chạy chkdsk trước.");

            // $LogFile: điền 0xFF (log trống), rồi viết boot sector mới + bản sao ở cuối volume
            var ff = new byte[1 << 22];
            for (int i = 0; i < ff.Length; i++) ff[i] = 0xFF;
            long left = logSize, at = 0;
            while (left > 0)
            {
                int k = (int)Math.Min(ff.Length, left);
                foreach (var (off, len) in Phys(logR, at, k, cs, 0))
                    w.Add(absBase + off, ff, 0, len);
                at += k; left -= k;
            }
            BitConverter.GetBytes(newSectors).CopyTo(bootSector, 40);   // TotalSectors
            BitConverter.GetBytes(mftR[0].lcn).CopyTo(bootSector, 48);
            BitConverter.GetBytes(mirrR[0].lcn).CopyTo(bootSector, 56);
            long hidden = newPartStartBytes / bps;                       // "hidden sectors" = đầu phân vùng mới
            BitConverter.GetBytes(hidden > uint.MaxValue ? uint.MaxValue : (uint)hidden).CopyTo(bootSector, 28);
            // Written at new cluster 0, the start of the new partition. The backup goes right
            // after the last sector of the enlarged volume.
            w.Add(absBase, bootSector);
            w.Add(absBase + newSectors * bps, bootSector, 0, bps);

            p.Summary = $"NTFS: nới {PartFmt.Size(delta)} sang trái - CHỈ sửa metadata, không chép dữ liệu · viết lại {p.RecordsChanged}/{records} bản ghi MFT" +
                        (p.Orphans > 0 ? $" · {p.Orphans} cluster mồ côi (chkdsk sẽ giải phóng)" : "");
            return p;
        }

        /// <summary>Chép các cluster trong <see cref="Plan.Copies"/> tới chỗ mới, đọc lại để kiểm tra sau mỗi khối.
        /// Chạy TRƯỚC khi áp dụng metadata - nếu lỗi, ổ vẫn nguyên vẹn.</summary>
        public static void CopyMoved(IBlockDevice dev, Plan p, Action<double> progress = null)
        {
            // Two 8 MiB buffers: one carries the data, the other holds what is read back.
            var buf = new byte[8 << 20];
            var verify = new byte[8 << 20];
            long done = 0;
            // Destinations were free in the old bitmap and sources were in use. No copy can
            // overwrite a source that is still to be read, whatever the order of Copies.
            foreach (var (from, to, len) in p.Copies)
            {
                long at = 0;
                while (at < len)
                {
                    // Each chunk is as many clusters as fit in the buffer, for example 2048
                    // clusters of 4 KiB.
                    int k = (int)Math.Min(buf.Length / p.Cs, len - at);
                    int bytes = k * p.Cs;
                    dev.Read((from + at) * p.Cs, buf, bytes);
                    dev.Write((to + at) * p.Cs, buf, bytes);
                    // Each chunk is read back right after it is written and compared byte for byte
                    // before moving on.
                    dev.Read((to + at) * p.Cs, verify, bytes);
                    if (!verify.AsSpan(0, bytes).SequenceEqual(buf.AsSpan(0, bytes)))
                        throw new IOException($"Đọc lại không khớp khi chuyển cluster {from + at}. Chưa sửa metadata - ổ nguyên vẹn.");
                    at += k;
                    done += k;
                    // Progress is clusters done over CopyClusters, with the divisor kept at least
                    // 1.
                    progress?.Invoke((double)done / Math.Max(1, p.CopyClusters));
                }
            }
            // Flush runs only after every copy is done and verified.
            dev.Flush();
        }

        /// <summary>
        /// Cluster c is bit c &amp; 7 of byte c &gt;&gt; 3, low bit first; cluster 10 is bit 2 of
        /// byte 1.
        /// </summary>
        static bool Used(byte[] b, long c) => (b[c >> 3] & (1 << (int)(c & 7))) != 0;

        // ---------------- parsing thấp ----------------

        static bool Fix(byte[] rec, int bps)
        {
            // Checks the FILE signature, then reads the update sequence offset at 4 and count at
            // 6. The count includes the sequence number itself, so a 1024-byte record has 3.
            if (Encoding.ASCII.GetString(rec, 0, 4) != "FILE") return false;
            int uo = BitConverter.ToUInt16(rec, 4), us = BitConverter.ToUInt16(rec, 6);
            bps = 512;   // bước update sequence luôn 512 byte, không phụ thuộc cỡ sector
            // The count must match the record length in 512-byte strides; a 4096-byte record needs
            // 9.
            if (us < 2 || uo + us * 2 > rec.Length || (us - 1) * bps != rec.Length) return false;
            ushort sig = BitConverter.ToUInt16(rec, uo);
            for (int i = 1; i < us; i++)
            {
                // The last two bytes of each stride must equal the sequence number; they are then
                // replaced by the saved originals from the array.
                int o = i * bps - 2;
                if (BitConverter.ToUInt16(rec, o) != sig) return false;
                rec[o] = rec[uo + i * 2]; rec[o + 1] = rec[uo + i * 2 + 1];
            }
            return true;
        }

        /// <summary>
        /// Reverse of the step in Fix: the current last two bytes of each stride are saved into the
        /// array, and the unchanged sequence number is stamped over them.
        /// </summary>
        static void Unfix(byte[] rec, int bps)
        {
            int uo = BitConverter.ToUInt16(rec, 4), us = BitConverter.ToUInt16(rec, 6);
            ushort sig = BitConverter.ToUInt16(rec, uo);
            bps = 512;   // bước update sequence luôn 512 byte, không phụ thuộc cỡ sector
            for (int i = 1; i < us; i++)
            {
                int o = i * bps - 2;
                rec[uo + i * 2] = rec[o]; rec[uo + i * 2 + 1] = rec[o + 1];
                BitConverter.GetBytes(sig).CopyTo(rec, o);
            }
        }

        static bool HasAttr(byte[] rec, uint t) => FindAttr(rec, t, null) >= 0;

        /// <summary>name = null: chỉ lấy attribute KHÔNG tên của loại t.</summary>
        static int FindAttr(byte[] rec, uint t, string? name)
        {
            // The first attribute starts at the offset stored at +20 of the record header.
            int o = BitConverter.ToUInt16(rec, 20);
            while (o + 16 <= rec.Length)
            {
                uint typ = BitConverter.ToUInt32(rec, o);
                int len = BitConverter.ToInt32(rec, o + 4);
                // Stops at the terminator or at a length that would run past the record, and then
                // returns -1.
                if (typ == 0xFFFFFFFF || len <= 0 || o + len > rec.Length) break;
                if (typ == t)
                {
                    // Byte +9 is the name length in UTF-16 units, so zero means unnamed.
                    if (name == null ? rec[o + 9] == 0 : AttrName(rec, o) == name) return o;
                }
                o += len;
            }
            return -1;
        }

        static string AttrName(byte[] rec, int a)
        {
            int n = rec[a + 9];
            // The name is at the offset stored at +10, and is n UTF-16 units long.
            return n == 0 ? "" : Encoding.Unicode.GetString(rec, a + BitConverter.ToUInt16(rec, a + 10), n * 2);
        }
        static List<(long lcn, long len)> Runs(byte[] rec, int a)
        {
            var runs = new List<(long, long)>();
            // Mapping pairs start at the offset in +32 and end at the attribute's end. The low
            // nibble of each header byte is the length byte count and the high nibble is the
            // offset byte count.
            int ro = a + BitConverter.ToUInt16(rec, a + 32), end = a + BitConverter.ToInt32(rec, a + 4);
            long lcn = 0;
            while (ro < end && rec[ro] != 0)
            {
                byte h = rec[ro++];
                int ln = h & 0xF, lo = h >> 4;
                if (ln == 0 || ln > 8 || lo > 8 || ro + ln + lo > end)
                    throw new InvalidDataException("Run list hỏng.");
                // Lengths are little-endian and unsigned.
                long len = 0; for (int i = 0; i < ln; i++) len |= (long)rec[ro + i] << (8 * i);
                ro += ln;
                // A header with no offset bytes is a sparse run, stored with lcn -1.
                if (lo == 0) runs.Add((-1, len));
                else
                {
                    long co = 0; for (int i = 0; i < lo; i++) co |= (long)rec[ro + i] << (8 * i);
                    // Offsets are signed deltas from the previous real run's LCN and are
                    // sign-extended when the top bit is set; one byte 0xF0 means -16.
                    if ((rec[ro + lo - 1] & 0x80) != 0 && lo < 8) co -= 1L << (8 * lo);
                    ro += lo; lcn += co;
                    runs.Add((lcn, len));
                }
            }
            return runs;
        }

        /// <summary>
        /// Smallest number of bytes that holds v as a signed little-endian value: 127 needs 1, 128
        /// needs 2, -129 needs 2.
        /// </summary>
        static int SBytes(long v)
        {
            int n = 1;
            while (n < 8 && (v < -(1L << (8 * n - 1)) || v >= (1L << (8 * n - 1)))) n++;
            return n;
        }

        /// <summary>
        /// Inverse of Runs. Each real run stores its length and its signed delta from the previous
        /// real LCN, a sparse run stores only its length and leaves prev alone, and a 0 byte ends
        /// the list. Example: (4096,16) as the first run gives header 0x21 followed by 10 00 10.
        /// </summary>
        static byte[] Encode(List<(long lcn, long len)> runs)
        {
            var l = new List<byte>();
            long prev = 0;
            foreach (var (lcn, len) in runs)
            {
                // Lengths also use the signed byte count, so their top bit stays clear.
                int a = SBytes(len);
                if (lcn < 0)
                {
                    l.Add((byte)a);
                    for (int i = 0; i < a; i++) l.Add((byte)(len >> (8 * i)));
                    continue;
                }
                long d = lcn - prev; prev = lcn;
                int b = SBytes(d);
                l.Add((byte)((b << 4) | a));
                for (int i = 0; i < a; i++) l.Add((byte)(len >> (8 * i)));
                for (int i = 0; i < b; i++) l.Add((byte)(d >> (8 * i)));
            }
            l.Add(0);
            return l.ToArray();
        }

        /// <summary>Ghi lại run list vào attribute (dời phần sau của bản ghi tại chỗ). Trả độ dịch (có thể âm).</summary>
        static int WriteRuns(byte[] rec, int a, List<(long lcn, long len)> runs, int rs, long r)
        {
            int ro = BitConverter.ToUInt16(rec, a + 32), oldLen = BitConverter.ToInt32(rec, a + 4);
            var enc = Encode(runs);
            // The new attribute length is the run offset plus the encoded size, rounded up to 8.
            // An offset of 64 with 12 encoded bytes gives 80; against an old 72 that is a shift of
            // 8.
            int newLen = (ro + enc.Length + 7) & ~7, delta = newLen - oldLen;
            // The used size is at 24 and the allocated size at 28 of the record header. Growth
            // beyond either throws before anything changes.
            int used = BitConverter.ToInt32(rec, 24), alloc = BitConverter.ToInt32(rec, 28);
            if (used + delta > alloc || used + delta > rs)
                throw new InvalidOperationException($"Run list mới không vừa bản ghi MFT {r} - không hỗ trợ tệp này (dùng cách dời thường).");
            if (delta != 0)
            {
                int end2 = a + oldLen;
                // Everything after this attribute up to the used end moves by delta. When the
                // record shrinks, the freed tail is cleared.
                Buffer.BlockCopy(rec, end2, rec, end2 + delta, used - end2);
                if (delta < 0) Array.Clear(rec, used + delta, -delta);
                BitConverter.GetBytes(used + delta).CopyTo(rec, 24);
                BitConverter.GetBytes(newLen).CopyTo(rec, a + 4);
            }
            // The run area is zeroed first, so the padding after the encoded list is 0.
            Array.Clear(rec, a + ro, newLen - ro);
            Array.Copy(enc, 0, rec, a + ro, enc.Length);
            return delta;
        }

        static long PhysOf(List<(long lcn, long len)> runs, long vbyte, int cs)
        {
            // Example: runs (100,4),(500,8), cs 4096 and byte 5 × 4096 + 10. Cluster 5 lies in the
            // second run at 500 + 1, giving 501 × 4096 + 10. A sparse or unmapped position gives
            // -1.
            long target = vbyte / cs, rem = vbyte % cs, lcn = 0;
            foreach (var (l, len) in runs)
            {
                if (target < lcn + len) return l < 0 ? -1 : (l + target - lcn) * cs + rem;
                lcn += len;
            }
            return -1;
        }

        static long PhysOfNew(List<(long lcn, long len)> runs, long vbyte, int cs, long D)
        {
            long p = PhysOf(runs, vbyte, cs);
            if (p < 0) throw new InvalidDataException("Vị trí bản ghi nằm ngoài run list mới.");
            // Adding D turns a new-volume cluster into the position it occupies relative to
            // absBase. In a shrink that is the old-volume cluster where the new cluster now lies.
            return p + D * cs;
        }

        static IEnumerable<(long off, int len)> Phys(List<(long lcn, long len)> runs, long vbyte, int n, int cs, long D)
        {
            // Splits n bytes from vbyte into physically contiguous pieces, each ending no later
            // than the end of its run. Sparse or unmapped bytes throw. Each piece rescans the run
            // list from the start.
            while (n > 0)
            {
                long target = vbyte / cs, rem = vbyte % cs, lcn = 0, off = -1, avail = 0;
                foreach (var (l, len) in runs)
                {
                    if (target < lcn + len)
                    {
                        if (l < 0) throw new InvalidDataException("Vùng thưa trong tệp hệ thống.");
                        off = ((l + D + target - lcn) * cs) + rem;
                        avail = ((lcn + len - target) * cs) - rem;
                        break;
                    }
                    lcn += len;
                }
                if (off < 0) throw new InvalidDataException("Ghi ngoài run list.");
                int k = (int)Math.Min(n, avail);
                yield return (off, k);
                vbyte += k; n -= k;
            }
        }

        /// <summary>
        /// Walks data in order across the pieces Phys yields, starting at stream offset 0.
        /// </summary>
        static void WriteStream(FsEditLog.Writer w, long absBase, List<(long, long)> runs, byte[] data, int cs, long D)
        { long at = 0; foreach (var (off, k) in Phys(runs, 0, data.Length, cs, D)) { w.Add(absBase + off, data, (int)at, k); at += k; } }

        static byte[] ReadStream(IBlockDevice dev, List<(long lcn, long len)> runs, long bytes, int cs)
        {
            // Reads the first bytes of a stream. Sparse runs stay zero, and reading stops once the
            // buffer is full, even if runs remain.
            var o = new byte[bytes]; long at = 0;
            foreach (var (l, len) in runs)
            {
                if (at >= o.Length) break;
                long n = Math.Min(len * cs, o.Length - at);
                if (l >= 0) Array.Copy(Rd(dev, l * cs, (int)n), 0, o, at, n);
                at += n;
            }
            return o;
        }

        static byte[] ReadRecord(IBlockDevice dev, List<(long lcn, long len)> mftRuns, long r, int rs, int cs, int bps)
        {
            // Locates record r through the given run list and restores its update sequence; a
            // missing or damaged record throws.
            long p = PhysOf(mftRuns, r * rs, cs);
            if (p < 0) throw new InvalidDataException($"Không định vị được bản ghi {r}.");
            var rec = Rd(dev, p, rs);
            if (!Fix(rec, bps)) throw new InvalidDataException($"Bản ghi {r} hỏng.");
            return rec;
        }

        static byte[] Rd(IBlockDevice dev, long off, int len)
        {
            // thiết bị thật (\\.\PhysicalDriveN) bắt buộc đọc căn sector - đọc cả khối căn 4096 rồi cắt ra
            long a = off / 4096 * 4096; int o = (int)(off - a), acn = (o + len + 4095) / 4096 * 4096;
            // Example: off 5000 and len 1024 read 4096 bytes from offset 4096 and return bytes 904
            // to 1927 of that block.
            var buf = new byte[acn];
            dev.Read(a, buf, acn);
            // A request that is already aligned and a whole number of blocks is returned without a
            // second copy.
            if (o == 0 && acn == len) return buf;
            var r = new byte[len]; Array.Copy(buf, o, r, 0, len); return r;
        }
    }
}
