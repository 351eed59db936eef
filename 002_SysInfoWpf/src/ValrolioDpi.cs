/*
 * Install registers one class handler for Loaded on every Window. When a window raises its own
 * Loaded, the handler sets Ideal text formatting and ClearType rendering on it, then subscribes to
 * DpiChanged so these settings are applied again after a DPI change. Any exception goes to
 * Diag.Silent and is not rethrown.
 */
using System.Windows;
using System.Windows.Media;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    public static class ValrolioDpi
    {
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            EventManager.RegisterClassHandler(typeof(Window),
                FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            var w = sender as Window;
            // Ignores Loaded events whose source is not the window itself.
            if (w == null || !ReferenceEquals(e.OriginalSource, w)) return;
            try
            {
                Apply(w, VisualTreeHelper.GetDpi(w));
                // The handler is removed before it is added, so a window that loads again is not
                // subscribed twice.
                w.DpiChanged -= OnDpiChanged;
                w.DpiChanged += OnDpiChanged;
            }
            catch (System.Exception ex)
            {
                Diag.Silent("ValrolioDpi.Catch", ex);
            }
        }

        private static void OnDpiChanged(object sender, DpiChangedEventArgs e)
        {
            var w = sender as Window;
            if (w == null) return;
            try { Apply(w, e.NewDpi); }
            catch (System.Exception ex)
            {
                Diag.Silent("ValrolioDpi.Catch", ex);
            }
        }

        private static void Apply(Window w, DpiScale dpi)
        {
            // Each mode is set only when it differs from the current value.
            if (TextOptions.GetTextFormattingMode(w) != TextFormattingMode.Ideal)
                TextOptions.SetTextFormattingMode(w, TextFormattingMode.Ideal);
            if (TextOptions.GetTextRenderingMode(w) != TextRenderingMode.ClearType)
                TextOptions.SetTextRenderingMode(w, TextRenderingMode.ClearType);
        }
    }
}
