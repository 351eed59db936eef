/*
 * Shows a scrollable wrapping grid of cards that are built lazily, one chunk at a time, from an
 * index-based source held in _total, _build and _paint. Scrolling or RestoreOffset appends more
 * cards through MoreCards, and FitCards resizes every card to the current width. On top of that
 * sits an item pool: SetItems and SetFilter feed Apply, which derives _shown from _all through the
 * filter and optional order. Apply then either rebuilds the already built cards in place, keeping
 * scroll offset and focus, or resets the source. Cards are cached per item in _cardOf, and their
 * mouse and key handlers go through Invoke, which applies Mode and repaints the built cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Wizard;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace SysInfoWpf.Controls.Wizard {
    /// <summary>Matrix picker. Lazy build; keyboard, focus order, empty-search.
    /// Chunk lives here: hosts set Mode/Rows/CardFactory then fill the shared Panel.</summary>
    public sealed class PickCardGrid : UserControl {
        /// <summary>
        /// Scroll and EmptyBox share one Grid cell, and EmptyBox is added later, so when visible it
        /// is drawn over the scroller.
        /// </summary>
        public readonly ScrollViewer Scroll;
        public readonly WrapPanel Panel = new WrapPanel { Margin = new Thickness(22, 0, 14, 12) };
        public readonly Border EmptyBox;
        public readonly TextBlock EmptyText = new TextBlock { TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, FontSize = 14 };
        public readonly StackPanel EmptyExtras = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        public readonly Button ClearSearch;
        public PickMode Mode = PickMode.Multi;
        /// <summary>System rows are list shaped: cards stretch to the column width.</summary>
        public bool Rows = false;
        /// <summary>Rich card for one item, e.g. system rows.</summary>
        public Func<PickCardItem, PickCard> CardFactory = null;
        /// <summary>
        /// Number of cards appended per chunk; it is passed to HubListLogic.NextChunkEnd and
        /// WizardLogic.RebuildCount.
        /// </summary>
        public int Chunk = 60;
        /// <summary>
        /// Minimum cell width handed to WizardLogic.Columns when not in Rows mode.
        /// </summary>
        public double MinCell = 172;
        /// <summary>
        /// Current source: _build == null means MoreCards has nothing to append; set by SetSource
        /// and RebuildInPlace.
        /// </summary>
        int _total;
        Func<int, FrameworkElement> _build;
        Action<int> _paint;
        public event Action SelectionChanged;
        /// <summary>Action-mode click (per-item scan / install / skip).</summary>
        public event Action<PickCardItem> CardInvoked;
        public event Action ClearSearchRequested;

        public PickCardGrid() {
            Scroll = new ScrollViewer { Content = Panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Scroll.SizeChanged += (_, __) => FitCards();
            Scroll.ScrollChanged += (_, e) => {
                // Scrolling off a card keeps its ToolTip open (native owner parenting), hiding &
                // blocking clicks on what scrolled under it - close any that point into the grid.
                if (e.VerticalChange != 0 || e.HorizontalChange != 0) CloseCardToolTips();
                // Runs on every scroll change, including layout-driven extent changes, and asks
                // NeedMore using the built count, total and scroll geometry.
                if (HubListLogic.NeedMore(Panel.Children.Count, _total,
                        e.VerticalOffset, e.ViewportHeight, e.ExtentHeight)) {
                    // Deferred at Background priority so the append happens after pending layout;
                    // MoreCards(true) re-checks NeedMore against the geometry at that time before
                    // adding anything.
                    Dispatcher.BeginInvoke((Action)(() => MoreCards(true)),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
            };
            Loaded += (_, __) => WheelRouter.AttachTo(this);
            Scroll.PreviewMouseWheel += OnWheel;
            // Continue lets Tab walk through the cards and then leave the panel, instead of
            // cycling inside it.
            KeyboardNavigation.SetTabNavigation(Panel, KeyboardNavigationMode.Continue);

            var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520, Margin = new Thickness(16) };
            WizardLook.Muted(EmptyText);
            box.Children.Add(EmptyText);
            box.Children.Add(EmptyExtras);
            ClearSearch = new Button { Content = WizardText.ClearSearch, Margin = new Thickness(0, 14, 0, 0),
                Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed };
            ClearSearch.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            ClearSearch.Click += (_, __) => ClearSearchRequested?.Invoke();
            box.Children.Add(ClearSearch);
            EmptyBox = new Border { Child = box, Visibility = Visibility.Collapsed };
            Content = new Grid { Children = { Scroll, EmptyBox } };
        }

        /// <summary>ToolTips live in their own popup sources, outside the window's visual tree,
        /// so we enumerate PresentationSource.CurrentSources ourselves.</summary>
        void CloseCardToolTips() {
            try {
                // The sources are copied to a list first, so closing popups inside the loop does
                // not touch the collection being enumerated.
                foreach (var src in PresentationSource.CurrentSources.OfType<PresentationSource>().ToList()) {
                    // Popup roots are matched by type name because WPF's PopupRoot type is
                    // internal.
                    if (src.RootVisual?.GetType().Name != "PopupRoot") continue;
                    var tt = FindToolTip(src.RootVisual, 0);
                    if (tt == null || !tt.IsOpen) continue;
                    var pt = tt.PlacementTarget;
                    // A ToolTip without a PlacementTarget is closed too, as is any ToolTip
                    // anchored inside Panel.
                    if (pt == null || Panel.IsAncestorOf(pt)) tt.IsOpen = false;
                }
            } catch (System.InvalidOperationException) { /* source disposed mid-shutdown */ }
        }

        static ToolTip FindToolTip(DependencyObject d, int depth) {
            if (d is ToolTip tt) return tt;
            // The search stops six levels below the popup root, and it stops at non-Visual nodes,
            // which VisualTreeHelper cannot walk.
            if (depth >= 6 || d is not Visual) return null;
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++) {
                var fe = FindToolTip(VisualTreeHelper.GetChild(d, i), depth + 1);
                if (fe != null) return fe;
            }
            return null;
        }

        void OnWheel(object sender, MouseWheelEventArgs e) {
            // Already handled events, zero deltas, and wheels with Ctrl or Shift held are left for
            // other handlers.
            if (e.Handled || e.Delta == 0 || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) return;
            // Walks up to Scroll, switching to the logical parent for non-Visual nodes such as
            // text content; a wheel over an open ComboBox dropdown is left to the dropdown.
            for (var d = e.OriginalSource as DependencyObject; d != null && d != Scroll; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is ComboBox { IsDropDownOpen: true }) return;
            // When WheelRoute.CanScroll refuses, the event stays unhandled so it can bubble to an
            // outer scroller.
            if (!WheelRoute.CanScroll(false, Scroll.ScrollableHeight, Scroll.VerticalOffset, e.Delta)) return;
            WheelRouter.ScrollBy(Scroll, e.Delta);
            e.Handled = true;
        }

        /// <summary>Cards materialized so far.</summary>
        public int Built => Panel.Children.Count;
        public int Total => _total;

        /// <summary>Replace the source and build the first chunk.</summary>
        public void SetSource(int count, Func<int, FrameworkElement> build, Action<int> paint, bool paintNow = false) {
            // A negative count is treated as an empty source.
            _total = Math.Max(0, count);
            _build = build;
            _paint = paint;
            Panel.Children.Clear();
            Scroll.Visibility = Visibility.Visible;
            // With paintNow false, the first chunk is built unpainted and without the NeedMore
            // check; with true, NeedMore must agree first.
            MoreCards(paintNow);
            Scroll.ScrollToTop();
        }

        /// <summary>Build chunks until the viewport can reach offset, the source was
        /// exhausted, or layout stopped making progress.</summary>
        public void RestoreOffset(double offset) {
            if (offset <= 0 || _build == null) return;
            // Hard cap of 200 rounds, so layout that never grows cannot loop forever.
            for (int guard = 0; guard < 200; guard++) {
                Scroll.UpdateLayout();
                if (Scroll.ScrollableHeight >= offset || Panel.Children.Count >= _total) break;
                int before = Panel.Children.Count;
                // Jumps to the bottom so the NeedMore check inside MoreCards(true) sees the
                // viewport at the end of the built content.
                Scroll.ScrollToVerticalOffset(Scroll.ScrollableHeight);
                Scroll.UpdateLayout();
                MoreCards(true);
                if (Panel.Children.Count == before) break;
            }
            // Clamped, because the built content may still be shorter than the requested offset.
            Scroll.ScrollToVerticalOffset(Math.Min(offset, Scroll.ScrollableHeight));
        }

        /// <summary>
        /// Only the count and children are reset; _build, _shown and the card cache are left as
        /// they are.
        /// </summary>
        public void Clear() {
            _total = 0;
            Panel.Children.Clear();
        }

        /// <summary>Append one chunk.</summary>
        public void MoreCards(bool paint) {
            if (_build == null) return;
            // With paint true, nothing is appended unless NeedMore agrees; with paint false, a
            // chunk is always attempted.
            if (paint && !HubListLogic.NeedMore(Panel.Children.Count, _total,
                    Scroll.VerticalOffset, Scroll.ViewportHeight, Scroll.ExtentHeight)) return;
            int end = HubListLogic.NextChunkEnd(Panel.Children.Count, _total, Chunk);
            for (int i = Panel.Children.Count; i < end; i++) {
                Panel.Children.Add(_build(i));
                if (paint) _paint?.Invoke(i);
            }
            FitCards();
        }

        /// <summary>Grid: N columns per width. Rows (system cards): one full-width
        /// row each.</summary>
        public void FitCards() {
            // Usable width is the scroller width minus the scroll bar width (reserved whether or
            // not the bar shows), minus the 22+14 panel margins and 1; for example, 800 - 17 - 36
            // - 1 = 746, which gives a 736 width in Rows mode.
            double w = Scroll.ActualWidth - SystemParameters.VerticalScrollBarWidth
                - (Panel.Margin.Left + Panel.Margin.Right) - 1;
            // Skips narrow or not-yet-measured scrollers (ActualWidth 0), leaving card widths as
            // they were.
            if (w < 150) return;
            double cw = Rows
                ? w - 10
                : WizardLogic.Columns(w, MinCell, PickCard.Gap).Cell;
            foreach (FrameworkElement c in Panel.Children) c.Width = cw;
        }

        public void ShowEmpty(bool empty, string text, bool showClear = false) {
            EmptyBox.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // A null text keeps the previous message.
            if (text != null) EmptyText.Text = text;
            ClearSearch.Visibility = empty && showClear ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----- filterable item pool + keyboard -----
        List<PickCardItem> _all = new List<PickCardItem>();
        List<PickCardItem> _shown = new List<PickCardItem>();
        /// <summary>
        /// The default filter passes every item.
        /// </summary>
        Func<PickCardItem, bool> _filter = _ => true;

        /// <summary>Visible items in display order.</summary>
        public IReadOnlyList<PickCardItem> Shown => _shown;
        /// <summary>Shared live item list.</summary>
        public IReadOnlyList<PickCardItem> Items => _all;
        /// <summary>
        /// One card per item; it is cleared whenever SetItems replaces the items.
        /// </summary>
        readonly Dictionary<PickCardItem, PickCard> _cardOf = new Dictionary<PickCardItem, PickCard>();

        /// <summary>Chosen items.</summary>
        public List<PickCardItem> Selected() => _all.Where(i => i.Selected).ToList();

        /// Filtered display order. Keep one built order so chunked cards never shuffle.
        Func<IEnumerable<PickCardItem>, IEnumerable<PickCardItem>> _order = null;

        /// <summary>Keyboard-focused item, so focus can be restored after a rebuild.</summary>
        string FocusedItemId(List<PickCardItem> shown, int built) {
            var fe = Keyboard.FocusedElement as DependencyObject;
            if (fe == null || !Panel.IsAncestorOf(fe)) return null;
            // Only the first `built` shown items have cards in Panel; the result is the Id of the
            // card that holds keyboard focus.
            foreach (var it in shown.Take(built)) {
                if (_cardOf.TryGetValue(it, out var c) && (c == fe || c.IsAncestorOf(fe))) return it.Id;
            }
            return null;
        }

        public void SetItems(IReadOnlyList<PickCardItem> items) {
            // Captured before the cache is cleared, since FocusedItemId needs the old cards.
            var keep = FocusedItemId(_shown, Panel.Children.Count);
            _all = (items ?? Array.Empty<PickCardItem>()).ToList();
            _cardOf.Clear();   // items replaced; cards are keyed by item
            Apply(focusedId: keep);
        }

        public void SetFilter(Func<PickCardItem, bool> filter, bool searching = false,
            string emptyText = null, Func<IEnumerable<PickCardItem>, IEnumerable<PickCardItem>> order = null) {
            _filter = filter ?? (_ => true);
            _order = order;
            Apply(searching, emptyText);
        }

        void Apply(bool searching = false, string emptyText = null, string focusedId = null) {
            var before = _shown;
            int built = Panel.Children.Count;
            double offset = Scroll.VerticalOffset;
            // An explicit focusedId wins, because after SetItems the cache is empty and the lookup
            // would find nothing.
            var keep = focusedId ?? FocusedItemId(before, built);
            // The order function sees only items that passed the filter.
            _shown = (_order != null ? _order(_all.Where(_filter)) : _all.Where(_filter)).ToList();
            // SameShown compares the Id lists before and after.
            if (WizardLogic.SameShown(before.Select(i => i.Id).ToList(), _shown.Select(i => i.Id).ToList())) {
                // Same set and order: rebuild only what was materialized and keep the scroll offset.
                RebuildInPlace(WizardLogic.RebuildCount(built, _shown.Count, Chunk), offset, keep);
            } else SetSource(_shown.Count, i => CardFor(_shown[i]), i => PaintItem(_shown[i]), true);
            // The Clear button appears only when the list is empty and a search is active; the
            // default message is WizardText.NoMatch.
            ShowEmpty(_shown.Count == 0, emptyText ?? WizardText.NoMatch, searching);
        }

        void RebuildInPlace(int count, double offset, string focusedId) {
            _total = _shown.Count;
            _build = i => CardFor(_shown[i]);
            _paint = i => PaintItem(_shown[i]);
            Panel.Children.Clear();
            Scroll.Visibility = Visibility.Visible;
            // Each rebuilt card is painted at once, without the NeedMore check used by chunked
            // appends.
            for (int i = 0; i < count; i++) { Panel.Children.Add(_build(i)); _paint(i); }
            FitCards();
            // Layout is forced so ScrollableHeight reflects the new children before the old offset
            // is clamped to it.
            Scroll.UpdateLayout();
            Scroll.ScrollToVerticalOffset(Math.Min(offset, Scroll.ScrollableHeight));
            if (focusedId != null) {
                var item = _shown.FirstOrDefault(i => i.Id == focusedId);
                // Focus is restored only if the focused item is still shown and its card is among
                // those rebuilt.
                if (item != null && _cardOf.TryGetValue(item, out var fe) && Panel.Children.Contains(fe))
                    fe.Focus();
            }
        }

        public void RefreshCards() {
            // Repaints only the items that have built cards.
            foreach (var it in _shown.Take(Built)) PaintItem(it);
        }

        PickCard CardFor(PickCardItem it) {
            // Cached cards are reused, so the handlers below are attached once per card.
            if (_cardOf.TryGetValue(it, out var got)) return got;
            var c = CardFactory?.Invoke(it) ?? PickCard.ForItem(it, Mode);
            // These delegates read the item's live state each time they are called, not a copy.
            c.IsOn = () => it.Selected;
            c.CanToggle = () => it.Enabled && Mode != PickMode.Action;
            c.Toggle = () => Invoke(it);
            // Focus moves on mouse down, and the toggle happens on mouse up.
            c.MouseLeftButtonDown += (_, __) => c.Focus();        // click focuses
            c.MouseLeftButtonUp += (_, __) => Invoke(it);
            c.KeyDown += (_, e) => {
                // Stop at the card so settings panel shortcuts do not fire.
                if (e.OriginalSource == c && (e.Key == Key.Space || e.Key == Key.Enter)) {
                    Invoke(it); e.Handled = true;
                }
            };
            // Focus changes repaint the frame.
            c.GotKeyboardFocus += (_, __) => PaintItem(it);
            c.LostKeyboardFocus += (_, __) => PaintItem(it);
            c.MouseEnter += (_, __) => {     // hover border
                // The hover border shows only for enabled, unselected items; MouseLeave repaints
                // to remove it.
                if (it.Enabled && !it.Selected) c.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            };
            c.MouseLeave += (_, __) => PaintItem(it);
            _cardOf[it] = c;
            return c;
        }
        void PaintItem(PickCardItem it) {
            if (!_cardOf.TryGetValue(it, out var c)) return;
            // The third argument is true only for selected items outside Action mode.
            c.PaintFrame(it.Selected, false, it.Selected && Mode != PickMode.Action);
            c.Cursor = it.Enabled ? Cursors.Hand : Cursors.Arrow;
            c.Opacity = it.Enabled ? 1 : 0.72;
            c.NotifyToggle();
        }
        void Invoke(PickCardItem it) {
            if (!it.Enabled) return;
            if (Mode == PickMode.Action) { CardInvoked?.Invoke(it); return; }
            bool on = !it.Selected;
            // In Single mode, turning an item on clears every other selection in _all, including
            // hidden items; turning it off can leave nothing selected.
            if (Mode == PickMode.Single && on)
                foreach (var x in _all.Where(x => x.Selected)) x.Selected = false;
            it.Selected = on;
            // All built cards are repainted because Single mode may have changed other items.
            RefreshCards();
            SelectionChanged?.Invoke();
        }
    }
}
