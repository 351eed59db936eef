/*
 * Shows a concealed owner settings window and an emergency temporary-activation prompt, both
 * reached by Ctrl+Shift keyboard chords while a designated gate window is in the foreground.
 * RegisterHotkey installs a WPF PreviewKeyDown class handler for every Window, plus a global
 * low-level keyboard hook as a fallback. Both paths check Ctrl+Shift without Alt and GateOpen,
 * then send Q to Open and the service-chosen letter to TriggerEmergency. Open keeps a single
 * instance in the static _open slot. That window starts on a password login and, after a PBKDF2
 * match, replaces its content with a panel that reads and changes license state through
 * ShopLicenseService. The login failure counter and lock time are static, so they carry across
 * window instances for the life of the process.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// Cửa sổ cài đặt ẩn.
/// Mở bằng tổ hợp phím Ctrl+Shift+Q, KHÔNG có nút bấm nào trên
/// giao diện, KHÔNG nằm trong tray hay menu. Truy cập được bằng mật khẩu.
///
/// Trạng thái bảo mật: an-ninh-qua-che-khuất — phím tắt + mật khẩu; ai có thể sửa
/// code đều bỏ qua được.
/// Mật khẩu được lưu dưới dạng PBKDF2, không lưu rõ.
/// </summary>
public sealed class HiddenAdminWindow : Window
{
    // ── Mật khẩu (PBKDF2 — không lưu rõ) ───────────────────────────────
    private static readonly byte[] Salt = new byte[16];
    /// <summary>
    /// The 32-byte PBKDF2-SHA256 digest that the typed password must reproduce, using Salt and
    /// Iterations.
    /// </summary>
    private static readonly byte[] Expected = new byte[32];
    /// <summary>
    /// The derivation cost is high enough that TryLoginAsync runs it on a worker thread to keep the
    /// window responsive.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// This counts consecutive wrong logins; it goes back to 0 on success or when the fifth failure
    /// sets _lockedUntil.
    /// </summary>
    private static int _fails;
    /// <summary>
    /// Stored in UTC and compared against DateTime.UtcNow; MinValue means no lock is active.
    /// </summary>
    private static DateTime _lockedUntil = DateTime.MinValue;

    // ── Phím tắt Ctrl+Shift+Q (xem Open) ────────────────────────────────
    private static bool _registered;
    /// <summary>
    /// Holds the one open settings window; Open reuses it and its Closed handler clears it.
    /// </summary>
    private static HiddenAdminWindow? _open;
    /// <summary>
    /// Compared directly against the vkCode read in HookCallback.
    /// </summary>
    private const uint VK_Q = 0x51; // 'Q'

    /// <summary>
    /// The same PasswordBox instance is placed into the login row and cleared after every attempt.
    /// </summary>
    private readonly PasswordBox _pwd;
    private readonly TextBlock _msg;
    /// <summary>
    /// Its children are swapped wholesale when the window moves from the login view to the license
    /// panel.
    /// </summary>
    private readonly StackPanel _root;

    /// <summary>
    /// While this stays zero, GateOpen returns false and neither shortcut path reacts.
    /// </summary>
    public static nint GateHwnd;
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    // Bàn phím mức thấp: bắt phím toàn hệ thống, phòng khi WPF class-handler không nhận được phím
    // (vẫn chỉ xử lý khi cửa sổ gate đang ở foreground).
    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    /// <summary>
    /// Passing WH_KEYBOARD_LL with thread id 0 installs a hook that sees keyboard input for the
    /// whole desktop, not just this process.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? lpModuleName);
    /// <summary>
    /// The high bit (0x8000) of the result means the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_KEYUP = 0x0101, WM_SYSKEYUP = 0x0105;
    private const int VK_CONTROL = 0x11, VK_SHIFT = 0x10, VK_MENU = 0x12;
    private const int VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LMENU = 0xA4, VK_RMENU = 0xA5;
    /// <summary>
    /// The delegate is kept in a static field so the garbage collector cannot reclaim it while
    /// native code still holds its function pointer.
    /// </summary>
    private static LowLevelKeyboardProc? _hookProc;
    private static nint _hook;
    /// <summary>
    /// Environment.TickCount64 values in milliseconds, used to debounce key auto-repeat for each
    /// chord separately.
    /// </summary>
    private static long _lastHookOpen;
    private static long _lastHookEmg;
    /// <summary>
    /// Modifier state tracked from the hook's own key-down and key-up messages.
    /// </summary>
    private static bool _ctrlDown, _shiftDown, _altDown;

    /// <summary>
    /// Example: if another application is in front, GetForegroundWindow returns its handle, the
    /// comparison fails, and both handlers ignore the chord.
    /// </summary>
    private static bool GateOpen()
    {
        var gate = GateHwnd;
        return gate != nint.Zero && GetForegroundWindow() == gate;
    }

    /// <summary>
    /// Letters 'A'..'Z' are numerically equal to their virtual-key codes (0x41–0x5A), so this one
    /// value works both as the hook's vk and as the offset for WPF's contiguous Key.A..Key.Z. For
    /// example, 'M' is 77, and Key.A + 12 gives Key.M.
    /// </summary>
    private static int EmergencyVk()
    {
        try { var c = ShopLicenseService.Instance.EmergencyLetter; return c is >= 'A' and <= 'Z' ? c : 'A'; }
        catch (Exception)
        {
            // Any failure reading the service falls back to A, so the chord still resolves to some
            // letter.
            return 'A';
        }
    }

    /// <summary>
    /// A UI-thread re-entrancy flag that stops a second emergency prompt while one is already
    /// showing.
    /// </summary>
    private static bool _emgOpen;

    /// <summary>Kích hoạt khẩn cấp (Ctrl + Shift + [chữ bí mật]): nhập mật khẩu riêng → kích
    /// hoạt tạm N ngày. Tách khỏi mở hộp cài đặt ẩn.</summary>
    public static async void TriggerEmergency(Window? owner)
    {
        // The finally block clears the flag on every exit, including early returns, so the next
        // chord works again.
        if (_emgOpen) return; // chống bắn chồng
        _emgOpen = true;
        try
        {
            var svc = ShopLicenseService.Instance;
            // A perpetual license makes temporary activation pointless, so the flow stops before
            // any password prompt.
            if (svc.Status.Kind == ShopStatusKind.Perpetual)
            {
                ToolsWindow.ShowFluentAlert(owner, "Kích hoạt tạm", "Đã có bản quyền vĩnh viễn",
                    "Máy đang có bản quyền vĩnh viễn — không cần kích hoạt tạm.", false);
                return;
            }
            if (!svc.EmergencyConfigured)
            {
                ToolsWindow.ShowFluentAlert(owner, "Kích hoạt tạm", "Chưa bật kích hoạt khẩn cấp",
                    "Kích hoạt khẩn cấp chưa được quản trị viên bật cho phiên bản này. "
                    + "Hãy kết nối Internet để kích hoạt bản quyền.", true);
                return;
            }
            // The remaining lock is rounded up to whole minutes: 61 s gives (61+59)/60 = 2, and 60
            // s gives 1.
            int wait = svc.EmergencyLockSeconds();
            if (wait > 0)
            {
                ToolsWindow.ShowFluentAlert(owner, "Kích hoạt tạm", "Đã khóa tạm",
                    "Nhập sai quá nhiều lần. Thử lại sau " + ((wait + 59) / 60) + " phút.", true);
                return;
            }
            int days = svc.EmergencyDays;
            var help = svc.EmergencyHelp;
            // The optional help text from the service is appended after a blank line only when it
            // is non-empty.
            var promptText = "Nhập mật khẩu để kích hoạt tạm " + days + " ngày."
                            + (string.IsNullOrEmpty(help) ? "" : "\n\n" + help);
            var pw = PromptPassword(owner, "EVVOVO — Kích hoạt tạm", promptText);
            // Null means the dialog was cancelled or closed; an empty string still goes on to
            // verification.
            if (pw is null) return;
            // Verification runs on the thread pool, and ConfigureAwait(true) resumes on the UI
            // thread so the alerts and service calls below run on the dispatcher.
            var ok = await System.Threading.Tasks.Task.Run(() => svc.VerifyEmergencyPassword(pw)).ConfigureAwait(true);
            if (!ok)
            {
                // Recording the wrong attempt lets EmergencyLockSeconds report a lock on later
                // tries.
                svc.EmergencyNoteWrong();
                ToolsWindow.ShowFluentAlert(owner, "Kích hoạt tạm", "Sai mật khẩu", "Mật khẩu không đúng.", true);
                return;
            }
            // The success is recorded before the grant, using the same day count that was shown in
            // the prompt.
            svc.EmergencyNoteOk();
            svc.GrantEmergencyDays(days);
            ToolsWindow.ShowFluentAlert(owner, "Kích hoạt tạm", "Thành công",
                "Đã kích hoạt tạm " + days + " ngày cho máy này.", false);
        }
        catch (Exception ex) { Diag.Silent("HiddenAdmin.Emergency", ex); }
        finally { _emgOpen = false; }
    }

    /// <summary>Hộp nhập mật khẩu 1 ô (dialog nhỏ, Fluent đơn giản).</summary>
    private static string? PromptPassword(Window? owner, string title, string prompt)
    {
        // Builds a small modal dialog in code; it returns the typed text only when the activate
        // button closes it.
        var win = new Window
        {
            Title = title, Width = 400, SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStyle = System.Windows.WindowStyle.ToolWindow, Topmost = true, ShowInTaskbar = false
        };
        // An owner is attached only if it is visible; otherwise the dialog stays centered on
        // screen and topmost with no owner.
        try { if (owner is not null && owner.IsVisible) win.Owner = owner; } catch (Exception) { }
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });
        var pb = new PasswordBox { Padding = new Thickness(6), FontSize = 15 };
        root.Children.Add(pb);
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        // The click handler writes to this captured local before closing, so the value is ready
        // once ShowDialog returns.
        string? result = null;
        var ok = new Button { Content = "Kích hoạt", Padding = new Thickness(16, 6, 16, 6), IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Hủy", Padding = new Thickness(16, 6, 16, 6), IsCancel = true };
        // Setting DialogResult to true closes the modal. The IsCancel button or the close box
        // leaves ShowDialog returning something other than true, and the method then returns null.
        ok.Click += (_, _) => { result = pb.Password; win.DialogResult = true; };
        bar.Children.Add(ok);
        bar.Children.Add(cancel);
        root.Children.Add(bar);
        win.Content = root;
        pb.Loaded += (_, _) => pb.Focus();
        bool done = false;
        // An exception from ShowDialog is swallowed, so done stays false and the caller sees a
        // cancel.
        try { done = win.ShowDialog() == true; } catch (Exception) { }
        return done ? result : null;
    }

    /// <summary>Phím tắt: Ctrl+Shift+Q mở hộp cài đặt ẩn; Ctrl+Shift+[chữ bí mật riêng cho
    /// phiên bản] = kích hoạt tạm khẩn cấp. Chỉ có hiệu lực khi cửa sổ gate đang ở foreground.</summary>
    public static void RegisterHotkey()
    {
        // Makes the method idempotent; a second call adds neither another class handler nor
        // another hook.
        if (_registered) return;
        _registered = true;
        // Chỉ xử lý khi cửa sổ gate đang ở foreground (xem GateOpen).
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(delegate (object sender, KeyEventArgs e)
            {
                // Ctrl and Shift must both be held and Alt must be released; other modifiers are
                // not examined.
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift)
                    && (Keyboard.Modifiers & ModifierKeys.Alt) == 0
                    && GateOpen())
                {
                    // Marking the event Handled stops the key from reaching the focused control;
                    // sender is the window that received the key, and it becomes the owner.
                    if (e.Key == Key.Q) { e.Handled = true; Open(sender as Window); return; }
                    int emg = EmergencyVk();
                    // Example: with emergency letter 'K', emg - 'A' is 10 and Key.A + 10 equals
                    // Key.K.
                    if (e.Key == Key.A + (emg - 'A')) { e.Handled = true; TriggerEmergency(sender as Window); }
                }
            }));
        // Hook bàn phím mức thấp cho trường hợp WPF không nhận được phím.
        try
        {
            // The delegate is stored before being handed to native code, so the field keeps it
            // alive.
            _hookProc = HookCallback;
            // GetModuleHandle(null) returns this executable's module handle; a failed install
            // returns zero instead of throwing, and _hook then stays zero.
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
        }
        catch (Exception ex) { Diag.Silent("HiddenAdmin.KbHook", ex); }
    }

    /// <summary>
    /// Called for every keyboard event on the desktop. Returning nonzero swallows the key; every
    /// other path passes it on through CallNextHookEx.
    /// </summary>
    private static nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        try
        {
            // When nCode is negative the event must be passed on untouched, so all processing is
            // skipped.
            if (nCode >= 0)
            {
                int msg = wParam.ToInt32();
                // vkCode is the first field of KBDLLHOOKSTRUCT, so reading an Int32 at lParam gets
                // it.
                int vk = Marshal.ReadInt32(lParam); // KBDLLHOOKSTRUCT.vkCode
                bool isDown = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
                bool isUp = msg == WM_KEYUP || msg == WM_SYSKEYUP;
                if (isDown || isUp)
                {
                    // Left, right and generic codes for a modifier all update the same flag: true
                    // on key-down, false on key-up.
                    switch (vk)
                    {
                        case VK_CONTROL or VK_LCONTROL or VK_RCONTROL: _ctrlDown = isDown; break;
                        case VK_SHIFT or VK_LSHIFT or VK_RSHIFT: _shiftDown = isDown; break;
                        case VK_MENU or VK_LMENU or VK_RMENU: _altDown = isDown; break;
                    }
                }
                if (isDown && GateOpen())
                {
                    // The tracked flag is combined with the live async state, so a modifier
                    // pressed before the hook saw it still counts.
                    bool ctrl = _ctrlDown || (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
                    bool shift = _shiftDown || (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
                    bool alt = _altDown || (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
                    if (vk == (int)VK_Q && ctrl && shift && !alt)
                    {
                        long now = Environment.TickCount64;
                        // Auto-repeat key-downs that arrive within 400 ms do not open the window
                        // again, but they are still swallowed.
                        if (now - _lastHookOpen > 400)
                        {
                            _lastHookOpen = now;
                            // The hook callback runs outside WPF input routing, so Open is queued
                            // on the application dispatcher; MainWindow becomes the owner when any
                            // window exists.
                            var disp = System.Windows.Application.Current?.Dispatcher;
                            Action act = () => Open(System.Windows.Application.Current?.Windows.Count > 0 ? System.Windows.Application.Current.MainWindow : null);
                            if (disp is not null) disp.BeginInvoke(act, System.Windows.Threading.DispatcherPriority.Normal);
                            else act();
                        }
                        // Swallowing Q also stops the WPF class handler from seeing the same
                        // press, which would otherwise call Open a second time.
                        return new nint(1); // nuốt phím
                    }
                    // The same pattern is used for the emergency letter, with a longer 600 ms
                    // debounce window.
                    if (vk == EmergencyVk() && ctrl && shift && !alt)
                    {
                        long now = Environment.TickCount64;
                        if (now - _lastHookEmg > 600)
                        {
                            _lastHookEmg = now;
                            var disp = System.Windows.Application.Current?.Dispatcher;
                            Action act = () => TriggerEmergency(System.Windows.Application.Current?.Windows.Count > 0 ? System.Windows.Application.Current.MainWindow : null);
                            if (disp is not null) disp.BeginInvoke(act, System.Windows.Threading.DispatcherPriority.Normal);
                            else act();
                        }
                        return new nint(1);
                    }
                }
            }
        }
        catch (Exception ex) { Diag.Silent("HiddenAdmin.HookCb", ex); }
        // Keys that match neither chord, and any exception, end here so other hooks and
        // applications still receive them.
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Creates and shows the settings window, or brings the existing one forward.
    /// </summary>
    private static void Open(Window? owner)
    {
        // Đã có cửa sổ ẩn đang mở thì chỉ focus cái sẵn — không tạo thêm cửa sổ trùng.
        if (_open is not null)
        {
            // Activation errors are ignored; the existing window stays as it is.
            try { _open.Activate(); } catch (Exception) { }
            return;
        }
        // Gắn owner khi cửa sổ chủ đã tải xong để đóng/thu nhỏ cửa sổ chủ thì cửa sổ ẩn
        // đi kèm; không có owner thì canh giữa màn hình.
        var w = new HiddenAdminWindow();
        bool ownerSet = false;
        try
        {
            // The owner must already be loaded, and another settings window is never used as an
            // owner.
            if (owner is { IsLoaded: true } && owner is not HiddenAdminWindow) { w.Owner = owner; ownerSet = true; }
        }
        catch (Exception) { }
        if (!ownerSet)
        {
            // Without an owner, the CenterOwner value set in the constructor cannot apply, so the
            // window is centered on screen instead.
            try { w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen; w.ShowInTaskbar = false; }
            catch (Exception) { }
        }
        _open = w;
        // Clearing the slot on close lets the next chord create a fresh window with a fresh login
        // view.
        w.Closed += (_, _) => _open = null;
        // Show is non-modal, so the key handler that called Open returns right away.
        w.Show();
        try
        {
            // Bật Topmost tạm để cửa sổ nổi lên trên (vượt foreground lock của Windows),
            // rồi tắt khi rảnh để không che các cửa sổ khác.
            w.Topmost = true;
            // Activate runs while Topmost is still true, which helps the window come to the front.
            w.Activate();
            // Topmost is turned off at ApplicationIdle priority, after the pending show and
            // activation work has been processed.
            w.Dispatcher.BeginInvoke(new Action(() => { try { w.Topmost = false; } catch (Exception) { } }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch (Exception) { }
    }

    // ── Giao diện tối giản: một ô mật khẩu + vài nút ───────────────────
    private HiddenAdminWindow()
    {
        // Fields are created before ShowLogin, which adds _pwd and _msg to _root.
        _pwd = new PasswordBox { MinWidth = 220, Padding = new Thickness(6, 4, 6, 4) };
        _msg = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        _root = new StackPanel { Margin = new Thickness(20) };
        Title = "EVVOVO — Cài đặt ẩn";
        Width = 560;
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        // This default applies only when Open attached an owner; otherwise Open overrides it.
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false; // không lộ trên thanh tác vụ
        // Dynamic resource references, so the brushes follow the application's theme dictionaries
        // if they change.
        SetResourceReference(BackgroundProperty, "WindowBgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        Content = _root;
        ShowLogin();
    }

    /// <summary>
    /// Clears _root and rebuilds the login row around the shared _pwd and _msg controls.
    /// </summary>
    private void ShowLogin()
    {
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = "Cài đặt ẩn (chủ cửa hàng)", FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        // Mật khẩu trên MỘT dòng; "Mở" để Enter (IsDefault) kích hoạt.
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "Mật khẩu:", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        row.Children.Add(_pwd);
        var ok = new Button { Content = "Mở", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        // The button is passed in so TryLoginAsync can disable it while the hash is being
        // computed.
        ok.Click += async (_, _) => await TryLoginAsync(ok);
        row.Children.Add(ok);
        _root.Children.Add(row);
        _root.Children.Add(_msg);
        // Focus is set once the window has loaded, since focusing before that would have no
        // effect.
        Loaded += (_, _) => _pwd.Focus();
    }

    private async System.Threading.Tasks.Task TryLoginAsync(Button ok)
    {
        // The lock is checked before the password is read. Example: 3.2 minutes remaining is shown
        // as 4.
        if (DateTime.UtcNow < _lockedUntil)
        {
            _msg.Text = "Sai quá nhiều lần — thử lại sau " + Math.Ceiling((_lockedUntil - DateTime.UtcNow).TotalMinutes) + " phút.";
            return;
        }
        // The password is copied and the box cleared, so every attempt needs a fresh entry.
        var pwd = _pwd.Password ?? "";
        _pwd.Clear();
        ok.IsEnabled = false;
        _msg.Text = "Đang kiểm tra…";
        bool valid = await System.Threading.Tasks.Task.Run(() =>
        {
            // Derives 32 bytes with PBKDF2-HMAC-SHA256 from the UTF-8 password bytes, Salt and
            // Iterations.
            using var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pwd), Salt, Iterations, HashAlgorithmName.SHA256);
            var hash = derive.GetBytes(32);
            // FixedTimeEquals takes the same time no matter where the first differing byte is.
            return CryptographicOperations.FixedTimeEquals(hash, Expected); // so sánh không lộ thời gian
        });
        ok.IsEnabled = true;
        if (!valid)
        {
            _fails++;
            // Failures 1–4 only show a message. The fifth sets a five-minute lock and resets the
            // count, so another five wrong tries are needed after the lock ends.
            if (_fails >= 5) { _lockedUntil = DateTime.UtcNow.AddMinutes(5); _fails = 0; }
            _msg.Text = "Sai mật khẩu.";
            Diag.Log("HiddenAdmin", "Warn", "Sai mật khẩu cài đặt ẩn.");
            return;
        }
        _fails = 0;
        // Success resets the counter and replaces the login view with the license panel.
        ShowPanel();
    }

    /// <summary>
    /// Builds the license panel; each button acts through ShopLicenseService and then refreshes the
    /// read-only info box from SafeInfo.
    /// </summary>
    private void ShowPanel()
    {
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = "Bản quyền trên máy này", FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        var info = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"), FontSize = 12.5,
            Padding = new Thickness(8), MinHeight = 190,
            Text = SafeInfo()
        };
        _root.Children.Add(info);

        var row = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var recheck = new Button { Content = "Kiểm tra lại ngay", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8) };
        // The button is disabled during the activation attempt and restored afterward, even if the
        // attempt throws, and then the info is refreshed.
        recheck.Click += async (_, _) =>
        {
            recheck.IsEnabled = false;
            recheck.Content = "Đang kiểm tra…";
            try { await ShopLicenseService.Instance.TryActivateNowAsync(); }
            catch (Exception ex) { Diag.Silent("HiddenAdmin.Recheck", ex); }
            recheck.IsEnabled = true;
            recheck.Content = "Kiểm tra lại ngay";
            info.Text = SafeInfo();
        };
        var wifi = new Button { Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8) };
        wifi.Content = ShopLicenseService.Instance.WifiSuppressed
            ? "Bật lại bản quyền mạng + Ghost"
            : "Tạm tắt mạng + Ghost (chỉ chừa tài khoản)";
        wifi.Click += async (_, _) =>
        {
            // The target state is the inverse of what the service reports right now.
            bool newVal = !ShopLicenseService.Instance.WifiSuppressed;
            wifi.IsEnabled = false;
            wifi.Content = "Đang áp dụng…";
            try
            {
                ShopLicenseService.Instance.SetWifiSuppressed(newVal);
                // Chờ một lúc cho thay đổi được áp dụng trước khi đọc lại trạng thái.
                await System.Threading.Tasks.Task.Delay(2500);
            }
            catch (Exception ex) { Diag.Silent("HiddenAdmin.WifiToggle", ex); }
            wifi.IsEnabled = true;
            // The label is read back from the service rather than taken from newVal, so it shows
            // the state that actually applied.
            wifi.Content = ShopLicenseService.Instance.WifiSuppressed
                ? "Bật lại bản quyền mạng + Ghost"
                : "Tạm tắt mạng + Ghost (chỉ chừa tài khoản)";
            info.Text = SafeInfo();
        };
        var reset = new Button
        {
            Content = "Xóa bản quyền trên máy này",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 8)
        };
        reset.Click += (_, _) =>
        {
            // The destructive ResetAll runs only if the owner confirms this dialog.
            bool go = ToolsWindow.ShowFluentConfirm(this,
                "Xóa TOÀN BỘ bản quyền trên máy này?",
                "Đưa máy về như MỚI CÀI (xóa cả key vĩnh viễn)",
                "Xóa sạch: lease, KEY vĩnh viễn, chính sách, dấu dùng thử và "
                + "ghost/tối cao/tạm — ở mọi nơi lưu (file + registry + nơi ẩn).\n"
                + "Mọi tính năng cần bản quyền sẽ khóa lại cho tới khi kích "
                + "hoạt lại.\n"
                + "Máy cũng được đăng xuất tài khoản: không tự nhận lại quyền, "
                + "chỉ đăng nhập lại hoặc nhập KEY mới mở lại.\n"
                + "Lưu ý: máy vẫn chiếm 1 chỗ trong tài khoản cho tới khi gỡ "
                + "ở trang tài khoản.",
                "Xóa toàn bộ", true, MessageBoxButton.YesNo, null);
            if (!go) return;
            ShopLicenseService.Instance.ResetAll();
            info.Text = SafeInfo();
        };
        // IsCancel lets Esc close the panel as well as the click.
        var closeBtn = new Button { Content = "Đóng", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 0, 8), IsCancel = true };
        closeBtn.Click += (_, _) => Close();
        row.Children.Add(recheck);
        row.Children.Add(wifi);
        row.Children.Add(reset);
        row.Children.Add(closeBtn);
        _root.Children.Add(row);
    }

    /// <summary>
    /// Any exception from DebugInfo is logged and replaced by a fixed message, so building or
    /// refreshing the panel is not interrupted by a failed read.
    /// </summary>
    private static string SafeInfo()
    {
        try { return ShopLicenseService.Instance.DebugInfo(); }
        catch (Exception ex) { Diag.Silent("HiddenAdmin.Info", ex); return "Không đọc được trạng thái bản quyền."; }
    }
}
