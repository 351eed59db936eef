using System.IO;

namespace SysInfoWpf.Services.Ai;

/// <summary>
/// Where the AI-search model lives and whether it is complete: the multilingual embedding model
/// (BGE-M3, ONNX) and its tokenizer under the program's local data folder.
/// </summary>
public static class AiModelManifest
{
    /// <summary>Files the model needs, relative to <see cref="ModelDir"/>.</summary>
    public static readonly string[] Files = { "model.onnx", "tokenizer.json" };

    /// <summary>Approximate download size of the quantized model and tokenizer, shown before turning on.</summary>
    public const long DownloadBytes = 580L * 1024 * 1024;

    /// <summary>Folder of everything the AI search keeps (model, indexes, markers).</summary>
    public static string Root => Path.Combine(AppPaths.Local, "ai-search");

    /// <summary>Folder of the model files.</summary>
    public static string ModelDir => Path.Combine(Root, "bge-m3");

    /// <summary>True when every model file is present and not empty.</summary>
    public static bool Installed()
    {
        try
        {
            foreach (var f in Files)
            {
                var fi = new FileInfo(Path.Combine(ModelDir, f));
                if (!fi.Exists || fi.Length == 0) return false;
            }
            return true;
        }
        catch (Exception ex) { Diag.Silent("AiModelManifest.Installed", ex); return false; }
    }

    /// <summary>Bytes used under <see cref="Root"/> (model and indexes); 0 when absent.</summary>
    public static long DiskBytes()
    {
        try
        {
            if (!Directory.Exists(Root)) return 0;
            long sum = 0;
            foreach (var f in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
                try { sum += new FileInfo(f).Length; } catch (IOException) { }
            return sum;
        }
        catch (Exception ex) { Diag.Silent("AiModelManifest.DiskBytes", ex); return 0; }
    }
}
