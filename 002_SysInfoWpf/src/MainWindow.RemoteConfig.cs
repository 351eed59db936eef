/*
 * Applies settings sent from a server to the main window: the sponsor card, a notice banner with
 * an auto-dismiss countdown, and the settings badge, notification button and window title.
 * OnRemoteConfig queues ApplyRemoteConfig on the dispatcher, which runs each section in its own
 * try block. Fields such as _adLatest, _sponsorIsHouse and _noticeKey link the apply methods to
 * two timers. A one-second ad timer counts visible seconds toward a reported view, and a 100 ms
 * notice timer drains a countdown that pauses while the mouse is over the card. HookRemoteEvents
 * and UnhookRemoteEvents add and remove handlers on static service events, guarded by a flag. The
 * file also handles keys and clicks for the RAM detail overlay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Views;

namespace SysInfoWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Acts only while the overlay is visible. Escape closes it, and Left or Right step by one.
        /// Each handled key is marked handled so it goes no further.
        /// </summary>
        void RamOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (RamOverlay.Visibility != Visibility.Visible) return;
            if (e.Key == Key.Escape)     { CloseRamDetail();        e.Handled = true; }
            else if (e.Key == Key.Left)  { RamStep(-1);             e.Handled = true; }
            else if (e.Key == Key.Right) { RamStep(+1);             e.Handled = true; }
        }
        void RamOverlay_BackdropDown(object sender, MouseButtonEventArgs e) { CloseRamDetail(); e.Handled = true; }
        /// <summary>
        /// Marks mouse-downs on the card as handled so a bubbling event cannot reach a backdrop
        /// handler above it and close the popup.
        /// </summary>
        void RamPopupCard_Down(object sender, MouseButtonEventArgs e) => e.Handled = true;
        void RamPopClose_Click(object sender, MouseButtonEventArgs e) { CloseRamDetail(); e.Handled = true; }

        // ====== Thông báo & tài trợ từ server ======
        void OnRemoteConfig(RemoteConfig cfg)
        {
            // ApplyRemoteConfig changes WPF controls, so BeginInvoke queues it on this window's
            // dispatcher thread. A failure to queue is only logged.
            try { Dispatcher.BeginInvoke(new Action(() => ApplyRemoteConfig(cfg))); }
            catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        }

        void ApplyRemoteConfig(RemoteConfig cfg)
        {
            // A null config changes nothing and leaves the current sponsor, notice and badge as
            // they are.
            if (cfg == null) return;
            // Each section has its own try, so an exception in the sponsor or notice step does not
            // skip the steps after it.
            try { ApplySponsor(cfg.Ad); } catch (Exception ex) { Diag.Silent("MainWindow.ApplySponsor", ex); }
            try { ApplyNotice(cfg.Notice); } catch (Exception ex) { Diag.Silent("MainWindow.ApplyNotice", ex); }
            try { ApplyUpdate(cfg.Update); } catch (Exception ex) { Diag.Silent("MainWindow.ApplyUpdate", ex); }
            // The badge refresh comes after the three apply steps, so it reads state they may have
            // changed.
            try { RefreshUpdateBadge(); } catch (Exception ex) { Diag.Silent("MainWindow.RefreshUpdateBadge", ex); }
        }

        void ApplySponsor(RemoteAdConfig ad)
        {
            // The latest ad is stored before any branch so that CountAdView always sees the newest
            // campaign.
            _adLatest = ad;
            // The view timer is created lazily when the first config arrives. Later calls reuse
            // it.
            EnsureAdTimer();
            if (ad == null || ad.Offline)
            { ShowHouseSponsor(); return; }
            // An ad is shown only if it is active, has a non-empty target URL and has a non-blank
            // title. Otherwise the card is hidden and _sponsorIsHouse is set to true, which stops
            // view counting.
            bool ok = ad.IsActive && !string.IsNullOrEmpty(ad.TargetUrl) && !string.IsNullOrWhiteSpace(ad.Title);
            if (!ok)
            { _sponsorIsHouse = true; _sponsorCampaign = 0; _sponsorHtml = false; _sponsorUrl = null; SetSponsorVisible(false); return; }
            _sponsorIsHouse = false;
            _sponsorCampaign = ad.CampaignId;
            _sponsorUrl = ad.TargetUrl;
            // Because of short-circuit evaluation, ShowHtmlSponsor runs only for HTML ads. If it
            // returns false, the text layout is used instead.
            _sponsorHtml = ad.IsHtml && ShowHtmlSponsor(ad);

            // A blank badge falls back to the translated default. The result is trimmed and
            // upper-cased, for example " new " becomes "NEW".
            TxtSponsorBadge.Text = (string.IsNullOrWhiteSpace(ad.Badge) ? Tr("sponsor.badge") : ad.Badge).Trim().ToUpperInvariant();
            txtAdTitle.Text = ad.Title ?? "";
            txtAdDesc.Text = ad.Subtitle ?? "";
            TxtSponsorDomain.Text = SponsorCard.DomainOf(ad.TargetUrl) + "  ↗";
            TxtSponsorInitials.Text = SponsorCard.Initials(ad.Title);
            cardSponsor.ToolTip = ad.TargetUrl;
            // The image is reloaded only when its URL changes, so repeated pushes of the same ad
            // do not download it again. An empty URL clears it.
            if (string.IsNullOrEmpty(ad.ImageUrl)) { SponsorImage.Source = null; _sponsorImageUrl = null; }
            else if (ad.ImageUrl != _sponsorImageUrl)
            {
                // The URL is recorded before loading. If the Uri constructor throws on a malformed
                // value, that same value is not retried until the server sends a different one.
                _sponsorImageUrl = ad.ImageUrl;
                try
                {
                    var b = new BitmapImage();
                    // DecodePixelWidth of 400 limits the memory used by the decoded bitmap. OnLoad
                    // caching reads the whole image when it loads.
                    b.BeginInit(); b.UriSource = new Uri(ad.ImageUrl); b.DecodePixelWidth = 400; b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit();
                    // Download and decode errors arrive asynchronously after EndInit. Each one
                    // clears the image and reruns the layout step so the empty image area
                    // collapses.
                    b.DownloadFailed += (s, e) => { SponsorImage.Source = null; ApplySponsorCompact(); };
                    b.DecodeFailed += (s, e) => { SponsorImage.Source = null; ApplySponsorCompact(); };
                    SponsorImage.Source = b;
                }
                catch (Exception) { SponsorImage.Source = null; }
            }

            // Layout runs last because it reads txtAdDesc.Text and SponsorImage.Source, which are
            // set above.
            ApplySponsorCompact();
            SetSponsorVisible(true);
        }

        /// <summary>
        /// Shows the built-in sponsor with a fixed link and title. A zero or negative id (the
        /// default) marks the card as house, which CountAdView skips. A positive id leaves that
        /// flag false and stores the id.
        /// </summary>
        void ShowHouseSponsor(int defaultCampaignId = 0)
        {
            _sponsorHtml = false;
            _sponsorIsHouse = defaultCampaignId <= 0;
            _sponsorCampaign = defaultCampaignId;
            _sponsorUrl = "https://studio.example/";
            // Clearing the cached image URL makes a later remote ad load its image again, even if
            // the URL equals the one shown before.
            _sponsorImageUrl = null;
            SponsorImage.Source = null;
            TxtSponsorBadge.Text = Tr("sponsor.house.badge");
            txtAdTitle.Text = "Example Studio";
            TxtSponsorDomain.Text = SponsorCard.DomainOf(_sponsorUrl) + "  ↗";
            TxtSponsorInitials.Text = "ES";
            txtAdDesc.Text = Tr("sponsor.house.desc");
            cardSponsor.ToolTip = _sponsorUrl;
            ApplySponsorCompact();
            SetSponsorVisible(true);
        }

        /// <summary>
        /// Switches between the HTML host and the text info row. The description is hidden when its
        /// text is blank, and the image is hidden when it has no source. It also resets the close
        /// glyph and tooltip on every call.
        /// </summary>
        void ApplySponsorCompact()
        {
            bool html = _sponsorHtml;
            SponsorHtmlHost.Visibility = html ? Visibility.Visible : Visibility.Collapsed;
            SponsorInfoRow.Visibility = html ? Visibility.Collapsed : Visibility.Visible;
            txtAdDesc.Visibility = html || string.IsNullOrWhiteSpace(txtAdDesc.Text) ? Visibility.Collapsed : Visibility.Visible;
            SponsorImage.Visibility = html || SponsorImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
            TxtAdToggle.Text = "✕";
            btnAdClose.ToolTip = Tr("sponsor.close");
        }

        /// <summary>
        /// Idempotent. A single one-second timer runs for the window's lifetime, is stopped when
        /// the window closes, and logs any errors from its tick.
        /// </summary>
        void EnsureAdTimer()
        {
            if (_adTimer != null) return;
            _adTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _adTimer.Tick += (s, e) =>
            {
                try { CountAdView(); }
                catch (Exception ex) { Diag.Silent("MainWindow.AdTimer", ex); }
            };
            _adTimer.Start();
            Closed += (s, e) => _adTimer.Stop();
        }

        /// <summary>
        /// Reports at most one view per campaign. A second counts only while the card is visible,
        /// its opacity is above 0.5, the window is active and the window is not minimized.
        /// </summary>
        void CountAdView()
        {
            RemoteAdConfig a = _adLatest; if (_sponsorIsHouse || a == null || _sponsorViewedCampaign == a.CampaignId) return;
            bool vis = cardSponsor.Visibility == Visibility.Visible && cardSponsor.Opacity > 0.5 && IsActive && WindowState != WindowState.Minimized;
            if (!vis) return;
            _adViewSec += 1;
            // Example: with MinViewSec 3, ticks 1 and 2 return here. On tick 3, 3 + 0.001 < 3 is
            // false, so the view is tracked. A negative MinViewSec is clamped to 0, so the first
            // visible second reports. The tiny epsilon keeps a total exactly equal to the minimum
            // from failing the comparison.
            if (_adViewSec + 1e-3 < System.Math.Max(0, a.MinViewSec)) return;
            // Recording the campaign id blocks repeat reports until a different campaign id
            // arrives.
            _sponsorViewedCampaign = a.CampaignId;
            _adViewSec = 0;
            AppTelemetryService.TrackAdView(a.CampaignId);
        }

        void ApplyNotice(RemoteNotice n)
        {
            if (n == null || !n.IsActive)
            {
                // Clearing the dismissed and countdown keys means that if the same notice is
                // re-sent later, it shows again with a fresh countdown.
                _noticeKey = _noticeUrl = _noticeDismissedKey = _noticeCountdownKey = null;
                StopNoticeCountdown();
                // If the notice is shown it slides out; if it was never shown it is collapsed
                // directly, with no animation.
                if (_noticeShown) SlideNotice(false); else NoticeCard.Visibility = Visibility.Collapsed;
                return;
            }
            // The key joins level, id, stamp and text. Any change creates a new notice, for
            // example the same Id with edited text reappears after being dismissed.
            _noticeKey = (n.Level ?? "info") + "|" + n.Id + "|" + n.Stamp + "|" + n.Text;
            _noticeUrl = n.ActionUrl;
            // A notice that timed out stays hidden on later identical pushes.
            if (_noticeKey == _noticeDismissedKey) { StopNoticeCountdown(); if (_noticeShown) SlideNotice(false); return; }
            // Resource keys are set with SetResourceReference, so the colors follow theme changes.
            // Any level other than critical or warning uses the info style.
            string bg = "AccentSoftBrush", border = "AccentBrush", icon = "📢"; // info (theme-aware)
            if (n.Level == "critical") { bg = "ErrBgBrush"; border = "ErrBrush"; icon = "🚨"; }
            else if (n.Level == "warning") { bg = "WarnBgBrush"; border = "WarnBrush"; icon = "⚠"; }
            NoticeCard.SetResourceReference(Border.BackgroundProperty, bg);
            NoticeCard.SetResourceReference(Border.BorderBrushProperty, border);
            NoticeCard.Cursor = string.IsNullOrEmpty(_noticeUrl) ? Cursors.Arrow : Cursors.Hand;
            NoticeCard.ToolTip = _noticeUrl;
            TxtNoticeIcon.Text = icon;
            TxtNotice.Text = n.Text;
            SlideNotice(true);
            // The countdown restarts only for a new key, so an identical config push does not
            // reset the time left.
            if (_noticeCountdownKey != _noticeKey)
            {
                _noticeCountdownKey = _noticeKey;
                StartNoticeCountdown(n.AutoDismissSeconds);
            }
            // Critical: 1 lần mỗi Id → popup hiện khi UI rảnh
            if (n.Level == "critical" && n.Id != _noticePopupShownId)
            {
                // The Id is stored before the popup is queued, so each critical Id pops up only
                // once. Text and URL are copied so the delayed callback uses this notice's values.
                // Background priority waits until the UI is idle.
                _noticePopupShownId = n.Id;
                string text = n.Text, url = n.ActionUrl;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Without a URL the dialog only informs the user. With a URL it asks
                        // Yes/No and opens the link on Yes.
                        if (string.IsNullOrEmpty(url))
                            AppDialog.Show(this, text, AppTelemetryService.DefaultAppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        else if (AppDialog.Show(this, text + "\n\n" + Tr("notice.open"), AppTelemetryService.DefaultAppName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            AppTelemetryService.OpenUrl(url);
                    }
                    catch (Exception ex) { Diag.Silent("MainWindow.NoticePopup", ex); }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        void SlideNotice(bool show)
        {
            // Returns early when both the flag and the visibility already match the requested
            // state, so repeated calls do not restart the animation.
            if (show == _noticeShown && (show ? NoticeCard.Visibility == Visibility.Visible : NoticeCard.Visibility != Visibility.Visible)) return;
            _noticeShown = show;
            if (show)
            {
                // A hidden card starts from ScaleY 0 so it grows in over 180 ms, instead of
                // jumping to full height.
                if (NoticeCard.Visibility != Visibility.Visible) { NoticeScale.ScaleY = 0; NoticeCard.Visibility = Visibility.Visible; }
                NoticeScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            }
            else
            {
                var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
                // Collapses only if no show happened during the 160 ms shrink, so a quick hide
                // then show leaves the card visible.
                a.Completed += (s, e) => { if (!_noticeShown) NoticeCard.Visibility = Visibility.Collapsed; };
                NoticeScale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            }
        }

        /// <summary>
        /// Restarts from scratch. A value of zero or less means no countdown, and the progress bar
        /// stays hidden. Example: 8 seconds gives 8000 ms total and remaining.
        /// </summary>
        void StartNoticeCountdown(int seconds)
        {
            StopNoticeCountdown();
            if (seconds <= 0) return;
            _noticeTotalMs = seconds * 1000;
            _noticeRemainingMs = _noticeTotalMs;
            _noticeCountdownActive = true;
            // The 100 ms timer is created once and reused. Its handler is attached only at
            // creation, so it never runs twice per tick.
            if (_noticeTimer == null)
            {
                _noticeTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
                { Interval = TimeSpan.FromMilliseconds(100) };
                _noticeTimer.Tick += NoticeTimer_Tick;
            }
            NoticeProgressTrack.Visibility = Visibility.Visible;
            TxtNoticeCountdown.Visibility = Visibility.Visible;
            UpdateNoticeProgress();
            // If the mouse is already over the card, the timer stays stopped;
            // NoticeCard_MouseLeave starts it later.
            if (!NoticeCard.IsMouseOver)
            {
                // The last tick is reset just before starting, so the first elapsed interval is
                // measured from now.
                _noticeLastTick = Environment.TickCount64;
                _noticeTimer.Start();
            }
        }

        void StopNoticeCountdown()
        {
            _noticeCountdownActive = false;
            if (_noticeTimer != null) _noticeTimer.Stop();
            NoticeProgressTrack.Visibility = Visibility.Collapsed;
            TxtNoticeCountdown.Visibility = Visibility.Collapsed;
        }

        void NoticeTimer_Tick(object sender, EventArgs e)
        {
            // After StopNoticeCountdown, any tick still queued stops the timer and does nothing
            // else.
            if (!_noticeCountdownActive) { _noticeTimer.Stop(); return; }
            long now = Environment.TickCount64;
            // Elapsed time comes from TickCount64 rather than the interval. It is clamped to
            // 0–5000 ms so one long stall takes off at most five seconds.
            long elapsed = Math.Max(0, Math.Min(now - _noticeLastTick, 5000));
            _noticeLastTick = now;
            _noticeRemainingMs -= (int)elapsed;
            if (_noticeRemainingMs > 0) { UpdateNoticeProgress(); return; }
            StopNoticeCountdown();
            // Recording the dismissed key keeps this notice hidden until its key changes or it is
            // cleared.
            _noticeDismissedKey = _noticeKey;
            SlideNotice(false);
        }

        void UpdateNoticeProgress()
        {
            if (_noticeTotalMs <= 0) return;
            // The bar fraction is clamped to 0–1. Seconds round up, so 2100 ms remaining displays
            // "3s", with a pause sign while hovered.
            double pct = Math.Max(0, Math.Min(1, _noticeRemainingMs / (double)_noticeTotalMs));
            NoticeProgressScale.ScaleX = pct;
            int seconds = (int)Math.Ceiling(Math.Max(0, _noticeRemainingMs) / 1000.0);
            TxtNoticeCountdown.Text = (NoticeCard.IsMouseOver ? "⏸ " : "") + seconds + "s";
        }

        void NoticeCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering pauses the countdown; the label refresh then shows the pause sign.
            if (_noticeTimer != null) _noticeTimer.Stop();
            if (_noticeCountdownActive) UpdateNoticeProgress();
        }

        void NoticeCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Resumes only for a live countdown on a shown card. Resetting the last tick leaves
            // the hover time out of the elapsed time.
            if (_noticeCountdownActive && _noticeShown && _noticeTimer != null)
            {
                _noticeLastTick = Environment.TickCount64;
                _noticeTimer.Start();
                UpdateNoticeProgress();
            }
        }
        /// <summary>
        /// Picks the Vietnamese or English string based on the current language.
        /// </summary>
        static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Posting is skipped once dispatcher shutdown starts, so events that arrive after closing
        /// are dropped instead of queued.
        /// </summary>
        void Post(Action a)
        { try { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(a); } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); } }

        // Nghe sự kiện toàn cục (tên thương hiệu, bản cập nhật, phản hồi góp ý) rồi khởi tạo tiêu đề và chấm báo.
        void HookRemoteEvents()
        {
            // The flag stops double subscription. Because the events are static, they keep this
            // window reachable until UnhookRemoteEvents removes the handlers.
            if (_remoteEventsHooked) return;
            _remoteEventsHooked = true;
            AppTelemetryService.BrandNameChanged += OnBrandNameChanged;
            UpdateService.UpdateAvailable += OnUpdateAvailableEvent;
            UpdateService.UpdateWithdrawn += OnUpdateWithdrawnEvent;
            AppTelemetryService.FeedbackRepliesChanged += OnFeedbackRepliesChanged;

            // Brand and badge are applied right away, so the title and badge are set without
            // waiting for the first event.
            try { ApplyBrand(AppTelemetryService.AppName); }
            catch (Exception ex) { Diag.Silent("MainWindow.InitBrand", ex); }
            try { RefreshUpdateBadge(); }
            catch (Exception ex) { Diag.Silent("MainWindow.InitBadge", ex); }
        }

        void UnhookRemoteEvents()
        {
            if (!_remoteEventsHooked) return;
            _remoteEventsHooked = false;
            AppTelemetryService.BrandNameChanged -= OnBrandNameChanged;
            UpdateService.UpdateAvailable -= OnUpdateAvailableEvent;
            UpdateService.UpdateWithdrawn -= OnUpdateWithdrawnEvent;
            AppTelemetryService.FeedbackRepliesChanged -= OnFeedbackRepliesChanged;
        }

        /// <summary>
        /// Each handler hands its work to Post so it runs on the UI thread. Only the brand handler
        /// uses its argument; the others re-read state through RefreshUpdateBadge.
        /// </summary>
        void OnBrandNameChanged(string name) => Post(() => ApplyBrand(name));
        void OnUpdateAvailableEvent(RemoteUpdateInfo info) => Post(RefreshUpdateBadge);
        void OnUpdateWithdrawnEvent() => Post(RefreshUpdateBadge);
        void OnFeedbackRepliesChanged(bool unread) => Post(RefreshUpdateBadge);

        // ======== Cửa sổ Cài đặt / Tiện ích (URL ?tab= hoặc nút gear) ========
        public void OpenSettingsWindow(string tab = null)
        {
            SysInfoWpf.Services.UiStallWatch.Mark("Mở Cài đặt");
            // The tray section belongs to the Tools window, so a "tray" tab in any letter case
            // opens that window instead.
            if (string.Equals(tab, "tray", StringComparison.OrdinalIgnoreCase))
            {
                ToolsWindow.ShowSingle(this, "Tray");   // Menu khay nằm ở cửa sổ Tiện ích
                return;
            }
            try
            {
                var ex = SettingsWindow.Current;
                // An open settings window is reused: the requested section is selected and the
                // window brought forward instead of opening a second one.
                if (ex != null) { ex.SelectSection(tab); ex.Activate(); return; }
                // Chỉ đo tổng thời gian dựng + hiện để chẩn đoán.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var win = new SettingsWindow(tab) { Owner = this };
                long tCtor = sw.ElapsedMilliseconds;
                // ContentRendered fires after the first render, so the time logged covers
                // construction, showing and first paint. Only totals above 400 ms are logged.
                win.ContentRendered += (s, sw_ev) =>
                {
                    // Khoá 400ms: dưới ngưỡng này coi như nhanh, không log rác
                    if (sw.ElapsedMilliseconds > 400)
                        Diag.Log("Perf", "Info", $"Mở Cài đặt: dựng = {tCtor} ms, hiện + vẽ lần đầu = {sw.ElapsedMilliseconds} ms", null);
                };
                win.ShowDialog();
            }
            catch (Exception ex) { Diag.Log("MainWindow", "Error", "Không mở được cửa sổ Cài đặt: " + Diag.Reason(ex), ex); }
            // Runs after the modal dialog closes, or after a failure, so the badge reflects
            // setting changes such as auto-check.
            RefreshUpdateBadge();
        }

        // ====== Tiêu đề & chấm Cập nhật ======
        void ApplyBrand(string name)
        {
            // Tên mặc định → dùng tên sản phẩm.
            if (AppTelemetryService.IsDefaultBrand(name)) name = AppTelemetryService.DefaultAppName;
            _brandName = name.Trim();
            // Nhãn phiên bản chỉ hiển thị đủ số/beta, không lộ SDK ".0" của assembly.
            string ver = AppTelemetryService.AppVersion();
            if (ver.EndsWith(".0", StringComparison.Ordinal) && ver.Split('.').Length > 2)
                ver = ver.Substring(0, ver.Length - 2);
            // Bản quyền vĩnh viễn: thêm hậu tố nhỏ vào tiêu đề cửa sổ (taskbar).
            bool perp = false;
            // If the license query fails, perpetual is treated as false and no suffix is added.
            try { perp = ShopLicenseService.Instance.Status.Kind == ShopStatusKind.Perpetual; }
            catch (Exception ex) { Diag.Silent("MainWindow.BrandPerp", ex); }
            // Called on every brand update, but the guard in HookBetaTitle subscribes only once.
            HookBetaTitle();
            string cur = AppTelemetryService.DefaultAppName;
            TxtBrandName.Text = _brandName == AppTelemetryService.DefaultAppName ? cur : _brandName;
            string suf = perp ? L(" · Bản quyền vĩnh viễn", " · Lifetime license") : "";
            // The separate version label is hidden; the version appears only in the window title.
            if (TxtBrandVersion != null) TxtBrandVersion.Visibility = Visibility.Collapsed;
            Title = L("EVVOVO - Phần mềm kiểm tra máy tính - Phiên bản " + ver + " Beta thử nghiệm", "EVVOVO - Computer Testing Software - Version " + ver + " Beta") + suf;
            // The same title is passed on so other parts of the app that read it stay in step.
            SysInfoWpf.Services.AppWindowTitle.Set(Title);
        }

        /// <summary>
        /// Subscribes once to license changes. Each change reapplies the title on the dispatcher
        /// using the stored brand name, so the perpetual suffix updates.
        /// </summary>
        void HookBetaTitle()
        {
            if (_betaTitleHooked) return;
            _betaTitleHooked = true;
            try
            {
                ShopLicenseService.Instance.Changed += () =>
                {
                    try
                    {
                        Dispatcher.BeginInvoke(new Action(() => { ApplyBrand(_brandName); }));
                    }
                    catch (Exception ex) { Diag.Silent("MainWindow.BetaTitle", ex); }
                };
            }
            catch (Exception ex) { Diag.Silent("MainWindow.HookBetaTitle", ex); }
        }

        void RefreshUpdateBadge()
        {
            var pend = SysInfoWpf.Services.UpdateService.PendingUpdate;
            // A pending update counts only if it is mandatory, below the minimum required version,
            // or auto-check is on. An optional update with auto-check off shows no badge.
            bool hasUpdate = pend != null && (pend.Mandatory || BelowMinRequired(pend) || AppSettings.AutoCheckUpdates);
            bool hasReply = AppTelemetryService.FeedbackHasUnread;
            BadgeUpdateIndicator.Visibility = (hasUpdate || hasReply) ? Visibility.Visible : Visibility.Collapsed;
            string tip = Tr("btn.settings");
            // Prefixes stack in front of the base tooltip. With both conditions the result reads
            // reply • update • settings.
            if (hasUpdate) tip = SysInfoWpf.Services.LanguageManager.T(pend.Mandatory || BelowMinRequired(pend) ? "update.titleMust" : "update.title", pend.LatestVersion) + "  •  " + tip;
            if (hasReply) tip = Tr("fb.btn.unread") + "  •  " + tip;
            BtnSettings.ToolTip = tip;
            // Chuông riêng: hiện ngay khi có phản hồi góp ý/bản mới.
            if (BtnNotify != null)
            {
                // The notify button shares the badge condition. Its content names both items, the
                // reply, or the new version, in that order of priority.
                BtnNotify.Visibility = (hasUpdate || hasReply) ? Visibility.Visible : Visibility.Collapsed;
                BtnNotify.Content = (hasReply && hasUpdate) ? L("2 thông báo mới", "2 new notifications")
                                  : hasReply ? L("Có phản hồi góp ý", "Feedback reply")
                                  : hasUpdate ? L("Có bản mới " + pend.LatestVersion, "New version " + pend.LatestVersion) : "";
                BtnNotify.ToolTip = (hasReply && hasUpdate) ? L("Nhà phát triển đã trả lời góp ý của bạn và có bản cập nhật mới", "The developer replied to your feedback and a new version is available")
                                  : hasReply ? L("Nhà phát triển đã trả lời góp ý của bạn - bấm để xem", "The developer replied to your feedback - click to view")
                                  : L("Có bản cập nhật mới - bấm để xem", "A new version is available - click to view");
            }
        }

        void BtnNotify_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unread feedback is shown first, and the badge refreshes after that dialog
                // closes. Otherwise the settings window opens.
                if (AppTelemetryService.FeedbackHasUnread)
                { new FeedbackWindow(openMine: true) { Owner = this }.ShowDialog(); RefreshUpdateBadge(); }
                else OpenSettingsWindow(null);
            }
            catch (Exception ex) { Diag.Silent("MainWindow.BtnNotify", ex); }
        }

        void BtnSettings_Click(object sender, RoutedEventArgs e) => OpenSettingsWindow(null);

        /// <summary>
        /// The click opens the link only when the current notice has one.
        /// </summary>
        void NoticeCard_Click(object sender, MouseButtonEventArgs e)
        { if (!string.IsNullOrEmpty(_noticeUrl)) AppTelemetryService.OpenUrl(_noticeUrl); }

        // Bản hiện tại có thấp hơn "bản cập nhật tối thiểu" không? → vẫn là "có bản mới" dù không bắt buộc.
        static bool BelowMinRequired(RemoteUpdateInfo u)
        {
            // No minimum version means the check is false. A leading v is stripped, so "v1.5"
            // parses as 1.5.
            if (u == null || string.IsNullOrWhiteSpace(u.MinRequiredVersion)) return false;
            Version min, cur;
            return Version.TryParse(u.MinRequiredVersion.Trim().TrimStart('v','V'), out min)
                && Version.TryParse(AppTelemetryService.AppVersion(), out cur) && cur < min;
        }
    }
}
