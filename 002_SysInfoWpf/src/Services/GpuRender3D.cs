/*
 * Holds the shared state of a Direct3D 11 render workload and the thread-safe ways other threads
 * read it. Status, adapter and size fields are volatile so the UI can poll them without a lock.
 * Frame-rate statistics live under _lock: ResetStats starts a run, RecordFrame adds each frame,
 * and GetSnapshot copies everything out together. Down-sampled display frames are handed over
 * through _dLock, where a sequence number lets TryUseDisplayFrame tell a new frame from one it
 * already consumed. Options carries run settings, and two tuning values can be overridden through
 * environment variables.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// 3D render workload: draws to an offscreen Direct3D 11 target on the selected adapter, can down-sample
/// frames for a visible display and keeps frame-rate statistics (current, min/avg/max, 1% low).
/// </summary>
public static partial class GpuRender3D
{
	private static volatile bool _active;
	private static volatile bool _deviceLost;
	private static volatile string _status = "Chưa chạy";
	private static volatile string _adapterName = "";
	private static volatile string _error = "";
	/// <summary>
	/// A long cannot be volatile, so every access goes through Interlocked to keep 64-bit reads
	/// whole in a 32-bit process.
	/// </summary>
	private static long _adapterLuid;
	private static volatile int _w, _h, _passes;
	private static volatile int _bands = 1;

	public static bool Active => _active;
	public static bool DeviceLost => _deviceLost;
	public static string Status => _status;
	public static string AdapterName => _adapterName;
	public static long AdapterLuid => Interlocked.Read(ref _adapterLuid);
	public static string Error => _error;

	/// <summary>
	/// Width stays 0 until a size is set, so both size texts are empty before then.
	/// </summary>
	public static string SizeText => _w > 0 ? _w + "×" + _h : "";

	public static string WorkloadText => _w > 0
		? (LanguageManager.IsEnglish
			? $"{_w}×{_h} × {_passes} passes/frame"
			: $"{_w}×{_h} × {_passes} lớp/khung")
		: "";

	/// <summary>UTC time of the last completed frame (MinValue when none yet).</summary>
	public static DateTime LastFrameUtc
	{
		// A stored 0 means no frame yet; ResetStats writes 0 at the start of each run.
		get { long t = Interlocked.Read(ref _lastFrameTicks); return t == 0 ? DateTime.MinValue : new DateTime(t, DateTimeKind.Utc); }
	}

	private static readonly object _lock = new();
	private static GpuBurnInCore.FpsStats _stats = new();
	private static long _lastFrameTicks;
	private static double _frameMs, _curFps;
	private static int _framesInSec;
	private static long _secStart;
	/// <summary>Early frames are left out of the statistics for this many seconds.</summary>
	public const double WarmupSeconds = 4.0;

	private const int InFlight = 4;
	private const int ProbeW = 640, ProbeH = 360;
	private const double ProbeTooSlowMs = 250.0;
	private const int FrameHangTimeoutMs = 3000;
	private const int MinW = 480;
	private const int MaxPasses = 64;
	private const int MaxBands = 256;
	internal static volatile bool FlushPerBand;

	private static readonly Guid IID_IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");

	public static GpuRender3D.Snapshot GetSnapshot()
	{
		// Copying under _lock means every snapshot field comes from the same moment, never a mix
		// of two frames.
		lock (_lock)
		{
			var s = new GpuRender3D.Snapshot();
			s.CurrentFps = _curFps; s.FrameMs = _frameMs;
			s.MinFps = _stats.MinFps; s.AvgFps = _stats.AvgFps; s.MaxFps = _stats.MaxFps;
			s.OnePercentLowFps = _stats.OnePercentLowFps;
			s.FrameCount = _stats.FrameCount; s.Elapsed = _stats.Elapsed;
			return s;
		}
	}
	private static void ResetStats()
	{
		lock (_lock)
		{
			_stats = new GpuBurnInCore.FpsStats { WarmupSeconds = WarmupSeconds };
			_frameMs = 0; _curFps = 0; _framesInSec = 0;
			// Restarting _secStart makes the first current-FPS window begin at the reset.
			_secStart = System.Diagnostics.Stopwatch.GetTimestamp();
		}
		// Kept outside _lock because LastFrameUtc reads this field lock-free.
		Interlocked.Exchange(ref _lastFrameTicks, 0);
	}
	private static void RecordFrame(long startTs, long nowTs, double frameMs)
	{
		lock (_lock)
		{
			// Elapsed run time is the Stopwatch tick difference divided by Stopwatch.Frequency.
			_stats.AddFrame(TimeSpan.FromSeconds((double)(nowTs - startTs) / System.Diagnostics.Stopwatch.Frequency), frameMs);
			// Exponential average with weight 0.1; for example, 10 ms smoothed and a 20 ms frame
			// give 10·0.9 + 20·0.1 = 11 ms. A frame time of zero or less leaves the average
			// unchanged.
			if (frameMs > 0.0) _frameMs = _frameMs <= 0.0 ? frameMs : _frameMs * 0.9 + frameMs * 0.1;
			_framesInSec++;
			double sec = (double)(nowTs - _secStart) / System.Diagnostics.Stopwatch.Frequency;
			// Current FPS updates only once a full second has passed. For example, 45 frames over
			// 1.02 s give about 44.1 fps, and then the count restarts from nowTs.
			if (sec >= 1.0) { _curFps = _framesInSec / sec; _framesInSec = 0; _secStart = nowTs; }
		}
		// Wall-clock UTC, unlike the Stopwatch timestamps, so callers can compare it with
		// DateTime.UtcNow.
		Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);
	}

	/// <summary>
	/// Reads the object's vtable pointer and returns slot i, the COM method at that index.
	/// </summary>
	private static unsafe void* Fn(IntPtr o, int i) => GpuStress.VFn(o, i);

	private static volatile bool _sharesDisplay;
	public static bool SharesDisplay => _sharesDisplay;

	private const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87;

	// --- Display conversion ---
	private const int DispRing = 3;
	private static long _dCount;
	private static readonly IntPtr[] _dStg = new IntPtr[DispRing];
	/// <summary>
	/// A sequence of 0 marks a ring slot that has not received a frame.
	/// </summary>
	private static readonly long[] _dSeq = new long[DispRing];    // 0 = none written yet
	private static IntPtr _loadRtv, _loadSrv;
	private static IntPtr _dispTex, _dispRtv, _dsPs, _dsCb, _dsSmp, _dsBlob;
	private static int _dispW, _dispH;
	private static volatile bool _dispWant;
	private static readonly object _dLock = new();
	private static byte[] _dFront = Array.Empty<byte>(), _dBack = Array.Empty<byte>();
	private static int _dW, _dH, _dFrontSeq, _dTaken;
	public static void RequestDisplayFrame() => _dispWant = true;
	/// <summary>
	/// Returns false when no frame has arrived since the last call, or when the display size is 0.
	/// The callback runs while _dLock is held, so the buffer and its size cannot change during it.
	/// </summary>
	public static bool TryUseDisplayFrame(Action<byte[], int, int> use)
	{
		lock (_dLock)
		{
			if (_dFrontSeq == _dTaken || _dW == 0) return false;
			_dTaken = _dFrontSeq;
			use(_dFront, _dW, _dH);
			return true;
		}
	}
	private static void ReleaseDisplay()
	{
		// Each ring slot is released and its sequence set back to 0, so no stale slot is seen as
		// written.
		for (int i = 0; i < DispRing; i++) { Release(ref _dStg[i]); _dSeq[i] = 0; }
		Release(ref _loadSrv); Release(ref _dispRtv); Release(ref _dispTex);
		Release(ref _dsSmp); Release(ref _dsCb); Release(ref _dsPs); Release(ref _dsBlob);
		_loadRtv = IntPtr.Zero;
		_dispW = _dispH = 0; _dispWant = false;
	}

	/// <summary>
	/// Samples four points a quarter of a display pixel around each pixel's center and averages
	/// them, with alpha forced to 1.
	/// </summary>
	private const string DownsampleHlsl = @"
Texture2D Src : register(t0);
SamplerState S : register(s0);
cbuffer D : register(b0) { float4 d; };   // d.xy = display size
float4 main(float4 pos : SV_Position) : SV_Target
{
    float2 uv = pos.xy / d.xy, o = 0.25 / d.xy;
    float3 c = Src.SampleLevel(S, uv + float2(-o.x, -o.y), 0).rgb + Src.SampleLevel(S, uv + float2(o.x, -o.y), 0).rgb
             + Src.SampleLevel(S, uv + float2(-o.x, o.y), 0).rgb + Src.SampleLevel(S, uv + float2(o.x, o.y), 0).rgb;
    return float4(c * 0.25, 1);
}";
	private const uint D3D11_BIND_RENDER_TARGET = 0x20;

	// --- Device / resources ---------------------------------------------
	private const uint D3D11_BIND_CONSTANT_BUFFER = 0x4;
	public sealed class Options
	{
		public long PreferLuid;
		public int Width = 1920, Height = 1080;   // render size
		public int PassesPerFrame = 4;
		public double TargetFrameMs = 16.0;
		public int Lod = 2;
		// Size of the visible display image.
		public int DisplayWidth, DisplayHeight;
		public bool FixedWorkload;
		public bool SharePriorityWithCompute;
	}

	// Per-band heavy-pass time (ms) and flush cadence, overridable through environment variables.
	internal static double HeavyBandMs = EnvD("EVVOVO_GPU_BANDMS", 1.0);
	/// <summary>
	/// The value is truncated to an int, so a setting of 2.7 becomes 2.
	/// </summary>
	internal static int FlushEveryBands = (int)EnvD("EVVOVO_GPU_FLUSHN", 1.0);

	private static double EnvD(string name, double fallback)
	{
		try
		{
			// Invariant culture makes "1.5" parse the same on every system locale. Unset,
			// unparsable, zero or negative values return the fallback.
			return double.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : fallback;
		}
		catch { return fallback; }
	}

	public struct Snapshot
	{
		public double CurrentFps;
		public double FrameMs;
		public double MinFps;
		public double AvgFps;
		public double MaxFps;
		public double OnePercentLowFps;
		public int FrameCount;
		public TimeSpan Elapsed;
	}

	/// <summary>
	/// Setting lost also raises DeviceLost, which nothing in this method clears.
	/// </summary>
	private static void Fail(string msg, bool lost = false)
	{
		_error = msg; _status = "Lỗi: " + msg;
		if (lost) _deviceLost = true;
		Diag.Log("GpuRender3D", "Warn", msg);
	}
	private static void Release(ref nint o) => GpuStress.ReleaseCom(ref o);
	/// <summary>
	/// Seconds elapsed since the Stopwatch timestamp t0.
	/// </summary>
	private static float Seconds(long t0) => (float)((double)(System.Diagnostics.Stopwatch.GetTimestamp() - t0) / System.Diagnostics.Stopwatch.Frequency);

	// ---- structs ----
	private struct BufferDesc { public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride; }
	private struct Mapped { public unsafe void* Data; public uint RowPitch, DepthPitch; }
	/// <summary>
	/// Field order follows D3D11_TEXTURE2D_DESC, with the sample count and quality written inline
	/// in place of the nested DXGI_SAMPLE_DESC.
	/// </summary>
	private struct Tex2DDesc
	{
		public uint Width, Height, MipLevels, ArraySize, Format;
		public uint SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags;
	}
	private struct SamplerDesc
	{
		public uint Filter, AddressU, AddressV, AddressW;
		public float MipLODBias; public uint MaxAnisotropy; public uint ComparisonFunc;
		/// <summary>
		/// B0 to B3 are the four border-color components, in the order of D3D11_SAMPLER_DESC.
		/// </summary>
		public float B0, B1, B2, B3, MinLOD, MaxLOD;
	}
	private struct Viewport { public float X, Y, W, H, MinDepth, MaxDepth; }

	private const uint D3D11_PRIMITIVE_TOPOLOGY_TRIANGLELIST = 4;
	private const uint D3D11_QUERY_EVENT = 0;
	private struct QueryDesc { public uint Query, MiscFlags; }
}
