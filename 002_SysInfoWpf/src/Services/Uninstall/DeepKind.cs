namespace SysInfoWpf.Services.Uninstall;

/// <summary>Kind of a deep-scan leftover. The order is the order the leftover list is shown in.</summary>
internal enum DeepKind
{
    Folder,
    File,
    Shortcut,
    Registry,
    RegValue,
    Startup,
    Service,
    Driver,
    Task,
    Firewall,
}
