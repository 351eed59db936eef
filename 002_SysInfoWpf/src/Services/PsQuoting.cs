using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Đặt chuỗi vào nháy đơn PowerShell an toàn.
/// </summary>
public static class PsQuoting
{
    /// <summary>
    /// Bọc chuỗi trong nháy đơn: nhân đôi mọi kiểu nháy đơn (thẳng và cong U+2018..U+201B, vì PowerShell
    /// coi chúng đều là nháy đơn) và bỏ ký tự NUL. <c>null</c> → <c>''</c>.
    /// </summary>
    public static string Quote(string? s)
    {
        var sb = new StringBuilder("'");
        foreach (var ch in s ?? "")
        {
            // NUL is dropped, not escaped.
            if (ch == '\0') continue;
            // Doubled with itself: it's → 'it''s'; the curly variants likewise.
            if (ch == '\'' || ch == '‘' || ch == '’' || ch == '‚' || ch == '‛') sb.Append(ch);
            sb.Append(ch);
        }
        return sb.Append('\'').ToString();
    }
}
