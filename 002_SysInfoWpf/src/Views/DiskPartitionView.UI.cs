/*
 * Builds the disk partition view's WPF elements in code: the pending-operation queue card,
 * re-tinting of alert banners, a rounded button template, table row grids that hide columns by
 * width, text cells and file-system badges. Queue buttons call a view-model method (`RemoveAt`,
 * `UndoLast`, `Redo`, `Discard`) and then call `Build()`, so the card is recreated from `_vm`
 * rather than edited in place. `FitColumns` and `ApplyColumns` share the `_colShown` flag array.
 * `FitColumns` stores a new array and reapplies it to every grid tracked in `_tblRows`, and
 * `ApplyColumns` reads those flags for one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

/// <summary>Dựng giao diện + hàng chờ thao tác.</summary>
public partial class DiskPartitionView
{
    // ---------- Hàng chờ ----------
    private UIElement QueueCard()
    {
        var card = Card();
        card.CornerRadius = new CornerRadius(8);
        card.Padding = new Thickness(12, 10, 12, 12);
        card.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.14, Direction = 270 };
        // The cast assumes `Card()` returns a `Border` whose child is a `StackPanel`; any other
        // shape throws `InvalidCastException` here.
        var sp = (StackPanel)((Border)card).Child;
        // The count is read once and drives the badge, the empty branch, the loop bound and the
        // Apply label; click handlers that run later read the live queue instead.
        int n = _vm.PendingOperations.Count;
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var badge = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 0, 7, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Background = n > 0 ? AccentGradient() : new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Child = new TextBlock { Text = n.ToString(), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White },
        };
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        var qh = new TextBlock { Text = PartitionText.T("HÀNG CHỜ THAO TÁC"), FontSize = 11, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        qh.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        head.Children.Add(qh);
        sp.Children.Add(head);
        // For an empty queue the card shows only an icon, a message, a hint and, if redo is
        // possible, a Redo button, then returns early, so no Apply, Undo or Discard controls
        // exist.
        if (n == 0)
        {
            var c = new TextBlock { Text = "\uEDA2", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 34, Opacity = 0.32, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 4) };
            c.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            sp.Children.Add(c);
            var m = Muted(PartitionText.T("Chưa có thao tác nào"));
            m.HorizontalAlignment = HorizontalAlignment.Center;
            m.FontWeight = FontWeights.SemiBold;
            m.TextAlignment = TextAlignment.Center;
            sp.Children.Add(m);
            var h0 = Muted(PartitionText.T("Chọn phân vùng rồi chọn thao tác. Ổ đĩa chỉ thay đổi khi bấm Áp dụng."));
            h0.FontSize = 11; h0.TextAlignment = TextAlignment.Center;
            sp.Children.Add(h0);
            // When redo is unavailable the button is left out here, whereas the non-empty layout
            // keeps it and only disables it.
            if (_vm.CanRedo)
            {
                var rd = Ghost("\uE7A6", "Làm lại", "Làm lại (Ctrl+Y)", () => { _vm.Redo(); Build(); });
                rd.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(rd);
            }
            return card;
        }
        // Each row is a three-column grid: a 26-px step marker, wrapping description text that
        // takes the remaining width, and an auto-sized remove button.
        for (int i = 0; i < n; i++)
        {
            var op = _vm.PendingOperations[i];
            // The copy is needed because the C# `for` variable is shared across iterations;
            // capturing `i` directly would make every remove button use `n` after the loop ends.
            int idx = i;
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var num = new Grid();
            // A vertical connector is added for every row except the last, starting 18 px down so
            // it sits below the 18-px circle. For n = 3, rows 1 and 2 get a line and row 3 does
            // not.
            if (i < n - 1)
            {
                var line = new Border { Width = 2, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
                line.SetResourceReference(Border.BackgroundProperty, "LineStrongBrush");
                num.Children.Add(line);
            }
            num.Children.Add(new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
                Background = op.Irreversible ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : AccentGradient(),
                Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
            grid.Children.Add(num);
            var txt = new TextBlock
            {
                Text = (op.Irreversible ? "⚠ " : "") + "[Ổ " + op.DiskNumber + "] " + op.Description,
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 1, 4, 10), ToolTip = op.Description,
            };
            txt.SetResourceReference(TextBlock.ForegroundProperty, op.Irreversible ? "ErrBrush" : "TextBrush");
            Grid.SetColumn(txt, 1);
            grid.Children.Add(txt);
            var xb = new Button
            {
                Content = "✕", Padding = new Thickness(5, 0, 5, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = "Bỏ thao tác này (kèm các thao tác sau nó trên cùng ổ)",
                Cursor = Cursors.Hand, Template = ActionTemplate,
            };
            // The index removed is the row's position at build time, which is why the card is
            // rebuilt right after every change.
            xb.Click += (s, e) => { _vm.RemoveAt(idx); Build(); };
            Grid.SetColumn(xb, 2);
            grid.Children.Add(xb);
            sp.Children.Add(grid);
        }
        // The label carries the count, so three queued operations give "✓  " + translated "Áp
        // dụng" + " (3)".
        var apply = new Button
        {
            Content = new TextBlock { Text = "✓  " + PartitionText.T("Áp dụng") + " (" + n + ")", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
            Template = PillTemplate, Background = AccentGradient(), Foreground = Brushes.White,
            Cursor = Cursors.Hand, Height = 40, Margin = new Thickness(0, 4, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch, ToolTip = "Áp dụng các thao tác đang chờ (Ctrl+A)",
        };
        apply.Click += (s, e) => Apply();
        sp.Children.Add(apply);
        var actions = new WrapPanel();
        actions.Children.Add(Ghost("\uE7A7", "Hoàn tác", "Hoàn tác (Ctrl+Z)", () => { _vm.UndoLast(); Build(); }));
        var redo = Ghost("\uE7A6", "Làm lại", "Làm lại (Ctrl+Y)", () => { _vm.Redo(); Build(); });
        redo.IsEnabled = _vm.CanRedo;
        actions.Children.Add(redo);
        // Discard runs only if `Ask` confirms, and the prompt counts the queue at click time
        // rather than using `n`.
        actions.Children.Add(Ghost("\uE711", "Hủy tất cả", "Hủy tất cả (Ctrl+D)", () => { if (Ask("Hủy tất cả " + _vm.PendingOperations.Count + " thao tác đang chờ?")) { _vm.Discard(); Build(); } }));
        sp.Children.Add(actions);
        // The auto-tidy note appears only when `LastTidy` is non-empty.
        if (_vm.LastTidy.Length > 0)
        {
            var tidy = Muted("⚡ Đã tự tối ưu: " + _vm.LastTidy);
            tidy.FontSize = 11;
            tidy.Margin = new Thickness(2, 4, 0, 0);
            tidy.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            sp.Children.Add(tidy);
        }
        var est = Muted(ApplyEstimate.Short(_vm.PendingOperations));
        est.FontSize = 11;
        est.Margin = new Thickness(2, 4, 0, 0);
        sp.Children.Add(est);
        var hint = Muted("Ctrl+A áp dụng · Ctrl+Z hoàn tác · Ctrl+D hủy");
        hint.FontSize = 10.5;
        hint.Margin = new Thickness(2, 2, 0, 0);
        sp.Children.Add(hint);
        return card;
    }

    /// <summary>Giữ nhận diện cảnh báo bằng màu nhưng làm dịu độ bão hòa của các banner:
    /// đỏ → nền lỗi, cam → nền cảnh báo, xanh → nền bề mặt + nhấn, xám → nền bề mặt phụ.</summary>
    private void CalmAlertBanners()
    {
        // Only direct `Border` children of `Root` are examined; nested borders and non-solid
        // backgrounds are skipped.
        foreach (var b in Root.Children.OfType<Border>())
        {
            if (b.Background is not SolidColorBrush sb)
                continue;
            string? bg = null, bd = null;
            var c = sb.Color;
            // Matching is by exact RGB value, so a border in any other colour is left as it is.
            if (c == Color.FromRgb(127, 29, 29) || c == Color.FromRgb(185, 28, 28)) { bg = "ErrBgBrush"; bd = "ErrBrush"; }
            else if (c == Color.FromRgb(180, 83, 9)) { bg = "WarnBgBrush"; bd = "WarnBrush"; }
            else if (c == Color.FromRgb(30, 64, 175) || c == Color.FromRgb(29, 78, 216)) { bg = "SurfaceBrush"; bd = "AccentBrush"; }
            else if (c == Color.FromRgb(71, 85, 105)) { bg = "Surface2Brush"; bd = "LineStrongBrush"; }
            else continue;
            // Resource references rather than fixed brushes make the banner follow later changes
            // to these theme resources.
            b.SetResourceReference(Border.BackgroundProperty, bg);
            b.SetResourceReference(Border.BorderBrushProperty, bd);
            b.BorderThickness = new Thickness(1);
            // A depth-first walk through panels and decorators finds text below the banner; it
            // does not descend into `ContentControl` content such as button contents.
            var q = new Stack<DependencyObject>();
            q.Push(b.Child);
            while (q.Count > 0)
            {
                var o = q.Pop();
                // This is a reference comparison with the shared `Brushes.White`, so a separately
                // created white brush is not switched to `TextBrush`.
                if (o is TextBlock t && t.Foreground == Brushes.White) { t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush"); continue; }
                if (o is Panel p) { foreach (UIElement ch in p.Children) q.Push(ch); continue; }
                if (o is Decorator d && d.Child != null) q.Push(d.Child);
            }
        }
    }

    private static Brush AccentGradient()
    {
        // A new solid brush is created on each call and frozen, so it cannot be modified
        // afterwards.
        var b = new SolidColorBrush(Color.FromRgb(0, 95, 184));
        b.Freeze();
        return b;
    }

    /// <summary>Nút ghost nhỏ trong hàng chờ (hoàn tác/làm lại/hủy).</summary>
    private Button Ghost(string glyph, string text, string tip, Action act)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        var g = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        g.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var t = new TextBlock { Text = PartitionText.T(text), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        sp.Children.Add(g);
        sp.Children.Add(t);
        var b = new Button
        {
            Content = sp,
            Padding = new Thickness(8, 5, 10, 5), Margin = new Thickness(0, 0, 4, 2),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = tip, Template = ActionTemplate,
        };
        // Any exception from the action, including one thrown inside `Build()`, is logged as a
        // warning instead of propagating out of the click handler.
        b.Click += (s, e) => { try { act(); } catch (Exception ex) { Diag.Log("Partition", "Warn", "Nút hàng chờ lỗi: " + Diag.Reason(ex), ex); } };
        return b;
    }

    /// <summary>Nút tròn kiểu pill (Áp dụng...) dùng ControlTemplate + hover/pressed.</summary>
    private static ControlTemplate MakePillTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        // The border is named "Bd" so that the trigger setters below can target it by name.
        var bd = new FrameworkElementFactory(typeof(Border), "Bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // The template binding makes the border paint the button's own `Background`, for example
        // the accent brush set on Apply.
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(OpacityProperty, 0.9, "Bd"));
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(OpacityProperty, 0.78, "Bd"));
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, 0.45, "Bd"));
        // When several triggers are active, WPF applies the later one, so pressed (0.78) beats
        // hover (0.9) and disabled (0.45), added last, beats both.
        t.Triggers.Add(hover);
        t.Triggers.Add(pressed);
        t.Triggers.Add(disabled);
        return t;
    }

    private Grid RowGrid()
    {
        var g = new Grid();
        // One star column per entry in `Widths` gives every row the same proportions, so the cells
        // line up as a table.
        foreach (var w in Widths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        return g;
    }

    private void FitColumns(double width)
    {
        var shown = PartitionLayoutMath.VisibleColumns(width);
        // If the visible set is unchanged, the update stops here instead of touching every row on
        // each width change.
        if (shown.AsSpan().SequenceEqual(_colShown)) return;
        _colShown = shown;
        foreach (var (g, cells) in _tblRows)
            ApplyColumns(g, cells);
    }

    private void ApplyColumns(Grid g, string[]? cells)
    {
        // The loop is bounded by both `Widths` and the grid's real column count. Hidden columns
        // get zero width instead of being removed, so column indexes stay stable.
        for (int i = 0; i < Widths.Length && i < g.ColumnDefinitions.Count; i++)
            g.ColumnDefinitions[i].Width = _colShown[i]
                ? new GridLength(Widths[i], GridUnitType.Star)
                : new GridLength(0);
        // Only elements spanning exactly one column are shown or collapsed; anything spanning
        // several columns stays visible.
        foreach (UIElement e in g.Children)
            if (Grid.GetColumnSpan(e) == 1)
            {
                int col = Grid.GetColumn(e);
                if (col >= 0 && col < _colShown.Length)
                    e.Visibility = _colShown[col] ? Visibility.Visible : Visibility.Collapsed;
            }
        // Rows registered without cell text keep their tooltip unchanged.
        if (cells == null) return;
        var hidden = new List<string>();
        // Each hidden, non-empty cell is listed under its translated header. For example, with
        // column 1 hidden and cells ["C:", "100 GB"], the tooltip is "C:" followed by a line with
        // `Heads[1]`'s text + ": 100 GB". With nothing hidden, the tooltip is cleared.
        for (int i = 0; i < cells.Length && i < _colShown.Length; i++)
            if (!_colShown[i] && !string.IsNullOrEmpty(cells[i])) hidden.Add(PartitionText.T(Heads[i]) + ": " + cells[i]);
        g.ToolTip = hidden.Count > 0 ? cells[0] + "\n" + string.Join("\n", hidden) : null;
    }

    private static TextBlock Cell(string t, int col, bool bold = false, string brush = "TextBrush")
    {
        // Columns 1 to 3 are right-aligned and all others left-aligned; text that is too long is
        // cut with an ellipsis.
        var tb = new TextBlock { Text = t, FontSize = 12.5, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 7, 8, 7), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = col >= 1 && col <= 3 ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        Grid.SetColumn(tb, col);
        return tb;
    }

    private static UIElement FsBadge(PartInfo p, int col)
    {
        // Unallocated space shows "—". A blank or whitespace file system shows "RAW". Anything
        // else is trimmed and upper-cased, so " ntfs " becomes "NTFS".
        var fs = p.Kind == PartKind.Unallocated ? "" : (p.FileSystem ?? "").Trim();
        string show = p.Kind == PartKind.Unallocated ? "—" : fs.Length == 0 ? "RAW" : fs.ToUpperInvariant();
        // "FAT32" and "FAT" both match the prefix test and get teal; any name not listed falls
        // through to slate.
        var clr = show == "NTFS" ? Color.FromRgb(37, 99, 235)
            : show.StartsWith("FAT", StringComparison.Ordinal) ? Color.FromRgb(13, 148, 136)
            : show == "EXFAT" ? Color.FromRgb(8, 145, 178)
            : show == "REFS" ? Color.FromRgb(124, 58, 237)
            : show == "RAW" ? Color.FromRgb(234, 88, 12)
            : Color.FromRgb(100, 116, 139);
        // The dash is returned as plain dimmed text, not as a badge.
        if (show == "—")
        {
            var dash = new TextBlock { Text = "—", Margin = new Thickness(8, 7, 8, 7), VerticalAlignment = VerticalAlignment.Center };
            dash.SetResourceReference(TextBlock.ForegroundProperty, "TextDisabledBrush");
            Grid.SetColumn(dash, col);
            return dash;
        }
        var b = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 1, 7, 2),
            Margin = new Thickness(8, 6, 4, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(34, clr.R, clr.G, clr.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, clr.R, clr.G, clr.B)),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = show, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(clr), TextTrimming = TextTrimming.CharacterEllipsis,
            },
            ToolTip = show == "RAW" ? "RAW - Windows không đọc được hệ thống tệp" : show,
        };
        Grid.SetColumn(b, col);
        return b;
    }
}
