using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

/// <summary>
/// Reads one physical disk per Read call from several sources in a fixed order. Most later sources
/// fill only fields still empty. LibreHardwareMonitor health and temperature, and an ATA table read
/// later, replace earlier values.
/// </summary>
public static class DiskInfoService
{
    static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Accepts "M.2" or "M2" as a whole token. "M.2_1" and "M2 SLOT" match, but "HM20" and "M20" do
    /// not, because a letter before or a digit after blocks the match.
    /// </summary>
    static readonly Regex RxSlotM2 = new(@"(?<![A-Za-z0-9])M\.?2(?![0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex RxSlotNvme = new(@"NVMe",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex RxSlotStorage = new(@"Storage",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "PCIE", "PCI-E", "PCI_E", "PCI E" and "PCI Express".
    /// </summary>
    static readonly Regex RxSlotPcie = new(@"PCI[\s_-]*E|PCI\s*Express",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Collapses runs of two or more whitespace characters in space-padded NVMe model strings.
    /// </summary>
    static readonly Regex RxSpaces = new(@"\s{2,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same options as the compiled fields above, for patterns written inline or declared further
    /// down.
    /// </summary>
    const RegexOptions Ro = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
    /// <summary>
    /// Decimal terabytes (10^12 bytes).
    /// </summary>
    const double TbDivisor = 1e12;
    /// <summary>
    /// Upper bound for a Data Units total in TB. A value at or above it is dropped as a misread
    /// counter.
    /// </summary>
    const double MaxPlausibleTb = 100000.0;
    /// <summary>
    /// Ceiling for Health Log power cycles, power-on hours and unsafe shutdowns. A larger
    /// low-64-bit value is treated as garbage, not as a count.
    /// </summary>
    const ulong MaxPlausibleCounter = 10000000000UL;

    /// <summary>Lowest / highest plausible drive temperature in °C.</summary>
    public const double DiskTempMinC = 10.0;
    /// <summary>
    /// SanitizeSmart discards temperatures outside DiskTempMinC..DiskTempMaxC, whatever source
    /// produced them.
    /// </summary>
    public const double DiskTempMaxC = 95.0;

    /// <summary>Remaining-life percentage at or below which a disk is rated "Caution".</summary>
    public const double HealthCautionAtOrBelow = 30;
    /// <summary>Remaining-life percentage at or below which a disk is rated "Bad".</summary>
    public const double HealthBadAtOrBelow = 10;

    /// <summary>
    /// Names for standard ATA attribute ids. An id missing here shows as "Vendor Specific".
    /// AtaSmartPlausible counts only ids listed here as standard, so editing this table changes
    /// which SMART blocks are accepted.
    /// </summary>
    static readonly Dictionary<int, string> AtaNames = new()
    {
        [0x01] = "Read Error Rate",
        [0x02] = "Throughput Performance",
        [0x03] = "Spin-Up Time",
        [0x04] = "Start/Stop Count",
        [0x05] = "Reallocated Sectors Count",
        [0x07] = "Seek Error Rate",
        [0x08] = "Seek Time Performance",
        [0x09] = "Power-On Hours",
        [0x0A] = "Spin Retry Count",
        [0x0B] = "Recalibration Retries",
        [0x0C] = "Power Cycle Count",
        [0xA9] = "Remaining Lifetime Percentage",
        [0xAA] = "Available Reserved Space",
        [0xAB] = "Program Fail Count",
        [0xAC] = "Erase Fail Count",
        [0xAD] = "Wear Leveling Count",
        [0xAE] = "Unexpected Power Loss Count",
        [0xB1] = "Wear Range Delta",
        [0xB4] = "Unused Reserved Block Count",
        [0xB5] = "Program Fail Count",
        [0xB6] = "Erase Fail Count",
        [0xB7] = "SATA Downshift Error Count",
        [0xB8] = "End-to-End Error",
        [0xBB] = "Reported Uncorrectable Errors",
        [0xBC] = "Command Timeout",
        [0xBD] = "High Fly Writes",
        [0xBE] = "Airflow Temperature",
        [0xBF] = "G-Sense Error Rate",
        [0xC0] = "Power-Off Retract Count",
        [0xC1] = "Load/Unload Cycle Count",
        [0xC2] = "Temperature",
        [0xC3] = "Hardware ECC Recovered",
        [0xC4] = "Reallocation Event Count",
        [0xC5] = "Current Pending Sector Count",
        [0xC6] = "Uncorrectable Sector Count",
        [0xC7] = "UltraDMA CRC Error Count",
        [0xC8] = "Write Error Rate",
        [0xCA] = "Percent Lifetime Remaining",
        [0xE7] = "SSD Life Left",
        [0xE8] = "Available Reserved Space",
        [0xE9] = "Media Wearout Indicator",
        [0xF1] = "Total LBAs Written",
        [0xF2] = "Total LBAs Read",
        [0xF9] = "Total NAND Writes",
        [0xFA] = "NAND Reads / Writes",
    };

    /// <summary>
    /// Expansion slots without using Device Manager / CM API. Win32_SystemSlot exposes the firmware's
    /// physical slot list and occupancy on many desktop/laptop OEM boards.
    /// </summary>
    public static List<ExpansionSlotInfo> ReadExpansionSlots()
    {
        var result = new List<ExpansionSlotInfo>();
        // Slots are de-duplicated on Tag plus designation, case-insensitively, so a slot listed
        // twice is kept once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in Wmi.Query("Win32_SystemSlot", @"root\cimv2", null, "Storage", "*", false, 30))
        {
            var designation = o.S("SlotDesignation");
            var tag = o.S("Tag");
            // Designation, Name and Description are searched together, so a keyword in any of them
            // classifies the slot.
            var text = designation + " " + o.S("Name") + " " + o.S("Description");
            // The first match wins, in M.2, NVMe, Storage, PCIe order. For example, "M.2 PCIe x4"
            // becomes kind M.2, not PCIe.
            var kind = RxSlotM2.IsMatch(text) ? "M.2"
                : RxSlotNvme.IsMatch(text) ? "NVMe"
                : RxSlotStorage.IsMatch(text) ? "Storage"
                : RxSlotPcie.IsMatch(text) ? "PCIe" : "";
            // Unclassified slots are skipped before seen.Add runs, so only classified slots take
            // part in de-duplication.
            if (kind.Length == 0 || !seen.Add(tag + "|" + designation)) continue;
            // Designation falls back to Tag when it is empty. Usage holds the raw CurrentUsage
            // code.
            result.Add(new ExpansionSlotInfo
            {
                Designation = designation.Length > 0 ? designation : tag,
                Tag = tag,
                Kind = kind,
                Usage = (int)o.L("CurrentUsage")
            });
        }
        return result;
    }

    /// <summary>
    /// Lists only free M.2, NVMe and generic storage slots; plain PCIe slots are left out. Null
    /// input or no free slot gives an empty string, not null.
    /// </summary>
    public static string DescribeFreeStorageSlots(IEnumerable<ExpansionSlotInfo> slots)
    {
        var free = (slots ?? Array.Empty<ExpansionSlotInfo>())
            .Where(x => x.IsAvailable && x.Kind is "M.2" or "NVMe" or "Storage")
            .Select(x => x.Designation)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        // Example: free slots "M2_2" and "M2_3" give "Còn trống 2 khe: M2_2, M2_3".
        return free.Count == 0 ? "" : $"Còn trống {free.Count} khe: " + string.Join(", ", free);
    }

    public static string? BuildStorageUpgradeUrl(string? laptopModel, string? serviceTag)
    {
        // Placeholder values such as "To be filled" or "System Serial". The pattern matches
        // anywhere in the string, so any value containing "Default" counts as blank.
        const string Blank =
            "(?i)O\\.E\\.M|Default|None|Not\\s*Specified|To be filled|System Product Name|System Serial";
        laptopModel = Regex.IsMatch(laptopModel ?? "", Blank) ? "" : (laptopModel ?? "").Trim();
        serviceTag = Regex.IsMatch(serviceTag ?? "", Blank) ? "" : (serviceTag ?? "").Trim();
        // Null means there is nothing identifying the machine to search for.
        if (laptopModel.Length == 0 && serviceTag.Length == 0) return null;
        // With only one of model or tag present, Trim removes the leftover leading space.
        return SpecSearch.Url((laptopModel + " " + serviceTag +
                               " storage ssd m2 slots form factor 2280 2230 pcie gen4 upgrade manual specs").Trim(), true);
    }

    // --- Public entry -------------------------------------------------------

    public static DiskInfoContext CreateContext(StorageSmart[] lhm, int diskCount)
    {
        // Null LHM data becomes an empty array, so MatchLhm never sees null.
        var ctx = new DiskInfoContext { Lhm = lhm ?? Array.Empty<StorageSmart>(), DiskCount = diskCount };

        // Query the root\wmi SMART tables once per scan
        try
        {
            // One try block covers all three queries. A failure in an earlier query skips the
            // later ones, but rows already stored stay usable.
            foreach (var o in Wmi.Query("MSStorageDriver_FailurePredictData", @"root\wmi", null, "Storage", "*", false, 30))
            {
                var vs = o.Bytes("VendorSpecific");
                var name = o.S("InstanceName");
                if (vs != null && name.Length > 0) ctx.AtaData[name] = vs;
            }
            // Threshold blocks share instance names with the data blocks; ParseAtaSmart pairs them
            // by that key.
            foreach (var o in Wmi.Query("MSStorageDriver_FailurePredictThresholds", @"root\wmi", null, "Storage", "*", false, 30))
            {
                var vs = o.Bytes("VendorSpecific");
                var name = o.S("InstanceName");
                if (vs != null && name.Length > 0) ctx.AtaThresholds[name] = vs;
            }
            // ATAPI rows are only a fallback. They are kept when they hold the full 362-byte block
            // ParseAtaSmart walks, and they never replace a FailurePredictData row.
            foreach (var o in Wmi.Query("MSStorageDriver_ATAPISmartData", @"root\wmi", null, "Storage", "*", true, 30))
            {
                var vs = o.Bytes("VendorSpecific");
                var name = o.S("InstanceName");
                if (vs != null && vs.Length >= 362 && name.Length > 0 && !ctx.AtaData.ContainsKey(name))
                    ctx.AtaData[name] = vs;
            }
        }
        catch (Exception ex) { Diag.Log("Storage", "Warn", "Đọc bảng SMART ATA (root\\wmi) lỗi: " + Diag.Reason(ex), ex); }

        // The context is returned even after a failure. With empty tables, the WMI lookups in Read
        // simply find nothing.
        return ctx;
    }

    /// <summary>
    /// Step order: direct interface read, RAID/miniport retry, LHM and Windows merge, storage-stack
    /// and SCT temperature, WMI ATA fallback, Windows counter rows, sanity pass, health rating.
    /// Each step has its own try, so one failing source does not stop the rest. pd and rc may be
    /// null.
    /// </summary>
    public static DiskDriveInfo Read(DiskInfoContext ctx, WmiObj disk, WmiObj? pd, WmiObj? rc, string busName, string mediaName)
    {
        var d = new DiskDriveInfo
        {
            Index = (int)disk.L("Index"),
            Model = disk.S("Model"),
            CapacityBytes = disk.L("Size"),
            MediaType = mediaName ?? "",
            BusType = busName ?? "",
            Firmware = disk.S("FirmwareRevision"),
            SerialNumber    = disk.S("SerialNumber")
        };

        // The PNP id drives kind detection, RAID detection, WMI table lookup and the PCIe link
        // walk. It may be empty.
        var pnp = disk.S("PNPDeviceID");
        // Collects the name of every source that contributed. Duplicates and empty entries are
        // removed when SmartSource is built.
        var src = new List<string>();
        d.InterfaceKind = DetectKind(busName, pnp, d.Model);

        // Only values strictly between 0 and uint.MaxValue are stored as a spindle speed.
        if (pd != null && pd.L("SpindleSpeed") > 0 && pd.L("SpindleSpeed") < 4294967295)
            d.SpindleSpeedRpm = pd.L("SpindleSpeed");

        // RAID / VMD paths are detected once and reused below.
        var raid = IsRaidPath(busName, pnp);

        try
        {
            // Only one direct path runs per disk. USB bridge probing is skipped on RAID paths, so
            // vendor bridge commands never reach a RAID miniport.
            if (d.InterfaceKind == DiskInterfaceKind.NVMe)
                ReadNvme(d, pnp, src);
            else if (d.InterfaceKind == DiskInterfaceKind.SATA)
                ReadSata(ctx, d, pnp, src);
            else
            {
                // An unclassified disk shows the Windows bus name until a later step identifies
                // it.
                d.InterfaceName = string.IsNullOrEmpty(busName) ? "" : busName;
                if (!raid && LooksUsbBridge(busName, pnp, d.Model))
                    ReadUsbBridge(d, pnp, src);
            }
        }
        catch (Exception ex)
        {
            Diag.Log("Storage", "Warn", $"Đọc trực tiếp ổ #{d.Index} '{d.Model}' lỗi: " + Diag.Reason(ex), ex);
        }

        // Behind a RAID / VMD path the direct ATA/NVMe requests usually fail; ask the
        // miniport instead so reallocated sectors, pending sectors and temperature are
        // still reported instead of assuming everything is fine.
        try { ReadBehindRaid(ctx, d, pnp, raid, src); }
        catch (Exception ex) { Diag.Log("Storage", "Warn", $"Đọc ổ #{d.Index} qua RAID/miniport lỗi: " + Diag.Reason(ex), ex); }

        // Runs after the direct and RAID reads because it fills only fields they left null. The
        // exceptions are LHM health and temperature, which replace earlier values.
        try { MergeLhmAndWindows(ctx, d, pd, rc, src); }
        catch (Exception ex) { Diag.Log("Storage", "Warn", $"Gộp LHM/Windows cho ổ #{d.Index} lỗi: " + Diag.Reason(ex), ex); }

        // Temperature that the storage stack reports without an SMART attribute table.
        try { if (d.TemperatureC == null) { var t = DiskInfoService.DiskIo.DeviceTemperature(d.Index); if (t.HasValue) { d.TemperatureC = t; src.Add("Windows StorageDeviceTemperatureProperty"); } } } catch (Exception ex) { Diag.Log("Storage", "Warn", $"Đọc nhiệt độ ổ #{d.Index} (StorageDeviceTemperatureProperty) lỗi: " + Diag.Reason(ex), ex); }
        // ATA SCT Status gives the current temperature even when SMART attribute data is
        // unavailable. NVMe reports temperature in the Health Log, so do not ask ATA for it.
        try
        {
            // Requiring SATA, or an existing ATA table, keeps SCT requests away from disks that
            // show no sign of being ATA devices.
            if (d.TemperatureC == null && d.InterfaceKind != DiskInterfaceKind.NVMe &&
                (d.InterfaceKind == DiskInterfaceKind.SATA || d.AtaAttributes.Count > 0))
            {
                var sct = DiskInfoService.DiskIo.SctStatus(d.Index);
                if (sct.HasValue)
                {
                    // A maximum of 0 means the log reported none, so no maximum row is added.
                    d.TemperatureC = sct.Value.cur;
                    src.Add("ATA SCT Status (SMART READ LOG E0h)");
                    // Show the hottest ever reading but never invent a threshold/health conclusion.
                    if (sct.Value.max > 0)
                        d.AtaAttributes.Add(new SmartAttribute
                        {
                            Id = "SCT", Name = "Nhiệt độ cao nhất từng ghi nhận (SCT Status)",
                            Raw = (ulong)sct.Value.max, Display = sct.Value.max + " °C"
                        });
                }
            }
        }
        catch (Exception ex) { Diag.Log("Storage", "Warn", $"Đọc nhiệt độ SCT ổ #{d.Index} lỗi: " + Diag.Reason(ex), ex); }

        // A classic ATA disk can still be AHCI/SATA. Try the WMI SMART table once before
        // giving an "unavailable" reason. This keeps healthy laptop HDDs/SATA SSDs readable
        // where CreateFile(ATA pass-through) is blocked by firmware/driver policy.
        try
        {
            // Reached only when no attribute table exists yet, so it never replaces rows that were
            // read directly.
            if (d.NvmeAttributes.Count == 0 && d.AtaAttributes.Count == 0 && TryWmiAtaSmart(ctx, d, pnp))
            {
                src.Add("ATA SMART (WMI)");
                // A WMI ATA table proves an ATA device, so an Other disk becomes SATA. On RAID
                // paths the name is replaced because it still shows the RAID bus.
                if (d.InterfaceKind == DiskInterfaceKind.Other)
                {
                    d.InterfaceKind = DiskInterfaceKind.SATA;
                    if (d.InterfaceName.Length == 0 || raid) d.InterfaceName = "SATA";
                }
            }
        }
        catch (Exception ex) { Diag.Log("Storage", "Warn", $"Đọc ATA SMART (WMI) ổ #{d.Index} lỗi: " + Diag.Reason(ex), ex); }

        // Runs after every SMART source, so Windows counter rows appear only when none of them
        // produced rows.
        try { AddWindowsCounterRows(d, rc); }
        catch (Exception ex) { Diag.Silent("DiskInfoService.AddWindowsCounterRows", ex); }

        // Must run before EvaluateHealth and before SmartSource is built, because it drops
        // implausible values and removes their entries from src.
        try { SanitizeSmart(d, pnp, src); }
        catch (Exception ex) { Diag.Log("Storage", "Warn", $"Kiểm tra SMART ổ #{d.Index} lỗi: " + Diag.Reason(ex), ex); }
        // Form factor must be set before ReportDiskMissing, which reports only disks whose basis
        // is still Unknown.
        DetectFormFactor(d);
        ReportDiskMissing(d);

        // A hypervisor-backed disk has none of the sensors this evaluation relies on,
        // so it is forced to Unknown in SanitizeSmart. Calling it "Good" anyway made
        // every VHDX a user passed through to WSL look perfectly healthy.
        d.HealthStatus = d.IsVirtual ? DiskHealthStatus.Unknown : EvaluateHealth(d, pd);
        // Example: "NVMe Identify Controller; NVMe Health Log (02h); LibreHardwareMonitor".
        d.SmartSource = string.Join("; ", src.Where(x => x.Length > 0).Distinct());

        // Virtual disks have no SMART at all, so "Không có dữ liệu S.M.A.R.T" and a
        // zero-filled "Sức khỏe: Rất tốt" panel are both wrong - the user cannot act on them.
        if (d.IsVirtual)
            return d;

        if (!d.HasSmart)
        {
            // "no admin rights" and "the disk really has no SMART" are very different problems.
            // The second one is common: motherboard RAID / VMD and EFI-SCSI storage hide SMART
            // even from an elevated process, so claiming missing rights there would point the
            // user at the wrong remedy.
            d.SmartUnavailableReason = !Native.IsAdmin() ? "không có quyền Administrator"
                : raid ? "driver RAID (Intel RST / VMD) không cho đọc SMART (đã thử NVMe chuẩn, Intel NVMe pass-through, SMART IOCTL, Windows Storage, WMI)"
                : (d.InterfaceKind == DiskInterfaceKind.Other
                    ? "cầu nối USB/RAID/ảo hóa không cho đọc SMART (đã thử SAT-16 và lệnh NVMe ASMedia/Realtek/JMicron)"
                    : "ổ hoặc driver không công bố dữ liệu SMART");
        }

        return d;
    }

    // --- Interface + firmware IDENTIFY views --------------------------------

    /// <summary>
    /// Human interface text without Capabilities/Status noise. Used by the report and details.
    /// </summary>
    public static string DescribeInterface(DiskDriveInfo d)
    {
        // A null disk gives an empty string.
        if (d == null) return "";
        switch (d.InterfaceKind)
        {
            case DiskInterfaceKind.NVMe:
            {
                // Example: "NVMe (PCI Express)   |   PCIe 3.0 x4 (Gen 3 x4), tối đa PCIe 4.0 x4
                // |   giao thức điều khiển: NVM Express 1.4".
                var parts = new List<string> { "NVMe (PCI Express)" };
                if (d.PcieCurrentGen != null && d.PcieCurrentLanes != null)
                {
                    var cur = $"PCIe {d.PcieCurrentGen}.0 x{d.PcieCurrentLanes} (Gen {d.PcieCurrentGen} x{d.PcieCurrentLanes})";
                    // The maximum is appended only when it is known and differs from the current
                    // link, so a disk running at full speed shows one link.
                    if (d.PcieMaxGen != null && d.PcieMaxLanes != null &&
                        (d.PcieMaxGen != d.PcieCurrentGen || d.PcieMaxLanes != d.PcieCurrentLanes))
                        cur += $", tối đa PCIe {d.PcieMaxGen}.0 x{d.PcieMaxLanes}";
                    parts.Add(cur);
                }
                else parts.Add(string.IsNullOrEmpty(d.TransferModeText) ? "không đọc được tốc độ / số lane PCIe" : d.TransferModeText);
                parts.Add("giao thức điều khiển: NVM Express" +
                          (string.IsNullOrEmpty(d.InterfaceVersion) ? "" : " " + d.InterfaceVersion));
                return string.Join("   |   ", parts);
            }
            case DiskInterfaceKind.SATA:
            {
                var parts = new List<string>
                    { string.IsNullOrEmpty(d.InterfaceVersion) ? "SATA" : "SATA (" + d.InterfaceVersion + ")" };
                // Empty when the current SATA generation is unknown or outside 1-3; then only the
                // version part is shown.
                var link = BuildSataText(d.SataCurrentGen);
                if (link.Length > 0) parts.Add(link);
                return string.Join("   |   ", parts);
            }
            default:
                // Other kinds show the Windows bus type unchanged, or nothing.
                return string.IsNullOrEmpty(d.BusType) ? "" : d.BusType;
        }
    }

    /// <summary>
    /// Null bus or pnp never matches.
    /// </summary>
    static DiskInterfaceKind DetectKind(string bus, string pnp, string model)
    {
        // An enclosure or a USB bridge reports BusType "NVMe" / an NVMe device id as well,
        // but pushing its vendor commands at a bridge chip that does not implement them
        // can stall the microcontroller inside it. Only the bus Windows itself speaks
        // NVMe over counts as a real NVMe disk here.
        if (string.Equals(bus, "NVMe", StringComparison.OrdinalIgnoreCase)) return DiskInterfaceKind.NVMe;
        // An NVMe device id counts unless the bus is USB, so RAID or SCSI buses exposing an NVMe
        // id are still treated as NVMe.
        if ((pnp ?? "").IndexOf("NVME", StringComparison.OrdinalIgnoreCase) >= 0
            && !string.Equals(bus, "USB", StringComparison.OrdinalIgnoreCase)) return DiskInterfaceKind.NVMe;
        // Both "SATA" and "ATA" map to SATA.
        if (string.Equals(bus, "SATA", StringComparison.OrdinalIgnoreCase)
            || string.Equals(bus, "ATA", StringComparison.OrdinalIgnoreCase)) return DiskInterfaceKind.SATA;
        return DiskInterfaceKind.Other;
    }

    /// <summary>
    /// Direct NVMe read: the PCIe link from CfgMgr32, then Identify Controller and the Health Log
    /// over the protocol-specific storage query.
    /// </summary>
    static void ReadNvme(DiskDriveInfo d, string pnp, List<string> src)
    {
        d.InterfaceName = "NVM Express";

        // PCIe link config comes from the bus driver, not from the device itself
        if (DiskIo.TryReadPcieLink(pnp, out var cg, out var cw, out var mg, out var mw))
        {
            // A zero from the bus driver means "not reported" and is stored as null.
            d.PcieCurrentGen   = cg > 0 ? cg : null;
            d.PcieCurrentLanes = cw > 0 ? cw : null;
            d.PcieMaxGen       = mg > 0 ? mg : null;
            d.PcieMaxLanes     = mw > 0 ? mw : null;
            d.TransferModeText = BuildPcieText(d);
            // The source is recorded only when both current gen and width were found; otherwise
            // BuildPcieText returns empty.
            if (d.TransferModeText.Length > 0) src.Add("PCIe link (CfgMgr32)");
        }

        // The link is read before the handle is opened, so it is kept even when the handle cannot
        // be opened.
        using var h = DiskIo.OpenNvme(d.Index);
        if (h == null) return;

        // CNS 01h - Identify Controller. SN[20], MN[40], FR[8], VER[80]
        var idc = DiskIo.NvmeQuery(h, dataType: 1, requestValue: 1, subValue: 0, 4096);
        // 84 bytes reaches the VER field at offset 80.
        if (idc != null && idc.Length >= 84)
        {
            // Serial number is at bytes 4-23 and firmware revision at bytes 64-71. An empty string
            // keeps the value Windows reported.
            var sn = AsciiTrim(idc, 4, 20);
            var mnNvme = AsciiTrim(idc, 64, 8);
            if (sn.Length > 0) d.SerialNumber = sn;
            if (mnNvme.Length > 0) d.Firmware = mnNvme;
            // Worked example: VER 0x00010400 gives "1.4" and 0x00010301 gives "1.3.1". The third
            // part is shown only when it is nonzero.
            var ver = BitConverter.ToUInt32(idc, 80);
            if (ver != 0)
            {
                uint v1 = ver >> 16, v2 = (ver >> 8) & 0xFF, v3 = ver & 0xFF;
                d.InterfaceVersion = v1 + "." + v2 + (v3 != 0 ? "." + v3 : "");
            }
            // Also replaces Model with the controller's own model string when it is printable.
            ApplyIdentifyModel(d, idc, viaBridge: false);
            src.Add("NVMe Identify Controller");
        }

        // Health Information log (log page 02h, 512 bytes)
        var log = DiskIo.NvmeQuery(h, dataType: 2, requestValue: 2, subValue: 0, 512);
        // The length check keeps every offset ParseNvmeHealth reads inside the buffer.
        if (log != null && log.Length >= 216)
        {
            ParseNvmeHealth(d, log);
            src.Add("NVMe Health Log (02h)");
        }
    }

    /// <summary>
    /// RAID / VMD / Intel RST paths. A CreateFile(\\.\PhysicalDriveN) handle on those goes
    /// to the RAID miniport, where the standard ATA/NVMe requests are expected to fail.
    /// </summary>
    static bool IsRaidPath(string bus, string pnp) =>
        string.Equals(bus, "RAID", StringComparison.OrdinalIgnoreCase)
        || (pnp ?? "").IndexOf("RAID", StringComparison.OrdinalIgnoreCase) >= 0
        || (pnp ?? "").IndexOf("IASTOR", StringComparison.OrdinalIgnoreCase) >= 0
        || (pnp ?? "").IndexOf("VMD", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Re-read a disk through a motherboard RAID controller or an Intel RST / VMD storage miniport.
    /// Direct ATA/NVMe requests through a PhysicalDrive handle are expected to fail on such
    /// paths; the miniport exposes the real device individually (Intel RST / VMD pass-through,
    /// SMART IOCTLs).
    /// </summary>
    static void ReadBehindRaid(DiskInfoContext ctx, DiskDriveInfo d, string pnp, bool raid, List<string> src)
    {
        // Pass-through structures here use 64-bit layouts, so a 32-bit process skips this step.
        if (IntPtr.Size != 8) return;
        // Retried only when the direct read produced no attribute table for a known kind. Disks
        // that were already read are left alone.
        var needSmart  = d.InterfaceKind == DiskInterfaceKind.NVMe && d.NvmeAttributes.Count == 0;
        var needAta    = d.InterfaceKind == DiskInterfaceKind.SATA && d.AtaAttributes.Count == 0;
        // An unclassified disk behind a RAID / VMD path is still NVMe or SATA behind the
        // miniport, so try the dedicated pass-through protocols for it as well.
        var unknown    = d.InterfaceKind == DiskInterfaceKind.Other && raid;
        if (!needSmart && !needAta && !unknown) return;

        // For an unknown disk, NVMe pass-through is tried first; if it succeeds, the ATA path is
        // never tried.
        if ((needSmart || unknown) && TryIntelRstNvme(d, src))
        {
            if (d.InterfaceKind != DiskInterfaceKind.NVMe)
            {
                // The disk really is NVMe even though the bus driver that published it was
                // the RAID one; say so and fold in the PCIe link if the bus reports it.
                d.InterfaceKind = DiskInterfaceKind.NVMe;
                d.InterfaceName = "NVM Express";
            }
            // The link is read again only if nothing described it yet, which happens when the disk
            // started as Other.
            if (string.IsNullOrEmpty(d.TransferModeText) &&
                DiskIo.TryReadPcieLink(pnp, out var ncg, out var ncw, out var nmg, out var nmw))
            {
                d.PcieCurrentGen = ncg > 0 ? ncg : null;
                d.PcieCurrentLanes = ncw > 0 ? ncw : null;
                d.PcieMaxGen = nmg > 0 ? nmg : null;
                d.PcieMaxLanes = nmw > 0 ? nmw : null;
                d.TransferModeText = BuildPcieText(d);
            }
            // Fallback text so the interface line explains why no link is shown.
            if (string.IsNullOrEmpty(d.TransferModeText))
                d.TransferModeText = "NVMe sau Intel RST / VMD (link PCIe do driver RAID quản lý)";
            return;
        }

        if (needAta || unknown)
        {
            // Ask the miniport through the SMART IOCTLs. IDENTIFY is only needed when the
            // disk was not already known to be SATA.
            var smart  = d.InterfaceKind == DiskInterfaceKind.SATA ? null : DiskIo.SmartIdentify(d.Index);
            // SMART READ DATA (feature D0h). A reply under 362 bytes leaves the disk untouched,
            // including its kind.
            var values = DiskIo.SmartRead(d.Index, 0xD0);
            if (values == null || values.Length < 362) return;
            // SMART READ THRESHOLDS (feature D1h). A null reply leaves every threshold empty.
            var getThr = DiskIo.SmartRead(d.Index, 0xD1);
            // An unknown disk becomes SATA only once a full SMART data block has come back.
            if (unknown)
            {
                d.InterfaceKind = DiskInterfaceKind.SATA;
                d.InterfaceName = "SATA";
            }
            // Word 0 equal to 0xFFFF marks an empty IDENTIFY reply.
            if (smart != null && smart.Length >= 512 && W(smart, 0) != 0xFFFF)
            {
                // Serial / firmware as the disk itself reports them.
                var dmod = AtaString(smart, 10, 10);
                var dfw  = AtaString(smart, 23, 4);
                if (dmod.Length > 0) d.SerialNumber = dmod;
                if (dfw.Length > 0)  d.Firmware = dfw;

                // Word 76 bits 1-3 flag SATA Gen 1-3 support, and the highest set bit gives the
                // max. Example: 0x000E gives SataMaxGen 3.
                var major = W(smart, 76);
                var minor = W(smart, 77);
                if (major != 0x0000 && major != 0xFFFF)
                    for (int b = 3; b >= 1; b--) if ((major & (1 << b)) != 0) { d.SataMaxGen = b; break; }
                // Word 77 bits 1-3 encode the current link speed. Example: 0x0006 gives 3 (6.0
                // Gb/s). Codes 0 and 4-7 are ignored.
                var curGen = (minor >> 1) & 7;
                if (curGen >= 1 && curGen <= 3) d.SataCurrentGen = curGen;
                if (string.IsNullOrEmpty(d.TransferModeText))
                    d.TransferModeText = BuildSataText(d.SataCurrentGen);
                src.Add("ATA IDENTIFY (SMART IOCTL)");
            }
            // ParseAtaSmart clears AtaAttributes and rebuilds it.
            ParseAtaSmart(d, values, getThr, source: "ATA SMART (SMART IOCTL" + (raid ? " qua RAID" : "") + ")");
            if (d.AtaAttributes.Count > 0) src.Add("ATA SMART (IOCTL_SMART_RCV_DRIVE_DATA)");
        }
    }

    /// <summary>
    /// Intel RST / VMD pass-through: NVMe Identify + Health Log over IOCTL_SCSI_MINIPORT
    /// with an "IntelNvm" request addressed by path ID, target ID and LUN. This reaches
    /// NVMe SSDs hidden behind Intel RST / VMD that do not answer the standard
    /// protocol-specific query.
    /// </summary>
    static bool TryIntelRstNvme(DiskDriveInfo d, List<string> src)
    {
        // The disk's SCSI address selects the \\.\ScsiN: port and supplies the path, target and
        // LUN the Intel request carries.
        if (!DiskIo.TryScsiAddress(d.Index, out var port, out var path, out var target, out var lun))
            return false;

        // NVM Express Identify Controller (CDW10 = 01h); 4 KiB data.
        var id = DiskIo.IntelNvm(port, path, target, lun, opcode: 0x06, nsid: 0, cdw10: 0x00000001, 4096);
        // Identify counts only with a nonempty, printable serial and a printable model field. This
        // rejects a zero-filled or garbage buffer from a miniport that ignored the request.
        var idOk = id != null && id.Length >= 84
                   && AsciiTrim(id, 4, 20).Length > 0 && IsPrintable(id, 4, 20) && IsPrintable(id, 24, 40);

        // Get Log Page: Health Information (CDW10 = 0x007F0002, log page 02h, 128 dwords, NSID FFFFFFFFh).
        var log = DiskIo.IntelNvm(port, path, target, lun, opcode: 0x02, nsid: 0xFFFFFFFF, cdw10: 0x007F0002, 512);
        // The plausibility check rejects a constant buffer, an impossible temperature, or a
        // percentage used of 255.
        var logOk = log != null && log.Length >= 216 && PlausibleNvmeLog(log);

        // Either reply on its own is enough to treat the disk as NVMe.
        if (!idOk && !logOk) return false;

        if (idOk)
        {
            var sn = AsciiTrim(id, 4, 20);
            // Bytes 64-71 hold the firmware revision.
            var mn = AsciiTrim(id, 64, 8);
            if (sn.Length > 0) d.SerialNumber = sn;
            if (mn.Length > 0) d.Firmware = mn;
            var ver = BitConverter.ToUInt32(id, 80);
            if (ver != 0)
            {
                uint v1 = ver >> 16, v2 = (ver >> 8) & 0xFF, v3 = ver & 0xFF;
                d.InterfaceVersion = v1 + "." + v2 + (v3 != 0 ? "." + v3 : "");
            }
            ApplyIdentifyModel(d, id, viaBridge: false);
            src.Add("Intel RST NVMe pass-through (IOCTL_SCSI_MINIPORT) - Identify");
        }
        if (logOk)
        {
            ParseNvmeHealth(d, log, "Intel RST NVMe pass-through (IOCTL_SCSI_MINIPORT)");
            src.Add("Intel RST NVMe pass-through (IOCTL_SCSI_MINIPORT) - Health Log 02h");
        }
        return logOk || idOk;
    }

    /// <summary>
    /// Look the disk up in the root\wmi SMART tables collected by CreateContext.
    /// </summary>
    static bool TryWmiAtaSmart(DiskInfoContext ctx, DiskDriveInfo d, string pnp)
    {
        // A null context or an empty PNP id means no lookup.
        if (string.IsNullOrEmpty(pnp) || ctx == null) return false;
        // WMI instance names are matched by PNP-id prefix, case-insensitively. When several keys
        // match, the first one found wins.
        var match = ctx.AtaData.Keys.FirstOrDefault(k =>
            k.StartsWith(pnp, StringComparison.OrdinalIgnoreCase));
        if (match == null) return false;
        byte[]? thr = ctx.AtaThresholds.TryGetValue(match, out var th) ? th : null;
        ParseAtaSmart(d, ctx.AtaData[match], thr);
        // True only when the block produced at least one attribute.
        return d.AtaAttributes.Count > 0;
    }

    /// <summary>
    /// Show MSFT_StorageReliabilityCounter values when no SMART rows were read.
    /// </summary>
    static void AddWindowsCounterRows(DiskDriveInfo d, WmiObj? rc)
    {
        // Fills only an empty table; if any SMART row exists, nothing is added.
        if (rc == null || d.NvmeAttributes.Count > 0 || d.AtaAttributes.Count > 0) return;
        // SATA disks get these rows in the ATA table; every other kind gets them in the NVMe
        // table.
        var rows = d.InterfaceKind == DiskInterfaceKind.SATA ? d.AtaAttributes : d.NvmeAttributes;
        void Add(string id, string name, string? disp)
        {
            // A null or empty display string means the counter is skipped.
            if (string.IsNullOrEmpty(disp)) return;
            rows.Add(new SmartAttribute
            {
                Id = id, Name = name,
                Display = disp, Source = "Windows (MSFT_StorageReliabilityCounter)"
            });
        }
        // Whole numbers with invariant group separators, e.g. 12345 gives "12,345".
        static string N(double v) => v.ToString("N0", Inv);
        // Temperatures outside 1-149 °C are treated as unreported.
        if (rc.Has("Temperature") && rc.D("Temperature") > 0 && rc.D("Temperature") < 150)
            Add("W1", "Nhiệt độ hiện tại (Windows)", N(rc.D("Temperature")) + " °C");
        if (rc.Has("TemperatureMax") && rc.D("TemperatureMax") > 0 && rc.D("TemperatureMax") < 150)
            Add("W2", "Nhiệt độ cao nhất từng ghi nhận (Windows)", N(rc.D("TemperatureMax")) + " °C");
        // Wear is listed even at 0, unlike power-on hours.
        if (rc.Has("Wear")) Add("W3", "Độ mòn - Wear (Windows)", N(rc.D("Wear")) + " %");
        if (rc.Has("PowerOnHours") && rc.D("PowerOnHours") > 0)
            Add("W4", "Thời gian hoạt động - Power On Hours (Windows)", N(rc.D("PowerOnHours")) + " giờ");
        // A StartStopCycleCount of 0 is listed as a measured value.
        if (rc.Has("StartStopCycleCount"))
            Add("W5", "Số lần bật nguồn - Start/Stop Cycles (Windows)", N(rc.D("StartStopCycleCount")) + " lần");
        if (rc.Has("ReadErrorsTotal")) Add("W6", "Lỗi đọc (tổng)", N(rc.D("ReadErrorsTotal")));
        if (rc.Has("ReadErrorsUncorrected")) Add("W7", "Lỗi đọc không sửa được", N(rc.D("ReadErrorsUncorrected")));
        if (rc.Has("WriteErrorsTotal")) Add("W8", "Lỗi ghi (tổng)", N(rc.D("WriteErrorsTotal")));
        if (rc.Has("WriteErrorsUncorrected")) Add("W9", "Lỗi ghi không sửa được", N(rc.D("WriteErrorsUncorrected")));
    }

    /// <summary>
    /// Example: Gen 4 x4 current and Gen 4 x4 max give "PCIe 4.0 x4 | PCIe 4.0 x4 (Gen 4)". Without
    /// max values, the current link is repeated. Empty when current gen or width is missing.
    /// </summary>
    static string BuildPcieText(DiskDriveInfo d)
    {
        if (d.PcieCurrentGen == null || d.PcieCurrentLanes == null) return "";
        var cur = $"PCIe {d.PcieCurrentGen}.0 x{d.PcieCurrentLanes}";
        var max = d.PcieMaxGen != null && d.PcieMaxLanes != null
            ? $"PCIe {d.PcieMaxGen}.0 x{d.PcieMaxLanes}" : cur;
        return $"{cur} | {max} (Gen {d.PcieCurrentGen})";
    }

    // --- NVMe Health Log (log page 02h, 512 bytes, little-endian) -----------

    static ulong U64(byte[] b, int off) => BitConverter.ToUInt64(b, off);

    /// <summary>128-bit NVMe statistics counter. We only keep the low 64 bits.</summary>
    static ulong C128(byte[] b, int off) => U64(b, off);

    /// <summary>
    /// Data Units Read/Written are reported in units of 512,000 bytes. Implausibly large
    /// totals are dropped.
    /// </summary>
    static double? TbFromUnits(ulong lo)
    {
        // Worked example: 2,000,000 units × 512,000 bytes = 1.024e12 bytes = 1.024 TB. A result at
        // or above MaxPlausibleTb gives null.
        var tb = lo * 512_000.0 / TbDivisor;
        return tb >= 0 && tb < MaxPlausibleTb ? tb : null;
    }

    /// <summary>
    /// Decimal GB is the TB figure × 1000, e.g. 1.024 TB gives 1024 GB. Null passes through
    /// unchanged.
    /// </summary>
    static double? GbFromUnits(ulong lo)
    {
        var tb = TbFromUnits(lo);
        return tb == null ? null : tb.Value * 1000.0;
    }

    /// <summary>Pull the model out of an Identify Controller buffer.</summary>
    static void ApplyIdentifyModel(DiskDriveInfo d, byte[]? idc, bool viaBridge)
    {
        // The model field is bytes 24-63 of the Identify Controller data.
        if (idc == null || idc.Length < 64) return;
        // Non-printable bytes mean this is not a real Identify reply, so Model stays as Windows
        // reported it.
        if (!IsPrintable(idc, 24, 40)) return;
        // Example: "ABC  SSD   512" becomes "ABC SSD 512".
        var mn = RxSpaces.Replace(AsciiTrim(idc, 24, 40), " ").Trim();
        if (string.IsNullOrWhiteSpace(mn)) return;
        // The Windows model is saved as BridgeName only the first time, so a second Identify
        // cannot overwrite it with the drive's own model.
        if (string.IsNullOrEmpty(d.BridgeName)) d.BridgeName = d.Model ?? "";
        d.Model = mn;
        // A bridged drive reads e.g. "MODEL (qua USB)". An empty BusType falls back to "USB".
        d.DisplayName = viaBridge ? mn + " (qua " + (string.IsNullOrEmpty(d.BusType) ? "USB" : d.BusType) + ")" : mn;
    }

    /// <summary>
    /// One phrase per set bit, in bit order. Example: 0x05 gives "Available spare below threshold,
    /// NVM subsystem reliability degraded". A byte with only bits 6-7 set gives an empty string.
    /// </summary>
    static string CriticalWarningText(byte cw)
    {
        if (cw == 0) return "None";
        var p = new List<string>();
        if ((cw & 0x01) != 0) p.Add("Available spare below threshold");
        if ((cw & 0x02) != 0) p.Add("Temperature above/below threshold");
        if ((cw & 0x04) != 0) p.Add("NVM subsystem reliability degraded");
        if ((cw & 0x08) != 0) p.Add("Media in read-only mode");
        if ((cw & 0x10) != 0) p.Add("Volatile memory backup failed");
        if ((cw & 0x20) != 0) p.Add("Persistent memory region unreliable");
        return string.Join(", ", p);
    }

    /// <summary>
    /// Default source label for the standard protocol path and for USB bridges.
    /// </summary>
    static void ParseNvmeHealth(DiskDriveInfo d, byte[] b) => ParseNvmeHealth(d, b, "NVMe Health Log (02h)");

    static void ParseNvmeHealth(DiskDriveInfo d, byte[] b, string S)
    {
        var cw        = b[0];                                              // Critical Warning
        // Little-endian 16-bit value at bytes 1-2, in kelvin.
        var compTemp  = BitConverter.ToUInt16(b, 1);                       // Composite Temperature (K)
        var spare     = b[3];                                              // Available Spare (%)
        var spareThr  = b[4];                                              // Available Spare Threshold
        var used      = b[5];                                              // Percentage Used (may exceed 100)
        var rdLo      = C128(b, 32);                                       // Data Units Read
        var wrLo      = C128(b, 48);                                       // Data Units Written
        var reads     = C128(b, 64);                                       // Host Read Commands
        var writes    = C128(b, 80);                                       // Host Write Commands
        var busyMin   = C128(b, 96);                                       // Controller Busy Time (min)
        var cycles    = C128(b, 112);                                      // Power Cycles
        var hours     = C128(b, 128);                                      // Power On Hours
        var unsafeSh  = C128(b, 144);                                      // Unsafe Shutdowns
        var integrity = C128(b, 160);                                      // Media & Data Integrity Errors
        var logEnt    = C128(b, 176);                                      // Error Information Log Entries

        // Stored for reports and detail dialogs. CriticalWarning flags out-of-limit conditions;
        // it is not a percentage of remaining drive life.
        d.CriticalWarning = cw;
        d.AvailableSparePercent = spare;
        d.AvailableSpareThreshold = spareThr;
        d.PercentageUsed = used;
        if (compTemp > 0)
        {
            // Example: 318 K gives 45 °C. Results outside -50..200 °C are not stored, and
            // SanitizeSmart narrows this range further.
            double c = compTemp - 273;                                     // Kelvin -> Celsius
            if (c > -50 && c < 200) d.TemperatureC = c;
        }
        // Percentage Used may exceed 100; remaining life is clamped at 0.
        if (used <= 255) { d.HealthPercent = Math.Max(0, 100 - used); d.HealthSource = $"{S} (Percentage Used)"; }

        // GB and TB totals come from the same unit count. A value rejected by TbFromUnits is null
        // in both.
        d.TotalHostReadsGB  = GbFromUnits(rdLo);
        d.TotalHostWritesGB = GbFromUnits(wrLo);
        double? tbRd = TbFromUnits(rdLo), tbWr = TbFromUnits(wrLo);
        // TB totals are rounded to two decimals, e.g. 1.0244 gives 1.02.
        d.TotalReadsTb  = tbRd == null ? null : Math.Round(tbRd.Value, 2);
        d.TotalWritesTb = tbWr == null ? null : Math.Round(tbWr.Value, 2);
        // Power cycles / hours / unsafe shutdowns are kept only when they look like real
        // counters; otherwise the rows are shown empty instead of inventing lifetime values.
        bool okLife = (cycles != 0 || hours != 0) && cycles < MaxPlausibleCounter && hours < MaxPlausibleCounter;
        // Unsafe shutdowns also require the life counters to look real.
        bool okUnsafe = okLife && unsafeSh < MaxPlausibleCounter;
        if (okLife) { d.PowerOnCount = cycles; d.PowerOnHours = hours; }
        if (okUnsafe) d.UnsafeShutdowns = unsafeSh;
        // Error counters are stored without any plausibility filter.
        d.MediaAndDataIntegrityErrors = integrity;
        d.ErrorInfoLogEntries = logEnt;

        // Rows are rebuilt from scratch, so a second parse replaces the rows instead of appending
        // to them.
        d.NvmeAttributes.Clear();
        // Row ids 01-0F are fixed. The LHM fallback in MergeLhmAndWindows reuses the same ids for
        // the same fields.
        d.NvmeAttributes.AddRange(new[]
        {
            Attr("01", "Critical Warning", cw, CriticalWarningText(cw), S),
            Attr("02", "Composite Temperature", (ulong)compTemp, compTemp > 0 ? (compTemp - 273).ToString(Inv) + " °C" : "", S),
            Attr("03", "Available Spare", spare, spare + " %", S),
            Attr("04", "Available Spare Threshold", spareThr, spareThr + " %", S),
            Attr("05", "Percentage Used", used, used + " %", S),
            Attr("06", "Data Units Read", rdLo, DiskDriveInfo.FormatDataSize(GbFromUnits(rdLo)), S),
            Attr("07", "Tổng dung lượng đã ghi (TBW) - Data Units Written", wrLo, DiskDriveInfo.FormatDataSize(GbFromUnits(wrLo)), S),
            Attr("08", "Host Read Commands", reads, Fmt(reads), S),
            Attr("09", "Host Write Commands", writes, Fmt(writes), S),
            Attr("0A", "Controller Busy Time", busyMin, Fmt(busyMin) + " phút", S),
            AttrIf("0B", "Số lần bật nguồn - Power Cycles", cycles, Fmt(cycles) + " lần", okLife, S),
            AttrIf("0C", "Thời gian hoạt động - Power On Hours", hours, Fmt(hours) + " giờ", okLife, S),
            AttrIf("0D", "Unsafe Shutdowns", unsafeSh, Fmt(unsafeSh), okUnsafe, S),
            Attr("0E", "Media and Data Integrity Errors", integrity, Fmt(integrity), S),
            Attr("0F", "Number of Error Information Log Entries", logEnt, Fmt(logEnt), S),
        });
    }

    /// <summary>
    /// Raw is kept for the detail view; Display is what the table shows.
    /// </summary>
    static SmartAttribute Attr(string id, string name, ulong raw, string disp, string S) => new()
    {
        Id = id, Name = name, Raw = raw, Display = disp, Source = S
    };

    /// <summary>
    /// An implausible counter still gets a row, with null Raw and empty Display, so every NVMe disk
    /// shows the same table layout.
    /// </summary>
    static SmartAttribute AttrIf(string id, string name, ulong raw, string disp, bool ok, string S) =>
        ok ? Attr(id, name, raw, disp, S)
           : new SmartAttribute { Id = id, Name = name, Raw = null, Display = "", Source = S };

    /// <summary>
    /// Invariant "N0" format: 1234567 gives "1,234,567".
    /// </summary>
    internal static string Fmt(ulong v) => v.ToString("N0", Inv);

    // --- ATA ----------------------------------------------------------------

    static void ReadSata(DiskInfoContext ctx, DiskDriveInfo d, string pnp, List<string> src)
    {
        d.InterfaceName = "SATA";

        // IDENTIFY DEVICE
        var idc = DiskIo.AtaIdentify(d.Index);
        // A failed IDENTIFY leaves serial, firmware and link unset, but the SMART lookup below
        // still runs.
        if (idc != null)
        {
            // Words 10-19 hold the serial number and words 23-26 the firmware revision. An empty
            // string keeps the value Windows reported.
            var smartModel = AtaString(idc, 10, 10);
            var smartFw    = AtaString(idc, 23, 4);
            if (smartModel.Length > 0) d.SerialNumber = smartModel;
            if (smartFw.Length > 0)    d.Firmware = smartFw;

            var major = W(idc, 76);
            var minor = W(idc, 77);
            // Word 80 is the major version: bits 8-11 mean ATA8-ACS, ACS-2, ACS-3 and ACS-4.
            var cap   = W(idc, 80);

            // Word 76: supported SATA generations (bits 1-3); the highest set bit wins
            if (major != 0x0000 && major != 0xFFFF)
                for (int b = 3; b >= 1; b--) if ((major & (1 << b)) != 0) { d.SataMaxGen = b; break; }
            // Word 77 bits 1-3 hold the current speed code, e.g. 0x0006 gives 3.
            var curGen = (minor >> 1) & 7;
            if (curGen >= 1 && curGen <= 3) d.SataCurrentGen = curGen;

            // 0x0000 and 0xFFFF mean the word is not reported.
            if (cap != 0x0000 && cap != 0xFFFF)
            {
                var lows = new[] { "ATA8-ACS", "ACS-2", "ACS-3", "ACS-4" };
                // The highest supported version wins, e.g. 0x0F00 gives "ACS-4".
                for (int b = 11; b >= 8; b--)
                    if ((cap & (1 << b)) != 0) { d.InterfaceVersion = lows[b - 8]; break; }
            }

            // Empty when the current generation is unknown.
            d.TransferModeText = BuildSataText(d.SataCurrentGen);
            src.Add("ATA IDENTIFY");
        }

        // SMART attribute values from the root\wmi tables
        var instance = pnp.Length == 0 ? null
            : ctx.AtaData.Keys.FirstOrDefault(k => k.StartsWith(pnp, StringComparison.OrdinalIgnoreCase));
        // No WMI row for this PNP id. The RAID retry or the later WMI fallback may still fill the
        // table.
        if (instance == null) return;

        var values = ctx.AtaData[instance];
        var thresholds = ctx.AtaThresholds.TryGetValue(instance, out var th) ? th : null;
        ParseAtaSmart(d, values, thresholds);
        if (d.AtaAttributes.Count > 0) src.Add("ATA SMART (WMI)");
    }

    /// <summary>
    /// Gen 1-3 map to the three SATA link speeds. Null or any other value gives an empty string.
    /// </summary>
    static string BuildSataText(int? gen)
    {
        if (gen == null) return "";
        return gen switch
        {
            1 => "SATA/150 (SATA I 1.5 Gb/s)",
            2 => "SATA/300 (SATA II 3.0 Gb/s)",
            3 => "SATA/600 (SATA III 6.0 Gb/s)",
            _ => ""
        };
    }

    // --- helpers ------------------------------------------------------------

    static int W(byte[] b, int word) =>
        word * 2 + 2 > b.Length ? 0 : b[word * 2] | (b[word * 2 + 1] << 8);

    /// <summary>
    /// Each 16-bit word holds two characters, the first in the high byte. Example: bytes 'B','A'
    /// decode as "AB".
    /// </summary>
    static string AtaString(byte[] b, int firstWord, int words)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < words; i++)
        {
            var off = (firstWord + i) * 2;
            // The string ends at a word whose second byte would fall outside the buffer.
            if (off + 1 >= b.Length) break;
            sb.Append((char)b[off + 1]).Append((char)b[off]);   // byte-swapped within each word
        }
        // Some non-ASCII bytes survive the ASCII decode and then break the report
        // layout.
        return Regex.Replace(sb.ToString(), @"[^\u0020-\u007E]", "").Trim();
    }

    /// <summary>
    /// The length is clamped to the buffer end; NUL padding becomes spaces and is trimmed.
    /// </summary>
    static string AsciiTrim(byte[] b, int off, int len) =>
        Encoding.ASCII.GetString(b, off, Math.Min(len, b.Length - off)).Replace('\0', ' ').Trim();

    /// <summary>
    /// 362-byte vendor block from the SMART tables:
    /// offset 0-1 revision, then thirty 12-byte attribute records starting at offset 2.
    /// </summary>
    static void ParseAtaSmart(DiskDriveInfo d, byte[] vs, byte[]? th) =>
        ParseAtaSmart(d, vs, th, "ATA SMART (WMI)");

    /// <summary>
    /// Each 12-byte record holds the id at +0, flags at +1-2, current value at +3, worst at +4 and
    /// a 6-byte raw value at +5-10. Id 0 marks an empty slot. At most thirty records from offset 2
    /// are read, even from a longer block.
    /// </summary>
    static void ParseAtaSmart(DiskDriveInfo d, byte[] vs, byte[]? th, string source)
    {
        // Threshold records use the same layout: id at +0, threshold at +1.
        var thresholds = new Dictionary<int, int>();
        if (th != null)
            for (int off = 2; off + 12 <= th.Length && off < 362; off += 12)
                if (th[off] != 0) thresholds[th[off]] = th[off + 1];

        // The table is replaced, not merged, so the last source that parses wins.
        d.AtaAttributes.Clear();
        for (int off = 2; off + 12 <= vs.Length && off < 362; off += 12)
        {
            var id = vs[off];
            if (id == 0) continue;

            ulong raw = 0;
            // Raw bytes are little-endian: 2A 01 00 00 00 00 gives 0x012A = 298.
            for (int k = 5; k >= 0; k--) raw = (raw << 8) | vs[off + 5 + k];

            var name = AtaNames.TryGetValue(id, out var n) ? n : "Vendor Specific";
            // On HDDs, id E7h is read as a temperature; on other media it stays "SSD Life Left".
            if (id == 0xE7 && d.MediaType == "HDD")
                name = "Temperature";     // some HDDs report 231 as temperature

            string disp;
            // Power-on hours use only the low 32 bits; the upper two raw bytes are ignored.
            if (id == 0x09)
                disp = (raw & 0xFFFFFFFF).ToString("N0", Inv) + " giờ";
            else if (id == 0xC2 || id == 0xBE || (id == 0xE7 && d.MediaType == "HDD"))
                disp = (raw & 0xFF).ToString(Inv) + " °C";
            else
                disp = raw.ToString("N0", Inv);

            d.AtaAttributes.Add(new SmartAttribute
            {
                Id = id.ToString("X2"), Name = name, Raw = raw, Display = disp,
                Source = source,
                Current = vs[off + 3], Worst = vs[off + 4],
                Threshold = thresholds.TryGetValue(id, out var tv) ? (int?)tv : null
            });
        }

        var h = Get(0x09);
        // Hours are kept only between 1 and 599,999; 0 or a larger value leaves PowerOnHours
        // unset.
        if (h != null && Lo32(h) > 0 && Lo32(h) < 600_000) d.PowerOnHours = Lo32(h);
        var pc = Get(0x0C);
        // The power cycle count has no range check, so 0 is stored.
        if (pc != null) d.PowerOnCount = Lo32(pc);

        // C2h is preferred, then BEh, then E7h (HDDs only).
        var tAttr = Get(0xC2) ?? Get(0xBE) ?? (d.MediaType == "HDD" ? Get(0xE7) : null);
        if (tAttr != null)
        {
            var t = tAttr.Raw!.Value & 0xFF;
            // Only 1-119 °C is accepted here.
            if (t > 0 && t < 120) d.TemperatureC = t;
        }

        // For SSDs, values below 100 are the drive's own "% of life remaining" report.
        // For HDDs these IDs are vendor counters and must not be used as a health value.
        if (d.MediaType == "SSD")
        {
            // AEh is preferred over C0h for unsafe shutdowns.
            var us = Get(0xAE) ?? Get(0xC0);
            if (us != null) d.UnsafeShutdowns = Lo32(us);

            // Checked in this order; the first attribute with a normalized value of 1-100 sets
            // HealthPercent. A value of 0 or above 100 is skipped.
            foreach (var id in new[] { 0xE7, 0xE9, 0xAD, 0xCA, 0xA9 })
                if (Get(id) is { } l && l.Current >= 1 && l.Current <= 100)
                { d.HealthPercent = l.Current; d.HealthSource = $"ATA SMART 0x{l.Id} ({l.Name})"; break; }
        }

        // Ids are compared as two-digit uppercase hex, the format rows are stored with.
        SmartAttribute? Get(int id) => d.AtaAttributes.FirstOrDefault(a => a.Id == id.ToString("X2"));
        // Low 32 bits of the raw counter.
        static ulong Lo32(SmartAttribute a) => a.Raw!.Value & 0xFFFFFFFF;
    }

    // --- LibreHardwareMonitor merge + Windows counters ----------------------

    static string NormName(string s) =>
        Regex.Replace((s ?? "").ToLowerInvariant(), "[^a-z0-9]", "");

    /// <summary>
    /// LhmUsed hands out each LHM device at most once per scan, so disks read earlier take their
    /// match first.
    /// </summary>
    static StorageSmart? MatchLhm(DiskInfoContext ctx, string model)
    {
        var lhm = ctx.Lhm;
        if (lhm == null || lhm.Length == 0) return null;

        var m = NormName(model);
        var avail = lhm.Where(x => !ctx.LhmUsed.Contains(x)).ToList();
        // Exact normalized name first; "ABC SSD-512" and "abc ssd 512" both become "abcssd512".
        StorageSmart? s = avail.FirstOrDefault(x => NormName(x.Name) == m)
            ?? avail.FirstOrDefault(x =>
            {
                var n = NormName(x.Name);
                // Substring match in either direction. Names of 3 characters or fewer are too
                // short to match this way.
                return n.Length > 3 && m.Length > 3 && (n.Contains(m) || m.Contains(n));
            });
        // Windows' disk index and LHM's StorageIndex do not always line up, so a
        // single-device system can still be matched by position.
        if (s == null && ctx.DiskCount == 1 && lhm.Length == 1) s = lhm[0];
        if (s != null) ctx.LhmUsed.Add(s);
        return s;
    }

    /// <summary>
    /// Values taken from one LHM device; null means the sensor was absent or out of range.
    /// </summary>
    sealed class LhmVals
    {
        public double? HealthPct, TempC, SparePct, SpareThr, UsedPct, ReadGB, WrittenGB,
                       PowerOnHours, PowerCycles, Unsafe, WriteAmp;
        public string HealthSrc = "";
    }

    /// <summary>
    /// Null input gives an all-null result, so callers need no null check.
    /// </summary>
    static LhmVals ParseLhm(StorageSmart? sm)
    {
        var v = new LhmVals();
        if (sm == null) return v;

        // -1 means no remaining-life sensor has been seen. After one is seen, percentage-used
        // sensors no longer set HealthPct.
        double healthFromLife = -1;
        double? tempValue = null, preferredTemp = null;

        foreach (var s in sm.Sensors)
        {
            var n = s.Name ?? "";
            var type = s.Type ?? "";

            // Temperature sensors are in Celsius and are handled on their own.
            if (type == "Temperature")
            {
                if (s.Value > 0 && s.Value < 150)
                {
                    // The first plausible reading is the fallback when no sensor is named exactly
                    // "Temperature".
                    tempValue ??= s.Value;
                    // Prefer SMART Temperature over Composite Temperature when both exist.
                    if (preferredTemp is null && n.Equals("Temperature", StringComparison.OrdinalIgnoreCase))
                        preferredTemp = s.Value;
                }
                continue;
            }

            // LHM stores "Data" sensors in GiB; "SmallData" in MiB.
            if (type is "Data" or "SmallData")
            {
                // Example: SmallData 2048 MiB gives 2 GB. When several sensors match, the largest
                // value wins.
                var gb = type == "SmallData" ? s.Value / 1024.0 : s.Value;
                if (s.Value > 0)
                {
                    // Written is tested first, so a name matching both patterns counts as written.
                    if (RxWritten.IsMatch(n)) { if (v.WrittenGB is null || gb > v.WrittenGB) v.WrittenGB = gb; }
                    else if (RxRead.IsMatch(n)) { if (v.ReadGB is null || gb > v.ReadGB) v.ReadGB = gb; }
                }
                continue;
            }

            if (type == "Factor")
            {
                if (Regex.IsMatch(n, @"write amplification", Ro) && s.Value > 0) v.WriteAmp = s.Value;
                else if (RxCycles.IsMatch(n) && s.Value > 0) v.PowerCycles = s.Value;
            }
            else if (type == "Level")
            {
                if (RxUsed.IsMatch(n))
                {
                    if (s.Value is >= 0 and <= 100)
                    {
                        v.UsedPct = s.Value;
                        // Example: 7 % used gives 93 % health. Skipped once a remaining-life
                        // sensor has set the health.
                        if (healthFromLife < 0) { v.HealthPct = 100 - s.Value; v.HealthSrc = $"LibreHardwareMonitor ({n})"; }
                    }
                }
                else if (RxLife.IsMatch(n))
                {
                    if (s.Value is >= 0 and <= 100)
                    {
                        // A remaining-life reading replaces health derived from percentage used,
                        // whichever sensor came first.
                        healthFromLife = s.Value;
                        v.HealthPct = s.Value;
                        v.HealthSrc = $"LibreHardwareMonitor ({n})";
                    }
                }
                // "Available Spare Threshold" must be matched before the bare "Available Spare"
                // pattern, otherwise the threshold reads back later as the spare figure.
                else if (Regex.IsMatch(n, @"available spare threshold", Ro)) v.SpareThr = s.Value;
                else if (Regex.IsMatch(n, @"available spare", Ro)) v.SparePct = s.Value;
                else if (RxCycles.IsMatch(n) && s.Value > 0) v.PowerCycles = s.Value;
            }

            // Applies to every type except Temperature, Data and SmallData, which continued above.
            // Cycle names are tested before power-on names, so "Power On Count" is a cycle count,
            // not hours.
            if (RxCycles.IsMatch(n)) { if (s.Value > 0) v.PowerCycles = s.Value; }
            else if (RxPowerOn.IsMatch(n) && type != "Level")
            {
                // LHM reports "TimeSpan" in seconds; other types are taken as hours.
                var hours = type == "TimeSpan" ? s.Value / 3600.0 : s.Value;
                // TimeSpan example: 3,600,000 s gives 1000 h. 600,000 hours or more is discarded.
                if (hours > 0 && hours < 600_000) v.PowerOnHours = hours;
            }
            else if (RxUnsafe.IsMatch(n) && s.Value >= 0) v.Unsafe = s.Value;
        }

        v.TempC = preferredTemp ?? tempValue;
        return v;
    }

    /// <summary>
    /// LHM health and temperature replace earlier values; every other LHM or Windows value fills
    /// only fields still null. LHM runs before the Windows counters, so LHM wins where both report.
    /// </summary>
    static void MergeLhmAndWindows(DiskInfoContext ctx, DiskDriveInfo d, WmiObj? pd,
                                   WmiObj? rc, List<string> src)
    {
        var sm = MatchLhm(ctx, d.Model);
        var l = ParseLhm(sm);

        if (l.HealthPct != null)
        {
            d.HealthPercent = l.HealthPct;
            d.HealthSource = l.HealthSrc;
            src.Add("LibreHardwareMonitor");
        }
        if (l.TempC != null) { d.TemperatureC = l.TempC; src.Add("LibreHardwareMonitor"); }

        // Percentages are rounded to whole numbers, e.g. 99.6 gives 100.
        if (d.AvailableSparePercent == null && l.SparePct != null) { d.AvailableSparePercent = (int)Math.Round(l.SparePct.Value); src.Add("LibreHardwareMonitor"); }
        if (d.AvailableSpareThreshold == null && l.SpareThr != null) d.AvailableSpareThreshold = (int)Math.Round(l.SpareThr.Value);
        if (d.PercentageUsed == null && l.UsedPct != null) d.PercentageUsed = (int)Math.Round(l.UsedPct.Value);
        if (d.TotalHostReadsGB == null && l.ReadGB != null) { d.TotalHostReadsGB = l.ReadGB; src.Add("LibreHardwareMonitor"); }
        if (d.TotalHostWritesGB == null && l.WrittenGB != null) { d.TotalHostWritesGB = l.WrittenGB; src.Add("LibreHardwareMonitor"); }
        // Fractional LHM hours are rounded, e.g. 1234.6 gives 1235.
        if (d.PowerOnHours == null && l.PowerOnHours != null) { d.PowerOnHours = (ulong)Math.Round(l.PowerOnHours.Value); src.Add("LibreHardwareMonitor"); }
        // Keep 0 as a measurement; UI renders only missing (null) as "Đang cập nhật...".
        if (d.PowerOnCount == null && l.PowerCycles != null) { d.PowerOnCount = (ulong)Math.Round(l.PowerCycles.Value); src.Add("LibreHardwareMonitor"); }
        if (d.UnsafeShutdowns == null && l.Unsafe != null) { d.UnsafeShutdowns = (ulong)Math.Round(l.Unsafe.Value); src.Add("LibreHardwareMonitor"); }
        if (l.WriteAmp != null) d.WriteAmplification = l.WriteAmp;

        // --- Windows Storage Reliability Counters cross-check
        if (rc != null)
        {
            // A missing Wear value reads as 0 and is then ignored.
            var wear = rc.Has("Wear") ? rc.D("Wear") : 0;
            // Wear becomes health only on a non-HDD disk with no health yet; Wear 12 gives 88.
            if (d.HealthPercent == null && d.MediaType != "HDD" && wear > 0 && wear <= 100)
            { d.HealthPercent = Math.Max(0, 100 - wear); d.HealthSource = "Windows (MSFT_StorageReliabilityCounter) (Wear)"; src.Add("Windows (MSFT_StorageReliabilityCounter)"); }
            if (d.TemperatureC == null && rc.Has("Temperature") && rc.L("Temperature") > 0 && rc.L("Temperature") < 150)
            { d.TemperatureC = rc.L("Temperature"); src.Add("Windows (MSFT_StorageReliabilityCounter)"); }
            if (d.PowerOnHours == null && rc.Has("PowerOnHours") && rc.D("PowerOnHours") > 0)
            { d.PowerOnHours = (ulong)rc.D("PowerOnHours"); src.Add("Windows (MSFT_StorageReliabilityCounter)"); }
            // Keep 0 as a measurement; UI renders only missing (null) as "Đang cập nhật...".
            if (d.PowerOnCount == null && rc.Has("StartStopCycleCount"))
            { d.PowerOnCount = (ulong)rc.D("StartStopCycleCount"); src.Add("Windows (MSFT_StorageReliabilityCounter)"); }
        }

        // --- Windows MSFT_PhysicalDisk
        if (pd != null)
        {
            if (pd.Has("HealthStatus"))
            {
                var hs = pd.L("HealthStatus");
                // HealthStatus 0, 1 and 2 are named; any other value shows "Unknown".
                d.WindowsHealth = hs == 0 ? "Healthy" : hs == 1 ? "Warning" : hs == 2 ? "Unhealthy" : "Unknown";
            }
            // Only a ushort[] value is read. An unlisted code shows as "Mã" plus the number.
            if (pd.Raw("OperationalStatus") is ushort[] os && os.Length > 0)
            {
                var map = new Dictionary<int, string>
                {
                    [2] = "OK", [3] = "Degraded", [5] = "Predictive Failure", [6] = "Error",
                    [10] = "Stopped", [13] = "Lost Communication",
                    [53264] = "Transient Error", [53261] = "Not Ready",
                };
                d.WindowsOperationalStatus = string.Join(", ",
                    os.Select(x => map.TryGetValue(x, out var s) ? s : "Mã " + x));
            }
        }

        // --- NVMe rows come straight from the Health Log parse; LHM only fills them in
        // when the drive itself produced none.
        if (d.InterfaceKind == DiskInterfaceKind.NVMe && d.NvmeAttributes.Count == 0 && sm != null)
        {
            // Empty display values are skipped, so only sensors LHM actually reported get rows.
            void AddAttr(string id, string name, string? disp)
            {
                if (string.IsNullOrEmpty(disp)) return;
                d.NvmeAttributes.Add(new SmartAttribute { Id = id, Name = name, Display = disp, Source = "LibreHardwareMonitor" });
            }
            AddAttr("02", "Composite Temperature", l.TempC == null ? "" : Math.Round(l.TempC.Value).ToString(Inv) + " °C");
            AddAttr("03", "Available Spare", l.SparePct == null ? "" : Math.Round(l.SparePct.Value) + " %");
            AddAttr("04", "Available Spare Threshold", l.SpareThr == null ? "" : Math.Round(l.SpareThr.Value) + " %");
            AddAttr("05", "Percentage Used", l.UsedPct == null ? "" : Math.Round(l.UsedPct.Value) + " %");
            AddAttr("06", "Data Units Read", DiskDriveInfo.FormatDataSize(l.ReadGB));
            AddAttr("07", "Tổng dung lượng đã ghi (TBW) - Data Units Written", DiskDriveInfo.FormatDataSize(l.WrittenGB));
            AddAttr("0B", "Số lần bật nguồn - Power Cycles", l.PowerCycles == null ? "" : l.PowerCycles.Value.ToString("N0", Inv) + " lần");
            AddAttr("0C", "Thời gian hoạt động - Power On Hours", l.PowerOnHours == null ? "" : l.PowerOnHours.Value.ToString("N0", Inv) + " giờ");
            AddAttr("0D", "Unsafe Shutdowns", l.Unsafe == null ? "" : l.Unsafe.Value.ToString("N0", Inv));
        }
    }

    /// <summary>
    /// Reports a model only when the form factor is still unknown, the model is long enough, and
    /// the lookup table does not already know it. Any exception is swallowed.
    /// </summary>
    static void ReportDiskMissing(DiskDriveInfo d)
    {
        try
        {
            if (d == null || d.FormFactorBasis != FormFactorBasis.Unknown) return;
            var model = (d.Model ?? "").Trim();
            // Guard against empty/weak models before online fallback lookup.
            if (GuessDb.NormKey(model).Length < 4) return;
            if (GuessDb.Find("disk", model) != null) return;
            // Decimal GB, rounded: 512,110,190,592 bytes gives "512GB". A capacity of zero is left
            // out.
            var capGb = d.CapacityBytes > 0
                ? ((long)Math.Round(d.CapacityBytes / 1_000_000_000.0)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "GB"
                : "";
            // Blank parts are dropped, e.g. "SSD|NVMe|NVM Express|512GB".
            var priors = string.Join("|", new[] { d.MediaType, d.BusType, d.InterfaceName, capGb }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            AppTelemetryService.ReportMissing("disk", model, priors);
        }
        catch (Exception ex) { Diag.Silent("DiskInfoService.ReportDiskMissing", ex); }
    }

    /// <summary>
    /// From most to least specific, and the first hit wins: M.2 length, mSATA, 2.5-inch, bare M.2,
    /// then USB. Only the model, bus type and link text are used.
    /// </summary>
    static void DetectFormFactor(DiskDriveInfo d)
    {
        var model = d.Model ?? "";

        // An M.2 card length is part of the model designation (e.g. "M.2 2280").
        var m = RxM2Size.Match(model);
        // Example: model "ABC 2280 SSD" gives "M.2 2280", even without "M.2" in the name.
        if (m.Success)
        {
            d.FormFactor = "M.2 " + m.Value;
            d.FormFactorBasis = FormFactorBasis.Explicit;
            return;
        }
        if (Regex.IsMatch(model, @"\bmSATA\b", Ro))
        {
            d.FormFactor = "mSATA";
            d.FormFactorBasis = FormFactorBasis.Explicit;
            return;
        }
        // A 2.5-inch size printed in the model name is a named statement rather than an inference.
        if (RxInch25.IsMatch(model))
        {
            // RxInch25 matches "2.5 inch", "2,5in", "2.5-inch", and 2.5 followed by a double
            // quote.
            d.FormFactor = "2.5-inch";
            d.FormFactorBasis = FormFactorBasis.Explicit;
            return;
        }
        // A bare "M.2" with no length is accepted too since some vendors drop it.
        if (Regex.IsMatch(model, @"\bM\.2\b", Ro))
        {
            d.FormFactor = "M.2 (tên model không ghi chiều dài)";
            d.FormFactorBasis = FormFactorBasis.Explicit;
            return;
        }
        // A USB bus, or link text containing "qua USB", marks an external device.
        if ((d.BusType ?? "").IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0
            || (d.TransferModeText ?? "").IndexOf("qua USB", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            d.FormFactor = "Thiết bị lưu trữ USB gắn ngoài (không phải ổ lắp trong máy)";
            d.FormFactorBasis = FormFactorBasis.Explicit;
            return;
        }

        // Nothing here proves the physical size, so it is left unknown.
        d.FormFactor = "";
        // An Unknown basis lets ReportDiskMissing consider the model.
        d.FormFactorBasis = FormFactorBasis.Unknown;
    }

    /// <summary>
    /// Raise keeps only the greater DiskHealthStatus value, so a source can raise st but never
    /// lower it. One Bad signal outweighs any number of Good ones. With no usable signal, the
    /// result stays Unknown.
    /// </summary>
    static DiskHealthStatus EvaluateHealth(DiskDriveInfo d, WmiObj? pd)
    {
        var st = DiskHealthStatus.Unknown;
        void Raise(DiskHealthStatus s) { if (s > st) st = s; }

        // HealthPercent 10 gives Bad, 30 gives Caution, 31 gives Good.
        if (d.HealthPercent is { } pct)
            Raise(pct <= 10 ? DiskHealthStatus.Bad
                  : pct <= HealthCautionAtOrBelow ? DiskHealthStatus.Caution
                  : DiskHealthStatus.Good);

        // Any Critical Warning bit means Bad.
        if (d.CriticalWarning is { } cw)
            Raise(cw != 0 ? DiskHealthStatus.Bad : DiskHealthStatus.Good);

        // Spare below threshold means Bad; spare equal to the threshold is still Good.
        if (d.AvailableSparePercent is { } spare && d.AvailableSpareThreshold is { } thr)
            Raise(spare < thr ? DiskHealthStatus.Bad : DiskHealthStatus.Good);

        if (pd != null && pd.Has("HealthStatus"))
        {
            var hs = pd.L("HealthStatus");
            if (hs == 0) Raise(DiskHealthStatus.Good);
            else if (hs == 1) Raise(DiskHealthStatus.Caution);
            else if (hs == 2) Raise(DiskHealthStatus.Bad);
        }

        foreach (var a in d.AtaAttributes)
        {
            // Any ATA row counts as a Good reading, so a table with no failing attribute rates
            // Good, not Unknown.
            Raise(DiskHealthStatus.Good);
            // Normalized value at or below the manufacturer threshold = failing
            if (a.Threshold is > 0 && a.Current is > 0 && a.Current <= a.Threshold) Raise(DiskHealthStatus.Bad);
            // A nonzero low-32-bit count for reallocated (05h), pending (C5h) or uncorrectable
            // (C6h) sectors gives Caution. The threshold check above can still make it Bad.
            if (a.Id is "05" or "C5" or "C6" && a.Raw is { } rraw && (rraw & 0xFFFFFFFF) > 0)
                Raise(DiskHealthStatus.Caution);
        }
        return st;
    }

    // --- SMART sanity + USB SMART bridges ------------------------------------

    static readonly System.Text.RegularExpressions.Regex RxLife = new(
        @"remaining life|life left|ssd life|^life$|health|media wearout", Ro);
    static readonly System.Text.RegularExpressions.Regex RxUsed = new(
        @"percentage used|percent used|endurance used|used endurance|life used", Ro);
    static readonly System.Text.RegularExpressions.Regex RxWritten = new(
        @"written|host writes?|total (host )?writes|nand writes", Ro);
    static readonly System.Text.RegularExpressions.Regex RxRead = new(
        @"data read|bytes read|lbas read|host reads?|total (host )?reads", Ro);
    /// <summary>
    /// "start.?stop" makes Start/Stop counts count as power cycles.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex RxCycles = new(
        @"power[\s_-]*cycle|power[\s_-]*on[\s_-]*count|start.?stop", Ro);
    static readonly System.Text.RegularExpressions.Regex RxPowerOn = new(
        @"power[\s_-]*on", Ro);
    static readonly System.Text.RegularExpressions.Regex RxUnsafe = new(
        @"unsafe|unexpected power|power[\s_-]*loss", Ro);
    /// <summary>
    /// A standard M.2 length as a whole number: "2280" in "M.2 2280" matches, but not inside
    /// "122800".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex RxM2Size = new(
        @"(?<![0-9])(2230|2242|2260|2280|22110)(?![0-9])", Ro);
    static readonly System.Text.RegularExpressions.Regex RxInch25 = new(
        @"(?<![0-9])2[.,]5\s*(-|\s)?\s*(inch|in\b|"")", Ro);

    /// <summary>
    /// Some devices look like ordinary SATA disks but return an ATA SMART block that cannot
    /// come from a real drive - refuse implausible blocks and explain why.
    /// </summary>
    static bool AtaSmartPlausible(DiskDriveInfo d, out string why)
    {
        why = "";
        // The SCT row comes from the temperature step, and Windows counter rows from
        // MSFT_StorageReliabilityCounter, not from the table, so neither counts as evidence either
        // way.
        var list = d.AtaAttributes.Where(a => a.Id != "SCT"
                                              && a.Source != "Windows (MSFT_StorageReliabilityCounter)").ToList();
        if (list.Count == 0) return true;

        // Ids are parsed as hex, e.g. "C2" gives 194.
        int known = list.Count(a => int.TryParse(a.Id, NumberStyles.HexNumber, Inv, out var id)
                                    && AtaNames.ContainsKey(id));
        if (known < 3)
        {
            why = "bảng S.M.A.R.T chỉ có " + known + " thuộc tính chuẩn";
            return false;
        }

        var hours  = list.FirstOrDefault(a => a.Id == "09");
        var starts = list.FirstOrDefault(a => a.Id == "0C");
        ulong h = hours?.Raw is { } hr ? (hr & 0xFFFFFFFF) : 0;
        ulong c = starts?.Raw is { } cr ? (cr & 0xFFFFFFFF) : 0;
        if (h == 0 && c == 0)
        {
            why = "không có số giờ hoạt động và số lần bật (ổ đang chạy thì không thể bằng 0)";
            return false;
        }
        // 600,000 hours is about 68 years.
        if (h > 600_000 || c > 10_000_000)
        {
            why = "số giờ hoạt động / số lần bật vượt giới hạn vật lý";
            return false;
        }
        if (list.All(a => (a.Current ?? 0) == 0))
        {
            why = "mọi giá trị chuẩn hóa đều bằng 0";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs once per disk after every source. The temperature and health range checks apply to all
    /// sources, not just SMART.
    /// </summary>
    static void SanitizeSmart(DiskDriveInfo d, string pnp, List<string> src)
    {
        // Detected up front so an invalid SMART block from a USB device can be reported
        // as such rather than as a disk fault.
        var usbBacked = (d.BusType ?? "").IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0
                        || (pnp ?? "").StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)
                        || (d.TransferModeText ?? "").IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0;

        // Virtual disks (hypervisor / VHDX) have no real sensors: drop every SMART-derived value.
        if (DiskDriveInfo.LooksVirtual(d.Model, d.BusType, pnp)
            || DiskDriveInfo.LooksVirtual(d.DisplayName, null, null))
        {
            // Every SMART-derived value is cleared, including those from LHM and Windows, and src
            // is emptied.
            d.IsVirtual = true;
            d.HealthPercent = null;
            d.HealthSource = "";
            d.TemperatureC = null;
            d.HealthStatus = DiskHealthStatus.Unknown;
            d.AtaAttributes.Clear();
            d.NvmeAttributes.Clear();
            d.PowerOnHours = null;
            d.PowerOnCount = null;
            d.UnsafeShutdowns = null;
            d.TotalHostReadsGB = null;
            d.TotalHostWritesGB = null;
            d.TotalReadsTb = null;
            d.TotalWritesTb = null;
            d.CriticalWarning = null;
            d.AvailableSparePercent = null;
            d.AvailableSpareThreshold = null;
            d.PercentageUsed = null;
            d.MediaAndDataIntegrityErrors = null;
            d.ErrorInfoLogEntries = null;
            src.Clear();
            d.SmartSource = "";
            // Say the disk is virtual rather than that it "has no SMART", which sent a user
            // with a VHDX looking for a hardware fault that does not exist.
            d.SmartUnavailableReason = "ổ ảo (máy ảo / VHDX) - không có cảm biến S.M.A.R.T thật, sức khỏe và nhiệt độ không đo được";
            Diag.Log("Storage", "Info", $"Ổ #{d.Index} '{d.Model}': ổ ảo - bỏ số liệu S.M.A.R.T / nhiệt độ do phần mềm ảo hóa tạo.");
        }
        else if (d.AtaAttributes.Count > 0 && d.NvmeAttributes.Count == 0 && !AtaSmartPlausible(d, out var why))
        {
            // Thermal ids are noted before the table is cleared; TemperatureC is dropped only if
            // the table could have supplied it.
            var hadThermal = d.AtaAttributes.Any(a => a.Id is "C2" or "BE" or "E7" or "SCT");
            d.AtaAttributes.Clear();
            d.PowerOnHours = null; d.PowerOnCount = null; d.UnsafeShutdowns = null;
            // Health from LHM or Windows survives; only health taken from an ATA table is removed.
            if ((d.HealthSource ?? "").StartsWith("ATA SMART", StringComparison.Ordinal))
            {
                d.HealthPercent = null;
                d.HealthSource = "";
            }
            if (hadThermal) d.TemperatureC = null;
            // The matching source names are removed, so SmartSource does not list data that was
            // dropped.
            src.RemoveAll(x => x.StartsWith("ATA SMART", StringComparison.Ordinal)
                               || x.StartsWith("ATA SCT", StringComparison.Ordinal));
            d.SmartUnavailableReason = (usbBacked ? "thiết bị USB (USB flash / cầu nối USB) " : "ổ ")
                                       + "trả bảng S.M.A.R.T không hợp lệ (" + why + ") - không hiển thị để tránh số liệu sai";
            Diag.Log("Storage", "Info", $"Ổ #{d.Index} '{d.Model}': bỏ bảng SMART không hợp lệ ({why}).");
        }

        // Applies to every source, including LHM and Windows; e.g. a reading of 5 °C or 127 °C is
        // dropped.
        if (d.TemperatureC is { } tc
            && (tc < DiskTempMinC || tc > DiskTempMaxC))
        {
            Diag.Log("Storage", "Info", $"Ổ #{d.Index} '{d.Model}': bỏ nhiệt độ vô lý {tc:0} °C.");
            d.TemperatureC = null;
        }

        // A health percentage outside 0-100 is a controller artefact, not wear.
        if (d.HealthPercent is { } hp && (hp < 0 || hp > 100))
        {
            d.HealthPercent = null;
            d.HealthSource = "";
        }
    }

    /// <summary>
    /// Drives hung off a USB-to-NVMe or USB-to-SATA bridge.
    ///
    /// The supported subset here is deliberately small: SAT-16 (the standard pass-through
    /// for every bridge) for SATA disks, and Realtek RTL93xx / JMicron JMS5xx / ASMedia
    /// ASM2xxx vendor passthrough for NVMe disks. A wrong opcode on a bridge can stall
    /// its MCU, so unknown chips get no vendor probe at all.
    /// </summary>
    static bool LooksUsbBridge(string bus, string pnp, string model)
    {
        if (string.Equals(bus, "USB", StringComparison.OrdinalIgnoreCase)) return true;
        // Some enclosures publish the real device behind them with BusType "SCSI".
        if (string.Equals(bus, "SCSI", StringComparison.OrdinalIgnoreCase)) return true;
        // Also matches "NVME" or "SCSI" in the PNP id or model. The only call site reaches here
        // for disks that are not NVMe, not SATA and not on a RAID path.
        return RxUsbBridge.IsMatch(pnp + " " + model);
    }

    static readonly System.Text.RegularExpressions.Regex RxUsbBridge = new(
        @"USB|SCSI|UASP|ASMT|ASM2[0-9]{2}|RTL92|RTL93|JMS5|JMicron|NVME|SAT\b|Thunderbolt|USB4",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.Compiled
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// ASMedia ASM246X-based Thunderbolt / USB4 enclosures tunnel PCIe; when the bridge or
    /// device name shows that chip, the link is described as PCIe over USB4 / Thunderbolt.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex RxAsm246 = new(
        @"ASM246[0-9X]",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.Compiled
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// SAT-16 runs first unless the name hints at NVMe. Then come the NVMe vendor probes, then
    /// SAT-16 as a last try for NVMe-looking names. The first probe that succeeds ends the search.
    /// </summary>
    static void ReadUsbBridge(DiskDriveInfo d, string pnp, List<string> src)
    {
        // 64-bit only because of the pass-through layouts.
        if (IntPtr.Size != 8) return;
        // The Windows model is saved as the bridge name before an Identify reply replaces Model.
        if (string.IsNullOrEmpty(d.BridgeName)) d.BridgeName = d.Model ?? "";

        // Pass-through needs a read/write handle; a failed open is reported as missing
        // administrator rights.
        using var h = DiskIo.OpenRw(d.Index);
        if (h == null)
        {
            d.SmartUnavailableReason = "không mở được ổ (cần quyền Administrator)";
            return;
        }

        var modelU = (d.Model + " " + pnp).ToUpperInvariant();
        bool looksNvme = modelU.Contains("NVME") || modelU.Contains("ASM2")
                         || modelU.Contains("RTL9") || modelU.Contains("JMS5");

        if (!looksNvme && TryUsbSat(h, d, src)) return;

        // NVMe bridges: try the bridge that actually matched the device first, then the
        // other two in a fixed order. Each probe is validated, so a miss on the wrong
        // bridge is simply skipped.
        var order = new List<UsbNvmeBridge>();
        // Example: a name containing "JMS" gives the order JMicron, AsMedia, Realtek.
        if (modelU.Contains("RTL") || modelU.Contains("REALTEK")) order.Add(UsbNvmeBridge.Realtek);
        if (modelU.Contains("JMS") || modelU.Contains("JMICRON")) order.Add(UsbNvmeBridge.JMicron);
        foreach (var fb in new[] { UsbNvmeBridge.AsMedia, UsbNvmeBridge.Realtek, UsbNvmeBridge.JMicron })
            if (!order.Contains(fb)) order.Add(fb);
        // An "ASM" hint always moves ASMedia to the front, even ahead of an earlier Realtek or
        // JMicron hint.
        if (modelU.Contains("ASM") && order[0] != UsbNvmeBridge.AsMedia)
        {
            order.Remove(UsbNvmeBridge.AsMedia);
            order.Insert(0, UsbNvmeBridge.AsMedia);
        }

        foreach (var br in order)
        {
            if (TryUsbNvme(h, d, br, src, modelU)) return;
        }

        // No NVMe bridge answered - give a plain-SATA (SAT-16) read one chance last.
        if (looksNvme) TryUsbSat(h, d, src);
    }

    /// <summary>
    /// The commented values are the vendor CDB opcodes UsbNvme sends.
    /// </summary>
    enum UsbNvmeBridge
    {
        AsMedia,  // ASMedia 0xE6
        Realtek,  // Realtek 0xE4
        JMicron,  // JMicron 0xA1
    }

    /// <summary>SAT-16 (0x85) wrapper around ATA IDENTIFY + SMART READ DATA / THRESHOLDS.</summary>
    static bool TryUsbSat(SafeFileHandle h, DiskDriveInfo d, List<string> src)
    {
        // IDENTIFY DEVICE (ECh) with a sector count of 1.
        var id = DiskIo.SatRead(h, 0x00, 1, 0, 0, 0, 0xEC);
        if (id == null || id.Length < 512 || W(id, 0) == 0xFFFF) return false;

        // Some bridges answer IDENTIFY for a port with nothing attached with a block that
        // has neither a model nor a serial string; that is not a real disk.
        if (AtaString(id, 27, 20).Length == 0 && AtaString(id, 10, 10).Length == 0) return false;

        d.InterfaceKind = DiskInterfaceKind.SATA;
        d.InterfaceName = "SATA";

        // Serial / firmware as the drive behind the bridge reports them.
        var sn = AtaString(id, 10, 10);
        var fw = AtaString(id, 23, 4);
        if (sn.Length > 0) d.SerialNumber = sn;
        if (fw.Length > 0) d.Firmware = fw;

        var major = W(id, 76);
        var minor = W(id, 77);
        var cap   = W(id, 80);

        if (major != 0x0000 && major != 0xFFFF)
            for (int b = 3; b >= 1; b--) if ((major & (1 << b)) != 0) { d.SataMaxGen = b; break; }
        var curGen = (minor >> 1) & 7;
        if (curGen >= 1 && curGen <= 3) d.SataCurrentGen = curGen;
        if (cap != 0x0000 && cap != 0xFFFF)
        {
            var lows = new[] { "ATA8-ACS", "ACS-2", "ACS-3", "ACS-4" };
            for (int b = 11; b >= 8; b--) if ((cap & (1 << b)) != 0) { d.InterfaceVersion = lows[b - 8]; break; }
        }
        // The link text comes from the drive's IDENTIFY data only; the bridge itself
        // reports no link speed.
        var link = BuildSataText(d.SataCurrentGen);
        // Example: "SATA/600 (SATA III 6.0 Gb/s) qua USB (SAT-16)".
        d.TransferModeText = link.Length > 0 ? link + " qua USB (SAT-16)" : "SATA qua USB (SAT-16)";
        src.Add("ATA IDENTIFY (SAT-16/USB)");

        // SMART READ DATA (D0h) and READ THRESHOLDS (D1h), with 4Fh/C2h in LBA mid/high as the
        // SMART signature.
        var values = DiskIo.SatRead(h, 0xD0, 1, 0, 0x4F, 0xC2, 0xB0);
        var getThr = DiskIo.SatRead(h, 0xD1, 1, 0, 0x4F, 0xC2, 0xB0);
        if (values != null && values.Length >= 362)
        {
            ParseAtaSmart(d, values, getThr);
            if (d.AtaAttributes.Count > 0) src.Add("ATA SMART (SAT-16/USB)");
        }
        // True once IDENTIFY succeeded, even with no SMART data, so no NVMe probe follows.
        return true;
    }

    /// <summary>
    /// Read the NVMe SSD behind a USB bridge: Identify Controller + SMART log over the
    /// vendor pass-through.
    /// </summary>
    static bool TryUsbNvme(SafeFileHandle h, DiskDriveInfo d, UsbNvmeBridge br, List<string> src, string hint)
    {
        var brand = br switch
        {
            UsbNvmeBridge.Realtek => "Realtek (0xE4)",
            UsbNvmeBridge.AsMedia => "ASMedia (0xE6)",
            _                     => "JMicron (0xA1)",
        };

        // Identify Controller (CNS 01h, NSID 0): serial at [4..19], model at [24..63], fw [64..71]
        var id = DiskIo.UsbNvme(h, br, opcode: 0x06, cdw10: 1, 4096);
        // Identify counts only with a nonempty, printable serial; ApplyIdentifyModel checks the
        // model on its own.
        bool idOk = id != null && id.Length >= 84
                    && AsciiTrim(id, 4, 20).Length > 0
                    && IsPrintable(id, 4, 20);

        // Fixed 512-byte Log Page 02h (Get Log Page opcode 02h, CDW10 = 2). A rejected or
        // implausible read is treated as a miss.
        var log = DiskIo.UsbNvme(h, br, opcode: 0x02, cdw10: 2, 512);
        bool logOk = log != null && log.Length >= 216 && PlausibleNvmeLog(log);

        // Neither reply is usable, so this bridge protocol is not the right one and the caller
        // tries the next.
        if (!idOk && !logOk) return false;

        d.InterfaceKind = DiskInterfaceKind.NVMe;
        d.InterfaceName = "NVM Express";

        if (idOk)
        {
            var sn = AsciiTrim(id, 4, 20);
            var fw = AsciiTrim(id, 64, 8);
            if (sn.Length > 0) d.SerialNumber = sn;
            if (fw.Length > 0) d.Firmware = fw;
            var ver = BitConverter.ToUInt32(id, 80);
            if (ver != 0)
            {
                uint v1 = ver >> 16, v2 = (ver >> 8) & 0xFF, v3 = ver & 0xFF;
                d.InterfaceVersion = v1 + "." + v2 + (v3 != 0 ? "." + v3 : "");
            }
            ApplyIdentifyModel(d, id, viaBridge: true);
            src.Add($"NVMe Identify Controller (USB {brand})");
        }
        if (logOk)
        {
            ParseNvmeHealth(d, log);
            src.Add("NVMe Health Log 02h (USB " + brand + ")");
        }

        // The PCIe link behind a bridge cannot be read; only an ASM246X names its tunnel.
        if (br == UsbNvmeBridge.AsMedia && RxAsm246.IsMatch(hint + " " + (d.BridgeName ?? "").ToUpperInvariant()))
            d.TransferModeText = "PCIe 4.0 x4 qua USB4 / Thunderbolt (Cầu nối ASMedia ASM246X)";
        else
            d.TransferModeText = "NVMe qua cầu nối USB " + brand + " (link PCIe phía sau bridge không đọc được)";
        // TransferModeText is always overwritten on success.
        return true;
    }

    /// <summary>
    /// NUL bytes count as printable because they pad fixed-width fields.
    /// </summary>
    static bool IsPrintable(byte[] b, int off, int len)
    {
        for (int i = off; i < off + len && i < b.Length; i++)
            if (b[i] != 0 && (b[i] < 0x20 || b[i] > 0x7E)) return false;
        return true;
    }

    /// <summary>
    /// A real Health Log has a composite temperature of 0 or in the 250-450 K band, a
    /// percentage used other than 255, and is not one constant byte repeated.
    /// </summary>
    static bool PlausibleNvmeLog(byte[] l)
    {
        var tempK = BitConverter.ToUInt16(l, 1);
        // A 512-byte probe that came back constant is not a real Health Log.
        bool allSame = true;
        // Only the first 64 bytes are compared.
        for (int i = 1; i < 64 && allSame; i++) if (l[i] != l[0]) allSame = false;
        if (allSame) return false;
        // 250-450 K is about -23 to 177 °C.
        bool tempOk = tempK == 0 || (tempK >= 250 && tempK <= 450);
        bool usedOk = l[5] != 255;
        return tempOk && usedOk;
    }

    // ---------- NVMe / ATA / S.M.A.R.T / PCIe ----------

    static class DiskIo
    {
        const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;
        const uint IOCTL_ATA_PASS_THROUGH = 0x04D02C;
        const uint StorageAdapterProtocolSpecificProperty = 49;
        const uint StorageDeviceProtocolSpecificPropertyId = 50;
        const uint StorageDeviceTemperatureProperty = 52;
        const uint IOCTL_SCSI_GET_ADDRESS = 0x41018;
        const uint IOCTL_SCSI_MINIPORT = 0x4D008;
        const uint IOCTL_INTEL_NVME_PASS_THROUGH = 0xF0002808;
        const uint SMART_RCV_DRIVE_DATA = 0x7C088;
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_RW = 0x00000003;
        const uint OPEN_EXISTING = 3;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
                                                 nint sec, uint disp, uint flags, nint tmpl);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint code,
                                           byte[] inBuf, int inSize,
                                           byte[] outBuf, int outSize,
                                           out int returned, nint ov);

        const uint IOCTL_SCSI_PASS_THROUGH = 0x4D004;

        /// <summary>
        /// SCSI_PASS_THROUGH on x64 is 56 bytes. 32 sense bytes follow at 56, and the data buffer
        /// starts at 96.
        /// </summary>
        const int SptHdr = 56, SptSense = 32, SptData = 56 + 40;
        /// <summary>
        /// DEVPKEY_PciDevice property ids for current/max link speed and width.
        /// </summary>
        const uint PidCurSpeed = 9, PidCurWidth = 10, PidMaxSpeed = 11, PidMaxWidth = 12;

        /// <summary>
        /// Try a handle without data access first (enough for property queries), then fall
        /// back to a read/write handle.
        /// </summary>
        public static SafeFileHandle? OpenNvme(int index) =>
            Open(index, 0) ?? Open(index, GENERIC_READ | GENERIC_WRITE);

        public static SafeFileHandle? OpenRw(int index) =>
            Open(index, GENERIC_READ | GENERIC_WRITE);

        /// <summary>Open \\.\PhysicalDriveN with the given access; null on failure.</summary>
        static SafeFileHandle? Open(int index, uint access)
        {
            // Shared read/write access, so other holders of the disk keep theirs.
            var h = CreateFileW($@"\\.\PhysicalDrive{index}", access, FILE_SHARE_RW,
                                nint.Zero, OPEN_EXISTING, 0, nint.Zero);
            // An invalid handle is disposed here, so callers only ever see null.
            if (h.IsInvalid) { h.Dispose(); return null; }
            return h;
        }

        /// <summary>
        /// Little-endian 32-bit write.
        /// </summary>
        static void P32(byte[] b, int off, uint v) => BitConverter.GetBytes(v).CopyTo(b, off);

        /// <summary>SCSI_PASS_THROUGH carrying a CDB of up to 16 bytes; returns payload bytes (dataLen)
        /// or null on a transport / SCSI-protocol failure.</summary>
        static byte[]? Scsi(SafeFileHandle h, byte[] cdb, int dataLen, bool dataIn, byte[]? payload)
        {
            // SCSI_PASS_THROUGH is 56 bytes on x64 only; a 32-bit process would build a broken
            // buffer and every DeviceIoControl here would fail with whatever the driver made of it.
            if (IntPtr.Size != 8 || h == null || cdb == null || cdb.Length > 16) return null;
            var buf = new byte[SptData + dataLen];
            BitConverter.GetBytes((ushort)SptHdr).CopyTo(buf, 0);   // Length
            buf[6] = (byte)cdb.Length;                              // CdbLength
            buf[7] = SptSense;                                      // SenseInfoLength
            buf[8] = (byte)(dataIn ? 1 : 0);                        // DataIn
            P32(buf, 12, (uint)dataLen);                            // DataTransferLength
            P32(buf, 16, 5);                                        // TimeOutValue (s)
            BitConverter.GetBytes((long)SptData).CopyTo(buf, 24);   // DataBufferOffset
            // Writes SenseInfoOffset 56 at byte 32, placing the sense bytes right after the
            // header.
            P32(buf, SptSense, 56);                                 // SenseInfoOffset
            Buffer.BlockCopy(cdb, 0, buf, 36, cdb.Length);          // Cdb[16] @ 36
            if (!dataIn && payload != null)
                Buffer.BlockCopy(payload, 0, buf, SptData, Math.Min(payload.Length, dataLen));

            // The same buffer serves as input and output, so the reply overwrites the request.
            if (!DeviceIoControl(h, IOCTL_SCSI_PASS_THROUGH, buf, buf.Length, buf, buf.Length,
                                 out _, nint.Zero)) return null;
            // A nonzero SCSI status counts as failure even when the IOCTL itself succeeded.
            if (buf[2] != 0) return null;                           // ScsiStatus
            // A successful data-out returns an empty array rather than null, so callers can tell
            // it from a failure.
            if (!dataIn) return Array.Empty<byte>();
            var r = new byte[dataLen];
            Buffer.BlockCopy(buf, SptData, r, 0, dataLen);
            return r;
        }

        /// <summary>SAT ATA PASS-THROUGH (16) around an ATA PIO data-in command.</summary>
        public static byte[]? SatRead(SafeFileHandle h, byte feature, byte count,
                                      byte lbaLow, byte lbaMid, byte lbaHigh, byte command)
        {
            var cdb = new byte[16];
            cdb[0] = 0x85;                       // ATA PASS-THROUGH (16)
            cdb[1] = 4 << 1;                     // protocol: PIO data-in
            // 0x0E sets T_DIR to device-to-host, BYTE_BLOCK, and T_LENGTH to use the sector count
            // field.
            cdb[2] = 0x0E;                       // t_length=2 in sector count, byte block, blocks
            cdb[4] = feature;
            cdb[6] = count;
            cdb[8] = lbaLow; cdb[10] = lbaMid; cdb[12] = lbaHigh;
            cdb[13] = 0xA0;                      // device/LBA bits
            cdb[14] = command;
            // Always a 512-byte, one-sector transfer.
            return Scsi(h, cdb, 512, dataIn: true, null);
        }

        /// <summary>
        /// Vendor NVMe admin command pass-through: CDB opcode 0xE6 (ASMedia), 0xE4
        /// (Realtek RTL93xx) or 0xA1 (JMicron JMS5xx). Results are validated by the caller.
        /// </summary>
        public static byte[]? UsbNvme(SafeFileHandle h, UsbNvmeBridge br, byte opcode, byte cdw10, int len)
        {
            try
            {
                switch (br)
                {
                    case UsbNvmeBridge.AsMedia:
                    {
                        // ASMedia: the admin opcode goes in byte 1 and the CDW10 low byte in byte
                        // 3.
                        var c = new byte[16]; c[0] = 0xE6; c[1] = opcode; c[3] = cdw10;
                        return Scsi(h, c, len, dataIn: true, null);
                    }
                    case UsbNvmeBridge.Realtek:
                    {
                        // Realtek: transfer length little-endian in bytes 1-2, e.g. 4096 gives
                        // 00h, 10h.
                        var c = new byte[16]; c[0] = 0xE4; c[1] = (byte)(len & 0xFF);
                        c[2] = (byte)((len >> 8) & 0xFF); c[3] = opcode; c[4] = cdw10;
                        return Scsi(h, c, len, dataIn: true, null);
                    }
                    default:
                    {
                        // "NVME" signature, opcode at 8, CDW10 at 48; the command block is
                        // written first, then the data is read back.
                        var sig = new byte[512];
                        sig[0] = 0x4E; sig[1] = 0x56; sig[2] = 0x4D; sig[3] = 0x45;
                        sig[8] = opcode; sig[48] = cdw10;
                        // The first CDB (A1h, 80h) writes the 512-byte command block to the
                        // bridge.
                        var c0 = new byte[12]; c0[0] = 0xA1; c0[1] = 0x80; c0[3] = 2; c0[4] = 0;
                        // If writing the command block fails, the read is never sent.
                        if (Scsi(h, c0, 512, dataIn: false, sig) == null) return null;
                        // The second CDB (A1h, 82h) reads the data, with the length big-endian in
                        // bytes 3-4; e.g. 512 gives 02h, 00h.
                        var c1 = new byte[12]; c1[0] = 0xA1; c1[1] = 0x82; c1[3] = (byte)(len >> 8); c1[4] = (byte)len;
                        return Scsi(h, c1, len, dataIn: true, null);
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("DiskIo.UsbNvme", ex); return null; }
        }

        /// <summary>
        /// The adapter protocol property is tried first; the device property only when that returns
        /// null.
        /// </summary>
        public static byte[]? NvmeQuery(SafeFileHandle h, uint dataType, uint requestValue,
                                        uint subValue, int dataLen)
            => NvmeQuery(h, StorageAdapterProtocolSpecificProperty, dataType, requestValue, subValue, dataLen)
               ?? NvmeQuery(h, StorageDeviceProtocolSpecificPropertyId, dataType, requestValue, subValue, dataLen);

        static byte[]? NvmeQuery(SafeFileHandle h, uint propertyId, uint dataType, uint requestValue,
                                 uint subValue, int dataLen)
        {
            // STORAGE_PROPERTY_QUERY header + STORAGE_PROTOCOL_SPECIFIC_DATA; the protocol
            // data follows 40 bytes after the specific-data block.
            var buf = new byte[48 + dataLen];
            P32(buf, 0, propertyId);                                   // PropertyId
            P32(buf, 4, 0);                                            // QueryType
            P32(buf, 8, 3);                                            // Protocol = NVMe
            P32(buf, 12, dataType); P32(buf, 16, requestValue); P32(buf, 20, subValue);
            // Offset 40 is relative to the protocol block at byte 8, so the data starts at byte
            // 48.
            P32(buf, 24, 40);                                          // ProtocolDataOffset
            P32(buf, 28, (uint)dataLen);                               // ProtocolDataLength

            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, buf, buf.Length, buf,
                                 buf.Length, out var ret, nint.Zero)) return null;
            if (ret < 48) return null;
            // The reply supplies the real offset and length. The copy is bounded by both the
            // requested size and the buffer.
            int dataOff = 8 + (int)BitConverter.ToUInt32(buf, 24);
            int retLen  = (int)BitConverter.ToUInt32(buf, 28);
            if (dataOff < 0 || retLen <= 0 || dataOff + Math.Min(retLen, dataLen) > buf.Length) return null;
            var result = new byte[Math.Min(retLen, dataLen)];
            Buffer.BlockCopy(buf, dataOff, result, 0, result.Length);
            return result;
        }

        // ATA IDENTIFY DEVICE on a SATA disk through IOCTL_ATA_PASS_THROUGH.
        public static byte[]? AtaIdentify(int index)
        {
            if (IntPtr.Size != 8) return null;
            using var h = Open(index, GENERIC_READ | GENERIC_WRITE);
            if (h == null) return null;
            // A 48-byte ATA_PASS_THROUGH_EX header followed by 512 bytes of IDENTIFY data.
            var buf = new byte[560];
            BitConverter.GetBytes((ushort)48).CopyTo(buf, 0);      // Length
            BitConverter.GetBytes((ushort)3).CopyTo(buf, 2);       // AtaFlags = DRDY required + data-in
            P32(buf, 8, 512);                                      // DataTransferLength
            P32(buf, 12, 5);                                       // TimeOutValue
            BitConverter.GetBytes((long)48).CopyTo(buf, 24);       // DataBufferOffset
            // Byte 46 is CurrentTaskFile[6]: the command on input, the status register on return.
            buf[48 - 2] = 0xEC;                                    // CurrentTaskFile[6] = command
            if (!DeviceIoControl(h, IOCTL_ATA_PASS_THROUGH, buf, buf.Length, buf, buf.Length,
                                 out _, nint.Zero)) return null;
            // A set ERR bit in the returned status means the drive rejected IDENTIFY.
            if ((buf[46] & 0x01) != 0) return null;                // status register ERR bit
            var tf = new byte[512];
            Buffer.BlockCopy(buf, 48, tf, 0, 512);
            return tf;
        }

        // --- Intel RST/VMD pass-through + stock SMART IOCTLs ------------------

        public static bool TryScsiAddress(int index, out byte port, out byte path, out byte target, out byte lun)
        {
            port = path = target = lun = 0;
            try
            {
                // Opens with access 0 first, then with read/write.
                using var h = OpenNvme(index);
                if (h == null) return false;
                var b = new byte[8];
                P32(b, 0, 8);                                      // Length
                // SCSI_ADDRESS holds Length, PortNumber, PathId, TargetId and Lun. A reply under 8
                // bytes counts as failure.
                if (!DeviceIoControl(h, IOCTL_SCSI_GET_ADDRESS, b, b.Length, b, b.Length,
                                     out var n, nint.Zero) || n < 8) return false;
                port = b[4]; path = b[5]; target = b[6]; lun = b[7];
                return true;
            }
            catch (Exception ex) { Diag.Silent("DiskIo.TryScsiAddress", ex); return false; }
        }

        /// <summary>
        /// Intel RST / VMD NVMe pass-through ("IntelNvm" SRB_IO_CONTROL over IOCTL_SCSI_MINIPORT
        /// on \\.\ScsiN:), addressed by path / target / LUN. Returns the raw data buffer for
        /// opcode 06h (Identify) or 02h (Get Log Page); null otherwise.
        /// </summary>
        public static byte[]? IntelNvm(byte port, byte path, byte target, byte lun,
                                       byte opcode, uint nsid, uint cdw10, int dataLen)
        {
            // dataLen must be 1-4096, because the buffer has room for a 4096-byte data area only.
            if (IntPtr.Size != 8 || dataLen <= 0 || dataLen > 4096) return null;
            SafeFileHandle? h = null;
            try
            {
                // The adapter is opened as \\.\ScsiN: using the port from TryScsiAddress.
                h = CreateFileW(@"\\.\Scsi" + port.ToString(Inv) + @":", GENERIC_READ | GENERIC_WRITE,
                                FILE_SHARE_RW, nint.Zero, OPEN_EXISTING, 0, nint.Zero);
                if (h.IsInvalid) return null;

                const int dataOffset = 164,                 // data buffer follows the request header
                          bufLen     = dataOffset + 4096;
                var buf = new byte[bufLen];
                // SRB_IO_CONTROL: HeaderLength, 8-byte signature, Timeout, ControlCode,
                // ReturnCode, Length.
                P32(buf, 0, 28);                            // SRB_IO_CONTROL.HeaderLength
                System.Text.Encoding.ASCII.GetBytes("IntelNvm").CopyTo(buf, 4);
                P32(buf, 12, 10);                          // Timeout (s)
                P32(buf, 16, IOCTL_INTEL_NVME_PASS_THROUGH);
                // Example: 164 + 4096 - 28 = 4232.
                P32(buf, 24, (uint)(bufLen - 28));         // Length after the header
                buf[28] = 1;                               // sub-command: NVMe pass-through
                buf[29] = path; buf[30] = target; buf[31] = lun;
                buf[32] = opcode;                          // Admin command
                P32(buf, 36, nsid);
                P32(buf, 72, cdw10);                       // CDW10
                P32(buf, 116, dataOffset);                 // data buffer offset
                P32(buf, 120, 4096);                       // data buffer size

                if (!DeviceIoControl(h, IOCTL_SCSI_MINIPORT, buf, buf.Length, buf, buf.Length,
                                     out _, nint.Zero)) return null;

                // ReturnCode == 0 means success; the completion status decides the rest.
                if (BitConverter.ToUInt32(buf, 20) != 0) return null;
                // NVMe completion dword bits 17-27 hold the status code and type; any nonzero
                // value is an error.
                if (((BitConverter.ToUInt32(buf, 108) >> 17) & 0x7FF) != 0) return null;

                var data = new byte[dataLen];
                Buffer.BlockCopy(buf, dataOffset, data, 0, dataLen);
                bool blank = true;
                for (int i = 0; i < data.Length && blank; i++) if (data[i] != 0) blank = false;
                // An all-zero data buffer counts as no reply.
                return blank ? null : data;
            }
            catch (Exception ex) { Diag.Silent("DiskIo.IntelNvm", ex); return null; }
            finally { h?.Dispose(); }
        }

        /// <summary>
        /// SMART READ DATA or THRESHOLDS depending on the feature (D0h/D1h), with the 4Fh/C2h
        /// signature.
        /// </summary>
        public static byte[]? SmartRead(int index, byte feature)
            => SmartCmd(index, feature, 1, 1, 0x4F, 0xC2, 0xB0);

        /// <summary>
        /// ATA IDENTIFY DEVICE (command ECh) sent through the SMART IOCTL: the 512-byte
        /// response carries the drive's own serial, firmware revision and capability words.
        /// </summary>
        public static byte[]? SmartIdentify(int index)
            => SmartCmd(index, 0x00, 1, 0x00, 0x00, 0x00, 0xEC);

        /// <summary>
        /// SCT Status (SMART READ LOG E0h): returns the drive's current and highest recorded
        /// temperature as the ATA SCT log reports it. Returns null on I/O failure or an
        /// implausible reply.
        /// </summary>
        public static (int cur, int max)? SctStatus(int index)
        {
            // SMART READ LOG (command B0h, feature D5h) for log E0h.
            var sct = SmartCmd(index, 0xD5, 1, 0xE0, 0x4F, 0xC2, 0xB0);
            if (sct == null || sct.Length < 205) return null;
            int ver = sct[0] | (sct[1] << 8);
            // Only SCT status format versions 2 and 3 are accepted.
            if (ver < 2 || ver > 3) return null;
            // Signed byte at offset 200; 80h means not reported. Example: 2Dh gives 45 °C, while
            // F6h gives -10 and is rejected.
            int cur = (sbyte)sct[200];
            if (sct[200] == 0x80 || cur <= 0 || cur >= 120) return null;
            // The highest recorded temperature is at offset 204. It comes back as 0 when it is 80h
            // or outside 1-149 °C.
            int mx  = sct[204] == 0x80 ? 0 : (sbyte)sct[204];
            return (cur, mx > 0 && mx < 150 ? mx : 0);
        }

        static byte[]? SmartCmd(int index, byte feature, byte count, byte number, byte cylLow, byte cylHigh, byte command)
        {
            if (IntPtr.Size != 8) return null;
            try
            {
                using var h = Open(index, GENERIC_READ | GENERIC_WRITE);
                if (h == null) return null;
                var sp = new byte[32];                             // SENDCMDINPARAMS
                P32(sp, 0, 512);                                   // cBufferSize
                sp[4] = feature;                                   // bFeaturesReg
                sp[5] = count;                                     // bSectorCountReg
                sp[6] = number;                                    // bSectorNumberReg
                sp[7] = cylLow;                                    // bCylLowReg
                sp[8] = cylHigh;                                   // bCylHighReg
                // 0xA0 selects device 0 in the device/head register.
                sp[9] = 0xA0;                                      // bDriveHeadReg
                sp[10] = command;                                  // bCommandReg
                sp[12] = 0;                                        // bDriveNumber

                // A 16-byte SENDCMDOUTPARAMS header plus one 512-byte sector.
                var outb = new byte[16 + 512];
                if (!DeviceIoControl(h, SMART_RCV_DRIVE_DATA, sp, sp.Length, outb, outb.Length,
                                     out var ret, nint.Zero)) return null;

                // SENDCMDOUTPARAMS: cBufferSize, DRIVERSTATUS (bDriverError at 4), data at 16.
                if (ret < 16 + 362 || outb[4] != 0) return null;
                var data = new byte[512];
                // A short reply leaves the tail of the 512-byte buffer zero.
                Buffer.BlockCopy(outb, 16, data, 0, Math.Min(512, ret - 16));
                bool blank = true;
                // Only the first 64 bytes are checked for an all-zero reply.
                for (int i = 0; i < 64 && blank; i++) if (data[i] != 0) blank = false;
                return blank ? null : data;
            }
            catch (Exception ex) { Diag.Silent("DiskIo.SmartCmd", ex); return null; }
        }

        /// <summary>
        /// StorageDeviceTemperatureProperty - the temperature the storage stack reports.
        /// </summary>
        /// <returns>The highest plausible reported temperature in °C, or null.</returns>
        public static double? DeviceTemperature(int index)
        {
            try
            {
                using var h = Open(index, 0) ?? Open(index, GENERIC_READ);
                if (h == null) return null;

                // STORAGE_PROPERTY_QUERY: PropertyId, QueryType = standard.
                var q = new byte[12];
                P32(q, 0, StorageDeviceTemperatureProperty);
                P32(q, 4, 0);

                // STORAGE_TEMPERATURE_DATA_DESCRIPTOR: InfoCount at 12, then 16-byte
                // STORAGE_TEMPERATURE_INFO entries from offset 24 (Temperature at +2, °C).
                var resp = new byte[1024];
                if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, q.Length, resp,
                                     resp.Length, out var ret, nint.Zero) || ret < 24) return null;

                // InfoCount. The loop also stops at the bytes actually returned.
                int n = BitConverter.ToUInt16(resp, 12);
                double recorded = double.NaN;

                for (int i = 0; i < n && 24 + i * 16 + 4 <= ret; i++)
                {
                    // Example: sensors at 38 and 41 °C give 41.
                    short raw = BitConverter.ToInt16(resp, 24 + i * 16 + 2);
                    // 0 or negative means not reported.
                    if (raw > 0 && raw < 120)
                    {
                        // Keep the highest of the reported sensors.
                        if (double.IsNaN(recorded) || raw > recorded) recorded = raw;
                    }
                }
                return double.IsNaN(recorded) ? null : recorded;
            }
            catch (Exception ex) { Diag.Silent("DiskIo.DeviceTemperature", ex); return null; }
        }

        static readonly Guid PciFmt = new("3AB22E31-8264-4b4e-9AF5-A8D2D8E33E62");

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct DEVPROPKEY { public Guid fmtid; public uint pid; }

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll")]
        static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int CM_Get_Device_IDW(uint devInst, System.Text.StringBuilder buf,
                                            int len, uint flags);

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DEVPROPKEY key,
                                                   out uint propType, byte[] buf,
                                                   ref uint size, uint flags);

        /// <summary>
        /// Reads into an 8-byte buffer. A value shorter than 4 bytes yields only its first byte.
        /// </summary>
        static bool ReadU32(uint dn, uint pid, out uint val)
        {
            val = 0;
            var k = new DEVPROPKEY { fmtid = PciFmt, pid = pid };
            var b = new byte[8];
            uint sz = (uint)b.Length;
            if (CM_Get_DevNode_PropertyW(dn, ref k, out _, b, ref sz, 0) != 0 || sz == 0) return false;
            val = sz >= 4 ? BitConverter.ToUInt32(b, 0) : b[0];
            return true;
        }

        /// <summary>
        /// Speed may arrive as a generation 1-6 or as a rate in MT/s; e.g. 16000 gives Gen 4.
        /// Unknown values give 0.
        /// </summary>
        static int Gen(uint v) => v switch
        {
            >= 1 and <= 6 => (int)v,                 // bus may already return 1..6
            2500  => 1, 5000 => 2, 8000 => 3, 16000 => 4, 32000 => 5, 64000 => 6,
            _ => 0
        };

        /// <summary>PCIe link trained by the bus driver for the NVMe controller, read via CfgMgr32.</summary>
        public static bool TryReadPcieLink(string? pnpId, out int curGen, out int curW, out int maxGen, out int maxW)
        {
            curGen = curW = maxGen = maxW = 0;
            if (string.IsNullOrEmpty(pnpId)) return false;
            try
            {
                if (CM_Locate_DevNodeW(out uint dn, pnpId, 0) != 0) return false;
                // Walks at most 8 parents up from the disk to the first PCI\ device, skipping
                // non-PCI levels in between.
                for (int hop = 0; hop < 8; hop++)
                {
                    if (CM_Get_Parent(out dn, dn, 0) != 0) return false;
                    var sb = new System.Text.StringBuilder(512);
                    if (CM_Get_Device_IDW(dn, sb, sb.Capacity, 0) != 0) return false;
                    if (!sb.ToString().StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)) continue;

                    if (ReadU32(dn, PidCurSpeed, out uint cs)) curGen = Gen(cs);
                    if (ReadU32(dn, PidCurWidth, out uint cw)) curW = (int)cw;
                    if (ReadU32(dn, PidMaxSpeed, out uint ms)) maxGen = Gen(ms);
                    if (ReadU32(dn, PidMaxWidth, out uint mw)) maxW = (int)mw;
                    // The first PCI ancestor decides, even if it has no link data. Success needs
                    // both current gen and width.
                    return curGen > 0 && curW > 0;
                }
            }
            catch (Exception ex) { Diag.Log("Storage", "Warn", "Đọc PCIe link lỗi: " + Diag.Reason(ex), ex); }
            return false;
        }
    }
}
