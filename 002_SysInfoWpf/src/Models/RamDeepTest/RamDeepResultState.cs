namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>Outcome of a RAM deep-test session (report and run).</summary>
public enum RamDeepResultState
{
    Incomplete,
    NoErrorsDetected,
    ErrorsDetected,
    ExecutionFailed,
    Cancelled,
}
