using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public static class GpuBurnInCore
{

        /// <summary>
        /// The leading blank line lets this text be appended after another message.
        /// </summary>
        public const string HangReassurance =
        "\n\nLưu ý quan trọng: việc bài test phải dừng ở mức ÉP CỰC ĐẠI này " +
        "KHÔNG có nghĩa là card màn hình bị lỗi. Đây là mức tải nặng nhất, " +
        "chỉ dành cho kỹ thuật kiểm tra — người dùng thông thường không cần chạy. " +
        "Nguyên nhân thường gặp nhất là do phần mềm QA98 hoặc driver chưa tương " +
        "thích hoàn toàn, chứ không phải do card. Phần mềm không khẳng định " +
        "card hỏng; muốn biết chắc, vui lòng hỏi thêm kỹ thuật viên của cửa hàng bán máy.";

    public const double MinAvgLoadForVerdict = 50;
    public const double MinSecondsForThermalVerdict = 120;
    public const double VerdictWindowSeconds = 60;
    /// <summary>
    /// Also the minimum run length for the stability check.
    /// </summary>
    public const double ThermalWindowSeconds = 120;
    public const double StableTempDeltaC = 2;
    public const double StableSlopeCPerMin = 0.5;
    /// <summary>
    /// The last clock window may average up to 15 % below the first before review.
    /// </summary>
    public const double MinClockRatio = 0.85;

        /// <summary>
        /// Chosen at each call, so Title follows the current language. Reasons and Method keep the
        /// language active when Evaluate ran.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

          // ---------------------------------------------------------------------
    // Sample set
    // ---------------------------------------------------------------------

    /// <summary>One sample of the stress session. Throttle is null on cards that do not report it.</summary>
    public struct BurnSample
    {
        /// <summary>
        /// Seconds; Evaluate compares it with RanSeconds. A TempC of NaN means unreadable, and a
        /// CoreMhz of NaN or ≤ 0 is ignored.
        /// </summary>
        public double T;
        public double TempC;
        public double CoreMhz;
        public ulong? Throttle;

        public BurnSample(double t, double tempC, double coreMhz, ulong? throttle)
        {
            T = t;
            TempC = tempC;
            CoreMhz = coreMhz;
            Throttle = throttle;
        }
    }

    /// <summary>Everything the Evaluate function needs, in plain values.</summary>
    public sealed class VerdictInput
    {
        public IReadOnlyList<BurnSample> Samples = System.Array.Empty<BurnSample>();
        public double TempThresholdC = 90;
        /// <summary>
        /// NaN means unknown and skips the load criterion.
        /// </summary>
        public double AvgLoadPercent = double.NaN;
        public bool Tdr;
        public bool LoadError;
        public double RanSeconds;
        /// <summary>
        /// Only changes the wording of an unexplained clock drop.
        /// </summary>
        public bool NvmlCapable = true;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// NaN counts as not loaded; exactly 50 % counts as loaded.
    /// </summary>
    public static bool GpuWasLoaded(double avgLoadPercent) =>
        !double.IsNaN(avgLoadPercent) && avgLoadPercent >= MinAvgLoadForVerdict;

    // ---------------------------------------------------------------------
    // Who's the GPU — vendor, tier, load scale
    // ---------------------------------------------------------------------

    public enum GpuVendor { Unknown, Nvidia, Amd, Intel }

    public enum GpuTier { Unknown, Integrated, EntryDiscrete, MidDiscrete, HighDiscrete }

    /// <summary>A video controller, already classified. Pure data.</summary>
    public sealed class GpuInfo
    {
        public string Name = "";
        public GpuVendor Vendor = GpuVendor.Unknown;
        public bool IsDiscrete;
        /// <summary>-1 when unknown, 0 when reported as 0, otherwise bytes.</summary>
        public long VramBytes = -1;
        public string DriverVersion = "";
        public string PnpDeviceId = "";
        public GpuTier Tier = GpuTier.Unknown;
        /// <summary>Which source gave VramBytes.</summary>
        public string VramSource = "";
        /// <summary>Adapter LUID (64-bit); 0 when unavailable.</summary>
        public long AdapterLuid;

        public string KindText => IsDiscrete ? L("rời", "discrete") : L("tích hợp", "integrated");

        /// <summary>
        /// Zero, the -1 unknown marker and values of 2 TiB or more show as unreadable. Other values
        /// show in GiB with one decimal in the current culture: 8 589 934 592 bytes gives "8.0 GB".
        /// </summary>
        public string VramText =>
            VramBytes <= 0 || VramBytes >= (1L << 41)
                ? "không đọc được"
                : (VramBytes / (double)(1024L * 1024 * 1024)).ToString("0.0") + " GB";
    }

    /// <summary>Size of the 3D workload for one hardware tier.</summary>
    public sealed class LoadScale
    {
        public int TorusU;
        public int TorusV;
        public int FurCount;
        public bool UseBlur;
        public int RenderWidth = 1920;
        public int RenderHeight = 1080;
        public int Passes = 3;
        public int Iterations = 64;
    }

    private static GpuVendor VendorFromName(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        // For a name carrying words of two vendors, NVIDIA wins, then AMD.
        if (n.Contains("nvidia") || n.Contains("geforce") || n.Contains("quadro") || n.Contains("tesla")) return GpuVendor.Nvidia;
        if (n.Contains("amd") || n.Contains("radeon")) return GpuVendor.Amd;
        if (n.Contains("intel")) return GpuVendor.Intel;
        return GpuVendor.Unknown;
    }

    /// <summary>PNP id PCI\VEN_10DE&amp;DEV_... — the vendor id is four hex digits after VEN_.</summary>
    public static GpuVendor ParsePciVendor(string pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId)) return GpuVendor.Unknown;
        var p = pnpDeviceId.ToUpperInvariant();
        // The vendor id is matched anywhere in the upper-cased id.
        if (p.Contains("VEN_10DE")) return GpuVendor.Nvidia;
        if (p.Contains("VEN_1002")) return GpuVendor.Amd;
        if (p.Contains("VEN_8086")) return GpuVendor.Intel;
        return GpuVendor.Unknown;
    }

    /// <summary>
    /// Convert a WMI/SetupAPI location info string (e.g. "PCI bus 1, device 0, function 0")
    /// to the NVML PCI bus id format ("00000000:01:00.0").
    ///
    /// The PCI domain is always 0. Returns null when the location can't be parsed
    /// or a bus / device / function number is out of range.
    /// </summary>
    public static string? NvmlPciBusIdFromLocation(string? location)
    {
        if (string.IsNullOrWhiteSpace(location)) return null;
        string busStr;
        string devStr;
        string fnStr;
        // The parenthesised "(bus, device, function)" form at the end of the string takes
        // precedence over any other numbers in it.
        var m = Regex.Match(location, @"\((\d+)\s*,\s*(\d+)\s*,\s*(\d+)\)\s*$");
        if (m.Success)
        {
            busStr = m.Groups[1].Value;
            devStr = m.Groups[2].Value;
            fnStr = m.Groups[3].Value;
        }
        else
        {
            // A device instance path ("@...") is not a bus location; otherwise
            // the first three numbers are bus, device and function.
            if (location.StartsWith("@")) return null;
            var nums = Regex.Matches(location, @"\d+");
            if (nums.Count < 3) return null;
            busStr = nums[0].Value;
            devStr = nums[1].Value;
            fnStr = nums[2].Value;
        }

        if (!uint.TryParse(busStr, out var bus) || !uint.TryParse(devStr, out var dev) || !uint.TryParse(fnStr, out var fn))
            return null;
        // The limits are the PCI field widths: 8-bit bus, 5-bit device, 3-bit function. Example:
        // "PCI bus 1, device 0, function 0" becomes "00000000:01:00.0".
        if (bus > 255 || dev > 31 || fn > 7) return null;

        // The first placeholder formats the constant 0 as eight hex digits for the fixed domain.
        return FormattableString.Invariant($"{0:X8}:{bus:X2}:{dev:X2}.{fn}");
    }

    /// <summary>Is this PNP id a virtual display-adapter path (Parsec /
    /// DisplayLink)? The dialog must not start a card test on one of these.</summary>
    public static bool IsVirtualPnp(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId)) return false;
        var p = pnpDeviceId.ToUpperInvariant();
        int i = p.IndexOf("VEN_", StringComparison.Ordinal);
        // Four characters must follow "VEN_" and parse as hex; otherwise the id is not treated as
        // virtual.
        if (i < 0 || i + 8 > p.Length) return false;
        return uint.TryParse(p.AsSpan(i + 4, 4), System.Globalization.NumberStyles.HexNumber,
                             null, out uint v) && GpuStress.IsVirtualGpuVendor(v);
    }

    /// <summary>
    /// Is this GPU a DISCRETE card — or an integrated one?
    ///
    /// NVIDIA counts as discrete. Intel is discrete only for an Arc card with an
    /// A/B-series model code. AMD is discrete for an RX card or Vega 56 / 64;
    /// other Vega names and "Radeon Graphics" are integrated.
    ///
    /// `discreteHint` overrides the name for non-NVIDIA cards, but never turns an
    /// AMD APU name or a non-Arc Intel name into a discrete card.
    /// </summary>
    public static GpuInfo ClassifyGpu(string name, GpuVendor vendor, long vramBytes,
                                      string driverVersion, string pnpDeviceId,
                                      bool? discreteHint = null)
    {
        // An Unknown vendor argument falls back to matching the name.
        var info = new GpuInfo { Name = name ?? "", Vendor = vendor == GpuVendor.Unknown ? VendorFromName(name) : vendor,
                                 VramBytes = vramBytes, DriverVersion = driverVersion ?? "", PnpDeviceId = pnpDeviceId ?? "" };

        var n = (name ?? "").ToLowerInvariant();
        bool discreteByName;
        if (info.Vendor == GpuVendor.Nvidia)
            discreteByName = true; // GeForce / RTX / Quadro / Tesla = discrete
        else if (info.Vendor == GpuVendor.Intel)
            // Intel's iGPUs are named like an iGPU ("UHD Graphics",
            // "Iris Xe Graphics"); a discrete Arc card carries its model
            // code ("Arc A370M", "Arc A380", "Arc Pro A40").
            discreteByName = n.Contains("arc") &&
                             Regex.IsMatch(n, @"\b[ab]\d{2,3}[a-z]?\b");
        else if (info.Vendor == GpuVendor.Amd)
        {
            // AMD: an RX card or a Vega 56 / 64 is discrete; any other Vega
            // is an APU; otherwise a Radeon name without "Graphics" is discrete.
            if (n.Contains("rx"))
                discreteByName = true;
            else if (n.Contains("vega 56") || n.Contains("vega 64"))
                discreteByName = true;
            else if (n.Contains("vega"))
                discreteByName = false;
            else
                discreteByName = n.Contains("radeon") && !n.Contains("graphics");
            // This runs after the chain above, so a name containing "radeon graphics" is
            // integrated even if it also contains "rx" or "vega 56".
            if (n.Contains("radeon graphics"))
                discreteByName = false;
        }
        else
            discreteByName = false;

        bool discrete = discreteByName;
        // The hint replaces the name result for every vendor but NVIDIA, including Unknown, which
        // is then tiered by VRAM. The guard below can still force AMD and Intel back to
        // integrated.
        if (discreteHint.HasValue && info.Vendor != GpuVendor.Nvidia)
            discrete = discreteHint.Value;

        // Guards against the two iGPU mislabels: an AMD APU name is never
        // discrete, and an Intel card is discrete only when it is an Arc card.
        if (info.Vendor == GpuVendor.Amd && IsAmdApuName(n))
            discrete = false;
        else if (info.Vendor == GpuVendor.Intel)
        {
            // Same Arc test as the name rule above; the two patterns must stay in step.
            if (!n.Contains("arc") || !Regex.IsMatch(n, @"\b[ab]\d{2,3}[a-z]?\b"))
                discrete = false;
        }
        info.IsDiscrete = discrete;

        // Tier bounds are in binary units: up to 4 GiB is entry, up to 8 GiB is mid, above 8 GiB
        // is high. Exactly 8 589 934 592 bytes is mid. A non-discrete card of unknown vendor gets
        // Unknown, which LoadScaleForTier maps to the entry-size load.
        if (!discrete)
            info.Tier = info.Vendor == GpuVendor.Unknown ? GpuTier.Unknown : GpuTier.Integrated;
        else if (vramBytes > 0 && vramBytes <= 4L * 1024 * 1024 * 1024)
            info.Tier = GpuTier.EntryDiscrete;
        else if (vramBytes > 0 && vramBytes <= 8L * 1024 * 1024 * 1024)
            info.Tier = GpuTier.MidDiscrete;
        else if (vramBytes > 8L * 1024 * 1024 * 1024)
            info.Tier = GpuTier.HighDiscrete;
        else
            info.Tier = GpuTier.MidDiscrete; // dedicated memory reads 0 but the name is discrete

        return info;
    }

    /// <summary>AMD names with no discrete marker: Vega iGPUs, "Graphics" APUs, old "M"-suffix models.</summary>
    private static bool IsAmdApuName(string lower)
    {
        // The rx check comes first, so an "rx vega" name is not caught by the vega rule and no
        // "rx" model name counts as an APU.
        var n = lower ?? "";
        // "rx" as a whole word, or followed by a model number ("rx 7600m", "rx580").
        if (Regex.IsMatch(n, @"\brx\b|\brx\s?\d"))
            return false;
        if (n.Contains("vega 56") || n.Contains("vega 64")) return false;
        if (n.Contains("vega")) return true;
        // Runs after the Vega 56 / 64 check, so those stay discrete. "radeon 680m" has no
        // "graphics" but matches the last rule and counts as an APU.
        if (n.Contains("graphics")) return true;
        // A three-digit model with an "M" suffix.
        return Regex.IsMatch(n, @"\b\d{3}m\b");
    }

    /// <summary>
    /// The GPU load scale for a hardware tier: mesh size, fur count, blur,
    /// render resolution, passes and blur iterations.
    /// </summary>
    public static LoadScale LoadScaleForTier(GpuTier tier)
    {
        switch (tier)
        {
            case GpuTier.Integrated: return new LoadScale { TorusU = 64,  TorusV = 32,  FurCount = 1000,  UseBlur = false,  RenderWidth = 1280, RenderHeight = 720,  Passes = 2,  Iterations = 48  };
            case GpuTier.EntryDiscrete: return new LoadScale { TorusU = 96,  TorusV = 48,  FurCount = 2000,  UseBlur = false,  RenderWidth = 1920, RenderHeight = 1080, Passes = 3,  Iterations = 64  };
            case GpuTier.MidDiscrete:   return new LoadScale { TorusU = 128, TorusV = 64,  FurCount = 3000,  UseBlur = true,   RenderWidth = 1920, RenderHeight = 1080, Passes = 4,  Iterations = 64  };
            case GpuTier.HighDiscrete:  return new LoadScale { TorusU = 384, TorusV = 192, FurCount = 20000, UseBlur = true,   RenderWidth = 7680, RenderHeight = 4320, Passes = 10, Iterations = 200 };
            // An Unknown tier gets the same load as EntryDiscrete.
            default:                    return new LoadScale { TorusU = 96,  TorusV = 48,  FurCount = 2000,  UseBlur = false,  RenderWidth = 1920, RenderHeight = 1080, Passes = 3,  Iterations = 64  };
        }
    }

    // ---------------------------------------------------------------------
    // Frame rate
    // ---------------------------------------------------------------------

    /// <summary>
    /// Frame-rate statistics over one-second windows, with an optional warm-up,
    /// plus a frame-time histogram for the 1 % low.
    /// </summary>
    public sealed class FpsStats
    {
        private const double HistStepMs = 0.01;
        private const int HistMaxMs = 1000;

        private TimeSpan _first;
        private TimeSpan _last;
        private TimeSpan _secondStart;
        private int _framesInSecond;
        private double _fpsSum;
        private int _counted;
        private int[]? _hist;

        public int FrameCount { get; private set; }
        public TimeSpan Elapsed { get; private set; }
        public int SampleCount { get; private set; }
        public double WarmupSeconds { get; set; }
        public long FrameTimeCount { get; private set; }
        public double AvgFps { get; private set; } = double.NaN;
        public double MinFps { get; private set; } = double.NaN;
        public double MaxFps { get; private set; } = double.NaN;

        /// <summary>Counts a frame and, past the warm-up, files its frame time in the histogram.</summary>
        public void AddFrame(TimeSpan t, double frameMs)
        {
            AddFrame(t);
            // !(frameMs > 0) already rejects NaN, zero and negative values. A rejected or warm-up
            // frame still counts toward FrameCount and the per-second windows through the call
            // above. That call must run first so _first is set on the very first frame.
            if (!(frameMs > 0) || double.IsNaN(frameMs) || double.IsInfinity(frameMs)) return;
            if ((t - _first).TotalSeconds < WarmupSeconds) return;

            _hist ??= new int[HistMaxMs * 100 + 1];
            // Bins are 0.01 ms wide, so 16.67 ms lands in bin 1667. The 100 001 bins cover 0–1000
            // ms, and any longer frame is counted in the last bin as 1000 ms.
            int bin = (int)Math.Round(frameMs / HistStepMs);
            if (bin < 0) bin = 0;
            if (bin >= _hist.Length) bin = _hist.Length - 1;
            _hist[bin]++;
            FrameTimeCount++;
        }

        /// <summary>Frame rate over the slowest 1 % of frames; NaN without frame times.</summary>
        public double OnePercentLowFps
        {
            get
            {
                if (_hist is null || FrameTimeCount <= 0) return double.NaN;
                // Takes the slowest ceil(count / 100) frames, at least one: 250 frame times take
                // the 3 slowest, 50 take 1. The loop walks bins from slowest down and may take
                // part of a bin. Three frames at 33.33 ms give 1000 / 33.33 ≈ 30 fps.
                long want = Math.Max(1L, (long)Math.Ceiling(FrameTimeCount / 100.0));
                long taken = 0;
                double sumMs = 0;
                for (int i = _hist.Length - 1; i >= 0 && taken < want; i--)
                {
                    if (_hist[i] == 0) continue;
                    long n = Math.Min(_hist[i], want - taken);
                    sumMs += n * (i * HistStepMs);
                    taken += n;
                }
                double avgMs = taken > 0 ? sumMs / taken : 0;
                return avgMs > 0 ? 1000.0 / avgMs : double.NaN;
            }
        }

        public void AddFrame(TimeSpan t)
        {
            if (FrameCount == 0)
            {
                _first = t;
                _secondStart = t;
            }
            _last = t;
            FrameCount++;
            _framesInSecond++;

            double span = (t - _secondStart).TotalSeconds;
            if (span >= 1)
            {
                double fps = _framesInSecond / span;
                // A window closes at the first frame at least one second after it started. That
                // frame is counted in the closing window, and the next window starts at its time
                // with zero frames. The first window also counts its own starting frame; later
                // windows do not. A later window of 60 frames over 1.0 s gives 60 fps.
                SampleCount++;
                // The first window is not counted, nor any window that starts inside the warm-up.
                if (SampleCount > 1 && (_secondStart - _first).TotalSeconds >= WarmupSeconds - 1e-9)
                {
                    // The 1e-9 tolerance lets a window starting exactly at the warm-up boundary
                    // count despite rounding. Min and max are seeded from the first counted
                    // window, so they stay NaN until one is counted. With no warm-up, the second
                    // window is the first to count.
                    if (_counted == 0)
                    {
                        MinFps = fps;
                        MaxFps = fps;
                    }
                    else
                    {
                        if (fps < MinFps) MinFps = fps;
                        if (fps > MaxFps) MaxFps = fps;
                    }
                    _fpsSum += fps;
                    _counted++;
                    AvgFps = _fpsSum / _counted;
                }
                _framesInSecond = 0;
                _secondStart = t;
            }
            Elapsed = _last - _first;
        }
    }

    // ---------------------------------------------------------------------
    // Clock-throttle reasons — NVML nvmlClocksThrottleReasons (u64)
    // ---------------------------------------------------------------------

    /// <summary>NVML's clocks_throttle_reasons bits. The values are forced by NVML.</summary>
    [System.Flags]
    public enum ThrottleReason : ulong
    {
        None = 0,
        GpuIdle = 0x1,
        AppClocksSetting = 0x2,
        SwPowerCap = 0x4,
        HwSlowdown = 0x8,
        SyncBoost = 0x10,
        SwThermalSlowdown = 0x20,
        HwThermalSlowdown = 0x40,
        HwPowerBrakeSlowdown = 0x80,
    }

    /// <summary>
    /// Reporting order for every decoded list: thermal reasons first, idle last. Bits outside these
    /// eight are never reported.
    /// </summary>
    private static readonly ThrottleReason[] ThrottleOrder =
    {
        ThrottleReason.HwThermalSlowdown,
        ThrottleReason.SwThermalSlowdown,
        ThrottleReason.HwPowerBrakeSlowdown,
        ThrottleReason.HwSlowdown,
        ThrottleReason.SwPowerCap,
        ThrottleReason.SyncBoost,
        ThrottleReason.AppClocksSetting,
        ThrottleReason.GpuIdle,
    };

    /// <summary>The throttle bits that are set, in reporting order.</summary>
    public static System.Collections.Generic.List<ThrottleReason> DecodeThrottle(ulong bits)
    {
        var list = new System.Collections.Generic.List<ThrottleReason>();
        foreach (var r in ThrottleOrder)
            if ((bits & (ulong)r) != 0) list.Add(r);
        return list;
    }

    public static string ThrottleName(ThrottleReason r) => ThrottleName(r, LanguageManager.IsEnglish);

    public static string ThrottleName(ThrottleReason r, bool en)
    {
        string Lx(string vi, string x) => en ? x : vi;
        switch (r)
        {
            case ThrottleReason.GpuIdle: return Lx("GPU nghỉ (GPU idle)", "GPU idle");
            case ThrottleReason.AppClocksSetting: return Lx("đặt xung ứng dụng (application clocks)", "application clocks setting");
            case ThrottleReason.SwPowerCap: return Lx("giới hạn điện (SW power cap)", "SW power cap");
            case ThrottleReason.HwSlowdown: return Lx("phần cứng hạ xung (HW slowdown)", "HW slowdown");
            case ThrottleReason.SyncBoost: return Lx("đồng bộ xung (sync boost)", "sync boost");
            case ThrottleReason.SwThermalSlowdown: return Lx("nóng - driver hạ xung (SW thermal slowdown)", "SW thermal slowdown");
            case ThrottleReason.HwThermalSlowdown: return Lx("quá nhiệt - phần cứng hạ xung (HW thermal slowdown)", "HW thermal slowdown");
            case ThrottleReason.HwPowerBrakeSlowdown: return Lx("nguồn ngoài phanh điện (HW power brake slowdown)", "HW power brake slowdown");
            // A combined flag value also lands here; names are for one reason at a time.
            default: return Lx("không rõ", "unknown");
        }
    }

    /// <summary>The reason to PRINT: a decoded name, not the raw bits.</summary>
    public static string DescribeThrottle(ulong? bits) => DescribeThrottle(bits, LanguageManager.IsEnglish);

    public static string DescribeThrottle(ulong? bits, bool en)
    {
        string Lx(string vi, string x) => en ? x : vi;
        if (bits is null) return Lx("không đọc được", "not available");
        var list = DecodeThrottle(bits.Value);
        // A value with only bits outside the eight known reasons also reads as no clock reduction.
        if (list.Count == 0) return Lx("không giảm xung", "no clock reduction");
        var parts = new System.Collections.Generic.List<string>();
        foreach (var r in list) parts.Add(ThrottleName(r, en));
        return string.Join(", ", parts);
    }

    /// <summary>How often each throttle reason shows up in a series, as a percentage.</summary>
    public static System.Collections.Generic.List<(ThrottleReason Reason, double Percent)> ThrottleShares(
        System.Collections.Generic.IEnumerable<BurnSample> samples)
    {
        int total = 0;
        var counts = new System.Collections.Generic.Dictionary<ThrottleReason, int>();
        foreach (var s in samples)
        {
            // Only samples with a reading count toward the total: SwPowerCap in 5 of 20 readings
            // gives 25 %.
            if (s.Throttle is null) continue;
            total++;
            foreach (var r in DecodeThrottle(s.Throttle.Value))
            {
                counts.TryGetValue(r, out int v);
                counts[r] = v + 1;
            }
        }
        var result = new System.Collections.Generic.List<(ThrottleReason, double)>();
        if (total == 0) return result;
        foreach (var r in ThrottleOrder)
            if (counts.TryGetValue(r, out int v)) result.Add((r, 100.0 * v / total));
        // List.Sort is not stable, so reasons with equal shares may not keep ThrottleOrder. A
        // sample can set several bits, so the shares can add up to more than 100.
        result.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        return result;
    }

    public static string ThrottleSummary(System.Collections.Generic.IReadOnlyList<BurnSample> samples)
    {
        bool any = false;
        foreach (var s in samples)
            if (s.Throttle is not null) { any = true; break; }
        // No readings at all and readings with no bit set give different texts.
        if (!any) return L("không đọc được (card không có NVML)", "not available (no NVML on this card)");
        var shares = ThrottleShares(samples);
        if (shares.Count == 0) return L("không giảm xung", "no clock reduction");
        var parts = new System.Collections.Generic.List<string>();
        foreach (var (r, p) in shares)
            parts.Add(L($"{ThrottleName(r)} {p.ToString("0", Inv)} % thời gian", $"{ThrottleName(r)} {p.ToString("0", Inv)} % of the time"));
        return string.Join(", ", parts);
    }

    // ---------------------------------------------------------------------
    // Temperature slope
    // ---------------------------------------------------------------------

    /// <summary>
    /// Least-squares slope of the temperature, in °C per minute.
    /// Positive while the card is still heating, near zero at steady state.
    /// NaN when there are not enough points.
    /// </summary>
    public static double TempSlopePerMinute(System.Collections.Generic.IList<(double T, double TempC)> pts)
    {
        int n = pts?.Count ?? 0;
        if (n < 2) return double.NaN;

        double sumT = 0, sumY = 0;
        foreach (var p in pts) { sumT += p.T; sumY += p.TempC; }
        double meanT = sumT / n, meanY = sumY / n;

        double num = 0, den = 0;
        foreach (var p in pts)
        {
            num += (p.T - meanT) * (p.TempC - meanY);
            den += (p.T - meanT) * (p.T - meanT);
        }
        // den is zero when every point has the same time. The scaling below reuses
        // VerdictWindowSeconds, so changing that constant also changes the slope unit.
        if (den <= 0) return double.NaN;

        // The slope is in °C per second; a verdict rule is written per minute.
        return num / den * VerdictWindowSeconds;
    }

    // ---------------------------------------------------------------------
    // The sentence — pass / needs review / fail
    // ---------------------------------------------------------------------

    public enum VerdictKind { Pass, Review, Fail }

    public sealed class Verdict
    {
        public VerdictKind Kind;
        public string Title => Kind switch
        {
            VerdictKind.Pass => L("ĐẠT", "PASS"),
            VerdictKind.Review => L("CẦN XEM", "NEEDS REVIEW"),
            _ => L("KHÔNG ĐẠT", "FAIL"),
        };
        public System.Collections.Generic.List<string> Reasons = new();
        /// <summary>Every measured value against its limit — shown whatever the verdict.</summary>
        public System.Collections.Generic.List<string> Method = new();
    }

    private static string F1(double v) => v.ToString("0.0", Inv);
    private static string F0(double v) => v.ToString("0", Inv);

    public static Verdict Evaluate(VerdictInput inp)
    {
        var v = new Verdict { Kind = VerdictKind.Pass };
        void Fail(string why) { v.Kind = VerdictKind.Fail; v.Reasons.Add(why); }
        // Review only moves Pass to Review; it never downgrades a Fail, and Fail overrides either.
        // Every call still adds its reason, so Reasons lists all findings in check order.
        void Review(string why) { if (v.Kind == VerdictKind.Pass) v.Kind = VerdictKind.Review; v.Reasons.Add(why); }

        var samples = inp.Samples ?? System.Array.Empty<BurnSample>();

        // 1) FAIL signals — the card cannot do this workload.
        v.Method.Add(L($"TDR / mất thiết bị: {(inp.Tdr ? "CÓ" : "không")} (phải: không)",
                       $"TDR / device lost: {(inp.Tdr ? "YES" : "no")} (required: no)"));
        if (inp.Tdr) Fail(L("GPU / driver mất thiết bị (TDR) dưới tải", "GPU / driver lost the device (TDR) under load"));
        v.Method.Add(L($"Lỗi tải 3D: {(inp.LoadError ? "CÓ" : "không")} (phải: không)",
                       $"3D load error: {(inp.LoadError ? "YES" : "no")} (required: no)"));
        if (inp.LoadError) Fail(L("tải 3D không chạy được hoặc dừng vì lỗi", "the 3D load could not run or stopped with an error"));

        // 2) Temperature reaches the auto-stop threshold → FAIL. No reading
        //    at all needs review and cannot count as a pass.
        double tempMax = double.NaN;
        // NaN readings are skipped. tempMax stays NaN only when no sample has a temperature,
        // including an empty list.
        foreach (var s in samples)
            if (!double.IsNaN(s.TempC) && (double.IsNaN(tempMax) || s.TempC > tempMax)) tempMax = s.TempC;
        if (double.IsNaN(tempMax))
        {
            v.Method.Add(L("Nhiệt cao nhất: không đọc được", "Peak temperature: not available"));
            Review(L("không đọc được nhiệt GPU — không kết luận được về nhiệt",
                     "GPU temperature not available — no thermal conclusion"));
        }
        else
        {
            // Reaching the threshold exactly fails, matching ShouldAutoStop, which stops at >= the
            // same value.
            bool tempFail = tempMax >= inp.TempThresholdC;
            v.Method.Add(L($"Nhiệt cao nhất {F1(tempMax)} °C (phải < ngưỡng tự dừng {F0(inp.TempThresholdC)} °C)",
                           $"Peak temperature {F1(tempMax)} °C (required: < auto-stop limit {F0(inp.TempThresholdC)} °C)"));
            if (tempFail) Fail(L($"nhiệt chạm ngưỡng tự dừng ({F1(tempMax)} °C ≥ {F0(inp.TempThresholdC)} °C)",
                                $"temperature reached the auto-stop limit ({F1(tempMax)} °C ≥ {F0(inp.TempThresholdC)} °C)"));
        }

        // 3) Temperature held steady over the last two minutes.
        double ran = inp.RanSeconds;
        // ran is the larger of RanSeconds and the latest sample time, so samples past the reported
        // duration still extend the windows.
        foreach (var s in samples) if (s.T > ran) ran = s.T;

        // A run under 120 s only gets a Method line here; missing stability neither fails nor
        // reviews.
        if (ran < ThermalWindowSeconds)
        {
            v.Method.Add(L($"Ổn định nhiệt: chưa đủ thời gian để kết luận ổn định nhiệt (chạy {F0(ran)} s, cần ≥ {F0(ThermalWindowSeconds)} s)",
                           $"Thermal stability: not enough time to conclude thermal stability (ran {F0(ran)} s, needs ≥ {F0(ThermalWindowSeconds)} s)"));
        }
        else
        {
            var pts = new System.Collections.Generic.List<(double, double)>();
            double tMin = double.NaN, tMax = double.NaN;
            foreach (var s in samples)
            {
                // Keeps the last 120 s: ran = 300 keeps T ≥ 180. Unreadable temperatures are
                // dropped.
                if (s.T < ran - ThermalWindowSeconds) continue;
                if (double.IsNaN(s.TempC)) continue;
                pts.Add((s.T, s.TempC));
                if (double.IsNaN(tMin) || s.TempC < tMin) tMin = s.TempC;
                if (double.IsNaN(tMax) || s.TempC > tMax) tMax = s.TempC;
            }

            if (pts.Count < 2)
            {
                v.Method.Add(L("Ổn định nhiệt 120 s cuối: không đọc được", "Thermal stability in the last 120 s: not available"));
                // When no temperature was read at all, the review was already added above, so it
                // is not added twice.
                if (!double.IsNaN(tempMax))
                    Review(L("không đọc được nhiệt trong 120 s cuối", "no temperature readings in the last 120 s"));
            }
            else
            {
                double band = tMax - tMin;
                double slope = TempSlopePerMinute(pts);
                v.Method.Add(L($"Ổn định nhiệt 120 s cuối: độ dốc {slope.ToString("0.00", Inv)} °C/phút (phải ≤ {StableSlopeCPerMin.ToString("0.0", Inv)}), biên độ {F1(band)} °C ({F1(tMin)}–{F1(tMax)} °C, phải ≤ {F0(StableTempDeltaC)} °C)",
                             $"Thermal stability in the last 120 s: slope {slope.ToString("0.00", Inv)} °C/min (required: ≤ {StableSlopeCPerMin.ToString("0.0", Inv)}), range {F1(band)} °C ({F1(tMin)}–{F1(tMax)} °C, required: ≤ {F0(StableTempDeltaC)} °C)"));
                // The slope is tested first and the band only if the slope passes, so at most one
                // stability reason is added. A rise of 0.6 °C/min breaks the 0.5 limit; a flat
                // trace swinging 2.5 °C breaks the 2 °C band.
                if (Math.Abs(slope) > StableSlopeCPerMin)
                {
                    Review(L($"nhiệt chưa ổn định: còn {(slope > 0 ? "tăng" : "giảm")} {Math.Abs(slope).ToString("0.00", Inv)} °C/phút trong 120 s cuối",
                                     $"temperature not stable: still {(slope > 0 ? "rising" : "falling")} {Math.Abs(slope).ToString("0.00", Inv)} °C/min in the last 120 s"));
                }
                else if (band > StableTempDeltaC)
                    Review(L("nhiệt chưa ổn định: dao động " + F1(band) + " °C trong 120 s cuối",
                             "temperature not stable: " + F1(band) + " °C swing in the last 120 s"));
            }
        }

        // Clocks: judged over the first and last window (up to 60 s each),
        // and the throttle reasons are counted in the last window.
        double winSec = Math.Min(VerdictWindowSeconds, ran / 2.0);
        double tFirst = double.NaN;
        foreach (var s in samples)
            if (double.IsNaN(tFirst) || s.T < tFirst) tFirst = s.T;
        if (double.IsNaN(tFirst)) tFirst = 0;

        double sumFirst = 0, sumLast = 0;
        int nFirst = 0, nLast = 0, nReadings = 0;
        var tally = new System.Collections.Generic.Dictionary<ThrottleReason, int>();
        foreach (var s in samples)
        {
            // The first window is measured forward from the earliest sample and the last window
            // back from ran. With winSec = min(60, ran / 2), a 90 s run uses 45 s windows: first
            // is T ≤ tFirst + 45, last is T ≥ 45. A sample on a shared edge falls in both. Clock
            // readings that are NaN or ≤ 0 stay out of both averages, but their throttle bits
            // still count in the last window.
            bool inFirst = s.T <= tFirst + winSec;
            bool inLast = s.T >= ran - winSec;
            if (!double.IsNaN(s.CoreMhz) && s.CoreMhz > 0)
            {
                if (inFirst) { sumFirst += s.CoreMhz; nFirst++; }
                if (inLast) { sumLast += s.CoreMhz; nLast++; }
            }
            if (inLast && s.Throttle is not null)
            {
                nReadings++;
                foreach (var r in DecodeThrottle(s.Throttle.Value))
                {
                    tally.TryGetValue(r, out int c);
                    tally[r] = c + 1;
                }
            }
        }

        // Runs under 20 s give winSec < 10 and skip the clock criterion. So does a window with no
        // usable clock reading. In both cases nothing is added to Reasons.
        if (winSec < 10 || nFirst == 0 || nLast == 0)
        {
            v.Method.Add(L("Xung nhân đầu / cuối: không đủ số đo — bỏ qua tiêu chí xung", "Core clock first / last: not enough readings — clock criterion skipped"));
        }
        else
        {
            double first = sumFirst / nFirst, last = sumLast / nLast;
            // Example: first 1800 MHz and last 1500 MHz give a ratio of 0.833, below MinClockRatio
            // 0.85, so a 17 % drop is reported. A last window faster than the first gives a ratio
            // above 1 and never triggers.
            double ratio = last / first;
            v.Method.Add(L($"Xung nhân TB {F0(winSec)} s cuối {F0(last)} MHz = {F0(ratio * 100)} % so với {F0(winSec)} s đầu {F0(first)} MHz (phải ≥ {F0(MinClockRatio * 100)} %)",
                           $"Average core clock last {F0(winSec)} s {F0(last)} MHz = {F0(ratio * 100)} % of first {F0(winSec)} s {F0(first)} MHz (required: ≥ {F0(MinClockRatio * 100)} %)"));
            if (ratio < MinClockRatio)
            {
                double drop = (1.0 - ratio) * 100;
                var reasons = new System.Collections.Generic.List<ThrottleReason>();
                foreach (var r in ThrottleOrder)
                {
                    if (r == ThrottleReason.GpuIdle) continue; // idle during measurement is not a throttle
                    // A reason counts only if it is set in at least 10 % of the last-window
                    // throttle readings. The integer test c * 10 >= nReadings avoids division: 50
                    // readings need c ≥ 5. GpuIdle is skipped above, so it never explains a drop.
                    if (tally.TryGetValue(r, out int c) && nReadings > 0 && c * 10 >= nReadings)
                        reasons.Add(r);
                }

                // A drop caused by the SW power cap alone is the laptop's
                // normal power limit, not a fault.
                if (reasons.Count == 1 && reasons[0] == ThrottleReason.SwPowerCap)
                {
                    v.Method.Add(L($"Xung tụt {F0(drop)} % chỉ do giới hạn điện (SW power cap) — giới hạn điện bình thường của laptop, bỏ qua",
                                   $"Clock dropped {F0(drop)} % only because of SW power cap — normal laptop power limit, ignored"));
                }
                else
                {
                    // With no reason over the 10 % mark the drop is still sent to review.
                    // nReadings == 0 means no throttle reading in the last window. NvmlCapable
                    // only picks the wording for that case.
                    string why = reasons.Count > 0
                        ? L("do " + string.Join(", ", reasons.ConvertAll(r => ThrottleName(r))),
                            "due to " + string.Join(", ", reasons.ConvertAll(r => ThrottleName(r))))
                        : (nReadings == 0
                            ? (inp.NvmlCapable ? L("không rõ lý do (không đọc được NVML)", "reason unknown (NVML not available)")
                                               : L("không rõ lý do (chỉ card NVIDIA báo lý do giảm xung)", "reason unknown (only NVIDIA cards report clock reduction reasons)"))
                            : L("không rõ lý do", "reason unknown"));
                    Review(L($"xung tụt {F0(drop)} % {why}", $"clock dropped {F0(drop)} % {why}"));
                }
            }
        }

        // 4) "Was the GPU loaded" — a green verdict over a card that never
        //    left idle measures nothing.
        if (!double.IsNaN(inp.AvgLoadPercent))
        {
            // A NaN load means unknown: then neither a Method line nor a reason is added. A load
            // of exactly 50 % passes.
            v.Method.Add(L($"Tải GPU TB {F0(inp.AvgLoadPercent)} % (phải ≥ {F0(MinAvgLoadForVerdict)} %)",
                           $"Average GPU load {F0(inp.AvgLoadPercent)} % (required: ≥ {F0(MinAvgLoadForVerdict)} %)"));
            if (!GpuWasLoaded(inp.AvgLoadPercent))
                Review(L($"GPU chưa được tải đầy (tải TB {F0(inp.AvgLoadPercent)} %)", $"GPU was not fully loaded (average load {F0(inp.AvgLoadPercent)} %)"));
        }

        return v;
    }

    // ---------------------------------------------------------------------
    // The 90 °C gate
    // ---------------------------------------------------------------------

    /// <summary>
    /// Should the load stop NOW because the card is too hot.
    /// NaN — the probe cannot say — is NOT a reason to stop.
    /// </summary>
    public static bool ShouldAutoStop(double tempC, double thresholdC)
    {
        // A temperature equal to the threshold stops the load.
        if (double.IsNaN(tempC)) return false;
        return tempC >= thresholdC;
    }

    // ---------------------------------------------------------------------
    // Duration clock
    // ---------------------------------------------------------------------

    /// <summary>mm:ss under an hour, hh:mm:ss past it.</summary>
    public static string FormatDuration(TimeSpan t)
    {
        // Hours are total hours, so 25 h 3 min shows "25:03:00" and 3725 s shows "01:02:05".
        if (t.TotalHours >= 1)
            return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        return t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
    }
}
