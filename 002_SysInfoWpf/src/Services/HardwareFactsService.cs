/*
 * Reads the CPU manufacturer, the computer's manufacturer and the GPU vendors through WMI once,
 * and shares the result. A Lazy task starts the read on the thread pool at the first GetAsync
 * call, and every later caller gets that same task. Values pass through HwVendorLogic before being
 * stored in HwFacts.
 */
using System;
using System.Management;
using System.Threading.Tasks;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services;

public static class HardwareFactsService
{
    /// <summary>
    /// Null while the read has not started, is still running or has failed. IsValueCreated is
    /// checked first, so this property never starts the read itself.
    /// </summary>
    public static HwFacts? Current => _task.IsValueCreated && _task.Value.IsCompletedSuccessfully
        ? _task.Value.Result : null;

    public static Task<HwFacts> GetAsync() => _task.Value;

    private static readonly Lazy<Task<HwFacts>> _task =
        new Lazy<Task<HwFacts>>(() => Task.Run(Read));

    private static HwFacts Read()
    {
        var cpu = ""; var oem = "";
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_Processor");
            using var rows = s.Get();
            // Keeps only the first row whose normalized value is non-empty; every row is disposed
            // as it is visited.
            foreach (ManagementObject row in rows)
                using (row)
                {
                    var m = row["Manufacturer"] as string;
                    if (cpu.Length == 0) cpu = HwVendorLogic.NormalizeCpu(m);
                }
        }
        catch (Exception ex) { Diag.Silent("HwFacts.cpu", ex); }

        // Each query has its own try block, so a WMI failure in one is only logged and the others
        // still fill their fields.
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_ComputerSystem");
            using var rows = s.Get();
            foreach (ManagementObject row in rows)
                using (row)
                {
                    var m = row["Manufacturer"] as string;
                    if (oem.Length == 0) oem = HwVendorLogic.NormalizeOem(m);
                }
        }
        catch (Exception ex) { Diag.Silent("HwFacts.oem", ex); }

        var f = new HwFacts { Cpu = cpu, Oem = oem };
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility FROM Win32_VideoController");
            using var rows = s.Get();
            foreach (ManagementObject row in rows)
                using (row)
                {
                    var g = HwVendorLogic.NormalizeGpu(row["Name"] as string, row["AdapterCompatibility"] as string);
                    if (g.Length > 0) f.Gpu.Add(g);
                }
        }
        catch (Exception ex) { Diag.Silent("HwFacts.gpu", ex); }

        Diag.Log("HwFacts", "Info", $"cpu={f.Cpu} oem={f.Oem} gpu={string.Join(",", f.Gpu)}");
        return f;
    }
}
