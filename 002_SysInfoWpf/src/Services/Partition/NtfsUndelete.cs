/*
 * Recovers deleted files from an NTFS volume read through an IBlockDevice, and carves files by
 * format signature from a raw device that has no usable file system. Open checks the boot sector
 * and reads MFT record 0 to build a Volume that holds the geometry and the $MFT runlist. Scan
 * walks the MFT once through that runlist: it collects directory names and candidate file records,
 * then completes attribute lists, folder paths, Recycle Bin names, overwrite fractions and
 * integrity labels, in that order. Recover writes one result using resident bytes, LZNT1
 * decompression or the cluster runlist. DeepScanCarve and RecoverRaw work only with raw byte
 * offsets and use the format-specific size estimators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.Partition
{
    /// <summary>
    /// A stateless static class. All per-volume state is held in the Volume that Open returns,
    /// which is passed to Scan and Recover.
    /// </summary>
    public static class NtfsUndelete
    {
        /// <summary>
        /// Disposing a Volume disposes its device, so whoever owns the Volume also owns the
        /// IBlockDevice that was passed to Open.
        /// </summary>
        public sealed class Volume : IDisposable
        {
            /// <summary>
            /// All values come from the boot sector in Open. ClusterSize is Bps times sectors per
            /// cluster, and RecordSize is the byte size of one MFT record.
            /// </summary>
            public IBlockDevice Dev = null!; public int Bps; public int ClusterSize; public int RecordSize;
            /// <summary>
            /// Runlist of the $MFT's non-resident data attribute as (LCN, cluster count) pairs in
            /// file order. Scan and MftOffset map a record number n to byte n * RecordSize inside
            /// this cluster stream.
            /// </summary>
            public List<(long lcn, long count)> MftRuns = null!;
            public void Dispose() => Dev?.Dispose();
        }

        /// <summary>Tên hiển thị cho thư mục gốc của volume.</summary>
        public const string RootFolder = @"\Thư mục gốc (Root)";

        /// <summary>Nhãn gắn cho tệp cứu từ chế độ Signature Carving (đọc thẳng theo định dạng tệp, cắt đúng kích thước).</summary>
        public const string ExactCarveLabel = "Quét sâu - đủ cấu trúc tệp (cỡ chính xác)";

        /// <summary>RunsLostLabel - nhãn cho tệp bị mất dữ liệu vị trí cụm (RUNS_LOST).</summary>
        public const string RunsLostLabel = "Mất vị trí dữ liệu (NTFS đã xóa danh sách cụm) - hãy dùng Quét sâu";

        /// <summary>RunsLostMessage - thông báo báo lỗi và hướng dẫn khi không thể đọc được vị trí cụm của tệp.</summary>
        public const string RunsLostMessage = "NTFS đã xóa danh sách vị trí dữ liệu của tệp khi xóa (thường gặp với tệp lớn / phân mảnh nhiều) - không cứu được theo MFT. Hãy dùng Quét sâu (Signature Carving).";

        /// <summary>ZeroDataMessage - thông báo báo lỗi khi tệp cứu được zero-filled.</summary>
        public const string ZeroDataMessage = "Dữ liệu đọc ra toàn số 0 - vùng đĩa đã bị xóa trắng (SSD đã TRIM sau khi xóa, hoặc bị ghi đè) - không cứu được.";

        /// <summary>Áp dụng Update Sequence Array (fixups) lên bản ghi MFT; false nếu bản ghi hỏng.</summary>
        public static bool ApplyFixups(byte[] rec, int bytesPerSector)
        {
            // The 48-byte minimum covers every header field read here and by the parsers, up to
            // the base reference at offset 32 and beyond.
            if (rec == null || rec.Length < 48 || Encoding.ASCII.GetString(rec, 0, 4) != "FILE") return false;
            // usa is the offset of the Update Sequence Array. n counts its 16-bit words: the
            // sequence number plus one saved word per sector, so n - 1 sectors are checked.
            int usa = BitConverter.ToUInt16(rec, 4), n = BitConverter.ToUInt16(rec, 6);
            // With n < 2 there is no sector to check. The array itself must also lie inside the
            // record.
            if (usa + n * 2 > rec.Length || n < 2) return false;
            // Before NTFS writes a record, it stores this value in the last two bytes of every
            // sector and saves the real bytes in the array.
            ushort seq = BitConverter.ToUInt16(rec, usa);
            // Worked example for a 1024-byte record with 512-byte sectors and n = 3: bytes 510–511
            // and 1022–1023 must both equal seq, and they are restored from array words 1 and 2.
            // Restoration happens in place, so sectors before a mismatch are already rewritten
            // when false is returned.
            for (int i = 1; i < n; i++)
            {
                // If the record is shorter than the sector count claims, the loop simply stops and
                // the record is still accepted.
                int p = i * bytesPerSector - 2; if (p + 2 > rec.Length) break;
                if (BitConverter.ToUInt16(rec, p) != seq) return false;
                rec[p] = rec[usa + i * 2]; rec[p + 1] = rec[usa + i * 2 + 1];
            }
            return true;
        }

        /// <summary>Giải mã NTFS data runlist thành chuỗi (LCN, số cụm); LCN = -1 là đoạn trống (sparse).</summary>
        public static List<(long lcn, long count)> ParseRuns(byte[] b, int off, int end)
        {
            // Each run starts with a header byte: the low nibble is the byte size of the length
            // field and the high nibble is the byte size of the offset field. Example: header 0x21
            // followed by 10 00 01 gives a length of 0x10 = 16 clusters and a delta of 0x0100 =
            // 256, so the run is (256, 16).
            var runs = new List<(long, long)>();
            // Offsets are deltas relative to the previous non-sparse run. lcn therefore
            // accumulates across runs, and sparse runs leave it unchanged.
            long lcn = 0;
            while (off < end && b[off] != 0)
            {
                byte h = b[off];
                int lenSz = h & 0x0F, offSz = h >> 4;
                off++;
                // A zero length size, or fields that would pass end, stops parsing. The runs
                // decoded so far are still returned.
                if (lenSz == 0 || off + lenSz + offSz > end) break;
                long len = 0;
                for (int i = 0; i < lenSz; i++) len |= (long)b[off + i] << (8 * i);
                off += lenSz;
                // An offset size of zero marks a sparse run with no clusters on disk, recorded
                // here as LCN -1.
                if (offSz == 0) runs.Add((-1, len));
                else
                {
                    long d = 0;
                    for (int i = 0; i < offSz; i++) d |= (long)b[off + i] << (8 * i);
                    // Sign-extends the little-endian delta. For a one-byte 0xF0, 240 - 256 = -16,
                    // so the run starts 16 clusters before the previous one.
                    if ((b[off + offSz - 1] & 0x80) != 0) d -= 1L << (8 * offSz);
                    off += offSz; lcn += d; runs.Add((lcn, len));
                }
            }
            return runs;
        }

        /// <summary>Phân loại theo phần mở rộng như File Recovery for NTFS.</summary>
        public static string ClassifyExtension(string? fileName)
        {
            // Null and extension-less names give an empty extension, which falls to the "Khác"
            // default. Lower-casing lets ".JPG" match ".jpg".
            var ext = (Path.GetExtension(fileName ?? "") ?? "").ToLowerInvariant();
            return ext switch
            {
                ".doc" or ".xls" or ".ppt" or ".pdf" or ".txt" or ".rtf" or ".csv" or ".sql" or ".xml" or ".docx" or ".xlsx" or ".pptx" or ".json" or ".md" => "Tài liệu",
                ".jpg" or ".psd" or ".bmp" or ".png" or ".gif" or ".svg" or ".ico" or ".jpeg" or ".webp" or ".heic" => "Hình ảnh",
                ".mov" or ".mp4" or ".mp3" or ".wmv" or ".avi" or ".mkv" or ".wav" or ".m4a" or ".flac" => "Video & Âm thanh",
                ".iso" or ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "Tập tin nén",
                ".dll" or ".exe" or ".msi" or ".ps1" or ".bat" or ".sys" => "Thực thi & Hệ thống",
                _ => "Khác"
            };
        }

        // ================================= PARSE BẢN GHI MFT =================================
        // FILE_NAME namespace: 0=POSIX 1=Win32 2=DOS 3=Win32+DOS. Chọn Win32/POSIX, bỏ DOS 8.3 alias.

        internal sealed class Dir
        {
            /// <summary>
            /// Record number of the parent directory: the low 48 bits of the $FILE_NAME parent
            /// reference.
            /// </summary>
            public long Parent;
            /// <summary>
            /// High 16 bits of that parent reference. ResolveFolderPath compares it with the
            /// parent's own Seq through SeqOk.
            /// </summary>
            public int ParentSeq;
            /// <summary>
            /// This directory record's own sequence number, read from header offset 16 in Scan.
            /// </summary>
            public int Seq;
            public string Name = "";
        }

        // Một thư mục có thể mang cả tên Win32 lẫn tên DOS 8.3 (namespace 2); ưu tiên tên dài
        // khi dựng cây thư mục.
        internal static bool TryParseDirectoryRecord(byte[] rec, out long parentRec,
            out string dirName) => TryParseDirectoryRecord(rec, out parentRec, out _, out dirName);

        /// <summary>
        /// Accepts only records whose header flags at offset 22 have bit value 2 set; deleted
        /// directories qualify too. Among resident $FILE_NAME attributes (type 48), a name in
        /// namespace 2 is taken only when no name has been taken yet. Any other namespace replaces
        /// an earlier name, so the last non-DOS name wins.
        /// </summary>
        internal static bool TryParseDirectoryRecord(byte[] rec, out long parentRec, out int parentSeq,
            out string dirName)
        {
            parentRec = -1; dirName = ""; parentSeq = 0;
            if ((BitConverter.ToUInt16(rec, 22) & 2) == 0) return false;
            // The header word at offset 20 is the offset of the first attribute. Each attribute
            // holds its type at +0 and its total length at +4.
            int a = BitConverter.ToUInt16(rec, 20); int ns = -1;
            while (a + 16 <= rec.Length)
            {
                uint type = BitConverter.ToUInt32(rec, a);
                // 0xFFFFFFFF is the end-of-attributes marker. A zero type is also treated as the
                // end, so zeroed slack is not walked.
                if (type == 0xFFFFFFFF || type == 0) break;
                int len = BitConverter.ToInt32(rec, a + 4);
                // A non-positive length would loop forever, and an oversized one would read past
                // the record, so both stop the walk.
                if (len <= 0 || a + len > rec.Length) break;
                bool nonRes = rec[a + 8] != 0;
                if (type == 48 && !nonRes)
                {
                    // The word at attribute offset 20 is where the resident value starts. For
                    // $FILE_NAME, the value's fixed part is 66 bytes, followed by the UTF-16 name.
                    int r = a + BitConverter.ToUInt16(rec, a + 20);
                    if (r + 66 <= rec.Length)
                    {
                        // Example: a raw reference of 0x0003000000000005 gives parent record 5 and
                        // sequence 3. The unsigned shift keeps a set top bit from turning the
                        // sequence negative.
                        long parRaw = BitConverter.ToInt64(rec, r);
                        long par = parRaw & ((1L << 48) - 1);
                        // Byte 64 is the name length in UTF-16 characters and byte 65 is the
                        // namespace, which is checked against the buffer before decoding.
                        int nsChar = rec[r + 64]; int nsType = rec[r + 65];
                        if (r + 66 + nsChar * 2 <= rec.Length && (nsType != 2 || ns < 0))
                        {
                            dirName = Encoding.Unicode.GetString(rec, r + 66, nsChar * 2);
                            parentRec = par; parentSeq = (int)(parRaw >>> 48); ns = nsType;
                        }
                    }
                }
                a += len;
            }
            // A record with only empty names counts as "not a directory", even though parentRec
            // may already be set.
            return dirName.Length > 0;
        }

        /// <summary>
        /// Uses the same name choice as TryParseDirectoryRecord but skips the directory check and
        /// any parsing of data. Scan uses it to sort in-use records by name cheaply. It yields null
        /// when no resident $FILE_NAME is found.
        /// </summary>
        internal static string PeekName(byte[] rec)
        {
            int a = BitConverter.ToUInt16(rec, 20); int ns = -1; string? name = null;
            while (a + 16 <= rec.Length)
            {
                uint type = BitConverter.ToUInt32(rec, a);
                if (type == 0xFFFFFFFF || type == 0) break;
                int len = BitConverter.ToInt32(rec, a + 4);
                if (len <= 0 || a + len > rec.Length) break;
                if (type == 48 && rec[a + 8] == 0)
                {
                    int r = a + BitConverter.ToUInt16(rec, a + 20);
                    if (r + 66 <= rec.Length)
                    {
                        int nsChar = rec[r + 64]; int nsType = rec[r + 65];
                        if (r + 66 + nsChar * 2 <= rec.Length && (nsType != 2 || ns < 0))
                        {
                            name = Encoding.Unicode.GetString(rec, r + 66, nsChar * 2);
                            ns = nsType;
                        }
                    }
                }
                a += len;
            }
            return name;
        }

        // Giải mã một bản ghi tệp MFT; null nếu là thư mục, bản ghi phụ, hoặc không có tên / dữ liệu.
        public static DeletedFile? ParseRecord(byte[] rec, long number, bool includeLive = false)
        {
            // Flag bit 1 means in use and bit 2 means directory. Directories are handled by
            // TryParseDirectoryRecord, not here.
            ushort flags = BitConverter.ToUInt16(rec, 22);
            if ((flags & 2) != 0) return null;               // thư mục
            bool live = (flags & 1) != 0;
            if (live && !includeLive) return null;
            // The base record reference at header offset 32 is zero only for base records.
            // Extension records are reached later through the owner's attribute list in
            // ResolveAttributeLists.
            long baseRef = BitConverter.ToInt64(rec, 32) & ((1L << 48) - 1);
            if (baseRef != 0) return null;                  // bản ghi phụ (extension)
            int a = BitConverter.ToUInt16(rec, 20);
            var f = new DeletedFile { Record = number, Deleted = !live };
            // fnNs holds the namespace of the accepted name, with the same choice rule as
            // TryParseDirectoryRecord.
            int fnNs = -1;
            // Set by the first unnamed $DATA attribute seen, resident or not. Resident bytes are
            // taken only from the first one.
            bool dataDone = false;
            while (a + 16 <= rec.Length)
            {
                uint type = BitConverter.ToUInt32(rec, a);
                if (type == 0xFFFFFFFF || type == 0) break;
                int len = BitConverter.ToInt32(rec, a + 4);
                if (len <= 0 || a + len > rec.Length) break;
                // Byte 8 is the non-resident flag and byte 9 the attribute name length. Only
                // unnamed $DATA (length 0) is treated as the file's content, so named streams are
                // ignored.
                bool nonRes = rec[a + 8] != 0; int nameLen = rec[a + 9];
                if (type == 48 && !nonRes)
                {
                    int r = a + BitConverter.ToUInt16(rec, a + 20);
                    if (r + 66 <= rec.Length)
                    {
                        long parRaw = BitConverter.ToInt64(rec, r);
                        long par = parRaw & ((1L << 48) - 1);
                        // Value offset 24 holds a FILETIME and offset 48 the real size copy stored
                        // in $FILE_NAME. NameSize keeps the largest size found across all names.
                        long mtime = BitConverter.ToInt64(rec, r + 24);
                        long nsz = BitConverter.ToInt64(rec, r + 48);
                        if (nsz > f.NameSize) f.NameSize = nsz;
                        int nsChar = rec[r + 64]; int nsType = rec[r + 65];
                        if (r + 66 + nsChar * 2 <= rec.Length && (nsType != 2 || fnNs < 0))
                        {
                            f.Name = Encoding.Unicode.GetString(rec, r + 66, nsChar * 2);
                            f.ParentRecord = par; f.ParentSeq = (int)(parRaw >>> 48);
                            // FromFileTimeUtc throws for values outside DateTime's range. The
                            // exception is logged and ModifiedUtc keeps its previous value.
                            if (mtime > 0) { try { f.ModifiedUtc = DateTime.FromFileTimeUtc(mtime); } catch (Exception ex) { Diag.Silent("NtfsUndelete.Catch", ex); } }
                            fnNs = nsType;
                        }
                    }
                }
                // Attribute type 0x20 is the attribute list. A resident list is decoded at once.
                // For a non-resident list, only its size and runs are kept, and
                // ResolveAttributeLists reads it later from the device.
                if (type == 0x20)
                {
                    if (!nonRes)
                    {
                        int vlen = BitConverter.ToInt32(rec, a + 16); int vOff = a + BitConverter.ToUInt16(rec, a + 20);
                        if (vlen > 0 && vOff + vlen <= rec.Length)
                            f.AttrList = ParseAttrList(rec, vOff, vOff + vlen);
                    }
                    else if (a + 56 <= rec.Length)
                    {
                        // In a non-resident header, offset 48 is the real data size and the word
                        // at offset 32 is where the runlist starts.
                        f.AttrListSize = BitConverter.ToInt64(rec, a + 48);
                        f.AttrListRuns = ParseRuns(rec, a + BitConverter.ToUInt16(rec, a + 32), a + len);
                    }
                }
                if (type == 0x80 && nameLen == 0)
                {
                    // The flags word at attribute offset 12: any bit in the low byte marks NTFS
                    // compression, and 0x4000 marks EFS encryption.
                    ushort cf = BitConverter.ToUInt16(rec, a + 12);
                    if ((cf & 0xFF) != 0) f.Compressed = true;
                    if ((cf & 0x4000) != 0) f.Encrypted = true;
                    if (!nonRes)
                    {
                        if (!dataDone)
                        {
                            int vlen = BitConverter.ToInt32(rec, a + 16); int vOff = a + BitConverter.ToUInt16(rec, a + 20);
                            if (vOff + vlen <= rec.Length && vlen >= 0)
                            {
                                // A zero-length resident value gives an empty file with Resident
                                // set, which SetIntegrity reports as intact.
                                f.Resident = true; f.ResidentData = new byte[vlen];
                                Array.Copy(rec, vOff, f.ResidentData, 0, vlen); f.Size = vlen;
                            }
                        }
                        dataDone = true;
                    }
                    else if (a + 56 <= rec.Length)
                    {
                        // Offset 16 is the first VCN covered by this extent. Several extents can
                        // appear here and more can come from extension records; AssembleRuns
                        // orders them all.
                        long lowVcn = BitConverter.ToInt64(rec, a + 16);
                        var runs = ParseRuns(rec, a + BitConverter.ToUInt16(rec, a + 32), a + len);
                        (f.DataPieces ??= new List<(long, List<(long, long)>)>()).Add((lowVcn, runs));
                        // Only the extent starting at VCN 0 is read for the file size and
                        // compression unit (byte 34). Later extents leave these untouched.
                        if (lowVcn == 0)
                        {
                            f.Size = BitConverter.ToInt64(rec, a + 48);
                            if (f.Compressed) f.CompressionUnit = rec[a + 34];
                        }
                        dataDone = true;
                    }
                }
                a += len;
            }
            // A record without a usable $FILE_NAME cannot be shown or placed in a folder, so it is
            // dropped.
            if (f.Name.Length == 0) return null;
            // A record with only an attribute list passes here. ResolveAttributeLists later either
            // completes its data or removes it.
            if (!dataDone && f.AttrList == null && f.AttrListRuns == null) return null;
            f.Category = ClassifyExtension(f.Name);
            // AssembleRuns must run before SetIntegrity, because the label depends on Runs and the
            // count of runs.
            AssembleRuns(f);
            SetIntegrity(f);
            return f;
        }

        // Ghép các mảnh data extent theo VCN; khoảng trống giữa các mảnh được điền bằng đoạn trống
        // và tệp được đánh dấu chỉ còn một phần (Partial).
        internal static void AssembleRuns(DeletedFile f)
        {
            // Example: a piece at VCN 0 with 10 clusters and a piece at VCN 16 with 4 clusters
            // give the runs 10 clusters, (-1, 6), 4 clusters. The file is marked Partial, and pos
            // ends at 20.
            if (f.DataPieces == null || f.DataPieces.Count == 0) return;
            var runs = new List<(long lcn, long count)>();
            long pos = 0;
            // Pieces can arrive in any order, from the base record and from extension records, so
            // they are sorted by starting VCN.
            foreach (var piece in f.DataPieces.OrderBy(p => p.lowVcn))
            {
                if (piece.lowVcn > pos) { runs.Add((-1, piece.lowVcn - pos)); f.Partial = true; pos = piece.lowVcn; }
                foreach (var r in piece.runs) { runs.Add(r); pos += r.count; }
            }
            f.Runs = runs;
        }

        /// <summary>
        /// Called from ParseRecord and again at the end of Scan, after Overwritten and Note are
        /// set. The label is rebuilt from scratch on each call, so suffixes do not pile up. It is
        /// chosen in priority order: in use, resident, has runs and a size (up to 4 runs counts as
        /// intact, otherwise fragmented with the count), runs lost, or otherwise partly
        /// overwritten.
        /// </summary>
        internal static void SetIntegrity(DeletedFile f)
        {
            if (!f.Deleted) f.Integrity = "Đang tồn tại (chưa xóa)";
            else if (f.Resident) f.Integrity = "Tốt (Nguyên vẹn - Nội trú MFT)";
            else if (f.Runs != null && f.Runs.Count > 0 && f.Size > 0) f.Integrity = f.Runs.Count <= 4 ? "Tốt (Nguyên vẹn)" : $"Khá (Phân mảnh {f.Runs.Count} đoạn)";
            else if (f.RunsLost) f.Integrity = RunsLostLabel;
            else f.Integrity = "Ghi đè một phần";
            // A non-zero overwrite fraction replaces the label. The percentage has a floor of 1: a
            // fraction of 0.004 rounds to 0 and is shown as 1 %, and 0.999 or more means fully
            // overwritten.
            if (f.Overwritten > 0)
                f.Integrity = f.Overwritten >= 0.999 ? "Đã bị ghi đè hoàn toàn"
                    : $"Bị ghi đè {Math.Max(1, (int)Math.Round(f.Overwritten * 100))} %";
            // Encryption takes precedence over compression in the suffix, and Note, when set, is
            // appended after either.
            if (f.Encrypted) f.Integrity += " · mã hóa EFS (cần chứng chỉ gốc để mở)";
            else if (f.Compressed) f.Integrity += " · nén NTFS";
            if (f.Note.Length > 0) f.Integrity += " · " + f.Note;
        }

        /// <summary>
        /// Each attribute list entry has its type at +0, its length at +4 (at least 26), its name
        /// length at +6, its starting VCN at +8 and the owning record reference at +16. Only
        /// unnamed $DATA entries are returned, as (starting VCN, low 48 bits of the record
        /// reference).
        /// </summary>
        internal static List<(long seg, long rec)> ParseAttrList(byte[] b, int off, int end)
        {
            var list = new List<(long, long)>();
            while (off + 26 <= end)
            {
                uint type = BitConverter.ToUInt32(b, off);
                int el = BitConverter.ToUInt16(b, off + 4);
                // A length below 26 or past the end stops the walk. This also keeps a zero length
                // from looping.
                if (el < 26 || off + el > end) break;
                // The name length at +6 must be zero, so only the unnamed data stream's extents
                // are listed.
                if (type == 0x80 && b[off + 6] == 0)
                    list.Add((BitConverter.ToInt64(b, off + 8), BitConverter.ToInt64(b, off + 16) & 0xFFFFFFFFFFFF));
                off += el;
            }
            return list;
        }

        // ================================= PHÂN TÍCH BOOT SECTOR NTFS =================================

        public static Volume Open(IBlockDevice dev)
        {
            // Only the first 512 bytes are read, so the sector size is not known yet; every field
            // used here lies inside them.
            byte[] boot = new byte[512];
            dev.Read(0, boot, 512);
            // The OEM ID at offset 3 must be "NTFS" padded with four spaces. Anything else is
            // rejected, and the error text points the user to deep scan.
            if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ")
                throw new InvalidDataException("Phân vùng này không phải định dạng NTFS (hãy dùng chế độ Quét sâu từng Sector / Signature Carving cho ổ FAT32 / exFAT / RAW).");
            if (boot[510] != 0x55 || boot[511] != 0xAA) throw new InvalidDataException("Boot sector thiếu dấu 0x55AA.");
            // Bytes per sector must be a power of two from 256 to 4096, and sectors per cluster a
            // power of two from 1 to 128. The x & (x - 1) test is zero only for powers of two.
            int bps = BitConverter.ToUInt16(boot, 0x0B);
            int spc = boot[0x0D];
            if (bps < 256 || bps > 4096 || (bps & (bps - 1)) != 0) throw new InvalidDataException($"Byte/sector không hợp lệ ({bps}).");
            if (spc < 1 || spc > 128 || (spc & (spc - 1)) != 0) throw new InvalidDataException($"Sector/cluster không hợp lệ ({spc}).");
            int cs = bps * spc;
            long mftLcn = BitConverter.ToInt64(boot, 0x30);
            // The upper bound keeps mftLcn * cs from overflowing a long in the read below.
            if (mftLcn <= 0 || mftLcn > long.MaxValue / cs) throw new InvalidDataException("Vị trí $MFT không hợp lệ.");
            // The clusters-per-record byte is signed. A positive value counts clusters; a negative
            // value v means 2^-v bytes. Example: 0xF6 is -10, so records are 1024 bytes. Values
            // below -31 give 0 and fail the range check.
            sbyte cpr = (sbyte)boot[0x40];
            int rs = cpr > 0 ? cpr * cs : (cpr >= -31 ? 1 << -cpr : 0);
            if (rs < 256 || rs > 1048576) throw new InvalidDataException($"Cỡ bản ghi $MFT không hợp lệ ({rs}).");

            // Record 0 of the $MFT describes the $MFT itself, so its data runs locate every other
            // record.
            byte[] rec = ReadAligned(dev, mftLcn * cs, rs, bps);
            // ApplyFixups is given 512 as the sector stride here and everywhere else in this
            // class.
            if (!ApplyFixups(rec, 512)) throw new InvalidDataException("Bản ghi $MFT hỏng.");
            int a = BitConverter.ToUInt16(rec, 20); List<(long, long)>? mftRuns = null;
            while (a + 16 <= rec.Length)
            {
                uint t = BitConverter.ToUInt32(rec, a); int l = BitConverter.ToInt32(rec, a + 4);
                if (t == 0xFFFFFFFF || l <= 0) break;
                // The first non-resident type 0x80 attribute is taken as the $MFT's data stream.
                // Only this record's runlist is used, so $MFT extents listed in other records are
                // not read.
                if (t == 0x80 && rec[a + 8] != 0) { mftRuns = ParseRuns(rec, a + BitConverter.ToUInt16(rec, a + 32), a + l); break; }
                a += l;
            }
            if (mftRuns == null) throw new InvalidDataException("Không đọc được vị trí $MFT.");
            return new Volume { Dev = dev, Bps = bps, ClusterSize = cs, RecordSize = rs, MftRuns = mftRuns };
        }

        /// <summary>Đọc `len` byte tại `off` - tự căn lề về sector.</summary>
        private static byte[] ReadAligned(IBlockDevice dev, long off, int len, int bps)
        {
            // Example: off 1000, len 1024, bps 512 gives sBase 512 and rel 488. n = (488 + 1024 +
            // 511) / 512 * 512 = 1536 bytes are read, and the 1024 bytes from 488 are returned.
            long sBase = off / bps * bps; int rel = (int)(off - sBase);
            int n = (rel + len + bps - 1) / bps * bps;
            byte[] buf = new byte[n];
            dev.Read(sBase, buf, n);
            var r = new byte[len]; Array.Copy(buf, rel, r, 0, len);
            return r;
        }

        /// <summary>Nhận diện đúng các tên Thùng rác Windows: `$R` + 6 ký tự gốc + `.ext`, `$I` + 6 ký tự gốc + `.ext`.</summary>
        internal static bool IsRecycleName(string? n, char kind)
            => n != null && n.Length >= 8 && n[0] == '$' && n[1] == kind && (n.Length == 8 || n[8] == '.')
               && n.Skip(2).Take(6).All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'));

        // ================================= QUÉT MFT =================================

        /// <summary>
        /// Quét $MFT đúng một lần: dựng cây thư mục, thu các tệp đã xóa (và tệp đang tồn tại nếu `includeLive`),
        /// rồi gắn đường dẫn, ánh xạ Thùng rác và đánh giá mức bị ghi đè.
        /// </summary>
        public static List<DeletedFile> Scan(Volume v, Action<double>? progress, CancellationToken ct, int max = 25000,
            bool includeLive = false)
        {
            // res collects results until max is reached. dirs maps a record number to its
            // directory name and parent, for both live and deleted directories.
            var res = new List<DeletedFile>();
            var dirs = new Dictionary<long, Dir>();
            // Bản ghi $I của Thùng rác, theo 6 ký tự sau "$I" (khớp với tệp $R cùng hậu tố).
            var rgx = new Dictionary<string, DeletedFile>(StringComparer.OrdinalIgnoreCase);
            // Record number and parent of in-use records that are not Recycle Bin names. After the
            // walk, only those under $Recycle.Bin are parsed and added.
            var liveFolders = new List<(long rec, long par)>();
            bool stop = false;
            // Tổng số bản ghi trong $MFT, dùng để báo tiến độ.
            long totalRecords = 0;
            // Example: a run of 100 clusters of 4096 bytes with 1024-byte records adds 400. The
            // sum is used only as the progress denominator.
            foreach (var run in v.MftRuns) totalRecords += run.count * v.ClusterSize / v.RecordSize;
            long mftOff = 0; // Độ lệch byte trong dòng $MFT không gián đoạn.
            // The 1 MB read buffer holds whole records only, because each read length is trimmed
            // to a multiple of RecordSize.
            byte[] buf = new byte[1 << 20];
            foreach (var run in v.MftRuns)
            {
                long lcn = run.lcn, remaining = run.count * v.ClusterSize;
                // $MFT bắt đầu ở bản ghi 0, do đó giữ offset byte thay vì tích lũy độ dài bản đọc: nhờ vậy
                // bản ghi MFT ở giữa ranh giới hai đoạn runlist không bị lệch chỉ số ghi nhầm.
                long rem = (v.RecordSize - (mftOff % v.RecordSize)) % v.RecordSize;
                // Example: 1024-byte records after earlier runs totalling 1536 bytes give rem =
                // 512 and mftIdx = 2. The first 512 bytes of this run are skipped, which leaves
                // the record split across the boundary (record 1) unread.
                long mftIdx = (mftOff + rem) / v.RecordSize;
                // mftOff advances before the sparse check, so record numbers in later runs stay
                // correct even when this run is skipped.
                mftOff += remaining;
                if (lcn < 0) continue; // MFT không thể lưu thưa; bỏ qua mục hỏng nếu có.
                for (long pos = rem; pos < remaining && !stop; pos += buf.Length)
                {
                    ct.ThrowIfCancellationRequested();
                    // The read length is capped at the buffer size and cut down to whole records.
                    // A run tail shorter than one record ends the loop.
                    int len = (int)Math.Min((long)buf.Length, remaining - pos); len -= len % v.RecordSize;
                    if (len <= 0) break;
                    // The record number of the first record in this chunk, derived from the run's
                    // first whole record and the bytes already consumed.
                    long chunkStart = mftIdx + (pos - rem) / v.RecordSize;
                    // A failed read skips only this chunk. chunkStart is recomputed from pos on
                    // the next pass, so later records keep their correct numbers.
                    try { v.Dev.Read(lcn * v.ClusterSize + pos, buf, len); } catch (Exception ex) { Diag.Silent("NtfsUndelete.ReadMft", ex); continue; }
                    for (int off = 0; off + v.RecordSize <= len; off += v.RecordSize, chunkStart++)
                    {
                        // Each record is copied out because ApplyFixups rewrites bytes in place
                        // and the parsed DeletedFile may keep resident bytes from it.
                        var rec = new byte[v.RecordSize]; Array.Copy(buf, off, rec, 0, v.RecordSize);
                        if (!ApplyFixups(rec, 512)) continue;
                        // Directories are stored whether in use or not. Record 5 (the root) and
                        // entries named "." are left out, which is what stops the folder walks at
                        // the root.
                        if (TryParseDirectoryRecord(rec, out long pr, out int pseq, out string dn))
                            { if (chunkStart != 5 && dn != ".") dirs[chunkStart] = new Dir { Parent = pr, ParentSeq = pseq, Name = dn, Seq = BitConverter.ToUInt16(rec, 16) }; }
                        else if (chunkStart >= 24)
                        {
                            if ((BitConverter.ToUInt16(rec, 22) & 1) != 0 && !includeLive)
                            {
                                // Tệp đang tồn tại: chỉ giải mã ngay tên Thùng rác; các bản ghi khác chỉ được
                                // ghi lại (số bản ghi, thư mục cha) để sau này xét xem có nằm dưới $Recycle.Bin.
                                var pn = PeekName(rec);
                                if (!IsRecycleName(pn, 'R') && !IsRecycleName(pn, 'I'))
                                {
                                    long par = PeekParent(rec);
                                    // The base-reference test keeps extension records out of the
                                    // deferred list.
                                    if (par > 0 && (BitConverter.ToInt64(rec, 32) & 0xFFFFFFFFFFFFL) == 0)
                                        liveFolders.Add((chunkStart, par));
                                    continue;
                                }
                            }
                            // includeLive is passed as true because the in-use filter was already
                            // applied above. Recycle Bin names must be parsed even while still in
                            // use.
                            var f = ParseRecord(rec, chunkStart, includeLive: true);
                            if (f == null) continue;
                            if (IsRecycleName(f.Name, 'I')) rgx[f.Name.Substring(2)] = f;
                            // Tên bắt đầu bằng `$` là tệp siêu dữ liệu hệ thống, không phải dữ liệu người dùng;
                            // bỏ qua (trừ tệp $R của Thùng rác) trước khi tính giới hạn số kết quả.
                            else if (!f.Name.StartsWith("$", StringComparison.Ordinal) || IsRecycleName(f.Name, 'R'))
                            { res.Add(f); if (res.Count >= max) { stop = true; break; } }
                        }
                    }
                    // Progress from the walk is capped at 0.95. Scan reports 1 only after all the
                    // post-processing below.
                    progress?.Invoke(Math.Min(0.95, chunkStart / (double)Math.Max(1L, totalRecords)));
                }
                if (stop) break;
            }
            if (stop) Diag.Log("Partition", "Info", "Khôi phục: dừng ở " + max + " tệp (giới hạn)");
            // Second pass over deferred in-use records. Each one is re-read from disk by number,
            // because record bytes were not kept during the walk.
            if (!includeLive && liveFolders.Count > 0)
            {
                // Tệp đang tồn tại nằm dưới $Recycle.Bin (ví dụ bên trong một thư mục đã chuyển vào
                // Thùng rác) vẫn được đưa vào kết quả.
                var underBinMemo = new Dictionary<long, bool>();
                foreach (var lf in liveFolders)
                {
                    // The result cap still applies in this pass, so deferred records can be cut
                    // off once max is reached.
                    if (res.Count >= max) break;
                    // One memo dictionary is shared by all deferred records, so a directory's
                    // answer is computed at most once across the loop.
                    if (!UnderRecycleBin(lf.par, dirs, underBinMemo)) continue;
                    var fall = ReadRecord(v, lf.rec);
                    var f = fall == null ? null : ParseRecord(fall, lf.rec, includeLive: true);
                    if (f != null) res.Add(f);
                }
            }
            // The order of these steps matters. Attribute lists complete runs and drop files with
            // no data. Folder paths need dirs. MapRecycleBin matches on those paths.
            // MarkOverwritten skips entries that MapRecycleBin noted as still in the bin.
            // SetIntegrity then uses all the final values.
            ResolveAttributeLists(v, res, ct);
            foreach (var x in res) x.FolderPath = ResolveFolderPath(x.ParentRecord, x.ParentSeq, dirs);
            MapRecycleBin(v, res, rgx, includeLive);
            MarkOverwritten(v, res, ct);
            foreach (var f in res) SetIntegrity(f);
            progress?.Invoke(1);
            return res;
        }


        /// <summary>Số bản ghi cha từ `$FILE_NAME` chính (cho bản ghi tệp hiện tại).</summary>
        internal static long PeekParent(byte[] rec)
        {
            // Unlike PeekName, this takes the first resident $FILE_NAME regardless of namespace.
            // It returns -1 when there is none.
            int a = BitConverter.ToUInt16(rec, 20);
            while (a + 16 <= rec.Length)
            {
                uint t = BitConverter.ToUInt32(rec, a); int l = BitConverter.ToInt32(rec, a + 4);
                if (t == 0xFFFFFFFF || t == 0 || l <= 0 || a + l > rec.Length) break;
                if (t == 48 && rec[a + 8] == 0)
                {
                    int r = a + BitConverter.ToUInt16(rec, a + 20);
                    if (r + 8 <= rec.Length) return BitConverter.ToInt64(rec, r) & ((1L << 48) - 1);
                }
                a += l;
            }
            return -1;
        }

        /// <summary>Trèo cây thư mục từ `dir` (có cache); true nếu gặp thư mục `$Recycle.Bin` trên đường lên gốc.</summary>
        private static bool UnderRecycleBin(long dir, Dictionary<long, Dir> dirs, Dictionary<long, bool> memo)
        {
            // Walks parents until the root (record 5 or below), a cached answer, an unknown
            // record, a self-parent or 255 steps. Every directory visited gets the same cached
            // result. Example: 900 ("x") has parent 800 ("$Recycle.Bin"), so memo[900] and
            // memo[800] both become true.
            var chain = new List<long>(); bool res = false; long cur = dir;
            while (cur > 5 && chain.Count < 255)
            {
                if (memo.TryGetValue(cur, out bool m)) { res = m; break; }
                if (!dirs.TryGetValue(cur, out var d)) break;
                chain.Add(cur);
                if (d.Name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) { res = true; break; }
                if (d.Parent == cur) break;
                cur = d.Parent;
            }
            // A walk that ends at an unknown directory caches false for the whole chain.
            foreach (var c in chain) memo[c] = res;
            return res;
        }

        // Kiểm tra parent ref + seq number; seq+1 thường gặp khi thư mục vừa xóa/tạo lại.
        private static bool SeqOk(int want, Dir d) => want == 0 || d.Seq == want || d.Seq == ((want + 1) & 0xFFFF);

        /// <summary>
        /// Adapter for a plain (parent, name) map. Passing sequence 0 makes SeqOk accept every
        /// parent, because no sequence numbers are known.
        /// </summary>
        internal static string ResolveFolderPath(long parentRec, Dictionary<long, (long parent, string name)> dirs)
            => ResolveFolderPath(parentRec, 0, dirs.ToDictionary(k => k.Key, k => new Dir { Parent = k.Value.parent, Name = k.Value.name }));

        internal static string ResolveFolderPath(long parentRec, int parentSeq, Dictionary<long, Dir> dirs)
        {
            // A negative parent (no name found) or parent 5 means the file sits directly in the
            // root.
            if (parentRec < 0 || parentRec == 5) return RootFolder;
            var parts = new List<string>(); var seen = new HashSet<long>(); long cur = parentRec; int seq = parentSeq;
            // seen stops cycles in corrupted parent links, and the 255-part cap bounds the depth.
            while (cur > 0 && cur != 5 && parts.Count < 255 && seen.Add(cur))
            {
                // A missing parent, or one whose sequence number does not match, means that
                // directory record was reused or lost. A placeholder with its number is added and
                // the walk stops there.
                if (!dirs.TryGetValue(cur, out var d) || !SeqOk(seq, d)) { parts.Add($"Thư_mục_#{cur}"); break; }
                if (!string.IsNullOrEmpty(d.Name) && d.Name != ".") parts.Add(d.Name);
                if (d.Parent == cur || d.Parent <= 0) break;
                cur = d.Parent; seq = d.ParentSeq;
            }
            // Example: a parent 40 named "b" whose parent 30 is named "a", and 30's parent is 5,
            // gives parts [b, a]. After reversal the path is "\a\b".
            parts.Reverse();
            return parts.Count == 0 ? RootFolder : "\\" + string.Join("\\", parts);
        }

        // ================================= PHỤC HỒI =================================

        /// <summary>Byte offset của bản ghi MFT `n` trên volume; -1 nếu nằm ngoài runlist của $MFT.</summary>
        internal static long MftOffset(Volume v, long n)
        {
            // Example with 4096-byte clusters and 1024-byte records, runs (100, 2) then (500, 3):
            // record 9 is at target 9216, past the first run's 8192 bytes. Its offset is therefore
            // 500 * 4096 + 1024.
            long target = n * v.RecordSize, pos = 0;
            foreach (var run in v.MftRuns)
            {
                long lcn = run.lcn, len = run.count * v.ClusterSize;
                // A record that falls in a sparse run has no disk location and gives -1.
                if (target < pos + len) return lcn < 0 ? -1 : lcn * v.ClusterSize + (target - pos);
                pos += len;
            }
            return -1;
        }

        internal static byte[]? ReadRecord(Volume v, long n)
        {
            // Returns null when the record lies outside the runlist, when reading throws, or when
            // the fixups reject it. Callers treat all three cases the same way.
            long off = MftOffset(v, n);
            if (off < 0) return null;
            try
            {
                var buf = ReadAligned(v.Dev, off, v.RecordSize, v.Bps);
                return ApplyFixups(buf, 512) ? buf : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Đọc toàn bộ một dòng dữ liệu nhỏ (tối đa 64 MB, cho $Bitmap, `$AttrList`, $I).</summary>
        internal static byte[]? ReadSmallStream(Volume v, List<(long lcn, long count)>? runs, long size)
        {
            // The 64 MB cap bounds the single buffer. Null runs or a non-positive size also give
            // null.
            if (runs == null || size <= 0 || size > 64 << 20) return null;
            var data = new byte[size]; long pos = 0;
            foreach (var run in runs)
            {
                long lcn = run.lcn, len = run.count * v.ClusterSize;
                // Sparse runs are not read, so their part of data stays zero while pos still
                // advances past them.
                if (lcn >= 0 && pos < size)
                {
                    var block = new byte[len];
                    v.Dev.Read(lcn * v.ClusterSize, block, (int)len);
                    // Whole clusters are read, but only the bytes up to size are copied. The last
                    // cluster's slack is dropped.
                    Array.Copy(block, 0, data, pos, Math.Min(len, size - pos));
                }
                pos += len;
                if (pos >= size) break;
            }
            return data;
        }

        private static void ResolveAttributeLists(Volume v, List<DeletedFile> res, CancellationToken ct)
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int idx = res.Count - 1; idx >= 0; idx--)
            {
                var f = res[idx];
                // Only non-resident lists need reading here. A failure is logged, and the file is
                // then treated as having no list.
                if (f.AttrList == null && f.AttrListRuns != null)
                {
                    try
                    {
                        var data = ReadSmallStream(v, f.AttrListRuns, f.AttrListSize);
                        if (data != null) f.AttrList = ParseAttrList(data, 0, data.Length);
                    }
                    catch (Exception ex) { Diag.Silent("NtfsUndelete.AttrList", ex); }
                }
                // Without an attribute list, a file is kept if ParseRecord found data extents or
                // resident bytes; otherwise it has nothing to recover.
                if (f.AttrList == null) { if (f.DataPieces == null && !f.Resident) res.RemoveAt(idx); continue; } // resident hoặc đã gặp mảnh dữ liệu
                ct.ThrowIfCancellationRequested();
                // VCNs already held, so extents that the base record supplied are not read again
                // from extension records.
                var have = new HashSet<long>((f.DataPieces ?? new()).Select(p => p.lowVcn));
                bool missing = false;
                foreach (var (seg, segRec) in f.AttrList)
                {
                    // Entries that point at the file's own record, or at an extent already held,
                    // are skipped.
                    if (segRec == f.Record || have.Contains(seg)) continue;
                    var buf = ReadRecord(v, segRec);
                    // The extension record's base reference must point back to this file. If it
                    // does not, the record has been reused by another file, and the extent is
                    // counted as missing.
                    if (buf == null || (BitConverter.ToInt64(buf, 32) & 0xFFFFFFFFFFFFL) != f.Record) { missing = true; continue; }
                    int a = BitConverter.ToUInt16(buf, 20);
                    while (a + 16 <= buf.Length)
                    {
                        uint type = BitConverter.ToUInt32(buf, a); int len = BitConverter.ToInt32(buf, a + 4);
                        if (type == 0xFFFFFFFF || type == 0 || len <= 0 || a + len > buf.Length) break;
                        // Only non-resident unnamed $DATA whose starting VCN equals the list
                        // entry's VCN is taken. Other attributes in the same extension record are
                        // ignored.
                        if (type == 0x80 && buf[a + 9] == 0 && buf[a + 8] != 0 && BitConverter.ToInt64(buf, a + 16) == seg)
                        {
                            var runs = ParseRuns(buf, a + BitConverter.ToUInt16(buf, a + 32), a + len);
                            (f.DataPieces ??= new()).Add((seg, runs)); have.Add(seg);
                            // The extent at VCN 0 supplies the size and the compression and
                            // encryption flags, which may not have been in the base record.
                            if (seg == 0)
                            {
                                f.Size = BitConverter.ToInt64(buf, a + 48);
                                ushort cf = BitConverter.ToUInt16(buf, a + 12);
                                f.Compressed |= (cf & 0xFF) != 0; f.Encrypted |= (cf & 0x4000) != 0;
                                if (f.Compressed) f.CompressionUnit = buf[a + 34];
                            }
                        }
                        a += len;
                    }
                }
                // Without the VCN 0 extent, the start of the file and its size are unknown, so
                // non-resident files are dropped.
                if (f.DataPieces == null || !have.Contains(0)) { if (!f.Resident) res.RemoveAt(idx); continue; }
                AssembleRuns(f);
                long covered = f.Runs!.Sum(r => r.count);
                // Example: a size of 10,000 bytes with 2 clusters of 4096 covers only 8192 bytes,
                // so the file is marked partial even though no extent was missing.
                if (missing || f.Partial || covered * v.ClusterSize < f.Size)
                { f.Partial = true; f.Note = "thiếu một phần (tệp lớn, bản ghi phụ đã bị dùng lại)"; }
            }
        }

        /// <summary>Gắn đường dẫn gốc cho các tệp trong Thùng rác theo nội dung $I tương ứng: cho chính tệp $R, hoặc cho tệp nằm trong thư mục $R.</summary>
        private static void MapRecycleBin(Volume v, List<DeletedFile> res, Dictionary<string, DeletedFile> info, bool includeLive)
        {
            var orig = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // suffix 6 ký tự => đường dẫn gốc
            foreach (var kv in info)
            {
                try
                {
                    var f = kv.Value;
                    var data = f.Resident ? f.ResidentData : ReadSmallStream(v, f.Runs, f.Size);
                    var path = ParseRecycleInfo(data);
                    // Paths that ParseRecycleInfo rejects give an empty string and are not stored,
                    // so their $R entries keep their bin names.
                    if (path.Length > 0) orig[kv.Key] = path;
                }
                catch (Exception ex) { Diag.Silent("NtfsUndelete.RecycleInfo", ex); }
            }
            for (int idx = res.Count - 1; idx >= 0; idx--)
            {
                var f = res[idx];
                // Only entries whose folder path contains \$Recycle.Bin are candidates for
                // renaming.
                if (f.FolderPath.IndexOf(@"\$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (IsRecycleName(f.Name, 'R') && orig.TryGetValue(f.Name.Substring(2), out var path))
                    {
                        f.Name = Path.GetFileName(path); f.FolderPath = FolderOf(path);
                        f.Note = f.Deleted ? "từ Thùng rác đã dọn" : "đang trong Thùng rác"; f.Deleted = true;
                        f.Category = ClassifyExtension(f.Name); continue;
                    }
                    var parts = f.FolderPath.Split('\\');
                    int k = Array.FindIndex(parts, s => IsRecycleName(s, 'R') && orig.ContainsKey(s.Substring(2)));
                    if (k >= 0)
                    {
                        var dp = orig[parts[k].Substring(2)];
                        var rest = string.Join("\\", parts.Skip(k + 1));
                        // Appending "\x" makes FolderOf return the full original path of the $R
                        // folder itself rather than its parent.
                        f.FolderPath = RecoveryPath.Canon(FolderOf(dp + "\\x")) + (rest.Length > 0 ? "\\" + rest : "");
                        f.Note = f.Deleted ? "từ Thùng rác đã dọn" : "đang trong Thùng rác"; f.Deleted = true;
                        continue;
                    }
                }
                // Remaining in-use entries that were not matched to a bin name are removed unless
                // includeLive was requested.
                if (!f.Deleted && !includeLive) res.RemoveAt(idx); // tệp đang tồn tại - không phải thứ đã mất
            }
        }

        private static string FolderOf(string full)
        {
            // Example: "C:\Docs\a.txt" gives "C:\Docs", the drive is stripped to "\Docs".
            // "C:\a.txt" gives "C:", which strips to empty and maps to RootFolder.
            string d = Path.GetDirectoryName(full)?.TrimEnd('\\') ?? "";
            if (d.Length >= 2 && d[1] == ':') d = d.Substring(2).TrimEnd('\\');
            return d.Length == 0 ? RootFolder : (d.StartsWith("\\") ? d : "\\" + d);
        }

        /// <summary>Xử lý nội dung $I (Vista/Win10 v2, XP v1).</summary>
        internal static string ParseRecycleInfo(byte[]? d)
        {
            // The header is at least 28 bytes and the first 8 bytes are the version; the path
            // offset is version-specific.
            if (d == null || d.Length < 28) return "";
            long ver = BitConverter.ToInt64(d, 0);
            string path;
            // Version 2 stores a character count at 24 and the path from 28. A count that does not
            // fit falls back to the rest of the buffer.
            if (ver == 2)
            {
                int nChars = BitConverter.ToInt32(d, 24);
                // Version 1 reads a fixed area of up to 520 bytes (260 characters) from offset 24.
                if (nChars <= 0 || 28 + nChars * 2 > d.Length) nChars = (d.Length - 28) / 2;
                path = Encoding.Unicode.GetString(d, 28, nChars * 2);
            }
            else if (ver == 1) path = Encoding.Unicode.GetString(d, 24, Math.Min(520, d.Length - 24));
            else return "";
            int z = path.IndexOf('\0');
            if (z >= 0) path = path.Substring(0, z);
            // Text is cut at the first NUL. Only a drive-letter path such as "C:\..." is accepted;
            // anything else gives "".
            return path.Length >= 3 && path[1] == ':' ? path : "";
        }

        internal static byte[]? LoadBitmap(Volume v)
        {
            try
            {
                // Record 6 is read as $Bitmap. Its first non-resident unnamed $DATA is loaded
                // whole through ReadSmallStream, so a bitmap above the 64 MB cap yields null.
                var rec = ReadRecord(v, 6);
                if (rec == null) return null;
                int a = BitConverter.ToUInt16(rec, 20);
                while (a + 16 <= rec.Length)
                {
                    uint type = BitConverter.ToUInt32(rec, a); int len = BitConverter.ToInt32(rec, a + 4);
                    if (type == 0xFFFFFFFF || type == 0 || len <= 0 || a + len > rec.Length) break;
                    if (type == 0x80 && rec[a + 9] == 0 && rec[a + 8] != 0)
                    {
                        long size = BitConverter.ToInt64(rec, a + 48);
                        var runs = ParseRuns(rec, a + BitConverter.ToUInt16(rec, a + 32), a + len);
                        return ReadSmallStream(v, runs, size);
                    }
                    a += len;
                }
            }
            catch (Exception ex) { Diag.Silent("NtfsUndelete.Bitmap", ex); }
            return null;
        }

        /// <summary>Tỷ lệ cụm của tệp đã được cấp phát lại (bit = 1 trong $Bitmap), tức đã có thể bị ghi đè.</summary>
        internal static double OverwrittenFraction(byte[] bm, List<(long lcn, long count)> runs)
        {
            // Cluster c's bit is bit (c & 7) of byte c >> 3, where 1 means allocated. Sparse runs
            // add nothing to either count.
            long tot = 0, used = 0;
            foreach (var (lcn, count) in runs)
            {
                if (lcn < 0) continue;
                long start = lcn, end = lcn + count;
                tot += count;
                long c = start;
                while (c < end)
                {
                    long bi = c >> 3;
                    // Clusters past the end of the bitmap are counted as allocated.
                    if (bi >= bm.Length) { used += end - c; break; }
                    // An aligned group of 8 clusters is counted with one PopCount. Example: a run
                    // (10, 14) counts clusters 10–15 bit by bit, then 16–23 as one byte.
                    if ((c & 7) == 0 && c + 8 <= end) { used += System.Numerics.BitOperations.PopCount(bm[bi]); c += 8; }
                    else { if ((bm[bi] & (1 << (int)(c & 7))) != 0) used++; c++; }
                }
            }
            return tot == 0 ? 0 : (double)used / tot;
        }

        private static void MarkOverwritten(Volume v, List<DeletedFile> res, CancellationToken ct)
        {
            // The bitmap is loaded lazily, at most once, and only if some file needs it.
            byte[]? bm = null; bool loaded = false;
            foreach (var f in res)
            {
                // Skips in-use files, resident files, files without runs, and files still sitting
                // in the Recycle Bin.
                if (!f.Deleted || f.Resident || f.Runs == null || f.Runs.Count == 0 || f.Note == "đang trong Thùng rác") continue;
                if (!loaded) { bm = LoadBitmap(v); loaded = true; }
                // If the bitmap cannot be loaded, processing stops, and every file keeps an
                // Overwritten value of 0.
                if (bm == null) return;
                ct.ThrowIfCancellationRequested();
                f.Overwritten = OverwrittenFraction(bm, f.Runs);
            }
        }

        /// <summary>
        /// Top-level box types that Mp4Size accepts after the first ftyp box. Any other type ends
        /// the chain.
        /// </summary>
        private static readonly string[] Mp4TopBoxes =
        {
            "ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta", "pnot",
            "udta", "moof", "mfra", "styp", "sidx", "pdin", "prft", "emsg", "ssix"
        };

        // ================================= QUÉT SÂU THEO CHỮ KÝ ĐỊNH DẠNG TỆP =================================
        // Đọc thô từng cụm 4 KB, nhận diện header theo chữ ký định dạng và, khi được, tính cỡ chính xác
        // theo cấu trúc tệp.

        /// <summary>Nhận diện thêm các chữ ký định dạng tại `b[s]`; trả `(ext, category, back)` với `back` là độ lệch tới đầu tệp, ext = null nếu không khớp.</summary>
        /// <param name="b">Buffer đọc từ thiết bị.</param>
        /// <param name="s">Offset bắt đầu trong buffer.</param>
        /// <param name="abs">Offset tuyệt đối trên thiết bị.</param>
        internal static (string? ext, string cat, long back) DetectMoreSignatures(byte[] b, int s, long abs)
        {
            // At compares ASCII bytes at s + k without bounds checks. Callers pass at least 512
            // bytes after s, which covers every offset tested here, and the MZ branch checks its
            // own bounds.
            bool At(int k, string sig) { for (int e = 0; e < sig.Length; e++) if (b[s + k + e] != (byte)sig[e]) return false; return true; }
            // ISO 9660: bộ mô tả tập "CD001" nằm 32 KB sau đầu tệp.
            if (b[s] == 1 && At(1, "CD001") && b[s + 6] == 1 && abs >= 32768)
                return (".iso", "Khác", -32768);
            // A RIFF header has its form type at offset 8, which separates AVI, WAVE and WebP
            // sharing the same first four bytes.
            if (At(0, "MSWIM\0\0\0")) return (".wim", "Tập tin nén", 0);
            if (At(0, "RIFF") && At(8, "AVI ")) return (".avi", "Video & Âm thanh", 0);
            if (At(0, "RIFF") && At(8, "WAVE")) return (".wav", "Video & Âm thanh", 0);
            if (At(0, "RIFF") && At(8, "WEBP")) return (".webp", "Hình ảnh", 0);
            if (b[s] == 0x1A && b[s + 1] == 0x45 && b[s + 2] == 0xDF && b[s + 3] == 0xA3)
                return (".mkv", "Video & Âm thanh", 0);
            if (At(0, "GIF87a") || At(0, "GIF89a")) return (".gif", "Hình ảnh", 0);
            if (At(0, "SQLite format 3\0")) return (".sqlite", "Khác", 0);
            // A BMP needs the reserved field at 6 to be zero and one of the listed header sizes at
            // 14. This filters out most text that merely starts with "BM".
            if (At(0, "BM") && BitConverter.ToUInt32(b, s + 6) == 0)
            {
                uint dib = BitConverter.ToUInt32(b, s + 14);
                if (dib is 12 or 40 or 52 or 56 or 108 or 124) return (".bmp", "Hình ảnh", 0);
            }
            if (At(0, "MZ"))
            {
                // The PE header offset at 60 must lie in 64..4071 and in the buffer, with "PE\0\0"
                // there, before a match is reported.
                int lf = BitConverter.ToInt32(b, s + 60);
                if (lf >= 64 && lf < 4072 && s + lf + 4 < b.Length
                    && b[s + lf] == 'P' && b[s + lf + 1] == 'E' && b[s + lf + 2] == 0 && b[s + lf + 3] == 0)
                    return (".exe", "Khác", 0);
            }
            return (null, "", 0);
        }

        /// <summary>
        /// Same sector alignment as ReadAligned, with a fixed 512-byte sector: reads whole sectors
        /// around off and returns the n bytes at off.
        /// </summary>
        private static byte[] Head(IBlockDevice dev, long off, int n)
        {
            long sBase = off / 512 * 512; int rel = (int)(off - sBase);
            int len = (rel + n + 511) / 512 * 512;
            byte[] buf = new byte[len];
            dev.Read(sBase, buf, len);
            var r = new byte[n]; Array.Copy(buf, rel, r, 0, n);
            return r;
        }

        private static byte[] Grow1(IBlockDevice dev, long off, int n)
        {
            // Clamps the read to whole 4 KB blocks left on the device, so near the end the
            // returned buffer is shorter than n.
            n = (int)Math.Min(n, (dev.Length - off) / 4096 * 4096);
            var b = new byte[n];
            dev.Read(off, b, n);
            return b;
        }

        /// <summary>WIM: cỡ tệp = điểm cuối xa nhất của các tài nguyên khai báo trong header.</summary>
        internal static long? WimSize(byte[] h)
        {
            long possibleMoving = 0;
            foreach (int k in new[] { 48, 72, 96, 124 })
            {
                // Four resource headers are read at fixed offsets. The first 8 bytes with the top
                // byte masked give a 56-bit size, and the next 8 give an offset. The file ends at
                // the largest offset + size.
                long sz = BitConverter.ToInt64(h, k) & 0x00FFFFFFFFFFFFFFL, off = BitConverter.ToInt64(h, k + 8);
                if (sz > 0 && off > 0 && off + sz > possibleMoving) possibleMoving = off + sz;
            }
            // An end no larger than the 208 header bytes read is treated as unknown.
            return possibleMoving > 208 ? possibleMoving : null;
        }

        /// <summary>PE/EXE: cỡ tệp = điểm cuối xa nhất của các section và vùng chứng chỉ số.</summary>
        internal static long? PeSize(byte[] b)
        {
            // The PE header offset is at 60. The section table starts after the 24-byte signature
            // and file header plus the optional header length read at pe + 20.
            int pe = BitConverter.ToInt32(b, 60);
            if (pe < 64 || pe + 24 > b.Length) return null;
            int nsec = BitConverter.ToUInt16(b, pe + 6), flen = BitConverter.ToUInt16(b, pe + 20);
            int sec = pe + 24;
            // Up to 96 sections, and the whole table must lie inside the buffer that Grow1 read
            // (up to 64 KB).
            if (nsec <= 0 || nsec > 96 || sec + flen + nsec * 40 > b.Length) return null;
            long end = 0;
            for (int i = 0; i < nsec; i++)
            {
                int k = sec + flen + i * 40;
                // Each 40-byte section entry has its raw data size at +16 and its file offset at
                // +20. The file ends at least where the last section's data ends.
                long vs = BitConverter.ToUInt32(b, k + 16), vo = BitConverter.ToUInt32(b, k + 20);
                if (vs > 0 && vo + vs > end) end = vo + vs;
            }
            // Data directories start at 96 into the optional header, or at 112 when the magic is
            // 0x20B (PE32+). Entry 4, at +32, is the certificate table, given as a file offset and
            // a size.
            int dd = BitConverter.ToUInt16(b, sec) == 0x20B ? sec + 112 : sec + 96;
            if (dd + 40 <= sec + flen)
            {
                // Example: sections ending at 0x5000 and a certificate at 0x5000 of size 0x800
                // give 0x5800.
                long v = BitConverter.ToUInt32(b, dd + 32), sz = BitConverter.ToUInt32(b, dd + 32 + 4);
                if (v > 0 && sz > 0 && v + sz > end) end = v + sz;
            }
            return end > 512 ? end : null;
        }

        private static long ReadVint(byte[] b, ref int p, bool raw)
        {
            // The count of leading zero bits in the first byte gives the EBML length. A first byte
            // of 0 has no marker bit and gives -1.
            int h = b[p]; int len = 1;
            while (len <= 8 && (h & (0x80 >> (len - 1))) == 0) len++;
            if (len > 8) return -1;
            // With raw set, the marker bit is kept, as for element IDs: 0x1A45DFA3 reads back
            // unchanged. Otherwise it is masked, so 0x81 gives 1.
            long val = raw ? h : h & (0xFF >> len); bool allOnes = (h & (0xFF >> len)) == (0xFF >> len);
            for (int i = 1; i < len; i++) { val = (val << 8) | b[p + i]; if (b[p + i] != 0xFF) allOnes = false; }
            p = p + len;
            // A size whose value bits are all ones means unknown size and returns -2. Callers
            // treat any negative result as unusable.
            return (!raw && allOnes) ? -2 : val;
        }

        /// <summary>MKV (EBML): cỡ tệp = vị trí sau header EBML và header Segment + cỡ phần tử Segment (null nếu Segment không rõ cỡ).</summary>
        internal static long? MkvSize(byte[] b)
        {
            // Reads the EBML header ID and size, skips that header, then expects the Segment ID 18
            // 53 80 67 followed by the segment size.
            int p = 0;
            ReadVint(b, ref p, true); // EBML id
            long esz = ReadVint(b, ref p, false);
            // The 12-byte margin leaves room for the Segment ID and its size after the EBML
            // header.
            if (esz < 0 || p + esz + 12 > b.Length) return null;
            p += (int)esz; // bỏ qua nội dung header EBML
            if (b[p] != 0x18 || b[p + 1] != 0x53 || b[p + 2] != 0x80 || b[p + 3] != 0x67) return null;
            p += 4;
            long ssz = ReadVint(b, ref p, false);
            if (ssz <= 0) return null;
            // The file size is the offset where segment data starts plus the segment size, with
            // all top-level content assumed to lie inside the Segment.
            return p + ssz; // hết phần tử Segment
        }

        /// <summary>GIF: cỡ tệp = vị trí sau trailer 0x3B. Sub-block dữ liệu = (1 byte độ dài + dữ liệu), kết thúc bằng khối 0x00.</summary>
        internal static long? GifSize(byte[] b, int n)
        {
            // Blocks start after the 6-byte signature and 7-byte screen descriptor. Bit 7 of byte
            // 10 announces a global colour table of 3 * 2^(k+1) bytes; for example, k = 7 gives
            // 768 bytes.
            if (n < 13) return null;
            int p = 13;
            if ((b[10] & 0x80) != 0) p += 3 << ((b[10] & 7) + 1); // Global Color Table
            while (p < n)
            {
                if (b[p] == 0x3B) return p + 1;
                // An extension is 0x21 and a label byte, followed by sub-blocks.
                if (b[p] == 0x21) { if (p + 2 >= n) return null; p = Skip(p + 2); if (p < 0) return null; } // Extension block
                else if (b[p] == 0x2C)
                {
                    if (p + 10 >= n) return null;
                    // An image descriptor is 10 bytes. Bit 7 of its packed byte at +9 adds a local
                    // colour table sized like the global one.
                    int lp = b[p + 9]; p += 10;
                    if ((lp & 0x80) != 0) p += 3 << ((lp & 7) + 1); // Local Color Table
                    p++;                                             // LZW size
                    p = Skip(p);                                     // các sub-block dữ liệu ảnh
                    if (p < 0) return null;
                }
                else return null;
                // Skip follows length-prefixed sub-blocks until a zero-length one and returns the
                // position after it. It returns -1 if the buffer ends first, so Grow reads a
                // larger window.
                int Skip(int q) { while (q < n) { int l = b[q]; q++; if (l == 0) return q; q += l; } return -1; }
            }
            return null;
        }

        /// <summary>Đọc tăng dần từ vị trí tệp: 4 MB, 16 MB, 64 MB... tới `cap`, cho tới khi `est` trả cỡ > 0; null nếu không xác định được.</summary>
        private static long? Grow(IBlockDevice dev, long off, Func<byte[], int, long?> est, long cap = 256L << 20)
        {
            // Tries windows of 4, 16, 64 and 256 MB by default, each rounded down to 4 KB and cut
            // at the device end. For a 1 GB cap it continues to 1024 MB. The first positive
            // estimate is returned.
            long k = 4 << 20;
            while (true)
            {
                long n = Math.Min(Math.Min(k, cap), dev.Length - off) / 4096 * 4096;
                if (n <= 0) return null;
                var b = new byte[n];
                dev.Read(off, b, (int)n);
                var e = est(b, (int)n);
                if (e > 0) return e;
                // A window smaller than requested means the device ended, and reaching the cap
                // means the limit was read. Either way, there is nothing larger to try.
                if (n < Math.Min(k, cap) || k >= cap) return null; // hết thiết bị hoặc đã đọc tới giới hạn
                k *= 4;
            }
        }

        /// <summary>ZIP/DOCX/XLSX: tìm End of Central Directory - cỡ chính xác = vị trí EOCD + 22 + độ dài chú thích.</summary>
        internal static long? ZipSize(byte[] b, int n)
        {
            // The scan starts at 30, past at least one local file header. The first "PK\5\6" whose
            // central directory ends exactly at it is taken.
            for (int k = 30; k + 22 <= n; k++)
                if (b[k] == 0x50 && b[k + 1] == 0x4B && b[k + 2] == 0x05 && b[k + 3] == 0x06)
                {
                    uint cdSz = BitConverter.ToUInt32(b, k + 12), cdOff = BitConverter.ToUInt32(b, k + 16);
                    int cml = BitConverter.ToUInt16(b, k + 20);
                    if (cdOff == 0xFFFFFFFF || cdSz == 0xFFFFFFFF) return null; // Zip64, max-size tiêu chuẩn dễ sai
                    // The central directory offset plus its size must equal the record's position.
                    // Example: offset 1000 and size 200 with the record at 1200 and no comment
                    // give 1222.
                    if ((long)cdOff + cdSz == k && k + 22 + cml <= n) return k + 22 + cml;
                }
            return null;
        }

        /// <summary>MP4/MOV: duyệt chuỗi box top-level bắt đầu bằng `ftyp`; cỡ tệp = tổng cỡ các box hợp lệ liên tiếp (cần ít nhất 2 box).</summary>
        internal static long? Mp4Size(IBlockDevice dev, long off)
        {
            // Follows top-level boxes from off, re-reading a 4 KB sector-aligned block for each
            // header. At most 4096 boxes are followed.
            long devLen = dev.Length;
            long pos = 0;
            var h = new byte[4096];
            int count = 0;
            while (off + pos < devLen && count < 4096)
            {
                // Reads one box header: a big-endian 32-bit size, then four printable ASCII type
                // characters. A size of 1 means a 64-bit size follows. A size of 0 (box runs to
                // the end) fails the size >= 8 test.
                bool Box(long rel, out long size, out string type)
                {
                    size = 0; type = "";
                    long abs = off + rel;
                    long sBase = abs / 512 * 512; int rel2 = (int)(abs - sBase);
                    if (sBase + 4096 > devLen) return false;
                    dev.Read(sBase, h, 4096);
                    size = ((long)h[rel2] << 24) | (long)h[rel2 + 1] << 16 | (long)h[rel2 + 2] << 8 | h[rel2 + 3];
                    for (int i = 4; i < 8; i++) { byte c = h[rel2 + i]; if (c < 32 || c > 126) return false; type += (char)c; }
                    if (size == 1) size = ((long)h[rel2 + 8] << 56) | (long)h[rel2 + 9] << 48 | (long)h[rel2 + 10] << 40 | (long)h[rel2 + 11] << 32
                                        | (long)h[rel2 + 12] << 24 | (long)h[rel2 + 13] << 16 | (long)h[rel2 + 14] << 8 | h[rel2 + 15];
                    return size >= 8;
                }
                if (!Box(pos, out long sz, out string type)) break;
                // The chain must start with ftyp, or the offset is not treated as MP4.
                if (count == 0 && type != "ftyp") return null;
                // An unknown type after the first box ends the chain at the bytes counted so far.
                if (count > 0 && Array.IndexOf(Mp4TopBoxes, type) < 0) break;
                if (off + pos + sz > devLen) return null;
                pos += sz; count++;
            }
            // Example: ftyp of 32 bytes, moov of 5000 and mdat of 1,000,000 followed by an unknown
            // type give 1,005,032. A lone ftyp gives null.
            return count >= 2 ? pos : (long?)null;
        }

        private static string DetectPkOfficeExtension(byte[] buf, int start, int len)
        {
            // Looks for a part name in the first 512 bytes as ASCII. The first entry of an OOXML
            // file usually names its main part. The checks run in order word/, xl/, ppt/, with
            // plain .zip as the fallback.
            string sample = Encoding.ASCII.GetString(buf, start, Math.Min(len, 512));
            if (sample.IndexOf("word/", StringComparison.OrdinalIgnoreCase) >= 0) return ".docx";
            if (sample.IndexOf("xl/", StringComparison.OrdinalIgnoreCase) >= 0) return ".xlsx";
            if (sample.IndexOf("ppt/", StringComparison.OrdinalIgnoreCase) >= 0) return ".pptx";
            return ".zip";
        }

        /// <summary>JPEG: duyệt các marker/segment tới EOI (0xFFD9).</summary>
        internal static long? EstimateJpegSize(byte[] buf, int start, int limit)
        {
            // Starts after the two SOI bytes. Each marker is 0xFF and a code, and most codes are
            // followed by a big-endian length that includes the length bytes themselves.
            int p = start + 2;
            while (p + 3 < limit)
            {
                if (buf[p] != 0xFF) return null;
                byte m = buf[p + 1];
                // Extra 0xFF fill bytes before a marker code are skipped one at a time.
                if (m == 0xFF) { p++; continue; }                       // byte đệm 0xFF
                if (m == 0xD9) return p + 2 - start;                   // EOI
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { p += 2; continue; } // marker không có độ dài (TEM, RSTn)
                // The returned size counts from start through the two EOI bytes. Example: SOI at 0
                // and APP0 of length 16 move p to 20.
                int seg = (buf[p + 2] << 8) | buf[p + 3];
                if (seg < 2) return null;
                p += 2 + seg;
                if (m == 0xDA) // SOS: bỏ qua dữ liệu entropy tới marker thật (không phải 0xFF00, RSTn hay 0xFFFF)
                {
                    while (p + 1 < limit)
                    {
                        if (buf[p] == 0xFF)
                        {
                            byte m2 = buf[p + 1];
                            // Inside entropy-coded data, FF 00 is an escaped byte and FF D0–D7 are
                            // restart markers, so scanning continues past them.
                            if (m2 != 0x00 && !(m2 >= 0xD0 && m2 <= 0xD7) && m2 != 0xFF) break;
                        }
                        p++;
                    }
                }
            }
            return null;
        }

        /// <summary>PNG: cỡ tệp tính tới hết chunk `IEND` (kèm CRC).</summary>
        private static long? EstimatePngSize(byte[] buf, int start, int limit)
        {
            // Returns at the first "IEND" after the 8-byte signature. p is at the chunk type, and
            // 8 more bytes cover the type and its CRC.
            for (int p = start + 8; p + 8 <= limit; p++)
                if (buf[p] == 0x49 && buf[p + 1] == 0x45 && buf[p + 2] == 0x4E && buf[p + 3] == 0x44)
                    return p + 8 - start; // type(IEND) + CRC
            return null;
        }

        /// <summary>PDF: cỡ tệp tính tới sau dấu `%%EOF` đầu tiên.</summary>
        private static long? EstimatePdfSize(byte[] buf, int start, int limit)
        {
            // The result counts "%%EOF" plus one end-of-line byte after it.
            for (int p = start + 8; p + 5 <= limit; p++)
                if (buf[p] == 0x25 && buf[p + 1] == 0x25 && buf[p + 2] == 0x45 && buf[p + 3] == 0x4F && buf[p + 4] == 0x46)
                    return p + 6 - start; // + EOL
            return null;
        }

        /// <summary>Khôi phục tệp ra `destPath`: dữ liệu nội trú MFT, tệp nén NTFS, tệp theo runlist hoặc tệp cứu bằng quét sâu.</summary>
        public static void Recover(Volume v, DeletedFile f, string destPath)
        {
            // Carved entries have no MFT data and are written from raw offsets.
            if (f.IsRawCarved && v?.Dev != null)
            {
                RecoverRaw(v.Dev, f, destPath);
                return;
            }
            // Lost runs fail before WriteOut, so no empty output file is created.
            if (f.RunsLost) throw new InvalidDataException(RunsLostMessage);
            WriteOut(destPath, f, o =>
            {
                if (f.Resident)
                {
                    if (f.ResidentData != null) o.Write(f.ResidentData, 0, f.ResidentData.Length);
                    return;
                }
                // An encrypted file is copied as stored bytes even when flagged compressed, and so
                // is one with a compression unit of 0.
                if (f.Compressed && !f.Encrypted && f.CompressionUnit > 0)
                {
                    WriteCompressed(v!, f, o);
                    return;
                }
                long remaining = f.Size;
                // Reads up to 256 clusters per call. Example: with 4 KB clusters, that is 1 MB per
                // read.
                var buf = new byte[v!.ClusterSize * 256]; // 256 cụm
                bool anyRead = false, hasData = false;
                foreach (var (lcn, count) in f.Runs!)
                {
                    long len = count * v.ClusterSize; long done = 0;
                    while (done < len && remaining > 0)
                    {
                        int c = (int)Math.Min(buf.Length, len - done);
                        // Sparse runs produce zeros without touching the disk.
                        if (lcn < 0) Array.Clear(buf, 0, c);
                        else { v.Dev.Read(lcn * v.ClusterSize + done, buf, c); anyRead = true;
                               // hasData records whether any byte read from disk was non-zero, for
                               // the all-zero check at the end.
                               if (!hasData && buf.AsSpan(0, c).IndexOfAnyExcept((byte)0) >= 0) hasData = true; }
                        int w = (int)Math.Min(c, remaining);
                        o.Write(buf, 0, w);
                        // done advances by the full buffer size. When less than a buffer was left
                        // in the run, this ends the run's loop.
                        remaining -= w; done += buf.Length;
                    }
                    if (remaining <= 0) break;
                }
                if (remaining > 0)
                {
                    // A runlist shorter than Size is an error unless the file is already marked
                    // Partial. A partial file is padded with zeros up to Size.
                    if (!f.Partial) throw new InvalidDataException("Run list ngắn hơn kích thước tệp - thiếu " + remaining + " byte cuối.");
                    Array.Clear(buf, 0, buf.Length);
                    while (remaining > 0) { int w = (int)Math.Min(buf.Length, remaining); o.Write(buf, 0, w); remaining -= w; }
                }

                // Đọc được dữ liệu nhưng toàn số 0 => vùng đĩa đã bị xóa trắng (SSD TRIM / bị ghi đè): báo lỗi thay vì lặng lẽ trả tệp rỗng.
                if (f.Deleted && anyRead && !hasData) throw new InvalidDataException(ZeroDataMessage);

            });
        }

        /// <summary>Khôi phục tệp cứu bằng quét sâu theo các đoạn byte thô trên thiết bị.</summary>
        public static void RecoverRaw(IBlockDevice dev, DeletedFile f, string destPath)
            => WriteOut(destPath, f, o =>
        {
            // Without ByteRuns, the file is one extent of Size bytes at RawOffset.
            long remaining = Math.Max(0, f.Size);
            var pieces = f.ByteRuns ?? new List<(long, long)> { (f.RawOffset, remaining) };
            const int chunk = 1 << 16;
            var buf = new byte[chunk];
            foreach (var (off0, len) in pieces)
            {
                long off = off0, left = Math.Min(len, remaining);
                while (left > 0)
                {
                    // Reads are rounded up to 4 KB and capped at 64 KB. Example: 5000 bytes left
                    // gives an 8192-byte read, of which 5000 are written.
                    int c = (int)Math.Min(chunk, (left + 4095) / 4096 * 4096);
                    // Near the device end, the read shrinks to whole 512-byte sectors. If nothing
                    // fits, recovery fails with an error.
                    if (off + c > dev.Length) c = (int)Math.Max(0, (dev.Length - off) / 512 * 512);
                    if (c <= 0) throw new InvalidDataException("Tệp vượt quá cuối vùng đĩa.");
                    dev.Read(off, buf, c);
                    int w = (int)Math.Min(left, c);
                    o.Write(buf, 0, w);
                    left -= w; remaining -= w; off += c;
                }
                if (remaining <= 0) break;
            }
        });

        /// <summary>Ghi tệp đích (không ghi đè tệp có sẵn), đặt lại thời gian sửa đổi; xóa tệp dở dang nếu lỗi.</summary>
        private static void WriteOut(string destPath, DeletedFile f, Action<FileStream> body)
        {
            // opened stays false when CreateNew throws because the file already exists, so the
            // cleanup below does not delete someone else's file.
            bool opened = false;
            try
            {
                using (var o = new FileStream(destPath, FileMode.CreateNew, FileAccess.Write))
                {
                    opened = true;
                    body(o);
                }
                // The time is set only after the stream is closed, otherwise the final write would
                // change it again. Years up to 1980, including the default DateTime, are skipped.
                if (f.ModifiedUtc.Year > 1980) try { File.SetLastWriteTimeUtc(destPath, f.ModifiedUtc); } catch (Exception ex) { Diag.Silent("NtfsUndelete.Time", ex); }
            }
            catch
            {
                // On any failure after the file was created, the partial output is deleted and the
                // original exception is rethrown.
                if (opened) try { File.Delete(destPath); } catch (Exception ex) { Diag.Silent("NtfsUndelete.Cleanup", ex); }
                throw;
            }
        }

        /// <summary>Giải nén tệp nén NTFS (LZNT1) theo từng compression unit.</summary>
        private static void WriteCompressed(Volume v, DeletedFile f, Stream o)
        {
            // A unit covers 2^CompressionUnit clusters. Example: a unit of 4 gives 16 clusters,
            // which is 64 KB with 4 KB clusters.
            int unit = 1 << f.CompressionUnit, cs = v.ClusterSize, chunk = unit * cs;
            var clusters = new List<long>();
            // Expands the runs into one entry per cluster, with -1 for sparse clusters, so each
            // unit can be located by index.
            foreach (var (lcn, count) in f.Runs!)
                for (long i = 0; i < count; i++) clusters.Add(lcn < 0 ? -1 : lcn + i);
            var packed = new byte[chunk];
            var full = new byte[chunk];
            long remaining = f.Size;
            for (int u = 0; remaining > 0; u++)
            {
                int baseIdx = u * unit;
                int phys = 0;
                for (int i = 0; i < unit && baseIdx + i < clusters.Count; i++)
                    if (clusters[baseIdx + i] >= 0) phys++;
                // avail is the number of clusters that the runlist actually covers for this unit,
                // which is less than unit at the end of a short list.
                int avail = Math.Min(unit, Math.Max(0, clusters.Count - baseIdx));
                // A unit that is entirely sparse is written as zeros.
                if (phys == 0) Array.Clear(full, 0, chunk);
                else
                {
                    int k = 0;
                    for (int i = 0; i < unit && baseIdx + i < clusters.Count; i++)
                    {
                        if (clusters[baseIdx + i] < 0) continue;
                        v.Dev.Read(clusters[baseIdx + i] * cs, packed, cs);
                        Array.Copy(packed, 0, full, k * cs, cs);
                        k++;
                    }
                    // A full unit of real clusters is stored uncompressed and used as read. Fewer
                    // real clusters than the unit means LZNT1 data. Example: 5 real clusters and
                    // 11 sparse expand 20,480 bytes into 65,536.
                    if (phys < avail || (avail < unit && phys < unit))
                    {
                        Buffer.BlockCopy(full, 0, packed, 0, phys * cs);
                        Array.Clear(full, 0, chunk);
                        Lznt1.Decompress(packed, phys * cs, full, chunk);
                    }
                }
                int w = (int)Math.Min(remaining, chunk);
                o.Write(full, 0, w);
                remaining -= w;
                // Running out of clusters while bytes remain is an error unless the file is marked
                // Partial. In that case later units are written as zeros.
                if (baseIdx + unit >= clusters.Count && remaining > 0 && !f.Partial)
                    throw new InvalidDataException("Run list tệp nén ngắn hơn kích thước tệp.");
            }
        }

        /// <summary>Quét sâu (signature carving) trên thiết bị thô, tối đa `maxScanBytes` byte (mặc định 16 GB), trả về tối đa `maxFiles` tệp.</summary>
        public static List<DeletedFile> DeepScanCarve(IBlockDevice dev, long maxScanBytes, Action<double>? progress, CancellationToken ct, int maxFiles = 3000)
        {
            var result = new List<DeletedFile>();
            // The scan covers at most maxScanBytes, or 16 GB when none is given. The first 64 KB
            // are skipped, and a device of 64 KB or less yields nothing.
            long devLen = Math.Min(dev.Length, maxScanBytes > 0 ? maxScanBytes : 16L << 30);
            if (devLen <= 64 * 1024) return result;
            const int chunk = 1 << 20, group = 8; // quét 1 MB mỗi lượt, đọc trước theo nhóm 8 MB
            var buf = new byte[chunk];

            // next is the first offset not yet claimed by an exactly sized file. ivl numbers the
            // results from 1.
            long next = 0; int ivl = 1;

            // Đọc trước song song (double-buffer) để việc quét không phải chờ I/O.
            Task<int> ReadAhead(long o, byte[] b) => Task.Run(() =>
            {
                int n = (int)(Math.Min((long)b.Length, devLen - o) / 4096 * 4096);
                if (n <= 0) return 0;
                try { dev.Read(o, b, n); return n; }
                catch (Exception ex) { Diag.Silent("NtfsUndelete.BigRead", ex); return -1; }
            });
            // Two 8 MB buffers alternate. One is scanned while a background task fills the other.
            var pre = new[] { new byte[chunk * group], new byte[chunk * group] }; int ip = 0;
            byte[]? have = null; long from = -1, readAt = 64 * 1024;
            int got = 0, fails = 0;
            var task = ReadAhead(readAt, pre[0]);
            // Each pass handles 1 MB. Offsets advance from 64 KB, so every candidate position is 4
            // KB aligned.
            for (long off = 64 * 1024; off + 4096 <= devLen; off += chunk)
            {
                ct.ThrowIfCancellationRequested();
                // When off leaves the current 8 MB window, the pending read is awaited, the
                // buffers are swapped and the next window's read is started.
                if (from < 0 || off >= from + (long)chunk * group)
                {
                    int newRead = task.Result;
                    have = pre[ip]; ip ^= 1;
                    // A failed group read sets fails, and each 1 MB chunk of that group is then
                    // read directly from the device.
                    from = readAt; got = Math.Max(0, newRead); fails = newRead < 0 ? 1 : 0;
                    readAt = from + (long)chunk * group;
                    task = readAt + 4096 <= devLen ? ReadAhead(readAt, pre[ip]) : Task.FromResult(0);
                    // A read of 0 bytes means the device end has been reached.
                    if (newRead == 0) break; // hết thiết bị
                }
                int m = (int)Math.Min(chunk, devLen - off); m = m / 4096 * 4096;
                if (m <= 0) break;
                if (fails == 1)
                {
                    try { dev.Read(off, buf, m); } catch (Exception ex) { Diag.Silent("NtfsUndelete.Catch", ex); continue; }
                }
                else
                {
                    int rel = (int)(off - from);
                    // m is clamped to the bytes actually read into the prefetch buffer for this
                    // window.
                    if (rel + m > got) m = Math.Max(0, got - rel) / 4096 * 4096;
                    if (m <= 0) break;
                    Buffer.BlockCopy(have!, rel, buf, 0, m);
                }

                // Signatures are tested only at 4 KB boundaries. The 512-byte margin lets the
                // detectors read fixed header offsets without bounds checks.
                for (int d = 0; d + 512 <= m; d += 4096)
                {
                    // Offsets inside a file already sized exactly are not scanned again.
                    if (off + d < next) continue;
                    string? ext = null; string cat = "Khác"; long est = 0;
                    byte b0 = buf[d], b1 = buf[d + 1], b2 = buf[d + 2], b3 = buf[d + 3];
                    // The JPEG test needs SOI followed by an FF E0, E1, DB or EE marker. Without
                    // an EOI inside this chunk, the fallback guess is 2 MB; the other formats use
                    // their own guesses.
                    if (b0 == 0xFF && b1 == 0xD8 && b2 == 0xFF && (b3 == 0xE0 || b3 == 0xE1 || b3 == 0xDB || b3 == 0xEE))
                    {
                        ext = ".jpg"; cat = "Hình ảnh"; est = EstimateJpegSize(buf, d, m) ?? 2L << 20;
                    }
                    else if (b0 == 0x89 && b1 == 0x50 && b2 == 0x4E && b3 == 0x47 && buf[d + 4] == 0x0D && buf[d + 5] == 0x0A)
                    {
                        ext = ".png"; cat = "Hình ảnh"; est = EstimatePngSize(buf, d, m) ?? 1536L << 10;
                    }
                    else if (b0 == 0x25 && b1 == 0x50 && b2 == 0x44 && b3 == 0x46 && buf[d + 4] == 0x2D)
                    {
                        ext = ".pdf"; cat = "Tài liệu"; est = EstimatePdfSize(buf, d, m) ?? 4L << 20;
                    }
                    else if (b0 == 0x50 && b1 == 0x4B && b2 == 0x03 && b3 == 0x04)
                    { ext = DetectPkOfficeExtension(buf, d, Math.Min(m - d, 4096)); cat = ext == ".zip" ? "Tập tin nén" : "Tài liệu"; est = 2L << 20; }
                    else if (b0 == 0x52 && b1 == 0x61 && b2 == 0x72 && b3 == 0x21 && buf[d + 4] == 0x1A && buf[d + 5] == 0x07)
                    { ext = ".rar"; cat = "Tập tin nén"; est = 5L << 20; }
                    else if (b0 == 0x37 && b1 == 0x7A && b2 == 0xBC && b3 == 0xAF && buf[d + 4] == 0x27 && buf[d + 5] == 0x1C)
                    { ext = ".7z"; cat = "Tập tin nén"; est = 5L << 20; }
                    else if (buf[d + 4] == 0x66 && buf[d + 5] == 0x74 && buf[d + 6] == 0x79 && buf[d + 7] == 0x70)
                    { ext = ".mp4"; cat = "Video & Âm thanh"; est = 12L << 20; }
                    else if (b0 == 0x49 && b1 == 0x44 && b2 == 0x33 && buf[d + 3] <= 4) // ID3v2 (MP3)
                    { ext = ".mp3"; cat = "Video & Âm thanh"; est = 6L << 20; }

                    // back is the signed distance to the real start of the file. ISO returns
                    // -32768, because its descriptor lies 32 KB into the image.
                    long back = 0;
                    if (ext == null) (ext, cat, back) = DetectMoreSignatures(buf, d, off + d);
                    if (ext == null) continue;
                    long fileStart = off + d + back;
                    if (fileStart < 0) continue;
                    // ExactCarveSize reads from the device itself, so it can measure files that
                    // run past this 1 MB chunk.
                    long? exact = ExactCarveSize(dev, fileStart, ext);
                    string label = "Quét sâu (RAW Signature)";
                    if (exact is > 0)
                    {
                        // Ưu tiên cỡ chính xác theo cấu trúc tệp hơn cỡ ước lượng; bỏ qua phần đĩa thuộc tệp này.
                        est = exact.Value;
                        label = ExactCarveLabel;
                        // Example: a file at 1,048,576 with an exact size of 10,000 sets next to
                        // 1,048,576 + 12,288.
                        next = fileStart + ((exact.Value + 4095) / 4096 * 4096);
                    }
                    // The length is clipped to the device end, and hits of 128 bytes or less are
                    // dropped.
                    long len = Math.Min(est, dev.Length - fileStart);
                    if (len > 128)
                    {
                        // Record numbers start at 1,000,001 and rise with ivl. Names follow the
                        // pattern "KhoiPhuc_Raw_0001.jpg".
                        result.Add(new DeletedFile
                        {
                            Record = 1000000 + ivl,
                            Name = $"KhoiPhuc_Raw_{ivl:D4}{ext}",
                            FolderPath = @"\Quét sâu chữ ký tệp (RAW\" + cat + ")",
                            Size = len,
                            Category = cat,
                            Integrity = label,
                            IsRawCarved = true,
                            RawOffset = fileStart,
                            ModifiedUtc = DateTime.UtcNow
                        });
                        ivl++;
                        // The scan stops as soon as maxFiles entries have been collected.
                        if (result.Count >= maxFiles) return result;
                    }
                }
                progress?.Invoke((double)off / Math.Max(1, devLen));
            }
            return result;
        }

        /// <summary>Cỡ chính xác của tệp tại `fileOff` theo cấu trúc định dạng `ext`; null nếu không xác định được.</summary>
        internal static long? ExactCarveSize(IBlockDevice dev, long fileOff, string ext)
        {
            // Any exception from reading or parsing, for example reading past the device end, is
            // logged and gives null. The caller then keeps its estimate.
            try
            {
                switch (ext)
                {
                    case ".jpg": return Grow(dev, fileOff, (b, n) => EstimateJpegSize(b, 0, n));
                    case ".png": return Grow(dev, fileOff, (b, n) => EstimatePngSize(b, 0, n));
                    case ".pdf": return Grow(dev, fileOff, (b, n) => EstimatePdfSize(b, 0, n));
                    // ZIP-based files may grow to a 1 GB window, because the end record sits at
                    // the end of the archive.
                    case ".zip": case ".docx": case ".xlsx": case ".pptx": return Grow(dev, fileOff, ZipSize, 1 << 30);
                    case ".mp4": return Mp4Size(dev, fileOff);
                    case ".7z":
                        {
                            // The 32-byte start header holds the next-header offset at 12 and its
                            // size at 20, both counted from the end of that header. Example:
                            // offset 1000 and size 100 give 1132.
                            var h = Head(dev, fileOff, 32);
                            long nhOff = BitConverter.ToInt64(h, 12), nhSz = BitConverter.ToInt64(h, 20);
                            return nhOff < 0 || nhSz <= 0 || nhOff >= (1L << 40) ? null : 32 + nhOff + nhSz;
                        }
                    case ".iso":
                        {
                            // The primary descriptor starts 32 KB into the image. The block count
                            // (little-endian half) is at 80 and the block size at 128. Example:
                            // 200,000 blocks of 2048 bytes.
                            var pvd = Head(dev, fileOff + 32768, 256);
                            long blocks = BitConverter.ToUInt32(pvd, 80); int bsz = BitConverter.ToUInt16(pvd, 128);
                            return blocks > 0 && (bsz == 2048 || bsz == 512 || bsz == 4096) ? blocks * bsz : null;
                        }
                    case ".wim": return WimSize(Head(dev, fileOff, 208));
                    case ".exe": return PeSize(Grow1(dev, fileOff, 64 << 10));
                    case ".avi": case ".wav": case ".webp":
                        {
                            // The RIFF size at 4 excludes the first 8 bytes, which are added back.
                            long sz = BitConverter.ToUInt32(Head(dev, fileOff, 12), 4);
                            return sz > 4 ? sz + 8 : null;
                        }
                    case ".mkv": return MkvSize(Head(dev, fileOff, 4096));
                    case ".gif": return Grow(dev, fileOff, GifSize);
                    case ".bmp":
                        {
                            // The BMP header stores the whole file size at offset 2. Values of 54
                            // or less are rejected.
                            long sz = BitConverter.ToUInt32(Head(dev, fileOff, 32), 2);
                            return sz > 54 ? sz : null;
                        }
                    case ".sqlite":
                        {
                            var h = Head(dev, fileOff, 100);
                            // The page size is big-endian at 16, with the value 1 meaning 65536.
                            // The page count is at 28. Example: 4096 * 25 = 102,400.
                            int page = (h[16] << 8) | h[17]; if (page == 1) page = 65536;
                            long pages = ((long)h[28] << 24) | ((long)h[29] << 16) | ((long)h[30] << 8) | h[31];
                            return page < 512 || pages <= 0 ? null : page * pages;
                        }
                }
            }
            catch (Exception ex) { Diag.Silent("NtfsUndelete.ExactCarve", ex); }
            // Extensions without a case here, such as .rar, .mp3, .mov or .sqlite files whose
            // header is unusable, fall through to null.
            return null;
        }
    }
}
