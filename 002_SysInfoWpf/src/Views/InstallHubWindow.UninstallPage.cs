/*
 * Shows the Uninstall page of the install hub. Installed apps are read from registry entries, the
 * bloatware scan and Store packages on a background thread, with install dates, flags and badges
 * worked out along the way. The results are turned into selectable cards, each drawn as a row, and
 * the bottom bar's single action button is painted. LoadUninstallAsync fills _unApps and
 * _unPrefetch and calls SetUnItems, which rebuilds _unItemOf (app to card) and hands a sorted list
 * to _unWiz. _unLoadingNow is set at the start of a load and cleared only in the UI-thread
 * callback, so a second load cannot start while one is running.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Views;

// Cách 2 — phần Uninstall (gộp từ UninstallWizard): tải danh sách, dựng thẻ + filter, render.
internal sealed partial class InstallHubWindow
{
    private void RenderUninstallPage()
    {
        _pageTitle.Text = PageTitle(L("Gỡ cài đặt", "Uninstall"));
        _pageSub.Text = L("Gỡ sạch phần mềm: chạy trình gỡ, tìm phần còn sót, bạn chọn xoá (có Hoàn tác).",
            "Remove apps cleanly: runs the uninstaller, finds leftovers, you choose what to delete (with Undo).");
        // The grid is cleared and the current query is pushed into the wizard before painting, so
        // the painted list matches the search box; when _unWiz is null the search step is skipped.
        ClearGrid();
        _unWiz?.SetSearch(_query.Text);
        PaintUninstall();
        RenderStates();
    }
    #region Dữ liệu — đọc registry (trên luồng nền)

    /// <summary>Đọc TẤT CẢ app đã cài: các entry registry + gói UWP/Store + bloatware (hiển thị như nhau).</summary>
    private static (List<InstalledApp> other, Dictionary<string, DateTime> prefetch) LoadInstalledApps()
    {
        var entries = UninstallEngine.ListAll();
        // Nguồn bloat: BloatwareService. Gọi đồng bộ trên luồng nền.
        List<BloatwareItem> bloat;
        // Blocking on the async scan is acceptable only because this method runs on a background
        // thread; a failed scan is logged and treated as an empty list, so registry apps still
        // load.
        try { bloat = Services.BloatwareService.ScanBloatwareAsync(null, forceRefresh: true).GetAwaiter().GetResult() ?? new(); }
        catch (Exception ex) { Diag.Log("Uninstall", "Warn", "scan bloat", ex); bloat = new(); }
        // Bloat không phải gói Appx, tra theo tên đã chuẩn hoá.
        var ctOf = bloat.Where(b => !b.IsAppx)
            .GroupBy(b => ToolsSearchCore.Normalize(b.Name)).ToDictionary(g => g.Key, g => g.First());
        var prefetch = UninstallEngine.PrefetchIndex();
        // The set is built from every entry's uninstall command and is later checked against each
        // entry's executable part to set SharedUninstaller.
        var sharedExes = UninstallLogic.SharedUninstallers(entries.Select(x => x.Uninstall));
        // Lịch sử cài đặt làm nguồn ngày cài dự phòng. Ưu tiên InstallDate → history → folder → key.
        List<(string Name, string Id, DateTime When)> history;
        try
        {
            // Only completed install or reinstall jobs count as history, with null names and ids
            // turned into empty strings; if loading fails, history is simply empty.
            history = InstallJobStore.Load(InstallJobStore.DefaultPath).Jobs
                .Where(j => j.State == JobState.Done && (j.Action is "install" or "reinstall"))
                .Select(j => (j.Name ?? "", j.WingetId ?? "", j.UpdatedUtc)).ToList();
        }
        catch (Exception ex) { Diag.Silent("Uninstall.history", ex); history = new(); }
        // Elevation is read once here and reused for every entry.
        bool eleVal = ElevationService.IsElevated;
        var now = DateTime.Now;
        var other = new List<InstalledApp>();
        foreach (var e in entries)
        {
            // b stays null when no non-Appx bloat item has the same normalized name, which makes
            // Bloat false for that app.
            ctOf.TryGetValue(ToolsSearchCore.Normalize(e.Name), out var b);
            // App hệ thống: SystemComponent/ParentKey/ReleaseType (UninstallLogic.IsSystem) hoặc NoRemove.
            bool sys = UninstallLogic.IsSystem(e.Name, e.SystemComponent, e.ParentKey, e.ReleaseType) || e.NoRemove;
            // Casting SizeKb to long before multiplying keeps the product in long, so 3,000,000 KB
            // becomes 3,072,000,000 bytes. InstallDate takes the parsed registry value first and
            // only falls back to InstallDateOf (history, folder creation time, key write time,
            // now) when parsing gives null. Broken is never set for system or NoRemove entries.
            var app = new InstalledApp
            {
                Name = e.Name, Publisher = e.Publisher, Version = e.Version, InstallDir = e.Location,
                KeyName = e.KeyName, UninstallCmd = e.Uninstall, QuietCmd = e.Quiet,
                SizeBytes = (long)e.SizeKb * 1024,
                InstallDate = UninstallLogic.ParseDate(e.InstallDate)
                    ?? UninstallLogic.InstallDateOf(e.InstallDate,
                        UninstallLogic.HistoryDate(e.Name, history, UninstallEngine.CleanName),
                        UninstallEngine.FolderCreated(e), e.KeyWritten, now),
                SystemComp = sys, Runtime = UninstallLogic.IsRuntime(e.Name), NoRemove = e.NoRemove,
                Bloat = b != null,
                // Nổi bật CHỈ với bloat Recommended.
                BloatRecommended = b?.Safety == BloatwareSafety.Recommended,
                Bloatware = b,
                Silent = UninstallLogic.ShowSilent(
                    UninstallLogic.KnownSilent(e.Uninstall, e.Quiet, e.KeyName),
                    UninstallEngine.IsMsi(e), e.Hive == Microsoft.Win32.RegistryHive.LocalMachine, eleVal),
                // Trình gỡ bị XOÁ (không còn trên đĩa) ⇒ đỏ + "Trình gỡ hỏng".
                Broken = !e.NoRemove && !sys && UninstallLogic.IsBroken(e.Uninstall, p => File.Exists(p)),
                Exe = UninstallLogic.ExeFromIcon(e.DisplayIcon),
                Entry = e,
                SharedUninstaller = sharedExes.Contains(UninstallLogic.ExePart(e.Uninstall)),
            };
            // LastUsed needs both the executable taken from the icon path and the prefetch index,
            // so it is set after the object is built.
            app.LastUsed = UninstallLogic.LastUsed(app.Exe, prefetch);
            other.Add(app);
        }
        // UnMarkAv runs over the whole registry list once every entry has been built.
        UnMarkAv(other);
        // The Store list comes from UnStoreApps when that returns non-null. Otherwise it is built
        // from Appx bloat items, skipping provisioned-only packages, and Bloat is true unless the
        // category is Other. When the folder is missing or empty, InstallDate stays null.
        var store = UnStoreApps(bloat) ?? bloat
            .Where(b => b.IsAppx && !b.ProvisionedOnly)
            .Select(b => new InstalledApp
            {
                Name = b.Name ?? "", Publisher = b.Publisher ?? "", Version = b.Version ?? "",
                InstallDir = b.InstallLocation ?? "", KeyName = b.PackageFullName ?? "",
                Store = true, Silent = true, Bloat = b.Category != BloatwareCategory.Other,
                // Chỉ bloat Recommended mới được nổi bật.
                BloatRecommended = b.Safety == BloatwareSafety.Recommended,
                InstallDate = Directory.Exists(b.InstallLocation ?? "")
                    ? Directory.GetCreationTime(b.InstallLocation) : null,
                Bloatware = b, Icon = b.AppIcon,
            }).ToList();
        UnFixStoreBloat(store, history);
        // The prefetch index is returned along with the merged list so the UI thread can keep it
        // in _unPrefetch.
        return (UninstallLogic.Merge(other, store), prefetch);
    }
    #endregion
    #region Cột trái
    private async Task LoadUninstallAsync()
    {
        // This guard drops overlapping loads.
        if (_unLoadingNow) return;
        _unLoadingNow = true;
        if (_unWiz is { } w) { w.Cards.Scroll.Visibility = Visibility.Collapsed;
            w.Cards.ShowEmpty(true, L("Đang đọc danh sách phần mềm đã cài (registry + gói Microsoft Store)…",
                "Reading installed apps (registry + Microsoft Store packages)…")); }
        PaintUnInfo();
        // The delegate is copied to a local before Task.Run; when it is null the built-in registry
        // and Store reader is used.
        var load = UninstallLoad;
        // Exceptions are caught inside the task and returned in the tuple, so the await never
        // throws. On failure the tuple carries an empty list and a null prefetch index.
        var res = await Task.Run(() => { try { return (load != null ? load() : LoadInstalledApps(), (Exception?)null); }
            catch (Exception ex) { return ((new List<InstalledApp>(), (Dictionary<string, DateTime>?)null), (Exception?)ex); } });
        // If the dispatcher is shutting down, no UI update is attempted.
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.Invoke(() => {
            _unLoadingNow = false;
            // On error the app list is cleared, the loading overlay is hidden and an error dialog
            // is shown; _unPrefetch keeps its previous value.
            if (res.Item2 != null) { _unApps.Clear(); if (_unWiz != null) _unWiz.Cards.ShowEmpty(false, ""); AppDialog.Show(this,
                    L("Không đọc được danh sách: ", "Couldn't read the list: ") + res.Item2!.Message, L("Gỡ cài đặt", "Uninstall"), MessageBoxButton.OK, MessageBoxImage.Error); PaintUnInfo(); return; }
            var (apps, prefetch) = res.Item1;
            // The existing list is refilled in place rather than replaced before the cards are
            // rebuilt.
            _unApps.Clear(); _unApps.AddRange(apps); _unPrefetch = prefetch; SetUnItems(); PaintUnInfo();
        });
    }
    /// <summary>Dựng lại danh sách 1 lần/lần tải (mục chọn không đổi qua lọc). Icon tải nền.</summary>
    private void SetUnItems()
    {
        if (_unWiz == null) return;
        // Ids that were ticked are captured before _unItemOf is cleared, so a ticked app stays
        // ticked after a reload as long as it gets the same id.
        var prev = new HashSet<string>(_unItemOf.Values.Where(i => i.Selected).Select(i => i.Id), StringComparer.Ordinal);
        _unItemOf.Clear();
        // Id riêng mỗi thẻ (key gỡ có thể trùng giữa các AUMID) — để Chi tiết mở đúng app.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in _unApps)
        {
            var id = a.Key;
            // The first app with a given Key keeps it and later ones get "#2", "#3" and so on;
            // three apps keyed "X" become "X", "X#2" and "X#3", in _unApps order.
            for (int n = 2; !used.Add(id); n++) id = a.Key + "#" + n;
            // Apps marked NoRemove are never selected, even if they were before.
            a.Selected = !a.NoRemove && prev.Contains(id);   // "Gỡ sạch N" đếm mọi app đã tick
            _unItemOf[a] = new PickCardItem { Id = id, Title = a.Name, Sub = UnSub(a), Badge = UnBadge(a), BadgeTone = UnTone(a),
                Icon = a.Icon as ImageSource, Enabled = !a.NoRemove, Selected = a.Selected, Tag = a };
        }
        // _unShownSig records the filter, system-toggle and query state this list was built for.
        _unWiz.SetItems(UnSorted()); _unShownSig = UnSig();
        UnLoadIconsAsync(_unApps);
    }
    private string UnSig() => $"{_unFilter}|{_unShowSys}|{_query.Text.Trim()}";
    /// <summary>Thứ tự hiển thị = <see cref="UninstallLogic.Apply"/> (sort theo <c>_unSortBy</c>).</summary>
    private List<PickCardItem> UnSorted() => UninstallLogic.Apply(_unApps, UninstallFilter.All, "", true, _unSortBy, DateTime.Now, UnPrefetchOk)
        .Select(a => _unItemOf[a]).ToList();
    /// <summary>Phụ đề hàng: Version + ngày cài; Publisher chỉ khi không có cả hai.</summary>
    private string UnSub(InstalledApp a)
    {
        var bits = new List<string>();
        if (a.Version.Length > 0) bits.Add(L("Bản " + a.Version, "Version " + a.Version));
        // The invariant culture keeps the dd/MM/yyyy pattern with slashes whatever the user's
        // culture. A Version of "1.2" with no date gives "Version 1.2"; the publisher is used only
        // when both version and date are missing.
        if (a.InstallDate is DateTime d) bits.Add(L("Cài ngày " + d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), "Installed " + d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)));
        if (bits.Count == 0 && a.Publisher.Length > 0) bits.Add(a.Publisher);
        return string.Join(" · ", bits);
    }
    private string UnBadge(InstalledApp a)
    {
        // The first matching case wins, so NoRemove beats Broken, Broken beats Antivirus, and so
        // on; "Silent" appears only on otherwise plain apps. An empty string means UnRow draws no
        // badge.
        if (a.NoRemove) return L("Không gỡ được", "Cannot be removed");
        // Trình gỡ bị mất → huy hiệu "Trình gỡ hỏng".
        if (a.Broken) return L("Trình gỡ hỏng", "Uninstaller missing");
        if (a.Av) return L("Diệt virus", "Antivirus");
        if (a.Runtime) return L("Thư viện dùng chung", "Shared runtime");
        // Bloat Recommended: "Nên gỡ"; Caution: "Cân nhắc"; còn lại: "Cài sẵn".
        if (a.Bloat)
            return a.BloatRecommended ? L("Nên gỡ", "Remove")
                : a.Bloatware is BloatwareItem { Safety: BloatwareSafety.Caution } ? L("Cân nhắc", "Consider") : L("Cài sẵn", "Preinstalled");
        if (a.SystemComp) return L("Hệ thống", "System");
        if (a.Store) return "Store";
        return a.Silent ? L("Gỡ im lặng", "Silent") : "";
    }
    /// <summary>Tông huy hiệu: NoRemove/Broken đỏ, bloat Recommended/Caution cảnh báo.</summary>
    private static string UnTone(InstalledApp a) => a.NoRemove || a.Broken ? "err" : a.Runtime || !a.Bloat || (!a.BloatRecommended && a.Bloatware is not BloatwareItem { Safety: BloatwareSafety.Caution }) ? "" : "warn";
    #endregion
    #region Thẻ & dòng thao tác
    private PickCard UnRow(PickCardItem it)
    {
        // Tag is always the InstalledApp that SetUnItems attached to the card.
        var a = (InstalledApp)it.Tag!;
        var g = new Grid();
        // The five columns are checkbox, icon, text (filling the remaining width), badge and size.
        foreach (var w in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        var card = new PickCard { Child = g, Pad = new Thickness(16, 12, 18, 12), ToolTip = it.Title };
        var box = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        box.SetResourceReference(Border.BorderBrushProperty, "HubPillBorderBrush");
        box.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        var tick = card.MakeTick();
        Grid.SetRowSpan(tick, 1); Grid.SetColumnSpan(tick, 1); tick.HorizontalAlignment = HorizontalAlignment.Left; tick.VerticalAlignment = VerticalAlignment.Center;
        // The box and the tick share column 0, and the tick is added second so it draws on top of
        // the box.
        g.Children.Add(box); g.Children.Add(tick);
        // Icon 40px.
        var icon = UnIcon(a, 40);
        Grid.SetColumn(icon, 1); g.Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock { Text = it.Title, FontSize = 14.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (it.Sub.Length > 0) text.Children.Add(Muted(new TextBlock { Text = it.Sub, FontSize = 13, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis }));
        Grid.SetColumn(text, 2); g.Children.Add(text);
        if (it.Badge.Length > 0)
        {
            // "warn" and "err" map to their brush resource keys; any other tone, including an
            // empty one, uses the neutral pill brushes.
            var (bg, fg) = it.BadgeTone switch { "warn" => ("WarnBgBrush", "WarnBrush"), "err" => ("ErrBgBrush", "ErrBrush"), _ => ("HubPillNeutralBg", "HubPillNeutralFg") };
            var badge = WizardLook.Pill(it.Badge, bg, fg, null); badge.Margin = new Thickness(0, 0, 14, 0);
            Grid.SetColumn(badge, 3); g.Children.Add(badge);
        }
        // A size of zero or less leaves the auto-width size column empty.
        if (a.SizeBytes > 0)
        {
            var sz = new TextBlock { Text = Size(a.SizeBytes), FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, MinWidth = 64, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(sz, 4); g.Children.Add(sz);
        }
        // The automation name and help text let screen readers announce the card by title and
        // subtitle.
        System.Windows.Automation.AutomationProperties.SetName(card, it.Title);
        if (it.Sub.Length > 0) System.Windows.Automation.AutomationProperties.SetHelpText(card, it.Sub);
        return card;
    }
    #endregion
    #region Thanh dưới cùng = 1 nút Hero
    private void PaintUnBar(IReadOnlyList<PickCardItem> picked)
    {
        // While a run is in progress the button uses the main style; otherwise it uses the danger
        // style.
        _unWiz.Bar.Primary.SetResourceReference(StyleProperty, _unWiz.IsRunning ? "HubBtnMain" : "HubBtnDangerMain");
        int n = picked.Count;
        // Glyph "uninstall" (E74D) chỉ khi có app được chọn và không đang chạy.
        ActionGlyph.Set(_unWiz.Bar.Primary, n > 0 && !_unWiz.IsRunning ? "\uE74D" : null);
        // With nothing picked, or while running, the count text and button caption are left
        // untouched.
        if (n == 0 || _unWiz.IsRunning) return;
        // Negative sizes count as zero. If the total is still zero, the count text is not changed.
        // In English, n = 1 gives "Clean uninstall 1 app" and n = 3 gives "Clean uninstall 3
        // apps".
        long sel = picked.Sum(p => Math.Max(0L, ((InstalledApp)p.Tag!).SizeBytes));
        if (sel > 0) _unWiz.Bar.CountText.Text = L($"Đã chọn {n} · Giải phóng ≈ {Size(sel)}", $"{n} selected · Frees ≈ {Size(sel)}");
        ((ContentControl)_unWiz.Bar.Primary).Content = L($"Gỡ sạch {n} ứng dụng", n == 1 ? "Clean uninstall 1 app" : $"Clean uninstall {n} apps");
    }
    #endregion
}
