namespace SysInfoWpf.Services.Office;

/// <summary>Stage of an Office removal run, in the order the runner reports them.</summary>
public enum OfficeUninstallStage
{
    CheckOffice,
    CheckRunningApps,
    PrepareTool,
    Uninstalling,
    CheckLeftovers,
    RebootRequired,
    Done,
    Failed,
    Cancelled,
}
