/*
 * Reads GPU temperature and fan speed directly from the display driver: it opens the adapter by
 * LUID, asks D3DKMTQueryAdapterInfo for a 64-byte performance block, and reads two 32-bit words
 * from it. TryReadPerf wraps each attempt in a per-LUID backoff kept in a dictionary under a lock.
 * A failed read blocks that LUID for 20 seconds, and a success clears the block. Once the adapter
 * is open, QueryOnce frees the buffer and closes the adapter in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Undocumented GDI path: D3DKMTQueryAdapterInfo(62) fills a 64-byte performance block from the display driver.
    /// The temperature word sits at +56 (degrees*10, or whole degrees on some layouts) and fan RPM at +48.
    /// </summary>
    public static class GpuKmtTemperature
    {
        private static readonly object Lock = new();
        /// <summary>
        /// Maps each LUID to the millisecond timestamp before which no new query is made; entries
        /// are removed on success and overwritten on failure.
        /// </summary>
        private static readonly Dictionary<long, long> NextTry = new();
        private const int KMTQAITYPE_ADAPTERPERFDATA = 62;
        private const int PerfDataSize = 64;
        private const int OffFanRpm = 48;
        private const int OffTemperature = 56;
        private const long RetryAfterMs = 20000;   // backoff so a locked/hostile adapter isn't hammered each sample

        /// <summary>
        /// Two 32-bit halves in native LUID layout; QueryOnce splits the long LUID into them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LUID { public uint LowPart; public int HighPart; }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_OPENADAPTERFROMLUID
        {
            public LUID AdapterLuid;
            public uint hAdapter;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_QUERYADAPTERINFO
        {
            public uint hAdapter;
            public int Type;
            public IntPtr pPrivateDriverData;
            public uint PrivateDriverDataSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_CLOSEADAPTER
        {
            public uint hAdapter;
        }

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern int D3DKMTOpenAdapterFromLuid(ref D3DKMT_OPENADAPTERFROMLUID pData);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO pData);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER pData);

        /// <summary>True only when the driver returned a plausible GPU die temperature.</summary>
        public static bool TryRead(long luid, out double celsius)
            => TryReadPerf(luid, out celsius, out _);

        /// <summary>Temperature plus fan RPM (0 when the driver left the fan word blank). Throttled per LUID.</summary>
        public static bool TryReadPerf(long luid, out double celsius, out int fanRpm)
        {
            celsius = 0;
            fanRpm = 0;
            // LUID 0 is rejected outright, without a query and without a backoff entry.
            if (luid == 0) return false;
            // Converts Stopwatch ticks to milliseconds so the value compares directly with
            // RetryAfterMs.
            long now = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
            lock (Lock)
            {
                // Inside the backoff window the call returns false at once, with celsius and
                // fanRpm left at 0.
                if (NextTry.TryGetValue(luid, out var until) && now < until) return false;
            }
            bool ok = false;
            // Missing gdi32 exports and any other exception are logged and count as a failed read,
            // which starts the backoff.
            try { ok = QueryOnce(luid, out celsius, out fanRpm); }
            catch (DllNotFoundException e) { Diag.Silent("GpuKmtTemperature.Catch", e); }
            catch (EntryPointNotFoundException e) { Diag.Silent("GpuKmtTemperature.Catch", e); }
            catch (Exception ex) { Diag.Silent("GpuKmtTemperature.TryReadPerf", ex); }
            lock (Lock)
            {
                // Example: a failure at 5,000 ms blocks the LUID until 25,000 ms.
                if (ok) NextTry.Remove(luid);
                else NextTry[luid] = now + RetryAfterMs;
            }
            return ok;
        }

        private static bool QueryOnce(long luid, out double celsius, out int fanRpm)
        {
            celsius = 0;
            fanRpm = 0;

            var open = new D3DKMT_OPENADAPTERFROMLUID();
            // The low 32 bits go to LowPart and the arithmetic-shifted high 32 bits to HighPart.
            open.AdapterLuid.LowPart = (uint)(luid & 0xFFFFFFFFL);
            open.AdapterLuid.HighPart = (int)(luid >> 32);
            open.hAdapter = 0;
            // A non-zero status or a zero handle means the adapter could not be opened.
            if (D3DKMTOpenAdapterFromLuid(ref open) != 0 || open.hAdapter == 0) return false;

            IntPtr buf = Marshal.AllocHGlobal(PerfDataSize);
            try
            {
                // Zeroing first makes any word the driver leaves unwritten read as 0, which the
                // checks below treat as missing.
                for (int i = 0; i < PerfDataSize; i += 4)
                    Marshal.WriteInt32(buf, i, 0);

                var qai = new D3DKMT_QUERYADAPTERINFO();
                qai.hAdapter = open.hAdapter;
                qai.Type = KMTQAITYPE_ADAPTERPERFDATA;
                qai.pPrivateDriverData = buf;
                qai.PrivateDriverDataSize = PerfDataSize;

                if (D3DKMTQueryAdapterInfo(ref qai) != 0) return false;

                uint t = unchecked((uint)Marshal.ReadInt32(buf, OffTemperature));
                uint fan = unchecked((uint)Marshal.ReadInt32(buf, OffFanRpm));
                // Fan RPM is kept only from 1 to 19,999 and does not affect the return value, so
                // fanRpm can be set even when the temperature check fails.
                if (fan > 0 && fan < 20000) fanRpm = (int)fan;
                if (t == 0) return false;

                // Raw values are first read as tenths of a degree, e.g. 652 gives 65.2 °C. A
                // result under 15 from a raw value of 15 to 150 is reread as whole degrees, so raw
                // 45 gives 45 °C instead of 4.5.
                double c = t / 10.0;
                if (c < 15 && t >= 15 && t <= 150) c = t;   // integer °C (some driver layouts)
                // Anything outside the range above 0 and up to 150 °C is rejected, and accepted
                // values are rounded to one decimal.
                if (c <= 0 || c > 150) return false;
                celsius = Math.Round(c, 1);
                return true;
            }
            finally
            {
                // Closing in finally releases the handle on every path after the adapter was
                // opened.
                Marshal.FreeHGlobal(buf);
                var clo = new D3DKMT_CLOSEADAPTER { hAdapter = open.hAdapter };
                D3DKMTCloseAdapter(ref clo);
            }
        }
    }
}
