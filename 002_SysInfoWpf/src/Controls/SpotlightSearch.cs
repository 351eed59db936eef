/*
 * Shows a borderless, transparent window over an owner window where the user types a query, sees
 * results from delegates in SpotlightOptions, and opens one. A static map keeps one palette per
 * owner. Show reuses a loaded palette, and InstallHotkeys hooks Ctrl+F/Ctrl+K on the owner to call
 * Show. Each keystroke restarts a 60 ms timer whose tick calls Refresh, which asks Suggestions
 * (empty query) or Search, may append semantic hits, and rebuilds the rows; _sel indexes both
 * _items and _rows, and keys or the mouse move it before Activate opens the item. Closing by Esc,
 * click or owner activation goes through CloseSoft, which fades out and then calls Close, whose
 * handler unhooks events, disposes the backdrop and removes the map entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;

namespace SysInfoWpf.Controls
{
    /// <summary>
    /// Spotlight-style command palette: centered floating panel, one text box, live categorized
    /// results (matched span highlighted), arrow keys + Enter, Tab switches scope chips, Esc clears
    /// the box and then closes, a dialog-local Ctrl+F/Ctrl+K opens it.
    /// One instance per owner; activating the owner closes it softly.
    /// </summary>
    public sealed class SpotlightSearch : Window
    {
        /// <summary>
        /// Palettes keyed by owner window. Show uses it to reuse a loaded palette, and the Closed
        /// handler removes an entry only while it still points to that instance, so a newer palette
        /// registered for the same owner stays.
        /// </summary>
        static readonly Dictionary<Window, SpotlightSearch> Open = new();

        /// <summary>
        /// Holds the caller's delegates and settings; the constructor also writes RequestRefresh
        /// into it so the caller can ask for a re-query.
        /// </summary>
        readonly SpotlightOptions _opt;
        readonly TextBox _box = new();
        readonly TextBlock _placeholder = new();
        readonly StackPanel _list = new();
        readonly ScrollViewer _scroll = new();
        readonly WrapPanel _chips = new();
        readonly TextBlock _count = new();
        readonly Border _card = new();
        /// <summary>
        /// Debounce timer: every text change stops and restarts it, so Refresh runs once, 60 ms
        /// after the last keystroke, not once per character.
        /// </summary>
        readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(60) };
        /// <summary>
        /// _items and _rows are index-aligned: row i (Tag = i) shows _items[i], and _sel indexes
        /// both, or is -1 when there are no items.
        /// </summary>
        readonly List<SpotlightItem> _items = new();
        readonly List<Border> _rows = new();
        /// <summary>
        /// Label of the selected scope chip, passed to Suggestions, Search and AiItems; it stays
        /// empty when no chips are given.
        /// </summary>
        string _chip = "";
        int _sel = -1;
        /// <summary>
        /// Set by CloseSoft the first time it runs, so later close requests (Esc, owner activation,
        /// a row click during the fade) do not start a second fade.
        /// </summary>
        bool _closing;
        /// <summary>
        /// Handle from Backdrop.Show, disposed and cleared in the Closed handler.
        /// </summary>
        System.IDisposable? _backdrop;

        SpotlightSearch(Window owner, SpotlightOptions opt)
        {
            _opt = opt;
            // Lets the caller force a re-query; it does nothing while the window is not visible.
            opt.RequestRefresh = () => { if (IsVisible) Refresh(); };
            Owner = owner;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            // Height follows content while width starts at 760; PositionOverOwner may narrow it
            // later.
            SizeToContent = SizeToContent.Height;
            Width = 760;
            // Manual placement so PositionOverOwner can set Left and Top; that method switches to
            // CenterScreen when the owner's content is not laid out yet.
            WindowStartupLocation = WindowStartupLocation.Manual;
            if (Application.Current?.TryFindResource("UiFont") is System.Windows.Media.FontFamily f) FontFamily = f;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            Content = BuildCard();

            // Stopping inside the tick makes the timer fire once per burst of typing.
            _debounce.Tick += (_, _) => { _debounce.Stop(); Refresh(); };
            // Positioning, backdrop and the owner hook wait for Loaded because positioning reads
            // this window's work area and the owner's laid-out size.
            Loaded += (_, _) =>
            {
                PositionOverOwner();
                try { _backdrop = Backdrop.Show(Owner, active: false); } catch (Exception ex) { Diag.Silent("Spotlight.Backdrop", ex); }
                // Clicking back into the owner raises Activated, which soft-closes the palette;
                // the Closed handler removes this hook again.
                if (Owner != null) Owner.Activated += OwnerActivated;
                Animate();
                Refresh();
            };
            Closed += (_, _) =>
            {
                if (Owner != null) Owner.Activated -= OwnerActivated;
                try { _backdrop?.Dispose(); } catch { }
                _backdrop = null;
                // The ReferenceEquals check keeps a newer palette that Show already registered for
                // the same owner from being removed by an older one closing.
                if (Owner != null && Open.TryGetValue(Owner, out var cur) && ReferenceEquals(cur, this)) Open.Remove(Owner);
                try { _opt.Closed?.Invoke(); } catch (Exception ex) { Diag.Silent("Spotlight.Closed", ex); }
                // keep the owner in front after handing focus back
                try { Owner?.Activate(); } catch { }
            };
            // PreviewKeyDown on the window sees Up, Down, Enter and Tab before the text box
            // handles them.
            PreviewKeyDown += OnKey;
        }

        /// <summary>
        /// Skipped once a close is under way, so owner activation during the fade starts no second
        /// CloseSoft.
        /// </summary>
        void OwnerActivated(object? sender, EventArgs e) { if (!_closing) CloseSoft(); }

        // ---- show / toggle ----

        public static void Show(Window owner, SpotlightOptions options, string initialQuery = "")
        {
            // Null owner or options is ignored without error.
            if (owner == null || options == null) return;
            // Only a palette that is still loaded is reused; otherwise a new one is built and
            // overwrites the map entry.
            if (Open.TryGetValue(owner, out var existing) && existing.IsLoaded)
            {
                existing.Activate();
                // Any non-null query, "" included, replaces the text already typed; FocusBox keeps
                // the text only for null.
                existing.FocusBox(initialQuery);
                return;
            }
            var sp = new SpotlightSearch(owner, options);
            Open[owner] = sp;
            sp.Show();
            // FocusBox queues the focus call at Input priority, so the box is focused after Show
            // has finished.
            sp.FocusBox(initialQuery);
        }

        /// <summary>Install a dialog-local Ctrl+F / Ctrl+K.</summary>
        public static void InstallHotkeys(Window owner, Func<SpotlightOptions> optionsFactory)
        {
            if (owner == null || optionsFactory == null) return;
            // Accepts Ctrl with neither Alt nor Shift: Ctrl+F opens the palette, Ctrl+Shift+F
            // passes through. The factory runs on each press, so each new palette gets fresh
            // options.
            owner.PreviewKeyDown += (_, e) =>
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Shift)) != 0) return;
                if (e.Key != Key.F && e.Key != Key.K) return;
                // Handled is set before Show so the key never reaches the owner's controls, even
                // if Show or the factory throws.
                e.Handled = true;
                try { Show(owner, optionsFactory(), ""); } catch (Exception ex) { Diag.Silent("Spotlight.Hotkey", ex); }
            };
        }

        // ---- window surface ----

        UIElement BuildCard()
        {
            // Built once from the constructor. The search row sits on top, then the optional chips
            // row and a separator; the footer is docked at the bottom and the result list fills
            // the rest. Theme colors use SetResourceReference so they follow resource changes.
            _card.CornerRadius = new CornerRadius(8);
            _card.BorderThickness = new Thickness(1);
            _card.Margin = new Thickness(24);
            _card.Effect = new DropShadowEffect { BlurRadius = 48, ShadowDepth = 14, Direction = 270, Opacity = 0.35 };
            _card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            _card.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            // The scale origin sits near the top centre, so the opening zoom grows from there.
            // Animate casts RenderTransform back to ScaleTransform, so it must stay that type.
            _card.RenderTransformOrigin = new Point(0.5, 0.2);
            _card.RenderTransform = new ScaleTransform(1, 1);

            var dock = new DockPanel();

            // search row
            var row = new Grid { Margin = new Thickness(22, 18, 18, 14) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Magnifier: a circle of radius 7.5 centred at (10.5, 10.5), drawn as two arcs, plus a
            // handle stroke toward the lower right.
            var glass = new Path
            {
                Data = Geometry.Parse("M10.5,3 A7.5,7.5 0 1 1 10.5,18 A7.5,7.5 0 1 1 10.5,3 Z M16,16 L21.5,21.5"),
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 22, Height = 22, Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
            };
            glass.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            row.Children.Add(glass);

            // Placeholder and text box share one grid cell. The placeholder is not hit-testable,
            // so clicks on it reach the text box.
            var box = new Grid();
            _box.FontSize = 21;
            _box.BorderThickness = new Thickness(0);
            _box.Background = Brushes.Transparent;
            _box.Padding = new Thickness(0, 4, 0, 4);
            _box.VerticalContentAlignment = VerticalAlignment.Center;
            _box.SetResourceReference(TextBox.ForegroundProperty, "TextBrush");
            _box.SetResourceReference(TextBox.CaretBrushProperty, "AccentBrush");
            _box.FocusVisualStyle = null;
            _box.TextChanged += (_, _) =>
            {
                // The placeholder shows only while the box is empty.
                _placeholder.Visibility = string.IsNullOrEmpty(_box.Text) ? Visibility.Visible : Visibility.Collapsed;
                _debounce.Stop();
                _debounce.Start();
            };
            // An explicitly set Style, even one without setters, stops the application's implicit
            // TextBox style from applying, so the box keeps the bare look set above.
            _box.Style = new Style(typeof(TextBox));
            _placeholder.Text = LanguageManager.Translate(_opt.Placeholder ?? "");
            _placeholder.FontSize = 21;
            _placeholder.IsHitTestVisible = false;
            _placeholder.VerticalAlignment = VerticalAlignment.Center;
            _placeholder.Margin = new Thickness(2, 0, 0, 0);
            _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            box.Children.Add(_box);
            box.Children.Add(_placeholder);
            Grid.SetColumn(box, 1);
            row.Children.Add(box);

            var esc = KeyCap("Esc");
            esc.VerticalAlignment = VerticalAlignment.Center;
            esc.Margin = new Thickness(12, 0, 0, 0);
            esc.Cursor = Cursors.Hand;
            esc.MouseLeftButtonUp += (_, _) => CloseSoft();

            // Trailing toggles: the AI entry button (when an AI source is given) + the Esc cap.
            var trail = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid? aiWrap = null;
            // The AI button and host grid are built only when an AiSource is given; AiSearchBox
            // gets the text box, placeholder and host grid to work with.
            if (_opt.AiSource != null)
            {
                aiWrap = new Grid();
                var ai = new AiSearchBox(_box, _placeholder, aiWrap, new CornerRadius(12), new Thickness(10, 8, 8, 4), null, 0,
                    LanguageManager.IsEnglish ? "Ask in plain words: slow PC, check battery, flaky network…"
                                              : "Hỏi bằng lời: máy chạy chậm, kiểm tra pin, mạng chập chờn…");
                ai.Button.Margin = new Thickness(12, 0, 0, 0);
                trail.Children.Add(ai.Button);
                // The hook re-runs Refresh only for a non-empty query, because semantic hits are
                // merged only then.
                AiSearchHook.Attach(this, () => { if ((_box.Text ?? "").Trim().Length > 0) Refresh(); });
            }
            trail.Children.Add(esc);
            Grid.SetColumn(trail, 2);
            row.Children.Add(trail);

            // With AI enabled, the AI host grid wraps the search row; inserting at 0 keeps the row first.
            UIElement headHost = row;
            // headHost is whichever element gets docked at the top: the row itself, or the AI grid
            // that now holds it.
            if (aiWrap != null) { aiWrap.Children.Insert(0, row); headHost = aiWrap; }
            DockPanel.SetDock(headHost, Dock.Top);
            dock.Children.Add(headHost);

            // chips scope row (only when chips are provided)
            if (_opt.Chips != null && _opt.Chips.Length > 0)
            {
                // The first chip is the starting scope; Tab or a click changes it later.
                _chips.Margin = new Thickness(20, 0, 20, 10);
                _chip = _opt.Chips[0];
                foreach (var ch in _opt.Chips) _chips.Children.Add(MakeChip(ch));
                DockPanel.SetDock(_chips, Dock.Top);
                dock.Children.Add(_chips);
                UpdateChips();
            }

            // One-pixel divider between the header area and the results.
            var sep = new Border { Height = 1, Margin = new Thickness(0) };
            sep.SetResourceReference(Border.BackgroundProperty, "LineBrush");
            DockPanel.SetDock(sep, Dock.Top);
            dock.Children.Add(sep);

            // footer hints + count
            var foot = new Border
            {
                Padding = new Thickness(20, 10, 20, 12),
                CornerRadius = new CornerRadius(0, 0, 20, 20),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            foot.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            foot.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var footGrid = new Grid();
            footGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var hintsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // The Hint labels go through Translate; the key-cap glyphs are shown as given.
            hintsPanel.Children.Add(KeyCap("↑")); hintsPanel.Children.Add(KeyCap("↓")); hintsPanel.Children.Add(Hint("chọn"));
            hintsPanel.Children.Add(KeyCap("↵")); hintsPanel.Children.Add(Hint("mở"));
            hintsPanel.Children.Add(KeyCap("Tab")); hintsPanel.Children.Add(Hint("đổi nhóm"));
            hintsPanel.Children.Add(KeyCap("Esc")); hintsPanel.Children.Add(Hint("đóng"));
            footGrid.Children.Add(hintsPanel);
            _count.FontSize = 12;
            _count.VerticalAlignment = VerticalAlignment.Center;
            _count.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetColumn(_count, 1);
            footGrid.Children.Add(_count);
            foot.Child = footGrid;
            DockPanel.SetDock(foot, Dock.Bottom);
            dock.Children.Add(foot);

            // results list
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // Starting cap only; PositionOverOwner recomputes it from the owner's height.
            _scroll.MaxHeight = 430;
            _scroll.Padding = new Thickness(10, 8, 10, 8);
            _scroll.Content = _list;
            // Added last and without a Dock setting, so the DockPanel's last-child fill gives the
            // list all the space between header and footer.
            dock.Children.Add(_scroll);

            _card.Child = dock;
            return _card;
        }

        static Border KeyCap(string text)
        {
            // The 2-pixel bottom border gives the cap a raised key look; the text is not
            // translated.
            var b = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1, 1, 1, 2), Padding = new Thickness(7, 1, 7, 1) };
            b.Margin = new Thickness(0, 0, 4, 0);
            b.MinWidth = 22;
            b.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            b.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            var t = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            b.Child = t;
            return b;
        }

        static TextBlock Hint(string text)
        {
            var t = new TextBlock { Text = LanguageManager.Translate(text), FontSize = 12, Margin = new Thickness(2, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return t;
        }

        /// <summary>
        /// Tag keeps the untranslated label, and UpdateChips compares it ordinally with _chip, so
        /// two chips with the same label would both show as selected.
        /// </summary>
        Border MakeChip(string label)
        {
            var b = new Border { CornerRadius = new CornerRadius(999), BorderThickness = new Thickness(1), Padding = new Thickness(12, 4, 12, 5) };
            b.Margin = new Thickness(0, 0, 6, 4);
            b.Cursor = Cursors.Hand;
            b.Tag = label;
            var tb = new TextBlock { Text = LanguageManager.Translate(label), FontSize = 12.5, FontWeight = FontWeights.SemiBold };
            b.Child = tb;
            // A click selects the scope, restyles the chips, re-queries at once without waiting
            // for the timer, and refocuses the box without changing its text.
            b.MouseLeftButtonUp += (_, _) =>
            {
                _chip = label;
                UpdateChips();
                Refresh();
                FocusBox(null);
            };
            return b;
        }

        /// <summary>
        /// Restyles every chip: the selected one gets accent background and white text, the others
        /// get theme surface brushes.
        /// </summary>
        void UpdateChips()
        {
            foreach (var child in _chips.Children.OfType<Border>())
            {
                bool sel = string.Equals(child.Tag as string, _chip, StringComparison.Ordinal);
                var tb = (TextBlock)child.Child;
                if (sel)
                {
                    child.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                    child.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                    tb.Foreground = Brushes.White;
                }
                else
                {
                    child.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
                    child.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                    tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                }
            }
        }

        // ---- results ----

        void Refresh()
        {
            // A whitespace-only query counts as empty and takes the suggestions path.
            var q = (_box.Text ?? "").Trim();
            List<SpotlightItem> items;
            try
            {
                // A null result or a thrown exception gives an empty list, so the list is still
                // rebuilt and shows the empty state.
                items = q.Length == 0 ? (_opt.Suggestions?.Invoke(_chip) ?? new List<SpotlightItem>())
                                      : (_opt.Search?.Invoke(q, _chip) ?? new List<SpotlightItem>());
            }
            catch (Exception ex) { Diag.Silent("Spotlight.Search", ex); items = new List<SpotlightItem>(); }
            // Semantic hits: appended after the keyword results, deduped by title.
            var semanticTitles = new HashSet<SpotlightItem>();
            // Semantic hits run only for a non-empty query and only when both AiSource and AiItems
            // are given.
            if (q.Length > 0 && _opt.AiSource != null && _opt.AiItems != null)
            {
                try
                {
                    // re-run when late hits arrive, as long as the query is unchanged
                    var titles = SemanticSearchService.Instance.Hits(_opt.AiSource, q, () =>
                    {
                        // The callback checks the trimmed text against the captured query, so late
                        // hits for an older query cause no refresh.
                        if (IsVisible && (_box.Text ?? "").Trim() == q) Refresh();
                    });
                    if (titles != null)
                    {
                        // dedupe the AI extras by title against the keyword hits
                        var have = new HashSet<string>(items.Select(a => a.Title ?? ""), StringComparer.OrdinalIgnoreCase);
                        var extra = _opt.AiItems(titles, _chip).Where(it => have.Add(it.Title ?? "")).ToList();
                        // Records which item instances came from the AI pass, so their group
                        // headers can use the AI style below.
                        foreach (var it in extra) semanticTitles.Add(it);
                        items = items.Concat(extra).ToList();
                    }
                }
                catch (Exception ex) { Diag.Silent("Spotlight.Ai", ex); }
            }
            _items.Clear();
            // At most 60 items are kept, and the footer count reports the kept number: 75 hits
            // show 60 rows and "60 results".
            _items.AddRange(items.Take(60));
            _rows.Clear();
            // Rows are rebuilt from scratch each time, so the old selection index means nothing;
            // it is reset below.
            _list.Children.Clear();

            // An empty query gets one fixed header above the suggestions instead of group headers.
            if (q.Length == 0 && _items.Count > 0)
                _list.Children.Add(SectionHeader("GỢI Ý NHANH"));

            string? lastGroup = null;
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                // A header is added when a non-empty Group differs from the previous header's
                // group, so only adjacent items share one: groups A, A, B, A give headers A, B, A.
                if (q.Length > 0 && !string.IsNullOrEmpty(it.Group) && it.Group != lastGroup)
                {
                    // The header style follows the first item of each run: AI style when that item
                    // came from the semantic pass.
                    _list.Children.Add(semanticTitles.Contains(it)
                        ? AiLook.SectionHeader(LanguageManager.Translate(it.Group).ToUpperInvariant())
                        : SectionHeader(it.Group.ToUpperInvariant()));
                    lastGroup = it.Group;
                }
                var row = BuildRow(it, q, i);
                _rows.Add(row);
                _list.Children.Add(row);
            }

            if (_items.Count == 0)
                _list.Children.Add(EmptyState(q));

            // The first row is preselected so Enter opens the top result right away.
            _sel = _items.Count > 0 ? 0 : -1;
            UpdateSelection(false);
            // The count line depends on both language and query: usage help when empty, the kept
            // item count otherwise.
            _count.Text = LanguageManager.IsEnglish
                ? (q.Length == 0 ? "Type to search — accents optional (e.g. \"printer\", \"battery\", \"dns\")"
                                 : $"{_items.Count} results")
                : (q.Length == 0 ? "Gõ để tìm — bỏ dấu cũng được (vd: \"may in\", \"pin\", \"dns\")"
                                 : $"{_items.Count} kết quả");
        }

        TextBlock SectionHeader(string text)
        {
            var t = new TextBlock { Text = LanguageManager.Translate(text), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(12, 8, 0, 4) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return t;
        }

        UIElement EmptyState(string q)
        {
            // Shown when there are no items; the message differs for an empty and a non-empty
            // query.
            var sp = new StackPanel { Margin = new Thickness(14, 18, 14, 18), HorizontalAlignment = HorizontalAlignment.Center };
            var t = new TextBlock
            {
                Text = LanguageManager.Translate(q.Length == 0 ? "Gõ tên công cụ hoặc việc cần làm" : $"Không thấy “{q}”"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            sp.Children.Add(t);
            // DidYouMean is asked only for a non-empty query; null gives no suggestion chips.
            var suggestions = q.Length > 0 ? (_opt.DidYouMean?.Invoke(q) ?? new List<string>()) : new List<string>();
            if (suggestions.Count > 0)
            {
                var hint = new TextBlock { Text = LanguageManager.Translate("Thử:"), FontSize = 12.5, Margin = new Thickness(0, 10, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
                hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                sp.Children.Add(hint);
                var wp = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
                foreach (var s in suggestions)
                {
                    string word = s;
                    var chip = new Border { CornerRadius = new CornerRadius(999), BorderThickness = new Thickness(1), Padding = new Thickness(12, 4, 12, 5) };
                    chip.Margin = new Thickness(0, 0, 6, 4);
                    chip.Cursor = Cursors.Hand;
                    var tb = new TextBlock { Text = word, FontSize = 12.5, FontWeight = FontWeights.SemiBold };
                    chip.Child = tb;
                    // Clicking a suggestion puts it in the box with the caret at the end;
                    // TextChanged then starts the debounce timer, which runs the new search.
                    // Handled keeps the click from going further.
                    chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; FocusBox(word); };
                    chip.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                    chip.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                    tb.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                    wp.Children.Add(chip);
                }
                sp.Children.Add(wp);
            }
            return sp;
        }

        Border BuildRow(SpotlightItem it, string q, int index)
        {
            // Tag holds the row's index into _items, matching its position in _rows.
            var row = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 12, 8) };
            row.Margin = new Thickness(0, 1, 0, 1);
            row.Cursor = Cursors.Hand;
            row.Background = Brushes.Transparent;
            row.Tag = index;

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            icon.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            icon.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // Icon order: the item's own image, else a lookup by IconKey, else the "info" icon.
            var img = new Image { Width = 22, Height = 22, Source = it.Icon ?? Icons.Get(string.IsNullOrEmpty(it.IconKey) ? "info" : it.IconKey) };
            icon.Child = img;
            g.Children.Add(icon);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { FontSize = 14.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // The title is translated before highlighting, so the match is found in the text the
            // user actually sees.
            AddHighlighted(title, LanguageManager.Translate(it.Title ?? ""), q);
            texts.Children.Add(title);
            if (!string.IsNullOrWhiteSpace(it.Subtitle))
            {
                var sub = new TextBlock { Text = LanguageManager.Translate(it.Subtitle), FontSize = 12, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                sub.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                texts.Children.Add(sub);
            }
            Grid.SetColumn(texts, 1);
            g.Children.Add(texts);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            if (!string.IsNullOrEmpty(it.Badge))
            {
                var badge = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 1, 8, 2), Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(1) };
                badge.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
                badge.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                var bt = new TextBlock { Text = LanguageManager.Translate(it.Badge), FontSize = 11, FontWeight = FontWeights.SemiBold };
                bt.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                badge.Child = bt;
                right.Children.Add(badge);
            }
            var enter = KeyCap("↵");
            // Hidden rather than Collapsed keeps its space reserved, so rows do not shift when
            // selection shows the cap. The name lets FindCap find it.
            enter.Visibility = Visibility.Hidden;
            enter.Name = "EnterCap";
            right.Children.Add(enter);
            Grid.SetColumn(right, 2);
            g.Children.Add(right);

            row.Child = g;

            // Hover moves the selection without scrolling the list.
            row.MouseEnter += (_, _) => { _sel = index; UpdateSelection(false); };
            // A click selects the row and opens its item.
            row.MouseLeftButtonUp += (_, _) => { _sel = index; Activate(index); };
            return row;
        }

        static void AddHighlighted(TextBlock tb, string text, string q)
        {
            // m is (start, length). An empty query, a negative start, a zero length or a span past
            // the end leaves plain text. For "Printer settings" with (0, 7), "Printer" is bold in
            // accent color and " settings" stays plain.
            var m = string.IsNullOrEmpty(q) ? Tuple.Create(-1, 0) : ToolsSearchCore.FindHighlight(text, q);
            if (m.Item1 < 0 || m.Item2 <= 0 || m.Item1 + m.Item2 > text.Length) { tb.Text = text; return; }
            if (m.Item1 > 0) tb.Inlines.Add(new Run(text.Substring(0, m.Item1)));
            var hit = new Run(text.Substring(m.Item1, m.Item2)) { FontWeight = FontWeights.Bold };
            hit.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
            tb.Inlines.Add(hit);
            if (m.Item1 + m.Item2 < text.Length) tb.Inlines.Add(new Run(text.Substring(m.Item1 + m.Item2)));
        }

        /// <summary>
        /// Restyles every row from _sel and shows the Enter cap only on the selected one. scroll is
        /// true only for keyboard moves, which bring the row into view.
        /// </summary>
        void UpdateSelection(bool scroll)
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                bool sel = i == _sel;
                var b = _rows[i];
                if (sel) b.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                else b.Background = Brushes.Transparent;
                var cap = FindCap(b);
                if (cap != null) cap.Visibility = sel ? Visibility.Visible : Visibility.Hidden;
            }
            if (scroll && _sel >= 0 && _sel < _rows.Count)
                _rows[_sel].BringIntoView();
        }

        /// <summary>
        /// Finds the cap by walking the layout BuildRow makes: the row's Grid, then its
        /// StackPanels, then a Border named EnterCap. A change there must keep this search in step.
        /// </summary>
        static Border? FindCap(Border row)
        {
            if (row.Child is Grid g)
            {
                foreach (var child in g.Children)
                    if (child is StackPanel sp)
                        foreach (var c in sp.Children)
                            if (c is Border b && b.Name == "EnterCap") return b;
            }
            return null;
        }

        void Activate(int index)
        {
            // Out-of-range indexes, including -1 when the list is empty, are ignored.
            if (index < 0 || index >= _items.Count) return;
            var it = _items[index];
            // The item is read before closing. Open is then queued on the owner's dispatcher at
            // Background priority, so it runs after the current input is handled and errors are
            // logged, not thrown.
            CloseSoft();
            if (it.Open == null) return;
            Owner?.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try { it.Open(); } catch (Exception ex) { Diag.Silent("Spotlight.Open", ex); }
            }));
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    // Esc works in two steps: the first press clears the box (which triggers a
                    // re-query), the next press closes.
                    if (!string.IsNullOrEmpty(_box.Text)) _box.Text = "";
                    else CloseSoft();
                    e.Handled = true;
                    break;
                case Key.Down:
                    // Wraps around: with 5 items, Down on index 4 goes to 0.
                    if (_items.Count > 0) { _sel = (_sel + 1) % _items.Count; UpdateSelection(true); }
                    e.Handled = true;
                    break;
                case Key.Up:
                    // Wraps backward: with 5 items, Up on index 0 gives (0 - 1 + 5) % 5 = 4.
                    if (_items.Count > 0) { _sel = (_sel - 1 + _items.Count) % _items.Count; UpdateSelection(true); }
                    e.Handled = true;
                    break;
                case Key.Enter:
                    Activate(_sel);
                    e.Handled = true;
                    break;
                case Key.Tab:
                    // Cycles only with two or more chips; with fewer the key is still marked
                    // handled, so Tab never moves focus out of the box.
                    if (_opt.Chips != null && _opt.Chips.Length > 1)
                    {
                        int idx = Array.IndexOf(_opt.Chips, _chip);
                        int dir = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
                        // Shift reverses direction. If _chip is not in the array, IndexOf gives -1
                        // and forward Tab picks index 0.
                        idx = (idx + dir + _opt.Chips.Length) % _opt.Chips.Length;
                        _chip = _opt.Chips[idx];
                        UpdateChips();
                        Refresh();
                    }
                    e.Handled = true;
                    break;
                case Key.F:
                case Key.K:
                    // Inside the palette, Ctrl+F or Ctrl+K selects the query text so the user can
                    // type over it.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                    {
                        _box.SelectAll();
                        e.Handled = true;
                    }
                    break;
            }
        }

        void FocusBox(string? text)
        {
            // null keeps the current text; any other value replaces it and puts the caret at the
            // end.
            if (text != null)
            {
                _box.Text = text;
                _box.CaretIndex = text.Length;
            }
            // Focus is queued at Input priority so it runs after the window or chip click that
            // triggered it has finished.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                try { _box.Focus(); Keyboard.Focus(_box); } catch { }
            }));
        }

        void CloseSoft()
        {
            // Runs once: the flag blocks repeated close requests during the 90 ms fade, after
            // which Close runs. If starting the animation throws, the window closes at once.
            if (_closing) return;
            _closing = true;
            try
            {
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(90));
                fade.Completed += (_, _) => { try { Close(); } catch { } };
                BeginAnimation(OpacityProperty, fade);
            }
            catch { try { Close(); } catch { } }
        }

        void Animate()
        {
            try
            {
                // Fades in over 140 ms while the card zooms from 96 % to full size over 170 ms
                // with an ease-out curve. If that fails, the window is simply made fully opaque.
                Opacity = 0;
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
                var scale = (ScaleTransform)_card.RenderTransform;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease });
            }
            catch { Opacity = 1; }
        }

        void PositionOverOwner()
        {
            try
            {
                Window? o = Owner;
                // Owner content that is not a loaded FrameworkElement has no usable size, so the
                // window is centred on screen instead.
                if (o?.Content is not FrameworkElement fe || fe.IsLoaded != true)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    return;
                }
                var src = PresentationSource.FromVisual(fe);
                var topLeft = fe.PointToScreen(new Point(0, 0));
                var bottomRight = fe.PointToScreen(new Point(fe.ActualWidth, fe.ActualHeight));
                // PointToScreen gives device pixels; TransformFromDevice turns them into the DIPs
                // that Left, Top and Width use.
                if (src?.CompositionTarget != null)
                {
                    var m = src.CompositionTarget.TransformFromDevice;
                    topLeft = m.Transform(topLeft);
                    bottomRight = m.Transform(bottomRight);
                }
                // Width is the owner content's width minus 40, clamped to 520..760: 1000 gives
                // 760, 600 gives 560, 500 gives 520. Left centres it, and Top sits 12 % down the
                // content but at least 24 DIPs below its top.
                double width = Math.Min(760, Math.Max(520, bottomRight.X - topLeft.X - 40));
                Width = width;
                Left = topLeft.X + (bottomRight.X - topLeft.X - width) / 2;
                Top = topLeft.Y + Math.Max(24, (bottomRight.Y - topLeft.Y) * 0.12);
                // The list height is 55 % of the owner content's height, clamped to 220..460: a
                // height of 700 gives 385.
                _scroll.MaxHeight = Math.Max(220, Math.Min(460, (bottomRight.Y - topLeft.Y) * 0.55));
                var work = DialogSizing.GetWorkAreaDips(this);
                // The work area is applied last: width at most its width minus 16 (never under
                // 200), Left passed to Clamp with bounds 8 DIPs inside each edge, Top at least 8
                // below its top.
                Width = Math.Min(width, Math.Max(200, work.Width - 16));
                Left = TrayPopupPlacement.Clamp(Left, work.Left + 8, work.Right - 8 - Width);
                Top = Math.Max(Top, work.Top + 8);
            }
            catch (Exception ex) { Diag.Silent("Spotlight.Position", ex); }
        }
    }
}
