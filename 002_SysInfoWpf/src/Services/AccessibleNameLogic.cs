using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Logic thuần (test được) cho doctor mục --ax-smoke: chọn Name tốt nhất cho node
/// accessibility của một control, và nhận diện Name là placeholder type (bug rỗng).
///
/// Ưu tiên Name: nội dung hiển thị (Content) → trường text tường minh → ToolTip.
/// Chuỗi rỗng/toàn khoảng trắng xem như không có Name. Đồ họa thuần
/// (Unicode U+E000–U+F8FF, tam giác ▾◀▶) KHÔNG coi là tên đọc được.
/// </summary>
public static class AccessibleNameLogic
{
    /// <summary>
    /// Chọn Name: ưu tiên nội dung hiển thị thật (Content) trước các trường text tường
    /// minh và mô tả phụ (ToolTip). Texts null được bỏ qua.
    /// Chữ ký (content, texts, toolTip) giữ nguyên cho caller/test sẵn có.
    /// </summary>
    public static string? Pick(string? content, IEnumerable<string?> texts, string? toolTip)
    {
        // Content wins over the texts and the tooltip, even when those are longer.
        string? c = Clean(content);
        if (c != null) return c;
        // A null texts sequence is skipped in the same way as an empty one.
        if (texts != null)
        {
            foreach (var t in texts)
            {
                string? cc = Clean(t);
                if (cc != null) return cc;
            }
        }
        return Clean(toolTip);
    }

    /// <summary>
    /// "Name là placeholder type": chuỗi bắt đầu bằng tiền tố namespace của repo hoặc
    /// framework WPF, hoặc khớp y đúng FullName của chính control.
    /// Kiểm theo prefix thay vì chuỗi control cụ thể để một control SysInfoWpf.* mới
    /// không bao giờ vô tình qua cửa.
    /// </summary>
    public static bool IsTypeNameText(string? text, string? typeFullName)
    {
        // Null or empty text counts as a placeholder. Whitespace-only text goes on to the prefix
        // checks.
        if (string.IsNullOrEmpty(text)) return true;
        if (!string.IsNullOrEmpty(typeFullName)
            && string.Equals(text, typeFullName, StringComparison.Ordinal)) return true;
        // The prefix checks are ordinal and case-sensitive, so "sysinfowpf.x" does not match.
        return text.StartsWith("SysInfoWpf.", StringComparison.Ordinal)
            || text.StartsWith("System.Windows.", StringComparison.Ordinal)
            || text.StartsWith("Item: SysInfoWpf.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Chuẩn hóa: null/rỗng/toàn khoảng trắng → null (không có Name).
    ///
    /// Đồ họa thuần: ký tự trong vùng Private Use Area (U+E000–U+F8FF, nơi glyph icon
    /// font nằm) và ký tự trang trí (▾ ◀ ▶) bị coi là "không có tên chữ". Chuỗi chỉ
    /// gồm những ký tự đó → null; chuỗi có chữ thật thì trả về bản đã trim.
    /// </summary>
    public static string? Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var trimmed = s.Trim();
        foreach (var ch in trimmed)
        {
            // Whitespace inside the string is skipped, so "▶ ▶" yields null while "▶ Start" is
            // returned whole, glyph included.
            if (char.IsWhiteSpace(ch)) continue;
            // U+E000–U+F8FF is the Unicode Private Use Area of the Basic Multilingual Plane.
            if ((ch >= '\uE000' && ch <= '\uF8FF') || ch == '▾' || ch == '◀' || ch == '▶')
                continue;
            return trimmed;      // chữ/số/dấu thật — Name có thực
        }
        return null;             // toàn đồ họa thuần → không có Name
    }
}
