using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Kết quả parse output `manage-bde -status C:`.
/// Tách logic parse ra để test được (pure function).
///
/// Mỗi dòng dạng "Xxx : status"; nhận diện cả key lẫn value bằng tiếng Anh và tiếng Việt
/// (có dấu và không dấu), sau khi chuẩn hóa vị trí dấu kiểu cũ ("hoá" → "hóa").
/// </summary>
public sealed class BitLockerStatus
{
    /// <summary>Protection Status: true = ON, false = OFF, null = "Unknown".</summary>
    public bool? ProtectionOn;

    /// <summary>Conversion Status:</summary>
    public enum ConversionState
    {
        Unknown,
        FullyDecrypted,
        FullyEncrypted,
        EncryptionInProgress,
        DecryptionInProgress,
        EncryptionPaused,
        DecryptionPaused,
    }
    public ConversionState Conversion = ConversionState.Unknown;

    /// <summary>Percentage Encrypted: 0..100. null = không parse được hoặc không có dòng này.</summary>
    public double? PercentageEncrypted;

    /// <summary>Lock Status: true = Locked, false = Unlocked, null = unknown.</summary>
    public bool? IsLocked;

    /// <summary>
    /// Helper tiện dụng cho UI:
    /// - Tắt hẳn = FullyDecrypted + ProtectionOn==false
    /// - Đang giải mã = DecryptionInProgress
    /// - Đã mã hóa 1 phần (hoặc full) = FullyEncrypted / EncryptionInProgress / DecryptionInProgress / Encrypted %
    /// </summary>
    public bool IsFullyDecrypted =>
        Conversion == ConversionState.FullyDecrypted && ProtectionOn == false;

    public bool IsDecrypting =>
        Conversion == ConversionState.DecryptionInProgress;

    /// <summary>
    /// Any active, paused or finished conversion counts as encrypted. So does a parsed percentage
    /// above zero, even when the conversion line was not recognized.
    /// </summary>
    public bool IsEncrypted =>
        Conversion == ConversionState.FullyEncrypted ||
        Conversion == ConversionState.EncryptionInProgress ||
        Conversion == ConversionState.DecryptionInProgress ||
        Conversion == ConversionState.EncryptionPaused ||
        Conversion == ConversionState.DecryptionPaused ||
        (PercentageEncrypted ?? 0) > 0;

    /// <summary>
    /// Parse output `manage-bde -status` (locale English hoặc tiếng Việt).
    /// </summary>
    public static BitLockerStatus ParseManageBdeStatus(string output)
    {
        var result = new BitLockerStatus();
        // Empty or whitespace output returns every field unknown: Conversion is Unknown and the
        // nullable fields stay null.
        if (string.IsNullOrWhiteSpace(output)) return result;

        // Normalizing first lets decomposed accents and old-style tone placement compare equal to
        // the precomposed literals below.
        output = NormalizeVi(output);

        // Cắt theo dòng; mỗi dòng dạng "<Key> : <Value>" — so khớp cả hai thứ tiếng cho key và value.
        foreach (var raw in output.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            // Only the first colon splits the line, so a value that itself contains colons stays
            // whole.
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            var keyRaw = line[..colon].Trim();
            var valRaw = line[(colon + 1)..].Trim();
            var key = keyRaw.ToLowerInvariant();
            var val = valRaw.ToLowerInvariant();

            if (key.Contains("protection status") || key.Contains("trạng thái bảo vệ") || key.Contains("trang thai bao ve"))
            {
                // The label words are stripped first so the "on" inside "protection" cannot count
                // as On. A value with none of the tokens then leaves ProtectionOn null.
                var stripped = val
                    .Replace("protection", "")
                    .Replace("bảo vệ", "")
                    .Replace("bao ve", "")
                    .Trim();
                // The first hit wins, so Unknown is tested before Off, and Off before On.
                if (stripped.Contains("unknown") || stripped.Contains("không xác định") || stripped.Contains("khong xac dinh"))
                    result.ProtectionOn = null;
                else if (stripped.Contains("off") || stripped.Contains("tắt") || stripped.Contains("tat") || stripped.Contains("disabled"))
                    result.ProtectionOn = false;
                else if (stripped.Contains("on") || stripped.Contains("bật") || stripped.Contains("bat") || stripped.Contains("enabled"))
                    result.ProtectionOn = true;
            }
            else if (key.Contains("conversion status") || key.Contains("trạng thái chuyển đổi") || key.Contains("trang thai chuyen doi"))
            {
                result.Conversion = ParseConversion(val);
            }
            else if (key.Contains("percentage encrypted") || key.Contains("phần trăm") || key.Contains("phan tram")
                     || key.Contains("tỷ lệ") || key.Contains("ty le") || key.Contains("percent"))
            {
                // The raw value is matched. A comma decimal becomes a dot, so "45,5%" parses as
                // 45.5 under the invariant culture. A value with no % sign leaves the field null.
                var m = Regex.Match(valRaw, @"(\d+(?:[.,]\d+)?)\s*%");
                if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var p))
                {
                    result.PercentageEncrypted = p;
                }
            }
            else if (key.Contains("lock status") || key.Contains("trạng thái khóa") || key.Contains("trang thai khoa"))
            {
                // "unlocked" is tested first because it contains "locked".
                if (val.Contains("unlocked") || val.Contains("mở") || val.Contains("mo"))
                    result.IsLocked = false;
                else if (val.Contains("locked") || val.Contains("khóa") || val.Contains("khoa"))
                    result.IsLocked = true;
            }
        }

        // Fallback cho output cỡ nhỏ (vd truyền từng fragment) — giữ tương thích.
        if (result.Conversion == ConversionState.Unknown)
        {
            // This runs only when no conversion line was recognized. It scans the whole output, so
            // the first state phrase anywhere in it wins.
            var lower = output.ToLowerInvariant();
            result.Conversion = ParseConversion(lower);
        }

        return result;
    }

    /// <summary>
    /// Chuẩn hóa NFC và đưa dấu kiểu cũ ("hoá", "khoá") về kiểu mới ("hóa", "khóa")
    /// để so khớp không phụ thuộc cách đặt dấu.
    /// </summary>
    private static string NormalizeVi(string s)
    {
        // Normalization throws on invalid surrogates. The text is then matched as it was.
        try { s = s.Normalize(System.Text.NormalizationForm.FormC); } catch (ArgumentException) { /* chuỗi chứa surrogate lỗi */ }
        // Moves the tone from "a" onto "o" after "h" or "kh" at the end of a word: "hoá" becomes
        // "hóa" and "Khoà" becomes "Khòa". "hoàn" is left alone because a letter follows. Only a
        // lowercase toned "a" matches.
        return Regex.Replace(s, @"([hH]|[kK][hH])([oO])([áàảãạ])(?!\p{L})", m =>
        {
            // Both strings list the same five tones in the same order, so the index carries the
            // tone across.
            char toned = "óòỏõọ"["áàảãạ".IndexOf(m.Groups[3].Value[0])];
            char o = char.IsUpper(m.Groups[2].Value[0]) ? char.ToUpperInvariant(toned) : toned;
            return m.Groups[1].Value + o + "a";
        });
    }

    private static ConversionState ParseConversion(string lower)
    {
        // The checks run in order and the first match wins. Paused states come before the
        // in-progress and fully states.
        if (string.IsNullOrEmpty(lower)) return ConversionState.Unknown;
        // Cả EN và VI; contains-match là đủ.
        if (lower.Contains("decryption paused") || lower.Contains("giải mã tạm dừng") || lower.Contains("tạm dừng giải mã"))
            return ConversionState.DecryptionPaused;
        if (lower.Contains("encryption paused") || lower.Contains("mã hóa tạm dừng") || lower.Contains("tạm dừng mã hóa"))
            return ConversionState.EncryptionPaused;
        // "Used Space Only Encrypted" is reported as FullyEncrypted.
        if (lower.Contains("used space only encrypted") || lower.Contains("chỉ mã hóa dung lượng đã dùng") || lower.Contains("chỉ dung lượng đã dùng"))
            return ConversionState.FullyEncrypted;
        if (lower.Contains("decryption in progress") || lower.Contains("đang giải mã") || lower.Contains("dang giai ma"))
            return ConversionState.DecryptionInProgress;
        // "encryption in progress" → đang mã hóa
        if (lower.Contains("encryption in progress") || lower.Contains("đang mã hóa") || lower.Contains("đang ma hoa") || lower.Contains("dang ma hoa"))
            return ConversionState.EncryptionInProgress;
        if (lower.Contains("fully decrypted") || lower.Contains("đã giải mã hoàn toàn") || lower.Contains("da giai ma hoan toan"))
            return ConversionState.FullyDecrypted;
        if (lower.Contains("fully encrypted") || lower.Contains("đã mã hóa hoàn toàn") || lower.Contains("da ma hoa hoan toan"))
            return ConversionState.FullyEncrypted;
        return ConversionState.Unknown;
    }
}
