namespace SysInfoWpf.Services.Uninstall;

/// <summary>What a leftover entry is: a folder or file, a registry key, a service, a scheduled task,
/// a shortcut or a startup entry.</summary>
internal enum LeftoverKind
{
    Folder,
    Registry,
    Service,
    Task,
    Shortcut,
    Startup,
}
