/*
 * Shows and edits the background app update settings, and keeps the Task Scheduler task in step
 * with them through AutoUpdateService. The constructor builds every control in code and wires its
 * events. On Loaded, the panel fills the controls from the stored settings and then shows the task
 * status. The master switch runs OnToggle, which checks elevation and asks for consent before it
 * saves and registers the task. The detail controls run OnOptionChanged, which saves them and
 * registers the task again only when the run time or the battery option changed. The _init and
 * _busy flags stop code-driven selection changes and overlapping async handlers from starting a
 * second save.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AutoUpdate;

namespace SysInfoWpf.Views
{
    // Settings -> System: "Background app updates". EVVOVO registers a daily
    // Task Scheduler task that runs the background update; the feature is
    // OFF by default, and turning it on shows a consent explanation FIRST.
    internal sealed class AutoUpdateSettingsPanel : UserControl
    {
        private readonly CheckBox _enabled;
        private readonly ComboBox _time;
        private readonly CheckBox _battery;
        private readonly ComboBox _restore;
        private readonly TextBlock _status;
        /// <summary>
        /// True only while LoadValues assigns control values, so the SelectionChanged handlers that
        /// those assignments raise return without saving.
        /// </summary>
        private bool _init;
        /// <summary>
        /// Set while a save or task registration is awaited; a second handler that fires meanwhile
        /// does not start its own save.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Picks the English or Vietnamese text from LanguageManager.IsEnglish at the moment of the
        /// call; labels built in the constructor keep the language that was active when the panel
        /// was created.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        public AutoUpdateSettingsPanel()
        {
            _enabled = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            _time = new ComboBox { Width = 110 };
            _battery = new CheckBox();
            _restore = new ComboBox { MinWidth = 260 };
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 10, 0, 0) };

            var stack = new StackPanel();

            // Master switch row: toggle on the left, label + description
            // filling the rest.
            var headerPanel = new DockPanel();
            _enabled.SetResourceReference(StyleProperty, "Switch");
            // WPF raises Click after the check state has flipped, so OnToggle reads the new state;
            // setting IsChecked from code raises no Click, so the resets inside OnToggle do not
            // re-enter it.
            _enabled.Click += async (_, __) => await OnToggle();
            DockPanel.SetDock(_enabled, Dock.Left);
            headerPanel.Children.Add(_enabled);

            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(new TextBlock
            {
                Text = L("Tự cập nhật phần mềm nền", "Background app updates"),
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold
            });
            labels.Children.Add(Muted(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Margin = new Thickness(0, 2, 0, 0),
                Text = L(
                    "Mặc định tắt. Khi bật, Windows Task Scheduler chạy EVVOVO ở chế độ nền mỗi ngày (và 10 phút sau khi đăng nhập) để cập nhật các phần mềm có trong danh mục EVVOVO đã duyệt, theo chính sách bạn đặt cho từng app (chuột phải thẻ app ở trang Cài phần mềm). Không cập nhật Windows hay driver; không chạy khi đang cài tay, khi pin yếu hay mạng tính phí.",
                    "Off by default. When on, Windows Task Scheduler runs EVVOVO in the background every day (and 10 minutes after sign-in) to update apps from EVVOVO's approved catalog, following the policy you set for each app (right-click an app card on the Install Software page). Never updates Windows or drivers; skips while you are installing, on low battery or on metered networks.")
            }));
            headerPanel.Children.Add(labels);
            stack.Children.Add(headerPanel);

            // Detail rows (schedule, battery, restore point).
            var details = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

            // Builds 48 entries, one every 30 minutes from 00:00 to 23:30; Tag holds minutes since
            // midnight, e.g. m = 570 shows "09:30".
            for (var m = 0; m < 24 * 60; m += 30)
                _time.Items.Add(new ComboBoxItem
                {
                    Content = $"{m / 60:00}:{m % 60:00}",
                    Tag = m
                });
            // SelectionChanged also fires when LoadValues selects an item in code, which is why
            // OnOptionChanged checks _init first.
            _time.SelectionChanged += async (_, __) => await OnOptionChanged();
            details.Children.Add(Row(L("Giờ chạy hằng ngày", "Daily run time"), _time));

            _battery.Content = L("Cho chạy cả khi máy đang dùng pin (không cắm sạc)", "Also run when the PC is on battery (not plugged in)");
            _battery.Click += async (_, __) => await OnOptionChanged();
            _battery.Margin = new Thickness(0, 8, 0, 0);
            details.Children.Add(_battery);

            // Each Tag holds the enum value that LoadValues compares with the stored RestoreMode
            // and that OnOptionChanged saves.
            _restore.Items.Add(new ComboBoxItem
            {
                Content = L("Luôn tạo khi cập nhật từ 3 app trở lên", "Always when updating 3 or more apps"),
                Tag = RestorePointMode.AlwaysWhen3Plus
            });
            _restore.Items.Add(new ComboBoxItem
            {
                Content = L("Hỏi mỗi lần (phiên nền không hỏi được nên bỏ qua)", "Ask each time (skipped in background runs)"),
                Tag = RestorePointMode.AskEachTime
            });
            _restore.Items.Add(new ComboBoxItem
            {
                Content = L("Không bao giờ", "Never"),
                Tag = RestorePointMode.Never
            });
            _restore.SelectionChanged += async (_, __) => await OnOptionChanged();
            details.Children.Add(Row(L("Tạo điểm khôi phục trước khi tự cập nhật", "Create a restore point before updating"), _restore));

            stack.Children.Add(details);

            // Status readout + refresh.
            var refresh = new Button
            {
                Content = L("Làm mới trạng thái", "Refresh status"),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            refresh.Click += async (_, __) => await RefreshStatus();
            stack.Children.Add(_status);
            stack.Children.Add(refresh);

            Content = stack;
            // Loaded can fire again if the panel is re-added to the visual tree, and each time it
            // re-reads the store before refreshing the status.
            Loaded += async (_, __) =>
            {
                LoadValues();                                 // sync READ only
                await RefreshStatus();
            };
        }

        /// <summary>
        /// Uses a resource reference rather than a fixed brush, so the text follows the
        /// "TextMutedBrush" resource if it changes; returns the same element so it can wrap an
        /// inline initializer.
        /// </summary>
        private static T Muted<T>(T t) where T : FrameworkElement
        {
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return t;
        }

        /// <summary>
        /// The control is docked right and added first, so the label, added last, fills the
        /// remaining width and wraps in it.
        /// </summary>
        private static FrameworkElement Row(string label, FrameworkElement control)
        {
            var p = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(control, Dock.Right);
            p.Children.Add(control);
            p.Children.Add(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                TextWrapping = TextWrapping.Wrap
            });
            return p;
        }

        private void LoadValues()
        {
            _init = true;
            // The finally clears _init even if LoadStore throws, so later user changes are still
            // saved.
            try
            {
                var s = AutoUpdateService.LoadStore().Settings;
                _enabled.IsChecked = s.Enabled;
                foreach (ComboBoxItem it in _time.Items)
                    if ((int)it.Tag == (s.DailyMinutes / 30) * 30) _time.SelectedItem = it;
                _battery.IsChecked = s.AllowOnBattery;
                foreach (ComboBoxItem it in _restore.Items)
                    if ((RestorePointMode)it.Tag == s.RestoreMode) _restore.SelectedItem = it;
            }
            finally { _init = false; }
        }

        /// <summary>
        /// Null when the panel is not inside a window; it is passed to AppDialog unchanged.
        /// </summary>
        private Window Owner => Window.GetWindow(this);

        private async Task OnToggle()
        {
            // Returns without saving while another operation runs, although the checkbox has
            // already flipped on screen.
            if (_init || _busy) return;
            // When Click fires, IsChecked already holds the new state, so true means the user is
            // turning the feature on.
            var turningOn = _enabled.IsChecked == true;
            _busy = true;
            try
            {
                if (turningOn)
                {
                    // Elevation is required to register the task; the OFF
                    // path only removes it and does not check elevation.
                    if (!ElevationService.IsElevated)
                    {
                        AppDialog.Show(Owner,
                            L("Cần mở EVVOVO bằng quyền Admin để bật tự cập nhật nền (tác vụ chạy với quyền cao nhất để cài được phần mềm cho cả máy).",
                              "Run EVVOVO as administrator to turn on background updates (the task runs with highest privileges to install apps for the whole PC)."),
                            L("Tự cập nhật phần mềm nền", "Background app updates"), s: MessageBoxButton.OK, i: MessageBoxImage.Information);
                        // Undoes the user's click, so the switch shows off again because nothing
                        // was registered.
                        _enabled.IsChecked = false;
                        return;
                    }
                    // Consent wording, then explicit Yes.
                    if (AppDialog.Show(Owner,
                            L("Bật tự cập nhật nền?\n\n" +
                              "• EVVOVO tạo tác vụ \"EVVOVO Auto Update\" trong Task Scheduler, chạy bằng tài khoản của bạn với quyền cao nhất.\n" +
                              "• Chỉ cập nhật phần mềm có trong danh mục EVVOVO đã duyệt, qua cùng bước kiểm tra như cài tay (mã băm, chữ ký, kiểm chứng sau cài).\n" +
                              "• App đặt \"Tự động\" được cập nhật im lặng — bật nghĩa là bạn đồng ý điều khoản của nhà phát hành cho các bản cập nhật đó. App \"Báo tôi duyệt\" chỉ được báo. App \"Ghim\" không bao giờ bị đụng tới.\n" +
                              "• App đang mở được bỏ qua, EVVOVO không tự đóng ứng dụng của bạn.\n" +
                              "• Cả phiên chỉ có tối đa 1 thông báo.",
                              "Turn on background updates?\n\n" +
                              "• EVVOVO creates the task \"EVVOVO Auto Update\" in Task Scheduler, running under your account with highest privileges.\n" +
                              "• Only apps in EVVOVO's approved catalog are updated, with the same checks as a manual install (hash, signature, post-install verification).\n" +
                              "• Apps set to \"Auto\" are updated silently — turning this on means you accept the publishers' terms for those updates. \"Ask me first\" apps are only reported. \"Pinned\" apps are never touched.\n" +
                              "• Apps that are open are skipped; EVVOVO never closes your apps.\n" +
                              "• At most one notification per run."),
                            L("Tự cập nhật phần mềm nền", "Background app updates"),
                            s: MessageBoxButton.YesNo, i: MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        _enabled.IsChecked = false;
                        return;
                    }

                    // The save runs off the UI thread. ConsentUtc records in UTC when the user
                    // answered Yes, and ok is false when the store could not be written.
                    var (ok, store) = await Task.Run(() => AutoUpdateService.TryUpdate(x =>
                    {
                        x.Settings.Enabled = true;
                        x.Settings.ConsentUtc = DateTime.UtcNow;
                    }));
                    if (!ok)
                    {
                        _enabled.IsChecked = false;
                        AppDialog.Show(Owner,
                            L("Chưa lưu được cài đặt (tệp cài đặt đang bận hoặc không ghi được). Thử lại sau.",
                              "Could not save the settings (the settings file is busy or not writable). Try again later."),
                            L("Tự cập nhật phần mềm nền", "Background app updates"), s: MessageBoxButton.OK, i: MessageBoxImage.Warning);
                        return;
                    }
                    // Registration uses the settings that TryUpdate returned, so the task is built
                    // from what was saved, not from the controls.
                    var s = store.Settings;
                    var (regOk, regErr, regHint) = await Task.Run(() => AutoUpdateService.Register(s));
                    if (!regOk)
                    {
                        // Rolls the stored flag back so that the settings do not say "on" without
                        // a task. This runs on the UI thread and its result is not checked.
                        // L(regErr, regHint) shows regErr in Vietnamese and regHint in English,
                        // following L's parameter order.
                        AutoUpdateService.Update(x => x.Settings.Enabled = false);
                        _enabled.IsChecked = false;
                        AppDialog.Show(Owner, L(regErr, regHint),
                            L("Tự cập nhật phần mềm nền", "Background app updates"), s: MessageBoxButton.OK, i: MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                {
                    // OFF: clear the flag first (so a task that fires
                    // mid-removal exits on its own), then delete the task.
                    AutoUpdateService.Update(x => x.Settings.Enabled = false);
                    // Unregister is passed as a method group, and its bool result tells whether
                    // the task was removed.
                    if (!await Task.Run(AutoUpdateService.Unregister))
                        AppDialog.Show(Owner,
                            L("Đã tắt tính năng nhưng chưa gỡ được tác vụ khỏi Task Scheduler (cần quyền Admin). Tác vụ còn lại sẽ tự thoát vì tính năng đang tắt.",
                              "The feature is off, but the task could not be removed from Task Scheduler (administrator rights needed). The leftover task exits on its own because the feature is off."),
                            L("Tự cập nhật phần mềm nền", "Background app updates"), s: MessageBoxButton.OK, i: MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { Diag.Log("AutoUpdate", "Warn", "bat / tat tinh nang", ex); }
            finally
            {
                // Cleared before the refresh. The finally runs on every path, including early
                // returns and logged exceptions, so the readout always shows Task Scheduler's
                // current state.
                _busy = false;
                await RefreshStatus();
            }
        }

        // Schedule-time / battery / restore-point changes — re-register.
        private async Task OnOptionChanged()
        {
            // A change caused by LoadValues itself is ignored here.
            if (_init) return;
            if (_busy)
            {
                // While another operation runs, the new choice is discarded and the controls snap
                // back to the stored values; _init is set during that reload, so it does not loop
                // back here.
                LoadValues();
                return;
            }
            // Falls back to 1200 minutes (20:00) when no time item is selected, and to
            // AlwaysWhen3Plus when no restore item is selected.
            var minutes = (((_time.SelectedItem as ComboBoxItem)?.Tag) is int m) ? m : 1200;
            var battery = _battery.IsChecked == true;
            var mode = (((_restore.SelectedItem as ComboBoxItem)?.Tag) is RestorePointMode rm)
                ? rm
                : RestorePointMode.AlwaysWhen3Plus;
            _busy = true;
            try
            {
                // Snapshot taken before the save. It decides whether the task must be registered
                // again and supplies the values for a rollback.
                var old = AutoUpdateService.LoadStore().Settings;
                var (ok, store) = await Task.Run(() => AutoUpdateService.TryUpdate(x =>
                {
                    x.Settings.DailyMinutes = minutes;
                    x.Settings.AllowOnBattery = battery;
                    x.Settings.RestoreMode = mode;
                }));
                if (!ok)
                {
                    LoadValues();
                    AppDialog.Show(Owner,
                        L("Chưa lưu được cài đặt (tệp cài đặt đang bận hoặc không ghi được). Thử lại sau.",
                          "Could not save the settings (the settings file is busy or not writable). Try again later."),
                        L("Tự cập nhật phần mềm nền", "Background app updates"), s: MessageBoxButton.OK, i: MessageBoxImage.Warning);
                    return;
                }
                var s = store.Settings;
                // Only a time or battery change, and only while enabled, registers the task again.
                // For example, moving 20:00 to 21:30 while enabled re-registers, while disabled it
                // only saves, and a restore-mode change alone only saves.
                if (s.Enabled && (old.DailyMinutes != minutes || old.AllowOnBattery != battery))
                {
                    var (regOk, regErr, regHint) = await Task.Run(() => AutoUpdateService.Register(s));
                    if (!regOk)
                    {
                        // Rolls back only the time and battery, keeps the new restore mode, and
                        // ignores whether this second save succeeded; LoadValues then shows
                        // whatever the store holds.
                        await Task.Run(() => AutoUpdateService.TryUpdate(x =>
                        {
                            x.Settings.DailyMinutes = old.DailyMinutes;
                            x.Settings.AllowOnBattery = old.AllowOnBattery;
                        }));
                        LoadValues();
                        AppDialog.Show(Owner,
                            L(regErr + "\n\nĐã giữ nguyên giờ chạy và tùy chọn pin cũ vì tác vụ chưa được cập nhật.",
                              regHint + "\n\nThe previous run time and battery option were kept because the task was not updated."),
                            L("Tự cập nhật phần mềm nền", "Background app updates"), s: MessageBoxButton.OK, i: MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex) { Diag.Log("AutoUpdate", "Warn", "doi tuy chon", ex); }
            finally
            {
                _busy = false;
                await RefreshStatus();
            }
        }

        // The status readout combines the Task Scheduler query with the
        // last-run / pending persisted state.
        private async Task RefreshStatus()
        {
            try
            {
                // The task query and the store read run together in one background call, so the UI
                // thread never blocks on Task Scheduler.
                var (status, store) = await Task.Run(() => (AutoUpdateService.QueryTask(), AutoUpdateService.LoadStore()));
                // Three cases: the query failed, the task is registered (with or without a past
                // run), or it is not registered. A missing LastResult prints as "0x0", a result of
                // 1 prints as "0x1", and a missing next run prints as "—".
                var task = status.QueryFailed
                    ? L("Tác vụ Task Scheduler: không đọc được trạng thái (có thể cần quyền Admin).",
                        "Task Scheduler task: could not read its status (administrator rights may be needed).")
                    : (status.Registered
                        ? (status.LastRun.HasValue
                            ? L("Tác vụ Task Scheduler: đã đăng ký · lần chạy gần nhất " + Fmt(status.LastRun.Value) + " (mã 0x" + (status.LastResult ?? 0).ToString("X") + ") · lần tới " + (status.NextRun.HasValue ? Fmt(status.NextRun.Value) : "—"),
                                "Task Scheduler task: registered · last run " + Fmt(status.LastRun.Value) + " (code 0x" + (status.LastResult ?? 0).ToString("X") + ") · next " + (status.NextRun.HasValue ? Fmt(status.NextRun.Value) : "—"))
                            : L("Tác vụ Task Scheduler: đã đăng ký · chưa chạy lần nào · lần tới " + (status.NextRun.HasValue ? Fmt(status.NextRun.Value) : "—"),
                                "Task Scheduler task: registered · never run · next " + (status.NextRun.HasValue ? Fmt(status.NextRun.Value) : "—")))
                        : L("Tác vụ Task Scheduler: chưa đăng ký.", "Task Scheduler task: not registered."));

                var lastLine = "";
                // Uses the persisted last run. A Defer gate shows its gate message, otherwise a
                // non-empty error shows; only if neither applies does the line show counts.
                if (store.LastRun is { } lr)
                {
                    // StartedUtc is stored in UTC and converted to local time before formatting.
                    var when = Fmt(lr.StartedUtc.ToLocalTime());
                    // Updates include those needing a reboot, and failures include unverified
                    // installs. The waiting count comes from store.Pending, not from the run
                    // record.
                    var upd = lr.Count(ItemOutcome.Updated) + lr.Count(ItemOutcome.UpdatedNeedsReboot);
                    var fail = lr.Count(ItemOutcome.Failed) + lr.Count(ItemOutcome.Unverified);
                    lastLine = lr.Gate == GateMode.Defer
                        ? L("Phiên nền gần nhất " + when + ": " + lr.GateVi, "Last background run " + when + ": " + lr.GateEn)
                        : (lr.ErrorVi.Length > 0
                            ? L("Phiên nền gần nhất " + when + ": " + lr.ErrorVi, "Last background run " + when + ": " + lr.ErrorEn)
                            : L($"Phiên nền gần nhất {when}: {upd} đã cập nhật · {store.Pending.Count} chờ duyệt · {fail} lỗi",
                                $"Last background run {when}: {upd} updated · {store.Pending.Count} waiting for approval · {fail} failed"));
                    var restore = L(lr.RestoreVi, lr.RestoreEn);
                    // The restore-point note is appended on its own line only when its text in the
                    // current language is not empty.
                    if (restore.Length > 0) lastLine += "\n" + restore;
                }
                else lastLine = L("Chưa có phiên nền nào.", "No background run yet.");

                // Task status first, then the last-run line or lines.
                _status.Text = task + "\n" + lastLine;
            }
            catch (Exception ex) { Diag.Silent("AutoUpdateSettings.status", ex); }
        }

        /// <summary>
        /// Fixed day-before-month, 24-hour format with two-digit fields, using the invariant
        /// culture so the readout does not change with the system locale.
        /// </summary>
        internal static string Fmt(DateTime t) => t.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}
