/*
 * Builds the disk map card: one row for each disk in _vm.SimDisks, with a selectable disk button
 * on the left and a WeightedRow bar of partition segments on the right, followed by an optional
 * colour legend. Segment weights are compressed from partition size, so small partitions still get
 * room for their labels while larger ones remain visibly wider. The selected disk is the one whose
 * Number equals _selDisk, and HookDisk and MapSegment attach the interaction for disks and
 * segments. KindColor gives each partition kind its colour, and Lighten blends a colour toward
 * white.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

public partial class DiskPartitionView
{
    // Thanh hiển thị tượng trưng (giãn ngang + viền nét đứt cho phân vùng đang chờ)
    // Sơ đồ trực quan: mỗi dòng = đĩa vật lý, mỗi ô = phân vùng
    private UIElement MapCard()
    {
        var b = Card();
        b.CornerRadius = new CornerRadius(8);
        b.Padding = new Thickness(12, 10, 12, 10);
        // The cast requires the Border returned by Card to hold a StackPanel as its child.
        var p = (StackPanel)b.Child;

        // Tiêu đề + gợi ý
        var hdr = new DockPanel { Margin = new Thickness(2, 0, 2, 6) };
        var title = new TextBlock
        {
            Text = "🗺  " + PartitionText.T("SƠ ĐỒ PHÂN VÙNG Ổ CỨNG (TRỰC QUAN)"),
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Resource references are resolved dynamically, so a theme change recolours existing
        // elements without a rebuild.
        title.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        DockPanel.SetDock(title, Dock.Left);
        hdr.Children.Add(title);
        // The hint is trimmed with an ellipsis on narrow widths, and its full text stays in the
        // tooltip.
        var hint = Muted(PartitionText.T("Kích thước hiển thị tượng trưng kiểu MiniTool để mọi phân vùng nhỏ đều rõ chữ · Bấm chọn hoặc chuột phải để thao tác"));
        hint.FontSize = 11;
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.TextTrimming = TextTrimming.CharacterEllipsis;
        hint.TextAlignment = TextAlignment.Right;
        hint.Margin = new Thickness(12, 0, 0, 0);
        hint.ToolTip = hint.Text;
        hdr.Children.Add(hint);
        p.Children.Add(hdr);

        foreach (var d in _vm.SimDisks)
        {
            // mỗi ĐĨA = MỘT dòng ngang: bên trái là nút chọn ổ, bên phải là thanh phân vùng giãn ngang
            var sel = _selDisk == d.Number;
            var row = new Grid { Margin = new Thickness(0, 3, 0, 8) };
            // The disk button column has a fixed width of 146, and the partition bar takes all
            // remaining width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(146) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var diskBtn = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 6, 0),
                BorderThickness = new Thickness(sel ? 2 : 1),
                Cursor = Cursors.Hand,
                ToolTip = "Ổ " + d.Number + " · " + d.Model + "\nKiểu: " + d.Style + " · " + UiSize(d.Size) + "\n(Bấm chọn hoặc chuột phải để mở menu thao tác cả ổ)",
            };
            diskBtn.SetResourceReference(Border.BackgroundProperty, sel ? "AccentSoftBrush" : "Surface2Brush");
            diskBtn.SetResourceReference(Border.BorderBrushProperty, sel ? "AccentBrush" : "LineStrongBrush");
            var ds = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var t1 = new TextBlock { Text = "💽 Ổ " + d.Number + " (" + d.Style + ")", FontSize = 12, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
            t1.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            ds.Children.Add(t1);
            var t2 = new TextBlock { Text = d.Model, FontSize = 10.5, Margin = new Thickness(0, 1, 0, 1), TextTrimming = TextTrimming.CharacterEllipsis };
            t2.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            ds.Children.Add(t2);
            var t3 = new TextBlock { Text = UiSize(d.Size), FontSize = 11.5, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Cascadia Mono, Consolas") };
            t3.SetResourceReference(TextBlock.ForegroundProperty, "AccentDarkBrush");
            ds.Children.Add(t3);
            diskBtn.Child = ds;
            HookDisk(diskBtn, d);
            Grid.SetColumn(diskBtn, 0);
            row.Children.Add(diskBtn);

            // Zero-size parts are skipped, so every segment has a positive size.
            var segs = d.Parts.Where(x => x.Size > 0).ToList();
            var bar = new SysInfoWpf.Controls.WeightedRow { MinItem = 110 };
            for (var i = 0; i < segs.Count; i++)
            {
                var part = segs[i];
                // Sizes below 1 MiB are clamped to level 1. For example, 500 MiB gives a weight of
                // about 2.31, and 100 GiB (102400 MiB) gives about 4.75. Anything under about 9.2
                // MiB gets the floor weight of 1.35.
                var lvl = Math.Max(1.0, part.Size / 1048576.0); // theo MiB
                var w = Math.Max(1.35, Math.Pow(lvl, 0.135)); // nén mạnh: phân vùng vài MB vẫn rõ chữ, to/nhỏ vẫn thấy khác
                // The second argument tells MapSegment whether this is the last segment in the
                // row.
                var seg = MapSegment(part, i == segs.Count - 1);
                SysInfoWpf.Controls.WeightedRow.SetWeight(seg, w);
                bar.Children.Add(seg);
            }
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);
            p.Children.Add(row);
        }

        // The unallocated swatch repeats the Unallocated colour from KindColor, and the amber
        // swatch marks pending operations.
        if (_showLegend)
        {
            var legend = new WrapPanel { Margin = new Thickness(2, 2, 0, 0) };
            foreach (var (col, text) in new[]
            {
                (KindColor(PartKind.Os), "Windows"),
                (KindColor(PartKind.Data), "Dữ liệu"),
                (KindColor(PartKind.Esp), "Hệ thống (EFI/MSR)"),
                (KindColor(PartKind.Recovery), "Recovery"),
                (Color.FromRgb(148, 163, 184), "Chưa phân vùng"),
                (Color.FromRgb(245, 158, 11), "Đang chờ áp dụng (viền nét đứt)"),
            })
            {
                legend.Children.Add(new Border
                {
                    Width = 11,
                    Height = 11,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(col),
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var lt = Muted(PartitionText.T(text));
                lt.Margin = new Thickness(0, 0, 12, 0);
                lt.FontSize = 11;
                legend.Children.Add(lt);
            }

            p.Children.Add(legend);
        }

        return b;
    }

    /// <summary>
    /// Esp and every kind not listed share the teal default, which the legend labels as system
    /// (EFI/MSR).
    /// </summary>
    private static Color KindColor(PartKind k) =>
        k switch
        {
            PartKind.Os => Color.FromRgb(2, 132, 199),
            PartKind.Data => Color.FromRgb(79, 70, 229),
            PartKind.Recovery => Color.FromRgb(217, 119, 6),
            PartKind.Unallocated => Color.FromRgb(148, 163, 184),
            _ => Color.FromRgb(13, 148, 136),
        };

    /// <summary>
    /// For t from 0 to 1, each channel moves linearly toward 255 and is truncated to a byte; for
    /// example, R=79 with t=0.5 gives 167, and t=1 gives white.
    /// </summary>
    private static Color Lighten(Color c, double t) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * t),
        (byte)(c.G + (255 - c.G) * t),
        (byte)(c.B + (255 - c.B) * t)
    );
}
