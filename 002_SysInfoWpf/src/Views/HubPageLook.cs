/*
 * Builds the WPF elements that the hub pages share: rounded cards, a fixed-width right-hand side
 * panel, titles, summary and step rows separated by dashed rules, and the two-column grid that
 * holds them. Each builder returns a new element, and the callers nest them, typically Side around
 * rows and TwoColumns around the main content and the side panel. Colours are bound through
 * resource references, so a replaced resource takes effect without rebuilding the elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysInfoWpf.Views;

/// <summary>
/// Cards + the shared left/right two-column layout for the hub pages:
/// a main area on the canvas, with the action + info panel down the right edge.
/// </summary>
internal static class HubPageLook
{
    /// <summary>
    /// Also used as the card's top and bottom padding, so changing the radius changes that padding
    /// too.
    /// </summary>
    public const double CardRadius = 14;
    /// <summary>
    /// Fixes the side panel's width and, through SumRow, the maximum width of each value.
    /// </summary>
    public const double SideWidth = 290;

    public static Border Card(UIElement child, Thickness margin)
    {
        var card = new Border
        {
            Child = child,
            Margin = margin,
            Padding = new Thickness(16, CardRadius, 16, CardRadius),
            CornerRadius = new CornerRadius(CardRadius),
            BorderThickness = new Thickness(1),
        };
        // SetResourceReference keeps following the key, so brushes update when the theme
        // dictionary changes.
        card.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        return card;
    }

    public static Border Side(Panel content)
    {
        // Disabling horizontal scrolling limits the content to the panel width, so wrapped text
        // wraps instead of overflowing.
        var scroll = new ScrollViewer { Content = content, Padding = new Thickness(20, 16, 18, 16),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Only the left edge has a border, which draws the divider against the main area.
        var s = new Border { Width = SideWidth, BorderThickness = new Thickness(1, 0, 0, 0), Child = scroll };
        s.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        s.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        return s;
    }

    /// <summary>
    /// The top parameter lets a second title sit lower, with space above it, when it follows
    /// earlier content.
    /// </summary>
    public static TextBlock SideTitle(string text, double top = 0) => new()
    {
        Text = text, FontSize = 17, FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, top, 0, 8), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Dashed connector between rows (a faint dotted rule).</summary>
    public static System.Windows.Shapes.Line Dashed()
    {
        // With X1=0, X2=1 and Stretch.Fill, the one-unit line is scaled to the full available
        // width; the dash pattern is three stroke-widths on and three off.
        var l = new System.Windows.Shapes.Line { X1 = 0, X2 = 1, Stretch = Stretch.Fill, Height = 1,
            StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 },
            SnapsToDevicePixels = true };
        l.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "HubCardBorderBrush");
        return l;
    }

    /// <summary>Label + value summary row (value brush from an optional resource key).</summary>
    public static FrameworkElement SumRow(string label, TextBlock value, string valueKey = null)
    {
        var g = new Grid { Margin = new Thickness(0, 7, 0, 7) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The label takes the star column and wraps, while the value keeps its Auto width.
        var l = new TextBlock { Text = label, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0) };
        l.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");

        // These lines change the caller's TextBlock itself, and a WPF element has only one parent,
        // so the value must not already sit in another panel.
        value.FontSize = 13.5;
        value.FontWeight = FontWeights.Bold;
        value.VerticalAlignment = VerticalAlignment.Center;
        value.TextAlignment = TextAlignment.Right;
        value.TextWrapping = TextWrapping.Wrap;
        // With SideWidth at 290, this caps the value at 174 so a long value wraps instead of
        // pushing out the label.
        value.MaxWidth = SideWidth - 116;
        // If valueKey is null, the value keeps the foreground it inherits.
        if (valueKey != null) value.SetResourceReference(TextBlock.ForegroundProperty, valueKey);

        Grid.SetColumn(value, 1);
        g.Children.Add(l);
        g.Children.Add(value);

        return new StackPanel { Children = { g, Dashed() } };
    }

    /// <summary>Numbered step row with a dashed connector to the next step.</summary>
    public static FrameworkElement StepRow(int n, string text, bool last = false)
    {
        var t = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8), LineHeight = 20 };
        // The number and the text are separate runs, so only the "n. " prefix is bold.
        t.Inlines.Add(new System.Windows.Documents.Run($"{n}. ") { FontWeight = FontWeights.Bold });
        t.Inlines.Add(new System.Windows.Documents.Run(text));

        var sp = new StackPanel { Children = { t } };
        // Pass last as true for the final step, so no connector trails after it.
        if (!last) sp.Children.Add(Dashed());
        return sp;
    }

    /// <summary>Info box with the same look as the Wizard info boxes.</summary>
    public static Border InfoBox(string title, string body, Thickness margin)
    {
        var b = SysInfoWpf.Controls.Wizard.WizardLook.InfoBox(title, body);
        // Overrides whatever margin the shared builder set.
        b.Margin = margin;
        return b;
    }

    /// <summary>Two-column "canvas" layout: main area left, action/info right.</summary>
    public static Grid TwoColumns(UIElement main, UIElement side)
    {
        var outer = new Grid();
        outer.SetResourceReference(Grid.BackgroundProperty, "HubCanvasBrush");
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outer.Children.Add(main);
        // The side element's fixed width sets the Auto column, and the main element fills the rest
        // of the star column.
        Grid.SetColumn(side, 1);
        outer.Children.Add(side);
        return outer;
    }
}
