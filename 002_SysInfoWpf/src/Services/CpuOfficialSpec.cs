using System;
using System.Collections.Generic;
using System.Globalization;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Một CPU trong cache CSDL chính thức: tra tức thì offline.
    /// </summary>
    public sealed class CpuOfficialSpec
    {
        /// <summary>
        /// Keeps the caller's dictionary as it is, so that dictionary's key comparer decides
        /// whether column names are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, string> _f;

        internal CpuOfficialSpec(Dictionary<string, string> fields)
        {
            _f = fields;
        }

        /// <summary>Giá trị cột (Vendor, Key, Litho, Url, Src...); rỗng khi cột không có.</summary>
        public string this[string column]
        {
            get
            {
                string v;
                // A null value reads as empty, so callers never get null from a column.
                return _f.TryGetValue(column, out v) ? (v ?? string.Empty) : string.Empty;
            }
        }

        public string Vendor { get { return this["Vendor"]; } }
        public string Name { get { return this["Name"]; } }
        public string Key { get { return this["Key"]; } }
        public string Family { get { return this["Family"]; } }
        public string Codename { get { return this["Codename"]; } }
        public string Segment { get { return this["Segment"]; } }
        public string Launch { get { return this["Launch"]; } }
        public string Status { get { return this["Status"]; } }
        /// <summary>Đã CHUẨN HOÁ khi xây CSDL ("7", "" = Intel không ghi công nghệ process).</summary>
        public string Litho { get { return this["Litho"]; } }
        public string Url { get { return this["Url"]; } }
        public string Src { get { return this["Src"]; } }

        /// <summary>Mã nguồn, bỏ đi phần ghi thêm trường sinh bằng AI (Src có dạng "ARK+AI:...").</summary>
        public string SrcCode
        {
            get
            {
                string s = Src;
                int i = s.IndexOf('+');
                // "ARK+AI:Tdp" gives "ARK". A Src without '+' is returned whole.
                return i < 0 ? s : s.Substring(0, i);
            }
        }

        /// <summary>Các trường mà nguồn ghi thêm bằng AI (Src có dạng "ARK+AI:Field,Field...").</summary>
        public HashSet<string> AiFields
        {
            get
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string s = Src;
                // "ARK+AI:Tdp,Litho" gives {"Tdp", "Litho"}, compared ignoring case. A Src without
                // "+AI:" gives an empty set.
                int i = s.IndexOf("+AI:", StringComparison.Ordinal);
                if (i >= 0)
                    foreach (string f in s.Substring(i + 4).Split(','))
                        if (f.Length > 0)
                            set.Add(f.Trim());
                return set;
            }
        }

        /// <summary>Có cột nào trong danh sách thuộc nhóm AI không; CSDL ước tính thì mọi cột đều tính là AI.</summary>
        public bool IsAi(params string[] cols)
        {
            // In an estimated dataset any non-empty column list counts as AI, even with no AI
            // fields listed. With no columns passed this check is skipped.
            if (cols != null && cols.Length > 0 && HwDbCache.IsEstimatedDataset("cpu")) return true;
            HashSet<string> ai = AiFields;
            if (ai.Count == 0) return false;
            foreach (string c in cols)
                if (ai.Contains(c)) return true;
            return false;
        }

        /// <summary>Ưu tiên số đo tại máy khi đo được và cột CSDL trống hoặc do AI ghi.</summary>
        public bool PreferMeasured(string measured, string column)
        {
            // For example, measured "4.7 GHz" is preferred when the column is empty or AI-filled.
            // A blank measurement never wins.
            return !string.IsNullOrWhiteSpace(measured) && (this[column].Length == 0 || IsAi(column));
        }

        public bool IsIntel { get { return Vendor.Equals("Intel", StringComparison.OrdinalIgnoreCase); } }
        public bool IsAmd { get { return Vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase); } }

        public int? Int(string column)
        {
            int v;
            // Parses with invariant culture, so "7" gives 7, while an empty or non-numeric column
            // gives null.
            return int.TryParse(this[column], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? (int?)v : null;
        }

        public double? Dbl(string column)
        {
            double v;
            return double.TryParse(this[column], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (double?)v : null;
        }

        /// <summary>URL https trực tiếp (bỏ trang tra cứu chung); null = không có trang riêng.</summary>
        public string DirectUrl
        {
            get
            {
                string u = Url;
                // Only https links count. The generic processor listing page is rejected as not
                // product-specific.
                if (string.IsNullOrEmpty(u) || !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
                if (u.IndexOf("/specifications/processors.html", StringComparison.OrdinalIgnoreCase) >= 0) return null;
                return u;
            }
        }

        public string SourceLabel
        {
            get
            {
                switch (SrcCode)
                {
                    case "ARK": return "Intel ARK (ark.intel.com)";
                    case "ARKW": return "Intel ARK (intel.com - trang thông số sản phẩm)";
                    case "ARKA": return "Intel ARK (bản lưu trữ - sản phẩm đã ngừng)";
                    case "AMD": return "AMD Product Specifications (amd.com)";
                    case "AMDW": return "AMD Product Specifications (amd.com - trang sản phẩm)";
                    // Unknown codes fall back by vendor, and anything not AMD is labelled Intel
                    // ARK.
                    default: return IsAmd ? "AMD Product Specifications" : "Intel ARK";
                }
            }
        }
    }
}
