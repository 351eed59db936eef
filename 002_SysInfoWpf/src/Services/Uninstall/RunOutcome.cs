namespace SysInfoWpf.Services.Uninstall;

/// <summary>What an uninstaller run did (<see cref="UninstallLogic.AfterRun"/>).</summary>
internal enum RunOutcome
{
    Gone,
    TryNext,
    Orphan,
    Busy,
}
