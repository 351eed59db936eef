/*
 * Reads CPU turbo clocks and package power figures from model-specific registers, and separately
 * an AMD base clock, each on a worker thread pinned to chosen cores. Both readers require admin
 * rights, the hardware monitor becoming ready within 4 seconds, and a register-read delegate from
 * TurboFallback. If any of these is missing, the result is empty rather than an error. Each worker
 * thread gets 4 seconds to finish, and exceptions are logged silently.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SysInfoWpf.Services
{
    /// <summary>Thông số đọc từ MSR: turbo P / E-core, TDP, PL1 / PL2.</summary>
    public sealed class CpuMsrSpec
    {
        /// <summary>
        /// Turbo values are the ratio times BCLK, in MHz. ETurboMhz stays 0 unless the E-core turbo
        /// is positive and lower than the P-core turbo.
        /// </summary>
        public int PTurboMhz;
        public int ETurboMhz;
        public int TdpW;
        public int Pl1W;
        public int Pl2W;
        public bool BclkAssumed;
        /// <summary>
        /// Any ignores ETurboMhz and BclkAssumed, since a nonzero E-core turbo implies a larger
        /// P-core turbo.
        /// </summary>
        public bool Any { get { return PTurboMhz > 0 || TdpW > 0 || Pl1W > 0 || Pl2W > 0; } }
    }

    public static class CpuMsrSpecs
    {
        public static int ReadAmdBaseMhz()
        {
            try
            {
                if (!Native.IsAdmin()) return 0;
                if (!TurboFallback.WaitForLhm(4000)) return 0;
                TurboFallback.ReadMsrFn read = TurboFallback.FindAmdReadMsr();
                if (read == null) return 0;
                // family từ CPUID leaf 1 (EAX bit8-11 + bit20-27) cho AmdPstateMhz
                int fam = TurboFallback.AmdFamily(System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0).Eax);
                int mhz = 0;
                // The register is read on a thread pinned to core 0, and mhz stays 0 if the read
                // fails.
                var t = new Thread(() =>
                {
                    try
                    {
                        Pin(0);
                        uint eax, edx;
                        if (read(0xC0010064, out eax, out edx))
                            mhz = RaplDecode.AmdPstateMhz(((ulong)edx << 32) | eax, fam);
                    }
                    catch (Exception ex) { Diag.Silent("CpuMsrSpecs.Amd", ex); }
                }) { IsBackground = true, Name = "AmdPstateReader" };
                t.Start();
                // If the thread is still running after 4 seconds, 0 is returned and the background
                // thread is left to finish on its own.
                if (!t.Join(4000)) return 0;
                return mhz;
            }
            catch (Exception ex) { Diag.Silent("CpuMsrSpecs.Amd", ex); return 0; }
        }

        private const uint MSR_TURBO_RATIO_LIMIT = 0x1AD;
        private const uint MSR_RAPL_POWER_UNIT = 0x606;
        private const uint MSR_PKG_POWER_LIMIT = 0x610;
        private const uint MSR_PKG_POWER_SKU = 0x614;

        public static CpuMsrSpec Read(int pCore, int eCore, int bclkMhz = 100)
        {
            var r = new CpuMsrSpec();
            try
            {
                if (!Native.IsAdmin()) return r;
                // polling ready thay sleep cứng, timeout tối đa 4 giây
                if (!TurboFallback.WaitForLhm(4000)) return r;
                TurboFallback.ReadMsrFn read = TurboFallback.FindReadMsr();
                if (read == null) return r;

                // bclk tham chiếu LIVE đã truyền vào; ngoài 90 - 110 MHz thì giả định 100 MHz
                if (bclkMhz < 90 || bclkMhz > 110) { bclkMhz = 100; r.BclkAssumed = true; }

                // ghim thread kiểu P-core (LHM làm thế): TurboRatioCore per core type
                var t = new Thread(() =>
                {
                    try
                    {
                        // Each TurboOn call re-pins the thread, so the P-core ratio is read on
                        // pCore and the E-core ratio on eCore. A negative eCore skips the E-core
                        // read.
                        r.PTurboMhz = TurboOn(read, pCore) * bclkMhz;
                        if (eCore >= 0)
                        {
                            int et = TurboOn(read, eCore) * bclkMhz;
                            // ngữ cảnh AMP — hậu tố E CHỈ khi E thực sự chậm hơn P
                            if (et > 0 && et < r.PTurboMhz) r.ETurboMhz = et;
                        }
                        // The thread is pinned back to pCore before the power registers are read,
                        // because the E-core read may have moved it to another core.
                        Pin(pCore);
                        uint lo, hi;
                        if (read(MSR_RAPL_POWER_UNIT, out lo, out hi))
                        {
                            // Watts are scaled by this power unit, so the SKU and limit registers
                            // are only decoded when the unit register reads successfully.
                            double unit = RaplDecode.PowerUnitW(lo);
                            uint skuLo;
                            if (read(MSR_PKG_POWER_SKU, out skuLo, out hi))
                                r.TdpW = RaplDecode.Watts(skuLo, unit);
                            uint limLo, limHi;
                            if (read(MSR_PKG_POWER_LIMIT, out limLo, out limHi))
                            {
                                var pl = RaplDecode.DecodePowerLimit(limLo, limHi, unit);
                                r.Pl1W = pl.Item1;
                                r.Pl2W = pl.Item2;
                            }
                        }
                    }
                    catch (Exception ex) { Diag.Silent("CpuMsrSpecs.Read", ex); }
                }) { IsBackground = true, Name = "CpuMsrSpecReader" };
                t.Start();
                // On timeout a fresh empty spec is returned instead of r, because the
                // still-running thread may be writing to r.
                if (!t.Join(4000)) return new CpuMsrSpec(); // hết 4 giây: bỏ qua, không rò rỉ
            }
            catch (Exception ex) { Diag.Silent("CpuMsrSpecs", ex); }
            return r;
        }

        /// <summary>
        /// Pins to the given core and then decodes the maximum turbo ratio, returning 0 when the
        /// register read fails.
        /// </summary>
        private static int TurboOn(TurboFallback.ReadMsrFn read, int core)
        {
            Pin(core);
            uint lo, hi;
            return read(MSR_TURBO_RATIO_LIMIT, out lo, out hi) ? CpuSpecsDb.DecodeMaxTurboRatio(lo, hi) : 0;
        }

        /// <summary>
        /// Cores below 0 or above 63 fall back to core 0, because the affinity mask is a single bit
        /// in a 64-bit value. For example, core 5 gives mask 0x20.
        /// </summary>
        private static void Pin(int core)
        {
            if (core < 0 || core > 63) core = 0;
            SetThreadAffinityMask(GetCurrentThread(), (UIntPtr)(1UL << core));
            Thread.Yield(); // ghim xong mới đọc MSR
        }

        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll")] private static extern UIntPtr SetThreadAffinityMask(IntPtr hThread, UIntPtr mask);
    }
}
