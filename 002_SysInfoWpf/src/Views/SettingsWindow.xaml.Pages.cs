/*
 * Runs the settings window: the general, install, update, license and about/privacy pages, with
 * the install rows built in code. The constructor seeds every control while `_init` is set, so the
 * Click and SelectionChanged handlers ignore those writes. It then builds the install, AI search
 * and profile sections and subscribes to app-wide static events, and a Closed handler removes them
 * again. Service callbacks reach the UI through `Post`, and shared flags (`_busy`, `_checking`,
 * `_keyBusy`, `_shopLicChecking`) stop an action from starting twice while one is running. The
 * update check is settled either by a config arriving or by `_checkTimer` timing out. The license
 * card repaints from `ShopLicenseService` status, and a 1 Hz timer keeps its countdown current.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// `_init` makes handlers return early while code sets control state. `_busy` covers an update
    /// apply, and `_checking` a manual update check. `_launched` is set once an update has started,
    /// so the Closed handler leaves `_cts` uncancelled.
    /// </summary>
    bool _init, _busy, _checking, _launched;
    /// <summary>
    /// `_notice` is the one-line result shown in the progress panel when no apply is running.
    /// `_stepMsg` is the latest step text from the updater, which `SetProgress` prefers over the
    /// generic downloading text.
    /// </summary>
    string? _notice, _stepMsg;
    /// <summary>
    /// Assigned by `BuildInstallSettings` before the first `RefreshCacheSize` call, which writes to
    /// both fields.
    /// </summary>
    TextBlock _cacheDesc = null!;
    Button _cacheClean = null!;
    /// <summary>
    /// Created lazily by `EnsureLicCountdown`; null means the countdown and its gate hooks have not
    /// been set up yet.
    /// </summary>
    DispatcherTimer? _licTick;
    /// <summary>
    /// `_licAutoRefreshed` limits the automatic license reload to one per window. `_keyBusy` blocks
    /// a second key activation. `_shopLicHooked` makes the shop Changed subscription happen once.
    /// `_shopLicChecking` marks a reload or recheck in flight and keeps `ApplyPerpetualLicenseCard`
    /// from overwriting the open-license button's text meanwhile.
    /// </summary>
    bool _licAutoRefreshed, _keyBusy, _shopLicHooked, _shopLicChecking;
    /// <summary>
    /// Passed to the update download, apply and wait calls, so closing the window can abort them.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// One-shot timeout for a manual update check; `CheckTimeoutMs` (8000) is declared in the other
    /// half of this class.
    /// </summary>
    readonly DispatcherTimer _checkTimer = new() { Interval = TimeSpan.FromMilliseconds(CheckTimeoutMs) };

    /// <summary>
    /// Points at the most recently constructed window; the Closed handler clears it only if it
    /// still refers to this instance, so a newer window is left registered.
    /// </summary>
    public static SettingsWindow? Current { get; private set; }

    public SettingsWindow() : this(null) { }

    public SettingsWindow(string? initialSection)
    {
        InitializeComponent();
        DialogSizing.ClampMaxSize(this);
        DialogSizing.ClampMinSize(this);
        Current = this;
        // From here until `_init = false`, the control writes below must not be treated as user
        // clicks.
        _init = true;
        try
        {
            // An unknown cached startup state shows unchecked and disabled; `RefreshStartupAsync`
            // later sets the real value and re-enables the box.
            ChkStartup.IsChecked = AppSettings.StartWithWindowsCached ?? false;
            ChkStartup.IsEnabled = AppSettings.StartWithWindowsCached.HasValue;
            // Fire-and-forget: the query finishes after the constructor returns, and its finally
            // block enables the checkbox whether or not it succeeded.
            _ = RefreshStartupAsync();
            ChkAutoUpdate.IsChecked = AppSettings.AutoCheckUpdates;
            SyncThemeButtons();
            RbEn.IsChecked = LanguageManager.IsEnglish;
            RbVi.IsChecked = !LanguageManager.IsEnglish;
            SyncScale();
            TxtInstallId.Text = AppTelemetryService.InstallationId;
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.Init", ex); }
        _init = false;
        // Runs after `_init` is cleared, and again on every `LanguageChanged`, because it is the
        // single place all visible text is written.
        ApplyTexts();
        BuildInstallSettings();
        // A failure building the AI section is logged so the profile page and the section
        // selection below still happen.
        try { BuildAiSearchSettings(); }
        catch (Exception ex) { Diag.Silent("SettingsWindow.AiSearch", ex); }
        BuildProfilePage();
        // Selected only after all pages exist, because "tray" may close the window and the other
        // cases index into `NavList`.
        SelectSection(initialSection);

        // All of these events are static, so each subscription is mirrored by a removal in the
        // Closed handler; otherwise a closed window would stay referenced and keep repainting.
        LanguageManager.LanguageChanged += ApplyTexts;
        AppSettings.Changed += OnAppSettingsChanged;
        AppTelemetryService.LegalChanged += OnLegalChanged;
        AppTelemetryService.ConfigReceived += OnConfigReceived;
        UpdateService.UpdateAvailable += OnUpdateAvailable;
        UpdateService.UpdateWithdrawn += OnUpdateWithdrawn;
        _checkTimer.Tick += CheckTimer_Tick;
        Closed += (_, _) =>
        {
            if (Current == this) Current = null;
            LanguageManager.LanguageChanged -= ApplyTexts;
            AppSettings.Changed -= OnAppSettingsChanged;
            AppTelemetryService.LegalChanged -= OnLegalChanged;
            AppTelemetryService.ConfigReceived -= OnConfigReceived;
            UpdateService.UpdateAvailable -= OnUpdateAvailable;
            UpdateService.UpdateWithdrawn -= OnUpdateWithdrawn;
            _checkTimer.Stop();
            // After a successful update the background work must keep running, so cancellation is
            // only requested when nothing was launched.
            if (!_launched)
            {
                try { _cts.Cancel(); } catch (Exception ex) { Diag.Silent("SettingsWindow.Catch", ex); }
            }
        };
        // With no legal bundle cached yet, a sync is requested; when it arrives, `OnLegalChanged`
        // repaints the texts that `ApplyLegal` showed as loading.
        if (AppTelemetryService.GetLegal() == null) AppTelemetryService.SyncNow();
    }

    /// <summary>
    /// Matches a trimmed, case-insensitive section name to a `NavList` index, e.g. " License "
    /// becomes "license" and selects index 2. Null, empty or unknown names leave the current
    /// selection unchanged, and "tray" leaves this window for the Tools window instead.
    /// </summary>
    public void SelectSection(string? section)
    {
        switch ((section ?? "").Trim().ToLowerInvariant())
        {
            case "general": NavList.SelectedIndex = 0; break;
            case "tray": OpenTrayInTools(); break;
            case "profile": NavList.SelectedIndex = 1; break;
            case "license": NavList.SelectedIndex = 2; break;
            case "update": NavList.SelectedIndex = 3; break;
            case "about": NavList.SelectedIndex = 4; break;
            case "privacy": NavList.SelectedIndex = 5; break;
        }
    }

    /// <summary>Closes this window and opens the tray page in Tools instead.</summary>
    void OpenTrayInTools()
    {
        // Owner and dispatcher are captured first because the window is closed before the queued
        // callback runs.
        var owner = Owner ?? System.Windows.Application.Current?.MainWindow;
        var dispatcher = Dispatcher;
        // Only a loaded window is closed here; when this runs from the constructor, the window is
        // not loaded yet.
        if (IsLoaded) Close();
        // `BeginInvoke` defers opening Tools until the current dispatcher work, including the
        // close, has finished.
        dispatcher.BeginInvoke((Action)(() =>
        {
            try { ToolsWindow.ShowSingle(owner, "Tray"); }
            catch (Exception ex) { Diag.Silent("SettingsWindow.OpenTrayInTools", ex); }
        }));
    }

    /// <summary>
    /// `Tr` looks a text up by resource key, while `L` chooses between two inline strings: the
    /// first for Vietnamese, the second for English.
    /// </summary>
    static string Tr(string key) => LanguageManager.T(key);

    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Appends the installer cache, parallel download and bandwidth rows, plus the auto-update
    /// panel, to `InstallSettingsHost`. Each control writes its `AppSettings` value as soon as it
    /// changes.
    /// </summary>
    void BuildInstallSettings()
    {
        Panel host = InstallSettingsHost;
        host.Children.Add(new TextBlock { Text = L("CÀI PHẦN MỀM", "SOFTWARE INSTALL"), Style = (Style)FindResource("GroupLabel") });

        var limit = new ComboBox { Width = 110, MinHeight = 36, Margin = new Thickness(16, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        // Each item's Tag holds the limit as an int so the selection handler can read it back
        // without parsing the label.
        foreach (int g in new[] { 2, 5, 10, 20, 50 }) limit.Items.Add(new ComboBoxItem { Content = $"{g} GB", Tag = g });
        // A stored limit that is not one of the five choices (e.g. 7) falls back to `Items[2]`,
        // the 10 GB entry.
        limit.SelectedItem = limit.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == AppSettings.InstallCacheGb) ?? (object)limit.Items[2];
        limit.ToolTip = L("Dung lượng tối đa cho bộ cài đã tải. Vượt trần thì bộ cài dùng lâu nhất bị xoá trước.",
                          "Maximum space for downloaded installers. Over the limit, the least recently used installers are removed first.");
        // After the limit is saved, the description is refreshed so its "of N GB" part shows the
        // new maximum.
        limit.SelectionChanged += (_, _) =>
        {
            if (limit.SelectedItem is ComboBoxItem it)
            {
                AppSettings.InstallCacheGb = (int)it.Tag!;
                _ = RefreshCacheSize();
            }
        };
        _cacheClean = new Button { Content = L("Dọn cache", "Clear cache"), Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _cacheClean.Click += async (_, _) => await ClearInstallCache();
        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
        sizeRow.Children.Add(limit);
        sizeRow.Children.Add(_cacheClean);
        _cacheDesc = new TextBlock { Style = (Style)FindResource("RowDesc"), Text = L("Đang đọc dung lượng…", "Reading size…") };
        host.Children.Add(SetRowOf("folder", L("Bộ nhớ đệm bộ cài", "Installer cache"), _cacheDesc, sizeRow));

        var par = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = AppSettings.InstallParallelDownload, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        par.Click += (_, _) => AppSettings.InstallParallelDownload = par.IsChecked == true;
        host.Children.Add(SetRowOf("net", L("Tải song song", "Parallel downloads"),
            new TextBlock { Style = (Style)FindResource("RowDesc"), Text = L("Tải sẵn tối đa 3 bộ cài trong lúc ứng dụng trước đang cài. Tắt nếu mạng yếu.",
                "Pre-download up to 3 installers while the previous app installs. Turn off on a slow connection.") }, par));

        // A limit of 0 or below is shown as an empty box, which means unlimited.
        var bw = new TextBox { Width = 90, MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center, Text = AppSettings.InstallBandwidthKBps <= 0 ? "" : AppSettings.InstallBandwidthKBps.ToString(CultureInfo.InvariantCulture) };
        // Commits the box text. Empty stores 0 (unlimited), and plain digits are stored as they
        // are, since `NumberStyles.None` rejects signs, spaces and separators. Any other text
        // leaves the setting unchanged. The box is then rewritten from the stored value, so "abc"
        // reverts to the previous limit and "0" becomes empty.
        void ApplyBw()
        {
            var s = bw.Text.Trim();
            if (s.Length == 0) AppSettings.InstallBandwidthKBps = 0;
            else if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int v)) AppSettings.InstallBandwidthKBps = v;
            bw.Text = AppSettings.InstallBandwidthKBps > 0 ? AppSettings.InstallBandwidthKBps.ToString(CultureInfo.InvariantCulture) : "";
        }
        // The value is committed when focus leaves the box or Enter is pressed, not on each
        // keystroke.
        bw.LostKeyboardFocus += (_, _) => ApplyBw();
        bw.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) ApplyBw(); };
        var bwRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        bwRow.Children.Add(bw);
        bwRow.Children.Add(new TextBlock { Text = "KB/s", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Style = (Style)FindResource("RowDesc") });
        host.Children.Add(SetRowOf("stats", L("Giới hạn băng thông", "Bandwidth limit"),
            new TextBlock { Style = (Style)FindResource("RowDesc"), Text = L("Để trống = không giới hạn. Áp cho bộ cài tải thẳng từ nhà phát hành; gói qua winget do winget tự tải.",
                "Leave empty for no limit. Applies to installers downloaded directly from the publisher; winget packages are downloaded by winget itself.") }, bwRow));
        // Fire-and-forget first size read; the description shows "Reading size…" until it
        // completes.
        _ = RefreshCacheSize();

        host.Children.Add(new AutoUpdateSettingsPanel { Margin = new Thickness(0, 12, 0, 0) });
    }

    /// <summary>One indented setting row inside a group (icon + title + description + control).
    /// Shared by the install, AI search and profile sections.</summary>
    Border SetRowOf(string icon, string title, TextBlock desc, FrameworkElement right)
    {
        var row = new DockPanel();
        // The right-hand control is docked and added first, so the later children fill the
        // remaining width to its left.
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);

        var img = new Image { Width = 20, Height = 20 };
        // The shared "Icon" converter turns the icon name into an image; if that fails, the row
        // keeps an empty 20×20 image.
        try { img.Source = (System.Windows.Media.ImageSource?)((System.Windows.Data.IValueConverter)FindResource("Icon")).Convert(icon, typeof(System.Windows.Media.ImageSource), null, System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception ex) { Diag.Silent("SettingsWindow.InstallIcon", ex); }
        row.Children.Add(new Border { Style = (Style)FindResource("RowIcon"), Child = img });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("RowTitle") });
        // Wrapping is set on the caller's own `TextBlock`, so callers can keep a reference to it
        // and update its text later.
        desc.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(desc);
        row.Children.Add(text);

        return new Border { Style = (Style)FindResource("SetRow"), Child = row };
    }

    /// <summary>
    /// Sums the sizes of every file below `dir`. A missing folder counts as 0, and any exception
    /// during enumeration also returns 0 for the whole folder rather than a partial sum.
    /// </summary>
    static long DirSize(string dir)
    {
        try { return Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0L; }
        catch (Exception ex) { Diag.Silent("SettingsWindow.CacheSize", ex); return 0L; }
    }

    /// <summary>
    /// Below 1 GiB the size is shown in MB with at most one decimal, otherwise in GB with one
    /// decimal; e.g. 1,572,864 bytes shows as "1.5 MB" and 2,147,483,648 as "2.0 GB".
    /// </summary>
    static string Gb(long b) => b < 1024L * 1024 * 1024 ? $"{b / 1048576.0:0.#} MB" : $"{b / 1073741824.0:0.0} GB";

    /// <summary>
    /// The folder is walked on the thread pool, and the continuation resumes on the UI thread to
    /// write the text. The clear button is enabled only while the cache holds at least one byte.
    /// </summary>
    async Task RefreshCacheSize()
    {
        long size = await Task.Run(() => DirSize(SoftwareInstallService.CacheRoot));
        int max = AppSettings.InstallCacheGb;
        _cacheDesc.Text = L($"Đang dùng {Gb(size)} / tối đa {max} GB. Bộ cài đã kiểm mã băm + chữ ký được giữ lại để cài lại không phải tải lại.", $"Using {Gb(size)} of {max} GB. Hash- and signature-checked installers are kept so reinstalls don't download again.");
        _cacheClean.IsEnabled = size > 0;
    }

    /// <summary>
    /// Disables the button, measures the cache, deletes files one at a time, then measures again.
    /// `RefreshCacheSize` rewrites the description first, and this method then appends or replaces
    /// part of it. For example, 3 GB before and 0 after shows "Cleared 3.0 GB"; anything left
    /// behind adds an "in use" note.
    /// </summary>
    async Task ClearInstallCache()
    {
        _cacheClean.IsEnabled = false;
        string root = SoftwareInstallService.CacheRoot;
        long before = await Task.Run(() => DirSize(root));
        await Task.Run(() =>
        {
            if (!Directory.Exists(root)) return;
            foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                // A file that cannot be deleted is skipped, so one locked installer does not stop
                // the rest from being removed.
                try { f.Delete(); } catch (Exception ex) { Diag.Silent("SettingsWindow.CacheClean", ex); /* đang được cài */ }
            }
        });
        long after = await Task.Run(() => DirSize(root));
        await RefreshCacheSize();
        if (after > 0) _cacheDesc.Text += L(" Còn " + Gb(after) + " đang được dùng nên chưa xoá được.", " " + Gb(after) + " is in use and was not removed.");
        else if (before > 0) _cacheDesc.Text = L($"Đã dọn {Gb(before)}. Đang dùng 0 MB / tối đa {AppSettings.InstallCacheGb} GB.", $"Cleared {Gb(before)}. Using 0 MB of {AppSettings.InstallCacheGb} GB.");
    }

    // ---------- UI text ----------
    void ApplyTexts()
    {
        Title = Tr("set.title");
        TxtNavTitle.Text = L("Cài đặt", "Settings");
        TxtNavVersion.Text = AppTelemetryService.DefaultAppName + " " + AppTelemetryService.AppVersion();
        NavGeneral.Text = Tr("set.tab.general");
        NavUpdate.Text = Tr("set.tab.update");
        NavAbout.Text = Tr("set.tab.about");
        NavPrivacy.Text = Tr("set.tab.privacy");
        NavLicense.Text = L("Mua & kích hoạt bản quyền", "Buy & activate license");
        TabLicense.Header = NavLicense.Text;
        TabGeneral.Header = Tr("set.tab.general");
        NavProfile.Text = L("Hồ sơ cài đặt", "Settings Profile");
        TabProfile.Header = NavProfile.Text;
        TabUpdate.Header = Tr("set.tab.update");
        TabAbout.Header = Tr("set.tab.about");
        TabPrivacy.Header = Tr("set.tab.privacy");
        BtnClose.Content = Tr("set.close");
        RefreshFeedbackButton();
        TxtGenTitle.Text = Tr("set.tab.general");
        TxtGenSub.Text = L("Khởi động, giao diện và ngôn ngữ của EVVOVO.", "Startup, appearance and language of EVVOVO.");
        TxtGrpStartup.Text = L("KHỞI ĐỘNG & NGÔN NGỮ", "STARTUP & LANGUAGE");
        SyncElevationRow();
        TxtStartupTitle.Text = Tr("set.startup");
        TxtStartupDesc.Text = Tr("set.startup.desc");
        TxtGrpLook.Text = L("GIAO DIỆN & CHỦ ĐỀ MÀU", "APPEARANCE & THEME");
        TxtThemeTitle.Text = Tr("set.theme");
        TxtThemeDesc.Text = L("Nền sáng hoặc nền tối cho toàn bộ phần mềm.", "Light or dark background for the whole app.");
        RbLight.Content = L("Sáng", "Light");
        RbDark.Content = L("Tối", "Dark");
        TxtPaletteTitle.Text = Tr("set.palette");
        TxtPaletteDesc.Text = Tr("set.palette.desc");
        // Where Mica is unsupported, the box is disabled and shown unchecked even if the saved
        // setting is on.
        ChkMica.Content = Win11Chrome.MicaSupported ? L("Nền Mica trong suốt nhẹ của Windows 11 (cửa sổ chính)", "Windows 11 Mica backdrop (main window)") : L("Nền Mica (cần Windows 11 22H2 trở lên)", "Mica backdrop (needs Windows 11 22H2 or later)");
        ChkMica.IsEnabled = Win11Chrome.MicaSupported;
        ChkMica.IsChecked = AppSettings.UseMica && Win11Chrome.MicaSupported;
        BuildThemeCards();
        TxtScaleTitle.Text = L("Cỡ giao diện", "Interface size");
        TxtScaleDesc.Text = L("100% / 110% / 125%, có hiệu lực ngay. Giữ Ctrl và dùng + / - / 0 tại cửa sổ chính để thay đổi nhanh.", "100% / 110% / 125%, applies instantly. You can also use Ctrl and + / - / 0 in the main window.");
        TxtLangTitle.Text = Tr("set.language");
        TxtLangDesc.Text = L("Đổi xong EVVOVO sẽ tự mở lại bằng ngôn ngữ mới.", "EVVOVO restarts in the new language after you switch.");
        RbVi.Content = Tr("set.lang.vi");
        RbEn.Content = Tr("set.lang.en");
        TxtGrpTrayShortcut.Text = L("KHAY HỆ THỐNG (SYSTEM TRAY)", "SYSTEM TRAY");
        TxtTrayShortcutTitle.Text = L("Khay hệ thống đã chuyển vào Công cụ (Tools)", "System tray settings moved to Tools");
        TxtTrayShortcutDesc.Text = L("Mở Tools › Khay hệ thống: icon khay, nhiệt độ CPU, pin + %, tốc độ mạng trên thanh tác vụ, mẫu nhanh, ảnh riêng...", "Open Tools › System tray: tray icons, CPU temperature, battery + %, network speed on the taskbar, presets, your own images...");
        TxtUpdTitle.Text = Tr("set.tab.update");
        TxtUpdSub.Text = L("Phiên bản, nhật ký thay đổi và cập nhật tự động.", "Version, changelog and automatic updates.");
        TxtCurLabel.Text = Tr("set.update.cur");
        TxtLatestLabel.Text = Tr("set.update.latest");
        TxtChangelogTitle.Text = Tr("set.update.changelog");
        TxtAutoUpdateTitle.Text = Tr("set.autoupdate");
        TxtAutoUpdateDesc.Text = Tr("set.autoupdate.desc");
        RefreshUpdateUi();
        TxtAboutPageTitle.Text = Tr("set.tab.about");
        TxtAboutVersion.Text = Tr("set.about.version") + ": " + AppTelemetryService.AppVersion();
        TxtAboutAuthor.Text = Tr("set.about.author") + ": Trần Minh Khoa";
        RunWebsiteLabel.Text = Tr("set.about.website");
        RunCommunityLabel.Text = Tr("set.about.community");
        NavWeb.Text = L("Trang web", "Website");
        NavCommunity.Text = L("Cộng đồng (Facebook)", "Community (Facebook)");
        ApplyLegal();
        TxtPrivacyPageTitle.Text = Tr("set.tab.privacy");
        TxtInstallIdLabel.Text = Tr("set.privacy.id");
        TxtInstallIdHint.Text = Tr("set.privacy.idhint");
        BtnCopyId.Content = Tr("set.privacy.copy");
    }

    /// <summary>
    /// Queues work on this window's dispatcher, so service events raised on other threads can touch
    /// controls; a failure to queue is only logged.
    /// </summary>
    void Post(Action a) { try { Dispatcher.BeginInvoke(a); } catch (Exception ex) { Diag.Silent("SettingsWindow.Catch", ex); } }

    // Moved out: the tray config page now lives in ToolsWindow.
    void TrayShortcut_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenTrayInTools();

    /// <summary>
    /// A settings change only needs the scale combo resynced; `SyncScale` leaves the combo alone
    /// when it already matches.
    /// </summary>
    void OnAppSettingsChanged() => Post(SyncScale);
    void OnLegalChanged() => Post(ApplyLegal);

    /// <summary>Fill the license, disclaimer and privacy texts from the synced legal content bundle.</summary>
    void ApplyLegal()
    {
        try
        {
            var legal = AppTelemetryService.GetLegal();
            string loading = Tr("set.legal.loading");

            TxtLicenseTitle.Text = "✔ " + (legal != null && !string.IsNullOrWhiteSpace(legal.License.DisplayTitle) ? legal.License.DisplayTitle : Tr("set.license.title"));
            TxtLicenseBody.Text = legal != null ? legal.License.DisplayContent : loading;

            TxtDisclaimerTitle.Text = "⚠ " + (legal != null && !string.IsNullOrWhiteSpace(legal.Disclaimer.DisplayTitle) ? legal.Disclaimer.DisplayTitle : Tr("set.disclaimer.title"));
            TxtDisclaimerBody.Text = legal != null ? legal.Disclaimer.DisplayContent : loading;

            TxtPrivacyTitle.Text = "🔒 " + (legal != null && !string.IsNullOrWhiteSpace(legal.Privacy.DisplayTitle) ? legal.Privacy.DisplayTitle : Tr("set.privacy.title"));
            TxtPrivacyBody.Text = legal != null ? legal.Privacy.DisplayContent : loading;

            // The license card is repainted here too, so it is also updated whenever the legal
            // content or the language changes.
            ApplyPerpetualLicenseCard();
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.ApplyLegal", ex); }
    }

    // ---------- license page (shop) ----------
    void ApplyPerpetualLicenseCard()
    {
        var shop = ShopLicenseService.Instance;
        if (!_shopLicHooked)
        {
            _shopLicHooked = true;
            Action onChanged = () => Post(ApplyPerpetualLicenseCard);
            shop.Changed += onChanged;
            Closed += (_, _) => { try { shop.Changed -= onChanged; } catch (Exception) { /* not subscribed */ } };
        }
        // The title shows a check or lock mark; the source and plan segments are appended only
        // while the license is active and the value is non-empty.
        var st = shop.Status;
        // Account page status row.
        if (TxtQa98LicTitle != null)
            TxtQa98LicTitle.Text = (st.IsActive ? "✔ " : "🔒 ")
                + "Bản quyền EVVOVO" + (st.IsActive && !string.IsNullOrEmpty(st.SourceShort()) ? "  ·  " + st.SourceShort() : "")
                + (st.IsActive && !string.IsNullOrEmpty(st.PlanName) ? "  ·  " + st.PlanName : "");
        if (TxtQa98LicBody != null)
        {
            TxtQa98LicBody.Text = shop.StatusText;
            // A resource reference rather than a fixed brush, so the color follows theme switches.
            TxtQa98LicBody.SetResourceReference(TextBlock.ForegroundProperty, st.IsActive ? "OkBrush" : "WarnBrush");
        }
        if (TxtQa98LicAccount != null)
        {
            // Which account this machine is bound to (remembered at sign-in).
            string email = "", name = "";
            try
            {
                // The email comes from a text file under LocalApplicationData\SysInfo, and the
                // name from `AccountWindow.NameFile`. Any read error leaves both empty, which
                // hides the row.
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysInfo", "account_email.txt");
                if (File.Exists(p)) email = File.ReadAllText(p).Trim();
                string np = SysInfoWpf.Services.Licensing.AccountWindow.NameFile;
                if (File.Exists(np)) name = File.ReadAllText(np).Trim();
            }
            catch (Exception) { }
            TxtQa98LicAccount.Inlines.Clear();
            // The name is shown only together with an email; the email itself is bold.
            if (email.Length > 0)
            {
                TxtQa98LicAccount.Inlines.Add(new System.Windows.Documents.Run(L("Tài khoản: ", "Account: ")));
                if (name.Length > 0) TxtQa98LicAccount.Inlines.Add(new System.Windows.Documents.Run(name + "  ·  "));
                TxtQa98LicAccount.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(email)));
            }
            TxtQa98LicAccount.Visibility = email.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Only the first call creates the timer; later calls return at once.
        EnsureLicCountdown();
        // Skipped while a reload or recheck runs, so that flow's "checking" label is not
        // overwritten mid-check.
        if (BtnOpenLicense != null && !_shopLicChecking)
            BtnOpenLicense.Content = st.IsActive ? "Đăng nhập / đổi tài khoản" : "Kích hoạt bản quyền";
        if (BtnLicBuy != null)
            BtnLicBuy.Content = st.IsActive ? "Gia hạn gói" : "Mua gói";
        // Đăng xuất chỉ có nghĩa khi đang có bản quyền.
        if (BtnLicLogout != null)
            BtnLicLogout.Visibility = st.IsActive ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>1 Hz license countdown: the gift's time left updates every second, and at
    /// zero the status is re-evaluated locally so the card flips to expired right away.</summary>
    void EnsureLicCountdown()
    {
        // Returns on every call after the first, so the timer and the gate handlers below are
        // attached exactly once per window.
        if (_licTick != null) return;
        // Background priority keeps the per-second repaint behind input and layout work.
        _licTick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _licTick.Tick += (_, _) => LicCountdownTick();
        _licTick.Start();
        // While the license page is on screen this window holds HiddenAdminWindow's gate,
        // keyed by its HWND, and releases only its own hold.
        var myHwnd = nint.Zero;
        // Sets `HiddenAdminWindow.GateHwnd` to this window's handle while the license page (index
        // 2) is visible. Otherwise it clears the gate only if the gate still holds this window's
        // handle, so another window's hold is never released here.
        void RefreshGate()
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (h != nint.Zero) myHwnd = h; // cached: available during close too
            if (NavList.SelectedIndex == 2 && IsVisible)
                SysInfoWpf.Services.Licensing.HiddenAdminWindow.GateHwnd = h;
            else if (SysInfoWpf.Services.Licensing.HiddenAdminWindow.GateHwnd == h)
                SysInfoWpf.Services.Licensing.HiddenAdminWindow.GateHwnd = nint.Zero;
        }
        // The handle exists only after the window is shown, so the gate is re-evaluated on load
        // and on each visibility change.
        Loaded += (_, _) => RefreshGate();
        IsVisibleChanged += (_, _) => RefreshGate();
        // Uses the cached `myHwnd`, because the live handle may already be zero by the time Closed
        // runs.
        Closed += (_, _) =>
        {
            try { _licTick!.Stop(); } catch (Exception) { /* gone */ }
            if (myHwnd != nint.Zero && SysInfoWpf.Services.Licensing.HiddenAdminWindow.GateHwnd == myHwnd)
                SysInfoWpf.Services.Licensing.HiddenAdminWindow.GateHwnd = nint.Zero;
        };
        // Runs `RefreshGate` first so the gate follows page changes, then triggers the reload on
        // the first visit to the license page.
        NavList.SelectionChanged += (_, _) =>
        {
            RefreshGate();
            // Vào trang Tài khoản thì tự tải lại licence (1 lần cho mỗi lần mở) để thấy
            // ngay gói/quyền vừa đổi bên web, không cần bấm "Tải lại bản quyền".
            if (NavList.SelectedIndex == 2 && !_licAutoRefreshed)
            {
                _licAutoRefreshed = true;
                // Called directly with null event args; the handler does not read them.
                BtnLicRefresh_Click(BtnLicRefresh, null);
            }
        };
    }

    /// <summary>
    /// Repaints only for an `Activated` status with 0 to 86,399 seconds left, read fresh from the
    /// service on each tick. At exactly 0 the status is recomputed and the whole card repainted.
    /// Otherwise the text shows time left and local expiry, turning to the warning color at 300
    /// seconds or less, e.g. 250 seconds left is shown in WarnBrush.
    /// </summary>
    void LicCountdownTick()
    {
        try
        {
            var shop = ShopLicenseService.Instance;
            var st = shop.Status;
            if (st.Kind != ShopStatusKind.Activated) return; // perpetual/paid: no countdown
            long left = shop.SecondsLeftNow; // NOW, not a timer counting down
            if (left < 0 || left >= 86_400) return; // no clock / not a gift
            if (left == 0) { shop.RecomputeNow(); ApplyPerpetualLicenseCard(); return; }
            // `ExpiresAt` is Unix seconds; it is converted to local time for display.
            var expiry = DateTimeOffset.FromUnixTimeSeconds(st.ExpiresAt).ToLocalTime().DateTime;
            TxtQa98LicBody.Text = $"Đã kích hoạt — {ShopStatus.LeftText(left, st.DaysLeft)} (hết hạn {expiry:HH:mm:ss dd/MM/yyyy})";
            TxtQa98LicBody.SetResourceReference(TextBlock.ForegroundProperty, left <= 300 ? "WarnBrush" : "OkBrush");
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.LicTick", ex); }
    }

    /// <summary>
    /// `_shopLicChecking` drops repeated clicks. `ConfigureAwait(true)` keeps the finally block on
    /// the UI thread, where it resets the button and repaints. The "reloaded at" time is written
    /// even when the attempt threw.
    /// </summary>
    async void BtnLicRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_shopLicChecking) return;
        _shopLicChecking = true;
        BtnLicRefresh.IsEnabled = false;
        BtnLicRefresh.Content = "Đang tải lại…";
        try { await ShopLicenseService.Instance.TryActivateNowAsync().ConfigureAwait(true); }
        catch (Exception ex) { Diag.Silent("SettingsWindow.LicReload", ex); }
        finally
        {
            _shopLicChecking = false;
            BtnLicRefresh.IsEnabled = true;
            BtnLicRefresh.Content = "🔄  Tải lại bản quyền";
            TxtLicChecked.Text = "Đã tải lại lúc " + DateTime.Now.ToString("HH:mm:ss");
            ApplyPerpetualLicenseCard();
        }
    }

    // ---------- key activation (permanent-key flow) ----------
    void TxtLicKey_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Marked handled so Enter does nothing else in the box, then activation is run with null
        // args.
        if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; BtnKeyActivate_Click(sender, null); }
    }

    /// <summary>
    /// Text shorter than 6 characters is rejected locally with a format hint, and no request is
    /// made. On success the plan and device usage lines are appended when present and the box is
    /// cleared. On failure the server's error, or a generic message, is shown with any devices
    /// holding the key. An exception is reported as a connection problem.
    /// </summary>
    async void BtnKeyActivate_Click(object sender, RoutedEventArgs e)
    {
        if (_keyBusy) return;
        string key = (TxtLicKey.Text ?? "").Trim();
        TxtLicKeyResult.Visibility = Visibility.Visible;
        if (key.Length < 6)
        {
            TxtLicKeyResult.Text = L("Hãy dán mã bản quyền (KEY), dạng EVVOVO-XXXX-XXXX-XXXX-XXXX.", "Paste your license key, e.g. EVVOVO-XXXX-XXXX-XXXX-XXXX.");
            TxtLicKey.Focus();
            return;
        }
        _keyBusy = true;
        BtnKeyActivate.IsEnabled = false;
        TxtLicKeyResult.Text = L("Đang kích hoạt…", "Activating…");
        try
        {
            var r = await ShopLicenseService.Instance.ActivateKeyAsync(key).ConfigureAwait(true);
            if (r.Ok)
            {
                // The device line appears only when the server reports a limit, e.g. 2 of 3 gives
                // "Devices used: 2/3.".
                string dev = r.MaxDevices > 0 ? L($"Máy đã dùng: {r.DevicesUsed}/{r.MaxDevices}.", $"Devices used: {r.DevicesUsed}/{r.MaxDevices}.") : "";
                TxtLicKeyResult.Text = "✔ " + L("Đã kích hoạt bản quyền — các công cụ đã mở khóa.", "License activated — tools are unlocked.")
                    + (r.Plan.Length > 0 ? "\n" + r.Plan : "") + (dev.Length > 0 ? "\n" + dev : "");
                TxtLicKey.Clear();
            }
            else
            {
                TxtLicKeyResult.Text = "✖ " + (r.Error.Length > 0 ? r.Error : L("Kích hoạt key thất bại.", "Key activation failed."));
                if (r.Devices.Count > 0) TxtLicKeyResult.Text += "\n" + L("Máy đang dùng key: ", "Devices using this key: ") + string.Join(", ", r.Devices);
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("SettingsWindow.KeyActivate", ex);
            TxtLicKeyResult.Text = "✖ " + L("Không kết nối được máy chủ — kiểm tra mạng rồi thử lại.", "Could not reach the server — check your connection and try again.");
        }
        finally
        {
            _keyBusy = false;
            BtnKeyActivate.IsEnabled = true;
            // Runs after both outcomes, so the card reflects any status change the activation
            // caused.
            ApplyPerpetualLicenseCard();
        }
    }

    /// <summary>
    /// Opens the account portal on its buy page; the "account" variant below opens the device and
    /// account page.
    /// </summary>
    void BtnLicBuy_Click(object sender, RoutedEventArgs e) =>
        AccountWindow.OpenPortal("buy");

    void BtnLicDevices_Click(object sender, RoutedEventArgs e) =>
        AccountWindow.OpenPortal("account");

    void BtnLicSupport_Click(object sender, RoutedEventArgs e) =>
        AppTelemetryService.OpenUrl("https://portal.example/evvovo/portal/go.php?to=support");

    void BtnContactWeb_Click(object sender, RoutedEventArgs e) =>
        AppTelemetryService.OpenUrl(AppTelemetryService.AppWebsiteUrl);

    void BtnContactCommunity_Click(object sender, RoutedEventArgs e)
    {
        // An empty community URL makes the click do nothing.
        string url = AppTelemetryService.AppCommunityUrl;
        if (!string.IsNullOrEmpty(url)) AppTelemetryService.OpenUrl(url);
    }

    /// <summary>
    /// Asks for confirmation first, and returns on anything but Yes. After logging out, the stored
    /// email file is deleted so the account row disappears. The card is repainted even if logout
    /// threw.
    /// </summary>
    void BtnLicLogout_Click(object sender, RoutedEventArgs e)
    {
        if (!ToolsWindow.ShowFluentConfirm(this, "Đăng xuất tài khoản EVVOVO khỏi máy này?",
            "Bản quyền · " + (ShopLicenseService.Instance.Status.PlanName is { Length: >0 } p ? p : "tài khoản"),
            "• Máy sẽ về trạng thái CHƯA kích hoạt (không tự nhận lại quyền).\n• Đăng nhập lại bất cứ lúc nào để kích hoạt lại.\n• Máy vẫn tính 1 trong 3 slot của tài khoản cho tới khi bạn gỡ nó ở “Mở trang tài khoản”.",
            "Đăng xuất", false, MessageBoxButton.YesNo, null))
            return;
        try
        {
            ShopLicenseService.Instance.Logout();
            try { string ep = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysInfo", "account_email.txt"); if (File.Exists(ep)) File.Delete(ep); } catch (Exception) { /* best-effort */ }
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.LicLogout", ex); }
        ApplyPerpetualLicenseCard();
    }

    /// <summary>
    /// When not activated, it tries a silent activation with the button disabled and showing a
    /// checking label. In any other state it opens the account dialog. The finally block clears the
    /// flag before repainting, so `ApplyPerpetualLicenseCard` restores the button text.
    /// </summary>
    async void ShopLicenseRecheck()
    {
        if (_shopLicChecking) return;
        _shopLicChecking = true;
        try
        {
            if (ShopLicenseService.Instance.Status.Kind == ShopStatusKind.NotActivated)
            {
                if (BtnOpenLicense != null)
                {
                    BtnOpenLicense.IsEnabled = false;
                    BtnOpenLicense.Content = "Đang kiểm tra…";
                }
                await ShopLicenseService.Instance.TryActivateNowAsync().ConfigureAwait(true);
                return;
            }
            // Đã có giấy phép (hoặc vừa hết hạn): mở hộp thoại đăng nhập MỚI — đăng nhập
            // tài khoản khác, hoặc kích hoạt lại gói đã mua (vd. vừa gia hạn trên web).
            AccountWindow.ShowFor(this);
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.ShopRecheck", ex); }
        finally
        {
            _shopLicChecking = false;
            if (BtnOpenLicense != null) BtnOpenLicense.IsEnabled = true;
            ApplyPerpetualLicenseCard();
        }
    }

    // ----- services -----
    void OnConfigReceived(RemoteConfig cfg)
    {
        Post(() =>
        {
            if (_checking)
            {
                _checking = false;
                _checkTimer.Stop();
                _notice = (LanguageManager.IsEnglish ? "✓ Checked at " : "✓ Đã kiểm tra lúc ") + DateTime.Now.ToString("HH:mm:ss") +
                          (UpdateService.PendingUpdate == null ? (LanguageManager.IsEnglish ? " — you have the latest version." : " — đang dùng bản mới nhất.") : "");
            }
            RefreshUpdateUi();
        });
    }

    void OnUpdateAvailable(RemoteUpdateInfo u) => Post(RefreshUpdateUi);
    void OnUpdateWithdrawn() => Post(RefreshUpdateUi);

    /// <summary>
    /// Fires once after the timeout. If a config already settled the check, `_checking` is false
    /// and nothing changes; otherwise the check is reported as offline.
    /// </summary>
    void CheckTimer_Tick(object? sender, EventArgs e)
    {
        _checkTimer.Stop();
        if (!_checking) return;
        _checking = false;
        _notice = Tr("set.update.offline");
        RefreshUpdateUi();
    }

    // ---------- tab: update ----------
    void RefreshUpdateUi()
    {
        try
        {
            string cur = AppTelemetryService.AppVersion();
            var cfg = AppTelemetryService.Current;
            var u = cfg?.Update;
            var pending = UpdateService.PendingUpdate;
            TxtCurVersion.Text = cur;
            bool hasInfo = u != null && !string.IsNullOrWhiteSpace(u.LatestVersion);
            // Leading "v" or "V" is stripped after trimming, so " v2.3.1" shows as "2.3.1".
            // Without update info, the current version is shown once a config exists, and "—"
            // before that.
            TxtLatestVersion.Text = hasInfo ? u!.LatestVersion.Trim().TrimStart('v', 'V') : (cfg == null ? "—" : cur);

            string text; string bgKey; string fgKey;
            if (_checking) { text = Tr("set.update.checking"); bgKey = "AccentSoftBrush"; fgKey = "AccentDarkBrush"; }
            else if (cfg == null) { text = Tr("set.update.st.none"); bgKey = "WarnBgBrush"; fgKey = "WarnBrush"; }
            else if (pending != null && (pending.Mandatory || BelowMinRequired(pending))) { text = Tr("set.update.st.must"); bgKey = "ErrBgBrush"; fgKey = "ErrBrush"; }
            else if (pending != null) { text = Tr("set.update.st.new"); bgKey = "AccentSoftBrush"; fgKey = "AccentDarkBrush"; }
            else { text = Tr("set.update.st.latest"); bgKey = "OkBgBrush"; fgKey = "OkBrush"; }
            TxtStatus.Text = text;
            BadgeStatus.SetResourceReference(Border.BackgroundProperty, bgKey);
            TxtStatus.SetResourceReference(TextBlock.ForegroundProperty, fgKey);

            string? log = u?.Changelog;
            TxtChangelog.Text = string.IsNullOrWhiteSpace(log) ? Tr(cfg == null ? "set.update.nolog.offline" : "set.update.nochangelog") : log!.Trim();

            // A "browser_link" package is opened in the browser rather than installed, so the
            // apply button gets the "open" label.
            bool browserLink = pending != null && string.Equals(pending.PackageType, "browser_link", StringComparison.OrdinalIgnoreCase);
            BtnCheckUpdate.Content = Tr(_checking ? "set.update.checking" : "set.update.check");
            BtnCheckUpdate.IsEnabled = !_checking && !_busy;
            BtnApplyUpdate.Content = Tr(browserLink ? "set.update.open" : "set.update.apply");
            BtnApplyUpdate.IsEnabled = pending != null && !_busy && !_checking;

            // While an apply runs, the panel belongs to `SetProgress`. Otherwise it shows
            // `_notice` without the bar, or hides when there is no notice.
            if (!_busy)
            {
                if (string.IsNullOrEmpty(_notice)) PanelProgress.Visibility = Visibility.Collapsed;
                else { PanelProgress.Visibility = Visibility.Visible; BarDownload.Visibility = Visibility.Collapsed; TxtProgressPct.Text = ""; TxtProgressMsg.Text = _notice; }
            }
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.RefreshUpdateUi", ex); }
    }

    /// <summary>
    /// True only when both versions parse and the running one is lower, e.g. minimum "v2.0" with
    /// current "1.9.5". A missing or unparsable version gives false, so it never forces the "must
    /// update" status.
    /// </summary>
    static bool BelowMinRequired(RemoteUpdateInfo? u)
    {
        if (u == null || string.IsNullOrWhiteSpace(u.MinRequiredVersion)) return false;
        string mv = u.MinRequiredVersion.Trim().TrimStart('v', 'V');
        return Version.TryParse(mv, out Version? min) && Version.TryParse(AppTelemetryService.AppVersion(), out Version? cur) && cur < min;
    }

    void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_checking || _busy) return;
        _checking = true;
        _notice = null;
        RefreshUpdateUi();
        // Stop then Start restarts the full timeout even if an earlier one was still running.
        _checkTimer.Stop();
        _checkTimer.Start();
        // The result arrives through `ConfigReceived`, or as an offline notice when the timer
        // fires first.
        AppTelemetryService.SyncNow();
    }

    void SetProgress(int pct)
    {
        // Clamped to 0–100, e.g. 120 shows as 100% and -5 as 0%.
        pct = Math.Max(0, Math.Min(100, pct));
        PanelProgress.Visibility = Visibility.Visible;
        BarDownload.Visibility = Visibility.Visible;
        BarDownload.Value = pct;
        TxtProgressPct.Text = pct + "%";
        TxtProgressMsg.Text = _stepMsg ?? Tr("set.update.downloading");
    }

    // ---------- app update ----------
    async void BtnApplyUpdate_Click(object sender, RoutedEventArgs e)
    {
        var u = UpdateService.PendingUpdate;
        if (u == null || _busy) return;
        if (string.Equals(u.PackageType, "browser_link", StringComparison.OrdinalIgnoreCase)) { AppTelemetryService.OpenUrl(u.DownloadUrl); return; }
        _busy = true;
        _notice = null;
        bool exiting = false;
        try
        {
            BtnApplyUpdate.IsEnabled = false;
            BtnCheckUpdate.IsEnabled = false;
            _stepMsg = null;
            SetProgress(0);
            // `Progress<T>` created here captures the UI context, so reports from the background
            // download run on the UI thread.
            var progress = new Progress<int>(SetProgress);
            var status = new Progress<string>(s => { _stepMsg = s; TxtProgressMsg.Text = s; });
            var svc = new UpdateService { Status = status };
            bool ok = true;
            if (InstallHubWindow.AppWorkBusy)
            {
                // `Task.Run` with an async lambda unwraps to the inner task; a null path means the
                // download did not succeed.
                string? path = await Task.Run(() => svc.EnsurePackageAsync(u, progress, _cts.Token)); // đang cài phần mềm: chỉ tải sẵn, không tắt app
                ok = path != null;
                if (ok)
                {
                    _stepMsg = L("Đã tải xong. EVVOVO sẽ cập nhật ngay khi các việc đang chạy (cài / gỡ phần mềm) xong.", "Downloaded. EVVOVO will update as soon as the running work (app installs / uninstalls) finishes.");
                    TxtProgressMsg.Text = _stepMsg;
                    await InstallHubWindow.WaitWorkDoneAsync(_cts.Token);
                }
            }
            if (ok) ok = await svc.ApplyAsync(u, progress, _cts.Token);
            if (ok)
            {
                exiting = true;
                _launched = true; // the helper relaunches the app: leave the background work (cancelling it would kill the unzip mid-swap)
                SetProgress(100);
                TxtProgressMsg.Text = Tr("set.update.restarting");
                System.Windows.Application.Current.Shutdown();
                // If the process is still alive 8 seconds after `Shutdown`, it is ended with
                // `Environment.Exit`.
                var hard = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                hard.Tick += (s, ev) => Environment.Exit(0);
                hard.Start();
            }
            else
            {
                // A cancelled apply, caused by closing the window, is not reported as a failure.
                if (!_cts.IsCancellationRequested) _notice = Tr("set.update.fail");
            }
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.Apply", ex); _notice = Tr("set.update.fail"); }
        finally
        {
            if (!exiting)
            {
                _busy = false;
                // The window may have closed during the download; only repaint while it is still loaded.
                if (IsLoaded) RefreshUpdateUi();
            }
        }
    }

    void ChkAutoUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_init) return;
        AppSettings.AutoCheckUpdates = ChkAutoUpdate.IsChecked == true;
    }

    void ChkMica_Click(object sender, RoutedEventArgs e)
    {
        // Saved first, then `Win11Chrome.ApplyAll` is called so the new setting is applied right
        // away.
        AppSettings.UseMica = ChkMica.IsChecked == true;
        Win11Chrome.ApplyAll();
    }

    // ---------- startup ----------
    async Task RefreshStartupAsync()
    {
        try
        {
            bool on = await AppSettings.QueryStartWithWindowsAsync();
            _init = true;
            try { ChkStartup.IsChecked = on; } finally { _init = false; }
        }
        catch (Exception ex) { Diag.Silent("Settings.Startup", ex); }
        finally { ChkStartup.IsEnabled = true; }
    }

    // ---------- elevation row ----------
    void SyncElevationRow()
    {
        try
        {
            bool admin = ElevationService.IsElevated;
            if (TxtElevationTitle != null) TxtElevationTitle.Text = Tr("elev.rowtitle");
            if (TxtElevationDesc != null) TxtElevationDesc.Text = admin ? Tr("elev.rowdesc.admin") : Tr("elev.rowdesc.standard");
            if (BtnRestartElevated != null)
            {
                BtnRestartElevated.Content = Tr("elev.restart");
                BtnRestartElevated.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        catch (Exception ex) { Diag.Silent("Settings.ElevationRow", ex); }
    }

    void BtnRestartElevated_Click(object sender, RoutedEventArgs e)
    {
        // This instance shuts down only when `RestartElevated` returns true.
        try { if (ElevationService.RestartElevated()) { try { System.Windows.Application.Current.Shutdown(); } catch (Exception) { } } }
        catch (Exception ex) { Diag.Silent("Settings.ElevationRestart", ex); }
    }

    /// <summary>
    /// Changing startup requires admin. Without it the box is flipped back and a warning shown.
    /// With it, the change runs on the thread pool with the box disabled. On failure the box shows
    /// the cached state, or the opposite of the request if none is cached, and the service's
    /// refusal text is preferred over the generic message.
    /// </summary>
    async void ChkStartup_Click(object sender, RoutedEventArgs e)
    {
        if (_init) return;
        bool want = ChkStartup.IsChecked == true;
        if (!ElevationService.RequireAdmin())
        {
            _init = true; try { ChkStartup.IsChecked = !want; } finally { _init = false; }
            AppDialog.Show(this, Tr("elev.needadmin"), AppTelemetryService.DefaultAppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ChkStartup.IsEnabled = false;
        bool ok = false;
        try { ok = await Task.Run(() => AppSettings.SetStartWithWindows(want)); }
        catch (Exception ex) { Diag.Silent("Settings.SetStartup", ex); }
        finally { ChkStartup.IsEnabled = true; }
        if (!ok)
        {
            _init = true; try { ChkStartup.IsChecked = AppSettings.StartWithWindowsCached ?? !want; } finally { _init = false; }
            AppDialog.Show(this, string.IsNullOrEmpty(AppSettings.StartWithWindowsRefusal) ? Tr("set.startup.fail") : AppSettings.StartWithWindowsRefusal,
                AppTelemetryService.DefaultAppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Maps the setting to a combo index: 125 → 2, 110 → 1, and any other value → 0. `_init` is
    /// saved and restored rather than cleared, so a call made during the constructor's seeding
    /// keeps it set.
    /// </summary>
    void SyncScale()
    {
        if (ComboUiScale == null) return;
        int want = AppSettings.UiScale == 125 ? 2 : (AppSettings.UiScale == 110 ? 1 : 0);
        // Skipping an unchanged index avoids raising `SelectionChanged` for nothing.
        if (ComboUiScale.SelectedIndex == want) return;
        bool prev = _init; _init = true;
        try { ComboUiScale.SelectedIndex = want; } finally { _init = prev; }
    }

    void ComboUiScale_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_init || ComboUiScale.SelectedItem == null) return;
        // Index 2 → 125, 1 → 110, otherwise 100. The setting is written only when it differs, then
        // the main window is asked to rescale.
        int v = ComboUiScale.SelectedIndex == 2 ? 125 : (ComboUiScale.SelectedIndex == 1 ? 110 : 100);
        if (AppSettings.UiScale != v) AppSettings.UiScale = v;
        try { if (System.Windows.Application.Current?.MainWindow is MainWindow mw) mw.ApplyUiScaleFromSettings(); } catch (Exception ex) { Diag.Silent("Settings.UiScale", ex); }
    }

    void RbTheme_Click(object sender, RoutedEventArgs e)
    {
        if (_init) return;
        // The radios cover only light and dark; palettes are picked through the cards, via
        // `PickTheme`.
        ThemeManager.Apply(RbDark.IsChecked == true);
        SyncThemeButtons();
    }

    /// <summary>
    /// With a palette other than light or dark active, both radios end up unchecked. The card whose
    /// Tag matches the current id (case-insensitive) gets a 2 px accent border, and the others a 1
    /// px line border.
    /// </summary>
    void SyncThemeButtons()
    {
        string cur = ThemeManager.CurrentId;
        RbLight.IsChecked = cur == "light";
        RbDark.IsChecked = cur == "dark";
        foreach (var child in ThemeCards.Children)
        {
            if (child is Border card && card.Tag is string id)
            {
                bool sel = string.Equals(id, cur, StringComparison.OrdinalIgnoreCase);
                card.SetResourceReference(Border.BorderBrushProperty, sel ? "AccentBrush" : "LineBrush");
                card.BorderThickness = new Thickness(sel ? 2 : 1);
            }
        }
    }

    /// <summary>Palette preview cards plus the custom theme editor.</summary>
    void BuildThemeCards()
    {
        ThemeCards.Children.Clear();
        bool en = LanguageManager.IsEnglish;
        foreach (var t in ThemeManager.Themes)
        {
            var card = new Border
            {
                MinWidth = 132,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(11, 7, 12, 7),
                CornerRadius = new CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = t.Id,
                ToolTip = t.DescFor(en),
                Focusable = true,
            };
            card.SetResourceReference(Border.BackgroundProperty, "SectionBgBrush");
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Swatch entry 0 fills the preview, and entry 3 gives both its border and the centre
            // dot.
            var sw = t.Swatch;
            var swatch = new Border
            {
                Width = 22, Height = 16, CornerRadius = new CornerRadius(4),
                Background = Br(sw[0]), BorderBrush = Br(sw[3]), BorderThickness = new Thickness(1.5),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new System.Windows.Shapes.Ellipse
                {
                    Width = 7, Height = 7, Fill = Br(sw[3]),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            sp.Children.Add(swatch);
            var label = new TextBlock { Text = t.NameFor(en), FontWeight = FontWeights.SemiBold, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            sp.Children.Add(label);
            card.Child = sp;
            string id = t.Id;
            card.MouseLeftButtonUp += (_, e) => { PickTheme(id); e.Handled = true; };
            // Cards are focusable, so Enter and Space select them like a click.
            card.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Space) { PickTheme(id); e.Handled = true; } };
            card.MouseEnter += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
            card.MouseLeave += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "SectionBgBrush");
            ThemeCards.Children.Add(card);
        }
        if (CustomThemeHost.Content == null)
        {
            CustomThemeHost.Content = ThemeCustomEditor.Build();
            ExpCustomTheme.IsExpanded = ThemeManager.CurrentId == "custom";
            // Only edits to the custom theme need a selection repaint here; the handler is removed
            // on Closed.
            Action onTheme = () => { if (ThemeManager.CurrentId == "custom") SyncThemeButtons(); };
            ThemeManager.Changed += onTheme;
            Closed += (_, _) => ThemeManager.Changed -= onTheme;
        }
        SyncThemeButtons();
    }

    void PickTheme(string id) { ThemeManager.ApplyTheme(id); SyncThemeButtons(); }

    /// <summary>
    /// Parses a color string with `ColorConverter` and freezes the brush so it can be shared and is
    /// not tracked for changes.
    /// </summary>
    static System.Windows.Media.SolidColorBrush Br(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Switch app language (VI ↔ EN) and relaunch EVVOVO in the new language.</summary>
    void RbLang_Click(object sender, RoutedEventArgs e)
    {
        if (_init) return;
        string code = RbEn.IsChecked == true ? "en" : "vi";
        // If the switch is refused, both radios are reset to the current language under `_init`,
        // so their Click does not fire again.
        if (!LanguageSwitch.Request(code))
        {
            _init = true; try { RbEn.IsChecked = LanguageManager.IsEnglish; RbVi.IsChecked = !LanguageManager.IsEnglish; } finally { _init = false; }
        }
    }

    void BtnCopyId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard; the error is
            // logged and the button keeps its label.
            System.Windows.Clipboard.SetText(TxtInstallId.Text ?? "");
            BtnCopyId.Content = Tr("set.privacy.copied");
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.Copy", ex); }
    }

    void RefreshFeedbackButton()
    {
        // The button shows when an admin reply is unread.
        bool unread = AppTelemetryService.FeedbackHasUnread;
        // The label and tooltip switch to their "new reply" variants while an admin reply is
        // unread.
        TxtBtnFeedback.Text = Tr(unread ? "set.feedback.btn.new" : "set.feedback.btn");
        BtnFeedback.ToolTip = Tr(unread ? "fb.btn.unread" : "fb.btn.tip");
    }

    void BtnFeedback_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new FeedbackWindow(AppTelemetryService.FeedbackHasUnread) { Owner = this };
            // Modal; the button is refreshed after it closes, since reading the reply can clear
            // the unread state.
            dlg.ShowDialog();
        }
        catch (Exception ex) { Diag.Silent("SettingsWindow.Feedback", ex); }
        RefreshFeedbackButton();
    }

    void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    void BtnOpenLicense_Click(object sender, RoutedEventArgs e) => ShopLicenseRecheck();

    void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        AppTelemetryService.OpenUrl(e.Uri.AbsoluteUri);
        // Marked handled so the hyperlink's own navigation does not also run.
        e.Handled = true;
    }
}
