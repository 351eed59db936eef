/*
 * Shows one shared card popup for the whole app, opened either after a short hover over an element
 * that has HoverOpen set or right away by a click. Hover is tracked with two dispatcher timers:
 * entering an element records it as pending and starts the open delay, and leaving the element or
 * the card starts the close delay. Only one card exists at a time, so all state is static and
 * every Show replaces the current card. A pinned card ignores hover-driven closing and stays until
 * Close runs, the popup closes, or its anchor unloads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls
{
    public static class GuessFlyout
    {
        /// <summary>
        /// A hover must last 300 ms before a card opens, and the pointer must stay away for 350 ms
        /// before it closes, which leaves time to move across the gap from the element onto the
        /// card.
        /// </summary>
        private const int OpenDelayMs  = 300;
        private const int CloseDelayMs = 350;

        private static Popup _popup;
        private static Grid _root;
        private static ContentControl _content;
        /// <summary>
        /// _anchor is the element the visible card belongs to; _pending is the hovered element
        /// still waiting for the open timer, and it is cleared once that timer fires or the hover
        /// is cancelled.
        /// </summary>
        private static FrameworkElement _anchor, _pending;
        /// <summary>
        /// True when the card was opened by a click; hover-leave and the close timer then leave it
        /// open.
        /// </summary>
        private static bool _pinned;
        private static System.Windows.Threading.DispatcherTimer _openTimer, _closeTimer;

        public static readonly DependencyProperty HoverOpenProperty =
            DependencyProperty.RegisterAttached("HoverOpen", typeof(bool),
                typeof(GuessFlyout), new PropertyMetadata(false, OnHoverOpenChanged));

        public static bool GetHoverOpen(DependencyObject d) => (bool)d.GetValue(HoverOpenProperty);
        public static void SetHoverOpen(DependencyObject d, bool value) => d.SetValue(HoverOpenProperty, value);

        /// <summary>
        /// Unsubscribes before subscribing, so setting HoverOpen to true more than once never
        /// attaches the handlers twice, and setting it to false simply detaches them.
        /// </summary>
        private static void OnHoverOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;

            fe.MouseEnter -= Owner_MouseEnter; fe.MouseLeave -= Owner_MouseLeave;
            fe.Unloaded   -= Owner_Unloaded;

            if ((bool)e.NewValue)
            {
                fe.MouseEnter += Owner_MouseEnter; fe.MouseLeave += Owner_MouseLeave;
                fe.Unloaded   += Owner_Unloaded;
            }
        }

        private static void Owner_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            EnsureTimers();
            // Coming back onto the element that already owns the open card cancels a pending close
            // instead of starting a new open.
            if (ReferenceEquals(_anchor, fe) && IsOpen) { _closeTimer.Stop(); return; }
            // A pinned card is never replaced by hovering over some other element.
            if (_pinned && IsOpen) return;
            // Holding the left button, as during a press or drag, does not start a hover open.
            if (e.LeftButton == MouseButtonState.Pressed) return;

            _pending = fe;
            _openTimer.Stop();
            _openTimer.Start();
        }

        private static void Owner_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving before the 300 ms pass cancels the open; leaving the owning element starts
            // the close delay unless the card is pinned.
            if (ReferenceEquals(_pending, sender)) { _openTimer?.Stop(); _pending = null; }
            if (ReferenceEquals(_anchor, sender) && IsOpen && !_pinned) RestartClose();
        }

        private static void Owner_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ReferenceEquals(_pending, sender)) { _openTimer?.Stop(); _pending = null; }
            // An unloaded anchor closes its card so the popup does not stay attached to a removed
            // element.
            if (ReferenceEquals(_anchor, sender)) Close();
        }

        /// <summary>
        /// Builds both timers once, on first use; callers such as Show and RestartClose call this
        /// before touching _closeTimer.
        /// </summary>
        private static void EnsureTimers()
        {
            if (_openTimer != null) return;

            _openTimer = new() { Interval = TimeSpan.FromMilliseconds(OpenDelayMs) };
            _openTimer.Tick += (_, _) =>
            {
                _openTimer.Stop();
                var p = _pending; _pending = null;
                // The element must still be under the pointer and visible when the delay ends;
                // otherwise the hover is dropped.
                if (p == null || !p.IsMouseOver || !p.IsVisible) return;
                try
                {
                    // Content comes from the element's DataContext through IGuessSource; when it
                    // yields no GuessDetail, nothing opens. Any exception is logged through
                    // Diag.Silent and goes no further than the tick.
                    if (p.DataContext is SysInfoWpf.Services.IGuessSource src &&
                        src.BuildGuessDetail() is GuessDetail d) Show(p, d, pinned: false);
                }
                catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("GuessFlyout.HoverOpen", ex); }
            };

            _closeTimer = new() { Interval = TimeSpan.FromMilliseconds(CloseDelayMs) };
            _closeTimer.Tick += (_, _) =>
            {
                _closeTimer.Stop();
                if (_pinned || !IsOpen) return;
                // The card closes only when the pointer is over neither the anchor nor the card
                // itself, so moving from one onto the other keeps it open.
                bool overAnchor = _anchor != null && _anchor.IsMouseOver;
                bool overCard   = _root   != null && _root.IsMouseOver;
                if (!overAnchor && !overCard) Close();
            };
        }

        private static void RestartClose() { EnsureTimers(); _closeTimer.Stop(); _closeTimer.Start(); }

        private static bool IsOpen => _popup != null && _popup.IsOpen;

        public static void Show(FrameworkElement anchor, GuessDetail detail, bool pinned)
            => Show(anchor, detail, pinned, null);

        /// <summary>
        /// Closes any current card first, then chooses a template by content type: a ValrolioTip is
        /// fitted to the screen and uses ValrolioHelpCard, while a GuessDetail gets a body height
        /// cap and uses ValrolioGuessCard. Any other type returns without opening.
        /// </summary>
        public static void Show(FrameworkElement anchor, object content, bool pinned, object owner)
        {
            if (anchor == null || content == null) return;
            EnsurePopup();
            EnsureTimers();
            _closeTimer.Stop();
            ValrolioDetailHost.Close(_popup);

            if (content is ValrolioTip tip)
            {
                tip.FitToScreen(anchor);
                _content.ContentTemplate = FindTemplate("ValrolioHelpCard");
            }
            else if (content is GuessDetail guess)
            {
                guess.BodyMaxHeight = ValrolioTip.ScreenBodyMaxHeight(anchor);
                _content.ContentTemplate = FindTemplate("ValrolioGuessCard");
            }
            else return;

            _content.Content = content;
            _anchor = anchor;
            _pinned = pinned;

            // Badges, help dots and pills put the card below themselves, pulled 14 units back and
            // up; any other anchor puts it at the mouse point with a smaller offset.
            if (anchor is GuessBadge || anchor is HelpDot || anchor is GuessPill)
            {
                _popup.Placement = PlacementMode.Bottom;
                _popup.HorizontalOffset = -14; _popup.VerticalOffset = -14;
            }
            else
            {
                _popup.Placement = PlacementMode.MousePoint;
                _popup.HorizontalOffset = -6; _popup.VerticalOffset = -4;
            }

            _popup.PlacementTarget = anchor;
            // The owner handed to ValrolioDetailHost falls back to the anchor when the caller
            // gives none.
            ValrolioDetailHost.Open(_popup, owner ?? anchor);
        }

        private static DataTemplate FindTemplate(string key)
            => Application.Current?.TryFindResource(key) as DataTemplate;

        /// <summary>
        /// Clears pin and anchor before closing, so a later hover is not blocked by a stale pin.
        /// </summary>
        public static void Close()
        {
            _closeTimer?.Stop();
            _pinned = false; _anchor = null;
            if (_popup != null) ValrolioDetailHost.Close(_popup);
        }

        /// <summary>
        /// Builds the popup and its tree once; later calls only reuse it.
        /// </summary>
        private static void EnsurePopup()
        {
            if (_popup != null) return;

            _content = new ContentControl { Focusable = false, IsTabStop = false };
            _content.ContentTemplate = FindTemplate("ValrolioGuessCard");

            _root = new Grid
            {
                Focusable = true, UseLayoutRounding = true, SnapsToDevicePixels = true
            };
            TextOptions.SetTextFormattingMode(_root, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(_root, TextRenderingMode.ClearType);

            if (Application.Current?.TryFindResource("TipFont") is System.Windows.Media.FontFamily tipFont)
                TextElement.SetFontFamily(_root, tipFont);

            _root.Children.Add(_content);

            // Commands raised from inside the card template are handled here: Close closes the
            // card, Search opens the URL passed as its parameter, and Refresh syncs hardware data
            // and then closes.
            _root.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close,
                (_, e) => { Close(); e.Handled = true; }));
            _root.CommandBindings.Add(new CommandBinding(NavigationCommands.Search,
                (_, e) =>
                {
                    if (e.Parameter is string url && !string.IsNullOrWhiteSpace(url))
                        SysInfoWpf.Models.InfoRow.OpenExternal(url);
                    e.Handled = true;
                },
                (_, e) =>
                {
                    // Search is disabled whenever its parameter is not a non-blank string.
                    e.CanExecute = !string.IsNullOrWhiteSpace(e.Parameter as string);
                    e.Handled = true;
                }));
            _root.CommandBindings.Add(new CommandBinding(NavigationCommands.Refresh,
                (_, e) =>
                {
                    SysInfoWpf.Services.AppTelemetryService.SyncHardwareDataNow();
                    Close();
                    e.Handled = true;
                }));

            // Registered with handledEventsToo set to true, so wheel input still arrives here
            // after inner controls have handled it.
            _root.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheel), true);

            _root.MouseEnter += (_, _) => _closeTimer?.Stop();
            // Leaving the card starts the close delay exactly as leaving the anchor does, except
            // when pinned.
            _root.MouseLeave += (_, _) => { if (!_pinned) RestartClose(); };

            // StaysOpen is true, so clicking elsewhere does not dismiss the card; closing depends
            // on the timers, the commands and Close.
            _popup = new Popup
            {
                AllowsTransparency = true, StaysOpen = true,
                Placement = PlacementMode.Bottom, PopupAnimation = PopupAnimation.Fade,
                Child = _root
            };
            // Resets state however the popup closes, including through ValrolioDetailHost.Close.
            _popup.Closed += (_, _) => { _pinned = false; _anchor = null; };
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = FindScrollViewer(sender as DependencyObject);
            // Scrolls the first ScrollViewer inside the card by half the wheel delta; one notch
            // with Delta 120 moves up 60 units. The event is always marked handled, so the wheel
            // never scrolls anything behind the card.
            if (sv != null) sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 2.0);
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search that returns the element itself when it is a ScrollViewer, and
        /// otherwise the first match in child order.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject d)
        {
            if (d == null) return null;
            if (d is ScrollViewer sv) return sv;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n; i++)
            {
                var found = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
                if (found != null) return found;
            }
            return null;
        }
    }
}
