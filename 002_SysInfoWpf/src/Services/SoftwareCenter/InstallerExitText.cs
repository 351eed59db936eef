/*
 * Turns an installer process exit code into one Vietnamese or English sentence for the user.
 * Listed codes get a specific cause, and most also get a next step. Any other code gets a generic
 * failure line. The numeric code is always appended in parentheses, so two different failures
 * never show the same text.
 */
namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Exit-code → reader-facing line; shared by the card ErrLine and the post-install popup.</summary>
public static class InstallerExitText
{
    /// <summary>
    /// Returns only the requested language; the Vietnamese and English texts of each arm are kept
    /// side by side so both stay in step.
    /// </summary>
    public static string Describe(int code, bool english)
    {
        // Each arm yields a (Vietnamese, English) pair; 1641 and 3010 share one arm and choose
        // their text by code. Any code not listed, including negative values, falls to the generic
        // "installer failed" pair.
        var (vi, en) = code switch
        {
            0 => ("Cài xong", "Installed successfully"),
            1602 => ("Người dùng đã hủy cài đặt", "Setup was cancelled by the user"),
            1223 => ("Đã hủy (từ chối quyền quản trị hoặc bấm Hủy)", "Cancelled (administrator permission declined or Cancel pressed)"),
            1603 => ("Lỗi nghiêm trọng trong lúc cài. Khởi động lại máy rồi thử lại; vẫn lỗi thì gỡ bản cũ (nếu có) rồi cài lại",
                     "A fatal error occurred during installation. Restart the PC and try again; if it still fails, uninstall the old version (if any) and reinstall"),
            5 => ("Bị từ chối quyền truy cập. Đóng phần mềm đang mở hoặc tạm tắt phần mềm diệt virus rồi thử lại",
                  "Access was denied. Close the running app or pause your antivirus, then try again"),
            1605 => ("Phần mềm không có trên máy (có thể đã được gỡ trước đó)",
                     "The app is not installed on this PC (it may have been removed already)"),
            1612 => ("Không tìm thấy nguồn cài của bản đang có trên máy. Gỡ bản cũ trong Cài đặt > Ứng dụng rồi cài lại",
                     "The installation source of the existing copy is missing. Uninstall it in Settings > Apps, then reinstall"),
            1618 => ("Đang có một trình cài khác chạy; đợi nó xong rồi thử lại",
                     "Another installation is in progress; wait for it to finish and try again"),
            1638 => ("Máy đã có phiên bản khác (mới hơn) của phần mềm này",
                     "Another (newer) version of this app is already installed"),
            1641 or 3010 => (code == 1641 ? "Đã cài; trình cài đang khởi động lại máy" : "Đã cài; cần khởi động lại máy để hoàn tất",
                             code == 1641 ? "Installed; the installer is restarting the PC" : "Installed; restart the PC to finish"),
            1619 => ("Không mở được gói cài (tệp thiếu hoặc hỏng)",
                     "The installation package could not be opened (missing or damaged)"),
            1620 => ("Gói cài không hợp lệ (tệp hỏng)",
                     "The installation package is invalid (damaged file)"),
            1639 => ("Tham số dòng lệnh của trình cài không hợp lệ",
                     "Invalid installer command line"),
            1706 => ("Không tìm thấy nguồn cài hợp lệ",
                     "No valid installation source was found"),
            1601 => ("Không truy cập được dịch vụ Windows Installer",
                     "The Windows Installer service could not be accessed"),
            1625 => ("Chính sách hệ thống chặn cài đặt này",
                     "This installation is blocked by system policy"),
            1633 => ("Gói cài không hỗ trợ nền tảng / kiến trúc của máy",
                     "This package is not supported on this platform / architecture"),
            _ => ("Trình cài báo lỗi", "The installer failed"),
        };
        // The suffix adds the final period, so the table texts carry none: Describe(1618, true)
        // gives "Another installation is in progress; wait for it to finish and try again (exit
        // code 1618)."
        return english ? $"{en} (exit code {code})." : $"{vi} (mã thoát {code}).";
    }
}
