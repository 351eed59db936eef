/*
 * Builds the visual pieces of the calendar window: detail-grid info rows with hover help cards,
 * personal-date cards, note pills, weather glyphs drawn on a Canvas, and a fixed seven-column day
 * grid. The row builders append to a StackPanel the caller passes in. They take their colors from
 * the instance palette _p and the _light flag, so both must be set before any builder runs.
 * Brushes and geometries are static fields wrapped in Frozen, so one instance serves every window.
 * The weather helpers place Line, Ellipse and Path shapes in a small fixed coordinate space, and
 * UniformGrid7 lays out day cells purely by their index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>Floating solar and lunar calendar.</summary>
internal sealed partial class LunarCalendarWindow : Window
{
    /// <summary>
    /// The three text parts of a help card. HelpTip skips any part that is null or whitespace, and
    /// places Today in an accented box ahead of the other two.
    /// </summary>
    private sealed record RowHelp(string Today, string What, string How);

    /// <summary>Adds one info row of the detail grid: a color-accent bar, the caption, and the value. A row carrying help shows a ⓘ trigger that opens its meaning in a floating card.</summary>
    private void InfoRow(StackPanel rows, Brush accent, string label, string value, double labelW, RowHelp? help = null)
    {
        // A Transparent background, unlike a null one, makes the whole row hit-testable, so the
        // help cursor and tooltip respond in the gaps between texts too.
        var row = new Grid { Margin = new Thickness(0, 5, 0, 5), Background = Brushes.Transparent };
        // The first column is 11 px for the accent bar. The caption column is labelW wide, so
        // captions line up across rows, and the value takes the rest and wraps.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(11) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelW) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The bar gets no Grid.SetColumn, so it stays in column 0. It stretches to the row height
        // but never drops below 14 px.
        var bar = new Border { Width = 3, CornerRadius = new CornerRadius(1.5), Background = accent, HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 14 };
        // Top alignment keeps the caption beside the first line when the value wraps onto several
        // lines.
        var lbl = new TextBlock { Text = label, FontSize = 13, Foreground = _p.Muted, VerticalAlignment = VerticalAlignment.Top };
        var val = new TextBlock { Text = value, FontSize = 13, Foreground = _p.Text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        if (help is not null)
        {
            lbl.Inlines.Add(new System.Windows.Documents.Run(" ⓘ") { Foreground = _p.Accent, FontWeight = FontWeights.SemiBold });
            row.Cursor = Cursors.Help;
            row.ToolTip = HelpTip(label, accent, help);
            // The card appears after 250 ms and stays up to 60000 ms (one minute), so longer help
            // text can be read before it closes.
            ToolTipService.SetInitialShowDelay(row, 250);
            ToolTipService.SetShowDuration(row, 60000);
        }
        Grid.SetColumn(lbl, 1);
        Grid.SetColumn(val, 2);
        row.Children.Add(bar);
        row.Children.Add(lbl);
        row.Children.Add(val);

        // A hairline divides consecutive rows.
        if (rows.Children.Count > 0)
            rows.Children.Add(new Border { Height = 1, Background = _p.Border, Opacity = .7 });
        rows.Children.Add(row);
    }

    /// <summary>A floating card revealed on hover over a ⓘ trigger: the row's meaning, with the app's own background and border.</summary>
    private ToolTip HelpTip(string title, Brush accent, RowHelp h)
    {
        // The fixed 400 px width makes every text block inside wrap rather than widen the card.
        var sp = new StackPanel { Width = 400 };
        // Adds a heading and body together, or nothing at all when the text is null or whitespace.
        // A help with only What filled therefore shows a single section.
        void Section(string head, string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            sp.Children.Add(new TextBlock { Text = head, FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = _p.Muted, Margin = new Thickness(0, 4, 0, 1) });
            sp.Children.Add(new TextBlock { Text = text, FontSize = 14, Foreground = _p.Text, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 0, 0, 4) });
        }
        sp.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = accent, Margin = new Thickness(0, 0, 0, 6) });
        // What this row shows today comes first, then what it is and how to use it.
        if (!string.IsNullOrWhiteSpace(h.Today))
        {
            // The tint is .10 in the light theme and .22 in the dark one. Only the left border is
            // drawn, 3 px wide, as the accent edge.
            var box = new Border { Background = Tint(accent, _light ? .10 : .22), BorderBrush = accent, BorderThickness = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 7, 10, 8), Margin = new Thickness(0, 0, 0, 8) };
            box.Child = new StackPanel { Children = { new TextBlock { Text = L("HÔM NAY", "TODAY"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = accent },
                new TextBlock { Text = h.Today, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = _p.Text, TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 2, 0, 0) } } };
            sp.Children.Add(box);
        }
        Section(L("Là gì?", "What is it?"), h.What);
        Section(L("Hiểu thế nào?", "How to use it"), h.How);
        // Uses the palette's background, text and border colors, so the card matches the window
        // rather than the default system tooltip look.
        return new ToolTip { Content = sp, Background = _p.Bg, Foreground = _p.Text, BorderBrush = _p.Border, BorderThickness = new Thickness(1), Padding = new Thickness(14, 11, 14, 10), HasDropShadow = true };
    }

    /// <summary>Icon for a personal-date kind: hearts for an anniversary, a cake for a birthday, a candle for a death anniversary.</summary>
    private static string KindIcon(ReminderKind k) => k switch
    {
        ReminderKind.Anniversary => "💞",
        ReminderKind.Birthday => "🎂",
        ReminderKind.DeathAnniversary => "🕯",
        _ => "📌",
    };

    /// <summary>Personal-date entry: a rounded medallion with the kind's icon beside the title and an optional subtitle, on a tinted card with an accented left edge.</summary>
    private static Border MineBox(string icon, string title, string? sub, Brush fg, Brush text, double fs)
    {
        // Sizes scale from fs. For fs = 13: the medallion is 28.6 px square with a corner radius
        // of about 8.0, the icon is 13.65 pt, and the subtitle below is 11.5 pt.
        double d = fs * 2.2;
        var medallion = new Border
        {
            Width = d, Height = d, CornerRadius = new CornerRadius(d * .28),
            BorderBrush = fg, BorderThickness = new Thickness(1.4), Background = Tint(fg, .16),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = icon, FontSize = fs * 1.05, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        var lines = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(new TextBlock { Text = title, FontSize = fs, FontWeight = FontWeights.Bold, Foreground = fg, TextWrapping = TextWrapping.Wrap });
        // The subtitle is skipped only for null or empty text; a whitespace-only subtitle still
        // adds a line.
        if (!string.IsNullOrEmpty(sub))
            lines.Children.Add(new TextBlock { Text = sub, FontSize = fs - 1.5, Foreground = text, TextWrapping = TextWrapping.Wrap });
        // The Auto column hugs the medallion, and the star column gives the title lines the
        // remaining width to wrap in.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(lines, 1);
        row.Children.Add(medallion);
        row.Children.Add(lines);
        // A 3.5 px left border against 1 px on the other sides gives the card its accented edge,
        // in the same color as the title.
        return new Border
        {
            Child = row, Background = Tint(fg, .10),
            BorderBrush = fg, BorderThickness = new Thickness(3.5, 1, 1, 1), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(7, 5, 8, 5), Margin = new Thickness(0, 5, 0, 0),
        };
    }

    /// <summary>Soft note pill: a tinted field with text in the tint's own color.</summary>
    private void Note(StackPanel rows, string text, Brush fg)
    {
        // Unlike InfoRow, a note adds no hairline divider; its top margin alone separates it from
        // the row above.
        rows.Children.Add(new Border
        {
            Background = Tint(fg, .12), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 5), Margin = new Thickness(0, 4, 0, 0),
            Child = new TextBlock { Text = text, FontSize = 12.5, Foreground = fg, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
        });
    }
    // ── Weather glyphs ──────────────────────────
    // Rain is blue, thunder yellow, snow ice-blue and clouds light with a slate edge; the sun is orange, drawn as a disc with eight rays.

    private static readonly (string Vi, string En)[] WeekDays =
    {
        ("Chủ Nhật", "Sunday"), ("Thứ Hai", "Monday"), ("Thứ Ba", "Tuesday"),
        ("Thứ Tư", "Wednesday"), ("Thứ Năm", "Thursday"), ("Thứ Sáu", "Friday"), ("Thứ Bảy", "Saturday"),
    };

    private static readonly Brush WxSun = Frozen(new SolidColorBrush(Color.FromRgb(245, 158, 11)));      // amber ORANGE — never yellow
    private static readonly Brush WxSunRay = Frozen(new SolidColorBrush(Color.FromRgb(217, 119, 6))); // darker amber rim of the sun disc
    private static readonly Brush WxCloud = Frozen(new SolidColorBrush(Color.FromRgb(226, 232, 240)));   // light cloud
    private static readonly Brush WxCloudEdge = Frozen(new SolidColorBrush(Color.FromRgb(148, 163, 184)));
    private static readonly Brush WxRain = Frozen(new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)));
    private static readonly Brush WxBolt = Frozen(new SolidColorBrush(Color.FromRgb(0xFA, 0xCC, 0x15)));
    private static readonly Brush WxSnow = Frozen(new SolidColorBrush(Color.FromRgb(147, 197, 253)));

    // Frozen shared geometries for the cloud and lightning marks.
    private static readonly Geometry WxCloudGeo = Frozen(System.Windows.Media.Geometry.Parse("M7,19 H17.5 A4,4 0 0 0 17.5,11 A5.5,5.5 0 0 0 7,10.5 A4.25,4.25 0 0 0 7,19 Z"));
    private static readonly Geometry WxBoltGeo = Frozen(System.Windows.Media.Geometry.Parse("M12.8,14 L9.6,18.6 H12 L10.6,22.6 L15.2,16.8 H12.6 L14.2,14 Z"));

    /// <summary>
    /// Set once, when the type is first initialized, so it keeps that date until code assigns it
    /// again. Being nullable, it can also hold no date.
    /// </summary>
    private static DateTime? _wxDay = DateTime.Today;

    private static readonly Brush DayCardBrush = Frozen(new LinearGradientBrush(
        Color.FromRgb(198, 40, 40),    // #C62828
        Color.FromRgb(142, 22, 16), 35)); // #8E1610, along a 35° angle

    private static readonly Brush GlassChip = Frozen(new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)));   // rgba(255,255,255,.20)

    // Good-day accents: a mint chip with dark green ink.
    private static readonly Brush GoodChip = Frozen(new SolidColorBrush(Color.FromRgb(217, 247, 230)));
    private static readonly Brush GoodInk = Frozen(new SolidColorBrush(Color.FromRgb(11, 107, 58)));

    private static readonly Brush DayInk = Frozen(new SolidColorBrush(Color.FromRgb(122, 16, 16)));         // #7A1010

    /// <summary>
    /// An angle of 0 runs the gradient horizontally, from the lighter red on the left to the darker
    /// red on the right.
    /// </summary>
    private static readonly Brush BandBrush = Frozen(new LinearGradientBrush(
        Color.FromRgb(211, 47, 47), Color.FromRgb(163, 26, 20), 0));
    private static readonly Brush Gold = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F)));
    private static readonly Brush FlagRed = Frozen(new SolidColorBrush(Color.FromRgb(0xDA, 0x25, 0x1D)));
    private static readonly Brush FlagStar = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0x00)));

    /// <summary>
    /// Round caps turn short strokes, such as the sun's rays, into soft dashes; the default width
    /// is 1.8.
    /// </summary>
    private static void WxStroke(Canvas c, double x1, double y1, double x2, double y2, Brush b, double w = 1.8)
    {
        var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = w, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        c.Children.Add(l);
    }
    private static void WxSunMark(Canvas c, double cx, double cy, double r) // sun: rays + disc
    {
        // Eight rays are placed at π/4 steps. Each runs outward from r + 2.2 to r + 4.2, leaving a
        // gap around the disc. For r = 4 and i = 0 the ray goes from (cx + 6.2, cy) to (cx + 8.2,
        // cy) at width 1.4, since 1.8 applies only when r > 4.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4, ca = Math.Cos(a), sa = Math.Sin(a);
            WxStroke(c, cx + ca * (r + 2.2), cy + sa * (r + 2.2), cx + ca * (r + 4.2), cy + sa * (r + 4.2), WxSun, r > 4 ? 1.8 : 1.4);
        }
        // Canvas positions set the top-left corner, so subtracting r from each coordinate centers
        // the disc on (cx, cy).
        var d = new Ellipse { Width = r * 2, Height = r * 2, Fill = WxSun };
        Canvas.SetLeft(d, cx - r); Canvas.SetTop(d, cy - r);
        c.Children.Add(d);
    }
    private static void WxCloudMark(Canvas c, double dy) // cloud, dy shifts it down
    {
        // Every cloud reuses the one shared geometry. A transform is created only when dy is
        // nonzero, so an unshifted cloud draws at its path coordinates.
        var p = new System.Windows.Shapes.Path { Data = WxCloudGeo, Fill = WxCloud, Stroke = WxCloudEdge, StrokeThickness = 1.1, RenderTransform = dy == 0 ? null : new TranslateTransform(0, dy) };
        c.Children.Add(p);
    }

    /// <summary>
    /// Theme colors kept as plain public fields. The builders in this file read them through _p, so
    /// every field they use must be assigned before they run.
    /// </summary>
    private sealed class Palette
    {
        public Brush Bg, Border, Text, Muted, Accent, OnAccent, Holiday, Special, Sunday, Hover, Panel, Solar, Lunar, Good, GoodBg;
        public Brush ChipBg, ClockBg, ClockBorder, Mine;
    }

    /// <summary>Seven uniform columns of <see cref="CellSize"/> width that won't shrink for content; every row takes the tallest child's height.</summary>
    private sealed class UniformGrid7 : Panel
    {
        protected override Size MeasureOverride(Size available)
        {
            // Each child is measured at the fixed cell width with unlimited height, and one
            // height, the tallest child's, is used for every row. The row count is the count
            // rounded up to a multiple of seven: 35 children give 41 / 7 = 5 rows, 36 give 6, and
            // 0 gives a height of 0.
            double w = LunarCalendarWindow.CellSize, h = 0;
            foreach (UIElement c in InternalChildren) { c.Measure(new Size(w, double.PositiveInfinity)); h = Math.Max(h, c.DesiredSize.Height); }
            return new Size(w * 7, h * ((InternalChildren.Count + 6) / 7));
        }
        protected override Size ArrangeOverride(Size final)
        {
            // The shared row height is rebuilt from the sizes found in the measure pass. Child i
            // goes to column i % 7 and row i / 7, so child 9 sits at x = 2w, y = h. The size
            // passed in is returned unchanged.
            double w = LunarCalendarWindow.CellSize, h = 0;
            foreach (UIElement c in InternalChildren) h = Math.Max(h, c.DesiredSize.Height);
            for (int i = 0; i < InternalChildren.Count; i++)
                InternalChildren[i].Arrange(new Rect(i % 7 * w, i / 7 * h, w, h));
            return final;
        }
    }
}
