/*
 * Decompresses LZNT1-style chunked data into a caller-supplied buffer and normalises folder paths
 * so a deleted file's original folder can be matched against a wanted folder. Under and Relative
 * both run the wanted folder through Canon, so "C:/Docs/" and "\Docs" compare the same.
 * ExtendSource and ExtendPlan are plain field holders for an extend feature.
 */
using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.Partition;

public static class Lznt1
{
    /// <summary>
    /// Returns how many bytes were written to dst. It stops early, returning the current count, on
    /// a zero chunk header, a truncated token, or a back-reference reaching before the chunk start.
    /// </summary>
    public static int Decompress(byte[] src, int srcLen, byte[] dst, int dstLen)
    {
        int sp = 0, dp = 0;
        while (sp + 2 <= srcLen && dp < dstLen)
        {
            int h = src[sp] | (src[sp + 1] << 8);
            if (h == 0) break;
            // The low 12 bits hold the chunk size minus one, so header 0x8FFF means a compressed
            // chunk of 4096 source bytes.
            int cs = (h & 0x0FFF) + 1;
            sp += 2;
            int cEnd = Math.Min(srcLen, sp + cs);
            int chunkStart = dp;
            // Each chunk decodes to at most 4096 bytes.
            int cLimit = Math.Min(dstLen, dp + 4096);
            if ((h & 0x8000) == 0)
            {
                int n = Math.Min(cEnd - sp, cLimit - dp);
                Buffer.BlockCopy(src, sp, dst, dp, n);
                dp += n;
            }
            else
            {
                while (sp < cEnd && dp < cLimit)
                {
                    byte tag = src[sp++];
                    for (int b = 0; b < 8 && sp < cEnd && dp < cLimit; b++)
                    {
                        if ((tag & (1 << b)) == 0) { dst[dp++] = src[sp++]; continue; }
                        if (sp + 2 > cEnd) return dp;
                        int token = src[sp] | (src[sp + 1] << 8);
                        sp += 2;
                        int out0 = dp - chunkStart;
                        int shift = 12;
                        // Displacement bits grow as the chunk's output grows, for example out0=100
                        // gives t=99,49,24, so shift becomes 9 (9 length bits and 7 displacement
                        // bits).
                        for (int t = out0 - 1; t >= 0x10; t >>= 1) shift--;
                        int length = (token & ((1 << shift) - 1)) + 3;
                        int disp = (token >> shift) + 1;
                        if (disp > out0) return dp;
                        // The copy goes byte by byte, so a displacement shorter than the length
                        // repeats a pattern.
                        for (int i = 0; i < length && dp < cLimit; i++, dp++) dst[dp] = dst[dp - disp];
                    }
                }
            }
            sp = cEnd;
            // A short chunk followed by another chunk is zero-padded to its 4096-byte limit, so
            // the next chunk starts at the right offset.
            if (dp < cLimit && sp + 2 <= srcLen && (src[sp] | (src[sp + 1] << 8)) != 0)
            {
                Array.Clear(dst, dp, cLimit - dp);
                dp = cLimit;
            }
        }

        return dp;
    }
}

public static class RecoveryPath
{
    public static string Canon(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || folder == @"\Thư mục gốc (Root)") return "\\";
        string f = folder.Replace('/', '\\').Trim();
        // For example, "C:/Docs/" becomes "\Docs".
        if (f.Length >= 2 && f[1] == ':') f = f.Substring(2);   // bỏ "C:"
        f = f.TrimEnd('\\');
        if (!f.StartsWith("\\")) f = "\\" + f;
        return f.Length == 0 ? "\\" : f;
    }

    public static char DriveOf(string userPath)
    {
        string s = (userPath ?? "").Trim();
        if (s.Length >= 2 && s[1] == ':' && char.IsLetter(s[0])) return char.ToUpperInvariant(s[0]);
        // '\0' means the path has no drive letter.
        return '\0';
    }

    public static bool Under(DeletedFile f, string want)
    {
        string w = Canon(want);
        if (w == "\\") return true;
        string o = f.OrigFolder;                       // "\" = gốc partition
        // Adding "\" before the prefix test stops "\Doc" from matching "\Docs".
        return o.Equals(w, StringComparison.OrdinalIgnoreCase)
            || o.StartsWith(w + "\\", StringComparison.OrdinalIgnoreCase);
    }

    public static string Relative(DeletedFile f, string want)
    {
        string o = f.OrigFolder, w = Canon(want);
        if (w != "\\" && (o.Equals(w, StringComparison.OrdinalIgnoreCase)
                       || o.StartsWith(w + "\\", StringComparison.OrdinalIgnoreCase)))
        {
            // This keeps the last segment of the wanted folder, so wanted "\A\B" with origin
            // "\A\B\C" yields "B\C".
            int cut = w.LastIndexOf('\\');
            o = o.Substring(cut);
        }
        return o.TrimStart('\\');
    }
}

/// Nguồn cho tính năng Mở rộng.
public sealed class ExtendSource
{
    public string Label = "";
    public int PartitionNumber;
    public long GapOffset = -1;
    public long Max;
    public long SourceSize;
    public override string ToString() => Label;
}

public sealed class ExtendPlan
{
    public bool Feasible;
    public List<PartitionOperation> Ops = new();
    public List<string> Steps = new();
    public long EstimatedCopyBytes;
    public string Summary = "";
    public string Reason = "";
}
