using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

namespace SysInfoWpf.Services;

/// <summary>
/// CPU core and cache layout from GetLogicalProcessorInformationEx, the CPUID signature and the
/// instruction-set extensions CPUID reports.
/// </summary>
public static class CpuTopology
{
    private const int RelationProcessorCore = 0, RelationCache = 2, RelationAll = 0xFFFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref uint length);

    /// <summary>The raw record buffer; empty on failure or off Windows.</summary>
    public static byte[] ReadRaw()
    {
        try
        {
            uint len = 0;
            // This first call, with no buffer, only reports the needed length.
            GetLogicalProcessorInformationEx(RelationAll, IntPtr.Zero, ref len);
            // Caps the allocation at 16 MiB.
            if (len == 0 || len > 16 * 1024 * 1024) return Array.Empty<byte>();
            IntPtr buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (!GetLogicalProcessorInformationEx(RelationAll, buf, ref len)) return Array.Empty<byte>();
                var raw = new byte[len];
                Marshal.Copy(buf, raw, 0, (int)len);
                return raw;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception ex) { Diag.Silent("CpuTopology.ReadRaw", ex); return Array.Empty<byte>(); }
    }

    /// <summary>
    /// Walks SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX records (relationship, size, body) and adds
    /// processor-core and cache records; stops at a record whose size does not fit.
    /// </summary>
    public static void Parse(byte[] raw, List<CoreInfo> cores, List<CacheInstance> caches)
    {
        int off = 0;
        while (raw is not null && off + 8 <= raw.Length)
        {
            int rel = BitConverter.ToInt32(raw, off), size = BitConverter.ToInt32(raw, off + 4);
            // A size under 8 would stall the walk (0 never advances) or move it backwards, and a
            // size past the end means a cut record. Either one ends the walk.
            if (size < 8 || off + size > raw.Length) break;
            // Processor-core body: flags at +8 (bit 0 = SMT), efficiency class at +9, the first
            // group's 8-byte mask at +32 and group number at +40. A size of 48 covers these reads.
            if (rel == RelationProcessorCore && size >= 48)
                cores.Add(new CoreInfo((raw[off + 8] & 1) != 0, raw[off + 9], BitConverter.ToUInt64(raw, off + 32), BitConverter.ToUInt16(raw, off + 40)));
            else if (rel == RelationCache && size >= 56)
                caches.Add(new CacheInstance(raw[off + 8], BitConverter.ToInt32(raw, off + 16), BitConverter.ToUInt32(raw, off + 12),
                    BitConverter.ToUInt16(raw, off + 10), raw[off + 9], BitConverter.ToUInt64(raw, off + 40), BitConverter.ToUInt16(raw, off + 48)));
            off += size;
        }
    }

    /// <summary>"14 nhân (6 P-core có SMT + 8 E-core), 20 luồng"; plain "8 nhân, 16 luồng" when not hybrid; "" without cores.</summary>
    public static string DescribeCores(IReadOnlyList<CoreInfo> cores)
    {
        if (cores is null || cores.Count == 0) return "";
        int threads = cores.Sum(c => c.Threads);
        // The highest efficiency class marks the performance cores and every other class counts as
        // E-core. All cores in one class means not hybrid.
        int top = cores.Max(c => c.EfficiencyClass);
        if (cores.All(c => c.EfficiencyClass == top))
            return $"{cores.Count} nhân, {threads} luồng";
        var p = cores.Where(c => c.EfficiencyClass == top).ToList();
        var e = cores.Where(c => c.EfficiencyClass != top).ToList();
        string pTxt = p.Count + " P-core" + (p.Any(c => c.Smt) ? " có SMT" : "");
        string eTxt = e.Count + " E-core" + (e.Any(c => c.Smt) ? " có SMT" : "");
        return $"{cores.Count} nhân ({pTxt} + {eTxt}), {threads} luồng";
    }

    /// <summary>
    /// Caches of one level and type grouped by size and by how many cores share each, e.g.
    /// "6 × 48 KB (1 nhân/khối) + 2 × 64 KB (4 nhân/khối) · 12-way · line 64 B"; "" when none.
    /// </summary>
    public static string Describe(IReadOnlyList<CacheInstance> caches, IReadOnlyList<CoreInfo> cores, int level, int type)
    {
        var sel = (caches ?? Array.Empty<CacheInstance>()).Where(c => c.Level == level && c.Type == type).ToList();
        if (sel.Count == 0) return "";
        // A cache is shared by the cores in the same group whose mask overlaps its mask. A cache
        // that matches no core still reads as 1 core.
        int CoresOf(CacheInstance c) => Math.Max(1, (cores ?? Array.Empty<CoreInfo>()).Count(k => k.Group == c.Group && (k.Mask & c.Mask) != 0));
        var parts = sel.GroupBy(c => (c.SizeBytes, Cores: CoresOf(c)))
            .Select(g => $"{g.Count()} × {Size(g.Key.SizeBytes)} ({g.Key.Cores} nhân/khối)");
        // Associativity and line size come from the first instance only.
        var first = sel[0];
        // 0xFF is the Windows value for a fully associative cache; 0 shows nothing.
        string assoc = first.Associativity == 0xFF ? "fully associative" : first.Associativity > 0 ? first.Associativity + "-way" : "";
        return string.Join(" + ", parts) + (assoc.Length > 0 ? " · " + assoc : "") + (first.LineSize > 0 ? " · line " + first.LineSize + " B" : "");
    }

    /// <summary>
    /// Whole mebibytes print in MB and anything else in KB, so 1572864 bytes gives "1536 KB".
    /// </summary>
    private static string Size(long b) => b >= 1048576 && b % 1048576 == 0 ? (b / 1048576).ToString(CultureInfo.InvariantCulture) + " MB"
        : (b / 1024).ToString(CultureInfo.InvariantCulture) + " KB";

    /// <summary>"GenuineIntel · Family 6 · Model 0xBA · Stepping 2 (CPUID.1 EAX 0x000B06A2)"; "" off x86.</summary>
    public static string Signature()
    {
        try
        {
            if (!X86Base.IsSupported) return "";
            var l0 = X86Base.CpuId(0, 0);
            // The vendor string is the 12 ASCII bytes of EBX, EDX and ECX, in that order.
            string vendor = string.Concat(new[] { l0.Ebx, l0.Edx, l0.Ecx }.Select(v => System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(v))));
            uint eax = (uint)X86Base.CpuId(1, 0).Eax;
            // EAX goes in as 16 hex digits with a zero upper half: 0x000B06A2 becomes
            // "00000000000B06A2".
            var s = HwLogic.DecodeSignature("00000000" + eax.ToString("X8", CultureInfo.InvariantCulture));
            return s is null ? "" : $"{vendor} · Family {s.Family} · Model 0x{s.Model:X} · Stepping {s.Stepping} (CPUID.1 EAX 0x{eax:X8})";
        }
        catch (Exception ex) { Diag.Silent("CpuTopology.Signature", ex); return ""; }
    }

    /// <summary>Instruction-set extensions from CPUID leaves 1 and 7; "" off x86.</summary>
    public static string InstructionSets()
    {
        try
        {
            if (!X86Base.IsSupported) return "";
            var l1 = X86Base.CpuId(1, 0);
            int max = X86Base.CpuId(0, 0).Eax;
            // Leaf 7 is read only when leaf 0 reports it. Otherwise the all-zero tuple makes every
            // leaf-7 flag false.
            var l7 = max >= 7 ? X86Base.CpuId(7, 0) : (0, 0, 0, 0);
            var l71 = max >= 7 ? X86Base.CpuId(7, 1) : (0, 0, 0, 0);
            var f = new List<string>();
            void Add(bool on, string n) { if (on) f.Add(n); }
            static bool B(int reg, int bit) => ((reg >> bit) & 1) != 0;
            Add(B(l1.Edx, 23), "MMX"); Add(B(l1.Edx, 25), "SSE"); Add(B(l1.Edx, 26), "SSE2"); Add(B(l1.Ecx, 0), "SSE3");
            Add(B(l1.Ecx, 9), "SSSE3"); Add(B(l1.Ecx, 19), "SSE4.1"); Add(B(l1.Ecx, 20), "SSE4.2"); Add(B(l1.Ecx, 28), "AVX");
            Add(B(l1.Ecx, 12), "FMA3"); Add(B(l1.Ecx, 25), "AES-NI"); Add(B(l1.Ecx, 1), "PCLMULQDQ"); Add(B(l1.Ecx, 29), "F16C");
            Add(B(l1.Ecx, 23), "POPCNT"); Add(B(l1.Ecx, 30), "RDRAND"); Add(B(l1.Ecx, 5), "VT-x (VMX)");
            Add(B(l7.Item2, 5), "AVX2"); Add(B(l7.Item2, 3), "BMI1"); Add(B(l7.Item2, 8), "BMI2"); Add(B(l7.Item2, 29), "SHA");
            // AVX-VNNI sits in leaf 7 subleaf 1 EAX, not in subleaf 0.
            Add(B(l7.Item2, 16), "AVX-512F"); Add(B(l7.Item3, 11), "AVX-512 VNNI"); Add(B(l71.Item1, 4), "AVX-VNNI");
            Add(B(l7.Item3, 8), "GFNI"); Add(B(l7.Item3, 9), "VAES");
            return string.Join(", ", f);
        }
        catch (Exception ex) { Diag.Silent("CpuTopology.InstructionSets", ex); return ""; }
    }
}
