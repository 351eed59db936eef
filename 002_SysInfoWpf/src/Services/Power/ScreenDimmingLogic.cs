using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Power;

/// <summary>
/// Logic thuần của <see cref="ScreenDimming"/>: cơ chế làm mờ màn hình (CABCOption của Windows, Intel FeatureTestControl,
/// AMD PP_VariBrightFeatureEnable). <b>Không</b> đọc/ghi registry: mọi phần đều là hàm thuần để gate ghi
/// (<see cref="IsAllowed"/>, <see cref="ShouldRestore"/>) và lập kế hoạch ghi, có thể test mà không cần máy đúng loại.
/// </summary>
public static class ScreenDimmingLogic
{
    /// <summary>
    /// Adapters live in four-digit child keys of this class key; Intel and AMD writes are built as
    /// DisplayClass\SubKey and must pass AdapterKeyRx.
    /// </summary>
    public const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    public const string GraphicsDrivers = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    public const string CabcValue = "CABCOption";
    public const string IntelValue = "FeatureTestControl";
    public const string AmdValue = "PP_VariBrightFeatureEnable";
    /// <summary>
    /// Only this bit is set or cleared, so the other FeatureTestControl bits survive: 0x9240
    /// becomes 0x9250 and back again.
    /// </summary>
    public const int DpstOffBit = 0x10;

    public enum Vendor { Other, Intel, Amd }

    private static readonly Regex IntelRx = new(@"\bintel\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole words only: "AMDAVC" has no word boundary after "AMD", and the "ati" inside
    /// "Corporation" is not a word, so neither matches.
    /// </summary>
    private static readonly Regex AmdRx = new(@"\b(advanced micro devices|amd|ati|radeon)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Escaped because the path holds backslashes and braces. Anchored so only a direct four-digit
    /// child such as "\0001" passes, never a deeper key under it.
    /// </summary>
    private static readonly Regex AdapterKeyRx = new(
        "^" + Regex.Escape(DisplayClass) + @"\\\d{4}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Nhận dạng hãng theo chuỗi provider/description của adapter. "AMD" phải là một từ nguyên vẹn —
    /// chuỗi như "AMDAVC Encoder" <b>không</b> được nhầm làm AMD.
    /// </summary>
    public static Vendor VendorOf(string? provider, string? desc)
    {
        // Provider is tried before description, and Intel before AMD within each string, so the
        // first hit decides.
        foreach (var s in new[] { provider, desc })
        {
            if (string.IsNullOrWhiteSpace(s)) continue;
            if (IntelRx.IsMatch(s)) return Vendor.Intel;
            if (AmdRx.IsMatch(s)) return Vendor.Amd;
        }
        return Vendor.Other;
    }

    /// <summary>
    /// Gate ghi: chỉ CABCOption trong GraphicsDrivers, và FeatureTestControl / PP_VariBrightFeatureEnable dưới subkey
    /// adapter 4 chữ số của class màn hình mới được chạm; mọi thứ khác bị từ chối.
    /// </summary>
    public static bool IsAllowed(Write? w) => w != null
        && ((w.Name == CabcValue && string.Equals(w.Key, GraphicsDrivers, StringComparison.OrdinalIgnoreCase))
            || ((w.Name == IntelValue || w.Name == AmdValue) && AdapterKeyRx.IsMatch(w.Key ?? "")));

    /// <summary>
    /// Revert registry chỉ khi giá trị còn đúng là giá trị EVVOVO đã ghi: thứ Windows tự viết lại giữa chừng phải được
    /// thắng, không ghi đè.
    /// </summary>
    public static bool ShouldRestore(int? current, Write? w) => IsAllowed(w) && current == w!.New;

    /// <summary>DPST đã tắt khi bit 0x10 của Intel FeatureTestControl được bật.</summary>
    public static bool DpstOff(int ftc) => (ftc & DpstOffBit) != 0;

    /// <summary>Kế hoạch tắt làm mờ: CABCOption = 0, Intel bật bit DPST (|0x10), AMD = 0.</summary>
    public static List<Write> PlanOff(int? cabc, IEnumerable<Adapter> adapters)
    {
        var w = new List<Write>();
        // Null means the value is absent and counts as not off, so it is created with Old null.
        if (cabc != 0) w.Add(new Write(GraphicsDrivers, CabcValue, 0, cabc));
        foreach (var ad in adapters ?? Enumerable.Empty<Adapter>())
        {
            switch (VendorOf(ad.Provider, ad.Desc))
            {
                // An Intel adapter without FeatureTestControl is skipped, so that value is only
                // ever edited, never created.
                case Vendor.Intel when ad.FeatureTestControl is { } o && !DpstOff(o):
                    w.Add(new Write($@"{DisplayClass}\{ad.SubKey}", IntelValue, o | DpstOffBit, o));
                    break;
                // Unlike Intel, a null VariBright also passes here, so the value is created as 0
                // with Old null.
                case Vendor.Amd when ad.VariBright != 0:
                    w.Add(new Write($@"{DisplayClass}\{ad.SubKey}", AmdValue, 0, ad.VariBright));
                    break;
            }
        }
        return w;
    }

    /// <summary>Kế hoạch bật lại: CABCOption = 1 (khi đang 0), Intel xoá bit DPST (&amp;~0x10), AMD = 1 (khi đang 0).</summary>
    public static List<Write> PlanOn(int? cabc, IEnumerable<Adapter> adapters)
    {
        var w = new List<Write>();
        // Only an explicit 0 is turned back; an absent value stays absent.
        if (cabc == 0) w.Add(new Write(GraphicsDrivers, CabcValue, 1, cabc));
        foreach (var ad in adapters ?? Enumerable.Empty<Adapter>())
        {
            switch (VendorOf(ad.Provider, ad.Desc))
            {
                case Vendor.Intel when ad.FeatureTestControl is { } o && DpstOff(o):
                    w.Add(new Write($@"{DisplayClass}\{ad.SubKey}", IntelValue, o & ~DpstOffBit, o));
                    break;
                // Only an explicit 0 is turned back on; null or any other value is left alone.
                case Vendor.Amd when ad.VariBright is { } o && o == 0:
                    w.Add(new Write($@"{DisplayClass}\{ad.SubKey}", AmdValue, 1, o));
                    break;
            }
        }
        return w;
    }

    /// <summary>Ghi vào FeatureTestControl / PP_VariBrightFeatureEnable chỉ có hiệu lực sau khi khởi động lại.</summary>
    public static bool NeedsRestart(IEnumerable<Write> writes) =>
        writes.Any(x => x.Name == IntelValue || x.Name == AmdValue);

    /// <summary>
    /// Shares PlanOff's conditions, so an Intel adapter lacking FeatureTestControl does not block
    /// "all off", but an AMD adapter with null VariBright does.
    /// </summary>
    public static bool AllOff(int? cabc, IEnumerable<Adapter> adapters) => PlanOff(cabc, adapters).Count == 0;

    /// <summary>
    /// Trạng thái từng hàng (tiếng Việt, tiếng Anh, đã tắt, đã biết). adapt / saverDim null = không rõ.
    /// </summary>
    public static List<(string Vi, string En, bool Off, bool Known)> Status(int? cabc, IEnumerable<Adapter> adapters,
        bool? adapt = null, bool? saverDim = null)
    {
        // For the two nullable inputs, unknown reads as off with Known false. The content row is
        // always known, and a null CABCOption reads as on.
        var rows = new List<(string, string, bool, bool)>
        {
            ("Theo ánh sáng phòng", "From room light", adapt != true, adapt != null),
            ("Theo nội dung (Windows)", "From content (Windows)", cabc == 0, true),
            ("Giảm sáng khi Tiết kiệm pin", "Dim on Energy Saver", saverDim != true, saverDim != null),
        };
        var list = (adapters ?? Enumerable.Empty<Adapter>()).ToList();
        // Intel adapters without the value are left out. If none remain the row is omitted;
        // otherwise it shows off only when every one has the bit set.
        var intel = list.Where(a => VendorOf(a.Provider, a.Desc) == Vendor.Intel && a.FeatureTestControl != null).ToList();
        if (intel.Count > 0)
            rows.Add(("Tiết kiệm điện màn hình Intel (DPST)", "Intel Display Power Saving (DPST)",
                intel.All(a => DpstOff(a.FeatureTestControl!.Value)), true));
        // Every AMD adapter counts, and a null VariBright reads as on, matching what PlanOff would
        // still write.
        var ams = list.Where(a => VendorOf(a.Provider, a.Desc) == Vendor.Amd).ToList();
        if (ams.Count > 0)
            rows.Add(("AMD Vari-Bright", "AMD Vari-Bright", ams.All(a => a.VariBright == 0), true));
        return rows;
    }

    /// <summary>Mô tả một write trong session backup — Old null = giá trị không tồn tại trước khi EVVOVO ghi.</summary>
    public sealed record Write(string Key, string Name, int New, int? Old);

    public sealed record Adapter(string SubKey, string? Provider, string? Desc, int? FeatureTestControl, int? VariBright);

    public sealed class Backup
    {
        public List<Write> Writes { get; set; } = new();
        public bool? Adapt { get; set; }
        public bool? SaverDim { get; set; }
    }
}
