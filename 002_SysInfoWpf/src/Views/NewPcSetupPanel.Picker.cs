/*
 * Adds to the setup panel the Office run wrapper with its own stop token, polling waits for the
 * install queue and for other Office work to go idle, a modal "Add software" picker, and the
 * plan-view and clock handling. The picker builds one row per catalog entry that has app info, and
 * filters the rows by category, by text and by AI ranking. It loads icons in the background and
 * caches them in `_swIcons`. On OK it passes the ticked id set to ApplyPicked. The plan methods
 * route every redraw through CurrentPlanView, which either uses a pushed override or builds a view
 * from Tasks with `_runClock`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.ViewModels;
using Ai = SysInfoWpf.Services.Ai;
using Office = SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    /// <summary>
    /// Links a local source to the caller's token and publishes it in `_officeStop`, so the Office
    /// step can be stopped without cancelling the whole run. A cancellation that comes only from
    /// the local source becomes a Skipped result. A cancellation of the caller's token propagates.
    /// </summary>
    private async Task<NewPcResult> RunOfficeAsync(NewPcTask t, IProgress<string> log,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _officeStop = cts;
        // A stop requested before this source existed would otherwise be missed, so it is applied
        // here at once.
        if (_stop) cts.Cancel();
        try { return await RunOfficeCoreAsync(t, log, cts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new NewPcResult(NewPcState.Skipped,
                "Đã dừng theo yêu cầu trước khi cài Office",
                "Stopped on request before Office was installed");
        }
        finally { _officeStop = null; }
    }

    /// <summary>
    /// The reason arrives in the current UI language and is translated into the other one. For
    /// example, in English mode the reason "timeout" is kept for `en` and `Translate("timeout",
    /// false)` fills `vi`. An empty or null reason gives only "Id: Title" in each language.
    /// </summary>
    private static NewPcResult OfficeFail(Office.OfficeErrorCode code, string reason)
    {
        var info = Office.OfficeErrorCatalog.Describe(code);
        var raw = reason ?? "";
        var english = LanguageManager.IsEnglish;
        var vi = raw.Length == 0 ? "" : english ? LanguageManager.Translate(raw, false) : raw;
        var en = raw.Length == 0 ? "" : english ? raw : LanguageManager.Translate(raw, true);
        return new NewPcResult(NewPcState.Failed,
            vi.Length > 0 ? $"{info.Id}: {info.TitleVi} · {vi}" : info.Id + ": " + info.TitleVi,
            en.Length > 0 ? $"{info.Id}: {info.TitleEn} · {en}" : info.Id + ": " + info.TitleEn);
    }

    /// <summary>
    /// Returns true at once, without logging, when the queue is idle. Otherwise it polls once a
    /// second and returns false after OfficeWaitLimit. A cancelled token ends the wait by throwing
    /// from Task.Delay.
    /// </summary>
    private async Task<bool> WaitHubIdleAsync(IProgress<string>? log, CancellationToken ct)
    {
        if (!Hub.NewPcQueueBusy) return true;
        log?.Report(L("Chờ hàng đợi Cài phần mềm xong…",
            "Waiting for the install queue to finish…"));
        var sw = Stopwatch.StartNew();
        while (Hub.NewPcQueueBusy)
        {
            if (sw.Elapsed > OfficeWaitLimit) return false;
            await Task.Delay(1000, ct);
        }

        return true;
    }

    /// <summary>
    /// Same polling as WaitHubIdleAsync, but it watches the static Office busy flag.
    /// </summary>
    private static async Task<bool> WaitOfficeIdleAsync(IProgress<string>? log, CancellationToken ct)
    {
        if (!OfficeDeployService.IsOfficeBusy) return true;
        log?.Report(L("Chờ thao tác Office khác trong EVVOVO xong…",
            "Waiting for another Office operation in EVVOVO to finish…"));
        var sw = Stopwatch.StartNew();
        while (OfficeDeployService.IsOfficeBusy)
        {
            if (sw.Elapsed > OfficeWaitLimit) return false;
            await Task.Delay(1000, ct);
        }

        return true;
    }

    /// <summary>
    /// Ignored while Busy. Entries with no NewPcApp info are dropped. Duplicate ids, compared
    /// case-insensitively, keep their first entry. The rest are sorted by the name in the current
    /// language.
    /// </summary>
    private void OpenPicker()
    {
        if (Busy) return;
        var sw = Stopwatch.StartNew();
        var appsAll = CatalogList().Select(c => (Id: c.wid, Publisher: c.vi ?? "",
                Category: c.en ?? "", Info: Hub.NewPcApp(c.wid)))
            .Where(e => e.Info != null)
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(e => L(e.Info!.NameVi, e.Info.NameEn), StringComparer.CurrentCultureIgnoreCase).ToList();
        // Sized to fit the panel. A panel 600 wide, for example, gives a 560-wide window, and the
        // window never exceeds 720×620.
        var win = new Window
        {
            Owner = Hub, Title = L("Thêm phần mềm", "Add software"),
            Width = Math.Min(720, ActualWidth - 40), Height = Math.Min(620, ActualHeight - 40),
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        win.Resources.MergedDictionaries.Add(InstallHubWindow.LookResources());
        win.SetResourceReference(BackgroundProperty, "WindowBgBrush");
        win.SetResourceReference(ForegroundProperty, "TextBrush");
        win.FontFamily = FontFamily;
        var root = new DockPanel { Margin = new Thickness(16) };
        var searchRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var q = new TextBox { Width = 260, Padding = new Thickness(6, 4, 6, 4) };
        AutomationProperties.SetName(q, L("Tìm theo tên, nhà phát hành hoặc ID", "Search by name, publisher or ID"));
        // Distinct (vi, en) pairs where at least one part is non-empty. Combo item i+1 stands for
        // pair i, because item 0 is "All categories".
        var publishers = appsAll.Select(e => (N: e.Publisher ?? "", P: e.Category ?? ""))
            .Where(c => c.N.Length + c.P.Length > 0)
            .Distinct().ToList();
        var catBox = new ComboBox { Width = 200, Margin = new Thickness(8, 0, 0, 0) };
        AutomationProperties.SetName(catBox, L("Lọc theo nhóm", "Filter by category"));
        catBox.Items.Add(new ComboBoxItem { Content = L("Mọi nhóm", "All categories") });
        // The Vietnamese label falls back from N to P, and the English label falls back from P to
        // N.
        foreach (var c in publishers)
            catBox.Items.Add(new ComboBoxItem
            {
                Content = L(c.N.Length > 0 ? c.N : c.P, c.P.Length > 0 ? c.P : c.N),
            });
        catBox.SelectedIndex = 0;
        searchRow.Children.Add(Muted(new TextBlock
        {
            Text = L("Tìm:", "Search:"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        }));
        var queryHost = new Grid { VerticalAlignment = VerticalAlignment.Center };
        queryHost.Children.Add(q);
        // The wide right padding leaves room for the AI button, which sits in the same Grid cell,
        // aligned right.
        q.Padding = new Thickness(6, 4, 62, 4);
        var aiBox = new Ai.AiSearchBox(q, null, queryHost, new CornerRadius(5), new Thickness(), q, 56, null);
        aiBox.Button.HorizontalAlignment = HorizontalAlignment.Right;
        aiBox.Button.Margin = new Thickness(0, 0, 4, 0);
        aiBox.Button.MinHeight = 22;
        queryHost.Children.Add(aiBox.Button);
        searchRow.Children.Add(queryHost);
        searchRow.Children.Add(catBox);
        DockPanel.SetDock(searchRow, Dock.Top);
        root.Children.Add(searchRow);
        var footerNote = Muted(new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
            Text = L("Chỉ gói trong danh mục Cài phần mềm đã ký. Gói không cài được trên máy này hoặc cần trình cài của hãng hiện lý do và không tick được.",
                "Only packages in the signed Install Software catalog. Packages that cannot install on this PC or need the publisher's installer show why and cannot be ticked."),
        });
        DockPanel.SetDock(footerNote, Dock.Top);
        root.Children.Add(footerNote);
        var btnBar = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var ok = new Button { MinWidth = 160, IsDefault = true };
        ok.SetResourceReference(StyleProperty, "HubBtnMain");
        var cancel = new Button
        {
            Content = L("Hủy", "Cancel"), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true,
        };
        cancel.SetResourceReference(StyleProperty, "HubBtnSoft");
        btnBar.Children.Add(cancel);
        btnBar.Children.Add(ok);
        DockPanel.SetDock(btnBar, Dock.Bottom);
        root.Children.Add(btnBar);
        // Ids already selected in _sw are ticked again when the picker reopens. Each row's tick
        // adds or drops its id, and the set is passed to ApplyPicked.
        var keep = new HashSet<string>(_sw.Where(t => t.Selected && t.Options.ContainsKey("wingetId"))
            .Select(t => t.Options["wingetId"]), StringComparer.OrdinalIgnoreCase);
        var rows = new List<NewPcPickerRow>(appsAll.Count);
        foreach (var g in appsAll)
        {
            // BaseState gives the install state that decides both the row's text and whether the
            // row can be ticked.
            var a = g.Info!;
            var state = BaseState(a);
            var nameOf = L(a.NameVi, a.NameEn);
            // Present shows only the state name. Other states append the localized detail when
            // there is one.
            var detail = state.State == NewPcState.Present
                ? StateName(NewPcState.Present)
                : state.Detail.Length > 0
                    ? StateName(state.State) + ": " + L(state.Detail, state.DetailEn)
                    : StateName(state.State);
            var row = new NewPcPickerRow
            {
                Id = a.Id,
                Name = nameOf,
                Sub = $"{a.Publisher}{(a.Publisher.Length > 0 ? " · " : "")}{a.Id} · {detail}",
                Letter = nameOf.Trim().Length > 0 ? char.ToUpperInvariant(nameOf.Trim()[0]).ToString() : "?",
                Hay = $"{a.NameVi} {a.NameEn} {a.Publisher} {a.Id}",
                Cat = publishers.IndexOf((g.Publisher ?? "", g.Category ?? "")) + 1,
                CanTick = state.State is NewPcState.Pending or NewPcState.UpdateAvailable,
                Checked = keep.Contains(a.Id),
            };
            if (_swIcons.TryGetValue(a.Id, out var mem)) row.Icon = mem;
            // Keeps `keep` in step with each row's tick and refreshes the OK button label.
            row.Changed = r => { if (r.Checked) keep.Add(r.Id); else keep.Remove(r.Id); okUpdate(); };
            rows.Add(row);
        }

        var list = new ListBox
        {
            ItemsSource = rows,
            ItemTemplate = _pickerTemplate ??= (DataTemplate)XamlReader.Parse(PickerRowTemplate),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        list.SetResourceReference(ForegroundProperty, "TextBrush");
        AutomationProperties.SetName(list, L("Danh sách phần mềm", "Software list"));
        // Recycling virtualization with pixel scrolling keeps a large catalog responsive.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
        ScrollViewer.SetCanContentScroll(list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Space toggles the selected row only if it can be ticked. Marking the event handled stops
        // the ListBox from also acting on the key.
        list.KeyDown += (_, key) =>
        {
            if (key.Key != Key.Space) return;
            if (list.SelectedItem is not NewPcPickerRow row || !row.CanTick) return;
            row.Checked = !row.Checked; key.Handled = true;
        };
        var view = CollectionViewSource.GetDefaultView(rows);
        var qSearch = "";
        // One semantic item per app, keyed by id, with one Vietnamese and one English text.
        var aiItems = appsAll.Select(e => new SemanticItem(e.Info!.Id,
            SemanticRank.Text(e.Info.NameVi, e.Info.Publisher, e.Publisher),
            SemanticRank.Text(e.Info.NameEn, e.Info.Publisher, e.Category))).ToList();
        // The version string is a hash over every key and text, so a change in the catalog content
        // changes the version passed to Register.
        var aiVer = SemanticIndexFile.Hash(string.Join("\n",
            aiItems.Select(x => x.Key + "\t" + string.Join("\t", x.Texts)))).ToString("x");
        Ai.SemanticSearchService.Instance.Register("newpc.picker", () => (aiVer, aiItems));
        var order = rows.Select((r, i) => (r.Id, i)).GroupBy(x => x.Id)
            .ToDictionary(g => g.Key, g => g.First().i);
        List<string>? ai = null;
        Dictionary<string, double>? aiScores = null;
        // The category check comes first. A row that fails the text match can still pass, but only
        // when it is tickable and an AI answer exists: it must be among the top AI ids or reach
        // the fuzzy pass score.
        view.Filter = o =>
        {
            if (o is not NewPcPickerRow r) return false;
            if (catBox.SelectedIndex > 0 && r.Cat != catBox.SelectedIndex) return false;
            if (qSearch.Length == 0 || SysInfoWpf.Services.HubSearchLogic.MatchesText(qSearch, r.Hay)) return true;
            if (!r.CanTick || ai == null) return false;
            return ai.Contains(r.Id, StringComparer.OrdinalIgnoreCase)
                || Ai.AiSearchHook.FuzzyScore(qSearch, r.Hay) >= Ai.AiSearchHook.FuzzyPass;
        };

        // Each keystroke restarts the timer, so the list refreshes once, 180 ms after typing
        // pauses, and only if the text still equals the query.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        timer.Tick += (_, _) => { timer.Stop(); if (q.Text.Trim() == qSearch) { view.Refresh(); okUpdate(); } };
        q.TextChanged += (_, _) => { qSearch = q.Text.Trim(); timer.Stop(); timer.Start(); };
        Ai.AiSearchHook.Attach(list, AskAi);
        // Clears earlier AI results and refreshes before asking. Queries shorter than 3 characters
        // only reset the answer box.
        void AskAi()
        {
            ai = null; aiScores = null; view.Refresh(); okUpdate();
            var question = qSearch.Length < 3 ? "" : qSearch;
            aiBox.Answer(question, "");
            if (question.Length == 0) return;
            aiBox.StatusLine.Visibility = Visibility.Visible;
            aiBox.StatusLine.Text = L("AI đang xếp hạng gần đúng…", "AI is ranking semantic matches…");
            _ = Ai.AiSearchHook.RunAsync(aiBox.Box, question, question, "newpc.picker", "",
                ids => {
                    // Keeps the top 8 ids. The scores fall linearly with rank: rank 0 gives 1.0
                    // and rank 4 gives 0.5. Icons are then loaded just for those rows.
                    ai = ids.Take(8).ToList();
                    aiScores = ids.Select((id, i) => (id, i)).GroupBy(x => x.id)
                        .ToDictionary(g => g.Key, g => 1d - g.First().i / 8d);
                    view.Refresh(); ai.ForEach(id => _ = LoadPickerIconsAsync(
                        rows.Where(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)).ToList(), win));
                    okUpdate();
                },
                aiBox.Answer);
        }
        catBox.SelectionChanged += (_, _) => { view.Refresh(); okUpdate(); };
        var pickerBody = new Grid();
        pickerBody.Children.Add(list);
        // With an empty catalog, the message overlays the empty list in the same Grid.
        if (appsAll.Count == 0)
            pickerBody.Children.Add(Muted(new TextBlock
            {
                Text = L("Danh mục chưa tải xong hoặc trống.", "The catalog is not loaded yet or is empty."),
                Margin = new Thickness(4),
            }));
        root.Children.Add(pickerBody);
        // Counts the ticked rows. The OK button is disabled at zero.
        void okUpdate()
        {
            var n = rows.Count(x => x.Checked);
            ok.Content = L($"Đưa {n} phần mềm vào hàng đợi cài", $"Queue {n} applications");
            ok.IsEnabled = n > 0;
        }
        okUpdate();
        ok.Click += (_, _) => win.DialogResult = true;
        win.Content = root;
        // Records the time from the start of OpenPicker until the window loads, then fills icons
        // after the window is shown. Failures are passed to Diag.Silent instead of reaching the
        // dialog.
        win.Loaded += async (_, _) =>
        {
            LastPickerOpenMs = sw.ElapsedMilliseconds;
            q.Focus();
            try { await LoadPickerIconsAsync(rows, win); }
            catch (Exception ex) { Diag.Silent("NewPc.picker.load", ex); }
        };
        win.ContentRendered += (_, _) =>
            Hud.Message(L($"Hộp thoại mở xong trong {LastPickerOpenMs} ms",
                $"Dialog opened in {LastPickerOpenMs} ms"));
        // Ties the "newpc.picker" registration to this dialog's lifetime.
        win.Closed += (_, _) => Ai.SemanticSearchService.Instance.Unregister("newpc.picker");
        // Cancel or close discards `keep`. OK hands every catalog entry and the ticked ids to
        // ApplyPicked.
        if (win.ShowDialog() != true) return;
        ApplyPicked(appsAll.Select(e => (e.Id, Publisher: e.Publisher ?? "",
            Category: e.Category ?? "")).ToList(), keep, true);
    }

    /// <summary>
    /// Loads icons one row at a time and stops once the window closes. Rows that already have an
    /// icon are skipped. New icons go into `_swIcons`, so a later open sets them directly.
    /// </summary>
    private async Task LoadPickerIconsAsync(IReadOnlyList<NewPcPickerRow> rows, Window win)
    {
        var open = true;
        win.Closed += (_, _) => open = false;
        foreach (var r in rows)
        {
            if (!open) return;
            if (r.Icon != null) continue;
            try
            {
                if (await Hub.NewPcLocalIconAsync(r.Id) is not { } img) continue;
                _swIcons[r.Id] = img; r.Icon = img;
            }
            catch (Exception ex) { Diag.Silent("NewPc.picker.icon", ex); }
            // Yielding at Background priority between rows keeps input and rendering responsive
            // during a long icon pass.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }
    }

    internal void UpdatePlanView(NewPcPlanView view)
    {
        // Calls from other threads are re-posted to the UI thread before touching state.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdatePlanView(view));
            return;
        }

        _planOverride = view;
        RenderPlan();
    }

    internal NewPcPlanView CurrentPlanView()
    {
        // A running override gets the live elapsed time. The other fields are copied unchanged by
        // `with`.
        if (_planOverride is { Running: true } running)
            return running with { Elapsed = _runClock.Elapsed };
        return _planOverride ?? NewPcPlanGroups
            .FromTasks(Tasks, Busy, _sessionEnded, _runClock.Elapsed);
    }

    /// <summary>
    /// Starting a session restarts the clock and creates the one-second tick timer once. Ending a
    /// session stops them only if the clock is running, so repeated idle calls leave
    /// `_sessionEnded` alone.
    /// </summary>
    private void PlanSession(bool busy)
    {
        if (busy)
        {
            _runClock.Restart();
            _sessionEnded = false;
            _clockTick ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
                (_, _) => TickClock(), Dispatcher);
            _clockTick.Start();
            return;
        }
        if (_runClock.IsRunning)
        {
            _runClock.Stop();
            _sessionEnded = true;
            _clockTick?.Stop();
        }
    }

    /// <summary>
    /// Collapses any number of requests made before the dispatcher runs into a single
    /// Background-priority render.
    /// </summary>
    private void QueuePlan()
    {
        if (_planQueued) return;
        _planQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _planQueued = false;
            RenderPlan();
        }, DispatcherPriority.Background);
    }

    private void RenderPlan()
    {
        var view = CurrentPlanView();
        RenderProgress(view);
    }

    private void TickClock()
    {
        // If the time text is missing or detached from the tree, the whole view is rebuilt.
        // Otherwise only the text changes each second.
        if (_progTime == null || _progTime.Parent == null) { RenderPlan(); return; }
        _progTime.Text = TimeText(CurrentPlanView());
    }

    private static string TimeText(NewPcPlanView v)
    {
        var clock = NewPcPlanGroups.Clock(v.Elapsed);
        // The remaining time is shown only while the run is in progress and an estimate exists.
        if (v.Remaining is not { } left || !v.Running)
            return L("Đã chạy " + clock, "Elapsed " + clock);
        return L($"Đã chạy {clock} · còn khoảng {NewPcPlanGroups.Clock(left)}",
            $"Elapsed {clock} · about {NewPcPlanGroups.Clock(left)} left");
    }

    /// <summary>
    /// Milliseconds from the start of OpenPicker to the window's Loaded event, for the most recent
    /// picker.
    /// </summary>
    internal static long LastPickerOpenMs { get; private set; }

}
