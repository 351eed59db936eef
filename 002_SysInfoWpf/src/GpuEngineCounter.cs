/*
 * Reads GPU load and memory use from Windows performance counters through pdh.dll and writes them
 * onto GpuInfo objects matched by adapter LUID. PdhGpuEngineCounter queries per-engine
 * utilization, which needs two collections before it yields values, limits collection to one per
 * 500 ms, and reduces per-engine sums to a per-adapter peak. PdhGpuMemoryCounter queries dedicated
 * and shared memory totals per adapter. Both follow the same cycle under a lock: Initialize opens
 * a query and takes a first collection, Sample collects again and returns a fresh or cached
 * per-LUID map, Apply copies it into GpuInfo, and Dispose closes the query. PdhNative copies the
 * native formatted counter array into managed PdhItem records, and PdhLuid converts the LUID text
 * in instance names to and from a 64-bit key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    /// <summary>
    /// Per-adapter result of one aggregation. TotalLoadPercent is the busiest single engine, not a
    /// sum, and LoadByEngineType keeps the busiest engine of each type.
    /// </summary>
    public sealed class GpuEngineLoad
    {
        public long AdapterLuid { get; set; }
        public double TotalLoadPercent { get; set; }
        public IReadOnlyDictionary<string, double> LoadByEngineType { get; set; }
        public int ActiveEngineCount { get; set; }
    }

    public sealed class PdhGpuEngineCounter : IDisposable
    {
        /// <summary>
        /// The (*) wildcard makes one counter handle return an array with one entry per instance;
        /// the regexes below pull the LUID, physical index, engine number and engine type out of
        /// each instance name.
        /// </summary>
        private const string EnginePath = @"\GPU Engine(*)\Utilization Percentage";

        /// <summary>
        /// Sample calls closer together than this return the cached map, so several callers in one
        /// refresh share a single collection.
        /// </summary>
        private const int MinSampleIntervalMs = 500;

        private readonly object _sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        private nint _query = IntPtr.Zero;
        private nint _counter = IntPtr.Zero;
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Counts PdhCollectQueryData calls, including failed ones; utilization values need two
        /// collections, which is why IsPrimed tests for 2.
        /// </summary>
        private int  _collectCount;
        /// <summary>
        /// -1 means no collection yet. Initialize sets it, so a Sample within 500 ms of setup
        /// returns the still-empty map.
        /// </summary>
        private long _lastCollectMs = -1;

        /// <summary>
        /// Replaced rather than mutated on each successful aggregation, so a map already handed to
        /// a caller never changes underneath it.
        /// </summary>
        private Dictionary<long, GpuEngineLoad> _last = new Dictionary<long, GpuEngineLoad>();

        private static readonly Regex PhysRegex = new Regex(
            @"_phys_(?<n>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex EngRegex = new Regex(
            @"_eng_(?<n>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex EngTypeRegex = new Regex(
            @"_engtype_(?<t>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public bool IsAvailable { get { return _initialized && !_disposed; } }

        public bool IsPrimed { get { return _collectCount >= 2; } }

        /// <summary>
        /// Repeat calls return true once set up and false after Dispose. On any failure it returns
        /// false with the handles reset to zero.
        /// </summary>
        public bool Initialize()
        {
            lock (_sync)
            {
                if (_disposed) return false;
                if (_initialized) return true;

                try
                {
                    uint rc = PdhNative.PdhOpenQueryW(null, IntPtr.Zero, out _query);
                    if (rc != PdhNative.ERROR_SUCCESS)
                    {
                        _query = IntPtr.Zero;
                        return false;
                    }

                    rc = PdhNative.PdhAddEnglishCounterW(_query, EnginePath, IntPtr.Zero, out _counter);
                    if (rc != PdhNative.ERROR_SUCCESS)
                    {
                        _counter = IntPtr.Zero;
                        // The half-built query is closed before returning false, so a later
                        // Initialize can open a new one without leaving this handle open.
                        PdhNative.PdhCloseQuery(_query);
                        _query = IntPtr.Zero;
                        return false;
                    }

                    // This collection only primes the counter and yields no usable values by
                    // itself, which is why _collectCount starts at 1.
                    PdhNative.PdhCollectQueryData(_query);
                    _collectCount = 1;
                    _lastCollectMs = _clock.ElapsedMilliseconds;

                    _initialized = true;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public IReadOnlyDictionary<long, GpuEngineLoad> Sample()
        {
            lock (_sync)
            {
                if (!_initialized || _disposed) return _last;

                long now = _clock.ElapsedMilliseconds;
                // Throttle example: after a collection at 1000 ms, a call at 1300 ms returns the
                // cached map and a call at 1550 ms collects again.
                if (_lastCollectMs >= 0 && (now - _lastCollectMs) < MinSampleIntervalMs)
                    return _last;

                try
                {
                    uint collect = PdhNative.PdhCollectQueryData(_query);
                    // Time and count advance even when the collection fails, so a failed call
                    // still restarts the interval and counts toward priming.
                    _lastCollectMs = now;
                    _collectCount++;
                    if (collect != PdhNative.ERROR_SUCCESS) return _last;

                    if (_collectCount < 2) return _last;

                    uint status;
                    // PDH_FMT_NOCAP100 lets per-instance values above 100 through; Aggregate caps
                    // the per-engine sum instead.
                    List<PdhItem> items = PdhNative.ReadCounterArray(_counter,
                        PdhNative.PDH_FMT_DOUBLE | PdhNative.PDH_FMT_NOCAP100, out status);
                    // A failed or empty read keeps the previous map instead of reporting every
                    // adapter as idle.
                    if (items == null) return _last;

                    _last = Aggregate(items);
                    return _last;
                }
                catch
                {
                    return _last;
                }
            }
        }

        public bool TryGetLoad(long adapterLuid, out GpuEngineLoad load)
        {
            return Sample().TryGetValue(adapterLuid, out load);
        }

        public void Apply(IEnumerable<GpuInfo> gpus)
        {
            if (gpus == null) return;

            IReadOnlyDictionary<long, GpuEngineLoad> loads = Sample();
            // Until two collections exist there is nothing meaningful to write, so the GpuInfo
            // values are left as they were.
            if (!IsPrimed) return;

            foreach (GpuInfo g in gpus)
            {
                if (g == null) continue;
                GpuEngineLoad load;
                // Once primed, an adapter with no valid instance in the map is written as 0.0
                // rather than left stale; other loads are rounded to one decimal.
                if (loads.TryGetValue(g.AdapterLuid, out load))
                    g.GpuLoadPercentage = Math.Round(load.TotalLoadPercent, 1);
                else
                    g.GpuLoadPercentage = 0.0;

                g.GpuLoadPercentageSource = DataSource.DriverReport;
            }
        }

        /// <summary>
        /// Works in two passes. First, valid, finite, non-negative readings are summed per engine
        /// key built from LUID, physical index, engine number and type, so several instances of the
        /// same engine add up. Second, each sum is capped at 100 and folded into its adapter.
        /// Example: two instances of LUID 5, engine 0, type 3D at 30 and 50 sum to 80; with engine
        /// 1, type Copy at 10, the result is TotalLoadPercent 80, LoadByEngineType {3D: 80, Copy:
        /// 10} and ActiveEngineCount 2.
        /// </summary>
        private static Dictionary<long, GpuEngineLoad> Aggregate(List<PdhItem> items)
        {
            var perEngine = new Dictionary<string, EngineAccumulator>(StringComparer.OrdinalIgnoreCase);
            foreach (PdhItem it in items)
            {
                // Entries whose status is not valid data are dropped.
                if (it.Status != PdhNative.PDH_CSTATUS_VALID_DATA) continue;

                double pct = it.Double;
                if (double.IsNaN(pct) || double.IsInfinity(pct) || pct < 0) continue;

                long luid;
                // An instance without a parsable LUID cannot be matched to an adapter and is
                // skipped.
                if (!PdhLuid.TryParse(it.Name, out luid)) continue;

                // Missing parts parse as -1 and a missing type as "Unknown", so an unusually named
                // instance still gets a stable key.
                int phys    = ParseInt(PhysRegex, it.Name, "n");
                int engNum  = ParseInt(EngRegex,  it.Name, "n");
                string type = ParseEngType(it.Name);

                string key = luid.ToString() + "|" + phys.ToString() + "|" + engNum.ToString()
                           + "|" + type;
                EngineAccumulator slot;
                if (!perEngine.TryGetValue(key, out slot))
                {
                    slot = new EngineAccumulator { Luid = luid, EngineType = type };
                    perEngine[key] = slot;
                }
                slot.Sum += pct;
            }

            var result = new Dictionary<long, GpuEngineLoad>();
            // Holds the same dictionary objects that LoadByEngineType exposes, kept with their
            // concrete type so they can still be written after the load is created.
            var types  = new Dictionary<long, Dictionary<string, double>>();
            foreach (EngineAccumulator acc in perEngine.Values)
            {
                double clipped = acc.Sum > 100.0 ? 100.0 : acc.Sum;

                GpuEngineLoad load;
                Dictionary<string, double> byType;
                if (!result.TryGetValue(acc.Luid, out load))
                {
                    byType = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    types[acc.Luid] = byType;
                    load = new GpuEngineLoad
                    {
                        AdapterLuid = acc.Luid,
                        TotalLoadPercent = 0.0,
                        ActiveEngineCount = 0,
                        LoadByEngineType = byType
                    };
                    result[acc.Luid] = load;
                }
                else
                {
                    byType = types[acc.Luid];
                }

                double prevType;
                // Several engines of one type, such as two Copy engines, report the busiest of
                // them, not their sum.
                if (!byType.TryGetValue(acc.EngineType, out prevType) || clipped > prevType)
                    byType[acc.EngineType] = clipped;

                if (clipped > load.TotalLoadPercent) load.TotalLoadPercent = clipped;
                // Counts engines, not types, whose capped load is above zero.
                if (clipped > 0) load.ActiveEngineCount++;
            }

            return result;
        }

        /// <summary>
        /// Returns the number from the first match, or -1 when the pattern is absent or the digits
        /// do not fit in an int.
        /// </summary>
        private static int ParseInt(Regex regex, string text, string group)
        {
            Match m = regex.Match(text);
            int value;
            if (m.Success && int.TryParse(m.Groups[group].Value, out value)) return value;
            return -1;
        }

        /// <summary>
        /// Takes everything after "_engtype_" up to the end of the name, trimmed; a missing or
        /// blank type becomes "Unknown".
        /// </summary>
        private static string ParseEngType(string text)
        {
            Match m = EngTypeRegex.Match(text);
            if (m.Success)
            {
                string t = m.Groups["t"].Value.Trim();
                if (t.Length > 0) return t;
            }
            return "Unknown";
        }

        /// <summary>
        /// After this, Initialize returns false and Sample keeps returning the last map. Only the
        /// query is closed; the counter field is just zeroed, since PdhCloseQuery also releases the
        /// counters added to that query.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _initialized = false;

                if (_query != IntPtr.Zero)
                {
                    try { PdhNative.PdhCloseQuery(_query); }
                    catch (Exception ex) { Diag.Silent("PdhGpuEngineCounter.Catch", ex); }
                    _query = IntPtr.Zero;
                }
                _counter = IntPtr.Zero;
            }
        }

        private sealed class EngineAccumulator
        {
            public long   Luid;
            public string EngineType;
            public double Sum;
        }
    }

    internal static class PdhNative
    {
        public const uint ERROR_SUCCESS = 0x00000000;
        public const uint PDH_MORE_DATA = 0x800007D2;
        public const uint PDH_NO_DATA = 0x800007D5;
        public const uint PDH_CALC_NEGATIVE_DENOMINATOR = 0x800007D6;
        public const uint PDH_CSTATUS_VALID_DATA = 0x00000000;
        public const uint PDH_CSTATUS_NEW_DATA = 0x00000001;
        public const uint PDH_FMT_DOUBLE = 0x00000200;
        public const uint PDH_FMT_LARGE = 0x00000400;
        public const uint PDH_FMT_NOCAP100 = 0x00008000;

        /// <summary>
        /// Each entry of the formatted array is read as 24 bytes: the instance-name pointer at
        /// offset 0, the 32-bit status at offset 8 and the 8-byte value at offset 16.
        /// </summary>
        private const int ItemStride = 24;
        private const int OffsetStatus = 8;
        private const int OffsetValue = 16;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        public static extern uint PdhOpenQueryW(string dataSource, IntPtr userData, out IntPtr query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        public static extern uint PdhAddEnglishCounterW(IntPtr query, string fullCounterPath,
            IntPtr userData, out IntPtr counter);

        [DllImport("pdh.dll")]
        public static extern uint PdhCollectQueryData(IntPtr query);

        [DllImport("pdh.dll")]
        public static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format,
            ref uint bufferSize, ref uint itemCount, IntPtr itemBuffer);

        [DllImport("pdh.dll")]
        public static extern uint PdhCloseQuery(IntPtr query);

        /// <summary>
        /// Uses the two-call pattern. A first call without a buffer reports the needed size through
        /// PDH_MORE_DATA, and the call is repeated with an allocated buffer. It returns null on any
        /// failure or when no items come back. Otherwise every entry, including its name string, is
        /// copied into managed PdhItem values before the finally block frees the buffer.
        /// </summary>
        public static List<PdhItem> ReadCounterArray(IntPtr counter, uint format, out uint pdhStatus)
        {
            uint bufferSize = 0;
            uint itemCount = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                pdhStatus = PdhGetFormattedCounterArrayW(counter, format, ref bufferSize,
                    ref itemCount, IntPtr.Zero);

                // The required size can grow between calls, so up to six retries are made, each
                // padding the reported size by a quarter plus 256 bytes; for example, a reported
                // 1000 bytes gives a 1506-byte buffer.
                for (int tries = 0; pdhStatus == PDH_MORE_DATA && tries < 6; tries++)
                {
                    if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero; }
                    uint padded = bufferSize + (bufferSize / 4) + 256;
                    buffer = Marshal.AllocHGlobal((int)padded);
                    bufferSize = padded;
                    itemCount = 0;
                    pdhStatus = PdhGetFormattedCounterArrayW(counter, format, ref bufferSize,
                        ref itemCount, buffer);
                }

                // A first call that succeeds without asking for a buffer leaves the buffer
                // unallocated and also ends here with null.
                if (pdhStatus != ERROR_SUCCESS || buffer == IntPtr.Zero || itemCount == 0)
                    return null;

                var list = new List<PdhItem>((int)itemCount);
                for (int i = 0; i < (int)itemCount; i++)
                {
                    IntPtr entry = IntPtr.Add(buffer, i * ItemStride);
                    IntPtr namePtr = Marshal.ReadIntPtr(entry);
                    string name = namePtr == IntPtr.Zero ? string.Empty
                                                         : Marshal.PtrToStringUni(namePtr);
                    uint itemStatus = (uint)Marshal.ReadInt32(entry, OffsetStatus);
                    // The same 8 bytes are kept both as an integer and reinterpreted as a double.
                    // Only the one matching the requested format is meaningful: the engine counter
                    // reads Double and the memory counter reads Large.
                    long raw = Marshal.ReadInt64(entry, OffsetValue);
                    list.Add(new PdhItem
                    {
                        Name = name ?? string.Empty,
                        Status = itemStatus,
                        Large = raw,
                        Double = BitConverter.Int64BitsToDouble(raw)
                    });
                }
                return list;
            }
            catch
            {
                pdhStatus = 0xFFFFFFFF;
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }

    internal static class PdhLuid
    {
        private static readonly Regex LuidRegex = new Regex(
            @"luid_0x(?<high>[0-9A-Fa-f]{1,8})_0x(?<low>[0-9A-Fa-f]{1,8})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Only the first "luid_0x&lt;high&gt;_0x&lt;low&gt;" match in the name counts, with one to
        /// eight hex digits per half; for example "luid_0x00000001_0x0000A2B3" gives 0x1_0000A2B3.
        /// </summary>
        public static bool TryParse(string instanceName, out long luid)
        {
            luid = 0;
            if (string.IsNullOrEmpty(instanceName)) return false;

            Match m = LuidRegex.Match(instanceName);
            if (!m.Success) return false;

            uint high, low;
            if (!uint.TryParse(m.Groups["high"].Value, NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out high)) return false;
            if (!uint.TryParse(m.Groups["low"].Value, NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out low)) return false;

            // Whatever its top bit, high lands unchanged in the upper 32 bits after the shift, and
            // low is zero-extended into the lower 32 bits.
            luid = ((long)(int)high << 32) | low;
            return true;
        }

        /// <summary>
        /// Reverses TryParse and always writes eight uppercase hex digits per half; for example
        /// 0x1_0000A2B3 gives "luid_0x00000001_0x0000A2B3".
        /// </summary>
        public static string Format(long luid)
        {
            uint high = (uint)(luid >> 32);
            uint low  = (uint)(luid & 0xFFFFFFFFL);
            return string.Format(CultureInfo.InvariantCulture, "luid_0x{0:X8}_0x{1:X8}", high, low);
        }
    }

    public sealed class PdhGpuMemoryCounter : IDisposable
    {
        private const string DedicatedPath = @"\GPU Adapter Memory(*)\Dedicated Usage";
        private const string SharedPath    = @"\GPU Adapter Memory(*)\Shared Usage";

        private readonly object _sync = new object();

        private nint _query = IntPtr.Zero;
        private nint _dedicatedCounter = IntPtr.Zero;
        private nint _sharedCounter = IntPtr.Zero;
        private bool _initialized;
        private bool _disposed;

        private Dictionary<long, GpuMemoryUsage> _last = new Dictionary<long, GpuMemoryUsage>();

        public bool IsAvailable { get { return _initialized && !_disposed; } }

        public bool Initialize()
        {
            lock (_sync)
            {
                if (_disposed) return false;
                if (_initialized) return true;

                try
                {
                    uint rc = PdhNative.PdhOpenQueryW(null, IntPtr.Zero, out _query);
                    if (rc != PdhNative.ERROR_SUCCESS)
                    {
                        _query = IntPtr.Zero;
                        return false;
                    }

                    // Either counter alone is enough. A counter that fails to add has its handle
                    // zeroed, so Sample skips it.
                    bool any = false;
                    if (PdhNative.PdhAddEnglishCounterW(_query, DedicatedPath, IntPtr.Zero,
                        out _dedicatedCounter) == PdhNative.ERROR_SUCCESS) any = true;
                    else _dedicatedCounter = IntPtr.Zero;

                    if (PdhNative.PdhAddEnglishCounterW(_query, SharedPath, IntPtr.Zero,
                        out _sharedCounter) == PdhNative.ERROR_SUCCESS) any = true;
                    else _sharedCounter = IntPtr.Zero;

                    if (!any)
                    {
                        PdhNative.PdhCloseQuery(_query);
                        _query = IntPtr.Zero;
                        return false;
                    }

                    // No collection count is kept here; Sample reads values on the very next
                    // collection.
                    PdhNative.PdhCollectQueryData(_query);
                    _initialized = true;
                    return true;
                }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
                catch { return false; }
            }
        }

        public IReadOnlyDictionary<long, GpuMemoryUsage> Sample()
        {
            lock (_sync)
            {
                if (!_initialized || _disposed) return _last;

                try
                {
                    uint collect = PdhNative.PdhCollectQueryData(_query);
                    // A PDH_NO_DATA result still goes on to read the counters, while any other
                    // failure keeps the previous map.
                    if (collect != PdhNative.ERROR_SUCCESS && collect != PdhNative.PDH_NO_DATA) return _last;

                    // Results go into a new map that replaces _last only when at least one item
                    // was read, so an empty read keeps the old values and maps already returned
                    // are never changed.
                    var fresh = new Dictionary<long, GpuMemoryUsage>();
                    bool gathered = false;

                    if (_dedicatedCounter != IntPtr.Zero)
                        gathered |= Accumulate(_dedicatedCounter, fresh, dedicated: true);
                    if (_sharedCounter != IntPtr.Zero)
                        gathered |= Accumulate(_sharedCounter, fresh, dedicated: false);

                    if (gathered) _last = fresh;
                    return _last;
                }
                catch
                {
                    return _last;
                }
            }
        }

        public void Apply(IEnumerable<GpuInfo> gpus)
        {
            if (gpus == null) return;

            IReadOnlyDictionary<long, GpuMemoryUsage> usage = Sample();
            foreach (GpuInfo g in gpus)
            {
                GpuMemoryUsage u;
                // GPUs whose LUID has no entry are left unchanged, whereas the engine counter
                // writes 0 for them.
                if (g == null || !usage.TryGetValue(g.AdapterLuid, out u)) continue;

                g.DedicatedMemoryUsedBytes = u.DedicatedUsedBytes;
                g.DedicatedMemoryUsedBytesSource = DataSource.DriverReport;
                g.SharedMemoryUsedBytes = u.SharedUsedBytes;
                g.SharedMemoryUsedBytesSource = DataSource.DriverReport;
            }
        }

        /// <summary>
        /// Adds each valid, non-negative instance's bytes to its adapter's dedicated or shared
        /// total, so several instances with one LUID sum together. The slot is stored back into the
        /// map after each addition.
        /// </summary>
        private static bool Accumulate(nint counter, Dictionary<long, GpuMemoryUsage> map, bool dedicated)
        {
            uint status;
            List<PdhItem> items = PdhNative.ReadCounterArray(counter,
                PdhNative.PDH_FMT_LARGE, out status);
            if (items == null) return false;

            bool any = false;
            foreach (PdhItem it in items)
            {
                if (it.Status != PdhNative.PDH_CSTATUS_VALID_DATA || it.Large < 0) continue;
                long luid;
                if (!PdhLuid.TryParse(it.Name, out luid)) continue;

                GpuMemoryUsage slot;
                if (!map.TryGetValue(luid, out slot))
                    slot = new GpuMemoryUsage { AdapterLuid = luid };

                if (dedicated) slot.DedicatedUsedBytes += (ulong)it.Large;
                else           slot.SharedUsedBytes    += (ulong)it.Large;

                map[luid] = slot;
                any = true;
            }
            return any;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _initialized = false;

                if (_query != IntPtr.Zero)
                {
                    try { PdhNative.PdhCloseQuery(_query); }
                    catch (Exception ex) { Diag.Silent("PdhGpuMemoryCounter.Catch", ex); }
                    _query = IntPtr.Zero;
                }
                _dedicatedCounter = IntPtr.Zero;
                _sharedCounter = IntPtr.Zero;
            }
        }
    }
}
