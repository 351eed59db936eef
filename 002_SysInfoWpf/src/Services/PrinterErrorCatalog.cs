/*
 * Holds a read-only table of common Windows printer error codes. Each entry has a short label, a
 * cause, which machine to fix, an ordered list of fix steps and a final follow-up instruction.
 * Every code comparison goes through NormalizeCode, which reduces a code to bare lowercase hex
 * without 0x or leading zeros. Find uses this for exact lookups and falls back from 8007xxxx
 * HRESULTs to the low Win32 code, while MatchesQuery adds partial-code and label-text matching on
 * top for a filter box. SideOf turns an entry's Where label into a Side, StepLabel gives display
 * text for each FixStep, and BrandTips separately builds vendor advice from printer and driver
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// Từ điển mã lỗi máy in thường gặp trên Windows: mô tả ngắn, nguyên nhân, máy cần sửa và các bước sửa.
/// </summary>
public static class PrinterErrorCatalog
{
    /// <summary>
    /// One catalog entry with public mutable fields; every entry in All is built through I.
    /// </summary>
    public sealed class ErrorInfo
    {
        /// <summary>
        /// Written as 0x plus eight hex digits, but every comparison normalizes it first, so
        /// padding and case do not matter; PolicyCode contains non-hex letters and normalizes to an
        /// empty string.
        /// </summary>
        public string Code;      // "0x00000bc4"
        public string Short;     // "Không tìm thấy máy in trên mạng"
        public string Cause;
        /// <summary>
        /// SideOf recognises only the client and print-server labels; any other label, including
        /// the one for the machine showing the error, becomes Both.
        /// </summary>
        public string Where;     // "Máy khách" | "Máy chủ in" | "Cả 2 máy" | "Máy đang báo lỗi"
        /// <summary>
        /// Kept in the order passed to I; StepLabel supplies the display text for each value.
        /// </summary>
        public FixStep[] Steps;  // các bước sửa áp dụng
        /// <summary>
        /// Free text shown to the user; no logic in this class reads it.
        /// </summary>
        public string After;     // bước cuối sau khi sửa
    }

    /// <summary>
    /// Fix actions an entry can recommend; a value without an arm in StepLabel would display as its
    /// enum name.
    /// </summary>
    public enum FixStep
    {
        RestartSpooler,
        ClearSpool,
        FirewallSharing,
        NetworkServices,
        CopyMscms,
        PrintFeatures,
        BringOnline,
        LegacyDefault,
        ShareRpcFix,
        OpenCredentials,
        SpoolFolder,
        DriverInstall,
        SpoolerCrash,
        GhostScan,
    }

    /// <summary>
    /// Result of SideOf: which machine the fix applies to.
    /// </summary>
    public enum Side { Client, Server, Both }
    /// <summary>Mã dùng cho lỗi do chính sách Point and Print (không có mã số).</summary>
    public const string PolicyCode = "Policy";
    /// <summary>
    /// The params array is stored directly as Steps, so the steps keep the order they are written
    /// in below.
    /// </summary>
    private static ErrorInfo I(string code, string shortLabel, string where, string cause, string after, params FixStep[] steps)
        => new() { Code = code, Short = shortLabel, Where = where, Cause = cause, After = after, Steps = steps };

    /// <summary>
    /// Built once when the class is initialized. Find and MatchesQuery scan it from the top, so if
    /// two entries normalized to the same code, the one listed first would win.
    /// </summary>
    public static readonly IReadOnlyList<ErrorInfo> All = new[]
    {
        I("0x0000011b", "Không kết nối được máy in chia sẻ", "Cả 2 máy",
            "Bản vá PrintNightmare bắt mã hóa RPC; máy chủ in và máy khách lệch mức xác thực.",
            "Khởi động lại cả 2 máy rồi kết nối lại \\\\TênMáy\\TênMáyIn. Cách bền nhất: kết nối thẳng bằng IP máy in.",
            FixStep.ShareRpcFix, FixStep.RestartSpooler),
        I("0x0000007c", "Lỗi kết nối máy in chia sẻ (Windows 11)", "Máy khách",
            "Windows 11 22H2+ đổi RPC in sang TCP; máy chủ in cũ chỉ nghe named pipes.",
            "Kết nối lại máy in chia sẻ.",
            FixStep.ShareRpcFix, FixStep.RestartSpooler),
        I("0x00000bc4", "Không tìm thấy máy in trên mạng", "Máy khách",
            "Windows 11 22H2+: RPC over TCP bị chặn / máy chủ in không hỗ trợ.",
            "Kết nối lại bằng \\\\IP-máy-chủ\\TênMáyIn.",
            FixStep.ShareRpcFix, FixStep.FirewallSharing, FixStep.RestartSpooler),
        I("0x00000709", "Không đặt được máy in mặc định", "Máy khách",
            "Windows tự quản lý máy in mặc định, hoặc kết nối qua tên bí danh (CNAME).",
            "Đặt lại máy in mặc định; nếu là máy in chia sẻ hãy kết nối bằng tên máy thật.",
            FixStep.LegacyDefault, FixStep.ShareRpcFix, FixStep.RestartSpooler),
        I("0x000006d9", "Không bật được chia sẻ máy in", "Máy chủ in",
            "Dịch vụ Windows Firewall đang tắt — Windows không cho chia sẻ máy in khi tường lửa tắt.",
            "Chia sẻ lại máy in: Properties → Sharing → Share this printer.",
            FixStep.FirewallSharing, FixStep.RestartSpooler),
        I("0x00000040", "Mất kết nối tới máy chủ in", "Cả 2 máy",
            "Tường lửa chặn chia sẻ hoặc máy chủ in đã đổi IP / tắt.",
            "Ping thử máy chủ in; kết nối lại bằng IP.",
            FixStep.FirewallSharing, FixStep.NetworkServices),
        I("0x00000035", "Không tìm thấy đường dẫn mạng", "Cả 2 máy",
            "Dịch vụ chia sẻ (Workstation/Server) tắt hoặc Network Discovery bị chặn.",
            "Kết nối lại bằng \\\\IP-máy-chủ\\TênMáyIn.",
            FixStep.NetworkServices, FixStep.FirewallSharing),
        I("0x00000bcb", "Không truy cập được máy in chia sẻ", "Máy khách",
            "Dịch vụ Workstation/Server hoặc tìm thiết bị đang tắt.",
            "Thêm lại máy in chia sẻ.",
            FixStep.NetworkServices, FixStep.FirewallSharing, FixStep.RestartSpooler),
        I("0x000006ba", "Dịch vụ in (Spooler) không chạy", "Máy đang báo lỗi",
            "Dịch vụ Print Spooler dừng / bị crash do driver lỗi.",
            "Nếu Spooler tự dừng lại liên tục: bấm “Spooler hay tự tắt: tìm thủ phạm” để cô lập driver / thành phần của hãng gây lỗi.",
            FixStep.SpoolerCrash, FixStep.SpoolFolder, FixStep.ClearSpool, FixStep.RestartSpooler),
        I("0x0000052e", "Sai tài khoản / mật khẩu máy chủ in", "Máy khách",
            "Đăng nhập máy chủ in thất bại: tài khoản không tồn tại, sai mật khẩu, hoặc tài khoản không có mật khẩu.",
            "Lưu đúng tài khoản + mật khẩu của máy chủ in (tab Mật khẩu máy chủ in) rồi kết nối lại.",
            FixStep.OpenCredentials, FixStep.NetworkServices, FixStep.RestartSpooler),
        I("0x00000057", "Tham số không hợp lệ khi cài máy in", "Máy khách",
            "Driver cũ / hỏng còn sót, hoặc driver của máy chủ in không hợp với máy khách (32/64-bit, Type 3/4).",
            "Cài sẵn đúng driver 64-bit của hãng trên máy khách rồi thêm lại máy in.",
            FixStep.DriverInstall, FixStep.ClearSpool, FixStep.RestartSpooler),
        I("0x000005b3", "Không hoàn tất được thao tác máy in", "Máy khách",
            "Driver máy in chia sẻ cần cài kiểu tương tác / chính sách Point and Print chặn cài driver từ máy chủ in.",
            "Cài sẵn đúng driver trên máy khách rồi kết nối lại máy in chia sẻ.",
            FixStep.DriverInstall, FixStep.ShareRpcFix, FixStep.RestartSpooler),
        I("0x00000003", "Không tìm thấy đường dẫn thư mục in", "Máy đang báo lỗi",
            "Thư mục spool / thư mục driver in bị xóa hoặc đổi đường dẫn.",
            "In lại; vẫn lỗi thì gỡ máy in rồi thêm lại.",
            FixStep.SpoolFolder, FixStep.CopyMscms, FixStep.RestartSpooler),
        I("0x00000006", "Phiên in không hợp lệ", "Máy đang báo lỗi",
            "Spooler giữ kết nối cũ tới máy in / máy chủ in đã mất (hay gặp sau ngủ máy hoặc đổi mạng).",
            "In lại. Nếu là máy in chia sẻ đã gỡ, dọn máy in chia sẻ “ma”.",
            FixStep.GhostScan, FixStep.ClearSpool, FixStep.RestartSpooler),
        I("0x00000005", "Bị từ chối, đòi tài khoản", "Máy khách",
            "Máy chủ in yêu cầu tài khoản / mật khẩu, hoặc tài khoản đã lưu bị sai.",
            "Trong Credential Manager → Windows Credentials → Add: nhập tên máy chủ in + tài khoản của máy chủ in.",
            FixStep.OpenCredentials, FixStep.RestartSpooler),
        I("0x0000007e", "Thiếu file driver máy in", "Cả 2 máy",
            "Thiếu mscms.dll trong thư mục driver in (hay gặp sau cập nhật Windows) hoặc driver sai kiến trúc 32/64-bit.",
            "Thêm lại máy in; vẫn lỗi thì cài driver 64-bit đúng hãng.",
            FixStep.CopyMscms, FixStep.ClearSpool, FixStep.RestartSpooler),
        I("0x00000012", "Hàng đợi in bị hỏng", "Máy đang báo lỗi",
            "Tệp in kẹt hoặc thư mục spool hỏng.",
            "In lại tài liệu.",
            FixStep.ClearSpool, FixStep.CopyMscms, FixStep.RestartSpooler),
        I("0x000003eb", "Không cài được máy in", "Máy khách",
            "Thiếu thành phần in của Windows (Internet Printing / LPR) hoặc driver cũ còn sót.",
            "Thêm lại máy in. Có thể cần khởi động lại máy.",
            FixStep.PrintFeatures, FixStep.ClearSpool, FixStep.RestartSpooler),
        I("0x000003e3", "Lệnh in bị hủy giữa chừng", "Máy đang báo lỗi",
            "Spool hỏng / driver lệch / cổng lỗi.",
            "In lại; vẫn lỗi thì cài lại driver.",
            FixStep.ClearSpool, FixStep.RestartSpooler),
        I("0x00000771", "Máy in báo Offline", "Máy đang báo lỗi",
            "Windows đánh dấu \"Use Printer Offline\" hoặc SNMP báo sai trạng thái máy in mạng.",
            "Kiểm tra máy in đã bật + cùng mạng; in thử trang test.",
            FixStep.BringOnline, FixStep.ClearSpool, FixStep.RestartSpooler),
        I("0x00000002", "Không tìm thấy file driver", "Máy đang báo lỗi",
            "Hàng đợi hỏng hoặc thiếu file driver.",
            "Gỡ máy in rồi thêm lại.",
            FixStep.ClearSpool, FixStep.CopyMscms, FixStep.RestartSpooler),
        I("0x00004005", "Cần mật khẩu máy chủ in", "Máy khách",
            "Máy chủ in đòi tài khoản / mật khẩu, hoặc dịch vụ chia sẻ mạng đang tắt.",
            "Lưu tài khoản máy chủ in (tab Mật khẩu máy chủ in) rồi kết nối lại máy in chia sẻ.",
            FixStep.NetworkServices, FixStep.OpenCredentials, FixStep.RestartSpooler),
        I(PolicyCode, "Chính sách chặn tải driver", "Máy khách",
            "Chính sách Point and Print chặn máy khách tự tải driver từ máy chủ in.",
            "Kết nối lại máy in chia sẻ; vẫn lỗi thì cài sẵn đúng driver máy in trên máy khách.",
            FixStep.ShareRpcFix, FixStep.RestartSpooler),
    };

    /// <summary>Máy nào phải sửa, suy từ nhãn "Where" của mã lỗi.</summary>
    public static Side SideOf(ErrorInfo e)
    {
        // A null entry or a null Where label becomes an empty string, which falls through to Both.
        var w = (e?.Where ?? "").ToLowerInvariant();
        // Exact comparison after lowercasing, so "Máy khách" maps to Client but a label with extra
        // spaces would not; "Cả 2 máy" and "Máy đang báo lỗi" both yield Both.
        return w == "máy khách" ? Side.Client : (w == "máy chủ in" ? Side.Server : Side.Both);
    }

    /// <summary>Tra mã (so sánh theo số hex, không phân biệt viết hoa/thường, có/không 0x).</summary>
    public static ErrorInfo? Find(string code)
    {
        // Turns input such as "0x0000052E" or "52e" into "52e"; input with any non-hex character,
        // or made only of zeros, becomes empty.
        var key = NormalizeCode(code);
        // An empty key means no usable code, so text such as "Policy" or "spooler" is rejected
        // here before the table is scanned.
        if (key.Length == 0) return null;
        // Both sides are normalized, so the stored padding and the user's casing do not matter.
        var e = All.FirstOrDefault(x => NormalizeCode(x.Code) == key);
        // Lỗi HRESULT 8007xxxx → mã Win32 thấp bên dưới (vd 0x8007052E → 052E)
        if (e == null && key.Length == 8 && key.StartsWith("8007", StringComparison.Ordinal))
        {
            // Example: "0x8007052E" normalizes to "8007052e", which has length 8 and the prefix
            // 8007, so the low half "052e" trimmed to "52e" finds the 0x0000052e entry. The length
            // check keeps shorter codes that merely start with 8007 out of this path.
            var low = key.Substring(4).TrimStart('0');
            // A second linear scan, this time with the low Win32 part as the key.
            e = All.FirstOrDefault(x => NormalizeCode(x.Code) == low);
        }
        // Null when neither the direct lookup nor the HRESULT fallback matched.
        return e;
    }

    /// <summary>Câu hỏi/mã của người dùng có khớp mục này không (cho ô lọc của giao diện).</summary>
    public static bool MatchesQuery(ErrorInfo e, string? query)
    {
        // A null or all-whitespace query counts as no filter, so every entry matches.
        var q = (query ?? "").Trim();
        if (q.Length == 0) return true;
        // Covers exact and HRESULT matches through Find, comparing the returned entry to this one
        // by reference.
        if (Find(q) == e) return true;
        // The query is normalized the same way as stored codes, so "0X0BC" becomes "bc".
        var key = NormalizeCode(q);
        // Substring test on normalized codes: "bc" matches both 0x00000bc4 and 0x00000bcb. It is
        // skipped when the query contains non-hex characters, because the key is then empty.
        if (key.Length > 0 && NormalizeCode(e.Code).Contains(key)) return true;
        // Last fallback: a case-insensitive search of the raw trimmed query in the short label,
        // using the current culture. This is the only way a non-empty query can match the
        // PolicyCode entry, since its code normalizes to empty.
        return (e.Short ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    /// <summary>
    /// One normalization shared by stored codes and user input, so both sides always compare in the
    /// same form.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        // Lowercasing first lets the prefix check below also accept "0X".
        var s = (code ?? "").Trim().ToLowerInvariant();
        // Only one leading "0x" is removed.
        if (s.StartsWith("0x")) s = s.Substring(2);
        // Leading zeros are dropped, so "0x0000007e", "7E" and "07e" all become "7e", and "0x0"
        // becomes empty.
        s = s.TrimStart('0');
        // A single non-hex character rejects the whole input with an empty string instead of
        // returning a partial code.
        foreach (var ch in s)
            if (!Uri.IsHexDigit(ch)) return "";
        return s;
    }

    /// <summary>Nhãn tiếng Việt của từng bước sửa (dùng cho CNTT biết sẽ bấm cái gì khi xem chi tiết).</summary>
    public static string StepLabel(FixStep s) => s switch
    {
        FixStep.RestartSpooler  => "Khởi động lại Print Spooler (tự chạy cùng Windows)",
        FixStep.ClearSpool      => "Xóa tài liệu in bị kẹt trong hàng đợi",
        FixStep.FirewallSharing => "Bật Windows Firewall + mở luật Chia sẻ máy in / Tìm thiết bị mạng",
        FixStep.NetworkServices => "Bật dịch vụ chia sẻ mạng (Workstation, Server) + dịch vụ tìm thiết bị",
        FixStep.CopyMscms       => "Bổ sung mscms.dll vào thư mục driver in (nếu thiếu)",
        FixStep.PrintFeatures   => "Bật thành phần Internet Printing Client + LPR Port Monitor",
        FixStep.BringOnline     => "Bỏ chế độ \"Use Printer Offline\" + tắt SNMP trên cổng mạng",
        FixStep.LegacyDefault   => "Tắt \"Windows tự quản lý máy in mặc định\"",
        FixStep.ShareRpcFix     => "Sửa RPC chia sẻ LAN (hỏi xác nhận, có hoàn tác)",
        FixStep.OpenCredentials => "Mở Credential Manager để lưu tài khoản máy chủ in",
        FixStep.SpoolFolder     => "Kiểm tra + sửa thư mục spool (đường dẫn, quyền, ghi thử)",
        FixStep.DriverInstall   => "Sửa lỗi không cài được driver (thành phần in, mscms, gỡ driver cũ còn sót)",
        FixStep.SpoolerCrash    => "Đọc nhật ký sự cố: tìm thành phần làm Spooler sập",
        FixStep.GhostScan       => "Tìm máy in chia sẻ “ma” (chỉ liệt kê)",
        _ => s.ToString(),
    };

    /// <summary>Mẹo riêng của từng hãng (Canon / HP / Epson / Brother / Ricoh...) dựa trên tên máy in & tên driver.</summary>
    public static List<string> BrandTips(string printerName, string driverName)
    {
        // Both names are joined with a space and lowercased, so each brand check is a plain
        // substring test across the two; a null name adds nothing to the text.
        var t = (printerName + " " + driverName).ToLowerInvariant();
        // Tips accumulate in the fixed order of the checks below, and several brands can match one
        // printer; when nothing matches, the list comes back empty.
        var tips = new List<string>();

        // Inside the Canon branch, only one of the two sub-branches runs.
        if (t.Contains("canon"))
        {
            // Names mentioning LBP or CAPT get the two CAPT-specific tips; other Canon models get
            // only the network-port tip.
            if (t.Contains("lbp") || t.Contains("capt"))
            {
                tips.Add("Canon LBP (driver CAPT): lỗi \"Communication error\" → Properties → Ports → BỎ tích \"Enable bidirectional support\", rút cáp USB 10 giây rồi cắm lại.");
                tips.Add("CAPT không chia sẻ được qua WSD: máy khách nên thêm bằng \\\\TênMáy\\TênMáyIn và cài cùng driver CAPT 64-bit.");
            }
            else
                tips.Add("Canon in mạng: dùng cổng TCP/IP Standard thay cổng CNBJNP/WSD nếu máy in hay mất kết nối.");
        }
        // "hp" is matched only at the start of the combined text or when followed by a space;
        // "hewlett" is matched anywhere.
        if (t.Contains("hp ") || t.StartsWith("hp") || t.Contains("hewlett"))
            tips.Add("HP: chạy \"HP Print and Scan Doctor\" để sửa driver/cổng; máy in mạng nên đặt IP tĩnh trên router.");
        if (t.Contains("epson"))
            tips.Add("Epson: lỗi kẹt hàng đợi thường do EPSON Status Monitor — tắt \"Status Monitor\" trong Printing Preferences → Maintenance.");
        if (t.Contains("brother"))
            tips.Add("Brother: máy in mạng hay Offline khi đổi IP — đặt IP tĩnh, rồi dùng \"Chuyển sang cổng TCP/IP\".");
        // Several office copier brands share this one tip; a name matching more than one of them
        // still adds it only once.
        if (t.Contains("ricoh") || t.Contains("konica") || t.Contains("xerox") || t.Contains("kyocera") || t.Contains("sharp") || t.Contains("toshiba"))
            tips.Add("Máy photocopy văn phòng: dùng driver PCL6 + cổng TCP/IP 9100 (Raw); bật \"Enable SNMP\" thường gây báo Offline sai → tắt SNMP.");
        // Thermal receipt printers are recognised by the Xprinter name, POS-58 or POS-80 with or
        // without the hyphen, the word "thermal", or the text "xp-".
        if (t.Contains("xprinter") || t.Contains("pos-58") || t.Contains("pos-80") || t.Contains("pos58") || t.Contains("pos80") || t.Contains("thermal") || t.Contains("xp-"))
            tips.Add("Máy in nhiệt / hóa đơn (Xprinter, POS-58/80): chọn đúng cổng USB00x, khổ giấy 58/80 mm trong Printing Preferences; nếu in trắng hãy đổi sang driver \"Generic / Text Only\" để kiểm tra.");
        if (t.Contains("pantum"))
            tips.Add("Pantum: cài lại driver bản mới nhất từ pantum.com; lỗi Offline qua Wi-Fi → dùng cổng TCP/IP với IP tĩnh.");
        // Checked last, so for a name that also matches HP, this tip comes after the HP tip.
        if (t.Contains("samsung"))
            tips.Add("Samsung (đã chuyển sang HP): tải \"Samsung Universal Print Driver\" từ trang HP.");

        // The caller gets a new list on every call.
        return tips;
    }
}
