using System;

namespace SysInfoWpf.Services;

/// <summary>Everything <see cref="SymptomEngine"/> needs from Windows, so the engine's rules can run
/// against a fake host. The real host is <c>RealSymptomHost</c> (SymptomRepairService).</summary>
internal interface ISymptomHost
{
    bool IsAdmin { get; }
    bool Is64BitOs { get; }
    string WindowsDir { get; }
    string TempDir { get; }
    DateTime Now { get; }
    SvcInfo Service(string name);
    WuLockInfo ReadWuLock();
    bool DirectoryExists(string path);
    bool FileExists(string path);
    bool Rename(string path, string newName, out string error);
    void TryDelete(string path);
    int? ReadHklmDword(string key, string value, bool view32);
    DownloadResult Download(string url, string destPath);
    SignatureInfo Signature(string path);
    IProcRunner Runner { get; }
}
