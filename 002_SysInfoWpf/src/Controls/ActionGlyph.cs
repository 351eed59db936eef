/*
 * Puts an icon before a control's text by giving it a ContentTemplate. The template is a
 * horizontal StackPanel that holds a font glyph or a 16×16 image, followed by a TextBlock bound to
 * the control's string content. Templates are built once per glyph or per image and kept in static
 * dictionaries, so every control given the same glyph shares one sealed template. Controls whose
 * Content is anything other than a string are left alone, because the template can only show text
 * beside the icon.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls
{
    public static class ActionGlyph
    {
        public const string Install   = "\uE896";
        public const string Update    = "\uE895";
        public const string Uninstall = "\uE74D";
        public const string Undo      = "\uE7A7";
        public const string Refresh   = "\uE72C";
        public const string Reinstall = "\uE777";

        /// <summary>
        /// Holds the sealed templates, keyed by glyph string, for the whole process; entries are
        /// never removed.
        /// </summary>
        private static readonly Dictionary<string, DataTemplate> Templates = new();

        public static void Set(ContentControl b, string glyph)
        {
            if (b == null) return;
            // An empty or null glyph removes the local template, so the control shows its content
            // the default way again.
            if (string.IsNullOrEmpty(glyph))
            {
                b.ClearValue(ContentControl.ContentTemplateProperty);
                return;
            }
            // Null content still gets the template. A UI element or any other object as content is
            // left untouched.
            if (b.Content != null && b.Content is not string) return;
            b.ContentTemplate = Template(glyph);
        }

        private static DataTemplate Template(string glyph)
        {
            // A cache hit returns the shared instance, so repeated calls with the same glyph build
            // nothing.
            if (Templates.TryGetValue(glyph, out var t)) return t;
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var icon = new FrameworkElementFactory(typeof(TextBlock));
            icon.SetValue(TextBlock.TextProperty, glyph);
            // The comma-separated family list lets WPF use the second font where the first is not
            // installed.
            icon.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily(
                "Segoe Fluent Icons, Segoe MDL2 Assets"));
            icon.SetValue(TextBlock.FontSizeProperty, 14.0);
            icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 7, 0));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            // A Binding with no path binds to the whole DataContext, which inside the template is
            // the control's Content. This puts the label text beside the icon.
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(icon);
            panel.AppendChild(text);
            t = new DataTemplate { VisualTree = panel };
            // Sealing makes the template read-only, so one instance can be shared by many
            // controls.
            t.Seal();
            return Templates[glyph] = t;
        }

        private static readonly Dictionary<System.Windows.Media.ImageSource, DataTemplate> IconTemplates = new();

        /// <summary>Nút có icon thật (vd logo Baidu): giống Set() nhưng nhúng ImageSource. Bỏ qua nút có Content không phải chuỗi.</summary>
        public static void SetIcon(ContentControl c, System.Windows.Media.ImageSource img)
        {
            // Unlike Set, a null image returns early and leaves any existing template in place
            // instead of clearing it.
            if (c == null || img == null || (c.Content != null && c.Content is not string)) return;
            if (!IconTemplates.TryGetValue(img, out var t))
            {
                var panel = new FrameworkElementFactory(typeof(StackPanel));
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
                var icon = new FrameworkElementFactory(typeof(Image));
                icon.SetValue(Image.SourceProperty, img);
                icon.SetValue(FrameworkElement.WidthProperty, 16.0);
                icon.SetValue(FrameworkElement.HeightProperty, 16.0);
                icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
                text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                panel.AppendChild(icon);
                panel.AppendChild(text);
                t = new DataTemplate { VisualTree = panel };
                t.Seal();
                IconTemplates[img] = t;
            }
            c.ContentTemplate = t;
        }
    }
}
