using System;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Controls {
    public static class PrefBind {
        static UserPrefs P => UserPrefs.Current;

        /// <summary>
        /// Bind a ComboBox to a preference key. The combo's ITEMS stay in each page — sizes are
        /// locale-formatted display strings, so they can't be a static list — but the SELECTION is
        /// one line per combo. Identifies the current value by the item's Tag.
        /// </summary>
        public static void ComboTag(ComboBox? box, string key) {
            if (box is null) return;
            try {
                // A failed read is logged silently and the handler below is still attached, so
                // later choices are saved.
                var cur = P.Get<string>(key);
                if (cur is not null)
                    foreach (var it in box.Items)
                        if (it is FrameworkElement fe && fe.Tag as string == cur) { box.SelectedItem = it; break; }
            } catch (Exception ex) { Diag.Silent("PrefBind " + key, ex); }
            box.SelectionChanged += (_, e) => {
                // SelectionChanged is routed and bubbles up from nested selectors; only this
                // combo's own change is stored.
                if (e.OriginalSource != box) return;
                if (box.SelectedItem is FrameworkElement fe && fe.Tag is string tag) P.Set(key, tag);
            };
        }

        /// <summary>Bind a ComboBox by index — for lists whose items carry no tag (e.g. the sound list).</summary>
        public static void ComboIndex(ComboBox? box, string key) {
            if (box is null) return;
            try {
                // -1 marks no saved index; an index outside the current item count leaves the
                // selection untouched.
                var i = P.Get<long>(key, -1);
                if (i >= 0 && i < box.Items.Count) box.SelectedIndex = (int)i;
            } catch (Exception ex) { Diag.Silent("PrefBind " + key, ex); }
            box.SelectionChanged += (_, e) => {
                // A cleared selection reports -1 and is not stored, so the saved choice survives.
                if (e.OriginalSource != box || box.SelectedIndex < 0) return;
                P.Set<long>(key, box.SelectedIndex);
            };
        }

        public static void Check(System.Windows.Controls.Primitives.ToggleButton? box, string key) {
            if (box is null) return;
            // A missing or null value keeps the toggle's own initial state.
            try { if (P.Get<bool?>(key) is { } b) box.IsChecked = b; } catch (Exception ex) { Diag.Silent("PrefBind " + key, ex); }
            box.Checked   += (_, _) => P.Set(key, true);
            box.Unchecked += (_, _) => P.Set(key, false);
        }
    }
}
