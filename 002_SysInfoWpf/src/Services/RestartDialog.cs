namespace SysInfoWpf.Services;

/// <summary>Dark-themed dialogs; the install hub aliases <c>MessageBox</c> to <see cref="DarkMessageBox"/>.</summary>
internal static class RestartDialog
{
    /// <summary>The hub's message box. No hub part calls it yet; dialogs go through <see cref="SysInfoWpf.Views.AppDialog"/>.</summary>
    internal static class DarkMessageBox
    {
    }
}
