using System;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services
{
    public sealed partial class Collector
    {
        // Per-core sensor ("Core #3", "P-Core #1", "E-Core #4"), not a package, bus or average value.
        static bool CoreSensors(SensorReading r) => Regex.IsMatch(r.Name ?? "", @"^(?:[PE]-)?Core #\d+", RegexOptions.IgnoreCase);

        // WMI Win32_PhysicalMemory.FormFactor as text, e.g. 12 → "SODIMM"; "" when not reported.
        private static string RamFormFactor(WmiObj m)
        {
            int ff = (int)m.L("FormFactor");
            return ff > 0 && FormMap.TryGetValue(ff, out var t) ? t : "";
        }
    }
}
