// Stand-in for WPF-UI (Wpf.Ui.Controls.CardControl, a clickable card with a header on the left and
// content on the right), which no registry here serves. Built on WPF's own ButtonBase (Click,
// Content), with Header and CornerRadius as dependency properties and a plain template of WPF
// elements, so it shows and clicks as a WPF control.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class CardControl : ButtonBase
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(CardControl), new PropertyMetadata(null));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(CardControl),
        new FrameworkPropertyMetadata(default(CornerRadius), FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly ControlTemplate PlainTemplate = BuildTemplate();

    public CardControl()
    {
        Template = PlainTemplate;
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    // Border (the card's brushes, thickness, corners and padding) around a DockPanel: Content docked
    // right, Header filling the rest.
    private static ControlTemplate BuildTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new TemplateBindingExtension(CornerRadiusProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));

        var dock = new FrameworkElementFactory(typeof(DockPanel));
        dock.SetValue(DockPanel.LastChildFillProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(DockPanel.DockProperty, Dock.Right);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));

        var header = new FrameworkElementFactory(typeof(ContentPresenter));
        header.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        header.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(HeaderProperty));

        dock.AppendChild(content);
        dock.AppendChild(header);
        border.AppendChild(dock);

        var template = new ControlTemplate(typeof(CardControl)) { VisualTree = border };
        template.Seal();
        return template;
    }
}
