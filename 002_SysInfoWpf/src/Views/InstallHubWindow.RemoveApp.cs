using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.Uninstall;
using AiSearch = SysInfoWpf.Services.AiSearch;
using BrowserExt = SysInfoWpf.Services.BrowserExt;
using UninstallEntry = SysInfoWpf.Services.UninstallEntry;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>Gỡ ĐẦY ĐỦ: mọi thẻ đều đi qua đây. (thông báo lỗi | rỗng, mục gỡ | null, thư mục cài)</summary>
    private async Task<(string Msg, UninstallEntry? Entry, string Dir)> UninstallSmart(AppItem a, CancellationToken ct = default)
    {
        a.Uninstalling = true;
        PaintCard(a);
        var name = a.InstalledName.Length > 0 ? a.InstalledName : a.Name;
        UninstallEntry? fromRegistry = null;
        string dir = "";
        var scope = new UninstallScope { name = name, a = a, ct = ct };
        try
        {
            // Quét registry → chạy ngoài luồng giao diện.
            fromRegistry = scope.entry = await Task.Run(scope.FindEntry);
            // The install folder is only known when a registry entry was found; otherwise it stays
            // empty.
            if (fromRegistry != null) dir = await Task.Run(scope.GuessInstallDir);
            // Cancellation is checked only after both scans, before any uninstaller is started.
            if (ct.IsCancellationRequested) return (RemoveStoppedText(), fromRegistry, dir);

            // Cửa hàng có lệnh gỡ cho đúng phiên bản NÀY → dùng nó (tự đồng ý điều khoản).
            if (!a.Direct && a.Id.Length > 0 && _hasWinget)
            {
                var (r, gone) = await Task.Run(scope.WingetUninstall);
                await Task.Run(scope.WaitUninstallers);
                AppIconFetcher.ResetInstalled();           // cài đặt vừa đổi
                // Winget not confirming removal is not final. The registry entry and folder are
                // checked again after clearing the cached install list.
                var gone2 = gone || await Task.Run(scope.IsGone);
                if (gone2) return ("", fromRegistry, dir);
                if (ct.IsCancellationRequested) return (RemoveStoppedText(), fromRegistry, dir);
                // A failed winget uninstall only logs and falls through to the registry
                // uninstaller below.
                Diag.Log("InstallHub", "Warn", "uninstall " + a.Id + " exit " + r.ExitCode + ": " + WingetLogic.Tail(r.Out + "\n" + r.Err, 4));
            }

            // With no registry entry there is nothing left to run, so the user is sent to
            // Settings.
            if (fromRegistry == null) return (ManualMessage(name, L("không tìm thấy trình gỡ của phần mềm trên máy", "its uninstaller was not found on this PC")), null, dir);
            // The silent command is tried first. The interactive one only runs if the app is still
            // present after the silent one.
            foreach (var cmd in new[] { UninstallEngine.SilentCommand(fromRegistry), UninstallEngine.InteractiveCommand(fromRegistry) })
            {
                // A null command, or one missing its exe or arguments, is skipped.
                if (cmd is not ({ } exe, { } args)) continue;
                if (ct.IsCancellationRequested) return (RemoveStoppedText(), fromRegistry, dir);
                var m = await Task.Run(new UninstallRunScope { exe = exe, args = args, scope = scope }.Run);
                // Any stop other than Ok returns at once, so the interactive command is never
                // tried after a stopped or failed silent run.
                if (m.Stop != RunStop.Completed)
                {
                    var (vi, en) = UninstallFlow.StopText(m);
                    return (L(vi, en), fromRegistry, dir);
                }
                AppIconFetcher.ResetInstalled();           // vừa gỡ xong — lần đọc sau phải thấy sự đã đổi
                if (await Task.Run(scope.IsGone)) return ("", fromRegistry, dir);
            }
            return (ManualMessage(name, L("trình gỡ đã đóng nhưng phần mềm vẫn còn (có thể đã bấm Hủy)", "the uninstaller closed but the app is still there (it may have been cancelled)")), fromRegistry, dir);
        }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Error", "uninstall " + a.Name, ex);
            return (L("Gỡ không thành công do lỗi ngoài dự kiến — chi tiết đã ghi vào nhật ký chẩn đoán.", "Uninstall failed due to an unexpected error — details were written to the diagnostic log."), fromRegistry, dir);
        }
        finally
        {
            // This runs on every return and exception, so the card never stays marked as
            // uninstalling.
            a.Uninstalling = false;
            _detector.Invalidate();
        }
    }

    /// <summary>Hết đường tự gỡ → mở Cài đặt (tab Ứng dụng) cho gỡ tay. Luôn trả về câu báo.</summary>
    private static string ManualMessage(string name, string why)
    {
        // UseShellExecute is required to launch an ms-settings: URI. A failure is only logged, and
        // the message is still returned.
        try { Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Diag.Silent("InstallHub.OpenAppsSettings", ex); }
        return L($"Không tự gỡ được {name}: {why}. Đã mở Cài đặt > Ứng dụng — hãy gỡ tay ở đó, rồi chọn lại ứng dụng này.",
            $"Could not remove {name} automatically: {why}. Settings > Apps is open — remove it there, then select this app again.");
    }

    private async Task RemoveApp(AppItem a)
    {
        // Retries reuse the same item, so the exit code and flag from the previous run are cleared
        // first.
        a.ExitCode = null; a.Unverified = false;     // Lần chạy mới (gồm thử lại): bỏ kết quả của lần cũ.
        // The source is kept in a field so CancelRemove can reach it. The field is cleared before
        // Dispose.
        var cts = _removeCts = new CancellationTokenSource();
        try { await RemoveAppCore(a, cts.Token); }
        finally { _removeCts = null; cts.Dispose(); }
    }

    private async Task RemoveAppCore(AppItem a, CancellationToken ct)
    {
        var (msg, entry, dir) = await UninstallSmart(a, ct);
        if (msg.Length > 0)
        {
            a.State = ItemState.Failed; a.ResultOk = false; a.Result = msg;
            // 1602 is set only when the failure came from this run's token, not for other failed
            // removals.
            if (ct.IsCancellationRequested) a.ExitCode = 1602;   // 1602 = người dùng hủy
            return;
        }
        a.State = ItemState.Done;
        a.VerifySkip = true;

        // Quét tàn dư rồi hỏi người dùng mục nào cần xoá.
        var outcome = RemoveOutcome.Removed;
        int found = 0, deleted = 0, stuck = 0;
        // Without a registry entry no leftover scan runs and the outcome stays Removed.
        if (entry != null)
        {
            // Đã dừng/đóng host → bỏ qua bước dọn; chặn TRƯỚC KHI quét để khỏi tốn công vô ích.
            if (RemoveStopped(ct)) outcome = RemoveOutcome.LeftoverStepSkipped;
            else
            {
                var leftovers = await Task.Run(() => UninstallEngine.Scan(entry, dir, LeftoverLevel.Moderate));
                found = leftovers.Count;
                if (RemoveStopped(ct)) outcome = RemoveOutcome.LeftoverStepSkipped;
                else
                {
                    // With nothing found the dialog is never shown and nothing is deleted.
                    var del = found > 0 && AskLeftovers(entry.Name, leftovers);
                    if (del)
                    {
                        var (cleaned, stuckList, _) = await Task.Run(() => UninstallEngine.Clean(leftovers, entry.Name));   // Xoá tệp/registry → ra ngoài luồng giao diện.
                        deleted = cleaned;
                        stuck = stuckList.Count;
                    }
                    outcome = HubWorkLogic.AfterLeftovers(found, del, stuck);
                }
            }
        }
        a.ResultOk = HubWorkLogic.RemoveOk(outcome);     // tình-trạng riêng — trạng thái Xong không đổi
        a.SetResult(() => outcome switch
        {
            RemoveOutcome.LeftoverStepSkipped => L("Đã gỡ · bỏ qua bước dọn tàn dư (đã dừng)", "Removed · leftover cleanup skipped (stopped)"),
            RemoveOutcome.RemovedClean => L("Đã gỡ sạch (không còn tàn dư)", "Removed cleanly (no leftovers)"),
            RemoveOutcome.KeptLeftovers => L($"Đã gỡ · giữ lại {found} mục tàn dư", $"Removed · kept {found} leftovers"),
            RemoveOutcome.CleanedLeftovers => L($"Đã gỡ sạch · xoá {deleted} mục tàn dư", $"Removed cleanly · deleted {deleted} leftovers"),
            RemoveOutcome.LeftoversStuck => L($"Đã gỡ · xoá {deleted} mục tàn dư; {stuck} mục không xoá được (đang được dùng hoặc thiếu quyền), có thể xoá tay sau", $"Removed · deleted {deleted} leftovers; {stuck} could not be deleted (in use or no permission), you can delete them manually later"),
            _ => L("Đã gỡ", "Removed"),
        });
    }

    /// <summary>
    /// Cancel can race with Dispose in RemoveApp's finally, so ObjectDisposedException is ignored.
    /// </summary>
    private void CancelRemove() { try { _removeCts?.Cancel(); } catch (ObjectDisposedException) { } }
    /// <summary>
    /// A null PresentationSource means the window is no longer shown.
    /// </summary>
    private bool HostClosedOrClosing => _forceClose || PresentationSource.FromVisual(this) == null;
    private bool RemoveStopped(CancellationToken ct) => ct.IsCancellationRequested || HostClosedOrClosing;
    private static string RemoveStoppedText() => L("Đã dừng theo yêu cầu; trình gỡ đang mở (nếu có) tự chạy nốt.", "Stopped on request; any open uninstaller finishes on its own.");

    /// <summary>Hỏi tàn dư còn sót — hộp thoại tuỳ biến: nhóm theo LOẠI, nút "Giữ lại hết" / "Xoá mục đã chọn". true = xoá mục đang tick.</summary>
    private bool AskLeftovers(string appName, List<Leftover> items)
    {
        // With no owner window the dialog is not shown, and false keeps every leftover.
        if (HostClosedOrClosing) return false;    // hộp thoại cần chủ — cửa sổ đã đóng/đang đóng thì bỏ qua (Giữ nguyên là mặc định an toàn)
        var dlg = new Window
        {
            Owner = this, ShowInTaskbar = false,
            Title = L("Tàn dư sau khi gỡ", "Leftovers after uninstall"),
        };
        DialogSizing.ApplyDialog(dlg, 640, 520, 480, 360);
        if (Application.Current?.TryFindResource("UiFont") is FontFamily boundUi) dlg.FontFamily = boundUi; // cửa sổ tạo mới không tự kế thừa phông
        dlg.SetResourceReference(BackgroundProperty, "WindowBgBrush");     // nền theo chủ đề
        dlg.SetResourceReference(ForegroundProperty, "TextBrush");
        var root = new DockPanel { Margin = new Thickness(20) };
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(new TextBlock
        {
            Text = L($"{appName} đã gỡ, còn {items.Count} mục tàn dư", $"{appName} is removed; {items.Count} leftovers remain"),
            FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        var hint = new TextBlock
        {
            Text = L("Bỏ tick mục muốn giữ (ví dụ thư mục có dữ liệu, save game). Thư mục và lối tắt được chuyển vào Thùng rác; khóa registry được sao lưu thành tệp .reg trước khi xoá.",
                "Untick anything you want to keep (e.g. folders with data or save games). Folders and shortcuts go to the Recycle Bin; registry keys are backed up as .reg files before deletion."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        head.Children.Add(hint);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // 2 nút luôn sẵn — Esc = Giữ nguyên hết (mặc định an toàn); Enter = Xoá
        var bar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
        };
        var keepBtn = new Button { Content = L("Giữ lại hết", "Keep all"), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var del = new Button { Content = L("Xoá mục đã chọn", "Delete selected"), Padding = new Thickness(16, 6, 16, 6), IsDefault = true };
        del.SetResourceReference(StyleProperty, "PrimaryButton");
        keepBtn.Click += (_, _) => { dlg.DialogResult = false; };
        del.Click += (_, _) => { dlg.DialogResult = true; };
        bar.Children.Add(keepBtn); bar.Children.Add(del);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        var groups = new StackPanel();
        // Personal items get key -1 and are sorted last through int.MaxValue. Kinds 0, 1, 2 plus
        // personal show as folders, registry keys, shortcuts, then personal data.
        foreach (var g in items.GroupBy(i => i.Personal ? -1 : (int)i.Kind).OrderBy(g => g.Key < 0 ? int.MaxValue : g.Key))
        {
            var n = g.Count();
            var title = new TextBlock
            {
                Text = g.Key switch
                {
                    -1 => L($"Dữ liệu cá nhân ({n})", $"Personal data ({n})"), // Leftover.Personal — phân loại hiển thị, KHÔNG đổi checkbox/Xoá
                    0 => L($"Thư mục ({n})", $"Folders ({n})"),
                    1 => L($"Khóa registry ({n})", $"Registry keys ({n})"),
                    _ => L($"Lối tắt ({n})", $"Shortcuts ({n})"),
                },
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 10, 0, 4),
            };
            groups.Children.Add(title);
            if (g.Key < 0)
            {
                var warn = new TextBlock
                {
                    Text = L("Xoá sẽ mất đăng nhập / dữ liệu của bạn trong ứng dụng này.", "Deleting removes your sign-in / data for this app."),
                    FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, -2, 0, 4),
                };
                warn.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                groups.Children.Add(warn);
            }
            foreach (var it in g)
            {
                var cb = new CheckBox { IsChecked = it.Checked, Margin = new Thickness(4, 3, 4, 3), ToolTip = it.Display };
                cb.Content = new TextBlock { Text = it.Display, TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = new FontFamily("Consolas, Segoe UI"), FontSize = 12.5 };
                // The handlers write the choice back into the shared Leftover objects, which Clean
                // later reads.
                cb.Checked += (_, _) => it.Checked = true;
                cb.Unchecked += (_, _) => it.Checked = false;
                groups.Children.Add(cb);
            }
        }
        var border = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2, 8, 8),
            Child = new System.Windows.Controls.ScrollViewer { Content = groups, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        root.Children.Add(border);
        dlg.Content = root;
        // This returns true only if the user confirmed and at least one item is still ticked.
        // Confirming with none ticked counts as keeping all.
        return dlg.ShowDialog() == true && items.Any(i => i.Checked);
    }

    /// <summary>Bản cài trực tiếp (MSI/Inno) khác họ với lệnh gỡ đang có trên máy? Không tìm thấy
    /// lệnh gỡ → false.</summary>
    private static bool InstallerMismatch(AppItem a)
    {
        // Only MSI and Inno Setup direct installers are compared; any other type is never a
        // mismatch.
        if (a.Catalog?.DirectVersion is not { Type: InstallerType.Msi or InstallerType.InnoSetup }) return false;
        var un = AppIconFetcher.FindUninstall(a.InstalledName.Length > 0 ? a.InstalledName : a.Name, a.Catalog?.Name, Pub(a));
        if (un.Length == 0) return false;
        // MSI-ness is read from the uninstall command. "MsiExec.exe /X{…}" counts as MSI, so an
        // Inno direct version against it is a mismatch.
        var isMsi = un.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
        return isMsi != (a.Catalog.DirectVersion.Type == InstallerType.Msi);   // khác họ → không còn là cùng một phần mềm
    }

    private string ExtGroupText(BrowserExt.BrowserExtension e)
        => BrowserExt.BrowserExtLogic.GroupName(ExtGroups, e.Group, false) + " " + BrowserExt.BrowserExtLogic.GroupName(ExtGroups, e.Group, true);

    private bool ExtTextMatch(BrowserExt.BrowserExtension e, string q)
    {
        bool M(string s) => HubSearchLogic.Matches(s, e.Id, e.DisplayName, null, e.Publisher, e.DescriptionVi + " · " + e.DescriptionEn + " · " + ExtGroupText(e));
        // Either a keyword match or an intent hit on the names, descriptions and group text is
        // enough.
        return M(q) || BrowserExt.ExtIntentLogic.IntentHit($"{e.Name} {e.NameEn} {e.DescriptionVi} · {e.DescriptionEn} · {ExtGroupText(e)}", q);
    }

    private int ExtTier(BrowserExt.BrowserExtension e, string q)
    {
        int Tier(string s) => HubSearchLogic.Tier(s, e.Id, e.DisplayName, null, e.Publisher, e.DescriptionVi + " · " + e.DescriptionEn + " · " + ExtGroupText(e));
        // This takes the smallest tier over the raw query and every English term derived from it.
        return BrowserExt.ExtIntentLogic.EnglishTerms(q).Select(Tier).Append(Tier(q)).Min();
    }

    private AiSearch.AiResult? ExtAiResult(string q) => Services.Ai.SemanticSearchService.Instance.Result("hub.browserext", q,
        () => { if (_query.Text.Trim() == q && !IsBrowserExt && !IsUninstall && !IsHistory) Render(); });

    /// <summary>Ứng viên tiện ích: khớp từ khoá hoặc được AI đưa vào, rồi qua bộ lọc ý định.</summary>
    private List<AppItem> ExtCandidates(string q, AiSearch.AiResult? res)
    {
        var o = new List<AppItem>();
        // Extensions carry no install status and an Unknown license. A status or license filter
        // that excludes those hides every extension.
        if (!HubWorkLogic.MatchStatus(_status, false, false) || !HubListLogic.LicenseMatch(LicenseLabel.Unknown, _lic)) return o;
        foreach (var e in ExtCatalog)
        {
            bool txt = ExtTextMatch(e, q);
            // AiOrder returns int.MaxValue when the id is not among the AI hits.
            if (!txt && AiSearch.SemanticRank.AiOrder(res?.Hits, e.Id) == int.MaxValue) continue; // không AI, không từ khoá
            // NaN marks a missing AI score for the intent filter.
            float ai = res != null && res.Scores.TryGetValue(e.Id, out var s) ? s : float.NaN;
            if (!BrowserExt.ExtIntentLogic.Accept(e, q, ai, ExtGroupText(e))) continue;
            // Items are cached per extension id, so the same AppItem is reused across searches.
            // Its card is dropped so it redraws with fresh data.
            if (!_extItems.TryGetValue(e.Id, out var entry)) _extItems[e.Id] = entry = new();
            entry.Ext = e;
            // The prefix keeps extension ids apart from software ids in the blended list.
            entry.Id = "ext:" + e.Id;
            entry.Name = e.DisplayName;
            entry.Card = null;   // thẻ dựng lại ở lần vẽ sau
            o.Add(entry);
        }
        return o;
    }

    /// <summary>Trộn kết quả phần mềm với tiện ích trình duyệt (chỉ ở trang tổng), xếp theo từ khoá
    /// và AI.</summary>
    private List<AppItem> BlendSearch(List<AppItem> software, string q)
    {
        var ai = AiResult(q);
        bool app = _navKey.Length == 0;   // trang tổng (chưa chọn mục nào)
        var extRes = app ? ExtAiResult(q) : null;
        var pool = software.Concat(app ? ExtCandidates(q, extRes) : new List<AppItem>()).ToList();
        // Extensions are matched, ranked and scored on their own index; other items on the app
        // fields and the "hub.catalog" index.
        var scope = new SearchScope { owner = this, q = q, ai = ai, extRes = extRes };
        AiSearch.AiResult? ResOf(AppItem a) => a.Ext != null ? extRes : ai;
        string KeyOf(AppItem a) => a.Ext != null ? a.Ext.Id : AiKey(a);
        bool IsAiOnlyResult(AppItem a) => !scope.Matches(a) && ResOf(a) is { } k && k.Scores.ContainsKey(KeyOf(a));
        // Các kết quả CHỈ do AI đưa vào: đánh dấu để được xếp hạng.
        _aiOnly = new HashSet<AppItem>(pool.Where(IsAiOnlyResult));
        var blended = AiSearch.SemanticRank.Blend(pool,
            scope.Matches,
            scope.Rank,
            a => ResOf(a) is { } k2 && k2.Scores.TryGetValue(KeyOf(a), out var s) ? s : float.NaN,
            a => _aiOnly.Contains(a), ai != null || extRes != null);
        if (app)
        {
            AllWebEnsure(q);
            // Web candidates come after the ranked list, and feature candidates are put in front.
            // The final order is features, ranked results, then web.
            blended.AddRange(WebCandidates(q, blended));
        }
        if (app) blended.InsertRange(0, FeatureCandidates(q));
        // Ít kết quả (1–2 thẻ) trên trang ứng dụng: thêm MỘT thẻ gợi ý tìm trong tất cả.
        if (!app && PageKind(_navKey) == "apps" && blended.Count > 0 && blended.Count < 3) { _suggestAll ??= new() { SuggestAll = true, Id = "*search-all" }; _suggestAll.Name = L("Tìm trong tất cả (gồm tiện ích)", "Search everything (incl. extensions)"); _suggestAll.Card = null; blended.Add(_suggestAll); }
        return blended;
    }

    /// <summary>Hẹn giờ (600 ms) tìm tiện ích trên web cho truy vấn; truy vấn rỗng hoặc đã tắt tìm web → huỷ.</summary>
    private void AllWebEnsure(string q)
    {
        var n = BrowserExt.ExtWebSearchLogic.NormalizeQuery(q);
        // An empty query or web search set to Off cancels any running search, clears the wanted
        // query and stops the pending tick.
        if (n is null || ExtWebConfig.Mode == BrowserExt.ExtSearchMode.Off) { _allWebCts?.Cancel(); _allWebWant = null; _allWebTimer?.Stop(); return; }
        // Only a changed normalized query restarts the timer. Repeated renders for the same query
        // therefore never push the web search further back.
        if (n == _allWebWant) return;
        _allWebWant = n;
        if (_allWebTimer == null)
        {
            _allWebTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
            // The timer stops itself on its first tick, so each restart gives at most one web
            // search, started without awaiting.
            _allWebTimer.Tick += (_, _) => { _allWebTimer.Stop(); _ = AllWebSearchAsync(); };
        }
        // Stop then Start restarts the 600 ms wait. With keystrokes 200 ms apart, the search runs
        // once, 600 ms after the last one.
        _allWebTimer.Stop();
        _allWebTimer.Start();
    }
}
