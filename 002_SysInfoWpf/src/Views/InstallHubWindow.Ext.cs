/*
 * Builds the extension section of the install hub window in code. Each ExtRowSpec becomes a list
 * row, or a card when GridView is set, with state chips, an optional pick checkbox, and install,
 * remove and details buttons whose handlers call delegates from the spec. Install and remove
 * choices for each browser target come from ExtBulkLogic.Plan run against the shared _extSnap
 * snapshot, and ExtRunOne hands one choice to ExtRunOpsAsync. A right-hand detail panel over a
 * dimming scrim is built once for a page, then opened, refilled and closed through the _extDetail
 * fields.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow
{
    // Chip nhỏ trong dòng / thẻ (dùng lại cho cả hai khung nhìn), nền và màu
    // chữ lấy qua cặp ResourceKey
    private static Border ExtChip(string text, string bg, string fg, string? tip = null)
    {
        // Foreground and background are set with SetResourceReference on key names rather than
        // fixed brushes, so chips follow theme resource changes after they are created.
        var tb = new TextBlock { Text = text, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        tb.SetResourceReference(TextBlock.ForegroundProperty, fg);
        var border = new Border
        {
            Child = tb,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 0, 7, 1),
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        border.SetResourceReference(Border.BackgroundProperty, bg);
        // With no tip the chip gets no tooltip at all.
        if (tip != null)
        {
            border.ToolTip = tip;
        }
        return border;
    }

    // Chip trạng thái từng trình duyệt: có / chờ bật / chưa có; chữ lấy từ
    // ExtRowLogic.ChipText
    private static Border ExtStateChip(BrowserKind b, ExtChipKind k)
    {
        var (text, what) = ExtRowLogic.ChipText(b, k);
        // Have uses the OK panel background, Waiting uses the warning background plus an
        // explanatory tooltip, and every other kind falls to muted surface colours.
        switch (k)
        {
            case ExtChipKind.Have:
                return ExtChip(L(text, what), "HubOkPanelBg", "TextBrush");
            case ExtChipKind.Waiting:
                return ExtChip(L(text, what), "WarnBgBrush", "TextBrush",
                    L("Trình duyệt tắt sẵn tiện ích cài từ ngoài — mở chi tiết để bật.",
                      "The browser turns off extensions added from outside — open the details to turn it on."));
            default:
                return ExtChip(L(text, what), "Surface2Brush", "TextMutedBrush");
        }
    }

    // Bấm có rơi vào một nút (kể cả công tắc chọn) hay ô chữ không? Khi đó
    // điều khiển tự xử lý, hàng không mở chi tiết
    private static bool InsideButton(object src)
    {
        // Walks up from the click source, using the visual parent for Visual or Visual3D and the
        // logical parent otherwise, because content elements such as a Run are not Visuals and
        // VisualTreeHelper.GetParent throws for them.
        for (DependencyObject? o = src as DependencyObject; o != null;
             o = o is Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(o)
                 : LogicalTreeHelper.GetParent(o))
        {
            // ButtonBase also covers the CheckBox, so a click on the pick switch counts as inside
            // a button; reaching the root without a match returns false.
            if (o is ButtonBase || o is TextBox)
            {
                return true;
            }
        }
        return false;
    }

    // Một tiện ích: dạng dòng, hoặc dạng thẻ khi đang xem lưới
    private Border ExtListRow(ExtRowSpec s)
    {
        if (!GridView)
        {
            return ExtListRowCore(s);
        }
        return ExtGridCard(s);
    }

    private Border ExtListRowCore(ExtRowSpec s)
    {
        // Column 0 holds the optional checkbox, 1 the icon, 2 the star-sized text block that
        // absorbs spare width, and 3 the action buttons.
        var cols = new Grid();
        // chọn | biểu tượng | tên+ghi chú | phải (cách 10)
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // chỉ có công tắc chọn khi Picked có giá trị
        if (s.Picked is bool picked)
        {
            // A checkbox can be shown yet disabled when CanPick is false.
            var chk = new CheckBox
            {
                IsChecked = picked, IsEnabled = s.CanPick,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            };
            AutomationProperties.SetName(chk, L("Chọn " + s.Name, "Select " + s.Name));
            // Click rather than Checked or Unchecked, so only user clicks reach OnPick and setting
            // IsChecked in code does not; a null OnPick does nothing.
            chk.Click += (_, _) => s.OnPick?.Invoke(chk.IsChecked == true);
            cols.Children.Add(chk);
        }

        // A spec without its own icon falls back to ExtIcon(null, 40).
        var icon = s.Icon ?? ExtIcon(null, 40);
        icon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(icon, 1);
        cols.Children.Add(icon);

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The title stays on one line and is cut with an ellipsis; the full name is repeated in
        // the tooltip.
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, ToolTip = s.Name };
        title.Inlines.Add(new Run(s.Name) { FontWeight = FontWeights.SemiBold, FontSize = 14 });
        // The publisher is appended as a muted Run inside the same TextBlock, so name and
        // publisher are trimmed together as one line.
        if (s.Publisher.Length > 0)
        {
            var pubRun = new Run("   " + s.Publisher) { FontSize = 12 };
            pubRun.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
            title.Inlines.Add(pubRun);
        }
        left.Children.Add(title);
        if (s.Desc.Length > 0)
        {
            left.Children.Add(new TextBlock
            {
                Text = s.Desc, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 1, 0, 0), ToolTip = s.Desc
            });
        }
        // ClipToBounds cuts off chips that do not fit instead of letting them widen the row; the
        // strip is only added below when it has at least one child.
        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0), ClipToBounds = true
        };
        if (s.Stats.Length > 0)
        {
            meta.Children.Add(Muted(new TextBlock
            {
                Text = s.Stats, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            }));
        }
        foreach (var (b, k) in s.Chips)
        {
            meta.Children.Add(ExtStateChip(b, k));
        }
        if (s.Zip)
        {
            meta.Children.Add(ExtChip("ZIP", "Surface2Brush", "TextMutedBrush",
                L("Bản cá nhân: QA98 giải nén, bạn tự tải vào trình duyệt.",
                  "Personal build: QA98 unpacks it, you load it in the browser.")));
        }
        if (s.Unreviewed)
        {
            meta.Children.Add(ExtChip(L("Chưa qua QA98 duyệt", "Not reviewed by QA98"), "WarnBgBrush", "WarnBrush"));
        }
        if (s.Note.Length > 0)
        {
            meta.Children.Add(Muted(new TextBlock
            {
                Text = s.Note, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = s.Note
            }));
        }
        if (meta.Children.Count > 0)
        {
            left.Children.Add(meta);
        }
        Grid.SetColumn(left, 2);
        cols.Children.Add(left);

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // Install is a four-part tuple; main picks the HubBtnMain style, otherwise HubBtnSoft.
        if (s.Install is { } inst)
        {
            var (tag, label, run, main) = inst;
            var btn = ExtSmallButton(tag, main ? "HubBtnMain" : "HubBtnSoft",
                L(label + ": " + s.Name, label + ": " + s.Name), label);
            // _extBusy is read once while the row is built, so the button keeps this state until
            // the row is rebuilt.
            btn.IsEnabled = !_extBusy;
            btn.Click += (_, _) => run();
            right.Children.Add(btn);
        }
        if (s.Remove.Count > 0)
        {
            right.Children.Add(ExtRemoveButton(s.Remove, s.Name));
        }
        if (s.Detail != null)
        {
            var more = ExtSmallButton("⋯", "HubBtnSoft", L("Chi tiết " + s.Name, "Details of " + s.Name),
                L("Xem chi tiết, quyền, địa chỉ trang tiện ích", "View details, permissions and the extensions page address"));
            more.Padding = new Thickness(9, 3, 9, 3);
            // The delegate is copied to a local so the click handler calls the one present at
            // build time.
            var open = s.Detail;
            more.Click += (_, _) => open();
            right.Children.Add(more);
        }
        Grid.SetColumn(right, 3);
        cols.Children.Add(right);

        // A Transparent background, not a null one, keeps the empty parts of the row hit-testable
        // so clicks and hover anywhere on it are seen.
        var row = new Border
        {
            Child = cols,
            Padding = new Thickness(12, 7, 12, 7),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 64,
            Background = Brushes.Transparent
        };
        row.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        AutomationProperties.SetName(row, s.Name);
        // The hand cursor and click-to-open are only wired when the spec has a Detail action.
        if (s.Detail != null)
        {
            row.Cursor = Cursors.Hand;
            var open = s.Detail;
            // bấm vào hàng ngoài các nút và ô chữ thì mở chi tiết
            row.MouseLeftButtonUp += (_, e) =>
            {
                if (!InsideButton(e.OriginalSource))
                {
                    open();
                }
            };
        }
        // Hover switches to the card brush; leaving goes back to Transparent rather than null so
        // hit testing keeps working.
        row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        return row;
    }

    // Nút Gỡ: một lựa chọn thì gỡ thẳng; nhiều lựa chọn thì mở menu chọn
    // ngay dưới nút
    private Button ExtRemoveButton(System.Collections.Generic.List<(string Label, Action Run)> options, string name)
    {
        // The single option's label goes into the button's tooltip and name; callers only build
        // this button when the list is non-empty.
        if (options.Count == 1)
        {
            var (label, run) = options[0];
            var btn = ExtSmallButton(L("Gỡ", "Remove"), "HubBtnSoft", L(label + ": " + name, label + ": " + name), label);
            btn.IsEnabled = !_extBusy;
            btn.Click += (_, _) => run();
            return btn;
        }
        var gobtn = ExtSmallButton(L("Gỡ ▾", "Remove ▾"), "HubBtnSoft", L("Gỡ " + name, "Remove " + name),
            L("Chọn trình duyệt cần gỡ", "Choose the browser to remove it from"));
        gobtn.IsEnabled = !_extBusy;
        // The menu is attached as a ContextMenu with PlacementTarget set, so a left click opening
        // it places it under the button, and a right click opens the same menu.
        var menu = new ContextMenu { PlacementTarget = gobtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (label, run) in options)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        gobtn.ContextMenu = menu;
        gobtn.Click += (_, _) => menu.IsOpen = true;
        return gobtn;
    }

    // Nhãn gỡ / cài theo mục tiêu trình duyệt
    private static string RemoveLabel(ExtTarget t) =>
        t == ExtTarget.Edge ? L("Gỡ khỏi Edge", "Remove from Edge")
        : t == ExtTarget.Both ? L("Gỡ khỏi cả hai", "Remove from both")
        : L("Gỡ khỏi Chrome", "Remove from Chrome");

    /// <summary>
    /// Any target other than Edge or Both falls back to the Chrome label, matching RemoveLabel.
    /// </summary>
    private static string InstallLabel(ExtTarget t) =>
        t == ExtTarget.Edge ? L("Cài vào Edge", "Install to Edge")
        : t == ExtTarget.Both ? L("Cài vào cả hai", "Install to both")
        : L("Cài vào Chrome", "Install to Chrome");

    // Kế hoạch gỡ theo từng mục tiêu (Chrome, Edge, cả hai), lập bằng
    // ExtBulkLogic.Plan
    private System.Collections.Generic.List<(ExtTarget Target,
        System.Collections.Generic.List<ExtBulkOp> Ops)> ExtRemovePlans(ExtBulkItem? item)
    {
        var plans = new System.Collections.Generic.List<(ExtTarget Target,
            System.Collections.Generic.List<ExtBulkOp> Ops)>();
        // The snapshot is read into a local once so every target is planned against the same
        // Present set even if _extSnap is replaced meanwhile.
        var snap0 = _extSnap;
        if (item == null || snap0 == null)
        {
            return plans;
        }
        // All three targets are tried whatever browsers are present; Plan and the filter below
        // decide which remain.
        var allTargets = new[] { ExtTarget.Chrome, ExtTarget.Edge, ExtTarget.Both };
        foreach (var t in allTargets)
        {
            // The false argument plans removal. For example, an extension found only in Chrome
            // yields ops for Chrome; the Both plan also touches only Chrome, so it is dropped and
            // just the Chrome plan remains.
            var ops = ExtBulkLogic.Plan([item], false, t, snap0.Present);
            // bỏ mục tiêu không có gì để gỡ, và "cả hai" khi thật ra chỉ
            // chạm tới một trình duyệt
            if (ops.Count == 0 || (t == ExtTarget.Both
                && ops.Select(o => o.Browser).Distinct().Count() < 2))
            {
                continue;
            }
            plans.Add((t, ops));
        }
        return plans;
    }

    // Kế hoạch cài theo từng mục tiêu mà máy có trình duyệt tương ứng, lập
    // bằng ExtBulkLogic.Plan
    private System.Collections.Generic.List<(ExtTarget Target,
        System.Collections.Generic.List<ExtBulkOp> Ops)> ExtInstallPlans(ExtBulkItem? item)
    {
        var plans = new System.Collections.Generic.List<(ExtTarget Target,
            System.Collections.Generic.List<ExtBulkOp> Ops)>();
        var snap0 = _extSnap;
        if (item == null || snap0 == null)
        {
            return plans;
        }
        // Unlike removal, only targets returned by BrowserExtTarget.Choices for the present
        // browsers are offered.
        foreach (var t in BrowserExtTarget.Choices(snap0.Present))
        {
            // The true argument plans installation; the same empty and single-browser Both
            // filtering applies.
            var ops = ExtBulkLogic.Plan([item], true, t, snap0.Present);
            // bỏ mục tiêu không có gì để cài, và "cả hai" khi thật ra chỉ
            // chạm tới một trình duyệt
            if (ops.Count == 0 || (t == ExtTarget.Both
                && ops.Select(o => o.Browser).Distinct().Count() < 2))
            {
                continue;
            }
            plans.Add((t, ops));
        }
        return plans;
    }

    // Chạy thao tác cho một tiện ích qua cùng đường chạy với thao tác hàng
    // loạt; mục web (nếu có) được gắn theo khoá của tiện ích
    private void ExtRunOne(ExtBulkItem item, System.Collections.Generic.List<ExtBulkOp> ops, ExtWebItem? web = null)
    {
        var snap0 = _extSnap;
        // A busy state, missing snapshot, null item or empty op list makes the call return
        // silently without running anything.
        if (_extBusy || snap0 == null || item == null || ops.Count == 0)
        {
            return;
        }
        // The ordinal map holds at most this one item's web entry, under its Key.
        var btIds = new System.Collections.Generic.Dictionary<string, ExtWebItem>(StringComparer.Ordinal);
        if (web != null)
        {
            btIds[item.Key] = web;
        }
        // The browser list passed along is the distinct set of browsers named in the ops.
        ExtRunOpsAsync([item], ops, btIds, ops.Select(o => o.Browser).Distinct().ToList(), false);
    }

    // ================= Chi tiết
    // Bảng bên phải phủ trên trang, có lớp mờ phía sau; đóng bằng Esc hoặc
    // bấm lớp mờ; mở mục mới thay mục đang mở.
    private void BuildExtDetailLayer(Grid page)
    {
        // The layer starts collapsed and is reopened through OpenExtDetail.
        var layer = new Grid { Visibility = Visibility.Collapsed };
        // A semi-transparent black scrim fills the whole layer behind the panel; clicking it
        // closes the details.
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x55, 0x00, 0x00, 0x00)) };
        scrim.MouseLeftButtonUp += (_, _) => CloseExtDetail();
        layer.Children.Add(scrim);
        _extDetailBody = new StackPanel { Margin = new Thickness(18, 14, 18, 18) };
        var scroll = new ScrollViewer
        {
            Content = _extDetailBody,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Width 460 is only the starting value until the page's first SizeChanged.
        _extDetailPanel = new Border
        {
            Child = scroll, HorizontalAlignment = HorizontalAlignment.Right,
            BorderThickness = new Thickness(1, 0, 0, 0), Width = 460
        };
        _extDetailPanel.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _extDetailPanel.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        AutomationProperties.SetName(_extDetailPanel, L("Chi tiết tiện ích", "Extension details"));
        layer.Children.Add(_extDetailPanel);
        // Spanning every page row (at least one) and ZIndex 10 keep the layer over all other page
        // content.
        Grid.SetRowSpan(layer, Math.Max(1, page.RowDefinitions.Count));
        System.Windows.Controls.Panel.SetZIndex(layer, 10);
        // The SizeChanged handler below sizes the panel: a page 600 wide gives 0.62 × 600 = 372,
        // inside 300–480 and below 552, so 372; a 320 page gives 198.4, raised to 300, then capped
        // at 320 − 48 = 272; a 1000 page gives 480.
        page.Children.Add(layer);
        // độ rộng theo tỉ lệ trang (kẹp 300–480), chừa ít nhất 48 ở mép trái
        page.SizeChanged += (_, e) => _extDetailPanel.Width =
            Math.Max(0, Math.Min(e.NewSize.Width - 48, Math.Max(300, Math.Min(480, e.NewSize.Width * 0.62))));
        // PreviewKeyDown tunnels, so Esc is caught before the focused child handles it, and
        // marking it handled stops it going further; it acts only while the layer is visible.
        page.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _extDetailLayer.Visibility == Visibility.Visible)
            {
                CloseExtDetail();
                e.Handled = true;
            }
        };
        // The field is set last; OpenExtDetail does nothing while it is still null.
        _extDetailLayer = layer;
    }

    private void OpenExtDetail(Func<ExtDetailSpec> src)
    {
        if (_extDetailLayer == null)
        {
            return;
        }
        // Opening another item replaces the source and clears the previous item's note before
        // repainting.
        _extDetailSrc = src;
        _extDetailNoteText = "";
        _extDetailNoteWarn = false;
        PaintExtDetail();
    }

    private void CloseExtDetail()
    {
        // Clearing the source first makes ExtDetailOpen false even if the layer was never built.
        _extDetailSrc = null;
        if (_extDetailLayer != null)
        {
            _extDetailLayer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// True only with both a source set and the layer visible.
    /// </summary>
    private bool ExtDetailOpen => _extDetailSrc != null && _extDetailLayer?.Visibility == Visibility.Visible;

    private void ExtDetailSay(string text, bool warn)
    {
        // The note is stored in fields first, so it is kept even when no note TextBlock exists
        // yet; null text is treated as empty.
        _extDetailNoteText = text ?? "";
        _extDetailNoteWarn = warn;
        if (_extDetailNote == null)
        {
            return;
        }
        _extDetailNote.Text = _extDetailNoteText;
        // Empty text collapses the note; the warn flag picks WarnBrush over the muted brush.
        _extDetailNote.Visibility = _extDetailNoteText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _extDetailNote.SetResourceReference(TextBlock.ForegroundProperty, warn ? "WarnBrush" : "TextMutedBrush");
    }
}
