using System.Globalization;

namespace SysInfoWpf.Services;

/// <summary>Result of one GPU AI bench run: support class, measured rates and the check rows.</summary>
public sealed class GpuAiBenchResult
{
    public GpuAiAdapterInfo? Adapter;
    public DateTime At = DateTime.Now;
    public double Seconds;
    public GpuAiSupportTier SupportTier;
    public string SupportHeadline = "";
    public string SupportDetail = "";
    public bool HasDedicatedAiCores;
    public bool HasNativeFp16;
    public bool HasDp4aInt8;
    public string DmlFeatureLevel = "";
    public double DispatchLatencyUs;
    public double Fp32Gflops;
    public double Fp16Gflops;
    public double Int8Gops;
    /// <summary>True when the FP16 kernel's timing was not believable (driver shortened it).</summary>
    public bool Fp16Unreliable;
    public double MemoryBandwidthGbs;
    public List<NpuCheck> Checks { get; } = new();

    public double Fp32Tflops => Fp32Gflops / 1000.0;
    public double Fp16Tflops => Fp16Gflops / 1000.0;
    public double Int8Tops => Int8Gops / 1000.0;
    /// <summary>At least one throughput was measured on the GPU.</summary>
    public bool HasValidMeasurement => Fp32Gflops > 0 || Fp16Gflops > 0 || Int8Gops > 0;

    public string Summary => HasValidMeasurement
        ? string.Format(CultureInfo.InvariantCulture, "INT8: {0:N0} GOPS · FP16: {1:N0} GFLOPS · FP32: {2:N0} GFLOPS", Int8Gops, Fp16Gflops, Fp32Gflops)
        : (SupportHeadline.Length > 0 ? SupportHeadline : "Chưa đo được thông lượng AI của GPU");
}
