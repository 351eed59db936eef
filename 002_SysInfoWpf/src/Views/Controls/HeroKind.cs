namespace SysInfoWpf.Views.Controls;

/// <summary>Look of a hero banner (HeroBanner.Kind; HeroKitHelper maps measurements to it).</summary>
public enum HeroKind
{
    Idle,
    Open,
    Ok,
    Partial,
    Warning,
    Error,
    Danger,
    Locked,
}
