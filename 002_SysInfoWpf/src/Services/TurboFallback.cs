using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Turbo clock fallbacks: MSR 0x1AD through LibreHardwareMonitor's PawnIO modules,
/// and per-CPU maximum clocks from CallNtPowerInformation.
/// </summary>
internal static class TurboFallback
{
    // -------- MSR helpers --------
    private const uint MSR_TURBO_RATIO_LIMIT = 0x1AD;

    private static LibreHardwareMonitor.PawnIo.IntelMsr? _intelMsr;
    private static LibreHardwareMonitor.PawnIo.AmdFamily17? _amd17;
    private static LibreHardwareMonitor.PawnIo.AmdFamily10? _amd10;
    private static readonly object _msrLock = new();

    internal delegate bool ReadMsrFn(uint index, out uint eax, out uint edx);

    /// <summary>MSR reader over the PawnIO IntelMSR module; null on non-Intel CPUs or failure.</summary>
    internal static ReadMsrFn? FindReadMsr()
    {
        try
        {
            if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported) return null;
            var cpuid = System.Runtime.Intrinsics.X86.X86Base.CpuId(0, 0);
            if (cpuid.Ebx != 0x756e6547) return null;
            // Module instances are created once under the lock and shared, and the returned
            // delegate is bound to that shared instance.
            lock (_msrLock) _intelMsr ??= new LibreHardwareMonitor.PawnIo.IntelMsr();
            return _intelMsr.ReadMsr;
        }
        catch (System.Exception ex) { Diag.Log("CPU", "Warn", "Không mở được module PawnIO IntelMSR: " + Diag.Reason(ex), ex); }
        return null;
    }

    /// <summary>MSR reader over a PawnIO AMD module: family 17h and later use AmdFamily17, 10h to 16h AmdFamily10.</summary>
    internal static ReadMsrFn? FindAmdReadMsr()
    {
        try
        {
            if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported) return null;
            var vendor = System.Runtime.Intrinsics.X86.X86Base.CpuId(0, 0);
            if (vendor.Ebx != 0x68747541) return null;                    // "Auth"
            int fam = AmdFamily(System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0).Eax);
            lock (_msrLock)
            {
                // Families 0x17 and above use AmdFamily17, 0x10..0x16 use AmdFamily10, and older
                // families get null.
                if (fam >= 0x17) { _amd17 ??= new LibreHardwareMonitor.PawnIo.AmdFamily17(); return _amd17.ReadMsr; }
                if (fam >= 0x10) { _amd10 ??= new LibreHardwareMonitor.PawnIo.AmdFamily10(); return _amd10.ReadMsr; }
            }
        }
        catch (System.Exception ex) { Diag.Log("CPU", "Warn", "Không mở được module PawnIO AMD: " + Diag.Reason(ex), ex); }
        return null;
    }

    /// <summary>CPUID.01H EAX displayed-family: base family + extended family when base is 0xF.</summary>
    internal static int AmdFamily(int eax1)
    {
        int baseF = (eax1 >> 8) & 0xF;
        // Base family 0xF with extended family 0x08 gives 0x17; any other base family is returned
        // as is.
        return baseF == 0xF ? baseF + ((eax1 >> 20) & 0xFF) : baseF;
    }

    /// <summary>Waits up to <paramref name="ms"/> while LibreHardwareMonitor is still initializing; true when it is ready.</summary>
    internal static bool WaitForLhm(int ms)
    {
        try
        {
            var s = App.Sensors; long start = System.Environment.TickCount64;
            // The wait ends early once LHM is ready or its state no longer reads as initializing.
            // It polls every 150 ms.
            while (!s.LhmOk && s.LhmState.StartsWith("Đang khởi tạo", System.StringComparison.Ordinal)
                   && System.Environment.TickCount64 - start < ms)
                System.Threading.Thread.Sleep(150);
            return s.LhmOk;
        }
        catch (System.Exception ex) { Diag.Silent("TurboFallback.Catch", ex); return false; }
    }

    /// <summary>Max turbo frequency from Intel MSR 0x1AD (highest turbo ratio x BCLK).
    /// Needs administrator rights and a ready LibreHardwareMonitor.</summary>
    public static bool TryReadMsrMaxTurboMhz(bool isIntel, int bclkMhz, out int mhz, out string note)
    {
        mhz = 0; note = "";
        if (!isIntel) return false;
        if (!Native.IsAdmin()) { note = "cần chạy Administrator"; return false; }
        // Give LHM time to finish initializing first.
        if (!WaitForLhm(4000))
        {
            note = "không đọc được MSR ở chế độ Windows Native";
            return false;
        }
        var read = FindReadMsr();
        if (read == null) { note = "bản LibreHardwareMonitor này không cho đọc MSR"; return false; }
        if (bclkMhz < 90 || bclkMhz > 110) bclkMhz = 100;   // out of range: assume 100 MHz
        // A mask of 1 pins the reader to the first logical processor, so the register is always
        // read from the same CPU.
        nuint cpuMask = unchecked((nuint)1);
        int ratio = 0; bool ok = false;
        // A separate background thread carries the affinity change, so the caller's thread stays
        // unpinned and a hung read cannot block process exit.
        var t = new System.Threading.Thread(() => {
            try { SetThreadAffinityMask(GetCurrentThread(), cpuMask);
                  if (read!(MSR_TURBO_RATIO_LIMIT, out uint e, out uint d))
                  { ratio = CpuSpecsDb.DecodeMaxTurboRatio(e, d); ok = ratio > 0; } }
            catch (System.Exception ex) { Diag.Log("CPU", "Warn", "Đọc MSR 0x1AD lỗi: " + Diag.Reason(ex), ex); } })
        { IsBackground = true, Name = "MsrReader" };
        t.Start();
        // A timeout and a zero decoded ratio are reported the same way; the worker's result is
        // read only after a successful Join.
        if (!t.Join(3000) || !ok) { if (note.Length == 0) note = "MSR 0x1AD trả về không hợp lệ"; return false; }
        // For example, a ratio of 50 at 100 MHz gives 5000 MHz.
        mhz = ratio * bclkMhz;
        return true;
    }

    [DllImport("kernel32.dll")]
    private static extern System.IntPtr GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern nuint SetThreadAffinityMask(System.IntPtr hThread, nuint dwThreadAffinityMask);

    // -------- NtPower (per-core highest bucket frequency) --------
    private const int ProcessorInformation = 11;   // PROCESSOR_POWER_INFORMATION[]
    private const int EntrySize = 24;              // PROCESSOR_POWER_INFORMATION: six ULONGs

    [DllImport("powrprof.dll", SetLastError = false)]
    private static extern int CallNtPowerInformation(int informationLevel,
        System.IntPtr lpInputBuffer, uint nInputBufferSize,
        System.IntPtr lpOutputBuffer, uint nOutputBufferSize);

    /// <summary>Highest PROCESSOR_POWER_INFORMATION.MaxMhz across CPUs when it is above
    /// <paramref name="baseMhz"/> and within 400..8000 MHz; 0 otherwise.</summary>
    public static int ReadNtPowerMaxMhz(int baseMhz)
    {
        System.IntPtr buf = System.IntPtr.Zero;
        try
        {
            // One 24-byte entry per logical processor; for example, 16 CPUs need a 384-byte
            // buffer.
            int count = System.Math.Max(1, System.Environment.ProcessorCount);
            uint size = (uint)(count * EntrySize);
            buf = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);
            // Zeroing the buffer means any entry left unfilled reads as 0 MHz and cannot raise the
            // maximum.
            for (int i = 0; i < (int)size; i++) System.Runtime.InteropServices.Marshal.WriteByte(buf, i, 0);
            int r = CallNtPowerInformation(ProcessorInformation, System.IntPtr.Zero, 0, buf, size);
            if (r != 0) return 0;                       // STATUS_SUCCESS == 0
            int max = 0;
            for (int i = 0; i < count; i++)
                max = System.Math.Max(max, System.Runtime.InteropServices.Marshal.ReadInt32(buf, i * EntrySize + 4));
            // A maximum that does not exceed the base clock is treated as no turbo reading. For
            // example, base 3000 and max 3000 return 0.
            return max > baseMhz && max >= 400 && max <= 8000 ? max : 0;   // 400..8000: sanity bounds
        }
        catch (System.Exception ex) { Diag.Log("CPU", "Warn", "CallNtPowerInformation lỗi: " + Diag.Reason(ex), ex); return 0; }
        finally { if (buf != System.IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
    }
}
