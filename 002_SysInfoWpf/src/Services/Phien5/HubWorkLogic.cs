namespace SysInfoWpf.Services.Phien5;

/// <summary>Rules the install hub's work loop applies to finished items.</summary>
internal static class HubWorkLogic
{
    /// <summary>Exit codes meaning "the machine already has this": MSI 1638 (another version
    /// installed), winget no applicable upgrade, another version installed, newer version installed.</summary>
    public static bool AlreadyPresentExit(int? code) => code is 1638
        or WingetLogic.ErrUpdateNotApplicable
        or unchecked((int)0x8A15010D)
        or unchecked((int)0x8A15010E);
}
