using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// Blocks Windows from installing driver updates: globally (Windows Update excludes drivers,
/// Device Installation Settings off) and per device (Device Installation Restrictions,
/// DenyDeviceIDs). IDs that EVVOVO added are recorded under HKLM\SOFTWARE\EVVOVO\DriverBlock\Owned
/// so an unblock removes only those (DriverBlockVerify.PlanAdd / SurvivorsAfterUnblock).
/// Admin only; every write goes to the 64-bit registry view.
/// </summary>
public static class DriverBlockService
{
    const string WuPolicy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    const string Searching = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching";
    const string Restrictions = @"SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions";
    const string DenyList = Restrictions + @"\DenyDeviceIDs";
    const string OwnedKey = @"SOFTWARE\EVVOVO\DriverBlock\Owned";

    /// <summary>
    /// Registry64 makes a 32-bit process still write the 64-bit policy keys instead of being
    /// redirected to WOW6432Node.
    /// </summary>
    static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>Global block on/off: ExcludeWUDriversInQualityUpdate and SearchOrderConfig.</summary>
    public static void SetGlobalDriverBlock(bool on)
    {
        using var hk = Hklm();
        using (var wu = hk.CreateSubKey(WuPolicy, true))
        {
            // Turning off deletes the value rather than writing 0, so it reads as not configured.
            // SearchOrderConfig below is always written, as 0 for on and 1 for off.
            if (on) wu.SetValue("ExcludeWUDriversInQualityUpdate", 1, RegistryValueKind.DWord);
            else wu.DeleteValue("ExcludeWUDriversInQualityUpdate", false);
        }
        using (var ds = hk.CreateSubKey(Searching, true))
            ds.SetValue("SearchOrderConfig", on ? 0 : 1, RegistryValueKind.DWord);
    }

    /// <summary>The deny list in its stored order.</summary>
    static List<string> ReadDenyList(RegistryKey hk)
    {
        using var k = hk.OpenSubKey(DenyList);
        if (k == null) return new();
        // Numeric names sort by value, so "10" comes after "9". Non-numeric names go last. Blank
        // entries are dropped, so they are lost at the next rewrite.
        return k.GetValueNames()
            .OrderBy(n => int.TryParse(n, out var i) ? i : int.MaxValue)
            .Select(n => Convert.ToString(k.GetValue(n)) ?? "")
            .Where(s => s.Trim().Length > 0).ToList();
    }

    static HashSet<string> ReadOwned(RegistryKey hk)
    {
        using var k = hk.OpenSubKey(OwnedKey);
        // Owned IDs are value names compared case-insensitively, so unblock matching ignores case.
        // A missing key gives an empty set.
        return new HashSet<string>(k?.GetValueNames() ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Rewrites DenyDeviceIDs as "1".."n" and turns the restriction on while the list is
    /// not empty (off when it is empty).</summary>
    static void WriteDenyList(RegistryKey hk, List<string> ids)
    {
        // The whole subkey is dropped before rewriting. Otherwise a shorter list would leave stale
        // trailing numbers, e.g. "3" after shrinking from 3 to 2 IDs.
        hk.DeleteSubKeyTree(DenyList, false);
        using var r = hk.CreateSubKey(Restrictions, true);
        if (ids.Count == 0)
        {
            // An empty list turns the restriction off, but the retroactive value stays as it was.
            r.DeleteValue("DenyDeviceIDs", false);
            return;
        }
        using (var d = hk.CreateSubKey(DenyList, true))
            for (int i = 0; i < ids.Count; i++) d.SetValue((i + 1).ToString(), ids[i], RegistryValueKind.String);
        // The switch goes on only after every ID is written.
        r.SetValue("DenyDeviceIDs", 1, RegistryValueKind.DWord);
        // A retroactive value the user set stays; otherwise 0 (do not uninstall existing drivers).
        r.SetValue("DenyDeviceIDsRetroactive", DriverBlockVerify.RetroactiveToWrite(r.GetValue("DenyDeviceIDsRetroactive")), RegistryValueKind.DWord);
    }

    /// <summary>Adds one hardware ID to the deny list and records it as EVVOVO's.</summary>
    public static void BlockDeviceHardwareId(string hardwareId, string name, string classDisplay)
    {
        if (string.IsNullOrWhiteSpace(hardwareId)) throw new ArgumentException("Hardware ID trống / empty", nameof(hardwareId));
        using var hk = Hklm();
        // The returned list is written as the whole deny list, and only the IDs in mark are
        // recorded as owned.
        var (pass, _, mark) = DriverBlockVerify.PlanAdd(ReadDenyList(hk), ReadOwned(hk), new[] { hardwareId });
        // The deny list is written before the owned record, so an ID never appears as owned
        // without being on the list.
        WriteDenyList(hk, pass);
        using var o = hk.CreateSubKey(OwnedKey, true);
        // Stored as "name|class"; ReadSnapshot splits this at the first '|'.
        foreach (var id in mark) o.SetValue(id, (name ?? "") + "|" + (classDisplay ?? ""), RegistryValueKind.String);
    }

    /// <summary>Removes one hardware ID from the deny list (and from EVVOVO's record).</summary>
    public static void UnblockDeviceHardwareId(string hardwareId)
    {
        var id = (hardwareId ?? "").Trim();
        using var hk = Hklm();
        // The ID is removed from the deny list whether or not it is owned. Entries added by others
        // can be unblocked here too.
        WriteDenyList(hk, DriverBlockVerify.SurvivorsAfterUnblock(ReadDenyList(hk), x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase)));
        using var o = hk.OpenSubKey(OwnedKey, true);
        o?.DeleteValue(id, false);
    }

    /// <summary>Removes every ID that EVVOVO added; entries of other tools or of the admin stay.</summary>
    public static void ClearAllBlockedDevices()
    {
        using var hk = Hklm();
        var owned = ReadOwned(hk);
        // Only owned IDs are dropped. The record is deleted after the list is rewritten, so a
        // failed rewrite keeps the ownership data.
        WriteDenyList(hk, DriverBlockVerify.SurvivorsAfterUnblock(ReadDenyList(hk), owned.Contains));
        hk.DeleteSubKeyTree(OwnedKey, false);
    }

    /// <summary>The current block state for the Driver page.</summary>
    public static DriverBlockSnapshot ReadSnapshot()
    {
        using var hk = Hklm();
        var snap = new DriverBlockSnapshot();
        using (var wu = hk.OpenSubKey(WuPolicy))
            snap.GlobalExcludeWUDrivers = wu?.GetValue("ExcludeWUDriversInQualityUpdate") is int g && g == 1;
        using (var mdm = hk.OpenSubKey(@"SOFTWARE\Microsoft\PolicyManager\current\device\Update"))
            snap.MdmExcludeWUDrivers = mdm?.GetValue("ExcludeWUDriversInQualityUpdate") is int m && m == 1;
        using (var ds = hk.OpenSubKey(Searching))
            snap.SearchOrderConfig = ds?.GetValue("SearchOrderConfig") as int?;
        using (var r = hk.OpenSubKey(Restrictions))
            snap.PerDeviceRestrictionEnabled = r?.GetValue("DenyDeviceIDs") is int d && d == 1;
        using var o = hk.OpenSubKey(OwnedKey);
        foreach (var id in ReadDenyList(hk))
        {
            var parts = (Convert.ToString(o?.GetValue(id)) ?? "").Split('|', 2);
            snap.BlockedHardwareIds.Add(new BlockedDriverEntry
            {
                HardwareId = id,
                DeviceName = parts[0].Length > 0 ? parts[0] : id,
                ClassDisplay = parts.Length > 1 ? parts[1] : "",
            });
        }
        snap.TotalBlockedDevices = snap.BlockedHardwareIds.Count;
        return snap;
    }

    /// <summary>Runs gpupdate /target:computer /force; true when it exits with 0.</summary>
    public static async Task<bool> RefreshGpUpdateAsync()
    {
        var r = await Task.Run(() => new RealProcRunner().Run("gpupdate.exe", new[] { "/target:computer", "/force" }, 120_000));
        return r.Started && r.ExitCode == 0;
    }

    /// <summary>Every present PnP device with its driver (WMI Win32_PnPEntity + Win32_PnPSignedDriver),
    /// marked blocked when its hardware ID is on the deny list.</summary>
    public static Task<List<PnpDeviceItem>> ScanInstalledDevicesAsync() => Task.Run(() =>
    {
        var drivers = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
        using (var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT DeviceID, DriverVersion, DriverDate, DriverProviderName FROM Win32_PnPSignedDriver"))
            foreach (var d in s.Get())
                if (d["DeviceID"] is string id) drivers[id] = d;

        HashSet<string> denied;
        using (var hk = Hklm()) denied = new HashSet<string>(ReadDenyList(hk), StringComparer.OrdinalIgnoreCase);

        var list = new List<PnpDeviceItem>();
        using (var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT Name, PNPClass, Manufacturer, HardwareID, PNPDeviceID, Status, Present FROM Win32_PnPEntity"))
            foreach (ManagementObject e in s.Get())
                using (e)
                {
                    // Only an explicit false skips a device. A missing Present value counts as
                    // present.
                    if (e["Present"] is bool present && !present) continue;
                    var ids = (e["HardwareID"] as string[])?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new();
                    var cls = Convert.ToString(e["PNPClass"]) ?? "";
                    drivers.TryGetValue(Convert.ToString(e["PNPDeviceID"]) ?? "", out var drv);
                    list.Add(new PnpDeviceItem
                    {
                        Name = Convert.ToString(e["Name"]) ?? "",
                        DeviceClass = ClassOf(cls, Convert.ToString(e["Name"]) ?? ""),
                        PnpClassRaw = cls,
                        DeviceClassDisplay = ClassDisplay(cls),
                        DeviceManagerCategory = cls.Length > 0 ? cls : "Other devices",
                        Manufacturer = Convert.ToString(e["Manufacturer"]) ?? "",
                        HardwareId = ids.FirstOrDefault() ?? "",
                        AllHardwareIds = ids,
                        DriverVersion = Convert.ToString(drv?["DriverVersion"]) ?? "",
                        DriverDate = FormatDate(Convert.ToString(drv?["DriverDate"])),
                        DriverProvider = Convert.ToString(drv?["DriverProviderName"]) ?? "",
                        DeviceStatus = Convert.ToString(e["Status"]) ?? "OK",
                        IconKey = cls.Equals("Processor", StringComparison.OrdinalIgnoreCase) ? "cpu"
                                : cls.Equals("DiskDrive", StringComparison.OrdinalIgnoreCase) ? "disk" : "pc",
                        IsBlocked = ids.Any(denied.Contains),
                    });
                }
        return list.OrderBy(d => d.DeviceManagerCategory).ThenBy(d => d.Name).ToList();
    });

    /// <summary>The picker's filter classes: Display, Audio, Network, Touchpad, Bluetooth, Camera...
    /// from the PnP class (and the name for touchpads).</summary>
    internal static string ClassOf(string pnpClass, string name) => pnpClass switch
    {
        "Display" => "Display",
        "Media" or "AudioEndpoint" => "Audio",
        "Net" => "Network",
        "Bluetooth" => "Bluetooth",
        "Camera" or "Image" => "Camera",
        "Mouse" when name.Contains("touchpad", StringComparison.OrdinalIgnoreCase)
                  || name.Contains("precision", StringComparison.OrdinalIgnoreCase) => "Touchpad",
        "HIDClass" when name.Contains("touchpad", StringComparison.OrdinalIgnoreCase) => "Touchpad",
        _ => pnpClass,
    };

    static string ClassDisplay(string pnpClass) => pnpClass switch
    {
        "Display" => "Card màn hình",
        "Media" => "Âm thanh",
        "AudioEndpoint" => "Đầu vào/ra âm thanh",
        "Net" => "Card mạng",
        "Bluetooth" => "Bluetooth",
        "Camera" or "Image" => "Camera",
        "Mouse" => "Chuột & thiết bị trỏ",
        "Keyboard" => "Bàn phím",
        "HIDClass" => "Thiết bị HID",
        "Biometric" => "Sinh trắc học",
        "DiskDrive" => "Ổ đĩa",
        "Processor" => "Bộ xử lý",
        "USB" => "Bộ điều khiển USB",
        "System" => "Thiết bị hệ thống",
        _ => pnpClass.Length > 0 ? pnpClass : "Khác",
    };

    // WMI CIM_DATETIME "20230115000000.******+***" → "15/01/2023".
    static string FormatDate(string? cim)
        => cim != null && cim.Length >= 8 ? cim.Substring(6, 2) + "/" + cim.Substring(4, 2) + "/" + cim.Substring(0, 4) : "";
}
