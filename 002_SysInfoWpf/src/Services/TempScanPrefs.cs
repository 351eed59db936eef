using System;
using System.Globalization;
using System.Linq;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Mã hoá/giải mã lựa chọn quét temp: các ô chọn mục, ngưỡng lọc kích thước và ô Tìm kiếm.
    /// Có số phiên bản ở đầu chuỗi.
    /// </summary>
    public static class TempScanPrefs
    {
        /// <summary>
        /// The layout is "1|bits|sizeIndex|terms". Terms go last because decoding splits into at
        /// most four parts, so a '|' typed in the search box survives.
        /// </summary>
        public static string Encode(bool[] checks, int minSizeIndex, string terms)
        {
            var bits = new string((checks ?? Array.Empty<bool>()).Select(b => b ? '1' : '0').ToArray());
            // Bỏ xuống dòng khỏi ô Tìm kiếm.
            var safeTerms = (terms ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Terms are capped at 500 characters.
            if (safeTerms.Length > 500) safeTerms = safeTerms.Substring(0, 500);
            return "1|" + bits + "|" + Math.Max(0, minSizeIndex).ToString(CultureInfo.InvariantCulture) + "|" + safeTerms;
        }

        /// <summary>Lỗi bất kỳ -> trả false, người gọi dùng mặc định.</summary>
        public static bool TryDecode(string raw, int checkCount, out bool[] checks, out int minSizeIndex, out string terms)
        {
            checks = null; minSizeIndex = 0; terms = "";
            var parts = (raw ?? "").Split('|', 4);
            // A bit string whose length differs from checkCount is rejected, so changing the
            // number of options discards saved choices.
            if (parts.Length != 4 || parts[0] != "1" || parts[1].Length != checkCount ||
                parts[1].Any(c => c != '0' && c != '1')) return false;
            // NumberStyles.None rejects signs and spaces, so a negative index never decodes.
            if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out minSizeIndex)) return false;
            checks = parts[1].Select(c => c == '1').ToArray();
            terms = parts[3];
            return true;
        }
    }
}
