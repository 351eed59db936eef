/*
 * Builds the partition page's top toolbar and the small UI factories the rest of the view uses,
 * and handles a few toolbar actions. Every toolbar feature is declared once as a tuple of glyph,
 * text, action and tip. The same list then produces both the buttons in the toolbar row and the
 * entries of a "Thêm" context menu, so the two always offer the same set of actions. Clicks from
 * either place run the action inside a try/catch that logs the failure instead of letting it
 * escape the handler. The factories take their brushes from resource references rather than fixed
 * colors. RunSuite, ToggleExperimental and Reload each check pending operations or ask for
 * confirmation before they change anything.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.ViewModels;
using SysInfoWpf.Views.Partition;

namespace SysInfoWpf.Views;

/// <summary>
/// Quản lý phân vùng ổ đĩa kiểu MiniTool.
/// </summary>
public partial class DiskPartitionView : UserControl
{
    /// <summary>
    /// Raised by the Benchmark toolbar entry; the view does nothing else for that entry, so the tab
    /// switch happens only if a subscriber handles it, and with no subscriber the ?.Invoke does
    /// nothing.
    /// </summary>
    public event System.Action? BenchRequested;

    /// <summary>
    /// Tìm lại phân vùng theo nhật ký di chuyển (số ổ có thể đã đổi).
    /// Trả về thông tin ổ + ký tự ổ hoặc đường dẫn volume (nếu có).
    /// </summary>
    private static ((long, int) d, string letter) MoveTarget(MoveJournal j, System.Action<string> log)
    {
        // The journal's disk number is passed together with its DiskId, so the service can resolve
        // which disk is meant now; the result d is then used for both the size/info lookup and the
        // layout search.
        int d = DiskPartitionManagerService.ResolveDisk(j.DiskNumber, j.DiskId, log);
        (long, int) di = DiskPartitionManagerService.DiskInfo(d);
        string letter = "";
        try
        {
            // The layout is read fresh, and the partition is matched by its exact old offset and
            // length from the journal, skipping unallocated gaps and entries whose partition
            // number is not positive.
            DiskLayout? l = DiskPartitionManagerService.ReadLayout()
                .FirstOrDefault(x => x.Number == d);
            PartInfo? p = l?.Parts.FirstOrDefault(x =>
                x.Kind is not PartKind.Unallocated && x.PartitionNumber > 0
                && x.Offset == j.OldOffset && x.Size == j.Length);
            // A Letter of 0 means no drive letter, so the volume path is used instead, and an
            // empty string if that is null too; for example a partition with letter D gives "D".
            if (p != null) letter = p.Letter != 0 ? p.Letter.ToString() : (p.VolumePath ?? "");
        }
        catch (System.Exception e) { SysInfoWpf.Services.Diag.Silent("DiskPartitionView.MoveTarget", e); }
        // If reading the layout throws, the error is only recorded silently and the disk info is
        // still returned, with an empty letter.
        return (di, letter);
    }

    // ─── hiển thị ───
    private Border Card()
    {
        // The child StackPanel starts empty and is left for the caller to fill; the margin below
        // spaces stacked cards 12 units apart.
        var b = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1),
            Child = new StackPanel(),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.07, Direction = 270 }
        };
        // Resource references, not resolved brushes, so the card picks up new brushes whenever the
        // SurfaceBrush or LineBrush resources are replaced.
        b.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return b;
    }

    /// <summary>
    /// Unlike Btn, Link, Group and Fold, the title text is shown exactly as given, without going
    /// through PartitionText.T.
    /// </summary>
    private static TextBlock Title(string t) => new TextBlock()
    {
        Text = t,
        FontSize = 14,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 0, 4)
    }.Use(TextBlock.ForegroundProperty, "TextBrush");

    private static TextBlock Muted(string t) => new TextBlock()
    {
        Text = t,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 4)
    }.Use(TextBlock.ForegroundProperty, "TextMutedBrush");

    /// <summary>
    /// Builds a plain icon-plus-label button; the accent style is only applied when a
    /// "PrimaryButton" style can be found in application resources, otherwise the default button
    /// look stays.
    /// </summary>
    private static Button Btn(string glyph, string text, bool accent = false)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        // The font family string lists two icon fonts, so WPF falls back to the second one when
        // the first is not installed.
        sp.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        sp.Children.Add(new TextBlock
        {
            Text = PartitionText.T(text),
            VerticalAlignment = VerticalAlignment.Center
        });
        var b = new Button
        {
            Content = sp,
            Padding = new Thickness(10, 6, 12, 6),
            Margin = new Thickness(0, 0, 6, 6)
        };
        // Application.Current can be null, in which case the pattern match fails and no style is
        // set.
        if (accent && Application.Current?.TryFindResource("PrimaryButton") is Style st)
            b.Style = st;
        return b;
    }

    /// <summary>Mẫu action gọn kiểu MiniTool: chữ nhỏ, không hộp, nền hiện khi rê.</summary>
    private static ControlTemplate MakeActionTemplate()
    {
        // Replaces the whole button chrome with a single rounded border, so only the triggers
        // below give hover, press and disabled feedback.
        var t = new ControlTemplate(typeof(Button));
        // The border is named "Bd" because each trigger setter targets it by that name.
        var bd = new FrameworkElementFactory(typeof(Border), "Bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // A Transparent brush, unlike a null one, is hit-testable, so the whole button area reacts
        // to the mouse and not just its text.
        bd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        // Template-binds Padding so each button's own Padding still reaches the border.
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        // Triggers are added hover, then press; when both are true the later one wins, so a
        // pressed button shows the darker alpha 38 fill over the alpha 22 hover fill.
        var hot = new Trigger { Property = IsMouseOverProperty, Value = true };
        hot.Setters.Add(new Setter(Border.BackgroundProperty,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(22, 96, 96, 112)), "Bd"));
        var press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 96, 96, 112)), "Bd"));
        var dis = new Trigger { Property = IsEnabledProperty, Value = false };
        // Disabled buttons are dimmed by lowering the border's opacity to 0.45.
        dis.Setters.Add(new Setter(OpacityProperty, 0.45, "Bd"));
        t.Triggers.Add(hot);
        t.Triggers.Add(press);
        t.Triggers.Add(dis);
        return t;
    }

    /// <summary>Dòng thao tác dạng link kiểu MiniTool (icon + nhãn, không hộp).</summary>
    private static Button Link(string glyph, string text, System.Action click, string? key = null)
    {
        // LastChildFill makes the last child added, the label, take the space left after the icon
        // on the left and the optional key hint on the right.
        var panel = new DockPanel { LastChildFill = true };
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13,
            Width = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        DockPanel.SetDock(icon, Dock.Left);
        panel.Children.Add(icon);
        // The key hint must be added before the label; otherwise the label would no longer be the
        // last child and would not fill the row.
        if (!string.IsNullOrEmpty(key))
        {
            var k = new TextBlock
            {
                Text = key,
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Opacity = 0.75
            };
            k.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            DockPanel.SetDock(k, Dock.Right);
            panel.Children.Add(k);
        }
        // CharacterEllipsis trims long labels with "…" when the row is narrower than the text.
        var label = new TextBlock
        {
            Text = PartitionText.T(text),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        panel.Children.Add(label);
        // The tooltip adds the key in parentheses, so text T and key "Delete" give T + "
        // (Delete)"; with no key it is just the translated text.
        var b = new Button
        {
            Content = panel,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(0, 0, 0, 1),
            MinHeight = 28,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = ActionTemplate,
            ToolTip = PartitionText.T(text) + (string.IsNullOrEmpty(key) ? "" : "  (" + key + ")")
        };
        System.Windows.Automation.AutomationProperties.SetName(b, PartitionText.T(text));
        // The accelerator key is only exposed to automation clients here; it does not register a
        // keyboard shortcut.
        if (!string.IsNullOrEmpty(key))
            System.Windows.Automation.AutomationProperties.SetAcceleratorKey(b, key!);
        // The click action is called directly, so unlike the toolbar handlers an exception thrown
        // by it is not caught here.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The translated text is upper-cased with the invariant culture, so the result does not depend
    /// on the current culture.
    /// </summary>
    private static TextBlock Group(string t) => new TextBlock()
    {
        Text = PartitionText.T(t).ToUpperInvariant(),
        FontWeight = FontWeights.SemiBold,
        FontSize = 10.5,
        Margin = new Thickness(6, 8, 0, 2)
    }.Use(TextBlock.ForegroundProperty, "TextMutedBrush");

    /// <summary>
    /// The items are enumerated once into the panel, and the expander starts collapsed unless open
    /// is true.
    /// </summary>
    private static Expander Fold(string header, IEnumerable<UIElement> items, bool open = false)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
        foreach (UIElement i in items) sp.Children.Add(i);
        return new Expander
        {
            Header = PartitionText.T(header),
            IsExpanded = open,
            Content = sp,
            Margin = new Thickness(2, 6, 0, 0),
            FontSize = 11.5
        }.Use(Control.ForegroundProperty, "TextMutedBrush");
    }

    /// <summary>Thanh công cụ trên cùng kiểu MiniTool (chiều ngang, icon + chữ).</summary>
    private UIElement ToolBarUi()
    {
        // Thanh công cụ + menu tràn — cùng một danh sách
        Button Tool(string glyph, string text, string tip)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var ic = new TextBlock
            {
                Text = glyph,
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            ic.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            var lab = new TextBlock
            {
                Text = PartitionText.T(text),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            lab.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            sp.Children.Add(ic);
            sp.Children.Add(lab);
            return new Button
            {
                Content = sp,
                Padding = new Thickness(10, 7, 12, 7),
                Margin = new Thickness(0, 0, 2, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = PartitionText.T(tip),
                Template = ActionTemplate
            };
        }
        // Labels that depend on TestVhdService.Exists and PartitionFeatures.Experimental are read
        // only while this list is built, so they change only when the toolbar is built again.
        var features = new List<(string glyph, string text, System.Action act, string tip)>
        {
            ("\uE72C", "Đọc lại", Reload, "Đọc lại ổ đĩa từ Windows (F5)"),
            ("\uE721", "Khôi phục phân vùng", DoScanLost,
             "Tìm & khôi phục phân vùng bị mất: vùng trống hoặc toàn ổ, nhanh hoặc từng sector, bảng GPT dự phòng, cứu tệp từ vùng mất (quét chỉ đọc)"),
            ("\uE8B7", "Cứu dữ liệu & Thư mục", DoDataRecovery,
             "Phục hồi dữ liệu chuyên sâu ($MFT + Quét sâu Sector RAW) & Quản lý thư mục kiểu MiniTool"),
            ("\uE9F9", "Kiểm tra bề mặt", () =>
            {
                // SelDisk can return null, in which case no surface test window opens.
                DiskLayout? l = SelDisk();
                if (l != null) new SysInfoWpf.Views.Partition.SurfaceTestWindow(Owner, l).Show();
            }, "Đọc toàn bộ ổ tìm vùng lỗi (chỉ đọc)"),
            ("\uE9D2", "Kiểm tra Partition Table", DoTableCheck, "Kiểm tra GPT / MBR (chỉ đọc)"),
            ("\uE9D9", "Benchmark", () => BenchRequested?.Invoke(), "Chuyển sang tab Đo tốc độ"),
            ("\uE8F1", TestVhdService.Exists ? "Gỡ ổ ảo thử" : "Ổ ảo thử nghiệm", DoTestVhd,
             "Tạo / gỡ ổ ảo VHDX 8 GB để tập chia ổ"),
            ("\uEDE1", "Xuất nhật ký + bản sao lưu", () =>
            {
                // One zip on the Desktop with the logs and partition table backups, for a technician.
                try { Info(L("Đã xuất nhật ký + bản sao lưu bảng phân vùng:\n", "Logs + partition table backups exported:\n") + TestVhdService.ExportLogs()); }
                catch (System.Exception ex) { Info(L("Không xuất được nhật ký: ", "Could not export the logs: ") + Diag.UserReason(ex)); }
            }, "Gom nhật ký chia ổ và bản sao lưu bảng phân vùng vào một tệp .zip trên Desktop để gửi kỹ thuật viên"),
            ("\uE9D5", "Tự kiểm tra", RunSuite,
             "Chạy toàn bộ thao tác chia ổ trên 2 ổ ảo tạm (không đụng ổ thật) - kiểm tra máy này chia ổ có ổn không"),
            (PartitionFeatures.Experimental ? "\uE73E" : "\uE9CE",
             PartitionFeatures.Experimental ? "Thử nghiệm: BẬT" : "Thử nghiệm: TẮT", ToggleExperimental,
             "Bật / tắt sửa cấu trúc hệ thống tệp (thu nhỏ NTFS từ trái, đổi kích thước FAT32)"),
            ("\uE897", "Hướng dẫn", () => Info(
                "ĐIỀU KHOẢN MIỄN TRỪ TRÁCH NHIỆM: Phân hệ chia ổ được cung cấp MIỄN PHÍ, theo nguyên trạng (As-Is). Người dùng BẮT BUỘC tự sao lưu dữ liệu quan trọng ra thiết bị lưu trữ ngoài trước khi thực hiện. Trong phạm vi tối đa pháp luật cho phép, tác giả và phần mềm KHÔNG chịu trách nhiệm cho MỌI mất mát/hư hỏng dữ liệu, gián đoạn hay hỏng hóc — dù do lỗi phần mềm, mất điện/sập nguồn/tuột sạc, lỗi phần cứng tiềm ẩn, hay thao tác của người dùng. Nếu không đồng ý, vui lòng không sử dụng chức năng này."),
             "Điều khoản & nguyên tắc an toàn"),
            ("\uE765", "Phím tắt", () => Info(
                "PHÍM TẮT (dùng được ở bất kỳ đâu trên trang Chia ổ):\n\n" +
                "Ctrl+A : Áp dụng các thao tác đang chờ\n" +
                "Ctrl+Z : Hoàn tác thao tác cuối\n" +
                "Ctrl+Y : Làm lại\n" +
                "Ctrl+D : Hủy tất cả thao tác đang chờ\n" +
                "Delete : Xóa phân vùng đang chọn\n" +
                "Ctrl+R : Di chuyển / Đổi kích thước\n" +
                "Ctrl+S : Chia phân vùng\n" +
                "Ctrl+E : Mở rộng phân vùng\n" +
                "Ctrl+F : Định dạng phân vùng\n" +
                "Ctrl+N : Tạo phân vùng (vùng trống)\n" +
                "F2     : Đặt tên phân vùng\n" +
                "F5     : Đọc lại ổ đĩa\n" +
                "Esc    : Bỏ chọn"),
                "Xem danh sách phím tắt"),
        };
        var row = new SysInfoWpf.Views.Partition.OverflowRow { VerticalAlignment = VerticalAlignment.Center };
        foreach (var f in features)
        {
            // Each feature becomes one toolbar button; its click handler calls the captured action
            // for that entry.
            Button bt = Tool(f.glyph, f.text, f.tip);
            System.Action act = f.act;
            bt.Click += (_, _) =>
            {
                // A failing action is logged as a warning with its reason, so an exception never
                // leaves the click handler.
                try { act(); }
                catch (System.Exception ex) { Diag.Log("Partition", "Warn", "Thanh công cụ lỗi: " + Diag.Reason(ex), ex); }
            };
            row.Children.Add(bt);
        }

        // Nút "Thêm": menu mọi chức năng (đặc biệt lúc thu hẹp cửa sổ)
        var more = Tool("\uE712", "Thêm", "Tất cả công cụ của trang Quản lý phân vùng");
        var menu = new System.Windows.Controls.ContextMenu();
        // The menu walks the same list, so adding a tuple to features adds both a toolbar button
        // and a menu entry.
        foreach (var f in features)
        {
            var mi = new System.Windows.Controls.MenuItem
            {
                Header = PartitionText.T(f.text),
                ToolTip = PartitionText.T(f.tip),
                Icon = new TextBlock
                {
                    Text = f.glyph,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 14
                }
            };
            System.Action act = f.act;
            mi.Click += (_, _) =>
            {
                try { act(); }
                catch (System.Exception ex)
                {
                    Diag.Log("Partition", "Warn", "Thanh công cụ lỗi: " + Diag.Reason(ex), ex);
                }
            };
            menu.Items.Add(mi);
        }
        more.ContextMenu = menu;
        // A left click opens the menu below the button, while assigning ContextMenu still lets a
        // right click open it as well.
        more.Click += (_, _) => { menu.PlacementTarget = more; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true; };

        // Nút "Thêm" bên phải, tách bằng vạch đứng — hàng công cụ bên trái
        var bar = new DockPanel { LastChildFill = true };
        // Right-docked children stack inward in the order they are added: "Thêm" goes to the far
        // right, the separator sits to its left, and the tool row, added last, fills the rest.
        DockPanel.SetDock(more, Dock.Right);
        var sep = new Border { Width = 1, Margin = new Thickness(6, 6, 6, 6) };
        sep.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        DockPanel.SetDock(sep, Dock.Right);
        bar.Children.Add(more);
        bar.Children.Add(sep);
        bar.Children.Add(row);
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(0, 0, 0, 10),
            BorderThickness = new Thickness(1),
            Child = bar
        }.Use(Border.BackgroundProperty, "SurfaceBrush")
         .Use(Border.BorderBrushProperty, "LineBrush");
    }
    private void RunSuite()
    {
        // Self-test is refused while the operation queue has items, so queued work is neither lost
        // nor mixed with the test run.
        if (_vm.PendingOperations.Count > 0) { Info("Hãy Áp dụng hoặc Hủy các thao tác đang chờ trước khi tự kiểm tra."); return; }
        long free = 0;
        // Reads free space on the drive that holds the temp folder; if that lookup fails, free
        // stays 0 and the size check below is skipped.
        try { free = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!).AvailableFreeSpace; } catch (System.Exception e) { SysInfoWpf.Services.Diag.Silent("DiskPartitionView.Catch", e); }
        // 3L << 30 is 3,221,225,472 bytes (3 GiB); for example 2 GiB free shows the message and
        // stops.
        if (free > 0 && free < 3L << 30) { Info("Ổ chứa thư mục tạm còn " + PartFmt.Size(free) + " - cần ít nhất 3 GB trống để tạo ổ ảo thử nghiệm."); return; }
        if (!Ask("TỰ KIỂM TRA CHIA Ổ\n\n" +
                 "Phần mềm sẽ tạo 2 ổ ảo tạm trong thư mục tạm (dùng ≈ 1 - 2 GB, tự xóa khi xong), chạy hết các thao tác chia ổ trên đó và so dữ liệu từng bước.\n" +
                 "KHÔNG đụng ổ cứng thật. Thời gian ≈ 2 - 8 phút. Trong lúc chạy, File Explorer có thể hiện / ẩn vài ổ đĩa ảo.\n\nBắt đầu?")) return;
        // ShowDialog blocks until the suite dialog closes, and only then does Start run.
        new SysInfoWpf.Views.Partition.SuiteDialog(Owner).ShowDialog();
        Start(force: true);
    }
    private void ToggleExperimental()
    {
        // Confirmation is asked only when switching the feature on; switching it off needs no
        // prompt.
        if (!PartitionFeatures.Experimental && !Ask(
            "BẬT TÍNH NĂNG THỬ NGHIỆM?\n\n" +
            "• Thu nhỏ NTFS từ trái: chỉ chuyển dữ liệu nằm ở phần bị cắt rồi VIẾT LẠI địa chỉ trong bảng MFT " +
            "(không dời cả ổ) - nhanh hơn nhiều khi ổ nhiều dữ liệu.\n\n" +
            "Đã kiểm thử trên ảnh NTFS thật bằng công cụ kiểm tra độc lập, có nhật ký chống mất điện, nhưng CHƯA " +
            "kiểm chứng trên nhiều máy Windows. Sau khi sửa NTFS, Windows sẽ chạy chkdsk xác nhận ở lần khởi động / " +
            "gắn ổ tiếp theo. Hãy sao lưu dữ liệu quan trọng trước.")) return;
        // The flag is flipped, then the view is built again so the toolbar glyph and label show
        // the new state.
        PartitionFeatures.Experimental = !PartitionFeatures.Experimental;
        Build();    // vẽ lại giao diện
    }
    private void Reload()
    {
        // With an empty queue the condition short-circuits and no prompt appears; otherwise
        // declining the prompt keeps the queue and skips the reload.
        if (_vm.PendingOperations.Count == 0 || Ask("Đọc lại sẽ hủy hàng đợi hiện tại. Tiếp tục?"))
            Start(force: true);
    }
}
