using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// The saved new-PC setups (the profile library): a list to open, rename or delete one, and the small
/// name prompt used when a setup is saved or exported.
/// </summary>
internal static class ProfileLibraryWindow
{
    /// <summary>
    /// Gives the English text when the app language is English, otherwise the vi text.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Asks for a setup name; null when cancelled.</summary>
    public static string? AskName(Window? owner, string title, string suggested)
    {
        var win = NewWindow(owner, title, 420);
        // A null suggestion becomes an empty box, so OK starts disabled.
        var box = new TextBox { Text = suggested ?? "", Margin = new Thickness(0, 4, 0, 12), MinHeight = 30 };
        System.Windows.Automation.AutomationProperties.SetName(box, L("Tên bộ thiết lập", "Setup name"));
        var ok = ProfileUi.Btn(L("Đồng ý", "OK"), true, () => win.DialogResult = true);
        ok.IsDefault = true;
        var cancel = ProfileUi.Btn(L("Hủy", "Cancel"));
        cancel.IsCancel = true;
        // OK is enabled only while the name has a non-blank character. The name returned below is
        // trimmed the same way.
        box.TextChanged += (_, _) => ok.IsEnabled = box.Text.Trim().Length > 0;
        ok.IsEnabled = box.Text.Trim().Length > 0;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        bar.Children.Add(cancel);
        bar.Children.Add(ok);
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(ProfileUi.Text(L("Tên bộ thiết lập:", "Setup name:"), 13));
        root.Children.Add(box);
        root.Children.Add(bar);
        win.Content = root;
        // Everything is selected on load, so typing replaces the suggested name.
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return win.ShowDialog() == true ? box.Text.Trim() : null;
    }

    /// <summary>Lists the saved setups; Open hands the chosen file to <paramref name="open"/> and closes.</summary>
    public static void Show(Window? owner, Action<string> open)
    {
        var win = NewWindow(owner, L("Các bộ thiết lập đã lưu", "Saved setups"), 560);
        // NewWindow sizes to content. Switching to manual fixes the height at 460, so a long list
        // scrolls instead of growing the window.
        win.SizeToContent = SizeToContent.Manual;
        win.Height = 460;
        var list = new StackPanel();
        // Fill rebuilds every row from the files on disk. After a delete the list shows what is
        // really there, even when the delete failed.
        void Fill()
        {
            list.Children.Clear();
            var files = ProfileService.LibraryFiles();
            if (files.Count == 0)
                list.Children.Add(ProfileUi.Text(L("Chưa có bộ thiết lập nào được lưu.", "No setup has been saved yet."), 13, muted: true));
            foreach (var file in files)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var name = Path.GetFileNameWithoutExtension(file);
                var del = ProfileUi.Btn(L("Xóa", "Delete"), false, () =>
                {
                    if (AppDialog.Show(win, L("Xóa bộ \"" + name + "\"?", "Delete the setup \"" + name + "\"?"), win.Title,
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    try { ProfileService.Delete(file); }
                    catch (Exception ex) { Diag.Log("Profile", "Warn", "delete", ex); }
                    Fill();
                });
                // The list window is closed before the chosen file is handed on.
                var go = ProfileUi.Btn(L("Mở", "Open"), true, () => { win.Close(); open?.Invoke(file); });
                // Right-docked children line up in the order they are added: Delete at the far
                // edge, Open to its left. The name, added last, fills the rest.
                DockPanel.SetDock(del, Dock.Right);
                DockPanel.SetDock(go, Dock.Right);
                row.Children.Add(del);
                row.Children.Add(go);
                row.Children.Add(ProfileUi.Text(name, 13.5, true));
                list.Children.Add(ProfileUi.Box(row));
            }
        }
        Fill();
        var close = ProfileUi.Btn(L("Đóng", "Close"), false, win.Close);
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        var root = new DockPanel { Margin = new Thickness(16) };
        // Close is docked to the bottom before the scroll viewer is added, so the viewer, as the
        // last child, fills the space left.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        win.Content = root;
        win.ShowDialog();
    }

    private static Window NewWindow(Window? owner, string title, double width)
    {
        var win = new Window
        {
            Title = title, Width = width, SizeToContent = SizeToContent.Height, ShowInTaskbar = false,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
        };
        // WPF throws when a window that has not been shown is set as Owner, so an owner is used
        // only once it is loaded.
        if (owner != null && owner.IsLoaded) win.Owner = owner;
        ProfileUi.Style(win);
        return win;
    }
}
