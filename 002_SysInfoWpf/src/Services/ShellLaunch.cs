/*
 * Opens URLs, files, folders and executables through the Windows shell. When the app is not
 * elevated, each public method uses ShellExecute through Process.Start. When it is elevated, the
 * request goes to the desktop Explorer window over COM instead: ShellWindows, then the top-level
 * browser, the active view, the background dispatch object, and finally Application.ShellExecute.
 * For existing files and http/https URLs it first reads the associated open command from the
 * registry with AssocQueryString and runs that exe, falling back to passing the raw target to the
 * shell. A timeout on the STA worker counts as success and ends all further attempts, so a second
 * COM request is never sent while the first may still be running.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SysInfoWpf.Services;

public static class ShellLaunch
{
    /// <summary>
    /// Passed as the last (show-command) argument to Shell.ShellExecute in DesktopShellExecuteSta.
    /// </summary>
    private const int SW_SHOWNORMAL = 1;
    private const int ASSOCSTR_COMMAND = 1;
    /// <summary>
    /// Used only to put the ProgId in the log message when a scheme has no open command.
    /// </summary>
    private const int ASSOCSTR_PROGID = 20;
    private const int ASSOCF_NOTRUNCATE = 0x00000020;
    private const int ASSOCF_IS_PROTOCOL = 0x00001000;                  // arg = scheme ("http"), không phải ".x"
    private const int SWC_DESKTOP = 0x00000008;
    private const int SWFO_NEEDDISPATCH = 0x00000001;                   // trả IDispatch
    private const uint SVGIO_BACKGROUND = 0x00000000;

    /// <summary>
    /// Called twice by AssocQuery and AssocQueryFile: once with a null buffer so pcchOut receives
    /// the needed length, then with a buffer of that size. A return of 0 means success.
    /// </summary>
    [DllImport("shlwapi.dll", EntryPoint = "AssocQueryStringW", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryStringW(int flags, int str, string pszAssoc, string? pszExtra, StringBuilder? pszOut, ref uint pcchOut);

    // ---------- Bên ngoài ----------

    /// <summary>URL, đường dẫn hoặc tệp .exe: chạy hoặc mở đúng ở quyền của app.</summary>
    public static bool Open(string target)
    {
        // Normalize yields null for blank input or a non-http(s) URI scheme, so nothing is
        // launched and false is returned. Otherwise Launch gets the target with no arguments.
        var t = Normalize(target);
        return t != null && Launch(t, "", $"Mở: {t}");
    }

    /// <summary>Chạy .exe ở quyền người dùng thường; khi app là admin thì ủy quyền cho shell desktop.</summary>
    public static bool RunAsUser(string exe, string args)
    {
        // Quotes are stripped before the checks, so "\"C:\\a b\\x.exe\"" is tested as C:\a
        // b\x.exe. Anything not ending in .exe or not existing returns false without a launch.
        var e = (exe ?? "").Replace("\"", "").Trim();
        if (e.Length == 0 || !e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(e)) return false;
        if (!ElevationService.IsElevated) return StartNormal(e, args, $"Mở: {e}");
        // True when the desktop shell ran the command or did not answer in time. Unlike Launch
        // there is no association or second attempt here.
        return TryDesktopShellExecute(e, args ?? "", out var timedOut) | timedOut;
    }

    /// <summary>Mở thư mục bằng File Explorer (ở đúng quyền của app).</summary>
    public static bool OpenFolder(string path)
    {
        var p = (path ?? "").Replace("\"", "").Trim();
        if (p.Length == 0) return false;
        // Unelevated, the folder is quoted as explorer.exe's argument. Elevated, the folder itself
        // goes to Launch, where File.Exists is false for a directory, so the association step is
        // skipped and the path goes straight to the desktop shell.
        if (!ElevationService.IsElevated) return StartNormal("explorer.exe", $"\"{p}\"", $"Mở thư mục: {p}");
        return Launch(p, "", $"Mở thư mục: {p}");
    }

    /// <summary>Hiện tệp trong Explorer và chọn sẵn (/select). Chỉ hiện — không chạy.</summary>
    public static bool SelectInExplorer(string file)
    {
        var f = (file ?? "").Replace("\"", "").Trim();
        if (f.Length == 0) return false;
        // Explorer's /select switch; the path is quoted so spaces survive argument splitting.
        var args = $"/select,\"{f}\"";
        if (!ElevationService.IsElevated) return StartNormal("explorer.exe", args, $"Chọn tệp trong Explorer: {f}");
        // Same result as returning the expression: true on success or on a timeout.
        if (TryDesktopShellExecute("explorer.exe", args, out var timedOut) | timedOut) return true;
        return false;
    }

    /// <summary>
    /// Absolute non-file URIs pass only as http/https, returned in canonical AbsoluteUri form. Any
    /// other scheme is logged and rejected. Relative paths and drive paths (which parse as file
    /// URIs, e.g. C:\x) are returned with quotes removed.
    /// </summary>
    private static string? Normalize(string? target)
    {
        var t = (target ?? "").Trim();
        if (t.Length == 0) return null;
        if (Uri.TryCreate(t, UriKind.Absolute, out var u) && !u.IsFile)
        {
            if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) return u.AbsoluteUri;
            Diag.Silent($"ShellLaunch: từ chối scheme không an toàn '{u.Scheme}'", null);
            return null;
        }
        return t.Replace("\"", "");
    }

    /// <summary>
    /// Repeats Normalize's scheme test so Launch can route web URLs separately from paths.
    /// </summary>
    private static bool IsWebUrl(string t) =>
        Uri.TryCreate(t, UriKind.Absolute, out var u) && !u.IsFile
        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);   // Normalize chỉ cho http/https

    /// <summary>
    /// Order when elevated: web URL goes to LaunchUrlElevated. An existing file with no args goes
    /// to its resolved default app through the desktop shell. Otherwise the raw target and args go
    /// to the desktop shell. An elevated call never falls back to StartNormal.
    /// </summary>
    private static bool Launch(string target, string args, string what)
    {
        if (!ElevationService.IsElevated) return StartNormal(target, args, what);
        if (IsWebUrl(target)) return LaunchUrlElevated(target, what);
        bool timedOut;
        // Empty args is required because the resolved command builds its own argument list from
        // the file path.
        if (string.IsNullOrEmpty(args) && File.Exists(target)
            && TryResolveFileCommand(target, out var exe, out var cmdArgs))
        {
            if (TryDesktopShellExecute(exe, cmdArgs, out timedOut)) { Diag.Silent($"ShellLaunch: mở tệp bằng ứng dụng mặc định qua shell desktop ({Path.GetFileName(exe)})", null); return true; }
            if (timedOut) return true; // shell bận — KHÔNG đẻ thêm một lệnh COM thứ hai
        }
        // Reached for folders, files with no usable association, targets with arguments, and when
        // the association attempt failed without timing out.
        if (TryDesktopShellExecute(target, args, out timedOut)) return true;
        if (timedOut) return true;
        Diag.Silent($"ShellLaunch: không có shell desktop quyền thường, không mở bằng quyền admin ({what})", null);
        return false;
    }

    /// <summary>Chạy qua ShellExecute (UseShellExecute=true + verb mặc định) ở quyền của app.</summary>
    private static bool StartNormal(string file, string args, string what)
    {
        try
        {
            // UseShellExecute lets documents, folders and URLs open through their associations,
            // not just executables.
            var psi = new ProcessStartInfo(file) { UseShellExecute = true };
            if (!string.IsNullOrEmpty(args)) psi.Arguments = args;
            // Process.Start can return null when no new process is started; otherwise the handle
            // is disposed right away without waiting on the process.
            Process.Start(psi)?.Dispose();
            return true;
        }
        catch (Exception ex) { Diag.Silent($"ShellLaunch: không mở được ({what})", ex); return false; }
    }

    /// <summary>Mở URL khi app là admin: ủy quyền cho shell desktop ở quyền thường.</summary>
    private static bool LaunchUrlElevated(string url, string what)
    {
        // 1) Trình duyệt mặc định (lệnh đọc từ liên kết protocol) chạy qua shell desktop.
        if (TryResolveBrowserCommand(url, out var browser, out var bargs))
        {
            // On failure without a timeout, execution falls through to step 2 and tries the URL
            // itself.
            if (TryDesktopShellExecute(browser, bargs, out var timedOutB))
            { Diag.Silent($"ShellLaunch: mở URL bằng trình duyệt mặc định qua shell desktop ({Path.GetFileName(browser)})", null); return true; }
            if (timedOutB) return true; // shell bận — KHÔNG đẻ lệnh thứ hai
            Diag.Silent($"ShellLaunch: shell desktop không chạy được trình duyệt {browser} → thử ShellExecute URL qua shell ({what})", null);
        }
        // 2) Ủy quyền cho cửa sổ Explorer desktop: Explorer khởi chạy ứng dụng URL theo protocol handler mặc định.
        if (TryDesktopShellExecute(url, "", out var timedOut))
        { Diag.Silent($"ShellLaunch: mở URL bằng IShellDispatch2.ShellExecute(url) ({what})", null); return true; }
        // A timeout here also returns true, so no further COM call is made.
        if (timedOut) return true; // Explorer bận — KHÔNG đẻ lệnh thứ hai
        Diag.Silent($"ShellLaunch: không có shell desktop quyền thường, không mở URL bằng quyền admin ({what})", null);
        return false;
    }

    /// <summary>
    /// Lệnh của trình duyệt mặc định cho URL http/https, đọc từ liên kết protocol trong registry.
    /// Trả <c>false</c> nếu URL có ký tự không an toàn hoặc lệnh không phải một <c>.exe</c> tuyệt đối dùng được.
    /// </summary>
    internal static bool TryResolveBrowserCommand(string url, out string exe, out string args)
    {
        // Outputs are nulled first, so every false return leaves both null.
        exe = null!; args = null!;
        try
        {
            // The scheme is checked again because this internal method can be called without going
            // through Normalize.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return false;
            var abs = u.AbsoluteUri;
            // abs is spliced into a command line, so a quote, whitespace or control character
            // would change how that line splits into arguments. Such URLs make the method return
            // false and the caller passes the URL to the shell instead.
            foreach (var ch in abs)
                if (ch == '"' || char.IsWhiteSpace(ch) || char.IsControl(ch))
                { Diag.Silent("ShellLaunch: URL có ký tự không an toàn, bỏ qua lệnh trình duyệt", null); return false; }

            // ASSOCF_IS_PROTOCOL in AssocQuery makes the scheme name ("https") the key, asking for
            // its "open" command.
            var cmd = AssocQuery(u.Scheme, ASSOCSTR_COMMAND);
            if (string.IsNullOrWhiteSpace(cmd)) { Diag.Silent($"ShellLaunch: AssocQueryString({u.Scheme}) không có lệnh (ProgId={AssocQuery(u.Scheme, ASSOCSTR_PROGID)})", null); return false; }
            // Expands variables such as %ProgramFiles% that may appear in the stored command.
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());

            string exePath, tail;
            // Quoted form: "\"C:\\B\\b.exe\" --x \"%1\"" gives exePath C:\B\b.exe and tail  --x
            // "%1". Unquoted form is cut after the first .exe: C:\B\b.exe -url "%1" gives
            // C:\B\b.exe and tail  -url "%1". A missing closing quote or no .exe returns false.
            if (cmd.StartsWith("\""))
            {
                var close = cmd.IndexOf('"', 1);
                if (close < 0) return false;
                exePath = cmd.Substring(1, close - 1);
                tail = cmd.Substring(close + 1);
            }
            else
            {
                var idx = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return false;
                exePath = cmd.Substring(0, idx + 4);
                tail = cmd.Substring(idx + 4);
            }
            exePath = exePath.Trim();
            var cmdBase = Path.GetFileName(exePath);
            // Only a rooted, existing .exe is accepted. OpenWith, rundll32 and explorer are
            // refused by name, which sends the caller to its shell fallback.
            if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !Path.IsPathRooted(exePath) || !File.Exists(exePath)
                || cmdBase.Equals("OpenWith.exe", StringComparison.OrdinalIgnoreCase)
                || cmdBase.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase)
                || cmdBase.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            { Diag.Silent($"ShellLaunch: lệnh trình duyệt không dùng được: {cmd}", null); return false; }

            // Thay các marker tham số (%1 / %L / %l) bằng URL; không có marker thì nối URL vào cuối.
            tail = tail.Trim().Replace("%*", "");
            // Markers are replaced with the bare URL, so a template's own quotes ("%1") stay
            // around it. A bare %1 gives an unquoted URL, which holds because abs has no
            // whitespace.
            bool replaced = false;
            foreach (var token in new[] { "%1", "%L", "%l" })
            {
                if (tail.Contains(token)) { tail = tail.Replace(token, abs); replaced = true; }
            }
            if (!replaced) tail = (tail.Length > 0 ? tail + " " : "") + "\"" + abs + "\"";

            exe = exePath;
            args = tail.Trim();
            return true;
        }
        catch (Exception ex) { Diag.Silent("ShellLaunch: không xác định được trình duyệt mặc định", ex); return false; }
    }

    /// <summary>
    /// Lệnh mở mặc định cho phần mở rộng của tệp, đọc từ liên kết trong registry.
    /// Trả <c>false</c> nếu lệnh không phải một <c>.exe</c> tuyệt đối dùng được.
    /// </summary>
    internal static bool TryResolveFileCommand(string path, out string exe, out string args)
    {
        exe = null!; args = null!;
        try
        {
            // A relative path becomes absolute. A path containing a quote is rejected because it
            // would break the quoting added below.
            var full = Path.GetFullPath(path);
            var ext = Path.GetExtension(full);
            if (string.IsNullOrEmpty(ext) || full.IndexOf('"') >= 0) return false;
            // The lookup is by extension with the "open" verb.
            var cmd = AssocQueryFile(ext);
            if (string.IsNullOrWhiteSpace(cmd)) return false;
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());

            string exePath, tail;
            if (cmd.StartsWith("\""))
            {
                var close = cmd.IndexOf('"', 1);
                if (close < 0) return false;
                exePath = cmd.Substring(1, close - 1);
                tail = cmd.Substring(close + 1);
            }
            else
            {
                var idx = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return false;
                exePath = cmd.Substring(0, idx + 4);
                tail = cmd.Substring(idx + 4);
            }
            exePath = exePath.Trim();
            var cmdBase = Path.GetFileName(exePath);
            if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !Path.IsPathRooted(exePath) || !File.Exists(exePath)
                || cmdBase.Equals("OpenWith.exe", StringComparison.OrdinalIgnoreCase)
                || cmdBase.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase)
                || cmdBase.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
                return false;

            // Thay mọi parameter path markers (%1 / %L / %l) bằng chính tệp tuyệt đối đã kiểm tra.
            tail = tail.Trim().Replace("%*", "");
            bool replaced = false;
            // Quoted markers are replaced first with the quoted full path. If the bare pass ran
            // first, "%1" would become ""C:\..."" with doubled quotes.
            foreach (var token in new[] { "\"%1\"", "\"%L\"", "\"%l\"" })
            {
                if (tail.Contains(token)) { tail = tail.Replace(token, "\"" + full + "\""); replaced = true; }
            }
            // A bare marker gets a quoted path, except when the tail contains --single-argument;
            // then the path is inserted unquoted, e.g. --single-argument C:\d\a b.txt.
            foreach (var token in new[] { "%1", "%L", "%l" })
            {
                if (tail.Contains(token))
                {
                    tail = tail.Replace(token, tail.Contains("--single-argument") ? full : "\"" + full + "\"");
                    replaced = true;
                }
            }
            // No marker: the quoted path is appended, e.g. tail "" becomes "C:\d\a.txt".
            if (!replaced) tail = (tail.Length > 0 ? tail + " " : "") + "\"" + full + "\"";

            exe = exePath;
            args = tail.Trim();
            return true;
        }
        catch (Exception ex) { Diag.Silent("ShellLaunch: không xác định được ứng dụng mở tệp", ex); return false; }
    }

    /// <summary>
    /// The first call's return value is ignored; only the length it writes is used. A length of 0
    /// or over 32768 characters yields null, as does a nonzero result from the second call.
    /// </summary>
    private static string? AssocQueryFile(string ext)
    {
        try
        {
            uint len = 0;
            AssocQueryStringW(ASSOCF_NOTRUNCATE, ASSOCSTR_COMMAND, ext, "open", null, ref len);
            if (len == 0 || len > 32768) return null;
            var sb = new StringBuilder((int)len);
            return AssocQueryStringW(ASSOCF_NOTRUNCATE, ASSOCSTR_COMMAND, ext, "open", sb, ref len) == 0 ? sb.ToString() : null;
        }
        catch (Exception ex) { Diag.Silent("ShellLaunch: AssocQueryString(tệp) lỗi", ex); return null; }
    }

    /// <summary>
    /// Same two-call pattern as AssocQueryFile; str chooses between the command string and the
    /// ProgId.
    /// </summary>
    private static string? AssocQuery(string assoc, int str)
    {
        try
        {
            const int flags = ASSOCF_NOTRUNCATE | ASSOCF_IS_PROTOCOL;
            uint len = 0;
            AssocQueryStringW(flags, str, assoc, "open", null, ref len);
            if (len == 0 || len > 32768) return null;
            var sb = new StringBuilder((int)len);
            return AssocQueryStringW(flags, str, assoc, "open", sb, ref len) == 0 ? sb.ToString() : null;
        }
        catch (Exception ex) { Diag.Silent("ShellLaunch: AssocQueryString lỗi", ex); return null; }
    }

    /// <summary>
    /// Ủy quyền cho cửa sổ shell (explorer) ở quyền thường chạy lệnh.
    /// </summary>
    /// <param name="timedOut">true = đã gọi shell nhưng KHÔNG trả lời trong thời hạn. Lúc đó lệnh COM có
    /// thể vẫn đang chạy — KHÔNG được gọi ShellExecute lần nữa.</param>
    private static bool TryDesktopShellExecute(string file, string args, out bool timedOut)
    {
        // Set to true only when the worker thread misses the 10-second join.
        timedOut = false;
        // COM UI đồng bộ đòi STA (chạy trên luồng UI đã là STA — nhanh hơn);
        // nền/ThreadPool thì bắt buộc dựng luồng STA riêng, hạn 10s cho shell hoạt động chậm.
        bool ok = false;
        Exception? err = null;
        // The local function captures ok and err, so COM exceptions are stored and logged instead
        // of escaping the worker thread.
        void Work()
        {
            try { ok = DesktopShellExecuteSta(file, args ?? ""); }
            catch (Exception e) { err = e; }
        }
        var apt = Thread.CurrentThread.GetApartmentState();
        // On an STA caller the work runs inline with no timeout; the caller blocks until the COM
        // calls return.
        if (apt == ApartmentState.STA)
            Work();
        else
        {
            // A background thread does not keep the process alive if a hung shell call never
            // returns.
            var th = new Thread(Work) { IsBackground = true, Name = "ShellLaunch" };
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            // On timeout the thread keeps running; its later ok or err is never read.
            if (!th.Join(TimeSpan.FromSeconds(10)))
            {
                timedOut = true;
                Diag.Silent($"ShellLaunch: shell desktop không phản hồi sau 10 giây ({file})", null);
                return false;
            }
        }
        // After an error ok is still false, so the caller sees a plain failure.
        if (err != null) Diag.Silent($"ShellLaunch: IShellDispatch2.ShellExecute thất bại ({file})", err);
        return ok;
    }

    /// <summary>
    /// Each step returns false on a null result or a negative HRESULT. The finally block releases
    /// every COM object obtained, in reverse order, on all exit paths.
    /// </summary>
    private static bool DesktopShellExecuteSta(string file, string args)
    {
        object? sw = null, found = null;
        object? browserObj = null; IShellView? shellView = null;
        object? dispatch = null; object? shellApp = null;
        try
        {
            var swType = Type.GetTypeFromCLSID(CLSID_ShellWindows, throwOnError: false);
            if (swType == null) return false;
            sw = Activator.CreateInstance(swType);
            var shellWindows = (IShellWindows)sw!;
            object loc = CSIDL_DESKTOP_VARIANT();
            object? root = null;
            // A null root and SWFO_NEEDDISPATCH make the desktop window come back as an IDispatch;
            // the window handle is discarded.
            found = shellWindows.FindWindowSW(ref loc, ref root, SWC_DESKTOP, out _, SWFO_NEEDDISPATCH);
            if (found == null) return false;                                        // không thấy Explorer desktop
            var svc = SID_STopLevelBrowser; var bIid = typeof(IShellBrowser).GUID;
            if (((IComServiceProvider)found).QueryService(ref svc, ref bIid, out browserObj) < 0 || browserObj == null) return false;
            var shellBrowser = (IShellBrowser)browserObj;
            if (shellBrowser.QueryActiveShellView(out shellView) < 0 || shellView == null) return false;
            var iidDisp = IID_IDispatch;
            if (shellView.GetItemObject(SVGIO_BACKGROUND, ref iidDisp, out dispatch) < 0 || dispatch == null) return false;
            // Application → ShellExecute (mở từ cửa sổ desktop; chỉ trả khi yêu cầu đã ủy quyền xong, không đợi app).
            shellApp = dispatch.GetType().InvokeMember("Application", System.Reflection.BindingFlags.GetProperty, null, dispatch, null);
            if (shellApp == null) return false;
            // Late-bound call on the Shell Application object. Returning true means the call did
            // not throw; exceptions reach Work and are logged there.
            shellApp.GetType().InvokeMember("ShellExecute", System.Reflection.BindingFlags.InvokeMethod, null, shellApp,
                new object[] { file, args, "", "", SW_SHOWNORMAL });
            return true;
        }
        finally { Release(shellApp); Release(dispatch); Release(shellView); Release(browserObj); Release(found); Release(sw); }
    }

    private static object CSIDL_DESKTOP_VARIANT() => 0;    // VT_I4, CSIDL_DESKTOP = 0
    private static readonly Guid CLSID_ShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
    private static readonly Guid SID_STopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static readonly Guid IID_IDispatch = new("00020400-0000-0000-C000-000000000046");

    /// <summary>
    /// Non-COM objects and null are ignored, and release errors are swallowed so cleanup in finally
    /// cannot throw.
    /// </summary>
    private static void Release(object? o)
    { try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); } catch (Exception) { } }

    /// <summary>
    /// [PreserveSig] returns the raw HRESULT, so the caller tests for a negative value instead of
    /// catching an exception.
    /// </summary>
    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IComServiceProvider
    {
        [PreserveSig]
        int QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object? ppvObject);
    }

    /// <summary>
    /// For a ComImport interface, methods map to vtable slots in declaration order. The placeholder
    /// members must stay, in this order and count, so QueryActiveShellView hits the right slot.
    /// </summary>
    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        void _GetWindow();
        void _ContextSensitiveHelp();
        void _InsertMenusSB();
        void _SetMenuSB();
        void _RemoveMenusSB();
        void _SetStatusTextSB();
        void _EnableModelessSB();
        void _TranslateAcceleratorSB();
        void _BrowseObject();
        void _GetViewStateStream();
        void _GetControlWindow();
        void _SendControlMsg();
        [PreserveSig]
        int QueryActiveShellView(out IShellView? ppshv);
    }

    /// <summary>
    /// The placeholders keep GetItemObject at its vtable slot; removing or reordering them would
    /// call a different method.
    /// </summary>
    [ComImport]
    [Guid("000214E3-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        void _GetWindow();
        void _ContextSensitiveHelp();
        void _TranslateAccelerator();
        void _EnableModeless();
        void _UIActivate();
        void _Refresh();
        void _CreateViewWindow();
        void _DestroyViewWindow();
        void _GetCurrentInfo();
        void _AddPropertySheetPages();
        void _SaveViewState();
        void _SelectItem();
        [PreserveSig]
        int GetItemObject(uint uItem, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object? ppv);
    }

    /// <summary>
    /// FindWindowSW is not [PreserveSig], so a failing HRESULT becomes an exception that Work
    /// records. The placeholders fix its slot position.
    /// </summary>
    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IShellWindows
    {
        void _get_Count();
        void _Item();
        void _NewEnum();
        void _Register();
        void _RegisterPending();
        void _Revoke();
        void _OnNavigate();
        void _OnActivated();
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object? FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object pvarLoc, [MarshalAs(UnmanagedType.Struct)] ref object? pvarLocRoot, int swClass, out int phwnd, int swfwOptions);
    }
}
