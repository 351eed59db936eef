using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    // ------------------------------------------------------------------
    //  Chính sách cập nhật
    // ------------------------------------------------------------------

    /// <summary>Đổi chính sách của 1 app: ghi chính sách, dọn chờ duyệt khi không còn
    /// Ask, ghi sang prefs; app winget đồng bộ thêm ghim.</summary>
    private async Task SetPolicy(AppItem a, AppPolicy p)
    {
        // An empty key returns before anything is written or repainted, so the card keeps its
        // current look.
        var key = PolicyKey(a);
        if (key.Length == 0) return; // không định danh nổi app
        try
        {
            var au = await Task.Run(() => AutoUpdateService.Update(s =>
            {
                s.Policies[key] = p;
                // Leaving Ask drops the app's approval entry in the same update, so the bar never
                // lists an app that no longer waits for approval.
                if (p != AppPolicy.Ask)
                    s.RemovePending(key);
            }));
            _au = au;
            // Điều chỉnh trên hub ghi ngay sang prefs.
            HubPrefs?.Set(HubPolicyPref.Key(key), HubPolicyPref.ToText(p));
            // App winget đồng bộ ghim (ghim ngoài EVVOVO giữ nguyên).
            if (!a.Direct && _hasWinget && !string.IsNullOrEmpty(a.Id))
            {
                var pid = a.Id;
                var (ok, kept) = await Task.Run(() => AutoUpdateService.SyncPin(pid, p));
                // The store is read again after the pin sync instead of keeping the earlier
                // result, so _au is taken from disk after the sync.
                au = await Task.Run(AutoUpdateService.LoadStore);
                _au = au;
                var (pins, snapOk) = await Task.Run(AutoUpdateService.PinList);
                // The pin index is replaced only when the listing succeeded; a failed listing
                // keeps the previous index.
                if (snapOk) _auPins = AutoUpdatePolicy.IndexPins(pins);
                // The outside-pin notice is checked first, so it is shown instead of the sync
                // warning even when ok is false.
                if (kept)
                    AppDialog.Show(this,
                        L("Ứng dụng này đang được ghim bằng winget từ ngoài EVVOVO. EVVOVO " +
                          "không gỡ hay thay ghim đó; chính sách hiệu lực vẫn theo ghim " +
                          "cho tới khi bạn tự gỡ ghim trong winget.",
                          "This app is pinned with winget outside EVVOVO. EVVOVO does not " +
                          "remove or replace that pin; it stays in effect until you " +
                          "remove it in winget yourself."),
                        Title, MessageBoxButton.OK, MessageBoxImage.Information);
                else if (!ok)
                    AppDialog.Show(this,
                        L("Đã lưu chính sách nhưng chưa đồng bộ được ghim của winget " +
                          "(chi tiết trong nhật ký chẩn đoán).",
                          "The policy is saved, but the winget pin could not be synced " +
                          "(details in the diagnostic log)."),
                        Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Warn", $"doi chinh sach {key}", ex);
        }
        // Painting runs after a failure too, so the card and bar show whatever _au holds.
        PaintCard(a);
        PaintPending();
    }

    /// <summary>Dải nhắc chờ duyệt: chọn sẵn các app chờ duyệt để cập nhật, hoặc bỏ qua
    /// lần này. Các app khác KHÔNG được chọn sẵn.</summary>
    private Border BuildPendingBar()
    {
        var btn = new Button { Content = L("Chọn để cập nhật", "Select to update"),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = L("Chọn sẵn các ứng dụng chờ duyệt. Bạn vẫn đọc điều khoản, " +
                        "tick đồng ý rồi bấm Cập nhật như bình thường.",
                        "Pre-selects the apps waiting for approval. You still read the " +
                        "terms, tick to accept, then press Update as usual.") };
        btn.SetResourceReference(StyleProperty, "HubBtnSoft");
        btn.Click += (_, __) => ApprovePending();
        var skip = new Button { Content = L("Bỏ qua lần này", "Skip this time"),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(8, 0, 0, 0) };
        skip.SetResourceReference(StyleProperty, "HubBtnSoft");
        skip.Click += async (_, __) =>
        {
            // n counts only what PendingApps shows, but Clear empties the whole pending list,
            // including entries for apps not in the hub or without an update.
            var n = PendingApps().Count;
            // Nothing pending shown means no dialog and no store write.
            if (n == 0) return;
            // Bỏ qua: xoá hàng chờ duyệt, thanh ẩn. Bắt buộc hỏi rõ trước.
            if (AppDialog.Show(this,
                    L($"Bỏ qua {n} bản cập nhật đang chờ duyệt? Các ứng dụng này sẽ không " +
                      "còn trong thanh Chờ duyệt cho tới khi phiên nền phát hiện bản mới hơn.",
                      $"Skip {n} updates waiting for approval? These apps leave the approval " +
                      "bar until the background check finds a newer version."),
                    L("Bỏ qua lần này", "Skip this time"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var au = await Task.Run(() => AutoUpdateService.Update(s => s.Pending.Clear()));
                _au = au;
            }
            catch (Exception ex)
            {
                Diag.Log("InstallHub", "Warn", "bo qua cho duyet", ex);
            }
            PaintPending();
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(btn);
        actions.Children.Add(skip);
        var row = new DockPanel();
        // Actions are docked right and added before the text, so the text, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(_pendingText = new TextBlock
        { FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        _pendingBar = new Border
        {
            Child = row, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 10, 8),
            Margin = new Thickness(22, 0, 22, 10),
            BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed
        };
        // Resource references rather than fixed brushes, so a theme change recolours the bar.
        _pendingBar.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
        _pendingBar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return _pendingBar;
    }

    /// <summary>App chờ duyệt còn có trong hub và còn bản cập nhật.</summary>
    private List<AppItem> PendingApps() =>
        _au.Pending
            .Select(p => _apps.FirstOrDefault(a => string.Equals(PolicyKey(a), p.Key,
                StringComparison.OrdinalIgnoreCase)))
            .Where(a => a != null && a!.HasUpdate)
            .Distinct()
            .Cast<AppItem>()
            .ToList();

    /// <summary>
    /// Text is still written while the bar is hidden on other views, so it is current when the view
    /// switches back.
    /// </summary>
    private void PaintPending()
    {
        if (_pendingBar == null) return;
        var pend = PendingApps();
        _pendingBar.Visibility = pend.Count > 0 && !IsOffice && !IsBrowserExt && !IsNewPc
                                 && !IsHistory && !IsUninstall
            ? Visibility.Visible : Visibility.Collapsed;
        if (pend.Count == 0) return;
        // With 6 pending apps the bar reads "6 updates (A, B, C, D…)": four names, then an
        // ellipsis.
        var names = string.Join(", ", pend.Take(4).Select(a => a.Name))
                  + (pend.Count > 4 ? "…" : "");
        _pendingText!.Text = L(
            $"Chờ duyệt: {pend.Count} bản cập nhật ({names})",
            $"Waiting for approval: {pend.Count} updates ({names})");
    }

    /// <summary>Tick chọn sẵn các app chờ duyệt chọn được (chỉ app chờ duyệt).</summary>
    private void ApprovePending()
    {
        // Only pending apps that are selectable get ticked; existing selections stay and nothing
        // installs until Update is pressed.
        foreach (var a in PendingApps().Where(a => a.Selectable))
            a.Selected = true;
        RenderStates();
    }

    /// <summary>Nạp chính sách cập nhật và ghim winget; dọn chờ duyệt đã hết hiệu lực,
    /// rồi đồng bộ với prefs.</summary>
    private async Task LoadPoliciesAsync()
    {
        try
        {
            var au = await Task.Run(AutoUpdateService.LoadStore);
            _au = au;
            if (_hasWinget)
            {
                var (pins, ok) = await Task.Run(AutoUpdateService.PinList);
                if (ok) _auPins = AutoUpdatePolicy.IndexPins(pins);
            }
            // Dọn chờ duyệt không còn hiệu lực: app đã cài và hết bản cập nhật
            // (cập nhật ngoài luồng) -> hết chờ duyệt.
            var stale = _au.Pending
                .Where(p => _apps.Any(a => string.Equals(PolicyKey(a), p.Key,
                    StringComparison.OrdinalIgnoreCase)
                    && a.IsInstalled && !a.HasUpdate))
                .Select(p => p.Key).ToList();
            // Only entries for apps that are installed and have no update are dropped; entries for
            // apps missing from the hub or not installed stay.
            if (stale.Count > 0)
            {
                au = await Task.Run(() => AutoUpdateService.Update(s =>
                    stale.ForEach(s.RemovePending)));
                _au = au;
            }
            // Runs after the stale cleanup so it compares prefs against the cleaned store.
            await ReconcilePolicyPrefsAsync();
        }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Warn", "nap chinh sach cap nhat", ex);
        }
        // Repaint runs even if loading failed, using the last _au.
        foreach (var a in _policyTag.Keys.ToList()) PaintPolicy(a);
        PaintPending();
    }

    /// <summary>Đồng bộ chính sách giữa prefs và kho cập nhật: prefs có giá trị thì
    /// prefs thắng; prefs vắng thì ghi chính sách đã lưu sang prefs.</summary>
    private async Task ReconcilePolicyPrefsAsync()
    {
        if (HubPrefs is not { } prefs) return;
        var pull = new List<(string Key, string WingetId, AppPolicy P)>();
        foreach (var a in _apps)
        {
            var key = PolicyKey(a);
            // The first app with a given key decides; later apps sharing that key are skipped.
            if (key.Length == 0 || pull.Any(x => x.Key == key)) continue;
            var pk = HubPolicyPref.Key(key);
            var forethought = _au.Policies.TryGetValue(key, out var fp);
            var pv = HubPolicyPref.FromText(prefs.Get<string>(pk, null)); // null = vắng
            // Prefs có giá trị -> prefs thắng; vắng -> ghi chính sách đã lưu sang prefs.
            if (pv != null)
            {
                // A pref is pulled into the store when the store has no policy for the key or
                // holds a different one.
                if (forethought == false || fp != pv)
                    pull.Add((key,
                        !a.Direct ? a.Id ?? "" : "",
                        (AppPolicy)pv));
            }
            else if (forethought)
            {
                // Only written when the store has a policy; with neither side set nothing changes.
                prefs.Set(pk, HubPolicyPref.ToText(fp));
            }
        }
        if (pull.Count == 0) return;
        var au = await Task.Run(() => AutoUpdateService.Update(s =>
        {
            foreach (var (key, wingetId, p) in pull)
            {
                s.Policies[key] = p;
                if (p != AppPolicy.Ask) s.RemovePending(key);
            }
        }));
        _au = au;
        // Đồng bộ ghim winget cho các app đổi chính sách theo prefs.
        if (!_hasWinget) return;
        foreach (var (key, wingetId, p) in pull.Where(x => x.WingetId.Length > 0))
            await Task.Run(() => AutoUpdateService.SyncPin(wingetId, p));
        au = await Task.Run(AutoUpdateService.LoadStore);
        _au = au;
        var (pins, ok) = await Task.Run(AutoUpdateService.PinList);
        if (ok) _auPins = AutoUpdatePolicy.IndexPins(pins);
    }

    // ------------------------------------------------------------------
    //  Pre-check cài đặt: chặn-cứng/cảnh-báo TRƯỚC ghi
    // ------------------------------------------------------------------
    /// <summary>Kiểm trước khi cài một đợt — true = cho chạy; false = có Block (đã báo)
    /// hoặc người dùng từ chối cảnh báo.</summary>
    private bool PreCheckBatch(IReadOnlyList<AppItem> pick)
    {
        IReadOnlyList<PreCheckIssue> issues;
        try
        {
            var procs = RunningProcessNames();
            var input = new PreCheckInput(
                pick.Select(new PreCheckScope { procs = procs }.ToPreCheckItem).ToList(),
                FreeBytesAt(SoftwareCenterService.WorkRoot),
                ElevationService.IsElevated,
                WindowsInstallEnvironment.RebootPendingNow(), procs);
            issues = InstallPreCheck.Run(input);
            // Máy đang chờ khởi động lại và đợt có gói MSI: ghi nhận lại.
            _rebootPendingMsi = input.PendingReboot
                && input.Items.Any(i => i.Type == InstallerType.Msi);
        }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Warn", "precheck", ex);
            // A check that throws lets the batch proceed.
            return true; // pre-check không dùng được -> không chặn (bạn vẫn cài tiếp)
        }
        foreach (var i in issues)
            Diag.Log("InstallHub", "Info", $"precheck {i.Level} {i.Code}: {i.En}");
        // Only the first blocking issue is shown; all issues are already in the log.
        var blocked = issues.FirstOrDefault(i => i.Level == PreCheckLevel.Block);
        if (blocked != null)
        {
            AppDialog.Show(this, L(blocked.Vi, blocked.En), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var warns = issues.Where(i => i.Level == PreCheckLevel.Warn).ToList();
        if (warns.Count == 0) return true;
        // Each warning becomes a bullet, separated by blank lines, then a final question.
        var msg = string.Join("\n\n", warns.Select(i => "• " + L(i.Vi, i.En)))
                + "\n\n" + L("Vẫn cài đợt này?", "Install this batch anyway?");
        // Anything but Yes, including closing the dialog, cancels the batch.
        return AppDialog.Show(this, msg, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes;
    }

    /// <summary>Dung lượng trống phân vùng chứa <paramref name="dir"/>; null nếu không đo nổi.</summary>
    private static long? FreeBytesAt(string dir)
    {
        // Any exception while resolving the root or reading the drive gives null rather than a
        // failed check.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace; }
        catch (Exception) { return null; }
    }

    private static List<string> RunningProcessNames()
    {
        var names = new List<string>();
        foreach (var p in Process.GetProcesses())
        {
            // ProcessName can throw for a process that has exited or cannot be read; such entries
            // are left out, and each Process is disposed either way.
            try { names.Add(p.ProcessName); }
            catch (Exception) { /* tiến trình vừa thoát / quyền — bỏ qua */ }
            finally { p.Dispose(); }
        }
        return names;
    }

    /// <summary>Luồng cài của app: Direct (trừ khi gỡ), Store nếu catalog là Store,
    /// còn lại Winget.</summary>
    private static FlowKind KindOf(AppItem a) =>
        a.Direct && !a.Remove ? FlowKind.Direct
            : a.Catalog?.Store == true ? FlowKind.Store
            : FlowKind.Winget;

    /// <summary>Khoá luồng của app: id, slug gói (gói của app, gói direct hoặc gói
    /// winget đã duyệt trong catalog) và tên.</summary>
    private static string FlowKey(AppItem a) =>
        HubWorkLogic.FlowKey(a.Id,
            a.Package?.Slug ?? a.Catalog?.DirectPackage?.Slug ?? a.Catalog?.ApprovedWingetPackage?.Slug,
            a.Name);

    internal SysInfoWpf.Services.SoftwareCenter.Install.DownloadFirstPlan? NewPcFlow { get; set; }

    /// <summary>
    /// A plan for a new PC takes precedence over the hub's own plan.
    /// </summary>
    private SysInfoWpf.Services.SoftwareCenter.Install.DownloadFirstPlan? FlowNow
        => NewPcFlow ?? _flow;

    /// <summary>Kế hoạch hiện hành nếu phủ hết các app cài trong đợt; ngược lại null.</summary>
    private SysInfoWpf.Services.SoftwareCenter.Install.DownloadFirstPlan? FlowForBatch
    {
        get
        {
            if (FlowNow is not { } f) return null;
            // Removals are left out; only items selected or updating must be covered by the plan.
            var pick = _batch.Where(x => !x.Remove
                && x.State is ItemState.Selected or ItemState.Updating)
                .Select(FlowKey).ToList();
            return f.Covers(pick) ? f : null;
        }
    }

    /// <summary>App trong hub ứng với khoá luồng <paramref name="key"/>.</summary>
    private AppItem? FlowAppItem(string key)
        => AllItems().FirstOrDefault(a =>
            string.Equals(FlowKey(a), key, StringComparison.OrdinalIgnoreCase));
}
