namespace SysInfoWpf.Services;

/// <summary>Result of <see cref="ISymptomHost.Download"/>.</summary>
internal sealed class DownloadResult
{
    public bool Ok { get; set; }
    /// <summary>
    /// Error and FinalUrl start as empty strings, so readers need no null check.
    /// </summary>
    public string Error { get; set; } = "";
    public string FinalUrl { get; set; } = "";
}
