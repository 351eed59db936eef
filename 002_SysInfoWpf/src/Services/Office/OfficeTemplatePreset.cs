using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Khuôn mẫu Excel/PowerPoint theo cùng preset như Word (<see cref="WordFormatPreset"/>):
/// Excel (A4 · font · cỡ chữ · lề) và PowerPoint (theme font + trang chiếu A4).
/// Kiểm tra kết quả đọc lại so với preset và tóm tắt cấu hình đang áp dụng.
/// </summary>
public static class OfficeTemplatePreset
{
    public const string ExcelFileName = "EVVOVO-A4-VN.xltx";
    public const string PowerPointFileName = "EVVOVO-A4-VN.potx";

    // Mã enum Office.
    public const int XlPaperA4 = 9;
    public const int XlOpenXmlTemplate = 54;
    public const int PpSlideSizeA4Paper = 3;
    public const int PpSaveAsOpenXmlTemplate = 26;
    public const int MsoThemeLatin = 1;

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Excel khác gì preset sau khi đọc lại. Rỗng = ĐÚNG chuẩn.</summary>
    public static List<string> ExcelMismatches(WordFormatPreset p, ExcelReadBack? r)
    {
        bool near(double c, double b, double tol) => Math.Abs(c - b) <= tol;
        var gaps = new List<string>();
        // A null read-back yields exactly one entry and returns early, so a failed read is never
        // reported as an empty (matching) list.
        if (r == null) { gaps.Add(L("không đọc lại được", "could not read back")); return gaps; }
        if (r.PaperSize != XlPaperA4) gaps.Add(L("khổ giấy", "paper size"));
        if (!string.Equals(r.Font, p.Font, StringComparison.OrdinalIgnoreCase)) gaps.Add(L("font", "font"));
        if (!near(r.SizePt, p.SizePt, .1)) gaps.Add(L("cỡ chữ", "font size"));
        // Read-back margins are in points and preset margins in cm, so each side is converted
        // before comparing. Any side off by more than 0.5 pt adds a single "margins" entry.
        if (!near(r.TopPt, WordFormatPreset.CmToPoints(p.TopCm), .5) || !near(r.BottomPt, WordFormatPreset.CmToPoints(p.BottomCm), .5)
            || !near(r.LeftPt, WordFormatPreset.CmToPoints(p.LeftCm), .5) || !near(r.RightPt, WordFormatPreset.CmToPoints(p.RightCm), .5))
            gaps.Add(L("lề", "margins"));
        return gaps;
    }

    /// <summary>PowerPoint khác gì preset sau khi đọc lại. Rỗng = ĐÚNG chuẩn.</summary>
    public static List<string> PowerPointMismatches(WordFormatPreset p, PowerPointReadBack? r)
    {
        var gaps = new List<string>();
        if (r == null) { gaps.Add(L("không đọc lại được", "could not read back")); return gaps; }
        if (r.SlideSize != PpSlideSizeA4Paper) gaps.Add(L("khổ trang chiếu", "slide size"));
        // Both the major and minor theme fonts must equal the preset font, compared
        // case-insensitively. Either mismatch adds one "font" entry.
        if (!string.Equals(r.MajorFont, p.Font, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(r.MinorFont, p.Font, StringComparison.OrdinalIgnoreCase))
            gaps.Add(L("font", "font"));
        return gaps;
    }

    public static string ExcelSummary(WordFormatPreset p)
    {
        // "0.##" keeps at most two decimals and drops trailing zeros. With vi-VN, 2.5 prints as
        // "2,5"; with the invariant culture, "2.5".
        string num(double v) => v.ToString("0.##", LanguageManager.IsEnglish ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("vi-VN"));
        return L($"Excel: A4 · {p.Font} {num(p.SizePt)} · lề Trên {num(p.TopCm)} / Dưới {num(p.BottomCm)} / Trái {num(p.LeftCm)} / Phải {num(p.RightCm)} cm",
                 $"Excel: A4 · {p.Font} {num(p.SizePt)} · margins Top {num(p.TopCm)} / Bottom {num(p.BottomCm)} / Left {num(p.LeftCm)} / Right {num(p.RightCm)} cm");
    }
    /// <summary>Trả về thư mục template cá nhân. Nếu cấu hình cá nhân trống thì dùng "Custom Office Templates" trong Tài liệu.</summary>
    public static string TemplateDir(string? personalTemplates, string? documents)
    {
        // A blank or whitespace-only setting falls back to Documents. A null documents path gives
        // the relative "Custom Office Templates".
        if (string.IsNullOrWhiteSpace(personalTemplates))
            return System.IO.Path.Combine(documents ?? "", "Custom Office Templates");
        // The value is trimmed before environment variables such as %USERPROFILE% are expanded.
        return System.Environment.ExpandEnvironmentVariables(personalTemplates.Trim());
    }

    public static string PowerPointSummary(WordFormatPreset p) =>
        L("PowerPoint: trang chiếu A4 · font chủ đề " + p.Font, "PowerPoint: A4 slides · theme font " + p.Font);

    /// <summary>Cấu hình Excel đọc lại được.</summary>
    public sealed record ExcelReadBack(int PaperSize, string Font, double SizePt,
        double TopPt, double BottomPt, double LeftPt, double RightPt);

    /// <summary>Cấu hình PowerPoint đọc lại được.</summary>
    public sealed record PowerPointReadBack(int SlideSize, string MajorFont, string MinorFont);
}
