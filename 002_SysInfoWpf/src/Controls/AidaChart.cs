using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls;

public sealed class AidaChart : FrameworkElement
{
    // Giống AIDA64 Sensor Monitor mini-graph — luôn bám Windows Dark/Light qua ThemeManager.
    private static readonly Color[] PaletteDark =
    {
        Color.FromRgb(56,189,248),  Color.FromRgb(16,185,129), Color.FromRgb(245,158,11),
        Color.FromRgb(244,114,182), Color.FromRgb(168,85,247), Color.FromRgb(34,211,238),
        Color.FromRgb(251,146,60),  Color.FromRgb(163,230,53), Color.FromRgb(129,140,248),
        Color.FromRgb(148,163,184)
    };
    private static readonly Color[] PaletteLight =
    {
        Color.FromRgb(2,132,199),   Color.FromRgb(5,150,105),  Color.FromRgb(217,119,6),
        Color.FromRgb(219,39,119),  Color.FromRgb(147,51,234), Color.FromRgb(8,145,178),
        Color.FromRgb(234,88,12),   Color.FromRgb(101,163,13), Color.FromRgb(79,70,229),
        Color.FromRgb(100,116,139)
    };

    /// <summary>Bảng màu theo theme hiện tại (gọi ở thời điểm thêm chuỗi).</summary>
    public static Color[] Palette => ThemeManager.IsDark ? PaletteDark : PaletteLight;

    /// <summary>YMin mặc định 0 (thang tĩnh 0..100).</summary>
    public double YMin { get; set; }                        // thang Y dưới (mặc định 0)
    public double YMax { get; set; } = 100;
    /// <summary>Thang Y tự điều chỉnh theo dữ liệu đang lưu: nếu đỉnh trong chuỗi
    /// vượt <see cref="YMax"/>, thang sẽ giãn lên (làm tròn lên bội 20). Thang không bao giờ
    /// thấp hơn YMax. Mặc định false (thang cố định theo YMax).</summary>
    public bool AutoMax { get; set; }
    /// <summary>Hiện toàn bộ lịch sử (kéo dài cửa sổ và tự scale khi cần) thay vì cửa sổ
    /// cuộn <see cref="MaxPoints"/> điểm cố định. Bật ở tab biểu đồ (AIDA64 "show all").</summary>
    public bool ShowAll { get; set; }
    public string Unit { get; set; } = "";
    public int MaxPoints { get; set; } = 240;               // cửa sổ hiển thị
    public int HistoryPoints { get; set; } = 7200;          // lưu tối đa (~60 phút ở 0.5 s)
    public double WarmFrom { get; set; } = 70;              // đổi màu decor ấm
    public double HotFrom { get; set; } = 85;               // đổi màu decor nóng
    /// <summary>Vẽ ba dải màu phân tầng (bình thường / ấm / nóng) theo WarmFrom và HotFrom
    /// thay cho vùng hotspot đơn.</summary>
    public bool ColorBands { get; set; }
    public string MarkLabel { get; set; } = "";             // nhãn chú thích dấu sự kiện
    public string ValueFormat { get; set; } = "F0";         // định dạng giá trị cuối đường
    public double SecondsPerPoint { get; set; } = 0.5;      // để dựng nhãn trục X
    /// <summary>Đường ngưỡng cảnh báo (nét đứt hổ phách). NaN = không vẽ.</summary>
    public double WarnLine { get; set; } = double.NaN;
    /// <summary>Đường ngưỡng 'nóng' (nét đứt đỏ + vùng hotspot). NaN = không vẽ.</summary>
    public double HotLine { get; set; } = double.NaN;
    /// <summary>Dải cảnh báo nhấp nháy ở trên cùng; nhấp nháy tự chạy nhịp 500 ms.</summary>
    public bool AlertActive { get => _alert; set { if (_alert == value) return; _alert = value; SyncBlink(); InvalidateVisual(); } }
    public string AlertText { get; set; } = "CPU quá nhiệt - đang hạ xung";

    // Bút/cọ cố định: tạo một lần ở static ctor và freeze (không tạo Brush/Pen mỗi khung hình).
    private static readonly Pen WhitePen = MakePen(Brushes.White, 1.6);
    private static readonly DashStyle Dash = new DashStyle(new[] { 4.0, 3.0 }, 0);
    private static readonly Pen WarnPen = MakePen(Fz(Color.FromArgb(170, 245, 158, 11)), 1, Dash);
    private static readonly Pen HotPen = MakePen(Fz(Color.FromArgb(192, 239, 68, 68)), 1, Dash);

    // Màu nền/khung/chữ/lưới: nay PHỤ THUỘC theme (BuildTheme). Brush/Pen giữ field
    // không-readonly, rebuild khi ThemeManager phát Changed.
    private static Color Bg;
    private static Brush BgBrush, TextBrush, TextDim, DarkText, HotZone;
    private static Pen GridPen, GridMajorPen, FramePen, FrameAlertPen;
    private static readonly Typeface UiFace = new Typeface(new FontFamily("Segoe UI, Tahoma, Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface UiBold = new Typeface(new FontFamily("Segoe UI, Tahoma, Arial"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Mono = new Typeface(new FontFamily("Segoe UI, Tahoma, Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface MonoBold = new Typeface(new FontFamily("Segoe UI, Tahoma, Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    private static Brush Fz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen MakePen(Brush b, double t, DashStyle dash = null)
    {
        var p = new Pen(b, t);
        if (dash != null) p.DashStyle = dash;
        p.StartLineCap = p.EndLineCap = PenLineCap.Round;
        p.LineJoin = PenLineJoin.Round;
        p.Freeze();
        return p;
    }
    private static void BuildTheme()
    {
        bool d = ThemeManager.IsDark;
        Bg       = d ? Color.FromRgb(12, 13, 18) : Color.FromRgb(255, 255, 255);
        BgBrush  = Fz(Bg);
        TextBrush = Fz(d ? Color.FromRgb(148, 163, 184) : Color.FromRgb(71, 85, 105));
        TextDim   = Fz(d ? Color.FromRgb(100, 116, 139) : Color.FromRgb(100, 116, 139));
        DarkText  = Fz(d ? Color.FromRgb(12, 13, 18) : Colors.White);
        HotZone  = Fz(Color.FromArgb(d ? (byte)22 : (byte)20, 239, 68, 68));
        GridPen     = MakePen(Fz(d ? Color.FromRgb(30, 34, 48) : Color.FromRgb(236, 239, 245)), 1);
        GridMajorPen = MakePen(Fz(d ? Color.FromRgb(39, 44, 64) : Color.FromRgb(217, 223, 234)), 1);
        FramePen    = MakePen(Fz(d ? Color.FromRgb(42, 47, 66) : Color.FromRgb(195, 203, 219)), 1);
        FrameAlertPen = MakePen(Fz(Color.FromRgb(239, 68, 68)), 1.5);
    }
    static AidaChart() { BuildTheme(); }

    /// <summary>Lưới cố định 20×8 ô như mini-graph.</summary>
    private const int Cols = 20, Rows = 8;

    private StreamGeometry _gridGeo;
    private StreamGeometry _gridMajorGeo;
    private Rect _gridRect;

    private static readonly List<WeakReference<AidaChart>> Live = new();
    private static bool _hooked;
    private static readonly ConcurrentDictionary<string, string> EnCache = new();

    /// <summary>Khi Windows đổi Dark/Light, mỗi chart cũ hoán màu chuỗi (palette cùng
    /// thứ tự 10 mục) rồi vẽ lại — đồng bộ với tab mới tạo, không xếp chồng màu.</summary>
    private static void OnThemeChanged()
    {
        // When Changed fires, IsDark already holds the new theme, so the palette the series were
        // coloured from is the opposite one. Both palettes must keep the same length and order,
        // because a colour is swapped by its index.
        var oldP = ThemeManager.IsDark ? PaletteLight : PaletteDark;
        var newP = Palette;
        BuildTheme();
        // Walk backwards so that RemoveAt on a collected chart does not skip the next entry.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            if (!Live[i].TryGetTarget(out var c)) { Live.RemoveAt(i); continue; }
            foreach (var s in c._series)
            {
                // A colour that is not found in the old palette is left as it is, so only
                // palette-assigned colours follow the theme.
                int k = Array.IndexOf(oldP, s.Color);
                if (k >= 0) s.Color = newP[k];
            }
            c.InvalidateVisual();
        }
    }

    private readonly List<ChartSeries> _series = new();
    public IReadOnlyList<ChartSeries> Series => _series;

    public AidaChart()
    {
        // The handler is static and serves every live chart, so it is subscribed only once for the
        // whole process.
        if (!_hooked)
        {
            _hooked = true;
            ThemeManager.Changed += OnThemeChanged;
        }
        // This is a weak reference, so the static list does not keep a discarded chart alive. Dead
        // entries are pruned on the next theme change.
        Live.Add(new WeakReference<AidaChart>(this));
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        // If AlertActive was set before the control was loaded, the timer only starts here.
        Loaded += (s, e) => SyncBlink();
        Unloaded += (s, e) => _blink?.Stop();
    }

    public ChartSeries GetOrAdd(string name, out bool created)
    {
        // The lookup is by name, so adding under an existing name appends to that series and does
        // not create a new one.
        var s = _series.FirstOrDefault(x => x.Name == name);
        created = false;
        if (s != null) return s;
        // Colours cycle through the palette by series count, so the 11th series reuses the first
        // colour.
        s = new ChartSeries { Name = name, Color = Palette[_series.Count % Palette.Length] };
        _series.Add(s);
        created = true;
        return s;
    }

    public void Add(string name, double v, out bool created)
    {
        var s = GetOrAdd(name, out created);
        s.Values.Add(v);
        // Stored history is bounded by the larger of the two limits, and the oldest samples are
        // dropped first. With the defaults, a 7201st sample removes one from the front.
        int cap = Math.Max(MaxPoints, HistoryPoints);
        if (s.Values.Count > cap) s.Values.RemoveRange(0, s.Values.Count - cap);
    }

    // Đánh dấu sự kiện theo từng mẫu (true = có sự kiện).
    private readonly List<bool> _marks = new();

    private bool _blinkOn = true;        // pha sáng/tắt của chữ nhấp nháy (Pulse)
    private bool _alert;
    private DispatcherTimer _blink;      // chạy CHỈ chừng nào dải nhấp nháy hiển thị

    /// <summary>Chỉ tạo/chạy DispatcherTimer nhấp nháy khi cảnh báo bật và control đã nạp.</summary>
    private void SyncBlink()
    {
        // Stopping also resets the phase to on, so the next alert starts with the bright band.
        if (!_alert || !IsLoaded) { _blink?.Stop(); _blinkOn = true; return; }
        _blink ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Removing before adding keeps repeated SyncBlink calls from attaching duplicate Tick
        // handlers.
        _blink.Tick -= OnBlink;
        _blink.Tick += OnBlink;
        _blink.Start();
    }
    private void OnBlink(object s, EventArgs e)
    {
        _blinkOn = !_blinkOn;
        InvalidateVisual();
    }

    /// <summary>Thêm dấu cho mẫu hiện tại; giữ tối đa max(MaxPoints, HistoryPoints) mẫu.</summary>
    public void AddMark(bool on)
    {
        _marks.Add(on);
        int cap = Math.Max(MaxPoints, HistoryPoints);
        if (_marks.Count > cap) _marks.RemoveRange(0, _marks.Count - cap);
    }

    /// <summary>AIDA64 "Reset Measured Data": xoá lịch sử hiển thị + nhãn sự kiện,
    /// giữ nguyên chuỗi và màu gán. Gọi trên UI thread.</summary>
    public void ClearHistory()
    {
        foreach (var s in _series) s.Values.Clear();
        _marks.Clear();
        InvalidateVisual();
    }

    /// <summary>
    /// Unlike ClearHistory, this also drops the series, so colour assignment restarts from the
    /// first palette entry.
    /// </summary>
    public void Clear() { _series.Clear(); _marks.Clear(); InvalidateVisual(); }

    /// <summary>Số điểm cần vẽ: cửa sổ tĩnh MaxPoints, hoặc (ShowAll) kéo dài tới chuỗi
    /// dài nhất / số dấu sự kiện để không xén mất phần bắt đầu.</summary>
    private int WindowPoints()
    {
        // A minimum of 2 points keeps segStep finite.
        if (!ShowAll) return Math.Max(2, MaxPoints);
        int longest = (_series.Count == 0 ? 0 : _series.Max(x => x.Values.Count));
        // In ShowAll mode the window grows to the longest series or mark list, but never below
        // MaxPoints.
        return Math.Max(Math.Max(2, MaxPoints), Math.Max(longest, _marks.Count));
    }

    /// <summary>Nhãn khoảng thời gian trục X: "m:ss" dưới 1 giờ, "h:mm:ss" từ 1 giờ.</summary>
    private static string FmtSpan(int sec)
        => sec < 3600 ? (sec / 60) + ":" + (sec % 60).ToString("00")
                      : (sec / 3600) + ":" + ((sec % 3600) / 60).ToString("00") + ":" + (sec % 60).ToString("00");

    /// <summary>
    /// Under an unbounded layout, the control falls back to 300 by 150.
    /// </summary>
    protected override Size MeasureOverride(Size a)
        => new Size(double.IsInfinity(a.Width) ? 300 : a.Width, double.IsInfinity(a.Height) ? 150 : a.Height);

    // Nhãn trục: số nguyên kèm đơn vị. Đơn vị bắt đầu bằng chữ cái → cách một khoảng trắng;
    // còn lại (°C, %) viết liền sau số.
    private string AxisLabel(double v)
    {
        string u = Unit ?? "";
        // For example, a unit of "W" gives "5 W", while "°C" gives "50°C".
        string sep = u.Length > 0 && char.IsLetter(u[0]) ? " " : "";
        return v.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + sep + u;
    }

    private static string Tr(string text)
    {
        // Text is translated only in English mode, and only if it contains Vietnamese. The cache
        // is cleared once it holds more than 2000 entries, which bounds its memory.
        if (string.IsNullOrEmpty(text) || !LanguageManager.IsEnglish) return text ?? "";
        if (!LanguageManager.HasVietnamese(text)) return text;
        if (EnCache.Count > 2000) EnCache.Clear();
        return EnCache.GetOrAdd(text, s => LanguageManager.Translate(s, true));
    }
    private FormattedText Txt(string t, Brush b, double size = 11, Typeface face = null)
        => new FormattedText(Tr(t), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            face ?? Mono, size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Đặt lên pixel nửa-lẻ: mọi stroke 1 px thẳng hàng pixel thay vì rải 2
    /// pixel (nhờ đó khỏi cần tắt AA — lưới sắc nét như AIDA64, tốn ít CPU/GPU hơn).</summary>
    private static double Px(double v) => Math.Floor(v) + 0.5;

    private void AddSegments(StreamGeometryContext ctx, Point[] p, bool smooth, Rect plot, bool stroked)
    {
        int k = p.Length;
        if (!smooth)
        {
            for (int i = 1; i < k; i++)
            {
                // Draw a horizontal line at the previous value, then a vertical line to the new
                // one, which gives a step chart.
                ctx.LineTo(new Point(p[i].X, p[i - 1].Y), stroked, false);   // bậc thang từ đỉnh cột
                ctx.LineTo(p[i], stroked, false);
            }
            return;
        }
        for (int i = 0; i < k - 1; i++)
        {   // Catmull-Rom → cubic Bezier (hệ số 1/6), điểm điều khiển kẹp trong plot
            var p0 = p[Math.Max(i - 1, 0)];
            var p1 = p[i];
            var p2 = p[i + 1];
            var p3 = p[Math.Min(i + 2, k - 1)];
            // Only Y control points are clamped, so a curve overshooting a sharp step stays inside
            // the plot vertically.
            double cy1 = Math.Max(plot.Top, Math.Min(plot.Bottom, p1.Y + (p2.Y - p0.Y) / 6));
            double cy2 = Math.Max(plot.Top, Math.Min(plot.Bottom, p2.Y - (p3.Y - p1.Y) / 6));
            ctx.BezierTo(new Point(p1.X + (p2.X - p0.X) / 6, cy1),
                         new Point(p2.X - (p3.X - p1.X) / 6, cy2),
                         p2, stroked, true);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(BgBrush, null, new Rect(0, 0, w, h));

        double ymax = YMax;
        if (AutoMax)
        {
            // Đỉnh trong lịch sử đang lưu (chỉ series đang bật); nếu vượt YMax thì giãn
            // thang lên theo bội 20. Cả đường tín hiệu và dải/đường ngưỡng hot bên dưới
            // đều qua ymax nên ngưỡng cũng bám thang mới.
            double peak = (_series.Where(s => s.Visible && s.Values.Count > 0)
                                  .Select(s => s.Values.Max()).DefaultIfEmpty(YMax).Max());
            // The scale only grows, rounded up to a multiple of 20. For example, a peak of 137
            // gives ceil(6.85)*20 = 140, and it never drops below YMax. With no visible data the
            // peak defaults to YMax, which leaves the scale unchanged.
            if (peak > ymax) ymax = Math.Ceiling(peak / 20) * 20;
        }
        // The axis width depends on the width of the ymax label, so a change in scale can move
        // plot.Left and trigger a grid rebuild.
        double leftAxis = Math.Max(46, Txt(AxisLabel(ymax), TextBrush, 10.5).Width + 10);
        // This reserves 8 px at the top, 20 px at the bottom for X labels, and 68 px on the right
        // for value pills. Each size is floored at 10 px.
        var plot = new Rect(leftAxis, 8, Math.Max(10, w - leftAxis - 68), Math.Max(10, h - 8 - 20));
        // The floor of 1e-9 avoids dividing by zero when ymax equals YMin.
        double range = Math.Max(1e-9, ymax - YMin);
        // Values are clamped into [YMin, ymax]. For example, with YMin 0, ymax 100 and a plot 200
        // px high, 75 maps to plot.Bottom - 150.
        double YOf(double fp) => plot.Bottom - (Math.Max(YMin, Math.Min(ymax, fp)) - YMin) / range * plot.Height;

        // ---- Lưới cố định 20×8 vẽ bằng GEOMETRY đóng băng theo kích thước chart —
        // rebuild chỉ khi resize, không tạo lại mỗi 0.5 s.
        if (_gridGeo == null || _gridRect != plot)
        {
            var gGeo = new StreamGeometry();
            var mGeo = new StreamGeometry();
            using (var cx = gGeo.Open()) using (var mx = mGeo.Open())
            {
                for (int c = 1; c < Cols; c++)
                {
                    double x = Px(plot.Left + plot.Width * c / Cols);
                    // Columns 5, 10 and 15 go into the major geometry.
                    var ctx = (c % 5 == 0) ? mx : cx;          // mỗi 5 ô một đường đậm
                    ctx.BeginFigure(new Point(x, plot.Top), false, false);
                    ctx.LineTo(new Point(x, plot.Bottom), true, false);
                }
                for (int r = 1; r < Rows; r++)
                {
                    double y = Px(plot.Top + plot.Height * r / Rows);
                    // Rows 2, 4 and 6 go into the major geometry.
                    var ctx = (r % 2 == 0) ? mx : cx;          // mỗi 2 ô một đường đậm
                    ctx.BeginFigure(new Point(plot.Left, y), false, false);
                    ctx.LineTo(new Point(plot.Right, y), true, false);
                }
            }
            gGeo.Freeze(); mGeo.Freeze(); _gridGeo = gGeo; _gridMajorGeo = mGeo; _gridRect = plot;
        }

        if (ColorBands)
        {
            // Ba dải phân tầng: [dưới..Warm] = bình thường (xanh); [Warm..Hot] = ấm (hổ phách);
            // [Hot..trên] = nóng (đỏ).
            byte a = (byte)(ThemeManager.IsDark ? 28 : 22);          // độ đậm lớp phủ
            // Because YOf clamps, thresholds outside the scale collapse their band to zero height.
            // Math.Max(0, ...) keeps heights non-negative if WarmFrom exceeds HotFrom.
            double y1 = YOf(WarmFrom), y2 = YOf(HotFrom);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(a, 16, 185, 129)), null,
                new Rect(plot.Left, y1, plot.Width, Math.Max(0, plot.Bottom - y1)));   // < warm
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(a, 245, 158, 11)), null,
                new Rect(plot.Left, y2, plot.Width, Math.Max(0, y1 - y2)));            // warm..hot
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(a + 6), 239, 68, 68)), null,
                new Rect(plot.Left, plot.Top, plot.Width, Math.Max(0, y2 - plot.Top))); // ≥ hot
        }
        else if (!double.IsNaN(HotLine) && HotLine < ymax && HotLine > YMin)
        {
            dc.DrawRectangle(HotZone, null, new Rect(plot.Left, plot.Top, plot.Width, Math.Max(0, YOf(HotLine) - plot.Top)));
        }

        dc.DrawGeometry(null, GridPen, _gridGeo);
        dc.DrawGeometry(null, GridMajorPen, _gridMajorGeo);

        if (!double.IsNaN(WarnLine) && WarnLine < ymax && WarnLine > YMin)        // nét đứt tại ngưỡng cảnh báo
        {
            double y = Px(YOf(WarnLine));
            dc.DrawLine(WarnPen, new Point(plot.Left, y), new Point(plot.Right, y));
        }
        if (!double.IsNaN(HotLine) && HotLine < ymax && HotLine > YMin)           // nét đứt tại ngưỡng 'nóng'
        {
            double y = Px(YOf(HotLine));
            dc.DrawLine(HotPen, new Point(plot.Left, y), new Point(plot.Right, y));
        }

        // Khung plot: viền đỏ dày hơn khi AlertActive.
        dc.DrawRectangle(null, _alert ? FrameAlertPen : FramePen,
            new Rect(Px(plot.Left), Px(plot.Top), Math.Floor(plot.Width), Math.Floor(plot.Height)));

        // ---- Trục Y: 5 nhãn cách đều từ ymax xuống YMin.
        for (int i = 0; i <= 4; i++)
        {
            double v = ymax - (ymax - YMin) * i / 4;
            var ft = Txt(AxisLabel(v), TextBrush, 10.5);
            double ty = plot.Top + plot.Height * i / 4 - ft.Height / 2;
            // Keep Y labels inside the control, clear of the X label strip at the bottom.
            ty = Math.Max(0, Math.Min(h - 20 - ft.Height + 4, ty));
            dc.DrawText(ft, new Point(leftAxis - ft.Width - 6, ty));
        }

        // ---- Trục X (mốc now + 4 mốc lùi theo thời gian thực)
        int n = WindowPoints();                                    // điểm cần vẽ (ShowAll kéo dài cửa sổ)
        double windowSec = n * SecondsPerPoint;
        for (int i = 0; i <= 4; i++)
        {
            string lbl;
            if (i == 4) lbl = "now";
            else { int sec = (int)Math.Round(windowSec * (4 - i) / 4); lbl = "-" + FmtSpan(sec); }
            var ft = Txt(lbl, TextDim, 10);
            double tx = plot.Left + plot.Width * i / 4 - ft.Width / 2;
            tx = Math.Max(plot.Left - 8, Math.Min(plot.Right - ft.Width + 8, tx));
            dc.DrawText(ft, new Point(tx, plot.Bottom + 4));
        }

        // With n points over n-1 gaps, the window fills the full width. n is at least 2, so the
        // divisor is at least 1.
        var segStep = plot.Width / Math.Max(1, n - 1);
        // Marks are right-aligned by their own count, like the series. The newest mark is centred
        // at plot.Right, so a mark lines up with a sample only if AddMark is called once per
        // sample.
        double SegL(int j) => plot.Right - (_marks.Count - 1 - j) * segStep - segStep / 2;          // trái ô mẫu j
        double SegR(int j) => Math.Min(plot.Right, plot.Right - (_marks.Count - 1 - j) * segStep + segStep / 2);

        // ---- Dấu sự kiện: mỗi đợt liên tiếp thành một dải đỏ mờ phủ cả plot
        // + một vạch đỏ sát cạnh đáy.
        if (_marks.Count > 0)
        {
            var markBrush = new SolidColorBrush(Color.FromArgb(48, 239, 68, 68));
            var barBrush = new SolidColorBrush(Color.FromArgb(224, 239, 68, 68));
            int m = _marks.Count;
            // Only marks inside the visible window of n samples are considered.
            int iMStart = Math.Max(0, m - n);
            bool any = false;
            int runStart = -1;
            // The loop runs one step past the last mark, where on is false. That closes a run
            // reaching the newest sample.
            for (int i = iMStart; i <= m; i++)
            {
                bool on = i < m && _marks[i];
                if (on && runStart < 0) runStart = i;
                if (!on && runStart >= 0)
                {
                    double x1 = Math.Max(plot.Left, SegL(runStart));
                    double x2 = Math.Min(plot.Right, SegR(i - 1));
                    // A run narrower than 2 px is widened to 2 px so it stays visible.
                    if (x2 - x1 < 2) x2 = x1 + 2;     // dải tối thiểu 2 px vẫn nhìn thấy
                    dc.DrawRectangle(markBrush, null, new Rect(x1, plot.Top, x2 - x1, plot.Height));
                    dc.DrawRectangle(barBrush, null, new Rect(x1, plot.Bottom - 4, x2 - x1, 4));
                    any = true;
                    runStart = -1;
                }
            }
            if (any && MarkLabel.Length > 0)
            {
                var ft = Txt("▮ " + MarkLabel, barBrush, 10.5, UiBold);       // nhãn không cần mono đều chữ
                dc.DrawText(ft, new Point(plot.Left + 6, plot.Bottom - ft.Height - 6));
            }
        }

        // ---- Đường các chuỗi
        var labels = new List<(double y, string txt, Color c)>();
        bool any2 = false;
        foreach (var s in _series)
        {
            if (!s.Visible || s.Values.Count == 0) continue;
            any2 = true;
            if (s.PenCache == null)
            {
                s.BrushCache = Fz(s.Color);
                s.PenCache = MakePen(s.BrushCache, 1.7);
                var fill = new LinearGradientBrush(
                    Color.FromArgb(85, s.Color.R, s.Color.G, s.Color.B),
                    Color.FromArgb(0, s.Color.R, s.Color.G, s.Color.B), 90);
                fill.Freeze(); s.FillCache = fill;
            }

            int total = s.Values.Count;
            int si = Math.Max(0, total - n);
            int span = total - si;
            int seryL = Math.Max(1, (int)Math.Ceiling(span / Math.Max(1, plot.Width)));
            // MAX-ENVELOPE: khi số mẫu vượt số pixel, mỗi điểm vẽ giữ giá trị CAO nhất
            // trong nhóm seryL mẫu để không mất đỉnh.
            var pts = new List<Point>(span / seryL + 2);
            double lastV = s.Values[total - 1];
            // Group samples starting from the newest one. That keeps the newest point at
            // plot.Right, and only the oldest group can come up short. For example, 7200 samples
            // over 600 px gives seryL 12 and 600 points.
            for (int hi = total; hi > si;)
            {
                int lo = Math.Max(si, hi - seryL);
                // A group is never empty because lo < hi, so MinValue is always replaced by a real
                // sample.
                double v = double.MinValue;
                for (int k = lo; k < hi; k++) if (s.Values[k] > v) v = s.Values[k];
                // X still advances by segStep per sample, so grouped points sit seryL*segStep
                // apart and the line still spans the whole window.
                pts.Add(new Point(plot.Right - (total - hi) * segStep, YOf(v)));
                hi -= seryL;
            }
            pts.Reverse();
            var arr = pts.ToArray();
            int k2 = arr.Length;
            // A single point draws no line, only the end dot and its label.
            if (k2 >= 2)
            {
                if (s.Fill)
                {
                    var fgeo = new StreamGeometry();
                    using (var cx = fgeo.Open())
                    {
                        // The fill starts on the baseline, rises unstroked to the first point,
                        // follows the line, and drops back to the baseline before closing.
                        cx.BeginFigure(new Point(arr[0].X, plot.Bottom), isFilled: true, isClosed: true);
                        cx.LineTo(arr[0], false, false);
                        AddSegments(cx, arr, s.Smooth, plot, false);
                        cx.LineTo(new Point(arr[k2 - 1].X, plot.Bottom), false, false);
                    }
                    fgeo.Freeze();
                    dc.DrawGeometry(s.FillCache, null, fgeo);
                }

                var sgeo = new StreamGeometry();
                using (var cx = sgeo.Open())
                {
                    cx.BeginFigure(arr[0], false, false);
                    AddSegments(cx, arr, s.Smooth, plot, true);
                }
                sgeo.Freeze();
                dc.DrawGeometry(null, s.PenCache, sgeo);
            }
            // The dot and its label use the newest sample, not the group maximum, so the dot can
            // sit below the enveloped line end.
            dc.DrawEllipse(s.BrushCache, null, new Point(arr[k2 - 1].X, YOf(lastV)), 2.8, 2.8);

            labels.Add((YOf(lastV), lastV.ToString(ValueFormat, System.Globalization.CultureInfo.InvariantCulture), s.Color));
        }

        if (!any2)
        {
            var ft = Txt("Đang chờ dữ liệu cảm biến...", TextDim, 12, UiFace);
            dc.DrawText(ft, new Point(plot.Left + (plot.Width - ft.Width) / 2, plot.Top + (plot.Height - ft.Height) / 2));
        }

        // ---- Nhãn giá trị cuối mỗi đường (tối đa ~1 nhãn/16 px, chống chồng đè)
        if (labels.Count > 0)
        {
            int max = Math.Max(1, (int)((plot.Height - 16) / 16));
            // Labels are sorted top-first, so when there are too many, those lowest on screen are
            // dropped. For example, a plot 200 px high allows (200-16)/16 = 11 labels.
            var sel = labels.OrderBy(l => l.y).Take(max).ToList();
            var yy = sel.Select(l => l.y).ToArray();
            // Push labels down until they are at least 16 px apart. Then shift the whole stack up
            // if it runs past the bottom, then down if it runs past the top. The top correction is
            // applied last, so it wins.
            for (int i = 1; i < yy.Length; i++) if (yy[i] - yy[i - 1] < 16) yy[i] = yy[i - 1] + 16;
            double overflow = yy[yy.Length - 1] - (plot.Bottom - 8);
            if (overflow > 0) for (int i = 0; i < yy.Length; i++) yy[i] -= overflow;
            double lowest = plot.Top + 8 - yy[0];
            if (lowest > 0) for (int i = 0; i < yy.Length; i++) yy[i] += lowest;
            for (int i = 0; i < sel.Count; i++)
            {
                var ft = Txt(sel[i].Item2, DarkText, 11, MonoBold);
                // The pill is capped at 60 px wide, so a long formatted value overflows its pill.
                var pill = new Rect(plot.Right + 6, yy[i] - 8, Math.Min(60, ft.Width + 10), 16);
                dc.DrawRoundedRectangle(Fz(sel[i].Item3), null, pill, 3, 3);
                dc.DrawText(ft, new Point(pill.Left + (pill.Width - ft.Width) / 2, pill.Top + (pill.Height - ft.Height) / 2));
            }
        }

        // ---- Dải cảnh báo đỏ + CHỮ TRẮNG nhấp nháy ở trên cùng plot: nhấp nháy bằng
        // hai pha đậm/nhạt (không fade).
        if (_alert)
        {
            var band = new Rect(plot.Left + 1, plot.Top + 1, Math.Max(0, plot.Width - 2), 24);
            // The band alternates between two alphas, 230 and 102, with no fade in between.
            byte ba = _blinkOn ? (byte)230 : (byte)102;
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(ba, 239, 68, 68)), null, band);
            var ft = Txt(AlertText, Brushes.White, 12, UiBold);
            // The text is shifted 10 px right, and the triangle starts 20 px left of the text
            // start.
            double cx = band.Left + (band.Width - ft.Width) / 2 + 10;       // chừa chỗ cho ▲
            double cy = band.Top + band.Height / 2;
            dc.DrawText(ft, new Point(cx, cy - ft.Height / 2));
            // Biểu tượng tam giác cảnh báo bên trái chữ
            double tl = cx - 20;
            var tri = new StreamGeometry();
            using (var ctx = tri.Open())
            {
                ctx.BeginFigure(new Point(tl + 7, cy - 7), false, true);
                ctx.LineTo(new Point(tl + 14, cy + 6), true, false);
                ctx.LineTo(new Point(tl, cy + 6), true, false);
                // After the closed triangle outline, a separate open figure draws the stroke of
                // the exclamation mark, and its dot is drawn below.
                ctx.BeginFigure(new Point(tl + 7, cy - 2.5), false, false);
                ctx.LineTo(new Point(tl + 7, cy + 1.5), true, false);
            }
            tri.Freeze();
            dc.DrawGeometry(null, WhitePen, tri);
            dc.DrawEllipse(Brushes.White, null, new Point(tl + 7, cy + 3.8), 0.9, 0.9);
        }
    }
}
