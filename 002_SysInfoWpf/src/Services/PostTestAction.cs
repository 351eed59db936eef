namespace SysInfoWpf.Services;

/// <summary>What the battery test does when it stops by itself (no action is chosen anywhere yet).</summary>
public enum PostTestAction
{
    None,
}
