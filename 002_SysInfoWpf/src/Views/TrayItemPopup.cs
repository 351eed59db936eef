/*
 * Builds a small modal WPF settings dialog for one tray metric. Open shows it over an owner
 * window. The constructor lays out a header, a hint, the `_body` panel and a Done button, then
 * calls Build. Build fills `_body` with labelled combo boxes chosen by the metric: battery,
 * network total, lunar date, or a slot-based icon style plus two settings shared by every tray
 * icon. Each combo writes its value into AppSettings as soon as the selection changes, so Done and
 * Escape only close the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Khung chỉnh riêng cho một mục trong vùng thông báo (cỡ pin, kiểu dấu số, số
    /// lịch...). Khung này nhỏ, chỉ đúng mục vừa bấm, đổi là áp dụng ngay lên khay.
    /// </summary>
    public sealed class TrayItemPopup : Window
    {
        /// <summary>
        /// Read on every call, so L picks the Vietnamese or English text at the moment each label
        /// is built; text already on screen stays as it was.
        /// </summary>
        static bool En => LanguageManager.IsEnglish;
        static string L(string vi, string en) => En ? en : vi;

        /// <summary>
        /// ShowDialog blocks until the dialog closes. Owner is set first, so CenterOwner can
        /// position the window and the battery button can later read Owner.
        /// </summary>
        public static void Open(Window owner, TrayMetric m, string iconKey, string title)
        {
            new TrayItemPopup(m, iconKey, title) { Owner = owner }.ShowDialog();
        }

        /// <summary>
        /// `_m` decides which controls Build creates. `_body` is the only panel Build clears and
        /// refills; the header and Done button sit outside it.
        /// </summary>
        readonly TrayMetric _m;
        readonly StackPanel _body = new StackPanel();

        TrayItemPopup(TrayMetric m, string iconKey, string title)
        {
            _m = m;
            // Width stays fixed at 440 while the height follows the content.
            Title = title; Width = 440; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            // A resource reference, unlike a one-time lookup, follows the "WindowBgBrush" key if
            // that resource is replaced later.
            SetResourceReference(BackgroundProperty, "WindowBgBrush");
            if (Application.Current?.TryFindResource("UiFont") is FontFamily f) FontFamily = f;
            // Escape closes like Done; there is nothing to roll back because each choice is
            // already saved.
            PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
            DialogSizing.ClampMaxSize(this);

            var root = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

            var head = new DockPanel();
            var iconBox = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new Image { Width = 22, Height = 22, Source = Icons.Get(iconKey) } };
            iconBox.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            var t = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // The icon is docked left and the title is added last, so it fills the remaining width
            // and can wrap there.
            DockPanel.SetDock(iconBox, Dock.Left); head.Children.Add(iconBox); head.Children.Add(t);
            root.Children.Add(head);

            var hint = Muted(L("Đổi là áp dụng ngay trên thanh tác vụ.", "Changes apply immediately on the taskbar."));
            hint.Margin = new Thickness(0, 6, 0, 10);
            root.Children.Add(hint);

            // `_body` goes between the hint and the Done button, so everything Build adds appears
            // above the button.
            root.Children.Add(_body);
            // IsDefault makes Enter trigger this button's Click, which closes the window.
            var ok = new Button { Content = L("Xong", "Done"), Padding = new Thickness(24, 7, 24, 7), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), IsDefault = true };
            if (Application.Current?.TryFindResource("PrimaryButton") is Style s) ok.Style = s;
            ok.Click += (_, _) => Close();
            root.Children.Add(ok);
            Content = root;
            Build();
        }

        /// <summary>
        /// Battery, network and lunar each return early after their own controls; every other
        /// metric falls through to the slot-based section.
        /// </summary>
        void Build()
        {
            // Clearing first means another call to Build replaces the controls instead of adding a
            // second copy.
            _body.Children.Clear();
            if (_m == TrayMetric.BatteryPercent)
            {
                // The display formatter marks only the default value; for example, 14 shows as "14
                // (default)" and 16 shows as "16".
                Combo(L("Kích cỡ pin", "Battery size"), L("Mặc định 14. Lăn chuột trên khối pin cũng đổi được.", "Default 14. Scrolling over the battery also works."),
                    new object[] { 12, 14, 16, 18, 20, 24, 28, 32 }, AppSettings.BatteryWidgetSize,
                    v => (int)v == 14 ? v + L("  (mặc định)", "  (default)") : v.ToString()!,
                    v => AppSettings.BatteryWidgetSize = (int)v);
                // The empty hint makes Combo skip the grey explanation line under this box.
                Combo(L("Kiểu hiển thị", "Display style"), "",
                    new object[] { TrayBatteryStyle.Windows, TrayBatteryStyle.Block }, AppSettings.TrayBatteryStyle,
                    v => (TrayBatteryStyle)v == TrayBatteryStyle.Windows
                        ? L("Pin + % như Windows 11 (trên thanh tác vụ)", "Windows 11 battery + % (on the taskbar)")
                        : L("Khối màu số to (trong khay)", "Colour block, big number (in the tray)"),
                    v => AppSettings.TrayBatteryStyle = (TrayBatteryStyle)v);
                AddButton(L("Mở trang Tiết kiệm pin & Bảo vệ pin trong Công cụ...", "Open Battery Saver & Protection in Tools..."), () =>
                {
                    // This dialog closes before the Tools window opens, and Owner is still read
                    // afterwards to parent the new window.
                    Close();
                    ToolsWindow.ShowSingle(Owner, "Saver");
                });
                return;
            }

            if (_m == TrayMetric.NetTotal)
            {
                // NetWidgetSize is the same setting the lunar branch edits, so both combos change
                // one value.
                Combo(L("Cỡ chữ", "Text size"), L("Mặc định 12. Lăn chuột trên khối mạng cũng đổi được.", "Default 12. Scrolling over the block also works."),
                    new object[] { 9, 10, 11, 12, 13, 14, 16, 18 }, AppSettings.NetWidgetSize,
                    v => (int)v == 12 ? v + L("  (mặc định)", "  (default)") : v.ToString()!,
                    v => AppSettings.NetWidgetSize = (int)v);
                // The value true selects bits and false selects bytes; the label text is only for
                // display.
                Combo(L("Đơn vị", "Unit"), L("Mbps như nhà mạng công bố (100 Mbps ≈ 12,5 MB/s).", "Mbps as ISPs advertise (100 Mbps ≈ 12.5 MB/s)."),
                    new object[] { true, false }, AppSettings.TraySpeedBits,
                    v => (bool)v ? L("Kb/s · Mb/s (bit)", "Kb/s · Mb/s (bits)") : L("KB/s · MB/s (byte)", "KB/s · MB/s (bytes)"),
                    v => AppSettings.TraySpeedBits = (bool)v);
                return;
            }

            if (_m == TrayMetric.LunarDate)
            {
                // Dùng thử để người dùng thấy chữ ngày sẽ nhìn như thế nào.
                var sample = VietLunarCalendar.ToLunar(DateTime.Today);
                // This value is captured once and passed to TrayOneLine for each option.
                bool en = LanguageManager.IsEnglish;
                Combo(L("Hiển thị trên thanh tác vụ", "Shown on the taskbar"),
                    L("2 dòng như đồng hồ Windows; mùng 1, Rằm và ngày lễ có màu nổi bật; tháng nhuận ghi \"n\" (VD 7/4n). Rê chuột xem Can Chi, tiết khí, ngày lễ.",
                      "Two lines like the Windows clock; the 1st, the 15th and holidays are highlighted; leap months end in \"n\" (e.g. 7/4n). Hover to see the stem-branch names, solar term and holidays."),
                    new object[] { LunarTrayFormat.DayMonthYearName, LunarTrayFormat.DayMonthYearNumber, LunarTrayFormat.DayMonth, LunarTrayFormat.DayOnly },
                    AppSettings.TrayLunarFormat,
                    v =>
                    {
                        var f = (LunarTrayFormat)v;
                        string eg = VietLunarCalendar.TrayOneLine(sample, f, en);
                        // The discard arm covers DayOnly and any other value.
                        return f switch
                        {
                            LunarTrayFormat.DayMonthYearName => L($"Ngày / tháng + năm Can Chi ({eg}) - mặc định", $"Day / month + year name ({eg}) - default"),
                            LunarTrayFormat.DayMonthYearNumber => L($"Ngày / tháng / năm số ({eg})", $"Day / month / year ({eg})"),
                            LunarTrayFormat.DayMonth => L($"Ngày / tháng ({eg})", $"Day / month ({eg})"),
                            _ => L($"Chỉ ngày ({eg})", $"Day only ({eg})"),
                        };
                    },
                    v => AppSettings.TrayLunarFormat = (LunarTrayFormat)v);
                Combo(L("Cỡ chữ", "Text size"), L("Dùng chung với tốc độ mạng và các ô thông số. Lăn chuột trên ô cũng đổi được.", "Shared with network speed and the other cells. Scrolling over the cell also works."),
                    new object[] { 9, 10, 11, 12, 13, 14, 16, 18 }, AppSettings.NetWidgetSize,
                    v => (int)v == 12 ? v + L("  (mặc định)", "  (default)") : v.ToString()!,
                    v => AppSettings.NetWidgetSize = (int)v);
                AddButton(L("Xem lịch âm tháng này...", "Open this month's lunar calendar..."),
                    () => LunarCalendarWindow.ShowFor(this));
                return;
            }

            // The remaining metrics depend on an enabled tray slot. FindSlot returns -1 when no
            // slot shows this metric.
            int slot = FindSlot();
            if (slot < 0)
            {
                // Only the icon-style combo is left out; the two shared combos below still appear.
                _body.Children.Add(Muted(L("Hãy gạt bật mục này trước, sau đó mở lại để chỉnh.", "Turn this item on first, then open its settings again.")));
            }
            else
            {
                // slotVal is used only to preselect the current kind.
                var slotVal = AppSettings.GetTrayIcon(slot);
                Combo(L("Kiểu icon", "Icon style"), L("Ô màu + số to dễ đọc nhất ở cỡ nhỏ.", "Colour tile + big number is the easiest to read when small."),
                    new object[] { TrayIconKind.Tile, TrayIconKind.Bar, TrayIconKind.Gauge, TrayIconKind.Text1, TrayIconKind.Graph }, slotVal.Kind,
                    v => KindName((TrayIconKind)v),
                    v =>
                    {
                        // The slot is read again at apply time instead of reusing slotVal, so
                        // other fields saved since the dialog opened are kept. Normalize runs
                        // after the kind is changed and before the slot is written back.
                        var so = AppSettings.GetTrayIcon(slot); so.Kind = (TrayIconKind)v; so.Normalize(); AppSettings.SetTrayIcon(slot, so);
                    });
            }
            // These settings are global, not tied to a slot.
            Combo(L("Cỡ số trên icon", "Number size"), L("Áp cho mọi icon trong khay.", "Applies to every tray icon."),
                new object[] { TrayTextSize.Normal, TrayTextSize.Large, TrayTextSize.Max }, AppSettings.TrayTextSize,
                v => (TrayTextSize)v == TrayTextSize.Max ? L("Rất lớn (mặc định)", "Maximum (default)") : (TrayTextSize)v == TrayTextSize.Large ? L("Lớn", "Large") : L("Thường", "Normal"),
                v => AppSettings.TrayTextSize = (TrayTextSize)v);
            Combo(L("Màu số", "Number colour"), L("Áp cho mọi icon trong khay.", "Applies to every tray icon."),
                new object[] { TrayColorMode.Threshold, TrayColorMode.Fixed }, AppSettings.TrayColorMode,
                v => (TrayColorMode)v == TrayColorMode.Threshold ? L("Tự đổi theo mức (xanh / cam / đỏ)", "By level (green / orange / red)") : L("Một màu cố định", "One fixed colour"),
                v => AppSettings.TrayColorMode = (TrayColorMode)v);
        }

        /// <summary>
        /// Scans the fixed slots 0 to 5 and returns the first one that is enabled, has a kind other
        /// than None, and uses `_m`.
        /// </summary>
        int FindSlot()
        {
            for (int i = 0; i < 6; i++)
            {
                var s = AppSettings.GetTrayIcon(i);
                if (s.Enabled && s.Kind != TrayIconKind.None && s.Uses(_m)) return i;
            }
            return -1;
        }

        static string KindName(TrayIconKind k) => k switch
        {
            TrayIconKind.Tile => L("Ô màu + số to (dễ đọc nhất)", "Colour tile + big number (easiest)"),
            TrayIconKind.Bar => L("Số + thanh mức", "Number + level bar"),
            TrayIconKind.Gauge => L("Vòng tròn (đồng hồ đo)", "Ring gauge"),
            TrayIconKind.Text1 => L("Chỉ chữ số (nền trong suốt)", "Number only (transparent)"),
            TrayIconKind.Graph => L("Biểu đồ như Task Manager", "Graph like Task Manager"),
            _ => k.ToString(),
        };

        TextBlock Muted(string t)
        {
            var tb = new TextBlock { Text = t, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return tb;
        }

        /// <summary>
        /// Appends a bold label, a combo and an optional hint to `_body`. Each item keeps its raw
        /// value in Tag, and `text` affects only what the user sees. If `current` equals none of
        /// `values`, no item starts selected.
        /// </summary>
        void Combo(string label, string hint, object[] values, object current, Func<object, string> text, Action<object> apply)
        {
            var l = new TextBlock { Text = label, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _body.Children.Add(l);
            var cb = new ComboBox { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var v in values)
            {
                var it = new ComboBoxItem { Content = text(v), Tag = v };
                cb.Items.Add(it);
                // Static Equals compares the boxed values, so a boxed 14 matches a stored 14 and
                // equal enum values match.
                if (Equals(v, current)) cb.SelectedItem = it;
            }
            // The handler is attached after the loop, so setting the initial selection does not
            // call apply.
            cb.SelectionChanged += (_, _) =>
            {
                if (cb.SelectedItem is ComboBoxItem it)
                {
                    // A failing apply is logged through Diag.Silent under this tag. The combo
                    // keeps the new selection even if the setting was not written.
                    try { apply(it.Tag); } catch (Exception ex) { Diag.Silent("TrayItemPopup.Apply", ex); }
                }
            };
            _body.Children.Add(cb);
            if (!string.IsNullOrEmpty(hint))
            {
                var h = Muted(hint); h.Margin = new Thickness(0, 3, 0, 0); _body.Children.Add(h);
            }
        }

        /// <summary>
        /// Adds a left-aligned button to `_body`. If the action throws, the exception goes to
        /// Diag.Silent instead of escaping the click handler.
        /// </summary>
        void AddButton(string text, Action act)
        {
            var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            b.Click += (_, _) =>
            {
                try { act(); } catch (Exception ex) { Diag.Silent("TrayItemPopup.Action", ex); }
            };
            _body.Children.Add(b);
        }
    }
}
