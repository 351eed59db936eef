/*
 * Overwrites a byte range of a block device in one or more passes chosen by the wipe method. Each
 * pass writes 4 MiB chunks, then flushes, reads the chunk back and compares every byte. Any
 * mismatch throws an IOException. Progress is reported as a fraction of range length times pass
 * count, and cancellation is checked before every chunk.
 */
using System.Security.Cryptography;

namespace SysInfoWpf.Services.Partition;

public static class WipeEngine
{
    public const int Chunk = 4 * 1024 * 1024;

    /// <summary>
    /// Values 0 and 255 are fill bytes, and -1 marks a random pass. Any method not listed gets
    /// seven passes.
    /// </summary>
    public static int[] Passes(WipeMethod m) => m switch {
        WipeMethod.Zero => [0],
        WipeMethod.One => [255],
        WipeMethod.ZeroOne => [0, 255],
        WipeMethod.Dod3 => [0, 255, -1],
        _ => [0, 255, -1, 0, 255, -1, -1],
    };

    public static string Name(WipeMethod m) => m switch {
        WipeMethod.Zero => "Ghi số 0 lên mọi sector (nhanh)",
        WipeMethod.One => "Ghi số 1 lên mọi sector (nhanh)",
        WipeMethod.ZeroOne => "Ghi 0 rồi ghi 1 (chậm)",
        WipeMethod.Dod3 => "DoD 5220.22-M - 3 lượt (rất chậm)",
        _ => "DoD 5220.28-STD - 7 lượt (rất chậm)",
    };

    public static void Run(IBlockDevice dev, long offset, long length, WipeMethod m, Action<double>? progress, CancellationToken ct) {
        if (length <= 0) return;
        // The whole range must lie inside the device, so a negative offset or an overrun throws
        // before anything is written.
        if (offset < 0 || offset + length > dev.Length) throw new InvalidOperationException("Vùng xóa vượt ngoài ổ.");
        int[] passes = Passes(m);
        byte[] pattern = new byte[Chunk], verify = new byte[Chunk];
        // For a 10 MiB range with three passes, total is 30 MiB, and the first 4 MiB chunk reports
        // 4/30.
        long total = length * passes.Length, done = 0;
        using RandomNumberGenerator rng = RandomNumberGenerator.Create();
        for (int pi = 0; pi < passes.Length; pi++) {
            if (passes[pi] >= 0) Array.Fill(pattern, (byte)passes[pi]);
            for (long o = 0; o < length; o += Chunk) {
                ct.ThrowIfCancellationRequested();
                int len = (int)Math.Min(Chunk, length - o);
                if (passes[pi] < 0) rng.GetBytes(pattern, 0, len);
                dev.Write(offset + o, pattern, len);
                dev.Flush();
                dev.Read(offset + o, verify, len);
                for (int i = 0; i < len; i++)
                    if (verify[i] != pattern[i])
                        throw new System.IO.IOException($"Đọc lại không khớp khi xóa sạch tại byte {offset + o + i} - ổ có lỗi ghi.");
                done += len;
                progress?.Invoke((double)done / total);
            }
        }
    }
}
