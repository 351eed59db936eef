using System.Text.RegularExpressions;

namespace SysInfoWpf.Services
{
    // Nhận diện khoá bản quyền bằng cấu trúc: khoá sản phẩm chỉ giữ 5 ký tự cuối,
    // khoá khôi phục 48 chữ số chỉ giữ 6 chữ số cuối.
    // Cả hai regex đều chặn ký tự chữ/số ngay kề, nên chuỗi dài hơn không bị khớp một phần.
    public static class SecretRedactor
    {
        // Trả khoá theo dạng XXXXX-XXXXX-XXXXX-XXXXX-ABCDE.
        // Phần giữ lại là 5 ký tự chữ và số cuối.
        public static string MaskProductKey(string? key)
        {
            // Whitespace-only input comes back unchanged. Otherwise the result is trimmed even
            // when no key matches.
            if (string.IsNullOrWhiteSpace(key)) return key ?? "";
            return ProductKey.Replace(key.Trim(),
                m => "XXXXX-XXXXX-XXXXX-XXXXX-" + m.Groups[1].Value.ToUpperInvariant());
        }

        public static string Scrub(string? text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var t = ProductKey.Replace(text,
                m => "XXXXX-XXXXX-XXXXX-XXXXX-" + m.Groups[1].Value.ToUpperInvariant());
            // Product keys are masked first. The two shapes cannot overlap, since recovery groups
            // are six digits.
            return RecoveryKey.Replace(t, m => "******-******-******-******-******-******-******-" + m.Groups[1].Value);
        }

        /// <summary>
        /// Five hyphen-joined groups of five letters or digits. Group 1 is the last one.
        /// </summary>
        static readonly Regex ProductKey = new Regex(
            @"(?<![A-Za-z0-9])[A-Za-z0-9]{5}(?:-[A-Za-z0-9]{5}){3}-([A-Za-z0-9]{5})(?![A-Za-z0-9])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Eight groups of six digits, 48 in all. Group 1 is the last group.
        /// </summary>
        static readonly Regex RecoveryKey = new Regex(
            @"(?<!\d)\d{6}(?:-\d{6}){6}-(\d{6})(?!\d)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
