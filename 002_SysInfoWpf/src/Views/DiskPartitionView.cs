using System.Collections;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SysInfoWpf.Models;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.ViewModels;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace SysInfoWpf.Views
{
    public partial class DiskPartitionView : System.Windows.Controls.UserControl
    {
        bool _loading;
        Controls.HeroBanner? _heroPartition;
        bool _shopLockShown;
        bool _shopHooked;
        bool _loaded;
        Task? _prefetch;
        bool _pagefileResume;
        bool _pagefileAsked;
        static IReadOnlyList<DiskDriveInfo>? _smart;   // kết quả đọc ổ (cache chung, không treo UI)
        static DateTime _smartAt;
        static Task? _smartTask;
        Window? _keysWindow;                            // cửa sổ chính để lắng nghe phím tắt
        System.Windows.Interop.HwndSource? _devSrc;     // lắng nghe cắm/rút ổ (WM_DEVICECHANGE)
        DispatcherTimer? _devTimer;
        bool _devDirty;
        bool _devChecking;
        static bool _psWarm;
        readonly DiskPartitionViewModel _vm = new();
        readonly Dictionary<int, string> _hardBlock = new();      // Disk # -> Chẩn đoán lần trước đã chặn
        public const string ShortcutHelp =
            "Ctrl+A : Áp dụng các thao tác đang chờ\n" +
            "Ctrl+Z : Hoàn tác thao tác cuối\n" +
            "Ctrl+Y : Làm lại\n" +
            "Ctrl+D : Hủy tất cả thao tác đang chờ\n" +
            "Delete : Xóa phân vùng đang chọn\n" +
            "Ctrl+R : Di chuyển / Đổi kích thước\n" +
            "Ctrl+S : Chia phân vùng\n" +
            "Ctrl+E : Mở rộng phân vùng\n" +
            "Ctrl+F : Định dạng phân vùng\n" +
            "Ctrl+N : Tạo phân vùng (vùng trống)\n" +
            "F2     : Đặt tên phân vùng\n" +
            "F5     : Đọc lại ổ đĩa\n" +
            "Esc    : Bỏ chọn";
        readonly System.Collections.Concurrent.ConcurrentDictionary<(int, int), (long Min, long Cap)> _limits = new();
        ContentControl? _leftHost;
        readonly List<(PartInfo P, Action<bool> Set)> _selVisuals = new();
        int _selDisk = -1;
        bool _applying;
        bool _showList = true;
        bool _showMap = true;
        bool _showLegend = true;
        // Bảng theo cột: hàng (Grid) + mã khóa mỗi ô - để dời cột là đổi Column, không tạo lại UI
        readonly List<(Grid Row, string[] Keys)> _tblRows = new();
        /// <summary>
        /// The column set starts as computed for unbounded width.
        /// </summary>
        bool[] _colShown = PartitionLayoutMath.VisibleColumns(double.PositiveInfinity, null, null);

        static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
        static string UiSize(long b) => MeasuredText.UiDecimals(PartFmt.Size(b));
        static bool IsAdmin()
        {
            // Any failure to read the token counts as not elevated.
            try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch (Exception) { return false; }
        }

        public DiskPartitionView()
        {
            InitializeComponent();
            // Khi quay lại trang thì kiểm tra lại việc cắm/rút ổ đĩa đã bỏ lỡ lúc trang bị ẩn
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible && _loaded) CheckDevices();
            };
        }

        // Khóa trang bằng bản quyền. Thu hồi bản quyền -> Changed -> khóa lại; trở lại -> MỞ LẠI NGAY, không cần rời trang.
        bool ShopLocked()
        {
            var svc = ShopLicenseService.Instance;
            // The Changed handler is attached once per instance; each call after that only
            // re-checks the license.
            if (!_shopHooked)
            {
                _shopHooked = true;
                svc.Changed += () => Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        bool ok = svc.IsAllowed("tools.partition", out _);
                        // Chỉ "khóa ↔ mở" khi trạng thái thực sự đổi
                        if (ok && _shopLockShown) { _shopLockShown = false; Start(true); }
                        else if (!ok && IsVisible) ShopLocked();
                    }
                    catch (Exception ex) { Diag.Silent("Partition.ShopChanged", ex); }
                });
            }
            // When access is denied, the reason is assumed non-null for the banner text.
            if (svc.IsAllowed("tools.partition", out string? why)) return false;
            var st = svc.StateOf("tools.partition");
            _shopLockShown = true;
            Top.Children.Clear(); Root.Children.Clear();
            var b = ShopLicenseUi.BuildLockBanner(st, why!, () => ShopLicenseUi.RecheckWithFeedback(Window.GetWindow(this), "tools.partition"));
            b.Margin = new Thickness(0, 8, 0, 0);
            Root.Children.Add(b);
            return true;
        }

        public void Prefetch()
        {
            if (_loaded || _prefetch != null || _loading) return;       // khỏi đua với Start() đã chạy rồi
            // Chạy NGẦM khi màn hình còn hiện giao diện nền: lần mở sau đã có sẵn dữ liệu nên KHÔNG khóa giao diện một cái
            _prefetch = Task.Run(() => _vm.Refresh());
        }

        /// Khung chữ xám thay cho ô trống "Đang đọc Ổ đĩa..." - tỉ lệ 2 cột GIỐNG màn hình thật
        void Skeleton()
        {
            static Border Bar(double h, double op)
            {
                var bar = new Border
                {
                    Height = h, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 10), Opacity = op,
                };
                bar.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
                return bar;
            }
            Root.Children.Clear(); Top.Children.Clear();
            var grid = new Grid();
            // Cùng độ rộng cột trái với màn hình thật
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PartitionLayoutMath.SideWidth(ActualWidth)) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new StackPanel();
            // Opacity fades per bar: 0.9 - 7 × 0.07 = 0.41 for the eighth bar.
            for (int i = 0; i < 8; i++) left.Children.Add(Bar(28, 0.9 - i * 0.07));
            var right = new StackPanel();
            right.Children.Add(Bar(34, 1.0));
            // 0.85 down to 0.85 - 4 × 0.1 = 0.45 for the fifth bar.
            for (int i = 0; i < 5; i++) right.Children.Add(Bar(26, 0.85 - i * 0.1));
            right.Children.Add(Bar(60, 0.8));
            Grid.SetColumn(left, 0); Grid.SetColumn(right, 2);
            grid.Children.Add(left); grid.Children.Add(right);
            Root.Children.Add(Muted("Đang đọc ổ đĩa và phân vùng từ Windows..."));
            Root.Children.Add(grid);
        }

        public async void Start(bool force = false, bool keepPending = false)
        {
            // keepPending re-reads the disks and puts the queue back on top of the fresh layout.
            var keep = keepPending ? _vm.PendingOperations.ToList() : null;
            if (keepPending) force = true;
            // Start is async void and has several callers, so this flag keeps two refreshes from
            // overlapping.
            if (_loading) return;
            if (ShopLocked()) return;                                   // bản quyền Shop lên SAU khi đã đang mở trang
            // A prefetch that is still pending means fresh data is coming, so it is awaited
            // instead of rebuilding from the old data.
            if (!force && _loaded && _prefetch == null)                 // đã mở rồi: quay lại là dựng ngay, không đọc lại
            {
                Build();
                return;
            }
            _loading = true;

            // Có Prefetch đang chạy? Xong kịp trong 150 ms thì khỏi dựng khung chữ
            bool hadPrefetch = !force && _prefetch != null;
            if (hadPrefetch)
            {
                var p = _prefetch!;                                     // đã kiểm tra != null ngay trên dòng này
                if (!p.IsCompleted)
                    hadPrefetch = ReferenceEquals(await Task.WhenAny(p, Task.Delay(150)), p);
            }
            if (!hadPrefetch) Skeleton();

            try
            {
                // A prefetch that ran past 150 ms is still awaited instead of starting a second
                // refresh.
                if (!force && _prefetch != null) await _prefetch;
                else await Task.Run(() => _vm.Refresh());
                if (keep != null) { foreach (var op in keep) _vm.PendingOperations.Add(op); _vm.Simulate(); }
                _loaded = true;
                // Diagnostic blocks are cleared only after a successful refresh; a failed one
                // keeps them.
                _hardBlock.Clear();
            }
            catch (Exception ex) { Diag.Log("Partition", "Warn", "Mở trang phân vùng lỗi: " + Diag.Reason(ex), ex); }
            finally { _loading = false; _prefetch = null; }
            // Build runs even when the refresh failed, so the page never stays on the skeleton.
            Build();
            // A forced re-read with no device change flagged skips the device check; any other
            // path still compares layouts.
            if (force && !_devDirty) { }                // vừa đọc lại sau thao tác: không cần soi USB thêm
            else CheckDevices();
            if (!_psWarm && IsAdmin())                  // nạp sẵn module Storage cho LẦN ÁP DỤNG ĐẦU
            {
                // The flag is static and set before the task starts, so the module is preloaded at
                // most once per process, however many views call this.
                _psWarm = true;
                Task.Run(() => { try { DiskPartitionManagerService.RunPs("Import-Module Storage -ErrorAction SilentlyContinue", 120000); } catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); } });
            }

            await TakeBootOutcome();
            await TakePagefileResume();

            _limits.Clear();
            _vm.Disks.Where(d => d.Unsupported.Length == 0).SelectMany(d => d.Parts)
                .Where(p => p.Kind is PartKind.System or PartKind.Data && p.FileSystem == "NTFS" && p.PartitionNumber > 0).ToList();
        }

        // Đọc kết quả các thao tác đã chạy lúc khởi động lại: báo kết quả, hoặc chạy tiếp phần còn dở
        async Task TakeBootOutcome()
        {
            var o = default(NativeBootService.Outcome?);
            if (!IsAdmin()) return;
            var lines = new System.Text.StringBuilder();

            // Each boot-time line is logged and also collected into the message shown to the user.
            try { var oo = await Task.Run(() => NativeBootService.TakeOutcome(c => { Diag.Log("Partition", "Info", $"Khởi động lại · {c}"); lines.AppendLine(c); })); o = oo; }       // KHÔNG nuốt lỗi thầm lặng: ghi lại đúng như đã chạy
            catch (Exception ex) { Diag.Log("Partition", "Warn", "Đọc kết quả chạy lúc khởi động lỗi: " + Diag.Reason(ex), ex); return; }
            if (o is not { } outcome)
            {
                string? intr0 = null;
                try { intr0 = await Task.Run(() => NativeBootService.TakeInterrupted()); }
                catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); }
                // No outcome but an interrupted run: the message is shown and the disks are
                // re-read.
                if (intr0 != null) { Info(intr0); Start(force: true); }
                return;
            }

            // There are three outcomes: a failure is reported, full success is reported, and
            // leftover steps are run in the progress dialog. Each path then re-reads the disks.
            // Once no step is left to run, BitLocker and Windows RE are put back (RestoreBootAsync).
            async Task RestoreBoot()
            {
                try { await RestoreBootAsync(outcome); }
                catch (Exception ex) { Diag.Log("Partition", "Warn", "Bật lại BitLocker / Windows RE sau khởi động lỗi: " + Diag.Reason(ex), ex); }
            }
            if (!outcome.AllOk)
            {
                await RestoreBoot();
                await TakePagefileResume();
                Info("Thao tác lúc khởi động lại CHƯA hoàn tất:\n" + outcome.Text + "\n" + lines?.ToString() + "\nNếu có banner \"Chạy tiếp\" phía trên, bấm để hoàn tất (phân vùng đang được ẩn an toàn, dữ liệu phần chưa chép vẫn nguyên ở vị trí cũ).");
                Start(force: true);
            }
            else if (outcome.Remaining.Count == 0)
            {
                await RestoreBoot();
                await TakePagefileResume();
                Info("✅ Đã thực hiện xong lúc khởi động lại:\n" + outcome.Text + "\n" + lines?.ToString());
                Start(force: true);
            }
            else
            {
                // Còn việc dở sau lần khởi động: chạy tiếp phần còn lại
                PartitionLog.Begin("Chạy tiếp sau khởi động lại: " + string.Join(" ; ", outcome.Remaining.Select(x => x.Description)));
                PartitionLog.Line("Kết quả lúc khởi động:\n" + outcome.Text);
                var dlg = new Partition.ProgressDialog(Owner, outcome.Remaining, null);
                dlg.ShowDialog();
                await RestoreBoot();
                await TakePagefileResume();
                Start(force: true);
            }
        }

        // Pagefile đã rời ổ sau khởi động lại: khớp lại hàng đợi cũ với ổ hiện tại rồi chạy tiếp; không khớp thì trả cài đặt pagefile như cũ.
        async Task TakePagefileResume()
        {
            // This asks at most once per view instance, and only for an elevated user with a
            // pagefile reboot pending.
            if (!IsAdmin() || _pagefileAsked || !PagefileReboot.Pending) return;
            var st = PagefileReboot.Load();
            // A pending flag with no readable state cannot be resumed, so the pagefile settings
            // are restored.
            if (st == null) { PagefileReboot.Restore(null); return; }
            if (!PagefileReboot.MovedAway(st)) return;            // pagefile chưa rời ổ: chưa hỏi
            _pagefileAsked = true;
            var lines = new System.Text.StringBuilder();
            await Task.Run(() => PagefileReboot.DeleteStale(st.From, l => lines.AppendLine(l)));       // xóa pagefile cũ còn sót TRƯỚC khi xếp lại
            var queue = new List<PartitionOperation>();
            foreach (var op in st.Queue)
            {
                int n = DiskFingerprint.FindDisk(op.DiskUniqueId, _vm.Disks.Select(x => (x.Number, x.UniqueId)));
                // A negative result means the disk ID was not found; the operation keeps its old
                // number and Validate decides whether it still fits.
                if (n >= 0) op.DiskNumber = n;                    // Windows có thể đánh số lại ổ sau khởi động: tìm lại theo mã ổ
                queue.Add(op);
            }
            var still = OperationPlanner.Validate(_vm.Disks, queue);
            // An empty queue is treated like a mismatch: nothing can be resumed, so the pagefile
            // settings are restored.
            if (still.Count > 0 || queue.Count == 0)
            {
                PagefileReboot.Restore(l => lines.AppendLine(l));
                Info("Đã khởi động lại nhưng hàng đợi cũ không còn khớp ổ hiện tại:\n" + string.Join("\n", still) + "\n\n" + lines?.ToString() + "\nHãy xếp lại thao tác.");
                return;
            }
            _vm.AddPlan(queue);
            Build();                          // hiện các thao tác đang chờ
            // The flag is set before Apply() is called, so that run is marked as resuming after
            // the pagefile move.
            _pagefileResume = true;
            Info($"✅ Pagefile đã rời ổ {st.From}: {lines}\nBấm Có ở hộp tiếp theo để chạy tiếp {queue.Count} thao tác (thu nhỏ ổ Windows). Cài đặt pagefile sẽ được trả như cũ sau khi xong.");
            Apply();
        }

        static void PrefetchSmart()
        {
            // One read at a time: this returns while a read is in flight or the cache is younger
            // than SmartMaxAge.
            if (_smartTask is { IsCompleted: false } || (_smart != null && DateTime.Now - _smartAt < SmartMaxAge)) return;   // đang đọc dở / còn mới: khỏi đọc lại
            _smartTask = Task.Run(() => { try { _smart = Collector.CollectStorage().Item1; _smartAt = DateTime.Now; } catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); } });
        }

        // Không để cache rỗng đọc lỗi "đĩa còn mới" một cách sai sự thật: chờ prefetch / đọc lại khi hết hạn, và kèm mốc thời gian
        static async Task<(IReadOnlyList<DiskDriveInfo>? Disks, string Age)> SmartCacheAsync()
        {
            // The static cache is shared by every instance. An ongoing read is awaited first, so a
            // prefetch that has not finished is never taken as "no data".
            if (_smartTask != null) try { await _smartTask.ConfigureAwait(false); } catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); }
            if (_smart != null && DateTime.Now - _smartAt < SmartMaxAge)
                return (_smart, "dùng kết quả đọc lúc " + _smartAt.ToString("HH:mm:ss")
                    + " (" + (int)(DateTime.Now - _smartAt).TotalSeconds + " s trước)");
            // If the new read fails, the previous list, which may be stale or null, is returned
            // with the error text instead of an age.
            try { _smart = Collector.CollectStorage().Item1; _smartAt = DateTime.Now; return (_smart, "đọc mới"); }
            catch (Exception ex) { return (_smart, L("lỗi đọc: ", "read error: ") + Diag.UserReason(ex)); }
        }

        void HookKeys()
        {
            var win = Window.GetWindow(this);
            // Removing the handler before adding it keeps a single one-shot Loaded handler,
            // however often this runs before the view is in a window.
            if (win == null) { Loaded -= OnLoadedHookKeys; Loaded += OnLoadedHookKeys; return; }     // chưa trong cây hiển thị
            if (ReferenceEquals(win, _keysWindow)) return;
            // When the view moves to another window, the old window's key handler is removed
            // first.
            if (_keysWindow != null) _keysWindow.PreviewKeyDown -= OnWindowKey;
            _keysWindow = win;
            win.PreviewKeyDown += OnWindowKey;
            HookDevices(win);
        }

        // Lắng nghe cắm/rút ổ đĩa (WM_DEVICECHANGE) để khỏi chia nhầm ổ khi Windows đánh số lại (Ổ 1 trở thành Ổ 2)
        void HookDevices(Window w)
        {
            if (PresentationSource.FromVisual(w) is not System.Windows.Interop.HwndSource src)
            {
                // The HWND does not exist yet, so hooking is retried once the window's source is
                // initialized.
                w.SourceInitialized += (s, e) => HookDevices(w);      // HWND chưa có: đợi lần hiển thị đầu
                return;
            }
            if (ReferenceEquals(src, _devSrc)) return;
            _devSrc?.RemoveHook(DeviceProc);
            _devSrc = src;
            src.AddHook(DeviceProc);

            // Nghe thêm báo đổi bố cục ổ từ DeviceWatcherService
            DeviceWatcherService.OnStorageLayoutChanged -= OnStorageLayoutChanged;
            DeviceWatcherService.OnStorageLayoutChanged += OnStorageLayoutChanged;
        }
        void OnStorageLayoutChanged()
        {
            try
            {
                // Work is moved onto this view's dispatcher because the check touches UI state.
                Dispatcher.BeginInvoke(() =>
                {
                    // If a check is already running, it is deferred to the timer instead of being
                    // dropped, so a change that arrives mid-check is still read.
                    if (_devChecking) ScheduleDeviceCheck();
                    else CheckDevices(confirmed: true);
                });
            }
            catch (Exception ex) { Diag.Silent("DiskPartition.LayoutChanged", ex); }
        }
        nint DeviceProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == 0x0219)    // WM_DEVICECHANGE: cắm/rút USB, đổi ổ đĩa
            {
                long evt = wParam.ToInt64();
                if (evt == 0x8000 || evt == 0x8004 || evt == 7)   // ARRIVAL / REMOVECOMPLETE / EVENTARRIVAL
                    ScheduleDeviceCheck();
            }
            // handled is never set, so other hooks still receive device messages.
            return nint.Zero;
        }
        void ScheduleDeviceCheck()
        {
            _devTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _devTimer.Tick -= OnDevTick; _devTimer.Tick += OnDevTick;   // dọn sự kiện cũ
            // Stop then Start restarts the 1.5 s interval, so a burst of device events becomes one
            // check 1.5 s after the last event.
            _devTimer.Stop(); _devTimer.Start();
        }
        void OnDevTick(object? sender, EventArgs e)
        {
            _devTimer!.Stop();
            CheckDevices();
        }

        async Task CheckDevices(bool confirmed = false)
        {
            if (!_loaded || _loading || _devChecking) return;
            // A change while applying or hidden is only flagged; the IsVisibleChanged handler and
            // the check after a forced Start pick it up later.
            if (_applying || !IsVisible) { _devDirty = true; return; }
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                // Đang có cửa sổ modal: không đọc lại lúc này, thử lại sau
                ScheduleDeviceCheck();
                return;
            }
            _devChecking = true;
            try
            {
              // Có thao tác đang chờ thì so CẢ DANH SÁCH ổ, không thì so bố cục
              Func<IEnumerable<DiskLayout>, string> key = _vm.PendingOperations.Count > 0 ? LayoutDrift.Roster : LayoutDrift.Layout;
              string before = key(_vm.Disks);
              List<DiskLayout> now;
              try { now = await Task.Run(() => DiskPartitionManagerService.ReadLayout()); }
              catch (Exception) { return; }                              // WMI/diskpart lỗi thoáng qua không được nuốt cờ "đã đổi"
              // The dirty flag is cleared only after a read succeeds, so a failed read leaves the
              // pending change to be checked again.
              _devDirty = false;
              // An empty read counts as a failed read, not as "every disk was removed", so it
              // never triggers a reload that would cancel pending operations.
              if (_applying || _loading || now.Count == 0 || key(now) == before) return;
              var shown = now;
              if (!confirmed)
              {
                  // Chờ tín hiệu chắc chắn: WM_DEVICECHANGE không xác nhận được lúc USB đã thực sự ổn định
                  await Task.Delay(1500);
                  try { shown = await Task.Run(() => DiskPartitionManagerService.ReadLayout()); }
                  catch (Exception) { return; }
              }
              // Both reads must agree with each other and still differ from the loaded list; only
              // then does a reload go ahead.
              if (_applying || _loading || shown.Count == 0 || key(shown) != key(now) || key(shown) == key(_vm.Disks)) return;   // cảm biến nhiễu: đã thay đổi rồi thay đổi ngược lại trong lúc chờ
              // Cửa sổ modal mở ra trong lúc đang đọc: để sau mới đọc lại
              if (System.Windows.Interop.ComponentDispatcher.IsThreadModal) { ScheduleDeviceCheck(); return; }
              // The count is taken before Start(force: true) re-reads the disks, so the message
              // reports how many operations were queued.
              int cancel = _vm.PendingOperations.Count;
              PartitionLog.Line("ⓘ Phát hiện cắm / rút ổ đĩa - đọc lại danh sách ổ" + (cancel > 0 ? $" (hủy {cancel} thao tác đang chờ)" : ""));
              if (cancel > 0)
                  Info("Phát hiện CẮM / RÚT ổ đĩa - Windows có thể đã đánh số lại các ổ (Ổ 1 có thể thành Ổ 2...).\n\n" +
                       $"Để KHÔNG chia nhầm ổ, {cancel} thao tác đang chờ đã được HỦY và danh sách ổ được đọc lại.\n" +
                       "Hãy chọn lại đúng ổ (xem tên ổ / dung lượng) rồi xếp lại thao tác.");
              Start(force: true);              // đọc lại NGAY
            }
            finally { _devChecking = false; }
        }
        void OnLoadedHookKeys(object? sender, RoutedEventArgs e) { Loaded -= OnLoadedHookKeys; HookKeys(); }
        void OnWindowKey(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!IsVisible || _keysWindow == null || !_keysWindow.IsActive) return;   // chỉ khi đang ở chính trang này
            if (_applying) return;                                  // KHÔNG phản ứng phím khi đang Apply
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox || Keyboard.FocusedElement is System.Windows.Controls.PasswordBox)
                return;                                       // đang gõ trong ô nhập thì không kích hoạt phím tắt
            // Without elevation, no shortcut runs.
            if (!IsAdmin()) return;

            var mods = Keyboard.Modifiers;
            // Only plain Ctrl matches; Ctrl+Shift or Ctrl+Alt leave the key alone.
            bool ctrl = mods == System.Windows.Input.ModifierKeys.Control;
            bool none = mods == System.Windows.Input.ModifierKeys.None;
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;   // Alt làm WPF đẩy event qua Key.System
            Action? act = null;

            if (ctrl)
            {
                switch (key)
                {
                    case System.Windows.Input.Key.A: act = () => { if (_vm.PendingOperations.Count > 0) Apply(); else Info("Chưa có thao tác nào đang chờ để Áp dụng."); }; break;
                    case System.Windows.Input.Key.Z: act = () => { if (_vm.PendingOperations.Count > 0) { _vm.UndoLast(); Build(); } }; break;
                    case System.Windows.Input.Key.Y: act = () => { if (_vm.CanRedo) { _vm.Redo(); Build(); } }; break;
                    case System.Windows.Input.Key.D: act = () => { if (_vm.PendingOperations.Count > 0 && Ask($"Hủy tất cả {_vm.PendingOperations.Count} thao tác đang chờ?")) { _vm.Discard(); Build(); } }; break;
                    case System.Windows.Input.Key.R: act = () => DoResize(false); break;
                    case System.Windows.Input.Key.S: act = () => DoResize(true); break;
                    case System.Windows.Input.Key.E: act = DoExtendWizard; break;
                    case System.Windows.Input.Key.F: act = () => DoDestroy(true); break;
                    case System.Windows.Input.Key.N: act = DoCreate; break;
                }
            }
            else if (none)
            {
                switch (key)
                {
                    case System.Windows.Input.Key.Delete: act = () => DoDestroy(false); break;
                    case System.Windows.Input.Key.F2: act = DoLabel; break;
                    case System.Windows.Input.Key.F5: act = () => Reload(); break;
                    // Esc is consumed only when something is selected; otherwise it passes to the
                    // rest of the window.
                    case System.Windows.Input.Key.Escape: if (_vm.Selected != null || _selDisk >= 0) act = ClearSelection; break;
                }
            }
            if (act == null) return;

            // Handled is set only for a matched shortcut, so other keys reach the page normally.
            e.Handled = true;
            // A failing shortcut is logged instead of escaping the key handler.
            try { act(); } catch (Exception ex) { Diag.Log("Partition", "Warn", "Phím tắt lỗi: " + Diag.Reason(ex), ex); }
        }
        void ClearSelection()
        {
            _vm.Selected = null;
            _selDisk = -1;
            // Every highlighted partition visual is reset, then the side panel is rebuilt without
            // a selection.
            foreach (var v in _selVisuals) v.Set(false);
            if (_leftHost != null) _leftHost.Content = LeftPanel();
        }
    }
}
