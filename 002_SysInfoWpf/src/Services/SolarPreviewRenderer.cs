/*
 * Renders a GPU sky background on its own background thread. Callers set the target size, wake the
 * thread with RequestFrame or RequestStill through a shared auto-reset event, and collect finished
 * pixels with TryUseLatest. TryUseLatest reads the front buffer under a lock and hands each frame
 * sequence out at most once. Dispose sets the stop flag, wakes the thread and waits a bounded time
 * for it to end.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// Render GPU nền trời Solar — chạy trên luồng riêng với device D3D11 riêng của nó.
/// </summary>
public sealed partial class SolarPreviewRenderer : IDisposable
{
    private const uint FormatBgra = 87;
    private const int Ring = 3;
    private const int QRing = 4;
    private const double ShareIdle = 0.5;
    private const double ShareBusy = 0.3;

    private readonly Thread _thread;
    /// <summary>
    /// Auto-reset, so several Set calls made before the thread waits again collapse into a single
    /// wake-up.
    /// </summary>
    private readonly AutoResetEvent _tick = new(false);
    private readonly object _lock = new();
    private volatile bool _stop;
    /// <summary>
    /// Written by SetSize from the caller's thread and declared volatile so the render thread sees
    /// the newest values.
    /// </summary>
    private volatile int _reqW, _reqH;
    /// <summary>
    /// Guarded by _lock: a frame is new only while _frontSeq differs from _takenSeq, and a width of
    /// 0 means no frame has been published yet.
    /// </summary>
    private int _frontW, _frontH, _frontSeq, _takenSeq;
    private byte[] _front = Array.Empty<byte>();

    public volatile bool Busy;
    public volatile string Error = "";
    public volatile int Fps;

    private volatile float _gpuMs = -1f;
    public double GpuMs => _gpuMs;

    private volatile int _level = 2;
    public int Level => _level;

    private volatile bool _still;

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software,
        uint flags, nint featureLevels, uint numLevels, uint sdkVersion,
        out nint device, out int featureLevel, out nint context);

    public SolarPreviewRenderer()
    {
        // Runs with a 2 MB stack, and as a background thread, so it does not keep the process
        // alive at exit.
        _thread = new Thread(Run, 2 * 1024 * 1024) { IsBackground = true, Name = "SolarPreview" };
        _thread.Start();
    }

    /// <summary>
    /// Each side is clamped to at least 16 pixels; for example, SetSize(0, 300) requests 16×300.
    /// </summary>
    public void SetSize(int w, int h) { _reqW = Math.Max(16, w); _reqH = Math.Max(16, h); }
    public void RequestFrame() => _tick.Set();
    /// <summary>
    /// _still is set before the event is signalled, so the woken thread already sees the request.
    /// </summary>
    public void RequestStill() { _still = true; _tick.Set(); }

    /// <summary>Chuyển bề mặt trước cho bên gọi đọc.</summary>
    public bool TryUseLatest(Action<byte[], int, int> use)
    {
        lock (_lock)
        {
            // Returns false without calling the callback when this frame was already taken or
            // nothing has been rendered yet.
            if (_frontSeq == _takenSeq || _frontW == 0) return false;
            _takenSeq = _frontSeq;
            // The callback runs while the lock is held, so the buffer cannot be replaced mid-read;
            // it should copy what it needs and return quickly.
            use(_front, _frontW, _frontH);
            return true;
        }
    }

    public void Dispose()
    {
        // The stop flag must be set before the event, so the thread sees it as soon as it wakes.
        _stop = true;
        _tick.Set();
        // Waits at most 1.5 s; if the thread is still running, Dispose returns anyway and any join
        // exception is only logged.
        try { _thread.Join(1500); } catch (Exception ex) { Diag.Silent("SolarPreview.Join", ex); }
    }

    // --- vtable + giải phóng: dùng helper dùng chung của GpuStress ---
    private static unsafe void* Fn(nint o, int i) => GpuStress.VFn(o, i);
    private static void Release(ref nint o) => GpuStress.ReleaseCom(ref o);

    /// <summary>
    /// Both tables have seven entries; at index 2 (the initial _level) LvScale gives 0.9 and LvLod
    /// gives 1.
    /// </summary>
    private static readonly float[] LvScale = { 1.0f, 1.0f, 0.9f, 0.9f, 0.8f, 0.7f, 0.6f };
    private static readonly int[] LvLod = { 2, 1, 1, 0, 0, 0, 0 };

    /// <summary>
    /// The layouts of these structs mirror native structures, so the order and sizes of their
    /// fields must not change.
    /// </summary>
    private struct Disjoint
    {
        public ulong Frequency;
        public int IsDisjoint;
        public int Pad;
    }

    private struct Mapped
    {
        public unsafe void* Data;
        public uint RowPitch;
        public uint DepthPitch;
    }

    private struct QueryDesc
    {
        public uint Query;
        public uint MiscFlags;
    }

    private struct Tex2DDesc
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public uint Format;
        public uint SampleCount;
        public uint SampleQuality;
        public uint Usage;
        public uint BindFlags;
        public uint CPUAccessFlags;
        public uint MiscFlags;
    }

    private struct Viewport
    {
        public float X;
        public float Y;
        public float W;
        public float H;
        public float MinDepth;
        public float MaxDepth;
    }
}
