/*
 * Declares the native pieces of a D3D12 copy-queue stress test: a volatile active flag and status
 * string that other threads can read, the D3D12CreateDevice import, interface ID GUIDs, pointer
 * helpers and sequential struct layouts for passing data to native calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SysInfoWpf.Services;

/// <summary>
/// D3D12 COPY-queue stress test.
/// </summary>
public static partial class GpuCopyStress
{
    /// <summary>
    /// Volatile so a thread polling Active or Status sees writes made on another thread without
    /// extra locking.
    /// </summary>
    private static volatile bool _active;
    private static volatile string _status = "";

    public static bool Active => _active;
    public static string Status => _status;

    // ---- P/Invoke -------------------------------------------------------------

    [DllImport("d3d12.dll", ExactSpelling = true)]
    private static extern int D3D12CreateDevice(IntPtr pAdapter, int minimumFeatureLevel,
        ref Guid riid, out IntPtr ppDevice);

    /// <summary>
    /// 0xB000 is the D3D_FEATURE_LEVEL_11_0 value, used as the minimum feature level for device
    /// creation.
    /// </summary>
    private const int FL_11_0 = 0xB000;

    private static Guid IID_Device = new("189819f1-1db6-4b57-be54-1821339b85f7");
    private static Guid IID_Queue  = new("0ec870a6-5d7e-4c22-8cfc-5baae07616ed");
    private static Guid IID_Alloc  = new("6102dee4-af59-4b09-b999-b44d73f09b24");
    private static Guid IID_List   = new("5b160d0f-ac1b-4185-8ba8-b3ae42a5a455");
    private static Guid IID_Res    = new("696442be-a72e-4059-bc79-5b5c98040fad");
    private static Guid IID_Fence  = new("0a753dcf-c4d8-4b91-adf6-be5a60d95a76");

    /// <summary>
    /// Turns a ref into a raw pointer for native calls that take pointer parameters.
    /// </summary>
    private unsafe static Guid* AsPtr(ref Guid g) => (Guid*)Unsafe.AsPointer(ref g);
    private unsafe static nint* AsOut(ref nint p) => (nint*)Unsafe.AsPointer(ref p);

    // ---- D3D12 structs --------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct HeapProps
    {
        public int Type, CpuPage, MemPool;
        public uint CreationNode, VisibleNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueueDesc
    {
        public int Type, Priority;
        public uint Flags, NodeMask;
    }

    /// <summary>
    /// The field order and types must match the native resource description exactly; under
    /// sequential layout the 4-byte Dimension is followed by 4 bytes of padding so that the 8-byte
    /// Alignment is aligned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ResDesc
    {
        public int Dimension;
        public ulong Alignment;
        public ulong Width;
        public uint Height;
        public ushort DepthOrArraySize;
        public ushort MipLevels;
        public int Format;
        public uint SampleCount, SampleQuality;
        public int Layout, Flags;
    }
}
