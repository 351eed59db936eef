using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow
{
    // ── Dock phải: cột 320px khi cửa sổ rộng, lớp phủ trượt ở cạnh phải khi hẹp ─────────────
    // Lớp phủ mặc định đóng; chiều rộng lớp phủ ≤ CardCell và chừa lề 32px.
    private void ApplyDockMode()
    {
        if (_dock == null) return;
        // Before the first layout ActualWidth is 0 and an unset Width is NaN; 1180 is used in that
        // case.
        double width = ActualWidth > 0 ? ActualWidth : double.IsNaN(Width) ? 1180 : Width;
        // The value passed is the width left over after the side column and the 320px dock column.
        bool overlay = HubListLogic.DockOverlay(width - _sideCol.Width.Value - 320);
        // The 260 floor applies first and CardCell caps last. At width 700 this gives
        // min(CardCell, 668); at width 250 it still gives min(CardCell, 260).
        double overlayWidth = Math.Min(CardCell, Math.Max(260, width - 32));
        Grid.SetRowSpan(_cardsHost, overlay || !IsNewPc ? 1 : 2);
        // When the mode is unchanged, only the overlay width follows the resize. Falling through
        // would reset _dockOpen and collapse an open overlay on every size change.
        if (overlay == _overlay && _dockLaidOut)
        {
            if (overlay)
            {
                _dock.Width = overlayWidth;
                PaintDock();
            }
            return;
        }

        _overlay = overlay;
        _dockLaidOut = true;
        _newPc?.SetPlanHidden(overlay);
        _dockCol.Width = new GridLength(overlay ? 0 : 320);
        Grid.SetRow(_dock, 0);
        Grid.SetColumn(_dock, overlay ? 0 : 1);
        Grid.SetColumnSpan(_dock, overlay ? 2 : 1);
        Grid.SetRowSpan(_dock, overlay ? 1 : 2);
        System.Windows.Controls.Panel.SetZIndex(_dock, overlay ? 10 : 0);
        _dock.HorizontalAlignment = overlay ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Stretch;
        _dock.Width = overlay ? overlayWidth : double.NaN;
        _dock.BorderThickness = overlay ? new Thickness(1, 1, 1, 0) : new Thickness(1, 0, 0, 0);
        _dock.SetResourceReference(Border.BorderBrushProperty, overlay ? "LineStrongBrush" : "LineBrush");
        _dockHead.Visibility = overlay ? Visibility.Visible : Visibility.Collapsed;

        // Khối "đang cài" lên đầu khi ở lớp phủ, về cuối khi ở cột.
        if (_pNow.Parent is StackPanel host)
        {
            // The element is removed before inserting because it can have only one parent. Count
            // is read after removal, so in column mode it goes last.
            host.Children.Remove(_pNow);
            host.Children.Insert(overlay ? 0 : host.Children.Count, _pNow);
        }

        // Every mode switch starts with the overlay closed and the slide offset at 0. The column
        // form is shown; the overlay stays hidden until opened.
        _dockOpen = false;
        _dock.Visibility = overlay ? Visibility.Collapsed : Visibility.Visible;
        _dockSlide.X = 0;
        PaintDock();
        FitCards();
    }

    // Mở/đóng dock; ở lớp phủ thì trượt vào từ cạnh phải.
    private void SetDockOpen(bool open)
    {
        if (_dock == null || open == _dockOpen) return;
        _dockOpen = open;
        if (!_overlay)
        {
            PaintDock();
            _dockScroll?.ScrollToTop();
            return;
        }

        _dock.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (open)
        {
            // The slide starts one panel width to the right and eases to 0 over 200 ms. 320 is
            // used while Width is NaN.
            double from = double.IsNaN(_dock.Width) ? 320 : _dock.Width;
            var slide = new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            _dockSlide.BeginAnimation(TranslateTransform.XProperty, slide);
        }
        PaintDock();
    }

    // Vẽ dock theo chế độ đang ở. Gọi khi đổi chế độ/trang hoặc bản kế hoạch đổi.
    private void PaintDock()
    {
        if (_dock == null) return;
        bool noPlan = IsUninstall || IsHistory;
        if (!_overlay)
        {
            _dockCol.Width = new GridLength(noPlan ? 0 : 320);
            _dock.Visibility = noPlan ? Visibility.Collapsed : Visibility.Visible;
        }
        else if (noPlan && _dockOpen)
        {
            // SetDockOpen calls PaintDock again. By then _dockOpen is already false, so this
            // branch is skipped and the recursion stops after one level.
            SetDockOpen(false);
        }

        PaintDetail();
        bool onNewPc = _newPc?.Visibility == Visibility.Visible;
        _dockQueue.Visibility = onNewPc ? Visibility.Visible : Visibility.Collapsed;
        // The empty-queue hint shows only when the progress box sits in the queue and is itself
        // hidden.
        _queueEmpty.Visibility = _progressBox.Visibility == Visibility.Visible || _progressBox.Parent != _dockQueue
            ? Visibility.Collapsed : Visibility.Visible;
        // The detail header applies only in column mode, and never on the new-PC page.
        bool detail = !_overlay && _dockOpen && _detailFor != null && !onNewPc;
        _dockHead.Visibility = _overlay || detail ? Visibility.Visible : Visibility.Collapsed;
        PaintPickPlan(!_overlay && !detail && !onNewPc && !noPlan && PageKind(_navKey) == "apps");
        _dockTitle.Text = onNewPc ? L("Kế hoạch và hàng đợi", "Plan and queue") : L("Chi tiết ứng dụng", "App details");

        // Lớp phủ trên trang máy mới chừa chỗ cho hàng đáy của bảng thiết lập.
        double bottom = 0;
        // Row 2 exists only when the setup grid has at least three rows. Its ActualHeight is 0
        // before layout.
        if (_overlay && onNewPc && _newPc.Content is Grid setup && setup.RowDefinitions.Count > 2)
            bottom = setup.RowDefinitions[2].ActualHeight;
        _dock.Margin = new Thickness(0, 0, 0, bottom);
    }

    // ── Bảng "Xem lại kế hoạch" ───────────────
    private FrameworkElement BuildPickPlan()
    {
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(new TextBlock
        {
            Text = L("Kế hoạch cài đặt", "Install plan"),
            FontSize = 18, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _planCountPill = new Border { Child = _planCount, CornerRadius = new CornerRadius(11),
            MinWidth = 24, Padding = new Thickness(8, 1, 8, 2), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _planCountPill.SetResourceReference(Border.BackgroundProperty, "HubAccentBrush");
        head.Children.Add(_planCountPill);
        _pickPlan.Children.Add(head);

        // Thẻ tổng dung lượng tải — Border + chữ, không dùng card điều khiển.
        var sizeStack = new StackPanel();
        var sizeLbl = new TextBlock { Text = L("Tổng dung lượng tải", "Total download size"), FontSize = 12.5 };
        sizeLbl.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        sizeStack.Children.Add(sizeLbl);
        sizeStack.Children.Add(_planSize);
        sizeStack.Children.Add(Muted(_planSizeNote));
        _planSizeBox = new Border { Child = sizeStack, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 12), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8) };
        _planSizeBox.SetResourceReference(Border.BackgroundProperty, "HubCanvasBrush");
        _planSizeBox.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        _pickPlan.Children.Add(_planSizeBox);

        _planEmpty.Text = L("Chưa chọn phần mềm nào. Bấm vào thẻ để thêm vào kế hoạch.", "No apps selected yet. Click a card to add it to the plan.");
        _pickPlan.Children.Add(Muted(_planEmpty));
        _pickPlan.Children.Add(_planList);
        _pickPlan.Children.Add(_planTerms);

        // Nút đi tiếp trong thanh đáy ghim; bật/tắt theo nút "Tiếp tục" của footer.
        _planGo = new Button { MinHeight = 50, FontSize = 16, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        _planGo.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnMain");
        ToolTipService.SetShowOnDisabled(_planGo, true);
        _planGo.Click += (_, _) => SetStep(HubStep.Review);
        _planGoBar = new Border { Child = _planGo, Padding = new Thickness(18, 10, 18, 16),
            BorderThickness = new Thickness(0, 1, 0, 0), Visibility = Visibility.Collapsed };
        _planGoBar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        AutomationProperties.SetName(_pickPlan, L("Kế hoạch cài đặt", "Install plan"));
        _pickPlan.Visibility = Visibility.Collapsed;
        return _pickPlan;
    }

    // Hiện/ẩn bảng kế hoạch (trang Apps, không ở chi tiết/NewPC/Gỡ/Lịch sử). Đồng thời ẩn nút "Tiếp tục" của footer.
    private void PaintPickPlan(bool show)
    {
        _pickPlan.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (_planGoBar != null) _planGoBar.Visibility = _pickPlan.Visibility;
        // The footer's next button is hidden while the plan is shown; _planGo takes over its role.
        if (_btnNext != null) _btnNext.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        if (!show || _planGo == null) return;

        var plan = Picked();
        int n = plan.Count;
        _planCount.Text = n.ToString();
        _planCountPill.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        _planEmpty.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;

        string sig = Signature(plan);
        // Rows and the size total are rebuilt only when the plan signature changes. The count and
        // empty hint are refreshed on every call.
        if (sig != _planSig)
        {
            _planSig = sig;
            _planList.Children.Clear();
            foreach (var a in plan) _planList.Children.Add(PlanRow(a));

            // Tổng dung lượng tải theo kế hoạch (HubListLogic); gói không ghi dung lượng thì không cộng, chỉ đếm.
            var (bytes, unknown) = HubListLogic.DownloadTotal(plan.Select(a => HubListLogic.PlanSize(a.Catalog)));
            string total = HubListLogic.DownloadTotalText(bytes, unknown);
            // A null total hides the size card.
            _planSizeBox.Visibility = total != null ? Visibility.Visible : Visibility.Collapsed;
            _planSize.Text = total ?? "";
            _planSizeNote.Text = unknown > 0 ? L($"Chưa tính {unknown} gói danh mục không ghi dung lượng", $"Excludes {unknown} packages with no listed size") : "";
            _planSizeNote.Visibility = unknown > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Nhắc điều khoản; chỉ dựng lại khi khóa (đã đồng ý|số mục) đổi.
        bool agreed = Consented(plan);
        // An empty plan uses the key "", so the notice is cleared once and not rebuilt while the
        // plan stays empty.
        string tmKey = n == 0 ? "" : $"{agreed}|{n}";
        if (tmKey != _planTermsKey)
        {
            _planTermsKey = tmKey;
            _planTerms.Child = n == 0 ? null
                : agreed ? PlanAgreedBox(n)
                : WizardLook.InfoBox(L("Điều khoản", "Terms"), L("Bạn sẽ đọc và đồng ý điều khoản của từng phần mềm ở bước 2.", "You will read and accept each app's terms in step 2."));
        }

        int upd = plan.Count(a => a.HasUpdate), red = plan.Count(a => a.IsInstalled && !a.HasUpdate);
        // The n == 0 case comes first, so an empty plan never matches upd == n or red == n. With 3
        // picked and 1 having an update, this reads "Install / update 3 apps".
        _planGo.Content = n == 0 ? L("Chọn ứng dụng để cài", "Select apps to install")
            : upd == n ? L($"Cập nhật {n} phần mềm", n == 1 ? "Update 1 app" : $"Update {n} apps")
            : red == n ? L($"Cài lại {n} phần mềm", n == 1 ? "Reinstall 1 app" : $"Reinstall {n} apps")
            : upd > 0 ? L($"Cài / cập nhật {n} phần mềm", n == 1 ? "Install / update 1 app" : $"Install / update {n} apps")
            : L($"Cài {n} phần mềm", n == 1 ? "Install 1 app" : $"Install {n} apps");
        // Trạng thái bật và lý do chặn lấy theo nút "Tiếp tục" của footer.
        _planGo.IsEnabled = _btnNext?.IsEnabled ?? false;
        _planGo.ToolTip = _btnNext?.ToolTip;
    }

    // Nhắc điều khoản của bước 1: nói rõ bước 2 mỗi phần mềm một lượt.
    private Border PlanAgreedBox(int n)
    {
        var head = new TextBlock
        {
            Text = L($"Điều khoản: đã đồng ý {n}/{n}", $"Terms: accepted {n}/{n}"),
            FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        };
        var tail = new TextBlock
        {
            Text = L("Mỗi phần mềm một điều khoản riêng; xem lại ở bước 2.", "Each app has its own terms; review them in step 2."),
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        };
        head.SetResourceReference(TextBlock.ForegroundProperty, "HubPillOkFg");
        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(tail);
        var box = new Border { Child = stack, CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 12, 16, 14), BorderThickness = new Thickness(1) };
        box.SetResourceReference(Border.BackgroundProperty, "HubOkPanelBg");
        box.SetResourceReference(Border.BorderBrushProperty, "HubOkPanelBorderBrush");
        return box;
    }

    private FrameworkElement PlanRow(AppItem a)
    {
        // Nút ✕ bỏ chọn; nhãn trợ năng nói rõ tên phần mềm.
        string dropTip = L("Bỏ chọn " + a.Name, "Deselect " + a.Name);
        var remove = new Button { Content = "✕", Padding = new Thickness(9, 3, 9, 4), MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = dropTip, Margin = new Thickness(8, 0, 0, 0) };
        remove.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
        AutomationProperties.SetName(remove, dropTip);
        remove.Click += (_, _) => { a.Selected = false; ForgetDetailIfUnpicked(a); RenderStates(); };
        var row = new DockPanel();
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        var icon = MiniIcon(a, 36);
        icon.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = a.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        long bytes = HubListLogic.PlanSize(a.Catalog);
        // Packages without a positive size get no size line.
        if (bytes > 0)
        {
            var sub = new TextBlock { Text = StorageToolsService.FormatBytes(bytes), FontSize = 12.5 };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
            labels.Children.Add(sub);
        }
        row.Children.Add(labels);

        var line = new Border { Padding = new Thickness(0, 8, 0, 8), BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
        line.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return line;
    }

    // ── Tiện ích trình duyệt: khám phá Chrome Web Store theo danh mục ──
    // Mỗi danh mục (slug) giữ trạng thái riêng; trang đã tải được cache trong bộ nhớ, và gửi tối đa 1 yêu cầu/giây.
#if false // repeat: declared in InstallHubWindow.Fields.cs (kept there)
    private readonly Dictionary<string, ExtBrowseState> _extBrowse = new();
#endif

    /// <summary>
    /// Browsing applies only in the store group, and only when ExtBrowseLogic allows it for the
    /// current config.
    /// </summary>
    private bool ExtBrowseOn => _extGroup == ExtGroupStore && ExtBrowseLogic.Available(ExtWebConfig);

    private StackPanel BuildExtBrowseBox()
    {
        _extBrowseBox = new StackPanel { Margin = new Thickness(0, 2, 0, 6), Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(_extBrowseBox, L("Khám phá Chrome Web Store", "Browse Chrome Web Store"));
        return _extBrowseBox;
    }

    private ExtBrowseState ExtBrowseOf(string slug)
    {
        // State is created on first use for each slug and never removed here, so switching
        // categories keeps pages already loaded.
        if (!_extBrowse.TryGetValue(slug, out var st))
            _extBrowse[slug] = st = new ExtBrowseState();
        return st;
    }

    private async System.Threading.Tasks.Task ExtBrowseLoadAsync(bool more)
    {
        if (!ExtBrowseOn) return;
        string slug = _extBrowseSlug;
        var st = ExtBrowseOf(slug);
        // Nothing is fetched, only repainted, in three cases: a load is running, the first page
        // already loaded without error and more was not asked, or no views remain.
        if (st.Loading || (!more && st.NextView > 0 && st.Err == ExtWebError.None)
                       || st.NextView >= ExtBrowseLogic.ViewCount(slug))
        { PaintExtBrowse(); return; }
        int view = st.NextView;
        bool en = LanguageManager.IsEnglish;
        string url = ExtBrowseLogic.CategoryUrl(slug, view, en);
        if (url.Length == 0) return;
        string key = ExtBrowseLogic.CacheKey(slug, view);
        st.Err = ExtWebError.None;   // bước hiện ra thử lại — an toàn xóa lỗi cũ
        st.ParseFailed = false;
        // A cache hit skips both the one-second spacing and the cancellation of a running request.
        if (ExtWebCacheMem.TryGet(key, en, out var cached)) { ExtBrowseTake(st, slug, view, cached); PaintExtBrowse(); return; }

        // Starting a network load cancels any earlier one, so only the newest request repaints.
        _extBrowseCts?.Cancel();
        var cts = _extBrowseCts = new CancellationTokenSource();
        st.Loading = true; PaintExtBrowse();
        List<ExtWebItem> items = null;
        var err = ExtWebError.None;
        try
        {
            // Requests are spaced at least one second apart: if the last call was 0.4 s ago, this
            // waits 0.6 s. A wait cancelled by the delay throws before the stamp is taken, so it
            // does not count as a call.
            var wait = _extWebLastCall + TimeSpan.FromSeconds(1) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cts.Token);
            _extWebLastCall = DateTime.UtcNow;
            using var resp = await ExtStoreHttp.GetAsync(url, cts.Token);
            // Any status other than success or rate limiting is reported as a network error.
            err = ExtWebSearchLogic.ErrorOf((int)resp.StatusCode);
            if (err == ExtWebError.None)
                items = ExtWebSearchLogic.ParseStoreHtml(await resp.Content.ReadAsStringAsync(cts.Token), 100);
            else if (err != ExtWebError.RateLimited)
                err = ExtWebError.Network;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A cancelled request only clears Loading. It records no error and does not repaint.
            st.Loading = false;
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            // Only these exception types become a network error and are logged; any other
            // exception escapes this async method.
            err = ExtWebError.Network;
            Diag.Silent("InstallHub.extBrowse", ex);
        }

        st.Loading = false;
        if (err == ExtWebError.None)
        {
            if (items.Count > 0 || view > 0) ExtWebCacheMem.Put(key, en, items);   // rỗng đầu = cấm cache, để lượt thử sau vẫn hiện
            // An empty first page sets ParseFailed and leaves NextView at 0, so the next attempt
            // fetches view 0 again.
            if (items.Count == 0 && view == 0) st.ParseFailed = true; else ExtBrowseTake(st, slug, view, items);
        }
        else st.Err = err;
        // A request superseded after its response arrived still stores its results in its own slug
        // state, but leaves painting to the newer request.
        if (cts == _extBrowseCts) PaintExtBrowse();
    }

    // Nối không trùng + tiến trang (một chỗ)
    private static void ExtBrowseTake(ExtBrowseState st, string slug, int view, List<ExtWebItem> items)
    {
        ExtBrowseLogic.Merge(st.Items, items);
        st.NextView = view + 1;
        // An empty later page ends paging by jumping NextView to ViewCount, which the check at the
        // start of ExtBrowseLoadAsync treats as exhausted.
        if (items.Count == 0) st.NextView = ExtBrowseLogic.ViewCount(slug);
    }
}
