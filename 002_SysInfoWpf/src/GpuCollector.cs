using System.Globalization;
using System.Management;
using SysInfoWpf.Services;

namespace SysInfoWpf;

/// <summary>
/// Source of the GPU page: lists the graphics adapters (DXGI hardware adapters, plus PCI display
/// devices that have no working driver), fills each with the driver's facts and the spec
/// database row, then keeps load and memory use (Windows GPU counters) and the temperature the
/// driver reports current. A discrete card that stays idle is left alone (telemetry suspended)
/// so polling does not keep it awake.
/// </summary>
public sealed class GpuCollector : IDisposable
{
    /// <summary>How often load and memory counters are applied to the cards.</summary>
    private const int TelemetryIntervalMs = 1000;

    private readonly object _sync = new();
    private List<GpuInfo> _gpus = new();
    private PdhGpuEngineCounter? _engine;
    private PdhGpuMemoryCounter? _memory;
    private Timer? _timer;
    private readonly Dictionary<long, GpuTelemetryGate> _gates = new();
    private volatile bool _disposed;
    private int _ticking;
    /// <summary>The UI thread's context, taken where the window makes the collector; null without one.</summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    /// <summary>Raised (on a worker thread) once the first adapter list is ready.</summary>
    public event EventHandler? Enumerated;

    /// <summary>Raised (on a worker thread) when <see cref="RefreshAdapters"/> finds cards added or gone.</summary>
    public event EventHandler<GpuAdaptersChangedEventArgs>? AdaptersChanged;

    /// <summary>Listens to <see cref="GpuSpecsDb.Reloaded"/> until disposed.</summary>
    public GpuCollector() => GpuSpecsDb.Reloaded += OnSpecsReloaded;

    /// <summary>A collector over cards already listed.</summary>
    internal GpuCollector(IEnumerable<GpuInfo> gpus) : this() => _gpus = gpus.ToList();

    /// <summary>Snapshot of the current cards.</summary>
    public IReadOnlyList<GpuInfo> Gpus { get { lock (_sync) return _gpus.ToArray(); } }

    /// <summary>Enumerates in the background, raises <see cref="Enumerated"/>, then starts the counters.</summary>
    public void Start()
    {
        Task.Run(() =>
        {
            try
            {
                var list = Enumerate();
                lock (_sync) _gpus = list;
            }
            catch (Exception ex) { Diag.Silent("GpuCollector.Start", ex); }
            if (_disposed) return;
            try { Enumerated?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { Diag.Silent("GpuCollector.Enumerated", ex); }
            StartTelemetry();
        });
    }

    /// <summary>Enumerates again and reports the cards that appeared or disappeared.</summary>
    public void RefreshAdapters()
    {
        if (_disposed) return;
        List<GpuInfo> fresh;
        try { fresh = Enumerate(); }
        catch (Exception ex) { Diag.Silent("GpuCollector.Refresh", ex); return; }

        GpuAdaptersChangedEventArgs? change;
        lock (_sync)
        {
            change = Diff(_gpus, fresh, out var current);
            _gpus = current;
        }
        if (change == null) return;
        try { AdaptersChanged?.Invoke(this, change); }
        catch (Exception ex) { Diag.Silent("GpuCollector.AdaptersChanged", ex); }
    }

    /// <summary>
    /// Compares the old list with a fresh enumeration by <see cref="KeyOf"/>: old cards still
    /// present are kept as they are (so their pages keep their state), new ones are added, missing
    /// ones removed. Null when nothing changed.
    /// </summary>
    public static GpuAdaptersChangedEventArgs? Diff(IReadOnlyList<GpuInfo> old, IReadOnlyList<GpuInfo> fresh, out List<GpuInfo> current)
    {
        var freshKeys = new HashSet<string>(fresh.Select(KeyOf), StringComparer.OrdinalIgnoreCase);
        var oldKeys = new HashSet<string>(old.Select(KeyOf), StringComparer.OrdinalIgnoreCase);
        var removed = old.Where(g => !freshKeys.Contains(KeyOf(g))).ToList();
        var added = fresh.Where(g => !oldKeys.Contains(KeyOf(g))).ToList();
        current = old.Where(g => freshKeys.Contains(KeyOf(g))).Concat(added).ToList();
        if (added.Count == 0 && removed.Count == 0) return null;
        return new GpuAdaptersChangedEventArgs(added, removed, current);
    }

    /// <summary>Identity of a card across enumerations: its adapter LUID, else its PnP id and name.</summary>
    public static string KeyOf(GpuInfo g)
        => g.AdapterLuid != 0
            ? "LUID:" + g.AdapterLuid.ToString(CultureInfo.InvariantCulture)
            : "PNP:" + (g.PnpInstanceId ?? string.Empty) + "|" + (g.Name ?? string.Empty);

    /// <summary>Short vendor name for a PCI vendor id; other ids show as hex.</summary>
    public static string VendorNameOf(uint vendorId) => vendorId switch
    {
        0x10DE => "NVIDIA",
        0x1002 or 0x1022 => "AMD",
        0x8086 => "Intel",
        0x5143 => "Qualcomm",
        0x106B => "Apple",
        0x1414 => "Microsoft",
        _ => string.Format(CultureInfo.InvariantCulture, "0x{0:X4}", vendorId),
    };

    // ── Enumeration ─────────────────────────────────────────────────────

    private sealed class WmiRow
    {
        public string Name = "", Pnp = "", Driver = "", Provider = "";
        public DateTime? DriverDate;
    }

    private static List<GpuInfo> Enumerate()
    {
        var list = new List<GpuInfo>();
        var rows = ReadControllers();
        var dxgi = GpuStress.ListAdapters();
        foreach (var a in dxgi)
        {
            var row = rows.FirstOrDefault(r => Hex(r.Pnp, "VEN_") == a.VendorId && Hex(r.Pnp, "DEV_") == a.DeviceId
                                               && (Hex(r.Pnp, "SUBSYS_", 8) == a.SubSysId || a.SubSysId == 0))
                      ?? rows.FirstOrDefault(r => Hex(r.Pnp, "VEN_") == a.VendorId && Hex(r.Pnp, "DEV_") == a.DeviceId);
            if (row != null) rows.Remove(row);
            var g = new GpuInfo
            {
                AdapterLuid = a.Luid, AdapterLuidSource = DataSource.HardwareDirect,
                VendorId = a.VendorId, VendorIdSource = DataSource.HardwareDirect,
                DeviceId = a.DeviceId, DeviceIdSource = DataSource.HardwareDirect,
                SubSysId = a.SubSysId, SubSysIdSource = DataSource.HardwareDirect,
                Name = (a.Name ?? string.Empty).Trim(), NameSource = DataSource.DriverReport,
                VendorName = VendorNameOf(a.VendorId), VendorNameSource = DataSource.HardwareDirect,
                DedicatedMemoryTotalBytes = (ulong)Math.Max(0, a.DedicatedVideoMemory), DedicatedMemoryTotalBytesSource = DataSource.DriverReport,
                SharedMemoryTotalBytes = (ulong)Math.Max(0, a.SharedSystemMemory), SharedMemoryTotalBytesSource = DataSource.DriverReport,
            };
            string pnp = row?.Pnp ?? string.Format(CultureInfo.InvariantCulture, @"PCI\VEN_{0:X4}&DEV_{1:X4}&SUBSYS_{2:X8}", a.VendorId, a.DeviceId, a.SubSysId);
            g.PciIdString = pnp; g.PciIdStringSource = DataSource.HardwareDirect;
            g.PnpInstanceId = row?.Pnp ?? string.Empty;
            if (row != null)
            {
                g.DriverVersion = row.Driver; g.DriverVersionSource = DataSource.DriverReport;
                if (row.DriverDate.HasValue) { g.DriverDate = row.DriverDate; g.DriverDateSource = DataSource.DriverReport; }
                if (row.Provider.Length > 0) { g.DriverProvider = row.Provider; g.DriverProviderSource = DataSource.DriverReport; }
            }
            var cls = GpuBurnInCore.ClassifyGpu(g.Name, GpuBurnInCore.ParsePciVendor(pnp), a.DedicatedVideoMemory,
                g.DriverVersion ?? string.Empty, pnp, a.DedicatedVideoMemory >= (1L << 30));
            g.IsDedicatedGpu = cls.IsDiscrete; g.IsDedicatedGpuSource = DataSource.DriverReport;
            ApplySpecs(g);
            list.Add(g);
        }

        // Display devices that Windows lists but DXGI does not (driver missing or failed).
        try
        {
            foreach (var dev in GpuPnpScanner.Scan())
            {
                if (list.Any(g => g.VendorId == dev.VendorId && g.DeviceId == dev.DeviceId)) continue;
                if (GpuStress.IsVirtualGpuVendor(dev.VendorId)) continue;
                var g = new GpuInfo
                {
                    VendorId = dev.VendorId, VendorIdSource = DataSource.HardwareDirect,
                    DeviceId = dev.DeviceId, DeviceIdSource = DataSource.HardwareDirect,
                    SubSysId = dev.SubSysId, SubSysIdSource = DataSource.HardwareDirect,
                    Name = dev.ResolvedName, NameSource = dev.NameFromPnp ? DataSource.DriverReport : DataSource.DatabaseRef,
                    VendorName = VendorNameOf(dev.VendorId), VendorNameSource = DataSource.HardwareDirect,
                    PciIdString = dev.InstanceId, PciIdStringSource = DataSource.HardwareDirect,
                    PnpInstanceId = dev.InstanceId,
                    IsDriverMissing = dev.IsDriverMissing,
                };
                var cls = GpuBurnInCore.ClassifyGpu(g.Name, GpuBurnInCore.ParsePciVendor(dev.InstanceId), -1, string.Empty, dev.InstanceId, null);
                g.IsDedicatedGpu = cls.IsDiscrete;
                ApplySpecs(g);
                list.Add(g);
            }
        }
        catch (Exception ex) { Diag.Silent("GpuCollector.Pnp", ex); }
        return list;
    }

    private static List<WmiRow> ReadControllers()
    {
        var rows = new List<WmiRow>();
        if (!OperatingSystem.IsWindows()) return rows;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID, DriverVersion, DriverDate, AdapterCompatibility FROM Win32_VideoController");
            using var col = searcher.Get();
            foreach (ManagementObject mo in col)
            {
                using (mo)
                {
                    var r = new WmiRow
                    {
                        Name = mo["Name"] as string ?? "",
                        Pnp = mo["PNPDeviceID"] as string ?? "",
                        Driver = mo["DriverVersion"] as string ?? "",
                        Provider = mo["AdapterCompatibility"] as string ?? "",
                    };
                    if (mo["DriverDate"] is string dd && dd.Length >= 8)
                    {
                        try { r.DriverDate = ManagementDateTimeConverter.ToDateTime(dd); } catch { }
                    }
                    rows.Add(r);
                }
            }
        }
        catch (Exception ex) { Diag.Silent("GpuCollector.Wmi", ex); }
        return rows;
    }

    private static uint Hex(string pnp, string key, int digits = 4)
    {
        string p = (pnp ?? string.Empty).ToUpperInvariant();
        int i = p.IndexOf(key, StringComparison.Ordinal);
        if (i < 0 || i + key.Length + digits > p.Length) return 0;
        return uint.TryParse(p.AsSpan(i + key.Length, digits), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v) ? v : 0;
    }

    /// <summary>
    /// Copies the spec database row onto the card (marked as database values) and records the
    /// match tier. A tier-3 reference (not in the database) only sets the tier.
    /// </summary>
    public static void ApplySpecs(GpuInfo g)
    {
        GpuSpecRecord rec;
        try { rec = GpuSpecsDb.FindSpecs(g.VendorId, g.DeviceId, g.Name); }
        catch (Exception ex) { Diag.Silent("GpuCollector.Specs", ex); return; }
        g.SpecMatchTier = rec.MatchTier;
        g.SpecTierLabel = rec.MatchTier switch
        {
            1 => GpuSpecsDb.TierLabelPciId,
            2 => GpuSpecsDb.TierLabelName,
            _ => GpuSpecsDb.TierLabelReference,
        };
        g.IsReferenceNominal = rec.MatchTier >= 3;
        if (rec.MatchTier >= 3) return;

        const DataSource R = DataSource.DatabaseRef;
        if (!string.IsNullOrEmpty(rec.Codename)) { g.Codename = rec.Codename; g.CodenameSource = R; g.ChipDie = rec.Codename; g.ChipDieSource = R; }
        if (!string.IsNullOrEmpty(rec.Architecture)) { g.Architecture = rec.Architecture; g.ArchitectureSource = R; }
        if (rec.ProcessNmValue.HasValue) { g.ProcessNm = rec.ProcessNmValue; g.ProcessNmSource = R; }
        if (!string.IsNullOrEmpty(rec.ProcessNm)) { g.ProcessNodeText = rec.ProcessNm; g.ProcessNodeTextSource = R; }
        if (rec.TransistorsMillion.HasValue) { g.TransistorsMillion = rec.TransistorsMillion; g.TransistorsMillionSource = R; }
        if (rec.TdpWatts.HasValue) { g.TdpWatts = rec.TdpWatts; g.TdpWattsSource = R; }
        if (!string.IsNullOrEmpty(rec.ShaderUnitName)) { g.ShaderUnitName = rec.ShaderUnitName; g.ShaderUnitNameSource = R; }
        if (!string.IsNullOrEmpty(rec.ShaderUnitLabel)) g.ShaderUnitLabel = rec.ShaderUnitLabel;
        if (rec.CountsKnown)
        {
            if (rec.ShadersCount.HasValue) { g.ShadersCount = rec.ShadersCount; g.ShadersCountSource = R; }
            if (rec.CudaCores.HasValue) { g.CudaCoresCount = rec.CudaCores; g.CudaCoresCountSource = R; }
            if (rec.RopsCount.HasValue) { g.RopsCount = rec.RopsCount; g.RopsCountSource = R; }
            if (rec.TmusCount.HasValue) { g.TmusCount = rec.TmusCount; g.TmusCountSource = R; }
            if (rec.Fp32Tflops.HasValue) { g.Fp32Tflops = rec.Fp32Tflops; g.Fp32TflopsSource = R; }
            if (rec.RtCores > 0) { g.RayTracingCoresCount = rec.RtCores; g.RayTracingCoresCountSource = R; }
            if (rec.TensorCores > 0) { g.TensorCoresCount = rec.TensorCores; g.TensorCoresCountSource = R; }
        }
        if (rec.BaseClockMhz.HasValue) { g.BaseClockMhz = rec.BaseClockMhz; g.BaseClockMhzSource = R; }
        if (rec.BoostClockMhz.HasValue) { g.BoostClockMhz = rec.BoostClockMhz; g.BoostClockMhzSource = R; }
        if (!string.IsNullOrEmpty(rec.MemoryType)) { g.MemoryType = rec.MemoryType; g.MemoryTypeSource = R; }
        if (rec.BusWidthBits.HasValue) { g.BusWidthBits = rec.BusWidthBits; g.BusWidthBitsSource = R; }
        if (rec.BandwidthGbps.HasValue) { g.BandwidthGbps = rec.BandwidthGbps; g.BandwidthGbpsSource = R; }
        if (!string.IsNullOrEmpty(rec.CudaComputeCapability)) { g.CudaComputeCapability = rec.CudaComputeCapability; g.CudaComputeCapabilitySource = R; }
        if (!string.IsNullOrEmpty(rec.TgpRange)) { g.TgpRange = rec.TgpRange; g.TgpRangeSource = R; }
        if (!string.IsNullOrEmpty(rec.PcieInterface)) { g.PcieInterface = rec.PcieInterface; g.PcieInterfaceSource = R; }
        if (!string.IsNullOrEmpty(rec.AiTopsText)) { g.AiPerformanceTops = rec.AiTopsText; g.AiPerformanceTopsSource = R; }
        if (!string.IsNullOrEmpty(rec.DisplayOutputs)) { g.DisplayOutputs = rec.DisplayOutputs; g.DisplayOutputsSource = R; }
        g.IsWorkstationGpu = rec.IsWorkstation;
    }

    /// <summary>
    /// The spec database changed ("resync hardware data"): each card's specs are applied again on
    /// the UI thread (inline when raised there or when there is none), so the open GPU page shows them.
    /// </summary>
    private void OnSpecsReloaded()
    {
        if (_disposed) return;
        var ui = _ui;
        if (ui == null || ui == SynchronizationContext.Current) ReapplySpecs();
        else ui.Post(_ => ReapplySpecs(), null);
    }

    private void ReapplySpecs()
    {
        if (_disposed) return;
        foreach (var g in Gpus) ApplySpecs(g);
    }

    // ── Telemetry ───────────────────────────────────────────────────────

    private void StartTelemetry()
    {
        if (_disposed || !OperatingSystem.IsWindows()) return;
        try
        {
            var engine = new PdhGpuEngineCounter();
            if (engine.Initialize()) _engine = engine; else engine.Dispose();
            var memory = new PdhGpuMemoryCounter();
            if (memory.Initialize()) _memory = memory; else memory.Dispose();
            if (_engine == null && _memory == null) return;
            _timer = new Timer(_ => Tick(), null, 0, TelemetryIntervalMs);
        }
        catch (Exception ex) { Diag.Silent("GpuCollector.Telemetry", ex); }
    }

    private void Tick()
    {
        if (_disposed || Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var gpus = Gpus;
            _engine?.Apply(gpus);
            _memory?.Apply(gpus);
            long now = Environment.TickCount64;
            foreach (var g in gpus) PollTemperature(g, now);
        }
        catch (Exception ex) { Diag.Silent("GpuCollector.Tick", ex); }
        finally { Volatile.Write(ref _ticking, 0); }
    }

    /// <summary>
    /// Idle gate and temperature of one card: a discrete card idle (under 1 % load) for
    /// <see cref="IdleSuspendMs"/> is marked "Idle / Telemetry Suspended" and not queried until it
    /// has been busy for <see cref="ResumeMs"/>; otherwise the driver's temperature is read.
    /// </summary>
    private void PollTemperature(GpuInfo g, long nowMs)
    {
        if (g.AdapterLuid == 0 || g.IsDriverMissing) return;
        bool suspended = false;
        if (g.IsDedicatedGpu)
        {
            if (!_gates.TryGetValue(g.AdapterLuid, out var gate))
                _gates[g.AdapterLuid] = gate = new GpuTelemetryGate(IdleSuspendMs, ResumeMs);
            gate.Update(g.GpuLoadPercentage < 1.0, nowMs);
            suspended = gate.Suspended;
            string state = suspended ? SuspendedState : ActiveState;
            if (!string.Equals(g.PowerStateDescription, state, StringComparison.Ordinal))
            {
                g.PowerStateDescription = state;
                g.PowerStateDescriptionSource = DataSource.DriverReport;
            }
        }
        if (!suspended && GpuKmtTemperature.TryRead(g.AdapterLuid, out double c))
        {
            g.GpuTemperatureC = Math.Round(c, 1);
            g.GpuTemperatureCSource = DataSource.DriverReport;
        }
        if (!g.TemperatureProbeDone) g.TemperatureProbeDone = true;
    }

    private const int IdleSuspendMs = 10_000;
    private const int ResumeMs = 2_000;
    /// <summary>The state text the GPU page and the glance panel read as "card asleep".</summary>
    private const string SuspendedState = "Idle / Telemetry Suspended";
    private const string ActiveState = "Active";

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        GpuSpecsDb.Reloaded -= OnSpecsReloaded;
        try { _timer?.Dispose(); } catch (Exception ex) { Diag.Silent("GpuCollector.Dispose", ex); }
        try { _engine?.Dispose(); } catch (Exception ex) { Diag.Silent("GpuCollector.Dispose", ex); }
        try { _memory?.Dispose(); } catch (Exception ex) { Diag.Silent("GpuCollector.Dispose", ex); }
    }
}
