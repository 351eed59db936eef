namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>Machine-wide gate of an auto-update session (AutoUpdateSession.Check): run, check only, or postpone.</summary>
public enum GateMode
{
    Run,
    ScanOnly,
    Defer,
}
