/*
 * Decides, by Vietnamese field-label prefixes and the page id, which fields with no value are
 * skipped, and matches stored rows against a subject and field.
 */
using System;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public static class NaFieldPolicy
{
    static readonly string[] DeviceMeasured = {
        "Độ mòn","Tổng dữ liệu đã","Chế độ truyền","Tình trạng","Sức khỏe","Số lần bật",
        "Số lần khởi động","Thời gian bật","Power-on","Số serial","Độ sáng hiện tại","Dung lượng hiện",
        "Dung lượng còn","Chu kỳ sạc","Mức hao mòn","Kênh bộ nhớ","Khe M.2"
    };

    static readonly string[] PanelLookup = {
        "Độ sáng tối đa","Loại tấm nền","Độ tương phản","Dải màu"
    };

    public static bool Skip(string page, string field)
    {
        field = (field ?? "").Trim();

        // Temperature fields are skipped unless they mention TjMax, and they return before the
        // other lists are checked.
        if (field.StartsWith("Nhiệt độ", StringComparison.Ordinal))
            return field.IndexOf("TjMax", StringComparison.Ordinal) < 0;

        foreach (var p in DeviceMeasured)
            if (field.StartsWith(p, StringComparison.Ordinal)) return true;

        // On the display page the field must equal an entry exactly, not just start with it.
        if (page == "disp") return Array.IndexOf(PanelLookup, field) >= 0;
        if (page == "sto")
            return field.StartsWith("Kích thước (Form factor)", StringComparison.Ordinal);

        return false;
    }

    public static bool RowMatches(string? rowSubject, string? rowField, string subject, string field)
    {
        // Collapses runs of whitespace, so "Disk  0" and "Disk 0" compare equal.
        static string Ws(string? s) => Regex.Replace((s ?? "").Trim(), @"\s+", " ");
        // A blank rowField or rowSubject acts as a wildcard; both comparisons ignore case.
        if (!string.IsNullOrWhiteSpace(rowField) &&
            !string.Equals(rowField.Trim(), (field ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(rowSubject) &&
            !string.Equals(Ws(rowSubject), Ws(subject), StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }
}
