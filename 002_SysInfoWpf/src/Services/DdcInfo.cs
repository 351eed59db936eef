namespace SysInfoWpf.Services;

/// <summary>What a monitor answers over DDC/CI: brightness (VCP 0x10, -1 when unknown), and model and MCCS version from its capabilities string.</summary>
public sealed class DdcInfo
{
    /// <summary>Monitor device interface path (\\?\DISPLAY#...#{guid}), used to pair with WMI monitors.</summary>
    public string DeviceId { get; init; } = "";
    public int Brightness { get; init; } = -1;
    public int BrightnessMax { get; init; } = 100;
    public string Model { get; init; } = "";
    public string MccsVersion { get; init; } = "";
}
