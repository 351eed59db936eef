using System;

namespace SysInfoWpf.Godmode;

/// <summary>
/// Shared helper instance of the licensing part: converts the licence's Unix times to the user's
/// local clock for display (ShopStatus.Text).
/// </summary>
public sealed class Bootstrap
{
    public static Bootstrap Instance2 { get; } = new Bootstrap();

    private Bootstrap() { }

    public DateTime UnixToDateTime(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().DateTime;
}
