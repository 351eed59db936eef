/*
 * Builds parts of the lunar calendar window. It renders the countdown cards into `_colC`, the
 * weather line in `_weather` with its tooltip, and the weather context menu, and it draws the
 * flag. `CountdownCards` reuses the card list held in `_cd` until its cache key changes.
 * `RenderWeather` reads `LunarWeatherService.State` and `Current` and picks one of four displays.
 * The menu actions change service state through `SetProvince` or `SetEnabled`, then call
 * `RenderWeather` and `RenderSide` to redraw. The small helpers at the end return frozen brushes
 * and preset text elements that the rendering code shares.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SysInfoWpf.Services;

internal sealed partial class LunarCalendarWindow : Window
{
    /// <summary>
    /// Appends a header row (title plus a right-docked link) and then a two-column card grid to
    /// `_colC`; `en` switches captions and date lines to English formatting.
    /// </summary>
    private void CountdownCards(bool en)
    {
        // The cards are rebuilt only when today's date, the reminder store's last-write stamp or
        // the language flag changes; otherwise the previous `LunarExtras.Cards` result in `_cd` is
        // reused.
        var key = (_today, LunarReminderStore.LastWrite(), en);
        if (_cd is null || _cdKey != key) { _cd = LunarExtras.Cards(_today, LunarReminderStore.Cached(), en); _cdKey = key; }

        var dp = new DockPanel { LastChildFill = true, Margin = new Thickness(2, 0, 0, 5) };
        var link = new TextBlock { Text = L("Nhắc nhở ›", "Reminders ›"), FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = _p.Accent, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        // Marks the click handled so it does not bubble to parent handlers, then calls `HideNow`
        // before opening the tools window on the Reminders tab.
        link.MouseLeftButtonUp += (_, e) => { e.Handled = true; HideNow(); LunarToolsWindow.Open(LunarToolsWindow.Tab.Reminders); };
        // The link is docked right and added first, so the title added after it is the last child
        // and fills the remaining width.
        DockPanel.SetDock(link, Dock.Right);
        dp.Children.Add(link);
        dp.Children.Add(SideTitle(L("Đếm ngược ngày sắp tới", "Countdown"), _p.Text));
        _colC.Children.Add(dp);

        // Cards take colours by index, clamped to the last entry, so every card from index 3
        // onward gets the fourth colour; cards with `Mine` set always use that same purple.
        var palette = new[] {
            Color.FromRgb(37, 99, 235), Color.FromRgb(220, 38, 38),
            Color.FromRgb(217, 119, 6), Color.FromRgb(124, 58, 237) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var vi = CultureInfo.GetCultureInfo("vi-VN");

        for (int i = 0; i < _cd.Count; i++)
        {
            var day = _cd[i];
            // True only for a final card that lands alone in the left column, which happens when
            // the count is odd. With 5 cards, i=4 is last; with 4 cards, i=3 fails the `i % 2 ==
            // 0` test.
            bool last = i == _cd.Count - 1 && i % 2 == 0;
            var baseC = day.Mine ? Color.FromRgb(124, 58, 237) : palette[Math.Min(i, palette.Length - 1)];
            // When `_light` is false, each channel is brightened by 80 and capped at 255; for
            // example, (37, 99, 235) becomes (117, 179, 255).
            if (!_light) baseC = Color.FromRgb((byte)Math.Min(255, baseC.R + 80), (byte)Math.Min(255, baseC.G + 80), (byte)Math.Min(255, baseC.B + 80));
            // This brush is frozen because the caption, the side bar and the tints derived from it
            // all share it.
            var accent = new SolidColorBrush(baseC); accent.Freeze();
            var l = VietLunarCalendar.ToLunar(day.Date);

            var cell = new StackPanel();
            // Vietnamese captions are upper-cased with vi-VN rules and English ones with invariant
            // rules.
            cell.Children.Add(new TextBlock {
                Text = en ? day.Caption.ToUpperInvariant() : day.Caption.ToUpper(vi),
                FontSize = 10, FontWeight = FontWeights.Bold, Foreground = accent, TextTrimming = TextTrimming.CharacterEllipsis });
            var big = new TextBlock { Margin = new Thickness(0, 0, 0, 1) };
            // A distance of exactly one day shows a single 19pt word instead of a number; every
            // other value, including 0, shows the numeral plus a smaller unit run.
            if (day.Days == 1) big.Inlines.Add(new Run(L("Ngày mai", "Tomorrow")) { FontSize = 19, FontWeight = FontWeights.Bold, Foreground = _p.Text });
            else
            {
                big.Inlines.Add(new Run(day.Days.ToString(CultureInfo.InvariantCulture)) { FontSize = 24, FontWeight = FontWeights.Bold, Foreground = _p.Text, FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI") });
                big.Inlines.Add(new Run(" " + L("ngày", "days")) { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = _p.Muted });
            }
            cell.Children.Add(big);

            // The title gets its own line only when it differs from the caption, ignoring case.
            bool custom = !string.Equals(day.Title, day.Caption, StringComparison.OrdinalIgnoreCase);
            // Pairs the solar date with the lunar day and month from `VietLunarCalendar.ToLunar`;
            // the English variant formats the month name with en-US.
            var dateLine = L($"{day.Date:dd/MM/yyyy} · {l.Day}/{l.Month} ÂL",
                $"{day.Date.ToString("MMM d, yyyy", CultureInfo.GetCultureInfo("en-US"))} · lunar {l.Day}/{l.Month}");
            var meta = new StackPanel();
            if (custom) meta.Children.Add(new TextBlock { Text = day.Title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _p.Text, TextTrimming = TextTrimming.CharacterEllipsis });
            meta.Children.Add(new TextBlock { Text = dateLine,
                FontSize = 11, Foreground = _p.Muted, TextTrimming = TextTrimming.CharacterEllipsis });
            // For the full-width card, `big` is moved out of the stack and into a DockPanel, so
            // the count sits left of the title and date lines instead of above them.
            if (last)
            {
                // wide last card: count on the left, details on the right
                cell.Children.Remove(big);
                var wide = new DockPanel { LastChildFill = true };
                big.VerticalAlignment = VerticalAlignment.Center; big.Margin = new Thickness(0, 0, 14, 0);
                DockPanel.SetDock(big, Dock.Left);
                meta.VerticalAlignment = VerticalAlignment.Center;
                wide.Children.Add(big); wide.Children.Add(meta);
                cell.Children.Add(wide);
            }
            else cell.Children.Add(meta);

            // Each card is a 4px accent bar in column 0 and the text stack in column 1, with the
            // stack inset 9px from the bar.
            var card = new Grid();
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.Children.Add(new Border { Background = accent, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 2, 0, 2) });
            cell.Margin = new Thickness(9, 0, 0, 0);
            Grid.SetColumn(cell, 1);
            card.Children.Add(cell);

            // The left column keeps 4px on its right and the right column 4px on its left, giving
            // an 8px gap; a spanning card has neither. Rows are 8px apart, and the fill is the
            // accent at 0.07 opacity on light themes or 0.14 on dark ones.
            var pad = new Border {
                Background = _light ? Tint(accent, 0.07) : Tint(accent, 0.14),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 7, 8, 7),
                Margin = new Thickness(last || i % 2 == 0 ? 0 : 4, 0, last || i % 2 == 1 ? 0 : 4, 8),
                Child = card, Cursor = Cursors.Hand,
                ToolTip = L("Bấm để xem ngày này trên lịch", "Click to show this day on the calendar") };
            var host = pad;
            // Hovering swaps in a stronger tint (0.14 light, 0.24 dark), and leaving restores the
            // original fill.
            Brush idle = pad.Background, hot = _light ? Tint(accent, 0.14) : Tint(accent, 0.24);
            pad.MouseEnter += (_, _) => host.Background = hot;
            pad.MouseLeave += (_, _) => host.Background = idle;
            var go = day.Date;
            // Clicking a card marks the event handled and passes that card's date to `Select`.
            pad.MouseLeftButtonUp += (_, e) => { e.Handled = true; Select(go); };

            // Rows are added as needed, with row i/2 and column i%2; for example, i=3 goes to row
            // 1, column 1.
            if (grid.RowDefinitions.Count <= i / 2) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(pad, i / 2); Grid.SetColumn(pad, i % 2);
            if (last) Grid.SetColumnSpan(pad, 2);
            grid.Children.Add(pad);
        }
        _colC.Children.Add(grid);
    }

    /// <summary>
    /// Shows one of four states: hidden when weather is disabled, a prompt when no place is chosen,
    /// a loading text while the cache is unusable, or an icon plus temperature, description and
    /// place with a tooltip. Exceptions are passed to `Diag.Silent` and not rethrown.
    /// </summary>
    private void RenderWeather()
    {
        try
        {
            bool en = En;
            var file = LunarWeatherService.State;
            var place = LunarWeatherService.Current;
            _weather.Visibility = file.Enabled ? Visibility.Visible : Visibility.Collapsed;
            if (!file.Enabled) return;
            var w = file.Cache;

            if (place is null)
            {
                _weather.Text = "📍 " + L("Chọn tỉnh / thành để xem thời tiết", "Pick a province to see the weather");
                _weather.Foreground = _p.Accent; _weather.ToolTip = null; return;
            }
            string ple = en ? place.En : place.Vi;
            // The cache counts as not ready when it is missing, belongs to a different place id,
            // or has a NaN temperature.
            if (w is null || w.Place != place.Id || double.IsNaN(w.Temp))
            {
                _weather.Text = L("Đang tải thời tiết · " + ple, "Loading weather · " + ple);
                _weather.Foreground = _p.Muted; _weather.ToolTip = null; return;
            }
            string desc = LunarWeatherLogic.Describe(w.Code, en).Item2;
            _weather.Foreground = _p.Text;
            // `Math.Round` rounds halves to the nearest even number, so 22.5 shows as 22 and 23.5
            // as 24.
            string temp = Math.Round(w.Temp).ToString("0", CultureInfo.InvariantCulture);
            // Clears earlier inlines before the icon and text are appended; without this, each
            // render would add more runs.
            _weather.Inlines.Clear();
            var ic = WxIcon(w.Code, 16);
            ic.Margin = new Thickness(0, 0, 5, -3);
            // The icon is hosted inline and centred on the baseline, with a -3 bottom margin to
            // line it up with the text.
            _weather.Inlines.Add(new InlineUIContainer(ic) { BaselineAlignment = BaselineAlignment.Center });
            _weather.Inlines.Add(new Run(L($"{temp}°C · {desc} · {ple}", $"{temp}°C · {desc} · {ple}")));
            _weather.ToolTip = WeatherTip(w, ple, en);
        }
        catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Weather", ex); }
    }

    /// <summary>Tooltip of the weather line: current + feels-like + humidity + wind + UV + air quality
    /// + daily forecast, with the data source and age.</summary>
    private FrameworkElement WeatherTip(LunarWeatherData w, string place, bool en)
    {
        // `R` rounds to a whole number and formats it with invariant culture.
        string R(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        var sp = new StackPanel { MaxWidth = 360 };
        // `Line` skips null or empty strings, so entries that produce no text add nothing.
        void Line(string s)
        {
            if (!string.IsNullOrEmpty(s))
                sp.Children.Add(new TextBlock { Text = s, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        }
        string desc = LunarWeatherLogic.Describe(w.Code, en).Item2;
        sp.Children.Add(new TextBlock { Text = L(R(w.Temp) + "°C · " + desc, R(w.Temp) + "°C · " + desc),
            FontWeight = FontWeights.Bold, FontSize = 13 });
        sp.Children.Add(new TextBlock { Text = place, FontSize = 11.5, Opacity = 0.8, Margin = new Thickness(0, 0, 0, 4) });
        // Optional readings are left out when they hold their "missing" marker: NaN for
        // feels-like, wind and UV, and a negative value for humidity and AQI.
        if (!double.IsNaN(w.Feels)) Line(L("Cảm giác như " + R(w.Feels) + "°C", "Feels like " + R(w.Feels) + "°C"));
        if (w.Humidity >= 0) Line(L($"Độ ẩm {w.Humidity} %", $"Humidity {w.Humidity} %"));
        if (!double.IsNaN(w.Wind)) Line(L("Gió " + R(w.Wind) + " km/h", "Wind " + R(w.Wind) + " km/h"));
        if (!double.IsNaN(w.Uv))
        {
            // The UV index shows at most one decimal, so 6.0 prints as "6" and 6.48 as "6.5".
            string uv = w.Uv.ToString("0.#", CultureInfo.InvariantCulture);
            Line(L($"Tia UV {uv} ({LunarWeatherLogic.UvLevel(w.Uv, false)})", $"UV index {uv} ({LunarWeatherLogic.UvLevel(w.Uv, true)})"));
        }
        if (w.Aqi >= 0) Line(L($"Không khí AQI {w.Aqi} ({LunarWeatherLogic.AqiLevel(w.Aqi, false)})", $"Air quality AQI {w.Aqi} ({LunarWeatherLogic.AqiLevel(w.Aqi, true)})"));
        if (w.Days.Count > 0)
        {
            // The forecast grid has four auto-width columns (day name, description, temperature
            // range, rain chance) and one row per day in `w.Days`.
            var fc = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            for (int c = 0; c < 4; c++) fc.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            int row = 0;
            foreach (var d in w.Days)
            {
                fc.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // `WeekDays` is indexed by `DayOfWeek`, where Sunday is 0; the English name is cut
                // to its first three characters.
                var (va, en2) = WeekDays[(int)d.Date.DayOfWeek];
                // The row is labelled as today only when `d.Date` exactly equals `DateTime.Today`,
                // so it must carry no time of day.
                string name = d.Date == DateTime.Today ? L("Hôm nay", "Today")
                    : L($"{va} {d.Date:dd/MM}", en2[..3] + " " + d.Date.ToString("MMM d", CultureInfo.GetCultureInfo("en-US")));
                string dl = LunarWeatherLogic.Describe(d.Code, en).Item2;
                // The range is left blank when `Max` is NaN; rain is left blank when it is
                // negative.
                string temp = double.IsNaN(d.Max) ? "" : R(d.Min) + "–" + R(d.Max) + "°C";
                string rain = d.Rain >= 0 ? L($"mưa {d.Rain} %", $"rain {d.Rain} %") : "";
                var cell = new[] { name, dl, temp, rain };
                for (int c = 0; c < 4; c++)
                {
                    var tb = new TextBlock { Text = cell[c], FontSize = 12, Margin = new Thickness(0, 1, 12, 1) };
                    Grid.SetRow(tb, row); Grid.SetColumn(tb, c); fc.Children.Add(tb);
                }
                row++;
            }
            sp.Children.Add(fc);
        }
        // Counts whole minutes since the fetch, truncated (4.9 becomes 4) and clamped to 0 when
        // `FetchedAt` is in the future.
        int mins = (int)Math.Max(0, (DateTime.Now - w.FetchedAt).TotalMinutes);
        // Names two sources when `WxSource` is "IQAir" and a single source otherwise.
        sp.Children.Add(new TextBlock {
            Text = w.WxSource == "IQAir"
                ? L($"Hiện tại: IQAir · dự báo: Open-Meteo · cập nhật {mins} phút trước · bấm để đổi tỉnh",
                    $"Now: IQAir · forecast: Open-Meteo · updated {mins} min ago · click to change province")
                : L($"Open-Meteo · cập nhật {mins} phút trước · bấm để đổi tỉnh",
                    $"Open-Meteo · updated {mins} min ago · click to change province"),
            FontSize = 11, Opacity = 0.7, Margin = new Thickness(0, 6, 0, 0) });
        return sp;
    }

    /// <summary>Weather menu: refresh, precise location, location settings, province picker, on/off.</summary>
    private void ShowWeatherMenu(FrameworkElement? target = null)
    {
        // The menu anchors below `target` when one is given, otherwise below `_weather` if it is
        // visible, otherwise below `_clockDate`.
        var menu = new ContextMenu { PlacementTarget = target ?? (_weather.IsVisible ? _weather : _clockDate),
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        bool en = En;
        var file = LunarWeatherService.State;

        // Refresh is disabled while no place is resolved; clicking it calls `RefreshAsync(true)`.
        var refresh = new MenuItem { Header = L("Làm mới thời tiết", "Refresh weather"), IsEnabled = LunarWeatherService.Current is not null };
        refresh.Click += (_, _) => LunarWeatherService.RefreshAsync(true);
        menu.Items.Add(refresh);

        // Shown checked when the stored province is empty; choosing it stores an empty province
        // and redraws the weather line and the side panel.
        var auto = new MenuItem { Header = L("Vị trí chính xác (định vị GPS / Windows)", "Precise location (GPS / Windows location)"), IsCheckable = true,
            IsChecked = string.IsNullOrEmpty(file.Province) };
        auto.Click += (_, _) => { LunarWeatherService.SetProvince(""); RenderWeather(); RenderSide(); };
        var privacy = new MenuItem { Header = L("Mở cài đặt định vị của Windows…", "Open Windows location settings…") };
        privacy.Click += (_, _) =>
        {
            // Opens the Windows location privacy page through the shell; any failure goes to
            // `Diag.Silent`.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true }); }
            catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Privacy", ex); }
        };
        menu.Items.Add(auto); menu.Items.Add(privacy);

        var pick = new MenuItem { Header = L("Chọn tỉnh / thành", "Pick a province") };
        // Provinces are sorted by the name shown in the current language, using that culture's
        // case-insensitive comparer.
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo(en ? "en-US" : "vi-VN"), true);
        foreach (LunarWeatherLogic.Province p in LunarWeatherLogic.Provinces.OrderBy(x => en ? x.En : x.Vi, cmp))
        {
            var sub = new MenuItem { Header = en ? p.En : p.Vi, IsCheckable = true, IsChecked = file.Province == p.Id };
            string id = p.Id;
            sub.Click += (_, _) => { LunarWeatherService.SetProvince(id); RenderWeather(); RenderSide(); };
            pick.Items.Add(sub);
        }
        menu.Items.Add(pick);
        menu.Items.Add(new Separator());

        // `on` is captured when the menu is built, so the toggle always applies the opposite of
        // the state at that moment.
        bool on = file.Enabled;
        var toggle = new MenuItem { Header = on ? L("Tắt thời tiết", "Turn off weather") : L("Bật thời tiết", "Turn on weather") };
        toggle.Click += (_, _) => { LunarWeatherService.SetEnabled(!on); RenderWeather(); RenderSide(); };
        menu.Items.Add(toggle);

        // Opening the menu directly shows it at once, without attaching it to any element's
        // ContextMenu property.
        menu.IsOpen = true;
    }

    /// <summary>Freezes the brush and returns it.</summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    /// <summary>The Vietnam flag: a red field with a yellow five-point star in the middle. Vector-drawn,
    /// so it is never blurry.</summary>
    private static FrameworkElement Flag(double width)
    {
        // The height is 2/3 of the width, the star's outer radius R is 0.32 of the height and its
        // inner radius is 0.382·R. For width 30 this gives h=20, R=6.4 and r≈2.44, and the centre
        // sits 0.06·R below the middle.
        double h = width * 2.0 / 3, R = h * 0.32, r = R * 0.382;
        double cx = width / 2, cy = h / 2 + R * 0.06;
        var star = new Polygon { Fill = FlagStar };
        for (int i = 0; i < 10; i++)
        {
            // Ten vertices alternate between the outer and inner radius, 36° apart, starting
            // straight up at -π/2, so the even indices form the five tips.
            double a = -Math.PI / 2 + i * Math.PI / 5, rr = i % 2 == 0 ? R : r;
            star.Points.Add(new Point(cx + rr * Math.Cos(a), cy + rr * Math.Sin(a)));
        }
        var art = new Canvas { Width = width, Height = h };
        art.Children.Add(star);
        return new Border
        {
            Width = width, Height = h, Background = FlagRed, CornerRadius = new CornerRadius(2),
            Child = art,
            BorderBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x55, 255, 255, 255))),
            BorderThickness = new Thickness(0.6), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L("Việt Nam", "Vietnam"),
        };
    }

    /// <summary>Next major holiday after a date, memoised for the last date asked.</summary>
    private (VietHoliday h, DateTime date)? NextHoliday(DateTime d)
    {
        // Only the most recent date is remembered; asking for a different date replaces the stored
        // result.
        if (_nextFor != d) { _next = VietLunarCalendar.NextMajorHoliday(d); _nextFor = d; }
        return _next;
    }

    /// <summary>Frozen copy of a solid brush's colour at the given opacity (gray for other brushes).</summary>
    private static SolidColorBrush Tint(Brush b, double opacity)
    {
        // Any brush that is not a SolidColorBrush falls back to gray; the opacity is set on the
        // new brush while its colour's alpha stays unchanged.
        var src = b as SolidColorBrush ?? System.Windows.Media.Brushes.Gray;
        var result = new SolidColorBrush(src.Color) { Opacity = opacity };
        result.Freeze();
        return result;
    }

    private Border Chip(string text, Brush bg, Brush fg) => new()
    {
        Background = bg, CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 3),
        Margin = new Thickness(0, 0, 6, 0),
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = fg },
    };

    private static TextBlock Caption(string text, Brush fg) => new()
    {
        Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = fg, Opacity = .9,
    };

    /// <summary>
    /// Negative top and bottom margins pull the 44pt numeral closer to the lines above and below
    /// it.
    /// </summary>
    private static TextBlock Big(int n, Brush fg) => new()
    {
        Text = n.ToString(CultureInfo.InvariantCulture), FontSize = 44, FontWeight = FontWeights.Bold,
        Foreground = fg, Margin = new Thickness(0, -4, 0, -2),
        FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
    };

    private static TextBlock TextLine(string text, Brush fg, FontWeight w) => new()
    {
        Text = text, FontSize = 12, Foreground = fg, FontWeight = w, TextTrimming = TextTrimming.CharacterEllipsis,
    };
}
