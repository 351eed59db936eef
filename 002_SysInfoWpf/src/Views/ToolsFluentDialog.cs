using System.Windows;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Alert and confirm dialogs of the tool pages: a title, a heading line (what it is about) and the
/// message, drawn by the app's themed dialog (AppDialog). <c>warn</c> / <c>isDanger</c> pick the
/// warning or error icon.
/// </summary>
public static class ToolsFluentDialog
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private static string Text(string? heading, string? message)
        => string.IsNullOrWhiteSpace(heading) ? message ?? ""
         : string.IsNullOrWhiteSpace(message) ? heading! : heading + "\n\n" + message;

    public static void ShowAlert(Window? owner, string title, string? heading, string? message,
        bool warn = false, bool isDanger = false)
        => AppDialog.Show(owner, Text(heading, message), title ?? "", MessageBoxButton.OK,
            isDanger ? MessageBoxImage.Error : warn ? MessageBoxImage.Warning : MessageBoxImage.Information);

    /// <summary>True when the user presses the confirm button.</summary>
    public static bool ShowConfirm(Window? owner, string title, string? heading, string? message,
        string confirmText, bool isDanger = false, string? cancelText = null)
        => AppDialog.Confirm(owner, Text(heading, message), title ?? "",
            string.IsNullOrWhiteSpace(confirmText) ? L("Đồng ý", "OK") : confirmText,
            cancelText ?? L("Huỷ", "Cancel"),
            isDanger ? MessageBoxImage.Warning : MessageBoxImage.Question);
}
