/*
 * Builds the weather card and, when an air-quality reading exists, a separate air-quality card,
 * and appends both to the right column `_colC` from the state that `LunarWeatherService` exposes.
 * `WeatherCards` reads the service state once at the start. It then builds a title row with
 * refresh, location and GPS controls. After that it adds either a single hint message or the
 * current conditions, a day strip, an optional detail for the selected day and the AQI card. Click
 * handlers never edit the built controls in place: they change `_wxDay`, `_airNearOpen` or the
 * service's province and then call `RenderSide` (and `RenderWeather`) so the column is rebuilt
 * from scratch. `ShortVi` supplies the short Vietnamese weekday labels used in the strip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SysInfoWpf.Services;

internal sealed partial class LunarCalendarWindow
{
/// <summary>Weather card for the right column: current conditions + 7-day strip + air quality.</summary>
    private void WeatherCards(bool en)
    {
        // Teal is the accent for this card: it tints the pills and the selected day cell and is
        // passed to `SideCard`.
        var teal = Color.FromRgb(0x02, 0x84, 0xC7);
        // Service state is read once into locals, so one render uses the same values throughout;
        // later changes only show after the next rebuild.
        var wx = LunarWeatherService.State;
        var cur = LunarWeatherService.Current;
        var data = wx.Cache;
        var autoWx = LunarWeatherService.UsingGps;
        // The province name comes first, in the active language. Without one, GPS mode shows
        // "Locating…" unless location access is denied, and otherwise the user is asked to pick a
        // province.
        var place = cur is not null
            ? (en ? cur.En : cur.Vi)
            : autoWx && !LunarWeatherService.LocationDenied ? L("Đang định vị…", "Locating…") : L("Chọn tỉnh / thành", "Pick a province");
        var wxOuter = new StackPanel();
        var wxTitle = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
        var wxRefresh = LunarWeatherService.Busy;
        var refreshBtn = MakeButton("↻", wxRefresh ? L("Đang làm mới…", "Refreshing…") : L("Làm mới thời tiết", "Refresh weather"),
            () => LunarWeatherService.RefreshAsync(true), 28);
        // A dimmed button stays wired, so a click while busy still calls `RefreshAsync`.
        if (wxRefresh) refreshBtn.Opacity = 0.45;
        // The title row is a `DockPanel` with `LastChildFill`. Each right-docked child added sits
        // left of the previous one, so the order reads title, GPS pill, location pill, age text,
        // refresh button from left to right, and `SideTitle`, added last, takes the remaining
        // width.
        DockPanel.SetDock(refreshBtn, Dock.Right);
        wxTitle.Children.Add(refreshBtn);
        // The status text has a priority order: refreshing beats a failure, which beats the fetch
        // time. With no cache, or `FetchedAt` still at `MinValue`, it stays empty and the text
        // block below is skipped.
        string wxAgo;
        if (wxRefresh) wxAgo = L("Đang làm mới…", "Refreshing…");
        else if (LunarWeatherService.LastFailed) wxAgo = L("Không tải được", "Couldn't load");
        else wxAgo = data is not null && data.FetchedAt > DateTime.MinValue ? data.FetchedAt.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
        if (wxAgo.Length > 0)
        {
            var wxAgeTxt = new TextBlock
            {
                Text = wxAgo, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                Foreground = LunarWeatherService.LastFailed && !wxRefresh ? _p.Holiday : _p.Muted
            };
            DockPanel.SetDock(wxAgeTxt, Dock.Right);
            wxTitle.Children.Add(wxAgeTxt);
        }
        var locPill = new Border
        {
            Background = Tint(new SolidColorBrush(teal), 0.12), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2, 8, 3), Cursor = Cursors.Hand,
            Margin = new Thickness(6, 0, 4, 0), MaxWidth = 170,
            ToolTip = L(place + " · đổi tỉnh / thành, bật / tắt thời tiết", place + " · change province, turn weather on / off"),
            Child = new TextBlock
            {
                Text = "📍 " + place + " ▾", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = _p.Accent, TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        // Marking the click handled keeps it from bubbling to handlers on the enclosing card.
        locPill.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowWeatherMenu(locPill); };
        DockPanel.SetDock(locPill, Dock.Right);
        wxTitle.Children.Add(locPill);
        // ⌖ snaps back to this PC's spot.
        var gpsPill = new Border
        {
            Background = Tint(new SolidColorBrush(teal), autoWx ? 0.22 : 0.12),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 2, 7, 3), Cursor = Cursors.Hand,
            ToolTip = L("Định vị chính xác nơi đang đứng (GPS / định vị Windows)", "Locate exactly where you are (GPS / Windows location)"),
            Child = new TextBlock { Text = "⌖", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = _p.Accent }
        };
        // The button-down is swallowed too, so ancestors see neither half of the click on this
        // pill.
        gpsPill.MouseLeftButtonDown += (_, e) => e.Handled = true;
        gpsPill.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Passes an empty province to the service, then rebuilds both the weather area and the
            // side column so the new selection appears.
            LunarWeatherService.SetProvince("");
            RenderWeather();
            RenderSide();
        };
        DockPanel.SetDock(gpsPill, Dock.Right);
        wxTitle.Children.Add(gpsPill);
        wxTitle.Children.Add(SideTitle(L("Thời tiết", "Weather"), _p.Text));
        wxOuter.Children.Add(wxTitle);
        // With weather disabled, the card shows only the title row and a hint, and the early
        // return also skips the AQI card.
        if (!wx.Enabled)
        {
            wxOuter.Children.Add(new TextBlock
            {
                Text = L("Thời tiết đang tắt — bấm ô tỉnh để bật lại.", "Weather is off — click the province box to turn it on."),
                FontSize = 12, Foreground = _p.Muted, TextWrapping = TextWrapping.Wrap
            });
            _colC.Children.Add(SideCard(teal, wxOuter, 8));
            return;
        }
        // Falls back to a message when no place is chosen, there is no cache, the cache belongs to
        // another place (for example, just after switching province, until the new fetch lands) or
        // the current temperature is NaN.
        if (cur is null || data is null || data.Place != cur.Id || double.IsNaN(data.Temp))
        {
            // Message order: a chosen place means loading. Otherwise GPS mode with location denied
            // gets the settings hint, GPS mode gets "getting location", and anything else gets the
            // prompt to pick.
            wxOuter.Children.Add(new TextBlock
            {
                Text = cur is not null
                    ? L("Đang tải thời tiết… (cần mạng)", "Loading weather… (needs internet)")
                    : autoWx && LunarWeatherService.LocationDenied
                        ? L("Định vị của Windows đang tắt. Bật ở Cài đặt › Quyền riêng tư › Vị trí để lấy đúng chỗ bạn đứng, hoặc bấm ô ở trên để chọn tỉnh.",
                            "Windows location is off. Turn it on in Settings › Privacy › Location for your exact spot, or click the box above to pick a province.")
                        : autoWx ? L("Đang lấy vị trí chính xác của máy…", "Getting this PC's precise location…")
                        : L("Bấm ô tỉnh ở trên để chọn nơi xem thời tiết.", "Click the province box above to choose a place."),
                FontSize = 12, Foreground = _p.Muted, TextWrapping = TextWrapping.Wrap
            });
            // No AQI card is built in this branch, even if the cache holds air data.
            _colC.Children.Add(SideCard(teal, wxOuter, 8));
        }
        else
        {
            // `Describe` returns a pair, and only its second element, the text, is used here.
            var desc = LunarWeatherLogic.Describe(data.Code, en).Item2;
            // `Math.Round` defaults to banker's rounding, so 2.5 shows as "2" and 3.5 as "4".
            string Num(double d) => Math.Round(d).ToString("0", CultureInfo.InvariantCulture);

            // Two columns: the icon at its natural width, and the text taking the rest.
            var cur2 = new Grid();
            cur2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cur2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var wxIco = WxIcon(data.Code, 40);
            wxIco.VerticalAlignment = VerticalAlignment.Center;
            wxIco.Margin = new Thickness(0, 0, 10, 0);
            cur2.Children.Add(wxIco);
            var wxMain = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var wxRow = new StackPanel { Orientation = Orientation.Horizontal };
            wxRow.Children.Add(new TextBlock
            {
                Text = Num(data.Temp) + "°C", FontSize = 26, FontWeight = FontWeights.Bold, Foreground = _p.Text
            });
            wxRow.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = _p.Text,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 4, 0, 0)
            });
            wxMain.Children.Add(wxRow);
            // NaN and negative humidity count as missing and are dropped. If all are missing, an
            // empty line is still added.
            var wxStats = new List<string>();
            if (!double.IsNaN(data.Feels)) wxStats.Add(L("Cảm giác " + Num(data.Feels) + "°C", "Feels " + Num(data.Feels) + "°C"));
            if (data.Humidity >= 0) wxStats.Add(L($"Ẩm {data.Humidity} %", $"Humidity {data.Humidity} %"));
            if (!double.IsNaN(data.Wind)) wxStats.Add(L("Gió " + Num(data.Wind) + " km/h", "Wind " + Num(data.Wind) + " km/h"));
            if (!double.IsNaN(data.Pressure)) wxStats.Add(L("Áp suất " + Num(data.Pressure) + " hPa", "Pressure " + Num(data.Pressure) + " hPa"));
            wxMain.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", wxStats), FontSize = 11.5, Foreground = _p.Muted, TextWrapping = TextWrapping.Wrap
            });
            if (!double.IsNaN(data.Uv))
            {
                // "0.#" keeps at most one decimal: 7.0 shows as "7" and 6.44 as "6.4".
                var uv = data.Uv.ToString("0.#", CultureInfo.InvariantCulture);
                wxMain.Children.Add(new TextBlock
                {
                    Text = L("Tia UV " + uv + " — " + LunarWeatherLogic.UvLevel(data.Uv, false),
                        "UV index " + uv + " — " + LunarWeatherLogic.UvLevel(data.Uv, true)),
                    FontSize = 11.5,
                    Foreground = data.Uv >= 8 ? _p.Holiday : data.Uv >= 6 ? _p.Mine : _p.Muted
                });
            }
            Grid.SetColumn(wxMain, 1);
            cur2.Children.Add(wxMain);
            wxOuter.Children.Add(cur2);

            // 7-day strip: weekday + description + high/low, tap for detail.
            var stripN = Math.Max(1, Math.Min(7, data.Days.Count));
            var strip = new UniformGrid { Columns = stripN, Margin = new Thickness(0, 5, 0, 0) };
            foreach (var wd in data.Days.Take(7))
            {
                // `WeekDays` is indexed by `DayOfWeek` (Sunday = 0). In English mode its second
                // item is cut to three characters, so every entry must have at least three.
                var wwd = WeekDays[(int)wd.Date.DayOfWeek];
                var dayDesc = LunarWeatherLogic.Describe(wd.Code, en).Item2;
                // A cell is "pressed" when its date equals the nullable `_wxDay` selection kept
                // across rebuilds.
                var pressed = _wxDay == wd.Date;
                var stripCell = new StackPanel();
                var cell = new Border
                {
                    Child = stripCell,
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(0, 3, 0, 3),
                    Margin = new Thickness(1, 0, 1, 0), Cursor = Cursors.Hand,
                    Background = pressed ? Tint(new SolidColorBrush(teal), _light ? 0.16 : 0.28) : Brushes.Transparent,
                    ToolTip = dayDesc + (wd.Rain >= 0 ? L($" · mưa {wd.Rain} %", $" · rain {wd.Rain} %") : "") + "\n" + L("Bấm để xem chi tiết ngày này", "Click for this day's details")
                };
                // Hover handlers are attached only to unselected cells, so the selection tint is
                // never replaced by hover colours.
                if (!pressed) cell.MouseEnter += (_, _) => cell.Background = _p.Hover;
                if (!pressed) cell.MouseLeave += (_, _) => cell.Background = Brushes.Transparent;
                // The date is copied into a local so each cell's click handler captures its own
                // date.
                var d = wd.Date;
                cell.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    // Clicking the selected day clears the selection, and clicking another day
                    // selects it; the rebuild then redraws the strip and detail.
                    _wxDay = _wxDay == d ? null : d;
                    RenderSide();
                };
                stripCell.Children.Add(new TextBlock
                {
                    Text = wd.Date == DateTime.Today ? L("Nay", "Today") : en ? wwd.Item2.Substring(0, 3) : ShortVi(wd.Date.DayOfWeek),
                    FontSize = 11, Foreground = _p.Muted, HorizontalAlignment = HorizontalAlignment.Center
                });
                var dayIcon = WxIcon(wd.Code, 22);
                dayIcon.HorizontalAlignment = HorizontalAlignment.Center;
                dayIcon.Margin = new Thickness(0, 1, 0, 1);
                stripCell.Children.Add(dayIcon);
                // The high/low line appears only when a maximum exists.
                if (!double.IsNaN(wd.Max))
                {
                    var hilo = new TextBlock
                    {
                        FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center
                    };
                    hilo.Inlines.Add(new Run(Num(wd.Max) + "°") { FontWeight = FontWeights.SemiBold, Foreground = _p.Text });
                    hilo.Inlines.Add(new Run("/" + Num(wd.Min) + "°") { Foreground = _p.Muted });
                    stripCell.Children.Add(hilo);
                }
                strip.Children.Add(cell);
            }
            wxOuter.Children.Add(strip);
            // The selected day is looked up in the full `Days` list. It is null when the selection
            // no longer exists in the cache, and then no detail is shown.
            LunarWeatherDay? picked = _wxDay is { } pd ? data.Days.Find(x => x.Date == pd) : null;
            if (picked is not null) wxOuter.Children.Add(WeatherDayDetail(picked, teal, en));
            // Age in whole minutes, floored at zero if `FetchedAt` is ahead of the clock. For
            // example, fetched at 10:05 and now 10:47 gives 42.
            var ageMin = (int)Math.Max(0, (DateTime.Now - data.FetchedAt).TotalMinutes);
            // The title tooltip names the sources: IQAir for current conditions with an Open-Meteo
            // forecast, or Open-Meteo alone.
            wxTitle.ToolTip = data.WxSource == "IQAir"
                ? L($"Hiện tại: IQAir · dự báo: Open-Meteo · cập nhật {ageMin} phút trước", $"Now: IQAir · forecast: Open-Meteo · updated {ageMin} min ago")
                : L($"Open-Meteo · cập nhật {ageMin} phút trước", $"Open-Meteo · updated {ageMin} min ago");
            // The weather card is added before the AQI card, so air quality appears beneath it.
            _colC.Children.Add(SideCard(teal, wxOuter, 8));

            // A negative AQI means no reading, and the whole air card is omitted.
            if (data.Aqi >= 0)
            {
                var aqiBrush = AqiBrush(data.Aqi);
                var air = new StackPanel();
                air.Children.Add(SideTitle(L("Chất lượng không khí · " + place,
                    "Air quality · " + place), _p.Text));
                var airRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                airRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                airRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var badge = new Border
                {
                    Background = aqiBrush, CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = data.Aqi.ToString(CultureInfo.InvariantCulture), FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
                            new TextBlock { Text = "AQI", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -3, 0, 0) }
                        }
                    }
                };
                airRow.Children.Add(badge);
                var aqiTxt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                aqiTxt.Children.Add(new TextBlock
                {
                    Text = LunarWeatherLogic.AqiLevel(data.Aqi, en), FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = aqiBrush,
                    TextWrapping = TextWrapping.Wrap
                });
                // Only the particulate values that are not NaN are listed, and the line is dropped
                // when neither is.
                var pmParts = new List<string>();
                if (!double.IsNaN(data.Pm25)) pmParts.Add("PM2.5 " + Num(data.Pm25) + " µg/m³");
                if (!double.IsNaN(data.Pm10)) pmParts.Add("PM10 " + Num(data.Pm10) + " µg/m³");
                if (pmParts.Count > 0)
                    aqiTxt.Children.Add(new TextBlock
                    {
                        Text = string.Join(" · ", pmParts),
                        FontSize = 11.5, Foreground = _p.Muted
                    });
                // An empty pollutant name suppresses the "main pollutant" line.
                var main = LunarWeatherLogic.PollutantName(data.AqiMain);
                if (main.Length > 0)
                    aqiTxt.Children.Add(new TextBlock
                    {
                        Text = L("Chất ô nhiễm chính: " + main, "Main pollutant: " + main),
                        FontSize = 11.5, Foreground = _p.Muted
                    });
                Grid.SetColumn(aqiTxt, 1);
                airRow.Children.Add(aqiTxt);
                air.Children.Add(airRow);
                air.Children.Add(new TextBlock
                {
                    Text = LunarWeatherLogic.AqiAdvice(data.Aqi, en),
                    FontSize = 11.5, Foreground = _p.Text, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                // The attribution depends on whether the AQI came from IQAir, which is checked by
                // exact string match.
                var fromAirNow = data.AqiSource == "IQAir";
                var station = data.AqiStation ?? "";
                air.Children.Add(new TextBlock
                {
                    Text = !fromAirNow
                        ? L("Nguồn: Open-Meteo (mô hình CAMS)", "Source: Open-Meteo (CAMS model)")
                        : data.AqiLocal > 0
                            ? L($"Ước tính tại chỗ bạn từ {data.AqiLocal} trạm IQAir gần nhất (gần nhất: {station}) · bụi PM: Open-Meteo", $"Estimated at your spot from the {data.AqiLocal} nearest IQAir stations (nearest: {station}) · PM: Open-Meteo")
                            : data.AqiCity
                                ? L("Nguồn: IQAir (cả thành phố " + station + ") · bụi PM: Open-Meteo", "Source: IQAir (city-wide " + station + ") · PM: Open-Meteo")
                                : L("Nguồn: IQAir (khu " + station + ") · bụi PM: Open-Meteo", "Source: IQAir (area " + station + ") · PM: Open-Meteo"),
                    FontSize = 10.5, Foreground = _p.Muted, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                // Nearby stations are shown only for IQAir data, even if the list is filled for
                // another source.
                var nearby = fromAirNow ? data.AqiNear : null;
                if (nearby is { Count: > 0 })
                {
                    var more = nearby.Count;
                    var toggle = new TextBlock
                    {
                        Text = _airNearOpen
                            ? L($"Ẩn trạm gần ({more}) ▴", $"Hide nearby stations ({more}) ▴")
                            : L($"Xem trạm gần ({more}) ▾", $"Nearby stations ({more}) ▾"),
                        FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = _p.Accent,
                        Cursor = Cursors.Hand, Margin = new Thickness(0, 5, 0, 0)
                    };
                    // The open/closed state lives in `_airNearOpen`, so it survives the rebuild
                    // that this click triggers.
                    toggle.MouseLeftButtonUp += (_, e) => { e.Handled = true; _airNearOpen = !_airNearOpen; RenderSide(); };
                    air.Children.Add(toggle);
                    if (_airNearOpen)
                        foreach (var s in nearby)
                        {
                            var srow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                            srow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                            srow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                            var chip = new Border
                            {
                                Background = AqiBrush(s.Aqi), CornerRadius = new CornerRadius(5),
                                Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 8, 0), MinWidth = 34,
                                VerticalAlignment = VerticalAlignment.Center,
                                Child = new TextBlock
                                {
                                    Text = s.Aqi.ToString(CultureInfo.InvariantCulture), FontSize = 11.5, FontWeight = FontWeights.Bold,
                                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center
                                }
                            };
                            srow.Children.Add(chip);
                            // Distance uses one optional decimal (2.46 shows as "2.5"), and it is
                            // blank when unknown.
                            var km = double.IsNaN(s.Km) ? "" : s.Km.ToString("0.#", CultureInfo.InvariantCulture);
                            // The measurement time is converted to local time before it is shown
                            // as HH:mm.
                            var whenM = s.Ts.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
                            var label = new TextBlock
                            {
                                Text = L(s.Name + " · cách " + km + " km · đo lúc " + whenM,
                                    s.Name + " · " + km + " km away · measured " + whenM),
                                FontSize = 11, Foreground = _p.Text, TextWrapping = TextWrapping.Wrap,
                                VerticalAlignment = VerticalAlignment.Center
                            };
                            Grid.SetColumn(label, 1);
                            srow.Children.Add(label);
                            air.Children.Add(srow);
                        }
                }
                // The card border takes the AQI colour, so `AqiBrush` must return a
                // `SolidColorBrush` for this cast to succeed.
                _colC.Children.Add(SideCard(((SolidColorBrush)aqiBrush).Color, air, 8));
            }
        }
    }

    /// <summary>
    /// Sunday is "CN", and other days are "T" plus the enum value plus one, so Monday (1) gives
    /// "T2" and Saturday (6) gives "T7".
    /// </summary>
    private static string ShortVi(DayOfWeek d) =>
        d == DayOfWeek.Sunday ? "CN" : "T" + ((int)d + 1).ToString(CultureInfo.InvariantCulture);
}
