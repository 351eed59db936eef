using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// What happened to one item in a queued run.
/// </summary>
public sealed class FlowItem
{
    public FlowKind Kind;
    public string Id = "";
    public string Name = "";
    public FlowStatus Status;
    public bool Stopped;
    public string ReasonVi = "";
    public string ReasonEn = "";

    /// <summary>
    /// Depends on enum order: DownloadFailed, Done and every status declared after Done count as
    /// finished.
    /// </summary>
    public bool Finished => Status is FlowStatus.DownloadFailed or >= FlowStatus.Done;
}
