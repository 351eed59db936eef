/*
 * Nested helper classes give InstallHubWindow's UI event handlers and background jobs the state
 * they share: the uninstall review page, uninstall runs, leftover scans, icon loading, app cards
 * and their menus, install progress, and browser-extension bulk actions. Each helper keeps an
 * owner reference to the window plus public fields, and the creator must fill those fields before
 * any method runs. The methods read and write window fields such as _unLevel, _unRel, _queue and
 * _unIconGen. Work that runs off the UI thread posts its results back through
 * Dispatcher.BeginInvoke, and it drops them when a generation number or the visible page no longer
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    private sealed partial class UninstallReviewState
    {
        // The captured state of BuildUnReview (InstallHubWindow.UninstallReview.cs) that these handlers share.
        public InstallHubWindow owner;
        /// <summary>
        /// Holds the scan-level chips; RenderLevels rebuilds it, and the scan checkbox handlers
        /// enable or disable it as a whole.
        /// </summary>
        public WrapPanel levels;
        public UserPrefs? prefs;
        public CheckBox restore;
        public List<InstalledApp> need;
        public List<InstalledApp> apps;
        public ReviewPage page;
        public StackPanel body;
        public StackPanel stops;

        /// <summary>
        /// Rebuilds the whole chip row from LevelDefs on every call, so the chip that matches
        /// owner._unLevel is the only one drawn as active.
        /// </summary>
        internal void RenderLevels()
        {
            levels.Children.Clear();
            levels.Children.Add(Muted(new TextBlock
            {
                Text = L("Mức quét:", "Scan mode:"),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            }));
            foreach (var (level, vi, en, tipVi, tipEn) in LevelDefs)
            {
                // Each chip's click closure keeps the level from its own iteration, so clicking
                // sets that chip's level rather than the last one.
                var key = level;
                Border chip = FilterChip(L(vi, en), owner._unLevel == key, () =>
                {
                    owner._unLevel = key;
                    // Redraws the row right after the change so the highlight moves to the chip
                    // just clicked.
                    RenderLevels();
                }, true);
                chip.ToolTip = L(tipVi, tipEn);
                levels.Children.Add(chip);
            }
        }

        internal void OnScanChecked(object sender, RoutedEventArgs _)
        {
            // The chosen level only matters while scanning is on, so the level row is enabled and
            // disabled together with this flag.
            owner._unScan = true;
            levels.IsEnabled = true;
        }

        internal void OnScanUnchecked(object sender, RoutedEventArgs _)
        {
            owner._unScan = false;
            levels.IsEnabled = false;
        }

        internal void OnRestoreChecked(object sender, RoutedEventArgs _)
        {
            owner._unRestorePoint = true;
            // The checked state is saved only when prefs exists; without it the choice lasts for
            // this window only.
            prefs?.Set("uninstall.restore_point", true);
        }

        internal void OnRestoreUnchecked(object sender, RoutedEventArgs _)
        {
            owner._unRestorePoint = false;
            // An uncheck while the box is disabled still clears the run flag but leaves the saved
            // preference as it was.
            if (restore.IsEnabled)
                prefs?.Set("uninstall.restore_point", false);
        }

        internal bool NeedsRelated(InstalledApp app)
        {
            // True only for non-Store apps with an UninstallEntry whose related targets are not
            // yet cached in _unRel, so each app is read at most once while cached.
            return !app.Store && app.Entry is UninstallEntry && !owner._unRel.ContainsKey(app);
        }

        internal List<(InstalledApp, (string, List<RelatedTarget>))> ReadRelated()
        {
            // Calls UnReadRelated for each app in need in turn; ApplyRelated takes this list as
            // its task result.
            return need.Select(app => (app, UnReadRelated(app))).ToList();
        }

        internal DispatcherOperation ApplyRelated(Task<List<(InstalledApp, (string, List<RelatedTarget>))>> t)
        {
            return owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Faulted or cancelled reads are dropped, which leaves _unRel untouched, so those
                // apps still count as needing a read.
                if (t.Status != TaskStatus.RanToCompletion) return;
                foreach (var (app, related) in t.Result)
                    owner._unRel[app] = related;
                // The cache is always updated, but the stop list is rebuilt only while the options
                // host still shows this body, so a page the user has left is not redrawn.
                if (page.OptionsHost.Content == body)
                    owner.FillStops(stops, apps);
            }));
        }
    }

    private sealed class RelatedView
    {
        public InstallHubWindow owner;
        public StackPanel host;

        internal bool HasRelated(InstalledApp app)
        {
            return owner._unRel.ContainsKey(app);
        }

        internal IEnumerable<RelatedTarget> StopTargets(InstalledApp app)
        {
            // Throws when the app has no _unRel entry, so callers check HasRelated first. With
            // force on or a broken app every related target is returned; otherwise only processes
            // are.
            return owner._unRel[app].Item2
                .Where(r => owner._unForce || app.Broken || r.Kind == RelatedKind.Process)
                .Select(r => r);
        }

        internal void Line(string t, bool bold, string? brush = null)
        {
            // Bold lines act as section headings and get a 10-unit top margin; plain lines sit
            // directly under the line above.
            var text = new TextBlock
            {
                Text = t,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, bold ? 10 : 0, 0, 2)
            };
            if (brush != null)
                text.SetResourceReference(TextBlock.ForegroundProperty, brush);
            host.Children.Add(text);
        }
    }

    private sealed class UninstallRun
    {
        public InstallHubWindow owner;
        public UninstallEntry entry;
        public bool force;
        public List<RelatedTarget> stop;
        public CancellationToken ct;
        public Action<string> note;
        public string dir;
        public InstalledApp app;
        public LeftoverLevel lev;
        public List<RelatedTarget> rel2;

        internal bool IsStillThere()
        {
            return owner.UnStillThere(entry);
        }

        internal bool ShouldStop(RelatedTarget r)
        {
            // Same filter as RelatedView.StopTargets, except that the app's broken state plays no
            // part here.
            return force || r.Kind == RelatedKind.Process;
        }

        internal int StopRelated()
        {
            return UninstallEngine.StopRelated(stop);
        }

        internal (string, string)? SilentCommand()
        {
            return UninstallEngine.SilentCommand(entry);
        }

        internal Task<bool> StillThereAsync()
        {
            // Runs the still-installed check on a worker thread so the UI thread does not wait on
            // it.
            return Task.Run(() => owner.UnStillThere(entry));
        }

        internal void OnNeedsClicks()
        {
            // Setting _unSkipInteractive records that this uninstall needed user input; the note
            // tells the user where the uninstaller window may be.
            owner._unSkipInteractive = true;
            note(L("Cần bạn bấm trong trình gỡ — tìm cửa sổ trình gỡ (có thể nằm sau cửa sổ này)", "Needs your clicks in the uninstaller — look for its window (it may be behind this one)"));
        }

        internal bool IsStillThereAfter()
        {
            return owner.UnStillThere(entry);
        }

        internal List<RelatedTarget> FindRelated()
        {
            return UninstallEngine.FindRelated(dir);
        }

        internal bool SameApp(UnLeft x)
        {
            return x.App.Key == app.Key;
        }

        internal List<RelatedTarget> FindRelatedAfter()
        {
            return UninstallEngine.FindRelated(dir);
        }

        internal List<Leftover> ScanLeftovers()
        {
            // Targets whose Kind equals the enum's default value are left out. The level is the
            // lev captured for this run, not the window's current _unLevel.
            return owner.UnScanAll(app, entry, dir, lev, rel2.Where(r => r.Kind != default));
        }

        internal bool SameAppLeft(UnLeft x)
        {
            return x.App.Key == app.Key;
        }
    }

    private sealed class UninstallRunner
    {
        public Func<string, string, CancellationToken, RunResult> run;
        public CancellationTokenSource both;
        public CancellationTokenSource skip;
        public UninstallRun job;

        internal Task<RunResult> RunAsync(string exe, string args)
        {
            return Task.Run(() =>
            {
                // When an injected run delegate is set, it replaces the real engine call entirely
                // and receives the combined token from both.
                if (run != null)
                    return run(exe, args, both.Token);
                // A gone predicate is built only for commands that UninstallLogic.EndsWhenGone
                // accepts. It combines whether the registry entry still exists with whether the
                // uninstaller exe is still on disk.
                Func<bool>? gone = UninstallLogic.EndsWhenGone(exe, args)
                    ? () => UninstallLogic.GoneNow(job.owner.UnStillThere(job.entry), File.Exists(exe))
                    : null;
                // Passes the job's token and the separate skip token, so the two can end the wait
                // for different reasons, plus whether the entry lives in the CurrentUser hive.
                return UninstallEngine.Run(exe, args, job.ct, 1800, skip.Token, gone, job.entry.Hive == RegistryHive.CurrentUser);
            });
        }
    }

    private sealed class LeftoverScan
    {
        public List<RelatedTarget> relS;
        public UninstallRunner runner;

        internal List<Leftover> Scan()
        {
            var job = runner.job;
            // Unlike UninstallRun.ScanLeftovers, this reads owner._unLevel when the scan runs, so
            // a level change made after the run started is used. Default-kind related targets are
            // again filtered out.
            return job.owner.UnScanAll(job.app, job.entry, job.dir, job.owner._unLevel, relS.Where(r => r.Kind != default));
        }
    }

    private sealed class IconLoader
    {
        /// <summary>
        /// found is shared by the parallel workers and is only touched under gate; gen is the value
        /// of _unIconGen taken when loading began.
        /// </summary>
        public HashSet<InstalledApp> live;
        public object gate;
        public List<(InstalledApp, ImageSource)> found;
        public InstallHubWindow owner;
        public int gen;
        public List<InstalledApp> todo;

        internal bool NotLive(InstalledApp app)
        {
            return !live.Contains(app);
        }

        internal void Flush()
        {
            // The batch is copied and found is cleared in one locked step, so an icon added by
            // another worker lands in either this batch or the next, never both.
            List<(InstalledApp, ImageSource)> batch;
            lock (gate)
            {
                batch = found.ToList();
                found.Clear();
            }
            if (batch.Count == 0) return;
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A reload that bumps _unIconGen makes this batch stale, and it is discarded on
                // the UI thread rather than applied to rebuilt rows.
                if (gen != owner._unIconGen) return;
                foreach (var (app, icon) in batch)
                    owner.UnApplyIcon(app, icon);
            }));
        }

        internal void LoadAll()
        {
            int done = 0;
            // At most four icons are read at once. done counts only icons that were found, not
            // apps that were tried.
            Parallel.ForEach(todo, new ParallelOptions { MaxDegreeOfParallelism = 4 }, app =>
            {
                // Workers that start after the generation changed skip their app, so an outdated
                // load winds down quickly.
                if (gen != owner._unIconGen) return;
                ImageSource icon = UnReadIcon(app);
                if (icon == null) return;
                bool flush;
                lock (gate)
                {
                    found.Add((app, icon));
                    done++;
                    // A flush is triggered on every 24th icon found; for example, with 50 icons
                    // the flushes come after the 24th and the 48th, and the last two stay in found
                    // until Flush is called again.
                    flush = done % 24 == 0;
                }
                if (flush) Flush();
            });
        }
    }

    private sealed class CardHandlers
    {
        public AppItem app;
        public InstallHubWindow owner;
        public PickCard card;

        internal bool CanToggle()
        {
            // Queued apps are locked, so neither the keyboard nor Toggle can change their pick.
            return app.Selectable && !owner._queue.Contains(app);
        }

        internal void Toggle()
        {
            if (!CanToggle()) return;
            app.Selected = !app.Selected;
            // After unpicking, the detail view may need to forget this app, and RenderStates then
            // redraws every card's state.
            owner.ForgetDetailIfUnpicked(app);
            owner.RenderStates();
        }

        internal bool IsPicked()
        {
            return app.Selected && app.Selectable;
        }

        internal void OnContextMenuOpening(object sender, ContextMenuEventArgs _)
        {
            card.ContextMenu = owner.CardMenu(app);
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Reacts only when the card itself has focus, not a child element, and only to Enter
            // or Space on a toggleable app; the key is then marked handled.
            if (e.OriginalSource != card || (e.Key != Key.Enter && e.Key != Key.Space) || !CanToggle()) return;
            Toggle();
            e.Handled = true;
        }

        internal void OnGotFocus(object sender, KeyboardFocusChangedEventArgs _)
        {
            owner.PaintCard(app);
            owner.ShowDetail(app);
        }

        internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs _)
        {
            owner.PaintCard(app);
        }

        internal void OnMouseDown(object sender, MouseButtonEventArgs _)
        {
            card.Focus();
        }

        internal void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up the content-element parents, so a click inside a Hyperlink is left to the
            // link and does not toggle the card.
            for (var element = e.OriginalSource as FrameworkContentElement; element != null; element = element.Parent as FrameworkContentElement)
                if (element is Hyperlink) return;
            // Running or queued apps ignore clicks; this checks State as well as the queue, which
            // goes further than CanToggle.
            if (owner._queue.Contains(app) || app.State == ItemState.Running) return;
            // Cards that cannot be picked open their details in the dock instead of toggling.
            if (!app.Selectable)
            {
                owner.ShowDetail(app);
                owner.SetDockOpen(true);
                return;
            }
            app.Selected = !app.Selected;
            owner.ForgetDetailIfUnpicked(app);
            owner.RenderStates();
        }

        internal void OnMouseEnter(object sender, MouseEventArgs _)
        {
            // The hover border shows only on cards that are selectable and not yet picked;
            // OnMouseLeave repaints to undo it.
            if (app.Selectable && !app.Selected)
                card.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        }

        internal void OnMouseLeave(object sender, MouseEventArgs _)
        {
            owner.PaintCard(app);
        }
    }

    private sealed class CardMenuBuilder
    {
        public ContextMenu menu;
        public AppItem app;
        public InstallHubWindow owner;

        internal MenuItem Add(string text, bool enabled, Action act)
        {
            var item = new MenuItem { Header = text, IsEnabled = enabled };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
            // The item is returned so the caller can change it further after adding it.
            return item;
        }

        internal void TogglePick()
        {
            app.Selected = !app.Selected;
            owner.RenderStates();
        }

        internal void ShowDetails()
        {
            owner.ShowDetail(app);
            owner.SetDockOpen(true);
        }

        internal void RemoveOnly()
        {
            // Clears every pick before selecting this app, so ConfirmRemove runs for this app
            // alone.
            foreach (AppItem item in owner.AllItems())
                item.Selected = false;
            app.Selected = true;
            owner.RenderStates();
            owner.ConfirmRemove();
        }

        internal void OpenSite()
        {
            owner.OpenSite(app);
        }
    }

    private sealed class UnverifiedText
    {
        public AppItem app;

        internal string Text()
        {
            return UnverifiedResult(app, UnverifiedTextBi);
        }
    }

    private sealed class InstallProgressJob
    {
        public AppItem app;
        public InstallHubWindow owner;
        public bool force;

        internal void OnProgress(WingetProgress p)
        {
            // Progress arrives off the UI thread, so it is posted. Updates are ignored once
            // another app is running. The new value is always stored, but painting happens only
            // when ProgressPaintDue allows it.
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (owner._running != app) return;
                app.Progress = p;
                if (!owner.ProgressPaintDue(app, false)) return;
                owner.JobProgress(app);
                owner.PaintCard(app);
                owner.UpdateOverall();
            }));
        }
    }

    private sealed class InstallRun
    {
        public string wid;
        public string locale;
        public CancellationTokenSource cts;
        public InstallProgressJob job;

        internal (ProcResult, WingetVerify, AppCenterService.VersionFallback) Run()
        {
            var app = job.app;
            // A missing catalog entry falls back to empty version, architecture and scope strings
            // and to false for the interactive and store flags.
            return AppCenterService.AutoActEx(app.Action, wid, job.OnProgress,
                app.Catalog?.ApprovedVersion ?? "", app.Catalog?.ApprovedArchitecture ?? "",
                app.Catalog?.Interactive ?? false, true, job.force, locale,
                app.Catalog?.ApprovedScope ?? "", cts.Token, app.Catalog?.Store ?? false);
        }
    }

    private sealed class IconSlot
    {
        public Border border;
        public AppItem app;

        internal void Put(ImageSource img)
        {
            PutIcon(border, img, 0.72);
        }

        internal async Task LoadAsync()
        {
            // ??= stores the fetch task on the app, so every slot for the same app awaits one
            // shared fetch instead of starting its own.
            ImageSource icon = await (app.IconTask ??= FetchIcon(app));
            if (icon == null)
            {
                // A null result shows the default icon and leaves app.Icon unset, so a later call
                // awaits the same stored task again.
                Put(DefaultAppIcon);
                return;
            }
            // An icon already stored on the app is kept; the fetched one is still drawn in this
            // slot.
            app.Icon ??= icon;
            Put(icon);
        }
    }

    private sealed class ExtBulkBar
    {
        public WrapPanel wrap;
        public InstallHubWindow owner;

        internal Button AddButton(string text, string name, string tip, string style)
        {
            var button = new Button
            {
                Content = text,
                ToolTip = tip,
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 6, 6),
                MinHeight = 0
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, style);
            // The automation name is set apart from the visible text, so screen readers can read a
            // fuller label than the button shows.
            AutomationProperties.SetName(button, name);
            wrap.Children.Add(button);
            return button;
        }

        internal TextBlock AddLabel(string text, Thickness margin)
        {
            TextBlock label = Muted(new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = margin
            });
            wrap.Children.Add(label);
            // Labels are also recorded in owner._extBulkMore so the window can reach them later.
            owner._extBulkMore.Add(label);
            return label;
        }

        internal void OnSelectShown(object sender, RoutedEventArgs _)
        {
            owner.ExtSelectShown();
        }

        internal void OnClearPicks(object sender, RoutedEventArgs _)
        {
            // All three pick sets are cleared together before one repaint, so the list never shows
            // a partly cleared state.
            owner._extPicked.Clear();
            owner._extWebPicked.Clear();
            owner._extInstPicked.Clear();
            owner.PaintExtList();
        }
    }

    private sealed class ExtBulkAction
    {
        public bool inst;
        public ExtTarget target;
        public ExtBulkBar bar;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // The task is discarded, so the click returns at once and ExtBulkAsync must deal with
            // its own failures.
            _ = bar.owner.ExtBulkAsync(inst, target);
        }
    }

    private sealed partial class ExtBulkPlanState
    {
        public HashSet<string> catKeys;
        public Dictionary<string, ExtWebItem> webOf;
        public List<ExtBulkItem> unreviewed;
        public List<ExtBulkItem> items;
        public List<ExtBulkOp> ops;
        public bool is64;
        public Dictionary<string, ExtBulkItem> byKey;
        public ExtBulkResult res;
        public Func<ExtBulkOp, string> opKey;

        internal bool IsCatalogInstall(ExtBulkOp op)
        {
            // True only for ops whose Kind is the enum's default value and whose key appears in
            // catKeys.
            return op.Kind == default && catKeys.Contains(op.Key);
        }

        internal ExtWebItem? WebItemOf(ExtBulkItem item)
        {
            // Returns null for items that have no web entry in webOf.
            if (!webOf.TryGetValue(item.Key, out var web)) return null;
            return web;
        }
    }
}
