using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services
{
    /// <summary>Parser phần trăm TIẾN ĐỘ của DISM. Nhận cả dạng "số rồi %" (vd "[ 22.0%]") và "% rồi số";
    /// giá trị ngoài 0–100 bị bỏ để không gán nhầm số phiên bản/bản dựng.</summary>
    public static class RepairProgressParser
    {
        /// <summary>
        /// The lookbehind stops a match from starting mid-number, so "1234%" yields nothing rather
        /// than "234". Comma and dot decimals are both accepted, as in "22,5%".
        /// </summary>
        static readonly Regex NumThenPct = new(@"(?<![\d.,])(\d{1,3}(?:[.,]\d+)?)\s*%", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only whole numbers may follow the % sign, and the lookahead rejects a longer or
        /// fractional trailing number.
        /// </summary>
        static readonly Regex PctThenNum = new(@"%\s*(\d{1,3})(?![\d.,])", RegexOptions.CultureInvariant);

        /// <summary>Trả % (0–100) tìm thấy trong dòng, hoặc null.</summary>
        public static double? ParsePercent(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            // DISM có thể chèn NUL (\0) giữa các ký tự; bỏ trước khi khớp.
            var s = line.Replace("\0", "");
            var m = NumThenPct.Match(s);                       // chữ số rồi % (dạng phổ biến)
            if (!m.Success) m = PctThenNum.Match(s);           // hoặc % rồi chữ số
            if (!m.Success) return null;
            // Comma decimals become dots before invariant parsing.
            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct)) return null;
            return pct is >= 0 and <= 100 ? pct : null;        // cận trên: số >100 không phải %
        }

        /// <summary>Ánh xạ % của bước (kẹp về 0–100) vào khoảng [from, to] của tiến độ tổng.</summary>
        public static int MapToOverall(double stepPercent, int from, int to)
            => from + (int)Math.Round((to - from) * Math.Clamp(stepPercent, 0.0, 100.0) / 100.0);
    }
}
