/*
 * Builds and places a borderless, topmost popup window that shows a live clock, a weather line, a
 * day-detail panel, a month grid and tool links. The constructor sets the window chrome, builds
 * the visual tree once with BuildShell, renders it, and hooks the key, deactivation, closing,
 * weather and timer events. ShowNear and ShowAtClockRect first show the window parked far
 * off-screen so it can be measured. They then work out its spot on the right monitor through
 * TrayPopupPlacement and move it there, between BeginShow and EndShow. Closing is turned into
 * hiding so the instance is reused, and a one-second timer keeps the clock and today's date
 * current.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lunar;
using Thickness = System.Windows.Thickness;

namespace SysInfoWpf.Services;

/// <summary>
/// Cửa sổ bật lên — hiện lịch âm Việt Nam.
/// </summary>
internal sealed partial class LunarCalendarWindow : Window
{
    private readonly TextBlock _title = new();
    private readonly TextBlock _sub = new();
    private readonly UniformGrid7 _grid = new();
    private readonly Grid _detail = new();
    private readonly TextBlock _clock = new();   // đồng hồ trực tiếp
    private readonly TextBlock _clockDate = new();
    private readonly TextBlock _clockSec = new(); // giây — mờ, nhỏ (như app Đồng hồ)
    private readonly TextBlock _hourName = new();
    private readonly TextBlock _hourCanChi = new(); private readonly TextBlock _hourTag = new();
    private readonly Border _hourTagBox = new();
    private readonly TextBlock _weather = new();
    /// <summary>
    /// Starts at -1, a value no clock hour (0–23) ever takes.
    /// </summary>
    private int _clockHour = -1;
    /// <summary>
    /// Holds the three 378-wide columns _colA, _colB and _colC, which SetWide arranges either
    /// stacked or side by side.
    /// </summary>
    private readonly Grid _cols = new();
    private readonly StackPanel _colA = new();
    private readonly StackPanel _colB = new();
    private readonly DockPanel _monthHead = new();
    private readonly StackPanel _colC = new();
    private DateTime _nextFor = DateTime.MinValue;

    private LunarCalendarWindow(bool light)
    {
        _light = light;
        _p = MakePalette(light);
        _today = DateTime.Today;
        _selected = _today;
        // The shown month is always kept as day 1 of its month.
        _month = new DateTime(_today.Year, _today.Month, 1);

        Title = L("Lịch âm", "Lunar calendar");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // With SizeToContent the window follows its content, so any growth of the detail or grid
        // raises SizeChanged below.
        SizeToContent = SizeToContent.WidthAndHeight;

        // Khi nội dung cao thêm, giữ mép dưới đứng yên; tràn vùng làm việc thì căn lại.
        SizeChanged += (s, e) =>
        {
            // Growth is measured in DIPs: content going from 600 to 640 tall gives grow = 40, and
            // Top moves up by 40 so the bottom edge stays put.
            double grow = e.NewSize.Height - e.PreviousSize.Height;
            if (_refitting)
                return;
            // Top > -10000 skips the -20000 parking spot used while showing, and
            // PreviousSize.Height > 0 skips the first layout pass.
            if (IsVisible && Top > -10000 && e.PreviousSize.Height > 0 && grow > 0)
                Top -= grow;
            // _refitPending collapses a burst of size changes into one queued EnsureInWork call at
            // Background priority, which runs after layout has settled.
            if (!_refitPending && IsVisible && Top > -10000 && _work.Height > 0 && Overflows())
            {
                _refitPending = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _refitPending = false;
                    EnsureInWork(true);
                }));
            }
        };

        // A comma-separated fallback list: WPF uses the first of these families that is installed.
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Tahoma");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Content = BuildShell();
        // Render is called only after Content holds the finished tree from BuildShell.
        Render();

        PreviewKeyDown += OnKey;
        Deactivated += (s, e) =>
        {
            // A deactivation within 600 ms of _activatedAt is ignored. Any later loss of focus
            // hides the popup.
            if ((DateTime.Now - _activatedAt).TotalMilliseconds < 600)
                return;
            HideNow();
        };
        Closing += (s, e) =>
        {
            // Closing is cancelled and turned into a hide unless _dispose is set or the dispatcher
            // is shutting down. That way the same window is kept and shown again.
            if (!_dispose && !Dispatcher.HasShutdownStarted)
            {
                e.Cancel = true;
                HideNow();
            }
        };

        // The weather event is static, so the handler moves onto this window's dispatcher with
        // BeginInvoke. While hidden it only resets _wxDay to DateTime.MinValue and does not
        // render.
        Action onWeather = () =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible)
                {
                    _wxDay = DateTime.MinValue;
                    return;
                }
                RenderWeather();
                RenderSide();
            }));
        };
        LunarWeatherService.Updated += onWeather;
        Closed += (s, e) =>
        {
            // Unsubscribing on Closed matters because a static event keeps a reference to this
            // handler, and through it to the window.
            LunarWeatherService.Updated -= onWeather;
            _timer.Stop();
            // The static references are cleared only when they still point at this instance, so a
            // newer window stored there is left alone.
            if (_open == this)
                _open = null;
            if (_inst == this)
                _inst = null;
        };

        // The timer is created here but not started. Closed stops it. Each tick first checks for a
        // date change and then redraws the clock.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (s, e) =>
        {
            CheckToday();
            RenderClock();
        };

        // The window starts fully transparent, and its content is shifted 8 DIP down through
        // _slide, its RenderTransform.
        Opacity = 0;
        _slide = new TranslateTransform(0, 8);
        ((FrameworkElement)Content).RenderTransform = _slide;
    }

    private void ShowNear(FrameworkElement anchor)
    {
        BeginShow();
        // Parking at -20000 lets Show create the handle and lay out the content, so ActualWidth
        // and ActualHeight are real before placement, without appearing on screen.
        Left = -20000;
        Top = -20000;
        Show();
        try
        {
            // An anchor with no PresentationSource is not in a shown visual tree and can't be
            // converted to screen points, so the cursor position stands in as a zero-size anchor.
            bool hasAnchor = anchor != null && PresentationSource.FromVisual(anchor) != null;
            Point topLeft = hasAnchor ? anchor.PointToScreen(new Point(0, 0)) : CursorPx();
            Point bottomRight = hasAnchor
                ? anchor.PointToScreen(new Point(anchor.ActualWidth, anchor.ActualHeight))
                : topLeft;
            // The anchor's centre in screen pixels picks the monitor. OnMonitor returns that
            // monitor's work area and the matrix that turns pixels into DIPs.
            var center = new Point((topLeft.X + bottomRight.X) / 2, (topLeft.Y + bottomRight.Y) / 2);

            Rect work = OnMonitor(center, out Matrix toDip);
            // FitTo runs before ActualWidth and ActualHeight are read, so placement uses the size
            // fitted to this work area.
            FitTo(work);
            Box anchorBox = ToBox(new Rect(toDip.Transform(topLeft), toDip.Transform(bottomRight)));
            Box workBox = ToBox(work);
            var (left, top) = TrayPopupPlacement.Place(anchorBox, workBox, ActualWidth, ActualHeight,
                TrayPopupPlacement.EdgeFromAnchor(anchorBox, workBox), 12, 8, false);
            Left = left;
            Top = top;
        }
        catch (Exception ex)
        {
            // A placement failure is only logged, and showing goes on with EndShow and activation.
            Diag.Silent("LunarCalendarWindow.Place", ex);
        }
        EndShow();

        Activate();
        try
        {
            // Activate alone may not bring a popup to the front, so the native foreground call
            // follows. Any failure there is ignored.
            SetForegroundWindow(new WindowInteropHelper(this).Handle);
        }
        catch (Exception)
        {
        }
        Focus();
    }

    private void ShowAtClockRect(Rect clockPx, bool activate = true)
    {
        BeginShow();
        Left = -20000;
        Top = -20000;
        // ShowActivated is switched only for this Show call and put back to true, so later shows
        // activate again.
        ShowActivated = activate;
        Show();
        ShowActivated = true;
        try
        {
            // A clock rect counts only if it is non-empty with positive width. Otherwise the
            // cursor position picks the monitor.
            bool hasClock = !clockPx.IsEmpty && clockPx.Width > 0;
            Point center = hasClock
                ? new Point(clockPx.X + clockPx.Width / 2, clockPx.Y + clockPx.Height / 2)
                : CursorPx();

            Rect work = OnMonitor(center, out Matrix toDip);
            FitTo(work);
            Box workBox = ToBox(work);

            TaskbarEdge edge = TaskbarDock.GetEdge();
            // Without a clock rect the anchor is the zero-size corner of the work area nearest the
            // taskbar. For a bottom taskbar and a work area ending at (1920, 1040), the anchor is
            // (1920, 1040).
            var anchor = new Rect(edge == TaskbarEdge.Left ? work.Left : work.Right,
                                  edge == TaskbarEdge.Top ? work.Top : work.Bottom, 0, 0);
            if (hasClock)
            {
                anchor = new Rect(toDip.Transform(clockPx.TopLeft), toDip.Transform(clockPx.BottomRight));
                // With a clock rect, the edge is worked out from where the clock sits relative to
                // the work area, not from TaskbarDock.
                edge = TrayPopupPlacement.EdgeFromAnchor(ToBox(anchor), workBox);
            }
            if (hasClock && (edge == TaskbarEdge.Bottom || edge == TaskbarEdge.Top))
                anchor.Offset(10, 0);

            var (left, top) = TrayPopupPlacement.Place(ToBox(anchor), workBox, ActualWidth, ActualHeight, edge, -6, -10, true);
            // For a horizontal taskbar the computed left is replaced, so the popup's right edge
            // sits 10 DIP past the work area's right. With Right 1920 and width 420, left becomes
            // 1510.
            if (edge == TaskbarEdge.Bottom || edge == TaskbarEdge.Top)
                left = work.Right - ActualWidth + 10;

            // Left and Top are kept no more than 4 DIP beyond the work area's top-left corner.
            Left = Math.Max(work.Left - 4, left);
            Top = Math.Max(work.Top - 4, top);
        }
        catch (Exception ex)
        {
            Diag.Silent("LunarCalendarWindow.PlaceClock", ex);
        }
        EndShow();

        // A show without activation stops here, so it takes no focus and does not become the
        // foreground window.
        if (!activate)
            return;
        Activate();
        try
        {
            SetForegroundWindow(new WindowInteropHelper(this).Handle);
        }
        catch (Exception)
        {
        }
        Focus();
    }

    private void CheckToday()
    {
        // Runs on every timer tick, but does work only once the calendar date has changed.
        if (DateTime.Today == _today)
            return;
        // Only a selection that was on today follows the date. Selected Jan 31, midnight moves
        // both the selection and _month to Feb 1. Any other selection stays, and only _today and
        // the render change.
        bool wasToday = _selected == _today;
        _today = DateTime.Today;
        if (wasToday)
        {
            _selected = _today;
            _month = new DateTime(_today.Year, _today.Month, 1);
        }
        Render();
    }

    private UIElement BuildShell()
    {
        // One shared width for all three columns keeps their content the same width in both the
        // stacked and the wide layout.
        _colA.Width = _colB.Width = _colC.Width = 378;
        _cols.Margin = new Thickness(14, 12, 14, 12);
        // Three auto columns and three auto rows cover both layouts. SetWide uses either the
        // columns (wide) or the rows (stacked), and _colA always stays in cell 0,0.
        for (int i = 0; i < 3; i++)
        {
            _cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _cols.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        _cols.Children.Add(_colA);
        _cols.Children.Add(_colB);
        _cols.Children.Add(_colC);
        SetWide(false);

        // Hộp đồng hồ
        var display = new FontFamily("Segoe UI Variable Display, Segoe UI");
        _clock.FontSize = 40;
        _clock.FontWeight = FontWeights.SemiBold;
        _clock.Foreground = _p.Lunar;
        _clock.FontFamily = display;
        _clockSec.FontSize = 20;
        _clockSec.FontWeight = FontWeights.SemiBold;
        _clockSec.Foreground = _p.Lunar;
        _clockSec.Opacity = 0.6;
        _clockSec.FontFamily = display;
        _clockSec.Margin = new Thickness(2, 0, 0, 7);
        _clockSec.VerticalAlignment = VerticalAlignment.Bottom;
        // Tabular numerals give every digit the same width, so the clock text does not shift as
        // the seconds change.
        Typography.SetNumeralAlignment(_clock, FontNumeralAlignment.Tabular);
        Typography.SetNumeralAlignment(_clockSec, FontNumeralAlignment.Tabular);

        var clockRow = new StackPanel { Orientation = Orientation.Horizontal };
        clockRow.Children.Add(_clock);
        clockRow.Children.Add(_clockSec);

        _clockDate.FontSize = 12.5;
        _clockDate.Foreground = _p.Text;
        _clockDate.FontWeight = FontWeights.SemiBold;
        _clockDate.Margin = new Thickness(1, -2, 0, 0);
        _clockDate.TextTrimming = TextTrimming.CharacterEllipsis;

        _hourName.FontSize = 15;
        _hourName.FontWeight = FontWeights.Bold;
        _hourName.Foreground = _p.Lunar;
        _hourName.HorizontalAlignment = HorizontalAlignment.Right;
        _hourCanChi.FontSize = 11.5;
        _hourCanChi.Foreground = _p.Muted;
        _hourCanChi.HorizontalAlignment = HorizontalAlignment.Right;
        _hourTag.FontSize = 11;
        _hourTag.FontWeight = FontWeights.SemiBold;
        _hourTagBox.CornerRadius = new CornerRadius(8);
        _hourTagBox.Padding = new Thickness(7, 1, 7, 2);
        _hourTagBox.Margin = new Thickness(0, 3, 0, 0);
        _hourTagBox.HorizontalAlignment = HorizontalAlignment.Right;
        _hourTagBox.Child = _hourTag;

        var hourStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        hourStack.Children.Add(_hourName);
        hourStack.Children.Add(_hourCanChi);
        hourStack.Children.Add(_hourTagBox);

        var clockGrid = new Grid();
        // Column 0 stretches and holds the clock and date. Column 1 sizes to the hour stack placed
        // to the right of the first two rows.
        clockGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        clockGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        clockGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        clockGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        clockGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        clockGrid.Children.Add(clockRow);

        _weather.FontSize = 12;
        _weather.Foreground = _p.Text;
        _weather.Margin = new Thickness(1, 3, 0, 0);
        _weather.TextTrimming = TextTrimming.CharacterEllipsis;
        _weather.Cursor = Cursors.Hand;
        ToolTipService.SetShowDuration(_weather, 60000);
        // Marking left-button-down as handled keeps the press from reaching the clock card's drag
        // handler, so a click on the weather line opens its menu instead of moving the window.
        _weather.MouseLeftButtonDown += (s, e) => e.Handled = true;
        _weather.MouseLeftButtonUp += OnWeatherClick;
        Grid.SetRow(_weather, 2);
        Grid.SetColumnSpan(_weather, 2);
        clockGrid.Children.Add(_weather);

        Grid.SetRow(_clockDate, 1);
        clockGrid.Children.Add(_clockDate);

        Grid.SetColumn(hourStack, 1);
        Grid.SetRowSpan(hourStack, 2);
        clockGrid.Children.Add(hourStack);

        var clockCard = new Border
        {
            Background = _p.ClockBg,
            BorderBrush = _p.ClockBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 4, 12, 9),
            Margin = new Thickness(0, 0, 0, 10),
            Child = clockGrid,
            Cursor = Cursors.SizeAll,
            ToolTip = L("Giữ chuột để kéo lịch đi chỗ khác", "Hold and drag to move the calendar"),
        };
        clockCard.MouseLeftButtonDown += OnClockMouseDown;
        clockCard.MouseRightButtonUp += OnClockRightUp;
        _colA.Children.Add(clockCard);
        RenderClock();
        RenderWeather();

        // The detail panel has a fixed 400 height and clips its content, so a longer day detail
        // does not resize the window. Row 1 takes whatever height row 0 leaves.
        _detail.Height = 400;
        _detail.ClipToBounds = true;
        _detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _detail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _colA.Children.Add(_detail);

        // Hàng tháng: tiêu đề bên trái, ‹ Hôm nay › bên phải
        _monthHead.Margin = new Thickness(0, 12, 0, 0);
        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A width of 30 makes fixed-size arrow buttons. Width 0 makes a padded text button (see
        // MakeButton).
        nav.Children.Add(MakeButton("‹", L("Tháng trước (PageUp)", "Previous month (PageUp)"), PrevMonth, 30));
        nav.Children.Add(MakeButton(L("Hôm nay", "Today"), L("Về hôm nay (Home)", "Back to today (Home)"), GoToday, 0));
        nav.Children.Add(MakeButton("›", L("Tháng sau (PageDown)", "Next month (PageDown)"), NextMonth, 30));
        // The nav is added before the title and docked right, so the title fills the remaining
        // space and trims with an ellipsis.
        DockPanel.SetDock(nav, Dock.Right);
        _monthHead.Children.Add(nav);

        _title.FontSize = 16;
        _title.FontWeight = FontWeights.SemiBold;
        _title.Foreground = _p.Text;
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _monthHead.Children.Add(_title);
        _colB.Children.Add(_monthHead);

        _sub.FontSize = 12;
        _sub.Foreground = _p.Lunar;
        _sub.Margin = new Thickness(0, 1, 0, 8);
        _sub.TextTrimming = TextTrimming.CharacterEllipsis;
        _colB.Children.Add(_sub);

        // Tên thứ trong tuần
        var weekHead = new UniformGrid7();
        // Weekday headers run Monday first, so index 6 is Sunday and gets the Sunday brush.
        string[] viDays = { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
        string[] enDays = { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" };
        for (int i = 0; i < 7; i++)
        {
            weekHead.Children.Add(new TextBlock
            {
                Text = En ? enDays[i] : viDays[i],
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                Foreground = i == 6 ? _p.Sunday : _p.Muted,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }
        _colB.Children.Add(weekHead);

        _grid.MouseWheel += OnGridWheel;
        _grid.MouseLeave += OnGridLeave;
        _colB.Children.Add(_grid);

        // Chú thích
        var legend = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        legend.Children.Add(LegendItem(new Ellipse { Width = 6, Height = 6, Fill = _p.Good }, L("Ngày hoàng đạo", "Auspicious day")));
        legend.Children.Add(LegendItem(new TextBlock { Text = "1/10", FontSize = 10, Foreground = _p.Special, FontWeight = FontWeights.SemiBold }, L("Mùng 1, Rằm", "1st, 15th")));
        legend.Children.Add(LegendItem(new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(3),
            BorderBrush = _p.Holiday,
            BorderThickness = new Thickness(1),
        }, L("Ngày lễ", "Holiday")));
        legend.Children.Add(LegendItem(new Ellipse { Width = 6, Height = 6, Fill = _p.Mine }, L("Ngày nhắc", "Reminder")));
        _colB.Children.Add(legend);

        // Công cụ
        var tools = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        AddTool(tools, L("🔔 Nhắc ngày giỗ, sinh nhật", "🔔 Reminders"), LunarToolsWindow.Tab.Reminders);
        AddTool(tools, L("💚 Nhắc nhở, sức khỏe", "💚 Health"), LunarToolsWindow.Tab.Health);
        AddTool(tools, L("⇄ Đổi ngày", "⇄ Convert"), LunarToolsWindow.Tab.Convert);
        AddTool(tools, L("☯ Xem tuổi", "☯ Age"), LunarToolsWindow.Tab.Age);
        AddTool(tools, L("★ Ngày tốt", "★ Good days"), LunarToolsWindow.Tab.GoodDays);
        _colB.Children.Add(tools);

        // Chân: múi giờ + cài đặt ngày giờ
        string tzTip = L("Giờ Việt Nam UTC+7 (trước 1968: UTC+8) · tính ngay trên máy, không cần mạng",
                         "Vietnam time UTC+7 (UTC+8 before 1968) · computed offline");
        // With LastChildFill off, the settings link keeps its natural size on the left instead of
        // stretching across the footer.
        var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = false };
        var tz = new TextBlock
        {
            Text = "UTC+7",
            FontSize = 11,
            Foreground = _p.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tzTip,
        };
        DockPanel.SetDock(tz, Dock.Right);
        footer.Children.Add(tz);
        TextBlock settings = MakeLink(L("Cài đặt ngày và giờ", "Date & time settings"), "ms-settings:dateandtime", 12);
        settings.ToolTip = tzTip;
        footer.Children.Add(settings);
        _colB.Children.Add(footer);

        _colB.Children.Add(AuthorCard());

        // The 10 DIP margin inside the transparent window leaves room for the drop shadow, which
        // would otherwise be cut off at the window's edge.
        var shell = new Border
        {
            Background = _p.Bg,
            BorderBrush = _p.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(10),
            Child = _cols,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.35, Color = Colors.Black },
        };
        return shell;
    }

    private void SetWide(bool wide)
    {
        _wide = wide;
        // Wide puts B and C in row 0, columns 1 and 2, each with a 20 DIP left gap. Stacked puts
        // them in column 0, rows 1 and 2, with C 14 DIP below B and the month header 12 DIP down.
        Grid.SetRow(_colB, wide ? 0 : 1);
        Grid.SetColumn(_colB, wide ? 1 : 0);
        _colB.Margin = new Thickness(wide ? 20 : 0, 0, 0, 0);
        Grid.SetRow(_colC, wide ? 0 : 2);
        Grid.SetColumn(_colC, wide ? 2 : 0);
        _colC.Margin = new Thickness(wide ? 20 : 0, wide ? 0 : 14, 0, 0);
        _monthHead.Margin = new Thickness(0, wide ? 0 : 12, 0, 0);
        // Measure is invalidated on the grid and on its parent border, so SizeToContent picks up
        // the new layout size.
        _cols.InvalidateMeasure();
        (_cols.Parent as UIElement)?.InvalidateMeasure();
    }

    private Border MakeButton(string text, string tip, Action act, double width)
    {
        // width > 0 gives a fixed minimum width with no side padding and a 17 pt glyph. width 0
        // gives 10 DIP side padding around 12.5 pt text.
        var b = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(width > 0 ? 0 : 10, 3, width > 0 ? 0 : 10, 4),
            Margin = new Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            MinWidth = width,
            Child = new TextBlock
            {
                Text = text,
                FontSize = width > 0 ? 17 : 12.5,
                Foreground = _p.Text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        b.MouseEnter += (s, e) => b.Background = _p.Hover;
        b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonUp += (s, e) =>
        {
            // An exception from the action is logged and the click is still marked handled, so it
            // never reaches parent handlers.
            try
            {
                act();
            }
            catch (Exception ex)
            {
                Diag.Silent("LunarCalendarWindow.Button", ex);
            }
            e.Handled = true;
        };
        return b;
    }

    private void PrevMonth() => ShiftMonth(-1);

    private void NextMonth() => ShiftMonth(1);

    // The wheel over the month grid pages months: up is the previous month, down the next.
    private void OnGridWheel(object sender, MouseWheelEventArgs e)
    {
        // The sign of Delta decides the direction: one month per wheel event, however large the
        // delta.
        ShiftMonth(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    // Leaving the grid drops the hover preview, so the detail shows the selected day again.
    private void OnGridLeave(object sender, MouseEventArgs e) => ShowDetailFor(null);

    // A tool link under the month grid: hides the calendar, then opens the tools window on its tab.
    private void AddTool(WrapPanel panel, string text, LunarToolsWindow.Tab tab)
    {
        // The label also serves as the tooltip. Hiding runs before the tools window opens, so the
        // calendar does not stay topmost over it.
        var b = MakeButton(text, text, () => { HideNow(); LunarToolsWindow.Open(tab); }, 0);
        // Right and bottom margins space the wrapped buttons without adding a gap before the first
        // one.
        b.Margin = new Thickness(0, 0, 4, 4);
        panel.Children.Add(b);
    }

    // The weather line's tooltip says "click to change province": the click opens the weather menu.
    private void OnWeatherClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ShowWeatherMenu(_weather);
    }

    // Holding the clock card drags the whole calendar window.
    private void OnClockMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so other button states are skipped, and
        // any exception is logged.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        try { DragMove(); }
        catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Drag", ex); }
        e.Handled = true;
    }

    // Right-clicking the clock card opens the weather menu (anchored at the weather line, or at
    // the date when the weather line is hidden).
    private void OnClockRightUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ShowWeatherMenu();
    }
}
