namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Install route of one flow item.</summary>
public enum FlowKind
{
    Direct,
    Winget,
    Store,
    Runtime,
    Packaged,
}
