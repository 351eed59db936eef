/*
 * Translates dynamic Vietnamese status and label text into English by pairing anchored regular
 * expressions with replacement templates. RxRulesBase builds the rule table; the `_rxRules`
 * property hands out the rules held in `_rxRulesLazy.Value`. `_templates` and `_plainTemplates`
 * expose the two halves of the tuple held in `_tplLazy.Value`. Each rule matches one whole message
 * and rebuilds it in English, copying numbers, names and times across through numbered capture
 * groups.
 */
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public static partial class LanguageManager
{
    // The message bus is full of dynamic actions ("Đã sao chép …", "Lọc thông số
    // máy theo “…”", "Quét: …"). Those can't be translated by an exact-key lookup,
    // so _rxRules below catches them and re-emits a fully translated string.
    //
    // Priority matters: specific patterns come before the generic ones that
    // would otherwise cut them apart.

    private static (Regex Rx, string En)[] _rxRules => _rxRulesLazy.Value;

    /// <summary>
    /// Returns the first item of the `_tplLazy.Value` tuple. `_plainTemplates` below reads the
    /// second item of that same tuple, so both arrays come from one value.
    /// </summary>
    private static MsgTemplate[] _templates => _tplLazy.Value.Item1;
    /// <summary>
    /// The second item of the same tuple that `_templates` reads.
    /// </summary>
    private static MsgTemplate[] _plainTemplates => _tplLazy.Value.Item2;

    /// <summary>
    /// Every call builds a new array and new Regex objects. Entry order is what makes the priority
    /// work. Under first-match use, "Đã sao chép giá trị: 42" becomes "Copied value: 42". If the
    /// generic copy rule came first, the same text would become "Copied giá trị: 42". Likewise "8
    /// nhân / 16 luồng" must reach the cores/threads rule before the bare "(\d+)\s*nhân(.*)$" rule.
    /// That bare rule would produce "8 cores / 16 luồng".
    /// </summary>
    private static (Regex, string)[] RxRulesBase()
    {
        // Compiled makes building each Regex slower in exchange for faster matching. The same
        // options apply to every rule, so all patterns behave alike.
        static Regex R(string pattern) =>
            new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Every pattern is anchored with ^ and $, so a rule fires only when it accounts for the
        // entire message, never for a fragment inside a longer one. Replacements use .NET
        // substitution syntax, where $1 is the first capture group. Trailing "(.*)" groups carry
        // any suffix through unchanged: "Thanh RAM #2 (8 GB)" becomes "RAM Module #2 (8 GB)". The
        // fan rules also normalise a missing colon, so "Quạt #1 1200 RPM" becomes "Fan #1: 1200
        // RPM". The long hours rule drops its optional third group: "1.234 giờ (~51 ngày 10 giờ)"
        // yields "1.234 hours (~51 days)".
        return new (Regex, string)[]
        {
            // Counts and general actions
            (R("^Đã tải (\\d+) thuộc tính lúc (.+)$"), "Loaded $1 properties at $2"),
            (R("^(\\d+) thuộc tính$"), "$1 properties"),
            (R("^(\\d+) ổ đĩa$"), "$1 drives"),
            (R("^(\\d+) cảm biến$"), "$1 sensors"),
            (R("^(\\d+) mục$"), "$1 items"),
            (R("^(\\d+) kết quả$"), "$1 results"),
            (R("^(\\d+) thiết bị$"), "$1 devices"),
            (R("^(\\d+) ứng dụng\\.?$"), "$1 apps"),
            (R("^Đã chọn (\\d+) ứng dụng\\.?$"), "Selected $1 apps."),
            (R("^Đã chọn (\\d+) mục\\.?$"), "Selected $1 items."),
            (R("^Mở trang (.+)$"), "Open page $1"),
            (R("^Đã mở trình duyệt: (.+)$"), "Opened browser: $1"),
            (R("^Đã mở Google: (.+)$"), "Opened Google: $1"),
            (R("^Đã sao chép giá trị: (.+)$"), "Copied value: $1"),
            (R("^Đã sao chép Service Tag: (.+)$"), "Copied Service Tag: $1"),
            (R("^Đã sao chép (.+): (.+)$"), "Copied $1: $2"),
            (R("^Đang thực hiện: (.+) \\.\\.\\.$"), "Running: $1 ..."),
            (R("^Không thực hiện được: (.+)$"), "Failed: $1"),
            (R("^Lọc thông số máy theo “(.+)”$"), "Filter PC specs by “$1”"),
            (R("^Không thấy “(.+)”$"), "No matches for “$1”"),
            (R("^Tìm thấy trong trang (.+)$"), "Found in page $1"),

            // Hardware labels
            (R("^Thanh RAM #(\\d+)(.*)$"), "RAM Module #$1$2"),
            (R("^Thanh RAM đang cắm \\((\\d+)\\)$"), "Installed RAM modules ($1)"),
            (R("^(\\d+)/(\\d+) khe đã cắm$"), "$1/$2 slots used"),
            (R("^(\\d+)/(\\d+) khe$"), "$1/$2 slots"),
            (R("^(\\d+) thanh RAM — bấm để xem từng thanh$"), "$1 RAM modules — click for details"),
            (R("^(\\d+) thanh$"), "$1 modules"),
            (R("^Thanh (\\d+)$"), "Module $1"),
            (R("^Khe #(\\d+)(.*)$"), "Slot #$1$2"),
            (R("^Kênh bộ nhớ (.+)$"), "Memory channel $1"),
            (R("^Ổ đĩa #(\\d+)(.*)$"), "Disk #$1$2"),
            (R("^Ổ #(\\d+)(.*)$"), "Disk #$1$2"),
            (R("^Ổ (\\d+)(.*)$"), "Disk $1$2"),
            (R("^Phân vùng #(\\d+)(.*)$"), "Partition #$1$2"),
            (R("^Màn hình #(\\d+)(.*)$"), "Display #$1$2"),
            (R("^Pin #(\\d+)(.*)$"), "Battery #$1$2"),
            (R("^Quạt #(\\d+):?\\s*(.*)$"), "Fan #$1: $2"),
            (R("^Quạt (\\d+):?\\s*(.*)$"), "Fan $1: $2"),
            (R("^Card đồ họa #(\\d+)(.*)$"), "Graphics Card #$1$2"),
            (R("^Card mạng #(\\d+)(.*)$"), "Network Adapter #$1$2"),
            (R("^Hộp mực #(\\d+)(.*)$"), "Cartridge #$1$2"),

            // Cores, threads, channels
            (R("^(\\d+)\\s*nhân\\s*/\\s*(\\d+)\\s*luồng(.*)$"), "$1 cores / $2 threads$3"),
            (R("^(\\d+)\\s*lõi\\s*/\\s*(\\d+)\\s*luồng(.*)$"), "$1 cores / $2 threads$3"),
            (R("^(\\d+)\\s*nhân\\s*\\((\\d+)\\s*luồng\\)(.*)$"), "$1 cores ($2 threads)$3"),
            (R("^(\\d+)\\s*nhân(.*)$"), "$1 cores$2"),
            (R("^(\\d+)\\s*lõi(.*)$"), "$1 cores$2"),
            (R("^(\\d+)\\s*luồng(.*)$"), "$1 threads$2"),
            (R("^(\\d+)\\s*kênh(.*)$"), "$1-channel$2"),

            // Storage and SMART values
            (R("^Còn trống\\s+(.+)$"), "$1 free"),
            (R("^Đã dùng\\s+(.+)$"), "$1 used"),
            (R("^Đã ghi:\\s*(.+)$"), "Total Host Writes: $1"),
            (R("^Đã đọc:\\s*(.+)$"), "Total Host Reads: $1"),
            (R("^Giờ chạy:\\s*(.+)$"), "Power-On Hours: $1"),
            (R("^Số lần bật:\\s*(.+)$"), "Power Count: $1"),
            (R("^([0-9.,]+)\\s*giờ\\s*\\(~?\\s*([0-9.,]+)\\s*ngày\\s*(?:([0-9.,]+)\\s*giờ)?\\)$"), "$1 hours (~$2 days)"),
            (R("^([0-9.,]+)\\s*giờ\\s*\\((.+)\\)$"), "$1 hours ($2)"),
            (R("^([0-9.,]+)\\s*lần$"), "$1 times"),
            (R("^([0-9.,]+)\\s*giờ$"), "$1 hours"),
            (R("^([0-9.,]+)\\s*phút$"), "$1 min"),
            (R("^([0-9.,]+)\\s*giây$"), "$1 sec"),
            (R("^([0-9.,]+)\\s*ngày$"), "$1 days"),
            (R("^([0-9.,]+)\\s*chu kỳ$"), "$1 cycles"),
            (R("^còn\\s+([0-9.,]+)\\s*giờ\\s*([0-9.,]+)\\s*phút$"), "$1h $2m remaining"),
            (R("^còn\\s+([0-9.,]+)\\s*phút$"), "$1 min remaining"),
            (R("^([0-9.,]+)%\\s*đã dùng\\s*\\(còn\\s*([0-9.,]+)%\\s*tuổi thọ\\s*-\\s*theo SMART\\)$"), "$1% used ($2% life remaining - per SMART)"),

            // SKU-dependent specs
            (R("^Số\\s+(.+)\\s+tùy SKU - bấm 🔍 Google để đối chiếu$"), "Number of $1 varies by SKU - click 🔍 Google to verify"),
            (R("^Có\\s+(.+)\\s+-\\s+số lượng tùy SKU$"), "Has $1 - count varies by SKU"),
            (R("^([0-9.,]+)\\s+nhân\\s+(.+)$"), "$1 $2 cores"),
            (R("^([0-9.,]+)\\s+triệu bóng(.*)$"), "$1 million transistors$2"),

            // Printer summary
            (R("^(\\d+)\\s*MÁY IN THẬT\\s*·\\s*(\\d+)\\s*ẢO\\s*·\\s*SPOOLER\\s*ĐANG CHẠY$"), "$1 PHYSICAL PRINTER(S) · $2 VIRTUAL · SPOOLER RUNNING"),
            (R("^(\\d+)\\s*MÁY IN THẬT\\s*·\\s*(\\d+)\\s*ẢO\\s*·\\s*SPOOLER\\s*ĐANG DỪNG$"), "$1 PHYSICAL PRINTER(S) · $2 VIRTUAL · SPOOLER STOPPED"),
            (R("^Phát hiện (\\d+) vấn đề \\(Offline / tạm dừng / tài liệu kẹt / Spooler dừng\\) — bấm SỬA TẤT CẢ MÁY IN\\.$"), "Detected $1 issue(s) (Offline / paused / stuck jobs / Spooler stopped) — click FIX ALL PRINTERS."),
            (R("^(\\d+)\\s*tài liệu kẹt$"), "$1 stuck job(s)"),
            (R("^Đã chọn máy in:\\s*(.+)$"), "Selected printer: $1"),
            (R("^✓ Đã tải (\\d+) rule do QA98 tạo \\((\\d+) chiều đi, (\\d+) chiều đến\\)\\.$"), "✓ Loaded $1 QA98 rule(s) ($2 outbound, $3 inbound)."),

            // Live monitoring
            (R("^TRỰC TIẾP · (\\d+) / (\\d+) hạng mục(.*)$"), "LIVE · $1 / $2 items$3"),
            (R("^TRỰC TIẾP · kiểm tra lúc (.+)$"), "LIVE · checked at $1"),
            (R("^TRỰC TIẾP · vừa quét lúc (.+)$"), "LIVE · scanned at $1"),
            (R("^TRỰC TIẾP · (.+)$"), "LIVE · $1"),
            (R("^VỪA THAY ĐỔI · (.+)$"), "JUST CHANGED · $1"),

            // Version lock
            (R("^Đang khóa cố định ở (.+)$"), "Locked at $1"),
            (R("^Đã khóa ở (.+)$"), "Locked at $1"),
            (R("^KHÓA TẠI (.+)$"), "LOCK AT $1"),
            (R("^Trạng thái thật: ĐÃ KHÓA \\((.+)\\)$"), "Real status: LOCKED ($1)"),
            (R("^Chưa khóa phiên bản \\((.+)\\)\\. Bấm nút bên phải để khóa giữ nguyên phiên bản hiện tại\\.$"), "Version not locked ($1). Click the button on the right to lock to the current Windows version."),

            // Printer scan messages
            (R("^Xong — tìm thấy (\\d+) máy in \\((\\d+) đã cài trên máy này\\) · mạng: (.+)\\. Kiểm tra danh sách rồi bấm “Cài mục đã chọn” hoặc “Cài tất cả”\\.$"), "Done — found $1 printer(s) ($2 already installed) · subnet: $3. Review the list and click “Install selected” or “Install all”."),
            (R("^Đã dừng quét — giữ (\\d+) máy in đã tìm thấy\\.$"), "Scan stopped — kept $1 discovered printer(s)."),
            (R("^Đo kỹ — lượt (\\d+)/(\\d+)…$"), "Thorough mode — pass $1/$2…"),

            // GPU AI benchmark
            (R("^Hoàn tất kiểm tra AI của GPU trong ([0-9.,]+) giây · lúc (.+)$"), "Completed GPU AI benchmark in $1s · at $2"),
            (R("^VRAM riêng: (.+) GB\\s*·\\s*RAM chia sẻ tối đa: (.+) GB\\s*·\\s*(.+)$"), "Dedicated VRAM: $1 GB  ·  Max shared RAM: $2 GB  ·  $3"),
        };
    }
}
