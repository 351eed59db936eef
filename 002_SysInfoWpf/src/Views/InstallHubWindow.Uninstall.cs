using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

// Mục "Gỡ phần mềm" của SỔ CÀI ĐẶT. Chung khung với Update / Driver (WizardHost: chip lọc,
// chọn hàng loạt, tìm kiếm AI, chạy tuần tự), với vài khác biệt:
//   * danh sách nguồn là phần mềm đã cài trên máy;
//   * nút chính ở thanh dưới dùng kiểu "nguy hiểm" vì gỡ là hành động phá huỷ;
//   * tàn dư registry được sao lưu ra .reg trước khi xoá (nút Hoàn tác);
//   * thư mục / lối tắt xoá thì đưa vào Thùng rác để khôi phục được.

internal sealed partial class InstallHubWindow
{
    // Dựng trang Gỡ phần mềm 1 lần: trình hướng dẫn (tìm kiếm + chip + thanh công cụ + phần chạy)
    // bên trái, các bước bên phải.
    private void EnsureUninstallPage()
    {
        // The page is built only once. Later calls return here, so the handlers below are never
        // attached twice.
        if (_unPage != null) return;
        // Filter, sort and the system flag are restored before the chips and the sort box are
        // built, because both read these fields when they are set up.
        var view = UninstallView.Load(UnPrefs);
        _unFilter = view.Filter;
        _unSortBy = view.Sort;
        _unShowSys = view.ShowSystem;

        _unWiz = new WizardHost(new UnFlow(this));
        _unWiz.EnableAi("pc.installed", WizardHost.DefaultAiItem, null, false);   // mục AI mặc định của WizardHost
        _unWiz.Cards.Rows = true;                                 // mỗi app = 1 hàng (không phải lưới gói)
        _unWiz.Cards.CardFactory = UnRow;
        // Gỡ là hành động phá huỷ → nút chính dùng viền/chữ đỏ nhưng vẫn là nút đặc (nó là mục tiêu).
        _unWiz.Bar.Primary.SetResourceReference(StyleProperty, "HubBtnDangerMain");
        _unWiz.BarPainted += PaintUnBar;

        BuildUnSearch();
        _unWiz.Cards.ClearSearchRequested += () => _query.Text = "";
        _unWiz.Chips.WrapAll = true;
        _unWiz.Chips.ChipChanged += k =>
        {
            // Chip keys come from UninstallFilter.ToString() in UnChips, so they parse back. Any
            // other key is ignored.
            if (!Enum.TryParse(k, out UninstallFilter f)) return;
            _unFilter = f;
            // Storing the signature here means the next PaintUninstall sees no change and does not
            // call Refilter again.
            _unShownSig = UnSig();
            SaveUnView();
            PaintUnInfo();   // số mục hiện ra đổi theo chip → tính lại nhãn đếm
        };
        _unWiz.Chips.SideChipChanged += _ =>
        {
            // The side row holds only the "sys" chip, so every change flips the flag and the key
            // is not needed.
            _unShowSys = !_unShowSys;
            SaveUnView();
            // A full repaint is needed because the count on every chip depends on whether system
            // components are shown.
            PaintUninstall();
        };

        _unWiz.Chips.SetChips(UnChips(), _unFilter.ToString());

        // ---- Thanh công cụ: sắp xếp + Quét lại + Hoàn tác xoá tàn dư, một dòng wrap ngang ----
        foreach (string s in new[]
                 {
                     L("Tên A → Z", "Name A → Z"), L("Dung lượng lớn trước", "Largest first"),
                     L("Cài gần đây trước", "Newest first"), L("Tên Z → A", "Name Z → A"),
                     L("Dung lượng nhỏ trước", "Smallest first"), L("Cài lâu nhất trước", "Oldest first"),
                     L("Nhà phát hành A → Z", "Publisher A → Z"),
                 })
            _unSort.Items.Add(s);
        // The sort box index and UninstallSort are cast both ways, so the item list above must
        // stay in the enum's order.
        _unSort.SelectedIndex = (int)_unSortBy;
        _unSort.FontSize = 12.5;
        System.Windows.Automation.AutomationProperties.SetName(_unSort, L("Sắp xếp", "Sort"));
        _unSort.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected. That case falls back to the first
            // sort.
            _unSortBy = (UninstallSort)Math.Max(0, _unSort.SelectedIndex);
            SaveUnView();
            // Before the first load there is nothing to sort, but the choice is still saved.
            if (!_unLoaded) return;
            _unWiz!.SetItems(UnSorted());
            _unShownSig = UnSig();
            PaintUnInfo();
        };

        _unRefresh = SoftBtn(L("Quét lại", "Rescan"),
            L("Đọc lại danh sách phần mềm trên máy.", "Read the installed apps again."),
            () => { if (!_unBusy && !_unWiz!.IsRunning) LoadUninstallAsync(); });
        _unUndoPick = SoftBtn(L("Hoàn tác xoá tàn dư", "Undo leftover deletion"), UndoTip, () => UndoLeftoversAsync());
        ActionGlyph.Set(_unRefresh, "\uE72C");
        ActionGlyph.Set(_unUndoPick, "\uE7A7");
        _unInfo.FontSize = 12.5;
        _unInfo.VerticalAlignment = VerticalAlignment.Center;
        _unInfo.Margin = new Thickness(10, 0, 18, 0);
        Muted(_unInfo);
        var tools = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var ctrl in new FrameworkElement[] { _unSort, _unRefresh, BuildUnForceBtn(), _unUndoPick, _unInfo })
        {
            // The sort box starts flush left. The other controls keep their own side margins, and
            // all of them get 2px above and below to space out wrapped lines.
            ctrl.Margin = new Thickness(ctrl == _unSort ? 0 : ctrl.Margin.Left, 2, ctrl.Margin.Right, 2);
            tools.Children.Add(ctrl);
        }
        _unWiz.Bar.LeftHost.Content = tools;
        // Thanh bỏ qua + dòng trạng thái + nút Hoàn tác + hộp Tàn dư: đặt trong phần chạy của trình hướng dẫn.
        _unStatus.FontSize = 12.5;
        _unStatus.TextWrapping = TextWrapping.Wrap;
        _unStatus.Margin = new Thickness(0, 0, 0, 8);
        Muted(_unStatus);
        _unUndo = SoftBtn(L("Hoàn tác xoá registry / dịch vụ", "Undo registry / service deletion"), UndoTip, () => UndoLeftoversAsync());
        _unUndo.HorizontalAlignment = HorizontalAlignment.Left;
        _unUndo.Margin = new Thickness(0, 0, 0, 8);
        ActionGlyph.Set(_unUndo, "\uE7A7");
        var mid = new StackPanel { Margin = new Thickness(24, 0, 24, 16) };
        mid.Children.Add(BuildUnSkipBar());
        mid.Children.Add(_unStatus);
        mid.Children.Add(_unUndo);
        mid.Children.Add(_unLeftBox = BuildLeftoverBox());
        _unWiz.Run.Stack.Children.Add(mid);
        _unWiz.Run.DoneRequested += () =>
        {
            // Done is ignored while leftovers are being handled. Otherwise it clears the leftovers
            // and status, so PaintUnRun hides them.
            if (_unBusy) return;
            _unLeft.Clear(); _unStatus.Text = ""; PaintUnRun();
        };
        _unWiz.RunFinished += () =>
        {
            PaintUnRun();
            // The list is reloaded only if something was removed. The counter is reset so the next
            // run counts from zero.
            if (_unRemoved <= 0) return;
            _unRemoved = 0;
            LoadUninstallAsync();           // danh sách còn mục vừa gỡ
            RefreshAfterUninstallAsync();   // thông tin máy / dung lượng ổ vẫn phản ánh cũ
        };

        _unPage = HubPageLook.TwoColumns(_unWiz, HubPageLook.Side(UnSidePanel()));
        Grid.SetRow(_unPage, 0);
        Grid.SetRowSpan(_unPage, 2);   // phủ cả hai hàng
        _cardsHost.Children.Add(_unPage);
        // The list may have loaded before this page existed, so the items are pushed in now.
        if (_unLoaded) SetUnItems();
        PaintUnRun();
    }

    // Cột phải: các bước của "Gỡ phần mềm" (giống khối bên phải của Update/Driver).
    private static StackPanel UnSidePanel()
    {
        var s = new StackPanel();
        s.Children.Add(HubPageLook.SideTitle(L("Sau khi gỡ", "When you uninstall")));
        string[] steps =
        [
            L("Tạo điểm khôi phục nếu bạn bật ở bước Xem lại — gỡ nhầm thì quay lại được",
              "Creates a restore point if you turn it on in Review — undo a mistake later"),
            L("Chạy trình gỡ chính hãng của từng phần mềm (im lặng khi được)",
              "Runs each app's own uninstaller (silently when possible)"),
            L("Quét tàn dư: thư mục thừa, khoá registry, lối tắt, dịch vụ",
              "Scans leftovers: folders, registry keys, shortcuts, services"),
            L("Bạn chọn xoá tàn dư; registry được sao lưu để Hoàn tác, lượt gỡ ghi vào Lịch sử",
              "You pick which leftovers to delete; registry is backed up for Undo, and the run is saved to History"),
        ];
        // The last flag marks the final step row.
        for (int i = 0; i < steps.Length; i++) s.Children.Add(HubPageLook.StepRow(i + 1, steps[i], i == steps.Length - 1));
        s.Children.Add(HubPageLook.InfoBox(L("Gỡ khác xoá thư mục ở chỗ nào?", "How is this different from deleting the folder?"),
            L("Xoá thư mục bằng tay để lại tàn dư khắp máy. Gỡ ở đây đi đúng quy trình và dọn sạch phần còn sót.",
              "Deleting the folder by hand leaves traces all over the PC. Uninstalling here follows the proper steps and cleans up what is left."),
            new Thickness(0, 16, 0, 0)));
        return s;
    }

    private string UndoTip => L("Nhập lại các tệp .reg đã sao lưu trước khi xoá (thư mục / lối tắt nằm trong Thùng rác, khôi phục ở đó).",
        "Imports the .reg backups taken before deletion (folders / shortcuts are in the Recycle Bin; restore them there).");

    // Ô tìm kiếm của trình hướng dẫn: đổi gợi ý cho trang Gỡ, thêm nút xoá nhanh ngay trong ô;
    // chữ gõ vào được chép sang `_query`.
    private void BuildUnSearch()
    {
        var box = _unWiz!.Search;
        // If the box is not hosted in a Grid, nothing here is changed: no hint, width or clear
        // button.
        if (box.Parent is not Grid host) return;
        if (host.Children.OfType<TextBlock>().FirstOrDefault() is { } hint) hint.Text = UninstallSearchHint;
        System.Windows.Automation.AutomationProperties.SetName(box, UninstallSearchHint);
        box.Width = 260;
        // The 28px right padding keeps typed text from running under the clear button, which sits
        // over the box's right edge.
        box.Padding = new Thickness(box.Padding.Left, 0, 28, 0);
        // Nút xoá nhanh trong ô, ẩn khi ô trống.
        var clear = new Button
        {
            Content = "×", FontSize = 15,
            Padding = new Thickness(6, 0, 6, 2), Margin = new Thickness(0, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, Visibility = Visibility.Collapsed,
            ToolTip = L("Xoá tìm kiếm", "Clear search"),
        };
        System.Windows.Automation.AutomationProperties.SetName(clear, L("Xoá tìm kiếm", "Clear search"));
        // Handled stops the click from reaching controls behind the box.
        clear.Click += (_, e) => { e.Handled = true; box.Text = ""; box.Focus(); };
        host.Children.Add(clear);
        box.TextChanged += (_, _) =>
        {
            clear.Visibility = box.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Only a real difference is copied, so setting `_query` does not trigger a redundant
            // update.
            if (_query.Text != box.Text) _query.Text = box.Text;
        };
    }

    private void SaveUnView() => new UninstallView(_unFilter, _unSortBy, _unShowSys).Save(UnPrefs);

    // Nút phụ của thanh công cụ (kiểu HubBtnSoft).
    private Button SoftBtn(string text, string tip, Action click)
    {
        var b = new Button
        {
            Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(6, 0, 0, 0),
            FontSize = 12.5, ToolTip = tip,
        };
        b.SetResourceReference(StyleProperty, "HubBtnSoft");
        b.Click += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    // Nút "Ép gỡ thư mục…": phần mềm không còn trong danh sách (trình gỡ đã mất) — chọn thư mục của nó,
    // quét sâu tìm tàn dư rồi đưa vào khung Tàn dư để người dùng chọn xoá.
    private Button BuildUnForceBtn()
    {
        var b = SoftBtn(L("Ép gỡ thư mục…", "Force remove a folder…"),
            L("Chọn thư mục của phần mềm không còn trong danh sách (trình gỡ đã mất) để tìm và dọn tàn dư của nó.",
              "Pick the folder of a program that is no longer listed (its uninstaller is gone) to find and clean its leftovers."),
            () => UnForceFolderAsync());
        ActionGlyph.Set(b, "\uE74D");
        return b;
    }

    private async Task UnForceFolderAsync()
    {
        if (_unBusy || _unWiz?.IsRunning == true) return;
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L("Chọn thư mục của phần mềm cần ép gỡ", "Pick the folder of the program to force-remove") };
        if (dlg.ShowDialog(this) != true) return;
        var folder = dlg.FolderName;
        var env = DeepSystem.Env();
        var target = DeepScanner.ForcedTarget(folder, isFile: false, null, null, env);
        if (target.Dirs.Count == 0)
        {
            AppDialog.Show(this, L("Thư mục này thuộc hệ thống hoặc dùng chung nên không được ép gỡ: ", "This folder is a system or shared folder, so it can't be force-removed: ") + folder,
                L("Ép gỡ", "Force remove"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A short or generic folder name only gets the safe level, as in a forced uninstall.
        var lev = LeftoverRules.ForceNameOk(UninstallEngine.CleanName(target.Name)) ? _unLevel : LeftoverLevel.Safe;
        _unBusy = true;
        PaintUnRun();
        try
        {
            var items = await Task.Run(() => DeepSystem.Merge(new List<Leftover>(), DeepSystem.Scan(target, lev)));
            var app = new InstalledApp { Name = target.Name, InstallDir = target.Dirs[0] };
            _unLeft.RemoveAll(u => string.Equals(u.App.Name, app.Name, StringComparison.OrdinalIgnoreCase));
            if (items.Count > 0) _unLeft.Add(new UnLeft { App = app, Dir = target.Dirs[0], Items = items, Force = true });
            _unStatus.Text = items.Count > 0
                ? L($"{target.Name}: {items.Count} mục tàn dư — chọn mục muốn xoá bên dưới.", $"{target.Name}: {items.Count} leftovers found — pick what to delete below.")
                : L($"{target.Name}: không tìm thấy tàn dư.", $"{target.Name}: no leftovers found.");
        }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Warn", "force folder " + folder, ex);
            _unStatus.Text = L("Quét tàn dư không chạy được — chi tiết đã ghi vào nhật ký chẩn đoán.", "The leftover scan failed — details were written to the diagnostic log.");
        }
        finally
        {
            _unBusy = false;
            PaintUnRun();
        }
    }

    // Hiện/ẩn trang Gỡ phần mềm + đặt chỗ.
    private void ShowUninstallPage(bool on)
    {
        if (on) EnsureUninstallPage();
        if (_unPage != null) _unPage.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;
        // The page spans both rows, so the footer, the shared card list and the empty box are
        // hidden beneath it.
        if (_footer != null) _footer.Visibility = Visibility.Collapsed;
        _cardsScroll.Visibility = _emptyBox.Visibility = Visibility.Collapsed;
        // Lượt gỡ hoặc lượt dọn trước vừa lưu .reg → nút Hoàn tác hiện lại khi quay về trang.
        foreach (string b in UninstallEngine.PendingUndoBackups())
            if (!_unBackups.Contains(b, StringComparer.OrdinalIgnoreCase)) _unBackups.Add(b);
        PaintUnRun();
        // The list loads only once per session. `_unLoadingNow` keeps a second load from starting
        // while one is running.
        if (!_unLoaded && !_unLoadingNow) LoadUninstallAsync();
        UnAvResumeCheck();
    }

    private bool UnPrefetchOk => _unPrefetch != null;   // có đọc được Prefetch lúc quét hay không
    private List<ChipItem> UnChips()
    {
        var now = DateTime.Now;
        string q = _query.Text;
        // The current card selection is copied back onto each app before counting, so counts use
        // the latest picks.
        foreach (InstalledApp a in _unApps)   // giữ lựa chọn lần trước để tổng số tính đủ mục
            if (_unItemOf.TryGetValue(a, out PickCardItem? it)) a.Selected = it.Selected;
        var list = new List<ChipItem>();
        UninstallFilter[] keys =
        [
            UninstallFilter.All, UninstallFilter.Recent7, UninstallFilter.Recent30,
            UninstallFilter.Large, UninstallFilter.Rare, UninstallFilter.Bloat, UninstallFilter.Store,
            UninstallFilter.Silent, UninstallFilter.Broken,
        ];
        foreach (var k in keys)
        {
            string vi = k switch
            {
                UninstallFilter.All => "Tất cả", UninstallFilter.Recent7 => "Cài 7 ngày qua",
                UninstallFilter.Recent30 => "Cài 30 ngày qua", UninstallFilter.Large => "Dung lượng lớn",
                UninstallFilter.Rare => "Ít dùng", UninstallFilter.Bloat => "Ứng dụng rác / cài sẵn",
                UninstallFilter.Store => "Từ Store", UninstallFilter.Silent => "Gỡ im lặng được",
                UninstallFilter.Broken => "Trình gỡ hỏng", _ => k.ToString(),
            };
            string en = k switch
            {
                UninstallFilter.All => "All", UninstallFilter.Recent7 => "Last 7 days",
                UninstallFilter.Recent30 => "Last 30 days", UninstallFilter.Large => "Large",
                UninstallFilter.Rare => "Rarely used", UninstallFilter.Bloat => "Bloatware / preinstalled",
                UninstallFilter.Store => "From Store", UninstallFilter.Silent => "Silent uninstall",
                UninstallFilter.Broken => "Broken uninstaller", _ => k.ToString(),
            };
            // A count of -1 means the apps are not read yet.
            int n = _unLoaded ? UninstallLogic.Count(_unApps, k, q, _unShowSys, now, UnPrefetchOk) : -1;
            // Empty chips are dropped, except All and the active filter, so the current choice
            // always keeps a chip.
            if (n != 0 || k == UninstallFilter.All || _unFilter == k)
                list.Add(new ChipItem(k.ToString(), vi, en, n));
        }
        return list;
    }

    private void PaintUninstall()
    {
        if (_unWiz == null) return;
        // If the active chip has no matches under the current query, ShouldSearchAll can move the
        // selection to All, so the list does not show empty.
        if (_unLoaded)   // chip đang chọn không còn mục nào → về "Tất cả" để danh sách không trống
        {
            var now = DateTime.Now;
            string q = _query.Text;
            if (UninstallLogic.ShouldSearchAll(_unFilter, q,
                    UninstallLogic.Count(_unApps, _unFilter, q, _unShowSys, now, UnPrefetchOk),
                    UninstallLogic.Count(_unApps, UninstallFilter.All, q, _unShowSys, now, UnPrefetchOk)))
                _unWiz.Chips.Select(UninstallFilter.All.ToString());
        }
        _unWiz.Chips.SetChips(UnChips(), _unFilter.ToString());
        // Mục Windows đánh dấu hệ thống: chip phụ, ẩn sẵn; chú thích ghi rõ gồm những gì.
        _unWiz.Chips.SetSide([new ChipItem("sys", "Thành phần hệ thống", "System components",
            _unLoaded ? _unApps.Count(a => a.SystemComp) : -1)], _unShowSys ? "sys" : null);
        if (_unWiz.Chips.Side.Children.Count > 0 && _unWiz.Chips.Side.Children[0] is FrameworkElement sc)
            sc.ToolTip = L("Bản cập nhật Windows (KB), driver, thư viện VC++ / .NET và mục Windows đánh dấu hệ thống. Ẩn mặc định để không gỡ nhầm.",
                           "Windows updates (KB), drivers, VC++ / .NET runtimes and entries Windows marks as system. Hidden by default to avoid removing them by mistake.");
        string sig = UnSig();
        // Refilter runs only when the signature changed, so repaints without a filter change do
        // not rebuild the list.
        if (_unLoaded && sig != _unShownSig) { _unShownSig = sig; _unWiz.Refilter(); }
        PaintUnInfo();
        PaintUnRun();
    }

    private void PaintUnInfo()
    {
        if (_unWiz == null) return;
        bool idle = !_unBusy && !_unLoadingNow && !_unWiz.IsRunning;
        _unRefresh.IsEnabled = idle;
        _unUndoPick.Visibility = _unBackups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _unUndoPick.IsEnabled = idle;
        // Shown count over all apps read, e.g. "12 of 240 apps". The label is empty until the
        // first load.
        _unInfo.Text = !_unLoaded ? "" : L($"{_unWiz.Cards.Total} / {_unApps.Count} phần mềm", $"{_unWiz.Cards.Total} of {_unApps.Count} apps");
        _unInfo.ToolTip = !_unLoaded ? null : L($"Đọc lúc {_unLoadedAt:HH:mm}", $"Read at {_unLoadedAt:HH:mm}");
    }

    // Hộp tàn dư, nút Hoàn tác và dòng trạng thái trong phần chạy; mỗi phần ẩn khi rỗng.
    private void PaintUnRun()
    {
        // The run area does not exist before the page is built, so there is nothing to paint.
        if (_unLeftBox == null) return;
        bool hasLeft = _unLeft.Count > 0;
        _unLeftBox.Visibility = hasLeft ? Visibility.Visible : Visibility.Collapsed;
        if (hasLeft) PaintLeftovers();
        _unUndo.Visibility = _unBackups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Undo stays visible but is disabled while busy, so backups are not imported during a
        // deletion.
        _unUndo.IsEnabled = !_unBusy;
        _unStatus.Visibility = _unStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PaintUnInfo();
    }

    // Biểu tượng app trong hàng: dùng icon của app nếu có, nếu không thì dùng biểu tượng mặc định.
    private Border UnIcon(InstalledApp a, double size)
    {
        var cell = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(Math.Round(size / 4)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)
        };
        if (a.Icon is ImageSource src)
        {
            // Nền + viền 1px, ảnh thu còn 0.72 cạnh ô để icon các app đều cỡ.
            var img = new Image
            {
                Source = src, Width = size * 0.72, Height = size * 0.72, Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            cell.Child = img;
            cell.BorderThickness = new Thickness(1);
            cell.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            cell.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        }
        else UnDefaultIcon(cell, a);
        return cell;
    }

    /// <summary>The review footer's hint follows the force option, until the box is ticked (Paint
    /// then clears it).</summary>
    private void UpdateUnHint(ReviewPage page)
    {
        if (page.Agree.IsChecked == true) return;
        page.Hint.Text = _unForce
            ? L("Tick ô xác nhận ở trên để bắt đầu ép gỡ.", "Tick the confirmation box above to start the force uninstall.")
            : L("Tick ô xác nhận ở trên để bắt đầu gỡ.", "Tick the confirmation box above to start.");
    }

    /// <summary>A Store (AppX) app is removed by Windows through its package full name (KeyName);
    /// StoreAppService hands back the (vi, en) error, both empty on success.</summary>
    private static async Task<(WizardItemKind, string, string)> UnStoreRemoveAsync(InstalledApp a, string itemId)
    {
        var (vi, en) = await StoreAppService.RemoveAsync(a.KeyName);
        return vi.Length > 0 || en.Length > 0
            ? (WizardItemKind.Failed, vi, en)
            : (WizardItemKind.Done, "Đã gỡ", "Removed");
    }
}
