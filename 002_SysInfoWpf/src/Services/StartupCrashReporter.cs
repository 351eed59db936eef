using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

// Bắt exception lúc khởi động mà trước đây chỉ lưu log rồi App đóng im lặng (qua trỏ WinExe nên
// không con trỏ nào hiện). Giờ: ghi crash ra file trước, rồi mọi lỗi bất ngờ đều hiện message box
// ở CẤP THẤP (Win32 MessageBoxW — không cần WPF/xaml đã load xong) kèm lý do tiếng Việt +
// cách khắc phục, để người dùng biết máy mình hỏng gì thay vì "bấm không chạy".
public static class StartupCrashReporter
{
    /// <summary>
    /// MB_ICONERROR (0x10) plus MB_TOPMOST (0x40000); MB_OK is 0, so the single OK button is
    /// implied. Topmost keeps the box from hiding behind other windows while no app window exists.
    /// </summary>
    private const uint MB_OK_ICONERROR_TOPMOST = 0x00000010 | 0x00040000;
    private static int _shown;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    public static string CrashFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysInfo", "logs", "startup_crash.txt");

    public static void Install()
    {
        try
        {
            // The subscription is wrapped so that a failure to hook the handler cannot itself stop
            // startup.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Report(e.ExceptionObject as Exception, e.IsTerminating);
        }
        catch { }
    }

    private static bool En()
    {
        // Falls back to Vietnamese if the language setting itself throws, which can happen while
        // the process is already failing.
        try { return LanguageManager.IsEnglish; } catch { return false; }
    }

    private static string L(string vi, string en) => En() ? en : vi;

    // Gợi ý khắc phục đi theo loại lỗi (chi tiết đầy đủ vẫn ở startup_crash.txt).
    public static string Hint(Exception? ex, bool english)
    {
        string Pick(string vi, string en) => english ? en : vi;
        Exception? e = ex;
        // Unwraps TypeInitializationException and TargetInvocationException so the hint matches
        // the real cause. It stops at the first other type or when there is no inner exception.
        while (e?.InnerException != null && (e is TypeInitializationException || e is TargetInvocationException))
            e = e.InnerException;
        return e switch
        {
            FileNotFoundException or FileLoadException or BadImageFormatException =>
                Pick("Tệp QA98 bị thiếu hoặc hỏng thành phần (thường do chép thiếu / tải lỗi / phần mềm diệt virus xóa bớt). Hãy tải lại bản QA98 đầy đủ và chạy lại.",
                     "QA98 is missing or has a damaged component (usually an incomplete copy, a broken download or antivirus removing part of it). Download the full QA98 again and rerun."),
            UnauthorizedAccessException =>
                Pick("Windows chặn quyền đọc / ghi tệp. Chuột phải QA98 > Run as administrator, hoặc tạm tắt phần mềm diệt virus rồi thử lại.",
                     "Windows blocked file access. Right-click QA98 > Run as administrator, or temporarily disable your antivirus and try again."),
            OutOfMemoryException =>
                Pick("Máy hết bộ nhớ. Đóng bớt ứng dụng rồi mở lại QA98.",
                     "The PC ran out of memory. Close some apps and open QA98 again."),
            System.ComponentModel.Win32Exception or System.Runtime.InteropServices.COMException =>
                Pick("Lỗi thành phần Windows (đồ họa / dịch vụ hệ thống). Cập nhật Windows và driver card màn hình rồi thử lại.",
                     "A Windows component failed (graphics / system service). Update Windows and the graphics driver, then try again."),
            _ => Pick("Hãy cập nhật Windows (Windows Update) và driver card màn hình rồi mở lại. Nếu vẫn lỗi, gửi tệp chi tiết bên dưới cho người hỗ trợ.",
                      "Update Windows (Windows Update) and the graphics driver, then open QA98 again. If it still fails, send the detail file below to support.")
        };
    }

    public static void Report(Exception? ex, bool terminating)
    {
        // Only exceptions that end the process are reported. Non-terminating ones produce no file
        // and no box.
        if (ex == null || !terminating) return;
        // Only the first terminating exception gets reported. A second one, even from another
        // thread, returns here without touching the file or showing a second box.
        if (Interlocked.Exchange(ref _shown, 1) != 0) return;
        string path = CrashFile;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("QA98 startup crash " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Exe: " + Environment.ProcessPath);
            sb.AppendLine("Version: " + Assembly.GetExecutingAssembly().GetName().Version);
            sb.AppendLine("Windows: " + Environment.OSVersion.VersionString + " | 64-bit OS: " + Environment.Is64BitOperatingSystem +
                          " | .NET " + Environment.Version);
            sb.AppendLine();
            sb.AppendLine(ex.ToString());
            File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch { path = ""; }

        // Để lại dấu trong log chẩn đoán — nếu dòng bên dưới lỡ văng cũng không mất sự kiện.
        try { Diag.Log("App", "Error", "Không mở được QA98: " + ex.GetType().Name + ": " + ex.Message, ex); } catch { }

        try
        {
            // Chế độ chạy không giao diện: không bật hộp thoại giữa đường gây treo.
            string[] cliArgs = Environment.GetCommandLineArgs();
            // Headless and guard-update runs skip the modal box. The crash file and the diagnostic
            // log are already written by this point.
            if (HeadlessReport.IsRequested(cliArgs) ||
                Array.Exists(cliArgs, x => string.Equals(x, "--guard-update", StringComparison.OrdinalIgnoreCase)))
                return;
        }
        catch { }

        bool english = En();
        string what = ex.GetType().Name + ": " + ex.Message;
        if (ex is FileNotFoundException fnf && !string.IsNullOrEmpty(fnf.FileName))
            what += " (" + fnf.FileName + ")";
        string msg = (english
                ? "QA98 could not start on this PC.\n\nReason: "
                : "QA98 không mở được trên máy này.\n\nLý do: ") + what + "\n\n" + Hint(ex, english) +
            (path.Length > 0 ? (english ? "\n\nDetails saved to:\n" : "\n\nChi tiết đã lưu tại:\n") + path : "");
        // A zero owner handle lets the box show before any WPF window exists.
        try { MessageBoxW(IntPtr.Zero, msg, english ? "QA98 - startup error" : "QA98 - lỗi khởi động", MB_OK_ICONERROR_TOPMOST); }
        catch { /* nếu ngay cả MessageBox cũng không chạy được thì chỉ còn file log */ }
    }
}
