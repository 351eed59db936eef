using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SysInfoWpf.Services;

public sealed partial class LunarToolsWindow
{
    /// <summary>
    /// Creates Health settings on first access so callers never see null. The new object is only
    /// saved when something persists.
    /// </summary>
    private HealthSettings H
    {
        get
        {
            var d = EnsureData();
            return d.Health ??= new HealthSettings();
        }
    }

    private UIElement BuildHealth()
    {
        EnsureData();
        // Cleared before the sections are rebuilt so it holds only entries from this build.
        _soundRefresh.Clear();
        var panel = new StackPanel();
        panel.Children.Add(BuildUpcoming());
        panel.Children.Add(BuildQuickAdd());
        panel.Children.Add(BuildCustom());
        panel.Children.Add(BuildWater());
        foreach (var k in new[] { HealthKind.Stretch, HealthKind.Eyes, HealthKind.Posture,
                                  HealthKind.Breathe, HealthKind.Bedtime })
            panel.Children.Add(BuildHealthItem(k));
        panel.Children.Add(TwoPane(BuildHealthGeneral(), BuildStartup()));
        panel.Children.Add(BuildSounds());
        return Page(L("Nhắc nhở & sức khỏe", "Reminders & health"),
            L("Nói hoặc gõ việc cần nhắc, nhắc uống nước, vận động, nghỉ mắt… Bấm ✕ đóng cửa sổ thì nhắc nhở vẫn chạy ngầm, tắt EVVOVO vẫn nhắc.",
              "Say or type what to remember, plus water, movement and eye-break reminders. Closing this window keeps reminders running in the background, even with EVVOVO closed."), panel);
    }

    // Persist plus nudge every live surface: the Upcoming list and the clock
    // (whose own timer can already be stopped when everything is switched off).
    private void PersistHealth()
    {
        Persist();
        _upcomingRefresh?.Invoke();
        // Only wakes the clock host when at least one reminder is enabled.
        if (H.AnyEnabled) LunarClock.LunarClockHost.EnsureForReminders();
    }

    // "Sắp nhắc" — everything coming next (threads, custom, built-in basics),
    // soonest first, auto-refreshed while the window is open.
    private UIElement BuildUpcoming()
    {
        var list = new StackPanel();
        // UpcomingState (LunarToolsWindow.States.cs) draws the list; stored so quick add and other
        // edits can redraw it without rebuilding the page.
        var state = new UpcomingState { list = list, owner = this };
        _upcomingRefresh = state.Refresh;
#if false // repeat of UpcomingState.Refresh in LunarToolsWindow.States.cs
        // Stored so quick add and other edits can redraw this list without rebuilding the page.
        _upcomingRefresh = () =>
        {
            list.Children.Clear();
            var rows = HealthLogic.Upcoming(H, DateTime.Now, Data!.Todos);
            if (rows.Count == 0)
            {
                list.Children.Add(Tb(L("Chưa có nhắc nào sắp tới — bật nhắc trong mục bên dưới nhé.",
                    "Nothing coming up yet — turn reminders on in the sections below.")));
                return;
            }
            foreach (var r in rows.Take(12))
            {
                // The doze lookup uses the key without its first character, so row keys must be
                // non-empty.
                var running = ReminderScheduler.OnCooldown(r.Key, DateTime.Now)
                              || ReminderScheduler.InDoze(r.Key.Remove(0, 1), DateTime.Now);
                // The English tag is derived by replacing " nữa" in the Vietnamese label. RelLabel
                // output must keep that suffix for English to read "from now".
                var tag = L(RelLabel(r.When, running), RelLabel(r.When, running).Replace(" nữa", " from now"));
                var line = new Grid();
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var head = new TextBlock
                {
                    Text = r.Text,
                    Foreground = (Brush)FindResource("TextBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = r.Text,
                };
                line.Children.Add(head);
                var right = new TextBlock
                {
                    Text = tag,
                    Foreground = r.Thread && !running
                        ? (Brush)FindResource("TextMutedBrush")
                        : new SolidColorBrush(Color.FromRgb(249, 200, 106)), // amber — due now
                    Margin = new Thickness(12, 0, 0, 0),
                };
                Grid.SetColumn(right, 1);
                line.Children.Add(right);
                var wrap = new Border { Padding = new Thickness(0, 6, 0, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
                wrap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                wrap.Child = line;
                list.Children.Add(wrap);
            }
        };
#endif
        // Stops the previous timer so rebuilding the tab does not leave two timers redrawing.
        _upcomingTimer?.Stop();
        _upcomingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _upcomingTimer.Tick += state.OnTick;
        _upcomingTimer.Start();
        Closed += state.OnClosed;
        // Draws immediately rather than waiting for the first 30 s tick.
        _upcomingRefresh();
        return Card(list, L("Sắp nhắc", "Coming up"));
    }

    // Quick add: type or speak how/when to be reminded' (VD "nhắc 8h tối uống
    // thuốc", "mai 9h đi khám răng", "25/12 mua quà"). Preview live, then add.
    private UIElement BuildQuickAdd()
    {
        var vbox = new StackPanel();
        var grid = new Grid();
        var box = new TextBox { FontSize = 15, Padding = new Thickness(10, 7, 10, 7), MinWidth = 200 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(box);
        // Vietnamese reminders need a Vietnamese keyboard active.
        if (!En)
        {
            var vi = ViInputLanguage();
            if (vi != null)
            {
                System.Windows.Input.InputLanguageManager.SetInputLanguage(box, vi);
                System.Windows.Input.InputLanguageManager.SetRestoreInputLanguage(box, true);
            }
        }
        var preview = Tb("", 13.5, true, "AccentBrush", new Thickness(0, 8, 0, 0));
        // QuickAddState (LunarToolsWindow.States.cs) parses, previews and adds the reminder.
        var state = new QuickAddState { owner = this, box = box, preview = preview };
        var mic = Btn("🎤 " + L("Nói", "Speak"), state.StartVoiceInput, false);
        mic.Margin = new Thickness(8, 0, 0, 0);
        mic.ToolTip = L("Bật gõ bằng giọng nói của Windows (Win + H) rồi nói, VD \"nhắc 8 giờ tối uống thuốc\"",
            "Starts Windows voice typing (Win + H); then say e.g. \"remind me at 8pm to take my medicine\"");
        Grid.SetColumn(mic, 1);
        grid.Children.Add(mic);
        var btn = Btn(L("Thêm", "Add"), state.Add, true);
        btn.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(btn, 2);
        grid.Children.Add(btn);
        box.TextChanged += state.OnTextChanged;
        box.KeyDown += state.OnKeyDown;
#if false // repeat of QuickAddState (UpdatePreview/Add) in LunarToolsWindow.States.cs
        (HealthReminder r, string when)? parsed = null;
        var btn = Btn(L("Thêm", "Add"), () =>
        {
            if (parsed == null)
            {
                preview.Text = L("Chưa hiểu — nói hoặc gõ lại rõ hơn nhé.", "Didn't catch it — say or type it again more clearly.");
                return;
            }
            var d = EnsureData();
            (d.Reminders ??= new()).Add(parsed.Value.r);
            Persist();
            RefreshCustom();
            _upcomingRefresh?.Invoke();
            preview.Text = L("✓ Đã thêm: ", "✓ Added: ") + parsed.Value.r.Text + " — " + parsed.Value.when;
            // Clearing the box fires TextChanged, which resets parsed to null, so a second Enter
            // cannot add the same reminder twice.
            box.Text = "";
        }, true);
        btn.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(btn, 2);
        grid.Children.Add(btn);
        box.TextChanged += (_, _) =>
        {
            // Relative phrases are resolved against the time of the last keystroke. For example,
            // "30 phút nữa" counts from the moment of typing, not from when Add is pressed.
            parsed = HealthLogic.ParseSpoken(box.Text, DateTime.Now);
            preview.Text = parsed == null
                ? (string.IsNullOrWhiteSpace(box.Text) ? "" : L("Chưa hiểu — hãy nói có nhắc nhở kèm giờ: \"uống thuốc lúc 8 giờ tối\".",
                    "Didn't catch it — include a time: \"take medicine at 8pm\"."))
                : L("Sẽ nhắc: ", "Will remind: ") + parsed.Value.r.Text + " — " + parsed.Value.when;
        };
        // Enter goes through the same Click path as the button.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); e.Handled = true; } };
#endif
        vbox.Children.Add(grid);
        vbox.Children.Add(preview);
        vbox.Children.Add(Tb(L("VD: \"nhắc 8h tối uống thuốc\" · \"mai 9h đi khám răng\" · \"30 phút nữa gọi lại cho khách\" · \"thứ 6 3 giờ chiều họp\" · \"mỗi ngày 7h sáng uống thuốc huyết áp\" · \"cứ 45 phút đứng dậy\" · \"25/12 mua quà\"",
            "E.g. \"8pm take medicine\" · \"tomorrow 9am dentist\" · \"in 30 minutes call the customer back\" · \"every day 9am take medicine\" · \"every 45 minutes stand up\"")
            , 12.5, false, "TextMutedBrush", new Thickness(0, 6, 0, 0)));
        vbox.Children.Add(Tb(L("Bấm 🎤 (hoặc Win + H) rồi nói, Windows tự gõ thành chữ — miễn phí, chạy ngay trên máy. Lần đầu Windows có thể hỏi bật nhận dạng giọng nói.",
            "Click 🎤 (or press Win + H) and speak; Windows types it for you — free and built in. Windows may ask to turn on speech recognition the first time."), 12, false, "TextMutedBrush",
            new Thickness(0, 2, 0, 0)));
        return Card(vbox, L("Nhắc nhanh — gõ hoặc nói", "Quick reminder — type or speak"));
    }

    private static CultureInfo? ViInputLanguage()
    {
        try
        {
            // Returns the first installed input language whose ISO code is "vi". It returns null
            // when the list is null, when none matches, or when an exception is thrown.
            return System.Windows.Input.InputLanguageManager.Current.AvailableInputLanguages?.Cast<CultureInfo>()
                .FirstOrDefault(c => c.TwoLetterISOLanguageName == "vi");
        }
        catch (Exception ex) { Diag.Silent("LunarTools.ViInput", ex); return null; }
    }

    // Adds Vietnamese as an input language through PowerShell — the same effect as
    // Settings ▸ Language, minus the window. Windows' own cloud speech needs
    // some Vietnamese keyboard installed to listen in Vietnamese.
    private async Task<CultureInfo?> AddVietnameseKeyboardAsync()
    {
        // Asks at most once while _viAsked stays set. Declining also counts as asked.
        if (_viAsked) return null;
        _viAsked = true;
        if (System.Windows.MessageBox.Show(this, L(
                "Windows chỉ nghe tiếng Việt khi máy có bàn phím tiếng Việt (hiện máy chỉ có ngôn ngữ khác nên sẽ nghe tiếng Anh).\n\nThêm tiếng Việt vào ngôn ngữ của Windows ngay? Ngôn ngữ hiển thị không đổi; đổi bàn phím bằng Win + Space. Lần đầu nói, Windows có thể tải thêm gói giọng nói tiếng Việt.",
                "Windows only hears Vietnamese when a Vietnamese keyboard is installed (this PC has none, so it will listen in English).\n\nAdd Vietnamese to Windows languages now? The display language stays the same; switch keyboards with Win + Space. Windows may download the Vietnamese speech pack the first time."),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return null;
        try
        {
            // Adds vi-VN only when no language tag starts with "vi". Existing languages are kept,
            // and -Force skips the confirmation prompt.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"$l = Get-WinUserLanguageList; " +
                "if (-not ($l | ? LanguageTag -like 'vi*')) { $l.Add('vi-VN'); Set-WinUserLanguageList $l -Force }\"")
            { UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync();
            // Falls back to a plain vi-VN culture when the lookup does not list it yet.
            return ViInputLanguage() ?? new CultureInfo("vi-VN");
        }
        catch (Exception ex) { Diag.Silent("LunarTools.AddVi", ex); System.Windows.MessageBox.Show(this,
            L("Không thêm được tiếng Việt. Thêm tay: Cài đặt › Thời gian và ngôn ngữ › Ngôn ngữ và khu vực › Thêm ngôn ngữ › Tiếng Việt.",
              "Couldn't add Vietnamese. Add it in Settings › Time & language › Language & region › Add a language › Vietnamese."),
            Title, MessageBoxButton.OK, MessageBoxImage.Warning); return null; }
    }

    // Windows voice typing — identical to pressing Win + H, so the text lands
    // wherever the cursor already is.
    private static void VoiceTyping()
    {
        try
        {
            // Presses and releases in chord order: Win down, H down, H up, Win up. The keys go to
            // whichever window has focus.
            keybd_event(0x5B, 0, 0, 0);                   // Win down
            keybd_event(0x48, 0, 0, 0);                   // H down
            keybd_event(0x48, 0, 2, 0);                   // H up
            keybd_event(0x5B, 0, 2, 0);                   // Win up
        }
        catch (Exception ex) { Diag.Silent("LunarTools.Voice", ex); }
    }

    /// <summary>
    /// Bit 0 is Monday through bit 6 Sunday. For example, 0x1F (bits 0–4) gives Mon–Fri, 0x60 gives
    /// Sat, Sun, and 0x15 gives "Mon, Wed, Fri". A mask of 0 gives an empty string.
    /// </summary>
    private static string DaysText(int days)
    {
        if ((days & 0x7F) == 0x7F) return L("mọi ngày", "every day");
        if ((days & 0x7F) == 0x1F) return L("T2–T6", "Mon–Fri");
        if ((days & 0x7F) == 0x60) return L("T7, CN", "Sat, Sun");
        string[] vi = { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
        string[] en = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        return string.Join(", ", Enumerable.Range(0, 7)
            .Where(i => (days & (1 << i)) != 0)
            .Select(i => En ? en[i] : vi[i]));
    }

    private static string Schedule(CustomReminder c)
    {
        // A one-off time overrides both the interval and the time-list settings.
        if (c.OnceAt is { } once)
        {
            var on = $"1 lần · {Weekday(once)} {once:dd/MM/yyyy HH:mm}";
            return L(on, $"once · {Weekday(once)} {once:dd/MM/yyyy HH:mm}");
        }
        if (!c.UseTimes)
            return L($"mỗi {c.IntervalMinutes} phút (trong khung giờ nhắc) · {DaysText(c.Days)}",
                     $"every {c.IntervalMinutes} min (within reminder hours) · {DaysText(c.Days)}");
        // Times are minutes since midnight. For example, 510 is shown as 08:30.
        var ts = string.Join(", ", HealthLogic.ParseTimes(c.Times).Select(m => $"{m / 60:00}:{m % 60:00}"));
        return L("lúc " + ts + " · " + DaysText(c.Days), "at " + ts + " · " + DaysText(c.Days));
    }

    private UIElement BuildCustom()
    {
        var panel = new StackPanel();
        var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(Tb(L("Nhắc của bạn", "Your reminders"), 15, true, "TextBrush"));
        var add = Btn(L("+ Tự đặt nhắc", "+ New reminder"), () => EditCustom(new CustomReminder()), false);
        add.Margin = new Thickness(0);
        DockPanel.SetDock(add, Dock.Right);
        row.Children.Add(add);
        panel.Children.Add(row);
        // Both fields are reassigned on every build so RefreshCustom and the editor target the
        // current page. The form stays hidden until an edit starts.
        _customList = new StackPanel();
        panel.Children.Add(_customList);
        _customForm = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(_customForm);
        RefreshCustom();
        return Card(panel);
    }
}
