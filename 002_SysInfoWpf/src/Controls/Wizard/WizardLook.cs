using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>Shared look of the wizard pages: muted text, pills, info boxes and the button styles.</summary>
public static class WizardLook
{
    /// <summary>Secondary text colour; returns the same block.</summary>
    public static TextBlock Muted(TextBlock t)
    {
        t.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        return t;
    }

    /// <summary>A small rounded label with background and text brushes by resource key.</summary>
    public static Border Pill(string text, string bgKey, string fgKey, string? tip = null)
    {
        var tb = new TextBlock { Text = text ?? "", FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        tb.SetResourceReference(TextBlock.ForegroundProperty, fgKey);
        var b = new Border
        {
            Child = tb,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = string.IsNullOrEmpty(tip) ? null : tip,
        };
        b.SetResourceReference(Border.BackgroundProperty, bgKey);
        return b;
    }

    /// <summary>A boxed title and body text.</summary>
    public static Border InfoBox(string title, string body)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title ?? "", FontWeight = FontWeights.SemiBold, FontSize = 13.5, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Muted(new TextBlock { Text = body ?? "", FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) }));
        var b = new Border { Child = panel, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 10) };
        b.SetResourceReference(Border.BackgroundProperty, "HubAccentSoftBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "HubInfoBorderBrush");
        return b;
    }

    /// <summary>The button styles the wizard pages use by key: "HubBtnMain" (accent) and "HubBtnSoft".</summary>
    public static ResourceDictionary Resources()
    {
        var d = new ResourceDictionary();
        d["HubBtnMain"] = ButtonStyle("HubAccentBrush", "HubAccentBrush", Brushes.White);
        d["HubBtnSoft"] = ButtonStyle("HubCardBrush", "HubCardBorderBrush", null);
        return d;
    }

    private static Style ButtonStyle(string bgKey, string borderKey, Brush? fg)
    {
        var s = new Style(typeof(Button));
        s.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(bgKey)));
        s.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(borderKey)));
        s.Setters.Add(fg != null
            ? new Setter(Control.ForegroundProperty, fg)
            : new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)));
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        return s;
    }
}
