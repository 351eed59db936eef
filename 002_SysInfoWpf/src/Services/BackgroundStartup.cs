using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// Background process at user logon, via HKCU\...\Run (no admin). Writes the
/// executable path with the tray-only switch as the Run value.
/// </summary>
public static class BackgroundStartup
{
    /// <summary>
    /// Deleting the value under this name disables logon start, so renaming it leaves an old entry
    /// behind in Run.
    /// </summary>
    private const string RunKey   = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "QA98 Tray";

    /// <summary>The tray instance is set to start at logon (Run value exists).</summary>
    public static bool TrayEnabled
    {
        get
        {
            try
            {
                using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey);
                // A missing key, a missing value, a non-string value or an empty string all count
                // as disabled.
                return k?.GetValue(ValueName) is string s && s.Length > 0;
            }
            catch (Exception ex) { Diag.Silent("BackgroundStartup.Get", ex); return false; }
        }
    }

    /// <summary>Enables/disables start at logon; true when the value matches `on`.</summary>
    public static bool SetTray(bool on)
    {
        try
        {
            using RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
            {
                string? exe = Environment.ProcessPath;
                // With no known executable path there is nothing to register, so nothing is
                // written.
                if (string.IsNullOrEmpty(exe)) return false;
                // The path is quoted so a path with spaces is not split before the switch.
                k.SetValue(ValueName, $"\"{exe}\" --tray-only");
            }
            else
            {
                // Passing false makes deleting an absent value a no-op, so disabling twice still
                // succeeds.
                k.DeleteValue(ValueName, false);
            }
            // Re-reads the registry so the result reflects the stored state, not just that no
            // exception was thrown.
            return TrayEnabled == on;
        }
        catch (Exception ex) { Diag.Silent("BackgroundStartup.Set", ex); return false; }
    }
}
