using System;
using System.IO;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>File side of personal (ZIP) extension builds.</summary>
public static class ExtZipLogic
{
    /// <summary>Deletes the unpacked folder of a personal build; true when it is gone afterwards
    /// (also when it was never there). A folder the browser still holds open stays and gives false.</summary>
    public static bool Remove(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diag.Silent("ExtZipLogic.Remove", ex);
        }
        return !Directory.Exists(folder);
    }
}
