/*
 * Keeps one embedding vector per item key, each paired with a hash of the item's text, and saves
 * it in a compact binary file. Plan compares the current items with an earlier index. It returns a
 * new index holding only the reused vectors, plus the list of items that still need embedding.
 * Write and Read round-trip the file: a tag, a version, the model, source and version strings, the
 * dimension, then each key, hash and Half vector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services.AiSearch;

public sealed class SemanticIndex
{
    public string ModelId = "";
    public string SourceId = "";
    public string SourceVersion = "";
    public int Dim;
    /// <summary>
    /// Plan compares the stored hash with the current text's hash to tell whether a vector can be
    /// reused.
    /// </summary>
    public readonly Dictionary<string, (ulong Hash, float[] Vec)> Items = new(StringComparer.Ordinal);
    /// <summary>
    /// This is a lazy projection, so each enumeration reads Items as it is at that moment.
    /// </summary>
    public IEnumerable<KeyValuePair<string, float[]>> Vectors
        => Items.Select(kv => new KeyValuePair<string, float[]>(kv.Key, kv.Value.Vec));
}

/// <summary>Index nhị phân — một tệp mỗi nguồn, ghi kèm mô hình/phiên bản; vector lưu dạng Half
/// (2 byte/phần tử).</summary>
public static class SemanticIndexFile
{
    private const string Magic = "QA98AIX1";
    private const int Version = 1;
    /// <summary>
    /// Read checks these limits before it allocates any vectors.
    /// </summary>
    private const int MaxItems = 200000;
    private const int MaxDim = 4096;

    /// <summary>FNV-1a trên từng ký tự — ổn định giữa các lần chạy, để phát hiện nhãn đổi khi khoá giữ nguyên.</summary>
    public static ulong Hash(string text)
    {
        // These are the standard 64-bit FNV-1a offset basis and prime. Each UTF-16 char is XORed
        // in as a 16-bit value, and empty or null text hashes to Offset itself.
        const ulong Offset = 0xcbf29ce484222325UL;
        const ulong Prime = 0x100000001b3UL;
        var h = Offset;
        foreach (var ch in text ?? "")
        {
            h ^= ch;
            h *= Prime;
        }
        return h;
    }

    public static void Write(Stream s, SemanticIndex idx)
    {
        // leaveOpen leaves the stream with the caller. Strings are written length-prefixed in
        // UTF-8, which is how Read's ReadString expects them.
        using var w = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true);
        w.Write(Encoding.ASCII.GetBytes(Magic));
        w.Write(Version);
        w.Write(idx.ModelId ?? "");
        w.Write(idx.SourceId ?? "");
        w.Write(idx.SourceVersion ?? "");
        w.Write(idx.Dim);
        w.Write(idx.Items.Count);
        foreach (var kv in idx.Items)
        {
            w.Write(kv.Key);
            w.Write(kv.Value.Hash);
            var v = kv.Value.Vec;
            // Shorter vectors are padded with zeros and longer ones are cut, so every record holds
            // exactly Dim values. Half keeps about three significant digits.
            for (int k = 0; k < idx.Dim; k++) w.Write((Half)(k < v.Length ? v[k] : 0f));
        }
    }

    /// <summary>null khi tệp hỏng, vượt giới hạn hoặc khác mô hình mong đợi.</summary>
    public static SemanticIndex? Read(Stream s, string? expectModelId = null)
    {
        try
        {
            using var r = new BinaryReader(s, Encoding.UTF8, leaveOpen: true);
            if (Encoding.ASCII.GetString(r.ReadBytes(Magic.Length)) != Magic) return null;
            if (r.ReadInt32() != Version) return null;
            var idx = new SemanticIndex
            {
                ModelId = r.ReadString(),
                SourceId = r.ReadString(),
                SourceVersion = r.ReadString(),
                Dim = r.ReadInt32(),
            };
            if (expectModelId != null && idx.ModelId != expectModelId) return null;
            var count = r.ReadInt32();
            // A negative or oversized dimension or count returns null before anything is
            // allocated.
            if (idx.Dim <= 0 || idx.Dim > MaxDim || count < 0 || count > MaxItems) return null;
            for (int i = 0; i < count; i++)
            {
                var key = r.ReadString();
                var hash = r.ReadUInt64();
                var vec = new float[idx.Dim];
                for (int k = 0; k < idx.Dim; k++) vec[k] = (float)r.ReadHalf();
                // If a key repeats, the later record replaces the earlier one.
                idx.Items[key] = (hash, vec);
            }
            return idx;
        }
        catch (EndOfStreamException) { return null; }
        catch (IOException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>Nhãn đổi → mục đó vào danh sách cần gọi mô hình, vector cũ loại bỏ.</summary>
    public static (SemanticIndex Index, List<SemanticItem> ToEmbed) Plan(
        SemanticIndex? old, IEnumerable<SemanticItem> items, string modelId, string sourceId,
        string sourceVersion, int dim)
    {
        var idx = new SemanticIndex { ModelId = modelId, SourceId = sourceId, SourceVersion = sourceVersion ?? "", Dim = dim };
        var toEmbed = new List<SemanticItem>();
        var queued = new HashSet<string>(StringComparer.Ordinal);
        // Only the model and dimension must match for reuse. A change in source id or version
        // alone still reuses vectors.
        var same = old != null && old.ModelId == modelId && old.Dim == dim;
        foreach (var it in items ?? [])
        {
            // Items that are null or have an empty key are skipped. For repeated keys only the
            // first occurrence counts.
            if (it == null || it.Key.Length == 0 || idx.Items.ContainsKey(it.Key) || !queued.Add(it.Key)) continue;
            var h = Hash(it.Text);
            if (same && old!.Items.TryGetValue(it.Key, out var prev) && prev.Hash == h)
                idx.Items[it.Key] = prev;
            else
                toEmbed.Add(it);
        }
        return (idx, toEmbed);
    }

    public static string FileName(string sourceId)
    {
        var sb = new StringBuilder();
        foreach (var ch in sourceId ?? "")
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_');
        sb.Append(".idx");
        // A length of 4 means the source id was empty and only ".idx" was appended. For example,
        // "hub/x" gives "hub_x.idx".
        return sb.Length == 4 ? "source.idx" : sb.ToString();
    }
}
