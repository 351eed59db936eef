namespace SysInfoWpf.Services;

/// <summary>How removing an app from the hub ended, leftovers included (<see cref="HubWorkLogic.AfterLeftovers"/>).</summary>
public enum RemoveOutcome
{
    Removed,
    LeftoverStepSkipped,
    RemovedClean,
    KeptLeftovers,
    CleanedLeftovers,
    LeftoversStuck,
}
