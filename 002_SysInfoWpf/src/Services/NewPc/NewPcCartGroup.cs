namespace SysInfoWpf.Services.NewPc;

/// <summary>Cart groups, in the order the cart shows them.</summary>
public enum NewPcCartGroup
{
    Software,
    BrowserExt,
    Components,
    Windows,
    Tweaks,
    Office,
}
