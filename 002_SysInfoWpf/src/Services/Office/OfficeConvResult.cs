namespace SysInfoWpf.Services.Office;

/// <summary>One file's conversion outcome: the written file, or an error code ("" on success;
/// "cancelled", "skip", "app-open", "macro-policy" or a message).</summary>
public sealed record OfficeConvResult(string File, string Output, string Error);
