namespace SysInfoWpf.Services;

/// <summary>
/// Logic thuần (không I/O, không WPF) để cài Dell Command | Monitor khi máy Dell không có namespace
/// root\dcim\sysman → không đọc được tốc độ quạt qua sensor thường. DCM là phần mềm miễn phí của Dell.
/// Tách khỏi DellCommandMonitorService để xét quyết ở Manufacturer/SHA-256/chữ ký/exit code test được
/// mà không động tới máy thật.
/// </summary>
public static class DellCommandMonitorLogic
{
    // Nguồn & bản cài: Dell — Dell Command Monitor 64-bit.
    public const string DownloadUrl = "https://dl.dell.com/FOLDER14907089M/1/Dell-Command-Monitor_5JH88_WIN64_10.13.2.56_A00.EXE";
    public const string FileName = "Dell-Command-Monitor_5JH88_WIN64_10.13.2.56_A00.EXE";
    public const string Sha256 = "1C55923ABF532905011894A454DEBC6BF000C16881C47F760965E42C239F7DDB";
    public const string SignerName = "Dell Technologies Inc.";
    public const string Version = "10.13.2.56";
    public const int ApproxSizeMb = 19;

    public const string ForceMissingVar = "EVVOVO_FORCE_DCM_MISSING";

    /// <summary>Máy Dell (Manufacturer chứa "Dell" hoặc "Alienware").</summary>
    public static bool IsDellManufacturer(string manufacturer)
    {
        // Null is treated as empty and yields false; the match is a case-insensitive substring, so
        // any manufacturer string containing either word counts.
        var m = (manufacturer ?? "").Trim();
        return m.IndexOf("Dell", System.StringComparison.OrdinalIgnoreCase) >= 0
            || m.IndexOf("Alienware", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Có nên đưa lựa chọn cài DCM. Loại: không phải Dell; DCM đã có (trừ khi giả lập thiếu DCM);
    /// đã đọc được quạt từ nguồn khác.</summary>
    public static bool ShouldOfferInstall(string manufacturer, bool dcmPresent, bool forcedMissing, bool hasFanFromOtherSource)
    {
        if (!IsDellManufacturer(manufacturer)) return false;
        // A forced-missing flag overrides detected presence, so the install flow can be exercised
        // on a machine that already has the utility.
        if (dcmPresent && !forcedMissing) return false;
        return !hasFanFromOtherSource;
    }

    /// <summary>Biến môi trường EVVOVO_FORCE_DCM_MISSING=1 bắt buộc không thấy DCM để test luồng cài.</summary>
    public static bool IsForcedMissing(string? envValue)
    {
        var v = (envValue ?? "").Trim();
        // Only "1", "true" or "yes" (case-insensitive, after trimming) enable it; null or anything
        // else is false.
        return v == "1"
            || v.Equals("true", System.StringComparison.OrdinalIgnoreCase)
            || v.Equals("yes", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SHA-256 (in hoa hex) của file; chuỗi rỗng nếu không đọc được.</summary>
    public static string FileSha256(string path)
    {
        try
        {
            using var fs = System.IO.File.OpenRead(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            // ToHexString returns uppercase hex, 64 characters for the 32-byte digest.
            return System.Convert.ToHexString(sha.ComputeHash(fs));
        }
        catch (System.Exception) { return ""; }
    }

    public static bool Sha256Matches(string path, string expectedHex)
    {
        var expected = (expectedHex ?? "").Replace(" ", "").Trim();
        // The expected value must be exactly 64 characters once spaces are removed. An unreadable
        // file hashes to "", which fails the length check, so it never matches.
        if (expected.Length != 64) return false;
        var actual = FileSha256(path);
        return actual.Length == 64
            && string.Equals(actual, expected, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Chủ thể chữ ký (subject DN) có thuộc signer không. Nhận biến thể "CN=..." và "O=...".</summary>
    public static bool IsSignedBy(string certSubject, string signer)
    {
        if (string.IsNullOrWhiteSpace(certSubject) || string.IsNullOrWhiteSpace(signer)) return false;
        // Tách DN theo dấu phẩy nhưng phải tôn trọng ngoặc kép (giá trị có thể chứa phẩy: "Dell Technologies, Inc.").
        foreach (var part in SplitDn(certSubject))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var key = part[..eq].Trim();
            // Quotes are stripped so a quoted value with a comma compares equal to the unquoted
            // signer name.
            var val = part[(eq + 1)..].Trim().Trim('"');
            if (key.Equals("CN", System.StringComparison.OrdinalIgnoreCase)
                || key.Equals("O", System.StringComparison.OrdinalIgnoreCase))
            {
                // Whole-value match, not substring, and only on CN or O keys.
                if (val.Equals(signer, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    private static System.Collections.Generic.List<string> SplitDn(string dn)
    {
        var parts = new System.Collections.Generic.List<string>();
        var sb = new System.Text.StringBuilder();
        var inQuote = false;
        foreach (var ch in dn)
        {
            // The quote character is still appended; it only toggles whether commas split.
            // Example: CN="A, B", O=C gives [CN="A, B"] and [ O=C].
            if (ch == '"') inQuote = !inQuote;
            if (ch == ',' && !inQuote)
            {
                parts.Add(sb.ToString());
                sb.Clear();
            }
            else sb.Append(ch);
        }
        // A trailing empty segment is dropped, and an empty DN yields an empty list.
        if (sb.Length > 0) parts.Add(sb.ToString());
        return parts;
    }

    /// <summary>Exit code thành công của installer Dell: 0 = ok, 2 = ok (cần khởi động lại),
    /// 3010 = ok (chưa khởi động lại).</summary>
    public static bool IsInstallerSuccess(int exitCode) => exitCode is 0 or 2 or 3010;
}
