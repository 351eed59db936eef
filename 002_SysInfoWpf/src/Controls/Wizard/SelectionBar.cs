using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>
/// The bar under the pick grid: how many are picked and their names on the left, extra buttons and the
/// primary button on the right. A host may pass its own count and names text blocks.
/// </summary>
public sealed class SelectionBar : Border
{
    public readonly TextBlock CountText;
    public readonly TextBlock NamesText;
    /// <summary>Room left of the texts for host actions.</summary>
    public readonly ContentControl LeftHost = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    /// <summary>Host buttons shown before the primary button.</summary>
    public readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    public readonly Button Primary = new() { MinWidth = 170, MinHeight = 38, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    public SelectionBar(TextBlock? countText, TextBlock? namesText)
    {
        CountText = countText ?? new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold };
        NamesText = namesText ?? new TextBlock { FontSize = 12.5 };
        NamesText.TextTrimming = TextTrimming.CharacterEllipsis;
        WizardLook.Muted(NamesText);
        Primary.SetResourceReference(StyleProperty, "HubBtnMain");
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(CountText);
        texts.Children.Add(NamesText);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(Buttons);
        right.Children.Add(Primary);
        var dock = new DockPanel();
        DockPanel.SetDock(LeftHost, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(LeftHost);
        dock.Children.Add(right);
        dock.Children.Add(texts);
        Child = dock;
        Padding = new Thickness(20, 10, 20, 10);
        BorderThickness = new Thickness(0, 1, 0, 0);
        SetResourceReference(BackgroundProperty, "HubCardBrush");
        SetResourceReference(BorderBrushProperty, "HubCardBorderBrush");
    }

    /// <summary>Shows the count and the first names, and sets the primary button.</summary>
    public void Update(int count, IEnumerable<string> names, string primaryText, bool enabled)
    {
        CountText.Text = count == 0 ? WizardText.NoneSelected : WizardText.L($"Đã chọn {count} mục", count == 1 ? "1 item selected" : $"{count} items selected");
        NamesText.Text = Services.Wizard.WizardLogic.ShortNames(names ?? []);
        Primary.Content = primaryText;
        Primary.ToolTip = null;
        Primary.IsEnabled = enabled && count > 0;
    }
}
