using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
namespace SysInfoWpf.Services;

/// <summary>
/// Translates every visible string of the application's windows from Vietnamese
/// to English, without touching the individual tool views.
///
/// How it works:
/// • Applied on every <c>Window</c> and <c>UserControl</c> <c>Loaded</c>
///   (registered as class handlers), when a context menu, tooltip or expander
///   opens, when a combo box drops down, when a tab is switched, and on every
///   language change.
/// • It walks the visual and logical trees and translates every
///   <c>TextBlock</c>, <c>Run</c>, string content of a <c>ContentControl</c>,
///   header of a <c>HeaderedContentControl</c>/<c>HeaderedItemsControl</c>/
///   <c>DataGridColumn</c>/<c>GridViewColumn</c>, string <c>ToolTip</c>,
///   automation name and window title.
/// • While English is active, TextBlocks, ContentControls, tooltips and window
///   titles get a live hook, so a Vietnamese value written later is translated
///   the moment it is set.
/// • A periodic sweep over the visible windows catches what is left.
///
/// Translation is one-way: switching back to Vietnamese leaves text that was
/// already translated as it is.
/// </summary>
public static class ToolsI18n
{
    // Attached properties holding the last value each element showed when a
    // translation pass reached it.
    private static readonly DependencyProperty OrigTextProp =
        DependencyProperty.RegisterAttached("I18nOrigText", typeof(string), typeof(ToolsI18n), new PropertyMetadata(null));
    private static readonly DependencyProperty OrigContentProp =
        DependencyProperty.RegisterAttached("I18nOrigContent", typeof(string), typeof(ToolsI18n), new PropertyMetadata(null));
    private static readonly DependencyProperty OrigHeaderProp =
        DependencyProperty.RegisterAttached("I18nOrigHeader", typeof(string), typeof(ToolsI18n), new PropertyMetadata(null));
    private static readonly DependencyProperty OrigTipProp =
        DependencyProperty.RegisterAttached("I18nOrigTip", typeof(string), typeof(ToolsI18n), new PropertyMetadata(null));
    private static readonly DependencyProperty OrigTitleProp =
        DependencyProperty.RegisterAttached("I18nOrigTitle", typeof(string), typeof(ToolsI18n), new PropertyMetadata(null));

    private static bool _hooksRegistered;

    // ── Live hooks ──────────────────────────────────────────────────────
    // Many views assign user-facing strings in CODE, and bindings refresh back
    // to Vietnamese, so a one-shot pass cannot keep them translated. Each
    // TextBlock/ContentControl reached while English is active gets an attached
    // flag, is translated on load, and then subscribes to its own text property
    // so any later Vietnamese value (from code or binding) is rewritten to
    // English immediately. EN-only and reentrancy-guarded.
    private static readonly DependencyProperty LiveHookedProp =
        DependencyProperty.RegisterAttached("LiveHooked", typeof(bool), typeof(ToolsI18n), new PropertyMetadata(false));
    private static readonly DependencyPropertyDescriptor TextDesc =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    private static readonly DependencyPropertyDescriptor ContentDesc =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));
    private static readonly DependencyPropertyDescriptor ToolTipDesc =
        DependencyPropertyDescriptor.FromProperty(FrameworkElement.ToolTipProperty, typeof(FrameworkElement));
    private static bool _liveGuard;
    // Late-build diagnostics. While the periodic sweep runs, any element that still
    // shows Vietnamese although the catalog has an English translation is logged once
    // to <c>AppPaths.Temp\i18n_late.txt</c> as <c>type · element name · text</c>.
    private static bool _inTimer;
    private static readonly HashSet<string> _lateSeen =
        new(StringComparer.Ordinal);
    private static readonly DependencyPropertyDescriptor RunDesc =
        DependencyPropertyDescriptor.FromProperty(Run.TextProperty, typeof(Run));
    // String properties of the HeroBanner control, translated by reflection.
    private static readonly string[] HeroProps =
        { "Title", "Subtitle", "ActionText", "SecondaryActionText", "StatusLine", "LiveText", "StageText", "RingCaption" };
    private static readonly ConditionalWeakTable<object, string[]> _heroOrig = new();
    private static readonly DependencyPropertyDescriptor TitleDesc =
        DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window));

    /// <summary>
    /// Touching any member of this class registers the global hooks and starts the sweep timer.
    /// </summary>
    static ToolsI18n()
    {
        EnsureGlobalHooks();
    }

    public static void EnsureGlobalHooks()
    {
        if (_hooksRegistered) return;
        // Set before the registrations run, so a throw part-way through is never retried and no
        // class handler can ever be registered twice.
        _hooksRegistered = true;
        try
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded));
            // Covers embedded tools (loaded into a host without a Window of
            // their own).
            EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnElementLoaded));
            // Context menus and tooltips are separate roots that are not part of
            // their owner's Loaded tree, so translate each the moment it opens.
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
                new RoutedEventHandler(OnElementLoaded));
            EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
                new RoutedEventHandler(OnElementLoaded));
            // Combo boxes: items set from code after Loaded are translated
            // again each time the dropdown opens.
            EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnComboLoaded));
            // Tab content is built lazily on selection, so translate again on
            // SelectionChanged.
            EventManager.RegisterClassHandler(typeof(TabControl), Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler(OnTabSelectionChanged));
            EventManager.RegisterClassHandler(typeof(Expander), Expander.ExpandedEvent,
                new RoutedEventHandler(OnElementLoaded));

            // Catch-all: strings assigned in code after the last pass are
            // translated by a periodic sweep over the visible, non-minimized
            // windows. EN-only; the timer runs on the UI thread.
            var sweep = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(650) };
            sweep.Tick += (s, e) =>
            {
                try
                {
                    // The sweep keeps ticking every 650 ms in Vietnamese but does nothing there;
                    // minimized and hidden windows are skipped.
                    if (!LanguageManager.IsEnglish) return;
                    var app = Application.Current;
                    if (app == null) return;
                    // ReportLate logs only while this flag is set, so load, tab and
                    // language-change passes never write the late log.
                    _inTimer = true;
                    try
                    {
                        foreach (Window w in app.Windows)
                            if (w != null && w.IsVisible && w.WindowState != WindowState.Minimized)
                                ApplyVisible(w, true);
                    }
                    finally { _inTimer = false; }
                }
                catch { }
            };
            sweep.Start();

            LanguageManager.LanguageChanged += () =>
            {
                try
                {
                    var app = Application.Current;
                    if (app == null) return;
                    // Re-apply to every open window on the dispatcher, after the
                    // other language-change handlers have run.
                    app.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            bool en = LanguageManager.IsEnglish;
                            foreach (Window w in app.Windows)
                                if (w != null)
                                    Apply(w, en);
                        }
                        catch { }
                    }));
                }
                catch { }
            };
        }
        catch { }
    }
    // Logs a TextBlock/ContentControl that still shows Vietnamese although the catalog
    // has an English translation for it. Only active when missing translations are logged.
    private static void ReportLate(FrameworkElement fe)
    {
        if (!LanguageManager.LogMissing) return;
        try
        {
            string? t;
            t = fe is TextBlock ? ((TextBlock)fe).Text : (fe as ContentControl)?.Content as string;
            if (string.IsNullOrEmpty(t) || !LanguageManager.HasVietnamese(t)) return;
            string mapped = LanguageManager.Translate(t, true);
            // An unchanged result means the catalog has no entry; Vietnamese left in the result
            // means it is only partly covered. Neither is logged as late.
            if (mapped == t || LanguageManager.HasVietnamese(mapped)) return;
            string name = "";
            // Climbs visual parents first and falls back to logical parents, stopping at the first
            // ancestor with a Name; the name stays empty when no ancestor has one.
            for (DependencyObject? cur = fe; cur != null && name.Length == 0;
                 cur = VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur))
            {
                if (cur is FrameworkElement f && !string.IsNullOrEmpty(f.Name)) name = f.Name;
            }
            bool hooked = (bool)fe.GetValue(LiveHookedProp);
            var line = (hooked ? "[hooked] " : "[not hooked] ") + fe.GetType().Name + " · " + name
                + " · " + t.Replace("\n", "\\n");
            // At most 2000 distinct lines are logged per run. The hooked flag is part of the key,
            // so the same element and text can appear once as hooked and once as not hooked.
            lock (_lateSeen) { if (_lateSeen.Count >= 2000 || !_lateSeen.Add(line)) return; }
            string path = System.IO.Path.Combine(AppPaths.Temp, "i18n_late.txt");
            // The write happens off the UI thread; taking the same lock serializes appends from
            // overlapping tasks. The timestamp is added here, so it is not part of the dedup key.
            Task.Run(() => { try { lock (_lateSeen) { System.IO.Directory.CreateDirectory(AppPaths.Temp);
                System.IO.File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine); } } catch { } });
        }
        catch { }
    }
    private static void LiveHook(FrameworkElement fe)
    {
        if ((bool)fe.GetValue(LiveHookedProp)) return;
        // Remove before adding so repeated passes never stack duplicate handlers.
        fe.Loaded -= OnLiveLoaded;
        fe.Loaded += OnLiveLoaded;
        fe.Unloaded -= OnLiveUnloaded;
        fe.Unloaded += OnLiveUnloaded;
        // Loaded has already fired for an element that is on screen and will not fire again, so
        // the handler is run directly; it never reads its event args.
        if (fe.IsLoaded) OnLiveLoaded(fe, null!);
    }
    private static void OnLiveLoaded(object sender, RoutedEventArgs e)
    {
        if (!LanguageManager.IsEnglish || sender is not FrameworkElement fe
            || (bool)fe.GetValue(LiveHookedProp)) return;
        // The flag is set before subscribing, so a second Loaded while still hooked returns early
        // and never stacks a second value-changed handler.
        fe.SetValue(LiveHookedProp, true);
        if (fe is TextBlock tb)
        {
            TextDesc.AddValueChanged(tb, OnLiveTextChanged);
            OnLiveTextChanged(tb, EventArgs.Empty);
            // Hook each leaf Run too, so inline text rewritten later is
            // translated as well.
            foreach (var r in Runs(tb.Inlines))
            {
                RunDesc.AddValueChanged(r, OnLiveRunChanged);
                OnLiveRunChanged(r, EventArgs.Empty);
            }
        }
        else if (fe is ContentControl cc && fe is not Window)
        {
            ContentDesc.AddValueChanged(cc, OnLiveContentChanged);
            OnLiveContentChanged(cc, EventArgs.Empty);
        }
        // Every hooked element, including TextBlocks and ContentControls, also tracks its string
        // ToolTip.
        ToolTipDesc.AddValueChanged(fe, OnLiveToolTipChanged);
        OnLiveToolTipChanged(fe, EventArgs.Empty);
    }
    private static void OnLiveUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || !(bool)fe.GetValue(LiveHookedProp)) return;
        // Clearing the flag lets the next Loaded while English is active hook the element again;
        // the Loaded and Unloaded subscriptions themselves stay in place.
        fe.SetValue(LiveHookedProp, false);
        if (fe is TextBlock tb)
        {
            TextDesc.RemoveValueChanged(tb, OnLiveTextChanged);
            foreach (var r in Runs(tb.Inlines)) RunDesc.RemoveValueChanged(r, OnLiveRunChanged);
        }
        else if (fe is ContentControl cc) ContentDesc.RemoveValueChanged(cc, OnLiveContentChanged);
        ToolTipDesc.RemoveValueChanged(fe, OnLiveToolTipChanged);
    }
    private static string? LiveTr(string? s)
    {
        if (!LanguageManager.IsEnglish || string.IsNullOrEmpty(s) || !LanguageManager.HasVietnamese(s)) return null;
        var r = LanguageManager.Translate(s, true);
        // Null means "leave as is": English not active, empty text, no Vietnamese, or a
        // translation identical to the input.
        return r != null && r != s ? r : null;
    }

    private static void OnLiveTextChanged(object sender, EventArgs e)
    {
        // SetCurrentValue below raises this same value-changed callback again; the shared guard
        // turns that nested call into a no-op instead of a recursion.
        if (_liveGuard || sender is not TextBlock tb) return;
        // Only single plain-Run blocks: leave inline-composed content alone.
        if (tb.Inlines.Count > 1 || tb.Inlines.FirstInline is Span || tb.Inlines.FirstInline is InlineUIContainer) return;
        var tr = LiveTr(tb.Text);
        if (tr == null) return;
        _liveGuard = true;
        try { tb.SetCurrentValue(TextBlock.TextProperty, tr); }
        catch { }
        finally { _liveGuard = false; }
    }
    /// <summary>Depth-first selection of every leaf <see cref="Run"/> under the inline tree.</summary>
    private static IEnumerable<Run> Runs(InlineCollection? inlines)
    {
        if (inlines == null) yield break;
        foreach (var i in inlines)
        {
            if (i is Run r) yield return r;
            else if (i is Span s) foreach (var r2 in Runs(s.Inlines)) yield return r2;
        }
    }
    private static void OnLiveRunChanged(object sender, EventArgs e)
    {
        if (_liveGuard || sender is not Run r) return;
        var tr = LiveTr(r.Text);
        if (tr == null) return;
        _liveGuard = true;
        try { r.SetCurrentValue(Run.TextProperty, tr); }
        catch { }
        finally { _liveGuard = false; }
    }
    private static void OnLiveContentChanged(object sender, EventArgs e)
    {
        if (_liveGuard || sender is not ContentControl cc || cc.Content is not string s) return;
        var tr = LiveTr(s);
        if (tr == null) return;
        _liveGuard = true;
        try { cc.SetCurrentValue(ContentControl.ContentProperty, tr); }
        catch { }
        finally { _liveGuard = false; }
    }
    private static void OnLiveToolTipChanged(object sender, EventArgs e)
    {
        if (_liveGuard || sender is not FrameworkElement fe || fe.ToolTip is not string s) return;
        var tr = LiveTr(s);
        if (tr == null) return;
        _liveGuard = true;
        try { fe.SetCurrentValue(FrameworkElement.ToolTipProperty, tr); }
        catch { }
        finally { _liveGuard = false; }
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Window w)
            {
                if (LanguageManager.IsEnglish) Apply(w, true);
                // Runs on every window load regardless of language.
                FillAccessibleNames(w);
            }
        }
        catch { }
    }

    /// <summary>
    /// Fills the accessibility / UI-automation names under <paramref name="root"/> through
    /// <c>AccessibleNames</c> and returns the count it reports.
    /// </summary>
    public static int FillAccessibleNames(DependencyObject root)
    {
        // StartSweep is called before each Fill, once per loaded window, UserControl, opened menu,
        // tooltip or expander.
        AccessibleNames.StartSweep();
        return AccessibleNames.Fill(root);
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        try { if (sender is DependencyObject d) { if (LanguageManager.IsEnglish) Apply(d, true); FillAccessibleNames(d); } }
        catch { }
    }

    private static void OnComboLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox cb) return;
        cb.DropDownOpened -= OnComboDropDownOpened;
        cb.DropDownOpened += OnComboDropDownOpened;
    }
    private static void OnComboDropDownOpened(object? sender, EventArgs e)
    {
        try { if (sender is ComboBox cb && LanguageManager.IsEnglish) Apply(cb, true); }
        catch { }
    }
    private static void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try { if (sender is TabControl tc && LanguageManager.IsEnglish) Apply(tc, true); }
        catch { }
    }

    /// <summary>
    /// Uses the language active at call time; with Vietnamese it only records originals and changes
    /// no text.
    /// </summary>
    public static void ApplyIn(DependencyObject root) => Apply(root, LanguageManager.IsEnglish);

    public static void Apply(DependencyObject root, bool english)
    {
        if (root == null) return;
        EnsureGlobalHooks();
        try
        {
            // A fresh set per call; visual and logical trees overlap and can reach the same node
            // twice, and the set keeps each node to one visit per pass.
            var visited = new HashSet<DependencyObject>();
            Walk(root, english, visited);
        }
        catch (Exception ex) { Diag.Silent("ToolsI18n.Apply", ex); }
    }

    /// <summary>
    /// Same as <see cref="Apply"/>, but skips every element that is not
    /// <c>Visible</c> together with its subtree. Used by the periodic sweep.
    /// </summary>
    public static void ApplyVisible(DependencyObject root, bool english)
    {
        if (root == null) return;
        EnsureGlobalHooks();
        try
        {
            var visited = new HashSet<DependencyObject>();
            Walk(root, english, visited, visibleOnly: true);
        }
        catch (Exception ex) { Diag.Silent("ToolsI18n.ApplyVisible", ex); }
    }
    private static void Walk(DependencyObject d, bool en, HashSet<DependencyObject> visited, bool visibleOnly = false)
    {
        if (d == null || !visited.Add(d)) return;
        // In visible-only mode, hidden or collapsed elements and their subtrees are skipped.
        if (visibleOnly && d is UIElement visibleOnlyElement && visibleOnlyElement.Visibility != Visibility.Visible)
            return;

        TranslateOne(d, en, visited);

        // ToolTip / ContextMenu live off the logical tree; reach them here.
        if (d is FrameworkElement fe0)
        {
            if (fe0.ToolTip is string tipS)
            {
                SwapToolTip(fe0, tipS, en);
            }
            else if (fe0.ToolTip is DependencyObject tipObj)
            {
                Walk(tipObj, en, visited, visibleOnly);
            }

            if (fe0.ContextMenu != null)
                Walk(fe0.ContextMenu, en, visited);

            // Locally set accessibility name.
            if (en)
            {
                var cur = fe0.ReadLocalValue(System.Windows.Automation.AutomationProperties.NameProperty) as string;
                if (cur != null && cur.Length > 0 && LanguageManager.HasVietnamese(cur))
                {
                    string loc = Tr(cur);
                    if (loc != cur)
                        fe0.SetCurrentValue(System.Windows.Automation.AutomationProperties.NameProperty, loc);
                }
            }
        }

        // Popup content is a separate root; walk it explicitly.
        if (d is Popup popup && popup.Child != null)
            Walk(popup.Child, en, visited, visibleOnly);

        // DataGrid / ListView headers live in a parallel column collection that is
        // NOT part of the logical tree, so visit them explicitly.
        if (d is DataGrid grid)
        {
            foreach (var col in grid.Columns)
            if (col != null)
            {
                if (col.Header is string colHeader)
                {
                    SwapColumnHeader(col, colHeader, en);
                }
                else if (col.Header is DependencyObject colH)
                {
                    Walk(colH, en, visited, visibleOnly);
                }
            }
        }
        if (d is ListView lv && lv.View is GridView gv)
        {
            foreach (var col in gv.Columns)
            if (col != null)
            {
                if (col.Header is string gvHeader)
                {
                    SwapGridViewHeader(col, gvHeader, en);
                }
                else if (col.Header is DependencyObject gvH)
                {
                    Walk(gvH, en, visited, visibleOnly);
                }
            }
        }

        // Items added directly (no ItemsSource, no grouping, at most 200) that are
        // elements themselves are walked too.
        if (d is ItemsControl ic && d is not DataGrid && d is not TreeView)
        {
            try
            {
                // Only directly added items can be elements themselves; with an ItemsSource the
                // items are data objects. Lists above 200 items are skipped to bound the cost of
                // one pass.
                if (!ic.IsGrouping && ic.ItemsSource == null && ic.Items.Count > 0
                    && ic.Items.Count <= 200)
                    foreach (var item in ic.Items)
                        if (item is DependencyObject idp) Walk(idp, en, visited, visibleOnly);
            }
            catch { /* virtualized/custom panel; realized children walk below */ }
        }

        // Visual children: reaches template parts the logical tree does not expose.
        // `visited` prevents handling an element twice.
        if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
        {
            int n = 0;
            // Failures while counting or getting children are swallowed so one odd node does not
            // stop the rest of the pass.
            try { n = VisualTreeHelper.GetChildrenCount(d); } catch { }
            for (int i = 0; i < n; i++)
            {
                DependencyObject? child = null;
                try { child = VisualTreeHelper.GetChild(d, i); } catch { }
                if (child != null) Walk(child, en, visited, visibleOnly);
            }
        }
        // Also descend the LOGICAL tree, which reaches nodes that are logical children
        // but not visual children. `visited` prevents double handling.
        try
        {
            foreach (var child in LogicalTreeHelper.GetChildren(d))
                if (child is DependencyObject dep) Walk(dep, en, visited, visibleOnly);
        }
        catch { }
    }

    private static void TranslateOne(DependencyObject d, bool en, HashSet<DependencyObject> visited)
    {
        // During the sweep the report runs before LiveHook, so an element reached for the first
        // time is logged as "[not hooked]" even though this same pass hooks it right after.
        if (en && (d is TextBlock || (d is ContentControl && d is not Window)))
        {
            // During the periodic sweep, report text that is still untranslated.
            if (_inTimer) ReportLate((FrameworkElement)d);
            LiveHook((FrameworkElement)d);
        }

        if (d is Window winTitle)
            SwapWindowTitle(winTitle, en);

        // HeroBanner — a custom UserControl with runtime properties, not
        // ContentControl/Inline, so check by Type name and reflect.
        if (d.GetType().Name == "HeroBanner")
        {
            TranslateHero(d, en);
            return;
        }

        var tb = d as TextBlock;
        if (tb != null)
        {
            // Data-bound text is set as a current value so the binding is kept.
            if (BindingOperations.IsDataBound(tb, TextBlock.TextProperty))
            {
                SwapTextBlock(tb, en, isBound: true);
                return;
            }

            // Composed inline content (Span, InlineUIContainer, more than one
            // Run) is translated inline by inline; rewriting Text would replace
            // the inlines.
            if (tb.Inlines.Count > 1 || tb.Inlines.FirstInline is Span
                || tb.Inlines.FirstInline is InlineUIContainer)
            {
                TranslateInlines(tb.Inlines, en, visited);
                return;
            }
            // A single Run that an earlier pass already handled is translated
            // through the Run itself.
            if (tb.Inlines.Count == 1
                && tb.Inlines.FirstInline is Run lone
                && lone.GetValue(OrigTextProp) != null)
            {
                SwapRun(lone, en);
                return;
            }
            SwapTextBlock(tb, en, isBound: false);
            return;
        }

        if (d is Run run)
        {
            SwapRun(run, en);
            return;
        }

        // Span — inline wrapper containing more inlines; translate them.
        if (d is Span span)
        {
            TranslateInlines(span.Inlines, en, visited);
            return;
        }

        // HeaderedContentControl: GroupBox / Expander / TabItem.
        if (d is HeaderedContentControl hcc)
        {
            if (hcc.Header is string hs)
            {
                SwapHeaderedContentHeader(hcc, hs, en);
            }
            else if (hcc.Header is DependencyObject hHdr)
            {
                Walk(hHdr, en, visited);
            }
        }
        // HeaderedItemsControl: MenuItem / TreeViewItem.
        if (d is HeaderedItemsControl hic)
        {
            if (hic.Header is string his)
            {
                SwapHeaderedItemsHeader(hic, his, en);
            }
            else if (hic.Header is DependencyObject hicHdr)
            {
                Walk(hicHdr, en, visited);
            }
        }

        // ContentControl: Label, Button, CheckBox, RadioButton, etc.
        if (d is ContentControl cc && d is not Window)
        {
            if (cc.Content is string s0)
            {
                SwapContent(cc, s0, en);
            }
            else if (cc.Content is DependencyObject ccObj)
            {
                Walk(ccObj, en, visited);
            }
        }
    }

    private static void TranslateInlines(InlineCollection? inlines, bool en, HashSet<DependencyObject> visited)
    {
        if (inlines == null) return;
        foreach (var inline in inlines)
        {
            if (inline is Run r) SwapRun(r, en);
            else if (inline is Span s) TranslateInlines(s.Inlines, en, visited);
            else if (inline is InlineUIContainer uic && uic.Child != null) Walk(uic.Child, en, visited);
        }
    }
    private static void TranslateHero(DependencyObject d, bool en)
    {
        try
        {
            var t = d.GetType();
            // One slot array is registered per banner.
            if (!_heroOrig.TryGetValue(d, out var orig))
            {
                // One slot per name in HeroProps, kept per banner instance and released with it
                // through the weak table.
                orig = new string[HeroProps.Length];
                _heroOrig.Add(d, orig);
            }
            for (int i = 0; i < HeroProps.Length; i++)
            {
                var pi = t.GetProperty(HeroProps[i]);
                if (pi == null || !pi.CanWrite) continue;
                // Properties that are missing, read-only or not currently a string are skipped;
                // text is only ever translated, never put back.
                if (pi.GetValue(d) is not string cur) continue;
                if (en && LanguageManager.HasVietnamese(cur))
                {
                    var loc = Tr(cur);
                    if (cur != loc) pi.SetValue(d, loc);
                }
            }
        }
        catch { /* optional-property probing is best-effort */ }
    }

    /// <summary>
    /// Records the current value as the element's original and returns the value
    /// to display: the English translation when switching to English and the value
    /// holds Vietnamese, otherwise the value unchanged.
    /// </summary>
    private static string Resolve(ref string? orig, string cur, bool en)
    {
        // Empty text returns without recording an original, so an empty element keeps whatever
        // marker it had before.
        if (string.IsNullOrEmpty(cur)) return cur ?? "";
        // The stored "original" is overwritten on every pass with whatever is shown now, so after
        // a translation it holds the English text. With en false the value comes back unchanged;
        // that is why switching back to Vietnamese restores nothing.
        orig = cur;
        return en && LanguageManager.HasVietnamese(cur) ? Tr(cur) : cur;
    }

    private static void SwapTextBlock(TextBlock tb, bool en, bool isBound)
    {
        string? orig = (string?)tb.GetValue(OrigTextProp);
        string cur = tb.Text ?? "";
        // Length-only check: an empty value has nothing to translate.
        if (cur.Length == 0) return;
        string desired = Resolve(ref orig, cur, en);
        tb.SetValue(OrigTextProp, orig);
        if (cur != desired)
        {
            if (isBound)
                tb.SetCurrentValue(TextBlock.TextProperty, desired);
            else
                tb.Text = desired;
        }
    }

    private static void SwapRun(Run r, bool en)
    {
        if (BindingOperations.IsDataBound(r, Run.TextProperty))
        {
            string? orig = (string?)r.GetValue(OrigTextProp);
            string cur = r.Text ?? "";
            if (cur.Length == 0) return;
            string desired = Resolve(ref orig, cur, en);
            r.SetValue(OrigTextProp, orig);
            if (cur != desired) r.SetCurrentValue(Run.TextProperty, desired);
            return;
        }

        string? orig2 = (string?)r.GetValue(OrigTextProp);
        string cur2 = r.Text ?? "";
        if (cur2.Length == 0) return;
        string desired2 = Resolve(ref orig2, cur2, en);
        r.SetValue(OrigTextProp, orig2);
        if (cur2 != desired2) r.Text = desired2;
    }

    private static void SwapContent(ContentControl cc, string cur, bool en)
    {
        // Length-only check: see the SwapTextBlock note above.
        if (cur.Length == 0) return;
        string? orig = (string?)cc.GetValue(OrigContentProp);
        string desired = Resolve(ref orig, cur, en);
        cc.SetValue(OrigContentProp, orig);
        if (cur != desired) cc.SetCurrentValue(ContentControl.ContentProperty, desired);
    }

    private static void SwapHeaderedContentHeader(HeaderedContentControl hcc, string cur, bool en)
    {
        // Length-only check: see the SwapTextBlock note above.
        if (cur.Length == 0) return;
        string? orig = (string?)hcc.GetValue(OrigHeaderProp);
        string desired = Resolve(ref orig, cur, en);
        hcc.SetValue(OrigHeaderProp, orig);
        if (cur != desired) hcc.SetCurrentValue(HeaderedContentControl.HeaderProperty, desired);
    }

    private static void SwapHeaderedItemsHeader(HeaderedItemsControl hic, string cur, bool en)
    {
        // Length-only check: see the SwapTextBlock note above.
        if (cur.Length == 0) return;
        string? orig = (string?)hic.GetValue(OrigHeaderProp);
        string desired = Resolve(ref orig, cur, en);
        hic.SetValue(OrigHeaderProp, orig);
        if (cur != desired) hic.SetCurrentValue(HeaderedItemsControl.HeaderProperty, desired);
    }

    private static void SwapColumnHeader(DataGridColumn col, string cur, bool en)
    {
        // Length-only check: see the SwapTextBlock note above.
        if (cur.Length == 0) return;
        string? orig = (string?)col.GetValue(OrigHeaderProp);
        string desired = Resolve(ref orig, cur, en);
        col.SetValue(OrigHeaderProp, orig);
        // Assigned as a local value, unlike the SetCurrentValue used for controls.
        if (cur != desired) col.Header = desired;
    }

    private static void SwapGridViewHeader(GridViewColumn col, string cur, bool en)
    {
        // Length-only check: see the SwapTextBlock note above.
        if (cur.Length == 0) return;
        string? orig = (string?)col.GetValue(OrigHeaderProp);
        string desired = Resolve(ref orig, cur, en);
        col.SetValue(OrigHeaderProp, orig);
        if (cur != desired) col.Header = desired;
    }

    private static void SwapToolTip(FrameworkElement fe, string cur, bool en)
    {
        // Length-only check: see the SwapTextBlock note above.
        if (cur.Length == 0) return;
        string? orig = (string?)fe.GetValue(OrigTipProp);
        string desired = Resolve(ref orig, cur, en);
        fe.SetValue(OrigTipProp, orig);
        if (cur != desired) fe.SetCurrentValue(FrameworkElement.ToolTipProperty, desired);
    }

    private static void OnLiveTitleChanged(object sender, EventArgs e)
    {
        if (_liveGuard || sender is not Window w) return;
        var tr = LiveTr(w.Title);
        if (tr == null) return;
        _liveGuard = true;
        try { w.SetCurrentValue(Window.TitleProperty, tr); }
        catch { }
        finally { _liveGuard = false; }
    }

    private static void SwapWindowTitle(Window win, bool en)
    {
        // Windows stay open across a language switch and may set their title
        // again later, so hook the title once while English is active, as
        // TextBlock/ContentControl/ToolTip are; unhook when the window closes.
        if (en && !(bool)win.GetValue(LiveHookedProp))
        {
            win.SetValue(LiveHookedProp, true);
            TitleDesc.AddValueChanged(win, OnLiveTitleChanged);
            // The lambda keeps `win` for the life of the subscription and drops the title hook
            // when the window closes.
            win.Closed += (s, a) => { try { TitleDesc.RemoveValueChanged(win, OnLiveTitleChanged); } catch { } };
        }
        // Length-only check: see the SwapTextBlock note above.
        string cur = win.Title ?? "";
        if (cur.Length == 0) return;
        string? orig = (string?)win.GetValue(OrigTitleProp);
        string desired = Resolve(ref orig, cur, en);
        win.SetValue(OrigTitleProp, orig);
        // This set raises OnLiveTitleChanged; the result already holds no Vietnamese, so that
        // callback ends without writing.
        if (cur != desired) win.SetCurrentValue(Window.TitleProperty, desired);
    }

    /// <summary>
    /// Translate a Vietnamese string using <see cref="LanguageManager.Translate"/>,
    /// shared by hand-written label/header assignments we choose to support.
    /// </summary>
    public static string Tr(string vi)
    {
        // Null or empty is returned as it is, without calling the catalog.
        if (string.IsNullOrEmpty(vi)) return vi;
        return LanguageManager.Translate(vi, true);
    }
}
