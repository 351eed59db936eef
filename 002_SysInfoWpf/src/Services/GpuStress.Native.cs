using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// COM and DXGI helpers of the GPU stress test (adapter list, blob conversion, shader compile),
/// and a stand-in for its Direct3D 11 dispatch loop, which is not in the source: Run reports
/// that the compute load is unavailable instead of producing made-up frame rates.
/// </summary>
public static partial class GpuStress
{
	private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
	// IDXGIFactory1::EnumAdapters1 and IDXGIAdapter1::GetDesc1 vtable slots.
	private const int SlotEnumAdapters1 = 12;
	private const int SlotGetDesc1 = 10;
	// ID3DBlob::GetBufferPointer / GetBufferSize.
	private const int SlotBlobPointer = 3;
	private const int SlotBlobSize = 4;
	/// <summary>Size of DXGI_ADAPTER_DESC1 on 64-bit (the larger layout), so the buffer fits either.</summary>
	private const int AdapterDescBytes = 320;

	/// <summary>Releases a COM pointer once and clears it; zero is left alone.</summary>
	private static void Release(ref IntPtr obj)
	{
		if (obj == IntPtr.Zero) return;
		try { Marshal.Release(obj); }
		catch (Exception ex) { Diag.Silent("GpuStress.Release", ex); }
		obj = IntPtr.Zero;
	}

	/// <summary>Hardware, non-virtual DXGI adapters in enumeration order. Empty when DXGI is missing.</summary>
	public static unsafe List<AdapterDesc> ListAdapters()
	{
		var list = new List<AdapterDesc>();
		IntPtr factory = IntPtr.Zero;
		try
		{
			Guid iid = IID_IDXGIFactory1;
			if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == IntPtr.Zero) return list;
			var enumAdapters = (delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)VFn(factory, SlotEnumAdapters1);
			byte* desc = stackalloc byte[AdapterDescBytes];
			for (uint i = 0; ; i++)
			{
				IntPtr adapter = IntPtr.Zero;
				int hr = enumAdapters(factory, i, &adapter);
				if (hr == DXGI_ERROR_NOT_FOUND || hr < 0 || adapter == IntPtr.Zero) break;
				try
				{
					new Span<byte>(desc, AdapterDescBytes).Clear();
					var getDesc = (delegate* unmanaged[Stdcall]<IntPtr, byte*, int>)VFn(adapter, SlotGetDesc1);
					if (getDesc(adapter, desc) >= 0)
					{
						var d = ReadDesc(desc);
						if (Usable(d)) list.Add(d);
					}
				}
				finally { Release(ref adapter); }
			}
		}
		catch (Exception ex) { Diag.Silent("GpuStress.ListAdapters", ex); }
		finally { Release(ref factory); }
		return list;
	}

	/// <summary>Copies bytecode into a new ID3DBlob; zero on failure.</summary>
	private static unsafe IntPtr BlobFromBytes(byte[] bytes)
	{
		if (bytes == null || bytes.Length == 0) return IntPtr.Zero;
		if (D3DCreateBlob((nuint)bytes.Length, out IntPtr blob) < 0 || blob == IntPtr.Zero) return IntPtr.Zero;
		var ptr = (delegate* unmanaged[Stdcall]<IntPtr, void*>)VFn(blob, SlotBlobPointer);
		Marshal.Copy(bytes, 0, (IntPtr)ptr(blob), bytes.Length);
		return blob;
	}

	/// <summary>The bytes held by an ID3DBlob; empty for zero.</summary>
	private static unsafe byte[] BytesFromBlob(IntPtr blob)
	{
		if (blob == IntPtr.Zero) return Array.Empty<byte>();
		var ptr = (delegate* unmanaged[Stdcall]<IntPtr, void*>)VFn(blob, SlotBlobPointer);
		var size = (delegate* unmanaged[Stdcall]<IntPtr, nuint>)VFn(blob, SlotBlobSize);
		var bytes = new byte[(int)size(blob)];
		Marshal.Copy((IntPtr)ptr(blob), bytes, 0, bytes.Length);
		return bytes;
	}

	/// <summary>Compiles HLSL with D3DCompile (optimization level 3); the compiler's message goes to error.</summary>
	private static IntPtr CompileShaderNoCache(string hlsl, string entry, string target, out string error)
	{
		error = "";
		IntPtr src = Marshal.StringToHGlobalAnsi(hlsl);
		IntPtr blob = IntPtr.Zero, err = IntPtr.Zero;
		try
		{
			int hr = D3DCompile(src, (nuint)Encoding.ASCII.GetByteCount(hlsl), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
				entry, target, D3DCOMPILE_OPTIMIZATION_LEVEL3, 0, out blob, out err);
			if (hr < 0 || blob == IntPtr.Zero)
			{
				error = err != IntPtr.Zero ? Encoding.ASCII.GetString(BytesFromBlob(err)).TrimEnd('\0', ' ', '\r', '\n') : $"D3DCompile 0x{hr:X8}";
				Release(ref blob);
				return IntPtr.Zero;
			}
			return blob;
		}
		catch (Exception ex) { error = ex.Message; Release(ref blob); return IntPtr.Zero; }
		finally { Marshal.FreeHGlobal(src); Release(ref err); }
	}

	/// <summary>
	/// Stand-in for the compute-shader load loop on the adapter with this LUID (0 = first usable):
	/// it checks that a hardware adapter exists, then stops with an error, since the dispatch loop
	/// is not part of the source.
	/// </summary>
	public static void Run(CancellationToken ct, long luid)
	{
		ResetFrames();
		var adapters = ListAdapters();
		if (adapters.Count == 0) { Fail(NoAdapterMessage("GPU stress"), permanent: true); return; }
		var a = adapters.Find(x => x.Luid == luid);
		_adapterName = (luid != 0 && a.Name != null ? a : adapters[0]).Name ?? "";
		Fail("Tải GPU (compute shader Direct3D 11) chưa có trong bản này.", permanent: true);
	}
}
