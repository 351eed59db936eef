using System.Diagnostics;
using System.IO;

namespace SysInfoWpf.Services;

/// <summary>
/// Access to Intel's Level Zero runtime (ze_loader.dll). Finding the loader is real; the device
/// measurement itself (queues, copies, latency) is a stand-in, since that native code is not in
/// the source: it returns a result that says it could not measure, so the NPU test reports the
/// step as not measured instead of inventing numbers.
/// </summary>
public static class LevelZeroNpu
{
    private const string LoaderName = "ze_loader.dll";

    /// <summary>
    /// Path of ze_loader.dll: next to the NPU driver (its LevelZeroDriverPath folder) first, then
    /// System32. Empty when neither has it.
    /// </summary>
    public static string FindLoader(string? driverPath)
    {
        var dirs = new List<string>();
        if (!string.IsNullOrWhiteSpace(driverPath))
        {
            string p = Environment.ExpandEnvironmentVariables(driverPath.Trim().Trim('"'));
            dirs.Add(Directory.Exists(p) ? p : Path.GetDirectoryName(p) ?? "");
        }
        dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
        foreach (var d in dirs)
        {
            if (string.IsNullOrEmpty(d)) continue;
            string f = Path.Combine(d, LoaderName);
            if (File.Exists(f)) return f;
        }
        return string.Empty;
    }

    /// <summary>Stand-in for the Level Zero NPU measurement: reports that it did not run.</summary>
    public static LevelZeroNpuResult Run(string loaderPath, CancellationToken ct, int latencyRounds, ulong copyBytes, int copyRounds)
    {
        var r = new LevelZeroNpuResult { LoaderPath = loaderPath ?? "" };
        try
        {
            if (File.Exists(loaderPath)) r.LoaderVersion = FileVersionInfo.GetVersionInfo(loaderPath).FileVersion ?? "";
        }
        catch (Exception ex) { Diag.Silent("LevelZeroNpu.Version", ex); }
        r.Error = "đo qua Level Zero chưa có trong bản này";
        return r;
    }

    /// <summary>Stand-in: the integrated-GPU query through Level Zero is not available, so null.</summary>
    public static IgpuL0Info? ReadIntegratedGpu() => null;
}
