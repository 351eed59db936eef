namespace SysInfoWpf.Services;

/// <summary>The connected Wi-Fi interface as "netsh wlan show interfaces" reports it; "" where a line is missing.</summary>
public sealed class NetshWifi
{
    public string Ssid { get; set; } = "";
    public string Radio { get; set; } = "";
    public string Band { get; set; } = "";
    public string Chan { get; set; } = "";
    /// <summary>Signal quality, e.g. "95%".</summary>
    public string Sig { get; set; } = "";
    /// <summary>Receive / transmit rate with unit, e.g. "866.7 Mbps".</summary>
    public string Rx { get; set; } = "";
    public string Tx { get; set; } = "";
    public string Auth { get; set; } = "";
}
