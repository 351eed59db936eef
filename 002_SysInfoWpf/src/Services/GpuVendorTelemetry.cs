namespace SysInfoWpf.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static GpuBurnInCore;

public static class GpuVendorTelemetry
{
    /// <summary>
    /// Picks the English text when the UI language is English, otherwise the Vietnamese one; every
    /// user-facing string here goes through it.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Vendor có NVML → nguồn số liệu GPU ưu tiên cho NVIDIA là NVML (nvmlDevice*), có LHM/D3DKMT bù phía sau.</summary>
    public static bool HasNvml(GpuVendor v) => v == GpuVendor.Nvidia;

    /// <summary>Tên LibreHardwareMonitorLib.HardwareType tương ứng với vendor, để chọn card đúng khi rig có nhiều GPU. null = không biết.</summary>
    public static string? LhmHardwareType(GpuVendor v) => v switch
    {
        GpuVendor.Intel => "GpuIntel",
        GpuVendor.Amd => "GpuAmd",
        GpuVendor.Nvidia => "GpuNvidia",
        _ => null,
    };

    /// <summary>PCI vendor id → vendor.</summary>
    public static GpuVendor VendorFromPciId(uint vendorId) => vendorId switch
    {
        0x10DE => GpuVendor.Nvidia,
        0x8086 => GpuVendor.Intel,
        0x1002 or 0x1022 => GpuVendor.Amd,
        _ => GpuVendor.Unknown,
    };

    /// <summary>Nguồn dùng cho từng chỉ số của một vendor.</summary>
    public readonly struct Plan
    {
        public readonly Source Load, Temp, Clock, Power;
        public readonly bool ThrottleReasons;
        /// <summary>Dùng lại cảm biến nhiệt CPU-package (iGPU không có cảm biến riêng đáng tin). Phải báo trên HUD: dao động theo nhiệt CPU, không theo hạt GPU.</summary>
        public readonly bool TempMayBeCpuPackage;
        /// <summary>
        /// Parameter order is load, temp, clock, power, then the throttle-reasons flag and the
        /// CPU-package flag; PlanFor passes them by position.
        /// </summary>
        public Plan(Source load, Source temp, Source clock, Source power, bool thr, bool cpuPkg)
        { Load = load; Temp = temp; Clock = clock; Power = power; ThrottleReasons = thr; TempMayBeCpuPackage = cpuPkg; }
    }

    public enum Source { None, Nvml, Lhm, Windows }

    /// <summary>NVIDIA: tải/nhiệt/xung/công suất đều đi qua NVML. GPU còn lại: tải từ bộ đếm Windows, nhiệt/xung/công suất từ LHM.</summary>
    public static Plan PlanFor(GpuVendor v, bool discrete) => v == GpuVendor.Nvidia
        ? new Plan(Source.Nvml, Source.Nvml, Source.Nvml, Source.Nvml, true, false)
        : new Plan(Source.Windows, Source.Lhm, Source.Lhm, Source.Lhm, false, !discrete);

    /// <summary>Nhãn nguồn: dùng tên gốc (NVML/LHM/Windows) cho cả hai ngôn ngữ — chữ viết tắt kỹ thuật, không phiên dịch.</summary>
    public static string SourceName(Source s) => s switch
    {
        Source.Windows => "Windows",
        Source.Lhm => "LHM",
        Source.Nvml => "NVML",
        _ => "",
    };

    /// <summary>
    /// Returns an empty string for None, so a label never ends with a dangling " · " separator.
    /// </summary>
    public static string SourceTag(Source s) => s == Source.None ? "" : " · " + SourceName(s);

    /// <summary>
    /// Rejects missing, NaN and out-of-range percentages; 0 and 100 themselves are accepted.
    /// </summary>
    private static bool Ok(double? v) => v.HasValue && !double.IsNaN(v.Value) && v.Value >= 0 && v.Value <= 100;

    /// <summary>Tải GPU (%): NVIDIA → NVML → LHM → Windows; vendor khác → Windows → LHM. Loại mẫu rỗng/ngoài 0-100.</summary>
    public static (double? Pct, Source Src) ResolveLoad(GpuVendor v, double? nvmlUtil, double? lhmLoad, double? winLoad)
    {
        if (v == GpuVendor.Nvidia)
        {
            if (Ok(nvmlUtil)) return (nvmlUtil, Source.Nvml);
            if (Ok(lhmLoad)) return (lhmLoad, Source.Lhm);
            if (Ok(winLoad)) return (winLoad, Source.Windows);
        }
        else
        {
            // Non-NVIDIA vendors never look at an NVML value, and LHM is only their second choice.
            if (Ok(winLoad)) return (winLoad, Source.Windows);
            if (Ok(lhmLoad)) return (lhmLoad, Source.Lhm);
        }
        // Reached when every candidate failed Ok; the caller gets no value and Source.None.
        return (null, Source.None);
    }

    /// <summary>Mức dùng VRAM (%) — cùng thứ tự ưu tiên với tải, không có mẫu NVML.</summary>
    public static (double? Pct, Source Src) ResolveVramLoad(GpuVendor v, double? lhmLoad, double? winLoad) => ResolveLoad(v, null, lhmLoad, winLoad);

    /// <summary>Gán nguồn theo tên nguồn công suất ("NVML"/"LHM"); khác → None.</summary>
    public static Source PowerSourceFrom(string? s) => string.Equals(s, "NVML", StringComparison.OrdinalIgnoreCase) ? Source.Nvml
        : string.Equals(s, "LHM", StringComparison.OrdinalIgnoreCase) ? Source.Lhm : Source.None;

    /// <summary>Giải thích cho tooltip dòng Công suất: trung bình 1 s theo driver, có thể khác cột power.draw tức thời của nvidia-smi khi card nghỉ.</summary>
    public static string PowerTooltip(Source s) => s switch
    {
        Source.Nvml => L("Nguồn: NVML (nvmlDeviceGetPowerUsage, trung bình 1 s theo driver). Lúc card nghỉ, số này có thể khác cột power.draw tức thời của nvidia-smi.",
                         "Source: NVML (nvmlDeviceGetPowerUsage, 1 s average per the driver). While the card idles it can differ from nvidia-smi's instantaneous power.draw."),
        Source.Lhm => L("Nguồn: cảm biến GPU (LHM).", "Source: GPU sensor (LHM)."),
        _ => L("Không đọc được công suất GPU.", "GPU power not available."),
    };

    public static string DescribeThrottleHud(GpuVendor v, ulong? bits) => HasNvml(v) ? GpuBurnInCore.DescribeThrottle(bits) : L("không áp dụng (chỉ card NVIDIA)", "not applicable (NVIDIA only)");

    public static string ThrottleResultLine(GpuVendor v, IReadOnlyList<BurnSample> samples)
    {
        if (HasNvml(v))
        {
            // A null sample list is summarised as an empty one.
            string summary = GpuBurnInCore.ThrottleSummary(samples ?? Array.Empty<BurnSample>());
            return L("Lý do giảm xung (NVML): " + summary, "Clock reduction reasons (NVML): " + summary);
        }
        return L("Lý do giảm xung: không áp dụng (chỉ card NVIDIA có NVML) · nguồn số liệu: nhiệt / xung / điện từ LHM, tải từ bộ đếm Windows", "Clock reduction reasons: not applicable (NVML is NVIDIA only) · data sources: temperature / clock / power from LHM, load from the Windows counter");
    }

    /// <summary>
    /// Both bounds are exclusive: a reading of exactly 0 or 150 is discarded like NaN.
    /// </summary>
    private static bool OkTemp(double? t) => t.HasValue && !double.IsNaN(t.Value) && t.Value > 0 && t.Value < 150;

    /// <summary>Nhiệt GPU: NVIDIA → NVML hiện tại → NVML gần nhất → LHM. Vendor khác → LHM. Loại mẫu ngoài (0, 150).</summary>
    public static (double? Temp, Source Src) ResolveTemp(GpuVendor v, double? nvmlOwn, double? nvmlRecent, double? lhm)
    {
        if (HasNvml(v))
        {
            if (OkTemp(nvmlOwn)) return (nvmlOwn, Source.Nvml);
            // The last good NVML reading still outranks LHM when the current one is invalid.
            if (OkTemp(nvmlRecent)) return (nvmlRecent, Source.Nvml);
        }
        if (OkTemp(lhm)) return (lhm, Source.Lhm);
        return (null, Source.None);
    }

    /// <summary>
    /// A lastFailMs of zero or less means no failure was recorded, so a retry is due at once;
    /// otherwise after 30 s, e.g. a failure at 10 000 ms makes a retry due from 40 000 ms.
    /// </summary>
    public static bool NvmlRetryDue(long nowMs, long lastFailMs, long retryMs = 30_000)
        => lastFailMs <= 0 || nowMs - lastFailMs >= retryMs;

    /// <summary>
    /// Case-insensitive substring match in either direction, so "RTX 4070" matches "NVIDIA GeForce
    /// RTX 4070"; a blank name on either side never matches.
    /// </summary>
    private static bool NamesMatch(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && (a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 || b.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0);

    public enum TempFallback { None, Tile, CpuPackage }

    /// <summary>Nguồn nhiệt dự phòng: card rời chỉ dùng tile khi tile cũng là card rời cùng tên; iGPU dùng tile của iGPU, không có thì CPU-package.</summary>
    public static TempFallback ChooseTempFallback(bool gpuDiscrete, string? gpuName, bool tileAvailable, bool tileDiscrete, string? tileName)
    {
        // A discrete card never falls back to the CPU package; it uses a tile only if that tile is
        // also discrete and its name matches.
        if (gpuDiscrete)
            return tileAvailable && tileDiscrete && NamesMatch(gpuName, tileName)
                ? TempFallback.Tile
                : TempFallback.None;
        // An integrated GPU accepts any non-discrete tile without comparing names.
        if (tileAvailable && !tileDiscrete) return TempFallback.Tile;
        return TempFallback.CpuPackage;
    }

    /// <summary>Thứ tự cho ô chọn card: rời trước, rồi hạng cao hơn, rồi nhiều VRAM hơn.</summary>
    public static List<GpuInfo> OrderForPicker(IEnumerable<GpuInfo> gpus)
        => (gpus ?? Enumerable.Empty<GpuInfo>())
            .Where(g => g != null)
            .OrderByDescending(g => g.IsDiscrete)
            .ThenByDescending(g => (int)g.Tier)
            .ThenByDescending(g => g.VramBytes)
            .ToList();

    /// <summary>Mặc định khi chưa chọn: card rời đầu tiên → 0; danh sách rỗng → -1.</summary>
    public static int DefaultIndex(IReadOnlyList<GpuInfo> ordered)
    {
        if (ordered == null || ordered.Count == 0) return -1;
        for (int i = 0; i < ordered.Count; i++) if (ordered[i] != null && ordered[i].IsDiscrete) return i;
        // With no discrete card in the list, the first entry is the default.
        return 0;
    }

    /// <summary>Ngưỡng VRAM tối thiểu để coi adapter là card rời.</summary>
    public const long MinDiscreteDedicatedBytes = 1024L * 1024 * 1024;

    /// <summary>Thuần logic: chọn adapter rời có VRAM riêng lớn nhất, bỏ qua adapter phần mềm, GPU ảo và adapter dưới ngưỡng VRAM. Trả -1 = không có adapter phù hợp.</summary>
    public static int PickVramAdapter(IReadOnlyList<GpuStress.AdapterDesc>? adapters)
    {
        if (adapters is null) return -1;
        int best = -1;
        // Starting at 0 works because every candidate has already passed the 1 GiB floor.
        long bestVram = 0;
        for (int i = 0; i < adapters.Count; i++)
        {
            var a = adapters[i];
            if (a.IsSoftware || GpuStress.IsVirtualGpuVendor(a.VendorId)) continue;
            // The size floor is applied before the classifier is consulted.
            if (a.DedicatedVideoMemory < MinDiscreteDedicatedBytes) continue;
            var vendor = VendorFromPciId(a.VendorId);
            if (!GpuBurnInCore.ClassifyGpu(a.Name, vendor, a.DedicatedVideoMemory, "", "", true).IsDiscrete) continue;
            // Strict greater-than keeps the earliest adapter when two report the same dedicated
            // memory.
            if (a.DedicatedVideoMemory > bestVram) { bestVram = a.DedicatedVideoMemory; best = i; }
        }
        return best;
    }
}
