namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>Result of probing one download link.</summary>
public enum ProbeOutcome
{
    Ok,
    Transient,
    Broken,
    HashMismatch,
}
