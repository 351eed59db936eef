namespace SysInfoWpf.Services.BrowserExt;

/// <summary>The HKLM policy keys the browser-extension code reads and writes; the real one is
/// <see cref="Win32ExtRegistry"/>, tests pass their own.</summary>
public interface IExtRegistry
{
    bool KeyExists(string path);
    string? GetString(string path, string name);
    void SetString(string path, string name, string value);
    void DeleteKey(string path);
}
