using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.History;

namespace SysInfoWpf.Views;

// Small pieces of the hub's cards and queue rows that no other part defines: the card wiring,
// the flat row buttons, the "open app" button and its launch target, and the row actions.
internal sealed partial class InstallHubWindow : Window
{
    /// <summary>Card behaviour: a click (not on one of its buttons) or Space/Enter toggles the pick;
    /// the toggle pattern reads the same state for screen readers.</summary>
    private Border WireCard(AppItem a, PickCard card)
    {
        card.IsOn = () => a.Selected;
        card.CanToggle = () => a.Selectable;
        card.Toggle = () => ToggleSelect(a);
        card.Focusable = true;
        card.Cursor = Cursors.Hand;
        AutomationProperties.SetName(card, a.Name);
        card.MouseLeftButtonUp += (_, e) =>
        {
            if (InsideButton(e.OriginalSource)) return;
            if (a.Selectable) ToggleSelect(a);
            else { ShowDetail(a); SetDockOpen(true); }
        };
        card.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Space or Key.Enter) || !a.Selectable) return;
            ToggleSelect(a);
            e.Handled = true;
        };
        // Right-click menu (pick, details, uninstall, update policy, website) and the focus frame.
        // The empty menu lets WPF open one; CardMenu replaces it on every open.
        var h = new CardHandlers { app = a, owner = this, card = card };
        card.ContextMenu = new ContextMenu();
        card.ContextMenuOpening += h.OnContextMenuOpening;
        card.GotKeyboardFocus += h.OnGotFocus;
        card.LostKeyboardFocus += h.OnLostFocus;
        return card;
    }

    /// <summary>A plain text button of the queue rows (accent: the soft accent style).</summary>
    private static Button FlatButton(string text, string? tip, string autoName, bool accent, Action click)
    {
        var b = new Button { Content = text, ToolTip = tip, Padding = new Thickness(10, 3, 10, 4), FontSize = 12.5 };
        b.SetResourceReference(StyleProperty, accent ? "HubBtnSoft" : "BtnSoft");
        AutomationProperties.SetName(b, autoName);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A footer button of the extension page.</summary>
    private static Button Btn(string text, string autoName, string tip, string style)
    {
        var b = new Button { Content = text, ToolTip = tip, Padding = new Thickness(12, 5, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
        b.SetResourceReference(StyleProperty, style);
        AutomationProperties.SetName(b, autoName);
        return b;
    }

    /// <summary>An action button on a history/queue row.</summary>
    private static Button CardActionButton(string label, string tip, string autoName, bool enabled, Action click)
    {
        var b = FlatButton(label, tip, autoName, true, click);
        b.IsEnabled = enabled;
        ToolTipService.SetShowOnDisabled(b, true);
        return b;
    }

    /// <summary>"Open" for an app just installed: starts its Start-menu shortcut.</summary>
    private Button OpenAppButton(AppItem a, string launch)
    {
        var b = FlatButton(L("Mở", "Open"), L("Mở " + a.Name, "Open " + a.Name), L("Mở " + a.Name, "Open " + a.Name), true, () =>
        {
            if (!ShellLaunch.Open(launch))
                AppDialog.Show(this, L("Không mở được " + a.Name + ".", "Could not open " + a.Name + "."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        });
        SysInfoWpf.Controls.ActionGlyph.Set(b, "\uE8A7");
        return b;
    }

    /// <summary>The Start-menu shortcut that opens an installed app; null while it is being looked
    /// up (<paramref name="onFound"/> runs on the UI thread once known) or when there is none.</summary>
    private string? LaunchTarget(AppItem a, Action onFound)
    {
        if (_launchOf.TryGetValue(a.Id, out var known)) return known.Length > 0 ? known : null;
        if (_launchWait.TryGetValue(a.Id, out var waiting)) { if (!waiting.Contains(onFound)) waiting.Add(onFound); return null; }
        _launchWait[a.Id] = new List<Action> { onFound };
        string id = a.Id, name = a.Name, alt = a.Catalog?.Name ?? "";
        _ = Task.Run(async () =>
        {
            string found = "";
            await _launchGate.WaitAsync();
            try
            {
                var tokens = DesktopShortcutLogic.Tokens(name).ToList();
                if (tokens.Count == 0) tokens = DesktopShortcutLogic.Tokens(alt).ToList();
                var links = DesktopShortcutLogic.Snapshot(StartMenuDirs, null);
                found = links.Where(l => tokens.Count > 0 && tokens.All(t => DesktopShortcutLogic.HasWord(Path.GetFileNameWithoutExtension(l), t)))
                             .OrderBy(l => Path.GetFileName(l).Length).FirstOrDefault() ?? "";
            }
            catch (Exception ex) { Diag.Silent("InstallHub.LaunchTarget", ex); }
            finally { _launchGate.Release(); }
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                _launchOf[id] = found;
                if (_launchWait.Remove(id, out var list) && found.Length > 0)
                    foreach (var cb in list) cb();
            }));
        });
        return null;
    }

    /// <summary>Forget the launch target (looked up again after a new install).</summary>
    private void ForgetLaunch(AppItem a)
    {
        _launchOf.Remove(a.Id);
        _launchWait.Remove(a.Id);
    }

    /// <summary>"Check again" on an item left unverified (background install).</summary>
    private void RecheckAfterBgInstall(AppItem a) => _ = Recheck(a);

    /// <summary>Pick the app again and go to the review step.</summary>
    private void SelectAgain(AppItem a)
    {
        a.Selected = true;
        RenderStates();
        SetStep(HubStep.Review);
    }

    /// <summary>Drop a failed app from the batch shown on the run step.</summary>
    private void SkipApp(AppItem a)
    {
        _batch.Remove(a);
        _batchSig = null;
        PaintProgress();
    }

    /// <summary>Icon key of a category in the side menu, from its slug and English name.</summary>
    private static string CategoryIcon(string keyAndName)
    {
        var s = (keyAndName ?? "").ToLowerInvariant();
        (string Word, string Icon)[] map =
        {
            ("browser", "globe"), ("web", "globe"), ("internet", "globe"), ("office", "office"), ("document", "office"),
            ("security", "sec"), ("antivirus", "sec"), ("driver", "driver"), ("runtime", "runtime"), ("developer", "tools"),
            ("dev", "tools"), ("utilit", "tools"), ("tool", "tools"), ("media", "play"), ("video", "play"), ("music", "audio"),
            ("audio", "audio"), ("chat", "net"), ("message", "net"), ("network", "net"), ("game", "gpu"), ("graphic", "disp"),
            ("image", "disp"), ("photo", "disp"), ("storage", "disk"), ("compress", "folder"), ("file", "folder"), ("system", "gear"),
        };
        foreach (var (w, icon) in map) if (s.Contains(w, StringComparison.Ordinal)) return icon;
        return "apps";
    }

    /// <summary>Status-bar note while the job history holds installs cut off by a closed app that
    /// can be resumed; null when there are none.</summary>
    private string? ResumeNote
    {
        get
        {
            int n = _jobs.Jobs.Count(j => InstallJobStore.NextAction(j) == RecoveryAction.Resume);
            return n == 0 ? null : L($"{n} lượt cài bị gián đoạn khi ứng dụng đóng — mở Lịch sử để tiếp tục",
                                     $"{n} install(s) were cut off when the app closed — open History to resume");
        }
    }

    /// <summary>Waits for the background processes of an install that exited early, then checks the
    /// PC again (as "Check again" does).</summary>
    private void WatchBackground(AppItem a)
    {
        var tree = a.BgTree;
        if (tree == null) return;
        var stop = a.BgStop = new System.Threading.CancellationTokenSource();
        var token = stop.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Polled every 3 s for at most 30 minutes.
                for (int i = 0; i < 600 && !token.IsCancellationRequested && tree.AliveCount() > 0; i++)
                    await Task.Delay(3000, token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Diag.Silent("InstallHub.WatchBackground", ex); }
            if (token.IsCancellationRequested) return;
            _ = Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (!ReferenceEquals(a.BgStop, stop) || !a.BgPending) return;
                ClearBackground(a);
                PaintCard(a); PaintProgress();
                await Recheck(a);
            }));
        });
    }
    /// <summary>One row of the history page: icon, name with action, version and time, the outcome
    /// pill and the actions (open, reinstall / try again, uninstall, details). Narrow rows stack.</summary>
    private FrameworkElement HistoryRow(InstallJob j, bool fixedLater)
    {
        bool en = LanguageManager.IsEnglish;
        var item = AllItems().FirstOrDefault(x => (j.Slug.Length > 0 && string.Equals(x.Package?.Slug, j.Slug, StringComparison.OrdinalIgnoreCase))
                                                  || (j.WingetId.Length > 0 && string.Equals(NewPcKey(x), j.WingetId, StringComparison.OrdinalIgnoreCase)));
        var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        var sc = new HistoryRowScope { owner = this, item = item!, j = j, g = g };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = HistoryNameMinWidth });
        sc.statusCol = new ColumnDefinition { Width = new GridLength(170) };
        g.ColumnDefinitions.Add(sc.statusCol);
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int r = 0; r < 3; r++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icon = new Image { Width = 32, Height = 32, Source = item?.Icon ?? DefaultAppIcon, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        sc.icon = icon;
        Grid.SetRowSpan(icon, 3);
        g.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = j.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var when = DateTime.SpecifyKind(j.UpdatedUtc, DateTimeKind.Utc).ToLocalTime();
        var sub = InstallHistoryLogic.ActionText(j.Action, en);
        var ver = InstallHistoryLogic.VersionText(j);
        if (ver.Length > 0) sub += " · " + ver;
        sub += " · " + when.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        text.Children.Add(Muted(new TextBlock { Text = sub, FontSize = 12.5, TextWrapping = TextWrapping.Wrap }));
        var msg = InstallHistoryLogic.Message(j, en);
        if (msg.Length > 0 && InstallHistoryLogic.Outcome(j.State) != HistoryResult.Succeeded)
            text.Children.Add(Muted(new TextBlock { Text = InstallHistoryLogic.SplitCode(msg).headline, FontSize = 12.5, TextWrapping = TextWrapping.Wrap }));
        if (fixedLater)
            text.Children.Add(Muted(new TextBlock { Text = L("Đã cài được ở lượt sau", "Installed in a later run"), FontSize = 12.5 }));
        sc.text = text;
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        var outcome = InstallHistoryLogic.Outcome(j.State);
        var pill = StatusPill(InstallHistoryLogic.OutcomeText(outcome, en), outcome switch
        {
            HistoryResult.Succeeded => ("HubPillOkFg", "HubPillOkBg"),
            HistoryResult.Failed => ("ErrBrush", "Surface2Brush"),
            HistoryResult.Interrupted => ("WarnBrush", "WarnBgBrush"),
            _ => ("TextMutedBrush", "Surface2Brush"),
        });
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        pill.VerticalAlignment = VerticalAlignment.Center;
        sc.pill = pill;
        Grid.SetColumn(pill, 2);
        g.Children.Add(pill);

        var acts = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        sc.acts = acts;
        Grid.SetColumn(acts, 3);
        g.Children.Add(acts);
        bool idle = !AppsBusy;
        if (item != null)
        {
            bool uninstall = string.Equals(j.Action, "uninstall", StringComparison.OrdinalIgnoreCase);
            if (uninstall && item.IsInstalled)
                sc.AddButton(L("Gỡ lại", "Uninstall again"), "HubBtnSoft", L("Gỡ lại ứng dụng này", "Uninstall this app again"), idle, sc.UninstallAgain);
            else if (!uninstall && outcome != HistoryResult.Succeeded && !fixedLater)
                sc.AddButton(L("Thử lại", "Try again"), "HubBtnMain", L("Chọn lại ứng dụng này để cài", "Select this app again to install"), idle && item.Selectable, sc.Reinstall);
            else if (!uninstall)
                sc.AddButton(L("Cài lại", "Reinstall"), "HubBtnSoft", L("Chọn lại ứng dụng này để cài", "Select this app again to install"), idle && item.Selectable, sc.Reinstall);
            if (!uninstall && item.IsInstalled)
                sc.AddButton(L("Gỡ", "Uninstall"), "HubBtnSoft", L("Gỡ ứng dụng này", "Uninstall this app"), idle, sc.Uninstall);
            if (outcome == HistoryResult.Succeeded && !uninstall && LaunchTarget(item, sc.AddOpenButton) != null) sc.AddOpenButton();
        }
        sc.AddButton(L("Chi tiết", "Details"), "HubBtnSoft", L("Xem chi tiết lượt này", "Show the details of this run"), true, sc.ShowDetail);

        var card = new Border { Child = g, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 10) };
        card.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        g.Loaded += sc.OnLoaded;
        g.SizeChanged += sc.OnSizeChanged;
        return card;
    }
    /// <summary>Settings-panel switch "keep installers": downloaded installers stay in the install
    /// cache after a successful run (SoftwareInstallService.KeepInstallers, pref hub.keep_installers).</summary>
    private FrameworkElement BuildKeepCacheSection()
    {
        var cb = new CheckBox
        {
            IsChecked = SoftwareInstallService.KeepInstallers,
            Margin = new Thickness(0, 12, 0, 0),
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = L("Giữ lại bộ cài đã tải sau khi cài xong (cài lại không phải tải lại)",
                         "Keep downloaded installers after a successful install (reinstalls need no new download)"),
            },
        };
        cb.Checked += (_, _) => SoftwareInstallService.KeepInstallers = true;
        cb.Unchecked += (_, _) => SoftwareInstallService.KeepInstallers = false;
        return cb;
    }
}
