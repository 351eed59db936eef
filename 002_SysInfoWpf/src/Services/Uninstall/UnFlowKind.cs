namespace SysInfoWpf.Services.Uninstall;

/// <summary>How an uninstall flow ended (<see cref="UninstallFlow.RunAsync"/>).</summary>
internal enum UnFlowKind
{
    Removed,
    Orphan,
    Skipped,
    Failed,
}
