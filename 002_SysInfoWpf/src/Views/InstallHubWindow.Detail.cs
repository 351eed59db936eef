/*
 * Builds and repaints the install hub's per-app detail panel, the bottom status bar and the
 * essential-apps banner, and copies new Start menu shortcuts to the Desktop after an install.
 * ShowDetail rebuilds the whole panel body for one AppItem and keeps the item, its status text
 * block and its pick button in fields. PaintDetail then refreshes only those pieces, so it can run
 * after each selection or state change without a rebuild. PaintStatusBar picks one message and dot
 * colour from install, uninstall, loading or idle catalog state. SnapshotShortcuts must run before
 * an install so EnsureDesktopShortcut has a before-picture to compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using Line = System.Windows.Shapes.Line;
using Shape = System.Windows.Shapes.Shape;

namespace SysInfoWpf.Views;

// Hộp thoại chi tiết hiện ra khi bấm vào 1 phần mềm: khối lý do/cảnh báo, bảng thuộc tính,
// nút chọn/bỏ chọn, trang chính thức, trang mua và điều khoản; cùng thanh trạng thái,
// banner phần mềm thiết yếu và lối tắt Desktop cho app vừa cài.
internal sealed partial class InstallHubWindow
{
    /// <summary>
    /// Clears the body and rebuilds it top to bottom: a header, description, source line, at most
    /// one notice, property rows, license note, buttons and a terms card. It ends with PaintDetail,
    /// which decides visibility and the pick button's text, so the panel's look does not rest on
    /// build order alone.
    /// </summary>
    private void ShowDetail(AppItem a)
    {
        // When the panel is not built yet or the item is null, nothing changes and _detailFor
        // keeps pointing at the previous item.
        if (_detail == null || a == null) return;
        _detailFor = a;
        _detailBody.Children.Clear();

        // Đầu hộp thoại: biểu tượng app thật + tên + đường dẫn, kiểu panel cài đặt.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var bigIco = MiniIcon(a, DenseTile);
        bigIco.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(bigIco, Dock.Left);
        head.Children.Add(bigIco);
        var headText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headText.Children.Add(new TextBlock
        {
            Text = a.Name, FontSize = 19, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
        });
        var path = new TextBlock
        {
            Text = a.Publisher.Length > 0 ? a.Category + " · " + a.Publisher : a.Category,
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
        };
        path.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        headText.Children.Add(path);
        head.Children.Add(headText);
        _detailBody.Children.Add(head);

        var desc = Description(a);
        if (desc.Length > 0)
        {
            _detailBody.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });
        }
        // The extra source line is added only when the item's source is not Winget. An item
        // without a catalog entry reports the enum's default value.
        if (SourceOf(a) != InstallSourceKind.Winget)
        {
            _detailBody.Children.Add(SourceLine(a));
        }

        // Trạng thái: dùng tên tiếng Việt dễ hiểu; lý do kỹ thuật (hash, tier…) giữ ở log.
        var blocked = BlockReason(a);
        // The three notices are exclusive and checked in priority order: a block reason, then an
        // installable Store item, then an installer that needs the user's clicks.
        if (blocked != null)
        {
            _detailBody.Children.Add(Notice(true, null, blocked, null));
        }
        else if ((a.Catalog?.Store ?? false) && a.CanInstall)
        {
            _detailBody.Children.Add(StoreNotice(null));
        }
        else if (a.NeedsClick || (a.CanInstall && (a.Catalog?.Interactive ?? false)))
        {
            _detailBody.Children.Add(Notice(true,
                L("Cần bạn bấm trong trình cài", "Needs your click in the installer"),
                L("Trình cài mở cửa sổ riêng; làm theo cửa sổ đó để cài xong.",
                  "The installer opens its own window; follow it to finish."),
                null));
        }

        // Reset before the rows are built, so PaintDetail never writes into a text block left over
        // from a previously shown item if the state row is not found below.
        _detailState = null;

        var rows = new List<(string label, string value)>();
        if (a.Catalog?.ApprovedVersion.Length > 0)
        {
            rows.Add((L("Phiên bản được duyệt", "Approved version"), V(a.Catalog.ApprovedVersion)));
        }
        // The status row's index is 0 without an approved version row and 1 with one. The loop
        // below uses it to find that row again.
        var stateRow = rows.Count;
        rows.Add((L("Trạng thái trên máy", "Status on this PC"), DetailState(a)));
        if (a.Package != null) rows.Add((L("Giấy phép", "License"), SoftwareCenterText.License(a.Package.License)));
        if (a.Catalog?.ApprovedArchitecture.Length > 0)
        {
            rows.Add((L("Kiến trúc", "Architecture"), a.Catalog.ApprovedArchitecture));
        }
        if (!string.IsNullOrEmpty(a.Id))
        {
            rows.Add((L("Mã gói", "Package ID"), a.Id));
        }
        for (var i = 0; i < rows.Count; i++)
        {
            var row = PropRow(rows[i].label, rows[i].value);
            // PropRow returns a StackPanel whose first child is the DockPanel. That panel's first
            // child is the value TextBlock, because it is added before the label, so the stored
            // reference is the value text and not the label.
            if (i == stateRow
                && row is StackPanel rowPanel && rowPanel.Children.Count > 0
                && rowPanel.Children[0] is DockPanel rowHead && rowHead.Children.Count > 0
                && rowHead.Children[0] is TextBlock stateText)
            {
                _detailState = stateText;
            }
            _detailBody.Children.Add(row);
        }

        if (a.Package != null)
        {
            var note = SoftwareCenterText.LicenseNotice(a.Package.License);
            // A null or empty notice adds nothing.
            if (note != null && note.Length > 0)
            {
                _detailBody.Children.Add(Muted(new TextBlock
                {
                    Text = note, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0),
                }));
            }
        }

        // Nút chọn/bỏ chọn + nút trang chính thức (nếu có).
        _detailPick = new Button
        {
            Margin = new Thickness(0, 14, 0, 0), MinHeight = 46, FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _detailPick.SetResourceReference(StyleProperty, "HubBtnMain");
        // The handler captures this item. It does nothing for items that cannot be selected or are
        // already queued, which matches the conditions under which PaintDetail hides the button.
        // Otherwise it flips Selected and lets RenderStates repaint.
        _detailPick.Click += (_, _) =>
        {
            if (!a.Selectable || _queue.Contains(a)) return;
            a.Selected = !a.Selected;
            RenderStates();
        };
        _detailBody.Children.Add(_detailPick);

        if (a.Site.Length > 0)
        {
            var offical = new Button
            {
                Content = L("Mở trang chính thức", "Open official website"),
                Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            offical.SetResourceReference(StyleProperty, "HubBtnSoft");
            offical.Click += (_, _) => OpenSite(a);
            _detailBody.Children.Add(offical);
        }

        var buy = a.Package?.Buy;
        // The purchase button appears only when the package has buy info and its URL passes
        // BuyLinkLogic.IsAllowedUrl. The label follows the current language and gets an arrow
        // suffix.
        if (buy != null && BuyLinkLogic.IsAllowedUrl(buy.Url))
        {
            var buyBtn = new Button
            {
                Content = buy.Label(LanguageManager.IsEnglish) + " ↗",
                Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
                ToolTip = L("Mở trang mua trên trình duyệt", "Open the purchase page in your browser"),
            };
            buyBtn.SetResourceReference(StyleProperty, "HubBtnSoft");
            buyBtn.Click += (_, _) => OpenBuy(buy.Url);
            _detailBody.Children.Add(buyBtn);
        }

        if (a.Catalog != null)
        {
            // The terms card comes from TermsCard. The first child of the once panel is removed
            // and a top margin is added before it is filled here.
            var (terms, once, sub) = TermsCard(a);
            once.Children.RemoveAt(0);
            terms.Margin = new Thickness(0, 10, 0, 0);
            // Installable items get the full terms through FillTermsFor. Others get only the
            // publisher, license URL and official site, with empty strings for the other fields.
            if (a.CanInstall)
            {
                FillTermsFor(a, once, sub, null, false, 0);
            }
            else
            {
                FillTerms(once, sub,
                    a.Package?.Publisher ?? "", "",
                    a.Package?.LicenseUrl ?? "",
                    "",
                    null, a.Site, "");
            }
            _detailBody.Children.Add(terms);
        }

        PaintDetail();
    }

    /// <summary>
    /// The panel is visible only while an item is set, Office mode is off, and either the overlay
    /// or the dock is open. The status text and pick button are then refreshed from the current
    /// item.
    /// </summary>
    private void PaintDetail()
    {
        if (_detail == null) return;
        var target = _detailFor != null && !IsOffice && (_overlay || _dockOpen);
        _detail.Visibility = target ? Visibility.Visible : Visibility.Collapsed;

        if (_detailPick == null || _detailFor == null)
        {
            return;
        }
        var a = _detailFor;
        // Updates the status row found in ShowDetail, so a changed install state shows without a
        // rebuild.
        if (_detailState != null) _detailState.Text = DetailState(a);
        // Hidden for items that cannot be selected, are already queued, or are running, the same
        // cases the click handler ignores.
        _detailPick.Visibility = a.Selectable && !_queue.Contains(a) && a.State != ItemState.Running
            ? Visibility.Visible : Visibility.Collapsed;
        // Label priority is Selected, then HasUpdate, then IsInstalled. For example, an installed
        // item with an update that is not selected reads "+ Select to update", and once selected
        // it reads "Deselect".
        _detailPick.Content = a.Selected ? L("Bỏ chọn", "Deselect")
            : a.HasUpdate ? L("+ Chọn để cập nhật", "+ Select to update")
            : a.IsInstalled ? L("+ Chọn để cài lại", "+ Select to reinstall") : L("+ Chọn để cài", "+ Select to install");
        // A selected item gets the soft style, so the main-style button always means "add to
        // selection".
        _detailPick.SetResourceReference(StyleProperty, a.Selected ? "HubBtnSoft" : "HubBtnMain");
    }

    /// <summary>
    /// Picks the description for the current language and trims it. A missing package or
    /// description gives "", which ShowDetail uses to skip the paragraph.
    /// </summary>
    private static string Description(AppItem a) =>
        (SysInfoWpf.Services.LanguageManager.IsEnglish ? a.Package?.DescriptionEn : a.Package?.DescriptionVi)?.Trim() ?? "";

    /// <summary>
    /// Without inventory data the answer is always "Unknown". Installed "1.2" with no update gives
    /// "Installed v1.2", plus the hold note on a new line if there is one. Installed "1.2" with
    /// "1.3" available gives "v1.2 → new v1.3".
    /// </summary>
    private string DetailState(AppItem a)
    {
        if (!_inventoryAvailable) return L("Chưa rõ", "Unknown");
        if (!a.HasUpdate) return a.IsInstalled
            ? L("Đã cài " + V(a.Installed), "Installed " + V(a.Installed))
                + (a.HoldNote.Length > 0 ? "\n" + a.HoldNote : "")
            : L("Chưa cài", "Not installed");
        return L(V(a.Installed) + " → bản mới " + V(a.Available),
                 V(a.Installed) + " → new " + V(a.Available));
    }

    // Một dòng thuộc tính dạng hai cột trong hộp thoại chi tiết: giá trị in đậm bên
    // phải, nhãn mờ bên trái xuống dòng nếu dài (kiểu "Approved version / Architecture"
    // trong panel cài đặt). Đường kẻ đứt bên dưới thay cho các Card lồng nhau.
    private static FrameworkElement PropRow(string label, string value)
    {
        // The value is docked right first and the label fills the rest. A long value wraps within
        // 200 units instead of squeezing the label.
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        var val = new TextBlock
        {
            Text = value, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right,
            MaxWidth = 200, Margin = new Thickness(12, 0, 0, 0),
        };
        DockPanel.SetDock(val, Dock.Right);
        row.Children.Add(val);
        var lab = new TextBlock { Text = label, FontSize = 13.5, TextWrapping = TextWrapping.Wrap };
        lab.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        row.Children.Add(lab);
        // A 1-unit line with Stretch.Fill is scaled across the row's full width. The dash array
        // draws 3 units on, 3 off.
        var rule = new Line { X2 = 1, Stretch = Stretch.Fill, StrokeThickness = 1, StrokeDashArray = [3, 3] };
        rule.SetResourceReference(Shape.StrokeProperty, "HubCardBorderBrush");
        return new StackPanel { Children = { row, rule } };
    }

    /// <summary>
    /// Consent holds only when the box is ticked, the pick is non-empty, the pick's signature still
    /// equals the one saved when the user agreed, and no terms are pending. Changing the selection
    /// after agreeing therefore voids consent.
    /// </summary>
    private bool Consented(List<AppItem> pick) =>
        _agree.IsChecked == true && pick.Count > 0 && _agreeSig == Signature(pick) && !TermsPending(pick);

    private static string PageTitle(string section) => section;

    // ---------- Thanh trạng thái dưới cùng (catalog ký số / winget) ----------
    private Border BuildStatusBar()
    {
        // The text is cut with an ellipsis so a long message never pushes the right-hand controls
        // off the bar.
        _statusText.FontSize = 12.5; _statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        _statusText.VerticalAlignment = VerticalAlignment.Center;
        Muted(_statusText);
        var bottomRow = new DockPanel();
        // The pill is docked right first, so it sits at the far right with the sync button to its
        // left.
        _wingetPill.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(_wingetPill, Dock.Right);
        bottomRow.Children.Add(_wingetPill);

        var sync = BuildSyncButton();
        DockPanel.SetDock(sync, Dock.Right);
        bottomRow.Children.Add(sync);
        {
            // The dot and then the text fill what is left, with the text, as the last child,
            // taking the remaining width.
            bottomRow.Children.Add(_statusDot);
            bottomRow.Children.Add(_statusText);
        }

        var bar = new Border
        {
            Child = bottomRow,
            Padding = new Thickness(24, 7, 24, 8),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        bar.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        bar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return bar;
    }

    private void PaintStatusBar()
    {
        // Cleared on every paint, so only the signed-catalog branch below leaves a tooltip.
        _statusText.ToolTip = null;
        string dotKey;
        // Branches in priority order: installs running, then an uninstall, then the first catalog
        // load, then the idle states.
        if (AppsBusy)
        {
            var (happy, fraction, _) = BusyHead();
            _statusText.Text = happy + " · " + fraction
                + L(" · Đừng đóng cửa sổ khi ứng dụng đang cài", " · Do not close this window while apps are installing")
                + (_rebootPendingMsi ? L(" · Windows đang chờ khởi động lại: gói MSI có thể lỗi, nếu lỗi hãy khởi động lại máy rồi cài lại", " · Windows is waiting to restart: MSI packages may fail; if so, restart the PC and install again") : "");
            // If an uninstall runs alongside installs, its progress is appended to the same line.
            if (_unWiz?.IsRunning == true) _statusText.Text += " · " + UnStatusLine();
            // The dot turns to the warning colour while Windows waits for a restart, matching the
            // MSI warning in the text.
            dotKey = _rebootPendingMsi ? "WarnBrush" : "AccentBrush";
        }
        else if ((_unWiz?.IsRunning ?? false) || _unBusy)
        {
            _statusText.Text = UnStatusLine()
                + L(" · Chuyển sang trang khác vẫn chạy tiếp", " · Keeps running while you use other pages");
            dotKey = "AccentBrush";
        }
        else if (_loading && _apps.Count == 0)
        {
            _statusText.Text = L("Đang tải danh mục phần mềm đã duyệt…", "Loading the approved software catalog…");
            dotKey = "AccentBrush";
        }
        else
        {
            // A resume note, when present, replaces the catalog summary and shows the warning dot.
            if (ResumeNote is { } note)
            {
                _statusText.Text = note;
                dotKey = "WarnBrush";
            }
            else if (_usingSignedCatalog)
            {
                var installed = _apps.Count(a => a.IsInstalled);
                // The tooltip holds the catalog line from revision, issue time, the current Unix
                // time and source. A missing model passes 0 for both numbers.
                _statusText.ToolTip = HubListLogic.CatalogLine(
                    _catalogModel?.Revision ?? 0, _catalogModel?.IssuedAt ?? 0, ApiSigner.UnixNow(),
                    _catalogSource, LanguageManager.IsEnglish) + L(" · đã kiểm chữ ký", " · signature verified");
                // A "cache" source adds the saved-copy wording. While LoadBlocks is true the
                // installed count is replaced by a reading message.
                _statusText.Text = (_catalogSource == "cache"
                    ? L("Danh sách phần mềm đã kiểm tra an toàn (bản lưu trên máy)", "Safety-checked app list (saved copy)")
                    : L("Danh sách phần mềm đã kiểm tra an toàn", "Safety-checked app list"))
                    + (LoadBlocks ? L(" · đang đọc phần mềm đã cài…", " · reading installed apps…")
                                  : L(" · " + installed + " phần mềm đã cài", " · " + installed + " apps installed"));
                dotKey = "OkBrush";
            }
            else
            {
                _statusText.Text = L("Chưa tải được danh sách phần mềm (cần mạng)", "Could not load the app list (internet required)");
                dotKey = "WarnBrush";
            }
        }
        _statusDot.SetResourceReference(Shape.FillProperty, dotKey);

        PaintSyncButtons();
        // The pill has three states: ready when winget is found, checking while loading without
        // it, and missing otherwise. Text, background and foreground all use the same rule.
        var checking = _loading && !_hasWinget;
        _wingetPillText.Text = _hasWinget
            ? L("● SẴN SÀNG CÀI", "● READY TO INSTALL")
            : checking ? L("● ĐANG KIỂM TRA", "● CHECKING") : L("● THIẾU CÔNG CỤ CÀI", "● INSTALL TOOL MISSING");
        _wingetPill.SetResourceReference(
            Border.BackgroundProperty, _hasWinget ? "OkBgBrush" : checking ? "AccentSoftBrush" : "WarnBgBrush");
        _wingetPillText.SetResourceReference(
            TextBlock.ForegroundProperty, _hasWinget ? "OkBrush" : checking ? "AccentBrush" : "WarnBrush");
    }

    // Dòng trạng thái của việc gỡ (thanh dưới).
    private string UnStatusLine()
    {
        // Used without a running wizard, for example during leftover cleanup, so no counts are
        // shown then. With RunCounts (2, 5) the line reads "Uninstalling · done 2/5".
        if (_unWiz?.IsRunning != true) return L("Đang xoá tàn dư / hoàn tác", "Deleting leftovers / undoing");
        var (done, total) = _unWiz.RunCounts;
        return L("Đang gỡ phần mềm · xong " + done + "/" + total,
                 "Uninstalling · done " + done + "/" + total);
    }

    // ---------- Banner "phần mềm thiết yếu" + một chạm ----------
    private Border BuildPopularBanner()
    {
        // Builds the banner collapsed and keeps it and its description in fields. Only PaintBanner
        // makes it visible.
        var title = new TextBlock { Text = L("Bộ phần mềm thiết yếu cho máy mới", "Essential apps for a new PC"), FontSize = 19, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _bannerDesc = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _bannerDesc.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        var txts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        txts.Children.Add(title);
        txts.Children.Add(_bannerDesc);
        var oneClick = new Button
        {
            Content = L("Cài nhanh 1 chạm", "One-click setup"), FontSize = 14.5, FontWeight = FontWeights.Bold,
            Padding = new Thickness(22, 10, 22, 10), VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        oneClick.SetResourceReference(StyleProperty, "HubBtnMain");
        oneClick.ToolTip = L("Mở Thiết lập máy mới với bộ cơ bản chọn sẵn. Bạn xem lại, đồng ý điều khoản rồi bấm Chạy — tiến trình hiện ở cột phải, dừng lúc nào cũng được.",
                             "Opens New PC setup with the basic set pre-selected. Review it, accept the terms, then press Run — progress shows in the right column and can be stopped at any time.");
        // The button only calls OneClickNewPc. Its tooltip says the set is reviewed and run on the
        // setup page.
        oneClick.Click += (_, _) => OneClickNewPc();
        var bannerRow = new DockPanel();
        DockPanel.SetDock(oneClick, Dock.Right);
        bannerRow.Children.Add(oneClick);
        bannerRow.Children.Add(txts);
        _banner = new Border
        {
            CornerRadius = new CornerRadius(16), Padding = new Thickness(26, 20, 22, 20),
            Margin = new Thickness(22, 0, 22, 12), Visibility = Visibility.Collapsed,
            BorderThickness = new Thickness(1),
        };
        _banner.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        _banner.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        _banner.Child = bannerRow;
        return _banner;
    }

    private void PaintBanner()
    {
        if (_banner == null) return;
        // Shown only for the "*popular" navigation key and outside compact layout. Every other
        // case collapses it and returns.
        var on = _navKey == "*popular" && !_compact;
        _banner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;
        // _bannerDesc is set in BuildPopularBanner together with _banner, so it is non-null once
        // the null check above passes.
        _bannerDesc!.Text = L("Bộ cơ bản cho Win mới chọn sẵn (bản đã duyệt trong danh mục ký số). Đã cài thì tự bỏ qua; lỗi app nào báo app đó, không dừng cả bộ.", "The basic set for a fresh Windows, pre-selected (approved versions from the signed catalog). Installed apps are skipped; a failure is reported for that app only, the rest continue.");
    }

    // ---------- Lối tắt Desktop cho app vừa cài ----------
    // Thư mục lối tắt chung máy + per-user.
    private static string[] StartMenuDirs => [
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs)];
    /// <summary>
    /// Index 0 is the all-users desktop, which EnsureDesktopShortcut uses as the copy target.
    /// </summary>
    private static string[] DesktopDirs => [
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)];

    // Chụp lối tắt đã có (Start menu + Desktop) TRƯỚC khi cài, để nhận ra lối tắt mới của app vừa cài.
    private void SnapshotShortcuts() => _lnkBefore = DesktopShortcutLogic.Snapshot(StartMenuDirs, DesktopDirs);

    /// <summary>
    /// Runs after an install. The snapshot is taken and cleared at once, so each snapshot serves a
    /// single install. Only a successful, finished, non-reinstall Install action goes on.
    /// </summary>
    private async Task EnsureDesktopShortcut(AppItem a)
    {
        ForgetLaunch(a);
        var before = _lnkBefore; _lnkBefore = null;
        if (before == null || a.State != ItemState.Done || !a.ResultOk
            || a.Action != WingetAction.Install || a.Reinstall) return;
        var name = a.Name;
        var alt = a.Catalog?.Name ?? "";
        try
        {
            // Trình cài đã tự tạo lối tắt Desktop thì thôi; ngược lại chép lối tắt Start menu mới ra Desktop.
            var made = await Task.Run(() =>
            {
                // Start menu and Desktop are captured separately. New Start menu shortcuts are the
                // copy candidates, and the Desktop picture checks what the installer already made.
                var now = DesktopShortcutLogic.Snapshot(StartMenuDirs, null);
                var deskNow = DesktopShortcutLogic.Snapshot(null, DesktopDirs);
                var desktop = DesktopDirs[0];
                // Without an all-users desktop path, no shortcut is made.
                if (string.IsNullOrEmpty(desktop)) return 0;
                // If any Desktop shortcut appeared that was not in the before-picture, the
                // installer made its own, so nothing is copied.
                if (deskNow.Any(d => !before.Contains(d))) return 0;
                var n = 0;
                // Pick matches shortcuts that are new since the snapshot against the item name and
                // the catalog name.
                foreach (var src in DesktopShortcutLogic.Pick(
                             before, now, name, alt))
                {
                    // Skips a candidate when the Desktop already has a shortcut with the same file
                    // name.
                    if (DesktopShortcutLogic.DesktopHas(
                            before, deskNow, Path.GetFileName(src))) continue;
                    try
                    {
                        // overwrite is false, so an existing file throws an IOException. That
                        // failure is logged and skips only this shortcut, and the loop goes on.
                        File.Copy(src,
                            Path.Combine(desktop, Path.GetFileName(src)), false);
                        n++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Diag.Silent("InstallHub.DesktopShortcut", ex);
                    }
                }
                return n;
            });
            // The result note is added only when at least one shortcut was copied.
            if (made > 0)
                a.AppendResult(() => L(" · đã tạo lối tắt trên Desktop", " · desktop shortcut created"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diag.Silent("InstallHub.DesktopShortcut", ex);
        }
    }

    private static InstallSourceKind SourceOf(AppItem a) => a?.Catalog?.Source ?? default;

    /// <summary>
    /// True for items that are neither direct downloads nor Store items. A missing catalog counts
    /// as not Store.
    /// </summary>
    private static bool UsesWingetShow(AppItem a) => !a.Direct && a.Catalog?.Store != true;

    // Phiên bản hiển thị: số thì thêm "v", còn lại (vd. bản mới nhất của Store) đổi sang chữ.
    private static string V(string ver)
    {
        // "1.2.3" becomes "v1.2.3". A value not starting with a digit goes to VerText, and null or
        // empty gives "".
        if (string.IsNullOrEmpty(ver)) return "";
        return char.IsDigit(ver[0]) ? "v" + ver : VerText(ver);
    }

    /// <summary>
    /// A value that StoreInstall.IsLatest recognises becomes the localised "latest version" text.
    /// Any other value is returned unchanged.
    /// </summary>
    private static string VerText(string ver) =>
        StoreInstall.IsLatest(ver) ? L("bản mới nhất", "latest version") : ver;
}
