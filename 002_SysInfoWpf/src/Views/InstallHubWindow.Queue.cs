/*
 * Paints each app card from its state and runs the install queue behind those cards. PaintCard
 * rebuilds one card's frame, status text, colours, chip and action button from the item's state,
 * selection, queue membership and block reason. Handlers that change selection or the queue then
 * call RenderStates and UpdateOverall. ConfirmAndRun passes the picked items through consent, an
 * Office-conflict check, a pre-check and an antivirus prompt, then EnqueueAndRun marks them Queued
 * and starts RunQueue when nothing is running. RunQueue runs a download phase, then drains the
 * shared _queue through RunOne. The uninstall wizard is hooked to wait for Office and for the
 * shared _machineGate before it starts.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>Vẽ lại chỉ khung/nội dung THẺ — không .Measure() cả lưới, không xây lại danh sách, không đụng nút mua.</summary>
    private void PaintCard(AppItem a)
    {
        // Only PickCard cards are painted; special items and other card types are left untouched.
        if (a.Card is not PickCard pc || a.Special) return;
        if (a.AiTag != null) a.AiTag.Visibility = _aiOnly.Contains(a) ? Visibility.Visible : Visibility.Collapsed;
        var on = a.Selected && a.Selectable;
        // Queued items count as running too, so a card waiting in the queue gets no hover
        // highlight and shows the arrow cursor.
        var running = _queue.Contains(a) || a.State == ItemState.Running;
        pc.PaintFrame(on, a.State == ItemState.Running, on && !running);
        pc.Cursor = a.Selectable && !running ? Cursors.Hand : Cursors.Arrow;
        // A block reason is only looked up for an idle, unselectable item while loading isn't
        // blocking and, for non-direct items, once the winget check is over, so a passing state
        // never shows a block message.
        var blocked = a.Selectable || a.State != ItemState.Idle || LoadBlocks || (_wingetChecking && !a.Direct)
            ? null : BlockReason(a);
        pc.Opacity = blocked != null ? 0.72 : 1;
        var statusBrush = "TextMutedBrush";
        var chipBrush = "";
        var muted = false;
        // The progress bar starts hidden on every repaint; only the Running case shows it again.
        a.Bar.Visibility = Visibility.Collapsed;
        switch (a.State)
        {
            case ItemState.Queued:
                // The queued wording follows this order: remove first, then reinstall, then
                // upgrade, otherwise a plain install.
                a.Status.Text = a.Remove ? L("Chờ gỡ…", "Waiting to uninstall…")
                    : a.Reinstall ? L("Chờ cài lại…", "Waiting to reinstall…")
                    : a.Action == WingetAction.Upgrade ? L("Chờ cập nhật…", "Waiting to update…") : L("Chờ cài…", "Waiting to install…");
                statusBrush = "HubAccentTextBrush"; chipBrush = "HubAccentSoftBrush"; break;
            case ItemState.Running:
                var p = a.Progress;
                a.Bar.Visibility = Visibility.Visible;
                // With no percent reported the bar runs indeterminate and its value falls back to
                // 0.
                a.Bar.IsIndeterminate = p.Percent == null;
                a.Bar.Value = p.Percent ?? 0;
                // The running text follows this order: gate note, then uninstall, then download,
                // then install, else "Preparing". For example, downloading at 42.4% with a known
                // total shows "Downloading 42% · done / total", but with BytesTotal 0 only
                // "Downloading 42%".
                a.Status.Text = a.GateNote.Length > 0 ? a.GateNote
                    : a.Uninstalling ? (a.Remove ? L("Đang gỡ… (nếu hiện cửa sổ trình gỡ, làm theo cửa sổ đó)", "Uninstalling… (if an uninstaller window appears, follow it)")
                                         : L("Đang gỡ bản cũ… (làm theo cửa sổ trình gỡ)", "Removing the old copy… (follow the uninstaller window)"))
                    : p.Phase == WingetPhase.Downloading
                    ? (p.Percent is double d
                        ? (p.BytesTotal > 0
                            ? L($"Đang tải {d:0}% · {Size(p.BytesDone)} / {Size(p.BytesTotal)}",
                                $"Downloading {d:0}% · {Size(p.BytesDone)} / {Size(p.BytesTotal)}")
                            : L($"Đang tải {d:0}%", $"Downloading {d:0}%"))
                        : L("Đang tải…", "Downloading…"))
                    : p.Phase == WingetPhase.Installing
                    ? (p.Percent is double ip ? L($"Đang cài {ip:0}%", $"Installing {ip:0}%")
                                               : L("Đang cài… (trình cài không báo %)", "Installing… (installer reports no %)"))
                    : L("Đang chuẩn bị…", "Preparing…");
                statusBrush = "HubAccentTextBrush"; chipBrush = "HubAccentSoftBrush"; muted = true; break;
            case ItemState.Done:
                // A background-pending result wins over an unverified failure, which wins over the
                // stored Result text.
                a.Status.Text = a.BgPending ? ("● " + L(HubListLogic.BackgroundShort.vi, HubListLogic.BackgroundShort.en))
                    : a.Unverified && !a.ResultOk ? ("● " + L("Chưa xác minh được", "Not verified")) : a.Result;
                // Hardware-skipped or background-pending items get neutral colours even when
                // ResultOk is set.
                var skip = a.HwSkip || a.BgPending;
                statusBrush = skip ? "HubPillNeutralFg" : a.ResultOk ? "HubPillOkFg" : "WarnBrush";
                chipBrush = skip ? "HubPillNeutralBg" : a.ResultOk ? "HubPillOkBg" : "WarnBgBrush";
                muted = true; break;
            case ItemState.Failed:
                a.Status.Text = a.Result; muted = true;
                // An exit code that counts as a user cancel is shown in neutral colours, not as an
                // error.
                var cancel = HubListLogic.IsCancelExit(a.ExitCode);
                statusBrush = cancel ? "HubPillNeutralFg" : "ErrBrush";
                chipBrush = cancel ? "HubPillNeutralBg" : "ErrBgBrush"; break;
            default:
                // The idle text follows this order: block reason, then available update, then
                // installed version, then "Unknown" when no inventory is available, else "Not
                // installed".
                a.Status.Text = blocked ?? (a.HasUpdate ? L("Có bản mới " + a.Available, "Update " + a.Available)
                    : a.IsInstalled ? L("● Đã cài " + a.Installed, "● Installed " + a.Installed)
                    : !_inventoryAvailable ? L("Chưa rõ", "Unknown") : L("Chưa cài", "Not installed"));
                if (blocked != null) { statusBrush = "TextMutedBrush"; chipBrush = "Surface2Brush"; muted = true; }
                else if (a.HasUpdate) { statusBrush = "WarnBrush"; chipBrush = "WarnBgBrush"; a.Status.Text = "● " + a.Status.Text; }
                else if (a.IsInstalled) { statusBrush = "HubPillOkFg"; chipBrush = "HubPillOkBg"; }
                else { statusBrush = "HubPillNeutralFg"; chipBrush = "HubPillNeutralBg"; }
                break;
        }
        // Muted states may wrap, with the height capped; other states stay on a single line.
        a.Status.TextWrapping = muted ? TextWrapping.Wrap : TextWrapping.NoWrap;
        a.Status.MaxHeight = muted ? 33.599999999999994 : double.PositiveInfinity;
        // Finished items show their full result as the tooltip; otherwise it shows the block
        // reason, the version pair for an update, or the hold note for an installed item.
        a.Status.ToolTip = a.State is ItemState.Done or ItemState.Failed
            ? a.Result : blocked ?? (a.HasUpdate ? L("Đang dùng " + a.Installed + " · bản mới " + a.Available, "Current " + a.Installed + " · new " + a.Available)
                : a.IsInstalled && a.HoldNote.Length > 0 ? a.HoldNote : null);
        a.Status.SetResourceReference(TextBlock.ForegroundProperty, statusBrush);
        // An empty chipBrush means no chip colour was chosen, so the background is made
        // transparent.
        if (chipBrush.Length > 0) a.Chip.SetResourceReference(Border.BackgroundProperty, chipBrush);
        else a.Chip.Background = Brushes.Transparent;
        // A plain "not installed" state with known inventory counts as clean, and its chip is
        // hidden.
        var statusClean = a.State == ItemState.Idle && blocked == null
                          && !a.HasUpdate && !a.IsInstalled && _inventoryAvailable;
        a.Chip.Visibility = statusClean || string.IsNullOrEmpty(a.Status.Text)
            ? Visibility.Collapsed : Visibility.Visible;
        // In compact mode a non-hero card shows either the chip or the Sub line, never both.
        if (_compact && a.Hero == null) a.Sub.Visibility = a.Chip.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // The button label uses the same order CardAction follows: dequeue, then show the fix for
        // a failure, then the official site for a blocked item with a site.
        a.CardAct.Content = a.State == ItemState.Queued && !a.Remove
            ? L("Bỏ khỏi hàng đợi", "Remove from queue")
            : a.State == ItemState.Failed || (a.State == ItemState.Done && !a.ResultOk)
                ? L("Xem cách xử lý", "See how to fix")
                : blocked != null && a.Site.Length > 0
                ? L("Trang chính thức", "Official website")
                : null;
        a.CardAct.Visibility = a.CardAct.Content != null ? Visibility.Visible : Visibility.Collapsed;
        // Screen readers get the category, plus the status text when there is one.
        AutomationProperties.SetHelpText(pc, string.IsNullOrEmpty(a.Status.Text) ? a.Category : a.Category + " · " + a.Status.Text);
        PaintPolicy(a);
        // Hero cards also paint a grid tick that mirrors selection and running state.
        if (a.Hero != null) PaintGridTick(pc, on, running, a.Selectable);
        pc.NotifyToggle();
    }

    private void ToggleSelect(AppItem a)
    {
        // Unselectable items ignore the toggle; RenderStates repaints the cards after a change.
        if (!a.Selectable) return;
        a.Selected = !a.Selected;
        RenderStates();
    }

    /// <summary>Hiện nút trên thẻ theo trạng thái hiện tại. Xong việc rồi thì nút biến mất (PaintCard bên trên).</summary>
    private void CardAction(AppItem a)
    {
        // The checks run in a fixed order. A queued install is dequeued, and a failure or
        // unsuccessful finish opens its details in the dock. A selectable, installed, unblocked
        // item is selected; anything else falls through to the official site.
        if (a.State == ItemState.Queued && !a.Remove) { Dequeue(a); return; }
        if (a.State == ItemState.Failed || (a.State == ItemState.Done && !a.ResultOk)) { ShowFailInDock(a); return; }
        if (a.Selectable && a.IsInstalled && BlockReason(a) == null) { a.Selected = true; RenderStates(); return; }
        OpenSite(a);
    }

    private void Dequeue(AppItem a)
    {
        // Only queued items can be dequeued; running or finished items are left as they are.
        if (a.State != ItemState.Queued) return;
        // The queue is rebuilt without this item, keeping the others in their original order,
        // because a Queue has no way to remove from the middle.
        var keep = _queue.Where(x => !ReferenceEquals(x, a)).ToList();
        _queue.Clear(); foreach (var x in keep) _queue.Enqueue(x);
        a.State = ItemState.Idle;
        // The total is clamped so it never drops below zero.
        _queueTotal = Math.Max(0, _queueTotal - 1);
        _batch.Remove(a);
        JobFinish(a);
        RenderStates(); UpdateOverall();
    }

    private void OpenSite(AppItem a)
    {
        // Items with no site do nothing.
        if (a.Site.Length == 0) return;
        try { SoftwareCenterService.OpenUrl(a.Site); }
        catch (Exception ex) { Diag.Log("InstallHub", "Error", "homepage", ex);
            AppDialog.Show(this, L("Không mở được trang chính thức.", "Could not open the official website."), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OpenBuy(string url)
    {
        // The URL must pass BuyLinkLogic.IsAllowedUrl, or nothing opens; a failure to open is
        // logged and shown in a warning dialog.
        if (!BuyLinkLogic.IsAllowedUrl(url)) return;
        try { SoftwareCenterService.OpenUrl(url); }
        catch (Exception ex) { Diag.Log("InstallHub", "Error", "buy", ex);
            AppDialog.Show(this, L("Không mở được trang mua.", "Could not open the purchase page."), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>Vì sao mục này không cài được — null nếu cài được.</summary>
    private string BlockReason(AppItem a)
    {
        // Selectable items are never blocked.
        if (a.Selectable) return null;
        // A paused item reports the pause before any catalog blocker.
        if (a.Paused) return L("Tạm ngừng — link tải đang lỗi, tự mở lại khi sửa xong", "Paused — the download link is broken; it reopens automatically once fixed");
        var c = a.Catalog;
        var why = BlockerText(c);
        if (why != null) return why;
        // With no catalog, ExpiresAt falls back to 0, so UnixNow() >= 0 passes true and the item
        // is judged as expired. ApprovedVersion.Length > 0 on a null catalog compares a null int
        // to 0 and gives false.
        return HubListLogic.Block(a.Remote, c?.ApprovedVersion.Length > 0, ApiSigner.UnixNow() >= (c?.ExpiresAt ?? 0),
                                  a.Direct, _hasWinget) switch
        {
            HubBlock.Expired => L("Không cài được: danh mục đã hết hạn — mở lại cửa sổ khi có mạng",
                                  "Can't install: the catalog expired — reopen this window when online"),
            HubBlock.NeedsWinget => L("Không cài được: máy thiếu công cụ cài của Windows (App Installer)",
                                      "Can't install: this PC is missing the Windows install tool (App Installer)"),
            HubBlock.OfficialOnly => L("EVVOVO chỉ mở trang chính thức cho phần mềm này — tải và cài từ nhà phát hành", "EVVOVO only opens the official website for this app — download and install it from the publisher"),
            _ => null,
        };
    }

    private static string BlockerText(CatalogApp c)
    {
        // No catalog entry means no catalog blocker.
        if (c == null) return null;
        switch (c.Blocker)
        {
            case InstallBlocker.OsTooOld:
                // The message includes the build number of the running OS so the user can compare
                // it with MinOsBuild.
                var build = Environment.OSVersion.Version.Build;
                return L($"Không cài được: cần Windows build {c.MinOsBuild} trở lên (máy này: build {build})",
                         $"Can't install: needs Windows build {c.MinOsBuild} or later (this PC: build {build})");
            case InstallBlocker.WrongArch:
                var arch = AppCatalog.ArchName(SoftwareCenterService.MachineArch);
                return L("Không cài được: chỉ có bản " + c.Arches + ", máy này là " + arch,
                         "Can't install: only " + c.Arches + " builds, this PC is " + arch);
            case InstallBlocker.ClientTooOld:
                return L("Không cài được: cần cập nhật EVVOVO lên bản mới hơn",
                         "Can't install: update EVVOVO to a newer version");
        }
        // Any other blocker value gives null, and BlockReason falls back to HubListLogic.Block.
        return null;
    }

    private static Border NeedsClickTag()
    {
        var t = new TextBlock { Text = L("Cần bạn bấm trong trình cài", "Needs a click in the installer"), FontSize = 11, FontWeight = FontWeights.SemiBold };
        // Colours are set as resource references so the badge follows theme changes.
        t.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
        var tag = new Border
        {
            Child = t, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = SoftwareCenterText.NeedsUserClick(),
        };
        tag.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
        return tag;
    }

    /// <summary>Nhãn hãng phần cứng trên thẻ. Chữ nhỏ, không dùng làm cớ chặn.</summary>
    private static Border HwVendorTag(AppItem a)
    {
        // The text comes from HwVendorLogic as a Vietnamese/English pair, and L picks between
        // them.
        var (vi, en) = HwVendorLogic.OnlyForText(a.Catalog?.HwVendor);
        var t = new TextBlock { Text = L(vi, en), FontSize = 11, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var tag = new Border
        {
            Child = t, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = L("Máy này không có phần cứng phù hợp. Vẫn cài được nếu bạn muốn.",
                        "This PC lacks the matching hardware. You can still install it if you want."),
        };
        tag.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        return tag;
    }

    /// <summary>Khi dữ liệu phần cứng tải xong: dựng lại thẻ của các mục không khớp phần cứng.</summary>
    private async void WatchHwFacts()
    {
        try
        {
            // Waits for hardware facts before checking HwMismatch, since that flag is only useful
            // once the facts are loaded.
            await HardwareFactsService.GetAsync();
            var flipped = AllItems().Where(a => a.HwMismatch).ToList();
            if (flipped.Count == 0) return;
            // Clearing Card and IconLoaded makes the next Render build these cards again.
            foreach (var a in flipped) { a.Card = null; a.IconLoaded = false; }
            // The list is only re-rendered outside the Office, new-PC, history and uninstall
            // views. As an async void method, any exception is caught and logged here.
            if (!IsOffice && !IsNewPc && !IsHistory && !IsUninstall) Render();
        }
        catch (Exception ex) { Diag.Silent("InstallHub.hwfacts", ex); }
    }

    /// <summary>Chỉ dựng lại nút lọc khi số đếm thay đổi — RenderStates gọi ở MỌI lần chọn.</summary>
    private void BuildNavCountsLight()
    {
        // The nav is rebuilt only when the count signature changes. _navRebuilding stops a nested
        // rebuild, and finally clears it even if BuildNav throws.
        if (!_navRebuilding && NavCounts().Signature != _navCountSig) { _navRebuilding = true; try { BuildNav(); } finally { _navRebuilding = false; } }
        PaintFilterChips();
    }

    private void PaintFilterChips()
    {
        PaintNavRow();
        var inGroup = InGroup().ToList();
        _licBar.Children.Clear();
        // Lists the distinct known licenses among items in the current group; Unknown never gets a
        // chip.
        var present = inGroup.Select(a => a.Package?.License ?? LicenseLabel.Unknown).Where(l => l != LicenseLabel.Unknown).Distinct().ToList();
        foreach (var lic in new[] { LicenseLabel.Free, LicenseLabel.OpenSource, LicenseLabel.Trial, LicenseLabel.Paid })
        {
            // A chip appears if its license is present or already active, so an active filter can
            // still be switched off when no item matches it.
            if (!(present.Contains(lic) || _lic.Contains(lic))) continue;
            // The loop value is copied into a local before the lambda captures it.
            var l = lic;
            // Remove returns false when the license wasn't active, so the click adds it instead;
            // either way the list re-renders.
            _licBar.Children.Add(FilterChip(SoftwareCenterText.License(l), _lic.Contains(l), () => { if (!_lic.Remove(l)) _lic.Add(l); Render(); }, small: true));
        }

        _licBar.Visibility = _licBar.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Border FilterChip(string text, bool on, Action pick, bool small = false)
        => ChipBar.MakeChip(text, on, pick, small);

    private ContextMenu CardMenu(AppItem a)
    {
        var menu = new ContextMenu();
        void Add(string header, bool enabled, Action click)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        // Items already in the queue can't be selected or uninstalled from the menu.
        var canPick = a.Selectable && !_queue.Contains(a);
        Add(a.Selected ? L("Bỏ chọn", "Deselect")
            : a.HasUpdate ? L("Chọn để cập nhật", "Select to update")
            : a.IsInstalled ? L("Chọn để cài lại", "Select to reinstall")
            : L("Chọn để cài", "Select to install"), canPick, () => ToggleSelect(a));
        Add(L("Xem chi tiết", "View details"), true, () => { ShowDetail(a); SetDockOpen(true); });
        // All other selections are cleared first, so ConfirmRemove acts on this item alone.
        if (a.IsInstalled) Add(L("Gỡ sạch…", "Uninstall…"), canPick, () => { foreach (var x in AllItems()) x.Selected = false; a.Selected = true; RenderStates(); ConfirmRemove(); });
        AddPolicyMenu(menu, a);
        menu.Items.Add(new Separator());
        Add(L("Mở trang chính thức", "Open official website"), a.Site.Length > 0, () => OpenSite(a));
        return menu;
    }

    /// <summary>
    /// Busy while an item is running or any item waits in the queue.
    /// </summary>
    private bool AppsBusy => _running != null || _queue.Count > 0;

    private static string OfficeBusyText => L("Microsoft Office đang cài / gỡ. Chờ phần Office xong rồi mới cài ứng dụng (không chạy hai trình cài cùng lúc).", "Microsoft Office is installing / uninstalling. Wait for the Office section to finish before installing apps (two installers never run at once).");
    private static string OfficeWaitText => L("Đang triển khai Office — chờ Office xong rồi mới cài tiếp.", "Office is being deployed — wait for Office to finish before installing more.");

    private bool BlockedByOffice()
    {
        // Shows a dialog and returns true only when Conflict reports OfficeBusy; in every other
        // case the run goes ahead.
        if (HubListLogic.Conflict(false, AppsBusy, _office?.IsBusy ?? false) != HubConflict.OfficeBusy) return false;
        AppDialog.Show(this, OfficeBusyText, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    private void ConfirmAndRun()
    {
        var pick = Picked();
        // Each gate can stop the run, in this order: empty pick, loading, consent, Office
        // conflict, pre-check, antivirus prompt.
        if (pick.Count == 0 || LoadBlocks || !Consented(pick)) return;
        if (BlockedByOffice()) return;
        if (!PreCheckBatch(pick)) return;
        if (!AskAntivirus(pick)) return;
        // Reinstall is set here because EnqueueAndRun reads it to choose between Upgrade and
        // Install.
        foreach (var a in pick) a.Reinstall = HubQueueLogic.IsReinstall(a.IsInstalled, a.HasUpdate);
        _agree.IsChecked = false;
        EnqueueAndRun(pick);
    }

    private void EnqueueAndRun(List<AppItem> pick)
    {
        // When nothing is running or queued, the counters and batch reset so progress reflects
        // only the new batch; the flow is kept while a drain is still winding down.
        if (_running == null && _queue.Count == 0) { _queueTotal = 0; _queueDone = 0; _batch.Clear(); if (!_draining) _flow = null; }
        var loc = _installLocale ?? "";
        // Each item's selection, remove flag, result, progress and reboot check are reset, and it
        // takes the current install locale.
        foreach (var a in pick) { a.Selected = false; a.Remove = false; a.Locale = loc;
            // An item with an update is upgraded unless it was marked for reinstall.
            a.Action = a.HasUpdate && !a.Reinstall ? WingetAction.Upgrade : WingetAction.Install;
            a.State = ItemState.Queued; a.Result = ""; a.Progress = default; a.VerifyReboot = false; _queue.Enqueue(a); _queueTotal++;
            JobQueued(a);
            if (!_batch.Contains(a)) _batch.Add(a);
            // While a drain is in progress, new items are appended to the current flow.
            if (_draining) FlowAppend(a);
        }
        AntivirusToEnd();
        RenderStates();
        SetStep(HubStep.Run);
        UpdateOverall();
        // The drain is started without awaiting it, and only when nothing is running; RunQueue
        // also returns at once if a drain is already active.
        if (_running == null) _ = RunQueue();
    }

    private async Task RunQueue()
    {
        // The _draining flag stops a second drain from starting while one is in progress.
        if (_draining) return;
        _draining = true;
        // A failed download phase is logged, and the queue still drains.
        try { await DownloadPhaseAsync(); }
        catch (Exception ex) { Diag.Log("InstallHub", "Error", "download phase", ex); }
        // Outside the new-PC flow, items still queued are requeued in the current flow before the
        // drain.
        if (NewPcFlow == null && _flow is { } fl)
            foreach (var q in _queue.Where(x => x.State == ItemState.Queued))
                HubWorkLogic.Requeue(fl, FlowKey(q), q.Name, KindOf(q));
        await HubListLogic.DrainAsync(_queue, RunOne, (a, ex) =>
        {
            Diag.Log("InstallHub", "Error", "queue " + a.Action + " " + a.Id, ex);
            // The error callback turns an item that is queued, running or wrongly marked as
            // successful into a Failed item with a generic message.
            if (a.State is ItemState.Queued or ItemState.Running || (a.State == ItemState.Done && a.ResultOk))
            {
                a.State = ItemState.Failed; a.ResultOk = false;
                a.SetResult(() => L("Lỗi nội bộ khi xử lý mục này (đã ghi vào nhật ký chẩn đoán). Thử lại; nếu vẫn lỗi, mở trang chính thức để tải bản cài.", "Internal error while processing this item (written to the diagnostic log). Try again; if it still fails, open the official website to get the installer."));
            }
            // _queueDone is bumped only while it still equals _runDoneMark.
            if (_runDoneMark == _queueDone) _queueDone++;
            _running = null;
            JobFinish(a); PaintCard(a); UpdateOverall();
        }, () =>
        {
            // When the drain completes, both flags clear so the next EnqueueAndRun can start a
            // fresh RunQueue.
            _running = null;
            _draining = false;
            PaintProgress(true); RenderStates();
            CloseIfDrainedInBackground();
        });
    }

    private void HookUninstallHost()
    {
        // The wizard is hooked only once and only when it exists.
        if (_unHooked || _unWiz == null) return;
        _unHooked = true;
        _unWiz.RunGateNote = L("chờ ứng dụng đang cài xong rồi mới gỡ (không chạy hai trình cài / gỡ cùng lúc)",
                               "waiting for the install in progress to finish (installers and uninstallers never run at the same time)");
        _unWiz.RunGate = async ct =>
        {
            // While Office is busy, the gate polls every 500 ms. Cancelling the token ends the
            // Task.Delay wait with an exception instead of starting the uninstall.
            if (_office?.IsBusy == true || OfficeDeployService.IsOfficeBusy)
            {
                Diag.Log("Uninstall", "Info", "cho Office cai / go xong roi moi go", null);
                _unWiz.SetWaitNote(L("chờ Microsoft Office cài / gỡ xong rồi mới gỡ (không chạy hai trình cài / gỡ cùng lúc)",
                    "waiting for the Microsoft Office install / uninstall to finish (installers and uninstallers never run at the same time)"));
                while (_office?.IsBusy == true || OfficeDeployService.IsOfficeBusy)
                    await Task.Delay(500, ct);
                _unWiz.SetWaitNote(_unWiz.RunGateNote);
            }
            // The uninstall then takes the shared machine gate; the returned GateRelease is given
            // back to the wizard.
            await _machineGate.WaitAsync(ct);
            UpdateOverall();
            PaintNavBusy();
            PaintStatusBar();
            return new GateRelease(_machineGate);
        };
        // When an uninstall finishes, the overall progress, nav busy state and status bar repaint.
        _unWiz.RunFinished += () => { UpdateOverall(); PaintNavBusy(); PaintStatusBar(); };
    }

    private async Task RunOne(AppItem a)
    {
        // Mục không còn trong hàng chờ thì bỏ qua.
        if (a.State != ItemState.Queued) return;
        // Each item gets its own cancellation source, published in _itemStop, and any earlier stop
        // request is cleared.
        var stop = new CancellationTokenSource();
        _itemStop = stop;
        _stopAsked = false;
        try
        {
            // The antivirus step runs before the gated install of the item.
            await BeforeAntivirusAsync(a);
            await RunOneGated(a);
        }
        finally
        {
            // _itemStop is cleared only if it still holds this item's source; the source is
            // disposed and the item's locale is reset whether the run succeeds or throws.
            if (ReferenceEquals(_itemStop, stop)) _itemStop = null;
            stop.Dispose();
            a.Locale = null;
        }
    }
}
