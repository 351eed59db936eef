namespace SysInfoWpf.Services.Uninstall;

/// <summary>The filter chips of the uninstall list (<see cref="UninstallLogic.Match"/>). User is the
/// window's starting value before the saved view is read; it filters nothing.</summary>
internal enum UninstallFilter
{
    All,
    Recent7,
    Recent30,
    Large,
    Rare,
    Bloat,
    Store,
    Silent,
    Broken,
    User,
}
