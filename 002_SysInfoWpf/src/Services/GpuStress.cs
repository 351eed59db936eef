using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// Synthetic GPU stress test, compute-shader flavor: a dependent multiply-add recurrence dispatched
/// through Direct3D 11 on a real (hardware, non-virtual) adapter, with FPS-style throughput statistics.
/// </summary>
public static partial class GpuStress
{
	private static volatile bool _active;
	private static long _batches;
	private static volatile int _perBatchNow;
	private static double _fps, _frameMs, _fpsMax, _fpsSum;
	private static long _fpsN, _fpsCounted;
	private static volatile string _status = "Chưa chạy";
	private static volatile string _adapterName = "";
	private static volatile string _error = "";

	private const int D3D_DRIVER_TYPE_UNKNOWN = 0;
	private const uint D3D11_SDK_VERSION = 7;
	private const uint D3D11_BIND_UNORDERED_ACCESS = 0x80;
	private const uint D3D11_RESOURCE_MISC_BUFFER_STRUCTURED = 0x40;
	private const uint D3D11_UAV_DIMENSION_BUFFER = 1;
	private const uint D3D11_QUERY_EVENT = 0;
	private const uint D3DCOMPILE_OPTIMIZATION_LEVEL3 = 1 << 15;
	/// <summary>
	/// EnumAdapters returns this once the index passes the last adapter.
	/// </summary>
	private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
	private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;

	// PCI vendor ids that indicate a VIRTUAL adapter: Microsoft Basic Render, VMware, VirtualBox,
	// virtio, QEMU, Parallels, Xen. Stressing a virtual adapter never reaches a real GPU.
	private const uint VendorMicrosoft = 0x1414;
	/// <summary>
	/// Microsoft's vendor id counts as virtual on its own, apart from the list below.
	/// </summary>
	internal static bool IsVirtualGpuVendor(uint vendor) => vendor == VendorMicrosoft
		|| Array.IndexOf(VirtualGpuVendors, vendor) >= 0;
	private static readonly uint[] VirtualGpuVendors = { 0x15AD, 0x80EE, 0x1AF4, 0x1B36, 0x1234, 0x1AB8, 0x5853 };
	/// <summary>Vendor NAME of the first virtual adapter encountered — so the fallback
	/// message can say which device it skipped.</summary>
	private static string _skippedVirtual = "";
	/// <summary>
	/// Must equal the shader's "&amp; 1023" mask plus one. g_out holds 1024 elements and many
	/// threads overwrite the same slot.
	/// </summary>
	private const int OutSlots = 1024;
	private const int MaxGroupsPerDispatch = 2048;

	private const int ProbeGroups = 8;
	private static volatile bool _errorPermanent;
	/// <summary>True once device creation has failed for a reason no retry changes (no GPU /
	/// usable adapter).</summary>
	public static bool ErrorIsPermanent => _errorPermanent;
	private static void Fail(string message, bool permanent = false)
	{
		// Every call overwrites the flag, so a later non-permanent failure clears an earlier
		// permanent one.
		_errorPermanent = permanent;
		_error = message;
		_status = "Lỗi: " + message;
		Diag.Log("GpuStress", "Warn", message);
	}
	private const double TargetDispatchMs = 4.0;
	private const double FineDispatchMs = 1.5;
	public static volatile bool FineGrainedDispatch;
	private const double ProbeTooSlowMs = 250.0;
	private static int _groups = OutSlots * 2;
	private const int GpuHangTimeoutMs = 1500;
	/// <summary>GPU-time target per batch.</summary>
	private const double TargetBatchMs = 30.0;
	private const int MaxDispatchPerBatch = 4096;
	private static double _fpsMin = double.MaxValue;
	private static readonly object _fpsLock = new();

	// --- Shader source (HLSL, compiled at runtime via D3DCompiler) ----------------------
	//
	// Dependent multiply-add recurrence with sin/cos per iteration; the final store of the combined
	// result keeps the loop from being elided.
	private const string Hlsl = @"RWStructuredBuffer<uint> g_out : register(u0);
[numthreads(256,1,1)]
void main(uint3 id : SV_DispatchThreadID)
{
    float a = (float)id.x * 1e-6f + 0.5f;
    float b = 0.7f, c = 1.3f, d = 0.1f;
    [loop] for (uint i = 0; i < 512; i++)
    {
        a = mad(a, b, c);
        b = mad(b, c, d);
        c = mad(c, d, a) * 0.5f;
        d = mad(d, a, b) * 0.25f;
        a = sin(a) + cos(b);
    }
    g_out[id.x & 1023] = asuint(a + b + c + d);
}
";

	// --- Shader bytecode cache -------------------------------------
	// Compiled bytecode is kept in process memory and on disk, keyed by a hash of the HLSL text,
	// entry point, target and optimization flag, so any change invalidates the entry naturally.
	// A stale or invalid entry is skipped and simply recompiled.
	private static readonly ConcurrentDictionary<string, byte[]> _shaderMem = new();
	private static readonly string ShaderCacheDir = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysInfo", "shadercache");

	[DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr f);
	[DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr sw, uint flags, IntPtr levels, uint nLevels, uint sdk, out IntPtr dev, out int fl, out IntPtr ctx);
	[DllImport("d3dcompiler_47.dll")] private static extern int D3DCompile(IntPtr code, nuint len, IntPtr name, IntPtr defines, IntPtr include, [MarshalAs(UnmanagedType.LPStr)] string entry, [MarshalAs(UnmanagedType.LPStr)] string target, uint f1, uint f2, out IntPtr blob, out IntPtr err);
	[DllImport("d3dcompiler_47.dll")] private static extern int D3DCreateBlob(nuint size, out IntPtr ppBlob);
	[DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint uPeriod);
	[DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint uPeriod);

	public static bool Active => _active;
	public static string Status => _status;
	public static string AdapterName => _adapterName;
	public static string Error => _error;
	public static int DispatchPerBatch => _perBatchNow;

	/// <summary>Smoothed frames per second.</summary>
	public static double FramesPerSecond { get { lock (_fpsLock) return _fps; } }
	public static double FrameTimeMs { get { lock (_fpsLock) return _frameMs; } }
	/// <summary>Min/Max/Avg FPS; the first few samples are left out (see <see cref="RecordFrames"/>).</summary>
	public static (double Min, double Max, double Avg) FpsStats
	{
		// Until a sample past the first three is counted, Min and Avg report 0 rather than
		// double.MaxValue or a division by zero.
		get { lock (_fpsLock) return (_fpsCounted > 0 ? _fpsMin : 0, _fpsMax, _fpsCounted > 0 ? _fpsSum / _fpsCounted : 0); }
	}

	/// <summary>
	/// Records <paramref name="count"/> frames that took <paramref name="ms"/> in total: updates the
	/// smoothed FPS/frame time and, after the first three samples, the min/max/average.
	/// </summary>
	private static void RecordFrames(int count, double ms)
	{
		// A zero or negative count or total would divide by zero or give a negative rate, so it is
		// ignored.
		if (count <= 0 || ms <= 0) return;
		// 10 frames in 50 ms give 5 ms per frame and 200 fps.
		double perMs = ms / count, perFps = 1000.0 / perMs;
		lock (_fpsLock)
		{
			// The newest sample gets 20% weight and the first one seeds the value: 100 fps then
			// 200 fps gives 120 fps.
			_fps = _fps <= 0 ? perFps : _fps * 0.8 + perFps * 0.2;
			_frameMs = _frameMs <= 0 ? perMs : _frameMs * 0.8 + perMs * 0.2;
			// The first few samples can carry shader/pipeline build cost and are left out of min/max/average.
			_fpsN++;
			// _fpsN counts every sample and _fpsCounted only those from the fourth on, so the
			// average divides by the samples actually summed.
			if (_fpsN > 3) { _fpsMin = Math.Min(_fpsMin, perFps); _fpsMax = Math.Max(_fpsMax, perFps); _fpsSum += perFps; _fpsCounted++; }
		}
	}

	/// <summary>
	/// Clears the smoothed/min/max/avg FPS state at the start of a fresh run.
	/// </summary>
	private static void ResetFrames()
	{
		// Min restarts at double.MaxValue so the first counted sample becomes the minimum.
		lock (_fpsLock) { _fps = _frameMs = _fpsMax = _fpsSum = 0; _fpsMin = double.MaxValue; _fpsN = _fpsCounted = 0; }
	}
	public static long Batches => Interlocked.Read(ref _batches);

	/// <summary>Scales the probe's group count so one dispatch takes about <paramref name="targetMs"/>,
	/// never below the probe's count nor above <paramref name="maxGroups"/>.</summary>
	internal static int GroupsForTarget(double probeMs, int probeGroups, double targetMs, int maxGroups)
	{
		if (probeGroups <= 0) probeGroups = 1;
		if (double.IsNaN(probeMs) || double.IsInfinity(probeMs) || probeMs <= 0) return probeGroups;
		// Linear scaling: 8 groups in 2 ms with a 4 ms target gives 16, and 8 groups in 3 ms gives
		// 10.67, truncated to 10.
		double groups = probeGroups * (targetMs / probeMs);
		if (double.IsNaN(groups) || groups < probeGroups) return probeGroups;
		return groups >= maxGroups ? maxGroups : (int)groups;
	}

	/// <summary>
	/// The first pointer-sized word of a COM object points to its vtable, and index picks the
	/// method slot in declaration order.
	/// </summary>
	private static unsafe void* Fn(IntPtr obj, int index) => ((void**)*(void**)obj.ToPointer())[index];
	internal static unsafe void* VFn(IntPtr obj, int index) => Fn(obj, index);

	private static unsafe AdapterDesc ReadDesc(byte* desc)
	{
		string name = Marshal.PtrToStringUni((IntPtr)desc) ?? "";
		// Offsets follow DXGI_ADAPTER_DESC1: a 128-WCHAR name takes bytes 0 to 255, then the
		// vendor, device and subsystem ids.
		uint vendorId = *(uint*)(desc + 256), deviceId = *(uint*)(desc + 260), subSysId = *(uint*)(desc + 264);
		bool x64 = IntPtr.Size == 8;
		// The memory sizes are SIZE_T, so on 64-bit they take 8 bytes each and every later offset
		// shifts. DedicatedSystemMemory sits between the two sizes read here and is skipped.
		long dedicated = (long)(x64 ? *(ulong*)(desc + 272) : *(uint*)(desc + 272));
		long shared = (long)(x64 ? *(ulong*)(desc + 288) : *(uint*)(desc + 280));
		int luidOff = x64 ? 296 : 284;
		// The LUID's low part is read unsigned so it is not sign-extended into the signed high
		// part.
		long luid = ((long)*(int*)(desc + luidOff + 4) << 32) | *(uint*)(desc + luidOff);
		uint flags = x64 ? *(uint*)(desc + 304) : *(uint*)(desc + 292);
		return new AdapterDesc { Name = name, VendorId = vendorId, DeviceId = deviceId, SubSysId = subSysId,
			DedicatedVideoMemory = dedicated, SharedSystemMemory = shared, Luid = luid, Flags = flags };
	}

	public struct AdapterDesc
	{
		public string Name;
		public uint VendorId;
		public uint DeviceId;
		public uint SubSysId;
		public long DedicatedVideoMemory;
		public long SharedSystemMemory;
		public long Luid;
		public uint Flags;
		public bool IsSoftware => (Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0;
	}
	/// <summary>
	/// Usable adapters = hardware, non-virtual.
	/// </summary>
	private static bool Usable(AdapterDesc d)
	{
		bool vendorVirtual = IsVirtualGpuVendor(d.VendorId);
		// Only the first non-Microsoft virtual adapter's name is kept for NoAdapterMessage.
		if (vendorVirtual && d.VendorId != VendorMicrosoft && _skippedVirtual.Length == 0)
			_skippedVirtual = d.Name ?? "";
		// Software adapters are rejected whatever their vendor.
		return !vendorVirtual && !d.IsSoftware;
	}

	/// <summary>"No hardware adapter" message, naming the virtual adapter that was skipped, if any.</summary>
	internal static string NoAdapterMessage(string what)
		=> _skippedVirtual.Length > 0
			? "Card đồ họa ảo (" + _skippedVirtual + " - máy ảo): không tạo tải GPU để tránh treo máy. "
				+ what + " chỉ có ý nghĩa trên card thật."
			: "Không tìm thấy card đồ họa (DXGI) để tạo tải.";

	/// <summary>
	/// Best-effort, never-throws: raises (<paramref name="on"/> true) or restores the system timer
	/// resolution to/from 1 ms.
	/// </summary>
	internal static void RaiseTimer(bool on)
	{
		// Each timeBeginPeriod(1) must later be matched by timeEndPeriod(1). The catch also covers
		// a missing winmm entry point.
		try { if (on) timeBeginPeriod(1); else timeEndPeriod(1); }
		catch (Exception ex) { Diag.Silent("GpuStress.Timer", ex); }
	}

	internal static IntPtr Compile(string hlsl, string entry, string target, out string error) => CompileShader(hlsl, entry, target, out error);
	internal static int CreateDevice(IntPtr adapter, out IntPtr dev, out int fl, out IntPtr ctx)
		=> D3D11CreateDevice(adapter, D3D_DRIVER_TYPE_UNKNOWN, IntPtr.Zero, 0, IntPtr.Zero, 0, D3D11_SDK_VERSION, out dev, out fl, out ctx);

	private static IntPtr CompileShader(out string error) => CompileShader(Hlsl, "main", "cs_5_0", out error);
	internal static void ReleaseCom(ref IntPtr obj) => Release(ref obj);

	/// <summary>
	/// Stable cache key for a (hlsl-text, entrypoint, target) triple + the D3DCompile optimization-level
	/// flag it's always compiled with. Content-addressed: byte-identical inputs share one cache slot.
	/// </summary>
	private static string ShaderKey(string hlsl, string entry, string target)
	{
		using var sha = SHA256.Create();
		byte[] bytes = Encoding.UTF8.GetBytes(target + "|" + entry + "|" + D3DCOMPILE_OPTIMIZATION_LEVEL3 + "|" + hlsl);
		// The first 16 bytes of the SHA-256 become 32 uppercase hex characters, used as the file
		// name.
		return BitConverter.ToString(sha.ComputeHash(bytes), 0, 16).Replace("-", "");
	}
	/// <summary>
	/// Only the length and the "DXBC" magic are checked, enough to reject empty or foreign files.
	/// </summary>
	private static bool IsDxbc(byte[]? b) => b != null && b.Length > 32 && b[0] == 'D' && b[1] == 'X' && b[2] == 'B' && b[3] == 'C';

	private static IntPtr CompileShader(string hlsl, string entry, string target, out string error)
	{
		error = "";
		// Stays null if hashing fails, and then the fresh compile is neither looked up nor stored.
		string? key = null;
		try
		{
			key = ShaderKey(hlsl, entry, target);
			if (!_shaderMem.TryGetValue(key, out byte[]? bytes))
			{
				string file = Path.Combine(ShaderCacheDir, key + ".dxbc");
				if (File.Exists(file))
				{
					// The writer replaces the file atomically, so a concurrent
					// launch never sees a torn file.
					bytes = File.ReadAllBytes(file);
					// Bad bytes on disk are left in place. The compile below overwrites the file
					// under the same key.
					if (IsDxbc(bytes)) _shaderMem[key] = bytes;
					else bytes = null;
				}
			}
			if (bytes != null)
			{
				IntPtr cached = BlobFromBytes(bytes);
				if (cached != IntPtr.Zero) return cached;
				// No blob from the cached bytes → fall through to a real compile.
			}
		}
		catch (Exception ex) { Diag.Silent("GpuStress.ShaderCache", ex); }
		IntPtr blob = CompileShaderNoCache(hlsl, entry, target, out error);
		if (blob != IntPtr.Zero && key != null)
		{
			try
			{
				byte[] emit = BytesFromBlob(blob);
				if (IsDxbc(emit))
				{
					// Stored in memory before the disk write, so a failed write still serves later
					// calls in this process.
					_shaderMem[key] = emit;
					Directory.CreateDirectory(ShaderCacheDir);
					string file = Path.Combine(ShaderCacheDir, key + ".dxbc");
					// The process id keeps two processes compiling the same key from writing the
					// same temp file.
					string temp = file + "." + Environment.ProcessId + ".tmp";
					File.WriteAllBytes(temp, emit);
					File.Move(temp, file, overwrite: true);
				}
			}
			catch (Exception ex) { Diag.Silent("GpuStress.ShaderCache", ex); }
		}
		// The caller owns the returned blob and must release it.
		return blob;
	}

	/// <summary>
	/// Best-effort pre-compile of one shader into its content-addressed cache slot, no device needed.
	/// Never throws: a failure just leaves the slot needing a real compile later.
	/// </summary>
	internal static void CompileToCache(string hlsl, string entry, string target)
	{
		IntPtr blob = CompileShader(hlsl, entry, target, out _);
		// Only the cache side effect is wanted, so the blob is released at once.
		Release(ref blob);
	}

	public static void Run(CancellationToken ct) => Run(ct, 0);

	private struct BufferDesc { public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride; }
	private struct QueryDesc { public uint Query, MiscFlags; }
	private struct UavDesc { public uint Format, ViewDimension, FirstElement, NumElements, Flags; }
}
