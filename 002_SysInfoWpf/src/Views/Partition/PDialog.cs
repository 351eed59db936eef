/*
 * Builds the frameless, theme-aware shell shared by the partition dialogs, plus helpers that
 * subclasses use to fill the scrollable Body panel with text, banners, inputs, form grids, number
 * boxes and selectable tiles. The constructor lays out a header, the Body and a footer holding
 * Cancel and Ok. Subclasses must add their rows to Body before the window's Loaded event, because
 * Loaded then hides an empty hint or subtitle and runs Polish. Polish may regroup Body's direct
 * children into one card, wraps long checkbox text and plays an opening animation. Ok closes the
 * dialog only when the overridable Validate returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SysInfoWpf.Views.Partition;

/// <summary>Base hộp thoại quản lý phân vùng: khung, tiêu đề, nút bấm.
/// Lớp con đặt field trong <see cref="Body"/>. Label theo ngôn ngữ.</summary>
public class PDialog : Window
{
    /// <summary>
    /// Subclasses add their rows here. The constructor places it under the header inside the scroll
    /// area. Polish may later move its children into a card, so references to Body.Children
    /// positions are only stable until Loaded.
    /// </summary>
    protected readonly StackPanel Body = new StackPanel();
    /// <summary>
    /// Both are created in the constructor. Cancel is the IsCancel button, and CloseButtonClicked
    /// raises Cancel's Click so subclass Cancel handlers also run for the header close button.
    /// </summary>
    protected readonly Button Ok, Cancel;
    /// <summary>
    /// Muted text on the left of the footer. The constructor fills it with a backup warning for
    /// matching titles. If it is still empty at Loaded, it is collapsed.
    /// </summary>
    protected readonly TextBlock FooterHint;
    /// <summary>
    /// Second line under the title, for subclasses to fill. It is collapsed at Loaded when its text
    /// is empty.
    /// </summary>
    protected readonly TextBlock Subtitle;
    /// <summary>
    /// Glyph shown in the header tile. It is set from GlyphFor(title) in the constructor and can be
    /// replaced through SetIcon.
    /// </summary>
    private readonly TextBlock _icon;
    /// <summary>
    /// Header icon tile. Its background follows the AccentBrush resource until SetIcon is given a
    /// colour.
    /// </summary>
    private readonly Border _iconTile = new Border
    {
        Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
        Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// Vietnamese-only constant. It is not routed through L, so it reads the same in both language
    /// modes.
    /// </summary>
    public const string Disclaimer = "ĐIỀU KHOẢN MIỄN TRỪ TRÁCH NHIỆM: Phân hệ chia ổ được cung cấp MIỄN PHÍ, theo nguyên trạng (As-Is). Người dùng BẮT BUỘC tự sao lưu dữ liệu quan trọng ra thiết bị lưu trữ ngoài trước khi thực hiện. Trong phạm vi tối đa pháp luật cho phép, tác giả và phần mềm KHÔNG chịu trách nhiệm cho MỌI mất mát/hư hỏng dữ liệu, gián đoạn hay hỏng hóc — dù do lỗi phần mềm, mất điện/sập nguồn/tuột sạc, lỗi phần cứng tiềm ẩn, hay thao tác của người dùng. Nếu không đồng ý, vui lòng không sử dụng chức năng này.";

    /// <summary>
    /// Chooses between the two strings on each call, so text built later reflects the current
    /// LanguageManager.IsEnglish value.
    /// </summary>
    protected static string L(string vi, string en) =>
        Services.LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// width is the requested content width. Values below 460 are raised to 460, then 32 is added
    /// for the shell's 16-pixel margin on each side.
    /// </summary>
    public PDialog(Window owner, string title, string okText, double width = 520)
    {
        Owner = owner;
        Title = title;
        // Example: width 520 gives 552, and width 300 gives 492.
        Width = Math.Max(width, 460) + 32;   // đủ rộng cho các hàng nhiều ô
        // Only the width is fixed. The height follows the content, with the scroll area capping
        // how tall the body can grow.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // Clamping runs after Width and SizeToContent are set, so the screen limits apply to those
        // values.
        SysInfoWpf.Controls.DialogSizing.ClampMaxSize(this);   // giới hạn MaxWidth/MaxHeight theo màn hình
        SysInfoWpf.Controls.DialogSizing.ClampMinSize(this);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;             // bỏ viền Windows
        // WPF requires WindowStyle.None for AllowsTransparency. The transparent background lets
        // the rounded shell and its drop shadow show through.
        AllowsTransparency = true;                  // cần để bo góc + bóng tự vẽ
        Background = Brushes.Transparent;
        SysInfoWpf.Controls.Backdrop.AttachTo(this);
        // The UiFont resource is optional. If the application has none, the window keeps the
        // default font.
        if (Application.Current?.TryFindResource("UiFont") is FontFamily ui) FontFamily = ui;

        // The footer is added first and docked to the bottom. The ScrollViewer added last fills
        // the remaining space, so the buttons stay visible while the body scrolls.
        var dock = new DockPanel();
        FooterHint = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        Subtitle = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        _icon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White,
        };
        // This button's caption is fixed and does not pass through L, unlike the other text in
        // this file.
        Cancel = new Button { MinWidth = 96, MinHeight = 32, Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true, Content = "Hủy" };
        // IsDefault lets Enter trigger Ok. Its caption is set later from okText.
        Ok = new Button { MinWidth = 96, MinHeight = 32, Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };

        // Footer chỉ để điều khiển — không đặt cạnh tiêu đề, tránh tranh vùng với nút đóng
        var footer = new Border
        {
            Padding = new Thickness(22, 12, 22, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 14, 14)
        };
        // Resource references rather than fixed brushes let the footer follow theme changes while
        // the dialog is open.
        footer.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        footer.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var fg = new Grid();
        // The star column takes the hint text and wraps it. The Auto column is sized to the Cancel
        // and Ok buttons.
        fg.ColumnDefinitions.Add(new ColumnDefinition());
        fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FooterHint.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        fg.Children.Add(FooterHint);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { Cancel, Ok } };
        Grid.SetColumn(buttons, 1);
        fg.Children.Add(buttons);
        footer.Child = fg;
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);

        // Body của hộp thoại — cuộn khi nội dung dài
        var content = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        // Header row: icon tile docked left, close button docked right, and the title stack
        // filling the middle.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        _iconTile.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        // The icon is chosen from the title text through GlyphFor, not from the subclass type.
        _icon.Text = GlyphFor(title);
        // Lower-cased once so the keyword test below is case-insensitive. A null title becomes an
        // empty string, which matches no keyword and leaves the hint empty.
        var tl = (title ?? "").ToLowerInvariant();
        // Substring match on both Vietnamese and English keywords. Example: "Resize partition"
        // lowers to "resize partition", which contains "resize", so the footer shows the backup
        // warning.
        if (new[] { "di chuyển", "đổi kích thước", "mở rộng", "chia", "gộp", "sao chép", "xóa", "định dạng",
                    "chuyển", "move", "resize", "extend", "split", "merge", "copy", "delete", "wipe",
                    "format", "convert", "migrate" }.Any(k => tl.Contains(k)))
            FooterHint.Text = L("⚠  Nên sao lưu dữ liệu trước khi thay đổi phân vùng.",
                                "⚠  Back up your data before changing partitions.");
        _iconTile.Child = _icon;
        DockPanel.SetDock(_iconTile, Dock.Left);
        head.Children.Add(_iconTile);
        // Nút đóng tùy biến: không khung, không nền xanh — chỉ hover tint kiểu ghost
        var closeGlyph = new TextBlock
        {
            Text = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12
        };
        closeGlyph.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // Uses the flat template so it shows only a grey hover tint. IsTabStop false keeps
        // keyboard focus moving between the form controls and the footer buttons.
        var closeBtn = new Button
        {
            Content = closeGlyph, Width = 32, Height = 32, Padding = new Thickness(0),
            Template = FlatButtonTemplate(), VerticalAlignment = VerticalAlignment.Top,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Đóng (Esc)", IsTabStop = false,
        };
        // Cancel's handlers run first through CloseButtonClicked, then Close is called.
        closeBtn.Click += (_, _) => { CloseButtonClicked(); Close(); };
        DockPanel.SetDock(closeBtn, Dock.Right);
        head.Children.Add(closeBtn);
        // A transparent background makes the whole header hit-testable, so clicks between elements
        // also start a drag.
        head.Background = Brushes.Transparent;   // vùng bắt chuột để kéo
        head.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws InvalidOperationException when the left button is not down. The
            // check and the catch keep that from escaping; the exception is passed to
            // Services.Diag.Silent instead.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                try { DragMove(); } catch (InvalidOperationException ex) { Services.Diag.Silent("PartitionDialogs.Catch", ex); }
        };
        var headText = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        headText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Subtitle.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        head.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { headText, Subtitle } });
        content.Children.Add(head);
        content.Children.Add(Body);
        // Caps the body at 80% of the work-area height, then the scroll bar appears. Example: a
        // 1040-pixel work area gives a 832-pixel maximum.
        dock.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height * 0.8 });

        Ok.Content = okText;
        // The PrimaryButton style is optional. Without it, Ok keeps the default button look.
        if (Application.Current?.TryFindResource("PrimaryButton") is Style ps) Ok.Style = ps;
        // Setting DialogResult closes a dialog opened with ShowDialog. While the overridable
        // Validate returns false, the window stays open.
        Ok.Click += (_, _) => { if (Validate()) DialogResult = true; };

        // The 16-pixel margin leaves room for the drop shadow inside the transparent window. This
        // is the same 32 pixels added to the width above.
        var shell = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Margin = new Thickness(16) };
        shell.Child = dock;
        shell.Effect = new System.Windows.Media.Effects.DropShadowEffect
        { BlurRadius = 28, ShadowDepth = 6, Direction = 270, Opacity = 0.28 };
        shell.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        shell.SetResourceReference(Border.BorderBrushProperty, "GlassRimBrush");
        // Content is assigned only after the tree is complete. The shell is also passed to Polish
        // for the opening animation.
        Content = shell;
        // Runs after subclass constructors have finished filling the text fields and Body. That is
        // why empty checks and card wrapping happen here rather than in this constructor.
        Loaded += (_, _) => { if (FooterHint.Text.Length == 0) FooterHint.Visibility = Visibility.Collapsed; if (Subtitle.Text.Length == 0) Subtitle.Visibility = Visibility.Collapsed; Polish(shell); };
    }

    /// <summary>Esc / nút đóng ✕ — bỏ qua nếu nút Hủy đã disabled (đang tác vụ).</summary>
    protected virtual void CloseButtonClicked()
    {
        // Only a Cancel button that is both enabled and visible gets its Click raised. This lets a
        // subclass disable Cancel during work so its handlers are skipped. Close still follows in
        // the close-button handler.
        if (Cancel.IsEnabled && Cancel.Visibility == Visibility.Visible)
            Cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Dialog tự bọc các phần tử con trực tiếp của Body vào "thẻ" (card);
    /// lớp con tự dựng card thì trả false để tránh bọc đôi.</summary>
    protected virtual bool AutoCard => true;

    /// <summary>Bọc các hàng/khối trong Body thành "thẻ" (card) kiểu hiện đại:
    /// nền đậm hơn dialog, viền mỏng, góc bo. Bỏ qua nếu Body đã có Border (không phải banner).</summary>
    private void Polish(Border shell)
    {
        // Any exception during polishing is logged and swallowed, so layout or animation trouble
        // never stops the dialog from showing.
        try
        {
            // ===== Card tự bọc: PDialog TỰ bao các phần tử con trực tiếp của Body =====
            var kids = Body.Children.OfType<FrameworkElement>().ToList();
            // Any direct Border child not tagged "banner" counts as already carded. This includes
            // borders from Section (untagged) and Card (tagged "card"), so dialogs using those
            // helpers are never wrapped twice.
            bool alreadyCarded = kids.Any(k => k is Border b && !Equals(b.Tag, "banner"));
            // Wrapping needs AutoCard true, no existing card, and at least two non-banner
            // children. Example: Text, Banner, Input label and TextBox gives three non-banner
            // children, so they are wrapped.
            if (AutoCard && !alreadyCarded && kids.Count(k => !Equals(k.Tag, "banner")) >= 2)
            {
                // Same rounded Surface2Brush/LineBrush look as the Card helper, tagged "card" the
                // same way.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 14),
                    BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 4), Tag = "card",
                };
                card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
                card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                var inner = new StackPanel();
                // Body is cleared before re-adding. A child can have only one logical parent, so
                // the elements must be detached first.
                Body.Children.Clear();
                // Banner cảnh báo GIỮ NGOÀI card để vẫn nổi bật
                foreach (var banner in kids.Where(k => Equals(k.Tag, "banner"))) Body.Children.Add(banner);
                // Banners were re-added first, so they end up above the card regardless of where
                // they were created. Example: [Text, Banner, Label, TextBox] becomes [Banner,
                // card{Text, Label, TextBox}].
                foreach (var k in kids.Where(k => !Equals(k.Tag, "banner"))) inner.Children.Add(k);
                card.Child = inner;
                Body.Children.Add(card);
            }
            // ===== Wrap chữ của checkbox dài (không bị cắt) =====
            double textMax = Math.Max(200, Width - 32 - 44 - 60);   // shell margin + cuộn bar + card padding
            // Walks the whole logical tree under Body, including nested panels and cards. Only
            // checkboxes whose Content is a TextBlock get wrapping and a width cap; plain string
            // content is left as is.
            foreach (var cb in FindAll<CheckBox>(Body))
                if (cb.Content is TextBlock tb) { tb.TextWrapping = TextWrapping.Wrap; tb.MaxWidth = textMax; }

            // Skips the fade and scale animation when Windows client-area animations are turned
            // off.
            if (!SystemParameters.ClientAreaAnimation) return;
            // The shell starts at 98% size and zero opacity, then both ease to full over 160 ms
            // from the centre origin.
            var scale = new ScaleTransform(0.98, 0.98);
            shell.RenderTransformOrigin = new Point(0.5, 0.5);
            shell.RenderTransform = scale;
            var dur = new Duration(TimeSpan.FromMilliseconds(160));
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            shell.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.98, 1.0, dur) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.98, 1.0, dur) { EasingFunction = ease });
        }
        catch (Exception ex) { Services.Diag.Silent("PartitionDialogs.Polish", ex); }
    }

    /// <summary>
    /// Recursive depth-first search of the logical tree. Matches are yielded before their own
    /// children, and the search continues into a matched element. Content inside control templates
    /// is not reached because only logical children are visited.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(DependencyObject? root) where T : DependencyObject
    {
        // A null root yields nothing, so callers can pass an optional element without checking it.
        if (root == null) yield break;
        // OfType skips non-DependencyObject logical children, such as plain strings set as
        // Content.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T t) yield return t;
            foreach (var d in FindAll<T>(child)) yield return d;
        }
    }

    /// <summary>Đặt biểu tượng + màu nền ô biểu tượng theo hành động.</summary>
    protected void SetIcon(string glyph, Color? tile = null)
    {
        // Replaces the glyph GlyphFor chose in the constructor.
        _icon.Text = glyph;
        // With no colour, the tile keeps its AccentBrush resource reference. A colour sets a local
        // brush that no longer follows theme changes.
        if (tile is { } c) _iconTile.Background = new SolidColorBrush(c);
    }

    /// <summary>Biểu tượng theo hành động — theo tên hộp thoại, không phải theo lớp nào gọi.</summary>
    private static string GlyphFor(string t)
    {
        // The first matching test wins, so the order of the checks matters.
        t = (t ?? "").ToLowerInvariant();
        // This set matches fewer English words than the footer keyword list. Example: "Move
        // partition" contains none of these terms and falls through to the default glyph.
        if (t.Contains("di chuyển") || t.Contains("đổi kích thước")) return "\uE740";     // MoveToFolder
        if (t.Contains("mở rộng")) return "\uE8A0";                                       // Expand
        if (t.Contains("chia")) return "\uE8C6";                                          // Split
        if (t.Contains("gộp") || t.Contains("merge")) return "\uE8F4";
        if (t.Contains("sao chép") || t.Contains("chuyển windows")) return "\uE8C8";      // Copy
        // Checked before the plain "xóa" test. A title containing "xóa sạch" would otherwise also
        // match "xóa" and get the other glyph.
        if (t.Contains("xóa sạch")) return "\uE75C";                                      // Broom
        if (t.Contains("xóa")) return "\uE74D";                                           // Delete
        if (t.Contains("định dạng") || t.Contains("cluster") || t.Contains("fat32")) return "\uE8B7";  // Format
        // Placed after the copy, delete and format checks, so a title that matches both an earlier
        // term and "tạo" keeps the earlier glyph.
        if (t.Contains("tạo")) return "\uE710";                                           // Add
        if (t.Contains("ký tự") || t.Contains("letter")) return "\uE8AC";                 // Ký tự ổ
        if (t.Contains("tên") || t.Contains("label") || t.Contains("serial") || t.Contains("mã loại")) return "\uE70F";  // Edit
        if (t.Contains("bitlocker")) return "\uE72E";                                     // Mở khóa/khóa
        if (t.Contains("khôi phục")) return "\uE777";                                     // Refresh/undo
        if (t.Contains("kiểm tra")) return "\uE9D9";                                      // Kiểm tra
        if (t.Contains("thuộc tính")) return "\uE946";                                    // Info
        if (t.Contains("áp dụng") || t.Contains("thực hiện")) return "\uE73E";            // Check
        return "\uE7EE";                                                                  // Phân vùng (mặc định)
    }

    /// <summary>Bấm OK → kiểm tra; nếu trả false giữ mở (hiển thị lỗi).</summary>
    protected virtual bool Validate() => true;

    /// <summary>Message boxes owned by this dialog (PMsg).</summary>
    protected bool Ask(string text, string? title = null, bool warning = false) => PMsg.Ask(this, text, title ?? Title, warning);
    /// <summary>
    /// Like Ask and YesNoCancel, it makes this dialog the owner and uses the window Title when no
    /// title is passed.
    /// </summary>
    protected void Info(string text, string? title = null) => PMsg.Info(this, text, title ?? Title);
    protected MessageBoxResult YesNoCancel(string text, string? title = null, MessageBoxImage img = MessageBoxImage.Question)
        => PMsg.YesNoCancel(this, text, title ?? Title, img);

    // Chọn chuỗi theo ngôn ngữ (giống L)
    protected static string Lx(string vi, string en) => Services.LanguageManager.IsEnglish ? en : vi;

    /// <summary>Chữ giải thích đặt trong body.</summary>
    protected TextBlock Text(string t, double size = 13, bool bold = false, string brush = "TextBrush")
    {
        // Each call appends to Body in call order. The brush argument is a resource key, so the
        // text colour follows theme changes.
        var tb = new TextBlock { Text = t, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) };
        tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        Body.Children.Add(tb);
        return tb;
    }

    /// <summary>Banner cảnh báo — nền sáng tông + chữ đậm tông cùng màu.
    /// Dark mode: chữ làm sáng lên, nền là màu chữ gốc bán trong suốt.</summary>
    protected Border Banner(string t, Color bg, Color fg)
    {
        // Moves a channel 62% of the way toward 255. Example: 100 becomes 100 + 155 × 0.62 =
        // 196.1, truncated by the byte cast to 196; 255 stays 255.
        static byte Up(byte v) => (byte)(v + (255 - v) * 0.62);
        // tone and bg are computed from the original fg before fg is reassigned. The dark
        // background is the original text colour at alpha 85 out of 255.
        if (Services.ThemeManager.IsDark) { var tone = Color.FromRgb(Up(fg.R), Up(fg.G), Up(fg.B)); bg = Color.FromArgb(85, fg.R, fg.G, fg.B); fg = tone; }
        var row = new DockPanel();
        var icon = new TextBlock
        {
            Text = "\uE7BA", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16, Foreground = new SolidColorBrush(fg), Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Top
        };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = t, Foreground = new SolidColorBrush(fg), TextWrapping = TextWrapping.Wrap, FontSize = 12.5 });
        // The border is also tinted from fg, at alpha 64 out of 255. It uses the possibly
        // lightened fg.
        var b = new Border
        {
            Background = new SolidColorBrush(bg), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 6, 0, 6),
            Tag = "banner",   // PDialog.Polish KHÔNG bọc vào card
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, fg.R, fg.G, fg.B))
        };
        // The "banner" tag both keeps this element out of Polish's auto-card and stops it from
        // counting as an existing card.
        b.Child = row;
        Body.Children.Add(b);
        return b;
    }

    /// <summary>Nhãn + ô nhập.</summary>
    protected TextBox Input(string label, string value)
    {
        // Text appends the label to Body first, so the label always sits directly above the box
        // added below. Its margin is then widened on top.
        var _lbl = Text(label, 12, true, "TextMutedBrush");
        _lbl.Margin = new Thickness(0, 10, 0, 4);
        var tb = new TextBox { Text = value, Padding = new Thickness(8, 5, 8, 5), MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center };
        Body.Children.Add(tb);
        return tb;
    }

    /// <summary>Nhãn + combo.</summary>
    protected ComboBox Combo(string label, IEnumerable<object> items, object? selected)
    {
        // The label goes in through Text before the combo is appended, giving the same
        // label-above-control order as Input.
        var _lbl = Text(label, 12, true, "TextMutedBrush");
        _lbl.Margin = new Thickness(0, 10, 0, 4);
        var cb = new ComboBox { MinHeight = 32, Padding = new Thickness(8, 4, 8, 4) };
        foreach (var i in items) cb.Items.Add(i);
        // With no selected value, the first item is selected; with no items, nothing is selected.
        cb.SelectedItem = selected ?? (cb.Items.Count > 0 ? cb.Items[0] : null);
        Body.Children.Add(cb);
        return cb;
    }

    /// <summary>Tạo section "N. Tiêu đề" + sub-hint xám. Trả về StackPanel để đặt nội dung.</summary>
    protected StackPanel Section(string step, string title, string hint)
    {
        // Unlike Card, this Border has no tag. As a non-banner Border it still stops Polish from
        // auto-carding the Body.
        var bdr = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 14),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 8),
        };
        bdr.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        bdr.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var hd = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Số bước trong vòng tô accent
        var badge = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = step, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The badge is a 26 by 26 circle with a 13 corner radius. Step text should stay short to
        // fit inside it.
        badge.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        DockPanel.SetDock(badge, Dock.Left);
        hd.Children.Add(badge);
        var titles = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold };
        titles.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var titleStack = new StackPanel { Children = { titles } };
        // The hint line is added only when hint is non-empty, so passing null or "" leaves just
        // the title.
        if (!string.IsNullOrEmpty(hint))
        {
            var hintTb = new TextBlock { Text = hint, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
            hintTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            titleStack.Children.Add(hintTb);
        }
        hd.Children.Add(titleStack);

        // Callers add their content to this returned panel, not to Body, so it lands inside the
        // section card under the header.
        var body = new StackPanel();
        bdr.Child = new StackPanel { Children = { hd, body } };
        Body.Children.Add(bdr);
        return body;
    }

    /// <summary>Card nhỏ có nhãn tiêu đề (+ control tùy chọn bên phải). Trả về StackPanel.</summary>
    protected StackPanel Card(string title, FrameworkElement? titleRight = null)
    {
        // Tagged "card" so Polish treats the Body as already carded.
        var card = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 2, 0, 8), Tag = "card",
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var lbl = new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // LastChildFill makes the label, added last, take the space left of the optional
        // right-hand control.
        var hd = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        // The right-hand control must be docked and added before the label. A DockPanel fills only
        // its last child with the remaining space.
        if (titleRight != null) { DockPanel.SetDock(titleRight, Dock.Right); hd.Children.Add(titleRight); }
        hd.Children.Add(lbl);

        // The returned panel already holds the header as its first child, so caller content goes
        // below the title.
        var inner = new StackPanel();
        inner.Children.Add(hd);
        card.Child = inner;
        Body.Children.Add(card);
        return inner;
    }

    /// <summary>Lưới form gọn 2 cột (cách nhau 14px). Dùng Field/FieldText cho trường.</summary>
    protected static Grid Form(StackPanel host)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        // The columns are star, 14-pixel gap, then star. Fields go in columns 0 and 2. Using
        // column 0 with colSpan 3 gives a full-width field.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        host.Children.Add(g);
        return g;
    }

    /// <summary>
    /// Adds Auto-height rows until the requested row exists, so callers can place rows in any
    /// order. Example: placing at row 2 in an empty grid creates rows 0, 1 and 2.
    /// </summary>
    private static void Place(Grid g, FrameworkElement e, int row, int col)
    {
        while (g.RowDefinitions.Count <= row) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(e, row); Grid.SetColumn(e, col); g.Children.Add(e);
    }

    /// <summary>Ô nhãn thống nhất cho lưới 2 cột: nhãn nhỏ, đậm vừa (TextMuted 12 bold).</summary>
    private static StackPanel FieldCell(string label)
    {
        // Returns a panel holding only the label. Field and FieldText append their control beneath
        // it.
        var l = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 3) };
        l.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        return new StackPanel { Margin = new Thickness(0, 0, 0, 4), Children = { l } };
    }

    /// <summary>Combo trong lưới 2 cột (cao 36, font 13).</summary>
    protected static ComboBox Field(Grid g, int row, int col, string label, IEnumerable<object> items, int colSpan = 1)
    {
        var cb = new ComboBox { Height = 36, Padding = new Thickness(10, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
        foreach (var i in items) cb.Items.Add(i);
        // Unlike Combo, there is no selected-value argument. The first item is selected, or none
        // (-1) when items is empty.
        cb.SelectedIndex = cb.Items.Count > 0 ? 0 : -1;
        var cell = FieldCell(label);
        cell.Children.Add(cb);
        Place(g, cell, row, col);
        // The span is applied to the labelled cell, so label and control stretch together across
        // the columns.
        Grid.SetColumnSpan(cell, colSpan);
        return cb;
    }

    /// <summary>Ô văn bản trong lưới 2 cột (cao 36, font 13).</summary>
    protected static TextBox FieldText(Grid g, int row, int col, string label, string value, int colSpan = 1)
    {
        var tb = new TextBox { Text = value, Height = 36, Padding = new Thickness(4, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
        var cell = FieldCell(label);
        cell.Children.Add(tb);
        Place(g, cell, row, col);
        Grid.SetColumnSpan(cell, colSpan);
        return tb;
    }

    /// <summary>Nút phẳng (không khung): hover =
    /// xám mờ — thay cho nút mặc định có khung.</summary>
    private static ControlTemplate FlatButtonTemplate()
    {
        // The border is named "bd" so the hover trigger's setter below can target it inside the
        // template.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        // Targeting ButtonBase lets the same template serve both the header close Button and the
        // RepeatButton spinners.
        var t = new ControlTemplate(typeof(ButtonBase)) { VisualTree = bd };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        // The hover tint is a grey at alpha 48. It replaces the transparent background only while
        // the mouse is over the button.
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)), "bd"));
        t.Triggers.Add(hover);
        return t;
    }

    /// <summary>
    /// A RepeatButton keeps firing Click every 60 ms while held. Focusable false means clicking it
    /// does not take focus from the text box, so SizeRow's LostFocus commit is not triggered by
    /// spinning.
    /// </summary>
    private static RepeatButton Spin(string glyph, Action click)
    {
        var btn = new RepeatButton
        {
            Content = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 9
            },
            Width = 26, Height = 16, Interval = 60, Focusable = false,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = FlatButtonTemplate()
        };
        ((TextBlock)btn.Content).SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // The Click handler only forwards to the caller's action. Any value change belongs to that
        // action.
        btn.Click += (_, _) => click();
        return btn;
    }

    /// <summary>Ô số dạng Windows 11: một khung duy nhất chứa ô nhập + 2 nút ∧/∨
    /// (thay spinner mặc định).</summary>
    protected static Border NumBox(out TextBox text, Action<int> spin)
    {
        // The text box has no border or background of its own; the outer Border drawn below
        // provides the visible frame.
        var t = new TextBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 4, 0), FontSize = 13.5
        };
        t.SetResourceReference(TextBox.ForegroundProperty, "TextBrush");
        t.GotKeyboardFocus += (_, _) => t.SelectAll();
        // When the box is not yet focused, the first click is handled and only focuses it.
        // GotKeyboardFocus then selects all, so typing replaces the value. Without this, the click
        // would place the caret and clear the selection.
        t.PreviewMouseLeftButtonDown += (_, e) =>
        {   // bấm lần đầu chỉ focus + select-all (kiểu ô số Windows) → nhập đè nhanh
            if (!t.IsKeyboardFocusWithin) { e.Handled = true; t.Focus(); }
        };
        // The first arrow calls spin(+1) and the second spin(-1). The delta is the only value
        // passed, so the caller decides the step size.
        var spins = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0),
            Children = { Spin("\uE70E", () => spin(+1)), Spin("\uE70D", () => spin(-1)) }
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(t);
        Grid.SetColumn(spins, 1);
        grid.Children.Add(spins);
        // 36 pixels high, matching the form fields built by Field and FieldText.
        var box = new Border { Height = 36, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = grid };
        box.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        box.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // The frame switches to AccentBrush while the text box has focus and back to LineBrush
        // when focus leaves.
        t.GotKeyboardFocus += (_, _) => box.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        t.LostKeyboardFocus += (_, _) => box.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // The inner TextBox is handed out through the out parameter. The returned Border is the
        // element to place in the layout.
        text = t;
        return box;
    }

    /// <summary>Hàng ô số: mỗi cột một nhãn trên ô số kiểu Windows + stepper.
    /// Nhãn null → bỏ qua cột đó (phần tử trả về là null).</summary>
    protected static TextBox[] SizeRow(StackPanel host, string[] labels,
        Action<TextBox, int> nudge, Action<TextBox> commit)
    {
        // Built as one grid row. Each present label adds a star column, with a 12-pixel gap column
        // in front of every column after the first.
        var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        // The array has one slot per label. Skipped labels leave their slot null, so indexes line
        // up with the labels array.
        var boxes = new TextBox[labels.Length];
        int n = 0;
        for (int i = 0; i < labels.Length; i++)
        {
            // Example: labels ["A", null, "B"] gives columns star, 12-pixel gap, star, and returns
            // [box, null, box].
            if (labels[i] == null) continue;
            if (n > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            TextBox? tb = null;
            // tb is declared inside the loop, so each closure captures its own variable. out
            // assigns it before any spin click can call nudge with it.
            var box = NumBox(out tb, d => nudge(tb!, d));
            // The value is committed both when focus leaves and on Enter. A user who presses Enter
            // and then tabs away triggers commit twice.
            tb!.LostFocus += (_, _) => commit(tb!);    // rời ô → xác nhận giá trị
            tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) commit(tb!); };
            // Nhãn PHẲNG (không khung, không màu nhấn); ô số bên dưới giữ kiểu box.
            var cap = new TextBlock { Text = labels[i], FontSize = 12, FontWeight = FontWeights.SemiBold,
                                      Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis };
            cap.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var cell = new StackPanel { Children = { cap, box } };
            // The cell goes into the column just added, which is always the last column
            // definition.
            Grid.SetColumn(cell, g.ColumnDefinitions.Count - 1);
            g.Children.Add(cell);
            boxes[i] = tb!;
            n++;
        }
        host.Children.Add(g);
        return boxes;
    }

    /// <summary>Ô đơn vị gọn (70px, cao 28): GB / MB / TB, mặc định GB.</summary>
    protected static ComboBox UnitPicker()
    {
        var u = new ComboBox { Width = 70, Height = 28, Padding = new Thickness(8, 2, 6, 2), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Đơn vị" };
        u.Items.Add("GB"); u.Items.Add("MB"); u.Items.Add("TB");
        // Index 0 is "GB", the default unit.
        u.SelectedIndex = 0;
        return u;
    }

    /// <summary>Tile chọn lựa: biểu tượng, tiêu đề, mô tả và nhãn nhỏ; bấm để chọn.</summary>
    protected static Border Tile(string icon, string title, string desc, string badge, Action? onClick)
    {
        // All four text parts are stacked vertically in a fixed order: icon, title, description,
        // small badge.
        var ic = new TextBlock { Text = icon, FontSize = 20, Margin = new Thickness(0, 0, 0, 6),
                                 FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") };
        ic.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var ti = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        ti.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var de = new TextBlock { Text = desc, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 6) };
        de.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // The small badge uses SurfaceBrush, the same background as the tile itself.
        var bg = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 1), HorizontalAlignment = HorizontalAlignment.Left,
                              Child = new TextBlock { Text = badge, FontSize = 10.5, FontWeight = FontWeights.SemiBold } };
        bg.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        // The 2-pixel border is the part that changes on hover and selection.
        var t = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 8, 8),
            Child = new StackPanel { Children = { ic, ti, de, bg } },
            Cursor = System.Windows.Input.Cursors.Hand
        };
        t.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        t.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // A null onClick leaves the tile clickable but doing nothing.
        t.MouseLeftButtonUp += (_, _) => onClick?.Invoke();
        // Hover changes the border only when the tile's Tag is not "sel", so a selected tile keeps
        // its accent border. The hover colour is a local brush that MouseLeave replaces with the
        // LineBrush reference again.
        t.MouseEnter += (_, _) => { if (!Equals(t.Tag, "sel")) t.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 0x3B, 0x82, 0xF6)); };
        t.MouseLeave += (_, _) => { if (!Equals(t.Tag, "sel")) t.SetResourceReference(Border.BorderBrushProperty, "LineBrush"); };
        return t;
    }

    /// <summary>Tô viền tile được chọn (accent) / bỏ chọn.</summary>
    protected static void SetTileSelected(Border tile, bool on)
    {
        // The Tag is the selection flag that Tile's hover handlers check. Clearing it lets hover
        // tinting work again.
        tile.Tag = on ? "sel" : null;
        if (on) tile.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        else tile.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
    }

    /// <summary>
    /// Shared invariant culture for subclasses, so number text they format or parse with it does
    /// not depend on the user's regional settings.
    /// </summary>
    protected static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
