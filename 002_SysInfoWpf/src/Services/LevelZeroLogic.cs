using System.Globalization;

namespace SysInfoWpf.Services;

/// <summary>Rules for reading the NPU through Intel Level Zero when DirectX 12 does not open it.</summary>
public static class LevelZeroLogic
{
    /// <summary>Level Zero is Intel's NPU runtime, so only Intel NPUs (vendor 0x8086) are probed.</summary>
    public static bool AppliesTo(int vendorId) => vendorId == 0x8086;

    /// <summary>
    /// Core clock in MHz from ze_device_properties coreClockRate. Drivers report MHz; a value
    /// above 100 000 is taken as Hz. Zero stays 0 (unknown).
    /// </summary>
    public static double ClockMhz(ulong raw)
    {
        if (raw == 0) return 0;
        return raw > 100_000 ? raw / 1_000_000.0 : raw;
    }

    /// <summary>
    /// New state of the "open DirectX 12 on the NPU" row once Level Zero measured the NPU: when
    /// the driver registers no DirectX 12 user-mode driver, DirectX 12 is not meant to open, so the
    /// row becomes Info (also when unknown); when it does register one, the failure stays worth a look (Warn). Null
    /// (row unchanged) when Level Zero did not measure.
    /// </summary>
    public static NpuCheckState? D3D12StateAfterLevelZero(bool? d3d12UmdRegistered, bool levelZeroOk)
    {
        if (!levelZeroOk) return null;
        return d3d12UmdRegistered == true ? NpuCheckState.Warn : NpuCheckState.Info;
    }

    /// <summary>Text of that row: why DirectX 12 refused and that the NPU works through Level Zero.</summary>
    public static string D3D12ByDesignText(string? driverVersion, string? infSection, int hr, double latencyMedianUs, double copyH2DGbs)
    {
        var inv = CultureInfo.InvariantCulture;
        string text = "D3D12CreateDevice từ chối (0x" + hr.ToString("X8", inv) + ") - driver NPU"
            + (string.IsNullOrWhiteSpace(driverVersion) ? "" : " " + driverVersion)
            + (string.IsNullOrWhiteSpace(infSection) ? "" : " (" + infSection + ")")
            + " cho ứng dụng dùng NPU qua Level Zero (OpenVINO / Windows ML), không qua DirectX 12";
        if (latencyMedianUs > 0) text += string.Format(inv, " · NPU vẫn phản hồi qua Level Zero: trung vị {0:0.0} µs", latencyMedianUs);
        if (copyH2DGbs > 0) text += string.Format(inv, " · sao chép {0:0.0} GB/s", copyH2DGbs);
        return text;
    }
}
