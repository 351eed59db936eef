namespace SysInfoWpf.Services;

/// <summary>Technician's verdict on one Full Check step.</summary>
public enum CheckVerdict
{
    Pending,
    Passed,
    Failed,
    Skipped,
}
