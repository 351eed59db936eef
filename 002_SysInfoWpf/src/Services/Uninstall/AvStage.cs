namespace SysInfoWpf.Services.Uninstall;

/// <summary>Where a saved antivirus clean session stands (<see cref="AvCleanState"/>).</summary>
internal enum AvStage
{
    None,
    ToolRun,
    RebootPending,
    Rescan,
    Done,
}
