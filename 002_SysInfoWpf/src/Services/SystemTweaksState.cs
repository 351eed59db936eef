/*
 * Bundles four on/off flags for system tweaks; each is false until set.
 */
namespace SysInfoWpf.Services;

public sealed class SystemTweaksState
{
    public bool IsClassicContextMenuEnabled { get; set; }
    public bool IsDualBootTimeFixEnabled { get; set; }
    public bool IsVbsDisabled { get; set; }
    public bool IsGameDvrDisabled { get; set; }
}
