using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// NVIDIA driver facts through nvidia-smi (CSV queries): per-GPU name, driver, VBIOS, PCI bus,
/// max PCIe link, VRAM and max clocks; and fan speed per GPU.
/// </summary>
public static class NvidiaSmi
{
    private const string GpuFields = "name,driver_version,vbios_version,pci.bus_id,pcie.link.gen.max,pcie.link.width.max,memory.total,clocks.max.graphics,clocks.max.memory";

    /// <summary>Path of nvidia-smi.exe (System32, then the NVSMI folder); null when neither exists.</summary>
    public static string? ExePath()
    {
        foreach (var p in new[]
        {
            Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"),
        })
            if (File.Exists(p)) return p;
        return null;
    }

    public static List<NvGpuInfo> Query()
    {
        var exe = ExePath();
        if (exe is null) return new List<NvGpuInfo>();
        return ParseGpus(Run(exe, $"--query-gpu={GpuFields} --format=csv,noheader,nounits"));
    }

    public static List<NvGpuFan> QueryFan()
    {
        var exe = ExePath();
        if (exe is null) return new List<NvGpuFan>();
        return ParseFans(Run(exe, "--query-gpu=name,fan.speed --format=csv,noheader,nounits"));
    }

    /// <summary>One GPU a CSV line in GpuFields order; "[N/A]" and unparsable numbers stay unknown (NaN / "").</summary>
    public static List<NvGpuInfo> ParseGpus(string? csv)
    {
        var list = new List<NvGpuInfo>();
        foreach (var c in Lines(csv))
        {
            if (c.Length < 9) continue;
            list.Add(new NvGpuInfo
            {
                Name = Txt(c[0]), Driver = Txt(c[1]), Vbios = Txt(c[2]), PciBusId = Txt(c[3]),
                PcieGenMax = Txt(c[4]), PcieWidthMax = Txt(c[5]),
                VramMiB = Num(c[6]), MaxGraphicsMhz = Num(c[7]), MaxMemoryMhz = Num(c[8]),
            });
        }
        return list;
    }

    /// <summary>"name, percent" lines; GPUs without a fan reading ("[N/A]") are left out.</summary>
    public static List<NvGpuFan> ParseFans(string? csv)
        => Lines(csv).Where(c => c.Length >= 2 && !double.IsNaN(Num(c[1])))
            .Select(c => new NvGpuFan { Name = Txt(c[0]), Percent = Num(c[1]) }).ToList();

    private static IEnumerable<string[]> Lines(string? csv)
        => (csv ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => l.Split(',').Select(x => x.Trim()).ToArray());

    private static string Txt(string s) => s.StartsWith("[", StringComparison.Ordinal) ? "" : s;

    private static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;

    private static string Run(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p is null) return "";
            string o = ProcUtil.Read(p, 10000, out _);
            return p.HasExited && p.ExitCode == 0 ? o : "";
        }
        catch (Exception ex) { Diag.Silent("nvidia-smi", ex); return ""; }
    }
}
