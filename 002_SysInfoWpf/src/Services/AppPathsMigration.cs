using System;
using System.IO;

namespace SysInfoWpf.Services;

/// <summary>
/// Start-up step for the data folders (AppPaths does not create them): makes sure the per-user
/// data folder and its logs folder exist before the services write there. Failures are logged
/// and ignored; every writer also falls back on its own.
/// </summary>
public static class AppPathsMigration
{
    public static void Run()
    {
        foreach (var dir in new[] { AppPaths.Local, Path.Combine(AppPaths.Local, "logs") })
        {
            try { if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir); }
            catch (Exception ex) { Diag.Silent("AppPathsMigration.Run", ex); }
        }
    }
}
