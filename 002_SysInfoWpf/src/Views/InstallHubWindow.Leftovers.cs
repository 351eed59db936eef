/*
 * Runs the leftover-cleanup panel that appears after an uninstall in the hub window, and records
 * uninstall results in job history. BuildLeftoverBox lays out a collapsed box around shared
 * controls, and PaintLeftovers fills it from _unLeft: scan-level chips, then one tri-state
 * checkbox per app with its items grouped by kind and personal data listed last. PaintLeftovers
 * registers one closure per app in _unLeftSync, and SyncLeftoverHeads replays these closures to
 * refresh counts, head ticks and button states without rebuilding the list. Changing the level
 * rescans each group with UnScanAll on the thread pool, and Delete runs UnClean per group and then
 * keeps only the items that failed. Both async paths set _unBusy and call PaintUnRun before their
 * work and clear them afterwards, so the controls stay disabled while a scan or delete is running.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.Wizard;
using SysInfoWpf.ViewModels;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Records one uninstall outcome by upserting it into _jobs and then passing it to SaveJobs;
    /// any exception from either step is logged as a warning and not rethrown.
    /// </summary>
    private void SaveUninstallJob(InstalledApp a, bool ok, string vi, string en)
    {
        try
        {
            // A null app version is stored as an empty string; ok chooses between the Done and
            // Failed states.
            var job = new InstallJob
            {
                Name = a.Name,
                Action = "uninstall",
                FromVersion = a.Version ?? "",
                Source = "hub",
                State = ok ? JobState.Done : JobState.Failed,
                MessageVi = vi,
                MessageEn = en
            };
            _jobs.Upsert(job);
            SaveJobs(new[] { job });
        }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Warn", "history", ex);
        }
    }

    /// <summary>
    /// Places the shared fields _unLeftHead, _unLevelChips and _unLeftList into a layout, so later
    /// paint calls only change their contents; the returned Border starts Collapsed.
    /// </summary>
    private Border BuildLeftoverBox()
    {
        var box = new System.Windows.Controls.DockPanel();
        _unLeftHead.FontSize = 15;
        _unLeftHead.FontWeight = FontWeights.SemiBold;
        _unLeftHead.TextWrapping = TextWrapping.Wrap;
        var explain = Muted(new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Text = L("Chỉ mục chắc chắn thuộc phần mềm được tích sẵn. Thư mục / lối tắt vào Thùng rác; " +
                     "registry, dịch vụ, tác vụ được sao lưu trước để Hoàn tác. Tệp đang bị khoá sẽ xoá khi khởi động lại.",
                "Only items that surely belong to the app are pre-ticked. Folders / shortcuts go to the Recycle Bin; " +
                "registry, services and tasks are backed up first for Undo. Locked files are deleted on restart.")
        });
        var head = new StackPanel();
        head.Children.Add(_unLeftHead);
        head.Children.Add(explain);
        head.Children.Add(_unLevelChips);
        System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        box.Children.Add(head);
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // Keep all only empties _unLeft, so nothing is deleted, and then redraws through
        // PaintUnRun.
        _unLeftKeep = SoftBtn(L("Giữ lại hết", "Keep all"), null, () => { _unLeft.Clear(); PaintUnRun(); });
        _unLeftDel = new WpfButton { Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0) };
        _unLeftDel.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnMain");
        // The task is not awaited; DeleteLeftoversAsync checks _unBusy itself, so extra clicks
        // during a run return at once.
        _unLeftDel.Click += (_, __) => _ = DeleteLeftoversAsync();
        actions.Children.Add(_unLeftKeep);
        actions.Children.Add(_unLeftDel);
        System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
        box.Children.Add(actions);
        var scroll = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4, 10, 8),
            MaxHeight = 420,
            Child = new ScrollViewer
            {
                Content = _unLeftList,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };
        scroll.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        scroll.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // Added after the top and bottom docked panels, so the list takes the remaining space, up
        // to its 420 MaxHeight.
        box.Children.Add(scroll);
        return new Border { Child = box, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
    }

    /// <summary>
    /// Recomputes the totals from _unLeft; e.g. two apps with 3 and 2 items, 4 of them ticked, give
    /// "5 items in 2 apps" and "Delete 4 selected".
    /// </summary>
    private void SyncLeftoverHeads()
    {
        var total = _unLeft.Sum(x => x.Items.Count);
        var ticked = _unLeft.Sum(x => x.Items.Count(i => i.Checked));
        _unLeftHead.Text = L($"Tàn dư sau khi gỡ: {total} mục ở {_unLeft.Count} phần mềm",
            $"Leftovers after uninstall: {total} items in {_unLeft.Count} apps");
        _unLeftDel.Content = L($"Xoá {ticked} mục đã chọn", $"Delete {ticked} selected");
        // Delete stays disabled when nothing is ticked or a scan or delete is running.
        _unLeftDel.IsEnabled = ticked > 0 && !_unBusy;
        _unLeftKeep.IsEnabled = !_unBusy;
        _unLeftList.IsEnabled = !_unBusy;
        // Replays the per-app closures so each app's head checkbox and count follow the new ticks.
        foreach (var sync in _unLeftSync)
        {
            sync();
        }
    }

    private void PaintLeftovers()
    {
        // Cleared first, because the whole list is rebuilt and closures bound to the old controls
        // must not run again.
        _unLeftSync.Clear();
        _unLevelChips.Children.Clear();
        _unLevelChips.Children.Add(Muted(new TextBlock
        {
            Text = L("Mức quét:", "Scan mode:"),
            FontSize = 12.5,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        }));
        foreach (var (key, vi, en, tipVi, tipEn) in LevelDefs)
        {
            // Copied per iteration so each chip's click handler compares against its own level
            // key.
            var k = key;
            var chip = FilterChip(L(vi, en), _unLevel == k, () =>
            {
                // Clicking the level that is already active, or clicking while busy, does nothing;
                // otherwise the level is stored and a rescan starts.
                if (_unLevel == k || _unBusy)
                {
                    return;
                }
                _unLevel = k;
                _ = RescanLeftoversAsync();
            }, true);
            chip.ToolTip = L(tipVi, tipEn);
            _unLevelChips.Children.Add(chip);
        }
        _unLeftList.Children.Clear();
        foreach (var grp in _unLeft)
        {
            // App = checkbox (tick all / untick all) + icon + name
            var appHead = new System.Windows.Controls.CheckBox { Margin = new Thickness(0, 10, 0, 4) };
            var appLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            appLine.Children.Add(UnIcon(grp.App, 22));
            appLine.Children.Add(new TextBlock
            {
                Text = grp.App.Name + (grp.Force ? L(" · ép gỡ", " · forced") : ""),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            var headCount = Muted(new TextBlock { FontSize = 12.5, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            appLine.Children.Add(headCount);
            appHead.Content = appLine;
            // keep this head in sync when an item or another tick changes.
            _unLeftSync.Add(() =>
            {
                // Three states: all items ticked gives true, some ticked gives null
                // (indeterminate), none gives false; an app with no items shows as ticked, because
                // All is true on an empty list.
                appHead.IsChecked = grp.Items.All(i => i.Checked) ? true
                    : grp.Items.Any(i => i.Checked) ? null : false;
                // Shows ticked versus total, e.g. "  2/5".
                headCount.Text = "  " + grp.Items.Count(i => i.Checked) + "/" + grp.Items.Count;
            });
            appHead.Click += (_, __) =>
            {
                // mixed → clicking tries to tick everything; then toggle through; personal data is always unticked
                bool tick = grp.Items.Where(i => !i.Personal).Any(i => !i.Checked);
                // Example: two non-personal items both ticked plus one personal gives tick false,
                // so all three are unticked; if any non-personal item is unticked, the
                // non-personal items are ticked and the personal one stays unticked.
                foreach (var it in grp.Items) { it.Checked = tick && !it.Personal; }
                // A full repaint follows, rather than a sync, because the item checkboxes read
                // their state only when they are built.
                PaintLeftovers();
            };
            _unLeftList.Children.Add(appHead);

            // items grouped by what they are: registry · services · tasks · folders… · personal kept separate
            var groups = grp.Items.Where(i => !i.Personal)
                .GroupBy(i => i.Kind).OrderBy(g => g.Key)
                .Select(g => (personal: false, items: g.ToList(), kind: g.Key)).ToList();
            // Personal items form one group after the kind groups, which are ordered by
            // LeftoverKind value; the personal branch below does not read the kind in the tuple.
            var personal = grp.Items.Where(i => i.Personal).ToList();
            if (personal.Count > 0)
            {
                groups.Add((true, personal, LeftoverKind.Folder));
            }
            foreach (var (isPersonal, items, kind) in groups)
            {
                if (isPersonal)
                {
                    _unLeftList.Children.Add(new TextBlock
                    {
                        Text = L($"Dữ liệu cá nhân ({items.Count})", $"Personal data ({items.Count})"),
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(26, 8, 0, 0)
                    });
                    var warn = new TextBlock
                    {
                        Text = L("Xoá sẽ mất đăng nhập / dữ liệu của bạn trong ứng dụng này.",
                                 "Deleting removes your sign-in / data for this app."),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(26, 0, 0, 2)
                    };
                    warn.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                    _unLeftList.Children.Add(warn);
                }
                else
                {
                    // Maps the kind to DeepKind by name; a name with no match falls back to the
                    // Folder label. The heading is the tally line of the group ("3 folders").
                    var (kindVi, kindEn) = DeepTally.Of(Enumerable.Repeat(Enum.TryParse<DeepKind>(kind.ToString(), out var dk) ? dk : DeepKind.Folder, items.Count)).Text();
                    var kindKey = L(kindVi, kindEn);
                    _unLeftList.Children.Add(Muted(new TextBlock
                    {
                        Text = kindKey,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(26, 6, 0, 2)
                    }));
                }
                foreach (var it in items)
                {
                    var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    // Items that surely belong to the app are shown in bold.
                    content.Children.Add(new TextBlock
                    {
                        Text = it.Display,
                        FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"),
                        FontSize = 12.5,
                        FontWeight = it.Sure ? FontWeights.Bold : FontWeights.Normal,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 640
                    });
                    // Unsure, non-personal items get a warning pill: "used by another app" when
                    // the DeepItem lists other apps in SharedWith, otherwise "unsure — review".
                    if (!it.Sure && !it.Personal)
                    {
                        var reason = it.Deep is DeepItem sd && sd.SharedWith.Length > 0
                            ? L("phần mềm khác còn dùng", "used by another app") : L("chưa chắc — kiểm tra", "unsure — review");
                        var pill = StatusPill(reason, ("WarnBrush", "WarnBgBrush"));
                        pill.Margin = new Thickness(8, 0, 0, 0);
                        pill.Padding = new Thickness(8, 1, 8, 2);
                        content.Children.Add(pill);
                    }
                    // The tooltip shows the reason from DeepText.Why in the current language,
                    // followed by the path on a new line; items without a DeepItem show only the
                    // path.
                    var why = it.Deep is DeepItem d ? L(DeepText.Why(d).Item1, DeepText.Why(d).Item2) + "\n" + it.Display : it.Display;
                    var cb = new System.Windows.Controls.CheckBox
                    {
                        IsChecked = it.Checked,
                        Margin = new Thickness(40, 2, 4, 2),
                        ToolTip = why,
                        Content = content
                    };
                    // The handlers are attached after IsChecked is set in the initializer, so
                    // building the list does not fire them; later ticks write back to the Leftover
                    // and refresh the heads without a rebuild.
                    cb.Checked += (_, __) => { it.Checked = true; SyncLeftoverHeads(); };
                    cb.Unchecked += (_, __) => { it.Checked = false; SyncLeftoverHeads(); };
                    _unLeftList.Children.Add(cb);
                }
            }
        }
        // Runs once all closures are registered, to fill in the heading, the counts and the button
        // states.
        SyncLeftoverHeads();
    }

    /// <summary>Re-find leftovers after changing the scan level (off the UI thread).</summary>
    private async Task RescanLeftoversAsync()
    {
        // Set before the first await, so the chips and buttons are already disabled while the scan
        // runs.
        _unBusy = true;
        PaintUnRun();
        try
        {
            foreach (var grp in _unLeft)
            {
                // Groups without a registry entry cannot be rescanned and keep their current
                // items.
                if (grp.Entry == null)
                {
                    continue;
                }
                // A forced uninstall whose cleaned name fails ForceNameOk is held to the Safe
                // level, whatever level is selected.
                var lev = grp.Force && !LeftoverRules.ForceNameOk(UninstallEngine.CleanName(grp.Entry.Name))
                    ? LeftoverLevel.Safe : _unLevel;
                var app = grp.App;
                var entry = grp.Entry;
                var dir = grp.Dir!;
                // Copied into a list on the UI thread before it is handed to the thread pool;
                // folder entries are left out.
                var relSnap = grp.Related.Where(r => r.Kind != RelatedKind.Folder).ToList();
                // Each group is scanned in turn; its items are replaced only after its own scan
                // completes.
                var fresh = await Task.Run(() => UnScanAll(app, entry, dir, lev, relSnap));
                grp.Items = fresh;
            }
        }
        catch (Exception ex)
        {
            // An exception stops the loop, so groups already rescanned keep their new items and
            // the rest keep their old ones.
            Diag.Log("Uninstall", "Warn", "rescan", ex);
        }
        finally
        {
            _unBusy = false;
            PaintUnRun();
        }
    }

    private async Task DeleteLeftoversAsync()
    {
        // Guards against running twice, e.g. from a second click before the first run finishes.
        if (_unBusy)
        {
            return;
        }
        _unBusy = true;
        PaintUnRun();
        int ok = 0, bad = 0;
        bool reboot = false;
        // Tally leftovers per app so each one's own status line can report its
        // real outcome (removed / locked-on-disk / needs restart / nothing found).
        DeepTally total = default;
        try
        {
            // Iterates over a copy, because groups are removed from _unLeft inside the loop.
            foreach (var g0 in _unLeft.ToList())
            {
                var g = g0;
                // UnClean runs on the thread pool and returns a per-kind tally of removed items,
                // the items that failed, the backup folders it made, and whether a restart is
                // needed.
                var (tally, failed, backups, req) = await Task.Run(() => UnClean(g.Items, g.App.Name));
                var done = tally.Total;
                var fail = failed.Count;
                ok += done;
                bad += fail;
                reboot = reboot || req;
                total = total.Add(tally);
                foreach (var b in backups)
                {
                    // Only backup folders that exist are kept, and a path already listed, ignoring
                    // case, is not added again.
                    if (Directory.Exists(b) && !_unBackups.Contains(b, StringComparer.OrdinalIgnoreCase))
                    {
                        _unBackups.Add(b);
                    }
                }
                var (viSummary, enSummary) = tally.Text();
                // The wizard row, if present, is marked Done; e.g. with no failures "Removed
                // cleanly · " plus the lowercased tally, and with 2 failures "Removed · 2
                // leftovers could not be deleted".
                _unWiz.Run.Row(g.ItemId)?.Apply(new WizardItemState(g.ItemId, WizardItemKind.Done,
                    fail == 0 ? L("Đã gỡ sạch · " + viSummary.ToLowerInvariant(), "Removed cleanly · " + enSummary.ToLowerInvariant())
                              : L($"Đã gỡ · {fail} mục tàn dư không xoá được", $"Removed · {fail} leftovers could not be deleted"), ""));
                // keep only what failed, so a retry targets it
                var failSet = new HashSet<Leftover>(failed);
                // Only items that were ticked and failed remain, so unticked items also leave the
                // list; a group left with no items is dropped.
                g.Items = g.Items.Where(i => i.Checked && failSet.Contains(i)).ToList();
                if (g.Items.Count == 0)
                {
                    _unLeft.Remove(g);
                }
            }
            // Combines the tally of every group with the failure count and a restart note; e.g.
            // bad=3 and reboot give "; 3 could not be deleted … still listed below. Restart the PC
            // to finish deleting locked files."
            var (vi, en) = total.Text();
            _unStatus.Text = L(vi + (bad > 0 ? $"; {bad} mục không xoá được (đang dùng hoặc thiếu quyền) — còn trong bảng bên dưới" : "") +
                               (reboot ? ". Cần khởi động lại máy để xoá nốt tệp đang bị khoá." : "."),
                en + (bad > 0 ? $"; {bad} could not be deleted (in use or no permission) — still listed below" : "") +
                     (reboot ? ". Restart the PC to finish deleting locked files." : "."));
        }
        catch (Exception ex)
        {
            // Groups processed before the error keep their updated items and wizard rows; the rest
            // are left unchanged.
            Diag.Log("Uninstall", "Error", "clean", ex);
            _unStatus.Text = L("Xoá tàn dư dừng giữa chừng do lỗi ngoài dự kiến — chi tiết đã ghi vào nhật ký chẩn đoán.",
                "Deleting leftovers stopped due to an unexpected error — details were written to the diagnostic log.");
        }
        finally
        {
            _unBusy = false;
            PaintUnRun();
            // Reloads the installed list only when at least one item was removed and the wizard is
            // not running; neither call is awaited.
            if (ok > 0 && !_unWiz.IsRunning)
            {
                LoadUninstallAsync();
                RefreshAfterUninstallAsync();
            }
        }
    }
}
