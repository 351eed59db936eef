using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls;

/// <summary>A section title in the tool panels: semibold text with space above and below.</summary>
public class SectionHeader : TextBlock
{
    public SectionHeader()
    {
        FontSize = 15;
        FontWeight = FontWeights.SemiBold;
        Margin = new Thickness(0, 12, 0, 6);
        SetResourceReference(ForegroundProperty, "TextBrush");
    }

    public SectionHeader(string text) : this() { Text = text; }
}
