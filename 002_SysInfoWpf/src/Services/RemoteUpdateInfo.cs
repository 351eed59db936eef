namespace SysInfoWpf.Services;

/// <summary>The update offer part of the remote config (UpdateService.OnRemoteUpdate, IsActionable).</summary>
public sealed class RemoteUpdateInfo
{
    public bool HasUpdate { get; set; }
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    /// <summary>SHA-256 of the package, 64 hex digits.</summary>
    public string? Sha256 { get; set; }
    /// <summary>When set, the package must come with a SHA-256 before it is downloaded.</summary>
    public bool CheckSha256 { get; set; }
    /// <summary>Package kind; "browser_link" opens the link in the browser instead of installing.</summary>
    public string? PackageType { get; set; }
    public bool Mandatory { get; set; }
    public string? MinRequiredVersion { get; set; }
    public bool SilentDownload { get; set; }
    /// <summary>Ask once per version in a dialog.</summary>
    public bool ModalDisplay { get; set; }
    public string? Changelog { get; set; }
}
