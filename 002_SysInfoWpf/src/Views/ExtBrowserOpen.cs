using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Views;

/// <summary>
/// Opens Chrome or Edge for a page the program can't navigate to itself: browsers refuse
/// chrome:// / edge:// addresses handed over on the command line, so the browser is started and
/// the address goes to the clipboard for the person to paste.
/// </summary>
internal static class ExtBrowserOpen
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public enum Result
    {
        /// <summary>The browser started; the address could not be copied (the person types it).</summary>
        BrowserOpened,
        /// <summary>The browser started and the address is on the clipboard.</summary>
        BrowserOpenedUrlCopied,
        /// <summary>The browser could not be started.</summary>
        Failed,
    }

    /// <summary>Starts the browser (a new window when <paramref name="newWindow"/>) and copies
    /// <paramref name="url"/> to the clipboard.</summary>
    public static Result Open(BrowserKind b, string? exe, string url, bool newWindow)
    {
        if (string.IsNullOrEmpty(exe)) exe = BrowserExtSnapshot.FindBrowserExe(b);
        if (string.IsNullOrEmpty(exe)) return Result.Failed;
        bool copied = ExtEnableLinkLogic.TryCopy(Clipboard.SetText, url ?? "", wait: () => System.Threading.Thread.Sleep(60));
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            if (newWindow) psi.ArgumentList.Add("--new-window");
            using var p = Process.Start(psi);
        }
        catch (Exception ex)
        {
            Diag.Log("BrowserExt", "Warn", "open " + b, ex);
            return Result.Failed;
        }
        return copied ? Result.BrowserOpenedUrlCopied : Result.BrowserOpened;
    }

    /// <summary>A row with the browser's extensions-page address of <paramref name="e"/> and an
    /// "Open" button; null when the extension has no id for that browser.</summary>
    public static FrameworkElement? AddressRow(BrowserKind b, BrowserExtension e, Func<string> exe, Action<string, bool> say)
    {
        var url = ExtEnableLinkLogic.PageUrl(b, e);
        if (url.Length == 0) return null;
        var browser = b == BrowserKind.Edge ? "Edge" : "Chrome";
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var open = new Button { Content = L("Mở " + browser, "Open " + browser), Padding = new Thickness(10, 3, 10, 4), FontSize = 12.5 };
        open.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
        AutomationProperties.SetName(open, L("Mở trang tiện ích trong " + browser, "Open the extensions page in " + browser));
        open.Click += (_, _) =>
        {
            var how = Open(b, exe?.Invoke(), url, true);
            say?.Invoke(how switch
            {
                Result.BrowserOpenedUrlCopied => L($"Đã mở {browser} và chép sẵn địa chỉ {url}. Dán (Ctrl+V) vào thanh địa chỉ, nhấn Enter rồi gạt công tắc sang Bật.",
                                                   $"{browser} is open and {url} was copied. Paste it (Ctrl+V) into the address bar, press Enter, then switch it on."),
                Result.Failed => L($"Không mở được {browser}. Mở {browser} rồi gõ {url} vào thanh địa chỉ.",
                                   $"Could not open {browser}. Open {browser} and type {url} in the address bar."),
                _ => L($"Đã mở {browser}. Gõ {url} vào thanh địa chỉ, nhấn Enter rồi gạt công tắc sang Bật.",
                       $"{browser} is open. Type {url} in the address bar, press Enter, then switch it on."),
            }, how == Result.Failed);
        };
        DockPanel.SetDock(open, Dock.Right);
        row.Children.Add(open);
        var t = new TextBox
        {
            Text = url, IsReadOnly = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5, Margin = new Thickness(0, 0, 8, 0),
        };
        t.SetResourceReference(Control.ForegroundProperty, "HubSubTextBrush");
        AutomationProperties.SetName(t, browser + ": " + url);
        row.Children.Add(t);
        return row;
    }
}
