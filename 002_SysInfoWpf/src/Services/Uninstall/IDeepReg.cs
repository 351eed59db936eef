using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>The registry as the deep scan reads it, by root "HKLM64", "HKLM32" or "HKCU"; the real
/// one is <see cref="RealDeepReg"/>, tests pass their own.</summary>
internal interface IDeepReg : IDisposable
{
    bool Exists(string root, string path);
    IEnumerable<string> SubKeys(string root, string path);
    IEnumerable<string> Values(string root, string path);
    /// <summary>A value as text (an empty name reads the default value); null when missing.</summary>
    string? Str(string root, string path, string name);
}
