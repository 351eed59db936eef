namespace SysInfoWpf.Services.Uninstall;

/// <summary>How a folder, key or task name matches the removed program's names
/// (<see cref="DeepMatch.Classify"/>).</summary>
internal enum NameHit
{
    None,
    Exact,
    AllWords,
    OneWord,
    Publisher,
}
