/*
 * Keeps at most one detail Popup open and closes it on a press or wheel outside it, on Escape,
 * when the app deactivates, or when its host window deactivates, moves, resizes, changes state or
 * closes. Open closes any current popup, hooks that popup's window once, and records the popup and
 * its owner in static fields. The global input handlers are registered on the first Open and are
 * never removed. _suppress holds the owner whose popup a press just closed, so the owner can call
 * IsSuppressed during that same click's MouseUp and skip reopening.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    /// <summary>Keeps ONE info popup open at a time.</summary>
    public static class ValrolioDetailHost
    {
        private static Popup _current;
        private static object _owner;
        private static object _suppress;
        private static bool _hooked;

        /// <summary>Open <paramref name="popup"/> as the only detail popup.</summary>
        public static void Open(Popup popup, object owner)
        {
            if (popup == null) return;
            EnsureHooked();
            if (_current != null) Close();          // close the previous one first
            HookWindow(popup);
            _current = popup;
            _owner = owner;
            // WPF's own light dismiss is turned off so that only the handlers below close the
            // popup.
            popup.StaysOpen = true;                 // only our dismissal rules decide
            popup.IsOpen = true;
        }

        /// <summary>
        /// Checks the popup's own IsOpen too, because it can be closed without going through Close.
        /// </summary>
        public static bool IsOpen { get { return _current != null && _current.IsOpen; } }

        public static void Close()
        {
            // The fields are cleared before IsOpen is set to false, so a handler that reacts to
            // the close and calls Close again finds nothing to close.
            var p = _current;
            _current = null;
            _owner = null;
            if (p != null && p.IsOpen) p.IsOpen = false;
        }

        public static void Close(Popup popup)
        {
            if (popup == null) return;
            // A popup that is not the current one is closed directly, and the tracked popup is
            // left alone.
            if (popup == _current) Close();
            else if (popup.IsOpen) popup.IsOpen = false;
        }

        /// <summary>True while <paramref name="owner"/>'s popup was just closed by an
        /// outside click — so that same click's MouseUp must not reopen it.</summary>
        public static bool IsSuppressed(object owner)
        {
            return _suppress != null && _suppress == owner;
        }

        // ---- global outside-click handling ---------------------------------
        private static void EnsureHooked()
        {
            if (_hooked) return;
            _hooked = true;
            // The final true makes these handlers run even after a control has marked the event
            // handled.
            EventManager.RegisterClassHandler(typeof(UIElement),
                Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
            EventManager.RegisterClassHandler(typeof(UIElement),
                Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(OnMouseUp), true);
            EventManager.RegisterClassHandler(typeof(UIElement),
                Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel), true);
            EventManager.RegisterClassHandler(typeof(UIElement),
                Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDown), true);
            if (Application.Current != null)
                Application.Current.Deactivated += (a, b) => Close();
        }

        /// <summary>
        /// Holds every window already subscribed, so its events are hooked only once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Window> _windows =
            new System.Collections.Generic.HashSet<Window>();

        private static void HookWindow(Popup popup)
        {
            // If no window is found, the lookup tries the popup, then its placement target, then
            // the main window.
            Window w = null;
            try { w = Window.GetWindow(popup); }
            catch (Exception ex) { Diag.Silent("ValrolioDetailHost.Catch", ex); }
            if (w == null && popup.PlacementTarget != null)
                w = Window.GetWindow(popup.PlacementTarget);
            if (w == null && Application.Current != null)
                w = Application.Current.MainWindow;
            if (w == null) return;
            if (!_windows.Add(w)) return;                          // already hooked
            w.Deactivated += (a, b) => Close();
            w.LocationChanged += (a, b) => Close();
            w.SizeChanged += (a, b) => Close();
            w.StateChanged += (a, b) => Close();
            w.Closed += (a, b) => { Close(); _windows.Remove(w); };
        }

        /// <summary>
        /// Walks up from the clicked element until it reaches the popup's Child. Visual and
        /// Visual3D nodes use the visual tree, and other nodes, such as text content elements, use
        /// the logical tree.
        /// </summary>
        private static bool IsInside(DependencyObject d)
        {
            var child = _current != null ? _current.Child : null;
            if (child == null) return false;
            while (d != null)
            {
                if (d == child) return true;
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_current == null) return;
            if (IsInside(e.OriginalSource as DependencyObject)) return;     // click inside it
            // The owner is captured here because Close clears _owner.
            _suppress = _owner;                  // eat only the click that lands on ITSELF
            Close();
        }

        private static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_suppress == null) return;
            // After this event finishes, restore normal behaviour so the NEXT
            // press can still open the popup.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background, new Action(() => _suppress = null));
        }

        private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_current == null) return;
            if (!IsInside(e.OriginalSource as DependencyObject)) Close();
        }

        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled keeps Escape from also reaching other elements.
            if (_current != null && e.Key == Key.Escape) { Close(); e.Handled = true; }
        }
    }
}
