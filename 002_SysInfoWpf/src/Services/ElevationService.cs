using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace SysInfoWpf.Services;

/// <summary>
/// Quyền quản trị: kiểm tra tiến trình đang chạy với quyền Admin và mở lại app với quyền Admin
/// (hộp thoại UAC).
/// </summary>
public static class ElevationService
{
    private static readonly Lazy<bool> _elevated = new(Check);

    /// <summary>true khi tiến trình đang chạy với quyền quản trị (token đã nâng quyền).</summary>
    public static bool IsElevated => _elevated.Value;

    private static bool Check()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            Diag.Silent("Elevation.Check", ex);
            return false;
        }
    }

    /// <summary>
    /// true khi đã có quyền quản trị. Không tự hỏi UAC: nơi gọi tự báo cho người dùng và chỉ tới
    /// nút "Khởi động lại với quyền Admin".
    /// </summary>
    public static bool RequireAdmin() => IsElevated;

    /// <summary>
    /// Mở một bản mới của app với quyền quản trị (UAC). true khi bản mới đã được khởi chạy, khi đó
    /// nơi gọi đóng bản hiện tại; false khi người dùng từ chối UAC hoặc không chạy được.
    /// </summary>
    public static bool RestartElevated()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            // The restart flag makes the new process wait for this one to release the
            // single-instance mutex instead of treating it as an already running copy.
            var psi = new ProcessStartInfo(exe, "--lang-restart")
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            };
            return Process.Start(psi) != null;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user declined the UAC prompt.
            Diag.Log("Elevation", "Info", "Người dùng từ chối yêu cầu quyền quản trị");
            return false;
        }
        catch (Exception ex)
        {
            Diag.Log("Elevation", "Warn", "Không mở lại được với quyền quản trị: " + Diag.Reason(ex), ex);
            return false;
        }
    }
}
