using System.Runtime.InteropServices;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// GPU side of the AI bench: the adapter list is read from DXGI and classified. The two
    /// device steps (opening D3D12 + DirectML on the GPU, and the FP32/FP16/INT8/bandwidth compute
    /// shaders) are stand-ins, because that native code is not in the source: they add rows saying
    /// the step was not measured, so the verdict reports "not measured" rather than made-up rates.
    /// </summary>
    public static partial class AiHardware
    {
        /// <summary>Hardware GPUs that DirectX can compute on, each with its AI support class.</summary>
        public static List<GpuAiAdapterInfo> ListGpuAiAdapters()
        {
            var list = new List<GpuAiAdapterInfo>();
            try
            {
                foreach (var a in GpuStress.ListAdapters())
                {
                    // Same discrete / integrated rule as the burn-in (APU and UHD names stay
                    // integrated even with a large reserved frame buffer).
                    string pnp = string.Format(System.Globalization.CultureInfo.InvariantCulture, @"PCI\VEN_{0:X4}&DEV_{1:X4}", a.VendorId, a.DeviceId);
                    bool discrete = GpuBurnInCore.ClassifyGpu(a.Name ?? "", GpuBurnInCore.ParsePciVendor(pnp), a.DedicatedVideoMemory,
                        "", pnp, a.DedicatedVideoMemory >= (1L << 30)).IsDiscrete;
                    ClassifyGpuAiStatic(a.VendorId, a.DeviceId, a.Name, discrete, (ulong)Math.Max(0, a.DedicatedVideoMemory),
                        out bool aiCores, out GpuAiSupportTier tier, out string engine, out string summary);
                    list.Add(new GpuAiAdapterInfo
                    {
                        Name = (a.Name ?? "").Trim(), Luid = a.Luid, VendorId = a.VendorId, DeviceId = a.DeviceId,
                        IsDiscrete = discrete,
                        VramGb = a.DedicatedVideoMemory / 1073741824.0, SharedGb = a.SharedSystemMemory / 1073741824.0,
                        HasDedicatedAiCores = aiCores, InitialTier = tier, AiEngineName = engine, AiSupportSummary = summary,
                    });
                }
                // Discrete cards first, as the bench picks the first one by default.
                list.Sort((x, y) => y.IsDiscrete.CompareTo(x.IsDiscrete));
            }
            catch (Exception ex) { Diag.Silent("AI.Gpu.List", ex); }
            return list;
        }

        /// <summary>Stand-in for the D3D12 / DirectML support probe on the GPU.</summary>
        private static void ProbeGpuD3D12AndDml(GpuAiAdapterInfo target, GpuAiBenchResult r, List<NpuCheck> C, CancellationToken ct)
        {
            r.SupportHeadline = target.AiSupportSummary;
            r.SupportDetail = target.AiEngineName;
            C.Add(new NpuCheck("DirectX 12 & DirectML trên GPU", NpuCheckState.Skip,
                "Bỏ qua - bản này chưa có bước mở thiết bị DirectX 12 / DirectML trên GPU", false));
        }

        /// <summary>Stand-in for the compute-shader throughput measurement (FP32 / FP16 / INT8 / bandwidth).</summary>
        private static void MeasureGpuComputeShaders(GpuAiAdapterInfo target, GpuAiBenchResult r, List<NpuCheck> C,
            Action<double, string>? progress, CancellationToken ct)
        {
            C.Add(new NpuCheck("Đo thông lượng AI trên GPU (FP32 / FP16 / INT8 / băng thông)", NpuCheckState.Skip,
                "Bỏ qua - bản này chưa có bộ đo compute shader trên GPU", false));
        }

        /// <summary>Releases a COM pointer and clears it.</summary>
        private static void ComRelease(ref IntPtr com)
        {
            if (com == IntPtr.Zero) return;
            Release(com);
            com = IntPtr.Zero;
        }
    }
}
