namespace SysInfoWpf.Services.NewPc;

/// <summary>How .NET Framework 3.5 gets onto this Windows build.</summary>
public enum NetFx35Path
{
    Present,
    WindowsFeature,
    StandaloneInstaller,
}
