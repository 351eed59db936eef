using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services.Partition
{
    /// <summary>
    /// Giao kèo dữ liệu giữa app CHÍNH và bộ dọn CHẠY SỚM.
    /// File job viết bằng ASCII THUẦN.
    /// </summary>
    public static class BootJob
    {
        /// <summary>
        /// Fixed type GUID for hidden GPT partitions; HideType copies it into the 16-byte type
        /// field, so every hidden entry carries this exact value.
        /// </summary>
        public static readonly System.Guid HideGptGuid =
            new System.Guid("7d9f6c4a-2b1e-4e6b-9a51-51a98a0e0798");
        /// <summary>
        /// MBR partition type byte for hidden partitions; it takes byte 0 of the 16-byte field and
        /// the other 15 bytes stay zero.
        /// </summary>
        public const byte HideMbrType = 0x7F;

        /// <summary>16 byte kiểu ẨN: GUID xác định (GPT) hoặc 0x7F + 15 byte 0 (MBR).</summary>
        public static byte[] HideType(bool gpt)
        {
            byte[] h = new byte[16];
            // Guid.ToByteArray stores the first three GUID fields little-endian, the same byte
            // order GPT uses for type GUIDs on disk.
            if (gpt) HideGptGuid.ToByteArray().CopyTo(h, 0);
            else h[0] = HideMbrType;
            return h;
        }

        /// <summary>
        /// Null gives an empty value after "origtype=" or "hidetype="; bytes become uppercase hex,
        /// two characters per byte.
        /// </summary>
        public static string Hex(byte[] b) { return b == null ? "" : Convert.ToHexString(b); }
        /// <summary>
        /// Null or empty input gives a new 16-byte buffer; otherwise the length is half the hex
        /// length and is not forced to 16. Odd-length or non-hex text throws FormatException.
        /// </summary>
        public static byte[] FromHex(string s) { return string.IsNullOrEmpty(s) ? new byte[16] : Convert.FromHexString(s); }

        /// <summary>
        /// Soạn QA98JOB — các khối [job] PHẲNG, ASCII sạch.
        /// disksize vẫn ở job để bộ native ĐỐI CHIẾU ổ.
        /// </summary>
        public static string Format(IEnumerable<Item> items)
        {
            // Invariant culture keeps numbers as plain ASCII digits with '-' for negatives,
            // whatever the UI locale.
            string I(long v) { return v.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            // Version header line; every line ends in CRLF, and each [job] block repeats all keys
            // in a fixed order.
            var b = new StringBuilder("QA98JOB 1\r\n");
            foreach (var it in items)
            {
                // Id must be 1..32 letters or digits, so it cannot carry '=', spaces or line
                // breaks into its key=value line.
                if (it.Id.Length == 0 || it.Id.Length > 32 || it.Id.Any(c => !char.IsLetterOrDigit(c)))
                    throw new ArgumentException("Mã job không hợp lệ: " + it.Id);
                // Only "move" and "shrink" are accepted; anything else aborts the whole file
                // before it is returned.
                if (it.Kind != "move" && it.Kind != "shrink")
                    throw new ArgumentException("Loại job không hợp lệ: " + it.Kind);
                // Free text passes through Ascii (label up to 60 chars, desc up to 95) so it stays
                // on one printable line.
                b.Append("[job]\r\n")
                    .Append("id=").Append(it.Id).Append("\r\n")
                    .Append("kind=").Append(it.Kind).Append("\r\n")
                    .Append("label=").Append(Ascii(it.Label, 60)).Append("\r\n")
                    .Append("desc=").Append(Ascii(it.Desc, 95)).Append("\r\n")
                    .Append("disk=").Append(I(it.Disk)).Append("\r\n")
                    .Append("sector=").Append(I(it.Sector)).Append("\r\n")
                    .Append("disksize=").Append(I(it.DiskSize)).Append("\r\n")
                    .Append("diskid=").Append(Hex(it.DiskId)).Append("\r\n")
                    .Append("part=").Append(I(it.Part)).Append("\r\n")
                    .Append("oldoff=").Append(I(it.OldOff)).Append("\r\n")
                    .Append("len=").Append(I(it.Len)).Append("\r\n")
                    .Append("newoff=").Append(I(it.NewOff)).Append("\r\n")
                    .Append("newlen=").Append(I(it.NewLen)).Append("\r\n")
                    .Append("chunk=").Append(I(it.Chunk)).Append("\r\n")
                    .Append("bitmap=").Append(it.Bitmap ? "1" : "0").Append("\r\n")
                    .Append("hide=").Append(it.Hide ? "1" : "0").Append("\r\n")
                    .Append("origtype=").Append(Hex(it.OrigType)).Append("\r\n")
                    .Append("hidetype=").Append(Hex(it.HideType)).Append("\r\n");
            }
            return b.ToString();
        }

        public sealed class Item
        {
            /// <summary>
            /// Defaults: empty text, kind "move", 512-byte sectors; Bitmap and Hide are on unless
            /// turned off.
            /// </summary>
            public string Id = "", Kind = "move", Label = "", Desc = "";
            public int Disk, Sector = 512, Part;
            public long DiskSize;
            /// <summary>Định danh ỔN ĐỊNH của đĩa (16 byte), bộ native ĐỐI CHIẾU trước khi chạy job.</summary>
            public byte[] DiskId = new byte[16];
            public long OldOff, Len, NewOff, NewLen, Chunk;
            public bool Bitmap = true, Hide = true;
            public byte[] OrigType = new byte[16], HideType = new byte[16];
        }

        /// <summary>ASCII an toàn: bỏ dấu tiếng Việt, →, và ký tự ngoài 32..126.</summary>
        public static string Ascii(string s, int max)
        {
            var b = new StringBuilder();
            // FormD splits accented letters into a base letter plus combining marks, and the marks
            // are dropped below. Example: "Ổ đĩa → D:" becomes "O dia > D:".
            string z = (s ?? "").Normalize(NormalizationForm.FormD);
            for (int i = 0; i < z.Length; i++)
            {
                char c = z[i];
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                // đ/Đ do not decompose under FormD, so they are mapped by hand; the arrow becomes
                // '>'.
                char cc = c == 'đ' ? 'd' : c == 'Đ' ? 'D' : c == '→' ? '>' : c;
                // CR, LF and tab would break the one-line key=value format, so they become spaces.
                if (cc == '\r' || cc == '\n' || cc == '\t') cc = ' ';
                b.Append(cc >= 32 && cc < 127 ? cc : '?');
                // The cap is checked before trimming, so the result can be shorter than max but
                // never longer.
                if (b.Length >= max) break;
            }
            return b.ToString().Trim();
        }

        /// <summary>Đọc phiếu kết quả QA98JOBR 1 → (ok, id, lý-do).</summary>
        public static List<(bool ok, string id, string why)> ParseResult(string text)
        {
            var r = new List<(bool, string, string)>();
            // Splits on '\n' only; Trim removes a trailing '\r', so CRLF and LF files both parse.
            foreach (var ln in (text ?? "").Split('\n'))
            {
                var l = ln.Trim();
                if (l.Length == 0) continue;
                bool ok = l.StartsWith("OK ", StringComparison.Ordinal);
                // Only lines starting "OK " or "FAIL " (case-sensitive) count; the "QA98JOBR 1"
                // header and any other line are skipped.
                if (!ok && !l.StartsWith("FAIL ", StringComparison.Ordinal)) continue;
                // 3 and 5 are the lengths of "OK " and "FAIL ". Example: "FAIL a1 disk mismatch"
                // gives (false, "a1", "disk mismatch").
                string rest = l.Substring(ok ? 3 : 5);
                int sp = rest.IndexOf(' ');
                r.Add((ok, sp < 0 ? rest : rest.Substring(0, sp), sp < 0 ? "" : rest.Substring(sp + 1)));
            }
            return r;
        }

        // ==================================================================
        // BẢN CHỤP BẢN ĐỒ BITMAP — khung cứng:
        // QA98BM1 + int64 clusters + int32 clusterSize + int32 pad + int64 FNV + bits...
        // ==================================================================
        public static ulong Fnv64(byte[] p, int n)
        {
            // FNV-1a 64-bit offset basis and prime (xor, then multiply); only the first n bytes
            // are hashed.
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < n; i++) { h ^= p[i]; h *= 1099511628211UL; }
            return h;
        }

        /// <summary>Ghi bản chụp (ghi xuyên bộ đệm + fsync, GHI ĐÈ bản cũ).</summary>
        public static void WriteSnapshot(string path, byte[] bits, long clusters, int clusterSize)
        {
            // Bytes needed for one bit per cluster, rounded up: 1,000,003 clusters gives 125,001
            // bytes. Extra bytes in bits are not written or hashed.
            int nb = (int)((clusters + 7) / 8);
            if (bits.Length < nb) throw new ArgumentException("bitmap ngắn hơn số cluster");
            // Header layout: 0..6 magic, byte 7 zero, 8..15 cluster count, 16..19 cluster size,
            // 20..23 zero pad, 24..31 hash. Values use the machine byte order of BitConverter.
            var hdr = new byte[32];
            Encoding.ASCII.GetBytes("QA98BM1").CopyTo(hdr, 0);
            BitConverter.GetBytes(clusters).CopyTo(hdr, 8);
            BitConverter.GetBytes(clusterSize).CopyTo(hdr, 16);
            // int32 pad tại 20..24 để nguyên
            BitConverter.GetBytes(Fnv64(bits, nb)).CopyTo(hdr, 24);
            // FileMode.Create truncates an existing snapshot; WriteThrough with Flush(true) makes
            // the data reach the disk before the method returns.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
            {
                fs.Write(hdr, 0, 32);
                fs.Write(bits, 0, nb);
                fs.Flush(true);
            }
        }

        /// <summary>Đọc bản chụp → (bits, clusters, clusterSize) hoặc null nếu hỏng/không có.</summary>
        public static (byte[] bits, long clusters, int csz)? ReadSnapshot(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                var d = System.IO.File.ReadAllBytes(path);
                // Only the 7 magic bytes are checked; byte 7 is ignored.
                if (d.Length < 32 || Encoding.ASCII.GetString(d, 0, 7) != "QA98BM1") return null;
                long clusters = BitConverter.ToInt64(d, 8);
                int sz = BitConverter.ToInt32(d, 16);
                ulong h = BitConverter.ToUInt64(d, 24);
                long nb = (clusters + 7) / 8;
                // The file must be exactly 32 + ceil(clusters/8) bytes, so any trailing data
                // rejects the snapshot.
                if (clusters <= 0 || sz <= 0 || d.Length - 32 != nb) return null;
                var bits = new byte[nb];
                Array.Copy(d, 32, bits, 0, nb);
                // A hash mismatch, a missing file or any exception all return null, so callers
                // cannot tell corrupt from absent.
                if (Fnv64(bits, bits.Length) != h) return null;
                return (bits, clusters, sz);
            }
            catch (Exception) { return null; }
        }

        // ==================================================================
        // DANH SÁCH CHẠY SỚM
        // ==================================================================
        /// <summary>
        /// Trả danh sách chạy sớm đã bỏ mọi mục qa98native cũ; thêm lại qa98native
        /// ở cuối nếu <paramref name="add"/>. Danh sách rỗng được khôi phục mục autochk mặc định.
        /// </summary>
        public static string[] WithNative(IEnumerable<string> current, bool add)
        {
            // Drops blank entries and every entry starting with "qa98native" (any case, leading
            // spaces ignored), so repeated calls never duplicate it.
            var list = (current ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x) && !x.TrimStart().StartsWith("qa98native", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Used only when nothing else is left, for example when qa98native was the sole entry.
            if (list.Count == 0) list.Add("autocheck autochk *"); // mục mặc định của Windows
            // Appended last, after every entry that was kept.
            if (add) list.Add("qa98native");
            return list.ToArray();
        }
    }
}
