/*
 * Holds the results of an NPU check-and-benchmark run and renders them as a Vietnamese plain-text
 * report. ToText takes its verdict from NpuCatalog.Summarize over Checks. It prints each
 * measurement line only when its value is positive or non-empty, then lists every check with any
 * remediation hint from NpuRemediation.For.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SysInfoWpf.Services;

public sealed class NpuTestResult
{
    public NpuDevice? Device;
    public NpuArch? Arch;
    public DxAdapter? Adapter;
    public List<NpuCheck> Checks = new();
    public string SupportedDataTypes = "";   // kiểu dữ liệu Tensor điện toán hỗ trợ thực
    public string DmlFeatureLevel = "";      // cấp tính năng điện toán tối đa (DirectML)
    public bool MatMulRan;
    public double MatMulGflops;
    public double MatMulMaxAbsError;
    public double CommandRateOps;            // ops đồng bộ ngắn / giây
    public double Seconds;
    /// <summary>
    /// Set to local time when the object is built, so the report header shows creation time unless
    /// the caller overwrites it.
    /// </summary>
    public DateTime At = DateTime.Now;

    public LevelZeroNpuResult? LevelZero;
    public bool D3D12Opened;
    public int D3D12OpenHr;

    // Nguồn sự thật duy nhất của dòng "Đo qua …".
    public bool MeasuredViaLevelZero => LevelZero is { Ok: true } && !D3D12Opened;

    public double DeviceInitMs;
    public double DispatchLatencyUs;
    public double LatencyMedianUs;
    public double LatencyP50Us, LatencyP95Us, LatencyMinUs, LatencyMaxUs;
    public int LatencyFailedRounds;          // vòng bị timeout (>100 ms), tách khỏi p95
    public double MemoryAllocMb;
    public double MemoryBandwidthGbs;
    public double TimestampFreqMhz;
    public double? PeakLoadPercent;

    public string ToText()
    {
        // Only the verdict and analysis are used; the first tuple element is discarded.
        var (_, verdict, analysis) = NpuCatalog.Summarize(Checks);

        var s = new StringBuilder();
        s.AppendLine("KIỂM TRA TỔNG THỂ & ĐO HIỆU NĂNG NPU - " + At.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
        if (Device != null) s.AppendLine($"Thiết bị: {Device.Name}");
        if (Arch != null)
        {
            s.AppendLine($"Kiến trúc: {Arch.Display}" + (Arch.TopsText.Length > 0 ? $" · {Arch.TopsText} (theo dòng chip)" : ""));
            if (Arch.Engines.Length > 0) s.AppendLine($"Nhân xử lý AI: {Arch.Engines} · Hỗ trợ chuẩn: {Arch.Precision}");
        }
        // A zero or negative DispatchLatencyUs hides the whole latency line. The timeout suffix is
        // added only when LatencyFailedRounds is above zero.
        if (DispatchLatencyUs > 0)
            s.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Độ trễ điều phối lệnh NPU: {DispatchLatencyUs:0.0} µs trung bình · trung vị {LatencyMedianUs:0.0} µs · p95 {LatencyP95Us:0.0} µs · min {LatencyMinUs:0.0}–max {LatencyMaxUs:0.0} µs ({CommandRateOps:N0} lệnh/giây)")
                      + (LatencyFailedRounds > 0 ? $" · {LatencyFailedRounds} vòng timeout (>100ms, không tính)" : ""));
        // The label reads Level Zero only when LevelZero reported Ok and D3D12 was not opened;
        // otherwise it reads D3D12. Bandwidth is appended only when it is positive.
        if (MemoryAllocMb > 0)
            s.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Cấp phát bộ nhớ AI {(MeasuredViaLevelZero ? "Level Zero" : "D3D12")}: {MemoryAllocMb:0} MB thành công")
                      + (MemoryBandwidthGbs > 0 ? string.Create(CultureInfo.InvariantCulture, $" · Băng thông DMA: {MemoryBandwidthGbs:0.0} GB/s") : ""));
        // The null-forgiving operator holds because MeasuredViaLevelZero's property pattern
        // already requires LevelZero to be non-null.
        if (MeasuredViaLevelZero)
            s.AppendLine($"Đo qua Intel Level Zero: {LevelZero!.DeviceName} · ze_loader {LevelZero.LoaderVersion} ({LevelZero.LoaderPath}) · API {LevelZero.ApiVersion}");

        if (MatMulRan)
            s.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Nhân ma trận DirectML (GEMM 128×128×128): {MatMulGflops:0.0} GFLOPS · sai số tuyệt đối tối đa {MatMulMaxAbsError:E2}"));
        if (SupportedDataTypes.Length > 0)
            s.AppendLine($"Kiểu dữ liệu Tensor phần cứng (DirectML): {SupportedDataTypes}");

        s.AppendLine($"Kết luận: {verdict} - {analysis}");

        foreach (var c in Checks)
        {
            // The colon and Detail are added only when Detail is non-empty, so a check with no
            // detail prints just its state and title.
            s.AppendLine($"  [{StateText(c.State)}] {c.Title}" + (c.Detail.Length > 0 ? $": {c.Detail}" : ""));
            // A null hint adds nothing. Otherwise the cause is printed, then the steps numbered
            // from 1, e.g. three steps print as 1., 2., 3.
            var hint = NpuRemediation.For(c);
            if (hint != null)
            {
                s.AppendLine($"      Nguyên nhân: {hint.Cause}");
                for (var i = 0; i < hint.Steps.Length; i++)
                    s.AppendLine($"      {i + 1}. {hint.Steps[i]}");
                if (hint.UpdateHint.Length > 0)
                    s.AppendLine($"      Gợi ý: {hint.UpdateHint}");
            }
        }

        return s.ToString();
    }

    /// <summary>
    /// Any state other than the four named ones, for example an informational one, falls through to
    /// "THÔNG TIN".
    /// </summary>
    public static string StateText(NpuCheckState s)
        => s switch { NpuCheckState.Pass => "ĐẠT", NpuCheckState.Fail => "LỖI", NpuCheckState.Warn => "CẦN XEM", NpuCheckState.Skip => "BỎ QUA", _ => "THÔNG TIN" };
}
