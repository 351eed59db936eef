/*
 * Holds shared UI helpers. MarkEstimate builds a muted tag for values flagged as estimates, two
 * attached properties carry icon settings, and FitToWorkArea sizes a window against its monitor's
 * work area. TreeIndentConverter derives tree row margins by walking up item containers.
 * SafeClipboard writes Unicode text through Win32 clipboard calls, retries when a step fails, and
 * reports the outcome as a bool.
 */
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls;

public static class Ui
{
    /// <summary>
    /// This is read on every call, so a tag created after a language switch uses the new language,
    /// while tags already created keep their text.
    /// </summary>
    public static string EstimateTagText =>
        Services.LanguageManager.IsEnglish ? "~ estimate" : "~ ước tính";

    /// <summary>Gắn nhãn “~ ước tính” vào giá trị tổng hợp (…). ⚠ value là TextBlock đang set Text;
    /// tagFontSize khớp cỡ value. Trả nhãn đã tạo (null nếu không phải ước tính).</summary>
    public static TextBlock? MarkEstimate(TextBlock? value, string? raw, double tagFontSize = 11) =>
        MarkEstimate(value, Services.MeasuredText.IsEstimateMarker(raw), tagFontSize);

    /// <summary>Overload bool: dùng khi cờ ước lượng đã có sẵn.</summary>
    public static TextBlock? MarkEstimate(TextBlock? value, bool isEstimate, double tagFontSize = 11) {
        // Nothing changes for a null target or a non-estimate, and the caller gets null, so no tag
        // is added.
        if (value == null || !isEstimate)
            return null;
        // The value turns bold while the tag stays at normal weight. The tag is returned rather
        // than inserted, so the caller must place it beside the value.
        value.FontWeight = FontWeights.Bold;
        var tag = new TextBlock {
            Text = EstimateTagText,
            FontSize = tagFontSize,
            FontWeight = FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };
        // This is a resource reference rather than a fixed brush, so the tag's color follows theme
        // changes.
        tag.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        return tag;
    }

    /// <summary>
    /// It is registered without a change callback, so setting Icon only stores a string for styles
    /// or templates to read.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(Ui),
            new PropertyMetadata(null));

    public static string? GetIcon(DependencyObject o) => (string?)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, string? value) => o.SetValue(IconProperty, value);

    public static readonly DependencyProperty MonoIconProperty =
        DependencyProperty.RegisterAttached("MonoIcon", typeof(bool), typeof(Ui),
            new PropertyMetadata(false));

    public static bool GetMonoIcon(DependencyObject o) => (bool)o.GetValue(MonoIconProperty);
    public static void SetMonoIcon(DependencyObject o, bool value) => o.SetValue(MonoIconProperty, value);

    /// <summary>
    /// The computed minimums are always written back. Width and Height are overwritten only when
    /// already set, so a NaN (auto-sized) dimension stays automatic.
    /// </summary>
    public static void FitToWorkArea(Window w) {
        var wa = Controls.DialogSizing.GetWorkAreaDips(w);   // wa theo DPI MONITOR dialog nằm trên
        var r = Services.WindowFit.Compute(wa.Left, wa.Top, wa.Width, wa.Height,
            w.Width, w.Height,
            double.NaN, double.NaN, true, w.MinWidth, w.MinHeight, 0.95);
        w.MinWidth = r.MinWidth;
        w.MinHeight = r.MinHeight;
        if (!double.IsNaN(w.Width))
            w.Width = r.Width;
        if (!double.IsNaN(w.Height))
            w.Height = r.Height;
    }
}

/// <summary>TreeView dùng Margin=Level*16 → node sâu THỤT SÂU, root chữ flush trái.
/// Sinh indent = depth*16 + 12 (đệ quy parent ItemsControlFromItemContainer). → root 12px,
/// cha 28, lá 44; CHỈ hiển thị, dữ liệu/thứ tự/expand giữ nguyên.</summary>
public sealed class TreeIndentConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Counts the TreeViewItem ancestors of the given container. For a root item the parent is the
    /// TreeView itself, so the loop never runs and depth stays 0. A value that is not a
    /// TreeViewItem also yields 0.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        int depth = 0;
        var item = value is System.Windows.Controls.TreeViewItem self
            ? System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(self)
            : null;
        while (item is System.Windows.Controls.TreeViewItem tvi) {
            depth++;
            item = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(tvi);
        }
        // Each level adds 16 to the base 12 on the left, so depth 3 gives 60. The right margin is
        // a fixed 8.
        return new System.Windows.Thickness(12 + depth * 16, 0, 8, 0);
    }
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}

/// <summary>Ghi văn bản vào clipboard qua Win32 (CF_UNICODETEXT), thử lại vài lần khi clipboard bận;
/// lỗi được ghi log và báo về qua kết quả false.</summary>
public static class SafeClipboard
{
    /// <summary>
    /// Allows 6 attempts with 40 ms between them, so a call that keeps failing waits about 200 ms
    /// in total before giving up.
    /// </summary>
    public const int MaxAttempts = 6;
    public const int DelayMs = 40;

    /// <summary>Clipboard format: Unicode (UTF-16) enum CF values.</summary>
    private const uint CF_UNICODETEXT = 13u;
    /// <summary>GlobalAlloc flag: GMEM_MOVEABLE.</summary>
    private const uint GMEM_MOVEABLE = 0x0002u;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(System.IntPtr hWndNewOwner);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern System.IntPtr SetClipboardData(uint uFormat, System.IntPtr hMem);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern System.IntPtr GlobalAlloc(uint uFlags, System.UIntPtr dwBytes);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern System.IntPtr GlobalLock(System.IntPtr hMem);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(System.IntPtr hMem);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern System.IntPtr GlobalFree(System.IntPtr hMem);

    public static async System.Threading.Tasks.Task<bool> TrySetTextAsync(string text) {
        string data = text ?? "";
        // Stays zero when there is no main window or its handle cannot be read, and the clipboard
        // is then opened with no owner window.
        System.IntPtr owner = System.IntPtr.Zero;
        try {
            var main = System.Windows.Application.Current?.MainWindow;
            if (main != null)
                owner = new System.Windows.Interop.WindowInteropHelper(main).Handle;
        } catch (System.Exception ex) {
            SysInfoWpf.Services.Diag.Silent("Ui.Catch", ex);
        }
        string? lastError = null;
        // Each attempt opens and closes the clipboard on its own, so the clipboard is free for
        // other programs during the delay. Only the last error message is kept for the log.
        for (int attempt = 0; attempt < MaxAttempts; attempt++) {
            if (TryOnce(data, owner, out lastError))
                return true;
            if (attempt < MaxAttempts - 1)
                await System.Threading.Tasks.Task.Delay(DelayMs);
        }
        SysInfoWpf.Services.Diag.Log("Clipboard", "Warn", $"Không ghi được clipboard sau {MaxAttempts} lần thử: {lastError}");
        return false;
    }

    /// <summary>
    /// Returns false with a message naming the failing Win32 call and its last-error code. Once the
    /// clipboard is opened, every path closes it, and a clipboard that failed to open is never
    /// closed.
    /// </summary>
    private static bool TryOnce(string text, System.IntPtr owner, out string? error) {
        error = null;
        if (!OpenClipboard(owner)) {
            error = "OpenClipboard lỗi Win32 " + System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return false;
        }
        // Tracks memory this method still owns. The finally block frees it unless SetClipboardData
        // accepted it.
        System.IntPtr movingHandle = System.IntPtr.Zero;
        try {
            if (!EmptyClipboard()) {
                error = "EmptyClipboard lỗi Win32 " + System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return false;
            }
            // Example: "hi" needs (2 + 1) * 2 = 6 bytes.
            int byteCount = (text.Length + 1) * 2;     // UTF-16 + 2 byte NUL
            movingHandle = GlobalAlloc(GMEM_MOVEABLE, new System.UIntPtr((uint)byteCount));
            if (movingHandle == System.IntPtr.Zero) {
                error = "GlobalAlloc lỗi Win32 " + System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return false;
            }
            System.IntPtr raw = GlobalLock(movingHandle);
            if (raw == System.IntPtr.Zero) {
                error = "GlobalLock lỗi Win32 " + System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return false;
            }
            try {
                if (text.Length > 0)
                    System.Runtime.InteropServices.Marshal.Copy(text.ToCharArray(), 0, raw, text.Length);
                // The terminator sits right after the last char, at byte offset Length * 2.
                System.Runtime.InteropServices.Marshal.WriteInt16(raw, text.Length * 2, (short)0);
            } finally {
                // The handle is unlocked even if the copy throws, and before it is passed to
                // SetClipboardData.
                GlobalUnlock(movingHandle);
            }
            var committed = SetClipboardData(CF_UNICODETEXT, movingHandle);
            if (committed == System.IntPtr.Zero) {
                error = "SetClipboardData lỗi Win32 " + System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return false;
            }
            movingHandle = System.IntPtr.Zero;  // Win32 takes ownership (GMEM_MOVEABLE)
            return true;
        } finally {
            if (movingHandle != System.IntPtr.Zero)
                GlobalFree(movingHandle);
            CloseClipboard();
        }
    }
}
