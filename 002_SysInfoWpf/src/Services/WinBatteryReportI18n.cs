/*
 * Translates battery-report HTML into Vietnamese by rewriting the text of state and power-source
 * table cells through two lookup tables, then renaming the STATE and SOURCE column headers;
 * ToVietnamese applies each regex replacement to the whole string in turn.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Dịch sang tiếng Việt các ô trạng thái/nguồn điện và tiêu đề cột STATE/SOURCE của battery-report.html.
/// </summary>
public static class WinBatteryReportI18n
{
    static readonly Dictionary<string, string> State = new()
    {
        ["Active"] = "Đang dùng",
        ["Connected standby"] = "Chờ (giữ kết nối)",
        ["Disconnected standby"] = "Chờ (ngắt kết nối)",
        ["Suspended"] = "Ngủ",
        ["Hibernate"] = "Ngủ đông",
        ["Report generated"] = "Lúc tạo báo cáo",
    };
    static readonly Dictionary<string, string> Source = new()
    {
        ["AC"] = "Cắm sạc",
        ["Battery"] = "Pin",
    };

    public static string ToVietnamese(string html)
    {
        if (string.IsNullOrEmpty(html)) return html;
        html = Cell(html, "state", State);
        html = Cell(html, "acdc", Source);
        // Headers match only a th or td whose class is exactly "centered", with any whitespace
        // around the word dropped.
        html = Regex.Replace(html,
            @"(<t[hd] class=""centered"">)\s*STATE\s*(</t[hd]>)", "$1TRẠNG THÁI$2");
        html = Regex.Replace(html,
            @"(<t[hd] class=""centered"">)\s*SOURCE\s*(</t[hd]>)", "$1NGUỒN ĐIỆN$2");
        return html;
    }

    /// <summary>
    /// Groups are opening tag, trimmed text, closing tag; text absent from the map leaves the match
    /// unchanged, e.g. `&lt;td class="acdc"&gt; AC &lt;/td&gt;` becomes `&lt;td class="acdc"&gt;Cắm
    /// sạc&lt;/td&gt;`.
    /// </summary>
    static string Cell(string html, string cls, Dictionary<string, string> map) =>
        Regex.Replace(html,
            @"(<td class=""" + cls + @""">)\s*([^<]*?)\s*(</td>)",
            m => map.TryGetValue(m.Groups[2].Value, out var vn) ? m.Groups[1].Value + vn + m.Groups[3].Value : m.Value);
}
