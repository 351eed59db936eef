/*
 * Collects the machine's hardware details as rows. Run first fires the shared WMI queries and the
 * registry VRAM read in parallel and stores the results in instance fields that every section
 * method reads. It then runs each section on up to six parallel workers, each with its own row
 * buffer, and appends the buffers to _out in the declared section order. After every section
 * finishes, empty cells are filled from the web and the quick-spec summary is published. Summary
 * and Board are two of those sections and turn the shared fields into rows through Put.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

/// <summary>Trình thu thập toàn bộ phần cứng: truy vấn nền, rồi chạy song song từng phần
/// và ghép kết quả theo đúng thứ tự các phần.</summary>
public sealed partial class Collector
{
    /// <summary>Báo tiến trình thu thập (số phần đã xong / tổng số phần).</summary>
    private void Report(int done, int total)
    {
        // The callback is guarded because Report is called from a finally block inside
        // Parallel.ForEach, where a throwing UI handler would otherwise escape the worker loop;
        // here it is only logged.
        try
        {
            _onProgress?.Invoke(done, total);
        }
        catch (Exception e)
        {
            Diag.Log("Collector", "Warn", "Báo tiến trình lỗi: " + e.Message, e);
        }
    }

    // =============================================================
    //  MainCollect – thu thập toàn bộ → danh sách [Group, Section, Name, Value]
    // =============================================================
    private void Run()
    {
        // GatherBase must finish first: every section reads the fields it fills, such as _cs,
        // _cpus and _gpus.
        GatherBase();
        RunSections(Sections());
        // The web fill goes through Safe with its own label, like each section.
        Safe("Ô N/A -> web", FillNaFromWeb); // sau KHI mọi phần song song đã xong
        // LastQuickSpecs is assigned last, so readers see the base fields from GatherBase together
        // with whatever the web fill added.
        LastQuickSpecs = _qs;
    }

    /// <summary>Tên các phần không thuộc ForegroundSections, phần chạy ngầm (Background) đứng trước.</summary>
    public static string[] BackgroundSectionNames =>
        new Collector().Sections().Where(s => !ForegroundSections.Contains(s.Name))
            .OrderByDescending(s => s.Background).Select(s => s.Name).ToArray();

    /// <summary>
    /// Array order is the output order of the sections. The Background flag only changes
    /// scheduling. A new array bound to this instance's methods is built on each call.
    /// </summary>
    private (string Name, Action Run, bool Background)[] Sections() => new (string Name, Action Run, bool Background)[]
    {
        ("Tổng quan", Summary, false), ("CPU", Cpu, false), ("RAM", Ram, false), ("Bo mạch/BIOS/GPU", Board, false),
        ("Hệ điều hành", OsInfo, true), ("Màn hình", Display, false), ("Loa & Micro", Multimedia, false), ("Ổ cứng", Storage, false),
        ("Thiết bị nhập", InputDevices, false),
        ("Mạng", Network, true), ("Cổng cắm & Ngoại vi", Peripherals, true), ("Pin", Battery, true),
        ("Chi tiết BIOS", Dmi, false), ("AI & NPU", CollectAi, false),
    };

    private void RunSections((string Name, Action Run, bool Background)[] secs, Action<string> onSection = null)
    {
        // With no sections nothing runs and no progress is reported.
        if (secs.Length == 0) return;
        Report(0, secs.Length);
        // There is one slot per section index, so no two workers ever share a list.
        var bufs = new List<InfoRow>[secs.Length];
        // Indices are sorted by Background descending, and the sort is stable. For this table the
        // dispatch order is 4, 9, 10, 11, then 0, 1, 2, 3, 5, and so on. NoBuffering makes each
        // worker take one index at a time, so that order is kept.
        Parallel.ForEach(Partitioner.Create(Enumerable.Range(0, secs.Length).OrderByDescending(i => secs[i].Background).ToArray(),
            EnumerablePartitionerOptions.NoBuffering), new ParallelOptions { MaxDegreeOfParallelism = 6 }, i =>
            {
                // onSection để App biết đang chạy TỚI phần nào.
                try { onSection?.Invoke(secs[i].Name); } catch (Exception cb) { Diag.Silent("Collector.onSection", cb); }
                // A fresh buffer is created per section. _cur points at it only while this section
                // runs.
                var buf = new List<InfoRow>();
                _cur = buf;
                // The finally below still clears _cur, stores the buffer and reports progress even
                // if the section throws.
                try { Safe(secs[i].Name, secs[i].Run); }
                finally
                {
                    _cur = null;
                    bufs[i] = buf;
                    // Interlocked is needed because workers finish concurrently. _sectionsDone is
                    // not reset in this method.
                    Report(Interlocked.Increment(ref _sectionsDone), secs.Length);
                }
            });
        // Giữ đúng thứ tự nguồn — MarkSection/báo cáo phụ thuộc nó.
        foreach (var b in bufs)
            if (b != null) _out.AddRange(b);
    }

    /// <summary>Các truy vấn WMI nền và đọc VRAM từ registry, chạy song song trước khi các phần bắt đầu.</summary>
    private void GatherBase()
    {
        // All twelve tasks start at once and none depends on another.
        var t0 = Task.Run(() => Wmi.First("Win32_ComputerSystem", "root\\cimv2", null, "Hệ thống", "*"));
        var t1 = Task.Run(() => Wmi.First("Win32_ComputerSystemProduct", "root\\cimv2", null, "Hệ thống", "*"));
        var t2 = Task.Run(() => Wmi.First("Win32_BIOS", "root\\cimv2", null, "Hệ thống", "*"));
        var t3 = Task.Run(() => Wmi.First("Win32_SystemEnclosure", "root\\cimv2", null, "Hệ thống", "*"));
        var t4 = Task.Run(() => Wmi.First("Win32_BaseBoard", "root\\cimv2", null, "Hệ thống", "*"));
        var t5 = Task.Run(() => Wmi.First("Win32_OperatingSystem", "root\\cimv2", null, "Hệ thống", "*"));
        var t6 = Task.Run(() => Wmi.Query("Win32_Processor", "root\\cimv2", null, "CPU", "*", false, 30));
        var t7 = Task.Run(() => Wmi.Query("Win32_PhysicalMemory", "root\\cimv2", null, "RAM", "*", false, 30));
        var t8 = Task.Run(() => Wmi.First("Win32_PhysicalMemoryArray", "root\\cimv2", null, "RAM", "*"));
        var t9 = Task.Run(() => Wmi.Query("Win32_VideoController", "root\\cimv2", null, "GPU", "*", false, 30));
        var t10 = Task.Run(() => Wmi.Query("Win32_DiskDrive", "root\\cimv2", null, "Storage", "*", false, 30));
        var t11 = Task.Run(() => Safe("VRAM registry", LoadVramRegistry));

        // The results are read only after every task completes. A faulted task makes WaitAll throw
        // an AggregateException here.
        Task.WaitAll(t0, t1, t2, t3, t4, t5, t6, t7, t8, t9, t10, t11);
        _cs = t0.Result; _csp = t1.Result; _bios = t2.Result; _enc = t3.Result;
        _bb = t4.Result; _os = t5.Result;
        _cpus = t6.Result; _sticks = t7.Result; _arr = t8.Result;
        _gpus = t9.Result; _disks = t10.Result;

        // The service tag comes from the BIOS serial. It falls back to the enclosure serial when
        // the BIOS one is empty or contains O.E.M, Default or None (case-sensitive).
        _tag = Sx(_bios, "SerialNumber");
        if (_tag.Length == 0 || Regex.IsMatch(_tag, "O\\.E\\.M|Default|None")) _tag = Sx(_enc, "SerialNumber");
        _model = (Sx(_cs, "Manufacturer") + " " + Sx(_cs, "Model")).Trim();
        // Total RAM is the sum of stick capacities. If that is 0, it falls back to
        // TotalPhysicalMemory, or to 0 when there is no computer-system row.
        _totalRam = _sticks.Sum(s => s.L("Capacity"));
        if (_totalRam == 0) _totalRam = _cs?.L("TotalPhysicalMemory") ?? 0;
        // The type comes only from the first stick's SMBIOSMemoryType through MemType. It is empty
        // when there are no sticks or the code is not in the map.
        _firstType = _sticks.Count > 0 && MemType.TryGetValue((int)_sticks[0].L("SMBIOSMemoryType"), out var ft) ? ft : "";
        _cpuName = _cpus.Count > 0 ? _cpus[0].S("Name") : "";
        // Each chassis code is masked with 0x7F before lookup, so 138 becomes 10. Unmapped codes
        // are shown as numbers. The result is empty when there is no enclosure row or ChassisTypes
        // is not a ushort array.
        _chassis = _enc == null ? "" : string.Join(", ", (_enc.Raw("ChassisTypes") as ushort[] ?? Array.Empty<ushort>()).Select(c => c & 0x7F).Select(c => ChassisMap.TryGetValue(c, out var m) ? m : c.ToString()));
        // This runs here because it needs all the fields derived above.
        Safe("Tóm tắt cấu hình", FillQuickSpecBase);
    }

    /// <summary>Phần dữ liệu gốc (model → RAM → GPU → cảm ứng) của bảng tóm tắt cấu hình.</summary>
    private void FillQuickSpecBase()
    {
        _qs.ModelName = QuickSpecs.ModelName(Sx(_cs, "Manufacturer"), Sx(_cs, "Model"), Sx(_csp, "Version"));
        // This filter is stricter and case-insensitive. It adds "To be filled", "System Serial",
        // "Not Specified/Applicable", all-zero, N/A and blank values. When the tag matches,
        // ServiceTag is left unset.
        if (!Regex.IsMatch(_tag ?? "", @"(?i)O\.E\.M|Default|None|To be filled|System Serial|Not (Specified|Applicable)|^0+$|^N/A$|^\s*$"))
            _qs.ServiceTag = _tag;
        // Dividing by 2^30 converts bytes to GiB: 17179869184 becomes 16.
        if (_totalRam > 0) _qs.RamGB = Math.Round(_totalRam / 1.073741824e9);
        _qs.RamType = _firstType == "Unknown" ? "" : _firstType;
        // Each stick uses ConfiguredClockSpeed when positive, otherwise Speed. The maximum over
        // all sticks is kept, or 0 with no sticks. Values of 20000 or more are discarded below.
        long mts = _sticks.Select(m => m.L("ConfiguredClockSpeed") > 0 ? m.L("ConfiguredClockSpeed") : m.L("Speed")).DefaultIfEmpty(0).Max();
        if (mts > 0 && mts < 20000) _qs.RamMts = (int)mts;
        _qs.RamStickBytes = _sticks.Select(m => m.L("Capacity")).Where(c => c > 0).ToList();
        // This is true only when at least one stick exists and every stick passes RamIsOnboard.
        _qs.RamOnboard = _sticks.Count > 0 && _sticks.All(RamIsOnboard);
        // Empty and virtual GPU names are dropped. The stable sort puts entries whose Discrete is
        // false first, and discrete or undetermined ones after.
        _qs.Gpus = _gpus.Select(g => g.S("Name")).Where(n => n.Length > 0 && !QuickSpecs.IsVirtualGpu(n))
            .Select(n => new QuickGpu(QuickSpecs.CleanGpu(n), QuickSpecs.IsDiscreteGpu(n)))
            .OrderBy(g => g.Discrete != false ? 1 : 0).ToList();
        _qs.Touch = QuickSpecs.DetectTouch();
    }

    /// <summary>Ghi _vramReg: key = DriverDesc của mỗi subkey 0000,0001,… trong registry
    /// Display adapter, giá trị = HardwareInformation.qwMemorySize.</summary>
    private void LoadVramRegistry()
    {
        // If the adapter class key is missing, _vramReg stays as it was.
        using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (cls == null) return;
        // Only four-digit subkeys are adapter instances; other subkey names are skipped.
        foreach (var name in cls.GetSubKeyNames().Where(n => Regex.IsMatch(n, @"^\d{4}$")))
        {
            // Each subkey has its own try block, so one unreadable adapter is logged and the rest
            // are still read.
            try
            {
                using var sk = cls.OpenSubKey(name);
                if (!(sk?.GetValue("DriverDesc") is string desc)) continue;
                var v = sk.GetValue("HardwareInformation.qwMemorySize");
                if (v == null) continue;
                long bytes;
                // A QWORD is used as-is. A DWORD is widened as unsigned, so -1 becomes 4294967295.
                // A binary value of 8 or more bytes is read with BitConverter. Any other type is
                // skipped.
                if (v is long l) bytes = l;
                else if (v is int i) bytes = (uint)i;
                else if (v is byte[] b && b.Length >= 8) bytes = BitConverter.ToInt64(b, 0);
                else continue;
                // Non-positive sizes are ignored. A later subkey with the same DriverDesc
                // overwrites an earlier one.
                if (bytes > 0) _vramReg[desc] = bytes;
            }
            catch (Exception e) { Diag.Log("GPU", "Warn", $"Đọc VRAM registry {name} lỗi: {Diag.Reason(e)}", e); }
        }
    }

    // =============================================================
    //  Ghép nối
    // =============================================================
    private void Summary()
    {
        var cpu0 = _cpus.FirstOrDefault();
        // The row is fixed with an "ACPI " prefix before the WMI SystemType.
        Put("sum", "Máy tính", "pc", "Loại máy", "ACPI " + Sx(_cs, "SystemType"));
        Put("sum", "Máy tính", "os", "Hệ điều hành", $"{Sx(_os, "Caption")}  ({Sx(_os, "OSArchitecture")}, build {Sx(_os, "BuildNumber")})", true);
        Put("sum", "Máy tính", "pc", "Tên máy", Environment.MachineName);
        Put("sum", "Máy tính", "pc", "Tên người dùng", Environment.UserName);
        Put("sum", "Máy tính", "pc", "Domain / Workgroup", Sx(_cs, "Domain"));
        // This is the local time at the moment the section runs.
        Put("sum", "Máy tính", "pc", "Ngày / Giờ", DateTime.Now.ToString("yyyy-MM-dd / HH:mm"));
        Put("sum", "Máy tính", "info", "Service Tag (Số Serial)", _tag, false, true);
        // The same placeholder list as FillQuickSpecBase is used here, minus the blank-only
        // pattern.
        if (!Regex.IsMatch(_tag ?? "", @"(?i)O\.E\.M|Default|None|To be filled|System Serial|Not (Specified|Applicable)|^0+$|^N/A$"))
            Put("_meta", "Meta", "info", "ServiceTag", _tag); // ẩn: dành cho ô tra cứu bảo hành
        Put("sum", "Bo mạch chủ", "cpu", "Loại CPU", $"{_cpuName}   ({Sx(cpu0, "NumberOfCores")} nhân / {Sx(cpu0, "NumberOfLogicalProcessors")} luồng, cơ bản {Sx(cpu0, "MaxClockSpeed")} MHz)", true);
        Put("sum", "Bo mạch chủ", "board", "Tên bo mạch", $"{Sx(_bb, "Manufacturer")} {Sx(_bb, "Product")}   [{_model}]", true);
        Put("sum", "Bo mạch chủ", "ram", "Bộ nhớ hệ thống", $"{GB0(_totalRam)}   ({_firstType} SDRAM)   -   {_sticks.Count} thanh / {Sx(_arr, "MemoryDevices")} khe");
        // There is one row per stick group, labelled with RamLocatorList(g, 3). The vendor text is
        // cut at the first run of two or more spaces, so "Samsung  (x)" becomes "Samsung". Groups
        // with more than one stick get a "×N thanh" suffix.
        foreach (var g in RamGroups(_sticks))
            Put("sum", "Bo mạch chủ", "ram", $"{RamLocatorList(g, 3)}: {Regex.Replace(RamVendor(g.First), @"\s{2,}.*", "")} {g.First.S("PartNumber")}", DimmDesc(g.First) + (g.Count > 1 ? $"   ×{g.Count} thanh" : ""));
        // A missing date formats as empty parentheses in the BIOS row.
        var dBios = _bios?.Dt("ReleaseDate");
        Put("sum", "Bo mạch chủ", "board", "BIOS", $"{Sx(_bios, "Manufacturer")} {Sx(_bios, "SMBIOSBIOSVersion")}   ({dBios:dd/MM/yyyy})");
        foreach (var g in _gpus)
        {
            var extra = GpuKind(g.S("Name"));
            Put("sum", "Bo mạch chủ", "disp", "Card đồ họa", g.S("Name") + "   (" + GB0(VramOf(g)) + ")" + (extra.Length > 0 ? "   -   " + extra : ""), true);
        }
    }

    /// <summary>
    /// Builds the system, mainboard and BIOS rows and one section per video controller. NVIDIA
    /// details from nvidia-smi are used only for controllers that could be paired with an adapter.
    /// </summary>
    private void Board()
    {
        // find mainboard chipset
        var hwc = Wmi.First("Win32_PnPEntity", "root\\cimv2", "Name LIKE '%LPC%' OR Name LIKE '%eSPI%'", "Mainboard", "Name,DeviceID,PNPClass");
        Put("mb", "Hệ thống", "pc", "Hãng", Sx(_cs, "Manufacturer"));
        Put("mb", "Hệ thống", "pc", "Model", Sx(_cs, "Model"), true);
        Put("mb", "Hệ thống", "info", "Service Tag (Số Serial)", _tag, false, true);
        Put("mb", "Hệ thống", "cpu", "CPU", _cpuName);
        Put("mb", "Hệ thống", "ram", "Bộ nhớ RAM", GB0(_totalRam) + "   (" + _firstType + ")");
        Put("mb", "Hệ thống", "disp", "Card đồ họa", string.Join("   +   ", _gpus.Select(g => g.S("Name") + " (" + GB0(VramOf(g)) + ")")), true);
        Put("mb", "Hệ thống", "pc", "UUID", Sx(_csp, "UUID"));
        Put("mb", "Hệ thống", "pc", "Loại vỏ máy", _chassis);
        Put("mb", "Bo mạch chủ", "board", "Hãng", Sx(_bb, "Manufacturer"));
        Put("mb", "Bo mạch chủ", "board", "Model", Sx(_bb, "Product"), true);
        Put("mb", "Bo mạch chủ", "board", "Phiên bản", Sx(_bb, "Version"));
        Put("mb", "Bo mạch chủ", "board", "Số Serial", Sx(_bb, "SerialNumber"));
        if (hwc != null) Put("mb", "Bo mạch chủ", "board", "Chipset (LPC/eSPI)", hwc.S("Name"));
        // nvidia-smi is queried only when some controller's PNPDeviceID contains VEN_10DE;
        // otherwise the list is empty.
        var nv = _gpus.Any(g => Regex.IsMatch(g.S("PNPDeviceID"), "VEN_10DE")) ? NvidiaSmi.Query() : new List<NvGpuInfo>();
        // Pair each Win32_VideoController row to an unused nvidia-smi adapter by
        // device name (case-insensitive), fixing multi-GPU mismatch. Fallback to FirstOrDefault.
        var nvUsed = new HashSet<NvGpuInfo>();
        // The counter starts at 1 in _gpus order. Because the section title includes it, two cards
        // with the same name still get separate sections.
        int gi = 0;
        foreach (var g in _gpus)
        {
            gi++;
            var gsec = $"Card đồ họa #{gi}  -  {g.S("Name")}";
            // This match is case-sensitive and expects upper-case hex, unlike the SUBSYS match
            // below.
            var ven = Regex.Match(g.S("PNPDeviceID"), @"VEN_([0-9A-F]{4}).*DEV_([0-9A-F]{4})");
            var isNv = ven.Success && ven.Groups[1].Value == "10DE";
            NvGpuInfo nvg = null; // "theo driver NVIDIA" CHỈ khi ghép được một adapter nvidia-smi.
            if (isNv)
            {
                var targetName = g.S("Name");
                // With two identically named NVIDIA rows, the first takes the first matching
                // adapter and the second takes the next unused one. Once the adapters run out, nvg
                // stays null.
                var exactMatch = nv.FirstOrDefault(x => !nvUsed.Contains(x) && string.Equals(x.Name, targetName, StringComparison.OrdinalIgnoreCase));
                exactMatch = exactMatch ?? nv.FirstOrDefault(x => !nvUsed.Contains(x)); // Fallback to any unused
                nvg = exactMatch;
                if (nvg != null) nvUsed.Add(nvg);
            }
            Put("gpu", gsec, "gpu", "Tên card", g.S("Name"), true, true);
            Put("gpu", gsec, "gpu", "Loại card", GpuKind(g.S("Name")));
            var vram = GB0(VramOf(g));
            // The nvidia-smi size overrides the WMI one. 8192 MiB gives 8.0, which is within 0.1
            // of a whole number, so N0 is used. 7800 MiB gives about 7.62, so N1 is used.
            if (nvg != null && !double.IsNaN(nvg.VramMiB) && nvg.VramMiB > 0) { var vGb = nvg.VramMiB / 1024.0; vram = (Math.Abs(vGb - Math.Round(vGb)) < 0.1 ? N0(vGb) : N1(vGb)) + " GB"; }
            Put("gpu", gsec, "gpu", "Bộ nhớ video (VRAM)", vram);
            Put("gpu", gsec, "gpu", "Bộ xử lý video", g.S("VideoProcessor"));
            Put("gpu", gsec, "gpu", "Phiên bản driver", g.S("DriverVersion"));
            Put("gpu", gsec, "gpu", "Ngày driver", g.Dt("DriverDate")?.ToString("dd/MM/yyyy"));
            if (nvg != null)
            {
                // NaN or non-positive clocks produce no row.
                if (!double.IsNaN(nvg.MaxGraphicsMhz) && nvg.MaxGraphicsMhz > 0) Put("gpu", gsec, "clock", "Xung nhịp GPU tối đa (Boost)", FmtMhz(nvg.MaxGraphicsMhz) + "   -   theo driver NVIDIA", false, true);
                if (!double.IsNaN(nvg.MaxMemoryMhz) && nvg.MaxMemoryMhz > 0) Put("gpu", gsec, "clock", "Xung nhịp VRAM tối đa", FmtMhz(nvg.MaxMemoryMhz) + "   -   theo driver NVIDIA");
                // The PCIe row needs both generation and width.
                if (nvg.PcieGenMax != null && nvg.PcieWidthMax != null)
                    Put("gpu", gsec, "gpu", "Chuẩn PCIe tối đa", "PCIe Gen " + nvg.PcieGenMax + " x" + nvg.PcieWidthMax);
                Put("gpu", gsec, "gpu", "VBIOS", nvg.Vbios);
            }
            else Put("gpu", gsec, "clock", "Xung nhịp tối đa (Boost)", isNv ? "Không đọc được (chưa cài driver NVIDIA hoặc thiếu nvidia-smi) - bấm nút Google bên dưới để đối chiếu" : "Windows không công bố - bấm nút Google bên dưới để đối chiếu thông số chuẩn");
            if (ven.Success)
            {
                // An unknown vendor ID leaves vn null, which shows as empty parentheses.
                var venName = new Dictionary<string, string> { ["8086"] = "Intel", ["10DE"] = "NVIDIA", ["1002"] = "AMD/ATI", ["1414"] = "Microsoft" };
                venName.TryGetValue(ven.Groups[1].Value, out var vn);
                Put("gpu", gsec, "gpu", "Mã phần cứng (PCI ID)", $"VEN_{ven.Groups[1].Value} ({vn})   DEV_{ven.Groups[2].Value}");
            }
            var pnp = g.S("PNPDeviceID");
            // The subsystem ID is eight hex digits, matched in either case.
            var sub = Regex.Match(pnp, @"SUBSYS_([0-9A-F]{8})", RegexOptions.IgnoreCase);
            // pciDev holds the parsed vendor ID from Groups[1], so "10DE" gives 4318. It is 0 when
            // the VEN/DEV match failed.
            uint pciDev = ven.Success ? uint.Parse(ven.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : 0;
            var subText = sub.Success ? GpuBoardInfo.BoardPartnerText(uint.Parse(sub.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture), pciDev) : "";
            // The row is added only when BoardPartnerText returns some text.
            if (subText.Length > 0)
                Put("gpu", gsec, "gpu", "Hãng sản xuất card (Subsystem)", subText);
            // The VBIOS is read from the device's registry data only when no adapter was paired or
            // the paired one reported a blank VBIOS.
            if (nvg == null || string.IsNullOrWhiteSpace(nvg.Vbios))
            {
                var regVbios = GpuBoardInfo.ReadVbios(pnp);
                if (regVbios.Length > 0)
                    Put("gpu", gsec, "gpu", "VBIOS", regVbios);
            }
            // Each GPU section ends with a Google search button for that card's name.
            PutGoogleButton("gpu", gsec, "search", "Đối chiếu Boost Clock / TDP / VRAM", "", SpecSearch.Gpu(g.S("Name")), "Tra cứu trên Google để đối chiếu thông số chuẩn", "google.com");
        }
        // The BIOS rows are added after all GPU sections. A missing release date yields a null
        // value.
        var dBios = _bios?.Dt("ReleaseDate");
        Put("mb", "BIOS", "board", "Hãng BIOS", Sx(_bios, "Manufacturer"));
        Put("mb", "BIOS", "board", "Phiên bản BIOS", Sx(_bios, "SMBIOSBIOSVersion"));
        Put("mb", "BIOS", "board", "Ngày phát hành", dBios?.ToString("dd/MM/yyyy"));
        // SMBIOS major 3 and minor 4 give "3.4".
        Put("mb", "BIOS", "board", "Phiên bản SMBIOS", Sx(_bios, "SMBIOSMajorVersion") + "." + Sx(_bios, "SMBIOSMinorVersion"));
    }
}
