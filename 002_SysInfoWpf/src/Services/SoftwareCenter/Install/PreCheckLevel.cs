namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Severity of a pre-install check.</summary>
public enum PreCheckLevel
{
    Info,
    Warn,
    Block,
}
