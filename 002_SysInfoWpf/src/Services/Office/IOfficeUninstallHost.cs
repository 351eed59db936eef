namespace SysInfoWpf.Services.Office;

/// <summary>The Windows side of an Office removal run: hidden processes, signature checks, help pages.</summary>
public interface IOfficeUninstallHost
{
    /// <summary>Runs a program without a window and returns its exit code.</summary>
    Task<int> RunHiddenAsync(string fileName, IReadOnlyList<string> args);
    /// <summary>True when the file carries a valid Microsoft signature.</summary>
    bool IsMicrosoftSigned(string path);
    /// <summary>Opens one of the known Microsoft help pages.</summary>
    void OpenUrl(string url);
}
