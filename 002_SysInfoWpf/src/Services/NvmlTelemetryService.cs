using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Live NVIDIA telemetry through NVML (nvml.dll, shipped with the NVIDIA driver): temperature,
/// clocks, power, limits, throttle reasons, utilisation and memory of one GPU, addressed by its
/// PCI bus id. Each read is also kept per GPU name for a few seconds, so other parts (sensors,
/// burn-in, VRAM test) can reuse a recent batch with <see cref="TryGetRecent"/>. Without the NVIDIA
/// driver every call fails softly.
/// </summary>
public sealed class NvmlTelemetryService : IDisposable
{
    private const string Dll = "nvml.dll";
    private const int NVML_SUCCESS = 0;
    private const int NVML_ERROR_NOT_SUPPORTED = 3;
    private const int NVML_TEMPERATURE_GPU = 0;
    private const int NVML_CLOCK_GRAPHICS = 0;
    private const int NVML_CLOCK_MEM = 2;
    /// <summary>A cached batch older than this no longer counts as recent.</summary>
    private const long RecentMs = 5000;

    [StructLayout(LayoutKind.Sequential)] private struct Utilization { public uint Gpu, Memory; }
    [StructLayout(LayoutKind.Sequential)] private struct Memory { public ulong Total, Free, Used; }

    [DllImport(Dll)] private static extern int nvmlInit_v2();
    [DllImport(Dll)] private static extern int nvmlShutdown();
    [DllImport(Dll, CharSet = CharSet.Ansi)] private static extern int nvmlDeviceGetHandleByPciBusId_v2(string pciBusId, out IntPtr device);
    [DllImport(Dll)] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
    [DllImport(Dll)] private static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport(Dll)] private static extern int nvmlDeviceGetName(IntPtr device, byte[] name, uint length);
    [DllImport(Dll)] private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temp);
    [DllImport(Dll)] private static extern int nvmlDeviceGetClockInfo(IntPtr device, int type, out uint mhz);
    [DllImport(Dll)] private static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceGetEnforcedPowerLimit(IntPtr device, out uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceGetPowerManagementLimitConstraints(IntPtr device, out uint minMw, out uint maxMw);
    [DllImport(Dll)] private static extern int nvmlDeviceGetCurrentClocksThrottleReasons(IntPtr device, out ulong reasons);
    [DllImport(Dll)] private static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Utilization util);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out Memory mem);
    [DllImport(Dll)] private static extern int nvmlDeviceGetFanSpeed(IntPtr device, out uint percent);
    [DllImport(Dll)] private static extern int nvmlDeviceGetFieldValues(IntPtr device, int count, [In, Out] FieldValue[] values);

    private const uint NVML_FI_DEV_POWER_AVERAGE = 185, NVML_FI_DEV_POWER_INSTANT = 186;

    /// <summary>nvmlFieldValue_t: a value-type-tagged sample (the union is read as its 8 raw bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FieldValue { public uint FieldId, ScopeId; public long Timestamp, LatencyUsec; public int ValueType, NvmlReturn; public ulong Raw; }

    private static readonly ConcurrentDictionary<string, (NvmlTelemetryData Data, long Tick)> _recent = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, double> _powerLimits = new(StringComparer.OrdinalIgnoreCase);
    private static int _sessions;
    private static readonly object _sharedLock = new();
    private static NvmlTelemetryService? _shared;

    private bool _initialized;
    private bool _disposed;

    /// <summary>True while at least one NVML session is open in this process.</summary>
    public static bool SessionActive => Volatile.Read(ref _sessions) > 0;

    public enum FanReadResult { Ok, NoFan, Unavailable }

    /// <summary>Opens NVML. False when the NVIDIA driver (nvml.dll) is missing or refuses.</summary>
    public bool Initialize()
    {
        if (_initialized) return true;
        if (_disposed) return false;
        try
        {
            if (nvmlInit_v2() != NVML_SUCCESS) return false;
            _initialized = true;
            Interlocked.Increment(ref _sessions);
            return true;
        }
        catch (Exception ex) { Diag.Silent("Nvml.Init", ex); return false; }
    }

    /// <summary>
    /// One batch for the GPU at this PCI bus id ("0000:01:00.0"). A failed query leaves its
    /// value null and records its NVML code in ErrorCodes; no device gives Error.
    /// </summary>
    public NvmlTelemetryData Read(string pciBusId)
    {
        var d = new NvmlTelemetryData();
        if (!_initialized || _disposed) { d.Error = "NVML chưa khởi tạo"; return d; }
        try
        {
            int rc = nvmlDeviceGetHandleByPciBusId_v2(pciBusId, out IntPtr dev);
            if (rc != NVML_SUCCESS) { d.Error = "Không tìm thấy GPU NVIDIA tại " + pciBusId; d.ErrorCodes["handle"] = rc; return d; }
            Fill(dev, d);
            Remember(NameOf(dev), d);
        }
        catch (Exception ex) { d.Error = ex.Message; Diag.Silent("Nvml.Read", ex); }
        return d;
    }

    private static void Fill(IntPtr dev, NvmlTelemetryData d)
    {
        int rc;
        if ((rc = nvmlDeviceGetTemperature(dev, NVML_TEMPERATURE_GPU, out uint t)) == NVML_SUCCESS) d.TemperatureC = t; else d.ErrorCodes["temp"] = rc;
        if ((rc = nvmlDeviceGetClockInfo(dev, NVML_CLOCK_GRAPHICS, out uint g)) == NVML_SUCCESS) d.GraphicsClockMhz = g; else d.ErrorCodes["gclk"] = rc;
        if ((rc = nvmlDeviceGetClockInfo(dev, NVML_CLOCK_MEM, out uint m)) == NVML_SUCCESS) d.MemoryClockMhz = m; else d.ErrorCodes["mclk"] = rc;
        if ((rc = nvmlDeviceGetPowerUsage(dev, out uint p)) == NVML_SUCCESS) d.CurrentPowerWatts = p / 1000.0; else d.ErrorCodes["power"] = rc;
        // Instant and driver-averaged power come as field samples (older drivers refuse or lack the call: both stay null).
        var f = new[] { new FieldValue { FieldId = NVML_FI_DEV_POWER_INSTANT }, new FieldValue { FieldId = NVML_FI_DEV_POWER_AVERAGE } };
        try { rc = nvmlDeviceGetFieldValues(dev, f.Length, f); }
        catch (EntryPointNotFoundException) { rc = -1; }
        if (rc == NVML_SUCCESS)
        {
            d.PowerInstantWatts = GpuNvmlFormat.FieldMilliwattsToWatts(f[0].NvmlReturn, f[0].ValueType, f[0].Raw);
            d.PowerAverageWatts = GpuNvmlFormat.FieldMilliwattsToWatts(f[1].NvmlReturn, f[1].ValueType, f[1].Raw);
        }
        else d.ErrorCodes["fields"] = rc;
        if ((rc = nvmlDeviceGetEnforcedPowerLimit(dev, out uint lim)) == NVML_SUCCESS) d.PowerLimitWatts = lim / 1000.0; else d.ErrorCodes["limit"] = rc;
        if ((rc = nvmlDeviceGetPowerManagementLimitConstraints(dev, out _, out uint max)) == NVML_SUCCESS) d.PowerMaxLimitWatts = max / 1000.0; else d.ErrorCodes["limitmax"] = rc;
        if ((rc = nvmlDeviceGetCurrentClocksThrottleReasons(dev, out ulong thr)) == NVML_SUCCESS) d.ThrottleReasons = thr; else d.ErrorCodes["throttle"] = rc;
        if ((rc = nvmlDeviceGetUtilizationRates(dev, out Utilization u)) == NVML_SUCCESS) d.GpuUtilPercent = u.Gpu; else d.ErrorCodes["util"] = rc;
        if ((rc = nvmlDeviceGetMemoryInfo(dev, out Memory mem)) == NVML_SUCCESS) { d.MemoryUsedBytes = mem.Used; d.MemoryTotalBytes = mem.Total; } else d.ErrorCodes["mem"] = rc;
    }

    private static string NameOf(IntPtr dev)
    {
        var buf = new byte[96];
        if (nvmlDeviceGetName(dev, buf, (uint)buf.Length) != NVML_SUCCESS) return "";
        int n = Array.IndexOf(buf, (byte)0);
        return Encoding.ASCII.GetString(buf, 0, n < 0 ? buf.Length : n).Trim();
    }

    private static void Remember(string name, NvmlTelemetryData d)
    {
        if (string.IsNullOrEmpty(name) || !d.HasAnyData) return;
        _recent[name] = (d, Environment.TickCount64);
        if (d.PowerLimitWatts is double w && w > 0) _powerLimits[name] = w;
    }

    /// <summary>
    /// The batch read in the last few seconds for the GPU whose name matches (either name
    /// containing the other, ignoring case). False when none is recent.
    /// </summary>
    public static bool TryGetRecent(string? gpuName, out NvmlTelemetryData? data)
    {
        data = null;
        if (string.IsNullOrWhiteSpace(gpuName)) return false;
        long now = Environment.TickCount64;
        foreach (var kv in _recent)
        {
            if (now - kv.Value.Tick > RecentMs || !NamesMatch(kv.Key, gpuName)) continue;
            data = kv.Value.Data;
            return true;
        }
        return false;
    }

    /// <summary>The enforced power limit last read for this GPU, or null when never read.</summary>
    public static double? KnownPowerLimitWatts(string? gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName)) return null;
        foreach (var kv in _powerLimits)
            if (NamesMatch(kv.Key, gpuName)) return kv.Value;
        return null;
    }

    private static bool NamesMatch(string a, string b)
        => a.Contains(b.Trim(), StringComparison.OrdinalIgnoreCase) || b.Contains(a, StringComparison.OrdinalIgnoreCase);

    /// <summary>Fan speed (percent) of the first NVIDIA GPU through a shared NVML session.</summary>
    public static FanReadResult TryReadActiveFan(out double percent, out string? name)
    {
        percent = 0; name = null;
        try
        {
            NvmlTelemetryService s;
            lock (_sharedLock)
            {
                if (_shared == null)
                {
                    var fresh = new NvmlTelemetryService();
                    if (!fresh.Initialize()) return FanReadResult.Unavailable;
                    _shared = fresh;
                }
                s = _shared;
            }
            if (nvmlDeviceGetCount_v2(out uint count) != NVML_SUCCESS || count == 0) return FanReadResult.Unavailable;
            if (nvmlDeviceGetHandleByIndex_v2(0, out IntPtr dev) != NVML_SUCCESS) return FanReadResult.Unavailable;
            name = NameOf(dev);
            int rc = nvmlDeviceGetFanSpeed(dev, out uint pct);
            if (rc == NVML_ERROR_NOT_SUPPORTED) return FanReadResult.NoFan;
            if (rc != NVML_SUCCESS) return FanReadResult.Unavailable;
            percent = pct;
            return FanReadResult.Ok;
        }
        catch (Exception ex) { Diag.Silent("Nvml.Fan", ex); return FanReadResult.Unavailable; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (!_initialized) return;
        _initialized = false;
        Interlocked.Decrement(ref _sessions);
        try { nvmlShutdown(); }
        catch (Exception ex) { Diag.Silent("Nvml.Shutdown", ex); }
    }
}
