/*
 * Builds the GPU list by walking WMI video-controller rows, pairing each row with a DXGI adapter
 * to get its LUID and memory size, then handing the result to GpuBurnInCore.ClassifyGpu. When DXGI
 * gives no VRAM size, the code falls back to the display registry key and then to WMI's
 * AdapterRAM. A shared set of claimed LUIDs keeps two WMI rows from pairing with the same DXGI
 * adapter, so matching follows WMI's enumeration order. GetGpuSample separately reads live
 * temperature, load and power from the latest sensor readings, preferring NVML power on NVIDIA
 * cards and rejecting power values that fail the sanity gate. Small helpers report the DirectX
 * registry version and whether the Vulkan loader DLL exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Management;
using static SysInfoWpf.Services.GpuBurnInCore;
using static SysInfoWpf.Services.GpuStress;

namespace SysInfoWpf.Services
{
    // The inventory here is the burn-in classification of each video controller.
    using GpuInfo = GpuBurnInCore.GpuInfo;

    /// <summary>GPU inventory via WMI Win32_VideoController.</summary>
    public static class GpuInfoService
    {
        public static List<GpuInfo> GetGpus()
        {
            var list = new List<GpuInfo>();

            // DXGI supplies the LUID (perf counter basis) and dedicated VRAM without the WMI 32-bit overflow.
            List<AdapterDesc> dxgi;
            // A DXGI failure is logged and replaced with an empty list, which makes every row skip
            // matching and go straight to the registry and WMI fallbacks.
            try { dxgi = GpuStress.ListAdapters(); }
            catch (Exception ex) { Diag.Silent("GpuInfoService.Dxgi", ex); dxgi = new List<AdapterDesc>(); }
            // LUIDs already given to a WMI row; TryMatchDxgi excludes them, so identical cards get
            // distinct adapters in the order WMI returns the rows.
            var used = new HashSet<long>();

            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID, AdapterRAM, DriverVersion FROM Win32_VideoController");
                using var col = searcher.Get();
                // A failure on one row is swallowed by the inner catch so later controllers are
                // still listed, while a failure in the query itself leaves an empty or partial
                // list.
                foreach (ManagementObject mo in col)
                {
                    try
                    {
                        var name = mo["Name"] as string ?? "";
                        // Rows with no name are dropped and never reach the list.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        var pnp = mo["PNPDeviceID"] as string ?? "";
                        var driver = mo["DriverVersion"] as string ?? "";

                        // vram stays -1 until some source yields a positive size; vramSrc records
                        // which source supplied it and stays empty if none did.
                        long vram = -1; string vramSrc = "";
                        long dedicated = 0;
                        bool? dedBig = null;
                        // Match by PCI VEN/DEV/SUBSYS so WMI's row lines up with the right DXGI adapter.
                        if (TryMatchDxgi(dxgi, pnp, name, used, out var da))
                        {
                            // This variable carries the matched adapter's LUID, which becomes
                            // AdapterLuid; it stays 0 when no DXGI adapter matched.
                            dedicated = da.Luid;
                            used.Add(da.Luid);
                            // Adapters with at least 1L << 30 bytes (1,073,741,824) of dedicated
                            // memory report that alone; smaller ones report dedicated plus shared,
                            // e.g. 128 MiB dedicated and 8 GiB shared gives about 8.1 GiB. The
                            // flag is also passed on to ClassifyGpu.
                            dedBig = da.DedicatedVideoMemory >= (1L << 30);
                            vram = dedBig.Value ? da.DedicatedVideoMemory : da.DedicatedVideoMemory + da.SharedSystemMemory;
                            // If DXGI reports no memory, vram stays at 0 or below and the registry
                            // fallback still runs.
                            if (vram > 0) vramSrc = "DXGI";
                        }

                        // Fall back to the display-class registry key when DXGI has nothing.
                        if (vram <= 0)
                        {
                            var r = RegistryVram(pnp);
                            if (r > 0) { vram = r; vramSrc = "registry"; }
                        }

                        // Last resort is WMI's 32-bit AdapterRAM, which overflows to 4 GB on big cards.
                        if (vram <= 0)
                        {
                            try
                            {
                                var o = mo["AdapterRAM"];
                                if (o != null)
                                {
                                    var ram = Convert.ToUInt64(o);
                                    // Only values strictly between 0 and uint.MaxValue are taken,
                                    // so a saturated 32-bit reading is ignored and vram stays
                                    // unset.
                                    if (ram > 0 && ram < uint.MaxValue) { vram = (long)ram; vramSrc = "WMI AdapterRAM"; }
                                }
                            }
                            catch { }
                        }

                        // vram may still be -1 and dedBig null here when no source produced a
                        // size.
                        var g = GpuBurnInCore.ClassifyGpu(name, GpuBurnInCore.ParsePciVendor(pnp), vram, driver, pnp, dedBig);
                        g.AdapterLuid = dedicated;
                        g.VramSource = vramSrc;
                        list.Add(g);
                    }
                    catch { }
                    finally
                    {
                        // Disposing in finally releases the WMI object even when the row throws or
                        // is skipped by continue.
                        mo.Dispose();
                    }
                }
            }
            catch { }

            return list;
        }

        // Reads a 4-hex-digit PCI id that follows the given key (e.g. "VEN_" + digits).
        private static uint PnpHex(string pnpUpper, string key, int digits)
        {
            int i = pnpUpper.IndexOf(key, StringComparison.Ordinal);
            // Returns 0 when the key is absent or too few characters follow it; a failed hex parse
            // also yields 0 because TryParse sets the out value to 0. Example: in
            // "VEN_1234&DEV_ABCD" the key DEV_ with 4 digits reads ABCD hex, which is 43981.
            if (i < 0 || i + key.Length + digits > pnpUpper.Length) return 0;
            uint v;
            uint.TryParse(pnpUpper.Substring(i + key.Length, digits),
                System.Globalization.NumberStyles.HexNumber, null, out v);
            return v;
        }

        // Picks the DXGI adapter whose VEN/DEV (and SUBSYS, when several share the silicon) matches
        // the WMI row. Software adapters and already-claimed LUIDs are skipped.
        private static bool TryMatchDxgi(List<AdapterDesc> dxgi, string pnp, string name,
            HashSet<long> used, out AdapterDesc match)
        {
            match = default;
            if (dxgi == null || dxgi.Count == 0) return false;

            // The id is uppercased once so the ordinal search in PnpHex finds VEN_, DEV_ and
            // SUBSYS_ whatever their case was.
            var up = (pnp ?? "").ToUpperInvariant();
            uint ven = PnpHex(up, "VEN_", 4);
            uint dev = PnpHex(up, "DEV_", 4);
            uint sub = PnpHex(up, "SUBSYS_", 8);

            // An ID match needs a non-zero vendor; when ven reads 0 this list is empty and the
            // name comparison below takes over.
            var byId = dxgi.Where(a => !a.IsSoftware && !used.Contains(a.Luid)
                && ven != 0 && a.VendorId == ven && a.DeviceId == dev).ToList();
            // PCI ids read as 0 from some wrappers — a unique name is still a safe match then.
            if (byId.Count == 0)
                byId = dxgi.Where(a => !a.IsSoftware && !used.Contains(a.Luid)
                    && string.Equals((a.Name ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (byId.Count == 0) return false;

            // Two boards can share a GPU die, so SUBSYS tells them apart.
            var narrowed = byId.Where(a => sub != 0 && a.SubSysId == sub).ToList();
            // If SUBSYS narrows nothing, or sub is 0, the first ID or name candidate is used, so
            // among several identical boards the first unclaimed adapter in DXGI order wins.
            match = narrowed.Count > 0 ? narrowed[0] : byId[0];
            return true;
        }

        // WMI AdapterRAM is a 32-bit field and reads 4 GB on big cards; the display-class registry
        // key carries the real 64-bit number under HardwareInformation.qwMemorySize.
        private static long RegistryVram(string pnp)
        {
            try
            {
                // Returns -1 for a blank PNP id, a missing class key, no matching subkey, or any
                // registry error.
                if (string.IsNullOrWhiteSpace(pnp)) return -1;
                var id = pnp.ToUpperInvariant();
                using var cls = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                if (cls == null) return -1;

                foreach (var sub in cls.GetSubKeyNames())
                {
                    // Only four-character subkeys that start with a digit are treated as adapter
                    // instances; other subkeys under the class are skipped.
                    if (sub.Length != 4 || !char.IsDigit(sub[0])) continue;
                    using var k = cls.OpenSubKey(sub);
                    var matching = (k?.GetValue("MatchingDeviceId") as string ?? "").ToUpperInvariant();
                    // A subkey matches when the device id starts with its MatchingDeviceId, both
                    // uppercased. An empty MatchingDeviceId is skipped because every id would
                    // start with it. The first matching subkey with a positive size wins.
                    if (matching.Length == 0 || !id.StartsWith(matching, StringComparison.Ordinal)) continue;

                    var v = k.GetValue("HardwareInformation.qwMemorySize");
                    // The size may be stored as a QWORD, read here as a long, or as binary data,
                    // whose first 8 bytes are decoded in the machine's byte order.
                    if (v is long l && l > 0) return l;
                    if (v is byte[] raw && raw.Length >= 8)
                    {
                        long l8 = BitConverter.ToInt64(raw, 0);
                        if (l8 > 0) return l8;
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("GpuInfoService.RegistryVram", ex); }
            return -1;
        }

        /// <summary>
        /// Result of GetGpuSample. Each reading stays null when no plausible source was found, and
        /// PowerRejected can be true while PowerWatts is null.
        /// </summary>
        public sealed class GpuSensorSample
        {
            public double? TemperatureC;
            public double? LoadPercent;
            public double? PowerWatts;
            public bool PowerRejected;          // a power value existed but failed the TGP sanity gate
            public string PowerSource = "";     // "NVML" / "LHM"
        }

        /// <summary>Picks the best LHM GPU line for this card.</summary>
        public static GpuSensorSample GetGpuSample(string gpuName, GpuVendor vendor)
        {
            var s = new GpuSensorSample();
            try
            {
                // Only readings whose HardwareType starts with Gpu are considered; a null sensor
                // service or empty Latest gives an empty pool and an all-null sample.
                var all = (App.Sensors?.Latest ?? Array.Empty<SensorReading>())
                    .Where(x => x != null && (x.HardwareType ?? "").StartsWith("Gpu", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Prefer the card whose LHM name matches the selected GPU (multi-GPU safe).
                var pool = all;
                bool nameMatched = false;
                if (!string.IsNullOrWhiteSpace(gpuName))
                {
                    // Matching works in both directions as a case-insensitive substring, so a
                    // sensor named "X 100" matches a selected name "Vendor X 100" and the other
                    // way round.
                    var named = all.Where(x =>
                        !string.IsNullOrEmpty(x.Hardware) &&
                        ((x.Hardware ?? "").IndexOf(gpuName, StringComparison.OrdinalIgnoreCase) >= 0
                            || gpuName.IndexOf(x.Hardware ?? "", StringComparison.OrdinalIgnoreCase) >= 0))
                        .ToList();
                    if (named.Count > 0)
                    {
                        pool = named;
                        nameMatched = true;
                    }
                }

                // Without a name match, the pool narrows to the vendor's hardware type, with every
                // vendor other than Nvidia and Amd mapped to GpuIntel; for Unknown it stays as all
                // GPU sensors.
                if (!nameMatched && vendor != GpuVendor.Unknown)
                {
                    string hwType = vendor switch
                    {
                        GpuVendor.Nvidia => "GpuNvidia",
                        GpuVendor.Amd => "GpuAmd",
                        _ => "GpuIntel",
                    };
                    pool = all.Where(x => string.Equals(x.HardwareType, hwType, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // Temperature and load come only from the sensor pool; Preferred takes an exact
                // preferred name first, then the largest value whose name avoids the excluded
                // words.
                s.TemperatureC = Preferred(pool, SensorKind.Temperature,
                    preferNames: new[] { "GPU Core" },
                    excludeWords: new[] { "Hot", "Junction", "Memory", "Limit", "Max" });

                s.LoadPercent = Preferred(pool, SensorKind.Load,
                    preferNames: new[] { "GPU Core", "D3D 3D", "GPU 3D" },
                    excludeWords: new[] { "Memory", "Bus", "Power", "Video", "Copy" });

                // NVML/NvAPI can talk to the driver directly, so prefer its numbers on NVIDIA.
                bool isNvidia = vendor == GpuVendor.Nvidia || pool.Any(x => x.HardwareType == "GpuNvidia");

                // The NVML lookup key is the selected name, or the first pooled sensor's hardware
                // name when no name was given.
                string nvSrc = string.IsNullOrWhiteSpace(gpuName)
                    ? (pool.Select(x => x.Hardware).FirstOrDefault() ?? "")
                    : gpuName;
                // tgp is the known power limit for that key, or 0 when it is unknown or the card
                // is not NVIDIA; it feeds the plausibility check for both power sources.
                double tgp = isNvidia
                    ? (NvmlTelemetryService.KnownPowerLimitWatts(nvSrc) ?? 0)
                    : 0;
                if (isNvidia && NvmlTelemetryService.TryGetRecent(nvSrc, out var nv) && nv != null)
                {
                    if (nv.CurrentPowerWatts is double nw)
                    {
                        // NVML's own reported limit is used for the check when present, else tgp.
                        // A failing value marks PowerRejected and leaves PowerWatts null, so the
                        // sensor fallback can still try.
                        if (SensorSanity.PlausibleGpuPower(nw, nv.PowerLimitWatts ?? tgp, nvSrc)) { s.PowerWatts = nw; s.PowerSource = "NVML"; }
                        else s.PowerRejected = true;
                    }
                    // NVML temperature only fills a gap left by the sensors and must lie strictly
                    // between 0 and 150 °C.
                    if (s.TemperatureC == null && nv.TemperatureC is double nt && nt > 0 && nt < 150)
                        s.TemperatureC = nt;
                }

                if (s.PowerWatts == null)
                {
                    var pw = Preferred(pool, SensorKind.Power,
                        preferNames: new[] { "GPU Power (NVML)", "GPU Package", "GPU Power", "GPU Core" },
                        excludeWords: Array.Empty<string>());
                    // A sensor value failing the same check also sets PowerRejected, so
                    // PowerRejected can stay true from an NVML rejection even when this value is
                    // accepted.
                    if (pw is double wpos) { if (SensorSanity.PlausibleGpuPower(wpos, tgp, nvSrc)) { s.PowerWatts = wpos; s.PowerSource = "LHM"; } else s.PowerRejected = true; }
                }
            }
            catch (Exception ex) { Diag.Silent("GpuInfoService.GetGpuSample", ex); }
            // Any exception is logged, and the partly filled sample is returned instead of being
            // thrown.
            return s;
        }

        private static double? Preferred(List<SensorReading> readings, SensorKind kind, string[] preferNames, string[] excludeWords)
        {
            // Readings failing SensorSanity.Plausible are dropped before either pass, so an
            // implausible reading with a preferred name cannot win.
            var pool = readings.Where(r => r.Kind == kind && SensorSanity.Plausible(kind, r.Value, r.Name ?? "")).ToList();

            // Names are tried in list order, so the first listed name present wins even if a later
            // one has a higher value.
            foreach (var n in preferNames)
            {
                var hit = pool.FirstOrDefault(r => string.Equals(r.Name, n, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit.Value;
            }

            double? best = null;
            foreach (var r in pool)
            {
                string nm = r.Name ?? "";
                if (excludeWords.Any(w => nm.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                // The fallback keeps the maximum, e.g. loads 12, 48 and 30 give 48; the result is
                // null when nothing survives the filters.
                if (best == null || r.Value > best) best = r.Value;
            }
            return best;
        }

        public static string GetDirectXVersion()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX");
                var ver = key?.GetValue("Version") as string;
                // Returns an empty string when the key or value is missing, blank or unreadable.
                return string.IsNullOrWhiteSpace(ver) ? "" : ver;
            }
            catch { return ""; }
        }

        public static bool IsVulkanRuntimeInstalled()
        {
            try
            {
                // The only test is whether vulkan-1.dll exists in the system folder; the file is
                // never loaded.
                var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vulkan-1.dll");
                return File.Exists(p);
            }
            catch { return false; }
        }
    }
}
