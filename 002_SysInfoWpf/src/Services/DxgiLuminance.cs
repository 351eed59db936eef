using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Per display output from DXGI (IDXGIOutput6.GetDesc1): luminance range, colour space, bits per
/// colour, and the current mode from EnumDisplaySettings. Outputs come in adapter/output order.
/// </summary>
public static unsafe class DxgiLuminance
{
    public sealed class OutInfo
    {
        public string DeviceName { get; init; } = "";
        public int CurW { get; init; }
        public int CurH { get; init; }
        public int CurHz { get; init; }
        /// <summary>Peak luminance in nits; MaxFull is the full-frame figure.</summary>
        public double Max { get; init; }
        public double MaxFull { get; init; }
        public double Min { get; init; }
        /// <summary>DXGI_COLOR_SPACE_TYPE of the output (12 = HDR10 RGB ST2084 / BT.2020).</summary>
        public int ColorSpace { get; init; }
        public uint Bits { get; init; }
    }

    /// <summary>
    /// HRESULT return: negative means failure.
    /// </summary>
    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(in Guid riid, out IntPtr factory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettingsW(string? deviceName, int modeNum, ref DEVMODE devMode);

    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IidOutput6 = new("068346e8-aaec-4b84-add7-137f513f77a1");

    /// <summary>Current mode of a display device (null = primary); false when unavailable.</summary>
    public static bool TryGetDisplayMode(string? device, out int width, out int height, out int hz)
    {
        width = height = hz = 0;
        try
        {
            // dmSize must be set before the call so the API knows which DEVMODE layout it is
            // given.
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            // -1 asks for the current mode rather than an indexed one.
            if (!EnumDisplaySettingsW(device, -1, ref dm)) return false;
            width = dm.dmPelsWidth; height = dm.dmPelsHeight; hz = dm.dmDisplayFrequency;
            // A zero width or height counts as unavailable even when the call succeeds.
            return width > 0 && height > 0;
        }
        catch (Exception ex) { Diag.Silent("Dxgi.DisplayMode", ex); return false; }
    }

    public static List<OutInfo> Read()
    {
        var list = new List<OutInfo>();
        IntPtr factory = IntPtr.Zero;
        try
        {
            // Any failure, here or later, returns the outputs collected so far, possibly none.
            if (CreateDXGIFactory1(IidFactory1, out factory) < 0 || factory == IntPtr.Zero) return list;
            for (uint a = 0; ; a++)
            {
                IntPtr adapter;
                // The first failing index ends enumeration. Every adapter and output obtained is
                // released in finally, even when Describe throws.
                if (Call<uint, IntPtr>(factory, 12, a, out adapter) < 0) break;       // EnumAdapters1
                try
                {
                    for (uint o = 0; ; o++)
                    {
                        IntPtr output;
                        if (Call<uint, IntPtr>(adapter, 7, o, out output) < 0) break;  // EnumOutputs
                        try { if (Describe(output) is { } info) list.Add(info); }
                        finally { Marshal.Release(output); }
                    }
                }
                finally { Marshal.Release(adapter); }
            }
        }
        catch (Exception ex) { Diag.Silent("Dxgi.Read", ex); }
        finally { if (factory != IntPtr.Zero) Marshal.Release(factory); }
        return list;
    }

    private static OutInfo? Describe(IntPtr output)
    {
        Guid iid = IidOutput6;
        // Outputs without IDXGIOutput6 are skipped rather than listed with empty values.
        if (Marshal.QueryInterface(output, ref iid, out IntPtr o6) < 0 || o6 == IntPtr.Zero) return null;
        try
        {
            // The stack buffer must hold the whole descriptor GetDesc1 writes. The fixed offsets
            // below read from it and must match that layout.
            byte* d = stackalloc byte[160];
            var fn = (delegate* unmanaged[Stdcall]<IntPtr, byte*, int>)(*(*(void***)o6 + 27));   // GetDesc1
            if (fn(o6, d) < 0) return null;
            // The device name is a null-terminated wide string at the start of the descriptor.
            string name = new string((char*)d).TrimEnd('\0');
            // The result is ignored. When the mode is unavailable, width, height and rate stay 0.
            TryGetDisplayMode(name, out int w, out int h, out int hz);
            return new OutInfo
            {
                DeviceName = name, CurW = w, CurH = h, CurHz = hz,
                Bits = *(uint*)(d + 96), ColorSpace = *(int*)(d + 100),
                Min = *(float*)(d + 136), Max = *(float*)(d + 140), MaxFull = *(float*)(d + 144),
            };
        }
        finally { Marshal.Release(o6); }
    }

    private static int Call<TIn, TOut>(IntPtr obj, int slot, TIn arg, out TOut result) where TIn : unmanaged where TOut : unmanaged
    {
        // The result goes through a local because its address is passed to native code; an out
        // parameter cannot be used for that.
        TOut r = default;
        var fn = (delegate* unmanaged[Stdcall]<IntPtr, TIn, TOut*, int>)(*(*(void***)obj + slot));
        int hr = fn(obj, arg, &r);
        result = r;
        return hr;
    }
}
