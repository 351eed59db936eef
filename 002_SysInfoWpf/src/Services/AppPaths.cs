using System;
using System.IO;

namespace SysInfoWpf.Services;

/// <summary>
/// Thư mục dữ liệu của app. Local: dữ liệu riêng của người dùng (%LOCALAPPDATA%\SysInfo);
/// Common: dữ liệu chung của máy (%ProgramData%\EVVOVO); Temp: tệp tạm (%TEMP%\EVVOVO).
/// Getters never throw; the folders are not created here.
/// </summary>
public static class AppPaths
{
    private static string Folder(Environment.SpecialFolder f)
    {
        try { return Environment.GetFolderPath(f); }
        catch (Exception) { return ""; }
    }

    /// <summary>%LOCALAPPDATA%\SysInfo (or %TEMP%\SysInfo when the profile folder is unknown).</summary>
    public static string Local
    {
        get
        {
            var b = Folder(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(b)) b = Path.GetTempPath();
            return Path.Combine(b, "SysInfo");
        }
    }

    /// <summary>%ProgramData%\EVVOVO, shared by every account on the machine.</summary>
    public static string Common
    {
        get
        {
            var b = Folder(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrEmpty(b))
            {
                try { b = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "ProgramData"); }
                catch (Exception) { b = Path.GetTempPath(); }
            }
            return Path.Combine(b, "EVVOVO");
        }
    }

    /// <summary>%TEMP%\EVVOVO.</summary>
    public static string Temp
    {
        get
        {
            try { return Path.Combine(Path.GetTempPath(), "EVVOVO"); }
            catch (Exception) { return Path.Combine(Local, "Temp"); }
        }
    }

    /// <summary>The "Data" folder next to the executable when the app runs as a portable copy
    /// (that folder exists); otherwise null.</summary>
    public static string? PortableData
    {
        get
        {
            try
            {
                var d = Path.Combine(AppContext.BaseDirectory, "Data");
                return Directory.Exists(d) ? d : null;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Name of this machine, stamped into exported settings files.</summary>
    public static string MachineTag
    {
        get
        {
            try { return Environment.MachineName ?? ""; }
            catch (Exception) { return ""; }
        }
    }
}
