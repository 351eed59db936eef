namespace SysInfoWpf.Services.Ai;

/// <summary>
/// Stand-in for the AI-search model download: the model's download source is not part of the
/// source, so the download fails with a clear message and the AI search stays off.
/// </summary>
public static class AiDownloader
{
    public static Task DownloadAllAsync(Action<long, long> progress, CancellationToken ct)
        => Task.FromException(new NotSupportedException(
            LanguageManager.IsEnglish ? "The AI model download is not available in this build." : "Bản này chưa có nguồn tải model AI."));
}
