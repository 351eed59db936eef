using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Partition
{
    /// <summary>Định danh ổ DẠNG CẤU TRÚC — một con số không đủ khẳng định là đúng
    /// CHÍNH ổ đó hay sang ổ lạ cùng dung lượng.</summary>
    public sealed class DiskFingerprint
    {
        /// <summary>
        /// Also starts with the legacy "EVVOVO:" prefix, so Parse must test this prefix first.
        /// </summary>
        public const string Prefix = "EVVOVO:v2|";
        /// <summary>Ngưỡng lệch dung lượng cho phép giữa mẫu và ổ lúc này.</summary>
        public const long SizeTolerance = 1048576; // 1 MiB
        /// <summary>Sector logic (0 = không rõ).</summary>
        public int SectorSize;
        /// <summary>Số sector logic của ổ (0 = không rõ).</summary>
        public long Sectors;
        /// <summary>NGUYÊN VĂN chuỗi định danh do Windows trả về (null nếu là dạng có cấu trúc).</summary>
        public string Raw;

        private long _legacyBytes; // dung lượng từ chuỗi dạng cũ

        /// <summary>
        /// Dung lượng (byte) = <see cref="Sectors"/> × <see cref="SectorSize"/> khi cả hai đã biết;
        /// nếu không thì là dung lượng đọc từ chuỗi dạng cũ.
        /// </summary>
        public long SizeBytes => Sectors > 0 && SectorSize > 0 ? Sectors * (long)SectorSize : _legacyBytes;

        /// <summary>Rỗng = KHÔNG định danh được gì → FAIL ĐÓNG.</summary>
        public bool IsEmpty =>
            Raw != null ? Raw.Trim().Length == 0
            : Serial.Length == 0 && Page83.Length == 0 && LayoutId.Length == 0 && Model.Length == 0 && SizeBytes <= 0;

        /// <summary>Có định danh phần cứng: sê-ri hợp lệ HOẶC <see cref="Page83"/>.</summary>
        public bool HasHardwareId => ValidSerial(NormSerial(Serial)) || Page83.Length > 0;

        /// <summary>
        /// These strings are never null after Parse, and IsEmpty and Match rely on that through
        /// .Length.
        /// </summary>
        public string Serial = "", Page83 = "", Model = "", Bus = "";
        /// <summary>Chữ ký bảng phân vùng dạng <c>GPT:GUID</c> hoặc <c>MBR:signature</c> — lấy
        /// được trên MỌI ổ kể cả ổ không có số sê-ri, phân biệt ổ trùng model.</summary>
        public string LayoutId = "";
        public string DevicePath = "";

        /// <summary>
        /// Runs after ToUpperInvariant, so lowercase hex suffixes also match.
        /// </summary>
        private static readonly Regex NvmeSuffix = new Regex("_[0-9A-F]{8}$", RegexOptions.Compiled);
        /// <summary>
        /// '|' separates v2 fields, so it is replaced inside values. '=' is kept because Parse
        /// splits only at the first '='.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();

        /// <summary>Chuỗi <c>v2</c>: sê-ri, page 83, model, bus, sector size, số sector,
        /// chữ ký bảng phân vùng, đường thiết bị.</summary>
        public override string ToString()
        {
            // A raw Windows id is returned unchanged, so Parse(ToString()) gives the same Raw
            // back.
            if (Raw != null) return Raw; // giữ NGUYÊN VĂN dạng thô
            var b = new System.Text.StringBuilder(Prefix);
            // bps and sec are written even when 0, and Parse reads 0 back as unknown.
            b.Append("sn=").Append(Clean(Serial))
             .Append("|p83=").Append(Clean(Page83))
             .Append("|model=").Append(Clean(Model))
             .Append("|bus=").Append(Clean(Bus))
             .Append("|bps=").Append(SectorSize.ToString(CultureInfo.InvariantCulture))
             .Append("|sec=").Append(Sectors.ToString(CultureInfo.InvariantCulture));
            b.Append("|lay=").Append(Clean(LayoutId))
             .Append("|path=").Append(Clean(DevicePath));
            return b.ToString();
        }

        /// <summary>
        /// Đọc định danh: dạng <c>v2</c> (các khóa riêng rẽ, số đọc bằng <c>TryParse</c> Invariant —
        /// khóa hỏng chỉ bỏ riêng trường đó), dạng cũ <c>EVVOVO:</c> (page83|sê-ri|model|dung lượng),
        /// còn lại giữ nguyên văn Windows.
        /// </summary>
        public static DiskFingerprint Parse(string id)
        {
            var f = new DiskFingerprint();
            id = id ?? "";
            if (id.StartsWith(Prefix, StringComparison.Ordinal))
            {
                foreach (var part in id.Substring(Prefix.Length).Split('|'))
                {
                    // Skips pieces with no '=' or an empty key; unknown keys fall through the
                    // switch and are ignored.
                    int q = part.IndexOf('=');
                    if (q <= 0) continue;
                    string k = part.Substring(0, q), v = part.Substring(q + 1).Trim();
                    switch (k)
                    {
                        case "sn": f.Serial = v; break;
                        case "p83": f.Page83 = v; break;
                        case "model": f.Model = v; break;
                        case "bus": f.Bus = v; break;
                        case "lay": f.LayoutId = v; break;
                        case "path": f.DevicePath = v; break;
                        // A failed TryParse leaves 0 in the field, which means unknown.
                        case "bps": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out f.SectorSize); break;
                        case "sec": long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out f.Sectors); break;
                    }
                }
                return f;
            }
            if (id.StartsWith("EVVOVO:", StringComparison.Ordinal))
            {
                var p = id.Substring("EVVOVO:".Length).Split('|'); // dạng cũ: page83|sê-ri|model|dung lượng
                f.Page83 = p.Length > 0 ? p[0].Trim() : "";
                f.Serial = p.Length > 1 ? p[1].Trim() : "";
                f.Model = p.Length > 2 ? p[2].Trim() : "";
                if (p.Length > 3) long.TryParse(p[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out f._legacyBytes);
                return f;
            }
            f.Raw = id; // không có tiền tố — chuỗi nhận dạng NGUYÊN VĂN của Windows
            return f;
        }

        /// <summary>
        /// Mô tả để in trong thông báo: dạng thô Windows in NGUYÊN VĂN; dạng có cấu trúc
        /// gồm sê-ri + chữ ký bảng phân vùng + dung lượng.
        /// </summary>
        public string Describe()
        {
            if (Raw != null) return Raw.Trim();
            var sub = new System.Collections.Generic.List<string>();
            sub.Add(ValidSerial(NormSerial(Serial)) ? ("Sê-ri " + NormSerial(Serial)) : "không có sê-ri");
            if (LayoutId.Length > 0) sub.Add(LayoutId);
            if (Sectors > 0 && SectorSize > 0) sub.Add(Sectors.ToString("N0", CultureInfo.InvariantCulture) + " sector × " + SectorSize.ToString() + " B");
            else if (SizeBytes > 0) sub.Add(PartFmt.Size(SizeBytes));
            return string.Join(" · ", sub);
        }

        public static string NormSerial(string s)
        {
            // Example: " ab 12cd.\0" becomes "AB12CD".
            string n = new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && c != '\0').ToArray())
                .ToUpperInvariant().TrimEnd('.');
            return NvmeSuffix.Replace(n, ""); // bỏ đuôi _XXXXXXXX (8 hex) của sê-ri NVMe
        }

        /// <summary>Sê-ri quá ngắn hoặc chỉ lặp một ký tự coi là không hợp lệ.</summary>
        public static bool ValidSerial(string norm)
        {
            // Rejects placeholder-like serials: "AAAA" and "123" fail, "AAAB" passes.
            return norm.Length >= 4 && norm.Distinct().Count() > 1;
        }

        public static MatchResult Match(DiskFingerprint expected, DiskFingerprint actual)
        {
            // Checks fail closed: no usable id on either side is a mismatch, never a match.
            if (expected == null || actual == null || expected.IsEmpty) return MatchResult.No("không có nhận dạng ổ lúc lập kế hoạch");
            if (actual.IsEmpty) return MatchResult.No("không đọc được nhận dạng ổ lúc này");
            // Dạng thô Windows: cả hai thô thì so nguyên văn; chỉ một bên thô thì tìm
            // sê-ri / page 83 của bên kia trong chuỗi thô.
            if (expected.Raw != null || actual.Raw != null)
            {
                if (expected.Raw != null && actual.Raw != null)
                {
                    // Both raw: compared after removing whitespace and uppercasing.
                    if (!string.Equals(NormText(expected.Raw), NormText(actual.Raw), StringComparison.Ordinal))
                        return MatchResult.No("nhận dạng Windows khác");
                    return MatchResult.Yes(true, "nhận dạng Windows khớp");
                }
                var a = NormText(expected.Raw ?? actual.Raw);
                var other = expected.Raw != null ? actual : expected;
                string s = NormSerial(other.Serial);
                // At least 6 characters are required, so a short serial cannot match by chance
                // somewhere inside the raw string.
                if (ValidSerial(s) && s.Length >= 6 && a.Contains(s, StringComparison.Ordinal))
                    return MatchResult.Yes(true, "sê-ri " + s + " có trong nhận dạng Windows");
                // Page 83 needs at least 8 characters; its dots are removed and it is uppercased
                // to match the normalised raw text.
                if (other.Page83.Length >= 8 && a.Contains(other.Page83.ToUpperInvariant().Replace(".", ""), StringComparison.Ordinal))
                    return MatchResult.Yes(true, "định danh trang 83 có trong nhận dạng Windows");
                return MatchResult.No("nhận dạng Windows không chứa sê-ri của ổ (" + (s.Length > 0 ? s : "ổ không có sê-ri") + ")");
            }
            // Size is checked first: a difference over 1 MiB fails even when the serials agree. A
            // size of 0 on either side skips this check.
            long aExp = expected.SizeBytes, aAct = actual.SizeBytes;
            if (aExp > 0 && aAct > 0 && Math.Abs(aExp - aAct) > SizeTolerance)
                return MatchResult.No("dung lượng khác (" + PartFmt.Size(aExp) + " → " + PartFmt.Size(aAct) + ")");
            string se = NormSerial(expected.Serial), sa = NormSerial(actual.Serial);
            bool strong = false;
            // Serials are compared only when both are valid, so a missing serial on one side
            // neither fails nor strengthens the match.
            if (ValidSerial(se) && ValidSerial(sa))
            {
                if (se != sa) return MatchResult.No("số sê-ri khác (" + se + " → " + sa + ")");
                strong = true;
            }
            // Page 83 is compared case-insensitively but without the dot stripping used in the raw
            // case.
            if (expected.Page83.Length > 0 && actual.Page83.Length > 0)
            {
                if (!string.Equals(expected.Page83, actual.Page83, StringComparison.OrdinalIgnoreCase))
                    return MatchResult.No("định danh trang 83 khác");
                strong = true;
            }
            if (strong) return MatchResult.Yes(true, "khớp số sê-ri / định danh phần cứng");
            // Không có định danh phần cứng ở CẢ HAI phía: dựa vào chữ ký bảng phân vùng + dung lượng.
            if (expected.LayoutId.Length == 0 || actual.LayoutId.Length == 0)
                return MatchResult.No("ổ không có số sê-ri và không đọc được chữ ký bảng phân vùng - không đủ thông tin để khẳng định đúng ổ");
            if (!string.Equals(expected.LayoutId, actual.LayoutId, StringComparison.OrdinalIgnoreCase))
                return MatchResult.No("chữ ký bảng phân vùng khác (" + expected.LayoutId + " → " + actual.LayoutId + ")");
            // A weak match also requires both sizes to be known.
            if (aExp <= 0 || aAct <= 0) return MatchResult.No("không đọc được dung lượng ổ");
            // Model and device path can only veto; each is compared only when both sides have it.
            if (expected.Model.Length > 0 && actual.Model.Length > 0 && NormText(expected.Model) != NormText(actual.Model))
                return MatchResult.No("model ổ khác");
            if (expected.DevicePath.Length > 0 && actual.DevicePath.Length > 0
                && !string.Equals(expected.DevicePath, actual.DevicePath, StringComparison.OrdinalIgnoreCase))
                return MatchResult.No("đường dẫn thiết bị khác");
            // Khớp yếu: Strong = false, không đủ để tự chọn ổ (xem FindDisk).
            return MatchResult.Yes(false, "khớp chữ ký bảng phân vùng + dung lượng (ổ không có sê-ri)");
        }

        /// <summary>Bỏ khoảng trắng, chữ HOA bất biến (không phụ thuộc locale).</summary>
        private static string NormText(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

        public static MatchResult Match(string expected, string actual)
        {
            return Match(Parse(expected), Parse(actual));
        }

        /// <summary>
        /// Chỉ số của đúng <b>một</b> ổ khớp mạnh (<c>Ok</c> + <c>Strong</c>) với định danh mong đợi;
        /// không có hoặc nhiều hơn một ổ thì <c>-1</c>. Thứ tự ổ không quyết định gì.
        /// </summary>
        public static int FindDisk(string expected, System.Collections.Generic.IEnumerable<(int n, string fp)> current)
        {
            var exp = Parse(expected);
            // Only strong matches count. Distinct merges a disk number listed twice, and two
            // different disks matching give -1.
            var hits = current.Where(c => { var r = Match(exp, Parse(c.Item2)); return r.Ok && r.Strong; })
                .Select(c => c.Item1).Distinct().ToList();
            return hits.Count == 1 ? hits[0] : -1;
        }

        public sealed class MatchResult
        {
            public bool Ok;
            public bool Strong;
            public string Why = "";

            public static MatchResult Yes(bool strong, string how)
            {
                return new MatchResult { Ok = true, Strong = strong, Why = how };
            }

            /// <summary>
            /// Strong stays false on a failed match.
            /// </summary>
            public static MatchResult No(string why)
            {
                return new MatchResult { Ok = false, Why = why };
            }
        }
    }
}
