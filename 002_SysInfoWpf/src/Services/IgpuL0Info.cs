namespace SysInfoWpf.Services;

/// <summary>Intel integrated GPU facts read through Level Zero.</summary>
public sealed class IgpuL0Info
{
    public uint DeviceId;
    public int MaxClockMhz;
    public int Eus;
    public int XeCores;
}
