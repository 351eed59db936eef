namespace SysInfoWpf.Services.Ai;

/// <summary>
/// Stand-in for the BGE-M3 sentence-embedding engine (ONNX model plus its tokenizer), which is not
/// in the source: creating it fails with a clear message, so turning AI search on ends in the
/// error state and keyword search keeps working.
/// </summary>
public sealed class BgeM3Embedder : IDisposable
{
    public BgeM3Embedder(string modelDir, int deviceId)
    {
        throw new NotSupportedException("AI search embedding engine is not available in this build.");
    }

    /// <summary>One vector per text (max tokens per text, batch size as given).</summary>
    public float[][] Embed(IReadOnlyList<string> texts, int maxTokens, CancellationToken ct, Action<double>? progress, int batch)
        => throw new NotSupportedException();

    /// <summary>The vector of one text.</summary>
    public float[] EmbedOne(string text, int maxTokens) => throw new NotSupportedException();

    public void Dispose() { }
}
