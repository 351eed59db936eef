namespace SysInfoWpf.Services;

/// <summary>The sponsor card part of the remote config (MainWindow.ApplySponsor).</summary>
public sealed class RemoteAdConfig
{
    public int CampaignId { get; set; }
    /// <summary>Bumped by the server when the HTML of the same campaign changes.</summary>
    public string? Revision { get; set; }
    public bool IsActive { get; set; }
    /// <summary>When set, MainWindow.ApplySponsor shows the house card instead. ParseConfig never sets it (the
    /// server sends no such field); with no config at all the main window shows the house card too.</summary>
    public bool Offline { get; set; }
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Badge { get; set; }
    public string? TargetUrl { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>When set, the card is drawn from HtmlCode in WebView2.</summary>
    public bool IsHtml { get; set; }
    public string? HtmlCode { get; set; }
    /// <summary>Visible seconds before a view is counted.</summary>
    public double MinViewSec { get; set; }
}
