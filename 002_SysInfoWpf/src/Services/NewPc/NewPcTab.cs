namespace SysInfoWpf.Services.NewPc;

/// <summary>The tab of the new-PC page a task line sits on.</summary>
public enum NewPcTab
{
    Software,
    BrowserExt,
    Components,
    Windows,
    Tweaks,
    Office,
}
