/*
 * Builds the WPF pane for editing the custom theme colors. Build loads one CustomColors object
 * from ThemeManager, then adds a light/dark switch, four color rows and a reset button that all
 * change that object and save it straight away. ColorRow builds each row from preset swatches, a
 * hex text box and a preview square. It reads and writes the value only through the get and set
 * delegates, so the row never holds the model itself. Switching the base or resetting changes the
 * model and then rebuilds the rows, so the preset lists and the shown values match the new state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SysInfoWpf.Services;

/// <summary>
/// Pane "Tùy chỉnh màu sắc": chọn nhanh theo ô mẫu + ô nhập hex + ô xem trước.
/// Mỗi thay đổi được lưu ngay.
/// </summary>
public static class ThemeCustomEditor
{
    /// <summary>
    /// The language is checked at the moment each label is created, so the text is fixed when the
    /// pane is built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    // Kiểu nút/switch lấy trong Themes/ToolsLook.xaml
    private static ResourceDictionary? _look;

    private static Style? Look(string key)
    {
        try
        {
            // The dictionary is loaded on the first call and cached. If loading throws, the error
            // goes to Diag.Silent, null is returned and the control keeps its default style; _look
            // stays null, so the next call tries again.
            _look ??= new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/ToolsLook.xaml") };
            return _look[key] as Style;
        }
        catch (Exception ex) { Diag.Silent("ThemeCustomEditor.Look", ex); return null; }
    }

    public static FrameworkElement Build()
    {
        var root = new StackPanel();
        // Every closure below shares this single instance and changes it in place.
        var cc = ThemeManager.LoadCustom();
        var rows = new StackPanel();

        // Hàng chuyển nền sáng / tối.
        var darkRow = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var sw = new ToggleButton { IsChecked = cc.Dark, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        if (Look("Switch") is Style sw1) sw.Style = sw1;
        DockPanel.SetDock(sw, Dock.Right);
        darkRow.Children.Add(sw);
        var darkText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        darkText.Children.Add(new TextBlock { Text = L("Nền tối", "Dark base"), FontWeight = FontWeights.SemiBold });
        darkText.Children.Add(new TextBlock
        {
            Text = L("Đổi nền sáng / tối: nền, thẻ, chữ tự về bộ màu hợp, màu nhấn giữ nguyên.",
                     "Switch light / dark: background, cards and text reset to matching colors, accent is kept."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            FontSize = 12.5,
        });
        darkRow.Children.Add(darkText);
        root.Children.Add(darkRow);
        root.Children.Add(rows);

        // Saves the whole model each time, whichever field changed.
        void Save() { ThemeManager.SaveCustom(cc); }

        // Rows read get() only while they are being built, so after the switch or a reset they
        // must be recreated to show the new values and the preset list for the current base.
        void Rebuild()
        {
            rows.Children.Clear();
            rows.Children.Add(ColorRow(L("Màu nhấn", "Accent"), L("Nút chính, mục đang chọn, liên kết", "Main buttons, selection, links"),
                ThemeCustom.AccentPresets, () => cc.Accent, v => { cc.Accent = v; Save(); }));
            rows.Children.Add(ColorRow(L("Màu nền", "Background"), L("Nền cửa sổ", "Window background"),
                cc.Dark ? ThemeCustom.DarkBg : ThemeCustom.LightBg, () => cc.Background, v => { cc.Background = v; Save(); }));
            rows.Children.Add(ColorRow(L("Màu thẻ", "Cards"), L("Nền các thẻ, khung, ô nhập", "Cards, panels, inputs"),
                cc.Dark ? ThemeCustom.DarkSurface : ThemeCustom.LightSurface, () => cc.Surface, v => { cc.Surface = v; Save(); }));
            rows.Children.Add(ColorRow(L("Màu chữ", "Text"), L("Chữ chính (chữ phụ tự nhạt hơn)", "Main text (secondary text is derived)"),
                cc.Dark ? ThemeCustom.DarkText : ThemeCustom.LightText, () => cc.Text, v => { cc.Text = v; Save(); }));
        }

        sw.Click += (s, e) =>
        {
            // By the time Click runs, IsChecked already holds the new state. Background, surface
            // and text are replaced with the defaults for that base, but the accent is left
            // untouched.
            var normal = CustomColors.Defaults(sw.IsChecked == true);
            cc.Dark = normal.Dark;
            cc.Background = normal.Background;
            cc.Surface = normal.Surface;
            cc.Text = normal.Text;
            Save();
            Rebuild();
        };

        // Runs after Rebuild and the switch handler are defined, so the first rows come from the
        // loaded model.
        Rebuild();

        // Đặt lại (giữ kiểu sáng hay tối đang chọn).
        var reset = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var rb = new Button { Content = L("Đặt lại mặc định", "Reset to default"), MinWidth = 120 };
        if (Look("BtnSoft") is Style bs) rb.Style = bs;
        rb.Click += (s, e) =>
        {
            // Uses the current Dark flag, so the base stays the same; unlike the switch, the
            // accent is reset too.
            var d = CustomColors.Defaults(cc.Dark);
            cc.Accent = d.Accent;
            cc.Background = d.Background;
            cc.Surface = d.Surface;
            cc.Text = d.Text;
            Save();
            Rebuild();
        };
        reset.Children.Add(rb);
        root.Children.Add(reset);

        return root;
    }

    private static SolidColorBrush Br(string hex)
    {
        // ConvertFromString throws on text it cannot parse, so callers pass either a preset or a
        // value already checked by TryHex. Freezing makes the brush read-only.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Lays out one color field in two columns: a 150-pixel label column and a wrapping panel
    /// holding the swatches, the text box and the preview.
    /// </summary>
    private static FrameworkElement ColorRow(string title, string desc, string[] presets, Func<string> get, Action<string> set)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 12, 0) };
        left.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        left.Children.Add(new TextBlock { Text = desc, TextWrapping = TextWrapping.Wrap, Opacity = 0.7, FontSize = 12 });
        grid.Children.Add(left);

        var right = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        var box = new TextBox
        {
            Width = 92,
            Text = get(),
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(6, 0, 6, 0),
            FontFamily = new FontFamily("Consolas"),
        };
        var preview = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        preview.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        // Invalid text, such as a half-typed "#12", leaves the previous preview color in place.
        void SyncPreview(string hex) { if (ThemeCustom.TryHex(hex, out var h)) preview.Background = Br(h!); }
        SyncPreview(get());

        foreach (string p in presets)
        {
            string hex = p;
            var sw = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = Br(hex),
                Margin = new Thickness(0, 2, 6, 2),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = hex,
                BorderThickness = new Thickness(string.Equals(hex, get(), StringComparison.OrdinalIgnoreCase) ? 3 : 1),
            };
            // The swatch that matches the current value, ignoring case, starts with a thick accent
            // border.
            sw.SetResourceReference(Border.BorderBrushProperty, string.Equals(hex, get(), StringComparison.OrdinalIgnoreCase) ? "AccentBrush" : "LineStrongBrush");
            sw.MouseLeftButtonUp += (s, e) =>
            {
                set(hex);
                // Setting the text also raises TextChanged, which syncs the preview again.
                box.Text = hex;
                SyncPreview(hex);
                // Đồng bộ viền các ô mẫu trong hàng
                foreach (UIElement u in right.Children)
                    if (u is Border b && b.ToolTip is string ht)
                    {
                        // The tooltip string is used as the swatch's hex key. This comparison is
                        // case-sensitive, whereas the first marking ignores case.
                        bool on = ht == hex;
                        b.BorderThickness = new Thickness(on ? 3 : 1);
                        b.SetResourceReference(Border.BorderBrushProperty, on ? "AccentBrush" : "LineStrongBrush");
                    }
            };
            right.Children.Add(sw);
        }
        right.Children.Add(box);
        right.Children.Add(preview);

        void Apply()
        {
            // Normalizes the input: "f0a" becomes "#FF00AA" and is written back into the box. The
            // value is saved only when it differs from the current one, so Enter followed by
            // losing focus saves just once. Invalid text is left as typed and the model is not
            // changed.
            if (ThemeCustom.TryHex(box.Text, out var h) && !string.Equals(h, get(), StringComparison.OrdinalIgnoreCase))
            {
                box.Text = h;
                SyncPreview(h!);
                set(h!);
            }
        }
        box.LostFocus += (s, e) => Apply();
        box.KeyDown += (s, e) => { if (e.Key == Key.Enter) Apply(); };
        // Updates the preview live while typing, without saving.
        box.TextChanged += (s, e) => SyncPreview(box.Text);
        return grid;
    }
}
