using System.Diagnostics;

namespace SysInfoWpf.Services;

/// <summary>Đổi ngôn ngữ = ghi nhớ + khởi động lại: một ngôn ngữ mỗi phiên,
/// giao diện dựng lại từ đầu theo ngôn ngữ mới.</summary>
public static class LanguageSwitch
{
    /// <summary>Cờ dòng lệnh đánh dấu lần khởi động lại do đổi ngôn ngữ.</summary>
    public const string RestartArg = "--lang-restart";

    /// <summary>Chọn ngôn ngữ muốn dùng.</summary>
    public static bool Request(string lang)
    {
        // Anything other than the English code, compared case-insensitively, is treated as
        // Vietnamese.
        var target = string.Equals(lang, LanguageManager.En, StringComparison.OrdinalIgnoreCase)
            ? LanguageManager.En : "vi";
        // Picking the current language does nothing and shows no dialog.
        if (target == LanguageManager.CurrentLanguage)
            return false;

        var toEn = target == LanguageManager.En;
        var currentEn = LanguageManager.IsEnglish;
        // The prompt is written in the current language because the new one only takes effect
        // after the restart.
        if (SysInfoWpf.Views.AppDialog.Show(
                (currentEn
                    ? (toEn ? "QA98 will restart to switch the whole interface to English." : "QA98 will restart to switch the whole interface to Vietnamese.")
                    : (toEn ? "QA98 sẽ khởi động lại để chuyển toàn bộ giao diện sang tiếng Anh." : "QA98 sẽ khởi động lại để chuyển toàn bộ giao diện sang tiếng Việt."))
                    + "\n\n" + (currentEn ? "Your choice is remembered for next time. Restart now?" : "Lựa chọn được ghi nhớ cho các lần mở sau. Khởi động lại ngay?"),
                currentEn ? "Language" : "Ngôn ngữ", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            == System.Windows.MessageBoxResult.Yes)
        {
            // Each later step can cancel. The choice is saved only after both confirmations.
            if (!SysInfoWpf.Views.InstallHubWindow.ConfirmAppRestart())
                return false;
            // If saving fails, no restart happens, so the new process never starts in the old
            // language.
            if (!LanguageManager.SaveForNextStart(target))
                return false;
            SysInfoWpf.Services.LunarClock.LunarClockHost.RestartIfRunning();
            Restart();
            return true;
        }
        return false;
    }

    private static void Restart()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Without an executable path the app keeps running and nothing is
            // saved-only-and-closed.
            if (string.IsNullOrEmpty(exe))
                return;
            // Mở tiến trình mới trước, rồi mới đóng tiến trình hiện tại.
            Process.Start(new ProcessStartInfo(exe, RestartArg) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
        }
        catch (Exception ex)
        {
            // If the new process fails to start, the current one stays open.
            Diag.Log("Language", "Warn", "Không mở lại được QA98: " + Diag.Reason(ex), ex);
            return;
        }
        SystemTrayService.ExitRequested = true;
        // Close and Shutdown are guarded separately so a failure in one still lets the other run.
        try { System.Windows.Application.Current.MainWindow?.Close(); }
        catch (Exception ex) { Diag.Silent("LanguageSwitch.Close", ex); }
        try { System.Windows.Application.Current.Shutdown(); }
        catch (Exception ex) { Diag.Silent("LanguageSwitch.Shutdown", ex); }
    }
}
