using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    internal void NewPcOpenSite(string id)
    {
        var a = HubItem(id);
        if (a is null || (a.Site ?? "").Length == 0) return;
        OpenSite(a);
    }

    /// <summary>Tìm trong danh mục Cài phần mềm — không ảnh hưởng lựa chọn/cài đang làm.</summary>
    internal List<SysInfoWpf.Services.NewPc.NewPcFound> NewPcSearch(string q, Action onReady)
    {
        var res = new List<SysInfoWpf.Services.NewPc.NewPcFound>();
        q = (q ?? "").Trim();
        // Null or whitespace input returns an empty list without querying.
        if (q.Length == 0) return res;
        // Cùng đường tìm với Cài phần mềm.
        var queries = Services.AiSearch.MultiIntent.Queries(q);
        Services.AiSearch.AiResult? ai = null;
        // A failing semantic search is logged and ignored. Blend is then told that no AI scores
        // exist and ranks without them.
        try { ai = Services.Ai.SemanticSearchService.Instance.ResultAll("hub.catalog", queries, onReady); }
        catch (Exception ex) { Diag.Silent("NewPc.search.ai", ex); }
        // Direct items are never searchable here.
        var haystack = _apps.Where(a => !a.Direct).ToList();
        // Same text match and rank as the hub's own search, over every query (q is not empty, so
        // neither is queries). Only the AI hits lead, so a vague query cannot flood the list.
        var scope = new MultiQueryScope { queries = queries, ai = ai };
        var matched = new HashSet<AppItem>(haystack.Where(scope.MatchesAny));
        foreach (var a in SysInfoWpf.Services.AiSearch.SemanticRank.Blend<AppItem>(haystack,
                     matched.Contains, scope.BestRank, scope.AiScore, scope.IsAiHit, ai is not null))
            res.Add(new SysInfoWpf.Services.NewPc.NewPcFound(NewPcKey(a), a.CategoryVi ?? "", a.CategoryEn ?? "",
                AiOnly: !matched.Contains(a)));
        return res;
    }

    /// <summary>Gói của hồ sơ ĐANG cài trong Cài phần mềm.</summary>
    internal bool NewPcInstalling(string id)
    { var r = _running; return r is not null && r.State == ItemState.Running && !r.Remove && string.Equals(NewPcKey(r), id, StringComparison.OrdinalIgnoreCase); }

    /// <summary>Gói đang cài có đang hiện hộp thoại của trình cài không.</summary>
    internal bool NewPcDialogHint(string id) => NewPcInstalling(id) && _running!.DialogHint;

    /// <summary>Kết thúc trình cài của gói; trả true nếu có gói để kết thúc.</summary>
    internal bool NewPcEndInstaller(string id)
    {
        if (!NewPcInstalling(id)) return false;
        // Set before StopCurrent so that NewPcInstallAsync, once the item leaves the queue,
        // reports Skipped ("stopped on request") instead of Failed.
        _newPcEndId = id;
        Diag.Log("InstallHub", "Info", "newpc: ket thuc trinh cai " + id);
        StopCurrent();
        return true;
    }

    /// <summary>Biểu tượng đi kèm chương trình cho gói.</summary>
    internal static System.Windows.Media.ImageSource? NewPcBundledIcon(string id)
        => SysInfoWpf.Services.AppIconFetcher.Bundled(id);

    /// <summary>Ảnh đã có sẵn trong bộ nhớ của hub.</summary>
    internal System.Windows.Media.ImageSource? NewPcCachedIcon(string id) => HubItem(id)?.Icon;

    /// <summary>Ảnh lấy tại chỗ, không qua mạng: bộ nhớ hub → bundled → cache đĩa của danh mục.</summary>
    internal async System.Threading.Tasks.Task<System.Windows.Media.ImageSource?> NewPcLocalIconAsync(string id)
    {
        var a = HubItem(id);
        if (a?.Icon is not null) return a.Icon;                       // giống CachedIcon(): ảnh hub đã tải sẵn
        var img = SysInfoWpf.Services.AppIconFetcher.Bundled(id ?? "");
        if (img is null && a?.Catalog is not null)
            img = await SysInfoWpf.Services.AppIconFetcher.FromCatalogCacheAsync(a.Catalog.IconUrl, a.Catalog.Revision);
        return img;
    }

    /// <summary>Hàng đợi Cài phần mềm có đang bận không.</summary>
    internal bool NewPcQueueBusy => AppsBusy;

    /// <summary>Ảnh của gói, cùng nguồn với Cài phần mềm; có ảnh thì nhớ lại vào gói.</summary>
    internal async System.Threading.Tasks.Task<System.Windows.Media.ImageSource?> NewPcIconAsync(string id)
    {
        var a = HubItem(id);
        if (a is null) return null;
        // The fetch task is stored on the item, so concurrent callers await one fetch rather than
        // starting several.
        var img = await (a.IconTask ?? (a.IconTask = FetchIcon(a)));
        // The fetched image is kept only if the item has no icon yet, so an existing icon is never
        // replaced.
        if (img is not null && a.Icon is null) a.Icon = img;
        return img;
    }

    /// <summary>Thẻ chính sách bản quyền của gói trong danh mục — null nếu hồ sơ trỏ tới gói ngoài catalog.
    /// Dùng chung thẻ với dialog xác nhận cài (Cài phần mềm).</summary>
    internal FrameworkElement? NewPcTermsCard(string id, Action onRead)
    {
        var app = HubItem(id);
        if (app?.Catalog is null) return null;   // hồ sơ trỏ tới gói ngoài catalog — bỏ thẻ
        var (border, stack, bar) = TermsCard(app);
        FillTermsFor(app, stack, bar, onRead);
        return border;
    }

    /// <summary>
    /// Ids with no hub item are dropped before checking, so unknown ids do not affect the result.
    /// </summary>
    internal bool NewPcTermsPending(IEnumerable<string> ids) => TermsPending(ids.Select(HubItem).Where(a => a is not null)!);
    internal string NewPcSignature(IEnumerable<string> ids) => Signature(ids.Select(HubItem).Where(a => a is not null)!);

    /// <summary>
    /// Cài một gói theo hồ sơ máy mới: xếp vào CHUNG hàng đợi Cài phần mềm, đợi nó RỜI HÀNG ĐỢI
    /// (<c>ItemLeftQueue</c>) rồi mới phân loại kết quả kiểu NewPcState. <paramref name="approvedSeen"/>
    /// khác <c>ApprovedVersion</c> hiện tại của danh mục thì không cài (NeedsAction). Hủy (<paramref name="ct"/>)
    /// lúc gói còn chờ trong hàng đợi thì trả Skipped.
    /// </summary>
    internal async Task<SysInfoWpf.Services.NewPc.NewPcResult> NewPcInstallAsync(
        string id, string approvedSeen, IProgress<string>? log, CancellationToken ct)
    {
        var a = HubItem(id);
        if (a?.Catalog is null) return new(SysInfoWpf.Services.NewPc.NewPcState.Unsupported,
            "Không có trong danh mục đã duyệt.", "Not in the approved catalog.");
        // A null approvedSeen compares as empty, case-insensitively. Any mismatch means the plan
        // the user reviewed is stale, so nothing is queued.
        if (!string.Equals(a.Catalog.ApprovedVersion, approvedSeen ?? "", StringComparison.OrdinalIgnoreCase))
            return new(SysInfoWpf.Services.NewPc.NewPcState.NeedsAction,
                $"Danh mục đã đổi bản được duyệt ({approvedSeen} → {a.Catalog.ApprovedVersion}). Mở lại để xem kế hoạch mới.",
                $"The catalog changed the approved version ({approvedSeen} → {a.Catalog.ApprovedVersion}). Reopen to review the new plan.");
        // Đã xếp vào hàng đợi (ví dụ người dùng đang cài sẵn ở Cài phần mềm): KHÔNG cho cài
        // lần 2 và KHÔNG trả Skipped.
        if (a.State is ItemState.Queued or ItemState.Running)
            return new(SysInfoWpf.Services.NewPc.NewPcState.NeedsAction,
                "Gói đang trong hàng đợi của Cài phần mềm.", "The package is already in the Install Software queue.");
        var hidden = NewPcHiddenResult(a);
        if (hidden is not null) return hidden.Value;
        if (!a.Selectable) return new(SysInfoWpf.Services.NewPc.NewPcState.Unsupported,
            "Không cài được trên máy này (danh mục hết hạn hoặc thiếu winget).", "Can't install on this PC (catalog expired or winget missing).");
        // Checked before any item field is changed, so cancelling before the start leaves the item
        // as it was.
        if (ct.IsCancellationRequested) return new(SysInfoWpf.Services.NewPc.NewPcState.Skipped, "Đã hủy trước khi bắt đầu.", "Cancelled before starting.");

        // Đặt lại về trạng thái MỚI cho mọi gói; Action dựng lại theo cài/nâng cấp/cài lại.
        a.Reinstall = HubQueueLogic.IsReinstall(a.IsInstalled, a.HasUpdate);
        // Counters and batch are reset only when the queue is fully idle, so the progress totals
        // of a batch already running are kept.
        if (_running is null && _queue.Count == 0) { _queueTotal = 0; _queueDone = 0; _batch.Clear(); }
        a.Selected = false;   // không để lựa chọn cũ dính vào
        a.Remove = false;     // gói này chỉ CÀI
        if (string.Equals(_newPcEndId, NewPcKey(a), StringComparison.OrdinalIgnoreCase))
            _newPcEndId = null;    // cài lại gói lần trước bị dừng — không được ăn nhầm Skipped nữa
        // An installed item with an update is queued as Upgrade, unless IsReinstall decided it is
        // a reinstall. Everything else is queued as Install.
        a.Action = a.HasUpdate && !a.Reinstall ? WingetAction.Upgrade : WingetAction.Install;
        a.State = ItemState.Queued; a.Result = ""; a.Progress = default; a.VerifyReboot = false;
        _queue.Enqueue(a); _queueTotal++;
        JobQueued(a);
        if (!_batch.Contains(a)) _batch.Add(a);
        // Diệt virus xuống cuối hàng NGAY KHI xếp (không chỉ khi hàng đợi chạy).
        AntivirusToEnd();
        RenderStates(); UpdateOverall();
        // Continuations run asynchronously so the code after `await left.Task` never runs inline
        // inside the queue's ItemLeftQueue raise or inside the cancellation callback.
        var left = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var wait = new QueueWaitScope { a = a, left = left, owner = this };
        // Subscribed before RunQueue starts the queue, so an item that leaves the queue quickly
        // still signals this wait. OnLeft ignores every other item by reference.
        ItemLeftQueue += wait.OnLeft;
        try
        {
            using var reg = ct.Register(() =>
            {
                // While the item is still Queued, cancelling takes it out of the batch and finishes
                // its job (its saved job ends, the counts drop), which releases the wait at once.
                if (a.State == ItemState.Queued) wait.CancelIfQueued();
                else if (ReferenceEquals(_running, a)) StopCurrent();
            });
            if (_running is null) RunQueue();
            log?.Report(a.Name);
            await left.Task;
        }
        finally { ItemLeftQueue -= wait.OnLeft; }
        if (wait.cancelledQueued) return new(SysInfoWpf.Services.NewPc.NewPcState.Skipped, "Đã hủy trước khi bắt đầu.", "Cancelled before starting.");
        // _newPcEndId is set by NewPcEndInstaller before it stops the item. It is cleared here so
        // a later install of the same package is not read as stopped. If the installer still
        // finished OK, the normal result is reported.
        var ended = string.Equals(_newPcEndId, NewPcKey(a), StringComparison.OrdinalIgnoreCase);
        if (ended) _newPcEndId = null;
        if (ended && (a.State != ItemState.Done || !a.ResultOk))
            return new(SysInfoWpf.Services.NewPc.NewPcState.Skipped, "Đã dừng theo yêu cầu — trình cài đã được kết thúc.", "Stopped on request — the installer was ended.");
        // After leaving the queue, any state other than Done or Failed means the queue itself was
        // stopped.
        if (a.State is not (ItemState.Done or ItemState.Failed))
            return new(SysInfoWpf.Services.NewPc.NewPcState.Skipped, "Hàng đợi đã dừng.", "The queue was stopped.");
        var msg = a.Result ?? "";
        // This exit code is reported as Present even when VerifyReboot is set, unlike the other
        // already-present codes checked below.
        if (a.State == ItemState.Done && a.ResultOk && a.ExitCode == 1638)
            return new(SysInfoWpf.Services.NewPc.NewPcState.Present, "Đã có sẵn (máy đã có bản mới hơn)", "Already present (a newer version is installed)");
        // Gói cần khởi động lại (VerifyReboot) không được tính là "đã có sẵn".
        if (a.State == ItemState.Done && a.ResultOk && !a.VerifyReboot && HubWorkLogic.AlreadyPresentExit(a.ExitCode))
            return BiResult(SysInfoWpf.Services.NewPc.NewPcState.Present, msg);
        if (a.State == ItemState.Done && a.ResultOk) return BiResult(a.VerifyReboot ? SysInfoWpf.Services.NewPc.NewPcState.NeedsReboot : SysInfoWpf.Services.NewPc.NewPcState.Success, msg);
        // A cancel exit code becomes NeedsAction, not Failed, so the user can retry.
        if (a.State == ItemState.Failed && HubListLogic.IsCancelExit(a.ExitCode))
            return new(SysInfoWpf.Services.NewPc.NewPcState.NeedsAction, "Đã hủy hộp thoại quyền quản trị (UAC) hoặc trình cài.", "The administrator prompt (UAC) or the installer was cancelled.");
        return BiResult(SysInfoWpf.Services.NewPc.NewPcState.Failed, msg);
    }

    /// <summary>Dựng kết quả song ngữ từ thông điệp; bản ngôn ngữ còn lại được dịch qua
    /// <see cref="SysInfoWpf.Services.LanguageManager.Translate"/>.</summary>
    private static SysInfoWpf.Services.NewPc.NewPcResult BiResult(
        SysInfoWpf.Services.NewPc.NewPcState s, string msg)
    {
        var en = SysInfoWpf.Services.LanguageManager.IsEnglish;
        // The message arrives in the current UI language. Only the other language is produced by
        // translation.
        var vi = en ? SysInfoWpf.Services.LanguageManager.Translate(msg, toEnglish: false) : msg;
        var eng = en ? msg : SysInfoWpf.Services.LanguageManager.Translate(msg, toEnglish: true);
        return new(s, vi, eng);
    }

    internal static InstallHubWindow? Current { get; private set; }

    private bool IsNewPc => _navKey == "*newpc";

    /// <summary>Đang ở Thiết lập máy mới thì ô tìm trên đầu thuộc về form máy mới.</summary>
    private bool NewPcOwnsSearch => IsNewPc;

    private void RenderNewPcPage()
    {
        _pageTitle.Text = PageTitle(L("Thiết lập máy mới", "New PC setup"));
        _pageSub.Text = NewPcSetupPanel.MachineLine();
        ClearGrid();
        // Danh mục đã có: dựng form ngay. Chưa có: hiện nhãn chờ.
        if (_newPc is null && _apps.Count > 0) ShowNewPcPage(true);
        // The waiting text appears only when there is no form and no build is already scheduled.
        if (_newPc is null && !_newPcBuildQueued)
        {
            _emptyText.Text = _loading
                ? L("Đang tải danh mục phần mềm đã duyệt…", "Loading the approved software catalog…")
                : L("Danh mục chưa có bộ phần mềm cho Win mới (cần kết nối mạng để tải danh mục).",
                    "The catalog has no new-PC app set yet (an internet connection is needed to load the catalog).");
            _emptyBox.Visibility = Visibility.Visible;
            _btnSearchAll.Visibility = _btnClearSearch.Visibility = _btnStore.Visibility = Visibility.Collapsed;
            // Retry is offered only after loading has finished without producing a form.
            _btnRetryLoad.Visibility = _loading ? Visibility.Collapsed : Visibility.Visible;
        }
        RenderStates();
    }
    /// <summary>Form máy mới đang mở và đang chạy profile/cài.</summary>
    internal static bool NewPcBusy
    {
        get { var n = Current?._newPc; return n is not null && n.Busy; }
    }

    private void TrackCurrent()
    {
        Current = this;
        // Returns "" when the id has no hub item, no catalog entry or no direct version.
        ProfileService.DirectSha256 = id => HubItem(id)?.Catalog?.DirectVersion?.Sha256 ?? "";
        // Current is cleared only if it still points at this window, since a newer window may have
        // replaced it.
        Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };
        Closed += (_, _) => _newPc?.HostClosed();
    }

    private void NewPcHubReady() => _newPc?.RefreshHubApps();

    private void OpenNewPcIfRequested()
    {
        if (!_openNewPcWhenReady) return;
        // The flag is cleared before dispatching, so the one-click open runs at most once per
        // window.
        _openNewPcWhenReady = false;
        Dispatcher.BeginInvoke(new Action(OneClickNewPc));
    }

    /// <summary>Chọn mục thanh trái theo khóa nav (form máy mới kéo về khi bấm Backup OS).</summary>
    internal void GoNav(string key)
    {
        if (_nav.ItemsSource is List<NavEntry> items)
        {
            // Header rows are skipped so only a selectable entry can match the key.
            var entry = items.FirstOrDefault(n => !n.Header && n.Key == key);
            if (entry is not null) _nav.SelectedItem = entry;
        }
    }

    private bool CanNewPc(bool tell)
    {
        if (SysInfoWpf.Services.NewPc.NewPcPlan.Enterable(_apps.Count, _loading)) return true;
        if (tell)
            AppDialog.Show(this,
                L("Danh mục chưa có bộ phần mềm cho Win mới (cần kết nối mạng để tải danh mục).",
                  "The catalog has no new-PC app set yet (an internet connection is needed to load the catalog)."),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Dựng form máy mới một lần và gắn vào vùng thẻ.</summary>
    private void EnsureNewPc()
    {
        // The form is built once per window. Later calls keep the existing instance.
        if (_newPc is not null) return;
        var pane = new NewPcSetupPanel(this);
        WireNewPc(pane);
        Grid.SetRow(pane, 0); Grid.SetRowSpan(pane, 2);
        _cardsHost.Children.Add(pane);
        _newPc = pane;
    }

    private void ShowNewPcPage(bool on)
    {
        // The form is built later through QueueNewPcBuild rather than inline, and only once the
        // catalog has apps.
        if (on && _apps.Count > 0 && _newPc is null) QueueNewPcBuild();
        if (!on) ShowNewPcWait(false);
        if (_newPc is not null) _newPc.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The side plan is detached when leaving the page, so the right column shows it only on
        // the new-PC tab.
        _newPcPlanHost.Child = on ? _newPc?.SidePlan : null;   // cột phải chỉ có trong tab máy mới
        _dockSel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        if (_footer is not null) _footer.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        if (!on) return;
        _cardsScroll.Visibility = _emptyBox.Visibility = Visibility.Collapsed;
    }

    private void ShowNewPcWait(bool on)
    {
        if (!on) { if (_newPcWait is not null) _newPcWait.Visibility = Visibility.Collapsed; return; }
        if (_newPcWait is null)
        {
            var text = new TextBlock
            {
                Text = L("Đang chuẩn bị Thiết lập máy mới…", "Preparing New PC setup…"),
                FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _newPcWait = new Border
            {
                Child = text,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(24, 48, 24, 0),
            };
            Grid.SetRow(_newPcWait, 0); Grid.SetRowSpan(_newPcWait, 2);
            _cardsHost.Children.Add(_newPcWait);
        }
        _newPcWait.Visibility = Visibility.Visible;
    }

    private void QueueNewPcBuild()
    {
        ShowNewPcWait(true);
        // The wait label is shown even when a build is already queued. Only the first call
        // schedules the build.
        if (_newPcBuildQueued) return;
        _newPcBuildQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _newPcBuildQueued = false;
            ShowNewPcWait(false);
            // Conditions are checked again because the user may have left the page, or the form
            // may already exist, before this background-priority callback runs.
            if (_newPc is not null || !IsNewPc || _apps.Count is 0) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            EnsureNewPc();
            Diag.Log("NewPc.open", "Info", $"build {sw.ElapsedMilliseconds} ms");
            ShowNewPcPage(true);
            RenderStates();
            // The pending profile is taken only after the form exists and is visible.
            _newPc?.TakePendingProfile();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Mở Thiết lập máy mới: cửa sổ đã mở thì tái dùng, KHÔNG mở trùng thêm; chưa có thì kiểm
    /// quyền sử dụng rồi mở mới, form dựng khi danh mục sẵn sàng.</summary>
    internal static bool OpenNewPcSetup(Window owner)
    {
        var open = Current;
        // An existing window is reused only if it is loaded and could be brought forward. The
        // result reflects whether the new-PC page actually opened.
        if (open is not null && open.IsLoaded && ShowExisting())           // 1 cửa sổ — tái dùng
        { open.OneClickNewPc(); return open.IsNewPc; }
        // The licence check applies only when a new window has to be created.
        if (!Services.Licensing.ShopLicenseUi.EnsureAllowed(owner, "tools.page.repair")) return false;
        try
        {
            open = new InstallHubWindow(owner) { _openNewPcWhenReady = true };
            open.Show();
            return true;
        }
        catch (Exception ex)
        {
            // Lỗi ngoài dự kiến: log + nói thẳng, không bịt miệng.
            Diag.Log("InstallHub", "Error", "open-newpc", ex);
            AppDialog.Show(owner,
                L("Không mở được Thiết lập máy mới do lỗi ngoài dự kiến — chi tiết đã ghi vào nhật ký chẩn đoán.",
                  "Could not open New PC Setup due to an unexpected error — details were written to the diagnostic log."),
                "EVVOVO", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void WireNewPc(NewPcSetupPanel w)
    {
        w.OpenToolsRequested += tag =>
        {
            try { ToolsWindow.ShowSingle(this, tag); }
            catch (Exception ex) { Diag.Log("InstallHub", "Warn", "open-tools " + tag, ex); }
        };
        w.CatalogEntries = () => _apps.Where(a => a.Catalog is not null)
            .Select(a => (NewPcKey(a), a.CategoryVi, a.CategoryEn)).ToList();
    }

    private string PolicyKey(AppItem a) => Services.AutoUpdate.AutoUpdatePolicy.KeyOf(a.Id, a.Package?.Slug);

    /// <summary>Ghim winget của gói (None = không ghim). Direct không có ghim.</summary>
    private Services.AutoUpdate.PinKind PinOf(AppItem a)
        => a.Direct || string.IsNullOrEmpty(a.Id)
            ? Services.AutoUpdate.PinKind.None
            : (_auPins.TryGetValue(a.Id, out var p) ? p.Kind : Services.AutoUpdate.PinKind.None);

    /// <summary>Ghim NGOÀI sổ EVVOVO (vd tự đặt trong PowerShell) — EVVOVO tôn trọng, không tự gỡ.</summary>
    private bool PinIsExternal(AppItem a)
    {
        var k = PinOf(a);
        return k != Services.AutoUpdate.PinKind.None
            && (!_au.OwnedPins.TryGetValue(a.Id ?? "", out var own) || own != k);
    }

    private Services.AutoUpdate.AppPolicy PolicyOf(AppItem a)
    {
        var key = PolicyKey(a);
        // An item with an empty key never has a saved policy and falls back to the default from
        // its package, category and interactive flag.
        Services.AutoUpdate.AppPolicy? saved = key.Length > 0 && _au.Policies.TryGetValue(key, out var p) ? p : null;
        return Services.AutoUpdate.AutoUpdatePolicy.Effective(
            saved,
            Services.AutoUpdate.AutoUpdatePolicy.DefaultFor(
                a.Package,
                _catalogModel?.Categories.FirstOrDefault(c => c.Slug == a.CategoryKey),
                a.Catalog?.Interactive == true),
            PinOf(a),
            pinOwnedByEvvovo: !PinIsExternal(a));
    }

    private static string PolicyName(Services.AutoUpdate.AppPolicy p) => p switch
    {
        Services.AutoUpdate.AppPolicy.Auto => L("Tự động cập nhật", "Update automatically"),
        Services.AutoUpdate.AppPolicy.Ask => L("Báo tôi duyệt", "Ask me first"),
        _ => L("Không bao giờ (ghim phiên bản)", "Never (pin this version)"),
    };

    private TextBlock PolicyTag(AppItem a)
    {
        var tb = Muted(new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            Visibility = Visibility.Collapsed,
        });
        // Registered so PaintPolicy can repaint the tag later. It stays collapsed until
        // PaintPolicy shows it.
        _policyTag[a] = tb;
        PaintPolicy(a);
        return tb;
    }

    private void PaintPolicy(AppItem a)
    {
        if (!_policyTag.TryGetValue(a, out var tb)) return;
        // The tag is hidden for apps that are not installed or have no policy key.
        if (!a.IsInstalled || PolicyKey(a).Length == 0) { tb.Visibility = Visibility.Collapsed; return; }
        var p = PolicyOf(a);
        tb.Text = p switch
        {
            Services.AutoUpdate.AppPolicy.Auto => L("⟳ Tự động cập nhật", "⟳ Auto-update"),
            Services.AutoUpdate.AppPolicy.Ask => L("🔔 Báo tôi duyệt", "🔔 Ask me first"),
            _ => L("📌 Ghim phiên bản", "📌 Version pinned"),
        };
        tb.ToolTip = PinIsExternal(a)
            ? L("Ghim bằng winget đặt ngoài EVVOVO — EVVOVO tôn trọng, không tự gỡ.",
                "Pinned with winget outside EVVOVO — EVVOVO respects it and never removes it.")
            : L("Chính sách cập nhật nền của ứng dụng này (chuột phải để đổi).",
                "Background update policy for this app (right-click to change).");
        tb.Visibility = Visibility.Visible;
    }

    private void AddPolicyMenu(ContextMenu m, AppItem a)
    {
        // The menu is offered only for remote apps that have a policy key.
        if (PolicyKey(a).Length == 0 || !a.Remote) return;
        var sub = new MenuItem { Header = L("Chính sách cập nhật", "Update policy") };
        var cur = PolicyOf(a);
        foreach (var p in new[] { Services.AutoUpdate.AppPolicy.Auto,
                                  Services.AutoUpdate.AppPolicy.Ask,
                                  Services.AutoUpdate.AppPolicy.Never })
        {
            // The current effective policy is shown as the checked choice.
            var it = new MenuItem { Header = PolicyName(p), IsCheckable = true, IsChecked = cur == p };
            it.Click += async (_, _) => await SetPolicy(a, p);
            sub.Items.Add(it);
        }
        m.Items.Add(sub);
    }
}
