using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Dời khối nội dung phân vùng - CHÉP THUẬN + ĐỌC LẠI XÁC MINH.
/// Chép từng khối theo thứ tự an toàn khi hai vùng chồng nhau; nhật ký ghi
/// khối đang ghi ("I") trước và số khối đã xong ("D") sau khi xác minh, để
/// tiếp tục hoặc hoàn tác sau mất điện.
/// </summary>
public static class BlockMoveEngine
{
    public const int DefaultChunk = 32 << 20; // 32 MB/khối
    /// <summary>
    /// Largest single device read or write when a chunk is moved piece by piece; each staging
    /// buffer is this size or the chunk size, whichever is smaller.
    /// </summary>
    public const int IoBlock = 8 << 20;
    /// <summary>
    /// RangesFromBitmap rounds each used run outward to RangeAlign bytes and joins runs whose gap
    /// is under MergeGap, trading a little extra copying for fewer, larger I/Os.
    /// </summary>
    public const int RangeAlign = 4096;
    public const int MergeGap = 256 * 1024;
    /// <summary>
    /// Takes the smaller of 32 MB and the move distance, rounded down to whole sectors, so a chunk
    /// never exceeds the distance Run checks. Example: delta = -10,000,000 with 4096-byte sectors
    /// gives 2441 × 4096 = 9,998,336; a distance under one sector throws.
    /// </summary>
    public static int ChunkFor(long delta, int sectorSize = 4096)
    {
        long a = Math.Abs(delta);
        long chunk = Math.Min((long)DefaultChunk, a) / sectorSize * sectorSize;
        if (chunk < sectorSize) throw new InvalidOperationException("Khoảng dời quá nhỏ (< 1 sector).");
        return (int)chunk;
    }

    /// <summary>
    /// Maps processing step k to the chunk's offset within the region. A move to a higher offset
    /// walks from the last chunk down, so no source is overwritten before it is read; e.g. with 4
    /// chunks, step 0 is chunk 3 and step 3 is chunk 0. A move lower walks forward.
    /// </summary>
    private static long ChunkStart(MoveJournal j, long k)
    {
        long n = j.ChunkCount;
        return ((j.NewOffset > j.OldOffset ? (n - 1 - k) : k)) * j.ChunkSize;
    }

    static List<(int Off, int Len)> Whole(int len) => [(0, len)];

    /// <summary>Chép vùng [OldOffset, OldOffset+Length) sang NewOffset. needCopy/ranges
    /// cho phép bỏ qua khối (hoặc phần khối) không chứa cluster đang dùng; khối đầu và
    /// khối cuối vùng luôn chép trọn. stopAfter ≥ 0: giả lập mất điện sau số khối đó.</summary>
    public static void Run(IBlockDevice dev, MoveJournal j, Action<MoveJournal> save,
        Action<double>? progress = null, long stopAfter = -1,
        Func<long, int, bool>? needCopy = null,
        Action<string>? append = null, IBlockDevice? prefetchDev = null,
        // danh sách đoạn CỤ THỂ trong mỗi khối - khi có, chỉ ĐỌC/GHI/XÁC MINH đúng
        // các đoạn đó. Null trả về toàn khối.
        Func<long, int, List<(int Off, int Len)>?>? ranges = null)
    {
        var sw = new Stopwatch();
        // Nothing to copy (empty region, zero distance or a metadata-only move): the journal is
        // still marked copied and saved, giving callers the same end state as a real copy.
        if (j.Length <= 0 || j.OldOffset == j.NewOffset || j.MetadataOnly)
        { j.CopyDone = true; j.State = "copied"; save(j); SafeProgress(progress, 1); return; }
        // A distance of at least one chunk means no chunk's destination overlaps its own source.
        if (Math.Abs(j.NewOffset - j.OldOffset) < j.ChunkSize)
            throw new InvalidOperationException("Cỡ khối lớn hơn khoảng dời - không an toàn.");
        if (j.NewOffset + j.Length > dev.Length || j.OldOffset + j.Length > dev.Length || j.NewOffset < 0)
            throw new InvalidOperationException("Vùng dời vượt ngoài ổ.");

        // Xác minh chạy nền chỉ khi vùng cũ và vùng mới cách nhau từ 2 khối trở lên.
        bool asyncVerify = prefetchDev != null && Math.Abs(j.NewOffset - j.OldOffset) >= 2L * j.ChunkSize;
        var pool = new Stack<byte[]>();
        // Pool size is 1 buffer for a plain copy, 2 when prefetching (current and next chunk), and
        // 3 with background verify (plus the chunk still being compared against its read-back).
        for (int p = 0; p < (prefetchDev != null ? (asyncVerify ? 3 : 2) : 1); p++) pool.Push(new byte[j.ChunkSize]);
        // chk holds read-back data; one verification uses it at a time, either inline or in the
        // single background task.
        byte[] chk = new byte[j.ChunkSize];
        byte[] io = new byte[Math.Min(IoBlock, j.ChunkSize)];
        // Separate staging buffers for the main loop (io), the prefetch task (tio) and the verify
        // task (vIo), since these can run at the same time.
        byte[]? tio = prefetchDev != null ? new byte[Math.Min(IoBlock, j.ChunkSize)] : null;
        byte[]? vIo = asyncVerify ? new byte[Math.Min(IoBlock, j.ChunkSize)] : null;
        Task? prefetch = null;
        long prefetchK = -1;
        byte[]? prefetchBuf = null;
        // pfGate serializes the prefetch and verify tasks, which both read through prefetchDev.
        object pfGate = new();

        // Trạng thái xác minh nền của khối vừa ghi.
        Task<bool>? verifyTask = null;
        long vfK = -1; byte[]? vfBuf = null; long vfBytes = 0; double vfMs = 0;

        // Cache danh sách đoạn theo khối: cùng một khối được hỏi nhiều lần liên tiếp.
        long cacheK = -1;
        List<(int Off, int Len)>? cacheP = null;

        // Every journal write is timed and counted in the run statistics.
        void Timed(Action a)
        {
            sw.Restart();
            a();
            j.MsJournal += sw.Elapsed.TotalMilliseconds;
            j.JournalWrites++;
        }

        // With an append sink the progress line goes to it; without one, the whole journal is
        // saved instead and the line text is not used.
        void T(string line) => Timed(() =>
        {
            if (append != null) append(line);
            else save(j);
        });

        // Returns the pieces of step k to copy; an empty list means the chunk is skipped. The
        // one-entry cache avoids asking the filter twice when NextPending has just resolved the
        // step the loop reaches next. ranges wins over needCopy, and a null from ranges becomes
        // the whole chunk.
        List<(int Off, int Len)> ResolvedPieces(long k)
        {
            if (k == cacheK) return cacheP!;
            long ck = ChunkStart(j, k);
            int cl = (int)Math.Min(j.ChunkSize, j.Length - ck);
            List<(int Off, int Len)> p;
            // Khối đầu/cuối vùng → luôn chép cả khối.
            if (ck == 0 || ck + cl >= j.Length || needCopy == null && ranges == null)
            {
                p = Whole(cl);
            }
            else if (ranges != null)
            {
                p = CheckPieces(ranges(ck, cl), cl);
            }
            else
            {
                p = needCopy!(ck, cl) ? Whole(cl) : NoPieces;
            }
            cacheK = k;
            cacheP = p;
            return p;
        }

        // Finds the next step with anything to copy, or -1, moving the ResolvedPieces cache along
        // as it scans.
        long NextPending(long from)
        {
            for (long a = from; a < j.ChunkCount; a++)
                if (ResolvedPieces(a).Count > 0) return a;
            return -1;
        }

        // Waits for the background verification, if any, and only then records that step as done
        // with a D line and returns its buffer to the pool. A mismatch throws before ChunksDone
        // moves, so the journal still shows the step as in progress.
        void DrainVerify()
        {
            if (verifyTask == null) return;
            bool ok;
            // Result wraps task faults in AggregateException; rethrowing the inner one gives
            // callers the same exception type as the inline path.
            try { ok = verifyTask.Result; }
            catch (AggregateException ae) { throw ae.InnerException ?? ae; }
            long vk = vfK;
            byte[]? vb = vfBuf;
            verifyTask = null;
            vfBuf = null;
            j.MsVerify += vfMs;
            j.BytesVerified += vfBytes;
            if (!ok)
                throw new IOException($"Đọc lại không khớp tại khối {vk} - ổ có lỗi ghi. ĐÃ DỪNG (có thể chạy tiếp sau khi kiểm tra ổ).");
            // ChunksDone only grows, since skipped steps may already have moved it past vk.
            if (j.ChunksDone < vk + 1) j.ChunksDone = vk + 1;
            if (j.IntentChunk == vk) j.IntentChunk = -1;
            T($"D {vk + 1}");
            pool.Push(vb!);
        }

        j.State = "copying";
        save(j);
        long written = 0;
        // lastD is the ChunksDone value last written as a D line; comparing against it avoids
        // repeating lines.
        long lastD = j.ChunksDone;
        try
        {
            // Starts at ChunksDone, so a restart after a crash redoes the step that was in
            // progress.
            for (long k = j.ChunksDone; k < j.ChunkCount; k++)
            {
                long ns = ChunkStart(j, k);
                var npcs = ResolvedPieces(k);
                if (npcs.Count == 0)
                {
                    // While a verification is pending, ChunksDone must not jump past the
                    // unverified step; the skipped steps are counted later, before the next copied
                    // step or after the loop.
                    if (verifyTask == null) j.ChunksDone = k + 1;
                    j.SkippedChunks++;
                    // Runs of skipped steps are logged only every 4096 steps to keep journal
                    // writes few; with 32 MB chunks that is one line per 128 GB skipped.
                    if (verifyTask == null && j.ChunksDone - lastD >= 4096) { T($"D {j.ChunksDone}"); lastD = j.ChunksDone; }
                    SafeProgress(progress, (k + 1d) / j.ChunkCount);
                    continue;
                }
                if (verifyTask != null && k != vfK + 1)
                {
                    // Có khối bỏ qua nằm giữa: đợi xác minh khối trước rồi mới đi tiếp.
                    DrainVerify();
                    lastD = j.ChunksDone;
                }
                if (verifyTask == null && j.ChunksDone < k) j.ChunksDone = k;
                if (verifyTask == null && j.ChunksDone > lastD)
                {
                    T($"D {j.ChunksDone}");
                    lastD = j.ChunksDone;
                }
                // The intent is persisted before any byte of step k is written; Rollback and the
                // journal replay rely on it.
                j.IntentChunk = k;
                T($"I {k}");

                int runBytes = 0;
                foreach (var r in npcs) runBytes += r.Len;

                sw.Restart();
                byte[] buf;
                // Uses the prefetched buffer when it holds this step; otherwise reads now, then
                // waits out any prefetch of another step and returns its buffer, only logging its
                // errors since that data is dropped.
                if (prefetch != null && prefetchK == k)
                {
                    try { prefetch.Wait(); }
                    catch (AggregateException ae) { throw ae.InnerException ?? ae; }
                    buf = prefetchBuf!;
                }
                else
                {
                    buf = pool.Pop();
                    ReadPieces(dev, j.OldOffset + ns, buf, npcs, io);
                    if (prefetch != null)
                    {
                        try { prefetch.Wait(); }
                        catch (Exception ex) { Diag.Silent("BlockMoveEngine.Catch", ex); }
                        pool.Push(prefetchBuf!);
                    }
                }
                prefetch = null;
                prefetchBuf = null;
                j.MsRead += sw.Elapsed.TotalMilliseconds;
                j.BytesRead += runBytes;

                // Đọc trước khối cần chép kế tiếp trong lúc ghi khối hiện tại.
                if (prefetchDev != null && pool.Count > 0)
                {
                    long nk = NextPending(k + 1);
                    if (nk >= 0)
                    {
                        long pns = ChunkStart(j, nk);
                        var ppcs = ResolvedPieces(nk);
                        byte[] target = pool.Pop();
                        prefetchK = nk;
                        prefetchBuf = target;
                        // pns, ppcs and target are locals captured per launch, so the task keeps
                        // its own values while the loop moves on.
                        prefetch = Task.Run(() =>
                        {
                            lock (pfGate)
                                ReadPieces(prefetchDev!, j.OldOffset + pns, target, ppcs, tio!);
                        });
                    }
                }

                sw.Restart();
                WritePieces(dev, j.NewOffset + ns, buf, npcs, io);
                j.MsWrite += sw.Elapsed.TotalMilliseconds;
                j.BytesWritten += runBytes;
                // A flush follows each write unless the journal goes to an append sink and the
                // device writes through.
                if (append == null || !dev.WriteThrough) { sw.Restart(); dev.Flush(); j.MsFlush += sw.Elapsed.TotalMilliseconds; }
                if (stopAfter >= 0 && ++written > stopAfter)
                    throw new IOException("Giả lập mất điện");
                j.ChunksCopied++;
                j.Pieces += npcs.Count;

                // The previous verification is drained first, so at most one is outstanding; buf
                // stays out of the pool until DrainVerify because the task compares against it.
                if (asyncVerify)
                {
                    // Xác minh(k) chạy nền; phải xong trước khi khối kế tiếp được ghi nhận.
                    DrainVerify();
                    lastD = j.ChunksDone;
                    var vb = buf;
                    var vp = npcs;
                    long vbase = j.NewOffset + ns;
                    vfK = k; vfBuf = vb; vfBytes = runBytes;
                    verifyTask = Task.Run(() =>
                    {
                        var vsw = Stopwatch.StartNew();
                        lock (pfGate)
                            ReadPieces(prefetchDev!, vbase, chk, vp, vIo!);
                        bool m = true;
                        foreach (var r in vp)
                            if (!chk.AsSpan(r.Off, r.Len).SequenceEqual(vb.AsSpan(r.Off, r.Len)))
                            { m = false; break; }
                        // vfMs is set inside the task and read only after Result in DrainVerify.
                        vfMs = vsw.Elapsed.TotalMilliseconds;
                        return m;
                    });
                }
                else
                {
                    // Inline path: read back through dev, compare piece by piece, then record the
                    // step done and recycle its buffer.
                    sw.Restart();
                    ReadPieces(dev, j.NewOffset + ns, chk, npcs, io);
                    j.MsVerify += sw.Elapsed.TotalMilliseconds;
                    j.BytesVerified += runBytes;
                    foreach (var r in npcs)
                        if (!chk.AsSpan(r.Off, r.Len).SequenceEqual(buf.AsSpan(r.Off, r.Len)))
                            throw new IOException($"Đọc lại không khớp tại khối {k} - ổ có lỗi ghi. ĐÃ DỪNG (có thể chạy tiếp sau khi kiểm tra ổ).");
                    j.ChunksDone = k + 1; j.IntentChunk = -1; T($"D {j.ChunksDone}");
                    lastD = j.ChunksDone; pool.Push(buf);
                }

                SafeProgress(progress, (k + 1d) / j.ChunkCount);
            }

            // The last background verification is drained, and trailing skipped steps are counted
            // done in one D line.
            DrainVerify();
            if (j.ChunksDone < j.ChunkCount)
            {
                j.ChunksDone = j.ChunkCount; T($"D {j.ChunksDone}");
            }
        }
        finally
        {
            // On any exit the tasks are awaited so none still uses the buffers or device after Run
            // leaves; their errors are only logged, so an exception already thrown from the loop
            // still propagates.
            try { prefetch?.Wait(); } catch (Exception ex) { Diag.Silent("BlockMoveEngine.Catch", ex); }
            try { verifyTask?.Wait(); } catch (Exception ex) { Diag.Silent("BlockMoveEngine.Catch", ex); }
        }
        sw.Restart(); dev.Flush(); j.MsFlush += sw.Elapsed.TotalMilliseconds;
        j.CopyDone = true; j.State = "copied"; save(j);
    }

    static readonly List<(int Off, int Len)> NoPieces = [];

    /// <summary>
    /// Checks a caller's piece list: ascending, non-overlapping, inside the chunk and 512-byte
    /// aligned. Example with a 1,000,000-byte chunk: (4096, 8192) passes, (4096, 100) fails, and
    /// (999,424, 576) passes because it ends exactly at the chunk end.
    /// </summary>
    static List<(int Off, int Len)> CheckPieces(List<(int Off, int Len)>? p, int chunkLen)
    {
        if (p == null) return Whole(chunkLen);
        int end = 0;
        foreach (var (off, len) in p)
        {
            // Đoạn phải tăng dần, không chồng, nằm trong khối và căn 512 byte
            // (riêng đoạn chạm cuối khối được phép có độ dài lẻ).
            if (len <= 0 || off < end || (long)off + len > chunkLen || off % 512 != 0 || (len % 512 != 0 && off + len != chunkLen))
                throw new InvalidOperationException(
                    $"Danh sách đoạn cluster không hợp lệ ({off}+{len} trong khối {chunkLen}) - dừng để an toàn.");
            end = off + len;
        }
        return p;
    }
    /// <summary>
    /// Reads each piece into the same offset of dst in io-sized slices through the staging buffer;
    /// e.g. a 20 MB piece with an 8 MB io buffer takes reads of 8, 8 and 4 MB. A piece covering all
    /// of dst that fits in one slice is read straight into dst.
    /// </summary>
    static void ReadPieces(IBlockDevice d, long baseOff, byte[] dst,
        List<(int Off, int Len)> pcs, byte[] io)
    {
        foreach (var (off, len) in pcs)
        {
            int done = 0;
            while (done < len)
            {
                int n = Math.Min(io.Length, len - done);
                if (off == 0 && done == 0 && n == len && len == dst.Length)
                {
                    d.Read(baseOff, dst, len); break;
                }
                d.Read(baseOff + off + done, io, n);
                Buffer.BlockCopy(io, 0, dst, off + done, n);
                done += n;
            }
        }
    }

    /// <summary>
    /// Mirror of ReadPieces: each piece is copied into io slice by slice and written at the same
    /// offset relative to baseOff.
    /// </summary>
    static void WritePieces(IBlockDevice d, long baseOff, byte[] src,
        List<(int Off, int Len)> pcs, byte[] io)
    {
        foreach (var (off, len) in pcs)
        {
            int done = 0;
            while (done < len)
            {
                int n = Math.Min(io.Length, len - done);
                // đoạn phủ trọn src đi thẳng, không qua io đệm + copy
                if (off == 0 && done == 0 && n == len && len == src.Length)
                {
                    d.Write(baseOff, src, len); break;
                }
                Buffer.BlockCopy(src, off + done, io, 0, n);
                d.Write(baseOff + off + done, io, n);
                done += n;
            }
        }
    }

    /// <summary>Phạm vi byte của các cluster đang dùng trong [offset, offset+len), căn
    /// theo RangeAlign và gộp các đoạn cách nhau dưới MergeGap. Phần vượt quá số
    /// cluster của bitmap luôn được tính là cần chép.</summary>
    public static Func<long, int, List<(int Off, int Len)>> RangesFromBitmap(byte[] bitmap, long clusterCount, int clusterSize)
    {
        if (bitmap == null || clusterSize <= 0) throw new ArgumentException("Bitmap không hợp lệ.");
        // Bit c & 7 of byte c >> 3 marks cluster c in use; returned offsets are relative to the
        // chunk start.
        return (long offset, int len) =>
        {
            var res = new List<(int Off, int Len)>();
            long end = offset + len;
            int runStart = -1, runEnd = -1;

            // Rounds [from, to) outward to RangeAlign, clips it to the chunk, and extends the open
            // run when the gap is under MergeGap. Example with 4096-byte clusters and a chunk at
            // 0: clusters 0-1 give [0, 8192) and cluster 10 gives [40960, 45056); the gap of 32768
            // is under 262144, so one piece (0, 45056) results.
            void AddRun(long from, long to)
            {
                long s = Math.Max(offset, from / RangeAlign * RangeAlign);
                long e = Math.Min(end, (to + RangeAlign - 1) / RangeAlign * RangeAlign);
                int rs = (int)(s - offset), re = (int)(e - offset);
                if (runStart >= 0 && rs - runEnd < MergeGap)
                {
                    runEnd = Math.Max(runEnd, re);
                    return;
                }
                if (runStart >= 0) res.Add((runStart, runEnd - runStart));
                runStart = rs;
                runEnd = re;
            }

            long c = offset / clusterSize, last = (end - 1) / clusterSize;
            while (c <= last)
            {
                // Clusters past clusterCount have no bits, so the rest of the chunk counts as
                // used.
                if (c >= clusterCount)
                {
                    AddRun(c * clusterSize, end);
                    break;
                }
                // A byte-aligned cluster whose whole byte is clear and lies in range skips 8
                // clusters at once.
                if ((c & 7) == 0 && c + 8 <= Math.Min(clusterCount, last + 1) && bitmap[c >> 3] == 0)
                    c += 8;
                else if ((bitmap[c >> 3] & (1 << (int)(c & 7))) == 0)
                    c++;
                else
                {
                    long first = c;
                    while (c <= last && c < clusterCount && (bitmap[c >> 3] & (1 << (int)(c & 7))) != 0) c++;
                    AddRun(Math.Max(offset, first * clusterSize), Math.Min(end, c * clusterSize));
                }
            }
            // Closes the last open run.
            if (runStart >= 0) res.Add((runStart, runEnd - runStart));
            return res;
        };
    }

    /// <summary>Hoàn tác việc dời: chép ngược các khối đã bị ghi đè về vị trí cũ, đọc lại
    /// xác minh từng khối. Không làm được khi bảng phân vùng đã trỏ vị trí mới.</summary>
    public static void Rollback(IBlockDevice dev, MoveJournal j, Action<MoveJournal> save, Action<double>? progress = null)
    {
        if (j.TableUpdated)
            throw new InvalidOperationException("Bảng phân vùng đã trỏ vị trí mới - không hoàn tác dữ liệu (phân vùng đã dùng được ở vị trí mới).");
        // count covers the steps that may have touched the disk: all done steps plus the intent
        // step. lastW is the latest such step in processing order.
        long count = Math.Min(j.ChunkCount, j.ChunksDone + (j.IntentChunk >= 0 ? 1 : 0));
        long lastW = Math.Max(j.IntentChunk, j.ChunksDone - 1);
        long wLo = 0, wHi = 0;
        // [wLo, wHi) bounds the destination bytes written so far: for a move up, from lastW's
        // destination to the region's new end, since writing went from the end backwards;
        // otherwise from the new start to the end of lastW's destination.
        if (lastW >= 0)
        {
            long ls = ChunkStart(j, lastW);
            if (j.NewOffset > j.OldOffset)
            {
                wLo = j.NewOffset + ls;
                wHi = j.NewOffset + j.Length;
            }
            else
            {
                wLo = j.NewOffset;
                wHi = j.NewOffset + ls + Math.Min(j.ChunkSize, j.Length - ls);
            }
        }

        // Vùng nguồn của khối m có bị phần đã ghi [wLo, wHi) đè lên không.
        bool Overwritten(long m)
        {
            if (lastW < 0) return false;
            long cs = ChunkStart(j, m);
            long lo = j.OldOffset + cs;
            long hi = lo + Math.Min(j.ChunkSize, j.Length - cs);
            return lo < wHi && wLo < hi;
        }

        byte[] buf = new byte[j.ChunkSize];
        byte[] back = new byte[j.ChunkSize];
        j.State = "rolling-back";
        save(j);
        // Steps are undone in reverse processing order, so each restore writes only over
        // destination areas already restored; RolledBack is saved after each step, letting an
        // interrupted rollback resume.
        for (long f = j.RolledBack; f < count; f++)
        {
            long k = count - 1 - f;
            long cs = ChunkStart(j, k);
            int cl = (int)Math.Min(j.ChunkSize, j.Length - cs);
            // The unfinished intent step's destination may be half-written, so it is not copied
            // back; steps whose source was not overwritten need no work either.
            if ((j.IntentChunk == k && k >= j.ChunksDone) || !Overwritten(k))
            {
                j.RolledBack = f + 1;
                save(j);
                continue;
            }
            // Copy back, flush, then read back and compare byte by byte.
            dev.Read(j.NewOffset + cs, buf, cl);
            dev.Write(j.OldOffset + cs, buf, cl);
            dev.Flush();
            dev.Read(j.OldOffset + cs, back, cl);
            for (int x = 0; x < cl; x++)
                if (back[x] != buf[x])
                    throw new IOException("Đọc lại không khớp khi hoàn tác tại byte " + (j.OldOffset + cs + x));
            j.RolledBack = f + 1;
            save(j);
            progress?.Invoke((double)j.RolledBack / Math.Max(1, count));
        }
        // Clearing ChunksDone and IntentChunk leaves the journal as if no copy had started.
        j.State = "rolled-back";
        j.ChunksDone = 0;
        j.IntentChunk = -1;
        save(j);
    }

    /// <summary>
    /// Progress callback exceptions are logged and swallowed so they cannot abort a move.
    /// </summary>
    static void SafeProgress(Action<double>? p, double f)
    {
        if (p == null) return;
        try { p(f); }
        catch (Exception ex) { Diag.Silent("BlockMoveEngine.Catch", ex); }
    }

    /// <summary>
    /// Reports true when any cluster touched by [offset, offset+len) is marked in use or lies past
    /// clusterCount. Example: with 4096-byte clusters, offset 8192 and len 8192 check clusters 2
    /// and 3.
    /// </summary>
    public static Func<long, int, bool> FromBitmap(byte[] bitmap, long clusterCount, int clusterSize)
    {
        return (long offset, int len) =>
        {
            long c = offset / clusterSize, b = (offset + len - 1) / clusterSize;
            if (b >= clusterCount) return true;
            for (long k = c; k <= b; k++)
                if ((bitmap[k >> 3] & (1 << (int)(k & 7))) != 0) return true;
            return false;
        };
    }

    /// <summary>SHA-256 của một vùng đĩa - chứng minh byte phần đã ghi không đổi ở mốc kiểm tra.</summary>
    public static string Hash(IBlockDevice dev, long offset, long length)
    {
        // Feeds the region through SHA-256 in 4 MB reads and returns uppercase hex; length 0 gives
        // the hash of empty input.
        using var sha = SHA256.Create();
        var b = new byte[4 << 20];
        long x = 0;
        while (x < length)
        {
            int n = (int)Math.Min(b.Length, length - x);
            dev.Read(offset + x, b, n);
            sha.TransformBlock(b, 0, n, null, 0);
            x += n;
        }
        sha.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(sha.Hash!);
    }
}
