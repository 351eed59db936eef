/*
 * Adds the AI search row and the settings profile page to the settings window. The AI row is
 * inserted above the install settings and repainted from `SemanticSearchService`. While it paints,
 * `_aiPainting` makes the switch's Click handler ignore the state being set. The profile page
 * saves, opens, auto-saves, syncs to the account, undoes and resets settings through
 * `SettingsFileApp.Service`. Each of its actions ends in `PaintProfile`, which re-reads all state
 * rather than patching single controls. Service events are marshalled to the dispatcher and
 * unsubscribed on Closed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SettingsFile;

namespace SysInfoWpf.Views
{
    public partial class SettingsWindow : Window
    {
        // AI search settings, inserted just above the install settings.
        CheckBox? _aiSwitch;
        /// <summary>
        /// These fields stay null until `BuildAiSearchSettings` runs; `PaintAi` returns early until
        /// the switch exists.
        /// </summary>
        TextBlock? _aiDesc;
        ProgressBar? _aiBar;
        Button? _aiCancel, _aiRemove;
        /// <summary>
        /// True while `PaintAi` sets the switch, so its Click handler does not start or stop
        /// anything.
        /// </summary>
        bool _aiPainting;

        /// <summary>
        /// Does nothing unless `InstallSettingsHost` sits in a Panel. The new block is inserted at
        /// the host's own index, which places it directly above the install settings.
        /// </summary>
        void BuildAiSearchSettings()
        {
            if (!(InstallSettingsHost.Parent is Panel parent)) return;
            int at = parent.Children.IndexOf(InstallSettingsHost);
            var host = new StackPanel();
            host.Children.Add(new TextBlock { Text = L("TÌM KIẾM AI", "AI SEARCH"), Style = (Style)FindResource("GroupLabel") });
            // Indented (Margin 16,0,0,0) like the other switch rows.
            _aiSwitch = new CheckBox { Style = (Style)FindResource("Switch"), Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(_aiSwitch, L("Tìm kiếm AI", "AI search"));
            // Turning on starts the download or indexing without awaiting it. Turning off cancels
            // a running job, or else switches the feature off. `PaintAi` then resets the switch to
            // the service's real state.
            _aiSwitch.Click += (_, _) =>
            {
                if (_aiPainting) return;
                var svc = SemanticSearchService.Instance;
                if (_aiSwitch.IsChecked == true) _ = svc.TurnOnAsync(this);
                else if (svc.Busy) svc.Cancel();
                else svc.TurnOff();
                PaintAi();
            };
            _aiDesc = new TextBlock { Style = (Style)FindResource("RowDesc") };
            // Maximum is 1 because the service reports progress as a 0–1 fraction; a negative
            // value means unknown.
            _aiBar = new ProgressBar { Height = 4, Maximum = 1, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            host.Children.Add(SetRowOf("search", L("Tìm theo nghĩa ở mọi ô tìm", "Search by meaning in every search box"), _aiDesc, _aiSwitch));
            host.Children.Add(_aiBar);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Right };
            _aiCancel = new Button { Content = L("Huỷ", "Cancel"), Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 10, 0) };
            _aiCancel.Click += (_, _) => SemanticSearchService.Instance.Cancel();
            _aiRemove = new Button { Content = L("Gỡ AI", "Remove AI"), Padding = new Thickness(14, 6, 14, 6) };
            _aiRemove.Click += async (_, _) => { await SemanticSearchService.Instance.RemoveAsync(this); PaintAi(); };
            actions.Children.Add(_aiCancel);
            actions.Children.Add(_aiRemove);
            host.Children.Add(actions);
            // `Math.Max` turns a -1 index into 0, inserting at the top.
            parent.Children.Insert(Math.Max(0, at), host);

            // Initialized before subscribing and the first paint, so the first paint shows the
            // service's current state.
            SemanticSearchService.Instance.Initialize();
            SemanticSearchService.Instance.Changed += PaintAi;
            Closed += (_, _) => SemanticSearchService.Instance.Changed -= PaintAi;
            PaintAi();
        }

        /// <summary>
        /// The switch shows on while enabled or busy, so a download in progress stays on. The
        /// description follows the state. When idle, it depends on whether the model is installed:
        /// if so, it gives its disk size, and if not, the download size in MiB (`&gt;&gt; 20`, e.g.
        /// 94,371,840 bytes → 90 MB).
        /// </summary>
        void PaintAi()
        {
            if (_aiSwitch == null) return;
            var svc = SemanticSearchService.Instance;
            _aiPainting = true;
            try
            {
                _aiSwitch.IsChecked = svc.Enabled || svc.Busy;
                bool installed = AiModelManifest.Installed();
                long bytes = AiModelManifest.DiskBytes();
                _aiDesc!.Text = svc.State switch
                {
                    AiSearchState.Downloading => L("Đang tải model AI… " + Pct(svc.Progress), "Downloading the AI model… " + Pct(svc.Progress)),
                    AiSearchState.Indexing => L("Đang cài Tìm bằng AI (chuẩn bị chỉ mục)… " + Pct(svc.Progress), "Installing AI search (preparing the index)… " + Pct(svc.Progress)),
                    AiSearchState.Ready => L(
                        "Đang bật. Kết quả khớp chữ luôn đứng trước, sau đó là gợi ý AI. Chạy trên máy, câu tìm không gửi đi đâu. Đang dùng " + AiSearchDialogs.Size(bytes) + " ổ đĩa.",
                        "On. Text matches always come first, then AI suggestions. Runs on this PC; searches are never sent. Using " + AiSearchDialogs.Size(bytes) + " of disk."),
                    AiSearchState.Error => svc.Error,
                    _ when installed => L("Đang tắt (model vẫn còn trên máy, " + AiSearchDialogs.Size(bytes) + "; bật lại không cần tải).", "Off (the model is still on this PC, " + AiSearchDialogs.Size(bytes) + "; turning it on needs no download).") ?? "",
                    _ => L($"Đang tắt. Bật để tải model khoảng {AiModelManifest.DownloadBytes >> 20} MB và hiểu câu tìm theo nghĩa (VD \"làm ảnh\", \"máy chạy chậm\").", $"Off. Turn on to download a model of about {AiModelManifest.DownloadBytes >> 20} MB and understand searches by meaning (e.g. \"photo editing\", \"slow PC\").") ?? "",
                };
                _aiBar!.Visibility = svc.Busy ? Visibility.Visible : Visibility.Collapsed;
                // Unknown progress (negative) shows an indeterminate bar; the value is set only
                // for known progress.
                _aiBar.IsIndeterminate = svc.Progress < 0;
                if (svc.Progress >= 0) _aiBar.Value = svc.Progress;
                _aiCancel!.Visibility = svc.Busy ? Visibility.Visible : Visibility.Collapsed;
                // Remove is enabled only when nothing is running and the model takes disk space.
                _aiRemove!.IsEnabled = !svc.Busy && bytes > 0;
            }
            finally { _aiPainting = false; }
        }

        /// <summary>
        /// Turns a fraction into a percentage, e.g. 0.427 → "43%"; negative progress gives an empty
        /// string.
        /// </summary>
        static string Pct(double p) => p >= 0 ? $"{Math.Round(p * 100)}%" : "";
        #region --- Hồ sơ cài đặt (SettingsFile) ---

        TextBlock _pfStatus = null!, _pfAutoDesc = null!, _pfAccountDesc = null!, _pfUndoDesc = null!, _pfSeedNote = null!;
        /// <summary>
        /// Null until `BuildProfilePage` runs; `PaintProfile` uses it to tell whether the page
        /// exists.
        /// </summary>
        CheckBox? _pfAutoSwitch;
        CheckBox _pfAccountSwitch = null!;
        Button _pfOpen = null!, _pfUndo = null!, _pfSyncNow = null!, _pfSignIn = null!, _pfReset = null!;
        Border _pfUndoRow = null!;
        TextBox _pfDir = null!;
        /// <summary>
        /// Set while `PaintProfile` writes the auto-save switch, so `ToggleAutoSave` ignores that
        /// write.
        /// </summary>
        bool _pfPainting;

        // Open/save dialog filters, VI and EN.
        const string FileFilterVi = "Hồ sơ cài đặt EVVOVO (*.qa98settings)|*.qa98settings|Mọi tệp (*.*)|*.*";
        /// <summary>
        /// Picked through `L` according to the current language; both filters offer the profile
        /// extension first, then all files.
        /// </summary>
        const string FileFilterEn = "EVVOVO settings profile (*.qa98settings)|*.qa98settings|All files (*.*)|*.*";

        // Remembered across launches (UserPrefs).
        const string ProfileDirKey = "settings.profile_dir";

        // How long an update check may wait for the server before it counts as offline.
        const int CheckTimeoutMs = 8000;

        // Fallback folder under Documents when the chosen folder is not writable.
        static string DocsDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EVVOVO");

        /// <summary>
        /// A wrapping description block in the row-description style; the optional text defaults to
        /// empty.
        /// </summary>
        TextBlock Desc(string text = "") => new() { Style = (Style)FindResource("RowDesc"), Text = text, TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Every profile button is built here so an exception from its action is logged and shown
        /// in the status line, with the same message for both languages. An async lambda returns at
        /// its first await, so errors after that need their own handling, as Sync Now has.
        /// </summary>
        Button PfBtn(string text, Action click)
        {
            var b = new Button
            {
                Content = text, Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 96,
            };
            b.Click += (_, _) =>
            {
                try { click(); }
                catch (Exception ex) { Diag.Silent("SettingsProfile.click", ex); PfStatus(ex.Message, ex.Message); }
            };
            return b;
        }

        /// <summary>Builds the settings profile page into ProfileHost.</summary>
        void BuildProfilePage()
        {
            // Builds the page in order: header, status and seed lines, profile file rows,
            // auto-save, account, restore, reset, then the exclusions note. It subscribes to
            // auto-save and sync state changes and paints once.
            var panel = ProfileHost;
            var svc = SettingsFileApp.Service;

            // Header card: folder icon, title, subtitle.
            var headText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            headText.Children.Add(new TextBlock { Style = (Style)FindResource("PageTitle"), Text = L("Hồ sơ cài đặt", "Settings Profile") });
            headText.Children.Add(new TextBlock { Style = (Style)FindResource("PageSub"), TextWrapping = TextWrapping.Wrap,
                Text = L("Lưu toàn bộ cài đặt và tinh chỉnh của bạn trong EVVOVO vào một tệp. Mở tệp đó trên máy này hoặc máy khác để dùng lại y như cũ.",
                         "Save all your EVVOVO settings and preferences to one file. Open that file on this PC or another to get them back exactly.") });
            var header = new DockPanel();
            var iconWrap = new Border { Style = (Style)FindResource("HeroIconBadge"), Child = IconImage("folder", 24) };
            DockPanel.SetDock(iconWrap, Dock.Left);
            header.Children.Add(iconWrap);
            header.Children.Add(headText);
            panel.Children.Add(new Border { Style = (Style)FindResource("HeroHeaderCard"), Child = header });

            _pfStatus = Desc("");
            _pfStatus.Margin = new Thickness(4, 2, 4, 6);
            // Hidden until `PfStatus` gives it text.
            _pfStatus.Visibility = Visibility.Collapsed;
            panel.Children.Add(_pfStatus);

            _pfSeedNote = Desc("");
            _pfSeedNote.Margin = new Thickness(4, 0, 4, 6);
            panel.Children.Add(_pfSeedNote);

            // 1. Tạo hồ sơ
            panel.Children.Add(new TextBlock { Text = L("TỆP HỒ SƠ", "PROFILE FILE"), Style = (Style)FindResource("GroupLabel") });

            // Read-only: the folder changes only through Browse, which also stores it in
            // preferences.
            _pfDir = new TextBox
            {
                Width = 230, MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center,
                IsReadOnly = true, Text = ProfileDir,
            };
            _pfDir.ToolTip = _pfDir.Text;
            AutomationProperties.SetName(_pfDir, L("Thư mục lưu hồ sơ", "Profile save folder"));
            var dirRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0) };
            dirRow.Children.Add(_pfDir);
            dirRow.Children.Add(PfBtn(L("Chọn…", "Browse…"), PickProfileDir));
            dirRow.Children.Add(PfBtn(L("Lưu", "Save"), SaveProfile));
            panel.Children.Add(SetRowOf("folder", L("Lưu hồ sơ cài đặt", "Save settings profile"),
                Desc(L("Gồm giao diện, khay hệ thống, cài phần mềm, máy mới, Office, Tools, các bài test.",
                       "Includes appearance, system tray, software install, new PC setup, Office, Tools and tests.")), dirRow));

            _pfOpen = PfBtn(L("Mở…", "Open…"), OpenProfile);
            panel.Children.Add(SetRowOf("folder", L("Mở hồ sơ cài đặt", "Open settings profile"),
                Desc(L("Xem trước rồi mới áp. Bản hiện tại được sao lưu trước.",
                       "Preview before applying. The current settings are backed up first.")), Wrap(_pfOpen)));

            // 2. Tự lưu vào tệp
            _pfAutoSwitch = new CheckBox { Style = (Style)FindResource("Switch"), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(_pfAutoSwitch, L("Tự lưu vào tệp", "Auto-save to file"));
            _pfAutoSwitch.Click += (_, _) => ToggleAutoSave();
            var autoActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0) };
            autoActions.Children.Add(PfBtn(L("Đổi…", "Change…"), () => PickAutoSavePath(true)));
            autoActions.Children.Add(new Border { Width = 10 });
            autoActions.Children.Add(_pfAutoSwitch);
            _pfAutoDesc = Desc("");
            panel.Children.Add(SetRowOf("refresh", L("Tự lưu vào tệp", "Auto-save to file"), _pfAutoDesc, autoActions));

            // 3. Tự lưu vào tài khoản
            panel.Children.Add(new TextBlock { Text = L("TÀI KHOẢN", "ACCOUNT"), Style = (Style)FindResource("GroupLabel") });
            _pfAccountSwitch = new CheckBox { Style = (Style)FindResource("Switch"), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(_pfAccountSwitch, L("Tự lưu vào tài khoản", "Auto-save to account"));
            // Without a sync service the click only repaints, which puts the switch back in line
            // with the state.
            _pfAccountSwitch.Click += (_, _) =>
            {
                var sync = PrefsSyncService.Current;
                if (sync != null) sync.Enabled = _pfAccountSwitch.IsChecked == true;
                PaintProfile();
            };
            // Disabled while syncing; `PaintProfile` in the finally block sets it again from the
            // sync state.
            _pfSyncNow = PfBtn(L("Đồng bộ ngay", "Sync Now"), async () =>
            {
                var s = PrefsSyncService.Current;
                if (s != null) { _pfSyncNow.IsEnabled = false; try { await s.SyncNowAsync(); } catch (Exception ex) { Diag.Silent("SettingsProfile.syncNow", ex); PfStatus(ex.Message, ex.Message); } finally { PaintProfile(); } }
            });
            _pfSignIn = PfBtn(L("Đăng nhập", "Sign In"), () => SysInfoWpf.Services.Licensing.AccountWindow.ShowFor(this));
            var accActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0) };
            accActions.Children.Add(_pfSyncNow);
            accActions.Children.Add(_pfSignIn);
            accActions.Children.Add(new Border { Width = 10 });
            accActions.Children.Add(_pfAccountSwitch);
            _pfAccountDesc = Desc("");
            panel.Children.Add(SetRowOf("logo", L("Tự lưu vào tài khoản", "Save to account automatically"), _pfAccountDesc, accActions));

            // 4. Khôi phục
            panel.Children.Add(new TextBlock { Text = L("KHÔI PHỤC", "RESTORE"), Style = (Style)FindResource("GroupLabel") });
            // Undo goes through `RunApply`, so it gets the same status text, button lock and
            // language handling as an apply.
            _pfUndo = PfBtn(L("Hoàn tác", "Undo"), () => RunApply(() => svc.Undo()));
            _pfUndoDesc = Desc("");
            _pfUndoRow = SetRowOf("refresh", L("Hoàn tác lần áp gần nhất", "Undo last apply"), _pfUndoDesc, Wrap(_pfUndo));
            panel.Children.Add(_pfUndoRow);
            panel.Children.Add(SetRowOf("folder", L("Các bản sao lưu tự động", "Automatic backups"),
                Desc(L("Giữ 10 bản gần nhất, tạo trước mỗi lần áp và trước khi cập nhật EVVOVO.",
                       "The latest 10 are kept, made before each apply and before EVVOVO updates.")),
                Wrap(PfBtn(L("Xem…", "View…"), OpenBackup))));

            // 5. Đặt lại mặc định
            _pfReset = PfBtn(L("Đặt lại…", "Reset…"), ResetDefaults);
            panel.Children.Add(SetRowOf("gear", L("Đặt lại về mặc định", "Reset to defaults"),
                Desc(L("Chọn nhóm cần đặt lại.", "Choose the groups to reset.")), Wrap(_pfReset)));

            // What a profile deliberately leaves out.
            var note = Desc(L(
                "Không nằm trong hồ sơ: bản quyền, lựa chọn gửi số liệu, lịch sử và kết quả kiểm tra, các thay đổi đã làm trên Windows. Muốn mang thiết lập Windows sang máy khác, dùng Hồ sơ bộ app ở Thiết lập máy mới.",
                "Not in the profile: license, the usage data choice, history and test results, changes made to Windows. To carry Windows setup to another PC, use an app set profile in New PC Setup."));
            note.Margin = new Thickness(4, 14, 4, 8);
            panel.Children.Add(note);

            // Repaint when the auto-save or sync state changes.
            svc.AutoSaveChanged += OnProfileAutoSave;
            // The sync service is captured once, so the Closed handler unsubscribes from the same
            // instance it subscribed to.
            var sync = PrefsSyncService.Current;
            if (sync != null) sync.StateChanged += OnProfileSyncState;
            Closed += (_, _) =>
            {
                svc.AutoSaveChanged -= OnProfileAutoSave;
                if (sync != null) sync.StateChanged -= OnProfileSyncState;
            };
            PaintProfile();
        }

        /// <summary>Icon image from the shared Icon converter.</summary>
        Image IconImage(string icon, double size)
        {
            // Uses the same "Icon" converter as `SetRowOf`; if conversion fails, the image is left
            // empty.
            var img = new Image { Width = size, Height = size };
            try
            {
                img.Source = (ImageSource?)((System.Windows.Data.IValueConverter)FindResource("Icon"))
                    .Convert(icon, typeof(ImageSource), null, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { Diag.Silent("SettingsProfile.icon", ex); }
            return img;
        }

        /// <summary>
        /// Puts a single button in a small horizontal panel with a left margin, for use as a row's
        /// right-hand control.
        /// </summary>
        static FrameworkElement Wrap(Button b) =>
            new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0), Children = { b } };

        /// <summary>
        /// The service events may be raised off the UI thread, so the repaint is queued on the
        /// dispatcher.
        /// </summary>
        void OnProfileAutoSave() => Dispatcher.BeginInvoke((Action)PaintProfile);
        void OnProfileSyncState() => Dispatcher.BeginInvoke((Action)PaintProfile);

        /// <summary>
        /// Shows text in the current language; an empty result hides the status line.
        /// </summary>
        void PfStatus(string vi, string en)
        {
            _pfStatus.Text = L(vi, en);
            _pfStatus.Visibility = string.IsNullOrEmpty(_pfStatus.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Re-reads auto-save, account, undo and seed state and rewrites those rows. It returns
        /// before the page is built. Any error is logged and the rest of that paint is skipped.
        /// </summary>
        void PaintProfile()
        {
            if (_pfAutoSwitch == null) return;
            _pfPainting = true;
            try
            {
                var svc = SettingsFileApp.Service;
                _pfAutoSwitch.IsChecked = svc.AutoSaveOn;
                string path = svc.AutoSavePath;
                string desc = L("Mỗi khi bạn đổi cài đặt, tệp đã chọn được cập nhật.",
                                "Whenever you change a setting, the chosen file is updated.");
                // The chosen file and any service note are appended, so the user can see which
                // file is being kept up to date.
                if (path.Length > 0) desc += L(" Tệp: " + path, " File: " + path);
                if (svc.AutoSaveNote.Length > 0) desc += "\n" + svc.AutoSaveNote;
                _pfAutoDesc.Text = desc;

                // Account: signed out shows only Sign In; the switch and Sync Now need a
                // signed-in account.
                var sync = PrefsSyncService.Current;
                // No sync service counts as signed out, but Sign In is offered only when the
                // service exists. With neither, only the "not available" text shows.
                bool signedOut = sync == null || sync.State == SyncState.SignedOut;
                _pfSignIn.Visibility = sync != null && signedOut ? Visibility.Visible : Visibility.Collapsed;
                _pfAccountSwitch.Visibility = signedOut ? Visibility.Collapsed : Visibility.Visible;
                _pfSyncNow.Visibility = signedOut ? Visibility.Collapsed : Visibility.Visible;
                if (sync == null) _pfAccountDesc.Text = L("Tính năng lưu vào tài khoản chưa mở. Phần tệp hồ sơ vẫn dùng đủ.",
                                                          "Saving to your account is not available yet. The profile file still works fully.");
                else
                {
                    // A Disabled state shows the switch off and greyed; Sync Now also needs sync
                    // enabled and no sync in progress.
                    _pfAccountSwitch.IsChecked = sync.Enabled && sync.State != SyncState.Disabled;
                    _pfAccountSwitch.IsEnabled = sync.State != SyncState.Disabled;
                    _pfSyncNow.IsEnabled = sync.Enabled && sync.State != SyncState.Syncing && sync.State != SyncState.Disabled;
                    _pfAccountDesc.Text = sync.State == SyncState.Disabled
                        ? L("Tính năng lưu vào tài khoản chưa mở. Phần tệp hồ sơ vẫn dùng đủ.",
                            "Saving to your account is not available yet. The profile file still works fully.")
                        : L("Đăng nhập trên máy khác là có lại cài đặt.", "Sign in on another PC to get your settings back.")
                          + " " + sync.StatusText
                          + (signedOut ? "" : " " + sync.LastSyncText)
                          + BlockedNote();
                }

                // The Undo row appears only when at least one backup exists. It names the last
                // apply time and its label when known, and otherwise the write time of the first
                // listed backup.
                var backups = svc.Backups();
                _pfUndoRow.Visibility = backups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (svc.LastApplyLocal is DateTime at)
                    _pfUndoDesc.Text = svc.LastApplyLabel.Length > 0
                        ? L($"Áp lúc {at.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture)} từ \"{svc.LastApplyLabel}\".",
                            $"Applied {at.ToString("MMM d h:mm tt", CultureInfo.InvariantCulture)} from \"{svc.LastApplyLabel}\".")
                        : L("Áp lúc " + at.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) + ".",
                            "Applied " + at.ToString("MMM d h:mm tt", CultureInfo.InvariantCulture) + ".");
                else if (backups.Count > 0)
                {
                    var at2 = File.GetLastWriteTime(backups[0]);
                    _pfUndoDesc.Text = L("Về bản sao lưu lúc " + at2.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) + ".",
                                         "Back to the backup from " + at2.ToString("MMM d h:mm tt", CultureInfo.InvariantCulture) + ".");
                }

                // Result of loading EVVOVO.qa98settings next to the app at startup. Any other
                // outcome shows nothing.
                _pfSeedNote.Text = svc.LastSeed switch
                {
                    SeedOutcome.Applied => L("Đã nạp hồ sơ cài đặt cạnh phần mềm (EVVOVO.qa98settings) lúc mở app.",
                                            "Loaded the settings profile next to the app (EVVOVO.qa98settings) at startup."),
                    SeedOutcome.Error => L("Tệp EVVOVO.qa98settings cạnh phần mềm không dùng được: " + svc.LastSeedErrorVi,
                                           "The EVVOVO.qa98settings file next to the app could not be used: " + svc.LastSeedErrorEn),
                    _ => "",
                };
                // The seed line is hidden unless the startup load applied or failed.
                _pfSeedNote.Visibility = _pfSeedNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { Diag.Silent("SettingsProfile.paint", ex); }
            finally { _pfPainting = false; }
        }

        /// <summary>
        /// Counts preference items flagged Blocked. The leading space lets the result be appended
        /// directly, e.g. 3 gives " The account is full; 3 items are saved on this PC only.", and 0
        /// gives "".
        /// </summary>
        static string BlockedNote()
        {
            int blocked = UserPrefs.Current.Snapshot().Items.Count(kv => kv.Value.Blocked);
            return blocked == 0 ? "" : L($" Tài khoản đã đầy, {blocked} mục chỉ lưu trên máy.",
                $" The account is full; {blocked} items are saved on this PC only.");
        }

        /// <summary>The folder profiles are saved to: settings.profile_dir if it still
        /// exists, the app's own folder otherwise.</summary>
        static string ProfileDir
        {
            get
            {
                string? wanted = null;
                try { wanted = UserPrefs.Current?.Get<string?>(ProfileDirKey); } catch (Exception ex) { Diag.Silent("Settings.profileDir", ex); }
                // A blank or no-longer-existing stored folder falls back to the app's base
                // directory, with any trailing backslash removed.
                return !string.IsNullOrWhiteSpace(wanted) && Directory.Exists(wanted)
                    ? wanted! : AppContext.BaseDirectory.TrimEnd('\\');
            }
        }

        /// <summary>True only if a file can actually be created there right now (probes with a
        /// throwaway file).</summary>
        static bool CanWrite(string dir)
        {
            try
            {
                // A GUID in the probe name avoids clashing with an existing file. Only IO and
                // access errors map to false; any other exception reaches the caller.
                string p = Path.Combine(dir, ".qa98w" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(p, "");
                File.Delete(p);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        void PickProfileDir()
        {
            // The choice is stored in preferences and shown only if the dialog is confirmed;
            // cancelling changes nothing.
            var dlg = new OpenFolderDialog { InitialDirectory = ProfileDir, Title = L("Chọn thư mục lưu hồ sơ cài đặt", "Choose where to save the settings profile") };
            if (dlg.ShowDialog(this) != true) return;
            UserPrefs.Current?.Set(ProfileDirKey, dlg.FolderName);
            _pfDir.Text = dlg.FolderName;
            _pfDir.ToolTip = dlg.FolderName;
        }

        void SaveProfile()
        {
            // If the chosen folder refuses a probe write, the profile goes to the Documents
            // fallback, which is created first. The file name comes from `SuggestedFileName` with
            // the current time. Any error from the service is shown; otherwise the saved path is.
            string dir = ProfileDir;
            if (!CanWrite(dir))
            {
                // The app folder can be read-only (Program Files): fall back to Documents.
                Directory.CreateDirectory(DocsDir);
                dir = DocsDir;
            }
            string path = Path.Combine(dir, SettingsFileFormat.SuggestedFileName(DateTime.Now));
            var err = SettingsFileApp.Service.Save(path);
            if (err != null) PfStatus(err.Value.Vi, err.Value.En);
            else PfStatus("Đã lưu hồ sơ cài đặt: " + path, "Settings profile saved: " + path);
        }

        string? PickFile(string? dir)
        {
            // `CheckFileExists` rejects typed names of missing files. The dialog opens in the
            // given folder if it exists, else in the profile folder. Cancelling returns null.
            var dlg = new OpenFileDialog
            {
                Filter = L(FileFilterVi, FileFilterEn),
                CheckFileExists = true,
            };
            if (dir != null && Directory.Exists(dir)) dlg.InitialDirectory = dir;
            else dlg.InitialDirectory = ProfileDir;
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }

        void OpenProfile() => OpenAndApply(PickFile(null), SettingsSource.File);

        void OpenBackup()
        {
            // Starts the picker in the backup folder and tags the apply as coming from a backup.
            OpenAndApply(PickFile(SettingsFileApp.Service.BackupDir), SettingsSource.Backup);
        }

        /// <summary>
        /// Cancellation (null path) does nothing, and a file that fails to open shows its reason.
        /// Otherwise a preview dialog lets the user pick groups, and is told whether account sync
        /// is active. Only confirmed groups are applied, labelled with the file's own label or else
        /// its file name.
        /// </summary>
        void OpenAndApply(string? path, SettingsSource source)
        {
            if (path == null) return;
            var opened = SettingsFileService.Open(path);
            if (opened.Model == null)
            {
                PfStatus(opened.ReasonVi, opened.ReasonEn);
                return;
            }
            var svc = SettingsFileApp.Service;
            var preview = svc.Preview(opened.Model, source);
            // Tell the dialog whether account sync is on.
            var sync = PrefsSyncService.Current;
            var dlg = new SettingsFilePreviewDialog(preview, sync != null && sync.Enabled && sync.State != SyncState.SignedOut)
            {
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            if (dlg.ShowDialog() != true) return;
            var groups = dlg.SelectedGroups;
            string label = opened.Model.Label.Length > 0 ? opened.Model.Label : Path.GetFileName(path);
            RunApply(() => svc.Apply(opened.Model, groups, source, label));
        }

        void ResetDefaults()
        {
            var svc = SettingsFileApp.Service;
            // An empty model carrying only this machine's identity, previewed as a defaults
            // source, so each group shows what a reset would change.
            var model = new SettingsFileModel { Device = svc.Machine };
            var preview = svc.Preview(model, SettingsSource.Defaults);
            // Nothing is ticked by default: a reset touches only what the user ticks.
            foreach (var g in preview.Groups) g.DefaultChecked = false;
            var dlg = new SettingsFilePreviewDialog(preview, false, "Đặt lại về mặc định", "Reset to Defaults")
            { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (dlg.ShowDialog() != true) return;
            var groups = dlg.SelectedGroups;
            RunApply(() => svc.ResetDefaults(groups));
        }

        /// <summary>
        /// A failed apply shows its error and repaints. A success reports how many items were
        /// applied and how many were skipped, e.g. 12 and 2 gives "Applied 12 items. 2 items not
        /// applied…". It then locks Open, Undo and Reset, repaints, and requests a language switch
        /// if the applied settings changed the language.
        /// </summary>
        void RunApply(Func<ApplyResult> apply)
        {
            var r = apply();
            if (!r.Ok) { PfStatus(r.ErrorVi, r.ErrorEn); PaintProfile(); return; }
            int n = r.Applied, skipped = r.NotApplied.Count;
            if (skipped > 0) PfStatus($"Đã áp {n} mục. {skipped} mục chưa áp (cần quyền Admin hoặc đồng ý lại trên máy này).",
                $"Applied {n} items. {skipped} items not applied (need Admin rights or consent on this PC).");
            else PfStatus($"Đã áp {n} mục.", $"Applied {n} items.");

            // Open, Undo and Reset stay disabled for 5 seconds after an apply.
            Button[] locked = [_pfOpen, _pfUndo, _pfReset];
            foreach (var b in locked) b.IsEnabled = false;
            // One-shot: the timer stops itself before re-enabling the buttons.
            var unlock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            unlock.Tick += (_, _) => { unlock.Stop(); foreach (var b in locked) b.IsEnabled = true; };
            unlock.Start();
            PaintProfile();

            // Requested last, so the status text and repaint are done before any relaunch into the
            // new language.
            if (r.LanguageChangedTo != null && r.LanguageChangedTo != LanguageManager.CurrentLanguage)
                LanguageSwitch.Request(r.LanguageChangedTo);
        }

        /// <summary>
        /// Turning off disables auto-save at once. Turning on asks for a file first; if that dialog
        /// is cancelled, `PaintProfile` puts the switch back to off.
        /// </summary>
        void ToggleAutoSave()
        {
            if (_pfPainting) return;
            var svc = SettingsFileApp.Service;
            if (_pfAutoSwitch!.IsChecked != true) { svc.DisableAutoSave(); PaintProfile(); return; }
            PickAutoSavePath(change: false);
        }

        /// <summary>Picks the auto-save file. change = just point at another file (stays off
        /// until turned on); otherwise the chosen file becomes the live target right away.</summary>
        void PickAutoSavePath(bool change)
        {
            var svc = SettingsFileApp.Service;
            string cur = svc.AutoSavePath;
            // Created so the dialog's fallback folder always exists.
            Directory.CreateDirectory(DocsDir);
            // Starts from the current auto-save file's folder and name when that folder still
            // exists, otherwise Documents and a default file name. Choosing an existing file
            // raises no overwrite prompt.
            var dlg = new SaveFileDialog
            {
                InitialDirectory = cur.Length > 0 && Directory.Exists(Path.GetDirectoryName(cur))
                    ? Path.GetDirectoryName(cur)! : DocsDir,
                FileName = cur.Length > 0 ? Path.GetFileName(cur) : "EVVOVO.qa98settings",
                DefaultExt = ".qa98settings",
                Filter = L(FileFilterVi, FileFilterEn),
                AddExtension = true,
                OverwritePrompt = false,
            };
            if (dlg.ShowDialog(this) != true) { PaintProfile(); return; }
            // Re-pointing while off only stores the new path in preferences. Re-pointing while on
            // falls through and enables auto-save on the new file right away.
            if (change && !svc.AutoSaveOn)
            {
                // Just re-pointing from the path row: remember it, stay off until toggled.
                UserPrefs.Current.Set("settingsfile.path", dlg.FileName);
                PaintProfile();
                return;
            }
            // A non-null result is the reason auto-save could not be turned on; the repaint then
            // shows the switch in its real state.
            var err = svc.EnableAutoSave(dlg.FileName);
            if (err != null) PfStatus("Chưa bật tự lưu: " + err.Value.Vi, "Auto-save not turned on: " + err.Value.En);
            else PfStatus("Đã bật tự lưu vào " + dlg.FileName, "Auto-save turned on: " + dlg.FileName);
            PaintProfile();
        }

        #endregion
    }
}
