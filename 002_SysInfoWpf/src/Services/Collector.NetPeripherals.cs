/*
 * Gathers network, Wi-Fi, peripheral, fan and battery-estimate rows into the collector's output.
 * Network reads IP-enabled adapter configurations from WMI, drops adapters that NetAdapterFilter
 * rejects, picks a primary adapter and adds per-adapter details. It then adds link speeds from
 * NetworkInterface and finishes with WiFi. WiFi combines WlanApi data with parsed netsh output.
 * The fan and battery rows carry Live delegates that recompute their text on each refresh. Rows
 * built directly go to _cur when it is set, otherwise to _out.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using SysInfoWpf.Models;

using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public sealed partial class Collector
{
    private void Network()
    {
        var cfgs = Wmi.Query("Win32_NetworkAdapterConfiguration", "root\\cimv2", "IPEnabled=True", "Network", "*", false, 30);
        // Each configuration is judged by its Description alone, which is passed as both the name
        // and the description.
        var nics = cfgs.Where(c => !NetAdapterFilter.IsVirtualOrFilter(c.S("Description"), c.S("Description"), true))
            .ToList();
        // Keeps the primary adapter and the IP map populated even when every configuration was
        // rejected.
        if (nics.Count == 0) nics = cfgs;      // máy nào cũng bị lọc sạch → giữ nguyên
        // Prefers the first adapter with a default gateway. primary is null only when WMI returned
        // no configurations, and then the IP and MAC rows get null values.
        var primary = nics.FirstOrDefault(c => c.Strs("DefaultIPGateway").Length > 0)
                      ?? nics.FirstOrDefault();
        var ipOf = new Dictionary<string, string>();
        // Maps each configuration Index to its first IPv4 address, or null if it has none. The
        // adapter loop below looks this map up by DeviceID. If an Index repeats, the last one
        // wins.
        foreach (var c in nics) ipOf[c.S("Index")] = c.Strs("IPAddress").FirstOrDefault(IsV4);

        Put(new[] { "sum", "net" }, "Mạng", "net", "Địa chỉ IP chính", primary?.Strs("IPAddress").FirstOrDefault(IsV4), false, true);
        Put(new[] { "sum", "net" }, "Mạng", "net", "Địa chỉ MAC chính", Sx(primary, "MACAddress"));

        // Keeps physical adapters plus any adapter that has an IP-enabled configuration.
        // NetConnectionStatus "2" is passed to the filter as the connected flag.
        foreach (var a in Wmi.Query("Win32_NetworkAdapter", "root\\cimv2", null, "Network", "*", false, 30)
                    .Where(x => x.B("PhysicalAdapter") || ipOf.ContainsKey(x.S("DeviceID")))
                    .Where(x => !NetAdapterFilter.IsVirtualOrFilter(x.S("NetConnectionID"), x.S("Name"),
                                                                    x.S("NetConnectionStatus") == "2")))
        {
            // ip stays null when the adapter is missing from the map or has no IPv4 address. The
            // name is then shown bare, and false is passed as the flag.
            ipOf.TryGetValue(a.S("DeviceID"), out var ip);
            Put(new[] { "sum", "net" }, "Mạng", "net", "Bộ điều hợp mạng",
                ip is null ? a.S("Name") : $"{a.S("Name")}   ({ip})", ip is not null);
        }

        // Each surviving configuration gets its own section, titled by its Description.
        foreach (var c in nics) { var nm = c.S("Description");
            Put("net",nm,"net", "Địa chỉ MAC",           c.S("MACAddress"));
            Put("net",nm,"net", "IP (v4 / v6)",          NetValueFormat.JoinList(c.Strs("IPAddress")));
            Put("net",nm,"net", "Mặt nạ mạng con",       NetValueFormat.FormatSubnets(c.Strs("IPSubnet")));
            Put("net",nm,"net", "Cổng mặc định",         NetValueFormat.JoinList(c.Strs("DefaultIPGateway")));
            Put("net",nm,"net", "DNS",                   NetValueFormat.JoinList(c.Strs("DNSServerSearchOrder")));
                    Put("net",nm,"net", "DHCP", c.B("DHCPEnabled")
                        ? "Bật   (server " + c.S("DHCPServer") + ")"
                        : "Tắt (IP tĩnh)");
        }

        // Tốc độ liên kết từ giao diện — lệch với danh sách theo IP nên tách riêng.
        try
        {
            // Only present Ethernet and Wi-Fi interfaces are kept. Both the Up flag and the
            // interface type reach the filter.
            var nicsF = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                          || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                .Where(n => n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.NotPresent)
                .Where(n => !NetAdapterFilter.IsVirtualOrFilter(n.Name, n.Description,
                                                                n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                                                                n.NetworkInterfaceType))
                .ToList();
            // Skips an interface whose name is another kept interface's name plus "-". With
            // "Ethernet" and "Ethernet-X" both present, only "Ethernet" is listed.
            foreach (var n in nicsF.Where(n => !nicsF.Any(o => o != n && n.Name.StartsWith(o.Name + "-", StringComparison.OrdinalIgnoreCase))))
            {
                bool up = n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up;
                // Speed is in bits per second and is shown only while the link is up. For example,
                // 2_500_000_000 becomes N1(2.5) + " Gbps", and 100_000_000 becomes N0(100) + "
                // Mbps".
                string sp = up && n.Speed > 0
                    ? (n.Speed >= 1_000_000_000 ? N1(n.Speed / 1e9) + " Gbps"
                                              : N0(n.Speed / 1e6) + " Mbps") : "";
                // Statuses other than Up and Down are shown by their enum name.
                string link = up ? "Đang kết nối"
                              : n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Down ? "Chưa kết nối" : n.OperationalStatus.ToString();
                Put("net","Tốc độ kết nối","net",n.Name,
                    (sp.Length > 0 ? sp + "   -   " : "") + link + "   -   " + n.Description);
            }
        }
        catch (Exception ex) { Diag.Log("Network", "Warn", "NetworkInterface lỗi: " + Diag.Reason(ex), ex); }

        Safe("Wi-Fi", WiFi);
    }

    // ===== Wi-Fi: netsh wlan show interfaces (đường 2) ==================
    private static NetshWifi? ReadNetsh()
    {
        string raw;
        try
        {
            // netsh writes its console output in the OEM code page, so it is decoded with that
            // code page rather than the default encoding. Otherwise non-ASCII SSIDs would be
            // garbled.
            var psi = new ProcessStartInfo("netsh.exe", "wlan show interfaces")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.GetEncoding(
                    System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            };
            using var p = Process.Start(psi);
            raw = ProcUtil.Read(p, 8000, out _);   // IN TRƯỚC chờ thoát (pipe đầy treo)
            if (!p.HasExited) return null;          // không thoát → bỏ ở đây
            if (p.ExitCode != 0) return null;       // lỗi (máy không Wi-Fi) → bỏ
        }
        catch (Exception ex) { Diag.Log("Network", "Warn", "netsh wlan lỗi: " + Diag.Reason(ex), ex); return null; }
        // Parsing only happens after a clean exit with code 0. Any earlier failure has already
        // returned null.
        return NetshWlanParser.Parse(raw);
    }

    private void WiFi()
    {
        WlanInfo? w = WlanApi.Query();
        var nsh = ReadNetsh();               // đường 2
        // Wi-Fi rows are skipped only when both sources failed. One source is enough.
        if (w is null && nsh is null) return;
        string? Ssid, Phy, Signal, Speed, Sec;
        // WlanApi values take precedence for SSID, standard, signal, speed and security. Band and
        // channel still come only from netsh.
        if (w is not null)
        {
            Ssid = w.Ssid; Phy = w.Phy;
            Signal = w.SignalPct + "%";
            Speed = $"{w.RxMbps} / {w.TxMbps} Mbps";
            // Empty auth or cipher parts are dropped, so a missing cipher leaves just the auth
            // text with no separator.
            Sec = string.Join("  /  ", new[] { w.Auth, w.Cipher }
                .Where(s => !string.IsNullOrEmpty(s)));
        }
        else // dữ liệu netsh
        {
            Phy = nsh!.Radio;
            // Checks the newest standard first and stops at the first match. A radio string that
            // matches none is shown raw.
            if (Regex.IsMatch(nsh.Radio, @"(?i)802\.11be"))
                Phy = "Wi-Fi 7   (" + nsh.Radio + ")";
            else if (Regex.IsMatch(nsh.Radio, @"(?i)802\.11ax"))
                Phy = "Wi-Fi 6 / 6E   (" + nsh.Radio + ")";
            else if (Regex.IsMatch(nsh.Radio, @"(?i)802\.11ac"))
                Phy = "Wi-Fi 5   (" + nsh.Radio + ")";
            else if (Regex.IsMatch(nsh.Radio, @"(?i)802\.11n"))
                Phy = "Wi-Fi 4   (" + nsh.Radio + ")";
            Ssid = nsh.Ssid; Signal = nsh.Sig;
            // Empty receive or transmit values are dropped before joining.
            Speed = string.Join("   /   ", new[] { nsh.Rx, nsh.Tx }.Where(x => x.Length > 0));
            Sec = nsh.Auth;
        }
        Put(new[] { "sum", "net" }, "Wi-Fi", "net", "Mạng đang kết nối", Ssid, false, true);
        Put("net", "Wi-Fi", "net", "Chuẩn Wi-Fi",           Phy);
        // Band and channel are null whenever netsh failed, even when WlanApi succeeded.
        Put("net", "Wi-Fi", "net", "Băng tần",              nsh?.Band);
        Put("net", "Wi-Fi", "net", "Kênh",                  nsh?.Chan);
        Put("net", "Wi-Fi", "net", "Cường độ sóng",         Signal);
        Put("net", "Wi-Fi", "net", "Tốc độ nhận / truyền",  Speed);
        Put("net", "Wi-Fi", "net", "Bảo mật",               Sec);
    }

    private void Peripherals()
    {
        foreach (var c in Wmi.Query("Win32_USBController", "root\\cimv2", null, "USB", "*", false, 30))
            Put("per", "USB", "usb", "Bộ điều khiển USB", c.S("Name"), true);
        // The WQL LIKE pattern matches device IDs that begin with USB\VID. The backslash is
        // doubled for WQL, and % is the wildcard.
        foreach (var d in Wmi.Query("Win32_PnPEntity", "root\\cimv2",
                     @"DeviceID LIKE 'USB\\VID%'", "USB", "Name,DeviceID,PNPClass", false, 30))
            Put("per", "USB", "usb", "Thiết bị USB", d.S("Name"));
        foreach (var cam in Wmi.Query("Win32_PnPEntity", "root\\cimv2",
                     "PNPClass='Camera' OR PNPClass='Image'",
                     "Camera", "Name,DeviceID,PNPClass", false, 30))
            Put(new[] { "sum", "per" }, "Camera", "usb", "Webcam", cam.S("Name"));
        // Case-insensitive name filter that drops Bluetooth entries containing enumerator,
        // profile, RFCOMM or LE Enum.
        foreach (var bt in Wmi.Query("Win32_PnPEntity", "root\\cimv2",
                     "PNPClass='Bluetooth'", "Bluetooth", "Name,DeviceID,PNPClass", false, 30)
                    .Where(x => !System.Text.RegularExpressions.Regex.IsMatch(
                        x.S("Name"), @"(?i)enumerator|profile|RFCOMM|LE Enum")))
            Put(new[] { "sum", "per" }, "Bluetooth", "net", "Thiết bị Bluetooth", bt.S("Name"));
        foreach (var bio in Wmi.Query("Win32_PnPEntity", "root\\cimv2",
                     "PNPClass='Biometric'", "Biometric", "Name,DeviceID,PNPClass", false, 30))
            Put(new[] { "sum", "per" }, "Sinh trắc học", "sec",
                "Cảm biến vân tay / khuôn mặt", bio.S("Name"));
        // Lists local, non-network printers only, and excludes hidden ones. The default printer
        // gets a suffix after its port name.
        foreach (var p in Wmi.Query("Win32_Printer", "root\\cimv2", "Local=True AND Network=False",
                     "Printer", "Name,PortName,Default,Hidden", true, 3) //máy in
                    .Where(x => !x.B("Hidden")))
        {
            Put("per", "Máy in", "info", p.S("Name"),
                p.S("PortName") + (p.B("Default") ? "   (mặc định)" : ""));
        }
        // The same live fan row is added to both the summary page and the peripherals page.
        PutFan("sum");
        PutFan("per");
        // Fans are numbered from 1 in WMI result order. DesiredSpeed is appended only when it is
        // positive.
        var nfan = 0;
        foreach (var f in Wmi.Query("Win32_Fan", "root\\cimv2", null, "Fan", "*", false, 30))
        {
            nfan++;
            Put("per", "Tản nhiệt", "info",
                $"Quạt #{nfan}",
                f.S("Name") + (f.L("DesiredSpeed") > 0 ? $"   -   {f.L("DesiredSpeed")} RPM" : ""));
        }
    }

    // "Tản nhiệt"
    private static (string, string, string?) FanRowData()
    {
        // Returns (value, state, tip). When a reading is available, the combined All text is used
        // if it holds several " | "-separated readings, and state is "Ok". Otherwise the result
        // depends on whether the sensor engine has started and is ready.
        var sv = App.Sensors;
        var loc = LaptopFanService.Resolve(sv.Latest, sv.AuxSensors, sv.GpuFanFallback);
        if (loc.Available)
            return (loc.All.Contains(" | ") ? loc.All : loc.Display, "Ok", null);
        if (!sv.EngineReady)
        {
            if (!sv.IsStarted)
                return ("Tự động (EC)   -   Điều tốc phần cứng", "",
                    "Hệ thống tản nhiệt được vi điều khiển nhúng (Embedded Controller) tự động điều tốc theo cảm biến nhiệt độ phần cứng; BIOS máy không cấp quyền đọc số vòng tua qua Windows.");
            return ("Chờ bộ đọc cảm biến", "", null);
        }
        return ("Tự động (EC)   -   Điều tốc phần cứng", "",
                "Hệ thống tản nhiệt được vi điều khiển nhúng (Embedded Controller) tự động điều tốc theo cảm biến nhiệt độ phần cứng; BIOS máy không cấp quyền đọc số vòng tua qua Windows.");
    }

    private void PutFan(string page)
    {
        // The initial values are computed once. Live and LiveState call FanRowData again on each
        // refresh, so a row that showed the waiting text can later switch to a real reading.
        var (v, st, tip) = FanRowData();
        (_cur ?? _out).Add(new InfoRow
        {
            Page = page, Section = "Tản nhiệt", Icon = "fan",
            Field = "Quạt tản nhiệt", Value = v, State = st, Tip = tip,
            IsHighlight = true, Live = () => FanRowData().Item1, LiveState = () => { var (_, j, k) = FanRowData(); return (j, k); }
        });
    }

    private static string AcAdapterText(bool onAc, AcAdapter.Hit? hit)
    {
        // Text is chosen in order: on battery, then on AC with no wattage hit, then the hit's
        // watts rounded with N0.
        if (!onAc) return "Đang dùng pin";
        if (hit is null) return "Đang cắm nguồn AC (Không công bố công suất)";
        return N0(hit.Value.Watts) + " W";
    }
    private void PutLive(string page, string section, string icon, string field,
                         Func<BatterySnapshot, string> fmt, bool highlight = false)
    {
        // Read returns null when there is no battery snapshot. The row is not added if its first
        // read is blank, and Live reuses the same Read.
        string? Read() => BatteryLiveService.Current() is { } s ? fmt(s) : null;
        string? first = Read();
        if (string.IsNullOrWhiteSpace(first)) return;
        (_cur ?? _out).Add(new InfoRow
        {
            Page = page, Section = section, Icon = icon, Field = field,
            Value = first, IsHighlight = highlight, State = "", Live = Read,
            LiveLight = true
        });
    }

    // Phút còn lại → "~2 giờ 40 phút" / "~45 phút".
    private static string FmtEta(double minutes)
    {
        // Rounds to whole minutes with a floor of 1. For example, 125.6 becomes 126 and is shown
        // as "~2 giờ 6 phút", while 0.3 becomes "~1 phút".
        long m = Math.Max(1, (long)Math.Round(minutes));
        return m < 60 ? $"~{m} phút" : $"~{m / 60} giờ {m % 60} phút";
    }

    // Ước tính Thời gian sạc đầy / Thời lượng pin.
    // - Không có tốc độ nạp/xả → không ước bằng giả
    internal static (string field, string text) BatteryTimeEstimate(BatterySnapshot s, double fullFallbackMWh)
    {
        // Uses the fallback full capacity when the snapshot reports none that is positive.
        double full = s.FullChargedMWh > 0 ? s.FullChargedMWh : fullFallbackMWh;
        // mWh-based math is allowed only when capacity is non-negative and reported in absolute
        // units rather than relative ones.
        bool mWh = s.CapacityMWh >= 0 && !s.CapacityRelative;
        if (s.OnAc)
        {
            // rem is -1 when it cannot be computed. For example, full 50000 and capacity 35000
            // gives 15000 mWh still to charge.
            double rem = mWh && full > 0 ? Math.Max(0, full - s.CapacityMWh) : -1; // mWh còn cần nạp
            // Counts as full when flagged full, when at 100% and not charging, or when charging
            // with nothing left to add.
            if (s.Full || (s.Percent >= 100 && !s.Charging) || (s.Charging && rem == 0))
                return ("Thời gian sạc đầy", "Đã sạc đầy (100%) - Đang dùng điện AC trực tiếp");
            if (s.Charging)
            {
                // rem / rate gives hours, and × 60 gives minutes. For example, 15000 / 30000 × 60
                // = 30, shown as "~30 phút".
                if (rem >= 0 && s.RateKnown && s.RateMW > 0)
                    return ("Thời gian sạc đầy (ước tính)", FmtEta(rem / s.RateMW * 60) + " (ước tính theo tốc độ nạp hiện tại)");
                return ("Thời gian sạc đầy (ước tính)",
                    s.RateKnown ? "Không tính được (pin báo tốc độ nạp = 0 mW)"
                                : "Không tính được (pin/BIOS không báo tốc độ nạp)");
            }
            // Reached on AC when the battery is neither full nor charging.
            return ("Thời gian sạc đầy", "Pin chưa đầy, không nạp (đang dùng điện AC)");
        }
        if (s.Discharging)
        {
            // Remaining capacity divided by the discharge rate gives hours. For example, 40000 /
            // 10000 × 60 = 240, shown as "~4 giờ 0 phút".
            if (mWh && s.RateKnown && s.RateMW > 0)
                return ("Thời lượng pin (ước tính)", FmtEta((double)s.CapacityMWh / s.RateMW * 60) + " (ước tính theo mức xả hiện tại)");
            // Falls back to the Windows remaining-life seconds when there is no usable rate.
            if (s.LifeSeconds > 0)
                return ("Thời lượng pin (ước tính)", FmtEta(s.LifeSeconds / 60.0) + " (theo Windows - GetSystemPowerStatus)");
            return ("Thời lượng pin (ước tính)", "Không xác định (pin/BIOS không báo tốc độ xả)");
        }
        // Reached on battery when the snapshot reports neither charging nor discharging.
        return ("Thời lượng pin (ước tính)", "Không xác định");
    }

    private void PutLiveEstimate(string page, string section, string icon, Func<double> fullFallback)
    {
        // fullFallback is evaluated again on every refresh. LiveField updates the label too,
        // because the field name changes between the charging and discharging estimates.
        var (f, text) = BatteryLiveService.Current() is { } s ? BatteryTimeEstimate(s, fullFallback()) : ("", "");
        if (string.IsNullOrWhiteSpace(text)) return;
        (_cur ?? _out).Add(new InfoRow
        {
            Page = page, Section = section, Icon = icon, Field = f, Value = text, State = "",
            LiveLight = true,
            Live = () => { var (_, t) = BatteryLiveService.Current() is { } x ? BatteryTimeEstimate(x, fullFallback()) : ("", ""); return t; },
            LiveField = () => { var (fl, _) = BatteryLiveService.Current() is { } x ? BatteryTimeEstimate(x, fullFallback()) : ("", ""); return fl; }
        });
    }
}
