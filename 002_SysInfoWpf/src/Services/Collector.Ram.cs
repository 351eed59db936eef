/*
 * Builds the RAM page rows from WMI memory-module objects, raw SMBIOS data and live SPD sensor
 * readings, and also holds the row-writing, formatting and entry-point helpers shared by the rest
 * of Collector. Ram() groups the modules, decides which are soldered onboard, and writes overview
 * rows (configuration, slot summary, mounting type, channels, CPU limits, virtual memory). It then
 * writes one section per module and publishes the results in static and instance properties. Rows
 * go to _cur when set, else _out. Begin and FinishRest split one run across two calls on the same
 * instance and fill the same _out list, so FinishRest must follow Begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

public sealed partial class Collector
{
    /// <summary>
    /// Static and set only at the end of Ram(): true when every counted module was judged onboard,
    /// so the value reflects the most recent run.
    /// </summary>
    public static bool RamSoldered { get; private set; }
    /// <summary>
    /// Sum of the Capacity of the modules judged onboard in the most recent Ram() run.
    /// </summary>
    public static long RamOnboardBytes { get; private set; }

    /// <summary>
    /// Groups modules by their RamSig signature. The dictionary finds an existing group and the
    /// list keeps groups in first-seen order. For example, two modules with equal signatures in
    /// DIMM0 and DIMM1 become one group of two.
    /// </summary>
    static System.Collections.Generic.List<RamGroup> RamGroups(System.Collections.Generic.IEnumerable<WmiObj> sticks)
    {
        var map = new System.Collections.Generic.Dictionary<string, RamGroup>();
        var order = new System.Collections.Generic.List<RamGroup>();
        // Entries with zero Capacity are dropped here. The NatKey ordering of DeviceLocator fixes
        // both group order and item order inside a group, and Ram() numbers its module sections
        // from that order.
        foreach (var m in sticks.Where(x => x.L("Capacity") > 0).OrderBy(x => NatKey(x.S("DeviceLocator"))))
        {
            var sig = RamSig(m);
            if (!map.TryGetValue(sig, out var g)) { g = new RamGroup(); map[sig] = g; order.Add(g); }
            g.Items.Add(m);
        }
        return order;
    }
    /// <summary>
    /// Falls back from DeviceLocator to BankLabel, then to a fixed placeholder when both are empty.
    /// </summary>
    static string RamLocator(WmiObj m) { var l = m.S("DeviceLocator"); if (l.Length == 0) l = m.S("BankLabel"); return l.Length > 0 ? l : "không rõ vị trí"; }
    static string RamTypeName(WmiObj m)
    {
        // A missing key leaves t null. Both that case and "Unknown" yield "RAM", which Ram() later
        // treats as an unresolved type and replaces with the SMBIOS label.
        MemType.TryGetValue((int)m.L("SMBIOSMemoryType"), out var t);
        return !string.IsNullOrEmpty(t) && t != "Unknown" ? t : "RAM";
    }
    string RamGroupLine(RamGroup g)
    {
        // The group's first module describes the whole group.
        var m = g.First;
        // The configured speed wins over the rated Speed. When both are 0 the bus part is left
        // out, giving e.g. "2 × 8 GB <brand> <type>".
        var spd = m.L("ConfiguredClockSpeed") > 0 ? m.L("ConfiguredClockSpeed") : m.L("Speed");
        return $"{g.Count} × {GB0(m.L("Capacity"))} {RamBrandShort(m)} {RamTypeName(m)}" + (spd > 0 ? $" - bus {spd} MT/s" : "");
    }

    // Locator grouping for one group line: identical locators collapse ("×2"); long lists truncate with the rest counted
    static string RamLocatorList(RamGroup g, int max = 4)
    {
        // Example: two entries "BANK 0" collapse to "BANK 0 ×2"; six distinct locators with max 4
        // show the first three plus "+3", since 6 - (4 - 1) = 3.
        var locs = g.Items.Select(RamLocator).ToList();
        if (locs.Count > 1 && locs.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
            return $"{locs[0]} ×{locs.Count}";
        if (locs.Count > max)
            return string.Join(", ", locs.Take(max - 1)) + $" +{locs.Count - (max - 1)} khe khác";
        return string.Join(", ", locs);
    }
    /// <summary>
    /// Picks exactly one message by testing the cases in order: all onboard, mixed onboard plus
    /// slots, no slot data, contradictory slot count, then the plain slot count. Each case writes
    /// the same field and returns.
    /// </summary>
    void PutRamSlotSummary(string sec, long slots, int arrayCount, int used, bool soldered,
                           int nOnboard = 0, string onboardText = "")
    {
        // Every module is onboard: there is no removable slot at all
        if (used > 0 && nOnboard >= used)
        { Put("ram", sec, "ram", "Tổng số khe RAM", "Không có khe rời" + (onboardText.Length > 0 ? "  -  " + onboardText : "") + "  -  không nâng cấp được", hi: true, src: "SMBIOS Type 16 + Type 17 (Win32_PhysicalMemoryArray / Win32_PhysicalMemory)"); return; }
        // Reached only when used > nOnboard, because the first case caught nOnboard >= used. With
        // slots >= used this makes dimm = slots - nOnboard at least 1 and never below dimmUsed.
        if (nOnboard > 0 && arrayCount > 0 && slots >= used)
        {
            // Mixed: part of the RAM is soldered onboard, the rest sits in slots -> count only the removable slots
            var dimm = slots - nOnboard;
            // Example: slots 3, two modules of which one is onboard gives dimm 2, dimmUsed 1 and
            // dimmFree 1, shown as "■□   2 ...".
            var dimmUsed = used - nOnboard;
            var dimmFree = Math.Max(0, dimm - dimmUsed);
            // The filled and empty boxes are drawn only for 1 to 16 removable slots; larger counts
            // show the numbers alone.
            var boxes = dimm > 0 && dimm <= 16 ? new string('■', (int)dimmUsed) + new string('□', (int)dimmFree) + "   " : "";
            var txt = $"{boxes}{dimm} khe  -  đã cắm {dimmUsed}, trống {dimmFree}";
            if (dimmFree > 0) txt += "  -  còn trống, có thể nâng cấp";
            if (onboardText.Length > 0) txt += "  -  " + onboardText;
            Put("ram", sec, "ram", "Tổng số khe RAM", txt, hi: true, src: "SMBIOS Type 16 + Type 17 (Win32_PhysicalMemoryArray / Win32_PhysicalMemory)");
            // The Ok state is set only when a free removable slot exists.
            if (dimmFree > 0) SetLastState("Ok");
            return;
        }
        // With no system-memory array or no declared device count, the slot count is reported as
        // N/A rather than guessed from the module count.
        if (arrayCount == 0 || slots <= 0)
        { Put("ram", sec, "ram", "Tổng số khe RAM", "N/A - SMBIOS không công bố số khe vật lý (không suy đoán từ số thanh đang cắm)", hi: true, src: "SMBIOS Type 16 + Type 17 (Win32_PhysicalMemoryArray / Win32_PhysicalMemory)"); return; }
        // More modules than declared slots means the BIOS data contradicts itself, so the row gets
        // a Warn state instead of a negative free count.
        if (slots < used)
        { Put("ram", sec, "ram", "Tổng số khe RAM", $"N/A - SMBIOS mâu thuẫn (khai báo {slots} khe nhưng có {used} thanh) - dữ liệu BIOS không đáng tin", hi: true, src: "SMBIOS Type 16 + Type 17 (Win32_PhysicalMemoryArray / Win32_PhysicalMemory)"); SetLastState("Warn"); return; }
        // Example: slots 4, used 2 gives free 2 and "■■□□   4 ...". When soldered is set, the
        // soldered note replaces the upgrade hint and no Ok state is set.
        var free = slots - used;
        var bx = slots <= 16 ? new string('■', used) + new string('□', (int)free) + "   " : "";
        var txt2 = $"{bx}{slots} khe  -  đã cắm {used}, trống {free}";
        if (free > 0) txt2 += soldered ? "  -  RAM hàn chết trên bo, không có khe rời để nâng cấp" : "  -  còn trống, có thể nâng cấp";
        Put("ram", sec, "ram", "Tổng số khe RAM", txt2, hi: true, src: "SMBIOS Type 16 + Type 17 (Win32_PhysicalMemoryArray / Win32_PhysicalMemory)");
        if (free > 0 && !soldered) SetLastState("Ok");
    }

    /// <summary>
    /// Writes the RAM overview rows in a fixed order, then one section per module. It finishes by
    /// publishing RamModules, RamSlotsTotal and the onboard properties.
    /// </summary>
    void Ram()
    {
        // sticks is rebuilt from the groups, so it holds only modules with positive Capacity,
        // ordered group by group. Every later count uses sticksN, not _sticks.
        var os = _os; var groups = RamGroups(_sticks); var sticks = groups.SelectMany(g => g.Items).ToList(); int sticksN = sticks.Count;
        // _totalRam goes through GB0, so a value of 0 or below gives an empty string and Put
        // writes no row.
        Put("ram", "Tổng quan bộ nhớ", "ram", "Tổng dung lượng", GB0(_totalRam), link: true);
        // Memory Windows can actually use (Win32_OperatingSystem.TotalVisibleMemorySize)
        Put("ram", "Tổng quan bộ nhớ", "ram", "Windows dùng được", RamKbToGb(os?.D("TotalVisibleMemorySize")));
        // Onboard (soldered) detection: raw SMBIOS is checked as well, because some boards report FormFactor=Unknown through WMI
        bool rawSoldered = false;
        // Holds the raw SMBIOS main memory type label. It stays empty when the raw read is
        // skipped, fails or has no modules.
        string Slabel = "";
        // The raw read runs only when WMI found modules. It counts only when its source is SMBIOS,
        // and then marks the RAM soldered only if every raw module passes IsOnboardDevice on its
        // raw FormFactor and Type. Exceptions are logged silently and leave both values at their
        // defaults.
        if (sticksN > 0) { try { var rs = RamSmBiosWindows.ReadSystemInfo(); if (rs != null && rs.Source == "SMBIOS" && rs.Modules.Count > 0) { rawSoldered = rs.Modules.All(x => SysInfoWpf.Services.RamSlotMath.IsOnboardDevice(0, 0, x.FormFactor, x.Type)); Slabel = rs.MainType(); } } catch (System.Exception rex) { Diag.Silent("Collector.RamRawSmbios", rex); } }
        // Each module contributes its Removable flag (null when WMI lacks the property) and its
        // FormFactor to the all-non-removable check.
        var nonRemovable = SysInfoWpf.Services.RamSlotMath.AllNonRemovable(sticks.Select(m => (m.Has("Removable") ? (bool?)m.B("Removable") : null, (int)m.L("FormFactor"))));
        // Either the raw SMBIOS check or the WMI check marking all modules non-removable makes
        // every module onboard, but only when there is at least one module.
        var allOnboard = sticksN > 0 && (rawSoldered || nonRemovable);
        // Once allOnboard holds, every module counts as onboard. Otherwise each module is tested
        // on its WMI FormFactor and memory type, with zeros for the raw arguments.
        bool IsOnboard(WmiObj m) => allOnboard || RamSlotMath.IsOnboardDevice((int)m.L("FormFactor"), (int)m.L("SMBIOSMemoryType"), 0, 0);
        var onboard = sticks.Where(IsOnboard).ToList();
        long onboardBytes = onboard.Sum(m => m.L("Capacity"));
        string onboardType = "";
        if (onboard.Count > 0)
        {
            // Only the first onboard module supplies the type name.
            onboardType = RamTypeName(onboard[0]);
            // Example: WMI reports "DDR5" but SMBIOS labels "LPDDR5", so the LPDDR label wins.
            if (!onboardType.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase) && Slabel.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase)) onboardType = Slabel;
            // An unresolved "RAM" takes the SMBIOS label even when that label is empty.
            if (onboardType == "RAM") onboardType = Slabel;
        }
        var onboardLine = RamOnboardLine(onboardBytes, onboardType);
        // RAM configuration row: the onboard part with its bus speed, then each removable group
        string cfg;
        if (sticksN == 0) cfg = "Không xác định"; else {
            var cfgParts = new System.Collections.Generic.List<string>();
            // The onboard part's bus speed comes from its first module, preferring the configured
            // speed over the rated one.
            if (onboard.Count > 0) { var on = onboard[0]; var spLine = on.L("ConfiguredClockSpeed") > 0 ? on.L("ConfiguredClockSpeed") : on.L("Speed"); cfgParts.Add(onboardLine + (spLine > 0 ? $" - bus {spLine} MT/s" : "")); }
            // A group is judged onboard or removable by its first module only.
            cfgParts.AddRange(groups.Where(g => !IsOnboard(g.First)).Select(RamGroupLine));
            // Example: an onboard part and one removable group join as "<onboard line> - bus 4800
            // MT/s   +   1 × 16 GB ...".
            cfg = string.Join("   +   ", cfgParts);
        }
        Put("ram", "Tổng quan bộ nhớ", "ram", "Cấu hình RAM", cfg, hi: true, src: "SMBIOS Type 17 (Win32_PhysicalMemory)");
        // Physical slot count (Win32_PhysicalMemoryArray.MemoryDevices of the system-memory arrays, summed across arrays)
        var arrays = Wmi.Query("Win32_PhysicalMemoryArray", "root\\cimv2", null, "RAM", "*", false, 30).Where(a => a.L("Use") == 3).ToList();
        // Example: two system-memory arrays declaring 2 devices each give slots 4.
        long slots = arrays.Sum(a => a.L("MemoryDevices"));
        int nOnboard = onboard.Count;
        // soldered means every counted module was judged onboard, and it is false when there are
        // no modules.
        bool soldered = sticksN > 0 && nOnboard == sticksN;
        PutRamSlotSummary("Tổng quan bộ nhớ", slots, arrays.Count, sticksN, soldered, nOnboard, onboardLine);
        // Mounting type from FormFactor (SMBIOS Type 17): SODIMM/DIMM = removable, onboard = soldered
        var removableN = sticks.Count(z => !IsOnboard(z));
        string formCaption;
        // nOnboard plus removableN always equals sticksN, so the final else branch is reached only
        // when no module was found.
        if (sticksN > 0 && nOnboard == sticksN)
            formCaption = "Hàn chết bo mạch (Onboard / LPDDR - Không nâng cấp được)";
        else if (sticksN > 0 && removableN == sticksN)
            formCaption = sticks.All(m => m.L("FormFactor") == 12) ? "Cắm rời (SODIMM - Nâng cấp được)" : "Cắm rời (DIMM - Nâng cấp được)";
        else if (nOnboard > 0 && removableN > 0) formCaption = "Hỗn hợp (một phần Onboard hàn chết, một phần cắm rời SODIMM/DIMM)";
        else formCaption = "Không xác định (BIOS không khai báo FormFactor)";
        Put("ram", "Tổng quan bộ nhớ", "ram", "Kiểu cắm / Khả năng nâng cấp", formCaption, hi: true, src: "SMBIOS Type 17 (Win32_PhysicalMemory) FormFactor");
        PutRamUpgradeLink("ram", "Tổng quan bộ nhớ");

        // Channel count (from sticks' DeviceLocator / BankLabel) - derived from SMBIOS labels, Windows never reports a memory controller's channel
        var dev = RamChannelLabels(sticks);
        // RamChannelLabels derives channels from the modules' locator labels. A null or empty
        // result falls back to an N/A row with a Google search button.
        if (dev != null && dev.Count > 0) Put("ram", "Tổng quan bộ nhớ", "ram", "Kênh bộ nhớ (theo nhãn SMBIOS)", $"{dev.Count} kênh có RAM: {string.Join(", ", dev)}", hi: true, src: "SMBIOS Type 17 (Win32_PhysicalMemory) DeviceLocator / BankLabel");
        else
        {
            Put("ram", "Tổng quan bộ nhớ", "ram", "Kênh bộ nhớ (theo nhãn SMBIOS)", "N/A - BIOS không ghi nhãn kênh (Channel) cho khe RAM; Windows không công bố chế độ Single/Dual-channel - xem CPU-Z (tab Memory) hoặc HWiNFO", link: false, src: "SMBIOS Type 17 (Win32_PhysicalMemory)");
            // The search query is built from _model and trimmed, so an empty model still leaves
            // the fixed search words.
            AttachGoogleButton("ram", "Kênh bộ nhớ (theo nhãn SMBIOS)", GoogleUrl((_model + " memory channel dual channel specifications").Trim()), "Tra cứu trên Google để đối chiếu thông số chuẩn");
        }
        // Intel ARK + AMD Product Specs (CpuOfficialDb) - memory types, max memory, channel count, bandwidth of the CPU's official configuration
        var cpuSpec = _cpus.Count > 0 ? CpuOfficialDb.Find(_cpus[0].S("Name")) : null;
        // An empty CPU name is passed to GoogleSpecUrl when no CPU object exists.
        var cpuSpecUrl = GoogleSpecUrl(_cpus.Count > 0 ? _cpus[0].S("Name") : "");
        var limitParts = new System.Collections.Generic.List<string>();
        // Entries flagged by IsAi are skipped for MaxMemGB and MemTypes. Memory types are inserted
        // first, giving e.g. "<types>  ·  tối đa 64 GB  ·  2 kênh  ·  <bandwidth> GB/s".
        if (cpuSpec is not null)
        {
            if (!cpuSpec.IsAi("MaxMemGB") && cpuSpec.Int("MaxMemGB") is int mg) limitParts.Add("tối đa " + mg + " GB");
            if (cpuSpec.Int("MemChannels") is int ch) limitParts.Add(ch + " kênh");
            if (cpuSpec.Dbl("MemBwGBs") is double bw) limitParts.Add(bw.ToString("0.##", Inv) + " GB/s");
            if (!cpuSpec.IsAi("MemTypes") && !string.IsNullOrWhiteSpace(cpuSpec["MemTypes"])) limitParts.Insert(0, cpuSpec["MemTypes"].Trim());
        }
        // A non-empty list implies cpuSpec was found, so its SourceLabel is read only in that
        // branch.
        if (limitParts.Count > 0)
            Put("ram", "Tổng quan bộ nhớ", "ram", "Giới hạn bộ nhớ của CPU (theo hãng)", string.Join("  ·  ", limitParts), src: cpuSpec.SourceLabel);
        else
            Put("ram", "Tổng quan bộ nhớ", "ram", "Giới hạn bộ nhớ của CPU (theo hãng)", "N/A - CPU không có trong dữ liệu Intel ARK / AMD Product Specs", src: cpuSpec != null ? cpuSpec.SourceLabel : "CSDL CpuSpecs (Intel ARK + AMD)");
        // The search button is attached whichever row was written above.
        AttachGoogleButton("ram", "Giới hạn bộ nhớ của CPU (theo hãng)", cpuSpecUrl, "Tra cứu trên Google để đối chiếu thông số chuẩn");

        // Virtual memory (pagefile) - from OperatingSystem.TotalVirtualMemorySize (physical + pagefile)
        Put("ram", "Tổng quan bộ nhớ", "ram", "Bộ nhớ ảo tối đa (RAM + Page file)", RamKbToGb(os?.D("TotalVirtualMemorySize")));

        // SPD info (LibreHardwareMonitor SPD sensors) in the summary section.
        // Live: the text refreshes, so timings fill in once SPD reading completes
        (_cur ?? _out).Add(new InfoRow { Page = "ram", Section = "Tổng quan bộ nhớ", Icon = "ram", Field = "Timing (CL-tRCD-tRP-tRAS) theo chip SPD", Value = SpdRowText(null, 0), Source = "Chip SPD trên thanh RAM (SMBus) - LibreHardwareMonitor / RAMSPDToolkit", Live = () => SpdRowText(null, 0) });
        // Put writes to the same _cur ?? _out list, so indexes taken from sectionRows mark exactly
        // the rows each module adds.
        var sectionRows = _cur ?? _out;
        var modules = new System.Collections.Generic.List<RamModuleInfo>();
        int idx = 0;
        foreach (var m in sticks)
        {
            idx++;
            var vendor = RamVendor(m);
            // A vendor text starting with the "unknown (code" prefix reports the raw Manufacturer
            // value as a missing mapping.
            if (vendor.StartsWith("Không xác định (mã", StringComparison.Ordinal))
                AppTelemetryService.ReportMissing("ram", (m.S("Manufacturer") ?? "").Trim());
            // Short vendor name: drop everything after a run of two or more spaces
            var vendorShort = Regex.Replace(vendor, @"\s{2,}.*", "");
            // The part number feeds the name row, the search link and the SPD matching below.
            var pn = m.S("PartNumber");
            var typeName = RamTypeName(m);
            long spd = m.L("Speed"), run = m.L("ConfiguredClockSpeed"), cap = m.L("Capacity");
            var locator = RamLocator(m);
            var sec = $"Thanh RAM #{idx}  -  {vendorShort}  -  {locator}";
            // Start index of this module's rows, used afterwards to copy its row range into
            // RamModuleInfo.
            int modRow0 = sectionRows.Count;
            Put("ram", sec, "ram", "Tên RAM", $"{vendorShort} {GB0(cap)} {MeasuredText.RamTypeSpeed(typeName, spd)}" + (pn.Length > 0 ? "   (" + pn + ")" : ""), link: true, hi: true);
            // The same url is stored in the module summary, or stays empty when there is no part
            // number.
            var url = pn.Length > 0 ? SpecSearch.Ram(pn) : "";
            if (pn.Length > 0) AttachGoogleButton("ram", "Tên RAM", url, "Tra cứu trên Google để đối chiếu thông số chuẩn");
            // The full vendor text gets its own row only when trimming it to the short name
            // removed something.
            if (!string.Equals(vendor.Trim(), vendorShort.Trim(), StringComparison.Ordinal)) Put("ram", sec, "ram", "Hãng sản xuất", vendor, hi: true);
            {
                // Timing and identity from the SPD chip, matched per module by part number or ordinal (SpdTimings.Match)
                string? pnc = pn; int ord = idx;
                // ord is copied from idx because idx is a single variable shared across
                // iterations; without the copy every Live lambda would read the final count.
                sectionRows.Add(new InfoRow { Page = "ram", Section = sec, Icon = "ram", Field = "Timing đọc từ chip SPD", Value = SpdRowText(pnc, ord), Source = "Chip SPD trên thanh RAM (SMBus) - LibreHardwareMonitor / RAMSPDToolkit", Live = () => SpdRowText(pnc, ord) });
                sectionRows.Add(new InfoRow { Page = "ram", Section = sec, Icon = "ram", Field = "Hãng / Part Number theo chip SPD", Value = SpdIdText(pnc, ord), Source = "Chip SPD trên thanh RAM (SMBus) - LibreHardwareMonitor / RAMSPDToolkit", Live = () => SpdIdText(pnc, ord) });
            }
            Put("ram", sec, "ram", "Kiểu / dạng chân", RamFormFactor(m));
            // Bus: declared data transfer rate (MT/s) vs actual clock (MHz, = MT/s / 2 for DDR)
            long busMts = run > 0 ? run : spd;
            // Example: 3200 MT/s shows a real clock of 1,600 MHz, since MT/s / 2 = MHz for DDR.
            var busText = $"{busMts} MT/s   (xung thật {N0(busMts / 2.0)} MHz, DDR: MT/s = MHz x 2)";
            // Example: Speed 3200 and configured 2666 append the rated 3200 with a running-lower
            // note; equal values append nothing.
            if (spd > 0 && run > 0 && run != spd) busText += $"   -   danh định {spd} MT/s" + (run < spd ? " (đang chạy thấp hơn)" : "");
            // The row is skipped when neither speed is known.
            if (busMts > 0) Put("ram", sec, "ram", "Bus (tốc độ)", busText);
            long dataW = m.L("DataWidth"), totalW = m.L("TotalWidth");
            // Example: DataWidth 64 and TotalWidth 72 show "64 bit (tổng 72 bit) - có ECC".
            if (dataW > 0) Put("ram", sec, "ram", "Độ rộng dữ liệu", $"{dataW} bit (tổng {totalW} bit)" + (totalW > dataW ? " - có ECC" : ""));
            // The low four bits of Attributes hold the rank count; 0 means not given and writes no
            // row.
            long rank = m.L("Attributes") & 0xF;
            if (rank > 0) Put("ram", sec, "ram", "Số Rank", rank.ToString());
            long vCfg = m.L("ConfiguredVoltage"), vMin = m.L("MinVoltage"), vMax = m.L("MaxVoltage");
            string voltage = "";
            if (vCfg > 0 || vMin > 0 || vMax > 0)
            {
                // Example: 1200 mV formats as "1.2 V (1200 mV)".
                voltage = vCfg > 0 ? (vCfg / 1000.0).ToString("0.0##", Inv) + " V" : "";
                var volt = vCfg > 0 ? $"{voltage} ({vCfg} mV)" : "";
                // Min/max are appended only when at least one is known and either differs from the
                // configured voltage.
                if ((vMin > 0 || vMax > 0) && (vMin != vCfg || vMax != vCfg)) volt += (volt.Length > 0 ? "   -   " : "") + $"min / max {vMin} / {vMax} mV";
                Put("ram", sec, "ram", "Điện áp", volt);
            }
            var td = RamTypeDetail(m.L("TypeDetail"));
            if (td.Length > 0) Put("ram", sec, "ram", "Registered / Unbuffered (SMBIOS TypeDetail)", td);
            Put("ram", sec, "ram", "Số Serial", m.S("SerialNumber"));
            // Blank DeviceLocator or BankLabel values are dropped before joining, so a lone value
            // has no separator.
            Put("ram", sec, "ram", "Khe cắm / Bank", string.Join("   /   ", new[] { m.S("DeviceLocator"), m.S("BankLabel") }.Where(z => !string.IsNullOrWhiteSpace(z))));
            // Module summary: captured after the module's rows are written (range = rows of this module only)
            modules.Add(new RamModuleInfo
            {
                Index = idx, Locator = locator, CapacityText = GB0(cap), Type = typeName,
                SpeedMts = spd, RunMts = busMts, Vendor = vendorShort, PartNumber = pn,
                Form = RamFormFactor(m), Voltage = voltage,
                Rank = rank > 0 ? (int)rank : 0,
                Ecc = totalW > dataW && dataW > 0, Onboard = IsOnboard(m),
                GoogleUrl = url, Section = sec,
                Rows = sectionRows.GetRange(modRow0, sectionRows.Count - modRow0)
            });
        }
        RamModules = modules;
        // -1 marks an unknown or contradictory slot count, when no array was found or slots is
        // below the module count.
        RamSlotsTotal = arrays.Count > 0 && slots >= sticksN ? (int)slots : -1;
        RamSoldered = soldered;
        RamOnboardBytes = onboardBytes;
        RamOnboardType = onboardType ?? "";
    }

    // SPD identity with the same live-wait text as the SPD timing row: while the sensor worker
    // is still starting, a reading message is shown instead of a false "not readable" N/A.
    static string SpdIdText(string? pn, int ordinal)
    {
        // An exception from matching is logged and treated as no match.
        SpdModule? sp = null;
        try { sp = SpdTimings.Match(App.Sensors?.SpdModules ?? Array.Empty<SpdModule>(), pn, ordinal); } catch (Exception ex) { Diag.Silent("Collector.Catch", ex); }
        // The identity is shown when the matched SPD module has either a manufacturer or a part
        // number, followed by its SPD slot index.
        if (sp is not null && (sp.Manufacturer.Length > 0 || sp.PartNumber.Length > 0))
            return (sp.Manufacturer + "   " + sp.PartNumber).Trim() + "   (khe SPD #" + sp.Index + ")";
        // For 20,000 ms after SpdStartMs, while sensors are started, a reading message replaces
        // the N/A text. Live rows re-evaluate this text, so the message clears once data arrives.
        return App.Sensors?.IsStarted == true && Environment.TickCount64 - SpdStartMs < 20000
            ? "Đang đọc chip SPD..."
            : "N/A - không đọc được chip SPD";
    }

    // SPD timing row over the live modules: per-module timings by part number / ordinal
    // (SpdTimings.Match/Summary); pn == null = whole-system summary (distinct list).
    static string SpdRowText(string? pn, int ordinal)
    {
        SpdModule[] mods;
        // A failure reading the sensor list is treated as no modules.
        try { mods = App.Sensors?.SpdModules ?? Array.Empty<SpdModule>(); }
        catch (System.Exception) { mods = Array.Empty<SpdModule>(); }
        // With pn null the whole-system text lists each distinct non-empty summary in SPD index
        // order, joined by " | ". When there are no modules it falls through to the wait or N/A
        // text.
        if (pn is null && mods.Length > 0)
        {
            var s = mods.OrderBy(x => x.Index).Select(x => SpdTimings.Summary(x)).Where(x => x.Length > 0).Distinct().ToList();
            if (s.Count > 0) return string.Join("   |   ", s);
        }
        else if (pn is not null)
        {
            var mod = SpdTimings.Match(mods, pn, ordinal);
            var tim = SpdTimings.Summary(mod);
            // The module's temperature is appended only when the sensor supplies one.
            if (tim.Length > 0) return tim + (mod.TemperatureC is not null ? "   ·   " + mod.TemperatureC.Value.ToString("0.0", Inv) + " °C" : "");
        }
        return App.Sensors?.IsStarted == true && Environment.TickCount64 - SpdStartMs < 20000
            ? "Đang đọc chip SPD..."
            : "N/A - không đọc được chip SPD (RAM hàn trên bo LPDDR không có SPD qua SMBus, BIOS khóa SMBus, hoặc thiếu driver PawnIO / chưa chạy quyền Admin)";
    }
    /// <summary>
    /// Exposes the live _out list itself, so rows added later by FinishRest appear in it.
    /// </summary>
    public List<InfoRow> Rows => _out;
    static string N0(double x) => x.ToString("N0", Inv);
    static string N1(double x) => x.ToString("N1", Inv);
    /// <summary>
    /// Uses 2^30 bytes per GB. Example: 17179869184 gives "16 GB". Values of 0 or below give "",
    /// which makes Put skip the row.
    /// </summary>
    static string GB0(long b) => b <= 0 ? "" : N0(b / 1073741824.0) + " GB";

    /// <summary>
    /// Same as GB0 with one decimal, e.g. 1610612736 gives "1.5 GB".
    /// </summary>
    static string GB1(long b) => b <= 0 ? "" : N1(b / 1073741824.0) + " GB";

    /// <summary>
    /// A null URL from SpecSearch becomes an empty string.
    /// </summary>
    static string GoogleUrl(string q) => SpecSearch.Url(q, true) ?? "";

    static string Sx(WmiObj? o, string n) => o?.S(n) ?? "";

    // highlight/sn/linkUrl/item are the names some callers use for hi/src/url/src; warn and alert
    // also highlight; sum also shows the row on the summary page.
    private void Put(string page, string section, string icon, string field, string value, bool link = false,
        bool hi = false, string url = "", string? src = null, bool highlight = false, string? sn = null,
        string? linkUrl = null, bool warn = false, bool sum = false, string? item = null, bool alert = false)
    {
        // Merges the alias parameters: highlight, warn and alert turn on hi; src falls back to sn,
        // then item; a given linkUrl replaces url.
        hi |= highlight || warn || alert; src ??= sn ?? item; if (linkUrl is not null) url = linkUrl;
        // The summary-page copy is written before this row, and that recursive call applies its
        // own empty-value check.
        if (sum && page != "sum") Put("sum", section, icon, field, value, link, hi, url, src);
        value = (value ?? "").Trim();
        // Empty or whitespace values produce no row, so callers can pass optional data without
        // checking it.
        if (value.Length == 0) return;
        (_cur ?? _out).Add(new InfoRow { Page = page, Section = section, Icon = icon, Field = field, Value = value,
            IsLink = link, IsHighlight = hi, Url = (url ?? "").Trim(), Source = src });
    }

    /// <summary>
    /// Writes the same row to several pages.
    /// </summary>
    private void Put(string[] pages, string section, string icon, string field, string value, bool link = false,
        bool hi = false, string url = "", string? src = null, bool highlight = false, string? sn = null,
        string? linkUrl = null, bool warn = false, bool sum = false)
    {
        // "sum" is appended only if missing. The per-page calls pass sum as false, so no page gets
        // a second summary copy.
        if (sum && Array.IndexOf(pages, "sum") < 0) pages = pages.Append("sum").ToArray();
        foreach (var p in pages) Put(p, section, icon, field, value, link, hi, url, src, highlight, sn, linkUrl, warn);
    }

    private void Safe(string name, Action a)
    {
        // Exceptions are logged and not rethrown, so one failing step does not stop the steps
        // after it.
        try { a(); } catch (Exception ex) { Diag.Log("Collector", "Error", $"Mục '{name}' lỗi: {Diag.Reason(ex)}", ex); }
    }

    private long VramOf(WmiObj v)
    {
        long mem = v.L("AdapterRAM");
        // A positive registry value found under the adapter's Name replaces AdapterRAM; otherwise
        // the WMI value stands.
        if (_vramReg.TryGetValue(v.S("Name"), out var qw) && qw > 0) mem = qw; // WMI AdapterRAM saturates at 4095 MB - real value comes off the driver registry
        return mem;
    }

    static string GpuKind(string nm)
    {
        // Integrated patterns are tested first. Example: "AMD Radeon(TM) Graphics" ends in
        // Graphics and is integrated, while "Intel(R) Arc(TM) A770 Graphics" misses the first
        // pattern and matches the discrete one. Names matching neither return "".
        if (Regex.IsMatch(nm, @"(?i)UHD|Iris|Vega\s*\d\b|Radeon(\(TM\))?\s*(\d{3,4}M\s+)?Graphics\s*$|HD Graphics|Arc(\(TM\))?\s*(Pro\s*)?Graphics\s*$"))
            return "Đồ họa tích hợp (onboard)";
        if (Regex.IsMatch(nm, @"(?i)GeForce|Quadro|RTX|GTX|Radeon RX|Radeon Pro|Arc(\(TM\))?\s*(Pro\s*)?[AB]\d{2,3}"))
            return "Card đồ họa rời";
        return "";
    }

    public static List<InfoRow> Collect(Action<int, int>? onProgress = null)
    {
        // A failure anywhere in Run is logged and the rows gathered so far are still returned.
        var c = new Collector { _onProgress = onProgress };
        try { c.Run(); }
        catch (Exception ex) { Diag.Log("Collector", "Error", "Lỗi tổng: " + Diag.Reason(ex), ex); }
        return c._out;
    }

    // Partial load: gather the cross-cutting basics needed for any page, then the named sections only.
    public static List<InfoRow> CollectSections(params string[] names)
    {
        // Runs without a progress callback; section names must match Sections() names exactly.
        var c = new Collector();
        try
        {
            c.GatherBase();
            c.RunSections(c.Sections().Where(s => names.Contains(s.Name)).ToArray());
        }
        catch (Exception ex) { Diag.Log("Collector", "Warn", "Thu thập một phần lỗi: " + Diag.Reason(ex), ex); }
        return c._out;
    }

    // Phase 1: basics plus the foreground sections; FinishRest runs the rest into the same rows.
    public static Collector Begin(Action<int, int>? onProgress = null)
    {
        // Unlike Collect, exceptions here are not caught and reach the caller.
        var c = new Collector { _onProgress = onProgress };
        c.GatherBase();
        c.RunSections(c.Sections().Where(s => ForegroundSections.Contains(s.Name)).ToArray());
        return c;
    }

    // Phase 2: run the remaining sections into the SAME live Rows collection. onSection lets the
    // host add each finished section's cards so they merge in as they compute instead of all at once.
    public List<InfoRow> FinishRest(Action<string>? onSection = null)
    {
        // Runs exactly the sections Begin skipped, then fills N/A cells from the web under Safe so
        // that step cannot throw, then publishes _qs.
        RunSections(Sections().Where(s => !ForegroundSections.Contains(s.Name)).ToArray(), onSection);
        Safe("Ô N/A -> web", FillNaFromWeb);
        LastQuickSpecs = _qs;
        return _out;
    }

}
