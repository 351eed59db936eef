using System;

namespace SysInfoWpf.Services;

/// <summary>
/// Parses "netsh wlan show interfaces" output ("Label : value" lines). Only the first interface
/// that is connected (has an SSID) is taken; null when there is none.
/// </summary>
public static class NetshWlanParser
{
    public static NetshWifi? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        NetshWifi? w = null;
        foreach (var line0 in raw.Split('\n'))
        {
            var line = line0.Trim('\r', ' ', '\t');
            int c = line.IndexOf(" : ", StringComparison.Ordinal);
            if (c <= 0) continue;
            string key = line.Substring(0, c).Trim(), val = line.Substring(c + 3).Trim();
            string k = key.ToLowerInvariant();
            // A new interface block starts at "Name"; stop once one connected interface is read.
            if (k == "name" || k == "tên") { if (w is not null && w.Ssid.Length > 0) break; w = new NetshWifi(); continue; }
            w ??= new NetshWifi();
            if (k == "ssid") w.Ssid = val;
            else if (k.StartsWith("radio type") || k.StartsWith("loại radio")) w.Radio = val;
            else if (k == "band" || k == "băng tần") w.Band = val;
            else if (k == "channel" || k == "kênh") w.Chan = val;
            else if (k == "signal" || k == "tín hiệu") w.Sig = val;
            else if (k.StartsWith("receive rate")) w.Rx = Rate(key, val);
            else if (k.StartsWith("transmit rate")) w.Tx = Rate(key, val);
            else if (k == "authentication" || k == "xác thực") w.Auth = val;
        }
        return w is not null && w.Ssid.Length > 0 ? w : null;
    }

    // "Receive rate (Mbps) : 866.7" -> "866.7 Mbps" (the unit comes from the label).
    private static string Rate(string key, string val)
    {
        if (val.Length == 0) return "";
        int a = key.IndexOf('('), b = key.IndexOf(')');
        return a >= 0 && b > a ? val + " " + key.Substring(a + 1, b - a - 1) : val;
    }
}
