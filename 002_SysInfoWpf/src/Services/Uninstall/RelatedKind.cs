namespace SysInfoWpf.Services.Uninstall;

/// <summary>What runs from an install folder and is stopped before the uninstaller runs.</summary>
internal enum RelatedKind
{
    Process,
    Service,
    Task,
    Startup,
    Folder,
}
