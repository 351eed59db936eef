using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SysInfoWpf.Controls;

namespace SysInfoWpf.Services.Ai;

/// <summary>
/// THE one place that knows what "AI" looks like — the brand gradient
/// (violet → blue → pink) plus the four-point sparkle glyph. Every AI-rendered surface
/// takes its look from here, so AI reads as ONE visual identity.
/// </summary>
internal static class AiLook
{
    public static readonly Color Violet = Color.FromRgb(124, 58, 237); // #7C3AED
    public static readonly Color Blue   = Color.FromRgb(37, 99, 235);  // #2563EB
    public static readonly Color Pink   = Color.FromRgb(219, 39, 119); // #DB2777

    /// <summary>
    /// The four-point sparkle glyph (wide corners, concave sides): unit viewbox
    /// (0,0)-(24,24), frozen.
    /// </summary>
    public static readonly Geometry Sparkle = Freeze(Geometry.Parse(
        "M12,0 C12.7,6.6 17.4,11.3 24,12 C17.4,12.7 12.7,17.4 12,24 C11.3,17.4 6.6,12.7 0,12 C6.6,11.3 11.3,6.6 12,0 Z"));

    /// <summary>
    /// The language is read when an element is built; elements already built keep their text.
    /// </summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Frozen so the one static geometry can be shared by every icon and across threads.
    /// </summary>
    static Geometry Freeze(Geometry g) { g.Freeze(); return g; }

    /// <summary>The brand gradient as a brush (diagonal), frozen unless asked otherwise.
    /// opacity lets one gradient serve both solid use and tinted-fill use.</summary>
    public static LinearGradientBrush Gradient(double opacity = 1, bool frozen = true)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            Opacity = opacity
        };
        brush.GradientStops.Add(new GradientStop(Violet, 0));
        // Blue sits at 0.45, slightly before the middle of the diagonal.
        brush.GradientStops.Add(new GradientStop(Blue, 0.45));
        brush.GradientStops.Add(new GradientStop(Pink, 1));
        // A frozen brush can be shared but not modified; callers that change it later pass frozen
        // false.
        if (frozen) brush.Freeze();
        return brush;
    }

    /// <summary>The glyph as a path (stretches to fit; size is the longer edge).
    /// Default fill = the gradient itself; a Brushes.White caller gets a flat white icon.</summary>
    public static Path SparkleIcon(double size, Brush fill = null) => new Path
    {
        Data = Sparkle,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        Fill = fill ?? Gradient(),
        VerticalAlignment = VerticalAlignment.Center,
        SnapsToDevicePixels = true
    };

    /// <summary>"Gợi ý AI" pill — the suggestion tag attached to results the AI added:
    /// sparkle icon left of the label, a gradient-tinted fill and outline, content-sized and
    /// vertically centered.</summary>
    public static Border SuggestionTag()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(SparkleIcon(9));
        var label = new TextBlock
        {
            Text = L("Gợi ý AI", "AI suggestion"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference, unlike a plain value, follows later changes to TextBrush, such as
        // a theme switch.
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        stack.Children.Add(label);

        // A CornerRadius of 999 exceeds half of any pill height, so the ends are always fully
        // round.
        var border = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(999),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 1, 8, 2),
            Background = Gradient(0.13),
            BorderBrush = Gradient(0.55),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L("AI tìm ra mục này theo nghĩa câu bạn gõ (tên không khớp chữ).",
                        "AI found this by the meaning of what you typed (the name does not match the text).")
        };
        // Gives assistive technology one name for the whole tag, icon included.
        AutomationProperties.SetName(border, L("Gợi ý AI", "AI suggestion"));
        return border;
    }

    /// <summary>
    /// Section header with the brand sparkle + a gradient label.
    /// </summary>
    public static FrameworkElement SectionHeader(string text)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 10, 0, 4),
            Children = { SparkleIcon(11) }
        };
        // Angle 0 runs this gradient left to right, in lighter tones than the brand gradient.
        var gradient = new LinearGradientBrush(
            Color.FromRgb(139, 92, 246), Color.FromRgb(236, 72, 153), 0); // #8B5CF6 → #EC4899
        gradient.Freeze();
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = gradient,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// The window that should own an AI dialog: GetWindow first, then — when that is the
    /// spotlight window — the spotlight's own owner, then MainWindow. MainWindow may be null
    /// during startup; callers then keep CenterScreen.
    /// </summary>
    public static Window DialogOwner(DependencyObject d)
    {
        var owner = d == null ? null : Window.GetWindow(d);
        // A dialog opened from the spotlight is owned by the window behind it rather than by the
        // spotlight itself.
        if (owner is SpotlightSearch spotlight && spotlight.Owner != null)
            owner = spotlight.Owner;
        // Falls back to MainWindow when d is null or not inside a window.
        return owner ?? System.Windows.Application.Current?.MainWindow;
    }
}
