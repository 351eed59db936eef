namespace SysInfoWpf.Services.BrowserExt;

/// <summary>What one bulk operation does to one extension in one browser: write its policy install
/// key, delete that key, or open the browser's extensions page (an extension the user installed).</summary>
public enum ExtBulkOpKind
{
    WriteKey,
    DeleteKey,
    OpenPage,
}
