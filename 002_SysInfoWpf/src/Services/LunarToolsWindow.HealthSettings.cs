/*
 * Builds the settings cards for health reminders, general reminder options, Windows startup and
 * the user's sound library in this partial window class. Each builder creates WPF controls and
 * wires their events to small state objects or local closures that write the new value back and
 * persist it, then wraps the controls in a card. Every sound picker registers its Fill routine in
 * _soundRefresh, and the library card stores its Rebuild in _libraryRefresh, so
 * RefreshSoundPickers redraws all of them after an upload or delete. Voice installation starts an
 * elevated PowerShell process and waits on a pool thread, and sound upload pumps a nested
 * dispatcher frame while decoding.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SysInfoWpf.Services.LunarClock;
namespace SysInfoWpf.Services;

public sealed partial class LunarToolsWindow : Window
{
    /// <summary>
    /// Builds one reminder card. Bedtime gets hour and minute pickers, every other kind gets an
    /// interval combo, and all kinds get a sound picker, with each change routed through the
    /// ItemState created below.
    /// </summary>
    UIElement BuildHealthItem(HealthKind k)
    {
        var it = H.Get(k);
        // ItemState (LunarToolsWindow.States.cs) stores the item's changes and persists them.
        var st = new ItemState { it = it, owner = this };
        var panel = new StackPanel();
        var body = new StackPanel();
        panel.Children.Add(ItemHeader(k, it, body));
        panel.Children.Add(body);

        if (k == HealthKind.Bedtime)
        {
            // The first argument is 18, and Math.Max raises any earlier stored hour to match it,
            // so a stored hour of 7 starts the picker at 18.
            var hh = Numbers(18, 23, Math.Max(18, it.Hour), 66);
            var mm = MinuteBox(it.Minute);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(hh);
            row.Children.Add(new TextBlock { Text = " : ", VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(mm);
            body.Children.Add(Field(L("Giờ đi ngủ", "Bedtime"), row, 150));
            // Both handlers share one DailyTimeState because it holds both boxes, so a change to
            // either box can read the other before saving.
            var daily = new DailyTimeState { h = hh, m = mm, item = st };
            hh.SelectionChanged += daily.OnHourChanged;
            mm.SelectionChanged += daily.OnMinuteChanged;
        }
        else
        {
            // Interval choices in minutes for each kind. The default arm covers every non-Bedtime
            // kind other than Eyes and Breathe.
            var opts = k switch
            {
                HealthKind.Eyes => new[] { 15, 20, 30, 40, 60 },
                HealthKind.Breathe => new[] { 60, 90, 120, 180, 240 },
                _ => new[] { 20, 30, 45, 50, 60, 90, 120 },
            };
            var every = new ComboBox { Width = 100 };
            foreach (var x in opts) every.Items.Add(x);
            // Preselects the option with the smallest IntervalDistance. OrderBy is stable, so on a
            // tie the option listed first wins. The handler is attached only on the next line, so
            // this initial selection does not trigger a save.
            every.SelectedItem = opts.OrderBy(st.IntervalDistance).First();
            every.SelectionChanged += new EveryState { every = every, item = st }.OnChanged;
            body.Children.Add(Field(L("Nhắc mỗi (phút)", "Every (minutes)"), every, 150));
        }
        // Each kind's own default tone is passed to the picker so that an empty stored sound maps
        // to that tone's entry.
        var sndDef = HealthSound.ToneFor(k);
        body.Children.Add(Field(L("Âm thanh", "Sound"),
            SoundPicker(it.Sound, st.SetSound, sndDef),
            0));

        return Card(panel);
    }

    UIElement BuildHealthGeneral()
    {
        var panel = new StackPanel();
        // GeneralState (LunarToolsWindow.States.cs) stores each setting and persists it.
        var gs = new GeneralState { h = H, owner = this };

        panel.Children.Add(SwitchRow(L("Âm thanh", "Sounds"),
            L("Tiếng rót nước khi nhắc uống nước, chuông riêng cho từng loại nhắc.",
              "Pouring water for water, a distinct chime for each reminder type."),
            H.Sound, gs.SetSound));

        var speakSwitch = new ToggleButton { IsChecked = H.Speak };
        var voiceRow = new StackPanel { Margin = new Thickness(0, -4, 0, 12) };

        var note = Tb("", 12, brush: "WarnBrush");
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var install = Btn(L("Cài giọng tiếng Việt (miễn phí)", "Install voice (free)"), () => InstallVoice(note), true);
        row.Children.Add(install);
        row.Children.Add(Btn(L("Mở cài đặt Giọng nói", "Open Speech settings"), () => OpenUri("ms-settings:speech"), false));
        row.Children.Add(Btn(L("Nghe thử", "Listen"), () => HealthSpeech.Speak(
            L("Đến giờ uống nước rồi, uống một cốc nước nhé.", "Time to drink some water."), En, 0), false));
        voiceRow.Children.Add(note);
        voiceRow.Children.Add(row);
        // GeneralState keeps these control references so that UpdateVoiceNote can change the note
        // text, the install button and the row's visibility later.
        gs.voiceNote = note; gs.install = install; gs.voiceRow = voiceRow; gs.speak = speakSwitch;

        // What to do when no voice is installed, and the row hidden while "Đọc to lời nhắc" is off.
        _voiceNote = gs.UpdateVoiceNote;
        if (!_voiceHooked) { _voiceHooked = true; Activated += (_, _) => _voiceNote?.Invoke(); }
        // Runs once immediately so that the initial state matches before the card is shown.
        _voiceNote();

        panel.Children.Add(SwitchRow(L("Đọc to lời nhắc", "Read aloud"),
            L("Giọng Windows, miễn phí, không cần mạng.", "Windows voice, free, offline."),
            H.Speak, gs.SetSpeak));
        panel.Children.Add(voiceRow);

        // Start runs from 0 to 23 and end runs from 1 to 24, so the end of the window can be given
        // as hour 24, meaning midnight.
        var start = Numbers(0, 23, H.StartHour, 66);
        var end = Numbers(1, 24, H.EndHour, 66);
        panel.Children.Add(Fields(
            Field(L("Nhắc từ (giờ)", "From (hour)"), start, 100),
            Field(L("đến (giờ)", "to (hour)"), end, 100)));
        // The boxes are stored before the handlers are attached, because each handler may need to
        // compare start with end.
        gs.start = start; gs.end = end;
        start.SelectionChanged += gs.OnStartChanged;
        end.SelectionChanged += gs.OnEndChanged;

        panel.Children.Add(SwitchRow(L("Tự đóng thẻ nhắc", "Auto-close reminder cards"),
            L($"Thẻ nhắc tự đóng sau {60} giây nếu không bấm. Tắt: thẻ chờ đến khi bấm.", $"Cards close after {60} seconds if untouched. Off: cards stay until clicked."),
            H.AutoClose, gs.SetAutoClose));

        panel.Children.Add(SwitchRow(L("Chỉ ngày làm việc", "Weekdays only"),
            L("Thứ Hai đến Thứ Sáu.", "Monday to Friday."),
            H.WeekdaysOnly, gs.SetWeekdaysOnly));

        panel.Children.Add(Tb(L(
            "Tự hoãn khi bạn rời máy (không chạm chuột / phím 5 phút), khi khoá máy, xem phim / chơi game toàn màn hình hoặc trình chiếu.",
            "Paused while you're away (no input for 5 minutes), locked, in full-screen video / games or presenting."),
            12, brush: "TextMutedBrush", m: new Thickness(0, 8, 0, 0)));

        return Card(panel, L("Cài đặt chung", "General"));
    }

    static void OpenUri(string uri)
    {
        // UseShellExecute lets the shell resolve non-file URIs such as ms-settings:speech. Any
        // failure is only logged through Diag.Silent.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { Diag.Silent("LunarTools.OpenUri", ex); }
    }

    /// <summary>
    /// This is async void because it is a button callback. Every exception is caught here, since an
    /// escaping exception would reach the dispatcher. The finally block clears the flag even on
    /// failure, so the button works again.
    /// </summary>
    async void InstallVoice(TextBlock note)
    {
        // Cờ chặn bấm hai lần chồng nhau.
        if (_installingVoice) return;
        _installingVoice = true;
        try { await InstallVoiceCore(note); }
        catch (Exception ex) { Diag.Silent("LunarTools.InstallVoice", ex); }
        finally { _installingVoice = false; }
    }

    /// <summary>
    /// Shows a progress note, runs the install, then judges success only by whether a voice is now
    /// present, whatever the process reported.
    /// </summary>
    async Task InstallVoiceCore(TextBlock note)
    {
        note.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        note.Text = L("Đang cài giọng tiếng Việt từ Windows Update… (1–3 phút, cần mạng)", "Installing the voice from Windows Update… (1–3 minutes, needs internet)");

        bool ok;
        try
        {
            // The capability language follows the UI language: en-US when En is set, otherwise
            // vi-VN.
            string lang = En ? "en-US" : "vi-VN";
            // WindowStyle Hidden cả ở tầng PowerShell, không chỉ ProcessStartInfo.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"Add-WindowsCapability -Online -Name 'Language.TextToSpeech~~~" + lang + "~0.0.1.0' | Out-Null\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            // await Task.Run thay vì WaitForExit đồng bộ: cài giọng có thể mất hơn một phút,
            // chặn luồng UI suốt khoảng đó thì cửa sổ bị treo.
            if (p != null)
            {
                // Waits at most 600,000 ms, which is 10 minutes, on a pool thread. If the timeout
                // passes, the process is left running and the outcome is still decided by
                // HasVoice.
                await Task.Run(() => p.WaitForExit(600_000));
                if (p.HasExited) _ = p.ExitCode;
            }
        }
        catch (Exception ex) { Diag.Silent("LunarTools.InstallVoice", ex); }
        // Checked after the try block so that an exception, a timeout or a non-zero exit all lead
        // to the same verdict, based on the voices actually present.
        ok = HealthSpeech.HasVoice(En);

        note.SetResourceReference(TextBlock.ForegroundProperty, ok ? "OkBrush" : "WarnBrush");
        note.Text = ok
            ? L("✓ Đã cài giọng tiếng Việt. Bấm \"Nghe thử\".", "✓ Voice installed. Click \"Listen\".")
            : L("Chưa cài được (bị huỷ quyền Admin, mất mạng hoặc Windows chặn). Thử Cài đặt › Thời gian và ngôn ngữ › Giọng nói › Thêm giọng.",
                "Couldn't install (admin prompt cancelled, offline or blocked). Try Settings › Time & language › Speech › Add voices.");
        if (ok) HealthSpeech.Speak(L("Xin chào, giọng đọc tiếng Việt đã sẵn sàng.", "Hello, the voice is ready."), En, 0);
    }

    UIElement BuildStartup()
    {
        var panel = new StackPanel();
        // Both rows are declared before they are assigned so that each callback can refer to the
        // row it belongs to.
        FrameworkElement trayRow = null, lunarRow = null;

        trayRow = SwitchRow(L("Biểu tượng EVVOVO ở khay", "EVVOVO tray icons"),
            L("Chạy ngầm ở khay hệ thống, không mở cửa sổ.", "Runs in the system tray, no window."),
            BackgroundStartup.TrayEnabled, v =>
            {
                // If SetTray reports failure, the switch is set back to the real current state
                // instead of staying on the user's choice.
                if (!BackgroundStartup.SetTray(v)) ToggleRow(trayRow, BackgroundStartup.TrayEnabled);
            });

        lunarRow = SwitchRow(L("Lịch âm dương + nhắc nhở", "Lunar calendar + reminders"),
            L("Chạy ngầm để hiện lịch trên thanh tác vụ và gửi thẻ nhắc.", "Runs in the background for the taskbar calendar and reminder cards."),
            LunarClockHost.IsInstalled(), v =>
            {
                // Runs Install when the switch turns on and Uninstall when it turns off. A warning
                // is shown only when the call fails and returns a non-empty message.
                if (v ? !LunarClockHost.Install(out var msg) : !LunarClockHost.Uninstall(out msg))
                    if (!string.IsNullOrEmpty(msg)) MessageBox.Show(this, msg, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // The switch is always resynced to IsInstalled afterwards, so it reflects the real
                // state whether the call succeeded or not.
                ToggleRow(lunarRow, LunarClockHost.IsInstalled());
            });

        panel.Children.Add(trayRow);
        panel.Children.Add(lunarRow);
        panel.Children.Add(Tb(L("Bật lên là chạy ngầm cùng Windows, không cần quyền Admin. Còn nhắc nhở nào đang bật thì phần chạy ngầm lịch âm tự bật lại để nhắc.",
                                  "Starts quietly with Windows, no admin rights needed. While any reminder is on, the lunar background part turns itself back on to deliver it."),
            12, brush: "TextMutedBrush", m: new Thickness(0, 8, 0, 0)));

        return Card(panel, L("Khởi động cùng Windows", "Start with Windows"));
    }

    static string ToneName(HealthSound.Tone t)
    {
        // Returns the English or the Vietnamese label of the built-in tone with the matching Id.
        var b = HealthSound.Builtins.FirstOrDefault(x => x.Id == t);
        return En ? b.En : b.Label;
    }

    /// <summary>
    /// Stored values are null or empty for the default, a Tone name, or a custom file name. Item
    /// tags add a prefix: "default", "tone:X", "file:Name", plus the disabled "__sub:custom"
    /// heading and "upload".
    /// </summary>
    FrameworkElement SoundPicker(string current, Action<string> set, HealthSound.Tone def, string defLabel = null)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var cb = new ComboBox { Width = 250, MaxDropDownHeight = 420 };
        var play = Btn("▶", () => { }, false);
        play.MinWidth = 40; play.ToolTip = L("Nghe thử", "Listen"); play.Margin = new Thickness(8, 0, 0, 0);

        string selected = current;
        bool filling = false;
        // Chọn xong thì đợi danh sách đóng lại mới phát thử.
        bool pendingPlay = false;

        // An empty value maps to the "default" entry only when defLabel is given, and otherwise to
        // the def tone. For example, an empty value with def Bell and no label gives "tone:Bell".
        // A value that parses as a Tone becomes "tone:", and anything else becomes "file:".
        string KeyOf(string value) =>
            string.IsNullOrEmpty(value)
                ? (!string.IsNullOrEmpty(defLabel) ? "default" : "tone:" + def)
                : Enum.TryParse(value, out HealthSound.Tone t) ? "tone:" + t : "file:" + value;

        void Fill()
        {
            // Clearing the items and setting SelectedItem both raise SelectionChanged. The filling
            // flag makes Apply ignore those events, so a rebuild never saves a value or queues a
            // preview.
            filling = true;
            cb.Items.Clear();
            if (!string.IsNullOrEmpty(defLabel)) cb.Items.Add(Item("default", defLabel, true));
            foreach (var b in HealthSound.Builtins)
                cb.Items.Add(Item("tone:" + b.Id, ToneName(b.Id), true));

            cb.Items.Add(Item("__sub:custom", L("Tự tạo / tải lên", "Custom / uploaded"), false));
            foreach (var c in HealthSound.CustomSounds)
                cb.Items.Add(Item("file:" + c.Name, c.Name, true));
            cb.Items.Add(Item("upload", L("＋ Tải âm thanh lên…", "＋ Upload a sound…"), true));

            var want = KeyOf(selected);
            // If no tag matches, for example after a deleted file, SelectedItem becomes null and
            // the combo shows no selection.
            cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == want);
            filling = false;
        }

        static ComboBoxItem Item(string key, string text, bool enabled) =>
            new ComboBoxItem { Tag = key, Content = text, IsEnabled = enabled };

        void Preview() => HealthSound.Preview(selected, def);

        void Apply(object _, SelectionChangedEventArgs __)
        {
            if (filling) return;
            if (!(cb.SelectedItem is ComboBoxItem { Tag: string s })) return;

            // The "upload" entry is now the selection. On cancel or failure, Fill restores the
            // previous value. On success, selected is updated first, so the refresh that calls
            // this picker's Fill selects the new file.
            if (s == "upload")
            {
                var saved = UploadSound();
                if (string.IsNullOrEmpty(saved)) { Fill(); return; }
                selected = saved; set(saved);
                RefreshSoundPickers();
                return;
            }

            // "tone:" and "file:" are both five characters, so s[5..] turns "tone:Bell" into
            // "Bell" and "file:rain" into "rain". The value "default" becomes null.
            selected = s == "default" ? null : s[5..];
            set(selected);
            // The preview is deferred, not played here, so that browsing the list does not trigger
            // playback.
            pendingPlay = true;
        }

        void OnDropDownClosed(object _, EventArgs __)
        {
            if (!pendingPlay) return;
            pendingPlay = false;
            Preview();
        }

        void OnLostFocus(object _, KeyboardFocusChangedEventArgs __)
        {
            // Covers keyboard changes made with the list closed. While the list is open,
            // DropDownClosed plays the preview instead.
            if (!pendingPlay || cb.IsDropDownOpen) return;
            pendingPlay = false;
            Preview();
        }

        void OnPlay(object _, RoutedEventArgs __) => Preview();

        cb.SelectionChanged += Apply;
        cb.DropDownClosed += OnDropDownClosed;
        cb.LostKeyboardFocus += OnLostFocus;
        play.Click += OnPlay;
        Fill();
        // Registering Fill lets RefreshSoundPickers reload this picker with new or removed custom
        // sounds.
        _soundRefresh.Add(Fill);
        panel.Children.Add(cb);
        panel.Children.Add(play);
        return panel;
    }

    void RefreshSoundPickers()
    {
        // Iterates a snapshot, so the list can change during a refresh without breaking the loop.
        foreach (var refresh in _soundRefresh.ToArray()) refresh();
        _libraryRefresh?.Invoke();
    }

    /// <summary>
    /// Returns the saved sound name, or null if the user cancels or the file cannot be read.
    /// </summary>
    string UploadSound()
    {
        var dlg = new OpenFileDialog
        {
            Title = L("Chọn tệp âm thanh", "Choose a sound file"),
            Filter = L("Tệp âm thanh", "Sound files") + "|" + string.Join(";", SoundLibrary.Extensions.Select(x => "*" + x))
                   + "|" + L("Tất cả tệp", "All files") + "|*.*",
        };
        if (dlg.ShowDialog(this) != true) return null;

        byte[] data = null;
        var prevCursor = Cursor; Cursor = Cursors.Wait;
        try
        {
            // The DispatcherFrame keeps the UI pumping while the decode runs, yet this method
            // still returns its result synchronously. The continuation runs on the default
            // scheduler and ends the frame when the task finishes in any state.
            var decode = SoundLibrary.DecodeAsync(dlg.FileName);
            var frame = new DispatcherFrame();
            decode.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
            // A faulted or cancelled decode leaves data null, which is treated as unreadable
            // below.
            data = decode.Status == TaskStatus.RanToCompletion ? decode.Result : null;
        }
        catch (Exception ex) { Diag.Silent("LunarTools.UploadSound", ex); }
        finally { Cursor = prevCursor; }

        // The decoded bytes must also parse with HealthSound.ReadWav, so only WAV-readable output
        // reaches the trim dialog.
        if (data == null || HealthSound.ReadWav(data) == null)
        {
            MessageBox.Show(this,
                L("Không đọc được tệp âm thanh này. Thử tệp MP3, WAV, M4A hoặc WMA khác.",
                  "Couldn't read this sound file. Try another MP3, WAV, M4A or WMA file."),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // The file name without its extension is passed as the initial name. SavedName is returned
        // only when the dialog closes with true.
        var trim = new SoundTrimWindow(data, System.IO.Path.GetFileNameWithoutExtension(dlg.FileName));
        trim.Owner = this;
        if (trim.ShowDialog() != true) return null;
        return trim.SavedName;
    }

    UIElement BuildSounds()
    {
        var panel = new StackPanel();

        panel.Children.Add(Field(L("Nhắc ngày giỗ, sinh nhật", "Anniversaries, birthdays"),
            SoundPicker(H.DateSound, v => { H.DateSound = v; PersistHealth(); }, HealthSound.Tone.Bell, L("theo loại ngày", "by date type")), 0));

        var bar = new DockPanel { Margin = new Thickness(0, 6, 0, 8) };
        // The pickers are refreshed only when an upload actually saved something.
        var add = Btn(L("＋ Tải âm thanh lên", "＋ Upload a sound"), () => { if (UploadSound() != null) RefreshSoundPickers(); }, true);
        DockPanel.SetDock(add, Dock.Right);
        bar.Children.Add(add);
        var head = Tb(L("Âm thanh của bạn", "Your sounds"), 14, true, "TextBrush");
        head.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(head);
        panel.Children.Add(bar);

        var list = new StackPanel();
        panel.Children.Add(list);

        // Stored in _libraryRefresh so that any upload or delete anywhere redraws this list.
        void Rebuild()
        {
            list.Children.Clear();
            var rows = SoundLibrary.Sorted();
            if (rows.Count == 0)
            {
                list.Children.Add(Tb(L("Chưa có tệp nào.", "No files yet."), 13, brush: "TextMutedBrush"));
                return;
            }
            foreach (var r in rows)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Milliseconds are shown as seconds with one decimal, so 2500 shows as "2.5".
                var dur = $"{r.Ms / 1000.0:F1}";
                // Sizes from 1 MiB up are shown in MB with two decimals, so 1,572,864 bytes shows
                // as "1.50 MB". Smaller sizes are shown in KB, so 2048 shows as "2.0 KB".
                var size = r.Bytes >= 1024*1024 ? $"{r.Bytes/(1024.0*1024):F2} MB" : $"{r.Bytes/1024.0:F1} KB";

                var info = new StackPanel();
                info.Children.Add(Tb(r.Name, 14, brush: "TextBrush"));
                info.Children.Add(Tb($"{size} · {dur}s", 12, brush: "TextMutedBrush"));
                Grid.SetColumn(info, 0);
                row.Children.Add(info);

                var play = Btn("▶", () => HealthSound.Preview(r.Name, HealthSound.Tone.Bell), false);
                play.ToolTip = L("Nghe", "Listen");
                Grid.SetColumn(play, 1);
                row.Children.Add(play);

                var del = Btn("✕", () =>
                {
                    // Removes the file, drops any cached copy through Forget, and clears DateSound
                    // if it pointed at the deleted name, so that setting falls back to its
                    // default.
                    SoundLibrary.Delete(r.Name); HealthSound.Forget(r.Name);
                    if (H.DateSound == r.Name) { H.DateSound = null; PersistHealth(); }
                    // Rebuilds every picker and this list, which removes the deleted row.
                    RefreshSoundPickers();
                }, false);
                del.ToolTip = L("Xoá", "Delete");
                Grid.SetColumn(del, 2);
                row.Children.Add(del);

                list.Children.Add(row);
            }
        }

        _libraryRefresh = Rebuild;
        Rebuild();
        return Card(panel, L("Âm thanh", "Sounds"));
    }

    private static readonly string[] CustomIcons = { "⏰", "💊", "📞", "💰", "🧾", "🍚", "🛒", "📚", "🏃", "🚗", "🐶", "🌱", "🎁", "💼" };

    // Helper
    internal static StackPanel StatBlock(string cap, string num, string line1, string line2, string brush) =>
        new StackPanel { Children = { Tb(cap, 12, true, "TextMutedBrush"),
                                      Tb(num, 44, true, brush),
                                      Tb(line1, 14, true, "TextBrush"),
                                      Tb(line2, 12.5, false, "TextMutedBrush") } };

    // Helper
    internal static string RatingWord(int r) => r > 0 ? L("tốt", "good") : r < 0 ? L("xấu", "bad") : L("bình thường", "neutral");

    // Helper
    internal static void FillPersonInfo(StackPanel info, VietPhongThuy.PersonInfo p, DateTime d)
    {
        // Cleared first, so calling this again replaces the panel's contents instead of appending
        // to them.
        info.Children.Clear();
        var lu = VietLunarCalendar.ToLunar(d.Date);
        var groupEast = VietPhongThuy.CungEast(p.Cung);
        // Each row is a (label, value, brush) tuple, where a null brush means no override. The
        // lunar date gets a leap suffix when lu.Leap is set.
        info.Children.Add(InfoGrid(new[]
        {
            (L("Ngày âm", "Lunar date"), $"{lu.Day:00}/{lu.Month:00}/{lu.Year}{(lu.Leap ? L(" (nhuận)", " (leap)") : "")}", (string)null),
            (L("Tuổi", "Year"), p.YearName, "AccentBrush"),
            (L("Mệnh", "Element"), VietPhongThuy.ElementName(p.Element, En), (string)null),
            (L("Cung mệnh", "Life palace"), $"{VietPhongThuy.CungName(p.Cung, En)} ({VietPhongThuy.ElementName(VietPhongThuy.CungElement(p.Cung), En)}) · {(groupEast ? L("Đông tứ mệnh", "East group") : L("Tây tứ mệnh", "West group"))}", (string)null),
        }));
    }

    private sealed record SearchHit(string Text, string Sub, Action Go);

    // Helper
    internal static void ToggleRow(FrameworkElement row, bool v)
    {
        // Assumes a switch row is a DockPanel whose first child is the toggle. Any other shape is
        // left unchanged.
        if (row is DockPanel dp && dp.Children[0] is ToggleButton t) t.IsChecked = v;
    }
}
