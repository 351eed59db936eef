namespace SysInfoWpf.Services;

/// <summary>One item of the Full Check checklist (FullCheckWindow): what to check, how, the
/// technician's verdict and notes.</summary>
public sealed class FullCheckStep
{
    /// <summary>Stable id (FullCheckService.RecommendationFor looks advice up by it).</summary>
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Guidance { get; set; } = "";
    public CheckVerdict Verdict { get; set; } = CheckVerdict.Pending;
    public string Notes { get; set; } = "";
}
