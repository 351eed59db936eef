using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services.LunarClock;

namespace SysInfoWpf.Services;

/// <summary>Ổ thông báo nổi kiểu widget — bo tròn, bóng mờ, có nút để thẻ KHÔNG tự biến mất.
/// Hiện bên trên khay giờ: ngày cúng/giỗ/rằm trên lịch lịch âm hoặc nhắc uống nước/vận động/
/// giãn mắt; tiếng thông báo phát qua <see cref="HealthSound"/>, tắt/bật bằng tab Sức khỏe.</summary>
internal sealed class ReminderCard : Window
{
    private TextBox? _amount;

    /// <summary>
    /// Text is chosen at build time. A language switch doesn't change an open card.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static void Show(string title, string body, bool today, string icon = "🔔")
    {
        try
        {
            var w = new ReminderCard(title, body, today, icon);
            w.Show();
            var hs = LunarReminderStore.Cached().Health;
            // With no health settings stored, sound defaults to on.
            if (hs?.Sound ?? true) HealthSound.PlayId(hs?.DateSound, HealthSound.ToneForIcon(icon));
        }
        catch (Exception ex) { Diag.Silent("ReminderCard.Show", ex); }
    }

    /// <summary>Thẻ nhắc sức khỏe. Đếm ngược là tùy chọn: nếu t.Countdown > 0
    /// thì sau khi bấm xác nhận, nút chuyển thành thanh đếm ngược trong chính thẻ đó; xong thì
    /// gọi onDone. Nếu không, bấm xác nhận gọi onDone luôn rồi đóng.</summary>
    public static void ShowHealth(HealthKind k, HealthCardText t, Action onDone,
        bool sound, string? soundId = null)
    {
        try
        {
            new ReminderCard(t.Title, t.Body, false, t.Icon, k, t, onDone, sound).Show();
            // An explicit soundId overrides the per-kind sound from settings.
            if (sound) HealthSound.PlayId(soundId ?? HealthSound.IdFor(k, LunarReminderStore.Cached().Health), HealthSound.ToneFor(k));
            // Speech is read from cached settings and is off when none exist. 1900 is passed only
            // when a sound was also played.
            if (LunarReminderStore.Cached().Health?.Speak ?? false)
                HealthSpeech.Speak($"{t.Title}. {t.Body}", LanguageManager.IsEnglish,
                    sound ? 1900 : 0);
        }
        catch (Exception ex) { Diag.Silent("ReminderCard.ShowHealth", ex); }
    }

    // Cac the hien dong thoi — de xep chong canh nhau thay vi chong len nhau o ngay sau khay.
    private static readonly List<ReminderCard> Open = new();

    private ReminderCard(string title, string body, bool today, string icon,
        HealthKind? health = null, HealthCardText ht = default, Action? onDone = null,
        bool sound = true)
    {
        Title = title;
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None for AllowsTransparency, and both must be set before the
        // window is shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // The card never takes focus when it appears. Only opening the time picker activates it.
        ShowActivated = false; // khong cuop focus cua so dang ban khi co nhac
        SizeToContent = SizeToContent.WidthAndHeight;

        // Tôn trọng cả nền sáng lẫn tối của taskbar.
        bool light;
        // If taskbar detection throws, the light palette is used.
        try { light = TrayIconRenderer.IsTaskbarLight(); }
        catch (Exception) { light = true; }
        Brush bgCard  = new SolidColorBrush(light ? Color.FromRgb(0xFF, 0xFD, 0xF8) : Color.FromRgb(0x2B, 0x2B, 0x2B));
        Brush fgText  = new SolidColorBrush(light ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF2, 0xF2, 0xF2));
        Brush muted   = new SolidColorBrush(light ? Color.FromRgb(0x5F, 0x5F, 0x5F) : Color.FromRgb(0xBB, 0xBB, 0xBB));
        Brush accent  = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)); // cùng đỏ lịch tết
        Brush trackBg = new SolidColorBrush(light ? Color.FromRgb(0xE3, 0xD9, 0xC8) : Color.FromRgb(0x45, 0x45, 0x45));

        // Nhắc đến ngày dùng đỏ ngày lễ; nhắc sức khỏe dùng màu theo dạng nhắc (có 2 tone sáng/tối).
        Brush iconCol;
        // A today reminder always uses the accent red, whatever its health kind.
        if (!today) switch (health)
        {
            case HealthKind.Water: // xanh dương
                iconCol = new SolidColorBrush(light ? Color.FromRgb(0x15, 0x65, 0xC0) : Color.FromRgb(0x64, 0xB5, 0xF6));
                break;
            case null: // lịch → cam
                iconCol = new SolidColorBrush(light ? Color.FromRgb(0xE0, 0x6A, 0x00) : Color.FromRgb(0xFF, 0xA0, 0x40));
                break;
            default: // vận động, giãn mắt → xanh lá
                iconCol = new SolidColorBrush(light ? Color.FromRgb(0x2E, 0x7D, 0x32) : Color.FromRgb(0x81, 0xC7, 0x84));
                break;
        }
        else iconCol = accent;
        // Every branch above builds a SolidColorBrush, so the cast holds. The tint feeds the icon
        // box background.
        var tint = ((SolidColorBrush)iconCol).Color;

        // Fixed width with SizeToContent: only the height follows the content.
        var panel = new StackPanel { Width = 340 }; // rộng vừa đủ cho nhóm nút
        TextElement.SetFontFamily(panel, new FontFamily("Segoe UI Variable Text, Segoe UI, Tahoma"));

        // Nút đóng + tiêu đề "Nhắc nhở".
        var topBar = new DockPanel();
        var closeBtn = new TextBlock
        {
            Text = "✕", FontSize = 13, Foreground = muted, Cursor = Cursors.Hand,
            ToolTip = L("Đóng", "Close"), Margin = new Thickness(8, 0, 0, 0),
        };
        closeBtn.MouseLeftButtonUp += (_, _) => CloseCard();
        DockPanel.SetDock(closeBtn, Dock.Right);
        topBar.Children.Add(closeBtn);
        topBar.Children.Add(new TextBlock
        {
            Text = health != null ? "💚 " + L("Nhắc sức khỏe", "Health reminder")
                 : (today ? "🔔 " : "📅 ") + L("Lịch vạn niên · nhắc ngày", "Calendar reminder"),
            FontSize = 11.5, Foreground = muted,
        });
        panel.Children.Add(topBar);

        // ===== Thân thẻ =====
        var iconBox = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(12),
            BorderBrush = iconCol, BorderThickness = new Thickness(1.6),
            Background = new SolidColorBrush(Color.FromArgb(42, tint.R, tint.G, tint.B)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 12, 0),
            Child = new TextBlock
            {
                Text = icon, FontSize = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var textCol = new StackPanel();
        textCol.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = today ? accent : fgText,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        });
        var bodyTb = new TextBlock
        {
            Text = body, FontSize = 13, Foreground = fgText,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        };
        textCol.Children.Add(bodyTb);

        // Thanh tiến độ đếm ngược — ẩn tới khi người dùng bấm xác nhận và chuyển sang chế độ đợi.
        var track = new Border
        {
            Height = 6, CornerRadius = new CornerRadius(3), Background = trackBg,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        var fill = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = iconCol,
                                HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        track.Child = fill;
        textCol.Children.Add(track);

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(textCol, 1);
        content.Children.Add(iconBox);
        content.Children.Add(textCol);
        panel.Children.Add(content);

        // Nhóm nút: Nhắc lại (1 giờ, có thể chỉnh) + Mở lịch (bỏ đi khi là nhắc sức khỏe). Ô
        // chọn giờ tùy chỉnh là overlay — hiện lên thay nhóm nút, giữ đúng thẻ neo tại chỗ.
        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0),
        };
        // Overlay chon thoi gian: cac moc co san + tu chinh (so+don vi); toi han 60 ngay.
        FrameworkElement panel2 = null!;
        void SnoozeAt(DateTime at)
        {
            // The health kind is stored with the snooze so the reminder can come back as the same
            // kind of card.
            LunarReminderStore.AddSnooze(new ReminderSnooze { At = at, Title = title, Body = body, Today = today, Icon = icon, Health = health });
            // A failure here is logged only. The snooze is already stored and the card still
            // closes.
            try { LunarClockHost.EnsureForReminders(); }
            catch (Exception ex) { Diag.Silent("ReminderCard.Ensure", ex); }
            CloseCard();
        }
        void ToggleSnooze()
        {
            bool show = panel2.Visibility != Visibility.Visible;
            panel2.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            btns.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            if (show)
            {
                // The card is shown without activation, so it must be activated here for the
                // amount box to take keyboard focus.
                try { Activate(); } catch (Exception) { /* khong gianh duoc focus thi van hien */ }
                // _amount is created inside SnoozePanel, which runs before any toggle.
                _amount?.Focus(); _amount?.SelectAll();
            }
        }
        panel2 = SnoozePanel(SnoozeAt, fgText, muted, trackBg, iconCol, bgCard, ToggleSnooze);
        panel2.Visibility = Visibility.Collapsed;
        var laterBtn = Btn(health != null ? L("Để sau", "Later") : L("Nhắc lại sau 1 giờ", "Remind in 1 hour"), false,
            () => SnoozeAt(DateTime.Now.AddHours(1)), fgText, trackBg);
        laterBtn.ToolTip = L("Giữ chuột hoặc bấm ▾ để chọn nhắc lại sau bao lâu", "Hold or click ▾ to pick when to remind again");
        // Giu chuot ≥0.5s = mo hop chon gio (tu chinh); bam nhanh = luu lai ngay (1 gio).
        var hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        bool held = false;
        hold.Tick += (_, _) => { hold.Stop(); held = true; ToggleSnooze(); };
        // Each press clears the previous hold state before timing a new one.
        laterBtn.PreviewMouseLeftButtonDown += (_, _) => { held = false; hold.Start(); };
        // When the hold already opened the overlay, marking the preview handled also stops the
        // paired bubbling MouseLeftButtonUp, so the button's own action (snooze 1 hour) does not
        // run on release.
        laterBtn.PreviewMouseLeftButtonUp += (_, e) => { hold.Stop(); if (held) { held = false; e.Handled = true; } };
        // Leaving the button cancels a pending hold, so dragging away doesn't open the picker.
        laterBtn.MouseLeave += (_, _) => hold.Stop();

        btns.Children.Add(laterBtn);
        // Chuột phải = mở hộp chọn thẳng (không cần giữ) — chuẩn Windows cho menu ngữ cảnh.
        laterBtn.MouseRightButtonUp += (_, e) =>
        { e.Handled = true; ToggleSnooze(); };

        var snoozeBtn = Btn("▾", false, ToggleSnooze, fgText, trackBg);
        snoozeBtn.Margin = new Thickness(2, 0, 0, 0);
        snoozeBtn.ToolTip = L("Chọn nhắc lại sau bao lâu", "Pick when to remind again");
        btns.Children.Add(snoozeBtn);
        // Nut quay lai rieng o duoi, chi hien trong luc dem nguoc.
        Action? stopAction = null;
        var stop = Btn(L("‹ Quay lại", "‹ Back"), false, () => stopAction?.Invoke(), fgText, trackBg);
        stop.HorizontalAlignment = HorizontalAlignment.Right; stop.Margin = new Thickness(0, 10, 0, 0);
        stop.Visibility = Visibility.Collapsed;
        if (health != null)
        {
            var hk = health.Value;
            // The card closes before the tools window opens.
            btns.Children.Add(Btn(L("Cài đặt", "Settings"), false, () => { CloseCard(); LunarToolsWindow.Open(LunarToolsWindow.Tab.Health); }, fgText, trackBg));
            btns.Children.Add(Btn(ht.Action ?? L("Đã biết", "Got it"), true, () =>
            {
                // A countdown of 0 or less confirms at once: onDone, then close.
                if (ht.Countdown <= 0) { onDone?.Invoke(); CloseCard(); return; }
                // Xác nhận → chuyển sang đếm ngược rồi đợi hết giờ.
                btns.Visibility = Visibility.Collapsed; panel2.Visibility = Visibility.Collapsed;
                track.Visibility = Visibility.Visible; stop.Visibility = Visibility.Visible;
                int total = ht.Countdown, left = total;
                // Language is captured once, so countdown text stays in the language that was
                // active when it started.
                bool en = LanguageManager.IsEnglish;
                bodyTb.Text = HealthLogic.CountdownText(hk, left, total, en);
                var tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // Stops the tick once the window has closed, so it never updates a closed card.
                this.Closed += (_, _) => tick.Stop();
                stopAction = () =>
                {
                    tick.Stop(); stop.Visibility = Visibility.Collapsed; track.Visibility = Visibility.Collapsed;
                    // Back restores the original body text and an empty bar. Confirming again
                    // starts a fresh timer and replaces this action.
                    fill.Width = 0; bodyTb.Text = body; btns.Visibility = Visibility.Visible;
                };
                tick.Tick += (_, _) =>
                {
                    left--;
                    // Progress is elapsed over total, e.g. total 20, left 15 gives 5/20, a quarter
                    // of the track width. total is above 0 here because a countdown of 0 or less
                    // returned earlier.
                    fill.Width = track.ActualWidth * (total - left) / total;
                    // On the last tick left is 0, the bar is full and the done path runs.
                    if (left > 0) { bodyTb.Text = HealthLogic.CountdownText(hk, left, total, en); return; }
                    tick.Stop(); stop.Visibility = Visibility.Collapsed;
                    if (sound) HealthSound.Play(HealthSound.Tone.Chime); // chốt "xong rồi"
                    bodyTb.Text = L("Xong! Làm tốt lắm, quay lại làm việc nhé.",
                                    "Done! Nice work, back to it.");
                    // onDone runs only when the countdown reaches zero. Back cancels without
                    // calling it.
                    onDone?.Invoke();
                    // Leaves the done message visible for 2.5 s, then closes.
                    var bye = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                    bye.Tick += (_, _) => { bye.Stop(); CloseCard(); };
                    bye.Start();
                };
                tick.Start();
            }, Brushes.White, iconCol));
        }
        else
        {
            btns.Children.Add(Btn(L("Mở lịch", "Open calendar"), false,
                () => { CloseCard(); try { LunarCalendarWindow.ShowFor(null); }
                                     catch (Exception ex) { Diag.Silent("ReminderCard.Open", ex); } }, fgText, trackBg));
            btns.Children.Add(Btn(L("Đã biết", "Got it"), true, CloseCard, Brushes.White, accent));
        }
        panel.Children.Add(btns);
        panel.Children.Add(stop);
        panel.Children.Add(panel2);

        var card = new Border
        {
            Background = bgCard,
            // Viền trái dày = đặc trưng của ổ thông báo kiểu widget.
            BorderBrush = iconCol, BorderThickness = new Thickness(5, 1.5, 1.5, 1.5),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(12), // chừa chỗ cho bóng mờ (kênh trong suốt)
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.35, Color = Colors.Black },
        };
        Content = card;

        Loaded += (_, _) =>
        {
            // Added on Loaded rather than in the constructor, so ActualHeight is measured before
            // Place and the other cards use it.
            Open.Add(this);
            Place();
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
            BeginAnimation(OpacityProperty, anim); // hiện dần, đỡ giật
        };
        // Thẻ đóng xong là các thẻ còn lại trong hàng tự xếp lại.
        Closed += (_, _) => { Open.Remove(this); foreach (var c in Open) c.Place(); };
        // Kích thước đổi sau khi mở (mở/đóng hộp chọn giờ, đếm ngược) — xếp lại hàng.
        SizeChanged += (_, _) => { if (IsLoaded) foreach (var c in Open) c.Place(); };

        // Nhắc sức khỏe: tự đóng sau 60s rảnh (không rê chuột, không mở hộp chọn giờ,
        // không đang đếm ngược); đỡ nhắc chồng chất. Nhắc lịch giữ nguyên.
        if (health != null && (LunarReminderStore.Cached().Health?.AutoClose ?? false))
        {
            var auto = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            auto.Tick += (_, _) =>
            {
                // Auto-close is skipped while the pointer is over the card, the time picker is
                // open or a countdown runs (the Back button is visible only then). The timer keeps
                // ticking and retries every 60 s.
                if (IsMouseOver || panel2.Visibility == Visibility.Visible || stop.Visibility == Visibility.Visible) return; // dang dung/chon-gio thi khong dem roi dong
                auto.Stop(); CloseCard();
            };
            // Restarting on leave gives a full 60 s of idle time from when the pointer left.
            MouseLeave += (_, _) => { auto.Stop(); auto.Start(); }; // roi chuot di → bat dau lai tinh tu te
            this.Closed += (_, _) => auto.Stop();
            auto.Start();
        }
    }

    /// <summary>
    /// A primary button is filled with the colour, others show it only as an outline.
    /// </summary>
    private Border Btn(string text, bool primary, Action act, Brush fg, Brush bgOrBorder)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 5, 12, 6),
            Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand,
            Background = primary ? bgOrBorder : Brushes.Transparent,
            BorderBrush = bgOrBorder, BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = fg },
        };
        b.MouseEnter += (_, _) => b.Opacity = 0.85;
        b.MouseLeave += (_, _) => b.Opacity = 1.0;
        // Kích hoạt khi nhả chuột trên nút, như Click thường.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; act(); };
        return b;
    }

    // Overlay chon thoi gian: cac moc nhanh + tu chinh (so + don vi).
    private FrameworkElement SnoozePanel(Action<DateTime> snoozeAt,
        Brush fg, Brush muted, Brush border, Brush accent, Brush bg, Action back)
    {
        var snoozeRoot = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        snoozeRoot.Children.Add(new Border { Height = 1, Background = border, Margin = new Thickness(0, 0, 0, 8) });
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var backBtn = Btn(L("‹ Quay lại", "‹ Back"), false, back, fg, border);
        backBtn.Margin = new Thickness(0);
        DockPanel.SetDock(backBtn, Dock.Right);
        header.Children.Add(backBtn);
        header.Children.Add(new TextBlock { Text = L("Nhắc lại sau", "Remind me again in"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
        snoozeRoot.Children.Add(header);

        // Moc nhanh — bam la luu NGAY (khong xac nhan).
        var quick = new WrapPanel();
        void QuickChip(string text, int n, SnoozeUnit u)
        {
            var c = Chip(text, fg, border, false);
            // At returning null leaves the chip click without effect.
            c.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (ReminderSnoozeLogic.At(DateTime.Now, n, u) is { } at) snoozeAt(at); };
            quick.Children.Add(c);
        }
        QuickChip(L("15 phút", "15 min"), 15, SnoozeUnit.Minutes);
        QuickChip(L("30 phút", "30 min"), 30, SnoozeUnit.Minutes);
        QuickChip(L("3 giờ", "3 hours"), 3, SnoozeUnit.Hours);
        QuickChip(L("1 ngày", "1 day"), 1, SnoozeUnit.Days);
        QuickChip(L("3 ngày", "3 days"), 3, SnoozeUnit.Days);
        QuickChip(L("1 tuần", "1 week"), 7, SnoozeUnit.Days);
        snoozeRoot.Children.Add(quick);

        var amountRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        amountRow.Children.Add(new TextBlock { Text = L("Sau", "In"), FontSize = 13, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        _amount = new TextBox { Text = "2", Width = 54, FontSize = 13.5, Padding = new Thickness(6, 3, 6, 3), Background = bg, Foreground = fg, BorderBrush = border, CaretBrush = fg, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, MaxLength = 5 };
        // Only digits can be typed. With MaxLength 5 the box holds at most 99999.
        _amount.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit); // chỉ nhận số
        amountRow.Children.Add(_amount);

        // Together with the default "2" in the box, Enter snoozes for 2 hours.
        var unit = SnoozeUnit.Hours; // mặc định đơn vị "giờ"
        var units = new List<(SnoozeUnit U, Border Ch)>();
        foreach (var (u, label) in new[] { (SnoozeUnit.Minutes, L("phút", "min")), (SnoozeUnit.Hours, L("giờ", "hours")), (SnoozeUnit.Days, L("ngày", "days")) })
        {
            var c = Chip(label, fg, border, false);
            c.Margin = new Thickness(6, 0, 0, 0);
            c.MouseLeftButtonUp += (_, e) => { e.Handled = true; unit = u; UpdateUnits(); };
            units.Add((u, c));
            amountRow.Children.Add(c);
        }
        void UpdateUnits()
        {
            foreach (var (u, c) in units)
            {
                bool pick = u == unit;
                c.Background = pick ? accent : Brushes.Transparent;
                ((c.Child as TextBlock)!).Foreground = pick ? Brushes.White : fg; // chữ trắng trên nền nhấn
                c.BorderBrush = pick ? accent : border;
            }
        }
        // Highlights the default unit before the overlay is first shown.
        UpdateUnits();

        var msg = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        void Apply()
        {
            // A failed parse leaves n at 0. At then returns null and the error message is shown
            // instead of snoozing.
            int.TryParse(_amount!.Text.Trim(), out int n);
            if (ReminderSnoozeLogic.At(DateTime.Now, n, unit) is not { } at)
            { msg.Text = L("Nhập số lớn hơn 0, tối đa 60 ngày.", "Enter a number above 0, up to 60 days."); msg.Visibility = Visibility.Visible; return; }
            snoozeAt(at);
        }
        var applyBtn = Btn(L("Nhắc", "Remind"), true, Apply, Brushes.White, accent);
        applyBtn.Margin = new Thickness(10, 0, 0, 0);
        amountRow.Children.Add(applyBtn);
        _amount.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Apply(); } };

        snoozeRoot.Children.Add(amountRow);
        snoozeRoot.Children.Add(msg);
        return snoozeRoot;
    }

    // Mốc chọn nhanh / đơn vị thời gian: pill viền mảnh.
    private static Border Chip(string text, Brush fg, Brush border, bool primary)
    {
        var c = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(0, 0, 6, 6),
            Cursor = Cursors.Hand, BorderBrush = border, BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = fg },
        };
        c.MouseEnter += (_, _) => c.Opacity = 0.8;
        c.MouseLeave += (_, _) => c.Opacity = 1;
        return c;
    }

    /// <summary>
    /// Can be reached more than once for one card, e.g. the done timer firing after a manual close.
    /// Any exception from Close is ignored.
    /// </summary>
    private void CloseCard() { try { Close(); } catch (Exception) { /* đã đóng */ } }

    private void Place()
    {
        var wa = DialogSizing.GetWorkAreaDips(this);
        bool top = TaskbarDock.GetEdge() == TaskbarEdge.Top;
        // Tọa độ khởi điểm của thẻ này trong hàng ngũ các thẻ đang hiện.
        double offset = 0;
        // Offset is the summed height of every card opened before this one, in Open order. E.g.
        // cards 150 and 120 tall ahead of it give an offset of 270.
        foreach (var o in Open) { if (o == this) break; offset += o.ActualHeight; }
        // Right-aligned to the work area, but never past its left edge when the card is wider than
        // it.
        Left = Math.Max(wa.Left, wa.Right - ActualWidth);
        // With the taskbar on top, cards stack downward from the work-area top, clamped so the
        // bottom stays inside. Otherwise they stack upward from the bottom, clamped at the top
        // edge.
        Top = top ? Math.Min(wa.Top + offset, Math.Max(wa.Top, wa.Bottom - ActualHeight))
                  : Math.Max(wa.Top, wa.Bottom - offset - ActualHeight); // từ sát đáy, quay ngược
    }
}
