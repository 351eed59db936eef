/*
 * Defines a Word page and paragraph format (font, size, line spacing and margins in centimetres)
 * and the rules for checking it, with VietnamAdmin as the built-in instance. Validate checks each
 * value against a range before use. Mismatches compares values read back from Word, given in
 * points, against the preset by converting through CmToPoints and LineSpacingPoints.
 * MoveOldToBackup renames an existing template to a name from BackupName, and WriteError can
 * report that backup path. Every user-facing string picks Vietnamese or English from
 * LanguageManager.IsEnglish at the moment it is built.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
namespace SysInfoWpf.Services.Office;

/// <summary>
/// "Mẫu văn bản hành chính VN" cho Word — pure rules.
/// </summary>
public sealed record WordFormatPreset(string Font, double SizePt, double LineSpacing,
                                      double TopCm, double BottomCm, double LeftCm, double RightCm)
{
    public const string TemplateFileName = "EVVOVO-A4-VN.dotx";

    // Hằng số Word: WdPaperSize.wdPaperA4, WdLineSpacing.wdLineSpaceMultiple,
    // WdSaveFormat.wdFormatXMLTemplate, WdBuiltinStyle.wdStyleNormal.
    public const int WdPaperA4        = 7;
    public const int WdLineSpaceMultiple = 5;
    public const int WdFormatXmlTemplate = 14;
    public const int WdStyleNormal       = -1;

    /// <summary>Công thức EVVOVO — khớp yêu cầu user gửi.</summary>
    public static readonly WordFormatPreset VietnamAdmin = new(
        Font: "Times New Roman", SizePt: 14, LineSpacing: 1.15,
        TopCm: 2, BottomCm: 2, LeftCm: 3, RightCm: 2);

    /// <summary>
    /// The language is checked on each call, so messages follow the language in effect when a
    /// method runs, not when the preset was created.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// The format keeps up to two decimals and drops trailing zeros, so 14 gives "14" and 1.15
    /// gives "1.15", or "1,15" under vi-VN.
    /// </summary>
    private static string Num(double v) =>
        v.ToString("0.##", LanguageManager.IsEnglish ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("vi-VN"));

    /// <summary>
    /// There are 72 points to the inch and 2.54 cm to the inch, so 3 cm gives about 85.04 pt and 2
    /// cm about 56.69 pt.
    /// </summary>
    public static double CmToPoints(double cm) => cm * 72.0 / 2.54;

    public static double PointsToCm(double pt) => pt * 2.54 / 72.0;

    /// <summary>1 dòng = 12 Point với `WdLineSpaceMultiple`.</summary>
    public static double LineSpacingPoints(double lines) => lines * 12.0;

    /// <summary>
    /// A comma becomes a dot, so "1,15" and "1.15" both parse as 1.15; null is treated as empty,
    /// which fails and leaves v at 0.
    /// </summary>
    public static bool TryNumber(string s, out double v) =>
        double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>Kiểm tra giới hạn các giá trị của mẫu.</summary>
    public List<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Font) || Font.Length > 31) errors.Add(L("Tên font không hợp lệ", "Invalid font name"));
        // The negated range test also rejects NaN, because every comparison with NaN is false.
        if (!(SizePt >= 1 && SizePt <= 1638)) errors.Add(L("Cỡ chữ phải từ 1 đến 1638", "Font size must be 1 to 1638"));
        if (!(LineSpacing >= 0.06 && LineSpacing <= 132)) errors.Add(L("Giãn dòng phải từ 0,06 đến 132", "Line spacing must be 0.06 to 132"));
        foreach (var (tag, v) in new[] { (L("Trên", "Top"), TopCm), (L("Dưới", "Bottom"), BottomCm),
                                         (L("Trái", "Left"), LeftCm), (L("Phải", "Right"), RightCm) })
        {
            if (!(v >= 0 && v <= 20)) errors.Add(L("Lề " + tag + " phải từ 0 đến 20 cm", tag + " margin must be 0 to 20 cm"));
        }
        // Each margin may reach 20 cm on its own, but the pairs must leave room on a 21 × 29.7 cm
        // page. For example, Left 12 plus Right 8 equals 20 and fails here.
        if (LeftCm + RightCm >= 20 || TopCm + BottomCm >= 28.7)
            errors.Add(L("Lề quá lớn so với khổ A4 (21 × 29,7 cm)", "Margins are too large for A4 (21 × 29.7 cm)"));
        return errors;
    }

    public string Summary() => L(
        $"A4 · {Font} {Num(SizePt)} · giãn dòng {Num(LineSpacing)} · lề Trên {Num(TopCm)} / Dưới {Num(BottomCm)} / Trái {Num(LeftCm)} / Phải {Num(RightCm)} cm",
        $"A4 · {Font} {Num(SizePt)} · line spacing {Num(LineSpacing)} · margins Top {Num(TopCm)} / Bottom {Num(BottomCm)} / Left {Num(LeftCm)} / Right {Num(RightCm)} cm");

    public sealed record ReadBack(int PaperSize, string Font, double SizePt, int LineRule, double LineSpacingPt,
                           double TopPt, double BottomPt, double LeftPt, double RightPt);

    /// <summary>So sánh giá trị đọc lại với mẫu, cho phép sai số 0,1 point.</summary>
    public List<string> Mismatches(ReadBack r)
    {
        // The tolerance is absolute, at 0.1 pt either way.
        bool near(double c, double b) => System.Math.Abs(c - b) <= 0.1;
        var bad = new List<string>();
        // A missing read-back yields a single entry instead of checking any fields.
        if (r == null) { bad.Add(L("không đọc lại được", "could not read back")); return bad; }
        if (r.PaperSize != WdPaperA4) bad.Add(L("khổ giấy", "paper size"));
        if (!string.Equals(r.Font, Font, System.StringComparison.OrdinalIgnoreCase)) bad.Add(L("font", "font"));
        if (!near(r.SizePt, SizePt)) bad.Add(L("cỡ chữ", "font size"));
        // Both the rule and the size must match. The preset's 1.15 lines expects 13.8 pt.
        if (r.LineRule != WdLineSpaceMultiple || !near(r.LineSpacingPt, LineSpacingPoints(LineSpacing))) bad.Add(L("giãn dòng", "line spacing"));
        // All four margins share one "margins" entry, so the list does not say which margin
        // differs.
        if (!near(r.TopPt, CmToPoints(TopCm)) || !near(r.BottomPt, CmToPoints(BottomCm)) ||
            !near(r.LeftPt, CmToPoints(LeftCm)) || !near(r.RightPt, CmToPoints(RightCm))) bad.Add(L("lề", "margins"));
        return bad;
    }

    /// <summary>Tên file backup cho template cũ: nối timestamp vào <b>cuối</b>
    /// filename (không thay extension).</summary>
    public static string BackupName(string normalPath, System.DateTime now) =>
        normalPath + ".evvovo-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bak";

    /// <summary>Đổi tên template hiện có sang tên backup (không xoá, không ghi đè).
    /// Trả về đường dẫn backup; <c>null</c> nếu template chưa tồn tại.</summary>
    public static string MoveOldToBackup(string templatePath, System.DateTime now)
    {
        if (!File.Exists(templatePath)) return null;
        var bak = BackupName(templatePath, now);
        // Because overwrite is false, the move throws if a backup with the same name already
        // exists, for example two backups made within the same second.
        File.Move(templatePath, bak, overwrite: false);
        return bak;
    }

    /// <summary>
    /// A null or empty backup selects the shorter message, which matches MoveOldToBackup returning
    /// null when no old template existed.
    /// </summary>
    public static string WriteError(string reason, string backup) => string.IsNullOrEmpty(backup)
        ? L("Không ghi được mẫu: " + reason, "Could not write the template: " + reason)
        : L("Không ghi được mẫu: " + reason + ". Mẫu cũ được giữ tại: " + backup,
            "Could not write the template: " + reason + ". The old template was kept at: " + backup);
}
