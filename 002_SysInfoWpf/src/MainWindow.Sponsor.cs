/*
 * Drives the main window's update card, the full-window update lock overlay, the sponsor card
 * (native, or HTML rendered in WebView2) and a few link buttons. ApplyUpdate is the hub: it merges
 * the server's update info with the VersionPolicyStore verdict to show or hide the card and
 * overlay. It may also start a background package download that calls ApplyUpdate again when it
 * finishes, and it may queue a one-time prompt. BeginUpdate downloads and applies a direct package
 * and then shuts the app down; the Interlocked flags _updateDownloading and _updateApplying keep
 * each of these to one run at a time. The HTML ad path creates WebView2 lazily, cancels every
 * navigation after the first, opens http/https links externally, and on failure falls back to
 * ApplySponsor.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf;

public partial class MainWindow
{
    #region --- Client Ad / symbol / notice / update ---

    /// <summary>
    /// Callers include sync handlers, the policy watcher, the policy retry button and its own
    /// silent-download completion, so every pass recomputes card and overlay visibility from
    /// scratch.
    /// </summary>
    private void ApplyUpdate(RemoteUpdateInfo? u)
    {
        // The policy verdict is read first because a policy lock must show even when there is no
        // actionable update.
        var pol = VersionPolicyStore.Evaluate();
        // Reset on every pass; only ShowPolicyLock sets it back to true, and BtnLockUpdate_Click
        // uses it to choose between retrying the policy and applying a package.
        _policyLockOnly = false;
        if (!UpdateService.IsActionable(u))
        {
            UpdateCard.Visibility = Visibility.Collapsed;
            _updateUrl = null;
            if (pol.Locked) ShowPolicyLock(pol);
            else UpdateLockOverlay.Visibility = Visibility.Collapsed;   // gỡ khoá do chính sách nếu đã hạ
            return;
        }
        // Any PackageType other than "browser_link" (compared case-insensitively), including null,
        // counts as a direct package that the app downloads and applies itself.
        var direct = !string.Equals(u!.PackageType, "browser_link", StringComparison.OrdinalIgnoreCase);
        // Mandatory and below-minimum flags force an update only for direct packages; a browser
        // link is forced only by a policy lock. Example: browser_link, Mandatory true, no lock
        // gives mustUpdate false.
        var mustUpdate = pol.Locked || (direct && (u.Mandatory || BelowMinRequired(u)));
        // Cập nhật tắt trong Cài đặt: chỉ bản bắt buộc mới hiện.
        if (!mustUpdate && !AppSettings.AutoCheckUpdates)
        {
            UpdateCard.Visibility = Visibility.Collapsed;
            _updateUrl = null;
            UpdateLockOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        // A non-empty _updateUrl is what lets UpdateCard_Click act; every early return above
        // clears it.
        _updateUrl = u.DownloadUrl;
        // Bản đã tải sẵn (silent) thì card báo sẵn sàng cài.
        var readyToApply = direct
            && _updateDownloadedVersion == u.LatestVersion
            && !string.IsNullOrEmpty(_updateFile)
            && File.Exists(_updateFile);
        // readyToApply needs a matching version and a file that still exists, so a deleted package
        // falls back to the normal subtitle and can be downloaded again.
        TxtUpdateTitle.Text = LanguageManager.T(mustUpdate ? "update.titleMust" : "update.title", u.LatestVersion);
        TxtUpdateSub.Text = readyToApply ? Tr("update.ready")
                          : Tr(direct ? "update.sub.auto" : "update.sub");
        // SetResourceReference keeps the brushes bound to theme resources, so a theme switch
        // recolors the card without calling this method again.
        UpdateCard.SetResourceReference(Border.BackgroundProperty, mustUpdate ? "ErrBgBrush" : "AccentSoftBrush");
        UpdateCard.SetResourceReference(Border.BorderBrushProperty, mustUpdate ? "ErrBrush" : "AccentBrush");
        UpdateCard.ToolTip = string.IsNullOrWhiteSpace(u.Changelog) ? null : u.Changelog;
        UpdateCard.Visibility = Visibility.Visible;

        // Buộc cập nhật: phủ kín cửa sổ; hết cờ thì khoá tự gỡ ở lần đồng bộ kế tiếp.
        if (mustUpdate)
        {
            TxtLockTitle.Text = LanguageManager.T("update.lock.title", u.LatestVersion);
            TxtLockSub.Text = LanguageManager.T("update.lock.sub", AppTelemetryService.AppVersion());
            TxtLockNotes.Text = u.Changelog ?? "";
            BtnLockExit.Content = Tr("update.lock.exit");
            BtnLockUpdate.Content = Tr(direct ? "update.lock.now" : "update.lock.open");
            // While BeginUpdate is running, the status text, bar and button belong to it, so a
            // re-sync must not reset them mid-download.
            if (Volatile.Read(ref _updateApplying) == 0)
            {
                TxtLockStatus.Text = "";
                LockBar.Visibility = Visibility.Collapsed;
                BtnLockUpdate.IsEnabled = true;
            }
            UpdateLockOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateLockOverlay.Visibility = Visibility.Collapsed;
        }

        if (direct)
        {
            // A background download runs when the server asks for it or when policy has locked the
            // app.
            if (u.SilentDownload || pol.Locked)
            {
                // Tải câm trong nền; bắt buộc kiểm SHA-256 thì phải có mã băm.
                if (!readyToApply && (!u.CheckSha256 || !string.IsNullOrEmpty(u.Sha256)) && Interlocked.Exchange(ref _updateDownloading, 1) == 0)
                {
                    // The download starts only if no package is ready, a hash exists when
                    // CheckSha256 demands one, and Interlocked.Exchange moves _updateDownloading
                    // from 0 to 1; a concurrent call sees 1 and skips. The update is captured in
                    // pre for the closure.
                    var pre = u;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // No progress reporter is passed; a null result means no package, and
                            // nothing is recorded.
                            var file = await new UpdateService().EnsurePackageAsync(pre, null, CancellationToken.None)
                                                               .ConfigureAwait(false);
                            if (file != null)
                                await Dispatcher.BeginInvoke(() =>
                                {
                                    // Fields are set on the UI thread, then ApplyUpdate reruns
                                    // with the current config. readyToApply is now true for that
                                    // version, so the rerun shows the ready text and does not
                                    // start another download.
                                    _updateDownloadedVersion = pre.LatestVersion;
                                    _updateFile = file;
                                    // Vẽ lại card với bản đã tải.
                                    if (AppTelemetryService.Current != null)
                                        ApplyUpdate(AppTelemetryService.Current.Update);
                                });
                        }
                        catch (Exception ex) { Diag.Silent("MainWindow.SilentDownload", ex); }
                        finally { Interlocked.Exchange(ref _updateDownloading, 0); }
                    });
                }
            }
        }

        // Hỏi một lần cho mỗi phiên bản (ModalDisplay); bản bắt buộc đã có overlay.
        if (u.ModalDisplay && !mustUpdate
            && _updatePopupVersion != u.LatestVersion)
        {
            // The version is recorded before dispatching, so another ApplyUpdate pass before the
            // dialog opens does not queue a second prompt for the same version.
            _updatePopupVersion = u.LatestVersion;
            // Values are copied into locals so the deferred dialog shows the update as it was when
            // queued.
            var ver = u.LatestVersion;
            var notes = u.Changelog;
            // Background priority lets the card render before the modal dialog blocks the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var msg = LanguageManager.T("update.title", ver)
                              + (string.IsNullOrWhiteSpace(notes) ? "" : "\n\n" + notes)
                              + "\n\n" + Tr(direct ? "update.askApply" : "update.askOpen");
                    var r = AppDialog.Show(this, msg, AppTelemetryService.DefaultAppName,
                                       MessageBoxButton.YesNo, MessageBoxImage.Information);
                    // BeginUpdate rereads the current config rather than using the values captured
                    // here.
                    if (r == MessageBoxResult.Yes) BeginUpdate();
                }
                catch (Exception ex) { Diag.Silent("MainWindow.UpdatePopup", ex); }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Tiến độ/trạng thái nhận bản cập nhật - cùng hiển thị ở card trên cùng và overlay buộc cập nhật,
    /// để dù user nhìn đâu, việc tải xong rồi khởi động lại đều thấy rõ là phần mềm đang tự sửa.
    /// </summary>
    private void SetUpdateBusy(bool busy, int pct)
    {
        // busy=false only restores the bar and button; callers write their own status text
        // afterwards.
        if (busy)
        {
            var s = LanguageManager.T("update.downloading", pct);
            TxtUpdateSub.Text = s;
            TxtLockStatus.Text = s;
            LockBar.Visibility = Visibility.Visible;
            LockBar.Value = pct;
            // Disabling the overlay button is a visual guard; _updateApplying in BeginUpdate is
            // the real one.
            BtnLockUpdate.IsEnabled = false;
        }
        else
        {
            LockBar.Visibility = Visibility.Collapsed;
            BtnLockUpdate.IsEnabled = true;
        }
    }

    /// <summary>
    /// async void, so every exception must be caught here. The update is reread from
    /// AppTelemetryService.Current so it acts on the latest config and not on a stale prompt's
    /// data.
    /// </summary>
    private async void BeginUpdate()
    {
        var u = AppTelemetryService.Current?.Update;
        if (!UpdateService.IsActionable(u)) return;

        // Link tải tay: chỉ mở trình duyệt - không tải gì, không trộn giao thức của gói direct.
        if (string.Equals(u!.PackageType, "browser_link", StringComparison.OrdinalIgnoreCase))
        {
            AppTelemetryService.OpenUrl(u.DownloadUrl);
            return;
        }

        // Một lần thôi: click liên tiếp (hoặc card + overlay) không chạy 2 bản tải song song.
        if (Interlocked.Exchange(ref _updateApplying, 1) != 0) return;
        // Set once shutdown begins, so the finally block leaves _updateApplying at 1 and further
        // clicks during exit do nothing.
        var exiting = false;
        try
        {
            SetUpdateBusy(true, 0);
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // these lambdas can touch controls even when reports come from Task.Run.
            var progress = new Progress<int>(p =>
            {
                LockBar.Visibility = Visibility.Visible;
                LockBar.Value = p;
            });
            var status = new Progress<string>(s => { TxtUpdateSub.Text = s; TxtLockStatus.Text = s; });
            // Status messages from the service go to both the card and the overlay.
            var svc = new UpdateService { Status = status };
            var ok = true;
            // Đang cài / gỡ phần mềm: tải trước, chờ xong việc rồi mới áp dụng.
            if (InstallHubWindow.AppWorkBusy)
            {
                string? file = null;
                // The package is fetched off the UI thread; file is assigned inside the lambda and
                // read only after the await completes.
                await Task.Run(async () => file = await svc.EnsurePackageAsync(u, progress, CancellationToken.None));
                ok = file != null;
                if (ok)
                {
                    var msg = L("Đã tải xong. EVVOVO sẽ cập nhật ngay khi các việc đang chạy (cài / gỡ phần mềm) xong.",
                                "Downloaded. EVVOVO will update as soon as the running work (app installs / uninstalls) finishes.");
                    TxtUpdateSub.Text = msg;
                    TxtLockStatus.Text = msg;
                    // Once running installs or uninstalls finish, control falls through to the
                    // same ApplyAsync call used when nothing was busy.
                    await InstallHubWindow.WaitWorkDoneAsync(CancellationToken.None);
                }
            }
            // ok starts true, so when no work is busy ApplyAsync is the only step.
            if (ok) ok = await svc.ApplyAsync(u, progress, CancellationToken.None);
            if (ok)
            {
                exiting = true;
                TxtLockStatus.Text = Tr("update.restarting");
                TxtUpdateSub.Text = Tr("update.restarting");
                // Shutdown is requested, then a thread-pool continuation forces
                // Environment.Exit(0) after 8 seconds in case shutdown hangs.
                Application.Current.Shutdown();
                // Nếu thoát bị treo thì thoát cứng sau 8s.
                _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ => Environment.Exit(0), TaskScheduler.Default);
                return;
            }
            // On failure the bar is hidden and the button re-enabled before the warning dialog, so
            // the user can retry.
            SetUpdateBusy(false, 0);
            TxtLockStatus.Text = Tr("update.failed");
            AppDialog.Show(this, Tr("update.failed"), AppTelemetryService.DefaultAppName,
                       MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Diag.Silent("MainWindow.BeginUpdate", ex);
            SetUpdateBusy(false, 0);
        }
        finally
        {
            // Không chặn lần bấm sau: nếu app đang thoát thì thôi.
            if (!exiting) Interlocked.Exchange(ref _updateApplying, 0);
        }
    }

    /// <summary>
    /// The overlay button does one of two things, depending on whether the overlay was raised by
    /// the server policy or by an actual update.
    /// </summary>
    private void BtnLockUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Overlay chính sách: không có gói để áp dụng - mở trang tải, hoặc đồng bộ lại rồi thử.
        if (_policyLockOnly)
        {
            // If opening the download page succeeds, nothing else runs; with no URL, or if OpenUrl
            // returns false, it falls through to a fresh sync.
            if (!string.IsNullOrEmpty(_policyLockUrl) && AppTelemetryService.OpenUrl(_policyLockUrl)) return;
            TxtLockStatus.Text = "Đang kết nối máy chủ…";
            // The sync runs off the UI thread; ApplyUpdate then runs on the dispatcher and may
            // clear _policyLockOnly if a real update or an unlock arrived.
            _ = Task.Run(async () =>
            {
                await AppTelemetryService.SyncNowAsync().ConfigureAwait(false);
                await Dispatcher.BeginInvoke(() =>
                {
                    var cfg = AppTelemetryService.Current;
                    ApplyUpdate(cfg?.Update);
                    // Still policy-only after the sync: a null config means the server was
                    // unreachable, otherwise there is simply no automatic package.
                    if (_policyLockOnly)
                        TxtLockStatus.Text = cfg == null
                            ? "Chưa kết nối được máy chủ - kiểm tra Internet rồi thử lại."
                            : "Chưa có bản cập nhật tự động - liên hệ nơi cung cấp phần mềm.";
                });
            });
            return;
        }
        BeginUpdate();
    }

    /// <summary>Khoá buộc cập nhật do chính sách máy chủ.</summary>
    private void ShowPolicyLock(VpVerdict v)
    {
        // The flag routes the overlay button to the policy branch, and the URL is kept for that
        // branch to open.
        _policyLockOnly = true;
        _policyLockUrl = v.DownloadUrl;
        TxtLockTitle.Text = v.Title;
        TxtLockSub.Text = v.Reason;
        TxtLockNotes.Text = "Phiên bản đang chạy: " + AppTelemetryService.AppVersion();
        BtnLockExit.Content = Tr("update.lock.exit");
        // The button label follows whether the verdict carries a download URL, matching what
        // BtnLockUpdate_Click will do.
        BtnLockUpdate.Content = !string.IsNullOrEmpty(v.DownloadUrl)
            ? "Tải bản mới"
            : "Thử lại";
        BtnLockUpdate.IsEnabled = true;
        LockBar.Visibility = Visibility.Collapsed;
        UpdateLockOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>Lắng nghe chính sách: sync nền đổi dải -> khoá/gỡ ngay; + dò im lặng 10 phút.</summary>
    private void InitVersionPolicyWatch()
    {
        // Changed may be raised off the UI thread, so the handler marshals to the dispatcher and
        // swallows errors so one bad pass does not break later ones.
        VersionPolicyStore.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            try { ApplyUpdate(AppTelemetryService.Current?.Update); }
            catch (Exception ex) { Diag.Silent("VP.Apply", ex); }
        });
        // A DispatcherTimer ticks on the UI thread; every 10 minutes it re-runs ApplyUpdate only
        // when policy says locked but the overlay is not showing.
        _vpTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _vpTimer.Tick += (_, _) =>
        {
            try
            {
                if (VersionPolicyStore.Evaluate().Locked && UpdateLockOverlay.Visibility != Visibility.Visible)
                    ApplyUpdate(AppTelemetryService.Current?.Update);
            }
            catch (Exception ex) { Diag.Silent("VP.Tick", ex); }
        };
        _vpTimer.Start();
    }

    /// <summary>
    /// Closing the main window is the only exit offered from the lock overlay.
    /// </summary>
    private void BtnLockExit_Click(object sender, RoutedEventArgs e) => Close();

    private void SponsorCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (string.IsNullOrEmpty(_sponsorUrl)) return;
        // Chặn mở đúp trong 2s.
        var now = Environment.TickCount64;
        // Environment.TickCount64 is in milliseconds and the timestamp is shared with OpenAdLink.
        // Example: clicks at 1000 and 2500 differ by 1500, which is under 2000, so the second is
        // ignored; a click at 3100 passes.
        if (now - _lastAdClickTick < 2000) return;
        _lastAdClickTick = now;
        // The timestamp is recorded before opening, so even a failed open throttles the next
        // click; a failed open is never tracked.
        if (!AppTelemetryService.OpenUrl(_sponsorUrl)) return;
        // Không mở được link thì thôi: không tính vào click quảng cáo.
        if (_sponsorIsHouse)
        {
            // House ads also open the community page when one is set, and they are counted as
            // house clicks rather than campaign clicks.
            var comm = AppTelemetryService.AppCommunityUrl;   // cộng đồng mở kèm
            if (!string.IsNullOrEmpty(comm)) AppTelemetryService.OpenUrl(comm);
            AppTelemetryService.TrackHouseClick();
        }
        else AppTelemetryService.TrackAdClick(_sponsorCampaign);
    }

    private void SponsorClose_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marking the event handled stops it bubbling to ancestor elements, such as a click
        // handler on the card.
        e.Handled = true;
        // This flag lasts for the window's lifetime; SetSponsorVisible forces show to false once
        // it is set.
        _sponsorDismissedThisSession = true;
        SetSponsorVisible(false);
    }

    private void SetSponsorVisible(bool show)
    {
        if (_sponsorDismissedThisSession) show = false;
        // Phiên bản hoạt ảnh: lần bật/tắt mới vô hiệu fade cũ.
        var ver = ++_sponsorAnimVersion;
        if (show)
        {
            var wasHidden = cardSponsor.Visibility != Visibility.Visible;
            // Clearing the animation releases its hold on Opacity so the local value set next
            // takes effect.
            cardSponsor.BeginAnimation(UIElement.OpacityProperty, null);
            cardSponsor.Visibility = Visibility.Visible;
            if (wasHidden)
            {
                cardSponsor.Opacity = 0;
                cardSponsor.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            }
            else
            {
                // Đang hiện: không fade lại để tránh nhấp nháy.
                cardSponsor.Opacity = 1;
            }
            return;
        }

        if (cardSponsor.Visibility != Visibility.Visible) return; // không có gì để giấu
        // The fade starts from the current opacity, so hiding during a fade-in does not jump to
        // full opacity first.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(cardSponsor.Opacity, 0,
            TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) =>
        {
            if (ver != _sponsorAnimVersion) return; // đã bị on/off mới vượt mặt
            // After the fade, the animation is cleared and opacity reset to 1 before collapsing,
            // so a later show starts from a clean state.
            cardSponsor.BeginAnimation(UIElement.OpacityProperty, null);
            cardSponsor.Opacity = 1;
            cardSponsor.Visibility = Visibility.Collapsed;
        };
        cardSponsor.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private void NoticeClose_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Storing the current key marks this specific notice as dismissed.
        _noticeDismissedKey = _noticeKey;
        StopNoticeCountdown();
        SlideNotice(false);
    }

    private void UpdateCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var u = AppTelemetryService.Current?.Update;
        // _updateUrl is null whenever ApplyUpdate hid the card, so stale clicks do nothing.
        if (u == null || string.IsNullOrEmpty(_updateUrl)) return;
        // Gói cài trực tiếp: hỏi trước khi áp dụng; đang bị khoá chính sách thì không hỏi lại.
        if (!string.Equals(u.PackageType, "browser_link", StringComparison.OrdinalIgnoreCase)
            && !VersionPolicyStore.Evaluate().Locked
            && AppDialog.Show(this, Tr("update.askApply"), AppTelemetryService.DefaultAppName,
                   MessageBoxButton.YesNo, MessageBoxImage.Question)
               != MessageBoxResult.Yes) return;
        // Reached for browser links, under a policy lock, or after the user answers Yes.
        BeginUpdate();
    }

    #endregion

    #region --- Ad tag render (WebView2 trong sponsor card, fallback CLR) ---

    private static bool WebViewRuntimeAvailable()
    {
        // The result is cached in a static nullable, so the runtime is probed once per process;
        // any exception counts as unavailable.
        if (_webViewRuntime == null)
        {
            try
            {
                var v = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                _webViewRuntime = !string.IsNullOrEmpty(v);
            }
            catch (Exception) { _webViewRuntime = false; }
        }
        return _webViewRuntime.Value;
    }

    /// <summary>Ad vẽ bằng WebView2. Trả false → caller fallback CLR.</summary>
    private bool ShowHtmlSponsor(RemoteAdConfig? ad)
    {
        try
        {
            // Each false return tells the caller to draw the native sponsor card instead; a prior
            // failure disables the HTML path.
            if (_adWebFailed || ad == null || string.IsNullOrWhiteSpace(ad.HtmlCode)) return false;
            if (!WebViewRuntimeAvailable()) return false;
            if (SponsorHtml.LooksLikeGoogleAds(ad.HtmlCode)) return false; // quảng cáo Google: fallback CLR

            if (_adWeb == null) CreateAdWeb();

            // The key pairs campaign and revision, e.g. campaign 12 revision 3 gives "12|3"; an
            // unchanged key skips reloading the same ad.
            var key = ad.CampaignId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + ad.Revision;
            if (_adWebRevision != key)
            {
                _adWebRevision = key;
                // HTML is queued as pending; NavigateAdWeb sends it now if the control is ready,
                // otherwise initialization completion sends it.
                _adWebPendingHtml = SponsorHtml.BuildDocument(ad.HtmlCode!, ThemeManager.IsDark);
                NavigateAdWeb();
            }
            return true;
        }
        catch (Exception ex)
        {
            AdWebFail(ex);
            return false;
        }
    }

    // WebView2 tạo lazy: chỉ khi 1 ad mới bật render HTML - máy không có ad/Runtime thì
    // không bao giờ khởi tạo.
    private void CreateAdWeb()
    {
        // The control is transparent and unfocusable, and it stores its browser data in its own
        // folder under AppPaths.Local.
        _adWeb = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            DefaultBackgroundColor = System.Drawing.Color.Transparent,
            Focusable = false,
            // Thư mục dữ liệu riêng trong AppPaths.Local.
            CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = System.IO.Path.Combine(AppPaths.Local, "WebView2")
            }
        };
        // Handlers are attached before initialization starts so no event is missed.
        _adWeb.CoreWebView2InitializationCompleted += AdWeb_InitializationCompleted;
        _adWeb.NavigationStarting += AdWeb_NavigationStarting;
        _adWeb.WebMessageReceived += AdWeb_WebMessageReceived;
        SponsorHtmlHost.Child = _adWeb;
        // Đóng cửa sổ thì huỷ luôn WebView2 đi kèm.
        Closed += (_, _) => { try { _adWeb?.Dispose(); } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); } };
        // Initialization is fire-and-forget; its failures go through AdWebFail.
        _ = InitAdWebAsync();
    }

    private async System.Threading.Tasks.Task InitAdWebAsync()
    {
        try { await _adWeb!.EnsureCoreWebView2Async(); }
        catch (Exception ex) { AdWebFail(ex); }
    }

    private void AdWeb_InitializationCompleted(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
    {
        // A failed initialization takes the same fallback path as any other WebView2 error.
        if (!e.IsSuccess) { AdWebFail(e.InitializationException); return; }
        try
        {
            var core = _adWeb!.CoreWebView2;
            var s = core.Settings;
            // Browser chrome, dialogs, autofill and host objects are turned off; web messages stay
            // enabled because the ad reports its height through them.
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDefaultScriptDialogsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsWebMessageEnabled = true;
            core.NewWindowRequested += AdWeb_NewWindowRequested;

            SetAdWebColorScheme();
            _adWebReady = true;
            // Sends any HTML that ShowHtmlSponsor queued before the control was ready.
            NavigateAdWeb();
        }
        catch (Exception ex) { AdWebFail(ex); }
    }

    private void NavigateAdWeb()
    {
        // Pending HTML is consumed once. _adNavAllowed lets exactly the one NavigationStarting
        // that NavigateToString triggers go through.
        if (!_adWebReady || _adWeb?.CoreWebView2 == null || _adWebPendingHtml == null) return;
        var html = _adWebPendingHtml;
        _adWebPendingHtml = null;
        _adNavAllowed = true;
        _adWeb.NavigateToString(html);
    }

    private void AdWeb_NavigationStarting(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        // Lần NavigateToString đầu: cho qua (nó khởi tạo tag).
        if (_adNavAllowed) { _adNavAllowed = false; return; }
        // Mọi navigation sau đó (user click link) = mở ngoài trình duyệt + đếm click nếu user-initiated.
        e.Cancel = true;
        // Every later navigation is cancelled, and only user-initiated ones are opened externally.
        if (e.IsUserInitiated) OpenAdLink(e.Uri);
    }

    private void AdWeb_NewWindowRequested(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled stops WebView2 from opening its own window.
        e.Handled = true; // không bao giờ popup window
        if (e.IsUserInitiated) OpenAdLink(e.Uri);
    }

    private void OpenAdLink(string? uri)
    {
        try
        {
            // Chỉ mở HTTP(S) đơn giản - không mở link lạ (file://, javascript://).
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var abs)) return;
            // Only absolute http or https URIs are opened; other schemes are ignored.
            if (abs.Scheme != Uri.UriSchemeHttps && abs.Scheme != Uri.UriSchemeHttp) return;
            // Chặn mở đúp trong 2s + chỉ đếm click khi thực sự mở được link.
            var now = Environment.TickCount64;
            // The same 2-second throttle as SponsorCard_Click, sharing its timestamp.
            if (now - _lastAdClickTick < 2000) return;
            _lastAdClickTick = now;
            // A click is tracked only when the link actually opened and a campaign id above 0 is
            // set.
            if (AppTelemetryService.OpenUrl(abs.AbsoluteUri) && _sponsorCampaign > 0)
                AppTelemetryService.TrackAdClick(_sponsorCampaign);
        }
        catch (Exception ex) { Diag.Silent("MainWindow.AdWebLink", ex); }
    }

    private void AdWeb_WebMessageReceived(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages that ParseHeight rejects leave the host height unchanged.
            var h = SponsorHtml.ParseHeight(e.TryGetWebMessageAsString());
            if (h != null) SponsorHtmlHost.Height = h.Value;
        }
        catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
    }

    private void SetAdWebColorScheme()
    {
        try
        {
            var core = _adWeb?.CoreWebView2;
            if (core == null) return;
            // The profile's preferred color scheme is set to match the app theme.
            core.Profile.PreferredColorScheme = ThemeManager.IsDark
                ? Microsoft.Web.WebView2.Core.CoreWebView2PreferredColorScheme.Dark
                : Microsoft.Web.WebView2.Core.CoreWebView2PreferredColorScheme.Light;
        }
        catch (Exception ex) { Diag.Silent("MainWindow.AdWebScheme", ex); }
    }

    // Hai tầng: color scheme của profile + hàm JS đổi theme trong tài liệu quảng cáo.
    private void ApplyAdWebTheme()
    {
        // A not-yet-ready control needs nothing here, because BuildDocument already takes the
        // theme when HTML is queued.
        if (!_adWebReady || _adWeb?.CoreWebView2 == null) return;
        SetAdWebColorScheme();
        var t = ThemeManager.IsDark ? "dark" : "light";
        // The script checks that the function exists before calling it, so ad documents without it
        // are unaffected.
        _ = RunAdWebScriptAsync("window.valrolioSetTheme&&valrolioSetTheme('" + t + "')");
    }

    private async System.Threading.Tasks.Task RunAdWebScriptAsync(string js)
    {
        try { await _adWeb!.ExecuteScriptAsync(js); }
        catch (Exception ex) { Diag.Silent("MainWindow.AdWebScript", ex); }
    }

    /// <summary>
    /// Flags are set at once so ShowHtmlSponsor and NavigateAdWeb stop using the control. Teardown
    /// runs through the dispatcher because the caller may be off the UI thread.
    /// </summary>
    private void AdWebFail(Exception ex)
    {
        Diag.Silent("MainWindow.AdWeb", ex);
        _adWebFailed = true;
        _adWebReady = false;
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    SponsorHtmlHost.Child = null;
                    _adWeb?.Dispose();
                    _adWeb = null;
                    // Clearing _sponsorHtml makes ApplySponsor redraw the latest ad, which now
                    // takes the native path because _adWebFailed is set.
                    _sponsorHtml = false; // ép ApplySponsor vẽ lại → fallback CLR
                    ApplySponsor(_adLatest);
                }
                catch (Exception e) { Diag.Silent("MainWindow.AdWebFallback", e); }
            }));
        }
        catch (Exception et) { Diag.Silent("MainWindow.Catch", et); }
    }

    #endregion

    #region --- Navigation / circle buttons ---

    private void BtnTools_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Errors are shown to the user with Diag.UserReason instead of being logged silently.
            ToolsWindow.ShowSingle(this, null);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, L("Không mở được công cụ Tools: ", "Could not open Tools: ") + Diag.UserReason(ex), "EVVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // The event is always marked handled, so the Hyperlink never navigates by itself even if
        // opening fails.
        try { ShellLaunch.Open(e.Uri.AbsoluteUri); }
        catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        e.Handled = true;
    }

    private void CopyrightNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // The website and community page sit in separate try blocks, so a failure opening one does
        // not stop the other.
        try { ShellLaunch.Open(AppTelemetryService.AppWebsiteUrl); }
        catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        try // kèm trang cộng đồng
        {
            var comm = AppTelemetryService.AppCommunityUrl;
            if (!string.IsNullOrEmpty(comm)) ShellLaunch.Open(comm);
        }
        catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        e.Handled = true;
    }
    #endregion
}
