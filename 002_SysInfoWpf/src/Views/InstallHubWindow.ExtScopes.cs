/*
 * Nested helper classes for InstallHubWindow, each holding values that its creator fills in first
 * and methods that are later run as delegates, event handlers or async continuations. The
 * browser-extension helpers filter, run and describe bulk registry operations, add extension rows
 * to the list in batches on the dispatcher, and load icons, hero images and capped web downloads
 * into shared caches. Other helpers build history-row actions and switch the row between a wide
 * and a narrow grid layout, and some rank search results over one or several queries. The rest
 * cancel queued installs, build pre-check items, drive uninstall steps and react to window size,
 * focus and navigation events. Several of them read or change the owner window's fields, such as
 * _extRowsGen, _batch, _queueTotal and _compact, so the order in which their creator sets fields
 * and calls methods matters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Uninstall;
using UninstallEntry = SysInfoWpf.Services.UninstallEntry;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    private sealed partial class ExtBulkScope
    {
        // The state of one bulk run that these helpers share.
        public List<SysInfoWpf.Services.BrowserExt.ExtBulkItem> unreviewed;
        public List<SysInfoWpf.Services.BrowserExt.ExtBulkItem> items;
        public List<SysInfoWpf.Services.BrowserExt.ExtBulkOp> ops;
        public bool is64;
        /// <summary>
        /// Maps an item key to its bulk item; OpName, HasExt and ToEnableItem all look up through
        /// this map.
        /// </summary>
        public Dictionary<string, SysInfoWpf.Services.BrowserExt.ExtBulkItem> byKey;
        /// <summary>
        /// IsRemoved reads res.Failed, so res must be assigned (normally from RunBulk's result)
        /// before IsRemoved is called.
        /// </summary>
        public SysInfoWpf.Services.BrowserExt.ExtBulkResult res;

        /// <summary>
        /// Every op that is not a DeleteKey passes; a DeleteKey passes only when no unreviewed item
        /// shares its key, so deletions of unreviewed items are dropped. Each call scans the whole
        /// unreviewed list.
        /// </summary>
        internal bool KeepOp(SysInfoWpf.Services.BrowserExt.ExtBulkOp o)
        {
            return o.Kind != SysInfoWpf.Services.BrowserExt.ExtBulkOpKind.DeleteKey || unreviewed.All(u => u.Key != o.Key);
        }

        /// <summary>
        /// Runs the ops against a Win32ExtRegistry with the 64-bit flag; any failure that Execute
        /// reports through the callback is logged as a warning naming the op kind and extension id.
        /// </summary>
        internal SysInfoWpf.Services.BrowserExt.ExtBulkResult RunBulk()
        {
            return SysInfoWpf.Services.BrowserExt.ExtBulkLogic.Execute(new SysInfoWpf.Services.BrowserExt.Win32ExtRegistry(), items, ops, is64, delegate (SysInfoWpf.Services.BrowserExt.ExtBulkOp op, Exception ex)
            {
                SysInfoWpf.Services.Diag.Log("InstallHub", "Warn", "browserext bulk " + op.Kind.ToString() + " " + op.ExtId, ex);
            });
        }

        /// <summary>
        /// Prefers the item's display name and falls back to the op's raw extension id when the key
        /// has no entry in byKey.
        /// </summary>
        internal string OpName(SysInfoWpf.Services.BrowserExt.ExtBulkOp o)
        {
            SysInfoWpf.Services.BrowserExt.ExtBulkItem v;
            return byKey.TryGetValue(o.Key, out v) ? v.Name : o.ExtId;
        }

        /// <summary>
        /// True only for DeleteKey ops whose key is absent from res.Failed; ops of any other kind
        /// never count as removed.
        /// </summary>
        internal bool IsRemoved(SysInfoWpf.Services.BrowserExt.ExtBulkOp o)
        {
            return o.Kind == SysInfoWpf.Services.BrowserExt.ExtBulkOpKind.DeleteKey && !res.Failed.Contains(o.Key);
        }

        /// <summary>
        /// Serves as the filter that goes with ToEnableItem: a pair passes only if its key is known
        /// and the item carries an Ext.
        /// </summary>
        internal bool HasExt(KeyValuePair<string, List<SysInfoWpf.Services.BrowserExt.BrowserKind>> kv)
        {
            SysInfoWpf.Services.BrowserExt.ExtBulkItem v;
            return byKey.TryGetValue(kv.Key, out v) && v.Ext != null;
        }

        /// <summary>
        /// Indexes byKey directly, so the key must exist (the indexer throws otherwise); filtering
        /// with HasExt first also guarantees Ext is non-null.
        /// </summary>
        internal ExtEnablePanel.Item ToEnableItem(KeyValuePair<string, List<SysInfoWpf.Services.BrowserExt.BrowserKind>> kv)
        {
            return new ExtEnablePanel.Item(byKey[kv.Key].Ext, kv.Value);
        }
    }

    /// <summary>
    /// Applies the same keep rule as ExtBulkScope.KeepOp, but checks a hash set of keys to skip, so
    /// each op costs a single lookup.
    /// </summary>
    private sealed class ExtSkipScope
    {
        public HashSet<string> skip;

        internal bool KeepOp(SysInfoWpf.Services.BrowserExt.ExtBulkOp o)
        {
            return o.Kind != SysInfoWpf.Services.BrowserExt.ExtBulkOpKind.DeleteKey || !skip.Contains(o.Key);
        }
    }

    private sealed class ExtWebKeyScope
    {
        public string k;

        /// <summary>
        /// The dictionary key matches only with the "cws-" prefix added; for example, key "abc"
        /// matches only when k equals "cws-abc".
        /// </summary>
        internal bool Matches(KeyValuePair<string, SysInfoWpf.Services.BrowserExt.ExtWebItem> kv)
        {
            return "cws-" + kv.Key == k;
        }
    }

    /// <summary>
    /// Adds extension rows to _extList in chunks of ExtRowsBatch. Each chunk stops as soon as
    /// owner._extRowsGen no longer equals gen, so a chain started for an older generation adds
    /// nothing more.
    /// </summary>
    private sealed class ExtRowsLoader
    {
        public InstallHubWindow owner;

        public int gen;

        /// <summary>
        /// Row factories are invoked only when their chunk runs, so each row is built lazily, just
        /// before it is added.
        /// </summary>
        public List<Func<Border>> rows;

        internal void AppendBatch(int from)
        {
            // Each chunk is queued at Background priority and schedules the next one itself
            // instead of looping, which lets input and rendering run between chunks.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
            {
                if (gen != owner._extRowsGen)
                {
                    return;
                }
                // For example, with 25 rows and a batch size of 10 the chunks cover 0–10, 10–20
                // and 20–25; the last one stops scheduling because end equals rows.Count.
                int end = Math.Min(rows.Count, from + ExtRowsBatch);
                for (int i = from; i < end; i++)
                {
                    owner._extList.Children.Add(rows[i]());
                }
                if (end < rows.Count)
                {
                    AppendBatch(end);
                }
            });
        }
    }

    /// <summary>
    /// Runs the first chunk synchronously, starting at from, then hands the remainder to
    /// loader.AppendBatch; it uses the same generation check.
    /// </summary>
    private sealed class ExtRowsStep
    {
        public int from;

        public ExtRowsLoader loader;

        internal void Run()
        {
            if (loader.gen != loader.owner._extRowsGen)
            {
                return;
            }
            int end = Math.Min(loader.rows.Count, from + ExtRowsBatch);
            for (int i = from; i < end; i++)
            {
                loader.owner._extList.Children.Add(loader.rows[i]());
            }
            if (end < loader.rows.Count)
            {
                loader.AppendBatch(end);
            }
        }
    }

    private sealed class ExtIconScope
    {
        public string localPath;

        public string? iconUrl;

        public Image im;

        /// <summary>
        /// Catalog fetch errors are logged silently; when no image comes back, the Image keeps
        /// whatever source it already had.
        /// </summary>
        internal async Task LoadCatalogIconAsync()
        {
            ImageSource? img = null;
            try
            {
                img = await AppIconFetcher.FromCatalogAsync(iconUrl, 1L);
            }
            catch (Exception ex)
            {
                Diag.Silent("InstallHub.extIcon", ex);
            }
            if (img != null)
            {
                im.Source = img;
            }
        }
    }

    private sealed class ExtLocalIconScope
    {
        public Image image;

        public ExtIconScope source;

        internal async Task LoadAsync()
        {
            // Loads the local icon on a thread-pool thread; the Source assignment after the await
            // runs on the context that started LoadAsync.
            var img = await Task.Run(() => LoadLocalExtIcon(source.localPath));
            if (img != null)
            {
                image.Source = img;
            }
        }
    }

    private sealed class ExtWebIconScope
    {
        public string url;

        public Image im;

        internal async Task LoadAsync()
        {
            var img = await ExtWebIconAsync(url);
            if (img != null)
            {
                im.Source = img;
            }
        }
    }

    /// <summary>
    /// Downloads one image under a byte limit, decodes it at decodeWidth and records the result,
    /// null included, in a shared cache bounded by cap.
    /// </summary>
    private sealed class ExtWebImageScope
    {
        public string url;

        public long maxBytes;

        public int decodeWidth;

        public System.Collections.Concurrent.ConcurrentDictionary<string, ImageSource?> cache;

        public int cap;

        /// <summary>
        /// Takes and ignores a string so it fits a delegate shape keyed by a string; it always
        /// fetches this scope's url.
        /// </summary>
        internal Task<ImageSource?> Fetch(string _)
        {
            return FetchAsync();
        }

        internal async Task<ImageSource?> FetchAsync()
        {
            ImageSource? img = null;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the Content-Length check
                // runs before any body bytes are read.
                using (var resp = await ExtWebHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        int read;
                        // A response with no Content-Length still goes ahead; the read loop below
                        // enforces maxBytes on the bytes actually received.
                        if (!resp.Content.Headers.ContentLength.HasValue || resp.Content.Headers.ContentLength.GetValueOrDefault() <= maxBytes)
                        {
                            using var s = await resp.Content.ReadAsStreamAsync();
                            var ms = new MemoryStream();
                            var buf = new byte[16384];
                            long total = 0L;
                            while ((read = await s.ReadAsync(buf)) > 0)
                            {
                                total += read;
                                // For example, with maxBytes 100000 the seventh full 16384-byte
                                // read brings total to 114688, so ms is set to null and nothing is
                                // decoded.
                                if (total > maxBytes)
                                {
                                    ms = null;
                                    break;
                                }
                                ms.Write(buf, 0, read);
                            }
                            if (ms != null)
                            {
                                // BitmapImage reads StreamSource from its current position, so the
                                // buffer is rewound after being written.
                                ms.Position = 0L;
                                img = await Task.Run(delegate
                                {
                                    var bitmapImage = new BitmapImage();
                                    bitmapImage.BeginInit();
                                    // OnLoad makes EndInit read the whole stream, and Freeze lets
                                    // the bitmap, built on a pool thread, be used from the UI
                                    // thread.
                                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                    bitmapImage.DecodePixelWidth = decodeWidth;
                                    bitmapImage.StreamSource = ms;
                                    bitmapImage.EndInit();
                                    bitmapImage.Freeze();
                                    return (ImageSource)bitmapImage;
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Diag.Silent("InstallHub.extWebImg", ex);
            }
            // Failures store null as well, so a failed url stays cached. Once the cache holds cap
            // entries, new results are still returned but not stored.
            if (cache.Count < cap)
            {
                cache[url] = img;
            }
            return img;
        }
    }

    private sealed class ExtCardScope
    {
        public ExtRowSpec s;

        public Border card;

        public Border hero;

        public Image big;

        public string key;

        /// <summary>
        /// Border colours are set as resource references, so a theme change updates the hovered and
        /// normal colours as well.
        /// </summary>
        internal void OnMouseEnter(object? a, MouseEventArgs _)
        {
            card.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        }

        internal void OnMouseLeave(object? a, MouseEventArgs _)
        {
            card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        }

        /// <summary>
        /// Tries a store hero image first, decoded at width 480 into the _extWebHeroes cache with a
        /// cap of 256; if that yields nothing, it falls back to the icon source.
        /// </summary>
        internal async Task LoadHeroAsync()
        {
            if (SysInfoWpf.Services.BrowserExt.ExtWebSearchLogic.IsStoreIcon(s.HeroUrl))
            {
                var heroImg = await ExtWebImageAsync(s.HeroUrl, ExtWebMaxHeroBytes, 480, _extWebHeroes, 256);
                if (heroImg != null)
                {
                    var imageBrush = new ImageBrush(heroImg)
                    {
                        Stretch = Stretch.UniformToFill,
                        AlignmentY = AlignmentY.Top,
                    };
                    // The brush fills the hero area aligned to the top, is frozen, and replaces
                    // the hero's child, so the icon path below is skipped.
                    imageBrush.Freeze();
                    hero.Background = imageBrush;
                    hero.Child = null;
                    return;
                }
            }
            if (s.IconSource == null)
            {
                return;
            }
            ImageSource? iconImg = null;
            try
            {
                iconImg = await s.IconSource();
            }
            catch (Exception ex)
            {
                Diag.Silent("InstallHub.extHero", ex);
            }
            // Only an icon that actually loaded is shown in big and used to tint the hero;
            // exceptions from the icon source are logged silently.
            if (iconImg != null)
            {
                big.Source = iconImg;
                TintHero(hero, iconImg, key);
            }
        }
    }

    private sealed class ExtCardPickScope
    {
        public CheckBox cb;

        public ExtCardScope cardScope;

        internal void OnPickChanged(object? a, RoutedEventArgs _)
        {
            // Only an explicit true is passed as checked; a null (indeterminate) state is reported
            // as false.
            cardScope.s.OnPick?.Invoke(cb.IsChecked == true);
        }
    }

    private sealed class HistoryRowScope
    {
        public WrapPanel? acts;

        public InstallHubWindow owner;

        public AppItem item;

        public InstallJob? j;

        public Grid g;

        public FrameworkElement? icon;

        public bool? narrow;

        public ColumnDefinition? statusCol;

        public StackPanel? text;

        public Border? pill;

        /// <summary>
        /// acts must be set before this is called. ShowOnDisabled keeps the tooltip visible on a
        /// disabled button so it can still explain the button's state.
        /// </summary>
        internal Button AddButton(string label, string style, string tip, bool enabled, Action click)
        {
            var button = new Button
            {
                Content = label,
                Padding = new Thickness(12.0, 5.0, 12.0, 5.0),
                Margin = new Thickness(6.0, 0.0, 0.0, 0.0),
                IsEnabled = enabled,
                ToolTip = tip,
                FontSize = 12.5,
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, style);
            ToolTipService.SetShowOnDisabled(button, true);
            button.Click += delegate (object? _, RoutedEventArgs e)
            {
                // Marking Click handled stops the routed event, so elements further up the tree do
                // not also respond to this button press.
                e.Handled = true;
                click();
            };
            acts!.Children.Add(button);
            return button;
        }

        internal void AddOpenButton()
        {
            // Returns early when there is no launch entry, when the entry is empty, or when a
            // button tagged "open" already exists; that tag makes repeat calls harmless.
            if (!owner._launchOf.TryGetValue(item.Id, out var launch) || launch.Length == 0 || acts!.Children.OfType<FrameworkElement>().Any(c => Equals(c.Tag, "open")))
            {
                return;
            }
            var open = owner.OpenAppButton(item, launch);
            open.Tag = "open";
            // The open button goes first, and Relayout runs again because the total button width
            // has changed.
            acts.Children.Insert(0, open);
            Relayout();
        }

        internal void Uninstall()
        {
            owner.UninstallFromHistory(item);
        }

        internal void Reinstall()
        {
            owner.ReinstallFromHistory(j, item);
        }

        internal void UninstallAgain()
        {
            owner.UninstallFromHistory(item);
        }

        internal void ShowDetail()
        {
            owner.ShowHistoryDetail(j, item);
        }

        /// <summary>
        /// Buttons are measured at infinite size to get their natural widths. The row turns narrow
        /// when the grid is narrower than icon width plus margins, HistoryNameMinWidth, the 170
        /// status column and all buttons; for example, 40 + 200 + 170 + 180 gives a threshold of
        /// 590.
        /// </summary>
        internal void Relayout()
        {
            double actualWidth = g.ActualWidth;
            // ActualWidth is zero before layout, so the method waits; OnLoaded and OnSizeChanged
            // call it again once sizes exist.
            if (actualWidth <= 0.0)
            {
                return;
            }
            double buttonsWidth = 0.0;
            foreach (UIElement child in acts!.Children)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                buttonsWidth += child.DesiredSize.Width;
            }
            double iconWidth = icon!.ActualWidth + icon.Margin.Left + icon.Margin.Right;
            bool isNarrow = actualWidth < iconWidth + HistoryNameMinWidth + 170.0 + buttonsWidth;
            // narrow starts as null, so the first call with a real width always applies a layout;
            // later calls change the grid only when the mode flips.
            if (narrow == isNarrow)
            {
                return;
            }
            narrow = isNarrow;
            // Narrow mode hides the status column and stacks text in row 0, the pill in row 1 and
            // the actions in row 2, each spanning columns 1–3; wide mode puts all three in row 0,
            // in columns 1, 2 and 3.
            statusCol!.Width = isNarrow ? new GridLength(0.0) : new GridLength(170.0);
            Grid.SetRow(text, 0);
            Grid.SetColumn(text, 1);
            Grid.SetColumnSpan(text, isNarrow ? 3 : 1);
            Grid.SetRow(pill, isNarrow ? 1 : 0);
            Grid.SetColumn(pill, isNarrow ? 1 : 2);
            Grid.SetColumnSpan(pill, isNarrow ? 3 : 1);
            pill!.Margin = (isNarrow ? new Thickness(0.0, 6.0, 0.0, 0.0) : new Thickness(0.0));
            Grid.SetRow(acts, isNarrow ? 2 : 0);
            Grid.SetColumn(acts, isNarrow ? 1 : 3);
            Grid.SetColumnSpan(acts, isNarrow ? 3 : 1);
            // The -6 left margin cancels the 6 left margin on each button, so the first stacked
            // button lines up with the text above it.
            acts.Margin = (isNarrow ? new Thickness(-6.0, 8.0, 0.0, 0.0) : new Thickness(0.0));
            acts.HorizontalAlignment = HorizontalAlignment.Left;
        }

        internal void OnSizeChanged(object? a, SizeChangedEventArgs _)
        {
            Relayout();
        }

        internal void OnLoaded(object? a, RoutedEventArgs _)
        {
            Relayout();
        }
    }

    private sealed class MultiQueryScope
    {
        public List<string> queries;

        public SysInfoWpf.Services.AiSearch.AiResult ai;

        internal bool MatchesAny(AppItem a)
        {
            return queries.Any(x => TextMatch(a, x));
        }

        /// <summary>
        /// Takes the smallest rank across all queries, with the same fields as SearchScope.Rank.
        /// queries must be non-empty, because Min throws on an empty sequence.
        /// </summary>
        internal int BestRank(AppItem a)
        {
            return queries.Min(x => HubSearchRank.Rank(x, new string[3] { a.Name, a.Catalog?.Name, a.Catalog?.NameVi }, a.Id + " " + a.Publisher, string.Join(" ", new string[3] { a.CategoryVi, a.CategoryEn, a.Site }), a.Package?.DescriptionVi + " · " + a.Package?.DescriptionEn));
        }

        internal float AiScore(AppItem a)
        {
            // Returns NaN when there is no AI result or no score for this item; callers need
            // float.IsNaN, since NaN never compares equal.
            return (ai != null && ai.Scores.TryGetValue(AiKey(a), out var score)) ? score : float.NaN;
        }

        internal bool IsAiHit(AppItem a)
        {
            // Treats int.MaxValue from AiOrder as "not among the hits"; a null ai passes null
            // hits.
            return SysInfoWpf.Services.AiSearch.SemanticRank.AiOrder(ai?.Hits, AiKey(a)) != int.MaxValue;
        }
    }

    private sealed class QueueWaitScope
    {
        public AppItem a;

        public TaskCompletionSource left;

        public InstallHubWindow owner;

        public bool cancelledQueued;

        public Action callback;

        internal void OnLeft(AppItem x)
        {
            // Completes left only when the reported item is the watched one; TrySetResult makes
            // repeated reports harmless.
            if (x == a)
            {
                left!.TrySetResult();
            }
        }

        internal void PostCancelIfQueued()
        {
            // Queues CancelIfQueued on the window's dispatcher, so the queue state is changed on
            // the UI thread whichever thread calls this.
            owner.Dispatcher.BeginInvoke(CancelIfQueued);
        }

        internal void CancelIfQueued()
        {
            // Acts only while the item is still Queued; if it has already started, nothing changes
            // and cancelledQueued stays false.
            if (a.State == ItemState.Queued)
            {
                cancelledQueued = true;
                a.State = ItemState.Idle;
                // The counter and batch are updated before JobFinish, and the states and overall
                // progress are repainted after it.
                owner._queueTotal--;
                owner._batch.Remove(a);
                owner.JobFinish(a);
                owner.RenderStates();
                owner.UpdateOverall();
            }
        }
    }

    private sealed class PreCheckScope
    {
        public List<string> procs;

        internal PreCheckItem ToPreCheckItem(AppItem a)
        {
            // The installer type defaults to Winget and the size to 0 when the catalog has no
            // direct version. The machine-level flag is set for MSI installers or when the
            // approved scope is "machine", ignoring case.
            string probe = HubDecisionLogic.RunningProbeName(a.Name, a.Catalog?.Name, procs);
            return new PreCheckItem(probe, a.Catalog?.DirectVersion?.Type ?? InstallerType.Winget, a.Catalog?.DirectVersion?.Size ?? 0, a.Catalog?.DirectVersion?.Type == InstallerType.Msi || string.Equals(a.Catalog?.ApprovedScope, "machine", StringComparison.OrdinalIgnoreCase), a.IsInstalled);
        }
    }

    private sealed class DequeueScope
    {
        public InstallHubWindow owner;

        public AppItem a;

        internal void Dequeue()
        {
            owner.Dequeue(a);
        }
    }

    private sealed class QueueCardScope
    {
        public WrapPanel acts;

        public AppItem item;

        public DequeueScope parent;

        internal void AddAction(string label, string tip, bool enabled, Action click)
        {
            // The button's second text argument combines the label with the item name, so each
            // card's buttons are told apart per app.
            acts!.Children.Add(CardActionButton(label, tip, label + " " + item.Name, enabled, click));
        }

        internal void Recheck()
        {
            parent.owner.Recheck(item);
        }

        /// <summary>
        /// Marks the item selected and repaints before switching to the Review step.
        /// </summary>
        internal void SelectForReview()
        {
            item.Selected = true;
            parent.owner.RenderStates();
            parent.owner.SetStep(HubStep.Review);
        }

        internal void SelectForReviewAlt()
        {
            item.Selected = true;
            parent.owner.RenderStates();
            parent.owner.SetStep(HubStep.Review);
        }

        internal void OpenSite()
        {
            parent.owner.OpenSite(item);
        }

        internal void RemoveFromBatch()
        {
            parent.owner._batch.Remove(item);
            parent.owner._batchSig = null;
            parent.owner.PaintProgress();
        }
    }

    private sealed class WindowScope
    {
        public string? downKey;

        public Border searchBox;

        public System.Windows.Shapes.Path glass;

        public TextBlock agreeText;

        public DispatcherTimer awake;

        public InstallHubWindow owner;

        /// <summary>
        /// A press on the "Chev" text of the entry with an empty key toggles the apps branch at
        /// once and clears downKey, so the following mouse-up does nothing.
        /// </summary>
        internal void OnNavMouseDown(object _, MouseButtonEventArgs e)
        {
            downKey = owner._navKey;
            if (e.OriginalSource is TextBlock { Name: "Chev" } textBlock && textBlock.DataContext is NavEntry { Header: false, Key: "" })
            {
                owner.ToggleAppsBranch();
                e.Handled = true;
                downKey = null;
            }
        }

        internal void OnNavMouseUp(object _, MouseButtonEventArgs e)
        {
            // Otherwise the branch toggles on release only when the empty-key entry was current at
            // press, is the container under the pointer, and is still current.
            if (downKey == "" && e.OriginalSource is DependencyObject dependencyObject && ItemsControl.ContainerFromElement(owner._nav, dependencyObject) is ListBoxItem { DataContext: NavEntry { Header: false, Key: "" } } && owner._navKey == "")
            {
                owner.ToggleAppsBranch();
            }
            downKey = null;
        }

        /// <summary>
        /// The box counts as hot when it is hovered or the query box has focus, and this is worked
        /// out again on every event; leaving with the mouse while focused keeps the accent.
        /// </summary>
        internal void PaintSearchBox()
        {
            bool hot = searchBox.IsMouseOver || owner._query.IsKeyboardFocused;
            searchBox.SetResourceReference(Border.BorderBrushProperty, (string)(hot ? "HubAccentBrush" : "HubCardBorderBrush"));
            glass.SetResourceReference(Shape.StrokeProperty, (string)(hot ? "AccentBrush" : "TextMutedBrush"));
        }

        internal void OnSearchMouseEnter(object? _, MouseEventArgs __)
        {
            PaintSearchBox();
        }

        internal void OnSearchMouseLeave(object? _, MouseEventArgs __)
        {
            PaintSearchBox();
        }

        internal void OnQueryGotFocus(object? _, KeyboardFocusChangedEventArgs __)
        {
            PaintSearchBox();
        }

        internal void OnQueryLostFocus(object? _, KeyboardFocusChangedEventArgs __)
        {
            PaintSearchBox();
        }

        internal void OnAgreeSizeChanged(object? _, SizeChangedEventArgs e)
        {
            // Leaves 56 pixels of room and never goes below 120; for example, a width of 300 gives
            // 244, and a width of 150 gives 120.
            agreeText.MaxWidth = Math.Max(120.0, e.NewSize.Width - 56.0);
        }

        internal void OnWindowSizeChanged(object? _, SizeChangedEventArgs e2)
        {
            // Below 1100 wide the side column narrows and the search box is capped at 240. Below
            // 700 high the window turns compact, ApplyCompact runs only when that flag flips, and
            // ApplyDockMode runs on every resize.
            owner._sideCol.Width = new GridLength(owner.ActualWidth < 1100.0 ? SideNarrow : SideWide);
            searchBox.MaxWidth = ((owner.ActualWidth < 1100.0) ? 240.0 : double.PositiveInfinity);
            bool compact = owner.ActualHeight < 700.0;
            if (compact != owner._compact)
            {
                owner._compact = compact;
                owner.ApplyCompact(compact);
            }
            owner.ApplyDockMode();
        }

        internal void OnClosed(object? _, EventArgs __)
        {
            // Stops the awake timer and turns InstallAwakeGuard off once the window closes.
            awake.Stop();
            InstallAwakeGuard.Set(on: false);
        }
    }

    private sealed class UninstallScope
    {
        public string? name;

        public AppItem a;

        public UninstallEntry? entry;

        public CancellationToken ct;

        internal UninstallEntry? FindEntry()
        {
            // name must be set before this is called; the catalog name is passed as a second
            // candidate for the lookup.
            return UninstallEngine.Find(name!, a.Catalog?.Name);
        }

        internal string GuessInstallDir()
        {
            return UninstallEngine.GuessInstallDir(entry!, json: false);
        }

        /// <summary>
        /// With no uninstall entry, the app counts as gone when FindInstalled returns no display
        /// name; otherwise the entry itself is checked.
        /// </summary>
        internal bool IsGone()
        {
            if (entry == null)
            {
                return AppIconFetcher.FindInstalled(name, a.Catalog?.Name, Pub(a)).DisplayName == null;
            }
            return !UninstallEngine.StillThere(entry);
        }

        internal (ProcResult, bool) WingetUninstall()
        {
            return AppCenterService.Act(WingetAction.Uninstall, a.Id, false, false);
        }

        internal bool WaitUninstallers()
        {
            // Waits with 1800 as the limit, and stops early when scope.ct is cancelled.
            return UninstallEngine.WaitUninstallers(null, 1800, ct);
        }
    }

    private sealed class UninstallRunScope
    {
        public string? exe;

        public string? args;

        public UninstallScope scope;

        internal RunResult Run()
        {
            // exe, args and scope.entry must all be set; the last argument is true only for
            // entries in the CurrentUser hive.
            return UninstallEngine.Run(exe!, args!, scope.ct, 1800, default(CancellationToken), null, scope.entry!.Hive == Microsoft.Win32.RegistryHive.CurrentUser);
        }
    }

    private sealed class ExtRankScope
    {
        public BrowserExtension e;

        public InstallHubWindow owner;

        internal int Rank(string s)
        {
            // Ranks against the display name alone, then id with publisher, the group text, and
            // both descriptions joined by " · ".
            return HubSearchRank.Rank(s, new string[1] { e.DisplayName }, e.Id + " " + e.Publisher, owner.ExtGroupText(e), e.DescriptionVi + " · " + e.DescriptionEn);
        }
    }

    private sealed partial class SearchScope
    {
        public InstallHubWindow owner;

        public string? q;

        public SysInfoWpf.Services.AiSearch.AiResult? extRes;

        public SysInfoWpf.Services.AiSearch.AiResult ai;

        /// <summary>
        /// Items carrying an extension are matched and ranked with the owner's extension logic;
        /// other items use TextMatch and HubSearchRank on name, catalog names, id, publisher,
        /// categories, site and descriptions.
        /// </summary>
        internal bool Matches(AppItem a)
        {
            return (a.Ext != null) ? owner.ExtTextMatch(a.Ext, q) : TextMatch(a, q);
        }

        internal int Rank(AppItem a)
        {
            return (a.Ext != null) ? owner.ExtTier(a.Ext, q) : HubSearchRank.Rank(q, new string[3] { a.Name, a.Catalog?.Name, a.Catalog?.NameVi }, a.Id + " " + a.Publisher, string.Join(" ", new string[3] { a.CategoryVi, a.CategoryEn, a.Site }), a.Package?.DescriptionVi + " · " + a.Package?.DescriptionEn);
        }
    }
}
