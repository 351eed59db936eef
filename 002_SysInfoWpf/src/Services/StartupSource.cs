namespace SysInfoWpf.Services;

/// <summary>Where a startup entry is registered.</summary>
public enum StartupSource
{
    RegistryUser,
    RegistryMachine,
    StartupFolderUser,
    StartupFolderMachine,
    Other,
}
