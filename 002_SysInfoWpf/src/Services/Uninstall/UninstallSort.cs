namespace SysInfoWpf.Services.Uninstall;

/// <summary>Sort orders of the uninstall list, in the order of the sort box's items (the index is
/// cast both ways).</summary>
internal enum UninstallSort
{
    Name,
    Size,
    Date,
    NameDesc,
    SizeAsc,
    DateAsc,
    Publisher,
    /// <summary>Newest first: the same order as <see cref="Date"/>.</summary>
    InstallDateDesc = Date,
}
