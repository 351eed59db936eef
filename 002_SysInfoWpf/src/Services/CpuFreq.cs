using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// CPU clocks from CPUID leaf 0x16 (base / max / bus MHz), per core type on hybrid CPUs (the
/// leaf answers for the core type the reading thread runs on), and the P/E thread split.
/// </summary>
public static class CpuFreq
{
    public sealed class Leaf16
    {
        public int BaseMhz { get; init; }
        public int MaxMhz { get; init; }
        public int BusMhz { get; init; }
    }

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll")] private static extern UIntPtr SetThreadAffinityMask(IntPtr thread, UIntPtr mask);

    /// <summary>Leaf 0x16 on the current core; null when the CPU has no such leaf or reports 0.</summary>
    public static Leaf16? ReadLeaf16()
    {
        try
        {
            if (!X86Base.IsSupported || (uint)X86Base.CpuId(0, 0).Eax < 0x16) return null;
            var r = X86Base.CpuId(0x16, 0);
            int b = r.Eax & 0xFFFF, m = r.Ebx & 0xFFFF, bus = r.Ecx & 0xFFFF;
            return b > 0 ? new Leaf16 { BaseMhz = b, MaxMhz = m, BusMhz = bus } : null;
        }
        catch (Exception ex) { Diag.Silent("CpuFreq.Leaf16", ex); return null; }
    }

    /// <summary>Logical processors per core type: p = highest efficiency class, e = the rest; (all, 0) when not hybrid.</summary>
    public static (int p, int e) CoreTypeThreads()
    {
        int n = Environment.ProcessorCount;
        var eff = Native.GetCoreEfficiencyClasses(n);
        if (eff is null || eff.Length == 0 || eff.Max() == eff.Min()) return (n, 0);
        int top = eff.Max();
        int p = eff.Count(c => c == top);
        return (p, eff.Length - p);
    }

    /// <summary>
    /// Base clock of P-cores and E-cores on a hybrid CPU, reading leaf 0x16 on one logical
    /// processor of each type; null when the CPU is not hybrid or the leaf is missing.
    /// </summary>
    public static CpuBaseByType? ReadBaseByCoreType()
    {
        try
        {
            var eff = Native.GetCoreEfficiencyClasses(Environment.ProcessorCount);
            if (eff is null || eff.Length > 64 || eff.Max() == eff.Min()) return null;
            int pIdx = Array.IndexOf(eff, eff.Max()), eIdx = Array.IndexOf(eff, eff.Min());
            int pMhz = BaseOn(pIdx), eMhz = BaseOn(eIdx);
            return pMhz > 0 ? new CpuBaseByType { PMhz = pMhz, EMhz = eMhz } : null;
        }
        catch (Exception ex) { Diag.Silent("CpuFreq.BaseByCoreType", ex); return null; }
    }

    // Runs on its own thread so pinning it never moves a pool thread.
    private static int BaseOn(int logical)
    {
        int mhz = 0;
        var t = new Thread(() =>
        {
            try
            {
                if (SetThreadAffinityMask(GetCurrentThread(), (UIntPtr)(1UL << logical)) == UIntPtr.Zero) return;
                Thread.Yield();
                mhz = ReadLeaf16()?.BaseMhz ?? 0;
            }
            catch (Exception ex) { Diag.Silent("CpuFreq.BaseOn", ex); }
        }) { IsBackground = true };
        t.Start();
        t.Join(2000);
        return mhz;
    }
}
