/*
 * Collects battery, power and storage data into InfoRow lists and holds the shared lookup tables
 * and regexes that the other parts of Collector use. Battery() merges values from several sources
 * in turn: the battery snapshot first, then the root\wmi battery classes, then a powercfg XML
 * report. It then emits static rows plus live rows whose callbacks re-read later snapshots.
 * CollectStorage reruns only the storage scan on a fresh Collector so its rows never land in the
 * main list. The nested Smbios class loads the raw firmware table once, from the firmware API or
 * else WMI, and splits it into records and their string sets.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

/// <summary>
/// Thu thập thông tin phần cứng qua WMI/SMBIOS thành các hàng InfoRow theo
/// trang và mục. Số được làm tròn tại đây rồi mới ghi vào Value.
/// </summary>
public sealed partial class Collector
{
    /// <summary>Nhận dạng controller và kênh RAM trong nhãn khe cắm.</summary>
    private static readonly System.Text.RegularExpressions.Regex RxRamChannel = new(
        @"(?:(?<![A-Z])(?:Controller|CTRL|MC|P)\s*(\d)\s*[-_ ]?\s*)?(?<![A-Z])CH(?:ANNEL)?\s*[-_ ]?\s*([A-H])(?![A-Z])",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Vị trí từng thanh RAM thực sự lắp (controller-channel-slot).</summary>
    public static IReadOnlyList<RamModuleInfo> RamModules { get; private set; } = [];

    /// <summary>Tổng số khe RAM của bo mạch (-1 = không đọc được ở mức firmware).</summary>
    public static int RamSlotsTotal { get; private set; } = -1;

    /// <summary>
    /// Starts as an empty string and can only be set from inside Collector, so readers should treat
    /// empty as not known.
    /// </summary>
    public static string RamOnboardType { get; private set; } = "";

    /// <summary>
    /// Captured once, when the type is first initialized, as milliseconds since system start;
    /// subtracting it from a later TickCount64 gives the time elapsed since then.
    /// </summary>
    private static readonly long SpdStartMs = Environment.TickCount64;
    /// <summary>
    /// Invariant culture for parsing report numbers and for fixed formats such as FmtPair, so
    /// results do not change with regional settings; displayed values use LanguageManager.Culture
    /// instead.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Starts as an empty instance rather than null, so callers can read it before any collection
    /// has run.
    /// </summary>
    public static QuickSpecInfo LastQuickSpecs { get; private set; } = new();

    /// <summary>
    /// Default row sink: the battery code adds to _cur when it is non-null and otherwise here, and
    /// CollectStorage returns this list to its caller.
    /// </summary>
    private readonly List<InfoRow> _out = new();
    private readonly QuickSpecInfo _qs = new();
    private readonly Dictionary<string, long> _vramReg = new();

    /// <summary>
    /// Each tuple pairs the labels of locally detected CPU rows with vendor-spec labels that
    /// describe the same fact; the third item is true for every group except the power-limit group.
    /// </summary>
    private static readonly (string[], string[], bool)[] CpuMergeGroups =
    [
        (["Tổng số lõi (nhân)", "Số P-core (lõi hiệu năng)", "Số E-core (lõi tiết kiệm điện)", "Kiểu nhân"], ["Số nhân (theo hãng)"], true),
        (["Tổng số luồng"], ["Số luồng (theo hãng)"], true),
        (["Xung nhịp cơ bản (Base)"], ["Xung cơ bản (Base)"], true),
        (["Xung nhịp tối đa (Turbo Boost)"], ["Xung tối đa (Max Turbo Frequency)", "Xung tối đa (Max. Boost Clock)"], true),
        (["Công suất mặc định (Default TDP)", "Giới hạn công suất tối đa (cTDP max)", "Công suất cơ bản (PL1 / Processor Base Power)", "Giới hạn công suất Turbo (PL2 / Max Turbo Power)"],
            ["Processor Base Power / TDP", "Maximum Turbo Power", "Default TDP", "AMD Configurable TDP (cTDP)"], false),
        (["Nhiệt độ tối đa (TjMax)"], ["T junction (TjMax)", "Max. Operating Temperature (Tjmax)"], true),
        (["Cache L1", "Cache L2", "Cache L3"], ["Cache", "Tổng cache L2", "Cache L1", "Cache L2", "Cache L3"], true),
        (["Dòng / Thế hệ"], ["Dòng sản phẩm", "Tên mã (Code Name)", "Tên sản phẩm (theo hãng)"], true),
        (["Phân khúc"], ["Phân khúc"], true),
        (["Socket"], ["Socket (theo hãng)"], true),
    ];

    /// <summary>
    /// CPU row labels that name the processor and its launch data; "Socket (theo hãng)" is also a
    /// vendor-side label in CpuMergeGroups.
    /// </summary>
    private static readonly HashSet<string> CpuIdentityFields = new()
    {
        "Tên đầy đủ", "Hãng sản xuất", "Dòng / Thế hệ", "Phân khúc", "Ngày ra mắt", "Tình trạng",
        "Tiến trình sản xuất (Lithography)", "Socket", "Socket (theo hãng)", "Thông số chính hãng"
    };

    /// <summary>
    /// Numeric memory-type codes mapped to names; codes that fall between the listed ones (for
    /// example 23 or 25) have no entry, so a lookup can miss.
    /// </summary>
    private static readonly Dictionary<int, string> MemType = new()
    {
        [0] = "Unknown", [20] = "DDR", [21] = "DDR2", [22] = "DDR2 FB-DIMM", [24] = "DDR3", [26] = "DDR4",
        [27] = "LPDDR", [28] = "LPDDR2", [29] = "LPDDR3", [30] = "LPDDR4", [34] = "DDR5", [35] = "LPDDR5"
    };

    /// <summary>
    /// Memory form-factor codes; 14, 21 and 22 are labelled as soldered to the board, and 0 means
    /// not known.
    /// </summary>
    private static readonly Dictionary<int, string> FormMap = new()
    {
        [8] = "DIMM", [12] = "SODIMM", [13] = "SRIMM", [14] = "SMD (hàn trên bo)", [21] = "BGA (hàn trên bo)",
        [22] = "FPBGA (hàn trên bo)", [23] = "LGA", [0] = "Không rõ"
    };

    /// <summary>
    /// Chassis codes 1–17, 23 and 30–32 only; any other code is absent from the map.
    /// </summary>
    private static readonly Dictionary<int, string> ChassisMap = new()
    {
        [1] = "Khác", [2] = "Không rõ", [3] = "Desktop", [4] = "Desktop mỏng", [5] = "Pizza Box", [6] = "Mini Tower",
        [7] = "Tower", [8] = "Portable", [9] = "Laptop", [10] = "Notebook", [11] = "Handheld", [12] = "Docking Station",
        [13] = "All in One", [14] = "Sub Notebook", [15] = "Space-saving", [16] = "Lunch Box", [17] = "Main Server Chassis",
        [23] = "Rack Mount", [30] = "Tablet", [31] = "Convertible", [32] = "Detachable"
    };

    /// <summary>
    /// Section names of the foreground group, in display order.
    /// </summary>
    public static readonly string[] ForegroundSections = ["Tổng quan", "CPU", "RAM", "Bo mạch/BIOS/GPU", "Chi tiết BIOS", "Pin"];

    /// <summary>
    /// Three-letter display manufacturer IDs mapped to readable names; several keys share a value
    /// (HPN and HWP both give HP, CMN and CMO both give Chi Mei / Innolux).
    /// </summary>
    private static readonly Dictionary<string, string> PanelMfg = new()
    {
        ["BOE"] = "BOE Technology", ["LGD"] = "LG Display", ["AUO"] = "AU Optronics", ["SHP"] = "Sharp",
        ["CMN"] = "Chi Mei / Innolux", ["CMO"] = "Chi Mei / Innolux", ["INX"] = "Innolux", ["SDC"] = "Samsung Display",
        ["CSO"] = "CSOT (TCL)", ["IVO"] = "InfoVision", ["HSD"] = "HannStar", ["PAN"] = "Panasonic", ["APP"] = "Apple",
        ["DEL"] = "Dell", ["SAM"] = "Samsung", ["LEN"] = "Lenovo", ["ACR"] = "Acer", ["AUS"] = "ASUS", ["HPN"] = "HP",
        ["HWP"] = "HP", ["GSM"] = "LG Electronics", ["VSC"] = "ViewSonic", ["BNQ"] = "BenQ", ["MSI"] = "MSI",
        ["AOC"] = "AOC", ["PHL"] = "Philips", ["NCP"] = "NEC"
    };

    /// <summary>
    /// Digit runs paired with the diagonal in inches they denote, for example "156" gives 15.6;
    /// kept as an ordered array, so any scan sees the pairs in this order.
    /// </summary>
    private static readonly (string, double)[] InchHints = [("156", 15.6), ("173", 17.3), ("140", 14d), ("160", 16d), ("133", 13.3)];

    /// <summary>
    /// Page keys compared ordinally, so a key must match in exact case to be found.
    /// </summary>
    private static readonly HashSet<string> NaPages = new(StringComparer.Ordinal) { "cpu", "gpu", "ram", "sto", "disp", "pwr", "mb", "ai" };

    /// <summary>
    /// Replaced as a whole list rather than edited; CollectStorage returns whatever this holds
    /// after its scan.
    /// </summary>
    public static IReadOnlyList<DiskDriveInfo> DiskDrives { get; private set; } = [];

    /// <summary>
    /// Matches text such as "Disk #1, Partition #0" and captures only the disk number (1 here); the
    /// partition number must be present but is not captured.
    /// </summary>
    private static readonly Regex RxPartOfDisk = new(@"Disk\s*#\s*(\d+)\s*,\s*Partition\s*#\s*\d+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the drive letter with its colon from text such as DeviceID="C:", giving "C:".
    /// </summary>
    private static readonly Regex RxLogicalLetter = new("DeviceID=\"([A-Za-z]:)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fills the pwr page and one summary row. Each value keeps the first source that supplies it,
    /// in this order: the snapshot, the root\wmi battery classes, then powercfg. Live rows read new
    /// snapshots later, while the BatteryScope built here supplies the collected values as
    /// fallbacks.
    /// </summary>
    private void Battery()
    {
        // Snapshot tức thời tái dùng lại — không dựng Win32_Battery / Portable
        // Battery mỗi 2 giây. Dung lượng thô, serial và UniqueID đọc từ
        // BatteryStaticData/BatteryFullChargedCapacity vì Win32_* tiêu chuẩn
        // thường không cung cấp.
        BatterySnapshot snap = BatteryService.Read(false);
        // Capacities are in mWh; zero or less means not known and triggers the fallbacks below.
        double des = snap.DesignedMWh, full = snap.FullChargedMWh;
        long cyc = snap.CycleCount;
        string name = snap.DeviceName, mfg = snap.Manufacturer, serial = snap.Serial, uid = snap.UniqueId, chem = snap.ChemistryText;
        string source = "";

        // Stays null when the snapshot already supplied all five values; the no-battery test below
        // treats null like an empty result.
        List<WmiObj>? statics = null;
        // One missing value is enough to run both root\wmi queries, even if only a name or serial
        // is absent.
        if (des <= 0 || full <= 0 || name.Length == 0 || mfg.Length == 0 || serial.Length == 0)
        {
            statics = Wmi.Query("BatteryStaticData", @"root\wmi", null, "Battery", "*", false);
            var bfcc = Wmi.Query("BatteryFullChargedCapacity", @"root\wmi", null, "Battery", "*", false);
            // Name, maker, serial and UniqueID come only from this first record, even when several
            // batteries are summed below.
            var first = statics.FirstOrDefault();

            // Đa pin (Dell/Alienware có 2 pin): cộng dồn mọi pin khớp instance
            // và bỏ qua pin không đủ dữ liệu — lấy mỗi pin một mức thì số liệu
            // lẫn hoàn toàn, % FCC/thiết kế bằng 0 dù có đủ dữ liệu.
            if (des <= 0 || full <= 0)
            {
                double sumDes = 0, sumFull = 0;
                for (int i = 0; i < statics.Count; i++)
                {
                    var s = statics[i];
                    string inst = s.S("InstanceName");
                    // Pairs by InstanceName first; if the name is empty or unmatched it falls back
                    // to the record at the same index, and a shorter capacity list yields null, so
                    // that battery counts as 0 and is skipped.
                    var f = bfcc.FirstOrDefault(x => inst.Length > 0 && x.S("InstanceName") == inst)
                            ?? (i < bfcc.Count ? bfcc[i] : null);
                    double d = s.D("DesignedCapacity"), fu = f?.D("FullChargedCapacity") ?? 0;
                    // A pack contributes only if both values lie in (0, 1,000,000]; e.g. packs of
                    // 45,000/40,000 and 52,000/50,000 sum to des 97,000 and full 90,000.
                    if (d > 0 && fu > 0 && d <= 1_000_000 && fu <= 1_000_000) { sumDes += d; sumFull += fu; }
                }
                // The sums replace the values only when both are positive, so a partial result
                // leaves des/full at or below zero for the powercfg step.
                if (sumDes > 0 && sumFull > 0) { des = sumDes; full = sumFull; }
            }
            if (name.Length == 0) name = Sx(first, "DeviceName");
            if (mfg.Length == 0) mfg = Sx(first, "ManufactureName");
            if (serial.Length == 0) serial = Sx(first, "SerialNumber");
            if (uid.Length == 0) uid = Sx(first, "UniqueID");

        }
        if (cyc <= 0)
        {
            // Takes the largest count over all batteries; DefaultIfEmpty(0) turns an empty query
            // into 0 instead of an exception from Max.
            cyc = Wmi.Query("BatteryCycleCount", @"root\wmi", null, "Battery", "*", false).Select(x => x.L("CycleCount")).DefaultIfEmpty(0L).Max();
            if (cyc < 0 || cyc > 100000) cyc = 0; // Windows trả số giữ chỗ (vd. 4294967295) khi BIOS không báo
        }

        // If the snapshot sees no battery but BatteryStaticData returned records, execution falls
        // through and the battery rows are still built.
        if (!snap.HasBattery)
        {
            // Chỉ khi cả snapshot lẫn BatteryStaticData đều không thấy pin mới
            // mô tả dứt khoát là nguồn lưới/máy để bàn.
            if (statics is null || statics.Count == 0)
            {
                Put("pwr", "Nguồn", "bat", "Nguồn điện hiện tại", snap.OnAc ? "Điện lưới   -   máy không có pin" : "Không xác định (máy không có pin)", false, true);
                Put("pwr", "Nguồn", "bat", "Pin", "Không phát hiện pin (máy để bàn)");
                // Returning here skips the powercfg report and every later row, so a desktop gets
                // only these two rows.
                return;
            }
        }

        // ---- Dung lượng qua powercfg /batteryreport khi WMI không khai báo ----
        // stdout/stderr đọc ĐỒNG THỜI (đọc nối tiếp có thể treo — stderr đầy thì stdout
        // không bao giờ tới EOF) + WaitForExit có giới hạn; file XML tạm luôn xoá.
        if (des <= 0 || full <= 0)
        {
            // The process id in the file name keeps two running instances from writing the same
            // report file.
            string tmpXml = Path.Combine(Path.GetTempPath(), $"sysinfo_bat_{Environment.ProcessId}.xml");
            try
            {
                var psi = new ProcessStartInfo("powercfg.exe", "/batteryreport /xml /output \"" + tmpXml + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (var p = Process.Start(psi)!)
                {
                    var so = p.StandardOutput.ReadToEndAsync();
                    var se = p.StandardError.ReadToEndAsync();
                    // On timeout the whole process tree is killed and the exception goes to the
                    // catch below, which logs it; finally still deletes the file.
                    if (!p.WaitForExit(15000)) { try { p.Kill(true); } catch (Exception) { } throw new TimeoutException("powercfg không phản hồi trong 15 giây"); }
                    // Waits at most 3 s more for both streams to drain; their text is never used.
                    Task.WaitAll([so, se], 3000);
                }
                if (File.Exists(tmpXml))
                {
                    // Takes the first Battery element whose parent is Batteries; comparing
                    // LocalName ignores any XML namespace in the report.
                    XElement? b0 = XDocument.Load(tmpXml).Descendants().FirstOrDefault(x => x.Name.LocalName == "Battery" && x.Parent?.Name.LocalName == "Batteries");
                    // Returns the trimmed text of the first child with the given local name, or ""
                    // when either the Battery element or that child is missing.
                    string ReportField(string n) => b0?.Elements().FirstOrDefault(x => x.Name.LocalName == n)?.Value?.Trim() ?? "";
                    if (b0 != null)
                    {
                        // Parsed with NumberStyles.Any in invariant culture and held to the same
                        // (0, 1,000,000] range as the WMI values.
                        if (des <= 0 && double.TryParse(ReportField("DesignCapacity"), System.Globalization.NumberStyles.Any, Inv, out double dd) && dd is > 0 and <= 1_000_000) des = dd;
                        if (full <= 0 && double.TryParse(ReportField("FullChargeCapacity"), System.Globalization.NumberStyles.Any, Inv, out double ff) && ff is > 0 and <= 1_000_000) full = ff;
                        // Used only when the count is still 0, whether none was found or a
                        // placeholder was reset above.
                        if (cyc == 0 && long.TryParse(ReportField("CycleCount"), out long cc)) cyc = cc;
                        if (name.Length == 0) name = ReportField("Id");
                        if (mfg.Length == 0) mfg = ReportField("Manufacturer");
                        if (serial.Length == 0) serial = ReportField("SerialNumber");
                        // Set whenever the Battery element exists, even if no field was actually
                        // taken from it.
                        source = "số liệu lấy từ dữ liệu pin của Windows (powercfg)";
                    }
                }
            }
            catch (Exception pcEx) { Diag.Log("Battery", "Warn", "powercfg /batteryreport lỗi: " + Diag.Reason(pcEx), pcEx); }
            finally { try { if (File.Exists(tmpXml)) File.Delete(tmpXml); } catch (Exception del) { Diag.Silent("Collector.Catch", del); } }
        }

        // ---- Độ chai (%) — % còn lại = 100 − Độ chai ----
        string wear = "Không đọc được (BIOS/pin không khai báo dung lượng thiết kế)", remain = "";
        // Example: des 50,000 and full 42,000 give (1 − 0.84) × 100 = 16.0 % wear and 84.0 % left;
        // a full above des clamps wear to 0 and leaves 100.
        if (des > 0 && full > 0) { double w = Math.Max(0, Math.Round((1 - full / des) * 100, 1)); wear = Fmt(w) + " %"; remain = Fmt(100 - w) + " % so với lúc mới"; }

        // ---- Nhận dạng củ sạc ----
        var probe = new AdapterProbe(
            Sx(_cs, "Manufacturer"),
            Sx(_bb, "Manufacturer"));
        // The probe is started at once only on mains power; on battery it is built but not run
        // here.
        if (snap.OnAc) probe.RunNow();
        // Holds the collected capacities for the live rows below (snapshot first, these as fallback).
        var bat = new BatteryScope { full = full, probe = probe, desF = des, fullF = full, cycF = cyc, wear = wear, remain = remain };

        // Each live row takes a selector that produces its text from a snapshot.
        PutLive("pwr", "Thuộc tính nguồn", "bat", "Nguồn điện hiện tại", s => s.PowerSourceText, highlight: true);
        PutLive("pwr", "Thuộc tính nguồn", "bat", "Trạng thái nguồn", s => s.PowerStateText);
        PutLive("pwr", "Thuộc tính nguồn", "bat", "Mức pin", s => s.LevelText);
        PutLive("pwr", "Thuộc tính nguồn", "bat", "Tốc độ sạc/xả pin", s => s.RateText);
        PutLive("pwr", "Thuộc tính nguồn", "bat", "Điện áp pin", s => s.VoltageText);
        PutLive("pwr", "Thuộc tính nguồn", "bat", "Dung lượng pin hiện tại", s => s.CapacityText);
        // Passes the FCC from the collected value as the basis for the estimate row.
        PutLiveEstimate("pwr", "Thuộc tính nguồn", "bat", bat.Full);
        // An empty name gives an empty value; the maker is appended only when known.
        Put("pwr", "Thuộc tính nguồn", "bat", "Tên thiết bị pin", name.Length == 0 ? "" : name + (mfg.Length > 0 ? "   (Hãng: " + mfg + ")" : ""), highlight: true);
        // DeviceName "BATTERY" (tên hệ thống) ⇒ fallback model máy; thêm hãng nếu DeviceName chưa có hãng.
        string bDev = name.Length >= 4 && !Regex.IsMatch(name, @"(?i)^(primary|battery|internal|default)$")
            ? (mfg.Length > 0 && name.IndexOf(mfg, StringComparison.OrdinalIgnoreCase) < 0 ? $"{mfg} {name}" : name)
            : (_model ?? "");
        // Search term example: name "ABC123" with maker "Maker" becomes "Maker ABC123"; a name
        // like "Battery" or shorter than 4 characters falls back to _model.
        AttachGoogleButton("pwr", "Tên thiết bị pin", SpecSearch.Battery(bDev),
            "Tra cứu trên Google để đối chiếu thông số chuẩn");
        Put("pwr", "Thuộc tính nguồn", "bat", "Số Serial pin", serial);
        Put("pwr", "Thuộc tính nguồn", "bat", "Mã định danh duy nhất", uid);
        Put("pwr", "Thuộc tính nguồn", "bat", "Loại pin", chem);

        // Gói nguồn hiện hành (không đọc được ⇒ bỏ qua, không hiện dòng giả).
        string plan = snap.PowerPlan;
        // Falls back to the active plan in root\cimv2\power, filtered by IsActive=True, with its
        // name localized.
        if (plan.Length == 0) plan = BatteryService.LocalizePlanName(Sx(Wmi.First("Win32_PowerPlan", @"root\cimv2\power", "IsActive=True", "Power", "*"), "ElementName"));
        // The plan row is added only when a name was found; its live callback returns null
        // whenever the latest snapshot is missing or has no plan name.
        if (plan.Length > 0) (_cur ?? _out).Add(new InfoRow { Page = "pwr", Section = "Thuộc tính nguồn", Icon = "bat", Field = "Gói nguồn đang dùng", Value = plan, State = "", LiveLight = true, Live = () =>
        {
            BatterySnapshot snap = BatteryService.Latest;
            return snap != null && snap.PowerPlan.Length > 0 ? snap.PowerPlan : null;
        } });
        PutLive("pwr", "Thuộc tính nguồn", "bat", "Công suất củ sạc", s => bat.AdapterText(s));

        (_cur ?? _out).Add(new InfoRow
        {
            Page = "pwr", Section = "Thuộc tính nguồn", Icon = "bat", Field = "Tiết kiệm pin & Bảo vệ pin (1-Click)",
            Value = BatteryPowerService.FormatSummaryText(BatteryPowerService.GetState(), LanguageManager.IsEnglish) + (LanguageManager.IsEnglish ? "   [Click to configure]" : "   [Bấm để tùy chỉnh]"),
            State = "Ok", IsHighlight = true, IsHyperlink = true, LiveLight = true,
            Live = () => BatteryPowerService.FormatSummaryText(BatteryPowerService.GetState(), LanguageManager.IsEnglish) + (LanguageManager.IsEnglish ? "   [Click to configure]" : "   [Bấm để tùy chỉnh]"),
            ClickAction = () =>
            {
                // BeginInvoke queues the window on the UI dispatcher, so ClickAction returns its
                // message right away; if no Application exists nothing opens but the message is
                // still returned.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Views.BatterySaverWindow.Open(System.Windows.Application.Current?.MainWindow)));
                return LanguageManager.IsEnglish ? "Opened Battery Saver & Protection" : "Đã mở cửa sổ Tiết kiệm pin & Bảo vệ pin";
            }
        });

        PutLive("pwr", "Độ chai pin", "bat", "Độ chai pin", s => bat.WearText(s), highlight: true);
        PutLive("pwr", "Độ chai pin", "bat", "Dung lượng còn lại", s => bat.RemainText(s));
        // Shown when a design value was collected or the snapshot gives an absolute mWh figure
        // rather than a relative one.
        if (des > 0 || (snap.DesignedMWh > 0 && !snap.CapacityRelative)) PutLive("pwr", "Độ chai pin", "bat", "Dung lượng thiết kế", s => bat.DesignText(s));
        if (full > 0 || (snap.FullChargedMWh > 0 && !snap.CapacityRelative)) PutLive("pwr", "Độ chai pin", "bat", "Dung lượng sạc đầy", s => bat.FullText(s));
        // Needs both capacities, since the loss is the difference between them.
        if (des > 0 && full > 0) PutLive("pwr", "Độ chai pin", "bat", "Đã mất so với lúc mới", s => bat.LostText(s));
        PutLive("pwr", "Độ chai pin", "bat", "Số chu kỳ sạc/xả", s => bat.CycleText(s));
        // Called straight after the cycle row, with the initial snapshot's capacity basis deciding
        // whether NA is set.
        if (bat.CapacityBasis(snap) <= 0) SetLastState("NA");
        // Source stays "" unless the powercfg report supplied a Battery element.
        Put("pwr", "Độ chai pin", "info", "Nguồn số liệu", source);

        // The only row this method puts on the summary page.
        PutLive("sum", "Nguồn & Pin", "bat", "Tình trạng pin", s => bat.HealthText(s));
    }

    // ════════════════════ Ổ CỨNG RIÊNG — luồng nền, không đè danh sách chính ════════════════════

    /// <summary>Là hàng thuộc nhóm Ổ cứng — trang «Ổ đĩa» hoặc trang «Tổng quan»
    /// mục Ổ cứng/Phân vùng.</summary>
    public static bool IsStorageRow(InfoRow r) => r != null && (r.Page == "sto"
        || (r.Page == "sum" && (r.Section == "Ổ cứng" || r.Section == "Phân vùng")));

    /// <summary>Quét riêng phần Ổ cứng trên một Collector riêng, trả về danh sách
    /// ổ đĩa chi tiết và các hàng thuộc nhóm Ổ cứng.</summary>
    public static (IReadOnlyList<DiskDriveInfo> Drives, List<InfoRow> StorageRows) CollectStorage()
    {
        // A separate instance, so Storage writes into its own _out and never into the main
        // collector's list.
        var c = new Collector();
        try
        {
            c._disks = Wmi.Query("Win32_DiskDrive", @"root\cimv2", null, "Storage", "*", false);
            WmiObj cs = Wmi.First("Win32_ComputerSystem", @"root\cimv2", null, "Hệ thống", "*"),
                   bb = Wmi.First("Win32_BIOS", @"root\cimv2", null, "Hệ thống", "*"),
                   se = Wmi.First("Win32_SystemEnclosure", @"root\cimv2", null, "Hệ thống", "*");
            // Trim removes the joining space when either the maker or the model is empty.
            c._model = (Sx(cs, "Manufacturer") + " " + Sx(cs, "Model")).Trim();
            c._tag = Sx(bb, "SerialNumber");
            // The BIOS serial is replaced by the enclosure serial when it is empty or contains
            // O.E.M, Default or None; the match is case-sensitive.
            if (c._tag.Length == 0 || Regex.IsMatch(c._tag, @"O\.E\.M|Default|None"))
                c._tag = Sx(se, "SerialNumber");
            c.Safe("Ổ cứng", c.Storage);
        }
        catch (Exception ex)
        {
            // Lỗi chỉ ghi nhật ký, không ném.
            Diag.Log("Storage", "Error", "Quét lại ổ đĩa lỗi: " + Diag.Reason(ex), ex);
        }
        // Returns the static DiskDrives even after an exception, so it may still hold an earlier
        // scan, together with whatever rows were added before the failure.
        return (DiskDrives, c._out);
    }

    public Collector()
    {
    }

    /// <summary>
    /// Example: "Core #1" at 65 is true, while "Core Max", "Core Average" or any name with value 0
    /// is false; a null name becomes "" and fails.
    /// </summary>
    internal static bool IsCoreReading(SensorReading r)
    {
        string n = r.Name ?? "";
        return n.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0
            && n.IndexOf("Max", StringComparison.OrdinalIgnoreCase) < 0
            && n.IndexOf("Average", StringComparison.OrdinalIgnoreCase) < 0
            && n.IndexOf("Effective", StringComparison.OrdinalIgnoreCase) < 0
            && r.Value > 0;
    }

    /// <summary>
    /// Always three decimals in invariant culture; (1.5, 2) gives "(1.500, 2.000)".
    /// </summary>
    internal static string FmtPair((double, double) c) =>
        "(" + c.Item1.ToString("0.000", Inv) + ", " + c.Item2.ToString("0.000", Inv) + ")";

    /// <summary>
    /// Group separators and rounding follow the UI culture; 1234.56 gives "1,235" under en-US.
    /// </summary>
    internal static string Fmt0(double x) => x.ToString("N0", LanguageManager.Culture);

    /// <summary>
    /// One decimal place in the UI culture; used for the wear percentages above, e.g. 16 gives
    /// "16.0".
    /// </summary>
    internal static string Fmt(double x) => x.ToString("N1", LanguageManager.Culture);

    private sealed class CpuSpecLink
    {
        public string Url = "";
        public string Site = "";
        public string Term = "";
        public string Domain = "";
        public bool Direct;

        /// <summary>
        /// Direct links read "Mở &lt;Site&gt;: &lt;Term&gt;"; otherwise the text says the search
        /// goes through Google.
        /// </summary>
        public string LinkText => Direct ? "Mở " + Site + ": " + Term : "Tìm trên " + Site + " (qua Google): " + Term;
    }

    private sealed class RamGroup
    {
        /// <summary>
        /// Reads Items[0], so it throws on an empty group.
        /// </summary>
        public WmiObj First => Items[0];
        public int Count => Items.Count;
        public List<WmiObj> Items = new();
    }

    /// <summary>
    /// Loads the raw firmware table once per process and parses its records. Callers pass the array
    /// from Table into Parse, then pass each Rec with the same array into Strings.
    /// </summary>
    private static class Smbios
    {
        private const uint SigRsmb = 0x52534D42; // 'RSMB'
        /// <summary>
        /// Upper bound of 4 MiB on the size accepted from the firmware API.
        /// </summary>
        private const int MaxTableBytes = 4194304;
        private static bool _loaded;
        private static byte[]? _table;
        /// <summary>
        /// Guards _loaded and _table so that concurrent first calls load only once.
        /// </summary>
        private static readonly object L = new();

        [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable")]
        private static extern uint GetSystemFirmwareTable(uint providerSignature, uint tableId, nint buffer, uint bufferSize);

        public static byte[]? Table()
        {
            lock (L)
            {
                // _loaded is set before trying, so a failed load is never retried and later calls
                // get null.
                if (_loaded) return _table;
                _loaded = true;
                try { _table = FromApi(); }
                catch (Exception ex) { Diag.Silent("GetSystemFirmwareTable", ex); }
                if (_table == null)
                {
                    try { _table = FromWmi(); }
                    catch (Exception ex) { Diag.Silent("MSSmBios_RawSMBiosTables", ex); }
                }
                return _table;
            }
        }

        private static byte[]? FromApi()
        {
            // A call with a null buffer and size 0 returns the size the table needs.
            uint size = GetSystemFirmwareTable(SigRsmb, 0, IntPtr.Zero, 0);
            // Anything smaller than the 8-byte header, or larger than the limit, is rejected.
            if (size < 8 || size > MaxTableBytes) return null;
            nint buf = Marshal.AllocHGlobal((int)size);
            try
            {
                uint got = GetSystemFirmwareTable(SigRsmb, 0, buf, size);
                // The second call's byte count must fit the buffer that was allocated.
                if (got < 8 || got > size) return null;
                var raw = new byte[got];
                Marshal.Copy(buf, raw, 0, (int)got);
                // Bytes 4–7 of the header hold the table length; the table itself starts at byte
                // 8.
                int len = BitConverter.ToInt32(raw, 4);
                int avail = raw.Length - 8;
                // Clamps a bad length to what was read: got 1,000 bytes leaves 992 available, so a
                // header value of 2,000 becomes 992.
                if (len <= 0 || len > avail) len = avail;
                if (len < 4) return null;
                var table = new byte[len];
                Buffer.BlockCopy(raw, 8, table, 0, len);
                return table;
            }
            finally
            {
                // Freed in finally, so early returns do not leak the unmanaged buffer.
                Marshal.FreeHGlobal(buf);
            }
        }

        private static byte[]? FromWmi()
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\wmi"),
                new ObjectQuery("SELECT SMBiosData FROM MSSmBios_RawSMBiosTables"));
            // Bounds the WMI query to 10 seconds.
            searcher.Options.Timeout = TimeSpan.FromSeconds(10);
            using ManagementObjectCollection rows = searcher.Get();
            foreach (ManagementBaseObject row in rows)
            {
                using (row)
                {
                    // Returns the first row carrying at least 4 bytes; the rest are disposed
                    // unread.
                    if (row["SMBiosData"] is byte[] data && data.Length >= 4) return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks consecutive records: a type byte and a formatted-area length, then a string set
        /// ending in two zero bytes. Returns an empty list for null input and stops at the first
        /// malformed record.
        /// </summary>
        public static List<Rec> Parse(byte[]? t)
        {
            var list = new List<Rec>();
            if (t == null) return list;
            int pos = 0;
            while (pos + 4 <= t.Length)
            {
                int type = t[pos], len = t[pos + 1];
                // A length under 4 cannot hold the header, and a formatted area running past the
                // array ends the walk.
                if (len < 4 || pos + len > t.Length) break;
                int strStart = pos + len, end = strStart;
                while (end + 1 < t.Length && (t[end] != 0 || t[end + 1] != 0)) end++;
                // StrEnd is the index of the first of the two terminating zeros.
                list.Add(new Rec { Type = type, Offset = pos, Length = len, StrStart = strStart, StrEnd = Math.Min(end, t.Length) });
                // Type 127 marks the end of the table.
                if (type == 127) break;
                // Skips both zeros; a record at 0 with length 26 and no strings has zeros at 26
                // and 27, so end is 26 and the next record starts at 28.
                int next = end + 2;
                // Stops if the position fails to advance, so the loop cannot run forever.
                if (next <= pos) break;
                pos = next;
            }
            return list;
        }

        /// <summary>
        /// Splits the string set on zero bytes and decodes each piece as trimmed ASCII; list index
        /// 0 holds the record's string number 1, and a record without strings gives an empty list.
        /// </summary>
        public static List<string> Strings(byte[] t, Rec r)
        {
            var list = new List<string>();
            int pos = r.StrStart;
            while (pos < r.StrEnd && pos < t.Length)
            {
                int end = pos;
                while (end < r.StrEnd && t[end] != 0) end++;
                list.Add(System.Text.Encoding.ASCII.GetString(t, pos, end - pos).Trim());
                pos = end + 1;
            }
            return list;
        }

        /// <summary>
        /// Collects the raw word at offset 12 of each type 39 record, without any unit conversion;
        /// requiring length 14 keeps both bytes inside the formatted area.
        /// </summary>
        public static List<ushort> Type39MaxPowerRaw(byte[] t)
        {
            var list = new List<ushort>();
            foreach (Rec r in Parse(t))
            {
                if (r.Type == 39 && r.Length >= 14) list.Add(BitConverter.ToUInt16(t, r.Offset + 12));
            }
            return list;
        }

        /// <summary>
        /// Positions are indexes into the array that was parsed, so a Rec is only meaningful with
        /// that same array.
        /// </summary>
        public struct Rec
        {
            public int Type;
            public int Offset;
            public int Length;
            public int StrStart;
            public int StrEnd;
        }
    }

    private static partial class WmiWatt
    {
        /// <summary>
        /// Shared regex options for this class's patterns.
        /// </summary>
        private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
        private const int MaxClasses = 24;
    }
}
