/*
 * Supplies the bilingual text for the install watchdog's states, each as a tuple with Vietnamese
 * first and English second. Minute counts are inserted exactly as passed, so any rounding is the
 * caller's. MsiFreed builds a new progress value on every call, so a caller may change it freely.
 */
#nullable enable

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// The plain sentences for the watchdog's states.
/// </summary>
public static class InstallWatchText
{
    /// <summary>
    /// Worded as a warning only, since the install is still running; GaveUp below is the text for
    /// after it was stopped.
    /// </summary>
    public static (string vi, string en) Stalled(int minutes)
        => ($"Trình cài đứng yên {minutes} phút — có thể máy đang bận cập nhật Windows",
            $"The installer has not moved for {minutes} min — Windows may be busy updating");

    public static (string vi, string en) GaveUp(int minutes)
        => ($"Trình cài đứng yên {minutes} phút nên QA98 đã dừng nó. Vui lòng khởi động lại máy rồi cài lại.",
            $"The installer stood still for {minutes} min, so QA98 stopped it. Please restart the PC, then install again.");

    /// <summary>
    /// Expression-bodied, so each read yields a fresh tuple of the same two literals.
    /// </summary>
    public static (string vi, string en) RebootPending =>
        ("Máy đang chờ khởi động lại — nên khởi động lại trước khi cài bộ thư viện VC++/.NET",
         "This PC is waiting for a restart — restart before installing the VC++/.NET libraries");

    public static (string vi, string en) MsiBusy =>
        ("Đang chờ Windows Installer — có bản cài khác đang chạy (thường là Windows Update)",
         "Waiting for Windows Installer — another install is running (often Windows Update)");

    /// <summary>The progress to restore when the mutex frees.</summary>
    public static SoftwareInstallProgress MsiFreed() => new()
    {
        Stage = SoftwareInstallStage.Installing,
        DetailVi = "Đang cài đặt…", DetailEn = "Installing…", Notice = InstallNotice.None,
    };
}
