namespace SysInfoWpf.Services;

/// <summary>The connected Wi-Fi link as the WLAN API reports it.</summary>
public sealed class WlanInfo
{
    public string Ssid { get; init; } = "";
    /// <summary>Standard, e.g. "Wi-Fi 6 (802.11ax)".</summary>
    public string Phy { get; init; } = "";
    public int SignalPct { get; init; }
    public double RxMbps { get; init; }
    public double TxMbps { get; init; }
    public string Auth { get; init; } = "";
    public string Cipher { get; init; } = "";
}
