using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfUi = Wpf.Ui.Controls;

namespace SysInfoWpf.Services
{
    /// <summary>Hoàng lịch: ngày dương ↔ âm, can chi, giờ hoàng đạo, phong thủy và giờ xuất hành Lý Thuần Phong.</summary>
    public sealed partial class LunarToolsWindow : Window
    {
        /// <summary>
        /// Day page (Xem ngày): rebuilds the whole result for one day, so nothing from the
        /// previous day survives: both calendars, hoàng đạo/hắc đạo, holidays, bad days,
        /// reminders falling on it, day information, feng shui, the almanac and the Lý Thuần
        /// Phong departure hours.
        /// </summary>
        void BuildDayResult(DateTime day)
        {
            // The whole result is rebuilt on every date change, so nothing from the previous
            // day survives.
            _resultDay!.Children.Clear();
            // .Date drops any time part so the almanac lookups get midnight.
            var date = day.Date;
            var lunar = VietLunarCalendar.ToLunar(date);
            bool en = En;
            var (godName, auspicious) = VietLunarCalendar.DayGod(date, lunar, en);

            var datePair = new Grid();
            datePair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            datePair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var solarCell = DateIconCell(
                L("DƯƠNG LỊCH", "SOLAR"), date.Day.ToString(),
                L($"{Weekday(date)}, tháng {date.Month} năm {date.Year}", $"{Weekday(date)}, {date:MMMM yyyy}"),
                L($"Tuần {System.Globalization.ISOWeek.GetWeekOfYear(date)} · ngày thứ {date.DayOfYear} trong năm",
                  $"Week {System.Globalization.ISOWeek.GetWeekOfYear(date)} · day {date.DayOfYear} of the year"),
                "OkBrush");
            var lunarCell = DateIconCell(
                L("ÂM LỊCH", "LUNAR"), lunar.Day.ToString(),
                VietLunarCalendar.LongLunar(lunar, en),
                L("Ngày " + VietLunarCalendar.DayName(date, false) + " · tháng " + VietLunarCalendar.MonthName(lunar.Month, lunar.Year, false),
                  "Day " + VietLunarCalendar.DayName(date, true) + " · month " + VietLunarCalendar.MonthName(lunar.Month, lunar.Year, true)),
                "ErrBrush");
            Grid.SetColumn(lunarCell, 1);
            datePair.Children.Add(solarCell);
            datePair.Children.Add(lunarCell);

            // Ngày hoàng đạo/hắc đạo, dịp lễ và ngày xấu nằm ngay dưới.
            var tags = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            tags.Children.Add(auspicious
                ? Chip(L("Ngày hoàng đạo · " + godName, "Auspicious · " + godName), "OkBrush", "OkBgBrush")
                : Chip(L("Ngày hắc đạo · " + godName, "Inauspicious · " + godName), "ErrBrush", "ErrBgBrush"));
            foreach (var hol in VietLunarCalendar.Holidays(date, lunar))
                tags.Children.Add(Chip("★ " + hol.Label(en), "ErrBrush", "ErrBgBrush"));
            foreach (var note in VietPhongThuy.BadDayNotes(date, lunar, en))
                tags.Children.Add(Chip("⚠ " + note, "ErrBrush", "ErrBgBrush"));
            var block = new StackPanel();
            block.Children.Add(datePair);
            block.Children.Add(tags);

            // Nhắc rơi vào ngày đang xem.
            foreach (var rem in LunarReminderLogic.On(LunarReminderStore.Cached(), date))
            {
                string ordText = LunarReminderLogic.Ordinal(rem, date, en);
                // An empty ordinal or a blank note adds no " · " separator. For example, a
                // kind plus a note gives "Kind · Note".
                string suffix = LunarReminderLogic.KindName(rem.Kind, en)
                    + (ordText.Length > 0 ? " · " + ordText : "")
                    + (string.IsNullOrWhiteSpace(rem.Note) ? "" : " · " + rem.Note);
                block.Children.Add(ReminderBanner(rem, suffix));
            }
            _resultDay!.Children.Add(Card(block));

            var vt = VietPhongThuy.TrucOf(date, lunar, en);
            var (starName, starGood) = VietPhongThuy.StarOf(date, en);
            var alm = HoangLich.For(date, en);
            var (joyDir, wealthDir) = VietPhongThuy.Directions(date, en);
            var (goodAges, badAge) = VietPhongThuy.Ages(date, en);
            string term = VietLunarCalendar.SolarTerm(date, en);
            var infoGrid = InfoGrid(new[]
            {
                (L("Mệnh ngày", "Day element"), VietLunarCalendar.DayElement(date, en), (string)null),
                (L("Tiết khí", "Solar term"),
                    VietLunarCalendar.IsSolarTermStart(date) ? L(term + " (ngày giao tiết)", term + " (starts today)") : term,
                    (string)null),
                (L("Giờ hoàng đạo", "Good hours"), VietLunarCalendar.GoodHoursText(date, en), "OkBrush"),
                (L("Tuổi hợp", "Matching ages"), string.Join(", ", goodAges), "OkBrush"),
                (L("Tuổi xung", "Clashing age"), badAge, "ErrBrush"),
            });
            var feng = InfoGrid(new[]
            {
                (L("Trực", "Officer"), $"{vt.Name} ({RatingWord(vt.Rating)})", vt.Rating > 0 ? "OkBrush" : vt.Rating < 0 ? "ErrBrush" : null),
                (L("Sao (28 tú)", "Star (28 mansions)"), $"{starName} ({RatingWord(starGood ? 1 : -1)})", starGood ? "OkBrush" : "ErrBrush"),
                (L("Nên làm", "Good for"), alm.Good.Count > 0 ? string.Join(", ", alm.Good) : vt.Good, "OkBrush"),
                (L("Kiêng", "Avoid"), alm.Avoid.Count > 0 ? string.Join(", ", alm.Avoid) : vt.Avoid, "ErrBrush"),
                (L("Xuất hành", "Travel"),
                    L("Hỷ thần hướng " + joyDir + " · Tài thần hướng " + wealthDir, "Joy god: " + joyDir + " · Wealth god: " + wealthDir),
                    (string)null),
            });
            _resultDay!.Children.Add(TwoPane(Card(infoGrid, L("Thông tin ngày", "Day information")), Card(feng, L("Phong thủy", "Feng shui")), 1, 1));

            var extra = new StackPanel();
            extra.Children.Add(Tb(L("Cát thần (sao tốt)", "Good spirits"), 13, true, "OkBrush", new Thickness(0, 0, 0, 4)));
            extra.Children.Add(nameChips(alm.GoodGods, "OkBrush", "OkBgBrush"));
            extra.Children.Add(Tb(L("Hung sát (sao xấu)", "Bad spirits"), 13, true, "ErrBrush", new Thickness(0, 8, 0, 4)));
            extra.Children.Add(nameChips(alm.BadGods, "ErrBrush", "ErrBgBrush"));
            var taboos = new List<(string, string, string)>();
            if (alm.PengZu.Length > 0) taboos.Add((L("Bành Tổ bách kỵ", "Peng Zu taboos"), alm.PengZu, null));
            if (alm.ShaDirection != null)
                taboos.Add((L("Hướng sát", "Sha direction"),
                    L("Sát hướng " + alm.ShaDirection + " — tránh xuất hành, động thổ về hướng này",
                      "Sha in the " + alm.ShaDirection + " — avoid travel or groundwork that way"),
                    "WarnBrush"));
            // The taboo grid is added only when there is a Peng Zu text or a sha direction, so
            // no empty table is shown.
            if (taboos.Count > 0)
            {
                var taboosGrid = InfoGrid(taboos);
                taboosGrid.Margin = new Thickness(0, 8, 0, 0);
                extra.Children.Add(taboosGrid);
            }
            var attribution = Tb(L("Dữ liệu hoàng lịch: thư viện lunar-csharp © 2022 6tail, giấy phép MIT ↗",
                    "Almanac data: lunar-csharp library © 2022 6tail, MIT licence ↗"), 11.5, false, "TextMutedBrush",
                new Thickness(0, 10, 0, 0));
            attribution.Cursor = Cursors.Hand;
            attribution.MouseLeftButtonUp += (s, e) => OpenUri("https://github.com/6tail/lunar-csharp");
            extra.Children.Add(attribution);
            _resultDay!.Children.Add(Card(extra, L("Hoàng lịch", "Almanac")));

            // Lý Thuần Phong — ô xanh là giờ tốt.
            var lyGrp = new WrapPanel();
            // en2 is the hour's end, named so as not to shadow the language flag en.
            foreach (var (h, st, en2, desc, good) in VietPhongThuy.LyThuanPhong(lunar, en))
            {
                var box = new Border
                {
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 7),
                    Margin = new Thickness(0, 0, 8, 8), Width = 150
                };
                box.SetResourceReference(Border.BackgroundProperty, good ? "OkBgBrush" : "SectionBgBrush");
                var sp = new StackPanel();
                sp.Children.Add(Tb($"{h} ({st}-{en2}h)", 13, true, good ? "OkBrush" : "TextBrush", null));
                sp.Children.Add(Tb(desc, 12, false, good ? "OkBrush" : "TextMutedBrush", null));
                box.Child = sp;
                lyGrp.Children.Add(box);
            }
            _resultDay!.Children.Add(Card(lyGrp, L("Giờ xuất hành (Lý Thuần Phong) — ô xanh là giờ tốt", "Departure hours (Ly Thuan Phong) — green is good")));
        }

        WrapPanel nameChips(IEnumerable<string> names, string fg, string bg)
        {
            var w = new WrapPanel();
            foreach (var n in names) w.Children.Add(Chip(n, fg, bg));
            return w;
        }

#if false // repeat of the constructor in LunarToolsWindow.cs and of TwoPane in LunarToolsWindow.Pages.cs
        public LunarToolsWindow()
        {
            Owner = Program.CurrentMainWindow;
            Title = Loc.T("tool.lunar");
            Width = 1000; Height = 740; MinWidth = 820; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // Owner can be null when no main window exists, and then the default background stays.
            if (Owner != null) Background = Owner.Background;
            XenStyle.ApplyDialogTitle(this);
            var root = new DockPanel { Margin = new Thickness(22, 18, 22, 16) };
            var root2 = new Grid();
            root2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root2.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(root2);

            var dp = new DatePicker { Width = 212, SelectedDate = DateTime.Today };
            var result = new StackPanel();

            var lvHead = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            lvHead.Children.Add(Tb(L("Lịch ngày", "Day:"), 13.5, false, "TextMutedBrush",
                new Thickness(0, 0, 8, 0)));
            // Setting SelectedDate from the buttons below goes through this event, so they need no
            // render call of their own.
            dp.SelectedDateChanged += (s, e) => render();
            lvHead.Children.Add(dp);
            // Steps one day back from the shown date, or from today when the picker is empty.
            var l2t = Btn(" ◂ ", () => { dp.SelectedDate = (dp.SelectedDate ?? DateTime.Today).AddDays(-1); }, false);
            l2t.Margin = new Thickness(8, 0, 0, 0);
            lvHead.Children.Add(l2t);
            var l2n = Btn(L("Hôm nay", "Today"), () => { dp.SelectedDate = DateTime.Today; }, false);
            l2n.Margin = new Thickness(4, 0, 0, 0);
            lvHead.Children.Add(l2n);
            var l2f = Btn(" ▸ ", () => { dp.SelectedDate = (dp.SelectedDate ?? DateTime.Today).AddDays(1); }, false);
            l2f.Margin = new Thickness(4, 0, 0, 0);
            lvHead.Children.Add(l2f);
            Grid.SetRow(lvHead, 0);
            root2.Children.Add(lvHead);

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = result };
            Grid.SetRow(scroll, 2);
            root2.Children.Add(scroll);

            Content = root;
            // The initial SelectedDate was set before the handler was attached, so the first
            // render has to be called here.
            render();
        }

        /// <summary>Hai khung cạnh nhau theo tỉ lệ; cửa sổ hẹp thì xếp dọc.</summary>
        Grid TwoPane(UIElement a, UIElement b, double ratioA, double ratioB)
        {
            var g = new Grid();
            // Both paths clear the definitions first, because toggling reuses the same grid and
            // its two children.
            void layout(bool narrow)
            {
                g.ColumnDefinitions.Clear();
                g.RowDefinitions.Clear();
                if (narrow)
                {
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetColumn(a, 0); Grid.SetRow(a, 0);
                    Grid.SetColumn(b, 0); Grid.SetRow(b, 1);
                    return;
                }
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratioA, GridUnitType.Star) });
                // Fixed 16-pixel gutter, so the panes split only the rest. For example, ratios 1:1
                // in 816 pixels give 400 pixels each.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratioB, GridUnitType.Star) });
                Grid.SetRow(a, 0); Grid.SetColumn(a, 0);
                Grid.SetRow(b, 0); Grid.SetColumn(b, 2);
            }
            g.Children.Add(a);
            g.Children.Add(b);
            // Loaded can fire more than once for the same grid, so the handler is removed before
            // it is added to keep exactly one subscription. Removing a fresh delegate built from
            // the local function still works because delegates compare by target and method.
            // Unloaded drops the subscription so the window event does not keep a detached grid
            // alive, and layout runs at once with the current width state.
            g.Loaded += (s, e) => { NarrowChanged -= layout; NarrowChanged += layout; layout(_narrow); };
            g.Unloaded += (s, e) => NarrowChanged -= layout;
            return g;
        }
#endif

        /// <summary>Combobox âm thanh: mặc định + chuông tích hợp + tệp tải lên + không có + "Tải lên…", kèm nút nghe thử.</summary>
        public FrameworkElement BuildSoundCombo(string selected, HealthSound.Tone def, Action<string> set, string defLabel = null)
        {
            // While fill() runs, SelectionChanged must not treat the rebuilt list as a user
            // choice. Without this flag, every refill would call set and play a sound.
            bool filling = false;
            var cb = new ComboBox { FontSize = 13 };
            void fill()
            {
                filling = true;
                cb.Items.Clear();
                cb.Items.Add(new ComboBoxItem
                {
                    Content = L("Mặc định (" + (defLabel ?? ToneName(def)) + ")", "Default (" + (defLabel ?? ToneName(def)) + ")"),
                    Tag = null
                });
                foreach (var (tone, vi, en) in HealthSound.Builtins)
                    cb.Items.Add(new ComboBoxItem { Content = "♪  " + (En ? en : vi), Tag = HealthSound.ToneId(tone) });
                foreach (var f in SoundLibrary.List())
                    cb.Items.Add(new ComboBoxItem { Content = "🎵  " + Path.GetFileNameWithoutExtension(f), Tag = HealthSound.FileId(f) });
                cb.Items.Add(new ComboBoxItem { Content = L("🔇  Không có âm thanh", "🔇  No sound"), Tag = "none" });
                var upload = new ComboBoxItem { Content = L("＋  Tải âm thanh lên…", "＋  Upload a sound…"), Tag = UploadTag, FontWeight = FontWeights.SemiBold };
                cb.Items.Add(upload);
                // A selected id that is no longer listed, such as a deleted file, falls back to
                // the Default item, whose Tag is null, so a null selection also lands there. Every
                // Tag is a string or null, which the cast relies on.
                var pick = cb.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == selected) ?? (ComboBoxItem)cb.Items[0];
                cb.SelectedItem = pick;
                filling = false;
            }
            // Chọn bằng chuột thì nghe khi danh sách đóng; còn lại thì nghe khi combobox mất tiêu điểm.
            bool pendingPlay = false;
            cb.SelectionChanged += (s, e) =>
            {
                if (filling || cb.SelectedItem is not ComboBoxItem it) return;
                var tag = (string)it.Tag;
                if (tag == UploadTag)
                {
                    var up = UploadSound();
                    // A successful upload is stored, pushed to every picker and played here, and
                    // the return skips the pending-play logic. On cancel, selected is unchanged,
                    // so refilling reselects the previous item.
                    if (up != null) { selected = HealthSound.FileId(up); set(selected); RefreshSoundPickers(); HealthSound.PlayId(selected, def); }
                    else fill(); // hủy → trở về lựa chọn cũ
                    return;
                }
                selected = tag; set(selected);
                // A dropdown pick, or a mouse press inside the combo, is played by DropDownClosed.
                // A keyboard change with the list shut only sets pendingPlay, so arrowing through
                // tones plays once, on leaving the combo, not once per step.
                if (!(cb.IsDropDownOpen || (cb.IsKeyboardFocusWithin && Mouse.LeftButton == MouseButtonState.Pressed)))
                    pendingPlay = true;
            };
            // The upload item is skipped because its handler already plays or restores the choice.
            cb.DropDownClosed += (s, e) => { if (!filling && cb.SelectedItem is ComboBoxItem it && (string)it.Tag != UploadTag) HealthSound.PlayId(selected, def); };
            cb.LostKeyboardFocus += (s, e) => { if (pendingPlay) { pendingPlay = false; HealthSound.PlayId(selected, def); } };
            var btnPlay = new WpfUi.Button { Content = "▶", MinWidth = 40, Margin = new Thickness(6, 0, 0, 0) };
            btnPlay.Click += (s, e) => HealthSound.PlayId(selected, def);
            fill();
            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(btnPlay, Dock.Right);
            row.Children.Add(btnPlay);
            row.Children.Add(cb);
            return row;
        }

#if false // repeat of BuildSounds in LunarToolsWindow.HealthSettings.cs
        /// <summary>Khung âm thanh: chọn âm cho nhắc ngày, tải lên, danh sách tệp với nút xoá và nghe thử.</summary>
        public FrameworkElement BuildSoundPanel(HealthSettings h)
        {
            var list = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            var panel = new StackPanel();
            panel.Children.Add(Tb(Loc.T("sound.panel.desc"), 12.5, false, "TextMutedBrush", new Thickness(0, 0, 0, 6)));
            panel.Children.Add(MakeSoundRow(Loc.T("sound.dateevent"), h.DateSound, v => { h.DateSound = v; PersistHealth(); }));
            var btn = Btn(Loc.T("sound.upload"), () => { if (UploadSound() != null) RefreshSoundPickers(); }, false);
            var rowPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            rowPanel.Children.Add(btn);
            panel.Children.Add(rowPanel);
            panel.Children.Add(list);

            Action rebuild = () =>
            {
                list.Children.Clear();
                var files = SoundLibrary.List();
                if (files.Length == 0)
                {
                    list.Children.Add(Tb(L("Chưa có. Tải tệp MP3 / WAV / M4A lên, cắt lấy đoạn hay nhất (tối đa 30 giây) rồi chọn cho từng loại nhắc.",
                        "None yet. Upload an MP3 / WAV / M4A, trim the best part (up to 30 seconds), then pick it for any reminder."),
                        12.5, false, "TextMutedBrush", null));
                    return;
                }
                foreach (var f in files)
                {
                    var overlay = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                    var del = Btn(L("Xoá", "Delete"), () =>
                    {
                        if (MessageBox.Show(this,
                                L("Xoá âm thanh \"" + Path.GetFileNameWithoutExtension(f) + "\"? Nhắc nào đang dùng sẽ về âm mặc định.",
                                  "Delete \"" + Path.GetFileNameWithoutExtension(f) + "\"? Reminders using it go back to the default sound."),
                                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;
                        SoundLibrary.Delete(f);
                        RefreshSoundPickers();
                    }, false);
                    del.MinWidth = 60; del.Margin = new Thickness(6, 0, 0, 0);
                    // Bell is passed as the fallback tone for the preview.
                    var play = Btn("▶", () => HealthSound.PlayId(HealthSound.FileId(f), HealthSound.Tone.Bell), false);
                    play.MinWidth = 40; play.Margin = new Thickness(6, 0, 0, 0);
                    DockPanel.SetDock(del, Dock.Right); DockPanel.SetDock(play, Dock.Right);
                    overlay.Children.Add(del);
                    overlay.Children.Add(play);
                    // A file that cannot be loaded is read as empty bytes, and a null parse result
                    // shows as 0.0 seconds instead of failing the row.
                    double sec = HealthSound.ReadWav(SoundLibrary.Load(f) ?? Array.Empty<byte>())?.Seconds ?? 0;
                    var lbl = Tb("🎵  " + Path.GetFileNameWithoutExtension(f) + "   ·   " + sec.ToString("0.0", LanguageManager.Culture) + L(" giây", " s"),
                        13.5, false, "TextBrush", null);
                    lbl.VerticalAlignment = VerticalAlignment.Center;
                    lbl.TextTrimming = TextTrimming.CharacterEllipsis;
                    overlay.Children.Add(lbl);
                    var bd = new Border { Child = overlay, Padding = new Thickness(10, 6, 6, 6), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 4) };
                    bd.SetResourceReference(Border.BackgroundProperty, "SectionBgBrush");
                    list.Children.Add(bd);
                }
            };
            rebuild();
            return Card(panel, Loc.T("sound.panel.title"));
        }
#endif

        /// <summary>Gắn các ô cài đặt nhắc mặc định (trăng non/trăng tròn, ngày lễ, giờ nhắc) để lưu ngay khi đổi.</summary>
        (Action<bool> setMoon, Action<bool> setHol) BindReminderDefaults(ComboBox moonDays, ComboBox holDays, ComboBox hour)
        {
            // The two switch states live in these locals, and each save writes all five settings
            // together, so any one change persists the full current set.
            bool moonOn = _data.RemindNewFullMoon;
            bool holOn = _data.RemindHolidays;
            void save()
            {
                _data.RemindNewFullMoon = moonOn;
                // SelectedItem is unboxed to int, so each combo must hold int items and have a
                // selection before any change event fires.
                _data.NewFullMoonDaysBefore = (int)moonDays.SelectedItem;
                _data.RemindHolidays = holOn;
                _data.HolidayDaysBefore = (int)holDays.SelectedItem;
                _data.DefaultHour = (int)hour.SelectedItem;
                Persist();
            }
            moonDays.SelectionChanged += (s, e) => save();
            holDays.SelectionChanged += (s, e) => save();
            hour.SelectionChanged += (s, e) => save();
            // Setters for the two switches, so the caller's toggles update the captured state and
            // save in one step.
            return (v => { moonOn = v; save(); }, v => { holOn = v; save(); });
        }

#if false // repeat of RefreshList in LunarToolsWindow.Reminders.cs
        /// <summary>Danh sách nhắc, sắp theo lần tới gần nhất; bấm vào một nhắc để sửa.</summary>
        void RenderReminderList(StackPanel host, List<LunarReminder> list, DateTime today)
        {
            host.Children.Clear();
            // A reminder with no next occurrence sorts as DateTime.MaxValue, so finished ones go
            // last. OrderBy is stable, so reminders due on the same day keep their stored order.
            var reminders = list.OrderBy(x => LunarReminderLogic.NextOccurrence(x, today) ?? DateTime.MaxValue).ToList();
            if (reminders.Count == 0)
            {
                host.Children.Add(Tb(Loc.T("rem.empty"), 12.5, false, "TextMutedBrush", null));
                return;
            }
            foreach (var rem in reminders)
            {
                // This is the same value the sort used, recomputed for display.
                var next = LunarReminderLogic.NextOccurrence(rem, today);
                string nextText = next.HasValue
                    ? Loc.T("rem.next", next.Value.ToString(Loc.T("rem.datefmt")))
                    : Loc.T("rem.done");
                string meta = LunarReminderLogic.KindName(rem.Kind, En) + (string.IsNullOrWhiteSpace(rem.Note) ? "" : " · " + rem.Note);
                var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                var info = new StackPanel { Cursor = Cursors.Hand };
                info.MouseLeftButtonUp += (a, e) => Edit(rem);
                info.Children.Add(Tb(rem.Title, 13.5, true, "TextBrush", null));
                info.Children.Add(Tb(nextText + "   " + meta, 12, false, "TextMutedBrush", new Thickness(0, 1, 0, 0)));
                row.Children.Add(info);
                host.Children.Add(row);
            }
        }
#endif
    }
}
