/*
 * Splits a file into 4 MiB pieces and works with their SHA-256 values as 64-character lowercase
 * hex. Usable checks a catalog's list against a size, Compute hashes a whole stream, and BadChunks
 * finds which full chunks of a file fail to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

public static class ChunkHashes
{
    /// <summary>The unit a file is hashed in: 4 MiB.</summary>
    public const int ChunkSize = 4 * 1024 * 1024;

    /// <summary>Hashes are accepted only if their count is exactly what the size implies.</summary>
    public static int ExpectedCount(long size) => size <= 0 ? 0 : (int)((size + ChunkSize - 1) / ChunkSize);

    public static bool Usable(IReadOnlyList<string> chunks, long size)
    {
        // A size of 10 MiB needs (10485760 + 4194303) / 4194304 = 3 hashes. Any other count, or a
        // size of zero or less, is refused.
        if (chunks == null || size <= 0 || chunks.Count != ExpectedCount(size)) return false;
        foreach (var c in chunks)
            if (c == null || c.Length != 64 || !IsLowerHex(c)) return false;
        return true;
    }

    /// <summary>Hash each 4 MiB chunk of a stream. Memory stays one chunk.</summary>
    public static List<string> Compute(Stream s)
    {
        var list = new List<string>();
        var buf = new byte[ChunkSize];
        // Rewinds first, so the stream must be seekable, and earlier reads do not matter.
        s.Position = 0;
        int n;
        do
        {
            // A short or zero read happens only at end of stream, so it ends the loop. An empty
            // stream yields no hashes, which matches ExpectedCount(0).
            n = s.ReadAtLeast(buf, ChunkSize, throwOnEndOfStream: false);
            if (n <= 0) break;
            list.Add(Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, n))).ToLowerInvariant());
        } while (n >= ChunkSize);
        return list;
    }

    /// <summary>Indices of the full chunks in [0, upto) whose bytes differ from the catalog.</summary>
    public static List<int> BadChunks(string file, long upto, IReadOnlyList<string> chunks)
    {
        var bad = new List<int>();
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buf = new byte[ChunkSize];
        // Only whole chunks below upto are checked, so an upto of 9 MiB checks chunks 0 and 1. A
        // chunk cut short by the end of the file counts as bad.
        var n = (int)Math.Min(upto / ChunkSize, chunks.Count);
        for (var i = 0; i < n; i++)
        {
            fs.Position = (long)i * ChunkSize;
            var got = fs.ReadAtLeast(buf, ChunkSize, throwOnEndOfStream: false);
            if (got != ChunkSize || !string.Equals(Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, got))).ToLowerInvariant(),
                    chunks[i], StringComparison.Ordinal))
                bad.Add(i);
        }
        return bad;
    }

    public static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static bool IsLowerHex(string s)
    {
        foreach (var c in s)
            if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        return true;
    }
}
