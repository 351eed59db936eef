using System.Windows.Media;

namespace SysInfoWpf.Services;

/// <summary>One Microsoft app that AppRestoreService can check and put back.</summary>
public sealed class AppRestoreEntry
{
    public string Name { get; set; } = "";
    /// <summary>Appx package name checked for presence.</summary>
    public string PackageName { get; set; } = "";
    /// <summary>Microsoft Store id (9xxxxxxxxxxx) for the winget msstore install.</summary>
    public string StoreId { get; set; } = "";
    public bool Installed { get; set; }
    /// <summary>False until a check succeeded.</summary>
    public bool Checked { get; set; }
    public bool Busy { get; set; }
    public string? Message { get; set; }
    public ImageSource? AppIcon { get; set; }
}
