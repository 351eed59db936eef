using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.LunarClock;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.SettingsFile;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Views;


namespace SysInfoWpf
{
    public partial class App : Application
    {
        public static SensorService Sensors { get; } = new SensorService();
        private static MainWindow? _mainWindow;

        private const string InstanceMutexName = @"Local\EVVOVO.VALROLIO.LapCheck.Instance";
        private const string ActivateEventName = @"Local\EVVOVO.VALROLIO.LapCheck.Activate";
        private static Mutex? _instanceMutex;
        private static EventWaitHandle? _activateEvent;
        public const string TrayOnlyArg = "--tray-only"; // khởi động ở chế độ chỉ hiện khay
        public const string OpenBatterySaverArg = "--open-battery-saver";
        public const string OpenTraySettingsArg = "--open-tray-settings";
        private static bool _trayOnly;       // đang chạy chế độ “chỉ khay” (không có cửa sổ chính)
        private static bool _relaunchTrayOnly; // sau khi thoát, tự mở lại tiến trình khay

        private DispatcherTimer? _trayTrimTimer;
        private int _uiErrBurst;
        private DateTime _uiErrWindowStart = DateTime.MinValue;
        private DateTime _lastUiErrDlg = DateTime.MinValue;

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

        /// <summary>Chọn chuỗi tiếng Việt hoặc English theo ngôn ngữ giao diện hiện tại.
        /// Picks the Vietnamese or English text by the current UI language.</summary>
        private static string L(string vi, string en)
            => LanguageManager.IsEnglish ? en : vi;

        public App()
        {
            StartupCrashReporter.Install();

            try
            {
                var args0 = System.Environment.GetCommandLineArgs().Skip(1).ToArray();
                if (!HeadlessReport.IsRequested(args0)
                    && !args0.Contains(TrayOnlyArg, StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--guard-update", StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--partition-selftest", StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--partition-suite", StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--auto-update", StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--evkey-uninstall", StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--lunar-clock", StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--lunar-sample", StringComparer.OrdinalIgnoreCase)
                    && !args0.Contains("--lunar-tools", StringComparer.OrdinalIgnoreCase))
                {
                    if (ElevationService.IsElevated)
                    {
                        var splash = new SplashScreen(LanguageManager.IsEnglish ? "Assets/Splash.en.png" : "Assets/Splash.png");
                        splash.Show(autoClose: true);
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("App.Splash", ex); }
        }

        // Chỉ cho 1 cửa sổ chính: mở thêm bản mới thì kích hoạt cửa sổ đang chạy rồi thoát.
        private bool AcquireSingleInstance(string[]? args)
        {
            try
            {
                _instanceMutex = new Mutex(false, InstanceMutexName);
                // Sau auto-update / đổi ngôn ngữ / mở từ khay, tiến trình mới chờ lâu hơn để bản cũ kịp thoát.
                // After auto-update, language restart or tray hand-off the new process waits longer for the old instance to exit.
                var postUpdateSpawn = args != null && (
                    args.Contains("--post-update", StringComparer.OrdinalIgnoreCase) ||
                    args.Contains(TrayOnlyArg, StringComparer.OrdinalIgnoreCase) ||
                    args.Contains("--lang-restart", StringComparer.OrdinalIgnoreCase));
                bool firstInstance;
                // The new process waits 20 s instead of 2 s for the mutex after --post-update,
                // --tray-only or --lang-restart. In those cases the old instance is usually still
                // shutting down, and a short wait would send the new process down the "already
                // running" path.
                try { firstInstance = _instanceMutex.WaitOne(TimeSpan.FromSeconds(postUpdateSpawn ? 20 : 2)); }
                catch (AbandonedMutexException) { firstInstance = true; /* bản cũ bị kết thúc mà không nhả mutex / the old instance ended without releasing the mutex */ }

                if (!firstInstance)
                {
                    // The --profile path is handed over before the activate event is set. The
                    // running instance then gets the path even if activation alone would be
                    // enough.
                    if (ProfileLaunch.TryHandle(args, out var profilePath, out _) &&
                        !ProfileHandoff.TrySend(profilePath, 1500))
                        Diag.Log("App", "Warn", "Không giao được --profile cho bản EVVOVO đang chạy");
                    try
                    {
                        // OpenExisting throws if the running instance has not created the event
                        // yet. That failure is swallowed and the window probe below decides
                        // instead.
                        using var ev = EventWaitHandle.OpenExisting(ActivateEventName);
                        ev.Set();
                    }
                    catch (Exception ex) { Diag.Silent("App.SingleInstance.Signal", ex); }

                    // Tìm mọi tiến trình EVVOVO khác: nếu có bản đang có cửa sổ phản hồi thì nó đã được kích hoạt → thoát.
                    // Find all other EVVOVO processes: if one has a responding window it has been activated → exit.
                    var others = WaitOtherInstanceWindow(TimeSpan.FromSeconds(6), out bool alive);
                    // A responding window in any other matching process counts as "the existing
                    // instance handled it". This process then exits without taking the mutex.
                    if (alive)
                        return false;

                    // Bản đầu không phản hồi (treo/khởi động dở) → hỏi rồi diệt.
                    Diag.Log("App", "Warn", "Bản EVVOVO đang chạy không có cửa sổ phản hồi (PID " + string.Join(", ", others.Select(p => p.Id)) + ")");
                    // Here no matching process has a responding window. If others is empty, the
                    // mutex holder was not found under any known name, and the code goes straight
                    // to the second mutex wait without asking the user.
                    if (others.Count > 0)
                    {
                        // The dialog is the only window yet: explicit shutdown keeps its closing
                        // from ending the app before the main window opens.
                        var savedMode = ShutdownMode;
                        ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        var yes = AppDialog.Show(
                            L("EVVOVO đang chạy ngầm nhưng không phản hồi (có thể bị treo ở lần mở trước).\n\nĐóng bản đó và mở lại EVVOVO?",
                              "EVVOVO is running in the background but not responding (it may have hung on the last launch).\n\nClose it and reopen EVVOVO?"),
                            AppTelemetryService.DefaultAppName,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        ShutdownMode = savedMode;
                        if (yes != MessageBoxResult.Yes)
                            return false;
                        foreach (var p in others)
                        {
                            // Kill takes the whole process tree. Each process gets up to 5 s to
                            // exit before the next one is killed.
                            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); }
                            catch (Exception ex) { Diag.Silent("App.SingleInstance.Kill", ex); }
                        }
                    }

                    // Chờ bản cũ thoát để giành lại mutex rồi tiếp tục khởi động.
                    try { firstInstance = _instanceMutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (AbandonedMutexException) { firstInstance = true; }
                    if (!firstInstance)
                    {
                        AppDialog.Show(
                            L("Không đóng được bản EVVOVO đang chạy. Hãy đăng xuất hoặc khởi động lại máy rồi mở lại.",
                              "Could not close the running EVVOVO. Sign out or restart the PC, then open it again."),
                            AppTelemetryService.DefaultAppName,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return false;
                    }
                }

                // An AutoReset event releases one WaitOne per Set. Each extra launch therefore
                // causes exactly one activation pass in this process.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
                var listener = new Thread(() =>
                {
                    while (true)
                    {
                        // The listener loop ends only when WaitOne throws, for example after the
                        // handle is disposed. The thread is a background thread, so it never keeps
                        // the process alive.
                        try { _activateEvent.WaitOne(); }
                        catch { break; }
                        // Activation runs on the UI dispatcher because the listener thread may not
                        // touch WPF objects.
                        Dispatcher.BeginInvoke(() =>
                        {
                            // A tray-only process has no main window to raise. It starts the full
                            // app and shuts itself down instead.
                            if (_trayOnly)
                            {
                                OpenFullAppFromTray();
                                return;
                            }
                            var mw = _mainWindow;
                            // An activation that arrives before _mainWindow is assigned in
                            // StartMainWindow is dropped.
                            if (mw == null) return;
                            try
                            {
                                if (!mw.IsVisible) mw.Show();
                                if (mw.WindowState == WindowState.Minimized) mw.WindowState = WindowState.Normal;
                                mw.Activate();
                                // Setting Topmost on and then off brings the window above other
                                // windows without leaving it pinned on top.
                                mw.Topmost = true;
                                mw.Topmost = false;
                            }
                            catch (Exception ex) { Diag.Silent("App.SingleInstance.Activate", ex); }
                        });
                    }
                }) { IsBackground = true, Name = "EVVOVO.SingleInstance" };
                listener.Start();

                // Bản khác được mở với --profile: nhận đường dẫn profile và mở trong cửa sổ đang chạy.
                // Another launch with --profile hands its profile path to this instance.
                ProfileHandoff.Listen(path => Dispatcher.BeginInvoke(() =>
                {
                    // Chế độ khay: khởi động cửa sổ chính kèm profile.
                    if (_trayOnly)
                    {
                        // The path is quoted so that a profile path containing spaces reaches the
                        // new process as one argument.
                        OpenFullAppFromTray("--profile \"" + path + "\"");
                        return;
                    }
                    var mw = _mainWindow;
                    if (mw == null) return;
                    try { if (!mw.IsVisible) mw.Show(); }
                    catch (Exception ex) { Diag.Silent("App.ProfileHandoff.Show", ex); return; }
                    ProfileLaunch.Open(mw, path, false);
                }));
                return true;
            }
            catch (Exception ex)
            {
                Diag.Silent("App.SingleInstance", ex);
                return true; // lỗi mutex thì cứ chạy
            }
        }

        /// <summary>Trigger the system-tray process to relaunch after exit.
        /// Kích tiến trình khay khởi động lại sau khi thoát.</summary>
        public static void RequestTrayOnlyAfterExit() => _relaunchTrayOnly = true;

        /// <summary>Start a new process with argument <paramref name="arg"/>.
        /// Khởi động tiến trình mới với đối số <paramref name="arg"/>.</summary>
        private static void StartSelf(string arg)
        {
            var path = System.Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, arg) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
        }

        /// <summary>From "system tray only" mode start the main window then exit the tray process (and open the tool directly).
        /// Từ chế độ "chỉ khay": khởi động cửa sổ chính rồi thoát tiến trình khay (và mở luôn tool).</summary>
        public static void OpenFullAppFromTray(string? thenOpen = null)
        {
            try
            { StartSelf(thenOpen is null ? "--lang-restart" : "--lang-restart " + thenOpen); System.Windows.Application.Current.Shutdown(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Không mở lại được EVVOVO từ khay: " + ex.Message, ex); }
        }

        private static bool VersionLockedNow()
        {
            try
            {
                return VersionPolicyStore.Evaluate().Kind == VpLockKind.Version;
            }
            catch (Exception ex) { Diag.Silent("App.VersionLockedNow", ex); return false; }
        }

        private static bool FeatureAllowedCli(string featureId)
        {
            try { return ShopLicenseService.Instance.IsAllowedCli(featureId, 30000); }
            catch (Exception ex) { Diag.Silent("App.FeatureAllowedCli", ex); return false; }
        }

        /// <summary>Khởi động ở chế độ "chỉ khay": không mở cửa sổ chính, chỉ hiện icon khay + chạy nền.</summary>
        private void StartTrayOnly()
        {
            // With no main window, WPF's default shutdown modes could end the process when
            // unrelated windows close. Only an explicit Shutdown ends the tray process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _trayOnly = true;
            // A version lock ends the tray process before the tray icon is created.
            try { if (VersionLockedNow()) { Shutdown(); return; } } catch (Exception ex) { Diag.Silent("App.TrayOnly.Version", ex); }
            SystemTrayService.StartTrayOnly(Dispatcher);
            // Thu gọn bộ nhớ sau 10 giây, rồi cứ 2 phút một lần.
            // Trim memory after 10 seconds, then every 2 minutes.
            _trayTrimTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(10) };
            // The first tick fires 10 s after start. Every later tick fires every 2 minutes.
            _trayTrimTimer.Tick += (s, a) =>
            {
                TrimWorkingSet();
                _trayTrimTimer.Interval = TimeSpan.FromMinutes(2);
            };
            _trayTrimTimer.Start();
        }

        /// <summary>
        /// Tìm TẤT CẢ tiến trình EVVOVO khác (bất kể có cửa sổ hay không) cho tới <paramref name="max"/>.
        /// <paramref name="alive"/> = true khi có một bản đang có cửa sổ chính phản hồi.
        /// Finds all other EVVOVO processes; <paramref name="alive"/> is true when one has a responding main window.</summary>
        private static List<System.Diagnostics.Process> WaitOtherInstanceWindow(TimeSpan max, out bool alive)
        {
            alive = false;
            var me = System.Environment.ProcessId;
            // Vẫn giữ tên cũ để nhận diện bản cũ đang chạy / zombie.
            var names = new[] { System.Diagnostics.Process.GetCurrentProcess().ProcessName, "EVVOVO", "VALROLIO_LapTest" }
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var found = new List<System.Diagnostics.Process>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // A name whose lookup throws contributes nothing. Results are deduplicated by
                // process id and exclude this process.
                found = names.SelectMany(n => { try { return System.Diagnostics.Process.GetProcessesByName(n); } catch { return System.Array.Empty<System.Diagnostics.Process>(); } })
                             .Where(p => p.Id != me).GroupBy(p => p.Id).Select(g => g.First()).ToList();
                foreach (var p in found)
                {
                    try
                    {
                        // Refresh is needed because MainWindowHandle and Responding are cached on
                        // the Process object from its first read.
                        p.Refresh();
                        if (p.MainWindowHandle != IntPtr.Zero && p.Responding)
                        {
                            alive = true;
                            return found;
                        }
                    }
                    catch (Exception ex) { Diag.Silent("App.SingleInstance.Probe", ex); }
                }
                // Bản mới khởi động (<20s) có thể chưa kịp tạo cửa sổ → chờ thêm tối đa tới 20s.
                // A recently started instance (<20s) may not have its window yet — keep waiting up to 20s.
                var anyNew = found.Any(p => { try { return DateTime.Now - p.StartTime < TimeSpan.FromSeconds(20); } catch { return false; } });
                // The loop stops once max has elapsed, unless a matching process started less than
                // 20 s ago. In that case it keeps polling until 20 s of loop time. With max = 6 s
                // and a peer started 3 s ago, the loop runs until about 20 s (plus one 300 ms
                // sleep).
                if (sw.Elapsed >= max && (!anyNew || sw.Elapsed >= TimeSpan.FromSeconds(20))) break;
                Thread.Sleep(300);
            }
            // The caller treats a non-empty list returned here, with alive still false, as hung
            // instances.
            return found; // còn tiến trình EVVOVO khác mà không có cửa sổ → coi là treo/zombie
        }

        internal static void TrimWorkingSet()
        {
            try
            {
                // The aggressive, blocking, compacting full collection runs first. The working-set
                // trim then releases the pages freed by the collection.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
                // Passing -1 for both sizes asks Windows to remove as many pages as possible from
                // the working set. They are paged back in on demand.
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
            catch (Exception ex) { Diag.Silent("App.TrayOnly.Trim", ex); }
        }

        /// <summary>
        /// Services are stopped one by one, each in its own try, so that one failing teardown does
        /// not skip the rest.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Giải phóng PDH cho GPU và NVML
            // Release PDH for GPU and NVML
            try { _mainWindow?.ShutdownGpuModule(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Đóng module GPU (PDH / NVML) lỗi: " + ex.Message, ex); }
            try { SystemMetricService.Shutdown(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Dừng SystemMetricService lỗi: " + ex.Message, ex); }

            try { AppTelemetryService.Shutdown(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Dừng AppTelemetryService lỗi: " + ex.Message, ex); }

            try { DeviceWatcherService.Stop(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Dừng DeviceWatcherService lỗi: " + ex.Message, ex); }
            try { PrefsSyncService.Shutdown(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Dừng đồng bộ tuỳ chọn lỗi: " + ex.Message, ex); }

            // The tray icon is disposed before a tray-only relaunch is started, so the old and new
            // icons do not overlap.
            try { SystemTrayService.Instance?.Dispose(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Đóng System Tray lỗi: " + ex.Message, ex); }
            try { Sensors.Dispose(); }
            catch (Exception ex) { Diag.Log("App", "Warn", "Đóng SensorService lỗi: " + ex.Message, ex); }

            // Được yêu cầu → mở lại tiến trình ở chế độ khay.
            if (_relaunchTrayOnly)
            {
                // This starts a separate process with --tray-only. That process waits up to 20 s
                // for this one to release the mutex.
                try { StartSelf(TrayOnlyArg); }
                catch (Exception ex) { Diag.Log("App", "Warn", "Không mở được tiến trình khay: " + ex.Message, ex); }
            }
            base.OnExit(e);

            // Background threads or native teardown can keep the process alive after exit.
            // Force exit after 5s if the process is still running.
            var code = e.ApplicationExitCode;
            new Thread(() =>
            {
                Thread.Sleep(5000);
                // If background threads or native teardown keep the process alive 5 s after
                // OnExit, Environment.Exit ends it with the same code.
                Environment.Exit(code);
            })
            { IsBackground = true, Name = "EVVOVO.ExitGuard" }.Start();
        }

        /// <summary>Font mặc định cho mọi cửa sổ / default font for all windows.
        /// Đặt chế độ hiển thị chữ và font "UiFont" làm mặc định cho TextElement, TextBlock và Control.
        /// Sets the text rendering modes and the "UiFont" resource as default font for TextElement, TextBlock and Control.
        /// </summary>
        private void ApplyDefaultFont()
        {
            try
            {
                var ui = TryFindResource("UiFont") as FontFamily;
                // OverrideMetadata may be called only once per type. A second call throws and is
                // caught below. It must run before any element of these types is created to take
                // effect.
                TextOptions.TextFormattingModeProperty.OverrideMetadata(typeof(DependencyObject),
                    new FrameworkPropertyMetadata(TextFormattingMode.Ideal, FrameworkPropertyMetadataOptions.Inherits));
                TextOptions.TextRenderingModeProperty.OverrideMetadata(typeof(DependencyObject),
                    new FrameworkPropertyMetadata(TextRenderingMode.ClearType, FrameworkPropertyMetadataOptions.Inherits));
                // If UiFont is missing, the text rendering modes still apply and only the font
                // defaults are skipped.
                if (ui is null) return;
                TextElement.FontFamilyProperty.OverrideMetadata(typeof(TextElement),
                    new FrameworkPropertyMetadata(ui, FrameworkPropertyMetadataOptions.Inherits));
                TextBlock.FontFamilyProperty.OverrideMetadata(typeof(TextBlock),
                    new FrameworkPropertyMetadata(ui));
                Control.FontFamilyProperty.OverrideMetadata(typeof(Control),
                    new FrameworkPropertyMetadata(ui));
            }
            catch (Exception ex) { Diag.Silent("App.Catch", ex); }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            SecurityShield.Initialize();

            AppWindowTitle.Install();

            // IntegrityGuard.Prime runs off the UI thread, and not at all for the lunar clock
            // process.
            if (e.Args is null ||
                !e.Args.Contains("--lunar-clock", StringComparer.OrdinalIgnoreCase))
                _ = Task.Run(() => IntegrityGuard.Prime());

            // Nạp trước VC++ runtime DLL (_cor3) nằm cạnh app hoặc trong các thư mục native.
            // Preload the bundled VC++ runtime DLLs (_cor3) with full paths.
            try
            {
                var dirs = new List<string> { AppContext.BaseDirectory };
                var ext = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string;
                // NATIVE_DLL_SEARCH_DIRECTORIES is a PathSeparator-separated list of directories.
                // Empty entries are dropped.
                if (ext is not null)
                    dirs.AddRange(ext.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
                foreach (var n in new[] { "vcruntime140_cor3.dll", "msvcp140_cor3.dll" })
                    foreach (var d in dirs)
                    {
                        var p = Path.Combine(d, n);
                        if (File.Exists(p))
                        {
                            // Ngoài thư mục app chỉ nạp bản có chữ ký Microsoft hợp lệ.
                            // Outside the app folder only load copies with a valid Microsoft signature.
                            if (!string.Equals(Path.GetFullPath(d).TrimEnd('\\'), Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                                && !UpdateSignature.IsMicrosoftSigned(p))
                            {
                                Diag.Log("App", "Warn", "Bỏ qua " + p + ": không có chữ ký Microsoft hợp lệ.");
                                continue;
                            }
                            // The first copy that loads wins for each DLL. Later directories are
                            // not tried for that name.
                            if (NativeLibrary.TryLoad(p, out _)) break;
                        }
                    }
            }
            catch (Exception ex) { Diag.Silent("App.PreloadCrt", ex); }

            // d3dcompiler_47.dll → dùng bản D3DCompiler_47_cor3.dll đi kèm app.
            // Resolve d3dcompiler_47.dll to the bundled D3DCompiler_47_cor3.dll.
            NativeLibrary.SetDllImportResolver(typeof(App).Assembly, (name, asm, path) =>
            {
                if (string.Equals(name, "d3dcompiler_47.dll", StringComparison.OrdinalIgnoreCase))
                {
                    var local = Path.Combine(AppContext.BaseDirectory, "D3DCompiler_47_cor3.dll");
                    if (File.Exists(local) && NativeLibrary.TryLoad(local, out var h)) return h;
                    if (NativeLibrary.TryLoad("D3DCompiler_47_cor3.dll", asm, path, out var h2)) return h2;
                }
                // Returning IntPtr.Zero lets the runtime fall back to its default probing.
                return IntPtr.Zero;
            });

            // The lunar clock process skips the app path migration, as it does the integrity
            // prime.
            if (e.Args is null || !e.Args.Contains("--lunar-clock", StringComparer.OrdinalIgnoreCase))
                AppPathsMigration.Run();

            // Only interactive launches run the early settings-file step. Scheduled, tray and
            // headless runs skip it.
            if (!IsBackgroundLaunch(e.Args))
                SettingsFileApp.RunEarly(e.Args);
            LanguageManager.ApplyCulture();
            LicensingHost.LogSink = (area, level, message, ex) => Diag.Log(area, level, message, ex);
            LicensingHost.SilentSink = Diag.Silent;

            // Registering the code-pages provider makes legacy Windows code pages available to
            // Encoding.GetEncoding. Without it they are unavailable on .NET.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Đăng ký hook chữ Việt trước khi cần dịch chuỗi.
            // Register VN text hooks before any string rendering.
            LanguageManager.LogMissing = true;
            ToolsI18n.EnsureGlobalHooks();

            // These handlers are attached only at this point. Exceptions thrown earlier in
            // OnStartup do not reach them.
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                if (ex.ExceptionObject is Exception err)
                    CrashReporter.Capture(err, "AppDomain", ex.IsTerminating);
            };
            // Lỗi bên trong Task async bị nuốt lặng — TaskScheduler.UnobservedTaskException
            // bắt các lỗi không được "observe".
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                CrashReporter.Capture(ex.Exception, "Task", isFatal: false);
                // SetObserved keeps an unobserved task exception from being escalated by the
                // runtime after it has been logged.
                ex.SetObserved();
            };
            DispatcherUnhandledException += (s, ex) =>
            {
                // Always log; only show a dialog at most once every 3 seconds.
                CrashReporter.Capture(ex.Exception, "UI", isFatal: false);
                // A short stack distinguishes crash locations when the same exception repeats.
                var where = "";
                try { where = string.Join(" ← ", (ex.Exception.StackTrace ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).Take(3)); } catch { }
                Diag.Log("App", "Error", "Lỗi giao diện: " + Diag.Reason(ex.Exception) + (where.Length > 0 ? " @ " + where : ""), ex.Exception);

                // Lỗi giao diện lặp liên tục (≥12 lần trong 5 giây) → thoát để tránh treo.
                // UI error flood guard: 12 errors within 5 seconds → exit.
                var now = DateTime.UtcNow;
                // The window is fixed rather than sliding. It restarts at the first error that
                // arrives more than 5 s after the window began, and the count restarts with it.
                if ((now - _uiErrWindowStart).TotalSeconds > 5) { _uiErrWindowStart = now; _uiErrBurst = 0; }
                _uiErrBurst++;
                // The 12th UI error within one window ends the process with exit code 2. It exits
                // before showing a dialog or marking the error handled.
                if (_uiErrBurst >= 12)
                {
                    Diag.Log("App", "Error", "Lỗi giao diện lặp liên tục → thoát an toàn để tránh treo (zombie).");
                    try { CrashReporter.Capture(ex.Exception, "UI-Flood", isFatal: true); } catch (Exception ce) { Diag.Silent("App.UiFlood", ce); }
                    Environment.Exit(2);
                    return;
                }

                if ((now - _lastUiErrDlg).TotalSeconds >= 3)   // throttle: at most one popup every 3s
                {
                    _lastUiErrDlg = now;
                    AppDialog.Show(
                        L("Có lỗi nhỏ, EVVOVO đã ghi lại. Bạn có thể tiếp tục dùng.",
                          "Something went wrong. EVVOVO logged it. You can keep working."),
                        L("EVVOVO - Lỗi", "EVVOVO - Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                // Marking the error handled keeps the dispatcher running instead of terminating
                // the app.
                ex.Handled = true;
            };

            // Each CLI mode below exits through Environment.Exit or Shutdown and never reaches the
            // main window code. The checks run in this order, so if several flags are given, the
            // first match wins.
            if (e.Args != null && e.Args.Contains("--evkey-uninstall", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The exit code is 0 on success and 1 on failure.
                Environment.Exit(EvKeySetup.Uninstall(EvKeySetup.RealEnv()) ? 0 : 1);
                return;
            }

            if (e.Args != null && e.Args.Contains("--ensure-winget", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                bool r = false;
                try { r = Task.Run(AppCenterService.EnsureWinget).GetAwaiter().GetResult(); }
                catch (Exception ex) { Diag.Silent("App.EnsureWinget", ex); }
                Environment.Exit(r ? 0 : 1);
                return;
            }

            if (e.Args != null && e.Args.Contains("--guard-update", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Exit code 3 means the build is version-locked or the feature is not allowed for
                // CLI use. The license check waits up to 30 s.
                if (VersionLockedNow() || !FeatureAllowedCli("tools.page.update"))
                {
                    Environment.Exit(3);
                    return;
                }
                int code = 0;
                try { code = Task.Run(() => WindowsUpdateControlService.GuardReapplyAsync()).GetAwaiter().GetResult(); }
                catch (Exception ex) { Diag.Silent("App.Guard", ex); code = 1; }
                Environment.Exit(code);
                return;
            }

            if (e.Args != null && e.Args.Contains("--fix-printers", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if (VersionLockedNow() || !FeatureAllowedCli("tools.page.printer"))
                {
                    Environment.Exit(3);
                    return;
                }
                try
                {
                    // Chờ 5 giây cho Print Spooler khởi động xong rồi mới dò lại máy in.
                    // Wait 5 seconds for the Print Spooler to start before rediscovering printers.
                    Thread.Sleep(5000);
                    Task.Run(() => PrinterFixService.RediscoverPrintersAsync()).GetAwaiter().GetResult();
                }
                catch (Exception ex) { Diag.Silent("App.FixPrinters", ex); }
                Environment.Exit(0);
                return;
            }

            if (e.Args != null && e.Args.Contains("--auto-update", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                int code;
                try
                {
                    // Exit code 3 means version-locked. Otherwise the code comes from
                    // AutoUpdateRunner, or is 1 if it throws.
                    code = VersionPolicyStore.Evaluate().Kind == VpLockKind.Version ? 3 : Task.Run(() => AutoUpdateRunner.RunAsync(e.Args)).GetAwaiter().GetResult();
                }
                catch (Exception ex) { Diag.Silent("App.AutoUpdate", ex); code = 1; }
                Environment.Exit(code);
                return;
            }

            // Kiểm tra khóa phiên bản trước các chế độ CLI (self-test chia ổ, báo cáo headless).
            // Check the version lock before the CLI modes (partition self-tests, headless report).
            var headless = HeadlessReport.IsRequested(e.Args);
            if (e.Args != null &&
                (e.Args.Contains("--partition-selftest", StringComparer.OrdinalIgnoreCase)
                 || e.Args.Contains("--partition-suite", StringComparer.OrdinalIgnoreCase)
                 || headless))
            {
                // If the policy cannot be evaluated, the verdict stays Open and the CLI mode runs.
                VpVerdict vp = VpVerdict.Open;
                try { vp = VersionPolicyStore.Evaluate(); }
                catch (Exception ex) { Diag.Silent("App.VersionLock.Cli", ex); }
                // A headless report still runs under locks other than a version lock. The
                // partition self-tests stop on any lock.
                if (vp.Locked && (!headless || vp.Kind == VpLockKind.Version))
                {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    try { Console.Error.WriteLine("VERSION_LOCKED: " + vp.Title + " - " + vp.Reason); } catch (Exception ex) { Diag.Silent("App.Catch", ex); }
                    // Shutdown(3) rather than Environment.Exit, so OnExit runs and the exit guard
                    // applies code 3.
                    Shutdown(3);
                    return;
                }
            }

            // Headless CLI: kiểm thử chia ổ trên ổ ảo (không đụng ổ thật).
            // Headless CLI: partition self-test on virtual disks (real disks untouched).
            if (e.Args != null && e.Args.Contains("--partition-selftest", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // AllocConsole gives this windowed process a console, so Console output and
                // ReadLine work for the self-tests.
                AllocConsole();
                try { Console.OutputEncoding = Encoding.UTF8; } catch (Exception ex) { Diag.Silent("App.Catch", ex); }
                Console.WriteLine(L("EVVOVO - Phần mềm kiểm tra máy tính · Kiểm thử chia ổ trên ổ ảo VHDX (không đụng ổ thật)",
                                    "EVVOVO - Computer Testing Software · Partition test on VHDX virtual disks (real disks untouched)"));
                // Exit code 0 from the self-test means passed.
                int code = Task.Run(() => PartitionSelfTest.RunAsync(line => Console.WriteLine(line))).GetAwaiter().GetResult();
                Console.WriteLine(code == 0 ? "==> ĐẠT" : "==> KHÔNG ĐẠT");
                Console.WriteLine(L("Nhấn Enter để đóng...", "Press Enter to close..."));
                // Waiting for Enter keeps the console window open until the user has read the
                // result.
                try { Console.ReadLine(); } catch (Exception ex) { Diag.Silent("App.Catch", ex); }
                Environment.Exit(code);
                return;
            }

            // Headless CLI --partition-suite: tự kiểm tra chia ổ đầy đủ trên 2 ổ ảo.
            // Headless CLI --partition-suite: full partition self-test on 2 virtual disks.
            if (e.Args != null && e.Args.Contains("--partition-suite", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                AllocConsole();
                try { Console.OutputEncoding = Encoding.UTF8; } catch (Exception ex) { Diag.Silent("App.Catch", ex); }
                Console.WriteLine(L("EVVOVO - Phần mềm kiểm tra máy tính · Tự kiểm tra chia ổ đầy đủ trên 2 ổ ảo (không đụng ổ thật)",
                                    "EVVOVO - Computer Testing Software · Full partition self-test on 2 virtual disks (real disks untouched)"));
                var rep = Task.Run(() => PartitionSuite.Run(line => Console.WriteLine(line))).GetAwaiter().GetResult();
                Console.WriteLine(rep.Passed ? L("==> ĐẠT", "==> PASSED") : L("==> KHÔNG ĐẠT", "==> FAILED"));
                Console.WriteLine(L("Nhấn Enter để đóng...", "Press Enter to close..."));
                try { Console.ReadLine(); } catch (Exception ex) { Diag.Silent("App.Catch", ex); }
                Environment.Exit(rep.Passed ? 0 : 1);
                return;
            }

            // Headless CLI: xuất báo cáo không mở giao diện.
            // Headless CLI: export the report without opening the UI.
            if (HeadlessReport.IsRequested(e.Args))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                int code = HeadlessReport.Run(e.Args);
                Shutdown(code);
                return;
            }

            // All three lunar modes share the version-lock check and theme load below.
            bool lunarTool = e.Args != null && (
                e.Args.Contains("--lunar-clock", StringComparer.OrdinalIgnoreCase) ||
                e.Args.Contains("--lunar-tools", StringComparer.OrdinalIgnoreCase) ||
                e.Args.Contains("--lunar-sample", StringComparer.OrdinalIgnoreCase));
            if (lunarTool && VersionLockedNow())
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown(3);
                return;
            }
            // Nạp theme trước khi mở cửa sổ lịch âm.
            // Load the UI theme before the lunar windows are created.
            if (lunarTool)
            {
                try { ThemeManager.Load(); }
                catch (Exception ex) { Diag.Silent("App.LunarTheme", ex); }
            }
            // Chỉ chạy đồng hồ lịch âm — không mở cửa sổ EVVOVO đầy đủ.
            // Run the lunar clock only — not the full EVVOVO window.
            if (e.Args != null && e.Args.Contains("--lunar-clock", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // If LunarClockHost.Run returns false, the process ends with code 0. Otherwise it
                // stays up until an explicit Shutdown.
                if (!LunarClockHost.Run(this)) Shutdown(0);
                return;
            }

            // --lunar-tools may be followed by a tab name, matched case-insensitively.
            var lunarToolIdx = e.Args == null ? -1 : Array.FindIndex(e.Args, x => string.Equals(x, "--lunar-tools", StringComparison.OrdinalIgnoreCase));
            if (lunarToolIdx >= 0)
            {
                ShutdownMode = ShutdownMode.OnLastWindowClose; // đóng cửa sổ công cụ lịch âm → thoát tiến trình
                var tab = LunarToolsWindow.Tab.Day;
                // If the next token is not a Tab name, TryParse leaves tab at the enum's zero
                // value rather than keeping Day.
                if (lunarToolIdx + 1 < e.Args!.Length) Enum.TryParse(e.Args[lunarToolIdx + 1], true, out tab);
                LunarToolsWindow.Open(tab);
                return;
            }
            // Xem thử các popup nhắc lịch và sức khỏe.
            // Preview the reminder and health popups.
            if (e.Args != null && e.Args.Contains("--lunar-sample", StringComparer.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                foreach (var rule in LunarReminderStore.Load().Items.Where(i => i.Enabled))
                    LunarToolsWindow.ShowSample(rule);
                LunarReminderRunner.FireHealth(HealthKind.Water, new HealthSettings());
                LunarReminderRunner.FireHealth(HealthKind.Eyes, new HealthSettings { Sound = false });
                // If no rule is enabled and the health popups opened no window, OnLastWindowClose
                // would never fire, so the process shuts down here.
                if (Current.Windows.Count == 0) Shutdown(0);
                return;
            }

            // The font defaults, DPI handling and theme are applied before any window of the full
            // app is created.
            base.OnStartup(e);
            ApplyDefaultFont();
            WindowFitAll.Register();
            ValrolioDpi.Install();
            ThemeManager.Load();
            Diag.Log("App", "Info", "Mở EVVOVO " + Assembly.GetExecutingAssembly().GetName().Version
                + " · Windows " + Environment.OSVersion.Version + " · " + Environment.ProcessPath);
            // Both start-up services run only when elevated, on thread-pool threads, before the
            // single-instance check.
            if (ElevationService.IsElevated) _ = Task.Run(SleepS3Service.VerifyAfterReboot);
            if (ElevationService.IsElevated) _ = Task.Run(AvCleanService.OnAppStart);

            // Chỉ cho một cửa sổ chính chạy.
            if (!AcquireSingleInstance(e.Args))
            {
                Shutdown(0);
                return;
            }

            // Chế độ chỉ khay: không mở cửa sổ chính.
            if (e.Args != null && e.Args.Contains(TrayOnlyArg, StringComparer.OrdinalIgnoreCase))
            {
                StartTrayOnly();
                return;
            }

            try
            {
                StartMainWindow(e);
            }
            catch (Exception ex)
            {
                Diag.Log("App", "Error", "Không mở được cửa sổ chính: " + Diag.Reason(ex) + " @ " + FirstFrames(ex), ex);
                try { CrashReporter.Capture(ex, "Startup", isFatal: true); } catch { /* already logged */ }
                // The message always shows the exception text and the log path so the user can
                // report the failure.
                AppDialog.Show("EVVOVO không mở được trên máy này.\n\nLỗi: " + ex.Message + "\n\nNhật ký: " + Diag.LogPath,
                    L("EVVOVO - Phần mềm kiểm tra máy tính - lỗi khởi động", "EVVOVO - Computer Testing Software - startup error"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 marks a failed start.
                Shutdown(1);
            }
        }

        // Chế độ chạy nền / CLI (tác vụ lập lịch, khay, headless).
        // Background / CLI launches (scheduled tasks, tray, headless).
        private static bool IsBackgroundLaunch(string[]? args)
        {
            // An empty or missing argument list is an interactive launch.
            if (args == null || args.Length == 0) return false;
            var cli = new[] { "--guard-update", "--fix-printers", "--auto-update", TrayOnlyArg, "--evkey-uninstall", "--lunar-clock", "--partition-selftest", "--partition-suite" };
            return args.Any(a => cli.Contains(a, StringComparer.OrdinalIgnoreCase))
                || HeadlessReport.IsRequested(args);
        }

        // Stack ngắn của exc → phân biệt chỗ crash.
        // First stack frames, to tell identical crashes apart.
        private static string FirstFrames(Exception ex)
        {
            // This keeps up to three non-empty trimmed stack lines joined by arrows. It returns ""
            // if there is no trace or formatting fails.
            try { return string.Join(" ← ", (ex.StackTrace ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).Take(3)); }
            catch { return ""; }
        }

        // Cửa sổ chính (tách rời để OnStartup không quá dài).
        // Main window start — extracted so OnStartup stays readable.
        private void StartMainWindow(StartupEventArgs e)
        {
            Sensors.Start();

            Win11Chrome.Register();

            // The call is not awaited, so startup does not wait for it.
            AppSettings.QueryStartWithWindowsAsync();
            Task.Run(() => AutoUpdateService.EnsureRegisteredIfEnabled());
            Task.Run(LunarClockHost.EnsureRunningIfInstalled);

            // A restore point counts as created only if the list of points changed between the two
            // reads. Windows creates at most one point per 24 h, so an existing recent point is
            // reported as success.
            ProfileService.CreateRestorePoint = desc => Task.Run(() =>
            {
                var before = AutoUpdateService.ListRestorePoints();
                AutoUpdateService.CreateRestorePoint(desc);
                var o = AutoUpdateSession.Verify(before, AutoUpdateService.ListRestorePoints(), DateTime.UtcNow);
                return o switch
                {
                    RestoreOutcome.Created => (true, "Đã tạo điểm khôi phục", "Restore point created"),
                    RestoreOutcome.ExistingRecent => (true, "Đã có điểm khôi phục trong 24 giờ qua (Windows không tạo thêm)", "A restore point from the last 24 hours already exists (Windows did not create another)"),
                    _ => (false, "Không tạo được điểm khôi phục", "Could not create a restore point"),
                };
            });

            // UI thread stall detector.
            UiStallWatch.Start(Dispatcher);

            try
            {
                ShopLicenseUi.HookActivatedToast(Dispatcher);
                ShopLicenseService.Instance.StartBackground();
            }
            catch (Exception ex) { Diag.Silent("App.ShopLicense", ex); }

            try { HiddenAdminWindow.RegisterHotkey(); }
            catch (Exception ex) { Diag.Silent("App.HiddenAdmin", ex); }

            try
            {
                var vp = VersionPolicyStore.Evaluate();
                if (vp.Locked)
                {
                    // The lock window may be the only window at this point. Switching to explicit
                    // shutdown keeps its closing from ending the app. The previous mode is
                    // restored once the user may continue.
                    var savedMode = ShutdownMode;
                    ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                    if (!VersionLockWindow.ShowBlocking(vp))
                    {
                        Shutdown();
                        return;
                    }
                    ShutdownMode = savedMode;
                }
            }
            catch (Exception ex) { Diag.Silent("App.VersionLock", ex); }

            var swWin = System.Diagnostics.Stopwatch.StartNew();
            var win = new MainWindow();
            // tCtor covers only the MainWindow constructor. The ContentRendered log reports the
            // remaining time to the first render.
            long tCtor = swWin.ElapsedMilliseconds; // thời gian dựng (constructor)
            win.ContentRendered += (s, a) =>
            {
                Diag.Log("Perf", "Info",
                    $"Khởi động cửa sổ chính: dựng (constructor) = {tCtor} ms, hiện + vẽ lần đầu = {swWin.ElapsedMilliseconds - tCtor} ms");
                // The stall detector is told startup is done 700 ms after the first render, which
                // gives post-render handlers time to run.
                _ = Task.Delay(700).ContinueWith(_ => UiStallWatch.StartupDone());
            };
            // The single-instance listener reads this field. Activations that arrive before this
            // assignment are ignored.
            _mainWindow = win; // cho event kích hoạt single-instance
            PrefsSyncService.Start(
                ShopLicenseService.Instance.SignDeviceProofAsync,
                () => ShopLicenseService.Instance.IsSignedOut);
            SettingsFilePreviewDialog.WireApp(win, text =>
            {
                try { win.TxtStatus.Text = text; } catch (Exception ex) { Diag.Silent("App.SettingsStatus", ex); }
            });

            try { SemanticSearchService.Instance.Initialize(); }
            catch (Exception ex) { Diag.Silent("App.AiSearch", ex); }
            // The tray icon is tied to the main window in full mode, unlike StartTrayOnly.
            SystemTrayService.Start(win);

            // Đồng bộ phiên bản đã cài sau 15 giây.
            // Synchronize the installed version after 15 seconds.
            _ = Task.Delay(15_000).ContinueWith(_ => UpdateService.SyncInstalledVersion());

            _ = Task.Delay(20_000).ContinueWith(_ => NetMonitorPanel.ExpireTempBlocks());

            // Sau auto-update: xác nhận bản mới khi cửa sổ hiện, rồi dọn bản sao lưu cũ.
            // After auto-update: confirm the new build once the window shows, then clean up the old backup.
            if (e.Args != null && e.Args.Contains("--post-update", StringComparer.OrdinalIgnoreCase))
            {
                // The new build is confirmed only after its window has rendered. The old backup is
                // removed 30 s after that.
                win.ContentRendered += (s, a) =>
                {
                    UpdateService.ConfirmPostUpdate();
                    _ = Task.Delay(30_000).ContinueWith(_ => UpdateService.CleanupOldBackup(true));
                };
            }
            else _ = Task.Delay(30_000).ContinueWith(_ => UpdateService.CleanupOldBackup(false));

            // Prewarm the shader cache on a low-priority background thread.
            _ = Task.Delay(20_000).ContinueWith(_ => { var t = new Thread(() => { try { SolarScene.Prewarm(); } catch (Exception ex) { Diag.Silent("App.ShaderPrewarm", ex); } }) { IsBackground = true, Name = "ShaderPrewarm", Priority = ThreadPriority.Lowest }; t.Start(); });

            // ContentRendered handlers run in the order they were added. The partition page opens
            // before the windows added below.
            if (e.Args != null && (e.Args.Contains("--boot-resume", StringComparer.OrdinalIgnoreCase)
                               || e.Args.Contains("--pagefile-resume", StringComparer.OrdinalIgnoreCase)))
            {
                win.ContentRendered += (s, a) => win.OpenPartitionPage();
            }

            // Tiếp tục kiểm tra RAM sâu sau khi khởi động lại.
            // Resume the deep RAM test after a restart.
            string? ramDeepResume = null;
            if (e.Args != null)
                foreach (var arg in e.Args)
                {
                    const string ramResKey = "--ram-deep-resume=";
                    // Only a value that parses as a Guid is used. If the flag appears more than
                    // once, the last valid value wins.
                    if (arg.StartsWith(ramResKey, StringComparison.OrdinalIgnoreCase))
                    {
                        var id = arg[ramResKey.Length..];
                        if (Guid.TryParse(id, out _)) ramDeepResume = id;
                    }
                }

            if (e.Args != null && e.Args.Contains(OpenBatterySaverArg, StringComparer.OrdinalIgnoreCase))
            {
                win.ContentRendered += (s, a) =>
                { try { BatterySaverWindow.Open(win); } catch (Exception ex) { Diag.Silent("App.OpenBatterySaver", ex); } };
            }

            if (e.Args != null && e.Args.Contains(OpenTraySettingsArg, StringComparer.OrdinalIgnoreCase))
            {
                win.ContentRendered += (s, a) =>
                { try { ToolsWindow.ShowSingle(win, "Tray"); } catch (Exception ex) { Diag.Silent("App.OpenTraySettings", ex); } };
            }

            // Còn việc Defender dang dở → mở công cụ Defender.
            if (DefenderService.FollowupPending)
            {
                win.ContentRendered += (s, a) =>
                { try { ToolsWindow.ShowSingle(win, "Defender"); } catch (Exception ex) { Diag.Silent("App.DefenderFollowup", ex); } };
            }

            if (ramDeepResume != null)
            {
                // The id is copied into a local so the lambda captures a fixed value.
                var id = ramDeepResume;
                win.ContentRendered += (s, a) => RamDeepTestWindow.ShowFor(win, id);
            }

            // --profile: mở profile sau khi cửa sổ hiện.
            // --profile: open the profile once the window shows.
            if (ProfileLaunch.TryHandle(e.Args, out var profilePath, out var profileUnattended))
                win.ContentRendered += (s, a) => ProfileLaunch.Open(win, profilePath!, profileUnattended);

            // Show comes last, so every ContentRendered handler above is attached before the first
            // render.
            win.Show();
        }
    }
}
