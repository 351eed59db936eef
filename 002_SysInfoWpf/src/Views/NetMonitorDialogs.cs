using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// The network monitor's small modal dialogs, built in code: a one-field text prompt, a two-field
/// prompt (IP range + note) and a tick list with a search box (notes, block list).
/// Each returns null when the user cancels.
/// </summary>
public static class NetMonitorDialogs
{
    /// <summary>One row of <see cref="Pick"/>. Columns are shown in the order Kind, Key, Note, Desc,
    /// Time, as many as the caller gives headers for.</summary>
    public sealed class PickRow
    {
        public string Kind { get; set; } = "";
        public string Key { get; set; } = "";
        public string Note { get; set; } = "";
        public string Desc { get; set; } = "";
        public string Time { get; set; } = "";
        /// <summary>Ticked in the list.</summary>
        public bool Checked { get; set; }
    }

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private static Window NewWindow(Window? owner, string title, double width)
    {
        var w = new Window
        {
            Title = title, Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
        };
        // Owner is set only for a shown window; setting a window that was never shown throws.
        if (owner != null && owner.IsLoaded) w.Owner = owner;
        w.SetResourceReference(Window.BackgroundProperty, "WindowBgBrush");
        return w;
    }

    private static TextBlock Label(string text, double size = 13, string brush = "TextBrush")
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>OK + Cancel on the right; OK is the default button, Cancel answers Esc.</summary>
    private static StackPanel Buttons(Window w, string okText, Func<bool>? canClose = null)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var ok = new Button { Content = okText, IsDefault = true, MinWidth = 90, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = L("Huỷ", "Cancel"), IsCancel = true, MinWidth = 90, Padding = new Thickness(14, 5, 14, 5) };
        ok.Click += (_, _) => { if (canClose == null || canClose()) w.DialogResult = true; };
        bar.Children.Add(ok);
        bar.Children.Add(cancel);
        return bar;
    }

    private static TextBox Field(string? value, bool multiline)
    {
        var tb = new TextBox { Text = value ?? "", FontSize = 13, Padding = new Thickness(4, 3, 4, 3) };
        if (multiline)
        {
            tb.AcceptsReturn = true;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.MinHeight = 90;
            tb.MaxHeight = 240;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        return tb;
    }

    /// <summary>Asks for one text. Returns the trimmed text ("" is a valid answer), or null when
    /// cancelled.</summary>
    public static string? Input(Window? owner, string title, string prompt, string? value, bool multiline, string okText)
    {
        try
        {
            var w = NewWindow(owner, title, 560);
            var sp = new StackPanel { Margin = new Thickness(18) };
            sp.Children.Add(Label(prompt));
            var tb = Field(value, multiline);
            sp.Children.Add(tb);
            sp.Children.Add(Buttons(w, okText));
            w.Content = sp;
            w.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
            return w.ShowDialog() == true ? tb.Text.Trim() : null;
        }
        catch (Exception ex) { Diag.Silent("NetMonitorDialogs.Input", ex); return null; }
    }

    /// <summary>Asks for two texts on one dialog (an IP range and its note). Null when cancelled.</summary>
    public static (string range, string note)? Input2(Window? owner, string title, string prompt,
        string label1, string? value1, string label2, string? value2, string okText)
    {
        try
        {
            var w = NewWindow(owner, title, 560);
            var sp = new StackPanel { Margin = new Thickness(18) };
            sp.Children.Add(Label(prompt));
            sp.Children.Add(Label(label1, 12.5, "TextMutedBrush"));
            var tb1 = Field(value1, false);
            tb1.Margin = new Thickness(0, 0, 0, 10);
            sp.Children.Add(tb1);
            sp.Children.Add(Label(label2, 12.5, "TextMutedBrush"));
            var tb2 = Field(value2, false);
            sp.Children.Add(tb2);
            sp.Children.Add(Buttons(w, okText));
            w.Content = sp;
            w.Loaded += (_, _) => { tb1.Focus(); tb1.SelectAll(); };
            return w.ShowDialog() == true ? (tb1.Text.Trim(), tb2.Text.Trim()) : null;
        }
        catch (Exception ex) { Diag.Silent("NetMonitorDialogs.Input2", ex); return null; }
    }

    private static readonly string[] PickFields = { "Kind", "Key", "Note", "Desc", "Time" };

    /// <summary>
    /// Tick list with a search box. Returns the ticked rows (empty when none), or null when cancelled.
    /// One column per header, filled from Kind, Key, Note, Desc, Time in that order.
    /// </summary>
    public static List<PickRow>? Pick(Window? owner, string title, string prompt, List<PickRow> rows,
        string okText, params string[] headers)
    {
        try
        {
            foreach (var r in rows) r.Checked = false;
            var w = NewWindow(owner, title, 900);
            w.SizeToContent = SizeToContent.Manual;
            w.Height = 620;
            w.ResizeMode = ResizeMode.CanResize;

            var root = new DockPanel { Margin = new Thickness(18) };
            var top = new StackPanel();
            top.Children.Add(Label(prompt));
            var search = new TextBox { FontSize = 13, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 8),
                ToolTip = L("Gõ để lọc", "Type to filter") };
            top.Children.Add(search);
            var all = new CheckBox { Content = L("Chọn tất cả mục đang hiện", "Select all shown"), Margin = new Thickness(0, 0, 0, 8) };
            top.Children.Add(all);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            var bar = Buttons(w, okText);
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);

            var grid = new GridView();
            grid.Columns.Add(new GridViewColumn
            {
                Width = 36,
                CellTemplate = (DataTemplate)XamlReader.Parse(
                    "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                    "<CheckBox IsChecked=\"{Binding Checked, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}\"/></DataTemplate>"),
            });
            for (int i = 0; i < headers.Length && i < PickFields.Length; i++)
                grid.Columns.Add(new GridViewColumn
                {
                    Header = headers[i],
                    DisplayMemberBinding = new Binding(PickFields[i]),
                    Width = PickFields[i] == "Key" || PickFields[i] == "Desc" ? 220 : PickFields[i] == "Note" ? 180 : 130,
                });
            var list = new ListView { View = grid, ItemsSource = rows, SelectionMode = SelectionMode.Extended };
            root.Children.Add(list);

            var view = CollectionViewSource.GetDefaultView(rows);
            search.TextChanged += (_, _) =>
            {
                var q = search.Text.Trim();
                view.Filter = q.Length == 0 ? null : o => o is PickRow r
                    && new[] { r.Kind, r.Key, r.Note, r.Desc, r.Time }.Any(s => (s ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
            };
            all.Click += (_, _) =>
            {
                // Only the rows the search leaves visible are ticked or cleared.
                foreach (var r in view.Cast<PickRow>()) r.Checked = all.IsChecked == true;
                list.Items.Refresh();
            };
            // Space ticks the selected rows, for keyboard use.
            list.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Space) return;
                var sel = list.SelectedItems.Cast<PickRow>().ToList();
                bool on = sel.Any(r => !r.Checked);
                foreach (var r in sel) r.Checked = on;
                list.Items.Refresh();
                e.Handled = true;
            };

            w.Content = root;
            w.Loaded += (_, _) => search.Focus();
            if (w.ShowDialog() != true) return null;
            return rows.Where(r => r.Checked).ToList();
        }
        catch (Exception ex) { Diag.Silent("NetMonitorDialogs.Pick", ex); return null; }
    }
}
