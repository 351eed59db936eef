/*
 * Builds a fixed, case-insensitive table of two-language help text for settings cards, keyed by
 * item id, and serves it through one lookup method and several text pickers. The static
 * constructor fills the table once. It uses H, which stores an entry under the raw id, and T,
 * which stores it under "tweak:" plus the id and adds a shared restart-and-undo footer. The
 * battery entry then gets a custom badge label. Callers get an Entry from Of and pass it to
 * OnText, OffText, WhyText, UndoText, Brief or RecLabel; each picks Vietnamese or English at the
 * moment it is called. Map is written only from the static constructor and the private H and T, so
 * after type initialization it is only read.
 */
using System.Collections.Generic;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// What each cleanup-items card means: plain Vietnamese/English, what turning it On or Off actually does,
/// what our default is and why, and how to get back the old value. Keys: NewPc item ids
/// (bitlocker:os, battery, win:telemetry, wu:block, sys:classicmenu, …) and
/// <c>tweak:&lt;TweakId&gt;</c> for Tools › System-tweaks ids. A missing key returns no entry.
/// </summary>
public static class NewPcHelp
{
    /// <summary>
    /// Positional record holding both language versions of every card text. Value equality and
    /// `with` copies come from the record, and the battery badge relies on `with`. H takes recOn
    /// second but places it fifth here, so any new factory must keep this parameter order.
    /// RecLabelVi and RecLabelEn default to null, and RecLabel then falls back to the generic
    /// On/Off badge.
    /// </summary>
    public sealed record Entry(
        string OnVi, string OnEn,           // what the ON state does
        string OffVi, string OffEn,         // what the OFF state does
        bool RecommendOn,                   // our default recommendation
        string WhyVi, string WhyEn,         // why — the reasoning behind the default
        string UndoVi, string UndoEn,       // how to get back the original value
        string? RecLabelVi = null, string? RecLabelEn = null);  // custom badge text (battery mode), else "Nên Bật/Tắt"

    /// <summary>
    /// Lookups ignore case, so "Battery" and "battery", or "tweak:SHOW_EXT" and "tweak:show_ext",
    /// reach the same entry. Both H and T write through the indexer, so registering an id twice
    /// keeps the later entry without throwing.
    /// </summary>
    private static readonly Dictionary<string, Entry> Map = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads LanguageManager.IsEnglish on every call rather than once, so the same Entry yields
    /// English or Vietnamese text depending on the language active when the caller asks.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Registers a card entry under the id exactly as given, with no prefix, and takes both undo
    /// strings verbatim. Unlike T, it adds no shared footer, so each H entry must spell out its own
    /// restart note and undo route.
    /// </summary>
    private static void H(string id, bool recOn, string onVi, string onEn, string offVi, string offEn,
        string whyVi, string whyEn, string undoVi, string undoEn)
        => Map[id] = new Entry(onVi, onEn, offVi, offEn, recOn, whyVi, whyEn, undoVi, undoEn);

    // Tools › Tinh chỉnh hệ thống item — same "Hoàn tác" footer
    private const string TweakUndoVi = "Hoàn tác: bấm lại nút cũ ở đây, hoặc Tools › Tinh chỉnh Windows (trả đúng giá trị gốc đã lưu).";
    /// <summary>
    /// Shared undo footer that T appends after every tweak's restart note. It points to the saved
    /// original value, so it is never passed in per item.
    /// </summary>
    private const string TweakUndoEn = "Undo: press the other button here, or Tools › Windows tweaks (restores the saved original value).";
    /// <summary>
    /// Reusable restart notes that many T calls pass as restartVi/restartEn; T joins each one to
    /// the undo footer with a single space.
    /// </summary>
    private const string NoRsVi = "Không cần khởi động lại.";
    private const string NoRsEn = "No restart needed.";
    /// <summary>
    /// Note for settings that apply at the next sign-in; several privacy and policy tweaks below
    /// pass this pair.
    /// </summary>
    private const string SignOutVi = "Có hiệu lực sau khi đăng xuất / đăng nhập lại.";
    private const string SignOutEn = "Takes effect after signing out and back in.";
    /// <summary>
    /// The Vietnamese form is also lowercased and spliced mid-sentence in the hags_on entry. Keep
    /// it a plain phrase that still reads correctly in lower case.
    /// </summary>
    private const string RsVi = "Cần khởi động lại máy.";
    private const string RsEn = "Needs a restart.";
    /// <summary>
    /// Restart note passed only by the browser_ai entry below.
    /// </summary>
    private const string BrowserVi = "Mở lại trình duyệt để áp dụng.";
    private const string BrowserEn = "Reopen the browser to apply.";
    /// <summary>
    /// Registers a Tools system-tweaks entry under "tweak:" + id, so Of("show_ext") returns null
    /// while Of("tweak:show_ext") returns the entry. The undo text is restart + " " + footer; for
    /// example, NoRsEn gives "No restart needed. Undo: press the other button here, or Tools ›
    /// Windows tweaks (restores the saved original value)."
    /// </summary>
    private static void T(string id, bool recOn, string onVi, string onEn, string offVi, string offEn,
        string whyVi, string whyEn, string restartVi, string restartEn)
        => Map["tweak:" + id] = new Entry(onVi, onEn, offVi, offEn, recOn, whyVi, whyEn,
            restartVi + " " + TweakUndoVi, restartEn + " " + TweakUndoEn);

    /// <summary>
    /// Runs once, before the first use of any static member, so Of, Ids and the text pickers always
    /// see a fully filled table. Entries are added top to bottom, and the battery override relies
    /// on that order.
    /// </summary>
    static NewPcHelp()
    {
        // ---------- NewPc card items ----------
        H("bitlocker:os", false,
          "BitLocker như mặc định của Windows: ổ Windows giữ nguyên mã hóa (nếu đang mã hóa), Windows được tự mã hóa ổ khi đăng nhập tài khoản Microsoft, mã hóa được ổ USB, menu chuột phải có mục \"Bật BitLocker\". QA98 không tự mã hóa ổ Windows; muốn mã hóa ngay thì dùng Tools › BitLocker.",
          "BitLocker as Windows ships it: the Windows drive stays encrypted (if it is), Windows may encrypt the drive after a Microsoft account sign-in, USB drives can be encrypted, the right-click menu shows \"Turn on BitLocker\". QA98 does not encrypt the Windows drive itself; use Tools › BitLocker to encrypt now.",
          "QA98 tắt cả 4 mục: chặn Windows tự mã hóa ổ, chặn mã hóa ổ USB (ổ đã mã hóa vẫn mở được), ẩn mục \"Bật BitLocker\" ở menu chuột phải, rồi giải mã ổ Windows (chạy nền, máy vẫn dùng được, cần cắm sạc). Không còn bị hỏi khóa khôi phục 48 số; ổ dữ liệu không đổi.",
          "QA98 turns all 4 off: stops automatic drive encryption, blocks USB drive encryption (already encrypted drives still open), hides \"Turn on BitLocker\" from the right-click menu, then decrypts the Windows drive (in the background, the PC stays usable, keep it plugged in). No more 48-digit recovery key prompts; data drives are not changed.",
          "Nên Tắt với máy bán ra / máy cài mới — khách hay mất khóa khôi phục và bị khóa máy khi thay main, cập nhật BIOS hay cài lại. Ngoại lệ: máy công ty hoặc cần bảo mật dữ liệu thì để Bật.",
          "Off is best for PCs being sold / freshly set up — owners often lose the recovery key and get locked out after a board swap, BIOS update or reinstall. Exception: company PCs or sensitive data: keep it On.",
          "Không cần khởi động lại; giải mã có thể mất 10–60 phút. Hoàn tác: bấm Bật ở đây (gỡ 3 chặn); mã hóa lại ổ Windows trong Tools › BitLocker hoặc Cài đặt Windows.",
          "No restart needed; decryption can take 10–60 minutes. Undo: press On here (removes the 3 blocks); re-encrypt the Windows drive in Tools › BitLocker or Windows Settings.");
        // Recommends On. The On text lists the whole fallback chain (Windows API, then tzutil,
        // then a direct registry write) and the 2-second drift limit. The undo note explains that
        // only the last fallback needs a restart.
        H("win:vntime", true,
          "QA98 ép múi giờ (UTC+07:00) Bangkok, Hà Nội, Jakarta: thử lần lượt API Windows, tzutil, ghi thẳng registry (cách cuối cần khởi động lại). Tắt \"Tự đặt múi giờ theo vị trí\" để Windows không đổi lại. Bật dịch vụ Windows Time với 5 máy chủ giờ dự phòng, rồi đo giờ chuẩn qua NTP → HTTP → HTTPS và đặt thẳng đồng hồ nếu lệch quá 2 giây — chạy được cả khi máy chủ giờ của Windows lỗi hay đồng hồ lệch nhiều năm.",
          "QA98 forces the (UTC+07:00) Bangkok, Hanoi, Jakarta time zone: it tries the Windows API, then tzutil, then writes the registry directly (the last one needs a restart). It turns off \"Set time zone automatically\" so Windows does not change it back. It starts the Windows Time service with 5 backup time servers, then reads the correct time over NTP → HTTP → HTTPS and sets the clock directly if it is more than 2 seconds off — this works even when the Windows time server fails or the clock is years off.",
          "QA98 không đổi sang múi giờ khác; muốn dùng múi giờ khác thì đổi trong Cài đặt › Thời gian và ngôn ngữ.",
          "QA98 does not switch to another time zone; to use a different one, change it in Settings › Time & language.",
          "Nên Bật — giờ sai làm lỗi chứng chỉ HTTPS, không vào được web, Windows Update / kích hoạt / đăng nhập tài khoản lỗi. Ngoại lệ: máy dùng ở nước khác.",
          "On is best — a wrong clock breaks HTTPS certificates, websites, Windows Update, activation and account sign-in. Exception: PCs used in another country.",
          "Thường không cần khởi động lại (chỉ khi Windows chặn đổi trực tiếp và QA98 phải ghi registry). Hoàn tác: chọn múi giờ khác trong Cài đặt › Thời gian và ngôn ngữ; bật lại \"Tự đặt múi giờ\" ở đó nếu muốn.",
          "Usually no restart (only when Windows blocks a direct change and QA98 has to write the registry). Undo: pick another time zone in Settings › Time & language; turn \"Set time zone automatically\" back on there if you want.");
        // Registered with H, not T, so its undo text is written in full and points to System
        // repair instead of the shared tweak footer.
        H("win:telemetry", false,
          "Windows gửi dữ liệu chẩn đoán (lỗi, cách dùng máy) về Microsoft; dịch vụ DiagTrack chạy nền.",
          "Windows sends diagnostic data (errors, usage) to Microsoft; the DiagTrack service runs in the background.",
          "Giảm dữ liệu gửi về Microsoft ở mức thấp nhất bản Windows cho phép; bớt tải ngầm ổ đĩa / CPU.",
          "Cuts data sent to Microsoft to the lowest level the Windows edition allows; less background disk / CPU load.",
          "Nên Tắt — riêng tư hơn, máy nhẹ hơn, không mất tính năng nào người dùng thường cần. Ngoại lệ: máy tham gia Windows Insider cần để Bật.",
          "Off is best — more private and lighter, with no feature most users need lost. Exception: Windows Insider PCs need it On.",
          "Không cần khởi động lại. Hoàn tác: bấm lại nút cũ ở đây hoặc Tools › Sửa lỗi hệ thống.",
          "No restart needed. Undo: press the other button here or Tools › System repair.");

        // ---------- Windows tweaks (this PC / updates) ----------
        T("dark_mode", false,
          "Windows và ứng dụng hỗ trợ chuyển sang nền tối, dịu mắt khi trời tối.",
          "Windows and supporting apps switch to a dark background, easier on the eyes at night.",
          "Giao diện sáng (mặc định của Windows).", "Light theme (the Windows default).",
          "Nên Tắt (để như mặc định) — tùy sở thích khách. Ngoại lệ: khách thích nền tối thì Bật.",
          "Off (default) is best — it is a matter of taste. Exception: if the owner likes dark themes: On.",
          "Có hiệu lực ngay, ứng dụng đang mở có thể cần mở lại.", "Applies at once; open apps may need reopening.");
        // Recommends On and has no exception case. The Off text gives the double-extension example
        // of a program posing as a document.
        T("show_ext", true,
          "Tên tệp hiện cả đuôi (.exe, .pdf) — dễ nhận ra tệp lạ giả dạng tài liệu.",
          "File names show extensions (.exe, .pdf) — easy to spot malware pretending to be a document.",
          "Windows ẩn đuôi tệp; \"baocao.pdf.exe\" chỉ hiện \"baocao.pdf\".", "Windows hides extensions; \"report.pdf.exe\" shows as \"report.pdf\".",
          "Nên Bật — an toàn hơn, kỹ thuật viên cũng dễ làm việc. Ngoại lệ: không có.",
          "On is best — safer and easier for technicians. Exception: none.", NoRsVi, NoRsEn);
        // Off keeps Windows' default of hiding hidden files; the exception turns it On only for
        // technician machines.
        T("show_hidden", false,
          "File Explorer hiện cả tệp / thư mục ẩn (như AppData).", "File Explorer shows hidden files / folders (like AppData).",
          "Tệp ẩn không hiện — người dùng thường không xóa nhầm tệp hệ thống.",
          "Hidden files stay hidden — regular users do not delete system files by mistake.",
          "Nên Tắt (để như mặc định) — an toàn cho người dùng thường. Ngoại lệ: máy kỹ thuật viên thì Bật.",
          "Off (default) is best — safer for regular users. Exception: technician PCs: On.", NoRsVi, NoRsEn);
        // Stored as "tweak:explorer_thispc". Recommends On, so Brief shows the On text (Explorer
        // opening to the drives).
        T("explorer_thispc", true,
          "Mở File Explorer là thấy ngay các ổ đĩa (This PC).", "File Explorer opens straight to the drives (This PC).",
          "File Explorer mở vào trang Home / Quick access.", "File Explorer opens to Home / Quick access.",
          "Nên Bật — người dùng Việt quen thấy ổ C, D ngay. Ngoại lệ: thích trang Home thì Tắt.",
          "On is best — most users expect to see drives first. Exception: if you prefer Home: Off.", NoRsVi, NoRsEn);
        // Default-off tweak. The C:\\Users path in the text is an escaped backslash literal, so
        // the UI shows single backslashes.
        T("explorer_full_path", false,
          "Thanh tiêu đề File Explorer hiện đường dẫn đầy đủ (C:\\Users\\...).",
          "The File Explorer title bar shows the full path (C:\\Users\\...).",
          "Thanh tiêu đề chỉ hiện tên thư mục.", "The title bar shows only the folder name.",
          "Nên Tắt (để như mặc định) — gọn hơn. Ngoại lệ: kỹ thuật viên cần biết đang ở đâu thì Bật.",
          "Off (default) is best — tidier. Exception: technicians who need to see the path: On.", NoRsVi, NoRsEn);
        // Off keeps the roomier spacing that suits touch screens; On is the exception for small
        // non-touch laptops.
        T("explorer_compact", false,
          "Danh sách tệp sát nhau hơn, thấy nhiều tệp hơn trên màn hình nhỏ.",
          "Files are listed closer together, more visible on small screens.",
          "Khoảng cách rộng, dễ bấm bằng cảm ứng.", "Wider spacing, easier to tap on touch screens.",
          "Nên Tắt (để như mặc định) — dễ bấm. Ngoại lệ: laptop màn nhỏ, không cảm ứng thì Bật.",
          "Off (default) is best — easier to click. Exception: small non-touch laptop screens: On.", NoRsVi, NoRsEn);
        // Uses its own restart note instead of NoRs because the change needs administrator rights.
        // T still adds the shared undo footer after it.
        T("long_paths", false,
          "Ứng dụng hỗ trợ có thể dùng đường dẫn dài hơn 260 ký tự.",
          "Supporting apps can use paths longer than 260 characters.",
          "Giới hạn 260 ký tự như mặc định.", "The default 260-character limit.",
          "Nên Tắt (để như mặc định) — người dùng thường không cần. Ngoại lệ: lập trình viên (Node.js, Git) hay gặp lỗi đường dẫn dài thì Bật.",
          "Off (default) is best — regular users do not need it. Exception: developers (Node.js, Git) hitting long-path errors: On.",
          "Cần quyền quản trị. Không cần khởi động lại.", "Needs administrator rights. No restart needed.");
        // The note says the change applies at the next sign-in rather than immediately, which
        // matches when NumLock state is read.
        T("numlock_logon", false,
          "Đăng nhập xong là NumLock bật sẵn — gõ mã PIN bằng cụm phím số ngay.",
          "NumLock is on after sign-in — type a PIN on the number pad at once.",
          "NumLock theo mặc định của máy.", "NumLock follows the PC default.",
          "Nên Tắt (để như mặc định) — laptop không có cụm phím số riêng có thể gõ chữ ra số. Ngoại lệ: máy có cụm phím số riêng thì Bật.",
          "Off (default) is best — laptops without a number pad may type numbers instead of letters. Exception: keyboards with a number pad: On.",
          "Có hiệu lực từ lần đăng nhập sau.", "Takes effect at the next sign-in.");
        // Stored as "tweak:taskbar_left" with recOn false, so Brief shows the Off text describing
        // centred icons.
        T("taskbar_left", false,
          "Biểu tượng thanh tác vụ và nút Start nằm bên trái như Windows 10.",
          "Taskbar icons and Start sit on the left like Windows 10.",
          "Biểu tượng nằm giữa (mặc định Windows 11).", "Icons are centred (the Windows 11 default).",
          "Nên Tắt (để như mặc định) — tùy thói quen. Ngoại lệ: khách quen Windows 10 thì Bật.",
          "Off (default) is best — a matter of habit. Exception: owners used to Windows 10: On.", NoRsVi, NoRsEn);
        // Off keeps the full search box that regular users can find; On collapses it to an icon.
        T("taskbar_search_icon", false,
          "Ô tìm kiếm thu gọn thành biểu tượng kính lúp, thanh tác vụ rộng chỗ hơn.",
          "The search box shrinks to a magnifier icon, freeing taskbar space.",
          "Ô tìm kiếm dài hiện trên thanh tác vụ.", "The full search box shows on the taskbar.",
          "Nên Tắt (để như mặc định) — người dùng thường dễ thấy ô tìm. Ngoại lệ: màn nhỏ, nhiều ứng dụng ghim thì Bật.",
          "Off (default) is best — easier for regular users to find. Exception: small screens with many pinned apps: On.", NoRsVi, NoRsEn);
        // Recommends On with no exception; the note warns that Explorer may need restarting.
        T("taskbar_end_task", true,
          "Chuột phải ứng dụng trên thanh tác vụ có mục End Task để tắt ứng dụng bị treo.",
          "Right-clicking a taskbar app shows End Task to close a frozen app.",
          "Muốn tắt ứng dụng treo phải mở Task Manager.", "Closing a frozen app needs Task Manager.",
          "Nên Bật — tắt ứng dụng treo nhanh, không có hại. Ngoại lệ: không có.",
          "On is best — quick way to close frozen apps, harmless. Exception: none.",
          "Có thể cần khởi động lại Explorer.", "May need an Explorer restart.");
        // Registered with H under the plain id "battery", even though it sits among the tweaks.
        // Its On and Off texts describe power modes rather than a switch.
        H("battery", true,
          "Áp chế độ pin đã chọn (VD Chế độ 1: dùng pin êm và tiết kiệm, cắm sạc chạy hết tốc độ).",
          "Applies the chosen battery mode (e.g. Mode 1: quiet and frugal on battery, full speed when plugged in).",
          "\"Khôi phục mặc định Windows\" trả thiết lập nguồn về như Windows gốc.",
          "\"Restore Windows defaults\" puts power settings back to stock Windows.",
          "Nên Chế độ 1 — hợp đa số laptop: pin lâu, cắm sạc vẫn mạnh. Ngoại lệ: máy chơi game / đồ họa luôn cắm sạc chọn chế độ hiệu năng.",
          "Mode 1 is best — suits most laptops: long battery life, full power when plugged in. Exception: gaming / graphics PCs always on AC: pick a performance mode.",
          "Không cần khởi động lại. Hoàn tác: chọn \"Khôi phục mặc định Windows\" hoặc Tools › Nguồn & Pin.",
          "No restart needed. Undo: pick \"Restore Windows defaults\" or Tools › Power & battery.");
        // Replaces the stored battery entry with a `with` copy that carries a custom badge, so
        // RecLabel shows "Best: Mode 1" instead of "Best: On". This line must run after the
        // H("battery") call above; an earlier lookup would throw KeyNotFoundException.
        Map["battery"] = Map["battery"] with { RecLabelVi = "Nên: Chế độ 1", RecLabelEn = "Best: Mode 1" };
        // Recommends On. The exception depends on a small C: drive (at most 128 GB), because the
        // Off state deletes hiberfil.sys.
        H("win:hibernate", true,
          "Có Ngủ đông: máy lưu phiên làm việc ra ổ rồi tắt hẳn, mở lại đúng chỗ cũ; cần tệp hiberfil.sys (vài GB ở ổ C).",
          "Hibernate available: the PC saves your session to disk and powers off, resuming where you left; needs hiberfil.sys (a few GB on C:).",
          "Xóa hiberfil.sys, giải phóng vài GB ổ C; Khởi động nhanh cũng mất tác dụng.",
          "Deletes hiberfil.sys, freeing a few GB on C:; Fast Startup also stops working.",
          "Nên Bật — laptop hết pin vẫn giữ được phiên làm việc. Ngoại lệ: ổ C rất nhỏ (≤128 GB) cần chỗ thì Tắt.",
          "On is best — a laptop keeps your session even when the battery runs out. Exception: very small C: drives (≤128 GB) that need space: Off.",
          "Không cần khởi động lại. Hoàn tác: bấm lại nút cũ ở đây hoặc Tools › Nguồn.", "No restart needed. Undo: press the other button here or Tools › Power.");
        // Recommends Off; Off means a full shutdown. The undo note says the change applies from
        // the next shutdown, not immediately.
        H("win:faststartup", false,
          "Tắt máy thực ra là ngủ đông một phần, lần bật sau nhanh hơn vài giây.",
          "Shut down is really a partial hibernate, so the next start is a few seconds faster.",
          "Tắt máy là tắt hẳn: driver nạp lại sạch, ít lỗi lạ, cài song song Linux an toàn.",
          "Shut down fully powers off: drivers reload cleanly, fewer odd glitches, safe for Linux dual boot.",
          "Nên Tắt — máy SSD bật đã nhanh, tắt hẳn giúp ít lỗi driver / hao pin qua đêm. Ngoại lệ: máy ổ HDD chậm muốn bật nhanh thì Bật.",
          "Off is best — SSD PCs boot fast anyway, and a full shutdown avoids driver glitches / overnight drain. Exception: slow HDD PCs that want quicker starts: On.",
          "Có hiệu lực từ lần tắt máy sau. Hoàn tác: bấm lại nút cũ ở đây hoặc Tools › Nguồn.", "Takes effect from the next shutdown. Undo: press the other button here or Tools › Power.");
        // Recommends On. The Off text says sleep is never disabled, and the undo says nothing
        // needs undoing, because this item only adds or restores sleep. The Modern Standby key
        // removal is the only part that needs a restart.
        H("win:sleeps3", true,
          "Máy có nút Sleep dùng được. Máy đã có chế độ ngủ (Sleep S3 hoặc Modern Standby) và nút Sleep đang hiện thì QA98 giữ nguyên, thẻ hiện \"Đã có\". Nút Sleep bị ẩn thì QA98 hiện lại trong menu Nguồn (gỡ chính sách ẩn). Máy mất chế độ ngủ vì khóa registry tắt Modern Standby thì QA98 gỡ khóa; khởi động lại là có Sleep.",
          "The PC gets a working Sleep button. If it already has a sleep mode (S3 sleep or Modern Standby) and the Sleep button is visible, QA98 leaves it alone and the card shows \"Already\". If the Sleep button is hidden, QA98 brings it back to the Power menu (removes the hiding policy). If sleep is missing because a registry key turned Modern Standby off, QA98 removes the key; Sleep is back after a restart.",
          "QA98 không tắt chế độ ngủ của máy.", "QA98 does not turn off the PC's sleep mode.",
          "Nên Bật — người không rành máy cần nút Sleep để gập máy / tạm nghỉ. Ngoại lệ: máy không có chế độ ngủ nào (thiếu driver card màn hình, bật Hyper-V / máy ảo, BIOS tắt Sleep) thì Windows không tự tạo được — thẻ báo \"Không hỗ trợ\" và chỉ cách: cài driver qua Windows Update, hoặc vào BIOS chọn Sleep State \"S3\" / \"Linux\".",
          "On is best — people who are not tech-savvy need a Sleep button to close the lid / take a break. Exception: a PC with no sleep mode at all (missing graphics driver, Hyper-V / a virtual machine on, Sleep disabled in BIOS) cannot get one from Windows — the card says \"Not supported\" and explains: install drivers through Windows Update, or set Sleep State to \"S3\" / \"Linux\" in the BIOS.",
          "Hiện lại nút Sleep không cần khởi động lại; gỡ khóa tắt Modern Standby thì cần. Hoàn tác: không cần — QA98 chỉ thêm, không tắt chế độ ngủ.",
          "Bringing back the Sleep button needs no restart; removing the Modern Standby key does. Undo: not needed — QA98 only adds, it never turns sleep off.");
        // Recommends Off. The Off text explains that old values are backed up before writing, so
        // On restores them exactly. The restart need applies only to the two vendor display
        // features; the rest is immediate.
        H("win:autobright", false,
          "Màn hình tự sáng / tối theo ánh sáng phòng, theo nền sáng / tối (độ sáng theo nội dung của Windows, Intel DPST, AMD Vari-Bright) và khi Tiết kiệm pin.",
          "The screen brightens / dims with room light, with light / dark content (Windows content-based brightness, Intel DPST, AMD Vari-Bright) and on Energy Saver.",
          "QA98 tắt hết các cơ chế có trên máy: ADAPTBRIGHT = 0 trên mọi gói nguồn, độ sáng theo nội dung của Windows, giảm sáng khi Tiết kiệm pin, Intel DPST (bit 0x10 của FeatureTestControl) và AMD Vari-Bright. Giá trị cũ được sao lưu trước khi ghi, bật lại thì trả đúng như trước. Intel DPST / AMD Vari-Bright cần khởi động lại máy mới có hiệu lực; cập nhật driver đồ họa có thể bật lại, khi đó chạy lại.",
          "QA98 turns off every mechanism the PC has: ADAPTBRIGHT = 0 on every power plan, Windows content-based brightness, Energy Saver dimming, Intel DPST (bit 0x10 of FeatureTestControl) and AMD Vari-Bright. Old values are backed up before writing, and turning it back on restores them exactly. Intel DPST / AMD Vari-Bright take effect after a restart; a graphics driver update may turn them back on, in which case run it again.",
          "Nên Tắt — khách hay khó chịu vì màn hình cứ tự sáng tối. Ngoại lệ: máy dùng pin nhiều ngoài trời muốn tiết kiệm pin thì để Bật.",
          "Off is best — owners are often annoyed by the screen changing brightness on its own. Exception: laptops used on battery outdoors that want to save power: keep it On.",
          "Intel DPST / AMD Vari-Bright cần khởi động lại máy; phần còn lại có hiệu lực ngay. Hoàn tác: bấm Bật ở đây.",
          "Intel DPST / AMD Vari-Bright need a restart; the rest takes effect right away. Undo: press On here.");
        // Stored as "tweak:storage_sense", recommended On; Off leaves drive C: to fill up over
        // time.
        T("storage_sense", true,
          "Windows tự xóa tệp tạm, thùng rác cũ khi ổ sắp đầy.", "Windows deletes temp files and old Recycle Bin items when the drive gets full.",
          "Không tự dọn; ổ C có thể đầy dần.", "No automatic cleanup; drive C: may fill up over time.",
          "Nên Bật — chống đầy ổ C cho người không biết dọn máy. Ngoại lệ: hay để tệp quan trọng trong thùng rác / Downloads thì Tắt.",
          "On is best — keeps C: from filling for people who never clean up. Exception: if you keep important files in the Recycle Bin / Downloads: Off.", NoRsVi, NoRsEn);
        // Recommends On, meaning updates run normally; Off is the blocking state. Registered with
        // H, so the undo route names Tools › Windows Update explicitly.
        H("wu:block", true,
          "Windows Update chạy bình thường: tự tải bản vá bảo mật và driver.", "Windows Update works normally: security patches and drivers download automatically.",
          "QA98 chặn Windows Update sau khi cài xong (tùy chọn giữ Microsoft Store). Máy không tự cập nhật, không tự khởi động lại.",
          "QA98 blocks Windows Update after setup (optionally keeping Microsoft Store). The PC does not update or restart on its own.",
          "Nên Bật — bản vá bảo mật quan trọng với máy dùng hằng ngày. Ngoại lệ: máy cần giữ nguyên bản driver / phần mềm (máy đo, máy bán hàng) thì Tắt.",
          "On is best — security patches matter for everyday PCs. Exception: PCs that must keep exact drivers / software (lab, point-of-sale): Off.",
          "Không cần khởi động lại. Hoàn tác: bấm lại nút cũ ở đây hoặc Tools › Windows Update (nút Bật lại).",
          "No restart needed. Undo: press the other button here or Tools › Windows Update (Turn back on).");

        // ---------- System-tweaks (Experience) ----------
        H("sys:classicmenu", false,
          "Chuột phải hiện ngay menu đầy đủ kiểu Windows 10.", "Right-click shows the full Windows 10 style menu at once.",
          "Menu gọn của Windows 11; mục cũ nằm trong \"Hiện thêm tùy chọn\".", "The compact Windows 11 menu; older items are under \"Show more options\".",
          "Nên Tắt (để như mặc định) — menu mới đủ dùng. Ngoại lệ: hay dùng WinRAR / 7-Zip / phần mềm cũ trong menu chuột phải thì Bật.",
          "Off (default) is best — the new menu is enough. Exception: frequent WinRAR / 7-Zip / legacy menu items: On.",
          "Cần khởi động lại Explorer hoặc đăng xuất. Hoàn tác: bấm lại nút cũ ở đây hoặc Tools › Tinh chỉnh hệ thống.",
          "Needs an Explorer restart or sign-out. Undo: press the other button here or Tools › System tweaks.");
        // Default Off: background recording stays off to reduce CPU/GPU load; On is the exception
        // for users who clip gameplay.
        H("sys:gamedvr", false,
          "Game Bar có thể ghi hình nền khi chơi game (quay lại vài giây vừa rồi).",
          "Game Bar may record in the background while gaming (capture the last few seconds).",
          "Không ghi hình nền — bớt tải CPU / GPU khi chơi game.", "No background recording — less CPU / GPU load while gaming.",
          "Nên Tắt — đa số không dùng, giúp game mượt hơn. Ngoại lệ: hay quay lại khoảnh khắc game thì Bật.",
          "Off is best — most people never use it and games run smoother. Exception: if you clip game moments: On.",
          "Không cần khởi động lại. Hoàn tác: bấm lại nút cũ ở đây hoặc Tools › Tinh chỉnh hệ thống.", "No restart needed. Undo: press the other button here or Tools › System tweaks.");
        // Default Off: the hardware clock stays in local time. On is meant only for machines that
        // also boot Linux, and it needs a restart.
        H("sys:dualboot", false,
          "Windows đọc đồng hồ máy theo giờ UTC như Linux — giờ không lệch khi cài song song Linux.",
          "Windows reads the hardware clock as UTC like Linux — no clock drift with Linux dual boot.",
          "Đồng hồ máy theo giờ địa phương (mặc định Windows).", "The hardware clock uses local time (the Windows default).",
          "Nên Tắt (để như mặc định). Ngoại lệ: chỉ Bật khi máy cài song song Linux.",
          "Off (default) is best. Exception: turn it On only when dual-booting Linux.",
          "Cần khởi động lại máy. Hoàn tác: bấm lại nút cũ ở đây hoặc Tools › Tinh chỉnh hệ thống.",
          "Needs a restart. Undo: press the other button here or Tools › System tweaks.");
        // Recommends On, which is Windows' own default; the exception suggests trying Off only
        // when a game stutters.
        T("game_mode", true,
          "Windows ưu tiên tài nguyên cho game đang chơi, hạn chế cập nhật chạy nền.",
          "Windows prioritises the running game and holds back background updates.",
          "Game chạy cùng mức ưu tiên với ứng dụng khác.", "Games run at the same priority as other apps.",
          "Nên Bật — mặc định của Windows, có lợi khi chơi game. Ngoại lệ: game nào bị giật bất thường thì thử Tắt.",
          "On is best — the Windows default, helps gaming. Exception: if a game stutters oddly, try Off.", NoRsVi, NoRsEn);
        // Builds the Vietnamese note by lowercasing RsVi inside a sentence, giving "…và cần khởi
        // động lại máy."; the English pair is written out in full. T then adds the undo footer
        // after it.
        T("hags_on", false,
          "GPU tự quản lý bộ nhớ đồ họa — có thể giảm trễ, cần cho DLSS Frame Generation.",
          "The GPU manages its own memory — may lower latency, needed for DLSS Frame Generation.",
          "Windows quản lý lịch GPU như mặc định.", "Windows schedules the GPU as usual.",
          "Nên Tắt (để như mặc định) — ít lợi với máy thường, vài driver lỗi. Ngoại lệ: card RTX 40 trở lên dùng Frame Generation thì Bật.",
          "Off (default) is best — little gain on ordinary PCs, some drivers misbehave. Exception: RTX 40+ cards using Frame Generation: On.",
          "Cần quyền quản trị và " + RsVi.ToLowerInvariant(), "Needs administrator rights and a restart.");
        // For ids ending in "_off", the On text describes the Windows feature still active and Off
        // describes it disabled. So recOn true here means leave recent files visible.
        T("start_recent_off", true,
          "Start và chuột phải biểu tượng hiện tệp vừa mở — mở lại tệp nhanh.", "Start and taskbar right-click show recent files — quick to reopen.",
          "Không hiện tệp vừa mở; người dùng chung máy không thấy tệp của nhau.", "Recent files are hidden; people sharing the PC do not see each other's files.",
          "Nên Bật (mặc định) — mở lại tệp nhanh tiện hơn. Ngoại lệ: máy dùng chung / cần riêng tư thì Tắt.",
          "On (default) is best — reopening files quickly is handy. Exception: shared PCs / privacy: turn it Off.", NoRsVi, NoRsEn);
        // Recommends Off, turning activity history off, and has no exception. It needs
        // administrator rights.
        T("activity_off", false,
          "Windows lưu lịch sử hoạt động (ứng dụng, tệp đã mở), có thể đồng bộ lên tài khoản Microsoft.",
          "Windows keeps activity history (apps, files opened) and may sync it to the Microsoft account.",
          "Windows không lưu và không gửi lịch sử hoạt động.", "Windows neither keeps nor uploads activity history.",
          "Nên Tắt — riêng tư hơn; Windows 11 gần như không còn dùng tính năng này. Ngoại lệ: không có.",
          "Off is best — more private; Windows 11 barely uses it. Exception: none.", "Cần quyền quản trị. Không cần khởi động lại.", "Needs administrator rights. No restart needed.");
        // recOn true keeps built-in Copilot working; Off applies a policy. The change takes effect
        // after signing out and back in.
        T("copilot_off", true,
          "Copilot của Windows dùng được như bình thường.", "Windows Copilot works as usual.",
          "Copilot tích hợp bị tắt bằng chính sách (ứng dụng Copilot riêng vẫn còn).", "Built-in Copilot is turned off by policy (the separate Copilot app stays).",
          "Nên Bật (mặc định) — nhiều người dùng Copilot. Ngoại lệ: máy văn phòng không muốn AI thì Tắt.",
          "On (default) is best — many people use Copilot. Exception: office PCs that want no AI: Off.", SignOutVi, SignOutEn);
        // Recommends Off so snapshots are neither taken nor stored; the sign-out note applies.
        T("recall_off", false,
          "Recall (chỉ máy Copilot+) có thể chụp màn hình định kỳ để tìm lại nội dung.",
          "Recall (Copilot+ PCs only) may take periodic snapshots to search past content.",
          "Recall không chụp và không lưu ảnh màn hình có thể chứa thông tin riêng.", "Recall takes and stores no snapshots that may hold private data.",
          "Nên Tắt — tránh lưu ảnh màn hình chứa mật khẩu / tài liệu. Ngoại lệ: người dùng chủ động muốn dùng Recall thì Bật.",
          "Off is best — avoids snapshots with passwords / documents. Exception: users who want Recall: On.", SignOutVi, SignOutEn);
        // Same pattern as recall_off: Off turns the feature off by policy and takes effect after
        // sign-out.
        T("click_to_do_off", false,
          "Click to Do (chỉ máy Copilot+) dùng AI đọc nội dung đang hiện trên màn hình để gợi ý thao tác.",
          "Click to Do (Copilot+ PCs only) uses AI to read what is on screen and suggest actions.",
          "Click to Do bị tắt bằng chính sách, không phân tích nội dung màn hình.", "Click to Do is turned off by policy and does not analyse screen content.",
          "Nên Tắt — riêng tư hơn, ít người dùng. Ngoại lệ: người dùng chủ động muốn dùng Click to Do thì Bật.",
          "Off is best — more private, rarely used. Exception: users who want Click to Do: On.", SignOutVi, SignOutEn);
        // recOn true keeps on-device learning from typing and ink; Off stops collection but keeps
        // typing and pen working.
        T("ink_typing_off", true,
          "Windows học từ bạn gõ / viết tay để làm từ điển riêng, gợi ý chữ và nhận dạng chữ viết tốt hơn.",
          "Windows learns from what you type / handwrite to build a personal dictionary for better suggestions and handwriting recognition.",
          "Windows không thu thập từ đã gõ / viết tay; gõ phím và bút vẫn dùng bình thường, gợi ý chữ kém cá nhân hơn.",
          "Windows stops collecting typed / handwritten words; typing and pen keep working, suggestions are less personal.",
          "Nên Bật (mặc định) — dữ liệu chỉ dùng trên máy, giúp gợi ý chữ. Ngoại lệ: máy dùng chung / cần riêng tư thì Tắt.",
          "On (default) is best — the data helps suggestions. Exception: shared PCs / privacy: Off.", SignOutVi, SignOutEn);
        // Recommends Off for a plain search box. The note warns that Explorer may need restarting.
        T("search_highlights_off", false,
          "Ô tìm kiếm hiện hình minh họa theo ngày lễ, tin nổi bật và tìm kiếm thịnh hành.",
          "The search box shows holiday illustrations, top news and trending searches.",
          "Ô tìm kiếm gọn, chỉ tìm ứng dụng / tệp; không tải nội dung web.",
          "A plain search box for apps / files only; no web content is loaded.",
          "Nên Tắt — gọn và bớt tải nội dung. Ngoại lệ: thích xem hình minh họa / tin trong ô tìm kiếm thì để Bật.",
          "Off is best — tidier, less content loaded. Exception: if you like the illustrations / news in search: keep it On.",
          "Có thể cần khởi động lại Explorer.", "May need an Explorer restart.");
        // Recommends Off, removing the account notices from Start, and needs no restart.
        T("start_account_notif_off", false,
          "Start hiện thông báo về tài khoản Microsoft: nhắc sao lưu OneDrive, mời dùng Microsoft 365.",
          "Start shows Microsoft account notices: OneDrive backup reminders, Microsoft 365 offers.",
          "Start không hiện các lời nhắc tài khoản này.", "Start no longer shows these account notices.",
          "Nên Tắt — đỡ quảng cáo trong Start. Ngoại lệ: muốn được nhắc khi tài khoản Microsoft cần xử lý thì để Bật.",
          "Off is best — fewer promotions in Start. Exception: if you want reminders when your Microsoft account needs attention: keep it On.", NoRsVi, NoRsEn);
        // recOn true lets Store apps run in the background. Off affects only Store apps and needs
        // administrator rights plus a sign-out.
        T("background_apps_off", true,
          "Ứng dụng Store (Phone Link, WhatsApp…) được chạy nền để nhận thông báo, đồng bộ khi đang đóng.",
          "Store apps (Phone Link, WhatsApp…) may run in the background to get notifications and sync while closed.",
          "Ứng dụng Store chỉ chạy khi mở: bớt tiến trình ngầm, đỡ tốn pin; không nhận thông báo khi đã đóng. Phần mềm cài thường không ảnh hưởng.",
          "Store apps run only while open: fewer background processes, better battery; no notifications once closed. Regular programs are not affected.",
          "Nên Bật (mặc định) — tránh lỡ thông báo. Ngoại lệ: máy yếu / cần tiết kiệm pin, không dùng ứng dụng Store thì Tắt.",
          "On (default) is best — avoids missed notifications. Exception: weak PCs / saving battery without Store apps: Off.", "Cần quyền quản trị. Có hiệu lực sau khi đăng xuất / đăng nhập lại.", "Needs administrator rights. Takes effect after signing out and back in.");
        // Recommends Off. The Off text warns that the browser will then show it is managed by an
        // organization, a side effect of applying policy.
        T("edge_background_off", false,
          "Edge chạy sẵn khi đăng nhập (Startup boost) và vẫn chạy nền sau khi đóng cửa sổ.",
          "Edge preloads at sign-in (Startup boost) and keeps running in the background after its window closes.",
          "Edge chỉ chạy khi mở: bớt RAM / CPU lúc không dùng; lần mở đầu chậm hơn một chút. Trình duyệt sẽ ghi \"do tổ chức quản lý\".",
          "Edge runs only while open: less RAM / CPU when idle; the first launch is slightly slower. The browser will show \"managed by your organization\".",
          "Nên Tắt — máy nhẹ hơn khi không dùng Edge. Ngoại lệ: dùng Edge làm trình duyệt chính, muốn mở thật nhanh thì để Bật.",
          "Off is best — a lighter PC when Edge is not in use. Exception: if Edge is your main browser and you want instant launch: keep it On.",
          "Cần quyền quản trị. Mở lại trình duyệt để áp dụng.", "Needs administrator rights. Reopen the browser to apply.");
        // Despite the "no_" prefix, the On text describes Bing results mixed into Start search.
        // recOn false therefore recommends local-only search.
        T("no_web_search", false,
          "Ô tìm kiếm Start trộn kết quả web Bing với tệp / ứng dụng trong máy.",
          "Start search mixes Bing web results with local files / apps.",
          "Ô tìm kiếm chỉ tìm trong máy, không hiện kết quả Bing; gõ tìm nhanh hơn.",
          "Start search looks only on the PC, no Bing results; faster typing.",
          "Nên Tắt — tìm trong máy nhanh, gọn. Ngoại lệ: quen tìm web từ Start thì để Bật.",
          "Off is best — quick, clean local search. Exception: if you search the web from Start: keep it On.", SignOutVi, SignOutEn);
        // Recommends Off so five Shift presses no longer open the prompt; On is kept for people
        // who rely on Sticky Keys.
        T("sticky_keys_off", false,
          "Nhấn Shift 5 lần sẽ hiện hộp hỏi bật Sticky Keys.", "Pressing Shift 5 times shows the Sticky Keys prompt.",
          "Nhấn Shift 5 lần không còn bật hộp hỏi (hay gặp khi chơi game).", "Pressing Shift 5 times no longer pops up the prompt (common while gaming).",
          "Nên Tắt — tránh hộp thoại bật lên giữa chừng. Ngoại lệ: người cần Sticky Keys để hỗ trợ gõ phím thì để Bật.",
          "Off is best — no surprise pop-up. Exception: people who rely on Sticky Keys: keep it On.", NoRsVi, NoRsEn);
        // recOn true keeps transparency effects, which is the Windows default.
        T("transparency_off", true,
          "Start, thanh tác vụ, cửa sổ có hiệu ứng trong suốt (mặc định), đẹp hơn.", "Start, taskbar and windows use transparency (default), nicer looking.",
          "Nền đặc thay vì trong suốt — máy yếu mượt hơn một chút, đỡ tốn pin.", "Solid backgrounds instead of transparency — slightly smoother on weak PCs, a bit easier on battery.",
          "Nên Bật (mặc định) — máy hiện nay đủ mạnh. Ngoại lệ: máy rất yếu hoặc muốn tiết kiệm pin thì Tắt.",
          "On (default) is best — modern PCs handle it. Exception: very weak PCs or saving battery: Off.", NoRsVi, NoRsEn);
        // recOn true keeps update sharing over the local network; Off limits downloads to
        // Microsoft servers.
        T("delivery_lan_off", true,
          "Windows có thể chia sẻ bản cập nhật với máy khác để tải nhanh hơn (mặc định chỉ trong mạng nội bộ).", "Windows may share updates with other PCs to download faster (by default only on the local network).",
          "Windows chỉ tải bản cập nhật từ máy chủ Microsoft, không gửi / nhận từ máy khác.", "Windows downloads updates only from Microsoft servers, never to / from other PCs.",
          "Nên Bật (mặc định) — tải cập nhật nhanh hơn trong mạng nội bộ. Ngoại lệ: mạng 4G / tính tiền theo dung lượng thì Tắt.",
          "On (default) is best — faster updates on the local network. Exception: metered / mobile data: Off.", "Cần quyền quản trị. Không cần khởi động lại.", "Needs administrator rights. No restart needed.");
        // Recommends Off so removable media never opens or runs anything automatically. It needs
        // administrator rights and a sign-out.
        T("autoplay_off", false,
          "Cắm USB, thẻ nhớ hay đĩa: Windows hỏi / tự mở thư mục, phát nhạc hoặc chạy chương trình trên ổ.", "Plugging in a USB drive, card or disc: Windows asks or automatically opens a folder, plays media or runs a program from it.",
          "Cắm vào không tự mở hay tự chạy gì; mở ổ bằng File Explorer như bình thường. Giảm nguy cơ virus lây qua USB.", "Nothing opens or runs by itself; open the drive in File Explorer as usual. Lowers the risk of USB-borne malware.",
          "Nên Tắt — an toàn hơn, nhất là máy hay cắm USB lạ. Ngoại lệ: người quen bấm hộp AutoPlay để chép ảnh từ máy ảnh / điện thoại thì để Bật.",
          "Off is best — safer, especially on PCs that see many unknown USB drives. Exception: people who use the AutoPlay prompt to import photos from cameras / phones: keep it On.", "Cần quyền quản trị. Có hiệu lực sau khi đăng xuất / đăng nhập lại.", "Needs administrator rights. Takes effect after signing out and back in.");
        // recOn true keeps the first-sign-in animation. Off applies only to accounts that sign in
        // for the first time afterwards.
        T("first_logon_anim_off", true,
          "Tài khoản mới đăng nhập lần đầu thấy hoạt ảnh \"Hi\" / \"Chúng tôi đang chuẩn bị mọi thứ\" (mặc định của Windows).",
          "A new account's first sign-in shows the \"Hi\" / \"We're getting things ready\" animation (the Windows default).",
          "Lần đăng nhập đầu chỉ hiện màn hình chờ đơn giản; thời gian chuẩn bị tài khoản gần như không đổi.", "The first sign-in shows a plain wait screen; account setup takes about the same time.",
          "Nên Bật (mặc định) — chỉ là hiệu ứng, không ảnh hưởng gì. Ngoại lệ: máy dùng chung tạo nhiều tài khoản mới, muốn gọn thì Tắt.",
          "On (default) is best — it is only an effect. Exception: shared PCs that create many new accounts and want it plain: Off.", "Cần quyền quản trị; chỉ áp cho tài khoản đăng nhập lần đầu sau đó.", "Needs administrator rights; applies to accounts that sign in for the first time afterwards.");
        // recOn true keeps location available; Off disables it machine-wide by policy, which also
        // stops automatic time zone.
        T("location_off", true,
          "Windows và ứng dụng được hỏi quyền dùng vị trí: tự đặt múi giờ, Bản đồ, thời tiết, Tìm thiết bị (Find my device).",
          "Windows and apps can ask to use location: automatic time zone, Maps, weather, Find my device.",
          "Tắt vị trí cho toàn máy bằng chính sách: không ứng dụng nào lấy được vị trí. Tự đặt múi giờ, Bản đồ, thời tiết theo vị trí và Tìm thiết bị không hoạt động.",
          "Location is turned off for the whole PC by policy: no app can get the location. Automatic time zone, Maps, location-based weather and Find my device stop working.",
          "Nên Bật (mặc định) — Windows vẫn hỏi từng ứng dụng, và Tìm thiết bị giúp tìm laptop bị mất. Ngoại lệ: máy cần riêng tư tối đa, không mang đi đâu thì Tắt.",
          "On (default) is best — Windows still asks per app, and Find my device helps locate a lost laptop. Exception: PCs that need maximum privacy and never move: Off.", "Cần quyền quản trị. Không cần khởi động lại.", "Needs administrator rights. No restart needed.");
        // Recommends Off, which removes SMB1. The restart note mentions a DISM run that can take
        // minutes.
        T("smb1_off", false,
          "Giao thức chia sẻ tệp cũ SMB1 có trên máy (Windows 11 mới cài thường đã gỡ sẵn); dùng được với máy in, NAS, máy tính rất cũ.", "The legacy SMB1 file sharing protocol is installed (fresh Windows 11 usually has it removed already); works with very old printers, NAS drives and PCs.",
          "Gỡ SMB1: chặn một lối tấn công cũ (WannaCry). Chia sẻ tệp SMB2 / SMB3 hiện nay vẫn dùng bình thường; máy in, NAS hoặc máy rất cũ chỉ dùng SMB1 có thể không truy cập được nữa.", "SMB1 is removed: closes an old attack path (WannaCry). Modern SMB2 / SMB3 sharing keeps working; very old printers, NAS drives or PCs that only speak SMB1 may stop working.",
          "Nên Tắt — an toàn hơn, gần như mọi thiết bị hiện nay dùng SMB2 / SMB3. Ngoại lệ: văn phòng còn máy in / NAS / máy tính đời rất cũ cần SMB1 thì để Bật.", "Off is best — safer, and almost every device today uses SMB2 / SMB3. Exception: offices with very old printers / NAS drives / PCs that need SMB1: keep it On.", "Cần quyền quản trị; Cần khởi động lại máy. Chạy DISM, có thể mất vài phút.", "Needs administrator rights; Needs a restart. Runs DISM, may take a few minutes.");
        // Recommends Off, which removes PowerShell 2.0 while 5.1 stays. Like smb1_off, it needs
        // administrator rights, a restart and a DISM run.
        T("ps2_off", false,
          "Windows PowerShell 2.0 cũ có trên máy bên cạnh PowerShell 5.1 (bản Windows mới đã bỏ sẵn).", "The old Windows PowerShell 2.0 is installed next to PowerShell 5.1 (newer Windows versions no longer include it).",
          "Gỡ PowerShell 2.0: không ai dùng được bản cũ để né cơ chế ghi nhật ký / bảo vệ của PowerShell mới. PowerShell 5.1 giữ nguyên.", "PowerShell 2.0 is removed: nobody can use the old version to bypass the logging / protections of newer PowerShell. PowerShell 5.1 stays.",
          "Nên Tắt — an toàn hơn, rất ít phần mềm còn cần bản 2.0. Ngoại lệ: phần mềm cũ của công ty ghi rõ cần PowerShell 2.0 thì để Bật.", "Off is best — safer, very few programs still need 2.0. Exception: old company software that explicitly needs PowerShell 2.0: keep it On.", "Cần quyền quản trị; Cần khởi động lại máy. Chạy DISM, có thể mất vài phút.", "Needs administrator rights; Needs a restart. Runs DISM, may take a few minutes.");
        // recOn true keeps the service on Manual; Off sets it to Disabled and stops it. The note
        // says undo restores the previous startup type.
        T("media_sharing_off", true,
          "Dịch vụ chia sẻ thư viện media của Windows Media Player cũ (WMPNetworkSvc) để sẵn ở Thủ công: chỉ chạy khi bật chia sẻ nhạc, ảnh, video cho TV / máy khác (DLNA).", "The legacy Windows Media Player sharing service (WMPNetworkSvc) stays on Manual: it only runs when sharing music, pictures or videos with TVs / other PCs (DLNA).",
          "Dịch vụ bị đặt Tắt và dừng ngay: không chia sẻ thư viện media qua mạng được nữa.", "The service is set to Disabled and stopped: media libraries can no longer be shared over the network.",
          "Nên Bật (mặc định) — dịch vụ để Thủ công, không tự chạy khi không dùng. Ngoại lệ: máy không bao giờ chia sẻ media, muốn gọn thì Tắt.", "On (default) is best — the service is Manual and does not run when unused. Exception: PCs that never share media and want it lean: Off.", "Cần quyền quản trị. Không cần khởi động lại. Hoàn tác trả đúng kiểu khởi động cũ.", "Needs administrator rights. No restart needed. Undo restores the previous startup type.");
        // Despite the "no_" prefix, On means the Task View button is shown, and recOn true keeps
        // it.
        T("taskbar_no_taskview", true,
          "Nút Task View (xem các cửa sổ / màn hình ảo) hiện trên thanh tác vụ.", "The Task View button (windows / virtual desktops) shows on the taskbar.",
          "Ẩn nút Task View; vẫn dùng Win+Tab được.", "The Task View button is hidden; Win+Tab still works.",
          "Nên Bật (mặc định) — người dùng thường dễ thấy. Ngoại lệ: muốn thanh tác vụ gọn thì Tắt.",
          "On (default) is best — easy for regular users to find. Exception: for a tidier taskbar: Off.", NoRsVi, NoRsEn);
        // recOn true keeps Widgets working; Off turns them off by policy and needs administrator
        // rights and a sign-out.
        T("widgets_off", true,
          "Widgets dùng được, có thể hiện tin tức / thời tiết ở góc thanh tác vụ.", "Widgets work and may show news / weather in the taskbar corner.",
          "Widgets bị tắt bằng chính sách, không chạy nền.", "Widgets are turned off by policy; nothing runs in the background.",
          "Nên Bật (mặc định) — nhiều người xem thời tiết ở đó. Ngoại lệ: máy yếu / không muốn tin tức thì Tắt.",
          "On (default) is best — many people check the weather there. Exception: weak PCs / no news wanted: Off.", "Cần quyền quản trị. Có hiệu lực sau khi đăng xuất / đăng nhập lại.", "Needs administrator rights. Takes effect after signing out and back in.");
        // recOn true keeps pointer acceleration; Off suits mouse shooters and applies after
        // sign-out.
        T("mouse_accel_off", true,
          "Di chuột nhanh thì con trỏ đi xa hơn (tăng tốc), tiện cho văn phòng / touchpad.", "Faster moves travel farther (acceleration), handy for office work / touchpads.",
          "Con trỏ đi đúng theo tay, không tăng tốc — ngắm bắn chính xác hơn.", "The pointer moves exactly with your hand — better aim in games.",
          "Nên Bật (mặc định) — dùng văn phòng / touchpad tiện hơn. Ngoại lệ: chơi game bắn súng bằng chuột thì Tắt.",
          "On (default) is best — easier for office use / touchpads. Exception: mouse shooters: Off.", SignOutVi, SignOutEn);
        // Recommends Off, turning all six ad and suggestion items off together; it needs no
        // restart.
        T("ads", false,
          "Windows hiện quảng cáo và gợi ý: mã quảng cáo theo sở thích, ứng dụng gợi ý trong Start, mẹo / quảng cáo trên màn hình khóa, thông báo mẹo, gợi ý theo dữ liệu chẩn đoán, nội dung gợi ý trong Cài đặt.", "Windows shows ads and suggestions: a personalised advertising ID, suggested apps in Start, tips / ads on the lock screen, tip notifications, tailored suggestions from diagnostic data, suggested content in Settings.",
          "Tắt cả 6 mục: Start, màn hình khóa, Cài đặt gọn và không quảng cáo; ứng dụng không theo dõi bằng mã quảng cáo; bớt thông báo mẹo.", "All 6 off: a clean Start, lock screen and Settings without ads; apps cannot track you with an advertising ID; fewer tip notifications.",
          "Nên Tắt — riêng tư hơn, máy gọn, không mất tính năng. Ngoại lệ: thích ảnh màn hình khóa đổi hằng ngày kèm chú thích, hoặc người mới muốn xem mẹo thì để Bật.", "Off is best — more private and tidier, no feature lost. Exception: if you like daily lock screen pictures with captions, or newcomers want tips: keep it On.", NoRsVi, NoRsEn);
        // recOn true keeps snap suggestions and the layouts panel; Off still allows snapping by
        // dragging or Win + arrow.
        T("snap", true,
          "Ghép cửa sổ sang một bên thì Windows gợi ý cửa sổ cho nửa còn lại; rê chuột vào nút phóng to hiện bảng bố cục chia màn hình.", "After snapping a window, Windows suggests one for the other half; hovering over maximize shows the split-screen layouts panel.",
          "Không gợi ý cửa sổ thứ hai, rê chuột vào nút phóng to không bật bảng bố cục; vẫn ghép cửa sổ bằng kéo thả hoặc Win + mũi tên.", "No second-window suggestions, hovering over maximize no longer opens the layouts panel; snapping by dragging or Win + arrow still works.",
          "Nên Bật (mặc định) — chia màn hình nhanh. Ngoại lệ: thấy phiền hoặc hay lỡ bật bảng khi rê chuột thì Tắt.", "On (default) is best — speeds up split screen. Exception: if it annoys you or the panel keeps popping up by accident: Off.", NoRsVi, NoRsEn);
        // recOn true keeps browser AI features. Off sets seven policies, and the browser restart
        // note comes from BrowserVi/BrowserEn.
        T("browser_ai", true,
          "Edge, Chrome, Firefox dùng tính năng AI như mặc định: biểu tượng Copilot của Edge, tìm lịch sử / tạo chủ đề bằng AI, Gemini và \"Help me write\" của Chrome, chatbot thanh bên của Firefox; trình duyệt có thể tự tải mô hình AI (vài GB).",
          "Edge, Chrome and Firefox use their AI features as usual: the Edge Copilot icon, AI history search / themes, Chrome Gemini and \"Help me write\", the Firefox sidebar chatbot; browsers may download an AI model (several GB).",
          "Tắt cả 7 mục bằng chính sách: ẩn Copilot của Edge, tắt AI tạo sinh của Edge / Chrome / Firefox, không tải mô hình AI về máy (mô hình đã tải của Edge bị xóa). Trình duyệt sẽ ghi \"do tổ chức quản lý\".",
          "All 7 off by policy: hides the Edge Copilot icon, turns off generative AI in Edge / Chrome / Firefox, no on-device AI model download (an existing Edge model is deleted). Browsers will show \"managed by your organization\".",
          "Nên Bật (mặc định). Ngoại lệ: máy công ty / trường học không muốn AI, hoặc ổ nhỏ / mạng hạn chế thì Tắt.",
          "On (default) is best. Exception: company / school PCs that want no AI, or small drives / limited data: Off.", BrowserVi, BrowserEn);
        // Recommends On for Vietnamese users, giving day/month/year dates such as 31/01/2026.
        T("region_date_vn", true,
          "Ngày hiện dạng 31/01/2026 (ngày/tháng/năm) trong Windows, Excel…", "Dates show as 31/01/2026 (day/month/year) in Windows, Excel…",
          "Ngày theo định dạng hiện tại (có thể là tháng/ngày/năm kiểu Mỹ).", "Dates follow the current format (possibly US month/day/year).",
          "Nên Bật với khách Việt Nam — đọc ngày không nhầm. Ngoại lệ: khách nước ngoài thì Tắt.",
          "On is best for Vietnamese users — no date mix-ups. Exception: foreign owners: Off.", "Ứng dụng đang mở cần mở lại.", "Reopen running apps.");
        // Recommends On for 24-hour time, for example 14:05 instead of 2:05 PM.
        T("region_time_24h", true,
          "Giờ hiện dạng 24 giờ (14:05).", "Time shows in 24-hour format (14:05).",
          "Giờ dạng 12 giờ có SA/CH (2:05 CH).", "12-hour time with AM/PM (2:05 PM).",
          "Nên Bật với khách Việt Nam — quen dạng 24 giờ. Ngoại lệ: khách thích dạng 12 giờ thì Tắt.",
          "On is best for Vietnamese users. Exception: owners who prefer 12-hour time: Off.", "Ứng dụng đang mở cần mở lại.", "Reopen running apps.");
        // Recommends Off, keeping the US number style. The Off text notes that Excel separates
        // formula arguments with "," there, versus ";" under the Vietnamese style.
        T("region_number_vn", false,
          "Số dạng 1.234.567,89; Excel dùng dấu \";\" giữa các đối số công thức.", "Numbers show as 1.234.567,89; Excel uses \";\" between formula arguments.",
          "Số dạng 1,234,567.89 (kiểu Mỹ), công thức Excel dùng dấu \",\".", "Numbers show as 1,234,567.89 (US style); Excel formulas use \",\".",
          "Nên Tắt (để như mặc định) — kế toán / dân văn phòng thường quen kiểu Mỹ, đổi dễ hỏng công thức copy từ mạng. Ngoại lệ: khách yêu cầu kiểu Việt Nam thì Bật.",
          "Off (default) is best — office users often expect US style, and switching breaks formulas copied online. Exception: owners who ask for Vietnamese style: On.", "Ứng dụng đang mở cần mở lại.", "Reopen running apps.");
    }

    /// <summary>
    /// Checks for null first because Dictionary.TryGetValue throws on a null key. A null id or an
    /// unknown key returns null, and the caller must handle it. Tweak entries need the "tweak:"
    /// prefix: Of("tweak:snap") finds one, Of("snap") does not.
    /// </summary>
    public static Entry? Of(string? id)
        => id != null && Map.TryGetValue(id, out var e) ? e : null;

    /// <summary>
    /// Exposes the dictionary's live key collection, which mixes plain ids and "tweak:"-prefixed
    /// ids. The enumeration order is not guaranteed to match the order of registration.
    /// </summary>
    public static IReadOnlyCollection<string> Ids => Map.Keys;

    /// <summary>
    /// The four text pickers each return one field of the entry in the current language, chosen by
    /// L when called.
    /// </summary>
    public static string OnText(Entry e) => L(e.OnVi, e.OnEn);
    public static string OffText(Entry e) => L(e.OffVi, e.OffEn);
    public static string WhyText(Entry e) => L(e.WhyVi, e.WhyEn);
    public static string UndoText(Entry e) => L(e.UndoVi, e.UndoEn);
    /// <summary>
    /// Describes only the recommended state. For win:telemetry (recOn false) in English it returns
    /// "Off = Cuts data sent to Microsoft to the lowest level…"; for tweak:show_ext it returns "On
    /// = File names show extensions…".
    /// </summary>
    public static string Brief(Entry e) => e.RecommendOn
        ? L("Bật = " + e.OnVi, "On = " + e.OnEn)
        : L("Tắt = " + e.OffVi, "Off = " + e.OffEn);
    /// <summary>
    /// Uses the custom badge only when RecLabelVi is set, which in this table happens only for
    /// battery; otherwise it falls back to "Best: On" or "Best: Off" (or Vietnamese) based on
    /// RecommendOn. For tweak:dark_mode it yields "Best: Off".
    /// </summary>
    public static string RecLabel(Entry e) => e.RecLabelVi != null
        ? L(e.RecLabelVi, e.RecLabelEn!)
        : (e.RecommendOn ? L("Nên Bật", "Best: On") : L("Nên Tắt", "Best: Off"));
}
