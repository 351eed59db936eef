namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>One step of a winget pin plan (AutoUpdatePolicy.PinPlan); KeepExternal leaves a pin set by someone else alone.</summary>
public enum PinStep
{
    Remove,
    AddBlocking,
    AddPinning,
    KeepExternal,
}
