using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf
{
    public partial class MainWindow : Window
    {
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HWND first exists here, so the hooks and the power-notification registration
            // that need it are done in this method. Window fitting runs outside the try, so it
            // still happens if registration throws. A throw partway through skips the remaining
            // steps.
            InitWindowFit();
            try
            {
                var wih = new System.Windows.Interop.WindowInteropHelper(this);
                _hwndSrc = HwndSource.FromHwnd(wih.Handle);
                _hwndSrc?.AddHook(PowerWndProc);
                _hwndSrc?.AddHook(DeviceWndProc);
                DeviceWatcherService.OnStorageDevicesChanged += OnStorageDevicesChanged;
                DeviceWatcherService.OnGpuDevicesChanged += OnGpuDevicesChanged;
                DeviceWatcherService.StartVolumePoll();
                _powerNotify = BatteryService.RegisterPowerNotifications(wih.Handle);
                InitAutoRefresh();
            }
            catch (Exception ex) { Diag.Log("MainWindow", "Warn", "Không đăng ký được thông báo nguồn: " + ex.Message, ex); }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The base call runs first so Closing handlers can cancel. The close confirmation is
            // asked only if nothing has cancelled yet.
            base.OnClosing(e);
            if (!e.Cancel && !InstallHubWindow.ConfirmAppClose())
            {
                e.Cancel = true;
            }
            // Chỉ thu vào khay khi người dùng đóng cửa sổ (nút X / Alt+F4) và đang bật thu vào khay.
            // Máy tắt / Windows restart: đóng bình thường, không thu vào khay.
            if (!e.Cancel && _userPressedClose
                && AppSettings.MinimizeToTray && AppSettings.TrayEnabled)
            {
                App.RequestTrayOnlyAfterExit();
            }
            // The flag is reset on every close attempt, even a cancelled one. A later close
            // started by Windows is then not mistaken for the X button.
            _userPressedClose = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Hooks, event handlers and power notifications are removed before the base close.
                _hwndSrc?.RemoveHook(PowerWndProc);
                _hwndSrc?.RemoveHook(DeviceWndProc);
                DeviceWatcherService.OnStorageDevicesChanged -= OnStorageDevicesChanged;
                DeviceWatcherService.OnGpuDevicesChanged -= OnGpuDevicesChanged;
                DeviceWatcherService.Stop();
                BatteryService.UnregisterPowerNotifications(_powerNotify); // GỠ TRƯỚC khi Close
            }
            catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
            base.OnClosed(e);
        }

        /// <summary>Nhận WM_POWERBROADCAST và lệnh SC_CLOSE ở tầng Windows.</summary>
        nint PowerWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // This is WM_SYSCOMMAND with SC_CLOSE. The low four bits of wParam are masked off
            // first, because the command value must be compared without them. The flag lets
            // OnClosing tell a user close apart from a shutdown or restart.
            if (msg == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF060)
                _userPressedClose = true; // SC_CLOSE: nút X, Alt+F4
            if (msg == WM_POWERBROADCAST)
            {
                int ev = (int)(wParam.ToInt64() & 0xFFFF);
                if (ev == 10                       // PBT_APMPOWERSTATUSCHANGE
                    || ev == PBT_POWERSETTINGCHANGE
                    || ev == PBT_APMRESUMEAUTOMATIC  // 0x0012: máy thức dậy
                    || ev == 7)                       // 0x0007: máy thức dậy do người dùng
                {
                    // A power-setting change refreshes battery data only for the AC/DC setting.
                    // Status-change and resume events always invalidate the cache. OnPowerChanged
                    // runs for every one of these events.
                    if (ev != PBT_POWERSETTINGCHANGE || BatteryService.IsAcDcSetting(lParam))
                    {
                        BatteryService.InvalidateCache();
                        RequestAutoRefresh(ev == PBT_APMRESUMEAUTOMATIC || ev == 7 ? "máy thức dậy" : "cắm / rút sạc");
                    }
                    OnPowerChanged();
                }
            }
            // The hook never sets handled, so every message still reaches normal window
            // processing.
            return IntPtr.Zero;
        }

        async void OnPowerChanged()
        {
            SystemTrayService.NotifyPowerChanged();
            // Each power event takes a new generation number. An older retry sequence sees the
            // mismatch after its delay and stops, so only the newest event keeps refreshing.
            int gen = ++_powerGen;

            // 3 lần: ngay / 0.7s / 2.2s - số liệu pin có thể chưa cập nhật ngay khi cắm / rút sạc.
            try
            {
                await RefreshBatteryAsync(force: true);
                // The delays are 700 ms and then 1500 ms, so the three reads happen at about 0,
                // 0.7 and 2.2 seconds. Only the later two reads check the generation; the first
                // read always runs.
                await Task.Delay(700);        if (gen != _powerGen) return;
                await RefreshBatteryAsync(force: true);
                await Task.Delay(1500);       if (gen != _powerGen) return;
                await RefreshBatteryAsync(force: true);
            }
            catch (Exception ex) { Diag.Log("MainWindow", "Warn", "Làm mới pin sau sự kiện nguồn lỗi: " + ex.Message, ex); }
        }

        private async Task RefreshBatteryAsync(bool force)
        {
            // Forced refreshes queue behind the gate. Other refreshes use a zero timeout, so they
            // return at once without reading if a refresh is already running.
            if (force)
            {
                await _batGate.WaitAsync();
            }
            else if (!await _batGate.WaitAsync(0))
            {
                return;
            }

            // The gate is released in finally, including on the early return when the window is no
            // longer loaded.
            try
            {
                var snapshot = await BatteryService.ReadAsync(false);
                if (!IsLoaded) return;
                SetFooterBattery(snapshot, null);
                RefreshLive(true);
            }
            catch (Exception ex) { Diag.Log("MainWindow", "Warn", "Làm mới pin lỗi: " + ex.Message, ex); }
            finally { _batGate.Release(); }
        }

        void ChkDark_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Apply(ChkDark.IsChecked == true, true);
        }

        void BtnQuickTheme_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Apply(!ThemeManager.IsDark, true);
        }

        void BtnQuickLang_Click(object sender, RoutedEventArgs e)
        {
            LanguageSwitch.Request(LanguageManager.IsEnglish ? "vi" : "en");
        }

        void UpdateQuickLangButton()
        {
            if (BtnQuickLang == null) return;
            BtnQuickLang.Content = LanguageManager.IsEnglish ? "EN" : "VI"; // hiển thị ngôn ngữ ĐANG dùng
            BtnQuickLang.ToolTip = LanguageManager.IsEnglish
                ? "English — click to switch to Vietnamese"
                : "Tiếng Việt — bấm để chuyển English";
        }

        void UpdateQuickThemeButton()
        {
            // Hiển thị icon đúng trạng thái: nền Tối → mặt trời; nền Sáng → mặt trăng.
            if (BtnQuickTheme != null)
                Ui.SetIcon(BtnQuickTheme, ThemeManager.IsDark ? "sun" : "moon");
            // Tooltip theo nền hiện tại.
            if (BtnQuickTheme != null)
                BtnQuickTheme.ToolTip = LanguageManager.Translate(ThemeManager.IsDark
                    ? "Đang nền Tối. Bấm chuyển sang nền Sáng"
                    : "Đang nền Sáng. Bấm chuyển sang nền Tối");
        }

        void OnThemeChanged()
        {
            // Đồng bộ trạng thái các nút hiển thị theo theme hiện tại.
            ChkDark.IsChecked = ThemeManager.IsDark;
            UpdateQuickThemeButton();
            // Cached page views are dropped so the next ShowPage builds them with the new theme.
            // The current page is rebuilt only when loaded data exists and no load is running.
            foreach (var entry in _pageCache.Values)
                entry.View = null; // page views được tạo mới cho theme mới
            if (IsLoaded && !_loading && _all.Count > 0)
                ShowPage(_page);
            UpdateGlance();
            ApplyAdWebTheme();
        }

        private void Tree_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is NavNode n && n.Key != null)
            {
                if (n.Key == "pwrsaver")
                {
                    // Luôn có sẵn trang Đánh giá pin ở nền để khi popup đóng, dashboard không trống.
                    if (_page != "pwr" && _page != "pwrtest")
                    {
                        // TextChanged is detached while the search box is cleared, so clearing
                        // does not start the search debounce timer.
                        TxtSearch.TextChanged -= TxtSearch_TextChanged;
                        TxtSearch.Text = "";
                        TxtSearch.TextChanged += TxtSearch_TextChanged;
                        ShowPage("pwr");
                    }
                    // Selecting this node fires SelectedItemChanged, and the mouse-up handler can
                    // also fire for the same click. The flag stays set until the queued open runs,
                    // so a second request returns instead of opening a second popup.
                    if (_openingSaverFromTree) return;
                    _openingSaverFromTree = true;
                    // Opening is queued at Input priority so the selection change finishes before
                    // the popup appears.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { OpenBatterySaverPopup(); }
                        finally { _openingSaverFromTree = false; }
                    }), System.Windows.Threading.DispatcherPriority.Input);
                    return;
                }
                TxtSearch.TextChanged -= TxtSearch_TextChanged;
                TxtSearch.Text = "";                 // xóa tìm kiếm → hiện lại toàn bộ trang
                TxtSearch.TextChanged += TxtSearch_TextChanged;
                ShowPage(n.Key);
            }
        }

        // Bắt sự kiện chuột ngay ở phần tử đã được cây chọn: popup tiết kiệm pin mở mỗi lần bấm,
        // kể cả khi node đã đang được chọn.
        private void Tree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DependencyObject d = e.OriginalSource as DependencyObject;
                while (d != null && !(d is TreeViewItem)) d = VisualTreeHelper.GetParent(d);
                if (!(d is TreeViewItem tvi)) return;
                if (!(tvi.DataContext is NavNode n) || n.Key != "pwrsaver") return;
                if (!tvi.IsSelected || _openingSaverFromTree) return;
                _openingSaverFromTree = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { OpenBatterySaverPopup(); }
                    finally { _openingSaverFromTree = false; }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            catch (Exception ex) { Diag.Silent("MainWindow.TreePreviewMouseUp", ex); }
        }

        /// <summary>The web test as its button runs it, for the tools window's Device page.</summary>
        internal void OpenWebTest() => BtnWebTest_Click(this, new RoutedEventArgs());

        // Mở trang Test máy tính; link được dựng ngoài luồng UI.
        private async void BtnWebTest_Click(object sender, RoutedEventArgs e)
        {
            if (_openingTestLink) return;
            _openingTestLink = true;
            // Telemetry has its own try, so a failure there cannot stop the page from opening.
            try { AppTelemetryService.TrackWebTestClick(); } catch (Exception ex) { Diag.Silent("MainWindow.WebTestTrack", ex); }
            try
            {
                TxtStatus.Text = "Đang mở trang Test máy tính...";
                // Both the WMI lookups and the browser launch run off the UI thread. The
                // _openingTestLink flag stops a second click from starting a parallel build while
                // one is in progress.
                string trackingUrl = await Task.Run(BuildTestLaptopUrl);
                bool opened = await Task.Run(() => LaunchBrowser(trackingUrl));
                TxtStatus.Text = opened
                    ? "Đã mở trình duyệt: " + HostOf(trackingUrl)
                    : "Không mở được trình duyệt mặc định";
            }
            catch (Exception ex)
            {
                Diag.Log("MainWindow", "Warn",
                    "Mở trang Test máy tính lỗi: " + Diag.Reason(ex), ex);
                try
                {
                    TxtStatus.Text = "Không mở được trang Test máy tính";
                }
                catch (Exception uiEx) { Diag.Silent("MainWindow.Catch", uiEx); }
            }
            finally { _openingTestLink = false; }
        }

        // Dựng link test: tên máy + hệ điều hành + phiên bản ứng dụng. Tên máy và hệ điều hành
        // chỉ tra WMI cho đến khi có kết quả.
        private string BuildTestLaptopUrl()
        {
            // This runs on a worker thread. Values are cached only when non-empty, so a failed or
            // blank WMI lookup is retried on the next click.
            if (string.IsNullOrEmpty(_tlDevice))
            {
                var cs = Wmi.First("Win32_ComputerSystem", "root\\cimv2", null, "Hệ thống", "Manufacturer,Model");
                var prod = Wmi.First("Win32_ComputerSystemProduct", "root\\cimv2", null, "Hệ thống", "Version");
                string dev = TestLaptopLink.Device(cs?.S("Manufacturer"), cs?.S("Model"), prod?.S("Version"));
                if (dev.Length > 0) _tlDevice = dev;
            }
            if (string.IsNullOrEmpty(_tlOs))
            {
                string os = TestLaptopLink.ShortOs(
                    Wmi.First("Win32_OperatingSystem", "root\\cimv2", null, "Hệ thống", "Caption")?.S("Caption"));
                if (os.Length > 0) _tlOs = os;
            }
            return TestLaptopLink.Build(_tlDevice, _tlOs, TestLaptopLink.AppVersion());
        }

        private static bool LaunchBrowser(string url)
        {
            if (ShellLaunch.Open(url)) return true;
            Diag.Log("MainWindow", "Warn", "Không mở được trình duyệt: " + url, null);
            return false;
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            AppTelemetryService.ForceOnlineRefresh();
            // Forced collection is ended in finally, so it also ends when loading throws.
            try { await LoadAsync(); }
            finally { AppTelemetryService.EndForcedCollection(); }
        }

        private void BtnStress_Click(object sender, RoutedEventArgs e)
        {
            // A closed window reports IsLoaded false, so a new one is created. Setting Owner keeps
            // the test window above this one and closes it together with this window.
            if (_stress != null && _stress.IsLoaded) { _stress.Activate(); return; }
            _stress = new StressTestWindow { Owner = this };
            AppTelemetryService.TrackEvent("stress_test");
            _stress.Show();
        }

        void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // Stop and then Start restarts the debounce interval on each keystroke.
            _searchTimer.Stop();   // debounce: chờ sau ký tự cuối
            _searchTimer.Start();
        }

        void BtnClearSearch_Click(object sender, RoutedEventArgs e) { TxtSearch.Text = ""; }

        /// <summary>
        /// Thả chuột trái trên một ô: dòng có thao tác thì chạy thao tác, ô hyperlink mở
        /// website liên quan, ô bình thường hiện giải thích.
        /// </summary>
        private void Grid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Buttons inside a cell handle their own clicks. Otherwise the priority is row action
            // first, then hyperlink, then help.
            if (IsInsideButton(e.OriginalSource as DependencyObject)) return; // nút trong ô: bỏ qua
            var row = ItemsControl.ContainerFromElement(InfoGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            var r = row?.Item as InfoRow;
            if (r == null) return;
            if (r.ClickAction != null) { RunAction(r); return; }
            if (r.IsHyperlink) { OpenLink(r); return; }           // mở ngay
            if (r.HasHelp) ShowRowHelp(row, r);
        }

        private static bool IsInsideButton(DependencyObject d)
        {
            // Đi ngược lên cây hiển thị; phần tử không phải Visual thì theo cây logic.
            while (d != null)
            {
                if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements
                // such as text runs are walked through the logical tree instead.
                if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                    d = VisualTreeHelper.GetParent(d);
                else
                    d = LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>Click vào icon Google trên mỗi ô của bảng: mở tra cứu thủ công.</summary>
        private void GoogleButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // ngăn Grid_PreviewMouseLeftButtonUp mở liên kết trùng lặp
            if (sender is FrameworkElement fe && fe.DataContext is InfoRow r) OpenGoogle(r);
        }

        private async void OpenGoogle(InfoRow r)
        {
            try
            {
                string url = r?.GoogleUrl;
                // A null row reports "not opened" instead of throwing. The URL is read beforehand
                // so the status can show its host.
                bool opened = await Task.Run(() => r != null && r.OpenGoogle());
                TxtStatus.Text = opened
                    ? LanguageManager.Translate("Đã mở Google: ") + HostOf(url)
                    : LanguageManager.Translate("Không mở được Google");
            }
            catch (Exception ex) { TxtStatus.Text = L("Không mở được Google: ", "Could not open Google: ") + Diag.UserReason(ex); }
        }

        /// <summary>Hiện nội dung giải thích đã biên soạn cho dòng.</summary>
        private void ShowRowHelp(DataGridRow row, InfoRow r)
        {
            if (ValrolioDetailHost.IsSuppressed(r)) return; // tooltip HN/KT đã mở thay
            var node = HelpContent.ForRow(r);
            if (node == null) return;
            GuessFlyout.Show(row, node, true, r);
        }

        private void InfoGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            if (e.Key != Key.C && e.Key != Key.Insert) return;
            // The key is marked handled, so Ctrl+C and Ctrl+Insert copy only the selected value
            // and not the grid's built-in row copy. The copy is not awaited; CopyTextAsync reports
            // its own errors.
            e.Handled = true;
            var sel = Selected;
            if (sel != null) CopyTextAsync(sel.DisplayValue, "Đã sao chép giá trị: " + Short(sel.DisplayValue));
        }

        void MenuOpenLink_Click(object s, RoutedEventArgs e)
        {
            // A Google lookup takes priority over the row's own link.
            if (Selected != null && Selected.HasGoogleLookup) { OpenGoogle(Selected); return; }
            if (Selected != null && Selected.IsHyperlink)
            {
                if (Selected.ClickAction != null) RunAction(Selected); // dòng có thao tác thì chạy thao tác
                else OpenLink(Selected);
            }
            else TxtStatus.Text = "Dòng này không phải liên kết";
        }

        async void MenuCopyLink_Click(object s, RoutedEventArgs e)
        {
            try
            {
                if (Selected != null && Selected.HasGoogleLookup)
                {
                    await CopyTextAsync(Selected.GoogleUrl,
                        "Đã sao chép địa chỉ liên kết Google");
                    return;
                }
                if (Selected != null && Selected.IsHyperlink && !string.IsNullOrEmpty(Selected.NavigateUrl))
                {
                    await CopyTextAsync(Selected.NavigateUrl,
                        "Đã sao chép địa chỉ liên kết");
                    return;
                }
                TxtStatus.Text = LanguageManager.Translate("Dòng này không phải liên kết");
            }
            catch (Exception ex) { TxtStatus.Text = L("Lỗi sao chép: ", "Copy failed: ") + Diag.UserReason(ex); }
        }

        /// <summary>
        /// This is read fresh on each access. It is null when nothing is selected or the item is
        /// not an InfoRow.
        /// </summary>
        private InfoRow Selected => InfoGrid.SelectedItem as InfoRow;

        async void MenuCopyValue_Click(object s, RoutedEventArgs e)
        { if (Selected != null) await CopyTextAsync(Selected.DisplayValue,
            "Đã sao chép giá trị"); }

        async void MenuCopyRow_Click(object s, RoutedEventArgs e)
        { if (Selected != null) await CopyTextAsync(Selected.DisplayField + ": " + Selected.DisplayValue,
            "Đã sao chép dòng"); }

        private async Task<bool> CopyTextAsync(string text, string msg)
        {
            try
            {
                // A clipboard held by another application returns false instead of throwing. That
                // case and any exception both return false with a status message.
                bool copied = await SafeClipboard.TrySetTextAsync(text);
                TxtStatus.Text = LanguageManager.Translate(copied
                    ? msg
                    : "Không sao chép được: clipboard đang bị ứng dụng khác giữ - hãy thử lại");
                return copied;
            }
            catch (Exception ex) { TxtStatus.Text = L("Lỗi sao chép: ", "Copy failed: ") + Diag.UserReason(ex); return false; }
        }

        /// <summary>
        /// Hộp cấu hình chỉ hiện khi vùng cuộn của lưới đang ở đầu; cuộn xuống thì ẩn.
        /// </summary>
        private void InfoGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only the DataGrid's own ScrollViewer counts. Scroll viewers nested inside cells
            // bubble the same event and are ignored. An offset of up to 2 px still counts as the
            // top.
            if (!_qsWanted || !(e.OriginalSource is ScrollViewer sv)
                || !ReferenceEquals(sv.TemplatedParent, InfoGrid)) return;
            var vis = sv.VerticalOffset <= 2 ? Visibility.Visible : Visibility.Collapsed;
            if (QuickSpecsCard.Visibility != vis) QuickSpecsCard.Visibility = vis;
        }

        /// <summary>
        /// Cập nhật hộp tóm tắt cấu hình ở đầu lưới; điều kiện <c>show</c> để bật / tắt hẳn hộp.
        /// </summary>
        private void UpdateQuickSpecs(bool show)
        {
            // The handler is attached only once, even though this method runs on every update.
            // ScrollChanged is a bubbling routed event, so it is caught on InfoGrid.
            if (!_qsHooked)
            {
                _qsHooked = true;
                // Bắt ScrollChanged nổi lên từ ScrollViewer bên trong InfoGrid.
                InfoGrid.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent,
                    new ScrollChangedEventHandler(InfoGrid_ScrollChanged));
            }

            string text = "";
            if (show)
            {
                try { text = QuickSpecs.Format(Collector.LastQuickSpecs, Collector.DiskDrives, true); }
                catch (Exception ex) { Diag.Log("MainWindow", "Warn", "Dựng tóm tắt cấu hình lỗi: " + Diag.Reason(ex), ex); }
            }

            // If formatting throws or gives empty text, the card stays hidden and scrolling will
            // not show it again.
            _qsWanted = show && text.Length > 0;
            QuickSpecsCard.Visibility = _qsWanted ? Visibility.Visible : Visibility.Collapsed;
            if (_qsWanted && TxtQuickSpecs.Text != text) TxtQuickSpecs.Text = text;

            // Loại panel chỉ là suy đoán: rê chuột vào hộp để mở bảng giải thích.
            var qs = _qsWanted ? Collector.LastQuickSpecs : null;
            bool guess = qs != null && qs.PanelTypeGuess;
            // ClearValue restores the inherited DataContext instead of pinning it to null.
            if (guess) TxtQuickSpecs.DataContext = new QuickSpecsGuess(qs);
            else TxtQuickSpecs.ClearValue(FrameworkElement.DataContextProperty);
            GuessFlyout.SetHoverOpen(TxtQuickSpecs, guess);
            // The tooltip is removed while the guess flyout opens on hover, so the two do not
            // overlap.
            TxtQuickSpecs.ToolTip = guess ? null
                : L("Có thể bôi đen để chép một phần, hoặc bấm Copy cấu hình để chép cả dòng (không kèm Service Tag)",
                    "Select text to copy part of it, or press Copy specs to copy the whole line (without the Service Tag)");
        }

        /// <summary>
        /// Sao chép CẢ DÒNG cấu hình (luôn copy đủ, không phụ thuộc toggle hiển thị), không kèm
        /// Service Tag.
        /// </summary>
        private async void BtnCopySpecs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string text = QuickSpecs.Format(Collector.LastQuickSpecs, Collector.DiskDrives, false);
                if (string.IsNullOrWhiteSpace(text)) return;

                if (!await SafeClipboard.TrySetTextAsync(text))
                {
                    TxtStatus.Text = LanguageManager.Translate("Không sao chép được cấu hình: clipboard đang bị ứng dụng khác giữ - hãy thử lại");
                    return;
                }

                TxtStatus.Text = LanguageManager.Translate("Đã sao chép cấu hình!");
                BtnCopySpecs.Content = LanguageManager.Translate("✓ Đã sao chép cấu hình!");
                Ui.SetIcon(BtnCopySpecs, "ok");   // đổi icon cùng nhãn thành Đã sao chép
                if (_specsCopiedTimer == null)
                {
                    // Khởi tạo một lần rồi tái dùng - lần thứ 2 trở đi không cấp phát mới.
                    _specsCopiedTimer = new System.Windows.Threading.DispatcherTimer
                    { Interval = System.TimeSpan.FromSeconds(2) };
                    _specsCopiedTimer.Tick += (_, __) =>
                    {
                        try
                        {
                            _specsCopiedTimer?.Stop();
                            BtnCopySpecs.Content = LanguageManager.Translate("Copy cấu hình");
                            Ui.SetIcon(BtnCopySpecs, "copy");
                        }
                        catch { }
                    };
                }
                // Stop and then Start restarts the 2-second window, so repeated copies keep the
                // "copied" label until 2 s after the last one. The tick handler stops the timer,
                // so it fires only once.
                _specsCopiedTimer.Stop();
                _specsCopiedTimer.Start();
            }
            catch (Exception ex) { TxtStatus.Text = L("Lỗi sao chép cấu hình: ", "Could not copy the specs: ") + Diag.UserReason(ex); }
        }

        /// <summary>
        /// Hiển thị Service Tag trên badge. Rỗng (máy tự dựng, máy ảo, WMI lỗi) thì ẩn badge.
        /// </summary>
        private void UpdateServiceTagBadge()
        {
            // The tag comes from a hidden "_meta" row. If that row is missing or blank, the badge
            // is hidden.
            _serviceTag = _all.FirstOrDefault(r => r.Page == "_meta" && r.Field == "ServiceTag")?.Value;
            bool has = !string.IsNullOrWhiteSpace(_serviceTag);
            TxtServiceTag.Text = has ? _serviceTag : "";
            BtnServiceTag.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            ResetTagBadge(); // thu nhãn trạng thái "Đã sao chép!" nếu đổi ngữ cảnh giữa chừng
        }

        private async void BtnServiceTag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string tag = _serviceTag; // snapshot; nút chỉ chạy ở UI thread
                if (string.IsNullOrWhiteSpace(tag)) return;

                if (await SafeClipboard.TrySetTextAsync(tag))
                {
                    TxtStatus.Text = LanguageManager.Translate("Đã sao chép Service Tag: ") + tag;
                    ShowTagCopied();
                }
                else
                {
                    TxtStatus.Text = LanguageManager.Translate("Không sao chép được Service Tag: clipboard đang bị ứng dụng khác giữ - hãy thử lại");
                }
            }
            catch (Exception ex) { TxtStatus.Text = L("Lỗi sao chép Service Tag: ", "Could not copy the Service Tag: ") + Diag.UserReason(ex); }
        }

        /// <summary>
        /// Đổi badge sang trạng thái "Đã sao chép!" với icon ✓ cho đến khi bộ hẹn giờ trả lại
        /// (bỏ ToolTip thường trên nút trong lúc này để hai tooltip không chồng nhau).
        /// </summary>
        private void ShowTagCopied()
        {
            ImgServiceTag.Source = Icons.Get("ok");
            BtnServiceTag.Tag = "copied"; // template đổi sang trạng thái đã sao chép
            BtnServiceTag.ToolTip = null;
            // One ToolTip instance is reused. StaysOpen keeps it visible until ResetTagBadge
            // closes it.
            if (_copiedTip == null) _copiedTip = new ToolTip
            { Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = true };
            _copiedTip.Content = LanguageManager.Translate("Đã sao chép!");
            _copiedTip.PlacementTarget = BtnServiceTag;
            _copiedTip.IsOpen = true;
            _tagTimer.Stop();
            _tagTimer.Start();
        }

        private void ResetTagBadge()
        {
            _tagTimer.Stop();
            if (_copiedTip != null) _copiedTip.IsOpen = false;
            BtnServiceTag.Tag = null; // trở lại trạng thái bình thường
            BtnServiceTag.ToolTip = LanguageManager.Translate("Bấm để sao chép Service Tag");
            ImgServiceTag.Source = Icons.Get("copy");
        }

        /// <summary>
        /// Thao tác gắn với dòng trên lưới — chạy nền, chống bấm dồn.
        /// </summary>
        private async void RunAction(InfoRow r)
        {
            // Clicks are ignored while an action is running. The action runs on the thread pool,
            // and only its returned message reaches the UI. An empty or null message shows "Xong".
            if (r?.ClickAction == null || _runningAction) return;
            _runningAction = true;
            TxtStatus.Text = "Đang thực hiện: " + r.Field + " ...";
            try
            {
                string msg = await Task.Run(r.ClickAction);
                TxtStatus.Text = string.IsNullOrEmpty(msg) ? "Xong" : msg;
            }
            catch (Exception ex)
            {
                Diag.Log("MainWindow", "Warn", "Chạy '" + r.Field + "' lỗi: " + Diag.Reason(ex), ex);
                TxtStatus.Text = L("Không thực hiện được: ", "Could not do that: ") + Diag.UserReason(ex);
            }
            finally { _runningAction = false; }
        }

        private async void OpenLink(InfoRow r)
        {
            try
            {
                bool opened = await Task.Run(() => r != null && r.OpenLink());
                TxtStatus.Text = opened ? LanguageManager.Translate("Đã mở trình duyệt: ") + HostOf(r?.NavigateUrl)
                                     : LanguageManager.Translate("Không mở được liên kết");
            }
            catch (Exception ex) { TxtStatus.Text = L("Không mở được liên kết: ", "Could not open the link: ") + Diag.UserReason(ex); }
        }

        private static string HostOf(string url)
        {
            // Null, empty or relative URLs give "" instead of throwing.
            return Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";
        }

        private static string Short(string t)
        {
            // Values longer than 80 characters are cut: a 100-character value shows its first 80
            // characters plus "...". Null passes through unchanged.
            return t != null && t.Length > 80 ? t.Substring(0, 80) + "..." : t;
        }
    }
}
