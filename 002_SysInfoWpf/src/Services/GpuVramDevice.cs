/*
 * Fills most of the free video memory with Direct3D 12 buffers and checks them with a compute
 * shader, publishing progress through a shared GpuVramLive object. Run builds an Engine, calls
 * Open with the preferred adapter LUID, allocates blocks through
 * GpuVramAutoMax.AllocateUntilRefused, then runs test rounds until the duration passes or
 * cancellation is requested. The shader keeps cumulative word, bit and per-block mismatch counters
 * in an error buffer, and ReadErrors turns them into deltas and cell marks. Device-removed, hung
 * and reset HRESULTs become an EngineException with Lost set, so Run reports them as device loss
 * rather than as ordinary failures.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// VRAM Auto-Max: cấp phát gần hết bộ nhớ video bằng D3D12 rồi kiểm tra bằng compute shader.
///
/// Thiết kế kiểm thử:
///   Ghi → Đọc+Ghi (đảo bit) → Đọc. Mỗi vòng dùng pattern khác nhau (cặp bit xen kẽ
///   0xAAAAAAAA/0x55555555, bit đơn dịch vòng, băm của địa chỉ). Lỗi được đếm theo từ,
///   theo bit và theo khối; vài bản ghi lỗi đầu tiên giữ lại khối/offset/giá trị.
/// </summary>
public static partial class GpuVramDevice
{
    /// <summary>
    /// Minimum Direct3D feature level 11_0 in its numeric encoding.
    /// </summary>
    private const int FL_11_0 = 45056; // 0xB000
    /// <summary>
    /// D3D12 resource-state bits; InjectFault moves a block from the unordered-access state to
    /// copy-destination and back around its copy.
    /// </summary>
    private const int STATE_UAV = 0x008;
    private const int STATE_COPY_DEST = 0x400;
    private const int STATE_COPY_SOURCE = 0x800;
    private const int STATE_GENERIC_READ = 0xAC3;
    /// <summary>
    /// D3D12 heap types: default is GPU-local, upload is CPU-writable and readback is CPU-readable.
    /// </summary>
    private const int HEAP_DEFAULT = 1;
    private const int HEAP_UPLOAD = 2;
    private const int HEAP_READBACK = 3;
    /// <summary>
    /// Skips zero-filling of new heaps; _heapFlags starts with this value.
    /// </summary>
    private const int HEAP_FLAG_CREATE_NOT_ZEROED = 0x1000;
    private const int RES_FLAG_UAV = 0x4;
    internal const int VtCopyBufferRegion = 15;

    /// <summary>
    /// The last three codes are the ones IsLost treats as device loss.
    /// </summary>
    private const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    internal const int DXGI_ERROR_DEVICE_REMOVED = unchecked((int)0x887A0005);
    private const int DXGI_ERROR_DEVICE_HUNG = unchecked((int)0x887A0006);
    private const int DXGI_ERROR_DEVICE_RESET = unchecked((int)0x887A0007);

    /// <summary>
    /// These must match the shader's numthreads(256) and its four uint4 items per thread, so one
    /// group covers 1024 uint4 values (16 KB); a 64 MB block needs 67,108,864 / 16,384 = 4096
    /// groups.
    /// </summary>
    private const int Threads = 256;
    private const int Items = 4;
    /// <summary>
    /// Error-buffer layout: bytes 0 and 4 hold totals, records start at byte 16, and per-block
    /// counters start at byte 256, leaving (32768 - 256) / 4 = 8128 counter slots.
    /// </summary>
    private const int ErrBufBytes = 32768;
    private const int ErrRecords = 8;
    /// <summary>
    /// TestLoop divides this by the block length to get blocks per batch; with 64 MB blocks that is
    /// 16.
    /// </summary>
    private const long BatchBytes = 1L << 30;
    /// <summary>
    /// Number of command allocator/list slots, each with its own entry in _slotFence.
    /// </summary>
    private const int Ring = 3;

    // Compute shader: Op 0 = ghi, 1 = đọc + so sánh + ghi đảo bit, 2 = chỉ đọc + so sánh.
    // Err: [0] số từ lỗi, [4] số bit lỗi, [16..] tối đa 8 bản ghi lỗi, [256 + 4*khối] đếm theo khối.
    private const string Hlsl =
        "\r\n" +
        "RWByteAddressBuffer Buf : register(u0);\r\n" +
        "RWByteAddressBuffer Err : register(u1);\r\n" +
        "cbuffer P : register(b0) { uint Op; uint Kind; uint Seed; uint Inv; uint Key; uint Count4; uint BlockIdx; uint Pad0; };\r\n" +
        "uint H(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }\r\n" +
        "uint Pat(uint w)\r\n" +
        "{\r\n" +
        "    if (Kind == 1u) return ((w + Seed) & 1u) != 0u ? 0xAAAAAAAAu : 0x55555555u;\r\n" +
        "    if (Kind == 2u) return 1u << ((w + Seed) & 31u);\r\n" +
        "    return H(w ^ Key);\r\n" +
        "}\r\n" +
        "void Fault(uint i, uint4 e, uint4 g)\r\n" +
        "{\r\n" +
        "    uint4 d = e ^ g;\r\n" +
        "    uint n = (d.x != 0u ? 1u : 0u) + (d.y != 0u ? 1u : 0u) + (d.z != 0u ? 1u : 0u) + (d.w != 0u ? 1u : 0u);\r\n" +
        "    uint bits = countbits(d.x) + countbits(d.y) + countbits(d.z) + countbits(d.w);\r\n" +
        "    uint old;\r\n" +
        "    Err.InterlockedAdd(0, n, old);\r\n" +
        "    Err.InterlockedAdd(4, bits);\r\n" +
        "    Err.InterlockedAdd(256u + BlockIdx * 4u, n);\r\n" +
        "    if (old < 8u)\r\n" +
        "    {\r\n" +
        "        uint c = d.x != 0u ? 0u : (d.y != 0u ? 1u : (d.z != 0u ? 2u : 3u));\r\n" +
        "        uint ev = c == 0u ? e.x : (c == 1u ? e.y : (c == 2u ? e.z : e.w));\r\n" +
        "        uint gv = c == 0u ? g.x : (c == 1u ? g.y : (c == 2u ? g.z : g.w));\r\n" +
        "        Err.Store4(16u + old * 16u, uint4(BlockIdx, i * 16u + c * 4u, ev, gv));\r\n" +
        "    }\r\n" +
        "}\r\n" +
        "[numthreads(256, 1, 1)]\r\n" +
        "void main(uint3 gid : SV_GroupID, uint3 tid : SV_GroupThreadID)\r\n" +
        "{\r\n" +
        "    uint inv = Inv != 0u ? 0xFFFFFFFFu : 0u;\r\n" +
        "    uint b = gid.x * 1024u + tid.x;\r\n" +
        "    [unroll] for (uint k = 0u; k < 4u; k++)\r\n" +
        "    {\r\n" +
        "        uint i = b + k * 256u;\r\n" +
        "        if (i < Count4)\r\n" +
        "        {\r\n" +
        "            uint w = i * 4u;\r\n" +
        "            uint4 p = uint4(Pat(w), Pat(w + 1u), Pat(w + 2u), Pat(w + 3u)) ^ inv;\r\n" +
        "            if (Op == 0u) Buf.Store4(i * 16u, p);\r\n" +
        "            else\r\n" +
        "            {\r\n" +
        "                uint4 g = Buf.Load4(i * 16u);\r\n" +
        "                if (any(g != p)) Fault(i, p, g);\r\n" +
        "                if (Op == 1u) Buf.Store4(i * 16u, ~p);\r\n" +
        "            }\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "}";

    /// <summary>
    /// Returns the Vietnamese or English text according to the current UI language.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Native entry points; COM objects are then driven through raw vtable function pointers
    /// instead of interop interfaces.
    /// </summary>
    [DllImport("d3d12.dll", EntryPoint = "D3D12CreateDevice", ExactSpelling = true)]
    private static extern unsafe int D3D12CreateDevice(nint pAdapter, int minimumFeatureLevel, Guid* riid, nint* ppDevice);
    [DllImport("d3d12.dll", EntryPoint = "D3D12SerializeRootSignature", ExactSpelling = true)]
    private static extern unsafe int D3D12SerializeRootSignature(void* pDesc, int version, nint* ppBlob, nint* ppError);
    [DllImport("kernel32.dll", EntryPoint = "CreateEventW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateEventW(nint attr, int manualReset, int initialState, nint name);
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", ExactSpelling = true)]
    private static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
    private static extern int CloseHandle(nint h);

    // ── VTable helpers ────────────────────────────────────────────────
    private static unsafe void* V(nint o, int i) => GpuStress.VFn(o, i);
    private static void Rel(ref nint p) => GpuStress.ReleaseCom(ref p);
    /// <summary>
    /// Check and Allocate use this to raise EngineException with Lost set instead of a generic
    /// failure.
    /// </summary>
    private static bool IsLost(int hr) => hr == DXGI_ERROR_DEVICE_REMOVED || hr == DXGI_ERROR_DEVICE_HUNG || hr == DXGI_ERROR_DEVICE_RESET;

    /// <summary>
    /// Interface IDs passed as riid when the matching COM objects are created or queried.
    /// </summary>
    private static readonly Guid IID_Device = new("189819f1-1db6-4b57-be54-1821339b85f7");
    private static readonly Guid IID_Queue = new("0ec870a6-5d7e-4c22-8cfc-5baae07616ed");
    private static readonly Guid IID_Alloc = new("6102dee4-af59-4b09-b999-b44d73f09b24");
    private static readonly Guid IID_List = new("5b160d0f-ac1b-4185-8ba8-b3ae42a5a455");
    private static readonly Guid IID_Res = new("696442be-a72e-4059-bc79-5b5c98040fad");
    private static readonly Guid IID_Fence = new("0a753dcf-c4d8-4b91-adf6-be5a60d95a76");
    private static readonly Guid IID_RootSig = new("c54a6b66-72df-4ee8-8be5-a946a1429214");
    private static readonly Guid IID_Pso = new("765a30f3-f624-4c6f-a828-ace948622445");
    private static readonly Guid IID_Adapter3 = new("645967A4-1392-4310-A798-8053CE3E93FD");

    // Chọn adapter, cấp phát, test rồi giải phóng. Số liệu lấy từ GpuVramLive để vẫn còn
    // sau khi Engine đã dispose.
    public static GpuVramAutoMax.RunStats Run(long preferLuid, TimeSpan duration, CancellationToken ct, GpuVramLive? live, bool injectFault = false)
    {
        // A null live object is replaced so the final statistics can still be read from it.
        live ??= new GpuVramLive();
        live.Duration = duration;
        var stats = new GpuVramAutoMax.RunStats();
        Engine? eng = null;
        try
        {
            // Thrown inside the try, so the message reaches live.Error and Run still returns a
            // RunStats.
            if (IntPtr.Size != 8) throw new EngineException(L("VRAM Auto-Max chỉ chạy ở bản 64-bit.", "VRAM Auto-Max runs on 64-bit builds only."));
            eng = new Engine(live);
            eng.Open(preferLuid);
            stats.AdapterName = live.AdapterName;
            stats.TotalVramBytes = live.TotalVramBytes;
            eng.Allocate(ct);
            stats.FreeBytesAtStart = live.FreeBytesAtStart;
            // Read atomically because the allocation callback updates AllocatedBytes with
            // Interlocked.Add.
            stats.AllocatedBytes = Interlocked.Read(ref live.AllocatedBytes);
            stats.Blocks = live.BlockCount;
            // Allocate can return with no blocks when cancelled; testing runs only when something
            // was allocated.
            if (stats.AllocatedBytes > 0 && !ct.IsCancellationRequested)
                eng.TestLoop(duration, ct, injectFault);
        }
        catch (EngineException ex) { live.Error = ex.Message; if (ex.Lost) live.DeviceLost = true; }
        catch (Exception ex) { Diag.Silent("GpuVramDevice.Run", ex); live.Error = ex.Message; }
        finally
        {
            // The finally block always disposes the Engine and stops the clock, even after an
            // exception.
            live.Phase = GpuVramLive.Stage.Releasing;
            try { eng?.Dispose(); } catch (Exception ex) { Diag.Silent("GpuVramDevice.Dispose", ex); }
            live.Clock.Stop();
        }
        // Copied after disposal from the live object, which outlives the Engine.
        stats.RoundsDone = live.RoundsDone;
        stats.PassesDone = Interlocked.Read(ref live.PassesDone);
        stats.ErrorWords = Interlocked.Read(ref live.ErrorWords);
        stats.BitErrors = Interlocked.Read(ref live.BitErrors);
        stats.DeviceLost = live.DeviceLost;
        // DeviceError carries the message only when the device was lost; other failures leave it
        // empty.
        stats.DeviceError = live.DeviceLost ? live.Error : "";
        stats.FirstFault = live.FirstFault;
        stats.Error = live.Error ?? "";
        // Rates that are NaN are reported as 0.
        stats.ReadGBs = double.IsNaN(live.ReadGBs) ? 0 : live.ReadGBs;
        stats.WriteGBs = double.IsNaN(live.WriteGBs) ? 0 : live.WriteGBs;
        stats.AvgGBs = double.IsNaN(live.AvgGBs) ? 0 : live.AvgGBs;
        stats.Elapsed = live.Clock.Elapsed;
        // Reflects the token at the end, so a run that timed out and was cancelled afterwards
        // still counts as stopped by the user.
        stats.StoppedByUser = ct.IsCancellationRequested;
        // Fallbacks for runs that threw before the copies above; for example, Allocate sets
        // FreeBytesAtStart before it can throw for a refused allocation.
        if (stats.FreeBytesAtStart == 0) stats.FreeBytesAtStart = live.FreeBytesAtStart;
        if (stats.AllocatedBytes == 0) stats.AllocatedBytes = Interlocked.Read(ref live.AllocatedBytes);
        live.Phase = GpuVramLive.Stage.Done;
        return stats;
    }

    /// <summary>Một exception cho tất cả, để Run hiển thị đúng thông báo lỗi của d3d12 thay vì lỗi ngầm.</summary>
    private sealed class EngineException : Exception
    {
        /// <summary>
        /// True for device removed, hung or reset; Run copies it into live.DeviceLost.
        /// </summary>
        public readonly bool Lost;
        public EngineException(string m, bool lost = false) : base(m) { Lost = lost; }
    }

    /// <summary>
    /// Transition-barrier layout passed to native code; field order and padding must stay as they
    /// are.
    /// </summary>
    private struct Barrier
    {
        public int Type;
        public int Flags;
        public nint Res;
        public uint Sub;
        public int Before;
        public int After;
        public int Pad;
    }
    /// <summary>
    /// Native descriptor layouts: the order and types of fields must match what D3D12 reads.
    /// </summary>
    private struct HeapProps { public int Type, CpuPage, MemPool; public uint CreationNode, VisibleNode; }
    private struct QueueDesc { public int Type, Priority; public uint Flags, NodeMask; }
    private struct ResDesc
    {
        public int Dimension;
        public ulong Alignment, Width;
        public uint Height;
        public ushort DepthOrArraySize, MipLevels;
        public int Format;
        public uint SampleCount, SampleQuality;
        public int Layout, Flags;
    }

    /// <summary>
    /// Khởi tạo + cấp phát + test + đọc lỗi phía GPU.
    /// </summary>
    private sealed partial class Engine : IDisposable
    {
        private readonly GpuVramLive _live;
        private readonly nint[] _alloc = new nint[Ring], _list = new nint[Ring];
        private readonly ulong[] _slotFence = new ulong[Ring];
        private readonly List<Blk> _blocks = [];
        private nint _adapter3, _dev, _queue, _rootSig, _pso, _fence, _err, _rb, _up, _event;
        /// <summary>
        /// Heap creation flags start with the not-zeroed flag.
        /// </summary>
        private int _slot, _heapFlags = HEAP_FLAG_CREATE_NOT_ZEROED;
        private ulong _fenceVal;
        /// <summary>
        /// Mapped readback copy of the error buffer, read as uints: [0] word errors, [1] bit
        /// errors, [4..7] first record, [64 + i] counter of block i (byte 256 + 4i).
        /// </summary>
        private unsafe uint* _rbPtr;
        private ulong _errVa;
        /// <summary>
        /// The shader counters are cumulative, so these hold the last totals seen and ReadErrors
        /// adds only the difference.
        /// </summary>
        private uint _lastErrWords, _lastBits;
        private double _readSum, _readSec, _writeSum, _writeSec, _allSum, _allSec;
        // Số lỗi theo khối ở lần đọc trước, để chỉ đánh dấu khối có lỗi mới.
        private readonly uint[] _lastBlockErr = new uint[4096];

        public Engine(GpuVramLive live) => _live = live;

        /// <summary>
        /// Non-negative HRESULTs pass. Device loss throws with Lost set; anything else throws with
        /// the hex code, e.g. "X failed (0x8007000E)" for E_OUTOFMEMORY.
        /// </summary>
        private void Check(int hr, string what)
        {
            if (hr >= 0) return;
            if (IsLost(hr)) throw new EngineException(LostText(hr), lost: true);
            throw new EngineException(L(
                $"{what} lỗi (0x{hr:X8})",
                $"{what} failed (0x{hr:X8})"));
        }

        // ── Cấp phát ──
        // Biết budget, giữ lại một phần dự phòng, rồi cấp phát từng khối 64 MB cho đến khi driver từ chối.
        public void Allocate(CancellationToken ct)
        {
            _live.Phase = GpuVramLive.Stage.Allocating;

            // Budget từ QueryMem; nếu không có thì dùng tổng VRAM.
            bool haveBudget = QueryMem(out long budget, out long usage);
            if (!haveBudget)
            {
                budget = _live.TotalVramBytes; usage = 0;
            }
            // Clamped so usage above the budget reports 0 free bytes instead of a negative value.
            long freeAtStart = Math.Max(0, budget - usage);
            _live.BudgetBytes = budget;
            _live.FreeBytesAtStart = freeAtStart;

            // The target keeps a reserve sized from the free memory, so allocation stops short of
            // the whole budget.
            long target = budget - GpuVramAutoMax.ReserveBytes(freeAtStart);

            // The callback returns null on failure rather than throwing, so a device-loss code is
            // remembered here and thrown after allocation stops.
            int lostHr = 0;
            var result = GpuVramAutoMax.AllocateUntilRefused(
                b => {
                    var blk = CreateBlock(b, out int hr);
                    if (blk == null)
                    {
                        if (IsLost(hr)) lostHr = hr;
                        return null;
                    }
                    _blocks.Add(blk);
                    _live.BlockCount = _blocks.Count;
                    // Cell states used in this class: 1 reserved, 4 tested, 5 error, 0 released;
                    // the cell index equals the block index.
                    if (_blocks.Count <= _live.Cells.Length) _live.Cells[_blocks.Count - 1] = 1; // reserved
                    Interlocked.Add(ref _live.AllocatedBytes, blk.Len);
                    // Wrapping the block lets the allocator hand it back through Dispose, which
                    // undoes the bookkeeping above.
                    return new Tracked(this, blk);
                },
                haveBudget ? () => QueryMem(out _, out var u) ? u : -1 : null,
                target, 64L << 20, ct);
            if (lostHr != 0) throw new EngineException(LostText(lostHr), lost: true);

            // No blocks and no cancellation means the driver refused everything; a cancelled run
            // with no blocks returns quietly.
            if (result.Blocks.Count == 0 && !ct.IsCancellationRequested)
                throw new EngineException(L(
                    "Driver không cho cấp phát VRAM (card đang bận hoặc hết bộ nhớ).",
                    "The driver refused to allocate VRAM (card busy or out of memory)."));
        }

        /// <summary>
        /// Reads slot 9 of the command list's vtable as a stdcall function taking the list and
        /// returning an HRESULT.
        /// </summary>
        private unsafe delegate* unmanaged[Stdcall]<nint, int> FnClose(nint l) => (delegate* unmanaged[Stdcall]<nint, int>)V(l, 9);

        private unsafe void ReadErrors(int nBlocks)
        {
            // Unsigned subtraction keeps the delta right across wraparound: last 10, now 13 gives
            // 3.
            uint words = _rbPtr[0], bits = _rbPtr[1];
            uint dw = words - _lastErrWords, db = bits - _lastBits; _lastErrWords = words; _lastBits = bits;
            // No new errors means the per-block scan and record read are skipped.
            if (dw == 0 && db == 0) return;
            Interlocked.Add(ref _live.ErrorWords, dw);
            Interlocked.Add(ref _live.BitErrors, db);
            // Mỗi khối có counter riêng (từ offset 256) nên chỉ đánh dấu LỖI đúng khối có lỗi mới.
            for (int i = 0; i < nBlocks && i < _live.Cells.Length; i++)
            {
                uint be = _rbPtr[64 + i];
                // Any change in a block's counter since the last read marks that block as faulty.
                if (be != _lastBlockErr[i]) { _lastBlockErr[i] = be; _live.Cells[i] = 5; }
            }
            // The first fault text is built once, from the record at byte 16. The address estimate
            // assumes 64 MB blocks: block 2 at +0x10 gives 2 × 0x4000000 + 0x10 = 0x8000010.
            if (_live.FirstFault.Length == 0)
            {
                uint* f = _rbPtr + 4;
                uint fb = f[0], foff = f[1], ex = f[2], got = f[3];
                _live.FirstFault = L(
                    $"khối {fb} (+0x{foff:X}, địa chỉ ~0x{fb * (64UL << 20) + foff:X}): kỳ vọng 0x{ex:X8}, đọc 0x{got:X8}",
                    $"block {fb} (+0x{foff:X}, address ~0x{fb * (64UL << 20) + foff:X}): expected 0x{ex:X8}, read 0x{got:X8}");
            }
        }

        // Ghi đè 16 byte của khối đầu tiên từ upload buffer để kiểm chứng đường báo lỗi.
        private void InjectFault()
        {
            // Copies 16 bytes from offset 0 of the upload buffer to offset 0x1000 of the first
            // block, with transitions on either side. It waits on the fence so the next comparing
            // pass can count the result.
            var l = BeginList();
            nint r = _blocks[0].Res;
            Transition(l, r, STATE_UAV, STATE_COPY_DEST);
            Copy(l, r, 0x1000, _up, 0, 16);
            Transition(l, r, STATE_COPY_DEST, STATE_UAV);
            WaitFence(Submit(l));
        }

        public void TestLoop(TimeSpan duration, CancellationToken ct, bool injectFault)
        {
            // The clock restarts here so the elapsed time and duration cover testing only, not
            // allocation.
            _live.Phase = GpuVramLive.Stage.Testing; _live.Clock.Restart();
            int nBlocks = _blocks.Count;
            // Run enters only when AllocatedBytes is above zero, so block 0 exists; its length
            // sets the batch size.
            long blockLen = _blocks[0].Len;
            int batch = (int)Math.Max(1, BatchBytes / blockLen);
            // Endless loop; it ends only through the cancellation/duration check or an exception.
            for (int round = 0; ; round++)
            {
                _live.Round = round;
                GpuVramAutoMax.PassSpec[] passes = GpuVramAutoMax.RoundPasses(round);
                for (int pi = 0; pi < passes.Length; pi++)
                {
                    // Checked before every pass, so a pass already running finishes and the run
                    // can exceed the duration by up to one pass.
                    if (ct.IsCancellationRequested || _live.Clock.Elapsed >= duration) return;
                    RunPass(passes[pi], nBlocks, batch);
                    // Injection happens once, after the first pass of round 0.
                    if (injectFault && round == 0 && pi == 0) InjectFault();
                }
                // RoundsDone counts only rounds in which every pass ran.
                _live.RoundsDone = round + 1;
            }
        }

        /// <summary>Đánh dấu các khối của batch đã xong là ĐÃ THỬ và cộng số byte đã xử lý.</summary>
        private void Retire(Queue<(ulong fence, int first, int n, long bytes)> q, bool all)
        {
            // Queue entries are batches in submission order. With all set, each fence is awaited;
            // otherwise retiring stops at the first unfinished batch.
            while (q.Count > 0)
            {
                var b = q.Peek();
                if (all) WaitFence(b.fence);
                else if (Completed() < b.fence) break;
                q.Dequeue();
                for (int i = b.first; i < b.first + b.n && i < _live.Cells.Length; i++)
                    if (_live.Cells[i] != 5) _live.Cells[i] = 4;
                Interlocked.Add(ref _live.BytesMoved, b.bytes);
            }
        }

        private sealed class Blk : GpuVramAutoMax.IVramBlock
        {
            /// <summary>
            /// Va holds the block's address; Len is its size in bytes.
            /// </summary>
            public nint Res;
            public ulong Va;
            public long Len;
            public long LengthBytes => Len;
            public void Dispose() => Rel(ref Res);
        }

        /// <summary>IVramBlock.Dispose trả đúng khối vừa cấp phát và cập nhật số liệu.</summary>
        private sealed class Tracked(Engine e, Blk b) : GpuVramAutoMax.IVramBlock
        {
            public long LengthBytes => b.Len;
            /// <summary>
            /// Removes the block from the list, clears the cell at the new block count (the index
            /// the last added block used), subtracts its bytes, then releases the resource.
            /// </summary>
            public void Dispose()
            {
                int i = e._blocks.IndexOf(b);
                if (i >= 0) e._blocks.RemoveAt(i);
                e._live.BlockCount = e._blocks.Count;
                if (e._blocks.Count < e._live.Cells.Length) e._live.Cells[e._blocks.Count] = 0;
                Interlocked.Add(ref e._live.AllocatedBytes, -b.Len);
                b.Dispose();
            }
        }
    }
}
