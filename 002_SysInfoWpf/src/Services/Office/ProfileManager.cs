using System;
using System.Diagnostics;
using System.IO;

namespace SysInfoWpf.Services.Office;

/// <summary>Outlook profile choice: opens Outlook with its profile picker.</summary>
internal static class ProfileManager
{
    /// <summary>Starts Outlook with /profiles so the user chooses the profile to open.</summary>
    public static void ChooseOne()
    {
        try
        {
            var dir = OfficeDeployService.Office16Dir();
            var exe = dir == null ? null : Path.Combine(dir, "OUTLOOK.EXE");
            if (exe == null || !File.Exists(exe)) throw new FileNotFoundException("OUTLOOK.EXE");
            Process.Start(new ProcessStartInfo(exe, "/profiles") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "profiles", ex); }
    }
}
