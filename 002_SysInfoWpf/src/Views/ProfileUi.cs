using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Views;

/// <summary>Small building blocks shared by the profile windows and dialogs (text, boxes, buttons, look).</summary>
internal static class ProfileUi
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Window look: theme brushes, the hub button styles, font.</summary>
    public static void Style(Window w)
    {
        // Merged first, so the brush and button-style keys used here and by Btn can resolve inside
        // this window.
        w.Resources.MergedDictionaries.Add(SysInfoWpf.Controls.Wizard.WizardLook.Resources());
        // These are resource references, not copied brushes, so a theme change also reaches
        // windows already open.
        w.SetResourceReference(Control.BackgroundProperty, "WindowBgBrush");
        w.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        w.FontSize = 13;
    }

    /// <summary>A wrapped text line. <paramref name="muted"/> is the same as <paramref name="secondary"/> (callers use both names).</summary>
    public static TextBlock Text(string text, double size, bool bold = false, bool secondary = false, bool muted = false)
    {
        var t = new TextBlock
        {
            Text = text ?? "", FontSize = size, TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 2, 0, 4),
        };
        // Either flag gives the same muted brush. Setting both changes nothing more.
        if (secondary || muted) t.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        return t;
    }

    /// <summary>A card around some content.</summary>
    public static Border Box(UIElement child)
    {
        var b = new Border { Child = child, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 8, 0, 4) };
        b.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        return b;
    }

    public static Button Btn(string text, bool primary = false, Action? onClick = null)
    {
        var b = new Button { Content = text, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 6, 14, 6) };
        // The style is looked up by key as a dynamic resource, so the hub look follows the
        // window's merged resources.
        b.SetResourceReference(FrameworkElement.StyleProperty, primary ? "HubBtnMain" : "HubBtnSoft");
        // With no onClick no handler is attached. Such buttons act only through IsDefault or
        // IsCancel, or a handler the caller adds.
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>"3 apps · 5 settings · Office · 2 extensions".</summary>
    public static string Counts(Profile p)
    {
        // Apps and settings are always listed, even at zero. Office and extensions appear only
        // when present, e.g. "0 apps · 2 settings · Office".
        if (p == null) return "";
        var parts = new List<string> { L($"{p.Software.Count} phần mềm", $"{p.Software.Count} apps"), L($"{p.Settings.Count} thiết lập", $"{p.Settings.Count} settings") };
        if (p.Office != null) parts.Add("Office");
        if (p.BrowserExtensions is { Count: > 0 } be) parts.Add(L($"{be.Count} tiện ích trình duyệt", $"{be.Count} browser extensions"));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Every state not named here shows as "Not applicable".
    /// </summary>
    public static string StateName(ProfilePreviewState s) => s switch
    {
        ProfilePreviewState.WillInstall => L("Sẽ cài", "Will install"),
        ProfilePreviewState.Updatable => L("Sẽ cập nhật", "Will update"),
        ProfilePreviewState.Present => L("Đã có", "Already installed"),
        _ => L("Không áp dụng được", "Not applicable"),
    };
}
