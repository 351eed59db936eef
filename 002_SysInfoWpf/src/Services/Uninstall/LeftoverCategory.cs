namespace SysInfoWpf.Services.Uninstall;

/// <summary>What a leftover holds: program files, standard leftovers, cache, or the user's own data
/// (Personal is never pre-selected).</summary>
internal enum LeftoverCategory
{
    Program,
    Standard,
    Cache,
    Personal,
}
