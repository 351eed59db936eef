namespace SysInfoWpf.Services;

/// <summary>The notice banner part of the remote config (MainWindow.ApplyNotice).</summary>
public sealed class RemoteNotice
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
    /// <summary>"info", "warning" or "critical"; critical also pops up once per Id.</summary>
    public string? Level { get; set; }
    public string? Text { get; set; }
    public string? ActionUrl { get; set; }
    /// <summary>Server time stamp of the notice text; a new stamp shows it again.</summary>
    public string? Stamp { get; set; }
    /// <summary>Seconds until the banner hides itself; 0 keeps it.</summary>
    public int AutoDismissSeconds { get; set; }
}
